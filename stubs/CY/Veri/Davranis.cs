// Stand-in for the CY framework (CY.Veri): the behaviour registry a sector fills in Davranislar
// (hooks, virtual fields, defaults, pages, reports, documents, demo, self-tests) and the page context.
using CY.Belge;

namespace CY.Veri;

/// <summary>
/// The registry handed to ArayuzSektoru.Davranislar. The host reads the public get-only properties;
/// Uygulama runs the save and delete hooks.
/// </summary>
public sealed class Davranis
{
    public Dictionary<string, OrderedDictionary<string, Func<Kayit, Uygulama, object?>>> Sanallar { get; } = new();
    public Dictionary<string, Func<Uygulama, Kosul?>> ListeKosullari { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, object?>> DetayEkler { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, string?>> SatirRenkleri { get; } = new();
    public Dictionary<string, Dictionary<string, Func<Uygulama, object?>>> Varsayilanlar { get; } = new();
    public Dictionary<(string Varlik, int Islem), Func<Kayit, Uygulama, bool>> IslemKosullari { get; } = new();
    public SortedDictionary<int, Func<Uygulama, object?>> Panolar { get; } = new();
    public OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Sayfalar { get; } = new();
    public OrderedDictionary<string, Func<Uygulama, SayfaBaglami, object?>> Raporlar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> BelgeYazicilari { get; } = new();
    public Action<Uygulama>? DemoYukleyici { get; private set; }
    public OrderedDictionary<string, Action<Uygulama>> Testler { get; } = new();

    internal Dictionary<string, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>> KaydetOnceler { get; } = new();
    internal Dictionary<string, Action<Kayit, Kayit?, Uygulama, List<Kayit>?>> KaydetSonralar { get; } = new();
    internal Dictionary<string, Action<Kayit, Uygulama>> SilOnceler { get; } = new();
    internal Dictionary<string, Action<Kayit, Uygulama>> SilSonralar { get; } = new();

    /// <summary>A computed field, evaluated on every read (Bul, Listele, Kalemler); never stored.</summary>
    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> hesapla)
    {
        if (!Sanallar.TryGetValue(varlik, out var d)) Sanallar[varlik] = d = new();
        d[alan] = hesapla;
    }

    public void Varsayilan(string varlik, string alan, Func<Uygulama, object?> fn)
    {
        if (!Varsayilanlar.TryGetValue(varlik, out var d)) Varsayilanlar[varlik] = d = new();
        d[alan] = fn;
    }

    /// <summary>Before a save: gets (record, stored record or null, app, lines or null), returns the record to save; a Hata refuses.</summary>
    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> fn) => KaydetOnceler[varlik] = fn;
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> fn) => KaydetSonralar[varlik] = fn;
    public void SilOnce(string varlik, Action<Kayit, Uygulama> fn) => SilOnceler[varlik] = fn;
    public void SilSonra(string varlik, Action<Kayit, Uygulama> fn) => SilSonralar[varlik] = fn;

    public void ListeKosul(string varlik, Func<Uygulama, Kosul?> fn) => ListeKosullari[varlik] = fn;
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> fn) => DetayEkler[varlik] = fn;
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> fn) => SatirRenkleri[varlik] = fn;
    public void IslemKosulu(string varlik, int islem, Func<Kayit, Uygulama, bool> fn) => IslemKosullari[(varlik, islem)] = fn;
    public void PanoOzel(int sira, Func<Uygulama, object?> fn) => Panolar[sira] = fn;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object?> fn) => Sayfalar[ad] = fn;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object?> fn) => Raporlar[ad] = fn;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> fn) => BelgeKosullari[belge] = fn;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> fn) => BelgeYazicilari[belge] = fn;
    public void Demo(Action<Uygulama> fn) => DemoYukleyici = fn;
    public void Test(string ad, Action<Uygulama> fn) => Testler[ad] = fn;
}

/// <summary>What a page or report function gets: its string parameters and the host's callbacks.</summary>
public sealed class SayfaBaglami
{
    private readonly Action yenile;
    private readonly Action<string, object?> yeniKayit;

    public SayfaBaglami(string? varlik, Dictionary<string, string> parametreler, Action yenile, Action<string, object?> yeniKayit)
    {
        Varlik = varlik;
        Parametreler = parametreler;
        this.yenile = yenile;
        this.yeniKayit = yeniKayit;
    }

    /// <summary>The entity when the page was opened from a record; null otherwise.</summary>
    public string? Varlik { get; }
    public Dictionary<string, string> Parametreler { get; }

    public string? Al(string ad, string? varsayilan = null) => Parametreler.TryGetValue(ad, out var d) && d != null ? d : varsayilan;
    /// <summary>Draws the page again with the (changed) parameters.</summary>
    public void Yenile() => yenile();
    /// <summary>Opens the new-record form of an entity, optionally prefilled.</summary>
    public void YeniKayit(string varlik, object? onDegerler = null) => yeniKayit(varlik, onDegerler);
}
