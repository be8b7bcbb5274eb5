using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using CY.Veri;

namespace YapiKasa;

// Ortak sabit tablolar ve sonuç kayıtları.
public static partial class CashFlow
{
    /// <summary>
    /// Invariant culture makes any formatting or parsing that uses it independent of the machine's
    /// locale.
    /// </summary>
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Kasa hareket türü → (yön, etiket). Yön tahsilat, odeme ya da virman.</summary>
    public static readonly IReadOnlyDictionary<string, (string Yon, string Ad)> KasaTur = new Dictionary<string, (string, string)>(StringComparer.Ordinal)
    {
        // Keys are the tur values KasaOnce checks. A new key needs a branch in its link switch, or
        // every link is cleared on save. The yon value tahsilat is what TaksitDagit counts and
        // what gives cheques the portfoyde default.
        ["taksit"] = ("tahsilat", "Taksit tahsilatı"),
        ["diger_tahsilat"] = ("tahsilat", "Diğer tahsilat"),
        ["hakedis"] = ("odeme", "Hakediş ödemesi"),
        ["tedarikci"] = ("odeme", "Tedarikçi ödemesi"),
        ["genel"] = ("odeme", "Genel gider ödemesi"),
        ["avans"] = ("odeme", "Sözleşme avansı"),
        ["teminat_iade"] = ("odeme", "Teminat iadesi"),
        ["personel"] = ("odeme", "Personel ödemesi"),
        ["vergi_sgk"] = ("odeme", "Vergi / SGK ödemesi"),
        ["virman"] = ("virman", "Virman"),
    };

