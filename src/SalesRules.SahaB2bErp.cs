/*
 * Takes records sent from a sales rep's phone (orders, collections, visits), creates orders from
 * the customer B2B portal, and turns orders, collections and shipments into string rows for ERP
 * and e-waybill exports. SahaIsle checks the record type, device record ID, customer and rep
 * assignment before it writes anything. It then saves the record and a linked visit row inside the
 * app.Db.KayitNoktasi callback, and after that updates the rep's sync details. B2B orders depend
 * on a 32-hex token that B2bToken makes and B2bMusteri checks. Each export method returns a list
 * whose first row is its header.
 */
using System.Text;
using System.Text.RegularExpressions;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SahaDefter;

public static partial class SalesRules
{
    // ----- Siparis / tahsilat / ziyaret alma ----------------------

    /// <summary>Servis guvenli alma noktasi.</summary>
    public static SahaSonucu SahaIsle(Uygulama app, Kayit plasiyer, string tur, Kayit v, Kayit? meta = null)
    {
        // Defaulting meta to an empty record lets the later meta lookups run without null checks.
        meta ??= new Kayit();
        // Maps the record type to its table and number column. An unknown type gets empty strings,
        // which the next line turns into an error result.
        var (tablo, noAlan) = tur switch
        {
            "siparis" => ("siparis", "siparis_no"),
            "tahsilat" => ("tahsilat", "tahsilat_no"),
            "ziyaret" => ("ziyaret", "ziyaret_no"),
            _ => (string.Empty, string.Empty),
        };
        if (tablo.Length == 0) return new("hata", "Bilinmeyen kayıt türü.", null);

        // Telefon baglantisi kopunca ayni kayit tekrar gelebilir:
        var rawCid = ((meta.MetinVeyaNull("cihaz_kayit_id") ?? v.MetinVeyaNull("cihaz_kayit_id")) ?? string.Empty).Trim().ToLowerInvariant();
        // The trimmed, lowercased device ID is kept only if it has the 8-4-4-4-12 hex shape; "
        // ABCDEF12-…" passes after cleanup. Any other value is replaced by NewUuid, so a resend
        // without a valid ID cannot match an earlier row.
        var cid = Regex.IsMatch(
                rawCid,
                "^[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}$")
                ? rawCid
                : NewUuid();
        // A row already stored with this device ID means the phone sent the record again. The
        // earlier record's number is returned as zaten_alindi and nothing is written.
        var onceki = app.Db.Satir("SELECT * FROM " + app.Db.Q(tablo) + " WHERE `cihaz_kayit_id` = ?", cid);
        if (onceki is not null) return new("zaten_alindi", "Bu kayıt daha önce alınmış (" + onceki.Metin(noAlan) + ").", onceki.Metin(noAlan));

        // A missing or non-numeric musteri_id becomes 0. That skips the lookup and ends in
        // "Müşteri bulunamadı".
        var mid = Cevir.SayisalMi(v["musteri_id"]) ? Cevir.Tam(v["musteri_id"]) : 0L;
        var musteri = mid != 0 ? app.Bul("musteri", mid) : null;
        if (musteri is null) return new("hata", "Müşteri bulunamadı.", null);
        // When PlasiyerRolu holds, a rep may only post for customers whose plasiyer_id is their
        // own.
        if (PlasiyerRolu(app) && musteri.Tam("plasiyer_id") != plasiyer.Id) return new("hata", musteri.Metin("unvan") + " size atanmamış.", null);

        var pid = plasiyer.Id;
        var zaman = ZamanCoz(meta["olusturma"]);
        // Offline is true when meta's cevrimdisi field is not empty according to Bos.
        var cevrimdisi = !meta.Bos("cevrimdisi");
        var konum = Konum.Yok;
        // A location is kept only when both coordinates are numeric and latitude is not zero.
        // Coordinates are rounded to 6 places (41.0082376 becomes 41.008238), and accuracy is
        // rounded to whole units and stored as a long.
        if (Cevir.SayisalMi(v["enlem"]) && Cevir.SayisalMi(v["boylam"])
            && Cevir.Ondalik(v["enlem"]) != 0)
            konum = new(RoundMoney(Cevir.Ondalik(v["enlem"]), 6), RoundMoney(Cevir.Ondalik(v["boylam"]), 6),
                       Cevir.SayisalMi(v["dogruluk"]) ? (long)RoundMoney(Cevir.Ondalik(v["dogruluk"]), 0) : null);

        // This is null unless meta carries a string-to-string dictionary; the collection branch
        // then skips the file channel.
        var dosyalar = meta["dosyalar"] as IReadOnlyDictionary<string, string>;

        SahaSonucu sonuc;
        try
        {
            // Hata and DogrulamaHatasi thrown inside this callback reach the catch blocks below
            // and come back as "hata" results.
            sonuc = app.Db.KayitNoktasi<SahaSonucu>(() =>
            {
                if (tur == "siparis")
                {
                    // The extra discount is clamped to 0–100, so 150 becomes 100 and -5 becomes 0,
                    // before the lines are built.
                    var kalemler = PostSatirlar(v, Math.Min(100m, Math.Max(0, ToDecimal(v["ek_iskonto"]))));
                    // Throwing here, instead of returning, goes through the same Hata catch as
                    // save errors.
                    if (kalemler.Count == 0) throw new Hata("Siparişte miktar girilmiş ürün yok.");
                    // The signature text is capped at 2,000,000 characters. The stored name uses
                    // the first 8 characters of cid.
                    var imzaUrl = DataUrlKaydet(app, MetinAl(v, "imza", 2000000), "siparis", "imza-" + cid[..8]);
                    var odeme = MetinAl(v, "odeme_sekli");
                    // A payment method is accepted only if it is a key of Odeme. Otherwise the
                    // customer's method is used, and "vadeli" if the customer has none.
                    odeme = odeme is not null && Odeme.ContainsKey(odeme) ? odeme : (musteri.Bos("odeme_sekli") ? "vadeli" : musteri.Metin("odeme_sekli"));
                    var teslim = Alan.TarihCoz(MetinAl(v, "teslim_tarihi")) ?? Tr.TarihEkle(Tr.Bugun(), 1);
                    var vade = MetinAl(v, "vade_gun");
                    var cihazToplam = MetinAl(v, "cihaz_toplam");
                    var surum = MetinAl(v, "surum");
                    // The device's vade_gun is used only if numeric, otherwise the customer's. The
                    // device total is rounded to 2 places, and the price list version is kept only
                    // if it is all ASCII digits.
                    var sid = app.Kaydet("siparis", new Kayit
                    {
                        ["tarih_saat"] = zaman, ["musteri_id"] = musteri.Id, ["plasiyer_id"] = pid, ["kaynak"] = "saha",
                        ["odeme_sekli"] = odeme,
                        ["vade_gun"] = vade is not null && Cevir.SayisalMi(vade) ? Cevir.Tam(vade) : musteri.Tam("vade_gun"),
                        ["teslim_tarihi"] = teslim, ["durum"] = "onaylandi", ["aciklama"] = MetinAl(v, "aciklama", 1000),
                        ["enlem"] = konum.Enlem, ["boylam"] = konum.Boylam,
                        ["cihaz_kayit_id"] = cid, ["cevrimdisi"] = cevrimdisi ? 1L : 0L,
                        ["cihaz_genel_toplam"] = cihazToplam is not null && Cevir.SayisalMi(cihazToplam) ? RoundMoney(Cevir.Ondalik(cihazToplam), 2) : null,
                        ["fiyat_listesi_surum"] = surum is not null && surum.All(char.IsAsciiDigit) ? Cevir.Tam(surum) : null,
                        ["musteri_imza"] = imzaUrl,
                    }, null, kalemler);
                    // The visit is created after the order so its ID can be written back onto the
                    // order on the next line.
                    var ziyaretId = SahaZiyaret(app, pid, musteri.Id, zaman, "siparis_alindi", konum, cevrimdisi);
                    app.Db.Guncelle("siparis", new Kayit { ["ziyaret_id"] = ziyaretId }, sid);
                    // The row is read back because the number, total and status come from the
                    // save. A status of onay_bekliyor gives onaya_dustu with the stored reason
                    // instead of alindi.
                    var kayit = app.Bul("siparis", sid)!;
                    return kayit.Metin("durum") == "onay_bekliyor"
                        ? new("onaya_dustu", kayit.Metin("siparis_no") + " onaya düştü: " + kayit.Metin("onay_nedeni"), kayit.Metin("siparis_no"))
                        : new("alindi", kayit.Metin("siparis_no") + " alındı · " + Tr.ParaBicim(kayit["genel_toplam"]), kayit.Metin("siparis_no"));
                }
                if (tur == "tahsilat")
                {
                    // A collection type not in TahsilatTur falls back to nakit.
                    var tt = MetinAl(v, "tur");
                    tt = tt is not null && TahsilatTur.ContainsKey(tt) ? tt : "nakit";
                    // cek/senet fotolari data URL olarak da gelebilir (dosya kanali olmadan)
                    var onUrl = DataUrlKaydet(app, v["on_foto_veri"] as string, "tahsilat", "cek-on-" + cid[..8]);
                    // Photos sent as data URLs take priority. The file channel below is used only
                    // for a side that produced no URL this way.
                    var arkaUrl = DataUrlKaydet(app, v["arka_foto_veri"] as string, "tahsilat", "cek-arka-" + cid[..8]);
                    // Both the files dictionary and a non-empty entry are required before
                    // DosyaKaydet is called.
                    if (onUrl is null && dosyalar is not null && dosyalar.TryGetValue("on_foto", out var onH) && !string.IsNullOrEmpty(onH))
                        onUrl = app.DosyaKaydet(onH, "tahsilat");
                    if (arkaUrl is null && dosyalar is not null && dosyalar.TryGetValue("arka_foto", out var arkaH) && !string.IsNullOrEmpty(arkaH))
                        arkaUrl = app.DosyaKaydet(arkaH, "tahsilat");
                    // The amount is passed as ToDecimal gives it. The delivery status always
                    // starts as plasiyerde, and text fields are cut to their column lengths by
                    // MetinAl.
                    var tid = app.Kaydet("tahsilat", new Kayit
                    {
                        ["tarih_saat"] = zaman, ["musteri_id"] = musteri.Id, ["plasiyer_id"] = pid,
                        ["tur"] = tt, ["tutar"] = ToDecimal(v["tutar"]),
                        ["makbuz_no"] = MetinAl(v, "makbuz_no", 40), ["banka_ref"] = MetinAl(v, "banka_ref", 80),
                        ["evrak_seri_no"] = MetinAl(v, "evrak_seri_no", 40), ["evrak_banka"] = MetinAl(v, "evrak_banka", 80),
                        ["evrak_sube"] = MetinAl(v, "evrak_sube", 80), ["evrak_kesideci"] = MetinAl(v, "evrak_kesideci", 150),
                        ["evrak_kesideci_vkn"] = MetinAl(v, "evrak_kesideci_vkn", 11),
                        ["evrak_vade"] = Alan.TarihCoz(MetinAl(v, "evrak_vade")), ["evrak_karekod"] = MetinAl(v, "evrak_karekod", 500),
                        ["evrak_on_foto"] = onUrl, ["evrak_arka_foto"] = arkaUrl,
                        ["teslim_durumu"] = "plasiyerde",
                        ["enlem"] = konum.Enlem, ["boylam"] = konum.Boylam,
                        ["aciklama"] = MetinAl(v, "aciklama", 250),
                        ["cihaz_kayit_id"] = cid,
                    }, null, null, KaydetSecenek.SessizSecenek);
                    // Like orders, collections get their own visit row, linked back by ziyaret_id.
                    var ziyaretId = SahaZiyaret(app, pid, musteri.Id, zaman, "tahsilat_yapildi", konum, cevrimdisi);
                    app.Db.Guncelle("tahsilat", new Kayit { ["ziyaret_id"] = ziyaretId }, tid);
                    var kayit = app.Bul("tahsilat", tid)!;
                    return new("alindi", kayit.Metin("tahsilat_no") + " · " + Etiket(TahsilatTur, kayit.Metin("tur")) + " " + Tr.ParaBicim(kayit["tutar"]) + " alındı", kayit.Metin("tahsilat_no"));
                }
                // ziyaret
                var s = MetinAl(v, "sonuc");
                // A visit result not in ZiyaretSonuc becomes siparis_yok.
                s = s is not null && ZiyaretSonuc.ContainsKey(s) ? s : "siparis_yok";
                // Only this branch stores location accuracy. Sync time is set only for records
                // created offline.
                var zid = app.Kaydet("ziyaret", new Kayit
                {
                    ["tarih_saat"] = zaman, ["plasiyer_id"] = pid, ["musteri_id"] = musteri.Id, ["sonuc"] = s,
                    ["enlem"] = konum.Enlem, ["boylam"] = konum.Boylam, ["konum_dogrulugu_m"] = konum.Dogruluk,
                    ["aciklama"] = MetinAl(v, "aciklama", 1000), ["cihaz_kayit_id"] = cid,
                    ["cevrimdisi_olusturuldu"] = cevrimdisi ? 1L : 0L, ["senkron_zamani"] = cevrimdisi ? Tr.Simdi() : null,
                }, null, null, KaydetSecenek.SessizSecenek);
                var ziyaret = app.Bul("ziyaret", zid)!;
                // The supheli column is read from the saved row, and when it is non-zero the
                // message gets a suspicious-location note.
                return new("alindi", ziyaret.Metin("ziyaret_no") + " · " + Etiket(ZiyaretSonuc, ziyaret.Metin("sonuc")) + (ziyaret.Tam("supheli") != 0 ? " (şüpheli konum)" : string.Empty), ziyaret.Metin("ziyaret_no"));
            });
        }
        catch (DogrulamaHatasi e) { return new("hata", string.Join(" ", e.Hatalar.Values), null); }
        catch (Hata e) { return new("hata", e.Message, null); }

        // This runs only after a successful save; errors and duplicates return earlier. Device
        // info is cut to 120 characters and stored as null when empty.
        var cihaz = Tr.Kisalt(meta.Metin("cihaz"), 120);
        app.Db.Guncelle("plasiyer", new Kayit { ["son_senkron"] = Tr.Simdi(), ["cihaz_bilgisi"] = cihaz.Length > 0 ? cihaz : null }, pid);
        return sonuc;
    }
    // ----- B2B --------------------------------------------------

