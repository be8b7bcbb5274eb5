using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace YapiKasa;

public static partial class CashFlow
{
	// ==================================================================================
	// HAKEDİŞ HESABI — KALEM BAZINDA KÂRLILIK KAPANIŞI
	// ==================================================================================
	public static void HakedisSonra(Kayit h, Kayit eski, Uygulama app)
	{
		var hid = h.Id;
		// Recomputes the payment from its stored rows and writes each row that has an id back to
		// hakedis_kalem, so the stored rows match the calculated ones before any gider is derived
		// from them.
		var hs = HakedisHesapla(app, h, app.Kalemler("hakedis", hid), hid);
		foreach (var c in hs.Satirlar)
			if (c.Id is { } cid) app.Db.Guncelle("hakedis_kalem", c.Alanlar(), cid);
		// otomatik gider: kaynak hakediş üzerinden üretilir — yeniden hesapta tek gider kalır
		app.Db.Sorgu("DELETE FROM `gider` WHERE `kaynak_hakedis_id` = ?", hid);
		// The delete runs before this status check, so a payment that is no longer approved keeps
		// no auto gider, and an approved one gets a fresh set rather than duplicates.
		if (!OnayliHakedis.Contains(h.Metin("durum"))) return;
		// bütçe kalemine göre grupla; bütçe kalemsizler belge düzeyinde tek satır
		var gruplar = new System.Collections.Specialized.OrderedDictionary(); // bütçe kalem id → (tutar, aciklar)
		foreach (var c in hs.Satirlar)
		{
			// Rows with zero amount this period produce no gider and add nothing to the
			// description.
			if (c.BuDonemTutar == 0) continue;
			var bk = c.ButceKalemId ?? 0L;
			var mevcut = gruplar.Contains(bk) ? (ValueTuple<decimal, List<string>>)gruplar[bk]! : (0m, new List<string>());
			mevcut.Item2.Add(c.IsKalemi); gruplar[bk] = (mevcut.Item1 + c.BuDonemTutar, mevcut.Item2);
		}
		foreach (System.Collections.DictionaryEntry de in gruplar)
		{
			// Insertion order of OrderedDictionary is kept, so giderler are saved in the order
			// their budget lines first appear among the rows.
			var bk = (long)de.Key!;
			var (tut, aciklar) = ((decimal, List<string>))de.Value!;
			// Key 0 is written back as a null butce_kalem_id. The date falls back from period end
			// to approval date to today. Repeated item names are collapsed before Tr.Kisalt trims
			// the text to 160.
			var veri = new Kayit
			{
				["proje_id"] = h.Tam("proje_id"), ["butce_kalem_id"] = bk != 0 ? bk : null,
				["cari_id"] = h.Tam("tasaron_id"),
				["tarih"] = !h.Bos("donem_bitis") ? h.Metin("donem_bitis")
					: !h.Bos("onay_tarihi") ? h.Metin("onay_tarihi") : Tr.Bugun(),
				["belge_turu"] = "hakedis", ["fatura_no"] = h["hakedis_no"],
				["aciklama"] = h.Metin("hakedis_no") + " hakediş — " + Tr.Kisalt(string.Join(", ", aciklar.Distinct()), 160),
				["tutar"] = Yuvarla(tut, 2), ["kdv_orani"] = h.Ondalik("kdv_orani"),
				["kaynak_hakedis_id"] = hid,
			};
			// Saved with Sessiz set and Denetim off, through IcCalistir.
			IcCalistir(() => app.Kaydet("gider", veri, sessiz: new KaydetSecenek { Sessiz = true, Denetim = false }));
		}
	}

	/// <summary>Silme ön denetimi: onaylı hakediş silinemez; ayrıca yalnızca sözleşmenin
	/// SON dönemi silinebilir.</summary>
	public static void HakedisSilOnce(Kayit h, Uygulama app)
	{
		if (OnayliHakedis.Contains(h.Metin("durum")))
			throw new Hata("Onaylanmış hakediş silinemez; önce yönetici onayı kaldırmalıdır.");
		// The maximum includes this payment's own period, so only the row holding the highest
		// donem_no passes.
		var son = app.Db.DegerTam("SELECT MAX(`donem_no`) FROM `hakedis` WHERE `sozlesme_id` = ?", h.Tam("sozlesme_id"));
		if (h.Tam("donem_no") < son)
			throw new Hata("Yalnızca son dönem hakedişi silinebilir.");
	}


