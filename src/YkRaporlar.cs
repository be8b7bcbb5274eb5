/*
 * Builds six report screens: a weekly cash-flow forecast, a subcontractor contract summary with a
 * guarantee-return tab, overdue instalment ageing per customer, material delivery and invoice
 * mismatch lists, a monthly timesheet summary per employee, and an account statement with a
 * printable reconciliation document. Each public method reads its filter values through
 * YkRaporDurumu and gathers data from CashFlow helpers or SQL. In one pass it fills the on-screen
 * rows, CSV rows, click-target ids and totals, then returns a vertical stack of cards. A filter
 * change goes through Degistir, which stores the value and refreshes the page, so the whole report
 * is rebuilt from scratch. CSV and print buttons capture the lists built in that pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YapiKasa
{
    /// <summary>Rapor ekranları: nakit akışı, taşeron özeti, taksit yaşlandırma, malzeme teslim eşleşmesi, puantaj dökümü ve cari ekstre.</summary>
    public static class YkRaporlar
    {
        /// <summary>
        /// Every number-to-text conversion and date parse or format below goes through this
        /// culture, so ids, month keys and chart labels come out the same whatever the user's
        /// regional settings are.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Shared handler for filter controls. It stores the new value under the report key, drops
        /// the page parameter of the same name, and refreshes the page. The refreshed page is then
        /// left with only the stored value for this setting and rebuilds the report with it.
        /// Because the refresh rebuilds everything, callers compare against the current value first
        /// to avoid a needless reload.
        /// </summary>
        private static void Degistir(Uygulama app, SayfaBaglami b, string rapor, string ad, string deger)
        {
            YkRaporDurumu.Yaz(app, rapor, ad, deger);
            b.Parametreler.Remove(ad);
            b.Yenile();
        }

        /// <summary>
        /// Thin alias for YkArayuz.GenisTablo. It gives a table a minimum width (900 or 1500 here)
        /// so wide column sets are not squeezed.
        /// </summary>
        private static System.Windows.UIElement Genis(System.Windows.UIElement tablo, double enAz) => YkArayuz.GenisTablo(tablo, enAz);
        /// <summary>
        /// Label for a filter bar, vertically centred so it lines up with the combo boxes and
        /// buttons beside it in Cubuk.
        /// </summary>
        private static System.Windows.Controls.TextBlock Etiket(string metin)
        {
            var t = Ui.Yazi(metin, false, 13, true, false);
            t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            return t;
        }

        /// <summary>
        /// Lays out filter-bar items in a wrapping row. Each framework element gets the same outer
        /// margin and vertical centring, so a narrow window wraps items onto new lines instead of
        /// clipping them.
        /// </summary>
        private static System.Windows.Controls.WrapPanel Cubuk(params System.Windows.UIElement[] ogeler)
        {
            var s = new System.Windows.Controls.WrapPanel();
            foreach (var o in ogeler)
            {
                // Items that are not FrameworkElement are added unchanged because Margin and
                // VerticalAlignment exist only on FrameworkElement.
                if (o is System.Windows.FrameworkElement f) { f.Margin = new System.Windows.Thickness(0, 3, 10, 3); f.VerticalAlignment = System.Windows.VerticalAlignment.Center; }
                s.Children.Add(o);
            }
            return s;
        }

        // ---------- Nakit akışı: 30/60/90/180 gün tahmini giriş-çıkış ----------

        /// <summary>Haftalık nakit akış tahmini: kalan taksitler (+ portföydeki çekler tahsil vadesinde) / hakediş ödeme günü (onaydan 15) + faturaların ödeme vadesi.</summary>
        public static object Nakit(Uygulama app, SayfaBaglami b)
        {
            // The horizon in days is the stored value, or "90" if nothing is stored, clamped to
            // the range 30 to 180. For example, "365" becomes 180 and "10" becomes 30.
            int gun = (int)Math.Max(30, Math.Min(180, Cevir.Tam(YkRaporDurumu.Oku(app, b, "nakit-akis", "gun") ?? "90")));
            // CashFlow.NakitAkis does the forecast itself. This method only walks the resulting
            // weeks and the starting balance in t.Baslangic.
            var t = CashFlow.NakitAkis(app, gun);
            var satirlar = new List<object[]>();
            var csv = new List<IReadOnlyList<object>>();
            var grafik = new List<(string Ad, double Deger)>();
            // Running sums of each inflow and outflow column across all weeks. They feed the
            // "expected in" and "expected out" stat cards, not the table footer.
            decimal taksit = 0, alinan = 0, verilen = 0, hakedis = 0, tedarik = 0;
            // One pass builds three parallel lists with one entry per week, all in the same order:
            // styled table cells, plain CSV values and chart points.
            for (int i = 0; i < t.Haftalar.Count; i++)
            {
                var h = t.Haftalar[i];
                taksit += h.Taksit; alinan += h.CekAlinan; verilen += h.CekVerilen; hakedis += h.Hakedis; tedarik += h.Tedarikci;
                // The first week carries a note that it includes overdue items. A negative
                // cumulative balance is shown in the danger colour so the first week the cash runs
                // short stands out.
                satirlar.Add(new object[] {
                    YkArayuz.IkiSatir(Tr.TarihBicim(h.Bas) + " – " + Tr.TarihBicim(h.Bit), i == 0 ? "vadesi geçmişler dahil" : null),
                    CashFlow.Para0(h.Taksit), CashFlow.Para0(h.CekAlinan), CashFlow.Para0(h.CekVerilen), CashFlow.Para0(h.Hakedis), CashFlow.Para0(h.Tedarikci),
                    YkArayuz.ArtiEksi(h.Net, CashFlow.Para0(h.Net)), h.Kumulatif < 0 ? YkArayuz.Renkli(CashFlow.Para0(h.Kumulatif), "DangerBrush", true) : YkArayuz.Kalin(CashFlow.Para0(h.Kumulatif))
                });
                csv.Add(new object[] { Tr.TarihBicim(h.Bas), Tr.TarihBicim(h.Bit), CashFlow.CsvTutar(h.Taksit), CashFlow.CsvTutar(h.CekAlinan), CashFlow.CsvTutar(h.CekVerilen), CashFlow.CsvTutar(h.Hakedis), CashFlow.CsvTutar(h.Tedarikci), CashFlow.CsvTutar(h.Net), CashFlow.CsvTutar(h.Kumulatif) });
                // The chart label is the week start turned from yyyy-MM-dd into dd.MM, so h.Bas
                // must be in exactly that form or ParseExact throws. Negative cumulative values
                // are drawn as 0 because the bar chart shows only the positive balance.
                grafik.Add((DateTime.ParseExact(h.Bas, "yyyy-MM-dd", Inv).ToString("dd.MM", Inv), (double)Math.Max(0m, h.Kumulatif)));
            }
            // The option values match gun.ToString(Inv), so the stored horizon preselects its
            // entry.
            var sure = Ui.Secim(null, new[] {
                new SecimOgesi("30", "30 gün"), new SecimOgesi("60", "60 gün"), new SecimOgesi("90", "90 gün"), new SecimOgesi("180", "180 gün") }, gun.ToString(Inv), null, false);
            sure.Width = 140;
            // The handler skips a refresh when the choice equals the horizon already in use, for
            // example when the selection is set while the control is being built.
            sure.Degisti += (_, _) => { string s = sure.SeciliDeger; if (s != null && s != gun.ToString(Inv)) Degistir(app, b, "nakit-akis", "gun", s); };
            // The lambda captures csv, so the export writes the rows built during this page build,
            // and the file name carries today's date.
            var csvButon = Ui.Buton("CSV indir", "hayalet", "indir", () => DisaAktar.Tablo(app, "nakit-akisi-" + Tr.Bugun(), "Nakit akışı", new[] { "Hafta başı", "Hafta sonu", "Taksit tahsilatı", "Alınan çek", "Verilen çek", "Hakediş ödemesi", "Tedarikçi ödemesi", "Net", "Kümülatif nakit" }, csv));
            // With no weeks, the end-of-horizon estimate falls back to the starting balance, so
            // the card never indexes an empty list.
            decimal sonKumulatif = t.Haftalar.Count > 0 ? t.Haftalar[t.Haftalar.Count - 1].Kumulatif : t.Baslangic;
            // Expected inflow is instalments plus received cheques. Expected outflow is issued
            // cheques, progress payments and supplier payments. Both are summed over the horizon
            // from the running totals above.
            var ozet = YkArayuz.DortluIzgara(
                Ui.Istatistik("Bugünkü kasa + banka", Tr.ParaBicim(t.Baslangic), "cuzdan", "mavi", "Bankadan geçmemiş çekler hariç"),
                Ui.Istatistik("Beklenen giriş", CashFlow.Para0(taksit + alinan), "gelen", "yesil", "Taksit + portföydeki çek"),
                Ui.Istatistik("Beklenen çıkış", CashFlow.Para0(verilen + hakedis + tedarik), "gonder", "kirmizi", "Verilen çek + hakediş + tedarikçi"),
                Ui.Istatistik(gun + " gün sonu tahmini nakit", CashFlow.Para0(sonKumulatif), "artis", "mor"));
            // Eight columns match the eight cells added per week; only the first, the week, is
            // left-aligned text.
            var tablo = Ui.Tablo(new[] {
                new TabloSutunu("Hafta", false, "1.6*"), new TabloSutunu("Taksit", true, "*"), new TabloSutunu("Alınan çek", true, "*"), new TabloSutunu("Verilen çek", true, "*"),
                new TabloSutunu("Hakediş", true, "*"), new TabloSutunu("Tedarikçi", true, "*"), new TabloSutunu("Net", true, "*"), new TabloSutunu("Kümülatif", true, "*") },
                satirlar, null, null, "Kayıt bulunamadı.");
            // The footnote reads the progress-payment delay from the sector setting
            // hakedis_odeme_gun, with 15 as the default, so the text shows the value actually in
            // use.
            return Ui.Dikey(16,
                Ui.Kart(Cubuk(Etiket("Süre"), sure, csvButon), null, null, null, new System.Windows.Thickness(16, 12, 16, 12)),
                ozet,
                Ui.Kart(Ui.CubukGrafik(grafik, "para", 190, "ana"), "Kümülatif nakit (haftalık)", aciklama: "Grafik kümülatif nakit bakiyesini gösterir"),
                Ui.Kart(Genis(tablo, 900), "Haftalık nakit akışı"),
                YkArayuz.Dipnot("Hakediş ödemeleri onay tarihinden " + app.SektorAyarTam("hakedis_odeme_gun", 15) + " gün sonra, vadesi girilmemiş faturalar fatura tarihinden 30 gün sonra varsayılır. Grafik kümülatif nakit bakiyesini gösterir."));
        }

        // ---------- Taşeron hakedişleri ve teminatlar ----------

        /// <summary>Taşeron sözleşmeleri: hakediş, kesinti ve borç özeti; ayrı sekmede teminat iade listesi.</summary>
        public static object Taseron(Uygulama app, SayfaBaglami b)
        {
            // Anything other than the exact stored value "teminat" falls back to the summary tab,
            // so an unknown or missing value cannot select a third layout.
            string sekme = YkRaporDurumu.Oku(app, b, "taseron-ozet", "sekme") == "teminat" ? "teminat" : "ozet";
            var satirlar = new List<object[]>();
            var idler = new List<long>();
            var csv = new List<IReadOnlyList<object>>();
            var toplam = new decimal[11];
            foreach (var s in app.Listele("tasaron_sozlesme", sirala: "sozlesme_no ASC"))
            {
                // CashFlow.SozlesmeOzet computes the contract's earned, deducted, paid and
                // guarantee figures. This loop only filters, sums and formats them.
                var o = CashFlow.SozlesmeOzet(app, s.Id);
                // On the guarantee tab, a contract is kept only when its status is provisional or
                // final acceptance and its guarantee balance is above 0.009. The && binds tighter
                // than ||, so failing either test skips the row.
                if (sekme == "teminat" && (s.Metin("durum") != "gecici_kabul" && s.Metin("durum") != "kesin_kabul" || o.TeminatBakiyesi <= 0.009m)) continue;
                // Tevkifat is folded into the other-deductions figure, giving 11 amounts. The same
                // array feeds the totals, the summary cells and the CSV, so all three stay
                // aligned.
                decimal[] degerler = { s.Ondalik("sozlesme_bedeli"), o.Hakedilen, o.TeminatKesilen, o.AvansMahsup, o.Stopaj, o.DigerKesinti + o.Tevkifat, o.Net, o.HakedisOdenen, o.KalanBorc, o.TeminatBakiyesi, o.KalanAvans };
                for (int i = 0; i < degerler.Length; i++) toplam[i] += degerler[i];
                // The first three cells (contract link, subcontractor and project, status badge)
                // are shared by both tabs. Each tab then appends its own amount cells.
                var temel = new object[] {
                    YkArayuz.LinkIkiSatir("tasaron_sozlesme", s.Id, s.Metin("sozlesme_no"), Tr.Kisalt(s.Metin("konu"), 40)),
                    YkArayuz.IkiSatir(app.GorunumAdi("cari", s.Tam("tasaron_id")), app.GorunumAdi("proje", s.Tam("proje_id"))),
                    YkArayuz.SecimRozeti(app, "tasaron_sozlesme", "durum", s["durum"]) };
                // The guarantee tab shows the provisional acceptance date, the return date (or a
                // muted "girilmedi" when empty), and the amount withheld, returned and remaining.
                // That is five cells after the shared three, matching its eight columns.
                if (sekme == "teminat")
                    satirlar.Add(temel.Concat(new object[] { Tr.TarihBicim(s["gecici_kabul_tarihi"]),
                        (s.Bos("teminat_iade_tarihi") ? (object)Ui.Yazi("girilmedi", true, 12.5, false, false) : Tr.TarihBicim(s["teminat_iade_tarihi"])),
                        Tr.ParaBicim(o.TeminatKesilen), Tr.ParaBicim(o.TeminatIade), YkArayuz.Kalin(Tr.ParaBicim(o.TeminatBakiyesi)) }).ToArray());
                else
                    satirlar.Add(temel.Concat(new object[] { CashFlow.Para0(degerler[0]), CashFlow.Para0(degerler[1]), CashFlow.Para0(degerler[2]), CashFlow.Para0(degerler[3]),
                        CashFlow.Para0(degerler[4]), CashFlow.Para0(degerler[5]), CashFlow.Para0(degerler[6]), CashFlow.Para0(degerler[7]), YkArayuz.Kalin(CashFlow.Para0(degerler[8])), CashFlow.Para0(degerler[9]), CashFlow.Para0(degerler[10]) }).ToArray());
                // idler stays index-aligned with satirlar because both get exactly one entry per
                // kept contract. The table's click handler relies on this to open the right
                // contract.
                idler.Add(s.Id);
                csv.Add(new[] { s.Metin("sozlesme_no"), app.GorunumAdi("cari", s.Tam("tasaron_id")), app.GorunumAdi("proje", s.Tam("proje_id")), app.Goster("tasaron_sozlesme", "durum", s["durum"]) }
                    .Concat(degerler.Select(d => CashFlow.CsvTutar(d))).ToList());
            }
            // Switching tabs goes through Degistir with the tab key, so the page rebuilds with the
            // other filter and column set.
            var sekmeCubugu = YkArayuz.Sekmeler(new Dictionary<string, string> { ["ozet"] = "Hakediş ve borç özeti", ["teminat"] = "Teminat iade listesi" }, sekme,
                k => Degistir(app, b, "taseron-ozet", "sekme", k));
            var csvButon = Ui.Buton("CSV indir", "hayalet", "indir", () => DisaAktar.Tablo(app, "taseron-ozeti-" + Tr.Bugun(), "Taşeron özeti",
                new[] { "Sözleşme", "Taşeron", "Proje", "Durum", "Sözleşme bedeli", "Hakedilen", "Teminat", "Avans mahsup", "Stopaj", "Tevkifat + diğer", "Net", "Ödenen", "Kalan borç", "Teminat bakiyesi", "Kalan avans" }, csv));
            System.Windows.UIElement tablo;
            if (sekme == "teminat")
                tablo = Ui.Tablo(new[] { new TabloSutunu("Sözleşme", false, "1.4*"), new TabloSutunu("Taşeron / proje", false, "1.8*"), new TabloSutunu("Durum"),
                        new TabloSutunu("Geçici kabul"), new TabloSutunu("İade tarihi"), new TabloSutunu("Kesilen", true), new TabloSutunu("İade edilen", true), new TabloSutunu("Bakiye", true) },
                    satirlar, null, i => Gezgin.Ac("tasaron_sozlesme", idler[i]), "Geçici / kesin kabulü yapılmış ve teminat bakiyesi olan sözleşme yok.");
            else
            {
                // Prepend adds to the front, so the three calls give "Toplam", null, null followed
                // by the 11 totals. That is 14 cells, one per summary column, with the text
                // columns left blank.
                var toplamSat = toplam.Select(d => (object)CashFlow.Para0(d)).Prepend(null!).Prepend(null!).Prepend("Toplam").ToArray();
                // The totals row is passed only when there are rows, so an empty report shows just
                // the empty-state message.
                tablo = Genis(Ui.Tablo(new[] { new TabloSutunu("Sözleşme", false, "1.3*"), new TabloSutunu("Taşeron / proje", false, "1.7*"), new TabloSutunu("Durum"),
                        new TabloSutunu("Bedel", true), new TabloSutunu("Hakedilen", true), new TabloSutunu("Teminat", true), new TabloSutunu("Avans mahsup", true),
                        new TabloSutunu("Stopaj", true), new TabloSutunu("Tevkifat + diğer", true), new TabloSutunu("Net", true), new TabloSutunu("Ödenen", true),
                        new TabloSutunu("Kalan borç", true), new TabloSutunu("Teminat bak.", true), new TabloSutunu("Kalan avans", true) },
                    satirlar, satirlar.Count > 0 ? toplamSat : null, i => Gezgin.Ac("tasaron_sozlesme", idler[i]), "Sözleşme yok."), 1500);
            }
            return Ui.Dikey(16,
                Cubuk(sekmeCubugu, csvButon),
                Ui.Kart(tablo, sekme == "teminat" ? "Teminat iade listesi" : "Sözleşme bazında hakediş, kesinti ve borç"));
        }

        // ---------- Müşteri ödemelerinin yaşlandırılması ----------

        /// <summary>Vadesi gelmiş taksitlerin gecikme dilimlerine göre dökümü (bugün, 1-30, 31-60, 61-90, 90+) ve müşteri bazında liste.</summary>
        public static object Yaslandirma(Uygulama app, SayfaBaglami b)
        {
            // The same today string decides which instalments count as due and feeds both queries
            // below as their first parameter.
            string bugun = Tr.Bugun();
            // A project id of 0 means no project filter.
            long projeId = CashFlow.ParseId(YkRaporDurumu.Oku(app, b, "taksit-yaslandirma", "proje"));
            var parametreler = new List<object> { bugun };
            // Selects active sales' instalments with more than 0.009 still owed and a due date on
            // or before today. One row per instalment is returned, to be bucketed by age in code.
            string sorgu = "SELECT s.`musteri_id`, s.`id` AS satis_id, t.`vade_tarihi`, t.`kalan` FROM `satis_taksit` t "
                + "JOIN `daire_satis` s ON s.`id` = t.`daire_satis_id` WHERE s.`durum` = 'aktif' AND t.`kalan` > 0.009 AND t.`vade_tarihi` <= ?";
            // The optional project id is appended after today, which is the order both SQL strings
            // expect their placeholders in, so the same parameter list is reused for the second
            // query.
            if (projeId != 0) { sorgu += " AND s.`proje_id` = ?"; parametreler.Add(projeId); }
            var dilimler = new Dictionary<long, YasDilimi>();
            foreach (var t in app.Db.Satirlar(sorgu, parametreler))
            {
                // gecen is the number of days from the due date to today. Because only dates up to
                // today are selected, it is 0 for items due today.
                int gecen = Tr.GunFarki(t.Metin("vade_tarihi"), bugun);
                long musteri = t.Tam("musteri_id");
                // The first instalment seen for a customer creates its bucket, seeded with that
                // due date as the oldest one so far.
                if (!dilimler.TryGetValue(musteri, out var d)) { d = new YasDilimi { EnEski = t.Metin("vade_tarihi") }; dilimler[musteri] = d; }
                decimal kalan = t.Ondalik("kalan");
                // Buckets: 0 days goes to "today", 1–30, 31–60, 61–90, and anything older to 90+.
                // For example, a remaining 5,000 overdue by 45 days is added to D60.
                if (gecen <= 0) d.Bugun += kalan; else if (gecen <= 30) d.D30 += kalan; else if (gecen <= 60) d.D60 += kalan; else if (gecen <= 90) d.D90 += kalan; else d.D90p += kalan;
                // Keeps the earliest due date with an ordinal text comparison. This gives
                // chronological order as long as both dates use the same fixed-width
                // year-month-day form.
                if (CashFlow.CompareOrdinalText(t.Metin("vade_tarihi"), d.EnEski) < 0) d.EnEski = t.Metin("vade_tarihi");
            }
            // Henüz vadesi gelmemiş taksitlerin kalanı (yaşlandırma tablosunda ayrı sütunda gösterilir).
            var gelecek = new Dictionary<long, decimal>();
            // Same join and filters as the first query but with due dates after today, summed per
            // customer. Customers who have only future instalments appear here but not in
            // dilimler, so they get no row.
            string sorguGelecek = "SELECT s.`musteri_id`, COALESCE(SUM(t.`kalan`),0) AS k FROM `satis_taksit` t JOIN `daire_satis` s ON s.`id` = t.`daire_satis_id` WHERE s.`durum` = 'aktif' AND t.`kalan` > 0.009 AND t.`vade_tarihi` > ?" + (projeId != 0 ? " AND s.`proje_id` = ?" : string.Empty) + " GROUP BY s.`musteri_id`";
            // Future amounts are looked up by customer id below; missing customers default to 0.
            foreach (var r in app.Db.Satirlar(sorguGelecek, parametreler)) gelecek[r.Tam("musteri_id")] = r.Ondalik("k");

            var satirlar = new List<object[]>();
            var idler = new List<long>();
            var csv = new List<IReadOnlyList<object>>();
            decimal t0 = 0, t30 = 0, t60 = 0, t90 = 0, t90p = 0, tGec = 0, tGelecek = 0;
            // Customers are listed by overdue total, largest first. Those with only due-today
            // amounts have Geciken 0 and sort to the end.
            foreach (var (musteriId, d) in dilimler.OrderByDescending(x => x.Value.Geciken))
            {
                // The account may be missing, in which case the cell shows "#" plus the id and the
                // CSV name and phone are null.
                var cari = app.Bul("cari", musteriId);
                decimal geciken = d.Geciken;
                t0 += d.Bugun; t30 += d.D30; t60 += d.D60; t90 += d.D90; t90p += d.D90p; tGec += geciken;
                decimal gelecekKalan = gelecek.GetValueOrDefault(musteriId);
                tGelecek += gelecekKalan;
                // Telefonu olan cariye tek tıkla hatırlatma: toplam geciken tutar.
                System.Windows.UIElement musteriHucre = YkArayuz.LinkIkiSatir("cari", musteriId, cari?.Metin("unvan") ?? "#" + musteriId.ToString(Inv), "En eski vade: " + Tr.TarihBicim(d.EnEski));
                // The reminder button is added only when the account exists, has a phone number
                // and owes more than zero past the due date, so due-today-only customers get none.
                if (cari != null && !cari.Bos("telefon") && geciken > 0)
                {
                    string mesaj = "Sayın " + cari.Metin("unvan") + ", daire ödeme planınızda vadesi geçmiş " + Tr.ParaBicim(geciken)
                        + " bulunmaktadır. Bilgilerinize sunarız. — " + (app.Ayar("firma_adi", "YapıKasa") ?? "YapıKasa");
                    // Builds a wa.me link with the phone in international form and the message
                    // URL-escaped in the text query parameter, so spaces and Turkish characters
                    // survive in the link.
                    string adres = "https://wa.me/" + Tr.TelefonUluslararasi(cari.Metin("telefon")) + "?text=" + Uri.EscapeDataString(mesaj);
                    var hatirlatButon = Ui.SimgeButon("whatsapp", "WhatsApp ile hatırlat", () => Ileti.Baglanti(adres));
                    hatirlatButon.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    musteriHucre = Ui.Yatay(6, musteriHucre, hatirlatButon);
                }
                satirlar.Add(new object[] { musteriHucre,
                    CashFlow.Para0(d.Bugun), CashFlow.Para0(d.D30), CashFlow.Para0(d.D60), CashFlow.Para0(d.D90), d.D90p > 0 ? YkArayuz.Renkli(CashFlow.Para0(d.D90p), "DangerBrush", true) : YkArayuz.Kalin(CashFlow.Para0(d.D90p)),
                    YkArayuz.Kalin(CashFlow.Para0(geciken)), CashFlow.Para0(gelecek.GetValueOrDefault(musteriId)) });
                idler.Add(musteriId);
                // The CSV writes raw amounts and adds the formatted phone number, which the
                // on-screen table does not show.
                csv.Add(new object[] { cari?.Metin("unvan"), Tr.TelefonBicim(cari?.Metin("telefon")), CashFlow.CsvTutar(d.Bugun), CashFlow.CsvTutar(d.D30), CashFlow.CsvTutar(d.D60), CashFlow.CsvTutar(d.D90), CashFlow.CsvTutar(d.D90p), CashFlow.CsvTutar(geciken), CashFlow.CsvTutar(gelecek.GetValueOrDefault(musteriId)) });
            }
            // Project ids are turned into invariant strings so the selected value round-trips
            // through CashFlow.ParseId. A null selection shows "Tüm projeler".
            var projeSecim = Ui.Secim(null, CashFlow.Projeler(app).Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value)), projeId != 0 ? projeId.ToString(Inv) : null, "Tüm projeler", false);
            projeSecim.Width = 300;
            // Choosing "all projects" stores null, which ParseId reads back as 0, and a refresh
            // happens only when the id actually changes.
            projeSecim.Degisti += (_, _) => { long p = CashFlow.ParseId(projeSecim.SeciliDeger); if (p != projeId) Degistir(app, b, "taksit-yaslandirma", "proje", p != 0 ? p.ToString(Inv) : null); };
            var csvButon = Ui.Buton("CSV indir", "hayalet", "indir", () => DisaAktar.Tablo(app, "taksit-yaslandirma-" + Tr.Bugun(), "Taksit yaşlandırma",
                new[] { "Müşteri", "Telefon", "Vadesi bugün", "1-30 gün", "31-60 gün", "61-90 gün", "90+ gün", "Toplam geciken", "Vadesi gelmemiş" }, csv));
            // The customer count counts only customers with a positive overdue total, so
            // due-today-only customers are not included.
            var ozet = Ui.Izgara(new[] {
                Ui.Istatistik("Toplam geciken", CashFlow.Para0(tGec), "uyari", "kirmizi", dilimler.Count(x => x.Value.Geciken > 0) + " müşteri"),
                Ui.Istatistik("90 günü aşan", CashFlow.Para0(t90p), "saat", "turuncu"),
                Ui.Istatistik("Vadesi bugün", CashFlow.Para0(t0), "takvim", "sari"),
                Ui.Istatistik("Vadesi gelmemiş", CashFlow.Para0(tGelecek), "para", "yesil") }, 4, 16, 200);
            // The footer row is shown only when there are rows; its totals are the sums gathered
            // in the loop above.
            var tablo = Ui.Tablo(new[] { new TabloSutunu("Müşteri", false, "2*"),
                    new TabloSutunu("Bugün", true, "*"), new TabloSutunu("1-30 gün", true, "*"), new TabloSutunu("31-60 gün", true, "*"), new TabloSutunu("61-90 gün", true, "*"),
                    new TabloSutunu("90+ gün", true, "*"), new TabloSutunu("Toplam geciken", true, "*"), new TabloSutunu("Vadesi gelmemiş", true, "*") },
                satirlar, satirlar.Count > 0 ? new object[] { "Toplam", CashFlow.Para0(t0), CashFlow.Para0(t30), CashFlow.Para0(t60), CashFlow.Para0(t90), CashFlow.Para0(t90p), CashFlow.Para0(tGec), CashFlow.Para0(tGelecek) } : null,
                null, "Vadesi geçmiş taksit yok.");
            return Ui.Dikey(16,
                Ui.Kart(Cubuk(Etiket("Proje"), projeSecim, csvButon), null, null, null, new System.Windows.Thickness(16, 12, 16, 12)),
                ozet,
                Ui.Kart(Genis(tablo, 900), "Müşteri bazında gecikme"));
        }

        // ---------- Malzeme teslimi — faturayla eşleşmeyenler ----------

        /// <summary>Malzeme teslimi ve satın alma fatura eşleşmesi: teslimi geciken / eksik sipariş kalemleri, faturasız irsaliyeler, irsaliyesiz faturalar ve fiyat farkı olan faturalar liste hâlinde.</summary>
        public static object Eslesme(Uygulama app, SayfaBaglami b)
        {
            // Four independent lists are built here. Each is queried once and shown in its own
            // card, with its count also shown in the summary grid.
            var db = app.Db;
            string bugun = Tr.Bugun();
            var eksik = new List<object[]>();
            var eksikId = new List<long>();
            // Order lines still owed more than 0.0001 units on orders in an open status (approved,
            // ordered or partly delivered), earliest need date first.
            foreach (var k in db.Satirlar("SELECT sk.*, s.`siparis_no`, s.`proje_id`, s.`tedarikci_id`, s.`ihtiyac_tarihi`, s.`durum` AS siparis_durum, s.`id` AS sid "
                                        + "FROM `malzeme_siparis_kalem` sk JOIN `malzeme_siparis` s ON s.`id` = sk.`siparis_id` "
                                        + "WHERE s.`durum` IN ('onaylandi','siparis_verildi','kismi_teslim') AND sk.`kalan` > 0.0001 ORDER BY s.`ihtiyac_tarihi` ASC"))
            {
                // The delay is computed only when a need date exists and is before today;
                // otherwise it is 0 and the cell shows the date instead of a red badge.
                int gecikme = !k.Bos("ihtiyac_tarihi") && CashFlow.CompareOrdinalText(k.Metin("ihtiyac_tarihi"), bugun) < 0 ? Tr.GunFarki(k.Metin("ihtiyac_tarihi"), bugun) : 0;
                // The unit code is mapped to a display name when CashFlow.MalzemeBirim knows it;
                // otherwise the raw code is shown.
                CashFlow.MalzemeBirim.TryGetValue(k.Metin("birim"), out var birim);
                birim = birim ?? k.Metin("birim");
                eksik.Add(new object[] {
                    k.Metin("siparis_no"), app.GorunumAdi("proje", k.Tam("proje_id")), !k.Bos("tedarikci_id") ? app.GorunumAdi("cari", k.Tam("tedarikci_id")) : "—",
                    app.GorunumAdi("malzeme", k.Tam("malzeme_id")), Tr.SayiKisa(k["miktar"], 2) + " / " + Tr.SayiKisa(k["teslim_edilen"], 2) + " " + birim,
                    YkArayuz.Kalin(Tr.SayiKisa(k["kalan"], 2) + " " + birim), gecikme > 0 ? (object)Ui.Rozet(gecikme + " gün gecikti", "kirmizi", true) : Tr.TarihBicim(k["ihtiyac_tarihi"]) });
                // The stored id is the order id (sid), not the line id, so clicking a row opens
                // the whole order.
                eksikId.Add(k.Tam("sid"));
            }
            // Deliveries not yet matched to an invoice, oldest first. The record list itself is
            // kept so the click handler can read each row's Id.
            var faturasizKayit = app.Listele("malzeme_teslim", new Kosul { ["fatura_eslesti"] = 0 }, "teslim_zamani ASC", 200, 0);
            // The amount is the delivery valued at order prices through CashFlow.TeslimTutari. A
            // yellow badge is shown when the delivery has a warning note.
            var faturasiz = faturasizKayit.Select(t => new object[] {
                t.Metin("teslim_no"), Tr.TarihSaatBicim(t["teslim_zamani"]), !t.Bos("tedarikci_id") ? app.GorunumAdi("cari", t.Tam("tedarikci_id")) : "—",
                t.Metin("irsaliye_no"), CashFlow.Para0(CashFlow.TeslimTutari(app, t.Id)),
                !t.Bos("uyari_notu") ? Ui.Rozet("Miktar farkı", "sari", true) : null }).ToList();
            // Supplier-type account expenses of invoice document types that point to no source
            // delivery, newest 200 only. The summary count therefore never goes above 200 for this
            // list.
            var irsaliyesizKayit = db.Satirlar("SELECT g.* FROM `gider` g JOIN `cari` c ON c.`id` = g.`cari_id` "
                                              + "WHERE c.`tur` = 'tedarikci' AND g.`belge_turu` IN ('efatura','earsiv','kagit_fatura') AND g.`kaynak_teslim_id` IS NULL ORDER BY g.`tarih` DESC LIMIT 200");
            var irsaliyesiz = irsaliyesizKayit.Select(g => new object[] {
                g.Metin("gider_no"), Tr.TarihBicim(g["tarih"]), app.GorunumAdi("cari", g.Tam("cari_id")), g.Metin("fatura_no"),
                Tr.Kisalt(g.Metin("aciklama"), 50), Tr.ParaBicim(g["toplam"]) }).ToList();
            // Any expense with a price-difference warning text, newest 200. The text itself
            // becomes the wide last column.
            var farkKayit = db.Satirlar("SELECT * FROM `gider` WHERE `fiyat_farki_uyari` IS NOT NULL ORDER BY `tarih` DESC LIMIT 200");
            var fark = farkKayit.Select(g => new object[] { g.Metin("gider_no"), Tr.TarihBicim(g["tarih"]),
                !g.Bos("cari_id") ? app.GorunumAdi("cari", g.Tam("cari_id")) : string.Empty, g.Metin("fiyat_farki_uyari") }).ToList();
            // The stat cards count the rows already built, so they show exactly what the tables
            // below list, including any row limit.
            var ozet = YkArayuz.DortluIzgara(
                Ui.Istatistik("Teslimi geciken / eksik satır", eksik.Count.ToString(Inv), "kamyon", "turuncu"),
                Ui.Istatistik("Faturası gelmemiş irsaliye", faturasiz.Count.ToString(Inv), "fis", "sari"),
                Ui.Istatistik("İrsaliyesiz fatura", irsaliyesiz.Count.ToString(Inv), "belge", "mavi"),
                Ui.Istatistik("Fiyat farkı", fark.Count.ToString(Inv), "uyari", "kirmizi"));
            // Each click handler indexes a list filled in the same order as its table rows, which
            // keeps rows and opened records aligned.
            var tEksik = Ui.Tablo(new[] {
                    new TabloSutunu("Sipariş"), new TabloSutunu("Proje", false, "1.4*"), new TabloSutunu("Tedarikçi", false, "1.4*"), new TabloSutunu("Malzeme", false, "1.6*"),
                    new TabloSutunu("Sipariş / gelen", false, "*"), new TabloSutunu("Kalan", true), new TabloSutunu("İhtiyaç tarihi") }, eksik,
                null, i => Gezgin.Ac("malzeme_siparis", eksikId[i]), "Bekleyen teslim yok.");
            var tFaturasiz = Ui.Tablo(new[] { new TabloSutunu("Teslim"), new TabloSutunu("Zaman"), new TabloSutunu("Tedarikçi", false, "1.6*"),
                    new TabloSutunu("İrsaliye no", false, "*"), new TabloSutunu("Sipariş fiyatıyla tutar", true), new TabloSutunu("") }, faturasiz,
                null, i => Gezgin.Ac("malzeme_teslim", faturasizKayit[i].Id), "Tüm irsaliyeler faturayla eşleşmiş.");
            var tIrsaliyesiz = Ui.Tablo(new[] { new TabloSutunu("Gider"), new TabloSutunu("Tarih"), new TabloSutunu("Tedarikçi", false, "1.4*"),
                    new TabloSutunu("Fatura no", false, "*"), new TabloSutunu("Açıklama", false, "2*"), new TabloSutunu("Toplam", true) }, irsaliyesiz,
                null, i => Gezgin.Ac("gider", irsaliyesizKayit[i].Id), "İrsaliyesiz tedarikçi faturası yok.");
            // The extra arguments on the "Fark" column give it the widest share so the warning
            // text has room.
            var tFark = Ui.Tablo(new[] { new TabloSutunu("Gider"), new TabloSutunu("Tarih"), new TabloSutunu("Tedarikçi", false, "1.2*"), new TabloSutunu("Fark", false, "3*", 0, true) },
                fark, null, i => Gezgin.Ac("gider", farkKayit[i].Id), "Fiyat farkı olan fatura yok.");
            return Ui.Dikey(16,
                ozet,
                Ui.Kart(tEksik, "Eksik / bekleyen teslimler"),
                Ui.Kart(tFaturasiz, "Faturası gelmemiş irsaliyeler"),
                Ui.Kart(tIrsaliyesiz, "İrsaliyesiz faturalar"),
                Ui.Kart(tFark, "Fiyat farkı olan faturalar (> %1)"));
        }

        // ---------- Personel puantaj dökümü — aylık, projeye göre ----------

        /// <summary>Seçilen ayın puantaj kalemleri personel bazında: çalışılan gün, mesai, hakedilen ücret, SGK prim günü ve ödenenle farkı. e-Bildirge ve bordro hazırlığı için.</summary>
        public static object Puantaj(Uygulama app, SayfaBaglami b)
        {
            // The month is the stored "yyyy-MM" value. When it is missing or not four digits, a
            // dash and two digits, it falls back to the current month from Saat.Bugun.
            string ay = YkRaporDurumu.Oku(app, b, "puantaj-iscilik", "ay");
            if (ay == null) ay = Saat.Bugun.ToString("yyyy-MM", Inv);
            if (!System.Text.RegularExpressions.Regex.IsMatch(ay, @"^\d{4}-\d{2}$")) ay = Saat.Bugun.ToString("yyyy-MM", Inv);
            long projeId = CashFlow.ParseId(YkRaporDurumu.Oku(app, b, "puantaj-iscilik", "proje"));
            // The range runs from the first to the last day of the month; DaysInMonth handles
            // month length, so a February in a leap year ends on the 29th.
            string bas = ay + "-01";
            var baslangic = DateTime.ParseExact(bas, "yyyy-MM-dd", Inv);
            string bit = new DateTime(baslangic.Year, baslangic.Month, DateTime.DaysInMonth(baslangic.Year, baslangic.Month)).ToString("yyyy-MM-dd", Inv);
            var parametreler = new List<object> { bas, bit };
            // One row per employee: summed days, overtime hours and pay. raporlu counts timesheet
            // lines marked as sick leave, and taslak counts lines whose parent timesheet is not
            // approved.
            string sorgu = "SELECT k.`personel_id`, COALESCE(SUM(k.`gun`),0) AS gun, COALESCE(SUM(k.`mesai_saat`),0) AS mesai, COALESCE(SUM(k.`tutar`),0) AS tutar, "
                + "COALESCE(SUM(CASE WHEN k.`durum` = 'raporlu' THEN 1 ELSE 0 END),0) AS raporlu, COALESCE(SUM(CASE WHEN p.`onay_durumu` = 'onaylandi' THEN 0 ELSE 1 END),0) AS taslak "
                + "FROM `puantaj_kalem` k JOIN `puantaj` p ON p.`id` = k.`puantaj_id` WHERE p.`tarih` BETWEEN ? AND ?";
            // The optional project filter is appended before GROUP BY and its id is added after
            // the two dates, matching the placeholder order.
            if (projeId != 0) { sorgu += " AND p.`proje_id` = ?"; parametreler.Add(projeId); }
            sorgu += " GROUP BY k.`personel_id`";
            var satirlar = new List<object[]>();
            var csv = new List<IReadOnlyList<object>>();
            decimal tGun = 0, tMesai = 0, tTutar = 0, tOdenen = 0;
            // Each employee row triggers two more lookups, the employee record and that month's
            // cash payments, so the cost grows with the number of employees.
            foreach (var t in app.Db.Satirlar(sorgu, parametreler))
            {
                var personel = app.Bul("personel", t.Tam("personel_id"));
                // Ay içinde personele yapılan kasa ödemeleri toplanır.
                decimal odenen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `kasa_hareket` WHERE `personel_id` = ? AND `yon` = 'odeme' AND `tarih` BETWEEN ? AND ?", t.Tam("personel_id"), bas, bit);
                // Days are rounded half away from zero and capped at 30. For example, 22.5 days
                // gives 23 and 31 days gives 30.
                long primGun = Math.Min(30, (long)Math.Round(t.Ondalik("gun"), MidpointRounding.AwayFromZero));
                // Footer totals use the unrounded days, so the total can differ from the sum of
                // the rounded prim days, which the footer leaves blank.
                tGun += t.Ondalik("gun"); tMesai += t.Ondalik("mesai"); tTutar += t.Ondalik("tutar"); tOdenen += odenen;
                string gorev = personel != null ? app.Goster("personel", "gorev", personel["gorev"]) : string.Empty;
                System.Windows.UIElement personelHucre = YkArayuz.Link("personel", t.Tam("personel_id"), personel?.Metin("ad_soyad") ?? "#");
                // Any unapproved line in the month adds a yellow badge next to the name, flagging
                // totals that may still change.
                if (t.Tam("taslak") > 0) personelHucre = Ui.Yatay(6, personelHucre, Ui.Rozet("onaysız puantaj", "sari", true));
                // The last cell is earned pay minus paid this month. A positive value means money
                // still owed to the employee.
                satirlar.Add(new object[] { personelHucre, gorev, Tr.SayiKisa(t["gun"], 1), Tr.SayiKisa(t["mesai"], 1), Tr.ParaBicim(t["tutar"]), primGun.ToString(Inv), t.Tam("raporlu").ToString(Inv), Tr.ParaBicim(odenen), YkArayuz.Kalin(Tr.ParaBicim(t.Ondalik("tutar") - odenen)) });
                // The CSV rounds days and hours to one decimal and swaps '.' for ',' to give
                // decimal-comma numbers like the CsvTutar amounts.
                csv.Add(new object[] { personel?.Metin("ad_soyad"), personel?.Metin("tckn"), gorev, Cevir.Metin(CashFlow.Yuvarla(t.Ondalik("gun"), 1)).Replace('.', ','),
                    Cevir.Metin(CashFlow.Yuvarla(t.Ondalik("mesai"), 1)).Replace('.', ','), CashFlow.CsvTutar(t["tutar"]), primGun, t.Tam("raporlu"), CashFlow.CsvTutar(odenen), CashFlow.CsvTutar(t.Ondalik("tutar") - odenen) });
            }
            var aylar = new List<SecimOgesi>();
            var buAyBasi = new DateTime(Saat.Bugun.Year, Saat.Bugun.Month, 1);
            // The month list covers the current month and the 23 before it, newest first, with
            // invariant "yyyy-MM" keys.
            for (int i = 0; i < 24; i++) { var m = buAyBasi.AddMonths(-i); aylar.Add(new SecimOgesi(m.ToString("yyyy-MM", Inv), Tr.AyAdi(m.Month) + " " + m.Year.ToString(Inv))); }
            // A stored month outside that window is appended, so the combo box can still show the
            // month the report was built for.
            if (aylar.All(x => x.Deger != ay)) aylar.Add(new SecimOgesi(ay, Tr.AyAdi(baslangic.Month) + " " + baslangic.Year.ToString(Inv)));
            var aySecim = Ui.Secim(null, aylar, ay, null, false);
            aySecim.Width = 170;
            var projeSecim = Ui.Secim(null, CashFlow.Projeler(app).Select(kv => new SecimOgesi(kv.Key.ToString(Inv), kv.Value)), projeId != 0 ? projeId.ToString(Inv) : null, "Tüm projeler", false);
            projeSecim.Width = 280;
            // Unlike the auto-refreshing selectors elsewhere, this filter waits for the button. It
            // then stores both month and project, drops both page parameters and refreshes once.
            var gosterButon = Ui.Buton("Göster", "ikincil", "filtre", () => { YkRaporDurumu.Yaz(app, "puantaj-iscilik", "ay", aySecim.SeciliDeger); long p = CashFlow.ParseId(projeSecim.SeciliDeger); YkRaporDurumu.Yaz(app, "puantaj-iscilik", "proje", p != 0 ? p.ToString(Inv) : null); b.Parametreler.Remove("ay"); b.Parametreler.Remove("proje"); b.Yenile(); });
            // The CSV file name uses the month key, and the export includes the national id column
            // that the screen does not show.
            var csvButon = Ui.Buton("CSV (e-Bildirge hazırlık)", "hayalet", "indir", () => DisaAktar.Tablo(app, "puantaj-" + ay, "Puantaj",
                new[] { "Personel", "TCKN", "Görev", "Çalışılan gün", "Mesai (saat)", "Hakedilen ücret", "SGK prim günü", "Raporlu gün", "Ay içi ödeme", "Fark" }, csv));
            // The footer leaves the role, prim day and sick-leave cells empty and shows totals
            // only for days, hours and amounts.
            var tablo = Ui.Tablo(new[] { new TabloSutunu("Personel", false, "2*"), new TabloSutunu("Görev", false, "*"), new TabloSutunu("Gün", true), new TabloSutunu("Mesai sa.", true), new TabloSutunu("Hakedilen", true),
                    new TabloSutunu("Prim günü", true), new TabloSutunu("Raporlu", true), new TabloSutunu("Ödenen", true), new TabloSutunu("Fark", true) },
                satirlar, satirlar.Count > 0 ? new object[] { "Toplam", null!, Tr.SayiKisa(tGun, 1), Tr.SayiKisa(tMesai, 1), Tr.ParaBicim(tTutar), null!, null!, Tr.ParaBicim(tOdenen), Tr.ParaBicim(tTutar - tOdenen) } : null,
                null, "Bu ay için puantaj yok.");
            return Ui.Dikey(16,
                Ui.Kart(Cubuk(Etiket("Ay"), aySecim, Etiket("Proje"), projeSecim, gosterButon, csvButon), null, null, null, new System.Windows.Thickness(16, 12, 16, 12)),
                Ui.Kart(Genis(tablo, 900), Tr.AyAdi(baslangic.Month) + " " + baslangic.Year.ToString(Inv) + " puantajı"),
                YkArayuz.Dipnot("Prim günü çalışılan gün sayısının yuvarlanmışıdır (en çok 30). Ücret: günlük ücret × gün + mesai saati × (günlük ücret / 7,5) × 1,5. Resmi bordro ve e-Bildirge muhasebe programında hazırlanır; bu döküm veri hazırlığı içindir."));
        }

        // ---------- Cari ekstresi / mutabakat ----------

        /// <summary>Her cari için tek borç ve alacak hareket listesi: kayıt seçilir; tarih, belge, açıklama, borç, alacak ve yürüyen bakiye gösterilir.</summary>
        public static object Ekstre(Uygulama app, SayfaBaglami b)
        {
            // An id of 0 means no account is selected yet.
            long cid = CashFlow.ParseId(YkRaporDurumu.Oku(app, b, "cari-ekstre", "cari"));
            // Every account is offered, sorted by title, with its type shown in brackets to tell
            // similar names apart.
            var secenek = app.Listele("cari", sirala: "unvan ASC").Select(u => new SecimOgesi(u.Id.ToString(Inv), u.Metin("unvan") + " (" + app.Goster("cari", "tur", u["tur"]) + ")")).ToList();
            var cari = cid != 0 ? app.Bul("cari", cid) : null;
            // The selection is preset only when the stored id resolves to an existing account. A
            // stale id shows the placeholder instead.
            var secim = Ui.Secim(null, secenek, cari != null ? cid.ToString(Inv) : null, "Cari seçin…", false, null);
            secim.Width = 380;
            secim.Degisti += (_, _) => { long s = CashFlow.ParseId(secim.SeciliDeger); if (s != cid) Degistir(app, b, "cari-ekstre", "cari", s != 0 ? s.ToString(Inv) : null); };
            // With no account, or one that cannot be found, only the selector and an empty-state
            // card are returned, and no movements are queried.
            if (cari == null)
                return Ui.Dikey(16,
                    Ui.Kart(Cubuk(Etiket("Cari"), secim), null, null, null, new System.Windows.Thickness(16, 12, 16, 12)),
                    Ui.Kart(Ui.Bos("Ekstresini görmek istediğiniz cariyi seçin.", "kullanicilar")));
            decimal bakiye = 0, borcT = 0, alacakT = 0;
            string bugun = Tr.Bugun();
            // CashFlow.CariHareketler supplies the movements in the order they are listed. The
            // running balance below follows that order.
            var hareketler = CashFlow.CariHareketler(app, cid);
            var satirlar = new List<object[]>();
            // The running balance after each movement is kept by index so the PDF can reuse it
            // without recomputing.
            var yuruyen = new List<decimal>();
            var csv = new List<IReadOnlyList<object>>();
            foreach (var hareket in hareketler)
            {
                // Balance is debit minus credit, accumulated: for example debit 1,000 then credit
                // 400 gives 1,000 then 600. A positive result means the account owes us.
                bakiye += hareket.Borc - hareket.Alacak; borcT += hareket.Borc; alacakT += hareket.Alacak; yuruyen.Add(bakiye);
                System.Windows.UIElement aciklama = Ui.Yazi(Tr.Kisalt(hareket.Aciklama, 90), false, 12.8, false, false);
                // An overdue badge is added only to credit movements whose due date is before
                // today, compared as ordinal text.
                if (!string.IsNullOrEmpty(hareket.Vade) && CashFlow.CompareOrdinalText(hareket.Vade, bugun) < 0 && hareket.Alacak > 0) aciklama = Ui.Yatay(6, aciklama, Ui.Rozet("vade " + Tr.TarihBicim(hareket.Vade), "kirmizi", true));
                satirlar.Add(new object[] { Tr.TarihBicim(hareket.Tarih), YkArayuz.Link(hareket.Varlik, hareket.Id, hareket.Belge), aciklama,
                    hareket.Borc != 0 ? Tr.ParaBicim(hareket.Borc) : null, hareket.Alacak != 0 ? Tr.ParaBicim(hareket.Alacak) : null, YkArayuz.Kalin(Tr.ParaBicim(bakiye)) });
                csv.Add(new object[] { Tr.TarihBicim(hareket.Tarih), hareket.Belge, hareket.Aciklama, CashFlow.CsvTutar(hareket.Borc), CashFlow.CsvTutar(hareket.Alacak), CashFlow.CsvTutar(bakiye) });
            }
            // Amounts below 0.01 in absolute value count as zero. Otherwise the sign picks the
            // wording, and a negative balance is shown as a positive amount the account is owed.
            string durum = Math.Abs(bakiye) < 0.01m ? "Bakiye sıfır." : bakiye > 0 ? "Cari bize " + Tr.ParaBicim(bakiye) + " borçludur." : "Carinin bizden " + Tr.ParaBicim(-bakiye) + " alacağı vardır.";
            // The print button builds the reconciliation document only when clicked, from the
            // movements, running balances and status text computed here.
            var belgeButon = Ui.Buton("Yazdır / mutabakat", "hayalet", "yazdir", () => DisaAktar.Pdf(app,
                MutabakatBelgesi(app, cari, hareketler, yuruyen, durum, borcT, alacakT, bakiye), "Cari ekstre - " + cari.Metin("unvan") + " - " + Tr.Bugun()));
            // The file name uses a short form of the account title from Tr.KisaAdYap plus today's
            // date.
            var csvButon = Ui.Buton("CSV indir", "hayalet", "indir", () => DisaAktar.Tablo(app, "ekstre-" + Tr.KisaAdYap(cari.Metin("unvan")) + "-" + Tr.Bugun(), "Cari ekstre",
                new[] { "Tarih", "Belge", "Açıklama", "Borç", "Alacak", "Bakiye" }, csv));
            var tablo = Ui.Tablo(new[] { new TabloSutunu("Tarih"), new TabloSutunu("Belge"), new TabloSutunu("Açıklama", false, "3*"),
                    new TabloSutunu("Borç", true), new TabloSutunu("Alacak", true), new TabloSutunu("Bakiye", true) },
                satirlar, satirlar.Count > 0 ? new object[] { "Toplam", null!, null!, Tr.ParaBicim(borcT), Tr.ParaBicim(alacakT), Tr.ParaBicim(bakiye) } : null,
                null, "Hareket yok.");
            // The notice is styled as success when the balance is zero and as info otherwise.
            var govde = Ui.Dikey(16,
                Ui.Kart(Cubuk(Etiket("Cari"), secim, belgeButon, csvButon), null, null, null, new System.Windows.Thickness(16, 12, 16, 12)),
                Ui.Uyari(durum, Math.Abs(bakiye) < 0.01m ? "basari" : "bilgi", cari.Metin("unvan")),
                Ui.Kart(tablo, "Hareketler", aciklama: hareketler.Count + " hareket · Borç: carinin bize borçlandığı ya da bizim yaptığımız ödemeler; Alacak: carinin bizden alacaklandığı ya da yaptığı ödemeler"));
            // WhatsApp izni olan cariye bakiye bildirimi.
            if (!cari.Bos("telefon") && cari.Bool("whatsapp_izin"))
            {
                string adres = "https://wa.me/" + Tr.TelefonUluslararasi(cari.Metin("telefon")) + "?text="
                    + Uri.EscapeDataString((app.Ayar("firma_adi", "YapıKasa") ?? "YapıKasa") + " — " + cari.Metin("unvan") + ": " + durum);
                var ileti = Ui.Buton("WhatsApp ile bakiye bildir", "basari", "whatsapp", () => Ileti.Baglanti(adres));
                ileti.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                govde.Children.Add(ileti);
            }
            return govde;
        }

        /// <summary>
        /// Builds the printable statement: a header, two boxes (account identity and reconciliation
        /// statement), the movement table with totals, an explanatory note and two signature
        /// blocks. yuruyen must be index-aligned with hareketler, as Ekstre builds them in the same
        /// loop.
        /// </summary>
        private static BelgeYazici MutabakatBelgesi(Uygulama app, Kayit cari, List<CashFlow.CariHareket> hareketler, List<decimal> yuruyen, string durum, decimal borcT, decimal alacakT, decimal bakiye)
        {
            var belge = BelgeServisi.Yazici(app, "Cari hesap ekstresi ve mutabakat", cari.Metin("unvan"), null, DateTime.Today);
            // Trimming spaces and '·' removes the leading separator when only the tax office is
            // present, so " · X V.D." becomes "X V.D.".
            string kimlik = (!cari.Bos("vkn_tckn") ? "VKN/TCKN: " + cari.Metin("vkn_tckn") : string.Empty)
                + (!cari.Bos("vergi_dairesi") ? " · " + cari.Metin("vergi_dairesi") + " V.D." : string.Empty);
            belge.Kutular(new KutuIcerigi("Cari", "**" + cari.Metin("unvan") + "**", kimlik.Trim(' ', '·'), cari.Metin("adres")),
                new KutuIcerigi("Mutabakat", Tr.TarihBicim(Tr.Bugun()) + " itibarıyla: **" + durum + "**",
                    "Mutabık olmanızı rica eder, aksi halde 15 gün içinde bildirmenizi bekleriz."));
            // The running balance for each row comes from yuruyen[i] instead of being recomputed.
            // Zero debit or credit cells are left blank, and the totals row is added only when
            // there are movements.
            BelgeServisi.TabloYaz(belge, new[] { "Tarih", "Belge", "Açıklama", "Borç", "Alacak", "Bakiye" },
                hareketler.Select((hr, i) => (IReadOnlyList<string>)new[] { Tr.TarihBicim(hr.Tarih), hr.Belge, Tr.Kisalt(hr.Aciklama, 90),
                    hr.Borc != 0 ? Tr.ParaBicim(hr.Borc) : string.Empty, hr.Alacak != 0 ? Tr.ParaBicim(hr.Alacak) : string.Empty, "**" + Tr.ParaBicim(yuruyen[i]) + "**" }),
                new[] { 3, 4, 5 }, hareketler.Count > 0 ? new[] { "Toplam", string.Empty, string.Empty, Tr.ParaBicim(borcT), Tr.ParaBicim(alacakT), Tr.ParaBicim(bakiye) } : null);
            belge.Not("Borç: carinin bize borçlandığı ya da bizim yaptığımız ödemeler; Alacak: carinin bizden alacaklandığı (fatura, hakediş) ya da yaptığı ödemeler.");
            belge.Imzalar(new Imza("Firma", app.Ayar("firma_adi", "Firma"), "Kaşe / imza"), new Imza("Cari", cari.Metin("unvan"), "Mutabıkız — kaşe / imza"));
            return belge;
        }

        /// <summary>
        /// Per-customer overdue buckets used only by Yaslandirma, filled in the instalment loop.
        /// </summary>
        private sealed class YasDilimi
        {
            public decimal Bugun, D30, D60, D90, D90p;
            /// <summary>
            /// Starts empty, but is always overwritten with the first instalment's due date when
            /// the bucket is created.
            /// </summary>
            public string EnEski = string.Empty;
            /// <summary>
            /// Amounts due today are not counted as late, so a customer whose only instalment is
            /// due today has Geciken 0.
            /// </summary>
            public decimal Geciken => D30 + D60 + D90 + D90p;
        }
    }
}
