using System.Globalization;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SahaDefter;

/// <summary>
/// Saha Defter eklentisi — ortak yardımcılar, iş kuralları ve paylaşılan bellek.
/// </summary>
public static partial class SalesRules
{
    /// <summary>Sıralı sözlük kurar.</summary>
    private static OrderedDictionary<string, string> ToOrderedMap(
        params (string Anahtar, string Etiket)[] ogeler)
    {
        // Ordinal keys are case-sensitive and culture-independent. A repeated key replaces its
        // label but keeps the position where it first appeared.
        var sonuc = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (anahtar, etiket) in ogeler) sonuc[anahtar] = etiket;
        return sonuc;
    }

    /// <summary>Rolün yetki sırası; tanımsız roller 0.</summary>
    public static int RolSira(string rol) => rol switch
    {
        "plasiyer" => 0,
        "satis_muduru" => 1,
        "yonetici" => 2,
        _ => 0,
    };

    /// <summary>Anahtarın etiketi; tanımsız anahtar kendisini, null anahtar boş metni döndürür.</summary>
    public static string Etiket(IReadOnlyDictionary<string, string> sozluk, string? anahtar)
        => anahtar is null ? string.Empty : sozluk.TryGetValue(anahtar, out var e) ? e : anahtar;

    /// <summary>Geçerli kullanıcının rolü; yoksa boş.</summary>
    public static string CurrentRole(Uygulama app) => app.Kimlik.Rol ?? string.Empty;

    /// <summary>Geçerli kullanıcı plasiyer mi?</summary>
    public static bool PlasiyerRolu(Uygulama app) => CurrentRole(app) == "plasiyer";

    /// <summary>Geçerli kullanıcı yönetici (ya da sistem) mi?</summary>
    public static bool YoneticiVeyaSistem(Uygulama app)
        => CurrentRole(app) is "yonetici" or "";

    /// <summary>Aktif kimliğe bağlı plasiyer kaydı (rolden bağımsız).</summary>
    public static Kayit? AktifPlasiyer(Uygulama app)
    {
        // A missing or zero user id means there is no identity to match, so there is no lookup.
        var kullanici = app.Kimlik.KullaniciId ?? 0;
        if (kullanici == 0) return null;
        // Prefers an active record, then the lowest id. An inactive record is still returned when
        // it is the only match.
        var plasiyerId = app.Db.DegerTam(
            "SELECT `id` FROM `plasiyer` WHERE `kullanici_id` = ? " +
            "ORDER BY `aktif` DESC, `id` ASC LIMIT 1",
            kullanici);
        return plasiyerId == 0 ? null : app.Bul("plasiyer", plasiyerId);
    }

    /// <summary>Aktif plasiyer kimliği; bağlı plasiyer yoksa 0 — hiçbir satıra eşleşmez.</summary>
    public static long AktifPlasiyerId(Uygulama app) => AktifPlasiyer(app)?.Id ?? 0L;

    /// <summary>
    /// Plasiyer rolü için liste kısıtı (satır-seviyesi yetki). -1 tüm sorgularda hiç kayıt
    /// döndürmeyen nöbetçi kimlik; böylece yetkisiz liste boş kalır, onun yerine tüm müşteriler gelmez.
    /// </summary>
    public static Kosul? ListeKosulu(Uygulama app, string alan = "plasiyer_id")
    {
        if (!PlasiyerRolu(app)) return null;
        var plasiyerId = AktifPlasiyerId(app);
        return new Kosul { [alan] = plasiyerId != 0 ? plasiyerId : -1L };
    }

    /// <summary>Uygulamaya bağlı bellekten değer okur; yoksa null.</summary>
    public static object? Bayrak(Uygulama app, string anahtar)
        => Bellek.GetOrCreateValue(app).TryGetValue(anahtar, out var d) ? d : null;

    /// <summary>Uygulamaya bağlı belleğe değer yazar.</summary>
    public static void BayrakYaz(Uygulama app, string anahtar, object? deger)
        => Bellek.GetOrCreateValue(app)[anahtar] = deger;

    /// <summary>Değeri sayıya çevirir; küme (dizi) gelirse 0.</summary>
    public static decimal ToDecimal(object? d)
        => d is System.Collections.IEnumerable and not string ? 0m : Tr.SayiCoz(d) ?? 0m;

    public static string? MetinAl(IReadOnlyDictionary<string, object?> v, string k, int uzunluk = 255)
    {
        // Collections are rejected here rather than flattened to text. Null values and missing
        // keys also yield null.
        if (!v.TryGetValue(k, out var d) || d is null or (System.Collections.IEnumerable and not string))
            return null;
        var m = Cevir.Metin(d).Trim();
        // Values that are empty or whitespace-only after trimming count as absent. Longer values
        // are cut to uzunluk.
        return m.Length > 0 ? Tr.Kisalt(m, uzunluk) : null;
    }

    /// <summary>Tarihten gün kodu (pzt…paz); gelmezse bugün.</summary>
    public static string DayCode(string? tarih)
        => new[] { "pzt", "sal", "car", "per", "cum", "cmt", "paz" }[
            Tr.IsoGun(Tr.TarihCoz(DatePart(tarih)) ?? Saat.Bugun) - 1];

    /// <summary>İki nokta arası haversine mesafe (m).</summary>
    public static double Mesafe(double e1, double b1, double e2, double b2)
    {
        // Degrees-to-radians factor.
        const double r = Math.PI / 180;
        var m = Math.Pow(Math.Sin((e2 - e1) * r / 2), 2)
                + Math.Cos(e1 * r) * Math.Cos(e2 * r) * Math.Pow(Math.Sin((b2 - b1) * r / 2), 2);
        // 12742000 is 2 × 6371 km, the mean Earth diameter in metres. Min(1, …) clamps
        // floating-point overshoot so Asin never returns NaN.
        return 12742000 * Math.Asin(Math.Min(1, Math.Sqrt(m)));
    }

    /// <summary>Yeni UUID (36 karakter, tireli).</summary>
    public static string NewUuid() => Guid.NewGuid().ToString("D");

    /// <summary>"%10 + %5" ya da "—" — satır birleşimi.</summary>
    public static string IskontoMetni(Kayit k)
    {
        var p = new List<string>();
        // Fixed order, and only positive rates are listed. For example, iskonto1=10 and iskonto2=5
        // give "%10 + %5".
        foreach (var alan in new[] { "iskonto1", "iskonto2", "genel_iskonto",
                 "kampanya_iskonto", "ek_iskonto" })
        {
            var y = k.Ondalik(alan);
            if (y > 0) p.Add("%" + Tr.SayiKisa(y, 2));
        }
        return p.Count > 0 ? string.Join(" + ", p) : "—";
    }

    // ---- Stok, cari bakiye, müşteri özetleri + liste türetimi --------------------

    /// <summary>Stok miktarını atomik artırır/eksiltir (işaretli).</summary>
    public static void StokEkle(Uygulama app, long urunId, decimal miktar)
    {
        // Near-zero changes are skipped. The increment happens inside one UPDATE, so concurrent
        // calls don't overwrite each other, and a NULL stock counts as 0.
        if (urunId != 0 && Math.Abs(miktar) > 0.0001m)
            app.Db.Sorgu(
                "UPDATE `urun` SET `stok_miktari` = COALESCE(`stok_miktari`, 0) + ? WHERE `id` = ?",
                miktar, urunId);
    }

    /// <summary>Müşteri bakiyesine işaretli tutar ekler.</summary>
    public static void BakiyeEkle(Uygulama app, long musteriId, decimal tutar)
    {
        // Amounts under half a cent are ignored. Both the delta and the stored result are rounded
        // to 2 places.
        if (musteriId != 0 && Math.Abs(tutar) >= 0.005m)
            app.Db.Sorgu(
                "UPDATE `musteri` SET `bakiye` = ROUND(COALESCE(`bakiye`, 0) + ?, 2), " +
                "`guncelleme` = ? WHERE `id` = ?",
                RoundMoney(tutar, 2), Tr.Simdi(), musteriId);
    }

    /// <summary>
    /// Kaydın cariye yansıyan tutarını hedefe eşitler. Aynı müşteriyse fark yazılır; müşteri
    /// değişirse eski müşteriden önceki etki çıkarılıp yeni müşteriye hedef yazılır.
    /// </summary>
    public static void CariEsitle(Uygulama app, string veri, Kayit kayit,
                                  Kayit? eski, string musteriAlan, decimal hedef)
    {
        var id = kayit.Id;
        // Reads the effect already applied to this row. It must come before any write.
        var su = RoundMoney(app.Db.DegerOndalik("SELECT COALESCE(`cari_etki`, 0) FROM " +
            app.Db.Q(veri) + " WHERE `id` = ?", id), 2);
        hedef = RoundMoney(hedef, 2);
        var yeni = kayit.Tam(musteriAlan);
        // With no previous record, the customer is treated as unchanged. A previous customer of 0
        // also takes the difference path.
        var onceki = eski?.Tam(musteriAlan) ?? yeni;
        // Customer moved, e.g. from A to B with su=100 and hedef=120: A gets −100, B gets +120.
        // Same customer: only +20 is written.
        if (onceki != 0 && onceki != yeni)
        {
            BakiyeEkle(app, onceki, -su);
            BakiyeEkle(app, yeni, hedef);
        }
        else if (Math.Abs(hedef - su) >= 0.005m)
            BakiyeEkle(app, yeni, hedef - su);
        // cari_etki is stored only when it changes. This keeps it equal to what has been posted to
        // the balance.
        if (Math.Abs(hedef - su) >= 0.005m)
            app.Db.Guncelle(veri, new Kayit { ["cari_etki"] = hedef }, id);
    }

    /// <summary>Doğrudan silinen/iptal edilen belgenin cari etkisini geri alır.</summary>
    public static void CariGeriAl(Uygulama app, Kayit kayit, string musteriAlan)
        => BakiyeEkle(app, kayit.Tam(musteriAlan), -kayit.Ondalik("cari_etki"));

    /// <summary>
    /// Müşteri kartındaki türetilen alanları (son_siparis_tarihi,
    /// karsiliksiz_sayisi_12ay) veriden yeniden kurar.
    /// </summary>
    public static void MusteriYenile(Uygulama app, long musteriId)
    {
        if (musteriId == 0) return;
        // Cancelled and draft orders don't count toward the last order date.
        var son = app.Db.DegerMetin(
            "SELECT MAX(`tarih_saat`) FROM `siparis` WHERE `musteri_id` = ? " +
            "AND `durum` NOT IN ('iptal', 'taslak')",
            musteriId);
        // Bounced-cheque window is the last 365 days, with the boundary day included.
        var sayi = app.Db.DegerTam(
            "SELECT COUNT(*) FROM `cek_senet` WHERE `ciranta_musteri_id` = ? " +
            "AND `durum` = 'karsiliksiz' AND `karsiliksiz_tarihi` >= ?",
            musteriId, Tr.TarihEkle(Tr.Bugun(), -365, "day"));
        app.Db.Guncelle("musteri", new Kayit
        {
            ["son_siparis_tarihi"] = string.IsNullOrEmpty(son) ? null : DatePart(son),
            ["karsiliksiz_sayisi_12ay"] = sayi,
        }, musteriId);
    }

    /// <summary>Sıfırdan uzağa yuvarlama.</summary>
    public static decimal RoundMoney(decimal x, int basamak)
        => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Tarih-saat metninin gün kısmı (ilk 10 karakter); daha kısaysa kendisi.</summary>
    public static string DatePart(string? s)
        => string.IsNullOrEmpty(s) ? string.Empty : s.Length < 10 ? s : s[..10];

    /// <summary>Tarih/zaman karakter karşılaştırması — ISO biçimli tarihlerde tarih sırasıdır.</summary>
    public static int Karsilastir(string? a, string? b)
        => string.CompareOrdinal(a ?? string.Empty, b ?? string.Empty);

    /// <summary>Sayıyı nokta ondalıklı sabit biçime çevirir.</summary>
    public static string FormatFixed(decimal x, int basamak = 2)
    {
        var y = RoundMoney(x, basamak);
        // The '#' pattern drops trailing zeros: 12.50 → "12.5" and 3.00 → "3". Equal amounts
        // therefore always produce the same text.
        return y.ToString(basamak > 0 ? "0." + new string('#', basamak) : "0", Inv);
    }

    /// <summary>"1,2" → [1, 2]; geçersiz ve sıfır değerler atlanır.</summary>
    public static List<long> IdListesi(string? s)
        => ((s ?? string.Empty).Split(','))
            .Select(p => long.TryParse(p.Trim(), NumberStyles.Integer, Inv, out var n) ? n : 0L)
            .Where(n => n != 0)
            .ToList();

    /// <summary>Bir müşterinin ürün satırlarında fiyatlayabildiği liste/kademe/iskonto setini döner.</summary>
    public static FiyatBilgisi MusteriFiyatlari(Uygulama app, Kayit musteri,
                                                string? tarih = null)
    {
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        var sira = new OrderedDictionary<long, Kayit>();

        // Dates are compared as text, so they must be ISO-formatted. Both start and end are
        // inclusive, and an empty bound means unlimited.
        bool Gecerli(Kayit z)
            => z.Tam("aktif") == 1 &&
               (z.Bos("baslangic") || Karsilastir(z.Metin("baslangic"), tarih) <= 0) &&
               (z.Bos("bitis") || Karsilastir(z.Metin("bitis"), tarih) >= 0);

        void Ekle(Kayit liste)
        {
            // Insertion order is priority: customer-specific lists (newest first), then the
            // assigned list, then channel lists, then "tumu". A list already present keeps its
            // earlier, higher position.
            if (Gecerli(liste) && !sira.ContainsKey(liste.Id))
                sira[liste.Id] = liste;
        }

        var musteriId = musteri.Tam("id");
        // An id of 0 skips customer-specific lists.
        if (musteriId != 0)
            foreach (var l in app.Listele("fiyat_listesi",
                         new Kosul { ["musteri_id"] = musteriId, ["aktif"] = 1 }, "id DESC"))
                Ekle(l);

        if (!musteri.Bos("fiyat_listesi_id"))
        {
            var atanan = app.Bul("fiyat_listesi", musteri.Tam("fiyat_listesi_id"));
            if (atanan is not null) Ekle(atanan);
        }

        if (!musteri.Bos("kanal"))
            foreach (var l in app.Listele("fiyat_listesi",
                         new Kosul { ["musteri_id"] = null!, ["kanal"] = musteri.Metin("kanal"),
                                     ["aktif"] = 1 }, "id DESC"))
                Ekle(l);

        foreach (var l in app.Listele("fiyat_listesi",
                     new Kosul { ["musteri_id"] = null!, ["kanal"] = "tumu", ["aktif"] = 1 },
                     "id DESC"))
            Ekle(l);

        var fiyat = new FiyatBilgisi();
        fiyat.Listeler.AddRange(sira.Values);
        // With no valid list there are no tiers and Surum stays at its default.
        if (sira.Count == 0) return fiyat;

        var kalemler = new Dictionary<long, List<Kayit>>();
        foreach (var k in app.Listele("fiyat_listesi_kalem",
                     new Kosul { ["fiyat_listesi_id"] = sira.Keys.ToList() }, "id ASC"))
        {
            var fid = k.Tam("fiyat_listesi_id");
            if (!kalemler.TryGetValue(fid, out var l))
                kalemler[fid] = l = [];
            l.Add(k);
        }

        foreach (var (lid, liste) in sira)
        {
            // Surum is the highest version among all contributing lists.
            fiyat.Surum = Math.Max(fiyat.Surum, liste.Tam("surum"));
            // Each list's tiers go largest threshold first. Per product, higher-priority lists'
            // tiers come before lower ones.
            foreach (var k in (kalemler.TryGetValue(lid, out var ks) ? ks : [])
                              .OrderByDescending(z => z.Ondalik("min_miktar")).ToList())
            {
                var urun = k.Tam("urun_id");
                if (!fiyat.Kademeler.TryGetValue(urun, out var d))
                    fiyat.Kademeler[urun] = d = [];
                d.Add(new Kademe(k.Ondalik("min_miktar"), k.Ondalik("birim_fiyat"),
                    k.Ondalik("iskonto1"), k.Ondalik("iskonto2"),
                    lid, liste.Metin("ad"), liste.Tam("surum")));
            }
        }
        return fiyat;
    }

    /// <summary>Miktara uyan ilk kademe; yoksa ürün liste fiyatı.</summary>
    public static FiyatSecimi FiyatBul(FiyatBilgisi fiyatlar, Kayit urun, decimal miktar)
    {
        // Takes the first tier whose threshold is within reach. With tiers 10 and 1 and quantity
        // 5, the tier at 1 wins. If every tier of a higher-priority list exceeds the quantity, a
        // lower list's tier is used.
        if (fiyatlar.Kademeler.TryGetValue(urun.Id, out var d))
            foreach (var k in d)
                if (k.Min <= miktar + 0.0001m)
                    return new FiyatSecimi(k.Fiyat, k.Iskonto1, k.Iskonto2, k.ListeId, k.ListeAd, k.Surum);

        // Fallback has no discounts, no list id and version 0.
        return new FiyatSecimi(urun.Ondalik("liste_fiyati"), 0m, 0m, null, "Ürün liste fiyatı", 0);
    }

    /// <summary>Fiyat listesi sürümü: yeni kayıtta 1; başlık alanları ya da kalemler değiştiyse bir artar.</summary>
    public static Kayit FiyatListesiOnce(Kayit l, Kayit? eski, Uygulama app,
                                         List<Kayit>? kalemler)
    {
        if (eski is null)
        {
            // New lists always start at version 1, whatever the caller passed.
            l["surum"] = 1L;
            return l;
        }

        // Header fields are compared as text.
        var fark = new[] { "baslangic", "bitis", "aktif", "kanal", "musteri_id" }
            .Any(a => l.Metin(a) != eski.Metin(a));

        // The signature depends on order: reordered items count as a change. FormatFixed makes
        // 12.5 and 12.50 compare equal.
        string Imza(IEnumerable<Kayit> s)
            => string.Join(";", s.Select(k =>
                k.Tam("urun_id").ToString(Inv) + "|" + FormatFixed(k.Ondalik("birim_fiyat")) +
                "|" + FormatFixed(k.Ondalik("iskonto1")) + "|" + FormatFixed(k.Ondalik("iskonto2")) +
                "|" + FormatFixed(k.Ondalik("min_miktar"))));

        // With no item list given, only header fields decide the bump.
        if (kalemler is not null)
            fark = fark || Imza(app.Kalemler("fiyat_listesi", eski.Id)) != Imza(kalemler);

        // The version rises by at most 1 per save.
        l["surum"] = eski.Tam("surum") + (fark ? 1 : 0);
        return l;
    }

    // ---- Kampanyalar --------------------------------------------------------

    /// <summary>Kampanya kaydını doğrular: tipe göre bütünlük (başlangıç ≤ bitiş; koli_bedava için kosul+bedava; iskonto için oran; tutar_esigi için eşik).</summary>
    public static Kayit KampanyaOnce(Kayit k)
    {
        // The date order is checked only when both dates are present.
        if (!k.Bos("baslangic") && !k.Bos("bitis") &&
            Karsilastir(k.Metin("bitis"), k.Metin("baslangic")) < 0)
            throw new Hata("Kampanya bitişi başlangıçtan önce olamaz.");

        var tur = k.Metin("tur");
        // Condition and free quantities are read as whole numbers.
        if (tur == "koli_bedava" &&
            (k.Tam("kosul_miktar") <= 0 || k.Tam("bedava_miktar") <= 0))
            throw new Hata("Koli bedava kampanyasında koşul ve bedava miktarı girilmelidir " +
                           "(ör. 10 koli alana 1 koli).");

        // Both percentage types need a positive rate. The threshold type also needs a minimum
        // amount below.
        if (tur is "yuzde_iskonto" or "tutar_esigi_iskonto" && k.Ondalik("iskonto_yuzde") <= 0)
            throw new Hata("İskonto oranı girilmelidir.");

        if (tur == "tutar_esigi_iskonto" && k.Ondalik("min_siparis_tutari") <= 0)
            throw new Hata("Tutar eşiği kampanyasında en az sipariş tutarı girilmelidir.");

        return k;
    }

    /// <summary>Tarihte geçerli, müşterinin kanalına uyan aktif kampanyalar; b2b istenirse yalnız b2b'de geçerli olanlar.</summary>
    public static List<Kayit> Kampanyalar(Uygulama app, Kayit musteri, bool b2b = false,
                                          string? tarih = null)
    {
        tarih = string.IsNullOrEmpty(tarih) ? Tr.Bugun() : tarih;
        var sonuc = new List<Kayit>();
        foreach (var k in app.Listele("kampanya", new Kosul { ["aktif"] = 1 }, "id ASC"))
        {
            // Start and end are inclusive, and empty bounds mean unlimited.
            if (!k.Bos("baslangic") && Karsilastir(k.Metin("baslangic"), tarih) > 0) continue;
            if (!k.Bos("bitis") && Karsilastir(k.Metin("bitis"), tarih) < 0) continue;
            if (b2b && k.Tam("b2b_gecerli") == 0) continue;
            // Empty entries and "0" are dropped. If nothing remains, the campaign applies to every
            // channel.
            var kanallar = k.Metin("kanallar").Split(',')
                .Where(x => x.Length > 0 && x != "0").ToList();
            if (kanallar.Count == 0 || kanallar.Contains(musteri.Metin("kanal")))
                sonuc.Add(k);
        }
        return sonuc;
    }

    /// <summary>Kampanya uygulama kapsamı — önce ürün, sonra kategori; ikisi de boşsa her ürün.</summary>
    public static bool KampanyaUruneUygun(Kayit k, Kayit urun)
        => !k.Bos("urun_id")
            ? k.Tam("urun_id") == urun.Id
            : k.Bos("kategori") || k.Metin("kategori") == urun.Metin("kategori");

    /// <summary>Kampanya miktarını adede çevirir; birim 'adet' değilse koli içi adetle çarpılır.</summary>
    public static decimal KampanyaBirim(Kayit k, string alan, long koliIci)
    {
        var d = k.Ondalik(alan);
        // A missing unit means koli. For example, 2 with koliIci 12 gives 24 pieces.
        return (k.MetinVeyaNull("miktar_birimi") ?? "koli") == "adet" ? d : d * koliIci;
    }

    // ---- Gösterilen sipariş fiyatı zinciri ------------------------------------

    /// <summary>
    /// Satırın gösterilen net tutarı — iskontolar sırayla uygulanır, sonuç iki basamağa yuvarlanır.
    /// </summary>
    public static decimal NetHesapla(decimal brut, decimal i1, decimal i2, decimal genel,
                                     decimal kamp, decimal ek)
        => RoundMoney(brut * (1 - i1 / 100) * (1 - i2 / 100) * (1 - genel / 100) *
                   (1 - kamp / 100) * (1 - ek / 100), 2);
}
