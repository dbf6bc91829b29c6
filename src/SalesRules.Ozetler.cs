/*
 * Declares the data shapes nested in SalesRules: immutable positional records for single values,
 * and two mutable classes, YaslandirmaSonucu and GunSonuOzeti, whose settable properties and
 * pre-created collections are filled in after construction. Only GunSonuOzeti derives a value of
 * its own.
 */
using System.Collections.Generic;
using CY.Veri;

namespace SahaDefter;

public static partial class SalesRules
{
    // ============================================================ kalemler

    public sealed partial record ToplamaSatiri
    {
    }

    public sealed record PrimGerceklesme(decimal Ciro, decimal Iade, decimal Tahsilat, long Ziyaret, long YeniMusteri);

    public sealed record Ihlal(string Tur, string Rol, string Deger);

    public sealed record RiskBilgisi(
        decimal Bakiye,
        decimal AcikSiparis,
        decimal AcikCek,
        decimal Yeni,
        decimal Kullanim,
        decimal Limit,
        decimal? Oran);

    public sealed record YasKalemi(string Belge, decimal Tutar, string Vade, int Gecikme);

    public sealed class YaslandirmaSonucu
    {
        public decimal VadesiGecmis { get; set; }
        public string EnEskiVade { get; set; }
        public int GecikmeGun { get; set; }

        /// <summary>
        /// Five keys exist from construction, all zero and compared ordinally; OrderedDictionary
        /// enumerates them in this insertion order, and setting a key not listed appends it after
        /// "90+".
        /// </summary>
        public OrderedDictionary<string, decimal> Dilimler { get; } = new(StringComparer.Ordinal)
        {
            ["vadesi_gelmemis"] = 0m,
            ["0-30"] = 0m,
            ["31-60"] = 0m,
            ["61-90"] = 0m,
            ["90+"] = 0m,
        };

        public List<YasKalemi> Kalemler { get; } = new();
    }

    public sealed record CekBordrosu(decimal Toplam, decimal OrtVadeGun, string OrtVadeTarihi, decimal VadeFarki, decimal Oran);

    public sealed class GunSonuOzeti
    {
        public decimal SistemNakit { get; set; }
        public long SistemCekAdet { get; set; }
        public decimal SistemCekTutar { get; set; }
        public decimal SistemKkTutar { get; set; }
        public decimal SistemHavaleTutar { get; set; }
        public int Gec { get; set; }
        public long SiparisAdet { get; set; }
        public decimal SiparisTutar { get; set; }
        public long ZiyaretAdet { get; set; }

        /// <summary>
        /// Recomputed on each read from the four system amounts alone, leaving the counts out; for
        /// example 100 + 50 + 0 + 25 gives 175.
        /// </summary>
        public decimal Uzerinde => SistemNakit + SistemCekTutar + SistemKkTutar + SistemHavaleTutar;

        /// <summary>
        /// Starts as an empty list; init lets an object initializer replace it, but later code
        /// cannot.
        /// </summary>
        public List<Kayit> Tahsilatlar { get; init; } = new();
    }

    public sealed partial record RotaPlanOgesi(long RotaId, string RotaAd, long Sira, string Siklik, string SonZiyaret);
}