	// ==================================================================================
	// HAKEDİŞ ÖDEME EŞLEME — hakediş_id tabanlı bağlantı
	// ==================================================================================
	/// <summary>Hakediş <c>odenen</c> toplamını hakedişe bağlı hareketlerden hesaplayıp yazar
	/// ve onaylı hakedişin durumunu ödenen tutarla eşitler. Taslak/iptal hakedişin durumuna dokunmaz.</summary>
	public static void HakedisOdemeYenile(Uygulama app, long hid)
	{
		var h = app.Db.Satir("SELECT * FROM `hakedis` WHERE `id` = ?", hid);
		// A missing payment is ignored without error.
		if (h is null) return;
		var odenen = HakedisOdenen(app, hid);
		var veri = new Kayit { ["odenen"] = odenen };
		// odenen is always written, but durum is only recalculated from net_odenecek and the paid
		// total while the payment is in an approved state.
		if (OnayliHakedis.Contains(h.Metin("durum")))
			veri["durum"] = HakedisOdemeDurumu(h.Ondalik("net_odenecek"), odenen);
		app.Db.Guncelle("hakedis", veri, hid);
	}

	// ==================================================================================
	// SÖZLEŞME ÖZETİ
	// ==================================================================================
	/// <summary>Bir taşeron sözleşmesinin mali özeti: onaylı hakediş toplamları, kesinti
	/// kırılımı, avans ve teminat bakiyeleri.</summary>
	public static SozlesmeOzeti? SozlesmeOzet(Uygulama app, long sid)
	{
		var db = app.Db;
		var soz = db.Satir("SELECT * FROM `tasaron_sozlesme` WHERE `id` = ?", sid);
		if (soz is null) return null;
		// Only payments in onaylandi, kismi_odendi or odendi count toward the totals; drafts and
		// cancelled ones are left out.
		var h = db.Satir(
			"SELECT COUNT(*) AS adet, COALESCE(SUM(`brut_tutar`),0) AS brut, COALESCE(SUM(`net_odenecek`),0) AS net, "
			+ "COALESCE(SUM(`teminat_kesinti`),0) AS teminat, COALESCE(SUM(`avans_mahsup`),0) AS avans, "
			+ "COALESCE(SUM(`stopaj`),0) AS stopaj, COALESCE(SUM(`kdv_tevkifat`),0) AS tevkifat, "
			+ "COALESCE(SUM(`malzeme_kesinti` + `ceza_kesinti` + `diger_kesinti`),0) AS diger, "
			+ "COALESCE(SUM(`odenen`),0) AS odenen FROM `hakedis` WHERE `sozlesme_id` = ? "
			+ "AND `durum` IN ('onaylandi','kismi_odendi','odendi')", sid);
		// Advances given and guarantee refunds come from cash movements linked to the contract,
		// not from the payments.
		var avansVerilen = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `kasa_hareket` WHERE `ilgili_sozlesme_id` = ? AND `tur` = 'avans'", sid);
		var teminatIade = db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `kasa_hareket` WHERE `ilgili_sozlesme_id` = ? AND `tur` = 'teminat_iade'", sid);
		var soz_bedel = soz.Ondalik("sozlesme_bedeli");
		// Guarantee balance is deductions minus refunds. Total paid adds payment odenen, advances
		// given and refunds. Remaining is net minus odenen. The last figure is brut as a
		// percentage of contract value: 400000 of 1000000 gives 40, and it is 0 when the contract
		// value is 0.
		return new SozlesmeOzeti(
			h.Tam("adet"), Yuvarla(h.Ondalik("brut"), 2), Yuvarla(h.Ondalik("net"), 2),
			Yuvarla(h.Ondalik("teminat"), 2), Yuvarla(teminatIade, 2), Yuvarla(h.Ondalik("teminat") - teminatIade, 2),
			Yuvarla(h.Ondalik("avans"), 2), Yuvarla(avansVerilen, 2), // avans: mahsup edilmemiş kalan
				Yuvarla(soz.Ondalik("avans_tutari") - h.Ondalik("avans"), 2),
			Yuvarla(h.Ondalik("stopaj"), 2), Yuvarla(h.Ondalik("tevkifat"), 2), Yuvarla(h.Ondalik("diger"), 2),
			Yuvarla(h.Ondalik("odenen"), 2), Yuvarla(h.Ondalik("odenen") + avansVerilen + teminatIade, 2),
			Yuvarla(h.Ondalik("net") - h.Ondalik("odenen"), 2),
			soz_bedel > 0 ? Yuvarla(h.Ondalik("brut") / soz_bedel * 100, 2) : 0);
	}

