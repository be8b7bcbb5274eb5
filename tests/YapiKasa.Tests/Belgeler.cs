/*
 * Checks that each registered printable document, rendered from demo records through
 * BelgeServisi.Olustur, shows the labels and figures a reader expects. The DemoSirketi fixture
 * builds one demo company for the whole test class and disposes it when the class is done. Each
 * test picks a fitting record with SQL, renders it, flattens the HTML to plain text with Yaz, and
 * looks for expected fragments with Icerir. The expected fragments go through the same Tr and app
 * formatting helpers the documents use, so they match the printed text exactly. Several tests also
 * recompute totals from line items to confirm that the stored figures agree.
 */
using System.Net;
using System.Text.RegularExpressions;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YapiKasa.Tests;

/// <summary>One demo company shared by the document tests; each test reads demo records or adds its own.</summary>
public sealed class DemoSirketi : IDisposable
{
    /// <summary>
    /// Built once per test class through IClassFixture, so every test in Belgeler works on the same
    /// company, including any records an earlier test added.
    /// </summary>
    public Uygulama App { get; } = Ortam.Demolu();
    /// <summary>
    /// xUnit calls this after the last test of the class, and it releases the application together
    /// with its database.
    /// </summary>
    public void Dispose() => App.Dispose();
}

/// <summary>The registered documents, written from demo records through the path the host prints with.</summary>
public class Belgeler(DemoSirketi demo) : IClassFixture<DemoSirketi>
{
    /// <summary>
    /// The fixture's application is kept in a field so that the helpers below and every test share
    /// the same instance.
    /// </summary>
    private readonly Uygulama app = demo.App;

