// Stand-in for the CY framework: Turkish formatting, parsing and date helpers (also usable as extension methods).
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>
/// Static Turkish formatting and parsing helpers. Dates are parsed against a fixed list of exact
/// formats and written as yyyy-MM-dd, and numbers are formatted with the tr-TR culture. SayiCoz
/// accepts both Turkish and invariant number notation. Yaziyla spells an amount in Turkish words by
/// splitting the lira into three-digit groups and adds kuruş only when it is nonzero.
/// </summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("tr-TR");
    static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
    static readonly string[] Gunler = ["Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"];
    static readonly string[] TarihBicimleri =
    [
        "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm",
        "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyyMMdd",
    ];

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string AyBasi() => AyBasi(Saat.Bugun);
    public static string AyBasi(DateTime t) => new DateTime(t.Year, t.Month, 1).ToString("yyyy-MM-dd", Inv);
    public static string HaftaBasi() => Saat.Bugun.AddDays(1 - IsoGun(Saat.Bugun)).ToString("yyyy-MM-dd", Inv);
    public static int IsoGun(DateTime d) => d.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)d.DayOfWeek;
    public static string AyAdi(int ay) => Aylar[(ay - 1 + 12) % 12];

    public static DateTime? TarihCoz(string? s)
    {
        s = s?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        return DateTime.TryParseExact(s, TarihBicimleri, Inv, DateTimeStyles.None, out var t) ? t : null;
    }

    public static DateTime SureEkle(DateTime t, int n, string birim = "day") => birim switch
    {
        "week" or "hafta" => t.AddDays(7 * n),
        "month" or "ay" => t.AddMonths(n),
        "year" or "yil" => t.AddYears(n),
        "hour" or "saat" => t.AddHours(n),
        _ => t.AddDays(n),
    };

    public static string TarihEkle(object? tarih, int n, string birim = "day")
        => SureEkle(Cevir.Tarih(tarih)?.Date ?? Saat.Bugun, n, birim).ToString("yyyy-MM-dd", Inv);

    /// <summary>b − a, gün olarak.</summary>
    public static int GunFarki(string a, string b) => (int)((Cevir.Tarih(b) ?? Saat.Bugun).Date - (Cevir.Tarih(a) ?? Saat.Bugun).Date).TotalDays;

    public static string Kisalt(string? metin, int uzunluk)
    {
        var m = (metin ?? string.Empty).Trim();
        return m.Length <= uzunluk ? m : m[..uzunluk];
    }

    /// <summary>Türkçe yazımı da okur: "5.000,00", "1.200", "12750,50".</summary>
    public static decimal? SayiCoz(object? d)
    {
        if (d is null || d is bool) return null;
        if (d is not string) return Cevir.SayisalMi(d) ? Cevir.Ondalik(d) : null;
        var s = ((string)d).Replace("₺", "").Replace("TL", "").Replace(" ", "").Trim();
        if (s.Length == 0) return null;
        if (s.Contains(',')) s = s.Replace(".", "").Replace(',', '.');
        else if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^-?\d{1,3}(\.\d{3})+$")) s = s.Replace(".", "");
        return decimal.TryParse(s, NumberStyles.Float, Inv, out var m) ? m : null;
    }

    public static string ParaBicim(this object? d, string? sembol = "₺")
        => Cevir.Ondalik(d).ToString("N2", Kultur) + (string.IsNullOrEmpty(sembol) ? "" : " " + sembol);

    public static string SayiKisa(this object? d, int basamak = 2)
        => Math.Round(Cevir.Ondalik(d), basamak).ToString("#,0." + new string('#', basamak), Kultur).TrimEnd(',');

    public static string SayiBicim(object? d, int basamak = 0) => Cevir.Ondalik(d).ToString("N" + basamak, Kultur);

    public static string TarihBicim(this object? d)
        => Cevir.Tarih(d) is { } t ? t.ToString("dd.MM.yyyy", Inv) : Cevir.Metin(d);

    public static string TarihSaatBicim(this object? d)
        => Cevir.Tarih(d) is { } t ? t.ToString("dd.MM.yyyy HH:mm", Inv) : Cevir.Metin(d);

    public static string TarihUzun(string tarih)
        => Cevir.Tarih(tarih) is { } t ? t.Day + " " + AyAdi(t.Month) + " " + t.Year + " " + Gunler[IsoGun(t) - 1] : tarih;

    public static string TelefonBicim(string? tel)
    {
        var r = new string((tel ?? "").Where(char.IsDigit).ToArray());
        if (r.Length == 10) r = "0" + r;
        return r.Length == 11 ? r[..4] + " " + r[4..7] + " " + r[7..9] + " " + r[9..] : tel ?? string.Empty;
    }

    public static string TelefonUluslararasi(string tel)
    {
        var r = new string(tel.Where(char.IsDigit).ToArray());
        return r.StartsWith("90") && r.Length == 12 ? r : r.StartsWith('0') ? "9" + r : r.Length == 10 ? "90" + r : r;
    }

    public static string TrKucuk(this string s) => s.ToLower(Kultur);
    public static string TrBasBuyuk(string s) => s.Length == 0 ? s : s[..1].ToUpper(Kultur) + s[1..];

    /// <summary>ASCII, küçük harfli kısa ad: "VADESİ_GEÇMİŞ" → "vadesi_gecmis".</summary>
    public static string KisaAdYap(string s, string ayrac = "-")
    {
        var sb = new StringBuilder();
        foreach (var c in s.Trim().ToLower(Kultur))
        {
            var a = c switch { 'ı' => 'i', 'ş' => 's', 'ğ' => 'g', 'ü' => 'u', 'ö' => 'o', 'ç' => 'c', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => c };
            if (a is >= 'a' and <= 'z' or >= '0' and <= '9') sb.Append(a);
            else if (sb.Length > 0 && !sb.ToString().EndsWith(ayrac)) sb.Append(ayrac);
        }
        var sonuc = sb.ToString();
        return sonuc.EndsWith(ayrac) ? sonuc[..^ayrac.Length] : sonuc;
    }

    static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    static readonly string[] Basamaklar = ["", "bin", "milyon", "milyar", "trilyon"];

    static string Sayiyla(long n)
    {
        if (n == 0) return "sıfır";
        var parcalar = new List<string>();
        for (var i = 0; n > 0; i++, n /= 1000)
        {
            var uc = (int)(n % 1000);
            if (uc == 0) continue;
            var yuz = uc / 100;
            var metin = (yuz > 1 ? Birler[yuz] + " " : "") + (yuz > 0 ? "yüz " : "") + Onlar[uc % 100 / 10] + " "
                + (i == 1 && uc == 1 ? "" : Birler[uc % 10]);
            parcalar.Insert(0, (metin.Trim() + " " + Basamaklar[i]).Trim());
        }
        return string.Join(" ", parcalar).Replace("  ", " ");
    }

    /// <summary>Tutarı yazıyla: "bin iki yüz otuz dört Türk lirası elli kuruş".</summary>
    public static string Yaziyla(this object? d)
    {
        var m = Math.Round(Math.Abs(Cevir.Ondalik(d)), 2);
        var lira = (long)decimal.Truncate(m);
        var kurus = (long)((m - lira) * 100);
        return Sayiyla(lira) + " Türk lirası" + (kurus > 0 ? " " + Sayiyla(kurus) + " kuruş" : "");
    }
}
