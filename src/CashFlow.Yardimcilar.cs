/*
 * Shared helpers for the cash-flow code: nesting depth, a per-application result cache, role
 * checks, number and date formatting, and project-scope filters. Bellek reuses a cached value only
 * while both the database change counter and the application's own version counter are unchanged,
 * and SurumArtir invalidates everything. Role helpers treat system mode or a missing role as the
 * administrator role. YetkiliProjeler feeds ProjeKosulu, which feeds the project list, so
 * restricted roles see only their projects.
 */
namespace YapiKasa;

using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

public static partial class CashFlow {
    private static IReadOnlyDictionary<string, string> Sozluk(params (string, string)[] ogeler) {
        // The comparer is ordinal and case-sensitive, and entries keep their insertion order; a
        // repeated key overwrites the earlier value.
        var d = new OrderedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in ogeler) d[k] = v;
        return d;
    }

    public static bool IsNested() => IcDerinlik.Value > 0;
    /// <summary>
    /// The depth counter is decremented in finally, so an exception inside fn cannot leave callers
    /// marked as nested; KasaOnce skips its role check while the depth is above zero.
    /// </summary>
    public static T IcCalistir<T>(Func<T> fn) { IcDerinlik.Value++; try { return fn(); } finally { IcDerinlik.Value--; } }

    /// <summary>Rapor sorguları ve KalemAnalizi aynı değerleri her açılışta baştan hesaplamak zorunda değil.</summary>
    public static T Bellek<T>(Uygulama app, string anahtar, Func<T> fn) {
        // Each application gets its own cache state, and every access to it is done under a lock
        // on that state.
        var b = Bellekler.GetValue(app, _ => new BellekDurumu());
        // SQLite's total_changes() grows with every row change on the connection, so any write
        // makes old entries miss.
        var surum = app.Db.DegerTam("SELECT total_changes()");
        long bellekSurum;
        lock (b) { if (b.Kayitlar.TryGetValue(anahtar, out var e) && e.Surum == b.Surum && e.DegisiklikSayisi == surum) return (T)e.Deger!; bellekSurum = b.Surum; }
        // fn runs outside the lock, so two callers may both compute; the last one to finish
        // overwrites the entry. The entry keeps the version read before fn ran, so a SurumArtir
        // during fn still invalidates it.
        var sonuc = fn();
        lock (b) b.Kayitlar[anahtar] = (bellekSurum, surum, sonuc);
        return sonuc;
    }
    /// <summary>
    /// Invalidates every cached entry of this application at once, including any value still being
    /// computed.
    /// </summary>
    public static void SurumArtir(Uygulama app) { var b = Bellekler.GetValue(app, _ => new BellekDurumu()); lock (b) b.Surum++; }
    /// <summary>
    /// The key includes the project id, so each project is cached separately.
    /// </summary>
    public static KalemAnaliziSonucu Analiz(Uygulama app, long pid) => Bellek(app, "analiz." + pid.ToString(Inv), () => KalemAnalizi(app, pid));

    //  ROL / YARDIMCILAR / PROJE KAPSAMI

    public static string Rol(Uygulama app) => app.Kimlik.SistemKipinde ? "yonetici" : app.Kimlik.Rol ?? "yonetici";
    public static bool Rolde(Uygulama app, params string[] roller) {
        var r = Rol(app);
        // The administrator passes every role check, whatever roles are listed.
        return r == "yonetici" || roller.Contains(r);
    }
    public static bool MaliyetGorur(Uygulama app) => Rolde(app, "muhasebe");
    /// <summary>
    /// An id of 0 is treated as no user.
    /// </summary>
    public static long? Uid(Uygulama app) => app.Kimlik.KullaniciId is long u && u != 0 ? u : null;

    /// <summary>
    /// Null and non-numeric values give 0, which callers treat as "no link".
    /// </summary>
    public static long ParseId(object? deger) => deger == null || !Cevir.SayisalMi(deger) ? 0 : Cevir.Tam(deger);
    public static string Para0(object? tutar) => Tr.SayiBicim(Yuvarla(Cevir.Ondalik(tutar), 0), 0) + " ₺";
    /// <summary>
    /// The decimal point is replaced with a comma and rounded to two places.
    /// </summary>
    public static string CsvTutar(object? n) => Cevir.Metin(Yuvarla(Cevir.Ondalik(n), 2)).Replace('.', ',');
    public static decimal Yuvarla(decimal x, int basamak) {
        // A negative digit count rounds to tens, hundreds and so on: Yuvarla(1250, -2) gives 12.5,
        // which rounds away from zero to 13, so 1300.
        if (basamak < 0) return Math.Round(x / PowerOfTen(-basamak), 0, MidpointRounding.AwayFromZero) * PowerOfTen(-basamak);
        return Math.Round(x, basamak, MidpointRounding.AwayFromZero);
    }
    private static decimal PowerOfTen(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }
    /// <summary>Tarihe ay ekler; gün ayın sonunda kalırsa ayın son gününe düşer.</summary>
    public static string AyEkle(string tarih, int ay) {
        // Only the first ten characters are parsed, so any time part is dropped; other formats
        // throw.
        var d = DateTime.ParseExact(DatePart(tarih), "yyyy-MM-dd", Inv);
        var hedef = new DateTime(d.Year, d.Month, 1).AddMonths(ay);
        // Example: 2024-01-31 plus one month targets February 2024 with 29 days, so the result is
        // 2024-02-29.
        var gun = Math.Min(d.Day, DateTime.DaysInMonth(hedef.Year, hedef.Month));
        return new DateTime(hedef.Year, hedef.Month, gun).ToString("yyyy-MM-dd", Inv);
    }
    public static string OdemeDurumu(decimal toplam, decimal odenen)
        => odenen <= 0.009m ? "odenmedi" : odenen + 0.009m >= toplam ? "odendi" : "kismi";
    public static string Metin(object? deger)
        => deger is null or System.Collections.IEnumerable and not string ? string.Empty : Cevir.Metin(deger).Trim();
    public static string DatePart(string? s) => string.IsNullOrEmpty(s) ? string.Empty : s.Length < 10 ? s : s[..10];
    public static int CompareOrdinalText(string? a, string? b) => string.CompareOrdinal(a ?? string.Empty, b ?? string.Empty);
    /// <summary>
    /// Null counts as an empty string, and ties return a.
    /// </summary>
    public static string EnKucuk(string? a, string? b) => CompareOrdinalText(a, b) > 0 ? b! : a!;

    /// <summary>
    /// Null means unrestricted; a restricted user without an id is queried with 0.
    /// </summary>
    public static List<long>? YetkiliProjeler(Uygulama app) => Rol(app) switch {
        "santiye_sefi" => app.Db.KolonTam("SELECT `id` FROM `proje` WHERE `sorumlu_kullanici` = ?", Uid(app) ?? 0)!,
        "izleyici" => app.Db.KolonTam("SELECT `id` FROM `proje` WHERE `izleyici_kullanici` = ?", Uid(app) ?? 0)!,
        _ => null,
    };

    /// <summary>Santiye şefinin yalnızca atandığı projeleri görmesi için yazılan-kayıt sonuna ek koşul; sistem kipinde nötr.</summary>
    public static Kosul? ProjeKosulu(Uygulama app, string alan = "proje_id") =>
        YetkiliProjeler(app) is { } l ? new Kosul { l.Count > 0 ? "`" + alan + "` IN (" + string.Join(",", l.Select(i => i.ToString(Inv))) + ")" : "1=0" } : null;

    public static Kosul ProjeKosuluIle(Uygulama app, string alan, Kosul ek) => (ProjeKosulu(app, alan) ?? new Kosul()) + ek;
    public static OrderedDictionary<long, string> Projeler(Uygulama app, bool sadeceAktif = true) {
        var k = ProjeKosulu(app, "id") ?? new Kosul();
        // Only completed projects are left out; the list is ordered by code.
        if (sadeceAktif) k["durum !="] = "tamamlandi";
        var d = new OrderedDictionary<long, string>();
        foreach (var r in app.Listele("proje", k, "kod ASC")) d[r.Id] = r.Metin("ad");
        return d;
    }
    /// <summary>Sayfa taşınabilen kayıt listesini kurmadan önce kendi proje seçimini koruyabilsin diye ortak çözüm.</summary>
    public static Kayit? SeciliProje(Uygulama app, object? istenen, bool sadeceAktif = false) {
        var l = Projeler(app, sadeceAktif);
        // If no active project is visible, it falls back to all visible projects.
        if (l.Count == 0 && sadeceAktif) l = Projeler(app, false);
        var id = ParseId(istenen);
        // seçilmeyen proje, ekran mümkünse ilk projede kalır
        if (id == 0 || !l.ContainsKey(id)) id = l.Count > 0 ? l.GetAt(0).Key : 0;
        return id == 0 ? null : app.Bul("proje", id);
    }
}
