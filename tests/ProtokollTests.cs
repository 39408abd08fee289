/*
 * Checks that Protokoll.Fehler writes exceptions into fehler.log inside Einstellungen.Ordner,
 * which Umgebung points at a temporary folder.
 */
namespace Ets2Overlay.Tests;

public class ProtokollTests
{
    [Fact]
    public void Fehler_schreibt_die_Ausnahme_ins_Protokoll()
    {
        Protokoll.Fehler(new InvalidOperationException("Testfehler 4711"));
        Protokoll.Fehler(new IOException("Zweiter Fehler"));

        // Both messages must appear, so the second call must not overwrite the first.
        string text = File.ReadAllText(Path.Combine(Einstellungen.Ordner, "fehler.log"));
        Assert.Contains("System.InvalidOperationException: Testfehler 4711", text);
        Assert.Contains("Zweiter Fehler", text);
    }
}
