/*
 * Shared helpers and whole-program tests: `Yeni` builds the app with the sector on an empty
 * in-memory database. `Urun`, `Musteri`, `Plasiyer` and `Siparis` save default records, and any
 * extra fields are merged over the defaults. The tests run the self-test entry point, load the
 * demo company and check that its totals and scenario contexts agree. They also check row colours,
 * approval actions and what each role is allowed to see.
 */
using CY.Arayuz;
using CY.Veri;
using SahaDefter;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SahaDefter.Tests;

/// <summary>Program, başlattığı yoldan kurulur: sektör + stand-in, boş bir veritabanında.</summary>
public class ProgramTestleri
{
    /// <summary>
    /// Each call gets its own empty database, so tests share no data.
    /// </summary>
    internal static Uygulama Yeni() => Uygulama.Olustur(new SahaDefterSektoru(), ":memory:");

    /// <summary>
    /// Extra fields in `ek` replace the defaults, as in the tests that set the list price or the
    /// stock.
    /// </summary>
    internal static long Urun(Uygulama app, string kod, Kayit? ek = null) => app.Kaydet("urun", new Kayit
    {
        ["kod"] = kod, ["ad"] = "Test ürünü " + kod, ["marka"] = "Test", ["kategori"] = "yag_salca", ["birim"] = "adet",
        ["koli_ici"] = 12, ["kdv_orani"] = 10, ["alis_fiyati"] = 6, ["liste_fiyati"] = 10, ["min_kar_orani"] = 5,
        ["stok_miktari"] = 500, ["min_stok"] = 24, ["aktif"] = 1
    }.Birlestir(ek), secenek: KaydetSecenek.SessizSecenek);

    internal static long Musteri(Uygulama app, string unvan, Kayit? ek = null) => app.Kaydet("musteri", new Kayit
    {
        ["unvan"] = unvan, ["kanal"] = "bakkal", ["durum"] = "aktif", ["odeme_sekli"] = "pesin", ["vade_gun"] = 30,
        ["risk_limiti"] = 100000, ["genel_iskonto"] = 0, ["il"] = "Bursa", ["ilce"] = "Osmangazi"
    }.Birlestir(ek), secenek: KaydetSecenek.SessizSecenek);

    internal static long Plasiyer(Uygulama app, string kod, long? kullanici = null) => app.Kaydet("plasiyer", new Kayit
    {
        ["kod"] = kod, ["ad_soyad"] = "Test Plasiyer " + kod, ["bolge"] = "Osmangazi", ["kullanici_id"] = kullanici, ["max_ek_iskonto"] = 3,
        ["max_vade_gun"] = 45, ["prim_orani"] = 1.5m, ["aktif"] = 1
    }, secenek: KaydetSecenek.SessizSecenek);

    /// <summary>
    /// An approved cash order with one line measured in cases, saved with normal checks, so risk
    /// rules can still move it to awaiting approval.
    /// </summary>
    internal static long Siparis(Uygulama app, long musteri, long plasiyer, long urun, long koli) => app.Kaydet("siparis",
        new Kayit { ["musteri_id"] = musteri, ["plasiyer_id"] = plasiyer, ["odeme_sekli"] = "pesin", ["durum"] = "onaylandi" },
        null, [new Kayit { ["urun_id"] = urun, ["koli"] = koli }]);

    [Fact]
    public void Baslangic_test_secenegiyle_on_bes_oz_testi_calistirir_ve_hepsi_gecer()
    {
        var cikti = new StringWriter();
        var eski = Console.Out;
        Console.SetOut(cikti);
        // `finally` puts the console back even when Main throws or the assert fails.
        try { Assert.Equal(0, Giris.Main(["--test"])); }
        finally { Console.SetOut(eski); }
        // Only the last line of output is checked: 15 passed and none failed.
        Assert.EndsWith("15 passed, 0 failed", cikti.ToString().Trim());
    }

    [Fact]
    public void Demo_tutarli_firma_yukler_ve_bes_senaryo_sayfalarinin_okudugu_baglamla_gelir()
    {
        var app = Yeni();
        app.DemoYukle();

        var durumlar = app.Listele("siparis").Select(s => s.Metin("durum")).ToHashSet();
        Assert.Superset(new HashSet<string> { "onay_bekliyor", "onaylandi", "toplaniyor", "sevk_edildi", "teslim_edildi" }, durumlar);
        // No order total may differ from the sum of its lines' net plus VAT by more than 0.01.
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `siparis` s WHERE ABS(s.`genel_toplam` - (SELECT SUM(`net_tutar` + `kdv_tutar`) "
            + "FROM `siparis_kalem` WHERE `siparis_id` = s.`id`)) > 0.01"));
        // For customers with no ERP due date, the stored balance must equal the summed effects of
        // their orders, collections, returns and the cheques they endorsed.
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `musteri` m WHERE m.`erp_en_eski_vade` IS NULL AND ABS(COALESCE(m.`bakiye`, 0) - ("
            + "(SELECT COALESCE(SUM(`cari_etki`), 0) FROM `siparis` WHERE `musteri_id` = m.`id`) + (SELECT COALESCE(SUM(`cari_etki`), 0) FROM `tahsilat` WHERE `musteri_id` = m.`id`)"
            + " + (SELECT COALESCE(SUM(`cari_etki`), 0) FROM `iade` WHERE `musteri_id` = m.`id`) + (SELECT COALESCE(SUM(`cari_etki`), 0) FROM `cek_senet` WHERE `ciranta_musteri_id` = m.`id`))) > 0.01"));
        Assert.True(app.Db.DegerOndalik("SELECT SUM(`tutar`) FROM `tahsilat`") > 0);
        foreach (var g in app.Listele("gun_sonu", new Kosul { ["durum"] = "teslim_alindi" }))
        {
            // For each accepted end-of-day, the system cash equals that salesperson's cash
            // collections on that date (the first 10 characters of the timestamp), and the
            // difference is zero.
            Assert.Equal(g.Ondalik("sistem_nakit"), app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `tahsilat` WHERE `plasiyer_id` = ? "
                + "AND `tur` = 'nakit' AND substr(`tarih_saat`, 1, 10) = ?", g.Tam("plasiyer_id"), g.Metin("tarih")));
            Assert.Equal(0m, g.Ondalik("nakit_fark"));
        }

