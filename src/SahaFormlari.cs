/*
 * Builds the WPF forms for field work: an order form, a collection form and a visit form. Each
 * form assembles a Kayit record and passes it with Meta's device metadata to SalesRules.SahaIsle,
 * and Sonuclandir reports the outcome. Each form creates its device record id once, when it is
 * built, so every save from that form instance sends the same id. In the order form, edits to
 * quantities or the extra discount restart a 250 ms timer whose tick runs Recalculate, which gets
 * a preview from SalesRules.SiparisHesapla. The search filters only hide rows; the calculation and
 * the save always walk every row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Arayuz;
using CY.Veri;
using Microsoft.Win32;

namespace SahaDefter;

/// <summary>
/// Saha işlemlerinin formları:
/// sipariş (koli/adet yan yana, canlı fiyat + kampanya önizlemesi, imza),
/// tahsilat (nakit/çek-senet/kart/havale; evrak fotoğrafı + karekod) ve ziyaret (sipariş almadan uğranan durak).
/// </summary>
public static class SahaFormlari
{
    /// <summary>
    /// File-dialog filter in "description|patterns" form, passed to Ileti.DosyaSec by
    /// CreatePhotoPicker.
    /// </summary>
    const string ResimFiltresi = "Resim dosyaları (*.jpg; *.jpeg; *.png; *.webp)|*.jpg;*.jpeg;*.png;*.webp";

    /// <summary>Gönderimin üst bilgisi: cihaz kayıt kimliği, cihaz adı ve varsa dosyalar.</summary>
    static Kayit Meta(string cid, IReadOnlyDictionary<string, string>? dosyalar = null)
    {
        // The device label includes the machine name, so submissions from different computers can
        // be told apart.
        var m = new Kayit { ["cihaz_kayit_id"] = cid, ["cihaz"] = "SahaDefter masaüstü (" + Environment.MachineName + ")" };
        // When no files are given, the "dosyalar" key is left out of the record rather than stored
        // as null.
        if (dosyalar != null) m["dosyalar"] = dosyalar;
        return m;
    }

    /// <summary>Sonucu bildirir; hata değilse değişen varlıkları duyurup ekranı yeniler.</summary>
    static void Sonuclandir(Uygulama app, SalesRules.SahaSonucu sonuc, Action yenile, params string[] varliklar)
    {
        // Maps the status to a notification tone: "hata" gives error, "onaya_dustu" gives warning,
        // and any other status is shown as success.
        app.Bildir(sonuc.Durum == "hata" ? "hata" : sonuc.Durum == "onaya_dustu" ? "uyari" : "basari", sonuc.Mesaj);
        // On error nothing is announced and the screen is not refreshed, so the entered values
        // stay in the form.
        if (sonuc.Durum == "hata") return;
        // Changed entity names are announced before the refresh callback runs.
        LedgerPage.Duyur(varliklar);
        yenile();
    }

    /// <summary>Tam genişlikte form düğmesi.</summary>
    static Button TamDugme(string etiket, string tur, string simge, Action tikla)
    {
        var d = Ui.Buton(etiket, tur, simge, tikla);
        d.HorizontalAlignment = HorizontalAlignment.Stretch;
        d.MinHeight = 40;
        return d;
    }

    /// <summary>Özet satırı: etiket solda, değer sağda.</summary>
    internal static UIElement CreateSummaryRow(string etiket, TextBlock deger, bool vurgu = false)
    {
        // The emphasised row gets an 8 px top margin instead of 2, which sets it apart from the
        // rows above.
        var g = new Grid { Margin = new Thickness(0, vurgu ? 8 : 2, 0, 2) };
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var a = Ui.Yazi(etiket, !vurgu, vurgu ? 14 : 13, vurgu); a.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(a);
        deger.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(deger, 1);
        g.Children.Add(deger);
        return g;
    }

    /// <summary>Fotoğraf seçme satırı: düğme + dosya adı + önizleme; seçilen yol <paramref name="yaz"/>'a verilir.</summary>
    internal static UIElement CreatePhotoPicker(string etiket, Action<string> yaz)
    {
        // The preview stays collapsed until an image has been decoded successfully.
        var resim = new Image { Height = 64, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
        var ad = Ui.Yazi("Fotoğraf seçilmedi", true, 12, false, true);
        var b = Ui.Buton(etiket, "ikincil", "resim", () =>
        {
            var yol = Ileti.DosyaSec(ResimFiltresi);
            // A cancelled dialog returns null and keeps any earlier selection.
            if (yol == null) return;
            // The path goes to the caller before the preview is attempted, so a file that cannot
            // be previewed is still kept as the selection.
            yaz(yol); ad.Text = Path.GetFileName(yol);
            try
            {
                var onizleme = new BitmapImage();
                onizleme.BeginInit();
                onizleme.CacheOption = BitmapCacheOption.OnLoad; // dosya kilidi kalmasın
                onizleme.UriSource = new Uri(yol);
                // Decodes at 128 px, twice the 64 px display height, so large photos are not held
                // in memory at full size.
                onizleme.DecodePixelHeight = 128;
                onizleme.EndInit();
                // Freezing makes the bitmap read-only, and it can then be assigned as the image
                // source.
                onizleme.Freeze();
                resim.Source = onizleme;
                // The label is only marked as failed in the catch below; on success it keeps the
                // plain file name.
                resim.Visibility = Visibility.Visible;
            }
            catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException or ArgumentException or InvalidOperationException)
            { resim.Visibility = Visibility.Collapsed; ad.Text = Path.GetFileName(yol) + " (önizleme açılamadı)"; }
        });
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Dikey(6, b, ad, resim);
    }

    /// <summary>Sipariş formu: kalemler solda, canlı özet sağda; kesin tutar kayıtta yeniden hesaplanır.</summary>
    public static UIElement Siparis(Uygulama app, Kayit plasiyer, Kayit Customer,
        IReadOnlyDictionary<long, (long Koli, long Adet)> LastOrderQuantities, Action yenile)
    {
        // The upper limit for the extra discount percentage and for the payment term in days;
        // Recalculate clamps to the same discount limit.
        const int IskontoTavan = 100;
        const int VadeTavan = 365;
        // Generated once per form build and sent both as cihaz_kayit_id and in Meta, so repeated
        // saves carry the same id.
        var RecordId = SalesRules.NewUuid();
        // Supplies the products, the order-amount thresholds (Esik), the general value passed to
        // KatalogFiyat and the catalog version (Surum).
        var veri = SalesRules.KatalogVeri(app, Customer, false);
        var satirlar = new List<UrunSatiri>();
        // Holds the last grand total from Recalculate; it is sent as cihaz_toplam when the order
        // is saved.
        decimal sonGenel = 0;
        // Debounce timer: it is restarted on each edit and fires once, 250 ms after the last
        // change.
        var zamanlayici = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        var SubtotalText = Ui.Yazi("0,00 ₺"); var DiscountText = Ui.Yazi("0,00 ₺"); var VatText = Ui.Yazi("0,00 ₺");
        var genelT = Ui.Yazi("0,00 ₺", false, 18, true);
        var notT = Ui.Yazi(string.Empty, true, 12.0, false, true);

        var ozet = Ui.Dikey(4, Ui.UstBaslik("Sipariş özeti"),
            CreateSummaryRow("Ara toplam", SubtotalText), CreateSummaryRow("İskonto", DiscountText), CreateSummaryRow("KDV", VatText), Ui.Ayrac(4, 4), CreateSummaryRow("Genel toplam", genelT, true), notT);
        // The thresholds are listed in ascending order of their minimum amount.
        foreach (var e in veri.Esik.OrderBy(e => e.Min))
            ozet.Children.Add(Ui.Yazi("• " + e.Min.ParaBicim() + " üzeri siparişe %" + e.IskontoYuzde.SayiKisa(2) + " (" + e.Ad + ")", true, 11.5, false, true));
        // The hint shows the salesperson's max_ek_iskonto; the field itself accepts values from 0
        // up to IskontoTavan.
        var ExtraDiscount = Ui.Sayi("Ek iskonto %", null, 1, "%", false, "Yetkiniz %" + plasiyer["max_ek_iskonto"].SayiKisa(2) + "; üstü onaya düşer.", null, 0, IskontoTavan);
        // Defaults to "vadeli" when the customer has no stored payment method.
        var odeme = Ui.Secim("Ödeme", SalesRules.Odeme, Customer.Bos("odeme_sekli") ? "vadeli" : Customer.Metin("odeme_sekli"));
        var vade = Ui.Sayi("Vade (gün)", Customer.Tam("vade_gun"), 0, null, false, null, null, 0, VadeTavan);
        // The delivery date defaults to tomorrow.
        var teslim = Ui.Tarih("Teslim tarihi", Saat.Bugun.AddDays(1));
        var not = Ui.Metin("Not", null, null, false, null, null, 1000);

        // Recomputes the preview. It is called by the timer tick, by the copy button, on save and
        // once at build time.
        void Recalculate()
        {
            // Stopping the timer first keeps a pending tick from running a second, redundant
            // calculation after a direct call.
            zamanlayici.Stop();
            // Clamps the extra discount to 0..100, e.g. -5 becomes 0, 150 becomes 100 and an empty
            // field becomes 0. The same value is attached to every line item.
            var ekIsk = Math.Min(IskontoTavan, Math.Max(0m, ExtraDiscount.Deger ?? 0));
            // Only rows with a positive koli or adet become line items; the values have already
            // been truncated and clamped by UrunSatiri.
            var kalemler = satirlar.Where(s => s.Sepette).Select(s => new Kayit
            { ["urun_id"] = s.Urun.Id, ["koli"] = s.KoliDeger, ["adet"] = s.AdetDeger, ["ek_iskonto"] = ekIsk }).ToList();
            // With an empty cart SalesRules is not called: row amounts are cleared, every total
            // shows zero and sonGenel is reset.
            if (kalemler.Count == 0)
            {
                foreach (var s in satirlar) { s.Tutar.Text = string.Empty; s.Bedava.Text = string.Empty; }
                SubtotalText.Text = DiscountText.Text = VatText.Text = genelT.Text = 0m.ParaBicim();
                notT.Text = "Sepet boş: ürün satırlarına koli ya da adet girin."; sonGenel = 0; return;
            }

            // The "saha" channel preview; the server recomputes the binding amount when the record
            // is stored.
            var h = SalesRules.SiparisHesapla(app, Customer, kalemler, "saha", null, false);
            foreach (var s in satirlar)
            {
                // Takes the first paid row for the product; if there is none, the row's amount is
                // left blank.
                var odenen = h.Odenen.FirstOrDefault(r => r.Tam("urun_id") == s.Urun.Id);
                // Adds up the free quantity over all free rows for the product, e.g. rows of 2 and
                // 1 show "+3 bedava".
                var bedava = h.Bedava.Where(r => r.Tam("urun_id") == s.Urun.Id).Sum(r => r.Ondalik("miktar"));
                s.Tutar.Text = odenen == null ? string.Empty : odenen["net_tutar"].ParaBicim();
                s.Bedava.Text = bedava > 0 ? "+" + bedava.SayiKisa(4) + " bedava" : string.Empty;
            }
            SubtotalText.Text = h.AraToplam.ParaBicim(); DiscountText.Text = h.IskontoToplam.ParaBicim();
            VatText.Text = h.KdvToplam.ParaBicim(); genelT.Text = h.GenelToplam.ParaBicim(); sonGenel = h.GenelToplam;
            // The first note counts the products in the cart and, when there are any, the free
            // campaign rows.
            var notlar = new List<string> { kalemler.Count + " ürün" + (h.Bedava.Count > 0 ? " · " + h.Bedava.Count + " kampanya bedava satırı" : string.Empty) };
            // Looks for a paid row on which an order-amount threshold campaign was applied.
            var uygulanan = h.Odenen.FirstOrDefault(r => r.Metin("_kampanya_tur") == "tutar_esigi_iskonto");
            if (uygulanan != null)
            {
                // The campaign name is appended only if its id is found among the catalog
                // thresholds.
                var ka = veri.Esik.FirstOrDefault(x => x.Id == uygulanan.Tam("kampanya_id"));
                notlar.Add("Sipariş kampanyası uygulandı: %" + uygulanan["kampanya_iskonto"].SayiKisa(2) + (ka != null ? " (" + ka.Ad + ")" : string.Empty));
            }
            else
            {
                // When no threshold discount applies, sums the net amount of paid rows without a
                // campaign and looks for the smallest threshold above that sum. Example: sum 800
                // with thresholds 1000 and 2500 gives "200 more for %x". An amount exactly equal
                // to a threshold gets no hint, and so does a sum above every threshold.
                var kampanyasiz = h.Odenen.Where(r => r["kampanya_id"] == null).Sum(r => r.Ondalik("net_tutar"));
                var es = veri.Esik.Where(e => e.Min > kampanyasiz).OrderBy(e => e.Min).FirstOrDefault();
                if (es != null) notlar.Add((es.Min - kampanyasiz).ParaBicim() + " daha (kampanyasız ürünlerde, KDV hariç) eklerseniz %" + es.IskontoYuzde.SayiKisa(2) + " iskonto.");
            }
            notT.Text = string.Join("\n", notlar) + "\nKesin tutar kayıtta yeniden hesaplanır.";
        }

        // Tick handler: the debounced edits end up here.
        void OnRecalcTick(object? a, EventArgs b) => Recalculate();
        // Restarting on every edit means that keystrokes less than 250 ms apart postpone the
        // calculation until typing pauses.
        void ResetRecalcTimer() { zamanlayici.Stop(); zamanlayici.Start(); }
        void OnExtraDiscountChanged(object? a, EventArgs b) => ResetRecalcTimer();

        var katalog = Ui.Dikey(0, KatalogBasligi());
        foreach (var u in veri.Urunler)
        {
            // Each row's koli and adet changes are wired to restart the shared timer.
            var satir = UrunSatiriOlustur(u, veri.Genel, ResetRecalcTimer);
            satirlar.Add(satir); katalog.Children.Add(satir.Kok);
        }
        if (veri.Urunler.Count == 0) katalog.Children.Add(Ui.Bos("Satışa açık ürün yok.", "kutu"));

        // Süzme çubuğu: ad/marka/kod/barkod araması + kategori + yalnız sepettekiler. Süzme yalnız görünümü değiştirir; hesap ve kayıt tüm satırları gezer.
        var SearchBox = Ui.Metin(null, null, "Ürün ara: ad, marka, kod, barkod", false, null, null, 0);
        SearchBox.Width = 300;
        // Category options are deduplicated in first-seen order. The label comes from
        // SalesRules.Kategoriler, otherwise the raw code is used, and "Diğer" is used for an empty
        // code.
        var katOge = new List<SecimOgesi>();
        foreach (var u in veri.Urunler)
            if (!katOge.Any(k => k.Deger == u.Category)) katOge.Add(new(u.Category, SalesRules.Kategoriler.TryGetValue(u.Category, out var kad) ? kad : u.Category.Length > 0 ? u.Category : "Diğer"));
        var kategori = Ui.Secim(null, katOge, null, "Tüm kategoriler");
        kategori.Width = 200;
        var OnlyInCartBox = Ui.OnayKutusu("Yalnız sepettekiler");

        void ApplyFilters()
        {
            // The query is lowercased with Tr.TrKucuk, the same way as each row's Ara text, so the
            // ordinal Contains compares like with like.
            var q = Tr.TrKucuk(SearchBox.Deger.Trim()); var b = kategori.SeciliDeger;
            foreach (var s in satirlar)
            {
                // A row is shown only if all three conditions hold: the text matches, the category
                // matches or none is chosen, and the row is in the cart when that box is ticked.
                var g = (q.Length == 0 || s.Ara.Contains(q, StringComparison.Ordinal)) && (String.IsNullOrEmpty(b) || s.Urun.Category == b) && (!OnlyInCartBox.Deger || s.Sepette);
                s.Kok.Visibility = g ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        void OnSearchChanged(object? a, EventArgs b) => ApplyFilters();
        void OnCategoryChanged(object? a, EventArgs b) => ApplyFilters();
        void OnOnlyInCartChanged(object? a, EventArgs b) => ApplyFilters();
        // The filters run right away on each change; they do not go through the recalculation
        // timer.
        SearchBox.Degisti += OnSearchChanged;
        kategori.Degisti += OnCategoryChanged;
        OnlyInCartBox.Degisti += OnOnlyInCartChanged;

        var cubuk = LedgerPage.Cubuk(SearchBox, kategori, OnlyInCartBox);
        // The copy button is added only when a last order exists, and it is placed at the front of
        // the filter bar.
        if (LastOrderQuantities.Count > 0) cubuk.Children.Insert(0, new Border { Margin = new Thickness(0, 4, 10, 4), Child = Ui.Buton("Son siparişi kopyala", "ikincil", "kopyala", () =>
        {
            foreach (var s in satirlar)
            {
                // Quantities of zero or less become empty fields, and products not in the last
                // order are cleared, so the cart is replaced rather than merged.
                if (LastOrderQuantities.TryGetValue(s.Urun.Id, out var k)) { s.Koli.Deger = k.Koli <= 0 ? null : k.Koli; s.Adet.Deger = k.Adet <= 0 ? null : k.Adet; }
                else { s.Koli.Deger = null; s.Adet.Deger = null; }
            }
            // Recalculates right away instead of waiting for the timer, which also stops any tick
            // the value changes may have scheduled; then it filters again so "Yalnız sepettekiler"
            // reflects the new cart.
            Recalculate(); ApplyFilters();
        }, "Son siparişteki ürün ve miktarları sepete koyar") });

        // Ink canvas for the customer's signature; its strokes are rendered to PNG on save.
        var SignatureCanvas = new InkCanvas { Height = 150, Background = Brushes.White, Cursor = System.Windows.Input.Cursors.Pen };
        SignatureCanvas.DefaultDrawingAttributes = new DrawingAttributes { Color = Color.FromRgb(30, 41, 59), Width = 2.4, Height = 2.4, FitToCurve = true };
        var imzaCercevesi = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = SignatureCanvas, ClipToBounds = true };
        imzaCercevesi.SetResourceReference(Border.BorderBrushProperty, "LineStrongBrush");
        var imzaTemizle = Ui.Buton("Temizle", "hayalet", "sil", () => SignatureCanvas.Strokes.Clear());
        imzaTemizle.HorizontalAlignment = HorizontalAlignment.Left;
        var imzaSol = Ui.Dikey(6, Ui.UstBaslik("Müşteri imzası"), imzaCercevesi, imzaTemizle);

        var kaydet = TamDugme("Siparişi kaydet", "ana", "kaydet", () =>
        {
            // Recalculating immediately makes sonGenel match the current entries even if a tick
            // was still pending.
            Recalculate();
            var koliler = new Dictionary<string, object?>();
            var adetler = new Dictionary<string, object?>();
            // Both dictionaries are keyed by product id formatted with the invariant culture, and
            // both get an entry for every product in the cart, even when one of its quantities is
            // zero.
            foreach (var s in satirlar.Where(s => s.Sepette)) { koliler[s.Urun.Id.ToString(Inv)] = s.KoliDeger; adetler[s.Urun.Id.ToString(Inv)] = s.AdetDeger; }
            // The signature is sent only when strokes exist, and it can still be null if
            // ImzaDataUrl finds the canvas too small. The catalog version and the device total go
            // with the order.
            var kayit = new Kayit
            {
                ["musteri_id"] = Customer.Id, ["cihaz_kayit_id"] = RecordId,
                ["koli"] = koliler,
                ["adet"] = adetler,
                ["ek_iskonto"] = ExtraDiscount.Deger ?? 0,
                ["odeme_sekli"] = odeme.SeciliDeger,
                ["vade_gun"] = vade.Deger is null ? null : ((long)vade.Deger.Value).ToString(Inv),
                ["teslim_tarihi"] = LedgerPage.TarihMetni(teslim),
                ["aciklama"] = not.Deger,
                ["surum"] = veri.Surum.ToString(Inv),
                ["cihaz_toplam"] = sonGenel.ToString(Inv),
                ["imza"] = SignatureCanvas.Strokes.Count > 0 ? ImzaDataUrl(SignatureCanvas) : null
            };
            // After a successful save the order, visit, approval-request and salesperson views are
            // told to refresh.
            Sonuclandir(app, SalesRules.SahaIsle(app, plasiyer, "siparis", kayit, Meta(RecordId)), yenile, "siparis", "ziyaret", "onay_talebi", "plasiyer");
        });

        var sol = Ui.Dikey(10, cubuk, katalog); // arama/filtre en üstte; özet her zaman sağda erişilebilir
        var ozetKart = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 14), Child = ozet, VerticalAlignment = VerticalAlignment.Top };
        ozetKart.SetResourceReference(Border.BackgroundProperty, "CardAltBrush");
        ozetKart.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var iki = new Grid();
        // The catalog column fills the space left over, with at least 520 px; a 16 px gap
        // separates it from the fixed 300 px summary card.
        iki.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 520 });
        iki.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        iki.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        iki.Children.Add(sol);
        Grid.SetColumn(ozetKart, 2);
        iki.Children.Add(ozetKart);

        // Handlers are attached only now, and the first Recalculate fills the summary, including
        // the empty-cart note.
        ExtraDiscount.Degisti += OnExtraDiscountChanged;
        zamanlayici.Tick += OnRecalcTick;
        Recalculate();
        return Ui.Dikey(16, iki, Ui.Form(
            (ExtraDiscount, AlanGenisligi.Yarim), (odeme, AlanGenisligi.Yarim), (vade, AlanGenisligi.Yarim), (teslim, AlanGenisligi.Yarim), (not, AlanGenisligi.Genis)),
            imzaSol, kaydet);
    }

    /// <summary>İmzayı beyaz zeminli PNG olarak data URL'ye çevirir; tuval çok küçükse null döner.</summary>
    private static string? ImzaDataUrl(InkCanvas imza)
    {
        // Width and height are rounded and kept at least 1. A canvas that is not yet laid out
        // (ActualWidth 0) gives 1, which the size check below rejects.
        var w = (int)Math.Max(1, Math.Round(imza.ActualWidth)); var h = (int)Math.Max(1, Math.Round(imza.ActualHeight));
        // Anything under 10 px in either direction produces no image.
        if (w < 10 || h < 10) return null;
        var gorsel = new DrawingVisual();
        using (var dc = gorsel.RenderOpen())
        {
            // The white rectangle is drawn first so the PNG has an opaque background instead of a
            // transparent one.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            imza.Strokes.Draw(dc);
        }
        // At 96 DPI one bitmap pixel equals one device-independent unit, so the image matches the
        // canvas size on screen.
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(gorsel);
        var kod = new PngBitmapEncoder();
        kod.Frames.Add(BitmapFrame.Create(bmp));
        using var bellek = new MemoryStream();
        kod.Save(bellek);
        return SalesRules.DataUrl(bellek.ToArray());
    }

    /// <summary>Katalog listesindeki gibi üst başlık satırı (Ürün / Fiyat / Koli / Adet / Tutar).</summary>
    private static UIElement KatalogBasligi()
    {
        var izgara = SatirIzgarasi();
        izgara.Margin = new Thickness(0, 0, 0, 2);
        (string Ad, HorizontalAlignment Hiza)[] basliklar =
        [ ("Ürün", HorizontalAlignment.Left), ("Fiyat (KDV hariç)", HorizontalAlignment.Right), ("Koli", HorizontalAlignment.Left), ("Adet", HorizontalAlignment.Left), ("Tutar", HorizontalAlignment.Right) ];
        for (var i = 0; i < basliklar.Length; i++)
        {
            // Upper-casing with tr-TR keeps Turkish letters correct, e.g. "Fiyat" becomes "FİYAT".
            var yazi = Ui.Yazi(basliklar[i].Ad.ToUpper(System.Globalization.CultureInfo.GetCultureInfo("tr-TR")), true, 11, true);
            yazi.HorizontalAlignment = basliklar[i].Hiza;
            // The first column's 2 px left margin and the 6 px margins on the others match the
            // margins on the product rows, so the headers line up with the cells.
            yazi.Margin = new Thickness(i == 0 ? 2 : 6, 0, 6, 0);
            Grid.SetColumn(yazi, i); izgara.Children.Add(yazi);
        }
        var kap = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 6, 0, 6), Child = izgara };
        kap.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        return kap;
    }

    /// <summary>Beş sütunlu satır ızgarası: Ürün (esnek), Fiyat 130, Koli 84, Adet 84, Tutar 118; başlık ve satırlar aynı ızgarayı kullanır.</summary>
    private static Grid SatirIzgarasi()
    {
        // The header and every product row use this same layout, so their columns align.
        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 200 });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(118) });
        return izgara;
    }

    /// <summary>Ürün satırı: ürün (ad + kod/marka/koli + kampanya/stok rozeti), fiyat (KDV hariç), koli, adet, tutar.</summary>
    private static UrunSatiri UrunSatiriOlustur(SalesRules.KatalogUrunu u, decimal genel, Action degisti)
    {
        // These limits match the clamps in UrunSatiri.KoliDeger and AdetDeger.
        const int KoliTavan = 9999, AdetTavan = 99999;
        var izgara = SatirIzgarasi();
        // Returns the list price, the selling price and whether a discount applies; the
        // struck-through list price is shown only when it does.
        var (liste, satis, indirimli) = SalesRules.KatalogFiyat(u, genel);
        var ilk = Ui.Yazi(u.Ad, false, 13, true, true);
        // The unit falls back to "adet" when the product has none.
        var alt = Ui.Yazi(SdArayuz.Birlestir([u.Kod, u.Marka], " · ") + " · koli " + u.PackSize + " " + (u.Birim.Length > 0 ? u.Birim : "adet") + " · KDV %" + u.VatRate.SayiKisa(4), true, 11.5, false, true);
        var ilkSutun = Ui.Dikey(2, ilk, alt);
        var rozetler = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
        foreach (var kmp in u.Campaigns)
        {
            // Campaigns of type "b" get a pink badge and all other types a purple one.
            var r = Ui.Rozet(SalesRules.KampanyaMetni(kmp), kmp.Type == "b" ? "pembe" : "mor", true);
            r.Margin = new Thickness(0, 0, 6, 2);
            rozetler.Children.Add(r);
        }
        // Any stock value other than "yok" or "az", including an unknown one, shows as "Stokta".
        var (stokKisa, stokTon) = u.Stok switch { "yok" => ("Stokta yok", "kirmizi"), "az" => ("Stok az", "sari"), _ => ("Stokta", "yesil") };
        var stokR = Ui.Rozet(stokKisa, stokTon, true);
        stokR.Margin = new Thickness(0, 0, 6, 2);
        rozetler.Children.Add(stokR);
        ilkSutun.Children.Add(rozetler);
        ilkSutun.Margin = new Thickness(2, 0, 6, 0);
        izgara.Children.Add(ilkSutun);

        // Fiyat sütunu: geçerli fiyat kalın; kampanya varsa liste fiyatı altında üstü çizili.
        var fiyatSutun = Ui.Dikey(1);
        fiyatSutun.HorizontalAlignment = HorizontalAlignment.Right;
        fiyatSutun.Margin = new Thickness(6, 0, 6, 0);
        var fiyat = Ui.Yazi(satis.ParaBicim(), false, 13, true);
        fiyat.HorizontalAlignment = HorizontalAlignment.Right;
        fiyatSutun.Children.Add(fiyat);
        if (indirimli)
        {
            var eski = Ui.Yazi(liste.ParaBicim(), true, 11.5);
            eski.TextDecorations = TextDecorations.Strikethrough;
            eski.HorizontalAlignment = HorizontalAlignment.Right;
            fiyatSutun.Children.Add(eski);
        }
        // The pack price is the selling price times the pack size, e.g. 12.50 × 24 = 300.00.
        var koliFiyati = Ui.Yazi("koli " + (satis * u.PackSize).ParaBicim(), true, 11.5);
        koliFiyati.HorizontalAlignment = HorizontalAlignment.Right;
        fiyatSutun.Children.Add(koliFiyati);
        Grid.SetColumn(fiyatSutun, 1);
        izgara.Children.Add(fiyatSutun);

        var koli = Ui.Sayi(null, null, 0, null, false, null, null, 0, KoliTavan);
        koli.Margin = new Thickness(6, 0, 6, 0);
        koli.VerticalAlignment = VerticalAlignment.Center;
        koli.ToolTip = "Koli";
        Grid.SetColumn(koli, 2);
        izgara.Children.Add(koli);

        var adet = Ui.Sayi(null, null, 0, null, false, null, null, 0, AdetTavan);
        adet.Margin = new Thickness(6, 0, 6, 0);
        adet.VerticalAlignment = VerticalAlignment.Center;
        adet.ToolTip = "Adet";
        Grid.SetColumn(adet, 3);
        izgara.Children.Add(adet);

        var tutar = Ui.Yazi(string.Empty, false, 13, true);
        tutar.HorizontalAlignment = HorizontalAlignment.Right;
        var bedava = Ui.Yazi(string.Empty, false, 11.5); bedava.HorizontalAlignment = HorizontalAlignment.Right;
        bedava.SetResourceReference(TextBlock.ForegroundProperty, "OkBrush");
        var tutarSutun = Ui.Dikey(1, tutar, bedava);
        tutarSutun.VerticalAlignment = VerticalAlignment.Center;
        tutarSutun.Margin = new Thickness(6, 0, 2, 0);
        Grid.SetColumn(tutarSutun, 4);
        izgara.Children.Add(tutarSutun);

        var kok = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 8, 0, 8), Child = izgara, Background = Brushes.Transparent };
        kok.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        // Both fields forward their changes to the callback, which in the order form restarts the
        // recalculation timer.
        koli.Degisti += (_, _) => degisti();
        adet.Degisti += (_, _) => degisti();
        // The search text joins name, brand, code and barcode with spaces and is lowercased once,
        // so filtering never touches the product data again.
        return new UrunSatiri { Urun = u, Koli = koli, Adet = adet, Tutar = tutar, Bedava = bedava, Kok = kok, Ara = Tr.TrKucuk(u.Ad + " " + u.Marka + " " + u.Kod + " " + u.Barkod) };
    }

    /// <summary>Sipariş kalemi satırı: koli + adet yan yana (ikisi aynı anda geçerli), canlı tutar.</summary>
    private sealed class UrunSatiri
    {
        public required SalesRules.KatalogUrunu Urun { get; init; }
        public required SayiAlani Koli { get; init; }
        public required SayiAlani Adet { get; init; }
        public required TextBlock Tutar { get; init; }
        public required TextBlock Bedava { get; init; }
        public required FrameworkElement Kok { get; init; }
        public required string Ara { get; init; }
        /// <summary>
        /// Truncates the fraction and clamps to 0..9999, e.g. 3.7 becomes 3, -2 becomes 0 and an
        /// empty field becomes 0.
        /// </summary>
        public long KoliDeger => (long)Math.Max(0m, Math.Min(9999, decimal.Truncate(Koli.Deger ?? 0)));
        public long AdetDeger => (long)Math.Max(0m, Math.Min(99999, decimal.Truncate(Adet.Deger ?? 0)));
        /// <summary>
        /// A row is in the cart if either quantity is positive.
        /// </summary>
        public bool Sepette => KoliDeger > 0 || AdetDeger > 0;
    }

    /// <summary>
    /// Invariant culture, so ids and numbers in the record always use a period as the decimal
    /// separator, whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Tahsilat formu: tür seçimine göre çek/senet bölümü (evrak fotoğrafları, karekod) ya da kart/havale referansı açılır; çek/senet dışındaki türlerde evrak alanları gönderilmez.</summary>
    public static UIElement Tahsilat(Uygulama app, Kayit plasiyer, Kayit Customer, Action yenile)
    {
        // Created once per form and shared by the record and Meta, like the order form's id.
        var RecordId = SalesRules.NewUuid();
        var TypeBox = Ui.Secim("Tür", SalesRules.TahsilatTur, "nakit");
        var tutar = Ui.Para("Tutar", null, true);
        var makbuz = Ui.Metin("Matbu makbuz no", null, null, false, null, null, 40);
        var bankaRef = Ui.Metin("Banka / POS referansı", null, null, false, null, null, 80);
        var seri = Ui.Metin("Seri no", null, null, false, null, null, 40);
        var banka = Ui.Metin("Banka", null, null, false, null, null, 80);
        var sube = Ui.Metin("Şube", null, null, false, null, null, 80);
        // The drawer field defaults to the customer's title.
        var kesideci = Ui.Metin("Keşideci / borçlu", Customer.Metin("unvan"), null, false, null, null, 150);
        // Limited to 11 characters, enough for either a 10-digit tax number or an 11-digit
        // national id.
        var kesideciVkn = Ui.Metin("Keşideci VKN / TCKN", null, null, false, null, null, 11);
        var evrakVade = Ui.Tarih("Vade tarihi");
        var karekod = Ui.Metin("Karekod verisi", null, "Karekod okutulduysa metni", false, null, null, 500);
        var aciklama = Ui.Metin("Açıklama", null, null, false, null, null, 250);

        // Set by the photo pickers' callbacks and read when the form is saved.
        string? onYol = null, arkaYol = null;
        var evrakBolum = Ui.Dikey(10, Ui.UstBaslik("Çek / senet"),
            Ui.Form((seri, AlanGenisligi.Yarim), (banka, AlanGenisligi.Yarim), (sube, AlanGenisligi.Yarim), (kesideci, AlanGenisligi.Genis),
                (kesideciVkn, AlanGenisligi.Yarim), (evrakVade, AlanGenisligi.Yarim), (karekod, AlanGenisligi.Genis)),
            Ui.Izgara(new[] { CreatePhotoPicker("Ön yüz fotoğrafı", y => onYol = y), CreatePhotoPicker("Arka yüz fotoğrafı", y => arkaYol = y) }, 2, 16, 220),
            SdArayuz.Not("Çekte ön ve arka fotoğraf zorunludur. Karekodlu çeki ofis Karekod Okutma ve Bilgi Paylaşım Sistemi'ne kaydeder; kayıt yapılmazsa ertesi gün hatırlatılır."));
        var refBolum = Ui.Form((bankaRef, AlanGenisligi.Tam));
        void UpdateSections()
        {
            // A null selection counts as "nakit", which hides both optional sections.
            var t = TypeBox.SeciliDeger ?? "nakit";
            evrakBolum.Visibility = t is "cek" or "senet" ? Visibility.Visible : Visibility.Collapsed;
            refBolum.Visibility = t is "kredi_karti" or "havale_eft" ? Visibility.Visible : Visibility.Collapsed;
        }
        TypeBox.Degisti += (_, _) => UpdateSections();
        // Runs once at build time so the sections match the initial type.
        UpdateSections();

        var kaydet = TamDugme("Tahsilatı kaydet", "basari", "para", () =>
        {
            var kayit = new Kayit
            {
                ["musteri_id"] = Customer.Id, ["cihaz_kayit_id"] = RecordId, ["tur"] = TypeBox.SeciliDeger,
                ["tutar"] = tutar.Deger ?? 0, ["makbuz_no"] = makbuz.Deger, ["banka_ref"] = bankaRef.Deger,
                ["evrak_seri_no"] = seri.Deger, ["evrak_banka"] = banka.Deger, ["evrak_sube"] = sube.Deger, ["evrak_kesideci"] = kesideci.Deger,
                ["evrak_kesideci_vkn"] = kesideciVkn.Deger, ["evrak_vade"] = LedgerPage.TarihMetni(evrakVade),
                ["evrak_karekod"] = karekod.Deger, ["aciklama"] = aciklama.Deger
            };
            // For types other than cheque or note, the document fields are nulled even if they
            // were filled in before the type changed. The receipt number and bank reference are
            // sent for every type.
            if (TypeBox.SeciliDeger is not ("cek" or "senet"))
                foreach (var alan in new[] { "evrak_seri_no", "evrak_banka", "evrak_sube", "evrak_kesideci", "evrak_kesideci_vkn", "evrak_vade", "evrak_karekod" })
                    kayit[alan] = null;
            // Photo paths are attached only for cheque or note; either path can be null if no
            // photo was chosen.
            var dosyalar = TypeBox.SeciliDeger is "cek" or "senet"
                ? new Dictionary<string, string?> { ["on_foto"] = onYol, ["arka_foto"] = arkaYol }
                : null;
            // A collection refreshes the collection, visit, cheque/note, customer and salesperson
            // views.
            Sonuclandir(app, SalesRules.SahaIsle(app, plasiyer, "tahsilat", kayit, Meta(RecordId, dosyalar)), yenile, "tahsilat", "ziyaret", "cek_senet", "musteri", "plasiyer");
        });

        return Ui.Dikey(14, Ui.Form((TypeBox, AlanGenisligi.Yarim), (tutar, AlanGenisligi.Yarim), (makbuz, AlanGenisligi.Yarim)),
            refBolum, evrakBolum, Ui.Form((aciklama, AlanGenisligi.Tam)), kaydet);
    }

    /// <summary>Ziyaret formu: tek sonuç yelpazesi + not; sipariş almadan uğrayan durak. Sipariş/tahsilat kaydı ziyareti kendiliğinden işler — burası yalnız siparişsiz müşteri ziyaretleri içindir.</summary>
    public static UIElement Ziyaret(Uygulama app, Kayit plasiyer, Kayit m, Action yenile)
    {
        // Used as the record id and as the radio group suffix, so option groups from separate form
        // instances do not share a selection.
        var cid = SalesRules.NewUuid();
        // Starts as "siparis_yok", matching the button that is checked initially.
        var secili = "siparis_yok";
        var grup = "sd-sonuc-" + cid;
        var secenekler = new WrapPanel();
        foreach (var (anahtar, etiket) in new[] { ("siparis_yok", "Sipariş yok"), ("isyeri_kapali", "İşyeri kapalı"), ("yetkili_yok", "Yetkili yok"), ("iade_alindi", "İade alındı") })
        {
            var dugme = new RadioButton { Content = etiket, GroupName = grup, IsChecked = anahtar == secili, Margin = new Thickness(0, 0, 4, 4) };
            dugme.SetResourceReference(FrameworkElement.StyleProperty, "SegmentToggle");
            // Each button's handler captures its own key, and whichever button is checked last
            // sets the result that is saved.
            dugme.Checked += (_, _) => secili = anahtar;
            secenekler.Children.Add(dugme);
        }
        // Seçenek kabuğu: zemin ve sınır renkleri etkin temanın kaynaklarından gelir.
        var temaKabugu = new Border { Child = secenekler, CornerRadius = new CornerRadius(9), Padding = new Thickness(3), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left };
        // The background and border come from theme resources, so the shell follows theme changes.
        temaKabugu.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        temaKabugu.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var not = Ui.Metin("Not", null, "Rakip ürün, raf durumu, müşteri talebi…", false, null, null, 1000);
        var kaydet = TamDugme("Ziyareti kaydet", "ikincil", "konum", () =>
        {
            // Only the selected result and the note are sent; unlike the order and collection
            // forms there are no files and no amounts.
            var kayit = new Kayit { ["musteri_id"] = m.Id, ["cihaz_kayit_id"] = cid, ["sonuc"] = secili, ["aciklama"] = not.Deger };
            Sonuclandir(app, SalesRules.SahaIsle(app, plasiyer, "ziyaret", kayit, Meta(cid)), yenile, "ziyaret", "plasiyer");
        });
        return Ui.Dikey(14, Ui.UstBaslik("Ziyaret sonucu"), temaKabugu, Ui.Form((not, AlanGenisligi.Tam)), kaydet, SdArayuz.Not("Sipariş ya da tahsilat kaydı ziyareti kendiliğinden işler; bu form yalnız siparişsiz ziyaretler içindir."));
    }

}
