// Stand-in for the CY framework (CY.Veri): the schema read from the sector's embedded Sema.json —
// entity and field definitions (VarlikTanim, AlanTanim) and the loader.
using System.IO;
using System.Text.Json;

namespace CY.Veri;

/// <summary>An entity (table) of Sema.json.</summary>
public sealed class VarlikTanim
{
    public VarlikTanim(string ad) => Ad = ad;

    public string Ad { get; }
    /// <summary>Display field, or an SQL expression over the row's fields.</summary>
    public string? Gorunum { get; internal set; }
    /// <summary>The line entity and its column that holds this entity's id.</summary>
    public string? KalemVarlik { get; internal set; }
    public string? KalemAlan { get; internal set; }
    public IReadOnlyList<(string Ad, string Sayfa)> Islemler { get; internal set; } = [];
    public IReadOnlyDictionary<string, string> Belgeler { get; internal set; } = new OrderedDictionary<string, string>();
    public OrderedDictionary<string, AlanTanim> Alanlar { get; } = new();
    /// <summary>Auto-numbered field → prefix.</summary>
    internal Dictionary<string, string> Numaralar { get; } = new();

    public AlanTanim? Alan(string ad) => Alanlar.TryGetValue(ad, out var a) ? a : null;
}

/// <summary>A field of an entity.</summary>
public sealed class AlanTanim
{
    public AlanTanim(string ad, string tur) => (Ad, Tur) = (ad, tur);

    public string Ad { get; }
    /// <summary>metin | tarih | tam | sayi.</summary>
    public string Tur { get; }
    public bool SecimMi { get; internal set; }
    public IReadOnlyDictionary<string, string> Secenekler { get; internal set; } = new OrderedDictionary<string, string>();
    public IReadOnlyDictionary<string, string>? Renkler { get; internal set; }
    /// <summary>Takes several options, stored as a comma list ("guney,bati").</summary>
    internal bool CokluMu { get; set; }
    /// <summary>SQL expression over the same row's fields (backticked names).</summary>
    internal string? Formul { get; set; }
    /// <summary>SQL expression over the line entity's fields, summed over the lines.</summary>
    internal string? Toplam { get; set; }
    /// <summary>Default for new records ("bugun" = today).</summary>
    internal object? Varsayilan { get; set; }

    internal bool Sayisal => Tur is "tam" or "sayi";
    internal string SqlTur => Tur switch { "tam" => "INTEGER", "sayi" => "NUMERIC", _ => "TEXT" };
}

/// <summary>A sector setting of Sema.json "ayarlar": its key, label and whether it is a multi-line text.</summary>
internal sealed record AyarTanim(string Anahtar, string Etiket, bool Uzun);

/// <summary>
/// Reads Sema.json: { entity: { gorunum, numara, kalemler, islemler, belgeler, alanlar } } and the
/// sector's settings { "ayarlar": { key: label | { etiket, uzun } } }.
/// </summary>
internal static class Sema
{
    private static readonly string[] Turler = ["metin", "tarih", "tam", "sayi"];

    public static (List<VarlikTanim> Varliklar, List<AyarTanim> Ayarlar) Oku(Stream akis)
    {
        using var belge = JsonDocument.Parse(akis, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var liste = new List<VarlikTanim>();
        var ayarlar = new List<AyarTanim>();
        foreach (var v in belge.RootElement.EnumerateObject())
        {
            if (v.Name == "ayarlar")
            {
                foreach (var a in v.Value.EnumerateObject())
                    ayarlar.Add(a.Value.ValueKind == JsonValueKind.String ? new AyarTanim(a.Name, a.Value.GetString()!, false)
                        : new AyarTanim(a.Name, a.Value.GetProperty("etiket").GetString()!, a.Value.TryGetProperty("uzun", out var u) && u.GetBoolean()));
                continue;
            }
            var t = new VarlikTanim(v.Name);
            var o = v.Value;
            if (o.TryGetProperty("gorunum", out var g)) t.Gorunum = g.GetString();
            if (o.TryGetProperty("numara", out var n))
                foreach (var p in n.EnumerateObject()) t.Numaralar[p.Name] = p.Value.GetString()!;
            if (o.TryGetProperty("kalemler", out var k))
            {
                t.KalemVarlik = k.GetProperty("tablo").GetString();
                t.KalemAlan = k.GetProperty("alan").GetString();
            }
            if (o.TryGetProperty("islemler", out var i))
                t.Islemler = i.EnumerateArray().Select(x => (x.GetProperty("ad").GetString()!, x.GetProperty("sayfa").GetString()!)).ToList();
            if (o.TryGetProperty("belgeler", out var b)) t.Belgeler = Sozluk(b);
            if (o.TryGetProperty("alanlar", out var alanlar))
                foreach (var a in alanlar.EnumerateObject()) t.Alanlar.Add(a.Name, AlanOku(v.Name, a.Name, a.Value));
            // An auto-numbered field is a text column even when "alanlar" does not list it.
            foreach (var alan in t.Numaralar.Keys.Where(x => t.Alan(x) == null)) t.Alanlar.Add(alan, new AlanTanim(alan, "metin"));
            liste.Add(t);
        }
        // The line entity always has its link column, even when Sema.json does not list it.
        foreach (var t in liste.Where(x => x.KalemVarlik != null))
        {
            var kalem = liste.FirstOrDefault(x => x.Ad == t.KalemVarlik)
                ?? throw new InvalidDataException($"Sema.json: {t.Ad} kalemleri için '{t.KalemVarlik}' tanımlı değil.");
            if (kalem.Alan(t.KalemAlan!) == null) kalem.Alanlar.Add(t.KalemAlan!, new AlanTanim(t.KalemAlan!, "tam"));
        }
        return (liste, ayarlar);
    }

    private static AlanTanim AlanOku(string varlik, string ad, JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String) return new AlanTanim(ad, TurDenetle(varlik, ad, e.GetString()));
        bool secim = e.TryGetProperty("secenek", out var s);
        string tur = e.TryGetProperty("tur", out var t) ? TurDenetle(varlik, ad, t.GetString()) : secim ? "metin" : TurDenetle(varlik, ad, null);
        var a = new AlanTanim(ad, tur) { SecimMi = secim };
        if (secim) a.Secenekler = Sozluk(s);
        a.CokluMu = e.TryGetProperty("coklu", out var c) && c.GetBoolean();
        if (e.TryGetProperty("renk", out var r)) a.Renkler = Sozluk(r);
        if (e.TryGetProperty("formul", out var f)) a.Formul = f.GetString();
        if (e.TryGetProperty("toplam", out var top)) a.Toplam = top.GetString();
        if (e.TryGetProperty("varsayilan", out var vs))
            a.Varsayilan = vs.ValueKind switch
            {
                JsonValueKind.String => vs.GetString(),
                JsonValueKind.Number => vs.TryGetInt64(out long l) ? l : vs.GetDecimal(),
                JsonValueKind.True => 1L,
                JsonValueKind.False => 0L,
                _ => null,
            };
        return a;
    }

    private static string TurDenetle(string varlik, string alan, string? tur) => Turler.Contains(tur)
        ? tur!
        : throw new InvalidDataException($"Sema.json: {varlik}.{alan} için tür '{tur}' tanınmıyor (metin, tarih, tam, sayi).");

    private static OrderedDictionary<string, string> Sozluk(JsonElement e)
    {
        var d = new OrderedDictionary<string, string>();
        foreach (var p in e.EnumerateObject()) d[p.Name] = p.Value.GetString()!;
        return d;
    }
}
