/*
 * Reads the game folder with TsMapper, writes the visible cities to a JSON list, draws the map as
 * square tiles and saves only the tiles that have content, then writes tile metadata and puts the
 * finished folder in place. Erzeugen runs every step in order. It copies an embedded archive to a
 * tsmap folder under Einstellungen.Ordner and switches the process working directory there while
 * it parses and draws. All output goes to ziel + ".neu" first, and the folder at ziel is replaced
 * only after every file is written. IstLeer reads each tile's alpha bytes to decide whether it is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using TsMap;
using TsMap.Common;
using TsMap.TsItem;

namespace Ets2Overlay
{
    // Erzeugt die Karten-Kacheln mit der tsMap-Zeichenlogik: 2048-m-Quadrate mit je 512×512 Pixeln
    // (4 m pro Pixel) in einem Ordner. Dazu eine Liste der Städte mit Ingame-Koordinaten.
    public static class KartenErzeuger
    {
        /// <summary>
        /// Tile edge in pixels. At Mpp meters per pixel one tile covers 512 × 4 = 2048 m, which
        /// matches groesse below.
        /// </summary>
        const int Kachel = 512;
        const float Mpp = 4f;

        /// <summary>
        /// fortschritt is called on this thread with a fraction from 0 to 1 and a status text. An
        /// InvalidDataException is thrown when parsing finds no roads.
        /// </summary>
        public static void Erzeugen(string spiel, string ziel, Action<double, string> fortschritt)
        {
            // custom_resources.zip aus den eingebetteten Ressourcen in den Programmdaten ablegen
            string hier = Path.Combine(Einstellungen.Ordner, "tsmap");
            Directory.CreateDirectory(hier);
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("custom_resources.zip"))
            using (var f = File.Create(Path.Combine(hier, "custom_resources.zip")))
                s.CopyTo(f);
            string alt = Environment.CurrentDirectory;
            // The finally block restores the old working directory even when parsing or drawing
            // throws.
            Environment.CurrentDirectory = hier;
            try
            {
                fortschritt(0, "Lese Spieldateien …");
                var mapper = new TsMapper(spiel, new List<Mod>());
                mapper.Parse();
                if (mapper.Roads.Count == 0)
                    throw new InvalidDataException("Keine Straßen gefunden – ist das der richtige Spielordner?");

                // Building into a sibling folder leaves an existing map at ziel untouched until
                // the new one is complete. A leftover .neu folder from an earlier run is deleted
                // first.
                string temp = ziel + ".neu";
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
                Directory.CreateDirectory(Path.Combine(temp, "kacheln"));

                // Städte (ausgeblendete weglassen)
                var staedte = new List<Stadt>();
                // A city is added only when it is not hidden and its City is set. x and z are the
                // item's in-game coordinates.
                foreach (TsCityItem c in mapper.Cities)
                    if (!c.Hidden && c.City != null)
                        staedte.Add(new Stadt
                        {
                            id    = ScsToken.TokenToString(c.City.Token),
                            name  = c.City.Name,
                            x     = c.X,
                            z     = c.Z
                        });
                File.WriteAllText(Path.Combine(temp, "staedte.json"),
                    JsonSerializer.Serialize(staedte));

                // The map bounds get a 500 m margin on each side. For example, minX -1000 and maxX
                // 5000 give x0 = -1500 and a span of 7000, so there are ceil(7000 / 2048) = 4
                // columns.
                float x0 = mapper.minX - 500, z0 = mapper.minZ - 500, groesse = 2048;
                int nx = (int)Math.Ceiling((mapper.maxX + 500 - x0) / groesse);
                int nz = (int)Math.Ceiling((mapper.maxZ + 500 - z0) / groesse);

                var palette = new MapPalette
                {
                    Background            = new SolidBrush(Color.FromArgb(0, 0, 0, 0)),
                    Road                  = new SolidBrush(Color.FromArgb(255, 132, 138, 148)),
                    PrefabRoad            = new SolidBrush(Color.FromArgb(255, 132, 138, 148)),
                    PrefabLight           = new SolidBrush(Color.FromArgb(255, 44, 48, 56)),
                    PrefabDark            = new SolidBrush(Color.FromArgb(255, 30, 33, 39)),
                    PrefabGreen           = new SolidBrush(Color.FromArgb(255, 36, 40, 47)),
                    FerryLines            = new SolidBrush(Color.FromArgb(255, 70, 110, 160)),
                    CityName              = new SolidBrush(Color.White),
                    Error                 = new SolidBrush(Color.Red)
                };
                const RenderFlags flags = RenderFlags.Prefabs | RenderFlags.Roads
                                        | RenderFlags.MapAreas | RenderFlags.FerryConnections;

                var zeichner = new TsMapRenderer(mapper);
                int gesamt = nx * nz, gezaehlt = 0, gefuellt = 0;
                for (int kx = 0; kx < nx; kx++)
                    for (int kz = 0; kz < nz; kz++)
                    {
                        // The palette's background is fully transparent, so pixels that nothing
                        // paints keep alpha 0, which IstLeer relies on.
                        using (var kachel = new Bitmap(Kachel, Kachel, PixelFormat.Format32bppPArgb))
                        {
                            // The scale value passed is Mpp / 16 = 0.25. The origin is the tile's
                            // corner in world space: kx steps along X and kz steps along Z, each
                            // by 2048 m.
                            using (Graphics gfx = Graphics.FromImage(kachel))
                                zeichner.Render(gfx, new Rectangle(0, 0, Kachel, Kachel), Mpp / 16,
                                    new PointF(x0 + kx * groesse, z0 + kz * groesse), palette, flags);

                            // Kacheln ohne bemalten Pixel werden nicht gespeichert
                            if (!IstLeer(kachel))
                            {
                                // The file name holds the column and row index. A tile's world
                                // corner is x0 + kx × 2048 and z0 + kz × 2048, using the values
                                // stored in karte.json.
                                kachel.Save(Path.Combine(temp, "kacheln", $"{kx}_{kz}.png"), ImageFormat.Png);
                                gefuellt++;
                            }
                        }
                        // Progress is reported every 50 tiles. For example, 150 of 600 gives 0.25
                        // and "25 %" through integer division. Completion is reported separately
                        // at the end.
                        if (++gezaehlt % 50 == 0)
                            fortschritt(gezaehlt / (double)gesamt, $"Zeichne Karte … {gezaehlt * 100 / gesamt} %");
                    }

                // erstellt stores local time as formatted text, not as a date value.
                var info = new KartenInfo
                {
                    x0 = x0, z0 = z0, mpp = Mpp, kachel = Kachel,
                    erstellt = DateTime.Now.ToString("dd.MM.yyyy HH:mm")
                };
                File.WriteAllText(Path.Combine(temp, "karte.json"),
                    JsonSerializer.Serialize(info));

                if (Directory.Exists(ziel)) Directory.Delete(ziel, true);
                Directory.Move(temp, ziel);
                fortschritt(1, $"Fertig: {gefuellt} Kacheln");
            }
            finally
            {
                Environment.CurrentDirectory = alt;
            }
        }

        // ist jeder Pixel der Kachel vollständig transparent (Alpha = 0)?
        static bool IstLeer(Bitmap bmp)
        {
            // Locking in the bitmap's own 32-bit format gives rows of 4 bytes per pixel, with
            // alpha as the last byte of each group.
            BitmapData d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                // Each row is copied into a managed buffer. Starting at offset 3 and stepping by 4
                // visits only the alpha bytes, and the first non-zero one ends the check.
                byte[] zeile = new byte[d.Stride];
                for (int y = 0; y < bmp.Height; y++)
                {
                    Marshal.Copy(d.Scan0 + y * d.Stride, zeile, 0, d.Stride);
                    for (int i = 3; i < zeile.Length; i += 4)
                        if (zeile[i] != 0) return false;
                }
                return true;
            }
            finally { bmp.UnlockBits(d); }
        }
    }

    /// <summary>
    /// JsonSerializer keeps property names as written by default, so these lowercase names become
    /// the keys in staedte.json.
    /// </summary>
    public class Stadt
    {
        public string id { get; set; }
        public string name { get; set; }
        public double x { get; set; }
        public double z { get; set; }
    }

    /// <summary>
    /// Written to karte.json. x0 and z0 are the world corner of tile 0_0, mpp is meters per pixel
    /// and kachel is the tile edge in pixels.
    /// </summary>
    public class KartenInfo
    {
        public double x0 { get; set; }
        public double z0 { get; set; }
        public double mpp { get; set; }
        public int kachel { get; set; }
        public string erstellt { get; set; }
    }
}
