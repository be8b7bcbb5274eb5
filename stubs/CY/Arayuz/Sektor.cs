// Stand-in for the CY framework (CY.Arayuz, no WPF): the sector definition a product derives from
// (ArayuzSektoru), its branding (Marka) and its screen scenarios (EkranSenaryosu).
using CY.Veri;

namespace CY.Arayuz;

/// <summary>A product built on the host: branding, texts of the start screen, and its behaviour registrations.</summary>
public abstract class ArayuzSektoru
{
    public abstract Marka Marka { get; }
    public abstract string GirisBasligi { get; }
    /// <summary>Label of the company-name field.</summary>
    public abstract string FirmaEtiketi { get; }
    /// <summary>Placeholder example for the company name.</summary>
    public abstract string FirmaOrnegi { get; }
    /// <summary>Company name used with the demo data.</summary>
    public abstract string DemoFirmaAdi { get; }

    /// <summary>Called once when a database is opened, with the registry to fill.</summary>
    public abstract void Davranislar(Davranis d);

    /// <summary>Ready-made screens (a page "s:&lt;id&gt;" or a report "r:&lt;id&gt;" with parameters); none by default.</summary>
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) => [];
}

/// <summary>Branding of a product.</summary>
public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>"icon|text" lines of the start screen.</summary>
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = [];
}

/// <summary>One ready-made screen: its id, target ("s:&lt;page&gt;" or "r:&lt;report&gt;") and page parameters (an anonymous object).</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler = null);
