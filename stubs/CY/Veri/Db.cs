// Stand-in for the CY framework (CY.Veri): raw SQL on the application's one SQLite connection,
// with `?` parameters bound in order and nested transactions as SAVEPOINTs.
using System.Collections;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>
/// Raw SQL access. Parameters are `?` placeholders bound in order; a lone non-string collection
/// argument is the whole parameter list. Writes here run no hooks.
/// </summary>
public sealed class Db
{
    private readonly SqliteConnection baglanti;
    private readonly Dictionary<string, HashSet<string>> kolonlar = new();
    private int derinlik;

    internal Db(SqliteConnection baglanti) => this.baglanti = baglanti;

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        var liste = new List<Kayit>();
        using var komut = Komut(sql, p);
        using var r = komut.ExecuteReader();
        while (r.Read())
        {
            var k = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) k[r.GetName(i)] = r.GetValue(i);
            liste.Add(k);
        }
        return liste;
    }

    /// <summary>The first row, or null when there is none.</summary>
    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    /// <summary>First column of the first row: null when there is no row, DBNull for SQL NULL.</summary>
    public object? Deger(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        using var r = komut.ExecuteReader();
        return r.Read() ? r.GetValue(0) : null;
    }

    public string? DegerMetin(string sql, params object?[] p) => Deger(sql, p) is { } d and not DBNull ? Cevir.Metin(d) : null;
    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Deger(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Deger(sql, p));

    /// <summary>The first column of every row (null for SQL NULL).</summary>
    public List<object?> Kolon(string sql, params object?[] p)
    {
        var liste = new List<object?>();
        using var komut = Komut(sql, p);
        using var r = komut.ExecuteReader();
        while (r.Read()) liste.Add(r.IsDBNull(0) ? null : r.GetValue(0));
        return liste;
    }

    public List<long> KolonTam(string sql, params object?[] p) => Kolon(sql, p).Select(Cevir.Tam).ToList();

    /// <summary>Runs a statement; the number of rows changed.</summary>
    public int Sorgu(string sql, params object?[] p)
    {
        using var komut = Komut(sql, p);
        return komut.ExecuteNonQuery();
    }

    /// <summary>Inserts the record's keys that are columns of the table (not id); the new id.</summary>
    public long Ekle(string tablo, Kayit veri)
    {
        var alanlar = veri.Where(x => x.Key != "id" && Kolonlar(tablo).Contains(x.Key)).ToList();
        string sql = alanlar.Count == 0
            ? $"INSERT INTO `{tablo}` DEFAULT VALUES"
            : $"INSERT INTO `{tablo}` ({string.Join(", ", alanlar.Select(x => "`" + x.Key + "`"))}) VALUES ({string.Join(", ", alanlar.Select(_ => "?"))})";
        Sorgu(sql, alanlar.Select(x => x.Value).ToList());
        return DegerTam("SELECT last_insert_rowid()");
    }

    /// <summary>Updates the record's keys that are columns of the table (not id) in row <paramref name="id"/>.</summary>
    public void Guncelle(string tablo, Kayit veri, long id)
    {
        var alanlar = veri.Where(x => x.Key != "id" && Kolonlar(tablo).Contains(x.Key)).ToList();
        if (alanlar.Count == 0) return;
        var p = alanlar.Select(x => x.Value).ToList();
        p.Add(id);
        Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", alanlar.Select(x => "`" + x.Key + "` = ?"))} WHERE `id` = ?", p);
    }

    /// <summary>Runs <paramref name="fn"/> in one transaction (a SAVEPOINT, so nested calls join it); any exception rolls it back.</summary>
    public T Islem<T>(Func<T> fn)
    {
        string ad = "kayit_" + (++derinlik);
        try
        {
            Sorgu("SAVEPOINT " + ad);
            try
            {
                T sonuc = fn();
                Sorgu("RELEASE " + ad);
                return sonuc;
            }
            catch
            {
                // When SQLite has already ended the transaction itself, the original error is the one to see.
                try { Sorgu("ROLLBACK TO " + ad); Sorgu("RELEASE " + ad); }
                catch (SqliteException) { }
                throw;
            }
        }
        finally { derinlik--; }
    }

    /// <summary>The table's columns as they are in the database.</summary>
    internal HashSet<string> Kolonlar(string tablo)
    {
        if (!kolonlar.TryGetValue(tablo, out var k))
            kolonlar[tablo] = k = Kolon("SELECT `name` FROM pragma_table_info(?)", tablo).Select(Cevir.Metin).ToHashSet();
        return k;
    }

    internal void KolonlarUnut(string tablo) => kolonlar.Remove(tablo);

    private SqliteCommand Komut(string sql, object?[] p)
    {
        IEnumerable<object?> degerler = p.Length == 1 && p[0] is IEnumerable liste and not string and not byte[] ? liste.Cast<object?>() : p;
        var komut = baglanti.CreateCommand();
        int n = 0;
        foreach (var d in degerler)
            komut.Parameters.AddWithValue("$p" + ++n, d switch { null => DBNull.Value, bool b => b ? 1L : 0L, _ => d });
        komut.CommandText = Numarala(sql, n);
        return komut;
    }

    /// <summary>Turns each `?` outside quotes into $p1, $p2, … (Microsoft.Data.Sqlite binds parameters by name).</summary>
    private static string Numarala(string sql, int beklenen)
    {
        var sb = new StringBuilder(sql.Length + 16);
        char tirnak = '\0';
        int n = 0;
        foreach (char c in sql)
        {
            if (tirnak != '\0') { if (c == tirnak) tirnak = '\0'; }
            else if (c is '\'' or '"' or '`') tirnak = c;
            else if (c == '?') { sb.Append("$p").Append(++n); continue; }
            sb.Append(c);
        }
        if (n != beklenen) throw new ArgumentException($"SQL {n} parametre bekliyor, {beklenen} verildi: {sql}");
        return sb.ToString();
    }
}
