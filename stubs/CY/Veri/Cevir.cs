// Stand-in for the CY framework: value conversion (Cevir), date fields (Alan), the clock (Saat), errors and save options.
using System.Collections;
using System.Globalization;

namespace CY.Veri;

public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static bool SayisalMi(object? d) => d switch
    {
        null or string { Length: 0 } => false,
        long or int or decimal or double or float or short or byte => true,
        bool => false,
        _ => decimal.TryParse(Convert.ToString(d, Inv)?.Trim(), NumberStyles.Float, Inv, out _),
    };

    public static decimal Ondalik(object? d) => d switch
    {
        null => 0m,
        decimal m => m,
        long or int or short or byte => Convert.ToDecimal(d, Inv),
        double x => (decimal)x,
        float x => (decimal)x,
        bool b => b ? 1m : 0m,
        _ => decimal.TryParse(Convert.ToString(d, Inv)?.Trim(), NumberStyles.Float, Inv, out var m) ? m : Tr.SayiCoz(d) ?? 0m,
    };

    public static long Tam(object? d) => d is long l ? l : d is int i ? i : (long)decimal.Truncate(Ondalik(d));

    public static string Metin(object? d) => d switch
    {
        null => string.Empty,
        string s => s,
        bool b => b ? "1" : "0",
        decimal m => m.ToString("G29", Inv),
        double or float => ((decimal)Convert.ToDouble(d, Inv)).ToString("G29", Inv),
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        IEnumerable e and not IDictionary => string.Join(",", e.Cast<object?>().Select(Metin)),
        _ => Convert.ToString(d, Inv) ?? string.Empty,
    };

    public static bool Bool(object? d) => d switch
    {
        null => false,
        bool b => b,
        string s => s.Trim().ToLowerInvariant() is "1" or "true" or "evet" or "on",
        _ => SayisalMi(d) && Ondalik(d) != 0,
    };

    public static DateTime? Tarih(object? d) => d is DateTime t ? t : Tr.TarihCoz(Metin(d));
}

public static class Alan
{
    public static string? TarihCoz(string? s) => Tr.TarihCoz(s)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static string? TarihSaatCoz(string? s) => Tr.TarihCoz(s)?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
}

public static class Saat
{
    public static DateTime Simdi => DateTime.Now;
    public static DateTime Bugun => DateTime.Today;
}

public class Hata(string mesaj) : Exception(mesaj);

public class DogrulamaHatasi(Dictionary<string, string> hatalar)
    : Hata(string.Join(" ", hatalar.Values))
{
    public Dictionary<string, string> Hatalar { get; } = hatalar;
}

public class KaydetSecenek
{
    /// <summary>Başarı bildirimi ve işlem günlüğü yazılmaz; kurallar yine çalışır.</summary>
    public bool Sessiz { get; init; }
    /// <summary>false: zorunlu alan denetimi yapılmaz (sistemin kullanıcı adına yazdıkları).</summary>
    public bool Denetim { get; init; } = true;

    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
    public static KaydetSecenek DenetimsizSecenek { get; } = new() { Sessiz = true, Denetim = false };
}