	/// <summary>
	/// Wraps SozlesmeOzet in Bellek under a key built from the contract id.
	/// </summary>
	public static SozlesmeOzeti? SozlesmeOzetBellek(Uygulama app, long sid)
		=> Bellek(app, $"soz.{sid.ToString(Inv)}", () => SozlesmeOzet(app, sid));


	/// <summary>Sözleşme kalemi silme/azaltma ön denetimi: hakedişte kullanılmış
	/// kalem satırı silinemez.</summary>
	public static Kayit? SozlesmeOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
	{
		// Only runs on update when a row list is supplied. Every contract line referenced by any
		// payment of this contract must still be among the submitted ids; new rows have id 0 and
		// are dropped from the set.
		if (eski is not null && kalemler is not null)
		{
			var ids = kalemler.Select(r => ParseId(r["id"])).Where(x => x != 0).ToHashSet();
			foreach (var used in app.Db.KolonTam(
				"SELECT DISTINCT hk.`sozlesme_kalem_id` FROM `hakedis_kalem` hk JOIN `hakedis` h ON h.`id` = hk.`hakedis_id` WHERE h.`sozlesme_id` = ?",
				eski.Id))
				if (!ids.Contains(used)) throw new Hata("Hakedişte kullanılmış sözleşme kalemi silinemez; miktarını değiştirebilirsiniz.");
		}
		// The provisional acceptance date is kept only while the status is gecici_kabul or
		// kesin_kabul.
		if (s.Metin("durum") is not ("gecici_kabul" or "kesin_kabul")) s["gecici_kabul_tarihi"] = null;
		// Ordinal comparison follows date order only when both dates are stored as zero-padded
		// year-first text.
		if (!s.Bos("baslangic_tarihi") && !s.Bos("bitis_tarihi")
			&& CompareOrdinalText(s.Metin("bitis_tarihi"), s.Metin("baslangic_tarihi")) < 0)
			throw new Hata("Sözleşme bitiş tarihi başlangıçtan önce olamaz.");
		return s;
	}

	// ==================================================================================
	// BÜTÇE & KÂRLILIK
	// ==================================================================================
	/// <summary>Bütçe kalemi form türetmesi: miktar + ilerleme → gerçekleşen; tutar + ilerleme
	/// → tahmini; bütçeden sapma; toplam bütçe içindeki ağırlık.</summary>
	public static BkFormul BkFormulu(Kayit k, decimal gt, decimal gm, decimal butceToplam = 0)
	{
		var bt = k.Ondalik("butce_tutar");
		var bm = k.Ondalik("butce_miktar");
		// goturu'da miktar ilerlemesi kullanılmaz; miktar yoksa maliyet üzerinden
		bool mik = bm > 0 && k.Metin("birim") != "goturu" && gm > 0;
		// Progress comes from quantity when mik holds, else from spend against budget. With no
		// budget, any spend counts as 100. Capping at 100 keeps the remaining-budget term below
		// from going negative.
		var ilerleme = mik ? Math.Min(100m, gm / bm * 100) : bt > 0 ? Math.Min(100m, gt / bt * 100) : gt > 0 ? 100m : 0m;
		// Example: budget 100000, budget qty 500, actual qty 250, spend 60000 gives progress 50,
		// estimate 60000 + 50000 = 110000, and deviation (110000 - 100000) / 100000 * 100 = 10.
		var tahmini = gt + Math.Max(0, bt * (1 - ilerleme / 100));
		// Weight is this line's budget as a percentage of butceToplam and is 0 when no total is
		// passed, as from BkDegerler.
		return new BkFormul(bt, gt, gm, Yuvarla(ilerleme, 2), Yuvarla(tahmini, 2),
			bt > 0 ? Yuvarla((tahmini - bt) / bt * 100, 2) : gt > 0 ? 100m : 0m,
			butceToplam > 0 ? bt / butceToplam * 100 : 0, mik);
	}

