/*
 * Builds six printable documents from one database record each: a progress-payment report, a
 * subcontract, a sale payment plan, a cash receipt, a material order form and a daily site report.
 * Each public method first loads related records through the app, then sends boxes, definition
 * tables, item tables, totals, notes and signatures to the writer it is given, and the order of
 * those calls is the order of the document. The methods share no state. The two helpers at the top
 * build optional text pieces and signed money rows for them, and most totals come from stored
 * fields rather than being recalculated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static YapiKasa.CashFlow;

namespace YapiKasa;

/// <summary>Yapı Kasa belgeleri: hakediş raporu, taşeron sözleşmesi, daire satış ödeme planı,
/// makbuz, malzeme sipariş formu ve şantiye günlük raporu.</summary>
public static class YkBelgeler
{
    /// <summary>
    /// Keeps only pieces that are not null or whitespace, so an optional part passed as null leaves
    /// no stray separator: (" · ", "a", null) gives "a", and all-blank input gives an empty string.
    /// </summary>
    static string Birlesik(string ayrac, params string[] parcalar) => string.Join(ayrac, parcalar.Where(p => !string.IsNullOrWhiteSpace(p)));
    /// <summary>
    /// The minus prefix appears only when eksi is set and the amount is above zero, so a zero
    /// deduction prints as a plain amount: (x, 500m, true) gives "− " plus the formatted 500, while
    /// (x, 0m, true) gives only the formatted 0.
    /// </summary>
    internal static (string Etiket, string Deger) MoneyRow(string etiket, decimal tutar, bool eksi = false)
        => (etiket, (eksi && tutar > 0m ? "− " : "") + Tr.ParaBicim(tutar));

    #region Hakediş raporu

    /// <summary>Dönem hakediş belgesi: metraj cetveli + kesinti dökümü.</summary>
    /// <param name="kayit">hakediş kaydı.</param>
    /// <param name="app">Uygulama.</param>
    public static void HakedisRaporu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // All three lookups may return null, and every later use goes through ?. or an explicit
        // null check, so a missing contract, subcontractor or project leaves blank text instead of
        // failing.
        var sozlesme = app.Bul("tasaron_sozlesme", kayit.Tam("sozlesme_id"));
        var tasaron = app.Bul("cari", kayit.Tam("tasaron_id"));
        var proje = app.Bul("proje", kayit.Tam("proje_id"));
        // The ?? guards against Ayar returning null even though an empty default is passed.
        string firma = app.Ayar("firma_adi", "") ?? "";

        // The Trim('/', ' ') in the location line removes the separator when one side is empty: an
        // empty district with province "Ankara" gives " / Ankara", which trims to "Ankara", and
        // both empty gives "".
        b.Kutular(new KutuIcerigi("İşveren (yüklenici firma)", new[]
        {
            $"**{firma}**",
            $"Proje: {proje?.Metin("ad")}",
            $"{proje?.Metin("ilce")} / {proje?.Metin("il")}".Trim('/', ' ')
        }), new KutuIcerigi("Taşeron (alt yüklenici)", new[]
        {
            $"**{tasaron?.Metin("unvan")}**",
            Birlesik(" · ", tasaron == null || tasaron.Bos("vkn_tckn") ? null : $"VKN/TCKN: {tasaron.Metin("vkn_tckn")}",
                tasaron == null || tasaron.Bos("vergi_dairesi") ? null : $"{tasaron.Metin("vergi_dairesi")} V.D."),
            tasaron == null || tasaron.Bos("sgk_alt_isveren_no") ? "" : $"SGK alt işveren no: {tasaron.Metin("sgk_alt_isveren_no")}"
        }));

        b.TanimTablosu(new[]
        {
            ("Sözleşme", $"{sozlesme?.Metin("sozlesme_no")} — {sozlesme?.Metin("konu")}"),
            ("Hakediş no / dönem", $"{kayit.Metin("hakedis_no")} · {kayit.Metin("donem_no")}. dönem · {Tr.TarihBicim(kayit["donem_baslangic"])} – {Tr.TarihBicim(kayit["donem_bitis"])}"),
            ("Durum", app.Goster("hakedis", "durum", kayit["durum"]) + (kayit.Bos("onay_tarihi") ? "" : $" · onay {Tr.TarihBicim(kayit["onay_tarihi"])} ({app.KullaniciAdi(kayit.TamVeyaNull("onaylayan"))})"))
        });

        // sira numbers the rows from 1 in line-item order. kumulatifToplam is rebuilt from the
        // items here and is not read from the record.
        decimal kumulatifToplam = 0m; int sira = 1;
        var satirlar = new List<IReadOnlyList<string>>();
        foreach (var k in app.Kalemler("hakedis", kayit.Id))
        {
            // A missing contract item shows "—" for the work item and an empty unit.
            var sk = app.Bul("tasaron_sozlesme_kalem", k.Tam("sozlesme_kalem_id"));
            // Each line's cumulative amount is quantity times unit price, put through Yuvarla with
            // 2 before it is added. The total therefore sums the per-line results, and other
            // amount columns still show stored fields.
            decimal kumulatifTutar = Yuvarla(k.Ondalik("kumulatif_miktar") * k.Ondalik("birim_fiyat"), 2);
            kumulatifToplam += kumulatifTutar;
            satirlar.Add(new[]
            {
                sira++.ToString(Inv), sk?.Metin("is_kalemi") ?? "—", sk != null && Birimler.TryGetValue(sk.Metin("birim"), out var bi) ? bi : "",
                Tr.SayiKisa(k["sozlesme_miktar"]), Tr.SayiKisa(k["onceki_kumulatif"]),
                $"**{Tr.SayiKisa(k["bu_donem_miktar"])}**", Tr.SayiKisa(k["kumulatif_miktar"]),
                $"%{Tr.SayiKisa(k["ilerleme_yuzde"], 1)}", Tr.ParaBicim(k["birim_fiyat"]),
                $"**{Tr.ParaBicim(k["bu_donem_tutar"])}**", Tr.ParaBicim(kumulatifTutar)
            });
        }
        b.Bolum("Metraj cetveli");
        // The index list picks columns 0 and 3 to 10, so only the item name and unit columns (1
        // and 2) are left out.
        BelgeServisi.TabloYaz(b, new[] { "#", "İş kalemi", "Birim", "Sözleşme", "Önceki", "Bu dönem", "Kümülatif", "%", "Birim fiyat", "Bu dönem tutar", "Kümülatif tutar" }, satirlar, new[] { 0, 3, 4, 5, 6, 7, 8, 9, 10 });

        // Kesinti dökümü.
        decimal oncekiToplam = Yuvarla(kumulatifToplam - kayit.Ondalik("brut_tutar"), 2);
        // The previous total is derived as the recomputed cumulative total minus this period's
        // stored gross. For example, 150,000 cumulative and 40,000 gross give 110,000. Any gap
        // between the item lines and the stored gross ends up in this figure.
        var toplamlarRows = new List<(string, string)>
        {
            // Rows passed with true are deductions and get the minus sign when positive. The
            // cumulative, gross and VAT rows never do.
            MoneyRow("Kümülatif toplam", kumulatifToplam), MoneyRow("Önceki hakedişler toplamı", oncekiToplam, true), MoneyRow("Bu dönem brüt hakediş", kayit.Ondalik("brut_tutar")),
            MoneyRow($"KDV (%{Tr.SayiKisa(kayit["kdv_orani"], 4)})", kayit.Ondalik("kdv_tutari")),
            MoneyRow($"KDV tevkifatı ({Tr.SayiKisa(kayit.Ondalik("tevkifat_orani") * 10, 4)}/10)", kayit.Ondalik("kdv_tevkifat"), true),
            MoneyRow($"Teminat kesintisi (%{Tr.SayiKisa(kayit["teminat_yuzde"], 4)})", kayit.Ondalik("teminat_kesinti"), true),
            MoneyRow("Avans mahsubu", kayit.Ondalik("avans_mahsup"), true),
            MoneyRow($"Stopaj (%{Tr.SayiKisa(kayit["stopaj_yuzde"], 4)})", kayit.Ondalik("stopaj"), true)
        };
        // Material, penalty and other deductions are added only when positive, while the fixed
        // rows above always print, even at zero.
        if (kayit.Ondalik("malzeme_kesinti") > 0) toplamlarRows.Add(MoneyRow("Malzeme kesintisi", kayit.Ondalik("malzeme_kesinti"), true));
        if (kayit.Ondalik("ceza_kesinti") > 0) toplamlarRows.Add(MoneyRow("Ceza kesintisi", kayit.Ondalik("ceza_kesinti"), true));
        if (kayit.Ondalik("diger_kesinti") > 0) toplamlarRows.Add(MoneyRow("Diğer kesinti", kayit.Ondalik("diger_kesinti"), true));
        // The net row uses the stored net_odenecek and is not computed from the rows above, so it
        // is always added last.
        toplamlarRows.Add(("NET ÖDENECEK", Tr.ParaBicim(kayit["net_odenecek"])));
        b.Toplamlar(toplamlarRows);

        // The note is built from the net amount in words, an optional deduction explanation, a
        // fixed tax and guarantee sentence, and a payment sentence that appears only when odenen
        // is above zero.
        b.Not($"Yalnız {Tr.Yaziyla(kayit["net_odenecek"])}." + (kayit.Bos("kesinti_aciklama") ? "" : $" Kesinti açıklaması: {kayit.Metin("kesinti_aciklama")}.") +
              " Stopaj ve KDV tevkifatı işveren tarafından vergi dairesine beyan edilir; teminat kesintisi geçici / kesin kabulde iade edilir." +
              (kayit.Ondalik("odenen") > 0 ? $" Bu hakediş için yapılan ödeme: {Tr.ParaBicim(kayit["odenen"])}." : ""));
        // The preparer signature carries only a title, with no name or caption.
        b.Imzalar(new Imza("Düzenleyen (şantiye şefi)"), new Imza("Taşeron", tasaron?.Metin("unvan"), "İmza"), new Imza("Onaylayan", firma, "İmza"));
    }
    #endregion

    #region Taşeron sözleşmesi

    /// <summary>Şablon birim fiyatlı taşeron sözleşmesi (hukuk denetimi bekler).</summary>
    /// <param name="kayit">Sözleşme kartı + kalemleri.</param>
    /// <param name="app">Uygulama.</param>
    public static void TasaronSozlesmesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var tasaron = app.Bul("cari", kayit.Tam("tasaron_id"));
        var proje = app.Bul("proje", kayit.Tam("proje_id"));
        // Both the default and the ?? fall back to "İşveren", so the employer name is never empty.
        string firma = app.Ayar("firma_adi", "İşveren") ?? "İşveren";
        string il = proje?.Metin("il") ?? "";
        // A withholding code not found in TevkifatEtiket prints as "—".
        string tevkifatEtiket = TevkifatEtiket.TryGetValue(kayit.Metin("kdv_tevkifat"), out var tk) ? tk : "—";
        string malzeme = app.Goster("tasaron_sozlesme", "malzeme_kimde", kayit["malzeme_kimde"]);
        // Ada and parsel appear only when set, so this is empty when the project is missing or has
        // neither value.
        string adaParsel = Birlesik(" ", proje == null || proje.Bos("ada") ? null : $"ada {proje.Metin("ada")}", proje == null || proje.Bos("parsel") ? null : $"parsel {proje.Metin("parsel")}");

        // Articles are numbered later in list order. The advance and daily-penalty sentences
        // appear only when their amounts are positive, and missing dates print as "…". The payment
        // term comes from SektorAyarTam with a default of 15, and the jurisdiction uses the
        // project province or "…".
        var maddeler = new List<(string Baslik, string Metin)>
        {
            ("Konu", $"İşbu sözleşmenin konusu, {proje?.Metin("ad")} projesinde ({adaParsel}) «{kayit.Metin("konu")}» işinin ekteki birim fiyat cetveline, projelere, teknik şartnamelere ve iş güvenliği kurallarına uygun olarak yapılmasıdır."),
            ("Bedel", $"Sözleşme bedeli KDV hariç {Tr.ParaBicim(kayit["sozlesme_bedeli"])} ({Tr.Yaziyla(kayit["sozlesme_bedeli"])}) olup {app.Goster("tasaron_sozlesme", "sozlesme_turu", kayit["sozlesme_turu"])} esasına dayanır. Birim fiyatlı işlerde ödeme, yerinde ölçülen ve işverence onaylanan gerçek metraj üzerinden yapılır."),
            ("Hakediş ve kesintiler", $"Hakedişler dönemsel ve kümülatif metraj esasıyla düzenlenir. Her hakedişten %{Tr.SayiKisa(kayit["teminat_kesinti_yuzde"], 4)} teminat, %{Tr.SayiKisa(kayit["stopaj_yuzde"], 4)} stopaj kesilir; KDV %{Tr.SayiKisa(kayit["kdv_orani"], 4)} olup {tevkifatEtiket} oranında tevkifat uygulanır." +
                (kayit.Ondalik("avans_tutari") > 0 ? $" Verilen {Tr.ParaBicim(kayit["avans_tutari"])} avans, her hakedişin %{Tr.SayiKisa(kayit["avans_mahsup_yuzde"], 4)}'i oranında mahsup edilir." : "") +
                $" Onaylanan hakediş, onay tarihinden itibaren {app.SektorAyarTam("hakedis_odeme_gun", 15)} gün içinde ödenir."),
            ("Süre ve gecikme", $"İşe başlama tarihi {(kayit.Bos("baslangic_tarihi") ? "…" : Tr.TarihBicim(kayit["baslangic_tarihi"]))}, iş bitim tarihi {(kayit.Bos("bitis_tarihi") ? "…" : Tr.TarihBicim(kayit["bitis_tarihi"]))}'dir." +
                (kayit.Ondalik("gunluk_gecikme_cezasi") > 0 ? $" Taşeron kaynaklı gecikmelerde her gün için {Tr.ParaBicim(kayit["gunluk_gecikme_cezasi"])} gecikme cezası hakedişten kesilir." : "")),
            ("Malzeme", $"İşte kullanılacak malzeme: {malzeme}. İşveren tarafından verilen malzemenin israfı ve kaybı taşerona aittir; fire oranını aşan miktar malzeme kesintisi olarak hakedişten düşülür."),
            ("İş sağlığı ve güvenliği", "Taşeron, 6331 sayılı İş Sağlığı ve Güvenliği Kanunu ve ilgili yönetmeliklere uymakla, çalışanlarına İSG eğitimi aldırmak, kişisel koruyucu donanım sağlamak ve sağlık raporlarını işverene teslim etmekle yükümlüdür."),
            ("SGK ve personel", "Taşeron, alt işveren olarak SGK'ya bildirimde bulunur; çalışanlarını sigortalı çalıştırır, aylık prim hizmet belgelerini ve ödeme dekontlarını hakedişle birlikte işverene teslim eder. Ustaların yetki / mesleki yeterlilik belgeleri işe başlamadan önce verilir."),
            ("Kabul ve teminat iadesi", "İşin tamamlanmasından sonra geçici kabul yapılır; kesilen teminat, kesin kabulde ve taşeronun SGK ilişiksizlik ile vergi borcu bulunmadığını belgelemesi hâlinde iade edilir."),
            ("Fesih", "Taşeronun sözleşme şartlarına aykırı davranması, işi terk etmesi ya da iş programına göre ciddi gecikmesi hâlinde işveren sözleşmeyi yazılı bildirimle feshedebilir; yapılan işler hakediş esasıyla tasfiye edilir."),
            ("Uyuşmazlık", $"Bu sözleşmeden doğacak uyuşmazlıklarda {(il.Length > 0 ? il : "…")} mahkemeleri ve icra daireleri yetkilidir.")
        };

        var vergiDairesi = app.Ayar("firma_vergi_dairesi", "") ?? "";
        // The tax office gets " V.D. " only when set, and Trim removes leftover spaces when the
        // tax number is empty. The subcontractor box uses the same pattern, guarded for a missing
        // record.
        b.Kutular(new KutuIcerigi("İşveren", new[] { $"**{firma}**", app.Ayar("firma_adres", "") ?? "", $"{(vergiDairesi.Length > 0 ? $"{vergiDairesi} V.D. " : "")}{app.Ayar("firma_vergi_no", "")}".Trim() }),
            new KutuIcerigi("Taşeron", new[] { $"**{tasaron?.Metin("unvan")}**", tasaron?.Metin("adres") ?? "", $"{(tasaron == null || tasaron.Bos("vergi_dairesi") ? "" : $"{tasaron.Metin("vergi_dairesi")} V.D. ")}{tasaron?.Metin("vkn_tckn")}".Trim() }));
        b.TanimTablosu(new[] { ("Sözleşme no / tarih", $"{kayit.Metin("sozlesme_no")} · {Tr.TarihBicim(kayit["sozlesme_tarihi"])}"), ("Proje / şantiye adresi", $"{proje?.Metin("ad")} — {proje?.Metin("adres")}") });

        // The article counter runs on past the fixed list, so special conditions take the next
        // number without a further increment, because they are the last article.
        int madde = 1;
        foreach (var (baslik, metin) in maddeler)
            b.Paragraf($"**Madde {madde++} — {baslik}:** {metin}");
        if (!kayit.Bos("ozel_sartlar")) b.Paragraf($"**Madde {madde} — Özel şartlar:** " + kayit.Metin("ozel_sartlar"));

        b.Bolum("Ek-1: Birim fiyat cetveli");
        // The counter is captured by the Select lambda and advances as the rows are enumerated,
        // giving 1, 2, 3 in item order.
        int i = 1;
        BelgeServisi.TabloYaz(b, new[] { "#", "İş kalemi", "Birim", "Miktar", "Birim fiyat", "Tutar" }, app.Kalemler("tasaron_sozlesme", kayit.Id).Select(k => new[]
        {
            (i++).ToString(Inv), k.Metin("is_kalemi"), Birimler.TryGetValue(k.Metin("birim"), out var bi) ? bi : "",
            Tr.SayiKisa(k["miktar"]), Tr.ParaBicim(k["birim_fiyat"]), Tr.ParaBicim(k["tutar"])
        }), new[] { 0, 3, 4, 5 });
        // The total shows the stored contract price and not a sum of the item amounts listed
        // above.
        b.Toplamlar(new[] { ("Sözleşme bedeli (KDV hariç)", Tr.ParaBicim(kayit["sozlesme_bedeli"])) });
        b.Not("Bu metin örnek şablondur; imzalamadan önce hukuk danışmanınızla gözden geçirin.");
        b.Imzalar(new Imza("İşveren", firma, "Kaşe / imza"), new Imza("Taşeron", tasaron?.Metin("unvan"), "Kaşe / imza"));
    }
    #endregion

    #region Daire satış ödeme planı

    /// <summary>Bağımsız bölüm satış ön teklif / ödeme planı formu.</summary>
    /// <param name="kayit">Satış kartı + taksitleri.</param>
    /// <param name="app">Uygulama.</param>
    public static void OdemePlani(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var musteri = app.Bul("cari", kayit.Tam("musteri_id"));
        var bb = app.Bul("bagimsiz_bolum", kayit.Tam("bagimsiz_bolum_id"));
        var proje = app.Bul("proje", kayit.Tam("proje_id"));
        // Builds the unit label, for example block "A", floor 3, number 12 gives "A Blok, Kat 3,
        // No 12". Without a block it gives "Kat 3, No 12", and with no unit record it gives "".
        string bbAd = bb == null ? "" : $"{(bb.Bos("blok") ? "" : $"{bb.Metin("blok")} Blok, ")}Kat {bb.Metin("kat")}, No {bb.Metin("daire_no")}".Trim();
        string iban = app.Ayar("firma_iban", "") ?? "";
        // IBAN dört karakterde bir boşluklu yazılır.

        b.Kutular(new KutuIcerigi("Alıcı", new[] { $"**{musteri?.Metin("unvan")}**", musteri == null || musteri.Bos("vkn_tckn") ? "" : $"TCKN/VKN: {musteri.Metin("vkn_tckn")}", Tr.TelefonBicim(musteri?.Metin("telefon")), musteri?.Metin("adres") ?? "" }),
            new KutuIcerigi("Bağımsız bölüm", new[] { $"**{proje?.Metin("ad")}**", $"{bbAd}{(bb != null && !bb.Bos("bb_no") ? $" · BB {bb.Metin("bb_no")}" : "")}", bb == null ? "" : $"{app.Goster("bagimsiz_bolum", "tip", bb["tip"])} · brüt {Tr.SayiKisa(bb["brut_m2"], 2)} m² · net {Tr.SayiKisa(bb["net_m2"], 2)} m²",
                Birlesik(" · ", bb == null || bb.Bos("arsa_payi") ? null : $"Arsa payı: {bb.Metin("arsa_payi")}", bb == null || bb.Bos("cephe") ? null : $"Cephe: {app.Goster("bagimsiz_bolum", "cephe", bb["cephe"])}") }));
        // When the unit's delivery date formats to an empty string, the table falls back to the
        // project's planned end date.
        string teslim = Tr.TarihBicim(bb?["teslim_tarihi"]);
        b.TanimTablosu(new[]
        {
            ("Satış no / tarihi", $"{kayit.Metin("satis_no")} · {Tr.TarihBicim(kayit["satis_tarihi"])}"),
            ("Satış bedeli", $"**{Tr.ParaBicim(kayit["satis_bedeli"])}** ({Tr.Yaziyla(kayit["satis_bedeli"])})"),
            ("Peşinat / kredi", $"{Tr.ParaBicim(kayit["pesinat"])} / {Tr.ParaBicim(kayit["kredi_tutari"])}"),
            ("Taksit", $"{kayit.Tam("taksit_sayisi")} taksit · ilk vade {Tr.TarihBicim(kayit["ilk_taksit_tarihi"])}" + (kayit.Ondalik("vade_farki_yuzde") > 0 ? $" · vade farkı %{Tr.SayiKisa(kayit["vade_farki_yuzde"], 4)}" : "")),
            ("Sözleşme", $"{app.Goster("daire_satis", "sozlesme_turu", kayit["sozlesme_turu"])}{(kayit.Bos("noter_yevmiye_no") ? "" : $" · yevmiye no {kayit.Metin("noter_yevmiye_no")}")}{(kayit.Bos("noter_tarihi") ? "" : $" · {Tr.TarihBicim(kayit["noter_tarihi"])}")}"),
            ("Tahmini teslim", teslim.Length > 0 ? teslim : Tr.TarihBicim(proje?["planlanan_bitis"]))
        });

        b.Bolum("Ödeme planı");
        // Installments are read straight from satis_taksit with a parameterised query, ordered by
        // due date and then sira. The # column shows the stored sira, so numbers follow the stored
        // field and not the display position.
        BelgeServisi.TabloYaz(b, new[] { "#", "Tür", "Vade", "Tutar", "Ödenen", "Kalan" }, app.Db.Satirlar("SELECT * FROM `satis_taksit` WHERE `daire_satis_id` = ? ORDER BY `vade_tarihi`, `sira`", kayit.Id).Select(t => new[]
        {
            t.Tam("sira").ToString(Inv), app.Goster("satis_taksit", "odeme_turu", t["odeme_turu"]), Tr.TarihBicim(t["vade_tarihi"]),
            Tr.ParaBicim(t["tutar"]), Tr.ParaBicim(t["odenen"]), Tr.ParaBicim(t["kalan"])
        }), new[] { 0, 3, 4, 5 });
        // All three plan totals are stored values from the sale record.
        b.Toplamlar(new[] { ("Plan toplamı", Tr.ParaBicim(kayit["plan_toplami"])), ("Tahsil edilen", Tr.ParaBicim(kayit["toplam_tahsil"])), ("Kalan borç", Tr.ParaBicim(kayit["kalan_borc"])) });
        // The IBAN note is written only when the setting is non-empty.
        if (iban.Length > 0)
        {
            // Spaces are removed first so an IBAN already stored in groups is not spaced twice.
            string temiz = iban.Replace(" ", "");
            // (length + 3) / 4 is the number of four-character groups, rounded up, and Math.Min
            // shortens the last group. A 26-character value gives 7 groups: six of 4 and one of 2.
            string biçimli = string.Join(" ", Enumerable.Range(0, (temiz.Length + 3) / 4).Select(x => temiz.Substring(x * 4, Math.Min(4, temiz.Length - x * 4))));
            b.Not($"Ödemeler için IBAN: **{biçimli}** — açıklamaya satış no ({kayit.Metin("satis_no")}) yazınız.");
        }
        b.Not("Bu form satış ön bilgisi ve ödeme planı niteliğindedir; mülkiyet devri tapuda, satış vaadi noterde yapılır. Kişisel verileriniz 6698 sayılı KVKK kapsamında satış sözleşmesinin ifası amacıyla işlenir.");
        b.Imzalar(new Imza("Alıcı", musteri?.Metin("unvan"), "İmza"), new Imza("Satıcı", app.Ayar("firma_adi", ""), "Kaşe / imza"));
    }
    #endregion

    #region Makbuz

    /// <summary>Kasa tahsilat / ödeme makbuzu.</summary>
    /// <param name="kayit">Kasa / banka hareketi kaydı.</param>
    /// <param name="app">Uygulama.</param>
    public static void Makbuz(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Any direction other than exactly "tahsilat" is treated as a payment, which switches the
        // wording and the signature roles.
        bool tahsilat = kayit.Metin("yon") == "tahsilat";
        // A linked account (cari) wins over staff, and with neither the counterparty is an empty
        // string.
        string karsiTaraf = kayit.Bos("cari_id") ? (kayit.Bos("personel_id") ? "" : app.GorunumAdi("personel", kayit.Tam("personel_id"))) : app.GorunumAdi("cari", kayit.Tam("cari_id"));
        decimal tutar = kayit.Ondalik("tutar");
        string sekil = app.Goster("kasa_hareket", "odeme_sekli", kayit["odeme_sekli"]);
        // Only one related record is shown, checked in order: sale, then progress payment, then
        // expense, then contract. The first filled id wins, and none gives "".
        string ilgili = kayit.Bos("ilgili_satis_id") ? (kayit.Bos("ilgili_hakedis_id") ? (kayit.Bos("ilgili_gider_id") ? (kayit.Bos("ilgili_sozlesme_id") ? "" : $"Sözleşme {app.GorunumAdi("tasaron_sozlesme", kayit.Tam("ilgili_sozlesme_id"))}") : $"Fatura / gider {app.GorunumAdi("gider", kayit.Tam("ilgili_gider_id"))}") : $"Hakediş {app.GorunumAdi("hakedis", kayit.Tam("ilgili_hakedis_id"))}") : $"Daire satışı {app.GorunumAdi("daire_satis", kayit.Tam("ilgili_satis_id"))}";

        b.Kutu(tahsilat ? $"Sayın {karsiTaraf}" : karsiTaraf, $"{Tr.TarihBicim(kayit["tarih"])} tarihinde **{Tr.ParaBicim(tutar)}** (yalnız {Tr.Yaziyla(tutar)}) {sekil} olarak {(tahsilat ? "tarafınızdan tahsil edilmiştir." : "tarafınıza ödenmiştir.")}",
            kayit.Bos("aciklama") ? null : $"Açıklama: {kayit.Metin("aciklama")}");
        var tanimlar = new List<(string, string)>
        {
            ("Belge no", kayit.Metin("hareket_no")),
            ("Hareket türü", KasaTur.TryGetValue(kayit.Metin("tur"), out var tur) ? tur.Ad : ""),
            ("Kasa / banka", kayit.Bos("hesap_id") ? "" : app.GorunumAdi("hesap", kayit.Tam("hesap_id")))
        };
        if (!kayit.Bos("proje_id")) tanimlar.Add(("Proje", app.GorunumAdi("proje", kayit.Tam("proje_id"))));
        if (ilgili.Length > 0) tanimlar.Add(("İlgili kayıt", ilgili));
        // Only cheque or note payments get this row. Trim('·', ' ') removes separators at the ends
        // when the number is empty or the due date formats to nothing.
        if (kayit.Metin("odeme_sekli") is "cek" or "senet") tanimlar.Add(("Çek / senet", $"{kayit.Metin("cek_senet_no")} · {kayit.Metin("cek_banka")} · vade {Tr.TarihBicim(kayit["cek_vade"])}".Trim('·', ' ')));
        // For sale receipts the sale is loaded again to show its current remaining debt. If it is
        // not found, the row is skipped.
        if (!kayit.Bos("ilgili_satis_id"))
        {
            var satis = app.Bul("daire_satis", kayit.Tam("ilgili_satis_id"));
            if (satis != null) tanimlar.Add(("Satışın kalan borcu", Tr.ParaBicim(satis["kalan_borc"])));
        }
        b.TanimTablosu(tanimlar);
        // With a collection the counterparty signs as payer and the record's creator as collector.
        // With a payment the roles are reversed.
        b.Imzalar(new Imza(tahsilat ? "Ödeyen" : "Teslim alan", karsiTaraf), new Imza(tahsilat ? "Tahsil eden" : "Ödeyen", app.KullaniciAdi(kayit.TamVeyaNull("olusturan_id"))));
    }
    #endregion

    #region Malzeme sipariş formu

    /// <summary>Sipariş formu belgesi.</summary>
    /// <param name="kayit">Sipariş kartı + kalemleri.</param>
    /// <param name="app">Uygulama.</param>
    public static void SiparisFormu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // The supplier is looked up only when an id is present, and a missing supplier prints "—"
        // as the title.
        var tedarikci = kayit.Bos("tedarikci_id") ? null : app.Bul("cari", kayit.Tam("tedarikci_id"));
        var proje = app.Bul("proje", kayit.Tam("proje_id"));
        b.Kutular(new KutuIcerigi("Tedarikçi", new[]
        {
            $"**{tedarikci?.Metin("unvan") ?? "—"}**", $"{(tedarikci == null || tedarikci.Bos("yetkili") ? "" : $"Yetkili: {tedarikci.Metin("yetkili")} · ")}{Tr.TelefonBicim(tedarikci?.Metin("telefon"))}".Trim('·', ' ')
            , tedarikci?.Metin("eposta") ?? ""
        }), new KutuIcerigi("Teslimat", new[] {
            $"**{proje?.Metin("ad")}**", kayit.Bos("teslim_yeri") ? proje?.Metin("adres") ?? "" : kayit.Metin("teslim_yeri"),
            $"İhtiyaç tarihi: **{Tr.TarihBicim(kayit["ihtiyac_tarihi"])}**", $"Ödeme vadesi: {kayit.Tam("odeme_vadesi_gun")} gün"
        }));

        int i = 1;
        BelgeServisi.TabloYaz(b, new[] { "#", "Malzeme", "Miktar", "Birim", "Birim fiyat", "KDV", "Tutar" }, app.Kalemler("malzeme_siparis", kayit.Id).Select(k => new[]
        {
            (i++).ToString(Inv), app.GorunumAdi("malzeme", k.Tam("malzeme_id")), Tr.SayiKisa(k["miktar"], 3),
            MalzemeBirim.TryGetValue(k.Metin("birim"), out var mb) ? mb : k.Metin("birim"),
            k.Ondalik("birim_fiyat") > 0 ? Tr.ParaBicim(k["birim_fiyat"]) : "—",
            $"%{Tr.SayiKisa(k["kdv_orani"], 4)}", Tr.ParaBicim(k["tutar"])
        }), new[] { 0, 2, 4, 5, 6 });
        // Subtotal, VAT and grand total are stored order values, not sums of the listed lines.
        b.Toplamlar(new[] { ("Ara toplam", Tr.ParaBicim(kayit["ara_toplam"])), ("KDV", Tr.ParaBicim(kayit["kdv_toplam"])), ("Genel toplam", Tr.ParaBicim(kayit["genel_toplam"])) });
        if (!kayit.Bos("aciklama")) b.Not($"Not: {kayit.Metin("aciklama")}");
        b.Not($"Lütfen irsaliye ve faturada sipariş numarasını ({kayit.Metin("siparis_no")}) belirtiniz. Şantiyeye teslimde miktar ve kalite kontrolü yapılır; eksik / hasarlı malzeme kabul edilmez.");
        // The approver cell is left empty when onaylayan is blank, instead of passing a null id to
        // KullaniciAdi.
        b.Imzalar(new Imza("Hazırlayan", app.KullaniciAdi(kayit.TamVeyaNull("talep_eden"))), new Imza("Onaylayan", kayit.Bos("onaylayan") ? "" : app.KullaniciAdi(kayit.TamVeyaNull("onaylayan"))));
    }
    #endregion

    #region Şantiye günlük raporu

    /// <summary>Şantiye günlük raporu: ekipler, iş listesi, fotoğraflar, olay.</summary>
    /// <param name="kayit">Günlük rapor + ekip satırları + fotoğraf ekleri.</param>
    /// <param name="app">Uygulama.</param>
    public static void GunlukRapor(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var proje = app.Bul("proje", kayit.Tam("proje_id"));
        var rows = new List<(string, string)>
        {
            ("Şantiye", $"{proje?.Metin("ad")} · ruhsat {proje?.Metin("yapi_ruhsat_no")}"),
            ("Tarih / hava", $"{Tr.TarihUzun(kayit["tarih"])} · {app.Goster("gunluk_rapor", "hava", kayit["hava"])}{(kayit["sicaklik"] == null ? "" : $" {kayit.Metin("sicaklik")} °C")} · {app.Goster("gunluk_rapor", "calisma_durumu", kayit["calisma_durumu"])}"),
            ("Sahadaki kişi", kayit.Tam("calisan_toplam").ToString(Inv)),
            ("Olay", app.Goster("gunluk_rapor", "olay_turu", kayit["olay_turu"]))
        };
        // The visitor row is added only when the field is filled.
        if (!kayit.Bos("ziyaretci")) rows.Add(("Ziyaretçi", kayit.Metin("ziyaretci")));
        b.TanimTablosu(rows);

        // A crew of type kendi_ekip is labelled as own crew. Others show the subcontractor's name,
        // or "Taşeron" without an id, and the quantity cell is filled only when miktar is above
        // zero. ToList materialises the rows so the count can be checked.
        var satirlar = app.Kalemler("gunluk_rapor", kayit.Id).Select(k => (IReadOnlyList<string>)new[]
        {
            k.Metin("ekip_turu") == "kendi_ekip" ? "Kendi ekip" : (k.Bos("tasaron_id") ? "Taşeron" : app.GorunumAdi("cari", k.Tam("tasaron_id"))),
            k.Tam("kisi_sayisi").ToString(Inv), k.Metin("blok_kat"),
            $"{k.Metin("is_tanimi")}{(k.Bos("butce_kalem_id") ? "" : $" ({app.GorunumAdi("butce_kalem", k.Tam("butce_kalem_id"))})")}".Trim(),
            k.Ondalik("miktar") > 0 ? $"{Tr.SayiKisa(k["miktar"], 2)} {(Birimler.TryGetValue(k.Metin("birim"), out var bi) ? bi : "")}" : ""
        }).ToList();
        // With no crew rows, one placeholder row of five cells keeps the table the same width as
        // its five headers.
        if (satirlar.Count == 0) satirlar.Add(new[] { "Ekip satırı girilmemiş.", "", "", "", "" });
        b.Bolum("Ekipler ve imalat");
        // Only the person count (1) and quantity (4) columns are listed.
        BelgeServisi.TabloYaz(b, new[] { "Ekip", "Kişi", "Blok / kat", "Yapılan iş", "Miktar" }, satirlar, new[] { 1, 4 });
        b.UzunMetin("Yapılan işler", kayit.MetinVeyaNull("yapilan_isler"));
        b.UzunMetin("Gelen malzeme / ekipman", kayit.MetinVeyaNull("gelen_malzeme_notu"));
        b.UzunMetin("Olay açıklaması", kayit.MetinVeyaNull("olay_aciklama"));

        // Candidates come from the two photo fields first, then from up to six attachments ordered
        // by id, so at most eight are collected.
        var fotolar = new List<string>();
        foreach (string alan in new[] { "fotograf1", "fotograf2" })
        {
            // Fields that DosyaYolu resolves to null are skipped.
            string yol = app.DosyaYolu(kayit.MetinVeyaNull(alan));
            if (yol != null) fotolar.Add(yol);
        }
        // Sistem eklerinden görseller
        foreach (var ek in app.Db.Satirlar("SELECT `yol` FROM `sistem_ek` WHERE `varlik` = 'gunluk_rapor' AND `kayit_id` = ? ORDER BY `id` LIMIT 6", kayit.Id))
        {
            string yol = ek.Metin("yol");
            // Only paths ending in a jpg, jpeg, png, gif or webp extension pass, ignoring case.
            // Other attachment types are skipped before path resolution.
            if (!System.Text.RegularExpressions.Regex.IsMatch(yol, @"\.(jpe?g|png|gif|webp)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
            string? p = app.DosyaYolu(yol);
            if (p != null) fotolar.Add(p);
        }
        // Paths whose file does not exist on disk are removed after collection, so the photo
        // section appears only when at least one file is present.
        fotolar = fotolar.Where(System.IO.File.Exists).ToList();
        if (fotolar.Count > 0)
        {
            b.Bolum("Fotoğraflar");
            // İki sütunlu düzen: fotoğraflar 180 px genişlikte ve yan yana.
            for (int i = 0; i < fotolar.Count; i += 2)
            {
                // Photos are taken in pairs. With an odd count the last row's right column is
                // filled with Bosluk instead of an image.
                var sol = fotolar[i];
                var sag = i + 1 < fotolar.Count ? fotolar[i + 1] : null;
                b.IkiSutun(x => x.Gorsel(sol, 180f, null, Hiza.Orta),
                          y => { if (sag != null) y.Gorsel(sag, 180f, null, Hiza.Orta); else y.Bosluk(); });
            }
        }
        // The control signature carries only a title, while the site chief shows the preparing
        // user's name.
        b.Imzalar(new Imza("Şantiye şefi", app.KullaniciAdi(kayit.TamVeyaNull("hazirlayan"))), new Imza("Kontrol"));
    }
    #endregion
}
