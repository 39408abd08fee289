/*
 * Tests that ScsTelemetrie.Lesen reports no connection when no game is running, and that with Demo
 * set it returns readable values that change between reads.
 */
namespace Ets2Overlay.Tests;

public class ScsTelemetrieTests
{
    [Fact]
    public void Lesen_ohne_Spiel_ist_nicht_verbunden()
    {
        Assert.False(new ScsTelemetrie().Lesen());
    }

    [Fact]
    public void Testbild_liefert_eine_Fahrt_die_sich_bewegt()
    {
        var t = new ScsTelemetrie { Demo = true };
        Assert.True(t.Lesen());
        Assert.True(t.F(948) > 0);
        Assert.True(t.Bool(4300));
        Assert.NotEqual("", t.S(2620, 64));
        Assert.NotEqual("", t.S(3004, 64));
        Assert.Equal("berlin", t.S(2684, 64));
        Assert.NotEqual("", t.S(2748, 64));
        Assert.True(t.F(1060) > 50);
        double x = t.D(2200), z = t.D(2216);
        uint zeit = t.UInt(64);

        // After the pause, the test expects a different pair of D values and a larger UInt value
        // from the next read.
        Thread.Sleep(2100);
        Assert.True(t.Lesen());
        Assert.NotEqual((x, z), (t.D(2200), t.D(2216)));
        Assert.True(t.UInt(64) > zeit);

        // Switching Demo off brings Lesen back to the unconnected result.
        t.Demo = false;
        Assert.False(t.Lesen());
    }
}
