// Stand-in for the CY framework: the colours, icons and theme resources the screens look up.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CY.Arayuz;

static class Tema
{
    static readonly Dictionary<string, (string Koyu, string Acik)> Tonlar = new(StringComparer.Ordinal)
    {
        ["gri"] = ("#475569", "#f1f5f9"), ["kirmizi"] = ("#b91c1c", "#fee2e2"), ["turuncu"] = ("#c2410c", "#ffedd5"),
        ["sari"] = ("#a16207", "#fef9c3"), ["yesil"] = ("#15803d", "#dcfce7"), ["mavi"] = ("#1d4ed8", "#dbeafe"),
        ["mor"] = ("#7e22ce", "#f3e8ff"), ["pembe"] = ("#be185d", "#fce7f3"), ["turkuaz"] = ("#0f766e", "#ccfbf1"),
    };

    // Ekranların kullandığı simge anahtarları için Segoe MDL2 Assets glifleri.
    static readonly Dictionary<string, char> Simgeler = new(StringComparer.Ordinal)
    {
        ["harita"] = '\uE707', ["konum"] = '\uE81D', ["belge"] = '\uE8A5', ["etiket"] = '\uE8EC', ["dis_baglanti"] = '\uE8A7',
        ["onay"] = '\uE73E', ["ileri"] = '\uE72A', ["liste"] = '\uE8FD', ["yazdir"] = '\uE749', ["filtre"] = '\uE71C',
        ["excel"] = '\uE80A', ["pdf"] = '\uE8A5', ["whatsapp"] = '\uE8BD', ["kopyala"] = '\uE8C8', ["yenile"] = '\uE72C',
        ["kilit"] = '\uE72E', ["geri"] = '\uE72B', ["kapat"] = '\uE711', ["resim"] = '\uE91B', ["sil"] = '\uE74D',
        ["kaydet"] = '\uE74E', ["para"] = '\uE8C7', ["kart"] = '\uE8C7', ["cuzdan"] = '\uE8C7', ["indir"] = '\uE896',
        ["yukle"] = '\uE898', ["kullanicilar"] = '\uE716', ["kullanici"] = '\uE77B', ["kutu"] = '\uE7B8', ["telefon"] = '\uE717',
        ["kamyon"] = '\uE804', ["ara"] = '\uE721', ["sepet"] = '\uE7BF', ["saat"] = '\uE823', ["kalkan"] = '\uEA18',
        ["fis"] = '\uE7C3', ["grafik"] = '\uE9D2', ["zil"] = '\uEA8F', ["yuzde"] = '\uE8EF',
    };

    public static readonly FontFamily SimgeYazisi = new("Segoe MDL2 Assets");

    public static string Simge(string ad) => Simgeler.TryGetValue(ad, out var s) ? s.ToString() : "\u2022";

    // Şemadaki bir renk adı ("kirmizi") ya da onaltılık renk; bilinmeyen adlar gri olur.
    static (string Koyu, string Acik) Ton(string? ad) => ad is not null && Tonlar.TryGetValue(ad, out var t) ? t
        : ad is ['#', _, _, _, _, _, _] ? (ad, "#26" + ad[1..]) : Tonlar["gri"];

    public static SolidColorBrush Koyu(string? ad) => Firca(Ton(ad).Koyu);
    public static SolidColorBrush Acik(string? ad) => Firca(Ton(ad).Acik);

    public static SolidColorBrush Firca(string renk)
    {
        var f = new SolidColorBrush((Color)ColorConverter.ConvertFromString(renk));
        f.Freeze();
        return f;
    }

    // Ekranların SetResourceReference ile okuduğu kaynak anahtarları; vurgu rengi markanın rengidir.
    public static ResourceDictionary Kaynaklar(string? vurgu)
    {
        var v = vurgu is ['#', _, _, _, _, _, _] ? vurgu : "#4338ca";
        var r = new ResourceDictionary
        {
            ["TextBrush"] = Firca("#1e293b"), ["MutedBrush"] = Firca("#64748b"), ["AccentBrush"] = Firca(v),
            ["AccentLightBrush"] = Firca("#26" + v[1..]), ["DangerBrush"] = Firca("#b91c1c"), ["WarnBrush"] = Firca("#c2410c"),
            ["OkBrush"] = Firca("#15803d"), ["OkLightBrush"] = Firca("#dcfce7"), ["LineBrush"] = Firca("#e2e8f0"),
            ["LineStrongBrush"] = Firca("#cbd5e1"), ["CardBrush"] = Firca("#ffffff"), ["CardAltBrush"] = Firca("#f8fafc"),
            ["HeaderBrush"] = Firca("#f1f5f9"),
        };
        var segment = new Style(typeof(RadioButton), Application.Current?.TryFindResource(typeof(ToggleButton)) as Style);
        segment.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 5, 12, 5)));
        segment.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        r["SegmentToggle"] = segment;
        return r;
    }
}
