/*
 * Prices an order's lines from scratch. It loads the customer's prices and campaigns for the date,
 * turns each line's boxes and pieces into units, and picks a manual or looked-up price. The one
 * campaign worth the most on each line wins, and free-goods wins add separate zero-priced lines.
 * After the line loop, an order-total threshold campaign can replace weaker percentage campaigns
 * before the totals are summed. Other members build a customer catalog, sign line sets so previews
 * can be compared, save data-URL images after a byte check, clamp client timestamps, parse order
 * forms and merge same-day visits.
 */
using CY.Veri;
using System.IO;
using System.Text.RegularExpressions;

namespace SahaDefter;

/// <summary>
/// Saha defterinin iş kuralları.
/// </summary>
public static partial class SalesRules
{
    #region SİPARİŞ HESABI — kampanya ve fiyat algoritması

    /// <summary>
    /// Bir siparişin tüm satırlarını <b>her seferinde</b> önceki kampanya/fiyat kararı
    /// atılarak baştan hesaplar.
    ///
    /// Kurallar: iskonto1/2 asla toplanmaz, sırayla uygulanır;
    /// kampanyalar toplanmaz, en iyisi kazanır.
    ///
    /// fiyat_elle satırlarda (elleIzin ile) birim fiyat/iskonto kullanıcının girdiği
    /// gibi kalır.
    ///
    /// kaynak: "b2b" e-ticaret kampanyalarını seçer
    /// </summary>
    public static SiparisHesabi SiparisHesapla(Uygulama app, Kayit musteri, IEnumerable<Kayit> satirlar,
        string? kaynak = null, string? tarih = null, bool elleIzin = false)
    {
        // A null or empty date falls back to today, and that one date is used for both price
        // lookup and campaign validity.
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        var b2b = kaynak == "b2b";
        var fiyatlar = MusteriFiyatlari(app, musteri, tarih);
        var kamp = Kampanyalar(app, musteri, b2b, tarih);
        // The general discount is clamped to 0..100, so 120 becomes 100 and -5 becomes 0.
        var genel = Math.Min(100m, Math.Max(0m, musteri.Ondalik("genel_iskonto")));
        var gelen = satirlar.ToList();
        // Products are read in one query keyed by id, with zero and repeated ids removed first;
        // with no ids the query is skipped and every line falls into the deletion branch below.
        var ids = gelen.Select(s => s.Tam("urun_id")).Where(x => x != 0).Distinct().ToList();
        var urunler = ids.Count > 0
            ? app.Listele("urun", new Kosul { ["id"] = ids }).ToDictionary(u => u.Id)
            : new Dictionary<long, Kayit>();

        var sonuc = new SiparisHesabi { Surum = fiyatlar.Surum };
        foreach (var s in gelen)
        {
            urunler.TryGetValue(s.Tam("urun_id"), out var urun);
            // Negative box or piece counts count as 0.
            long koli = Math.Max(0, s.Tam("koli")), adet = Math.Max(0, s.Tam("adet"));
            // Pack size is at least 1, which keeps the free-goods split below from dividing by
            // zero.
            long kli = urun != null ? Math.Max(1, urun.Tam("koli_ici")) : 1;
            // Quantity is in units, e.g. 3 boxes of 12 plus 5 pieces gives 3*12+5 = 41.
            decimal miktar = koli * kli + adet;
            // A line whose product is not found or whose quantity is zero is not priced.
            if (urun == null || miktar <= 0)
            {
                // An existing line id is queued in Sil for removal, while a new line without an id
                // is simply dropped.
                if (!s.Bos("id")) sonuc.Sil.Add(s.Tam("id"));
                continue;
            }
            // A manual price is kept only when the caller allows it, the line is flagged and its
            // price is positive; otherwise FiyatBul is given the total unit quantity.
            bool elle = elleIzin && !s.Bos("fiyat_elle") && s.Ondalik("birim_fiyat") > 0;
            var fiyat = elle
                ? new FiyatSecimi(s.Ondalik("birim_fiyat"), s.Ondalik("iskonto1"), s.Ondalik("iskonto2"), null, "Elle fiyat", 0)
                : FiyatBul(fiyatlar, urun, miktar);
            // The unit price is rounded to 2 decimals before any amount is computed, so brut and
            // the free-goods value use the rounded price.
            decimal birim = RoundMoney(fiyat.BirimFiyat, 2);
            decimal i1 = fiyat.Iskonto1, i2 = fiyat.Iskonto2;
            // The extra discount is clamped to 0..100 and left out of carpan, so it does not
            // affect which campaign wins.
            decimal ek = Math.Min(100m, Math.Max(0m, s.Ondalik("ek_iskonto")));
            // Discounts multiply instead of adding: 10%, 5% and a general 2% give 0.9*0.95*0.98 =
            // 0.8379, not 0.83.
            decimal carpan = (1 - i1 / 100) * (1 - i2 / 100) * (1 - genel / 100);
            decimal brut = miktar * birim;

            // The best value starts at 0, so a campaign wins only if it is worth something
            // positive on this line.
            Kayit? en = null; decimal enTutar = 0m; decimal enBedava = 0m;
            foreach (var k in kamp)
            {
                string tur = k.Metin("tur");
                // Threshold campaigns depend on the whole order and are handled after the line
                // loop.
                if (tur != "koli_bedava" && tur != "yuzde_iskonto") continue;
                if (!KampanyaUruneUygun(k, urun)) continue;
                decimal bedava = 0m, tutar;
                if (tur == "yuzde_iskonto")
                {
                    // Without a condition quantity, a percentage campaign applies from the first
                    // unit; KampanyaBirim receives the pack size to express the condition in
                    // units.
                    decimal esik = k.Ondalik("kosul_miktar") > 0 ? KampanyaBirim(k, "kosul_miktar", kli) : 0m;
                    if (miktar < esik || k.Ondalik("iskonto_yuzde") <= 0) continue;
                    // The percentage is taken on the already discounted amount, which makes it
                    // comparable with the free-goods value.
                    tutar = brut * carpan * k.Ondalik("iskonto_yuzde") / 100;
                }
                else
                {
                    decimal esik = KampanyaBirim(k, "kosul_miktar", kli);
                    decimal bedaM = KampanyaBirim(k, "bedava_miktar", kli);
                    if (esik <= 0 || bedaM <= 0 || miktar < esik) continue;
                    // Free units repeat for each full threshold: threshold 24, free 2 and quantity
                    // 50 give floor(50/24)*2 = 4 free units.
                    bedava = Math.Floor(miktar / esik) * bedaM;
                    // Free units are valued at the discounted unit price, the same basis as
                    // percentage campaigns.
                    tutar = bedava * birim * carpan;
                }
                // A campaign must beat the current best by more than a tiny tolerance, so on a tie
                // the earlier campaign in the list stays.
                if (tutar > enTutar + 0.000001m) { en = k; enTutar = tutar; enBedava = bedava; }
            }
            string? enTur = en?.Metin("tur");
            // Only a percentage winner sets kampanya_iskonto; a free-goods winner leaves this
            // line's price untouched and adds its gift as a separate line.
            decimal kampIsk = enTur == "yuzde_iskonto" ? en!.Ondalik("iskonto_yuzde") : 0;
            decimal kdv = urun.Ondalik("kdv_orani");
            decimal net = NetHesapla(brut, i1, i2, genel, kampIsk, ek);
            // _kampanya_tur is read by the threshold pass below, and kampanya_id stays null when
            // no campaign won, which decides whether the line counts toward the threshold.
            sonuc.Odenen.Add(new Kayit {
                ["id"] = s.Bos("id") ? null : s.Tam("id"), ["urun_id"] = urun.Id,
                ["koli"] = koli, ["adet"] = adet, ["koli_ici"] = kli,
                ["miktar"] = miktar, ["birim_fiyat"] = birim, ["iskonto1"] = i1,
                ["iskonto2"] = i2, ["genel_iskonto"] = genel, ["kampanya_iskonto"] = kampIsk,
                ["ek_iskonto"] = ek, ["kdv_orani"] = kdv, ["brut_tutar"] = RoundMoney(brut, 2),
                ["net_tutar"] = net, ["kdv_tutar"] = RoundMoney(net * kdv / 100, 2),
                ["bedava_mi"] = 0L, ["kampanya_id"] = en?.Id,
                ["fiyat_elle"] = elle ? 1L : 0L,
                ["_kampanya_tur"] = enTur, ["_carpan"] = carpan, ["_liste"] = fiyat.ListeAd });
            if (en != null && enTur == "koli_bedava" && enBedava > 0)
            {
                // Free units are split back into boxes and pieces: 26 units with a pack of 12 give
                // 2 boxes and 2 pieces.
                long alt = (long)Math.Floor(enBedava / kli);
                sonuc.Bedava.Add(new Kayit {
                    ["id"] = null, ["urun_id"] = urun.Id, ["koli"] = alt,
                    ["adet"] = (long)RoundMoney(enBedava - alt * kli, 0), ["koli_ici"] = kli,
                    ["miktar"] = enBedava, ["birim_fiyat"] = 0m, ["iskonto1"] = 0m,
                    ["iskonto2"] = 0m, ["genel_iskonto"] = 0m, ["kampanya_iskonto"] = 0m,
                    ["ek_iskonto"] = 0m, ["kdv_orani"] = kdv, ["brut_tutar"] = 0m,
                    ["net_tutar"] = 0m, ["kdv_tutar"] = 0m, ["bedava_mi"] = 1L,
                    ["kampanya_id"] = en.Id, ["fiyat_elle"] = 0L });
            }
        }
        // Only lines without any campaign count toward the order threshold, so discounted lines
        // cannot lift the order over it.
        decimal oden = sonuc.Odenen.Where(r => r["kampanya_id"] == null).Sum(r => r.Ondalik("net_tutar"));
        Kayit? esikK = null;
        // Among threshold campaigns whose minimum is reached, the highest percentage is chosen,
        // and on a tie the first one stays.
        foreach (var k in kamp)
            if (k.Metin("tur") == "tutar_esigi_iskonto" && k.Ondalik("min_siparis_tutari") > 0
                && oden >= k.Ondalik("min_siparis_tutari")
                && k.Ondalik("iskonto_yuzde") > (esikK?.Ondalik("iskonto_yuzde") ?? 0)) esikK = k;
        if (esikK != null)
        {
            decimal yuzde = esikK.Ondalik("iskonto_yuzde");
            foreach (var r in sonuc.Odenen)
            {
                // Campaigns never stack: free-goods lines keep their gift, and a line whose own
                // percentage is equal or higher keeps it.
                if (r.Metin("_kampanya_tur") == "koli_bedava" || yuzde <= r.Ondalik("kampanya_iskonto")) continue;
                r["kampanya_iskonto"] = yuzde;
                r["kampanya_id"] = esikK.Id;
                r["_kampanya_tur"] = "tutar_esigi_iskonto";
                // Net is recomputed from quantity times the rounded unit price, the same base as
                // the first pass, with the threshold percentage in place of the line campaign.
                r["net_tutar"] = NetHesapla(r.Ondalik("miktar") * r.Ondalik("birim_fiyat"),
                    r.Ondalik("iskonto1"), r.Ondalik("iskonto2"), r.Ondalik("genel_iskonto"),
                    yuzde, r.Ondalik("ek_iskonto"));
                r["kdv_tutar"] = RoundMoney(r.Ondalik("net_tutar") * r.Ondalik("kdv_orani") / 100, 2);
            }
        }
        // The totals are summed from per-line values: the discount total is gross minus net, so it
        // covers all discount kinds together, and the free lines in Bedava carry only zero
        // amounts.
        decimal brutToplam = sonuc.Odenen.Sum(r => r.Ondalik("brut_tutar"));
        decimal netToplam = sonuc.Odenen.Sum(r => r.Ondalik("net_tutar"));
        decimal kdvToplam = sonuc.Odenen.Sum(r => r.Ondalik("kdv_tutar"));
        sonuc.AraToplam = RoundMoney(brutToplam, 2);
        sonuc.NetToplam = RoundMoney(netToplam, 2);
        sonuc.KdvToplam = RoundMoney(kdvToplam, 2);
        sonuc.IskontoToplam = RoundMoney(brutToplam - netToplam, 2);
        sonuc.GenelToplam = RoundMoney(netToplam + kdvToplam, 2);
        return sonuc;
    }

