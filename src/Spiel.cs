/*
 * The game folder and the telemetry plugin in it: checks a folder, finds the game in the Steam
 * libraries of this computer, and copies the plugin that ships beside the program into the game.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Ets2Overlay;

/// <summary>Spielordner finden und das Telemetrie-Plugin einbauen.</summary>
public static class Spiel
{
    private const string PluginDatei = "scs-telemetry.dll";

    /// <summary>Liegt in dem Ordner ein ETS2 (mit base.scs)?</summary>
    public static bool IstSpielordner(string? dir) =>
        !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "base.scs"));

    /// <summary>Der Spielordner auf diesem Rechner, oder "", wenn keiner gefunden wurde.</summary>
    public static string Finden() => Finden(SteamOrdner());

    /// <summary>
    /// Sucht ETS2 im Steam-Ordner und in allen Bibliotheken, die seine libraryfolders.vdf nennt.
    /// </summary>
    public static string Finden(string steam)
    {
        if (steam == "") return "";
        var bibliotheken = new List<string> { steam };
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]*)\""))
                bibliotheken.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
        foreach (var b in bibliotheken)
        {
            var dir = Path.Combine(b, "steamapps", "common", "Euro Truck Simulator 2");
            if (IstSpielordner(dir)) return dir;
        }
        return "";
    }

    /// <summary>Steam-Ordner aus der Registry (HKCU\Software\Valve\Steam, SteamPath), sonst "".</summary>
    private static string SteamOrdner() => OperatingSystem.IsWindows()
        ? Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", "") as string ?? ""
        : "";

    private static string PluginOrdner(string dir) => Path.Combine(dir, "bin", "win_x64", "plugins");

    /// <summary>Ist das Telemetrie-Plugin im Spielordner eingebaut?</summary>
    public static bool PluginDa(string dir) => File.Exists(Path.Combine(PluginOrdner(dir), PluginDatei));

    /// <summary>
    /// Kopiert das Plugin aus dem Programmordner ins Spiel (überschreibt eine alte Kopie). Fehlen
    /// die Rechte, kommt die UnauthorizedAccessException unverändert beim Aufrufer an.
    /// </summary>
    public static Task PluginEinbauen(string dir) => Task.Run(() =>
    {
        Directory.CreateDirectory(PluginOrdner(dir));
        File.Copy(Path.Combine(AppContext.BaseDirectory, PluginDatei),
            Path.Combine(PluginOrdner(dir), PluginDatei), true);
    });
}
