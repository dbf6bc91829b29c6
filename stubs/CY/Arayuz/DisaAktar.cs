// Stand-in for the CY framework: export of tables (CSV, which Excel opens) and documents (HTML, printable to PDF).
// Csv arayüzsüzdür: bu dosyanın hiçbir yerinde WPF türü yok.
using System.IO;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public static class DisaAktar
{
    // ';' ile ayrılmış satırlar (Türkçe Excel'in liste ayırıcısı; ondalıklar virgülünü korur), gerekirse tırnak içinde.
    public static string Csv(IEnumerable<IEnumerable<object?>> satirlar)
    {
        var sb = new StringBuilder();
        foreach (var satir in satirlar) sb.Append(string.Join(";", satir.Select(Hucre))).Append("\r\n");
        return sb.ToString();
    }

    static string Hucre(object? x)
    {
        var m = x switch { null => string.Empty, string s => s, IFormattable f => f.ToString(null, Tr.Kultur), _ => x.ToString() ?? string.Empty };
        return m.IndexOfAny([';', '"', '\r', '\n']) < 0 ? m : "\"" + m.Replace("\"", "\"\"") + "\"";
    }

    // Nereye kaydedileceğini sorar, tabloyu CSV olarak yazar (Excel Türkçe harfleri okusun diye BOM ile), sonra açar.
    public static void Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var yol = Ileti.DosyaKaydet("Excel / CSV dosyası (*.csv)|*.csv", dosyaAdi + ".csv");
        if (yol is null) return;
        if (!Yaz(yol, Csv([basliklar, .. satirlar]), true)) return;
        app.Bildir("basari", sayfaAdi + " kaydedildi: " + Path.GetFileName(yol));
        Ileti.KabuklaAc(yol);
    }

    // Belge çizici yeniden kurulmadı: belge kendi başına yeten bir HTML sayfası olarak kaydedilip açılır;
    // onu tarayıcı yazdırır (ya da PDF olarak kaydeder).
    public static void Pdf(Uygulama app, BelgeYazici belge, string ad)
    {
        var yol = Ileti.DosyaKaydet("Yazdırılabilir belge (*.html)|*.html", Tr.KisaAdYap(ad, "-") + ".html");
        if (yol is null || !Yaz(yol, belge.Html(), false)) return;
        app.Bildir("basari", "Belge kaydedildi: " + Path.GetFileName(yol));
        Ileti.KabuklaAc(yol);
    }

    static bool Yaz(string yol, string metin, bool bom)
    {
        try
        {
            File.WriteAllText(yol, metin, new UTF8Encoding(bom));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Ileti.Hata("Dosya yazılamadı: " + e.Message);
            return false;
        }
    }
}
