/*
 * Validates and completes sale records, generates their instalment plans, and spreads the
 * collections recorded against a sale over its instalments. SatisOnce runs before saving: it takes
 * the project from the independent unit, rejects land-owner units, a second active sale and a down
 * payment plus loan above the price, and only warns about plan mismatches. SatisSonra runs after
 * saving: it creates instalments when none exist, then calls TaksitDagit and refreshes the unit
 * status. TaksitDagit rewrites every instalment's paid and remaining amounts and the sale's totals
 * and status from the collection movements, so it can be rerun at any time.
 */
namespace YapiKasa;

using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

public static partial class CashFlow {
    public static Kayit SatisOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit> kalemler) {
        var bolumId = ParseId(s["bagimsiz_bolum_id"]);
        var bolum = bolumId != 0 ? app.Bul("bagimsiz_bolum", bolumId) : null;
        // Without a resolvable unit, every check below is skipped and the record is returned
        // unchanged.
        if (bolum == null) return s;
        s["proje_id"] = bolum.Tam("proje_id");
        // A missing status counts as active, so new records get the unit and duplicate checks.
        var iptal = (s["durum"] == null ? "aktif" : s.Metin("durum")) == "iptal";
        if (!iptal) {
            if (bolum.Metin("sahiplik") == "arsa_sahibi")
                throw new Hata("Bu bağımsız bölüm arsa sahibine ayrılmış; müteahhit adına satış açılamaz.");
            // aynı bölüm için ikinci aktif satış
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `daire_satis` WHERE `bagimsiz_bolum_id` = ? AND `durum` <> 'iptal' AND `id` <> ?",
                    bolumId, eski?.Id ?? 0) > 0)
                throw new Hata("Bu bağımsız bölüm için zaten aktif bir satış kaydı var.");
        }
        var bedel = s.Ondalik("satis_bedeli");
        var peKredi = s.Ondalik("pesinat") + s.Ondalik("kredi_tutari");
        // This check also applies to cancelled sales; the tolerance of 0.01 absorbs rounding.
        if (peKredi > bedel + 0.01m) throw new Hata("Peşinat ve kredi toplamı satış bedelini aşamaz.");
        // ödeme planı toplamı ile bedel tutarlı mı
        if (kalemler != null && kalemler.Count > 0) {
            var kalemToplam = Yuvarla(kalemler.Sum(r => r.Ondalik("tutar")), 2);
            var plan = PlanToplami(s);
            // A difference of up to 1 is accepted because instalments are rounded individually;
            // larger gaps only warn.
            if (Math.Abs(kalemToplam - plan) > 1m)
                app.Bildir("uyari", "Ödeme planı toplamı (" + Tr.ParaBicim(kalemToplam, "₺") +
                    ") satış bedeli ve vade farkıyla hesaplanan tutardan (" + Tr.ParaBicim(plan, "₺") + ") farklı.");
        }
        // Warns only on the transition from not cancelled to cancelled, and only if money was
        // already collected.
        if (eski != null && eski.Metin("durum") != "iptal" && s.Metin("durum") == "iptal"
            && eski.Ondalik("toplam_tahsil") > 0)
            app.Bildir("uyari", "İptal edilen satışta " + Tr.ParaBicim(eski["toplam_tahsil"], "₺") +
                " tahsilat var; iade ödemesini kasadan kaydetmeyi unutmayın.");
        return s;
    }

    public static void SatisSonra(Kayit s, Kayit? eski, Uygulama app) {
        long sid = s.Id;
        // ödeme planı yoksa kayıtlı koşullardan üret
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `satis_taksit` WHERE `daire_satis_id` = ?", sid) == 0
            && s.Metin("durum") != "iptal") {
            var simdi = Tr.Simdi();
            int sira = 0;
            foreach (var t in TaksitPlani(s)) {
                // Each generated instalment starts unpaid with its full amount remaining, and its
                // sequence is numbered from 1.
                var k = t.Kopya().Birlestir(new Kayit { ["daire_satis_id"] = sid, ["sira"] = sira + 1, ["odenen"] = 0,
                    ["kalan"] = t["tutar"], ["durum"] = "bekliyor", ["aktif"] = 1, ["olusturma"] = simdi, ["guncelleme"] = simdi,
                    ["olusturan_id"] = Uid(app) });
                app.Db.Ekle("satis_taksit", k);
                sira++;
            }
        }
        // Runs even when no plan was created, so edits to an existing sale still refresh its
        // totals.
        TaksitDagit(app, sid);
        BolumDurumYenile(app, s.Tam("bagimsiz_bolum_id"));
        // When the sale moved to another unit, the previous unit's status is refreshed too.
        if (eski != null && eski.Tam("bagimsiz_bolum_id") != s.Tam("bagimsiz_bolum_id"))
            BolumDurumYenile(app, eski.Tam("bagimsiz_bolum_id"));
    }

    /// <summary>Satış tahsilatlarını tarih sırasıyla taksitlere dağıtır; taksit ödendi işaretlenir, satış özeti güncellenir.</summary>
    public static void TaksitDagit(Uygulama app, long sid) {
        var satis = app.Db.Satir("SELECT * FROM `daire_satis` WHERE `id` = ?", sid);
        if (satis == null) return;
        // Instalments are filled in due-date order, then by sequence and id, and collections are
        // applied oldest first.
        var taksitler = app.Db.Satirlar("SELECT * FROM `satis_taksit` WHERE `daire_satis_id` = ? ORDER BY `vade_tarihi` ASC, `sira` ASC, `id` ASC", sid);
        var tahsilatlar = app.Db.Satirlar("SELECT `tarih`, `tutar` FROM `kasa_hareket` WHERE `ilgili_satis_id` = ? AND `yon` = 'tahsilat' ORDER BY `tarih` ASC, `id` ASC", sid);
        var odenenler = new decimal[taksitler.Count];
        var odemeTarihi = new string[taksitler.Count];
        var toplamGelen = 0m;
        var idx = 0;
        foreach (var h in tahsilatlar) {
            var tutar = Yuvarla(h.Ondalik("tutar"), 2);
            toplamGelen += tutar;
            // Example: instalments of 1000 and 1000 with collections of 1500 then 300. The first
            // fills instalment 1 and puts 500 into instalment 2; the second raises instalment 2 to
            // 800, leaving 200 (partial), dated with the second collection. Money beyond the plan
            // total stays unallocated but is still counted in toplamGelen.
            while (tutar > 0.004m && idx < taksitler.Count) {
                var cap = Yuvarla(taksitler[idx].Ondalik("tutar") - odenenler[idx], 2);
                // Already-full instalments are skipped; the 0.004 threshold ignores sub-cent
                // remainders left by rounding.
                if (cap <= 0.004m) { idx++; continue; }
                var veren = Math.Min(tutar, cap);
                odenenler[idx] = Yuvarla(odenenler[idx] + veren, 2);
                odemeTarihi[idx] = h.Metin("tarih");
                tutar = Yuvarla(tutar - veren, 2);
            }
        }
        // Instalments of a cancelled sale are flagged inactive, which keeps them out of
        // SatisGeciken.
        var aktif = satis.Metin("durum") != "iptal" ? 1 : 0;
        var planToplami = 0m;
        for (int i = 0; i < taksitler.Count; i++) {
            var t = taksitler[i];
            var tutar = t.Ondalik("tutar");
            planToplami += tutar;
            var odenen = odenenler[i];
            var kalan = Yuvarla(tutar - odenen, 2);
            app.Db.Guncelle("satis_taksit", new Kayit {
                ["odenen"] = odenen, ["kalan"] = kalan,
                ["odeme_tarihi"] = odenen > 0 ? odemeTarihi[i] : null,
                ["durum"] = kalan <= 0.009m ? "odendi" : odenen > 0 ? "kismi" : "bekliyor",
                ["aktif"] = aktif,
            }, t.Id);
        }
        // This can go negative when collections exceed the plan.
        var kalanBorc = Yuvarla(planToplami - toplamGelen, 2);
        var guncelle = new Kayit { ["plan_toplami"] = Yuvarla(planToplami, 2), ["toplam_tahsil"] = Yuvarla(toplamGelen, 2),
            ["kalan_borc"] = kalanBorc };
        // Only active↔completed transitions happen here; a cancelled sale keeps its status, and an
        // empty plan never completes a sale.
        if (satis.Metin("durum") == "aktif" && planToplami > 0 && kalanBorc <= 0.009m) guncelle["durum"] = "tamamlandi";
        else if (satis.Metin("durum") == "tamamlandi" && kalanBorc > 0.009m) guncelle["durum"] = "aktif";
        app.Db.Guncelle("daire_satis", guncelle, sid);
    }

    /// <summary>Geciken taksit tutarı (vadesi geçmiş kalanlar).</summary>
    public static decimal SatisGeciken(Uygulama app, long sid)
        => Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`kalan`),0) FROM `satis_taksit` WHERE `daire_satis_id` = ? AND `aktif` = 1 AND `kalan` > 0 AND `vade_tarihi` < ?", sid, Tr.Bugun()), 2);
}
