/*
 * Runs end-to-end scenarios for a field-sales system. Each scenario builds its own products,
 * customers and salespeople with the helpers at the top. It saves documents with app.Kaydet so the
 * save-time business rules run, then reads the stored rows back and checks them with app.Dogrula.
 * Kaydet hands every scenario to Davranis.Test as a lambda over an Uygulama, and expected refusals
 * go through Engellendi, which turns a thrown Hata into true. Active campaigns change computed
 * prices, so most scenarios close them first with KampanyaKapat, which runs a direct UPDATE. The
 * last scenario reads delivered orders and cash collections instead of creating them, so it
 * depends on rows already in the database.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SahaDefter;

/// <summary>Saha Defter otomatik testleri.</summary>
public static class SdTestler
{
    /// <summary>
    /// Invariant culture prints decimals in failure messages with a dot (1128.6, 440) whatever the
    /// machine's culture is, so the messages read the same everywhere.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---- Yardımcılar ----
    /// <summary>Test ürünü: 12'li kolili, %10 KDV, alış 6 / liste 10, %5 asgari kar, min stok 24.</summary>
    static long Urun(Uygulama app, string kod, decimal stok = 500) => app.Kaydet("urun", new Kayit
    {
        ["kod"] = kod, ["ad"] = "Test ürünü " + kod, ["marka"] = "Test", ["kategori"] = "yag_salca",
        ["birim"] = "adet", ["koli_ici"] = 12, ["kdv_orani"] = 10, ["alis_fiyati"] = 6, ["liste_fiyati"] = 10,
        ["min_kar_orani"] = 5, ["stok_miktari"] = stok, ["min_stok"] = 24, ["aktif"] = 1
    }, secenek: KaydetSecenek.SessizSecenek);

    /// <summary>
    /// Creates an active bakkal customer that pays cash, with a 30-day term and a 100000 risk
    /// limit, and returns the new id.
    /// </summary>
    static long Musteri(Uygulama app, string unvan, Kayit? ek = null)
    {
        // These defaults are the baseline the price and total checks assume. genel_iskonto is 0,
        // so a customer's net amounts come only from price lists and campaigns.
        var k = new Kayit { ["unvan"] = unvan, ["kanal"] = "bakkal", ["durum"] = "aktif", ["odeme_sekli"] = "pesin",
            ["vade_gun"] = 30, ["risk_limiti"] = 100000, ["genel_iskonto"] = 0, ["il"] = "Bursa", ["ilce"] = "Osmangazi" };
        // Fields in ek are merged onto the defaults. The risk scenario uses this to switch payment
        // to vadeli, lower the limit to 1000 and change the channel.
        k = k.Birlestir(ek);
        // SessizSecenek is passed exactly as the other setup helpers pass it, and the returned id
        // is what the scenarios use for lookups and links.
        return app.Kaydet("musteri", k, secenek: KaydetSecenek.SessizSecenek);
    }

    /// <summary>
    /// Every test salesperson gets prim_orani 1.5. The bonus scenario expects a new target to take
    /// this rate from the card, and the code argument keeps each scenario's salesperson distinct.
    /// </summary>
    static long Plasiyer(Uygulama app, string kod) => app.Kaydet("plasiyer", new Kayit
    {
        ["kod"] = kod, ["ad_soyad"] = "Test Plasiyer " + kod, ["bolge"] = "Osmangazi",
        ["max_ek_iskonto"] = 3, ["max_vade_gun"] = 45, ["prim_orani"] = 1.5m, ["aktif"] = 1
    }, secenek: KaydetSecenek.SessizSecenek);

    /// <summary>Açık kampanyaları kapatır; <paramref name="haric"/> verilen kampanya açık kalır.</summary>
    static void KampanyaKapat(Uygulama app, long haric = 0)
        => app.Db.Sorgu("UPDATE `kampanya` SET `aktif` = 0 WHERE `id` <> ?", haric);

    /// <summary>
    /// Compares money with a tolerance just over one kuruş. An expected 1128.60 matches a stored
    /// 1128.59 (difference 0.01) but not 1128.58 (difference 0.02).
    /// </summary>
    static bool Esit(decimal a, decimal b) => Math.Abs(a - b) < 0.011m;

    /// <summary>
    /// Overload for raw record values: Cevir.Ondalik turns whatever the field holds into a decimal
    /// before the tolerant comparison.
    /// </summary>
    static bool Esit(object? a, decimal b) => Esit(Cevir.Ondalik(a), b);

    /// <summary>
    /// Reports whether the action was refused. It returns true only when the action throws Hata,
    /// and any other exception escapes and fails the scenario. If the action succeeds it returns
    /// false, and whatever the action saved stays in the database.
    /// </summary>
    static bool Engellendi(Action fn)
    {
        try { fn(); return false; }
        catch (Hata) { return true; }
    }

    /// <summary>
    /// One order line for a product: koli is a case count and adet is loose units. The product
    /// helper packs 12 per case, so Satir(urun, 10) means 120 units.
    /// </summary>
    static Kayit Satir(long urun, long koli, long adet = 0) => new() { ["urun_id"] = urun, ["koli"] = koli, ["adet"] = adet };

    /// <summary>
    /// Builds the cart shape that SahaIsle and B2bSiparisOlustur receive: a single koli field
    /// holding a product-id-to-case-count map. Callers merge header fields onto it with Birlestir.
    /// </summary>
    static Kayit Koli(long urun, long koli) => new() { ["koli"] = new Dictionary<long, object?> { [urun] = koli } };

    /// <summary>
    /// Produces the date gun days before today through Tr.TarihEkle. The aging and route scenarios
    /// compare the result as text with stored date fields.
    /// </summary>
    static string GunOnce(int gun) => Tr.TarihEkle(Tr.Bugun(), -gun, "day");

    /// <summary>
    /// Registers every scenario. Each lambda receives an Uygulama and states its checks with
    /// app.Dogrula, and most messages append the value actually found.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // ---- Fiyat motoru: zincirleme iskonto + koli bedava ----
        d.Test("Müşteriye özel fiyat + zincirleme iskonto + koli bedava kampanyası doğru hesaplanır", app =>
        {
            var urun = Urun(app, "TST-FYT", 500);
            var mus = Musteri(app, "Test Fiyat Bakkalı");
            // Müşteriye özel liste: birim fiyat 9, %5 iskonto
            app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "Test özel liste", ["kanal"] = "tumu", ["musteri_id"] = mus, ["aktif"] = 1 }, null,
                new[] { new Kayit { ["urun_id"] = urun, ["birim_fiyat"] = 9, ["iskonto1"] = 5, ["iskonto2"] = 0, ["min_miktar"] = 0 } });
            // Koli bedava: 10 koliye 1 koli bedava
            var kmp = app.Kaydet("kampanya", new Kayit
            {
                ["ad"] = "Test 10 koliye 1 koli", ["tur"] = "koli_bedava", ["urun_id"] = urun, ["miktar_birimi"] = "koli",
                ["kosul_miktar"] = 10, ["bedava_miktar"] = 1, ["baslangic"] = Tr.TarihEkle(Tr.Bugun(), -1, "day"),
                ["bitis"] = Tr.TarihEkle(Tr.Bugun(), 10, "day"), ["b2b_gecerli"] = 1, ["aktif"] = 1
            });
            // Closes every other campaign so that only this 10-plus-1 case offer can touch the
            // order. An active campaign left over from another scenario would shift the totals
            // checked below.
            KampanyaKapat(app, kmp);
            // The header asks for onaylandi, but the save-time rules decide the final status. The
            // check at the end confirms that a cash order with no rule hit stays approved.
            var sip = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["odeme_sekli"] = "pesin", ["vade_gun"] = 0, ["durum"] = "onaylandi" }, null,
                new[] { Satir(urun, 10) });
            // Reads the order back because the totals are computed during the save; the Kayit
            // passed in never holds them.
            var siparis = app.Bul("siparis", sip)!;
            // 10 × 12 × 9 = 1080; %5 iskonto 1026; %10 KDV 102,60; fatura toplamı 1.128,60
            app.Dogrula(Esit(siparis["ara_toplam"], 1080m), "Ara toplam 1080 olmalı, bulunan: " + siparis.Metin("ara_toplam"));
            // Applies the list's iskonto1 of 5 to the 1080 subtotal: 1080 × 0.95 = 1026.
            app.Dogrula(Esit(siparis["net_toplam"], 1026m), "Net toplam 1026 olmalı, bulunan: " + siparis.Metin("net_toplam"));
            // Adds 10% VAT on the net: 1026 + 102.60 = 1128.60.
            app.Dogrula(Esit(siparis["genel_toplam"], 1128.6m), "Genel toplam 1128,60 olmalı, bulunan: " + siparis.Metin("genel_toplam"));
            app.Dogrula(siparis.Metin("durum") == "onaylandi", "Kurala takılmayan peşin sipariş onaylı kalmalı, bulunan: " + siparis.Metin("durum"));
            // Ten paid cases meet kosul_miktar 10, so the save should append exactly one extra
            // line: the free case. That gives two lines in all.
            var satirlar = app.Kalemler("siparis", sip);
            var bedava = satirlar.Where(r => r.Tam("bedava_mi") == 1).ToList();
            app.Dogrula(satirlar.Count == 2 && bedava.Count == 1, "Ödenen satır + otomatik bedava satırı olmalı, satır sayısı: " + satirlar.Count);
            // The free line must carry one case of 12 units at zero net, so the 1128.60 total
            // comes only from the paid line.
            app.Dogrula(Esit(bedava[0]["miktar"], 12m) && Esit(bedava[0]["net_tutar"], 0m), "Bedava satırı 12 adet ve 0 TL olmalı");
        });

        // ---- Risk onayı zinciri ----
        d.Test("Risk limiti aşan sipariş onaya düşer; onayla «Onaylandı», yönetici eşiği aşanın reddiyle «İptal» olur", app =>
        {
            // Closes all campaigns, because haric defaults to 0, so that nothing discounts the
            // amount the risk rule compares with the limit.
            KampanyaKapat(app);
            var urun = Urun(app, "TST-RSK", 500);
            var pl = Plasiyer(app, "TST-RS");
            // Sets vadeli payment, a 1000 limit and the diger channel. No customer-specific list
            // is created here, so lines price at the product's liste_fiyati of 10.
            var mus = Musteri(app, "Test Riskli Market", new Kayit { ["plasiyer_id"] = pl, ["odeme_sekli"] = "vadeli", ["risk_limiti"] = 1000, ["kanal"] = "diger" });
            // 8 cases × 12 × 10 = 960, or 1056 with 10% VAT, which exceeds the 1000 limit. The
            // order is therefore expected to end onay_bekliyor even though onaylandi was
            // requested.
            var sip = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["plasiyer_id"] = pl, ["durum"] = "onaylandi" }, null,
                new[] { Satir(urun, 8) });
            var siparis = app.Bul("siparis", sip)!;
            app.Dogrula(siparis.Metin("durum") == "onay_bekliyor", "Risk aşan sipariş onay beklemeli, bulunan: " + siparis.Metin("durum"));
            // Exactly one open request is expected for the order. tur names the rule that was hit
            // and gereken_rol names who must decide; the failure message prints both with the
            // computed value.
            var talepler = app.Listele("onay_talebi", new Kosul { ["siparis_id"] = sip, ["durum"] = "bekliyor" });
            app.Dogrula(talepler.Count == 1 && talepler[0].Metin("tur") == "risk_asimi" && talepler[0].Metin("gereken_rol") == "satis_muduru",
                "Satış müdürü onayına risk talebi açılmalı: " + string.Join("; ", talepler.Select(t => t.Metin("tur") + "/" + t.Metin("gereken_rol") + "/" + t.Metin("hesaplanan_deger"))));
            // Approval is done by saving durum on the request itself, and the order's status is
            // expected to follow within the same save.
            app.Kaydet("onay_talebi", new Kayit { ["durum"] = "onaylandi", ["karar_notu"] = "Test onayı" }, talepler[0].Id);
            app.Dogrula(app.Bul("siparis", sip)!.Metin("durum") == "onaylandi", "Talep onaylanınca sipariş onaylanmalı");

            // Yönetici eşiğini aşan sipariş: talep reddedilince iptal
            var sip2 = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["plasiyer_id"] = pl, ["durum"] = "onaylandi" }, null,
                new[] { Satir(urun, 12) });
            // The second order, 12 cases = 1440 plus 144 VAT = 1584, is expected to go past the
            // manager's threshold, so its single open request must need the yonetici role.
            var talep2 = app.Listele("onay_talebi", new Kosul { ["siparis_id"] = sip2, ["durum"] = "bekliyor" });
            app.Dogrula(talep2.Count == 1 && talep2[0].Metin("gereken_rol") == "yonetici", "Yönetici eşiğini aşan talep yöneticiye düşmeli");
            // Rejecting the request through its own save is expected to move the linked order to
            // iptal.
            app.Kaydet("onay_talebi", new Kayit { ["durum"] = "reddedildi", ["karar_notu"] = "Limit dolu" }, talep2[0].Id);
            app.Dogrula(app.Bul("siparis", sip2)!.Metin("durum") == "iptal", "Reddedilen sipariş iptal olmalı");
        });

        // ---- Sevkiyat: stok + irsaliye no + bakiye ----
        d.Test("Sevkiyat yüklenince stok düşer ve irsaliye no verilir; teslimde bakiye artar, tahsilatta azalır", app =>
        {
            // Campaigns are closed so the order prices at the plain list price that the 660 check
            // relies on.
            KampanyaKapat(app);
            var urun = Urun(app, "TST-SVK", 500);
            var mus = Musteri(app, "Test Sevk Şarküteri");
            var sid = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["odeme_sekli"] = "pesin", ["durum"] = "onaylandi" }, null,
                new[] { Satir(urun, 5) });
            // 5 × 12 × 10 = 600; KDV 60 → 660
            app.Dogrula(Esit(app.Bul("siparis", sid)!["genel_toplam"], 660m), "Sipariş toplamı 660 olmalı");
            // The shipment is created directly in yuklendi with the order as stop 1. Loading
            // should move the order to sevk_edildi, take 5 × 12 = 60 units off stock and give the
            // shipment line an irsaliye number.
            var sv = app.Kaydet("sevkiyat", new Kayit { ["tarih"] = Tr.Bugun(), ["durum"] = "yuklendi", ["arac_plaka"] = "16 SD 901", ["sofor_adi"] = "Test Şoför" }, null,
                new[] { new Kayit { ["siparis_id"] = sid, ["sira"] = 1 } });
            var siparis = app.Bul("siparis", sid)!;
            app.Dogrula(siparis.Metin("durum") == "sevk_edildi", "Yüklenen sevkiyattaki sipariş «Sevk edildi» olmalı, bulunan: " + siparis.Metin("durum"));
            var stok = app.Bul("urun", urun)!.Ondalik("stok_miktari");
            app.Dogrula(Esit(stok, 440m), "Stok 500 − 60 = 440 olmalı, bulunan: " + stok.ToString(Inv));
            // An empty Kayit fallback makes a missing shipment line fail the irsaliye check
            // instead of throwing on a null.
            var belge = app.Kalemler("sevkiyat", sv).FirstOrDefault() ?? new Kayit();
            app.Dogrula(!belge.Bos("irsaliye_no"), "Sevk satırına irsaliye no verilmeli");
            // Loading alone does not charge the customer. The balance stays 0 until the shipment
            // is completed.
            app.Dogrula(Esit(app.Bul("musteri", mus)!["bakiye"], 0m), "Teslimden önce bakiye 0 olmalı");

            // Saving only durum = tamamlandi on the existing shipment id completes it. The order
            // becomes teslim_edildi and its 660 total goes onto the balance.
            app.Kaydet("sevkiyat", new Kayit { ["durum"] = "tamamlandi" }, sv);
            app.Dogrula(app.Bul("siparis", sid)!.Metin("durum") == "teslim_edildi", "Tamamlanan sevkiyatta sipariş teslim edilmeli");
            var bakiye = app.Bul("musteri", mus)!.Ondalik("bakiye");
            app.Dogrula(Esit(bakiye, 660m), "Teslimde bakiye 660 olmalı, bulunan: " + bakiye.ToString(Inv));
            // A 200 cash collection lowers the balance to 660 − 200 = 460.
            app.Kaydet("tahsilat", new Kayit { ["musteri_id"] = mus, ["tur"] = "nakit", ["tutar"] = 200 }, secenek: KaydetSecenek.SessizSecenek);
            bakiye = app.Bul("musteri", mus)!.Ondalik("bakiye");
            app.Dogrula(Esit(bakiye, 460m), "Tahsilattan sonra bakiye 460 olmalı, bulunan: " + bakiye.ToString(Inv));
            // Cancelling a delivered order must throw Hata. If the save went through, the order
            // would stay cancelled, which is why this check comes last in the scenario.
            app.Dogrula(Engellendi(() => app.Kaydet("siparis", new Kayit { ["durum"] = "iptal" }, sid)), "Teslim edilmiş sipariş iptal edilememeli");
        });

        // ---- Gün sonu: çek fotoğrafı + kasa farkı + karşılıksız geri dönüşü ----
        d.Test("Gün sonu: çek fotoğrafsız alınamaz, kasa farkı açıklamasız kapanmaz, karşılıksız çek bakiyeye döner ve onaya düşürür", app =>
        {
            // A fresh salesperson keeps this scenario's collections apart from the others, so the
            // system totals on the end-of-day record count only the rows created below.
            var pl = Plasiyer(app, "TST-GS");
            var mus = Musteri(app, "Test Kasa Bakkalı", new Kayit { ["plasiyer_id"] = pl, ["odeme_sekli"] = "vadeli" });
            // One due date 30 days ahead, shared by the rejected cheque and the promissory note.
            var vade = Tr.TarihEkle(Tr.Bugun(), 30, "day");

            // Fotoğrafsız çek → reddedilir
            app.Dogrula(Engellendi(() => app.Kaydet("tahsilat", new Kayit
            {
                ["musteri_id"] = mus, ["plasiyer_id"] = pl, ["tur"] = "cek", ["tutar"] = 3000, ["teslim_durumu"] = "plasiyerde",
                ["evrak_seri_no"] = "TST-C-1", ["evrak_kesideci"] = "Test Keşideci", ["evrak_vade"] = vade
            }, secenek: KaydetSecenek.SessizSecenek)), "Ön / arka fotoğrafı olmayan çek tahsilatı reddedilmeli");

            // 1000 in cash stays with the salesperson (plasiyerde). The refused cheque left no
            // row, so this cash and the 2500 note are the only collections here.
            var nakit = app.Kaydet("tahsilat", new Kayit { ["musteri_id"] = mus, ["plasiyer_id"] = pl, ["tur"] = "nakit", ["tutar"] = 1000, ["teslim_durumu"] = "plasiyerde" },
                secenek: KaydetSecenek.SessizSecenek);
            var senet = app.Kaydet("tahsilat", new Kayit
            {
                ["musteri_id"] = mus, ["plasiyer_id"] = pl, ["tur"] = "senet", ["tutar"] = 2500, ["teslim_durumu"] = "plasiyerde",
                ["evrak_seri_no"] = "TST-S-1", ["evrak_kesideci"] = "Test Keşideci", ["evrak_vade"] = vade
            }, secenek: KaydetSecenek.SessizSecenek);
            // The note is expected to open a portfolio record linked through cek_senet_id. A 0
            // there fails the first half of the check before any lookup.
            var evrak = app.Bul("tahsilat", senet)!.Tam("cek_senet_id");
            app.Dogrula(evrak > 0 && app.Bul("cek_senet", evrak)!.Metin("durum") == "plasiyerde", "Senet tahsilatı portföye «plasiyerde» kaydı açmalı");
            // 0 − 1000 − 2500 = −3500. The 3000 cheque never reached the balance because it was
            // refused.
            app.Dogrula(Esit(app.Bul("musteri", mus)!["bakiye"], -3500m), "Tahsilatlar bakiyeyi −3.500 yapmalı");

            // Teslim sayımı kasa farkıyla gün sonu (50 TL eksik) → açıklamasız kapanmaz
            var gs = new Kayit { ["tarih"] = Tr.Bugun(), ["plasiyer_id"] = pl, ["teslim_nakit"] = 950, ["teslim_cek_adet"] = 1, ["durum"] = "teslim_alindi" };
            // Each save gets its own copy of gs, so the refused attempt and the accepted one start
            // from the same fields. 950 handed over against 1000 recorded leaves a 50 gap with no
            // explanation.
            app.Dogrula(Engellendi(() => app.Kaydet("gun_sonu", gs.Kopya())),
                "Nakit 50 TL eksikken fark açıklamasız gün sonu kapanmamalı");
            // The same handover with fark_aciklamasi filled in is accepted. It is stored as farkli
            // because 950 − 1000 = −50.
            var gsid = app.Kaydet("gun_sonu", gs.Kopya().Birlestir(new Kayit { ["fark_aciklamasi"] = "Müşteri 50 TL eksik verdi, ertesi gün tamamlanacak." }));
            var gunsonu = app.Bul("gun_sonu", gsid)!;
            app.Dogrula(gunsonu.Metin("durum") == "farkli", "Tutmayan gün sonu «Farklı» olmalı, bulunan: " + gunsonu.Metin("durum"));
            // The system figures come from the collections still held by the salesperson: 1000 in
            // cash and one document, the note. That matches teslim_cek_adet 1.
            app.Dogrula(Esit(gunsonu["sistem_nakit"], 1000m) && gunsonu.Tam("sistem_cek_adet") == 1, "Sistem nakit 1000 ve 1 evrak olmalı");
            app.Dogrula(Esit(gunsonu["nakit_fark"], -50m), "Nakit farkı −50 olmalı, bulunan: " + gunsonu.Metin("nakit_fark"));
            // The cash collection that was handed over short is marked farkli. The note, handed
            // over in full, moves to teslim_edildi, and its portfolio record moves to portfoyde.
            app.Dogrula(app.Bul("tahsilat", nakit)!.Metin("teslim_durumu") == "farkli", "Eksik teslim edilen nakit tahsilat «Mutabakat farkı» olmalı");
            app.Dogrula(app.Bul("tahsilat", senet)!.Metin("teslim_durumu") == "teslim_edildi", "Teslim alınan senet tahsilatı kasaya geçmeli");
            app.Dogrula(app.Bul("cek_senet", evrak)!.Metin("durum") == "portfoyde", "Kasaya teslim edilen senet portföye geçmeli");

            // Karşılıksız → bakiyeye geri (−1.000) + onay
            app.Kaydet("cek_senet", new Kayit { ["durum"] = "karsiliksiz" }, evrak);
            // Marking the note karsiliksiz writes its 2500 back: −3500 + 2500 = −1000. The
            // 12-month bounce count also becomes 1.
            var musteri = app.Bul("musteri", mus)!;
            app.Dogrula(Esit(musteri["bakiye"], -1000m), "Karşılıksız evrak tutarı bakiyeye geri yazılmalı, bulunan: " + musteri.Metin("bakiye"));
            app.Dogrula(musteri.Tam("karsiliksiz_sayisi_12ay") == 1, "12 aylık karşılıksız sayısı 1 olmalı");
            // Campaigns are closed before the follow-up order, so only the bounce history drives
            // its approval.
            KampanyaKapat(app);
            var urun = Urun(app, "TST-KRS", 500);
            // Even a one-case vadeli order from this customer is expected to wait, with a
            // karsiliksiz_gecmisi request that needs yonetici.
            var sip = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["plasiyer_id"] = pl, ["durum"] = "onaylandi" }, null,
                new[] { Satir(urun, 1) });
            app.Dogrula(app.Bul("siparis", sip)!.Metin("durum") == "onay_bekliyor", "Karşılıksız geçmişi olan müşterinin vadeli siparişi onaya düşmeli");
            app.Dogrula(app.Say("onay_talebi", new Kosul { ["siparis_id"] = sip, ["tur"] = "karsiliksiz_gecmisi", ["gereken_rol"] = "yonetici" }) == 1,
                "Yönetici onayına karşılıksız geçmişi talebi açılmalı");
        });

        // ---- Çevrimdışı mükerrer kayıt, mesafe şüphesi, fiyat sürümü ----
        d.Test("Çevrimdışı kuyruk mükerrer kayıt açmaz; uzak konum şüpheli işaretlenir; eski fiyat sürümüyle alınan sipariş onaya düşer", app =>
        {
            KampanyaKapat(app);
            var pl = Plasiyer(app, "TST-SH");
            var plasiyer = app.Bul("plasiyer", pl)!;
            // The customer's location is stored as decimals. The visit positions below arrive as
            // strings, the way a device payload carries them.
            var mus = Musteri(app, "Test Saha Marketi", new Kayit { ["plasiyer_id"] = pl, ["enlem"] = 40.195m, ["boylam"] = 29.06m });

            // Local builder for a device visit payload with a fixed accuracy of 12. Only the
            // result and the coordinates vary between calls.
            Kayit ZiyaretGirdisi(string sonuc, string enlem, string boylam) => new()
            {
                ["musteri_id"] = mus, ["sonuc"] = sonuc, ["enlem"] = enlem, ["boylam"] = boylam, ["dogruluk"] = "12"
            };

            // 1) Aynı cihaz kaydı iki kez geldi → tek ziyaret (ağ kesikken tekrarlarda mükerrer satır açılmaz)
            var ilk = SalesRules.SahaIsle(app, plasiyer, "ziyaret", ZiyaretGirdisi("siparis_yok", "40.2050", "29.0600"),
                new Kayit { ["cihaz_kayit_id"] = "6f1c2a3b-4d5e-4f60-8a71-92b3c4d5e6f7", ["cevrimdisi"] = 1 });
            // Replays the same cihaz_kayit_id. The expected result is zaten_alindi with no second
            // row, so a queue resent after a dropped connection stays single.
            var tekrar = SalesRules.SahaIsle(app, plasiyer, "ziyaret", ZiyaretGirdisi("siparis_yok", "40.2050", "29.0600"),
                new Kayit { ["cihaz_kayit_id"] = "6f1c2a3b-4d5e-4f60-8a71-92b3c4d5e6f7", ["cevrimdisi"] = 1 });
            app.Dogrula(ilk.Durum == "alindi", "İlk kayıt alınmalı: " + ilk.Mesaj);
            app.Dogrula(tekrar.Durum == "zaten_alindi", "Aynı cihaz kaydı ikinci kez alınmamalı, bulunan: " + tekrar.Durum);
            // Counting by the device id confirms that exactly one visit row was stored.
            app.Dogrula(app.Say("ziyaret", new Kosul { ["cihaz_kayit_id"] = "6f1c2a3b-4d5e-4f60-8a71-92b3c4d5e6f7" }) == 1, "Ziyaret tek kayıt olmalı");
            var zy = app.Listele("ziyaret", new Kosul { ["cihaz_kayit_id"] = "6f1c2a3b-4d5e-4f60-8a71-92b3c4d5e6f7" })[0];
            // 40.2050 versus 40.195 is 0.01° of latitude, about 1.11 km, which is over the 1000 m
            // the check uses. The visit should therefore be supheli, and the cevrimdisi flag
            // should be kept as cevrimdisi_olusturuldu.
            app.Dogrula(zy.Tam("supheli") == 1 && zy.Tam("mesafe_m") > 1000 && zy.Tam("cevrimdisi_olusturuldu") == 1,
                "~1,1 km uzaktaki ziyaret şüpheli olmalı, mesafe: " + zy.Metin("mesafe_m"));

            // 2) Konum müşteri kapısındaysa şüphe yok
            var yakin = SalesRules.SahaIsle(app, plasiyer, "ziyaret",
                new Kayit { ["musteri_id"] = mus, ["sonuc"] = "isyeri_kapali", ["enlem"] = "40.19505", ["boylam"] = "29.06010" },
                new Kayit { ["cihaz_kayit_id"] = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d" });
            // This position is 0.00005° north (about 5.5 m) and 0.0001° east, which is about 8.5 m
            // at 40° N, so roughly 10 m from the door. If no row is found, the null fallback of 1
            // makes the check fail.
            var yakinZ = app.Listele("ziyaret", new Kosul { ["cihaz_kayit_id"] = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d" }).FirstOrDefault();
            app.Dogrula(yakin.Durum == "alindi" && (yakinZ?.Tam("supheli") ?? 1) == 0, "Müşteri kapısındaki ziyaret şüpheli olmamalı");

            // 3) Fiyat sürümü: liste değişince sürüm artar; eski sürümle gönderilen sipariş sunucu fiyatıyla onay kuyruğuna düşer
            var urun = Urun(app, "TST-SRM", 500);
            var lst = app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "Test saha listesi", ["kanal"] = "tumu", ["musteri_id"] = mus, ["aktif"] = 1 }, null,
                new[] { new Kayit { ["urun_id"] = urun, ["birim_fiyat"] = 9, ["min_miktar"] = 0 } });
            // Saving the same list id again with the price changed from 9 to 9.5 is expected to
            // raise surum from 1 to 2.
            app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "Test saha listesi" }, lst,
                new[] { new Kayit { ["urun_id"] = urun, ["birim_fiyat"] = 9.5m, ["min_miktar"] = 0 } });
            var surum = app.Bul("fiyat_listesi", lst)!.Tam("surum");
            app.Dogrula(surum == 2, "Fiyat değişince liste sürümü 2 olmalı, bulunan: " + surum);
            // The device priced with version 1: 2 cases = 24 units × 9 = 216, plus 10% VAT =
            // 237.60, which is the cihaz_toplam it sends.
            var geri = SalesRules.SahaIsle(app, plasiyer, "siparis",
                Koli(urun, 2).Birlestir(new Kayit { ["musteri_id"] = mus, ["odeme_sekli"] = "pesin", ["surum"] = "1", ["cihaz_toplam"] = "237.60" }),
                new Kayit { ["cihaz_kayit_id"] = "1b2c3d4e-5f60-4a71-8b82-93a4b5c6d7e8", ["cevrimdisi"] = 1 });
            // The server reprices at 9.5: 24 × 9.5 = 228, plus 22.80 VAT = 250.80. The difference
            // from 237.60 is expected to open a fiyat_farki request and return onaya_dustu.
            app.Dogrula(geri.Durum == "onaya_dustu", "Eski fiyat sürümüyle alınan sipariş onaya düşmeli: " + geri.Mesaj);
            var sip = app.Listele("siparis", new Kosul { ["cihaz_kayit_id"] = "1b2c3d4e-5f60-4a71-8b82-93a4b5c6d7e8" })[0];
            app.Dogrula(Esit(sip["genel_toplam"], 250.8m), "Güncel fiyatla 250,80 hesaplanmalı, bulunan: " + sip.Metin("genel_toplam"));
            app.Dogrula(app.Say("onay_talebi", new Kosul { ["siparis_id"] = sip.Id, ["tur"] = "fiyat_farki" }) == 1, "Fiyat farkı onay talebi açılmalı");
            // The visits saved earlier in this scenario for the same customer today give the order
            // a visit to link to.
            app.Dogrula(!sip.Bos("ziyaret_id"), "Saha siparişi günün ziyaretine bağlanmalı");
        });

        // ---- B2B ----
        d.Test("B2B sipariş linki: anahtar üretilir, en az tutar uygulanır, sipariş müşteri fiyatıyla onay kuyruğuna düşer", app =>
        {
            KampanyaKapat(app);
            var pl = Plasiyer(app, "TST-B2");
            var urun = Urun(app, "TST-B2B", 500);
            // Saving the customer with b2b_aktif 1 is expected to generate the b2b_token.
            var mus = Musteri(app, "Test B2B Marketi", new Kayit { ["plasiyer_id"] = pl, ["b2b_aktif"] = 1 });
            var musteri = app.Bul("musteri", mus)!;
            // The regex is anchored at both ends, so only exactly 32 lowercase hex characters
            // pass.
            app.Dogrula(System.Text.RegularExpressions.Regex.IsMatch(musteri.Metin("b2b_token"), "^[a-f0-9]{32}$"), "B2B açılınca 32 haneli anahtar üretilmeli");
            // A null result becomes 0 and fails the comparison with the customer's id.
            app.Dogrula((SalesRules.B2bMusteri(app, musteri.Metin("b2b_token"))?.Id ?? 0) == mus, "Anahtar müşteriyi bulmalı");
            app.Dogrula(SalesRules.B2bMusteri(app, new string('0', 32)) == null, "Geçersiz anahtar müşteri döndürmemeli");

            // En az tutar: 1 kolilik sepet reddedilmeli
            var az = SalesRules.B2bSiparisOlustur(app, musteri, Koli(urun, 1));
            app.Dogrula(!az.Ok, "En az tutarın altındaki B2B sepeti reddedilmeli");
            // Twelve cases clear the minimum. The aciklama field is merged into the cart alongside
            // the koli map.
            var ok = SalesRules.B2bSiparisOlustur(app, musteri, Koli(urun, 12).Birlestir(new Kayit { ["aciklama"] = "Cuma teslim olsun" }));
            app.Dogrula(ok.Ok, "B2B siparişi alınmalı: " + ok.Mesaj);
            // The order is found by the number that B2bSiparisOlustur returns in ok.No.
            var sip = app.Listele("siparis", new Kosul { ["siparis_no"] = ok.No })[0];
            // With no salesperson in the cart, the order is expected to take plasiyer_id from the
            // customer card and kaynak b2b.
            app.Dogrula(sip.Metin("kaynak") == "b2b" && sip.Tam("plasiyer_id") == pl, "B2B siparişi müşterinin plasiyerine yazılmalı");
            app.Dogrula(Esit(sip["genel_toplam"], 1584m), "144 × 10 TL + KDV = 1.584 olmalı, bulunan: " + sip.Metin("genel_toplam"));
            // B2B siparişi talebiyle satış müdürüne düşmeli
            app.Dogrula(sip.Metin("durum") == "onay_bekliyor" && app.Say("onay_talebi", new Kosul { ["siparis_id"] = sip.Id, ["tur"] = "b2b_siparis" }) == 1,
                "B2B siparişi satış müdürü onayına düşmeli");

            // Bloke müşteri: anahtar geçersiz sayılır
            app.Kaydet("musteri", new Kayit { ["durum"] = "bloke" }, mus);
            // musteri still holds the token read before the block. Because the lookup must see the
            // stored durum, the same token should now return null.
            app.Dogrula(SalesRules.B2bMusteri(app, musteri.Metin("b2b_token")) == null, "Bloke müşterinin linki kapanmalı");
        });

        // ---- Kampanya oluşturma denetimleri ----
        d.Test("Kampanya kuralları: bitiş başlangıçtan önce olamaz, koli bedavada miktarlar zorunlu; tutar eşiği yalnız kampanyasız satırlara uygulanır", app =>
        {
            var bugun = Tr.Bugun();
            // Refused because the end date is one day before the start date.
            app.Dogrula(Engellendi(() => app.Kaydet("kampanya", new Kayit
            {
                ["ad"] = "Test ters tarih", ["tur"] = "koli_bedava", ["kosul_miktar"] = 10, ["bedava_miktar"] = 1,
                ["baslangic"] = bugun, ["bitis"] = Tr.TarihEkle(bugun, -1, "day"), ["aktif"] = 1
            })), "Bitişi başlangıçtan önce olan kampanya reddedilmeli");
            // Refused because this koli_bedava campaign has no bedava_miktar.
            app.Dogrula(Engellendi(() => app.Kaydet("kampanya", new Kayit
            {
                ["ad"] = "Test eksik koli bedava", ["tur"] = "koli_bedava", ["kosul_miktar"] = 10, ["baslangic"] = bugun,
                ["bitis"] = Tr.TarihEkle(bugun, 5, "day"), ["aktif"] = 1
            })), "Bedava miktarı girilmeyen koli bedava kampanyası reddedilmeli");
            // Refused because this tutar_esigi_iskonto campaign has no min_siparis_tutari.
            app.Dogrula(Engellendi(() => app.Kaydet("kampanya", new Kayit
            {
                ["ad"] = "Test eksik eşik", ["tur"] = "tutar_esigi_iskonto", ["iskonto_yuzde"] = 3, ["baslangic"] = bugun,
                ["bitis"] = Tr.TarihEkle(bugun, 5, "day"), ["aktif"] = 1
            })), "En az sipariş tutarı girilmeyen tutar eşiği kampanyası reddedilmeli");

            // Closing comes after the refused saves, so only the two campaigns created below are
            // active when the order is saved.
            KampanyaKapat(app);
            var a = Urun(app, "TST-KMP1", 500);
            var b = Urun(app, "TST-KMP2", 500);
            // A product campaign that touches product A only.
            var ka = app.Kaydet("kampanya", new Kayit
            {
                ["ad"] = "Test A ürününe %5", ["tur"] = "yuzde_iskonto", ["urun_id"] = a, ["iskonto_yuzde"] = 5,
                ["baslangic"] = Tr.TarihEkle(bugun, -1, "day"), ["bitis"] = Tr.TarihEkle(bugun, 5, "day"), ["aktif"] = 1
            });
            // An order-level threshold with no product, which is expected to apply only to lines
            // that got no other campaign.
            var kb = app.Kaydet("kampanya", new Kayit
            {
                ["ad"] = "Test 500 ₺ üzerine %3", ["tur"] = "tutar_esigi_iskonto", ["iskonto_yuzde"] = 3, ["min_siparis_tutari"] = 500,
                ["baslangic"] = Tr.TarihEkle(bugun, -1, "day"), ["bitis"] = Tr.TarihEkle(bugun, 5, "day"), ["aktif"] = 1
            });
            var mus = Musteri(app, "Test Kampanya Bakkalı");
            // A: 2 koli, 240 → %5 ürün kampanyası 228; B: 5 koli, 600 → kampanyasız satır, %3 tutar eşiği 582
            var sip = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["odeme_sekli"] = "pesin", ["durum"] = "onaylandi" }, null,
                new[] { Satir(a, 2), Satir(b, 5) });
            // The lines are matched by urun_id, so the checks do not depend on the order in which
            // lines are stored.
            var kalemler = app.Kalemler("siparis", sip);
            var ra = kalemler.First(r => r.Tam("urun_id") == a);
            var rb = kalemler.First(r => r.Tam("urun_id") == b);
            app.Dogrula(ra.Tam("kampanya_id") == ka && Esit(ra["kampanya_iskonto"], 5m) && Esit(ra["net_tutar"], 228m),
                "A satırına %5 ürün kampanyası uygulanmalı (228 ₺), bulunan: " + ra.Metin("net_tutar"));
            app.Dogrula(rb.Tam("kampanya_id") == kb && Esit(rb["kampanya_iskonto"], 3m) && Esit(rb["net_tutar"], 582m),
                "B satırına %3 tutar eşiği uygulanmalı (582 ₺), bulunan: " + rb.Metin("net_tutar"));
            // 228 + 582 = 810 net before VAT.
            app.Dogrula(Esit(app.Bul("siparis", sip)!["net_toplam"], 810m), "Net toplam 810 olmalı");
            // Closes both campaigns again, so they cannot discount orders in later scenarios that
            // do not close campaigns themselves.
            KampanyaKapat(app);
        });

        // ---- Öncelik: müşteriye özel liste > kanal listesi; min. miktar kademesi ----
        d.Test("Fiyat listesi önceliği: müşteriye özel liste kanal listesinden önce gelir; en az miktar sağlanmazsa sonraki kademeye geçilir", app =>
        {
            var urun = Urun(app, "TST-ONC", 500);
            // The eczane_kozmetik channel makes the channel list below apply to this customer.
            var mus = Musteri(app, "Test Öncelik Eczanesi", new Kayit { ["kanal"] = "eczane_kozmetik" });
            // Kanal listesi özel listeden önce oluşturulur → daha küçük id
            var kanalListe = app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "Test eczane kanalı", ["kanal"] = "eczane_kozmetik", ["aktif"] = 1 }, null,
                new[] { new Kayit { ["urun_id"] = urun, ["birim_fiyat"] = 9 } });
            // The customer-specific list prices at 8 but needs min_miktar 120 units, which is 10
            // cases of 12.
            app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "Test eczane özel", ["kanal"] = "tumu", ["musteri_id"] = mus, ["aktif"] = 1 }, null,
                new[] { new Kayit { ["urun_id"] = urun, ["birim_fiyat"] = 8, ["min_miktar"] = 120 } });
            var musteri = app.Bul("musteri", mus)!;
            var urunKayit = app.Bul("urun", urun)!;
            // MusteriFiyatlari gathers the lists that can apply to the customer, and FiyatBul
            // picks one for the given unit quantity. 60 units is under 120, so the customer list
            // is passed over and the channel list's 9 is used.
            var alt = SalesRules.FiyatBul(SalesRules.MusteriFiyatlari(app, musteri), urunKayit, 60); // 5 kolide eşik sağlanmaz
            var ust = SalesRules.FiyatBul(SalesRules.MusteriFiyatlari(app, musteri), urunKayit, 120); // eşik sağlanır
            app.Dogrula(Esit(alt.BirimFiyat, 9m), "5 kolide en az miktar sağlanmadığı için kanal fiyatı (9 ₺) gelmeli, bulunan: " + alt.BirimFiyat.ToString(Inv));
            app.Dogrula(Esit(ust.BirimFiyat, 8m), "10 kolide müşteriye özel kademe (8 ₺) gelmeli, bulunan: " + ust.BirimFiyat.ToString(Inv));
            // Kanal listesi pasifleşince 5 kolide uygun liste kalmamalı
            app.Kaydet("fiyat_listesi", new Kayit { ["aktif"] = 0 }, kanalListe);
            // Lists are gathered again here, so the deactivated channel list drops out. With the
            // customer list still needing 120 units, 60 units falls back to liste_fiyati 10 and
            // ListeId is null.
            var sonra = SalesRules.FiyatBul(SalesRules.MusteriFiyatlari(app, musteri), urunKayit, 60);
            app.Dogrula(Esit(sonra.BirimFiyat, 10m) && sonra.ListeId == null, "Uygun liste kalmayınca ürün liste fiyatı (10 ₺) gelmeli");
        });

        // ---- Yaşlandırma: ERP bakiyesi + siparişte vade onayı ----
        d.Test("Yaşlandırma: ERP devir bakiyesi en eski vadeyle yaşlandırılır; vadesi geçen bakiye siparişi vade onayına düşürür", app =>
        {
            KampanyaKapat(app);
            var mus = Musteri(app, "Test Vadeli Market", new Kayit { ["odeme_sekli"] = "vadeli" });
            // kod is assigned on save and is the key that the balance file matches rows on.
            var kod = app.Bul("musteri", mus)!.Metin("kod");
            // The file is semicolon-separated with a header row. The balance uses Turkish
            // grouping, so 5.000,00 means 5000, and the due date is written as dd.MM.yyyy, 60 days
            // back.
            var csv = "CARI_KODU;BAKIYE;VADESI_GECMIS;EN_ESKI_VADE\n" + kod + ";5.000,00;5000;" + Saat.Bugun.AddDays(-60).ToString("dd.MM.yyyy", Inv)
                + "\nC99999;100;0;\n;abc;;"; // bilinmeyen cari bulunamayan, bozuk bakiye satırı hatalı sayılmalı
            // ErpBakiyeIce reports counts and row lists per outcome, which the next check reads.
            var sonuc = SalesRules.ErpBakiyeIce(app, csv);
            app.Dogrula(sonuc.Guncellenen == 1 && sonuc.Bulunamayan.Contains("C99999") && sonuc.Hatali.Count == 1,
                "Bakiye dosyası: 1 güncellenen, 1 bulunamayan, 1 hatalı satır olmalı");
            var musteri = app.Bul("musteri", mus)!;
            // The imported date must be stored in the same text form that GunOnce(60) produces.
            app.Dogrula(Esit(musteri["bakiye"], 5000m) && musteri.Metin("erp_en_eski_vade") == GunOnce(60), "ERP bakiyesi ve en eski vade yazılmalı, bulunan: " + musteri.Metin("erp_en_eski_vade"));
            var y = SalesRules.Yaslandirma(app, musteri);
            // A 5000 balance overdue since 60 days ago falls in the 31-60 band, with GecikmeGun
            // 60.
            app.Dogrula(Esit(y.VadesiGecmis, 5000m) && Esit(y.Dilimler["31-60"], 5000m) && y.GecikmeGun == 60, "Devir 31–60 gün diliminde, 60 gün gecikmeli olmalı");

            var urun = Urun(app, "TST-VDE", 500);
            // The overdue balance alone is expected to open a pending vade_asimi request for this
            // one-case vadeli order.
            var sip = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["durum"] = "onaylandi" }, null, new[] { Satir(urun, 1) });
            app.Dogrula(app.Say("onay_talebi", new Kosul { ["siparis_id"] = sip, ["tur"] = "vade_asimi", ["durum"] = "bekliyor" }) == 1,
                "Vadesi geçmiş bakiyesi olan müşterinin siparişi vade onayına düşmeli");
        });

        // ---- İade: SKT zorunluluğu, onay, bakiye ve «satılmadı» iadesi stoğa ----
        d.Test("İade: SKT geçmiş iadede SKT zorunlu; onaylanınca bakiyeden düşer ve satılmadı iadesi stoğa girer", app =>
        {
            // Starting stock is 100, so the returned units show as 106 afterwards.
            var urun = Urun(app, "TST-IAD", 100);
            var mus = Musteri(app, "Test İade Bakkalı");
            // SKT'si geçmiş ürün iadesi: SKT girilmemiş → reddedilir
            app.Dogrula(Engellendi(() => app.Kaydet("iade", new Kayit { ["musteri_id"] = mus, ["neden"] = "skt_gecmis", ["durum"] = "talep" }, null,
                new[] { new Kayit { ["urun_id"] = urun, ["miktar"] = 5, ["birim_fiyat"] = 10 } })), "SKT girilmemiş SKT geçmiş iadesi reddedilmeli");
            // A satilmadi return needs no expiry date. 6 units at 10 = 60.
            var iid = app.Kaydet("iade", new Kayit { ["musteri_id"] = mus, ["neden"] = "satilmadi", ["durum"] = "talep" }, null,
                new[] { new Kayit { ["urun_id"] = urun, ["miktar"] = 6, ["birim_fiyat"] = 10 } });
            var iade = app.Bul("iade", iid)!;
            // A new return is expected to move from talep to onay_bekliyor and total 6 × 10 = 60.
            app.Dogrula(iade.Metin("durum") == "onay_bekliyor" && Esit(iade["toplam"], 60m), "Yeni iade onay beklemeli ve 60 ₺ olmalı");
            var talepler = app.Listele("onay_talebi", new Kosul { ["iade_id"] = iid, ["durum"] = "bekliyor" });
            app.Dogrula(talepler.Count == 1 && talepler[0].Metin("tur") == "iade", "İade için satış müdürü onay talebi açılmalı");
            // Approval goes through the request's own save, as it does for orders.
            app.Kaydet("onay_talebi", new Kayit { ["durum"] = "onaylandi", ["karar_notu"] = "Uygun" }, talepler[0].Id);
            app.Dogrula(app.Bul("iade", iid)!.Metin("durum") == "onaylandi", "Onaylanan talep iadeyi onaylamalı");
            // The customer started at 0, so the approved 60 return leaves −60.
            app.Dogrula(Esit(app.Bul("musteri", mus)!["bakiye"], -60m), "Onaylı iade bakiyeden düşmeli");
            app.Dogrula(Esit(app.Bul("urun", urun)!["stok_miktari"], 106m), "Satılmadı iadesi stoğa girmeli (100 + 6)");
            // Once approved, the return must refuse deletion.
            app.Dogrula(Engellendi(() => app.Sil("iade", iid)), "Onaylanmış iade silinememeli");
        });

        // ---- Gün sonu mükerrer/yazım kuralları ----
        d.Test("Gün sonu: aynı gün ikinci tutanak açılmaz, önceki açık gün sonu varken yenisi açılmaz, kapanmış gün sonu silinmez", app =>
        {
            // A fresh salesperson has no earlier end-of-day records, so only the records below
            // decide the outcome.
            var pl = Plasiyer(app, "TST-GS2");
            var dun = GunOnce(1);
            // Yesterday's record is left acik, which the next two refusals depend on.
            var g1 = app.Kaydet("gun_sonu", new Kayit { ["tarih"] = dun, ["plasiyer_id"] = pl, ["teslim_nakit"] = 0, ["durum"] = "acik" });
            app.Dogrula(app.Bul("gun_sonu", g1)!.Metin("durum") == "acik", "Açık gün sonu oluşmalı");
            // A second record for the same date and salesperson is refused.
            app.Dogrula(Engellendi(() => app.Kaydet("gun_sonu", new Kayit { ["tarih"] = dun, ["plasiyer_id"] = pl, ["teslim_nakit"] = 0 })),
                "Aynı gün ikinci gün sonu açılmamalı");
            // Today's record is refused while yesterday's is still open, so days close in order.
            app.Dogrula(Engellendi(() => app.Kaydet("gun_sonu", new Kayit { ["tarih"] = Tr.Bugun(), ["plasiyer_id"] = pl, ["teslim_nakit"] = 0, ["durum"] = "teslim_alindi" })),
                "Önceki gün açıkken yeni gün sonu açılmamalı");
            // With no collections for this salesperson, the system cash and the handed-over cash
            // are both 0. Closing therefore gives teslim_alindi, not farkli.
            app.Kaydet("gun_sonu", new Kayit { ["durum"] = "teslim_alindi" }, g1);
            app.Dogrula(app.Bul("gun_sonu", g1)!.Metin("durum") == "teslim_alindi", "Tutan gün sonu «Teslim alındı» olmalı");
            // Once closed, the record cannot go back to acik and cannot be deleted.
            app.Dogrula(Engellendi(() => app.Kaydet("gun_sonu", new Kayit { ["durum"] = "acik" }, g1)), "Kapanmış gün sonu yeniden açılmamalı");
            app.Dogrula(Engellendi(() => app.Sil("gun_sonu", g1)), "Kapanmış gün sonu silinmemeli");
        });

        // ---- Sevkiyat kuyruğu: yükleme akışı ve geri alınmaz durumlar ----
        d.Test("Sevkiyat: onay bekleyen sipariş eklenemez, sipariş iki sevkiyata girmez, durum geri alınmaz, yüklenmiş sevkiyat silinmez", app =>
        {
            KampanyaKapat(app);
            var urun = Urun(app, "TST-SV2", 500);
            var mus = Musteri(app, "Test Sevk Marketi");
            // A vadeli customer with risk_limiti 0. The one-case order below is expected to wait
            // for approval.
            var id = Musteri(app, "Test Limitsiz Bakkal", new Kayit { ["odeme_sekli"] = "vadeli", ["risk_limiti"] = 0 });
            // s1 uses the default cash customer, so it stays approved and can be shipped.
            var s1 = app.Kaydet("siparis", new Kayit { ["musteri_id"] = mus, ["durum"] = "onaylandi" }, null, new[] { Satir(urun, 2) });
            var s2 = app.Kaydet("siparis", new Kayit { ["musteri_id"] = id, ["durum"] = "onaylandi" }, null, new[] { Satir(urun, 1) });
            app.Dogrula(app.Bul("siparis", s2)!.Metin("durum") == "onay_bekliyor", "Limitsiz müşteriye vadeli satış onaya düşmeli");
            // s2 is still onay_bekliyor, so putting it on a shipment is refused.
            app.Dogrula(Engellendi(() => app.Kaydet("sevkiyat", new Kayit { ["tarih"] = Tr.Bugun(), ["durum"] = "planlandi" }, null, new[] { new Kayit { ["siparis_id"] = s2 } })),
                "Onay bekleyen sipariş sevkiyata eklenmemeli");
            // A planned shipment is expected to move s1 to toplaniyor.
            var sv = app.Kaydet("sevkiyat", new Kayit { ["tarih"] = Tr.Bugun(), ["arac_plaka"] = "16 SD 902", ["durum"] = "planlandi" }, null,
                new[] { new Kayit { ["siparis_id"] = s1 } });
            app.Dogrula(app.Bul("siparis", s1)!.Metin("durum") == "toplaniyor", "Sevkiyata alınan sipariş «Toplanıyor» olmalı");
            // s1 already sits on sv, so a second shipment with it is refused.
            app.Dogrula(Engellendi(() => app.Kaydet("sevkiyat", new Kayit { ["tarih"] = Tr.Bugun(), ["durum"] = "planlandi" }, null, new[] { new Kayit { ["siparis_id"] = s1 } })),
                "Aynı sipariş ikinci sevkiyata eklenmemeli");
            // Moving sv to yuklendi assigns the irsaliye number to its line.
            app.Kaydet("sevkiyat", new Kayit { ["durum"] = "yuklendi" }, sv);
            var irs = app.Kalemler("sevkiyat", sv)[0].Metin("irsaliye_no");
            // The expected pattern is three capital letters, four digits, then nine digits. The
            // failure message reads the four digits as a year.
            app.Dogrula(System.Text.RegularExpressions.Regex.IsMatch(irs, @"^[A-Z]{3}[0-9]{4}[0-9]{9}$"), "İrsaliye no seri + yıl + 9 hane olmalı, bulunan: " + irs);
            // yuklendi cannot go back to toplaniyor, and a loaded shipment cannot be deleted.
            app.Dogrula(Engellendi(() => app.Kaydet("sevkiyat", new Kayit { ["durum"] = "toplaniyor" }, sv)), "Yüklenen sevkiyatın durumu geri alınmamalı");
            app.Dogrula(Engellendi(() => app.Sil("sevkiyat", sv)), "Yüklenmiş sevkiyat silinmemeli");
        });

        // ---- Prim: gerçekleşme çarpanı + dönem kilidi ----
        d.Test("Prim: tahsilat gerçekleşmesine göre çarpan; aynı dönem ikinci hedef açılmaz; ödenmiş prim geri alınmaz", app =>
        {
            // At the boundaries, 79.9 gives 0, exactly 80 and exactly 100 give 1, and 100.1 gives
            // 1.2. Both 80 and 100 therefore belong to the middle band.
            app.Dogrula(SalesRules.PrimCarpan(79.9m) == 0 && SalesRules.PrimCarpan(80m) == 1 && SalesRules.PrimCarpan(100m) == 1
                && SalesRules.PrimCarpan(100.1m) == 1.2m, "Çarpan %80 altı 0, %80–100 arası 1, üstü 1,2 olmalı");
            var pl = Plasiyer(app, "TST-PR"); // prim oranı %1,5
            // The period is the current month as yyyy-MM. The cash collection saved below falls in
            // it.
            var donem = Saat.Simdi.ToString("yyyy-MM", Inv);
            // prim_orani is not given here; it is expected to be filled from the card's 1.5.
            var hid = app.Kaydet("hedef_prim", new Kayit { ["donem"] = donem, ["plasiyer_id"] = pl, ["ciro_hedefi"] = 1000, ["tahsilat_hedefi"] = 1000 });
            app.Dogrula(Esit(app.Bul("hedef_prim", hid)!["prim_orani"], 1.5m), "Prim oranı plasiyer kartından gelmeli");
            var mus = Musteri(app, "Test Prim Bakkalı", new Kayit { ["plasiyer_id"] = pl });
            // 900 in cash against a collection target of 1000.
            app.Kaydet("tahsilat", new Kayit { ["musteri_id"] = mus, ["plasiyer_id"] = pl, ["tur"] = "nakit", ["tutar"] = 900 }, secenek: KaydetSecenek.SessizSecenek);
            app.Kaydet("hedef_prim", new Kayit { ["onay_durumu"] = "taslak" }, hid); // yeniden hesaplat
            var h = app.Bul("hedef_prim", hid)!;
            // 900 / 1000 = 90%, which is inside 80–100, so the multiplier is 1.
            app.Dogrula(Esit(h["gerceklesen_tahsilat"], 900m) && Esit(h["tahsilat_gerceklesme"], 90m) && Esit(h["carpan"], 1m),
                "Taslak hedefte tahsilat %90 ve çarpan 1 olmalı, bulunan: " + h.Metin("tahsilat_gerceklesme") + " / " + h.Metin("carpan"));
            // A second target for the same period and salesperson is refused.
            app.Dogrula(Engellendi(() => app.Kaydet("hedef_prim", new Kayit { ["donem"] = donem, ["plasiyer_id"] = pl })),
                "Aynı dönem için ikinci hedef açılmamalı");
            app.Kaydet("hedef_prim", new Kayit { ["onay_durumu"] = "odendi" }, hid);
            // Once marked odendi, going back to taslak is refused.
            app.Dogrula(Engellendi(() => app.Kaydet("hedef_prim", new Kayit { ["onay_durumu"] = "taslak" }, hid)), "Ödenmiş prim geri alınmamalı");
        });

        // ---- Rota planı ve ziyaret uyumu ----
        d.Test("Rota planı: rota gününde müşteri planlanır, iki haftada bir sıklığı uygulanır, ziyaret son ziyareti yazar ve planlı işaretlenir", app =>
        {
            // Full compliance, expressed as a percentage.
            int tamUyum = 100;
            var pl = Plasiyer(app, "TST-RT");
            var mus = Musteri(app, "Test Rota Marketi", new Kayit { ["plasiyer_id"] = pl, ["enlem"] = 40.21m, ["boylam"] = 29.01m });
            var iki = Musteri(app, "Test Rota Büfesi", new Kayit { ["plasiyer_id"] = pl });
            var bugun = Tr.Bugun();
            // gunler holds today's day code, so the route applies today. The second customer is
            // visited only every two weeks.
            var rid = app.Kaydet("rota", new Kayit { ["ad"] = "Test rotası", ["plasiyer_id"] = pl, ["gunler"] = new[] { SalesRules.DayCode(bugun) }, ["aktif"] = 1 }, null,
                new[] { new Kayit { ["musteri_id"] = mus, ["ziyaret_sikligi"] = "haftalik" }, new Kayit { ["musteri_id"] = iki, ["ziyaret_sikligi"] = "iki_haftada_bir" } });
            // Direct SQL sets that customer's last visit to 5 days ago without going through
            // Kaydet, so no visit rule runs.
            app.Db.Sorgu("UPDATE `rota_kalem` SET `son_ziyaret` = ? WHERE `rota_id` = ? AND `musteri_id` = ?", GunOnce(5), rid, iki); // 5 gün önce ziyaret edildi
            // RotaPlani returns a map keyed by customer id. The weekly customer is due, and the
            // two-weekly one visited 5 days ago is not.
            var plan = SalesRules.RotaPlani(app, pl, bugun);
            app.Dogrula(plan.ContainsKey(mus) && !plan.ContainsKey(iki), "Haftalık müşteri planlanmalı, 5 gün önce ziyaret edilen iki haftalık müşteri planlanmamalı");
            // 0.0001° north and east is about 11 m and 8.5 m from the stored location, so the
            // visit is not supheli. The customer is on today's route, so planli_mi should be 1.
            var z = app.Kaydet("ziyaret", new Kayit
            {
                ["tarih_saat"] = Tr.Simdi(), ["plasiyer_id"] = pl, ["musteri_id"] = mus, ["sonuc"] = "siparis_yok",
                ["enlem"] = 40.2101m, ["boylam"] = 29.0101m
            }, secenek: KaydetSecenek.SessizSecenek);
            var ziyaret = app.Bul("ziyaret", z)!;
            app.Dogrula(ziyaret.Tam("planli_mi") == 1 && ziyaret.Tam("supheli") == 0, "Rotadaki yakın ziyaret planlı ve şüphesiz olmalı");
            // Reads son_ziyaret straight from the route line. It should equal Tr.Bugun's text for
            // today.
            var sonZiyaret = app.Db.DegerMetin("SELECT `son_ziyaret` FROM `rota_kalem` WHERE `rota_id` = ? AND `musteri_id` = ?", rid, mus);
            app.Dogrula(sonZiyaret == bugun, "Rota satırına son ziyaret tarihi yazılmalı, bulunan: " + sonZiyaret);
            // One customer planned and that one visited as planned gives 1/1 = 100.
            var uyum = SalesRules.ZiyaretUyumu(app, pl, bugun);
            app.Dogrula(uyum.Planlanan == 1 && uyum.PlanliEdilen == 1 && uyum.Uyum == tamUyum, "Ziyaret uyumu %100 olmalı");
        });

        // ---- ERP aktarımı: gerçek sipariş/tahsilat üzerinde şablon satırları ----
        d.Test("ERP aktarımı: sipariş ve tahsilat satırları seçilen şablonun sütunlarıyla, ondalıklar virgülle yazılır", app =>
        {
            // Takes at most two delivered orders by ascending id. This scenario creates none, so
            // the check needs a delivered order already in the database, such as the one the
            // shipment scenario produces.
            var sevkEdilenler = app.Listele("siparis", new Kosul { ["durum"] = "teslim_edildi" }, "id ASC", 2);
            var logo = SalesRules.ErpSiparisSatirlari(app, "logo", sevkEdilenler);
            var mikro = SalesRules.ErpSiparisSatirlari(app, "mikro", sevkEdilenler);
            // Row 0 is the header, so Count > 1 means at least one data row. Every row, header
            // included, must have its template's column count of 18 or 15.
            app.Dogrula(logo.Count > 1 && logo.All(s => s.Count == 18) && mikro.All(s => s.Count == 15),
                "Logo şablonu 18, Mikro şablonu 15 sütun olmalı");
            // The header is skipped. Column index 6 holds the quantity, which must contain no dot,
            // so decimals are written with a comma.
            app.Dogrula(logo.Skip(1).All(s => !s[6].Contains('.')), "Miktar ondalık ayracı virgül olmalı");
            var tahsilatlar = app.Listele("tahsilat", new Kosul { ["tur"] = "nakit" }, "id ASC", 1);
            // One cash collection through a third template gives the header plus one row. Index 4
            // of the data row holds the type code, which must be K for cash.
            var satirlar = SalesRules.ErpTahsilatSatirlari(app, "netsis", tahsilatlar);
            app.Dogrula(satirlar.Count == 2 && satirlar[1][4] == "K", "Netsis nakit tahsilat tür kodu «K» olmalı");
        });
    }
}