    /// <summary>Kalem kolonlarına indirilmiş yeni satır.</summary>
    public static Kayit KalemDb(Kayit r)
    {
        var d = new Kayit();
        // Only keys listed in KalemKolonlari that are present on the row are copied; any other key
        // is left out.
        foreach (string k in KalemKolonlari) if (r.ContainsKey(k)) d[k] = r[k];
        return d;
    }

    /// <summary>İstemci önizlemesinin sunucu karşılığı olup olmadığının imzası — satır
    /// sırasından bağımsızdır.</summary>
    public static string KalemImzasi(IEnumerable<Kayit> satirlar)
    {
        // Each row with a product becomes "product|boxes|pieces|extra discount|manual flag|price";
        // the price part is "0" unless the row is manual, so a recalculated price does not change
        // the signature.
        var parcalar = new List<string>();
        foreach (var r in satirlar)
            if (!r.Bos("urun_id"))
            {
                long elle = r.Tam("fiyat_elle");
                parcalar.Add(string.Join("|", r.Tam("urun_id").ToString(Inv), r.Tam("koli").ToString(Inv),
                    r.Tam("adet").ToString(Inv), FormatFixed(r.Ondalik("ek_iskonto"), 2),
                    elle.ToString(Inv), elle != 0 ? FormatFixed(r.Ondalik("birim_fiyat"), 2) : "0"));
            }
        // Ordinal sorting makes the result independent of row order and culture.
        parcalar.Sort(StringComparer.Ordinal);
        return string.Join(";", parcalar);
    }

