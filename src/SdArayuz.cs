/*
 * Builds WPF elements for the field-sales module: small reusable pieces (count rows, record links,
 * percentage and colour indicators, progress bars, map buttons, images), the dashboard cards, and
 * the detail tabs for customers, orders, shipments, salespeople, day-end closings, cheques and
 * targets. The detail and dashboard methods read records through the Uygulama instance and
 * SalesRules, then assemble output from the small helpers at the top of the class. Rows shown in
 * tables keep parallel id lists, so a row click index maps back to a record. Any action that
 * writes data goes through Dene, which turns rule errors into notifications instead of exceptions.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Arayuz;
using CY.Veri;

namespace SahaDefter;

/// <summary>Saha satış ekran parçaları: rozetler, bağlantılar, panolar ve belge sekmeleri.</summary>
public static class SdArayuz
{
    /// <summary>
    /// Numbers are formatted with the invariant culture, so ids, counts and coordinates never pick
    /// up locale-specific separators.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Lays out one alert line: a count, its label, an optional second count and label, and an
    /// optional trailing link. A count of zero always uses "gri" whatever colour was requested, so
    /// empty alerts look neutral.
    /// </summary>
    internal static UIElement CountRow(int sayi, string renk, string metin, string? baglanti = null, Action? tikla = null,
        int? ikinciSayi = null, string? ikinciRenk = null, string? ikinciMetin = null)
    {
        var panel = new WrapPanel() { Margin = new Thickness(0, 0, 0, 6) };
        // Example: sayi 3 with renk "turuncu" keeps "turuncu"; sayi 0 falls back to "gri".
        var birinci = Ui.Rozet(sayi.ToString(Inv), sayi > 0 ? renk : "gri");
        birinci.Margin = new Thickness(0, 0, 6, 0);
        panel.Children.Add(birinci);
        var aciklama = Ui.Yazi(metin);
        aciklama.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(aciklama);
        // The second count is added only when ikinciSayi has a value. Its colour falls back to the
        // first colour when ikinciRenk is null, and to "gri" when it is zero.
        if (ikinciSayi is { } s)
        {
            var ikinci = Ui.Rozet(s.ToString(Inv), s > 0 ? ikinciRenk ?? renk : "gri");
            ikinci.Margin = new Thickness(6, 0, 6, 0);
            panel.Children.Add(ikinci);
            var aciklama2 = Ui.Yazi(ikinciMetin);
            aciklama2.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(aciklama2);
        }
        // The link appears only when both the text and the click action are given; passing just
        // one of them shows nothing.
        if (baglanti is not null && tikla is not null)
        {
            var bag = Ui.Baglanti(baglanti, tikla);
            bag.Margin = new Thickness(8, 0, 0, 0);
            panel.Children.Add(bag);
        }
        return panel;
    }

    /// <summary>
    /// Shows the customer's unvan with the same text as a tooltip, so a truncated name can still be
    /// read in full.
    /// </summary>
    internal static UIElement CustomerLabel(Kayit m)
    {
        var unvan = Ui.Yazi(m.Metin("unvan"), false, 12.8, false, true);
        unvan.ToolTip = m.Metin("unvan");
        // Only a customer whose durum is exactly "bloke" gets the extra "Bloke" marker stacked
        // under the name; every other status returns the name alone.
        if (m.Metin("durum") != "bloke") return unvan;
        var rozet = Ui.Rozet("Bloke", "kirmizi");
        rozet.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Dikey(3, unvan, rozet);
    }

    /// <summary>
    /// Trims each part, treats null as empty and drops empty parts before joining, so no separator
    /// is doubled or left dangling. Example: ["Ali ", null, "", "not"] with " · " gives "Ali ·
    /// not".
    /// </summary>
    public static string Birlestir(IEnumerable<string> parcalar, string ayrac = " · ")
        => string.Join(ayrac, parcalar.Select(p => (p ?? string.Empty).Trim()).Where(p => p.Length > 0));

    /// <summary>
    /// Returns a dash for id 0, plain text when the user lacks "oku" permission on the entity, and
    /// otherwise a clickable link that opens the record. The display name comes from metin when
    /// given, otherwise from app.GorunumAdi.
    /// </summary>
    public static UIElement RecordLink(Uygulama app, string v, long id, string? metin = null)
    {
        // An id of 0 means no linked record, so no name lookup or permission check is done.
        if (id == 0) return Ui.Yazi("—", true, 12.8, false, false);
        var ad = metin ?? app.GorunumAdi(v, id);
        if (!app.Kimlik.Izin(v, "oku")) return Ui.Yazi(ad, false, 12.8, false, false);
        var b = Ui.Baglanti(ad, () => Gezgin.Ac(v, id));
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.ToolTip = ad;
        return b;
    }

    /// <summary>%120 üstü kırmızı, %100 üstü turuncu, %90 ve üstü sarı, altı yeşil; limit yoksa "limitsiz".</summary>
    public static UIElement YuzdeRozet(decimal? oran) => oran is not { } sayi
        ? Ui.Yazi("limitsiz", true, 12.5, false, false)
        : Ui.Rozet("%" + Tr.SayiKisa(oran, 1),
            sayi > 120 ? "kirmizi" : sayi > 100 ? "turuncu"
            : sayi >= 90 ? "sari" : "yesil");

    /// <summary>Rota uyumu: %90 ve üstü yeşil, %60 ve üstü sarı, altı kırmızı.</summary>
    public static UIElement UyumRozeti(decimal uyum) => Ui.Rozet("%" + Tr.SayiKisa(uyum, 1),
        uyum >= 90 ? "yesil" : uyum >= 60 ? "sari" : "kirmizi");

    /// <summary>Görsel ilerleme çubuğu (%) — renk geçilmezse değere göre.</summary>
    public static FrameworkElement Cubuk(decimal yuzde, string? renk = null)
    {
        // The fill is clamped to 0–100 and scaled to 0–1, but the default colour uses the
        // unclamped value. Example: 150 fills fully and is "yesil"; 85 gives 0.85 and "sari"; -10
        // gives 0 and "kirmizi". Thresholds are 100 and 80, unlike the rota rule (90/60) and the
        // limit rule above.
        var c = Ui.IlerlemeCubugu((double)Math.Clamp(yuzde, 0, 100) / 100.0,
            renk ?? (yuzde >= 100 ? "yesil" : yuzde >= 80 ? "sari" : "kirmizi"), 8.0);
        c.VerticalAlignment = VerticalAlignment.Center;
        return c;
    }

    /// <summary>Koordinatların harita bağlantısı; koordinat yoksa null.</summary>
    public static Button? HaritaLink(decimal? enlem, decimal? boylam, string metin = "Haritada aç")
    {
        // A null or zero latitude or longitude is treated as "no location", so a point exactly on
        // the equator or the prime meridian also gets no button.
        if (enlem is null or 0 || boylam is null or 0) return null;
        // Invariant formatting keeps a dot as the decimal separator, which the OpenStreetMap query
        // string expects.
        var lat = enlem.Value.ToString(Inv);
        var lon = boylam.Value.ToString(Inv);
        // The same coordinates are used for the marker and for the view centre, at zoom level 17.
        var adres = "https://www.openstreetmap.org/?mlat=" + lat + "&mlon=" + lon + "#map=17/" + lat + "/" + lon;
        var b = Ui.Buton(metin, "baglanti", "harita", () => Ileti.Baglanti(adres), "OpenStreetMap'te aç");
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    /// <summary>
    /// Options for choosing a salesperson, sorted by ad_soyad, with inactive ones marked "
    /// (pasif)". A user with the plasiyer role is restricted to their own card. If that user is not
    /// linked to a card (id 0), the filter uses -1 rather than falling back to the unfiltered list.
    /// </summary>
    public static List<SecimOgesi> PlasiyerSecenekleri(Uygulama app) => app.Listele("plasiyer",
        SalesRules.PlasiyerRolu(app) ? new Kosul { ["id"] = SalesRules.AktifPlasiyerId(app) is var id && id != 0 ? id : -1L } : new Kosul(),
        orderBy: "ad_soyad ASC")
        .Select(p => new SecimOgesi(p.Id.ToString(Inv), p.Metin("ad_soyad") + (p.Tam("aktif") == 0 ? " (pasif)" : string.Empty), null))
        .ToList();

    /// <summary>
    /// Returns a dash for an empty value. Otherwise the colour is looked up in the field's Renkler
    /// map by the raw value text, falling back to "gri" when the field, its map or the key is
    /// missing. The shown text comes from app.Goster, so labels and colours are keyed differently.
    /// </summary>
    public static UIElement SecimRozeti(Uygulama app, string v, string alan, object? deger)
    {
        var metin = Cevir.Metin(deger);
        if (metin.Length == 0) return Ui.Yazi("—", true, 12.5, false, false);
        var renk = app.Varlik(v).Alan(alan)?.Renkler is { } r && r.TryGetValue(metin, out var k) ? k : "gri";
        return Ui.Rozet(app.Goster(v, alan, deger), renk);
    }

    public static TextBlock Kalin(string metin) => Ui.Yazi(metin, false, 12.8, true, false);

    /// <summary>
    /// Builds a heading line plus an optional smaller second line; blank or whitespace-only text
    /// skips the second line.
    /// </summary>
    public static StackPanel IkiSatir(string ust, string alt, bool kalin = false, string? altRengi = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Yazi(ust, false, 12.8, kalin, false));
        if (!string.IsNullOrWhiteSpace(alt))
        {
            // With altRengi set, the text colour is a resource reference, so it follows theme
            // resource changes. Without it, the second argument is true and the default style is
            // used.
            var t = Ui.Yazi(alt, altRengi is null, 11.5);
            if (altRengi is not null) t.SetResourceReference(TextBlock.ForegroundProperty, altRengi);
            panel.Children.Add(t);
        }
        return panel;
    }

    /// <summary>
    /// Same stacking as IkiSatir, but the top is any element, so it can hold a record link.
    /// </summary>
    public static StackPanel TopBottom(UIElement ust, string? alt)
    {
        var panel = new StackPanel();
        panel.Children.Add(ust);
        if (!string.IsNullOrWhiteSpace(alt)) panel.Children.Add(Ui.Yazi(alt, true, 11.5));
        return panel;
    }

    /// <summary>
    /// Null entries are skipped, so callers can pass a conditional button as null. Each
    /// FrameworkElement gets right and bottom spacing so wrapped rows stay apart.
    /// </summary>
    public static WrapPanel Dugmeler(params UIElement?[] dugmeler)
    {
        var panel = new WrapPanel();
        foreach (var d in dugmeler)
        {
            if (d is null) continue;
            if (d is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 8);
            panel.Children.Add(d);
        }
        return panel;
    }

    public static TextBlock Not(string metin)
    {
        var t = Ui.Yazi(metin, true, 12.0, false, true);
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>
    /// Returns null for an empty path, a missing file or any listed load failure, so callers can
    /// add the result only when it is not null. Clicking the image passes the full path to
    /// Ileti.KabuklaAc.
    /// </summary>
    public static Image? Resim(Uygulama app, string? yol, double yukseklik = 60.0)
    {
        if (string.IsNullOrWhiteSpace(yol)) return null;
        try
        {
            var tam = app.DosyaYolu(yol);
            if (!System.IO.File.Exists(tam)) return null;
            var kaynak = new BitmapImage();
            kaynak.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open after this
            // method returns.
            kaynak.CacheOption = BitmapCacheOption.OnLoad;
            kaynak.UriSource = new Uri(tam);
            // Decodes at twice the displayed height (60 becomes 120 pixels) so the image stays
            // sharp on high-DPI screens without decoding full size. Math.Max keeps the value at
            // least 1 for tiny or negative heights.
            kaynak.DecodePixelHeight = (int)Math.Max(1.0, yukseklik * 2.0);
            kaynak.EndInit();
            // Freezing makes the bitmap read-only and usable from any thread.
            kaynak.Freeze();
            var g = new Image { Source = kaynak, Height = yukseklik, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Resmi aç" };
            g.MouseLeftButtonUp += (_, _) => Ileti.KabuklaAc(tam);
            return g;
        }
        catch (Exception e) when (e is System.IO.IOException or NotSupportedException or UriFormatException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>İşlemi çalıştırır; doğrulama ya da iş kuralı hatası bildirim olarak gösterilir.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        // Returns true only when islem finishes without throwing. A DogrulamaHatasi reports all of
        // its Hatalar values joined by spaces, and a Hata reports its Message; both return false.
        // Any other exception type is not caught here and propagates to the caller.
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi h)
        {
            app.Bildir("hata", string.Join(" ", h.Hatalar.Values));
        }
        catch (Hata h)
        {
            app.Bildir("hata", h.Message);
        }
        return false;
    }

    // =====================================================================
    //  Satış modülü bileşenleri
    // =====================================================================

    /// <summary>Bulunduğu pano kartını gizleyen sıfır boyutlu öğe.</summary>
    public static FrameworkElement KartiGizle()
    {
        // The element has zero size, so it takes no space while its Loaded handler runs.
        var oge = new Border { Height = 0, Width = 0 };
        // The handler waits for Loaded because the visual parents are only connected after the
        // element enters the tree.
        oge.Loaded += (_, _) =>
        {
            // Walks up from this element. At the first ancestor whose visual parent is a Yigin, it
            // collapses that ancestor and stops, so the whole card holding this element
            // disappears, not just this element. If no Yigin is found, nothing is hidden.
            for (DependencyObject? el = oge; el is not null; el = VisualTreeHelper.GetParent(el))
                if (VisualTreeHelper.GetParent(el) is Yigin && el is UIElement u) { u.Visibility = Visibility.Collapsed; break; }
        };
        return oge;
    }

    /// <summary>
    /// The label and value share one wrapping TextBlock as two runs. Only the value is semibold,
    /// and it takes a separate colour resource when degerRengi is given.
    /// </summary>
    public static TextBlock EtiketDeger(string etiket, string deger, string? degerRengi = null)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13.0 };
        t.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        t.Inlines.Add(new Run(etiket));
        var d = new Run(deger) { FontWeight = FontWeights.SemiBold };
        if (degerRengi is not null) d.SetResourceReference(TextElement.ForegroundProperty, degerRengi);
        t.Inlines.Add(d);
        return t;
    }

    /// <summary>
    /// Three columns: a fixed 120-unit label, a star-sized bar that never shrinks below 60, and an
    /// auto-sized percentage with an optional note. The bar uses Cubuk's default colouring.
    /// </summary>
    public static Grid HedefSatiri(string ad, decimal yuzde, string? aciklama = null)
    {
        var satir = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 60 });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var etiket = Ui.Yazi(ad, false, 12.8, false, false); etiket.VerticalAlignment = VerticalAlignment.Center;
        satir.Children.Add(etiket);
        var cubuk = Cubuk(yuzde);
        cubuk.Margin = new Thickness(8, 0, 12, 0);
        Grid.SetColumn(cubuk, 1);
        satir.Children.Add(cubuk);
        var oranMetni = new StackPanel { Orientation = Orientation.Horizontal };
        oranMetni.VerticalAlignment = VerticalAlignment.Center;
        oranMetni.Children.Add(Ui.Yazi("%" + Tr.SayiKisa(yuzde, 1), false, 12.8, true, false));
        if (!string.IsNullOrWhiteSpace(aciklama))
        {
            oranMetni.Children.Add(Ui.Yazi("  " + aciklama, true, 12.0, false, false));
        }
        Grid.SetColumn(oranMetni, 2);
        satir.Children.Add(oranMetni);
        return satir;
    }

    // =====================================================================
    //  Pano parçaları
    // =====================================================================

    public static UIElement PanoBenim(Uygulama app)
    {
        // The card is hidden for users who neither have a linked salesperson nor the plasiyer
        // role. A plasiyer-role user without a link sees only a warning telling the admin how to
        // connect the card.
        var aktif = SalesRules.AktifPlasiyer(app);
        if (aktif is null && !SalesRules.PlasiyerRolu(app)) return KartiGizle();
        var ust = Ui.Baslik("Bugünüm", 2);
        if (aktif is null)
            return Ui.Dikey(12, ust, Ui.Uyari("Kullanıcınız bir plasiyer kartına bağlı değil. Yöneticiniz Plasiyerler › kart › «Program kullanıcısı» alanından eşleştirmelidir.", "uyari"));
        var bugun = Tr.Bugun();
        var uyumSonuc = SalesRules.ZiyaretUyumu(app, aktif.Id, bugun);
        var ozet = SalesRules.GunSonuOzet(app, aktif.Id, bugun);
        // Counts only this salesperson's orders whose durum is "onay_bekliyor"; the statistic
        // turns "turuncu" when the count is above zero.
        var onay = app.Say("siparis", new Kosul { ["plasiyer_id"] = aktif.Id, ["durum"] = "onay_bekliyor" });
        var ist = Ui.Izgara(new UIElement?[]
        {
            Ui.Istatistik("Bugünkü rota", uyumSonuc.PlanliEdilen + " / " + uyumSonuc.Planlanan, "harita", "mavi", uyumSonuc.Uyum is { } u ? "Uyum %" + Tr.SayiKisa(u, 1) : "Bugün planlı rota yok"),
            Ui.Istatistik("Bugünkü sipariş", Tr.ParaBicim(ozet.SiparisTutar), "sepet", "yesil", ozet.SiparisAdet + " sipariş"),
            Ui.Istatistik("Kasaya teslim edilecek", Tr.ParaBicim(ozet.Uzerinde), "cuzdan", ozet.Gec > 0 ? "kirmizi" : "turuncu", ozet.Tahsilatlar.Count + " tahsilat" + (ozet.Gec > 0 ? $" · {ozet.Gec} gecikmiş" : string.Empty)),
            Ui.Istatistik("Onay bekleyen", onay.ToString(Inv), "saat", onay > 0 ? "turuncu" : "gri", "siparişim")
        }, 4, 16, 200);
        var icerik = Ui.Dikey(14, ust, ist);
        // Prim çubukları: plasiyerin bu ayki hedefi.
        var donem = Saat.Simdi.ToString("yyyy-MM", Inv);
        if (app.Listele("hedef_prim", new Kosul { ["plasiyer_id"] = aktif.Id, ["donem"] = donem }, limit: 1).FirstOrDefault() is { } hedef)
        {
            var gerc = SalesRules.PrimGerceklesen(app, aktif.Id, donem);
            // Turnover counts net of returns. Example: Ciro 180000 and Iade 30000 give 150000;
            // against a ciro_hedefi of 200000 this is 75%. A target of zero or less shows 0%
            // instead of dividing by zero.
            var net = gerc.Ciro - gerc.Iade;
            var ciroY = hedef.Ondalik("ciro_hedefi") > 0 ? net / hedef.Ondalik("ciro_hedefi") * 100 : 0;
            var tahY = hedef.Ondalik("tahsilat_hedefi") > 0 ? gerc.Tahsilat / hedef.Ondalik("tahsilat_hedefi") * 100 : 0;
            // The collection percentage tahY is also passed to SalesRules.PrimCarpan, so the
            // multiplier shown always matches the bar.
            icerik.Children.Add(Ui.Dikey(2, HedefSatiri("Ciro hedefi", ciroY, Tr.ParaBicim(net) + " / " + Tr.ParaBicim(hedef["ciro_hedefi"])),
                HedefSatiri("Tahsilat hedefi", tahY, Tr.ParaBicim(gerc.Tahsilat) + " / " + Tr.ParaBicim(hedef["tahsilat_hedefi"]) + " · prim çarpanı " + Tr.SayiKisa(SalesRules.PrimCarpan(tahY), 1))));
        }
        var git = Ui.Buton("Saha ekranını aç", "ana", "harita", () => Gezgin.Sayfa("saha"));
        git.HorizontalAlignment = HorizontalAlignment.Left;
        icerik.Children.Add(git);
        return icerik;
    }

    public static UIElement PanoPlasiyerler(Uygulama app)
    {
        // Builds one table row per active salesperson, sorted by name. Each row runs several
        // SalesRules and sum queries, so the cost grows with the number of salespeople.
        var bugun = Tr.Bugun();
        var satirlar = new List<object?[]>();
        var idler = new List<long>();
        foreach (var p in app.Listele("plasiyer", new Kosul { ["aktif"] = 1 }, orderBy: "ad_soyad ASC"))
        {
            var uyum = SalesRules.ZiyaretUyumu(app, p.Id, bugun);
            var ozet = SalesRules.GunSonuOzet(app, p.Id, bugun);
            // Today's collections are summed from midnight of today onward, with no upper bound on
            // tarih_saat.
            var bugunTahsilat = app.Topla("tahsilat", "tutar", new Kosul { ["plasiyer_id"] = p.Id, ["tarih_saat >="] = bugun + " 00:00:00" });
            // A missing son_senkron shows "hiç". A value older than 12 hours from now is shown in
            // "kirmizi"; a newer one is shown as plain text. The cast lets the conditional mix the
            // two element types.
            var son = Cevir.Tarih(p["son_senkron"]) is not { } t ? Ui.Yazi("hiç", true, 12.5, false, false)
                : t < Saat.Simdi.AddHours(-12) ? (UIElement)Ui.Rozet(Tr.TarihSaatBicim(p["son_senkron"]), "kirmizi")
                : Ui.Yazi(Tr.TarihSaatBicim(p["son_senkron"]), false, 12.0, false, false);
            // The cells follow the column order defined below. Several cells may be plain strings
            // or elements, so the table must accept both.
            satirlar.Add([
                RecordLink(app, "plasiyer", p.Id, p.Metin("ad_soyad")),
                Ui.Yatay(6, Ui.Yazi(uyum.PlanliEdilen + " / " + uyum.Planlanan, false, 12.8, false, false),
                    uyum.RotaDisi > 0 ? Ui.Yazi("+" + uyum.RotaDisi + " dışı", true, 11.5, false, false) : null),
                uyum.Uyum is { } y ? UyumRozeti(y) : Ui.Yazi("—", true, 13.0, false, false),
                uyum.Supheli <= 0 ? "0" : Ui.Rozet(uyum.Supheli.ToString(Inv), "kirmizi"),
                Tr.ParaBicim(ozet.SiparisTutar), Tr.ParaBicim(bugunTahsilat),
                ozet.Gec > 0 ? Ui.Rozet(Tr.ParaBicim(ozet.Uzerinde), "kirmizi") : Tr.ParaBicim(ozet.Uzerinde),
                son]);
            // idler is filled in the same order as satirlar, so a clicked row index i maps to the
            // right salesperson for the saha page. Any row added without an id would break this
            // mapping.
            idler.Add(p.Id);
        }
        var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Plasiyer", false, "1.6*"), new TabloSutunu("Rota (ziyaret / plan)", false, "1.2*"),
                new TabloSutunu("Uyum", false, "Auto"), new TabloSutunu("Şüpheli", false, "Auto"),
                new TabloSutunu("Sipariş", true, "Auto"), new TabloSutunu("Tahsilat", true, "Auto"),
                new TabloSutunu("Üzerinde", true, "Auto"), new TabloSutunu("Son kayıt", false, "Auto")
            },
            satirlar, null, i => Gezgin.Sayfa("saha", new { p = idler[i] }), "Aktif plasiyer yok.");
        return Ui.Dikey(10, tablo, Not(
            "Üzerinde: kasaya henüz teslim edilmemiş tahsilat (kırmızı: önceki günden kalan var). " +
            "Son kayıt 12 saatten eskiyse kırmızı görünür. Satıra tıklayınca plasiyerin saha ekranı açılır."));
    }

    public static UIElement PanoUyarilar(Uygulama app)
    {
        var riskTop = SalesRules.RiskTumu(app);
        // Only aktif and bloke customers are read, sorted by unvan and capped at 2000, so all
        // counts below cover at most those 2000 customers.
        var musteriler = app.Listele("musteri", new Kosul { ["durum"] = new[] { "aktif", "bloke" } }, orderBy: "unvan ASC", limit: 2000);
        var riskli = new List<(Kayit Kayit, decimal Oran, decimal Kullanim)>();
        var bloke = 0;
        var uyuyan = 0;
        var gecikenMusteri = 0;
        // The overdue tolerance in days comes from a sector setting, with 15 as the default.
        var tolerans = app.SektorAyarTam("vade_tolerans_gun", 15L);
        // Ageing is computed once for the whole list and then looked up per customer, instead of
        // being queried inside the loop.
        var yas = SalesRules.YaslandirmaTumu(app, musteriler);
        foreach (var m in musteriler)
        {
            // The bloke, dormant and overdue counts are taken before the limit check, so customers
            // without a limit are still counted for those.
            if (m.Metin("durum") == "bloke") bloke++;
            if (SalesRules.UyuyanMu(app, m)) uyuyan++;
            // An overdue balance counts only when it is above 0.009 (ignoring rounding residue)
            // and older than the tolerance. Example: with tolerance 15, a balance 20 days late
            // counts; one 15 days late does not.
            if (yas.TryGetValue(m.Id, out var s) && s.VadesiGecmis > 0.009m && s.GecikmeGun > tolerans) gecikenMusteri++;
            var limit = m.Ondalik("risk_limiti");
            // Customers with no positive risk_limiti are skipped for the risk list, which also
            // avoids dividing by zero.
            if (limit <= 0) continue;
            var kullanim = m.Ondalik("bakiye") + SalesRules.RiskEk(riskTop, m.Id);
            // Usage is the balance plus the extra risk from RiskEk. Example: limit 10000, bakiye
            // 8500, extra 1000 gives usage 9500 and oran 95, which is at or above 90, so the
            // customer is listed.
            var oran = kullanim / limit * 100;
            if (oran >= 90) riskli.Add((m, oran, kullanim));
        }
        riskli = riskli.OrderByDescending(x => x.Oran).ToList();
        // Counts cheques only (not notes) whose karekod registration is not done and which are
        // still with a salesperson or in the portfolio.
        var acikCek = app.Say("cek_senet", new Kosul { ["evrak_tur"] = "cek", ["karekod_kaydi_yapildi"] = 0, ["durum"] = new[] { "plasiyerde", "portfoyde" } });
        // The 12-hour cutoff is formatted as a database timestamp string for the "son_senkron <"
        // comparison. Salespeople who never synced are matched only if the query treats null that
        // way.
        var senkronuGeciken = app.Say("plasiyer", new Kosul { ["aktif"] = 1, ["son_senkron <"] = Saat.Simdi.AddHours(-12).ToString("yyyy-MM-dd HH:mm:ss", Inv) });
        var liste = Ui.Dikey(0, new UIElement?[]
        {
            CountRow(riskli.Count, "turuncu", "risk doluluğu %90 üstü müşteri ·" , null, null, bloke, "kirmizi", "bloke"),
            CountRow(gecikenMusteri, "kirmizi", $"müşteride vadesi {tolerans} günden fazla geçmiş bakiye", "yaşlandırma", () => Gezgin.Rapor("risk-yaslandirma")),
            CountRow(acikCek, "kirmizi", "çekin karekod kaydı yapılmadı", "listele", () => Gezgin.Liste("cek_senet", new { karekod_kaydi_yapildi = "0" })),
            CountRow(uyuyan, "sari", "uyuyan müşteri", "rapor", () => Gezgin.Rapor("uyuyan-musteriler")),
            CountRow(senkronuGeciken, "kirmizi", "plasiyer 12 saattir kayıt göndermedi")
        });
        // Without risky customers only the count rows are shown. Otherwise the top six by ratio
        // follow, and a row click opens that customer through ilk[i].
        if (riskli.Count == 0) return liste;
        var ilk = riskli.Take(6).ToList();
        var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Müşteri", false, "*", 110, true),
                new TabloSutunu("Kullanım", true, "Auto"), new TabloSutunu("Limit", true, "Auto"), new TabloSutunu("Doluluk", true, "Auto")
            },
            ilk.Select(x => new object?[]
            {
                CustomerLabel(x.Kayit),
                Tr.ParaBicim(x.Kullanim), Tr.ParaBicim(x.Kayit["risk_limiti"]), YuzdeRozet(SalesRules.RoundMoney(x.Oran, 2))
            }).ToList(),
            null, i => Gezgin.Ac("musteri", ilk[i].Kayit.Id), "Kayıt bulunamadı.");
        return Ui.Dikey(12, liste, tablo);
    }

    // =====================================================================
    //  Belge sekmeleri
    // =====================================================================

    public static UIElement MusteriDetay(Kayit m, Uygulama app)
    {
        // Risk and ageing are computed once and shared by the statistic cards, the warnings and
        // the ageing table.
        var risk = SalesRules.Risk(app, m);
        var yas = SalesRules.Yaslandirma(app, m);
        var bakiye = m.Ondalik("bakiye");
        var ozet = Ui.Dikey(12,
            Ui.Izgara(new UIElement?[]
            {
                Ui.Istatistik("Bakiye", Tr.ParaBicim(bakiye), "cuzdan", bakiye > 0 ? "turuncu" : "yesil", "Vadesi geçmiş " + Tr.ParaBicim(yas.VadesiGecmis)),
                Ui.Istatistik("Risk kullanımı", Tr.ParaBicim(risk.Kullanim), "kalkan",
                    (risk.Oran is { } ro && ro > 100) ? "kirmizi" : "mavi",
                    risk.Oran is { } ro2 ? $"Limit {Tr.ParaBicim(risk.Limit)} · %{Tr.SayiKisa(ro2, 1)}" : "Limit tanımsız: peşin / kart"),
                Ui.Istatistik("Açık sipariş", Tr.ParaBicim(risk.AcikSiparis), "sepet", "mor", "onaylı, sevk bekleyen"),
                Ui.Istatistik("Açık çek / senet", Tr.ParaBicim(risk.AcikCek), "fis", "turkuaz", "vadesi gelmemiş")
            }, 2, 10, 0));
        var uyarilar = new List<string>();
        if (m.Metin("durum") == "bloke") uyarilar.Add("Müşteri bloke: siparişler yönetici onayına düşer.");
        if (m.Tam("karsiliksiz_sayisi_12ay") > 0) uyarilar.Add($"Son 12 ayda {m.Tam("karsiliksiz_sayisi_12ay")} karşılıksız çek: vadeli / çekli satışlar yönetici onayına düşer.");
        // The permit date is compared to today only when present; a negative result means it has
        // already expired.
        if (!m.Bos("ruhsat_bitis") && SalesRules.Karsilastir(m.Metin("ruhsat_bitis"), Tr.Bugun()) < 0)
            uyarilar.Add("Ruhsat / satış belgesi süresi dolmuş (" + Tr.TarihBicim(m["ruhsat_bitis"]) + ").");
        if (SalesRules.UyuyanMu(app, m)) uyarilar.Add("Uyuyan müşteri: son sipariş " + (m.Bos("son_siparis_tarihi") ? "yok" : Tr.TarihBicim(m["son_siparis_tarihi"])) + ".");
        // All warnings are joined into one warning box; none is added when the list is empty.
        if (uyarilar.Count > 0) ozet.Children.Add(Ui.Uyari(string.Join(" ", uyarilar), "uyari"));
        // The ageing table reads five fixed keys from Dilimler, so that dictionary must contain
        // each of them. Only the "90+" bucket is coloured, and only when above zero.
        var dil = yas.Dilimler;
        ozet.Children.Add(Ui.Bolum("Vade yaşlandırma", Ui.Tablo(
            new[] { new TabloSutunu("Dilim", false, "*"), new TabloSutunu("Tutar", true, "Auto") },
            new List<object?[]>
            {
                new object?[] { "Vadesi gelmemiş", Tr.ParaBicim(dil["vadesi_gelmemis"]) },
                new object?[] { "0–30 gün", Tr.ParaBicim(dil["0-30"]) },
                new object?[] { "31–60 gün", Tr.ParaBicim(dil["31-60"]) },
                new object?[] { "61–90 gün", Tr.ParaBicim(dil["61-90"]) },
                new object?[] { "90+ gün", dil["90+"] > 0 ? Ui.Rozet(Tr.ParaBicim(dil["90+"]), "kirmizi") : Tr.ParaBicim(0m) }
            }, null, null, "Kayıt bulunamadı.")));
        // Without coordinates, a note about setting the location replaces the map button.
        ozet.Children.Add(HaritaLink(m.OndalikVeyaNull("enlem"), m.OndalikVeyaNull("boylam"), "Müşteri konumu") ?? (UIElement)Not("Müşteri konumu tanımlı değil; ilk ziyaretin konumu onay kuyruğundan müşteri konumu yapılabilir."));
        // The id is copied to a local so the button lambdas capture a plain value, not the record.
        var id = m.Id;
        ozet.Children.Add(Dugmeler(
            Ui.Buton("Saha ekranında aç", "ikincil", "harita", () => Gezgin.Sayfa("saha", new { musteri = id })),
            Ui.Buton("Cari ekstre", "hayalet", "belge", () => Gezgin.Yazdir("musteri", id, "cari-ekstre")),
            Ui.Buton("Fiyat listesi / katalog", "hayalet", "etiket", () => Gezgin.Yazdir("musteri", id, "musteri-katalog")),
            app.Kimlik.RolIzinli(new[] { "satis_muduru" }) ? Ui.Buton("B2B sipariş linki", "hayalet", "dis_baglanti", () => Gezgin.Sayfa("b2b", new { musteri = id })) : null));
        return Ui.Bolum("Risk ve cari özet", ozet);
    }

    public static UIElement SiparisDetay(Kayit s, Uygulama app)
    {
        var icerik = Ui.Dikey(16);
        // Approval requests are listed in id order, so they appear in the order they were created.
        var talepler = app.Listele("onay_talebi", new Kosul { ["siparis_id"] = s.Id }, orderBy: "id ASC");
        if (talepler.Count > 0)
        {
            var kutu = Ui.Dikey(0);
            foreach (var t in talepler)
            {
                // The decision text joins the decider's name and "— note" with a space. Birlestir
                // drops the parts that are null, so an undecided request yields an empty string.
                var karar = Birlestir([t.Bos("karar_veren_id") ? null : app.KullaniciAdi(t.Tam("karar_veren_id")), t.Bos("karar_notu") ? null : "— " + t.Metin("karar_notu")], " ");
                // Known durum values map to "sari", "yesil" and "kirmizi"; any other value falls
                // back to "gri".
                var renk = t.Metin("durum") switch { "bekliyor" => "sari", "onaylandi" => "yesil", "reddedildi" => "kirmizi", _ => "gri" };
                var oge = Ui.ListeOgesi(app.Goster("onay_talebi", "tur", t["tur"]) + " · " + app.Goster("onay_talebi", "gereken_rol", t["gereken_rol"]),
                    Birlestir([t.Metin("hesaplanan_deger"), karar], " · "), renk, SecimRozeti(app, "onay_talebi", "durum", t["durum"]));
                // The tooltip adds the decision on a second line only when there is one.
                oge.ToolTip = t.Metin("hesaplanan_deger") + (karar.Length > 0 ? "\n" + karar : string.Empty);
                kutu.Children.Add(oge);
            }
            // The shortcut to the approval queue appears only while the order still waits for
            // approval and the user has the satis_muduru role.
            if (s.Metin("durum") == "onay_bekliyor" && app.Kimlik.RolIzinli(new[] { "satis_muduru" }))
            {
                var sid = s.Id;
                var git = Ui.Buton("Onay kuyruğu", "ana", "onay", () => Gezgin.Sayfa("onay-kuyrugu", new { varlik = "siparis", id = sid }));
                git.HorizontalAlignment = HorizontalAlignment.Left;
                kutu.Children.Add(git);
            }
            icerik.Children.Add(Ui.Bolum("Onay talepleri", kutu));
        }
        var ozel = new List<KeyValuePair<string, object?>>();
        var bedava = new List<string>();
        // Only lines with a non-zero bedava_mi are listed. Quantity is shown with up to four
        // decimals, and the campaign name is appended when the line has one.
        foreach (var k in app.Kalemler("siparis", s.Id))
            if (k.Tam("bedava_mi") != 0)
                bedava.Add(app.GorunumAdi("urun", k.Tam("urun_id")) + " — " + Tr.SayiKisa(k["miktar"], 4) + " adet bedava" + (k.Bos("kampanya_id") ? string.Empty : " (" + app.GorunumAdi("kampanya", k.Tam("kampanya_id")) + ")"));
        if (bedava.Count > 0) ozel.Add(new KeyValuePair<string, object?>("Kampanya bedava satırları", string.Join("\n", bedava)));
        // The discount explanation is always added. Map, signature, offline and shipment entries
        // are added only when their data exists.
        ozel.Add(new KeyValuePair<string, object?>("Zincirleme iskonto", "Liste iskontoları + müşteri genel iskontosu + kampanya + ek iskonto sırayla uygulanır (satır başına). İskonto toplamı: " + Tr.ParaBicim(s["iskonto_toplam"])));
        var harita = HaritaLink(s.OndalikVeyaNull("enlem"), s.OndalikVeyaNull("boylam"));
        if (harita is not null) ozel.Add(new KeyValuePair<string, object?>("Sipariş konumu", harita));
        var img = Resim(app, s.MetinVeyaNull("musteri_imza"), 70.0);
        if (img is not null) ozel.Add(new KeyValuePair<string, object?>("Müşteri imzası", img));
        if (s.Tam("cevrimdisi") != 0) ozel.Add(new KeyValuePair<string, object?>("Çevrimdışı", "Sipariş cihazda internet yokken alındı; kayıtta fiyat ve kurallar yeniden doğrulandı" + (s["cihaz_genel_toplam"] is null ? string.Empty : " (cihaz toplamı " + Tr.ParaBicim(s["cihaz_genel_toplam"]) + ")") + "."));
        // Reads only the first shipment line that references this order, so an order split across
        // several shipments shows just one of them.
        var sevkiyat = app.Db.Satir(
            "SELECT k.`irsaliye_no`, s.`sevk_no`, s.`id` AS sid FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE k.`siparis_id` = ? LIMIT 1",
            new object[] { s.Id });
        // The irsaliye number goes on the second line only when it is filled.
        if (sevkiyat is not null) ozel.Add(new KeyValuePair<string, object?>("Sevkiyat", TopBottom(RecordLink(app, "sevkiyat", sevkiyat.Tam("sid"), sevkiyat.Metin("sevk_no")), sevkiyat.Bos("irsaliye_no") ? null : "İrsaliye " + sevkiyat.Metin("irsaliye_no"))));
        ozel.Add(new KeyValuePair<string, object?>("ERP", s.Tam("erp_aktarildi") != 0
            ? Ui.Rozet("Aktarıldı · " + Tr.TarihSaatBicim(s["erp_aktarim_tarihi"]), "yesil")
            : Ui.Rozet("Aktarılmadı", "gri")));
        icerik.Children.Add(Ui.Bolum("Sipariş ayrıntıları", Ui.TanimListesi(ozel, 1)));
        return icerik;
    }

    public static UIElement SevkiyatDetay(Kayit sv, Uygulama app)
    {
        var icerik = Ui.Dikey(10);
        var id = sv.Id;
        // The next-step button appears only when the current durum has a next step and the user
        // may write shipments. The target status is captured when the tab is built.
        if (SevkiyatSonrakiAdim(sv.Metin("durum")) is { } adim && app.Kimlik.Izin("sevkiyat", "yaz"))
        {
            var b = Ui.Buton(adim.Etiket, "ana", "ileri", () => SevkiyatIlerlet(app, id, adim.Deger));
            b.HorizontalAlignment = HorizontalAlignment.Left;
            icerik.Children.Add(b);
        }
        icerik.Children.Add(Dugmeler(
            Ui.Buton("Toplama listesi", "hayalet", "liste", () => Gezgin.Yazdir("sevkiyat", id, "toplama-listesi")),
            Ui.Buton("Sevk irsaliyesi önizleme", "hayalet", "yazdir", () => Gezgin.Yazdir("sevkiyat", id, "sevk-irsaliyesi"))));
        var eksikler = SalesRules.EirsaliyeEksikler(app, sv);
        icerik.Children.Add(eksikler.Count > 0 ? Ui.Uyari("e-İrsaliye için eksik bilgiler: " + string.Join(", ", eksikler), "uyari")
            : Ui.Uyari("e-İrsaliye için gerekli alıcı, araç ve şoför bilgileri tam. Veriyi ERP aktarım merkezinden dışa aktarabilirsiniz.", "basari"));
        return Ui.Bolum("Sevkiyat işlemleri", icerik);
    }

    /// <summary>
    /// Maps each shipment status to its next status and button label, in the order planlandi →
    /// toplaniyor → yuklendi → yolda → tamamlandi. tamamlandi and any unknown status return null,
    /// which means no button.
    /// </summary>
    public static (string Deger, string Etiket)? SevkiyatSonrakiAdim(string durum) => durum switch
    {
        "planlandi" => ("toplaniyor", "Toplamaya başla"),
        "toplaniyor" => ("yuklendi", "Yüklendi (irsaliye no ver)"),
        "yuklendi" => ("yolda", "Yola çıktı"),
        "yolda" => ("tamamlandi", "Teslimat tamamlandı"),
        _ => null
    };

    /// <summary>
    /// Saves only the durum field. On failure Dene has already notified the user, so the method
    /// returns without reloading or announcing.
    /// </summary>
    public static void SevkiyatIlerlet(Uygulama app, long id, string durum)
    {
        if (!Dene(app, () => app.Kaydet("sevkiyat", new Kayit { ["durum"] = durum }, id))) return;
        // The record is read again after saving so the message shows the stored status and any
        // irsaliye number set during the save.
        if (app.Bul("sevkiyat", id) is { } g)
            app.Bildir("basari", g.Metin("sevk_no") + ": " + app.Goster("sevkiyat", "durum", g["durum"]) + (g.Bos("irsaliye_no") ? string.Empty : " · irsaliye " + g.Metin("irsaliye_no")));
        // Announces the changed shipment, then orders with id 0, before refreshing the current
        // page so other views can update.
        KayitIslemleri.Duyur("sevkiyat", id);
        KayitIslemleri.Duyur("siparis", 0);
        Gezgin.Yenile();
    }

    public static UIElement PlasiyerDetay(Kayit p, Uygulama app)
    {
        var bugun = Tr.Bugun();
        var uyum = SalesRules.ZiyaretUyumu(app, p.Id, bugun);
        var ozet = SalesRules.GunSonuOzet(app, p.Id, bugun);
        // The turnover and collection figures for the month use the same year-month key as the
        // dashboard.
        var prim = SalesRules.PrimGerceklesen(app, p.Id, Saat.Simdi.ToString("yyyy-MM", Inv));
        var satirlar = new List<object?[]>();
        var musteriIdler = new List<long>();
        // Each planned customer becomes a row with its route order, name, route name and today's
        // result. A planned customer without a visit shows "bekliyor".
        foreach (var (n, rota) in uyum.Plan)
        {
            // A visit flagged supheli shows its result next to a "şüpheli" marker.
            var sonuc = uyum.Edilen.TryGetValue(n, out var z)
                ? (z.Tam("supheli") != 0 ? Ui.Yatay(4, SecimRozeti(app, "ziyaret", "sonuc", z["sonuc"]), Ui.Rozet("şüpheli", "kirmizi")) : SecimRozeti(app, "ziyaret", "sonuc", z["sonuc"]))
                : Ui.Rozet("bekliyor", "gri");
            satirlar.Add([rota.Sira.ToString(Inv), app.GorunumAdi("musteri", n), rota.RotaAd, sonuc]);
            // musteriIdler follows the same order as satirlar, so a clicked row index opens the
            // right customer.
            musteriIdler.Add(n);
        }
        var ist = Ui.Izgara(new UIElement?[]
        {
            Ui.Istatistik("Bugün rota", uyum.PlanliEdilen + " / " + uyum.Planlanan, "harita", "mavi", uyum.Uyum is { } u ? "Uyum %" + Tr.SayiKisa(u, 1) : "Plan yok"),
            Ui.Istatistik("Bugün sipariş", Tr.ParaBicim(ozet.SiparisTutar), "sepet", "yesil", ozet.SiparisAdet + " adet"),
            Ui.Istatistik("Kasaya teslim edilecek", Tr.ParaBicim(ozet.SistemNakit + ozet.SistemCekTutar), "cuzdan", "turuncu", "nakit + çek"),
            Ui.Istatistik("Bu ay teslim ciro", Tr.ParaBicim(prim.Ciro), "grafik", "mor", "tahsilat " + Tr.ParaBicim(prim.Tahsilat))
        }, 2, 10, 0);
        var tablo = Ui.Tablo(new[] { new TabloSutunu("#", false, "Auto"), new TabloSutunu("Müşteri", false, "1.6*"), new TabloSutunu("Rota", false, "*"), new TabloSutunu("Bugün", false, "Auto") },
            satirlar, null, i => Gezgin.Ac("musteri", musteriIdler[i]), "Bugün için planlı rota yok.");
        return Ui.Bolum("Bugünkü durum", Ui.Dikey(12, ist, tablo));
    }

    public static UIElement GunSonuDetay(Kayit g, Uygulama app)
    {
        // Lists the collections linked to this day-end closing in time order; a row click opens
        // the collection through liste[i].
        var liste = app.Listele("tahsilat", new Kosul { ["gun_sonu_id"] = g.Id }, orderBy: "tarih_saat ASC");
        var tablo = Ui.Tablo(new[]
            {
                new TabloSutunu("Makbuz", false, "1.2*"), new TabloSutunu("Müşteri", false, "1.4*"),
                new TabloSutunu("Tutar", true, "Auto"), new TabloSutunu("Teslim", false, "Auto")
            },
            liste.Select(t => new object?[] { IkiSatir(t.Metin("tahsilat_no"), Tr.TarihSaatBicim(t["tarih_saat"]) + " · " + app.Goster("tahsilat", "tur", t["tur"])), app.GorunumAdi("musteri", t.Tam("musteri_id")), Tr.ParaBicim(t["tutar"]), SecimRozeti(app, "tahsilat", "teslim_durumu", t["teslim_durumu"]) }).ToList(),
            null, i => Gezgin.Ac("tahsilat", liste[i].Id), g.Metin("durum") == "acik" ? "Gün sonu açık: kapatıldığında tahsilatlar buraya bağlanır." : "Tahsilat yok.");
        var id = g.Id;
        var yazdir = Ui.Buton("Kasa teslim tutanağı", "hayalet", "yazdir", () => Gezgin.Yazdir("gun_sonu", id, "kasa-tutanagi"));
        yazdir.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Bolum("Mutabakata giren tahsilatlar", Ui.Dikey(10, tablo, yazdir));
    }

    public static UIElement CekDetay(Kayit c, Uygulama app)
    {
        var satirlar = new List<KeyValuePair<string, object?>>();
        if (!c.Bos("vade_tarihi"))
        {
            // Days from today to the due date. Example: 2 gives "sari", 10 gives "gri", -5 gives
            // "5 gün geçti" in "kirmizi".
            var kalan = Tr.GunFarki(Tr.Bugun(), c.Metin("vade_tarihi"));
            satirlar.Add(new("Vadeye kalan", kalan < 0 ? Ui.Rozet(Math.Abs(kalan) + " gün geçti", "kirmizi") : Ui.Rozet(kalan + " gün", kalan <= 3 ? "sari" : "gri")));
        }
        // When the karekod registration is not done, a cheque shows "kirmizi" with its deadline,
        // while a note shows just "Senet". A done registration shows its date.
        satirlar.Add(new("Karekod kaydı", c.Tam("karekod_kaydi_yapildi") == 0
            ? (c.Metin("evrak_tur") == "cek" ? (UIElement)Ui.Rozet("Yapılmadı — son gün " + Tr.TarihBicim(c["karekod_son_tarih"]), "kirmizi") : Ui.Yazi("Senet", true, 13.0, false, true))
            : Ui.Rozet("Kaydedildi " + Tr.TarihBicim(c["karekod_kayit_tarihi"]), "yesil")));
        // Only one collection row is used for this cheque, even if the query returns more.
        var tahsilat = app.Db.Satir("SELECT `id`, `tahsilat_no` FROM `tahsilat` WHERE `cek_senet_id` = ?", new object[] { c.Id });
        if (tahsilat is not null) satirlar.Add(new("Tahsilat", RecordLink(app, "tahsilat", tahsilat.Tam("id"), tahsilat.Metin("tahsilat_no"))));
        var foto = Ui.Yatay(8, Resim(app, c.MetinVeyaNull("on_foto"), 64.0), Resim(app, c.MetinVeyaNull("arka_foto"), 64.0));
        var icerik = Ui.Dikey(10, Ui.TanimListesi(satirlar, 2));
        // The photo row is added only when it has children, so a cheque with no loadable photos
        // adds no empty row.
        if (foto.Children.Count > 0) icerik.Children.Add(foto);
        icerik.Children.Add(Not("Karekodlu çekler hamil tarafından Karekod Okutma ve Bilgi Paylaşım Sistemi'ne (banka şubesi / mobil uygulama) kaydedilir; program bu kaydın yapılıp yapılmadığını takip eder, sisteme doğrudan bağlanmaz."));
        return Ui.Bolum("Portföy takibi", icerik);
    }

    public static UIElement HedefDetay(Kayit h, Uygulama app)
    {
        // Turnover and collection realisation are read as stored percentages and passed straight
        // to HedefSatiri.
        var ciro = h.Ondalik("ciro_gerceklesme");
        var tahsilat = h.Ondalik("tahsilat_gerceklesme");
        // The cast to decimal happens before the division, so the result is not truncated by
        // integer division. Example: 45 of 60 visits gives 75, where long division would give 0. A
        // target of zero shows 0.
        var ziyaretY = h.Tam("ziyaret_hedefi") > 0 ? (decimal)h.Tam("gerceklesen_ziyaret") / h.Tam("ziyaret_hedefi") * 100 : 0m;
        return Ui.Bolum("Gerçekleşme", Ui.Dikey(6,
            HedefSatiri("Ciro", ciro),
            HedefSatiri("Tahsilat", tahsilat, "çarpan " + Tr.SayiKisa(h["carpan"], 1)),
            HedefSatiri("Ziyaret", ziyaretY),
            Not("Prim = (teslim edilen net ciro − onaylı iadeler) × prim oranı × çarpan. Çarpan tahsilat gerçekleşmesine bağlıdır: %80 altı 0, %80–100 arası 1, %100 üstü 1,2. «Taslak» kayıtta gerçekleşenler her kayıtta yeniden hesaplanır.")));
    }
}
