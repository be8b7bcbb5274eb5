/*
 * Builds a period-payment page for a subcontractor contract. With no contract resolved it shows a
 * picker of contracts and open records; otherwise it shows an editing screen with per-item
 * quantities, deductions and a computed summary. State between renders lives in the page context's
 * parameter dictionary. Button handlers write the current control values there under the "g:"
 * prefix and call Yenile; the next render reads them back through Gonderi and passes them to
 * Hazirla, which rebuilds the header record, line quantities, daily-report suggestions and
 * calculation. Submit runs the same Hazirla path on freshly reloaded records before saving, then
 * keeps only the saved record id as a parameter.
 */
using System.Windows;
using CY.Arayuz;
using CY.Veri;
using static CY.Arayuz.Ui;
using static YapiKasa.YkArayuz;
using Hesap = YapiKasa.CashFlow.HakedisHesabi;
using Ust = YapiKasa.CashFlow.HakedisUst;

namespace YapiKasa;

/// <summary>Hakediş hesaplama.</summary>
/// <remarks>
/// Öneri — günlük rapor kalemlerinden toplanan bu dönem miktarı — açıkça butondur;
/// otomatik doldurulmaz.
/// </remarks>
public static class HakedisHesaplaSayfasi
{
    /// <summary>
    /// Every number and date written into the page parameters uses this culture, so Sayi and Tarih
    /// parse them back the same way in any user locale: a decimal 12.5 is stored as "12.5", never
    /// "12,5".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Prefix that separates posted form values from navigation keys such as "sozlesme" or
    /// "hakedis" in the shared parameter dictionary. ApplyParams adds it and Gonderi strips it.
    /// </summary>
    private const string Onek = "g:";

    /// <summary>
    /// Every button handler below ends by changing b.Parametreler and calling b.Yenile. The values
    /// the controls show come from Hazirla, which reads those parameters, so user edits are carried
    /// from one render to the next only through that dictionary.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // In the site-chief role every price, amount and deduction control is left out, and
        // Hazirla keeps the deduction values already stored on the record.
        var parasiz = CashFlow.Rol(app) == "santiye_sefi";
        var yonetici = CashFlow.Rol(app) == "yonetici";
        // A null contract covers two cases: nothing selected, or a contract outside the user's
        // projects. Both lead to the picker.
        var (s, hakedis) = Kayitlar(app, b);
        if (s == null)
        {
            return SecimEkrani(app, b, parasiz);
        }

        // Non-null only after a button has posted values. Hazirla then takes quantities, dates and
        // deductions from it instead of from the stored record.
        var g = Gonderi(b);
        var d = Hazirla(app, s, hakedis, g, yonetici, parasiz);
        var sid = s.Id;
        var onayli = d.Onayli;
        var donem = d.Donem;
        var H = d.H;
        var hesap = d.Hesap;
        Ust ust = hesap.Ust;

        List<(string, object)> satir =
        [
            ("Sözleşme", Yatay(4, Link("tasaron_sozlesme", sid, s.Metin("sozlesme_no")),
                Yazi("— " + s.Metin("konu")))),
            ("Taşeron", app.GorunumAdi("cari", s.Tam("tasaron_id"))),
            ("Proje", app.GorunumAdi("proje", s.Tam("proje_id"))),
            ("Dönem", Yatay(6, Yazi(donem + ". hakediş", kalin: true, boyut: 12.5),
                hakedis != null ? SecimRozeti(app, "hakedis", "durum", hakedis["durum"])
                                : Rozet("yeni", "mavi"),
                hakedis != null ? Yazi(hakedis.Metin("hakedis_no"), yari: true, boyut: 12) : null)),
        ];
        // Rates and the advance balance are money details, so they are shown only outside the
        // site-chief role.
        if (!parasiz)
        {
            satir.Add(("Oranlar", "KDV %" + Tr.SayiKisa(s["kdv_orani"], 4) + " · tevkifat " +
                (CashFlow.TevkifatEtiket.TryGetValue(s.Metin("kdv_tevkifat"), out var tev) ? tev : "—") +
                " · teminat %" + Tr.SayiKisa(s["teminat_kesinti_yuzde"], 4) + " · stopaj %" +
                Tr.SayiKisa(s["stopaj_yuzde"], 4) + " · avans mahsubu %" + Tr.SayiKisa(s["avans_mahsup_yuzde"], 4)));
            satir.Add(("Kalan avans", Tr.ParaBicim(ust.KalanAvansOnce) + " → bu dönem sonrası " +
                Tr.ParaBicim(ust.KalanAvansSonra)));
        }
        // Shown only when the contract has an end date. A positive CezaGun from the calculation
        // adds the red delay badge.
        if (!s.Bos("bitis_tarihi"))
        {
            satir.Add(("Sözleşme bitişi", ust.CezaGun > 0
                ? Yatay(6, Yazi(Tr.TarihBicim(s["bitis_tarihi"]), kalin: true), Rozet(ust.CezaGun + " gün gecikme", "kirmizi"))
                : (object)Tr.TarihBicim(s["bitis_tarihi"])));
        }

