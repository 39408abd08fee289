/*
 * Holds the overlay settings as a flat JSON-serializable object whose property initializers are
 * the defaults. Laden reads them from a fixed file under the user's local application data, and
 * Speichern writes the current instance back to the same path; both swallow every exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

#nullable disable

namespace Ets2Overlay
{
    public class Einstellungen
    {
        public bool OverlayAn { get; set; } = true;
        public double GroesseOben { get; set; } = 1.0;
        public double GroesseUnten { get; set; } = 0.65;
        public int Bildschirm { get; set; }
        public double Deckkraft { get; set; } = 1.0;
        public bool Leiste { get; set; } = true;
        public bool LeisteUhr { get; set; } = true;
        public bool LeisteLkw { get; set; } = true;
        public bool LeisteFracht { get; set; } = true;
        public bool LeisteZiel { get; set; } = true;
        public bool LeisteZeit { get; set; } = true;
        public bool Auftrag { get; set; } = true;
        public bool Cockpit { get; set; } = true;
        public bool Kontrollleuchten { get; set; } = true;
        public bool Navi { get; set; } = true;
        public bool Minimap { get; set; } = true;

        /// <summary>
        /// Defaults to a single colour; on loading, a saved list replaces this one rather than
        /// being added to it.
        /// </summary>
        public List<string> Farben { get; set; } = new() { "#E8262B" };
        public bool FarbenBewegen { get; set; }
        public string Spielordner { get; set; }

        public static string Ordner =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ETS2-Overlay");

        private static string Datei => Path.Combine(Ordner, "einstellungen.json");

        private static readonly JsonSerializerOptions Optionen = new()
        {
            WriteIndented = true
        };

        /// <summary>
        /// Keys missing from the file keep their initializer values, since the deserializer starts
        /// from a new instance; a missing file, a literal null or any read or parse error yields
        /// all defaults.
        /// </summary>
        public static Einstellungen Laden()
        {
            try
            {
                if (File.Exists(Datei))
                    return JsonSerializer.Deserialize<Einstellungen>(File.ReadAllText(Datei))
                           ?? new Einstellungen();
            }
            catch { }
            return new Einstellungen();
        }

        public void Speichern()
        {
            try
            {
                // Creating the folder first lets the first save succeed; it does nothing if the
                // folder exists.
                Directory.CreateDirectory(Ordner);
                File.WriteAllText(Datei, JsonSerializer.Serialize(this, Optionen));
            }
            catch { }
        }
    }
}
