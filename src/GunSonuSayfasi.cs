/*
 * Builds the WPF page where a salesperson's collections are handed over to the cash desk for one
 * day. The salesperson and date come from the page parameters, and the result picks one of three
 * views. With no salesperson, it shows today's pending handovers for all active salespeople and
 * the open or mismatched day-end records. With a day-end for that date whose status is not "acik",
 * it shows a notice with open and print buttons. Otherwise it shows the handover form: collections
 * are split into cash, check/note and other tables, cash and check differences are recalculated
 * live, and a "gun_sonu" record is saved. Every filter change goes through Git, which rewrites the
 * parameters and reloads the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CY.Veri;
using CY.Belge;
using CY.Arayuz;

namespace SahaDefter;

/// <summary>
/// Plasiyerin tahsilatlarını kasaya TESLİM EDİŞİ: sayılan nakit girilir, elden alınan çek/senetler işaretlenir ve gün sonu tutanağı kapatılır.
/// Fark varsa açıklama girilir; teslim gününden önceki tarihli tahsilatlar "geç teslim" olarak gösterilir.
/// </summary>
public static class GunSonuSayfasi
{
    /// <summary>
    /// Invariant culture keeps the ids written into page parameters free of local number
    /// formatting.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The salesperson id is resolved in order: the "p" parameter, then the page's own record
        // id when its entity is "plasiyer", then the "plasiyer" parameter. A result of 0 means no
        // salesperson and leads to the summary view.
        var pid = LedgerPage.Tam(b, "p"); if (pid == 0 && b.Varlik == "plasiyer") pid = b.Id ?? 0; if (pid == 0) pid = LedgerPage.Tam(b, "plasiyer");
        var bugun = Tr.Bugun();
        var tarih = Alan.TarihCoz(b.Al("tarih")) ?? bugun;
        // This is a plain ordinal text comparison of the two date strings, so the clamp relies on
        // both being in the same year-first textual form.
        if (string.CompareOrdinal(tarih, bugun) > 0) tarih = bugun;          // ileri tarihli gün sonu kapatılmaz
        var plasiyer = pid != 0 ? app.Bul("plasiyer", pid) : null;
        // At most one day-end per salesperson and date is fetched. Without a salesperson, no
        // lookup is made.
        var mevcut = plasiyer != null ? app.Listele("gun_sonu", new() { ["plasiyer_id"] = pid, ["tarih"] = tarih }, limit: 1).FirstOrDefault() : null;

        var pSec = Ui.Secim(null, SdArayuz.PlasiyerSecenekleri(app), plasiyer != null ? pid.ToString(Inv) : null, "Plasiyer seçin…");
        pSec.Width = 260;
        var tSec = Ui.Tarih(null, LedgerPage.Tarih(tarih));
        tSec.Width = 150;
        // Capping the picker at today matches the clamp above, so the user cannot pick a date the
        // page would then override.
        tSec.Secici.DisplayDateEnd = Saat.Bugun;
        // Git clears every parameter before writing "p" and "tarih", so a "plasiyer" parameter or
        // record context is dropped. "p" is omitted when 0, which sends the page back to the
        // summary view.
        void Git(long p, string t) { b.Parametreler.Clear(); if (p != 0) b.Parametreler["p"] = p.ToString(Inv); b.Parametreler["tarih"] = t; b.Yenile(); }
        // If the picker yields no usable text, the currently shown date is kept.
        var getir = Ui.Buton("Getir", "ikincil", "ara", () => Git(Cevir.Tam(pSec.SeciliDeger), LedgerPage.TarihMetni(tSec) ?? tarih));
        var filtre = Ui.Kart(LedgerPage.Cubuk(LedgerPage.Etiket("Plasiyer"), pSec, LedgerPage.Etiket("Tarih"), tSec, getir));

        if (plasiyer == null)
        {
            // ÖZET: hangi plasiyer kasaya teslim etmeyi bekliyor?
            var bekleyen = new List<object[]>(); var bekleyenId = new List<long>();
            foreach (var p in app.Listele("plasiyer", new() { ["aktif"] = 1 }, "ad_soyad ASC"))
            {
                // The summary is always computed for today, not for the selected date. Salespeople
                // with nothing pending are skipped.
                var ozet = SalesRules.GunSonuOzet(app, p.Id, bugun);
                if (ozet.Tahsilatlar.Count == 0) continue;
                // Card and transfer amounts share one column. The late badge appears only when at
                // least one collection is from an earlier day.
                bekleyen.Add(new object[] { p.Metin("ad_soyad"), Tr.ParaBicim(ozet.SistemNakit), ozet.SistemCekAdet + " adet · " + Tr.ParaBicim(ozet.SistemCekTutar), Tr.ParaBicim(ozet.SistemKkTutar + ozet.SistemHavaleTutar), ozet.Gec > 0 ? Ui.Rozet(ozet.Gec + " önceki günden", "kirmizi") : null });
                // bekleyenId is kept index-aligned with bekleyen so that a clicked row index maps
                // to a salesperson id. The click opens that salesperson's handover for today.
                bekleyenId.Add(p.Id);
            }
            // The array value filters on either status, and the list takes the 20 newest records.
            var acik = app.Listele("gun_sonu", new() { ["durum"] = new[] { "acik", "farkli" } }, "tarih DESC", limit: 20);
            return Ui.Dikey(16, filtre,
                Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Plasiyer", genislik: "1.4*"), new TabloSutunu("Nakit", true), new TabloSutunu("Çek / senet", true), new TabloSutunu("Kart + havale", true), new TabloSutunu("") }, bekleyen,
                        onSatir: i => Git(bekleyenId[i], bugun), bos: "Kasaya teslim bekleyen tahsilat yok."),
                    "Kasaya teslim bekleyen tahsilatlar", ipucu: bekleyen.Count > 0 ? "Satıra tıklayınca plasiyerin bugünkü teslimi açılır" : null),
                Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Tutanak"), new TabloSutunu("Tarih"), new TabloSutunu("Plasiyer", genislik: "*"), new TabloSutunu("Durum"), new TabloSutunu("Nakit farkı", true) }, acik.Select(g => new object[] { g.Metin("gun_sonu_no"), Tr.TarihBicim(g["tarih"]), app.GorunumAdi("plasiyer", g.Tam("plasiyer_id")),
                        SdArayuz.SecimRozeti(app, "gun_sonu", "durum", g["durum"]), Tr.ParaBicim(g["nakit_fark"]) }).ToList(),
                        onSatir: i => Gezgin.Ac("gun_sonu", acik[i].Id), bos: "Açık ya da farklı gün sonu yok."), "Açık / farklı gün sonları"));
        }

        // A day-end with any status other than "acik" is shown read-only here. An "acik" record
        // falls through to the form and is saved again onto the same id.
        if (mevcut != null && mevcut.Metin("durum") != "acik")
        {
            // The id is copied to a local so the two button lambdas do not capture the record
            // itself.
            var tutanakId = mevcut.Id;
            return new SayfaIcerigi(Ui.Dikey(16, filtre,
                Ui.Uyari("Bu plasiyerin " + Tr.TarihBicim(tarih) + " gün sonu alınmış: " + mevcut.Metin("gun_sonu_no") + " (" + app.Goster("gun_sonu", "durum", mevcut["durum"]) + ").", "bilgi"),
                SdArayuz.Dugmeler(Ui.Buton("Tutanağı aç", "ana", "belge", () => Gezgin.Ac("gun_sonu", tutanakId)), Ui.Buton("Yazdır", "hayalet", "yazdir", () => Gezgin.Yazdir("gun_sonu", tutanakId, "kasa-tutanagi")))))
            { AltBaslik = plasiyer.Metin("ad_soyad") + " · " + Tr.TarihBicim(tarih) };
        }

        // The summary is computed for the selected date, and the id of an existing record is
        // passed along, or null if there is none.
        var oz = SalesRules.GunSonuOzet(app, pid, tarih, mevcut?.Id);
        var nakitId = new List<long>(); var nakitTablo = new List<object[]>();
        var cekKutulari = new List<CheckBox>(); var cekTablo = new List<object[]>();
        var digerId = new List<long>(); var digerTablo = new List<object[]>();
        foreach (var t in oz.Tahsilatlar)
        {
            // A collection is late when its date part is earlier than the handover date. For
            // example, a collection taken on the 3rd and handed over on the 5th gets the "geç
            // teslim" badge.
            var gec = SalesRules.Karsilastir(SalesRules.DatePart(t.Metin("tarih_saat")), tarih) < 0;
            var musteri = app.GorunumAdi("musteri", t.Tam("musteri_id"));
            // A local function builds a fresh element on each call, so every row gets its own link
            // and badge instances.
            object MakbuzCell() => gec ? (object)Ui.Yatay(6, SdArayuz.RecordLink(app, "tahsilat", t.Id, t.Metin("tahsilat_no")), Ui.Rozet("geç teslim", "kirmizi")) : SdArayuz.RecordLink(app, "tahsilat", t.Id, t.Metin("tahsilat_no"));
            // nakitId stays index-aligned with nakitTablo for the row-click handler.
            if (t.Metin("tur") == "nakit") { nakitTablo.Add(new object[] { MakbuzCell(), Tr.TarihSaatBicim(t["tarih_saat"]), musteri, t.Metin("makbuz_no"), Tr.ParaBicim(t["tutar"]) }); nakitId.Add(t.Id); }
            else if (t.Metin("tur") is "cek" or "senet")
            {
                // Each check or note gets a checkbox built with its collection id. cekKutulari is
                // the single list read by the live totals, the select-all control and the save
                // step.
                var cek = LedgerPage.SecimKutusu(t.Id, false, "Teslim alındı");
                cekKutulari.Add(cek);
                var fotolar = Ui.Yatay(4, SdArayuz.Resim(app, t.MetinVeyaNull("evrak_on_foto"), 40), SdArayuz.Resim(app, t.MetinVeyaNull("evrak_arka_foto"), 40));
                // If neither photo produced an element, a "foto yok" text replaces the empty row.
                var fotoHucre = fotolar.Children.Count > 0 ? (UIElement)fotolar : Ui.Yazi("foto yok", true, 11.5);
                cekTablo.Add(new object[] { cek, MakbuzCell(), musteri, SalesRules.Etiket(SalesRules.TahsilatTur, t.Metin("tur")) + " " + t.Metin("evrak_seri_no"), t.Metin("evrak_banka") + " · vade " + Tr.TarihBicim(t["evrak_vade"]), fotoHucre, Tr.ParaBicim(t["tutar"]) });
            }
            else { digerTablo.Add(new object[] { MakbuzCell(), musteri, SdArayuz.SecimRozeti(app, "tahsilat", "tur", t["tur"]), t.Metin("banka_ref"), Tr.ParaBicim(t["tutar"]) }); digerId.Add(t.Id); }
        }

        Panel sayfa = Ui.Dikey(16, filtre);

        sayfa.Children.Add(Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Sistem nakit", Tr.ParaBicim(oz.SistemNakit), "para", "yesil", nakitTablo.Count + " makbuz"),
            Ui.Istatistik("Çek / senet", oz.SistemCekAdet + " adet", "fis", "mor", Tr.ParaBicim(oz.SistemCekTutar)),
            Ui.Istatistik("Kart + havale", Tr.ParaBicim(oz.SistemKkTutar + oz.SistemHavaleTutar), "kart", "mavi", "bilgi amaçlı"),
            Ui.Istatistik("Gün özeti", oz.SiparisAdet + " sipariş", "sepet", "turkuaz", Tr.ParaBicim(oz.SiparisTutar) + " · " + oz.ZiyaretAdet + " ziyaret"),
        }, esikGenislik: 200, bosluk: 16));
        // An empty day is still closable, so a zero record can be saved for the day summary.
        if (oz.Tahsilatlar.Count == 0) sayfa.Children.Add(Ui.Uyari("Bu plasiyerin " + Tr.TarihBicim(tarih) + " tarihine kadar kasaya teslim etmediği tahsilat yok. Yine de gün özeti için sıfır tutanak oluşturabilirsiniz.", "bilgi"));
        if (oz.Gec > 0) sayfa.Children.Add(Ui.Uyari(oz.Gec + " tahsilat önceki günlerden kalmış (geç teslim). Önceki gün kapanmadan bu gün kapatılırsa hepsi bu tutanağa girer.", "uyari"));

        sayfa.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Makbuz"), new TabloSutunu("Zaman"), new TabloSutunu("Müşteri", genislik: "*"), new TabloSutunu("Matbu no"), new TabloSutunu("Tutar", true) }, nakitTablo,
            footer: nakitTablo.Count > 0 ? new object[] { "Toplam", null, null, null, Tr.ParaBicim(oz.SistemNakit) } : null,
            onSatir: i => Gezgin.Ac("tahsilat", nakitId[i]), bos: "Nakit tahsilat yok."), "Nakit"));

        var cekGovde = Ui.Dikey(10);
        // Select-all is offered only when there are at least two checks.
        if (cekKutulari.Count > 1) cekGovde.Children.Add(LedgerPage.TumunuSec("Tümünü teslim aldım", cekKutulari));
        cekGovde.Children.Add(Ui.Tablo(new[] { new TabloSutunu("Teslim", genislik: "78"), new TabloSutunu("Makbuz"), new TabloSutunu("Müşteri", genislik: "*"), new TabloSutunu("Evrak"), new TabloSutunu("Banka / vade", genislik: "*"), new TabloSutunu("Fotoğraf"), new TabloSutunu("Tutar", true) }, cekTablo, bos: "Çek / senet yok."));
        sayfa.Children.Add(Ui.Kart(cekGovde, "Çek / senet — elden teslim alınanları işaretleyin"));

        // Unlike the cash and check cards, which show their empty text, this card is omitted
        // entirely when there is nothing to list.
        if (digerTablo.Count > 0)
            sayfa.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Makbuz"), new TabloSutunu("Müşteri", genislik: "*"), new TabloSutunu("Tür"), new TabloSutunu("Referans", genislik: "*"), new TabloSutunu("Tutar", true) }, digerTablo,
                onSatir: i => Gezgin.Ac("tahsilat", digerId[i]), bos: "Kayıt bulunamadı."), "Kredi kartı ve havale (fiziki teslim yok, mutabakata işlenir)"));

        // KAPAT
        var teslimNakit = Ui.Para("Teslim alınan nakit (₺)", null, mercek: true, ipucu: "Sistemdeki nakit: " + Tr.ParaBicim(oz.SistemNakit));
        var fark = Ui.UzunMetin("Fark açıklaması (fark varsa zorunlu)");
        var kmBas = Ui.Sayi("Araç km (başlangıç)", null, 0, min: 0);
        var kmBit = Ui.Sayi("Araç km (bitiş)", null, 0, min: 0);
        // Initial text shows a dash and "N / 0" until HesapYaz first runs.
        var farkYazi = Ui.ZenginYazi("Nakit farkı: ", ("—", true), " · Çek: ", (oz.SistemCekAdet + " / 0", true));
        void HesapYaz()
        {
            // The difference stays null while no cash is entered. For example, system cash
            // 1,250.00 and entered 1,200.00 give −50.00.
            var nakitFarki = teslimNakit.Deger - oz.SistemNakit; var isaretliCek = cekKutulari.Count(k => k.IsChecked == true);
            farkYazi.Inlines.Clear(); farkYazi.Inlines.Add(new Run("Nakit farkı: "));
            var r = new Run(nakitFarki == null ? "—" : Tr.ParaBicim(nakitFarki.Value)) { FontWeight = FontWeights.SemiBold };
            // Any difference of at least 0.005 in either direction is colored as danger, so
            // sub-half-kuruş rounding noise stays neutral.
            if (nakitFarki != null && Math.Abs(nakitFarki.Value) >= 0.005m) r.SetResourceReference(TextElement.ForegroundProperty, "DangerBrush");
            farkYazi.Inlines.Add(r); farkYazi.Inlines.Add(new Run(" · Çek: "));
            var rc = new Run(oz.SistemCekAdet + " / " + isaretliCek) { FontWeight = FontWeights.SemiBold };
            // The count is shown as system / ticked. For example, "3 / 2" is shown in the warning
            // color until all three are ticked.
            if (isaretliCek != oz.SistemCekAdet) rc.SetResourceReference(TextElement.ForegroundProperty, "WarnBrush");
            farkYazi.Inlines.Add(rc);
        }
        teslimNakit.Degisti += (k, b2) => HesapYaz();
        foreach (var cek in cekKutulari) { cek.Checked += (k, b2) => HesapYaz(); cek.Unchecked += (k, b2) => HesapYaz(); }
        // The initial call replaces the placeholder text before any user input.
        HesapYaz();
        // Only an existing "acik" record's id is kept; it is passed to Kaydet as the record id to
        // save onto.
        long? mevcutAcikId = mevcut != null && mevcut.Metin("durum") == "acik" ? mevcut.Id : null;
        var kapat = Ui.Buton("Teslim al ve gün sonunu kapat", "ana", "onay", () =>
        {
            // An empty cash field blocks saving; zero must be typed explicitly.
            if (teslimNakit.Deger == null) { teslimNakit.HataGoster("Teslim alınan nakdi girin (yoksa 0)."); return; }
            var secilen = LedgerPage.Secilenler(cekKutulari);
            // Ticked checks are stored as a comma-joined list, or null when none are ticked. A
            // blank explanation is stored as null. If Dene reports failure, the handler stops
            // without notifying or navigating.
            long id = 0; if (!SdArayuz.Dene(app, () => id = app.Kaydet("gun_sonu", new Kayit { ["tarih"] = tarih, ["plasiyer_id"] = pid, ["teslim_nakit"] = teslimNakit.Deger ?? 0m,
                    ["teslim_cekler"] = secilen.Count > 0 ? string.Join(",", secilen) : null, ["teslim_cek_adet"] = secilen.Count, ["durum"] = "teslim_alindi",
                    ["fark_aciklamasi"] = fark.Deger.Trim().Length > 0 ? fark.Deger.Trim() : null, ["arac_km_bas"] = kmBas.Deger, ["arac_km_bit"] = kmBit.Deger }, mevcutAcikId))) return;
            var tut = app.Bul("gun_sonu", id);
            // The record is re-read after saving, and its stored status chooses the message.
            // "farkli" gets a warning that asks for the difference report to be printed; any other
            // status gets a success message.
            if (tut != null) app.Bildir(tut.Metin("durum") == "farkli" ? "uyari" : "basari", tut.Metin("gun_sonu_no") + (tut.Metin("durum") == "farkli" ? " farklı olarak kapatıldı; fark tutanağını yazdırın." : " teslim alındı; tahsilatlar kasaya işlendi."));
            // The three record types touched by the handover are passed to Duyur before the new
            // record is opened.
            LedgerPage.Duyur("gun_sonu", "tahsilat", "cek_senet");
            Gezgin.Ac("gun_sonu", id);
        });
        sayfa.Children.Add(Ui.Kart(Ui.Dikey(12,
            Ui.Form((teslimNakit, AlanGenisligi.Ucte1), (kmBas, AlanGenisligi.Ucte1), (kmBit, AlanGenisligi.Ucte1), (fark, AlanGenisligi.Tam)),
            farkYazi, kapat), "Kasaya teslim", ipucu: "Sistem nakit " + Tr.ParaBicim(oz.SistemNakit) + " · sistem çek / senet " + oz.SistemCekAdet + " adet"));

        // Shows the salesperson's last eight day-ends, newest first.
        var gecmis = app.Listele("gun_sonu", new() { ["plasiyer_id"] = pid }, "tarih DESC", limit: 8);
        // A nonzero cash difference is shown as a red badge, and exactly zero as plain text.
        sayfa.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Tutanak"), new TabloSutunu("Tarih"), new TabloSutunu("Sistem nakit", true, "*"), new TabloSutunu("Teslim nakit", true, "*"), new TabloSutunu("Fark", true, "*"), new TabloSutunu("Durum") }, gecmis.Select(g => new object[]
        {
            g.Metin("gun_sonu_no"), Tr.TarihBicim(g["tarih"]), Tr.ParaBicim(g["sistem_nakit"]), Tr.ParaBicim(g["teslim_nakit"]), g.Ondalik("nakit_fark") == 0m ? Tr.ParaBicim(0m) : Ui.Rozet(Tr.ParaBicim(g["nakit_fark"]), "kirmizi"), SdArayuz.SecimRozeti(app, "gun_sonu", "durum", g["durum"]),
        }).ToList(), onSatir: i => Gezgin.Ac("gun_sonu", gecmis[i].Id), bos: "Önceki gün sonu yok."), "Önceki gün sonları"));

        // The subtitle repeats the salesperson and date, just like the read-only view.
        return new SayfaIcerigi(sayfa) { AltBaslik = plasiyer.Metin("ad_soyad") + " · " + Tr.TarihBicim(tarih) };
    }
}