    /// <summary>Yeni müşteri kartına yazılacak B2B anahtarı.</summary>
    public static string B2bToken() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    /// <summary>
    /// Sixteen random bytes give 32 lowercase hex characters, exactly the shape B2bMusteri accepts.
    /// </summary>
    public static string? B2bUrl(Uygulama app, string token)
    {
        // With no b2b_adres setting no link can be built, so callers get null.
        var adres = app.SektorAyarMetin("b2b_adres", string.Empty).Trim();
        if (adres.Length == 0) return null;
        // Trailing slashes and a trailing /index.php are removed so the link is not doubled.
        // "base/index.php/" becomes "base/index.php?b2b=token".
        adres = Regex.Replace(adres.TrimEnd('/'), "/index\\.php$", string.Empty);
        return adres + "/index.php?b2b=" + Uri.EscapeDataString(token);
    }

    /// <summary>Token'a sahip müşteri; tam eşleşme şart.</summary>
    public static Kayit? B2bMusteri(Uygulama app, string token)
    {
        // A null token is treated as empty. Anything other than 32 lowercase hex characters is
        // rejected before the database is queried.
        if (!Regex.IsMatch(token ?? string.Empty, "^[a-f0-9]{32}$")) return null;
        var id = app.Db.DegerTam("SELECT `id` FROM `musteri` WHERE `b2b_token` = ?", token);
        var m = id != 0 ? app.Bul("musteri", id) : null;
        // The customer is refused if B2B is off or the status is bloke or pasif, even when the
        // token matches.
        if (m is null || m.Tam("b2b_aktif") == 0 || m.Metin("durum") is "bloke" or "pasif") return null;
        return m;
    }

