/*
 * One mutable object holds an order's computed result: Kayit lists for paid and free lines, long
 * ids under Sil, a version and five decimal totals.
 */
using System.Collections.Generic;
using CY.Arayuz;
using CY.Arayuz.Veri;
using CY.Veri;
using static SahaDefter.SalesRules;

namespace SahaDefter;

public static partial class SalesRules {
  public sealed class SiparisHesabi {
    public List<Kayit> Odenen { get; } = new();
    public List<Kayit> Bedava { get; } = new();
    public List<long> Sil { get; } = new();
    public long Surum { get; set; }

    /// <summary>
    /// These totals start at zero, and nothing here derives them from the lists.
    /// </summary>
    public decimal AraToplam { get; set; }
    public decimal NetToplam { get; set; }
    public decimal KdvToplam { get; set; }
    public decimal IskontoToplam { get; set; }
    public decimal GenelToplam { get; set; }
  }
}
