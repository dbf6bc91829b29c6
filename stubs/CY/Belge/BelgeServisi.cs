// Stand-in for the CY framework: document services (a writer for exports, data tables).
using System.Text;

namespace CY.Belge;

public static class BelgeServisi
{
    // Bu vekil sürüm uygulamadan hiçbir şey almaz; alt bilgi altNot'tan gelir.
    public static BelgeYazici Yazici(object app, string baslik, string? altBaslik, string? altNot, DateTime tarih) =>
        new(baslik) { AltBaslik = altBaslik, Tarih = tarih, AltNot = altNot };

    public static void TabloYaz(BelgeYazici b, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string>> satirlar,
        IReadOnlyCollection<int>? sayisal = null, IReadOnlyList<string>? toplam = null)
    {
        var s = new StringBuilder("<table class=\"veri\"><thead><tr>");
        for (var i = 0; i < basliklar.Count; i++)
        {
            s.Append(Hucre("th", basliklar[i], i, 1));
        }
        s.Append("</tr></thead><tbody>");
        foreach (var satir in satirlar)
        {
            Satir(satir);
        }
        s.Append("</tbody>");
        if (toplam is not null)
        {
            s.Append("<tfoot>");
            Satir(toplam);
            s.Append("</tfoot>");
        }
        b.Yaz(s.Append("</table>").ToString());

        // Başlıktan kısa bir satır, son hücresini kalan sütunlara yayar.
        void Satir(IReadOnlyList<string> hucreler)
        {
            s.Append("<tr>");
            for (var i = 0; i < hucreler.Count; i++)
            {
                s.Append(Hucre("td", hucreler[i], i, i == hucreler.Count - 1 ? basliklar.Count - i : 1));
            }
            s.Append("</tr>");
        }

        string Hucre(string etiket, string? metin, int i, int yayilim) =>
            "<" + etiket + (sayisal?.Contains(i) == true ? " class=\"s\"" : string.Empty)
            + (yayilim > 1 ? " colspan=\"" + yayilim + "\"" : string.Empty) + ">"
            + BelgeYazici.Bicim(metin) + "</" + etiket + ">";
    }
}