	/// <summary>Gerçekleşen miktar = sahadaki kayıt ∪ hakediş (çifte sayım yok):
	/// MAX(saha toplamı, onaylı hakediş miktarları toplamı).</summary>
	public static decimal BkGerceklesenMiktar(Uygulama app, long kalemId)
	{
		var db = app.Db;
		var saha = db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `gunluk_rapor_kalem` WHERE `butce_kalem_id` = ?", kalemId);
		var tasaron = db.DegerOndalik(
			"SELECT COALESCE(SUM(hk.`bu_donem_miktar`),0) FROM `hakedis_kalem` hk "
			+ "JOIN `tasaron_sozlesme_kalem` sk ON sk.`id` = hk.`sozlesme_kalem_id` "
			+ "JOIN `hakedis` h ON h.`id` = hk.`hakedis_id` "
			+ "WHERE sk.`butce_kalem_id` = ? AND h.`durum` IN ('onaylandi','kismi_odendi','odendi')", kalemId);
		// Takes the larger source rather than the sum, so the same work recorded on site and in a
		// payment is counted once: site 120 and payments 100 give 120.
		return Math.Max(saha, tasaron);
	}

	/// <summary>Bütçe kalemi satır formülü. Proje analizi varsa onun satırı alınır; yoksa
	/// kalemin kendi gideri ve gerçekleşen miktarıyla hesaplanır.</summary>
	public static BkFormul BkDegerler(Uygulama app, Kayit k)
	{
		var id = k.Id; var pid = ParseId(k["proje_id"]);
		var ana = pid != 0 ? Analiz(app, pid) : null;
		// A line found in the project analysis returns that result, which carries its weight. The
		// fallback below passes no budget total, so its weight is 0.
		if (ana is not null && ana.Harita.TryGetValue(id, out var yeni)) return yeni;
		// This fallback sums giderler by line id without a project filter.
		var gercek = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `gider` WHERE `butce_kalem_id` = ?", id);
		// Gerçekleşen miktar: saha ve hakediş birleşik MAX
		return BkFormulu(k, gercek, BkGerceklesenMiktar(app, id));
	}

	// ==================================================================================
	// BÜTÇE — TEK DOĞRULUK KAYNAĞI
	// ==================================================================================
	/// <summary>Tek pozisyon analizi: kalem başına <see cref="BkFormul"/>, grup toplamları,
	/// proje toplamı ve mutabakatsız (tanımsız) gider sekmesi. Kalemsiz gider gerçekleşmeye
	/// sayılır ama kalem ilerlemesine karışmaz.</summary>
	public static KalemAnaliziSonucu KalemAnalizi(Uygulama app, long pid)
	{
		var db = app.Db;
		var kalemler = db.Satirlar("SELECT * FROM `butce_kalem` WHERE `proje_id` = ? ORDER BY `kod` ASC, `id` ASC", pid);
		// Üç toplu toplamla tüm kalemlerin gider/kullanım durumunu tek geçişte al;
		// hakediş-kaynaklı giderler bu gider toplamında doğal olarak görünür olur.
		var giderTop = new Dictionary<long, decimal>();
		// One grouped query per source replaces per-line queries; lines missing from a dictionary
		// read as 0 through GetValueOrDefault.
		foreach (var t in db.Satirlar("SELECT `butce_kalem_id` AS k, COALESCE(SUM(`tutar`),0) AS t FROM `gider` WHERE `proje_id` = ? GROUP BY `butce_kalem_id`", pid))
			giderTop[t.Tam("k")] = t.Ondalik("t");
		var sahaMik = new Dictionary<long, decimal>();
		foreach (var t in db.Satirlar(
			"SELECT k.`butce_kalem_id` AS k, COALESCE(SUM(k.`miktar`),0) AS m FROM `gunluk_rapor_kalem` k "
			+ "JOIN `gunluk_rapor` r ON r.`id` = k.`gunluk_rapor_id` "
			+ "WHERE r.`proje_id` = ? AND k.`butce_kalem_id` IS NOT NULL GROUP BY k.`butce_kalem_id`", pid))
			sahaMik[t.Tam("k")] = t.Ondalik("m");
		var tasaronMik = new Dictionary<long, decimal>();
		foreach (var t in db.Satirlar(
			"SELECT sk.`butce_kalem_id` AS k, COALESCE(SUM(hk.`bu_donem_miktar`),0) AS m FROM `hakedis_kalem` hk "
			+ "JOIN `tasaron_sozlesme_kalem` sk ON sk.`id` = hk.`sozlesme_kalem_id` JOIN `hakedis` h ON h.`id` = hk.`hakedis_id` "
			+ "WHERE h.`proje_id` = ? AND h.`durum` IN ('onaylandi','kismi_odendi','odendi') AND sk.`butce_kalem_id` IS NOT NULL "
			+ "GROUP BY sk.`butce_kalem_id`", pid))
			tasaronMik[t.Tam("k")] = t.Ondalik("m");
		var toplamButce = kalemler.Sum(k => k.Ondalik("butce_tutar"));
		var sonuc = new KalemAnaliziSonucu { Butce = Yuvarla(toplamButce, 2) };
		decimal ilerlemeAgirlikTop = 0;
		foreach (var k in kalemler)
		{
			var id = k.Id;
			var gercek = giderTop.GetValueOrDefault(id);
			var gm = Math.Max(sahaMik.GetValueOrDefault(id), tasaronMik.GetValueOrDefault(id));
			var f = BkFormulu(k, gercek, gm, toplamButce);
			sonuc.Kalemler.Add((k, f));
			sonuc.Harita[id] = f;
			sonuc.Gerceklesen += f.Gerceklesen; sonuc.Tahmini += f.Tahmini;
			// Project progress is a budget-weighted average: weights 60 and 40 with progress 50
			// and 100 give 30 + 40 = 70, capped at 100 below.
			ilerlemeAgirlikTop += f.Agirlik * f.Ilerleme / 100;
			var grup = k.Metin("grup");
			if (!sonuc.Gruplar.TryGetValue(grup, out var c)) { c = new GrupToplami(); sonuc.Gruplar[grup] = c; }
			c.Butce += f.Butce; c.Gerceklesen += f.Gerceklesen; c.Tahmini += f.Tahmini;
			// The group holds budget times progress, not yet divided by the group budget.
			c.IlerlemeAgirlik += f.Butce * f.Ilerleme;
		}
		// Bütçe kalemiyle eşleşen gider yukarıda kalemin gerçekleşmesine geçmiştir;
		// bu blok yalnızca kalemi olmayan (tanımsız) giderleri sayar.
		var tanimlar = kalemler.Select(k => k.Id).ToHashSet();
		// Any gider total whose key is not a budget line of this project counts as TanimsizGider
		// and is added to both actual and estimate, but never to progress.
		foreach (var (kalemId, tutar) in giderTop)
			if (!tanimlar.Contains(kalemId)) sonuc.TanimsizGider += tutar;
		sonuc.Gerceklesen = Yuvarla(sonuc.Gerceklesen + sonuc.TanimsizGider, 2);
		sonuc.Tahmini = Yuvarla(sonuc.Tahmini + sonuc.TanimsizGider, 2);
		sonuc.Ilerleme = Yuvarla(Math.Min(100, ilerlemeAgirlikTop), 2);
		return sonuc;
	}

