using System;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>Maps a 3-D point on a folded part back to a tagged panel edge. Checks each panel's
/// outline in the panel frame at offset 0 and −t; the nearest candidate within the maximum
/// distance wins.</summary>
public static class EdgeLocator
{
    /// <summary>
    /// Used is never set here. It defaults to false.
    /// </summary>
    public sealed class Hit
    {
        public string Tag { get; set; } = "";
        public string PanelId { get; set; } = "";
        public double Distance { get; set; }
        public bool Used { get; set; }
    }

    /// <summary>
    /// Only tagged straight segments are candidates. Each one is tested on both sheet faces, offset
    /// 0 and −t.
    /// </summary>
    public static Hit Nearest(RegenResult result, Vec3 point, double thickness, double maxDistance)
    {
        if (result.Folded == null)
            return null;
        Hit best = null;
        foreach (Panel panel in result.State.Panels)
        {
            // Panels without a folded frame are skipped.
            if (!result.Folded.Frames.TryGetValue(panel.Id, out Frame3 frame))
                continue;
            foreach (LoopSegment seg in panel.Outline.Segments())
            {
                if (seg.IsArc || string.IsNullOrEmpty(seg.Tag))
                    continue;
                foreach (double off in new[] { 0.0, -thickness })
                {
                    double d = DistanceToSegment(point,
                        frame.PointAt(seg.Start, off), frame.PointAt(seg.End, off));
                    // Strict less-than keeps the first candidate when two tie at the same
                    // distance.
                    if (d <= maxDistance && (best == null || d < best.Distance))
                        best = new Hit { Tag = seg.Tag, PanelId = panel.Id, Distance = d };
                }
            }
        }
        // Null if nothing is within maxDistance or there is no folded result.
        return best;
    }

    private static double DistanceToSegment(Vec3 p, Vec3 a, Vec3 b)
    {
        Vec3 ab = b - a;
        double l2 = Vec3.Dot(ab, ab);
        // The projection is clamped to the segment. A zero-length segment measures to a.
        double t = l2 > 0 ? Math.Max(0, Math.Min(1, Vec3.Dot(p - a, ab) / l2)) : 0;
        return Vec3.Distance(p, a + ab * t);
    }
}
