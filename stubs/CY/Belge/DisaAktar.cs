// Stand-in for the CY framework (CY.Belge): exports. No PDF renderer is rebuilt: Pdf writes the
// document as a self-contained HTML file, Tablo writes a CSV (UTF-8 with BOM, ';' as Turkish Excel
// expects); both go to <Klasor>/belgeler and are opened with the shell on Windows.
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using CY.Veri;

namespace CY.Belge;

public static class DisaAktar
{
    /// <summary>Writes the document to &lt;Klasor&gt;/belgeler/&lt;dosyaAdi&gt;.html and opens it.</summary>
    public static void Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
        => Ac(Yaz(app, dosyaAdi, ".html", belge.Html(), new UTF8Encoding(false)));

    /// <summary>Writes a table to &lt;Klasor&gt;/belgeler/&lt;dosyaAdi&gt;.csv and opens it. A CSV has no
    /// sheet name, so <paramref name="baslik"/> is not written.</summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string baslik, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var sb = new StringBuilder();
        Satir(sb, basliklar);
        foreach (var s in satirlar) Satir(sb, s);
        Ac(Yaz(app, dosyaAdi, ".csv", sb.ToString(), new UTF8Encoding(true)));
    }

    static void Satir(StringBuilder sb, IEnumerable<object?> hucreler)
        => sb.Append(string.Join(";", hucreler.Select(h => Alan(Deger(h))))).Append("\r\n");

    static string Deger(object? h) => h switch
    {
        null => "",
        string s => s,
        DateTime t => t.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
        decimal or double or float => ((IFormattable)h).ToString(null, CultureInfo.InvariantCulture).Replace('.', ','),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => h.ToString() ?? ""
    };

    static string Alan(string s)
        => s.IndexOfAny([';', '"', '\n', '\r']) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;

    static string Yaz(Uygulama app, string dosyaAdi, string uzanti, string icerik, Encoding kodlama)
    {
        string klasor = Path.Combine(app.Klasor, "belgeler");
        Directory.CreateDirectory(klasor);
        string yol = Path.Combine(klasor, GuvenliAd(dosyaAdi) + uzanti);
        File.WriteAllText(yol, icerik, kodlama);
        return yol;
    }

    /// <summary>A file name valid on Windows: reserved and control characters become '_'.</summary>
    static string GuvenliAd(string ad)
    {
        var sb = new StringBuilder();
        foreach (char c in ad ?? "")
            sb.Append(c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c);
        string s = sb.ToString().Trim().TrimEnd('.');
        return s.Length == 0 ? "belge" : s;
    }

    static void Ac(string yol)
    {
        if (OperatingSystem.IsWindows())
            Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true })?.Dispose();
    }
}
