// Stand-in for the CY framework: the host's one window (Baslat.Calistir). A menu on the left
// (dashboard, settings, a list per entity, pages, reports, the screen tour, demo data), the current view on
// the right (a list, a record, a form, a page or report) and a status line with the latest
// notification. The rules behind lists, documents and actions live in Kurallar.
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Baslat
{
    /// <summary>Opens the company folder under the user's local application data and shows the window.</summary>
    public static int Calistir(ArayuzSektoru sektor, string[] args)
    {
        string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "YapiKasa");
        Directory.CreateDirectory(klasor);
        using var app = Ac(sektor, klasor);
        var uygulama = new Application { Resources = Tema.Sozluk(), ShutdownMode = ShutdownMode.OnMainWindowClose };
        uygulama.DispatcherUnhandledException += (_, e) =>
        {
            Pencere.Acik?.Durum(Pencere.Mesaj(e.Exception), "hata");
            e.Handled = Pencere.Acik != null;
        };
        return uygulama.Run(new Pencere(sektor, app));
    }
}

internal sealed class Pencere : Window
{
    internal static Pencere? Acik;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    internal Uygulama App { get; }
    private readonly ArayuzSektoru _sektor;
    private readonly StackPanel _menu = new() { Margin = new Thickness(8) };
    private readonly ContentControl _govde = new();
    private readonly TextBlock _baslik = Ui.Baslik("", 1), _altBaslik = Ui.Yazi("", true);
    private readonly WrapPanel _aksiyonlar = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _durum = Ui.Yazi("Hazır.", true, 12);
    private Action? _yenile;
    private IEnumerator<EkranSenaryosu>? _tur;
    private int _gorulen;

    public Pencere(ArayuzSektoru sektor, Uygulama app)
    {
        (_sektor, App, Acik) = (sektor, app, this);
        Title = sektor.Marka.Ad;
        (Width, Height) = (1320, 840);
        Closed += (_, _) => Acik = null;

        var menuKap = new Border { Width = 230, BorderThickness = new Thickness(0, 0, 1, 0), Child = new ScrollViewer { Content = _menu } };
        menuKap.SetResourceReference(Border.BackgroundProperty, "HeaderBrush");
        menuKap.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var durumKap = new Border { Padding = new Thickness(12, 5, 12, 5), BorderThickness = new Thickness(0, 1, 0, 0), Child = _durum };
        durumKap.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        var ust = new DockPanel { Margin = new Thickness(24, 18, 24, 12) };
        DockPanel.SetDock(_aksiyonlar, Dock.Right);
        ust.Children.Add(_aksiyonlar);
        ust.Children.Add(Ui.Dikey(2, _baslik, _altBaslik));
        var sag = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        sag.Children.Add(ust);
        sag.Children.Add(new ScrollViewer { Content = new Border { Padding = new Thickness(24, 0, 24, 24), Child = _govde } });
        var kok = new DockPanel();
        DockPanel.SetDock(durumKap, Dock.Bottom);
        DockPanel.SetDock(menuKap, Dock.Left);
        kok.Children.Add(durumKap);
        kok.Children.Add(menuKap);
        kok.Children.Add(sag);
        Content = kok;

        var saat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        saat.Tick += (_, _) => BildirimGoster();
        saat.Start();
        MenuKur();
        Pano();
    }

    internal static string Mesaj(Exception e) => e is DogrulamaHatasi d ? string.Join(" ", d.Hatalar.Values) : e.Message;

    internal void Durum(string metin, string tur)
    {
        _durum.Text = metin;
        _durum.SetResourceReference(TextBlock.ForegroundProperty, tur switch
        {
            "hata" => "DangerBrush", "uyari" => "WarnBrush", "basari" => "OkBrush", _ => "MutedBrush",
        });
    }

