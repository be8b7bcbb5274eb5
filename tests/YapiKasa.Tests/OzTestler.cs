using CY.Veri;

namespace YapiKasa.Tests;

/// <summary>The program's own self-tests, each run as the host runs them: a fresh company with the demo.</summary>
public class OzTestler
{
    public static TheoryData<string> Adlar()
    {
        using Uygulama app = Ortam.Yeni();
        var adlar = new TheoryData<string>();
        foreach (string ad in app.Davranis.Testler.Keys) adlar.Add(ad);
        return adlar;
    }

    [Theory]
    [MemberData(nameof(Adlar))]
    public void OzTest(string ad)
    {
        using Uygulama app = Ortam.Demolu();
        app.TestCalistir(ad);
    }
}
