// Stand-in for the CY framework: the shell, one plain window over the app: brand and first-run texts, a user choice,
// demo load, navigation (dashboard, pages, reports, entity lists, screen scenarios) and a record view with its detail
// panels, action and documents. It only shows what the headless side (Uygulama, Davranis) returns.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

public static class Kabuk
{
    public static int Ac(Uygulama app)
    {
        var uygulama = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        uygulama.Resources.MergedDictionaries.Add(Tema.Kaynaklar(app.Sektor.Marka.Renk));
        return uygulama.Run(new KabukPenceresi(app));
    }
}

sealed class KabukPenceresi : Window
{
    static readonly string[] SistemAlanlari = ["id", "olusturma", "guncelleme", "olusturan_id"];

    readonly Uygulama app;
    readonly StackPanel gezinti = new() { Margin = new Thickness(10) };
    readonly ContentControl govde = new() { Margin = new Thickness(24, 20, 24, 24) };
    readonly ComboBox kullanici = new() { Width = 220, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock durum = new() { Padding = new Thickness(12, 5, 12, 5), TextWrapping = TextWrapping.Wrap };
    Action? yenile;           // geçerli görünümü yeniden çizer
    string? gosterilenVarlik; // gösterilen liste ya da kaydın varlığı; kayıtları değişince yenilenir
    bool kullaniciDoluyor;

    public KabukPenceresi(Uygulama app)
    {
        this.app = app;
        var marka = app.Sektor.Marka;
        Title = marka.Ad + " · " + marka.Slogan;
        Width = 1320;
        Height = 860;
        SetResourceReference(BackgroundProperty, "CardAltBrush");

        var ust = new DockPanel();
        ust.SetResourceReference(Panel.BackgroundProperty, "AccentBrush");
        var sag = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Center };
        sag.Children.Add(new TextBlock { Text = "Kullanıcı ", Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        sag.Children.Add(kullanici);
        var demo = Ui.Buton("Demo yükle", "ikincil", "indir", DemoYukle, "Örnek firma verisini yükler: " + app.Sektor.DemoFirmaAdi);
        demo.Margin = new Thickness(12, 0, 0, 0);
        sag.Children.Add(demo);
        DockPanel.SetDock(sag, Dock.Right);
        ust.Children.Add(sag);
        ust.Children.Add(new StackPanel
        {
            Margin = new Thickness(18, 10, 18, 10),
            Children =
            {
                new TextBlock { Text = marka.Ad, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = System.Windows.Media.Brushes.White },
                new TextBlock { Text = marka.Slogan, FontSize = 12, Foreground = System.Windows.Media.Brushes.White, Opacity = 0.85 },
            },
        });

        var sol = new Border { Width = 250, BorderThickness = new Thickness(0, 0, 1, 0), Child = new ScrollViewer { Content = gezinti } };
        sol.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        sol.SetResourceReference(Border.BackgroundProperty, "CardBrush");
        var alt = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Child = durum };
        alt.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var kok = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(alt, Dock.Bottom);
        DockPanel.SetDock(sol, Dock.Left);
        kok.Children.Add(ust);
        kok.Children.Add(alt);
        kok.Children.Add(sol);
        kok.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = govde });
        Content = kok;

        // Ekranların gezinme istekleri ve bildirimleri bu pencereye bu işleyicilerle ulaşır.
        Gezgin.KayitAcici = KayitAc;
        Gezgin.SayfaAcici = SayfaAc;
        Gezgin.RaporAcici = RaporAc;
        Gezgin.ListeAcici = Liste;
        Gezgin.Yazici = (v, id, sablon) => Calistir(() => Belge(sablon, app.Bul(v, id) ?? throw new Hata("Kayıt bulunamadı.")));
        Gezgin.Yenileyici = () => yenile?.Invoke();
        Uygulama.Bildirim += Bildir;
        Ileti.Bildirici = Bildir;
        KayitIslemleri.Duyuruldu += (v, _) => { if (v == gosterilenVarlik) yenile?.Invoke(); };
        kullanici.SelectionChanged += (_, _) =>
        {
            if (kullaniciDoluyor || kullanici.SelectedItem is not ComboBoxItem i) return;
            app.KullaniciSec(i.Tag as long?);
            Gezinti();
            Pano();
        };

