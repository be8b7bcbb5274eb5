using CY.Arayuz;
using CY.Veri;
using YapiKasa;

namespace YapiKasa.Tests;

/// <summary>
/// The jobs, each from its start (a save or delete through app.Kaydet/app.Sil, or the
/// CashFlow figure a page or report calls). Expected figures are worked out by hand from the rules.
/// </summary>
public class KuralTestleri
{
    private static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    private static string G(int gun) => Tr.TarihEkle(Tr.Bugun(), gun);

    // ---- small input builders (not under test) ----
    private static long Proje(Uygulama app, string model = "yap_sat", decimal m2 = 1000, Kayit? ek = null) =>
        app.Kaydet("proje", new Kayit { ["ad"] = "P", ["model"] = model, ["durum"] = "kaba", ["insaat_alani_m2"] = m2 }
            .Birlestir(ek ?? new Kayit()), sessiz: S);
    private static long Cari(Uygulama app, string tur, Kayit? ek = null) =>
        app.Kaydet("cari", new Kayit { ["unvan"] = tur + " A.Ş.", ["tur"] = tur }.Birlestir(ek ?? new Kayit()), sessiz: S);
    private static long Hesap(Uygulama app, decimal acilis, int aktif = 1) =>
        app.Kaydet("hesap", new Kayit { ["ad"] = "H", ["tur"] = "banka", ["acilis_bakiye"] = acilis, ["aktif"] = aktif }, sessiz: S);
    private static long Kasa(Uygulama app, Kayit k) => app.Kaydet("kasa_hareket", k, sessiz: S);
    private static long Bolum(Uygulama app, long proje, string no, decimal m2 = 100, string sahiplik = "muteahhit",
        decimal liste = 500000, string durum = "satilik") =>
        app.Kaydet("bagimsiz_bolum", new Kayit
        {
            ["proje_id"] = proje, ["blok"] = "A", ["daire_no"] = no, ["brut_m2"] = m2, ["sahiplik"] = sahiplik,
            ["liste_fiyati"] = sahiplik == "arsa_sahibi" ? null : liste, ["durum"] = durum,
        }, sessiz: S);
    private static long Satis(Uygulama app, long bolum, Kayit veri) =>
        app.Kaydet("daire_satis", new Kayit
        {
            ["bagimsiz_bolum_id"] = bolum, ["musteri_id"] = Cari(app, "musteri"), ["satis_tarihi"] = Tr.Bugun(),
            ["pesinat"] = 0, ["kredi_tutari"] = 0, ["vade_farki_yuzde"] = 0, ["durum"] = "aktif",
        }.Birlestir(veri), kalemler: new List<Kayit>(), sessiz: S);
    private static long Kullanici(Uygulama app, string rol) => app.KullaniciOlustur(rol, rol + "@test.local", "x", rol);

    /// <summary>Active contract, 1000 m² × 100, VAT 20%, no withholding, 5% retention, 5% stopaj.</summary>
    private static (long Id, long Kalem, long Tasaron) Sozlesme(Uygulama app, long proje, decimal avans = 0, decimal mahsup = 0)
    {
        long tasaron = Cari(app, "tasaron");
        long id = app.Kaydet("tasaron_sozlesme", new Kayit
        {
            ["proje_id"] = proje, ["tasaron_id"] = tasaron, ["konu"] = "Sıva", ["durum"] = "aktif",
            ["avans_tutari"] = avans, ["avans_mahsup_yuzde"] = mahsup, ["teminat_kesinti_yuzde"] = 5,
            ["stopaj_yuzde"] = 5, ["kdv_orani"] = 20, ["kdv_tevkifat"] = "yok",
        }, kalemler: [new Kayit { ["is_kalemi"] = "Sıva", ["birim"] = "m2", ["miktar"] = 1000, ["birim_fiyat"] = 100 }], sessiz: S);
        return (id, app.Kalemler("tasaron_sozlesme", id)[0].Id, tasaron);
    }

