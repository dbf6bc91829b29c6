/*
 * Renders each document from the seeded demo company and checks that the record's own figures
 * appear in the text. The theory picks the first row matching a condition, confirms that the
 * entity offers the document, builds its HTML, flattens it to plain text and looks for expected
 * strings formatted with the same helpers. The fact checks that a cheque slip is neither offered
 * nor buildable for a cash collection.
 */
using System.Net;
using System.Text.RegularExpressions;
using CY.Veri;
using Xunit;

namespace SahaDefter.Tests;

/// <summary>On bir belge, sektörün kaydıyla, demo firmanın kendi kayıtlarından yazılır.</summary>
public class BelgeTestleri
{
    /// <summary>
    /// Built once, seeded through DemoYukle, and shared by every test in the class, so any test
    /// that wrote to it would change the data the others read.
    /// </summary>
    static readonly Lazy<Uygulama> Firma = new(() =>
    {
        var app = ProgramTestleri.Yeni();
        app.DemoYukle();
        return app;
    });

    /// <summary>
    /// Replaces each tag with a space, decodes entities and collapses whitespace runs, so
    /// "&lt;b&gt;Toplam&lt;/b&gt;\n&lt;i&gt;5&lt;/i&gt;" becomes " Toplam 5 ". Expected strings can
    /// then span tags.
    /// </summary>
    static string Metin(string html) => Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")), @"\s+", " ");

    [Theory]
    [InlineData("siparis-fisi", "siparis", "`durum` = 'teslim_edildi'")]
    [InlineData("tahsilat-makbuzu", "tahsilat", "`tur` = 'nakit'")]
    [InlineData("cek-bordrosu", "tahsilat", "`tur` = 'cek'")]
    [InlineData("kasa-tutanagi", "gun_sonu", "`teslim_nakit` > 0")]
    [InlineData("toplama-listesi", "sevkiyat", "`durum` = 'toplaniyor'")]
    [InlineData("sevk-irsaliyesi", "sevkiyat", "`durum` = 'yolda'")]
    [InlineData("cari-ekstre", "musteri", "`bakiye` > 0")]
    [InlineData("mutabakat", "musteri", "`bakiye` > 0")]
    [InlineData("musteri-katalog", "musteri", "`b2b_aktif` = 1")]
    [InlineData("iade-tutanagi", "iade", "`durum` = 'onaylandi'")]
    [InlineData("prim-bordrosu", "hedef_prim", "`onay_durumu` = 'onaylandi'")]
    public void Belge_kaydin_kendi_rakamlariyla_yazilir(string belge, string tablo, string kosul)
    {
        var app = Firma.Value;
        // The condition is pasted into the SQL as written, and the lowest matching id is used.
        var k = app.Bul(tablo, app.Db.DegerTam("SELECT `id` FROM `" + tablo + "` WHERE " + kosul + " ORDER BY `id` LIMIT 1"))!;
        // The tuple comparison checks both the key and the title taken from the definition.
        Assert.Contains((belge, app.Varlik(tablo).Belgeler[belge]), app.Belgeler(tablo, k));
        var metin = Metin(app.BelgeYap(belge, k));
        // Only the shipment documents list per-line figures, so line items are loaded for sevkiyat
        // alone.
        var kalemler = tablo == "sevkiyat" ? app.Kalemler(tablo, k.Id) : [];
        var katalog = belge == "musteri-katalog" ? SalesRules.KatalogVeri(app, k) : null;
        string[] rakamlar = belge switch
        {
            "siparis-fisi" => [k.Metin("siparis_no"), "Genel toplam " + k["genel_toplam"].ParaBicim()],
            "tahsilat-makbuzu" => ["Makbuz no " + k.Metin("tahsilat_no"), k["tutar"].ParaBicim(), k["tutar"].Yaziyla()],
            "cek-bordrosu" => [app.Bul("cek_senet", k.Tam("cek_senet_id"))!.Metin("seri_no"), "Toplam: " + k["tutar"].ParaBicim()],
            "kasa-tutanagi" => [k.Metin("gun_sonu_no"), k["teslim_nakit"].ParaBicim(), k.Metin("arac_km") + " km"],
            "toplama-listesi" => [k.Metin("sevk_no"), .. kalemler.Select(s => app.Bul("siparis", s.Tam("siparis_id"))!.Metin("siparis_no"))],
            "sevk-irsaliyesi" => [.. kalemler.Select(s => "No: " + s.Metin("irsaliye_no"))],
            "cari-ekstre" => [k.Metin("unvan"), "Toplam", k["bakiye"].ParaBicim()],
            "mutabakat" => [k["bakiye"].ParaBicim() + " (yalnız " + k["bakiye"].Yaziyla() + ")"],
            "musteri-katalog" => [k.Metin("unvan") + " — size özel fiyat listesi", .. katalog!.Urunler.Take(3)
                .Select(u => u.Ad + " " + u.Marka + " " + u.PackSize + " " + u.ListeFiyati.ParaBicim() + " " + SalesRules.KatalogFiyat(u, katalog.Genel).net.ParaBicim())],
            "iade-tutanagi" => [k.Metin("iade_no"), "Toplam (KDV hariç) " + k["toplam"].ParaBicim()],
            _ => [Tr.AyAdi(int.Parse(k.Metin("donem")[5..])) + " " + k.Metin("donem")[..4], "Hesaplanan prim " + k["hesaplanan_prim"].ParaBicim(),
                "Tahsilat çarpanı " + k.Metin("carpan")],
        };
        // Guards against an empty list, for example a shipment with no line items, for which
        // Assert.All would pass vacuously.
        Assert.NotEmpty(rakamlar);
        Assert.All(rakamlar, r => Assert.Contains(r, metin));
    }

    [Fact]
    public void Cek_bordrosu_nakit_tahsilat_icin_verilmez()
    {
        var app = Firma.Value;
        var nakit = app.Bul("tahsilat", app.Db.DegerTam("SELECT `id` FROM `tahsilat` WHERE `tur` = 'nakit' LIMIT 1"))!;
        Assert.DoesNotContain(app.Belgeler("tahsilat", nakit), b => b.Ad == "cek-bordrosu");
        // BelgeYap throws Hata when BelgeUygun rejects the record, so the listing and the builder
        // must agree.
        Assert.Throws<Hata>(() => app.BelgeYap("cek-bordrosu", nakit));
    }
}
