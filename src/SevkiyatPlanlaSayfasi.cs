/*
 * Builds the shipment-planning screen. It lists approved orders due on or before a delivery date,
 * optionally narrowed to one district, and lets the user tick orders to either create a shipment
 * or preview a consolidated picking list. The filter and selection state lives in the page context
 * parameters `teslim`, `ilce` and `siparis`. Actions rewrite those parameters through `Yenile` and
 * redraw the page, and `Ciz` reads them back at the top. Below the candidates it shows how many
 * orders still await approval and lists open shipments, each with a button that moves it to its
 * next status. `Olustur` saves one shipment with one line per ticked order.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace SahaDefter;

/// <summary>Sevkiyat planlama.</summary>
public static class SevkiyatPlanlaSayfasi
{
    /// <summary>
    /// Shelf numbers, counts and ids are formatted with the invariant culture, so no
    /// locale-specific separators appear.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        var bugun = Tr.Bugun();
        // When the parameter is missing or does not parse, the delivery cutoff defaults to
        // tomorrow.
        var teslim = Alan.TarihCoz(b.Al("teslim")) ?? Tr.TarihEkle(bugun, 1, "day");
        var ilce = (b.Al("ilce") ?? string.Empty).Trim();
        // These ids come from the comma-joined `siparis` parameter that `Yenile` writes. When any
        // are present, the matching boxes start ticked and the picking-list preview is shown.
        var secili = SalesRules.IdListesi(b.Al("siparis"));
        // Without write permission the page stays viewable, but the create form and the
        // status-advance buttons are left out.
        bool yazabilir = app.Kimlik.Izin("sevkiyat", "yaz");

        // Aday siparişler: yalnız ONAYLANMIŞ olanlar
        var adaylar = app.Listele("siparis", new Kosul
        {
            ["durum"] = "onaylandi",
            ["teslim_tarihi <="] = teslim,
        }, orderBy: "teslim_tarihi ASC", limit: 500);
        // Districts are collected from every candidate before the district filter runs. This keeps
        // every district in the dropdown while one is selected.
        var ilceler = new SortedSet<string>(StringComparer.Ordinal);
        var rowsA = new List<object?[]>();
        var kutular = new List<CheckBox>();
        foreach (var sip in adaylar)
        {
            // Each candidate costs one customer lookup, and each kept candidate also costs one
            // case-count query, for up to 500 orders.
            var musteri = app.Bul("musteri", sip.Tam("musteri_id"));
            var ilceMusteri = musteri?.Metin("ilce") ?? string.Empty;
            if (ilceMusteri.Length > 0) ilceler.Add(ilceMusteri);
            // The district filter runs in memory by exact match. When a district is chosen,
            // customers with no district are dropped.
            if (ilce.Length > 0 && ilceMusteri != ilce) continue;
            // Each line's quantity is divided by its units-per-case, or by 1 when that is null or
            // not positive. For example, 30 units at 10 per case plus 5 units with no case size
            // gives 3 + 5 = 8 cases.
            var koli = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(k.`miktar` / CASE WHEN COALESCE(k.`koli_ici`, 0) > 0 " +
                "THEN k.`koli_ici` ELSE 1 END), 0) FROM `siparis_kalem` k WHERE k.`siparis_id` = ?",
                sip.Id);
            // The checkbox carries the order id and starts ticked if the id was in the selection
            // parameter, so ticks survive a redraw.
            var chk = LedgerPage.SecimKutusu(sip.Id, secili.Contains(sip.Id));
            kutular.Add(chk);
            // An order counts as overdue when its delivery date is before today, and it then gets
            // a red badge. Orders with no delivery date are never flagged.
            var geciken = !sip.Bos("teslim_tarihi") && SalesRules.Karsilastir(sip.Metin("teslim_tarihi"), bugun) < 0;
            rowsA.Add(new object?[]
            {
                chk,
                SdArayuz.RecordLink(app, "siparis", sip.Id, sip.Metin("siparis_no")),
                SdArayuz.IkiSatir(musteri?.Metin("unvan") ?? string.Empty,
                    SdArayuz.Birlestir(new[] { ilceMusteri, Tr.Kisalt(musteri?.Metin("adres"), 50) }, " · "), false),
                app.GorunumAdi("plasiyer", sip.Tam("plasiyer_id")),
                geciken ? Ui.Rozet(Tr.TarihBicim(sip["teslim_tarihi"]), "kirmizi", true) : Tr.TarihBicim(sip["teslim_tarihi"]),
                Tr.SayiKisa(koli, 1),
                Tr.ParaBicim(sip["genel_toplam"]),
            });
        }

        var tSec = Ui.Tarih(null, LedgerPage.Tarih(teslim));
        tSec.Width = 150;
        var iSec = Ui.Secim(null,
            ilceler.Select(x => new SecimOgesi(x, x)),
            ilce.Length > 0 ? ilce : null, "Tüm ilçeler");
        iSec.Width = 200;
        // All parameters are cleared first, so anything not passed in is dropped. A district or
        // selection is written only when non-empty.
        void Yenile(string t, string i, IEnumerable<long>? siparisler = null)
        {
            b.Parametreler.Clear();
            b.Parametreler["teslim"] = t;
            if (i.Length > 0) b.Parametreler["ilce"] = i;
            var liste = siparisler?.ToList();
            if (liste is { Count: > 0 }) b.Parametreler["siparis"] = string.Join(",", liste);
            b.Yenile();
        }
        // Pressing the filter button falls back to the current cutoff when the date picker is
        // empty. It passes no ids, so it also clears the selection and closes any preview.
        var filtre = LedgerPage.Cubuk(
            LedgerPage.Etiket("Teslim tarihi ≤"), tSec, iSec,
            Ui.Buton("Süz", "ikincil", "filtre", () => Yenile(LedgerPage.TarihMetni(tSec) ?? teslim, iSec.SeciliDeger ?? string.Empty)));

        // Onay kuyruğu (sevke katılmaz)
        var onayBekleyen = app.Say("siparis", new Kosul { ["durum"] = "onay_bekliyor" });

        // Yeni sevkiyat formu
        var sevkTarihi = Ui.Tarih("Sevk tarihi", Saat.Bugun);
        var plaka = Ui.Metin("Araç plakası", placeholder: "16 ABC 123", maxEntry: 15);
        plaka.Kutu.CharacterCasing = CharacterCasing.Upper;
        var sofor = Ui.Metin("Şoför");
        var soforTckn = Ui.Metin("Şoför TCKN", maxEntry: 11);
        var aday = Ui.Dikey(12);
        // The select-all control is added only when there is at least one candidate row.
        if (kutular.Count > 0) aday.Children.Add(LedgerPage.TumunuSec("Tümünü seç", kutular));
        aday.Children.Add(Ui.Tablo(
        [
            new TabloSutunu(string.Empty, false, "40"),
            new TabloSutunu("Sipariş", false, "Auto"),
            new TabloSutunu("Müşteri / adres", false, "2*"),
            new TabloSutunu("Plasiyer", false, "*"),
            new TabloSutunu("Teslim", false, "Auto"),
            new TabloSutunu("Koli", true, "Auto"),
            new TabloSutunu("Tutar", true, "Auto"),
        ], rowsA, null, bos: "Sevke hazır (onaylanmış) sipariş yok."));
        if (yazabilir)
        {
            aday.Children.Add(Ui.Form(
                (sevkTarihi, AlanGenisligi.Ceyrek), (plaka, AlanGenisligi.Ceyrek), (sofor, AlanGenisligi.Ceyrek), (soforTckn, AlanGenisligi.Ceyrek)));
            // Shipment creation reads the checkboxes at click time, not the selection parameter
            // the page was drawn with.
            aday.Children.Add(SdArayuz.Dugmeler(
                Ui.Buton("Seçilenlerle sevkiyat oluştur", "ana", "kamyon", () =>
                    Olustur(app, LedgerPage.Secilenler(kutular), LedgerPage.TarihMetni(sevkTarihi),
                        plaka.Deger, sofor.Deger, soforTckn.Deger)),
                Ui.Buton("Seçilenlerin toplama listesi", "ikincil", "liste", () =>
                {
                    // The current filter is kept and the ticked ids are written to the parameters,
                    // so the redraw shows the preview for exactly those orders.
                    var ids = LedgerPage.Secilenler(kutular);
                    if (ids.Count == 0)
                    {
                        app.Bildir("uyari", "Toplama listesi için en az bir sipariş seçin.");
                        return;
                    }
                    Yenile(teslim, ilce, ids);
                })));
        }
        else
        {
            aday.Children.Add(Ui.Uyari("Sevkiyat oluşturma yetkiniz yok; listeyi yalnız görüntüleyebilirsiniz."));
        }

        var icerik = Ui.Dikey(16);
        icerik.Children.Add(Ui.Kart(filtre));
        if (onayBekleyen > 0)
        {
            icerik.Children.Add(Ui.Uyari(onayBekleyen + " sipariş onay kuyruğunda bekliyor; onaylanmadan sevkiyata eklenemez.", "uyari"));
        }
        icerik.Children.Add(Ui.Kart(aday, "Sevke hazır siparişler (" + rowsA.Count + ")"));

        // --- Önizleme: konsolide toplama listesi ---
        if (secili.Count > 0)
        {
            // The preview is built from the selection parameter, so ticks changed after the last
            // redraw are not reflected until the list is requested again.
            var onizleme = SalesRules.ToplamaListesi(app, secili);
            var rowsO = onizleme.Select(l => new object?[]
            {
                l.Raf != 0 ? l.Raf.ToString(Inv) : "—",
                l.Urun.Metin("kod"),
                l.Urun.Metin("ad"),
                SdArayuz.Kalin(l.Koli.ToString(Inv)),
                Tr.SayiKisa(l.Adet, 2),
                Tr.SayiKisa(l.Toplam, 2),
                l.Bedava > 0 ? Tr.SayiKisa(l.Bedava, 2) : null,
                l.Siparis.ToString(Inv),
            }).ToList();
            // Passing null removes only the selection, which closes the preview while keeping the
            // date and district filter.
            var kapat = Ui.Buton("Önizlemeyi kapat", "hayalet", "kapat", () => Yenile(teslim, ilce, null));
            icerik.Children.Add(Ui.Kart(Ui.Tablo(
            [
                new TabloSutunu("Raf", false, "Auto"),
                new TabloSutunu("Kod", false, "Auto"),
                new TabloSutunu("Ürün", false, "2*"),
                new TabloSutunu("Koli", true, "Auto"),
                new TabloSutunu("Adet", true, "Auto"),
                new TabloSutunu("Toplam birim", true, "Auto"),
                new TabloSutunu("Bedava dahil", true, "Auto"),
                new TabloSutunu("Sipariş", true, "Auto"),
            ], rowsO, bos: "Satır yok."), "Konsolide toplama listesi — " + secili.Count + " sipariş", kapat));
        }

        // --- Açık sevkiyatlar ve tek dokunuşla toplama / yükleme / yola çıktı ---
        var acikSevk = app.Listele("sevkiyat", new Kosul
        {
            ["durum"] = new[] { "planlandi", "toplaniyor", "yuklendi", "yolda" },
        }, orderBy: "tarih ASC", limit: 50);
        // The id is copied into a local per row so each row's button closures act on their own
        // shipment.
        var rowsS = acikSevk.Select(sv =>
        {
            var id = sv.Id;
            // Each status maps to its successor and a button label. The query only returns four
            // statuses, so the fallback arm covers `yolda` and advances it to `tamamlandi`.
            var (sonraki, etiket) = (sv.Metin("durum")) switch
            {
                "planlandi" => ("toplaniyor", "Toplamaya başla"),
                "toplaniyor" => ("yuklendi", "Yüklendi"),
                "yuklendi" => ("yolda", "Yola çıktı"),
                _ => ("tamamlandi", "Tamamlandı"),
            };
            // The advance button is omitted (null) without write permission, while printing the
            // picking list stays available to everyone.
            var eylemler = Ui.Yatay(6,
                yazabilir ? Ui.Buton(etiket, "ikincil", "ileri",
                    () => SdArayuz.SevkiyatIlerlet(app, id, sonraki)) : null,
                Ui.SimgeButon("liste", "Toplama listesi",
                    () => Gezgin.Yazdir("sevkiyat", id, "toplama-listesi")));
            return new object?[]
            {
                SdArayuz.RecordLink(app, "sevkiyat", id, sv.Metin("sevk_no")),
                Tr.TarihBicim(sv["tarih"]),
                sv.Metin("arac_plaka"),
                sv.Metin("sofor_adi"),
                sv.Tam("siparis_sayisi").ToString(Inv),
                Tr.ParaBicim(sv["toplam_tutar"]),
                SdArayuz.SecimRozeti(app, "sevkiyat", "durum", sv["durum"]),
                SdArayuz.SecimRozeti(app, "sevkiyat", "e_irsaliye_durumu", sv["e_irsaliye_durumu"]),
                eylemler,
            };
        }).ToList();
        // The row-click handler indexes back into `acikSevk`, which relies on `rowsS` having been
        // built in the same order with no rows skipped.
        icerik.Children.Add(Ui.Kart(Ui.Tablo(
        [
            new TabloSutunu("Sevk no", false, "Auto"),
            new TabloSutunu("Tarih", false, "Auto"),
            new TabloSutunu("Plaka", false, "Auto"),
            new TabloSutunu("Şoför", false, "*"),
            new TabloSutunu("Sipariş", true, "Auto"),
            new TabloSutunu("Tutar", true, "Auto"),
            new TabloSutunu("Durum", false, "Auto"),
            new TabloSutunu("e-İrsaliye", false, "Auto"),
            new TabloSutunu(string.Empty, false, "Auto"),
        ], rowsS,
            onSatir: i => Gezgin.Ac("sevkiyat", acikSevk[i].Id),
            bos: "Açık sevkiyat yok."), "Açık sevkiyatlar"));
        return icerik;
    }

    /// <summary>Seçilen siparişlerden tek sevkiyat oluşturur.</summary>
    static void Olustur(Uygulama app, List<long> idler, string? tarih, string plaka, string sofor, string soforTckn)
    {
        // An empty selection stops here, before anything is saved.
        if (idler.Count == 0)
        {
            app.Bildir("hata", "Sevkiyata eklemek için en az bir sipariş seçin.");
            return;
        }
        // The closure assigns the saved shipment's id here. If `Dene` reports failure, the method
        // returns before notifying or navigating.
        long id = 0;
        // Each ticked order becomes one shipment line whose delivery status starts as `bekliyor`.
        var kalemler = idler.Select(sid => new Kayit { ["siparis_id"] = sid, ["teslim_durumu"] = "bekliyor" }).ToList();
        if (!SdArayuz.Dene(app, () => id = app.Kaydet("sevkiyat", new Kayit
        {
            ["tarih"] = tarih ?? Tr.Bugun(),
            ["arac_plaka"] = plaka,
            ["sofor_adi"] = sofor,
            ["sofor_tckn"] = soforTckn,
            ["durum"] = "planlandi",
        }, kalemler: kalemler))) return;
        app.Bildir("basari", idler.Count + " sipariş sevkiyata alındı; siparişler «Toplanıyor» oldu. Toplama listesini yazdırabilirsiniz.");
        LedgerPage.Duyur("sevkiyat", "siparis");
        // Navigation opens the newly saved shipment, using the id assigned inside the save
        // closure.
        Gezgin.Ac("sevkiyat", id);
    }
}
