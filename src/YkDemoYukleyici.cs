/*
 * Fills the application database with one linked demo data set: settings and users, four money
 * accounts, three projects with budget templates, staff, counterparties, materials, units, sales
 * with collected instalments, subcontracts with progress payments, expenses, material orders and
 * deliveries, daily reports with attendance, other cash movements and official documents. Calistir
 * runs the steps in a fixed order, because later steps look up ids that earlier ones stored in the
 * shared fields _p1 to _p3 and the _u, _h, _c, _m and _bolum dictionaries, or read back rows that
 * earlier saves wrote. Dates are built by Gun as invariant yyyy-MM-dd strings, offset in days from
 * Saat.Bugun. Most payment dates are passed through CashFlow.EnKucuk together with _bugun. Many
 * values come from Demo's random helpers, so identity numbers, phones, some amounts and the
 * attendance pattern change on each run while the literal figures stay fixed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Arayuz;
using CY.Veri;

namespace YapiKasa;

/// <summary>Örnek veri yükleyici: Nilüfer'de kat karşılığı site, Görükle'de yap-sat ve Mudanya'da taahhüt işi.</summary>
///
/// <remarks>
/// Tüm işlemler bugünden <b>geriye</b> tarihli. Ödemeler bugünden ileri bir tarihe atılmaz;
/// vadesi gelecekte kalan tutarlar bugüne çekilir.
/// </remarks>
internal sealed class YkDemoYukleyici
{
  /// <summary>
  /// Invariant culture keeps generated numbers and yyyy-MM-dd dates free of locale-specific digits
  /// and separators. In that form, text order and date order agree.
  /// </summary>
  private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
  /// <summary>
  /// Shared option passed as the sessiz argument of most Kaydet calls below. The
  /// personnel-to-project links use KaydetSecenek.DenetimsizSecenek instead, and several saves pass
  /// no option at all.
  /// </summary>
  private static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

  /// <summary>
  /// Application facade through which every row is saved, read back and queried. It is set once by
  /// the constructor.
  /// </summary>
  private readonly Uygulama _app;
  /// <summary>
  /// Today's date from Tr.Bugun, captured once at construction, so every text comparison and
  /// EnKucuk cap in one run uses the same value.
  /// </summary>
  private readonly string _bugun;

  /// <summary>
  /// Ids of the three saved projects, whose model values are kat_karsiligi, yap_sat and taahhut.
  /// They stay 0 until Projeler runs, and nearly every later step reads them.
  /// </summary>
  private long _p1, _p2, _p3;
  /// <summary>
  /// User ids keyed by role word (muhasebe, sef, satinalma, satis, izleyici), filled in
  /// FirmaVeKullanicilar and read when projects, sales, reports and documents name a responsible
  /// user.
  /// </summary>
  private Dictionary<string, long> _u = new Dictionary<string, long>(StringComparer.Ordinal);
  /// <summary>
  /// Account ids: two cash boxes under merkez and santiye, and two bank accounts. Hesaplar fills
  /// it, and every kasa_hareket picks its hesap_id from here.
  /// </summary>
  private Dictionary<string, long> _h = new Dictionary<string, long>(StringComparer.Ordinal);
  /// <summary>
  /// Counterparty ids by short key: supplier keys, t_-prefixed subcontractors, customers m0 to m9,
  /// and isveren, arsa1, arsa2 and ortak. Looking up a key that Cariler never added throws
  /// KeyNotFoundException.
  /// </summary>
  private Dictionary<string, long> _c = new Dictionary<string, long>(StringComparer.Ordinal);
  /// <summary>
  /// Material ids keyed by product code. SiparisEkle resolves each order line through this
  /// dictionary.
  /// </summary>
  private Dictionary<string, long> _m = new Dictionary<string, long>(StringComparer.Ordinal);
  /// <summary>
  /// Unit ids keyed as P1-D1, P1-D2, P1-A-n, P1-B-n and P2-n. While the first project's units are
  /// added, the Count of this dictionary also supplies the running bb_no.
  /// </summary>
  private Dictionary<string, long> _bolum = new Dictionary<string, long>(StringComparer.Ordinal);

  public YkDemoYukleyici(Uygulama app) { _app = app; _bugun = Tr.Bugun(); }

  /// <summary>
  /// The order of the calls is a precondition. Projeler reads _u. The personnel links and all unit
  /// and sale rows need project ids. BagimsizBolumler reads _c["arsa1"] and _c["arsa2"]. Sales need
  /// _bolum and _h, and orders need _m. Bk lookups only run after Projeler has applied
  /// CashFlow.SablonUygula to every project.
  /// </summary>
  public void Calistir()
  {
    FirmaVeKullanicilar();
    Hesaplar();
    Projeler();
    PersonelVeSefler();
    Cariler();
    Malzemeler();
    BagimsizBolumler();
    DaireSatislari();
    TaseronVeHakedisler();
    Giderler();
    MalzemeSiparisleri();
    GunlukRaporVePuantaj();
    DigerKasaHareketleri();
    ResmiBelgeler();
  }

  // ───────── dönüştürücüler ─────────

  private static string Gun(long n) => Saat.Bugun.AddDays(n).ToString("yyyy-MM-dd", Inv);

  /// <summary>
  /// Merges defaults into sol in place. A key is copied from sag only when sol lacks it, so caller
  /// values win, and the same mutated instance is returned. Example: siva passes avans_mahsup_yuzde
  /// = 0, so Oran keeps that 0 and adds only the other four rates.
  /// </summary>
  private static Kayit Birles(Kayit sol, Kayit sag)
  {
    foreach (var (a, deger) in sag) { if (!sol.ContainsKey(a)) { sol[a] = deger; } }
    return sol;
  }

  /// <summary>
  /// Default subcontract rates: 10 for advance offset, 5 for guarantee, 5 for withholding, VAT 20,
  /// and the tevkifat code "4_10". A caller that sets any of these keys keeps its own value.
  /// </summary>
  private static Kayit Oran(Kayit veri) => Birles(veri, new Kayit
  {
    ["avans_mahsup_yuzde"] = 10,
    ["teminat_kesinti_yuzde"] = 5,
    ["stopaj_yuzde"] = 5,
    ["kdv_orani"] = 20,
    ["kdv_tevkifat"] = "4_10",
  });

  /// <summary>Brüt alanı, 2805 m² toplam üzerinden 1450 paylı arsa payına çevirir.</summary>
  private static string ArsaPayi(decimal brut) =>
    ((long)CashFlow.Yuvarla(brut / 2805m * 1450m, 0)).ToString(Inv) + "/1450";

  /// <summary>
  /// Finds the budget-line id for a project and a line code such as "04.03". A query result of 0
  /// becomes null, so rows store butce_kalem_id as null instead of 0.
  /// </summary>
  private long? Bk(long pid, string kod)
  {
    var id = _app.Db.DegerTam("SELECT `id` FROM `butce_kalem` WHERE `proje_id` = ? AND `kod` = ?", pid, kod);
    return id == 0 ? null : id;
  }

  // ───────── Kurulum ─────────

  private void FirmaVeKullanicilar()
  {
    // Company settings saved through AyarYaz. The tax number and IBAN are random values from Demo.
    _app.AyarYaz("firma_adi", "Uludağ Yapı İnşaat Taahhüt Ltd. Şti.");
    _app.AyarYaz("firma_adres", "Odunluk Mah. Akademi Cad. No:24/3 Nilüfer / Bursa");
    _app.AyarYaz("firma_telefon", "02244412233");
    _app.AyarYaz("firma_eposta", "info@firma.example");
    _app.AyarYaz("firma_vergi_dairesi", "Nilüfer");
    _app.AyarYaz("firma_vergi_no", Demo.Vkn());
    _app.AyarYaz("firma_iban", Demo.Iban());

    // Replaces _u with five users. The key is the short role name, and the value is the id
    // returned by KullaniciOlustur, whose last argument is the role stored for that user.
    _u = new Dictionary<string, long>(StringComparer.Ordinal)
    {
      ["muhasebe"] = _app.KullaniciOlustur("Elif Aksoy", "muhasebe@demo.local", "Demo1234", "muhasebe"),
      ["sef"] = _app.KullaniciOlustur("Murat Kılınç", "sef@demo.local", "Demo1234", "santiye_sefi"),
      ["satinalma"] = _app.KullaniciOlustur("Serkan Yıldız", "satinalma@demo.local", "Demo1234", "satinalma"),
      ["satis"] = _app.KullaniciOlustur("Derya Koç", "satis@demo.local", "Demo1234", "satis"),
      ["izleyici"] = _app.KullaniciOlustur("Halil Uçar", "izleyici@demo.local", "Demo1234", "izleyici"),
    };
  }

  /// <summary>
  /// Rebuilds _h. The tuple's bank field is null for the two cash boxes, and only rows of type
  /// "banka" receive a random IBAN.
  /// </summary>
  private void Hesaplar()
  {
    // İki kasa ve iki banka hesabı.
    _h = new Dictionary<string, long>(StringComparer.Ordinal);
    // All four accounts open 330 days back, before any dated movement.
    foreach (var (anahtar, ad, tur, banka, bakiye) in new[]
    {
      ("merkez", "Merkez kasa", "kasa", null, 150000m),
      ("santiye", "Şantiye kasası — Gökçe Konakları", "kasa", null, 40000m),
      ("ziraat", "Ziraat Bankası Nilüfer TL", "banka", "Ziraat Bankası Nilüfer Şb.", 4200000m),
      ("garanti", "Garanti BBVA Ticari TL", "banka", "Garanti BBVA FSM Bulvarı Şb.", 2750000m),
    })
    {
      // The id returned by Kaydet is stored under the tuple key. Merkez and santiye become the
      // cash boxes, and the following two keys become the first and second bank accounts referred
      // to below.
      _h[anahtar] = _app.Kaydet("hesap", new Kayit
      {
        ["ad"] = ad,
        ["tur"] = tur,
        ["banka"] = banka,
        ["iban"] = tur == "banka" ? Demo.Iban() : null,
        ["acilis_bakiye"] = bakiye,
        ["acilis_tarihi"] = Gun(-330),
        ["aktif"] = 1,
      });
    }
  }

  /// <summary>
  /// Saves the three projects. Each carries the money field that fits its model: an owner share
  /// percentage, a land price, or a contract price.
  /// </summary>
  private void Projeler()
  {
    // First project: the permit date equals the account opening day, work started 300 days ago,
    // and the planned end is 140 days ahead. sorumlu_kullanici and izleyici_kullanici come from
    // _u, so FirmaVeKullanicilar must already have run.
    _p1 = _app.Kaydet("proje", new Kayit
    {
      ["ad"] = "Nilüfer Gökçe Konakları", ["model"] = "kat_karsiligi", ["durum"] = "ince",
      ["il"] = "Bursa", ["ilce"] = "Nilüfer", ["ada"] = "6215", ["parsel"] = "4",
      ["adres"] = "Gökçe Mah. Lale Sok. No:7 Nilüfer / Bursa",
      ["yapi_ruhsat_no"] = "2025/1187", ["ruhsat_tarihi"] = Gun(-330), ["yapi_sinifi"] = "III-B",
      ["yapi_denetim_firmasi"] = "Bursa Güven Yapı Denetim Ltd. Şti.",
      ["sgk_isyeri_sicil_no"] = "2 4120 01 01 1234567 016 41-27 000",
      ["insaat_alani_m2"] = 3250, ["arsa_alani_m2"] = 1450, ["blok_sayisi"] = 2,
      ["arsa_sahibi_payi_yuzde"] = 45,
      ["baslangic_tarihi"] = Gun(-300), ["planlanan_bitis"] = Gun(140),
      ["sorumlu_kullanici"] = _u["sef"], ["izleyici_kullanici"] = _u["izleyici"],
      ["aciklama"] = "İki blok, 20 daire + 2 dükkân. Arsa sahibi Uçar ailesi ile %45 kat karşılığı.",
    }, sessiz: Sessiz);

    // Second project: started 150 days ago. Its 14,500,000 arsa_bedeli is the same amount as the
    // land expense row saved in Giderler.
    _p2 = _app.Kaydet("proje", new Kayit
    {
      ["ad"] = "Görükle Vadi Evleri", ["model"] = "yap_sat", ["durum"] = "kaba",
      ["il"] = "Bursa", ["ilce"] = "Nilüfer", ["ada"] = "3302", ["parsel"] = "11",
      ["adres"] = "Görükle Mah. Vadi Cad. No:41 Nilüfer / Bursa",
      ["yapi_ruhsat_no"] = "2026/0214", ["ruhsat_tarihi"] = Gun(-170), ["yapi_sinifi"] = "III-B",
      ["yapi_denetim_firmasi"] = "Marmara Yapı Denetim A.Ş.",
      ["sgk_isyeri_sicil_no"] = "2 4120 01 01 1239876 016 41-27 000",
      ["insaat_alani_m2"] = 2480, ["arsa_alani_m2"] = 1100, ["blok_sayisi"] = 1,
      ["arsa_bedeli"] = 14500000,
      ["baslangic_tarihi"] = Gun(-150), ["planlanan_bitis"] = Gun(330),
    }, sessiz: Sessiz);

    // Third project: contract price 19,800,000. Its only income in this data is the 3,000,000
    // employer advance in DigerKasaHareketleri.
    _p3 = _app.Kaydet("proje", new Kayit
    {
      ["ad"] = "Mudanya Zeytinbağı Villası", ["model"] = "taahhut", ["durum"] = "hafriyat_temel",
      ["il"] = "Bursa", ["ilce"] = "Mudanya", ["ada"] = "118", ["parsel"] = "23",
      ["adres"] = "Zeytinbağı Mah. Mudanya / Bursa",
      ["yapi_ruhsat_no"] = "2026/0388", ["ruhsat_tarihi"] = Gun(-60), ["yapi_sinifi"] = "IV-A",
      ["yapi_denetim_firmasi"] = "Bursa Güven Yapı Denetim Ltd. Şti.",
      ["insaat_alani_m2"] = 640, ["arsa_alani_m2"] = 900, ["blok_sayisi"] = 1,
      ["sozlesme_bedeli"] = 19800000,
      ["baslangic_tarihi"] = Gun(-45), ["planlanan_bitis"] = Gun(240),
    }, sessiz: Sessiz);

    // Bütçe şablonu her projeye kendi katsayısıyla uygulanır.
    foreach (var (id, oran) in new[] { (_p1, 1.0m), (_p2, 0.97m), (_p3, 1.25m) })
    {
      // Bul reloads each saved project row before it is handed to SablonUygula with coefficient
      // 1.0, 0.97 or 1.25. Bk, and therefore every budget-line reference below, depends on this
      // having completed.
      CashFlow.SablonUygula(_app, _app.Bul("proje", id), oran);
    }
  }

  // ───────── Kişiler ─────────

  private void PersonelVeSefler()
  {
    // Personnel ids keyed by full name. A repeated name would replace the earlier id, and the şef
    // lookups after the list depend on these exact names.
    var ekip = new Dictionary<string, long>(StringComparer.Ordinal);
    // PersonelEkle is a local helper. Every person gets random phone, IBAN and dates from Demo, so
    // these values differ on each run.
    void PersonelEkle(string ad, string gorev, string meslek, long pid, string turu, decimal ucret) =>
      ekip[ad] = _app.Kaydet("personel", new Kayit
      {
        ["ad_soyad"] = ad, ["tckn"] = Demo.Tckn(), ["telefon"] = Demo.Telefon(),
        ["gorev"] = gorev, ["meslek"] = meslek, ["proje_id"] = pid,
        ["ucret_turu"] = turu,
        ["gunluk_ucret"] = turu == "gunluk" ? ucret : null,
        ["aylik_ucret"] = turu == "aylik" ? ucret : null,
        ["iban"] = Demo.Iban(),
        ["ise_giris_tarihi"] = Gun(-Demo.Sayi(160, 700)),
        ["sgk_giris_yapildi"] = 1,
        ["usta_yetki_belge_no"] = ((gorev == "usta") || (gorev == "kalfa")) && ad != "İbrahim Kara"
          ? "MYK-" + Demo.Sayi(1000000, 9999999).ToString(Inv) : null,
        ["usta_belge_bitis"] = (gorev == "usta") || (gorev == "kalfa")
          ? (ad == "Mustafa Er" ? Gun(-20)
            : (ad == "Osman Tekin" ? Gun(18) : Gun(Demo.Sayi(300, 1500)))) : null,
        ["saglik_raporu_bitis"] = ad == "Hasan Kurt" ? Gun(9) : Gun(Demo.Sayi(60, 360)),
        ["isg_egitim_tarihi"] = Gun(-Demo.Sayi(30, 300)),
        ["isg_egitim_bitis"] = ad == "Serdar Öztürk" ? Gun(-4) : Gun(Demo.Sayi(40, 700)),
        ["kkd_zimmet"] = gorev == "santiye_sefi" ? null
          : "Baret, emniyet ayakkabısı, iş eldiveni, reflektörlü yelek"
            + (((gorev == "usta") || (gorev == "kalfa") || (gorev == "isci")) ? ", paraşüt tipi emniyet kemeri" : ""),
        ["aktif"] = 1,
      });

    // Daily workers get only gunluk_ucret and monthly staff only aylik_ucret; the other field
    // stays null. Site chiefs get no kkd_zimmet. Usta, kalfa and isci rows get the safety harness
    // added to the base equipment list, while formen, operator and bekci get only the base list.
    PersonelEkle("Murat Kılınç", "santiye_sefi", "İnşaat mühendisi", _p1, "aylik", 85000m);
    PersonelEkle("Kadir Aslan", "santiye_sefi", "İnşaat mühendisi", _p2, "aylik", 78000m);
    PersonelEkle("Recep Şahin", "formen", "Kalıpçı", _p1, "gunluk", 2600m);
    PersonelEkle("Hüseyin Doğan", "formen", "Duvarcı", _p2, "gunluk", 2500m);
    // For the usta and kalfa rows, two named people have fixed certificate end dates, 20 days ago
    // and 18 days ahead, and the rest get a random 300 to 1500 days. One named usta is saved with
    // no certificate number.
    PersonelEkle("Ali Yavuz", "usta", "Kalıpçı", _p1, "gunluk", 2300m);
    PersonelEkle("Mustafa Er", "usta", "Demirci", _p1, "gunluk", 2300m);
    PersonelEkle("İbrahim Kara", "usta", "Duvarcı", _p2, "gunluk", 2200m);
    PersonelEkle("Osman Tekin", "usta", "Sıvacı", _p1, "gunluk", 2200m);
    PersonelEkle("Yusuf Polat", "kalfa", "Demirci", _p1, "gunluk", 1900m);
    PersonelEkle("Emre Çetin", "isci", "İnşaat işçisi", _p1, "gunluk", 1600m);
    // This worker's health report ends 9 days ahead. In the next row, the İSG training end is
    // fixed at 4 days ago; all other people get random future dates.
    PersonelEkle("Hasan Kurt", "isci", "İnşaat işçisi", _p1, "gunluk", 1600m);
    PersonelEkle("Serdar Öztürk", "isci", "İnşaat işçisi", _p2, "gunluk", 1600m);
    PersonelEkle("Cengiz Bulut", "operator", "İş makinesi operatörü", _p2, "gunluk", 2800m);
    PersonelEkle("Nuri Aksu", "bekci", "Bekçi", _p1, "aylik", 32000m);
    PersonelEkle("Tuncay Er", "isci", "İnşaat işçisi", _p2, "gunluk", 1600);

    // Şantiye şefleri projelere bağlanır.
    foreach (var (pid, sef) in new[] { (_p1, "Murat Kılınç"), (_p2, "Kadir Aslan"), (_p3, "Kadir Aslan") })
    {
      // Passing pid as the id updates the existing project row instead of inserting a new one. The
      // link is made here because the personnel rows needed the project ids first. The third
      // project reuses the second project's şef.
      _app.Kaydet("proje", new Kayit { ["santiye_sefi_id"] = ekip[sef] }, pid, sessiz: KaydetSecenek.DenetimsizSecenek);
    }
  }

  private void Cariler()
  {
    // Cari merges the default phone, kvkk_onay and aktif keys into each record, saves it with
    // Sessiz, and stores the new id under the given key. Reusing a key would overwrite the earlier
    // id.
    _c = new Dictionary<string, long>(StringComparer.Ordinal);
    void Cari(string anahtar, Kayit veri) => _c[anahtar] = _app.Kaydet("cari", Birles(veri, new Kayit
    {
      ["telefon"] = Demo.Telefon(), ["kvkk_onay"] = 1, ["aktif"] = 1,
    }), sessiz: Sessiz);

    // Supplier vade_gun values matter later. Giderler reads them back to set invoice due dates: 45
    // days for concrete, 30 for steel, 60 for bricks.
    Cari("beton", new Kayit { ["unvan"] = "Bursa Hazır Beton A.Ş.", ["tur"] = "tedarikci", ["kisi_turu"] = "sirket",
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Ertuğrulgazi", ["yetkili"] = "Sinan Ergin",
      ["eposta"] = "siparis@tedarikci.example", ["iban"] = Demo.Iban(), ["vade_gun"] = 45,
      ["adres"] = "Demirtaş OSB Bursa" });
    // risk_limiti is set only on this supplier.
    Cari("demir", new Kayit { ["unvan"] = "Marmara Demir Çelik Ltd. Şti.", ["tur"] = "tedarikci", ["kisi_turu"] = "sirket",
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Uludağ", ["yetkili"] = "Kenan Tunç",
      ["iban"] = Demo.Iban(), ["vade_gun"] = 30, ["risk_limiti"] = 1500000 });
    Cari("market", new Kayit { ["unvan"] = "Nilüfer Yapı Market Ltd. Şti.", ["tur"] = "tedarikci", ["kisi_turu"] = "sirket",
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Nilüfer", ["iban"] = Demo.Iban(), ["vade_gun"] = 30 });
    Cari("elektrik_m", new Kayit { ["unvan"] = "Ulu Elektrik Malzemeleri", ["tur"] = "tedarikci", ["kisi_turu"] = "sirket",
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Osmangazi", ["iban"] = Demo.Iban(), ["vade_gun"] = 30 });
    Cari("tugla", new Kayit { ["unvan"] = "Akyol Tuğla ve Gazbeton San.", ["tur"] = "tedarikci", ["kisi_turu"] = "sirket",
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "İnegöl", ["iban"] = Demo.Iban(), ["vade_gun"] = 60 });
    Cari("iskele", new Kayit { ["unvan"] = "Kaya İskele ve Kalıp Kiralama", ["tur"] = "tedarikci", ["kisi_turu"] = "sirket",
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Yıldırım", ["iban"] = Demo.Iban(), ["vade_gun"] = 30 });
    Cari("dograma", new Kayit { ["unvan"] = "Pen-Kar PVC Doğrama", ["tur"] = "tedarikci", ["kisi_turu"] = "sirket",
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Nilüfer", ["iban"] = Demo.Iban(), ["vade_gun"] = 45 });

    // Subcontractors: persons (sahis) get a Tckn and companies a Vkn, and the same rule holds for
    // the customers below. This key is used by both projects' formwork contracts.
    Cari("t_kalip", new Kayit { ["unvan"] = "Demirtaş Kalıp İnşaat (Ahmet Demirtaş)", ["tur"] = "tasaron",
      ["kisi_turu"] = "sahis", ["vkn_tckn"] = Demo.Tckn(), ["vergi_dairesi"] = "Gemlik",
      ["uzmanlik"] = "Kalıp-demir-beton", ["yetki_belge_no"] = "UST-16-44812", ["sgk_alt_isveren_no"] = "Alt işv. 017",
      ["iban"] = Demo.Iban() });
    Cari("t_siva", new Kayit { ["unvan"] = "Yıldız Sıva Şap Ltd. Şti.", ["tur"] = "tasaron", ["kisi_turu"] = "sirket",
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Osmangazi", ["uzmanlik"] = "Sıva-şap",
      ["sgk_alt_isveren_no"] = "Alt işv. 021", ["iban"] = Demo.Iban() });
    Cari("t_elektrik", new Kayit { ["unvan"] = "Akın Elektrik Taahhüt", ["tur"] = "tasaron", ["kisi_turu"] = "sahis",
      ["vkn_tckn"] = Demo.Tckn(), ["vergi_dairesi"] = "Nilüfer", ["uzmanlik"] = "Elektrik", ["iban"] = Demo.Iban() });
    Cari("t_tesisat", new Kayit { ["unvan"] = "Özkan Tesisat Mühendislik", ["tur"] = "tasaron", ["kisi_turu"] = "sirket",
      ["vkn_tckn"] = Demo.Vkn(), ["vergi_dairesi"] = "Yıldırım", ["uzmanlik"] = "Sıhhi tesisat", ["iban"] = Demo.Iban() });
    // This subcontractor has no IBAN and no later contract or report row.
    Cari("t_seramik", new Kayit { ["unvan"] = "Bekir Usta Seramik", ["tur"] = "tasaron", ["kisi_turu"] = "sahis",
      ["vkn_tckn"] = Demo.Tckn(), ["vergi_dairesi"] = "Nilüfer", ["uzmanlik"] = "Seramik-fayans" });

    // Customers become keys m0 to m9 by index. Sales reuse m0 for two units, and m9 both takes the
    // unit option and buys P2-14.
    string[] adlar = { "Ahmet Yılmaz", "Zeynep Arslan", "Burak ve Seda Güneş", "Fatma Çelik", "Okan Demir", "Elif Şahin", "Mehmet Ali Kaya", "Selin Aydın", "Kemal Özdemir", "Gülşen Ateş" };
    for (int i = 0; i < adlar.Length; i++)
    {
      var ad = adlar[i];
      // whatsapp_izin is 0 when i % 3 == 2, so customers m2, m5 and m8 opt out and the other seven
      // opt in.
      Cari("m" + i.ToString(Inv), new Kayit { ["unvan"] = ad, ["tur"] = "musteri", ["kisi_turu"] = "sahis",
        ["vkn_tckn"] = Demo.Tckn(), ["eposta"] = Demo.Eposta(ad), ["adres"] = Demo.Adres("Bursa"), ["whatsapp_izin"] = (i % 3 == 2) ? 0 : 1 });
    }
    // The employer of the third project. It is referenced only by the advance in
    // DigerKasaHareketleri.
    Cari("isveren", new Kayit { ["unvan"] = "Dr. Cem Erdem", ["tur"] = "musteri", ["kisi_turu"] = "sahis",
      ["vkn_tckn"] = Demo.Tckn(), ["notlar"] = "Mudanya villa taahhüt işinin işvereni." });
    // The two landowners. BagimsizBolumler assigns the owner units to arsa1 or arsa2, and D2 to
    // arsa1.
    Cari("arsa1", new Kayit { ["unvan"] = "Halil Uçar", ["tur"] = "arsa_sahibi", ["kisi_turu"] = "sahis",
      ["vkn_tckn"] = Demo.Tckn(), ["whatsapp_izin"] = 1 });
    Cari("arsa2", new Kayit { ["unvan"] = "Nermin Uçar", ["tur"] = "arsa_sahibi", ["kisi_turu"] = "sahis", ["vkn_tckn"] = Demo.Tckn() });
    Cari("ortak", new Kayit { ["unvan"] = "Levent Aydemir", ["tur"] = "ortak", ["kisi_turu"] = "sahis",
      ["vkn_tckn"] = Demo.Tckn(), ["notlar"] = "Görükle Vadi Evleri %30 ortağı." });
  }

  private void Malzemeler()
  {
    _m = new Dictionary<string, long>(StringComparer.Ordinal);
    // Each material carries a unit and a default budget-line code. SiparisEkle turns that code
    // into the ordering project's own budget line through Bk.
    foreach (var (kod, ad, grup, birim, kalem) in new[]
    {
      ("HB-C30", "Hazır beton C30/37", "beton", "m3", "04.01"),
      ("HB-C25", "Hazır beton C25/30", "beton", "m3", "04.01"),
      ("DM-12", "Nervürlü inşaat demiri Ø12", "demir", "ton", "04.02"),
      ("DM-16", "Nervürlü inşaat demiri Ø16", "demir", "ton", "04.02"),
      ("CM-42", "Portland çimento 42,5 (50 kg)", "cimento_harc", "torba", "05.01"),
      ("TG-19", "Yatay delikli tuğla 19'luk", "tugla_blok", "adet", "04.04"),
      ("GB-20", "Gazbeton blok 20 cm", "tugla_blok", "adet", "04.04"),
      ("KP-21", "Plywood kalıp 21 mm", "kalip_iskele", "m2", "04.03"),
      ("YL-EPS", "EPS mantolama levhası 5 cm", "yalitim", "m2", "08.01"),
      ("SR-60", "Granit seramik 60x60", "seramik_kaplama", "m2", "05.02"),
      ("AL-SAT", "Saten alçı (25 kg)", "boya", "torba", "05.03"),
      ("PPR-25", "PPR boru Ø25", "tesisat", "mt", "06.01"),
      ("NYA-25", "NYA kablo 2,5 mm²", "elektrik", "mt", "07.01"),
      ("PVC-P", "PVC pencere (ısıcamlı)", "dograma", "m2", "05.04"),
    })
    {
      // Every material is stored with 20% VAT. The product code becomes the _m key that
      // SiparisEkle looks up.
      _m[kod] = _app.Kaydet("malzeme", new Kayit
      {
        ["kod"] = kod, ["ad"] = ad, ["grup"] = grup, ["birim"] = birim,
        ["kdv_orani"] = 20, ["varsayilan_butce_kalem_kodu"] = kalem, ["aktif"] = 1,
      });
    }
  }

  private void BagimsizBolumler()
  {
    // Rebuilds _bolum. Entries are added in this order: the two shops, then A block, then B block,
    // then the second project.
    _bolum = new Dictionary<string, long>(StringComparer.Ordinal);

    // Zemin kattaki iki dükkân; D2 arsa sahibinin.
    foreach (var (blok, kat, no, tip, brut, net) in new[]
    {
      ("A", 0, "D1", "dukkan", 95m, 74m),
      ("A", 0, "D2", "dukkan", 110m, 88m),
    })
    {
      // bb_no is computed from _bolum.Count + 1 before the new id is added, so D1 gets "1", D2
      // gets "2", and A block continues from "3". D1 lists at 95 × 55,000 = 5,225,000 before
      // rounding, with land share 95 / 2805 × 1450 ≈ 49.1. D2 is owner-held and has no list price.
      _bolum["P1-" + no] = _app.Kaydet("bagimsiz_bolum", new Kayit
      {
        ["proje_id"] = _p1, ["blok"] = blok, ["kat"] = kat, ["daire_no"] = no,
        ["bb_no"] = (_bolum.Count + 1).ToString(Inv), ["tip"] = tip,
        ["brut_m2"] = brut, ["net_m2"] = net, ["arsa_payi"] = ArsaPayi(brut),
        ["cephe"] = "guney",
        ["sahiplik"] = no == "D2" ? "arsa_sahibi" : "muteahhit",
        ["arsa_sahibi_id"] = no == "D2" ? _c["arsa1"] : null,
        ["liste_fiyati"] = no == "D2" ? null : CashFlow.Yuvarla(brut * 55000m, -3),
        ["durum"] = "satilik", ["teslim_tarihi"] = Gun(150),
      });
    }

    // A ve B blok: beş katın her birinde bir 3+1 ve bir 2+1. B blokta ilk dört kat ile
    // A blokta 1 numaralı daire arsa sahiplerine düşer.
    foreach (var blok in new[] { "A", "B" })
    {
      // no starts again at 1 for each block and rises once per unit. On floor k, the 3+1 gets
      // number 2k−1 and the 2+1 gets 2k, so each block runs from 1 to 10.
      int no = 1;
      for (int kat = 1; kat <= 5; kat++)
      {
        foreach (var (tip, brut, net, cephe) in new[]
        {
          ("3_1", 145m, 122m, "guney,dogu"),
          ("2_1", 115m, 96m, "kuzey,bati"),
        })
        {
          // Owner units are B-1 to B-8 (floors 1–4) plus A-1. With D2, that makes 10 of the 22
          // units. B floors 3–4 (B-5 to B-8) go to arsa2, and the rest go to arsa1.
          var arsaSahibi = (blok == "B" && kat <= 4) || (blok == "A" && no == 1);
          // Keys read P1-A-1 … P1-B-10, and bb_no continues from the shops: A-1 is 3, A-10 is 12,
          // B-1 is 13. Contractor 3+1 units list at 145 × 42,000 = 6,090,000 before rounding; 2+1
          // units use 43,500 per m².
          _bolum[$"P1-{blok}-" + no.ToString(Inv)] = _app.Kaydet("bagimsiz_bolum", new Kayit
          {
            ["proje_id"] = _p1, ["blok"] = blok, ["kat"] = kat, ["daire_no"] = no.ToString(Inv),
            ["bb_no"] = (_bolum.Count + 1).ToString(Inv),
            ["tip"] = tip, ["brut_m2"] = brut, ["net_m2"] = net, ["arsa_payi"] = ArsaPayi(brut), ["cephe"] = cephe,
            ["sahiplik"] = arsaSahibi ? "arsa_sahibi" : "muteahhit",
            ["arsa_sahibi_id"] = arsaSahibi ? (blok == "B" && kat >= 3 ? _c["arsa2"] : _c["arsa1"]) : null,
            ["liste_fiyati"] = arsaSahibi ? null : CashFlow.Yuvarla(brut * (tip == "3_1" ? 42000m : 43500m), -3),
            ["durum"] = "satilik", ["teslim_tarihi"] = Gun(150),
          });
          no++;
        }
      }
    }

    // İkinci proje: altı kat, katta üç daire; en üst kat satışa kapalı.
    int daireNo = 1;
    // Second project: six floors with three units each, giving P2-1 to P2-18. Floor k holds 3k−2
    // (2+1), 3k−1 (3+1) and 3k (1+1). Floor 6 (P2-16 to P2-18) is saved as satisa_kapali. These
    // units get no bb_no or arsa_payi.
    for (int kat = 1; kat <= 6; kat++)
    {
      foreach (var (tip, brut, net) in new[] { ("2_1", 105m, 88m), ("3_1", 135m, 113m), ("1_1", 65m, 52m) })
      {
        // List price example: P2-5 is the floor-2 3+1, so 135 × 38,000 = 5,130,000, the same as
        // its sale price below. 1+1 units use 39,500 per m².
        _bolum["P2-" + daireNo.ToString(Inv)] = _app.Kaydet("bagimsiz_bolum", new Kayit
        {
          ["proje_id"] = _p2, ["blok"] = "A", ["kat"] = kat, ["daire_no"] = daireNo.ToString(Inv),
          ["tip"] = tip, ["brut_m2"] = brut, ["net_m2"] = net,
          ["cephe"] = tip == "1_1" ? "kuzey" : "guney,bati", ["sahiplik"] = "muteahhit",
          ["liste_fiyati"] = CashFlow.Yuvarla(brut * (tip == "1_1" ? 39500m : 38000m), -3),
          ["durum"] = kat == 6 ? "satisa_kapali" : "satilik", ["teslim_tarihi"] = Gun(340),
        });
        daireNo++;
      }
    }

    // Bir opsiyon: daireyi güvenceye aldı, peşinat ödenmesi bekleniyor.
    _app.Kaydet("bagimsiz_bolum",
      new Kayit { ["durum"] = "opsiyonlu", ["opsiyon_musteri_id"] = _c["m9"], ["opsiyon_bitis"] = Gun(2) },
      id: _bolum["P1-A-8"]);
  }

  // ───────── Kat karşılığı ve vadeli satışlar ─────────

  private void DaireSatislari()
  {
    // Vadesi bugüne kadar gelmiş ödemeler tahsil edilmiş sayılır; her satırın son sütunu,
    // sondan kaç vadeli ödemenin açık kalacağını belirtir.
    var satislar = new[]
    {
      ("P1-A-2", "m0", 260, 4950000m, 1500000m, 0m, 18, 0m, 2),
      ("P1-A-4", "m1", 220, 4900000m, 2000000m, 2000000m, 6, 0m, 0),
      ("P1-A-6", "m2", 180, 6050000m, 1800000m, 0m, 24, 8m, 1),
      ("P1-A-7", "m3", 150, 6150000m, 6150000m, 0m, 0, 0m, 0),
      ("P1-A-9", "m4", 120, 6100000m, 2000000m, 3000000m, 10, 0m, 0),
      ("P1-B-9", "m5", 75, 6250000m, 1900000m, 0m, 24, 10m, 0),
      ("P1-B-10", "m6", 30, 5000000m, 1500000m, 0m, 12, 0m, 0),
      ("P2-1", "m7", 110, 3990000m, 1200000m, 0m, 24, 6m, 3),
      ("P2-5", "m8", 80, 5130000m, 2000000m, 2500000m, 6, 0m, 0),
      ("P2-10", "m0", 40, 2560000m, 800000m, 0m, 12, 0m, 0),
      ("P2-14", "m9", 12, 5100000m, 1300000m, 0m, 18, 5m, 0),
    };
    // Each tuple gives: unit key, customer key, days since the sale, price, down payment, loan
    // amount, instalment count, vade farkı percent, and open trailing payments. s also marks
    // position: index 5 (P1-B-9) is the sale whose last collected payment is a cheque.
    for (int s = 0; s < satislar.Length; s++)
    {
      var (bolum, musteri, gunCikar, bedel, pesinat, kredi, taksit, vadeFarki, adet) = satislar[s];
      // The sale date lies gunCikar days back. The first instalment is due 30 days after it, and
      // the notary date is 2 days after it.
      var tarih = Gun(-gunCikar);
      // A sale with a loan is a title-deed sale with no notary fields; the others get a random
      // notary number. The empty kalemler list means no line items are passed, and the payment
      // rows are read back from satis_taksit right after.
      var sid = _app.Kaydet("daire_satis", new Kayit
      {
        ["bagimsiz_bolum_id"] = _bolum[bolum], ["musteri_id"] = _c[musteri],
        ["satis_tarihi"] = tarih, ["satis_bedeli"] = bedel, ["pesinat"] = pesinat,
        ["kredi_tutari"] = kredi, ["taksit_sayisi"] = taksit,
        ["ilk_taksit_tarihi"] = Tr.TarihEkle(tarih, 30),
        ["vade_farki_yuzde"] = vadeFarki,
        ["sozlesme_turu"] = kredi > 0 ? "tapuda_satis" : "satis_vaadi_noter",
        ["noter_yevmiye_no"] = kredi > 0 ? null : Demo.Sayi(10000, 39999).ToString(Inv),
        ["noter_tarihi"] = kredi > 0 ? null : Tr.TarihEkle(tarih, 2),
        ["satis_temsilcisi"] = _u["satis"], ["durum"] = "aktif",
      }, kalemler: new List<Kayit>(), sessiz: Sessiz);

      // Reads the sale's satis_taksit rows by due date, then sira. It keeps only the rows whose
      // vade_tarihi is not after _bugun in an ordinal text comparison.
      var taksitSatirlari = _app.Db.Satirlar("SELECT * FROM `satis_taksit` WHERE `daire_satis_id` = ? ORDER BY `vade_tarihi`, `sira`", sid)
        .Where(r => CashFlow.CompareOrdinalText(r.Metin("vade_tarihi"), _bugun) <= 0).ToList();
      // Example: with 7 rows due and a last column of 2, the first 5 are paid. With 1 row due and
      // a column of 3, Math.Max gives 0 and nothing is collected. A column of 0 collects every due
      // row, as for the fully prepaid P1-A-7.
      var odenenSayisi = Math.Max(0, taksitSatirlari.Count - adet);
      // Take keeps the earliest due rows, so the open ones are always the latest due.
      var odenenler = taksitSatirlari.Take(odenenSayisi).ToList();
      for (int i = 0; i < odenenler.Count; i++)
      {
        var t = odenenler[i];
        // Altıncı satışın son tahsilatı çekle alınır.
        var son = s == 5 && i == odenenler.Count - 1;
        // Rows of type "taksit" are collected 0 to 4 random days after their due date, while other
        // payment types keep the due date. EnKucuk with _bugun then caps the result at today.
        var hareketTarihi = CashFlow.EnKucuk(_bugun, Tr.TarihEkle(t.Metin("vade_tarihi"),
          t.Metin("odeme_turu") == "taksit" ? (int)Demo.Sayi(0, 4) : 0));
        // Every collection goes into the first bank account. Loan rows use bank transfer, the
        // chosen last row uses a cheque, and the rest pick from an array where havale_eft appears
        // twice out of three. The cheque number, bank and due date (25 days ahead) are filled only
        // for that cheque row.
        _app.Kaydet("kasa_hareket", new Kayit
        {
          ["tarih"] = hareketTarihi, ["tur"] = "taksit", ["hesap_id"] = _h["ziraat"],
          ["odeme_sekli"] = son ? "cek" : (t.Metin("odeme_turu") == "kredi" ? "havale_eft"
            : Demo.Sec(new[] { "havale_eft", "havale_eft", "nakit" })),
          ["tutar"] = t.Ondalik("tutar"), ["ilgili_satis_id"] = sid,
          ["aciklama"] = _app.Goster("satis_taksit", "odeme_turu", t["odeme_turu"]) + " ödemesi",
          ["cek_senet_no"] = son ? Demo.Sayi(1000000, 9999999).ToString(Inv) : null,
          ["cek_vade"] = son ? Gun(25) : null, ["cek_banka"] = son ? "İş Bankası Nilüfer" : null,
        }, sessiz: Sessiz);
      }
    }
  }

  // ───────── Taşeron sözleşmeleri ve hakedişler ─────────

  private void TaseronVeHakedisler()
  {
    // Adds contract defaults after Oran has added the rates. Caller keys still win, which is how
    // the electrical contract keeps "goturu".
    long Sozlesme(Kayit veri, List<Kayit> kalemler) => _app.Kaydet("tasaron_sozlesme",
      Birles(veri, new Kayit { ["sozlesme_turu"] = "birim_fiyat", ["durum"] = "aktif", ["malzeme_kimde"] = "isveren" }),
      kalemler: kalemler);

    // 1. proje: kalıp, sıva ve elektrik taşeronları.
    var kalip1 = Sozlesme(Oran(new Kayit
    {
      ["proje_id"] = _p1, ["tasaron_id"] = _c["t_kalip"], ["konu"] = "Kaba inşaat kalıp-demir-beton işçiliği (A ve B blok)",
      ["sozlesme_tarihi"] = Gun(-275), ["baslangic_tarihi"] = Gun(-270), ["bitis_tarihi"] = Gun(-60),
      ["avans_tutari"] = 300000, ["gunluk_gecikme_cezasi"] = 2500,
    }), new List<Kayit> {
      new Kayit { ["is_kalemi"] = "Temel, perde ve bodrum kalıp-demir-beton işçiliği", ["butce_kalem_id"] = Bk(_p1, "04.03"), ["birim"] = "m2", ["miktar"] = 2600, ["birim_fiyat"] = 470 },
      new Kayit { ["is_kalemi"] = "Döşeme, kiriş ve kolon kalıp-demir-beton işçiliği", ["butce_kalem_id"] = Bk(_p1, "04.03"), ["birim"] = "m2", ["miktar"] = 5850, ["birim_fiyat"] = 430 },
    });

    // Plastering contract: avans_tutari and avans_mahsup_yuzde are set to 0 and override Oran's
    // 10. Lines are 7,800 m² × 135 and 2,600 m² × 95, in this order.
    var siva = Sozlesme(Oran(new Kayit
    {
      ["proje_id"] = _p1, ["tasaron_id"] = _c["t_siva"], ["konu"] = "İç sıva, saten alçı ve şap işçiliği",
      ["sozlesme_tarihi"] = Gun(-95), ["baslangic_tarihi"] = Gun(-90), ["bitis_tarihi"] = Gun(30),
      ["avans_tutari"] = 0, ["avans_mahsup_yuzde"] = 0, ["gunluk_gecikme_cezasi"] = 1500,
    }), new List<Kayit> {
      new Kayit { ["is_kalemi"] = "Kara sıva ve saten alçı", ["butce_kalem_id"] = Bk(_p1, "05.01"), ["birim"] = "m2", ["miktar"] = 7800, ["birim_fiyat"] = 135 },
      new Kayit { ["is_kalemi"] = "Şap (5 cm)", ["butce_kalem_id"] = Bk(_p1, "05.01"), ["birim"] = "m2", ["miktar"] = 2600, ["birim_fiyat"] = 95 },
    });

    // Lump-sum electrical contract: 22 flats × 38,000 plus one common-area item of 145,000. No
    // gunluk_gecikme_cezasi is given.
    var elektrik = Sozlesme(Oran(new Kayit
    {
      ["proje_id"] = _p1, ["tasaron_id"] = _c["t_elektrik"], ["konu"] = "Elektrik ve zayıf akım tesisatı işçiliği",
      ["sozlesme_turu"] = "goturu", ["sozlesme_tarihi"] = Gun(-62), ["baslangic_tarihi"] = Gun(-60), ["bitis_tarihi"] = Gun(8),
      ["avans_tutari"] = 0, ["avans_mahsup_yuzde"] = 0,
    }), new List<Kayit> {
      new Kayit { ["is_kalemi"] = "Daire elektrik tesisatı (boru, kablo, buat)", ["butce_kalem_id"] = Bk(_p1, "07.01"), ["birim"] = "adet", ["miktar"] = 22, ["birim_fiyat"] = 38000 },
      new Kayit { ["is_kalemi"] = "Ortak alan, pano ve topraklama", ["butce_kalem_id"] = Bk(_p1, "07.01"), ["birim"] = "goturu", ["miktar"] = 1, ["birim_fiyat"] = 145000 },
    });

    // 2. proje
    var kalip2 = Sozlesme(Oran(new Kayit
    {
      ["proje_id"] = _p2, ["tasaron_id"] = _c["t_kalip"], ["konu"] = "Kaba inşaat kalıp-demir-beton işçiliği",
      ["sozlesme_tarihi"] = Gun(-145), ["baslangic_tarihi"] = Gun(-140), ["bitis_tarihi"] = Gun(45),
      ["avans_tutari"] = 200000, ["gunluk_gecikme_cezasi"] = 2500,
    }), new List<Kayit> {
      new Kayit { ["is_kalemi"] = "Temel, perde ve bodrum kalıp-demir-beton işçiliği", ["butce_kalem_id"] = Bk(_p2, "04.03"), ["birim"] = "m2", ["miktar"] = 1988, ["birim_fiyat"] = 480 },
      new Kayit { ["is_kalemi"] = "Döşeme, kiriş ve kolon kalıp-demir-beton işçiliği", ["butce_kalem_id"] = Bk(_p2, "04.03"), ["birim"] = "m2", ["miktar"] = 4460, ["birim_fiyat"] = 440 },
    });

    // Plumbing contract with a 50,000 advance. The offset rate stays at Oran's default of 10,
    // because only avans_tutari is set.
    var tesisat = Sozlesme(Oran(new Kayit
    {
      ["proje_id"] = _p2, ["tasaron_id"] = _c["t_tesisat"], ["konu"] = "Sıhhi tesisat ve doğalgaz iç tesisat işçiliği",
      ["sozlesme_tarihi"] = Gun(-22), ["baslangic_tarihi"] = Gun(-20), ["bitis_tarihi"] = Gun(200), ["avans_tutari"] = 50000,
    }), new List<Kayit> {
      new Kayit { ["is_kalemi"] = "Daire sıhhi tesisat işçiliği", ["butce_kalem_id"] = Bk(_p2, "06.01"), ["birim"] = "adet", ["miktar"] = 18, ["birim_fiyat"] = 26000 },
      new Kayit { ["is_kalemi"] = "Doğalgaz iç tesisat işçiliği", ["butce_kalem_id"] = Bk(_p2, "06.01"), ["birim"] = "adet", ["miktar"] = 18, ["birim_fiyat"] = 9500 },
    });

    // Hakedişler: onaylananlar yanlarındaki oranda ödenmiş sayılır; biri onay bekliyor,
    // biri taslakta kalıyor.
    var onaylananlar = new List<(long Id, decimal Pay)>();
    // Each entry pairs a progress-payment id with the share of its net_odenecek that is later
    // paid. Here the period ends 210 days ago, and the quantities are 1,400 of the first contract
    // line and 600 of the second.
    onaylananlar.Add((HakedisEkle(kalip1, -210, new[] { 1400m, 600m }, true, new Kayit { ["bildirilen_iscilik"] = 290000 }), 1.0m));
    onaylananlar.Add((HakedisEkle(kalip1, -150, new[] { 1200m, 1500m }, true, new Kayit { ["bildirilen_iscilik"] = 385000 }), 1.0m));
    onaylananlar.Add((HakedisEkle(kalip1, -100, new[] { 0m, 2100m }, true, new Kayit { ["bildirilen_iscilik"] = 280000 }), 1.0m));
    // Carries a 12,500 late-penalty deduction and is paid at half (0.5).
    onaylananlar.Add((HakedisEkle(kalip1, -55, new[] { 0m, 1650m }, true, new Kayit
    {
      ["bildirilen_iscilik"] = 220000, ["ceza_kesinti"] = 12500, ["kesinti_aciklama"] = "5 gün gecikme cezası",
    }), 0.5m));
    onaylananlar.Add((HakedisEkle(siva, -60, new[] { 1800m, 400m }, true, new Kayit { ["bildirilen_iscilik"] = 95000 }), 1.0m));
    // Approved with an 8,400 material deduction, but its share is 0.0, so the payment loop skips
    // it and it stays unpaid.
    onaylananlar.Add((HakedisEkle(siva, -30, new[] { 2200m, 600m }, true, new Kayit
    {
      ["bildirilen_iscilik"] = 120000, ["malzeme_kesinti"] = 8400, ["kesinti_aciklama"] = "Fazla alçı tüketimi",
    }), 0.0m));
    // Never added to onaylananlar. It stays onay_bekliyor with no onay_tarihi and no payment.
    HakedisEkle(siva, -2, new[] { 1300m, 300m }, false, new Kayit { ["durum"] = "onay_bekliyor", ["bildirilen_iscilik"] = 70000 });
    // Bills 9 of the 22 flat units and none of the common-area item. It is approved but unpaid.
    onaylananlar.Add((HakedisEkle(elektrik, -20, new[] { 9m, 0m }, true, new Kayit { ["bildirilen_iscilik"] = 90000 }), 0.0m));
    onaylananlar.Add((HakedisEkle(kalip2, -100, new[] { 1988m, 0m }, true, new Kayit { ["bildirilen_iscilik"] = 260000 }), 1.0m));
    // Second formwork payment for the second project, 60% paid.
    onaylananlar.Add((HakedisEkle(kalip2, -55, new[] { 0m, 1600m }, true, new Kayit { ["bildirilen_iscilik"] = 230000 }), 0.6m));
    // Left as taslak. It has no bildirilen_iscilik and gets no approval or payment.
    HakedisEkle(kalip2, -5, new[] { 0m, 900m }, false, new Kayit { ["durum"] = "taslak" });

    // After its progress payments, the first formwork contract is updated to gecici_kabul dated 40
    // days ago, with guarantee return 20 days ahead.
    _app.Kaydet("tasaron_sozlesme",
      new Kayit { ["durum"] = "gecici_kabul", ["gecici_kabul_tarihi"] = Gun(-40), ["teminat_iade_tarihi"] = Gun(20) },
      id: kalip1);

    // Sözleşme avansları.
    _app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = Gun(-265), ["tur"] = "avans", ["hesap_id"] = _h["garanti"], ["odeme_sekli"] = "havale_eft", ["tutar"] = 300000, ["ilgili_sozlesme_id"] = kalip1, ["aciklama"] = "Sözleşme avansı" }, sessiz: Sessiz);
    // The advances repeat each contract's avans_tutari (300,000 above, 200,000 here, 50,000 next).
    // Each is paid from the second bank a few days after the contract start.
    _app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = Gun(-138), ["tur"] = "avans", ["hesap_id"] = _h["garanti"], ["odeme_sekli"] = "havale_eft", ["tutar"] = 200000, ["ilgili_sozlesme_id"] = kalip2, ["aciklama"] = "Sözleşme avansı" }, sessiz: Sessiz);
    _app.Kaydet("kasa_hareket", new Kayit { ["tarih"] = Gun(-18), ["tur"] = "avans", ["hesap_id"] = _h["garanti"], ["odeme_sekli"] = "havale_eft", ["tutar"] = 50000, ["ilgili_sozlesme_id"] = tesisat, ["aciklama"] = "Mobilizasyon avansı" }, sessiz: Sessiz);

    // Pays only the approved entries with a positive share. A share of 0 keeps the payment
    // approved but unpaid.
    foreach (var (id, pay) in onaylananlar)
    {
      if (pay <= 0) continue;
      // Reloads the stored row because net_odenecek and hakedis_no are not set in this class and
      // are read from the saved record.
      var h = _app.Bul("hakedis", id);
      // Paid 12 days after the period end, but not after today, from the second bank. Example: the
      // 0.5 entry ending 55 days ago is paid 43 days ago at half of net_odenecek, rounded to 2
      // decimals.
      _app.Kaydet("kasa_hareket", new Kayit
      {
        ["tarih"] = CashFlow.EnKucuk(_bugun, Tr.TarihEkle(h.Metin("donem_bitis"), 12)), ["tur"] = "hakedis", ["hesap_id"] = _h["garanti"],
        ["odeme_sekli"] = "havale_eft", ["tutar"] = CashFlow.Yuvarla(h.Ondalik("net_odenecek") * pay, 2),
        ["ilgili_hakedis_id"] = id, ["aciklama"] = h.Metin("hakedis_no") + " ödemesi",
      }, sessiz: Sessiz);
    }
  }

  /// <summary>
  /// Builds progress-payment lines from a contract's own lines by position, saves the record, and,
  /// when onayla is true, approves it in a second step.
  /// </summary>
  private long HakedisEkle(long sid, int bitisGun, decimal[] miktarlar, bool onayla, Kayit? ek = null)
  {
    // ek defaults to an empty record. It is then mutated by Birles and becomes the saved record
    // itself.
    ek ??= new Kayit();
    // The contract lines in stored order. miktarlar[i] pairs with allKalemler[i], so a quantity
    // array must not be longer than the contract's line list.
    var allKalemler = _app.Kalemler("tasaron_sozlesme",
      sid);
    var hakedisKalemleri = new List<Kayit>();
    for (int i = 0; i < miktarlar.Length; i++)
    {
      // Zero quantities produce no line. For example, { 0, 2100 } yields a single line for the
      // second contract item.
      if (miktarlar[i] > 0)
      {
        hakedisKalemleri.Add(new Kayit
        {
          ["sozlesme_kalem_id"] = allKalemler[i].Id,
          ["bu_donem_miktar"] = miktarlar[i],
        });
      }
    }
    // Approved records are saved first as taslak and moved to onaylandi by the later update.
    // Others take ek's durum, or taslak when ek has none.
    var durum = onayla ? "taslak" : (ek.MetinVeyaNull("durum") ?? "taslak");
    // The period covers the 40 days before the end. For example, bitisGun −210 gives −250 to −210.
    // Keys already in ek win over these through Birles.
    var id = _app.Kaydet("hakedis", Birles(ek, new Kayit
    {
      ["sozlesme_id"] = sid,
      ["donem_baslangic"] = Gun(bitisGun - 40),
      ["donem_bitis"] = Gun(bitisGun), ["durum"] = durum,
    }), kalemler: hakedisKalemleri);

    if (onayla)
    {
      // A second Kaydet with the id updates the same row to onaylandi and marks the SGK
      // declaration as received.
      _app.Kaydet("hakedis", new Kayit
      {
        ["durum"] = "onaylandi",
        ["sgk_bildirge_alindi"] = 1,
      }, id);
      // onay_tarihi is written straight through Db.Guncelle. It is 4 days after the period end but
      // never after today: −55 gives −51, and −2 gives 0.
      _app.Db.Guncelle("hakedis", new Kayit { ["onay_tarihi"] = Gun(Math.Min(0, bitisGun + 4)) }, id);
    }
    return id;
  }

  // ───────── Giderler (fatura ve kayıt fişi) ─────────

  private void Giderler()
  {
    // Each tuple gives: project, budget-line code, supplier key or null, description, net amount,
    // days since the document, document type, and the share of the gross amount paid (0, 0.5 or
    // 1).
    var giderler = new List<(long Proje, string ButceKod, string? Cari, string Aciklama, decimal Tutar, long GunOnce, string BelgeTuru, decimal OdenenPay)>
    {
      (_p1, "02.01", null, "Proje çizim ve mimari / statik hizmet bedeli", 980000m, 330, "efatura", 1.0m),
      (_p1, "02.01", null, "Nilüfer Belediyesi ruhsat harçları", 420000m, 325, "makbuz", 1.0m),
      (_p1, "02.02", null, "Yapı denetim hizmet bedeli (1. ve 2. taksit)", 600000m, 300, "efatura", 1.0m),
      (_p1, "02.02", null, "Yapı denetim hizmet bedeli (3. taksit)", 300000m, 120, "efatura", 1.0m),
      (_p1, "03.01", null, "Hafriyat, nakliye ve döküm sahası bedeli", 690000m, 290, "efatura", 1.0m),
      (_p1, "04.01", "beton", "C30 hazır beton — temel", 920000m, 268, "efatura", 1.0m),
      (_p1, "04.01", "beton", "C30 hazır beton — bodrum ve zemin", 760000m, 235, "efatura", 1.0m),
      (_p1, "04.01", "beton", "C30 hazır beton — 1. ve 2. kat", 845000m, 200, "efatura", 1.0m),
      (_p1, "04.01", "beton", "C30 hazır beton — 3. ve 4. kat", 880000m, 165, "efatura", 1.0m),
      (_p1, "04.01", "beton", "C30 hazır beton — 5. kat ve çatı", 790000m, 130, "efatura", 1.0m),
      (_p1, "04.01", "beton", "C25 grobeton ve merdiven betonu", 310000m, 105, "efatura", 1.0m),
      (_p1, "04.02", "demir", "Ø12-Ø16 inşaat demiri — temel", 1180000m, 272, "efatura", 1.0m),
      (_p1, "04.02", "demir", "Ø12-Ø16 inşaat demiri — 1-3. kat", 1320000m, 210, "efatura", 1.0m),
      (_p1, "04.02", "demir", "Ø10-Ø14 inşaat demiri — 4-5. kat ve çatı", 1240000m, 150, "efatura", 1.0m),
      (_p1, "04.04", "tugla", "Yatay delikli tuğla ve gazbeton (1. parti)", 980000m, 120, "efatura", 1.0m),
      (_p1, "04.04", "tugla", "Gazbeton blok ve yapıştırıcı (2. parti)", 760000m, 80, "efatura", 0.5m),
      (_p1, "04.04", "market", "Duvar harcı ve ankraj malzemesi", 185000m, 70, "efatura", 1.0m),
      (_p1, "05.02", "market", "Granit seramik 60x60 ve yapıştırıcı (ön sipariş)", 850000m, 25, "efatura", 0.0m),
      (_p1, "05.04", "dograma", "PVC doğrama (ısıcamlı) — avans faturası", 1600000m, 35, "efatura", 0.0m),
      (_p1, "06.01", "market", "PPR boru, fitting ve kollektör", 345000m, 40, "efatura", 1.0m),
      (_p1, "07.01", "elektrik_m", "NYA kablo, boru ve buat", 418000m, 50, "efatura", 1.0m),
      (_p1, "10.01", null, "Şantiye işçiliği — önceki dönemler devri", 2150000m, 45, "ic_gider", 1.0m),
      (_p1, "11.01", null, "Teminat mektubu ve banka masrafları", 118000m, 200, "makbuz", 1.0m),
      (_p2, "01.01", null, "Arsa bedeli ve tapu harcı", 14500000m, 165, "makbuz", 1.0m),
      (_p2, "02.01", null, "Proje ve ruhsat giderleri", 1050000m, 160, "efatura", 1.0m),
      (_p2, "02.02", null, "Yapı denetim hizmet bedeli (1. taksit)", 330000m, 150, "efatura", 1.0m),
      (_p2, "03.01", null, "Hafriyat ve iksa", 610000m, 145, "efatura", 1.0m),
      (_p2, "04.01", "beton", "C30 hazır beton — temel", 690000m, 120, "efatura", 1.0m),
      (_p2, "04.01", "beton", "C30 hazır beton — bodrum, zemin ve 1. kat", 720000m, 80, "efatura", 1.0m),
      (_p2, "04.02", "demir", "Ø12-Ø16 inşaat demiri — temel ve bodrum", 980000m, 125, "efatura", 1.0m),
      (_p2, "04.02", "demir", "Ø12-Ø16 inşaat demiri — 1-2. kat", 760000m, 60, "efatura", 0.0m),
      (_p2, "10.01", null, "Şantiye işçiliği — önceki dönemler devri", 680000m, 30, "ic_gider", 1.0m),
      (_p3, "02.01", null, "Villa proje ve ruhsat giderleri", 165000m, 50, "efatura", 1.0m),
      (_p3, "03.01", null, "Hafriyat ve kazı", 212000m, 30, "efatura", 0.0m),
    };

    // Son on ayın kira ve şantiye işletme giderleri; en yeni aylar henüz ödenmedi.
    for (int ay = 9; ay >= 0; ay--)
    {
      // Month name of the date ay months before now. The day offsets below use ay × 30 as an
      // approximate month.
      var adi = Tr.AyAdi(Tr.SureEkle(Saat.Simdi, -ay, "month").Month);
      // Scaffold rent of 52,000 to 64,000 per month. It is paid only when ay > 1, so the two most
      // recent months stay open.
      giderler.Add((_p1, "10.02", "iskele", "İskele ve kalıp malzemesi kirası (" + adi + ")", Demo.Sayi(52, 64) * 1000m, ay * 30 + 5, "efatura", ay > 1 ? 1.0m : 0.0m));
      // Site utilities are unpaid only for the current month (ay 0).
      giderler.Add((_p1, "10.02", null, "Şantiye elektrik, su ve güvenlik (" + adi + ")", Demo.Sayi(38, 49) * 1000m, ay * 30 + 2, "efatura", ay > 0 ? 1.0m : 0.0m));
      // The second project gets utility rows only for ay 5 down to 0, six months in all.
      if (ay <= 5)
      {
        giderler.Add((_p2, "10.02", null, "Şantiye elektrik, su ve güvenlik (" + adi + ")", Demo.Sayi(28, 36) * 1000m, ay * 30 + 3, "efatura", ay > 0 ? 1.0m : 0.0m));
      }
    }

    // The list index i also feeds the invoice number, so reordering rows changes the numbers.
    for (int i = 0; i < giderler.Count; i++)
    {
      var (pid, bkod, cKey, aciklama, tutar, gun, belgeTuru, odenenPay) = giderler[i];
      var tarih = Gun(-gun);
      // Supplier-linked rows take the supplier's stored vade_gun; rows without a supplier use 15
      // days.
      var vadeGun = cKey != null ? (int)_app.Bul("cari", _c[cKey]).Tam("vade_gun") : 15;
      // Only invoice types get a later due date; makbuz and ic_gider are due on the document date.
      // Example: concrete dated 268 days ago plus 45 days is due 223 days ago.
      var vade = (belgeTuru is "efatura" or "kagit_fatura") ? Tr.TarihEkle(tarih, vadeGun) : tarih;
      // The invoice number is "UYB", then the year taken from the first four characters of tarih,
      // then 1000 + 7i padded to nine digits. Row 0 gives …000001000, and row 3 gives …000001021.
      var gId = _app.Kaydet("gider", new Kayit
      {
        ["proje_id"] = pid, ["butce_kalem_id"] = Bk(pid, bkod),
        ["cari_id"] = cKey != null ? _c[cKey] : null, ["tarih"] = tarih,
        ["belge_turu"] = belgeTuru, ["fatura_no"] = belgeTuru == "efatura" ? "UYB" + tarih[..4] + (1000 + i * 7).ToString(Inv).PadLeft(9, '0') : null,
        ["aciklama"] = aciklama, ["tutar"] = tutar,
        ["kdv_orani"] = (belgeTuru is "makbuz" or "ic_gider") ? 0 : 20,
        ["vade_tarihi"] = vade,
      }, sessiz: Sessiz);

      // Gross amount: 980,000 × 1.20 = 1,176,000. Makbuz and ic_gider rows carry 0% VAT, so their
      // total equals tutar.
      var toplam = CashFlow.Yuvarla(tutar * (1 + (belgeTuru is "makbuz" or "ic_gider" ? 0 : 20) / 100m), 2);
      if (odenenPay > 0)
      {
        // Paid rows get one movement dated at the due date capped by EnKucuk at today.
        // Second-project costs are paid from the first bank and the others from the second.
        // Example: the half-paid gazbeton row gives 760,000 → 912,000 gross → 456,000.
        _app.Kaydet("kasa_hareket", new Kayit
        {
          ["tarih"] = CashFlow.EnKucuk(_bugun, vade), ["tur"] = cKey != null ? "tedarikci" : "genel",
          ["hesap_id"] = pid == _p2 ? _h["ziraat"] : _h["garanti"],
          ["odeme_sekli"] = "havale_eft", ["tutar"] = CashFlow.Yuvarla(toplam * odenenPay, 2),
          ["ilgili_gider_id"] = gId, ["cari_id"] = cKey != null ? _c[cKey] : null,
          ["aciklama"] = "Fatura ödemesi",
        }, sessiz: Sessiz);
      }
    }

    // Çekle yapılan kısmi ödemeler.
    var dogramaGider = _app.Db.DegerTam("SELECT `id` FROM `gider` WHERE `aciklama` LIKE 'PVC doğrama%' LIMIT 1");
    // The doğrama expense is found by its description prefix, so renaming that text breaks this
    // link. That row was left unpaid (1,600,000 → 1,920,000 gross), and this 960,000 cheque covers
    // half of it.
    _app.Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Gun(-3), ["tur"] = "tedarikci", ["hesap_id"] = _h["garanti"], ["odeme_sekli"] = "cek",
      ["tutar"] = 960000, ["ilgili_gider_id"] = dogramaGider, ["cek_senet_no"] = "0045871",
      ["cek_vade"] = Gun(20), ["cek_banka"] = "Garanti BBVA", ["aciklama"] = "PVC doğrama — kısmi ödeme (çek)",
    }, sessiz: Sessiz);

    // Matches the second project's unpaid "1-2. kat" steel invoice: 760,000 × 1.20 = 912,000. The
    // cheque therefore settles its full gross amount.
    var demirGider = _app.Db.DegerTam("SELECT `id` FROM `gider` WHERE `aciklama` LIKE '%1-2. kat' AND `proje_id` = ? LIMIT 1", _p2);
    _app.Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Gun(-6), ["tur"] = "tedarikci", ["hesap_id"] = _h["ziraat"], ["odeme_sekli"] = "cek",
      ["tutar"] = 912000, ["ilgili_gider_id"] = demirGider, ["cek_senet_no"] = "1188203",
      ["cek_vade"] = Gun(41), ["cek_banka"] = "Ziraat Bankası", ["aciklama"] = "Demir faturası (çek)",
    }, sessiz: Sessiz);
  }

  // ───────── Malzeme siparişleri ─────────

  private void MalzemeSiparisleri()
  {
    // Siparişler ve teslimleri; faturalı teslimler ayrıca gider kaydı açar.
    var beton = SiparisEkle(_p2, "beton", "siparis_verildi", 20, -14,
      new[]{ ("HB-C30", 180m, 3450m) }, "2. kat döşeme ve kolon dökümleri");
    // Concrete order for the second project: 180 m³ requested 20 days ago and needed 14 days ago.
    // Of the two deliveries, only this first one (62 m³, 12 days ago) is invoiced.
    TeslimEkle(beton, 12, new[]{ 62m }, "BHB-77120", faturali: true);
    // Uninvoiced delivery of 58 m³, so no expense row is created for it.
    TeslimEkle(beton, 4, new[]{ 58m }, "BHB-77391");

    var demir = SiparisEkle(_p2, "demir", "siparis_verildi", 15, -8,
      new[]{ ("DM-12", 18m, 24300m), ("DM-16", 14m, 24100m) }, "3. kat donatısı");
    // Delivers all 18 t of the first line and 13.5 t of the second. The explicit 772,800 replaces
    // the amount CashFlow.TeslimTutari would give.
    TeslimEkle(demir, 8, new[]{ 18m, 13.5m }, "MDC-2026-4410", faturali: true, faturaTutari: 772800m);

    var siparis = SiparisEkle(_p1, "market", "siparis_verildi", 28, -24,
      new[]{ ("CM-42", 400m, 215m), ("AL-SAT", 300m, 185m) });
    // Both lines are delivered in full 24 days ago, and the invoice amount comes from
    // CashFlow.TeslimTutari.
    TeslimEkle(siparis, 24, new[]{ 400m, 300m }, "NYM-55102", faturali: true);
    var tugla = SiparisEkle(_p1, "tugla", "onaylandi", 18, -10, new[]{ ("GB-20", 2500m, 68m) }, "Çatı katı duvarları");
    // Partial delivery of 1,200 of the 2,500 blocks, with no invoice.
    TeslimEkle(tugla, 9, new[]{ 1200m }, "AKY-8821");
    // Ordered three days after the need date, with no delivery yet.
    SiparisEkle(_p1, "elektrik_m", "siparis_verildi", 10, -3, new[]{ ("NYA-25", 6000m, 14.5m), ("PPR-25", 800m, 42m) }, "B blok tesisat malzemesi");
    // An empty supplier key stores tedarikci_id as null. The price is 0 and the need date is 7
    // days ahead.
    SiparisEkle(_p1, "", "talep", 1, 7, new[]{ ("SR-60", 600m, 0m) }, "A blok daireler zemin seramiği");
    // Awaiting approval, so no delivery follows.
    SiparisEkle(_p2, "demir", "onay_bekliyor", 2, 10, new[]{ ("DM-12", 9m, 24400m), ("DM-16", 6m, 24200m) },
      "4-5. kat donatısı — limit üstü, yönetici onayı bekliyor");
    var yalitim = SiparisEkle(_p1, "market", "siparis_verildi", 70, -62, new[]{ ("YL-EPS", 1800m, 330m) }, "Mantolama levhası");
    // Delivered 60 days ago and invoiced 59 days ago, so the invoice is due −60 + 31 = 29 days
    // ago.
    TeslimEkle(yalitim, 60, new[]{ 1800m }, "NYM-53877", faturali: true);
    // Third-project concrete needed 4 days ahead, with no delivery.
    SiparisEkle(_p3, "beton", "siparis_verildi", 3, 4, new[]{ ("HB-C25", 95m, 3300m) }, "Villa temel betonu");
    // Cancelled order, with no delivery.
    SiparisEkle(_p1, "dograma", "iptal", 40, -20, new[]{ ("PVC-P", 380m, 4800m) }, "Teklif yenilendi; iptal");
  }

  /// <summary>
  /// talepGun counts days back and is negated by Gun. ihtiyacGun is a signed offset, so a positive
  /// value means a future need date.
  /// </summary>
  private long SiparisEkle(long pid, string cKey, string durum, int talepGun, int ihtiyacGun,
    (string Kod, decimal Miktar, decimal Fiyat)[] satirlar, string aciklama = "")
  {
    var kalemler = new List<Kayit>();
    foreach (var (kod, miktar, fiyat) in satirlar)
    {
      // Reads the material for its default budget code and unit. Bk then resolves that code
      // against the ordering project, so one material maps to each project's own budget line.
      var malzeme = _app.Bul("malzeme", _m[kod]);
      kalemler.Add(new Kayit
      {
        ["malzeme_id"] = _m[kod], ["butce_kalem_id"] = Bk(pid, malzeme.Metin("varsayilan_butce_kalem_kodu")),
        ["miktar"] = miktar, ["birim"] = malzeme["birim"], ["birim_fiyat"] = fiyat, ["kdv_orani"] = 20,
      });
    }
    // An empty cKey saves no supplier, and an empty aciklama is stored as null. teslim_yeri is the
    // project's display name followed by " şantiyesi".
    return _app.Kaydet("malzeme_siparis", new Kayit
    {
      ["proje_id"] = pid, ["tedarikci_id"] = cKey != "" ? _c[cKey] : null,
      ["talep_tarihi"] = Gun(-talepGun), ["ihtiyac_tarihi"] = Gun(ihtiyacGun), ["durum"] = durum,
      ["teslim_yeri"] = _app.GorunumAdi("proje", pid) + " şantiyesi",
      ["aciklama"] = aciklama != "" ? aciklama : null,
    }, kalemler: kalemler);
  }

  private long TeslimEkle(long sid, int gunOnce, decimal[] miktarlar, string irsaliye, bool faturali = false,
    decimal? faturaTutari = null, string kabul = "kabul")
  {
    // The order row supplies proje_id and tedarikci_id, which are copied into both the delivery
    // and the invoice.
    var siparis = _app.Bul("malzeme_siparis", sid);
    var gelenler = new List<Kayit>();
    // Order lines in stored order. miktarlar is matched to them by position.
    var kalemler = _app.Kalemler("malzeme_siparis", sid);
    for (int i = 0; i < kalemler.Count; i++)
    {
      var kalem = kalemler[i];
      // A missing or zero quantity skips that line, so { 62 } against a one-line order delivers
      // that single line.
      if ((i < miktarlar.Length ? miktarlar[i] : 0m) > 0)
      {
        // siparis_kalan copies the line's stored "kalan" value as it is read at this point.
        gelenler.Add(new Kayit
        {
          ["siparis_kalem_id"] = kalem.Id, ["malzeme_id"] = kalem.Tam("malzeme_id"),
          ["siparis_kalan"] = kalem.Ondalik("kalan"), ["gelen_miktar"] = miktarlar[i], ["kabul_durumu"] = kabul,
        });
      }
    }

    // Random hex string in the 8-4-4-4-12 layout of a version-4 UUID, with fixed "4" and "a"
    // nibbles. The 0x10000000 lower bound keeps the first group at exactly eight digits, and x12
    // zero-pads the last group.
    var ettn = Demo.Sayi(0x10000000, int.MaxValue).ToString("x8", Inv)
      + "-" + Demo.Sayi(0, 0xFFFF).ToString("x4", Inv)
      + "-4" + Demo.Sayi(0, 0xFFF).ToString("x3", Inv)
      + "-a" + Demo.Sayi(0, 0xFFF).ToString("x3", Inv)
      + "-" + Demo.Sayi(1, int.MaxValue).ToString("x12", Inv);

    // teslim_zamani joins the date with an hour from Demo.Saat(8, 16) and ":00". The plate and
    // driver are random, and teslim_alan stays null.
    var teslimId = _app.Kaydet("malzeme_teslim", new Kayit
    {
      ["proje_id"] = siparis["proje_id"], ["siparis_id"] = sid, ["irsaliye_no"] = irsaliye,
      ["eirsaliye_ettn"] = ettn, ["teslim_zamani"] = Gun(-gunOnce) + " " + Demo.Saat(8, 16) + ":00",
      ["arac_plaka"] = Demo.Plaka("16"), ["sofor"] = Demo.AdSoyad(), ["teslim_alan"] = null,
    }, kalemler: gelenler);

    if (faturali)
    {
      // The first order line's budget line is used for the whole invoice, even when the order has
      // two materials.
      var ilkKalem = _app.Kalemler("malzeme_siparis", sid)[0];
      var tutar = faturaTutari ?? CashFlow.TeslimTutari(_app, teslimId);
      // The expense is dated one day after the delivery and due 30 days after that, and it links
      // back through kaynak_teslim_id. Its number is "EFT" plus the current year plus nine random
      // digits.
      _app.Kaydet("gider", new Kayit
      {
        ["proje_id"] = siparis["proje_id"], ["butce_kalem_id"] = ilkKalem["butce_kalem_id"],
        ["cari_id"] = siparis["tedarikci_id"], ["tarih"] = Gun(-gunOnce + 1), ["belge_turu"] = "efatura",
        ["fatura_no"] = "EFT" + Saat.Simdi.Year.ToString(Inv) + Demo.Sayi(100000000, 999999999).ToString(Inv),
        ["aciklama"] = siparis.Metin("siparis_no") + " irsaliye " + irsaliye + " faturası",
        ["tutar"] = tutar, ["kdv_orani"] = 20, ["vade_tarihi"] = Gun(-gunOnce + 31), ["kaynak_teslim_id"] = teslimId,
      }, sessiz: Sessiz);
    }
    // Callers in this class ignore the returned delivery id.
    return teslimId;
  }

  // ───────── Saha ─────────
  private void GunlukRaporVePuantaj()
  {
    // Son üç haftanın günlük raporları ve puantajı; her proje için taşeron ve kendi ekip kalemleri.
    var isler1 = new (string EkipTuru, string? Tasaron, long KisiSayisi, string BlokKat, string ButceKod, string IsTanimi, long EnAz, long EnCok, string Birim)[]
    {
      ("tasaron", "t_siva", 8, "A blok 3-5. kat", "05.01", "Kara sıva ve saten alçı", 160, 260, "m2"),
      ("tasaron", "t_elektrik", 3, "B blok", "07.01", "Daire elektrik boru ve kablo çekimi", 0, 0, "adet"),
      ("kendi_ekip", null, 5, "Çatı katı", "04.04", "Gazbeton duvar örgüsü", 35, 70, "m2"),
    };
    // Each tuple gives: team type, subcontractor key, base head count, location, budget code, work
    // description, minimum and maximum quantity, and unit. A maximum of 0 marks work reported
    // without a quantity.
    var isler2 = new (string EkipTuru, string? Tasaron, long KisiSayisi, string BlokKat, string ButceKod, string IsTanimi, long EnAz, long EnCok, string Birim)[]
    {
      ("tasaron", "t_kalip", 12, "3. kat", "04.03", "Döşeme ve kiriş kalıbı, donatı", 70, 120, "m2"),
      ("kendi_ekip", null, 4, "2. kat", "04.01", "Kolon ve perde beton dökümü", 0, 0, "m3"),
      ("tasaron", "t_tesisat", 2, "Bodrum", "06.01", "Pis su ve yağmur suyu tesisatı", 0, 0, "adet"),
    };

    // Includes everyone whose proje_id is the project, the site chiefs among them. Ordering by id
    // keeps the attendance rows in a stable order.
    var personel1 = _app.Db.KolonTam("SELECT `id` FROM `personel` WHERE `proje_id` = ? ORDER BY `id`", _p1);
    var personel2 = _app.Db.KolonTam("SELECT `id` FROM `personel` WHERE `proje_id` = ? ORDER BY `id`", _p2);

    // Walks 22 days, from 21 days ago up to today.
    for (int gunOnce = 21; gunOnce >= 0; gunOnce--)
    {
      var tarih = Gun(-gunOnce);
      // ISO day 7 is Sunday. Both projects skip it, so a fixed event day that falls on a Sunday is
      // not recorded.
      if (Tr.IsoGun(Saat.Bugun.AddDays(-gunOnce)) == 7) continue; // Pazar günleri çalışılmıyor.
      foreach (var (pid, isler, personelIds) in new[]
        { (_p1, isler1, personel1), (_p2, isler2, personel2) })
      {
        if (pid == _p2 && gunOnce == 0) continue; // Görükle'nin bugünkü kaydı henüz girilmedi.

        // Yağmurlu günlerde yarım gün çalışılır, miktarlar yarıya iner.
        var yagmurlu = Demo.Olasilik(12);

        var kalems = new List<Kayit>();
        foreach (var k in isler)
        {
          // Rows with no maximum get null, except m3 rows, which sometimes get 40–85 from
          // Demo.Olasilik(35). All other rows draw a value between EnAz and EnCok.
          var miktar = (k.EnCok <= 0L)
            ? (k.Birim == "m3" && Demo.Olasilik(35) ? Demo.Sayi(40, 85) : (long?)null)
            : Demo.Sayi(k.EnAz, k.EnCok);
          if (yagmurlu && miktar.HasValue && miktar.Value != 0L)
          {
            // On a rainy day the quantity is halved: 200 becomes 100. Null and zero quantities are
            // left unchanged.
            miktar = (long)CashFlow.Yuvarla(miktar.Value / 2m, 0);
          }
          // Head count is the base ±2 but at least 1. A base of 2 drawn at −2 becomes 1.
          kalems.Add(new Kayit
          {
            ["ekip_turu"] = k.EkipTuru, ["tasaron_id"] = k.Tasaron != null ? _c[k.Tasaron] : null,
            ["kisi_sayisi"] = Math.Max(1, k.KisiSayisi + Demo.Sayi(-2, 2)),
            ["blok_kat"] = k.BlokKat, ["butce_kalem_id"] = Bk(pid, k.ButceKod),
            ["is_tanimi"] = k.IsTanimi, ["miktar"] = miktar, ["birim"] = k.Birim,
          });
        }

        // Fixed events: a near miss on the second project 6 days ago, and a supervision visit on
        // the first project 11 days ago. Every other report gets "yok".
        var olayTuru = (pid == _p2 && gunOnce == 6) ? "ramak_kala" : ((pid == _p1 && gunOnce == 11) ? "denetim_tutanagi" : "yok");

        // yapilan_isler joins each work line with its location. Reports that are 2 or more days
        // old are saved as approved, and newer ones as sent. Only the first project names a
        // preparer.
        _app.Kaydet("gunluk_rapor", new Kayit
        {
          ["proje_id"] = pid, ["tarih"] = tarih,
          ["hazirlayan"] = pid == _p1 ? _u["sef"] : null, ["hava"] = yagmurlu ? "yagmurlu"
            : Demo.Sec(new[] { "acik", "acik", "bulutlu" }), ["sicaklik"] = Demo.Sayi(9, 19),
          ["calisma_durumu"] = yagmurlu ? "yarim_gun" : "tam_gun",
          ["yapilan_isler"] = string.Join("; ", kalems.Select(k => k.Metin("is_tanimi") + " (" + k.Metin("blok_kat") + ")")) + ".",
          ["olay_turu"] = olayTuru,
          ["olay_aciklama"] = olayTuru == "ramak_kala" ? "Kule vinç yük indirmesinde sapan kayması; çalışma durduruldu, sapanlar yenilendi."
            : (olayTuru == "denetim_tutanagi" ? "Yapı denetim A blok 4. kat sıva öncesi kontrolü yaptı; uygun." : null),
          ["ziyaretci"] = olayTuru == "denetim_tutanagi" ? "Bursa Güven Yapı Denetim — Müh. Aylin Er" : null,
          ["onay_durumu"] = gunOnce >= 2 ? "onaylandi" : "gonderildi",
        }, kalemler: kalems);

        var puantajKalems = new List<Kayit>();
        foreach (var id in personelIds)
        {
          // Rainy days give "yarim" on a random draw. Otherwise a small random share is absent,
          // and overtime of 1–3 hours is added only to some "tam" rows.
          var durum = yagmurlu && Demo.Olasilik(40) ? "yarim" : (Demo.Olasilik(7) ? "gelmedi" : "tam");
          puantajKalems.Add(new Kayit
          {
            ["personel_id"] = id, ["durum"] = durum,
            ["mesai_saat"] = durum == "tam" && Demo.Olasilik(20) ? Demo.Sayi(1, 3) : null,
          });
        }
        // Attendance is saved first and then approved through a second save for days 3 or more
        // back. The last three days stay unapproved.
        var puantajId = _app.Kaydet("puantaj", new Kayit
        {
          ["proje_id"] = pid, ["tarih"] = tarih, ["giren"] = pid == _p1 ? _u["sef"] : null,
        }, kalemler: puantajKalems);
        if (gunOnce >= 3)
        {
          _app.Kaydet("puantaj", new Kayit { ["onay_durumu"] = "onaylandi" }, puantajId);
        }
      }
    }

    // Personel ödemeleri: bakiyesi 1.000 TL'yi aşanlara bakiyenin %80'i, yüzlüğe yuvarlanarak ödenir.
    foreach (var personelId in personel1.Concat(personel2))
    {
      // The balance is read only after all attendance rows exist. Example: 12,345 × 0.8 = 9,876,
      // and Floor of /100 ×100 gives 9,800. Balances of 1,000 or less get no payment.
      var bakiye = CashFlow.PersonelBakiye(_app, personelId);
      if (bakiye > 1000)
      {
        // First-project staff are paid in cash from the site cash box. Second-project staff are
        // paid by transfer from the second bank. Each payment is tagged with the matching project.
        var nakit = personel1.Contains(personelId);
        _app.Kaydet("kasa_hareket", new Kayit
        {
          ["tarih"] = Gun(-2), ["tur"] = "personel", ["personel_id"] = personelId,
          ["hesap_id"] = nakit ? _h["santiye"] : _h["garanti"], ["odeme_sekli"] = nakit ? "nakit" : "havale_eft",
          ["tutar"] = Math.Floor(bakiye * 0.8m / 100m) * 100m, ["proje_id"] = nakit ? _p1 : _p2, ["aciklama"] = "Haftalık ücret / avans ödemesi",
        }, sessiz: Sessiz);
      }
    }
  }

  // ───────── Diğer kasa hareketleri ─────────

  private void DigerKasaHareketleri()
  {
    // Proje kredisi ve hesaplar arası virmanlar.
    _app.Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Gun(-150), ["tur"] = "diger_tahsilat", ["hesap_id"] = _h["garanti"],
      ["odeme_sekli"] = "havale_eft", ["tutar"] = 12000000, ["proje_id"] = _p2,
      ["aciklama"] = "Proje finansman kredisi kullanımı — Garanti BBVA (36 ay vadeli)",
    }, sessiz: Sessiz);
    // Transfers between the first bank (hesap_id) and the second bank (karsi_hesap_id) 90 and 30
    // days ago. The movement before them is the 12,000,000 loan into the second bank for the
    // second project.
    _app.Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Gun(-90), ["tur"] = "virman", ["hesap_id"] = _h["ziraat"], ["karsi_hesap_id"] = _h["garanti"],
      ["odeme_sekli"] = "havale_eft", ["tutar"] = 7000000, ["aciklama"] = "Taksit tahsilatlarının ödeme hesabına aktarımı",
    }, sessiz: Sessiz);
    _app.Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Gun(-30), ["tur"] = "virman", ["hesap_id"] = _h["ziraat"], ["karsi_hesap_id"] = _h["garanti"],
      ["odeme_sekli"] = "havale_eft", ["tutar"] = 5000000, ["aciklama"] = "Taksit tahsilatlarının ödeme hesabına aktarımı",
    }, sessiz: Sessiz);

    // İşveren avansı, şantiye kasasına nakit, vergi ve ortak katkısı.
    _app.Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Gun(-40), ["tur"] = "diger_tahsilat", ["hesap_id"] = _h["ziraat"],
      ["odeme_sekli"] = "havale_eft", ["tutar"] = 3000000, ["cari_id"] = _c["isveren"],
      ["proje_id"] = _p3, ["aciklama"] = "Villa taahhüt sözleşmesi 1. avans",
    }, sessiz: Sessiz);
    // Moves 300,000 from the first bank into the site cash box 25 days ago, ahead of the cash
    // personnel payments dated 2 days ago.
    _app.Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Gun(-25), ["tur"] = "virman", ["hesap_id"] = _h["ziraat"], ["karsi_hesap_id"] = _h["santiye"],
      ["odeme_sekli"] = "havale_eft", ["tutar"] = 300000, ["aciklama"] = "Şantiye kasasına nakit",
    }, sessiz: Sessiz);
    // A tax and SGK payment charged to the first project from the second bank.
    _app.Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Gun(-12), ["tur"] = "vergi_sgk", ["hesap_id"] = _h["garanti"],
      ["odeme_sekli"] = "havale_eft", ["tutar"] = 186400, ["proje_id"] = _p1,
      ["aciklama"] = "Muhtasar ve SGK prim ödemesi (stopaj dahil)",
    }, sessiz: Sessiz);
    // The partner's 25,000 is received in cash into the main cash box and linked to the ortak
    // counterparty.
    _app.Kaydet("kasa_hareket", new Kayit
    {
      ["tarih"] = Gun(-8), ["tur"] = "diger_tahsilat", ["hesap_id"] = _h["merkez"],
      ["odeme_sekli"] = "nakit", ["tutar"] = 25000, ["cari_id"] = _c["ortak"], ["aciklama"] = "Ortak sermaye katkısı",
    }, sessiz: Sessiz);
  }

  // ───────── Belgeler ─────────

  private void ResmiBelgeler()
  {
    // Süresi dolmuş ya da dolmak üzere olan belgeler de var; hatırlatma günü belge başına.
    foreach (var (tip, pid, no, verenKurum, duzenlemeGun, gun, hatirlatmaGun) in new[]
    {
      ("yambis_yetki_belgesi", (long?)null, "YB-16-2024-00873", "Çevre, Şehircilik ve İklim Değişikliği Bakanlığı", -520, 210, 60),
      ("yapi_ruhsati", (long?)_p1, "2025/1187", "Nilüfer Belediyesi", -330, 1500, 90),
      ("santiye_sefi_atama", (long?)_p1, "ŞŞ-2025-0412", "Nilüfer Belediyesi", -300, 140, 30),
      ("yapi_denetim_sozlesmesi", (long?)_p1, "YDS-25-11872", "Bursa Güven Yapı Denetim", -330, 140, 30),
      ("iskele_periyodik_kontrol", (long?)_p1, "PK-İSK-2026-118", "Bursa Periyodik Kontrol Ltd.", -78, 12, 15),
      ("all_risk_sigorta", (long?)_p1, "POL-CAR-6610042", "Anadolu Sigorta", -370, -5, 30),
      ("acil_durum_plani", (long?)_p1, "ADP-01", "Firma İSG uzmanı", -65, 300, 30),
      ("vinc_periyodik_kontrol", (long?)_p2, "PK-VNC-2026-044", "Bursa Periyodik Kontrol Ltd.", -100, 75, 30),
      ("isg_risk_degerlendirme", (long?)_p2, "RD-2026-07", "OSGB Nilüfer Sağlık", -140, 400, 30),
      ("all_risk_sigorta", (long?)_p2, "POL-CAR-6611850", "Anadolu Sigorta", -175, 190, 30),
      ("yapi_ruhsati", (long?)_p3, "2026/0388", "Mudanya Belediyesi", -60, 1760, 90),
    })
    {
      // A null project marks a company-wide document. Both day values are signed offsets: −5 gives
      // a document that expired 5 days ago, and 12 with a reminder of 15 gives one already inside
      // its reminder window. The (long?) casts make the project column nullable for the whole
      // array.
      _app.Kaydet("resmi_belge", new Kayit
      {
        ["belge_turu"] = tip, ["proje_id"] = pid, ["belge_numarasi"] = no, ["veren_kurum"] = verenKurum,
        ["duzenleme_tarihi"] = Gun(duzenlemeGun), ["gecerlilik_bitis"] = Gun(gun), ["hatirlatma_gun"] = hatirlatmaGun,
        ["sorumlu"] = _u["muhasebe"],
      }, sessiz: Sessiz);
    }
  }
}
