/*
 * Wraps the demo loader: hands the given app to a fresh YkDemoYukleyici and calls Calistir.
 */
using System.Windows;
using System.Windows.Controls;
using CY.Veri;
using CY.Arayuz;

namespace YapiKasa;

public static class YkDemo
{
    /// <summary>Demo veriyi sisteme kurar.</summary>
    public static void Load(Uygulama app)
    {
        new YkDemoYukleyici(app).Calistir();
    }
}
