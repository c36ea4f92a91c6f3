/*
 * Builds a straight weld bead between two posed panels, or returns null. It finds both panels and
 * their frames in the pose and picks one face plane per panel using the other panel's centre.
 * Those planes are intersected into a seam line, which is clipped to the overlap of both outlines
 * along it. A unit leg direction is derived per panel.
 */
using System;
using System.Linq;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

public static class WeldGeometry
{
    public static WeldBead? Compute(PbgState state, PoseSolver.Result pose, WeldBeadSpec w, double t)
    {
        var pa = state.FindPanel(w.PanelA);
        var pb = state.FindPanel(w.PanelB);
        if (pa == null || pb == null) return null;
        if (!pose.Frames.TryGetValue(pa.Id, out var fa) || !pose.Frames.TryGetValue(pb.Id, out var fb)) return null;

        Vec3 ca = Centre(fa, pa, t);
        Vec3 cb = Centre(fb, pb, t);
        var (pointA, normA) = CornerTools.Face(fa, t, cb, false);
        var (pointB, normB) = CornerTools.Face(fb, t, ca, false);

        var dir = Vec3.Cross(normA, normB);
        // Near-parallel faces give a near-zero cross product and no single intersection line.
        if (dir.Length < 1e-9) return null;
        double dotA = Vec3.Dot(normA, pointA), dotB = Vec3.Dot(normB, pointB);
        // This is the point on both planes n·x = d, using the unnormalised dir; e.g. nA=(1,0,0),
        // dA=2, nB=(0,1,0), dB=3 gives dir=(0,0,1) and x0=(2,3,0).
        var x0 = (Vec3.Cross(normB, dir) * dotA + Vec3.Cross(dir, normA) * dotB) / Vec3.Dot(dir, dir);
        dir = dir.Unit();

        (double lo, double hi) ExtentAlongSeam(Frame3 f, Panel p)
        {
            // Each outline vertex is placed at depth 0 in the panel frame and taken as a signed
            // distance from x0 along the seam.
            double cmin = p.Outline.Vertices.Min(v => Vec3.Dot(f.PointAt(v.Point, 0) - x0, dir));
            double cmax = p.Outline.Vertices.Max(v => Vec3.Dot(f.PointAt(v.Point, 0) - x0, dir));
            return (cmin, cmax);
        }
        var (aLo, aHi) = ExtentAlongSeam(fa, pa);
        var (bLo, bHi) = ExtentAlongSeam(fb, pb);
        // The bead spans only the shared range; e.g. A in [0,100] and B in [20,150] gives 20 to
        // 100.
        double lo = Math.Max(aLo, bLo), hi = Math.Min(aHi, bHi);
        if (hi - lo <= 1e-6) return null;

        Vec3 ToCorner(Vec3 c, Vec3 n)
        {
            var v = c - x0;
            // The vector from the seam to the centre, with its seam and normal components removed,
            // then normalised.
            return (v - dir * Vec3.Dot(v, dir) - n * Vec3.Dot(v, n)).Unit();
        }

        return new WeldBead
        {
            Id = w.Id, FeatureId = w.FeatureId, Size = w.Size, Symbol = w.Symbol,
            Start = x0 + dir * lo, End = x0 + dir * hi,
            LegA = ToCorner(Centre(fa, pa, t), normA),
            LegB = ToCorner(Centre(fb, pb, t), normB),
        };
    }

    private static Vec3 Centre(Frame3 f, Panel p, double t)
    {
        var (min, max) = p.Outline.BoundingBox();
        // This is the outline's bounding-box centre, moved to mid-thickness by -t/2 in frame
        // depth.
        return f.PointAt((min + max) / 2, -t / 2);
    }
}
