/*
 * Parses ERP CSV exports and writes customer balances. It validates shipments before save and,
 * after save, refreshes their lines, assigns waybill numbers, moves linked orders forward and
 * recomputes header totals. It builds a picking list by summing the lines of chosen orders per
 * product. It validates returns, prices their lines and opens or closes approval requests.
 * Approved returns are posted to the customer ledger, and to stock for some reasons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CY.Veri;

namespace SahaDefter;

public static partial class SalesRules
{
    // ================================================================== CSV okuma

    /// <summary>Noktalı virgül veya virgüllü, tırnaklı CSV — ERP exportları karışık gelebiliyor.</summary>
    public static List<List<string>> CsvOku(string icerik)
    {
        // Strips a leading byte-order mark so that the first header label still matches a lookup
        // name.
        icerik = icerik.TrimStart('\uFEFF');
        // Trimming first keeps trailing newlines from producing empty rows at the end. The split
        // accepts CRLF, LF and CR line endings in one file.
        var satirlar = Regex.Split(icerik.Trim(), "\r\n|\n|\r").ToList();
        // Regex.Split on an empty string returns one empty element, so empty input is caught here
        // and returns an empty list.
        if (satirlar.Count == 0 || (satirlar.Count == 1 && satirlar[0].Length == 0)) return new();
        // The delimiter is chosen from the first line only, and semicolon wins ties. For example,
        // "a;b,c" gives ';', and a line with neither character also gives ';'.
        char ayrac = satirlar[0].Count(c => c == ';') >= satirlar[0].Count(c => c == ',') ? ';' : ',';
        // Blank lines are dropped. Every cell is trimmed after parsing, so spaces at the edges of
        // quoted text are removed too.
        return satirlar.Where(s => s.Trim().Length > 0)
            .Select(s => CsvSatiri(s, ayrac).Select(x => x.Trim()).ToList()).ToList();
    }

    /// <summary>
    /// Splits one line with a small state machine, where tirnak is true while inside a quoted
    /// field.
    /// </summary>
    static List<string> CsvSatiri(string satir, char ayrac)
    {
        var r = new List<string>(); var b = new StringBuilder(); bool tirnak = false;
        for (int i = 0; i < satir.Length; i++)
        {
            char c = satir[i];
            if (tirnak)
            {
                // Inside quotes, a doubled quote adds one literal quote and skips the second
                // character, so "a""b" yields a"b. A single quote closes the field.
                if (c == '"' && i + 1 < satir.Length && satir[i + 1] == '"') { b.Append('"'); i++; }
                else if (c == '"') tirnak = false;
                else b.Append(c);
            }
            else if (c == '"' && b.ToString().Trim().Length == 0) { b.Clear(); tirnak = true; }
            else if (c == ayrac) { r.Add(b.ToString()); b.Clear(); }
            else b.Append(c);
        }
        // The last field is added after the loop. A line ending in the delimiter therefore gets an
        // empty final field.
        r.Add(b.ToString());
        return r;
    }

    /// <summary>CSV başlıklarının sütun sırası.</summary>
    sealed class ColumnMap
    {
        /// <summary>
        /// Holds the normalised header labels, where each label's position is its column index.
        /// </summary>
        public List<string> Labels { get; init; } = [];

        /// <summary>Adlardan ilk bulunanın sütunu (adların sırasıyla).</summary>
        public int? FindFirstIndex(string[] adlar)
        {
            // Names are tried in the caller's order, not column order. If both "kod" and
            // "cari_kodu" exist, the column of "cari_kodu" is returned.
            foreach (var ad in adlar)
                if (Labels.IndexOf(ad) is >= 0 and var i) return i;
            return null;
        }
    }

    /// <summary>
    /// Returns the number of customers updated, the bad rows by file line and the codes that match
    /// no customer.
    /// </summary>
    public static ErpBakiyeSonucu ErpBakiyeIce(Uygulama app, string icerik)
    {
        var satirlar = CsvOku(icerik);
        var s = new ErpBakiyeSonucu(0, new(), new());
        if (satirlar.Count == 0) return s;

        // Headers pass through Tr.KisaAdYap with "_", so the names looked up below must be in that
        // form.
        var kolonlar = new ColumnMap { Labels = satirlar[0].Select(b => Tr.KisaAdYap(b, "_")).ToList() };
        int? iKod = kolonlar.FindFirstIndex(new[] { "cari_kodu", "cari_kod", "kod" });
        int? iBakiye = kolonlar.FindFirstIndex(new[] { "bakiye" });
        int? iGecmis = kolonlar.FindFirstIndex(new[] { "vadesi_gecmis", "gecmis" });
        int? iVade = kolonlar.FindFirstIndex(new[] { "en_eski_vade", "eski_vade", "vade" });
        if (iVade == iGecmis) iVade = null;
        var veri = satirlar.Skip(1).ToList();
        // This is the 1-based file line of veri[0], used in error text. With a header, data row 0
        // is reported as "2. satır".
        int ilkSatir = 2;

        // If either the code or the balance column is missing, the file is read as headerless with
        // fixed columns 0–3, and its first row is processed as data.
        if (iKod is null || iBakiye is null)
        {
            // Başlık yok — sütun sırası sabit.
            (iKod, iBakiye, iGecmis, iVade) = (0, 1, 2, 3);
            veri = satirlar; ilkSatir = 1;
        }

        int n = 0;
        for (int r = 0; r < veri.Count; r++)
        {
            var row = veri[r];
            // Short rows give an empty code or a null balance instead of an index error, and they
            // are recorded as bad.
            string kod = iKod.Value < row.Count ? row[iKod.Value].Trim() : "";
            decimal? bakiye = iBakiye.Value < row.Count ? Tr.SayiCoz(row[iBakiye.Value]) : null;
            if (kod.Length == 0 || bakiye is null) { s.Hatali.Add(r + ilkSatir + ". satır"); continue; }
            // An id of 0 from the lookup is treated as no matching customer.
            long id = app.Db.DegerTam("SELECT `id` FROM `musteri` WHERE `kod` = ?", kod);
            if (id == 0) { s.Bulunamayan.Add(kod); continue; }
            var alan = new Kayit { ["bakiye"] = RoundMoney(bakiye.Value, 2), ["guncelleme"] = Tr.Simdi() };
            // Optional columns are written only when they exist in this row. Otherwise the stored
            // values are left untouched.
            if (iGecmis is int gi && gi < row.Count) alan["erp_vadesi_gecmis"] = Tr.SayiCoz(row[gi]);
            if (iVade is int vi && vi < row.Count) alan["erp_en_eski_vade"] = Alan.TarihCoz(row[vi]);
            app.Db.Guncelle("musteri", alan, id);
            n++;
        }
        // The with-expression copies the result record and sets the count of updated rows.
        return s with { Guncellenen = n };
    }

    // ---- sevkiyat ----

    // Durum geri gidemez.
    static int SevkSira(string d) => d switch {
        "planlandi" => 1, "toplaniyor" => 2, "yuklendi" => 3, "yolda" => 4, "tamamlandi" => 5, _ => 0 };

    /// <summary>
    /// Runs before a shipment is saved. When kalemler is null the lines are not being saved, so
    /// only the status move is checked.
    /// </summary>
    public static Kayit SevkiyatOnce(Kayit sv, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        string durum = sv.MetinVeyaNull("durum") ?? "planlandi";
        // Statuses are compared by rank, and unknown statuses rank 0. So yolda→yuklendi (4→3)
        // throws, while the only allowed step back is toplaniyor→planlandi.
        if (eski is not null && durum != eski.Metin("durum") && SevkSira(durum) < SevkSira(eski.Metin("durum")))
        {
            // Toplanıyor→planlandı dönüşüne izin var.
            if (!(eski.Metin("durum") == "toplaniyor" && durum == "planlandi"))
                throw new Hata($"Sevkiyat durumu geri alınamaz («{app.Goster("sevkiyat", "durum", eski["durum"])}» → «{app.Goster("sevkiyat", "durum", durum)}»).");
        }
        if (kalemler is null) return sv;

        var siparisIdler = new List<long>();
        foreach (var k in kalemler)
        {
            long siparisId = k.Tam("siparis_id");                       // serbest satır id'si boş
            if (siparisId == 0) continue;
            // Lines without an order are skipped, and the same order appearing twice is rejected.
            if (siparisIdler.Contains(siparisId)) throw new Hata("Aynı sipariş sevkiyata iki kez eklenmiş.");
            siparisIdler.Add(siparisId);
        }

        var mevcut = eski is not null
            ? app.Db.KolonTam("SELECT `siparis_id` FROM `sevkiyat_kalem` WHERE `sevkiyat_id` = ?", eski.Id)
            : new List<long>();
        // From yuklendi onward, the order set must equal the stored one. Both lists are sorted
        // first, so only the order of entries is ignored.
        if (eski is not null && eski.Metin("durum") is "yuklendi" or "yolda" or "tamamlandi"
            && !siparisIdler.OrderBy(x => x).SequenceEqual(mevcut.OrderBy(x => x)))
            throw new Hata("Yüklenmiş sevkiyatın sipariş listesi değiştirilemez.");

        // Yeni eklenecek her sipariş sevkiyata uygun olmalı: yalnız onaylanmış, başka sevkiyatta olmayan.
        foreach (long siparisId in siparisIdler)
        {
            var siparis = app.Bul("siparis", siparisId);
            if (siparis is null) continue;
            // Looks for the order on any other shipment. For a new shipment the excluded id is 0.
            string? baska = app.Db.DegerMetin(
                "SELECT s.`sevk_no` FROM `sevkiyat_kalem` k JOIN `sevkiyat` s ON s.`id` = k.`sevkiyat_id` WHERE k.`siparis_id` = ? AND k.`sevkiyat_id` <> ?", siparisId, eski?.Id ?? 0);
            if (!string.IsNullOrEmpty(baska))
                throw new Hata($"{siparis.Metin("siparis_no")} başka bir sevkiyatta ({baska}).");
            // The onaylandi requirement applies only to newly added orders, since orders already
            // on the shipment may have moved past that status.
            if (!mevcut.Contains(siparisId) && siparis.Metin("durum") != "onaylandi")
                throw new Hata($"{siparis.Metin("siparis_no")} sevke uygun değil ({Etiket(SiparisDurum, siparis.Metin("durum"))}). "
                    + "Yalnız onaylanmış siparişler sevkiyata eklenebilir; risk onayı bekleyenler yönetici onayından sonra eklenir.");
        }
        return sv;
    }

    /// <summary>
    /// Unlisted order statuses rank 0 and are never moved by SevkiyatSonra.
    /// </summary>
    static int SiparisSevkSira(string d) => d switch {
        "onaylandi" => 1, "toplaniyor" => 2, "sevk_edildi" => 3, "teslim_edildi" => 4, _ => 0 };

    /// <summary>
    /// Runs after a shipment is saved. It works line by line, then updates the header, then
    /// releases orders left without a shipment.
    /// </summary>
    public static void SevkiyatSonra(Kayit sv, Kayit? eski, Uygulama app)
    {
        long id = sv.Id;
        bool sevkEdildi = sv.Metin("durum") is "yuklendi" or "yolda" or "tamamlandi";
        var irsaliyeler = new List<string>();
        decimal toplam = 0;
        long siparisSayisi = 0;

        foreach (var k in app.Kalemler("sevkiyat", id))
        {
            var siparis = app.Bul("siparis", k.Tam("siparis_id"));
            if (siparis is null) continue;
            // The customer and amount are copied from the order on every save, so each line
            // follows later order edits.
            var alan = new Kayit { ["musteri_id"] = siparis.Tam("musteri_id"), ["tutar"] = siparis.Ondalik("genel_toplam") };
            // A waybill number is assigned at most once per line, and only once the shipment
            // counts as shipped. Existing numbers are kept.
            if (sevkEdildi && k.Bos("irsaliye_no")) alan["irsaliye_no"] = IrsaliyeNo(app);
            app.Db.Guncelle("sevkiyat_kalem", alan, k.Id);
            string? no = alan.MetinVeyaNull("irsaliye_no") ?? k.MetinVeyaNull("irsaliye_no");
            if (no is not null) irsaliyeler.Add(no);
            toplam += siparis.Ondalik("genel_toplam");
            siparisSayisi++;

            // Sipariş durumu yalnız ileri gider.
            string teslim = k.MetinVeyaNull("teslim_durumu") ?? "bekliyor";
            // Example: the shipment is yolda and the line is bekliyor, so the target is
            // sevk_edildi. If the shipment is tamamlandi, a bekliyor line becomes teslim_edildi.
            string hedef = teslim is "teslim_edildi" or "kismi" || (sv.Metin("durum") == "tamamlandi" && teslim == "bekliyor")
                ? "teslim_edildi" : sevkEdildi ? "sevk_edildi" : "toplaniyor";
            int simdiki = SiparisSevkSira(siparis.Metin("durum"));
            // Orders only move forward. For example, an order at teslim_edildi (4) with target
            // sevk_edildi (3) is left as is, and rank 0 is never changed.
            if (simdiki > 0 && SiparisSevkSira(hedef) > simdiki)
                app.Kaydet("siparis", new Kayit { ["durum"] = hedef }, siparis.Id, null, KaydetSecenek.SessizSecenek);
        }

        // Ordinal sorting puts the lowest and highest numbers at the ends. Several numbers are
        // shown as "first – last".
        irsaliyeler.Sort(StringComparer.Ordinal);
        var guncel = new Kayit {
            ["siparis_sayisi"] = siparisSayisi, ["toplam_tutar"] = RoundMoney(toplam, 2),
            ["irsaliye_no"] = irsaliyeler.Count == 0 ? null
                : irsaliyeler.Count > 1 ? irsaliyeler[0] + " – " + irsaliyeler[irsaliyeler.Count - 1] : irsaliyeler[0],
        };
        // The e-waybill readiness is recomputed unless the status is already aktarildi or
        // onaylandi.
        if (sv.Metin("e_irsaliye_durumu") is not ("aktarildi" or "onaylandi"))
            guncel["e_irsaliye_durumu"] = EirsaliyeEksikler(app, sv).Count > 0 ? "hazir_degil" : "hazir";
        app.Db.Guncelle("sevkiyat", guncel, id);
        // Runs after this shipment's lines are processed, so that orders removed from it return to
        // onaylandi.
        SevkiyatArtiklari(app);
    }

    /// <summary>Hiçbir sevkiyatta olmayan «toplanıyor» siparişleri onaylanmışa geri alır.</summary>
    public static void SevkiyatArtiklari(Uygulama app)
    {
        // The IS NOT NULL filter matters because NOT IN against a list containing NULL matches no
        // rows.
        foreach (long id in app.Db.KolonTam("SELECT `id` FROM `siparis` WHERE `durum` = 'toplaniyor' AND `id` NOT IN (SELECT `siparis_id` FROM `sevkiyat_kalem` WHERE `siparis_id` IS NOT NULL)"))
            app.Kaydet("siparis", new Kayit { ["durum"] = "onaylandi" }, id, null, KaydetSecenek.SessizSecenek);
    }

    public static void SevkiyatSilOnce(Kayit sv, Uygulama app)
    {
        // Only planned or picking shipments may be deleted.
        if (sv.Metin("durum") is not ("planlandi" or "toplaniyor"))
            throw new Hata("Yüklenmiş sevkiyat silinemez.");
    }

    /// <summary>
    /// Lists what the e-waybill still needs: vehicle and driver data, plus each line customer's tax
    /// id and address.
    /// </summary>
    public static List<string> EirsaliyeEksikler(Uygulama app, Kayit sv)
    {
        var eksik = new List<string>();
        if (sv.Bos("arac_plaka")) eksik.Add("Araç plakası");
        if (sv.Bos("sofor_adi")) eksik.Add("Şoför adı");
        if (sv.Bos("sofor_tckn")) eksik.Add("Şoför TCKN");

        foreach (var k in app.Kalemler("sevkiyat", sv.Id))
        {
            var m = !k.Bos("musteri_id") ? app.Bul("musteri", k.Tam("musteri_id")) : null;
            if (m is null) continue;
            if (m.Bos("vkn_tckn")) eksik.Add($"{m.Metin("unvan")}: VKN / TCKN");
            if (m.Bos("adres")) eksik.Add($"{m.Metin("unvan")}: adres");
        }
        // Distinct removes repeats when several lines share the same customer.
        return eksik.Distinct().ToList();
    }

    public static string IrsaliyeNo(Uygulama app)
    {
        // The series keeps letters only, takes the first three and upper-cases them, then pads
        // with X. For example, "ab-1" becomes "ABX".
        string seri = Regex.Replace(app.SektorAyarMetin("irsaliye_seri", "IRS"), "[^A-Za-z]", "");
        seri = (seri.Length > 3 ? seri[..3] : seri).ToUpperInvariant();
        if (seri.Length < 3) seri = seri.PadRight(3, 'X');
        string yil = Saat.Simdi.Year.ToString(Inv);
        // The counter key includes the year, so numbering restarts each year.
        string sayac = $"sd_irsaliye_sira_{yil}";
        long sira = app.AyarTam(sayac, 0); string no;
        // The number is the series, then the four-digit year, then the sequence padded to nine
        // digits. Numbers already present on shipment lines are skipped.
        do { sira++; no = seri + yil + sira.ToString(Inv).PadLeft(9, '0'); }
        while (app.Db.DegerTam("SELECT COUNT(*) FROM `sevkiyat_kalem` WHERE `irsaliye_no` = ?", no) > 0);
        // The counter is saved on every call, so the next line in SevkiyatSonra continues from
        // here.
        app.AyarYaz(sayac, sira);
        return no;
    }

    // ================================================================== Toplama listesi (planlama)

    public static List<ToplamaSatiri> ToplamaListesi(Uygulama app, IEnumerable<long> siparisIdler)
    {
        // Zero ids are dropped. An empty input returns without running a query.
        var idler = siparisIdler.Where(x => x != 0).ToList();
        var satirlar = new List<ToplamaSatiri>();
        if (idler.Count == 0) return satirlar;
        // Builds one placeholder per id for the IN clause.
        string @in = string.Join(",", Enumerable.Repeat("?", idler.Count));
        foreach (var g in app.Db.Satirlar($"SELECT `urun_id`, SUM(`miktar`) AS toplam, " +
            $"SUM(CASE WHEN `bedava_mi` = 1 THEN `miktar` ELSE 0 END) AS bedava, " +
            $"COUNT(DISTINCT `siparis_id`) AS siparis FROM `siparis_kalem` WHERE `siparis_id` IN ({@in}) GROUP BY `urun_id`", idler.Cast<object>().ToArray()))
        {
            var urun = app.Bul("urun", g.Tam("urun_id"));
            if (urun is null) continue;
            // koli_ici is raised to at least 1 so the division below cannot be by zero.
            long koliIci = Math.Max(1, urun.Tam("koli_ici"));
            decimal t = g.Ondalik("toplam");
            // The small tolerance guards the floor against decimal residue. For example, 25 units
            // with 12 per case give 2 cases and a remainder of 1.
            long koli = koliIci == 1 ? (long)Math.Floor(t + 1e-6m) : (long)Math.Floor(t / koliIci + 1e-6m);
            satirlar.Add(new(urun, t, koli, RoundMoney(t - koli * koliIci, 2), g.Ondalik("bedava"), g.Tam("siparis"), urun.Tam("raf_sirasi")));
        }
        // Products with shelf order 0 sort last as 9999, then ties are ordered by product name.
        return satirlar.OrderBy(l => l.Raf == 0 ? 9999 : l.Raf).ThenBy(l => l.Urun.Metin("ad"), StringComparer.Ordinal).ToList();
    }

    // ================================================================== İadeler & onay

    public static Kayit IadeOnce(Kayit i, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // A sales rep is tied to their own card and cannot approve or reject.
        if (CurrentRole(app) == "plasiyer")
        {
            long plasiyer = AktifPlasiyerId(app);
            if (plasiyer == 0) throw new Hata("Kullanıcınız bir plasiyer kartına bağlı değil.");
            if (eski is not null && eski.Tam("plasiyer_id") != plasiyer)
                throw new Hata("Başka bir plasiyerin iadesini değiştiremezsiniz.");
            i["plasiyer_id"] = plasiyer;
            // A rep may keep a status that is already onaylandi or reddedildi, but cannot change
            // the status to either one.
            if (i.Metin("durum") is "onaylandi" or "reddedildi" && (eski?.Metin("durum") ?? "") != i.Metin("durum"))
                throw new Hata("İade onayı satış müdürü tarafından verilir.");
        }
        var musteri = !i.Bos("musteri_id") ? app.Bul("musteri", i.Tam("musteri_id")) : null;
        // When no rep is set, the customer's rep is inherited if positive, otherwise null.
        if (musteri is not null && i.Bos("plasiyer_id"))
            i["plasiyer_id"] = musteri.TamVeyaNull("plasiyer_id") is > 0 ? musteri.Tam("plasiyer_id") : null;
        // A new return without a status, or with talep, starts as onay_bekliyor.
        if (eski is null && (i.MetinVeyaNull("durum") ?? "talep") == "talep") i["durum"] = "onay_bekliyor";

        if (kalemler is not null)
        {
            if (i.Metin("neden") == "skt_gecmis")
                for (int k = 0; k < kalemler.Count; k++)
                    if (kalemler[k].Bos("skt")) throw new Hata($"SKT geçmiş iadede her satırda son kullanma tarihi zorunludur ({k + 1}. satır).");
            // The signature is position-sensitive, so even reordering the lines of an approved
            // return is rejected.
            if (eski is not null && eski.Metin("durum") == "onaylandi" && Imza(app.Kalemler("iade", eski.Id)) != Imza(kalemler))
                throw new Hata("Onaylanmış iadenin kalemleri değiştirilemez.");
        }
        return i;
    }

    /// <summary>
    /// Encodes each line as product id and quantity to two decimals, joined in order.
    /// </summary>
    static string Imza(IEnumerable<Kayit> l) => string.Join(";", l.Select(k => k.Tam("urun_id").ToString(Inv) + "|" + FormatFixed(k.Ondalik("miktar"), 2)));

    public static void IadeSonra(Kayit i, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        long id = i.Id;
        if (kalemler is not null)
        {
            bool degisti = false;
            foreach (var k in app.Kalemler("iade", id))
            {
                // Only lines without a positive unit price are priced.
                if (k.Ondalik("birim_fiyat") > 0) continue;
                // The price comes from the last net price within 90 days, then the list price,
                // then 0.
                decimal fiyat = SonNetFiyat(app, i.Tam("musteri_id"), k.Tam("urun_id"))
                    ?? app.Bul("urun", k.Tam("urun_id"))?.Ondalik("liste_fiyati") ?? 0;
                app.Db.Guncelle("iade_kalem", new Kayit { ["birim_fiyat"] = fiyat, ["tutar"] = RoundMoney(fiyat * k.Ondalik("miktar"), 2) }, k.Id);
                degisti = true;
            }
            // The header total is summed again only if some line was repriced.
            if (degisti) app.Db.Guncelle("iade", new Kayit { ["toplam"] = RoundMoney(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `iade_kalem` WHERE `iade_id` = ?", id), 2) }, id);
            // Reloads the return so the steps below see the stored total.
            i = app.Bul("iade", id) ?? i;
        }

        var talepler = app.Listele("onay_talebi", new Kosul { ["iade_id"] = id });
        var bekleyenTalepler = talepler.Where(t => t.Metin("durum") == "bekliyor").ToList();
        // A new request is opened unless one is pending or approved. A rejected request does not
        // block resubmission.
        if (i.Metin("durum") == "onay_bekliyor" && !talepler.Any(t => t.Metin("durum") is "bekliyor" or "onaylandi"))
            app.Kaydet("onay_talebi", new Kayit {
                ["tur"] = "iade", ["iade_id"] = id, ["musteri_id"] = i.Tam("musteri_id"),
                ["plasiyer_id"] = i.TamVeyaNull("plasiyer_id") is > 0 ? i.Tam("plasiyer_id") : null,
                ["talep_eden_id"] = app.Kimlik.KullaniciId, ["talep_zamani"] = Tr.Simdi(),
                ["gereken_rol"] = "satis_muduru", ["durum"] = "bekliyor",
                ["hesaplanan_deger"] = Tr.Kisalt($"{app.Kalemler("iade", id).Count} kalem, {Tr.ParaBicim(i["toplam"], "₺")} — {app.Goster("iade", "neden", i["neden"])}", 480),
            }, null, null, KaydetSecenek.DenetimsizSecenek);
        // A decision on the return is copied to its pending requests.
        if (i.Metin("durum") is "onaylandi" or "reddedildi" && bekleyenTalepler.Count > 0)
            foreach (var t in bekleyenTalepler)
                app.Db.Guncelle("onay_talebi", new Kayit { ["durum"] = i.Metin("durum"), ["karar_veren_id"] = app.Kimlik.KullaniciId, ["karar_zamani"] = Tr.Simdi(), ["karar_notu"] = "İade kaydından karar verildi." }, t.Id);

        // An approved return posts its total negated, and any other status posts 0.
        CariEsitle(app, "iade", i, eski, "musteri_id", i.Metin("durum") == "onaylandi" ? -i.Ondalik("toplam") : 0);
        bool stokIslenmeli = i.Metin("durum") == "onaylandi" && i.Metin("neden") is "satilmadi" or "yanlis_urun";
        // The stok_islendi flag makes stock move once per change of state, adding on approval and
        // subtracting when it is reversed, so repeated saves do not count twice.
        if (stokIslenmeli != (i.Tam("stok_islendi") != 0))
        {
            foreach (var k in app.Kalemler("iade", id)) StokEkle(app, k.Tam("urun_id"), (stokIslenmeli ? 1 : -1) * k.Ondalik("miktar"));
            app.Db.Guncelle("iade", new Kayit { ["stok_islendi"] = stokIslenmeli ? 1 : 0 }, id);
        }
        MusteriYenile(app, i.Tam("musteri_id"));
    }

    public static void IadeSilOnce(Kayit i, Uygulama app)
    {
        if (i.Metin("durum") == "onaylandi") throw new Hata("Onaylanmış iade silinemez.");
        // Approval requests are removed along with the return.
        app.Db.Sorgu("DELETE FROM `onay_talebi` WHERE `iade_id` = ?", i.Id);
    }

    /// <summary>Müşterinin son 90 günde bu üründen aldığı net fiyat (bedava satır hariç).</summary>
    public static decimal? SonNetFiyat(Uygulama app, long musteriId, long urunId)
    {
        // Takes the newest line within 90 days, excluding free lines and cancelled or draft
        // orders. Ties are broken by line id.
        var r = app.Db.Satir(
            "SELECT k.`net_tutar`, k.`miktar` FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` " +
            "WHERE s.`musteri_id` = ? AND k.`urun_id` = ? AND k.`bedava_mi` = 0 AND s.`durum` NOT IN ('iptal', 'taslak') " +
            "AND s.`tarih_saat` >= ? ORDER BY s.`tarih_saat` DESC, k.`id` DESC LIMIT 1",
            musteriId, urunId, Tr.TarihEkle(Tr.Bugun(), -90));
        // A zero or negative quantity gives null and avoids a division by zero.
        if (r is null || r.Ondalik("miktar") <= 0) return null;
        // Example: a net total of 100 over 3 units gives 33.33.
        return RoundMoney(r.Ondalik("net_tutar") / r.Ondalik("miktar"), 2);
    }

    public static bool OnayYetkili(Uygulama app, Kayit t)
    {
        string rol = CurrentRole(app);
        // An empty role or yonetici may approve anything, while satis_muduru may approve only
        // requests that need that role.
        if (rol is "" or "yonetici") return true;
        return rol == "satis_muduru" && t.Metin("gereken_rol") == "satis_muduru";
    }
}