        var senaryolar = app.Senaryolar().ToDictionary(s => s.Hedef, s => SayfaBaglami.Olustur(s.Baglam));
        // Exactly five scenario targets, compared in sorted order.
        Assert.Equal(["s:b2b", "s:gun-sonu", "s:onay-kuyrugu", "s:saha", "s:sevkiyat-planla"], senaryolar.Keys.Order());
        Assert.True(app.Bul("musteri", Cevir.Tam(senaryolar["s:saha"].Al("musteri"))) is not null);
        Assert.False(app.Bul("musteri", Cevir.Tam(senaryolar["s:b2b"].Al("musteri")))!.Bos("b2b_token"));
        Assert.True(app.Bul("plasiyer", Cevir.Tam(senaryolar["s:gun-sonu"].Al("plasiyer"))) is not null);
        var onay = senaryolar["s:onay-kuyrugu"];
        Assert.Equal("siparis", onay.Varlik);
        Assert.Equal("onay_bekliyor", app.Bul("siparis", onay.Id!.Value)!.Metin("durum"));
        var plan = senaryolar["s:sevkiyat-planla"];
        // The planning scenario's delivery value must parse as a date, and every order id it lists
        // must be approved.
        Assert.NotNull(Alan.TarihCoz(plan.Al("teslim")));
        Assert.All(SalesRules.IdListesi(plan.Al("siparis")), id => Assert.Equal("onaylandi", app.Bul("siparis", id)!.Metin("durum")));
    }

    [Fact]
    public void Kayitlarin_kaydedilen_davranislari_listede_yeni_kayitta_ve_islemde_gorunur()
    {
        var app = Yeni();
        long k1 = app.KullaniciOlustur("Satıcı Bir", "p1@test", "x", "plasiyer"), k2 = app.KullaniciOlustur("Satıcı İki", "p2@test", "x", "plasiyer");
        var mudur = app.KullaniciOlustur("Müdür", "m@test", "x", "satis_muduru");
        long p1 = Plasiyer(app, "P1", k1), p2 = Plasiyer(app, "P2", k2);
        long m1 = Musteri(app, "Bir Bakkal", new Kayit { ["plasiyer_id"] = p1 }), m2 = Musteri(app, "İki Market", new Kayit { ["plasiyer_id"] = p2 });
        // A risk limit of 100 sends this customer's order to awaiting approval.
        var riskli = Musteri(app, "Riskli Bakkal", new Kayit { ["plasiyer_id"] = p1, ["risk_limiti"] = 100 });
        var bloke = Musteri(app, "Bloke Bakkal", new Kayit { ["plasiyer_id"] = p2, ["durum"] = "bloke" });
        var urun = Urun(app, "U1");
        Urun(app, "U0", new Kayit { ["stok_miktari"] = 0 });
        var onayli = Siparis(app, m1, p1, urun, 1);
        Siparis(app, m2, p2, urun, 1);
        var bekleyen = Siparis(app, riskli, p1, urun, 1);
        // One cheque for each salesperson's customer, to check visibility by user.
        foreach (var (m, no) in new[] { (m1, "C-1"), (m2, "C-2") })
            app.Kaydet("cek_senet", new Kayit { ["evrak_tur"] = "cek", ["seri_no"] = no, ["ciranta_musteri_id"] = m, ["tutar"] = 100, ["durum"] = "portfoyde" });

        Assert.Equal("kirmizi", app.EkranListesi("musteri").Single(r => r.Id == bloke)["_renk"]);
        var yok = app.EkranListesi("urun").Single(r => r.Metin("kod") == "U0");
        Assert.Equal(("yok", "sari"), (yok.Metin("stok_durumu"), yok.Metin("_renk")));
        Assert.Equal("onay_bekliyor", app.Bul("siparis", bekleyen)!.Metin("durum"));
        // Action 0 is open for a pending order and closed for an approved one.
        Assert.True(app.IslemAcik("siparis", 0, app.Bul("siparis", bekleyen)!));
        Assert.False(app.IslemAcik("siparis", 0, app.Bul("siparis", onayli)!));

        app.KullaniciSec(k1);
        // A salesperson sees only his own orders and the cheques of his own customers, and new
        // visits default to him.
        Assert.All(app.EkranListesi("siparis"), s => Assert.Equal(p1, s.Tam("plasiyer_id")));
        Assert.Equal(["C-1"], app.EkranListesi("cek_senet").Select(c => c.Metin("seri_no")));
        Assert.Equal(p1, app.YeniKayit("ziyaret").Tam("plasiyer_id"));
        Assert.True(app.Kimlik.Izin("siparis", "yaz") && app.Kimlik.Izin("sevkiyat", "oku"));
        Assert.False(app.Kimlik.Izin("sevkiyat", "yaz"));

        app.KullaniciSec(mudur);
        // A sales manager sees all three orders and both cheques.
        Assert.Equal(3, app.EkranListesi("siparis").Count);
        Assert.Equal(2, app.EkranListesi("cek_senet").Count);
    }
}