    private void BildirimGoster()
    {
        if (App.Bildirimler.Count <= _gorulen) return;
        _gorulen = App.Bildirimler.Count;
        var (tur, metin) = App.Bildirimler[^1];
        Durum(metin, tur);
    }

    // ---- menu

    private void MenuKur()
    {
        _menu.Children.Clear();
        void Baslik(string metin)
        {
            var t = Ui.Yazi(metin, true, 11, true);
            t.Margin = new Thickness(6, 14, 0, 4);
            _menu.Children.Add(t);
        }
        void Oge(string metin, string simge, Action tikla)
        {
            var b = Ui.Buton(metin, "hayalet", simge, tikla);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            _menu.Children.Add(b);
        }
        Oge("Pano", "grafik", Pano);
        Oge("Ayarlar", "duzenle", Ayarlar);
        if (App.Davranis.DemoYukleyici != null && Kurallar.BosMu(App))
            Oge("Demo verisini yükle", "indir", () =>
            {
                App.DemoYukle();
                MenuKur();
                Pano();
            });
        Baslik("KAYITLAR");
        foreach (var v in App.Varliklar)
        {
            string ad = v.Ad;
            Oge(Kurallar.Etiket(ad), "liste", () => Liste(ad));
        }
        Baslik("SAYFALAR");
        foreach (var ad in App.Davranis.Sayfalar.Keys.ToList())
            Oge(Kurallar.Etiket(ad), "belge", () => SayfaGoster(ad, false, new()));
        Baslik("RAPORLAR");
        foreach (var ad in App.Davranis.Raporlar.Keys.ToList())
            Oge(Kurallar.Etiket(ad), "grafik", () => SayfaGoster(ad, true, new()));
        Baslik("EKRANLAR");
        Oge("Sonraki ekran", "ileri", SonrakiEkran);
    }

    // ---- drawing a view

    private void Goster(string baslik, UIElement govde, string? altBaslik = null, IEnumerable<UIElement>? aksiyonlar = null)
    {
        _baslik.Text = baslik;
        _altBaslik.Text = altBaslik ?? "";
        _altBaslik.Visibility = string.IsNullOrEmpty(altBaslik) ? Visibility.Collapsed : Visibility.Visible;
        _aksiyonlar.Children.Clear();
        foreach (var a in aksiyonlar ?? [])
        {
            if (a is FrameworkElement f) f.Margin = new Thickness(8, 0, 0, 0);
            _aksiyonlar.Children.Add(a);
        }
        _govde.Content = govde;
    }

    private static UIElement Eleman(object? sonuc) => sonuc as UIElement ?? Ui.Yazi(sonuc?.ToString() ?? "");

    private void Dene(Action ciz)
    {
        try { ciz(); }
        catch (Exception e) { Goster("Hata", Ui.Uyari(Mesaj(e), "hata", "Bu görünüm açılamadı")); }
    }

    // Shows a view; `yenilenir` views are drawn again when KayitIslemleri.Duyur announces a change.
    private void Ac(Action ciz, bool yenilenir = true)
    {
        _yenile = yenilenir ? ciz : null;
        Dene(ciz);
    }

    internal void Duyur() => Dispatcher.BeginInvoke(() => { if (_yenile != null) Dene(_yenile); });

    private void Pano() => Ac(() =>
    {
        // A failing panel shows its error in its place; the others still draw.
        UIElement Parca(Func<Uygulama, object?> f)
        {
            try { return Eleman(f(App)); }
            catch (Exception e) { return Ui.Uyari(Mesaj(e), "hata"); }
        }
        var ogeler = App.Davranis.Panolar.Values.Select(Parca).ToList();
        if (App.Davranis.DemoYukleyici != null && Kurallar.BosMu(App))
            ogeler.Insert(0, Ui.Uyari("Veritabanı boş. Soldaki \"Demo verisini yükle\" örnek kayıtlar ekler.", "bilgi"));
        if (ogeler.Count == 0) ogeler.Add(Ui.Bos("Panoda gösterilecek bir şey yok.", "grafik"));
        Goster("Pano", Ui.Dikey(16, ogeler.ToArray()), App.Ayar("firma_adi"));
    });

