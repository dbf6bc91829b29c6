// Stand-in for the CY framework: the data-display helpers (table, KPI tile, progress bar, bar chart).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    static readonly GridLengthConverter Uzunluk = new();

    // Hücreler metin, öğe ya da null. footer: toplamlar satırı; onSatir: satıra tıklama (satirlar içindeki sıra), satırdaki
    // bir düğmeye ya da kutuya tıklama o kontrolde kalır; bos: boş tablonun metni.
    public static FrameworkElement Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        object?[]? footer = null, Action<int>? onSatir = null, string? bos = null)
    {
        var s = sutunlar.ToList();
        var g = new Grid();
        foreach (var c in s)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = (GridLength)Uzunluk.ConvertFromInvariantString(c.Genislik)!, MinWidth = c.MinGenislik });

        void Satir(IEnumerable<object?> hucreler, bool baslik, bool toplam)
        {
            var r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var zemin = new Border { BorderThickness = toplam ? new Thickness(0, 1, 0, 0) : new Thickness(0, 0, 0, 1), Background = Brushes.Transparent };
            zemin.SetResourceReference(Border.BorderBrushProperty, baslik ? "LineStrongBrush" : "LineBrush");
            if (baslik) zemin.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
            Grid.SetRow(zemin, r);
            Grid.SetColumnSpan(zemin, Math.Max(1, s.Count));
            g.Children.Add(zemin);
            var i = 0;
            foreach (var h in hucreler)
            {
                if (i >= s.Count) break;
                var sutun = s[i];
                var oge = h as UIElement;
                if (oge is null && h is not null)
                {
                    var t = Yazi(Convert.ToString(h, Tr.Kultur), baslik, baslik ? 11.5 : 12.8, baslik || toplam);
                    if (sutun.Sar) t.TextWrapping = TextWrapping.Wrap;
                    else t.TextTrimming = TextTrimming.CharacterEllipsis;
                    oge = t;
                }
                if (oge is FrameworkElement f)
                {
                    f.Margin = new Thickness(8, 6, 8, 6);
                    f.VerticalAlignment = VerticalAlignment.Center;
                    if (sutun.Sag) f.HorizontalAlignment = HorizontalAlignment.Right;
                }
                if (oge is not null)
                {
                    Grid.SetRow(oge, r);
                    Grid.SetColumn(oge, i);
                    g.Children.Add(oge);
                }
                i++;
            }
        }

        Satir(s.Select(c => c.Baslik), true, false);
        var n = 0;
        foreach (var satir in satirlar)
        {
            Satir(satir, false, false);
            n++;
        }
        if (n == 0)
        {
            var mesaj = Yazi(bos ?? "Kayıt yok.", true);
            mesaj.Margin = new Thickness(8, 10, 8, 10);
            Grid.SetRow(mesaj, g.RowDefinitions.Count);
            Grid.SetColumnSpan(mesaj, Math.Max(1, s.Count));
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.Children.Add(mesaj);
        }
        else if (footer is not null) Satir(footer, false, true);

        if (onSatir is not null && n > 0)
        {
            g.Cursor = Cursors.Hand;
            // Düğme, kutu ve bağlantılar tıklamayı işlendi diye işaretler; işlenmiş bir tıklama buraya hiç gelmez.
            g.MouseLeftButtonUp += (_, e) =>
            {
                for (var d = e.OriginalSource as DependencyObject; d is not null; d = Ust(d))
                    if (Ust(d) == g)
                    {
                        var r = Grid.GetRow((UIElement)d);
                        if (r >= 1 && r <= n) onSatir(r - 1);
                        return;
                    }
            };
        }
        return g;
    }

    static DependencyObject? Ust(DependencyObject d) => d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);

    public static UIElement Istatistik(string baslik, string deger, string simge, string renk, string? alt = null)
    {
        var karo = SimgeKarosu(simge, renk, 36);
        ((FrameworkElement)karo).Margin = new Thickness(0, 0, 12, 0);
        ((FrameworkElement)karo).VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(karo, Dock.Left);
        var yazilar = new StackPanel { Children = { Yazi(baslik, true, 12), Yazi(deger, false, 20, true) } };
        if (alt is not null)
        {
            var a = Yazi(alt, true, 11.5);
            a.TextWrapping = TextWrapping.Wrap;
            yazilar.Children.Add(a);
        }
        var kart = new Border
        {
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12),
            Child = new DockPanel { Children = { karo, yazilar } },
        };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kart;
    }

    // oran: 0..1.
    public static FrameworkElement IlerlemeCubugu(double oran, string renk, double yukseklik)
    {
        var o = Math.Clamp(double.IsNaN(oran) ? 0 : oran, 0, 1);
        var g = new Grid { Height = yukseklik };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(o, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - o, GridUnitType.Star) });
        var iz = new Border { CornerRadius = new CornerRadius(yukseklik / 2) };
        iz.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        Grid.SetColumnSpan(iz, 2);
        g.Children.Add(iz);
        g.Children.Add(new Border { CornerRadius = new CornerRadius(yukseklik / 2), Background = Tema.Koyu(renk) });
        return g;
    }

    // bicim "para": değerler para olarak; değilse basamakları gruplanmış sayı olarak.
    public static UIElement CubukGrafik(IEnumerable<(string Ad, double Deger)> seri, string bicim, double yukseklik = 150)
    {
        var liste = seri.ToList();
        var enBuyuk = liste.Count == 0 ? 0 : liste.Max(x => Math.Abs(x.Deger));
        var g = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        for (var i = 0; i < liste.Count; i++)
        {
            var (ad, deger) = liste[i];
            g.ColumnDefinitions.Add(new ColumnDefinition());
            var metin = bicim == "para" ? Tr.ParaBicim((decimal)deger) : deger.ToString("N0", Tr.Kultur);
            var cubuk = new Border
            {
                Height = enBuyuk > 0 ? Math.Max(2, yukseklik * Math.Abs(deger) / enBuyuk) : 2, Margin = new Thickness(6, 2, 6, 2),
                CornerRadius = new CornerRadius(4, 4, 0, 0), ToolTip = ad + ": " + metin,
            };
            cubuk.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            var deg = Yazi(metin, true, 10.5);
            var etiket = Yazi(ad, false, 11, false, true);
            deg.HorizontalAlignment = etiket.HorizontalAlignment = HorizontalAlignment.Center;
            var sutun = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { deg, cubuk, etiket } };
            Grid.SetColumn(sutun, i);
            g.Children.Add(sutun);
        }
        return liste.Count == 0 ? Yazi("Veri yok.", true) : new Border { MinHeight = yukseklik + 40, Child = g };
    }
}
