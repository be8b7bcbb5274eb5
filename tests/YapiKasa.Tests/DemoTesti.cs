using CY.Veri;

namespace YapiKasa.Tests;

/// <summary>The start (Baslat.Ac with the sector) and the demo company that the registered loader builds.</summary>
public class DemoTesti(DemoSirketi demo) : IClassFixture<DemoSirketi>
{
    private readonly Uygulama app = demo.App;

    private long Say(string sql, params object?[] p) => app.Db.DegerTam(sql, p);

    [Fact]
    public void Baslangic_tablolari_ve_kayitlari_kurar()
    {
        using Uygulama bos = Ortam.Yeni();
        Assert.Equal(24, bos.Varliklar.Count);
        foreach (var v in bos.Varliklar)
            Assert.Equal(1, bos.Db.DegerTam("SELECT COUNT(*) FROM `sqlite_master` WHERE `type` = ? AND `name` = ?", "table", v.Ad));
        Assert.Equal(new[] { "santiye", "hakedis-hesapla", "maliyet-analizi", "daire-tablosu", "mevzuat" }, bos.Davranis.Sayfalar.Keys);
        Assert.Equal(new[] { "nakit-akis", "taseron-ozet", "taksit-yaslandirma", "eslesme", "puantaj-iscilik", "cari-ekstre" }, bos.Davranis.Raporlar.Keys);
        Assert.Equal(new[] { 6, 7, 8 }, bos.Davranis.Panolar.Keys);
        Assert.Equal(7, bos.Davranis.BelgeYazicilari.Count);
        Assert.Equal(6, bos.Davranis.Testler.Count);
        Assert.NotNull(bos.Davranis.DemoYukleyici);
        Assert.Equal(0, bos.Db.DegerTam("SELECT COUNT(*) FROM `proje`"));
    }

