// Stand-in for the CY framework: a page's context (its parameters and the record it was opened from).
using System.Collections;
using System.Globalization;

namespace CY.Veri;

public class SayfaBaglami
{
    public Dictionary<string, string> Parametreler { get; } = new(StringComparer.Ordinal);
    // Sayfanın varlik/id parametreleri: parametreler temizlenince bunlar da düşer.
    public string? Varlik => Al("varlik");
    public long? Id => Al("id") is { } id ? Cevir.Tam(id) : null;
    /// <summary>Kabuğun verdiği yeniden çizme işi.</summary>
    public Action? Yenileyici { get; set; }

    public string? Al(string ad) => Parametreler.TryGetValue(ad, out var d) && d.Length > 0 ? d : null;

    public T? Al<T>(string ad, T? varsayilan)
    {
        var d = Al(ad);
        if (d is null) return varsayilan;
        return (T)Convert.ChangeType(d, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
    }

    public SayfaBaglami Parametre(string ad, string deger) { Parametreler[ad] = deger; return this; }

    public void Yenile() => Yenileyici?.Invoke();

    /// <summary>Anonim nesneden ya da sözlükten bağlam.</summary>
    public static SayfaBaglami Olustur(object? baglam)
    {
        var b = new SayfaBaglami();
        IEnumerable<(string, object?)> ciftler = baglam switch
        {
            null => [],
            IDictionary s => s.Keys.Cast<object>().Select(k => (Cevir.Metin(k), s[k])),
            _ => baglam.GetType().GetProperties().Select(p => (p.Name, p.GetValue(baglam))),
        };
        foreach (var (ad, deger) in ciftler)
            if (deger is not null) b.Parametreler[ad] = Cevir.Metin(deger);
        return b;
    }
}
