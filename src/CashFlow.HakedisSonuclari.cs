/*
 * Result types for the weekly cash-flow forecast and for progress-payment calculations. A
 * calculation result carries one header, its frozen line items, and separate error and warning
 * lists.
 */
using CY.Veri;

namespace YapiKasa;

public static partial class CashFlow
{
    /// <summary>Haftalık nakit akış tahmini sonucu.</summary>
    public sealed record NakitAkisi(decimal Baslangic, List<NakitHaftasi> Haftalar);

    /// <summary>Bir hakediş kalemi satırının dondurulmuş hali.</summary>
    public sealed record HakedisSatiri(long? Id, long SozlesmeKalemId,
        decimal SozlesmeMiktar, decimal OncekiKumulatif, decimal BuDonemMiktar,
        decimal KumulatifMiktar, decimal IlerlemeYuzde, decimal BirimFiyat,
        decimal BuDonemTutar, bool Asim, string IsKalemi, string Birim, long? ButceKalemId)
    {
        /// <summary>
        /// Copies only the seven quantity, progress, price and amount values into a new Kayit under
        /// snake_case keys. The ids, overrun flag, item text, unit and budget item id are left out.
        /// </summary>
        public Kayit Alanlar() => new()
        {
            ["sozlesme_miktar"] = SozlesmeMiktar,
            ["onceki_kumulatif"] = OncekiKumulatif,
            ["bu_donem_miktar"] = BuDonemMiktar,
            ["kumulatif_miktar"] = KumulatifMiktar,
            ["ilerleme_yuzde"] = IlerlemeYuzde,
            ["birim_fiyat"] = BirimFiyat,
            ["bu_donem_tutar"] = BuDonemTutar
        };
    }

    /// <summary>Hakediş üst kaydı: brüt → kesintiler → net.</summary>
    public sealed record HakedisUst
    {
        /// <summary>
        /// All properties are init-only, so a header is fixed once built and can change only
        /// through a with-expression copy.
        /// </summary>
        public long DonemNo { get; init; }
        public long ProjeId { get; init; }
        public long TasaronId { get; init; }
        public decimal BrutTutar { get; init; }
        public decimal KdvOrani { get; init; }
        public decimal TevkifatOrani { get; init; }
        public decimal TeminatYuzde { get; init; }
        public decimal StopajYuzde { get; init; }
        public decimal KdvTutari { get; init; }
        public decimal KdvTevkifat { get; init; }
        public decimal TeminatKesinti { get; init; }
        public decimal AvansMahsup { get; init; }
        public decimal Stopaj { get; init; }
        public decimal MalzemeKesinti { get; init; }
        public decimal CezaKesinti { get; init; }
        public decimal DigerKesinti { get; init; }
        public decimal NetOdenecek { get; init; }
        public decimal KalanAvansOnce { get; init; }
        public decimal KalanAvansSonra { get; init; }
        public long CezaGun { get; init; }
        public decimal CezaOnerisi { get; init; }
        /// <summary>
        /// Defaults to an empty string, not null, when left unset.
        /// </summary>
        public string HakedisNo { get; init; } = string.Empty;
    }

    /// <summary>Hakediş hesap sonucu: üst kayıt, satırlar, hata ve uyarılar.</summary>
    public sealed class HakedisHesabi
    {
        /// <summary>
        /// Must be set in the initializer; null! only silences the nullable warning and gives no
        /// real default.
        /// </summary>
        public Kayit Sozlesme { get; init; } = null!;
        /// <summary>
        /// Stays null until a header is assigned, and unlike Sozlesme it can be set after
        /// construction.
        /// </summary>
        public HakedisUst? Ust { get; set; }
        /// <summary>
        /// These lists are get-only and start empty, so callers add to them rather than replace
        /// them.
        /// </summary>
        public List<HakedisSatiri> Satirlar { get; } = [];
        public List<string> Hatalar { get; } = [];
        public List<string> Uyarilar { get; } = [];
    }
}
