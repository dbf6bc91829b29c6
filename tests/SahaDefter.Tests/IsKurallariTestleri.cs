/*
 * Tests business rules through the application object: deleting collections, cheques, orders and
 * shipments, field cheque collections with photos, e-waybill rows, CSV balance import, catalog
 * pricing and approval roles. Each test builds its own empty app with `Yeni` and adds records with
 * the shared helpers from `ProgramTestleri`. It then checks customer balances, statuses and counts
 * after each step. The private helpers below build collections, order lines and an 80-byte image
 * payload so the tests stay short.
 */
using System.Globalization;
using System.IO;
using CY.Arayuz;
using CY.Veri;
using SahaDefter;
using Xunit;
using static SahaDefter.Tests.ProgramTestleri;

namespace SahaDefter.Tests;

public class IsKurallariTestleri
{
    /// <summary>
    /// Invariant culture keeps the expected dates in the e-waybill row in a fixed `dd.MM.yyyy`
    /// form, whatever the machine culture is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Saves a collection that is still with the salesperson and due in 30 days. Cash gets no
    /// document serial number, while any other type gets "TST-" plus the amount, so two non-cash
    /// collections with the same amount share a serial.
    /// </summary>
    static long Tahsilat(Uygulama app, long mus, long pl, string tur, decimal tutar) => app.Kaydet("tahsilat", new Kayit
    {
        ["musteri_id"] = mus, ["plasiyer_id"] = pl, ["tur"] = tur, ["tutar"] = tutar, ["teslim_durumu"] = "plasiyerde",
        ["evrak_seri_no"] = tur == "nakit" ? null : "TST-" + tutar, ["evrak_kesideci"] = "Test Keşideci",
        ["evrak_vade"] = Tr.TarihEkle(Tr.Bugun(), 30, "day")
    }, secenek: KaydetSecenek.SessizSecenek);

    /// <summary>
    /// Builds an order line measured in cases only, with the piece count set to 0.
    /// </summary>
    static Kayit Satir(long urun, long koli) => new() { ["urun_id"] = urun, ["koli"] = koli, ["adet"] = 0 };

    /// <summary>
    /// Reads the stored customer balance. In these tests each collection makes it more negative by
    /// its amount.
    /// </summary>
    static decimal Bakiye(Uygulama app, long mus) => app.Bul("musteri", mus)!.Ondalik("bakiye");

    /// <summary>
    /// Produces a data URI whose payload is the 8 listed bytes plus 72 zero bytes, 80 bytes in all,
    /// which is the file size the photo test expects on disk.
    /// </summary>
    static string Png() => "data:image/png;base64," + Convert.ToBase64String(
        [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. new byte[72]]);

    /// <summary>Gün sonuna girmiş tahsilat silinmez; senet tahsilatı evrakıyla ve bakiye etkisiyle gider; karşılıksız evrak silinince bakiyesi geri alınır.</summary>
    [Fact]
    public void TahsilatVeEvrakSilme()
    {
        // Traces the balance: cash 1000 gives -1000, and a 2500 note gives -3500.
        var app = Yeni();
        var pl = Plasiyer(app, "TST-SL");
        var mus = Musteri(app, "Test Silme Bakkalı", new Kayit { ["plasiyer_id"] = pl, ["odeme_sekli"] = "vadeli" });
        var nakit = Tahsilat(app, mus, pl, "nakit", 1000);
        // Records an accepted end-of-day for this salesperson today, which locks the cash
        // collection above against deletion.
        app.Kaydet("gun_sonu", new Kayit { ["tarih"] = Tr.Bugun(), ["plasiyer_id"] = pl, ["teslim_nakit"] = 1000, ["teslim_cek_adet"] = 0, ["durum"] = "teslim_alindi" });
        Assert.Throws<Hata>(() => app.Sil("tahsilat", nakit));
        // The failed delete must leave the record in place, not half removed.
        Assert.NotNull(app.Bul("tahsilat", nakit));
        var senet = Tahsilat(app, mus, pl, "senet", 2500);
        var evrak = app.Bul("tahsilat", senet)!.Tam("cek_senet_id");
        Assert.Equal(-3500m, Bakiye(app, mus));
        // Deleting the note collection also removes its document and undoes its 2500, bringing the
        // balance back to -1000.
        app.Sil("tahsilat", senet);
        Assert.Null(app.Bul("cek_senet", evrak));
        Assert.Equal(-1000m, Bakiye(app, mus));
        // A 2000 note would bring the balance to -3000 until it is marked as bounced below.
        var ikinci = Tahsilat(app, mus, pl, "senet", 2000);
        var evrak2 = app.Bul("tahsilat", ikinci)!.Tam("cek_senet_id");
        // Marking the document bounced takes its 2000 back out of the balance (back to -1000) and
        // raises the customer's 12-month bounced count to 1.
        app.Kaydet("cek_senet", new Kayit { ["durum"] = "karsiliksiz" }, evrak2);
        Assert.Equal(-1000m, Bakiye(app, mus));
        Assert.Equal(1, app.Bul("musteri", mus)!.Tam("karsiliksiz_sayisi_12ay"));
        // Deleting the bounced document reverses the bounce itself, so the balance returns to
        // -3000 and the count to 0.
        app.Sil("cek_senet", evrak2);
        Assert.Equal(-3000m, Bakiye(app, mus));
        Assert.Equal(0, app.Bul("musteri", mus)!.Tam("karsiliksiz_sayisi_12ay"));
    }

