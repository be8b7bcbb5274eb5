/*
 * Checks what the host window derives from the registrations, using one demo company from the
 * class fixture for every test. Rows get their colour from a hakedis's durum, and a contract's
 * durum decides whether it offers a hakedis action. Every screen scenario must name a registered
 * page or report, and use only the parameters that page reads, with ids that point to existing
 * records. The contract test saves a change to the shared company, so later tests see that
 * contract as kesin_kabul.
 */
using CY.Arayuz;
using CY.Veri;

namespace YapiKasa.Tests;

/// <summary>What the host's window decides through the registrations: list rows and colours, a record's actions, screen scenarios.</summary>
public class Pencere(DemoSirketi demo) : IClassFixture<DemoSirketi>
{
    private readonly Uygulama app = demo.App;

    [Fact]
    public void Liste_satir_rengini_uygular()
    {
        var hakedisler = Kurallar.ListeSatirlari(app, "hakedis");
        // Single also fails unless exactly one hakedis is onay_bekliyor.
        Assert.Equal("sari", hakedisler.Single(r => r.Kayit.Metin("durum") == "onay_bekliyor").Renk);
        Assert.Null(hakedisler.Single(r => r.Kayit.Metin("durum") == "taslak").Renk);
        Assert.All(hakedisler.Where(r => r.Kayit.Metin("durum") == "odendi"), r => Assert.Equal("yesil", r.Renk));
    }

    [Fact]
    public void Sozlesme_hakedis_islemini_yalniz_surerken_sunar()
    {
        foreach (Kayit s in app.Listele("tasaron_sozlesme"))
        {
            var islemler = Kurallar.Islemler(app, "tasaron_sozlesme", s);
            // Only these three durum values offer the action; every other value must offer none.
            if (s.Metin("durum") is "aktif" or "askida" or "gecici_kabul")
            {
                var (ad, sayfa, parametreler) = Assert.Single(islemler);
                Assert.Equal(("Hakediş hazırla", "hakedis-hesapla"), (ad, sayfa));
                // The page gets the contract's entity name and id as string parameters.
                Assert.Equal(new Dictionary<string, string> { ["v"] = "tasaron_sozlesme", ["id"] = s.Id.ToString() }, parametreler);
            }
            else Assert.Empty(islemler);
        }
        // Setting the first contract to kesin_kabul covers a closed contract even if the demo has
        // none.
        long kesin = app.Kaydet("tasaron_sozlesme", new Kayit { ["durum"] = "kesin_kabul" }, app.Listele("tasaron_sozlesme")[0].Id);
        Assert.Empty(Kurallar.Islemler(app, "tasaron_sozlesme", app.Bul("tasaron_sozlesme", kesin)!));
    }

    [Fact]
    public void Ekran_senaryolari_kayitli_sayfa_ve_raporlari_okudugu_parametrelerle_acar()
    {
        // The parameters each page reads (SayfaBaglami.Al in its Ciz) and the entity an id parameter names.
        var okunan = new Dictionary<string, string[]>
        {
            ["santiye"] = ["proje", "tarih"], ["maliyet-analizi"] = ["proje", "sekme", "katsayi"],
            ["mevzuat"] = ["proje", "sekme", "bas", "bit"], ["daire-tablosu"] = ["proje"], ["hakedis-hesapla"] = ["sozlesme", "hakedis"],
        };
        var varlik = new Dictionary<string, string> { ["proje"] = "proje", ["sozlesme"] = "tasaron_sozlesme", ["hakedis"] = "hakedis" };
        int sayi = 0;
        foreach (EkranSenaryosu e in new YapiKasaSektoru().EkranSenaryolari(app))
        {
            sayi++;
            // Drops the two-character prefix, so "s:santiye" gives "santiye".
            string hedef = e.Hedef[2..];
            if (e.Hedef.StartsWith("r:"))
            {
                Assert.True(app.Davranis.Raporlar.ContainsKey(hedef), e.Ad);
                // A report reads its filter from the stored report state set for it.
                if (YkRaporDurumu.Al(app, hedef).TryGetValue("cari", out string? cari))
                    Assert.NotNull(app.Bul("cari", long.Parse(cari)));
                continue;
            }
            Assert.StartsWith("s:", e.Hedef);
            Assert.True(app.Davranis.Sayfalar.ContainsKey(hedef), e.Ad);
            foreach (var (ad, deger) in Kurallar.Parametreler(e.Parametreler))
            {
                Assert.Contains(ad, okunan[hedef]);
                // long.Parse throws on a non-numeric id, which fails the test as well.
                if (varlik.TryGetValue(ad, out string? v)) Assert.NotNull(app.Bul(v, long.Parse(deger)));
            }
        }
        // The demo registers fifteen scenarios, so an added or lost one fails here.
        Assert.Equal(15, sayi);
        Assert.Empty(YkRaporDurumu.Al(app, "taseron-ozet"));
    }
}
