/*
 * Renders four printable documents onto a BelgeYazici from one record: a cash handover report for
 * a salesperson's day-end, a picking list and per-order dispatch notes for a shipment, and a bonus
 * sheet. Each method reads fields from the given Kayit and looks up related records through
 * Uygulama. It builds rows of display strings and passes them to BelgeServisi.TabloYaz and to the
 * writer's box, note and signature helpers, in the order they should print. ToplamaListesi and
 * SevkIrsaliyesi both take shipment lines from SiraliKalemler, so they walk orders in the same
 * sequence.
 */
using System.Globalization;

using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SahaDefter;

/// <summary>Plasiyer saha süreçleri + depo ve prim bordroları (BelgeYazici).</summary>
public static class SdDepoBelgeleri
{
    /// <summary>
    /// Shared invariant culture, so row numbers and counts do not depend on the current thread
    /// culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void KasaTutanagi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var plasiyer = app.Bul("plasiyer", kayit.Tam("plasiyer_id"));
        // An open ("acik") day-end gets its collections from the live SalesRules.GunSonuOzet
        // summary. Any other state reads the tahsilat rows already linked by gun_sonu_id, oldest
        // first.
        var tahsilatlar = kayit.Metin("durum") == "acik"
            ? SalesRules.GunSonuOzet(app, kayit.Tam("plasiyer_id"), kayit.Metin("tarih"), kayit.Id).Tahsilatlar
            : app.Db.Satirlar("SELECT * FROM `tahsilat` WHERE `gun_sonu_id` = ? ORDER BY `tarih_saat` ASC", kayit.Id);

        // The lambda captures and increments this counter, and ToList runs it once, so receipt
        // rows are numbered 1, 2, 3 in collection order.
        int n = 1;
        var rows = tahsilatlar.Select(t =>
        {
            // Cheque and promissory note rows add the serial number and due date after the type
            // label, separated by " · ". Other types show only the label.
            string evrak = SalesRules.Etiket(SalesRules.TahsilatTur, t.Metin("tur"))
                + (t.Metin("tur") is "cek" or "senet" ? " " + t.Metin("evrak_seri_no") + " · " + Tr.TarihBicim(t["evrak_vade"]) : "");
            // Unknown delivery states leave the cell empty. A mismatch ("farkli") prints as "FARK"
            // so it stands out.
            string teslim = t.Metin("teslim_durumu") switch { "plasiyerde" => "Plasiyerde", "teslim_edildi" => "Teslim edildi", "farkli" => "FARK", _ => "" };
            return new[]
            {
                (n++).ToString(Inv), t.Metin("tahsilat_no"), Tr.TarihSaatBicim(t["tarih_saat"]),
                app.GorunumAdi("musteri", t.Tam("musteri_id")), evrak, teslim, Tr.ParaBicim(t["tutar"]),
            };
        }).Cast<IReadOnlyList<string>>().ToList();
        // The placeholder row has only two cells, which puts the message in the receipt column.
        if (rows.Count == 0) rows.Add(new[] { "", "Tahsilat yok." });

        decimal fark = kayit.Ondalik("nakit_fark");
        // The cash difference comes stored on the record. The cheque count difference is delivered
        // minus system, so 3 delivered against 5 expected prints -2.
        long cekFark = kayit.Tam("teslim_cek_adet") - kayit.Tam("sistem_cek_adet");

        // Vehicle kilometres are appended only when nonzero.
        b.Kutular(
            new("Plasiyer",
                "**" + (plasiyer?.Metin("ad_soyad") ?? "") + "** (" + (plasiyer?.Metin("kod") ?? "") + ")",
                "Araç: " + (plasiyer?.Metin("arac_plaka") ?? "") + (kayit.Tam("arac_km") == 0 ? "" : " · " + kayit.Tam("arac_km") + " km")),
            new("Tutanak",
                "No: **" + kayit.Metin("gun_sonu_no") + "**",
                "Tarih: " + Tr.TarihBicim(kayit["tarih"]),
                "Durum: **" + app.Goster("gun_sonu", "durum", kayit["durum"]) + "**"));

        // Card and transfer rows are informational only and never handed over physically, so their
        // delivered and difference cells are dashes.
        BelgeServisi.TabloYaz(b, ["Kalem", "Sistem", "Teslim alınan", "Fark"],
                [
                    ["Nakit", Tr.ParaBicim(kayit["sistem_nakit"]), Tr.ParaBicim(kayit["teslim_nakit"]), "**" + Tr.ParaBicim(fark) + "**"],
                    ["Çek / senet (adet)", kayit.Tam("sistem_cek_adet") + " · " + Tr.ParaBicim(kayit["sistem_cek_tutar"]),
                        kayit.Tam("teslim_cek_adet").ToString(Inv), "**" + cekFark.ToString(Inv) + "**"],
                    ["Kredi kartı (bilgi)", Tr.ParaBicim(kayit["sistem_kk_tutar"]), "—", "—"],
                    ["Havale / EFT (bilgi)", Tr.ParaBicim(kayit["sistem_havale_tutar"]), "—", "—"],
                ], sayisal: [1, 2, 3]);

