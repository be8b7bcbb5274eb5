// Stand-in for the CY framework (CY.Arayuz, no WPF): opening a company database for a sector —
// registrations, the schema and settings from the sector's embedded Sema.json, and the tables.
using System.IO;
using CY.Veri;

namespace CY.Arayuz;

public static partial class Baslat
{
    /// <summary>
    /// Opens (or creates) the database in <paramref name="klasor"/>: runs the sector's registrations, reads
    /// Sema.json (embedded resource of the sector's assembly) and creates or extends the tables.
    /// </summary>
    public static Uygulama Ac(ArayuzSektoru sektor, string klasor)
    {
        Directory.CreateDirectory(klasor);
        var davranis = new Davranis();
        sektor.Davranislar(davranis);
        using var akis = sektor.GetType().Assembly.GetManifestResourceStream("Sema.json")
            ?? throw new InvalidOperationException($"{sektor.GetType().Assembly.GetName().Name} içinde gömülü Sema.json yok.");
        var (varliklar, ayarlar) = Sema.Oku(akis);
        return new Uygulama(klasor, davranis, varliklar) { Ayarlar = ayarlar };
    }
}
