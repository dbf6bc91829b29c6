/*
 * Builds the field sales screen as a WPF page and picks one of two views from the page context
 * parameters: today's route, or a single customer. Ciz first works out which sales rep is acting.
 * A rep always uses their own card; other users can pick a card, or fall back to the customer's
 * rep or the first active rep. It then hands off to RotaEkrani or MusteriEkrani. Both add cards to
 * the shared vertical stack `ust` and finish with the location note. Moving between views rewrites
 * `b.Parametreler` and calls `b.Yenile()`, so Ciz runs again with the new parameters.
 */
using System.Globalization;
using CY.Arayuz;
using CY.Veri;
using W = System.Windows;
using WC = System.Windows.Controls;

namespace SahaDefter;

/// <summary>
/// Saha ekibi (plasiyer) ekranı: sipariş, tahsilat ve ziyaret buradan girilir. İki görünüm var:
/// <c>musteri</c> parametresi yoksa bugünkü rota (ziyaret sırasına göre plan + durum + rota dışı müşteri),
/// varsa o müşterinin saha ekranı (arama/WhatsApp/harita düğmeleri, sipariş/tahsilat/ziyaret sekmeleri,
/// bugünkü kayıtlar). Plasiyer olmayan yönetici de gezebilir (Plasiyer seçimi). Masaüstü aracı konum
/// almaz: buradan girilen ziyaret/sipariş/tahsilat konumsuz kaydedilir ve ziyaret «şüpheli» sayılır.
/// </summary>
public static class SahaSayfasi
{
    /// <summary>
    /// Ids are written into page parameters with the invariant culture, so the strings stay plain
    /// digits that Cevir.Tam and LedgerPage.Tam can read back in any locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns either a bare warning element or a full page. The customer id is resolved before the
    /// rep, so that a non-rep user who opens a customer without `p` gets that customer's rep.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Only when this is true are the `p` parameter and the rep selector used; a rep is tied to
        // their own card.
        var yetkili = !SalesRules.PlasiyerRolu(app); // yönetici/admin → plasiyer seçebilir

