/*
 * Declares immutable records that bundle computed results: a share comparison, a template budget
 * line and a timesheet row that can turn itself into a Kayit for storage.
 */
using CY.Veri;

namespace YapiKasa;

public static partial class CashFlow
{
    public sealed record PayKontrolu(
        decimal ToplamM2,
        decimal ArsaM2,
        decimal MuteahhitM2,
        long Adet,
        long ArsaAdet,
        decimal GercekYuzde,
        decimal SozlesmeYuzde,
        decimal Fark,
        decimal OlmasiGerekenM2,
        bool Uyari);

    public sealed record SablonHesabi(string Kod, string Ad, string Grup, string Birim, decimal ButceMiktar, decimal ButceBirimFiyat, decimal Tutar, bool Var);

    public sealed record PuantajSatiri(string Durum, decimal Gun, decimal GunlukUcret, decimal MesaiSaat, decimal Tutar)
    {
        /// <summary>
        /// Builds a new Kayit by copying the five values under snake_case string keys, so renaming
        /// a key changes the field name that consumers of the Kayit see.
        /// </summary>
        public Kayit Kayit() => new()
        {
            ["durum"] = Durum,
            ["gun"] = Gun,
            ["gunluk_ucret"] = GunlukUcret,
            ["mesai_saat"] = MesaiSaat,
            ["tutar"] = Tutar
        };
    }
}
