// Stand-in for the CY framework: the document writer (BelgeYazici); it builds a plain self-contained HTML page.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CY.Belge;

public sealed class BelgeYazici
{
    static readonly Regex Kalin = new(@"\*\*(.+?)\*\*", RegexOptions.Singleline);

    readonly string baslik;
    readonly StringBuilder govde = new();

    public BelgeYazici(string baslik) => this.baslik = baslik;

    public string? AltNot { get; set; }
    internal string? AltBaslik { get; init; }
    internal DateTime? Tarih { get; init; }

    public void Kutu(string baslik, params string?[] satirlar) => Yaz(KutuHtml(baslik, satirlar));

    public void Kutu(string baslik, Action<BelgeYazici> icerik) =>
        Yaz("<div class=\"kutu\"><div class=\"kb\">" + Bicim(baslik) + "</div>" + Alt(icerik) + "</div>");

    public void Kutular(params KutuIcerigi[] kutular) =>
        Yaz("<div class=\"sira\">" + string.Concat(kutular.Select(k => KutuHtml(k.Baslik, k.Satirlar))) + "</div>");

    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag) =>
        Yaz("<div class=\"sira\"><div>" + Alt(sol) + "</div><div>" + Alt(sag) + "</div></div>");

    // Nullable denetimi dışında: çağıranlar hem (string, string) hem (string, string?) demetleri geçirir; null değer boş görünür.
#nullable disable
    public void TanimTablosu(params IEnumerable<(string Etiket, string Deger)> satirlar) =>
        Yaz("<table class=\"tanim\">"
            + string.Concat(satirlar.Select(s => "<tr><th>" + Bicim(s.Etiket) + "</th><td>" + Bicim(s.Deger) + "</td></tr>"))
            + "</table>");
