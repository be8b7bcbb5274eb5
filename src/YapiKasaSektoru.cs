/*
 * Registers the construction-contractor sector with the host framework: branding, then for each
 * sector table its computed virtual fields, save and delete hooks, list filters, row colours and
 * detail panels, followed by dashboards, reports, pages, document templates, demo data and tests.
 * Every table's save and delete hooks go through Kancalar, which puts CashFlow.SurumArtir calls
 * around the table-specific CashFlow logic. EkranSenaryolari looks up representative records and
 * yields page and report scenarios, storing report state just before each report scenario is
 * handed out.
 */
using CY.Belge;

namespace YapiKasa;

using System.Globalization;
using CY.Arayuz;
using CY.Veri;

/// <summary>
/// İnşaat müteahhitlerine özelleşmiş, üç çalışma modelli muhasebe.
/// </summary>
public sealed class YapiKasaSektoru : ArayuzSektoru
{
    /// <summary>
    /// Branding data; each GirisMaddeleri entry joins a short key and a feature sentence with a
    /// '|', and the keys include the same "baret" value used for Ikon.
    /// </summary>
    public override Marka Marka { get; } = new Marka
    {
        Ad = "YapıKasa",
        AsciiAd = "YapiKasa",
        UrunKodu = "YK",
        Sektor = "İnşaat Müteahhitleri ve Şantiye Yönetimi",
        Slogan = "Şantiye maliyeti, taşeron hakedişi ve daire satışı tek yerde",
        Renk = "#c2410c",
        Ikon = "baret",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "hesap|Şantiye bütçesi, gerçekleşen maliyet ve gerçek m² maliyeti",
            "belge|Taşeron hakedişi: kümülatif metraj, teminat, avans, stopaj, tevkifat",
            "kamyon|Malzeme talep, sipariş, irsaliye ve fatura eşleştirmesi",
            "baret|Günlük şantiye raporu, puantaj ve SGK asgari işçilik göstergesi",
            "bina|Kat karşılığı paylaşım, daire satışı, taksit ve nakit akışı",
        },
    };

    /// <summary>
    /// Text overrides for the entry screen and the firm-name field; DemoFirmaAdi repeats the
    /// FirmaOrnegi example text.
    /// </summary>
    public override string GirisBasligi => "Şantiye maliyeti, taşeron hakedişi ve daire satışı tek ekranda.";
    public override string FirmaEtiketi => "Firma";
    public override string FirmaOrnegi => "Örn. Uludağ Yapı İnşaat Taahhüt Ltd. Şti.";
    public override string DemoFirmaAdi => "Uludağ Yapı İnşaat Taahhüt Ltd. Şti.";

    public override void Davranislar(Davranis d)
    {
        // Progress is recomputed from CashFlow.Analiz on each read and has no role gate, unlike
        // gerceklesen and m2_maliyet, which return null when MaliyetGorur is false.
        d.Sanal("proje", "ilerleme", (k, app) => CashFlow.Analiz(app, k.Id).Ilerleme);
        // Yetki süzgeci tüm betikleri yakalamaz; bu sanal alanın özgün erişimi süzgece sığınmadan
        // çekilebildiği için değer erişiminde ayrıca kapı aranır.
        d.Sanal("proje", "gerceklesen", (k, app) => 
            CashFlow.MaliyetGorur(app) ? CashFlow.Analiz(app, k.Id).Gerceklesen : (decimal?)null);
        d.Sanal("proje", "m2_maliyet", (k, app) =>
        {
            // A zero or negative floor area returns null before the division; e.g. gerceklesen
            // 1,250,000 over 500 m² gives 2,500.00 after rounding to two places.
            if (!CashFlow.MaliyetGorur(app) || k.Ondalik("insaat_alani_m2") <= 0) return null;
            return CashFlow.Yuvarla(CashFlow.Analiz(app, k.Id).Gerceklesen / k.Ondalik("insaat_alani_m2"), 2);
        });

        // Project save hook: clears the landowner share for any model other than kat_karsiligi,
        // then rejects a planned end that sorts before the start; throwing Hata aborts the save.
        Kancalar(d, "proje", (p, eski, app, kalemler) =>
        {
            // Arsa sahibi payı yalnız kat karşılığı modelinde anlam taşır.
            if (p.Metin("model") != "kat_karsiligi") p["arsa_sahibi_payi_yuzde"] = null;
            // Tarih mantığı form kurallarında; formu aşan özel giriş de aynı hataya düşsün.
            if (!p.Bos("baslangic_tarihi") && !p.Bos("planlanan_bitis")
                && CashFlow.CompareOrdinalText(p.Metin("planlanan_bitis"), p.Metin("baslangic_tarihi")) < 0)
                throw new Hata("Planlanan bitiş tarihi başlangıçtan önce olamaz.");
            return p;
        });
        // Projects filter on their own "id" while child tables pass "proje_id", so the same
        // project restriction from ProjeKosulu covers both.
        d.ListeKosul("proje", app => CashFlow.ProjeKosulu(app, "id"));
        d.DetayEk("proje", (k, app) => YkArayuz.ProjeDetay(k, app));
        d.SatirRengi("proje", (k, app) => k.Metin("durum") == "tamamlandi" ? "gri" : null);

        // All five budget-line fields call BkDegerler on the same record and each reads one
        // property of its result.
        d.Sanal("butce_kalem", "gerceklesen_tutar", (k, app) => CashFlow.BkDegerler(app, k).Gerceklesen);
        d.Sanal("butce_kalem", "gerceklesen_miktar", (k, app) => CashFlow.BkDegerler(app, k).GerceklesenMiktar);
        d.Sanal("butce_kalem", "ilerleme", (k, app) => CashFlow.BkDegerler(app, k).Ilerleme);
        d.Sanal("butce_kalem", "tahmini_bitis", (k, app) => CashFlow.BkDegerler(app, k).Tahmini);
        d.Sanal("butce_kalem", "sapma", (k, app) => CashFlow.BkDegerler(app, k).Sapma);
        // Reads the sapma virtual field registered above: above 10 is red, above 0.5 yellow,
        // otherwise uncoloured; e.g. 3 gives yellow, 12 red, exactly 0.5 none.
        d.SatirRengi("butce_kalem", (k, app) =>
            k.Ondalik("sapma") > 10 ? "kirmizi"
            : k.Ondalik("sapma") > 0.5m ? "sari" : null);
        // Even with no callbacks, Kancalar still bumps the version on every save and delete of
        // this table.
        Kancalar(d, "butce_kalem");

        // Balances are cached through Bellek under table-prefixed keys ("cari.", "prs.",
        // "hesap."), so records of different tables that share an id never share a cache entry.
        d.Sanal("cari", "bakiye", (k, app) =>
            CashFlow.Bellek(app, "cari." + k.Id, () => CashFlow.CariBakiye(app, k.Id)));
        d.DetayEk("cari", (k, app) => YkArayuz.CariDetay(k, app));
        Kancalar(d, "cari");
        d.SatirRengi("cari", (k, app) => k.Bool("aktif") ? null : "gri");

        d.Sanal("personel", "belge_uyari", (k, app) => CashFlow.UstaUyari(k));
        // The wage balance is only computed for users in the "muhasebe" role; everyone else gets
        // null.
        d.Sanal("personel", "ucret_bakiye", (k, app) =>
            !CashFlow.Rolde(app, "muhasebe") ? null
            : CashFlow.Bellek(app, "prs." + k.Id, () => CashFlow.PersonelBakiye(app, k.Id)));
        Kancalar(d, "personel", (p, eski, app, kalemler) =>
        {
            // Monthly staff get a derived daily wage of the monthly amount over 30, rounded to two
            // places; e.g. 25,000 gives 833.33. Other wage types keep the entered daily wage.
            if (p.Metin("ucret_turu") == "aylik")
                p["gunluk_ucret"] = CashFlow.Yuvarla(p.Ondalik("aylik_ucret") / 30, 2);
            return p;
        });
        // Inactive wins over the document warning: an inactive worker with a warning is grey, an
        // active one with a non-empty belge_uyari is yellow.
        d.SatirRengi("personel", (k, app) =>
            !k.Bool("aktif") ? "gri"
            : k.Metin("belge_uyari").Length > 0 ? "sari" : null);

        Kancalar(d, "gunluk_rapor", (k, e, app, kl) => CashFlow.GunlukOnce(k, e, app));
        d.ListeKosul("gunluk_rapor", app => CashFlow.ProjeKosulu(app, "proje_id"));
        d.SatirRengi("gunluk_rapor", (k, app) => k.Metin("olay_turu") switch
        {
            "is_kazasi" => "kirmizi",
            "ramak_kala" => "sari",
            _ => null,
        });
        Kancalar(d, "gunluk_rapor_kalem");

        // An approved timesheet cannot be deleted; Kancalar's SilOnce has already bumped the
        // version before this check throws.
        Kancalar(d, "puantaj", (k, e, app, kl) => CashFlow.PuantajOnce(k, e, app, kl),
            sonra: (k, e, app, kl) => CashFlow.PuantajSonra(k, e, app),
            silOnce: (k, app) =>
            {
                if (k.Metin("onay_durumu") == "onaylandi")
                    throw new Hata("Onaylanmış puantaj silinemez; yönetici önce onayı kaldırmalıdır.");
            });
        d.ListeKosul("puantaj", app => CashFlow.ProjeKosulu(app, "proje_id"));
        Kancalar(d, "puantaj_kalem");

        d.Sanal("malzeme", "son_alis_fiyati", (k, app) =>
        {
            // Latest purchase price: the newest non-cancelled order line with a positive unit
            // price, ordered by request date and then by line id to break ties; the ? placeholder
            // is bound to the material id.
            var v = app.Db.Deger(
                "SELECT sk.`birim_fiyat` FROM `malzeme_siparis_kalem` sk JOIN `malzeme_siparis` s ON s.`id` = sk.`siparis_id` WHERE sk.`malzeme_id` = ? AND sk.`birim_fiyat` > 0 AND s.`durum` <> 'iptal' ORDER BY s.`talep_tarihi` DESC, sk.`id` DESC LIMIT 1",
                k.Id);
            // No qualifying order line yields null rather than zero.
            return v is null or DBNull ? null : (decimal?)Cevir.Ondalik(v);
        });

        Kancalar(d, "malzeme");
        // After an order is saved, its deliveries are refreshed through SiparisTeslimYenile with
        // the order id.
        Kancalar(d, "malzeme_siparis", (k, e, app, kl) => CashFlow.SiparisOnce(k, e, app, kl),
            sonra: (k, e, app, kl) => CashFlow.SiparisTeslimYenile(app, k.Id));
        d.ListeKosul("malzeme_siparis", app => CashFlow.ProjeKosulu(app, "proje_id"));
        d.SatirRengi("malzeme_siparis", (k, app) => k.Metin("durum") switch
        {
            "iptal" => "gri",
            "tamamlandi" => "yesil",
            "onay_bekliyor" => "sari",
            _ => null,
        });
        Kancalar(d, "malzeme_siparis_kalem");
        Kancalar(d, "malzeme_teslim", (k, e, app, kl) => CashFlow.TeslimOnce(k, e, app, kl),
            sonra: (k, e, app, kl) => CashFlow.TeslimSonra(k, e, app),
            silOnce: (k, app) => CashFlow.TeslimSilOnce(k, app));
        d.ListeKosul("malzeme_teslim", app => CashFlow.ProjeKosulu(app, "proje_id"));
        // A warning note takes precedence over a matched invoice, so a matched delivery with a
        // note stays yellow.
        d.SatirRengi("malzeme_teslim", (k, app) =>
            !k.Bos("uyari_notu") ? "sari"
            : k.Bool("fatura_eslesti") ? "yesil" : null);
        Kancalar(d, "malzeme_teslim_kalem");

        // Teminat ve stopaj oranları ayarlardan gelir; sözleşmede boş bırakılan alan.
        d.Varsayilan("tasaron_sozlesme", "teminat_kesinti_yuzde", a => a.SektorAyar("teminat_orani", 5m));
        // Fallbacks of 5, 5, 20 and "4_10" are passed with each setting key; kdv_orani reads the
        // same setting that the gider default uses further down.
        d.Varsayilan("tasaron_sozlesme", "stopaj_yuzde", a => a.SektorAyar("stopaj_orani", 5m));
        d.Varsayilan("tasaron_sozlesme", "kdv_orani", a => a.SektorAyar("kdv_orani", 20m));
        d.Varsayilan("tasaron_sozlesme", "kdv_tevkifat", a => a.SektorAyarMetin("tevkifat_varsayilan", "4_10"));
        // When SozlesmeOzetBellek returns null, the three summary fields show 0 instead of blank.
        d.Sanal("tasaron_sozlesme", "hakedilen", (k, app) =>
            CashFlow.SozlesmeOzetBellek(app, k.Id)?.Hakedilen ?? 0m);
        d.Sanal("tasaron_sozlesme", "teminat_bakiyesi", (k, app) =>
            CashFlow.SozlesmeOzetBellek(app, k.Id)?.TeminatBakiyesi ?? 0m);
        d.Sanal("tasaron_sozlesme", "kalan_avans", (k, app) =>
            CashFlow.SozlesmeOzetBellek(app, k.Id)?.KalanAvans ?? 0m);
        Kancalar(d, "tasaron_sozlesme", (k, e, app, kl) => CashFlow.SozlesmeOnce(k, e, app, kl));
        d.DetayEk("tasaron_sozlesme", (k, app) => YkArayuz.SozlesmeDetay(k, app));
        // The action at index 0 is offered only while the contract is aktif, askida or
        // gecici_kabul.
        d.IslemKosulu("tasaron_sozlesme", 0, (k, app) =>
            k.Metin("durum") is "aktif" or "askida" or "gecici_kabul");
        d.SatirRengi("tasaron_sozlesme", (k, app) => k.Metin("durum") switch
        {
            "fesih" => "kirmizi",
            "kesin_kabul" => "gri",
            _ => null,
        });
        Kancalar(d, "tasaron_sozlesme_kalem");

        // Remaining amount exists only for statuses in OnayliHakedis; e.g. net 100,000 with 40,000
        // paid gives 60,000.00, while an unapproved payment shows null.
        d.Sanal("hakedis", "kalan", (k, app) =>
            !CashFlow.OnayliHakedis.Contains(k.Metin("durum")) ? null
            : CashFlow.Yuvarla(k.Ondalik("net_odenecek") - k.Ondalik("odenen"), 2));
        Kancalar(d, "hakedis", (k, e, app, kl) => CashFlow.HakedisOnce(k, e, app, kl),
            sonra: (k, e, app, kl) => CashFlow.HakedisSonra(k, e, app),
            silOnce: (k, app) => CashFlow.HakedisSilOnce(k, app));
        d.SatirRengi("hakedis", (k, app) => k.Metin("durum") switch
        {
            "onay_bekliyor" => "sari",
            "odendi" => "yesil",
            _ => null,
        });
        Kancalar(d, "hakedis_kalem");

        d.Varsayilan("gider", "kdv_orani", a => a.SektorAyar("kdv_orani", 20m));
        Kancalar(d, "gider", (k, e, app, kl) => CashFlow.GiderOnce(k, e, app),
            sonra: (k, e, app, kl) => CashFlow.GiderSonra(k, e, app),
            silOnce: (k, app) =>
            {
                // Expenses created from a progress payment or timesheet cannot be deleted
                // directly; the check is skipped while CashFlow.IsNested() is true.
                if (!CashFlow.IsNested() && (!k.Bos("kaynak_hakedis_id") || !k.Bos("kaynak_puantaj_id")))
                    throw new Hata("Hakediş ya da puantajdan oluşan gider silinemez; kaynağındaki onayı kaldırın.");
            },
            silSonra: (k, app) => CashFlow.TeslimEslesmeYenile(app, CashFlow.ParseId(k["kaynak_teslim_id"])));
        d.ListeKosul("gider", app => CashFlow.ProjeKosulu(app, "proje_id"));
        d.SatirRengi("gider", (k, app) => k.Bos("fiyat_farki_uyari") ? null : "sari");

        // Unit cost share follows the same MaliyetGorur gate as project cost fields.
        d.Sanal("bagimsiz_bolum", "maliyet_payi", (k, app) =>
            !CashFlow.MaliyetGorur(app) ? (decimal?)null : CashFlow.BolumMaliyetPayi(app, k));
        Kancalar(d, "bagimsiz_bolum", (k, e, app, kl) => CashFlow.BolumOnce(k, e, app));
        d.ListeKosul("bagimsiz_bolum", app => CashFlow.ProjeKosulu(app, "proje_id"));
        d.SatirRengi("bagimsiz_bolum", (k, app) => k.Metin("durum") switch
        {
            "satildi" => "mavi",
            "teslim_edildi" => "yesil",
            "arsa_sahibine_ayrildi" => "gri",
            "opsiyonlu" => "sari",
            _ => null,
        });

        d.Sanal("daire_satis", "geciken_tutar", (k, app) => CashFlow.SatisGeciken(app, k.Id));
        // Deleting a sale refreshes the status of the unit it referenced, read from the deleted
        // record.
        Kancalar(d, "daire_satis", (k, e, app, kl) => CashFlow.SatisOnce(k, e, app, kl),
            sonra: (k, e, app, kl) => CashFlow.SatisSonra(k, e, app),
            silSonra: (k, app) => CashFlow.BolumDurumYenile(app, k.Tam("bagimsiz_bolum_id")));
        d.DetayEk("daire_satis", (k, app) => YkArayuz.SatisDetay(k, app));
        // Switch order matters: a cancelled sale is grey even when overdue, and any other sale
        // with an overdue amount is red before the tamamlandi case is reached.
        d.SatirRengi("daire_satis", (k, app) => k.Metin("durum") switch
        {
            "iptal" => "gri",
            _ when k.Ondalik("geciken_tutar") > 0 => "kirmizi",
            "tamamlandi" => "yesil",
            _ => null,
        });
        Kancalar(d, "satis_taksit");

        // KasaBagliYenile receives the previous record after a save and null after a delete, so it
        // sees both the old and new links on update.
        Kancalar(d, "kasa_hareket", (k, e, app, kl) => CashFlow.KasaOnce(k, e, app),
            sonra: (k, e, app, kl) => CashFlow.KasaBagliYenile(app, k, e),
            silSonra: (k, app) => CashFlow.KasaBagliYenile(app, k, null));
        // Collections are green; payments turn red only for a bounced cheque.
        d.SatirRengi("kasa_hareket", (k, app) => k.Metin("yon") == "tahsilat"
            ? "yesil"
            : (k.Metin("cek_durumu") == "karsiliksiz" ? "kirmizi" : null));
        d.Sanal("hesap", "bakiye", (k, app) =>
            CashFlow.Bellek(app, "hesap." + k.Id, () => CashFlow.HesapBakiye(app, k.Id)));
        Kancalar(d, "hesap");

        // Document status is computed on read by BelgeDurum, and the row colour below reads that
        // computed value.
        d.Sanal("resmi_belge", "durum", (k, app) => CashFlow.BelgeDurum(k));
        d.SatirRengi("resmi_belge", (k, app) => k.Metin("durum") switch
        {
            "suresi_doldu" => "kirmizi",
            "yaklasiyor" => "sari",
            _ => null,
        });
        Kancalar(d, "resmi_belge");

        // Custom dashboard panels occupy slots 6, 7 and 8.
        d.PanoOzel(6, app => YkArayuz.PanoProjeler(app));
        d.PanoOzel(7, app => YkArayuz.PanoFinans(app));
        d.PanoOzel(8, app => YkArayuz.PanoSapma(app));

        d.Rapor("nakit-akis", YkRaporlar.Nakit);
        d.Rapor("taseron-ozet", YkRaporlar.Taseron);
        d.Rapor("taksit-yaslandirma", YkRaporlar.Yaslandirma);
        d.Rapor("eslesme", YkRaporlar.Eslesme);
        d.Rapor("puantaj-iscilik", YkRaporlar.Puantaj);
        d.Rapor("cari-ekstre", YkRaporlar.Ekstre);

        d.Sayfa("santiye", SantiyeSayfasi.Ciz);
        d.Sayfa("hakedis-hesapla", HakedisHesaplaSayfasi.Ciz);
        d.Sayfa("maliyet-analizi", MaliyetAnaliziSayfasi.Ciz);
        d.Sayfa("daire-tablosu", DaireTablosuSayfasi.Ciz);
        d.Sayfa("mevzuat", MevzuatSayfasi.Ciz);

        // Receipt templates are offered only for the matching cash direction; both receipt types
        // render through the same YkBelgeler.Makbuz writer.
        d.BelgeKosulu("tahsilat-makbuzu", (k, app) => k.Metin("yon") == "tahsilat");
        d.BelgeKosulu("tediye-makbuzu", (k, app) => k.Metin("yon") == "odeme");
        d.BelgeKosulu("siparis-formu", (k, app) => k.Metin("durum") != "iptal");

        d.BelgeYaz("hakedis-raporu", YkBelgeler.HakedisRaporu);
        d.BelgeYaz("tasaron-sozlesmesi", YkBelgeler.TasaronSozlesmesi);
        d.BelgeYaz("odeme-plani", YkBelgeler.OdemePlani);
        d.BelgeYaz("tahsilat-makbuzu", YkBelgeler.Makbuz);
        d.BelgeYaz("tediye-makbuzu", YkBelgeler.Makbuz);
        d.BelgeYaz("siparis-formu", YkBelgeler.SiparisFormu);
        d.BelgeYaz("gunluk-rapor", YkBelgeler.GunlukRapor);

        d.Demo(YkDemo.Load);
        YkTestler.Kaydet(d);
    }

    /// <summary>
    /// Wraps a table's hooks: the version is bumped before once on save, both before and after
    /// sonra, before silOnce and after silSonra. With no once callback, the record is returned
    /// unchanged; because the bump comes first, a check that throws has still incremented the
    /// version.
    /// </summary>
    private static void Kancalar(Davranis d, string v,
        Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit>? once = null,
        Action<Kayit, Kayit?, Uygulama, List<Kayit>?>? sonra = null,
        Action<Kayit, Uygulama>? silOnce = null, Action<Kayit, Uygulama>? silSonra = null)
    {
        d.KaydetOnce(v, (k, eski, app, kalemler) =>
        {
            CashFlow.SurumArtir(app);
            return once is null ? k : once(k, eski, app, kalemler);
        });
        d.KaydetSonra(v, (k, eski, app, kalemler) =>
        {
            CashFlow.SurumArtir(app);
            sonra?.Invoke(k, eski, app, kalemler);
            // The second increment marks a new version after sonra's follow-up changes are done.
            CashFlow.SurumArtir(app);
        });
        d.SilOnce(v, (k, app) =>
        {
            CashFlow.SurumArtir(app);
            silOnce?.Invoke(k, app);
        });
        d.SilSonra(v, (k, app) =>
        {
            silSonra?.Invoke(k, app);
            CashFlow.SurumArtir(app);
        });
    }

    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Each lookup takes the first project of one model by code; FirstOrDefault gives null when
        // there is none, and every block below checks for that before yielding.
        var kat = app.Listele("proje", new Kosul { ["model"] = "kat_karsiligi" }, "kod ASC", 1).FirstOrDefault();
        var satis = app.Listele("proje", new Kosul { ["model"] = "yap_sat" }, "kod ASC", 1).FirstOrDefault();
        var taahhut = app.Listele("proje", new Kosul { ["model"] = "taahhut" }, "kod ASC", 1).FirstOrDefault();
        if (kat != null)
        {
            yield return new EkranSenaryosu("sayfa-santiye-proje", "s:santiye", new { proje = kat.Id });
            foreach (var sekme in new[] { "kalemler", "daireler", "karsilastirma", "sablon" })
                yield return new EkranSenaryosu("sayfa-maliyet-analizi-" + sekme, "s:maliyet-analizi",
                    new { proje = kat.Id, sekme });
            // Replace turns "santiye_m" into the scenario name suffix "santiye-m"; the tab value
            // itself stays unchanged.
            foreach (var sekme in new[] { "santiye_m", "defter", "belgeler" })
                yield return new EkranSenaryosu("sayfa-mevzuat-" + sekme.Replace('_', '-'), "s:mevzuat",
                    new { proje = kat.Id, sekme });
        }
        if (taahhut != null)
            yield return new EkranSenaryosu("sayfa-maliyet-analizi-taahhut-sablon", "s:maliyet-analizi",
                new { proje = taahhut.Id, sekme = "sablon" });
        if (satis != null) yield return new EkranSenaryosu("sayfa-daire-tablosu-yap-sat", "s:daire-tablosu", new { proje = satis.Id });

        var bekleyen = app.Listele("hakedis", new Kosul { ["durum"] = "onay_bekliyor" }, "id DESC", 1).FirstOrDefault();
        if (bekleyen != null) yield return new EkranSenaryosu("sayfa-hakedis-hesapla-onay-bekleyen", "s:hakedis-hesapla",
            new { hakedis = bekleyen.Id });
        // The durum condition is given the whole OnayliHakedis collection, matching any approved
        // status.
        var onayli = app.Listele("hakedis", new Kosul { ["durum"] = CashFlow.OnayliHakedis }, "id DESC", 1).FirstOrDefault();
        if (onayli != null) yield return new EkranSenaryosu("sayfa-hakedis-hesapla-onayli", "s:hakedis-hesapla",
            new { hakedis = onayli.Id });

        var sozlesme = app.Listele("tasaron_sozlesme", new Kosul { ["durum"] = "aktif" }, "sozlesme_no ASC", 1).FirstOrDefault();
        if (sozlesme != null) yield return new EkranSenaryosu("sayfa-hakedis-hesapla-yeni-donem", "s:hakedis-hesapla",
            new { sozlesme = sozlesme.Id });

        // Picks the subcontractor with the most progress payments; 0 skips the ledger scenario.
        var tasaron = app.Db.DegerTam("SELECT `tasaron_id` FROM `hakedis` GROUP BY `tasaron_id` ORDER BY COUNT(*) DESC LIMIT 1");
        if (tasaron != 0)
        {
            // Report state is stored just before its scenario is yielded, because the iterator
            // runs lazily and each setting must be in place when the consumer takes that item.
            YkRaporDurumu.Ayarla(app, "cari-ekstre", new Dictionary<string, string> { ["cari"] = tasaron.ToString(CultureInfo.InvariantCulture) });
            yield return new EkranSenaryosu("rapor-cari-ekstre-taseron", "r:cari-ekstre");
        }
        YkRaporDurumu.Ayarla(app, "taseron-ozet", new Dictionary<string, string> { ["sekme"] = "teminat" });
        yield return new EkranSenaryosu("rapor-taseron-ozet-teminat", "r:taseron-ozet");
        // Runs only when the consumer asks for another item after the last scenario, resetting the
        // subcontractor summary to empty state.
        YkRaporDurumu.Ayarla(app, "taseron-ozet", new Dictionary<string, string>());
    }
}
