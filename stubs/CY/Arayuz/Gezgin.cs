// Stand-in for the CY framework: navigation in the one open window (Gezgin), the "records changed"
// announcement that refreshes the current view (KayitIslemleri) and the dialogs (Ileti: open-file
// dialogs, a yes/no question, opening a link with the shell).
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CY.Belge;

namespace CY.Arayuz;

public static class Gezgin
{
    private static Pencere P => Pencere.Acik ?? throw new InvalidOperationException("Açık bir YapıKasa penceresi yok.");

    public static void Ac(string varlik, long id) => P.KayitGoster(varlik, id);

    public static void Rapor(string ad) => P.SayfaGoster(ad, true, new());

    public static void Sayfa(string ad, object? parametreler = null) => P.SayfaGoster(ad, false, Kurallar.Parametreler(parametreler));

    /// <summary>Builds the record's document and exports it (an HTML file in the company's documents folder).</summary>
    public static void Yazdir(string varlik, long id, string belge) =>
        DisaAktar.Pdf(P.App, BelgeServisi.Olustur(P.App, varlik, id, belge), belge + "-" + id);

    /// <summary>Opens the new-record form; onDegerler (a dictionary or an anonymous object) prefills fields.</summary>
    public static void YeniKayit(string varlik, object? onDegerler = null) => P.FormGoster(varlik, null, onDegerler);
}

public static class KayitIslemleri
{
    /// <summary>Records of an entity changed: the open window redraws its current view.</summary>
    public static void Duyur(string varlik, long id = 0) => Pencere.Acik?.Duyur();
}

public static class Ileti
{
    public static void Baglanti(string adres) => Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });

    public static string? DosyaSec(string suzgec, string? baslik = null)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = suzgec, Title = baslik ?? "Dosya seçin" };
        return d.ShowDialog() == true ? d.FileName : null;
    }

    public static IReadOnlyList<string> DosyalarSec(string suzgec, string? baslik = null)
    {
        var d = new Microsoft.Win32.OpenFileDialog { Filter = suzgec, Title = baslik ?? "Dosyaları seçin", Multiselect = true };
        return d.ShowDialog() == true ? d.FileNames : [];
    }

    /// <summary>A yes/no question with the given button texts; true when the first is chosen.</summary>
    public static bool Sor(string mesaj, string baslik, string evet, string hayir)
    {
        var w = new Window
        {
            Title = baslik, SizeToContent = SizeToContent.WidthAndHeight, MaxWidth = 520, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Pencere.Acik,
        };
        var m = Ui.Yazi(mesaj);
        m.TextWrapping = TextWrapping.Wrap;
        var hayirBtn = Ui.Buton(hayir, "ikincil", null, () => w.DialogResult = false);
        var evetBtn = Ui.Buton(evet, "ana", null, () => w.DialogResult = true);
        var dugmeler = Ui.Yatay(8, hayirBtn, evetBtn);
        dugmeler.HorizontalAlignment = HorizontalAlignment.Right;
        w.Content = new Border { Padding = new Thickness(20), Child = Ui.Dikey(16, m, dugmeler) };
        return w.ShowDialog() == true;
    }
}