#nullable restore

    public void Toplamlar(params (string Etiket, string Deger)[] satirlar) =>
        Yaz("<table class=\"toplam\">"
            + string.Concat(satirlar.Select((s, i) => (i == satirlar.Length - 1 && i > 0 ? "<tr class=\"son\">" : "<tr>")
                + "<th>" + Bicim(s.Etiket) + "</th><td>" + Bicim(s.Deger) + "</td></tr>"))
            + "</table>");

    public void Not(string metin) => Yaz("<p class=\"not\">" + Bicim(metin) + "</p>");

    public void UzunMetin(string baslik, string? metin)
    {
        if (!string.IsNullOrWhiteSpace(metin))
        {
            Yaz("<div class=\"uzun\"><div class=\"kb\">" + Bicim(baslik) + "</div>" + Bicim(metin) + "</div>");
        }
    }

    public void Bolum(string baslik) => Yaz("<h2>" + Bicim(baslik) + "</h2>");

    public void Paragraf(string metin, Hiza hiza = Hiza.Sol) =>
        Yaz((hiza == Hiza.IkiYana ? "<p class=\"iki-yana\">" : "<p>") + Bicim(metin) + "</p>");

    public void Bosluk(float yukseklik) => Yaz("<div style=\"height:" + Pt(yukseklik) + "\"></div>");

    public void SayfaSonu() => Yaz("<div class=\"sayfa-sonu\"></div>");

    public void Gorsel(byte[] veri, float yukseklik, float? genislik = null)
    {
        var tur = veri is [0x89, 0x50, 0x4E, 0x47, ..] ? "image/png"
            : veri is [0xFF, 0xD8, 0xFF, ..] ? "image/jpeg"
            : "application/octet-stream";
        Yaz("<div class=\"gorsel\"><img alt=\"\" src=\"data:" + tur + ";base64," + Convert.ToBase64String(veri)
            + "\" style=\"max-height:" + Pt(yukseklik) + ";max-width:" + (genislik is { } g ? Pt(g) : "100%") + "\"></div>");
    }

    public void Imzalar(params Imza[] imzalar) =>
        Yaz("<div class=\"imzalar\">"
            + string.Concat(imzalar.Select(i => "<div class=\"imza\"><b>" + Bicim(i.Baslik) + "</b><div class=\"cizgi\"></div>"
                + Bicim(i.Ad) + "</div>"))
            + "</div>");

    public void Imzalar(params string[] basliklar) => Imzalar(basliklar.Select(b => new Imza(b)).ToArray());

    public string Html()
    {
        var alt = string.Join(" · ", new[] { AltBaslik, Tarih?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        return "<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n<title>" + Kacis(baslik) + "</title>\n<style>\n"
            + Stil + "</style>\n</head>\n<body>\n<header><h1>" + Bicim(baslik) + "</h1>"
            + (alt.Length > 0 ? "<div class=\"alt\">" + Kacis(alt) + "</div>" : string.Empty) + "</header>\n"
            + govde
            + (string.IsNullOrWhiteSpace(AltNot) ? string.Empty : "<footer>" + Bicim(AltNot) + "</footer>\n")
            + "</body>\n</html>\n";
    }

    internal void Yaz(string html) => govde.Append(html).Append('\n');

    internal static string Bicim(string? metin) =>
        metin is null ? string.Empty : Kalin.Replace(Kacis(metin), "<b>$1</b>").Replace("\r\n", "\n").Replace("\n", "<br>");

    static string Kacis(string metin) =>
        metin.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    static string Pt(float deger) => deger.ToString("0.##", CultureInfo.InvariantCulture) + "pt";

    static string KutuHtml(string baslik, IEnumerable<string?> satirlar) =>
        "<div class=\"kutu\"><div class=\"kb\">" + Bicim(baslik) + "</div>"
        + string.Concat(satirlar.Where(s => !string.IsNullOrEmpty(s)).Select(s => "<div>" + Bicim(s) + "</div>")) + "</div>";

    string Alt(Action<BelgeYazici> yaz)
    {
        var w = new BelgeYazici(baslik);
        yaz(w);
        return w.govde.ToString();
    }

    const string Stil = """
        body { font-family: "Segoe UI", Arial, sans-serif; font-size: 10pt; color: #222; max-width: 190mm; margin: 12mm auto; }
        header { border-bottom: 2px solid #333; margin-bottom: 10pt; padding-bottom: 4pt; }
        h1 { font-size: 16pt; margin: 0; }
        h2 { font-size: 12pt; margin: 14pt 0 6pt; border-bottom: 1px solid #bbb; }
        .alt { color: #666; }
        .sira { display: flex; gap: 10pt; }
        .sira > * { flex: 1; min-width: 0; }
        .kutu, .uzun { border: 1px solid #bbb; border-radius: 3pt; padding: 6pt 8pt; margin: 6pt 0; }
        .kb { font-size: 8.5pt; color: #666; text-transform: uppercase; margin-bottom: 3pt; }
        table { border-collapse: collapse; margin: 6pt 0; }
        .tanim th { text-align: left; font-weight: normal; color: #555; padding: 1pt 10pt 1pt 0; vertical-align: top; }
        .tanim td { padding: 1pt 0; vertical-align: top; }
        .veri { width: 100%; }
        .veri th, .veri td { border: 1px solid #ccc; padding: 3pt 4pt; text-align: left; vertical-align: top; }
        .veri th { background: #eee; }
        .veri tfoot td { background: #f6f6f6; }
        .veri .s { text-align: right; }
        .toplam { margin-left: auto; min-width: 45%; }
        .toplam th { text-align: left; font-weight: normal; padding: 2pt 12pt 2pt 0; }
        .toplam td { text-align: right; padding: 2pt 0; }
        .toplam .son th, .toplam .son td { font-weight: bold; border-top: 1px solid #333; }
        .not { font-size: 8.5pt; color: #555; }
        .iki-yana { text-align: justify; }
        .gorsel img { display: block; margin: 4pt 0; }
        .imzalar { display: flex; gap: 20pt; margin-top: 24pt; break-inside: avoid; }
        .imza { flex: 1; text-align: center; }
        .cizgi { border-bottom: 1px solid #333; height: 40pt; margin-bottom: 3pt; }
        .sayfa-sonu { break-after: page; }
        footer { margin-top: 16pt; border-top: 1px solid #bbb; padding-top: 4pt; font-size: 8pt; color: #666; }
        @media print { body { margin: 0; max-width: none; } }

        """;
}
