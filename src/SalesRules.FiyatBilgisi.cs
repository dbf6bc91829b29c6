/*
 * Plain price containers: FiyatBilgisi groups a version, Kayit rows and Kademe lists keyed by a
 * long id, and FiyatSecimi records one chosen price.
 */
using System.Collections.Generic;
using CY.Arayuz;
using CY.Arayuz.Veri;
using CY.Veri;
using static SahaDefter.SalesRules;

namespace SahaDefter;

public static partial class SalesRules {
  public sealed class FiyatBilgisi {
    public long Surum { get; set; }
    /// <summary>
    /// Both collections are get-only and start empty, so callers fill them in place.
    /// </summary>
    public List<Kayit> Listeler { get; } = new();
    public Dictionary<long, List<Kademe>> Kademeler { get; } = new();
  }

  public sealed record FiyatSecimi(
      decimal BirimFiyat,
      decimal Iskonto1,
      decimal Iskonto2,
      long? ListeId,
      string ListeAd,
      long Surum);
}
