// Stand-in for the CY framework (CY.Veri): the application on one open SQLite database — the save and
// delete pipeline with hooks, formulas, defaults, auto numbers and validation; reads with virtual
// fields; settings, users, files and attachments; the current user (Kimlik); demo and self-test runs.
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>One open company database (a folder) with its schema and registered behaviour.</summary>
public sealed class Uygulama : IDisposable
{
    private readonly SqliteConnection baglanti;
    private readonly Dictionary<string, VarlikTanim> varliklar;

    internal Uygulama(string klasor, Davranis davranis, List<VarlikTanim> tanimlar)
    {
        Klasor = Path.GetFullPath(klasor);
        Davranis = davranis;
        Varliklar = tanimlar;
        varliklar = tanimlar.ToDictionary(v => v.Ad);
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(Klasor, "veri.db"),
            Pooling = false,
        }.ToString());
        baglanti.Open();
        Db = new Db(baglanti);
        Kimlik = new Kimlik(this);
        Ekler = new EkDeposu(this);
        TablolariKur();
    }

    /// <summary>The company folder (database, files/, documents/).</summary>
    public string Klasor { get; }
    public Davranis Davranis { get; }
    /// <summary>The entities in Sema.json order.</summary>
    public IReadOnlyList<VarlikTanim> Varliklar { get; }
    /// <summary>The sector's settings in Sema.json "ayarlar" order.</summary>
    internal IReadOnlyList<AyarTanim> Ayarlar { get; init; } = [];
    public Db Db { get; }
    public Kimlik Kimlik { get; }
    public EkDeposu Ekler { get; }
    /// <summary>Every notification given with Bildir (kind, text), oldest first.</summary>
    public List<(string Tur, string Metin)> Bildirimler { get; } = new();

    public void Dispose() => baglanti.Dispose();

    public VarlikTanim Varlik(string ad) =>
        varliklar.TryGetValue(ad, out var v) ? v : throw new ArgumentException("Sema.json'da böyle bir varlık yok: " + ad);

    /// <summary>Keeps a notification ("basari", "bilgi", "uyari", "hata") for the window to show.</summary>
    public void Bildir(string tur, string mesaj) => Bildirimler.Add((tur, mesaj));

    /// <summary>A self-test's assertion: throws when <paramref name="kosul"/> is false.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new InvalidOperationException("Doğrulama başarısız: " + mesaj);
    }

    // ───────── schema ─────────

    private static readonly string[] SistemAlanlari = ["olusturma", "guncelleme", "olusturan_id"];

    private bool SanalMi(string varlik, string alan) => Davranis.Sanallar.TryGetValue(varlik, out var s) && s.ContainsKey(alan);

    /// <summary>The stored fields of an entity (Sema.json fields minus the virtual ones).</summary>
    private IEnumerable<AlanTanim> Kolonlar(VarlikTanim v) =>
        v.Alanlar.Values.Where(a => a.Ad != "id" && !SistemAlanlari.Contains(a.Ad) && !SanalMi(v.Ad, a.Ad));

    private void TablolariKur() => Db.Islem(() =>
    {
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `sistem_ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `sistem_kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad` TEXT NOT NULL, `eposta` TEXT, " +
                 "`sifre_ozet` TEXT NOT NULL, `rol` TEXT, `olusturma` TEXT)");
        Db.Sorgu("CREATE TABLE IF NOT EXISTS `sistem_ek` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `varlik` TEXT NOT NULL, `kayit_id` INTEGER NOT NULL, `yol` TEXT NOT NULL)");
        foreach (var v in Varliklar)
        {
            List<(string Ad, string SqlTur)> kolonlar =
                [.. Kolonlar(v).Select(a => (a.Ad, a.SqlTur)), ("olusturma", "TEXT"), ("guncelleme", "TEXT"), ("olusturan_id", "INTEGER")];
            Db.Sorgu($"CREATE TABLE IF NOT EXISTS `{v.Ad}` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, " +
                     string.Join(", ", kolonlar.Select(k => $"`{k.Ad}` {k.SqlTur}")) + ")");
            var mevcut = Db.Kolonlar(v.Ad);
            foreach (var (ad, tur) in kolonlar.Where(k => !mevcut.Contains(k.Ad)))
                Db.Sorgu($"ALTER TABLE `{v.Ad}` ADD COLUMN `{ad}` {tur}");
            Db.KolonlarUnut(v.Ad);
        }
        return 0;
    });

    // ───────── reading ─────────

    /// <summary>Adds the entity's virtual fields to a stored row, in registration order.</summary>
    private Kayit Sanallarla(string varlik, Kayit k)
    {
        if (Davranis.Sanallar.TryGetValue(varlik, out var s))
            foreach (var (alan, fn) in s) k[alan] = fn(k, this);
        return k;
    }

    private Kayit? Ham(string varlik, long id) => Db.Satir($"SELECT * FROM `{Varlik(varlik).Ad}` WHERE `id` = ?", id);

    /// <summary>The record with its virtual fields; null for a missing id or 0.</summary>
    public Kayit? Bul(string varlik, long id) => id == 0 || Ham(varlik, id) is not { } k ? null : Sanallarla(varlik, k);

    /// <summary>
    /// Records matching only the given condition, ordered by the raw ORDER BY text, with virtual fields.
    /// limit 0 = all.
    /// </summary>
    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? sirala = null, int limit = 0, int offset = 0)
    {
        var p = new List<object?>();
        string where = kosul?.Sql(p) ?? "";
        string sql = $"SELECT * FROM `{Varlik(varlik).Ad}`" + (where.Length > 0 ? " WHERE " + where : "")
                     + " ORDER BY " + (string.IsNullOrWhiteSpace(sirala) ? "`id`" : sirala);
        if (limit > 0 || offset > 0) { sql += " LIMIT ? OFFSET ?"; p.Add(limit > 0 ? limit : -1); p.Add(offset); }
        return Db.Satirlar(sql, p).Select(k => Sanallarla(varlik, k)).ToList();
    }

    /// <summary>The line rows of a record, in id order (empty for an entity without lines).</summary>
    public List<Kayit> Kalemler(string varlik, long id)
    {
        var v = Varlik(varlik);
        if (v.KalemVarlik == null) return new List<Kayit>();
        return Db.Satirlar($"SELECT * FROM `{v.KalemVarlik}` WHERE `{v.KalemAlan}` = ? ORDER BY `id`", id)
            .Select(k => Sanallarla(v.KalemVarlik, k)).ToList();
    }

    /// <summary>The record's display text from Sema.json "gorunum" ("" when the record is missing).</summary>
    public string GorunumAdi(string varlik, long id)
    {
        var v = Varlik(varlik);
        if (v.Gorunum == null) return Db.DegerTam($"SELECT COUNT(*) FROM `{v.Ad}` WHERE `id` = ?", id) > 0 ? "#" + id : "";
        string ifade = v.Alan(v.Gorunum) != null || SistemAlanlari.Contains(v.Gorunum) ? "`" + v.Gorunum + "`" : v.Gorunum;
        return Db.DegerMetin($"SELECT {ifade} FROM `{v.Ad}` WHERE `id` = ?", id) ?? "";
    }

    /// <summary>The option label of a select-field value; a comma-separated value gets each part's label; otherwise the raw text.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        string metin = Cevir.Metin(deger);
        if (!varliklar.TryGetValue(varlik, out var v) || v.Alan(alan) is not { SecimMi: true } a || metin.Length == 0) return metin;
        if (a.Secenekler.TryGetValue(metin, out var etiket)) return etiket;
        return string.Join(", ", metin.Split(',').Select(x => a.Secenekler.TryGetValue(x.Trim(), out var e) ? e : x.Trim()));
    }

    // ───────── saving ─────────

    /// <summary>
    /// Saves a record (new when <paramref name="id"/> is null) and, when <paramref name="kalemler"/> is given, its
    /// lines, all in one transaction: merge over the stored row, defaults, formulas, KaydetOnce, validation,
    /// auto numbers and stamps, the write, the lines, KaydetSonra. A Hata anywhere leaves nothing written.
    /// </summary>
    public long Kaydet(string varlik, Kayit veri, long? id = null, List<Kayit>? kalemler = null, KaydetSecenek? sessiz = null) =>
        KaydetIc(varlik, veri, id, kalemler, sessiz ?? new KaydetSecenek()).Id;

    private Kayit KaydetIc(string varlik, Kayit veri, long? id, List<Kayit>? kalemler, KaydetSecenek secenek) => Db.Islem(() =>
    {
        var v = Varlik(varlik);
        // 1. The stored row; a partial update keeps the other columns.
        Kayit? eski = null;
        if (id is long i && i != 0) eski = Ham(varlik, i) ?? throw new Hata($"Kayıt bulunamadı ({varlik} #{i}).");
        var k = (eski?.Kopya() ?? new Kayit()).Birlestir(veri);
        if (eski == null) k.Remove("id");

        // 2. Defaults for a new record: registered ones first, then Sema.json's.
        if (eski == null)
        {
            if (Davranis.Varsayilanlar.TryGetValue(varlik, out var vs))
                foreach (var (alan, fn) in vs)
                    if (Yok(k[alan])) k[alan] = fn(this);
            foreach (var a in v.Alanlar.Values.Where(a => a.Varsayilan != null && Yok(k[a.Ad])))
                k[a.Ad] = a.Varsayilan is "bugun" ? Tr.Bugun() : a.Varsayilan;
        }

        // 3. Formulas: line formulas on the given lines, header sums, header formulas.
        Formuller(v, k, eski?.Id, kalemler);

        // 4. The before-save hook decides what is saved.
        if (Davranis.KaydetOnceler.TryGetValue(varlik, out var once)) k = once(k, eski, this, kalemler);

        // 5. Each select field's value must be one of its options.
        if (secenek.Denetim)
        {
            var hatalar = new Dictionary<string, string>();
            foreach (var a in Kolonlar(v).Where(a => a.SecimMi && !Yok(k[a.Ad])))
            {
                string deger = Cevir.Metin(k[a.Ad]);
                if (!a.Secenekler.ContainsKey(deger) && !deger.Split(',').All(x => a.Secenekler.ContainsKey(x.Trim())))
                    hatalar[a.Ad] = $"{a.Ad}: «{deger}» geçerli bir seçenek değil ({string.Join(", ", a.Secenekler.Values)}).";
            }
            if (hatalar.Count > 0) throw new DogrulamaHatasi(hatalar);
        }

        // 6. Auto numbers and stamps, then the write of the schema's columns only.
        string simdi = Tr.Simdi();
        if (eski == null)
        {
            foreach (var (alan, onek) in v.Numaralar.Where(n => Yok(k[n.Key])))
                k[alan] = onek + "-" + (Db.DegerTam($"SELECT MAX(CAST(substr(`{alan}`, ?) AS INTEGER)) FROM `{v.Ad}` WHERE substr(`{alan}`, 1, ?) = ?",
                    onek.Length + 2, onek.Length + 1, onek + "-") + 1).ToString("0000");
            k["olusturma"] = simdi;
            k["olusturan_id"] = Kimlik.KullaniciId;
        }
        k["guncelleme"] = simdi;
        var yazilacak = new Kayit();
        foreach (var (alan, deger) in k)
            if (v.Alan(alan) != null && !SanalMi(varlik, alan) || SistemAlanlari.Contains(alan)) yazilacak[alan] = deger;
        if (eski == null) k["id"] = Db.Ekle(v.Ad, yazilacak);
        else
        {
            k["id"] = eski.Id;
            Db.Guncelle(v.Ad, yazilacak, eski.Id);
        }

        // 7. The lines, each through this same path; stored lines missing from the list are deleted.
        if (kalemler != null && v.KalemVarlik != null)
        {
            var kalanlar = kalemler.Select(x => x.Id).Where(x => x != 0).ToHashSet();
            foreach (long silinecek in Kalemler(varlik, k.Id).Select(x => x.Id).Where(x => !kalanlar.Contains(x)))
                Sil(v.KalemVarlik, silinecek);
            var alt = new KaydetSecenek { Sessiz = true, Denetim = secenek.Denetim };
            foreach (var satir in kalemler)
            {
                var kayitli = KaydetIc(v.KalemVarlik, satir.Kopya().Birlestir(new Kayit { [v.KalemAlan!] = k.Id }),
                    satir.Id != 0 ? satir.Id : null, null, alt);
                satir.Birlestir(kayitli);
            }
        }

        // 8. The after-save hook, then the notification.
        if (Davranis.KaydetSonralar.TryGetValue(varlik, out var sonra)) sonra(k, eski, this, kalemler);
        if (!secenek.Sessiz) Bildir("basari", "Kayıt kaydedildi.");
        return k;
    });

    private static bool Yok(object? d) => d is null or DBNull || d is string s && string.IsNullOrWhiteSpace(s);

    private void Formuller(VarlikTanim v, Kayit k, long? id, List<Kayit>? kalemler)
    {
        var kalemVarlik = v.KalemVarlik != null ? Varlik(v.KalemVarlik) : null;
        List<Kayit>? tam = null;
        if (kalemler != null && kalemVarlik != null)
        {
            tam = new List<Kayit>();
            foreach (var satir in kalemler)
            {
                // A partial line is read over its stored row; the results go back into the given line.
                var t = (satir.Id != 0 ? Ham(kalemVarlik.Ad, satir.Id) ?? new Kayit() : new Kayit()).Birlestir(satir);
                foreach (var a in kalemVarlik.Alanlar.Values.Where(a => a.Formul != null))
                    satir[a.Ad] = t[a.Ad] = Ifade(a.Formul!, t, kalemVarlik, a);
                tam.Add(t);
            }
        }
        foreach (var a in v.Alanlar.Values.Where(a => a.Toplam != null && kalemVarlik != null))
        {
            if (tam != null)
                k[a.Ad] = Sonuc(tam.Sum(t => Cevir.Ondalik(Ifade(a.Toplam!, t, kalemVarlik!, a))), a);
            else
                k[a.Ad] = Sonuc(Db.DegerOndalik($"SELECT COALESCE(SUM({a.Toplam}), 0) FROM `{kalemVarlik!.Ad}` WHERE `{v.KalemAlan}` = ?", id ?? 0), a);
        }
        foreach (var a in v.Alanlar.Values.Where(a => a.Formul != null))
            k[a.Ad] = Ifade(a.Formul!, k, v, a);
    }

    /// <summary>Evaluates an SQL expression in SQLite, each `field` bound to the record's value.</summary>
    private object? Ifade(string ifade, Kayit k, VarlikTanim v, AlanTanim hedef)
    {
        var p = new List<object?>();
        string sql = Regex.Replace(ifade, "`([^`]+)`", m =>
        {
            object? d = k[m.Groups[1].Value];
            // Numbers go in as numbers, so that comparisons inside the expression work.
            if (d is not (null or long or int or double) && (v.Alan(m.Groups[1].Value)?.Sayisal ?? d is decimal) && Cevir.SayisalMi(d))
            {
                decimal x = Cevir.Ondalik(d);
                d = x == decimal.Truncate(x) && Math.Abs(x) < long.MaxValue ? (long)x : (double)x;
            }
            p.Add(d);
            return "?";
        });
        object? sonuc = Db.Deger("SELECT " + sql, p);
        return sonuc is null or DBNull ? null : Sonuc(Cevir.Ondalik(sonuc), hedef, sonuc);
    }

    private static object? Sonuc(decimal d, AlanTanim a, object? ham = null) => a.Tur switch
    {
        "tam" => (long)decimal.Truncate(d),
        "sayi" => d,
        _ => ham != null ? Cevir.Metin(ham) : Cevir.Metin(d),
    };

    // ───────── deleting ─────────

    /// <summary>Deletes a record: SilOnce (a Hata refuses), its lines, the row, SilSonra with the deleted values; one transaction.</summary>
    public void Sil(string varlik, long id) => Db.Islem(() =>
    {
        var v = Varlik(varlik);
        if (Ham(varlik, id) is not { } k) return 0;
        if (Davranis.SilOnceler.TryGetValue(varlik, out var once)) once(k, this);
        if (v.KalemVarlik != null)
            foreach (var satir in Kalemler(varlik, id)) Sil(v.KalemVarlik, satir.Id);
        Db.Sorgu($"DELETE FROM `{v.Ad}` WHERE `id` = ?", id);
        if (Davranis.SilSonralar.TryGetValue(varlik, out var sonra)) sonra(k, this);
        return 0;
    });

    // ───────── settings ─────────

    public string? Ayar(string anahtar, string? varsayilan = null) =>
        Db.DegerMetin("SELECT `deger` FROM `sistem_ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;

    /// <summary>Writes a setting; null removes it.</summary>
    public void AyarYaz(string anahtar, string? deger)
    {
        if (deger == null) Db.Sorgu("DELETE FROM `sistem_ayar` WHERE `anahtar` = ?", anahtar);
        else Db.Sorgu("INSERT INTO `sistem_ayar` (`anahtar`, `deger`) VALUES (?, ?) ON CONFLICT(`anahtar`) DO UPDATE SET `deger` = excluded.`deger`", anahtar, deger);
    }

    public string SektorAyarMetin(string anahtar, string varsayilan) => Ayar(anahtar) ?? varsayilan;
    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan) => Tr.SayiCoz(Ayar(anahtar)) ?? varsayilan;
    public decimal SektorAyar(string anahtar, decimal varsayilan) => SektorAyarOndalik(anahtar, varsayilan);
    public long SektorAyarTam(string anahtar, long varsayilan) => Tr.SayiCoz(Ayar(anahtar)) is decimal d ? (long)decimal.Truncate(d) : varsayilan;

    // ───────── users ─────────

    /// <summary>Creates a user; the password is kept only as a salted PBKDF2 hash.</summary>
    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol)
    {
        byte[] tuz = RandomNumberGenerator.GetBytes(16);
        byte[] ozet = Rfc2898DeriveBytes.Pbkdf2(sifre, tuz, 100_000, HashAlgorithmName.SHA256, 32);
        return Db.Ekle("sistem_kullanici", new Kayit
        {
            ["ad"] = adSoyad, ["eposta"] = eposta, ["rol"] = rol, ["olusturma"] = Tr.Simdi(),
            ["sifre_ozet"] = "pbkdf2-sha256$100000$" + Convert.ToBase64String(tuz) + "$" + Convert.ToBase64String(ozet),
        });
    }

    /// <summary>The user's name; "" for null or an unknown id.</summary>
    public string KullaniciAdi(long? kullaniciId) =>
        kullaniciId is long id ? Db.DegerMetin("SELECT `ad` FROM `sistem_kullanici` WHERE `id` = ?", id) ?? "" : "";

    // ───────── files ─────────

    /// <summary>Copies a file into &lt;Klasor&gt;/dosyalar/&lt;varlik&gt;/ and returns the stored name (relative path).</summary>
    public string DosyaKaydet(string kaynakYol, string varlik)
    {
        string ad = Path.Combine(Tr.KisaAdYap(varlik, "_"), Guid.NewGuid().ToString("N")[..8] + "-" + Path.GetFileName(kaynakYol));
        string hedef = Path.Combine(Klasor, "dosyalar", ad);
        Directory.CreateDirectory(Path.GetDirectoryName(hedef)!);
        File.Copy(kaynakYol, hedef);
        return ad.Replace('\\', '/');
    }

    /// <summary>The full path of a stored file name; null for null or empty.</summary>
    public string? DosyaYolu(string? kayitliYol) => string.IsNullOrWhiteSpace(kayitliYol) ? null
        : Path.IsPathRooted(kayitliYol) ? kayitliYol : Path.Combine(Klasor, "dosyalar", kayitliYol);

    // ───────── demo and self-tests ─────────

    /// <summary>Runs the registered demo loader in system mode, in one transaction.</summary>
    public void DemoYukle() => SistemKipinde(Davranis.DemoYukleyici ?? throw new InvalidOperationException("Demo yükleyici kayıtlı değil."));

    /// <summary>Runs one registered self-test in system mode; a failed Dogrula or any exception propagates.</summary>
    public void TestCalistir(string ad) =>
        SistemKipinde(Davranis.Testler.TryGetValue(ad, out var t) ? t : throw new ArgumentException("Böyle bir test yok: " + ad));

    private void SistemKipinde(Action<Uygulama> fn)
    {
        bool onceki = Kimlik.SistemKipinde;
        Kimlik.SistemKipinde = true;
        try { Db.Islem(() => { fn(this); return 0; }); }
        finally { Kimlik.SistemKipinde = onceki; }
    }
}

