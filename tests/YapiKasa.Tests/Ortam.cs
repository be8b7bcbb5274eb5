using CY.Arayuz;
using CY.Veri;
using YapiKasa;

namespace YapiKasa.Tests;

/// <summary>Builds the program as the host does: a fresh company folder opened through Baslat.Ac.</summary>
public static class Ortam
{
    public static Uygulama Yeni()
    {
        string klasor = Path.Combine(Path.GetTempPath(), "yapikasa-test-" + Guid.NewGuid().ToString("N"));
        return Baslat.Ac(new YapiKasaSektoru(), klasor);
    }

    /// <summary>A fresh company with the demo loaded through the registered demo loader.</summary>
    public static Uygulama Demolu()
    {
        Uygulama app = Yeni();
        app.DemoYukle();
        return app;
    }
}
