// Stand-in for the CY framework: navigation (Gezgin) and record-change notices (KayitIslemleri); the shell sets the handlers.
using CY.Veri;

namespace CY.Arayuz;

public static class Gezgin
{
    public static Action<string, long>? KayitAcici { get; set; }
    public static Action<string, SayfaBaglami>? SayfaAcici { get; set; }
    public static Action<string>? RaporAcici { get; set; }
    public static Action<string, SayfaBaglami>? ListeAcici { get; set; }
    public static Action<string, long, string>? Yazici { get; set; }
    public static Action? Yenileyici { get; set; }

    public static void Ac(string varlik, long id) => KayitAcici?.Invoke(varlik, id);

    // `parametreler` nesnesinin özellikleri sayfa parametresi olur; varlik/id SayfaBaglami.Varlik/Id olarak okunur.
    public static void Sayfa(string sayfa, object? parametreler = null) => SayfaAcici?.Invoke(sayfa, SayfaBaglami.Olustur(parametreler));

    public static void Rapor(string rapor) => RaporAcici?.Invoke(rapor);

    public static void Liste(string varlik, object? filtre = null) => ListeAcici?.Invoke(varlik, SayfaBaglami.Olustur(filtre));

    // Kaydın kaydedilmiş bir belgesinin önizlemesi.
    public static void Yazdir(string varlik, long id, string sablon) => Yazici?.Invoke(varlik, id, sablon);

    public static void Yenile() => Yenileyici?.Invoke();
}

public static class KayitIslemleri
{
    public static event Action<string, long>? Duyuruldu;

    // id 0: varlığın herhangi bir kaydı.
    public static void Duyur(string varlik, long id = 0) => Duyuruldu?.Invoke(varlik, id);
}
