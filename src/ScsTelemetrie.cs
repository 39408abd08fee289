/*
 * Reads the shared memory that the game's telemetry plugin (scs-sdk-plugin, scs-telemetry.dll)
 * writes: the memory-mapped file Local\SCSTelemetry, one flat little-endian block whose first byte
 * is the flag "SDK active". Lesen copies the block into a buffer, and the typed readers read a value
 * at a byte offset of that buffer. In Demo mode Lesen writes an invented drive into the buffer
 * instead, so every window of the overlay shows something without the game.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace Ets2Overlay;

/// <summary>Telemetrie aus dem gemeinsamen Speicher des SCS-SDK-Plugins.</summary>
public class ScsTelemetrie
{
    private const string SpeicherName = @"Local\SCSTelemetry";
    /// <summary>Größe des Speicherblocks; alle gelesenen Offsets liegen darin.</summary>
    private const int Groesse = 32 * 1024;

    private readonly byte[] puffer = new byte[Groesse];
    /// <summary>
    /// Kept open while the SDK flag is set, so the ten reads per second do not open the map each
    /// time.
    /// </summary>
    private MemoryMappedViewAccessor? sicht;

    /// <summary>Testbild: eine erfundene Fahrt statt der Daten aus dem Spiel.</summary>
    public bool Demo { get; set; }

    /// <summary>
    /// Holt den aktuellen Block. True, solange das Spiel mit Plugin läuft (oder im Testbild).
    /// </summary>
    public bool Lesen()
    {
        if (Demo)
        {
            Testbild();
            return true;
        }
        try
        {
            // Throws while no game has created the map, and on systems without named maps.
            sicht ??= MemoryMappedFile.OpenExisting(SpeicherName, MemoryMappedFileRights.Read)
                .CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            sicht.ReadArray(0, puffer, 0, (int)Math.Min(Groesse, sicht.Capacity));
            if (Bool(0)) return true;
            // Game ended: open the map anew next time, since a restarted game may create a new one.
            sicht.Dispose();
            sicht = null;
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Läuft ETS2 oder ATS gerade?</summary>
    public static bool SpielLaeuft() =>
        new[] { "eurotrucks2", "amtrucks" }.Any(n => Process.GetProcessesByName(n).Length > 0);

    // ---------- Lesen an einem Offset ----------

    public bool Bool(int o) => puffer[o] != 0;
    public int Int(int o) => BitConverter.ToInt32(puffer, o);
    public uint UInt(int o) => BitConverter.ToUInt32(puffer, o);
    public ulong ULong(int o) => BitConverter.ToUInt64(puffer, o);
    public float F(int o) => BitConverter.ToSingle(puffer, o);
    public double D(int o) => BitConverter.ToDouble(puffer, o);

    /// <summary>UTF-8-Text bis zum ersten Nullbyte, höchstens len Bytes.</summary>
    public string S(int o, int len)
    {
        int ende = Array.IndexOf(puffer, (byte)0, o, len);
        return Encoding.UTF8.GetString(puffer, o, (ende < 0 ? o + len : ende) - o);
    }

    // ---------- Testbild ----------

    private readonly Stopwatch uhr = Stopwatch.StartNew();

    private void Setzen(int o, bool v) => puffer[o] = (byte)(v ? 1 : 0);
    private void Setzen(int o, int v) => BitConverter.TryWriteBytes(puffer.AsSpan(o), v);
    private void Setzen(int o, uint v) => BitConverter.TryWriteBytes(puffer.AsSpan(o), v);
    private void Setzen(int o, ulong v) => BitConverter.TryWriteBytes(puffer.AsSpan(o), v);
    private void Setzen(int o, float v) => BitConverter.TryWriteBytes(puffer.AsSpan(o), v);
    private void Setzen(int o, double v) => BitConverter.TryWriteBytes(puffer.AsSpan(o), v);

    private void Setzen(int o, string v, int len)
    {
        Array.Clear(puffer, o, len);
        Encoding.UTF8.GetBytes(v, 0, v.Length, puffer, o);
    }

    /// <summary>
    /// Eine erfundene Fahrt: der LKW fährt einen großen Kreis mit schwankendem Tempo, die
    /// Spielzeit läuft, Tank und Restweg nehmen ab.
    /// </summary>
    private void Testbild()
    {
        double t = uhr.Elapsed.TotalSeconds;
        // Speed 20 to 26 m/s; s is its integral, the distance driven so far.
        double tempo = 23 + 3 * Math.Sin(t / 15);
        double s = 23 * t + 45 - 45 * Math.Cos(t / 15);
        // Circle of 3 km around (10000, -20000). Heading h (a fraction of a turn, 0 facing -z,
        // counter-clockwise) faces (-sin, -cos) of its angle, the direction of this path.
        const double radius = 3000;
        double phi = s / radius;
        uint zeit = 1440 + 14 * 60 + (uint)(t / 2);

        Setzen(0, true);
        Setzen(52, 0u);
        Setzen(64, zeit);
        Setzen(88, 1440u + 21 * 60);
        Setzen(108, tempo < 21 ? 2u : 0u);
        Setzen(500, 380 - (int)(t / 2));
        Setzen(508, Math.Clamp(6 + (int)(tempo / 3), 1, 12));
        Setzen(704, 800f);
        Setzen(740, 2500f);
        Setzen(748, 18500f);
        Setzen(948, (float)tempo);
        Setzen(952, (float)(1150 + 250 * Math.Sin(t / 3)));
        Setzen(988, 80 / 3.6f);
        float tank = (float)(430 - s * 0.00032);
        Setzen(1000, tank);
        Setzen(1004, 0.32f);
        Setzen(1008, tank / 0.32f);
        Setzen(1036, 0.02f); Setzen(1040, 0.05f); Setzen(1044, 0.01f); Setzen(1048, 0.03f); Setzen(1052, 0.12f);
        float restweg = (float)Math.Max(0, 420000 - s);
        Setzen(1060, restweg);
        Setzen(1064, restweg / 23f);
        Setzen(1068, 80 / 3.6f);
        Setzen(1468, 0.042f);
        Setzen(6152, 0.0f);
        Setzen(1564, true);
        Setzen(1566, false);
        Setzen(1567, tempo < 21);
        for (int i = 1568; i <= 1574; i++) Setzen(i, false);
        // Left blinker for three seconds of every twenty, blinking twice a second.
        Setzen(1580, t % 20 < 3 && t % 1 < 0.5);
        Setzen(1581, false);
        Setzen(1583, true);
        Setzen(1584, false);
        Setzen(1589, true);
        Setzen(4300, true);
        Setzen(2200, 10000 + radius * Math.Cos(phi));
        Setzen(2216, -20000 - radius * Math.Sin(phi));
        Setzen(2224, phi / (2 * Math.PI) % 1);
        Setzen(2364, "Scania", 64);
        Setzen(2492, "R 500", 64);
        Setzen(2620, "Maschinenteile", 64);
        Setzen(2684, "berlin", 64);
        Setzen(2748, "Berlin", 64);
        Setzen(2876, "Baustoffhandel Nord", 64);
        Setzen(3004, "Hamburg", 64);
        Setzen(3132, "Hafenlogistik", 64);
        Setzen(3196, "automatic", 16);
        Setzen(4000, 12450ul);
    }
}
