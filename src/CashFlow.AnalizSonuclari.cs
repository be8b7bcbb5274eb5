/*
 * Data shapes for cash-flow analysis results: a contract summary, a per-item formula, group
 * totals, and a project summary that carries the full item analysis through its required Analiz
 * property. They hold values only and compute nothing themselves.
 */
using System;
using System.Collections.Generic;

namespace YapiKasa;

public static partial class CashFlow
{
    public sealed record SozlesmeOzeti(
        long HakedisAdet,
        decimal Hakedilen, decimal Net,
        decimal TeminatKesilen, decimal TeminatIade, decimal TeminatBakiyesi,
        decimal AvansMahsup, decimal AvansOdenen, decimal KalanAvans,
        decimal Stopaj, decimal Tevkifat, decimal DigerKesinti,
        decimal HakedisOdenen, decimal Odenen, decimal KalanBorc,
        decimal Gerceklesme);

    public sealed record BkFormul(
        decimal Butce, decimal Gerceklesen, decimal GerceklesenMiktar,
        decimal Ilerleme, decimal Tahmini, decimal Sapma, decimal Agirlik,
        bool MiktarBazli);

    public sealed class GrupToplami
    {
        public decimal Butce { get; set; }
        public decimal Gerceklesen { get; set; }
        public decimal Tahmini { get; set; }
        public decimal IlerlemeAgirlik { get; set; }
    }

    /// <summary>
    /// The collections are get-only and start empty, so callers fill them in place and cannot
    /// replace them; the decimal totals stay zero until set.
    /// </summary>
    public sealed class KalemAnaliziSonucu
    {
        public List<(CY.Veri.Kayit entry, BkFormul formul)> Kalemler { get; } = new();
        public Dictionary<long, BkFormul> Harita { get; } = new();
        /// <summary>
        /// Ordinal comparison keeps keys that differ only in case as separate groups, and the
        /// ordered dictionary returns groups in insertion order.
        /// </summary>
        public OrderedDictionary<string, GrupToplami> Gruplar { get; } =
            new(StringComparer.Ordinal);
        public decimal Butce { get; set; }
        public decimal Gerceklesen { get; set; }
        public decimal Tahmini { get; set; }
        public decimal Ilerleme { get; set; }
        public decimal TanimsizGider { get; set; }
    }

    public sealed record ProjeOzeti(
        decimal Butce, decimal Gerceklesen, decimal GerceklesenArsaHaric,
        decimal Tahmini, decimal Ilerleme, decimal ButceKullanim,
        decimal Alan, decimal M2Maliyet, decimal M2MaliyetArsaHaric, decimal M2Tahmini,
        long BolumAdet, long MuteahhitAdet, decimal ToplamBrutM2,
        decimal MuteahhitM2, decimal MuteahhitM2Maliyet, decimal MuteahhitM2Tahmini,
        long SatilanAdet, decimal SatisCiro, decimal Tahsil, decimal KalanAlacak,
        decimal SatilmamisListe, decimal TahminiGelir, decimal TahminiKar)
    {
        /// <summary>
        /// Not a positional parameter, so every construction must set Analiz in an object
        /// initializer or it will not compile.
        /// </summary>
        public required KalemAnaliziSonucu Analiz { get; init; }
    }
}
