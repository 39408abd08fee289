/*
 * STAND-IN for the map library ts-map (not served by any package registry). It has only the
 * members that KartenErzeuger calls. Instead of the game's .scs archives it reads a plain text
 * file "tsmap.txt" from the game folder, one item per line (numbers in metres, invariant culture,
 * "#" starts a comment line):
 *
 *   road <x1> <z1> <x2> <z2>            a straight piece of road
 *   city <token> <x> <z> <name …>       a city; <token> is its id, at most 12 characters of a-z, 0-9, _
 *   hidden <token> <x> <z> <name …>     a city that the map does not show
 *
 * A missing file gives no roads and no cities. For real use, replace stubs/TsMap with ts-map.
 */
#nullable disable
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TsMap.Common;
using TsMap.TsItem;

namespace TsMap
{
    /// <summary>Stand-in: a mod archive; KartenErzeuger passes an empty list.</summary>
    public class Mod
    {
    }

    /// <summary>Stand-in: the city that a city item stands for.</summary>
    public class TsCity
    {
        public ulong Token { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Stand-in: reads the map items of a game folder (see the file header).</summary>
    public class TsMapper
    {
        private const string Datei = "tsmap.txt";

        private readonly string spielOrdner;

        public List<TsRoadItem> Roads { get; } = new List<TsRoadItem>();
        public List<TsCityItem> Cities { get; } = new List<TsCityItem>();

        /// <summary>Bounds of everything read, in metres.</summary>
        public float minX, maxX, minZ, maxZ;

        public TsMapper(string gameDir, List<Mod> mods)
        {
            spielOrdner = gameDir;
        }

        public void Parse()
        {
            string pfad = Path.Combine(spielOrdner, Datei);
            if (!File.Exists(pfad)) return;
            foreach (string zeile in File.ReadLines(pfad))
            {
                string[] t = zeile.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0 || t[0].StartsWith("#")) continue;
                if (t[0] == "road" && t.Length == 5)
                {
                    var r = new TsRoadItem { X1 = Zahl(t[1]), Z1 = Zahl(t[2]), X2 = Zahl(t[3]), Z2 = Zahl(t[4]) };
                    Roads.Add(r);
                    Grenzen(r.X1, r.Z1);
                    Grenzen(r.X2, r.Z2);
                }
                else if ((t[0] == "city" || t[0] == "hidden") && t.Length >= 5)
                {
                    var c = new TsCityItem
                    {
                        Hidden = t[0] == "hidden",
                        City = new TsCity { Token = ScsToken.StringToToken(t[1]), Name = string.Join(" ", t.Skip(4)) },
                        X = Zahl(t[2]),
                        Z = Zahl(t[3]),
                    };
                    Cities.Add(c);
                    Grenzen(c.X, c.Z);
                }
                else throw new InvalidDataException("Unbekannte Zeile in " + Datei + ": " + zeile);
            }
        }

        private static float Zahl(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        private bool leer = true;

        private void Grenzen(float x, float z)
        {
            minX = leer ? x : System.Math.Min(minX, x);
            maxX = leer ? x : System.Math.Max(maxX, x);
            minZ = leer ? z : System.Math.Min(minZ, z);
            maxZ = leer ? z : System.Math.Max(maxZ, z);
            leer = false;
        }
    }
}