    /// <summary>
    /// Müşteri portalından gelen siparis: fiyat/KDV/iskonto BURADA hesaplanir, istemciden gelen rakam kabul edilmez.
    /// Siparis durumu onaylandi olarak yazilir (yonetici onayi yok).
    /// </summary>
    public static B2bSonucu B2bSiparisOlustur(Uygulama app, Kayit m, Kayit post)
    {
        // Only active products marked for B2B may be ordered. PostSatirlar receives this set, and
        // no extra discount is applied.
        var satilik = app.Db.KolonTam("SELECT `id` FROM `urun` WHERE `aktif` = 1 AND `b2b_goster` = 1").ToHashSet();
        var kalemler = PostSatirlar(post, 0m, satilik);
        if (kalemler.Count == 0) return new(false, "Sepetiniz boş: en az bir üründe koli ya da adet girin.");
        // Hiz sinirlamasi: kotuye kullanima ve yanlis tiklamaya karsi.
        var kosul = new Kosul
        {
            ["musteri_id"] = m.Id, ["kaynak"] = "b2b",
            ["olusturma >="] = Saat.Simdi.AddSeconds(-600).ToString("yyyy-MM-dd HH:mm:ss", Inv),
        };
        // Five or more B2B orders from this customer created in the last 600 seconds block a new
        // one.
        if (app.Say("siparis", kosul) >= 5)
            return new(false, "Kısa sürede çok fazla sipariş gönderildi. Lütfen 10 dakika sonra tekrar deneyin.");
        // The total is computed on the server, and the VAT-included minimum (default 1500) is
        // checked before anything is saved.
        var hesap = SiparisHesapla(app, m, kalemler, "b2b", null, false);
        var minTutar = app.SektorAyarOndalik("b2b_min_tutar", 1500m);
        if (hesap.GenelToplam < minTutar)
            return new(false, "En az sipariş tutarı " + Tr.ParaBicim(minTutar) + " (KDV dahil). Sepetiniz: " + Tr.ParaBicim(hesap.GenelToplam) + ".");

        var teslim = Alan.TarihCoz(MetinAl(post, "teslim_tarihi")) ?? Tr.TarihEkle(Tr.Bugun(), 1);
        // A delivery date of today or earlier is moved to tomorrow.
        if (Karsilastir(teslim, Tr.Bugun()) <= 0) teslim = Tr.TarihEkle(Tr.Bugun(), 1);
        var aciklama = MetinAl(post, "aciklama", 500);
        long id;
        try
        {
            // The customer's rep is copied only when it is a positive ID; otherwise the order has
            // no rep.
            id = app.Kaydet("siparis", new Kayit
            {
                ["tarih_saat"] = Tr.Simdi(), ["musteri_id"] = m.Id,
                ["plasiyer_id"] = m.TamVeyaNull("plasiyer_id") is { } pid && pid > 0 ? m.Tam("plasiyer_id") : null,
                ["kaynak"] = "b2b",
                ["odeme_sekli"] = m.Bos("odeme_sekli") ? "vadeli" : m.Metin("odeme_sekli"),
                ["vade_gun"] = m.Tam("vade_gun"),
                ["teslim_tarihi"] = teslim, ["durum"] = "onaylandi",
                ["aciklama"] = aciklama is not null ? "B2B notu: " + aciklama : "B2B sipariş linki",
            }, null, kalemler);
        }
        catch (DogrulamaHatasi e) { return new(false, string.Join(" ", e.Hatalar.Values)); }
        catch (Hata e) { return new(false, e.Message); }
        // Read back for the generated order number and grand total returned to the portal.
        var kayit = app.Bul("siparis", id)!;
        return new(true, "Siparişiniz alındı: " + kayit.Metin("siparis_no"), kayit.Metin("siparis_no"), kayit.Ondalik("genel_toplam"));
    }
    // ----- ERP aktarim: siparis / tahsilat sablonu satirlari --------

