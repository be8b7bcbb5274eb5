// Stand-in for the CY framework (CY.Belge): BelgeYazici builds a printable, self-contained HTML
// document (A4, inline CSS). Each call appends one HTML fragment in call order; Html() puts the
// header (company, title, subtitle, number, date) above them. Text is HTML-escaped and **x** is bold.
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace CY.Belge;

public sealed class BelgeYazici
{
    readonly List<string> parcalar = new();
    readonly string? firma, baslik, altBaslik, belgeNo;
    readonly DateTime tarih;

    internal BelgeYazici(string? firma, string? baslik, string? altBaslik, string? belgeNo, DateTime tarih)
    {
        this.firma = firma; this.baslik = baslik; this.altBaslik = altBaslik; this.belgeNo = belgeNo; this.tarih = tarih;
    }

    /// <summary>One info box: a title and its lines (null/blank lines skipped).</summary>
    public void Kutu(string baslik, params string?[] satirlar) => parcalar.Add(KutuHtml(baslik, satirlar));

    /// <summary>Info boxes side by side.</summary>
    public void Kutular(params KutuIcerigi[] kutular)
    {
        if (kutular.Length == 0) return;
        var sb = new StringBuilder("<table class=\"yan\"><tr>");
        foreach (var k in kutular)
            sb.Append($"<td style=\"width:{100 / kutular.Length}%\">{KutuHtml(k.Baslik, k.Satirlar)}</td>");
        parcalar.Add(sb.Append("</tr></table>").ToString());
    }

    /// <summary>Label/value table with <paramref name="sutun"/> label/value pairs per row.</summary>
    public void TanimTablosu(IEnumerable<(string, string)> satirlar, int sutun = 2)
    {
        var liste = satirlar.ToList();
        if (liste.Count == 0) return;
        sutun = Math.Max(1, sutun);
        var sb = new StringBuilder("<table class=\"tanim\">");
        for (int i = 0; i < liste.Count; i += sutun)
        {
            sb.Append("<tr>");
            for (int j = i; j < i + sutun; j++)
                sb.Append(j < liste.Count ? $"<th>{Metin(liste[j].Item1)}</th><td>{Metin(liste[j].Item2)}</td>" : "<th></th><td></td>");
            sb.Append("</tr>");
        }
        parcalar.Add(sb.Append("</table>").ToString());
    }

    /// <summary>Right-aligned totals; the last of several rows is emphasised.</summary>
    public void Toplamlar(params IEnumerable<(string, string)> satirlar)
    {
        var liste = satirlar.ToList();
        if (liste.Count == 0) return;
        var sb = new StringBuilder("<table class=\"toplam\">");
        for (int i = 0; i < liste.Count; i++)
            sb.Append(i == liste.Count - 1 && liste.Count > 1 ? "<tr class=\"son\">" : "<tr>")
              .Append($"<th>{Metin(liste[i].Item1)}</th><td>{Metin(liste[i].Item2)}</td></tr>");
        parcalar.Add(sb.Append("</table>").ToString());
    }

    /// <summary>Small print.</summary>
    public void Not(string metin) { if (!Bos(metin)) parcalar.Add($"<p class=\"not\">{Metin(metin)}</p>"); }

    /// <summary>Body paragraph.</summary>
    public void Paragraf(string metin) { if (!Bos(metin)) parcalar.Add($"<p>{Metin(metin)}</p>"); }

    /// <summary>Titled long text; nothing when the text is null or blank.</summary>
    public void UzunMetin(string baslik, string? metin)
    {
        if (!Bos(metin)) parcalar.Add($"<div class=\"uzun\"><h3>{Metin(baslik)}</h3><p>{Metin(metin)}</p></div>");
    }

    /// <summary>Section heading.</summary>
    public void Bolum(string baslik) => parcalar.Add($"<h2>{Metin(baslik)}</h2>");

