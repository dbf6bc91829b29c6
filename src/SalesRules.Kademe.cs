using CY.Arayuz;
using CY.Arayuz.Veri;
using CY.Veri;
using static SahaDefter.SalesRules;

namespace SahaDefter;

public static partial class SalesRules {
  public sealed partial record Kademe(decimal Min, decimal Fiyat, decimal Iskonto1, decimal Iskonto2, long ListeId, string ListeAd, long Surum);
}
