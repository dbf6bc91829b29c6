// Stand-in for the CY framework: the registry of a sector's behaviour (hooks, list rules, pages, documents, demo, tests).
// Arayüzsüz: arayüz geri çağrıları object döndüren temsilciler olarak tutulur.
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

public sealed class Davranis
{
    internal readonly Dictionary<string, Func<Uygulama, Kosul?>> listeKosullari = [];
    internal readonly Dictionary<string, Func<Kayit, Uygulama, string?>> satirRenkleri = [];
    internal readonly Dictionary<string, List<(string Alan, Func<Kayit, Uygulama, object?> Hesap)>> sanallar = [];
    internal readonly Dictionary<string, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>> kaydetOnce = [];
    internal readonly Dictionary<string, Action<Kayit, Kayit?, Uygulama, List<Kayit>?>> kaydetSonra = [];
    internal readonly Dictionary<string, Action<Kayit, Uygulama>> silOnce = [];
    internal readonly Dictionary<string, Action<Kayit, Uygulama>> silSonra = [];
    internal readonly Dictionary<(string, int), Func<Kayit, Uygulama, bool>> islemKosullari = [];
    internal readonly Dictionary<string, Dictionary<string, Func<Uygulama, object?>>> varsayilanlar = [];
    internal readonly Dictionary<string, Func<Kayit, Uygulama, bool>> belgeKosullari = [];
    internal readonly Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> belgeler = [];
    readonly List<(string Tablo, Func<Kayit, Uygulama, object> Olustur)> detaylar = [];
    readonly List<(int Sira, Func<Uygulama, object> Olustur)> panolar = [];
    readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> sayfalar = [];
    readonly Dictionary<string, Func<Uygulama, SayfaBaglami, object?>> raporlar = [];
    readonly List<(string Ad, Action<Uygulama> Calistir)> testler = [];
    internal Action<Uygulama>? demo;

    public IReadOnlyList<(string Tablo, Func<Kayit, Uygulama, object> Olustur)> Detaylar => detaylar;
    public IReadOnlyList<(int Sira, Func<Uygulama, object> Olustur)> Panolar => panolar.OrderBy(p => p.Sira).ToList();
    public IReadOnlyDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar => sayfalar;
    public IReadOnlyDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar => raporlar;
    public IReadOnlyList<(string Ad, Action<Uygulama> Calistir)> Testler => testler;

    public void ListeKosul(string tablo, Func<Uygulama, Kosul?> f) => listeKosullari[tablo] = f;
    public void SatirRengi(string tablo, Func<Kayit, Uygulama, string?> f) => satirRenkleri[tablo] = f;

    public void Sanal(string tablo, string alan, Func<Kayit, Uygulama, object?> f)
    {
        if (!sanallar.TryGetValue(tablo, out var l)) sanallar[tablo] = l = [];
        l.Add((alan, f));
    }

    public void KaydetOnce(string tablo, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => kaydetOnce[tablo] = f;
    public void KaydetSonra(string tablo, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => kaydetSonra[tablo] = f;
    public void SilOnce(string tablo, Action<Kayit, Uygulama> f) => silOnce[tablo] = f;
    public void SilSonra(string tablo, Action<Kayit, Uygulama> f) => silSonra[tablo] = f;
    public void IslemKosulu(string tablo, int islemIndeks, Func<Kayit, Uygulama, bool> f) => islemKosullari[(tablo, islemIndeks)] = f;

    public void Varsayilan(string tablo, string alan, Func<Uygulama, object?> f)
    {
        if (!varsayilanlar.TryGetValue(tablo, out var s)) varsayilanlar[tablo] = s = [];
        s[alan] = f;
    }

    public void DetayEk(string tablo, Func<Kayit, Uygulama, object> f) => detaylar.Add((tablo, f));
    public void PanoOzel(int sira, Func<Uygulama, object> f) => panolar.Add((sira, f));
    public void Rapor(string anahtar, Func<Uygulama, SayfaBaglami, object?> f) => raporlar[anahtar] = f;
    public void Sayfa(string anahtar, Func<Uygulama, SayfaBaglami, object?> f) => sayfalar[anahtar] = f;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => belgeKosullari[belge] = f;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> f) => belgeler[belge] = f;
    public void Demo(Action<Uygulama> f) => demo = f;
    public void Test(string ad, Action<Uygulama> f) => testler.Add((ad, f));
}