	/// <summary>Proje toplam gerçekleşmesi: projenin tüm giderlerinin toplamı.
	/// <paramref name="arsaHaric"/>: <c>maliyet_grubu</c> arsa_harc olan giderler hariç.</summary>
	public static decimal ProjeGerceklesen(Uygulama app, long pid, bool arsaHaric = false)
	{
		// The IS NULL branch is needed because in SQL a NULL maliyet_grubu fails the <> test, and
		// those giderler would otherwise drop out.
		var arsaKosulu = arsaHaric
			? " AND (`maliyet_grubu` IS NULL OR `maliyet_grubu` <> 'arsa_harc')"
			: string.Empty;
		return Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `gider` WHERE `proje_id` = ?" + arsaKosulu, pid), 2);
	}

	/// <summary>Proje kart özeti — <see cref="KalemAnalizi"/> ile aynı yol.
	/// Satış/tahsilat ve toplam bölüm m² tek noktadan alınır.</summary>
	public static ProjeOzeti ProjeOzet(Uygulama app, Kayit p)
	{
		var pid = p.Id; var db = app.Db; var a = Analiz(app, pid);
		var alan = p.Ondalik("insaat_alani_m2");
		var gArsaHaric = ProjeGerceklesen(app, pid, true);
		// Counts and list prices cover only units not owned by the landowner. arsa_m2 is the
		// landowner's share of gross area.
		var h = db.Satir(
			"SELECT COUNT(*) AS adet, COALESCE(SUM(`brut_m2`),0) AS m2, "
			+ "COALESCE(SUM(CASE WHEN `sahiplik` = 'arsa_sahibi' THEN `brut_m2` ELSE 0 END),0) AS arsa_m2, "
			+ "COALESCE(SUM(CASE WHEN `sahiplik` = 'arsa_sahibi' THEN 0 ELSE 1 END),0) AS mut_adet, "
			+ "COALESCE(SUM(CASE WHEN `sahiplik` = 'arsa_sahibi' THEN 0 ELSE `liste_fiyati` END),0) AS liste "
			+ "FROM `bagimsiz_bolum` WHERE `proje_id` = ?", pid);
		var ss = db.Satir(
			"SELECT COUNT(*) AS adet, COALESCE(SUM(`satis_bedeli`),0) AS ciro, COALESCE(SUM(`toplam_tahsil`),0) AS tahsil, "
			+ "COALESCE(SUM(`kalan_borc`),0) AS kalan FROM `daire_satis` WHERE `proje_id` = ? AND `durum` <> 'iptal'", pid);
		// Unsold means a non-landowner unit with no non-cancelled sale record.
		var satilmamisListe = db.DegerOndalik(
			"SELECT COALESCE(SUM(b.`liste_fiyati`),0) FROM `bagimsiz_bolum` b WHERE b.`proje_id` = ? "
			+ "AND b.`sahiplik` <> 'arsa_sahibi' AND NOT EXISTS (SELECT 1 FROM `daire_satis` s WHERE s.`bagimsiz_bolum_id` = b.`id` AND s.`durum` <> 'iptal')", pid);
		var tm2 = h.Ondalik("m2");
		var muteahhitM2 = tm2 - h.Ondalik("arsa_m2");
		// tahmini gelir: satılanların cirosu + satılmamışların liste fiyatı (+ taahhüt bedeli)
		var tahmini = ss.Ondalik("ciro") + satilmamisListe
			+ (p.Metin("model") == "taahhut" ? p.Ondalik("sozlesme_bedeli") : 0);
		// Per-m² figures return 0 when the area is zero rather than dividing.
		return new ProjeOzeti(
			Butce: a.Butce, Gerceklesen: a.Gerceklesen, GerceklesenArsaHaric: gArsaHaric, Tahmini: a.Tahmini, Ilerleme: a.Ilerleme,
			ButceKullanim: a.Butce > 0 ? Yuvarla(a.Gerceklesen / a.Butce * 100, 1) : 0,
			Alan: alan, M2Maliyet: alan > 0 ? Yuvarla(a.Gerceklesen / alan, 2) : 0,
			M2MaliyetArsaHaric: alan > 0 ? Yuvarla(gArsaHaric / alan, 2) : 0,
			M2Tahmini: alan > 0 ? Yuvarla(a.Tahmini / alan, 2) : 0,
			BolumAdet: h.Tam("adet"), MuteahhitAdet: h.Tam("mut_adet"),
			ToplamBrutM2: tm2, MuteahhitM2: muteahhitM2,
			MuteahhitM2Maliyet: muteahhitM2 > 0 ? Yuvarla(a.Gerceklesen / muteahhitM2, 2) : 0,
			MuteahhitM2Tahmini: muteahhitM2 > 0 ? Yuvarla(a.Tahmini / muteahhitM2, 2) : 0,
			SatilanAdet: ss.Tam("adet"), SatisCiro: ss.Ondalik("ciro"),
			Tahsil: ss.Ondalik("tahsil"), KalanAlacak: ss.Ondalik("kalan"),
			SatilmamisListe: satilmamisListe,
			TahminiGelir: tahmini, TahminiKar: tahmini - a.Tahmini)
		{ Analiz = a };
	}

