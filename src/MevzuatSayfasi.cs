/*
 * Renders a project's compliance page with a tab strip over four views: the SGK minimum-labour
 * check, a Şantiye-M craftsman list, a site-diary summary and official documents. The project and
 * the active tab are resolved from the page context's parameters. Tab switches and date filters
 * write back into those parameters and call Yenile to redraw, so the class keeps no state of its
 * own. The diary screen, its CSV and its printed document all take their rows from DefterVerisi,
 * so they agree for the same date range.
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

/// <summary>Mevzuat, şantiye defteri özeti, şantiye şefi ve Şantiye-M hazırlığı, resmi bilgiler ve süreli belgeler.</summary>
public static class MevzuatSayfasi
{
    /// <summary>
    /// Invariant culture keeps ids, counts and yyyy-MM-dd dates written into parameters and exports
    /// independent of the user's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The project comes from the "proje" parameter, or from "id" when the page was opened for
        // a proje entity; with neither, SeciliProje decides, and a null result shows only an empty
        // card.
        Kayit? proje = CashFlow.SeciliProje(app, b.Al("proje") ?? (b.Varlik == "proje" ? b.Al("id") : null));
        if (proje is null) return Ui.Kart(Ui.Bos("Görüntülenecek proje yok.", "kalkan"));
        long pid = proje.Id;
        bool maliyet = CashFlow.MaliyetGorur(app);

        // Insertion order matters because the first key is the default tab; "sgk" is added only
        // for users who can see costs, so without that right the default becomes "santiye_m".
        OrderedDictionary<string, string> sekmeler = new(StringComparer.Ordinal);
        if (maliyet) sekmeler["sgk"] = "SGK asgari işçilik";
        sekmeler["santiye_m"] = "Şantiye-M usta listesi";
        sekmeler["defter"] = "Şantiye defteri özeti";
        sekmeler["belgeler"] = "Resmi belgeler";

        string sekme = b.Al("sekme") ?? sekmeler.GetAt(0).Key;
        // A missing or unknown tab name falls back to the first tab, including "sgk" requested by
        // a user who lacks cost rights.
        if (!sekmeler.ContainsKey(sekme)) sekme = sekmeler.GetAt(0).Key;

        // The discard arm serves "belgeler", which is the only other key the dictionary can hold
        // here.
        UIElement icerik = sekme switch
        {
            "sgk" => Sgk(app, proje),
            "santiye_m" => SantiyeM(app, proje),
            "defter" => Defter(app, b, proje),
            _ => Belgeler(app, proje),
        };

        return new SayfaIcerigi(Ui.Dikey(16,
            YkArayuz.ProjeSecici(app, b, proje, sadeceAktif: false),
            YkArayuz.Sekmeler(sekmeler, sekme, k =>
            {
                // Clearing first drops the diary's bas/bit filters when the tab changes; the
                // project id is written back so the same project stays selected after Yenile.
                b.Parametreler.Clear();
                b.Parametreler["proje"] = pid.ToString(Inv);
                b.Parametreler["sekme"] = k;
                b.Yenile();
            }),
            icerik), "Mevzuat ve asgari işçilik — " + proje.Metin("ad"));
    }

    /// <summary>
    /// Threshold bands: 100 or more is green, 70 up to 100 is yellow, below 70 is red; for example
    /// 85.5 gives "sari".
    /// </summary>
    private static string GostergeRengi(decimal g) => g >= 100 ? "yesil" : g >= 70 ? "sari" : "kirmizi";

    /// <summary>
    /// Computes the minimum-labour result once for the selected project for the cards, then again
    /// for every listed project for the comparison table.
    /// </summary>
    private static UIElement Sgk(Uygulama app, Kayit proje)
    {
        CashFlow.AsgariIscilikSonucu o = CashFlow.AsgariIscilik(app, proje);
        string renk = GostergeRengi(o.Gosterge);
        EsitIzgara kartlar = Ui.Izgara(
        [
            Ui.Istatistik("Yapı maliyeti (SGK esası)", CashFlow.Para0(o.YapiMaliyeti), "bina", "mavi", Tr.SayiKisa(o.Alan, 0) + " m² × " + CashFlow.Para0(o.Birim) + " (" + (o.Sinif.Length > 0 ? o.Sinif : "sınıf yok") + ")"),
            Ui.Istatistik("Asgari işçilik tutarı", CashFlow.Para0(o.Asgari), "hesap", "mor", "Oran %" + Tr.SayiKisa(o.Oran, 2)),
            Ui.Istatistik("Bildirilen işçilik", CashFlow.Para0(o.Bildirilen), "kullanicilar", "turkuaz", "Puantaj " + CashFlow.Para0(o.Puantaj) + " + taşeron " + CashFlow.Para0(o.Tasaron)),
            Ui.Istatistik("Gösterge", "%" + Tr.SayiKisa(o.Gosterge, 1), "nabiz", renk, "Bildirilen / gereken"),
            Ui.Istatistik("Tahmini eksik işçilik", CashFlow.Para0(o.Eksik), "uyari", o.Eksik > 0 ? "kirmizi" : "yesil"),
            Ui.Istatistik("Tahmini prim farkı", CashFlow.Para0(o.PrimFarki), "para", o.PrimFarki > 0 ? "turuncu" : "gri", "Eksik × %" + Tr.SayiKisa(o.PrimOrani, 2)),
        ], 3, 16, 220);

        Yigin bilgi = Ui.Dikey(10,
            YkArayuz.CubukSatiri("Gösterge", o.Gosterge, renk));
        // A non-positive unit cost means the building cost and the required amount cannot be
        // derived, so the user is told where to enter one.
        if (o.Birim <= 0) bilgi.Children.Add(Ui.Uyari("Bu yapı sınıfı için birim maliyet bulunamadı. Proje kartına birim maliyet girin ya da Ayarlar › Yapı yaklaşık birim maliyetleri tablosunu güncelleyin."));
        bilgi.Children.Add(YkArayuz.Dipnot("Asgari işçilik = ruhsat alanı × yapı yaklaşık birim maliyeti × asgari işçilik oranı. Bildirilen = onaylı puantajların işçilik tutarı + onaylı hakedişlerde taşeronların bildirdiği işçilik. Bu bir ön değerlendirmedir; kesin tutar iskân / ilişiksizlik aşamasında SGK incelemesiyle belirlenir. Oranlar Ayarlar sayfasından güncellenir."));

        List<object[]> satirlar = [];
        // ids is filled in step with satirlar so that row index i in the table maps back to the
        // project clicked.
        List<long> ids = [];
        // Lists projects whose durum is not "tamamlandi", ordered by kod, and calls AsgariIscilik
        // once per project.
        foreach (Kayit p in app.Listele("proje", CashFlow.ProjeKosuluIle(app, "id", new Kosul { ["durum !="] = "tamamlandi" }), "kod ASC"))
        {
            CashFlow.AsgariIscilikSonucu projeSonucu = CashFlow.AsgariIscilik(app, p);
            string projeRengi = GostergeRengi(projeSonucu.Gosterge);
            satirlar.Add(
            [
                p.Metin("ad"), Tr.SayiKisa(projeSonucu.Alan, 0), projeSonucu.Sinif, CashFlow.Para0(projeSonucu.Asgari), CashFlow.Para0(projeSonucu.Bildirilen),
                Ui.Yatay(6, YkArayuz.Cubuk(projeSonucu.Gosterge, projeRengi, 80), Ui.Rozet("%" + Tr.SayiKisa(projeSonucu.Gosterge, 1), projeRengi, true)),
                CashFlow.Para0(projeSonucu.Eksik), CashFlow.Para0(projeSonucu.PrimFarki),
            ]);
            ids.Add(p.Id);
        }
        TabloGorunumu liste = Ui.Tablo(
        [
            new TabloSutunu("Proje", Genislik: "2*"), new TabloSutunu("Alan m²", true), new TabloSutunu("Sınıf"),
            new TabloSutunu("Asgari işçilik", true, Genislik: "*"), new TabloSutunu("Bildirilen", true, Genislik: "*"),
            new TabloSutunu("Gösterge"), new TabloSutunu("Eksik", true, Genislik: "*"), new TabloSutunu("Prim farkı", true, Genislik: "*"),
        ], satirlar, satirTiklandi: i => Gezgin.Ac("proje", ids[i]), bos: "Aktif proje yok.");

        return Ui.Dikey(16,
            kartlar,
            Ui.Kart(bilgi, "SGK asgari işçilik göstergesi"),
            Ui.Kart(liste, "Tüm aktif projeler"));
    }

    /// <summary>
    /// Lists people tied to this site so their Şantiye-M paperwork can be checked and exported as
    /// CSV.
    /// </summary>
    private static UIElement SantiyeM(Uygulama app, Kayit proje)
    {
        long pid = proje.Id;
        string otuzGunOnce = Tr.TarihEkle(Tr.Bugun(), -30);
        // People qualify if they are active and assigned to the project, or if they have a
        // timesheet line with more than zero days on this project in the last 30 days; UNION
        // removes duplicates so someone in both sets appears once.
        List<long> personelIdleri = app.Db.KolonTam(
            "SELECT `id` FROM `personel` WHERE `aktif` = 1 AND `proje_id` = ? UNION " +
            "SELECT DISTINCT k.`personel_id` FROM `puantaj_kalem` k JOIN `puantaj` p ON p.`id` = k.`puantaj_id` " +
            "WHERE p.`proje_id` = ? AND p.`tarih` >= ? AND k.`gun` > 0", pid, pid, otuzGunOnce);

        List<object[]> satirlar = [];
        List<long> kayitIdleri = [];
        List<IReadOnlyList<object?>> csv = [];
        int eksikSayisi = 0;
        foreach (long id in personelIdleri)
        {
            Kayit? k = app.Bul("personel", id);
            // Ids whose personnel record cannot be loaded are skipped before anything is added,
            // which keeps kayitIdleri aligned with the table rows.
            if (k is null) continue;
            string uyari = CashFlow.UstaUyari(k);
            // eksikSayisi counts people for whom UstaUyari returns any text, and it feeds the card
            // title.
            if (uyari.Length > 0) eksikSayisi++;
            string tckn = k.Metin("tckn");
            // The on-screen ID is masked when it has six or more characters: the first three and
            // last three stay, with five stars between them. Shorter values are shown as they are,
            // and an empty value shows "—".
            satirlar.Add(
            [
                k.Metin("ad_soyad"), tckn.Length >= 6 ? tckn[..3] + "*****" + tckn[^3..] : (tckn.Length > 0 ? tckn : "—"),
                app.Goster("personel", "gorev", k["gorev"]), k.Metin("meslek"), k.Metin("usta_yetki_belge_no"),
                Tr.TarihBicim(k["usta_belge_bitis"]), Tr.TarihBicim(k["saglik_raporu_bitis"]), Tr.TarihBicim(k["isg_egitim_bitis"]),
                uyari.Length > 0 ? Ui.Rozet(uyari, "kirmizi", true) : Ui.Rozet("Hazır", "yesil", true),
            ]);
            kayitIdleri.Add(id);
            // The CSV row carries the unmasked ID and the status as plain text instead of a badge.
            csv.Add([k.Metin("ad_soyad"), tckn, app.Goster("personel", "gorev", k["gorev"]), k.Metin("meslek"),
                k.Metin("usta_yetki_belge_no"), Tr.TarihBicim(k["usta_belge_bitis"]), Tr.TarihBicim(k["saglik_raporu_bitis"]),
                Tr.TarihBicim(k["isg_egitim_bitis"]), uyari.Length > 0 ? uyari : "Hazır"]);
        }

        Button disari = Ui.Buton("CSV indir", "hayalet", "indir", () => DisaAktar.Tablo(app, "santiye-m-usta-listesi-" + Tr.KisaAdYap(proje.Metin("ad"), "-"), "Şantiye-M",
            ["Ad Soyad", "TC Kimlik No", "Görev", "Meslek", "Usta / MYK belge no", "Belge geçerlilik", "Sağlık raporu", "İSG eğitimi", "Durum"], csv));

        TabloGorunumu liste = Ui.Tablo(
        [
            new TabloSutunu("Ad soyad", Genislik: "1.5*"), new TabloSutunu("TCKN"), new TabloSutunu("Görev"), new TabloSutunu("Meslek", Genislik: "*"),
            new TabloSutunu("Belge no", Genislik: "*"), new TabloSutunu("Belge geçerlilik"), new TabloSutunu("Sağlık raporu"), new TabloSutunu("İSG eğitimi"),
            new TabloSutunu("Durum", Genislik: "1.6*"),
        ], satirlar, satirTiklandi: i => Gezgin.Ac("personel", kayitIdleri[i]), bos: "Bu şantiyede son 30 günde çalışan personel yok.");

        return Ui.Dikey(16,
            Ui.Uyari("Şantiye Şefleri Yönetmeliği değişikliğiyle şantiyede çalışan ustaların Şantiye-M uygulamasına kaydı ve elektronik şantiye defteri kademeli olarak zorunlu hâle geliyor. Bu liste kayda hazırlık içindir; program Şantiye-M'e doğrudan bağlanmaz.", "bilgi"),
            Ui.Kart(liste, "Şantiyedeki personel (" + satirlar.Count + " kişi, " + eksikSayisi + " eksik belgeli)", disari));
    }

    /// <summary>
    /// One diary report together with its prebuilt display texts, shared by the table, the CSV and
    /// the printed document.
    /// </summary>
    private sealed record DefterSatiri(Kayit Rapor, string Hava, string Calisma, string Ekipler, string Imalat);

    /// <summary>
    /// Loads at most 400 reports in the range, earliest first, so a range with more loses the
    /// latest ones. Each report's line items are flattened into team and work texts, and the out
    /// parameter counts reports marked "calisilmadi".
    /// </summary>
    private static List<DefterSatiri> DefterVerisi(Uygulama app, long pid, string bas, string bit, out int calisilmayan)
    {
        List<Kayit> raporlar = app.Listele("gunluk_rapor", new Kosul { ["proje_id"] = pid, ["tarih >="] = bas, ["tarih <="] = bit }, "tarih ASC", limit: 400);
        List<DefterSatiri> veri = [];
        calisilmayan = 0;
        foreach (Kayit r in raporlar)
        {
            List<string> ekipler = [], imalatlar = [];
            foreach (Kayit k in app.Kalemler("gunluk_rapor", r.Id))
            {
                // The team label is "Kendi ekip" for own crews, the subcontractor's display name
                // when tasaron_id is set, and otherwise the generic "Taşeron".
                string? ekip = k.Metin("ekip_turu") == "kendi_ekip" ? "Kendi ekip" : !k.Bos("tasaron_id") ? app.GorunumAdi("cari", k.Tam("tasaron_id")) : "Taşeron";
                ekipler.Add(ekip + ": " + k.Tam("kisi_sayisi") + " kişi");
                // A line counts as work done only when it has a positive quantity or a
                // description; lines with staff counts only add to the team text.
                if (k.Ondalik("miktar") > 0 || !k.Bos("is_tanimi"))
                {
                    string imalat = !k.Bos("is_tanimi") ? k.Metin("is_tanimi") : !k.Bos("butce_kalem_id") ? app.GorunumAdi("butce_kalem", k.Tam("butce_kalem_id")) : string.Empty;
                    // The work text prefers the description, then the budget item name. The
                    // block/floor goes in parentheses, and the quantity is appended with a unit
                    // label only when the unit code exists in Birimler. Trim removes the leading
                    // space left when the name is empty.
                    imalatlar.Add((imalat + (!k.Bos("blok_kat") ? " (" + k.Metin("blok_kat") + ")" : string.Empty) +
                        (k.Ondalik("miktar") > 0 ? " " + Tr.SayiKisa(k["miktar"], 2) + " " + (CashFlow.Birimler.TryGetValue(k.Metin("birim"), out string? birim) ? birim : String.Empty) : String.Empty)).Trim());
                }
            }
            if (r.Metin("calisma_durumu") == "calisilmadi") calisilmayan++;
            // Temperature is appended only when the field is not null, so a missing reading leaves
            // just the weather label.
            string hava = app.Goster("gunluk_rapor", "hava", r["hava"]) + (r["sicaklik"] is not null ? " " + r.Metin("sicaklik") + "°C" : String.Empty);
            veri.Add(new DefterSatiri(r, hava, app.Goster("gunluk_rapor", "calisma_durumu", r["calisma_durumu"]), String.Join("; ", ekipler), String.Join("; ", imalatlar)));
        }
        return veri;
    }

    private static UIElement Defter(Uygulama app, SayfaBaglami b, Kayit proje)
    {
        string bugun = Tr.Bugun();
        // The range defaults to the start of the month through today.
        string bas = Alan.TarihCoz(CashFlow.Metin(b.Al("bas"))) ?? Tr.AyBasi();
        string bit = Alan.TarihCoz(CashFlow.Metin(b.Al("bit"))) ?? bugun;
        // A reversed range is swapped instead of returning nothing; this relies on both values
        // comparing correctly as ordinal text.
        if (CashFlow.CompareOrdinalText(bit, bas) < 0) (bas, bit) = (bit, bas);

        List<DefterSatiri> veri = DefterVerisi(app, proje.Id, bas, bit, out int calisilmayan);
        List<object[]> satirlar = veri.Select<DefterSatiri, object[]>(d =>
            [
                Tr.TarihBicim(d.Rapor["tarih"]), d.Hava, d.Calisma, d.Rapor.Tam("calisan_toplam").ToString(Inv),
                d.Ekipler, d.Imalat,
                d.Rapor.Metin("olay_turu") != "yok" ? YkArayuz.SecimRozeti(app, "gunluk_rapor", "olay_turu", d.Rapor["olay_turu"]) : null,
                YkArayuz.SecimRozeti(app, "gunluk_rapor", "onay_durumu", d.Rapor["onay_durumu"]),
            ]).ToList();

        // ParseExact expects bas and bit to hold yyyy-MM-dd text.
        TarihAlani basGirdi = Ui.Tarih(null, DateTime.ParseExact(bas, "yyyy-MM-dd", Inv));
        basGirdi.Width = 150;
        TarihAlani bitGirdi = Ui.Tarih(null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv));
        bitGirdi.Width = 150;
        Button uygula = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // A cleared date picker keeps the current bound. The other parameters are left
            // untouched, so the project and the tab survive the refresh.
            b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
            b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
            b.Yenile();
        });
        Button csv = Ui.Buton("CSV", "hayalet", "indir", () => DisaAktar.Tablo(app, "santiye-defteri-" + Tr.KisaAdYap(proje.Metin("ad"), "-") + "-" + bas + "-" + bit, "Şantiye defteri",
            ["Tarih", "Hava", "Sıcaklık", "Çalışma", "Çalışan", "Ekipler", "İmalatlar", "Yapılan işler", "Olay", "Olay açıklaması", "Ziyaretçi", "Durum"],
            veri.Select<DefterSatiri, IReadOnlyList<object?>>(d =>
                [
                    Tr.TarihBicim(d.Rapor["tarih"]), app.Goster("gunluk_rapor", "hava", d.Rapor["hava"]), d.Rapor.Metin("sicaklik"), d.Calisma,
                    d.Rapor.Tam("calisan_toplam"), d.Ekipler, d.Imalat, d.Rapor.Metin("yapilan_isler"),
                    app.Goster("gunluk_rapor", "olay_turu", d.Rapor["olay_turu"]), d.Rapor.Metin("olay_aciklama"),
                    d.Rapor.Metin("ziyaretci"), app.Goster("gunluk_rapor", "onay_durumu", d.Rapor["onay_durumu"]),
                ]).ToList()));
        // The printed document is built only on click, and DefterBelgesi reloads the rows itself
        // for the same range.
        Button yazdir = Ui.Buton("Yazdır", "hayalet", "yazdir", () => DisaAktar.Pdf(app, DefterBelgesi(app, proje, bas, bit), "Şantiye günlüğü özeti - " + proje.Metin("ad") + " - " + bit));

        // Counts working days without a report, from bas up to the earlier of bit and today, so
        // future days are never counted as missing. Sundays (ISO day 7) are skipped. For example,
        // a full Monday–Sunday week with reports only on Monday and Tuesday gives 4.
        int raporsuzIs = 0;
        // Report dates are matched by exact text against yyyy-MM-dd strings built in the loop
        // below.
        HashSet<string> raporlu = veri.Select(d => d.Rapor.Metin("tarih")).ToHashSet(StringComparer.Ordinal);
        // Ordinal comparison of yyyy-MM-dd strings follows calendar order, which is what ends the
        // loop.
        for (DateTime t = DateTime.ParseExact(bas, "yyyy-MM-dd", Inv); string.CompareOrdinal(t.ToString("yyyy-MM-dd", Inv), CashFlow.EnKucuk(bit, bugun)) <= 0; t = t.AddDays(1))
            if (Tr.IsoGun(t) < 7 && !raporlu.Contains(t.ToString("yyyy-MM-dd", Inv))) raporsuzIs++;

        TextBlock donem = Ui.Yazi("Dönem", false, 13, true, false);
        donem.VerticalAlignment = VerticalAlignment.Center;
        UIElement filtreSatiri = YkArayuz.Dugmeler(donem, basGirdi, bitGirdi, uygula, csv, yazdir);

        EsitIzgara kartlar = Ui.Izgara(
        [
            Ui.Istatistik("Rapor", veri.Count.ToString(Inv), "belge", "mavi"),
            Ui.Istatistik("Raporu eksik iş günü", raporsuzIs.ToString(Inv), "uyari", raporsuzIs > 0 ? "kirmizi" : "yesil", "Pazar hariç"),
            Ui.Istatistik("Çalışılmayan gün", calisilmayan.ToString(Inv), "gunes", "sari", "Hava / tatil"),
            Ui.Istatistik("Olay kaydı", veri.Count(d => d.Rapor.Metin("olay_turu") != "yok").ToString(Inv), "kalkan", "turuncu"),
        ], 4, 16, 200);

        TabloGorunumu liste = Ui.Tablo(
        [
            new TabloSutunu("Tarih"), new TabloSutunu("Hava"), new TabloSutunu("Çalışma"), new TabloSutunu("Kişi", true),
            new TabloSutunu("Ekipler", Genislik: "2*", Kesilsin: true), new TabloSutunu("İmalatlar", Genislik: "2.4*", Kesilsin: true),
            new TabloSutunu("Olay"), new TabloSutunu("Durum"),
        ], satirlar, satirTiklandi: i => Gezgin.Ac("gunluk_rapor", veri[i].Rapor.Id), bos: "Bu dönemde günlük rapor yok.");

        return Ui.Dikey(16,
            Ui.Kart(filtreSatiri, null, null, null, new Thickness(16, 12, 16, 8)),
            kartlar,
            Ui.Kart(liste, "Günlük raporlar (" + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit) + ")"));
    }

    /// <summary>
    /// Builds the printable summary dated at the range's end. It contains a header box with permit,
    /// inspection firm and period, the report table, notes, and two signature blocks.
    /// </summary>
    private static BelgeYazici DefterBelgesi(Uygulama app, Kayit proje, string bas, string bit)
    {
        List<DefterSatiri> veri = DefterVerisi(app, proje.Id, bas, bit, out int calisilmayan);
        BelgeYazici belge = BelgeServisi.Yazici(app, "Şantiye günlüğü özeti", proje.Metin("ad"), null, DateTime.ParseExact(bit, "yyyy-MM-dd", Inv));
        belge.Kutu(proje.Metin("ad"),
        [
            "Ruhsat no: " + proje.Metin("yapi_ruhsat_no") + " · Yapı denetim: " + proje.Metin("yapi_denetim_firmasi") +
            " · Dönem: " + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit),
        ]);
        BelgeServisi.TabloYaz(belge, ["Tarih", "Hava", "Çalışma", "Kişi", "Ekipler", "İmalatlar", "Olay", "Durum"],
            veri.Select<DefterSatiri, IReadOnlyList<string>>(d =>
            [
                Tr.TarihBicim(d.Rapor["tarih"]), d.Hava, d.Calisma, d.Rapor.Tam("calisan_toplam").ToString(Inv),
                d.Ekipler, d.Imalat,
                d.Rapor.Metin("olay_turu") != "yok" ? app.Goster("gunluk_rapor", "olay_turu", d.Rapor["olay_turu"]) : string.Empty,
                app.Goster("gunluk_rapor", "onay_durumu", d.Rapor["onay_durumu"]),
            ]).ToList(), new[] { 3 });
        // An empty range gets an explicit note; the summary note with the counts is always added.
        if (veri.Count == 0) belge.Not("Rapor yok.");
        belge.Not("Elektronik şantiye defterine aktarım için hazırlanmış özettir. " + veri.Count + " rapor, " + calisilmayan + " çalışılmayan gün.");
        belge.Imzalar([new Imza("Şantiye şefi"), new Imza("Yapı denetim")]);
        return belge;
    }

    /// <summary>
    /// Shows the project's registration fields and its time-limited documents.
    /// </summary>
    private static UIElement Belgeler(Uygulama app, Kayit proje)
    {
        long pid = proje.Id;
        Kosul kosul = new();
        // The condition is raw text so that company-wide documents with a null proje_id are
        // included alongside this project's; the id is written as an invariant-formatted number.
        kosul.Add("(`proje_id` = " + pid.ToString(Inv) + " OR `proje_id` IS NULL)");
        // Ordering by gecerlilik_bitis ascending puts the soonest expiring documents first.
        List<Kayit> belgeler = app.Listele("resmi_belge", kosul, "gecerlilik_bitis ASC");
        List<object[]> satirlar = belgeler.Select<Kayit, object[]>(belge =>
            [
                app.Goster("resmi_belge", "belge_turu", belge["belge_turu"]), belge.Metin("belge_numarasi"),
                !belge.Bos("proje_id") ? "Proje" : "Firma geneli",
                belge.Metin("veren_kurum"), Tr.TarihBicim(belge["gecerlilik_bitis"]),
                YkArayuz.SecimRozeti(app, "resmi_belge", "durum", belge["durum"]),
            ]).ToList();

        // The site chief is shown as a link, with the phone appended when present; the value stays
        // null when no chief is set or the record is not found.
        Kayit? sefKaydi = !proje.Bos("santiye_sefi_id") ? app.Bul("personel", proje.Tam("santiye_sefi_id")) : null;
        object? sefDeger = sefKaydi is null ? null : Ui.Yatay(6, YkArayuz.Link("personel", sefKaydi.Id, sefKaydi.Metin("ad_soyad")),
            Ui.Yazi(!sefKaydi.Bos("telefon") ? "· " + Tr.TelefonBicim(sefKaydi.Metin("telefon")) : string.Empty, true, 12.5, false, false));
        EsitIzgara alanlar = Ui.TanimListesi(
        [
            new("Yapı ruhsatı", (proje.Metin("yapi_ruhsat_no") + (!proje.Bos("ruhsat_tarihi") ? " · " + Tr.TarihBicim(proje["ruhsat_tarihi"]) : string.Empty)).Trim()),
            new("Yapı sınıfı", proje.Metin("yapi_sinifi")), new("Yapı denetim firması", proje.Metin("yapi_denetim_firmasi")),
            new("SGK işyeri sicil no", proje.Metin("sgk_isyeri_sicil_no")), new("Şantiye şefi", sefDeger), new("İskân", Tr.TarihBicim(proje["iskan_tarihi"])),
        ], 3);

        // The add button exists only for users with write permission on resmi_belge, and the new
        // record is prefilled with this project's id.
        UIElement? ekle = app.Kimlik.Izin("resmi_belge", "yaz") ? Ui.Buton("Yeni belge", "ikincil", "ekle", () => Gezgin.YeniKayit("resmi_belge", new { proje_id = pid })) : null;
        // Row clicks index belgeler, which has the same order as satirlar.
        TabloGorunumu liste = Ui.Tablo(
        [
            new TabloSutunu("Belge", Genislik: "2*"), new TabloSutunu("No", Genislik: "*"), new TabloSutunu("Kapsam"),
            new TabloSutunu("Veren kurum", Genislik: "1.6*"), new TabloSutunu("Geçerlilik"), new TabloSutunu("Durum"),
        ], satirlar, satirTiklandi: i => Gezgin.Ac("resmi_belge", belgeler[i].Id), bos: "Kayıtlı belge yok.");

        return Ui.Dikey(16,
            Ui.Kart(alanlar, "Projenin resmi bilgileri"),
            Ui.Kart(liste, "Süreli belgeler (YAMBİS, ruhsat, periyodik kontrol, sigorta)", ekle));
    }
}
