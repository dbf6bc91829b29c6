/*
 * Builds the sales and field report pages. Each public report reads its filters from the page
 * context, queries the database through app.Db or app.Listele, and turns each record into an array
 * of ReportCell values, each holding export text plus an optional on-screen element. It then hands
 * the rows to Cikti. Cikti draws the screen table from each cell's element but writes only each
 * cell's text to Excel and PDF, so the two must describe the same value. FiltreCubugu's Apply
 * button rewrites the context parameters and reloads, which feeds TarihAraligi and
 * PlasiyerFiltresi on the next run. Row-click callbacks index lists that are filled in the same
 * loop pass as the rows, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SahaDefter;

/// <summary>Sipariş ve saha raporları.</summary>
public static class SdRaporlar
{
    /// <summary>
    /// Invariant culture keeps the "yyyy-MM-dd" parsing and formatting and the numeric ToString
    /// calls independent of the user's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// One report cell. Metin is the only thing the Excel and PDF exports write; Gorunum, when set,
    /// replaces the text in the on-screen table. The implicit string conversion lets plain strings
    /// sit directly in row collection expressions.
    /// </summary>
    private sealed record ReportCell(string Metin, object? Gorunum = null)
    {
        public static implicit operator ReportCell(string metin) => new(metin);
    }
    /// <summary>
    /// The helpers below build the on-screen element from the same string that becomes Metin, so
    /// screen and export show one value.
    /// </summary>
    private static ReportCell Para(object? x) => new(Tr.ParaBicim(x));
    private static ReportCell Rozet(string metin, string renk) => new(metin, Ui.Rozet(metin, renk));
    private static ReportCell Soluk(string metin) => new(metin, Ui.Yazi(metin, soluk: true, 12.5));
    private static ReportCell Kalin(string metin) => new(metin, SdArayuz.Kalin(metin));
    private static ReportCell Secim(Uygulama app, string v, string alan, object? deger) =>
        new(app.Goster(v, alan, deger), SdArayuz.SecimRozeti(app, v, alan, deger));
    /// <summary>
    /// An id of 0 gives an empty cell with no element and skips the name lookup. A supplied name
    /// also skips the lookup through app.GorunumAdi.
    /// </summary>
    private static ReportCell Bag(Uygulama app, string v, long id, string? ad = null)
    {
        if (id == 0) return new ReportCell(string.Empty);
        string a = ad ?? app.GorunumAdi(v, id);
        return new ReportCell(a, VurguMetni(a));
    }

    /// <summary>
    /// SetResourceReference binds the foreground to the AccentBrush resource by key, so the colour
    /// follows later theme changes instead of being copied once. The tooltip repeats the full text.
    /// </summary>
    private static TextBlock VurguMetni(string metin)
    {
        var t = Ui.Yazi(metin);
        t.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        t.ToolTip = metin;
        return t;
    }
    /// <summary>
    /// A null badge returns the cell unchanged. Otherwise the badge word is appended to the text,
    /// so an export reads, for example, "name Bloke". On screen, the existing element, or plain
    /// text when the element is not a UIElement, sits 6 units to the left of the badge.
    /// </summary>
    private static ReportCell EkliRozet(ReportCell ana, string? rozet, string renk = "kirmizi") =>
        rozet == null ? ana : new(ana.Metin + " " + rozet,
            Ui.Yatay(6, ana.Gorunum as UIElement ?? Ui.Yazi(ana.Metin),
                Ui.Rozet(rozet, renk)));
    /// <summary>
    /// Reads the "bas" and "bit" parameters and falls back to the given defaults, with the end
    /// falling back to today. Ordinal comparison orders these values correctly only because they
    /// are zero-padded year-first strings. An end before the start is swapped rather than rejected,
    /// so a 10th-to-1st request becomes 1st-to-10th.
    /// </summary>
    private static (string Bas, string Bit) TarihAraligi(
        SayfaBaglami b, string varsayilanBas, string? varsayilanBit = null)
    {
        string bas = Alan.TarihCoz(b.Al("bas")) ?? varsayilanBas;
        string bit = Alan.TarihCoz(b.Al("bit")) ?? varsayilanBit ?? Tr.Bugun();
        if (string.CompareOrdinal(bit, bas) < 0) (bas, bit) = (bit, bas);
        return (bas, bit);
    }
    /// <summary>
    /// Returns 0 for no filter or a positive salesperson id. In the salesperson role the "p"
    /// parameter is ignored and the user's own id is forced. When that id is 0, -1 is returned, so
    /// callers' "!= 0" checks still apply a restriction instead of falling back to all salespeople.
    /// A non-numeric "p" gives 0.
    /// </summary>
    private static long PlasiyerFiltresi(Uygulama app, SayfaBaglami b)
    {
        if (SalesRules.PlasiyerRolu(app)) { long kendi = SalesRules.AktifPlasiyerId(app); return kendi == 0 ? -1 : kendi; }
        return Cevir.SayisalMi(b.Al("p")) ? Cevir.Tam(b.Al("p")) : 0;
    }

    /// <summary>
    /// ParseExact throws FormatException on anything other than exactly "yyyy-MM-dd", so callers
    /// must pass dates in that form.
    /// </summary>
    private static DateTime TarihNesnesi(string t) =>
        DateTime.ParseExact(t, "yyyy-MM-dd", Inv);

    private static TextBlock Etiket(string metin)
    {
        var t = Ui.Yazi(metin, kalin: true, boyut: 13);
        t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    /// <summary>Dönem + plasiyer süzgeci; tarih boş verilen parametreler rapora özeldir.</summary>
    private static UIElement FiltreCubugu(Uygulama app, SayfaBaglami b, string? bas, string? bit,
        long plasiyer, bool plasiyerSec = true, string? gun = null,
        params (string Ad, SecimAlani Ekran)[] ekler)
    {
        // Controls are collected in display order. Margins and vertical alignment are applied to
        // all of them in one pass at the end.
        var oge = new List<UIElement>();
        // Pickers stay null when their section is not requested, and the Apply handler skips null
        // pickers through the null-conditional checks.
        TarihAlani? basG = null, bitG = null, gunG = null;
        // The period section needs both bounds. Reports without a period pass null for both and
        // get only the salesperson and extra controls.
        if (bas != null && bit != null)
        {
            oge.Add(Etiket("Dönem"));
            basG = Ui.Tarih(null, TarihNesnesi(bas));
            basG.Width = 150;
            oge.Add(basG);
            var ayrac = Ui.Yazi("–", soluk: true, boyut: 13);
            ayrac.VerticalAlignment = VerticalAlignment.Center;
            oge.Add(ayrac);
            bitG = Ui.Tarih(null, TarihNesnesi(bit));
            bitG.Width = 150;
            oge.Add(bitG);
        }
        // The single-day picker is written back under the "tarih" parameter, which is the key
        // VisitCompliance reads.
        if (gun != null)
        {
            oge.Add(Etiket("Gün"));
            gunG = Ui.Tarih(null, TarihNesnesi(gun));
            gunG.Width = 150;
            oge.Add(gunG);
        }
        SecimAlani? pSec = null;
        if (plasiyerSec)
        {
            // In the salesperson role the picker is read-only and has no "all" entry, so the user
            // cannot choose anyone else. PlasiyerFiltresi also ignores "p" in that role.
            bool kendi = SalesRules.PlasiyerRolu(app);
            // Only a positive id is preselected, so 0 (no filter) and -1 (no linked salesperson)
            // both leave the picker without a selection.
            pSec = Ui.Secim(null, SdArayuz.PlasiyerSecenekleri(app),
                plasiyer > 0 ? plasiyer.ToString(Inv) : null,
                kendi ? null : "Tüm plasiyerler");
            pSec.Width = 230;
            if (kendi) pSec.SaltOkunur = true;
            oge.Add(pSec);
        }
        foreach (var (_, kontrol) in ekler)
        {
            // WPF reports an unset Width as NaN, so only controls without an explicit width get
            // 200. UrunSatis sets its grouping picker to 170 beforehand and keeps it.
            if (double.IsNaN(kontrol.Width)) kontrol.Width = 200;
            oge.Add(kontrol);
        }
        // Apply rebuilds the parameters from scratch. It clears everything except "k", so any
        // parameter this bar does not own is dropped. Empty selections are left out, so the report
        // falls back to its defaults, and Yenile then reruns the report.
        oge.Add(Ui.Buton("Uygula", "ikincil", "filtre", () =>
        {
            // "k" is read before Clear because Clear would otherwise lose it.
            string? kimlik = b.Al("k");
            b.Parametreler.Clear();
            if (kimlik != null) b.Parametreler["k"] = kimlik;
            if (basG?.Deger is { } a) b.Parametreler["bas"] = a.ToString("yyyy-MM-dd", Inv);
            if (bitG?.Deger is { } c) b.Parametreler["bit"] = c.ToString("yyyy-MM-dd", Inv);
            if (gunG?.Deger is { } g) b.Parametreler["tarih"] = g.ToString("yyyy-MM-dd", Inv);
            // An empty selection such as "all salespeople" is omitted, which makes
            // PlasiyerFiltresi return 0 on reload.
            if (pSec?.SeciliDeger is { Length: > 0 } p) b.Parametreler["p"] = p;
            foreach (var (ad, kontrol) in ekler)
                if (kontrol.SeciliDeger is { Length: > 0 } d) b.Parametreler[ad] = d;
            b.Yenile();
        }));
        // A WrapPanel lets the controls flow onto a new line when the card is narrow. The 10-unit
        // right margin keeps them apart.
        WrapPanel pan = new();
        foreach (UIElement oe in oge)
        {
            if (oe is FrameworkElement fe) { fe.Margin = new Thickness(0, 4, 10, 4);
                fe.VerticalAlignment = VerticalAlignment.Center; }
            pan.Children.Add(oe);
        }
        return Ui.Kart(pan);
    }

    /// <summary>Çıktı: gösterim (UIElement hücreleriyle); Excel ve PDF görünümdeki metni yazar.</summary>
    private static SayfaIcerigi Cikti(Uygulama app, string ad, string baslik,
        IReadOnlyList<TabloSutunu> sutunlar, List<ReportCell[]> satirlar,
        IEnumerable<UIElement> ust, IEnumerable<UIElement?>? alt = null,
        ReportCell[]? toplam = null, Action<int>? satirTikla = null, string? kartBasligi = null,
        string? altBaslik = null,
        IReadOnlyList<TabloSutunu>? ekranSutunlari = null,
        Func<ReportCell[], ReportCell[]>? ekranSatiri = null)
    {
        // esle maps a full row to the row shown on screen and defaults to identity. Only the
        // screen table uses it; exports always take the full rows with sutunlar. In
        // RiskYaslandirma, 11 cells become 9 screen columns.
        var esle = ekranSatiri ?? (r => r);
        // Each screen cell uses the element when present and otherwise the text. The total row
        // goes through the same mapping so its cells line up with the screen columns.
        var t = Ui.Tablo(ekranSutunlari ?? sutunlar, satirlar.Select(r =>
                esle(r).Select(h => (object?)(h.Gorunum ?? h.Metin)).ToArray()).ToList(),
            toplam == null ? null : esle(toplam).Select(h => (object?)(h.Gorunum ?? h.Metin)).ToArray(),
            satirTikla, bos: "Seçilen ölçütlerde kayıt yok.");
        // Vertical stack with 16 spacing: the items above, then the table card, then the items
        // below. Null entries in either list are skipped.
        Yigin yigin = Ui.Dikey(16);
        foreach (UIElement? oge in ust) if (oge != null) yigin.Children.Add(oge);
        yigin.Children.Add(Ui.Kart(t, kartBasligi));
        foreach (UIElement? oge in alt ?? []) if (oge != null) yigin.Children.Add(oge);
        // Export headers always come from sutunlar and never from ekranSutunlari, so they match
        // the length of the full row arrays.
        var basliklar = sutunlar.Select(s => s.Baslik).ToList();
        // The export texts are captured once, when the page is built. The Excel button writes this
        // snapshot and does not requery.
        var metinler = satirlar.Select(r => (IReadOnlyList<object?>)r.Select(h => (object?)h.Metin).ToList()).ToList();
        // The total row is exported only when rows exist, so an empty report leaves metinler empty
        // and the Excel button shows a notice instead of writing a file.
        if (toplam != null && satirlar.Count > 0) metinler.Add(toplam.Select(h => (object?)h.Metin).ToList());
        var rapor = new SayfaIcerigi(yigin);
        rapor.Aksiyonlar.Add(Ui.Buton("Excel'e aktar", "ikincil", "excel", () =>
        {
            if (metinler.Count == 0) { app.Bildir("bilgi", "Dışa aktarılacak satır yok."); return; }
            // The file name is the shortened report name plus today's date. The sheet name is cut
            // to 31 characters, the longest sheet name Excel accepts.
            DisaAktar.Tablo(app, Tr.KisaAdYap(ad) + "-" + Tr.Bugun(),
                Tr.Kisalt(baslik, 31), basliklar, metinler);
        }, "Tabloyu Excel ya da CSV dosyası olarak kaydet"));
        rapor.Aksiyonlar.Add(Ui.Buton("PDF", "ikincil", "pdf", () =>
        {
            var belge = BelgeServisi.Yazici(app, baslik, altBaslik, null, DateTime.Today);
            // Collects the indexes of columns flagged Sag. In PlasiyerPerformansi every column
            // except the first is right-aligned, giving indexes 1 to 10.
            int[] sagaYasli = [.. sutunlar.Select((s, i) => (s, i)).Where(x => x.s.Sag).Select(x => x.i)];
            BelgeServisi.TabloYaz(belge, basliklar,
                satirlar.Select(r => (IReadOnlyList<string>)r.Select(h => h.Metin).ToList()), sagaYasli,
                toplam != null && satirlar.Count > 0
                    ? toplam.Select(h => h.Metin).ToList() : null);
            // Unlike Excel, an empty report still produces a PDF, with a note in place of rows.
            if (satirlar.Count == 0) belge.Not("Seçilen ölçütlerde kayıt yok.");
            DisaAktar.Pdf(app, belge, baslik + " - " + Tr.Bugun());
        }, "Tabloyu PDF olarak kaydet ve aç"));
        if (altBaslik != null) rapor.AltBaslik = altBaslik;
        return rapor;
    }
    /// <summary>
    /// S defaults to left alignment and "Auto" width. Sg is the right-aligned form that the reports
    /// use for numeric columns.
    /// </summary>
    private static TabloSutunu S(string baslik, string genislik = "Auto", bool sag = false) =>
        new(baslik, sag, genislik);
    private static TabloSutunu Sg(string baslik, string genislik = "Auto") => new(baslik, true, genislik);

    /// <summary>Plasiyer performansı: dönem içindeki ciro, sipariş, tahsilat, ziyaret, iade ve hedef dökümü.</summary>
    public static object PlasiyerPerformansi(Uygulama app, SayfaBaglami b)
    {
        // When no "bas" parameter is given, the default start comes from Tr.AyBasi(). The end
        // defaults to today inside TarihAraligi.
        var (bas, bit) = TarihAraligi(b, Tr.AyBasi());
        long plasiyer = PlasiyerFiltresi(app, b);
        // The datetime columns are compared with full-day bounds, so BETWEEN includes every order
        // up to the last second of the end day.
        string basZaman = bas + " 00:00:00", bitZaman = bit + " 23:59:59";
        List<ReportCell[]> satirlar = [];
        List<long> idler = [];
        List<(string Ad, double Deger)> seri = [];
        // With no filter every salesperson is listed, active or not. Otherwise only the filtered
        // id is listed.
        foreach (Kayit p in app.Listele("plasiyer",
            plasiyer == 0 ? new Kosul() : new Kosul { ["id"] = plasiyer }, "ad_soyad ASC"))
        {
            long pid = p.Id;
            // Order count and net total skip the 'iptal' and 'taslak' statuses. COALESCE gives 0
            // instead of NULL when there are no orders.
            Kayit? siparis = app.Db.Satir(
                "SELECT COUNT(*) AS n, COALESCE(SUM(`net_toplam`), 0) AS net " +
                "FROM `siparis` WHERE `plasiyer_id` = ? AND `durum` NOT IN " +
                "('iptal', 'taslak') AND `tarih_saat` BETWEEN ? AND ?", pid, basZaman, bitZaman);
            decimal tahsilat = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`tutar`), 0) FROM `tahsilat` WHERE `plasiyer_id` = ? " +
                "AND `tarih_saat` BETWEEN ? AND ?", pid, basZaman, bitZaman);
            // s counts the visits that ended with an order, and sup sums the suspicious flag. Both
            // feed the conversion and suspicious columns.
            Kayit? ziyaret = app.Db.Satir(
                "SELECT COUNT(*) AS n, COALESCE(SUM(CASE WHEN `sonuc` IN " +
                "('siparis_alindi', 'siparis_tahsilat') THEN 1 ELSE 0 END), 0) AS s, " +
                "COALESCE(SUM(`supheli`), 0) AS sup FROM `ziyaret` " +
                "WHERE `plasiyer_id` = ? AND `tarih_saat` BETWEEN ? AND ?", pid, basZaman, bitZaman);
            // Returns are filtered on the date-only `tarih` column, so the plain bas and bit
            // values are used without time parts.
            decimal iade = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`toplam`), 0) FROM `iade` WHERE `plasiyer_id` = ? " +
                "AND `durum` = 'onaylandi' AND `tarih` BETWEEN ? AND ?", pid, bas, bit);
            long yeni = app.Db.DegerTam("SELECT COUNT(*) FROM `musteri` WHERE `plasiyer_id` = ? " +
                "AND `olusturma` BETWEEN ? AND ?", pid, basZaman, bitZaman);
            decimal ciro = siparis?.Ondalik("net") ?? 0;
            long adet = siparis?.Tam("n") ?? 0, zadet = ziyaret?.Tam("n") ?? 0,
                zsat = ziyaret?.Tam("s") ?? 0, zsup = ziyaret?.Tam("sup") ?? 0;
            // The target is looked up by bas[..7], the year-month prefix of the start date. A
            // period running from one month into the next two is therefore judged against the
            // first month's target only.
            Kayit? hedef = app.Db.Satir("SELECT `ciro_hedefi`, `tahsilat_hedefi` FROM " +
                "`hedef_prim` WHERE `plasiyer_id` = ? AND `donem` = ?", pid, bas[..7]);
            // The return ratio is added only when ciro is positive, which avoids dividing by zero.
            // For example, 500 in returns on 10,000 of sales shows as %5.
            var iadeMetni = Tr.ParaBicim(iade) + (ciro > 0 ? " %" + Tr.SayiKisa(iade / ciro * 100) : string.Empty);
            UIElement iadeGor = ciro > 0
                ? Ui.Yatay(4, Ui.Yazi(Tr.ParaBicim(iade), boyut: 12.8), Ui.Yazi("%" + Tr.SayiKisa(iade / ciro * 100), soluk: true, boyut: 11.5))
                : Ui.Yazi(Tr.ParaBicim(iade), boyut: 12.8);
            // Average basket is ciro / adet. Conversion casts to decimal before dividing, so 3
            // order visits out of 8 give 37.5 rather than an integer quotient of 0. Target
            // achievement uses ciro minus returns, so with ciro 12,000, returns 2,000 and a target
            // of 10,000 it shows %100.
            satirlar.Add([Bag(app, "plasiyer", pid, p.Metin("ad_soyad")), Para(ciro), adet.ToString(Inv),
                Para(adet > 0 ? ciro / adet : 0), Para(tahsilat), zadet.ToString(Inv),
                zadet > 0 ? "%" + Tr.SayiKisa((decimal)zsat / zadet * 100) : "—",
                zsup > 0 ? Rozet(zsup.ToString(Inv), "kirmizi") : (ReportCell)"0",
                yeni.ToString(Inv), new ReportCell(iadeMetni, iadeGor),
                hedef != null && hedef.Ondalik("ciro_hedefi") > 0
                    ? "%" + Tr.SayiKisa((ciro - iade) / hedef.Ondalik("ciro_hedefi") * 100) : "—"]);
            // idler is appended in the same pass as the row, so the row-click index maps to the
            // same salesperson.
            idler.Add(pid);
            seri.Add((p.Metin("ad_soyad"), (double)ciro));
        }
        List<UIElement> ust = [FiltreCubugu(app, b, bas, bit, plasiyer)];
        // The chart card is added only when at least one salesperson was listed.
        if (seri.Count > 0) ust.Add(Ui.Kart(Ui.CubukGrafik(seri, "para"), "Net ciro (KDV hariç)"));
        return Cikti(app, "plasiyer-performansi", "Plasiyer performansı",
            [
                S("Plasiyer", "1.6*"), Sg("Net ciro"), Sg("Sipariş"), Sg("Ort. sepet"),
                Sg("Tahsilat"), Sg("Ziyaret"), Sg("Dönüşüm"), Sg("Şüpheli"), Sg("Yeni müşteri"),
                Sg("İade"), Sg("Hedef")
            ], satirlar, ust,
            [SdArayuz.Not("Ciro: iptal ve taslak dışındaki siparişlerin KDV hariç net toplamı (sipariş tarihine göre). Dönüşüm: siparişli ziyaret / toplam ziyaret. Hedef: dönemin ilk ayındaki hedef kaydına göre (iade düşülmüş ciro).")],
            satirTikla: i => Gezgin.Ac("plasiyer", idler[i]),
            altBaslik: Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit));
    }

    /// <summary>Ziyaret uyumu: rota planındaki müşteriler, ziyaret edilenler, şüpheli ziyaretler.</summary>
    public static object VisitCompliance(Uygulama app, SayfaBaglami b)
    {
        // Reports a single day, read from "tarih", which is the key FiltreCubugu writes for its
        // day picker. The default is today.
        string gun = Alan.TarihCoz(b.Al("tarih")) ?? Tr.Bugun();
        long plasiyer = PlasiyerFiltresi(app, b);
        List<ReportCell[]> satirlar = [];
        List<long> idler = [];
        List<object[]> uyumsuz = [];
        List<long> edilmeyenId = [];
        Kosul filtre = new();
        if (plasiyer != 0) filtre["id"] = plasiyer;
        // Unlike the performance report, only active salespeople are included.
        filtre["aktif"] = 1;
        foreach (Kayit p in app.Listele("plasiyer", filtre, "ad_soyad ASC"))
        {
            // Planned, visited, compliance and conversion figures all come from
            // SalesRules.ZiyaretUyumu. A null Uyum or Donusum is shown as "—".
            SalesRules.ZiyaretUyumuSonucu u = SalesRules.ZiyaretUyumu(app, p.Id, gun);
            satirlar.Add([Bag(app, "plasiyer", p.Id, p.Metin("ad_soyad")),
                u.Planlanan.ToString(Inv), u.PlanliEdilen.ToString(Inv),
                u.Uyum is decimal uy ? new ReportCell("%" + Tr.SayiKisa(uy), SdArayuz.UyumRozeti(uy)) : (ReportCell)"—",
                u.RotaDisi.ToString(Inv),
                u.Supheli > 0 ? Rozet(u.Supheli.ToString(Inv), "kirmizi") : (ReportCell)"0",
                u.Donusum is decimal d ? "%" + Tr.SayiKisa(d) : "—"]);
            idler.Add(p.Id);
            // Every planned customer missing from Edilen goes into the unvisited table.
            // edilmeyenId is appended alongside it for that table's row clicks.
            foreach ((long mid, SalesRules.RotaPlanOgesi pl) in u.Plan)
            {
                if (u.Edilen.ContainsKey(mid)) continue;
                uyumsuz.Add([p.Metin("ad_soyad"),
                    VurguMetni(app.GorunumAdi("musteri", mid)),
                    pl.RotaAd, pl.Sira.ToString(Inv),
                    pl.SonZiyaret is { Length: > 0 } sz ? Tr.TarihBicim(sz) : "hiç"]);
                edilmeyenId.Add(mid);
            }
        }
        // Şüpheli ziyaretler: son 7 gün, plasiyer filtresine uyarsa ayrı bir blok
        Kosul kosul = new() { ["supheli"] = 1,
            ["tarih_saat >="] = Tr.TarihEkle(gun, -6) + " 00:00:00",
            ["tarih_saat <="] = gun + " 23:59:59" };
        if (plasiyer != 0) kosul["plasiyer_id"] = plasiyer;
        // At most the 100 newest suspicious visits are listed. The table below is built from this
        // same list, so row i opens supheliler[i].
        var supheliler = app.Listele("ziyaret", kosul, "tarih_saat DESC", 100);
        var supheli = supheliler.Select(z => new object[]
        {
            VurguMetni(z.Metin("ziyaret_no")),
            Tr.TarihSaatBicim(z["tarih_saat"]),
            app.GorunumAdi("plasiyer", z.Tam("plasiyer_id")),
            app.GorunumAdi("musteri", z.Tam("musteri_id")),
            z["mesafe_m"] is null ? Ui.Rozet("konum yok", "gri") : Tr.SayiBicim(z["mesafe_m"], 0) + " m",
            SdArayuz.HaritaLink(z.OndalikVeyaNull("enlem"), z.OndalikVeyaNull("boylam"), "konum")
        }).ToList();
        // The threshold only fills the card caption. The query selects visits by the stored
        // supheli flag.
        long esik = app.SektorAyarTam("supheli_mesafe_m", 300);
        UIElement[] alt =
        [
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { S("Plasiyer", "1.2*"), S("Müşteri", "1.8*"), S("Rota", "*"),
                Sg("Sıra"), S("Son ziyaret") }, uyumsuz, onSatir: i => Gezgin.Ac("musteri", edilmeyenId[i]),
                bos: "Planlı tüm müşteriler ziyaret edilmiş."),
                "Ziyaret edilmeyen planlı müşteriler (" + uyumsuz.Count + ")"),
            Ui.Kart(Ui.Tablo(new TabloSutunu[] { S("Ziyaret"), S("Zaman"), S("Plasiyer", "*"),
                S("Müşteri", "1.6*"), Sg("Mesafe"), S(string.Empty) }, supheli,
                onSatir: i => Gezgin.Ac("ziyaret", supheliler[i].Id),
                bos: "Son 7 günde şüpheli ziyaret yok."),
                "Şüpheli ziyaretler — son 7 gün (mesafe > " + esik + " m ya da konumsuz)")
        ];
        // Null period bounds plus a day value make the filter bar show a single-day picker instead
        // of a period.
        return Cikti(app, "ziyaret-uyumu", "Ziyaret uyumu",
            [
                S("Plasiyer", "1.6*"), Sg("Planlanan"), Sg("Ziyaret edilen"), Sg("Uyum"),
                Sg("Rota dışı"), Sg("Şüpheli"), Sg("Dönüşüm")
            ], satirlar, [FiltreCubugu(app, b, null, null, plasiyer, gun: gun)], alt,
            satirTikla: i => Gezgin.Ac("plasiyer", idler[i]),
            altBaslik: Tr.TarihUzun(gun));
    }

    /// <summary>Risk ve yaşlandırma: limit doluluk ve vade dilimlerine göre bakiye.</summary>
    public static object RiskYaslandirma(Uygulama app, SayfaBaglami b)
    {
        long plasiyer = PlasiyerFiltresi(app, b);
        // The channel must be a key of SalesRules.Kanallar. Any other value is dropped and reset
        // to empty, so the selector also shows "all channels".
        string kanal = b.Al("kanal") ?? string.Empty;
        Kosul kosul = new() { ["durum"] = new[] { "aktif", "bloke" } };
        if (plasiyer != 0) kosul["plasiyer_id"] = plasiyer;
        if (SalesRules.Kanallar.ContainsKey(kanal)) kosul["kanal"] = kanal; else kanal = string.Empty;
        // Active and blocked customers are included, capped at 5,000. Risk add-ons are loaded once
        // for everyone, and aging is computed for the listed customers.
        var musteriler = app.Listele("musteri", kosul, "unvan ASC", 5000);
        var risk = SalesRules.RiskTumu(app);
        var yas = SalesRules.YaslandirmaTumu(app, musteriler);
        List<ReportCell[]> satirlar = [];
        List<long> idler = [];
        decimal toplamBakiye = 0, toplamNormal = 0, d0 = 0, d1 = 0, d2 = 0, d3 = 0;
        foreach (Kayit m in musteriler)
        {
            decimal bakiye = m.Ondalik("bakiye");
            // The effective balance adds SalesRules.RiskEk, which the footnote describes as open
            // orders and cheques, to the ledger balance.
            decimal efektif = bakiye + SalesRules.RiskEk(risk, m.Id);
            // A row is skipped only when the balance rounds to zero and the effective figure is
            // also under 0.01. A zero balance with 250 of open risk gives an effective 250, so
            // that customer stays.
            if (Math.Abs(bakiye) < 0.01m && efektif < 0.01m) continue;
            decimal limit = m.Ondalik("risk_limiti");
            // Without a limit, fill is null and shows "limitsiz". Otherwise an effective 7,500
            // against a 10,000 limit gives 75.00.
            decimal? doluluk = limit > 0 ? SalesRules.RoundMoney(efektif / limit * 100, 2) : null;
            // Customers missing from the aging result get the buckets of a new YaslandirmaSonucu.
            var dilim = yas.TryGetValue(m.Id, out var y) ? y.Dilimler : new SalesRules.YaslandirmaSonucu().Dilimler;
            // A row has 11 cells in the order of the export columns. The screen mapping later
            // folds the first three (name, salesperson, channel) into one cell.
            satirlar.Add([EkliRozet(Bag(app, "musteri", m.Id, m.Metin("unvan")), m.Metin("durum") == "bloke" ? "Bloke" : null),
                app.GorunumAdi("plasiyer", m.Tam("plasiyer_id")),
                SalesRules.Kanallar.TryGetValue(m.Metin("kanal"), out var kn) ? kn : string.Empty,
                Para(bakiye), Para(limit), new(doluluk is not null ? "%" + Tr.SayiKisa(doluluk) : "limitsiz", SdArayuz.YuzdeRozet(doluluk)),
                Para(dilim["vadesi_gelmemis"]), Para(dilim["0-30"]), Para(dilim["31-60"]), Para(dilim["61-90"]),
                dilim["90+"] > 0 ? Rozet(Tr.ParaBicim(dilim["90+"]), "kirmizi") : Para(0)]);
            idler.Add(m.Id);
            // Totals accumulate only rows that passed the zero-balance skip, so they match the
            // visible rows.
            toplamBakiye += bakiye;
            toplamNormal += dilim["vadesi_gelmemis"];
            d0 += dilim["0-30"]; d1 += dilim["31-60"]; d2 += dilim["61-90"]; d3 += dilim["90+"];
        }
        // The channel selector is passed to FiltreCubugu under the name "kanal", so Apply writes
        // the choice back to the parameter read above.
        var kanalSecim = Ui.Secim(null, SalesRules.Kanallar.Select(k => new SecimOgesi(k.Key, k.Value)),
            kanal.Length > 0 ? kanal : null, "Tüm kanallar");
        return Cikti(app, "risk-yaslandirma", "Müşteri risk ve yaşlandırma",
            [
                S("Müşteri", "2*"), S("Plasiyer", "*"), S("Kanal", "*"), Sg("Bakiye"), Sg("Risk limiti"),
                Sg("Doluluk"), Sg("Vadesi gelmemiş"), Sg("0–30"), Sg("31–60"), Sg("61–90"), Sg("90+")
            ], satirlar,
            [FiltreCubugu(app, b, null, null, plasiyer, true, null, ("kanal", kanalSecim))],
            [SdArayuz.Not("Doluluk = (bakiye + açık sipariş + vadesi gelmemiş açık çek) / risk limiti. Yaşlandırma: bakiye en yeni teslimatlardan geriye dağıtılır (ödemeler en eski borcu kapatır); siparişle karşılanmayan kalan ERP devir bakiyesidir.")],
            satirlar.Count > 0 ? [Kalin("Toplam"), string.Empty, string.Empty, Kalin(Tr.ParaBicim(toplamBakiye)),
                string.Empty, string.Empty, Kalin(Tr.ParaBicim(toplamNormal)), Kalin(Tr.ParaBicim(d0)),
                Kalin(Tr.ParaBicim(d1)), Kalin(Tr.ParaBicim(d2)), Kalin(Tr.ParaBicim(d3))] : null,
            satirTikla: i => Gezgin.Ac("musteri", idler[i]), altBaslik: Tr.TarihBicim(Tr.Bugun()) + " itibarıyla",
            ekranSutunlari: [new TabloSutunu("Müşteri / plasiyer · kanal", false, "*", 180),
                Sg("Bakiye"), Sg("Risk limiti"), Sg("Doluluk"), Sg("Vadesi gelmemiş"), Sg("0–30"),
                Sg("31–60"), Sg("61–90"), Sg("90+")],
            ekranSatiri: r => [MusteriOzeti(r), .. r[3..]]);
    }

    /// <summary>
    /// Shows the name cell's element on top and joins the salesperson and channel texts with " · "
    /// underneath. When both are empty, only the top part is shown. The cell text stays the name
    /// alone, although this cell is used only on screen.
    /// </summary>
    private static ReportCell MusteriOzeti(ReportCell[] r)
    {
        var ust = r[0].Gorunum as UIElement ?? Ui.Yazi(r[0].Metin);
        string alt = SdArayuz.Birlestir([r[1].Metin, r[2].Metin], " · ");
        return new(r[0].Metin, alt.Length > 0
            ? SdArayuz.TopBottom(ust, alt) : ust);
    }

    /// <summary>Çek/senet portföyü: durum dağılımı, vade takvimi, yaşlandırılmış listesi.</summary>
    public static object CekPortfoy(Uygulama app, SayfaBaglami b)
    {
        // The status summary covers every cheque and note, whatever their status. This report has
        // no salesperson or date filter.
        var durumOzet = app.Db.Satirlar(
            "SELECT `durum`, COUNT(*) AS n, COALESCE(SUM(`tutar`), 0) AS t " +
            "FROM `cek_senet` GROUP BY `durum`")
            .Select(r =>
                new object[] { SdArayuz.SecimRozeti(app, "cek_senet", "durum", r["durum"]), r.Tam("n").ToString(Inv),
                    Tr.ParaBicim(r["t"]) }).ToList();
        // Haftalık vade dağılımı: bu haftanın başından itibaren 8 hafta (çıktıda grafik yazılmaz)
        string bugun = Tr.Bugun(), haftaBasi = Tr.HaftaBasi();
        List<(string Ad, double Deger)> vade = [];
        // Eight consecutive weeks. Week k runs from haftaBasi plus 7k days through 6 days later,
        // so week 2 covers days 14 to 20.
        for (int hafta = 0; hafta < 8; hafta++)
        {
            string hb = Tr.TarihEkle(haftaBasi, hafta * 7), hbit = Tr.TarihEkle(hb, 6);
            decimal toplam = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(`tutar`), 0) FROM `cek_senet` WHERE `durum` IN " +
                "('plasiyerde', 'portfoyde', 'bankada_tahsilde', 'teminatta') " +
                "AND `vade_tarihi` BETWEEN ? AND ?", hb, hbit);
            // Chart labels show each week's first day as "dd.MM" through LedgerPage.Tarih.
            vade.Add((LedgerPage.Tarih(hb).ToString("dd.MM", Inv), (double)toplam));
        }
        // Overdue open amount: the same four open statuses with a due date before today.
        // 'karsiliksiz' is excluded here but listed in the table below.
        decimal gecmis = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(`tutar`), 0) FROM `cek_senet` WHERE `durum` IN " +
            "('plasiyerde', 'portfoyde', 'bankada_tahsilde', 'teminatta') AND `vade_tarihi` < ?", bugun);
        // Open and dishonoured documents, ordered by due date and capped at 500. Row clicks index
        // this list directly.
        var cekler = app.Listele("cek_senet",
            new Kosul { ["durum"] = new[] { "plasiyerde", "portfoyde", "bankada_tahsilde",
                "teminatta", "karsiliksiz" } }, "vade_tarihi ASC", 500);
        List<ReportCell[]> satirlar = [];
        foreach (Kayit c in cekler)
        {
            // A negative day difference is shown as a red "days passed" badge. Dishonoured
            // documents get an empty remaining cell whatever their due date.
            var gun = Tr.GunFarki(bugun, c.Metin("vade_tarihi"));
            // The karekod column is filled only when the document type is "cek". It shows a green
            // badge when the flag is nonzero and a red one otherwise.
            satirlar.Add([Bag(app, "cek_senet", c.Id, c.Metin("seri_no")), app.Goster("cek_senet", "evrak_tur", c["evrak_tur"]),
                app.GorunumAdi("musteri", c.Tam("ciranta_musteri_id")), c.Metin("banka"), Tr.TarihBicim(c["vade_tarihi"]),
                c.Metin("durum") == "karsiliksiz" ? (ReportCell)string.Empty : gun < 0
                    ? Rozet(Math.Abs(gun) + " gün geçti", "kirmizi") : gun + " gün",
                Para(c["tutar"]), Secim(app, "cek_senet", "durum", c["durum"]),
                c.Metin("evrak_tur") == "cek" ? c.Tam("karekod_kaydi_yapildi") != 0 ? Rozet("var", "yesil")
                    : Rozet("yok", "kirmizi") : (ReportCell)string.Empty]);
        }
        // The overdue total is passed with a true flag, and the whole caption uses MutedBrush at
        // size 12 so it reads as a note under the chart.
        TextBlock aciklama = Ui.ZenginYazi(
            "Önümüzdeki 8 haftanın vade dağılımı (hafta başı). Vadesi geçmiş ama tahsil edilmemiş: ",
            (Tr.ParaBicim(gecmis), true));
        aciklama.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        aciklama.FontSize = 12;
        // The status table and the weekly chart are placed side by side in a two-column grid. Both
        // sit in the items above the table, so neither reaches the Excel or PDF export.
        var izgara = Ui.Izgara(new UIElement[]
            {
                Ui.Kart(Ui.Tablo(new TabloSutunu[] { S("Durum", "*"), Sg("Adet"), Sg("Tutar") }, durumOzet, bos: "Çek / senet yok."), "Duruma göre portföy"),
                Ui.Kart(Ui.Dikey(8, Ui.CubukGrafik(vade, "para", 170), aciklama), "Haftalık vade dağılımı")
            },
            sutunSayisi: 2, esikGenislik: 380);
        return Cikti(app, "cek-portfoy", "Çek / senet vade ve portföy",
            [
                S("Seri no"), S("Tür"), S("Ciranta müşteri", "2*"), S("Banka", "*"),
                S("Vade"), S("Kalan"), Sg("Tutar"), S("Durum"), S("Karekod")
            ], satirlar, [izgara], null,
            satirTikla: i => Gezgin.Ac("cek_senet", cekler[i].Id),
            altBaslik: Tr.TarihBicim(bugun) + " itibarıyla", kartBasligi: "Açık ve karşılıksız evraklar (" + satirlar.Count + ")");
    }

    /// <summary>Uyuyan ve kayıp müşteriler: uzun süredir sipariş vermeyen ya da cirosu düşenler.</summary>
    public static object UyuyanMusteriler(Uygulama app, SayfaBaglami b)
    {
        long plasiyer = PlasiyerFiltresi(app, b);
        // Only customers with status "aktif" are checked, capped at 5,000 and ordered by last
        // order date ascending.
        Kosul kosul = new() { ["durum"] = "aktif" };
        if (plasiyer != 0) kosul["plasiyer_id"] = plasiyer;
        string bugun = Tr.Bugun();
        // Two back-to-back 90-day windows: the last 90 days, and the 90 days before that.
        string ucAyOnce = Tr.TarihEkle(bugun, -90), altiAyOnce = Tr.TarihEkle(bugun, -180);
        List<ReportCell[]> satirlar = [];
        List<long> idler = [];
        foreach (var m in app.Listele("musteri", kosul, "son_siparis_tarihi ASC", 5000))
        {
            // Both sums skip cancelled and draft orders and count two database queries per
            // customer.
            decimal son = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_toplam`), 0) FROM `siparis` " +
                "WHERE `musteri_id` = ? AND `durum` NOT IN ('iptal', 'taslak') AND `tarih_saat` >= ?",
                m.Id, ucAyOnce + " 00:00:00");
            decimal onceki = app.Db.DegerOndalik("SELECT COALESCE(SUM(`net_toplam`), 0) FROM `siparis` " +
                "WHERE `musteri_id` = ? AND `durum` NOT IN ('iptal', 'taslak') AND `tarih_saat` >= ? " +
                "AND `tarih_saat` < ?", m.Id, altiAyOnce + " 00:00:00", ucAyOnce + " 00:00:00");
            // Dormancy is decided by SalesRules.UyuyanMu. The footnote reads the same day settings
            // to describe it.
            bool uyuyan = SalesRules.UyuyanMu(app, m);
            // Drop percentage is 0 when there was no earlier revenue, so such customers appear
            // only if dormant. With 10,000 before and 4,000 now the drop is 60 and the row is
            // listed. Growth gives a negative value.
            decimal dusus = onceki > 0 ? (onceki - son) / onceki * 100 : 0;
            if (!uyuyan && dusus < 50) continue;
            // Days since the last order, or null when the field is empty, which shows as "—".
            int? gun = m.Bos("son_siparis_tarihi") ? null : Tr.GunFarki(m.Metin("son_siparis_tarihi"), bugun);
            string tel = m.Metin("telefon");
            UIElement? waGor = null;
            // The WhatsApp button is created only when a phone number exists. The number is first
            // converted by Tr.TelefonUluslararasi.
            if (tel.Length > 0)
            {
                var adres = "https://wa.me/" + Tr.TelefonUluslararasi(tel);
                waGor = Ui.SimgeButon("whatsapp", "WhatsApp ile yaz", () => Ileti.Baglanti(adres));
            }
            // The last cell has empty text, so the button column stays blank in the exports.
            satirlar.Add([Bag(app, "musteri", m.Id, m.Metin("unvan")), app.GorunumAdi("plasiyer", m.Tam("plasiyer_id")),
                SalesRules.Kanallar.TryGetValue(m.Metin("kanal"), out var kn) ? kn : string.Empty,
                m.Bos("son_siparis_tarihi") ? "hiç" : Tr.TarihBicim(m["son_siparis_tarihi"]),
                gun is int g ? (uyuyan ? Rozet(g + " gün", "kirmizi") : (ReportCell)(g + " gün")) : "—",
                Para(son), Para(onceki), dusus >= 50 ? Rozet("-%" + Tr.SayiKisa(dusus, 0), "turuncu") : (ReportCell)string.Empty,
                new(string.Empty, waGor)]);
            idler.Add(m.Id);
        }
        return Cikti(app, "uyuyan-musteriler", "Uyuyan ve kayıp müşteriler",
            [
                S("Müşteri", "2*"), S("Plasiyer", "*"), S("Kanal", "*"),
                S("Son sipariş"), S("Geçen"), Sg("Son 3 ay ciro"), Sg("Önceki 3 ay"), Sg("Düşüş"), S(string.Empty, "56")
            ], satirlar,
            [FiltreCubugu(app, b, null, null, plasiyer)],
            [SdArayuz.Not("Uyuyan: son siparişten bu yana " + app.SektorAyarTam("uyuyan_gun", 21) + " günden (zincir marketlerde " + app.SektorAyarTam("uyuyan_gun_zincir", 30) + " gün) fazla geçen aktif müşteri. Ayrıca son 3 ay cirosu önceki 3 aya göre %50'den fazla düşenler listelenir.")],
            satirTikla: i => Gezgin.Ac("musteri", idler[i]),
            altBaslik: Tr.TarihBicim(bugun) + " itibarıyla");
    }

    /// <summary>Ürün / kategori satışı: dönem, plasiyer ve kanalda miktar, ciro ve kampanya etkisi.</summary>
    public static object UrunSatis(Uygulama app, SayfaBaglami b)
    {
        // Unless given, the start is derived from a point two months before now.
        var (bas, bit) = TarihAraligi(b, Tr.AyBasi(Tr.SureEkle(Saat.Simdi, -2, "month")));
        long plasiyer = PlasiyerFiltresi(app, b);
        // Any "grup" value other than "kategori" groups by product.
        bool kategoriBazinda = b.Al("grup") == "kategori";
        // Parameter order must match the placeholders: start, end, then the salesperson id only
        // when its condition is added.
        var parametreler = new List<object?> { bas + " 00:00:00", bit + " 23:59:59" };
        string plasiyerKosulu = string.Empty;
        if (plasiyer != 0) { plasiyerKosulu = " AND s.`plasiyer_id` = ?"; parametreler.Add(plasiyer); }
        // Per product, the query separates paid from free quantity and sums net and gross. It
        // estimates the campaign discount by applying iskonto1, iskonto2 and genel_iskonto to
        // gross, then the campaign percent. A gross of 1,000 with 10% iskonto1 and 5% campaign
        // gives 1000 × 0.9 × 0.05 = 45.
        var kalemler = app.Db.Satirlar(
            "SELECT k.`urun_id`, SUM(CASE WHEN k.`bedava_mi` = 0 THEN k.`miktar` ELSE 0 END) AS miktar, " +
            "SUM(CASE WHEN k.`bedava_mi` = 1 THEN k.`miktar` ELSE 0 END) AS bedava, " +
            "SUM(k.`net_tutar`) AS net, SUM(k.`brut_tutar`) AS brut, " +
            "SUM(k.`brut_tutar` * (1 - COALESCE(k.`iskonto1`, 0) / 100) * " +
            "(1 - COALESCE(k.`iskonto2`, 0) / 100) * (1 - COALESCE(k.`genel_iskonto`, 0) / 100) * " +
            "COALESCE(k.`kampanya_iskonto`, 0) / 100) AS kamp " +
            "FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` " +
            "WHERE s.`durum` NOT IN ('iptal', 'taslak') AND s.`tarih_saat` BETWEEN ? AND ?" +
            plasiyerKosulu + " GROUP BY k.`urun_id`", parametreler.ToArray());
        // Keyed by product id or category code. sira records the first-seen order of the keys
        // before they are sorted by net.
        Dictionary<string, UrunToplami> toplu = new(StringComparer.Ordinal);
        List<string> sira = [];
        foreach (var r in kalemler)
        {
            // Each grouped row fetches its product. Rows whose product cannot be found are left
            // out of every total.
            Kayit? urun = app.Bul("urun", r.Tam("urun_id"));
            if (urun == null) continue;
            string anahtar = kategoriBazinda ? urun.Metin("kategori") : urun.Id.ToString(Inv);
            if (!toplu.TryGetValue(anahtar, out var t))
            {
                // The first product seen fixes a group's labels. Category names come from
                // SalesRules.Kategoriler, otherwise "Diğer". Id is 0 for categories, so their row
                // click does nothing.
                t = new UrunToplami {
                    Ad = kategoriBazinda
                        ? SalesRules.Kategoriler.TryGetValue(urun.Metin("kategori"), out var kad) ? kad : "Diğer"
                        : urun.Metin("ad"),
                    Kod = kategoriBazinda ? string.Empty : urun.Metin("kod"),
                    Marka = kategoriBazinda ? string.Empty : urun.Metin("marka"), Id = kategoriBazinda ? 0 : urun.Id };
                toplu[anahtar] = t;
                sira.Add(anahtar);
            }
            // Units per case is at least 1, which avoids dividing by zero. 48 units at 12 per case
            // gives 4 cases.
            long koliIci = Math.Max(1, urun.Tam("koli_ici"));
            t.Miktar += r.Ondalik("miktar");
            t.Koli += r.Ondalik("miktar") / koliIci;
            t.Bedava += r.Ondalik("bedava");
            // Free goods are valued at each product's current list price, not at the price on the
            // order line.
            t.BedavaDeger += r.Ondalik("bedava") * urun.Ondalik("liste_fiyati");
            t.Net += r.Ondalik("net");
            t.Brut += r.Ondalik("brut");
            t.Kamp += r.Ondalik("kamp");
        }
        // Groups are sorted by net revenue descending. Row clicks index this sorted list.
        List<UrunToplami> liste = [.. sira.Select(k => toplu[k]).OrderByDescending(t => t.Net)];
        List<ReportCell[]> satirlar = [];
        List<(string Ad, double Deger)> seri = [];
        foreach (var t in liste)
        {
            satirlar.Add([t.Ad, (t.Kod + " " + t.Marka).Trim(), Tr.SayiBicim(t.Miktar, 0),
                Tr.SayiKisa(t.Koli, 1), Para(t.Net), Para(t.Brut - t.Net), Para(t.Kamp),
                t.Bedava > 0 ? Tr.SayiBicim(t.Bedava, 0) + " adet · " + Tr.ParaBicim(t.BedavaDeger) : string.Empty]);
            // Only the top 12 groups by net go into the chart. The table lists all of them.
            if (seri.Count < 12) seri.Add((t.Ad, (double)t.Net));
        }
        SecimAlani grup = Ui.Secim(null, [new("urun", "Ürüne göre"), new("kategori", "Kategoriye göre")],
                kategoriBazinda ? "kategori" : "urun");
        grup.Width = 170;
        List<UIElement> ust = [FiltreCubugu(app, b, bas, bit, plasiyer, true, null, ("grup", grup))];
            if (seri.Count > 0) ust.Add(Ui.Kart(Ui.CubukGrafik(seri, "para"), "En çok satanlar (net ciro)"));
        return Cikti(app, "urun-satis", "Ürün / kategori satış ve kampanya etkisi",
            [
                S(kategoriBazinda ? "Kategori" : "Ürün", "2*"), S("Kod / marka", "*"),
                Sg("Miktar"), Sg("Koli"), Sg("Net ciro"), Sg("Toplam iskonto"), Sg("Kampanya iskontosu"),
                Sg("Bedava (liste değeri)")
            ], satirlar, ust,
            [SdArayuz.Not("Kampanya iskontosu: liste, genel iskonto sonrası tutara uygulanan kampanya yüzdesi. Bedava: koli bedava kampanyasıyla verilen miktar ve ürün liste fiyatıyla değeri.")],
            satirTikla: i => { if (liste[i].Id != 0) Gezgin.Ac("urun", liste[i].Id); },
            altBaslik: Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit));
    }

    /// <summary>
    /// Accumulates one product or category row. The init-only labels are fixed when the group is
    /// first created, and the decimal totals grow for each matching query row.
    /// </summary>
    private sealed class UrunToplami
    {
        public string Ad { get; init; } = string.Empty;
        public string Kod { get; init; } = string.Empty;
        public string Marka { get; init; } = string.Empty;
        public long Id { get; init; }
        public decimal Miktar { get; set; }
        public decimal Koli { get; set; }
        public decimal Bedava { get; set; }
        public decimal Net { get; set; }
        public decimal Brut { get; set; }
        public decimal Kamp { get; set; }
        public decimal BedavaDeger { get; set; }
    }

    /// <summary>Fiyat-iskonto sapması: ek iskontolu kalemler, yetki üstü ve kâr alt sınırı ihlalleri.</summary>
    public static object IskontoSapma(Uygulama app, SayfaBaglami b)
    {
        var (bas, bit) = TarihAraligi(b, Tr.AyBasi());
        long plasiyer = PlasiyerFiltresi(app, b);
        List<ReportCell[]> satirlar = [];
        List<long> idler = [];
        List<object[]> kar = [];
        List<long> detayId = [];
        // Every salesperson is scanned, active or not, unless a filter applies.
        foreach (var p in app.Listele("plasiyer",
            plasiyer == 0 ? new Kosul() : new Kosul { ["id"] = plasiyer }, "ad_soyad ASC"))
        {
            long pid = p.Id;
            // Free lines are excluded, so quantities and unit prices reflect paid goods only.
            var kalemler = app.Db.Satirlar(
                "SELECT k.*, s.`siparis_no`, s.`id` AS sid, s.`tarih_saat` " +
                "FROM `siparis_kalem` k JOIN `siparis` s ON s.`id` = k.`siparis_id` " +
                "WHERE s.`plasiyer_id` = ? AND s.`durum` NOT IN ('iptal', 'taslak') " +
                "AND k.`bedava_mi` = 0 AND s.`tarih_saat` BETWEEN ? AND ?",
                pid, bas + " 00:00:00", bit + " 23:59:59");
            int ekSatir = 0;
            decimal ortToplam = 0, tutar = 0;
            int asimli = 0, karAlti = 0;
            foreach (var k in kalemler)
            {
                decimal ek = k.Ondalik("ek_iskonto");
                if (ek > 0)
                {
                    ekSatir++;
                    ortToplam += ek;
                    // The discount amount is recovered by undoing the discount on net. A net of
                    // 900 at 10% gives 900 / 0.9 × 0.1 = 100. At 100% or more the term is 0, which
                    // avoids dividing by zero.
                    tutar += ek < 100 ? k.Ondalik("net_tutar") / (1 - ek / 100) * ek / 100 : 0;
                    // A line counts as over authority only when it exceeds the salesperson's
                    // max_ek_iskonto by more than 0.0001.
                    if (ek > p.Ondalik("max_ek_iskonto") + 0.0001m) asimli++;
                }
                Kayit? urun = app.Bul("urun", k.Tam("urun_id"));
                // The margin check needs a positive purchase price and quantity. Other lines still
                // count toward the discount figures above.
                if (urun == null || urun.Ondalik("alis_fiyati") <= 0 || k.Ondalik("miktar") <= 0) continue;
                // Floor is cost plus the minimum margin. A cost of 80 with a 25% minimum gives
                // 100, so a unit net of 95 counts as below margin.
                decimal taban = urun.Ondalik("alis_fiyati") * (1 + urun.Ondalik("min_kar_orani") / 100);
                decimal birimNet = k.Ondalik("net_tutar") / k.Ondalik("miktar");
                if (birimNet >= taban - 0.0001m) continue;
                karAlti++;
                // The detail table keeps at most 60 lines across all salespeople, but karAlti
                // keeps counting past that cap.
                if (kar.Count < 60)
                {
                    kar.Add([p.Metin("ad_soyad"), VurguMetni(k.Metin("siparis_no")), urun.Metin("ad"),
                        Tr.ParaBicim(birimNet), Tr.ParaBicim(taban), SalesRules.IskontoMetni(k)]);
                    detayId.Add(k.Tam("sid"));
                }
            }
            // Counts pending, approved and rejected approval requests of the two discount-related
            // types within the period.
            Kayit? onay = app.Db.Satir("SELECT COALESCE(SUM(CASE WHEN `durum` = 'bekliyor' THEN 1 ELSE 0 END), 0) AS b, " +
                "COALESCE(SUM(CASE WHEN `durum` = 'onaylandi' THEN 1 ELSE 0 END), 0) AS o, " +
                "COALESCE(SUM(CASE WHEN `durum` = 'reddedildi' THEN 1 ELSE 0 END), 0) AS r " +
                "FROM `onay_talebi` WHERE `plasiyer_id` = ? AND `tur` IN ('iskonto_asimi', 'kar_alti') " +
                "AND `talep_zamani` BETWEEN ? AND ?", pid, bas + " 00:00:00", bit + " 23:59:59");
            satirlar.Add([Bag(app, "plasiyer", pid, p.Metin("ad_soyad")), "%" + Tr.SayiKisa(p["max_ek_iskonto"], 2), ekSatir.ToString(Inv),
                ekSatir > 0 ? "%" + Tr.SayiKisa(ortToplam / ekSatir, 2) : "—", Para(tutar),
                asimli > 0 ? Rozet(asimli.ToString(Inv), "turuncu") : (ReportCell)"0", karAlti > 0 ? Rozet(karAlti.ToString(Inv), "kirmizi") : (ReportCell)"0",
                (onay?.Tam("b") ?? 0) + " / " + (onay?.Tam("o") ?? 0) + " / " + (onay?.Tam("r") ?? 0)]);
            idler.Add(pid);
        }
        // The below-margin detail card goes below the table on screen only. Its rows open the
        // order through detailId.
        var karKart = Ui.Kart(Ui.Tablo(new TabloSutunu[] { S("Plasiyer", "*"), S("Sipariş"), S("Ürün", "1.6*"), Sg("Birim net"),
            Sg("Taban (alış + min. kâr)"), S("İskontolar", "*") }, kar,
            onSatir: i => Gezgin.Ac("siparis", detayId[i]), bos: "Kâr alt sınırı altında satır yok."),
            "Kâr alt sınırı altındaki satırlar");
        return Cikti(app, "iskonto-sapma", "Fiyat-iskonto sapması",
            [
                S("Plasiyer", "1.6*"), Sg("Yetki"), Sg("Ek iskontolu satır"), Sg("Ort. ek iskonto"),
                Sg("Ek iskonto tutarı"), Sg("Yetki üstü"), Sg("Kâr altı"), S("Onay talebi (bekleyen / onay / red)")
            ], satirlar, [FiltreCubugu(app, b, bas, bit, plasiyer)], [karKart],
            satirTikla: i => Gezgin.Ac("plasiyer", idler[i]),
            altBaslik: Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit));
    }
}