	/// <summary>Bölüm başına proje maliyet payı: proje tahmini maliyeti, müteahhit
	/// bölümlerinin toplam brüt m²'si içindeki bölüm m² oranıyla paylaştırılır.</summary>
	public static decimal? BolumMaliyetPayi(Uygulama app, Kayit b)
	{
		if (b.Metin("sahiplik") == "arsa_sahibi" || b.Bos("proje_id")) return null; // arsa sahibinin payı bizde kâr değil
		var pid = b.Tam("proje_id");
		// The contractor m² total is cached per project through Bellek.
		var m2Toplam = Bellek(app, $"mutm2.{pid.ToString(Inv)}", () =>
		{
			return app.Db.DegerOndalik("SELECT COALESCE(SUM(`brut_m2`),0) FROM `bagimsiz_bolum` WHERE `proje_id` = ? AND `sahiplik` <> 'arsa_sahibi'", pid);
		}); // her bölüm kartı için tablo taraması önbellekten
		// Stops with null before dividing when there is no contractor area. Example: estimate
		// 10000000, total 2000 m², unit 120 m² gives 600000.
		if (m2Toplam <= 0) return null;
		var analiz = Analiz(app, pid);
			return Yuvarla(analiz.Tahmini * b.Ondalik("brut_m2") / m2Toplam, 2);
	}