        // --- Metraj tablosu ---
        var uyarilar = new List<UIElement>();
        // An error set by Submit returns as the posted "hata" key. It is listed first, above the
        // calculation's own errors and warnings.
        if (g != null && g.GetValueOrDefault("hata") is string { Length: > 0 } hata)
        {
            uyarilar.Add(Uyari(hata, "hata"));
        }
        uyarilar.AddRange(hesap.Hatalar.Select(e => Uyari(e, "uyari")));
        uyarilar.AddRange(hesap.Uyarilar.Select(e => Uyari(e, "bilgi")));
        if (onayli)
        {
            uyarilar.Add(Uyari("Bu hakediş onaylanmış; değerler salt okunur. Değişiklik " +
                "gerekiyorsa yönetici kayıt ekranından onayı kaldırmalıdır (ödeme yapılmamışsa).", "bilgi"));
        }
        // Fields keyed by contract item id. BuildParams reads them back to produce the
        // "miktar.<id>" and "yuzde.<id>" keys that Hazirla parses.
        var miktarAlanlari = new Dictionary<long, SayiAlani>();
        var yuzdeAlanlari = new Dictionary<long, SayiAlani>();
        var satirlarTablo = new List<object[]>();
        foreach (var r in hesap.Satirlar)
        {
            var kalemId = r.SozlesmeKalemId;
            // A zero quantity shows as an empty field rather than 0. BuildParams then posts null,
            // which Hazirla turns back into 0.
            var miktarAlani = Ui.Sayi(null, r.BuDonemMiktar != 0 ? r.BuDonemMiktar : default(decimal?),
                ondalik: 4);
            miktarAlani.SabitBasamak = false;
            miktarAlani.Deger = miktarAlani.Deger;
            miktarAlani.Width = 100;
            miktarAlani.SaltOkunur = onayli;
            miktarAlanlari[kalemId] = miktarAlani;
            // The percentage field always starts empty, so it is a one-shot input. Hazirla
            // converts it into a quantity only when the quantity field is empty or zero, and the
            // next render shows that quantity with the percentage cleared.
            var yuzdeAlani = Ui.Sayi(null, null, onek: "%", ondalik: 2);
            yuzdeAlani.SabitBasamak = false;
            yuzdeAlani.Width = 90;
            yuzdeAlani.SaltOkunur = onayli;
            yuzdeAlanlari[kalemId] = yuzdeAlani;
            // The suggestion cell shows the daily-report total only when it is positive; otherwise
            // it shows a dash.
            var hucreler = new List<object>
            {
                Kalin(r.IsKalemi),
                CashFlow.Birimler.TryGetValue(r.Birim, out var birimAdi) ? birimAdi : r.Birim,
                Tr.SayiKisa(r.SozlesmeMiktar, 2),
                Tr.SayiKisa(r.OncekiKumulatif, 2),
                d.Oneri.TryGetValue(kalemId, out var oneriMiktar) && oneriMiktar > 0
                    ? Renkli(Tr.SayiKisa(oneriMiktar, 2), "AccentBrush")
                    : Yazi("—", true, 13, false, true),
                miktarAlani,
                yuzdeAlani,
                Kalin(Tr.SayiKisa(r.KumulatifMiktar, 2)),
                r.Asim ? Rozet("%" + Tr.SayiKisa(r.IlerlemeYuzde, 1) + " aşım", "kirmizi")
                       : CubukHucre(r.IlerlemeYuzde),
            };
            if (!parasiz)
            {
                hucreler.Add(Tr.ParaBicim(r.BirimFiyat));
                hucreler.Add(Kalin(Tr.ParaBicim(r.BuDonemTutar)));
            }
            satirlarTablo.Add(hucreler.ToArray());
        }
        // Nine base columns. The two money columns added below bring the total to eleven, matching
        // the cells built for each row.
        var sutunlar = new List<TabloSutunu>
        {
            new("İş kalemi", false, "2*", 160), new("Birim", false), new("Sözleşme", true),
            new("Önceki küm.", true), new("Rapor önerisi", true), new("Bu dönem", true),
            new("veya küm. %", true), new("Kümülatif", true), new("Gerçekleşme"),
        };
        object[]? altToplam = null;
        if (!parasiz)
        {
            sutunlar.Add(new TabloSutunu("Birim fiyat", true));
            sutunlar.Add(new TabloSutunu("Tutar", true));
            // Eleven cells: the label sits in the first column, nine cells stay empty, and the
            // gross amount falls under the Tutar column.
            altToplam = new object[] { "Bu dönem brüt", null!, null!, null!, null!, null!, null!, null!, null!, null!, Tr.ParaBicim(ust.BrutTutar) };
        }
        var tablo = Tablo(sutunlar, satirlarTablo, altToplam,
            bos: "Sözleşmede iş kalemi yok.");

