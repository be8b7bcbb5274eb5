/*
 * Builds the site supervisor's daily entry page for one project and one date. Ciz resolves the
 * project, clamps the date so it is never after today and loads that day's report, timesheet and
 * pending orders once. It then stacks a selector bar and four cards, one each for the report, the
 * timesheet, deliveries and material requests. Each section keeps its form controls in local lists
 * or records captured by its button lambdas. On click, a lambda reads the controls back, builds a
 * header Kayit with line Kayits, saves it through app.Kaydet, shows a notice, announces it with
 * KayitIslemleri.Duyur and calls b.Yenile.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CY.Arayuz;
using CY.Veri;

namespace YapiKasa;

/// <summary>Şantiye Görevlisi günlük giriş akışı: rapor → puantaj → malzeme teslim → hızlı talep.</summary>
public static class SantiyeSayfasi
{
    /// <summary>Ekip satırındaki seçim alanları.</summary>
    private sealed record EkipSatiri(
        SecimAlani Tur, SecimAlani Tasaron, SayiAlani Kisi, MetinAlani BlokKat,
        SecimAlani Kalem, MetinAlani Is, SayiAlani Miktar, SecimAlani Birim, long? KayitId);

    /// <summary>
    /// Holds one person's timesheet state for the current render. Durum is changed by the radio
    /// segments in KisiKutusu. MesaiAlani and NotAlani are set only when KisiKutusu draws the row,
    /// so the save lambda treats a null MesaiAlani as a row that was never shown.
    /// </summary>
    private sealed class KisiSatiri
    {
        public long PersonelId;
        public string Durum = "tam";
        public decimal? Mesai;
        public string? Not;
        public SayiAlani? MesaiAlani;
        public MetinAlani? NotAlani;
    }

    /// <summary>
    /// Invariant culture, so ids and yyyy-MM-dd dates are written and parsed without
    /// locale-specific separators or digits.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Status code, label and brush resource key for each timesheet segment, in display order. Only
    /// "tam" and "yarim" get their own counters in PuantajBolumu; the other three are counted
    /// together as "diger".
    /// </summary>
    private static readonly (string Kod, string Ad, string Renk)[] KisiDurumlari =
    [
        ("tam", "Tam", "OkBrush"),
        ("yarim", "Yarım", "WarnBrush"),
        ("gelmedi", "Gelmedi", "DangerBrush"),
        ("izinli", "İzinli", "MutedBrush"),
        ("raporlu", "Raporlu", "MutedBrush"),
    ];

    /// <summary>
    /// Returns either an empty-state card, when no project resolves, or a SayfaIcerigi whose title
    /// carries the project name and whose subtitle carries the long date.
    /// </summary>
    public static object? Ciz(Uygulama app, SayfaBaglami b)
    {
        // The project id comes from the "proje" parameter. When that parameter is absent and the
        // page context entity is "proje", the "id" parameter is used instead.
        Kayit? proje = CashFlow.SeciliProje(app, b.Al("proje") ?? (b.Varlik == "proje" ? b.Al("id") : null), true);
        if (proje is null)
        {
            return Ui.Kart(Ui.Bos("Size atanmış aktif şantiye yok. Yöneticiniz proje kartında «Sahadan giriş yapan kullanıcı» olarak sizi seçmelidir.", "baret"));
        }

        long pid = proje.Id;
        string bugun = Tr.Bugun();
        // An unparsable or missing "tarih" parameter falls back to today.
        string tarih = Alan.TarihCoz(CashFlow.Metin(b.Al("tarih"))) ?? bugun;
        // An ordinal string comparison is valid here because both values are yyyy-MM-dd, where
        // text order matches date order. A future date is pulled back to today, so entries cannot
        // be made ahead of time.
        if (CashFlow.CompareOrdinalText(tarih, bugun) > 0)
        {
            tarih = bugun;
        }

        // Only the first matching row is read, so one report per project and date is assumed. The
        // timesheet query on the next line follows the same rule.
        Kayit? rapor = app.Listele("gunluk_rapor", new Kosul { ["proje_id"] = pid, ["tarih"] = tarih }, null, 1).FirstOrDefault();
        Kayit? puantaj = app.Listele("puantaj", new Kosul { ["proje_id"] = pid, ["tarih"] = tarih }, null, 1).FirstOrDefault();
        // At most 20 orders in the three in-progress statuses, earliest need date first. The same
        // list feeds both the badge count and TeslimBolumu, so the two always agree.
        List<Kayit> bekleyenSiparis = app.Listele("malzeme_siparis", new Kosul
        {
            ["proje_id"] = pid,
            ["durum"] = new[] { "onaylandi", "siparis_verildi", "kismi_teslim" },
        }, "ihtiyac_tarihi ASC", 20);

        // Üst çubuk — proje + tarih
        SecimAlani projeSecim = Ui.Secim(null, YkForm.Secenekler(CashFlow.Projeler(app, true)), pid.ToString(Inv));
        projeSecim.Width = 320;
        // ParseExact cannot fail here, because tarih is either today or a date that TarihCoz has
        // already resolved.
        TarihAlani tarihSecim = Ui.Tarih(null, DateTime.ParseExact(tarih, "yyyy-MM-dd", Inv));
        tarihSecim.Width = 160;
        // Stops the picker at today, matching the clamp applied to tarih above.
        tarihSecim.Secici.DisplayDateEnd = Saat.Bugun;
        Button btnAra = Ui.Buton("Aç", "ikincil", "ara", () =>
        {
            // A result of 0 means nothing usable was selected, so the current project is kept.
            long yeniProje = CashFlow.ParseId(projeSecim.SeciliDeger);
            if (yeniProje == 0)
            {
                yeniProje = pid;
            }
            string yeniTarih = tarihSecim.Deger?.ToString("yyyy-MM-dd", Inv) ?? tarih;
            // Clearing first drops every other parameter, such as an entity "id", so that only the
            // new project and date remain for Ciz to read through b.Al.
            b.Parametreler.Clear();
            b.Parametreler["proje"] = yeniProje.ToString(Inv);
            b.Parametreler["tarih"] = yeniTarih;
            b.Yenile();
        });

        WrapPanel secimBar = new();
        foreach (UIElement oge in new UIElement[] { projeSecim, tarihSecim, btnAra })
        {
            if (oge is FrameworkElement fe)
            {
                fe.Margin = new Thickness(0, 3, 10, 3);
            }
            secimBar.Children.Add(oge);
        }

        WrapPanel durumRozetleri = new() { Margin = new Thickness(0, 4, 0, 0) };
        // Status badges for this date. The report and timesheet badges turn green once a record
        // exists. The order badge turns orange whenever the pending list is non-empty.
        foreach (UIElement oge in new UIElement[]
        {
            rapor is not null ? Ui.Rozet("Rapor girildi", "yesil") : Ui.Rozet("Rapor yok", "kirmizi"),
            puantaj is not null ? Ui.Rozet("Puantaj girildi", "yesil") : Ui.Rozet("Puantaj yok", "kirmizi"),
            Ui.Rozet(bekleyenSiparis.Count + " bekleyen teslim", bekleyenSiparis.Count > 0 ? "turuncu" : "gri"),
        })
        {
            if (oge is FrameworkElement fe)
            {
                fe.Margin = new Thickness(0, 0, 8, 0);
            }
            durumRozetleri.Children.Add(oge);
        }

        // ——— 1) GÜNLÜK RAPOR ———
        Border raporBolumu = Ui.Kart(RaporBolumu(app, b, proje, tarih, rapor), "1 · Günlük rapor");

        // ——— 2) PUANTAJ ———
        Border puantajBolumu = Ui.Kart(PuantajBolumu(app, b, proje, tarih, puantaj), "2 · Puantaj");

        // ——— 3) MALZEME TESLİM ———
        Border teslimBolumu = Ui.Kart(TeslimBolumu(app, b, proje, bekleyenSiparis), "3 · Bekleyen malzeme teslimleri");

        // ——— 4) HIZLI MALZEME TALEBİ ———
        Border talepBolumu = Ui.Kart(TalepBolumu(app, b, proje), "4 · Hızlı malzeme talebi");

        // Hızlı geçiş çipleri — sayfada ilerlerken hedef başlığa tek tıkla kaydırır
        bool ilk = true;
        // The jump links are appended to the same panel as the badges. A dot separator goes before
        // every link except the first, and only the first link gets the extra left margin of 4.
        foreach ((string ad, FrameworkElement hedef) in new (string Ad, FrameworkElement Oge)[]
        {
            ("Rapor", raporBolumu),
            ("Puantaj", puantajBolumu),
            ("Teslim", teslimBolumu),
            ("Talep", talepBolumu),
        })
        {
            if (!ilk)
            {
                TextBlock ayrac = Ui.Yazi("·", true, 13);
                ayrac.VerticalAlignment = VerticalAlignment.Center;
                ayrac.Margin = new Thickness(0, 0, 6, 0);
                durumRozetleri.Children.Add(ayrac);
            }
            // The lambda captures this iteration's hedef, so each link scrolls to its own card.
            Button baglanti = Ui.Baglanti(ad, () => hedef.BringIntoView());
            baglanti.Margin = new Thickness(ilk ? 4 : 0, 0, 6, 0);
            baglanti.VerticalAlignment = VerticalAlignment.Center;
            durumRozetleri.Children.Add(baglanti);
            ilk = false;
        }

        // Body layout: the selector card first, then the four sections in workflow order, spaced
        // 16 apart.
        Yigin govde = Ui.Dikey(16,
            Ui.Kart(Ui.Dikey(6, secimBar, durumRozetleri), null, null, null, new Thickness(16, 12, 16, 12)),
            raporBolumu,
            puantajBolumu,
            teslimBolumu,
            talepBolumu);

        return new SayfaIcerigi(govde, "Şantiye — " + proje.Metin("ad")) { AltBaslik = Tr.TarihUzun(tarih, true) };
    }

    // ----------------------------------------------------------------- rapor

    private static UIElement RaporBolumu(Uygulama app, SayfaBaglami b, Kayit proje, string tarih, Kayit? rapor)
    {
        // The report form reuses an existing report's lines or copies the previous report as a
        // template, and SaveReport writes the header and non-blank lines in a single Kaydet call.
        long pid = proje.Id;
        // Passed as the last argument to each crew's person-count field.
        const decimal kisiMaks = 500m; // günde bir ekiple girilebilecek kişi sayısı üst sınırı

        // Ofis onayladıysa düzenletme yok — uyarı + görüntüleme düğmesi
        if (rapor is not null && rapor.Metin("onay_durumu") == "onaylandi" && CashFlow.Rol(app) != "yonetici")
        {
            long rid = rapor.Id;
            return Ui.Dikey(10,
                Ui.Uyari("Bu tarihin raporu ofis tarafından onaylandı.", "basari"),
                YkArayuz.Dugmeler(Ui.Buton("Raporu görüntüle", "ikincil", "goz", () => Gezgin.Ac("gunluk_rapor", rid))));
        }

        // Contractor options list active "tasaron" accounts by title. Budget item options list
        // only this project's items, sorted by code and labelled "kod ad".
        List<Kayit> taseronlar = app.Listele("cari", new Kosul { ["tur"] = "tasaron", ["aktif"] = 1 }, "unvan ASC");
        List<SecimOgesi> taseronSecenek = taseronlar.Select(c => new SecimOgesi(c.Id.ToString(Inv), c.Metin("unvan"))).ToList();
        List<SecimOgesi> kalemSecenek = app.Db.Satirlar(
            "SELECT `id`, `kod`, `ad`, `birim` FROM `butce_kalem` WHERE `proje_id` = ? ORDER BY `kod`", pid)
            .Select(k => new SecimOgesi(k.Id.ToString(Inv), k.Metin("kod") + " " + k.Metin("ad"))).ToList();

        // Field definitions supply the option lists for weather, work status and incident type.
        OrderedDictionary<string, AlanTanim> alanlar = app.Varlik("gunluk_rapor").Alanlar;

        // Formu doldur — önceki gün şablonu sadece yeni günde, bir kez
        List<Kayit> kalemKaynak = [];
        bool sablon = false;
        // An existing report loads its own lines, including their ids, so saving updates those
        // lines instead of adding new ones.
        if (rapor is not null)
        {
            kalemKaynak.AddRange(app.Kalemler("gunluk_rapor", rapor.Id));
        }
        else
        {
            // With no report for this date, the latest earlier report serves as a template. Its
            // lines are copied without id or miktar, so the crews carry over but quantities must
            // be entered again, and the copies are saved as new lines. sablon only becomes true if
            // that report had at least one line.
            Kayit? onceki = app.Db.Satir(
                "SELECT `id` FROM `gunluk_rapor` WHERE `proje_id` = ? AND `tarih` < ? ORDER BY `tarih` DESC LIMIT 1", pid, tarih);
            if (onceki is not null)
            {
                foreach (Kayit k in app.Kalemler("gunluk_rapor", onceki.Id))
                {
                    kalemKaynak.Add(new Kayit
                    {
                        ["ekip_turu"] = k["ekip_turu"],
                        ["tasaron_id"] = k["tasaron_id"],
                        ["kisi_sayisi"] = k["kisi_sayisi"],
                        ["blok_kat"] = k["blok_kat"],
                        ["butce_kalem_id"] = k["butce_kalem_id"],
                        ["is_tanimi"] = k["is_tanimi"],
                        ["birim"] = k["birim"],
                    });
                    sablon = true;
                }
            }
        }

        // Sona iki boş satır
        kalemKaynak.Add(new Kayit());
        kalemKaynak.Add(new Kayit());

        // FieldOrDefault is a local function declared further down; C# allows calling it here. The
        // weather field defaults to "acik" when there is no report or the field is empty.
        SecimAlani hava = Ui.Secim("Hava", YkForm.Secenekler(alanlar["hava"].Secenekler), FieldOrDefault("hava", "acik"));
        SayiAlani sicaklik = Ui.Sayi("Sıcaklık", rapor?.OndalikVeyaNull("sicaklik"), 0, "°C");
        SecimAlani calisma = Ui.Secim("Çalışma", YkForm.Secenekler(alanlar["calisma_durumu"].Secenekler), FieldOrDefault("calisma_durumu", "tam_gun"));

        List<EkipSatiri> satirlar = [];
        Yigin ekipKutu = Ui.Dikey(10);
        foreach (Kayit k in kalemKaynak)
        {
            // The crew type defaults to "tasaron" when the source row has no value.
            SecimAlani tur = Ui.Secim("Ekip", new[]
            {
                new SecimOgesi("tasaron", "Taşeron"),
                new SecimOgesi("kendi_ekip", "Kendi ekibimiz"),
            }, k.Bos("ekip_turu") ? "tasaron" : k.Metin("ekip_turu"));
            SecimAlani tasaron = Ui.Secim("Taşeron", taseronSecenek, k.Bos("tasaron_id") ? null : k.Metin("tasaron_id"), "—");
            SayiAlani kisi = Ui.Sayi("Kişi", k.OndalikVeyaNull("kisi_sayisi"), 0, null, false, null, null, 0, kisiMaks);
            MetinAlani blokKat = Ui.Metin("Blok / kat", k.Metin("blok_kat"));
            SecimAlani kalem = Ui.Secim("İş kalemi", kalemSecenek, k.Bos("butce_kalem_id") ? null : k.Metin("butce_kalem_id"), "—");
            MetinAlani isAlani = Ui.Metin("Yapılan iş", k.Metin("is_tanimi"), "ör. 3. kat döşeme betonu");
            SayiAlani miktar = Ui.Sayi("Miktar", k.OndalikVeyaNull("miktar"), 2);
            miktar.SabitBasamak = false;
            miktar.Deger = k.OndalikVeyaNull("miktar");
            SecimAlani birim = Ui.Secim("Birim", YkForm.Secenekler(CashFlow.Birimler), k.Bos("birim") ? null : k.Metin("birim"), "—");
            // KayitId is null for template and blank rows, which marks them as inserts on save.
            satirlar.Add(new EkipSatiri(tur, tasaron, kisi, blokKat, kalem, isAlani, miktar, birim, k.TamVeyaNull("id")));

            ekipKutu.Children.Add(YkForm.Kutu(Ui.Form(
                (tur, AlanGenisligi.Ceyrek), (tasaron, AlanGenisligi.Ceyrek), (kisi, AlanGenisligi.Ceyrek), (blokKat, AlanGenisligi.Ceyrek),
                (kalem, AlanGenisligi.Yarim), (isAlani, AlanGenisligi.Yarim), (miktar, AlanGenisligi.Ceyrek), (birim, AlanGenisligi.Ceyrek)), 10));
        }

        MetinAlani yapilan = Ui.UzunMetin("Yapılan işler (özet)", rapor?.Metin("yapilan_isler"));
        MetinAlani malzemeNotu = Ui.UzunMetin("Gelen malzeme / ekipman notu", rapor?.Metin("gelen_malzeme_notu"));

        SecimAlani olay = Ui.Secim("Olay", YkForm.Secenekler(alanlar["olay_turu"].Secenekler), FieldOrDefault("olay_turu", "yok"));
        MetinAlani olayAciklama = Ui.UzunMetin("Olay açıklaması (iş kazası, ramak kala, denetim…)", rapor?.Metin("olay_aciklama"));
        MetinAlani ziyaretci = Ui.Metin("Ziyaretçi", rapor?.Metin("ziyaretci"));

        // For the two single photo slots, only the first chosen file is saved. The third picker
        // accepts several files, and they become attachments after the save.
        YkForm.DosyaSecici foto1 = new("Fotoğraf 1");
        YkForm.DosyaSecici foto2 = new("Fotoğraf 2");
        YkForm.DosyaSecici ekler = new("Diğer fotoğraflar", true);

        YkForm.HataKutusu hata = new();

        // Shared by both buttons. gonder=true marks the report "gonderildi". Otherwise the stored
        // status is kept, or "taslak" is used for a new report, so a plain Kaydet on a submitted
        // report leaves it "gonderildi".
        void SaveReport(bool gonder)
        {
            hata.Dene(() =>
            {
                // Repeats the approval lock at save time, using the same role rule as the
                // read-only view.
                if (rapor?.Metin("onay_durumu") == "onaylandi" && CashFlow.Rol(app) != "yonetici")
                {
                    throw new Hata("Bu rapor ofis tarafından onaylanmış; değiştirilemez.");
                }

                Kayit govde = new()
                {
                    ["proje_id"] = pid,
                    ["tarih"] = tarih,
                    ["hava"] = hava.SeciliDeger,
                    ["sicaklik"] = sicaklik.Deger,
                    ["calisma_durumu"] = calisma.SeciliDeger,
                    ["yapilan_isler"] = YkForm.MetinVeyaNull(yapilan.Deger),
                    ["gelen_malzeme_notu"] = YkForm.MetinVeyaNull(malzemeNotu.Deger),
                    ["olay_turu"] = olay.SeciliDeger ?? "yok",
                    ["olay_aciklama"] = YkForm.MetinVeyaNull(olayAciklama.Deger),
                    ["ziyaretci"] = YkForm.MetinVeyaNull(ziyaretci.Deger),
                    ["onay_durumu"] = gonder ? "gonderildi" : (rapor?.Metin("onay_durumu") is { Length: > 0 } d ? d : "taslak"),
                };
                // A photo field is only put into the header when a new file has been picked in
                // that slot.
                if (foto1.Dosyalar.Count > 0)
                {
                    govde["fotograf1"] = app.DosyaKaydet(foto1.Dosyalar[0], "gunluk_rapor");
                }
                if (foto2.Dosyalar.Count > 0)
                {
                    govde["fotograf2"] = app.DosyaKaydet(foto2.Dosyalar[0], "gunluk_rapor");
                }

                List<Kayit> kalemler = [];
                foreach (EkipSatiri s in satirlar)
                {
                    // A row counts as blank when its person count is not above 0, its work text is
                    // empty and its quantity is null. The two appended empty rows are skipped this
                    // way. A template row keeps its copied person count, so it is saved even
                    // without a quantity.
                    bool bos = s.Kisi.Deger is not > 0 && s.Is.Deger.Trim().Length == 0 && s.Miktar.Deger is null;
                    if (bos)
                    {
                        continue;
                    }
                    kalemler.Add(new Kayit
                    {
                        ["id"] = s.KayitId,
                        ["ekip_turu"] = s.Tur.SeciliDeger ?? "tasaron",
                        ["tasaron_id"] = CashFlow.ParseId(s.Tasaron.SeciliDeger) is not 0 and var taseron ? taseron : null,
                        ["kisi_sayisi"] = s.Kisi.Deger,
                        ["blok_kat"] = YkForm.MetinVeyaNull(s.BlokKat.Deger),
                        ["butce_kalem_id"] = CashFlow.ParseId(s.Kalem.SeciliDeger) is not 0 and var butceKalemId ? butceKalemId : null,
                        ["is_tanimi"] = YkForm.MetinVeyaNull(s.Is.Deger),
                        ["miktar"] = s.Miktar.Deger,
                        ["birim"] = s.Birim.SeciliDeger,
                    });
                }

                // A null rapor id creates a new report. The returned id is needed next, because
                // attachments can only be linked to a saved record.
                long id = app.Kaydet("gunluk_rapor", govde, rapor?.Id, kalemler);
                foreach (string dosya in ekler.Dosyalar)
                {
                    app.Ekler.Ekle("gunluk_rapor", id, dosya);
                }

                // The message is chosen from the status that was actually written, not from the
                // button flag.
                app.Bildir("basari", "Günlük rapor " + (Cevir.Metin(govde["onay_durumu"]) == "gonderildi" ? "kaydedildi ve ofise gönderildi." : "kaydedildi."));
                KayitIslemleri.Duyur("gunluk_rapor", id);
                b.Yenile();
            });
        }

        // Returns the default when there is no report or the field is empty, and the stored text
        // otherwise.
        string? FieldOrDefault(string alan, string? vars = null)
        {
            return rapor is null || rapor.Bos(alan) ? vars : rapor.Metin(alan);
        }

        Button btnKaydet = Ui.Buton("Kaydet", "ikincil", "kaydet", () => SaveReport(false));
        Button btnGonder = Ui.Buton("Kaydet ve ofise gönder", "ana", "gonder", () => SaveReport(true));

        // Ekip başlığı — şablondan kopyalandıysa ipucu
        Yigin ekipBaslik = Ui.Yatay(8, Ui.Baslik("Ekipler ve imalat", 3));
        // The hint only appears when lines were copied from an earlier report.
        if (sablon)
        {
            ekipBaslik.Children.Add(Ui.Ipucu("(son rapordan kopyalandı — miktarları girin)"));
        }

        return Ui.Dikey(12,
            hata,
            Ui.Form((hava, AlanGenisligi.Ucte), (sicaklik, AlanGenisligi.Ucte), (calisma, AlanGenisligi.Ucte)),
            ekipBaslik,
            ekipKutu,
            Ui.Form((yapilan, AlanGenisligi.Tam), (malzemeNotu, AlanGenisligi.Tam), (olay, AlanGenisligi.Yarim), (ziyaretci, AlanGenisligi.Yarim),
                (olayAciklama, AlanGenisligi.Tam), (foto1.Oge, AlanGenisligi.Ucte), (foto2.Oge, AlanGenisligi.Ucte), (ekler.Oge, AlanGenisligi.Ucte)),
            YkArayuz.Dugmeler(btnKaydet, btnGonder));
    }

    // ------------------------------------------------------------- puantaj

    private static UIElement PuantajBolumu(Uygulama app, SayfaBaglami b, Kayit proje, string tarih, Kayit? puantaj)
    {
        long pid = proje.Id;
        // Same lock rule as the report: an approved timesheet is read-only for every role except
        // "yonetici".
        bool kilit = puantaj is not null && puantaj.Metin("onay_durumu") == "onaylandi" && CashFlow.Rol(app) != "yonetici";

        // Birleştir: bugünkü puantaj → yoksa son puantajın kopyası (gelmeyenleri değiştir)
        OrderedDictionary<long, KisiSatiri> liste = [];
        if (puantaj is not null)
        {
            // An existing timesheet restores each person's status, hours and note.
            foreach (Kayit s in app.Kalemler("puantaj", puantaj.Id))
            {
                liste[s.Tam("personel_id")] = new KisiSatiri
                {
                    PersonelId = s.Tam("personel_id"),
                    Durum = s.Metin("durum"),
                    Mesai = s.OndalikVeyaNull("mesai_saat"),
                    Not = s.MetinVeyaNull("aciklama"),
                };
            }
        }
        else
        {
            // Without a timesheet for this date, the people from the latest earlier one are copied
            // with the default status "tam" and no hours or note.
            Kayit? onceki = app.Db.Satir(
                "SELECT `id` FROM `puantaj` WHERE `proje_id` = ? AND `tarih` < ? ORDER BY `tarih` DESC LIMIT 1", pid, tarih);
            if (onceki is not null)
            {
                foreach (Kayit s in app.Kalemler("puantaj", onceki.Id))
                {
                    liste[s.Tam("personel_id")] = new KisiSatiri { PersonelId = s.Tam("personel_id") };
                }
            }
            // Bu şantiyeye atanmış aktif personelden listede olmayanları ekle
            foreach (long pers in app.Db.KolonTam(
                "SELECT `id` FROM `personel` WHERE `proje_id` = ? AND `aktif` = 1 ORDER BY `ad_soyad`", pid))
            {
                if (!liste.ContainsKey(pers))
                {
                    liste[pers] = new KisiSatiri { PersonelId = pers };
                }
            }
        }

        // Maps personnel id to existing line id, so a saved line updates its own row. Added or
        // copied people get no entry and are inserted.
        Dictionary<long, long> mevcut = [];
        if (puantaj is not null)
        {
            foreach (Kayit s in app.Kalemler("puantaj", puantaj.Id))
            {
                mevcut[s.Tam("personel_id")] = s.Id;
            }
        }

        Yigin satirlar = Ui.Dikey(8);
        int tam = 0, yarim = 0, diger = 0;
        // Counts reflect statuses at render time and do not change as segments are clicked. For
        // example, 4 "tam" and 1 "gelmedi" give "Tam: 4 · Yarım: 0 · Diğer: 1". A person whose
        // record no longer exists is neither counted nor drawn, so they are also dropped on save.
        foreach ((long personelId, KisiSatiri s) in liste)
        {
            Kayit? p = app.Bul("personel", personelId);
            if (p is null)
            {
                continue;
            }

            if (s.Durum == "tam")
            {
                tam++;
            }
            else if (s.Durum == "yarim")
            {
                yarim++;
            }
            else
            {
                diger++;
            }

            satirlar.Children.Add(KisiKutusu(app, p, s, kilit));
        }

        // Listeye kişi ekle
        List<SecimOgesi> ekleSecenek = app.Listele("personel", new Kosul { ["aktif"] = 1 }, "ad_soyad ASC")
            .Where(p => !liste.ContainsKey(p.Id))
            .Select(p => new SecimOgesi(p.Id.ToString(Inv), p.Metin("ad_soyad") + " (" + app.Goster("personel", "gorev", p["gorev"]) + ")"))
            .ToList();

        // When locked, the rows are returned without the add field or the save button.
        if (kilit)
        {
            return Ui.Dikey(10, Ui.Uyari("Bu tarihin puantajı ofis tarafından onaylandı.", "basari"), satirlar);
        }

        SecimAlani ekle = Ui.Secim("Listeye kişi ekle (tam gün yazılır)", ekleSecenek, null, "—");

        YkForm.HataKutusu hata = new();

        Button btnKaydet = Ui.Buton("Puantajı kaydet", "ana", "kaydet", () => hata.Dene(() =>
        {
            List<Kayit> kalemler = [];
            foreach ((long personelId, KisiSatiri s) in liste)
            {
                // Skips people whose row was never drawn, as explained at KisiSatiri.
                if (s.MesaiAlani is null)
                {
                    continue;
                }
                kalemler.Add(new Kayit
                {
                    ["id"] = mevcut.TryGetValue(personelId, out long kid) ? kid : null,
                    ["personel_id"] = personelId,
                    ["durum"] = CashFlow.PuantajDurum.ContainsKey(s.Durum) ? s.Durum : "tam",
                    ["mesai_saat"] = s.MesaiAlani.Deger,
                    ["aciklama"] = YkForm.MetinVeyaNull(s.NotAlani?.Deger),
                });
            }
            long ekleId = CashFlow.ParseId(ekle.SeciliDeger);
            if (ekleId != 0)
            {
                // The person picked in the add field goes in as a new "tam" line with no hours.
                kalemler.Add(new Kayit { ["personel_id"] = ekleId, ["durum"] = "tam" });
            }

            // A null puantaj id creates the timesheet. One header exists per project and date, and
            // the lines go in with it.
            app.Kaydet("puantaj", new Kayit { ["proje_id"] = pid, ["tarih"] = tarih }, puantaj?.Id, kalemler);
            app.Bildir("basari", "Puantaj kaydedildi (" + kalemler.Count + " kişi). Ofis onayından sonra işçilik gideri yazılır.");
            KayitIslemleri.Duyur("puantaj", 0);
            b.Yenile();
        }));

        Yigin govde = Ui.Dikey(10, hata);
        if (satirlar.Children.Count > 0)
        {
            govde.Children.Add(Ui.Ipucu((puantaj is not null ? "Bugünkü puantaj." : "Son puantaj listesi kopyalandı; gelmeyenleri işaretleyin.")
                + " Tam: " + tam + " · Yarım: " + yarim + " · Diğer: " + diger));
            govde.Children.Add(satirlar);
        }
        else
        {
            govde.Children.Add(Ui.Bos("Bu şantiyeye atanmış personel yok; aşağıdan ekleyin.", "kullanicilar"));
        }
        govde.Children.Add(Ui.Form((ekle, AlanGenisligi.Yarim)));
        govde.Children.Add(YkArayuz.Dugmeler(btnKaydet));
        return govde;
    }

    /// <summary>Tek personelin puantaj satırı: ad, görev, durum ve saat/not.</summary>
    private static Border KisiKutusu(Uygulama app, Kayit p, KisiSatiri s, bool kilit)
    {
        // Passed as the upper argument of the hours field.
        const int mesaiMaks = 16;
        Grid satir = new();
        // Three proportional columns: name (1.3), status segments (2) and hours/note (1.2).
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        satir.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });

        // Ad + görev + usta rozeti
        StackPanel adSatiri = new() { VerticalAlignment = VerticalAlignment.Center };
        adSatiri.Children.Add(Ui.Yazi(p.Metin("ad_soyad"), false, 13, true));
        adSatiri.Children.Add(Ui.Yazi(app.Goster("personel", "gorev", p["gorev"])
            + (p.Bos("meslek") ? string.Empty : " · " + p.Metin("meslek")), true, 11.8));
        // A warning badge is added only when UstaUyari returns non-empty text.
        string? ustaUyari = CashFlow.UstaUyari(p);
        if (ustaUyari?.Length > 0)
        {
            Border rozet = Ui.Rozet(ustaUyari, "kirmizi");
            rozet.Margin = new Thickness(0, 4, 0, 0);
            adSatiri.Children.Add(rozet);
        }
        satir.Children.Add(adSatiri);

        // Segmentli durum — yeşil "Tam", turuncu "Yarım", kırmızı "Gelmedi"
        Border durumKabi = new()
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(3),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Resource references keep the container in step with theme changes, unlike a brush copied
        // once.
        durumKabi.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        durumKabi.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

        WrapPanel segmentler = new();
        // RadioButtons that share a GroupName are mutually exclusive across the whole window, so
        // each row gets a unique group name to keep different people's statuses independent.
        string grup = "YkKisi" + Guid.NewGuid().ToString("N");
        foreach ((string durum, string ad, string renk) in KisiDurumlari)
        {
            RadioButton segment = new()
            {
                Content = ad,
                GroupName = grup,
                IsChecked = s.Durum == durum,
                IsEnabled = !kilit,
                MinWidth = 64,
            };
            segment.SetResourceReference(FrameworkElement.StyleProperty, "SegmentToggle");
            if (s.Durum == durum)
            {
                segment.SetResourceReference(Control.ForegroundProperty, renk);
            }

            // Writes the chosen code into the shared KisiSatiri, which the save lambda reads, and
            // colours the segment with its brush. foreach variables are scoped per iteration, so
            // each handler keeps its own durum and renk.
            segment.Checked += (_, _) =>
            {
                s.Durum = durum;
                segment.SetResourceReference(Control.ForegroundProperty, renk);
            };
            // Restores the default foreground when another segment in the row is chosen.
            segment.Unchecked += (_, _) => segment.ClearValue(Control.ForegroundProperty);
            segmentler.Children.Add(segment);
        }
        durumKabi.Child = segmentler;
        durumKabi.Margin = new Thickness(8, 0, 8, 0);
        Grid.SetColumn(durumKabi, 1);
        satir.Children.Add(durumKabi);

        // Saat + not
        s.MesaiAlani = Ui.Sayi("Mesai (saat)", s.Mesai, 1, null, false, null, null, 0, mesaiMaks);
        s.MesaiAlani.SabitBasamak = false;
        s.MesaiAlani.Deger = s.Mesai;
        s.NotAlani = Ui.Metin("Not", s.Not);
        // Locked rows stay visible but cannot be edited, and the segments are disabled above.
        s.MesaiAlani.SaltOkunur = kilit;
        s.NotAlani.SaltOkunur = kilit;

        // Hours and note sit side by side with a fixed 8-pixel gap column.
        Grid alanlar = new();
        alanlar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        alanlar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        alanlar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        alanlar.Children.Add(s.MesaiAlani);
        Grid.SetColumn(s.NotAlani, 2);
        alanlar.Children.Add(s.NotAlani);
        Grid.SetColumn(alanlar, 2);
        satir.Children.Add(alanlar);

        return YkForm.Kutu(satir, 10);
    }

    // ------------------------------------------------ malzeme teslim (stoğa giriş)

    private static UIElement TeslimBolumu(Uygulama app, SayfaBaglami b, Kayit proje,
        List<Kayit> bekleyenSiparis)
    {
        long pid = proje.Id;
        string bugun = Tr.Bugun();

        // Early empty state when no orders are pending.
        if (bekleyenSiparis.Count == 0)
        {
            return Ui.Bos("Bu şantiye için teslim bekleyen sipariş yok.", "kamyon");
        }

        Yigin ust = Ui.Dikey(10);
        foreach (Kayit sip in bekleyenSiparis)
        {
            // Sipariş kalemleri (bu şantiyenin malzemeleri)
            List<(Kayit Kalem, SayiAlani Gelen, SecimAlani Kabul)> satirlar = [];
            Yigin govde = Ui.Dikey(8);

            foreach (Kayit kalem in app.Kalemler("malzeme_siparis", sip.Id))
            {
                decimal kalan = kalem.Ondalik("kalan");
                // Lines with at most 0.0001 remaining count as fully delivered and are skipped,
                // which tolerates decimal remainders.
                if (kalan <= 0.0001m)
                {
                    continue;
                }
                // Shows the unit's display name when CashFlow.MalzemeBirim knows the code, and the
                // raw code otherwise.
                string birim = CashFlow.MalzemeBirim.TryGetValue(kalem.Metin("birim"), out string? birimAdi) ? birimAdi : kalem.Metin("birim");

                StackPanel bilgi = new() { VerticalAlignment = VerticalAlignment.Bottom };
                bilgi.Children.Add(Ui.Yazi(app.GorunumAdi("malzeme", kalem.Tam("malzeme_id")), false, 13, true));
                bilgi.Children.Add(YkArayuz.KucukBilgi(
                    ("Sipariş " + Tr.SayiKisa(kalem["miktar"], 2) + " · gelen " + Tr.SayiKisa(kalem["teslim_edilen"], 2) + " · kalan ", false),
                    (Tr.SayiKisa(kalem["kalan"], 2) + " " + birim, true)));

                // The received quantity starts at the full remaining amount, with up to 3
                // decimals, so a complete delivery needs no typing.
                SayiAlani gelen = Ui.Sayi("Gelen (" + birim + ")", kalan, 3);
                gelen.SabitBasamak = false;
                gelen.Deger = kalan;
                SecimAlani kabul = Ui.Secim("Kabul", new[]
                {
                    new SecimOgesi("kabul", "Kabul"),
                    new SecimOgesi("kismi", "Kısmi / hasarlı"),
                    new SecimOgesi("red", "Red"),
                }, "kabul");

                satirlar.Add((kalem, gelen, kabul));
                govde.Children.Add(YkForm.Kutu(Ui.Form((bilgi, AlanGenisligi.Yarim), (gelen, AlanGenisligi.Ceyrek), (kabul, AlanGenisligi.Ceyrek)), 10));
            }

            // An order whose lines are all delivered gets no card at all.
            if (satirlar.Count == 0)
            {
                continue;
            }

            MetinAlani irsaliye = Ui.Metin("İrsaliye no");
            MetinAlani ettn = Ui.Metin("e-İrsaliye ETTN", null, "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx");
            MetinAlani plaka = Ui.Metin("Araç plakası");
            YkForm.DosyaSecici foto = new("İrsaliye fotoğrafı");
            MetinAlani not = Ui.Metin("Not");

            long sipId = sip.Id;
            YkForm.HataKutusu hata = new();
            Button btnTeslim = Ui.Buton("Teslim al", "ana", "kamyon", () => hata.Dene(() =>
            {
                // Reloads the order on click and checks that it still exists and still belongs to
                // this project before recording a delivery.
                Kayit? taze = app.Bul("malzeme_siparis", sipId);
                if (taze is null || taze.Tam("proje_id") != pid)
                {
                    throw new Hata("Sipariş bulunamadı.");
                }

                List<Kayit> kalemler = [];
                foreach ((Kayit k, SayiAlani gelen, SecimAlani kabul) in satirlar)
                {
                    decimal? g = gelen.Deger;
                    // Empty, zero or negative quantities leave that line out of the delivery.
                    if (g is null or <= 0)
                    {
                        continue;
                    }
                    kalemler.Add(new Kayit
                    {
                        ["siparis_kalem_id"] = k.Id,
                        ["malzeme_id"] = k.Tam("malzeme_id"),
                        ["siparis_kalan"] = k.Ondalik("kalan"),
                        ["gelen_miktar"] = g.Value,
                        ["kabul_durumu"] = kabul.SeciliDeger is "kabul" or "kismi" or "red" ? kabul.SeciliDeger : "kabul",
                    });
                }
                // At least one line with a positive quantity is required.
                if (kalemler.Count == 0)
                {
                    throw new Hata("Teslim alınan miktarı girin.");
                }

                Kayit teslim = new()
                {
                    ["proje_id"] = pid,
                    ["siparis_id"] = sipId,
                    ["irsaliye_no"] = YkForm.MetinVeyaNull(irsaliye.Deger),
                    ["eirsaliye_ettn"] = YkForm.MetinVeyaNull(ettn.Deger),
                    ["arac_plaka"] = YkForm.MetinVeyaNull(plaka.Deger),
                    ["teslim_zamani"] = Tr.Simdi(),
                    ["aciklama"] = YkForm.MetinVeyaNull(not.Deger),
                };
                if (foto.Dosyalar.Count > 0)
                {
                    teslim["irsaliye_foto"] = app.DosyaKaydet(foto.Dosyalar[0], "malzeme_teslim");
                }

                // Each click creates a new delivery record (null id) linked to the order through
                // siparis_id.
                long id = app.Kaydet("malzeme_teslim", teslim, null, kalemler);
                app.Bildir("basari", app.GorunumAdi("malzeme_teslim", id) + " teslim kaydı oluşturuldu.");
                KayitIslemleri.Duyur("malzeme_teslim", id);
                b.Yenile();
            }));

            // The error box is inserted at the top of this order's body, above its lines.
            govde.Children.Insert(0, hata);
            govde.Children.Add(Ui.Form((irsaliye, AlanGenisligi.Ucte), (ettn, AlanGenisligi.IkiUcte), (plaka, AlanGenisligi.Ucte), (foto.Oge, AlanGenisligi.Ucte), (not, AlanGenisligi.Ucte)));
            govde.Children.Add(YkArayuz.Dugmeler(btnTeslim));

            // Days overdue, counted only when the need date is before today, using the same text
            // comparison as for yyyy-MM-dd. An order without a need date gets 0 and no badge.
            int gecikme = !sip.Bos("ihtiyac_tarihi") && CashFlow.CompareOrdinalText(sip.Metin("ihtiyac_tarihi"), bugun) < 0
                ? Tr.GunFarki(sip.Metin("ihtiyac_tarihi"), bugun) : 0;

            // Toggle başlığı: ok + sipariş no + tedarikçi + ihtiyaç tarihi + (gerekirse) gecikme rozeti
            WrapPanel baslik = new();
            // The arrow points down when the body is open. A lone pending order starts expanded;
            // several start collapsed.
            Simge ok = new()
            {
                Ad = bekleyenSiparis.Count == 1 ? "asagi" : "ileri",
                Boyut = 15,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ok.SetResourceReference(Simge.RenkProperty, "MutedBrush");
            baslik.Children.Add(ok);
            TextBlock baslikMetin = new() { FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            baslikMetin.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            baslikMetin.Inlines.Add(new System.Windows.Documents.Run(sip.Metin("siparis_no")) { FontWeight = FontWeights.SemiBold });
            baslikMetin.Inlines.Add(new System.Windows.Documents.Run(" · " + (!sip.Bos("tedarikci_id") ? app.GorunumAdi("cari", sip.Tam("tedarikci_id")) : "tedarikçi seçilmemiş") + " · ihtiyaç " + Tr.TarihBicim(sip["ihtiyac_tarihi"])));
            baslik.Children.Add(baslikMetin);
            if (gecikme > 0)
            {
                baslik.Children.Add(Ui.Rozet(gecikme + " gün gecikti", "kirmizi"));
            }

            govde.Visibility = bekleyenSiparis.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
            govde.Margin = new Thickness(0, 10, 0, 0);

            // Başlık tıklanınca govde açılır/kapanır — tek sipariş varken otomatik açık
            Border toggle = new() { Child = baslik, Background = Brushes.Transparent, Cursor = Cursors.Hand };
            // Toggles the body's visibility and keeps the arrow in step.
            toggle.MouseLeftButtonUp += (_, _) =>
            {
                bool acik = govde.Visibility != Visibility.Visible;
                govde.Visibility = acik ? Visibility.Visible : Visibility.Collapsed;
                ok.Ad = acik ? "asagi" : "ileri";
            };

            ust.Children.Add(YkForm.Kutu(Ui.Dikey(0, toggle, govde), 12));
        }

        // If every order was skipped because it was fully delivered, the empty state is shown
        // instead of an empty stack.
        return ust.Children.Count > 0
            ? ust
            : Ui.Bos("Bu şantiye için teslim bekleyen sipariş yok.", "kamyon");
    }

    // --------------------------------------------------------- hızlı malzeme talebi

    private static UIElement TalepBolumu(Uygulama app, SayfaBaglami b, Kayit proje)
    {
        long pid = proje.Id;
        string bugun = Tr.Bugun();
        // Options list active materials by name, each labelled with its unit's display name.
        List<Kayit> malzemeler = app.Listele("malzeme", new Kosul { ["aktif"] = 1 }, "ad ASC");
        List<SecimOgesi> malzSecenek = malzemeler
            .Select(m => new SecimOgesi(m.Id.ToString(Inv), m.Metin("ad") + " (" + (CashFlow.MalzemeBirim.TryGetValue(m.Metin("birim"), out string? birimAdi) ? birimAdi : m.Metin("birim")) + ")"))
            .ToList();

        List<(AramaliSecimAlani Malzeme, SayiAlani Miktar)> satirlar = [];
        Yigin satirKutu = Ui.Dikey(8);
        // Three fixed rows. Rows left unfilled are ignored on send.
        for (int i = 0; i < 3; i++)
        {
            AramaliSecimAlani mz = Ui.AramaliSecim("Malzeme", malzSecenek, null, "Aramak için yazın…");
            SayiAlani miktar = Ui.Sayi("Miktar", null, 3);
            miktar.SabitBasamak = false;
            satirlar.Add((mz, miktar));
            satirKutu.Children.Add(YkForm.Kutu(Ui.Form((mz, AlanGenisligi.IkiUcte), (miktar, AlanGenisligi.Ucte)), 10));
        }

        // The need date defaults to three days ahead, and the save uses the same offset if the
        // picker is cleared.
        TarihAlani ihtiyac = Ui.Tarih("Şantiyede ihtiyaç tarihi", Saat.Bugun.AddDays(3));
        MetinAlani not = Ui.Metin("Not");

        YkForm.HataKutusu hata = new();
        Button btnGonder = Ui.Buton("Talebi gönder", "ana", "gonder", () => hata.Dene(() =>
        {
            List<Kayit> kalemler = [];
            foreach ((AramaliSecimAlani mz, SayiAlani miktar) in satirlar)
            {
                long mId = CashFlow.ParseId(mz.SeciliDeger);
                decimal? m = miktar.Deger;
                // Rows without a material or with an empty or zero quantity are skipped.
                if (mId == 0 || m is null or 0)
                {
                    continue;
                }
                Kayit? mzRow = app.Bul("malzeme", mId);
                // Looks up this project's budget item by the material's default code. It stays 0,
                // and is then stored as null, when the material has no code or no match is found.
                long butceKalemId = mzRow is not null && !mzRow.Bos("varsayilan_butce_kalem_kodu")
                    ? app.Db.DegerTam("SELECT `id` FROM `butce_kalem` WHERE `proje_id` = ? AND `kod` = ?",
                        pid, mzRow.Metin("varsayilan_butce_kalem_kodu")) : 0;
                kalemler.Add(new Kayit
                {
                    ["malzeme_id"] = mId,
                    ["miktar"] = m,
                    ["birim"] = mzRow?["birim"],
                    ["kdv_orani"] = mzRow?["kdv_orani"] ?? 20,
                    ["butce_kalem_id"] = butceKalemId != 0 ? butceKalemId : null,
                });
            }
            if (kalemler.Count == 0)
            {
                throw new Hata("Talep için en az bir malzeme ve miktar girin.");
            }

            // A new order is created with status "talep", which is not one of the three statuses
            // the delivery section lists.
            long id = app.Kaydet("malzeme_siparis", new Kayit
            {
                ["proje_id"] = pid,
                ["talep_tarihi"] = bugun,
                ["ihtiyac_tarihi"] = ihtiyac.Deger?.ToString("yyyy-MM-dd", Inv) ?? Tr.TarihEkle(bugun, 3, "day"),
                ["teslim_yeri"] = proje.Metin("ad") + " şantiyesi",
                ["durum"] = "talep",
                ["aciklama"] = YkForm.MetinVeyaNull(not.Deger),
            }, null, kalemler);
            app.Bildir("basari", app.GorunumAdi("malzeme_siparis", id) + " malzeme talebi ofise gönderildi.");
            KayitIslemleri.Duyur("malzeme_siparis", id);
            b.Yenile();
        }));

        // Son talepler
        List<Kayit> son = app.Listele("malzeme_siparis", new Kosul { ["proje_id"] = pid }, "talep_tarihi DESC", 5);
        TabloGorunumu talepTablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Talep"),
            new TabloSutunu("Tarih"),
            new TabloSutunu("Malzemeler", false, "3*"),
            new TabloSutunu("Durum"),
        }, son.Select(t => new object?[]
        {
            t.Metin("siparis_no"),
            Tr.TarihBicim(t["talep_tarihi"]),
            string.Join(", ", app.Kalemler("malzeme_siparis", t.Id).Select(k =>
                app.GorunumAdi("malzeme", k.Tam("malzeme_id")) + " " + Tr.SayiKisa(k["miktar"], 2))),
            YkArayuz.SecimRozeti(app, "malzeme_siparis", "durum", t["durum"]),
        }).ToList(), null, null, "Henüz talep yok.");

        return Ui.Dikey(10, hata, satirKutu, Ui.Form((ihtiyac, AlanGenisligi.Ucte), (not, AlanGenisligi.IkiUcte)),
            YkArayuz.Dugmeler(btnGonder),
            Ui.Baslik("Son talepler", 3),
            talepTablo);
    }
}
