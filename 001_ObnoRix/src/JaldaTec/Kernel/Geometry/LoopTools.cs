using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaTec.Kernel.Geometry;

/// <summary>
/// Operaciones topológicas sobre polilíneas cerradas con bulge: fusión de segmentos
/// colineales/co-tangentes adyacentes y detección/reconstrucción de círculos.
/// </summary>
public static class LoopTools
{
    /// <summary>
    /// Fusiona segmentos adyacentes fusionables: dos rectas colineales (mismo tag) o dos arcos
    /// co-tangente con igual centro/radio y mismo sentido. El resultado preserva la orientación y
    /// el tag. La lista devuelta describe el mismo recorrido cerrado con (posiblemente) menos
    /// segmentos; un círculo completo troceado en 4 cuadrantes se reduce a sus 2 vértices.
    /// </summary>
    public static List<LoopVertex> MergeSegments(List<LoopSegment> segs, double tol, bool requireSameTag)
    {
        // Return early on an empty list, because IsFullCircle reads segs[0] and would throw.
        if (segs.Count == 0) return new List<LoopVertex>();

        // ¿Todo el bucle es un único círculo representado como arcos?
        if (IsFullCircle(segs, tol, requireSameTag, out var c, out var r, out var ccw, out var tag))
        {
            // A bulge of ±1 is a half circle, so two half-circle vertices rebuild the whole
            // circle. Positive means counter-clockwise.
            double bulge = ccw ? 1.0 : -1.0;
            var p0 = segs[0].Start;
            // This is the point on the circle directly across from p0 (2c − p0). For c=(0,0) and
            // p0=(3,0) it gives (-3,0).
            var opposite = c * 2 - p0;
            return new List<LoopVertex>
            {
                new LoopVertex(p0, bulge, tag),
                new LoopVertex(opposite, bulge, tag),
            };
        }

        var work = new List<LoopSegment>(segs);
        bool mergedAny = true;
        // Stop at two segments, so a loop never collapses below two vertices.
        while (mergedAny && work.Count > 2)
        {
            mergedAny = false;
            for (int i = 0; i < work.Count && work.Count > 2; i++)
            {
                // The index wraps around, so the last segment can merge with the first one.
                int j = (i + 1) % work.Count;
                var a = work[i]; var b = work[j];
                if (requireSameTag && a.Tag != b.Tag) continue;
                var merged = TryMerge(a, b, tol);
                if (merged is null) continue;
                work[i] = merged.Value;
                work.RemoveAt(j);
                // When j wrapped to 0, removing it moves every item down one place, so i is moved
                // back to stay on the merged segment.
                if (j < i) i--;
                mergedAny = true;
            }
        }
        return work.Select(s => new LoopVertex(s.Start, s.Bulge, s.Tag)).ToList();
    }

    /// <summary>Versión <see cref="Loop2"/> de <see cref="MergeSegments"/>.</summary>
    public static Loop2 Merge(Loop2 loop, double tol = 1e-6, bool requireSameTag = false)
        => new Loop2(MergeSegments(loop.Segments().ToList(), tol, requireSameTag));

    private static LoopSegment? TryMerge(in LoopSegment a, in LoopSegment b, double tol)
    {
        if (!a.IsArc && !b.IsArc)
        {
            // Colineal: misma dirección y mismo pivote.
            var da = a.End - a.Start;
            var db = b.End - b.Start;
            // Segments that run the opposite way (backtracking) are never merged, even when they
            // lie on one line.
            if (Vec2.Dot(da, db) <= 0) return null;
            // This measures how far b.End sits from the line through a. The allowed gap is ten
            // times tighter than tol.
            double cross = Math.Abs(Vec2.Cross(da.Unit(), (b.End - a.Start)));
            if (cross > tol * 0.1) return null;
            return new LoopSegment(a.Start, b.End, 0, a.Tag);
        }
        if (a.IsArc && b.IsArc && Math.Sign(a.SweepAngle) == Math.Sign(b.SweepAngle))
        {
            if (!a.Center.EpsilonEquals(b.Center, tol) || Math.Abs(a.Radius - b.Radius) > tol) return null;
            double sweep = a.SweepAngle + b.SweepAngle;
            // A merged arc may not pass about half a turn, which keeps |bulge| near 1 or less.
            if (Math.Abs(sweep) > 3.141592654589793) return null;
            // Bulge is tan(sweep/4). Two quarter arcs give sweep π, so tan(π/4) = 1.
            double bulge = Math.Tan(sweep / 4.0);
            return new LoopSegment(a.Start, b.End, bulge, a.Tag);
        }
        return null;
    }

    private static bool IsFullCircle(List<LoopSegment> segs, double tol, bool requireSameTag,
        out Vec2 c, out double r, out bool ccw, out string? tag)
    {
        c = Vec2.Zero; r = 0; ccw = true; tag = segs[0].Tag;
        if (segs.Count < 2 || segs.Any(s => !s.IsArc)) return false;
        c = segs[0].Center; r = segs[0].Radius;
        double totalSweep = 0;
        foreach (var s in segs)
        {
            if (!s.Center.EpsilonEquals(c, tol) || Math.Abs(s.Radius - r) > tol) return false;
            if (requireSameTag && s.Tag != tag) return false;
            totalSweep += s.SweepAngle;
        }
        // The arcs must add up to one full turn, within 1e-6 rad, in either direction.
        if (Math.Abs(Math.Abs(totalSweep) - Math.PI * 2) > 1e-6) return false;
        ccw = totalSweep > 0;
        // Two segments that are already half circles return false here. The merge loop then leaves
        // them unchanged.
        return segs.Count > 2 || Math.Abs(Math.Abs(segs[0].Bulge) - 1.0) > 1e-12;
    }
}