        // --- Dönem + kesintiler + özet ---
        var donemBas = Ui.Tarih("Dönem başı", Tarih(H.Metin("donem_baslangic")));
        var donemBit = Ui.Tarih("Dönem sonu", Tarih(H.Metin("donem_bitis")));
        donemBas.SaltOkunur = onayli;
        donemBit.SaltOkunur = onayli;
        // These stay null in the site-chief role. BuildParams dereferences them only when parasiz
        // is false, and fazla is non-null only for a manager.
        ParaAlani? malzeme = null, ceza = null, diger = null, iscilik = null;
        MetinAlani? aciklama = null;
        OnayAlani? fazla = null;
        var govde = new List<UIElement>
        {
            Form([(donemBas, AlanGenisligi.Ceyrek), (donemBit, AlanGenisligi.Ceyrek)]),
            GenisTablo(tablo, parasiz ? 900 : 1150),
        };
        if (!parasiz)
        {
            malzeme = Para("Malzeme kesintisi (₺)", H.Ondalik("malzeme_kesinti"));
            // The suggested penalty appears only as a hint, e.g. 5 days × 1000 = 5000. The field
            // itself keeps the value from H and is not filled in automatically.
            ceza = Para("Ceza kesintisi (₺)", H.Ondalik("ceza_kesinti"),
                onayaBagli: false, ipucu: ust.CezaOnerisi > 0
                    ? "Gecikme cezası önerisi: " + ust.CezaGun + " gün × " + Tr.ParaBicim(s["gunluk_gecikme_cezasi"]) +
                      " = " + Tr.ParaBicim(ust.CezaOnerisi) : null);
            diger = Para("Diğer kesinti (₺)", H.Ondalik("diger_kesinti"));
            aciklama = Metin("Kesinti açıklaması", H.Metin("kesinti_aciklama"), ipucu: null);
            iscilik = Para("Taşeronun SGK'ya bildirdiği işçilik (₺)", H.Ondalik("bildirilen_iscilik"));
            // Once the record is approved, every deduction input is read-only.
            foreach (var k in new GirdiAlani[] { malzeme, ceza, diger, aciklama, iscilik })
            {
                k.SaltOkunur = onayli;
            }
            List<(UIElement, AlanGenisligi)> form =
            [
                (malzeme, AlanGenisligi.Ucte),
                (ceza, AlanGenisligi.Ucte),
                (diger, AlanGenisligi.Ucte),
                (aciklama, AlanGenisligi.IkiUcte),
                (iscilik, AlanGenisligi.Ucte),
            ];
            // Only a manager sees the over-quantity consent. For other roles, Hazirla keeps the
            // stored flag.
            if (yonetici)
            {
                fazla = Anahtar("Sözleşme miktarını aşan fazla işe onay veriyorum",
                    H.Bool("fazla_is_onayi"));
                fazla.SaltOkunur = onayli;
                form.Add((fazla, AlanGenisligi.Tam));
            }
            // İcmal.
            (string ad, decimal deger)[] icmal =
            [
                ("Bu dönem brüt tutar", ust.BrutTutar),
                ("KDV (%" + Tr.SayiKisa(ust.KdvOrani, 4) + ")", ust.KdvTutari),
                ("KDV tevkifatı (" + (CashFlow.TevkifatEtiket.TryGetValue(s.Metin("kdv_tevkifat"), out var etk) ? etk : "—") + ")",
                    -ust.KdvTevkifat),
                ("Teminat kesintisi (%" + Tr.SayiKisa(ust.TeminatYuzde, 4) + ")", -ust.TeminatKesinti),
                ("Avans mahsubu", -ust.AvansMahsup),
                ("Stopaj (%" + Tr.SayiKisa(ust.StopajYuzde, 4) + ")", -ust.Stopaj),
                ("Malzeme kesintisi", -ust.MalzemeKesinti),
                ("Ceza kesintisi", -ust.CezaKesinti),
                ("Diğer kesinti", -ust.DigerKesinti),
            ];
            // Deductions are listed as negative values so they read as subtractions. The net line
            // comes from the calculation; it is not summed from these rows here.
            var icmalTablo = Tablo([new TabloSutunu("İcmal", false, "*"), new TabloSutunu("Tutar", true)],
                icmal.Select(x => new object[] { x.ad, Tr.ParaBicim(x.deger) }).ToList(),
                ["NET ÖDENECEK", Tr.ParaBicim(ust.NetOdenecek)],
                bos: "Kayıt bulunamadı.");
            govde.Add(Kolonlar(18, (Form([.. form]), 1), (icmalTablo, 1)));
        }

        // Düğmeler.
        var butonlar = new List<UIElement>();
        // An approved record gets no edit buttons. Only the back button and the linked actions
        // remain.
        if (!onayli)
        {
            butonlar.Add(Buton("Hesapla", "ikincil", "hesap", () => Calculate()));
            // Offered only when the daily-report totals add up to more than zero. The handler
            // posts with islem "oneri".
            if (d.Oneri.Count > 0 && d.Oneri.Values.Sum() > 0)
            {
                butonlar.Add(Buton("Günlük rapor miktarlarını uygula", "hayalet", "belge",
                    () => ApplySuggestions()));
            }
            butonlar.Add(Buton("Taslak kaydet", "ikincil", "kaydet", () => SaveDraft()));
            butonlar.Add(Buton("Onaya gönder", "ana", "gonder", () => SendForApproval()));
            if (yonetici)
            {
                butonlar.Add(Buton("Onayla", "basari", "onay", Approve));
            }
        }
        butonlar.Add(Buton("Listeye dön", "hayalet", "geri", () => ReturnToList()));
        govde.Add(Dugmeler(butonlar));

