// Stand-in for the CY framework: a page's or report's result (SayfaIcerigi) and a table column (TabloSutunu).
using System.Windows;

namespace CY.Arayuz;

// Kabuk Baslik ve AltBaslik'ı sayfa başlığında, Aksiyonlar düğmelerini araç çubuğunda gösterir.
public sealed class SayfaIcerigi(UIElement icerik, string? baslik = null)
{
    public UIElement Icerik { get; } = icerik;
    public string? Baslik { get; } = baslik;
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = [];
}

// genislik: GridLength metni ("Auto", "*", "1.6*", "40"); sag: sağa hizalı; sar: satır kaydıran uzun metin.
public sealed class TabloSutunu(string baslik, bool sag = false, string genislik = "Auto", double minGenislik = 0, bool sar = false)
{
    public string Baslik { get; } = baslik;
    public bool Sag { get; } = sag;
    public string Genislik { get; } = genislik;
    public double MinGenislik { get; } = minGenislik;
    public bool Sar { get; } = sar;
}
