/*
 * Registers six scenario tests with a Davranis runner: subcontractor progress payments (hakediş),
 * apartment sales with installment plans, material orders and deliveries, timesheets, and project
 * cost analysis. Each test builds its own records through app.Kaydet, reads them back with
 * app.Bul, app.Kalemler or raw SQL on app.Db, and checks derived fields with app.Dogrula,
 * comparing amounts through Yakin. Steps within a test build on each other (approve before paying,
 * deliver before invoicing, add a later period before deleting an earlier one), so the order of
 * calls inside each lambda matters. Several tests take the lowest-id project or account from
 * existing data, so that data must be present.
 */
using CY.Veri;

namespace YapiKasa;

/// <summary>Hakediş ve müteahhitlik testleri. Kasa testinin devamı: ortak hesaplar (CashFlow) test edilir.</summary>
public static class YkTestler
{
    /// <summary>
    /// Invariant culture keeps the "yyyy-MM-dd" dates from Gun and the int.Parse of unit numbers
    /// independent of the machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// One shared save option passed to the cari, kasa_hareket, daire_satis, gider and proje saves
    /// below; the other saves go without it.
    /// </summary>
    private static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Both sides go through Cevir.Ondalik and must differ by strictly less than tol, so with the
    /// default 0.01 an expected 27.600 accepts 27.600,009 but rejects 27.600,01.
    /// </summary>
    private static bool Yakin(object? a, object? b, decimal tol = 0.01m) => Math.Abs(Cevir.Ondalik(a) - Cevir.Ondalik(b)) < tol;

    /// <summary>
    /// Returns true only when the action throws Hata; a normal return gives false, and any other
    /// exception type is not caught here and escapes to the runner.
    /// </summary>
    private static bool Engellendi(Action fn)
    {
        try { fn(); return false; }
        catch (Hata) { return true; }
    }

    /// <summary>Bugünden (<see cref="Saat.Bugun"/>'a göre) n gün ileri/geri tarih.</summary>
    private static string Gun(int n) => Saat.Bugun.AddDays(n).ToString("yyyy-MM-dd", Inv);

    /// <summary>
    /// Short form used to append the actual value to assertion messages.
    /// </summary>
    private static string M(object? x) => Cevir.Metin(x);