    // The company's details (the host's keys) and the sector's settings (Sema.json "ayarlar"), one text
    // field each; an emptied field writes null, so the program's own default applies again.
    private void Ayarlar() => Ac(() =>
    {
        var alanlar = new List<(string Anahtar, MetinAlani Alan)> { ("firma_adi", Ui.Metin(_sektor.FirmaEtiketi, App.Ayar("firma_adi"), _sektor.FirmaOrnegi)) };
        foreach (var (anahtar, etiket) in new[] { ("firma_adres", "Adres"), ("firma_telefon", "Telefon"), ("firma_eposta", "E-posta"),
            ("firma_vergi_dairesi", "Vergi dairesi"), ("firma_vergi_no", "Vergi no"), ("firma_iban", "IBAN") })
            alanlar.Add((anahtar, Ui.Metin(etiket, App.Ayar(anahtar))));
        foreach (var a in App.Ayarlar)
            alanlar.Add((a.Anahtar, a.Uzun ? Ui.UzunMetin(a.Etiket, App.Ayar(a.Anahtar)) : Ui.Metin(a.Etiket, App.Ayar(a.Anahtar))));
        void Kaydet()
        {
            foreach (var (anahtar, alan) in alanlar) App.AyarYaz(anahtar, alan.Deger.Length > 0 ? alan.Deger : null);
            Durum("Ayarlar kaydedildi.", "basari");
        }
        Goster("Ayarlar", Ui.Kart(Ui.Form(alanlar.Select(a => ((UIElement)a.Alan, a.Alan.Kutu.AcceptsReturn ? AlanGenisligi.Tam : AlanGenisligi.Yarim)).ToArray())),
            null, [Ui.Buton("Kaydet", "ana", "kaydet", Kaydet)]);
    }, false);

    private bool Sayisal(string varlik, string alan) =>
        App.Varlik(varlik).Alan(alan) is { SecimMi: false, Tur: "sayi" or "tam" } t && Kurallar.BagliVarlik(App, t.Ad) == null;

    private void Liste(string varlik) => Ac(() =>
    {
        var sutunlar = Kurallar.ListeSutunlari(App, varlik);
        var satirlar = Kurallar.ListeSatirlari(App, varlik, 500);
        var tablo = Ui.Tablo(sutunlar.Select(a => new TabloSutunu(Kurallar.Etiket(a), Sayisal(varlik, a), "*", 90, true)),
            satirlar.Select(s => sutunlar.Select(a => (object?)Kurallar.Gosterim(App, varlik, a, s.Kayit[a]))),
            null, i => KayitGoster(varlik, satirlar[i].Kayit.Id), "Kayıt yok.");
        for (int i = 0; i < satirlar.Count; i++)
            if (satirlar[i].Renk is string renk) tablo.Satirlar[i].SetResourceReference(Border.BackgroundProperty, Ui.Renk(renk, "Zemin"));
        Goster(Kurallar.Etiket(varlik), Kaydir(tablo), satirlar.Count + " kayıt",
            [Ui.Buton("Yeni kayıt", "ana", "ekle", () => FormGoster(varlik, null, null))]);
    });

