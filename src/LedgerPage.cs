/*
 * Shared helpers for the pages: they read numbers and yyyy-MM-dd dates, format durations, build
 * text blocks and a toolbar, and handle row selection. SecimKutusu stores a long record Id in each
 * checkbox's Tag. Secilenler reads those Ids back and ignores boxes whose Tag is not a long.
 * TumunuSec keeps a reference to the same box list and pushes its own state onto it, so the caller
 * must pass the list that holds the row boxes.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace SahaDefter;

/// <summary>Sayfalarda ortak kullanılan WPF/CY yardımcıları.</summary>
public static class LedgerPage
{
    /// <summary>
    /// Invariant culture keeps date text in yyyy-MM-dd whatever the user's regional settings are.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static long Tam(SayfaBaglami b, string ad)
    {
        string? t = b.Al(ad);
        // A missing value and a value that fails the numeric check both return 0, so callers
        // cannot tell them apart from a real zero.
        return t != null && Cevir.SayisalMi(t) ? Cevir.Tam(t) : 0;
    }

    /// <summary>
    /// ParseExact throws FormatException for any text not in exactly this shape, for example a
    /// month written with one digit.
    /// </summary>
    public static DateTime Tarih(string t) =>
        DateTime.ParseExact(t, "yyyy-MM-dd", Inv);

    /// <summary>
    /// Returns null when the field has no value.
    /// </summary>
    public static string? TarihMetni(TarihAlani a) => a.Deger?.ToString("yyyy-MM-dd", Inv);

    public static TextBlock Etiket(string metin)
    {
        var yazi = Ui.Yazi(metin, false, 13, true);
        yazi.VerticalAlignment = VerticalAlignment.Center;
        return yazi;
    }

    public static TextBlock Aciklama(string metin)
    {
        var yazi = Ui.Yazi(metin, true, 12, false, true);
        yazi.VerticalAlignment = VerticalAlignment.Center;
        return yazi;
    }

    // --- Çubuk + seçim ------------------------------------------------------------

    public static WrapPanel Cubuk(params UIElement?[] ogeler)
    {
        var cubuk = new WrapPanel();
        foreach (var o in ogeler)
        {
            if (o == null) continue;
            // Null entries are skipped, so callers can pass optional items inline. The uniform
            // margin overwrites any margin the element already had.
            if (o is FrameworkElement fe) { fe.Margin = new Thickness(0, 4, 10, 4); fe.VerticalAlignment = VerticalAlignment.Center; }
            cubuk.Children.Add(o);
        }
        return cubuk;
    }

    /// <summary>Satır seçim kutusu; Tag = kayıt Id, ipucu verilmezse "Seç".</summary>
    public static CheckBox SecimKutusu(long id, bool secili = false, string ipucu = "Seç") => new()
    {
        IsChecked = secili, Tag = id, VerticalAlignment = VerticalAlignment.Center, ToolTip = ipucu,
    };

    /// <summary>İşaretli kutuların Id'leri (Tag = long).</summary>
    public static List<long> Secilenler(IEnumerable<CheckBox> kutular) =>
        kutular.Where(k => (k.IsChecked ?? false) && k.Tag is long).Select(k => (long)k.Tag!).ToList();

    /// <summary>Tablonun üstüne konan "tümünü seç" kutusu; değişince tüm kutuları aynı duruma getirir.</summary>
    public static OnayAlani TumunuSec(string metin, IReadOnlyList<CheckBox> kutular)
    {
        // It starts checked only when there is at least one box; All on an empty list would
        // otherwise return true.
        var hepsi = Ui.OnayKutusu(metin, kutular.Count > 0 && kutular.All(k => k.IsChecked ?? false));
        hepsi.Degisti += delegate
        {
            // This copies the header's value to every box. Changing a single box does not update
            // the header.
            foreach (var k in kutular) k.IsChecked = hepsi.Deger;
        };
        return hepsi;
    }

    /// <summary>Dakikayı okunabilir süreye çevirir: 45 → "45 dk", 150 → "2 sa" (uzun: "2 saat"),
    /// 1440 ve üstü → gün.</summary>
    public static string SureMetni(long dakika, bool uzun = false)
    {
        // Integer division truncates: 150 becomes 150/60 = 2 "sa", and 1500 becomes 1500/1440 = 1
        // "gün". Negative values fall through to "dk".
        if (dakika >= 60) return dakika >= 1440 ? dakika / 1440 + " gün" : dakika / 60 + (uzun ? " saat" : " sa");
        return dakika + " dk";
    }

    public static void Duyur(params string[] varliklar)
    {
        // Makes one announcement per entity name, in the order given.
        foreach (var v in varliklar) KayitIslemleri.Duyur(v);
    }

}