    #endregion

    #region KATALOG

    /// <summary>Müşterinin fiyat listeleri ve erişebildiği kampanyalarla birleştirilmiş katalog.</summary>
    public static KatalogVerisi KatalogVeri(Uygulama app, Kayit m, bool b2b = false)
    {
        var fiyatlar = MusteriFiyatlari(app, m);
        var kamp = Kampanyalar(app, m, b2b);
        var sorgu = new Kosul { ["aktif"] = 1 };
        if (b2b) sorgu["b2b_goster"] = 1;
        var urunler = new List<KatalogUrunu>();
        // Only active products are listed (and only those marked for B2B when b2b is set), sorted
        // by category and then name, with at most 2000 rows.
        foreach (var u in app.Listele("urun", sorgu, "kategori ASC, ad ASC", 2000))
        {
            // Each product gets the per-line campaigns that apply to it, coded "b" for free goods
            // and "y" for percentage; the unit defaults to "koli".
            var km = kamp.Where(k =>
            {
                string t = k.Metin("tur");
                return (t == "koli_bedava" || t == "yuzde_iskonto") && KampanyaUruneUygun(k, u);
            }).Select(k => new KatalogKampanya(
                k.Id, k.Metin("tur") == "koli_bedava" ? "b" : "y", k.Ondalik("iskonto_yuzde"),
                k.MetinVeyaNull("miktar_birimi") ?? "koli", k.Ondalik("kosul_miktar"), k.Ondalik("bedava_miktar"), k.Metin("ad"))).ToList();
            // A product without tiers gets an empty list, which makes KatalogFiyat fall back to
            // the list price.
            var fiyat = fiyatlar.Kademeler.TryGetValue(u.Id, out var kd) ? kd : new List<Kademe>();
            // Stock status is "yok" at or below zero, "az" at or below min_stok, and "var"
            // otherwise.
            decimal stok = u.Ondalik("stok_miktari");
            urunler.Add(new KatalogUrunu(
                u.Id, u.Metin("kod"), u.Metin("ad"), u.Metin("marka"), u.Metin("kategori"),
                Math.Max(1, u.Tam("koli_ici")), u.Ondalik("kdv_orani"), u.Ondalik("liste_fiyati"),
                u.Metin("birim"), fiyat, km,
                stok <= 0 ? "yok" : stok <= u.Ondalik("min_stok") ? "az" : "var",
                u.Metin("resim"), u.Metin("barkod")));
        }
        // Threshold campaigns depend on the order total and are sent as a separate list.
        var esikler = kamp.Where(k => k.Metin("tur") == "tutar_esigi_iskonto")
            .Select(k => new KatalogEsik(k.Id, k.Ondalik("min_siparis_tutari"), k.Ondalik("iskonto_yuzde"), k.Metin("ad"))).ToList();
        return new KatalogVerisi(m.Ondalik("genel_iskonto"), fiyatlar.Surum, urunler, esikler);
    }