    /// <summary>The document as a reader sees it: tags dropped, entities decoded, spaces folded.</summary>
    private string Yaz(string varlik, long id, string belge) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(BelgeServisi.Olustur(app, varlik, id, belge).Html(), "<[^>]+>", " ")), @"\s+", " ");

    /// <summary>
    /// Each fragment must occur somewhere in the text as a substring, so the test fails on the
    /// first missing one; the order and position of fragments are not checked.
    /// </summary>
    private static void Icerir(string metin, params string[] parcalar)
    {
        foreach (string p in parcalar) Assert.Contains(p, metin);
    }

    /// <summary>
    /// Reads the first column of the first row as a whole number through Db.DegerTam, and the tests
    /// use it to find the id of a record that meets a condition.
    /// </summary>
    private long Ilk(string sql, params object?[] p) => app.Db.DegerTam(sql, p);

    /// <summary>
    /// Uses an approved, partly paid or paid period with a material deduction, so the deduction
    /// line and the cumulative sections are present in the report.
    /// </summary>
    [Fact]
    public void HakedisRaporu_kesintileri_ve_neti_yazar()
    {
        Kayit h = app.Bul("hakedis", Ilk("SELECT `id` FROM `hakedis` WHERE `durum` IN (?, ?, ?) AND `malzeme_kesinti` > ?", "onaylandi", "kismi_odendi", "odendi", 0))!;
        string m = Yaz("hakedis", h.Id, "hakedis-raporu");
        // Party names come through GorunumAdi, the status label through Goster, amounts through
        // ParaBicim and the net in words through Yaziyla, so the fragments are spelled as the
        // document prints them.
        Icerir(m, "Hakediş raporu", h.Metin("hakedis_no"), app.GorunumAdi("cari", h.Tam("tasaron_id")),
            app.GorunumAdi("tasaron_sozlesme", h.Tam("sozlesme_id")), app.Goster("hakedis", "durum", h["durum"]),
            Tr.ParaBicim(h["brut_tutar"]), Tr.ParaBicim(h["kdv_tutari"]), Tr.ParaBicim(h["kdv_tevkifat"]),
            Tr.ParaBicim(h["teminat_kesinti"]), Tr.ParaBicim(h["stopaj"]), "Malzeme kesintisi " + "− " + Tr.ParaBicim(h["malzeme_kesinti"]),
            "Kümülatif toplam", "Önceki hakedişler toplamı", "NET ÖDENECEK " + Tr.ParaBicim(h["net_odenecek"]), "Yalnız " + Tr.Yaziyla(h["net_odenecek"]), "Düzenleyen (şantiye şefi)");
        // Every line item must show its period amount and its progress percentage, formatted with
        // one decimal and prefixed by "%".
        foreach (Kayit k in app.Kalemler("hakedis", h.Id))
            Icerir(m, Tr.ParaBicim(k["bu_donem_tutar"]), "%" + Tr.SayiKisa(k["ilerleme_yuzde"], 1));
        // The deductions add up to the net that the document prints.
        Assert.Equal(h.Ondalik("net_odenecek"), h.Ondalik("brut_tutar") + h.Ondalik("kdv_tutari") - h.Ondalik("kdv_tevkifat")
            - h.Ondalik("teminat_kesinti") - h.Ondalik("avans_mahsup") - h.Ondalik("stopaj") - h.Ondalik("malzeme_kesinti")
            - h.Ondalik("ceza_kesinti") - h.Ondalik("diger_kesinti"));
    }

    [Fact]
    public void TasaronSozlesmesi_oranlari_ve_birim_fiyat_cetvelini_yazar()
    {
        // Takes the lowest-id contract with a positive daily delay penalty, so that the penalty
        // clause is printed; the fixed rate fragments below hold only for this demo contract's
        // rates.
        Kayit s = app.Bul("tasaron_sozlesme", Ilk("SELECT `id` FROM `tasaron_sozlesme` WHERE `gunluk_gecikme_cezasi` > ? ORDER BY `id` LIMIT 1", 0))!;
        string m = Yaz("tasaron_sozlesme", s.Id, "tasaron-sozlesmesi");
        Icerir(m, "Taşeron sözleşmesi", s.Metin("sozlesme_no"), "%5 teminat, %5 stopaj", "KDV %20 olup 4/10 oranında tevkifat",
            Tr.ParaBicim(s["gunluk_gecikme_cezasi"]) + " gecikme cezası", "İşe başlama tarihi " + Tr.TarihBicim(s["baslangic_tarihi"]),
            "Sözleşme bedeli (KDV hariç) " + Tr.ParaBicim(s["sozlesme_bedeli"]), "Madde 10 — Uyuşmazlık");
        // The contract price must equal the exact sum of quantity × unit price over its items,
        // with no rounding; for example, one item of 1000 × 100 gives 100.000.
        decimal toplam = 0m;
        foreach (Kayit k in app.Kalemler("tasaron_sozlesme", s.Id))
        {
            Icerir(m, k.Metin("is_kalemi"), Tr.ParaBicim(k["tutar"]));
            toplam += k.Ondalik("miktar") * k.Ondalik("birim_fiyat");
        }
        Assert.Equal(toplam, s.Ondalik("sozlesme_bedeli"));
    }

    [Fact]
    public void OdemePlani_her_taksiti_ve_toplamlari_yazar()
    {
        // Needs a sale with both a positive collected amount and a positive remaining debt, so
        // that neither total prints as zero.
        Kayit s = app.Bul("daire_satis", Ilk("SELECT `id` FROM `daire_satis` WHERE `toplam_tahsil` > ? AND `kalan_borc` > ? ORDER BY `id` LIMIT 1", 0, 0))!;
        string m = Yaz("daire_satis", s.Id, "odeme-plani");
        Icerir(m, "Ödeme planı", app.GorunumAdi("cari", s.Tam("musteri_id")), "Kat " + app.Bul("bagimsiz_bolum", s.Tam("bagimsiz_bolum_id"))!.Metin("kat"),
            Tr.ParaBicim(s["satis_bedeli"]), "Plan toplamı " + Tr.ParaBicim(s["plan_toplami"]),
            "Tahsil edilen " + Tr.ParaBicim(s["toplam_tahsil"]), "Kalan borç " + Tr.ParaBicim(s["kalan_borc"]));
        // Maps the stored facade codes to their printed labels; any code outside these four would
        // make the lookup below throw.
        var cephe = new Dictionary<string, string> { ["kuzey"] = "Kuzey", ["guney"] = "Güney", ["dogu"] = "Doğu", ["bati"] = "Batı" };
        // The unit stores its facades as comma-separated codes, and the document must list their
        // labels in stored order, joined with ", ".
        Icerir(m, "Cephe: " + string.Join(", ", app.Bul("bagimsiz_bolum", s.Tam("bagimsiz_bolum_id"))!.Metin("cephe").Split(',').Select(c => cephe[c])));
        // Every installment must read as one run of due date, amount, paid and remaining, which
        // works only because Yaz folds the space between table cells into single spaces.
        foreach (Kayit t in app.Kalemler("daire_satis", s.Id))
            Icerir(m, Tr.TarihBicim(t["vade_tarihi"]) + " " + Tr.ParaBicim(t["tutar"]) + " " + Tr.ParaBicim(t["odenen"]) + " " + Tr.ParaBicim(t["kalan"]));
    }

    [Fact]
    public void Makbuzlar_tutari_yaziyla_ve_duzenleyeni_yazar()
    {
        // The receipts print the user who recorded the movement, so both movements are saved under
        // this new accounting user.
        long kullanici = app.KullaniciOlustur("Test Muhasebe", "m@test.local", "x", "muhasebe");
        // The identity is set before the saves and cleared afterwards, so that later tests in the
        // shared fixture do not run as this user.
        app.Kimlik.Kullan(kullanici);
        long hesap = Ilk("SELECT `id` FROM `hesap` ORDER BY `id` LIMIT 1");
        // 1250.5 prints in Turkish style as "1.250,50", and the cash payment method and the
        // diger_tahsilat type decide the labels expected below.
        long tahsilat = app.Kaydet("kasa_hareket", new Kayit { ["tur"] = "diger_tahsilat", ["hesap_id"] = hesap, ["odeme_sekli"] = "nakit", ["tutar"] = 1250.5m });
        long odeme = app.Kaydet("kasa_hareket", new Kayit { ["tur"] = "genel", ["hesap_id"] = hesap, ["odeme_sekli"] = "havale_eft", ["tutar"] = 300 });
        app.Kimlik.Kullan(null);
        Icerir(Yaz("kasa_hareket", tahsilat, "tahsilat-makbuzu"), "Tahsilat makbuzu", "1.250,50", "Bin iki yüz elli Türk lirası elli kuruş",
            "tarafınızdan tahsil edilmiştir", "Diğer tahsilat", "Tahsil eden Test Muhasebe");
        Icerir(Yaz("kasa_hareket", odeme, "tediye-makbuzu"), "Tediye makbuzu", "300,00", "Üç yüz Türk lirası", "tarafınıza ödenmiştir", "Ödeyen Test Muhasebe");
    }

    [Fact]
    public void SiparisFormu_satirlari_kdv_ve_toplamlari_yazar()
    {
        // Takes the lowest-id order that is not cancelled and has a positive grand total.
        Kayit s = app.Bul("malzeme_siparis", Ilk("SELECT `id` FROM `malzeme_siparis` WHERE `durum` <> ? AND `genel_toplam` > ? ORDER BY `id` LIMIT 1", "iptal", 0))!;
        string m = Yaz("malzeme_siparis", s.Id, "siparis-formu");
        Icerir(m, "Sipariş formu", s.Metin("siparis_no"), app.GorunumAdi("cari", s.Tam("tedarikci_id")),
            "Ara toplam " + Tr.ParaBicim(s["ara_toplam"]), "KDV " + Tr.ParaBicim(s["kdv_toplam"]), "Genel toplam " + Tr.ParaBicim(s["genel_toplam"]));
        decimal ara = 0m;
        foreach (Kayit k in app.Kalemler("malzeme_siparis", s.Id))
        {
            // Each order line must print its unit price, a VAT rate of "%20" and its amount next
            // to each other.
            Icerir(m, app.GorunumAdi("malzeme", k.Tam("malzeme_id")), Tr.ParaBicim(k["birim_fiyat"]) + " %20 " + Tr.ParaBicim(k["tutar"]));
            // The subtotal is the exact sum of quantity × unit price, and the grand total equals
            // subtotal × 1,2 only because each line of this order is at 20% VAT.
            ara += k.Ondalik("miktar") * k.Ondalik("birim_fiyat");
        }
        Assert.Equal(ara, s.Ondalik("ara_toplam"));
        Assert.Equal(ara * 1.2m, s.Ondalik("genel_toplam"));
    }

    [Fact]
    public void GunlukRapor_havayi_ekipleri_olayi_ve_fotografi_yazar()
    {
        // Picks a report whose incident type is a near miss, so that the incident section and its
        // description are printed.
        Kayit r = app.Bul("gunluk_rapor", Ilk("SELECT `id` FROM `gunluk_rapor` WHERE `olay_turu` = ? LIMIT 1", "ramak_kala"))!;
        // A GUID in the temporary file name keeps concurrent runs from colliding.
        string foto = Path.Combine(Path.GetTempPath(), "yapikasa-foto-" + Guid.NewGuid().ToString("N") + ".png");
        // Writes fixed Base64-decoded bytes as the attachment content.
        File.WriteAllBytes(foto, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg=="));
        // Attaching the file through Ekler gives the report's photo section something to show.
        app.Ekler.Ekle("gunluk_rapor", r.Id, foto);
        // The raw HTML is kept because Yaz strips every tag, the image included, and the final
        // assertion needs it.
        string html = BelgeServisi.Olustur(app, "gunluk_rapor", r.Id, "gunluk-rapor").Html();
        string m = Yaz("gunluk_rapor", r.Id, "gunluk-rapor");
        Icerir(m, "Günlük şantiye raporu", app.Goster("gunluk_rapor", "hava", r["hava"]), "Sahadaki kişi " + r.Metin("calisan_toplam"),
            "Olay " + app.Goster("gunluk_rapor", "olay_turu", r["olay_turu"]), r.Metin("olay_aciklama"), "Fotoğraflar");
        var satirlar = app.Kalemler("gunluk_rapor", r.Id);
        // The report's head count must equal the sum of kisi_sayisi over its crew lines.
        Assert.Equal(satirlar.Sum(k => k.Tam("kisi_sayisi")), r.Tam("calisan_toplam"));
        foreach (Kayit k in satirlar) Icerir(m, k.Metin("is_tanimi"));
        // The photo must be embedded inline as a PNG data URI instead of being linked to the file
        // on disk.
        Assert.Contains("data:image/png;base64,", html);
    }

    [Fact]
    public void BelgeKosulu_makbuzu_yone_sipariş_formunu_iptale_gore_sunar()
    {
        // Finds the first record whose field has the given value and returns the document names
        // that Kurallar.Belgeler offers for it; table and column names are put into the SQL text,
        // and the value is passed as a parameter.
        List<string> Sunulan(string varlik, string alan, string deger) =>
            Kurallar.Belgeler(app, varlik, app.Bul(varlik, Ilk($"SELECT `id` FROM `{varlik}` WHERE `{alan}` = ? LIMIT 1", deger))!);
        // A collection gets only the collection receipt, a payment gets only the payment receipt,
        // and a transfer gets neither; a cancelled order gets no order form, while a requested one
        // does.
        Assert.Equal(["tahsilat-makbuzu"], Sunulan("kasa_hareket", "yon", "tahsilat"));
        Assert.Equal(["tediye-makbuzu"], Sunulan("kasa_hareket", "yon", "odeme"));
        Assert.Empty(Sunulan("kasa_hareket", "yon", "virman"));
        Assert.Empty(Sunulan("malzeme_siparis", "durum", "iptal"));
        Assert.Equal(["siparis-formu"], Sunulan("malzeme_siparis", "durum", "talep"));
    }
}
