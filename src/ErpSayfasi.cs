/*
 * Builds an ERP transfer panel that counts and previews records not yet sent, writes orders,
 * collections or e-waybill-ready shipments to a user-chosen CSV file, and imports a customer
 * balance CSV. Every export follows the same order: list the matching records, build rows through
 * SalesRules, save the file, and only then mark the records inside one app.Db.Islem call. Order
 * and collection exports also store their stamp in the setting "sd_son_erp_<type>". The undo bar
 * reads that stamp, and GeriAl unmarks exactly the records carrying it. After any change,
 * LedgerPage.Duyur and b.Yenile refresh listeners and the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace SahaDefter;

/// <summary>ERP aktarım paneli: sipariş ve tahsilatların CSV olarak dışa aktarılması ve ERP bakiye dosyasının içe alınması.</summary>
public static class ErpSayfasi
{
    /// <summary>
    /// Counts and file-name timestamps are formatted with the invariant culture, so file names look
    /// the same on every machine.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Orders not yet exported whose status is one of the four listed values, from approved onward.
    /// The counts, sums, preview and export all use this filter, so the numbers shown match what an
    /// export would pick up.
    /// </summary>
    private static Kosul SiparisKosulu()
    {
        Kosul k = new();
        k["erp_aktarildi"] = 0;
        k["durum"] = new[] { "onaylandi", "toplaniyor", "sevk_edildi", "teslim_edildi" };
        return k;
    }

    /// <summary>
    /// Collections not yet exported that have already been handed in; undelivered collections stay
    /// out of both the count and the export.
    /// </summary>
    private static Kosul TahsilatKosulu() => new()
    {
        ["erp_aktarildi"] = 0,
        ["teslim_durumu"] = "teslim_edildi"
    };

    /// <summary>
    /// Shipments whose e-waybill status is "hazir" and whose state is loaded, on the way or
    /// completed. EirsaliyeDisa sets the status to "aktarildi", which drops those shipments out of
    /// this filter.
    /// </summary>
    private static Kosul EirsaliyeKosulu()
    {
        Kosul k = new();
        k["e_irsaliye_durumu"] = "hazir";
        k["durum"] = new[] { "yuklendi", "yolda", "tamamlandi" };
        return k;
    }

    public static object BuildView(Uygulama app, SayfaBaglami b)
    {
        // A missing or unknown template name falls back to "logo", so later lookups in
        // SalesRules.ErpSablonlari always find a key.
        string sablon = b.Al<string>("sablon", null) ?? "logo";
        if (!SalesRules.ErpSablonlari.ContainsKey(sablon))
        {
            sablon = "logo";
        }

        // Gates both export buttons; it requires read permission on both orders and collections.
        bool yazabilir = app.Kimlik.Izin("siparis", "oku") && app.Kimlik.Izin("tahsilat", "oku");
        int siparisSay = app.Say("siparis", SiparisKosulu());
        decimal siparisTutar = app.Topla("siparis", "genel_toplam", SiparisKosulu());
        int tahsilatSay = app.Say("tahsilat", TahsilatKosulu());
        decimal tahsilatTutar = app.Topla("tahsilat", "tutar", TahsilatKosulu());
        int eirsaliye = app.Say("sevkiyat", EirsaliyeKosulu());

        // Dışa aktarmadan önce neyin gideceği: aktarılmamış ilk birkaç sipariş (en eski önce).
        List<Kayit> onizlemeKayit = app.Listele(
            "siparis", SiparisKosulu(), "tarih_saat ASC", 10, 0);
        // Cells are built in the same order as the five table columns below. onSatir maps a
        // clicked row index i back into onizlemeKayit, so both lists must keep the same order and
        // length.
        List<object[]> onizlemeSatirlari = onizlemeKayit.Select(s => new object[]
        {
            SdArayuz.RecordLink(app, "siparis", s.Id, s.Metin("siparis_no")),
            Tr.TarihBicim(s["tarih_saat"]),
            app.GorunumAdi("musteri", s.Tam("musteri_id")),
            SdArayuz.SecimRozeti(app, "siparis", "durum", s["durum"]),
            Tr.ParaBicim(s["genel_toplam"])
        }).ToList();

        // A new selector is built for each export bar because a WPF element can have only one
        // parent. Choosing a different template reloads the page with the new "sablon" parameter,
        // which runs BuildView again.
        SecimAlani CreateTemplateSelector()
        {
            SecimAlani erpSecim = Ui.Secim(null, SalesRules.ErpSablonlari, sablon, null);
            erpSecim.Width = 220;
            erpSecim.ToolTip = "ERP şablonu";
            erpSecim.Degisti += (_, _) =>
            {
                string? yeni = erpSecim.SeciliDeger;
                // Skips the reload when the selection is empty or unchanged.
                if (yeni != null && yeni != sablon)
                {
                    b.Parametre("sablon", yeni).Yenile();
                }
            };
            return erpSecim;
        }

        // The button uses the primary style only when n > 0. It captures the template chosen at
        // build time; this stays current because any change of template rebuilds the view.
        UIElement CreateExportBar(string islem, string etiket, int n)
        {
            Button disa = Ui.Buton(etiket, n > 0 ? "ana" : "ikincil", "indir",
                () => DisaAktarim(app, b, islem, sablon));
            // For example, 0 pending orders or a user missing either read permission leaves the
            // button disabled.
            disa.IsEnabled = n > 0 && yazabilir;
            return LedgerPage.Cubuk(CreateTemplateSelector(), disa);
        }

        EsitIzgara ozet = Ui.Izgara(new[]
        {
            Ui.Kart(Ui.Dikey(12,
                Ui.Istatistik("Aktarılmamış sipariş", siparisSay.ToString(Inv), "sepet", "mavi", Tr.ParaBicim(siparisTutar)),
                SdArayuz.Not(
                    "Onaylanmış ve sonrasındaki (toplanıyor, sevk, teslim) siparişler; satır bazında malzeme kodu, miktar, fiyat, " +
                    "iskonto1-2, birleşik iskonto3, KDV, bedava işareti."),
                CreateExportBar("siparis", "Siparişleri dışa aktar", siparisSay),
                CreateUndoBar(app, b, "siparis")), "Sipariş → ERP"),
            Ui.Kart(Ui.Dikey(12,
                Ui.Istatistik("Aktarılmamış tahsilat", tahsilatSay.ToString(Inv), "para", "turkuaz", Tr.ParaBicim(tahsilatTutar)),
                SdArayuz.Not(
                    "Kasaya teslim edilmiş (gün sonu mutabakatı yapılmış) tahsilatlar; tür kodu, çek seri ve vadesi."),
                CreateExportBar("tahsilat", "Tahsilatları dışa aktar", tahsilatSay),
                CreateUndoBar(app, b, "tahsilat")), "Tahsilat → ERP")
        }, 2);
        Button bakiyeAl = Ui.Buton(
            "Bakiye dosyasını yükle", "ana", "yukle",
            () => BakiyeIce(app, b));
        // Balance import overwrites customer data, so it needs write permission on "musteri".
        bakiyeAl.IsEnabled = app.Kimlik.Izin("musteri", "yaz");
        Border iceAktarimKarti = Ui.Kart(Ui.Dikey(12,
            LedgerPage.Cubuk(bakiyeAl, Ui.Buton("Şablonu indir", "hayalet", "indir", () => BakiyeSablonu(app))),
            Ui.ZenginYazi(
                "Kolonlar: cari kodu; bakiye; vadesi geçmiş; en eski vade (başlık satırı olabilir, ; ya da , ayraçlı). " +
                "Eşleşme müşteri ", ("cari kodu", true), " ile yapılır; bakiye üzerine yazılır."),
            SdArayuz.Dugmeler(
                Ui.Buton("Cari kartları içe aktar", "ikincil", "kullanicilar",
                    () => Gezgin.Sayfa("__aktar", new { modul = "musteri" })),
                Ui.Buton("Ürün / stok içe aktar", "ikincil", "kutu",
                    () => Gezgin.Sayfa("__aktar", new { modul = "urun" }))),
            SdArayuz.Not(
                "Cari ve ürün kartları genel Excel / CSV içe aktarma ekranıyla alınır: başlıklar alan adlarıyla eşleşir, ERP cari / ürün " +
                "kodu korunur, hatalı satırlar listelenir. Bu ekran yeni kart ekler; var olan kartların bakiyesi yukarıdaki bakiye " +
                "dosyasıyla güncellenir.")
        ), "ERP → SahaDefter (içe aktarım)");
        Button eIrsDisa = Ui.Buton("e-İrsaliye hazır verisini indir", eirsaliye > 0 ? "ana" : "ikincil", "indir",
            () => EirsaliyeDisa(app, b));
        // Enabled only when at least one shipment is ready and the user can read shipments.
        eIrsDisa.IsEnabled = eirsaliye > 0 && app.Kimlik.Izin("sevkiyat", "oku");
        eIrsDisa.HorizontalAlignment = HorizontalAlignment.Left;
        Border eirsaliyeKarti = Ui.Kart(Ui.Dikey(12,
            Ui.Istatistik("Hazır sevkiyat", eirsaliye.ToString(Inv), "belge", eirsaliye > 0 ? "sari" : "gri",
                "alıcı VKN, adres, plaka ve şoför bilgisi tam"),
            eIrsDisa,
            SdArayuz.Not(
                "UBL-TR e-İrsaliye alanlarına uygun satır verisi (irsaliye no, alıcı VKN/TCKN, adres, plaka, şoför TCKN, mal kodu, " +
                "miktar, birim kodu). GİB'e gönderim özel entegratör ya da ERP üzerinden yapılır; aktarılan sevkiyat «Aktarıldı», " +
                "entegratör onayından sonra elle «GİB onaylı» yapılır.")), "e-İrsaliye hazır verisi");
        // Page order: info banner, order and collection cards, preview of the next 10 orders, then
        // the import and e-waybill cards side by side.
        return Ui.Dikey(16,
            Ui.Uyari("Bu ekran dosya tabanlı aktarım yapar: ERP'ye doğrudan bağlanmaz. Kaydedilen CSV dosyasını ERP'nin içe " +
                     "aktarma (Excel / CSV) aracıyla yükleyin; kolon başlıkları seçilen şablona göre adlandırılır, ilk kullanımda " +
                     "kolon eşleştirmesini ERP'de bir kez kaydedin.", "bilgi"),
            ozet,
            Ui.Kart(Ui.Tablo(new[]
                    {
                        new TabloSutunu("Sipariş"), new TabloSutunu("Tarih"),
                        new TabloSutunu("Müşteri", genislik: "2*"), new TabloSutunu("Durum"), new TabloSutunu("Tutar", sag: true)
                    }, onizlemeSatirlari,
                    onSatir: i => Gezgin.Ac("siparis", onizlemeKayit[i].Id), bos: "Aktarılmamış sipariş yok."),
                "Sıradaki siparişler (ilk 10)"),
            Ui.Izgara(new[] { iceAktarimKarti, eirsaliyeKarti }, 2));
    }

    /// <summary>
    /// Returns null when the user cancels the dialog or the write fails; the IO error is shown
    /// first. Callers stop on null, so no record is marked without a saved file. The encoding is
    /// UTF-8 without a byte order mark.
    /// </summary>
    private static string? CsvKaydet(List<List<string>> satirlar, string varsayilanAd)
    {
        string? yol = Ileti.DosyaKaydet("CSV dosyası (*.csv)|*.csv", varsayilanAd);
        if (yol == null)
        {
            return null;
        }
        try
        {
            // Each row is cast to IEnumerable<object?> to match the parameter type of
            // DisaAktar.Csv.
            File.WriteAllText(yol, DisaAktar.Csv(satirlar.Select(s => (IEnumerable<object?>)s)),
                new System.Text.UTF8Encoding(false));
            return yol;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Ileti.Hata("Dosya yazılamadı: " + ex.Message);
            return null;
        }
    }

    private static void DisaAktarim(Uygulama app, SayfaBaglami b, string islem, string sablon)
    {
        // Any operation other than "siparis" is treated as collections.
        Kosul kosul = islem == "siparis" ? SiparisKosulu() : TahsilatKosulu();
        // At most the 5000 oldest records go out per run; the rest stay unmarked and are picked up
        // by the next run.
        List<Kayit> kayitlar = app.Listele(islem, kosul, "tarih_saat ASC", 5000, 0);
        // Nothing matched, so the page is refreshed because the counts it shows are stale.
        if (kayitlar.Count == 0)
        {
            app.Bildir("uyari", "Aktarılacak kayıt yok.");
            b.Yenile();
            return;
        }
        List<List<string>> satirlar = islem == "siparis"
            ? SalesRules.ErpSiparisSatirlari(app, sablon, kayitlar) : SalesRules.ErpTahsilatSatirlari(app, sablon, kayitlar);
        // One stamp is written to every exported record and to the "sd_son_erp_" setting; GeriAl
        // later matches on this exact value. The file-name timestamp is taken separately from
        // Saat.Simdi.
        string damga = Tr.Simdi();
        string? yol = CsvKaydet(satirlar, sablon + "-" + islem + "-" + Saat.Simdi.ToString("yyyy-MM-dd-HHmmss", Inv) + ".csv");
        if (yol == null)
        {
            return;
        }
        // Marking starts only after the file exists. If Dene reports failure, the saved file
        // remains but no log entry, notice or refresh follows.
        if (!SdArayuz.Dene(app, () => app.Db.Islem(() =>
        {
            foreach (Kayit k in kayitlar)
            {
                app.Db.Guncelle(islem, new Kayit { ["erp_aktarildi"] = 1, ["erp_aktarim_tarihi"] = damga }, k.Id);
            }
            app.AyarYaz("sd_son_erp_" + islem, damga);
        })))
        {
            return;
        }
        app.KayitEkle("disa", islem, null, kayitlar.Count + " kayıt " +
            SalesRules.Etiket(SalesRules.ErpSablonlari, sablon) + " şablonunda dışa aktarıldı ve «aktarıldı» işaretlendi");
        app.Bildir("basari", kayitlar.Count + " kayıt dışa aktarıldı ve «aktarıldı» işaretlendi: " +
                              Path.GetFileName(yol));
        Ileti.KlasordeGoster(yol);
        LedgerPage.Duyur(islem);
        b.Yenile();
    }

    /// <summary>Son «aktarıldı» işaretlemesini geri al: aynı anda işaretlenen kayıtlar erp_aktarim_tarihi ile birlikte çözülür.</summary>
    private static void GeriAl(Uygulama app, SayfaBaglami b, string tur)
    {
        // An empty setting means there is no recorded export for this type, so nothing happens.
        string sonDamga = app.Ayar("sd_son_erp_" + tur, string.Empty) ?? string.Empty;
        if (sonDamga.Length == 0)
        {
            return;
        }
        if (!Ileti.Sor("Son aktarımın işaretleri kaldırılsın mı? (ERP'ye yüklediyseniz mükerrer olmaması için ERP'den de silin.)",
                "ERP aktarımı", "İşaretleri kaldır", "Vazgeç"))
        {
            return;
        }
        // The count is taken before the update so the message can say how many records were
        // unmarked.
        long n = app.Db.DegerTam("SELECT COUNT(*) FROM " + app.Db.Q(tur) + " WHERE `erp_aktarim_tarihi` = ?", sonDamga);
        app.Db.Sorgu("UPDATE " + app.Db.Q(tur) + " SET `erp_aktarildi` = 0, `erp_aktarim_tarihi` = NULL WHERE `erp_aktarim_tarihi` = ?", sonDamga);
        // Clearing the setting limits undo to the latest export, and it can be undone only once;
        // the undo bar then shows "nothing to undo".
        app.AyarYaz("sd_son_erp_" + tur, null);
        app.KayitEkle("guncelle", tur, null, "Son ERP aktarımı geri alındı (" + n + " kayıt, " + Tr.TarihSaatBicim(sonDamga) + ")");
        app.Bildir("basari", n + " kaydın «aktarıldı» işareti kaldırıldı.");
        LedgerPage.Duyur(tur);
        b.Yenile();
    }

    /// <summary>Aktarım kartının alt satırı: son aktarımı geri alma bağı ya da «yok».</summary>
    private static UIElement CreateUndoBar(Uygulama app, SayfaBaglami b, string tur)
    {
        // Reads the same setting as GeriAl, so the button appears exactly when an undo is
        // possible.
        string sonDamga = app.Ayar("sd_son_erp_" + tur, string.Empty) ?? string.Empty;
        if (sonDamga.Length == 0)
        {
            return Ui.Yazi("Geri alınacak aktarım yok.", soluk: true, boyut: 12);
        }
        Button geri = Ui.Buton("Son aktarımı geri al (" + Tr.TarihSaatBicim(sonDamga) + ")", "hayalet", "geri",
            () => GeriAl(app, b, tur));
        geri.HorizontalAlignment = HorizontalAlignment.Left;
        return geri;
    }

    private static void BakiyeIce(Uygulama app, SayfaBaglami b)
    {
        string? yol = Ileti.DosyaSec("CSV dosyası (*.csv)|*.csv|Tüm dosyalar (*.*)|*.*");
        if (yol == null)
        {
            return;
        }
        // The file is read as raw bytes and handed to SalesRules.CsvMetni, which decides how to
        // decode it.
        byte[] baytlar;
        try
        {
            baytlar = File.ReadAllBytes(yol);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            app.Bildir("hata", "Dosya okunamadı: " + ex.Message);
            return;
        }
        // Starts as an empty result because the lambda below replaces it; it is read only when
        // Dene succeeds.
        SalesRules.ErpBakiyeSonucu sonuc = new(0, new List<string>(), new List<string>());
        if (!SdArayuz.Dene(app, () => app.Db.Islem(() => sonuc = SalesRules.ErpBakiyeIce(app, SalesRules.CsvMetni(baytlar)))))
        {
            return;
        }
        app.KayitEkle("ice", "musteri", null, "ERP bakiye aktarımı: " + sonuc.Guncellenen + " müşteri güncellendi");
        // For example, 3 updated and 2 unknown codes gives a success notice listing both codes.
        // Only 3 codes + 0 updated gives a warning. Unknown codes are cut to the first 15 and bad
        // rows to the first 10.
        app.Bildir(sonuc.Guncellenen > 0 ? "basari" : "uyari",
            sonuc.Guncellenen + " müşterinin bakiyesi güncellendi." +
            (sonuc.Bulunamayan.Count > 0 ? " Bulunamayan cari kodları: " + string.Join(", ", sonuc.Bulunamayan.Take(15)) + "." : string.Empty) +
            (sonuc.Hatali.Count > 0 ? " Hatalı satırlar: " + string.Join(", ", sonuc.Hatali.Take(10)) + "." : string.Empty));
        LedgerPage.Duyur("musteri");
        b.Yenile();
    }

    private static void BakiyeSablonu(Uygulama app)
    {
        // A header row plus one sample row with comma decimals and a date 40 days before today in
        // dd.MM.yyyy, matching the column order described on the import card.
        List<List<string>> satirlar = new()
        {
            new List<string> { "CARI_KODU", "BAKIYE", "VADESI_GECMIS", "EN_ESKI_VADE" },
            new List<string> { "C00001", "12500,40", "3200,00", Saat.Bugun.AddDays(-40).ToString("dd.MM.yyyy", Inv) }
        };
        string? yol = CsvKaydet(satirlar, "bakiye-aktarim-sablonu.csv");
        if (yol == null)
        {
            return;
        }
        app.Bildir("basari", "Şablon kaydedildi: " + Path.GetFileName(yol));
        // After saving, the template is opened with the shell.
        Ileti.KabuklaAc(yol);
    }

    private static void EirsaliyeDisa(Uygulama app, SayfaBaglami b)
    {
        // Up to the 500 oldest ready shipments, ordered by "tarih"; any beyond that stay ready for
        // the next run.
        List<Kayit> sevkler = app.Listele("sevkiyat", EirsaliyeKosulu(), "tarih ASC", 500, 0);
        if (sevkler.Count == 0)
        {
            app.Bildir("uyari", "e-İrsaliye verisi hazır, yüklenmiş sevkiyat yok.");
            b.Yenile();
            return;
        }
        List<List<string>> satirlar = SalesRules.EirsaliyeSatirlari(app, sevkler);
        string? yol = CsvKaydet(satirlar, "e-irsaliye-hazir-veri-" + Saat.Simdi.ToString("yyyy-MM-dd-HHmmss", Inv) + ".csv");
        if (yol == null)
        {
            return;
        }
        // Sets each shipment's e-waybill status to "aktarildi". Unlike order and collection
        // exports, no stamp or setting is stored, so the undo bar does not cover these shipments.
        if (!SdArayuz.Dene(app, () => app.Db.Islem(() =>
        {
            foreach (Kayit k in sevkler)
            {
                app.Db.Guncelle("sevkiyat", new Kayit { ["e_irsaliye_durumu"] = "aktarildi" }, k.Id);
            }
        })))
        {
            return;
        }
        app.KayitEkle("disa", "sevkiyat", null, sevkler.Count + " sevkiyatın e-İrsaliye hazır verisi dışa aktarıldı");
        app.Bildir("basari", sevkler.Count + " sevkiyatın e-İrsaliye hazır verisi kaydedildi: " + Path.GetFileName(yol));
        Ileti.KlasordeGoster(yol);
        LedgerPage.Duyur("sevkiyat");
        b.Yenile();
    }
}
