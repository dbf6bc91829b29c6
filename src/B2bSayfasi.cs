/*
 * Builds the B2B order panel for the desktop program. When the page context names a customer, a
 * card shows that customer's link or raw key with share, open, copy, regenerate and close actions,
 * followed by a preview of the page the customer would see. Below it, a table lists all
 * non-passive customers with salesperson, link state, consent and their last b2b order. Every
 * click goes through SelectCustomer, which rewrites the page parameters and calls Yenile so Ciz
 * redraws the whole panel. Uret and TopluUret save new keys, announce the musteri change through
 * LedgerPage.Duyur, then refresh. Onizleme renders the preview from the catalogue data that
 * SalesRules returns.
 */
using System.Globalization;
using CY.Veri;
using CY.Arayuz;
using static SahaDefter.SdArayuz;

namespace SahaDefter;

/// <summary>B2b Siparis: müşteri paneli — müşteriye özel sipariş sayfasının anahtarı, açık/kapalı durumu ve paylaşım; tüm müşterilerin linkleri, plasiyer ve son sipariş özetiyle. Toplu link üretimi KVKK onayını ister. Masaüstü programı link üretir ve önizler; müşterinin gördüğü sayfayı dış adreste yayınlanan taraf gösterir.</summary>
public static class B2bSayfasi
{
    /// <summary>
    /// Formats the selected customer id written into the page parameter without locale-specific
    /// formatting.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Sayfayı çizer. Dış adres tanımlı değilse üstte uyarı gösterilir.</summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The id comes first from the musteri parameter. If that gives 0 and the page was opened
        // for a musteri entity, the entity id is used. A missing entity id leaves 0, meaning no
        // customer is selected and only the list is drawn.
        long mid = LedgerPage.Tam(b, "musteri");
        if (mid == 0 && b.Varlik == "musteri") mid = b.Id ?? 0;
        // Write permission gates every mutating button below: generate or regenerate, close, and
        // bulk generate.
        bool yaz = app.Kimlik.Izin("musteri", "yaz");
        // Falls back to the definition's name when the setting yields null. It feeds both the
        // invite text and the preview header.
        var firma = app.Ayar("firma_adi", app.Tanim.Ad) ?? app.Tanim.Ad;

        // Clears every parameter before setting musteri, so other page parameters are dropped.
        // Passing 0 leaves none, and the redraw after Yenile returns to the list-only view.
        void SelectCustomer(long musteri)
        {
            b.Parametreler.Clear();
            if (musteri != 0) b.Parametreler["musteri"] = musteri.ToString(Inv);
            b.Yenile();
        }

        // The contact name is inserted after the greeting only when yetkili is not empty. With no
        // contact, the first line is just "Merhaba,".
        string BuildInviteText(Kayit m, string url) =>
            "Merhaba" + (m.Bos("yetkili") ? string.Empty : " " + m.Metin("yetkili")) + ",\n" + firma
            + " sipariş sayfanız hazır. Size özel fiyatlarla günün her saati sipariş verebilirsiniz:\n" + url
            + "\nBu bağlantı yalnız size özeldir, lütfen paylaşmayın.";

        // Probes with a throwaway key: a null URL means no link can be built, which only decides
        // whether the notice is shown. Each customer and row still calls B2bUrl itself.
        bool acik = SalesRules.B2bUrl(app, "x") != null;
        // Filled from one grouped query keyed by customer id, so building the table needs no
        // per-customer order lookup.
        var sonB2bSiparis = new Dictionary<long, Kayit>();

        var ic = Ui.Dikey(16);
        if (!acik) ic.Children.Add(Ui.Uyari(
            "Masaüstü programı müşterilere açık bir sipariş sayfası yayınlamaz. Linklerin çalışması için sipariş portalının yayınlandığı dış adresi «Ayarlar › Program ayarları › B2B linkleri için dış adres» alanına yazın (ör. https://siparis.firmaniz.com). Adres tanımlanana kadar burada yalnız müşteriye özel anahtar üretilir; WhatsApp gönderimi ve «Linki aç» düğmesi görünmez.", "bilgi"));