        var plasiyer = SalesRules.AktifPlasiyer(app);
        var musteriId = LedgerPage.Tam(b, "musteri");
        // bağlamsal açılış (varlik="musteri" & id=) da musteri= ile aynı anlama gelir
        if (musteriId == 0 && b.Varlik == "musteri")
            musteriId = b.Id ?? 0;
        if (yetkili)
        {
            var pid = LedgerPage.Tam(b, "p");
            // varlik="plasiyer" & id= biçimi (bağlamsal araçlar) de p= ile aynı anlama gelir
            if (pid == 0 && b.Varlik == "plasiyer") pid = b.Id ?? 0;
            // Example: a manager opens musteri=42 with no `p`. Customer 42's plasiyer_id becomes
            // the acting rep, so both the screen and the saved records go to that rep. If the
            // customer is missing or has no rep, pid stays 0.
            if (pid == 0 && musteriId != 0) pid = app.Bul("musteri", musteriId)?.Tam("plasiyer_id") ?? 0;
            // An unknown id makes Bul return null, and the next line then falls back to a default.
            if (pid != 0) plasiyer = app.Bul("plasiyer", pid);
            // Runs only if no rep has been found yet: picks the first active rep by name (limit
            // 1). With no active reps, plasiyer stays null.
            plasiyer ??= app.Listele("plasiyer", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC", 1).FirstOrDefault();
        }

        // The message depends on the role. A rep sees that their user is not linked to a card;
        // anyone else is asked to create a first rep card.
        if (plasiyer == null)
            return Ui.Uyari(SalesRules.PlasiyerRolu(app)
                ? "Kullanıcınız bir plasiyer kartına bağlı değil. Yöneticiniz Plasiyerler › kart › «Program kullanıcısı» alanından eşleştirmelidir."
                : "Önce bir plasiyer kartı oluşturun.");

        var ust = Ui.Dikey(12);

        if (yetkili)
        {
            // The selector opens with the current rep preselected, using the same invariant id
            // string that SeciliDeger returns.
            var secim = Ui.Secim(null, SdArayuz.PlasiyerSecenekleri(app), plasiyer.Id.ToString(Inv));
            secim.Width = 260;
            secim.Degisti += (_, _) =>
            {
                var pid = Cevir.Tam(secim.SeciliDeger);
                // Ignores an empty selection and a re-pick of the rep already shown, so the page
                // is not reloaded for nothing.
                if (pid == 0 || pid == plasiyer.Id) return;
                // Clearing the parameters also drops `musteri`, so changing the rep always goes
                // back to that rep's route view.
                b.Parametreler.Clear();
                b.Parametreler["p"] = pid.ToString(Inv);
                b.Yenile();
            };
            ust.Children.Add(Ui.Kart(LedgerPage.Cubuk(LedgerPage.Etiket("Plasiyer"), secim,
                LedgerPage.Aciklama("Plasiyer adına çalışıyorsunuz; kayıtlar seçili plasiyere yazılır."))));
        }

        // The same note element goes at the bottom of every view this method returns, including
        // the error views.
        var konumNotu = SdArayuz.Not(
            "Konum yalnız sipariş, tahsilat ve ziyaret kaydı anında alınır (KVKK). Masaüstü programı bu bilgisayarın konumunu almaz: buradan girilen kayıtlar konumsuz kaydedilir ve ziyaretler «şüpheli (konumsuz)» olarak raporlanır. Kayıtlar doğrudan programın veritabanına yazılır; her form bir kez kaydedilir.");

        if (musteriId != 0)
        {
            var m = app.Bul("musteri", musteriId);
            // The rep selector and a way back to the route stay on screen even when the customer
            // id is unknown.
            if (m == null)
                return Ui.Dikey(16, ust, Ui.Uyari("Müşteri bulunamadı.", "hata"), RotayaDon(() => Git(b, yetkili, plasiyer.Id, 0)), konumNotu);
            // A rep can open only customers assigned to them; users who can pick a rep skip this
            // check.
            if (!yetkili && m.Tam("plasiyer_id") != plasiyer.Id)
                return Ui.Dikey(16, ust, Ui.Uyari("Bu müşteri size atanmamış."),
                    RotayaDon(() => Git(b, yetkili, plasiyer.Id, 0)), konumNotu);
            // The second callback reopens the same customer. The forms call it after saving, so
            // the page shows the new record and keeps `p` for managers.
            return MusteriEkrani(app, b, plasiyer, m, ust, konumNotu,
                () => Git(b, yetkili, plasiyer.Id, 0), () => Git(b, yetkili, plasiyer.Id, m.Id));
        }
        return RotaEkrani(app, plasiyer, ust, konumNotu, musteri => Git(b, yetkili, plasiyer.Id, musteri));
    }

    static WC.Button RotayaDon(Action git)
    {
        // Left alignment keeps the button from stretching across the width of the vertical stack.
        var dugme = Ui.Buton("Rotaya dön", "ikincil", "geri", git);
        dugme.HorizontalAlignment = W.HorizontalAlignment.Left;
        return dugme;
    }

