/*
 * Builds the approval queue page and handles decisions made from it. Ciz loads pending requests
 * and builds one table row per request; only requests the user may decide get a checkbox in the
 * shared kutular list. The local ApplyDecision reads kutular and the note field at click time,
 * saves each decision and then refreshes the page. Two read-only tables follow: recent decisions,
 * and visits whose GPS can fill an empty customer location through KonumYap.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace SahaDefter;

/// <summary>
/// Onay kuyruğu. Bekleyen onay talepleri burada karar verilebilir biçimde listelenir: belge özeti
/// ve satırlar (sipariş), etkilenen müşterinin riski, gerekçe, onaylayacak rol ve beklemede kalan
/// süre (2 saati aşarsa kırmızı). Seçilen talepler karar notuyla onaylanır ya da reddedilir; son
/// 7 günün kararları ve konumu eksik müşteriler için ziyaret konumu önerileri de gösterilir.
/// </summary>
public static class OnayKuyruguSayfasi
{
    /// <summary>
    /// Used to format the counts shown in the summary band.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Non-zero only when the page was opened on an order record; that order's request is then
        // moved up and pre-checked.
        long odak = b.Varlik == "siparis" ? (b.Id ?? 0L) : 0L;
        // Pending requests are sorted oldest first and capped at 300, so any beyond that are not
        // listed.
        var bekleyen = app.Listele("onay_talebi",
            new Kosul { ["durum"] = "bekliyor" },
            "talep_zamani ASC", 300);
        // Ordering by a bool descending puts the matching request first. LINQ ordering is stable,
        // so the others stay oldest first.
        if (odak != 0) bekleyen = bekleyen.OrderByDescending(t => t.Tam("siparis_id") == odak).ToList(); // odak talebi en üstte

        // Exposure is computed once for all customers and looked up per row through RiskEk.
        var maruz = SalesRules.RiskTumu(app);
        var satirlar = new List<object[]>();
        var kutular = new List<CheckBox>();
        long enUzun = 0;

        foreach (var t in bekleyen)
        {
            DateTime? zaman = Cevir.Tarih(t["talep_zamani"]);
            // Whole minutes elapsed, rounded down; an unparseable time gives 0. For example, 125.7
            // minutes becomes 125, which is over 120 and shows red.
            long sure = zaman is { } z ? (long)Math.Floor((Saat.Simdi - z).TotalMinutes) : 0;
            if (sure < 0) sure = 0;
            // The largest wait feeds the "En uzun bekleme" statistic.
            enUzun = Math.Max(enUzun, sure);

            // --- Belge özeti + satırlar (ayrıntı olarak)
            UIElement belge = Ui.Yazi("");
            var ayrinti = new List<string>();
            // An order id takes precedence; the return is shown only when the request has no order
            // id.
            var s = t.Bos("siparis_id") ? null : app.Bul("siparis", t.Tam("siparis_id"));
            if (s != null)
            {
                belge = SdArayuz.TopBottom(SdArayuz.RecordLink(app, "siparis", s.Id, s.Metin("siparis_no")),
                    Tr.ParaBicim(s["genel_toplam"]) + " · " + app.Goster("siparis", "kaynak", s["kaynak"]));
                ayrinti.Add("Satırlar:");
                // Each line goes into the tooltip text. Free lines say "bedava"; the others show
                // unit price and discount text.
                foreach (var k in app.Kalemler("siparis", s.Id))
                    ayrinti.Add("  " + app.GorunumAdi("urun", k.Tam("urun_id")) + " — " + Tr.SayiKisa(k["miktar"])
                        + (k.Tam("bedava_mi") != 0 ? " bedava" : " × " + Tr.ParaBicim(k["birim_fiyat"]) + " (" + SalesRules.IskontoMetni(k) + ")"));
            }
            else if (!t.Bos("iade_id"))
            {
                var i = app.Bul("iade", t.Tam("iade_id"));
                if (i != null)
                    belge = SdArayuz.TopBottom(SdArayuz.RecordLink(app, "iade", i.Id, i.Metin("iade_no")), Tr.ParaBicim(i["toplam"]));
            }

            // --- Müşteri (risk)
            var musteri = t.Bos("musteri_id") ? null : app.Bul("musteri", t.Tam("musteri_id"));
            UIElement musteriIcerik = Ui.Yazi("");
            if (musteri != null)
            {
                decimal kullanim = musteri.Ondalik("bakiye") + SalesRules.RiskEk(maruz, musteri.Id);
                // Usage as a percentage of the limit, rounded to 2 places: usage 12000 against
                // limit 10000 gives 120.00. It is null when the limit is zero or below, which
                // avoids dividing by zero.
                decimal? oran = musteri.Ondalik("risk_limiti") > 0m ? SalesRules.RoundMoney(kullanim / musteri.Ondalik("risk_limiti") * 100m, 2) : null;
                var yas = SalesRules.Yaslandirma(app, musteri);
                musteriIcerik = Ui.Dikey(2, SdArayuz.YuzdeRozet(oran),
                    Ui.Yazi("vadesi geçmiş " + Tr.ParaBicim(yas.VadesiGecmis), true, 11.5));
                ayrinti.Add("Müşteri: bakiye " + Tr.ParaBicim(musteri["bakiye"]) + ", limit " + Tr.ParaBicim(musteri["risk_limiti"])
                    + ", en eski vade " + (yas.EnEskiVade != null ? Tr.TarihBicim(yas.EnEskiVade) : "—")
                    + ", karşılıksız (12 ay) " + musteri.Tam("karsiliksiz_sayisi_12ay"));
            }

            // --- Yetki + seçim
            UIElement secim;
            // Requests the user may not decide show a lock and never enter kutular, so neither
            // select-all nor ApplyDecision can reach them from this page.
            if (SalesRules.OnayYetkili(app, t))
            {
                var kutu = LedgerPage.SecimKutusu(t.Id, odak != 0 && t.Tam("siparis_id") == odak);
                kutular.Add(kutu);
                secim = kutu;
            }
            else
            {
                var kilit = new Border { Child = Ui.SimgeKarosu("kilit", "gri", 24) };
                kilit.ToolTip = "Bu talebi yalnız yönetici onaylayabilir";
                secim = kilit;
            }

            var gerekce = SdArayuz.TopBottom(Ui.Yazi(t.Metin("hesaplanan_deger"), false, 12.8, false, true),
                ayrinti.Count > 0 ? "Ayrıntı için üzerine gelin" : null);
            // The tooltip is attached only when there are detail lines, matching the hint text
            // above.
            if (ayrinti.Count > 0) gerekce.ToolTip = string.Join("\n", ayrinti);

            var sureYazi = Ui.Yazi(LedgerPage.SureMetni(sure), false, 12.5);
            // A resource reference is used instead of a fixed brush, so the colour follows the
            // DangerBrush resource.
            if (sure > 120) sureYazi.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");

            // Cell order must match the eight columns of tablo below.
            satirlar.Add(new object[]
            {
                secim,
                SdArayuz.SecimRozeti(app, "onay_talebi", "tur", t["tur"]),
                belge,
                SdArayuz.TopBottom(Ui.Yazi(musteri?.Metin("unvan") ?? "", false, 12.8), t.Bos("plasiyer_id") ? null : app.GorunumAdi("plasiyer", t.Tam("plasiyer_id"))),
                gerekce,
                musteriIcerik,
                SdArayuz.SecimRozeti(app, "onay_talebi", "gereken_rol", t["gereken_rol"]),
                sureYazi,
            });
        }

        // --- Üst bant
        int yoneticiGereken = bekleyen.Count(t => t.Metin("gereken_rol") == "yonetici");
        // Counts every pending request needing the manager role, including ones the current user
        // cannot select.
        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Bekleyen talep", bekleyen.Count.ToString(Inv), "saat", bekleyen.Count > 0 ? "turuncu" : "yesil"),
            Ui.Istatistik("En uzun bekleme", LedgerPage.SureMetni(enUzun, true), "zil", enUzun > 120 ? "kirmizi" : "gri",
                "2 saati aşan talepler kırmızı"),
            Ui.Istatistik("Yönetici onayı gereken", yoneticiGereken.ToString(Inv), "kalkan", "kirmizi",
                SalesRules.CurrentRole(app) == "satis_muduru" ? "bunları yalnız yönetici onaylar" : "risk %120 üstü, bloke, kâr altı, karşılıksız"),
        }, 3, 16, 200);

        // --- Tablo
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("", false, "40"), new TabloSutunu("Tür"), new TabloSutunu("Belge"), new TabloSutunu("Müşteri / plasiyer", false, "1.4*"),
            new TabloSutunu("Gerekçe", false, "2*", 0, true), new TabloSutunu("Risk"), new TabloSutunu("Onaylayacak"), new TabloSutunu("Bekleme"),
        }, satirlar.Select(s => (IEnumerable<object>)s), null, null, "Bekleyen onay talebi yok.");

        // An empty note is accepted for approval, but ApplyDecision refuses a rejection without
        // one.
        var not = Ui.Metin("Karar notu (red için zorunlu)", null, "ör. Vade 30 güne çekilsin, kalan tutar peşin", false,
            null, null, 1000);

        // --- Kart: tümünü seç + tablo + karar notu + karar düğmeleri
        var kartGovde = Ui.Dikey(12);
        // Select-all appears only when at least one row is selectable.
        if (kutular.Count > 0) kartGovde.Children.Add(LedgerPage.TumunuSec("Yetkim olan tüm talepleri seç", kutular));
        kartGovde.Children.Add(tablo);
        // Note and buttons appear whenever requests are pending, even if none are selectable;
        // ApplyDecision then warns that nothing is selected.
        if (bekleyen.Count > 0)
        {
            kartGovde.Children.Add(Ui.Form((not, AlanGenisligi.Genis)));
            kartGovde.Children.Add(SdArayuz.Dugmeler(
                Ui.Buton("Seçilenleri onayla", "basari", "onay", () => ApplyDecision("onaylandi")),
                Ui.Buton("Seçilenleri reddet", "tehlike", "kapat", () => ApplyDecision("reddedildi"))));
        }

        // --- Son 7 günde verilen kararlar
        var sonKararlar = app.Listele("onay_talebi",
            new Kosul { ["durum"] = new[] { "onaylandi", "reddedildi" }, ["karar_zamani >="] = ":-7gun" },
            "karar_zamani DESC", 15);
        // Select keeps the order, so row index i in the click handler below maps to
        // sonKararlar[i]. The WhatsApp button appears only when OnayWa returns text.
        var sonSatirlar = sonKararlar.Select(t =>
        {
            string? wa = SalesRules.OnayWa(app, t);
            UIElement? bildirim = wa == null ? null : Ui.SimgeButon("whatsapp", "Plasiyere WhatsApp ile bildir", () => Ileti.Baglanti(wa));
            // Shows an order link first, then a return link, and empty text when the request has
            // neither.
            UIElement belge = t.Bos("siparis_id") ? (t.Bos("iade_id") ? Ui.Yazi("")
                : SdArayuz.RecordLink(app, "iade", t.Tam("iade_id"), null)) : SdArayuz.RecordLink(app, "siparis", t.Tam("siparis_id"), null);
            return new object[]
            {
                Tr.TarihSaatBicim(t["karar_zamani"]), SdArayuz.SecimRozeti(app, "onay_talebi", "tur", t["tur"]), belge,
                SdArayuz.SecimRozeti(app, "onay_talebi", "durum", t["durum"]), app.KullaniciAdi(t.TamVeyaNull("karar_veren_id")), t.Metin("karar_notu"), bildirim,
            };
        }).ToList();

        // --- Konum önerisi: konumu olmayan müşteriye ziyarette alınan GPS
        var konumluZiyaretler = app.Db.Satirlar(
            "SELECT z.* FROM `ziyaret` z JOIN `musteri` m ON m.`id` = z.`musteri_id` "
            + "WHERE (m.`enlem` IS NULL OR m.`enlem` = 0) AND z.`enlem` IS NOT NULL AND z.`enlem` <> 0 "
            + "ORDER BY z.`tarih_saat` DESC LIMIT 20");
        // Write permission is checked once; without it the action cell is null and no button is
        // shown.
        bool musteriYaz = app.Kimlik.Izin("musteri", "yaz");
        var konumSatirlar = konumluZiyaretler.Select(z =>
        {
            // Falls back to a dash when HaritaLink returns null.
            UIElement konum = SdArayuz.HaritaLink(z.OndalikVeyaNull("enlem"), z.OndalikVeyaNull("boylam"), "haritada gör") ?? (UIElement)Ui.Yazi("—", true);
            return new object[]
            {
                app.GorunumAdi("musteri", z.Tam("musteri_id")),
                SdArayuz.TopBottom(SdArayuz.RecordLink(app, "ziyaret", z.Id, z.Metin("ziyaret_no")), Tr.TarihSaatBicim(z["tarih_saat"])),
                Ui.Yatay(6, konum, Ui.Yazi("±" + (z["konum_dogrulugu_m"] != null ? Tr.SayiBicim(z["konum_dogrulugu_m"], 0) : "?") + " m", true, 11.5)),
                musteriYaz ? Ui.Buton("Müşteri konumu yap", "ikincil", "konum", () => KonumYap(app, b, z.Id)) : null,
            };
        }).ToList();

        return Ui.Dikey(16,
            ozet,
            Ui.Kart(kartGovde, "Bekleyen talepler", null, kutular.Count > 0 ? "Ayrıntı (sipariş satırları ve müşteri riski) için gerekçenin üzerine gelin" : null),
            Ui.Kart(Ui.Tablo(new[]
            {
                new TabloSutunu("Karar zamanı"), new TabloSutunu("Tür"), new TabloSutunu("Belge"), new TabloSutunu("Karar"),
                new TabloSutunu("Karar veren", false, "*"), new TabloSutunu("Not", false, "2*", 0, true), new TabloSutunu("", false, "44"),
            }, sonSatirlar.Select(s => (IEnumerable<object>)s), null, i => Gezgin.Ac("onay_talebi", sonKararlar[i].Id),
                "Son 7 günde karar yok."),
                "Son kararlar — plasiyere bildir"),
            Ui.Kart(Ui.Tablo(new[]
            {
                new TabloSutunu("Müşteri", false, "1.4*"), new TabloSutunu("Ziyaret", false, "*"), new TabloSutunu("Konum", false, "*"), new TabloSutunu(""),
            }, konumSatirlar, null, null, "Konumu eksik müşteri için öneri yok."),
                "Konum önerileri (müşteri konumu boş, ziyarette konum alındı)"));

        // Captures kutular and not from this render, so the boxes checked at click time decide
        // what is processed.
        void ApplyDecision(string karar)
        {
            var secili = LedgerPage.Secilenler(kutular);
            string gerekce = not.Deger.Trim();
            if (secili.Count == 0) { app.Bildir("uyari", "Karar için en az bir talep seçin."); return; }
            if (karar == "reddedildi" && gerekce.Length == 0) { app.Bildir("hata", "Red için gerekçe yazın; not plasiyere iletilir."); return; }

            int tamam = 0;
            var atlanan = new List<string>();
            foreach (long id in secili)
            {
                var t = app.Bul("onay_talebi", id);
                // Each request is re-read, and one no longer pending since the page was drawn is
                // skipped without being reported.
                if (t == null || t.Metin("durum") != "bekliyor") continue; // zaten kararlanmış
                // Permission is checked again per request; refusals are collected as skip reasons
                // instead of stopping the loop.
                if (!SalesRules.OnayYetkili(app, t)) { atlanan.Add(app.GorunumAdi("onay_talebi", t.Id) + " (yönetici onayı gerekir)"); continue; }
                try
                {
                    // The note is trimmed and cut to 1000 characters; an empty note is stored as
                    // null.
                    app.Kaydet("onay_talebi", new Kayit
                    {
                        ["durum"] = karar,
                        ["karar_notu"] = gerekce.Length > 0 ? Tr.Kisalt(gerekce, 1000) : null,
                    }, id);
                    tamam++;
                }
                catch (DogrulamaHatasi e) { atlanan.Add(string.Join(" ", e.Hatalar.Values)); }
                catch (Hata e) { atlanan.Add(e.Message); }
            }
            if (tamam > 0) app.Bildir("basari", tamam + " talep " + (karar == "onaylandi" ? "onaylandı" : "reddedildi") + ". Kararlar siparişlere / iadelere işlendi.");
            // Only the first five skip reasons are shown.
            if (atlanan.Count > 0) app.Bildir("uyari", "Atlanan: " + string.Join("; ", atlanan.Take(5)));
            // All four entities are announced even when nothing was saved.
            LedgerPage.Duyur("onay_talebi", "siparis", "iade", "musteri");
            // Clearing the parameters drops the order focus, so the refreshed page does not pin or
            // pre-check that request again.
            b.Parametreler.Clear();
            b.Yenile();
        }
    }

    /// <summary>Ziyarette alınan GPS'i müşteri kaydının konumuna yazar; kayıt hatası Dene ile gösterilir.</summary>
    static void KonumYap(Uygulama app, SayfaBaglami b, long ziyaretId)
    {
        var z = app.Bul("ziyaret", ziyaretId);
        var m = z != null ? app.Bul("musteri", z.Tam("musteri_id")) : null;
        // Returns silently when the visit or customer is missing, or the visit lacks coordinates
        // or has latitude zero.
        if (z == null || m == null || z["enlem"] == null || z["boylam"] == null || z.Ondalik("enlem") == 0m) return;
        // Dene returns false when saving fails; the method then stops before the success message
        // and refresh.
        if (!SdArayuz.Dene(app, () => app.Kaydet("musteri", new Kayit { ["enlem"] = z["enlem"], ["boylam"] = z["boylam"] }, m.Id,
                null, KaydetSecenek.SessizSecenek)))
            return;
        app.Bildir("basari", m.Metin("unvan") + " konumu " + z.Metin("ziyaret_no") + " ziyaretinin konumuyla kaydedildi.");
        LedgerPage.Duyur("musteri");
        // After refresh the suggestion disappears, because the query excludes customers whose
        // latitude is now set and non-zero.
        b.Yenile();
    }
}