        Kullanicilar();
        Gezinti();
        Pano();
    }

    // ----- üst çubuk, gezinme, bildirimler

    // "Sistem" (null) ya da sistem_kullanici'dan bir kullanıcı; seçim geçerli kullanıcıda kalır.
    void Kullanicilar()
    {
        kullaniciDoluyor = true;
        kullanici.Items.Clear();
        kullanici.Items.Add(new ComboBoxItem { Content = "Sistem", Tag = null });
        foreach (var k in app.Kullanicilar())
            kullanici.Items.Add(new ComboBoxItem { Content = k.Metin("ad_soyad") + " · " + k.Metin("rol"), Tag = k.Id });
        var secili = kullanici.Items.Cast<ComboBoxItem>().FirstOrDefault(i => i.Tag as long? == app.Kimlik.KullaniciId) ?? (ComboBoxItem)kullanici.Items[0];
        kullanici.SelectedItem = secili;
        app.KullaniciSec(secili.Tag as long?);
        kullaniciDoluyor = false;
    }

    void DemoYukle() => Calistir(() =>
    {
        app.DemoYukle();
        Bildir("basari", "Demo verisi yüklendi: " + app.Sektor.DemoFirmaAdi);
        Kullanicilar();
        Gezinti();
        Pano();
    });

    void Gezinti()
    {
        gezinti.Children.Clear();
        void Grup(string ad)
        {
            var g = Ui.Yazi(ad.ToUpper(Tr.Kultur), true, 11, true);
            g.Margin = new Thickness(6, gezinti.Children.Count == 0 ? 0 : 14, 0, 4);
            gezinti.Children.Add(g);
        }
        void Oge(string ad, Action ac)
        {
            var b = new Button
            {
                Content = ad, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 5, 8, 5),
                Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
            };
            b.Click += (_, _) => ac();
            gezinti.Children.Add(b);
        }
        Grup("Genel");
        Oge("Pano", Pano);
        Grup("Sayfalar");
        foreach (var k in app.Davranis.Sayfalar.Keys) Oge(Ad(k), () => SayfaAc(k, new SayfaBaglami()));
        Grup("Raporlar");
        foreach (var k in app.Davranis.Raporlar.Keys) Oge(Ad(k), () => RaporAc(k));
        Grup("Kayıtlar");
        foreach (var (t, v) in app.Tanim.Varliklar)
            if (v.Ust is null && app.Kimlik.Izin(t, "oku")) Oge(v.Cogul, () => Liste(t, null));
        Grup("Ekran senaryoları");
        try
        {
            foreach (var s in app.Senaryolar().Where(s => s.Hedef.StartsWith("s:", StringComparison.Ordinal)))
                Oge(s.Ad, () => SayfaAc(s.Hedef[2..], SayfaBaglami.Olustur(s.Baglam)));
        }
        catch (Exception e)
        {
            gezinti.Children.Add(Ui.Yazi(e.Message, true, 11.5));
        }
    }

    static string Ad(string anahtar) => Tr.TrBasBuyuk(anahtar.Replace('-', ' '));

    void Bildir(string tur, string mesaj)
    {
        var renk = tur switch { "hata" => "kirmizi", "uyari" => "sari", "basari" => "yesil", _ => "mavi" };
        durum.Text = mesaj;
        durum.Background = Tema.Acik(renk);
        durum.Foreground = Tema.Koyu(renk);
    }

    void Calistir(Action islem)
    {
        try
        {
            islem();
        }
        catch (Exception e)
        {
            Bildir("hata", e.Message);
        }
    }

    // ----- görünümler: her biri `yenile` içinde tutulan bir işlevle çizilir; Yenile() ve kayıt bildirimleri onu yeniden çizer.

    void Gorunum(Func<object?> ciz, string baslik, string? varlik)
    {
        void Ciz()
        {
            try
            {
                Goster(baslik, ciz());
            }
            catch (Exception e)
            {
                Goster(baslik, Ui.Uyari(e.Message, "hata"));
            }
        }
        (yenile, gosterilenVarlik) = (Ciz, varlik);
        Ciz();
    }

    // Sayfa ya da rapor bir SayfaIcerigi (başlık, alt başlık, araç çubuğu eylemleri, içerik) ya da yalın bir öğe döndürür.
    void Goster(string baslik, object? sonuc)
    {
        var araclar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        UIElement icerik;
        string? altBaslik = null;
        switch (sonuc)
        {
            case SayfaIcerigi s:
                baslik = s.Baslik ?? baslik;
                altBaslik = s.AltBaslik;
                foreach (var a in s.Aksiyonlar)
                {
                    if (a is FrameworkElement f) f.Margin = new Thickness(8, 0, 0, 0);
                    araclar.Children.Add(a);
                }
                icerik = s.Icerik;
                break;
            case UIElement e:
                icerik = e;
                break;
            default:
                icerik = Ui.Uyari("Gösterilecek içerik yok.", "bilgi");
                break;
        }
        var basliklar = new StackPanel { Children = { Ui.Baslik(baslik, 1) } };
        if (altBaslik is not null) basliklar.Children.Add(Ui.Yazi(altBaslik, true, 13));
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        DockPanel.SetDock(araclar, Dock.Right);
        ust.Children.Add(araclar);
        ust.Children.Add(basliklar);
        govde.Content = new StackPanel { Children = { ust, icerik } };
    }

    void SayfaAc(string anahtar, SayfaBaglami b)
    {
        if (anahtar == "__aktar") Aktar(b.Al("modul") ?? string.Empty);
        else if (app.Davranis.Sayfalar.TryGetValue(anahtar, out var ciz)) SayfaCiz(Ad(anahtar), ciz, b);
        else Bildir("hata", "Tanımsız sayfa: " + anahtar);
    }

    void RaporAc(string anahtar)
    {
        if (!app.Davranis.Raporlar.TryGetValue(anahtar, out var ciz)) { Bildir("hata", "Tanımsız rapor: " + anahtar); return; }
        SayfaCiz(Ad(anahtar), ciz, new SayfaBaglami().Parametre("k", anahtar));
    }

    // Sayfa kendi SayfaBaglami'nı korur: parametreleri b.Yenile() ile yeniden çizimden sağ çıkar.
    void SayfaCiz(string baslik, Func<Uygulama, SayfaBaglami, object?> ciz, SayfaBaglami b)
    {
        Gorunum(() => ciz(app, b), baslik, null);
        b.Yenileyici = yenile;
    }

    // Pano: veritabanı boşken ilk açılış metinleri, sonra bir Yigin içinde kartlar (kartın içeriği kartını
    // gizleyebilir: SdArayuz.KartiGizle, üst öğesi Yigin olan atayı arar).
    void Pano() => Gorunum(() =>
    {
        var y = Ui.Dikey(16);
        if (app.Tanim.Varliklar.Keys.All(t => app.Say(t) == 0)) y.Children.Add(Karsilama());
        foreach (var (_, olustur) in app.Davranis.Panolar)
        {
            UIElement icerik;
            try
            {
                icerik = olustur(app) as UIElement ?? Ui.Yazi("—", true);
            }
            catch (Exception e)
            {
                icerik = Ui.Uyari(e.Message, "hata");
            }
            y.Children.Add(Ui.Kart(icerik));
        }
        return y;
    }, "Pano", null);

    UIElement Karsilama()
    {
        var s = app.Sektor;
        var y = Ui.Dikey(10, Ui.Baslik(s.GirisBasligi, 2));
        foreach (var madde in s.Marka.GirisMaddeleri)
        {
            var (ikon, metin) = madde.Split('|', 2) is [var i, var m] ? (i, m) : ("onay", madde);
            var t = Ui.Yazi(metin);
            t.VerticalAlignment = VerticalAlignment.Center;
            y.Children.Add(Ui.Yatay(10, Ui.SimgeKarosu(ikon, "mavi", 28), t));
        }
        var demo = Ui.Buton("Demo verisini yükle (" + s.DemoFirmaAdi + ")", "ana", "indir", DemoYukle);
        demo.HorizontalAlignment = HorizontalAlignment.Left;
        y.Children.Add(demo);
        return Ui.Kart(y, "Hoş geldiniz", null, s.FirmaEtiketi + ": " + s.FirmaOrnegi);
    }

    // ----- varlık listesi: EkranListesi satırları, "_renk" renkleri ve Sanal sütunlarıyla

    void Liste(string t, SayfaBaglami? suzgec) => Gorunum(() =>
    {
        var v = app.Varlik(t);
        var satirlar = app.EkranListesi(t);
        if (suzgec is not null) satirlar = satirlar.Where(k => suzgec.Parametreler.All(p => k.Metin(p.Key) == p.Value)).ToList();
        var alanlar = v.Alanlar.Values.Where(a => a.Tur is not ("uzun_metin" or "resim" or "dosya" or "coklu_secim")).Take(7).ToList();
        var sanallar = satirlar.SelectMany(k => k.Keys).Distinct()
            .Where(a => !v.Alanlar.ContainsKey(a) && !a.StartsWith('_') && !SistemAlanlari.Contains(a)).ToList();
        List<TabloSutunu> sutunlar = [new(string.Empty, false, "14"), .. alanlar.Select(a => new TabloSutunu(a.Etiket, a.Tur is "tam" or "ondalik" or "para")),
            .. sanallar.Select(a => new TabloSutunu(Ad(a.Replace('_', ' ')), true))];
        var hucreler = satirlar.Select(k => (IEnumerable<object?>)
        [
            k.MetinVeyaNull("_renk") is { } renk ? new Border { Width = 5, Height = 18, CornerRadius = new CornerRadius(2), Background = Tema.Koyu(renk), ToolTip = renk } : null,
            .. alanlar.Select(a => Deger(t, a, k)),
            .. sanallar.Select(a => k[a] is decimal or double ? Tr.SayiKisa(k[a]) : Cevir.Metin(k[a])),
        ]).ToList();
        var tablo = Ui.Tablo(sutunlar, hucreler, null, i => KayitAc(t, satirlar[i].Id), "Kayıt yok.");
        var sayfa = new SayfaIcerigi(Ui.Kart(tablo), v.Cogul)
        {
            AltBaslik = satirlar.Count + " kayıt" + (suzgec is null ? string.Empty
                : " · süzgeç: " + string.Join(", ", suzgec.Parametreler.Select(p => app.Goster(t, p.Key, p.Value) is var g && g.Length > 0 ? (v.Alan(p.Key)?.Etiket ?? p.Key) + " = " + g : p.Key))),
        };
        if (app.Kimlik.Izin(t, "yaz")) sayfa.Aksiyonlar.Add(Ui.Buton("Yeni", "ana", "ekle", () => YeniKayit(t)));
        return sayfa;
    }, app.Tanim.Varliklar.GetValueOrDefault(t)?.Cogul ?? t, t);

    // ----- yeni kayıt: alanlar tablonun varsayılanlarıyla (şema ve Varsayilan) başlar, Kaydet ile kaydedilir

    void YeniKayit(string t) => Gorunum(() =>
    {
        var v = app.Varlik(t);
        var k = app.YeniKayit(t);
        var alanlar = v.Alanlar.Values.Where(a => a.Hesap is null && a.NumaraOnek is null).Select(a => (a.Ad, Alan: a.Secenekler.Count > 0
            ? (UIElement)Ui.Secim(a.Etiket, a.Secenekler, k.MetinVeyaNull(a.Ad), "—") : Ui.Metin(a.Etiket, k.MetinVeyaNull(a.Ad)))).ToList();
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () => Calistir(() =>
        {
            var yeni = new Kayit();
            foreach (var (ad, alan) in alanlar)
                yeni[ad] = alan is SecimAlani s ? s.SeciliDeger : ((MetinAlani)alan).Deger.Trim() is { Length: > 0 } d ? d : null;
            KayitAc(t, app.Kaydet(t, yeni));
        }));
        return new SayfaIcerigi(Ui.Kart(Ui.Form([.. alanlar.Select(x => (x.Alan, AlanGenisligi.Yarim))])), "Yeni " + v.Ad.TrKucuk()) { Aksiyonlar = { kaydet } };
    }, "Yeni kayıt", t);

    // Alanın gösterimi: seçim değerleri renkli rozet, ilişkiler ilgili kayda bağlantı olarak.
    object? Deger(string t, Tanim.AlanTanimi a, Kayit k) => a.Tur switch
    {
        "secim" when !k.Bos(a.Ad) => Ui.Rozet(app.Goster(t, a.Ad, k[a.Ad]), a.Renkler?.GetValueOrDefault(k.Metin(a.Ad)) ?? "gri"),
        "iliski" when k.Tam(a.Ad) != 0 && a.Hedef is { } h => Ui.Baglanti(app.Goster(t, a.Ad, k[a.Ad]), () => KayitAc(h, k.Tam(a.Ad))),
        _ => app.Goster(t, a.Ad, k[a.Ad]),
    };

    // ----- kayıt görünümü: alanlar, kalemler, tablonun ayrıntı panelleri, 0. eylem ve belgeler

    void KayitAc(string t, long id) => Gorunum(() =>
    {
        var v = app.Varlik(t);
        var k = app.Bul(t, id) ?? throw new Hata(v.Ad + " bulunamadı (" + id + ").");
        var y = Ui.Dikey(16, Ui.Kart(Ui.TanimListesi(v.Alanlar.Values.Select(a => new KeyValuePair<string, object?>(a.Etiket, Deger(t, a, k))), 2)));
        if (app.Tanim.Varliklar.TryGetValue(t + "_kalem", out var kv))
        {
            var ka = kv.Alanlar.Values.Take(8).ToList();
            y.Children.Add(Ui.Kart(Ui.Tablo(ka.Select(a => new TabloSutunu(a.Etiket, a.Tur is "tam" or "ondalik" or "para")),
                app.Kalemler(t, id).Select(s => ka.Select(a => app.Goster(kv.Kod, a.Ad, s[a.Ad]))), bos: "Satır yok."), kv.Cogul));
        }
        foreach (var (tablo, olustur) in app.Davranis.Detaylar)
            if (tablo == t) y.Children.Add(Ui.Kart(olustur(k, app) as UIElement ?? Ui.Yazi("—", true)));
        var sayfa = new SayfaIcerigi(y, app.GorunumAdi(t, id)) { AltBaslik = v.Ad };
        if (app.IslemAcik(t, 0, k))
        {
            var islem = v.Islemler[0];
            sayfa.Aksiyonlar.Add(Ui.Buton(islem.Ad, "ana", "ileri", () => SayfaAc(islem.Sayfa, SayfaBaglami.Olustur(new { varlik = t, id }))));
        }
        foreach (var (ad, baslik) in app.Belgeler(t, k))
            sayfa.Aksiyonlar.Add(Ui.Buton(baslik, "ikincil", "yazdir", () => Calistir(() => Belge(ad, k))));
        return sayfa;
    }, app.Tanim.Varliklar.GetValueOrDefault(t)?.Ad ?? t, t);

    // Belge HTML olarak geçici klasöre yazılır ve sistemce açılır (tarayıcı: yazdır / PDF olarak kaydet).
    void Belge(string belge, Kayit k)
    {
        var yol = Path.Combine(Path.GetTempPath(), app.Sektor.Marka.AsciiAd + "-" + belge + "-" + k.Id + ".html");
        File.WriteAllText(yol, app.BelgeYap(belge, k));
        Ileti.KabuklaAc(yol);
    }

    // ----- "__aktar": başlıkları modülün alan adları (ya da etiketleri) olan bir CSV dosyasından yeni kartların aktarımı

    void Aktar(string modul)
    {
        if (!app.Tanim.Varliklar.TryGetValue(modul, out var v)) { Bildir("hata", "Tanımsız modül: " + modul); return; }
        var sonuc = Ui.Dikey(8);
        var sec = Ui.Buton("CSV dosyası seç", "ana", "yukle", () => Calistir(() =>
        {
            if (Ileti.DosyaSec("CSV dosyası (*.csv)|*.csv|Tüm dosyalar (*.*)|*.*") is not { } yol) return;
            var satirlar = File.ReadAllLines(yol).Where(s => s.Trim().Length > 0).ToList();
            if (satirlar.Count < 2) { Bildir("uyari", "Dosyada başlık ve en az bir satır olmalı."); return; }
            var ayrac = satirlar[0].Contains(';') ? ';' : ',';
            var alanlar = satirlar[0].Split(ayrac).Select(b => b.Trim().Trim('"'))
                .Select(b => v.Alanlar.Values.FirstOrDefault(a => a.Ad == b || string.Equals(a.Etiket, b, StringComparison.OrdinalIgnoreCase))?.Ad).ToList();
            int eklenen = 0, atlanan = 0;
            var hatalar = new List<string>();
            for (var i = 1; i < satirlar.Count; i++)
            {
                var k = new Kayit();
                var h = satirlar[i].Split(ayrac);
                for (var j = 0; j < h.Length && j < alanlar.Count; j++)
                    if (alanlar[j] is { } a) k[a] = h[j].Trim().Trim('"');
                if (v.Alanlar.ContainsKey("kod") && !k.Bos("kod") && app.Say(modul, new Kosul { ["kod"] = k.Metin("kod") }) > 0) { atlanan++; continue; }
                try
                {
                    app.Kaydet(modul, k);
                    eklenen++;
                }
                catch (Hata e)
                {
                    hatalar.Add(i + 1 + ". satır: " + e.Message);
                }
            }
            sonuc.Children.Clear();
            sonuc.Children.Add(Ui.Uyari(eklenen + " kart eklendi, " + atlanan + " var olan kod atlandı, " + hatalar.Count + " satır hatalı.", hatalar.Count > 0 ? "uyari" : "basari"));
            foreach (var h in hatalar.Take(50)) sonuc.Children.Add(Ui.Yazi(h, true, 12));
            KayitIslemleri.Duyur(modul);
        }));
        sec.HorizontalAlignment = HorizontalAlignment.Left;
        var bilgi = Ui.Yazi("Başlık satırı alan adlarını ya da etiketlerini taşır (" + string.Join(", ", v.Alanlar.Values.Take(6).Select(a => a.Ad)) + ", …); ; ya da , ayraçlı. Kodu kayıtlı kartlar atlanır.", true);
        bilgi.TextWrapping = TextWrapping.Wrap;
        Gorunum(() => Ui.Kart(Ui.Dikey(12, bilgi, sec, sonuc)), v.Cogul + " içe aktar", null);
    }
}
