// Stand-in for the CY framework: the record (Kayit) and the query condition (Kosul).
using System.Collections;
using System.Globalization;

namespace CY.Veri;

public class Kayit : IReadOnlyDictionary<string, object?>
{
    readonly Dictionary<string, object?> degerler = new(StringComparer.Ordinal);

    public object? this[string alan]
    {
        get => degerler.TryGetValue(alan, out var d) ? d : null;
        set => degerler[alan] = value;
    }

    public long Id => Tam("id");
    public int Count => degerler.Count;
    public IEnumerable<string> Keys => degerler.Keys;
    public IEnumerable<object?> Values => degerler.Values;
    public bool ContainsKey(string alan) => degerler.ContainsKey(alan);
    public bool TryGetValue(string alan, out object? deger) => degerler.TryGetValue(alan, out deger);
    public bool Remove(string alan) => degerler.Remove(alan);
    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => degerler.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Metin(alan) is { Length: > 0 } m ? m : null;
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Cevir.Tam(this[alan]) : null;
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public decimal? OndalikVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Cevir.Ondalik(this[alan]) : null;

    public bool Bos(string alan) => this[alan] switch
    {
        null => true,
        bool b => !b,
        string s => string.IsNullOrWhiteSpace(s) || s.Trim() == "0",
        ICollection c => c.Count == 0,
        var d when Cevir.SayisalMi(d) => Cevir.Ondalik(d) == 0,
        _ => false,
    };

    public Kayit Birlestir(Kayit? diger)
    {
        if (diger is not null)
            foreach (var (a, d) in diger.degerler) degerler[a] = d;
        return this;
    }

    public Kayit Kopya() => new Kayit().Birlestir(this);
}

public class Kosul
{
    readonly List<(string Anahtar, object? Deger)> sartlar = [];
    readonly List<string> hamlar = [];

    public object? this[string anahtar]
    {
        get => sartlar.LastOrDefault(s => s.Anahtar == anahtar).Deger;
        set { sartlar.RemoveAll(s => s.Anahtar == anahtar); sartlar.Add((anahtar, value)); }
    }

    public Kosul Ham(string sql) { hamlar.Add(sql); return this; }

    public static Kosul operator +(Kosul? a, Kosul? b)
    {
        var k = new Kosul();
        foreach (var x in new[] { a, b })
            if (x is not null) { k.sartlar.AddRange(x.sartlar); k.hamlar.AddRange(x.hamlar); }
        return k;
    }

    /// <summary>WHERE metni ve parametreleri ("alan", "alan >=", null → IS NULL, dizi → IN).</summary>
    internal string Sql(List<object?> parametreler)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in sartlar)
        {
            var bosluk = anahtar.Trim().IndexOf(' ');
            var alan = "`" + (bosluk < 0 ? anahtar.Trim() : anahtar[..bosluk]) + "`";
            var op = bosluk < 0 ? "=" : anahtar[(bosluk + 1)..].Trim();
            var olumsuz = op is "!=" or "<>";
            if (deger is null)
                parcalar.Add(alan + (olumsuz ? " IS NOT NULL" : " IS NULL"));
            else if (deger is IEnumerable e and not string)
            {
                var liste = e.Cast<object?>().ToList();
                if (liste.Count == 0) { parcalar.Add(olumsuz ? "1 = 1" : "1 = 0"); continue; }
                parametreler.AddRange(liste);
                parcalar.Add(alan + (olumsuz ? " NOT IN (" : " IN (") + string.Join(", ", liste.Select(_ => "?")) + ")");
            }
            else
            {
                parametreler.Add(deger is string s && s.StartsWith(':') ? GoreliZaman(s) : deger);
                parcalar.Add(alan + " " + op + " ?");
            }
        }
        parcalar.AddRange(hamlar.Select(h => "(" + h + ")"));
        return string.Join(" AND ", parcalar);
    }

    // ":-7gun" → şimdiden 7 gün önce
    static object GoreliZaman(string s)
    {
        var m = System.Text.RegularExpressions.Regex.Match(s, @"^:([+-]?\d+)(gun|saat|ay)$");
        if (!m.Success) return s;
        var n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var t = m.Groups[2].Value switch { "saat" => Saat.Simdi.AddHours(n), "ay" => Saat.Simdi.AddMonths(n), _ => Saat.Simdi.AddDays(n) };
        return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
