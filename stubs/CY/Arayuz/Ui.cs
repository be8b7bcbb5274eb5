// Stand-in for the CY framework: Ui, the factory of plain WPF elements that pages, reports and
// panels are built from (texts, buttons, cards, badges, alerts, tables, grids, fields, charts).
// Colours come from the theme (Tema) through resource references.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static class Ui
{
    // Palette key of a colour name; unknown names fall back to grey.
    internal static string Renk(string renk, string? ek = null) => RenkPaleti.Anahtar(renk, ek) ?? RenkPaleti.Anahtar("gri", ek)!;

    private static Yigin Dizi(Orientation yon, double bosluk, UIElement?[] ogeler)
    {
        var y = new Yigin { Orientation = yon, Bosluk = bosluk };
        foreach (var o in ogeler)
            if (o != null) y.Children.Add(o);
        return y;
    }

    public static Yigin Dikey(double bosluk, params UIElement?[] ogeler) => Dizi(Orientation.Vertical, bosluk, ogeler);

    public static Yigin Yatay(double bosluk, params UIElement?[] ogeler)
    {
        var y = Dizi(Orientation.Horizontal, bosluk, ogeler);
        foreach (var o in y.Children.OfType<FrameworkElement>())
            if (o.ReadLocalValue(FrameworkElement.VerticalAlignmentProperty) == DependencyProperty.UnsetValue)
                o.VerticalAlignment = VerticalAlignment.Center;
        return y;
    }

    public static TextBlock Yazi(string metin, bool yari = false, double boyut = 13, bool kalin = false, bool ortali = false)
    {
        var t = new TextBlock { Text = metin, FontSize = boyut, FontWeight = kalin ? FontWeights.SemiBold : FontWeights.Normal };
        t.SetResourceReference(TextBlock.ForegroundProperty, yari ? "MutedBrush" : "TextBrush");
        if (ortali)
        {
            t.TextAlignment = TextAlignment.Center;
            t.HorizontalAlignment = HorizontalAlignment.Center;
        }
        return t;
    }

    public static TextBlock Baslik(string metin, int seviye) =>
        Yazi(metin, false, seviye switch { 1 => 22, 2 => 18, _ => 15 }, true);

    public static TextBlock Ipucu(string metin)
    {
        var t = Yazi(metin, true, 12);
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    public static Button Buton(string metin, string stil, string? icon, Action click, string? ipucu = null)
    {
        var b = new Button
        {
            Padding = new Thickness(12, 5, 12, 5), Cursor = Cursors.Hand, ToolTip = ipucu, BorderThickness = new Thickness(1),
            Template = Tema.DugmeSablonu, HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        var (zemin, yazi) = stil switch
        {
            "ana" => ("AccentBrush", (string?)null),
            "basari" => ("OkBrush", null),
            "tehlike" => ("DangerBrush", null),
            "hayalet" => (null, "AccentBrush"),
            _ => ("CardBrush", "TextBrush"),
        };
        if (zemin != null)
        {
            b.SetResourceReference(Control.BackgroundProperty, zemin);
            b.SetResourceReference(Control.BorderBrushProperty, zemin == "CardBrush" ? "LineBrush" : zemin);
        }
        else
        {
            b.Background = Brushes.Transparent;
            b.BorderBrush = Brushes.Transparent;
        }
        if (yazi != null) b.SetResourceReference(Control.ForegroundProperty, yazi);
        else b.Foreground = Brushes.White;
        var metinYazi = new TextBlock { Text = metin };
        Simge? s = icon == null ? null : new Simge { Ad = icon, Boyut = 14 };
        s?.SetBinding(Simge.RenkProperty, new Binding(nameof(Control.Foreground)) { Source = b });
        b.Content = Yatay(6, s, metinYazi);
        b.Click += (_, _) => click();
        return b;
    }

    public static Button SimgeButon(string simge, string ipucu, Action tikla)
    {
        var b = new Button
        {
            ToolTip = ipucu, Cursor = Cursors.Hand, Padding = new Thickness(4), Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent, Template = Tema.DugmeSablonu,
        };
        var s = new Simge { Ad = simge, Boyut = 16 };
        s.SetResourceReference(Simge.RenkProperty, "AccentBrush");
        b.Content = s;
        b.Click += (_, _) => tikla();
        return b;
    }

    public static Button Baglanti(string metin, Action tikla)
    {
        var t = new TextBlock { Text = metin, TextDecorations = TextDecorations.Underline };
        t.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var b = new Button { Content = t, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left };
        b.Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        b.Click += (_, _) => tikla();
        return b;
    }

    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? ipucu = null, string? aciklama = null, Thickness? padding = null)
    {
        var k = new Border { Padding = padding ?? new Thickness(16) };
        k.SetResourceReference(FrameworkElement.StyleProperty, "FlatCard");
        if (baslik == null && ipucu == null && aciklama == null)
        {
            k.Child = icerik;
            return k;
        }
        var ust = new DockPanel { LastChildFill = true };
        if (ipucu != null)
        {
            DockPanel.SetDock(ipucu, Dock.Right);
            ust.Children.Add(ipucu);
        }
        ust.Children.Add(Yazi(baslik ?? "", false, 14, true));
        k.Child = Dikey(10, ust, aciklama != null ? Ipucu(aciklama) : null, icerik);
        return k;
    }

    public static UIElement Bolum(string baslik, UIElement icerik) => Kart(icerik, baslik);

    public static UIElement Bos(string mesaj, string simge, UIElement? eylem = null)
    {
        var s = new Simge { Ad = simge, Boyut = 32, HorizontalAlignment = HorizontalAlignment.Center };
        s.SetResourceReference(Simge.RenkProperty, "MutedBrush");
        var m = Yazi(mesaj, true, 13, false, true);
        m.TextWrapping = TextWrapping.Wrap;
        if (eylem is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Center;
        var y = Dikey(10, s, m, eylem);
        y.Margin = new Thickness(16, 24, 16, 24);
        return y;
    }

    public static Border Rozet(string metin, string renk, bool kucuk = false)
    {
        var t = Yazi(metin, false, kucuk ? 11 : 12, true);
        t.SetResourceReference(TextBlock.ForegroundProperty, Renk(renk));
        var r = new Border
        {
            Child = t, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
            Padding = kucuk ? new Thickness(6, 1, 6, 1) : new Thickness(9, 2, 9, 2),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
        r.SetResourceReference(Border.BackgroundProperty, Renk(renk, "Zemin"));
        r.SetResourceReference(Border.BorderBrushProperty, Renk(renk));
        return r;
    }

    public static UIElement Uyari(string mesaj, string tur = "uyari", string? baslik = null)
    {
        string renk = tur switch { "hata" => "kirmizi", "bilgi" => "mavi", "basari" => "yesil", _ => "sari" };
        var m = Yazi(mesaj);
        m.TextWrapping = TextWrapping.Wrap;
        var b = new Border
        {
            Child = Dikey(4, baslik != null ? Yazi(baslik, false, 13, true) : null, m),
            BorderThickness = new Thickness(4, 0, 0, 0), CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 8, 12, 8),
        };
        b.SetResourceReference(Border.BackgroundProperty, Renk(renk, "Zemin"));
        b.SetResourceReference(Border.BorderBrushProperty, Renk(renk));
        return b;
    }

    public static UIElement Istatistik(string baslik, string deger, string simge, string renk, string? alt = null)
    {
        var s = new Simge { Ad = simge, Boyut = 18 };
        s.SetResourceReference(Simge.RenkProperty, Renk(renk));
        return Kart(Dikey(4, Yatay(8, s, Yazi(baslik, true, 12)), Yazi(deger, false, 20, true), alt != null ? Ipucu(alt) : null),
            padding: new Thickness(14));
    }

    public static FrameworkElement IlerlemeCubugu(double oran, string renk)
    {
        var p = new ProgressBar { Minimum = 0, Maximum = 1, Value = Math.Clamp(double.IsNaN(oran) ? 0 : oran, 0, 1), Height = 8, BorderThickness = new Thickness(0) };
        p.SetResourceReference(Control.ForegroundProperty, Renk(renk));
        p.SetResourceReference(Control.BackgroundProperty, Renk(renk, "Zemin"));
        return p;
    }

    /// <summary>Vertical bars, one per value, the tallest filling the height; bicim "para" shows money.</summary>
    public static UIElement CubukGrafik(IEnumerable<(string Ad, double Deger)> veri, string bicim, double yukseklik, string renk)
    {
        var liste = veri.ToList();
        double maks = liste.Count == 0 ? 0 : liste.Max(v => v.Deger);
        var g = new Grid { Height = yukseklik };
        foreach (var (ad, deger) in liste)
        {
            string metin = bicim == "para" ? Tr.ParaBicim((decimal)deger) : Tr.SayiKisa((decimal)deger, 2);
            var cubuk = new Border
            {
                Height = maks > 0 ? Math.Max(0, deger) / maks * Math.Max(0, yukseklik - 44) : 0,
                Margin = new Thickness(4, 2, 4, 0), CornerRadius = new CornerRadius(3, 3, 0, 0), ToolTip = ad + ": " + metin,
            };
            cubuk.SetResourceReference(Border.BackgroundProperty, Renk(renk));
            var ust = Yazi(metin, true, 10, false, true);
            var etiket = Yazi(ad, true, 11, false, true);
            etiket.TextTrimming = TextTrimming.CharacterEllipsis;
            var sutun = new DockPanel();
            DockPanel.SetDock(etiket, Dock.Bottom);
            sutun.Children.Add(etiket);
            sutun.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Children = { ust, cubuk } });
            g.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(sutun, g.ColumnDefinitions.Count - 1);
            g.Children.Add(sutun);
        }
        return g;
    }

    public static EsitIzgara Izgara(IEnumerable<UIElement> ogeler, int sutun, double bosluk = 12, double enAz = 0)
    {
        var iz = new EsitIzgara { Sutun = Math.Max(1, sutun), Bosluk = bosluk, EnAz = enAz };
        foreach (var o in ogeler) iz.Children.Add(o);
        return iz;
    }

    public static EsitIzgara TanimListesi(IEnumerable<KeyValuePair<string, object?>> satirlar, int sutun) =>
        Izgara(satirlar.Select(kv => (UIElement)Dikey(2, Yazi(kv.Key, true, 12),
            kv.Value as UIElement ?? Yazi(kv.Value?.ToString() is { Length: > 0 } m ? m : "—", false, 13, true))), sutun, 14);

    public static UIElement Kolonlar(double bosluk, params (UIElement Oge, double Oran)[] kolonlar)
    {
        var g = new Grid();
        foreach (var (oge, oran) in kolonlar)
        {
            if (g.ColumnDefinitions.Count > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(bosluk) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(oran, GridUnitType.Star) });
            Grid.SetColumn(oge, g.ColumnDefinitions.Count - 1);
            g.Children.Add(oge);
        }
        return g;
    }

    public static FormIzgarasi Form(params (UIElement Oge, AlanGenisligi Genislik)[] alanlar)
    {
        var f = new FormIzgarasi();
        foreach (var (oge, genislik) in alanlar)
        {
            FormIzgarasi.SetGenislik(oge, genislik);
            f.Children.Add(oge);
        }
        return f;
    }

    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? alt = null, Action<int>? satirTiklandi = null, string? bos = null) =>
        new(sutunlar, satirlar, alt, satirTiklandi, bos);

    public static MetinAlani Metin(string etiket, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu, false);

    public static MetinAlani UzunMetin(string etiket, string? deger = null) => new(etiket, deger, null, true);

    /// <summary>Number field: decimals, a prefix text, a required mark, a hint below, a tooltip and limits the value is kept within.</summary>
    public static SayiAlani Sayi(string? etiket, decimal? deger, int ondalik = 2, string? onek = null, bool zorunlu = false,
        string? ipucu = null, string? aciklama = null, decimal? min = null, decimal? max = null) =>
        new(etiket, deger, ondalik, onek, zorunlu, ipucu, aciklama, min, max);

    /// <summary>Money field (two decimals); onayaBagli marks it as required, simge is shown before the box.</summary>
    public static ParaAlani Para(string etiket, decimal? deger, bool onayaBagli = false, string? ipucu = null,
        string? aciklama = null, string? simge = null) => new(etiket, deger, onayaBagli, ipucu, aciklama, simge);

    /// <summary>Drop-down; bosMetin adds an empty option (value null); genis = false keeps it at its own width.</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null,
        string? bosMetin = null, bool genis = true, string? ipucu = null) => new(etiket, secenekler, secili, bosMetin, genis, ipucu);

    public static AramaliSecimAlani AramaliSecim(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili = null,
        string? ipucu = null) => new(etiket, secenekler, secili, ipucu);

    public static TarihAlani Tarih(string? etiket, DateTime? deger) => new(etiket, deger);

    public static OnayAlani Anahtar(string etiket, bool deger) => new(etiket, deger);
}