    /// <summary>Katalog ürününün koli içi miktarına düşen kademe fiyatı ve iskontolu net fiyatı.</summary>
    public static (decimal birim, decimal net, bool iskonto) KatalogFiyat(KatalogUrunu u, decimal genel)
    {
        decimal brut = u.ListeFiyati; decimal i1 = 0, i2 = 0;
        // The first tier whose minimum is at most one pack wins, so tier order decides the result;
        // the 0.0001 tolerance absorbs decimal noise.
        foreach (var k in u.PriceTiers) if (k.Min <= u.PackSize + 0.0001m) { (brut, i1, i2) = (k.Fiyat, k.Iskonto1, k.Iskonto2); break; }
        decimal net = brut * (1 - i1 / 100) * (1 - i2 / 100) * (1 - genel / 100);
        // The flag is true when any of the two tier discounts or the general discount is above
        // zero.
        return (brut, net, i1 > 0 || i2 > 0 || genel > 0);
    }

    /// <summary>Kampanyanın ürün kartındaki özet satırı.</summary>
    public static string KampanyaMetni(KatalogKampanya k)
    {
        // Any unit other than "adet" is shown as "koli".
        string b = k.Birim == "adet" ? "adet" : "koli";
        return k.Type == "b"
            ? Tr.SayiKisa(k.Kosul, 4) + " " + b + " alana " + Tr.SayiKisa(k.Bedava, 4) + " " + b + " bedava"
            : "%" + Tr.SayiKisa(k.IskontoYuzde, 2) + " kampanya" + (k.Kosul > 0 ? " (" + Tr.SayiKisa(k.Kosul, 4) + " " + b + " ve üzeri)" : "");
    }

