// Stand-in for the CY framework: the window's rules, kept free of WPF so tests can check them —
// which rows an entity's list shows and in which colour, which documents and actions a record
// offers, a new record's starting values, how a field's value is shown, and how page parameters
// given as a dictionary or an anonymous object become text.
using System.Collections;
using System.Globalization;
using CY.Veri;

namespace CY.Arayuz;

public static class Kurallar
{
    /// <summary>An entity's list: the rows its ListeKosul allows, newest first, each with its SatirRengi colour (or null).</summary>
    public static List<(Kayit Kayit, string? Renk)> ListeSatirlari(Uygulama app, string varlik, int limit = 0)
    {
        Kosul? kosul = app.Davranis.ListeKosullari.TryGetValue(varlik, out var k) ? k(app) : null;
        app.Davranis.SatirRenkleri.TryGetValue(varlik, out var renk);
        return app.Listele(varlik, kosul, "id DESC", limit).Select(r => (r, renk?.Invoke(r, app))).ToList();
    }

    /// <summary>The fields a list shows: the entity's first stored fields, then all its virtual fields.</summary>
    public static List<string> ListeSutunlari(Uygulama app, string varlik, int enCok = 7)
    {
        var alanlar = app.Varlik(varlik).Alanlar.Keys.Take(enCok).ToList();
        if (app.Davranis.Sanallar.TryGetValue(varlik, out var sanal)) alanlar.AddRange(sanal.Keys);
        return alanlar;
    }

    /// <summary>The Sema.json documents of the entity that have a writer and that their BelgeKosulu allows for this record.</summary>
    public static List<string> Belgeler(Uygulama app, string varlik, Kayit kayit) =>
        app.Varlik(varlik).Belgeler.Keys
            .Where(b => app.Davranis.BelgeYazicilari.ContainsKey(b)
                        && (!app.Davranis.BelgeKosullari.TryGetValue(b, out var f) || f(kayit, app)))
            .ToList();

    /// <summary>The Sema.json actions that IslemKosulu (by index) allows, each opening its page with v and id.</summary>
    public static List<(string Ad, string Sayfa, Dictionary<string, string> Parametreler)> Islemler(Uygulama app, string varlik, Kayit kayit)
    {
        var sonuc = new List<(string, string, Dictionary<string, string>)>();
        var islemler = app.Varlik(varlik).Islemler;
        for (int i = 0; i < islemler.Count; i++)
        {
            if (app.Davranis.IslemKosullari.TryGetValue((varlik, i), out var f) && !f(kayit, app)) continue;
            sonuc.Add((islemler[i].Ad, islemler[i].Sayfa,
                new() { ["v"] = varlik, ["id"] = kayit.Id.ToString(CultureInfo.InvariantCulture) }));
        }
        return sonuc;
    }

    /// <summary>Named values given as a dictionary or as an object's public properties (an anonymous object).</summary>
    public static Dictionary<string, object?> Degerler(object? nesne)
    {
        var d = new Dictionary<string, object?>();
        if (nesne is IDictionary sozluk)
        {
            foreach (DictionaryEntry e in sozluk) d[e.Key.ToString()!] = e.Value;
        }
        else if (nesne is IEnumerable<KeyValuePair<string, object?>> ciftler)
        {
            foreach (var (a, v) in ciftler) d[a] = v;
        }
        else if (nesne != null)
        {
            foreach (var p in nesne.GetType().GetProperties()) d[p.Name] = p.GetValue(nesne);
        }
        return d;
    }

    /// <summary>Page parameters as text (invariant numbers); null values are left out.</summary>
    public static Dictionary<string, string> Parametreler(object? nesne) =>
        Degerler(nesne).Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => Cevir.Metin(kv.Value));

    /// <summary>A new record's starting values: the registered Varsayilan defaults, then the given values over them.</summary>
    public static Kayit YeniKayitDegerleri(Uygulama app, string varlik, object? onDegerler)
    {
        var k = new Kayit();
        if (app.Davranis.Varsayilanlar.TryGetValue(varlik, out var v))
            foreach (var (alan, f) in v) k[alan] = f(app);
        foreach (var (alan, deger) in Degerler(onDegerler)) k[alan] = deger;
        return k;
    }

    /// <summary>The entity a field such as "proje_id" points to, when there is one of that name.</summary>
    public static string? BagliVarlik(Uygulama app, string alan) =>
        alan.EndsWith("_id") && app.Varliklar.Any(v => v.Ad == alan[..^3]) ? alan[..^3] : null;

    /// <summary>A field's value as the window shows it: option label, linked record's name, dd.MM.yyyy date, short number.</summary>
    public static string Gosterim(Uygulama app, string varlik, string alan, object? deger)
    {
        if (deger is null or DBNull) return "";
        var tanim = app.Varliklar.FirstOrDefault(v => v.Ad == varlik)?.Alan(alan);
        if (tanim?.SecimMi == true) return app.Goster(varlik, alan, deger);
        if (BagliVarlik(app, alan) is string bagli && Cevir.SayisalMi(deger))
        {
            string ad = app.GorunumAdi(bagli, Cevir.Tam(deger));
            return ad.Length > 0 ? ad : "#" + Cevir.Metin(deger);
        }
        if (tanim?.Tur == "tarih") return Tr.TarihBicim(deger);
        if (tanim?.Tur == "sayi" || deger is decimal or double) return Tr.SayiKisa(deger, 2);
        return Cevir.Metin(deger);
    }

    /// <summary>A field, entity or page name as a label: "bitis_tarihi" → "Bitis tarihi".</summary>
    public static string Etiket(string ad) =>
        ad.Length == 0 ? ad : char.ToUpper(ad[0], CultureInfo.GetCultureInfo("tr-TR")) + ad[1..].Replace('_', ' ').Replace('-', ' ');

    /// <summary>True when no entity has a record yet (the window then offers the demo data).</summary>
    public static bool BosMu(Uygulama app) => app.Varliklar.All(v => app.Listele(v.Ad, null, null, 1).Count == 0);
}
