/*
 * Computes account statements, cash and bank balances, staff balances, document-expiry warnings,
 * minimum-labour checks, a weekly cash-flow projection and subcontractor progress-payment
 * (hakediş) totals, mostly by summing rows read through app.Db. Several results build on each
 * other: CariBakiye sums CariHareketler, ToplamNakit sums HesapBakiye and seeds NakitAkis, and
 * AsgariIscilik takes the unit cost from BirimMaliyet. HakedisOnce runs before a progress payment
 * is saved. It checks roles and contract state, sets the period number, calls HakedisHesapla,
 * writes the computed amounts back into the record and reports warnings through app.Bildir.
 * Amounts are rounded with Yuvarla at each step, usually to 2 decimals and quantities to 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace YapiKasa
{
    // Birden fazla ekranın kullandığı cari / bakiye / hakediş fonksiyonları.
	public static partial class CashFlow
	{
        /// <summary>
        /// Fallback unit-cost table used by BirimMaliyet when the sector setting is absent; each
        /// line holds a building class, "=", and an amount.
        /// </summary>
        public const string BirimMaliyetVarsayilan = "I-A = 2700\nI-B = 4500\nII-A = 7200\nII-B = 9700\nII-C = 11300\nIII-A = 17400\nIII-B = 21050\nIII-C = 23000\nIV-A = 23900\nIV-B = 27300\nIV-C = 31000\nV-A = 35400\nV-B = 39000\nV-C = 43800\nV-D = 52200";

        // ---- Cari hareketler
        // Bir carinin tüm hareketleri: giderler, onaylı hakedişler, daire satışları, kasa tahsilat / ödemeleri.
        public static List<CariHareket> CariHareketler(Uygulama app, long cid)
        {
            Db db = app.Db;
            List<CariHareket> h = new List<CariHareket>();
            // Expenses created from a progress payment are skipped because the progress payment
            // itself is listed below; the invoice number is shown, or the expense number when it
            // is empty.
            foreach (Kayit f in db.Satirlar("SELECT * FROM `gider` WHERE `cari_id` = ? AND `kaynak_hakedis_id` IS NULL", cid))
                h.Add(new CariHareket(f.Metin("tarih"), f.Bos("fatura_no") ? f.Metin("gider_no") : f.Metin("fatura_no"), "Fatura / gider: " + f.Metin("aciklama"), 0m, f.Ondalik("toplam"), f.MetinVeyaNull("vade_tarihi"), "gider", f.Id));
            foreach (Kayit hk in db.Satirlar("SELECT * FROM `hakedis` WHERE `tasaron_id` = ? AND `durum` IN ('onaylandi','kismi_odendi','odendi')", cid))
            {
                // The amount adds back the advance offset and retention that HakedisHesapla
                // deducted from the net, so those withholdings still count in the account; the
                // other deductions stay subtracted. Undated approvals fall back to the period end
                // date.
                decimal tutar = hk.Ondalik("net_odenecek") + hk.Ondalik("avans_mahsup") + hk.Ondalik("teminat_kesinti");
                h.Add(new CariHareket(hk.Bos("onay_tarihi") ? hk.Metin("donem_bitis") : hk.Metin("onay_tarihi"), hk.Metin("hakedis_no"), hk.Metin("donem_no") + ". dönem hakediş (net " + Tr.ParaBicim(hk["net_odenecek"],"₺") + ", avans mahsubu " + Tr.ParaBicim(hk["avans_mahsup"],"₺") + ", teminat " + Tr.ParaBicim(hk["teminat_kesinti"],"₺") + ")", 0m, tutar, null, "hakedis", hk.Id));
            }
            // Cancelled sales are left out; the plan total goes in the column opposite to expenses
            // and progress payments.
            foreach (Kayit s in db.Satirlar("SELECT * FROM `daire_satis` WHERE `musteri_id` = ? AND `durum` <> 'iptal'", cid))
                h.Add(new CariHareket(s.Metin("satis_tarihi"), s.Metin("satis_no"), "Daire satışı: " + app.GorunumAdi("bagimsiz_bolum", s.Tam("bagimsiz_bolum_id")), s.Ondalik("plan_toplami"), 0m, null, "daire_satis", s.Id));
            foreach (Kayit k in db.Satirlar("SELECT * FROM `kasa_hareket` WHERE `cari_id` = ? AND `yon` IN ('tahsilat','odeme')", cid))
            {
                // A collection goes in the same column as expenses, a payment in the column of
                // sales, so each one offsets the matching side of the balance.
                bool tah = k.Metin("yon") == "tahsilat";
                // An unknown kasa type falls back to a generic label; the note is appended only
                // when a description exists.
                string sekil = k.Metin("odeme_sekli"), tur = KasaTur.TryGetValue(k.Metin("tur"), out var tv) ? tv.Ad : "Kasa hareketi", not = k.Bos("aciklama") ? "" : " — " + k.Metin("aciklama");
                h.Add(new CariHareket(k.Metin("tarih"), k.Metin("hareket_no"), tur + not + ((sekil == "cek" || sekil == "senet") ? " (" + (sekil == "cek" ? "çek" : "senet") + ", vade " + Tr.TarihBicim(k["cek_vade"]) + ")" : ""), tah ? 0m : k.Ondalik("tutar"), tah ? k.Ondalik("tutar") : 0m, null, "kasa_hareket", k.Id));
            }
            // Dates sort as ordinal text; the entity name and then the id break ties, so the order
            // is the same on every call.
            return h.OrderBy(x => x.Tarih, StringComparer.Ordinal).ThenBy(x => x.Varlik, StringComparer.Ordinal).ThenBy(x => x.Id).ToList();
        }

        /// <summary>
        /// Balance is the sum of (Borc − Alacak) over every movement, rounded once at the end; a
        /// party with no movements gives 0.
        /// </summary>
        public static decimal CariBakiye(Uygulama app, long cid) { return Yuvarla(CariHareketler(app, cid).Sum(h => h.Borc - h.Alacak), 2); }

        // ---- Kasa / hesap bakiyesi
        // Bekleyen (portföyde / verildi) çek ve senetler bakiyeye katılmaz.
        public static decimal HesapBakiye(Uygulama app, long hid, string tarih = null)
        {
            // Builds the query parameters in placeholder order: the account id, then the date only
            // when the date filter below is appended.
            object[] ToValueArray(long id) => tarih != null ? new object[] { id, tarih } : new object[] { id };
            Kayit h = app.Db.Satir("SELECT * FROM `hesap` WHERE `id` = ?", hid);
            // An unknown account id yields 0 rather than an error.
            if (h == null) return 0m;
            // Pending cheques are excluded on both sides of a transfer, so a transfer by cheque
            // moves money only once the cheque is paid.
            string ek = tarih != null ? " AND `tarih` <= ?" : "", kosul = "NOT (`odeme_sekli` IN ('cek','senet') AND `cek_durumu` IN ('" + string.Join("','", BekleyenCek) + "'))";
            // Three sums: collections into this account, payments and outgoing transfers from it,
            // and transfers where it is the counterparty account. With a date, rows up to and
            // including that date count.
            decimal giren = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `kasa_hareket` WHERE `hesap_id` = ? AND `yon` = 'tahsilat' AND " + kosul + ek, ToValueArray(hid)), cikan = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `kasa_hareket` WHERE `hesap_id` = ? AND `yon` IN ('odeme','virman') AND " + kosul + ek, ToValueArray(hid)), virman = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `kasa_hareket` WHERE `karsi_hesap_id` = ? AND `yon` = 'virman' AND " + kosul + ek, ToValueArray(hid));
            // Example: opening 1000, collections 500, payments 200, outgoing transfer 100,
            // incoming transfer 50 gives 1000 + 500 − 300 + 50 = 1250.
            return Yuvarla(h.Ondalik("acilis_bakiye") + giren - cikan + virman, 2);
        }

        public static decimal ToplamNakit(Uygulama app)
        {
            // Only active accounts count, each at its current balance with no date limit.
            decimal t = 0m; foreach (long id in app.Db.KolonTam("SELECT `id` FROM `hesap` WHERE `aktif` = 1")) t += HesapBakiye(app, id);
            return Yuvarla(t, 2);
        }

        // ---- Personel bakiyesi: onaylı puantaj tutarı − kasadan yapılan ödemeler
        public static decimal PersonelBakiye(Uygulama app, long pid)
        {
            // Only lines of approved timesheets count as earned.
            decimal hakedis = app.Db.DegerOndalik("SELECT COALESCE(SUM(k.`tutar`),0) FROM `puantaj_kalem` k JOIN `puantaj` p ON p.`id` = k.`puantaj_id` WHERE k.`personel_id` = ? AND p.`onay_durumu` = 'onaylandi'", pid);
            // Payments to the person add, and collections from the person subtract, so a refund
            // lowers the amount paid.
            decimal odeme = app.Db.DegerOndalik("SELECT COALESCE(SUM(CASE WHEN `yon` = 'odeme' THEN `tutar` ELSE -`tutar` END),0) FROM `kasa_hareket` WHERE `personel_id` = ? AND `yon` IN ('odeme','tahsilat')", pid);
            // Example: earned 10000, paid 6000, refunded 1000 gives 10000 − 5000 = 5000 still
            // owed.
            return Yuvarla(hakedis - odeme, 2);
        }
        /// <summary>
        /// An empty wage type is treated as daily; a monthly wage is divided by 30, e.g. 45000
        /// gives 1500.
        /// </summary>
        public static decimal GunlukUcret(Kayit p) { return (p.Bos("ucret_turu") ? "gunluk" : p.Metin("ucret_turu")) == "aylik" ? Yuvarla(p.Ondalik("aylik_ucret") / 30m, 2) : p.Ondalik("gunluk_ucret"); }

        // Usta/kalfa yetki belgesi, sağlık raporu ve İSG eğitimi süre uyarıları.
        public static string UstaUyari(Kayit p)
        {
            if (p == null) return "";
            // Dates are compared with today as ordinal text, so stored dates must share today's
            // sortable format.
            string b = Tr.Bugun(); List<string> u = new List<string>();
            if (p.Metin("gorev") == "usta" || p.Metin("gorev") == "kalfa")
            {
                // A missing certificate number is reported instead of, not in addition to, an
                // expired certificate; both checks apply only to usta and kalfa.
                if (p.Metin("usta_yetki_belge_no").Trim().Length == 0) u.Add("usta yetki belgesi yok");
                else if (!p.Bos("usta_belge_bitis") && CompareOrdinalText(p.Metin("usta_belge_bitis"), b) < 0) u.Add("usta belgesi süresi dolmuş");
            }
            if (!p.Bos("saglik_raporu_bitis") && CompareOrdinalText(p.Metin("saglik_raporu_bitis"), b) < 0) u.Add("sağlık raporu süresi dolmuş");
            if (!p.Bos("isg_egitim_bitis") && CompareOrdinalText(p.Metin("isg_egitim_bitis"), b) < 0) u.Add("İSG eğitimi süresi dolmuş");
            // Returns an empty string when there is nothing to warn about.
            return string.Join(", ", u);
        }

        // ---- Belge geçerlilik: süresiz / geçerli / yaklaşıyor / süresi dolmuş
        // Kalan gün, hatirlatma_gun (yoksa 30) ile karşılaştırılır.
        public static string BelgeDurum(Kayit b)
        {
            if (b.Bos("gecerlilik_bitis")) return "suresiz";
            // Days from today to the expiry date; negative means already expired.
            int kalan = Tr.GunFarki(Tr.Bugun(), b.Metin("gecerlilik_bitis"));
            // A reminder period of 0 means 30 days; e.g. 20 days left with no reminder set gives
            // "yaklasiyor", and the expiry day itself (0 left) also gives "yaklasiyor".
            return kalan < 0 ? "suresi_doldu" : (kalan <= (b.Tam("hatirlatma_gun") != 0 ? b.Tam("hatirlatma_gun") : 30) ? "yaklasiyor" : "gecerli");
        }

        // ---- Birim maliyet
        //     Projede m² birim maliyeti yoksa "I-A = 2700" biçimli sektör tablosundan yapı sınıfına göre alınır.
        public static decimal BirimMaliyet(Uygulama app, Kayit p)
        {
            // A project value above zero always wins over the table.
            if (p.Ondalik("birim_maliyet_m2") > 0m) return p.Ondalik("birim_maliyet_m2");
            // The table text from the sector settings is split on any line-ending style.
            foreach (string satir in Regex.Split(app.SektorAyarMetin("birim_maliyet_tablosu", BirimMaliyetVarsayilan), "\r\n|\r|\n"))
            {
                Match m = BirimMaliyetSatiri.Match(satir);
                // Class names match case-insensitively and the first matching line wins; an amount
                // that does not parse gives 0, as does a class with no line.
                if (m.Success && m.Groups[1].Value.ToUpperInvariant() == p.Metin("yapi_sinifi").ToUpperInvariant()) return Tr.SayiCoz(m.Groups[2].Value) ?? 0m;
            }
            return 0m;
        }

        // ---- Asgari işçilik: inşaat maliyeti × oran ile fiili işçilik (puantaj + bildirilen) karşılaştırması
        public static AsgariIscilikSonucu AsgariIscilik(Uygulama app, Kayit p)
        {
            // The rate falls back to 9 when the sector setting is absent.
            long pid = p.Id; decimal alan = p.Ondalik("insaat_alani_m2"), birim = BirimMaliyet(app, p), oran = app.SektorAyarOndalik("asgari_iscilik_orani", 9m);
            // Example: 1000 m² at 10000 gives 10,000,000 construction cost, and a 9% rate gives a
            // minimum labour of 900,000.
            decimal insaat = Yuvarla(alan * birim, 2), asgari = Yuvarla(insaat * oran / 100m, 2);
            // Actual labour is approved timesheet totals plus labour declared on approved or paid
            // progress payments of the project.
            decimal puantaj = app.Db.DegerOndalik("SELECT COALESCE(SUM(`toplam_tutar`),0) FROM `puantaj` WHERE `proje_id` = ? AND `onay_durumu` = 'onaylandi'", pid), bildirilen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`bildirilen_iscilik`),0) FROM `hakedis` WHERE `proje_id` = ? AND `durum` IN ('onaylandi','kismi_odendi','odendi')", pid);
            // The gap never goes below zero; with 600,000 actual against 900,000 minimum it is
            // 300,000.
            decimal fiili = Yuvarla(puantaj + bildirilen, 2), acik = Math.Max(0m, Yuvarla(asgari - fiili, 2)), sgk = app.SektorAyarOndalik("sgk_prim_orani", 37.75m);
            // Coverage is actual/minimum in percent (66.7 in the example) or 0 when the minimum is
            // 0; the premium estimate is gap × SGK rate, 300,000 × 37.75% = 113,250.
            return new AsgariIscilikSonucu(alan, p.Metin("yapi_sinifi"), birim, oran, insaat, asgari, Yuvarla(puantaj, 2), Yuvarla(bildirilen, 2), fiili, acik, asgari > 0m ? Yuvarla(fiili / asgari * 100m, 1) : 0m, sgk, Yuvarla(acik * sgk / 100m, 2));
        }

        // ---- Nakit akışı: haftalık projeksiyon
        // Müşteri taksitleri | çekler / senetler | taşeron hakedişleri | tedarikçi giderleri
        public static NakitAkisi NakitAkis(Uygulama app, int gun = 90)
        {
            // The horizon starts on this week's Monday and covers whole weeks. Example: gun 90 on
            // a Wednesday gives ceil((90 + 2) / 7) = 14 weeks, ending on Monday + 97 days, a
            // Sunday.
            Db db = app.Db; string bugun = Tr.Bugun(), pazartesi = Tr.HaftaBasi(), son; int haftaSayi = (int)Math.Ceiling((gun + Tr.GunFarki(pazartesi, bugun)) / 7.0); son = Tr.TarihEkle(pazartesi, haftaSayi * 7 - 1, "day");
            // Each week runs Monday to Sunday inclusive.
            List<NakitHaftasi> haftalar = new List<NakitHaftasi>(); for (int i = 0; i < haftaSayi; i++) { string bas = Tr.TarihEkle(pazartesi, i * 7, "day"); haftalar.Add(new NakitHaftasi { Bas = bas, Bit = Tr.TarihEkle(bas, 6, "day") }); }
            // Amounts already due are still to be collected or paid, so they go into the first week
            // (the report marks it "vadesi geçmişler dahil"); amounts after the last week are
            // dropped. Dates are compared as ordinal text, so they must all be in the same sortable
            // format.
            void PlaceAmountInWeek(string vade, Action<NakitHaftasi, decimal> alan, decimal tutar) { if (vade == null || string.CompareOrdinal(vade, son) > 0) return; if (string.CompareOrdinal(vade, bugun) < 0) vade = bugun; foreach (NakitHaftasi h in haftalar) if (string.CompareOrdinal(vade, h.Bas) >= 0 && string.CompareOrdinal(vade, h.Bit) <= 0) { alan(h, tutar); return; } }
            // Unpaid remainders of installments on active sales; rows without a due date are
            // ignored.
            foreach (Kayit t in db.Satirlar("SELECT t.`vade_tarihi`, t.`kalan` FROM `satis_taksit` t JOIN `daire_satis` s ON s.`id` = t.`daire_satis_id` WHERE s.`durum` = 'aktif' AND t.`kalan` > 0 AND t.`vade_tarihi` <= ?", son)) PlaceAmountInWeek(t.MetinVeyaNull("vade_tarihi"), (h, x) => h.Taksit += x, t.Ondalik("kalan"));
            // Only cheques and notes still pending; received ones are inflows, given ones
            // outflows.
            foreach (Kayit c in db.Satirlar("SELECT `cek_vade`, `tutar`, `yon` FROM `kasa_hareket` WHERE `odeme_sekli` IN ('cek','senet') AND `cek_durumu` IN ('portfoyde','verildi') AND `cek_vade` <= ?", son)) PlaceAmountInWeek(c.MetinVeyaNull("cek_vade"), c.Metin("yon") == "tahsilat" ? (Action<NakitHaftasi, decimal>)((h, x) => h.CekAlinan += x) : (h, x) => h.CekVerilen += x, c.Ondalik("tutar"));
            int odemeGun = (int)app.SektorAyarTam("hakedis_odeme_gun", 15);
            // Payment is assumed a configured number of days (default 15) after approval, or after
            // the period end, or after today; the amount is the unpaid net.
            foreach (Kayit hk in db.Satirlar("SELECT `onay_tarihi`, `donem_bitis`, `net_odenecek`, `odenen` FROM `hakedis` WHERE `durum` IN ('onaylandi','kismi_odendi')")) PlaceAmountInWeek(Tr.TarihEkle(!hk.Bos("onay_tarihi") ? hk.Metin("onay_tarihi") : (!hk.Bos("donem_bitis") ? hk.Metin("donem_bitis") : bugun), odemeGun, "day"), (h, x) => h.Hakedis += x, Yuvarla(hk.Ondalik("net_odenecek") - hk.Ondalik("odenen"), 2));
            // Supplier expenses exclude those generated from progress payments or timesheets,
            // which are counted elsewhere; an undated expense is assumed due 30 days after its
            // date.
            foreach (Kayit g in db.Satirlar("SELECT `vade_tarihi`, `tarih`, `toplam`, `odenen` FROM `gider` WHERE `kaynak_hakedis_id` IS NULL AND `kaynak_puantaj_id` IS NULL AND `odeme_durumu` IN ('odenmedi','kismi')")) PlaceAmountInWeek(!g.Bos("vade_tarihi") ? g.Metin("vade_tarihi") : Tr.TarihEkle(g.Metin("tarih"), 30, "day"), (h, x) => h.Tedarikci += x, Yuvarla(g.Ondalik("toplam") - g.Ondalik("odenen"), 2));
            // The running total starts from the current balance of all active accounts, which
            // leaves out pending cheques, so they enter only through the weeks above.
            decimal baslangic = ToplamNakit(app), kumulatif = baslangic;
            // Each week's net is inflows minus outflows, and its cumulative value is the opening
            // cash plus every net so far.
            foreach (NakitHaftasi h in haftalar) { h.Giris = Yuvarla(h.Taksit + h.CekAlinan, 2); h.Cikis = Yuvarla(h.CekVerilen + h.Hakedis + h.Tedarikci, 2); h.Net = Yuvarla(h.Giris - h.Cikis, 2); kumulatif = Yuvarla(kumulatif + h.Net, 2); h.Kumulatif = kumulatif; }
            return new NakitAkisi(baslangic, haftalar);
        }

        // ---- Hakediş: dönem no ve önceki dönem toplamları
        public static long SonrakiDonem(Uygulama app, long sid, long? haricId = null) { return app.Db.DegerTam("SELECT COALESCE(MAX(`donem_no`),0) FROM `hakedis` WHERE `sozlesme_id` = ? AND `id` <> ?", sid, haricId ?? 0L) + 1; }
        /// <summary>
        /// Maps each contract item to the quantity already claimed in approved or paid periods
        /// before the given one; the record with haricId is left out so its own rows are not
        /// counted twice. Items with no earlier claim are absent from the map.
        /// </summary>
        public static Dictionary<long, decimal> OncekiKumulatif(Uygulama app, long sid, long donem, long? haricId = null)
        {
            Dictionary<long, decimal> harita = new Dictionary<long, decimal>();
            // With no haricId, 0 is passed as the id to exclude.
            foreach (Kayit r in app.Db.Satirlar("SELECT hk.`sozlesme_kalem_id` AS k, COALESCE(SUM(hk.`bu_donem_miktar`),0) AS m FROM `hakedis_kalem` hk JOIN `hakedis` h ON h.`id` = hk.`hakedis_id` WHERE h.`sozlesme_id` = ? AND h.`durum` IN ('onaylandi','kismi_odendi','odendi') AND h.`donem_no` < ? AND h.`id` <> ? GROUP BY hk.`sozlesme_kalem_id`", sid, donem, haricId ?? 0L)) harita[r.Tam("k")] = r.Ondalik("m");
            return harita;
        }
        /// <summary>
        /// Advance already offset in earlier approved or paid periods, again leaving out the record
        /// being edited.
        /// </summary>
        public static decimal OncekiAvansMahsup(Uygulama app, long sid, long donem, long? haricId = null) { return app.Db.DegerOndalik("SELECT COALESCE(SUM(`avans_mahsup`),0) FROM `hakedis` WHERE `sozlesme_id` = ? AND `durum` IN ('onaylandi','kismi_odendi','odendi') AND `donem_no` < ? AND `id` <> ?", sid, donem, haricId ?? 0L); }

        // ---- Hakediş kesin hesap
        // Brüt = Σ(bu dönem miktarı × sözleşme birim fiyatı); KDV ve KDV tevkifatı, teminat, avans mahsubu, stopaj,
        // kesintiler; toleransı aşan fazla iş yönetici onayı ister; bitiş tarihi aşılmışsa gecikme cezası önerilir.
        public static HakedisHesabi HakedisHesapla(Uygulama app, Kayit h, IEnumerable<Kayit> satirlar, long? haricId = null)
        {
            long sid = ParseId(h["sozlesme_id"]); Kayit sz = sid != 0 ? app.Bul("tasaron_sozlesme", sid) : null;
            // With no contract the result carries a single error and no totals.
            HakedisHesabi s = new HakedisHesabi { Sozlesme = sz }; if (sz == null) { s.Hatalar.Add("Sözleşme bulunamadı."); return s; }
            // A record without a period number is treated as the next period of the contract.
            long donem = h.Tam("donem_no") != 0 ? h.Tam("donem_no") : SonrakiDonem(app, sid, haricId);
            // Contract items keyed by id, so each submitted row can be checked against the
            // contract.
            Dictionary<long, Kayit> skalem = app.Kalemler("tasaron_sozlesme", sid).ToDictionary(sk => sk.Id);
            // The overrun tolerance is a percent from the sector settings, 0 by default.
            Dictionary<long, decimal> onceki = OncekiKumulatif(app, sid, donem, haricId); decimal tolerans = app.SektorAyarOndalik("fazla_is_toleransi", 0m);
            decimal brut = 0m; int n = 0;
            foreach (Kayit g in satirlar)
            {
                long skid = ParseId(g["sozlesme_kalem_id"]);
                // n counts every row, valid or not, so error messages give the row's 1-based
                // position.
                if (!skalem.TryGetValue(skid, out Kayit sk)) { s.Hatalar.Add((n + 1) + ". satırdaki iş kalemi bu sözleşmeye ait değil."); n++; continue; }
                decimal miktar = Yuvarla(g.Ondalik("bu_donem_miktar"), 4), onc = Yuvarla(onceki.GetValueOrDefault(skid), 4);
                decimal tam = sk.Ondalik("miktar"), bf = sk.Ondalik("birim_fiyat"), kum = Yuvarla(onc + miktar, 4), satir = Yuvarla(miktar * bf, 2);
                // Example: contract 100, tolerance 5 gives a limit of 105.0001, so 105 passes and
                // 105.01 is an overrun; items with no contract quantity are never flagged.
                bool fazla = tam > 0m && kum > tam * (1m + tolerans / 100m) + .0001m;
                // Without manager approval the overrun is an error, which makes HakedisOnce refuse
                // the save; with approval it is only a warning.
                if (fazla) { string mesaj = "«" + sk.Metin("is_kalemi") + "» kümülatif miktarı (" + Tr.SayiKisa(kum, 2) + ") sözleşme miktarını (" + Tr.SayiKisa(tam, 2) + (tolerans > 0m ? " + %" + Tr.SayiKisa(tolerans, 4) + " tolerans" : "") + ") aşıyor."; if (h.Bos("fazla_is_onayi")) s.Hatalar.Add(mesaj + " Fazla iş için yönetici onayı gerekir."); else s.Uyarilar.Add(mesaj + " (Yönetici fazla iş onayı verdi.)"); }
                // A row with no id is treated as new; completion is cumulative over contract
                // quantity in percent.
                s.Satirlar.Add(new HakedisSatiri(ParseId(g["id"]) == 0 ? (long?)null : ParseId(g["id"]), skid, tam, onc, miktar, kum, tam > 0m ? Yuvarla(kum / tam * 100m, 2) : 0m, bf, satir, fazla, sk.Metin("is_kalemi"), sk.Metin("birim"), sk.Bos("butce_kalem_id") ? (long?)null : sk.Tam("butce_kalem_id")));
                brut += satir; n++;
            }
            brut = Yuvarla(brut, 2);
            // An unknown withholding code means no withholding; the rate is used as a fraction of
            // the VAT, not a percent.
            decimal kdv = Yuvarla(brut * sz.Ondalik("kdv_orani") / 100m, 2), tevOran = Tevkifat.TryGetValue(sz.Metin("kdv_tevkifat"), out decimal t) ? t : 0m;
            decimal teminat = Yuvarla(brut * sz.Ondalik("teminat_kesinti_yuzde") / 100m, 2), stopaj = Yuvarla(brut * sz.Ondalik("stopaj_yuzde") / 100m, 2);
            // Avans mahsubu, önceki dönemlerden kalan avansı aşamaz.
            decimal kalanOnce = Yuvarla(Math.Max(0m, sz.Ondalik("avans_tutari") - OncekiAvansMahsup(app, sid, donem, haricId)), 2), mahsup = Yuvarla(Math.Min(Yuvarla(brut * sz.Ondalik("avans_mahsup_yuzde") / 100m, 2), kalanOnce), 2);
            // Material, penalty and other deductions come from the record itself, not from the
            // contract.
            decimal kdvT = Yuvarla(kdv * tevOran, 2), malz = Yuvarla(h.Ondalik("malzeme_kesinti"), 2), ceza = Yuvarla(h.Ondalik("ceza_kesinti"), 2), diger = Yuvarla(h.Ondalik("diger_kesinti"), 2);
            // Net can come out negative; that is reported below as a warning, not an error.
            decimal net = Yuvarla(brut + kdv - kdvT - teminat - mahsup - stopaj - malz - ceza - diger, 2);
            // Delay is counted from the contract end date to the period end (or today when that is
            // empty or unparseable), never below 0, and only when a daily penalty is set.
            long gecikme = 0; if (!sz.Bos("bitis_tarihi") && sz.Ondalik("gunluk_gecikme_cezasi") > 0m) gecikme = Math.Max(0, Tr.GunFarki(sz.Metin("bitis_tarihi"), Alan.TarihCoz(Metin(h["donem_bitis"])) ?? Tr.Bugun()));
            if (net < 0m) s.Uyarilar.Add("Kesintiler brüt tutarı aşıyor; net ödenecek eksi çıktı.");
            // The delay penalty is only proposed in CezaOnerisi and is not deducted; the number
            // pads the period to two digits, e.g. period 3 gives "-03".
            s.Ust = new HakedisUst { DonemNo = donem, ProjeId = sz.Tam("proje_id"), TasaronId = sz.Tam("tasaron_id"), BrutTutar = brut, KdvOrani = sz.Ondalik("kdv_orani"), TevkifatOrani = tevOran, TeminatYuzde = sz.Ondalik("teminat_kesinti_yuzde"), StopajYuzde = sz.Ondalik("stopaj_yuzde"), KdvTutari = kdv, KdvTevkifat = kdvT, TeminatKesinti = teminat, AvansMahsup = mahsup, Stopaj = stopaj, MalzemeKesinti = malz, CezaKesinti = ceza, DigerKesinti = diger, NetOdenecek = net, KalanAvansOnce = kalanOnce, KalanAvansSonra = Yuvarla(kalanOnce - mahsup, 2), CezaGun = gecikme, CezaOnerisi = Yuvarla(gecikme * sz.Ondalik("gunluk_gecikme_cezasi"), 2), HakedisNo = "HK-" + sz.Metin("sozlesme_no") + "-" + donem.ToString(Inv).PadLeft(2, '0') };
            return s;
        }
        public static decimal HakedisOdenen(Uygulama app, long hid) { return Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `kasa_hareket` WHERE `ilgili_hakedis_id` = ? AND `yon` = 'odeme'", hid), 2); }
        /// <summary>
        /// A tolerance of 0.009 absorbs rounding: with net 1000, paid 0.005 stays "onaylandi", 500
        /// gives "kismi_odendi", 999.995 gives "odendi".
        /// </summary>
        public static string HakedisOdemeDurumu(decimal net, decimal odenen) { return odenen <= .009m ? "onaylandi" : (odenen + .009m >= net ? "odendi" : "kismi_odendi"); }

        // ---- Hakediş kaydetmeden önce
        //     Yetki kontrolleri, dönem no (sözleşme içi sıralı), onay bilgisi ve hesaplanan tutarların kayda yazılması.
        public static Kayit HakedisOnce(Kayit k, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            // Without a valid contract the record is returned unchanged and nothing is calculated.
            long sid = ParseId(k["sozlesme_id"]); Kayit sz = sid != 0 ? app.Bul("tasaron_sozlesme", sid) : null; if (sz == null) return k;
            if (eski != null && eski.Tam("sozlesme_id") != sid) throw new Hata("Hakedişin bağlı olduğu sözleşme değiştirilemez.");
            // A missing status counts as draft; onayla means the new status is one of the approved
            // ones.
            long? haric = eski?.Id; string durum = k["durum"] == null ? "taslak" : k.Metin("durum"); bool onayla = OnayliHakedis.Contains(durum), eskiOnayli = eski != null && OnayliHakedis.Contains(eski.Metin("durum")); string rol = Rol(app);
            // The role checks are skipped when IsNested() is true.
            if (!IsNested())
            {
                if (eskiOnayli && rol != "yonetici") throw new Hata("Onaylanmış hakediş yalnızca yönetici tarafından değiştirilebilir.");
                if (onayla && !eskiOnayli && rol != "yonetici") throw new Hata("Hakedişi yalnızca yönetici onaylayabilir; durumu «Onay bekliyor» yapın.");
                // Approval cannot be withdrawn once any payment is linked to the record.
                if (eskiOnayli && !onayla && HakedisOdenen(app, haric ?? 0) > 0m) throw new Hata("Ödemesi yapılmış hakedişin onayı kaldırılamaz.");
                // Only a newly added overrun approval needs a manager; an approval already on the
                // old record may stay.
                if (!k.Bos("fazla_is_onayi") && (eski == null || eski.Bos("fazla_is_onayi")) && rol != "yonetici") throw new Hata("Sözleşme miktarını aşan fazla işe yalnızca yönetici onay verebilir.");
            }
            // Only new records are blocked on draft, terminated or finally accepted contracts.
            if (eski == null && (sz.Metin("durum") == "taslak" || sz.Metin("durum") == "fesih" || sz.Metin("durum") == "kesin_kabul")) throw new Hata("Bu sözleşme (" + app.Goster("tasaron_sozlesme", "durum", sz["durum"]) + ") için yeni hakediş düzenlenemez.");
            // An existing record keeps its period; a new one takes the next free number, which
            // HakedisHesapla then uses.
            k["donem_no"] = eski != null ? eski.Tam("donem_no") : SonrakiDonem(app, sid);
            if (onayla && !eskiOnayli)
            {
                // Approval goes in period order: any earlier period of the contract that is not
                // approved blocks it.
                if (app.Db.DegerTam("SELECT COUNT(*) FROM `hakedis` WHERE `sozlesme_id` = ? AND `donem_no` < ? AND `id` <> ? AND `durum` NOT IN ('onaylandi','kismi_odendi','odendi')", sid, k.Tam("donem_no"), haric ?? 0L) > 0) throw new Hata("Önceki dönem hakedişleri onaylanmadan " + k.Tam("donem_no") + ". dönem onaylanamaz.");
                k["onaylayan"] = Uid(app); k["onay_tarihi"] = Tr.Bugun();
            }
            // Leaving approved status clears approver and date; a record that stays approved keeps
            // them.
            if (!onayla) { k["onaylayan"] = null; k["onay_tarihi"] = null; }
            // Rows passed in take precedence; otherwise the saved rows of the existing record are
            // used, or none for a new one.
            List<Kayit> kalem = kalemler ?? (haric.HasValue ? app.Kalemler("hakedis", haric.Value) : new List<Kayit>());
            // All calculation errors are joined into one exception, so nothing is written when any
            // row fails.
            HakedisHesabi h = HakedisHesapla(app, k, kalem, haric); if (h.Hatalar.Count > 0) throw new Hata(string.Join(" ", h.Hatalar));
            HakedisUst u = h.Ust; k["proje_id"] = u.ProjeId; k["tasaron_id"] = u.TasaronId; k["brut_tutar"] = u.BrutTutar; k["kdv_orani"] = u.KdvOrani; k["tevkifat_orani"] = u.TevkifatOrani; k["teminat_yuzde"] = u.TeminatYuzde; k["stopaj_yuzde"] = u.StopajYuzde; k["avans_mahsup"] = u.AvansMahsup; k["hakedis_no"] = u.HakedisNo;
            k["kdv_tutari"] = u.KdvTutari; k["kdv_tevkifat"] = u.KdvTevkifat; k["teminat_kesinti"] = u.TeminatKesinti; k["stopaj"] = u.Stopaj; k["net_odenecek"] = u.NetOdenecek;
            // For approved records the paid amount is read from the linked payments and the status
            // is recomputed, so "onaylandi" may become "kismi_odendi" or "odendi".
            if (onayla) { k["odenen"] = haric.HasValue ? HakedisOdenen(app, haric.Value) : 0m; k["durum"] = HakedisOdemeDurumu(u.NetOdenecek, k.Ondalik("odenen")); } else k["odenen"] = 0m;
            // Warnings are reported only after every check has passed.
            foreach (string uyari in h.Uyarilar) app.Bildir("uyari", uyari);
            return k;
        }
    }
}
