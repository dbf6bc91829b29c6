/*
 * Builds the printable business documents for field sales: order slip, collection receipt,
 * cheque/note bordro, account statement, balance reconciliation letter, customer price catalogue
 * and return report. Each public template takes a writer, the record being printed and the
 * application object. It looks up related rows through the application or raw SQL and turns them
 * into string rows. It then writes boxes, tables, totals, notes and signature lines to the writer
 * in a fixed order. Small helpers format the tax line, address line and contact name, and load
 * stored images as bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace SahaDefter;

public static partial class SdBelgeler
{
    /// <summary>
    /// Invariant culture keeps sequence numbers, counts and pack sizes free of locale-specific
    /// digit grouping.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    #region Ortak yardımcılar

    /// <summary>
    /// Returns empty for a null record. Each part is added only when its field is non-empty, e.g.
    /// number "123" and office "Kadıköy" give "VKN/TCKN: 123 · Kadıköy V.D.".
    /// </summary>
    internal static string VergiSatiri(Kayit m, string onEk = "VKN/TCKN: ") =>
        m is null
            ? string.Empty
            : ((m.Bos("vkn_tckn") ? string.Empty : onEk + m.Metin("vkn_tckn"))
                + (m.Bos("vergi_dairesi") ? string.Empty : " · " + m.Metin("vergi_dairesi") + " V.D.")).Trim();

    /// <summary>Kayıtlı adres (yoksa verilen metin) ve ardından ilçe / il.</summary>
    internal static string AdresSatiri(Kayit m, string bosAdres = null)
    {
        if (m is null)
        {
            return string.Empty;
        }
        // A stored address wins, then the caller's fallback text, then empty.
        var adres = m.MetinVeyaNull("adres") ?? bosAdres ?? string.Empty;
        // Trimming spaces and slashes drops the separator when one side is missing, e.g. empty
        // district and province "Ankara" give "Ankara", and both empty give "".
        var il = (m.Metin("ilce") + " / " + m.Metin("il")).Trim(' ', '/');
        return (adres + " " + il).Trim();
    }

    /// <summary>
    /// Uses the contact person when that field is filled, otherwise the title. A null record yields
    /// empty because the null-conditional comparison with false fails and the title lookup falls to
    /// the ?? default.
    /// </summary>
    internal static string Yetkili(Kayit m) => m?.Bos("yetkili") == false ? m.Metin("yetkili") : m?.Metin("unvan") ?? string.Empty;

    /// <summary>
    /// Resolves the stored relative path through the application and returns null for a blank path,
    /// a missing file or the listed I/O and path exceptions, so a bad image only leaves the picture
    /// out; other exceptions still propagate.
    /// </summary>
    static byte[]? ResimBaytlari(Uygulama app, string? yol)
    {
        if (string.IsNullOrWhiteSpace(yol))
        {
            return null;
        }
        try
        {
            var tam = app.DosyaYolu(yol);
            return File.Exists(tam) ? File.ReadAllBytes(tam) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }
    #endregion

    #region Şablonlar

    public static void SiparisFisi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var musteri = app.Bul("musteri", kayit.Tam("musteri_id"));
        var plasiyer = kayit.Bos("plasiyer_id") ? null : app.Bul("plasiyer", kayit.Tam("plasiyer_id"));
        var kalemler = app.Kalemler("siparis", kayit.Id);
        // Kalemler ürünün ilk ücretli kaleminin sırasıyla gruplanır; aynı üründe bedava kalem altta, sonra kayıt sırası
        var sira = new Dictionary<long, int>();
        // Records, per product, the index of its first paid line; products that appear only as
        // free lines get no entry.
        for (var i = 0; i < kalemler.Count; i++)
        {
            if (kalemler[i].Tam("bedava_mi") == 0 && !sira.ContainsKey(kalemler[i].Tam("urun_id")))
            {
                sira[kalemler[i].Tam("urun_id")] = i;
            }
        }
        // Example: lines [A paid, B free, A free, B paid] give A→0, B→3 and print A paid, A free,
        // B paid, B free. Products with only free lines get key 999 and sort after the grouped
        // ones.
        kalemler = kalemler
            .OrderBy(k => sira.TryGetValue(k.Tam("urun_id"), out var s) ? s : 999)
            .ThenBy(k => k.Tam("bedava_mi"))
            .ThenBy(k => k.Id)
            .ToList();
        var siraNo = 1;
        var satirlar = new List<IReadOnlyList<string>>();
        foreach (var k in kalemler)
        {
            var urun = app.Bul("urun", k.Tam("urun_id"));
            var bedava = k.Tam("bedava_mi") != 0;
            // Free lines get a second line "KAMPANYA BEDAVA", plus the campaign name when one is
            // linked. Paid lines show the campaign only when one is linked and its discount is
            // above zero.
            var ad = (urun?.Metin("ad") ?? string.Empty) + (bedava
                ? "\nKAMPANYA BEDAVA" + (k.Bos("kampanya_id") ? string.Empty : " — " + app.GorunumAdi("kampanya", k.Tam("kampanya_id")))
                : !k.Bos("kampanya_id") && k.Ondalik("kampanya_iskonto") > 0
                    ? "\nKampanya: " + app.GorunumAdi("kampanya", k.Tam("kampanya_id"))
                    : string.Empty);
            // Ten cells in the same order as the table headers; free lines show a dash for price,
            // "bedava" for discounts and a zero net amount.
            satirlar.Add(new[]
            {
                (siraNo++).ToString(Inv),
                urun?.Metin("kod") ?? string.Empty,
                ad,
                k.Tam("koli").ToString(Inv),
                k.Tam("adet").ToString(Inv),
                k["miktar"].SayiKisa(2),
                bedava ? "—" : k["birim_fiyat"].ParaBicim("₺"),
                bedava ? "bedava" : SalesRules.IskontoMetni(k),
                "%" + k["kdv_orani"].SayiKisa(4),
                bedava ? 0m.ParaBicim("₺") : k["net_tutar"].ParaBicim("₺"),
            });
        }

        // Customer box on the left, order details as a definition table on the right; the
        // salesperson row is null when the order has none.
        b.IkiSutun(sol => sol.Kutu("Müşteri",
                $"**{musteri?.Metin("unvan")}** ({musteri?.Metin("kod")})",
                VergiSatiri(musteri),
                AdresSatiri(musteri),
                Tr.TelefonBicim(musteri?.Metin("telefon"))),
            sag => sag.Kutu("Sipariş", k => k.TanimTablosu(
                ("Sipariş no", $"**{kayit.Metin("siparis_no")}**"),
                ("Tarih", kayit["tarih_saat"].TarihSaatBicim()),
                ("Plasiyer", plasiyer?.Metin("ad_soyad")),
                ("Ödeme / vade", app.Goster("siparis", "odeme_sekli", kayit["odeme_sekli"]) + " · " + kayit.Tam("vade_gun") + " gün"),
                ("Teslim tarihi", kayit["teslim_tarihi"].TarihBicim()),
                ("Durum", app.Goster("siparis", "durum", kayit["durum"]) + " · " + app.Goster("siparis", "kaynak", kayit["kaynak"])))));

        // The numeric index list covers every column except code and product name (1 and 2).
        BelgeServisi.TabloYaz(b,
            ["#", "Kod", "Ürün", "Koli", "Adet", "Miktar", "Birim fiyat", "İskontolar", "KDV", "Net tutar"],
            satirlar,
            sayisal: [0, 3, 4, 5, 6, 7, 8, 9]);

        // Totals are read from the stored order fields, not summed from the printed rows.
        b.Toplamlar(
            ("Ara toplam", kayit["ara_toplam"].ParaBicim("₺")),
            ("İskonto toplamı", "−" + kayit["iskonto_toplam"].ParaBicim("₺")),
            ("Net (KDV hariç)", kayit["net_toplam"].ParaBicim("₺")),
            ("KDV", kayit["kdv_toplam"].ParaBicim("₺")),
            ("Genel toplam", kayit["genel_toplam"].ParaBicim("₺")));

        // The food registration sentence is appended only when the sector setting is non-empty.
        var gida = app.SektorAyarMetin("gida_kayit_no", string.Empty);
        b.Not("Yalnız " + kayit["genel_toplam"].Yaziyla() + ". İskontolar sırasıyla (liste iskonto 1, 2, müşteri genel iskontosu, kampanya, ek iskonto) zincirleme uygulanmıştır. "
            + "Bu belge sipariş fişidir; fatura / irsaliye yerine geçmez." + (gida.Length > 0 ? " Gıda işletme kayıt no: " + gida + "." : string.Empty));
        b.UzunMetin("Not", kayit.MetinVeyaNull("aciklama"));

        // The signature picture box appears only when the stored image loads; the signature lines
        // below are always printed.
        var imza = ResimBaytlari(app, kayit.MetinVeyaNull("musteri_imza"));
        if (imza is not null)
        {
            b.Kutu("Müşteri imzası", k => k.Gorsel(imza, 64f, 240f));
        }
        b.Imzalar(new Imza("Siparişi alan", plasiyer?.Metin("ad_soyad")), new Imza("Müşteri", Yetkili(musteri)));
    }

    public static void TahsilatMakbuzu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var musteri = app.Bul("musteri", kayit.Tam("musteri_id"));
        var plasiyer = kayit.Bos("plasiyer_id") ? null : app.Bul("plasiyer", kayit.Tam("plasiyer_id"));
        var tutar = kayit.Ondalik("tutar");
        var tur = app.Goster("tahsilat", "tur", kayit["tur"]);

        // States the amount both in figures and in words, with the payment type lower-cased inside
        // the sentence.
        b.Kutu("Sayın " + musteri?.Metin("unvan"),
            kayit["tarih_saat"].TarihSaatBicim() + " tarihinde **" + tutar.ParaBicim("₺") + "** (yalnız " + tutar.Yaziyla() + ") " + tur.TrKucuk() + " olarak tahsil edilmiştir.",
            kayit.Bos("aciklama") ? null : "Açıklama: " + kayit.Metin("aciklama"));

        // The printed receipt number is appended after the system number only when it is filled.
        var alanlar = new List<(string, string)>
        {
            ("Makbuz no", $"**{kayit.Metin("tahsilat_no")}**" + (kayit.Bos("makbuz_no") ? string.Empty : " · matbu " + kayit.Metin("makbuz_no"))),
            ("Cari kodu", musteri?.Metin("kod")),
        };
        if (!kayit.Bos("banka_ref"))
        {
            alanlar.Add(("Banka / POS referansı", kayit.Metin("banka_ref")));
        }
        // Without a salesperson, the name of the user who created the record is shown instead.
        alanlar.Add(("Tahsil eden", plasiyer?.Metin("ad_soyad") ?? app.KullaniciAdi(kayit.TamVeyaNull("olusturan_id"))));
        // Shows the customer's balance as read at print time, or zero when the customer is not
        // found.
        alanlar.Add(("Güncel cari bakiye", (musteri?["bakiye"] ?? 0m).ParaBicim("₺")));
        b.TanimTablosu(alanlar);

        // Cheque/note details are added only for the raw type codes "cek" and "senet"; the
        // displayed label is used for the row caption.
        if (kayit.Metin("tur") is "cek" or "senet")
        {
            b.TanimTablosu(
                (tur + " seri no", kayit.Metin("evrak_seri_no")),
                ("Banka / şube", (kayit.Metin("evrak_banka") + " " + kayit.Metin("evrak_sube")).Trim()),
                ("Keşideci", kayit.Metin("evrak_kesideci")),
                ("Vade", kayit["evrak_vade"].TarihBicim()));
        }

        b.Not("Çek / senetle yapılan ödemeler, evrakın tahsil edilmesiyle kesinleşir.");
        b.Imzalar(new Imza("Ödeyen", Yetkili(musteri)), new Imza("Tahsil eden", plasiyer?.Metin("ad_soyad") ?? string.Empty));
    }

    public static void CekBordrosu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var musteri = app.Bul("musteri", kayit.Tam("musteri_id"));
        // The date part of this record's timestamp fixes the day the bordro covers.
        var alis = SalesRules.DatePart(kayit.Metin("tarih_saat"));

        // Gathers every cheque and note collection of the same customer on that calendar day,
        // oldest first, so one bordro lists the whole day's instruments, not only this record.
        var tahsilatlar = app.Listele("tahsilat", new Kosul()
        {
            ["musteri_id"] = kayit.Tam("musteri_id"),
            ["tur"] = new[] { "cek", "senet" },
            ["tarih_saat >="] = alis + " 00:00:00",
            ["tarih_saat <="] = alis + " 23:59:59",
        }, "tarih_saat ASC");

        var evraklar = new List<(decimal, string)>();
        var satirlar = new List<IReadOnlyList<string>>();
        var fotolar = new List<(string, byte[], byte[])>();
        var siraNo = 1;
        foreach (var tahsilat in tahsilatlar)
        {
            // A missing due date falls back to the receipt day, which makes that instrument's day
            // count zero.
            var vade = tahsilat.Bos("evrak_vade") ? alis : tahsilat.Metin("evrak_vade");
            evraklar.Add((tahsilat.Ondalik("tutar"), vade));
            var on = ResimBaytlari(app, tahsilat.MetinVeyaNull("evrak_on_foto"));
            var arka = ResimBaytlari(app, tahsilat.MetinVeyaNull("evrak_arka_foto"));
            // An instrument enters the photo section when at least one side loads.
            if (on is not null || arka is not null)
            {
                fotolar.Add((siraNo + ". " + SalesRules.Etiket(SalesRules.TahsilatTur, tahsilat.Metin("tur")) + " " + tahsilat.Metin("evrak_seri_no"), on, arka));
            }
            // The "Gün" column is the day difference from the receipt day to the due date, using
            // the same fallback due date as the bordro input.
            satirlar.Add(new[]
            {
                (siraNo++).ToString(Inv),
                SalesRules.Etiket(SalesRules.TahsilatTur, tahsilat.Metin("tur")),
                tahsilat.Metin("evrak_seri_no"),
                (tahsilat.Metin("evrak_banka") + " " + tahsilat.Metin("evrak_sube")).Trim(),
                tahsilat.Metin("evrak_kesideci"),
                tahsilat["evrak_vade"].TarihBicim(),
                Tr.GunFarki(alis, vade).ToString(Inv),
                tahsilat["tutar"].ParaBicim("₺"),
                on is not null || arka is not null ? "ekte" : "fotoğraf yok",
            });
        }

        // By the formula printed in the note: 1,000 ₺ at 30 days and 3,000 ₺ at 70 days average
        // (30,000+210,000)/4,000 = 60 days. With 45 agreed days and a monthly 2%, the charge is 15
        // × 4,000 × 0.02 / 30 = 40 ₺.
        var bordro = SalesRules.CekBordro(app, evraklar, alis, musteri?.Tam("vade_gun") ?? 0);
        b.Kutular(
            new KutuIcerigi("Müşteri (ciranta)", "**" + musteri?.Metin("unvan") + "**", "Cari kodu: " + musteri?.Metin("kod"),
                "Anlaşılan vade: " + (musteri?.Tam("vade_gun") ?? 0) + " gün"),
            new KutuIcerigi("Bordro", "Alış tarihi: **" + alis.TarihBicim() + "**", "Evrak sayısı: " + tahsilatlar.Count,
                "Toplam: **" + bordro.Toplam.ParaBicim("₺") + "**"));

        BelgeServisi.TabloYaz(b,
            ["#", "Tür", "Seri no", "Banka / şube", "Keşideci", "Vade", "Gün", "Tutar", "Ön / arka"],
            satirlar,
            sayisal: [0, 6, 7]);

        b.Toplamlar(
            ("Toplam", bordro.Toplam.ParaBicim("₺")),
            ("Ortalama vade", bordro.OrtVadeGun.SayiKisa(1) + " gün (" + bordro.OrtVadeTarihi.TarihBicim() + ")"),
            ("Vade farkı (aylık %" + bordro.Oran.SayiKisa(2) + ")", bordro.VadeFarki.ParaBicim("₺")));

        b.Not("Ortalama vade = Σ(tutar × vadeye kalan gün) / Σtutar. Vade farkı = max(0, ortalama vade − anlaşılan vade) × toplam × aylık oran / 30. "
            + "Karekodlu çekler hamil tarafından Karekod Okutma ve Bilgi Paylaşım Sistemi'ne kaydedilir.");

        // Photos follow the totals, one caption and one two-column row per instrument, with a
        // placeholder note for a missing side.
        if (fotolar.Count > 0)
        {
            b.Bolum("Evrak fotoğrafları (ön / arka)");
            foreach (var (etiket, on, arka) in fotolar)
            {
                b.Paragraf("**" + etiket + "**");
                b.IkiSutun(
                    sol => { if (on is not null) sol.Gorsel(on, 110f); else sol.Not("Ön yüz yok."); },
                    sag => { if (arka is not null) sag.Gorsel(arka, 110f); else sag.Not("Arka yüz yok."); });
            }
        }

        // The receiving side shows the salesperson's display name, or stays blank when the record
        // has none.
        b.Imzalar(new Imza("Teslim eden", Yetkili(musteri)), new Imza("Teslim alan", kayit.Bos("plasiyer_id") ? string.Empty : app.GorunumAdi("plasiyer", kayit.Tam("plasiyer_id"))));
    }

    public static void CariEkstre(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Here the record is the customer itself, so its id filters every query and its own fields
        // fill the header.
        var id = kayit.Id;
        var bugun = Tr.Bugun();
        // The statement window is the last 90 days up to today.
        var baslangic = Tr.TarihEkle(bugun, -90);

        // Dönem hareketleri: teslim edilen satışlar, tahsilatlar, onaylı iadeler ve karşılıksız çekler;
        // dönem başı bakiye = mevcut bakiye eksi dönem hareketleri
        var hareketler = new List<(string Tarih, string Belge, string Aciklama, decimal Borc, decimal Alacak)>();
        // Delivered orders count from their delivery time, or their order time when no delivery
        // time is stored. Each adds its grand total as debit and its due date as delivery date
        // plus the customer's agreed days.
        foreach (var s in app.Db.Satirlar(
            "SELECT `siparis_no`, `teslim_zamani`, `tarih_saat`, `genel_toplam`, `vade_gun` FROM `siparis` WHERE `musteri_id` = ? AND `durum` = 'teslim_edildi' AND COALESCE(`teslim_zamani`, `tarih_saat`) >= ?",
            id, baslangic + " 00:00:00"))
        {
            // Timestamp columns are compared with the start date plus " 00:00:00". Return and
            // bounced-cheque dates are compared with the bare start date.
            var tarih = SalesRules.DatePart(s.Bos("teslim_zamani") ? s.Metin("tarih_saat") : s.Metin("teslim_zamani"));
            hareketler.Add((tarih, s.Metin("siparis_no"), "Satış (teslim) · vade " + Tr.TarihBicim(Tr.TarihEkle(tarih, (int)s.Tam("vade_gun"))), s.Ondalik("genel_toplam"), 0));
        }
        foreach (var t in app.Db.Satirlar(
            "SELECT `tahsilat_no`, `tarih_saat`, `tur`, `tutar`, `evrak_seri_no`, `evrak_vade` FROM `tahsilat` WHERE `musteri_id` = ? AND `tarih_saat` >= ?",
            id, baslangic + " 00:00:00"))
        {
            hareketler.Add((SalesRules.DatePart(t.Metin("tarih_saat")), t.Metin("tahsilat_no"),
                "Tahsilat · " + SalesRules.Etiket(SalesRules.TahsilatTur, t.Metin("tur")) + (t.Metin("tur") is "cek" or "senet" ? " " + t.Metin("evrak_seri_no") + " vade " + Tr.TarihBicim(t["evrak_vade"]) : string.Empty),
                0, t.Ondalik("tutar")));
        }
        foreach (var i in app.Db.Satirlar(
            "SELECT `iade_no`, `tarih`, `toplam` FROM `iade` WHERE `musteri_id` = ? AND `durum` = 'onaylandi' AND `tarih` >= ?",
            id, baslangic))
        {
            hareketler.Add((i.Metin("tarih"), i.Metin("iade_no"), "İade", 0, i.Ondalik("toplam")));
        }
        foreach (var c in app.Db.Satirlar(
            "SELECT `seri_no`, `karsiliksiz_tarihi`, `tutar` FROM `cek_senet` WHERE `ciranta_musteri_id` = ? AND `durum` = 'karsiliksiz' AND `karsiliksiz_tarihi` >= ?",
            id, baslangic))
        {
            hareketler.Add((c.Metin("karsiliksiz_tarihi"), c.Metin("seri_no"), "Karşılıksız çek (borca geri yazıldı)", c.Ondalik("tutar"), 0));
        }
        // OrderBy is stable, so movements on the same date keep query order: sales, collections,
        // returns, then bounced cheques.
        hareketler = hareketler.OrderBy(h => h.Tarih, StringComparer.Ordinal).ToList();

        // Example: current balance 5,000 with period debits 3,000 and credits 1,000 gives net
        // 2,000 and an opening balance of 3,000. The running balance then climbs back to 5,000 on
        // the last row.
        var donemNet = hareketler.Sum(h => h.Borc - h.Alacak);
        var donemBasi = SalesRules.RoundMoney(kayit.Ondalik("bakiye") - donemNet, 2);

        // The first row is the computed opening balance, dated at the window start with empty
        // debit and credit cells.
        List<IReadOnlyList<string>> satirlar =
        [
            [Tr.TarihBicim(baslangic), string.Empty, "Dönem başı bakiye (hesaplanan)", string.Empty, string.Empty, donemBasi.ParaBicim("₺")],
        ];
        var bakiye = donemBasi;
        decimal toplamBorc = 0, toplamAlacak = 0;
        foreach (var h in hareketler)
        {
            bakiye += h.Borc - h.Alacak;
            toplamBorc += h.Borc;
            toplamAlacak += h.Alacak;
            satirlar.Add(new[]
            {
                Tr.TarihBicim(h.Tarih),
                h.Belge,
                h.Aciklama,
                h.Borc != 0 ? h.Borc.ParaBicim("₺") : string.Empty,
                h.Alacak != 0 ? h.Alacak.ParaBicim("₺") : string.Empty,
                bakiye.ParaBicim("₺"),
            });
        }

        // Builds its own tax text with a colon-free prefix instead of the shared helper.
        var vkn = kayit.Bos("vkn_tckn") ? string.Empty : "VKN/TCKN " + kayit.Metin("vkn_tckn");
        var vergi = (vkn + " " + (kayit.Bos("vergi_dairesi") ? string.Empty : kayit.Metin("vergi_dairesi") + " V.D.")).Trim();
        b.Kutu(kayit.Metin("unvan"),
            "Cari kodu: " + kayit.Metin("kod") + (vergi.Length > 0 ? " · " + vergi : string.Empty),
            "Dönem: " + Tr.TarihBicim(baslangic) + " – " + Tr.TarihBicim(bugun) + " · Vade: " + kayit.Tam("vade_gun") + " gün · Risk limiti: " + kayit["risk_limiti"].ParaBicim("₺"));

        // The total row's balance cell shows the stored customer balance, which matches the last
        // running balance only when the opening-balance derivation holds.
        BelgeServisi.TabloYaz(b,
            ["Tarih", "Belge", "Açıklama", "Borç", "Alacak", "Bakiye"],
            satirlar,
            sayisal: [3, 4, 5],
            toplam: ["**Toplam**", string.Empty, string.Empty, "**" + toplamBorc.ParaBicim("₺") + "**", "**" + toplamAlacak.ParaBicim("₺") + "**", "**" + kayit["bakiye"].ParaBicim("₺") + "**"]);

        // Aging amounts come from the sales rules and are read by these five bucket keys.
        var dilimler = SalesRules.Yaslandirma(app, kayit).Dilimler;
        b.Bolum("Vade yaşlandırma");
        BelgeServisi.TabloYaz(b,
            ["Vadesi gelmemiş", "0–30", "31–60", "61–90", "90+"],
            new[] { new[] { dilimler["vadesi_gelmemis"].ParaBicim("₺"), dilimler["0-30"].ParaBicim("₺"), dilimler["31-60"].ParaBicim("₺"), dilimler["61-90"].ParaBicim("₺"), dilimler["90+"].ParaBicim("₺") } },
            sayisal: [0, 1, 2, 3, 4]);

        b.Not("Satış tutarları KDV dahildir. Faturalar ERP'de düzenlenir; ERP'den bakiye aktarıldıysa dönem başı bakiye hesaplanan değerdir. "
            + "Hatalı bir kayıt görürseniz lütfen bildiriniz.");
    }

    public static void Mutabakat(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var bakiye = kayit.Ondalik("bakiye");
        var bugun = Tr.Bugun();
        // A zero or positive balance is labelled debit and a negative one credit. The amount is
        // always printed as its absolute value, e.g. −250 prints as 250 ₺ credit with "A" in the
        // table.
        var taraf = bakiye >= 0 ? "borç" : "alacak";

        b.Kutu("Sayın " + kayit.Metin("unvan"), AdresSatiri(kayit));
        b.Paragraf("Kayıtlarımıza göre **" + Tr.TarihBicim(bugun) + "** tarihi itibarıyla firmanızın cari hesabı **" + Math.Abs(bakiye).ParaBicim("₺") + "** (yalnız " + Math.Abs(bakiye).Yaziyla() + ") **" + taraf + "** bakiyesi vermektedir.", Hiza.IkiYana);
        b.Paragraf("Bakiyenin kayıtlarınıza uygun olup olmadığını aşağıdaki bölümü doldurup imzalayarak 15 gün içinde tarafımıza iletmenizi rica ederiz. Bu süre içinde yanıt verilmemesi halinde bakiyenin kabul edildiği varsayılacaktır.", Hiza.IkiYana);

        b.TanimTablosu(
            ("Cari kodu", kayit.Metin("kod")),
            ("VKN / TCKN", kayit.Metin("vkn_tckn")),
            ("Mutabakat tarihi", Tr.TarihBicim(bugun)),
            ("Bakiye", "**" + Math.Abs(bakiye).ParaBicim("₺") + " " + (taraf == "borç" ? "B" : "A") + "**"));

        // Adds space before the customer's declaration box so the fill-in lines stand apart from
        // the table.
        b.Bosluk(10f);
        b.Kutu("Müşteri beyanı",
            "□ Mutabıkız.      □ Mutabık değiliz; kayıtlarımıza göre bakiye: ................................................ ₺",
            "Açıklama: ...........................................................................................................................");
        // Left signature uses the company name setting, falling back to empty when it is not set.
        b.Imzalar(new Imza(app.Ayar("firma_adi", string.Empty) ?? string.Empty, "Muhasebe"), new Imza(kayit.Metin("unvan"), "Kaşe / imza"));
    }

    public static void MusteriKatalog(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var katalog = SalesRules.KatalogVeri(app, kayit);
        b.Kutu(kayit.Metin("unvan") + " — size özel fiyat listesi",
            "Geçerlilik: " + Tr.TarihBicim(Tr.Bugun()) + " itibarıyla · Genel iskonto: %" + katalog.Genel.SayiKisa(2) + " · Fiyatlar KDV hariç birim fiyattır.");

        // Categories are kept in the order they first appear in the product list, not sorted.
        var gruplar = new List<string>();
        foreach (var u in katalog.Urunler)
        {
            if (!gruplar.Contains(u.Category))
            {
                gruplar.Add(u.Category);
            }
        }

        foreach (var kat in gruplar)
        {
            // An unknown category key is titled "Diğer".
            b.Bolum(SalesRules.Kategoriler.TryGetValue(kat, out var ad) ? ad : "Diğer");
            BelgeServisi.TabloYaz(b,
                ["Kod", "Ürün", "Koli içi", "Liste", "Net birim", "Koli net", "KDV", "Kampanya"],
                katalog.Urunler.Where(u => u.Category == kat).Select(u =>
                {
                    // Net price is the single-pack price after list and general discounts. The
                    // pack column multiplies it by pack size, e.g. 12.50 ₺ × 24 gives 300 ₺.
                    var f = SalesRules.KatalogFiyat(u, katalog.Genel);
                    return new[]
                    {
                        u.Kod,
                        u.Ad + (u.Marka.Length > 0 ? "\n" + u.Marka : string.Empty),
                        u.PackSize.ToString(Inv),
                        f.birim.ParaBicim("₺"),
                        "**" + f.net.ParaBicim("₺") + "**",
                        (f.net * u.PackSize).ParaBicim("₺"),
                        "%" + u.VatRate.SayiKisa(4),
                        string.Join(", ", u.Campaigns.Select(SalesRules.KampanyaMetni)),
                    };
                }),
                sayisal: [2, 3, 4, 5, 6]);
        }
        // With no products, no section is written and only this sentence appears.
        if (katalog.Urunler.Count == 0)
        {
            b.Paragraf("Satışa açık ürün yok.");
        }
        // One note per order-threshold campaign, giving its minimum amount and extra discount.
        foreach (var e in katalog.Esik)
        {
            b.Not("Sipariş kampanyası: " + e.Min.ParaBicim("₺") + " ve üzeri (KDV hariç, kampanyasız ürünlerde) %" + e.IskontoYuzde.SayiKisa(2) + " ek iskonto — " + e.Ad + ".");
        }
        b.Not("Net birim: 1 koli alımda liste iskontoları ve genel iskonto sonrası fiyat. Miktara bağlı kademeli fiyatlar ve kampanyalar sipariş anında otomatik uygulanır. Fiyatlar haber verilmeksizin değişebilir.");
    }

    public static void IadeTutanagi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var musteri = app.Bul("musteri", kayit.Tam("musteri_id"));
        // The lambda increments this counter; ToList enumerates once, so rows are numbered 1 to n
        // in item order.
        var sira = 1;
        var satirlar = app.Kalemler("iade", kayit.Id).Select(k =>
        {
            var urun = app.Bul("urun", k.Tam("urun_id"));
            return new[]
            {
                (sira++).ToString(Inv),
                urun?.Metin("kod") ?? string.Empty,
                urun?.Metin("ad") ?? string.Empty,
                k["miktar"].SayiKisa(2),
                k["skt"].TarihBicim(),
                k.Metin("lot_no"),
                k["birim_fiyat"].ParaBicim("₺"),
                k["tutar"].ParaBicim("₺"),
            };
        }).ToList();

        // Adds "plasiyer aracında" to the status when the in-vehicle flag is non-zero.
        b.Kutular(
            new KutuIcerigi("Müşteri", "**" + musteri?.Metin("unvan") + "**", "Cari kodu: " + musteri?.Metin("kod")),
            new KutuIcerigi("İade", "No: **" + kayit.Metin("iade_no") + "**", "Tarih: " + kayit["tarih"].TarihBicim(),
                "Neden: **" + app.Goster("iade", "neden", kayit["neden"]) + "**",
                "Durum: " + app.Goster("iade", "durum", kayit["durum"]) + (kayit.Tam("aracta") != 0 ? " · plasiyer aracında" : string.Empty)));

        BelgeServisi.TabloYaz(b,
            ["#", "Kod", "Ürün", "Miktar", "SKT", "Lot", "Birim fiyat", "Tutar"],
            satirlar,
            sayisal: [0, 3, 6, 7]);
        // The total is the stored return total, not a sum of the printed rows.
        b.Toplamlar(("Toplam (KDV hariç)", kayit["toplam"].ParaBicim("₺")));

        b.UzunMetin("Açıklama", kayit.MetinVeyaNull("aciklama"));
        b.Not("İade, satış müdürü onayından sonra müşterinin cari hesabına alacak olarak işlenir. Satılmadı / yanlış ürün iadeleri stoğa alınır; "
            + "SKT geçmiş, hasarlı ve kalite iadeleri imha / tedarikçi iadesi için ayrılır.");
        b.Imzalar(new Imza("İade eden", Yetkili(musteri)),
            new Imza("Teslim alan", kayit.Bos("plasiyer_id") ? string.Empty : app.GorunumAdi("plasiyer", kayit.Tam("plasiyer_id"))));
    }
    #endregion
}
