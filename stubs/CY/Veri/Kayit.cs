// Stand-in for the CY framework (CY.Veri): the record (Kayit), the list filter (Kosul), save options
// and the business-rule errors (Hata, DogrulamaHatasi).
using System.Collections;

namespace CY.Veri;

/// <summary>A string-keyed record. Missing keys read as null; typed getters never throw.</summary>
public sealed class Kayit : IEnumerable<KeyValuePair<string, object?>>
{
    private readonly Dictionary<string, object?> degerler = new();

    public object? this[string alan]
    {
        get => degerler.TryGetValue(alan, out var d) ? d : null;
        set => degerler[alan] = value is DBNull ? null : value;
    }

    public long Id => Tam("id");
    public bool ContainsKey(string alan) => degerler.ContainsKey(alan);
    public bool Remove(string alan) => degerler.Remove(alan);

    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Bos(alan) && !Cevir.SayisalMi(this[alan]) ? null : Metin(alan);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public decimal? OndalikVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Ondalik(alan) : null;
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public long? TamVeyaNull(string alan) => Cevir.SayisalMi(this[alan]) ? Tam(alan) : null;
    public bool Bool(string alan) => Cevir.Bool(this[alan]);

    /// <summary>True for null, blank text and numeric zero.</summary>
    public bool Bos(string alan) => this[alan] switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        bool b => !b,
        var d => Cevir.SayisalMi(d) && Cevir.Ondalik(d) == 0m,
    };

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, d) in degerler) k[a] = d;
        return k;
    }

    /// <summary>Lays <paramref name="diger"/>'s values over this record and returns it.</summary>
    public Kayit Birlestir(Kayit diger)
    {
        foreach (var (a, d) in diger) this[a] = d;
        return this;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => degerler.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// A WHERE condition: ["alan"] = v (equality, IN for a collection, IS NULL for null),
/// ["alan op"] = v with op one of != &lt;&gt; &gt; &lt; &gt;= &lt;= LIKE, Add(raw SQL); parts are ANDed.
/// </summary>
public sealed class Kosul : IEnumerable<string>
{
    private readonly List<(string Anahtar, object? Deger)> alanlar = new();
    private readonly List<string> ham = new();
    private static readonly string[] Islecler = ["=", "!=", "<>", ">", "<", ">=", "<=", "LIKE"];

    public object? this[string anahtar]
    {
        set
        {
            int i = alanlar.FindIndex(x => x.Anahtar == anahtar);
            if (i >= 0) alanlar[i] = (anahtar, value);
            else alanlar.Add((anahtar, value));
        }
    }

    public void Add(string hamSql) => ham.Add(hamSql);

    public static Kosul operator +(Kosul a, Kosul b)
    {
        var k = new Kosul();
        foreach (var x in a.alanlar.Concat(b.alanlar)) k.alanlar.Add(x);
        k.ham.AddRange(a.ham);
        k.ham.AddRange(b.ham);
        return k;
    }

    /// <summary>The condition as SQL (without WHERE; "" when empty) and its parameters.</summary>
    internal string Sql(List<object?> parametreler)
    {
        var parcalar = new List<string>();
        foreach (var (anahtar, deger) in alanlar)
        {
            string[] p = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string alan = p[0].Contains('`') || p[0].Contains('.') ? p[0] : "`" + p[0] + "`";
            string islec = p.Length > 1 ? p[1].Trim().ToUpperInvariant() : "=";
            if (!Islecler.Contains(islec)) throw new ArgumentException("Kosul: bilinmeyen işleç: " + anahtar);
            bool degil = islec is "!=" or "<>";
            if (deger is IEnumerable liste and not string)
            {
                var ogeler = liste.Cast<object?>().ToList();
                if (ogeler.Count == 0) { parcalar.Add(degil ? "1" : "0"); continue; }
                parcalar.Add(alan + (degil ? " NOT IN (" : " IN (") + string.Join(", ", ogeler.Select(_ => "?")) + ")");
                parametreler.AddRange(ogeler);
            }
            else if (deger is null && (islec == "=" || degil))
                parcalar.Add(alan + (degil ? " IS NOT NULL" : " IS NULL"));
            else
            {
                parcalar.Add(alan + " " + islec + " ?");
                parametreler.Add(deger);
            }
        }
        parcalar.AddRange(ham.Select(h => "(" + h + ")"));
        return string.Join(" AND ", parcalar);
    }

    public IEnumerator<string> GetEnumerator() => ham.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Save options: Sessiz = no success notification; Denetim = false skips validation (hooks still run).</summary>
public sealed class KaydetSecenek
{
    public bool Sessiz { get; init; }
    public bool Denetim { get; init; } = true;
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true };
    public static KaydetSecenek DenetimsizSecenek { get; } = new() { Denetim = false };
}

/// <summary>A business-rule error: aborts a save or delete and reaches the caller unchanged.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Validation failed; <see cref="Hatalar"/> maps each field to its message.</summary>
public sealed class DogrulamaHatasi : Hata
{
    public IDictionary<string, string> Hatalar { get; }

    public DogrulamaHatasi(IDictionary<string, string> hatalar) : base(string.Join(" ", hatalar.Values)) => Hatalar = hatalar;
}
