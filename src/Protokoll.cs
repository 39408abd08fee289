/*
 * The error log: appends each exception with its time to fehler.log in the program's data folder.
 * It is called from catch blocks and from the overlay's timer, so it never throws itself.
 */
using System.IO;

namespace Ets2Overlay;

/// <summary>Fehler-Protokoll unter Einstellungen.Ordner.</summary>
public static class Protokoll
{
    private static string Datei => Path.Combine(Einstellungen.Ordner, "fehler.log");

    public static void Fehler(Exception ex)
    {
        try
        {
            Directory.CreateDirectory(Einstellungen.Ordner);
            File.AppendAllText(Datei, $"{DateTime.Now:dd.MM.yyyy HH:mm:ss}  {ex}{Environment.NewLine}");
        }
        catch { }
    }
}
