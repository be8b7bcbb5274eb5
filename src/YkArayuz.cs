/*
 * Builds the shared WPF pieces for the project, account, contract and sale pages and for the
 * dashboard: summary cards, dashboard tiles, table cells, progress bars, links, button rows, a
 * project picker and segment tabs. The card and tile methods each read their figures once from
 * CashFlow or from direct queries on app.Db, turn them into statistic tiles, tables and badges
 * through Ui, and add shortcut buttons according to the user's role and permissions. Those cards
 * are built from the small helpers lower in the class (Cubuk, CubukSatiri, KucukBilgi, Kalin,
 * Dugmeler and others). Navigation happens only inside button and link callbacks, through Gezgin
 * or RaporAc. The class keeps no state beyond the invariant culture used for numeric ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace YapiKasa;

/// <summary>Proje, cari, sözleşme ve satış ekranlarının ortak arayüz öğeleri: detay kartları,
/// pano kartları, renkli hücreler, ilerleme çubukları, bağlantılar ve sekmeler.</summary>
public static class YkArayuz
{
    /// <summary>
    /// Used wherever an id or sequence number becomes text for a parameter or a cell, so the result
    /// does not depend on the user's regional settings.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // ---- Kart başlıkları ----

    /// <summary>Proje sayfasının üst kartı. Gösterilenler: fiziki ilerleme; yetkiliye maliyet,
    /// bütçe ve m² özetleri; bağımsız bölüm varsa satış durumu.
    /// <para>Kat karşılığı projede arsa sahibi payı için bir kontrol uyarısı da eklenir.</para></summary>
    public static UIElement ProjeDetay(Kayit p, Uygulama app)
    {
        // The project summary is computed once here and reused by every tile below, so all figures
        // on the card come from the same snapshot.
        var o = CashFlow.ProjeOzet(app, p);
        // The id is copied into a local so the button callbacks capture a plain number rather than
        // the record.
        long pid = p.Id;
        var kisayollar = new List<UIElement>();
        var stat = new List<UIElement>
        {
            Ui.Istatistik("Fiziki ilerleme", $"%{Tr.SayiKisa(o.Ilerleme, 1)}", "baret", "turuncu",
                "Bütçe ağırlıklı")
        };
        // Taşeron (santiye_sefi) bütçe/maliyet/m² görmez — yalnızca fiziki ilerleme gösterilir.
        if (CashFlow.MaliyetGorur(app))
        {
            // ---- Maliyet panosu ----
            stat.Add(Ui.Istatistik("Gerçekleşen maliyet", CashFlow.Para0(o.Gerceklesen), "para", "mavi",
                $"Bütçe: {CashFlow.Para0(o.Butce)} (%{Tr.SayiKisa(o.ButceKullanim, 1)})"));
            // The colour turns red only when a budget exists and the forecast exceeds it by more
            // than 10%. For example, with a budget of 1,000,000 and a forecast of 1,150,000 the
            // threshold is 1,100,000, so the tile is red and the subtext reads 15%. With a zero
            // budget the tile stays green and has no subtext, which also avoids dividing by zero.
            stat.Add(Ui.Istatistik("Tahmini bitiş maliyeti", CashFlow.Para0(o.Tahmini), "hesap",
                o.Butce > 0 && o.Tahmini > o.Butce * 1.1m ? "kirmizi" : "yesil",
                o.Butce > 0 ? $"Bütçeye göre %{Tr.SayiKisa((o.Tahmini - o.Butce) / o.Butce * 100m, 1)}" : null));
            stat.Add(Ui.Istatistik("m² gerçek maliyet", CashFlow.Para0(o.M2Maliyet), "olcu", "mor",
                $"Arsa hariç: {CashFlow.Para0(o.M2MaliyetArsaHaric)} · tahmini {CashFlow.Para0(o.M2Tahmini)}"));
            // The contractor's sellable-area cost and the profit tiles appear only when the
            // contractor's share of area is positive.
            if (o.MuteahhitM2 > 0)
            {
                stat.Add(Ui.Istatistik("Müteahhit satılabilir m² maliyeti", CashFlow.Para0(o.MuteahhitM2Tahmini), "bina", "turkuaz",
                    $"{Tr.SayiKisa(o.MuteahhitM2, 1)} m² müteahhit payı (tahmini bitişe göre)"));
                stat.Add(Ui.Istatistik("Tahmini kâr", CashFlow.Para0(o.TahminiKar), "artis", o.TahminiKar >= 0 ? "yesil" : "kirmizi",
                    $"Satış {CashFlow.Para0(o.SatisCiro)} + satılmamış liste {CashFlow.Para0(o.SatilmamisListe)}"));
            }
            // The cost analysis and minimum labour shortcuts sit inside the cost check, so users
            // who cannot see costs do not get them.
            kisayollar.Add(Ui.Buton("Maliyet ve m² analizi", "ikincil", "grafik",
                () => Gezgin.Sayfa("maliyet-analizi", new { proje = pid })));
            kisayollar.Add(Ui.Buton("Asgari işçilik", "hayalet", "kalkan",
                () => Gezgin.Sayfa("mevzuat", new { proje = pid })));
        }
        // The sales tile shows units sold against the contractor's units, and its subtext gives
        // the total number of independent units. It is skipped when no units are entered.
        if (o.BolumAdet > 0)
        {
            stat.Add(Ui.Istatistik("Satış durumu", $"{o.SatilanAdet} / {o.MuteahhitAdet}",
                "etiket", "yesil", $"Toplam {o.BolumAdet} bağımsız bölüm"));
            kisayollar.Add(Ui.Buton("Daire tablosu", "hayalet", "izgara",
                () => Gezgin.Sayfa("daire-tablosu", new { proje = pid })));
        }
        // This shortcut depends only on the role, not on cost visibility, so it can appear
        // alongside the progress-only view.
        if (CashFlow.Rolde(app, "santiye_sefi"))
            kisayollar.Add(Ui.Buton("Şantiye ekranı", "hayalet", "baret",
                () => Gezgin.Sayfa("santiye", new { proje = pid })));

        // Layout order: the statistics grid comes first, then the optional share warning, then the
        // shortcut row, which is added only when at least one button exists.
        var govde = Ui.Dikey(10, Ui.Izgara(stat, 2));
        var pay = PayKontrolUyari(app, p);
        if (pay != null) govde.Children.Add(pay);
        if (kisayollar.Count > 0) govde.Children.Add(Dugmeler(kisayollar));
        return Ui.Bolum("Proje özeti", govde);
    }

    /// <summary>Cari sayfasının üst kartı: bakiye ve yetkiliye cari ekstre kısayolu.</summary>
    public static UIElement CariDetay(Kayit k, Uygulama app)
    {
        decimal bakiye = k.Ondalik("bakiye");
        // Amounts within a cent of zero count as settled. For example, -0.004 gives "Bakiye sıfır"
        // in grey, 250 gives the receivable wording in orange, and -250 gives the payable wording
        // in red. The tile always shows the absolute value, so the sign is carried only by the
        // text and the colour.
        string aciklama = Math.Abs(bakiye) < 0.01m ? "Bakiye sıfır"
            : bakiye > 0 ? "Cari bize borçlu" : "Bizim borcumuz";
        var stat = Ui.Dikey(10, Ui.Istatistik(
            "Cari bakiye", Tr.ParaBicim(Math.Abs(bakiye)),
            "cuzdan", Math.Abs(bakiye) < 0.01m ? "gri" : bakiye > 0 ? "turuncu" : "kirmizi", aciklama));
        // The statement shortcut is offered only to these three roles.
        if (app.Kimlik.RolIzinli("muhasebe", "satinalma", "satis"))
        {
            long id = k.Id;
            // The account id goes into the report parameters as invariant text under the key
            // "cari".
            stat.Children.Add(Dugmeler(Ui.Buton("Cari ekstre / mutabakat", "ikincil", "belge",
                () => RaporAc(app, "cari-ekstre", new() { ["cari"] = id.ToString(Inv) }))));
        }
        return Ui.Bolum("Bakiye", stat);
    }

    /// <summary>Sözleşme kartının üstündeki hakediş özeti.</summary>
    public static UIElement? SozlesmeDetay(Kayit s, Uygulama app)
    {
        // A null summary means no card at all. Callers must accept the null this method returns.
        var o = CashFlow.SozlesmeOzet(app, s.Id);
        if (o == null) return null;
        var stat = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Hakedilen (brüt)", CashFlow.Para0(o.Hakedilen), "hesap", "mavi",
                $"%{Tr.SayiKisa(o.Gerceklesme, 1)} · {o.HakedisAdet} onaylı dönem"),
            Ui.Istatistik("Net hakediş / ödenen", CashFlow.Para0(o.Net) + " / " + CashFlow.Para0(o.HakedisOdenen),
                "para", "yesil", $"Kalan borç: {Tr.ParaBicim(o.KalanBorc)}"),
            Ui.Istatistik("Teminat bakiyesi", Tr.ParaBicim(o.TeminatBakiyesi), "kalkan", "mor",
                $"Kesilen {Tr.ParaBicim(o.TeminatKesilen)} · iade {Tr.ParaBicim(o.TeminatIade)}"),
            Ui.Istatistik("Kalan avans", Tr.ParaBicim(o.KalanAvans), "cuzdan",
                o.KalanAvans > 0 ? "turuncu" : "gri",
                $"Ödenen avans {Tr.ParaBicim(o.AvansOdenen)} · mahsup {Tr.ParaBicim(o.AvansMahsup)}")
        }, 2);
        var govde = Ui.Dikey(10, stat);
        string durum = s.Metin("durum");
        // Preparing a new period's progress payment is offered only for contracts in one of these
        // three states, and only to the listed roles.
        if ((durum == "aktif" || durum == "askida" || durum == "gecici_kabul") &&
            CashFlow.Rolde(app, "muhasebe", "santiye_sefi"))
        {
            long sid = s.Id;
            govde.Children.Add(Dugmeler(Ui.Buton("Yeni dönem hakedişi hazırla", "ana", "hesap",
                () => Gezgin.Sayfa("hakedis-hesapla", new { sozlesme = sid }))));
        }
        return Ui.Bolum("Sözleşme durumu", govde);
    }

    // ---- Satışta tahsilat takibi ----

    /// <summary>Satış kartının altındaki ödeme planı: vade, ödenen, kalan, geciken.
    /// Vadesi geçmiş tutar varsa müşterinin telefonuna WhatsApp hatırlatma düğmesi;
    /// yetkiliye de tahsilat girme kısayolu.</summary>
    public static UIElement SatisDetay(Kayit s, Uygulama app)
    {
        // Today's date as text is the reference for every overdue check in the loop below.
        string bugun = Tr.Bugun();
        // The customer record may be missing. It is checked before the reminder button is built.
        var musteri = app.Bul("cari", s.Tam("musteri_id"));
        var satirlar = new List<object[]>();
        decimal gecikme = 0m;
        // Rows come back ordered by due date and then by sequence, and the table rows keep that
        // order.
        foreach (var t in app.Db.Satirlar(
            "SELECT * FROM `satis_taksit` WHERE `daire_satis_id` = ? ORDER BY `vade_tarihi`, `sira`",
            s.Id))
        {
            // Remaining amounts of 0.009 or less count as paid. This threshold is used both for
            // the overdue test and for the badge.
            decimal kalan = t.Ondalik("kalan");
            // A day count is computed only for unpaid instalments whose due date sorts before
            // today. The ordinal text comparison orders dates chronologically only when both
            // strings share a fixed-width, year-first layout.
            int gun = kalan > 0.009m && CashFlow.CompareOrdinalText(t.Metin("vade_tarihi"), bugun) < 0
                ? Tr.GunFarki(t.Metin("vade_tarihi"), bugun) : 0;
            // Only the remaining part of overdue instalments adds to the overdue total.
            // Instalments that are not yet due never count, even when partly unpaid.
            if (gun > 0) gecikme += kalan;
            // Badge priority is: paid, then overdue with its day count, then partly paid when
            // something has been paid, and otherwise waiting.
            var rozet = kalan <= 0.009m ? Ui.Rozet("Ödendi", "yesil", true)
                : gun > 0 ? Ui.Rozet($"{gun} gün gecikti", "kirmizi", true)
                : t.Ondalik("odenen") > 0 ? Ui.Rozet("Kısmi", "sari", true) : Ui.Rozet("Bekliyor", "gri", true);
            satirlar.Add(new object[]
            {
                t.Tam("sira").ToString(Inv), app.Goster("satis_taksit", "odeme_turu", t["odeme_turu"]),
                Tr.TarihBicim(t["vade_tarihi"]), Tr.ParaBicim(t["tutar"]), Tr.ParaBicim(t["odenen"]),
                Kalin(Tr.ParaBicim(kalan)), rozet
            });
        }
        // Plan total, collected and remaining amounts are read from stored fields on the sale.
        // Only the overdue figure is computed from the instalment rows above.
        var ozet = Ui.Izgara(new UIElement[]
        {
            Ui.Istatistik("Plan toplamı", Tr.ParaBicim(s["plan_toplami"]), "belge", "mavi"),
            Ui.Istatistik("Tahsil edilen", Tr.ParaBicim(s["toplam_tahsil"]), "para", "yesil"),
            Ui.Istatistik("Kalan borç", Tr.ParaBicim(s["kalan_borc"]), "cuzdan", "turuncu"),
            Ui.Istatistik("Geciken", Tr.ParaBicim(gecikme), "uyari",
                gecikme > 0 ? "kirmizi" : "gri")
        }, 2);
        // The second column is the only star-sized one and absorbs extra width. The last argument
        // is the text shown when there are no rows.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("#"), new TabloSutunu("Tür", false, "*"), new TabloSutunu("Vade"),
            new TabloSutunu("Tutar", true), new TabloSutunu("Ödenen", true),
            new TabloSutunu("Kalan", true), new TabloSutunu("Durum")
        }, satirlar, null, null, "Ödeme planı yok.");
        var dugmeler = new List<UIElement>();
        // The reminder needs an overdue amount, an existing customer and a non-empty phone number.
        // If any of these is missing, no button is added.
        if (gecikme > 0 && musteri != null && !musteri.Bos("telefon"))
        {
            // The message names the customer, the unit's display name and the overdue total, and
            // ends with the firm name from settings, falling back to the literal default if the
            // setting comes back null.
            string ozetIleti = "Sayın " + musteri.Metin("unvan") + ", " +
                app.GorunumAdi("bagimsiz_bolum", s.Tam("bagimsiz_bolum_id")) +
                " ödeme planınızda vadesi geçmiş " + Tr.ParaBicim(gecikme) +
                " tutarında ödeme bulunmaktadır. Bilgilerinize sunarız. — " +
                (app.Ayar("firma_adi", "YapıKasa") ?? "YapıKasa");
            // The phone is converted to international form for the messaging link. The message is
            // escaped with Uri.EscapeDataString so spaces, commas and Turkish letters survive
            // inside the query string.
            string adres = "https://wa.me/" + Tr.TelefonUluslararasi(musteri.Metin("telefon")) +
                "?text=" + Uri.EscapeDataString(ozetIleti);
            dugmeler.Add(Ui.Buton("WhatsApp ile hatırlat", "basari", "whatsapp", () => Ileti.Baglanti(adres)));
        }
        // Entering a collection needs write permission on cash movements and an active sale.
        if (app.Kimlik.Izin("kasa_hareket", "yaz") && s.Metin("durum") == "aktif")
        {
            // These values pre-fill the new cash movement: the instalment type, this sale, its
            // customer and its project.
            var onDeger = new Dictionary<string, object?>
            {
                ["tur"] = "taksit", ["ilgili_satis_id"] = s.Id,
                ["cari_id"] = s["musteri_id"], ["proje_id"] = s["proje_id"]
            };
            dugmeler.Add(Ui.Buton("Tahsilat gir", "ikincil", "para",
                () => Gezgin.YeniKayit("kasa_hareket", onDeger)));
        }
        var icerik = Ui.Dikey(10, ozet, tablo);
        if (dugmeler.Count > 0) icerik.Children.Add(Dugmeler(dugmeler));
        return Ui.Bolum("Ödeme planı ve tahsilat durumu", icerik);
    }

    // ---- Pano kartları ----

    /// <summary>Pano: tamamlanmamış projeler — durum, ilerleme ve bütçe çubuğu,
    /// m² maliyet, satış doluluğu, bugünkü rapor/puantaj durumu.</summary>
    public static UIElement PanoProjeler(Uygulama app)
    {
        // Lists projects that are not completed, filtered by the project condition CashFlow builds
        // for this user, and sorted by code.
        var projeler = app.Listele("proje", CashFlow.ProjeKosuluIle(app, "id", new() { ["durum !="] = "tamamlandi" }),
            "kod ASC", 8);
        // With no projects, an empty state is shown instead. It offers an add button only to users
        // allowed to write projects.
        if (projeler.Count == 0)
            return Ui.Bos("Aktif proje yok.", "baret",
                app.Kimlik.Izin("proje", "yaz") ? Ui.Buton("Proje ekle", "ana", "ekle",
                    () => Gezgin.YeniKayit("proje")) : null);
        bool maliyet = CashFlow.MaliyetGorur(app);   // taşeron: maliyet/bütçe/m² göstermeyiz
        string bugun = Tr.Bugun();
        var kartlar = new List<UIElement>();
        foreach (var p in projeler)
        {
            // The summary and two queries run separately for every project. The queries count
            // today's daily reports and fetch today's attendance row.
            var o = CashFlow.ProjeOzet(app, p);
            long raporSayisi = app.Db.DegerTam("SELECT COUNT(*) FROM `gunluk_rapor` WHERE `proje_id` = ? AND `tarih` = ?", p.Id, bugun);
            var puantaj = app.Db.Satir("SELECT `toplam_gun` FROM `puantaj` WHERE `proje_id` = ? AND `tarih` = ?", p.Id, bugun);

            long muteahhitAdet = o.MuteahhitAdet;   // bölüm yoksa boş kalır; sahte 0/0 gösterme
            // The sales percentage is rounded away from zero. For example, 5 of 8 is 62.5, which
            // becomes 63 (banker's rounding would give 62), and 7 of 12 is 58.33, which becomes
            // 58. It stays null when there are no contractor units, and the sales line below is
            // then omitted.
            long? satPct = muteahhitAdet <= 0 ? null : (long)Math.Round(o.SatilanAdet * 100m / muteahhitAdet, MidpointRounding.AwayFromZero);
            long pid = p.Id;

            // The name sits in a star column and the status badge in an auto column, so a long
            // name is cut with an ellipsis instead of pushing the badge out.
            var baslik = new Grid();
            baslik.ColumnDefinitions.Add(new ColumnDefinition());
            baslik.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var isim = KisaBaglanti(p.Metin("ad"), () => Gezgin.Ac("proje", pid));
            isim.FontWeight = FontWeights.SemiBold;
            isim.Margin = new Thickness(0, 0, 8, 0);
            baslik.Children.Add(isim);
            var rozet = SecimRozeti(app, "proje", "durum", p["durum"]);
            Grid.SetColumn(rozet, 1);
            baslik.Children.Add(rozet);

            var icerik = Ui.Dikey(6, baslik, CubukSatiri("İlerleme", o.Ilerleme));
            if (maliyet)
            {
                // The budget bar turns red when spending leads physical progress by more than 10
                // points. For example, 55% spent at 40% progress exceeds 50 and shows red.
                icerik.Children.Add(CubukSatiri("Bütçe kullanımı", o.ButceKullanim,
                    o.ButceKullanim > o.Ilerleme + 10m ? "kirmizi" : "turuncu"));
                // Bolunmez keeps each amount on one line when the text wraps.
                icerik.Children.Add(KucukBilgi(
                    ("m² gerçek maliyet: ", false), (Bolunmez(CashFlow.Para0(o.M2Maliyet)), true),
                    (" · tahmini bitiş: ", false), (Bolunmez(CashFlow.Para0(o.M2Tahmini) + "/m²"), true)));
            }
            if (satPct != null) icerik.Children.Add(
                KucukBilgi(("Satış: ", false), (o.SatilanAdet + " / " + o.MuteahhitAdet, true), (" bölüm (%" + satPct + ")", false)));

            var durum = new WrapPanel { Orientation = Orientation.Horizontal };
            var bugunEtiketi = Ui.Yazi("Bugün:", true, 12.5, false, false);
            bugunEtiketi.Margin = new Thickness(0, 0, 6, 0);
            bugunEtiketi.VerticalAlignment = VerticalAlignment.Center;
            durum.Children.Add(bugunEtiketi);
            var raporRozeti = raporSayisi > 0 ? Ui.Rozet("Rapor girildi", "yesil", true) : Ui.Rozet("Rapor yok", "kirmizi", true);
            raporRozeti.Margin = new Thickness(0, 0, 6, 0);
            durum.Children.Add(raporRozeti);
            // The attendance row is present only when one exists for today. Its toplam_gun value
            // is shown with one decimal place.
            durum.Children.Add(puantaj != null ? Ui.Rozet($"Puantaj {Tr.SayiKisa(puantaj["toplam_gun"], 1)} kişi", "yesil", true)
                : Ui.Rozet("Puantaj yok", "sari", true));
            icerik.Children.Add(durum);
            var kart = new Border { Child = icerik, Padding = new Thickness(12) };
            // The style is set as a resource reference, so the card follows later resource changes
            // such as a theme switch.
            kart.SetResourceReference(FrameworkElement.StyleProperty, "FlatCard");
            kartlar.Add(kart);
        }
        // Arranges the project cards in a grid, passing 4, 12 and 250 to Ui.Izgara.
        return Ui.Izgara(kartlar, 4, 12, 250);
    }

    /// <summary>Pano: nakit pozisyonu — aktif hesapların bakiyeleri, bu hafta vadesi gelen
    /// taksitler ve 30 gün içinde beklenen giriş/çıkış (<c>CashFlow.NakitAkis</c>).</summary>
    public static UIElement PanoFinans(Uygulama app)
    {
        var satirlar = new List<object[]>();
        decimal toplam = 0m;
        // Only accounts flagged active are listed. The rows follow this list's order, so the row
        // index used in the click handler maps straight back to it.
        var hesaplar = app.Listele("hesap", new() { ["aktif"] = 1 }, "ad ASC");
        foreach (var h in hesaplar)
        {
            // Each balance is computed separately and also added to the grand total shown in the
            // footer.
            decimal bakiye = CashFlow.HesapBakiye(app, h.Id);
            toplam += bakiye;
            satirlar.Add(new object[] { h.Metin("ad"), app.Goster("hesap", "tur", h["tur"]), Kalin(Tr.ParaBicim(bakiye)) });
        }
        var nakit = CashFlow.NakitAkis(app, 30);
        decimal beklenenGiris = 0m, beklenenCikis = 0m;
        // The cut-off is the date 30 days from today. Weeks starting on or before it are summed in
        // full, so a week that starts near the cut-off adds its whole amount even for days beyond
        // it.
        string otuzSonu = Tr.TarihEkle(Tr.Bugun(), 30);
        foreach (var haf in nakit.Haftalar)
            if (CashFlow.CompareOrdinalText(haf.Bas, otuzSonu) <= 0)
            {
                beklenenGiris += haf.Giris;
                beklenenCikis += haf.Cikis;
            }
        // BETWEEN includes both ends, so the sum covers instalments due from today through today
        // plus 7 days (eight dates). Only active instalments with a positive remaining amount
        // count.
        decimal vadeYakin = app.Db.DegerOndalik(
            "SELECT COALESCE(SUM(t.`kalan`),0) FROM `satis_taksit` t WHERE t.`aktif` = 1 AND t.`kalan` > 0 AND t.`vade_tarihi` BETWEEN ? AND ?",
            Tr.Bugun(), Tr.TarihEkle(Tr.Bugun(), 7));

        // The footer row exists only when there are accounts. Its middle cell is null, leaving the
        // type column empty.
        var tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Hesap", false, "2*"), new TabloSutunu("Tür", false, "*"), new TabloSutunu("Bakiye", true)
        }, satirlar, satirlar.Count > 0 ? new object[] { "Toplam nakit", null!, Tr.ParaBicim(toplam) } : null,
            i => Gezgin.Ac("hesap", hesaplar[i].Id), "Hesap tanımlı değil.");
        var ozet = new WrapPanel();
        // A local helper appends one muted label with a bold value to the summary panel. A null
        // resource falls back to TextBrush for the value.
        void etiket(string ad, string deger, string? resource)
        {
            var t = new TextBlock { FontSize = 12.8, Margin = new Thickness(0, 0, 18, 4), TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            t.Inlines.Add(new Run(ad));
            var r = new Run(deger) { FontWeight = FontWeights.SemiBold };
            r.SetResourceReference(Run.ForegroundProperty, resource ?? "TextBrush");
            t.Inlines.Add(r);
            ozet.Children.Add(t);
        }
        etiket("Bu hafta vadesi gelen taksit: ", Tr.ParaBicim(vadeYakin), null);
        etiket("30 günde beklenen giriş: ", Tr.ParaBicim(beklenenGiris), "OkBrush");
        etiket("30 günde ödenecek (çek, hakediş, tedarikçi): ", Tr.ParaBicim(beklenenCikis), "DangerBrush");
        // Left alignment stops the button from stretching across the vertical stack.
        var grafik = Ui.Buton("90 günlük nakit akışı", "hayalet", "grafik",
            () => Gezgin.Rapor("nakit-akis"));
        grafik.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Dikey(10, tablo, ozet, grafik);
    }

    /// <summary>Pano: tahmini maliyeti bütçeye göre en çok aşmakta olan 5 kalem —
    /// yalnız gerçekleşmesi olan kalemler. Eşik %0,5: küçük yuvarlama sapmaları listeyi kirletmesin.</summary>
    public static UIElement PanoSapma(Uygulama app)
    {
        // Each entry keeps the deviation alongside the project, the budget item and its formula
        // result, so sorting and cell building need no second lookup.
        var liste = new List<(decimal Sapma, Kayit Proje, Kayit Kalem, CashFlow.BkFormul F)>();
        // Every non-completed project visible to the user is analysed item by item. Items are kept
        // only when the deviation is above 0.5 and some actual cost exists.
        foreach (var p in app.Listele("proje", CashFlow.ProjeKosuluIle(app, "id", new() { ["durum !="] = "tamamlandi" })))
            foreach (var (k, f) in CashFlow.Analiz(app, p.Id).Kalemler)
                if (f.Sapma > 0.5m && f.Gerceklesen > 0m)
                    liste.Add((f.Sapma, p, k, f));
        // Only the five largest deviations remain. The click handler indexes this same list, so
        // row i opens the budget item of ilk[i].
        var ilk = liste.OrderByDescending(x => x.Sapma).Take(5).ToList();
        // The badge turns red above a 10% deviation and is yellow between 0.5% and 10%.
        var satirlar = ilk.Select(x => new object[]
        {
            IkiSatir(x.Kalem.Metin("kod") + " " + x.Kalem.Metin("ad"), x.Proje.Metin("ad"), true),
            CashFlow.Para0(x.Kalem["butce_tutar"]), CashFlow.Para0(x.F.Tahmini),
            Ui.Rozet("+%" + Tr.SayiKisa(x.Sapma, 1), x.Sapma > 10m ? "kirmizi" : "sari", true)
        }).ToList();
        return Ui.Tablo(new[]
        {
            new TabloSutunu("Maliyet kalemi", false, "2*"), new TabloSutunu("Bütçe", true),
            new TabloSutunu("Tahmini bitiş", true), new TabloSutunu("Sapma", true)
        }, satirlar, null, i => Gezgin.Ac("butce_kalem", ilk[i].Kalem.Id),
            "Bütçeyi aşma eğiliminde kalem yok.");
    }

    // ---- Küçük öğeler ----

    /// <summary>Kat karşılığı projede arsa sahibine ayrılan bağımsız bölümlerin brüt m² payı;
    /// sözleşmedeki paydan çok saparsa uyarı bandı. Diğer modellerde <c>null</c>,
    /// bağımsız bölüm girilmemişse bilgi bandı.</summary>
    public static UIElement? PayKontrolUyari(Uygulama app, Kayit p)
    {
        // Other project models get no band at all, so callers must accept null.
        if (p.Metin("model") != "kat_karsiligi") return null;
        var sonuc = CashFlow.PayKontrol(app, p);
        // With no gross area entered, the ratio cannot be computed and an info band asks for the
        // units instead.
        if (sonuc.ToplamM2 <= 0)
            return Ui.Uyari("Kat karşılığı pay kontrolü için bağımsız bölümleri (brüt m²) girin.", "bilgi");
        // The band shows the landowner's units and area, the actual percentage, the contractual
        // percentage with its implied area, and the difference in points. A "+" is added only for
        // a positive difference. The sonuc.Uyari flag alone picks the warning or the success style
        // and title.
        return Ui.Uyari(
            $"Arsa sahibine ayrılan: {sonuc.ArsaAdet} bölüm · {Tr.SayiKisa(sonuc.ArsaM2, 2)} m² " +
            $"(toplam brüt {Tr.SayiKisa(sonuc.ToplamM2, 2)} m²) → %{Tr.SayiKisa(sonuc.GercekYuzde, 2)}. " +
            $"Sözleşmedeki pay: %{Tr.SayiKisa(sonuc.SozlesmeYuzde, 2)} (≈ {Tr.SayiKisa(sonuc.OlmasiGerekenM2, 1)} m²). " +
            $"Fark: {(sonuc.Fark > 0 ? "+" : string.Empty)}{Tr.SayiKisa(sonuc.Fark, 2)} puan.",
            sonuc.Uyari ? "uyari" : "basari",
            sonuc.Uyari
                ? "Kat karşılığı payı sözleşmeden 1 puandan fazla sapıyor!"
                : "Kat karşılığı payı sözleşmeyle uyumlu.");
    }

    /// <summary>Yüzde çubuğu: değer 0–100 aralığına kırpılır, 100'de yeşil olur.</summary>
    /// <remarks>
    /// Genişlik sabitlenir; ızgarada esnemesi gereken yerde çağıran Width'i NaN yapar.
    /// </remarks>
    public static FrameworkElement Cubuk(decimal yuzde, string? renk = null, double genislik = 90)
    {
        // Clamps the value before drawing. For example, 135 becomes 100, giving a full bar that is
        // green when no colour is passed, and -5 becomes 0. Ui.IlerlemeCubugu receives a fraction
        // from 0 to 1.
        decimal oran = Math.Max(0m, Math.Min(100m, yuzde));
        var c = Ui.IlerlemeCubugu((double)oran / 100.0, renk ?? (oran >= 100m ? "yesil" : "ana"));
        c.Width = genislik;
        c.VerticalAlignment = VerticalAlignment.Center;
        return c;
    }

    /// <summary>
    /// A compact table cell made of a 70-wide bar and a percent label. The label shows the
    /// unclamped value, so 135 still reads %135 beside a full bar.
    /// </summary>
    public static UIElement CubukHucre(decimal yuzde, string? renk = null)
    {
        var hucre = Ui.Yatay(6, Cubuk(yuzde, renk, 70), Ui.Yazi("%" + Tr.SayiKisa(yuzde, 1), false, 12));
        // The last TextBlock child is the percent label added after the bar. It is centred to line
        // up with the bar.
        hucre.Children.OfType<TextBlock>().Last().VerticalAlignment = VerticalAlignment.Center;
        return hucre;
    }

    /// <summary>Etiketli ilerleme çubuğu — proje kartlarında.</summary>
    public static Grid CubukSatiri(string etiket, decimal yuzde, string? renk = null)
    {
        // Three columns: a fixed 110 for the label, a star column of at least 40 for the bar, and
        // an auto column for the percent text.
        var izgara = new Grid { ColumnDefinitions =
            { new ColumnDefinition { Width = new GridLength(110) }, new ColumnDefinition { MinWidth = 40 },
              new ColumnDefinition { Width = GridLength.Auto } } };
        var lb = Ui.Yazi(etiket, false, 12.5);
        lb.VerticalAlignment = VerticalAlignment.Center;
        izgara.Children.Add(lb);
        var bar = Cubuk(yuzde, renk);
        bar.Width = double.NaN;                       // orta sütunu doldursun
        bar.HorizontalAlignment = HorizontalAlignment.Stretch;
        bar.Margin = new Thickness(4, 0, 8, 0);
        Grid.SetColumn(bar, 1);
        izgara.Children.Add(bar);
        // As in CubukHucre, the text shows the raw value while the bar is clamped.
        var yuzdeYazi = Ui.Yazi("%" + Tr.SayiKisa(yuzde, 1), false, 12.5, true);
        yuzdeYazi.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(yuzdeYazi, 2);
        izgara.Children.Add(yuzdeYazi);
        return izgara;
    }

    /// <summary>Küçük bilgi metni — kalın/normal karışık (etiket: değer · etiket: değer).
    /// kartlardaki alt satırlar:
    /// "m² gerçek maliyet: ₺4.812,36 · tahmini bitiş: ₺4.968,00" gibi.</summary>
    public static TextBlock KucukBilgi(params (string Metin, bool Kalin)[] parcalar)
    {
        // Every run inherits MutedBrush. Bold runs switch to TextBrush, so values stand out
        // against their labels.
        var tb = new TextBlock { FontSize = 12.3, TextWrapping = TextWrapping.Wrap };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        foreach (var (metin, kalin) in parcalar)
        {
            var r = new Run(metin);
            if (kalin)
            {
                r.FontWeight = FontWeights.SemiBold;
                r.SetResourceReference(Run.ForegroundProperty, "TextBrush");
            }
            tb.Inlines.Add(r);
        }
        return tb;
    }

    // ---- Veri hücreleri ----

    /// <summary>Renkli rozet hücresi — seçim alanının değerine tanımlı renkle.</summary>
    public static UIElement SecimRozeti(Uygulama app, string v, string alan, object? deger)
    {
        // The field definition may be missing. The null-conditional lookup then falls back to
        // grey, as it does when no colour is defined for the value.
        var a = app.Varlik(v).Alan(alan);
        string h = Cevir.Metin(deger);
        // An empty value shows a dash instead of an empty badge.
        if (h.Length == 0) return Ui.Yazi("—", true, 13, false, true);
        return Ui.Rozet(app.Goster(v, alan, deger), a?.Renkler?.TryGetValue(h, out var r) == true ? r : "gri", true);
    }

    /// <summary>Kalın hücre metni, istenirse renkli.</summary>
    public static TextBlock Kalin(string metin, string? renkAnahtari = null)
    {
        // Without a resource key, the default foreground from Ui.Yazi is kept.
        var tb = Ui.Yazi(metin, false, 12.8, true);
        if (renkAnahtari != null) tb.SetResourceReference(TextBlock.ForegroundProperty, renkAnahtari);
        return tb;
    }

    /// <summary>İki satırlı hücre: üstte ana metin, altta küçük açıklama.</summary>
    public static StackPanel IkiSatir(string ust, string? alt, bool kalin = false, string? altRengi = null)
    {
        var s = new StackPanel();
        s.Children.Add(Ui.Yazi(ust, false, 12.8, kalin));
        if (!string.IsNullOrWhiteSpace(alt))
        {
            // The second argument to Ui.Yazi is true only when no altRengi is given. Otherwise the
            // given resource sets the foreground.
            var a = Ui.Yazi(alt, altRengi == null, 11.5);
            if (altRengi != null) a.SetResourceReference(TextBlock.ForegroundProperty, altRengi);
            s.Children.Add(a);
        }
        return s;
    }

    /// <summary>Bağlantı düğmesi — satırdan kayda kısayol.</summary>
    public static Button Link(string v, long id, string metin) =>
        Ui.Baglanti(metin.Length > 0 ? metin : "#" + id.ToString(Inv),
            () => Gezgin.Ac(v, id));

    /// <summary>Metin bağlantı — üzerine gelince altı çizilir, sarılmaz; sığmazsa "…" kalır,
    /// tam metin ipucunda görünür.</summary>
    public static TextBlock KisaBaglanti(string metin, Action tikla)
    {
        // The tooltip repeats the full text because trimming can cut it with an ellipsis.
        var t = new TextBlock
        {
            Text = metin, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = metin, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        t.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        t.MouseEnter += delegate { t.TextDecorations = TextDecorations.Underline; };
        t.MouseLeave += delegate { t.TextDecorations = null; };
        // The event is marked handled before the callback runs, so ancestors such as a clickable
        // table row do not also respond to the same click.
        t.MouseLeftButtonUp += (_, e) => { e.Handled = true; tikla(); };
        return t;
    }

    /// <summary>Yatay kayan tablo kabı. Genişlik görünür alandan, <paramref name="enAz"/>'dan ve
    /// <c>TabloGorunumu</c> sütunlarının toplamından (yıldız sütunlarda MinWidth) büyük olanıdır.</summary>
    public static ScrollViewer GenisTablo(UIElement tablo, double enAz)
    {
        // The border holds the table. Its MinWidth guarantees enAz even before Boyutla runs, and
        // left alignment lets its explicit width take effect inside the scroll viewer.
        var kap = new Border { Child = tablo, MinWidth = enAz, HorizontalAlignment = HorizontalAlignment.Left };
        var sv = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Focusable = false, Content = kap };

        void Boyutla()
        {
            // Star columns count only their MinWidth, since their actual width grows with the
            // space given and would feed back into the target. For example, with enAz 800, a
            // viewport of 650 and columns needing 912.3, the width becomes 913.
            double hedef = Math.Max(enAz, sv.ActualWidth);
            if (tablo is TabloGorunumu tg && tg.Izgara.ColumnDefinitions.Count > 0)
            {
                double ihtiyac = tg.Izgara.ColumnDefinitions
                                    .Sum(c => c.Width.IsStar ? c.MinWidth : c.ActualWidth)
                                 + tg.BorderThickness.Left + tg.BorderThickness.Right;
                hedef = Math.Max(hedef, Math.Ceiling(ihtiyac));
            }
            // The width is reassigned only when it is unset or differs by more than half a unit.
            // This keeps the resize events below from re-triggering layout repeatedly.
            if (double.IsNaN(kap.Width) || Math.Abs(kap.Width - hedef) > 0.5)
                kap.Width = hedef;
        }

        sv.SizeChanged += (_, _) => Boyutla();
        // Sütunlar ölçüldükçe genişliği yeniden hesapla.
        if (tablo is TabloGorunumu gorunum)
            gorunum.Izgara.SizeChanged += (_, _) => Boyutla();
        return sv;
    }

    /// <summary>2x2 düzen: iki ikili satır, dış ızgara en az 600 genişlikte.</summary>
    public static UIElement DortluIzgara(UIElement a, UIElement b, UIElement c, UIElement d)
    {
        // Each inner row passes 0 as the last argument to Ui.Izgara, while the outer grid passes
        // 600.
        var ust = Ui.Izgara(new[] { a, b }, 2, 16, 0);
        var alt = Ui.Izgara(new[] { c, d }, 2, 16, 0);
        return Ui.Izgara(new[] { ust, alt }, 2, 16, 600);
    }

    /// <summary>Metni satır sonunda bölünmez yapar: boşluk→bölünmez boşluk,
    /// "/" iki yanından kelime birleştiriciyle sarılır.</summary>
    public static string Bolunmez(string metin) =>
        metin.Replace(' ', '\u00A0').Replace("/", "\u2060/\u2060", StringComparison.Ordinal);

    /// <summary>Üstünde bağlantı, altında soluk küçük bilgi.</summary>
    public static StackPanel LinkIkiSatir(string v, long id, string metin, string? alt)
    {
        var s = new StackPanel();
        var baglanti = Link(v, id, metin);
        baglanti.HorizontalAlignment = HorizontalAlignment.Left;
        s.Children.Add(baglanti);
        // The detail line is added only when it has visible text.
        if (!string.IsNullOrWhiteSpace(alt)) s.Children.Add(Ui.Yazi(alt, true, 11.5));
        return s;
    }

    /// <summary>Düğme sırası: sarılan yatay panel, düğmeler arasında boşluk.</summary>
    public static WrapPanel Dugmeler(IEnumerable<UIElement> dugmeler)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        foreach (var b in dugmeler)
        {
            // Any margin the caller set on a button is overwritten with the uniform spacing.
            if (b is FrameworkElement f) f.Margin = new Thickness(0, 0, 8, 6);
            panel.Children.Add(b);
        }
        return panel;
    }
    /// <summary>
    /// The cast sends the call to the IEnumerable overload. Without it, the array argument would
    /// bind back to this params overload and recurse forever.
    /// </summary>
    public static WrapPanel Dugmeler(params UIElement[] dugmeler) => Dugmeler((IEnumerable<UIElement>)dugmeler);

    /// <summary>Proje sayfalarının üstündeki ortak proje seçimi kartı.</summary>
    public static Border ProjeSecici(Uygulama app, SayfaBaglami b, Kayit? proje,
        bool sadeceAktif = false, params UIElement[] ek)
    {
        // The options are the projects from CashFlow, keyed by id as invariant text. The current
        // project's id, if any, is preselected.
        var secim = Ui.Secim(null,
            CashFlow.Projeler(app, sadeceAktif).Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value)),
            proje?.Id.ToString(Inv));
        secim.Width = 340;
        secim.Degisti += delegate
        {
            long id = CashFlow.ParseId(secim.SeciliDeger);
            // A parsed id of zero, or a reselection of the current project, does nothing. Any
            // other choice replaces the page parameters and reloads the page.
            if (id == 0 || id == proje?.Id) return;
            // Removing "v" and "id" leaves "proje" as the only identifying parameter the refreshed
            // page receives from this picker.
            b.Parametreler.Remove("v");
            b.Parametreler.Remove("id");
            b.Parametreler["proje"] = id.ToString(Inv);
            b.Yenile();
        };
        var panel = new WrapPanel();
        var etiket = Ui.Yazi("Proje", false, 13, true);
        etiket.VerticalAlignment = VerticalAlignment.Center;
        etiket.Margin = new Thickness(0, 0, 10, 0);
        panel.Children.Add(etiket);
        secim.Margin = new Thickness(0, 0, 12, 0);
        panel.Children.Add(secim);
        foreach (var oge in ek)
        {
            // Extra elements get uniform spacing and vertical centring. Elements that are not
            // FrameworkElements are added unchanged.
            if (oge is FrameworkElement f)
            {
                f.Margin = new Thickness(0, 2, 10, 2);
                f.VerticalAlignment = VerticalAlignment.Center;
            }
            panel.Children.Add(oge);
        }
        return Ui.Kart(panel, padding: new Thickness(16, 12, 16, 12));
    }

    /// <summary>Segment biçiminde sekme seçici: seçili olmayan sekme işaretlenince
    /// <paramref name="sec"/> anahtarıyla çağrılır.</summary>
    public static Border Sekmeler(IEnumerable<KeyValuePair<string, string>> sekmeler, string? secili, Action<string> sec)
    {
        var dis = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(3), BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        dis.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        dis.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var panel = new WrapPanel();
        string grup = "YkSekme" + Guid.NewGuid().ToString("N");   // aynı ekranda iki sekme grubu çakışmasın
        foreach (var (anahtar, ad) in sekmeler)
        {
            // IsChecked is set in the initializer before the Checked handler is attached, so
            // building the control does not fire sec. The handler then calls sec only for keys
            // other than the one passed as secili.
            var d = new RadioButton { Content = ad, GroupName = grup, IsChecked = anahtar == secili };
            d.SetResourceReference(FrameworkElement.StyleProperty, "SegmentToggle");
            d.Checked += (_, _) =>
            {
                if (anahtar != secili) sec(anahtar);
            };
            panel.Children.Add(d);
        }
        dis.Child = panel;
        return dis;
    }

    /// <summary>Küçük renk karesi — renk paletinden zemin ve kenar rengiyle.</summary>
    public static Border RenkKaresi(string renk, double genislik = 16, double yukseklik = 12)
    {
        var r = new Border
        {
            Width = genislik, Height = yukseklik, CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The background uses the colour's "Zemin" variant from RenkPaleti and the border uses its
        // base key, both as live resource references.
        r.SetResourceReference(Border.BackgroundProperty, RenkPaleti.Anahtar(renk, "Zemin"));
        r.SetResourceReference(Border.BorderBrushProperty, RenkPaleti.Anahtar(renk));
        return r;
    }

    /// <summary>Açıklama satırı — sarılan, küçük ve soluk metin.</summary>
    public static TextBlock Dipnot(string metin)
    {
        // Only wrapping is added to Ui.Ipucu's text block.
        var tb = Ui.Ipucu(metin);
        tb.TextWrapping = TextWrapping.Wrap;
        return tb;
    }

    /// <summary>İşlemi çalıştırır; doğrulama veya iş kuralı hatasını hata bildirimi olarak gösterir.</summary>
    public static bool Dene(Uygulama app, Action islem)
    {
        // Returns true only when the action finishes without throwing. Validation errors show
        // their field messages joined by spaces, other Hata errors show their message, and any
        // other exception propagates to the caller.
        try { islem(); return true; }
        catch (DogrulamaHatasi h) { app.Bildir("hata", string.Join(" ", h.Hatalar.Values)); }
        catch (Hata h) { app.Bildir("hata", h.Message); }
        return false;
    }

    /// <summary>
    /// Produces the same text Dene would show, for callers that catch exceptions themselves.
    /// </summary>
    public static string HataMetni(Exception e) =>
        e is DogrulamaHatasi h ? string.Join(" ", h.Hatalar.Values) : e.Message;

    // ---- Rapor açma ve renkli hücreler ----

    /// <summary>Rapor parametrelerini ayarlayıp rapor sekmesini açar.</summary>
    public static void RaporAc(Uygulama app, string rapor, Dictionary<string, string?> parametreler)
    {
        // The report parameters are stored before the report is opened.
        YkRaporDurumu.Ayarla(app, rapor, parametreler);
        Gezgin.Rapor(rapor);
    }

    /// <summary>Renkli metin — verilen renk kaynağıyla, varsayılan olarak kalın.</summary>
    public static TextBlock Renkli(string metin, string renkAnahtari, bool kalin = true)
    {
        var tb = Ui.Yazi(metin, false, 12.8, kalin);
        tb.SetResourceReference(TextBlock.ForegroundProperty, renkAnahtari);
        return tb;
    }

    /// <summary>Tutar negatifse kırmızı, sıfır/pozitifse yeşil — kazanç/zarar, kâr,
    /// stok değeri tarzı tek-değer hücreleri için (rozet değil düz sayı).</summary>
    public static TextBlock ArtiEksi(decimal tutar, string metin) =>
        Renkli(metin, tutar < 0 ? "DangerBrush" : "OkBrush");

    /// <summary>Sayfa-içi ince ayraç — bir satırdaki iki pano arası / grid'i bölmek için.</summary>
    public static FrameworkElement Bosluk(double yukseklik) =>
        new Border { Height = yukseklik, Background = Brushes.Transparent };
}
