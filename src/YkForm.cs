/*
 * Builds small WPF form pieces: labelled fields, styled card borders, choice lists, value
 * normalisers, an image file picker and an error box. The label and card styles are looked up by
 * resource key. The picker keeps the chosen paths and shows their file names next to its button.
 * The error box runs an action and shows the message of any caught `Hata` exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace YapiKasa;

public static class YkForm
{
    /// <summary>
    /// Description and pattern pairs separated by bars: the image extensions first, then all files.
    /// Both picker modes use this filter.
    /// </summary>
    public const string ResimSuzgeci =
        "Resim dosyaları (*.jpg;*.jpeg;*.png;*.gif;*.webp)|*.jpg;*.jpeg;*.png;*.gif;*.webp|Tüm dosyalar (*.*)|*.*";

    /// <summary>
    /// Sets the new-row flag through the `FormIzgarasi` attached setter and returns the same
    /// element, so it can be wrapped inline while building a form.
    /// </summary>
    public static T YeniSatir<T>(T oge) where T : UIElement
    {
        FormIzgarasi.SetYeniSatir(oge, true);
        return oge;
    }

    /// <summary>Etiketli yerleştirme öğesi: metin + alt öge.</summary>
    public static FrameworkElement Bilgi(string etiket, UIElement deger)
    {
        var yigin = new StackPanel();
        var etiketYazi = new TextBlock { Text = etiket, Margin = new Thickness(0, 0, 0, 5) };
        // A resource reference rather than a fixed style, so a later change to the "FieldLabel"
        // resource still reaches this label.
        etiketYazi.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
        yigin.Children.Add(etiketYazi);
        yigin.Children.Add(deger);
        return yigin;
    }

    public static Border Kutu(UIElement icerik, double dolgu = 10)
    {
        var sinir = new Border { Child = icerik, Padding = new Thickness(dolgu) };
        sinir.SetResourceReference(FrameworkElement.StyleProperty, "FlatCard");
        return sinir;
    }

    public static IEnumerable<SecimOgesi> Secenekler(IEnumerable<KeyValuePair<string, string>> s) => s.Select(kv => new SecimOgesi(kv.Key, kv.Value, null, null));
    /// <summary>
    /// The invariant culture keeps keys plain, for example 1234 becomes "1234" with no group
    /// separators.
    /// </summary>
    public static IEnumerable<SecimOgesi> Secenekler(IEnumerable<KeyValuePair<long, string>> s) => s.Select(kv => new SecimOgesi(kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), kv.Value, null, null));

    public static object? SayiVeyaNull(decimal? d) => d;
    /// <summary>
    /// For example "  abc " becomes "abc", while "" or "   " become null.
    /// </summary>
    public static string? MetinVeyaNull(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Dosya seçici: etiket, seçme butonu ve seçilen dosyaların adları.</summary>
    public sealed class DosyaSecici
    {
        public DosyaSecici(string etiket, bool coklu = false)
        {
            var yigin = new StackPanel();
            var etiketYazi = new TextBlock { Text = etiket, Margin = new Thickness(0, 0, 0, 5) };
            etiketYazi.SetResourceReference(FrameworkElement.StyleProperty, "FieldLabel");
            yigin.Children.Add(etiketYazi);
            _ad = Ui.Yazi("Dosya seçilmedi", true, 12, false, false);
            _ad.VerticalAlignment = VerticalAlignment.Center;
            var buton = Ui.Buton(coklu ? "Fotoğrafları seç…" : "Fotoğraf seç…", "ikincil", "resim", () =>
            {
                // The old selection is dropped before the dialog opens, so a single pick that
                // returns null leaves the list empty.
                _dosyalar.Clear();
                if (coklu)
                    _dosyalar.AddRange(Ileti.DosyalarSec(ResimSuzgeci, null));
                else
                {
                    var tek = Ileti.DosyaSec(ResimSuzgeci, null);
                    if (tek != null)
                        _dosyalar.Add(tek);
                }
                // Only file names are shown, for example "a.jpg, b.png", while the list keeps the
                // full paths.
                _ad.Text = _dosyalar.Count == 0 ? "Dosya seçilmedi" : string.Join(", ", _dosyalar.Select(Path.GetFileName));
            }, null);
            buton.Margin = new Thickness(0, 0, 8, 0);
            var satir = new DockPanel();
            // The button is docked to the left, and the name text, added last, fills the rest of
            // the row.
            DockPanel.SetDock(buton, Dock.Left);
            satir.Children.Add(buton);
            satir.Children.Add(_ad);
            yigin.Children.Add(satir);
            Oge = yigin;
        }

        private readonly List<string> _dosyalar = new();
        private readonly TextBlock _ad;
        public FrameworkElement Oge { get; }
        /// <summary>
        /// Exposes the same list read-only, so callers see each new pick without asking again.
        /// </summary>
        public IReadOnlyList<string> Dosyalar => _dosyalar;
    }

    /// <summary>Hata mesajı gösteren alan; Dene, Hata fırlatan işlemin mesajını gösteriyor.</summary>
    public sealed class HataKutusu : ContentControl
    {
        public HataKutusu()
        {
            Focusable = false;
            Visibility = Visibility.Collapsed;
            Margin = new Thickness(0, 0, 0, 10);
        }
        public void Goster(string mesaj)
        {
            Content = Ui.Uyari(mesaj, "hata", null);
            Visibility = Visibility.Visible;
            BringIntoView();
        }
        public void Gizle()
        {
            Content = null;
            Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Any earlier error is hidden first. Only `Hata` is caught and shown, returning false,
        /// while other exceptions pass through to the caller.
        /// </summary>
        public bool Dene(Action islem)
        {
            Gizle();
            try { islem(); return true; }
            catch (Hata ex) { Goster(YkArayuz.HataMetni(ex)); return false; }
        }
    }
}
