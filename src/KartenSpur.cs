/*
 * The minimap's view of the world: keeps the truck's position, heading and driven track, and
 * projects world points (metres) onto the map canvas with the truck fixed at (cx, cy) and its
 * driving direction pointing up. All projections share one scale.
 */
using System.Windows;
using System.Windows.Media;

namespace Ets2Overlay;

/// <summary>Spur und Blickwinkel der Minimap.</summary>
public class KartenSpur
{
    /// <summary>Maßstab der Minimap: Meter pro Einheit der Karten-Fläche.</summary>
    private const double Massstab = 3;
    /// <summary>Ein neuer Spurpunkt nach so vielen Metern.</summary>
    private const double Abstand = 5;
    /// <summary>Weiter als das in einem Takt (Fähre, Teleport): neue Spur.</summary>
    private const double Sprung = 150;
    private const int MaxPunkte = 600;

    private readonly List<Point> spur = [];
    private double x, z, winkel;

    /// <summary>Fahrtrichtung als Bruchteil einer Umdrehung (0 = Richtung -z, gegen den Uhrzeigersinn).</summary>
    public void Richtung(double heading) => winkel = heading * 360;

    /// <summary>Neue Position; alle paar Meter ein Spurpunkt, nach einem Sprung eine neue Spur.</summary>
    public void Punkt(double wx, double wz)
    {
        var p = new Point(wx, wz);
        if ((p - new Point(x, z)).Length > Sprung) spur.Clear();
        x = wx;
        z = wz;
        if (spur.Count == 0 || (p - spur[^1]).Length >= Abstand) spur.Add(p);
        if (spur.Count > MaxPunkte) spur.RemoveAt(0);
    }

    /// <summary>Welt (Meter) → Karten-Fläche: LKW auf (cx, cy), Fahrtrichtung nach oben.</summary>
    private Matrix Welt(double cx, double cy)
    {
        var m = new Matrix();
        m.Translate(-x, -z);
        m.Scale(1 / Massstab, 1 / Massstab);
        m.Rotate(winkel);
        m.Translate(cx, cy);
        return m;
    }

    public Point BildPunkt(double wx, double wz, double cx, double cy) => Welt(cx, cy).Transform(new Point(wx, wz));

    public PointCollection Spur(double cx, double cy)
    {
        Matrix m = Welt(cx, cy);
        var punkte = new PointCollection(spur.Select(m.Transform));
        punkte.Freeze();
        return punkte;
    }

    /// <summary>Legt die Kachel-Fläche (Pixel px, pz = Welt x0 + px·mpp, z0 + pz·mpp) auf die Minimap.</summary>
    public Matrix KartenMatrix(double x0, double z0, double mpp, double cx, double cy)
    {
        var m = new Matrix(mpp, 0, 0, mpp, x0, z0);
        m.Append(Welt(cx, cy));
        return m;
    }

    /// <summary>Gitterlinien alle abstand Meter, fest in der Welt, über die ganze Fläche.</summary>
    public Geometry Gitter(double cx, double cy, double breite, double hoehe, double abstand)
    {
        // Radius in metres of a circle around the truck that covers the whole canvas at any heading.
        double r = Math.Sqrt(Math.Pow(Math.Max(cx, breite - cx), 2) + Math.Pow(Math.Max(cy, hoehe - cy), 2)) * Massstab;
        Matrix m = Welt(cx, cy);
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
            for (double k = Math.Floor((-r) / abstand) * abstand; k <= r + abstand; k += abstand)
            {
                double gx = Math.Floor(x / abstand) * abstand + k, gz = Math.Floor(z / abstand) * abstand + k;
                ctx.BeginFigure(m.Transform(new Point(gx, z - r)), false, false);
                ctx.LineTo(m.Transform(new Point(gx, z + r)), true, false);
                ctx.BeginFigure(m.Transform(new Point(x - r, gz)), false, false);
                ctx.LineTo(m.Transform(new Point(x + r, gz)), true, false);
            }
        g.Freeze();
        return g;
    }
}
