/*
 * Tests game folder detection, finding the game through Steam library lists, and plugin
 * installation, each in fresh temporary folders. A folder counts as the game when it holds
 * base.scs, which Spielordner creates as an empty file.
 */
namespace Ets2Overlay.Tests;

public class SpielTests
{
    private static string Spielordner(string wurzel)
    {
        Directory.CreateDirectory(wurzel);
        File.WriteAllText(Path.Combine(wurzel, "base.scs"), "");
        return wurzel;
    }

    [Fact]
    public void IstSpielordner_verlangt_base_scs()
    {
        Assert.True(Spiel.IstSpielordner(Spielordner(Umgebung.NeuerOrdner())));
        Assert.False(Spiel.IstSpielordner(Umgebung.NeuerOrdner()));
        Assert.False(Spiel.IstSpielordner(""));
    }

    [Fact]
    public void Finden_sucht_in_den_Steam_Bibliotheken()
    {
        string steam = Umgebung.NeuerOrdner(), bibliothek = Umgebung.NeuerOrdner();
        // Without a libraryfolders.vdf, Finden returns an empty string.
        Assert.Equal("", Spiel.Finden(steam));

        string spiel = Spielordner(Path.Combine(bibliothek, "steamapps", "common", "Euro Truck Simulator 2"));
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        // Writes a minimal VDF listing two libraries, the Steam folder itself and a second one;
        // only the second holds the game under steamapps/common.
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\"\n{{\n\t\"0\"\n\t{{\n\t\t\"path\"\t\t\"{steam}\"\n\t}}\n" +
            $"\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{bibliothek}\"\n\t}}\n}}\n");
        Assert.Equal(spiel, Spiel.Finden(steam));
    }

    [Fact]
    public async Task PluginEinbauen_kopiert_das_Plugin_und_ersetzt_eine_alte_Kopie()
    {
        string spiel = Spielordner(Umgebung.NeuerOrdner());
        Assert.False(Spiel.PluginDa(spiel));
        string plugins = Path.Combine(spiel, "bin", "win_x64", "plugins");
        Directory.CreateDirectory(plugins);
        // The old dll, with the content "alt", must be replaced byte for byte by the copy in the
        // test output folder.
        File.WriteAllText(Path.Combine(plugins, "scs-telemetry.dll"), "alt");

        await Spiel.PluginEinbauen(spiel);

        Assert.True(Spiel.PluginDa(spiel));
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "scs-telemetry.dll")),
            File.ReadAllBytes(Path.Combine(plugins, "scs-telemetry.dll")));
    }
}
