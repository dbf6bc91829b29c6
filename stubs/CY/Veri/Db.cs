// Stand-in for the CY framework: the database behind app.Db, on one SQLite file (`?` placeholders, backtick names).
using System.Collections;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

public class Db(SqliteConnection baglanti)
{
    readonly Dictionary<string, HashSet<string>> kolonlar = new(StringComparer.Ordinal);
    int noktaSayaci;

    public string Q(string ad) => "`" + ad.Replace("`", "``") + "`";

    SqliteCommand Komut(string sql, object?[] a)
    {
        var k = baglanti.CreateCommand();
        var sb = new StringBuilder();
        char? tirnak = null;
        var n = 0;
        foreach (var c in sql)
        {
            if (tirnak is null && c is '\'' or '"' or '`') tirnak = c;
            else if (tirnak == c) tirnak = null;
            if (c == '?' && tirnak is null)
            {
                sb.Append("@p").Append(n);
                k.Parameters.AddWithValue("@p" + n, Deger(n < a.Length ? a[n] : null));
                n++;
            }
            else sb.Append(c);
        }
        k.CommandText = sb.ToString();
        return k;
    }

    internal static object Deger(object? d) => d switch
    {
        null => DBNull.Value,
        bool b => b ? 1L : 0L,
        int or long or short or byte => Convert.ToInt64(d, CultureInfo.InvariantCulture),
        decimal m => (double)m,
        float f => (double)f,
        double => d,
        string s => s,
        byte[] => d,
        IEnumerable e and not IDictionary => Cevir.Metin(e),
        _ => Cevir.Metin(d),
    };

    static object? Oku(SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetValue(i) switch
    {
        double x => (decimal)x,
        var d => d,
    };

    public List<Kayit> Satirlar(string sql, params object?[] a)
    {
        using var k = Komut(sql, a);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (var i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = Oku(r, i);
            liste.Add(s);
        }
        return liste;
    }

    public Kayit? Satir(string sql, params object?[] a) => Satirlar(sql, a).FirstOrDefault();

    object? TekDeger(string sql, object?[] a)
    {
        using var k = Komut(sql, a);
        var d = k.ExecuteScalar();
        return d is DBNull ? null : d;
    }

    public long DegerTam(string sql, params object?[] a) => Cevir.Tam(TekDeger(sql, a));
    public decimal DegerOndalik(string sql, params object?[] a) => Cevir.Ondalik(TekDeger(sql, a));
    public string? DegerMetin(string sql, params object?[] a) => TekDeger(sql, a) is { } d ? Cevir.Metin(d) : null;

    public List<long> KolonTam(string sql, params object?[] a)
        => Satirlar(sql, a).Select(s => Cevir.Tam(s.Values.FirstOrDefault())).ToList();

    public int Sorgu(string sql, params object?[] a)
    {
        using var k = Komut(sql, a);
        return k.ExecuteNonQuery();
    }

    internal HashSet<string> Kolonlar(string tablo)
    {
        if (!kolonlar.TryGetValue(tablo, out var h))
            kolonlar[tablo] = h = Satirlar("PRAGMA table_info(" + Q(tablo) + ")").Select(s => s.Metin("name")).ToHashSet();
        return h;
    }

    /// <summary>Kuralsız ham güncelleme: tabloda olmayan alanlar atlanır.</summary>
    public void Guncelle(string tablo, Kayit alanlar, long id)
    {
        var k = Kolonlar(tablo);
        var a = alanlar.Where(x => k.Contains(x.Key) && x.Key != "id").ToList();
        if (a.Count == 0) return;
        Sorgu("UPDATE " + Q(tablo) + " SET " + string.Join(", ", a.Select(x => Q(x.Key) + " = ?")) + " WHERE `id` = ?",
            [.. a.Select(x => x.Value), id]);
    }

    public long Ekle(string tablo, Kayit alanlar)
    {
        var k = Kolonlar(tablo);
        var a = alanlar.Where(x => k.Contains(x.Key) && (x.Key != "id" || !alanlar.Bos("id"))).ToList();
        Sorgu(a.Count == 0 ? "INSERT INTO " + Q(tablo) + " DEFAULT VALUES"
            : "INSERT INTO " + Q(tablo) + " (" + string.Join(", ", a.Select(x => Q(x.Key))) + ") VALUES ("
                + string.Join(", ", a.Select(_ => "?")) + ")", [.. a.Select(x => x.Value)]);
        return DegerTam("SELECT last_insert_rowid()");
    }

    public void SilId(string tablo, long id) => Sorgu("DELETE FROM " + Q(tablo) + " WHERE `id` = ?", id);

    /// <summary>İç içe geçebilen kayıt noktası: iş hata verirse yazdığı her şey geri alınır.</summary>
    public T KayitNoktasi<T>(Func<T> f)
    {
        var ad = "n" + ++noktaSayaci;
        Sorgu("SAVEPOINT " + ad);
        try
        {
            var sonuc = f();
            Sorgu("RELEASE " + ad);
            return sonuc;
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
    }

    public void Islem(Action f) => KayitNoktasi(() => { f(); return 0; });
}