    /// <summary>ERP sablonlari icin sayi: sabit basamak, ondalik ayirici virgul.</summary>
    static string ErpSayi(decimal n, int basamak = 4) => FormatFixed(n, basamak).Replace('.', ',');

    /// <summary>ERP sablonlari icin tarih: dd.MM.yyyy.</summary>
    static string ErpTarih(string? t) => Tr.TarihCoz(DatePart(t)) is { } d ? d.ToString("dd.MM.yyyy", Inv) : string.Empty;

    /// <summary>
    /// Sipariş kalemleri, sablona uygun satirlar halinde. Sablon anahtari "logo" | "mikro" | "netsis"
    /// (bilinmeyen gelirse baslik bos kalir, satirlar logo biciminde yazilir).
    /// </summary>
    public static List<List<string>> ErpSiparisSatirlari(Uygulama app, string sablon, IEnumerable<Kayit> siparisler)
    {
        // An unknown template gets an empty header row, which is still added as the first row.
        List<string> baslik = sablon switch
        {
            "logo" => ["FIS_NO", "TARIH", "CARI_KODU", "CARI_UNVAN", "MALZEME_KODU", "MALZEME_ADI", "MIKTAR", "BIRIM", "BIRIM_FIYAT", "ISKONTO1", "ISKONTO2", "ISKONTO3", "KDV_ORANI", "NET_TUTAR", "BEDAVA", "SATIS_ELEMANI", "VADE_GUN", "ACIKLAMA"],
            "mikro" => ["EVRAK_NO", "EVRAK_TARIHI", "CARI_KOD", "STOK_KOD", "MIKTAR", "BIRIM_FIYAT", "ISK1", "ISK2", "ISK3", "KDV", "TUTAR", "PROMOSYON", "SORUMLU", "VADE", "ACIKLAMA"],
            "netsis" => ["SIPARIS_NO", "TARIH", "CARI_KODU", "STOK_KODU", "MIKTAR", "BRUT_FIYAT", "ISK_ORAN1", "ISK_ORAN2", "ISK_ORAN3", "KDV_ORANI", "NET_TUTAR", "BEDELSIZ", "PLASIYER_KODU", "VADE_GUN", "ACIKLAMA"],
            _ => [],
        };
        var satirlar = new List<List<string>> { baslik };
        foreach (var s in siparisler)
        {
            // Missing customer, rep or product records give empty cells instead of failing the
            // export.
            var m = app.Bul("musteri", s.Tam("musteri_id"));
            var p = s.Bos("plasiyer_id") ? null : app.Bul("plasiyer", s.Tam("plasiyer_id"));
            foreach (var k in app.Kalemler("siparis", s.Id))
            {
                var u = app.Bul("urun", k.Tam("urun_id"));
                // The three discounts are combined by multiplication. For 10, 5 and 0: 1 −
                // 0.90×0.95×1 = 0.145, so 14.5. This combined value fills the third discount
                // column.
                var isk = (1m - (1m - k.Ondalik("genel_iskonto") / 100m) * (1m - k.Ondalik("kampanya_iskonto") / 100m) * (1m - k.Ondalik("ek_iskonto") / 100m)) * 100m;
                var tarih = ErpTarih(s.Metin("tarih_saat"));
                var bedel = k.Tam("bedava_mi") != 0 ? "E" : "H";
                var vade = s.Tam("vade_gun").ToString(Inv);
                // Mikro and Netsis share one 15-column layout. Every other template, including
                // unknown ones, uses the 18-column Logo layout.
                satirlar.Add(sablon switch
                {
                    "mikro" or "netsis" =>
                    [
                        s.Metin("siparis_no"), tarih, m?.Metin("kod") ?? string.Empty, u?.Metin("kod") ?? string.Empty,
                        ErpSayi(k.Ondalik("miktar")), ErpSayi(k.Ondalik("birim_fiyat")),
                        ErpSayi(k.Ondalik("iskonto1")), ErpSayi(k.Ondalik("iskonto2")), ErpSayi(isk),
                        ErpSayi(k.Ondalik("kdv_orani")), ErpSayi(k.Ondalik("net_tutar")),
                        bedel, p?.Metin("kod") ?? string.Empty, vade, s.Metin("aciklama"),
                    ],
                    _ =>
                    [
                        s.Metin("siparis_no"), tarih, m?.Metin("kod") ?? string.Empty, m?.Metin("unvan") ?? string.Empty,
                        u?.Metin("kod") ?? string.Empty, u?.Metin("ad") ?? string.Empty, ErpSayi(k.Ondalik("miktar")),
                        (u?.MetinVeyaNull("birim") ?? "adet").ToUpperInvariant(),
                        ErpSayi(k.Ondalik("birim_fiyat")), ErpSayi(k.Ondalik("iskonto1")), ErpSayi(k.Ondalik("iskonto2")), ErpSayi(isk),
                        ErpSayi(k.Ondalik("kdv_orani")), ErpSayi(k.Ondalik("net_tutar")),
                        bedel, p?.Metin("kod") ?? string.Empty, vade, s.Metin("aciklama"),
                    ],
                });
            }
        }
        return satirlar;
    }