    // ---------------------------------------------------------------- rota görünümü
    static SayfaIcerigi RotaEkrani(Uygulama app, Kayit plasiyer, Yigin ust, W.UIElement alt, Action<long> git)
    {
        long pid = plasiyer.Id;
        string bugun = Tr.Bugun();
        var rota = SalesRules.ZiyaretUyumu(app, pid, bugun);
        var ozet = SalesRules.GunSonuOzet(app, pid, bugun);
        // Today's collections are counted from midnight by comparing the tarih_saat text against
        // "<today> 00:00:00".
        decimal tahsilat = app.Topla("tahsilat", "tutar",
            new Kosul { ["plasiyer_id"] = pid, ["tarih_saat >="] = bugun + " 00:00:00" });

        // Four tiles. "Rota" shows visited planned stops over planned stops, plus the compliance
        // percentage, or a no-plan note when Uyum is null. The cash tile turns red and counts the
        // items when ozet.Gec > 0.
        ust.Children.Add(Ui.Izgara(
        [
            Ui.Istatistik("Rota", $"{rota.PlanliEdilen} / {rota.Planlanan}", "harita",
                "mavi", rota.Uyum != null ? "Uyum %" + Tr.SayiKisa(rota.Uyum.Value) : "Bugün planlı rota yok"),
            Ui.Istatistik("Sipariş", Tr.ParaBicim(ozet.SiparisTutar), "sepet", "yesil", ozet.SiparisAdet + " adet"),
            Ui.Istatistik("Tahsilat", Tr.ParaBicim(tahsilat), "para", "turkuaz", "bugün"),
            Ui.Istatistik("Kasaya teslim edilecek", Tr.ParaBicim(ozet.Uzerinde), "cuzdan",
                ozet.Gec > 0 ? "kirmizi" : "turuncu", ozet.Gec > 0 ? ozet.Gec + " tahsilat önceki günden" : ozet.Tahsilatlar.Count + " tahsilat"),
        ], 4, 16, 200));

        // rota listesi (ziyaret sırasıyla)
        W.UIElement icerik;
        if (rota.Plan.Count > 0)
        {
            // Loads every planned customer in one query by id list and keys them by id, so the
            // loop does not query each card.
            var mus = app.Listele("musteri", new Kosul { ["id"] = rota.Plan.Keys.ToArray() })
                .ToDictionary(m => m.Id);
            // A single DISTINCT query finds the customers who got an order from this rep today.
            // Each card only checks membership, so an order shows even when no visit was logged.
            var siparisAlinan = app.Db.KolonTam(
                "SELECT DISTINCT `musteri_id` FROM `siparis` WHERE `plasiyer_id` = ? AND `tarih_saat` >= ?",
                new object[] { pid, bugun + " 00:00:00" }).ToHashSet();
            var liste = new List<W.UIElement>();
            foreach (var (mid, pl) in rota.Plan)
            {
                // A planned id with no customer row is skipped. If every id is skipped, the list
                // is empty and the same "no plan" message as below is shown.
                if (!mus.TryGetValue(mid, out var m)) continue;
                // z stays null for customers not visited yet; RotaKarti shows these as waiting.
                rota.Edilen.TryGetValue(mid, out var z);
                // The foreach variable `mid` is a fresh variable on each pass, so every card's
                // click opens its own customer.
                liste.Add(RotaKarti(app, m, pl, z, siparisAlinan.Contains(mid), bugun, () => git(mid)));
            }
            icerik = liste.Count > 0
                ? Ui.Izgara(liste, 2, 12, 360)
                : Ui.Bos($"Bugün ({SalesRules.Etiket(SalesRules.Gunler, SalesRules.DayCode(bugun))}) için planlı rota yok. Rota dışı müşteri seçebilirsiniz.", "harita");
        }
        else
            icerik = Ui.Bos($"Bugün ({SalesRules.Etiket(SalesRules.Gunler, SalesRules.DayCode(bugun))}) için planlı rota yok. Rota dışı müşteri seçebilirsiniz.", "harita");

        // rota dışı müşteri seçimi
        var disi = app.Listele("musteri",
                new Kosul { ["plasiyer_id"] = pid, ["durum !="] = "pasif" }, "unvan ASC", 1000)
            .Where(m => !rota.Plan.ContainsKey(m.Id)).ToList();
        // The off-route list holds this rep's non-pasif customers (at most 1000, sorted by title)
        // minus those already on today's plan. Option values are invariant id strings.
        var disiOgeleri = disi.Select(m => new SecimOgesi(m.Id.ToString(Inv), m.Metin("unvan"))).ToList();
        var disiSecim = Ui.Secim(null, disiOgeleri, null, "Rota dışı müşteri seçin…");
        disiSecim.Width = 280;
        disiSecim.Degisti += (_, _) =>
        {
            // No selection parses to 0 and is ignored; any other id opens that customer's screen.
            var id = Cevir.Tam(disiSecim.SeciliDeger);
            if (id != 0) git(id);
        };

        // Distinct route names are joined into the card header; with no plan the string is empty
        // and no suffix is added.
        var rotaAdlari = string.Join(", ",
            rota.Plan.Values.Select(p => p.RotaAd).Distinct());
        ust.Children.Add(Ui.Kart(icerik, "Bugünkü rota" + (rotaAdlari.Length > 0 ? " — " + rotaAdlari : ""),
            disiSecim, Tr.TarihUzun(bugun) + " · ziyaret sırasına göre; karta tıklayınca müşteri ekranı açılır"));
        ust.Children.Add(alt);

        return new SayfaIcerigi(ust) { AltBaslik = "Saha ekranı · " + plasiyer.Metin("ad_soyad") };
    }