    private static long Hakedis(Uygulama app, (long Id, long Kalem, long Tasaron) s, decimal miktar, bool onayla, Kayit? ek = null)
    {
        long h = app.Kaydet("hakedis", new Kayit { ["sozlesme_id"] = s.Id }.Birlestir(ek ?? new Kayit()),
            kalemler: [new Kayit { ["sozlesme_kalem_id"] = s.Kalem, ["bu_donem_miktar"] = miktar }], sessiz: S);
        if (onayla) app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, id: h, sessiz: S);
        return h;
    }

    // ================= 1. Kasa =================

    [Fact]
    public void Kasa_BakiyeBekleyenCekiDislarVirmanParayiTasir()
    {
        using Uygulama app = Ortam.Yeni();
        long a = Hesap(app, 1000), b = Hesap(app, 0), kapali = Hesap(app, 500, aktif: 0);
        Kasa(app, new Kayit { ["tur"] = "diger_tahsilat", ["hesap_id"] = a, ["tutar"] = 300, ["odeme_sekli"] = "nakit" });
        long cek = Kasa(app, new Kayit
        {
            ["tur"] = "diger_tahsilat", ["hesap_id"] = a, ["tutar"] = 200, ["odeme_sekli"] = "cek", ["cek_vade"] = G(10),
        });
        Assert.Equal("portfoyde", app.Bul("kasa_hareket", cek)!.Metin("cek_durumu"));
        Kasa(app, new Kayit { ["tur"] = "virman", ["hesap_id"] = a, ["karsi_hesap_id"] = b, ["tutar"] = 400, ["odeme_sekli"] = "havale_eft" });
        // A: 1000 + 300 cash − 400 transfer = 900 (the 200 cheque in the portfolio is left out); B: 0 + 400.
        Assert.Equal(900m, CashFlow.HesapBakiye(app, a));
        Assert.Equal(400m, CashFlow.HesapBakiye(app, b));
        // Total cash: active accounts only, 900 + 400 (the inactive 500 is not counted).
        Assert.Equal(1300m, CashFlow.ToplamNakit(app));
        app.Kaydet("kasa_hareket", new Kayit { ["cek_durumu"] = "odendi" }, id: cek, sessiz: S);
        Assert.Equal(1100m, CashFlow.HesapBakiye(app, a)); // 900 + 200 once the cheque is paid
        // A transfer by cheque moves nothing on either side while the cheque is pending: A stays
        // 1100, B stays 400; once paid, 100 moves from A to B.
        long cekliVirman = Kasa(app, new Kayit { ["tur"] = "virman", ["hesap_id"] = a, ["karsi_hesap_id"] = b, ["tutar"] = 100, ["odeme_sekli"] = "cek", ["cek_vade"] = G(5) });
        Assert.Equal((1100m, 400m), (CashFlow.HesapBakiye(app, a), CashFlow.HesapBakiye(app, b)));
        app.Kaydet("kasa_hareket", new Kayit { ["cek_durumu"] = "odendi" }, id: cekliVirman, sessiz: S);
        Assert.Equal((1000m, 500m), (CashFlow.HesapBakiye(app, a), CashFlow.HesapBakiye(app, b)));
    }

    [Fact]
    public void Kasa_VirmanKarsiHesapIsterSatisRoluYalnizTahsilatGirer()
    {
        using Uygulama app = Ortam.Yeni();
        long a = Hesap(app, 1000);
        Kayit Virman(object? karsi) => new Kayit { ["tur"] = "virman", ["hesap_id"] = a, ["karsi_hesap_id"] = karsi, ["tutar"] = 100 };
        Assert.Throws<Hata>(() => Kasa(app, Virman(null)));
        Assert.Throws<Hata>(() => Kasa(app, Virman(a)));
        app.Kimlik.Kullan(Kullanici(app, "satis"));
        Assert.Throws<Hata>(() => Kasa(app, new Kayit { ["tur"] = "vergi_sgk", ["hesap_id"] = a, ["tutar"] = 50, ["odeme_sekli"] = "nakit" }));
        Assert.Throws<Hata>(() => Kasa(app, Virman(Hesap(app, 0))));
        Kasa(app, new Kayit { ["tur"] = "diger_tahsilat", ["hesap_id"] = a, ["tutar"] = 50, ["odeme_sekli"] = "nakit" });
        app.Kimlik.Kullan(null);
        // Only the collection was written: 1000 + 50.
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `kasa_hareket`"));
        Assert.Equal(1050m, CashFlow.HesapBakiye(app, a));
    }

    [Fact]
    public void Kasa_IptalSatisaTahsilatVeOnaysizHakediseOdemeYazilmaz()
    {
        using Uygulama app = Ortam.Yeni();
        long p = Proje(app), hesap = Hesap(app, 0);
        long satis = Satis(app, Bolum(app, p, "1"), new Kayit { ["satis_bedeli"] = 100000, ["pesinat"] = 100000 });
        app.Kaydet("daire_satis", new Kayit { ["durum"] = "iptal" }, id: satis, sessiz: S);
        var iptal = Assert.Throws<Hata>(() => Kasa(app, new Kayit { ["tur"] = "taksit", ["hesap_id"] = hesap, ["tutar"] = 1000, ["ilgili_satis_id"] = satis, ["odeme_sekli"] = "nakit" }));
        Assert.Contains("İptal edilmiş satışa", iptal.Message);
        long h = Hakedis(app, Sozlesme(app, p), 100, onayla: false);
        var onaysiz = Assert.Throws<Hata>(() => Kasa(app, new Kayit { ["tur"] = "hakedis", ["hesap_id"] = hesap, ["tutar"] = 1000, ["ilgili_hakedis_id"] = h, ["odeme_sekli"] = "nakit" }));
        Assert.Contains("Onaylanmamış hakedişe", onaysiz.Message);
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `kasa_hareket`"));
    }

    // ================= 2. Cari =================

    [Fact]
    public void Cari_MusteriVeTaseronHareketleriVeBakiyesi()
    {
        using Uygulama app = Ortam.Yeni();
        long proje = Proje(app), hesap = Hesap(app, 0);
        long satis = Satis(app, Bolum(app, proje, "1"), new Kayit
        {
            ["satis_tarihi"] = G(-10), ["satis_bedeli"] = 1000000, ["pesinat"] = 200000, ["taksit_sayisi"] = 4, ["ilk_taksit_tarihi"] = G(30),
        });
        long musteri = app.Bul("daire_satis", satis)!.Tam("musteri_id");
        Kasa(app, new Kayit { ["tarih"] = G(-5), ["tur"] = "taksit", ["hesap_id"] = hesap, ["tutar"] = 250000, ["ilgili_satis_id"] = satis, ["odeme_sekli"] = "havale_eft" });
        // A cancelled sale of the same customer is not a movement.
        long iptal = app.Kaydet("daire_satis", new Kayit
        {
            ["bagimsiz_bolum_id"] = Bolum(app, proje, "2"), ["musteri_id"] = musteri, ["satis_bedeli"] = 500000, ["pesinat"] = 500000, ["durum"] = "aktif",
        }, kalemler: new List<Kayit>(), sessiz: S);
        app.Kaydet("daire_satis", new Kayit { ["durum"] = "iptal" }, id: iptal, sessiz: S);
        var h = CashFlow.CariHareketler(app, musteri);
        Assert.Equal(new[] { ("daire_satis", 1000000m, 0m), ("kasa_hareket", 0m, 250000m) },
            h.Select(x => (x.Varlik, x.Borc, x.Alacak)).ToArray());
        Assert.Equal(750000m, CashFlow.CariBakiye(app, musteri)); // owes us 1.000.000 − 250.000
        // Subcontractor: approved period 300 m² × 100 = 30.000 gross, net 30.000 × 1,1 = 33.000
        // (+20% VAT −5% retention −5% stopaj), credited net + retention 1.500 = 34.500; a draft period
        // and the expense generated from the approval are not movements of their own.
        var s = Sozlesme(app, proje);
        long h1 = Hakedis(app, s, 300, onayla: true);
        Hakedis(app, s, 100, onayla: false);
        Kasa(app, new Kayit { ["tur"] = "hakedis", ["hesap_id"] = hesap, ["tutar"] = 20000, ["ilgili_hakedis_id"] = h1, ["odeme_sekli"] = "havale_eft" });
        Assert.Equal(new[] { ("hakedis", 0m, 34500m), ("kasa_hareket", 20000m, 0m) },
            CashFlow.CariHareketler(app, s.Tasaron).Select(x => (x.Varlik, x.Borc, x.Alacak)).ToArray());
        Assert.Equal(-14500m, CashFlow.CariBakiye(app, s.Tasaron)); // we owe 34.500 − 20.000
    }

    // ================= 3. Gider =================

    [Fact]
    public void Gider_KdvDahilToplamOdemeDurumuVeMaliyetGrubu()
    {
        using Uygulama app = Ortam.Yeni();
        long proje = Proje(app), hesap = Hesap(app, 10000);
        long bk = app.Kaydet("butce_kalem", new Kayit
        {
            ["proje_id"] = proje, ["kod"] = "04.01", ["ad"] = "Beton", ["grup"] = "kaba", ["birim"] = "m3", ["butce_miktar"] = 10, ["butce_birim_fiyat"] = 100,
        }, sessiz: S);
        long g = app.Kaydet("gider", new Kayit { ["proje_id"] = proje, ["butce_kalem_id"] = bk, ["aciklama"] = "Beton", ["tutar"] = 1000, ["kdv_orani"] = 20 }, sessiz: S);
        (decimal, decimal, string, string) Durum() { var k = app.Bul("gider", g)!; return (k.Ondalik("toplam"), k.Ondalik("odenen"), k.Metin("odeme_durumu"), k.Metin("maliyet_grubu")); }
        Assert.Equal((1200m, 0m, "odenmedi", "kaba"), Durum()); // 1000 × 1,20
        Kayit Odeme(decimal t) => new Kayit { ["tur"] = "genel", ["hesap_id"] = hesap, ["tutar"] = t, ["ilgili_gider_id"] = g, ["odeme_sekli"] = "havale_eft" };
        Kasa(app, Odeme(500));
        Assert.Equal((1200m, 500m, "kismi", "kaba"), Durum());
        long ikinci = Kasa(app, Odeme(700));
        Assert.Equal((1200m, 1200m, "odendi", "kaba"), Durum()); // 500 + 700 = 1200
        app.Kaydet("gider", new Kayit { ["tutar"] = 2000 }, id: g, sessiz: S);
        Assert.Equal((2400m, 1200m, "kismi", "kaba"), Durum()); // total now 2400, paid 1200
        app.Sil("kasa_hareket", ikinci);
        Assert.Equal((2400m, 500m, "kismi", "kaba"), Durum());
    }

    [Fact]
    public void Gider_IrsaliyeEslesmesiFaturaSilinceKalkar()
    {
        using Uygulama app = Ortam.Yeni();
        long proje = Proje(app), ted = Cari(app, "tedarikci");
        long malzeme = app.Kaydet("malzeme", new Kayit { ["ad"] = "Beton", ["birim"] = "m3" }, sessiz: S);
        long sip = app.Kaydet("malzeme_siparis", new Kayit { ["proje_id"] = proje, ["tedarikci_id"] = ted, ["durum"] = "siparis_verildi" },
            kalemler: [new Kayit { ["malzeme_id"] = malzeme, ["miktar"] = 10, ["birim"] = "m3", ["birim_fiyat"] = 3000, ["kdv_orani"] = 20 }], sessiz: S);
        long teslim = app.Kaydet("malzeme_teslim", new Kayit { ["siparis_id"] = sip },
            kalemler: [new Kayit { ["siparis_kalem_id"] = app.Kalemler("malzeme_siparis", sip)[0].Id, ["gelen_miktar"] = 10 }], sessiz: S);
        // Delivery value 10 × 3000 = 30.000; an invoice of 30.200 is 0,67% off, inside the 1% margin.
        long fatura = app.Kaydet("gider", new Kayit
        {
            ["proje_id"] = proje, ["cari_id"] = ted, ["aciklama"] = "Fatura", ["tutar"] = 30200, ["kdv_orani"] = 20, ["kaynak_teslim_id"] = teslim,
        }, sessiz: S);
        Assert.True(app.Bul("gider", fatura)!.Bos("fiyat_farki_uyari"));
        Assert.Equal(1, app.Bul("malzeme_teslim", teslim)!.Tam("fatura_eslesti"));
        Assert.Throws<Hata>(() => app.Sil("malzeme_teslim", teslim));
        app.Sil("gider", fatura);
        Assert.Equal(0, app.Bul("malzeme_teslim", teslim)!.Tam("fatura_eslesti"));
        app.Sil("malzeme_teslim", teslim);
        Assert.Null(app.Bul("malzeme_teslim", teslim));
    }

    [Fact]
    public void Gider_HakedistenUreyenElleSilinmezOnayKalkincaGider()
    {
        using Uygulama app = Ortam.Yeni();
        var s = Sozlesme(app, Proje(app));
        long h = Hakedis(app, s, 300, onayla: true);
        long gider = app.Db.DegerTam("SELECT `id` FROM `gider` WHERE `kaynak_hakedis_id` = ?", h);
        Assert.Equal(30000m, app.Bul("gider", gider)!.Ondalik("tutar")); // 300 × 100, VAT excluded
        Assert.Throws<Hata>(() => app.Sil("gider", gider));
        Assert.NotNull(app.Bul("gider", gider));
        app.Kaydet("hakedis", new Kayit { ["durum"] = "taslak" }, id: h, sessiz: S);
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `gider` WHERE `kaynak_hakedis_id` = ?", h));
    }

    // ================= 4. Personel ve resmi belgeler =================

    [Fact]
    public void Personel_DemodaGunlukUcretVeBelgeUyarilari()
    {
        using Uygulama app = Ortam.Demolu();
        Kayit P(string ad) => app.Listele("personel", new Kosul { ["ad_soyad"] = ad }).Single();
        Assert.Equal(2833.33m, P("Murat Kılınç").Ondalik("gunluk_ucret")); // 85.000 / 30
        Assert.Equal(1066.67m, P("Nuri Aksu").Ondalik("gunluk_ucret"));    // 32.000 / 30
        Assert.Equal(2300m, P("Ali Yavuz").Ondalik("gunluk_ucret"));       // daily wage kept
        app.Kaydet("personel", new Kayit { ["ucret_turu"] = "aylik", ["aylik_ucret"] = 45000 }, id: P("Ali Yavuz").Id, sessiz: S);
        Assert.Equal(1500m, P("Ali Yavuz").Ondalik("gunluk_ucret"));       // 45.000 / 30
        Assert.Equal("usta belgesi süresi dolmuş", P("Mustafa Er").Metin("belge_uyari"));     // expired 20 days ago
        Assert.Equal("usta yetki belgesi yok", P("İbrahim Kara").Metin("belge_uyari"));
        Assert.Equal("İSG eğitimi süresi dolmuş", P("Serdar Öztürk").Metin("belge_uyari"));  // expired 4 days ago
        Assert.Equal("", P("Osman Tekin").Metin("belge_uyari"));  // certificate ends in 18 days
        Assert.Equal("", P("Hasan Kurt").Metin("belge_uyari"));   // health report ends in 9 days
        long kalfa = app.Kaydet("personel", new Kayit
        {
            ["ad_soyad"] = "Test Kalfa", ["gorev"] = "kalfa", ["usta_yetki_belge_no"] = "MYK-1", ["usta_belge_bitis"] = G(-1), ["saglik_raporu_bitis"] = G(-1),
        }, sessiz: S);
        Assert.Equal("usta belgesi süresi dolmuş, sağlık raporu süresi dolmuş", app.Bul("personel", kalfa)!.Metin("belge_uyari"));
    }

    [Fact]
    public void Personel_UcretBakiyesiYetkisizRoldeGizli()
    {
        using Uygulama app = Ortam.Yeni();
        long proje = Proje(app);
        long p = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "İşçi", ["gorev"] = "isci", ["ucret_turu"] = "gunluk", ["gunluk_ucret"] = 2000 }, sessiz: S);
        long pt = app.Kaydet("puantaj", new Kayit { ["proje_id"] = proje, ["tarih"] = G(-1) },
            kalemler: [new Kayit { ["personel_id"] = p, ["durum"] = "tam" }], sessiz: S);
        app.Kaydet("puantaj", new Kayit { ["onay_durumu"] = "onaylandi" }, id: pt, sessiz: S);
        Kasa(app, new Kayit { ["tur"] = "personel", ["personel_id"] = p, ["hesap_id"] = Hesap(app, 0), ["tutar"] = 500, ["odeme_sekli"] = "nakit" });
        Assert.Equal(1500m, app.Bul("personel", p)!.Ondalik("ucret_bakiye")); // 2000 earned − 500 paid
        app.Kimlik.Kullan(Kullanici(app, "muhasebe"));
        Assert.Equal(1500m, app.Bul("personel", p)!.Ondalik("ucret_bakiye"));
        foreach (string rol in new[] { "santiye_sefi", "satinalma", "satis", "izleyici" })
        {
            app.Kimlik.Kullan(Kullanici(app, rol));
            Assert.Null(app.Bul("personel", p)!["ucret_bakiye"]);
        }
    }

    [Fact]
    public void ResmiBelge_DurumBitisVeHatirlatmaGunundenGelir()
    {
        using Uygulama app = Ortam.Yeni();
        string Durum(string? bitis, int hatirlatma) => app.Bul("resmi_belge", app.Kaydet("resmi_belge", new Kayit
        {
            ["belge_turu"] = "yapi_ruhsati", ["belge_numarasi"] = "B", ["gecerlilik_bitis"] = bitis, ["hatirlatma_gun"] = hatirlatma,
        }, sessiz: S))!.Metin("durum");
        Assert.Equal("suresiz", Durum(null, 0));
        Assert.Equal("suresi_doldu", Durum(G(-1), 30));
        Assert.Equal("yaklasiyor", Durum(G(0), 30));     // ends today: not yet expired
        Assert.Equal("yaklasiyor", Durum(G(30), 0));     // unset reminder means 30 days
        Assert.Equal("gecerli", Durum(G(31), 0));
        Assert.Equal("yaklasiyor", Durum(G(15), 15));
        Assert.Equal("gecerli", Durum(G(16), 15));
    }

    // ================= 5. Proje ve roller =================

    [Fact]
    public void Proje_TarihSirasiVeArsaPayiYalnizKatKarsiliginda()
    {
        using Uygulama app = Ortam.Yeni();
        Assert.Throws<Hata>(() => Proje(app, ek: new Kayit { ["baslangic_tarihi"] = "2026-05-10", ["planlanan_bitis"] = "2026-05-09" }));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `proje`"));
        long p = Proje(app, "kat_karsiligi", ek: new Kayit { ["baslangic_tarihi"] = "2026-05-10", ["planlanan_bitis"] = "2026-05-10", ["arsa_sahibi_payi_yuzde"] = 40 });
        Assert.Equal(40m, app.Bul("proje", p)!.Ondalik("arsa_sahibi_payi_yuzde"));
        // A partial update is checked against the stored start date.
        Assert.Throws<Hata>(() => app.Kaydet("proje", new Kayit { ["planlanan_bitis"] = "2026-01-01" }, id: p, sessiz: S));
        app.Kaydet("proje", new Kayit { ["model"] = "taahhut" }, id: p, sessiz: S);
        Assert.Null(app.Bul("proje", p)!.OndalikVeyaNull("arsa_sahibi_payi_yuzde"));
        long ys = Proje(app, "yap_sat", ek: new Kayit { ["arsa_sahibi_payi_yuzde"] = 35 });
        Assert.Null(app.Bul("proje", ys)!.OndalikVeyaNull("arsa_sahibi_payi_yuzde"));
        // A project saved without a status starts at the first stage and stays in the project pickers.
        long durumsuz = app.Kaydet("proje", new Kayit { ["ad"] = "Durumsuz", ["model"] = "yap_sat" }, sessiz: S);
        Assert.True(CashFlow.Projeler(app).ContainsKey(durumsuz));
    }

    [Fact]
    public void Proje_MaliyetAlanlariMaliyetGormeyeneBos()
    {
        using Uygulama app = Ortam.Yeni();
        long p = Proje(app, m2: 1000);
        long bolum = Bolum(app, p, "1", m2: 100);
        app.Kaydet("gider", new Kayit { ["proje_id"] = p, ["aciklama"] = "Genel", ["tutar"] = 50000, ["kdv_orani"] = 0 }, sessiz: S);
        // Actual 50.000 (no budget item), 50.000 / 1.000 m² = 50; the only contractor unit carries
        // the whole forecast of 50.000.
        foreach (string rol in new[] { "yonetici", "muhasebe" })
        {
            app.Kimlik.Kullan(Kullanici(app, rol));
            Kayit k = app.Bul("proje", p)!;
            Assert.Equal((50000m, 50m), ((decimal)k["gerceklesen"]!, (decimal)k["m2_maliyet"]!));
            Assert.Equal(50000m, (decimal)app.Bul("bagimsiz_bolum", bolum)!["maliyet_payi"]!);
        }
        foreach (string rol in new[] { "santiye_sefi", "satinalma", "satis", "izleyici" })
        {
            app.Kimlik.Kullan(Kullanici(app, rol));
            Kayit k = app.Bul("proje", p)!;
            Assert.Null(k["gerceklesen"]);
            Assert.Null(k["m2_maliyet"]);
            Assert.Null(app.Bul("bagimsiz_bolum", bolum)!["maliyet_payi"]);
            Assert.NotNull(k["ilerleme"]); // progress is shown to everyone
        }
    }

    [Fact]
    public void Proje_DemodaSefVeIzleyiciListeleriYalnizKendiProjesinden()
    {
        // The site chief and the viewer of the first project see that project and exactly its rows
        // in every filtered list; a site chief with no project sees nothing.
        using Uygulama app = Ortam.Demolu();
        long Kullanan(string rol) => app.Db.DegerTam("SELECT `id` FROM `sistem_kullanici` WHERE `rol` = ?", rol);
        long nilufer = app.Db.DegerTam("SELECT `id` FROM `proje` WHERE `ad` = ?", "Nilüfer Gökçe Konakları");
        long[] Idler(string v) => Kurallar.ListeSatirlari(app, v).Select(x => x.Kayit.Id).OrderBy(x => x).ToArray();
        long[] Beklenen(string tablo) => app.Db.KolonTam($"SELECT `id` FROM `{tablo}` WHERE `proje_id` = ? ORDER BY `id`", nilufer).ToArray();
        string[] varliklar = ["gider", "puantaj", "gunluk_rapor", "malzeme_siparis", "malzeme_teslim", "bagimsiz_bolum"];
        foreach (string rol in new[] { "santiye_sefi", "izleyici" })
        {
            app.Kimlik.Kullan(Kullanan(rol));
            Assert.Equal([nilufer], Idler("proje"));
            foreach (string v in varliklar) Assert.Equal(Beklenen(v), Idler(v));
        }
        app.Kimlik.Kullan(Kullanici(app, "santiye_sefi"));
        Assert.Empty(Idler("proje"));
        foreach (string v in varliklar) Assert.Empty(Idler(v));
    }

    [Fact]
    public void GunlukRapor_SantiyeVeGunBasinaTekOnayliyiYalnizYoneticiDegistirir()
    {
        using Uygulama app = Ortam.Yeni();
        long p = Proje(app), diger = Proje(app);
        long r = app.Kaydet("gunluk_rapor", new Kayit { ["proje_id"] = p, ["tarih"] = G(-1) }, sessiz: S);
        Assert.Throws<Hata>(() => app.Kaydet("gunluk_rapor", new Kayit { ["proje_id"] = p, ["tarih"] = G(-1) }, sessiz: S));
        app.Kaydet("gunluk_rapor", new Kayit { ["proje_id"] = diger, ["tarih"] = G(-1) }, sessiz: S); // another site, same day
        app.Kaydet("gunluk_rapor", new Kayit { ["yapilan_isler"] = "Kalıp" }, id: r, sessiz: S); // re-saving itself is no duplicate
        app.Kaydet("gunluk_rapor", new Kayit { ["onay_durumu"] = "onaylandi" }, id: r, sessiz: S);
        app.Kimlik.Kullan(Kullanici(app, "santiye_sefi"));
        Assert.Throws<Hata>(() => app.Kaydet("gunluk_rapor", new Kayit { ["yapilan_isler"] = "Değişti" }, id: r, sessiz: S));
        app.Kimlik.Kullan(Kullanici(app, "yonetici"));
        app.Kaydet("gunluk_rapor", new Kayit { ["yapilan_isler"] = "Beton" }, id: r, sessiz: S);
        Assert.Equal("Beton", app.Bul("gunluk_rapor", r)!.Metin("yapilan_isler"));
    }

    // ================= 6. Sipariş ve sözleşme =================

    [Fact]
    public void Siparis_SefOnaylayamazLimitUstuYoneticiOnayinaGider()
    {
        using Uygulama app = Ortam.Yeni();
        long proje = Proje(app), ted = Cari(app, "tedarikci");
        long malzeme = app.Kaydet("malzeme", new Kayit { ["ad"] = "Demir", ["birim"] = "ton" }, sessiz: S);
        long Siparis(string durum, decimal miktar) => app.Kaydet("malzeme_siparis",
            new Kayit { ["proje_id"] = proje, ["tedarikci_id"] = ted, ["durum"] = durum },
            kalemler: [new Kayit { ["malzeme_id"] = malzeme, ["miktar"] = miktar, ["birim"] = "ton", ["birim_fiyat"] = 1000, ["kdv_orani"] = 20 }], sessiz: S);
        long sef = Kullanici(app, "santiye_sefi"), satinalma = Kullanici(app, "satinalma"), yonetici = Kullanici(app, "yonetici");
        app.Kimlik.Kullan(sef);
        Assert.Throws<Hata>(() => Siparis("onaylandi", 10));
        Assert.Throws<Hata>(() => Siparis("siparis_verildi", 10));
        Assert.Equal("talep", app.Bul("malzeme_siparis", Siparis("talep", 10))!.Metin("durum"));
        app.Kimlik.Kullan(satinalma);
        Kayit kucuk = app.Bul("malzeme_siparis", Siparis("onaylandi", 100))!; // 100 × 1000 × 1,2 = 120.000 ≤ 250.000
        Assert.Equal(("onaylandi", satinalma, Tr.Bugun()), (kucuk.Metin("durum"), kucuk.Tam("onaylayan"), kucuk.Metin("onay_tarihi")));
        app.Bildirimler.Clear();
        long buyuk = Siparis("onaylandi", 250); // 250 × 1000 × 1,2 = 300.000 > 250.000
        Kayit b = app.Bul("malzeme_siparis", buyuk)!;
        Assert.Equal(("onay_bekliyor", true), (b.Metin("durum"), b.Bos("onaylayan")));
        Assert.Contains(app.Bildirimler, x => x.Tur == "uyari" && x.Metin.Contains("onay limitini"));
        app.Kimlik.Kullan(yonetici);
        app.Kaydet("malzeme_siparis", new Kayit { ["durum"] = "onaylandi" }, id: buyuk, sessiz: S);
        b = app.Bul("malzeme_siparis", buyuk)!;
        Assert.Equal(("onaylandi", yonetici), (b.Metin("durum"), b.Tam("onaylayan")));
    }

    [Fact]
    public void Siparis_TeslimatliIptalEdilemezRiskLimitiUyarir()
    {
        using Uygulama app = Ortam.Yeni();
        long proje = Proje(app), ted = Cari(app, "tedarikci", new Kayit { ["risk_limiti"] = 1000 });
        long malzeme = app.Kaydet("malzeme", new Kayit { ["ad"] = "Tuğla", ["birim"] = "adet" }, sessiz: S);
        List<Kayit> Satirlar() =>
        [
            new Kayit { ["malzeme_id"] = malzeme, ["miktar"] = 10, ["birim"] = "adet", ["birim_fiyat"] = 10 },
            new Kayit { ["malzeme_id"] = malzeme, ["miktar"] = 5, ["birim"] = "adet", ["birim_fiyat"] = 10 },
        ];
        long Siparis() => app.Kaydet("malzeme_siparis", new Kayit { ["proje_id"] = proje, ["tedarikci_id"] = ted, ["durum"] = "siparis_verildi" },
            kalemler: Satirlar(), sessiz: S);
        long sip = Siparis();
        Assert.DoesNotContain(app.Bildirimler, x => x.Metin.Contains("risk limitini"));
        var kalemler = app.Kalemler("malzeme_siparis", sip);
        app.Kaydet("malzeme_teslim", new Kayit { ["siparis_id"] = sip },
            kalemler: [new Kayit { ["siparis_kalem_id"] = kalemler[0].Id, ["gelen_miktar"] = 4 }], sessiz: S);
        Assert.Throws<Hata>(() => app.Kaydet("malzeme_siparis", new Kayit { ["durum"] = "iptal" }, id: sip, sessiz: S));
        Assert.Throws<Hata>(() => app.Kaydet("malzeme_siparis", new Kayit(), id: sip,
            kalemler: [new Kayit { ["id"] = kalemler[1].Id }], sessiz: S)); // drops the delivered line
        Assert.Equal(("kismi_teslim", 2), (app.Bul("malzeme_siparis", sip)!.Metin("durum"), app.Kalemler("malzeme_siparis", sip).Count));
        long bos = Siparis();
        app.Kaydet("malzeme_siparis", new Kayit { ["durum"] = "iptal" }, id: bos, sessiz: S);
        Assert.Equal("iptal", app.Bul("malzeme_siparis", bos)!.Metin("durum"));
        // An invoice of 1000 + 20% VAT = 1200 owed > risk limit 1000: the next order warns and is saved.
        app.Kaydet("gider", new Kayit { ["proje_id"] = proje, ["cari_id"] = ted, ["aciklama"] = "F", ["tutar"] = 1000, ["kdv_orani"] = 20 }, sessiz: S);
        app.Bildirimler.Clear();
        Assert.NotEqual(0, Siparis());
        Assert.Contains(app.Bildirimler, x => x.Tur == "uyari" && x.Metin.Contains("risk limitini"));
    }

    [Fact]
    public void Sozlesme_HakedisteKullanilanKalemSilinmezTarihlerSirali()
    {
        using Uygulama app = Ortam.Yeni();
        long proje = Proje(app);
        var s = Sozlesme(app, proje);
        app.Kaydet("tasaron_sozlesme", new Kayit(), id: s.Id,
            kalemler: [new Kayit { ["id"] = s.Kalem }, new Kayit { ["is_kalemi"] = "Şap", ["birim"] = "m2", ["miktar"] = 50, ["birim_fiyat"] = 20 }], sessiz: S);
        long sapKalem = app.Kalemler("tasaron_sozlesme", s.Id)[1].Id;
        Hakedis(app, s, 100, onayla: false); // a draft period already uses the first item
        Assert.Throws<Hata>(() => app.Kaydet("tasaron_sozlesme", new Kayit(), id: s.Id, kalemler: [new Kayit { ["id"] = sapKalem }], sessiz: S));
        // Changing the used item's quantity and removing the unused one are allowed: 1200 × 100.
        app.Kaydet("tasaron_sozlesme", new Kayit(), id: s.Id, kalemler: [new Kayit { ["id"] = s.Kalem, ["miktar"] = 1200 }], sessiz: S);
        Assert.Equal(120000m, app.Bul("tasaron_sozlesme", s.Id)!.Ondalik("sozlesme_bedeli"));
        Assert.Throws<Hata>(() => app.Kaydet("tasaron_sozlesme", new Kayit
        {
            ["proje_id"] = proje, ["tasaron_id"] = s.Tasaron, ["durum"] = "aktif", ["baslangic_tarihi"] = "2026-06-01", ["bitis_tarihi"] = "2026-05-31",
        }, sessiz: S));
        Assert.Equal(1, app.Db.DegerTam("SELECT COUNT(*) FROM `tasaron_sozlesme`"));
    }

    [Fact]
    public void Hakedis_SefOnaylayamazOdenmisTaslagaDonmez()
    {
        using Uygulama app = Ortam.Yeni();
        var s = Sozlesme(app, Proje(app));
        long h = Hakedis(app, s, 100, onayla: false);
        app.Kimlik.Kullan(Kullanici(app, "santiye_sefi"));
        var sef = Assert.Throws<Hata>(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, id: h, sessiz: S));
        Assert.Contains("yalnızca yönetici onaylayabilir", sef.Message);
        app.Kaydet("hakedis", new Kayit { ["durum"] = "onay_bekliyor" }, id: h, sessiz: S);
        app.Kimlik.Kullan(null);
        app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, id: h, sessiz: S);
        Kasa(app, new Kayit { ["tur"] = "hakedis", ["hesap_id"] = Hesap(app, 0), ["tutar"] = 1000, ["ilgili_hakedis_id"] = h, ["odeme_sekli"] = "nakit" });
        var odenmis = Assert.Throws<Hata>(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "taslak" }, id: h, sessiz: S));
        Assert.Contains("onayı kaldırılamaz", odenmis.Message);
        Assert.Equal("kismi_odendi", app.Bul("hakedis", h)!.Metin("durum"));
    }

    [Fact]
    public void Satis_PesinatArtiKrediBedeliAsamaz()
    {
        using Uygulama app = Ortam.Yeni();
        long bolum = Bolum(app, Proje(app), "1");
        Assert.Throws<Hata>(() => Satis(app, bolum, new Kayit { ["satis_bedeli"] = 100000, ["pesinat"] = 60000, ["kredi_tutari"] = 40000.02m }));
        Assert.Equal(0, app.Db.DegerTam("SELECT COUNT(*) FROM `daire_satis`"));
        Satis(app, bolum, new Kayit { ["satis_bedeli"] = 100000, ["pesinat"] = 60000, ["kredi_tutari"] = 40000.01m }); // within the 0,01 rounding
    }

    // ================= 7. Rapor, sayfa ve pano rakamları =================

    [Fact]
    public void NakitAkis_HaftalikTahminBugunkuNakittenBaslar()
    {
        using Uygulama app = Ortam.Yeni();
        long proje = Proje(app), hesap = Hesap(app, 100000);
        int d = Tr.GunFarki(Tr.HaftaBasi(), Tr.Bugun());
        int Hafta(int gun) => (d + gun) / 7; // week index of today + gun
        Kayit Gider(decimal tutar, int vade) => new Kayit { ["proje_id"] = proje, ["aciklama"] = "G", ["tutar"] = tutar, ["kdv_orani"] = 20, ["vade_tarihi"] = G(vade) };
        app.Kaydet("gider", Gider(1000, 7), sessiz: S);    // 1200 due in a week
        app.Kaydet("gider", Gider(500, -40), sessiz: S);   // 600 overdue: in the first week
        app.Kaydet("gider", Gider(700, 200), sessiz: S);   // beyond the horizon: left out
        Kasa(app, new Kayit { ["tur"] = "diger_tahsilat", ["hesap_id"] = hesap, ["tutar"] = 5000, ["odeme_sekli"] = "cek", ["cek_vade"] = G(14) });
        Satis(app, Bolum(app, proje, "1"), new Kayit { ["satis_bedeli"] = 10000, ["taksit_sayisi"] = 1, ["ilk_taksit_tarihi"] = G(21) });
        var s = Sozlesme(app, proje);
        long h = Hakedis(app, s, 300, onayla: true); // net 33.000, approved today, paid 15 days later
        Kasa(app, new Kayit { ["tur"] = "hakedis", ["hesap_id"] = hesap, ["tutar"] = 3000, ["ilgili_hakedis_id"] = h, ["odeme_sekli"] = "havale_eft" });
        var n = CashFlow.NakitAkis(app, 30);
        Assert.Equal(97000m, n.Baslangic); // 100.000 − 3.000 paid; the 5.000 cheque is still in the portfolio
        Assert.Equal((int)Math.Ceiling((30 + d) / 7.0), n.Haftalar.Count);
        Assert.Equal((600m, 1200m), (n.Haftalar[0].Tedarikci, n.Haftalar[Hafta(7)].Tedarikci));
        Assert.Equal(5000m, n.Haftalar[Hafta(14)].CekAlinan);
        Assert.Equal(30000m, n.Haftalar[Hafta(15)].Hakedis);   // 33.000 − 3.000 paid
        Assert.Equal(10000m, n.Haftalar[Hafta(21)].Taksit);
        Assert.Equal((1800m, 30000m), (n.Haftalar.Sum(x => x.Tedarikci), n.Haftalar.Sum(x => x.Hakedis)));
        Assert.Equal(80200m, n.Haftalar[^1].Kumulatif); // 97.000 − 600 − 1.200 + 5.000 − 30.000 + 10.000
    }

    [Fact]
    public void SozlesmeOzet_OnayliHakedisToplamlariAvansVeTeminat()
    {
        using Uygulama app = Ortam.Yeni();
        long proje = Proje(app), hesap = Hesap(app, 0);
        var s = Sozlesme(app, proje, avans: 100000, mahsup: 10);
        // 300 × 100 = 30.000 gross; VAT 6.000, retention 1.500, stopaj 1.500, advance 10% = 3.000;
        // net 30.000 + 6.000 − 1.500 − 3.000 − 1.500 = 30.000. The draft period is not counted.
        long h1 = Hakedis(app, s, 300, onayla: true);
        Hakedis(app, s, 200, onayla: false);
        Kasa(app, new Kayit { ["tur"] = "avans", ["hesap_id"] = hesap, ["tutar"] = 100000, ["ilgili_sozlesme_id"] = s.Id, ["odeme_sekli"] = "havale_eft" });
        Kasa(app, new Kayit { ["tur"] = "hakedis", ["hesap_id"] = hesap, ["tutar"] = 10000, ["ilgili_hakedis_id"] = h1, ["odeme_sekli"] = "havale_eft" });
        Kasa(app, new Kayit { ["tur"] = "teminat_iade", ["hesap_id"] = hesap, ["tutar"] = 500, ["ilgili_sozlesme_id"] = s.Id, ["odeme_sekli"] = "havale_eft" });
        Assert.Equal(new CashFlow.SozlesmeOzeti(
            HakedisAdet: 1, Hakedilen: 30000m, Net: 30000m,
            TeminatKesilen: 1500m, TeminatIade: 500m, TeminatBakiyesi: 1000m,
            AvansMahsup: 3000m, AvansOdenen: 100000m, KalanAvans: 97000m,
            Stopaj: 1500m, Tevkifat: 0m, DigerKesinti: 0m,
            HakedisOdenen: 10000m, Odenen: 110500m, KalanBorc: 20000m, // 10.000 + 100.000 + 500; 30.000 − 10.000
            Gerceklesme: 30m), CashFlow.SozlesmeOzet(app, s.Id)); // 30.000 of 100.000
    }

    [Fact]
    public void ProjeOzet_MaliyetSatisVeTahminiKar()
    {
        using Uygulama app = Ortam.Yeni();
        long p = Proje(app, "kat_karsiligi", m2: 1000), hesap = Hesap(app, 0);
        long Kalem(string kod, string grup, decimal tutar) => app.Kaydet("butce_kalem", new Kayit
        {
            ["proje_id"] = p, ["kod"] = kod, ["ad"] = kod, ["grup"] = grup, ["birim"] = "goturu", ["butce_miktar"] = 1, ["butce_birim_fiyat"] = tutar,
        }, sessiz: S);
        long arsa = Kalem("01.01", "arsa_harc", 50000), kaba = Kalem("04.01", "kaba", 100000);
        app.Kaydet("gider", new Kayit { ["proje_id"] = p, ["butce_kalem_id"] = arsa, ["aciklama"] = "Arsa", ["tutar"] = 50000, ["kdv_orani"] = 0 }, sessiz: S);
        app.Kaydet("gider", new Kayit { ["proje_id"] = p, ["butce_kalem_id"] = kaba, ["aciklama"] = "Kaba", ["tutar"] = 40000, ["kdv_orani"] = 20 }, sessiz: S);
        long satilan = Bolum(app, p, "1");
        Bolum(app, p, "2");
        Bolum(app, p, "3", sahiplik: "arsa_sahibi");
        long satis = Satis(app, satilan, new Kayit { ["satis_bedeli"] = 450000, ["pesinat"] = 450000 });
        Kasa(app, new Kayit { ["tur"] = "taksit", ["hesap_id"] = hesap, ["tutar"] = 100000, ["ilgili_satis_id"] = satis, ["odeme_sekli"] = "nakit" });
        var o = CashFlow.ProjeOzet(app, app.Bul("proje", p)!);
        // Land item: spent 50.000 of 50.000 → 100%, forecast 50.000. Rough item: 40.000 (VAT excluded)
        // of 100.000 → 40%, forecast 40.000 + 60.000 = 100.000. Progress 1/3 × 100 + 2/3 × 40 = 60.
        Assert.Equal(new CashFlow.ProjeOzeti(
            Butce: 150000m, Gerceklesen: 90000m, GerceklesenArsaHaric: 40000m, Tahmini: 150000m, Ilerleme: 60m,
            ButceKullanim: 60m, Alan: 1000m, M2Maliyet: 90m, M2MaliyetArsaHaric: 40m, M2Tahmini: 150m,
            BolumAdet: 3, MuteahhitAdet: 2, ToplamBrutM2: 300m,
            MuteahhitM2: 200m, MuteahhitM2Maliyet: 450m, MuteahhitM2Tahmini: 750m, // 90.000 / 200, 150.000 / 200
            SatilanAdet: 1, SatisCiro: 450000m, Tahsil: 100000m, KalanAlacak: 350000m,
            SatilmamisListe: 500000m, TahminiGelir: 950000m, TahminiKar: 800000m) // 450.000 + 500.000 − 150.000
        { Analiz = o.Analiz }, o);
    }

    [Fact]
    public void AsgariIscilik_SinifTablosuPuantajVeBildirilenIscilik()
    {
        using Uygulama app = Ortam.Yeni();
        long p = Proje(app, m2: 100, ek: new Kayit { ["yapi_sinifi"] = "III-B" });
        long isci = app.Kaydet("personel", new Kayit { ["ad_soyad"] = "İşçi", ["gorev"] = "isci", ["ucret_turu"] = "gunluk", ["gunluk_ucret"] = 2000 }, sessiz: S);
        long pt = app.Kaydet("puantaj", new Kayit { ["proje_id"] = p, ["tarih"] = G(-1) }, kalemler: [new Kayit { ["personel_id"] = isci, ["durum"] = "tam" }], sessiz: S);
        app.Kaydet("puantaj", new Kayit { ["onay_durumu"] = "onaylandi" }, id: pt, sessiz: S);
        app.Kaydet("puantaj", new Kayit { ["proje_id"] = p, ["tarih"] = G(-2) }, kalemler: [new Kayit { ["personel_id"] = isci, ["durum"] = "tam" }], sessiz: S); // draft
        var s = Sozlesme(app, p);
        Hakedis(app, s, 100, onayla: true, new Kayit { ["bildirilen_iscilik"] = 100000 });
        Hakedis(app, s, 100, onayla: false, new Kayit { ["bildirilen_iscilik"] = 50000 }); // draft
        // III-B = 21.050 /m² × 100 m² = 2.105.000; 9% = 189.450; recorded 2.000 + 100.000 = 102.000;
        // short 87.450; 102.000 / 189.450 = 53,84% → 53,8; premium 87.450 × 37,75% = 33.012,375 → 33.012,38.
        Assert.Equal(new CashFlow.AsgariIscilikSonucu(100m, "III-B", 21050m, 9m, 2105000m, 189450m, 2000m, 100000m, 102000m,
            87450m, 53.8m, 37.75m, 33012.38m), CashFlow.AsgariIscilik(app, app.Bul("proje", p)!));
        app.Kaydet("proje", new Kayit { ["birim_maliyet_m2"] = 20000 }, id: p, sessiz: S);
        Assert.Equal(180000m, CashFlow.AsgariIscilik(app, app.Bul("proje", p)!).Asgari); // 100 × 20.000 × 9%
    }

    [Fact]
    public void BirimMaliyet_AyarTablosuTurkceSayiOkur()
    {
        using Uygulama app = Ortam.Yeni();
        app.AyarYaz("birim_maliyet_tablosu", "III-A = 17.400\nIII-B = 21.050");
        Assert.Equal(21050m, CashFlow.BirimMaliyet(app, app.Bul("proje", Proje(app, ek: new Kayit { ["yapi_sinifi"] = "III-B" }))!));
    }

    [Fact]
    public void PayKontrol_BirPuanToleransVeYalnizKatKarsiligi()
    {
        using Uygulama app = Ortam.Yeni();
        long p = Proje(app, "kat_karsiligi", ek: new Kayit { ["arsa_sahibi_payi_yuzde"] = 30.5m });
        Bolum(app, p, "1", m2: 700);
        Bolum(app, p, "2", m2: 300, sahiplik: "arsa_sahibi");
        CashFlow.PayKontrolu K() => CashFlow.PayKontrol(app, app.Bul("proje", p)!);
        // 300 / 1000 = 30%, entered 30,5 → 0,5 points off: no warning; 1000 × 30,5% = 305 m².
        Assert.Equal(new CashFlow.PayKontrolu(1000m, 300m, 700m, 2, 1, 30m, 30.5m, -0.5m, 305m, false), K());
        app.Kaydet("proje", new Kayit { ["arsa_sahibi_payi_yuzde"] = 28.9m }, id: p, sessiz: S);
        Assert.Equal((1.1m, true), (K().Fark, K().Uyari)); // 30 − 28,9 = 1,1 points
        app.Kaydet("proje", new Kayit { ["model"] = "yap_sat" }, id: p, sessiz: S);
        Assert.Equal((30m, false), (K().Fark, K().Uyari)); // share cleared, but only kat karşılığı warns
    }

    [Fact]
    public void SablonUygula_EksikKalemleriBirKezEkler()
    {
        using Uygulama app = Ortam.Yeni();
        long p = Proje(app, m2: 1000, ek: new Kayit { ["blok_sayisi"] = 2, ["arsa_bedeli"] = 2000000 });
        app.Kaydet("butce_kalem", new Kayit { ["proje_id"] = p, ["kod"] = "05.01", ["ad"] = "Sıva (elle)", ["grup"] = "ince", ["birim"] = "goturu", ["butce_miktar"] = 1, ["butce_birim_fiyat"] = 1 }, sessiz: S);
        // 18 template rows + land row (arsa_bedeli > 0) = 19, minus the 05.01 already there.
        Assert.Equal(18, CashFlow.SablonUygula(app, app.Bul("proje", p)!, 1.1m));
        Assert.Equal(0, CashFlow.SablonUygula(app, app.Bul("proje", p)!, 1.1m));
        Assert.Equal(19, app.Db.DegerTam("SELECT COUNT(*) FROM `butce_kalem` WHERE `proje_id` = ?", p));
        decimal Tutar(string kod) => app.Db.DegerOndalik("SELECT `butce_tutar` FROM `butce_kalem` WHERE `proje_id` = ? AND `kod` = ?", p, kod);
        Assert.Equal(1m, Tutar("05.01"));           // kept as entered
        Assert.Equal(2000000m, Tutar("01.01"));     // land price, not scaled
        Assert.Equal(495000m, Tutar("02.01"));      // lump sum: 1000 m² × 450 × 1,1, to hundreds
        Assert.Equal(1570800m, Tutar("04.01"));     // 1000 × 0,42 = 420 m³ × (3400 × 1,1 = 3740)
        Assert.Equal(3190000m, Tutar("06.02"));     // 2 blocks × 1.450.000 × 1,1 = 1.595.000
    }

    [Fact]
    public void BolumDurum_SatistanYenilenir()
    {
        using Uygulama app = Ortam.Yeni();
        long p = Proje(app);
        long a = Bolum(app, p, "1", durum: "opsiyonlu"), b = Bolum(app, p, "2");
        string D(long id) => app.Bul("bagimsiz_bolum", id)!.Metin("durum");
        long satis = Satis(app, a, new Kayit { ["satis_bedeli"] = 100000, ["pesinat"] = 100000 });
        Assert.Equal(("satildi", "satilik"), (D(a), D(b)));
        app.Kaydet("daire_satis", new Kayit { ["bagimsiz_bolum_id"] = b }, id: satis, sessiz: S); // moved to b
        Assert.Equal(("satilik", "satildi"), (D(a), D(b)));
        app.Sil("daire_satis", satis);
        Assert.Equal("satilik", D(b));
        satis = Satis(app, b, new Kayit { ["satis_bedeli"] = 100000, ["pesinat"] = 100000 });
        app.Kaydet("bagimsiz_bolum", new Kayit { ["durum"] = "teslim_edildi" }, id: b, sessiz: S);
        app.Kaydet("daire_satis", new Kayit { ["noter_yevmiye_no"] = "1" }, id: satis, sessiz: S);
        Assert.Equal("teslim_edildi", D(b)); // a delivered unit stays delivered
    }

    [Fact]
    public void SatisGeciken_VadesiGecmisKalanlarAktifSatista()
    {
        using Uygulama app = Ortam.Yeni();
        long p = Proje(app), hesap = Hesap(app, 0);
        // Plan: down payment 100.000 (20 days ago), 100.000 (10 days ago), 100.000 (about a month ahead).
        long satis = Satis(app, Bolum(app, p, "1"), new Kayit
        {
            ["satis_tarihi"] = G(-20), ["satis_bedeli"] = 300000, ["pesinat"] = 100000, ["taksit_sayisi"] = 2, ["ilk_taksit_tarihi"] = G(-10),
        });
        decimal Geciken() => app.Bul("daire_satis", satis)!.Ondalik("geciken_tutar");
        Assert.Equal(200000m, Geciken());
        Kasa(app, new Kayit { ["tur"] = "taksit", ["hesap_id"] = hesap, ["tutar"] = 150000, ["ilgili_satis_id"] = satis, ["odeme_sekli"] = "nakit" });
        Assert.Equal(50000m, Geciken()); // 200.000 − 150.000
        app.Kaydet("daire_satis", new Kayit { ["durum"] = "iptal" }, id: satis, sessiz: S);
        Assert.Equal(0m, Geciken());
    }

    [Fact]
    public void RaporDurumu_FiltrelerSaklanirSayfaDegeriOnceGelir()
    {
        using Uygulama app = Ortam.Yeni();
        using Uygulama baska = Ortam.Yeni();
        SayfaBaglami Sayfa(Dictionary<string, string> p) => new(null, p, () => { }, (_, _) => { });
        var bos = Sayfa(new());
        Assert.Null(YkRaporDurumu.Oku(app, bos, "nakit-akis", "gun"));
        YkRaporDurumu.Yaz(app, "nakit-akis", "gun", "60");
        Assert.Equal("60", YkRaporDurumu.Oku(app, bos, "nakit-akis", "gun"));
        Assert.Equal("30", YkRaporDurumu.Oku(app, Sayfa(new() { ["gun"] = "30" }), "nakit-akis", "gun"));
        Assert.Null(YkRaporDurumu.Oku(app, bos, "taseron-ozet", "gun"));
        Assert.Null(YkRaporDurumu.Oku(baska, bos, "nakit-akis", "gun"));
        YkRaporDurumu.Ayarla(app, "nakit-akis", new() { ["proje"] = "5" }); // replaces the whole set
        Assert.Equal(((string?)null, (string?)"5"), (YkRaporDurumu.Oku(app, bos, "nakit-akis", "gun"), YkRaporDurumu.Oku(app, bos, "nakit-akis", "proje")));
        Dictionary<string, string> alinan = YkRaporDurumu.Al(app, "nakit-akis");
        alinan["gun"] = "45";
        YkRaporDurumu.Ayarla(app, "nakit-akis", alinan); // the set from Al, edited and handed back
        Assert.Equal(("45", "5"), (YkRaporDurumu.Oku(app, bos, "nakit-akis", "gun"), YkRaporDurumu.Oku(app, bos, "nakit-akis", "proje")));
        YkRaporDurumu.Yaz(app, "nakit-akis", "gun", null);
        YkRaporDurumu.Yaz(app, "nakit-akis", "proje", null);
        Assert.Empty(YkRaporDurumu.Al(app, "nakit-akis"));
    }
}