    [Fact]
    public void Demo_uc_projeyi_ve_gecmisini_yukler()
    {
        Assert.Equal(new[] { "kat_karsiligi", "yap_sat", "taahhut" }, app.Listele("proje").Select(p => p.Metin("model")));
        long p2 = Say("SELECT `id` FROM `proje` WHERE `model` = ?", "yap_sat");
        // Budgets come from the template; the land row is added only for the project with a land price.
        Assert.All(app.Listele("proje"), p => Assert.True(Say("SELECT COUNT(*) FROM `butce_kalem` WHERE `proje_id` = ? AND `kod` = ?", p.Id, "04.01") == 1));
        Assert.Equal(14500000m, app.Db.DegerOndalik("SELECT `butce_tutar` FROM `butce_kalem` WHERE `proje_id` = ? AND `kod` = ?", p2, "01.01"));
        Assert.Equal(1, Say("SELECT COUNT(*) FROM `butce_kalem` WHERE `kod` = ?", "01.01"));

        // 980.000 × 1,20 = 1.176.000, paid in full.
        Kayit cizim = app.Db.Satir("SELECT * FROM `gider` WHERE `aciklama` LIKE ?", "Proje çizim%")!;
        Assert.Equal((1176000m, "odendi"), (cizim.Ondalik("toplam"), cizim.Metin("odeme_durumu")));

        // Eleven progress payments: one waits for approval, one stays a draft; paid shares 1, 0,5 and 0.
        Assert.Equal(11, Say("SELECT COUNT(*) FROM `hakedis`"));
        Assert.Equal(1, Say("SELECT COUNT(*) FROM `hakedis` WHERE `durum` = ?", "onay_bekliyor"));
        Assert.Equal(1, Say("SELECT COUNT(*) FROM `hakedis` WHERE `durum` = ?", "taslak"));
        Assert.Equal(2, Say("SELECT COUNT(*) FROM `hakedis` WHERE `durum` = ?", "onaylandi"));
        Assert.Equal(2, Say("SELECT COUNT(*) FROM `hakedis` WHERE `durum` = ?", "kismi_odendi"));
        Assert.Equal(5, Say("SELECT COUNT(*) FROM `hakedis` WHERE `durum` = ?", "odendi"));
        Assert.Equal(1, Say("SELECT COUNT(*) FROM `tasaron_sozlesme` WHERE `durum` = ?", "gecici_kabul"));

        // Sales: eleven active or completed, each with its plan; the unit of a sale is sold.
        Assert.Equal(11, Say("SELECT COUNT(*) FROM `daire_satis` WHERE `durum` <> ?", "iptal"));
        Assert.Equal(0, Say("SELECT COUNT(*) FROM `daire_satis` s JOIN `bagimsiz_bolum` b ON b.`id` = s.`bagimsiz_bolum_id` WHERE b.`durum` <> ?", "satildi"));
        Assert.Equal(0, Say("SELECT COUNT(*) FROM `daire_satis` s WHERE ABS(s.`plan_toplami` - (SELECT SUM(`tutar`) FROM `satis_taksit` t WHERE t.`daire_satis_id` = s.`id`)) > ?", 0.005));

        // Materials: 1.200 of 2.500 blocks delivered; 13,5 of 14 t of rebar is a shortage, and its
        // fixed 772.800 invoice is more than 1% off the 762.750 delivered.
        Kayit tugla = app.Db.Satir("SELECT s.* FROM `malzeme_siparis` s JOIN `malzeme_siparis_kalem` k ON k.`siparis_id` = s.`id` WHERE k.`miktar` = ?", 2500)!;
        Assert.Equal("kismi_teslim", tugla.Metin("durum"));
        Assert.Equal(1300m, app.Kalemler("malzeme_siparis", tugla.Id)[0].Ondalik("kalan"));
        Kayit demir = app.Db.Satir("SELECT * FROM `malzeme_teslim` WHERE `irsaliye_no` = ?", "MDC-2026-4410")!;
        Assert.Equal("Nervürlü inşaat demiri Ø16: 0,5 eksik", demir.Metin("uyari_notu"));
        // The planned partial deliveries (62 of 180 m³ of concrete, 1.200 of 2.500 blocks) are not short.
        foreach (string irsaliye in new[] { "BHB-77120", "AKY-8821" })
            Assert.True(app.Db.Satir("SELECT * FROM `malzeme_teslim` WHERE `irsaliye_no` = ?", irsaliye)!.Bos("uyari_notu"));
        Assert.Equal(1, demir.Tam("fatura_eslesti"));
        Assert.Equal(762750m, CashFlow.TeslimTutari(app, demir.Id));
        Assert.False(app.Db.Satir("SELECT * FROM `gider` WHERE `kaynak_teslim_id` = ?", demir.Id)!.Bos("fiyat_farki_uyari"));

        // Site reports for the last 22 days without Sundays; the second site has none today.
        int gun = Enumerable.Range(0, 22).Count(i => Saat.Bugun.AddDays(-i).DayOfWeek != DayOfWeek.Sunday);
        int bugunPazar = Saat.Bugun.DayOfWeek == DayOfWeek.Sunday ? 0 : 1;
        Assert.Equal(2 * gun - bugunPazar, Say("SELECT COUNT(*) FROM `gunluk_rapor`"));
        Assert.Equal(2 * gun - bugunPazar, Say("SELECT COUNT(*) FROM `puantaj`"));
        Assert.Equal(Say("SELECT COUNT(*) FROM `puantaj` WHERE `onay_durumu` = ?", "onaylandi"), Say("SELECT COUNT(*) FROM `gider` WHERE `belge_turu` = ?", "puantaj"));

        // Official papers: eleven, the expired insurance among them.
        Assert.Equal(11, app.Listele("resmi_belge").Count);
        Assert.Single(app.Listele("resmi_belge"), b => b.Metin("durum") == "suresi_doldu");
    }
}
