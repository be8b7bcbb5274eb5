// Stand-in for the CY framework (CY.Veri): Turkish formatting and yyyy-MM-dd date helpers (Tr),
// loose value conversion (Cevir), the clock (Saat), date parsing (Alan) and random demo data (Demo).
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Converts boxed values (long, int, decimal, double, string, bool, DBNull, null).</summary>
public static class Cevir
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Invariant text; "" for null.</summary>
    public static string Metin(object? d) => d switch
    {
        null or DBNull => "",
        string s => s,
        bool b => b ? "1" : "0",
        double x => x.ToString("R", Inv),
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        IFormattable f => f.ToString(null, Inv),
        _ => d.ToString() ?? "",
    };

    /// <summary>The value as a decimal; 0 for null or non-numeric text.</summary>
    public static decimal Ondalik(object? d) => d switch
    {
        null or DBNull => 0m,
        decimal m => m,
        double x => double.IsFinite(x) ? (decimal)x : 0m,
        float x => float.IsFinite(x) ? (decimal)x : 0m,
        bool b => b ? 1m : 0m,
        string s => Tr.SayiCoz(s) ?? 0m,
        _ => SayisalMi(d) ? ((IConvertible)d).ToDecimal(Inv) : 0m,
    };

    /// <summary>The value as a whole number (decimals truncated); 0 for null or non-numeric text.</summary>
    public static long Tam(object? d) => d is long l ? l : (long)decimal.Truncate(Ondalik(d));

    public static bool Bool(object? d) => d switch
    {
        null or DBNull => false,
        bool b => b,
        string s => s.Trim().ToLowerInvariant() is "true" or "evet" or "on" || (SayisalMi(s) && Ondalik(s) != 0m),
        _ => Ondalik(d) != 0m,
    };

    /// <summary>True for a number or numeric text.</summary>
    public static bool SayisalMi(object? d) => d switch
    {
        null or DBNull or bool => false,
        string s => Tr.SayiCoz(s) != null,
        double x => double.IsFinite(x),
        _ => d is IConvertible c && c.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal,
    };
}

/// <summary>The clock.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

/// <summary>Field helpers.</summary>
public static class Alan
{
    private static readonly string[] Bicimler =
        ["yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm:ss"];

    /// <summary>Date text (yyyy-MM-dd, dd.MM.yyyy, dd/MM/yyyy, with or without time) → "yyyy-MM-dd"; null when empty or unreadable.</summary>
    public static string? TarihCoz(string metin) => Tr.Coz(metin) is DateTime t ? t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;

