// Stand-in for the CY framework: the start (opens the database and the shell, or runs the sector's self-tests).
using System.IO;
using System.Runtime.CompilerServices;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>"--test": öz testleri tek bir boş veritabanında sırayla çalıştırır, kalan test sayısını döner.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        if (args.Contains("--test")) return TestleriCalistir(sektor);
        var yol = args.FirstOrDefault(a => !a.StartsWith("--"))
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), sektor.Marka.AsciiAd, "veri.db");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(yol))!);
        return KabukAc(Uygulama.Olustur(sektor, yol));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static int KabukAc(Uygulama app) => Kabuk.Ac(app);

    public static int TestleriCalistir(ArayuzSektoru sektor)
    {
        var app = Uygulama.Olustur(sektor, ":memory:");
        int gecen = 0, kalan = 0;
        foreach (var (ad, calistir) in app.Davranis.Testler)
        {
            try
            {
                calistir(app);
                gecen++;
                Console.WriteLine("geçti  " + ad);
            }
            catch (Exception e)
            {
                kalan++;
                Console.WriteLine("KALDI  " + ad + ": " + e.Message);
            }
        }
        Console.WriteLine(gecen + " passed, " + kalan + " failed");
        return kalan;
    }
}