    /// <summary>
    /// Every Birim used in Sablon is a key here, so keep the two in step when adding template rows.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Birimler = Sozluk(
        ("m2", "m²"), ("m3", "m³"), ("mt", "m"), ("ton", "ton"), ("kg", "kg"), ("adet", "adet"), ("goturu", "götürü"));

    /// <summary>
    /// Material units differ from Birimler: torba is allowed, goturu is not.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MalzemeBirim = Sozluk(
        ("m3", "m³"), ("m2", "m²"), ("mt", "m"), ("ton", "ton"), ("kg", "kg"), ("torba", "torba"), ("adet", "adet"));

    /// <summary>KDV tevkifatı kodu → KDV'nin alıcıca kesilen kesri ("4_10" = 4/10).</summary>
    public static readonly IReadOnlyDictionary<string, decimal> Tevkifat = new Dictionary<string, decimal>(StringComparer.Ordinal)
    {
        ["yok"] = 0m, ["2_10"] = 0.2m, ["3_10"] = 0.3m, ["4_10"] = 0.4m, ["5_10"] = 0.5m, ["7_10"] = 0.7m, ["9_10"] = 0.9m,
    };

    /// <summary>
    /// Keys mirror Tevkifat, so a code added there needs a label here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TevkifatEtiket = Sozluk(
        ("yok", "Tevkifatsız"), ("2_10", "2/10"), ("3_10", "3/10"), ("4_10", "4/10"), ("5_10", "5/10"), ("7_10", "7/10"), ("9_10", "9/10"));

    /// <summary>Bütçe grupları, raporlardaki sırasıyla.</summary>
    public static readonly IReadOnlyDictionary<string, string> Gruplar = Sozluk(
        ("arsa_harc", "Arsa ve harçlar"), ("genel", "Genel giderler"), ("kaba", "Kaba inşaat"),
        ("ince", "İnce işler"), ("mekanik", "Mekanik tesisat"), ("elektrik", "Elektrik tesisatı"));

    /// <summary>Puantaj durumu → işlenen gün.</summary>
    public static readonly IReadOnlyDictionary<string, decimal> PuantajDurum = new Dictionary<string, decimal>(StringComparer.Ordinal)
    {
        ["tam"] = 1m, ["yarim"] = 0.5m, ["gelmedi"] = 0m, ["izinli"] = 0m, ["raporlu"] = 0m,
    };

    /// <summary>
    /// Statuses in which a progress bill accepts payments in KasaOnce; the paid ones are included
    /// so partial and repeated payments are not refused.
    /// </summary>
    public static readonly string[] OnayliHakedis = { "onaylandi", "kismi_odendi", "odendi" };
    public static readonly string[] OnayliSiparis = { "onaylandi", "siparis_verildi", "kismi_teslim", "tamamlandi" };
    /// <summary>Portföydeki ya da verilmiş, henüz ödenmemiş çek ve senet durumları.</summary>
    public static readonly string[] BekleyenCek = { "portfoyde", "verildi" };

    /// <summary>
    /// Bütçe şablonu. Götürü kalemde fiyat m² başınadır; negatif m² miktarı blok başına bir
    /// adet demektir; diğerlerinde miktar = inşaat alanı × m² miktarı.
    /// </summary>
    public static readonly IReadOnlyList<SablonSatiri> Sablon = new SablonSatiri[]
    {
        new("02.01", "Proje, ruhsat ve harçlar", "genel", "goturu", 0m, 450m),
        new("02.02", "Yapı denetim hizmet bedeli", "genel", "goturu", 0m, 300m),
        new("03.01", "Hafriyat ve temel kazısı", "kaba", "m3", 0.25m, 850m),
        new("04.01", "Hazır beton", "kaba", "m3", 0.42m, 3400m),
        new("04.02", "İnşaat demiri", "kaba", "ton", 0.045m, 25000m),
        new("04.03", "Kalıp-demir-beton işçiliği", "kaba", "m2", 2.6m, 450m),
        new("04.04", "Duvar örgüsü (tuğla, gazbeton)", "kaba", "m2", 1.1m, 550m),
        new("05.01", "Sıva, saten alçı ve şap", "ince", "m2", 3.2m, 140m),
        new("05.02", "Seramik ve yer kaplamaları", "ince", "m2", 0.9m, 1100m),
        new("05.03", "İç cephe boyası", "ince", "m2", 3.0m, 95m),
        new("05.04", "Doğrama (PVC pencere ve kapı)", "ince", "m2", 0.2m, 4800m),
        new("06.01", "Sıhhi tesisat ve doğalgaz", "mekanik", "goturu", 0m, 700m),
        new("06.02", "Asansör (blok başına)", "mekanik", "adet", -1m, 1450000m),
        new("07.01", "Elektrik tesisatı", "elektrik", "goturu", 0m, 550m),
        new("08.01", "Mantolama ve ısı yalıtımı", "ince", "m2", 0.6m, 650m),
        new("10.01", "Şantiye işçiliği (kendi ekip)", "genel", "goturu", 0m, 900m),
        new("10.02", "Şantiye işletme (kira, enerji, güvenlik)", "genel", "goturu", 0m, 350m),
        new("11.01", "Teminat ve banka giderleri", "genel", "goturu", 0m, 60m),
    };

    /// <summary>"III-B = 21050" biçimli birim maliyet satırı: sınıf ve tutar.</summary>
    public static readonly Regex BirimMaliyetSatiri = new(@"^\s*([IV]+-[A-D])\s*[=:]\s*([0-9.,]+)\s*$", RegexOptions.IgnoreCase);

    /// <summary>İç içe çağrı derinliği; bir kancanın açtığı kayıtlar kullanıcı denetimlerine takılmaz.</summary>
    private static readonly AsyncLocal<int> IcDerinlik = new();

    /// <summary>
    /// A weak table ties each cache to its Uygulama instance without keeping that instance alive;
    /// the cache is released with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Uygulama, BellekDurumu> Bellekler = new();

    /// <summary>Bir carinin ekstre satırı; Varlik satırın varlık adıdır.</summary>
    public sealed record CariHareket(string Tarih, string Belge, string Aciklama, decimal Borc, decimal Alacak,
        string? Vade, string Varlik, long Id);

    public sealed class NakitHaftasi
    {
        public string Bas { get; set; } = string.Empty;
        public string Bit { get; set; } = string.Empty;
        public decimal Taksit { get; set; }
        public decimal CekAlinan { get; set; }
        public decimal CekVerilen { get; set; }
        public decimal Hakedis { get; set; }
        public decimal Tedarikci { get; set; }
        public decimal Giris { get; set; }
        public decimal Cikis { get; set; }
        public decimal Net { get; set; }
        public decimal Kumulatif { get; set; }
    }

    /// <summary>
    /// Tasaron is the labour declared on approved progress payments; Bildirilen is the whole
    /// recorded labour (timesheets plus Tasaron).
    /// </summary>
    public sealed record AsgariIscilikSonucu(decimal Alan, string Sinif, decimal Birim, decimal Oran,
        decimal YapiMaliyeti, decimal Asgari, decimal Puantaj, decimal Tasaron, decimal Bildirilen,
        decimal Eksik, decimal Gosterge, decimal PrimOrani, decimal PrimFarki);
}
