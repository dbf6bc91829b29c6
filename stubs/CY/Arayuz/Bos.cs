// Stand-in for the CY framework: the namespace CY.Arayuz.Veri, imported by the tablo/* files and otherwise unused.
namespace CY.Arayuz.Veri
{
    // Boş bir ad alanı derlemeye yazılmaz, bu yüzden başka bir projede onu `using` ile almak hata verir (CS0234);
    // tek bir internal tür ad alanını meta veride tutar.
    internal static class Bos { }
}
