/*
 * Registers the field sales, collection and shipment product with the interface framework by
 * supplying brand details, a patched entity definition, per-entity behaviour hooks and ready-made
 * screen scenarios. Davranislar attaches each entity's save and delete hooks, list filters, row
 * colours, computed fields and detail panels, delegating the business work to SalesRules and the
 * view, report and document classes. Several entities share one pattern: a default salesman id, a
 * list filter limited to that salesman, and status-based row colours. EkranSenaryolari reads the
 * database to point each custom page at a record that actually exists.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SahaDefter;

/// <summary>SahaDefter — plasiyer saha satış, tahsilat ve sevkiyat defteri.</summary>
public sealed class SahaDefterSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry has a key before the pipe and the text after it, and the key uses
    /// the same naming as Ikon.
    /// </summary>
    public override Marka Marka { get; } = new Marka
    {
        Ad = "SahaDefter",
        AsciiAd = "SahaDefter",
        UrunKodu = "SHD",
        Sektor = "Toptancılar ve Bölge Distribütörleri",
        Slogan = "Plasiyer saha satış, tahsilat ve sevkiyat defteri",
        Renk = "#4338ca",
        Ikon = "kamyon",
        Surum = "1.0.0",
        GirisMaddeleri =
        [
            "harita|Günün rotası, müşteriye özel fiyatla saha siparişi ve ziyaret uyumu",
            "yuzde|Zincirleme iskonto, koli bedava ve tutar eşiği kampanyaları otomatik",
            "kalkan|Risk, vade, iskonto ve kâr kuralında onay kuyruğu",
            "cuzdan|Nakit ve çek tahsilatı, çek portföyü ve gün sonu kasa mutabakatı",
            "kamyon|Konsolide toplama listesi, irsaliye no ve ERP için dosya aktarımı",
        ],
    };

    public override string GirisBasligi => "Saha satış, tahsilat ve sevkiyat tek defterde.";
    public override string FirmaEtiketi => "Firma";
    public override string FirmaOrnegi => "Örn. Uludağ Gıda Dağıtım Ltd. Şti.";
    public override string DemoFirmaAdi => "Uludağ Gıda Dağıtım Ltd. Şti.";

    /// <summary>
    /// Fills the choices of the hedef_prim period field from SalesRules.Donemler on every read. The
    /// base JSON is returned unchanged when its root is not an object or the field path is absent,
    /// so a definition without that entity still works.
    /// </summary>
    public override string TanimJson
    {
        get
        {
            var ham = base.TanimJson;
            if (JsonNode.Parse(ham) is not JsonObject kok) return ham;
            // The definition may be wrapped in a "tanim" object or may start at the root, so both
            // layouts are searched.
            var alan = ((kok["tanim"] as JsonObject) ?? kok)["varliklar"]?["hedef_prim"]?["alanlar"]?["donem"] as JsonObject;
            if (alan is null) return ham;
            var secenekler = new JsonObject();
            // The JsonObject indexer overwrites, so a repeated code keeps the last name. For
            // example, two pairs with the same code yield one option.
            foreach (var (kod, ad) in SalesRules.Donemler())
                secenekler[kod] = ad;
            alan["secenekler"] = secenekler;
            return kok.ToJsonString();
        }
    }

    public override void Davranislar(Davranis d)
    {
        // Salesman records are filtered by their own id, while the other entities below filter on
        // plasiyer_id.
        d.ListeKosul("plasiyer", app => SalesRules.ListeKosulu(app, "id"));
        // Inactive is tested first, so an inactive, stale salesman shows grey. An active one whose
        // last sync was 13 hours ago shows yellow, and one synced 11 hours ago gets no colour.
        d.SatirRengi("plasiyer", (k, app) =>
            k.Tam("aktif") == 0 ? "gri"
            : !k.Bos("son_senkron") && Cevir.Tarih(k["son_senkron"]) < Saat.Simdi.AddHours(-12) ? "sari" : null);

        // These values are computed per row from SalesRules, so every listed customer triggers a
        // risk and an aging calculation.
        d.Sanal("musteri", "risk_doluluk", (k, app) => SalesRules.Risk(app, k).Oran);
        d.Sanal("musteri", "vadesi_gecmis", (k, app) => SalesRules.Yaslandirma(app, k).VadesiGecmis);
        d.KaydetOnce("musteri", (m, eski, app, _) =>
        {
            // A token is created only when B2B is enabled and no token exists yet, so saving again
            // keeps an existing token and any link built on it.
            if (!m.Bos("b2b_aktif") && m.Bos("b2b_token")) m["b2b_token"] = SalesRules.B2bToken();
            return m;
        });
        d.ListeKosul("musteri", app => SalesRules.ListeKosulu(app, "plasiyer_id"));
        d.IslemKosulu("musteri", 0, (k, _) => k.Metin("durum") != "pasif");
        // Order matters: bloke wins over pasif, and both win over risk. A null risk_doluluk fails
        // the "> 100" pattern, so a customer with no risk value gets no colour.
        d.SatirRengi("musteri", (k, _) =>
            k.Metin("durum") == "bloke" ? "kirmizi"
            : k.Metin("durum") == "pasif" ? "gri"
            : k.OndalikVeyaNull("risk_doluluk") is > 100 ? "sari" : null);

        // Stock 0 gives "yok" even when min_stok is 0. Stock 5 with min_stok 10 gives "az", and
        // stock 11 gives "var".
        d.Sanal("urun", "stok_durumu", (k, _) =>
            k.Ondalik("stok_miktari") <= 0 ? "yok"
            : k.Ondalik("stok_miktari") <= k.Ondalik("min_stok") ? "az" : "var");
        // Both "az" and "yok" differ from "var", so low and empty stock share the yellow colour.
        d.SatirRengi("urun", (k, _) => k.Tam("aktif") == 0 ? "gri" : k.Metin("stok_durumu") != "var" ? "sari" : null);

        d.KaydetOnce("fiyat_listesi", (l, eski, app, kalemler) => SalesRules.FiyatListesiOnce(l, eski, app, kalemler));
        d.KaydetOnce("kampanya", (k, eski, app, _) => SalesRules.KampanyaOnce(k));
        d.SatirRengi("kampanya", (k, _) =>
            k.Tam("aktif") == 0 || (!k.Bos("bitis") && SalesRules.Karsilastir(k.Metin("bitis"), Tr.Bugun()) < 0) ? "gri" : null);

        d.Sanal("rota", "musteri_sayisi", (k, app) =>
            app.Db.DegerTam("SELECT COUNT(*) FROM `rota_kalem` WHERE `rota_id` = ?", k.Id));
        d.ListeKosul("rota", app => SalesRules.ListeKosulu(app, "plasiyer_id"));

        // When the active salesman id is 0 the default is null, so the field stays empty instead
        // of holding 0.
        d.Varsayilan("ziyaret", "plasiyer_id", app => SalesRules.AktifPlasiyerId(app) is not 0 and var id ? id : null);
        d.KaydetOnce("ziyaret", (z, eski, app, _) => SalesRules.ZiyaretOnce(z, eski, app));
        d.KaydetSonra("ziyaret", (z, eski, app, _) => SalesRules.ZiyaretSonra(z, eski, app));
        d.ListeKosul("ziyaret", app => SalesRules.ListeKosulu(app, "plasiyer_id"));
        d.SatirRengi("ziyaret", (k, _) => k.Tam("supheli") != 0 ? "kirmizi" : null);

        d.Varsayilan("siparis", "plasiyer_id", app => SalesRules.AktifPlasiyerId(app) is not 0 and var id ? id : null);
        d.KaydetOnce("siparis", (s, eski, app, kalemler) => SalesRules.SiparisOnce(s, eski, app, kalemler));
        d.KaydetSonra("siparis", (s, eski, app, kalemler) => SalesRules.SiparisSonra(s, eski, app, kalemler));
        d.SilOnce("siparis", (s, app) => SalesRules.SiparisSilOnce(s, app));
        d.ListeKosul("siparis", app => SalesRules.ListeKosulu(app, "plasiyer_id"));
        // Action 0 on an order is available only while the order is awaiting approval.
        d.IslemKosulu("siparis", 0, (k, _) => k.Metin("durum") == "onay_bekliyor");
        d.SatirRengi("siparis", (k, _) =>
            k.Metin("durum") == "onay_bekliyor" ? "sari" : k.Metin("durum") == "iptal" ? "gri" : null);

        d.Varsayilan("tahsilat", "plasiyer_id", app => SalesRules.AktifPlasiyerId(app) is not 0 and var id ? id : null);
        d.KaydetOnce("tahsilat", (t, eski, app, _) => SalesRules.TahsilatOnce(t, eski, app));
        d.KaydetSonra("tahsilat", (t, eski, app, _) => SalesRules.TahsilatSonra(t, eski, app));
        d.SilOnce("tahsilat", (t, app) => SalesRules.TahsilatSilOnce(t, app));
        d.SilSonra("tahsilat", (t, app) => SalesRules.TahsilatSilSonra(t, app));
        d.ListeKosul("tahsilat", app => SalesRules.ListeKosulu(app, "plasiyer_id"));
        d.SatirRengi("tahsilat", (k, _) =>
            k.Metin("teslim_durumu") == "farkli" ? "kirmizi"
            : k.Metin("teslim_durumu") == "plasiyerde" && SalesRules.Karsilastir(SalesRules.DatePart(k.Metin("tarih_saat")), Tr.Bugun()) < 0 ? "sari" : null);

        d.KaydetOnce("cek_senet", (c, eski, app, _) => SalesRules.CekOnce(c, eski, app));
        d.KaydetSonra("cek_senet", (c, eski, app, _) => SalesRules.CekSonra(c, eski, app));
        d.SilSonra("cek_senet", (c, app) => SalesRules.CekSilSonra(c, app));
        // Cheques are scoped through the endorsing customer's salesman rather than a plasiyer_id
        // column, so they use CreateSalesmanScope.
        d.ListeKosul("cek_senet", CreateSalesmanScope);
        // A cheque whose QR record is still missing is flagged only while it is with the salesman
        // or in the portfolio. Bounced cheques are checked first and show red.
        d.SatirRengi("cek_senet", (k, _) =>
            k.Metin("durum") == "karsiliksiz" ? "kirmizi"
            : k.Metin("evrak_tur") == "cek" && k.Tam("karekod_kaydi_yapildi") == 0
              && (k.Metin("durum") is "plasiyerde" or "portfoyde") ? "sari"
            : k.Metin("durum") is "tahsil_edildi" or "iade_edildi" ? "gri" : null);

        d.KaydetOnce("gun_sonu", (g, eski, app, _) => SalesRules.GunSonuOnce(g, eski, app));
        d.KaydetSonra("gun_sonu", (g, eski, app, _) => SalesRules.GunSonuSonra(g, eski, app));
        d.SilOnce("gun_sonu", (g, app) => SalesRules.GunSonuSilOnce(g, app));
        d.ListeKosul("gun_sonu", app => SalesRules.ListeKosulu(app, "plasiyer_id"));
        d.SatirRengi("gun_sonu", (k, _) =>
            k.Metin("durum") == "farkli" ? "kirmizi" : k.Metin("durum") == "acik" ? "sari" : null);

        d.KaydetOnce("onay_talebi", (t, eski, app, _) => SalesRules.OnayOnce(t, eski, app));
        d.KaydetSonra("onay_talebi", (t, eski, app, _) => SalesRules.OnaySonra(t, eski, app));
        d.ListeKosul("onay_talebi", app => SalesRules.ListeKosulu(app, "plasiyer_id"));
        d.SatirRengi("onay_talebi", (k, _) =>
            k.Metin("durum") == "bekliyor" ? "sari" : k.Metin("durum") == "reddedildi" ? "kirmizi" : null);

        d.KaydetOnce("sevkiyat", (s, eski, app, kalemler) => SalesRules.SevkiyatOnce(s, eski, app, kalemler));
        d.KaydetSonra("sevkiyat", (s, eski, app, _) => SalesRules.SevkiyatSonra(s, eski, app));
        d.SilOnce("sevkiyat", (s, app) => SalesRules.SevkiyatSilOnce(s, app));
        // After a shipment is deleted, SevkiyatArtiklari runs on the whole application, not on the
        // deleted record.
        d.SilSonra("sevkiyat", (s, app) => SalesRules.SevkiyatArtiklari(app));

        d.Varsayilan("iade", "plasiyer_id", app => SalesRules.AktifPlasiyerId(app) is not 0 and var id ? id : null);
        d.KaydetOnce("iade", (i, eski, app, kalemler) => SalesRules.IadeOnce(i, eski, app, kalemler));
        d.KaydetSonra("iade", (i, eski, app, kalemler) => SalesRules.IadeSonra(i, eski, app, kalemler));
        d.SilOnce("iade", (i, app) => SalesRules.IadeSilOnce(i, app));
        d.ListeKosul("iade", app => SalesRules.ListeKosulu(app, "plasiyer_id"));
        d.SatirRengi("iade", (k, _) =>
            k.Metin("durum") == "onay_bekliyor" ? "sari" : k.Metin("durum") == "reddedildi" ? "gri" : null);

        // The default period is the current month as "yyyy-MM" in invariant culture, for example
        // "2024-03" in March of that year.
        d.Varsayilan("hedef_prim", "donem", _ => Saat.Simdi.ToString("yyyy-MM", CultureInfo.InvariantCulture));
        d.KaydetOnce("hedef_prim", (h, eski, app, _) => SalesRules.PrimOnce(h, eski, app));
        d.ListeKosul("hedef_prim", app => SalesRules.ListeKosulu(app, "plasiyer_id"));

        d.DetayEk("plasiyer", (k, app) => SdArayuz.PlasiyerDetay(k, app));
        d.DetayEk("musteri", (k, app) => SdArayuz.MusteriDetay(k, app));
        d.DetayEk("siparis", (k, app) => SdArayuz.SiparisDetay(k, app));
        d.DetayEk("cek_senet", (k, app) => SdArayuz.CekDetay(k, app));
        d.DetayEk("gun_sonu", (k, app) => SdArayuz.GunSonuDetay(k, app));
        d.DetayEk("sevkiyat", (k, app) => SdArayuz.SevkiyatDetay(k, app));
        d.DetayEk("hedef_prim", (k, app) => SdArayuz.HedefDetay(k, app));

        // The numbers are dashboard slot positions for the three custom panels.
        d.PanoOzel(7, app => SdArayuz.PanoBenim(app));
        d.PanoOzel(8, app => SdArayuz.PanoPlasiyerler(app));
        d.PanoOzel(9, app => SdArayuz.PanoUyarilar(app));

        d.Rapor("plasiyer-performansi", SdRaporlar.PlasiyerPerformansi);
        d.Rapor("ziyaret-uyumu", SdRaporlar.VisitCompliance);
        d.Rapor("risk-yaslandirma", SdRaporlar.RiskYaslandirma);
        d.Rapor("cek-portfoy", SdRaporlar.CekPortfoy);
        d.Rapor("uyuyan-musteriler", SdRaporlar.UyuyanMusteriler);
        d.Rapor("urun-satis", SdRaporlar.UrunSatis);
        d.Rapor("iskonto-sapma", SdRaporlar.IskontoSapma);

        // The cheque slip document is offered only for records whose tur is "cek" or "senet".
        d.BelgeKosulu("cek-bordrosu", (k, _) => k.Metin("tur") is "cek" or "senet");
        d.BelgeYaz("siparis-fisi", SdBelgeler.SiparisFisi);
        d.BelgeYaz("tahsilat-makbuzu", SdBelgeler.TahsilatMakbuzu);
        d.BelgeYaz("cek-bordrosu", SdBelgeler.CekBordrosu);
        d.BelgeYaz("kasa-tutanagi", SdDepoBelgeleri.KasaTutanagi);
        d.BelgeYaz("toplama-listesi", SdDepoBelgeleri.ToplamaListesi);
        d.BelgeYaz("sevk-irsaliyesi", SdDepoBelgeleri.SevkIrsaliyesi);
        d.BelgeYaz("cari-ekstre", SdBelgeler.CariEkstre);
        d.BelgeYaz("mutabakat", SdBelgeler.Mutabakat);
        d.BelgeYaz("musteri-katalog", SdBelgeler.MusteriKatalog);
        d.BelgeYaz("iade-tutanagi", SdBelgeler.IadeTutanagi);
        d.BelgeYaz("prim-bordrosu", SdDepoBelgeleri.PrimBordrosu);

        d.Sayfa("saha", SahaSayfasi.Ciz);
        d.Sayfa("onay-kuyrugu", OnayKuyruguSayfasi.Ciz);
        d.Sayfa("gun-sonu", GunSonuSayfasi.Ciz);
        d.Sayfa("sevkiyat-planla", SevkiyatPlanlaSayfasi.Ciz);
        d.Sayfa("b2b", B2bSayfasi.Ciz);
        d.Sayfa("erp", ErpSayfasi.BuildView);

        d.Demo(SdDemo.Yukle);
        SdTestler.Kaydet(d);
    }

    /// <summary>
    /// Returns null for users without the salesman role. For salesmen it limits cheques to those
    /// endorsed by their own customers. When no salesman id is found, -1 goes into the subquery so
    /// that it matches no customer instead of dropping the filter.
    /// </summary>
    private static Kosul CreateSalesmanScope(Uygulama app)
    {
        if (!SalesRules.PlasiyerRolu(app)) return null;
        var plasiyerId = SalesRules.AktifPlasiyerId(app);
        return new Kosul().Ham("`ciranta_musteri_id` IN (SELECT `id` FROM `musteri` WHERE `plasiyer_id` = "
            + (plasiyerId != 0 ? plasiyerId : -1).ToString() + ")");
    }

    /// <summary>
    /// The iterator is lazy, so each query runs only as far as the caller enumerates. A scenario is
    /// yielded only when its query finds a record, and a result of 0 is treated as no row.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        var bugun = Tr.Bugun();
        // Picks the first stop, by sequence and then id, on any active route whose customer is
        // active.
        var musteri = app.Db.DegerTam(
            "SELECT k.`musteri_id` FROM `rota_kalem` k JOIN `rota` r ON r.`id` = k.`rota_id` " +
            "JOIN `musteri` m ON m.`id` = k.`musteri_id` WHERE r.`aktif` = 1 AND m.`durum` = 'aktif' ORDER BY k.`sira`, k.`id` LIMIT 1");
        // Prefers the customer of today's latest field order. When there is none, it falls back to
        // the route customer found above.
        var saha = app.Db.DegerTam(
            "SELECT `musteri_id` FROM `siparis` WHERE `tarih_saat` >= ? AND `kaynak` = 'saha' ORDER BY `tarih_saat` DESC LIMIT 1",
            bugun + " 00:00:00");
        if (saha == 0) saha = musteri;
        if (saha != 0) yield return new EkranSenaryosu("sayfa-saha-musteri", "s:saha", baglam: new { musteri = saha });

        // Picks the salesman holding the most collections not yet handed in, which gives the
        // end-of-day page the most data.
        var plasiyer = app.Db.DegerTam(
            "SELECT `plasiyer_id` FROM `tahsilat` WHERE `teslim_durumu` = 'plasiyerde' GROUP BY `plasiyer_id` " +
            "ORDER BY COUNT(*) DESC LIMIT 1");
        if (plasiyer != 0) yield return new EkranSenaryosu("sayfa-gun-sonu-plasiyer", "s:gun-sonu", baglam: new { plasiyer, tarih = bugun });

        // Picks the newest pending approval that is tied to an order. Approvals without an order
        // are skipped.
        var onay = app.Db.DegerTam("SELECT `siparis_id` FROM `onay_talebi` WHERE `durum` = 'bekliyor' AND `siparis_id` IS NOT NULL ORDER BY `id` DESC LIMIT 1");
        if (onay != 0) yield return new EkranSenaryosu("sayfa-onay-kuyrugu-siparis", "s:onay-kuyrugu", baglam: new { varlik = "siparis", id = onay });

        var b2b = app.Db.DegerTam("SELECT `id` FROM `musteri` WHERE `b2b_aktif` = 1 AND `b2b_token` IS NOT NULL ORDER BY `id` LIMIT 1");
        if (b2b != 0) yield return new EkranSenaryosu("sayfa-b2b-musteri", "s:b2b", baglam: new { musteri = b2b });

        // Takes up to three approved orders with the earliest delivery dates. For ids 12, 15 and
        // 20 the context becomes "12,15,20" with a delivery date seven days after today.
        var plan = app.Db.KolonTam("SELECT `id` FROM `siparis` WHERE `durum` = 'onaylandi' ORDER BY `teslim_tarihi`, `id` LIMIT 3");
        if (plan.Count > 0)
            yield return new EkranSenaryosu("sayfa-sevkiyat-planla-toplama", "s:sevkiyat-planla",
                baglam: new { teslim = Tr.TarihEkle(bugun, 7, "day"), siparis = string.Join(",", plan) });
    }
}
