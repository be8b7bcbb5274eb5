// Stand-in for the CY framework: the input fields the Ui factory makes (text, number, money,
// drop-down, searchable drop-down, date, switch). Each is a small StackPanel: an optional label,
// the WPF input, an optional hint line below.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Veri;

namespace CY.Arayuz;

public abstract class GirdiAlani : StackPanel
{
    protected GirdiAlani(string? etiket, bool zorunlu = false)
    {
        if (etiket == null) return;
        var t = new TextBlock { Text = etiket + (zorunlu ? " *" : "") };
        t.SetResourceReference(StyleProperty, "FieldLabel");
        Children.Add(t);
    }

    protected void IpucuEkle(string? ipucu)
    {
        if (string.IsNullOrEmpty(ipucu)) return;
        var t = Ui.Ipucu(ipucu);
        t.Margin = new Thickness(0, 3, 0, 0);
        Children.Add(t);
    }

    public abstract bool SaltOkunur { get; set; }
}

public class MetinAlani : GirdiAlani
{
    public TextBox Kutu { get; } = new() { Padding = new Thickness(4, 3, 4, 3) };

    public MetinAlani(string? etiket, string? deger, string? ipucu, bool uzun) : base(etiket)
    {
        Kutu.Text = deger ?? "";
        if (uzun)
        {
            Kutu.AcceptsReturn = true;
            Kutu.TextWrapping = TextWrapping.Wrap;
            Kutu.MinHeight = 70;
        }
        Children.Add(Kutu);
        IpucuEkle(ipucu);
    }

    public string Deger { get => Kutu.Text ?? ""; set => Kutu.Text = value ?? ""; }
    public override bool SaltOkunur { get => Kutu.IsReadOnly; set => Kutu.IsReadOnly = value; }
}

public class SayiAlani : GirdiAlani
{
    private static readonly CultureInfo Tr_ = CultureInfo.GetCultureInfo("tr-TR");
    public TextBox Kutu { get; } = new() { Padding = new Thickness(4, 3, 4, 3), TextAlignment = TextAlignment.Right };
    private readonly int _ondalik;
    private readonly decimal? _min, _max;

    public SayiAlani(string? etiket, decimal? deger, int ondalik, string? onek, bool zorunlu, string? ipucu,
        string? aciklama, decimal? min, decimal? max) : base(etiket, zorunlu)
    {
        (_ondalik, _min, _max) = (ondalik, min, max);
        var satir = new DockPanel();
        if (!string.IsNullOrEmpty(onek))
        {
            var o = Ui.Yazi(onek, true);
            o.Margin = new Thickness(0, 0, 6, 0);
            o.VerticalAlignment = VerticalAlignment.Center;
            satir.Children.Add(o);
        }
        satir.Children.Add(Kutu);
        Children.Add(satir);
        if (aciklama != null) Kutu.ToolTip = aciklama;
        IpucuEkle(ipucu);
        Deger = deger;
        Kutu.LostFocus += (_, _) => Deger = Deger;
    }

    /// <summary>Shows the value with all its decimals (true) or without trailing zeros (false); applies on the next set.</summary>
    public bool SabitBasamak { get; set; } = true;

    public decimal? Deger
    {
        get
        {
            decimal? d = Tr.SayiCoz(Kutu.Text);
            if (d == null) return null;
            if (_min is decimal en && d < en) d = en;
            if (_max is decimal ek && d > ek) d = ek;
            return Math.Round(d.Value, _ondalik);
        }
        set => Kutu.Text = value is not decimal d ? ""
            : SabitBasamak ? d.ToString("N" + _ondalik, Tr_) : Tr.SayiKisa(d, _ondalik);
    }

    public override bool SaltOkunur { get => Kutu.IsReadOnly; set => Kutu.IsReadOnly = value; }
}

public class ParaAlani(string etiket, decimal? deger, bool onayaBagli, string? ipucu, string? aciklama, string? simge)
    : SayiAlani(etiket, deger, 2, simge, onayaBagli, ipucu, aciklama, null, null);

public class SecimAlani : GirdiAlani
{
    public ComboBox Kutu { get; } = new() { Padding = new Thickness(4, 3, 4, 3) };

    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? bosMetin, bool genis, string? ipucu)
        : base(etiket)
    {
        if (bosMetin != null) Kutu.Items.Add(new ComboBoxItem { Content = bosMetin, Tag = "" });
        foreach (var s in secenekler)
        {
            var oge = new ComboBoxItem { Content = s.Metin, Tag = s.Deger, ToolTip = s.Aciklama };
            if (s.Renk != null && RenkPaleti.Anahtar(s.Renk) is string anahtar) oge.SetResourceReference(Control.ForegroundProperty, anahtar);
            Kutu.Items.Add(oge);
            if (s.Deger == secili) Kutu.SelectedItem = oge;
        }
        if (Kutu.SelectedItem == null && bosMetin != null) Kutu.SelectedIndex = 0;
        if (!genis) HorizontalAlignment = HorizontalAlignment.Left;
        Kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Children.Add(Kutu);
        IpucuEkle(ipucu);
    }

    public event EventHandler? Degisti;

    /// <summary>The chosen option's value; null when nothing or the empty option is chosen.</summary>
    public string? SeciliDeger => (Kutu.SelectedItem as ComboBoxItem)?.Tag is string d && d != "" ? d : null;

    public override bool SaltOkunur { get => !Kutu.IsEnabled; set => Kutu.IsEnabled = !value; }
}

/// <summary>A drop-down the user can type into to find an option.</summary>
public class AramaliSecimAlani : SecimAlani
{
    public AramaliSecimAlani(string? etiket, IEnumerable<SecimOgesi> secenekler, string? secili, string? ipucu)
        : base(etiket, secenekler, secili, null, true, null)
    {
        Kutu.IsEditable = true;
        Kutu.IsTextSearchEnabled = true;
        Kutu.ToolTip = ipucu;
    }
}

public class TarihAlani : GirdiAlani
{
    public DatePicker Secici { get; } = new();

    public TarihAlani(string? etiket, DateTime? deger) : base(etiket)
    {
        Secici.SelectedDate = deger;
        Children.Add(Secici);
    }

    public DateTime? Deger { get => Secici.SelectedDate; set => Secici.SelectedDate = value; }
    public override bool SaltOkunur { get => !Secici.IsEnabled; set => Secici.IsEnabled = !value; }
}

public class OnayAlani : GirdiAlani
{
    public CheckBox Kutu { get; } = new();

    public OnayAlani(string etiket, bool deger) : base(null)
    {
        Kutu.Content = etiket;
        Kutu.IsChecked = deger;
        Children.Add(Kutu);
    }

    public bool Deger { get => Kutu.IsChecked == true; set => Kutu.IsChecked = value; }
    public override bool SaltOkunur { get => !Kutu.IsEnabled; set => Kutu.IsEnabled = !value; }
}