        b.Bolum("Tahsilat dökümü");
        BelgeServisi.TabloYaz(b, ["#", "Makbuz", "Zaman", "Müşteri", "Tür / evrak", "Teslim", "Tutar"], rows, sayisal: [0, 6]);
        b.Not("Gün özeti: " + kayit.Tam("siparis_adet") + " sipariş (" + Tr.ParaBicim(kayit["siparis_tutar"])
              + "), " + kayit.Tam("ziyaret_adet") + " ziyaret.");
        b.UzunMetin("Fark açıklaması", kayit.MetinVeyaNull("fark_aciklamasi"));
        // The receiving cashier's name is resolved from a nullable user id. The salesperson's name
        // may be null when the record is not found.
        b.Imzalar(
            new Imza("Teslim eden (plasiyer)", plasiyer?.Metin("ad_soyad")),
            new Imza("Teslim alan (kasa)", app.KullaniciAdi(kayit.TamVeyaNull("teslim_alan_id"))));
    }

    /// <summary>
    /// Orders shipment lines by "sira" ascending. The picking list's delivery order and the page
    /// order of the dispatch notes both come from here.
    /// </summary>
    private static List<Kayit> SiraliKalemler(Uygulama app, Kayit sevkiyat)
        => app.Kalemler("sevkiyat", sevkiyat.Id).OrderBy(k => k.Tam("sira")).ToList();

    public static void ToplamaListesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var kalemler = SiraliKalemler(app, kayit);
        // Products are aggregated across every order on the shipment by SalesRules.ToplamaListesi,
        // not from the lines themselves.
        var liste = SalesRules.ToplamaListesi(app, kalemler.Select(k => k.Tam("siparis_id")));
        // Sums full boxes only. Loose units are not included, which is why the label adds "(+ açık
        // adetler)".
        long toplamKoli = liste.Sum(l => l.Koli);

        var rows = liste.Select(l => new[]
        {
            "□",
            l.Raf == 0 ? "—" : l.Raf.ToString(Inv),
            l.Urun.Metin("kod"),
            l.Urun.Metin("ad") + "\nkoli içi " + l.Urun.Tam("koli_ici"),
            "**" + l.Koli.ToString(Inv) + "**",
            "**" + Tr.SayiKisa(l.Adet) + "**",
            Tr.SayiKisa(l.Toplam),
            l.Bedava > 0 ? Tr.SayiKisa(l.Bedava) : "",
        }).ToList();
        // The placeholder message goes in the fourth (product) column.
        if (rows.Count == 0) rows.Add(new[] { "", "", "", "Satır yok." });

        b.IkiSutun(
            sol => sol.TanimTablosu(new (string, string)[]
            {
                ("Sevk no", "**" + kayit.Metin("sevk_no") + "**"),
                ("Sevk tarihi", Tr.TarihBicim(kayit["tarih"])),
                ("Sipariş", kalemler.Count.ToString(Inv)),
            }),
            sag => sag.TanimTablosu(new (string, string)[]
            {
                ("Araç", kayit.Metin("arac_plaka")),
                ("Şoför", kayit.Metin("sofor_adi")),
                ("Toplam koli", "**" + toplamKoli.ToString(Inv) + "** (+ açık adetler)"),
            }));

        BelgeServisi.TabloYaz(b, ["Alındı", "Raf", "Kod", "Ürün", "Koli", "Adet", "Toplam birim", "Bedava dahil"], rows,
                              sayisal: [4, 5, 6, 7]);
        b.Bolum("Teslim sırası");
        // The Select index gives a 1-based stop number in "sira" order. A missing order or
        // customer yields blank cells and a zero total instead of failing.
        var teslim = kalemler.Select((k, i) =>
        {
            var s = app.Bul("siparis", k.Tam("siparis_id"));
            var mus = s != null ? app.Bul("musteri", s.Tam("musteri_id")) : null;
            return new[]
            {
                (i + 1).ToString(Inv), s?.Metin("siparis_no") ?? "",
                (mus?.Metin("unvan") ?? "") + "\n" + ((mus?.Metin("adres") ?? "") + " " + (mus?.Metin("ilce") ?? "")).Trim(),
                Tr.TelefonBicim(mus?.Metin("telefon")), Tr.ParaBicim(s?["genel_toplam"] ?? 0m),
            };
        }).ToList();
        BelgeServisi.TabloYaz(b, ["#", "Sipariş", "Müşteri / adres", "Telefon", "Tutar"], teslim, sayisal: [0, 4]);
        // Under the rule stated here, a total of 50 units at 12 per box prints as 4 boxes and 2
        // units.
        b.Not("Koli = toplam ÷ koli içi (aşağı yuvarlanır), adet = kalan. Kampanya bedava miktarları toplama dahildir.");
        b.Imzalar("Toplayan", "Kontrol eden");
    }

    /// <summary>
    /// Prints one page per shipment line whose order exists. The sender block is built once from
    /// settings and reused on every page.
    /// </summary>
    public static void SevkIrsaliyesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var kalemler = SiraliKalemler(app, kayit);
        string firma = app.Ayar("firma_adi", "") ?? "";
        string vd = (app.Ayar("firma_vergi_dairesi", "") ?? "").Trim();
        string vn = (app.Ayar("firma_vergi_no", "") ?? "").Trim();
        // The tax line reads "office V.D. number" when both are set, or just the number when there
        // is no office. Empty entries are filtered out when the sender box is drawn.
        var gondericiAdres = new[] { firma, app.Ayar("firma_adres", ""), ((vd.Length > 0 ? vd + " V.D. " : "") + vn).Trim() };
        // The Turkish culture is used to capitalise the unit's first letter, so that Turkish
        // casing rules apply.
        var tr = CultureInfo.GetCultureInfo("tr-TR");

        int sayfa = 0;
        foreach (var k in kalemler)
        {
            var s = app.Bul("siparis", k.Tam("siparis_id"));
            // Lines whose order no longer exists are skipped before the page counter moves, so
            // they never produce a blank page.
            if (s == null) continue;
            var mus = app.Bul("musteri", s.Tam("musteri_id"));
            // A page break is inserted before every printed order except the first. The counter
            // also tells the check after the loop whether anything was printed.
            if (sayfa++ > 0) b.SayfaSonu();
            int sira = 1;
            var kalemTablo = app.Kalemler("siparis", s.Id).Select(sk =>
            {
                var urun = app.Bul("urun", sk.Tam("urun_id"));
                // The unit defaults to "adet" when the product or its unit is missing. The length
                // check before indexing avoids failing on an empty unit.
                string birim = urun?.MetinVeyaNull("birim") ?? "adet";
                return new[]
                {
                    (sira++).ToString(Inv), urun?.Metin("kod") ?? "",
                    (urun?.Metin("ad") ?? "") + (sk.Tam("bedava_mi") != 0 ? " (bedelsiz)" : ""),
                    sk.Tam("koli") + " koli + " + sk.Tam("adet"),
                    "**" + Tr.SayiKisa(sk["miktar"]) + "**",
                    birim.Length > 0 ? char.ToUpper(birim[0], tr) + birim[1..] : birim,
                };
            }).ToList();

            b.Kutular(
                new("Sevk irsaliyesi",
                    "No: **" + (k.Bos("irsaliye_no") ? "yüklemede verilecek" : k.Metin("irsaliye_no")) + "**",
                    "Düzenleme: " + Tr.TarihBicim(Tr.Bugun()) + " " + Saat.Simdi.ToString("HH:mm", Inv),
                    "Fiili sevk tarihi: " + Tr.TarihBicim(kayit["tarih"]),
                    "Sipariş: " + s.Metin("siparis_no")),
                new("Taşıyıcı",
                    "Plaka: **" + kayit.Metin("arac_plaka") + "**",
                    "Şoför: " + kayit.Metin("sofor_adi"),
                    "Şoför TCKN: " + kayit.Metin("sofor_tckn")));

            // A missing customer gives only the "missing" text. Otherwise the VKN/TCKN or a
            // missing marker prints, followed by the tax office when present.
            string vknMusteri = mus == null ? "VKN/TCKN eksik"
                : (mus.Bos("vkn_tckn") ? "VKN/TCKN eksik" : "VKN/TCKN: " + mus.Metin("vkn_tckn"))
                  + (mus.Bos("vergi_dairesi") ? "" : " · " + mus.Metin("vergi_dairesi") + " V.D.");
            b.Kutular(
                new("Gönderici", gondericiAdres.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()),
                new("Alıcı", "**" + (mus?.Metin("unvan") ?? "") + "**", vknMusteri, SdBelgeler.AdresSatiri(mus, "Adres eksik")));

            BelgeServisi.TabloYaz(b, ["#", "Mal kodu", "Malın cinsi", "Koli / adet", "Miktar", "Birim"], kalemTablo, sayisal: [0, 3, 4]);
            b.Not("Önizleme: e-İrsaliye mükellefi iseniz resmi irsaliye özel entegratör / ERP üzerinden düzenlenir (e-İrsaliye durumu: "
                  + app.Goster("sevkiyat", "e_irsaliye_durumu", kayit["e_irsaliye_durumu"]) + "). Malı teslim aldım.");
            b.Imzalar(new Imza("Teslim eden", kayit.Metin("sofor_adi")), new Imza("Teslim alan", SdBelgeler.Yetkili(mus)));
        }
        // Prints a notice when no order produced a page.
        if (sayfa == 0) b.Paragraf("Sevkiyatta sipariş yok.");
    }

    /// <summary>
    /// Figures are read precomputed from the record. Only the visit and new-customer percentages
    /// are derived here, and each is guarded against a zero target.
    /// </summary>
    public static void PrimBordrosu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var plasiyer = app.Bul("plasiyer", kayit.Tam("plasiyer_id"));
        // The cast to decimal avoids integer division. 45 visits against a target of 60 gives
        // 45/60×100 = 75, printed with one decimal as "%75", where integer division would have
        // given 0.
        string ziyaretGerceklesme = kayit.Tam("ziyaret_hedefi") > 0 ? "%" + Tr.SayiKisa(kayit.Tam("gerceklesen_ziyaret") / (decimal)kayit.Tam("ziyaret_hedefi") * 100, 1) : "—";
        string yeniMusteriGerceklesme = kayit.Tam("yeni_musteri_hedefi") > 0 ? "%" + Tr.SayiKisa(kayit.Tam("gerceklesen_yeni_musteri") / (decimal)kayit.Tam("yeni_musteri_hedefi") * 100, 1) : "—";
        var donemler = SalesRules.Donemler();

        b.Kutular(
            new("Plasiyer", "**" + (plasiyer?.Metin("ad_soyad") ?? "") + "** (" + (plasiyer?.Metin("kod") ?? "") + ")",
                "Bölge: " + (plasiyer?.Metin("bolge") ?? "")),
            new("Dönem", "**" + (donemler.TryGetValue(kayit.Metin("donem"), out var d) ? d : kayit.Metin("donem")) + "**",
                "Durum: " + app.Goster("hedef_prim", "onay_durumu", kayit["onay_durumu"])));

        BelgeServisi.TabloYaz(b, ["Ölçüt", "Hedef", "Gerçekleşen", "Gerçekleşme"], new[]
        {
            new[] { "Net ciro (teslim − iade)", Tr.ParaBicim(kayit["ciro_hedefi"]), Tr.ParaBicim(kayit["ciro_net"]), "%" + Tr.SayiKisa(kayit["ciro_gerceklesme"], 1) },
            new[] { "Tahsilat", Tr.ParaBicim(kayit["tahsilat_hedefi"]), Tr.ParaBicim(kayit["gerceklesen_tahsilat"]), "%" + Tr.SayiKisa(kayit["tahsilat_gerceklesme"], 1) },
            new[] { "Ziyaret", kayit.Tam("ziyaret_hedefi").ToString(Inv), kayit.Tam("gerceklesen_ziyaret").ToString(Inv), ziyaretGerceklesme },
            new[] { "Yeni müşteri", kayit.Tam("yeni_musteri_hedefi").ToString(Inv), kayit.Tam("gerceklesen_yeni_musteri").ToString(Inv), yeniMusteriGerceklesme },
        }, sayisal: [1, 2, 3]);

        // Shows the stored computed bonus without recalculating it. Under the formula in the note
        // below, a net of 100000 at 2% with a multiplier of 1.2 would give 2400.
        b.Toplamlar(new (string, string)[]
        {
            ("Teslim edilen net ciro", Tr.ParaBicim(kayit["gerceklesen_ciro"])),
            ("Onaylı iade", "−" + Tr.ParaBicim(kayit["iade_toplam"])),
            ("Prim oranı", "%" + Tr.SayiKisa(kayit["prim_orani"], 2)),
            ("Tahsilat çarpanı", Tr.SayiKisa(kayit["carpan"], 1)),
            ("Hesaplanan prim", Tr.ParaBicim(kayit["hesaplanan_prim"])),
        });
        b.Not("Prim = max(net ciro, 0) × prim oranı × çarpan. Çarpan tahsilat gerçekleşmesine bağlıdır: %80 altı 0, %80–100 arası 1, %100 üstü 1,2. Brüt prim tutarıdır; vergi ve SGK kesintileri bordroda ayrıca hesaplanır.");
        b.Imzalar(new Imza("Satış müdürü"), new Imza("Plasiyer", plasiyer?.Metin("ad_soyad")));
    }
}
