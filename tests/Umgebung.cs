using System.Runtime.CompilerServices;

namespace Ets2Overlay.Tests;

/// <summary>
/// Points the local application data folder (and with it Einstellungen.Ordner) at a fresh temporary
/// folder before any test runs, so settings, log and map never touch the user's own.
/// </summary>
internal static class Umgebung
{
    [ModuleInitializer]
    internal static void Setzen() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ets2overlay-").FullName);

    internal static string NeuerOrdner() => Directory.CreateTempSubdirectory("ets2overlay-test-").FullName;
}
