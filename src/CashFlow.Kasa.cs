/*
 * Prepares a cash movement record before it is saved, and afterwards refreshes the records it
 * points to. KasaOnce derives the movement's direction from its type and blocks sales-role users
 * outside nested calls from anything but the two collection types. It keeps only the link field
 * that the type needs and checks transfers. It then copies the party and project from the linked
 * record and normalises the cheque and bond fields. KasaBagliYenile runs after a change and
 * recalculates every sale, progress payment and expense that the old or new version of the row
 * referenced.
 */
namespace YapiKasa;

using System;
using System.Linq;
using CY.Veri;

public static partial class CashFlow {
    //  KASA / HAKEDİŞ / TAKİP

    /// <summary>Kasa hareketi: tür ve hesap domain'i — yon doğru, karşı kayıt zorunlu.</summary>
    public static Kayit KasaOnce(Kayit h, Kayit? eski, Uygulama app) {
        // When an existing movement is edited and was already linked to the same record, its old
        // amount is already counted in that record's paid total, so it is added back to the
        // remaining limit; otherwise it adds 0.
        static decimal EskiTutar(string alan, long id, Kayit? e) => e == null || ParseId(e[alan]) != id ? 0 : e.Ondalik("tutar");
        var tur = Metin(h["tur"]);
        // An unknown type leaves the direction null, and the cheque default below then treats the
        // movement as outgoing.
        h["yon"] = KasaTur.TryGetValue(tur, out var tanim) ? tanim.Yon : null;
        // Satış danışmanına yalnızca satış tahsilatı açık; gider/maaş/ödeme yazamaz.
        if (!IsNested() && Rol(app) == "satis" && tur != "taksit" && tur != "diger_tahsilat")
            throw new Hata("Satış danışmanı yalnızca tahsilat kaydedebilir.");
        // Each type keeps at most one link field; every link field not listed here is cleared in
        // the loop below, so changing the type drops any stale link.
        var gereken = tur switch {
            "taksit" => new[] { "ilgili_satis_id" },
            "hakedis" => new[] { "ilgili_hakedis_id" },
            "tedarikci" or "genel" => new[] { "ilgili_gider_id" },
            "avans" or "teminat_iade" => new[] { "ilgili_sozlesme_id" },
            _ => Array.Empty<string>(),
        };
        foreach (var alan in new[] { "ilgili_satis_id", "ilgili_hakedis_id", "ilgili_gider_id", "ilgili_sozlesme_id" })
            if (!gereken.Contains(alan)) h[alan] = null;
        if (tur != "personel") h["personel_id"] = null;
        // For a transfer, the target account must be set (non-zero) and must differ from the
        // source, and no party applies.
        if (tur == "virman") {
            h["cari_id"] = null;
            if (ParseId(h["karsi_hesap_id"]) == 0) throw new Hata("Virman için karşı hesabı seçin.");
            if (ParseId(h["karsi_hesap_id"]) == ParseId(h["hesap_id"])) throw new Hata("Virmanda kaynak ve hedef hesap aynı olamaz.");
        } else h["karsi_hesap_id"] = null;
        if (tur == "personel") h["cari_id"] = null;
        var tutar = h.Ondalik("tutar");
        // Satış tahsilatı → cari + proje
        var satisId = ParseId(h["ilgili_satis_id"]);
        // The linked sale overrides any party and project entered by hand; a sale id that finds no
        // row leaves the record as entered.
        if (satisId != 0) {
            var st = app.Bul("daire_satis", satisId);
            if (st != null) {
                if (st.Metin("durum") == "iptal") throw new Hata("İptal edilmiş satışa tahsilat yazılamaz.");
                h["cari_id"] = st.Tam("musteri_id");
                h["proje_id"] = st.Tam("proje_id");
                // Example: the remaining debt is 1000, and the old version of this row put 400 on
                // the same sale, so the allowed amount is 1400. A new amount of 1300 passes, while
                // 1500 only raises a warning and is still saved.
                var izinli = st.Ondalik("kalan_borc") + EskiTutar("ilgili_satis_id", satisId, eski);
                if (tutar > izinli + 0.01m)
                    app.Bildir("uyari", "Tahsilat, satışın kalan borcunu (" + Tr.ParaBicim(izinli, "₺") + ") aşıyor; fazla tutar cari hesapta alacak olarak görünür.");
            }
        }
        // Hakediş ödemesi → tasaron + proje
        var hakId = ParseId(h["ilgili_hakedis_id"]);
        if (hakId != 0) {
            var hk = app.Bul("hakedis", hakId);
            if (hk != null) {
                // Unlike overpayment, an unapproved progress payment is a hard error.
                if (!OnayliHakedis.Contains(hk.Metin("durum"))) throw new Hata("Onaylanmamış hakedişe ödeme yapılamaz.");
                h["cari_id"] = hk.Tam("tasaron_id");
                h["proje_id"] = hk.Tam("proje_id");
                // The remaining amount is the net payable minus what is already paid, plus this
                // row's previous amount if it was on the same record.
                var kalan = hk.Ondalik("net_odenecek") - hk.Ondalik("odenen") + EskiTutar("ilgili_hakedis_id", hakId, eski);
                if (tutar > kalan + 0.01m)
                    app.Bildir("uyari", "Ödeme, hakedişin kalan tutarını (" + Tr.ParaBicim(kalan, "₺") + ") aşıyor.");
            }
        }
        // Gider ödemesi → tedarikçi/proje
        var gidId = ParseId(h["ilgili_gider_id"]);
        if (gidId != 0) {
            var gd = app.Bul("gider", gidId);
            if (gd != null) {
                // The expense's party is copied only when it has one, so an expense without a
                // party keeps the party typed on the movement.
                if (!gd.Bos("cari_id")) h["cari_id"] = gd.Tam("cari_id");
                h["proje_id"] = gd.Tam("proje_id");
            }
        }
        // Sözleşme avans/teminat
        var sozId = ParseId(h["ilgili_sozlesme_id"]);
        if (sozId != 0) {
            var so = app.Bul("tasaron_sozlesme", sozId);
            if (so != null) { h["cari_id"] = so.Tam("tasaron_id"); h["proje_id"] = so.Tam("proje_id"); }
        }
        // çek/senet alanları şekle göre
        var sekil = h.Metin("odeme_sekli");
        if (sekil == "cek" || sekil == "senet") {
            // The cheque status is only defaulted when empty: collections start in the portfolio
            // and anything else starts as issued.
            if (h.Bos("cek_durumu")) h["cek_durumu"] = h.Metin("yon") == "tahsilat" ? "portfoyde" : "verildi";
        } else {
            h["cek_durumu"] = null; h["cek_vade"] = null; h["cek_senet_no"] = null; h["cek_banka"] = null;
        }
        return h;
    }

    /// <summary>
    /// Both old (a) and new (b) row versions are scanned, so moving a payment from sale 5 to sale 7
    /// recalculates both sales. Zero ids are skipped and duplicates run once; the contract link is
    /// not refreshed here.
    /// </summary>
    public static void KasaBagliYenile(Uygulama app, Kayit? a, Kayit? b) {
        foreach (var (alan, fn) in new (string, Action<Uygulama, long>)[] {
            ("ilgili_satis_id", TaksitDagit), ("ilgili_hakedis_id", HakedisOdemeYenile), ("ilgili_gider_id", GiderOdemeYenile) })
            foreach (var id in new[] { ParseId(a?[alan]), ParseId(b?[alan]) }.Where(x => x != 0).Distinct().ToList())
                fn(app, id);
    }
}
