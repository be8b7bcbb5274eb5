using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace YapiKasa;

// Günlük rapor, puantaj, malzeme teslimi, gider ve bağımsız bölüm kancaları; satış ödeme planı.
public static partial class CashFlow
{
    // ---- Günlük rapor

    /// <summary>Şantiye ve gün başına tek rapor; ofisin onayladığı raporu yalnız yönetici değiştirir.</summary>
    public static Kayit GunlukOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        if (eski != null && eski.Metin("onay_durumu") == "onaylandi" && Rol(app) != "yonetici")
            throw new Hata("Bu rapor ofis tarafından onaylanmış; değiştirilemez.");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `gunluk_rapor` WHERE `proje_id` = ? AND `tarih` = ? AND `id` <> ?",
                ParseId(k["proje_id"]), k.Metin("tarih"), eski?.Id ?? 0) > 0)
            throw new Hata("Bu şantiye ve tarih için zaten bir günlük rapor var.");
        if (eski == null && k.Bos("hazirlayan")) k["hazirlayan"] = Uid(app);
        return k;
    }

    // ---- Puantaj

    /// <summary>
    /// Computes each line's days, daily wage, overtime and amount, and the sheet totals. Overtime
    /// is paid at 1.5 times the hourly wage of a 7.5-hour day. When no lines are given, the totals
    /// come from the stored lines.
    /// </summary>
    public static Kayit PuantajOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        long pid = ParseId(k["proje_id"]), haric = eski?.Id ?? 0;
        string tarih = k.Metin("tarih");
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `puantaj` WHERE `proje_id` = ? AND `tarih` = ? AND `id` <> ?", pid, tarih, haric) > 0)
            throw new Hata("Bu şantiye ve tarih için zaten bir puantaj var.");
        List<Kayit> satirlar = kalemler ?? (eski != null ? app.Kalemler("puantaj", eski.Id) : new List<Kayit>());
        if (kalemler != null)
            foreach (Kayit s in kalemler)
            {
                Kayit? p = app.Bul("personel", ParseId(s["personel_id"]));
                if (p == null) throw new Hata("Puantaj satırındaki personel bulunamadı.");
                string durum = PuantajDurum.ContainsKey(s.Metin("durum")) ? s.Metin("durum") : "tam";
                decimal gun = PuantajDurum[durum], ucret = GunlukUcret(p), mesai = s.Ondalik("mesai_saat");
                // A person may not pass one full day across all sites on the same date.
                decimal baska = app.Db.DegerOndalik("SELECT COALESCE(SUM(k.`gun`),0) FROM `puantaj_kalem` k JOIN `puantaj` t ON t.`id` = k.`puantaj_id` WHERE k.`personel_id` = ? AND t.`tarih` = ? AND t.`id` <> ?", p.Id, tarih, haric);
                if (baska + gun > 1m)
                    throw new Hata(p.Metin("ad_soyad") + " bu tarihte başka şantiyede de yazılı; bir günde toplam bir günü aşamaz.");
                decimal tutar = Yuvarla(ucret * gun + mesai * ucret / 7.5m * 1.5m, 2);
                s.Birlestir(new PuantajSatiri(durum, gun, ucret, mesai, tutar).Kayit());
            }
        k["toplam_gun"] = satirlar.Sum(s => s.Ondalik("gun"));
        k["toplam_tutar"] = Yuvarla(satirlar.Sum(s => s.Ondalik("tutar")), 2);
        return k;
    }

    /// <summary>Onaylı puantajın işçiliği, projenin 10.01 şantiye işçiliği kalemine tek gider olarak yazılır.</summary>
    public static void PuantajSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        app.Db.Sorgu("DELETE FROM `gider` WHERE `kaynak_puantaj_id` = ?", k.Id);
        if (k.Metin("onay_durumu") != "onaylandi" || k.Ondalik("toplam_tutar") <= 0) return;
        long pid = k.Tam("proje_id");
        long bk = app.Db.DegerTam("SELECT `id` FROM `butce_kalem` WHERE `proje_id` = ? AND `kod` = ?", pid, "10.01");
        var veri = new Kayit
        {
            ["proje_id"] = pid, ["butce_kalem_id"] = bk != 0 ? bk : null, ["tarih"] = k.Metin("tarih"),
            ["belge_turu"] = "puantaj", ["aciklama"] = Tr.TarihBicim(k["tarih"]) + " puantajı — " + Tr.SayiKisa(k["toplam_gun"], 1) + " adam-gün",
            ["tutar"] = k.Ondalik("toplam_tutar"), ["kdv_orani"] = 0, ["kaynak_puantaj_id"] = k.Id,
        };
        IcCalistir(() => app.Kaydet("gider", veri, sessiz: new KaydetSecenek { Sessiz = true, Denetim = false }));
    }

    // ---- Malzeme teslimi

    /// <summary>Teslim edilen miktarı sipariş satırlarına yazar ve sipariş durumunu teslimlere göre günceller.</summary>
    public static void SiparisTeslimYenile(Uygulama app, long sid, long haricTeslim = 0)
    {
        Kayit? s = app.Db.Satir("SELECT * FROM `malzeme_siparis` WHERE `id` = ?", sid);
        if (s == null) return;
        bool tamam = true, gelen = false;
        foreach (Kayit r in app.Db.Satirlar("SELECT * FROM `malzeme_siparis_kalem` WHERE `siparis_id` = ?", sid))
        {
            // Rejected lines do not count as delivered.
            decimal teslim = app.Db.DegerOndalik("SELECT COALESCE(SUM(`gelen_miktar`),0) FROM `malzeme_teslim_kalem` WHERE `siparis_kalem_id` = ? AND `teslim_id` <> ? AND COALESCE(`kabul_durumu`, '') <> ?", r.Id, haricTeslim, "red");
            decimal kalan = Yuvarla(r.Ondalik("miktar") - teslim, 4);
            app.Db.Guncelle("malzeme_siparis_kalem", new Kayit { ["teslim_edilen"] = teslim, ["kalan"] = kalan }, r.Id);
            if (kalan > 0.0001m) tamam = false;
            if (teslim > 0) gelen = true;
        }
        // Only an order in the delivery stage moves; a request, a pending or cancelled order keeps its status.
        string durum = s.Metin("durum");
        if (durum is not ("siparis_verildi" or "kismi_teslim" or "tamamlandi" or "onaylandi")) return;
        string yeni = !gelen ? (durum == "onaylandi" ? "onaylandi" : "siparis_verildi") : tamam ? "tamamlandi" : "kismi_teslim";
        if (yeni != durum) app.Db.Guncelle("malzeme_siparis", new Kayit { ["durum"] = yeni }, sid);
    }

    /// <summary>Değeri, satırların sipariş birim fiyatıyla (KDV hariç) hesaplanan teslim tutarı.</summary>
    public static decimal TeslimTutari(Uygulama app, long tid)
        => Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(t.`gelen_miktar` * sk.`birim_fiyat`),0) FROM `malzeme_teslim_kalem` t JOIN `malzeme_siparis_kalem` sk ON sk.`id` = t.`siparis_kalem_id` WHERE t.`teslim_id` = ? AND COALESCE(t.`kabul_durumu`, '') <> ?", tid, "red"), 2);

    /// <summary>
    /// Takes the project and supplier from the order, snapshots each line's open quantity and notes
    /// a shortage: a line that brings at least 90% of what was open but not all of it is a short
    /// delivery, while a smaller amount is an ordinary partial delivery.
    /// </summary>
    public static Kayit TeslimOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        Kayit? s = app.Bul("malzeme_siparis", ParseId(k["siparis_id"]));
        if (s == null) throw new Hata("Teslimin siparişi bulunamadı.");
        k["proje_id"] = s.Tam("proje_id");
        k["tedarikci_id"] = s.Bos("tedarikci_id") ? null : s.Tam("tedarikci_id");
        if (k.Bos("teslim_zamani")) k["teslim_zamani"] = Tr.Simdi();
        if (kalemler == null) return k;
        var notlar = new List<string>();
        foreach (Kayit t in kalemler)
        {
            Kayit? sk = app.Db.Satir("SELECT * FROM `malzeme_siparis_kalem` WHERE `id` = ? AND `siparis_id` = ?", ParseId(t["siparis_kalem_id"]), s.Id);
            if (sk == null) throw new Hata("Teslim satırı bu siparişe ait değil.");
            if (t.Bos("malzeme_id")) t["malzeme_id"] = sk.Tam("malzeme_id");
            // Editing a delivery adds its own earlier quantity back to what was open.
            decimal onceki = ParseId(t["id"]) == 0 ? 0m : app.Db.DegerOndalik("SELECT COALESCE(`gelen_miktar`,0) FROM `malzeme_teslim_kalem` WHERE `id` = ?", ParseId(t["id"]));
            decimal acik = sk.Ondalik("kalan") + onceki, gelen = t.Ondalik("gelen_miktar");
            t["siparis_kalan"] = acik;
            string ad = app.GorunumAdi("malzeme", sk.Tam("malzeme_id"));
            if (t.Metin("kabul_durumu") == "red") notlar.Add(ad + " reddedildi");
            else if (t.Metin("kabul_durumu") == "kismi") notlar.Add(ad + " kısmi / hasarlı kabul");
            if (acik > 0 && gelen < acik - 0.0001m && gelen >= acik * 0.9m)
                notlar.Add(ad + ": " + Tr.SayiKisa(acik - gelen, 4) + " eksik");
        }
        k["uyari_notu"] = notlar.Count > 0 ? string.Join("; ", notlar) : null;
        return k;
    }

    public static void TeslimSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        SiparisTeslimYenile(app, k.Tam("siparis_id"));
        if (eski != null && eski.Tam("siparis_id") != k.Tam("siparis_id")) SiparisTeslimYenile(app, eski.Tam("siparis_id"));
    }

    /// <summary>Faturası eşleşmiş teslim silinmez; silinecek teslim sipariş kalanından şimdiden düşülür.</summary>
    public static void TeslimSilOnce(Kayit k, Uygulama app)
    {
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `gider` WHERE `kaynak_teslim_id` = ?", k.Id) > 0)
            throw new Hata("Faturası eşleşmiş irsaliye silinemez; önce faturanın irsaliye bağlantısını kaldırın.");
        SiparisTeslimYenile(app, k.Tam("siparis_id"), k.Id);
    }

    public static void TeslimEslesmeYenile(Uygulama app, long tid)
    {
        if (tid == 0) return;
        long adet = app.Db.DegerTam("SELECT COUNT(*) FROM `gider` WHERE `kaynak_teslim_id` = ?", tid);
        app.Db.Guncelle("malzeme_teslim", new Kayit { ["fatura_eslesti"] = adet > 0 ? 1 : 0 }, tid);
    }

    // ---- Gider

    /// <summary>
    /// Copies the budget item's group, works out the payment status from what was paid against the
    /// expense, and compares an invoice with the delivery it belongs to: more than 1% apart gives a
    /// price difference warning.
    /// </summary>
    public static Kayit GiderOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        long bk = ParseId(k["butce_kalem_id"]);
        k["maliyet_grubu"] = bk != 0 ? app.Db.DegerMetin("SELECT `grup` FROM `butce_kalem` WHERE `id` = ?", bk) : null;
        decimal odenen = eski != null ? GiderOdenen(app, eski.Id) : 0m;
        k["odenen"] = odenen;
        k["odeme_durumu"] = OdemeDurumu(k.Ondalik("toplam"), odenen);
        long tid = ParseId(k["kaynak_teslim_id"]);
        k["fiyat_farki_uyari"] = null;
        if (tid != 0)
        {
            decimal irsaliye = TeslimTutari(app, tid), fark = k.Ondalik("tutar") - irsaliye;
            if (irsaliye > 0 && Math.Abs(fark) > irsaliye * 0.01m)
            {
                k["fiyat_farki_uyari"] = "Fatura tutarı irsaliye değerinden " + Tr.ParaBicim(fark, "₺") + " (%" + Tr.SayiKisa(fark / irsaliye * 100m, 1) + ") farklı.";
                app.Bildir("uyari", k.Metin("fiyat_farki_uyari"));
            }
        }
        return k;
    }

    public static void GiderSonra(Kayit k, Kayit? eski, Uygulama app)
    {
        TeslimEslesmeYenile(app, ParseId(k["kaynak_teslim_id"]));
        if (eski != null && ParseId(eski["kaynak_teslim_id"]) != ParseId(k["kaynak_teslim_id"]))
            TeslimEslesmeYenile(app, ParseId(eski["kaynak_teslim_id"]));
    }

    private static decimal GiderOdenen(Uygulama app, long gid)
        => Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `kasa_hareket` WHERE `ilgili_gider_id` = ? AND `yon` = ?", gid, "odeme"), 2);

    /// <summary>Gidere bağlı ödemelerin toplamını ve ödeme durumunu yazar.</summary>
    public static void GiderOdemeYenile(Uygulama app, long gid)
    {
        Kayit? g = app.Db.Satir("SELECT * FROM `gider` WHERE `id` = ?", gid);
        if (g == null) return;
        decimal odenen = GiderOdenen(app, gid);
        app.Db.Guncelle("gider", new Kayit { ["odenen"] = odenen, ["odeme_durumu"] = OdemeDurumu(g.Ondalik("toplam"), odenen) }, gid);
    }

    // ---- Bağımsız bölüm

    /// <summary>Bölüm kodu blok ve daire numarasından oluşur; arsa sahibine düşen bölüm satışa kilitlenir.</summary>
    public static Kayit BolumOnce(Kayit k, Kayit? eski, Uygulama app)
    {
        k["bolum_kodu"] = string.Join("-", new[] { k.Metin("blok"), k.Metin("daire_no") }.Where(x => x.Length > 0));
        if (k.Metin("sahiplik") == "arsa_sahibi") k["durum"] = "arsa_sahibine_ayrildi";
        else if (k.Metin("durum") == "arsa_sahibine_ayrildi") k["durum"] = "satilik";
        return k;
    }

    /// <summary>İptal edilmemiş satışı olan bölüm satıldı sayılır; satışı kalmayan satılmış bölüm satışa döner.</summary>
    public static void BolumDurumYenile(Uygulama app, long bid)
    {
        Kayit? b = app.Db.Satir("SELECT * FROM `bagimsiz_bolum` WHERE `id` = ?", bid);
        if (b == null) return;
        bool satis = app.Db.DegerTam("SELECT COUNT(*) FROM `daire_satis` WHERE `bagimsiz_bolum_id` = ? AND `durum` <> ?", bid, "iptal") > 0;
        string durum = b.Metin("durum"), yeni = satis ? (durum == "teslim_edildi" ? durum : "satildi") : (durum == "satildi" ? "satilik" : durum);
        if (yeni != durum) app.Db.Guncelle("bagimsiz_bolum", new Kayit { ["durum"] = yeni }, bid);
    }

    // ---- Satış ödeme planı

    /// <summary>Peşinat + kredi + vade farkı eklenmiş taksitli kısım.</summary>
    public static decimal PlanToplami(Kayit s)
    {
        decimal pesinat = s.Ondalik("pesinat"), kredi = s.Ondalik("kredi_tutari");
        return Yuvarla(pesinat + kredi + Yuvarla((s.Ondalik("satis_bedeli") - pesinat - kredi) * (1m + s.Ondalik("vade_farki_yuzde") / 100m), 2), 2);
    }

    /// <summary>
    /// The plan rows: the down payment and the loan on the sale date, then the instalments monthly
    /// from the first instalment date. The cent difference goes on the last instalment, and a due
    /// day past the end of a month falls on that month's last day.
    /// </summary>
    public static List<Kayit> TaksitPlani(Kayit s)
    {
        var plan = new List<Kayit>();
        string satisTarihi = s.Bos("satis_tarihi") ? Tr.Bugun() : s.Metin("satis_tarihi");
        decimal pesinat = s.Ondalik("pesinat"), kredi = s.Ondalik("kredi_tutari");
        if (pesinat > 0) plan.Add(new Kayit { ["odeme_turu"] = "pesinat", ["vade_tarihi"] = satisTarihi, ["tutar"] = Yuvarla(pesinat, 2) });
        if (kredi > 0) plan.Add(new Kayit { ["odeme_turu"] = "kredi", ["vade_tarihi"] = satisTarihi, ["tutar"] = Yuvarla(kredi, 2) });
        decimal taksitli = Yuvarla(PlanToplami(s) - pesinat - kredi, 2);
        if (taksitli <= 0) return plan;
        int n = (int)Math.Max(1, s.Tam("taksit_sayisi"));
        string ilk = s.Bos("ilk_taksit_tarihi") ? AyEkle(satisTarihi, 1) : s.Metin("ilk_taksit_tarihi");
        decimal tutar = Yuvarla(taksitli / n, 2);
        for (int i = 0; i < n; i++)
            plan.Add(new Kayit
            {
                ["odeme_turu"] = "taksit", ["vade_tarihi"] = AyEkle(ilk, i),
                ["tutar"] = i < n - 1 ? tutar : Yuvarla(taksitli - tutar * (n - 1), 2),
            });
        return plan;
    }
}
