/*
 * Checks that Einstellungen.Laden falls back to the defaults when einstellungen.json is missing or
 * is not valid JSON, and that values saved with Speichern come back from Laden. Both tests work on
 * the real file under Einstellungen.Ordner: the first deletes it, and the second overwrites it
 * through Speichern.
 */
namespace Ets2Overlay.Tests;

public class EinstellungenTests
{
    private static string Datei => Path.Combine(Einstellungen.Ordner, "einstellungen.json");

    [Fact]
    public void Laden_gibt_Vorgaben_ohne_Datei_und_bei_kaputter_Datei()
    {
        File.Delete(Datei);
        var ohne = Einstellungen.Laden();
        Assert.True(ohne.OverlayAn);
        Assert.Equal(0.65, ohne.GroesseUnten);
        Assert.Equal(new[] { "#E8262B" }, ohne.Farben);

        Directory.CreateDirectory(Einstellungen.Ordner);
        // Broken JSON must give the same defaults as a missing file, not an exception.
        File.WriteAllText(Datei, "{ kaputt");
        var kaputt = Einstellungen.Laden();
        Assert.Equal(1.0, kaputt.GroesseOben);
        Assert.Equal(new[] { "#E8262B" }, kaputt.Farben);
    }

    [Fact]
    public void Speichern_und_Laden_behalten_die_geaenderten_Werte()
    {
        var e = Einstellungen.Laden();
        e.GroesseOben = 1.2;
        e.Deckkraft = 0.5;
        e.Bildschirm = 2;
        e.Navi = false;
        e.LeisteZeit = false;
        e.Farben = ["#FF2B2B", "#1EA0FF"];
        e.FarbenBewegen = true;
        e.Spielordner = "/spiele/ets2";
        e.Speichern();

        var neu = Einstellungen.Laden();
        Assert.Equal(1.2, neu.GroesseOben);
        Assert.Equal(0.5, neu.Deckkraft);
        Assert.Equal(2, neu.Bildschirm);
        Assert.False(neu.Navi);
        Assert.False(neu.LeisteZeit);
        // Cockpit was never changed above, so it must keep its default of true after saving and
        // loading.
        Assert.True(neu.Cockpit);
        // A saved list replaces the default colour instead of being added to it.
        Assert.Equal(new[] { "#FF2B2B", "#1EA0FF" }, neu.Farben);
        Assert.True(neu.FarbenBewegen);
        Assert.Equal("/spiele/ets2", neu.Spielordner);
    }
}