    /// <summary>Image from a file, embedded as a data URI; width (and height) in px.</summary>
    public void Gorsel(string yol, float genislik, float? yukseklik = null, Hiza hiza = Hiza.Sol)
    {
        string yer = hiza == Hiza.Orta ? "center" : "left";
        string ad = Kac(Path.GetFileName(yol));
        string ic;
        if (File.Exists(yol))
        {
            string tur = Path.GetExtension(yol).ToLowerInvariant() switch
            {
                ".png" => "image/png", ".gif" => "image/gif", ".webp" => "image/webp",
                ".bmp" => "image/bmp", ".svg" => "image/svg+xml", _ => "image/jpeg"
            };
            string boy = yukseklik is float y ? $"height:{Px(y)}px;object-fit:cover" : "height:auto";
            ic = $"<img src=\"data:{tur};base64,{Convert.ToBase64String(File.ReadAllBytes(yol))}\" alt=\"{ad}\" style=\"width:{Px(genislik)}px;{boy}\">";
        }
        else ic = $"<span class=\"not\">Görsel bulunamadı: {ad}</span>";
        parcalar.Add($"<div class=\"gorsel\" style=\"text-align:{yer}\">{ic}</div>");
    }

    /// <summary>Two columns, each written by its own action into a column writer.</summary>
    public void IkiSutun(Action<BelgeYazici> sol, Action<BelgeYazici> sag)
    {
        var a = new BelgeYazici(null, null, null, null, tarih);
        var b = new BelgeYazici(null, null, null, null, tarih);
        sol(a);
        sag(b);
        parcalar.Add($"<table class=\"yan\"><tr><td style=\"width:50%\">{a.Govde()}</td><td style=\"width:50%\">{b.Govde()}</td></tr></table>");
    }

    /// <summary>Empty filler.</summary>
    public void Bosluk() => parcalar.Add("<div class=\"bosluk\">&nbsp;</div>");

    /// <summary>A row of signature blocks.</summary>
    public void Imzalar(params Imza[] imzalar)
    {
        if (imzalar.Length == 0) return;
        var sb = new StringBuilder("<table class=\"imza\"><tr>");
        foreach (var i in imzalar)
            sb.Append($"<td style=\"width:{100 / imzalar.Length}%\"><div class=\"unvan\">{Metin(i.Unvan)}</div>")
              .Append($"<div>{Dolu(i.Ad)}</div><div class=\"cizgi\"></div><div class=\"aciklama\">{Dolu(i.Aciklama)}</div></td>");
        parcalar.Add(sb.Append("</tr></table>").ToString());
    }

    /// <summary>The whole printable document.</summary>
    public string Html()
    {
        var sb = new StringBuilder("<!DOCTYPE html>\n<html lang=\"tr\">\n<head>\n<meta charset=\"utf-8\">\n");
        sb.Append($"<title>{Kac(baslik)}{(string.IsNullOrEmpty(belgeNo) ? "" : " — " + Kac(belgeNo))}</title>\n<style>{Stil}</style>\n</head>\n<body>\n");
        sb.Append("<table class=\"ust\"><tr><td>");
        if (!Bos(firma)) sb.Append($"<div class=\"firma\">{Metin(firma)}</div>");
        sb.Append($"<h1>{Metin(baslik)}</h1>");
        if (!Bos(altBaslik)) sb.Append($"<div class=\"alt\">{Metin(altBaslik)}</div>");
        sb.Append("</td><td class=\"sag\">");
        if (!Bos(belgeNo)) sb.Append($"<div>No: <b>{Kac(belgeNo)}</b></div>");
        sb.Append($"<div>Tarih: {tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)}</div></td></tr></table>\n");
        return sb.Append(Govde()).Append("\n</body>\n</html>\n").ToString();
    }