    /// <summary>ERP tahsilat satirlari, sablona uygun: "logo" | "mikro" | "netsis" (bilinmeyen → tur kodu oldugu gibi).</summary>
    public static List<List<string>> ErpTahsilatSatirlari(Uygulama app, string sablon, IEnumerable<Kayit> tahsilatlar)
    {
        // The header is the same for every template; only the type codes differ.
        List<string> baslik = ["MAKBUZ_NO", "TARIH", "CARI_KODU", "CARI_UNVAN", "TUR", "TUTAR", "CEK_SENET_SERI", "CEK_VADE", "BANKA", "SATIS_ELEMANI", "ACIKLAMA"];
        var satirlar = new List<List<string>> { baslik };
        // Turler ERP'lerin kendi sozlugune gore.
        var turler = sablon switch
        {
            "logo" => new Dictionary<string, string> { ["nakit"] = "KASA", ["cek"] = "CEK", ["senet"] = "SENET", ["kredi_karti"] = "KREDI_KARTI", ["havale_eft"] = "BANKA" },
            "mikro" => new Dictionary<string, string> { ["nakit"] = "NAKIT", ["cek"] = "MUSTERI_CEKI", ["senet"] = "MUSTERI_SENEDI", ["kredi_karti"] = "KREDI_KARTI", ["havale_eft"] = "HAVALE" },
            "netsis" => new Dictionary<string, string> { ["nakit"] = "K", ["cek"] = "C", ["senet"] = "S", ["kredi_karti"] = "KK", ["havale_eft"] = "B" },
            _ => [],
        };
        // A collection type missing from the map is written as its own code, so unknown templates
        // keep the raw types. Amounts use 2 decimal places.
        foreach (var t in tahsilatlar)
        {
            var m = app.Bul("musteri", t.Tam("musteri_id"));
            var p = t.Bos("plasiyer_id") ? null : app.Bul("plasiyer", t.Tam("plasiyer_id"));
            satirlar.Add([
                t.Metin("tahsilat_no"), ErpTarih(t.Metin("tarih_saat")), m?.Metin("kod") ?? string.Empty, m?.Metin("unvan") ?? string.Empty,
                turler.TryGetValue(t.Metin("tur"), out var ct) ? ct : t.Metin("tur"), ErpSayi(t.Ondalik("tutar"), 2),
                t.Metin("evrak_seri_no"), t.Bos("evrak_vade") ? string.Empty : ErpTarih(t.Metin("evrak_vade")),
                t.Metin("evrak_banka"), p?.Metin("kod") ?? string.Empty, t.Metin("aciklama"),
            ]);
        }
        return satirlar;
    }