    #endregion

    #region RESİM — data URL'DEN DOSYAYA, VALIDASYONLU

    /// <summary>
    /// Only the png, jpg/jpeg and webp base64 prefixes are accepted.
    /// </summary>
    static readonly Regex DataRe = new("^data:image/(png|jpe?g|webp);base64,", RegexOptions.Compiled);

    /// <summary>
    /// Data URL olarak gelen resmi, imza baytlarını doğrulayarak dosya olarak kaydeder.
    /// Geçersiz resimde null.
    /// </summary>
    public static string? DataUrlKaydet(Uygulama app, string? veri, string klasor, string ad)
    {
        if (string.IsNullOrEmpty(veri)) return null;
        var eslesen = DataRe.Match(veri);
        if (!eslesen.Success) return null;
        byte[] bayt;
        // Everything after the first comma is decoded, and invalid base64 gives null instead of an
        // exception.
        try { bayt = Convert.FromBase64String(veri[(veri.IndexOf(',') + 1)..]); }
        catch (FormatException) { return null; }
        // Data below 64 bytes or above 8 MiB is refused, as is data whose leading bytes match none
        // of the three image signatures.
        if (bayt.Length < 64 || bayt.Length > 8 * 1024 * 1024 || !ResimMi(bayt)) return null;
        // Both jpg and jpeg map to the jpg extension.
        string uzanti = eslesen.Groups[1].Value == "png" ? "png" : eslesen.Groups[1].Value == "webp" ? "webp" : "jpg";
        // A uniquely named temp file is written because DosyaKaydet takes a file path.
        string gecici = Path.Combine(Path.GetTempPath(), "sd-" + Guid.NewGuid().ToString("N") + "." + uzanti);
        File.WriteAllBytes(gecici, bayt);
        // The temp file is deleted in finally even if saving throws, and a failed delete is
        // ignored.
        try { return app.DosyaKaydet(gecici, klasor, true, ad + "." + uzanti); }
        finally { try { File.Delete(gecici); } catch (IOException) { } }
    }

