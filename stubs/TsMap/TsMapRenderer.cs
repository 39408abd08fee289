/*
 * STAND-IN for the renderer of ts-map (not served by any package registry). It draws what the
 * stand-in TsMapper read with System.Drawing: the background, then every road as a line.
 */
#nullable disable
using System;
using System.Drawing;

namespace TsMap
{
    [Flags]
    public enum RenderFlags
    {
        Prefabs = 1,
        Roads = 2,
        MapAreas = 4,
        FerryConnections = 8,
    }

    /// <summary>Stand-in: the brushes the map is drawn with.</summary>
    public class MapPalette
    {
        public Brush Background { get; set; }
        public Brush Road { get; set; }
        public Brush PrefabRoad { get; set; }
        public Brush PrefabLight { get; set; }
        public Brush PrefabDark { get; set; }
        public Brush PrefabGreen { get; set; }
        public Brush FerryLines { get; set; }
        public Brush CityName { get; set; }
        public Brush Error { get; set; }
    }

    public class TsMapRenderer
    {
        /// <summary>Width of a drawn road in metres.</summary>
        private const float Strassenbreite = 10;

        private readonly TsMapper mapper;

        public TsMapRenderer(TsMapper mapper)
        {
            this.mapper = mapper;
        }

        /// <summary>
        /// Draws into clip; a world point p lands on pixel (p - startPoint) * scale, scale in pixels
        /// per metre.
        /// </summary>
        public void Render(Graphics g, Rectangle clip, float scale, PointF startPoint, MapPalette palette,
            RenderFlags flags)
        {
            g.FillRectangle(palette.Background, clip);
            if (!flags.HasFlag(RenderFlags.Roads)) return;
            using var stift = new Pen(palette.Road, Math.Max(1, Strassenbreite * scale));
            g.SetClip(clip);
            foreach (var r in mapper.Roads)
                g.DrawLine(stift, (r.X1 - startPoint.X) * scale, (r.Z1 - startPoint.Y) * scale,
                    (r.X2 - startPoint.X) * scale, (r.Z2 - startPoint.Y) * scale);
        }
    }
}