        // --- Bu hakedişe bağlı hareketler ---
        var baglantili = new List<UIElement>();
        if (hakedis != null)
        {
            // Copied into a non-nullable local so the lambdas below capture a non-null reference.
            var hk = hakedis;
            baglantili.Add(Buton("Hakediş raporu", "hayalet", "yazdir",
                () => Gezgin.Yazdir("hakedis", hk.Id, "hakedis-raporu")));
            if (app.Kimlik.Izin("hakedis", "oku"))
            {
                baglantili.Add(Buton("Kayıt", "hayalet", "belge", () => Gezgin.Ac("hakedis", hk.Id)));
            }
            // Outstanding amount, rounded to two decimals. For example, net 5000.00 minus paid
            // 4999.99 leaves 0.01, which passes the 0.009 test and offers a payment; a fully paid
            // record leaves 0 and hides the button.
            var kalan = CashFlow.Yuvarla(hk.Ondalik("net_odenecek") - hk.Ondalik("odenen"), 2);
            if (onayli && app.Kimlik.Izin("kasa_hareket", "yaz") && kalan > 0.009m)
            {
                // Opens a new cash movement prefilled with this record, its project, its
                // subcontractor and the outstanding amount.
                baglantili.Add(Buton("Ödeme gir", "ana", "para", () =>
                    Gezgin.YeniKayit("kasa_hareket", new Dictionary<string, object?>
                    {
                        ["tur"] = "hakedis", ["ilgili_hakedis_id"] = hk.Id, ["tutar"] = kalan,
                        ["proje_id"] = hk["proje_id"], ["cari_id"] = hk["tasaron_id"],
                    })));
            }
        }

        // Recalculate and apply-suggestions both post the form without saving. They differ only in
        // the islem value that Hazirla checks.
        void Calculate() => ApplyParams(BuildParams("hesapla"));
        void ApplySuggestions() => ApplyParams(BuildParams("oneri"));
        void SaveDraft() => Submit("kaydet");
        void SendForApproval() => Submit("onaya");
        void Approve()
        {
            // Approval needs an explicit confirmation before Submit runs with "onayla".
            if (Ileti.Sor("Hakediş onaylanınca maliyet gideri ve taşeron alacağı oluşur. Onaylıyor musunuz?",
                    "Hakediş onayı", "Onayla", "Vazgeç"))
            {
                Submit("onayla");
            }
        }
        void ReturnToList()
        {
            // Clearing every key, posted values included, leaves Kayitlar nothing to resolve, so
            // the next render shows the picker.
            b.Parametreler.Clear();
            b.Yenile();
        }

        var icerik = Dikey(16,
            [
                .. uyarilar,
                Kart(TanimListesi(satir.Select(x => new KeyValuePair<string, object>(x.Item1, x.Item2)), 3), "Sözleşme"),
                Kart(Dikey(14, [.. govde]),
                    "Metraj ve kesintiler", ipucu: parasiz ? Ipucu("Tutarlar ofiste hesaplanır") : null),
            ]);
        var sayfa = new SayfaIcerigi(icerik, "Hakediş — " + s.Metin("sozlesme_no") + " / " + donem + ". dönem");
        sayfa.Aksiyonlar.AddRange(baglantili);
        return sayfa;

        // Captures all current control values as invariant strings, keyed without the prefix.
        // Empty controls post null values.
        Dictionary<string, string> BuildParams(string islem)
        {
            var t = new Dictionary<string, string>(StringComparer.Ordinal) { ["islem"] = islem };
            // The date format matches what Tarih and Alan.TarihCoz read back in Hazirla.
            t["donem_baslangic"] = donemBas.Deger?.ToString("yyyy-MM-dd", Inv);
            t["donem_bitis"] = donemBit.Deger?.ToString("yyyy-MM-dd", Inv);
            if (parasiz == false)
            {
                // The money fields exist only outside the site-chief role, which is why the
                // null-forgiving operators hold here.
                t["malzeme_kesinti"] = malzeme!.Deger?.ToString(Inv);
                t["ceza_kesinti"] = ceza!.Deger?.ToString(Inv);
                t["diger_kesinti"] = diger!.Deger?.ToString(Inv);
                t["kesinti_aciklama"] = aciklama!.Deger;
                t["bildirilen_iscilik"] = iscilik!.Deger?.ToString(Inv);
            }
            // Non-managers post no consent flag. Hazirla would ignore it for them anyway and keep
            // the stored value.
            if (fazla != null)
            {
                t["fazla_is_onayi"] = fazla.Deger ? "1" : "0";
            }
            foreach (var (kalemId, a) in miktarAlanlari)
            {
                t["miktar." + kalemId.ToString(Inv)] = a.Deger?.ToString(Inv);
            }
            foreach (var (kalemId, a) in yuzdeAlanlari)
            {
                t["yuzde." + kalemId.ToString(Inv)] = a.Deger?.ToString(Inv);
            }
            return t;
        }

