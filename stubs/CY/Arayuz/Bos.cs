// Stand-in for the CY framework: the namespace CY.Arayuz.Veri, imported by the tablo/* files and otherwise unused.
namespace CY.Arayuz.Veri
{
    // An empty namespace is not written into the assembly, so another project's `using` of it fails (CS0234);
    // one internal type keeps the namespace in the metadata.
    internal static class Bos { }
}