    /// <summary>
    /// Checks the PNG signature, the JPEG start marker, or a RIFF header with WEBP at offset 8,
    /// each with a minimum length.
    /// </summary>
    static bool ResimMi(byte[] b) =>
        (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
        || (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF)
        || (b.Length > 12 && b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50);

    /// <summary>PNG baytlarından data URL.</summary>
    public static string DataUrl(byte[] png) =>
        "data:image/png;base64," + Convert.ToBase64String(png);

    #endregion

    /// <summary>İstemcinin gönderdiği zaman: geçerli, en çok 10 dakika ileride ve en çok
    /// 14 gün geride — aksi hâlde şimdiki zaman.</summary>
    public static string ZamanCoz(object? deger)
    {
        // Replacing 'T' with a space lets ISO-style input parse; any non-string input gives null
        // and so the current time.
        var zaman = deger is string metin ? Alan.TarihSaatCoz(metin.Replace('T', ' ')) : null;
        var simdi = Saat.Simdi;
        // Values more than 600 seconds ahead or more than 14 days behind are replaced with the
        // current time.
        if (zaman == null || Karsilastir(zaman, simdi.AddSeconds(600).ToString("yyyy-MM-dd HH:mm:ss", Inv)) > 0
            || Karsilastir(zaman, simdi.AddDays(-14).ToString("yyyy-MM-dd HH:mm:ss", Inv)) < 0)
            return Tr.Simdi();
        return zaman;
    }

    /// <summary>Ürün id → değer sözlüğü; id olmayan anahtarlar atlanır.</summary>
    static OrderedDictionary<long, object?> UrunSozlugu(object? d)
    {
        var sonuc = new OrderedDictionary<long, object?>();
        // Non-dictionary input yields an empty result, and keys that do not parse as integers are
        // skipped.
        if (d is not System.Collections.IDictionary s) return sonuc;
        foreach (System.Collections.DictionaryEntry giris in s)
            if (long.TryParse(Cevir.Metin(giris.Key), System.Globalization.NumberStyles.Integer, Inv, out long id))
                sonuc[id] = giris.Value;
        return sonuc;
    }

    /// <summary>
    /// Sipariş formu → satır kayıtları (koli/adet ürün bazında).
    /// izinliUrunler verilirse yalnız o ürünler alınır.
    /// </summary>
    public static List<Kayit> PostSatirlar(IReadOnlyDictionary<string, object?> v, decimal ekIskonto = 0m,
        ICollection<long>? izinliUrunler = null)
    {
        var koliler = UrunSozlugu(v.TryGetValue("koli", out var ko) ? ko : null);
        var adetler = UrunSozlugu(v.TryGetValue("adet", out var ad) ? ad : null);
        // The ids are the union of both maps without repeats: box keys first, then keys that
        // appear only in the piece map.
        var urunIds = koliler.Keys.Concat(adetler.Keys.Where(x => !koliler.ContainsKey(x))).ToList();
        var satirlar = new List<Kayit>();
        foreach (var id in urunIds)
        {
            // Values are truncated toward zero and clamped, boxes to 0..9999 and pieces to
            // 0..99999, so 2.9 becomes 2 and -3 becomes 0.
            long koli = Math.Max(0, Math.Min(9999, (long)decimal.Truncate(ToDecimal(koliler.TryGetValue(id, out var kv) ? kv : 0))));
            long adet = Math.Max(0, Math.Min(99999, (long)decimal.Truncate(ToDecimal(adetler.TryGetValue(id, out var av) ? av : 0))));
            // Non-positive ids, lines with zero boxes and pieces, and ids outside izinliUrunler
            // are dropped.
            if (id > 0 && (koli != 0 || adet != 0) && (izinliUrunler == null || izinliUrunler.Contains(id)))
                satirlar.Add(new Kayit { ["urun_id"] = id, ["koli"] = koli, ["adet"] = adet, ["ek_iskonto"] = ekIskonto });
        }
        return satirlar;
    }

    #region ZİYARET — sonuç birleştirme

    /// <summary>Ziyaret kaydı: aynı gün aynı müşteriye iki ziyaret yapılmaz — ikincisi mevcudu GÜNCELLER.
    /// Sonuç birleşmesi: sipariş + tahsilat "siparis_tahsilat", nedenler daha güçlü nedene kayar.</summary>
    public static long SahaZiyaret(Uygulama app, long plasiyerId, long musteriId, string zaman,
        string sonuc, Konum konum, bool cevrimdisi)
    {
        // Same-day matching uses the date part of zaman and takes that day's newest visit for this
        // salesperson and customer.
        string tarih = DatePart(zaman);
        var mevcut = app.Db.Satir(
            "SELECT * FROM `ziyaret` WHERE `plasiyer_id` = ? AND `musteri_id` = ? AND `tarih_saat` BETWEEN ? AND ? ORDER BY `id` DESC LIMIT 1",
            plasiyerId, musteriId, tarih + " 00:00:00", tarih + " 23:59:59");
        if (mevcut != null)
        {
            string eski = mevcut.Metin("sonuc");
            string birlesik = eski;
            // An order plus a collection, in either order, becomes "siparis_tahsilat"; a weak
            // no-sale result is replaced by the new one; any other stored result is kept.
            if ((sonuc == "siparis_alindi" && eski == "tahsilat_yapildi") ||
                (sonuc == "tahsilat_yapildi" && eski == "siparis_alindi")) birlesik = "siparis_tahsilat";
            else if (eski is "siparis_yok" or "isyeri_kapali" or "yetkili_yok") birlesik = sonuc;
            // The row is written only when the result changes, and the existing id is returned in
            // both cases.
            if (birlesik != eski)
                app.Kaydet("ziyaret", new Kayit { ["sonuc"] = birlesik }, mevcut.Id, null,
                    KaydetSecenek.DenetimsizSecenek);
            return mevcut.Id;
        }
        // Only a new visit stores location and offline data, and an offline-created visit gets the
        // current time as its sync time.
        return app.Kaydet("ziyaret", new Kayit
        {
            ["tarih_saat"] = zaman, ["plasiyer_id"] = plasiyerId, ["musteri_id"] = musteriId,
            ["sonuc"] = sonuc, ["enlem"] = konum.Enlem, ["boylam"] = konum.Boylam,
            ["konum_dogrulugu_m"] = konum.Dogruluk, ["cevrimdisi_olusturuldu"] = cevrimdisi ? 1L : 0L,
            ["senkron_zamani"] = cevrimdisi ? Tr.Simdi() : null
        }, null, null, KaydetSecenek.SessizSecenek);
    }

    #endregion
}
