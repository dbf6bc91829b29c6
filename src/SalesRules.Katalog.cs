/*
 * Catalog data as positional records: KatalogUrunu bundles product fields with its Kademe tiers
 * and KatalogKampanya entries, while KatalogEsik stands alone with a minimum, a percentage and a
 * name.
 */
using System;
using System.Collections.Generic;
using CY.Arayuz.Veri;
using CY.Veri;
using static SahaDefter.SalesRules;

namespace SahaDefter;

public static partial class SalesRules {
  public sealed partial record KatalogUrunu(
      long Id,
      string Kod,
      string Ad,
      string Marka,
      string Category,
      long PackSize,
      decimal VatRate,
      decimal ListeFiyati,
      string Birim,
      List<Kademe> PriceTiers,
      List<KatalogKampanya> Campaigns,
      string Stok,
      string Resim,
      string Barkod);

  public sealed record KatalogEsik(
      long Id,
      decimal Min,
      decimal IskontoYuzde,
      string Ad);

  /// <summary>
  /// Type is a free string, so nothing here limits which campaign kinds exist, and Kosul and Bedava
  /// are unchecked decimals.
  /// </summary>
  public sealed record KatalogKampanya(
      long Id,
      string Type,
      decimal IskontoYuzde,
      string Birim,
      decimal Kosul,
      decimal Bedava,
      string Ad);
}