	// ==================================================================================
	// DİLİM / PAY KONTROLÜ
	// ==================================================================================
	/// <summary>Bölüm m² toplamlarından hesaplanan arsa sahibi payının projede girilen
	/// pay yüzdesiyle karşılaştırılması.</summary>
	public static PayKontrolu PayKontrol(Uygulama app, Kayit p)
	{
		var row = app.Db.Satir($"SELECT COALESCE(SUM(`brut_m2`),0) AS toplam, COALESCE(SUM(CASE WHEN `sahiplik` = 'arsa_sahibi' THEN `brut_m2` ELSE 0 END),0) AS arsa, COALESCE(SUM(CASE WHEN `sahiplik` = 'arsa_sahibi' THEN 1 ELSE 0 END),0) AS arsa_adet, COUNT(*) AS adet FROM `bagimsiz_bolum` WHERE `proje_id` = ?", p.Id);
		var m2 = row.Ondalik("toplam");
		var arsaM2 = row.Ondalik("arsa");
		// Example: total 1000 m², landowner 420 gives 42.00. Entered 40 gives a difference of
		// 2.00, which raises the flag for a kat_karsiligi project because it exceeds 1.
		var hesaplanan = m2 > 0 ? Yuvarla(arsaM2 / m2 * 100, 2) : 0m;
		var girilen = p.Ondalik("arsa_sahibi_payi_yuzde");
		var fark = Yuvarla(hesaplanan - girilen, 2);
		return new PayKontrolu(m2, arsaM2, m2 - arsaM2, row.Tam("adet"), row.Tam("arsa_adet"), hesaplanan, girilen, fark,
			Yuvarla(m2 * girilen / 100, 2), p.Metin("model") == "kat_karsiligi" && m2 > 0 && Math.Abs(fark) > 1m);
	}

	// ==================================================================================
	// BÜTÇE ŞABLON + UYGULAMA
	// ==================================================================================
	public static List<SablonHesabi> SablonSatirlari(Uygulama app, Kayit p, decimal katsayi = 1)
	{
		var m2 = p.Ondalik("insaat_alani_m2");
		var mevcut = app.Db.Kolon("SELECT `kod` FROM `butce_kalem` WHERE `proje_id` = ?", p.Id)
			.Select(Cevir.Metin).ToHashSet(StringComparer.Ordinal);
		// A copy of Sablon, so inserting the land row does not change the shared template.
		var satirlar = new List<SablonSatiri>(Sablon);
		if (p.Ondalik("arsa_bedeli") > 0)
			satirlar.Insert(0, new("01.01", "Arsa bedeli ve tapu masrafları", "arsa_harc", "goturu", 0m, 0m));
		var liste = new List<SablonHesabi>();
		foreach (var x in satirlar)
		{
			decimal miktar, fiyat;
			// Four pricing cases. The land row takes arsa_bedeli as a single unit. Lump-sum rows
			// price area × rate × factor. Negative M2Miktar means one unit per block, at least 1.
			// Otherwise quantity is area × M2Miktar: 5000 × 0.35 = 1750 at 800 × 1.1 = 880 gives
			// 1540000.
			if (x.Kod == "01.01") { miktar = 1; fiyat = p.Ondalik("arsa_bedeli"); }
			else if (x.Birim == "goturu") { miktar = 1; fiyat = Yuvarla(m2 * x.Fiyat * katsayi, -2); }
			else if (x.M2Miktar < 0) { miktar = Math.Max(1, p.Tam("blok_sayisi") is 0 ? 1 : p.Tam("blok_sayisi")); fiyat = Yuvarla(x.Fiyat * katsayi, -2); }
			else { miktar = Yuvarla(m2 * x.M2Miktar, 2); fiyat = Yuvarla(x.Fiyat * katsayi, 2); }
			// Var marks codes the project already has, matched by ordinal comparison.
			liste.Add(new(x.Kod, x.Ad, x.Grup, x.Birim, miktar, fiyat, Yuvarla(miktar * fiyat, 2), mevcut.Contains(x.Kod)));
		}
		return liste;
	}

