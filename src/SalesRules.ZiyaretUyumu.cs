/*
 * Holds one result object nested in partial SalesRules, with counts, two nullable decimals and
 * three collections; every property is init-only, so it is set in an object initializer and never
 * reassigned.
 */
using CY.Veri;

namespace SahaDefter;

public static partial class SalesRules
{
    public sealed class ZiyaretUyumuSonucu
    {
        public int Planlanan { get; init; }
        public int PlanliEdilen { get; init; }
        public int Ziyaret { get; init; }
        public int RotaDisi { get; init; }
        public decimal? Uyum { get; init; }
        public long Supheli { get; init; }
        public decimal? Donusum { get; init; }
        /// <summary>
        /// If an initializer omits a collection, it stays an empty instance rather than null.
        /// </summary>
        public OrderedDictionary<long, RotaPlanOgesi> Plan { get; init; } = new OrderedDictionary<long, RotaPlanOgesi>();
        public List<Kayit> Ziyaretler { get; init; } = new List<Kayit>();
        public Dictionary<long, Kayit> Edilen { get; init; } = new Dictionary<long, Kayit>();
    }
}