    static WC.Border RotaKarti(Uygulama app, Kayit m, SalesRules.RotaPlanOgesi pl, Kayit? z, bool siparisAlindi, string bugun, Action ac)
    {
        var kart = new WC.Border
        {
            BorderThickness = new W.Thickness(1),
            CornerRadius = new W.CornerRadius(10),
            Padding = new W.Thickness(12, 10, 12, 10),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Resource references re-read the theme brushes when the theme changes. Visited stops get
        // the alternate background.
        kart.SetResourceReference(WC.Border.BackgroundProperty, z == null ? "CardBrush" : "CardAltBrush");
        kart.SetResourceReference(WC.Border.BorderBrushProperty, "LineBrush");

        // Three columns: auto-width order badge, star-width middle that takes the remaining space,
        // and auto-width status on the right.
        var izgara = new WC.Grid();
        izgara.ColumnDefinitions.Add(new WC.ColumnDefinition { Width = W.GridLength.Auto });
        izgara.ColumnDefinitions.Add(new WC.ColumnDefinition { Width = new W.GridLength(1, W.GridUnitType.Star) });
        izgara.ColumnDefinitions.Add(new WC.ColumnDefinition { Width = W.GridLength.Auto });

        // sıra rozeti
        var daire = new WC.Border { Width = 30, Height = 30, CornerRadius = new W.CornerRadius(15), Margin = new W.Thickness(0, 0, 12, 0), VerticalAlignment = W.VerticalAlignment.Top };
        daire.SetResourceReference(WC.Border.BackgroundProperty, z == null ? "AccentLightBrush" : "OkLightBrush");
        // pl.Sira is the stop's visit order, shown in the round badge.
        var sira = Ui.Yazi(pl.Sira.ToString(Inv), false, 12.5, true, false);
        sira.HorizontalAlignment = W.HorizontalAlignment.Center;
        sira.VerticalAlignment = W.VerticalAlignment.Center;
        daire.Child = sira;
        izgara.Children.Add(daire);

        // orta — ad, ilçe/kanal, hatırlatmalar
        var son = m.Bos("son_siparis_tarihi") ? (int?)null : Tr.GunFarki(m.Metin("son_siparis_tarihi"), bugun);
        // `son` is the day count from GunFarki between the last order date and today, or null if
        // the field is empty. Example: 0 gives "bugün sipariş", 3 gives "3 gün önce sipariş", null
        // gives "henüz sipariş yok".
        var altSatir = new[]
        {
            m.Metin("ilce"),
            SalesRules.Etiket(SalesRules.Kanallar, m.Metin("kanal")),
            son != null ? (son == 0 ? "bugün sipariş" : son + " gün önce sipariş") : "henüz sipariş yok",
        };
        var orta = Ui.Dikey(3,
            Ui.Yazi(m.Metin("unvan"), false, 13, true),
            Ui.Yazi(SdArayuz.Birlestir(altSatir, " · "), true, 11.5));
        var rozetler = new WC.WrapPanel();
        // The balance badge appears only for a positive balance; zero or a credit shows nothing.
        if (m.Ondalik("bakiye") > 0)
            RozetEkle("Bakiye " + Tr.ParaBicim(m["bakiye"]), "gri");
        if (m.Metin("durum") == "bloke") RozetEkle("Bloke", "kirmizi");
        if (SalesRules.UyuyanMu(app, m)) RozetEkle("Uyuyan", "sari");
        // The badge row is added only if at least one badge was created, so cards without badges
        // get no empty row.
        if (rozetler.Children.Count > 0) orta.Children.Add(rozetler);
        WC.Grid.SetColumn(orta, 1);
        izgara.Children.Add(orta);

        // sağ — durum
        var sag = Ui.Dikey(4);
        sag.HorizontalAlignment = W.HorizontalAlignment.Right;
        sag.Margin = new W.Thickness(10, 0, 0, 0);
        // Not visited shows "Bekliyor". If visited, an order taken today wins over the visit
        // result, and otherwise the visit's `sonuc` label is shown.
        if (z == null)
            sag.Children.Add(Ui.Rozet("Bekliyor", "gri", true));
        else
            sag.Children.Add(siparisAlindi
                ? Ui.Rozet("Sipariş alındı", "yesil", true)
                : SdArayuz.SecimRozeti(app, "ziyaret", "sonuc", z["sonuc"]));
        // A suspicious visit (for example one saved without location, which is the case from this
        // desktop tool) gets an extra red badge next to the status.
        if (z != null && z.Tam("supheli") != 0) sag.Children.Add(Ui.Rozet("şüpheli", "kirmizi", true));
        WC.Grid.SetColumn(sag, 2);
        izgara.Children.Add(sag);

        kart.Child = izgara;
        kart.ToolTip = "Müşteri ekranını aç";
        // Marking the event as handled stops the click from bubbling to the containing grid.
        kart.MouseLeftButtonUp += (_, e) => { e.Handled = true; ac(); };
        kart.MouseEnter += (_, _) => kart.SetResourceReference(WC.Border.BorderBrushProperty, "AccentBrush");
        kart.MouseLeave += (_, _) => kart.SetResourceReference(WC.Border.BorderBrushProperty, "LineBrush");
        return kart;

        // This local function is declared after the return but can still be called above, and it
        // adds to the `rozetler` panel of this card.
        void RozetEkle(string metin, string renk)
        {
            var rozet = Ui.Rozet(metin, renk, true);
            rozet.Margin = new W.Thickness(0, 2, 6, 0);
            rozetler.Children.Add(rozet);
        }
    }

    // ---------------------------------------------------------------- müşteri görünümü
    static SayfaIcerigi MusteriEkrani(Uygulama app, SayfaBaglami b, Kayit plasiyer, Kayit m, Yigin ust,
        W.UIElement alt, Action rotayaDon, Action yenile)
    {
        // Risk tiers: a ratio over 100 shows an orange badge and over 120 a red one. Example: 110
        // gives orange "Risk %110", 130 gives red.
        const decimal RiskBasi = 120;
        string bugun = Tr.Bugun();
        long pid = plasiyer.Id;
        var risk = SalesRules.Risk(app, m);
        var yas = SalesRules.Yaslandirma(app, m);
        // Tolerance in days, from the sector setting with 15 as the default. Overdue debt older
        // than this shows red, otherwise yellow.
        long tolerans = app.SektorAyarTam("vade_tolerans_gun", 15);

        // üst bilgi uyarıları
        var uyarilar = new WC.WrapPanel();
        void RozetEkle(string metin, string renk)
        {
            var rozet = Ui.Rozet(metin, renk, true);
            rozet.Margin = new W.Thickness(0, 0, 6, 6);
            uyarilar.Children.Add(rozet);
        }
        if (m.Metin("durum") == "bloke") RozetEkle("Bloke müşteri — sipariş yönetici onayına düşer", "kirmizi");
        // A null ratio means no credit limit, shown as a yellow cash/card badge. A ratio from 0 to
        // 100 adds no badge.
        if (risk.Oran is { } oran && oran > 100) RozetEkle($"Risk %{Tr.SayiKisa(risk.Oran)}", oran > RiskBasi ? "kirmizi" : "turuncu");
        else if (risk.Oran == null) RozetEkle("Risk limiti yok: peşin / kart", "sari");
        // The 0.009 threshold hides leftovers below one kuruş; for example 0.005 overdue adds no
        // badge.
        if (yas.VadesiGecmis > 0.009m) RozetEkle($"Vadesi geçmiş {Tr.ParaBicim(yas.VadesiGecmis)} · {yas.GecikmeGun} gün", yas.GecikmeGun > tolerans ? "kirmizi" : "sari");
        if (m.Tam("karsiliksiz_sayisi_12ay") > 0) RozetEkle(m.Tam("karsiliksiz_sayisi_12ay") + " karşılıksız çek (12 ay)", "kirmizi");
        // A negative Karsilastir result means the licence end date is before today.
        if (!m.Bos("ruhsat_bitis") && SalesRules.Karsilastir(m.Metin("ruhsat_bitis"), bugun) < 0) RozetEkle("Ruhsat / satış belgesi süresi dolmuş", "kirmizi");

        // son siparişler (en yeni 5)
        var sonSiparisler = app.Listele("siparis",
            new Kosul { ["musteri_id"] = m.Id, ["durum !="] = "taslak" }, "tarih_saat DESC", 5);
        // son sipariş satırları — yeni siparişte müşterinin iptal olmayan en son siparişi kopya için kullanılır
        var kopya = new Dictionary<long, (long Koli, long Adet)>();
        // Only the newest non-cancelled order among the last five feeds the copy map, because the
        // loop breaks after it. Free lines are skipped, and a repeated product keeps its last
        // line. If all five are cancelled, the map stays empty.
        foreach (var s in sonSiparisler)
        {
            if (s.Metin("durum") == "iptal") continue;
            foreach (var k in app.Kalemler("siparis", s.Id))
                if (k.Tam("bedava_mi") == 0)
                    kopya[k.Tam("urun_id")] = (k.Tam("koli"), k.Tam("adet"));
            break;
        }
        // A row click indexes into sonSiparisler, whose order matches the rows.
        var tablo = Ui.Tablo(
            [new TabloSutunu("No"), new TabloSutunu("Tarih"), new TabloSutunu("Tutar", true), new TabloSutunu("Durum", false, "*")],
            sonSiparisler.Select(s => new object[]
            {
                s.Metin("siparis_no"), Tr.TarihBicim(s["tarih_saat"]), Tr.ParaBicim(s["genel_toplam"]), SdArayuz.SecimRozeti(app, "siparis", "durum", s["durum"]),
            }).ToList(),
            null,
            i => Gezgin.Ac("siparis", sonSiparisler[i].Id),
            "Sipariş yok.");

        // arama / konum düğmeleri
        var tel = m.Metin("telefon");
        var dugmeler = new List<W.UIElement>();
        if (tel.Length > 0)
        {
            // A tel: link passed to Ileti.Baglanti; the button appears only if the customer has a
            // phone number.
            dugmeler.Add(Ui.Buton("Ara · " + Tr.TelefonBicim(tel), "ikincil", "telefon", () => Ileti.Baglanti("tel:" + tel)));
            var ulus = Tr.TelefonUluslararasi(tel);
            // The WhatsApp button appears only when the international form of the number is at
            // least 11 characters long.
            if (ulus.Length >= 11)
                dugmeler.Add(Ui.Buton("WhatsApp", "basari", "whatsapp", () => Ileti.Baglanti("https://wa.me/" + ulus)));
        }
        // The map link is always added; missing coordinates are passed on as null.
        dugmeler.Add(SdArayuz.HaritaLink(m.OndalikVeyaNull("enlem"), m.OndalikVeyaNull("boylam"), "Yol tarifi"));
        // The customer card button depends on the user's read permission for customers.
        if (app.Kimlik.Izin("musteri", "oku"))
            dugmeler.Add(Ui.Buton("Müşteri kartı", "hayalet", "kullanici", () => Gezgin.Ac("musteri", m.Id)));

        // Empty parts (contact, district, channel) are filtered out so the line has no stray
        // separators.
        var ustIcerik = Ui.Dikey(12,
            Ui.Yazi(string.Join(" · ", new[] { m.Metin("yetkili"), m.Metin("ilce"), SalesRules.Etiket(SalesRules.Kanallar, m.Metin("kanal")) }.Where(x => x.Length > 0)), true, 13),
            SdArayuz.Dugmeler([.. dugmeler]),
            Ui.Izgara(
            [
                Ui.Istatistik("Bakiye", Tr.ParaBicim(m["bakiye"]), "cuzdan", m.Ondalik("bakiye") > 0 ? "turuncu" : "yesil"),
                Ui.Istatistik("Risk doluluğu", risk.Oran == null ? "Limitsiz" : "%" + Tr.SayiKisa(risk.Oran), "kalkan",
                    risk.Oran is > 100 ? "kirmizi" : "mavi", risk.Limit > 0 ? "Limit " + Tr.ParaBicim(risk.Limit) : null),
                Ui.Istatistik("Vadesi geçmiş", Tr.ParaBicim(yas.VadesiGecmis), "saat", yas.VadesiGecmis > 0 ? "kirmizi" : "gri",
                    yas.EnEskiVade != null ? "En eski vade " + Tr.TarihBicim(yas.EnEskiVade) : null),
            ], 3, 12, 200));

        if (uyarilar.Children.Count > 0)
            ustIcerik.Children.Add(uyarilar);
        var sonUst = Ui.Yazi("Son siparişler (" + sonSiparisler.Count + ")", false, 13, true, false);
        // Recent orders start collapsed to keep the tabs in view; the header shows the count.
        var sonExp = new WC.Expander { Header = sonUst, Content = tablo, IsExpanded = false, Margin = new W.Thickness(0, 4, 0, 0) };
        sonExp.SetResourceReference(WC.Control.ForegroundProperty, "TextBrush");
        ustIcerik.Children.Add(sonExp);

        ust.Children.Add(Ui.Kart(ustIcerik));

        // sekmeler
        var sekmeler = Ui.Sekmeler(
            ("Sipariş", () => SahaFormlari.Siparis(app, plasiyer, m, kopya, yenile)),
            ("Tahsilat", () => SahaFormlari.Tahsilat(app, plasiyer, m, yenile)),
            ("Ziyaret", () => SahaFormlari.Ziyaret(app, plasiyer, m, yenile)));
        // Each tab's content comes from a lambda. Each form gets the reload callback, and the
        // order form also gets the copy map.
        ust.Children.Add(Ui.Kart(sekmeler, null, null, null, new W.Thickness(14, 10, 14, 16)));

        // bugünkü kayıtlar
        var bugunkuler = new List<(string Saat, object[] Hucreler, string Varlik, long Id)>();
        // Today's orders, collections and visits are loaded with three queries, each for this
        // customer and this rep, then merged into one table.
        foreach (var k in app.Listele("siparis", new Kosul { ["musteri_id"] = m.Id, ["plasiyer_id"] = pid, ["tarih_saat >="] = bugun + " 00:00:00" }, "tarih_saat ASC"))
            bugunkuler.Add((Saat(k), [Saat(k), "Sipariş", k.Metin("siparis_no"), Tr.ParaBicim(k["genel_toplam"]),
                SdArayuz.SecimRozeti(app, "siparis", "durum", k["durum"])], "siparis", k.Id));
        foreach (var k in app.Listele("tahsilat", new Kosul { ["musteri_id"] = m.Id, ["plasiyer_id"] = pid, ["tarih_saat >="] = bugun + " 00:00:00" }, "tarih_saat ASC"))
            bugunkuler.Add((Saat(k), [Saat(k), "Tahsilat", k.Metin("tahsilat_no"), Tr.ParaBicim(k["tutar"]),
                SdArayuz.SecimRozeti(app, "tahsilat", "tur", k["tur"])], "tahsilat", k.Id));
        foreach (var k in app.Listele("ziyaret", new Kosul { ["musteri_id"] = m.Id, ["plasiyer_id"] = pid, ["tarih_saat >="] = bugun + " 00:00:00" }, "tarih_saat ASC"))
        {
            // A suspicious visit shows its result next to a red "şüpheli" badge.
            W.UIElement sonuc = k.Tam("supheli") != 0
                ? Ui.Yatay(4, SdArayuz.SecimRozeti(app, "ziyaret", "sonuc", k["sonuc"]), Ui.Rozet("şüpheli", "kirmizi", true))
                : SdArayuz.SecimRozeti(app, "ziyaret", "sonuc", k["sonuc"]);
            // For a visit, the amount column shows the distance in metres, or stays blank if
            // mesafe_m is null.
            bugunkuler.Add((Saat(k), [Saat(k), "Ziyaret", k.Metin("ziyaret_no"),
                k["mesafe_m"] != null ? Tr.SayiBicim(k["mesafe_m"], 0) + " m" : string.Empty, sonuc], "ziyaret", k.Id));
        }
        // Sorts by the "HH:mm" text in ordinal order. OrderBy is stable, so records with the same
        // minute keep the order order, collection, visit. The row-click lambda below indexes this
        // sorted list, so it must be reassigned before the rows are built.
        bugunkuler = bugunkuler.OrderBy(x => x.Saat, StringComparer.Ordinal).ToList();
        ust.Children.Add(Ui.Kart(Ui.Tablo(
            [new TabloSutunu("Saat"), new TabloSutunu("İşlem"), new TabloSutunu("No", false, "*"), new TabloSutunu("Tutar", true), new TabloSutunu("Durum", false, "*")],
            bugunkuler.Select(x => x.Hucreler).ToList(),
            null,
            i => Gezgin.Ac(bugunkuler[i].Varlik, bugunkuler[i].Id),
            "Bugün bu müşteride kayıt yok."), "Bugünkü kayıtlar"));

        ust.Children.Add(alt);
        // The header action offers a quick way back to the route.
        return new SayfaIcerigi(ust, m.Metin("unvan"))
        {
            AltBaslik = "Saha ekranı · " + plasiyer.Metin("ad_soyad"),
            Aksiyonlar = { Ui.Buton("Rota", "ikincil", "geri", rotayaDon) },
        };
    }

    /// <summary>
    /// Expects the date and time text of tarih_saat and returns the five characters from position
    /// 11, the hour and minute. Text shorter than 16 characters gives an empty string.
    /// </summary>
    static string Saat(Kayit k)
    {
        var s = k.Metin("tarih_saat");
        return s.Length >= 16 ? s.Substring(11, 5) : string.Empty;
    }

    static void Git(SayfaBaglami b, bool yetkili, long pid, long musteri)
    {
        // All parameters are cleared before the new ones are set. `p` is written only for users
        // who may choose a rep, and customer 0 opens the route view.
        b.Parametreler.Clear();
        if (yetkili) b.Parametreler["p"] = pid.ToString(Inv);
        if (musteri != 0) b.Parametreler["musteri"] = musteri.ToString(Inv);
        b.Yenile();
    }
}