    internal static DateTime? Oku(string? metin) =>
        DateTime.TryParseExact(metin?.Trim(), Bicimler, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : null;
}

/// <summary>Turkish formatting; every date that goes in or comes out is "yyyy-MM-dd" text.</summary>
public static class Tr
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly NumberFormatInfo TrSayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "." };
    private static readonly string[] Aylar = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];
    private static readonly string[] Gunler = ["Pazar", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi"];

    internal static DateTime? Coz(object? tarih) => tarih is DateTime t ? t : Alan.Oku(Cevir.Metin(tarih));
    private static string Iso(DateTime t) => t.ToString("yyyy-MM-dd", Inv);

    public static string Bugun() => Iso(Saat.Bugun);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    public static string AyBasi() => Iso(new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1));
    public static string HaftaBasi() => Iso(Saat.Bugun.AddDays(1 - IsoGun(Saat.Bugun)));
    public static string AyAdi(int ay) => ay is >= 1 and <= 12 ? Aylar[ay - 1] : "";

    /// <summary>ISO weekday: 1 = Monday … 7 = Sunday.</summary>
    public static int IsoGun(DateTime t) => ((int)t.DayOfWeek + 6) % 7 + 1;

    /// <summary>Days from <paramref name="bas"/> to <paramref name="bit"/> (bit − bas); 0 when either is unreadable.</summary>
    public static int GunFarki(string bas, string bit) =>
        Coz(bas) is DateTime a && Coz(bit) is DateTime b ? (int)(b.Date - a.Date).TotalDays : 0;

    /// <summary>Adds days, weeks, months or years ("day", "week", "month", "year" or gun/hafta/ay/yil).</summary>
    public static DateTime SureEkle(DateTime t, int miktar, string birim) => birim.ToLowerInvariant() switch
    {
        "day" or "days" or "gun" => t.AddDays(miktar),
        "week" or "weeks" or "hafta" => t.AddDays(7 * miktar),
        "month" or "months" or "ay" => t.AddMonths(miktar),
        "year" or "years" or "yil" => t.AddYears(miktar),
        _ => throw new ArgumentException("Bilinmeyen süre birimi: " + birim),
    };

    /// <summary>The date moved by <paramref name="miktar"/> units, as "yyyy-MM-dd"; "" for an unreadable date.</summary>
    public static string TarihEkle(object? tarih, int miktar, string birim = "day") =>
        Coz(tarih) is DateTime t ? Iso(SureEkle(t, miktar, birim)) : "";

    /// <summary>Display date dd.MM.yyyy; "" for empty; unreadable text comes back as it is.</summary>
    public static string TarihBicim(object? tarih) => Coz(tarih) is DateTime t ? t.ToString("dd.MM.yyyy", Inv) : Cevir.Metin(tarih);

    public static string TarihSaatBicim(object? tarih)
    {
        if (Coz(tarih) is not DateTime t) return Cevir.Metin(tarih);
        bool saatli = tarih is DateTime || Cevir.Metin(tarih).Trim().Length > 10;
        return t.ToString(saatli ? "dd.MM.yyyy HH:mm" : "dd.MM.yyyy", Inv);
    }

    /// <summary>"5 Ocak 2025", with the weekday: "5 Ocak 2025 Pazar".</summary>
    public static string TarihUzun(object? tarih, bool gunAdi = false) => Coz(tarih) is DateTime t
        ? t.Day + " " + Aylar[t.Month - 1] + " " + t.Year + (gunAdi ? " " + Gunler[(int)t.DayOfWeek] : "")
        : Cevir.Metin(tarih);

    /// <summary>Money in Turkish format, 2 decimals: "4.812,36"; with a symbol "₺4.812,36", "-₺12,50".</summary>
    public static string ParaBicim(object? tutar, string? simge = null)
    {
        decimal d = Math.Round(Cevir.Ondalik(tutar), 2, MidpointRounding.AwayFromZero);
        return (d < 0 ? "-" : "") + simge + Math.Abs(d).ToString("#,##0.00", TrSayi);
    }

    /// <summary>Turkish format with thousands dots and exactly <paramref name="basamak"/> decimals.</summary>
    public static string SayiBicim(decimal sayi, int basamak) =>
        Math.Round(sayi, basamak, MidpointRounding.AwayFromZero).ToString("#,##0" + (basamak > 0 ? "." + new string('0', basamak) : ""), TrSayi);

    /// <summary>Turkish format with at most <paramref name="basamak"/> decimals, trailing zeros dropped: 12,5 · 1.200.</summary>
    public static string SayiKisa(object? sayi, int basamak = 2) =>
        Math.Round(Cevir.Ondalik(sayi), basamak, MidpointRounding.AwayFromZero).ToString("#,##0." + new string('#', basamak), TrSayi);

    /// <summary>
    /// Number text → decimal; null when unreadable. Accepts "1234.5", "1.234,5", "1,234.5", "12,5", "₺1.000";
    /// with both separators the last one is the decimal mark; a lone comma is decimal; several dots are thousands,
    /// and so is a lone dot that groups three digits after one to three ("1.500", "250.000"; not "0.500").
    /// </summary>
    public static decimal? SayiCoz(string? metin)
    {
        string s = (metin ?? "").Replace("₺", "").Replace("TL", "").Replace(" ", "").Replace("\u00a0", "").Trim();
        if (s.Length == 0) return null;
        int nokta = s.LastIndexOf('.'), virgul = s.LastIndexOf(',');
        if (nokta >= 0 && virgul >= 0)
            s = nokta > virgul ? s.Replace(",", "") : s.Replace(".", "").Replace(',', '.');
        else if (virgul >= 0)
            s = s.Count(c => c == ',') > 1 ? s.Replace(",", "") : s.Replace(',', '.');
        else if (s.Count(c => c == '.') > 1 || System.Text.RegularExpressions.Regex.IsMatch(s, @"^[+-]?[1-9][0-9]{0,2}\.[0-9]{3}$"))
            s = s.Replace(".", "");
        return decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Inv, out var d) ? d : null;
    }

    /// <summary>File-name slug: Turkish letters folded to ASCII, lower case, other characters become <paramref name="ayrac"/>.</summary>
    public static string KisaAdYap(string metin, string ayrac = "-")
    {
        var sb = new StringBuilder();
        bool bosluk = false;
        foreach (char c0 in metin ?? "")
        {
            char c = c0 switch
            {
                'ı' or 'I' or 'İ' => 'i', 'ğ' or 'Ğ' => 'g', 'ü' or 'Ü' => 'u', 'ş' or 'Ş' => 's',
                'ö' or 'Ö' => 'o', 'ç' or 'Ç' => 'c', _ => char.ToLowerInvariant(c0),
            };
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
            {
                if (bosluk && sb.Length > 0) sb.Append(ayrac);
                sb.Append(c);
                bosluk = false;
            }
            else bosluk = true;
        }
        return sb.ToString();
    }

    /// <summary>At most <paramref name="uzunluk"/> characters; a cut text ends with "…".</summary>
    public static string Kisalt(string metin, int uzunluk) =>
        metin.Length <= uzunluk ? metin : metin[..Math.Max(0, uzunluk - 1)].TrimEnd() + "…";

    private static string Rakamlar(string? tel) => new((tel ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>Turkish phone display "0532 123 45 67"; other numbers come back trimmed.</summary>
    public static string TelefonBicim(string? tel)
    {
        string r = Rakamlar(tel);
        if (r.Length == 12 && r.StartsWith("90")) r = r[2..];
        if (r.Length == 11 && r[0] == '0') r = r[1..];
        return r.Length == 10 ? $"0{r[..3]} {r[3..6]} {r[6..8]} {r[8..]}" : (tel ?? "").Trim();
    }

    /// <summary>Digits only with the 90 country code (for wa.me links).</summary>
    public static string TelefonUluslararasi(string tel)
    {
        string r = Rakamlar(tel);
        if (r.Length == 11 && r[0] == '0') return "90" + r[1..];
        return r.Length == 10 ? "90" + r : r;
    }

    private static readonly string[] Birler = ["", "bir", "iki", "üç", "dört", "beş", "altı", "yedi", "sekiz", "dokuz"];
    private static readonly string[] Onlar = ["", "on", "yirmi", "otuz", "kırk", "elli", "altmış", "yetmiş", "seksen", "doksan"];
    private static readonly string[] Binler = ["", "bin", "milyon", "milyar", "trilyon", "katrilyon"];

    private static string Kelime(long n)
    {
        if (n == 0) return "sıfır";
        var parcalar = new List<string>();
        for (int g = 0; n > 0; g++, n /= 1000)
        {
            int u = (int)(n % 1000);
            if (u == 0) continue;
            var p = new List<string>();
            if (u / 100 > 1) p.Add(Birler[u / 100]);
            if (u / 100 > 0) p.Add("yüz");
            if (u / 10 % 10 > 0) p.Add(Onlar[u / 10 % 10]);
            if (u % 10 > 0 && !(g == 1 && u == 1)) p.Add(Birler[u % 10]);
            if (g > 0) p.Add(Binler[g]);
            parcalar.Insert(0, string.Join(" ", p));
        }
        return string.Join(" ", parcalar);
    }

    /// <summary>The amount in Turkish words: "Yirmi yedi bin altı yüz Türk lirası elli kuruş".</summary>
    public static string Yaziyla(object? tutar)
    {
        decimal d = Math.Round(Cevir.Ondalik(tutar), 2, MidpointRounding.AwayFromZero);
        long lira = (long)decimal.Truncate(Math.Abs(d)), kurus = (long)((Math.Abs(d) - lira) * 100);
        string s = (d < 0 ? "eksi " : "") + Kelime(lira) + " Türk lirası" + (kurus > 0 ? " " + Kelime(kurus) + " kuruş" : "");
        return (s[0] == 'i' ? "İ" : char.ToUpperInvariant(s[0]).ToString()) + s[1..];
    }
}

/// <summary>Random demo data (different on every run).</summary>
public static class Demo
{
    private static Random R => Random.Shared;
    private static readonly string[] Adlar = ["Ahmet", "Mehmet", "Mustafa", "Ali", "Hüseyin", "Emre", "Burak", "Murat", "Ayşe", "Fatma", "Zeynep", "Elif", "Merve", "Esra", "Selin", "Deniz"];
    private static readonly string[] Soyadlar = ["Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Aydın", "Öztürk", "Arslan", "Doğan", "Koç", "Kurt", "Özdemir", "Polat"];
    private static readonly string[] Mahalleler = ["Cumhuriyet", "Atatürk", "Yeni", "Fatih", "Yıldız", "Barış", "Gazi", "İstiklal"];
    private static readonly string[] Sokaklar = ["Çınar", "Lale", "Menekşe", "Papatya", "Zeytin", "Çamlık", "Güneş", "Pınar"];

    public static long Sayi(long min, long max) => R.NextInt64(min, max + 1);
    public static bool Olasilik(int yuzde) => R.Next(100) < yuzde;
    public static T Sec<T>(T[] secenekler) => secenekler[R.Next(secenekler.Length)];
    private static string Rakam(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => (char)('0' + R.Next(10))));

    public static string AdSoyad() => Sec(Adlar) + " " + Sec(Soyadlar);
    public static string Adres(string il) => $"{Sec(Mahalleler)} Mah. {Sec(Sokaklar)} Sk. No: {Sayi(1, 120)}, {il}";
    public static string Eposta(string adSoyad) => Tr.KisaAdYap(adSoyad, ".") + "@ornek.example";
    public static string Telefon() => Tr.TelefonBicim("05" + Sec(new[] { "32", "33", "35", "42", "44", "55" }) + Rakam(7));

    /// <summary>"HH:mm" between the two hours.</summary>
    public static string Saat(int minSaat, int maxSaat)
    {
        long dk = Sayi(minSaat * 60, maxSaat * 60);
        return $"{dk / 60:00}:{dk % 60:00}";
    }

    public static string Plaka(string ilKodu)
    {
        const string harfler = "ABCDEFGHJKLMNPRSTUVYZ";
        return $"{ilKodu} {harfler[R.Next(harfler.Length)]}{harfler[R.Next(harfler.Length)]} {Sayi(100, 9999)}";
    }

    /// <summary>A Turkish IBAN with valid check digits (TR + 24 digits).</summary>
    public static string Iban()
    {
        string bban = Rakam(5) + "0" + Rakam(16);
        int mod = 0;
        foreach (char c in bban + "292700") mod = (mod * 10 + (c - '0')) % 97;
        return $"TR{98 - mod:00}{bban}";
    }

    /// <summary>An 11-digit T.C. identity number that passes the checksum.</summary>
    public static string Tckn()
    {
        var d = new int[11];
        d[0] = R.Next(1, 10);
        for (int i = 1; i < 9; i++) d[i] = R.Next(10);
        d[9] = (((d[0] + d[2] + d[4] + d[6] + d[8]) * 7 - (d[1] + d[3] + d[5] + d[7])) % 10 + 10) % 10;
        d[10] = d.Take(10).Sum() % 10;
        return string.Concat(d);
    }

    /// <summary>A 10-digit tax number that passes the checksum.</summary>
    public static string Vkn()
    {
        var d = Enumerable.Range(0, 9).Select(_ => R.Next(10)).ToArray();
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            int t = (d[i] + 9 - i) % 10;
            int v = t * (1 << (9 - i)) % 9;
            toplam += t != 0 && v == 0 ? 9 : v;
        }
        return string.Concat(d) + (10 - toplam % 10) % 10;
    }
}