        // Seçili müşteri: link, paylaşım, kapatma, önizleme. Dış adres yoksa anahtar gösterilir.
        if (mid != 0) {
            // The record may not be found even though an id was passed. In that case the
            // selected-customer card and the preview are both skipped.
            var m = app.Bul("musteri", mid);
            if (m != null) {
                var st = Ui.Dikey(12, Ui.Baslik(m.Metin("unvan"), 3));
                // A link counts as open only when a key exists and b2b_aktif is non-zero. The
                // table rows repeat the same test.
                if (!m.Bos("b2b_token") && m.Tam("b2b_aktif") != 0) {
                    var url = SalesRules.B2bUrl(app, m.Metin("b2b_token"));
                    // Without a URL, the field shows the raw key prefixed with "Anahtar:". The
                    // WhatsApp and open button slots become null, and the copy button copies the
                    // key instead.
                    var alan = Ui.Metin(null, url ?? "Anahtar: " + m.Metin("b2b_token"));
                    alan.SaltOkunur = true;
                    alan.Kutu.FontFamily = new System.Windows.Media.FontFamily("Consolas");
                    st.Children.Add(alan);
                    // Sharing needs both a URL and a non-empty phone. Uri.EscapeDataString keeps
                    // the newlines and Turkish characters of the invite intact inside the wa.me
                    // query string.
                    var tel = m.Metin("telefon");
                    st.Children.Add(Dugmeler(
                        url != null && tel.Length > 0 ? Ui.Buton("WhatsApp ile gönder", "basari", "whatsapp", () => Ileti.Baglanti(
                            "https://wa.me/" + Tr.TelefonUluslararasi(tel) + "?text=" + Uri.EscapeDataString(BuildInviteText(m, url)))) : null,
                        url != null ? Ui.Buton("Linki aç", "ikincil", "dis_baglanti", () => Ileti.Baglanti(url)) : null,
                        Ui.Buton(url != null ? "Linki kopyala" : "Anahtarı kopyala", "hayalet", "kopyala", () =>
                            Ileti.Kopyala(url ?? m.Metin("b2b_token"), "Panoya kopyalandı"))));
                    // An open link on a customer whose durum is not aktif is still shown, with a
                    // warning whose status label comes from app.Goster.
                    if (m.Metin("durum") != "aktif") st.Children.Add(Ui.Uyari("Müşteri «" + app.Goster("musteri", "durum", m["durum"]) + "»: link şu anda sipariş kabul etmez.", "uyari"));
                } else st.Children.Add(Ui.Uyari("Bu müşterinin açık B2B linki yok.", "bilgi"));
                // The consent warning is independent of link state and appears even when the
                // customer has no link.
                if (m.Tam("kvkk_onay") == 0) st.Children.Add(Ui.Uyari("Müşterinin KVKK aydınlatma onayı işaretli değil; link göndermeden önce alın.", "uyari"));
                // When a key already exists, the main button regenerates it through Uret, which
                // replaces the stored key.
                if (yaz) st.Children.Add(Dugmeler(
                    Ui.Buton(m.Bos("b2b_token") ? "Link üret" : "Linki yenile", "ana", "yenile", () => Uret(app, mid, git => SelectCustomer(git))),
                    m.Bos("b2b_token") ? null : Ui.Buton("Linki kapat", "tehlike", "kilit", () => {
                        if (!Ileti.Sor("Link kapatılsın mı? Müşteri artık sipariş veremez.", "B2B linki", "Linki kapat", "Vazgeç")) return;
                        // Closing clears the key as well as the flag, so the next "Link üret"
                        // writes a fresh key rather than reviving the old one. If Dene returns
                        // false, no notice, announcement or refresh follows.
                        if (!Dene(app, () => app.Kaydet("musteri", new Kayit { ["b2b_aktif"] = 0, ["b2b_token"] = null }, mid, null, KaydetSecenek.SessizSecenek))) return;
                        app.Bildir("basari", m.Metin("unvan") + " B2B linki kapatıldı.");
                        // Listeners for musteri changes are notified before this page reselects
                        // the same customer and redraws.
                        LedgerPage.Duyur(new[] { "musteri" });
                        SelectCustomer(mid);
                    })));
                ic.Children.Add(Ui.Kart(st, "Seçili müşteri", Ui.Buton("Tüm müşteriler", "hayalet", "geri", () => SelectCustomer(0))));
                ic.Children.Add(Ui.Kart(Onizleme(app, m, firma), "Müşterinin göreceği sayfa (önizleme)"));
            }
        }

