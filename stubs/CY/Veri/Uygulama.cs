// Stand-in for the CY framework: the application (one SQLite database, the sector's definition and behaviour).
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CY.Arayuz;
using CY.Belge;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// Kimlik answers permission checks from the role lists in the definition, and an empty role acts
/// as the system, passing every check. Uygulama wraps one SQLite connection. On construction it
/// reads the definition, creates the settings and log tables, creates each entity table and adds
/// any missing columns, and only then lets the sector register its behaviour hooks. Kaydet runs
/// inside a savepoint in a fixed order: it merges the input over the stored row, fills defaults for
/// new rows, calls the before hook, validates required fields, numbers new rows, writes the row,
/// syncs line items, recomputes formula fields, logs the change and calls the after hook. Settings,
/// users, files and documents all go through the same Db and the ayar table.
/// </summary>
public class Kimlik
{
    readonly Tanim tanim;
    internal Kimlik(Tanim tanim) => this.tanim = tanim;

    public long? KullaniciId { get; internal set; }
    public string? Rol { get; internal set; }
    bool Sistem => string.IsNullOrEmpty(Rol);

    /// <summary>islem: "oku" ya da "yaz"; rolün tanımdaki listelerinden.</summary>
    public bool Izin(string varlik, string islem)
    {
        if (Sistem) return true;
        if (!tanim.Roller.TryGetValue(Rol!, out var r)) return false;
        bool Var(List<string> l) => l.Contains("*") || l.Contains(varlik);
        return Var(r.Yaz) || islem == "oku" && Var(r.Oku);
    }

    public bool RolIzinli(IEnumerable<string> roller) => Sistem || Rol == "yonetici" || roller.Contains(Rol);
}

public class Uygulama
{
    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public Tanim Tanim { get; }
    public ArayuzSektoru Sektor { get; }
    public Davranis Davranis { get; } = new();
    public string DosyaKlasoru { get; }
    public static event Action<string, string>? Bildirim;

    public Uygulama(ArayuzSektoru sektor, SqliteConnection baglanti, string dosyaKlasoru)
    {
        Sektor = sektor;
        Tanim = new Tanim(sektor.TanimJson);
        Kimlik = new Kimlik(Tanim);
        Db = new Db(baglanti);
        DosyaKlasoru = dosyaKlasoru;
        TablolariKur();
        sektor.Davranislar(Davranis);
    }