    /// <summary>
    /// Adds the tests to the runner in order; each lambda receives the app object it works through.
    /// </summary>
    public static void Kaydet(Davranis d)
    {
        // Walks one contract through two periods: price taken from the contract, tax and deduction
        // amounts, expense on approval, subcontractor balance, cumulative quantity and payment
        // status.
        d.Test("Hakediş: kümülatif metraj, kesintiler, net ödenecek ve onayda gider", app =>
        {
            // Uses whichever project has the lowest id, so at least one project row is needed
            // before this test runs.
            long projeId = app.Db.DegerTam("SELECT `id` FROM `proje` ORDER BY `id` LIMIT 1");
            // The returned long is the new record's id, used to link the contract below.
            long cariId = app.Kaydet("cari", new Kayit
            {
                ["unvan"] = "Test Taşeron", ["tur"] = "tasaron", ["aktif"] = 1,
            }, sessiz: Sessiz);
            // The single item gives 1.000 m² × 100 = 100.000, which is the contract value asserted
            // next; the advance is set to the same 100.000.
            long sid = app.Kaydet("tasaron_sozlesme", new Kayit
            {
                ["proje_id"] = projeId, ["tasaron_id"] = cariId, ["konu"] = "Test sıva işçiliği", ["durum"] = "aktif",
                // Avans ve kesinti oranları elle girilir.
                ["avans_tutari"] = 100000, ["avans_mahsup_yuzde"] = 10, ["teminat_kesinti_yuzde"] = 5,
                ["stopaj_yuzde"] = 5, ["kdv_orani"] = 20, ["kdv_tevkifat"] = "4_10",
            }, kalemler: [new Kayit { ["is_kalemi"] = "Sıva", ["birim"] = "m2", ["miktar"] = 1000, ["birim_fiyat"] = 100 }]);
            // Bul returns a nullable record; the ! relies on the row just saved being found.
            Kayit soz = app.Bul("tasaron_sozlesme", sid)!;
            // Checks that the contract total is derived from its items, since no sozlesme_bedeli
            // field is sent.
            app.Dogrula(Yakin(soz["sozlesme_bedeli"], 100000), "Sözleşme bedeli 100.000 olmalı: " + M(soz["sozlesme_bedeli"]));
            // The contract item id links each progress-payment line to this item, which is how the
            // contract's unit price and quantity limit reach it.
            long skId = app.Kalemler("tasaron_sozlesme", sid)[0].Id;

            // 1. dönem: %30 = 300 m², sözleşme birim fiyatından (999 gönderiliyor → yok sayılmalı).
            long h1 = app.Kaydet("hakedis", new Kayit { ["sozlesme_id"] = sid, ["donem_bitis"] = Gun(-30) },
                kalemler: [new Kayit { ["sozlesme_kalem_id"] = skId, ["bu_donem_miktar"] = 300, ["birim_fiyat"] = 999 }]);
            // The contract item's price (100) replaces the 999 sent here; the 30.000 gross checked
            // below is only reached with that price.
            Kayit h = app.Bul("hakedis", h1)!;
            // Period number, project and subcontractor are never sent on the hakedis record, so
            // matching values can only come from the contract.
            app.Dogrula(h.Tam("donem_no") == 1 && h.Tam("proje_id") == projeId && h.Tam("tasaron_id") == cariId,
                "Dönem no 1, proje ve taşeron sözleşmeden gelmeli.");
            // Brüt 30.000; KDV %20 = 6.000; 4/10 tevkifat = 600*4 = 2.400.
            app.Dogrula(Yakin(h["brut_tutar"], 30000), "Birim fiyat sözleşmeden alınmalı; brüt 30.000 olmalı: " + M(h["brut_tutar"]));
            // KDV 30.000 × 20% = 6.000; the "4_10" withholding keeps 4/10 of that, 2.400.
            app.Dogrula(Yakin(h["kdv_tutari"], 6000) && Yakin(h["kdv_tevkifat"], 2400),
                "KDV 6.000, 4/10 tevkifat 2.400 olmalı.");
            // Each comes from the contract percentages on the 30.000 gross: 5% retention 1.500, 5%
            // stopaj 1.500, 10% advance deduction 3.000.
            app.Dogrula(Yakin(h["teminat_kesinti"], 1500) && Yakin(h["stopaj"], 1500) && Yakin(h["avans_mahsup"], 3000),
                "Teminat 1.500, stopaj 1.500, avans mahsubu 3.000 olmalı.");
            // Net adds KDV and subtracts withholding and all three deductions: 30.000 + 6.000 −
            // 2.400 − 1.500 − 3.000 − 1.500 = 27.600.
            app.Dogrula(Yakin(h["net_odenecek"], 27600),
                "Net = 30.000 + 6.000 − 2.400 − 1.500 − 3.000 − 1.500 = 27.600 olmalı: " + M(h["net_odenecek"]));
            // Counts expenses linked back through kaynak_hakedis_id; zero is expected while the
            // period is still a draft.
            app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM `gider` WHERE `kaynak_hakedis_id` = ?", h1) == 0,
                "Taslak hakediş gider oluşturmamalı.");

            // Onay: KDV hariç iş gideri oluşur.
            app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, id: h1);
            // The expense sum equals the gross 30.000, so neither the 6.000 KDV nor the deductions
            // are booked as cost.
            app.Dogrula(Yakin(app.Db.Deger("SELECT SUM(`tutar`) FROM `gider` WHERE `kaynak_hakedis_id` = ?", h1), 30000),
                "Onayda KDV hariç 30.000 TL maliyet gideri oluşmalı.");

            // Taşeron carisi: alacağı net + avans mahsubu + teminat.
            app.Dogrula(Yakin(CashFlow.CariBakiye(app, cariId), -32100),
                "Taşeron alacağı net + avans mahsubu + teminat = 32.100 olmalı: " + M(CashFlow.CariBakiye(app, cariId)));

            // 2. dönem: kümülatif artmalı.
            long h2 = app.Kaydet("hakedis", new Kayit { ["sozlesme_id"] = sid }, kalemler: [new Kayit { ["sozlesme_kalem_id"] = skId, ["bu_donem_miktar"] = 200 }]);
            // Reads the first line of the second period to check its cumulative fields.
            Kayit k2 = app.Kalemler("hakedis", h2)[0];
            // The second save sends no period number, so 2 must be assigned from the one existing
            // period on the contract.
            app.Dogrula(app.Bul("hakedis", h2)!.Tam("donem_no") == 2, "İkinci hakediş dönem 2 olmalı.");
            // Previous cumulative 300 plus 200 this period gives 500, and 500 / 1.000 contract m²
            // = 50%.
            app.Dogrula(Yakin(k2["onceki_kumulatif"], 300) && Yakin(k2["kumulatif_miktar"], 500) && Yakin(k2["ilerleme_yuzde"], 50),
                "Önceki kümülatif 300, kümülatif 500, gerçekleşme %50 olmalı.");

            // Kasadan hakediş ödemesi: durum ödeme toplamına göre güncellenmeli.
            long odeme = app.Kaydet("kasa_hareket", new Kayit
            {
                ["tur"] = "hakedis", ["hesap_id"] = app.Db.DegerTam("SELECT `id` FROM `hesap` ORDER BY `id` LIMIT 1"),
                ["tutar"] = 10000, ["ilgili_hakedis_id"] = h1, ["odeme_sekli"] = "havale_eft",
            }, sessiz: Sessiz);
            // The 10.000 payment is below the 27.600 net, so the status is expected to be partial
            // and odenen to hold exactly 10.000.
            app.Dogrula(app.Bul("hakedis", h1)!.Metin("durum") == "kismi_odendi"
                        && Yakin(app.Bul("hakedis", h1)!["odenen"], 10000),
                "Kısmi ödemeyle hakediş «kısmi ödendi» olmalı.");
            // Deleting the payment must roll back both the paid amount and the status, checked
            // next.
            app.Sil("kasa_hareket", odeme);
            // Falls back to the approved status rather than draft, since the approval itself is
            // kept.
            app.Dogrula(app.Bul("hakedis", h1)!.Metin("durum") == "onaylandi", "Ödeme silinince hakediş tekrar «onaylandı» olmalı.");
        });

        // Checks the guards on a contract of 1.000 m² at 50: quantity overrun, approval order and
        // which periods may be deleted.
        d.Test("Hakediş: sözleşme miktarı aşımı ve dönem sırası engellenir", app =>
        {
            // Same lowest-id project choice as the first test.
            long projeId = app.Db.DegerTam("SELECT `id` FROM `proje` ORDER BY `id` LIMIT 1");
            // A separate subcontractor so its periods do not mix with the first test's contract.
            long cariId = app.Kaydet("cari", new Kayit { ["unvan"] = "Test Taşeron 2", ["tur"] = "tasaron", ["aktif"] = 1 }, sessiz: Sessiz);
            // kdv_tevkifat is "yok" here, and no deduction percentages are sent; only the quantity
            // rules are checked.
            long sid = app.Kaydet("tasaron_sozlesme", new Kayit
            {
                ["proje_id"] = projeId, ["tasaron_id"] = cariId, ["konu"] = "Test şap", ["durum"] = "aktif", ["kdv_tevkifat"] = "yok",
            }, kalemler: [new Kayit { ["is_kalemi"] = "Şap", ["birim"] = "m2", ["miktar"] = 1000, ["birim_fiyat"] = 50 }]);
            // Every period below points at this one item, so their quantities accumulate against
            // its 1.000 m².
            long skId = app.Kalemler("tasaron_sozlesme", sid)[0].Id;

            // First period takes 700 m², leaving 300 within the contract.
            long h1 = app.Kaydet("hakedis", new Kayit { ["sozlesme_id"] = sid },
                kalemler: [new Kayit { ["sozlesme_kalem_id"] = skId, ["bu_donem_miktar"] = 700 }]);
            // Approving period 1 lets the approval-order check on period 3 below concern only
            // period 2.
            app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, id: h1);

            // Kümülatif 700 + 400 = 1.100 > 1.000.
            app.Dogrula(Engellendi(() => app.Kaydet("hakedis", new Kayit { ["sozlesme_id"] = sid },
                    kalemler: [new Kayit { ["sozlesme_kalem_id"] = skId, ["bu_donem_miktar"] = 400 }])),
                "Kümülatif 1.100 > 1.000 olan hakediş engellenmeliydi.");
            // Yönetici fazla iş onayıyla geçebilir.
            long h2 = app.Kaydet("hakedis", new Kayit { ["sozlesme_id"] = sid, ["fazla_is_onayi"] = 1 },
                kalemler: [new Kayit { ["sozlesme_kalem_id"] = skId, ["bu_donem_miktar"] = 400 }]);
            // With the overrun allowed, this draft becomes period 2 and reaches 1.100 m²
            // cumulatively.
            app.Dogrula(app.Bul("hakedis", h2)!.Tam("donem_no") == 2, "Yönetici fazla iş onayıyla kayıt yapılabilmeli.");
            // Ama önceki dönem onaylı değilken onaylanamaz.
            long h3 = app.Kaydet("hakedis", new Kayit { ["sozlesme_id"] = sid, ["fazla_is_onayi"] = 1 },
                kalemler: [new Kayit { ["sozlesme_kalem_id"] = skId, ["bu_donem_miktar"] = 10 }]);
            // Period 2 is still a draft, so approving period 3 must throw. In the delete checks
            // that follow, period 1 is both approved and not the last period, so its check passes
            // if either rule rejects it.
            app.Dogrula(Engellendi(() => app.Kaydet("hakedis", new Kayit { ["durum"] = "onaylandi" }, id: h3)),
                "Önceki dönem onaylanmadan 3. dönem onaylanamamalı.");
            // Arada boşluk bırakılamaz: sadece son dönem silinebilir.
            app.Dogrula(Engellendi(() => app.Sil("hakedis", h2)), "Son dönem olmayan hakediş silinememeli.");
            // Onaylı silinemez.
            app.Dogrula(Engellendi(() => app.Sil("hakedis", h1)), "Onaylı hakediş silinememeli.");
        });

        // Covers an apartment sale on a kat_karsiligi project: generated plan, oldest-first
        // collection, unit status changes, duplicate-sale and landowner-unit rejections, and plan
        // rounding.
        d.Test("Daire satışı: otomatik taksit planı, FIFO tahsilat ve arsa sahibi engeli", app =>
        {
            // Needs at least one project with model kat_karsiligi in existing data.
            long projeId = app.Db.DegerTam("SELECT `id` FROM `proje` WHERE `model` = 'kat_karsiligi' ORDER BY `id` LIMIT 1");
            // Buyer account used both on the sale and, through the sale, on the collection.
            long musteri = app.Kaydet("cari", new Kayit { ["unvan"] = "Test Alıcı", ["tur"] = "musteri", ["aktif"] = 1 }, sessiz: Sessiz);
            // A contractor-owned unit listed for sale; its status changes are followed through the
            // whole test.
            long bolum = app.Kaydet("bagimsiz_bolum", new Kayit
            {
                ["proje_id"] = projeId, ["blok"] = "T", ["kat"] = 1, ["daire_no"] = "1", ["tip"] = "2_1",
                ["brut_m2"] = 100, ["sahiplik"] = "muteahhit", ["liste_fiyati"] = 1000000, ["durum"] = "satilik",
            });

            // The empty item list means no installments are sent; the plan must be built from the
            // down payment, count and first due date.
            long satis = app.Kaydet("daire_satis", new Kayit
            {
                ["bagimsiz_bolum_id"] = bolum, ["musteri_id"] = musteri, ["satis_tarihi"] = Gun(-20), ["satis_bedeli"] = 1000000,
                ["pesinat"] = 200000, ["kredi_tutari"] = 0, ["taksit_sayisi"] = 10, ["ilk_taksit_tarihi"] = Gun(10),
                ["vade_farki_yuzde"] = 0, ["durum"] = "aktif",
            }, kalemler: new List<Kayit>(), sessiz: Sessiz);

            // Reads the generated plan rows.
            var taksitler = app.Kalemler("daire_satis", satis);
            // 200.000 down payment as its own row plus 10 installments gives 11 rows.
            app.Dogrula(taksitler.Count == 11, "Peşinat + 10 taksit = 11 satır bekleniyordu: " + taksitler.Count);
            // Reloads the sale to read fields derived on save.
            Kayit s = app.Bul("daire_satis", satis)!;
            // With 0% maturity difference the plan total equals the 1.000.000 sale price, and
            // nothing is collected yet.
            app.Dogrula(Yakin(s["plan_toplami"], 1000000) && Yakin(s["kalan_borc"], 1000000), "Plan toplamı ve kalan borç 1.000.000 olmalı.");
            // Opening an active sale is expected to change the unit from satilik to satildi.
            app.Dogrula(app.Bul("bagimsiz_bolum", bolum)!.Metin("durum") == "satildi", "Satış açılınca bölüm «Satıldı» olmalı.");
            // proje_id is not sent on the sale, so the match can only come from the unit.
            app.Dogrula(app.Bul("proje", projeId) != null
                        && s.Tam("proje_id") == projeId, "Satışın projesi bölümden gelmeli.");

            // FIFO tahsilat: 250.000 TL → peşinat (200.000) tam + 1. taksit 50.000 kaldı.
            long hesapId = app.Db.DegerTam("SELECT `id` FROM `hesap` ORDER BY `id` LIMIT 1");
            long tah = app.Kaydet("kasa_hareket", new Kayit
            {
                ["tur"] = "taksit", ["hesap_id"] = hesapId, ["tutar"] = 250000, ["ilgili_satis_id"] = satis, ["odeme_sekli"] = "havale_eft",
            }, sessiz: Sessiz);
            // Sorting by due date then sira puts the down payment, due at the sale date 20 days
            // ago, before the first installment due in 10 days.
            var taksitRows = app.Db.Satirlar("SELECT * FROM `satis_taksit` WHERE `daire_satis_id` = ? ORDER BY `vade_tarihi`, `sira`", satis);
            // 250.000 covers the 200.000 down payment in full and leaves 50.000 for the next row,
            // which stays partial because its amount is above 50.000.
            app.Dogrula(taksitRows[0].Metin("durum") == "odendi" && Yakin(taksitRows[1]["odenen"], 50000) && taksitRows[1].Metin("durum") == "kismi",
                "FIFO: peşinat kapanmalı, 1. taksite 50.000 düşmeli.");
            // 1.000.000 − 250.000 = 750.000.
            app.Dogrula(Yakin(app.Bul("daire_satis", satis)!["kalan_borc"], 750000), "Kalan borç 750.000 olmalı.");
            // Tahsilatın carisi satıştan gelmeli.
            app.Dogrula(app.Bul("kasa_hareket", tah)!.Tam("cari_id") == musteri, "Tahsilatın carisi satıştan gelmeli.");
            // Silinince borç geri yüklenir.
            app.Sil("kasa_hareket", tah);
            // After the collection is deleted the full 1.000.000 is expected back as remaining
            // debt.
            app.Dogrula(Yakin(app.Bul("daire_satis", satis)!["kalan_borc"], 1000000), "Tahsilat silinince kalan borç geri gelmeli.");

            // Aynı bölüme ikinci aktif satış engellenir.
            app.Dogrula(Engellendi(() => app.Kaydet("daire_satis", new Kayit
            {
                ["bagimsiz_bolum_id"] = bolum, ["musteri_id"] = musteri, ["satis_bedeli"] = 900000, ["durum"] = "aktif",
            }, kalemler: new List<Kayit>(), sessiz: Sessiz)), "Aynı bölüme ikinci aktif satış engellenmeliydi.");

            // Arsa sahibine ayrılan bölüm otomatik kilitlenir; satış açılırsa reddedilir.
            long arsa = app.Kaydet("bagimsiz_bolum", new Kayit
            {
                ["proje_id"] = projeId, ["blok"] = "T", ["kat"] = 1, ["daire_no"] = "2", ["brut_m2"] = 90,
                ["sahiplik"] = "arsa_sahibi", ["durum"] = "satilik",
            });
            // The unit was saved with status satilik; the landowner ownership must override it on
            // save.
            app.Dogrula(app.Bul("bagimsiz_bolum", arsa)!.Metin("durum") == "arsa_sahibine_ayrildi", "Arsa sahibi bölümü otomatik «Arsa sahibine ayrıldı» olmalı.");
            // A sale on a landowner unit must be refused even though the unit has no other sale.
            app.Dogrula(Engellendi(() => app.Kaydet("daire_satis", new Kayit
            {
                ["bagimsiz_bolum_id"] = arsa, ["musteri_id"] = musteri, ["satis_bedeli"] = 900000, ["durum"] = "aktif",
            }, kalemler: new List<Kayit>(), sessiz: Sessiz)), "Arsa sahibine ayrılan bölümde müteahhit satışı engellenmeliydi.");

            // Plan: kuruş farkı son taksitte; ay sonu vadeler ayın son gününe sabitlenir.
            var plan = CashFlow.TaksitPlani(new Kayit
            {
                ["satis_bedeli"] = 100000, ["pesinat"] = 0, ["kredi_tutari"] = 0, ["taksit_sayisi"] = 3,
                ["vade_farki_yuzde"] = 0, ["satis_tarihi"] = "2026-01-31", ["ilk_taksit_tarihi"] = "2026-01-31",
            });
            // 100.000 / 3 rounds to 33.333,33 for the first rows; the last takes the rest, 100.000
            // − 66.666,66 = 33.333,34. The indexes assume the zero down payment adds no row.
            app.Dogrula(Yakin(plan[0]["tutar"], 33333.33m) && Yakin(plan[2]["tutar"], 33333.34m),
                "Kuruş farkı son taksite eklenmeli.");
            // Starting from the last day of January, one month on lands on February's last day (28
            // that year), and two months on returns to the 31st of March instead of staying on the
            // 28th.
            app.Dogrula(plan[1].Metin("vade_tarihi") == "2026-02-28" && plan[2].Metin("vade_tarihi") == "2026-03-31",
                "Ay sonu vadeler ayın son gününe sabitlenmeli: " + plan[1].Metin("vade_tarihi"));

            // Satış iptali bölümü serbest bırakır.
            app.Kaydet("daire_satis", new Kayit { ["durum"] = "iptal" }, id: satis);
            // The sale was active until now; cancelling it must return the unit to satilik.
            app.Dogrula(app.Bul("bagimsiz_bolum", bolum)!.Metin("durum") == "satilik", "Satış iptalinde bölüm tekrar «Satılık» olmalı.");
        });

        // Follows one order through partial and full deliveries, a delete, a short-delivery
        // warning, an invoice matched to a delivery and a check payment that only hits the bank
        // when paid.
        d.Test("Malzeme: teslim ile sipariş kalanı, fiyat farkı, cari ve çekin kasa etkisi", app =>
        {
            // Same lowest-id project choice as the earlier tests.
            long projeId = app.Db.DegerTam("SELECT `id` FROM `proje` ORDER BY `id` LIMIT 1");
            // Supplier whose balance is compared before and after the invoice and the payment.
            long tedarikci = app.Kaydet("cari", new Kayit { ["unvan"] = "Test Tedarikçi", ["tur"] = "tedarikci", ["aktif"] = 1 }, sessiz: Sessiz);
            // Two materials so the order has one line that is delivered in full and one that is
            // not.
            long beton = app.Kaydet("malzeme", new Kayit { ["ad"] = "Test beton", ["birim"] = "m3", ["aktif"] = 1 });
            // Unit price 20.000 per ton on the order below makes this the larger line.
            long demir = app.Kaydet("malzeme", new Kayit { ["ad"] = "Test demir", ["birim"] = "ton", ["aktif"] = 1 });
            // Beton 10 × 3.000 = 30.000, demir 5 × 20.000 = 100.000, both at 20% KDV.
            long siparis = app.Kaydet("malzeme_siparis", new Kayit { ["proje_id"] = projeId, ["tedarikci_id"] = tedarikci, ["durum"] = "siparis_verildi" },
                kalemler: [
                    new Kayit { ["malzeme_id"] = beton, ["miktar"] = 10, ["birim"] = "m3", ["birim_fiyat"] = 3000, ["kdv_orani"] = 20 },
                    new Kayit { ["malzeme_id"] = demir, ["miktar"] = 5, ["birim"] = "ton", ["birim_fiyat"] = 20000, ["kdv_orani"] = 20 },
                ]);
            // kalemler[0] is the beton line and kalemler[1] the demir line, in the order they were
            // sent.
            var kalemler = app.Kalemler("malzeme_siparis", siparis);
            // 130.000 before KDV, × 1,2 = 156.000.
            app.Dogrula(Yakin(app.Bul("malzeme_siparis", siparis)!["genel_toplam"], 156000), "Genel toplam (30.000 + 100.000) × 1,2 = 156.000 olmalı.");

            // Kısmi teslim: beton tam, demir kısmen → sipariş kısmi teslim.
            long teslim = app.Kaydet("malzeme_teslim", new Kayit { ["proje_id"] = projeId, ["siparis_id"] = siparis },
                kalemler: [
                    new Kayit { ["siparis_kalem_id"] = kalemler[0].Id, ["malzeme_id"] = beton, ["gelen_miktar"] = 10 },
                    new Kayit { ["siparis_kalem_id"] = kalemler[1].Id, ["malzeme_id"] = demir, ["gelen_miktar"] = 2 },
                ]);
            // Beton is complete but demir has 2 of 5, so the order is still partially delivered.
            app.Dogrula(app.Bul("malzeme_siparis", siparis)!.Metin("durum") == "kismi_teslim", "Kısmi teslimde sipariş «Kısmi teslim» olmalı.");
            // Reads the remaining quantity straight from the order line: 5 − 2 = 3.
            app.Dogrula(Yakin(app.Db.Deger("SELECT `kalan` FROM `malzeme_siparis_kalem` WHERE `id` = ?", kalemler[1].Id), 3), "Demir satırında 3 ton kalmalı.");
            // tedarikci_id is not sent on the delivery, so it has to come from the order.
            app.Dogrula(app.Bul("malzeme_teslim", teslim)!.Tam("tedarikci_id") == tedarikci, "Teslimin tedarikçisi siparişten gelmeli.");

            // Kalan 3 ton gelir → sipariş tamamlanır.
            app.Kaydet("malzeme_teslim", new Kayit { ["proje_id"] = projeId, ["siparis_id"] = siparis },
                kalemler: [new Kayit { ["siparis_kalem_id"] = kalemler[1].Id, ["malzeme_id"] = demir, ["gelen_miktar"] = 2.9m }]);
            // 2 + 2,9 leaves 0,1 ton, so the order must stay open; a small shortfall does not
            // close it.
            app.Dogrula(app.Bul("malzeme_siparis", siparis)!.Metin("durum") == "kismi_teslim", "2,9 / 3 ton gelince sipariş açık kalmalı.");
            // The last 0,1 ton brings demir to exactly 5.
            long sonTeslim = app.Kaydet("malzeme_teslim", new Kayit { ["proje_id"] = projeId, ["siparis_id"] = siparis },
                kalemler: [new Kayit { ["siparis_kalem_id"] = kalemler[1].Id, ["malzeme_id"] = demir, ["gelen_miktar"] = 0.1m }]);
            // Both lines are now fully delivered.
            app.Dogrula(app.Bul("malzeme_siparis", siparis)!.Metin("durum") == "tamamlandi", "Tüm miktar gelince sipariş «Tamamlandı» olmalı.");
            // Son teslim silinince sipariş tekrar açılır.
            app.Sil("malzeme_teslim", sonTeslim);
            // Removing the 0,1 ton delivery makes demir short again, so the status goes back.
            app.Dogrula(app.Bul("malzeme_siparis", siparis)!.Metin("durum") == "kismi_teslim", "Teslim silinince sipariş tekrar açılmalı.");

            // Kalanın %95'i gelirse teslim «eksik» notu alır.
            long eksik = app.Kaydet("malzeme_teslim", new Kayit { ["proje_id"] = projeId, ["siparis_id"] = siparis },
                kalemler: [new Kayit { ["siparis_kalem_id"] = kalemler[1].Id, ["malzeme_id"] = demir, ["gelen_miktar"] = 0.095m }]);
            // 0,095 is 95% of the 0,1 ton then remaining; the delivery is still saved but gets a
            // note containing "eksik".
            app.Dogrula(app.Bul("malzeme_teslim", eksik)!.Metin("uyari_notu").Contains("eksik", StringComparison.Ordinal), "Kalanın %95'i gelen teslim «eksik» uyarısı almalı.");

            // Fatura: irsaliye eşleşmesi, fiyat farkı uyarısı ve tedarikçi carisi.
            decimal oncekiBakiye = CashFlow.CariBakiye(app, tedarikci);
            // Linked to the first delivery, worth 10 × 3.000 + 2 × 20.000 = 70.000 at order
            // prices. 75.000 differs from it by over 1%, with or without 20% KDV added to both.
            long fatura = app.Kaydet("gider", new Kayit
            {
                ["proje_id"] = projeId, ["cari_id"] = tedarikci, ["aciklama"] = "Test faturası", ["tutar"] = 75000,
                ["kdv_orani"] = 20, ["belge_turu"] = "efatura", ["kaynak_teslim_id"] = teslim,
            }, sessiz: Sessiz);
            // Reload to read the fields set while saving the invoice.
            Kayit faturaKayit = app.Bul("gider", fatura)!;
            // Bos returning false means a price-difference note was written.
            app.Dogrula(!faturaKayit.Bos("fiyat_farki_uyari"), "Fatura irsaliye tutarından %1'den fazla farklıysa uyarı yazılmalı.");
            // The delivery named in kaynak_teslim_id is marked as matched to an invoice.
            app.Dogrula(app.Bul("malzeme_teslim", teslim)!.Tam("fatura_eslesti") == 1, "İrsaliye faturayla eşleşmiş işaretlenmeli.");
            // 75.000 × 1,2 = 90.000, recorded as a negative change on the supplier balance.
            app.Dogrula(Yakin(CashFlow.CariBakiye(app, tedarikci) - oncekiBakiye, -90000), "Fatura (KDV dahil 90.000) tedarikçi alacağı olarak cariye yansımalı.");

            // Çekle ödeme: vadeye kadar banka bakiyesi düşmez.
            long bankaId = app.Db.DegerTam("SELECT `id` FROM `hesap` WHERE `tur` = 'banka' ORDER BY `id` LIMIT 1");
            // Bank balance before the check, for comparison after issuing and after paying it.
            decimal bankaBakiye = CashFlow.HesapBakiye(app, bankaId, null);
            // The check covers the full 90.000 invoice and is due in 10 days.
            long cek = app.Kaydet("kasa_hareket", new Kayit
            {
                ["tur"] = "tedarikci", ["hesap_id"] = bankaId, ["tutar"] = 90000, ["ilgili_gider_id"] = fatura,
                ["odeme_sekli"] = "cek", ["cek_vade"] = Gun(10), ["cek_senet_no"] = "T-1",
            }, sessiz: Sessiz);
            // The invoice counts as paid once the check is issued, before the bank pays it.
            app.Dogrula(app.Bul("gider", fatura)!.Metin("odeme_durumu") == "odendi", "Çekle ödenen fatura «Ödendi» olmalı.");
            // The 90.000 payment cancels the 90.000 owed, so the balance returns to its value
            // before the invoice.
            app.Dogrula(Yakin(CashFlow.CariBakiye(app, tedarikci), oncekiBakiye), "Ödeme sonrası cari bakiye eski hâline dönmeli.");
            // While the check status is verildi the bank balance must be unchanged.
            app.Dogrula(app.Bul("kasa_hareket", cek)!.Metin("cek_durumu") == "verildi" && Yakin(CashFlow.HesapBakiye(app, bankaId, null), bankaBakiye),
                "Verilen çek vadesi gelene kadar banka bakiyesini düşürmemeli.");
            // Updates only cek_durumu on the existing movement.
            app.Kaydet("kasa_hareket", new Kayit { ["cek_durumu"] = "odendi" }, id: cek);
            // Only now does the 90.000 leave the bank balance.
            app.Dogrula(Yakin(CashFlow.HesapBakiye(app, bankaId, null), bankaBakiye - 90000m), "Çek ödenince banka bakiyesi 90.000 azalmalı.");
        });

        // Checks timesheet wages and overtime, both double-booking rules, the labour expense on
        // approval, the worker's payable balance and the delete guards.
        d.Test("Puantaj: ücret ve mesai hesabı, çift puantaj engeli, onayda işçilik gideri", app =>
        {
            // Needs two projects; projeler[1] is the second site for the same-day checks.
            var projeler = app.Db.KolonTam("SELECT `id` FROM `proje` ORDER BY `id` LIMIT 2");
            // A fixed day 200 days back, shared by every timesheet in this test.
            string tarih = Gun(-200);
            // Paid 2.000 per day; this worker gets two hours of overtime below.
            long usta = app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = "Test Usta", ["gorev"] = "usta", ["ucret_turu"] = "gunluk", ["gunluk_ucret"] = 2000, ["aktif"] = 1,
            });
            // Paid monthly; 60.000 / 30 = 2.000 per day, so a half day is 1.000.
            long kalfa = app.Kaydet("personel", new Kayit
            {
                ["ad_soyad"] = "Test Kalfa", ["gorev"] = "isci", ["ucret_turu"] = "aylik", ["aylik_ucret"] = 60000, ["aktif"] = 1,
            });
            // One full day with 2 overtime hours and one half day on the first site.
            long pt = app.Kaydet("puantaj", new Kayit { ["proje_id"] = projeler[0], ["tarih"] = tarih },
                kalemler: [
                    new Kayit { ["personel_id"] = usta, ["durum"] = "tam", ["mesai_saat"] = 2 },
                    new Kayit { ["personel_id"] = kalfa, ["durum"] = "yarim" },
                ]);
            // Reload to read the totals computed on save.
            Kayit p = app.Bul("puantaj", pt)!;
            // 1 full day + 0,5 half day = 1,5 person-days.
            app.Dogrula(Yakin(p["toplam_gun"], 1.5m), "Toplam 1,5 adam-gün olmalı: " + M(p["toplam_gun"]));
            // The 800 for two hours implies 400 per overtime hour; adding 2.000 and the half-day
            // 1.000 gives 3.800.
            app.Dogrula(Yakin(p["toplam_tutar"], 3800m),
                "Ücret: 2.000 + 2 sa mesai 800 + yarım gün (60.000/30/2) 1.000 = 3.800 olmalı: " + M(p["toplam_tutar"]));

            // Aynı kişi aynı gün ikinci şantiyede tam gün yazılamaz; aynı şantiye-tarih ikinci puantaj açılamaz.
            app.Dogrula(Engellendi(() => app.Kaydet("puantaj", new Kayit { ["proje_id"] = projeler[1], ["tarih"] = tarih },
                    kalemler: [new Kayit { ["personel_id"] = usta, ["durum"] = "tam" }])),
                "Aynı kişi aynı gün başka şantiyede tam gün yazılamamalı.");
            // Rejected by the one-timesheet-per-site-and-date rule, even though the kalfa would
            // total only one day across the two.
            app.Dogrula(Engellendi(() => app.Kaydet("puantaj", new Kayit { ["proje_id"] = projeler[0], ["tarih"] = tarih },
                    kalemler: [new Kayit { ["personel_id"] = kalfa, ["durum"] = "yarim" }])),
                "Aynı şantiye ve tarih için ikinci puantaj engellenmeli.");
            // The kalfa's second half day on the other site brings the day's total to 1 and is
            // accepted.
            long ikinci = app.Kaydet("puantaj", new Kayit { ["proje_id"] = projeler[1], ["tarih"] = tarih },
                kalemler: [new Kayit { ["personel_id"] = kalfa, ["durum"] = "yarim" }]);
            // A non-zero id shows the record was created.
            app.Dogrula(ikinci != 0, "Yarım gün başka şantiyede yazılabilmeli (toplam 1 gün).");

            // Onay: işçilik gideri oluşur.
            app.Dogrula(app.Db.DegerTam("SELECT COUNT(*) FROM `gider` WHERE `kaynak_puantaj_id` = ?", pt) == 0, "Taslak puantaj gider yazmamalı.");
            // Only the first timesheet is approved; the second stays a draft.
            app.Kaydet("puantaj", new Kayit { ["onay_durumu"] = "onaylandi" }, id: pt);
            // Satir returns null when no expense exists, which the next check covers.
            Kayit? gider = app.Db.Satir("SELECT * FROM `gider` WHERE `kaynak_puantaj_id` = ?", pt);
            // The expense matches the 3.800 wage total and is marked with belge_turu "puantaj".
            app.Dogrula(gider != null && Yakin(gider["tutar"], 3800) && gider.Metin("belge_turu") == "puantaj",
                "Onaylı puantaj 3.800 TL işçilik gideri oluşturmalı.");
            // 2.000 daily wage + 800 overtime = 2.800 payable to this worker from the approved
            // sheet.
            app.Dogrula(Yakin(CashFlow.PersonelBakiye(app, usta), 2800), "Ustanın ödenecek ücret bakiyesi 2.800 olmalı.");
            // Deleting an approved timesheet must throw.
            app.Dogrula(Engellendi(() => app.Sil("puantaj", pt)), "Onaylı puantaj silinememeli.");
            // The generated expense cannot be removed by itself either; the ! relies on it having
            // been found above.
            app.Dogrula(Engellendi(() => app.Sil("gider", gider!.Tam("id"))), "Puantajdan oluşan gider elle silinememeli.");
        });

        // Builds a new kat_karsiligi project with two budget items to check progress, cost
        // forecast, cost per m², deviation, landowner share and cost allocation.
        d.Test("Maliyet: ilerleme, tahmini bitiş, m² maliyeti ve kat karşılığı pay kontrolü", app =>
        {
            // 1.000 m² of construction and a 40% landowner share, the bases for the m² cost and
            // the share check.
            long projeId = app.Kaydet("proje", new Kayit
            {
                ["ad"] = "Test Kat Karşılığı", ["model"] = "kat_karsiligi", ["durum"] = "kaba",
                ["insaat_alani_m2"] = 1000, ["arsa_sahibi_payi_yuzde"] = 40,
            }, sessiz: Sessiz);
            // 100 m³ × 1.000 = 100.000 budget; the expense and the report quantity below point at
            // this item.
            long kalemBeton = app.Kaydet("butce_kalem", new Kayit
            {
                ["proje_id"] = projeId, ["kod"] = "04.01", ["ad"] = "Beton", ["grup"] = "kaba",
                ["birim"] = "m3", ["butce_miktar"] = 100, ["butce_birim_fiyat"] = 1000,
            });
            // A lump-sum item, 1 × 100.000, with no expense or quantity, so it stays at 0%
            // progress.
            app.Kaydet("butce_kalem", new Kayit
            {
                ["proje_id"] = projeId, ["kod"] = "05.01", ["ad"] = "Sıva", ["grup"] = "ince",
                ["birim"] = "goturu", ["butce_miktar"] = 1, ["butce_birim_fiyat"] = 100000,
            });
            // Beton için gerçekleşen gider ve metraj girilen günlük rapor.
            app.Kaydet("gider", new Kayit
            {
                ["proje_id"] = projeId, ["butce_kalem_id"] = kalemBeton, ["aciklama"] = "Beton faturası",
                ["tutar"] = 50000, ["kdv_orani"] = 20, ["belge_turu"] = "efatura",
            }, sessiz: Sessiz);
            // The report date is fixed in the past; its lines carry the quantity done per budget
            // item.
            app.Kaydet("gunluk_rapor", new Kayit
            {
                ["proje_id"] = projeId, ["tarih"] = Gun(-300),
            }, kalemler: [new Kayit
            {
                // 60 m³ against the 100 m³ budget quantity drives the 60% beton progress.
                ["ekip_turu"] = "kendi_ekip", ["kisi_sayisi"] = 5, ["butce_kalem_id"] = kalemBeton,
                ["miktar"] = 60, ["birim"] = "m3",
            }]);

            // Computes per-item and project figures; Harita is read by budget item id.
            CashFlow.KalemAnaliziSonucu analiz = CashFlow.KalemAnalizi(app, projeId);
            // Beton: 60 m³ / 100 m³ = %60.
            app.Dogrula(Yakin(analiz.Harita[kalemBeton].Ilerleme, 60), "Beton ilerlemesi 60 / 100 m³ = %60 olmalı.");
            // Proje bütçe ağırlıklı: Beton 60 × 100.000 + Sıva 0 × 100.000 → %30.
            app.Dogrula(Yakin(analiz.Ilerleme, 30), "Proje ilerlemesi (bütçe ağırlıklı) %30 olmalı: " + M(analiz.Ilerleme));
            // Beton: 50.000 spent plus the 40% of its 100.000 budget still to do gives 90.000;
            // sıva keeps its 100.000 budget.
            app.Dogrula(Yakin(analiz.Tahmini, 190000), "Tahmini bitiş = 50.000 + 40.000 + 100.000 = 190.000 olmalı: " + M(analiz.Tahmini));
            // The project row is read after the analysis to check its stored cost fields.
            Kayit proje = app.Bul("proje", projeId)!;
            // The expense's 50.000 tutar is used before KDV: 50.000 / 1.000 m² = 50; ilerleme
            // matches the analysis's 30.
            app.Dogrula(Yakin(proje["m2_maliyet"], 50) && Yakin(proje["ilerleme"], 30),
                "m² maliyet (KDV hariç) 50.000 / 1.000 = 50 olmalı.");
            // Forecast 90.000 against budget 100.000 is −10%.
            app.Dogrula(Yakin(app.Bul("butce_kalem", kalemBeton)!["sapma"], -10), "Beton tahmini sapması %-10 olmalı.");

            // Pay kontrolü: 3 müteahhit, 2 arsa sahibi bölümü → %40.
            long sonBolum = 0;
            // Five 100 m² units: three for the contractor, two for the landowner.
            foreach ((string daire, string sahip) in new[] { ("1", "muteahhit"), ("2", "muteahhit"), ("3", "muteahhit"), ("4", "arsa_sahibi"), ("5", "arsa_sahibi") })
            {
                // Kept after the loop as the id of unit 5; the lines below take units 3 and 2 as
                // sonBolum − 2 and − 3, which needs the five ids to be consecutive.
                sonBolum = app.Kaydet("bagimsiz_bolum", new Kayit
                {
                    ["proje_id"] = projeId, ["blok"] = "A", ["kat"] = int.Parse(daire, Inv), ["daire_no"] = daire,
                    ["brut_m2"] = 100, ["sahiplik"] = sahip, ["liste_fiyati"] = 300000, ["durum"] = "satilik",
                });
            }

            // The proje record passed here carries the 40% contract share.
            CashFlow.PayKontrolu kontrol = CashFlow.PayKontrol(app, proje);
            // 2 of 5 equal units is 40%, matching the contract share, so no warning.
            app.Dogrula(Yakin(kontrol.GercekYuzde, 40) && !kontrol.Uyari, "Arsa sahibi payı %40 ve uyarısız olmalı.");

            // Bir müteahhit dairesi arsa sahibine geçerse pay %60'a çıkar, uyarı verir.
            app.Kaydet("bagimsiz_bolum", new Kayit { ["sahiplik"] = "arsa_sahibi" }, id: sonBolum - 2);
            // Units 3, 4 and 5 now belong to the landowner: 3 of 5 = 60%, away from the agreed
            // 40%.
            kontrol = CashFlow.PayKontrol(app, proje);
            app.Dogrula(Yakin(kontrol.GercekYuzde, 60) && kontrol.Uyari, "Pay %60 olunca uyarı verilmeli.");

            // Maliyet payı: tahmini maliyet müteahhit bölümlerine m² oranında dağılır.
            Kayit bolum = app.Bul("bagimsiz_bolum", sonBolum - 3)!;
            // The 190.000 forecast is spread over the 200 m² still with the contractor (units 1
            // and 2), so unit 2 carries 190.000 × 100 / 200 = 95.000.
            app.Dogrula(Yakin(bolum["maliyet_payi"], 95000), "Müteahhit dairesi maliyet payı 190.000 × 100 / 200 = 95.000 olmalı: " + M(bolum["maliyet_payi"]));
        });
    }
}
