/*
 * Implements the before-save, after-save and delete hooks and calculations for collections
 * (tahsilat), cheques and notes (cek_senet), day-end reconciliations (gun_sonu), route plans and
 * visits, plus the code-to-label lookup tables they use. The "Once" hooks check or fill a record
 * before it is written and reject it by throwing Hata. The "Sonra" hooks run after a write or
 * delete to adjust customer accounts or linked rows. GunSonuOzet produces the totals that
 * GunSonuOnce stores and GunSonuSonra uses to stamp collections with the day-end id. RotaPlani
 * feeds ZiyaretOnce and ZiyaretUyumu, and ZiyaretSonra writes the son_ziyaret dates that RotaPlani
 * reads on later days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CY.Veri;

namespace SahaDefter
{
    public static partial class SalesRules
    {
        /// <summary>
        /// Deletion guard for a collection. Once it is tied to a day-end it can never be removed.
        /// If it carries a cheque, deletion is allowed only while that cheque is still plasiyerde
        /// or portfoyde, or when the cheque row is not found.
        /// </summary>
        public static void TahsilatSilOnce(Kayit t, Uygulama app)
        {
            if (!t.Bos("gun_sonu_id"))
                throw new Hata("Gün sonu mutabakatına girmiş tahsilat silinemez.");
            if (t.Bos("cek_senet_id"))
                return;
            // The lookup may return null; in that case the link is still cleared below, but no
            // cheque is deleted.
            Kayit? c = app.Bul("cek_senet", t.Tam("cek_senet_id"));
            if (c is not null && c.Metin("durum") is not ("plasiyerde" or "portfoyde"))
                throw new Hata("Bu tahsilatın çeki bankaya verilmiş / ciro edilmiş; tahsilat silinemez.");
            // The link on the collection is cleared before the cheque row is deleted, so the
            // collection never points at a removed cheque.
            app.Db.Guncelle("tahsilat", new Kayit { ["cek_senet_id"] = null }, t.Id);
            if (c is not null)
                app.Sil("cek_senet", c.Id);
        }

        /// <summary>
        /// Runs after a collection is deleted: reverses its effect on the customer in musteri_id,
        /// then refreshes that customer.
        /// </summary>
        public static void TahsilatSilSonra(Kayit t, Uygulama app)
        {
            CariGeriAl(app, t, "musteri_id");
            MusteriYenile(app, t.Tam("musteri_id"));
        }

        // ── Çek ───────────────────────────────────────────────────────────────
        public static Kayit CekOnce(Kayit c, Kayit? eski, Uygulama app)
        {
            // Today's date is the default stamp for every date this hook fills in.
            string d = Tr.Bugun();
            if (!c.Bos("karekod_kaydi_yapildi") && c.Bos("karekod_kayit_tarihi"))
                c["karekod_kayit_tarihi"] = d;
            // A missing evrak_tur counts as "cek". Only cheques get a QR-registration deadline;
            // notes (senet) do not.
            bool numarali = (c.MetinVeyaNull("evrak_tur") ?? "cek") == "cek";
            // The deadline is alis_tarihi plus one day, or today plus one day when alis_tarihi is
            // empty. It is reset to null as soon as karekod_kaydi_yapildi is set, or when the
            // document is not a cheque.
            c["karekod_son_tarih"] = numarali && c.Bos("karekod_kaydi_yapildi")
                ? Tr.TarihEkle(c.Bos("alis_tarihi") ? d : c.Metin("alis_tarihi"), 1, "day") : null;
            // The bounce date is stamped only once: later saves keep the first value.
            if (c.Metin("durum") == "karsiliksiz" && c.Bos("karsiliksiz_tarihi"))
                c["karsiliksiz_tarihi"] = d;
            // Karekod kaydı yapılmamış çek portföye alınırken bilgi ver.
            if (numarali && c.Bos("karekod_kaydi_yapildi") && c.Metin("durum") == "portfoyde")
            {
                // The warning fires only when the status moves into portfoyde. A new record (eski
                // null) counts as such a move, and re-saving a cheque already in the portfolio
                // does not warn again.
                string? onceki = eski?.Metin("durum");
                if (onceki != "portfoyde")
                    app.Bildir("uyari", "Karekod kaydı yapılmamış çek portföye alındı: "
                        + c.Metin("seri_no") + ". Karekod Okutma ve Bilgi Paylaşım Sistemi'ne kaydetmeyi unutmayın.");
            }
            // The check needs both dates. An equal due date and issue date pass; only a due date
            // strictly earlier is rejected.
            if (!c.Bos("vade_tarihi") && !c.Bos("duzenleme_tarihi") && Karsilastir(c.Metin("vade_tarihi"), c.Metin("duzenleme_tarihi")) < 0)
                throw new Hata("Vade tarihi düzenleme tarihinden önce olamaz.");
            return c;
        }

        /// <summary>
        /// The amount passed for the endorser (ciranta_musteri_id) is the cheque's tutar only while
        /// durum is karsiliksiz, and zero in every other status. Moving a cheque out of karsiliksiz
        /// therefore passes zero.
        /// </summary>
        public static void CekSonra(Kayit c, Kayit? eski, Uygulama app)
        {
            CariEsitle(app, "cek_senet", c, eski, "ciranta_musteri_id",
                       c.Metin("durum") == "karsiliksiz" ? c.Ondalik("tutar") : 0m);
            MusteriYenile(app, c.Tam("ciranta_musteri_id"));
        }

        /// <summary>
        /// Runs after a cheque is deleted: reverses its effect on the endorser's account, then
        /// refreshes that customer.
        /// </summary>
        public static void CekSilSonra(Kayit c, Uygulama app)
        {
            CariGeriAl(app, c, "ciranta_musteri_id");
            MusteriYenile(app, c.Tam("ciranta_musteri_id"));
        }

        /// <summary>Vadeyi bekleyen çekler için bordro ve faiz hesabı. Dönüş: (toplam TRY,
        /// ortalama gün vade, ortalama vade tarihi, müşteri vade farkı TRY, aylık faiz %).
        /// aylik_vade_farki sektör ayarı yoksa %3.0.
        /// vadeFarki = max(0, ortalamaGun − musteriVadeGunu) × toplam × faiz / 100 / 30.</summary>
        public static CekBordrosu CekBordro(Uygulama app, IEnumerable<(decimal Tutar, string VadeTarihi)> cekler,
                                    string bordroTarihi, long musteriVadeGun)
        {
            // Computes an amount-weighted average of days to maturity. Example: 1000 due in 30
            // days and 3000 due in 70 days give a total of 4000, a weight of 240000 and an average
            // of 60 days.
            decimal toplamTutar = 0, agirlik = 0;
            foreach (var (tutar, vade) in cekler)
            {
                toplamTutar += tutar;
                agirlik += tutar * Tr.GunFarki(bordroTarihi, vade);
            }
            // A zero or negative total yields an average of 0 instead of dividing by zero.
            decimal ortalamaGun = toplamTutar > 0 ? agirlik / toplamTutar : 0;
            decimal aylik = app.SektorAyarOndalik("aylik_vade_farki", 3);
            // Only days beyond the customer's allowed term are charged, and never negatively.
            // Continuing the example with musteriVadeGun 30 and the default 3%: 30 × 4000 × 3 /
            // 100 / 30 = 120.
            decimal vadeFarki = Math.Max(0, ortalamaGun - musteriVadeGun)
                * toplamTutar * aylik / 100 / 30;
            // The average due date is the bordro date plus the average day count rounded to whole
            // days. The monthly rate is returned unrounded.
            return new CekBordrosu(RoundMoney(toplamTutar, 2), RoundMoney(ortalamaGun, 1),
                                   Tr.TarihEkle(bordroTarihi, (int)RoundMoney(ortalamaGun, 0), "day"),
                                   RoundMoney(vadeFarki, 2), aylik);
        }

        // ── Gün sonu ──────────────────────────────────────────────────────────
        /// <summary>Gün sonu mutabakatına giren tahsilatlar + sistem toplamları.</summary>
        public static GunSonuOzeti GunSonuOzet(Uygulama app, long plasiyerId, string tarih, long? gunSonuId = null)
        {
            // Takes the salesperson's collections that are still plasiyerde up to the end of the
            // given day, including ones carried over from earlier days, plus any already stamped
            // with this day-end. With no id, -1 is passed so the second branch matches no positive
            // id.
            List<Kayit> liste = app.Db.Satirlar(
                "SELECT * FROM `tahsilat` WHERE `plasiyer_id` = ?"
                + " AND ((`teslim_durumu` = 'plasiyerde' AND `tarih_saat` <= ?) OR `gun_sonu_id` = ?)"
                + " ORDER BY `tarih_saat` ASC, `id` ASC",
                plasiyerId, tarih + " 23:59:59", gunSonuId is > 0 ? gunSonuId.Value : -1L);
            // The returned summary carries the selected rows so GunSonuSonra can stamp exactly
            // these.
            GunSonuOzeti ozet = new() { Tahsilatlar = liste };
            foreach (Kayit t in liste)
            {
                decimal tutar = t.Ondalik("tutar");
                // cek and senet share one bucket. Any type other than nakit, cek, senet or
                // kredi_karti, including havale_eft, falls into the transfer total.
                switch (t.Metin("tur"))
                {
                    case "nakit":       ozet.SistemNakit += tutar; break;
                    case "cek": case "senet": ozet.SistemCekAdet++; ozet.SistemCekTutar += tutar; break;
                    case "kredi_karti": ozet.SistemKkTutar += tutar; break;
                    default:            ozet.SistemHavaleTutar += tutar; break;
                }
                // Gec counts collections dated before the reconciled day, which are those carried
                // over from earlier days.
                if (Karsilastir(DatePart(t.Metin("tarih_saat")), tarih) < 0)
                    ozet.Gec++;
            }
            // Rounding is done once, on the summed totals, rather than per row.
            ozet.SistemNakit = RoundMoney(ozet.SistemNakit, 2);
            ozet.SistemCekTutar = RoundMoney(ozet.SistemCekTutar, 2);
            ozet.SistemKkTutar = RoundMoney(ozet.SistemKkTutar, 2);
            ozet.SistemHavaleTutar = RoundMoney(ozet.SistemHavaleTutar, 2);
            // Orders and visits are counted only inside the given calendar day. Orders are limited
            // to the CiroDurumlari statuses, which leave out taslak and iptal.
            Kosul scope = new()
            {
                ["plasiyer_id"] = plasiyerId,
                ["tarih_saat >="] = tarih + " 00:00:00",
                ["tarih_saat <="] = tarih + " 23:59:59",
            };
            Kosul ciro = scope + new Kosul { ["durum"] = CiroDurumlari };
            ozet.SiparisAdet = app.Say("siparis", ciro);
            ozet.SiparisTutar = RoundMoney(app.Topla("siparis", "genel_toplam", ciro), 2);
            ozet.ZiyaretAdet = app.Say("ziyaret", scope);
            return ozet;
        }

        /// <summary>
        /// Pre-save rules for a day-end. The plasiyer and date checks run only when both are
        /// present; otherwise the record passes unchanged.
        /// </summary>
        public static Kayit GunSonuOnce(Kayit g, Kayit? eski, Uygulama app)
        {
            long plid = g.Tam("plasiyer_id");
            string tarih = g.Metin("tarih");
            if (plid == 0 || tarih == string.Empty)
                return g;
            // For a new record the id is 0, so the "id <> ?" filters below exclude nothing.
            long id = eski?.Id ?? 0;
            // Enforces one day-end per salesperson per date.
            Kayit? cift = app.Db.Satir(
                "SELECT `gun_sonu_no` FROM `gun_sonu` WHERE `plasiyer_id` = ? AND `tarih` = ? AND `id` <> ?",
                plid, tarih, id);
            if (cift is not null)
                throw new Hata("Bu plasiyerin " + Tr.TarihBicim(tarih) + " tarihli gün sonu zaten var (" + cift.Metin("gun_sonu_no")
                    + ").");
            // Any earlier day-end still open blocks this one. Ascending order makes the error name
            // the oldest such day-end.
            Kayit? onceki = app.Db.Satir(
                "SELECT `gun_sonu_no`, `tarih` FROM `gun_sonu` WHERE `plasiyer_id` = ? AND `tarih` < ?"
                + " AND `durum` = 'acik' AND `id` <> ? ORDER BY `tarih` ASC",
                plid, tarih, id);
            if (onceki is not null)
                throw new Hata("Önceki tarihli açık gün sonu var (" + onceki.Metin("gun_sonu_no") + ", "
                    + Tr.TarihBicim(onceki["tarih"]) + "); önce onu kapatın.");
            // Totals are recomputed only for a new record or one still open, so closed day-ends
            // keep their snapshot. A record already closed as farkli can go to teslim_alindi
            // without recalculation, and GunSonuSonra treats that move as resolved.
            if (eski is null || eski.Metin("durum") == "acik")
            {
                // Passing the saved id makes the summary include collections already stamped with
                // this day-end.
                GunSonuOzeti ozet = GunSonuOzet(app, plid, tarih, id == 0 ? null : id);
                g["sistem_nakit"] = ozet.SistemNakit;
                g["sistem_cek_adet"] = ozet.SistemCekAdet;
                g["sistem_cek_tutar"] = ozet.SistemCekTutar;
                g["sistem_kk_tutar"] = ozet.SistemKkTutar;
                g["sistem_havale_tutar"] = ozet.SistemHavaleTutar;
                g["siparis_adet"] = ozet.SiparisAdet;
                g["siparis_tutar"] = ozet.SiparisTutar;
                g["ziyaret_adet"] = ozet.ZiyaretAdet;
                // Closing path: durum has been set to something other than acik; a missing durum
                // counts as acik.
                if ((g.MetinVeyaNull("durum") ?? "acik") != "acik")
                {
                    // When specific cheque ids are listed, their count overrides any typed
                    // teslim_cek_adet.
                    List<long> liste = IdListesi(g.Metin("teslim_cekler"));
                    if (liste.Count > 0)
                        g["teslim_cek_adet"] = (long)liste.Count;
                    // Only cash, with a half-cent tolerance, and the cheque count are compared;
                    // card and transfer totals do not affect the result. Example: 100.004
                    // delivered against 100.00 in the system counts as matching.
                    bool temiz = Math.Abs(g.Ondalik("teslim_nakit") - g.Ondalik("sistem_nakit")) < 0.005m
                                 && g.Tam("teslim_cek_adet") == g.Tam("sistem_cek_adet");
                    // The caller's chosen closed status is replaced by the derived one.
                    g["durum"] = temiz ? "teslim_alindi" : "farkli";
                    // A mismatch is accepted only with a non-blank explanation.
                    if (!temiz && g.Metin("fark_aciklamasi").Trim() == string.Empty)
                        throw new Hata("Teslim edilen nakit / çek sistemle tutmuyor: fark açıklaması zorunludur.");
                }
            }
            else if (g.Metin("durum") == "acik")
            {
                // A closed day-end cannot be set back to acik.
                throw new Hata("Kapanmış gün sonu yeniden açılamaz.");
            }
            // When no receiver is given, the current user becomes teslim_alan_id.
            if (g.Bos("teslim_alan_id"))
                g["teslim_alan_id"] = app.Kimlik.KullaniciId;
            return g;
        }

        /// <summary>
        /// Runs after a day-end is saved. It acts only when a day-end closes (it was new or open
        /// before) or when farkli becomes teslim_alindi; open saves and other edits return early.
        /// </summary>
        public static void GunSonuSonra(Kayit g, Kayit? eski, Uygulama app)
        {
            if (g.Metin("durum") == "acik")
                return;
            long id = g.Id;
            bool kapatildi = eski is null || eski.Metin("durum") == "acik";
            bool farktanCozuldu = eski is not null && eski.Metin("durum") == "farkli"
                                  && g.Metin("durum") == "teslim_alindi";
            if (!kapatildi && !farktanCozuldu)
                return;
            // Re-reads the summary with this id, so the rows are the still-pending collections
            // plus those already tied to this day-end.
            GunSonuOzeti ozet = GunSonuOzet(app, g.Tam("plasiyer_id"), g.Metin("tarih"), id);
            List<long> teslim = IdListesi(g.Metin("teslim_cekler"));
            // With no cheque ids listed and matching counts, every cheque and note counts as
            // delivered.
            bool tumCek = teslim.Count == 0 && g.Tam("teslim_cek_adet") == g.Tam("sistem_cek_adet");
            // Cash is judged from the stored nakit_fark, using the same half-cent tolerance.
            bool nakitTam = Math.Abs(g.Ondalik("nakit_fark")) < 0.005m;
            foreach (Kayit t in ozet.Tahsilatlar)
            {
                bool ta;
                // A teslim_alindi day-end, or one resolved from farkli, marks every collection as
                // delivered regardless of type.
                if (farktanCozuldu || g.Metin("durum") == "teslim_alindi")
                    ta = true;
                else if (t.Metin("tur") is ("cek" or "senet"))
                    ta = tumCek || teslim.Contains(t.Id);
                else if (t.Metin("tur") == "nakit")
                    ta = nakitTam;
                else
                    ta = true;
                // Every row receives this gun_sonu_id, including rows marked farkli. It leaves the
                // plasiyerde pool, so no later day-end picks it up and TahsilatSilOnce refuses to
                // delete it.
                app.Db.Guncelle("tahsilat", new Kayit { ["teslim_durumu"] = ta ? "teslim_edildi" : "farkli", ["gun_sonu_id"] = id },
                                t.Id);
                // Delivered cheques still plasiyerde move to portfoyde; cheques in any other
                // status are left as they are.
                if (ta && !t.Bos("cek_senet_id"))
                {
                    Kayit? c = app.Bul("cek_senet", t.Tam("cek_senet_id"));
                    if (c is not null && c.Metin("durum") == "plasiyerde")
                        app.Kaydet("cek_senet", new Kayit { ["durum"] = "portfoyde" }, c.Id, null, KaydetSecenek.DenetimsizSecenek);
                }
            }
        }

        /// <summary>
        /// Only open day-ends can be deleted.
        /// </summary>
        public static void GunSonuSilOnce(Kayit g, Uygulama app)
        {
            if (g.Metin("durum") != "acik")
                throw new Hata("Kapanmış gün sonu silinemez.");
        }

        // ── Rota ve ziyaret ───────────────────────────────────────────────────
        /// <summary>Rota planı: plasiyerin, verilen günde uğrayacağı
        /// müşteriler — sıra numarasına göre. Dönüş:
        /// musteri_id → (rota_id, rota_ad, sira, sikligi, sonZiyaret).</summary>
        public static OrderedDictionary<long, RotaPlanOgesi> RotaPlani(Uygulama app, long plasiyerId, string tarih)
        {
            // Builds the plan for one day. A route applies when its comma-separated gunler
            // contains this date's day code as an exact entry.
            string gunKodu = DayCode(tarih);
            OrderedDictionary<long, RotaPlanOgesi> plan = new();
            foreach (Kayit r in app.Listele("rota", new Kosul { ["plasiyer_id"] = plasiyerId, ["aktif"] = 1 }))
            {
                if (!r.Metin("gunler").Split(',').Contains(gunKodu))
                    continue;
                // Customers are taken in sira order within each route. When several routes list a
                // customer, the first route processed keeps it, because later duplicates are
                // skipped.
                foreach (Kayit k in app.Kalemler("rota", r.Id).OrderBy(k => k.Tam("sira")))
                {
                    long mid = k.Tam("musteri_id");
                    if (mid == 0 || plan.ContainsKey(mid))
                        continue;
                    string? son = k.MetinVeyaNull("son_ziyaret");
                    // The skip windows are 12 days for iki_haftada_bir and 26 for aylik. Any other
                    // frequency gives 0, so the customer is always planned.
                    int gun = k.Metin("ziyaret_sikligi") switch
                    {
                        "iki_haftada_bir" => 12,
                        "aylik" => 26,
                        _ => 0,
                    };
                    // Ziyaret sıklığı aralığı içinde zaten ziyaret edilmiş → bu gün planda sayılmaz.
                    if (gun > 0 && son is not null && Karsilastir(son, tarih) < 0 && Tr.GunFarki(son, tarih) < gun)
                        continue;
                    // Example: an aylik customer last visited 20 days earlier is left out; after
                    // 26 days or more it is included. A son_ziyaret on the same day or later does
                    // not exclude the customer.
                    plan[mid] = new RotaPlanOgesi(r.Id, r.Metin("ad"), k.Tam("sira"), k.Metin("ziyaret_sikligi"), son);
                }
            }
            return plan;
        }

        /// <summary>
        /// Compares a day's route plan with the visits actually recorded that day for the
        /// salesperson.
        /// </summary>
        public static ZiyaretUyumuSonucu ZiyaretUyumu(Uygulama app, long plasiyerId, string tarih)
        {
            OrderedDictionary<long, RotaPlanOgesi> plan = RotaPlani(app, plasiyerId, tarih);
            List<Kayit> ziyaretler = app.Listele("ziyaret",
                new Kosul { ["plasiyer_id"] = plasiyerId, ["tarih_saat >="] = tarih + " 00:00:00", ["tarih_saat <="] = tarih + " 23:59:59" },
                "tarih_saat ASC");
            // Keyed by customer, so repeat visits to one customer count once here, and the latest
            // visit by time is kept.
            Dictionary<long, Kayit> edilen = new();
            long supheli = 0;
            int donusum = 0;
            foreach (Kayit z in ziyaretler)
            {
                edilen[z.Tam("musteri_id")] = z;
                supheli += z.Tam("supheli");
                // Only visits that produced an order, with or without a collection, count as
                // conversions.
                if (z.Metin("sonuc") is "siparis_alindi" or "siparis_tahsilat")
                    donusum++;
            }
            // Counts the planned customers that were visited at least once.
            int planliEdilen = plan.Keys.Count(edilen.ContainsKey);
            // Ziyaret counts every visit, while RotaDisi counts distinct visited customers outside
            // the plan. Uyum is a percentage; for example, 8 of 10 planned customers visited gives
            // 80.0. Uyum is null with an empty plan, and Donusum is null with no visits.
            return new ZiyaretUyumuSonucu
            {
                Plan = plan,
                Ziyaretler = ziyaretler,
                Edilen = edilen,
                Planlanan = plan.Count,
                PlanliEdilen = planliEdilen,
                Ziyaret = ziyaretler.Count,
                RotaDisi = edilen.Keys.Count(k => !plan.ContainsKey(k)),
                Uyum = plan.Count > 0 ? RoundMoney((decimal)planliEdilen / plan.Count * 100, 1) : null,
                Supheli = supheli,
                Donusum = ziyaretler.Count > 0 ? RoundMoney((decimal)donusum / ziyaretler.Count * 100, 1) : null,
            };
        }

        // * "Planlı mı" bayrağı: müşteri o günün rota planındaysa 1.
        public static Kayit ZiyaretOnce(Kayit z, Kayit? eski, Uygulama app)
        {
            // Users in the salesperson role are locked to their own card: they cannot edit another
            // salesperson's visit, and plasiyer_id is always overwritten with their own id.
            if (PlasiyerRolu(app))
            {
                long ben = AktifPlasiyerId(app);
                if (ben == 0) throw new Hata("Kullanıcınız bir plasiyer kartına bağlı değil.");
                if (eski is not null && eski.Tam("plasiyer_id") != ben)
                    throw new Hata("Başka bir plasiyerin ziyaretini değiştiremezsiniz.");
                z["plasiyer_id"] = ben;
            }
            // An empty musteri_id leaves m null, which skips the distance check and the planned
            // flag below.
            Kayit? m = z.Bos("musteri_id") ? null : app.Bul("musteri", z.Tam("musteri_id"));
            // An empty salesperson is filled from the customer's assigned one; a non-positive
            // value there becomes null.
            if (m is not null && z.Bos("plasiyer_id"))
                z["plasiyer_id"] = m.TamVeyaNull("plasiyer_id") is > 0 ? m.Tam("plasiyer_id") : null;
            // The visit counts as located only with both coordinates and a nonzero latitude; a
            // zero latitude is treated as no fix.
            bool konumlu = z["enlem"] is not null && z["boylam"] is not null && z.Ondalik("enlem") != 0;
            // The distance is cleared on every save so a stale value never survives coordinate
            // changes.
            z["mesafe_m"] = null;
            if (konumlu && m is not null && m["enlem"] is not null && m["boylam"] is not null && m.Ondalik("enlem") != 0)
            {
                // Customer coordinates come first and visit coordinates second. The result is
                // rounded half away from zero into mesafe_m.
                double d = Mesafe((double)m.Ondalik("enlem"), (double)m.Ondalik("boylam"),
                                  (double)z.Ondalik("enlem"), (double)z.Ondalik("boylam"));
                z["mesafe_m"] = (long)Math.Round(d, MidpointRounding.AwayFromZero);
            }
            // The threshold comes from the sector setting, defaulting to 300.
            long esik = app.SektorAyarTam("supheli_mesafe_m", 300);
            // Suspicious means either no location at all, or a measured distance above the
            // threshold; for example, 350 against 300 gives 1. A located visit to a customer
            // without stored coordinates is not flagged.
            z["supheli"] = !konumlu || (z["mesafe_m"] is not null && z.Tam("mesafe_m") > esik) ? 1L : 0L;
            // The plan is checked for the visit's own day, or for the current time when tarih_saat
            // is missing.
            string gun = DatePart(z.MetinVeyaNull("tarih_saat") ?? Tr.Simdi());
            // This runs before ZiyaretSonra updates son_ziyaret, and a same-day son_ziyaret would
            // not remove the customer from the plan anyway.
            z["planli_mi"] = !z.Bos("plasiyer_id") && m is not null
                             && RotaPlani(app, z.Tam("plasiyer_id"), gun).ContainsKey(m.Id) ? 1L : 0L;
            return z;
        }

        /// <summary>Ziyaret kaydı sonrası, plasiyerin rotalarındaki bu müşterinin
        /// son_ziyaret'ini ziyaret günüyle günceller; daha yeni bir tarihin
        /// üzerine yazmaz.</summary>
        public static void ZiyaretSonra(Kayit z, Kayit? eski, Uygulama app)
        {
            // Visits without a salesperson touch no route rows.
            if (z.Bos("plasiyer_id"))
                return;
            // The update covers this customer in all of the salesperson's routes, active or not.
            // The condition only moves son_ziyaret forward, so back-dated visits leave newer dates
            // in place.
            string d = DatePart(z.Metin("tarih_saat"));
            app.Db.Sorgu("UPDATE `rota_kalem` SET `son_ziyaret` = ? WHERE `musteri_id` = ?"
                + " AND `rota_id` IN (SELECT `id` FROM `rota` WHERE `plasiyer_id` = ?)"
                + " AND (`son_ziyaret` IS NULL OR `son_ziyaret` < ?)",
                        d, z.Tam("musteri_id"), z.Tam("plasiyer_id"), d);
        }

        // ── Sözlük ────────────────────────────────────────────────────────────
        public static readonly OrderedDictionary<string, string> Kanallar = ToOrderedMap(
            ("bakkal", "Bakkal"), ("market", "Market"), ("zincir_market", "Zincir market"),
            ("horeca", "Otel / restoran / kafe"), ("sarkuteri_kuruyemis", "Şarküteri / kuruyemiş"),
            ("eczane_kozmetik", "Eczane / kozmetik"), ("diger", "Diğer"));

        /// <summary>
        /// Like the other maps here, this keeps insertion order, so lists show the codes in the
        /// order written.
        /// </summary>
        public static readonly OrderedDictionary<string, string> Kategoriler = ToOrderedMap(
            ("kuru_gida", "Kuru gıda"), ("yag_salca", "Yağ ve salça"), ("icecek", "İçecek"),
            ("atistirmalik", "Atıştırmalık"), ("sut_urunleri", "Süt ürünleri"), ("temizlik", "Temizlik"),
            ("kagit", "Kâğıt ürünleri"), ("kisisel_bakim", "Kişisel bakım"));

        /// <summary>
        /// RotaPlani matches a date's day code against the comma-separated gunler of each route.
        /// </summary>
        public static readonly OrderedDictionary<string, string> Gunler = ToOrderedMap(
            ("pzt", "Pazartesi"), ("sal", "Salı"), ("car", "Çarşamba"), ("per", "Perşembe"),
            ("cum", "Cuma"), ("cmt", "Cumartesi"), ("paz", "Pazar"));

        public static readonly OrderedDictionary<string, string> Odeme = ToOrderedMap(
            ("pesin", "Peşin"), ("vadeli", "Vadeli (açık hesap)"), ("cek", "Çek"),
            ("kredi_karti", "Kredi kartı"));

        public static readonly OrderedDictionary<string, string> SiparisDurum = ToOrderedMap(
            ("taslak", "Taslak"), ("onay_bekliyor", "Onay bekliyor"), ("onaylandi", "Onaylandı"),
            ("toplaniyor", "Toplanıyor"), ("sevk_edildi", "Sevk edildi"), ("teslim_edildi", "Teslim edildi"),
            ("iptal", "İptal"));

        /// <summary>
        /// Uses the same keys as SiparisDurum, giving each order status a colour name.
        /// </summary>
        public static readonly OrderedDictionary<string, string> SiparisRenk = ToOrderedMap(
            ("taslak", "gri"), ("onay_bekliyor", "turuncu"), ("onaylandi", "mavi"),
            ("toplaniyor", "mor"), ("sevk_edildi", "turkuaz"), ("teslim_edildi", "yesil"), ("iptal", "kirmizi"));

        /// <summary>
        /// GunSonuOzet buckets nakit, cek/senet and kredi_karti by code; havale_eft is counted
        /// through its default branch.
        /// </summary>
        public static readonly OrderedDictionary<string, string> TahsilatTur = ToOrderedMap(
            ("nakit", "Nakit"), ("cek", "Çek"), ("senet", "Senet"), ("kredi_karti", "Kredi kartı"),
            ("havale_eft", "Havale / EFT"));

        /// <summary>
        /// TahsilatSilOnce allows deletion only for the first two statuses. GunSonuSonra moves
        /// plasiyerde to portfoyde, and CekOnce and CekSonra handle karsiliksiz.
        /// </summary>
        public static readonly OrderedDictionary<string, string> CekDurum = ToOrderedMap(
            ("plasiyerde", "Plasiyerde"), ("portfoyde", "Portföyde"), ("bankada_tahsilde", "Bankada tahsilde"),
            ("teminatta", "Teminatta"), ("ciro_edildi", "Ciro edildi"), ("tahsil_edildi", "Tahsil edildi"),
            ("karsiliksiz", "Karşılıksız"), ("iade_edildi", "İade edildi"));

        /// <summary>
        /// A subset of SiparisDurum: approved orders not yet delivered or cancelled.
        /// </summary>
        public static readonly string[] AcikSiparis = ["onaylandi", "toplaniyor", "sevk_edildi"];

        /// <summary>
        /// Leaves out the final cheque statuses tahsil_edildi, karsiliksiz and iade_edildi.
        /// </summary>
        public static readonly string[] AcikCek = ["plasiyerde", "portfoyde", "bankada_tahsilde", "teminatta", "ciro_edildi"];

        /// <summary>
        /// GunSonuOzet counts and sums only orders in these statuses, leaving out taslak and iptal.
        /// </summary>
        public static readonly string[] CiroDurumlari = ["onay_bekliyor", "onaylandi", "toplaniyor", "sevk_edildi", "teslim_edildi"];

        public static readonly OrderedDictionary<string, string> OnayTurleri = ToOrderedMap(
            ("risk_asimi", "Risk limiti aşımı"), ("iskonto_asimi", "İskonto yetki aşımı"),
            ("kar_alti", "Kâr alt sınırı altında"), ("vade_asimi", "Vade aşımı"),
            ("karsiliksiz_gecmisi", "Karşılıksız çek geçmişi"), ("fiyat_farki", "Fiyat farkı (çevrimdışı)"),
            ("b2b_siparis", "B2B sipariş"), ("iade", "İade"));

        /// <summary>
        /// ZiyaretUyumu treats siparis_alindi and siparis_tahsilat as conversions.
        /// </summary>
        public static readonly OrderedDictionary<string, string> ZiyaretSonuc = ToOrderedMap(
            ("siparis_alindi", "Sipariş alındı"), ("tahsilat_yapildi", "Tahsilat yapıldı"),
            ("siparis_tahsilat", "Sipariş + tahsilat"), ("siparis_yok", "Sipariş yok"),
            ("isyeri_kapali", "İşyeri kapalı"), ("yetkili_yok", "Yetkili yok"), ("iade_alindi", "İade alındı"));

        /// <summary>
        /// A fixed list of order-line column names.
        /// </summary>
        public static readonly string[] KalemKolonlari = ["urun_id", "koli", "adet", "koli_ici", "miktar", "birim_fiyat",
                "iskonto1", "iskonto2", "genel_iskonto", "kampanya_iskonto", "ek_iskonto", "kdv_orani", "brut_tutar",
                "net_tutar", "kdv_tutar", "bedava_mi", "kampanya_id", "fiyat_elle"];

        /// <summary>
        /// Template codes mapped to display labels.
        /// </summary>
        public static readonly OrderedDictionary<string, string> ErpSablonlari = ToOrderedMap(
            ("logo", "Logo (Tiger / Go / Start)"), ("mikro", "Mikro"), ("netsis", "Netsis"));

        /// <summary>Sipariş durum geçişleri.</summary>
        private static readonly Dictionary<string, string[]> SiparisGecisleri = new(StringComparer.Ordinal)
        {
            ["taslak"] = ["onay_bekliyor", "onaylandi", "iptal"],
            ["onay_bekliyor"] = ["onaylandi", "iptal", "taslak"],
            ["onaylandi"] = ["toplaniyor", "sevk_edildi", "teslim_edildi", "iptal"],
            ["toplaniyor"] = ["onaylandi", "sevk_edildi", "teslim_edildi", "iptal"],
            ["sevk_edildi"] = ["teslim_edildi"],
            ["teslim_edildi"] = [],
        };

        /// <summary>Yaşlandırmalar.</summary>
        private static readonly ConditionalWeakTable<Uygulama, Dictionary<string, YaslandirmaSonucu>> YasBellek = new();
        /// <summary>
        /// A shared invariant culture instance, so formatting that uses it does not depend on the
        /// machine's regional settings.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>Uygulama başına bellek önbelleği.</summary>
        private static readonly ConditionalWeakTable<Uygulama, Dictionary<string, object>> Bellek = new();
    }
}
