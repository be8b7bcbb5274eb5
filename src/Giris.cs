using System;
using CY.Arayuz;
using CY.Veri;

namespace YapiKasa;

/// <summary>
/// YapiKasa uygulamasının başlangıç noktası.
/// </summary>
public static class Giris
{
    /// <summary>
    /// STAThread is required because WPF needs a single-threaded apartment UI thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args) => Baslat.Calistir(new YapiKasaSektoru(), args);
}
