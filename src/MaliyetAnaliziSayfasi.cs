/*
 * Builds the cost-analysis page for one selected project. It resolves the project from the page
 * parameters, shows six summary tiles from CashFlow.ProjeOzet, and then renders one of five tabs
 * chosen by the "sekme" parameter. The page keeps no state of its own: tab switches, the template
 * preview and the template apply action write values into SayfaBaglami.Parametreler and call
 * Yenile, so every view is rebuilt from those parameters. Each tab builder receives only the data
 * it needs and returns a UIElement. The print action rebuilds the same figures into a BelgeYazici
 * document when it is clicked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YapiKasa;

/// <summary>Maliyet analizi: proje bazında bütçe, tahmini bitiş maliyeti, m² maliyeti (müteahhit payı dahil) ve daire/proje karşılaştırması.</summary>
public static class MaliyetAnaliziSayfasi
{
    /// <summary>
    /// Maps tab keys to their labels. Ciz also uses the key set to validate the "sekme" parameter,
    /// so a new tab needs an entry here and a matching case in the switch in Ciz.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SekmeAdlari = new Dictionary<string, string>
    {
        ["ozet"] = "Grup özeti",
        ["kalemler"] = "Maliyet kalemleri",
        ["daireler"] = "Daire başı kârlılık",
        ["karsilastirma"] = "Projeler arası m²",
        ["sablon"] = "Bütçe şablonu",
    };

    /// <summary>
    /// Invariant culture keeps ids and the price coefficient written back into parameters free of
    /// locale separators, so 1.25 round-trips as "1.25" and not "1,25".
    /// </summary>
    static readonly IFormatProvider Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The explicit "proje" parameter wins. Only when it is absent and the page was opened for
        // a proje entity is that entity's "id" used. Otherwise null is passed on to
        // CashFlow.SeciliProje.
        var proje = CashFlow.SeciliProje(app, b.Al("proje") ?? (b.Varlik == "proje" ? b.Al("id") : null));
        if (proje == null)
        {
            // With no project the page shows only an empty-state card. The add button appears only
            // when the user holds write permission on proje.
            return Ui.Kart(Ui.Bos("Önce bir proje tanımlayın.", "baret",
                !app.Kimlik.Izin("proje", "yaz") ? null :
                Ui.Buton("Proje ekle", "ana", "ekle", () => b.YeniKayit("proje"))));
        }

        long pid = proje.Id;
        var sekme = b.Al("sekme") ?? "ozet";
        // Any unknown tab value falls back to the group summary instead of leaving the content
        // area blank.
        if (!SekmeAdlari.ContainsKey(sekme)) sekme = "ozet";

        // ---------- Filtre + özet ----------
        var o = CashFlow.ProjeOzet(app, proje);
        var analiz = o.Analiz;
        // Area is floored at 0.0001 so per-m² divisions in GrupOzeti cannot divide by zero. With a
        // zero area, 1,000 spent becomes 10,000,000 per m² instead of an exception.
        decimal alan = Math.Max(0.0001m, o.Alan);
        // The estimated-finish tile turns red only when the forecast exceeds the budget by more
        // than 10%. With a budget of 1,000,000, a forecast of 1,150,000 is red and 1,080,000 stays
        // purple. With a zero budget the deviation text is dropped.
        var ozet = Ui.Izgara(new[]
        {
            Ui.Istatistik("Bütçe", CashFlow.Para0(o.Butce), "hesap", "mavi",
                analiz.Kalemler.Count + " maliyet kalemi"),
            Ui.Istatistik("Gerçekleşen (KDV hariç)", CashFlow.Para0(o.Gerceklesen), "para", "turuncu",
                "Bütçenin %" + Tr.SayiKisa(o.ButceKullanim) + "'i"),
            Ui.Istatistik("Fiziki ilerleme", "%" + Tr.SayiKisa(o.Ilerleme), "baret", "yesil", "Bütçe ağırlıklı"),
            Ui.Istatistik("Tahmini bitiş maliyeti", CashFlow.Para0(o.Tahmini), "artis",
                o.Butce > 0 && o.Tahmini > o.Butce * 1.1m ? "kirmizi" : "mor",
                o.Butce > 0 ? "Bütçe sapması %" + Tr.SayiKisa((o.Tahmini - o.Butce) / o.Butce * 100m) : null),
            Ui.Istatistik("m² gerçek maliyet", CashFlow.Para0(o.M2Maliyet), "olcu", "turkuaz",
                "Arsa hariç " + CashFlow.Para0(o.M2MaliyetArsaHaric) + " · " + Tr.SayiKisa(o.Alan, 0) + " m²"),
            Ui.Istatistik("Tahmini bitiş m² maliyeti", CashFlow.Para0(o.M2Tahmini), "olcu", "mavi",
                o.MuteahhitM2 > 0 ? "Müteahhit satılabilir m²: " + CashFlow.Para0(o.MuteahhitM2Tahmini) : null),
        }, 3, 16, 220);

        // Only the selected tab is built, so the queries behind the other tabs run only when their
        // tab is opened.
        UIElement icerik = sekme switch
        {
            "kalemler" => Kalemler(app, analiz),
            "daireler" => Daireler(app, proje),
            "karsilastirma" => Karsilastirma(app, pid),
            "sablon" => SablonSekmesi(app, b, proje),
            _ => GrupOzeti(app, o, alan),
        };

        return new SayfaIcerigi(Ui.Dikey(16,
            YkArayuz.ProjeSecici(app, b, proje, false),
            ozet,
            YkArayuz.Sekmeler(SekmeAdlari, sekme, k =>
            {
                // The current project id and the chosen tab are written back before Yenile
                // re-renders the page, and the "v" and "id" entries are removed. This keeps the
                // same project in view after a tab change.
                b.Parametreler["proje"] = pid.ToString(Inv);
                b.Parametreler["sekme"] = k;
                b.Parametreler.Remove("v"); b.Parametreler.Remove("id");
                b.Yenile();
            }),
            icerik),
            "Maliyet ve m² analizi — " + proje.Metin("ad"))
        {
            // The print lambda calls OzetBelgesi only at click time, so the PDF reflects the data
            // at that moment, not at page render.
            Aksiyonlar =
            {
                Ui.Buton("Maliyet özeti yazdır", "hayalet", "yazdir", () => DisaAktar.Pdf(app, OzetBelgesi(app, proje),
                    "Proje maliyet özeti - " + proje.Metin("ad") + " - " + Tr.Bugun())),
                Ui.Buton("Proje kartı", "hayalet", "baret", () => Gezgin.Ac("proje", pid)),
            },
        };
    }

    // ---------- Grup bazlı özet ----------
    static UIElement GrupOzeti(Uygulama app, CashFlow.ProjeOzeti o, decimal alan)
    {
        var a = o.Analiz;
        // Group colours come from the field metadata of butce_kalem and may be null; groups
        // without a colour get a grey badge.
        var renkler = app.Varlik("butce_kalem").Alan("grup")?.Renkler;
        var satirlar = new List<object[]>();
        var grafik = new List<(string, double)>();
        // Iterating CashFlow.Gruplar rather than the analysis keeps rows in the canonical group
        // order. Groups with no entry in the analysis are skipped.
        foreach (var (kod, ad) in CashFlow.Gruplar)
        {
            if (!a.Gruplar.TryGetValue(kod, out var g)) continue;
            // Progress is budget-weighted: the group's accumulated IlerlemeAgirlik divided by its
            // budget, and 0 when the budget is 0.
            decimal ilerleme = g.Butce > 0 ? g.IlerlemeAgirlik / g.Butce : 0m;
            // For example, budget 200,000 and forecast 230,000 give (30,000 / 200,000) × 100 = 15.
            // That exceeds 10, so the cell becomes a red "+%15" badge; values of 10 or less show
            // as plain text.
            decimal sapma = g.Butce > 0 ? (g.Tahmini - g.Butce) / g.Butce * 100m : 0m;
            satirlar.Add(new object[]
            {
                Ui.Rozet(ad, renkler != null && renkler.TryGetValue(kod, out var renk) ? renk : "gri"),
                CashFlow.Para0(g.Butce),
                CashFlow.Para0(g.Gerceklesen),
                YkArayuz.CubukHucre(ilerleme, null),
                CashFlow.Para0(g.Tahmini),
                sapma <= 10m ? "%" + Tr.SayiKisa(sapma) : Ui.Rozet("+%" + Tr.SayiKisa(sapma), "kirmizi"),
                CashFlow.Para0(g.Gerceklesen / alan),
                o.Gerceklesen > 0 ? "%" + Tr.SayiKisa(g.Gerceklesen / o.Gerceklesen * 100m) : "—",
            });
            // Chart labels are shortened to 12 characters, and the decimal amounts are cast to
            // double for the chart.
            grafik.Add((Tr.Kisalt(ad, 12), (double)g.Gerceklesen));
        }
        // The totals row is added only when at least one group produced a row. Otherwise the table
        // shows its empty message pointing to the template tab.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Grup", false, "1.6*"),
            new TabloSutunu("Bütçe", true, "*"),
            new TabloSutunu("Gerçekleşen", true, "*"),
            new TabloSutunu("İlerleme", false, "Auto"),
            new TabloSutunu("Tahmini bitiş", true, "*"),
            new TabloSutunu("Sapma", true, "Auto"),
            new TabloSutunu("m² maliyet", true, "*"),
            new TabloSutunu("Pay", true, "Auto"),
        }, satirlar, satirlar.Count > 0 ? new object[]
        {
            "Toplam", CashFlow.Para0(a.Butce), CashFlow.Para0(a.Gerceklesen), "%" + Tr.SayiKisa(a.Ilerleme),
            CashFlow.Para0(a.Tahmini), null, CashFlow.Para0(o.M2Maliyet), null,
        } : null, null, "Maliyet kalemi yok; «Bütçe şablonu» sekmesinden oluşturun.");

        var icerik = Ui.Dikey(16);
        // The bar chart is omitted entirely when no group has data.
        if (grafik.Count > 0)
            icerik.Children.Add(Ui.Kart(Ui.CubukGrafik(grafik, "para", 200, "ana"), "Gruplara göre gerçekleşen maliyet"));
        icerik.Children.Add(Ui.Kart(tablo, "Maliyet gruplarına göre"));
        return icerik;
    }

    // ---------- Maliyet kalemleri tablosu ----------
    static UIElement Kalemler(Uygulama app, CashFlow.KalemAnaliziSonucu a)
    {
        // satirlar, csv and ids are built in step. ids is indexed by table row for click
        // navigation, so every row added to satirlar must also add exactly one entry to ids.
        var satirlar = new List<object[]>();
        var csv = new List<IReadOnlyList<object>>();
        var ids = new List<long?>();
        foreach (var (k, formul) in a.Kalemler)
        {
            // An unknown unit code yields an empty suffix rather than failing.
            string birim = CashFlow.Birimler.TryGetValue(k.Metin("birim"), out var br) ? br : string.Empty;
            satirlar.Add(new object[]
            {
                k.Metin("kod"),
                k.Metin("ad"),
                YkArayuz.SecimRozeti(app, "butce_kalem", "grup", k["grup"]),
                Tr.SayiKisa(k["butce_miktar"], 2) + " " + birim,
                formul.MiktarBazli ? Tr.SayiKisa(formul.GerceklesenMiktar, 2) : "—",
                YkArayuz.CubukHucre(formul.Ilerleme, null),
                CashFlow.Para0(formul.Butce),
                CashFlow.Para0(formul.Gerceklesen),
                CashFlow.Para0(formul.Tahmini),
                formul.Sapma > 10m ? Ui.Rozet("+%" + Tr.SayiKisa(formul.Sapma), "kirmizi") :
                    formul.Sapma > 0.5m ? Ui.Rozet("+%" + Tr.SayiKisa(formul.Sapma), "sari") :
                    Ui.Yazi("%" + Tr.SayiKisa(formul.Sapma), true, 12.5),
            });
            ids.Add(k.Id);
            // The CSV uses the group's display name and falls back to the raw group code when it
            // is not in CashFlow.Gruplar.
            CashFlow.Gruplar.TryGetValue(k.Metin("grup"), out var gr);
            csv.Add(new object[]
            {
                k.Metin("kod"), k.Metin("ad"), gr ?? k.Metin("grup"), birim,
                CashFlow.CsvTutar(k["butce_miktar"]), CashFlow.CsvTutar(formul.GerceklesenMiktar), CashFlow.CsvTutar(formul.Ilerleme),
                CashFlow.CsvTutar(formul.Butce), CashFlow.CsvTutar(formul.Gerceklesen), CashFlow.CsvTutar(formul.Tahmini), CashFlow.CsvTutar(formul.Sapma),
            });
        }
        // Expenses not linked to any cost item get one extra table row with the amount under both
        // the Bütçe and Gerçekleşen columns. The row is not written to the CSV, and its null id
        // makes clicks on it do nothing.
        if (a.TanimsizGider > 0)
        {
            satirlar.Add(new object[]
            {
                null, Ui.Yazi("Maliyet kalemi seçilmemiş giderler", true, 12.5), null, null, null, null,
                CashFlow.Para0(a.TanimsizGider), CashFlow.Para0(a.TanimsizGider), null, null,
            });
            ids.Add(null);
        }
        // The click handler pattern-matches the id, so rows stored with null are ignored.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Kod"), new TabloSutunu("Kalem", false, "2*", 170),
            new TabloSutunu("Grup"), new TabloSutunu("Bütçe miktarı", true), new TabloSutunu("Gerçekleşen miktar", true),
            new TabloSutunu("İlerleme"), new TabloSutunu("Bütçe", true), new TabloSutunu("Gerçekleşen", true),
            new TabloSutunu("Tahmini bitiş", true), new TabloSutunu("Sapma", true),
        }, satirlar, satirlar.Count > 0 ? new object[]
        {
            null, "Toplam", null, null, null, "%" + Tr.SayiKisa(a.Ilerleme), CashFlow.Para0(a.Butce),
            CashFlow.Para0(a.Gerceklesen), CashFlow.Para0(a.Tahmini), null,
        } : null, i => { if (ids[i] is long id) Gezgin.Ac("butce_kalem", id); },
            "Bu projede maliyet kalemi yok; «Bütçe şablonu» sekmesinden hızlıca oluşturabilirsiniz.");
        // The CSV is written from the csv list built above, under a file name stamped with today's
        // date.
        var indir = Ui.Buton("CSV", "hayalet", "indir", () => DisaAktar.Tablo(app,
            "maliyet-kalemleri-" + Tr.Bugun(), "Maliyet kalemleri",
            new[] { "Kod", "Kalem", "Grup", "Birim", "Bütçe miktarı", "Gerçekleşen miktar", "İlerleme %", "Bütçe",
                "Gerçekleşen", "Tahmini bitiş", "Sapma %" }, csv));
        return Ui.Dikey(12, Ui.Kart(YkArayuz.GenisTablo(tablo, 0), "Kalem bazında bütçe – gerçekleşen", indir),
            YkArayuz.Dipnot("İlerleme: günlük rapor imalat miktarı ile onaylı hakediş miktarından büyük olanın bütçe miktarına " +
            "oranı; miktar girilmemiş kalemlerde gerçekleşen tutarın bütçeye oranı. Tahmini bitiş = gerçekleşen + kalan iş için " +
            "bütçe (bütçe × (1 − ilerleme)). Sapma %10'u aşan kalemler kırmızıdır."));
    }

    // ---------- Daire başına kârlılık ----------
    static UIElement Daireler(Uygulama app, Kayit proje)
    {
        var satirlar = new List<object[]>();
        var ids = new List<long>();
        decimal toplamMaliyet = 0, toplamSatis = 0;
        // Lists the project's independent units in block, floor and unit-number order.
        foreach (var d in app.Listele("bagimsiz_bolum", new Kosul { ["proje_id"] = proje.Id }, "blok ASC, kat ASC, daire_no ASC"))
        {
            // Landowner units are skipped, so only the contractor's units are costed and counted
            // in the totals.
            if (d.Metin("sahiplik") == "arsa_sahibi") continue;
            // A unit without a computable cost share counts as 0 cost.
            decimal pay = CashFlow.BolumMaliyetPayi(app, d) ?? 0m;
            // Revenue is the price of the first non-cancelled sale. When there is none, the unit's
            // list price is used, and the second line of the cell says which source was used.
            var satis = app.Db.Satir("SELECT * FROM `daire_satis` WHERE `bagimsiz_bolum_id` = ? AND `durum` <> 'iptal' LIMIT 1", d.Id);
            decimal gelir = satis != null ? satis.Ondalik("satis_bedeli") : d.Ondalik("liste_fiyati");
            decimal kar = gelir - pay;
            toplamMaliyet += pay;
            toplamSatis += gelir;
            satirlar.Add(new object[]
            {
                d.Metin("bolum_kodu"),
                app.Goster("bagimsiz_bolum", "tip", d["tip"]),
                Tr.SayiKisa(d["brut_m2"], 2),
                YkArayuz.SecimRozeti(app, "bagimsiz_bolum", "durum", d["durum"]),
                CashFlow.Para0(pay),
                YkArayuz.IkiSatir(CashFlow.Para0(gelir), satis != null ? "satış" : "liste"),
                YkArayuz.ArtiEksi(kar, CashFlow.Para0(kar)),
                gelir > 0 ? "%" + Tr.SayiKisa(kar / gelir * 100m) : "—",
            });
            ids.Add(d.Id);
        }
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Bölüm"), new TabloSutunu("Tip"), new TabloSutunu("Brüt m²", true),
            new TabloSutunu("Durum", false, "*"), new TabloSutunu("Tahmini maliyet payı", true, "*"), new TabloSutunu("Satış / liste", true, "*"),
            new TabloSutunu("Tahmini kâr", true, "*"), new TabloSutunu("Kâr oranı", true),
        }, satirlar, satirlar.Count > 0 ? new object[]
        {
            "Toplam", null, null, null, CashFlow.Para0(toplamMaliyet), CashFlow.Para0(toplamSatis), CashFlow.Para0(toplamSatis - toplamMaliyet), null,
        } : null, i => Gezgin.Ac("bagimsiz_bolum", ids[i]), "Müteahhide ait bağımsız bölüm yok.");
        var icerik = Ui.Dikey(12, Ui.Kart(tablo, "Müteahhit daireleri: maliyet payı ve kârlılık"));
        // The share-check warning is appended only when PayKontrolUyari returns an element.
        if (YkArayuz.PayKontrolUyari(app, proje) is UIElement uyari) icerik.Children.Add(uyari);
        icerik.Children.Add(YkArayuz.Dipnot("Maliyet payı = tahmini bitiş maliyeti × bölümün brüt m² / müteahhide kalan toplam brüt m² " +
            "(kat karşılığında arsa sahibi dairelerinin inşaat yükü müteahhit dairelerine dağıtılır)."));
        return icerik;
    }

    // ---------- Projeler arası karşılaştırma ----------
    static UIElement Karsilastirma(Uygulama app, long secili)
    {
        var satirlar = new List<object[]>();
        var ids = new List<long>();
        var grafik = new List<(string, double)>();
        // Projects come from CashFlow.ProjeKosulu, or all projects when it returns null, sorted by
        // code.
        foreach (var p in app.Listele("proje", CashFlow.ProjeKosulu(app, "id") ?? new Kosul(), "kod ASC"))
        {
            // A full ProjeOzet is computed for every listed project, so this tab's cost grows with
            // the number of projects.
            var o = CashFlow.ProjeOzet(app, p);
            decimal alanP = Math.Max(0.0001m, o.Alan);
            OrderedDictionary<string, CashFlow.GrupToplami> g = o.Analiz.Gruplar;
            // The name cell is a two-column grid so that the selected project gets a "seçili"
            // badge beside a name that can shrink.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var adYazi = Ui.Yazi(p.Metin("ad"), false, 12.8, true);
            adYazi.ToolTip = p.Metin("ad"); adYazi.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(adYazi);
            if (p.Id == secili)
            {
                var rozet = Ui.Rozet("seçili", "mavi"); rozet.Margin = new Thickness(6, 0, 0, 0);
                Grid.SetColumn(rozet, 1); grid.Children.Add(rozet);
            }
            satirlar.Add(new object[]
            {
                grid,
                YkArayuz.SecimRozeti(app, "proje", "model", p["model"]),
                Tr.SayiKisa(o.Alan, 0),
                "%" + Tr.SayiKisa(o.Ilerleme),
                CashFlow.Para0(o.Gerceklesen),
                YkArayuz.Kalin(CashFlow.Para0(o.M2Maliyet)),
                CashFlow.Para0(o.M2MaliyetArsaHaric),
                CashFlow.Para0(o.M2Tahmini),
                GrupM2("kaba", g), GrupM2("ince", g), GrupM2("mekanik", g), GrupM2("elektrik", g),
            });
            ids.Add(p.Id);
            // The chart plots each project's estimated finish cost per m², labels shortened to 14
            // characters.
            grafik.Add((Tr.Kisalt(p.Metin("ad"), 14), (double)o.M2Tahmini));

            // Local function capturing this project's clamped area. A group missing from the
            // analysis shows a dimmed dash instead of an amount.
            object GrupM2(string grup, OrderedDictionary<string, CashFlow.GrupToplami> gruplar) =>
                gruplar.TryGetValue(grup, out var gt) ? (object)CashFlow.Para0(gt.Gerceklesen / alanP) : Ui.Yazi("—", true, 13.0, false, true);
        }
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Proje", false, "2*", 150), new TabloSutunu("Model"), new TabloSutunu("Alan m²", true),
            new TabloSutunu("İlerleme", true), new TabloSutunu("Gerçekleşen", true), new TabloSutunu("m² (arsa dahil)", true),
            new TabloSutunu("m² (arsa hariç)", true), new TabloSutunu("Tahmini bitiş m²", true),
            new TabloSutunu("Kaba m²", true), new TabloSutunu("İnce m²", true), new TabloSutunu("Mekanik m²", true), new TabloSutunu("Elektrik m²", true),
        }, satirlar, null, i => Gezgin.Ac("proje", ids[i]), "Proje yok.");
        return Ui.Kart(Ui.Dikey(14,
            Ui.CubukGrafik(grafik, "para", 200, "ana"),
            YkArayuz.GenisTablo(tablo, 0)),
            "Projeler arası m² maliyet karşılaştırması", null, "Grafik: tahmini bitiş m² maliyeti");
    }

    // ---------- Standart bütçe şablonu ----------
    static UIElement SablonSekmesi(Uygulama app, SayfaBaglami b, Kayit proje)
    {
        const decimal min = 0.3m, max = 3m;
        // The coefficient comes from the "katsayi" parameter, defaulting to 1, with a null parse
        // result also becoming 1. It is then clamped to [0.3, 3], so "5" becomes 3 and "0.1"
        // becomes 0.3.
        decimal katsayi = Math.Max(min, Math.Min(max, Tr.SayiCoz(b.Al("katsayi") ?? "1") ?? 1m));
        var sablon = new List<object[]>();
        decimal eksikToplam = 0;
        foreach (var s in CashFlow.SablonSatirlari(app, proje, katsayi))
        {
            // Only template rows not already in the project are added to the total shown on the
            // add button.
            if (!s.Var) eksikToplam += s.Tutar;
            sablon.Add(new object[]
            {
                s.Kod, s.Ad,
                CashFlow.Gruplar.TryGetValue(s.Grup, out var gr) ? gr : s.Grup,
                Tr.SayiKisa(s.ButceMiktar, 2) + " " + (CashFlow.Birimler.TryGetValue(s.Birim, out var br) ? br : string.Empty),
                Tr.ParaBicim(s.ButceBirimFiyat),
                CashFlow.Para0(s.Tutar),
                s.Var ? Ui.Rozet("Projede var", "gri") : Ui.Rozet("Eklenecek", "yesil"),
            });
        }
        // The numeric input starts at the coefficient currently applied.
        var katsayiAlani = Ui.Sayi(null, katsayi, 2, null, false, null, null, null, null);
        katsayiAlani.SabitBasamak = false; katsayiAlani.Deger = katsayi; katsayiAlani.Width = 100;
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Kod"), new TabloSutunu("Kalem", false, "2.2*"), new TabloSutunu("Grup", false, "1.2*"),
            new TabloSutunu("Miktar", true), new TabloSutunu("Birim fiyat", true), new TabloSutunu("Tutar", true),
            new TabloSutunu(string.Empty, false, "Auto"),
        }, sablon, null, null, "Kayıt bulunamadı.");
        var etiket = Ui.Yazi("Fiyat katsayısı", false, 13, true);
        etiket.VerticalAlignment = VerticalAlignment.Center;
        var dugmeler = YkArayuz.Dugmeler(
            etiket, katsayiAlani,
            Ui.Buton("Ön izle", "ikincil", "yenile", () => { b.Parametreler["katsayi"] = (katsayiAlani.Deger ?? 1m).ToString(Inv); b.Yenile(); }));
        long pid = proje.Id;
        var ekle = Ui.Buton("Eksik kalemleri projeye ekle (" + CashFlow.Para0(eksikToplam) + ")", "ana", "ekle", () =>
        {
            // The project is fetched again at click time, and the handler does nothing if it no
            // longer exists.
            var p = app.Bul("proje", pid);
            if (p == null) return;
            int ekli = 0;
            // The template is applied inside one Db.Islem with the katsayi captured at render,
            // which is the last previewed value, not an unpreviewed edit in the field. When Dene
            // reports failure, no notice or refresh follows.
            if (!YkArayuz.Dene(app, () => ekli = app.Db.Islem(() => CashFlow.SablonUygula(app, p, katsayi))))
                return;
            app.Bildir(ekli > 0 ? "basari" : "bilgi",
                ekli > 0 ? ekli + " maliyet kalemi şablondan eklendi. Miktar ve fiyatları projenize göre düzenleyin." :
                "Şablondaki tüm kalemler projede zaten var.");
            // After the notice, listeners for butce_kalem are notified and the page switches to
            // the cost-items tab so the new rows are visible.
            KayitIslemleri.Duyur("butce_kalem");
            b.Parametreler["sekme"] = "kalemler"; b.Yenile();
        });
        return Ui.Dikey(12,
            Ui.Kart(Ui.Dikey(12, dugmeler, tablo, YkArayuz.Dugmeler(ekle)),
                "Standart konut bütçe şablonu — " + Tr.SayiKisa(proje["insaat_alani_m2"], 0) + " m²"),
            YkArayuz.Dipnot("Miktarlar inşaat alanından m² başı katsayılarla, götürü kalemler m² başı tutarla hesaplanır. " +
            "Fiyatlar örnek değerlerdir; katsayıyla toplu ayarlayıp kalemleri sonra tek tek düzenleyin."));
    }

    // ---------- Maliyet özeti belgesi ----------
    static BelgeYazici OzetBelgesi(Uygulama app, Kayit proje)
    {
        // Recomputes the summary independently of the page, with the same 0.0001 floor on area.
        var o = CashFlow.ProjeOzet(app, proje);
        var a = o.Analiz;
        decimal alan = Math.Max(0.0001m, o.Alan);
        var belge = BelgeServisi.Yazici(app, "Proje maliyet özeti", proje.Metin("ad"), null, DateTime.Today);
        belge.IkiSutun(sol =>
        {
            sol.TanimTablosu(new (string, string)[]
            {
                ("Proje", proje.Metin("ad") + " (" + proje.Metin("kod") + ")"),
                ("Model", app.Goster("proje", "model", proje["model"])),
                ("Ruhsat alanı", Tr.SayiKisa(proje["insaat_alani_m2"], 2) + " m²"),
                ("Aşama", app.Goster("proje", "durum", proje["durum"])),
                ("Fiziki ilerleme", "%" + Tr.SayiKisa(o.Ilerleme)),
            }, 1);
        }, sag =>
        {
            sag.TanimTablosu(new (string, string)[]
            {
                ("Bütçe", CashFlow.Para0(o.Butce)),
                ("Gerçekleşen", CashFlow.Para0(o.Gerceklesen)),
                ("Tahmini bitiş", CashFlow.Para0(o.Tahmini)),
                ("m² maliyet (bugün / tahmini)", CashFlow.Para0(o.M2Maliyet) + " / " + CashFlow.Para0(o.M2Tahmini)),
                ("Satış", o.SatilanAdet + " / " + o.MuteahhitAdet + " bölüm · " + CashFlow.Para0(o.SatisCiro)),
            }, 1);
        });
        var satirlar = new List<IReadOnlyList<string>>();
        // Group rows follow the canonical order of CashFlow.Gruplar, and groups absent from the
        // analysis are skipped.
        foreach (var (kod, ad) in CashFlow.Gruplar)
            if (a.Gruplar.TryGetValue(kod, out var g))
                satirlar.Add(new[] { ad, CashFlow.Para0(g.Butce), CashFlow.Para0(g.Gerceklesen), CashFlow.Para0(g.Tahmini), CashFlow.Para0(g.Gerceklesen / alan) });
        BelgeServisi.TabloYaz(belge, new[] { "Maliyet grubu", "Bütçe", "Gerçekleşen", "Tahmini bitiş", "m² maliyet" }, satirlar, new[] { 1, 2, 3, 4 });
        // The land-share box appears only for projects whose model is kat_karsiligi. It compares
        // the actual landowner share of gross area with the contract percentage.
        if (proje.Metin("model") == "kat_karsiligi")
        {
            var kontrol = CashFlow.PayKontrol(app, proje);
            belge.Kutu("Kat karşılığı paylaşım", "Arsa sahibine ayrılan brüt alan: **" + Tr.SayiKisa(kontrol.ArsaM2, 2) + " m²** / " +
                Tr.SayiKisa(kontrol.ToplamM2, 2) + " m² = **%" + Tr.SayiKisa(kontrol.GercekYuzde, 2) + "** (sözleşme %" +
                Tr.SayiKisa(kontrol.SozlesmeYuzde, 2) + ").");
        }
        // The closing note states that amounts exclude VAT and that the finish figure is a
        // forecast built from the budget values of the remaining work.
        belge.Not("Tutarlar KDV hariçtir. Tahmini bitiş maliyeti kalan işlerin bütçe değerleriyle hesaplanmış yönetim tahminidir.");
        return belge;
    }
}
