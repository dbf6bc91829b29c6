// Stand-in for the CY framework: the screen-building helpers (text, badges, buttons, layout, cards).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Ui
{
    // ----- metin ve rozetler

    public static TextBlock Yazi(string? metin, bool soluk = false, double boyut = 13, bool kalin = false, bool kisalt = false)
    {
        var t = new TextBlock { Text = metin ?? string.Empty, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal };
        if (kisalt) t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.SetResourceReference(TextBlock.ForegroundProperty, soluk ? "MutedBrush" : "TextBrush");
        return t;
    }

    // Parçalar metin ya da (metin, kalın) çiftleridir.
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = Yazi(null);
        t.TextWrapping = TextWrapping.Wrap;
        foreach (var p in parcalar)
            t.Inlines.Add(p is (string m, bool kalin)
                ? new Run(m) { FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal }
                : new Run(Convert.ToString(p, Tr.Kultur)));
        return t;
    }

    public static FrameworkElement Rozet(string metin, string renk, bool kucuk = false) => new Border
    {
        Background = Tema.Acik(renk), CornerRadius = new CornerRadius(9),
        Padding = kucuk ? new Thickness(6, 0, 6, 1) : new Thickness(8, 2, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin, FontSize = kucuk ? 11 : 12, FontWeight = FontWeights.SemiBold, Foreground = Tema.Koyu(renk) },
    };

    public static FrameworkElement Baglanti(string metin, Action tikla)
    {
        var bag = new Hyperlink(new Run(metin));
        bag.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
        bag.Click += (_, _) => tikla();
        return new TextBlock(bag) { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    }

    public static UIElement Baslik(string metin, int seviye) => Yazi(metin, false, seviye switch { 1 => 22, 2 => 18, 3 => 16, _ => 14 }, true);

    public static UIElement UstBaslik(string metin) => Yazi(metin, true, 12, true);

    public static UIElement Ayrac(double ust, double alt)
    {
        var a = new Border { Height = 1, Margin = new Thickness(0, ust, 0, alt) };
        a.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        return a;
    }

    public static UIElement Uyari(string metin, string tur = "uyari")
    {
        var renk = tur switch { "bilgi" => "mavi", "basari" => "yesil", "hata" => "kirmizi", _ => "sari" };
        return new Border
        {
            Background = Tema.Acik(renk), BorderBrush = Tema.Koyu(renk), BorderThickness = new Thickness(3, 0, 0, 0),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
            Child = new TextBlock { Text = metin, TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = Tema.Koyu(renk) },
        };
    }

    public static UIElement Bos(string metin, string simge)
    {
        var s = Simge(simge, 28);
        s.HorizontalAlignment = HorizontalAlignment.Center;
        s.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var m = Yazi(metin, true);
        m.TextWrapping = TextWrapping.Wrap;
        m.TextAlignment = TextAlignment.Center;
        return new StackPanel { Margin = new Thickness(0, 16, 0, 16), Children = { s, m } };
    }

    // ----- düğmeler ve simgeler

    static TextBlock Simge(string ad, double boyut) => new()
    {
        Text = Tema.Simge(ad), FontFamily = Tema.SimgeYazisi, FontSize = boyut, VerticalAlignment = VerticalAlignment.Center,
    };

    // tur: ana, ikincil, hayalet, basari, tehlike, baglanti.
    public static Button Buton(string metin, string tur, string simge, Action tikla, string? ipucu = null)
    {
        var ic = new StackPanel { Orientation = Orientation.Horizontal };
        ic.Children.Add(Simge(simge, 13));
        ic.Children.Add(new TextBlock { Text = metin, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Content = ic, Padding = new Thickness(12, 6, 12, 6), ToolTip = ipucu, Cursor = Cursors.Hand };
        switch (tur)
        {
            case "ana": b.SetResourceReference(Control.BackgroundProperty, "AccentBrush"); b.Foreground = Brushes.White; break;
            case "basari": b.Background = Tema.Koyu("yesil"); b.Foreground = Brushes.White; break;
            case "tehlike": b.Background = Tema.Koyu("kirmizi"); b.Foreground = Brushes.White; break;
            case "hayalet": b.Background = Brushes.Transparent; b.BorderThickness = new Thickness(0); break;
            case "baglanti":
                b.Background = Brushes.Transparent; b.BorderThickness = new Thickness(0); b.Padding = new Thickness(0, 2, 0, 2);
                b.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
                break;
        }
        b.Click += (_, _) => tikla();
        return b;
    }

    public static Button SimgeButon(string simge, string ipucu, Action tikla)
    {
        var b = new Button
        {
            Content = Simge(simge, 14), ToolTip = ipucu, Padding = new Thickness(6, 4, 6, 4), Cursor = Cursors.Hand,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Left,
        };
        b.Click += (_, _) => tikla();
        return b;
    }

    public static UIElement SimgeKarosu(string simge, string renk, double boyut)
    {
        var s = Simge(simge, boyut * 0.5);
        s.HorizontalAlignment = HorizontalAlignment.Center;
        s.Foreground = Tema.Koyu(renk);
        return new Border { Width = boyut, Height = boyut, CornerRadius = new CornerRadius(boyut / 4), Background = Tema.Acik(renk), Child = s };
    }

    // ----- yerleşim

    public static Yigin Dikey(double aralik, params UIElement?[] ogeler) => Doldur(new Yigin { Aralik = aralik }, ogeler);

    public static Yigin Yatay(double aralik, params UIElement?[] ogeler)
        => Doldur(new Yigin { Aralik = aralik, Orientation = Orientation.Horizontal }, ogeler);

    static Yigin Doldur(Yigin y, UIElement?[] ogeler)
    {
        foreach (var o in ogeler)
            if (o is not null) y.Children.Add(o);
        return y;
    }

    public static EsitIzgara Izgara(IEnumerable<UIElement?> ogeler, int sutunSayisi = 4, double bosluk = 16, double esikGenislik = 0)
    {
        var g = new EsitIzgara { SutunSayisi = sutunSayisi, Bosluk = bosluk, EsikGenislik = esikGenislik };
        foreach (var o in ogeler)
            if (o is not null) g.Children.Add(o);
        return g;
    }

    // sag: başlığın sağındaki öğe; ipucu: başlığın altındaki ipucu satırı; dolgu: iç boşluk.
    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? sag = null, string? ipucu = null, Thickness? dolgu = null)
    {
        var kart = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = dolgu ?? new Thickness(16, 14, 16, 16) };
        kart.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        kart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        if (baslik is null && sag is null && ipucu is null)
        {
            kart.Child = icerik;
            return kart;
        }
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        if (sag is not null)
        {
            DockPanel.SetDock(sag, Dock.Right);
            ust.Children.Add(sag);
        }
        var sol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        if (baslik is not null) sol.Children.Add(Yazi(baslik, false, 14.5, true));
        if (ipucu is not null) sol.Children.Add(Yazi(ipucu, true, 12));
        ust.Children.Add(sol);
        kart.Child = new StackPanel { Children = { ust, icerik } };
        return kart;
    }

    // Alanlar 12 sütuna akar (AlanGenisligi = kapladığı sütun); artık sığmayan alan yeni satır başlatır ve
    // bir önceki alan satırın sonuna kadar genişler.
    public static UIElement Form(params (UIElement alan, AlanGenisligi genislik)[] alanlar)
    {
        var g = new Grid();
        for (var i = 0; i < 12; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, sutun = 12;
        UIElement? onceki = null;
        foreach (var (alan, genislik) in alanlar)
        {
            var pay = (int)genislik;
            if (sutun + pay > 12)
            {
                if (onceki is not null) Grid.SetColumnSpan(onceki, 12 - Grid.GetColumn(onceki));
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                satir++;
                sutun = 0;
            }
            if (alan is FrameworkElement f) f.Margin = new Thickness(sutun == 0 ? 0 : 6, 0, sutun + pay >= 12 ? 0 : 6, 10);
            Grid.SetRow(alan, satir);
            Grid.SetColumn(alan, sutun);
            Grid.SetColumnSpan(alan, pay);
            g.Children.Add(alan);
            sutun += pay;
            onceki = alan;
        }
        return g;
    }

    // Sekmenin içeriği, sekme ilk gösterildiğinde kurulur.
    public static UIElement Sekmeler(params (string baslik, Func<UIElement> icerik)[] sekmeler)
    {
        var tc = new TabControl();
        foreach (var (baslik, icerik) in sekmeler) tc.Items.Add(new TabItem { Header = baslik, Tag = icerik });
        void Ac()
        {
            if (tc.SelectedItem is TabItem { Content: null, Tag: Func<UIElement> f } t) t.Content = new ContentControl { Margin = new Thickness(0, 12, 0, 0), Content = f() };
        }
        tc.SelectedIndex = 0;
        Ac();
        tc.SelectionChanged += (_, e) => { if (e.OriginalSource == tc) Ac(); };
        return tc;
    }

    // Her satırda `sutun` çift olmak üzere etiket/değer çiftleri; değer bir metin ya da öğedir.
    public static UIElement TanimListesi(IEnumerable<KeyValuePair<string, object?>> satirlar, int sutun)
    {
        var g = new Grid();
        for (var i = 0; i < sutun; i++)
        {
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        var n = 0;
        foreach (var (etiket, deger) in satirlar)
        {
            if (n % sutun == 0) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var e = Yazi(etiket, true, 12.5);
            e.Margin = new Thickness(0, 3, 12, 3);
            var d = deger as UIElement ?? Yazi(Convert.ToString(deger, Tr.Kultur));
            if (d is TextBlock t) t.TextWrapping = TextWrapping.Wrap;
            if (d is FrameworkElement f) f.Margin = new Thickness(0, 3, 16, 3);
            Grid.SetRow(e, n / sutun);
            Grid.SetColumn(e, n % sutun * 2);
            Grid.SetRow(d, n / sutun);
            Grid.SetColumn(d, n % sutun * 2 + 1);
            g.Children.Add(e);
            g.Children.Add(d);
            n++;
        }
        return g;
    }

    public static UIElement Bolum(string baslik, UIElement icerik)
    {
        var b = Yazi(baslik, false, 14.5, true);
        b.Margin = new Thickness(0, 0, 0, 8);
        return new StackPanel { Margin = new Thickness(0, 4, 0, 4), Children = { b, icerik } };
    }

    public static FrameworkElement ListeOgesi(string baslik, string altMetin, string renk, UIElement? sag)
    {
        var d = new DockPanel();
        if (sag is not null)
        {
            DockPanel.SetDock(sag, Dock.Right);
            d.Children.Add(sag);
        }
        var alt = Yazi(altMetin, true, 12);
        alt.TextWrapping = TextWrapping.Wrap;
        d.Children.Add(new StackPanel { Children = { Yazi(baslik, false, 13, true), alt } });
        return new Border
        {
            BorderBrush = Tema.Koyu(renk), BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 6, 6, 6),
            Margin = new Thickness(0, 0, 0, 6), Child = d,
        };
    }
}
