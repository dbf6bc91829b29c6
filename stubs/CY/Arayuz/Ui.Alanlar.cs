// Stand-in for the CY framework: the input-field helpers of Ui (select, date, text, number, money, check box).
namespace CY.Arayuz;

public static partial class Ui
{
    // bosSecenek: boş bir ilk seçenek ("Tüm ...", "... seçin").
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null, string? bosSecenek = null)
        => new(etiket, secenekler, secili, bosSecenek);

    public static SecimAlani Secim(string? etiket, IReadOnlyDictionary<string, string> secenekler, string? secili = null, string? bosSecenek = null)
        => new(etiket, secenekler.Select(s => new SecimOgesi(s.Key, s.Value)), secili, bosSecenek);

    public static TarihAlani Tarih(string? etiket, DateTime? deger = null) => new(etiket, deger);

    // maxEntry 0: sınır yok.
    public static MetinAlani Metin(string? etiket, string? deger = null, string? placeholder = null, bool zorunlu = false,
        string? aciklama = null, string? ipucu = null, int maxEntry = 0)
        => new(etiket, deger, placeholder, zorunlu, aciklama, ipucu, maxEntry);

    public static UzunMetinAlani UzunMetin(string etiket) => new(etiket);

    public static SayiAlani Sayi(string? etiket, decimal? deger, int ondalik, string? sonek = null, bool zorunlu = false,
        string? aciklama = null, string? ipucu = null, decimal? min = null, decimal? max = null)
        => new(etiket, deger, ondalik, sonek, zorunlu, aciklama, ipucu, min, max);

    // mercek: tutar büyük yazıyla; ipucu: alanın altında bir satır.
    public static ParaAlani Para(string? etiket, decimal? deger, bool mercek = false, string? ipucu = null) => new(etiket, deger, mercek, ipucu);

    public static OnayAlani OnayKutusu(string metin, bool deger = false) => new(metin, deger);
}
