/*
 * Sales rules for approving orders, measuring credit risk, ageing receivables, spotting dormant
 * customers, and saving collections. SiparisDenetimleri reads the customer, the salesperson, the
 * order lines and the sector settings, and returns a list of Ihlal using Risk and Yaslandirma.
 * OnayEsitle then reconciles that list with the order's onay_talebi rows and decides the order
 * status. Risk and RiskTumu add up open orders and unexpired open cheques, and Yaslandirma spreads
 * the balance over recent deliveries into age buckets, caching results per app instance.
 * TahsilatOnce validates and fills a collection before it is saved; TahsilatSonra needs the saved
 * Id to sync the cheque portfolio and the current account.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SahaDefter;

public static partial class SalesRules
{
    /// <summary>Sipariş kaydedilirken çalışan denetim kuralları: risk, vade, karşılıksız geçmişi, iskonto, kâr alt sınırı,
    /// fiyat farkı ve B2B kaynağı.</summary>
    /// <param name="app">Uygulama ortamı.</param><param name="s">Sipariş başlığı.</param>
    /// <returns>İhlal listesi; boşsa satış doğrudan onaylanır.</returns>
    public static List<Ihlal> SiparisDenetimleri(Uygulama app, Kayit s)
    {
        var liste = new List<Ihlal>();
        // Without a customer record the list stays empty, so the order is treated as needing no
        // approval.
        var m = app.Bul("musteri", s.Tam("musteri_id"));
        if (m is null) return liste;
        // pl is null when no salesperson is set, and the salesperson term and discount checks
        // below are then skipped.
        var pl = s.Bos("plasiyer_id") ? null : app.Bul("plasiyer", s.Tam("plasiyer_id"));
        // An empty payment type counts as "vadeli", so the term and bounced-cheque rules still
        // apply to it.
        var odeme = s.Bos("odeme_sekli") ? "vadeli" : s.Metin("odeme_sekli");
        var genel = s.Ondalik("genel_toplam");

        // 1) Risk aşımı — kullanım (bakiye + açık sipariş + açık çek + bu sipariş) müşterinin risk limitiyle kıyaslanır.
        var onayEsigi = app.SektorAyarOndalik("risk_onay_esigi", 100m);
        // Thresholds are percentages (defaults 100 and 120). Example: with limit 10,000, a usage
        // of 11,000 gives 110%, which is above 100 but not above 120, so sales-manager approval is
        // needed; 12,500 gives 125% and needs a manager. The 0.0001 margin keeps exactly 100.00
        // from being flagged.
        var yoneticiEsigi = app.SektorAyarOndalik("risk_yonetici_esigi", 120m);
        // Passing s.Id excludes this order's stored total from the open orders, so the new total
        // in genel is not counted twice when an order is re-saved.
        var r = Risk(app, m, s.Id, genel);
        // A blocked customer always needs a manager, whatever the ratio.
        if (m.Metin("durum") == "bloke")
            liste.Add(new Ihlal("risk_asimi", "yonetici", "Bloke müşteri — sevk için yönetici onayı gerekir."));
        else if (m.Ondalik("risk_limiti") <= 0m)
        {
            // With a zero or negative limit r.Oran is null, so no ratio check is possible and only
            // cash or credit card sales pass.
            if (odeme is not ("pesin" or "kredi_karti"))
                liste.Add(new Ihlal("risk_asimi", "yonetici", $"Risk limiti tanımsız müşteri; yalnız peşin / kredi kartı satış yapılabilir (ödeme: {Etiket(Odeme, odeme)})."));
        }
        else if (r.Oran > onayEsigi + 0.0001m)
            liste.Add(new Ihlal("risk_asimi", r.Oran > yoneticiEsigi + 0.0001m ? "yonetici" : "satis_muduru",
                $"Risk %{Tr.SayiKisa(r.Oran, 1)} (kullanım {Tr.ParaBicim(r.Kullanim)} / limit {Tr.ParaBicim(r.Limit)})"));

        // 2) Vade aşımı — tolerans üstü gecikmiş borç ya da müşterinin/plasiyerin sınırının üstünde vade.
        var vnot = new List<string>();
        var y = Yaslandirma(app, m);
        var tol = app.SektorAyarTam("vade_tolerans_gun", 15);
        // Both conditions must hold: some amount is overdue, and the oldest due date is further
        // back than the tolerance. Example: tolerance 15 and the oldest item 20 days late gives a
        // note.
        if (y.VadesiGecmis > 0.009m && y.GecikmeGun > tol)
            vnot.Add($"vadesi geçmiş {Tr.ParaBicim(y.VadesiGecmis)}, {y.GecikmeGun} gün gecikme");
        var vade = s.Tam("vade_gun");
        if (odeme == "vadeli" || odeme == "cek")
        {
            // The salesperson cap is checked only when it is above zero; the customer's own term
            // is always checked.
            if (vade > m.Tam("vade_gun") || (pl is not null && pl.Tam("max_vade_gun") > 0 && vade > pl.Tam("max_vade_gun")))
                vnot.Add($"sipariş vadesi {vade} gün (müşteri {m.Tam("vade_gun")}{(pl is not null ? $", plasiyer sınırı {pl.Tam("max_vade_gun")}" : "")})");
        }
        // Overdue debt and excess term are merged into one vade_asimi violation.
        if (vnot.Count > 0) liste.Add(new Ihlal("vade_asimi", "satis_muduru", Tr.TrBasBuyuk(string.Join("; ", vnot))));

        // 3) Karşılıksız geçmişi olan müşteriye vadeli / çekli satış.
        if (m.Tam("karsiliksiz_sayisi_12ay") >= 1 && (odeme == "vadeli" || odeme == "cek"))
            liste.Add(new Ihlal("karsiliksiz_gecmisi", "yonetici",
                $"Son 12 ayda {m.Tam("karsiliksiz_sayisi_12ay")} karşılıksız çek; vadeli / çekli satış için yönetici onayı."));

        // 4) İskonto aşımı — plasiyerin girdiği ek iskonto, plasiyer yetkisinin üstünde.
        var kalemler = app.Kalemler("siparis", s.Id);
        // Without a creator, or without a matching user row, the role is an empty string.
        var olusturanRol = s.Bos("olusturan_id") ? "" : app.Db.DegerMetin("SELECT `rol` FROM `sistem_kullanici` WHERE `id` = ?", s.Tam("olusturan_id")) ?? "";
        // The discount limit applies only to field orders or orders a salesperson created, and
        // only when a salesperson is linked.
        if (pl is not null && (s.Metin("kaynak") == "saha" || olusturanRol == "plasiyer"))
        {
            // Takes the highest extra discount over non-free lines; with no such lines it is 0, so
            // nothing is flagged.
            var en = kalemler.Where(k => k.Tam("bedava_mi") == 0).Select(k => k.Ondalik("ek_iskonto")).DefaultIfEmpty(0m).Max();
            if (en > pl.Ondalik("max_ek_iskonto") + 0.0001m)
                liste.Add(new Ihlal("iskonto_asimi", "satis_muduru", $"Ek iskonto %{Tr.SayiKisa(en, 2)} (plasiyer yetkisi %{Tr.SayiKisa(pl.Ondalik("max_ek_iskonto"), 2)})"));
        }

        // 5) Kâr alt sınırı — net birim satış, alış fiyatı + asgari kâr oranının altında.
        var dar = new List<string>();
        foreach (var k in kalemler)
        {
            // Skipping zero or negative quantities also prevents a division by zero below.
            if (k.Tam("bedava_mi") != 0 || k.Ondalik("miktar") <= 0m) continue;
            var u = app.Bul("urun", k.Tam("urun_id"));
            // Products without a purchase price cannot be tested and are skipped.
            if (u is null || u.Ondalik("alis_fiyati") <= 0m) continue;
            var net = k.Ondalik("net_tutar") / k.Ondalik("miktar");
            // Example: purchase price 50 and minimum margin 20 give min 60; a line of 20 units
            // with net 1,150 has a unit net of 57.5 and is flagged.
            var min = u.Ondalik("alis_fiyati") * (1m + u.Ondalik("min_kar_orani") / 100m);
            if (net < min - 0.0001m) dar.Add($"{u.Metin("ad")} (birim net {Tr.ParaBicim(net)} < {Tr.ParaBicim(min)})");
        }
        // Only the first four products are named; an ellipsis marks any more.
        if (dar.Count > 0)
            liste.Add(new Ihlal("kar_alti", "yonetici", "Kâr alt sınırı altında: " + string.Join(", ", dar.Take(4)) + (dar.Count > 4 ? " …" : "")));

        // 6) Fiyat / cihaz farkı — cihazdaki fiyat listesi sürümü eskiyse ya da çevrimdışı cihaz toplamı sunucu
        // toplamından ayrışıyorsa müdür onayı.
        var tarih = DatePart(s.Metin("tarih_saat"));
        // The current price-list version is taken at the order's date, or with null when the order
        // has no date.
        var sunucuSurum = MusteriFiyatlari(app, m, tarih.Length > 0 ? tarih : null).Surum;
        var fyNot = new List<string>();
        // A version is compared only when the device sent one.
        if (s["fiyat_listesi_surum"] is not null && s.Tam("fiyat_listesi_surum") < sunucuSurum)
            fyNot.Add($"cihazdaki fiyat listesi sürümü {s.Tam("fiyat_listesi_surum")}, güncel sürüm {sunucuSurum}");
        // Only offline orders are compared; differences up to 0.01 are treated as rounding.
        if (s.Tam("cevrimdisi") != 0 && s["cihaz_genel_toplam"] is not null && Math.Abs(genel - s.Ondalik("cihaz_genel_toplam")) > 0.01m)
            fyNot.Add($"cihaz toplamı {Tr.ParaBicim(s["cihaz_genel_toplam"])}, sunucu {Tr.ParaBicim(genel)} (fark {Tr.ParaBicim(genel - s.Ondalik("cihaz_genel_toplam"))})");
        if (fyNot.Count > 0) liste.Add(new Ihlal("fiyat_farki", "satis_muduru", Tr.TrBasBuyuk(string.Join("; ", fyNot))));

        // 7) B2B — müşterinin kendi portal talebi (anomali olmasa da müdür kanalı onaylar).
        if (s.Metin("kaynak") == "b2b")
            liste.Add(new Ihlal("b2b_siparis", "satis_muduru", $"Müşterinin B2B sipariş linkinden geldi ({Tr.ParaBicim(genel)})."));
        // Violations come out in the fixed order 1 to 7.
        return liste;
    }

    /// <summary>İhlalleri onay talebi kayıtlarıyla eşitler: yeniler için 'bekliyor', mevcut bekleyenler için güncel değer
    /// ve rol; koşulu kalkan bekleyenler 'gecersiz' olur. Dönüş: (sipariş_durumu, bildirim özeti).</summary>
    public static (string Durum, string Ozet) OnayEsitle(Uygulama app, Kayit s, List<Ihlal> ihlaller)
    {
        var sid = s.Id;
        // Ascending id order means FirstOrDefault below picks the oldest pending request of a
        // type.
        var talepler = app.Listele("onay_talebi", new() { ["siparis_id"] = sid }, "id ASC");
        var gereken = new List<string>();
        var ozet = new List<string>();
        foreach (var ih in ihlaller)
        {
            // Zaten 'onaylandi' bir kayıt varsa yetki seviyesi artmadığı sürece aynı karar geçerlidir — tekrar
            // 'bekliyor'a çekmek her onaylanmış kilidi boşa düşürürdü.
            if (talepler.Any(t => t.Metin("tur") == ih.Tur && t.Metin("durum") == "onaylandi"
                && RolSira(t.Metin("gereken_rol")) >= RolSira(ih.Rol))) continue;
            var bek = talepler.FirstOrDefault(t => t.Metin("tur") == ih.Tur && t.Metin("durum") == "bekliyor");
            if (bek is not null)
            {
                // The required role is never lowered: the higher of the pending and the new role
                // is kept. Example: pending "yonetici" with new "satis_muduru" stays "yonetici".
                var rol = RolSira(bek.Metin("gereken_rol")) >= RolSira(ih.Rol) ? bek.Metin("gereken_rol") : ih.Rol;
                // Writes only when the value or the role changed; the stored value is cut to 480
                // characters.
                if (bek.Metin("hesaplanan_deger") != ih.Deger || rol != bek.Metin("gereken_rol"))
                    app.Kaydet("onay_talebi", new Kayit { ["hesaplanan_deger"] = Tr.Kisalt(ih.Deger, 480), ["gereken_rol"] = rol }, bek.Id, null, KaydetSecenek.DenetimsizSecenek);
            }
            else
            {
                // The requester is the current user, otherwise the order's creator.
                app.Kaydet("onay_talebi", new Kayit
                {
                    ["tur"] = ih.Tur, ["siparis_id"] = sid, ["musteri_id"] = s.Tam("musteri_id"),
                    ["plasiyer_id"] = s.TamVeyaNull("plasiyer_id") is > 0 ? s.Tam("plasiyer_id") : null,
                    ["talep_eden_id"] = app.Kimlik.KullaniciId ?? (s.TamVeyaNull("olusturan_id") is > 0 ? s.Tam("olusturan_id") : null),
                    ["talep_zamani"] = Tr.Simdi(), ["hesaplanan_deger"] = Tr.Kisalt(ih.Deger, 480),
                    ["gereken_rol"] = ih.Rol, ["durum"] = "bekliyor",
                }, null, null, KaydetSecenek.DenetimsizSecenek);
            }
            // Types skipped as already approved are not added, so an order whose remaining
            // violations are all approved comes out "onaylandi", and a pending row of such a type
            // is marked invalid below.
            gereken.Add(ih.Tur);
            ozet.Add(Etiket(OnayTurleri, ih.Tur) + ": " + ih.Deger);
        }
        // Koşul gitmiş: bekleyen talepler geçersiz olur.
        foreach (var bek in talepler)
            if (bek.Metin("durum") == "bekliyor" && !gereken.Contains(bek.Metin("tur")))
                app.Db.Guncelle("onay_talebi", new Kayit { ["durum"] = "gecersiz", ["karar_notu"] = "Sipariş değişti; koşul ortadan kalktı.", ["karar_zamani"] = Tr.Simdi() }, bek.Id);
        // Any unapproved violation keeps the order waiting; the summary joins "label: value"
        // entries.
        return (gereken.Count > 0 ? "onay_bekliyor" : "onaylandi", string.Join(" · ", ozet));
    }

    /// <summary>Risk denklemi: (bakiye + açık siparişler + vadesi bugün/sonrası ödenmemiş çekler + yeni tutar) ÷ limit × 100.
    /// Sipariş güncellemesinde hariç tutulan eski sipariş sayılmaz.</summary>
    public static RiskBilgisi Risk(Uygulama app, Kayit m, long? haricSiparis = null, decimal yeni = 0m)
    {
        var p = new List<object?> { m.Id };
        // Only orders in these three statuses count as open exposure.
        var sql = "SELECT COALESCE(SUM(`genel_toplam`), 0) FROM `siparis` WHERE `musteri_id` = ? AND `durum` IN ('onaylandi', 'toplaniyor', 'sevk_edildi')";
        // haricSiparis is ignored when null or not positive.
        if (haricSiparis is > 0) { sql += " AND `id` <> ?"; p.Add(haricSiparis.Value); }
        var acikSiparis = app.Db.DegerOndalik(sql, p.ToArray());
        // Cheques the customer endorsed count only while still in one of these statuses and due
        // today or later.
        var acikCek = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`), 0) FROM `cek_senet` WHERE `ciranta_musteri_id` = ? AND `durum` IN ('plasiyerde', 'portfoyde', 'bankada_tahsilde', 'teminatta', 'ciro_edildi') AND `vade_tarihi` >= ?", m.Id, Tr.Bugun());
        var kullanim = RoundMoney(m.Ondalik("bakiye") + acikSiparis + acikCek + yeni, 2);
        var limit = m.Ondalik("risk_limiti");
        // Example: balance 4,000, open orders 3,000, cheques 2,000 and new 1,000 give usage
        // 10,000; with limit 8,000 the ratio is 125.00. A limit of zero or less gives a null
        // ratio.
        return new RiskBilgisi(m.Ondalik("bakiye"), acikSiparis, acikCek, yeni, kullanim, limit, limit > 0m ? RoundMoney(kullanim / limit * 100m, 2) : null);
    }

    /// <summary>Tüm müşteriler için açık sipariş ve vadesi geçmemiş açık çek toplamı.</summary>
    public static Dictionary<long, (decimal Siparis, decimal Cek)> RiskTumu(Uygulama app)
    {
        var d = new Dictionary<long, (decimal Siparis, decimal Cek)>();
        // Two grouped queries are merged into one dictionary; each pass keeps the other pass's
        // value if it is already there, so a customer with only cheques gets Siparis 0.
        foreach (var r in app.Db.Satirlar("SELECT `musteri_id` AS m, SUM(`genel_toplam`) AS t FROM `siparis` WHERE `durum` IN ('onaylandi', 'toplaniyor', 'sevk_edildi') GROUP BY `musteri_id`"))
        { d[r.Tam("m")] = (r.Ondalik("t"), d.TryGetValue(r.Tam("m"), out var e) ? e.Cek : 0m); }
        foreach (var r in app.Db.Satirlar("SELECT `ciranta_musteri_id` AS m, SUM(`tutar`) AS t FROM `cek_senet` WHERE `durum` IN ('plasiyerde', 'portfoyde', 'bankada_tahsilde', 'teminatta', 'ciro_edildi') AND `vade_tarihi` >= ? GROUP BY `ciranta_musteri_id`", Tr.Bugun()))
        { d[r.Tam("m")] = (d.TryGetValue(r.Tam("m"), out var e) ? e.Siparis : 0m, r.Ondalik("t")); }
        return d;
    }

    /// <summary>Tekil müşteri için açık sipariş + çek toplamı.</summary>
    public static decimal RiskEk(Dictionary<long, (decimal Siparis, decimal Cek)> riskler, long musteriId)
        => riskler.TryGetValue(musteriId, out var r) ? r.Siparis + r.Cek : 0m;

    /// <summary>Vade yaşlandırması: bakiye en yeni teslimatlardan geriye doğru kalemlere dağıtılır, kalan kısım devir
    /// bakiyesi sayılır. Dilimler: vadesi gelmemiş / 0-30 / 31-60 / 61-90 / 90+. <paramref name="siparisler"/> verilmezse
    /// müşterinin son teslimatları okunur ve aynı müşteri + bakiye + güncelleme + gün için sonuç önbellekten döner.</summary>
    public static YaslandirmaSonucu Yaslandirma(Uygulama app, Kayit m, List<Kayit>? siparisler = null)
    {
        // The cache belongs to this app instance; the key changes with the balance, the last
        // update or the day.
        var bell = YasBellek.GetOrCreateValue(app);
        var bugun = Tr.Bugun();
        var anahtar = m.Id + "|" + FormatFixed(m.Ondalik("bakiye"), 2) + "|" + m.Metin("guncelleme") + "|" + bugun;
        // An explicit list skips the cache lookup, but the result is still stored below, which is
        // how YaslandirmaTumu fills it.
        if (siparisler is null && bell.TryGetValue(anahtar, out var onbellek)) return onbellek;
        var s = new YaslandirmaSonucu();
        var bakiye = m.Ondalik("bakiye");
        // A balance of 0.009 or less gives no items and no overdue amount.
        if (bakiye > 0.009m)
        {
            // Reads at most 400 deliveries, newest first.
            siparisler ??= app.Db.Satirlar("SELECT `siparis_no`, `genel_toplam`, `vade_gun`, `teslim_zamani`, `tarih_saat` FROM `siparis` WHERE `musteri_id` = ? AND `durum` = 'teslim_edildi' ORDER BY `teslim_zamani` DESC, `id` DESC LIMIT 400", m.Id);
            foreach (var t in siparisler)
            {
                if (bakiye <= 0.009m) break;
                // Example: balance 1,500 against newest deliveries of 1,000 and 800 yields items
                // of 1,000 and 500 and leaves nothing for carry-over.
                var tutar = Math.Min(bakiye, t.Ondalik("genel_toplam"));
                if (tutar <= 0m) continue;
                bakiye -= tutar;
                // The due date is the delivery day, or the order date if there was no delivery
                // time, plus the order's term, falling back to the customer's.
                var gun = DatePart(t.Bos("teslim_zamani") ? t.Metin("tarih_saat") : t.Metin("teslim_zamani"));
                var vn = t["vade_gun"] is not null ? t.Tam("vade_gun") : m.Tam("vade_gun");
                s.Kalemler.Add(new YasKalemi(t.Metin("siparis_no"), tutar, Tr.TarihEkle(gun, (int)vn, "day"), 0));
            }
            if (bakiye > 0.009m)                                            // devir/ERP bakiyesi → ERP'deki en eski vade, yoksa bugün
                s.Kalemler.Add(new YasKalemi("Devir / ERP bakiyesi", bakiye, m.Bos("erp_en_eski_vade") ? bugun : m.Metin("erp_en_eski_vade"), 0));
        }
        var gecmis = 0m;
        string? enEski = null;
        for (var i = 0; i < s.Kalemler.Count; i++)
        {
            var k = s.Kalemler[i];
            // A positive g is days past due. Example: due 40 days ago falls into "31-60".
            var g = Tr.GunFarki(k.Vade, bugun);
            s.Kalemler[i] = k with { Gecikme = g };
            if (g <= 0) s.Dilimler["vadesi_gelmemis"] += k.Tutar;
            else
            {
                gecmis += k.Tutar;
                var dilim = g <= 30 ? "0-30" : g <= 60 ? "31-60" : g <= 90 ? "61-90" : "90+";
                s.Dilimler[dilim] += k.Tutar;
            }
            // The oldest due date is tracked over all items, not-yet-due ones included.
            if (enEski is null || Karsilastir(k.Vade, enEski) < 0) enEski = k.Vade;
        }
        s.VadesiGecmis = RoundMoney(gecmis, 2);
        s.EnEskiVade = enEski;
        // The delay is never negative; with no items it is 0.
        s.GecikmeGun = enEski is not null ? Math.Max(0, Tr.GunFarki(enEski, bugun)) : 0;
        // Once past 500 entries the whole cache is dropped, not trimmed.
        if (bell.Count > 500) bell.Clear();
        bell[anahtar] = s;
        return s;
    }

    /// <summary>Çok müşteri için toplu yaşlandırma: teslimatlar 400'lük müşteri dilimleriyle tek sorguda okunur.</summary>
    public static Dictionary<long, YaslandirmaSonucu> YaslandirmaTumu(Uygulama app, IEnumerable<Kayit> musteriler)
    {
        // Customers with no positive balance are left out of the result entirely.
        var liste = musteriler.Where(m => m.Ondalik("bakiye") > 0.009m).ToList();
        var sonuc = new Dictionary<long, YaslandirmaSonucu>();
        if (liste.Count == 0) return sonuc;
        var teslim = new Dictionary<long, List<Kayit>>();
        // Ids are queried 400 at a time to bound the IN list; unlike the single-customer read,
        // rows per customer are not limited.
        foreach (var dil in liste.Select(m => m.Id).Chunk(400))
        {
            var yerTutucu = string.Join(",", Enumerable.Repeat("?", dil.Length));
            foreach (var t in app.Db.Satirlar("SELECT `musteri_id`, `siparis_no`, `genel_toplam`, `vade_gun`, `teslim_zamani`, `tarih_saat` FROM `siparis` WHERE `durum` = 'teslim_edildi' AND `musteri_id` IN (" + yerTutucu + ") ORDER BY `teslim_zamani` DESC, `id` DESC", dil.Cast<object?>().ToArray()))
            {
                if (!teslim.TryGetValue(t.Tam("musteri_id"), out var l)) teslim[t.Tam("musteri_id")] = l = new List<Kayit>();
                l.Add(t);
            }
        }
        foreach (var m in liste)
            sonuc[m.Id] = Yaslandirma(app, m, teslim.TryGetValue(m.Id, out var l) ? l : new List<Kayit>());
        return sonuc;
    }


    /// <summary>Uyuyan müşteri eşiği (gün); zincir marketler için ayrı ayar.</summary>
    public static long UyuyanEsik(Uygulama app, Kayit m)
        => m.Metin("kanal") == "zincir_market" ? app.SektorAyarTam("uyuyan_gun_zincir", 30) : app.SektorAyarTam("uyuyan_gun", 21);

    /// <summary>Uyuyan müşteri: aktif ve son siparişinden (yoksa oluşturmadan) bu yana eşikten fazla gün geçmiş.</summary>
    public static bool UyuyanMu(Uygulama app, Kayit m)
    {
        // Only active customers can be dormant.
        if (m.Metin("durum") != "aktif") return false;
        var son = m.Bos("son_siparis_tarihi") ? DatePart(m.Metin("olusturma")) : m.Metin("son_siparis_tarihi");
        // An empty date gives false. Example: threshold 21 and the last order 25 days ago gives
        // true.
        return son != "" && Tr.GunFarki(son, Tr.Bugun()) > UyuyanEsik(app, m);
    }

    /// <summary>Tahsilat kaydedilmeden önce: plasiyer yetkisi, gün sonu kilidi ve çek / senet doğrulamaları.</summary>
    public static Kayit TahsilatOnce(Kayit t, Kayit? eski, Uygulama app)
    {
        var rol = CurrentRole(app);
        var m = t.Bos("musteri_id") ? null : app.Bul("musteri", t.Tam("musteri_id"));
        if (rol == "plasiyer")
        {
            var plId = AktifPlasiyerId(app);
            // A salesperson user must be linked to a salesperson card before any collection is
            // saved.
            if (plId == 0) throw new Hata("Kullanıcınız bir plasiyer kartına bağlı değil.");
            if (eski is not null && eski.Tam("plasiyer_id") != plId) throw new Hata("Başka bir plasiyerin tahsilatını değiştiremezsiniz.");
            // A salesperson may edit only their own collections that are still in hand.
            if (eski is not null && eski.Metin("teslim_durumu") != "plasiyerde") throw new Hata("Kasaya teslim edilmiş tahsilat değiştirilemez; muhasebeye başvurun.");
            t["plasiyer_id"] = plId;
            // A salesperson's collection is always owned by them and marked as still in their
            // hand.
            t["teslim_durumu"] = "plasiyerde";
        }
        // Otherwise the salesperson falls back to the customer's, or null.
        if (m is not null && t.Bos("plasiyer_id")) t["plasiyer_id"] = m.TamVeyaNull("plasiyer_id") is > 0 ? m.Tam("plasiyer_id") : null;
        // Entries by other roles default to already handed in.
        if (t.Bos("teslim_durumu")) t["teslim_durumu"] = "teslim_edildi";
        // After day-end reconciliation, amount (beyond 0.001) and type are locked except for
        // manager or system.
        if (eski is not null && !eski.Bos("gun_sonu_id") && !YoneticiVeyaSistem(app)
            && (Math.Abs(eski.Ondalik("tutar") - t.Ondalik("tutar")) > 0.001m || eski.Metin("tur") != t.Metin("tur")))
            throw new Hata("Gün sonu mutabakatı yapılmış tahsilatın tutarı ve türü değiştirilemez.");
        // Çek / senet doğrulamaları.
        var tur = t.MetinVeyaNull("tur") ?? "nakit";
        if (tur is "cek" or "senet")
        {
            // Without a collection date, today's date is used.
            var tar = DatePart(t.MetinVeyaNull("tarih_saat") ?? Tr.Bugun());
            // Dates are compared with Karsilastir, so a due date on the collection day passes.
            if (!t.Bos("evrak_vade") && Karsilastir(t.Metin("evrak_vade"), tar) < 0)
                throw new Hata("Çek / senet vadesi tahsilat tarihinden önce olamaz.");
            // Çek: ön ve arka yüz fotoğrafı zorunlu (ayarla kapatılabilir).
            if (tur == "cek" && app.SektorAyarBool("cek_foto_zorunlu", true)
                && (t.Bos("evrak_on_foto") || t.Bos("evrak_arka_foto")))
                throw new Hata("Çek tahsilatında çekin ön ve arka yüz fotoğrafı zorunludur (saha ekranında fotoğrafları ekleyin).");
        }
        // Returns the same record, changed in place.
        return t;
    }

    /// <summary>Çek / senet tahsilatında `cek_senet` portföy kaydını günceller ya da açar; cari hesabı eşitler.</summary>
    public static void TahsilatSonra(Kayit t, Kayit? eski, Uygulama app)
    {
        var id = t.Id;
        // A cek_senet_id of 0 means no linked portfolio record.
        var evrakId = t.Tam("cek_senet_id");
        // Bağlı portföy kaydı açıksa evrak bilgileriyle güncellenir, bağlı kayıt yoksa portföye yeni girer.
        if (t.Metin("tur") is "cek" or "senet")
        {
            // When no serial number was entered, one is built from the collection number; without
            // an explicit due date the collection day is used.
            var belge = new Kayit
            {
                ["evrak_tur"] = t.Metin("tur"), ["seri_no"] = t.Bos("evrak_seri_no") ? "TH-" + t.Metin("tahsilat_no") : t.Metin("evrak_seri_no"),
                ["banka"] = t["evrak_banka"], ["sube"] = t["evrak_sube"], ["kesideci"] = t["evrak_kesideci"], ["kesideci_vkn_tckn"] = t["evrak_kesideci_vkn"],
                ["ciranta_musteri_id"] = t.Tam("musteri_id"), ["tutar"] = t.Ondalik("tutar"),
                ["vade_tarihi"] = t.Bos("evrak_vade") ? DatePart(t.Metin("tarih_saat")) : t.Metin("evrak_vade"), ["alis_tarihi"] = DatePart(t.Metin("tarih_saat")),
                ["on_foto"] = t["evrak_on_foto"], ["arka_foto"] = t["evrak_arka_foto"], ["karekod_verisi"] = t["evrak_karekod"],
            };
            var mevcut = evrakId != 0 ? app.Bul("cek_senet", evrakId) : null;
            if (mevcut is not null)
            {
                // Records that have already moved on (bank, endorsement and so on) are left
                // unchanged.
                if (mevcut.Metin("durum") is "plasiyerde" or "portfoyde")
                    app.Kaydet("cek_senet", belge, evrakId, null, KaydetSecenek.DenetimsizSecenek);     // zenginleştirme (durum korunur)
            }
            else
            {
                // A new record's state follows whether the collection is still with the
                // salesperson.
                belge["durum"] = t.Metin("teslim_durumu") == "plasiyerde" ? "plasiyerde" : "portfoyde";
                evrakId = app.Kaydet("cek_senet", belge, null, null, KaydetSecenek.DenetimsizSecenek);   // yeni giriş
                // The new portfolio id is written back to the collection directly.
                app.Db.Guncelle("tahsilat", new Kayit { ["cek_senet_id"] = evrakId }, id);
            }
        }
        else if (evrakId != 0 && app.Bul("cek_senet", evrakId) is { } ec && ec.Metin("durum") is "plasiyerde" or "portfoyde")
        {
            // When the type changes away from cheque or note, the link is cleared before the
            // portfolio record is deleted, and only while that record is still in hand.
            app.Db.Guncelle("tahsilat", new Kayit { ["cek_senet_id"] = null }, id);
            app.Sil("cek_senet", evrakId);
        }
        // Muhasebe: tahsilat cari hesaba işlenir, müşteri özeti yenilenir.
        {
            // The collection enters the current account as a negative amount; eski is passed along
            // with it.
            CariEsitle(app, "tahsilat", t, eski, "musteri_id", -t.Ondalik("tutar"));
            // The customer summary is refreshed after the account entry.
            MusteriYenile(app, t.Tam("musteri_id"));
        }
    }
}
