// Stand-in for the CY framework: random demo values from a seeded generator (a demo load is repeatable).
using System.Globalization;
using System.Numerics;

namespace CY.Veri;

public static class Demo
{
    static Random rastgele = new(2026);

    internal static void Tohumla(int tohum) => rastgele = new Random(tohum);

    public static long Sayi(long min, long max) => rastgele.NextInt64(min, max + 1);
    public static bool Olasilik(int yuzde) => rastgele.Next(100) < yuzde;
    public static T Sec<T>(IReadOnlyList<T> liste) => liste[rastgele.Next(liste.Count)];
    public static decimal Ondalik(decimal min, decimal max, int basamak)
        => Math.Round(min + (max - min) * (decimal)rastgele.NextDouble(), basamak);

    static string Rakamlar(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => rastgele.Next(10)));

    public static string Vkn() => rastgele.Next(1, 10) + Rakamlar(9);
    public static string Telefon() => "05" + rastgele.Next(30, 56) + Rakamlar(7);
    public static string Eposta(string ad) => string.Join(".", Tr.KisaAdYap(ad, " ").Split(' ').Take(2)) + "@example.com";

    public static string Tckn()
    {
        var r = new List<int> { rastgele.Next(1, 10) };
        for (var i = 1; i < 9; i++) r.Add(rastgele.Next(10));
        int tek = r[0] + r[2] + r[4] + r[6] + r[8], cift = r[1] + r[3] + r[5] + r[7];
        r.Add(((tek * 7 - cift) % 10 + 10) % 10);
        r.Add(r.Sum() % 10);
        return string.Concat(r);
    }

    public static string Iban()
    {
        var hesap = "000" + rastgele.Next(10, 100) + "0" + Rakamlar(17);
        var kontrol = 98 - (int)(BigInteger.Parse(hesap + "292700", CultureInfo.InvariantCulture) % 97);
        return "TR" + kontrol.ToString("00", CultureInfo.InvariantCulture) + hesap;
    }
}