        void ApplyParams(Dictionary<string, string> t)
        {
            // Removing every old prefixed key first stops stale values, such as an earlier "hata",
            // from surviving into the next render.
            foreach (var k in b.Parametreler.Keys.Where(k => k.StartsWith(Onek, StringComparison.Ordinal)).ToList())
            {
                b.Parametreler.Remove(k);
            }
            // "islem" is always part of t, so after this loop Gonderi treats the next render as
            // posted.
            foreach (var (ad, deger) in t)
            {
                b.Parametreler[Onek + ad] = deger;
            }
            b.Yenile();
        }

        // Saves through the same path as a render: records are reloaded and Hazirla recomputes
        // from the posted values. What is saved therefore matches the calculation the user would
        // see after pressing Hesapla.
        void Submit(string islem)
        {
            var t = BuildParams(islem);
            var (sk, hk) = Kayitlar(app, b);
            if (sk == null)
            {
                return;
            }
            var d = Hazirla(app, sk, hk, t, yonetici, parasiz);
            // If the record became approved after the page was drawn, nothing is saved and the
            // parameters are left unchanged.
            if (d.Onayli)
            {
                return;
            }
            string? hata = null;
            // Non-managers cannot approve; this is enforced here as well as by hiding the button.
            if (islem == "onayla" && !yonetici)
            {
                hata = "Hakedişi yalnızca yönetici onaylayabilir.";
            }
            else
            {
                try
                {
                    // Only lines with a non-zero quantity are sent. Negative quantities pass
                    // because the test uses the absolute value, and the 0.00001 threshold drops
                    // rounding dust.
                    var kalemler = d.Hesap.Satirlar
                        .Where(r => Math.Abs(r.BuDonemMiktar) > 0.00001m)
                        .Select(r => new Kayit
                        {
                            ["id"] = r.Id, ["sozlesme_kalem_id"] = r.SozlesmeKalemId,
                            ["sozlesme_miktar"] = r.SozlesmeMiktar, ["onceki_kumulatif"] = r.OncekiKumulatif,
                            ["bu_donem_miktar"] = r.BuDonemMiktar, ["birim_fiyat"] = r.BirimFiyat,
                        }).ToList();
                    var alanlar = d.H.Kopya();
                    // The save call receives no donem_no field from this copy.
                    alanlar.Remove("donem_no");
                    alanlar["durum"] = islem switch
                    {
                        "onaya" => "onay_bekliyor", "onayla" => "onaylandi", _ => "taslak",
                    };
                    // Bekleyen hakediş taslağa çekilmesin.
                    if (hk != null && islem == "kaydet" && hk.Metin("durum") == "onay_bekliyor")
                    {
                        alanlar["durum"] = "onay_bekliyor";
                    }
                    // This check runs inside the try, so an empty line list reaches the user
                    // through the same error path as a save failure.
                    if (kalemler.Count == 0)
                    {
                        throw new Hata("En az bir iş kalemine bu dönem miktarı girin.");
                    }
                    var id = app.Kaydet("hakedis", alanlar, hk?.Id, kalemler);
                    app.Bildir("basari", (app.Bul("hakedis", id)?.Metin("hakedis_no") ?? "") + " " + islem switch
                    {
                        "onaya" => "onaya gönderildi.",
                        "onayla" => "onaylandı; maliyet gideri ve taşeron alacağı oluştu.",
                        _ => "kaydedildi.",
                    });
                    KayitIslemleri.Duyur("hakedis", id);
                    // Posted values are dropped and only the saved id is kept, so the next render
                    // loads the record as stored.
                    b.Parametreler.Clear();
                    b.Parametreler["hakedis"] = id.ToString(Inv);
                    b.Yenile();
                    return;
                }
                catch (Hata e)
                {
                    hata = HataMetni(e);
                }
            }
            // On failure the posted values plus the message go back into the parameters. The
            // user's input is redrawn with the error shown at the top.
            t["hata"] = hata;
            ApplyParams(t);
        }
    }

    /// <summary>Kayıt belirlenememişse: hakedişi düzenlenecek ya da okunacak sözleşmeyi seçtiren ekran.</summary>
    private static UIElement SecimEkrani(Uygulama app, SayfaBaglami b, bool parasiz)
    {
        // Replaces all parameters with a single id key, which Kayitlar resolves on the next
        // render.
        void Navigate(string ad, long id)
        {
            b.Parametreler.Clear();
            b.Parametreler[ad] = id.ToString(Inv);
            b.Yenile();
        }

        // Lists contracts in the aktif, askida or gecici_kabul states within the user's project
        // filter, ordered by contract number.
        var sozlesmeler = app.Listele("tasaron_sozlesme", CashFlow.ProjeKosuluIle(app, "proje_id",
            new Kosul { ["durum"] = new[] { "aktif", "askida", "gecici_kabul" } }), "sozlesme_no ASC");
        var satirlar = new List<object[]>();
        foreach (var s in sozlesmeler)
        {
            var ozet = CashFlow.SozlesmeOzet(app, s.Id);
            // Highest period number recorded in any status, or 0 when there is none. The button
            // label adds one, so 3 becomes "4. dönem hakedişi".
            var sonDonem = app.Db.DegerTam("SELECT COALESCE(MAX(`donem_no`),0) FROM `hakedis` WHERE `sozlesme_id` = ?", s.Id);
            var hucreler = new List<object>
            {
                IkiSatir(s.Metin("sozlesme_no"), Tr.Kisalt(s.Metin("konu"), 50), true),
                IkiSatir(app.GorunumAdi("cari", s.Tam("tasaron_id")), app.GorunumAdi("proje", s.Tam("proje_id")), false),
            };
            if (!parasiz)
            {
                hucreler.Add(CashFlow.Para0(s["sozlesme_bedeli"]));
            }
            hucreler.Add(CubukHucre(ozet.Gerceklesme));
            hucreler.Add(sonDonem.ToString(Inv));
            hucreler.Add(Buton((sonDonem + 1) + ". dönem hakedişi", "ana", "hesap", () => Navigate("sozlesme", s.Id)));
            satirlar.Add(hucreler.ToArray());
        }
        var sutunlar = new List<TabloSutunu> { new("Sözleşme", false, "1.6*"), new("Taşeron / proje", false, "1.8*") };
        if (!parasiz)
        {
            sutunlar.Add(new TabloSutunu("Bedel", true));
        }
        sutunlar.AddRange([new TabloSutunu("Gerçekleşme"), new TabloSutunu("Son dönem", true), new TabloSutunu("")]);
        var tablo = Tablo(sutunlar, satirlar, bos: "Aktif taşeron sözleşmesi yok.");

        // At most 50 draft or pending records, newest id first.
        var hakedisler = app.Listele("hakedis", CashFlow.ProjeKosuluIle(app, "proje_id",
            new Kosul { ["durum"] = new[] { "taslak", "onay_bekliyor" } }), "id DESC", limit: 50);
        var hSatirlar = new List<object[]>();
        foreach (var h in hakedisler)
        {
            var hucreler = new List<object>
            {
                Kalin(h.Metin("hakedis_no")),
                app.GorunumAdi("cari", h.Tam("tasaron_id")),
                h.Tam("donem_no").ToString(Inv),
            };
            if (!parasiz)
            {
                hucreler.Add(Tr.ParaBicim(h["net_odenecek"]));
            }
            hucreler.Add(SecimRozeti(app, "hakedis", "durum", h["durum"]));
            hucreler.Add(Buton("Aç", "ikincil", "duzenle", () => Navigate("hakedis", h.Id)));
            hSatirlar.Add(hucreler.ToArray());
        }
        var hSutunlar = new List<TabloSutunu> { new("Hakediş", false, "1.4*"), new("Taşeron", false, "2*"), new("Dönem", true) };
        if (!parasiz)
        {
            hSutunlar.Add(new TabloSutunu("Net", true));
        }
        hSutunlar.AddRange([new TabloSutunu("Durum"), new TabloSutunu("")]);
        var hTablo = Tablo(hSutunlar, hSatirlar, bos: "Taslak ya da onay bekleyen hakediş yok.");

        return Dikey(16,
            Kart(tablo, "Hakediş düzenlenebilecek sözleşmeler"),
            Kart(hTablo, "Taslak ve onay bekleyen hakedişler"));
    }

    // --- Ortak yardımcılar -------------------------------------------------

    private static (Kayit? Sozlesme, Kayit? Hakedis) Kayitlar(Uygulama app, SayfaBaglami b)
    {
        // The "v" and "id" pair is a fallback, used only when no explicit "sozlesme" or "hakedis"
        // key is set.
        var v = b.Al("v") ?? "";
        var sid = CashFlow.ParseId(b.Al("sozlesme") ?? (v == "tasaron_sozlesme" ? b.Al("id") : null));
        var hid = CashFlow.ParseId(b.Al("hakedis") ?? (v == "hakedis" ? b.Al("id") : null));
        // An id of 0 means none was given, and no lookup is made.
        var h = hid != 0 ? app.Bul("hakedis", hid) : null;
        if (h != null)
        {
            // A found record's own contract takes precedence over any contract id in the
            // parameters.
            sid = h.Tam("sozlesme_id");
        }
        var s = sid != 0 ? app.Bul("tasaron_sozlesme", sid) : null;
        // A null project list lifts the check. Otherwise a contract belonging to another project
        // returns (null, null).
        var projeler = CashFlow.YetkiliProjeler(app);
        if (s != null && projeler != null && !projeler.Contains(s.Tam("proje_id")))
        {
            return (null, null);
        }

        // A payment record is returned only together with its contract.
        return (s, s == null ? null : h);
    }

    private static Dictionary<string, string>? Gonderi(SayfaBaglami b)
    {
        // Without "g:islem" the page was opened rather than posted, and stored values are used.
        // With it, a key such as "g:miktar.12" comes back as "miktar.12".
        if (!b.Parametreler.ContainsKey("g:islem"))
        {
            return null;
        }

        return b.Parametreler.Where(kv => kv.Key.StartsWith(Onek, StringComparison.Ordinal))
            .ToDictionary(kv => kv.Key[Onek.Length..], kv => kv.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Number style with the invariant culture reads "1,234.5" as 1234.5. Null or unparseable text
    /// gives null.
    /// </summary>
    private static decimal? Sayi(string? s) =>
        s != null && decimal.TryParse(s, System.Globalization.NumberStyles.Number, Inv, out var x)
            ? x : null;

    /// <summary>
    /// Only the first ten characters are parsed, so a trailing time part is ignored. Shorter or
    /// malformed text gives null.
    /// </summary>
    private static DateTime? Tarih(string? s) =>
        s != null && s.Length >= 10 && DateTime.TryParseExact(s[..10], "yyyy-MM-dd", Inv,
            System.Globalization.DateTimeStyles.None, out var x) ? x : null;

    /// <summary>Hesap + kaydedilecek kayıt. Kaydetme, salt okuma karar varsayılanları aynı yerde.</summary>
    private sealed class Durum
    {
        public required Kayit Sozlesme { get; init; }
        public Kayit? Hakedis { get; init; }
        public bool Onayli { get; init; }
        public long Donem { get; init; }
        /// <summary>
        /// Header fields to save, built from posted values, from the stored record or from
        /// defaults.
        /// </summary>
        public required Kayit H { get; init; }
        public required List<Kayit> SozlesmeKalemleri { get; init; }
        /// <summary>
        /// Daily-report quantity totals per contract item id. Only items linked to a budget item
        /// get an entry.
        /// </summary>
        public required Dictionary<long, decimal> Oneri { get; init; }
        /// <summary>
        /// One entry per contract item, holding this period's quantity and the existing line id if
        /// there is one. This list is the input to HakedisHesapla.
        /// </summary>
        public required List<Kayit> Satirlar { get; init; }
        public required Hesap Hesap { get; init; }
    }

    /// <summary>
    /// Builds the header record, line quantities and suggestions, then runs the calculation. Both
    /// rendering and Submit call it, so the precedence between posted values, stored values and
    /// defaults is decided only here.
    /// </summary>
    private static Durum Hazirla(Uygulama app, Kayit s, Kayit? hakedis,
        Dictionary<string, string>? g, bool yonetici, bool parasiz)
    {
        var sid = s.Id;
        var post = g != null;
        // Salt okunurluk durumdan belirlenir.
        var onayli = hakedis != null && CashFlow.OnayliHakedis.Contains(hakedis.Metin("durum"));

        var kalemler = app.Kalemler("tasaron_sozlesme", sid);
        var mevcut = new Dictionary<long, Kayit>();
        if (hakedis != null)
        {
            foreach (var k in app.Kalemler("hakedis", hakedis.Id))
            {
                mevcut[k.Tam("sozlesme_kalem_id")] = k;
            }
        }
        var hid = hakedis?.Id;
        // An existing record keeps its own period. A new one takes the next period from
        // SonrakiDonem.
        var donem = hakedis != null ? hakedis.Tam("donem_no") : CashFlow.SonrakiDonem(app, sid);
        // End date of the latest earlier period that reached an approved or paid state. Drafts and
        // pending records are not counted.
        var oncekiBit = app.Db.DegerMetin(
            "SELECT MAX(`donem_bitis`) FROM `hakedis` WHERE `sozlesme_id` = ?" +
            " AND `donem_no` < ? AND `durum` IN ('onaylandi','kismi_odendi','odendi')", sid, donem);
        // Start date is chosen in this order: the stored start, then the day after that earlier
        // end, then the contract start, then the first day of the month.
        var varsayiliBas = hakedis?.MetinVeyaNull("donem_baslangic")
            ?? (string.IsNullOrEmpty(oncekiBit)
                ? (s.Bos("baslangic_tarihi") ? Tr.AyBasi() : s.Metin("baslangic_tarihi"))
                : Tr.TarihEkle(oncekiBit, 1, "day"));
        // In posted mode, a key that is present wins even when its value is null. A missing key
        // falls back to the default.
        string? GonderiDegeri(string ad, string varsayilan) => post
            ? (g!.TryGetValue(ad, out var d) ? d : varsayilan) : varsayilan;
        // A missing or unparseable amount becomes 0.
        decimal Tutar(string ad) => Sayi(GonderiDegeri(ad, hakedis != null ? Cevir.Metin(hakedis.Ondalik(ad)) : "0")) ?? default;

        // donem_bitis falls back to today when the given text does not resolve to a date. For
        // non-managers, fazla_is_onayi keeps the stored flag, or 0 on a new record.
        var H = new Kayit
        {
            ["sozlesme_id"] = sid, ["donem_no"] = donem,
            ["donem_baslangic"] = Alan.TarihCoz(GonderiDegeri("donem_baslangic", varsayiliBas) ?? ""),
            ["donem_bitis"] = Alan.TarihCoz(GonderiDegeri("donem_bitis", hakedis?.MetinVeyaNull("donem_bitis") ?? Tr.Bugun()) ?? "") ?? Tr.Bugun(),
            ["malzeme_kesinti"] = Tutar("malzeme_kesinti"), ["ceza_kesinti"] = Tutar("ceza_kesinti"),
            ["diger_kesinti"] = Tutar("diger_kesinti"),
            ["kesinti_aciklama"] = (GonderiDegeri("kesinti_aciklama", hakedis?.Metin("kesinti_aciklama") ?? "") ?? "").Trim(),
            ["bildirilen_iscilik"] = Tutar("bildirilen_iscilik"),
            ["fazla_is_onayi"] = yonetici
                ? (Cevir.Bool(GonderiDegeri("fazla_is_onayi", hakedis?.Metin("fazla_is_onayi") ?? "0")) ? 1 : 0)
                : (hakedis?.Tam("fazla_is_onayi") ?? 0),
        };
        // Kesinti alanları parasız rolde ekrana çıkmaz; kayıttaki değerler korunur.
        if (parasiz && hakedis != null)
        {
            // Raw stored values overwrite what was built above, so the site-chief role, which
            // posts no deduction keys, never changes them.
            foreach (var alan in new[] { "malzeme_kesinti", "ceza_kesinti", "diger_kesinti",
                "kesinti_aciklama", "bildirilen_iscilik" })
            {
                H[alan] = hakedis[alan];
            }
        }

        var oneri = new Dictionary<long, decimal>();
        foreach (var k in kalemler)
        {
            // Items without a budget link never get a suggestion.
            if (k.Bos("butce_kalem_id"))
            {
                continue;
            }
            // Sums daily-report quantities for the same project, subcontractor and budget item
            // within the period dates from H. After a recalculation these are the posted dates. A
            // missing start date uses a fixed lower-bound string.
            oneri[k.Id] = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(k.`miktar`),0) FROM `gunluk_rapor_kalem` k JOIN `gunluk_rapor` r" +
                " ON r.`id` = k.`gunluk_rapor_id` WHERE r.`proje_id` = ? AND k.`tasaron_id` = ?" +
                " AND k.`butce_kalem_id` = ? AND r.`tarih` BETWEEN ? AND ?",
                s.Tam("proje_id"), s.Tam("tasaron_id"), k.Tam("butce_kalem_id"),
                H.MetinVeyaNull("donem_baslangic") ?? "0000-00-00", H.Metin("donem_bitis"));
        }

        // A posted request without islem counts as a plain recalculation.
        var islem = post ? g!.GetValueOrDefault("islem") ?? "hesapla"
                         : "";
        // Previous cumulative quantity per item, excluding this record's own lines.
        var onceki = CashFlow.OncekiKumulatif(app, sid, donem, hid);
        var satirlar = new List<Kayit>();
        foreach (var k in kalemler)
        {
            var kalemId = k.Id;
            decimal miktar;
            if (post)
            {
                var m = Sayi(g!.GetValueOrDefault("miktar." + kalemId.ToString(Inv)));
                var y = Sayi(g!.GetValueOrDefault("yuzde." + kalemId.ToString(Inv)));
                // With "oneri", a positive suggestion overwrites any typed quantity. Items without
                // a positive suggestion keep their posted quantity or percentage.
                if (islem == "oneri" && (oneri.GetValueOrDefault(kalemId) > 0))
                {
                    m = oneri[kalemId];
                }
                else if (y != null && (m == null || m == 0))
                {
                    // The percentage is a cumulative target. For example, contract 200, 60 % and
                    // previous cumulative 80 give 200 × 60 / 100 − 80 = 40. A target below the
                    // previous cumulative yields a negative quantity.
                    m = CashFlow.Yuvarla(k.Ondalik("miktar") * y.Value / 100m - onceki.GetValueOrDefault(kalemId), 4);
                }
                miktar = m ?? 0m;
            }
            else
            {
                // When nothing was posted, the stored quantity is used, or 0 for items not on the
                // record.
                miktar = mevcut.TryGetValue(kalemId, out var akt) ? akt.Ondalik("bu_donem_miktar") : 0m;
            }
            // Kayıt id'si: varsa onu gönder.
            satirlar.Add(new Kayit
            {
                ["id"] = mevcut.TryGetValue(kalemId, out var akt2) ? akt2.Id : null,
                ["sozlesme_kalem_id"] = kalemId, ["bu_donem_miktar"] = miktar,
            });
        }
        return new Durum
        {
            Sozlesme = s, Hakedis = hakedis, Onayli = onayli, Donem = donem, H = H,
            SozlesmeKalemleri = kalemler, Oneri = oneri, Satirlar = satirlar,
            Hesap = CashFlow.HakedisHesapla(app, H, satirlar, hid),
        };
    }
}
