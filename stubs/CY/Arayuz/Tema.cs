// Stand-in for the CY framework: the window's theme, a ResourceDictionary made in code with the
// brushes and styles the code names (FieldLabel, FlatCard, SegmentToggle, *Brush, palette colours),
// and RenkPaleti, which turns a colour name into the key of its palette brush.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

public static class RenkPaleti
{
    // Colour name -> (line/text colour, light background colour).
    internal static readonly Dictionary<string, (string Renk, string Zemin)> Renkler = new()
    {
        ["yesil"] = ("#2E7D32", "#E8F5E9"),
        ["kirmizi"] = ("#C62828", "#FDECEA"),
        ["sari"] = ("#B7791F", "#FFF8E1"),
        ["gri"] = ("#6B7280", "#F1F3F5"),
        ["mavi"] = ("#1565C0", "#E3F2FD"),
        ["turuncu"] = ("#E65100", "#FFF3E0"),
        ["mor"] = ("#6A1B9A", "#F3E5F5"),
        ["turkuaz"] = ("#00838F", "#E0F7FA"),
        ["ana"] = ("#1F4E79", "#E7EEF6"),
    };

    /// <summary>Resource key of a palette colour ("Zemin" = its background variant); null for an unknown name.</summary>
    public static string? Anahtar(string renk, string? ek = null) =>
        renk != null && Renkler.ContainsKey(renk) ? "Renk." + renk + (ek ?? "") : null;
}

public static class Tema
{
    /// <summary>A flat button: a rounded border in the button's colours around its content; dimmed on hover and when disabled.</summary>
    internal static readonly ControlTemplate DugmeSablonu = DugmeSablonuYap();

    private static ControlTemplate DugmeSablonuYap()
    {
        var kutu = new FrameworkElementFactory(typeof(Border));
        kutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        kutu.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        kutu.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        kutu.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        kutu.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        kutu.AppendChild(icerik);
        var sablon = new ControlTemplate(typeof(ButtonBase)) { VisualTree = kutu };
        var uzerinde = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        uzerinde.Setters.Add(new Setter(UIElement.OpacityProperty, 0.85));
        var kapali = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        kapali.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        sablon.Triggers.Add(uzerinde);
        sablon.Triggers.Add(kapali);
        return sablon;
    }

    public static ResourceDictionary Sozluk()
    {
        var d = new ResourceDictionary();
        SolidColorBrush Firca(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
        void Ekle(string anahtar, string hex) => d[anahtar] = Firca(hex);
        Ekle("MutedBrush", "#6B7280");
        Ekle("TextBrush", "#1F2933");
        Ekle("AccentBrush", "#1F4E79");
        Ekle("OkBrush", "#2E7D32");
        Ekle("WarnBrush", "#B7791F");
        Ekle("DangerBrush", "#C62828");
        Ekle("HeaderBrush", "#F4F6F8");
        Ekle("LineBrush", "#D9DEE3");
        Ekle("CardBrush", "#FFFFFF");
        foreach (var (ad, (renk, zemin)) in RenkPaleti.Renkler)
        {
            Ekle("Renk." + ad, renk);
            Ekle("Renk." + ad + "Zemin", zemin);
        }

        var etiket = new Style(typeof(TextBlock));
        etiket.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12.0));
        etiket.Setters.Add(new Setter(TextBlock.ForegroundProperty, d["MutedBrush"]));
        etiket.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 4)));
        d["FieldLabel"] = etiket;

        var kart = new Style(typeof(Border));
        kart.Setters.Add(new Setter(Border.BackgroundProperty, d["CardBrush"]));
        kart.Setters.Add(new Setter(Border.BorderBrushProperty, d["LineBrush"]));
        kart.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1)));
        kart.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(8)));
        d["FlatCard"] = kart;

        // A segment of a segmented switch: a flat toggle that turns white when checked.
        var kutu = new FrameworkElementFactory(typeof(Border));
        kutu.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        kutu.SetValue(Border.PaddingProperty, new Thickness(10, 4, 10, 4));
        kutu.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background")
            { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var icerik = new FrameworkElementFactory(typeof(ContentPresenter));
        icerik.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        kutu.AppendChild(icerik);
        var segment = new Style(typeof(ToggleButton));
        segment.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ToggleButton)) { VisualTree = kutu }));
        segment.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        segment.Setters.Add(new Setter(Control.ForegroundProperty, d["MutedBrush"]));
        segment.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        var secili = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        secili.Setters.Add(new Setter(Control.BackgroundProperty, d["CardBrush"]));
        secili.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        segment.Triggers.Add(secili);
        d["SegmentToggle"] = segment;
        return d;
    }
}