    // A wide table scrolls sideways inside the page.
    private static ScrollViewer Kaydir(UIElement tablo) => new()
    {
        Content = tablo, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    private UIElement KalemTablosu(string kalemVarlik, string baglanti, List<Kayit> kalemler)
    {
        var alanlar = App.Varlik(kalemVarlik).Alanlar.Keys.Where(a => a != baglanti).ToList();
        return Kaydir(Ui.Tablo(alanlar.Select(a => new TabloSutunu(Kurallar.Etiket(a), Sayisal(kalemVarlik, a), "*", 80)),
            kalemler.Select(k => alanlar.Select(a => (object?)Kurallar.Gosterim(App, kalemVarlik, a, k[a]))), null, null, "Kalem yok."));
    }

    internal void KayitGoster(string varlik, long id) => Ac(() =>
    {
        var k = App.Bul(varlik, id);
        if (k == null)
        {
            Goster(Kurallar.Etiket(varlik), Ui.Bos("Kayıt bulunamadı.", "uyari"));
            return;
        }
        var tanim = App.Varlik(varlik);
        var alanlar = Kurallar.ListeSutunlari(App, varlik, int.MaxValue);
        var hata = Ui.Dikey(0);
        var parcalar = new List<UIElement?>
        {
            hata,
            Ui.Kart(Ui.TanimListesi(alanlar.Select(a => new KeyValuePair<string, object?>(Kurallar.Etiket(a),
                Kurallar.Gosterim(App, varlik, a, k[a]))), 3)),
        };
        if (tanim.KalemVarlik is string kv)
            parcalar.Add(Ui.Kart(KalemTablosu(kv, tanim.KalemAlan ?? "", App.Kalemler(varlik, id)), "Kalemler"));
        if (App.Davranis.DetayEkler.TryGetValue(varlik, out var ek) && ek(k, App) is object e)
            parcalar.Add(Eleman(e));

        var aksiyonlar = new List<UIElement>();
        foreach (var (ad, sayfa, prm) in Kurallar.Islemler(App, varlik, k))
            aksiyonlar.Add(Ui.Buton(ad, "ikincil", "ileri", () => SayfaGoster(sayfa, false, prm)));
        foreach (var belge in Kurallar.Belgeler(App, varlik, k))
            aksiyonlar.Add(Ui.Buton(tanim.Belgeler[belge], "ikincil", "yazdir", () => Gezgin.Yazdir(varlik, id, belge)));
        aksiyonlar.Add(Ui.Buton("Düzenle", "ana", "duzenle", () => FormGoster(varlik, id, null)));
        aksiyonlar.Add(Ui.Buton("Sil", "hayalet", "sil", () =>
        {
            if (!Ileti.Sor("Bu kayıt silinsin mi?", "Sil", "Sil", "Vazgeç")) return;
            try
            {
                App.Sil(varlik, id);
                Liste(varlik);
            }
            catch (Hata h)
            {
                hata.Children.Clear();
                hata.Children.Add(Ui.Uyari(Mesaj(h), "hata"));
            }
        }));
        string ad_ = App.GorunumAdi(varlik, id);
        Goster(ad_.Length > 0 ? ad_ : Kurallar.Etiket(varlik) + " #" + id, Ui.Dikey(16, parcalar.ToArray()), Kurallar.Etiket(varlik), aksiyonlar);
    });

    // ---- form

    // One input for a field and the function that reads its value back (null when empty).
    private (UIElement Oge, Func<object?> Oku) Girdi(string varlik, AlanTanim alan, object? deger)
    {
        string etiket = Kurallar.Etiket(alan.Ad);
        string? metin = deger is null or DBNull ? null : Cevir.Metin(deger);
        if (string.IsNullOrEmpty(metin)) metin = null;
        if (alan is { SecimMi: true, CokluMu: true })
        {
            // One check box per option, ticked from the stored comma list and read back joined with ",".
            var secili = metin?.Split(',').Select(x => x.Trim()).ToList() ?? [];
            var kutular = alan.Secenekler.Select(kv => (kv.Key, Kutu: Ui.Anahtar(kv.Value, secili.Contains(kv.Key)))).ToList();
            var baslik = new TextBlock { Text = etiket };
            baslik.SetResourceReference(StyleProperty, "FieldLabel");
            return (Ui.Dikey(4, baslik, Ui.Yatay(12, kutular.Select(k => k.Kutu).ToArray<UIElement?>())),
                () => kutular.Where(k => k.Kutu.Deger).Select(k => k.Key).ToList() is { Count: > 0 } s ? string.Join(",", s) : null);
        }
        if (alan.SecimMi)
        {
            var s = Ui.Secim(etiket, alan.Secenekler.Select(kv =>
                new SecimOgesi(kv.Key, kv.Value, alan.Renkler != null && alan.Renkler.TryGetValue(kv.Key, out var r) ? r : null)), metin, "—");
            return (s, () => s.SeciliDeger);
        }
        if (Kurallar.BagliVarlik(App, alan.Ad) is string bagli)
        {
            var secenek = App.Listele(bagli, null, "id DESC", 500).Select(r =>
                new SecimOgesi(r.Id.ToString(Inv), App.GorunumAdi(bagli, r.Id) is { Length: > 0 } g ? g : "#" + r.Id));
            var s = Ui.Secim(etiket, secenek, metin, "—");
            return (s, () => s.SeciliDeger is string d ? long.Parse(d, Inv) : null);
        }
        switch (alan.Tur)
        {
            case "tarih":
                var t = Ui.Tarih(etiket, metin != null && DateTime.TryParseExact(metin[..Math.Min(10, metin.Length)], "yyyy-MM-dd", Inv,
                    DateTimeStyles.None, out var tarih) ? tarih : null);
                return (t, () => t.Deger?.ToString("yyyy-MM-dd", Inv));
            case "tam" or "sayi":
                var n = Ui.Sayi(etiket, metin != null ? Cevir.Ondalik(deger) : null, alan.Tur == "tam" ? 0 : 4);
                n.SabitBasamak = false;
                n.Deger = n.Deger;
                return (n, () => n.Deger is decimal d ? (alan.Tur == "tam" ? (long)d : d) : null);
            default:
                var m = Ui.Metin(etiket, metin);
                return (m, () => m.Deger.Length > 0 ? m.Deger : null);
        }
    }

    // Reads inputs into a record; a new record leaves empty fields out (so defaults and numbers fill them).
    private static Kayit Oku(Dictionary<string, Func<object?>> girdiler, bool yeni)
    {
        var k = new Kayit();
        foreach (var (ad, oku) in girdiler)
            if (oku() is var d && (d != null || !yeni)) k[ad] = d;
        return k;
    }

    internal void FormGoster(string varlik, long? id, object? onDegerler) => Ac(() =>
    {
        var tanim = App.Varlik(varlik);
        var k = id is long i ? App.Bul(varlik, i) ?? throw new Hata("Kayıt bulunamadı.") : Kurallar.YeniKayitDegerleri(App, varlik, onDegerler);
        var girdiler = new Dictionary<string, Func<object?>>();
        var form = new List<(UIElement, AlanGenisligi)>();
        foreach (var (ad, alan) in tanim.Alanlar)
        {
            var (oge, oku) = Girdi(varlik, alan, k[ad]);
            girdiler[ad] = oku;
            form.Add((oge, AlanGenisligi.Yarim));
        }
        var govde = Ui.Dikey(16);
        var hata = Ui.Dikey(0);
        govde.Children.Add(hata);
        govde.Children.Add(Ui.Kart(Ui.Form(form.ToArray())));

        // Lines: one row of inputs per line; stored lines keep their id so the save updates them.
        var satirlar = new List<(long? Id, Dictionary<string, Func<object?>> Girdiler, UIElement Oge)>();
        if (tanim.KalemVarlik is string kv)
        {
            var kt = App.Varlik(kv);
            var kutu = Ui.Dikey(8);
            void SatirEkle(Kayit? kalem)
            {
                var g = new Dictionary<string, Func<object?>>();
                var alanlar = new List<(UIElement, AlanGenisligi)>();
                foreach (var (ad, alan) in kt.Alanlar)
                {
                    if (ad == tanim.KalemAlan) continue;
                    var (oge, oku) = Girdi(kv, alan, kalem?[ad]);
                    g[ad] = oku;
                    alanlar.Add((oge, AlanGenisligi.Ceyrek));
                }
                UIElement satir = null!;
                var kaldir = Ui.Buton("Kalemi çıkar", "hayalet", "sil", () =>
                {
                    kutu.Children.Remove(satir);
                    satirlar.RemoveAll(s => s.Oge == satir);
                });
                satir = Ui.Kart(Ui.Dikey(6, Ui.Form(alanlar.ToArray()), kaldir), padding: new Thickness(10));
                satirlar.Add((kalem?.Id, g, satir));
                kutu.Children.Add(satir);
            }
            if (id is long pid) foreach (var kalem in App.Kalemler(varlik, pid)) SatirEkle(kalem);
            govde.Children.Add(Ui.Kart(Ui.Dikey(10, kutu, Ui.Buton("Kalem ekle", "ikincil", "ekle", () => SatirEkle(null))), "Kalemler"));
        }

        void Kaydet()
        {
            try
            {
                var veri = Oku(girdiler, id == null);
                List<Kayit>? kalemler = tanim.KalemVarlik == null ? null : satirlar
                    .Select(s => (s.Id, Kayit: Oku(s.Girdiler, s.Id == null)))
                    .Where(s => s.Id != null || s.Kayit.Any())
                    .Select(s => { if (s.Id is long kid) s.Kayit["id"] = kid; return s.Kayit; })
                    .ToList();
                long yeniId = App.Kaydet(varlik, veri, id, kalemler);
                KayitGoster(varlik, yeniId);
            }
            catch (Hata h)
            {
                hata.Children.Clear();
                hata.Children.Add(Ui.Uyari(Mesaj(h), "hata", "Kaydedilemedi"));
            }
        }
        var vazgec = Ui.Buton("Vazgeç", "ikincil", "geri", () => { if (id is long v) KayitGoster(varlik, v); else Liste(varlik); });
        Goster((id == null ? "Yeni " : "Düzenle: ") + Kurallar.Etiket(varlik), govde, null,
            [vazgec, Ui.Buton("Kaydet", "ana", "kaydet", Kaydet)]);
    }, false);

    // ---- pages and reports

    internal void SayfaGoster(string ad, bool rapor, Dictionary<string, string> parametreler)
    {
        var fonksiyonlar = rapor ? App.Davranis.Raporlar : App.Davranis.Sayfalar;
        if (!fonksiyonlar.TryGetValue(ad, out var f))
        {
            Durum((rapor ? "Rapor" : "Sayfa") + " bulunamadı: " + ad, "hata");
            return;
        }
        parametreler = new(parametreler);
        SayfaBaglami b = null!;
        void Ciz()
        {
            object? sonuc = f(App, b);
            if (sonuc is SayfaIcerigi s) Goster(s.Baslik, s.Icerik, s.AltBaslik, s.Aksiyonlar);
            else Goster(Kurallar.Etiket(ad), Eleman(sonuc));
        }
        b = new SayfaBaglami(parametreler.GetValueOrDefault("v"), parametreler, () => Dene(Ciz), (v, o) => FormGoster(v, null, o));
        Ac(Ciz);
    }

    // The screen tour: each step takes the next scenario (the sector sets report state between them).
    private void SonrakiEkran()
    {
        _tur ??= _sektor.EkranSenaryolari(App).GetEnumerator();
        if (!_tur.MoveNext())
        {
            _tur.Dispose();
            _tur = null;
            Durum("Ekran turu bitti; bir sonraki tıklama baştan başlar.", "bilgi");
            return;
        }
        var s = _tur.Current;
        int iki = s.Hedef.IndexOf(':');
        SayfaGoster(s.Hedef[(iki + 1)..], s.Hedef.StartsWith("r:"), Kurallar.Parametreler(s.Parametreler));
        Durum("Ekran: " + s.Ad, "bilgi");
    }
}