	public static int SablonUygula(Uygulama app, Kayit p, decimal katsayi = 1)
	{
		var eklenen = 0;
		// yalnız eksik kalemler eklenir
		foreach (var x in SablonSatirlari(app, p, katsayi))
		{
			// Existing codes are skipped, so a repeat call adds only lines still missing and
			// returns how many it saved.
			if (x.Var) continue;
			app.Kaydet("butce_kalem", new Kayit
			{
				["proje_id"] = p.Id, ["kod"] = x.Kod, ["ad"] = x.Ad, ["grup"] = x.Grup, ["birim"] = x.Birim,
				["butce_miktar"] = x.ButceMiktar, ["butce_birim_fiyat"] = x.ButceBirimFiyat, ["aciklama"] = "Bütçe şablonundan",
			}, sessiz: new KaydetSecenek { Sessiz = true, Denetim = false });
			eklenen++;
		}
		return eklenen;
	}

	// ==================================================================================
	// SATIN ALMA YÖNETİMİ — talep → sipariş → kabul → faturalandırma
	// ==================================================================================
	/// <summary>Sipariş onay denetimi: şantiye şefi onaylayamaz, onay limitini aşan tutar
	/// yönetici onayına gider; teslimatı başlamış sipariş iptal edilemez ve teslim alınmış
	/// satırı silinemez; tedarikçi risk limiti aşımı bildirilir.</summary>
	public static Kayit? SiparisOnce(Kayit s, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
	{
		// A null status is treated as talep.
		var durum = s["durum"] is null ? "talep" : s.Metin("durum");
		var eskiOnayli = eski is not null && OnayliSiparis.Contains(eski.Metin("durum"));
		var onayLimiti = app.SektorAyarOndalik("satinalma_onay_limiti", 250000m);
		var genelToplam = s.Ondalik("genel_toplam");
		// Approval rules apply only when entering an approved status from a non-approved one, and
		// not in nested saves.
		var onayIsteniyor = !IsNested() && durum is "onaylandi" or "siparis_verildi";
		if (onayIsteniyor && !eskiOnayli)
		{
			if (Rol(app) == "santiye_sefi")
				throw new Hata("Şantiye şefi yalnızca malzeme talebi açabilir; onay ofiste verilir.");
			// Non-managers over a positive limit (default 250000) are downgraded to onay_bekliyor
			// with a warning instead of failing. A limit of 0 turns this check off.
			if (Rol(app) != "yonetici" && onayLimiti > 0 && genelToplam > onayLimiti)
			{
				s["durum"] = "onay_bekliyor"; durum = "onay_bekliyor";
				app.Bildir("uyari", "Sipariş tutarı (" + Tr.ParaBicim(genelToplam, "₺") + ") satınalma onay limitini (" + Tr.ParaBicim(onayLimiti, "₺") + ") aşıyor; yönetici onayına gönderildi.");
			}
		}
		if (OnayliSiparis.Contains(durum))
		{
			// Approver and date are stamped only on first entry into an approved status and
			// cleared whenever the status is not approved.
			if (!eskiOnayli) { s["onaylayan"] = Uid(app); s["onay_tarihi"] = Tr.Bugun(); }
		}
		else { s["onaylayan"] = null; s["onay_tarihi"] = null; }
		if (eski is not null)
		{
			// Rows with any delivered quantity block cancellation, and each must still be among
			// the submitted row ids.
			var teslimatli = app.Db.Satirlar("SELECT * FROM `malzeme_siparis_kalem` WHERE `siparis_id` = ? AND `teslim_edilen` > 0", eski.Id);
			if (teslimatli.Count > 0 && durum == "iptal")
				throw new Hata("Teslimatı başlamış sipariş iptal edilemez; kalan miktarı düşürün.");
			if (kalemler is not null)
			{
				var ids = kalemler.Select(r => ParseId(r["id"])).Where(x => x != 0).ToHashSet();
				foreach (var r in teslimatli)
					if (!ids.Contains(r.Id))
						throw new Hata("Teslimatı yapılmış sipariş satırı silinemez: " + app.GorunumAdi("malzeme", r.Tam("malzeme_id")) + ".");
			}
		}
		var ted = ParseId(s["tedarikci_id"]);
		if (ted != 0 && kalemler is not null)
		{
			var c = app.Bul("cari", ted);
			// A negative balance is treated as our debt. Balance -300000 against limit 250000
			// warns but does not stop the save.
			if (c is not null && c.Ondalik("risk_limiti") > 0 && -c.Ondalik("bakiye") > c.Ondalik("risk_limiti"))
				app.Bildir("uyari", c.Metin("unvan") + " için borcumuz (" + Tr.ParaBicim(-c.Ondalik("bakiye"), "₺") + ") risk limitini aşıyor.");
		}
		return s;
	}
}
