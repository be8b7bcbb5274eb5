/*
 * Builds the page for one project's independent units: each unit is a coloured box grouped by
 * block and then by floor, above a status summary and headline figures. Ciz works out the project
 * from the page context and loads its units and their non-cancelled sales once. DaireKutusu then
 * draws each box and decides what a click on it does. Users in the sales role also get FiyatFormu,
 * which rewrites list prices inside one database transaction and then rebuilds the page. For
 * "kat_karsiligi" projects, PaylasimBelgesi builds the sharing-table document that is exported as
 * a PDF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Windows;
using System.Windows.Input;

namespace YapiKasa;

public static class DaireTablosuSayfasi
{
    /// <summary>
    /// Counts are formatted with the invariant culture, so their digits do not depend on the user's
    /// regional settings.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Maps a unit status key to a palette colour name; every lookup falls back to "gri" for
    /// statuses not listed here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> DurumRengi = new Dictionary<string, string>
    {
        ["satisa_kapali"] = "gri",
        ["satilik"] = "yesil",
        ["opsiyonlu"] = "sari",
        ["satildi"] = "mavi",
        ["arsa_sahibine_ayrildi"] = "mor",
        ["teslim_edildi"] = "turkuaz"
    };

    /// <summary>
    /// Returns a page (SayfaIcerigi), or just an empty card when no project can be resolved.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A unit id is taken only when the page was opened on a unit; a nonzero bbId also marks
        // that unit's box as highlighted.
        long bbId = b.Varlik == "bagimsiz_bolum" ? CashFlow.ParseId(b.Al("id")) : 0;
        // An explicit "proje" argument wins; otherwise the context id is used when the page was
        // opened on a project.
        object? projeArg = b.Al("proje") ?? (b.Varlik == "proje" ? b.Al("id") : null);

        if (bbId != 0)
        {
            var bb = app.Bul("bagimsiz_bolum", bbId);
            // When a unit was opened, its own project_id overrides whatever project argument came
            // from the context.
            if (bb != null) projeArg = bb["proje_id"];
        }

        var proje = CashFlow.SeciliProje(app, projeArg);
        if (proje == null) return Ui.Kart(Ui.Bos("Görüntülenecek proje yok.", "bina"));
        long pid = proje.Id;
        // satisGorur (sales or accounting) controls whether sale details and money figures are
        // shown; satisRolunde (sales only) controls the price form.
        bool satisGorur = CashFlow.Rolde(app, "satis", "muhasebe");
        bool satisRolunde = CashFlow.Rolde(app, "satis");

        var satirlar = app.Listele("bagimsiz_bolum",
            new Kosul { ["proje_id"] = pid },
            "blok ASC, kat DESC, daire_no ASC");
        // Keyed by unit id, so if several non-cancelled sales rows exist for one unit, the last
        // row returned replaces the earlier ones.
        var satislar = new Dictionary<long, Kayit>();
        foreach (var satis in app.Db.Satirlar(
                     "SELECT * FROM `daire_satis` WHERE `proje_id` = ? AND `durum` <> 'iptal'", pid))
            satislar[satis.Tam("bagimsiz_bolum_id")] = satis;

        var secenekler = app.Varlik("bagimsiz_bolum").Alan("durum").Secenekler;
        // Both tallies are seeded with every defined status at zero, and GetValueOrDefault still
        // counts status values that are not in the options.
        var sayi = secenekler.Keys.ToDictionary(k => k, _ => 0);
        var metraj = secenekler.Keys.ToDictionary(k => k, _ => 0m);
        foreach (var r in satirlar)
        {
            string durum = r.Metin("durum");
            sayi[durum] = sayi.GetValueOrDefault(durum) + 1;
            metraj[durum] = metraj.GetValueOrDefault(durum) + r.Ondalik("brut_m2");
        }

        // For example, -2 gives "2. bodrum", 0 gives "Zemin" and 3 gives "3. kat".
        string KatAdi(long k) => k < 0 ? Math.Abs(k) + ". bodrum" : k == 0 ? "Zemin" : k + ". kat";

        // blok → kat → [bağımsız bölüm]
        var bloklar = new OrderedDictionary<string, SortedDictionary<long, List<Kayit>>>(StringComparer.Ordinal);
        // Blocks keep the order in which they first appear, which follows the query's "blok ASC"
        // sort; floors inside a block are sorted by the comparator below.
        foreach (var r in satirlar)
        {
            // A blank block becomes the "—" sentinel, which is later shown as "Bloksuz" and left
            // out of the form's block choices; a non-blank block keeps its untrimmed text as the
            // key.
            string blok = r.Metin("blok").Trim().Length > 0 ? r.Metin("blok") : "—";
            if (!bloklar.TryGetValue(blok, out var katlar))
                bloklar[blok] = katlar = new SortedDictionary<long, List<Kayit>>(Comparer<long>.Create((x, y) => y.CompareTo(x)));
            if (!katlar.TryGetValue(r.Tam("kat"), out var liste)) katlar[r.Tam("kat")] = liste = [];
            liste.Add(r);
        }

        // The right to write daire_satis decides whether clicking a free unit starts a new sale.
        bool yeniSatis = app.Kimlik.Izin("daire_satis", "yaz");
        var izgara = new WrapPanel();
        foreach (var (blok, katlar) in bloklar)
        {
            var blokKart = Ui.Dikey(6,
                Ui.Baslik(blok == "—" ? "Bloksuz" : blok + " Blok", 3));
            foreach (var (kat, liste) in katlar)
            {
                var satir = new DockPanel { LastChildFill = true };
                var katYazi = Ui.Yazi(KatAdi(kat), true);
                katYazi.Width = 74;
                katYazi.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(katYazi, Dock.Left);
                satir.Children.Add(katYazi);

                var panel = new WrapPanel();
                foreach (var r in liste)
                    panel.Children.Add(DaireKutusu(app, r,
                        satislar.GetValueOrDefault(r.Id), satisGorur, yeniSatis, r.Id == bbId, secenekler));
                satir.Children.Add(panel);
                blokKart.Children.Add(satir);
            }
            blokKart.Margin = new Thickness(0, 0, 22, 12);
            izgara.Children.Add(blokKart);
        }

        // An empty grid means the project has no units; the empty state then offers an add button
        // only to users who may write units.
        UIElement icerik = izgara.Children.Count > 0
            ? izgara
            : Ui.Bos("Bu projede bağımsız bölüm tanımlı değil.", "bina",
                app.Kimlik.Izin("bagimsiz_bolum", "yaz")
                    ? Ui.Buton("Bağımsız bölüm ekle", "ana", icon: "ekle",
                        click: () => b.YeniKayit("bagimsiz_bolum", new Dictionary<string, object> { ["proje_id"] = pid }))
                    : null);

        var ozet = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
        foreach (var (durum, etiket) in secenekler)
        {
            // Statuses with a zero count are skipped. Statuses missing from the options are
            // counted but never appear in this legend.
            if (sayi.GetValueOrDefault(durum) == 0) continue;
            var oge = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 16, 2) };
            oge.Children.Add(YkArayuz.RenkKaresi(DurumRengi.GetValueOrDefault(durum, "gri"), 16, 12));
            oge.Children.Add(YkArayuz.KucukBilgi((etiket + " ", false), (sayi[durum].ToString(Inv), true),
                (" (" + Tr.SayiKisa(metraj[durum], 0) + " m²)", false)));
            ozet.Children.Add(oge);
        }

        // The total area sums metraj over all statuses; "Satılan" counts both sold and delivered
        // units.
        var ist = new List<UIElement>
        {
            Ui.Istatistik("Bağımsız bölüm", satirlar.Count.ToString(Inv), "bina", "mavi",
                Tr.SayiKisa(metraj.Values.Sum(), 0) + " m² brüt"),
            Ui.Istatistik("Satılan", (sayi.GetValueOrDefault("satildi") + sayi.GetValueOrDefault("teslim_edildi")).ToString(Inv),
                "etiket", "yesil", sayi.GetValueOrDefault("opsiyonlu") + " opsiyonlu · " +
                                    sayi.GetValueOrDefault("satilik") + " satılık")
        };
        if (satisGorur)
        {
            // Both sums run over the non-cancelled sales loaded above.
            decimal ciro = satislar.Values.Sum(s => s.Ondalik("satis_bedeli"));
            decimal tahsil = satislar.Values.Sum(s => s.Ondalik("toplam_tahsil"));
            ist.Add(Ui.Istatistik("Satış cirosu", CashFlow.Para0(ciro), "para", "turuncu",
                "Tahsil edilen " + CashFlow.Para0(tahsil)));
            // The remaining receivable shows 0 unless the sales total is positive.
            ist.Add(Ui.Istatistik("Kalan alacak", CashFlow.Para0(ciro > 0 ? satislar.Values.Sum(s => s.Ondalik("kalan_borc")) : 0m),
                "cuzdan", "kirmizi"));
        }

        var sayfa = Ui.Dikey(16,
            YkArayuz.ProjeSecici(app, b, proje),
            Ui.Izgara(ist, 4));
        var uyari = YkArayuz.PayKontrolUyari(app, proje);
        if (uyari != null) sayfa.Children.Add(uyari);
        sayfa.Children.Add(Ui.Kart(Ui.Dikey(0, ozet, icerik), "Blok × kat × daire",
            Ui.Ipucu("Satılık bölüme tıklayınca satış başlar")));

        // The bulk price form needs the sales role and at least one unit.
        if (satisRolunde && satirlar.Count > 0)
            sayfa.Children.Add(FiyatFormu(app, b, pid,
                bloklar.Keys.Where(k => k != "—").ToList()));

        var sonuc = new SayfaIcerigi(sayfa, "Daire tablosu — " + proje.Metin("ad"));
        // The sharing-table print action is offered only for projects whose model is
        // "kat_karsiligi".
        if (proje.Metin("model") == "kat_karsiligi")
            sonuc.Aksiyonlar.Add(Ui.Buton("Paylaşım tablosu yazdır", "hayalet", icon: "yazdir",
                click: () => DisaAktar.Pdf(app, PaylasimBelgesi(app, proje),
                    "Daire paylaşım tablosu - " + proje.Metin("ad") + " - " + Tr.Bugun())));
        if (app.Kimlik.Izin("bagimsiz_bolum", "yaz"))
            sonuc.Aksiyonlar.Add(Ui.Buton("Bağımsız bölüm ekle", "ikincil", icon: "ekle",
                click: () => b.YeniKayit("bagimsiz_bolum", new Dictionary<string, object> { ["proje_id"] = pid })));
        return sonuc;
    }

    // ---------------------------------------------------------------- parça

    private static Border DaireKutusu(Uygulama app, Kayit bb, Kayit? s, bool satisGorur, bool yeniSatis,
        bool vurgulu, IReadOnlyDictionary<string, string> secenekler)
    {
        // The status picks the box colour and the tooltip label; unknown statuses fall back to
        // "gri" and to the raw key.
        string durum = bb.Metin("durum");
        string renk = DurumRengi.GetValueOrDefault(durum, "gri");

        var govde = new StackPanel();
        govde.Children.Add(Ui.Yazi(bb.Metin("daire_no"), false, 14, true));
        govde.Children.Add(Ui.Yazi(app.Goster("bagimsiz_bolum", "tip", bb["tip"])
                                   + " · " + Tr.SayiKisa(bb["brut_m2"], 0) + " m²", false, 11.5));

        Action tikla;
        // There are three click cases. A visible sale opens that sale. A landowner unit opens the
        // unit. Any other unit either starts a prefilled sale or opens the unit. A unit with a
        // sale falls through to the later cases when the user cannot see sales.
        if (s != null && satisGorur)
        {
            // The overdue amount is queried only for boxes that show sale details.
            decimal geciken = CashFlow.SatisGeciken(app, s.Id);
            govde.Children.Add(Ui.Yazi(Tr.Kisalt(app.GorunumAdi("cari", s.Tam("musteri_id")), 18), false, 11.5));
            govde.Children.Add(Ui.Yazi("Kalan " + CashFlow.Para0(s["kalan_borc"]), false, 11.5));
            if (geciken > 0)
            {
                var gecikenYazi = Ui.Yazi("Geciken " + CashFlow.Para0(geciken), false, 11.5, true);
                gecikenYazi.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
                govde.Children.Add(gecikenYazi);
            }
            long sid = s.Id;
            tikla = () => Gezgin.Ac("daire_satis", sid);
        }
        else if (bb.Metin("sahiplik") == "arsa_sahibi")
        {
            // The landowner's display name is shown when one is linked; otherwise the generic
            // label "Arsa sahibi" is shown.
            govde.Children.Add(Ui.Yazi(!bb.Bos("arsa_sahibi_id")
                ? Tr.Kisalt(app.GorunumAdi("cari", bb.Tam("arsa_sahibi_id")), 18) : "Arsa sahibi",
                false, 11.5));
            long bid = bb.Id;
            tikla = () => Gezgin.Ac("bagimsiz_bolum", bid);
        }
        else
        {
            if (bb.Ondalik("liste_fiyati") > 0)
                govde.Children.Add(Ui.Yazi(CashFlow.Para0(bb["liste_fiyati"]), false, 11.5));
            if (durum == "opsiyonlu" && !bb.Bos("opsiyon_bitis"))
                govde.Children.Add(Ui.Yazi("Opsiyon " + Tr.TarihBicim(bb["opsiyon_bitis"]), false, 11.5));
            long bid = bb.Id;
            // Only units that are for sale or under option start a sale, and only for users
            // allowed to write sales.
            if (yeniSatis && (durum == "satilik" || durum == "opsiyonlu"))
            {
                // The new sale is prefilled with the unit, its list price as the sale price and
                // the customer who holds the option.
                var varsayilan = new Dictionary<string, object>
                {
                    ["bagimsiz_bolum_id"] = bid,
                    ["satis_bedeli"] = bb["liste_fiyati"],
                    ["musteri_id"] = bb["opsiyon_musteri_id"]
                };
                tikla = () => Gezgin.YeniKayit("daire_satis", varsayilan);
            }
            else
                tikla = () => Gezgin.Ac("bagimsiz_bolum", bid);
        }
        // Every text line is trimmed with an ellipsis because the box width is fixed at 128.
        foreach (var t in govde.Children.OfType<TextBlock>()) t.TextTrimming = TextTrimming.CharacterEllipsis;

        var kutu = new Border
        {
            Width = 128,
            MinHeight = 74,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 6, 6),
            BorderThickness = new Thickness(vurgulu ? 3 : 1),
            Child = govde,
            Cursor = Cursors.Hand,
            ToolTip = secenekler.TryGetValue(durum, out var d) ? d : durum
        };
        // The background uses the "Zemin" variant of the status colour; a highlighted unit gets
        // the accent border with thickness 3 instead of the status colour.
        kutu.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin")!);
        kutu.SetResourceReference(Border.BorderBrushProperty, vurgulu ? "AccentBrush" : RenkPaleti.Anahtar(renk)!);
        // Marking the event handled keeps the click from bubbling up to the enclosing panels.
        kutu.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        return kutu;
    }

    private static UIElement FiyatFormu(Uygulama app, SayfaBaglami b, long pid, List<string> bloklar)
    {
        var m2Fiyat = Ui.Para("m² satış fiyatı (₺)", null, true, null, null, "₺");
        var blok = Ui.Secim("Blok", bloklar.Select(k => new SecimOgesi(k, k + " Blok")), null, "Tüm bloklar");
        var tip = Ui.Secim("Tip", YkForm.Secenekler(
            app.Varlik("bagimsiz_bolum").Alan("tip").Secenekler), null, "Tüm tipler");
        var yuvarla = Ui.Secim("Yuvarla",
            new[]
            {
                new SecimOgesi("1", "Yuvarlama yok"), new SecimOgesi("1000", "1.000 ₺"),
                new SecimOgesi("5000", "5.000 ₺"), new SecimOgesi("10000", "10.000 ₺")
            }, "1000");
        var hata = new YkForm.HataKutusu();
        var kaydet = Ui.Buton("Fiyatları güncelle", "ana", icon: "yenile", click: () => hata.Dene(() =>
        {
            // The role is checked again at click time, not only when the form was built.
            if (!CashFlow.Rolde(app, "satis")) throw new Hata("Bu işlem için yetkiniz yok.");
            decimal m2 = m2Fiyat.Deger ?? 0m;
            // The rounding step defaults to 1000, and Math.Max keeps it at least 1, so the
            // division below never divides by zero.
            long adim = Math.Max(1, Cevir.Tam(yuvarla.SeciliDeger ?? "1000"));
            if (m2 <= 0) throw new Hata("Geçerli bir m² fiyatı girin.");
            // Only contractor-owned units in the listed statuses are repriced; the block and type
            // filters are added only when a value is chosen.
            var kosul = new Kosul
            {
                ["proje_id"] = pid,
                ["sahiplik"] = "muteahhit",
                ["durum"] = new[] { "satilik", "opsiyonlu", "satisa_kapali" }
            };
            if (!string.IsNullOrEmpty(blok.SeciliDeger)) kosul["blok"] = blok.SeciliDeger;
            if (!string.IsNullOrEmpty(tip.SeciliDeger)) kosul["tip"] = tip.SeciliDeger;
            // All updates run inside one Islem call, and the callback returns how many units
            // actually changed.
            int guncellenen = app.Db.Islem(() =>
            {
                int sayi = 0;
                foreach (var r in app.Listele("bagimsiz_bolum", kosul))
                {
                    // Example: 98.3 m² at 41,500 gives 4,079,450; divided by a step of 1000 that
                    // is 4079.45, which rounds to 4079, and times 1000 gives 4,079,000.
                    decimal fiyat = CashFlow.Yuvarla(CashFlow.Yuvarla(r.Ondalik("brut_m2") * m2 / adim, 0) * adim, 2);
                    // Prices that differ by at most 0.009 are left alone, so the reported count
                    // covers only real changes.
                    if (Math.Abs(fiyat - r.Ondalik("liste_fiyati")) <= 0.009m) continue;
                    app.Kaydet("bagimsiz_bolum", new Kayit { ["liste_fiyati"] = fiyat }, r.Id);
                    sayi++;
                }
                return sayi;
            });
            app.Bildir("basari", guncellenen + " bağımsız bölümün liste fiyatı " + Tr.ParaBicim(m2, "₺") + "/m² üzerinden güncellendi.");
            // Other views listening for unit changes are notified first, then this page is rebuilt
            // so the new prices appear.
            KayitIslemleri.Duyur("bagimsiz_bolum");
            b.Yenile();
        }));
        return Ui.Kart(Ui.Dikey(10,
            hata,
            Ui.Form(
                (m2Fiyat, AlanGenisligi.Ceyrek),
                (blok, AlanGenisligi.Ceyrek),
                (tip, AlanGenisligi.Ceyrek),
                (yuvarla, AlanGenisligi.Ceyrek)),
            YkArayuz.Dipnot("Yalnızca müteahhide ait satılık, opsiyonlu ve satışa kapalı bölümlerin liste fiyatı = brüt m² × m² fiyatı olarak güncellenir."),
            YkArayuz.Dugmeler(kaydet)), "Toplu fiyat güncelleme");
    }

    private static BelgeYazici PaylasimBelgesi(Uygulama app, Kayit proje)
    {
        // PayKontrol supplies the total area and the contract versus actual share percentages used
        // in the header and the totals.
        var kontrol = CashFlow.PayKontrol(app, proje);
        var satirlar = app.Listele("bagimsiz_bolum", new Kosul { ["proje_id"] = proje.Id }, "blok ASC, kat DESC, daire_no ASC");
        var belge = BelgeServisi.Yazici(app, "Daire paylaşım tablosu", proje.Metin("ad"), null, DateTime.Today);
        // Trimming drops a dangling separator: with an empty ada and parsel "12", the text " / 12"
        // becomes "12".
        string adaParsel = (proje.Metin("ada") + " / " + proje.Metin("parsel")).Trim(' ', '/');
        belge.Kutu(proje.Metin("ad"),
            "Ada / parsel: " + adaParsel + " · Ruhsat: " + proje.Metin("yapi_ruhsat_no") +
            " · Toplam brüt alan: **" + Tr.SayiKisa(kontrol.ToplamM2, 2) + " m²**");
        (string sahiplik, string baslik)[] taraflar =
        [
            ("arsa_sahibi", "Arsa sahibine ayrılan bağımsız bölümler"),
            ("muteahhit", "Müteahhitte kalan bağımsız bölümler")
        ];
        // There are exactly two sections; units whose ownership is neither value appear in none of
        // them.
        foreach (var (sahiplik, baslik) in taraflar)
        {
            var liste = satirlar.Where(x => x.Metin("sahiplik") == sahiplik).ToList();
            belge.Bolum(baslik);
            // Each section lists its own units, and its footer carries only the unit count and the
            // gross m² sum.
            BelgeServisi.TabloYaz(belge, ["Bölüm", "BB no", "Kat", "Tip", "Brüt m²", "Net m²", "Arsa payı", "Hak sahibi"],
                liste.Select(x => (IReadOnlyList<string?>)[
                    x.Metin("bolum_kodu"), x.Metin("bb_no"), x.Metin("kat"), app.Goster("bagimsiz_bolum", "tip", x["tip"]),
                    Tr.SayiKisa(x["brut_m2"], 2), Tr.SayiKisa(x["net_m2"], 2), x.Metin("arsa_payi"),
                    sahiplik == "arsa_sahibi" ? (x.Bos("arsa_sahibi_id") ? "Arsa sahibi" : app.GorunumAdi("cari", x.Tam("arsa_sahibi_id"))) : "Müteahhit"
                ]),
                [4, 5],
                [liste.Count + " bölüm", string.Empty, string.Empty, string.Empty,
                    Tr.SayiKisa(liste.Sum(x => x.Ondalik("brut_m2")), 2), string.Empty, string.Empty, string.Empty]);
        }
        // A positive difference gets an explicit "+" sign, and the difference is shown in points,
        // not percent.
        belge.Toplamlar(("Sözleşmedeki arsa sahibi payı", "%" + Tr.SayiKisa(kontrol.SozlesmeYuzde, 2)),
                        ("Gerçekleşen pay (brüt m²)", "%" + Tr.SayiKisa(kontrol.GercekYuzde, 2)),
                        ("Fark", (kontrol.Fark > 0 ? "+" : string.Empty) + Tr.SayiKisa(kontrol.Fark, 2) + " puan"));
        belge.Not("Bu tablo kat karşılığı inşaat sözleşmesine göre bağımsız bölüm paylaşımını gösterir; tapu kat irtifakı kayıtlarıyla karşılaştırılmalıdır.");
        // The contractor's signature block carries the company name from settings, or an empty
        // string when it is not set.
        belge.Imzalar(new Imza("Arsa sahibi"), new Imza("Müteahhit", app.Ayar("firma_adi", string.Empty), "Kaşe / imza"));
        return belge;
    }
}