    /// <summary>Onaylı sipariş silinmez, onay bekleyen talepleriyle silinir; planlı sevkiyat silinince siparişi onaylıya döner.</summary>
    [Fact]
    public void SiparisVeSevkiyatSilme()
    {
        var app = Yeni();
        var urun = Urun(app, "TST-SSL");
        var mus = Musteri(app, "Test Sevk Marketi");
        // A credit customer with a risk limit of 0 makes even an "approved" order fall back to
        // awaiting approval, as the next asserts show.
        var limitsiz = Musteri(app, "Test Limitsiz Bakkal", new Kayit { ["odeme_sekli"] = "vadeli", ["risk_limiti"] = 0 });
        var s1 = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["durum"] = "onaylandi" }, null, [Satir(urun, 2)]);
        var s2 = app.Kaydet("siparis", new Kayit { ["musteri_id"] = limitsiz, ["durum"] = "onaylandi" }, null, [Satir(urun, 1)]);
        Assert.Equal("onay_bekliyor", app.Bul("siparis", s2)!.Metin("durum"));
        Assert.True(app.Say("onay_talebi", new Kosul { ["siparis_id"] = s2 }) > 0);
        // Deleting the pending order also deletes its approval requests, so no orphan requests
        // stay in the queue.
        app.Sil("siparis", s2);
        Assert.Equal(0, app.Say("onay_talebi", new Kosul { ["siparis_id"] = s2 }));
        // Planning a shipment that holds the approved order moves that order to the picking
        // status.
        var sv = app.Kaydet("sevkiyat", new Kayit { ["tarih"] = Tr.Bugun(), ["arac_plaka"] = "16 SD 903", ["durum"] = "planlandi" }, null,
            [new Kayit { ["siparis_id"] = s1 }]);
        Assert.Equal("toplaniyor", app.Bul("siparis", s1)!.Metin("durum"));
        // Deleting the planned shipment puts the order back to approved and removes its shipment
        // line.
        app.Sil("sevkiyat", sv);
        Assert.Equal("onaylandi", app.Bul("siparis", s1)!.Metin("durum"));
        Assert.Equal(0, app.Say("sevkiyat_kalem", new Kosul { ["siparis_id"] = s1 }));
        // Once back to approved, the order itself can no longer be deleted.
        Assert.Throws<Hata>(() => app.Sil("siparis", s1));
    }

    /// <summary>Sahadan gelen çek tahsilatının fotoğrafları dosyaya yazılır; ayar açıkken fotoğrafsız çek reddedilir.</summary>
    [Fact]
    public void SahaCekTahsilatiFotografla()
    {
        var app = Yeni();
        // Turns on the setting that requires cheque photos for field entries.
        app.AyarYaz("sektor_cek_foto_zorunlu", 1);
        var pl = Plasiyer(app, "TST-SF");
        var mus = Musteri(app, "Test Saha Çek Marketi", new Kayit { ["plasiyer_id"] = pl });
        // The amount is given as the string "3000", as a device would send it, and ends up as
        // 3000m on both records.
        var cek = new Kayit
        {
            ["musteri_id"] = mus, ["tur"] = "cek", ["tutar"] = "3000", ["evrak_seri_no"] = "SF-1", ["evrak_banka"] = "Test Bankası",
            ["evrak_kesideci"] = "Test Keşideci", ["evrak_vade"] = Tr.TarihEkle(Tr.Bugun(), 20, "day")
        };
        // The device record id is the key the test uses to find the saved collection again.
        var sonuc = SalesRules.SahaIsle(app, app.Bul("plasiyer", pl)!, "tahsilat",
            cek.Kopya().Birlestir(new Kayit { ["on_foto_veri"] = Png(), ["arka_foto_veri"] = Png() }),
            new Kayit { ["cihaz_kayit_id"] = "2c3d4e5f-6a7b-4c8d-9e0f-a1b2c3d4e5f6" });
        Assert.Equal("alindi", sonuc.Durum);
        var t = app.Listele("tahsilat", new Kosul { ["cihaz_kayit_id"] = "2c3d4e5f-6a7b-4c8d-9e0f-a1b2c3d4e5f6" }).Single();
        // Both photos are written as files, and the record keeps their paths, which `DosyaYolu`
        // resolves.
        Assert.True(File.Exists(app.DosyaYolu(t.Metin("evrak_on_foto"))) && File.Exists(app.DosyaYolu(t.Metin("evrak_arka_foto"))));
        Assert.Equal(80, new FileInfo(app.DosyaYolu(t.Metin("evrak_on_foto"))).Length);
        var evrak = app.Bul("cek_senet", t.Tam("cek_senet_id"))!;
        // The cheque document shares the front-photo path with the collection, starts with the
        // salesperson and carries the same amount.
        Assert.Equal((t.Metin("evrak_on_foto"), "plasiyerde", 3000m), (evrak.Metin("on_foto"), evrak.Metin("durum"), evrak.Ondalik("tutar")));
        Assert.Equal(-3000m, Bakiye(app, mus));
        // The same cheque without photos and under a new device id must be rejected rather than
        // treated as a repeat.
        var red = SalesRules.SahaIsle(app, app.Bul("plasiyer", pl)!, "tahsilat", cek,
            new Kayit { ["cihaz_kayit_id"] = "3d4e5f6a-7b8c-4d9e-8f0a-b1c2d3e4f5a6" });
        Assert.Equal("hata", red.Durum);
        Assert.Contains("fotoğraf", red.Mesaj);
        // The rejection leaves one collection and the -3000 balance untouched.
        Assert.Equal(1, app.Say("tahsilat", new Kosul { ["musteri_id"] = mus }));
        Assert.Equal(-3000m, Bakiye(app, mus));
    }

    /// <summary>Yüklenen sevkiyatın e-irsaliye satırı: alıcı, araç, sipariş ve mal bilgisi.</summary>
    [Fact]
    public void EirsaliyeSatiri()
    {
        var app = Yeni();
        app.AyarYaz("firma_vergi_no", "1234567890");
        // Unit "kg" is expected to come out as the code "KGM" in the row.
        var urun = Urun(app, "TST-EIR", new Kayit { ["birim"] = "kg" });
        // The newline in the address should come out as a single space.
        var mus = Musteri(app, "Test İrsaliye Şarküteri", new Kayit
        {
            ["vkn_tckn"] = "9876543210", ["vergi_dairesi"] = "Nilüfer", ["adres"] = "FSM Blv. No:5\nDaire 2", ["ilce"] = "Nilüfer"
        });
        // 5 cases times the default 12 per case gives the quantity "60" in the row.
        var sid = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["durum"] = "onaylandi" }, null, [Satir(urun, 5)]);
        var sevkTarihi = Tr.TarihEkle(Tr.Bugun(), 1, "day");
        // Saving the shipment as loaded is what gives its line a waybill number, read next.
        var sv = app.Kaydet("sevkiyat", new Kayit
        {
            ["tarih"] = sevkTarihi, ["arac_plaka"] = "16 SD 904", ["sofor_adi"] = "Test Şoför", ["sofor_tckn"] = "11111111110", ["durum"] = "yuklendi"
        }, null, [new Kayit { ["siparis_id"] = sid }]);
        var irs = app.Kalemler("sevkiyat", sv)[0].Metin("irsaliye_no");
        var satirlar = SalesRules.EirsaliyeSatirlari(app, [app.Bul("sevkiyat", sv)!]);
        // Two rows come back, and index 1 holds this shipment's data.
        Assert.Equal(2, satirlar.Count);
        Assert.Equal(new List<string>
        {
            irs, Saat.Bugun.ToString("dd.MM.yyyy", Inv), DateTime.Parse(sevkTarihi, Inv).ToString("dd.MM.yyyy", Inv), "1234567890", "9876543210",
            "Test İrsaliye Şarküteri", "Nilüfer", "FSM Blv. No:5 Daire 2", "Bursa", "Nilüfer", "16 SD 904", "Test Şoför", "11111111110",
            app.Bul("siparis", sid)!.Metin("siparis_no"), "TST-EIR", "Test ürünü TST-EIR", "60", "KGM"
        }, satirlar[1]);
    }

    /// <summary>ERP bakiye dosyası UTF-8 (BOM'lu) ve Windows-1254 olarak, Türkçe başlıklarıyla okunur.</summary>
    [Fact]
    public void CsvMetniTurkceOkur()
    {
        var app = Yeni();
        var mus = Musteri(app, "Test Çağrı Şarküteri");
        var kod = app.Bul("musteri", mus)!.Metin("kod");
        // Turkish headers, and an amount written with a dot for thousands and a comma for
        // decimals, which should parse as 1250.5.
        var metin = "ÜNVAN;CARİ_KODU;BAKİYE\nÇağrı Şarküteri;" + kod + ";1.250,50\n";
        var utf8 = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(System.Text.Encoding.UTF8.GetBytes(metin)).ToArray();
        // Single-byte form: the four listed characters are mapped to their listed bytes, and every
        // other character is cast straight to a byte.
        var w1254 = metin.Select(c => c switch { 'ğ' => (byte)0xF0, 'ı' => (byte)0xFD, 'Ş' => (byte)0xDE, 'İ' => (byte)0xDD, _ => (byte)c }).ToArray();
        foreach (var bayt in new[] { utf8, w1254 })
        {
            var okunan = SalesRules.CsvMetni(bayt);
            // Both encodings must decode to the same text. A leading byte-order mark is allowed
            // and trimmed.
            Assert.Equal(metin, okunan.TrimStart('\uFEFF'));
            // Resets the balance to 0 so that the second pass proves the import again.
            app.Db.Guncelle("musteri", new Kayit { ["bakiye"] = 0 }, mus);
            var r = SalesRules.ErpBakiyeIce(app, okunan);
            // One customer updated, none missing, none invalid.
            Assert.Equal((1, 0, 0), (r.Guncellenen, r.Bulunamayan.Count, r.Hatali.Count));
            Assert.Equal(1250.5m, Bakiye(app, mus));
        }
    }

    /// <summary>B2B sayfası ve katalog belgesi: müşteriye özel 1 koli kademesi, genel iskonto ve kampanya metinleri.</summary>
    [Fact]
    public void KatalogFiyatVeKampanya()
    {
        var app = Yeni();
        var a = Urun(app, "TST-KA");
        // Product b costs 20, is hidden from the B2B page and has no price-list entry of its own.
        var b = Urun(app, "TST-KB", new Kayit { ["liste_fiyati"] = 20, ["b2b_goster"] = 0 });
        var mus = Musteri(app, "Test Katalog Bakkalı", new Kayit { ["genel_iskonto"] = 2 });
        // A customer-specific list for product a: 9 from 0 pieces and 8 from 120 pieces, both with
        // a 5% discount.
        app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "Test katalog listesi", ["kanal"] = "tumu", ["musteri_id"] = mus, ["aktif"] = 1 }, null,
        [
            new Kayit { ["urun_id"] = a, ["birim_fiyat"] = 9, ["iskonto1"] = 5, ["iskonto2"] = 0, ["min_miktar"] = 0 },
            new Kayit { ["urun_id"] = a, ["birim_fiyat"] = 8, ["iskonto1"] = 5, ["iskonto2"] = 0, ["min_miktar"] = 120 }
        ]);
        var sure = new Kayit { ["baslangic"] = Tr.TarihEkle(Tr.Bugun(), -1, "day"), ["bitis"] = Tr.TarihEkle(Tr.Bugun(), 10, "day"), ["aktif"] = 1 };
        // A "10 cases, 1 free" campaign on product a that is valid on B2B.
        app.Kaydet("kampanya", new Kayit { ["ad"] = "Test 10 koliye 1", ["tur"] = "koli_bedava", ["urun_id"] = a, ["miktar_birimi"] = "koli",
            ["kosul_miktar"] = 10, ["bedava_miktar"] = 1, ["b2b_gecerli"] = 1 }.Birlestir(sure));
        // A 5% category campaign from 3 cases that is not valid on B2B, so it shows only in the
        // document.
        app.Kaydet("kampanya", new Kayit { ["ad"] = "Test salça %5", ["tur"] = "yuzde_iskonto", ["kategori"] = "yag_salca", ["kosul_miktar"] = 3,
            ["iskonto_yuzde"] = 5, ["b2b_gecerli"] = 0 }.Birlestir(sure));
        var m = app.Bul("musteri", mus)!;
        // Passing `true` gives the B2B page, which lists only product a. Without it, the document
        // lists both products.
        var sayfa = SalesRules.KatalogVeri(app, m, true);
        var belge = SalesRules.KatalogVeri(app, m);
        var ka = sayfa.Urunler.Single();
        // Net price 9 × 0.95 × 0.98 (2% general customer discount) = 8.379, so the 120-piece tier
        // is not what the page shows.
        Assert.Equal((9m, 8.379m, true), SalesRules.KatalogFiyat(ka, sayfa.Genel));
        Assert.Equal("10 koli alana 1 koli bedava", SalesRules.KampanyaMetni(ka.Campaigns.Single()));
        Assert.Equal(2, belge.Urunler.Count);
        var kb = belge.Urunler.Single(u => u.Id == b);
        // Product b gets only the general discount: 20 × 0.98 = 19.6.
        Assert.Equal((20m, 19.6m, true), SalesRules.KatalogFiyat(kb, belge.Genel));
        Assert.Equal("%5 kampanya (3 koli ve üzeri)", SalesRules.KampanyaMetni(kb.Campaigns.Single()));
        var kaBelge = belge.Urunler.Single(u => u.Id == a);
        // The document net is 8.379 per piece, and 12 of them give 100.548.
        Assert.Equal(100.548m, SalesRules.KatalogFiyat(kaBelge, belge.Genel).net * 12);
        // In the document, product a carries both its own campaign and the category campaign.
        Assert.Equal(2, kaBelge.Campaigns.Count);
    }

    /// <summary>Plasiyer talebe karar veremez; satış müdürü kendi rolündekine verir, yöneticininkine veremez.</summary>
    [Fact]
    public void OnayRolKurali()
    {
        var app = Yeni();
        var mudurTalebi = app.Kaydet("onay_talebi", new Kayit { ["tur"] = "risk_asimi", ["gereken_rol"] = "satis_muduru" });
        var yoneticiTalebi = app.Kaydet("onay_talebi", new Kayit { ["tur"] = "risk_asimi", ["gereken_rol"] = "yonetici" });
        var plasiyer = app.KullaniciOlustur("Test Plasiyer", "plasiyer@test.tr", "parola", "plasiyer");
        var mudur = app.KullaniciOlustur("Test Müdür", "mudur@test.tr", "parola", "satis_muduru");
        app.KullaniciSec(plasiyer);
        // A salesperson user may decide neither request, whatever the decision.
        Assert.Throws<Hata>(() => app.Kaydet("onay_talebi", new Kayit { ["durum"] = "onaylandi" }, mudurTalebi));
        Assert.Throws<Hata>(() => app.Kaydet("onay_talebi", new Kayit { ["durum"] = "reddedildi" }, yoneticiTalebi));
        app.KullaniciSec(mudur);
        // A sales manager cannot decide a request that needs the manager role above it.
        Assert.Throws<Hata>(() => app.Kaydet("onay_talebi", new Kayit { ["durum"] = "onaylandi" }, yoneticiTalebi));
        app.Kaydet("onay_talebi", new Kayit { ["durum"] = "onaylandi" }, mudurTalebi);
        var karar = app.Bul("onay_talebi", mudurTalebi)!;
        // The decision records who made it.
        Assert.Equal(("onaylandi", mudur), (karar.Metin("durum"), karar.Tam("karar_veren_id")));
        Assert.Equal("bekliyor", app.Bul("onay_talebi", yoneticiTalebi)!.Metin("durum"));
    }
}
