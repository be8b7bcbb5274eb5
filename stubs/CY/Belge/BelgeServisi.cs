// Stand-in for the CY framework (CY.Belge): makes document writers — a titled empty one (Yazici),
// one for a record's registered document (Olustur) — and writes tables into them (TabloYaz).
using CY.Veri;

namespace CY.Belge;

public static class BelgeServisi
{
    /// <summary>A new document headed with the company name (setting firma_adi), title, subtitle, number and date.</summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, string? belgeNo, DateTime tarih)
        => new(app.Ayar("firma_adi"), baslik, altBaslik, belgeNo, tarih);

    /// <summary>Builds document <paramref name="belge"/> of one record: titled from Sema.json
    /// <c>belgeler</c>, numbered with the record's display name, written by the writer registered
    /// with <c>Davranis.BelgeYaz</c>. Building only, no file.</summary>
    public static BelgeYazici Olustur(Uygulama app, string varlik, long id, string belge)
    {
        Kayit kayit = app.Bul(varlik, id) ?? throw new Hata($"Kayıt bulunamadı: {varlik} #{id}.");
        if (!app.Davranis.BelgeYazicilari.TryGetValue(belge, out var yaz))
            throw new Hata($"Belge tanımlı değil: {belge}.");
        string baslik = app.Varlik(varlik).Belgeler.TryGetValue(belge, out var ad) ? ad : belge;
        var b = Yazici(app, baslik, null, app.GorunumAdi(varlik, id), DateTime.Today);
        yaz(b, kayit, app);
        return b;
    }

    /// <summary>A table: headers, rows (null cells print empty), indexes of right-aligned
    /// (numeric) columns and an optional footer row.</summary>
    public static void TabloYaz(BelgeYazici b, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<string?>> satirlar,
        IEnumerable<int>? sagaYasli = null, IReadOnlyList<string?>? alt = null)
        => b.Tablo(basliklar, satirlar, sagaYasli, alt);
}