/// <summary>
/// The current user. Sign-in is not rebuilt: nobody by default (Rol null); Kullan acts as a user of
/// sistem_kullanici; system mode while the demo or a self-test runs.
/// </summary>
public sealed class Kimlik
{
    private readonly Uygulama app;

    internal Kimlik(Uygulama app) => this.app = app;

    public long? KullaniciId { get; private set; }
    public string? Rol { get; private set; }
    public bool SistemKipinde { get; internal set; }

    /// <summary>Acts as the given user (its role is read from sistem_kullanici); null = nobody.</summary>
    public void Kullan(long? kullaniciId)
    {
        Kayit? k = kullaniciId is long id ? app.Db.Satir("SELECT `rol` FROM `sistem_kullanici` WHERE `id` = ?", id)
            ?? throw new ArgumentException("Böyle bir kullanıcı yok: " + id) : null;
        KullaniciId = kullaniciId;
        Rol = k?.MetinVeyaNull("rol");
    }

    /// <summary>Every role may read ("oku"); every role but izleyici may write.</summary>
    public bool Izin(string varlik, string islem) => islem == "oku" || Rol != "izleyici";

    /// <summary>True when the current role is one of the given ones; nobody signed in, or the manager, passes every check.</summary>
    public bool RolIzinli(params string[] roller) => Rol is null or "yonetici" || roller.Contains(Rol);
}

/// <summary>File attachments of records, kept in sistem_ek (varlik, kayit_id, yol).</summary>
public sealed class EkDeposu
{
    private readonly Uygulama app;

    internal EkDeposu(Uygulama app) => this.app = app;

    /// <summary>Copies the file into the app's files folder and attaches it to the record.</summary>
    public void Ekle(string varlik, long kayitId, string dosyaYolu) =>
        app.Db.Ekle("sistem_ek", new Kayit { ["varlik"] = varlik, ["kayit_id"] = kayitId, ["yol"] = app.DosyaKaydet(dosyaYolu, varlik) });
}
