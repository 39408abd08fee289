using System.Text.Json;

namespace Ets2Overlay.Tests;

public class KartenErzeugerTests
{
    [Fact]
    public void Erzeugen_schreibt_Kacheln_Staedte_und_Karteninfo()
    {
        string spiel = Umgebung.NeuerOrdner(), ziel = Path.Combine(Umgebung.NeuerOrdner(), "karte");
        File.WriteAllLines(Path.Combine(spiel, "tsmap.txt"),
        [
            "# zwei Straßen, 19 km auseinander",
            "road 0 0 1000 0",
            "road 20000 0 21000 100",
            "city berlin 500 100 Berlin",
            "hidden geheim 20500 100 Geheim",
        ]);
        var fortschritt = new List<double>();

        KartenErzeuger.Erzeugen(spiel, ziel, (w, _) => fortschritt.Add(w));

        var info = JsonSerializer.Deserialize<KartenInfo>(File.ReadAllText(Path.Combine(ziel, "karte.json")))!;
        // The smallest x and z read are both 0, and the origin lies 500 m below them; 4 m per
        // pixel times 512 pixels makes each tile 2048 m wide.
        Assert.Equal((-500.0, -500.0, 4.0, 512), (info.x0, info.z0, info.mpp, info.kachel));
        var stadt = Assert.Single(JsonSerializer.Deserialize<List<Stadt>>(File.ReadAllText(Path.Combine(ziel, "staedte.json")))!);
        // Only the "city" line appears here; the "hidden" city is left out of staedte.json.
        Assert.Equal(("berlin", "Berlin", 500.0, 100.0), (stadt.id, stadt.name, stadt.x, stadt.z));
        // Each road lies in one tile (2048 m each from x0): columns 0 and 10; the tiles between
        // them stay unwritten.
        Assert.Equal(new[] { "0_0.png", "10_0.png" },
            Directory.GetFiles(Path.Combine(ziel, "kacheln")).Select(Path.GetFileName).Order());
        // The last progress value reported must be 1.
        Assert.Equal(1, fortschritt[^1]);
        // No ".neu" folder may remain beside the target after a successful run.
        Assert.False(Directory.Exists(ziel + ".neu"));
    }

    [Fact]
    public void Erzeugen_ohne_Strassen_wirft_und_laesst_die_alte_Karte_stehen()
    {
        string spiel = Umgebung.NeuerOrdner(), ziel = Path.Combine(Umgebung.NeuerOrdner(), "karte");
        Directory.CreateDirectory(ziel);
        File.WriteAllText(Path.Combine(ziel, "karte.json"), "alt");

        Assert.Throws<InvalidDataException>(() => KartenErzeuger.Erzeugen(spiel, ziel, (_, _) => { }));
        // The failed run must leave the old karte.json as it was.
        Assert.Equal("alt", File.ReadAllText(Path.Combine(ziel, "karte.json")));
    }
}