    /// <summary>
    /// e-İrsaliye aktarımı: sevkiyattaki her siparisin her kalemi bir satir; gonderen/alici/arac
    /// bilgisi her satirda tekrarlanir.
    /// </summary>
    public static List<List<string>> EirsaliyeSatirlari(Uygulama app, IEnumerable<Kayit> sevkiyatlar)
    {
        var baslik = new List<string> { "IRSALIYE_NO", "DUZENLEME_TARIHI", "SEVK_TARIHI",
            "GONDERICI_VKN", "ALICI_VKN_TCKN", "ALICI_UNVAN", "ALICI_VERGI_DAIRESI",
            "ALICI_ADRES", "ALICI_IL", "ALICI_ILCE", "ARAC_PLAKA", "SOFOR_AD_SOYAD", "SOFOR_TCKN",
            "SIPARIS_NO", "MAL_KODU", "MAL_ADI", "MIKTAR", "BIRIM" };
        var satirlar = new List<List<string>> { baslik };
        // The issue date is today's date on every row; the shipping date comes from each shipment.
        var bugun = Saat.Bugun.ToString("dd.MM.yyyy", Inv);
        foreach (var s in sevkiyatlar)
        {
            foreach (var k in app.Kalemler("sevkiyat", s.Id))
            {
                var sip = app.Bul("siparis", k.Tam("siparis_id"));
                var m = sip is not null ? app.Bul("musteri", sip.Tam("musteri_id")) : null;
                // Shipment lines whose order or customer can no longer be found are skipped.
                if (sip is null || m is null) continue;
                // Every line of the linked order is written, repeating the shipment, customer and
                // vehicle details on each row.
                foreach (var sk in app.Kalemler("siparis", sip.Id))
                {
                    var u = app.Bul("urun", sk.Tam("urun_id"));
                    satirlar.Add(new List<string>
                    {
                        k.Metin("irsaliye_no"), bugun, ErpTarih(s.Metin("tarih")),
                        app.Ayar("firma_vergi_no", string.Empty) ?? string.Empty, m.Metin("vkn_tckn"), m.Metin("unvan"), m.Metin("vergi_dairesi"),
                        m.Metin("adres").Replace("\r", " ").Replace("\n", " ").Trim(), m.Metin("il"), m.Metin("ilce"),
                        s.Metin("arac_plaka"), s.Metin("sofor_adi"), s.Metin("sofor_tckn"),
                        sip.Metin("siparis_no"), u?.Metin("kod") ?? string.Empty, u?.Metin("ad") ?? string.Empty,
                        FormatFixed(sk.Ondalik("miktar"), 4).Replace('.', ','),
                        (u?.MetinVeyaNull("birim") ?? "adet") switch { "kg" => "KGM", "lt" => "LTR", "paket" => "PA", _ => "C62" },
                    });
                }
            }
        }
        return satirlar;
    }

    /// <summary>
    /// Yuklenen dosyayi Turkce karakterleriyle dogru okuyabilmek icin: once UTF-8 (BOM'suz) ister,
    /// gecersiz byte dizisi varsa windows-1254'e duser.
    /// </summary>
    public static string CsvMetni(byte[] baytlar)
    {
        // The strict decoder throws on invalid bytes. The code page provider is registered only
        // then, so the 1254 code page can be loaded for the fallback.
        try { return new UTF8Encoding(false, true).GetString(baytlar); }
        catch (DecoderFallbackException) { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1254).GetString(baytlar); }
    }
}