    /// <summary>Veritabanı dosyasını açar (":memory:" de olur); dosyalar yanındaki klasöre yazılır.</summary>
    public static Uygulama Olustur(ArayuzSektoru sektor, string yol)
    {
        var baglanti = new SqliteConnection("Data Source=" + yol);
        baglanti.Open();
        var klasor = yol == ":memory:" ? Path.Combine(Path.GetTempPath(), "cy-" + Guid.NewGuid().ToString("N"))
            : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(yol))!, "dosyalar");
        return new Uygulama(sektor, baglanti, klasor);
    }

    void TablolariKur()
    {
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `islem_gunlugu` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `zaman` TEXT, "
            + "`kullanici_id` INTEGER, `islem` TEXT, `varlik` TEXT, `kayit_id` INTEGER, `aciklama` TEXT)");
        foreach (var (tablo, v) in Tanim.Varliklar)
        {
            var kolonlar = new List<(string, string)> { ("olusturma", "TEXT"), ("guncelleme", "TEXT"), ("olusturan_id", "INTEGER") };
            if (v.Ust is not null) kolonlar.Add((v.Ust + "_id", "INTEGER"));
            kolonlar.AddRange(v.Alanlar.Values.Select(a => (a.Ad, a.SqlTuru)));
            Db.Sorgu("CREATE TABLE IF NOT EXISTS " + Db.Q(tablo) + " (`id` INTEGER PRIMARY KEY AUTOINCREMENT)");
            var mevcut = Db.Kolonlar(tablo);
            foreach (var (ad, tur) in kolonlar.Where(k => !mevcut.Contains(k.Item1)))
            {
                Db.Sorgu("ALTER TABLE " + Db.Q(tablo) + " ADD COLUMN " + Db.Q(ad) + " " + tur);
                mevcut.Add(ad);
            }
        }
    }

    public Tanim.VarlikTanimi Varlik(string tablo)
        => Tanim.Varliklar.TryGetValue(tablo, out var v) ? v : throw new Hata("Tanımsız varlık: " + tablo);

    static string KalemTablosu(string tablo) => tablo + "_kalem";

    // ---- Okuma ----
    public Kayit? Bul(string tablo, long id) => Db.Satir("SELECT * FROM " + Db.Q(tablo) + " WHERE `id` = ?", id);

    public List<Kayit> Listele(string tablo, Kosul? kosul = null, string? orderBy = null, int limit = 0, int offset = 0)
    {
        var p = new List<object?>();
        var sql = "SELECT * FROM " + Db.Q(tablo) + Where(kosul, p)
            + (string.IsNullOrWhiteSpace(orderBy) ? "" : " ORDER BY " + orderBy)
            + (limit > 0 ? " LIMIT " + limit + " OFFSET " + offset : "");
        return Db.Satirlar(sql, [.. p]);
    }

    static string Where(Kosul? kosul, List<object?> p) => kosul?.Sql(p) is { Length: > 0 } w ? " WHERE " + w : "";

    public int Say(string tablo, Kosul? kosul = null)
    {
        var p = new List<object?>();
        return (int)Db.DegerTam("SELECT COUNT(*) FROM " + Db.Q(tablo) + Where(kosul, p), [.. p]);
    }

    public decimal Topla(string tablo, string alan, Kosul? kosul = null)
    {
        var p = new List<object?>();
        return Db.DegerOndalik("SELECT COALESCE(SUM(" + Db.Q(alan) + "), 0) FROM " + Db.Q(tablo) + Where(kosul, p), [.. p]);
    }

    public List<Kayit> Kalemler(string tablo, long id)
        => Db.Satirlar("SELECT * FROM " + Db.Q(KalemTablosu(tablo)) + " WHERE " + Db.Q(tablo + "_id") + " = ? ORDER BY `id`", id);

    // ---- Yazma ----
    /// <summary>Ekler (id yoksa) ya da birleştirip günceller; kurallar, numaralar, hesaplanan alanlar ve kalemlerle.</summary>
    public long Kaydet(string tablo, Kayit kayit, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        var v = Varlik(tablo);
        secenek ??= new KaydetSecenek();
        return Db.KayitNoktasi(() =>
        {
            var eski = id is > 0 ? Bul(tablo, id.Value) ?? throw new Hata(v.Ad + " bulunamadı (#" + id + ").") : null;
            var k = (eski?.Kopya() ?? new Kayit()).Birlestir(kayit);
            if (eski is null)
                foreach (var a in v.Alanlar.Values.Where(a => a.Varsayilan is not null && k[a.Ad] is null))
                    k[a.Ad] = VarsayilanDeger(a.Varsayilan!);
            var liste = kalemler is null ? null : kalemler as List<Kayit> ?? kalemler.ToList();
            if (Davranis.kaydetOnce.TryGetValue(tablo, out var once)) k = once(k, eski, this, liste);
            if (secenek.Denetim) Denetle(v, k);
            var simdi = Tr.Simdi();
            if (eski is null)
            {
                Numarala(tablo, v, k);
                if (k.Bos("olusturma")) k["olusturma"] = simdi;
                k["olusturan_id"] ??= Kimlik.KullaniciId;
            }
            k["guncelleme"] = simdi;
            var kayitId = eski?.Id ?? Db.Ekle(tablo, k);
            if (eski is not null) Db.Guncelle(tablo, k, kayitId);
            if (liste is not null) KalemleriYaz(tablo, kayitId, liste);
            Hesapla(tablo, kayitId);
            var kayitli = k.Birlestir(Bul(tablo, kayitId));
            if (!secenek.Sessiz) KayitEkle(eski is null ? "ekle" : "guncelle", tablo, kayitId, GorunumAdi(tablo, kayitId));
            if (Davranis.kaydetSonra.TryGetValue(tablo, out var sonra)) sonra(kayitli, eski, this, liste);
            return kayitId;
        });
    }

    object? VarsayilanDeger(JsonNode d) => d.ToString() switch
    {
        "@bugun" => Tr.Bugun(),
        "@simdi" => Tr.Simdi(),
        "@kullanici" => Kimlik.KullaniciId,
        var m when d.GetValueKind() == System.Text.Json.JsonValueKind.String => m,
        var m when d.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => m == "true" ? 1L : 0L,
        var m => Cevir.Ondalik(m) is var x && x == decimal.Truncate(x) ? (object)(long)x : x,
    };

    static void Denetle(Tanim.VarlikTanimi v, Kayit k)
    {
        var hatalar = v.Alanlar.Values.Where(a => a.Zorunlu && k.Bos(a.Ad))
            .ToDictionary(a => a.Ad, a => a.Etiket + " zorunludur.");
        if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
    }

    void Numarala(string tablo, Tanim.VarlikTanimi v, Kayit k)
    {
        foreach (var a in v.Alanlar.Values.Where(a => a.NumaraOnek is not null && k.Bos(a.Ad)))
        {
            var anahtar = "no_" + tablo + "_" + a.Ad;
            var sira = AyarTam(anahtar, 0);
            string no;
            do no = a.NumaraOnek + (++sira).ToString(new string('0', a.NumaraBasamak));
            while (Db.DegerTam("SELECT COUNT(*) FROM " + Db.Q(tablo) + " WHERE " + Db.Q(a.Ad) + " = ?", no) > 0);
            AyarYaz(anahtar, sira);
            k[a.Ad] = no;
        }
    }

    /// <summary>id'li satır güncellenir, id'siz eklenir, listede olmayanlar silinir.</summary>
    void KalemleriYaz(string tablo, long id, List<Kayit> liste)
    {
        string kt = KalemTablosu(tablo), fk = tablo + "_id", simdi = Tr.Simdi();
        var mevcut = Db.KolonTam("SELECT `id` FROM " + Db.Q(kt) + " WHERE " + Db.Q(fk) + " = ?", id).ToHashSet();
        var kalan = new HashSet<long>();
        foreach (var r in liste)
        {
            r[fk] = id;
            r["guncelleme"] = simdi;
            if (mevcut.Contains(r.Id)) Db.Guncelle(kt, r, r.Id);
            else
            {
                r.Remove("id");
                r["olusturma"] ??= simdi;
                r["olusturan_id"] ??= Kimlik.KullaniciId;
                r["id"] = Db.Ekle(kt, r);
            }
            kalan.Add(r.Id);
        }
        foreach (var silinen in mevcut.Except(kalan)) Db.SilId(kt, silinen);
    }

    /// <summary>Tanımdaki "hesap" alanları: önce kalemler, sonra başlık, alan sırasıyla.</summary>
    void Hesapla(string tablo, long id)
    {
        if (Tanim.Varliklar.TryGetValue(KalemTablosu(tablo), out var kv))
            foreach (var a in kv.Alanlar.Values.Where(a => a.Hesap is not null))
                Db.Sorgu("UPDATE " + Db.Q(kv.Kod) + " SET " + Db.Q(a.Ad) + " = (" + a.Hesap + ") WHERE " + Db.Q(tablo + "_id") + " = ?", id);
        foreach (var a in Varlik(tablo).Alanlar.Values.Where(a => a.Hesap is not null))
            Db.Sorgu("UPDATE " + Db.Q(tablo) + " SET " + Db.Q(a.Ad) + " = (" + a.Hesap + ") WHERE `id` = ?", id);
    }

    public void Sil(string tablo, long id)
    {
        var v = Varlik(tablo);
        Db.Islem(() =>
        {
            var k = Bul(tablo, id) ?? throw new Hata(v.Ad + " bulunamadı (#" + id + ").");
            if (Davranis.silOnce.TryGetValue(tablo, out var once)) once(k, this);
            if (Tanim.Varliklar.ContainsKey(KalemTablosu(tablo)))
                Db.Sorgu("DELETE FROM " + Db.Q(KalemTablosu(tablo)) + " WHERE " + Db.Q(tablo + "_id") + " = ?", id);
            Db.SilId(tablo, id);
            if (Davranis.silSonra.TryGetValue(tablo, out var sonra)) sonra(k, this);
            KayitEkle("sil", tablo, id, v.Ad + " #" + id);
        });
    }

    // ---- Gösterim ----
    public string GorunumAdi(string tablo, long id)
    {
        var v = Varlik(tablo);
        var k = Bul(tablo, id);
        return k is null ? string.Empty : v.Gorunum is { } g && !k.Bos(g) ? k.Metin(g) : v.Ad + " #" + id;
    }

    /// <summary>Seçenek değerinin etiketi (çoklu seçimde virgülle, ilişkide kaydın adı).</summary>
    public string Goster(string tablo, string alan, object? deger)
    {
        var m = Cevir.Metin(deger);
        if (!Tanim.Varliklar.TryGetValue(tablo, out var v) || v.Alan(alan) is not { } a) return m;
        return a.Tur switch
        {
            "coklu_secim" => string.Join(", ", m.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => a.Secenekler.GetValueOrDefault(x, x))),
            "iliski" when a.Hedef is not null && Cevir.Tam(deger) > 0 => GorunumAdi(a.Hedef, Cevir.Tam(deger)),
            "evet_hayir" => Cevir.Bool(deger) ? "Evet" : "Hayır",
            _ => a.Secenekler.GetValueOrDefault(m, m),
        };
    }

    // ---- Ayarlar ----
    public string? Ayar(string anahtar, string? varsayilan) => Db.DegerMetin("SELECT `deger` FROM `ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;
    public long AyarTam(string anahtar, long varsayilan) => Ayar(anahtar, null) is { } d && Cevir.SayisalMi(d) ? Cevir.Tam(d) : varsayilan;

    public void AyarYaz(string anahtar, object? deger)
    {
        if (deger is null) Db.Sorgu("DELETE FROM `ayar` WHERE `anahtar` = ?", anahtar);
        else Db.Sorgu("INSERT OR REPLACE INTO `ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, Cevir.Metin(deger));
    }

    string? SektorAyar(string anahtar) => Ayar("sektor_" + anahtar, null) ?? Tanim.Ayarlar.GetValueOrDefault(anahtar);
    public string SektorAyarMetin(string anahtar, string varsayilan) => SektorAyar(anahtar) ?? varsayilan;
    public long SektorAyarTam(string anahtar, long varsayilan) => SektorAyar(anahtar) is { } d && Cevir.SayisalMi(d) ? Cevir.Tam(d) : varsayilan;
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => SektorAyar(anahtar) is { } d && Cevir.SayisalMi(d) ? Cevir.Ondalik(d) : varsayilan;
    public bool SektorAyarBool(string anahtar, bool varsayilan) => SektorAyar(anahtar) is { Length: > 0 } d ? Cevir.Bool(d) : varsayilan;

    // ---- Kullanıcılar, dosyalar, bildirim ----
    public void Bildir(string tur, string mesaj) => Bildirim?.Invoke(tur, mesaj);

    public void KayitEkle(string islem, string varlik, long? id, string aciklama)
        => Db.Sorgu("INSERT INTO `islem_gunlugu` (`zaman`, `kullanici_id`, `islem`, `varlik`, `kayit_id`, `aciklama`) VALUES (?, ?, ?, ?, ?, ?)",
            Tr.Simdi(), Kimlik.KullaniciId, islem, varlik, id, aciklama);

    public string KullaniciAdi(long? kullaniciId)
        => kullaniciId is > 0 ? Db.DegerMetin("SELECT `ad_soyad` FROM `sistem_kullanici` WHERE `id` = ?", kullaniciId) ?? "" : "";

    public long KullaniciOlustur(string adSoyad, string eposta, string parola, string rol)
    {
        var id = Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `eposta` = ?", eposta);
        return id != 0 ? id : Db.Ekle("sistem_kullanici", new Kayit
        {
            ["ad_soyad"] = adSoyad, ["eposta"] = eposta, ["rol"] = rol, ["aktif"] = 1, ["olusturma"] = Tr.Simdi(),
            ["parola_ozeti"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(parola))),
        });
    }

    public List<Kayit> Kullanicilar() => Listele("sistem_kullanici", null, "`ad_soyad` ASC");

    /// <summary>Giriş yeniden kurulmadı: seçilen kullanıcı olarak çalışılır; null sistemdir.</summary>
    public void KullaniciSec(long? id)
    {
        var k = id is > 0 ? Bul("sistem_kullanici", id.Value) : null;
        Kimlik.KullaniciId = k?.Id;
        Kimlik.Rol = k?.MetinVeyaNull("rol");
    }

    public string DosyaYolu(string yol) => Path.Combine(DosyaKlasoru, yol);

    public string? DosyaKaydet(string kaynakYol, string klasor, bool uzerineYaz = false, string? ad = null)
    {
        if (!File.Exists(kaynakYol)) return null;
        var goreli = klasor + "/" + (ad ?? Guid.NewGuid().ToString("N")[..12] + Path.GetExtension(kaynakYol));
        if (!uzerineYaz && File.Exists(DosyaYolu(goreli))) goreli = klasor + "/" + Guid.NewGuid().ToString("N")[..6] + "_" + ad;
        Directory.CreateDirectory(Path.Combine(DosyaKlasoru, klasor));
        File.Copy(kaynakYol, DosyaYolu(goreli), true);
        return goreli;
    }

    /// <summary>Öz testlerin doğrulaması: tutmazsa test bu iletiyle kalır.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new Exception(mesaj);
    }

    // ---- Kabuğun gösterdikleri: kayıtların üzerindeki davranışlar ----
    /// <summary>Liste ekranının satırları: rolün liste koşulu içinde, sanal alanları ve "_renk" rengiyle.</summary>
    public List<Kayit> EkranListesi(string tablo)
    {
        var kosul = Davranis.listeKosullari.TryGetValue(tablo, out var f) ? f(this) : null;
        var satirlar = Listele(tablo, kosul, "`id` DESC");
        foreach (var s in satirlar)
        {
            foreach (var (alan, hesap) in Davranis.sanallar.GetValueOrDefault(tablo) ?? []) s[alan] = hesap(s, this);
            if (Davranis.satirRenkleri.TryGetValue(tablo, out var renk)) s["_renk"] = renk(s, this);
        }
        return satirlar;
    }

    public Kayit YeniKayit(string tablo)
    {
        var k = new Kayit();
        foreach (var a in Varlik(tablo).Alanlar.Values.Where(a => a.Varsayilan is not null)) k[a.Ad] = VarsayilanDeger(a.Varsayilan!);
        foreach (var (alan, f) in Davranis.varsayilanlar.GetValueOrDefault(tablo) ?? []) k[alan] = f(this);
        return k;
    }

    public bool IslemAcik(string tablo, int indeks, Kayit k)
        => indeks < Varlik(tablo).Islemler.Count
            && (!Davranis.islemKosullari.TryGetValue((tablo, indeks), out var f) || f(k, this));

    public List<(string Ad, string Baslik)> Belgeler(string tablo, Kayit k)
        => Varlik(tablo).Belgeler.Where(b => Davranis.belgeler.ContainsKey(b.Key) && BelgeUygun(b.Key, k))
            .Select(b => (b.Key, b.Value)).ToList();

    bool BelgeUygun(string belge, Kayit k) => !Davranis.belgeKosullari.TryGetValue(belge, out var f) || f(k, this);

    /// <summary>Kaydın belgesini kaydedilmiş yazıcıyla HTML olarak yazar.</summary>
    public string BelgeYap(string belge, Kayit k)
    {
        if (!Davranis.belgeler.TryGetValue(belge, out var yaz)) throw new Hata("Tanımsız belge: " + belge);
        if (!BelgeUygun(belge, k)) throw new Hata("Bu belge bu kayıt için yazılamaz.");
        var baslik = Tanim.Varliklar.Values.Select(v => v.Belgeler.GetValueOrDefault(belge)).FirstOrDefault(b => b is not null) ?? belge;
        var b = new BelgeYazici(baslik) { AltNot = Ayar("belge_alt_notu", null) };
        yaz(b, k, this);
        return b.Html();
    }

    public void DemoYukle()
    {
        if (Davranis.demo is not { } demo) return;
        var (kullanici, rol) = (Kimlik.KullaniciId, Kimlik.Rol);
        KullaniciSec(null);
        Demo.Tohumla(2026);
        try { Db.Islem(() => demo(this)); }
        finally { (Kimlik.KullaniciId, Kimlik.Rol) = (kullanici, rol); }
    }

    public IEnumerable<EkranSenaryosu> Senaryolar() => Sektor.EkranSenaryolari(this);
}
