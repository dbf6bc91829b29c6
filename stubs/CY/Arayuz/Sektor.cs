// Stand-in for the CY framework: the sector base class, its brand and its screen scenarios.
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public virtual string GirisBasligi => Marka.Slogan;
    public virtual string FirmaEtiketi => "Firma";
    public virtual string FirmaOrnegi => string.Empty;
    public virtual string DemoFirmaAdi => Marka.Ad;

    /// <summary>Sektör derlemesine gömülü tanim.json.</summary>
    public virtual string TanimJson
    {
        get
        {
            using var akis = GetType().Assembly.GetManifestResourceStream("tanim.json")
                ?? throw new InvalidOperationException("tanim.json bulunamadı");
            using var okuyucu = new StreamReader(akis);
            return okuyucu.ReadToEnd();
        }
    }

    public virtual void Davranislar(Davranis d) { }
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

public class Marka
{
    public string Ad { get; init; } = string.Empty;
    public string AsciiAd { get; init; } = string.Empty;
    public string UrunKodu { get; init; } = string.Empty;
    public string Sektor { get; init; } = string.Empty;
    public string Slogan { get; init; } = string.Empty;
    public string Renk { get; init; } = "#4338ca";
    public string Ikon { get; init; } = string.Empty;
    public string Surum { get; init; } = string.Empty;
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = [];
}

public class EkranSenaryosu(string ad, string hedef, object? baglam = null)
{
    public string Ad { get; } = ad;
    /// <summary>"s:&lt;sayfa&gt;".</summary>
    public string Hedef { get; } = hedef;
    public object? Baglam { get; } = baglam;
}