        // Son B2B siparişi: siparis.kaynak='b2b' olanların musteri_id başına son tarih+adet; plasiyer: musteri.plasiyer_id.
        foreach (var r in app.Db.Satirlar("SELECT `musteri_id`, MAX(`tarih_saat`) AS son, COUNT(*) AS n FROM `siparis` WHERE `kaynak` = 'b2b' GROUP BY `musteri_id`"))
            sonB2bSiparis[r.Tam("musteri_id")] = r;
        // Excludes passive customers, sorts by unvan and caps the list at 2000. The table's click
        // index maps straight back into this list, so satirlar must keep the same order.
        var musteriler = app.Listele("musteri", new Kosul { ["durum !="] = "pasif" }, "unvan ASC", 2000);
        var satirlar = musteriler.Select(mm => {
            bool linkAcik = !mm.Bos("b2b_token") && mm.Tam("b2b_aktif") != 0;
            var url = linkAcik ? SalesRules.B2bUrl(app, mm.Metin("b2b_token")) : null;
            // Customers with no b2b order leave son null, which renders as a dash in the
            // last-order column.
            sonB2bSiparis.TryGetValue(mm.Id, out var son);
            var tel = mm.Metin("telefon");
            var paylas = url != null && tel.Length > 0 ? Ui.SimgeButon("whatsapp", "WhatsApp ile gönder", () => Ileti.Baglanti(
                    "https://wa.me/" + Tr.TelefonUluslararasi(tel) + "?text=" + Uri.EscapeDataString(BuildInviteText(mm, url)))) : null;
            // The six cells must line up with the six column definitions below. Blocked customers
            // get a red badge next to their name instead of plain text.
            return new object[] { mm.Metin("durum") == "bloke"
                ? Ui.Yatay(6, Ui.Yazi(mm.Metin("unvan"), false, 12.8), Ui.Rozet("Bloke", "kirmizi"))
                : mm.Metin("unvan"), app.GorunumAdi("plasiyer", mm.Tam("plasiyer_id")),
                linkAcik ? Ui.Rozet("Açık", "yesil") : Ui.Rozet("Yok", "gri"),
                mm.Tam("kvkk_onay") != 0 ? Ui.Rozet("Var", "yesil") : Ui.Rozet("Yok", "sari"),
                son == null ? Ui.Yazi("—", true) : SdArayuz.IkiSatir(Tr.TarihBicim(son["son"]), son.Tam("n") + " sipariş"),
                paylas };
        }).ToList();
        var toplu = yaz ? Ui.Buton("Toplu link üret", "ikincil", "yenile", () => TopluUret(app, b)) : null;
        // The narrow 44-wide unnamed last column holds the per-row WhatsApp icon, which is null
        // when the row has no URL or no phone.
        ic.Children.Add(Ui.Kart(Ui.Tablo(new[] { new TabloSutunu("Müşteri", false, "2*"), new TabloSutunu("Plasiyer", false, "*"),
            new TabloSutunu("Link"), new TabloSutunu("KVKK"), new TabloSutunu("Son B2B sipariş"), new TabloSutunu(string.Empty, false, "44") },
            satirlar, null, i => SelectCustomer(musteriler[i].Id), "Müşteri yok."), "Müşteriler", toplu, "Satıra tıklayınca müşterinin linki ve önizlemesi açılır"));
        ic.Children.Add(SdArayuz.Not("B2B siparişleri müşterinin plasiyerinin cirosuna yazılır ve onay kuyruğuna «B2B sipariş» olarak düşer. Aynı linkten 10 dakikada en fazla 5 sipariş gönderilebilir; en az sipariş tutarı ayarlardan değiştirilir. WhatsApp Business API entegrasyonu yoktur: gönderim wa.me bağlantısıyla, bilgisayarınızdaki ya da telefonunuzdaki WhatsApp üzerinden yapılır."));
        return ic;
    }

    /// <summary>
    /// Saves a new key from SalesRules.B2bToken together with b2b_aktif = 1. The message reads the
    /// record loaded before the save: an empty old key means a first link, otherwise the old link
    /// is reported as no longer working. The callback receives the id so the caller can reselect
    /// the customer.
    /// </summary>
    static void Uret(Uygulama app, long musteriId, Action<long> git)
    {
        var m = app.Bul("musteri", musteriId);
        // A customer that cannot be found is skipped silently, with no message.
        if (m == null) return;
        if (!Dene(app, () => app.Kaydet("musteri", new Kayit { ["b2b_token"] = SalesRules.B2bToken(), ["b2b_aktif"] = 1 }, musteriId, null, KaydetSecenek.SessizSecenek))) return;
        app.Bildir("basari", m.Metin("unvan") + " için yeni B2B linki üretildi" + (m.Bos("b2b_token") ? "." : "; eski link artık çalışmaz."));
        LedgerPage.Duyur(new[] { "musteri" });
        git(musteriId);
    }

    static void TopluUret(Uygulama app, SayfaBaglami b)
    {
        if (!Ileti.Sor("KVKK onayı ve telefonu olan, linki olmayan tüm aktif müşterilere link üretilsin mi?", "Toplu B2B linki", "Link üret", "Vazgeç")) return;
        int say = 0;
        // All saves run inside one app.Db.Islem call, and say is counted inside it. If Dene
        // returns false, the summary entry, notice and refresh are all skipped.
        if (!Dene(app, () => app.Db.Islem(() => {
            // The query selects active customers with kvkk_onay = 1 and a null b2b_token, capped
            // at 2000. The phone condition is checked in the loop because the query carries none.
            var ms = app.Listele("musteri", new Kosul { ["durum"] = "aktif", ["kvkk_onay"] = 1, ["b2b_token"] = null }, "unvan ASC", 2000);
            foreach (Kayit mm in ms)
                if (!mm.Bos("telefon")) {
                    // Unlike the single-customer path, each save sets Denetim = false. One summary
                    // entry with the count is written by KayitEkle after the batch.
                    app.Kaydet("musteri", new Kayit { ["b2b_token"] = SalesRules.B2bToken(), ["b2b_aktif"] = 1 }, mm.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
                    say++;
                }
        }))) return;
        app.KayitEkle("guncelle", "musteri", null, say + " müşteri için toplu B2B linki üretildi");
        app.Bildir("basari", say + " müşteri için link üretildi (KVKK onayı ve telefonu olan, linki olmayan aktif müşteriler).");
        LedgerPage.Duyur(new[] { "musteri" });
        // Refreshes with the existing context, so a selected customer stays selected.
        b.Yenile();
    }

    /// <summary>Müşterinin bağlantıdan gördüğü sayfanın önizlemesi: ürünler, müşteriye özel fiyatlar, kampanya ve stok rozetleri, eşik indirimleri, en az sipariş tutarı ve son siparişler. Önizleme sipariş göndermez.</summary>
    public static System.Windows.UIElement Onizleme(Uygulama app, Kayit m, string firma)
    {
        // Looks up the salesperson only when plasiyer_id is set. Otherwise no contact button is
        // drawn.
        var plasiyer = m.Bos("plasiyer_id") ? null : app.Bul("plasiyer", m.Tam("plasiyer_id"));
        var veri = SalesRules.KatalogVeri(app, m, true);

        // Başlık (firma adı) + temsilciye WhatsApp düğmesi sağ tarafta.
        var baslik = Ui.Dikey(2, Ui.Yazi(firma, false, 15, true),
            Ui.Yazi(m.Metin("unvan") + " için sipariş sayfası", true, 12));
        // Two columns: the title takes the remaining width, and the auto-width column on the right
        // holds the salesperson button.
        var ust = new System.Windows.Controls.Grid();
        ust.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
        ust.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        ust.Children.Add(baslik);
        // The button appears only when the salesperson has a phone, and its wa.me link carries no
        // preset text.
        if (plasiyer != null && !plasiyer.Bos("telefon")) {
            var tel = plasiyer.Metin("telefon");
            var telDugmesi = Ui.Buton("Temsilciniz: " + plasiyer.Metin("ad_soyad"), "basari", "whatsapp",
                () => Ileti.Baglanti("https://wa.me/" + Tr.TelefonUluslararasi(tel)));
            telDugmesi.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            System.Windows.Controls.Grid.SetColumn(telDugmesi, 1);
            ust.Children.Add(telDugmesi);
        }

        var satirlar = veri.Urunler.Select(u => {
            // The net price is shown large. When iskonto is set, the list price birim is also
            // shown beneath it, struck through.
            var fiyat = SalesRules.KatalogFiyat(u, veri.Genel);

            var rozetler = new System.Windows.Controls.WrapPanel();
            // Campaigns of type "b" get a pink badge, and every other type gets purple.
            foreach (var kp in u.Campaigns) {
                var rozet = Ui.Rozet(SalesRules.KampanyaMetni(kp), kp.Type == "b" ? "pembe" : "mor");
                rozet.Margin = new System.Windows.Thickness(0, 0, 6, 0);
                rozetler.Children.Add(rozet);
            }
            // Stock "yok" shows red "Stokta yok", "az" shows yellow "Stok az", and any other value
            // shows green "Stokta".
            rozetler.Children.Add(Ui.Rozet(u.Stok == "yok" ? "Stokta yok" : u.Stok == "az" ? "Stok az" : "Stokta",
                u.Stok == "yok" ? "kirmizi" : u.Stok == "az" ? "sari" : "yesil"));
            // An empty unit falls back to "adet" in the pack description.
            var urunHucresi = Ui.Dikey(2, Ui.Yazi(u.Ad, false, 12.8, true),
                Ui.Yazi(SdArayuz.Birlestir(new[] { u.Kod, u.Marka }, " · ") + " · koli " + u.PackSize + " " + (u.Birim.Length > 0 ? u.Birim : "adet")
                        + " · KDV %" + Tr.SayiKisa(u.VatRate, 4), true, 11.5));

            var fiyatHucresi = Ui.Dikey(1);
            fiyatHucresi.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            var birim = Ui.Yazi(Tr.ParaBicim(fiyat.net), false, 12.8, true);
            birim.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            fiyatHucresi.Children.Add(birim);
            if (fiyat.iskonto) {
                var eski = Ui.Yazi(Tr.ParaBicim(fiyat.birim), true, 11.5);
                eski.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                eski.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                fiyatHucresi.Children.Add(eski);
            }

            // The case price is net unit price times PackSize. For example, a net of 12.50 with a
            // pack of 24 gives 300.
            return new object[] { urunHucresi, rozetler, fiyatHucresi, Tr.ParaBicim(fiyat.net * u.PackSize) };
        }).ToList();

        // The minimum order amount comes from the sector setting, defaulting to 1500 when it is
        // not set.
        var min = app.SektorAyarOndalik("b2b_min_tutar", 1500m);
        // Lists the customer's five newest orders by tarih_saat, leaving out drafts.
        var siparisler = app.Listele("siparis", new Kosul { ["musteri_id"] = m.Id, ["durum !="] = "taslak" }, "tarih_saat DESC", 5)
            .Select(s => new object[] { s.Metin("siparis_no"), Tr.TarihBicim(s["tarih_saat"]),
                Tr.ParaBicim(s["genel_toplam"]), SecimRozeti(app, "siparis", "durum", s["durum"]) }).ToList();

        var ic = Ui.Dikey(14, ust,
            Ui.Tablo(new[] { new TabloSutunu("Ürün", false, "2*"), new TabloSutunu("Kampanya / stok", false, "1.4*"),
                new TabloSutunu("Birim fiyat", true), new TabloSutunu("Koli fiyatı", true) }, satirlar, null, null, "Satışa açık ürün yok."));
        // Adds one bullet line per threshold discount, giving its minimum amount, percentage and
        // name.
        foreach (var ek in veri.Esik)
            ic.Children.Add(Ui.Yazi("• " + Tr.ParaBicim(ek.Min) + " üzeri siparişe %" + Tr.SayiKisa(ek.IskontoYuzde, 2) + " (" + ek.Ad + ")", true, 12, false, true));
        ic.Children.Add(SdArayuz.Not("Fiyatlar size özel liste fiyatlarıdır (KDV hariç birim fiyat). En az sipariş tutarı " + Tr.ParaBicim(min) + " (KDV dahil). Kampanyalar sepet toplamında otomatik uygulanır; kesin tutar onayda belirlenir."));
        ic.Children.Add(Ui.Uyari("Önizleme: bu görünüm müşterinin linkte göreceği sayfadır; buradan sipariş gönderilmez.", "bilgi"));
        // The status badge is rendered with SecimRozeti from the siparis durum choice.
        ic.Children.Add(Ui.Bolum("Son siparişleriniz", Ui.Tablo(new[] { new TabloSutunu("Sipariş"), new TabloSutunu("Tarih"),
            new TabloSutunu("Tutar", true), new TabloSutunu("Durum", false, "*") }, siparisler, null, null, "Henüz siparişiniz yok.")));
        ic.Children.Add(SdArayuz.Not("Bu sayfa yalnız size özel bağlantıyla açılır ve yalnız sizin bilgilerinizi gösterir (KVKK). Bağlantıyı başkalarıyla paylaşmayın."));
        return ic;
    }
}
