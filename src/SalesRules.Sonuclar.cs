using System.Collections.Generic;
using CY.Veri;

namespace SahaDefter;

public static partial class SalesRules
{
    #region Mimari veri modelleri

    /// Katalog snapshot'ındaki bir ürün.
    public sealed partial record KatalogUrunu;

    /// Genel fiyat + sürüm + ürünler + eşikler.
    public sealed record KatalogVerisi(decimal Genel, long Surum, List<KatalogUrunu> Urunler,
        List<KatalogEsik> Esik);

    /// Saha konumu. <see cref="Yok"/>: konum bilgisi yok.
    public sealed record Konum(decimal? Enlem, decimal? Boylam, long? Dogruluk)
    {
        /// <summary>
        /// Shared sentinel for "no location". Records compare by value, so any Konum built with
        /// three nulls is equal to this one. Callers can test against Yok with == instead of
        /// checking each field.
        /// </summary>
        public static readonly Konum Yok = new(null, null, null);
    }

    /// Durum+mesaj sonucu.
    public sealed record SahaSonucu(string Durum, string Mesaj, string? No = null);

    /// B2B sonucu.
    public sealed record B2bSonucu(bool Ok, string Mesaj, string? No = null, decimal Tutar = 0m);

    /// ERP bakiye tablosu ile açık bakiye eşleme sonucu.
    public sealed record ErpBakiyeSonucu(int Guncellenen, List<string> Bulunamayan, List<string> Hatali);

    /// Toplama grid satırı.
    public sealed partial record ToplamaSatiri(Kayit Urun, decimal Toplam, long Koli, decimal Adet,
        decimal Bedava, long Siparis, long Raf);
    #endregion
}
