/*
 * Frozen geometry for the speedometer: open circular arcs and the scale ticks along them. Angles
 * are in degrees, 0 pointing right and growing clockwise on screen, so 135 is lower left.
 */
using System.Windows;
using System.Windows.Media;

namespace Ets2Overlay;

/// <summary>Geometrie für den Tacho.</summary>
public static class Zeichnen
{
    private static Point Punkt(double cx, double cy, double r, double grad) =>
        new(cx + r * Math.Cos(grad * Math.PI / 180), cy + r * Math.Sin(grad * Math.PI / 180));

    /// <summary>Offener Bogen um (cx, cy) mit Radius r, ab start über winkel Grad im Uhrzeigersinn.</summary>
    public static Geometry Bogen(double cx, double cy, double r, double start, double winkel)
    {
        if (winkel <= 0) return Geometry.Empty;
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            ctx.BeginFigure(Punkt(cx, cy, r, start), false, false);
            ctx.ArcTo(Punkt(cx, cy, r, start + winkel), new Size(r, r), 0, winkel > 180,
                SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Skalenstriche auf dem Bogen: teile Abschnitte mit langen Strichen (r1 bis r3) an jeder
    /// Marke samt beiden Enden, jeder Abschnitt in unter Teile mit kurzen Strichen (r2 bis r3).
    /// </summary>
    public static Geometry Striche(double cx, double cy, double r1, double r2, double r3,
        double start, double winkel, int teile, int unter)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
            for (int i = 0; i <= teile * unter; i++)
            {
                double a = start + winkel * i / (teile * unter);
                ctx.BeginFigure(Punkt(cx, cy, i % unter == 0 ? r1 : r2, a), false, false);
                ctx.LineTo(Punkt(cx, cy, r3, a), true, false);
            }
        g.Freeze();
        return g;
    }
}
