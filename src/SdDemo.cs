/*
 * Seeds the application with a complete sample data set for a regional food distributor. It writes
 * settings, users, salespeople, products, price lists, campaigns, customers and routes, then a
 * backdated history of orders, shipments, payments, end-of-day closings, cheque states, returns
 * and targets, and finally activity dated today. Everything runs inside Yukle through local
 * functions that share captured lookups (ProductIds, CustomerIds, CustomerRecords, plasiyerler),
 * so later records can point at ids saved earlier. The order of sections matters: products come
 * before price lists, customers before routes and orders, orders before shipments and payments,
 * and payments before end-of-day closings and cheque updates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Veri;

namespace SahaDefter;
/// <summary>Sunuma hazır görünüm verisi: bölge gıda distribütörü.</summary>
public static class SdDemo
{
    /// <summary>
    /// Invariant culture keeps every number written into dates, times and codes free of the
    /// machine's locale settings.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Zero-pads both parts to two digits, so (9, 5) gives "09:05". Callers append ":00" for
    /// seconds.
    /// </summary>
    internal static string FormatTime(long saat, long dakika) => saat.ToString("00", Inv) + ":" + dakika.ToString("00", Inv);

    /// <summary>4 plasiyer, 22 ürün, 24 müşteri; geçmiş siparişler, sevkiyatlar (biri yolda), tahsilatlar, iadeler, hedefler.</summary>
    public static void Yukle(Uygulama app)
    {
        // Captured once, so every relative date in the run uses the same base day even if the load
        // crosses midnight.
        var bugun = Tr.Bugun();
        // Every relative date below goes through this helper, with n as a signed day count:
        // negative is past, positive is future.
        string DayOffset(int n) => Tr.TarihEkle(bugun, n, "day");
        // Expects saat as "HH:mm" and adds the seconds. For example, n = -2 and "09:05" gives the
        // offset date followed by " 09:05:00".
        string DateTimeAt(int n, string saat) => Tr.TarihEkle(bugun, n, "day") + " " + saat + ":00";

        // ---- Firma ayarları ----
        app.AyarYaz("firma_adi", "Uludağ Gıda Dağıtım Ltd. Şti.");
        // Company identity settings are plain key/value writes through AyarYaz. The tax number and
        // IBAN come from the Demo generators, not literals.
        app.AyarYaz("firma_adres", "Demirtaş OSB Mah. Ali Osman Sönmez Bulvarı No:14 Osmangazi / Bursa");
        app.AyarYaz("firma_telefon", "02245550100");
        app.AyarYaz("firma_eposta", "siparis@uludaggida.example");
        app.AyarYaz("firma_vergi_dairesi", "Ertuğrulgazi");
        app.AyarYaz("firma_vergi_no", Demo.Vkn());
        app.AyarYaz("firma_iban", Demo.Iban());
        app.AyarYaz("belge_alt_notu", "Uludağ Gıda Dağıtım · Bölge distribütörü · Sipariş hattı 0224 555 01 00");
        app.AyarYaz("sektor_gida_kayit_no", "TR-16-K-004512");
        // Çek fotoğrafı zorunluluğu yükleme sonunda yeniden açılır.
        app.AyarYaz("sektor_cek_foto_zorunlu", "0");
        // Only the ids needed later are kept: p1 and p2 link the first two salesperson records to
        // logins, and muh becomes the receiver of every end-of-day closing.
        app.KullaniciOlustur("Kemal Aydın", "satis@demo.local", "Demo1234", "satis_muduru");
        var p1 = app.KullaniciOlustur("Murat Kaya", "plasiyer@demo.local", "Demo1234", "plasiyer");
        var p2 = app.KullaniciOlustur("Emre Şahin", "plasiyer2@demo.local", "Demo1234", "plasiyer");
        app.KullaniciOlustur("Hasan Yıldız", "depo@demo.local", "Demo1234", "depo");
        var muh = app.KullaniciOlustur("Zeynep Koç", "muhasebe@demo.local", "Demo1234", "muhasebe");

        // ---- 4 plasiyer ----
        var plasiyerler = new List<long>();
        // Tuple fields are code, name, linked user id (null for the two without a login), region,
        // vehicle plate, maximum extra discount, maximum term in days and commission rate. Index
        // order here is the plInd used by customers, routes and targets.
        var plPlan = new[]
        {
            ("PL01", "Murat Kaya", p1, "Osmangazi", "16 SD 101", 3m, 45, 1.5m),
            ("PL02", "Emre Şahin", p2, "Nilüfer", "16 SD 102", 2m, 45, 1.5m),
            ("PL03", "Burak Çelik", (long?)null, "Yıldırım", "16 SD 103", 3m, 60, 1.25m),
            ("PL04", "Serkan Polat", (long?)null, "İnegöl", "16 SD 104", 2.5m, 45, 1.5m)
        };
        // The sync time reads plasiyerler.Count before Add, so the four rows get 08:10, 08:11,
        // 08:12 and 08:13 in turn.
        foreach (var (kod, ad, uid, bolge, plaka, iskonto, vade, prim) in plPlan)
            plasiyerler.Add(app.Kaydet("plasiyer", new Kayit
            {
                ["kod"] = kod, ["ad_soyad"] = ad, ["kullanici_id"] = uid, ["telefon"] = Demo.Telefon(),
                ["bolge"] = bolge, ["arac_plaka"] = plaka, ["max_ek_iskonto"] = iskonto, ["max_vade_gun"] = vade,
                ["prim_orani"] = prim, ["konum_rizasi"] = 1, ["aktif"] = 1,
                ["son_senkron"] = DateTimeAt(0, "08:1" + plasiyerler.Count.ToString(Inv))
            }));

        // ---- 22 ürün ----
        var ProductIds = new Dictionary<string, long>(StringComparer.Ordinal);
        // Tuple fields are code, barcode, name, brand, category, unit, units per case, VAT rate,
        // purchase price, list price, stock, minimum stock and shelf order. ZYT1 (30 against a
        // minimum of 48) and BSK3 (0 against 72) start below their minimum stock.
        var urunPlan = new[]
        {
            ("CAY1", "8690000100011", "Çay Rize Tirebolu Siyah 1 kg", "Kardelen", "kuru_gida", "adet", 12, 1, 245m, 289m, 1100, 120, 11),
            ("SEK5", "8690000100028", "Toz Şeker 5 kg", "Bereket", "kuru_gida", "adet", 4, 1, 162m, 189m, 520, 60, 12),
            ("PRN2", "8690000100035", "Baldo Pirinç 2,5 kg", "Anadolu Çiftliği", "kuru_gida", "adet", 6, 1, 118m, 139m, 460, 60, 13),
            ("MKR5", "8690000100042", "Spagetti Makarna 500 g", "Lezzetli", "kuru_gida", "adet", 20, 1, 16.5m, 19.9m, 2400, 300, 14),
            ("MRC1", "8690000100059", "Kırmızı Mercimek 1 kg", "Anadolu Çiftliği", "kuru_gida", "adet", 10, 1, 52m, 61.5m, 900, 100, 15),
            ("BLG1", "8690000100066", "Pilavlık Bulgur 1 kg", "Anadolu Çiftliği", "kuru_gida", "adet", 10, 1, 28m, 34.5m, 800, 100, 16),
            ("AYC5", "8690000100073", "Ayçiçek Yağı 5 lt", "Güneş Sofrası", "yag_salca", "adet", 4, 1, 318m, 365m, 420, 50, 21),
            ("SLC8", "8690000100080", "Domates Salçası 830 g", "Tazemix", "yag_salca", "adet", 12, 1, 58m, 69.9m, 960, 120, 22),
            ("ZYT1", "8690000100097", "Riviera Zeytinyağı 1 lt", "Ege Bahçesi", "yag_salca", "adet", 12, 1, 285m, 329m, 30, 48, 23),
            ("MDS6", "8690000100103", "Maden Suyu 200 ml × 6", "Doğa Pınarı", "icecek", "paket", 4, 1, 21m, 26.5m, 1200, 150, 31),
            ("KLA2", "8690000100110", "Kola 2,5 lt", "Fizz", "icecek", "adet", 6, 20, 38m, 46m, 1500, 180, 32),
            ("VSN1", "8690000100127", "Vişne Nektarı 1 lt", "Bahçem", "icecek", "adet", 12, 10, 31m, 38.5m, 720, 96, 33),
            ("AYR2", "8690000100134", "Ayran 200 ml", "Yayla", "sut_urunleri", "adet", 20, 1, 6.2m, 7.75m, 3000, 400, 41),
            ("GFR3", "8690000100141", "Çikolatalı Gofret 36 g", "Tatlıdiyar", "atistirmalik", "adet", 24, 10, 7.4m, 9.5m, 4800, 480, 51),
            ("BSK3", "8690000100158", "Sade Bisküvi 300 g", "Tatlıdiyar", "atistirmalik", "adet", 18, 10, 18m, 22.9m, 0, 72, 52),
            ("FND1", "8690000100165", "Kavrulmuş Fındık 150 g", "Kardelen", "atistirmalik", "adet", 12, 1, 64m, 79m, 600, 60, 53),
            ("DTJ6", "8690000100172", "Toz Deterjan 6 kg", "Parlak", "temizlik", "adet", 3, 20, 268m, 319m, 360, 45, 61),
            ("BLS1", "8690000100189", "Bulaşık Deterjanı 1,5 lt", "Parlak", "temizlik", "adet", 12, 20, 58m, 69.9m, 840, 96, 62),
            ("CMS4", "8690000100196", "Çamaşır Suyu 4 lt", "Parlak", "temizlik", "adet", 4, 20, 54m, 66m, 480, 60, 63),
            ("TVK3", "8690000100202", "Tuvalet Kâğıdı 32'li", "Yumuşacık", "kagit", "paket", 1, 20, 205m, 249m, 260, 40, 71),
            ("HVL1", "8690000100219", "Kâğıt Havlu 12'li", "Yumuşacık", "kagit", "paket", 2, 20, 142m, 175m, 300, 40, 72),
            ("SMP5", "8690000100226", "Şampuan 500 ml", "Saç Bakım", "kisisel_bakim", "adet", 12, 20, 72m, 89m, 480, 48, 81)
        };
        // ProductIds maps code to saved id for every later lookup. A repeated code would overwrite
        // the earlier id.
        foreach (var (sk, bar, tr, marka, kat, bir, koli, kdv, al, list, stok, min, sira) in urunPlan)
            ProductIds[sk] = app.Kaydet("urun", new Kayit
            {
                ["kod"] = sk, ["barkod"] = bar, ["ad"] = tr, ["marka"] = marka, ["kategori"] = kat, ["birim"] = bir,
                ["koli_ici"] = koli, ["kdv_orani"] = kdv, ["alis_fiyati"] = al, ["liste_fiyati"] = list,
                ["min_kar_orani"] = 5, ["stok_miktari"] = stok, ["min_stok"] = min, ["raf_sirasi"] = sira,
                ["b2b_goster"] = 1, ["aktif"] = 1
            });
        // Re-reads the saved products so each entry carries its Id and stored list price.
        // ToDictionary throws if two products share a kod.
        var urunBilgi = app.Listele("urun").ToDictionary(r => r.Metin("kod"), StringComparer.Ordinal);

        // ---- Fiyat listeleri: tümü geçerli (bugüne kapsıyor) ----
        string yil = Saat.Simdi.Year.ToString(Inv);
        // The base list spans the whole calendar year of the current clock time and prices every
        // product at its list price, with no discounts.
        app.Kaydet("fiyat_listesi", new Kayit
        {
            ["ad"] = "Genel liste " + yil, ["kanal"] = "tumu", ["baslangic"] = yil + "-01-01", ["bitis"] = yil + "-12-31",
            ["aktif"] = 1, ["aciklama"] = "Tüm kanallar için taban liste."
        }, kalemler: urunBilgi.Values.Select(r => new Kayit
        {
            ["urun_id"] = r.Id, ["birim_fiyat"] = r["liste_fiyati"]
        }).ToList());
        // Builds one line per code at the product's list price with two stacked discount
        // percentages. An unknown code throws from urunBilgi.
        List<Kayit> BuildPriceLines(string[] kodlar, decimal i1, decimal i2 = 0) => kodlar.Select(k => new Kayit
        {
            ["urun_id"] = urunBilgi[k].Id, ["birim_fiyat"] = urunBilgi[k]["liste_fiyati"], ["iskonto1"] = i1, ["iskonto2"] = i2
        }).ToList();
        // Must hold exactly the product codes above; lists built from it cover all 22 products.
        var tumKodlar = new[] { "CAY1", "SEK5", "PRN2", "MKR5", "MRC1", "BLG1", "AYC5", "SLC8", "ZYT1", "MDS6", "KLA2", "VSN1", "AYR2", "GFR3", "BSK3", "FND1", "DTJ6", "BLS1", "CMS4", "TVK3", "HVL1", "SMP5" };
        // The grocery-channel list covers 12 products at 3% off. Its window runs from 120 days ago
        // to 150 days ahead, so it is current today.
        app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "Bakkal kanalı", ["kanal"] = "bakkal",
            ["baslangic"] = DayOffset(-120), ["bitis"] = DayOffset(150), ["aktif"] = 1 },
            kalemler: BuildPriceLines(new[] { "CAY1", "SEK5", "PRN2", "MKR5", "MRC1", "AYC5", "SLC8", "KLA2", "GFR3", "BSK3", "BLS1", "CMS4" }, 3));
        // Market list: every product at 5% then 2%.
        var marketKalemler = BuildPriceLines(tumKodlar, 5, 2);
        // A second CAY1 line adds a tier price of 279 from quantity 120. With 12 units per case,
        // that is 10 cases, matching the description text.
        marketKalemler.Add(new Kayit
        {
            ["urun_id"] = urunBilgi["CAY1"].Id, ["birim_fiyat"] = 279, ["iskonto1"] = 5, ["iskonto2"] = 2,
            ["min_miktar"] = 120
        });
        app.Kaydet("fiyat_listesi", new Kayit
        {
            ["ad"] = "Market kanalı", ["kanal"] = "market", ["baslangic"] = DayOffset(-120), ["bitis"] = DayOffset(150),
            ["aktif"] = 1, ["aciklama"] = "Çayda 10 koli ve üzeri kademeli fiyat."
        }, kalemler: marketKalemler);
        // The chain-market contract ends 5 days from today, so it shows as close to expiry while
        // still valid.
        app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "Zincir market sözleşmesi", ["kanal"] = "zincir_market",
            ["baslangic"] = DayOffset(-200), ["bitis"] = DayOffset(5), ["aktif"] = 1,
            ["aciklama"] = "Yıllık sözleşme; yenileme görüşmesi yapılacak."
        }, kalemler: BuildPriceLines(tumKodlar, 8, 3));
        // Its id is kept because each HoReCa customer is bound to this list directly in the
        // customer loop.
        long horecaListeId = app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "HoReCa listesi", ["kanal"] = "horeca",
            ["baslangic"] = DayOffset(-90), ["bitis"] = DayOffset(270), ["aktif"] = 1
        }, kalemler: BuildPriceLines(new[] { "AYC5", "SLC8", "PRN2", "CAY1", "SEK5", "MKR5", "BLG1", "MRC1", "DTJ6", "BLS1", "HVL1" }, 4));

        // ---- Kampanyalar: tüm tür aileleri (b2b_gecerli dahil) ----
        app.Kaydet("kampanya", new Kayit { ["ad"] = "Çayda 10 koli alana 1 koli bedava", ["tur"] = "koli_bedava",
            ["urun_id"] = ProductIds["CAY1"], ["miktar_birimi"] = "koli", ["kosul_miktar"] = 10, ["bedava_miktar"] = 1,
            ["baslangic"] = DayOffset(-80), ["bitis"] = DayOffset(25), ["b2b_gecerli"] = 1, ["aktif"] = 1
        });
        // Category-wide campaign: every product in the cleaning category qualifies from 2 cases at
        // 5%. It ends 2 days from today.
        app.Kaydet("kampanya", new Kayit { ["ad"] = "Temizlikte 2 koli üzeri %5", ["tur"] = "yuzde_iskonto",
            ["kategori"] = "temizlik", ["miktar_birimi"] = "koli", ["kosul_miktar"] = 2, ["iskonto_yuzde"] = 5,
            ["baslangic"] = DayOffset(-60), ["bitis"] = DayOffset(2), ["b2b_gecerli"] = 1, ["aktif"] = 1
        });
        // Threshold campaign limited to two channels through the kanallar array, giving 2% on
        // orders of 7500 or more.
        app.Kaydet("kampanya", new Kayit { ["ad"] = "7.500 ₺ üzeri siparişe %2", ["tur"] = "tutar_esigi_iskonto",
            ["kanallar"] = new[] { "bakkal", "market" }, ["iskonto_yuzde"] = 2, ["min_siparis_tutari"] = 7500,
            ["baslangic"] = DayOffset(-80), ["bitis"] = DayOffset(40), ["b2b_gecerli"] = 1, ["aktif"] = 1
        });
        // The only campaign with b2b_gecerli = 0; it also restricts itself to the grocery channel.
        app.Kaydet("kampanya", new Kayit { ["ad"] = "Gofrette 5 koli alana 1 koli (bakkal)", ["tur"] = "koli_bedava",
            ["urun_id"] = ProductIds["GFR3"], ["kanallar"] = new[] { "bakkal" }, ["miktar_birimi"] = "koli",
            ["kosul_miktar"] = 5, ["bedava_miktar"] = 1, ["baslangic"] = DayOffset(-30), ["bitis"] = DayOffset(10),
            ["b2b_gecerli"] = 0, ["aktif"] = 1
        });
        // Still flagged active, but its window ended 15 days ago, so it exercises date-based
        // expiry rather than the active flag.
        app.Kaydet("kampanya", new Kayit { ["ad"] = "Yaz kampanyası: kolada %4", ["tur"] = "yuzde_iskonto",
            ["urun_id"] = ProductIds["KLA2"], ["miktar_birimi"] = "koli", ["iskonto_yuzde"] = 4,
            ["baslangic"] = DayOffset(-150), ["bitis"] = DayOffset(-15), ["b2b_gecerli"] = 1, ["aktif"] = 1
        });

        // ---- 24 müşteri ----
        var koor = new Dictionary<string, (decimal la, decimal lo)>(StringComparer.Ordinal)
        {
            // Base coordinate per district. Each customer's stored position is this point plus a
            // small random offset, and a district missing here throws in the loop.
            ["Osmangazi"] = (40.1950m, 29.0600m), ["Nilüfer"] = (40.2150m, 28.9850m), ["Yıldırım"] = (40.1900m, 29.0950m),
            ["Gürsu"] = (40.2200m, 29.1900m), ["İnegöl"] = (40.0780m, 29.5100m), ["Kestel"] = (40.1980m, 29.2150m)
        };
        // Street and neighbourhood pools are combined at random with a door number to form each
        // address.
        string[] sokak = { "Atatürk Cad.", "Cumhuriyet Cad.", "Fevzi Çakmak Cad.", "Gazi Bulvarı", "İstiklal Sk.", "Çamlık Sk.", "Zafer Sk.", "Barış Cad." };
        string[] mahalle = { "Hürriyet Mah.", "Kültür Mah.", "Fatih Mah.", "Yeni Mah.", "Esentepe Mah.", "Bahçelievler Mah." };
        // Keyed by trade title, so titles in the plan must be unique; later sections look
        // customers up only by title.
        var CustomerIds = new Dictionary<string, long>(StringComparer.Ordinal);
        // Tuple fields are title, contact, channel, salesperson index, district, risk limit, term
        // days, general discount, payment method, corporate flag, B2B flag and status. One
        // customer is blocked, one is passive and one pays cash; all three fall out of the
        // credit-customer history below.
        var musteriPlan = new[]
        {
            ("Yılmaz Bakkaliyesi", "Ahmet Yılmaz", "bakkal", 0, "Osmangazi", 20000, 21, 0, "vadeli", false, false, "aktif"),
            ("Kardeşler Market", "Hüseyin Kardeş", "market", 0, "Osmangazi", 60000, 30, 1, "vadeli", true, true, "aktif"),
            ("Hilal Bakkal", "Mustafa Demir", "bakkal", 0, "Osmangazi", 15000, 15, 0, "vadeli", false, false, "aktif"),
            ("Çınar Büfe", "Ali Çınar", "bakkal", 0, "Osmangazi", 0, 0, 0, "pesin", false, false, "aktif"),
            ("Öz Ege Şarküteri", "Fatma Özdemir", "sarkuteri_kuruyemis", 0, "Osmangazi", 35000, 30, 0, "vadeli", true, false, "aktif"),
            ("Yıldız Tekel Büfe", "Osman Yıldız", "bakkal", 0, "Osmangazi", 18000, 15, 0, "vadeli", false, false, "aktif"),
            ("Ata Bakkal", "Ramazan Ata", "bakkal", 0, "Osmangazi", 12000, 15, 0, "vadeli", false, false, "bloke"),
            ("Mavi Kafe & Restoran", "Elif Mavi", "horeca", 0, "Osmangazi", 30000, 30, 0, "vadeli", true, false, "aktif"),
            ("Kardelen Market Zinciri", "Serkan Aksoy", "zincir_market", 1, "Nilüfer", 250000, 60, 0, "cek", true, false, "aktif"),
            ("Bereket Market", "Gül Bereket", "market", 1, "Nilüfer", 45000, 30, 1, "vadeli", true, true, "aktif"),
            ("Şifa Eczanesi", "Ecz. Derya Kurt", "eczane_kozmetik", 1, "Nilüfer", 20000, 30, 0, "vadeli", true, false, "aktif"),
            ("Saray Otel Mutfağı", "Cem Saray", "horeca", 1, "Nilüfer", 40000, 45, 2, "vadeli", true, false, "aktif"),
            ("Esen Bakkal", "İbrahim Esen", "bakkal", 1, "Nilüfer", 15000, 21, 0, "vadeli", false, true, "aktif"),
            ("Kampüs Kantin", "Burak Tekin", "diger", 1, "Nilüfer", 10000, 15, 0, "kredi_karti", false, false, "aktif"),
            ("Ekin Market", "Halil Ekin", "market", 1, "Nilüfer", 50000, 30, 1, "vadeli", true, false, "aktif"),
            ("Akdeniz Market", "Süleyman Arslan", "market", 2, "Yıldırım", 55000, 30, 1, "vadeli", true, false, "aktif"),
            ("Pınar Bakkal", "Hatice Pınar", "bakkal", 2, "Yıldırım", 16000, 21, 0, "vadeli", false, false, "aktif"),
            ("Doğan Kuruyemiş", "Kemal Doğan", "sarkuteri_kuruyemis", 2, "Gürsu", 25000, 30, 0, "vadeli", true, false, "aktif"),
            ("Lezzet Lokantası", "Yusuf Çetin", "horeca", 2, "Yıldırım", 20000, 30, 0, "vadeli", true, false, "aktif"),
            ("Kuzey Market", "Ömer Kuzey", "market", 2, "Gürsu", 30000, 30, 0, "vadeli", true, false, "aktif"),
            ("Birlik Gıda", "Murat Birlik", "market", 3, "İnegöl", 45000, 30, 1, "vadeli", true, false, "aktif"),
            ("Uğur Şarküteri", "Merve Uğur", "sarkuteri_kuruyemis", 3, "İnegöl", 22000, 21, 0, "vadeli", false, false, "aktif"),
            ("Umut Market", "Ebru Umut", "market", 3, "İnegöl", 35000, 30, 0, "vadeli", true, false, "aktif"),
            ("Eski Çarşı Bakkal", "Nur Kara", "bakkal", 3, "Kestel", 8000, 15, 0, "vadeli", false, false, "pasif")
        };
        // The loop index i drives the consent flags, so reordering the plan changes which
        // customers lack consent.
        for (var i = 0; i < musteriPlan.Length; i++)
        {
            // plInd indexes plasiyerler and must stay within 0 to 3.
            var (unvan, yetkili, kanal, plInd, ilce, limit, vade, iskonto, odeme, kurumsal, izin, durum) = musteriPlan[i];
            var (la, lo) = koor[ilce];
            // Corporate customers get an e-mail, a tax office and a VKN, and others get a TCKN;
            // two titled customers get no tax id, and one gets no coordinates. KVKK consent is 0
            // where i % 5 == 4 (i = 4, 9, 14, 19), and WhatsApp permission is 0 where i % 3 == 0
            // (i = 0, 3, 6, …, 21).
            var kayit = new Kayit
                {
                    ["unvan"] = unvan, ["yetkili"] = yetkili, ["telefon"] = Demo.Telefon(),
                    ["eposta"] = kurumsal ? Demo.Eposta(unvan) : null,
                    ["kanal"] = kanal, ["plasiyer_id"] = plasiyerler[plInd],
                    ["durum"] = durum,
                    ["vkn_tckn"] = unvan == "Hilal Bakkal" || unvan == "Kampüs Kantin" ? null : kurumsal ? Demo.Vkn() : Demo.Tckn(),
                    ["vergi_dairesi"] = kurumsal ? Demo.Sec(new[] { "Ertuğrulgazi", "Nilüfer", "Yıldırım", "Osmangazi", "İnegöl" }) : null,
                    ["il"] = "Bursa", ["ilce"] = ilce, ["adres"] = Demo.Sec(mahalle) + " " + Demo.Sec(sokak) + " No:" + Demo.Sayi(1, 140).ToString(Inv),
                    ["enlem"] = unvan == "Esen Bakkal" ? null : SalesRules.RoundMoney(la + Demo.Ondalik(-0.012m, 0.012m, 6), 6),
                    ["boylam"] = unvan == "Esen Bakkal" ? null : SalesRules.RoundMoney(lo + Demo.Ondalik(-0.014m, 0.014m, 6), 6),
                    ["fiyat_listesi_id"] = kanal == "horeca" ? horecaListeId : null,
                    ["genel_iskonto"] = iskonto, ["odeme_sekli"] = odeme, ["vade_gun"] = vade, ["risk_limiti"] = limit,
                    ["kvkk_onay"] = i % 5 == 4 ? 0 : 1,
                    ["whatsapp_izin"] = i % 3 == 0 ? 0 : 1,
                    ["b2b_aktif"] = izin ? 1 : 0
                };
            // Ruhsat bilgisi (satış/işyeri): Yıldız Tekel geçerli, Pınar'ınki dolmuş.
            if (unvan == "Yıldız Tekel Büfe")
            {
                // This license expires 18 days from today, so it is valid but near its end.
                kayit["ruhsat_belge_no"] = "Satış belgesi 16-TB-4471";
                kayit["ruhsat_bitis"] = DayOffset(18);
            }
            else if (unvan == "Pınar Bakkal")
            {
                // This license expired 5 days ago, giving one customer an expired permit.
                kayit["ruhsat_belge_no"] = "İşyeri ruhsatı 2019/883";
                kayit["ruhsat_bitis"] = DayOffset(-5);
            }
            // Saved with the SessizSecenek option; the returned id is what every later section
            // uses.
            CustomerIds[unvan] = app.Kaydet("musteri", kayit, secenek: KaydetSecenek.SessizSecenek);
        }
        // Re-read because the plan never sets kod: the code that CustomerCode needs exists only on
        // the stored rows.
        var CustomerRecords = app.Listele("musteri").ToDictionary(r => r.Id);
        // ERP dates use day.month.year, unlike the other dates here, because they are embedded in
        // the import text.
        string ErpTarihi(int gun) => Saat.Bugun.AddDays(gun).ToString("dd.MM.yyyy", Inv);

        // ---- Kardelen Market Zinciri'ne özel fiyat listesi ----
        app.Kaydet("fiyat_listesi", new Kayit { ["ad"] = "Kardelen Market özel fiyat", ["kanal"] = "tumu",
            ["musteri_id"] = CustomerIds["Kardelen Market Zinciri"], ["baslangic"] = DayOffset(-60), ["bitis"] = DayOffset(300), ["aktif"] = 1,
            ["aciklama"] = "Hacim anlaşması."
        }, kalemler: new[]
        {
            new Kayit { ["urun_id"] = ProductIds["CAY1"], ["birim_fiyat"] = 268, ["iskonto1"] = 2 },
            new Kayit { ["urun_id"] = ProductIds["SEK5"], ["birim_fiyat"] = 176, ["iskonto1"] = 2 },
            new Kayit { ["urun_id"] = ProductIds["AYC5"], ["birim_fiyat"] = 342, ["iskonto1"] = 2 },
            new Kayit { ["urun_id"] = ProductIds["DTJ6"], ["birim_fiyat"] = 296, ["iskonto1"] = 3 }
        });

        // ---- ERP cari bakiyeleri ----
        string CustomerCode(string ad) => CustomerRecords[CustomerIds[ad]].Metin("kod");
        // Semicolon-separated ERP text with a header row and comma decimals. Each row gives
        // customer code, balance, overdue amount and oldest due date; for example, 8400,00 of
        // 8400,00 overdue with the oldest due date 80 days ago. CustomerRecords is refreshed right
        // after, so it holds the rows as stored after this import.
        SalesRules.ErpBakiyeIce(app,
            "CARI_KODU;BAKIYE;VADESI_GECMIS;EN_ESKI_VADE\n" +
            CustomerCode("Hilal Bakkal") + ";8400,00;8400,00;" + ErpTarihi(-80) + "\n" +
            CustomerCode("Akdeniz Market") + ";12750,50;0;" + ErpTarihi(6) + "\n" +
            CustomerCode("Saray Otel Mutfağı") + ";9300,00;4100,00;" + ErpTarihi(-40) + "\n" +
            CustomerCode("Ata Bakkal") + ";10900,00;10900,00;" + ErpTarihi(-95));

        // ---- Müşteri rotaları ----
        foreach (var r in app.Listele("musteri"))
            CustomerRecords[r.Id] = r;
        // Turns a day offset into the day code SalesRules.DayCode returns for that date. Offsets 0
        // to 5 span six consecutive days.
        string WeekdayCode(int n) => SalesRules.DayCode(DayOffset(n));
        // Each route names a salesperson index, visit days relative to today and its customers by
        // title, so today's routes include the offset-0 days.
        var rotaPlan = new (int plInd, string ad, string[] gunler, string[] kisiler)[]
        {
            (0, "Osmangazi A", new[] { WeekdayCode(0), WeekdayCode(3) }, new[] { "Yılmaz Bakkaliyesi", "Kardeşler Market", "Hilal Bakkal", "Çınar Büfe", "Öz Ege Şarküteri" }),
            (0, "Osmangazi B", new[] { WeekdayCode(1), WeekdayCode(4) }, new[] { "Yıldız Tekel Büfe", "Ata Bakkal", "Mavi Kafe & Restoran" }),
            (1, "Nilüfer A", new[] { WeekdayCode(0), WeekdayCode(2), WeekdayCode(4) }, new[] { "Kardelen Market Zinciri", "Bereket Market", "Esen Bakkal", "Ekin Market" }),
            (1, "Nilüfer B", new[] { WeekdayCode(1), WeekdayCode(5) }, new[] { "Şifa Eczanesi", "Saray Otel Mutfağı", "Kampüs Kantin" }),
            (2, "Yıldırım – Gürsu", new[] { WeekdayCode(0), WeekdayCode(3) }, new[] { "Akdeniz Market", "Pınar Bakkal", "Lezzet Lokantası", "Kuzey Market", "Doğan Kuruyemiş" }),
            (3, "İnegöl", new[] { WeekdayCode(1), WeekdayCode(4) }, new[] { "Birlik Gıda", "Uğur Şarküteri", "Umut Market" })
        };
        // Distinct drops repeated day codes. The region is the first word of the route name, so
        // "Osmangazi A" gives "Osmangazi". One customer is visited every two weeks and the rest
        // weekly.
        foreach (var (plInd, ad, gunler, kisiler) in rotaPlan)
            app.Kaydet("rota", new Kayit
            {
                ["ad"] = ad, ["plasiyer_id"] = plasiyerler[plInd], ["gunler"] = gunler.Distinct().ToArray(),
                ["bolge"] = ad.Split(' ')[0], ["aktif"] = 1
            }, kalemler: kisiler.Select(kisi => new Kayit
            {
                ["musteri_id"] = CustomerIds[kisi], ["ziyaret_sikligi"] = kisi == "Kampüs Kantin" ? "iki_haftada_bir" : "haftalik"
            }).ToList());

        // ---- Sepetler (kanal ağırlığına göre ürün seç) ----
        var sepetler = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["bakkal"] = new[] { "CAY1", "SEK5", "MKR5", "SLC8", "AYC5", "GFR3", "KLA2", "BLS1", "MRC1" },
            ["market"] = new[] { "CAY1", "SEK5", "PRN2", "MKR5", "MRC1", "BLG1", "AYC5", "SLC8", "MDS6", "KLA2", "VSN1", "AYR2", "GFR3", "FND1", "DTJ6", "BLS1", "CMS4", "TVK3", "HVL1" },
            ["zincir_market"] = new[] { "CAY1", "SEK5", "PRN2", "AYC5", "SLC8", "ZYT1", "DTJ6", "TVK3", "HVL1", "KLA2", "AYR2" },
            ["horeca"] = new[] { "AYC5", "SLC8", "PRN2", "CAY1", "SEK5", "MKR5", "BLG1", "DTJ6", "HVL1" },
            ["sarkuteri_kuruyemis"] = new[] { "FND1", "ZYT1", "CAY1", "GFR3", "BSK3", "AYR2", "VSN1" },
            ["eczane_kozmetik"] = new[] { "SMP5", "HVL1", "TVK3" },
            ["diger"] = new[] { "GFR3", "KLA2", "AYR2", "MDS6", "BSK3" }
        };
        // The driver and bank pools are drawn from at random in shipments and cheque payments.
        var soforler = new[] { "Ramazan Kılıç", "Ali Rıza Ateş", "İsmail Koç" };
        var bankalar = new[] { "Ziraat Bankası", "Halkbank", "Vakıfbank", "İş Bankası", "Garanti BBVA", "Akbank", "Yapı Kredi" };
        // Picks up to adetUrun distinct products from the customer's channel basket, falling back
        // to the grocery basket for an unlisted channel.
        List<Kayit> BuildOrderLines(long mid, long adetUrun = 4)
        {
            // The channel is read from CustomerRecords, so this must run after the customers are
            // loaded and refreshed.
            var kanal = CustomerRecords[mid].Metin("kanal");
            var havuz = sepetler.TryGetValue(kanal, out var s) ? s : sepetler["bakkal"];
            // Kalem başına farklı ürün.
            var secim = new List<string>();
            // The draw count is capped at twice adetUrun, so duplicates can leave fewer lines. The
            // cosmetics basket holds only 3 codes, so asking for 4 returns at most 3.
            for (var k = 0; k < adetUrun * 2 && secim.Count < adetUrun; k++)
            {
                // Demo.Sec picks one code from the pool.
                var kd = Demo.Sec(havuz);
                if (!secim.Contains(kd)) secim.Add(kd);
            }
            // Case counts go up to 12 for chain markets and 4 otherwise. About a quarter of lines
            // also get loose units, the rest 0.
            return secim.Select(kd => new Kayit
            {
                ["urun_id"] = ProductIds[kd], ["koli"] = Demo.Sayi(1, kanal == "zincir_market" ? 12 : 4), ["adet"] = Demo.Olasilik(25) ? Demo.Sayi(1, 5) : 0L
            }).ToList();
        }

        // Builds an order header: the salesperson is taken from the customer, the source defaults
        // to field, the delivery date is the day after the order's date part, and the status
        // starts as approved. Fields in ek are merged on top, so ek can override kaynak.
        long CreateOrder(long mid, string zaman, List<Kayit> kalemler, Kayit ek = null)
        {
            var siparis = new Kayit
            {
                ["tarih_saat"] = zaman, ["musteri_id"] = mid, ["plasiyer_id"] = CustomerRecords[mid]["plasiyer_id"],
                ["kaynak"] = "saha", ["teslim_tarihi"] = Tr.TarihEkle(SalesRules.DatePart(zaman), 1, "day"), ["durum"] = "onaylandi"
            };
            if (ek != null)
                siparis.Birlestir(ek);
            // Lines are saved together with the header, and the new order id is returned for
            // visits, approvals and shipments.
            return app.Kaydet("siparis", siparis, kalemler: kalemler, secenek: KaydetSecenek.SessizSecenek);
        }
        // Siparişin bekleyen onay talepleri onaylanır.
        void ApproveOrderRequests(long sid, string @not = "Müşteri ödeme planı teyit edildi.")
        {
            // Finds this order's pending approval requests and saves each as approved with the
            // given note. Callers in this file pass an empty note, replacing the default text.
            foreach (var t in app.Listele("onay_talebi",
                         new Kosul { ["siparis_id"] = sid, ["durum"] = "bekliyor" }))
                app.Kaydet("onay_talebi", new Kayit { ["durum"] = "onaylandi", ["karar_notu"] = @not },
                    t.Id);
        }
        // Records a visit near the customer. Normally the position is within ±0.0009 degrees; with
        // uzak it is shifted 0.004–0.006 north and 0.003–0.005 east. Customers without coordinates
        // get a point around a fixed fallback position.
        void RecordVisit(long mid, string zaman, string sonuc, bool uzak = false)
        {
            var mu = CustomerRecords[mid];
            var la = mu["enlem"] != null ? mu.Ondalik("enlem") + (uzak ? Demo.Ondalik(0.004m, 0.006m, 6) : Demo.Ondalik(-0.0009m, 0.0009m, 6)) : 40.2010m + Demo.Ondalik(-0.002m, 0.002m, 6);
            var lo = mu["boylam"] != null ? mu.Ondalik("boylam") + (uzak ? Demo.Ondalik(0.003m, 0.005m, 6) : Demo.Ondalik(-0.0009m, 0.0009m, 6)) : 28.9950m + Demo.Ondalik(-0.002m, 0.002m, 6);
            app.Kaydet("ziyaret", new Kayit
            {
                ["tarih_saat"] = zaman, ["plasiyer_id"] = mu["plasiyer_id"], ["musteri_id"] = mid, ["sonuc"] = sonuc,
                ["enlem"] = SalesRules.RoundMoney(la, 6), ["boylam"] = SalesRules.RoundMoney(lo, 6),
                ["konum_dogrulugu_m"] = Demo.Sayi(6, 35)
            }, secenek: KaydetSecenek.SessizSecenek);
        }
        // Keeps only orders still in approved status and returns null when none remain. The new
        // shipment has one pending line per order and starts as planned.
        long? CreateShipment(IEnumerable<long> sids, string tarih, string sonDurum = "tamamlandi")
        {
            var dizi = sids.Where(s => app.Bul("siparis", s)?.Metin("durum") == "onaylandi").ToList();
            if (dizi.Count == 0) return null;
            var sevkiyatId = app.Kaydet("sevkiyat", new Kayit
            {
                ["tarih"] = tarih, ["arac_plaka"] = Demo.Sec(new[] { "16 ADS 214", "16 KR 377", "16 BV 905" }),
                ["sofor_adi"] = Demo.Sec(soforler), ["sofor_tckn"] = Demo.Tckn(), ["durum"] = "planlandi"
            }, kalemler: dizi.Select(s => new Kayit { ["siparis_id"] = s, ["teslim_durumu"] = "bekliyor" }).ToList());
            // Steps the status one save at a time until sonDurum. For "yolda" that saves
            // collecting, loaded, then on the way; a value not in the list walks all four steps.
            foreach (var durum in new[] { "toplaniyor", "yuklendi", "yolda", "tamamlandi" })
            {
                app.Kaydet("sevkiyat", new Kayit { ["durum"] = durum }, sevkiyatId);
                if (durum == sonDurum) break;
            }
            // Only completed shipments stamp a delivery time, between 10:xx and 17:xx, on each
            // order. The write goes through Db.Guncelle directly instead of Kaydet.
            if (sonDurum == "tamamlandi")
                foreach (var s in dizi)
                    app.Db.Guncelle("siparis", new Kayit { ["teslim_zamani"] = tarih + " " + FormatTime(Demo.Sayi(10, 17), Demo.Sayi(0, 59)) + ":00" }, s);
            return sevkiyatId;
        }
        // Records a payment held by the salesperson with a random receipt number, rounding the
        // amount to 2 decimals.
        void RecordPayment(long mid, string zaman, string tur, decimal tutar)
        {
            var k = new Kayit { ["tarih_saat"] = zaman, ["musteri_id"] = mid, ["plasiyer_id"] = CustomerRecords[mid]["plasiyer_id"], ["tur"] = tur, ["tutar"] = SalesRules.RoundMoney(tutar, 2), ["teslim_durumu"] = "plasiyerde", ["makbuz_no"] = Demo.Sayi(10200, 19900).ToString(Inv) };
            // Cheques get serial prefix Ç, a bank, a branch and a QR reference; notes get prefix S
            // with those three fields null. Both name the customer as drawer and fall due 25–75
            // days after the payment date.
            if (tur == "cek" || tur == "senet")
            {
                k["evrak_seri_no"] = (tur == "cek" ? "Ç" : "S") + Demo.Sayi(1000000, 9999999).ToString(Inv);
                k["evrak_banka"] = tur == "cek" ? Demo.Sec(bankalar) : null;
                k["evrak_sube"] = tur == "cek" ? Demo.Sec(new[] { "Heykel", "FSM Bulvarı", "Görükle", "Kent Meydanı", "Setbaşı" }) : null;
                k["evrak_kesideci"] = CustomerRecords[mid].Metin("unvan");
                k["evrak_vade"] = Tr.TarihEkle(SalesRules.DatePart(zaman), (int)Demo.Sayi(25, 75), "day");
                k["evrak_karekod"] = tur == "cek" ? "KRK" + Demo.Sayi(100000000, 999999999).ToString(Inv) : null;
            }
            else if (tur == "kredi_karti" || tur == "havale_eft") k["banka_ref"] = (tur == "kredi_karti" ? "POS-" : "EFT-") + Demo.Sayi(100000, 999999).ToString(Inv);
            app.Kaydet("tahsilat", k, secenek: KaydetSecenek.SessizSecenek);
        }
        // Active customers not paying cash. This excludes the blocked, the passive and the
        // cash-only customer, leaving 21 of 24.
        bool IsCreditCustomer(long id) => CustomerRecords[id].Metin("durum") == "aktif" && CustomerRecords[id].Metin("odeme_sekli") != "pesin";

        // ---- Geçmiş siparişler: 10 hafta, haftada 3-4 sipariş ve tamamlanan sevkiyat ----
        var aktifMust = CustomerRecords.Keys.Where(IsCreditCustomer).ToList();
        // Ten weekly dates, seven days apart, from 73 to 10 days ago.
        var haftaOfset = new[] { -73, -66, -59, -52, -45, -38, -31, -24, -17, -10 };
        // Each entry holds the order id and its delivery offset, which is one day after the order.
        var siparisler = new List<(long id, int ofset)>();
        for (var h = 0; h < haftaOfset.Length; h++)
        {
            var ofset = haftaOfset[h];
            var haftaninSiparisleri = new List<long>();
            // Weeks 0, 3, 6 and 9 get 4 orders and the rest 3, so 4×4 + 6×3 = 34 history orders.
            var n = h % 3 == 0 ? 4 : 3;
            for (var i = 0; i < n; i++)
            {
                // A spread index over the credit customers. With 21 of them, h = 1 and i = 2 gives
                // (3 + 10) % 21 = 13.
                var mid = aktifMust[(h * 3 + i * 5) % aktifMust.Count];
                var zaman = DateTimeAt(ofset, FormatTime(Demo.Sayi(9, 15), Demo.Sayi(0, 59)));
                var kalemler = BuildOrderLines(mid, Demo.Sayi(3, 6));
                var ek = Demo.Olasilik(20) ? new Kayit { ["kaynak"] = Demo.Sec(new[] { "telefon", "ofis" }) } : null;
                var siparisId = CreateOrder(mid, zaman, kalemler, ek);
                // Exactly one history visit, in week 4 on order 1, is logged away from the
                // customer's location.
                RecordVisit(mid, zaman, "siparis_alindi", h == 4 && i == 1);
                ApproveOrderRequests(siparisId, "");
                haftaninSiparisleri.Add(siparisId);
            }
            // About 60% of weeks add one afternoon visit without an order.
            if (Demo.Olasilik(60))
            {
                var ziyaretEdilen = Demo.Sec(aktifMust);
                // Minutes are drawn from 10 upward, so plain concatenation still yields two
                // digits.
                var zaman = DateTimeAt(ofset, "16:" + Demo.Sayi(10, 50).ToString(Inv));
                RecordVisit(ziyaretEdilen, zaman, Demo.Sec(new[] { "siparis_yok", "isyeri_kapali", "yetkili_yok" }));
            }
            var teslim = DayOffset(ofset + 1);
            // All of the week's approved orders go on one shipment the next day, walked to
            // completion.
            CreateShipment(haftaninSiparisleri, teslim);
            foreach (var s in haftaninSiparisleri)
                siparisler.Add((s, ofset + 1));
        }

        // ---- Tahsilatlar: tahsilat günleri gün sonu için plasiyer bazında toplanır ----
        var gunSonlari = new OrderedDictionary<string, (long plasiyer, string tarih)>(StringComparer.Ordinal);
        // Every seventh order (i = 6, 13, 20, 27) stays unpaid, so 30 of the 34 get a payment.
        for (var i = 0; i < siparisler.Count; i++)
        {
            var (sid, ofset) = siparisler[i];
            var sip = app.Bul("siparis", sid);
            // The payment falls 10–35 days after delivery but never later than yesterday. Offset
            // -9 plus 35 clamps to -1; offset -72 plus 10 gives -62.
            var tahsilOfset = (int)Math.Min(-1L, ofset + Demo.Sayi(10, 35));
            if (i % 7 != 6) // bir kısmı borçlu kalır
            {
                // The cheque-paying customer always pays by cheque. Others draw from a pool where
                // cash is three times as likely as any other method.
                var odemeSekli = CustomerRecords[sip.Tam("musteri_id")].Metin("odeme_sekli");
                var tur = odemeSekli == "cek" ? "cek" : Demo.Sec(new[] { "nakit", "nakit", "nakit", "cek", "havale_eft", "kredi_karti" });
                // Yuvarlı rakam: ondalıkları tahsil edilmeden kalmış gibi okunmasın.
                var t = i % 5 == 3 ? Math.Round(sip.Ondalik("genel_toplam") * 0.5m / 10, MidpointRounding.AwayFromZero) * 10 : sip.Ondalik("genel_toplam");
                var zaman = DateTimeAt(tahsilOfset, FormatTime(Demo.Sayi(10, 17), Demo.Sayi(0, 59)));
                RecordPayment(sip.Tam("musteri_id"), zaman, tur, t);
                RecordVisit(sip.Tam("musteri_id"), zaman, "tahsilat_yapildi");
                // Only payments older than two days feed end-of-day closings. The key joins
                // salesperson id and date, so several payments on one day share a single closing.
                if (tahsilOfset < -2)
                    gunSonlari[sip.Tam("plasiyer_id").ToString(Inv) + "|" + DayOffset(tahsilOfset)] = (sip.Tam("plasiyer_id"), DayOffset(tahsilOfset));
            }
        }

        // ---- Gün sonları: tahsilat yapılan günler; bir tanesinde kasa farkı ----
        var farkVerildi = false;
        // Closings are written in ordinal order of the date text.
        foreach (var (plId, gun) in gunSonlari.Values.OrderBy(x => x.tarih, StringComparer.Ordinal))
        {
            // Each closing is built from SalesRules' own summary of the day, and days whose
            // summary shows no payments are skipped.
            var ozet = SalesRules.GunSonuOzet(app, plId, gun);
            if (ozet.Tahsilatlar.Count == 0) continue;
            // Kasa farkı: plasiyer 50₺ eksik teslim etti.
            var fark = !farkVerildi && ozet.SistemNakit > 500 && SalesRules.Karsilastir(gun, DayOffset(-30)) > 0;
            // The cash handed over is the system cash, minus 50 for the single shortfall case.
            // That case is the first closing in date order within the last 30 days with system
            // cash above 500.
            app.Kaydet("gun_sonu", new Kayit
            {
                ["tarih"] = gun, ["plasiyer_id"] = plId, ["teslim_nakit"] = SalesRules.RoundMoney(ozet.SistemNakit - (fark ? 50 : 0), 2),
                ["teslim_cek_adet"] = ozet.SistemCekAdet, ["durum"] = "teslim_alindi",
                ["teslim_alan_id"] = muh,
                ["arac_km_bas"] = 48200L + Demo.Sayi(0, 900), ["arac_km_bit"] = 48200L + Demo.Sayi(1000, 1100),
                ["fark_aciklamasi"] = fark ? "Plasiyer 50 ₺ bozuk para eksik teslim etti; ertesi gün tamamlayacak." : null
            });
            // Once a shortfall is given, farkVerildi stays true, so no later closing gets one.
            farkVerildi |= fark;
        }

        // ---- Portföydeki çek/senetler: karekod kaydı ve durumlar ----
        var portfoy = app.Listele("cek_senet", new Kosul { ["durum"] = "portfoyde" }, orderBy: "alis_tarihi ASC");
        // Walks cheques and notes in portfolio from oldest receipt. Position i decides each
        // document's state.
        for (var i = 0; i < portfoy.Count; i++)
        {
            var evrak = portfoy[i];
            var d = new Kayit();
            // Two of every three documents (i % 3 != 2) get a QR registration dated the day after
            // receipt.
            if (i % 3 != 2)
            {
                d["karekod_kaydi_yapildi"] = 1;
                d["karekod_kayit_tarihi"] = Tr.TarihEkle(evrak["alis_tarihi"], 1, "day");
            }
            // Past-due documents are marked collected, except index 1, which bounces on its due
            // date.
            if (SalesRules.Karsilastir(evrak.Metin("vade_tarihi"), bugun) < 0)
            {
                d["durum"] = i == 1 ? "karsiliksiz" : "tahsil_edildi";
                if (i == 1) { d["karsiliksiz_tarihi"] = evrak["vade_tarihi"]; d["aciklama"] = "Bankadan karşılıksız döndü; müşteriyle görüşüldü."; }
            }
            else if (i % 4 == 0) d["durum"] = "bankada_tahsilde";
            else if (i % 5 == 3) { d["durum"] = "ciro_edildi"; d["ciro_edilen"] = "Kardelen Gıda Üretim A.Ş. (tedarikçi)"; }
            // Documents with no change are skipped. For example, i = 2 not yet due gets no QR and
            // no status.
            if (d.Count > 0) app.Kaydet("cek_senet", d, evrak.Id, secenek: KaydetSecenek.DenetimsizSecenek);
        }

        // ---- Son iki günün siparişleri; sevkiyatlardan biri yolda ----
        var yoldakiler = new List<long>();
        // Three orders from two days ago go on a shipment that is left on the way.
        foreach (var mu in new[] { CustomerIds["Kardeşler Market"], CustomerIds["Bereket Market"], CustomerIds["Kuzey Market"] })
        {
            var z = DateTimeAt(-2, FormatTime(Demo.Sayi(10, 15), Demo.Sayi(0, 59)));
            var sid = CreateOrder(mu, z, BuildOrderLines(mu, 4));
            RecordVisit(mu, z, "siparis_alindi");
            ApproveOrderRequests(sid, "");
            yoldakiler.Add(sid);
        }
        CreateShipment(yoldakiler, DayOffset(-1), "yolda");                  // sevkiyat hareket halinde
        // Four orders from yesterday stay approved with no shipment, leaving open work for today.
        foreach (var mu in new[] { CustomerIds["Öz Ege Şarküteri"], CustomerIds["Ekin Market"], CustomerIds["Birlik Gıda"], CustomerIds["Lezzet Lokantası"] })
        {
            var z = DateTimeAt(-1, FormatTime(Demo.Sayi(10, 16), Demo.Sayi(0, 59)));
            var sid = CreateOrder(mu, z, BuildOrderLines(mu, 4));
            RecordVisit(mu, z, "siparis_alindi");
            ApproveOrderRequests(sid, "");
        }
        // Yesterday's payments fall after the cut-off at two days ago, so no end-of-day closing
        // covers them.
        RecordPayment(CustomerIds["Bereket Market"], DateTimeAt(-1, "15:20"), "nakit", 4250);
        RecordPayment(CustomerIds["Kardelen Market Zinciri"], DateTimeAt(-1, "11:05"), "cek", 38500);
        RecordPayment(CustomerIds["Akdeniz Market"], DateTimeAt(-1, "13:40"), "nakit", 6000);

        // ---- Bugünkü saha hareketleri (cihazdan gelmiş gibi) ----
        var plasiyerBilgi = app.Listele("plasiyer").ToDictionary(r => r.Id);
        // Günün 08:30'undan itibaren dakika; şimdiki zamanı geçmez.
        string SaatF(int dakika)
        {
            // Turns minutes after 08:30 into "HH:mm", never later than one minute before now. If
            // now is before 08:30, the second clamp wins and the time falls before 08:30.
            var baslangic = Saat.Bugun.AddHours(8).AddMinutes(30);
            var zaman = baslangic.AddMinutes(dakika);
            var sinir = Saat.Simdi.AddSeconds(-60);
            if (zaman < baslangic) zaman = baslangic;
            if (zaman > sinir) zaman = sinir;
            return zaman.ToString("HH:mm", Inv);
        }
        // Fills coordinates into veri and hands the entry to SalesRules.SahaIsle with the
        // customer's salesperson record and device metadata: a new uuid, a creation time of today
        // plus saat, and the offline flag. veri is modified in place.
        void RecordFieldActivity(string tur, long mid, Kayit veri, string saat, bool uzak = false, bool cevrimdisi = false)
        {
            var mu = CustomerRecords[mid];
            // With uzak the offset is fixed at +0.0042 latitude and +0.0035 longitude, otherwise
            // ±0.0006 of jitter. Missing coordinates start from a fixed point.
            var la = (mu["enlem"] != null ? mu.Ondalik("enlem") : 40.2m) + (uzak ? 0.0042m : Demo.Ondalik(-0.0006m, 0.0006m, 6));
            var lo = (mu["boylam"] != null ? mu.Ondalik("boylam") : 29.0m) + (uzak ? 0.0035m : Demo.Ondalik(-0.0006m, 0.0006m, 6));
            veri["musteri_id"] = mid;
            veri["enlem"] = SalesRules.RoundMoney(la, 6);
            veri["boylam"] = SalesRules.RoundMoney(lo, 6);
            veri["dogruluk"] = Demo.Sayi(5, 25);
            SalesRules.SahaIsle(app, plasiyerBilgi[mu.Tam("plasiyer_id")], tur, veri, new Kayit
            {
                ["cihaz_kayit_id"] = SalesRules.NewUuid(), ["olusturma"] = bugun + " " + saat + ":00", ["cevrimdisi"] = cevrimdisi
            });
        }
        // Maps product id to case count under "koli". A code listed twice keeps its last count.
        Kayit BuildBasket((string kod, int koli)[] kodlar)
        {
            var koliler = new Dictionary<long, object>();
            foreach (var (kod, koli) in kodlar)
                koliler[ProductIds[kod]] = koli;
            return new Kayit { ["koli"] = koliler };
        }
        // A credit order 20 minutes after 08:30, with payment method merged onto the basket.
        RecordFieldActivity("siparis", CustomerIds["Yılmaz Bakkaliyesi"],
            BuildBasket(new[] { ("CAY1", 3), ("SEK5", 2), ("GFR3", 5), ("SLC8", 1) })
                .Birlestir(new Kayit { ["odeme_sekli"] = "vadeli" }), SaatF(20));
        // A closed-shop visit logged away from the customer's position.
        RecordFieldActivity("ziyaret", CustomerIds["Hilal Bakkal"],
            new Kayit { ["sonuc"] = "isyeri_kapali", ["aciklama"] = "Kepenk kapalı, komşu öğlen açılacağını söyledi." }, SaatF(45), true);
        // Amounts are passed as text with thousands grouping and a decimal comma, as typed on the
        // device.
        RecordFieldActivity("tahsilat", CustomerIds["Kardeşler Market"],
            new Kayit { ["tur"] = "nakit", ["tutar"] = "3.750,00", ["makbuz_no"] = "18843" }, SaatF(70));
        // Asks for an extra discount of 4, above the 2 allowed to this customer's salesperson in
        // plPlan. Ten cases of CAY1 also meets the 10-case campaign condition.
        RecordFieldActivity("siparis", CustomerIds["Bereket Market"],
            BuildBasket(new[] { ("CAY1", 10), ("DTJ6", 2), ("BLS1", 3), ("AYC5", 2) })
                .Birlestir(new Kayit { ["ek_iskonto"] = 4, ["aciklama"] = "Raf yenileme; ek iskonto istedi." }), SaatF(30));
        // This customer has no stored coordinates, so the fallback point is used.
        RecordFieldActivity("tahsilat", CustomerIds["Esen Bakkal"],
            new Kayit { ["tur"] = "nakit", ["tutar"] = "1.200" }, SaatF(60));
        RecordFieldActivity("siparis", CustomerIds["Akdeniz Market"],
            BuildBasket(new[] { ("AYC5", 6), ("SEK5", 8), ("PRN2", 6), ("CAY1", 4), ("MKR5", 6) }), SaatF(25));
        // Sent as offline with a version and device total. The customer's license expired 5 days
        // ago.
        RecordFieldActivity("siparis", CustomerIds["Pınar Bakkal"],
            BuildBasket(new[] { ("MKR5", 2), ("SLC8", 1), ("KLA2", 2) })
                .Birlestir(new Kayit { ["surum"] = "0", ["cihaz_toplam"] = "1500" }), SaatF(55), false, true);
        // A phone order for the blocked customer goes through CreateOrder and is not approved
        // afterwards.
        CreateOrder(CustomerIds["Ata Bakkal"], DateTimeAt(0, SaatF(90)),
            new List<Kayit>
            {
                new Kayit { ["urun_id"] = ProductIds["CAY1"], ["koli"] = 1, ["adet"] = 0 },
                new Kayit { ["urun_id"] = ProductIds["SEK5"], ["koli"] = 2, ["adet"] = 0 }
            },
            new Kayit { ["kaynak"] = "telefon", ["aciklama"] = "Telefonla sipariş; müşteri bloke." }); // bloke müşteri → onay talebi

        // ---- B2B sipariş ve depoda toplanan sevkiyat ----
        SalesRules.B2bSiparisOlustur(app, app.Bul("musteri", CustomerIds["Kardeşler Market"]), new Kayit
        {
            ["koli"] = new Dictionary<long, object>
            {
                [ProductIds["CAY1"]] = 2, [ProductIds["KLA2"]] = 4, [ProductIds["GFR3"]] = 3, [ProductIds["MDS6"]] = 5
            },
            ["adet"] = new Dictionary<long, object>(),
            ["aciklama"] = "Akşam 18:00 sonrası teslim edilsin."
        });
        // Up to three oldest approved orders dated before today; the first two go on a shipment
        // stopped at collecting.
        var eskiOnayli = app.Listele("siparis",
                new Kosul { ["durum"] = "onaylandi", ["tarih_saat <"] = bugun + " 00:00:00" }, "tarih_saat ASC", 3)
            .Select(r => r.Id).ToList();
        CreateShipment(eskiOnayli.Take(2), bugun, "toplaniyor");

        // ---- İade talepleri ve onay kuyruğu ----
        var ornekler = new[]
        {
            new IadeOrnegi(CustomerIds["Kardeşler Market"], "satilmadi", -20,
                new[] { ("GFR3", 24m, (int?)null, (string)null) }, "onaylandi"),
            new IadeOrnegi(CustomerIds["Yılmaz Bakkaliyesi"], "skt_gecmis", -14,
                new[] { ("AYR2", 18m, (int?)-16, "L2408") }, "onaylandi"),
            new IadeOrnegi(CustomerIds["Bereket Market"], "hasarli", -6,
                new[] { ("AYC5", 2m, (int?)null, (string)null), ("SLC8", 3m, (int?)null, (string)null) }, "reddedildi"),
            new IadeOrnegi(CustomerIds["Akdeniz Market"], "yanlis_urun", -3,
                new[] { ("MKR5", 20m, (int?)null, (string)null) }, "depoya_ulasti"),
            new IadeOrnegi(CustomerIds["Öz Ege Şarküteri"], "skt_gecmis", -1,
                new[] { ("FND1", 6m, (int?)-3, "F1123") }, "onay_bekliyor"),
            new IadeOrnegi(CustomerIds["Birlik Gıda"], "kalite", 0,
                new[] { ("VSN1", 12m, (int?)null, (string)null) }, "onay_bekliyor")
        };
        // Each sample becomes one return in request status and is then moved toward its target
        // state.
        foreach (var (mu, neden, gun, satirlar, hedef) in ornekler)
        {
            // The shelf-life offset becomes a date; when none is given, the date is null.
            var kalemler = satirlar.Select(s => new Kayit
            {
                ["urun_id"] = ProductIds[s.Kod], ["miktar"] = s.Miktar, ["skt"] = s.Skt is { } o ? DayOffset(o) : null, ["lot_no"] = s.Lot
            }).ToList();
            var id = app.Kaydet("iade", new Kayit
                {
                    ["tarih"] = DayOffset(gun), ["musteri_id"] = mu, ["neden"] = neden, ["durum"] = "talep",
                    ["aciklama"] = neden == "hasarli" ? "Taşımada ezilmiş; fotoğraf müşteride." : null
                },
                kalemler: kalemler, secenek: KaydetSecenek.SessizSecenek);
            // The warehouse-arrival state is saved directly. Approved and rejected states are set
            // through the return's pending approval requests, and awaiting ones are left as they
            // are.
            if (hedef == "depoya_ulasti")
                app.Kaydet("iade", new Kayit { ["durum"] = "depoya_ulasti" }, id);
            else if (hedef is "onaylandi" or "reddedildi")
                foreach (var t in app.Listele("onay_talebi",
                             new Kosul { ["iade_id"] = id, ["durum"] = "bekliyor" }))
                    app.Kaydet("onay_talebi", new Kayit
                    {
                        ["durum"] = hedef,
                        ["karar_notu"] = hedef == "reddedildi" ? "Hasar teslimden sonra oluşmuş; iade kabul edilmedi." : "Uygun."
                    }, t.Id);
        }

        // ---- Hedef/prim: önceki ay onaylı, bu ay taslak ----
        var buAy = Saat.Simdi.ToString("yyyy-MM", Inv);
        // Steps back to the first of this month, then one month, so day 17 gives AddDays(-16) and
        // then the previous month.
        var oncekiAy = Saat.Bugun.AddDays(1 - Saat.Bugun.Day).AddMonths(-1).ToString("yyyy-MM", Inv);
        // Indexed by salesperson position, so each array needs one entry per salesperson in
        // plasiyerler.
        int[] oncekiCiro = { 60000, 55000, 45000, 35000 }, oncekiTahsilat = { 55000, 50000, 40000, 30000 }, buAyCiro = { 65000, 60000, 48000, 38000 }, buAyTahsilat = { 60000, 52000, 42000, 32000 };
        for (var i = 0; i < plasiyerler.Count; i++)
        {
            var pid = plasiyerler[i];
            // The previous month's target is saved as a draft first, then approved in a second
            // save.
            app.Kaydet("hedef_prim", new Kayit
                {
                    ["donem"] = oncekiAy, ["plasiyer_id"] = pid, ["ciro_hedefi"] = oncekiCiro[i], ["tahsilat_hedefi"] = oncekiTahsilat[i],
                    ["ziyaret_hedefi"] = 60, ["yeni_musteri_hedefi"] = 2, ["onay_durumu"] = "taslak"
                });
            // Looks up the id just saved by salesperson and period.
            var kayitId = app.Db.DegerTam("SELECT `id` FROM `hedef_prim` WHERE `plasiyer_id` = ? AND `donem` = ?",
                [pid, oncekiAy]);
            app.Kaydet("hedef_prim", new Kayit { ["onay_durumu"] = "onaylandi" },
                kayitId);
            // The current month's target stays a draft, with a higher visit goal.
            app.Kaydet("hedef_prim", new Kayit
                {
                    ["donem"] = buAy, ["plasiyer_id"] = pid, ["ciro_hedefi"] = buAyCiro[i], ["tahsilat_hedefi"] = buAyTahsilat[i],
                    ["ziyaret_hedefi"] = 64, ["yeni_musteri_hedefi"] = 2, ["onay_durumu"] = "taslak"
                });
        }

        // ---- Çek fotoğrafı zorunluluğu yeniden açılır ----
        app.AyarYaz("sektor_cek_foto_zorunlu", "1");
    }

    /// <summary>
    /// One return sample: customer id, reason, day offset, lines as product code, quantity,
    /// shelf-life day offset and lot, and the state the return should end in.
    /// </summary>
    private sealed record IadeOrnegi(long Musteri, string Neden, int Gun, (string Kod, decimal Miktar, int? Skt, string Lot)[] Satirlar, string Hedef);
}
