// Stand-in for the CY framework: the sector's definition (tanim.json) read into tables, fields, roles and settings.
using System.Text.Json.Nodes;

namespace CY.Veri;

/// <summary>
/// Parses a definition JSON, optionally wrapped in a "tanim" object, into ordinal-keyed
/// dictionaries of entities, roles and setting defaults. Each entity holds its fields, operations
/// and documents, and each field maps its type to an SQL column type, with TEXT for any other type.
/// </summary>
public class Tanim
{
    public string Ad { get; }
    public Dictionary<string, VarlikTanimi> Varliklar { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, RolTanimi> Roller { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string?> Ayarlar { get; } = new(StringComparer.Ordinal);

    public Tanim(string json)
    {
        var kok = JsonNode.Parse(json)!.AsObject();
        kok = kok["tanim"] as JsonObject ?? kok;
        Ad = (string?)kok["ad"] ?? "";
        foreach (var (ad, v) in kok["varliklar"]!.AsObject()) Varliklar[ad] = new VarlikTanimi(ad, v!.AsObject());
        foreach (var (ad, r) in kok["roller"]?.AsObject() ?? [])
            Roller[ad] = new RolTanimi((string?)r?["ad"] ?? ad, Liste(r?["oku"]), Liste(r?["yaz"]));
        foreach (var (ad, a) in kok["ayarlar"]?.AsObject() ?? []) Ayarlar[ad] = a?["varsayilan"]?.ToString();
    }

    static List<string> Liste(JsonNode? n) => n?.AsArray().Select(x => (string)x!).ToList() ?? [];

    static Dictionary<string, string> Sozluk(JsonNode? n)
        => n?.AsObject().ToDictionary(x => x.Key, x => x.Value?.ToString() ?? "", StringComparer.Ordinal) ?? [];

    public record RolTanimi(string Ad, List<string> Oku, List<string> Yaz);

    public record Islem(string Ad, string Sayfa);

    public class VarlikTanimi
    {
        public string Kod { get; }
        public string Ad { get; }
        public string Cogul { get; }
        public string? Gorunum { get; }
        public string? Ust { get; }
        public List<Islem> Islemler { get; }
        public Dictionary<string, string> Belgeler { get; }
        public Dictionary<string, AlanTanimi> Alanlar { get; } = new(StringComparer.Ordinal);

        internal VarlikTanimi(string kod, JsonObject j)
        {
            Kod = kod;
            Ad = (string?)j["ad"] ?? kod;
            Cogul = (string?)j["cogul"] ?? Ad;
            Gorunum = (string?)j["gorunum"];
            Ust = (string?)j["ust"];
            Islemler = j["islemler"]?.AsArray().Select(i => new Islem((string?)i!["ad"] ?? "", (string?)i["sayfa"] ?? "")).ToList() ?? [];
            Belgeler = Sozluk(j["belgeler"]);
            foreach (var (ad, a) in j["alanlar"]?.AsObject() ?? []) Alanlar[ad] = new AlanTanimi(ad, a!.AsObject());
        }

        public AlanTanimi? Alan(string alan) => Alanlar.GetValueOrDefault(alan);
    }

    public class AlanTanimi
    {
        public string Ad { get; }
        public string Tur { get; }
        public string Etiket { get; }
        public string? Hedef { get; }
        public Dictionary<string, string> Secenekler { get; }
        public IReadOnlyDictionary<string, string>? Renkler { get; }
        public JsonNode? Varsayilan { get; }
        public string? NumaraOnek { get; }
        public int NumaraBasamak { get; }
        public string? Hesap { get; }
        public bool Zorunlu { get; }

        internal AlanTanimi(string ad, JsonObject j)
        {
            Ad = ad;
            Tur = (string?)j["tur"] ?? "metin";
            Etiket = (string?)j["etiket"] ?? ad;
            Hedef = (string?)j["hedef"];
            Secenekler = Sozluk(j["secenekler"]);
            Renkler = j["renkler"] is null ? null : Sozluk(j["renkler"]);
            Varsayilan = j["varsayilan"];
            NumaraOnek = (string?)j["numara"]?["onek"];
            NumaraBasamak = (int?)j["numara"]?["basamak"] ?? 6;
            Hesap = (string?)j["hesap"];
            Zorunlu = (bool?)j["zorunlu"] ?? false;
        }

        public string SqlTuru => Tur switch
        {
            "tam" or "evet_hayir" or "iliski" => "INTEGER",
            "ondalik" or "para" => "NUMERIC",
            _ => "TEXT",
        };
    }
}