    internal void Tablo(IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string?>> satirlar, IEnumerable<int>? sagaYasli, IReadOnlyList<string?>? alt)
    {
        var sag = new HashSet<int>(sagaYasli ?? []);
        var sb = new StringBuilder("<table class=\"liste\"><thead>");
        Satir(sb, "th", basliklar);
        sb.Append("</thead><tbody>");
        foreach (var s in satirlar) Satir(sb, "td", s);
        sb.Append("</tbody>");
        if (alt != null) { sb.Append("<tfoot>"); Satir(sb, "td", alt); sb.Append("</tfoot>"); }
        parcalar.Add(sb.Append("</table>").ToString());

        void Satir(StringBuilder hedef, string etiket, IReadOnlyList<string?> hucreler)
        {
            hedef.Append("<tr>");
            for (int i = 0; i < Math.Max(basliklar.Count, hucreler.Count); i++)
                hedef.Append($"<{etiket}{(sag.Contains(i) ? " class=\"sag\"" : "")}>{(i < hucreler.Count ? Metin(hucreler[i]) : "")}</{etiket}>");
            hedef.Append("</tr>");
        }
    }

    internal string Govde() => string.Join("\n", parcalar);

    string KutuHtml(string baslik, IEnumerable<string?> satirlar)
    {
        var sb = new StringBuilder($"<div class=\"kutu\"><div class=\"kb\">{Metin(baslik)}</div>");
        foreach (var s in satirlar)
            if (!Bos(s)) sb.Append($"<div>{Metin(s)}</div>");
        return sb.Append("</div>").ToString();
    }

    static readonly Regex Kalin = new(@"\*\*(.*?)\*\*", RegexOptions.Singleline);

    static bool Bos(string? metin) => string.IsNullOrWhiteSpace(metin?.Replace("**", ""));

    /// <summary>Escaped text with **bold** and line breaks.</summary>
    static string Metin(string? metin)
        => string.IsNullOrEmpty(metin) ? "" : Kalin.Replace(Kac(metin), "<b>$1</b>").Replace("\r\n", "\n").Replace("\n", "<br>");

    static string Dolu(string? metin) => Bos(metin) ? "&nbsp;" : Metin(metin);

    static string Kac(string? s)
        => s == null ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    static string Px(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);

    const string Stil = """
        @page { size: A4; margin: 14mm 12mm; }
        body { font-family: "Segoe UI", Arial, sans-serif; font-size: 10pt; color: #222; max-width: 186mm; margin: 0 auto; }
        table { border-collapse: collapse; width: 100%; margin: 6px 0; page-break-inside: auto; }
        tr { page-break-inside: avoid; }
        td, th { vertical-align: top; text-align: left; }
        .ust { border-bottom: 2px solid #333; margin-bottom: 10px; }
        .ust td { padding: 0 0 6px 0; }
        .ust .sag { text-align: right; white-space: nowrap; font-size: 9pt; }
        .firma { font-size: 9pt; color: #555; text-transform: uppercase; letter-spacing: .5px; }
        h1 { font-size: 16pt; margin: 2px 0; }
        .alt { font-size: 10pt; color: #444; }
        h2 { font-size: 12pt; margin: 14px 0 4px; border-bottom: 1px solid #999; }
        h3 { font-size: 10pt; margin: 8px 0 2px; }
        .yan > tbody > tr > td { padding: 0 4px; }
        .kutu { border: 1px solid #bbb; border-radius: 3px; padding: 6px 8px; margin: 4px 0; }
        .kb { font-size: 8pt; color: #666; text-transform: uppercase; margin-bottom: 3px; }
        .tanim th { width: 18%; color: #555; font-weight: normal; padding: 3px 6px; border-bottom: 1px solid #ddd; }
        .tanim td { padding: 3px 6px; border-bottom: 1px solid #ddd; }
        .liste th { background: #eee; border: 1px solid #bbb; padding: 3px 5px; font-size: 9pt; }
        .liste td { border: 1px solid #ccc; padding: 3px 5px; font-size: 9pt; }
        .liste tfoot td { font-weight: bold; background: #f5f5f5; }
        .liste .sag { text-align: right; white-space: nowrap; }
        .toplam { width: auto; margin-left: auto; min-width: 45%; }
        .toplam th { font-weight: normal; text-align: right; padding: 2px 10px; }
        .toplam td { text-align: right; padding: 2px 4px; white-space: nowrap; }
        .toplam .son th, .toplam .son td { font-weight: bold; border-top: 1.5px solid #333; }
        .not { font-size: 8pt; color: #555; }
        p { margin: 5px 0; text-align: justify; }
        .uzun p { white-space: normal; }
        .gorsel { margin: 4px 0; }
        .bosluk { height: 12px; }
        .imza { margin-top: 24px; page-break-inside: avoid; }
        .imza td { text-align: center; padding: 0 10px; }
        .imza .unvan { font-weight: bold; }
        .imza .cizgi { border-bottom: 1px solid #333; height: 48px; margin: 0 10%; }
        .imza .aciklama { font-size: 8pt; color: #666; }
        """;
}
