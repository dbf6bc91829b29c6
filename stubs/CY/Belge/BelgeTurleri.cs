// Stand-in for the CY framework: the small document types (signature, box content, paragraph alignment).
namespace CY.Belge;

public sealed record Imza(string Baslik, string? Ad = null);

public sealed record KutuIcerigi(string Baslik, params string?[] Satirlar);

public enum Hiza
{
    Sol,
    IkiYana,
}
