namespace ObnoRix.Utils;

using System;
using System.Collections.Generic;
using Rhino.Geometry;

/// <summary>Rhino-typed mapping for the pure trace output. Image → plane via <code>plane.PointAt(x*scale, y*scale)</code>; the Y-flip is the plane's own. Knots scale with the points.</summary>
public static class ImageTraceRhino
{
    /// <summary>A contour becomes a Line / PolylineCurve / NurbsCurve, or a PolyCurve when its pieces mix degrees (corners present).</summary>
    public static Curve? ToCurve(TracedContour contour, Plane plane, double scale)
    {
        var list = new List<Curve>(contour.Pieces.Count);
        bool allLine = true;
        foreach (var p in contour.Pieces)
        {
            var c = ToCurve(p, plane, scale);
            if (c is null) continue;
            list.Add(c);
            allLine &= p.Degree == 1;
        }
        if (list.Count == 0) return null;
        if (list.Count == 1) return list[0];
        if (allLine)
        {
            // An all-line contour becomes one polyline: the first start point, then each end point
            // in order.
            var pts = new List<Point3d>(list.Count + 1) { list[0].PointAtStart };
            foreach (var c in list) pts.Add(c.PointAtEnd);
            return new PolylineCurve(pts);
        }
        var pc = new PolyCurve();
        foreach (var c in list) pc.Append(c);
        return pc;
    }

    /// <summary>A single traced piece as a Rhino Line or NurbsCurve.</summary>
    public static Curve? ToCurve(TraceSpline piece, Plane plane, double scale)
    {
        // Copy the NURBS data straight into a NurbsCurve; image px and knots both map by scale.
        piece.GetNurbs(out var cvs, out var knots);
        if (piece.Degree == 1)
            return new LineCurve(Map(cvs[0], plane, scale), Map(cvs[1], plane, scale));
        // Non-rational degree-3 curve of order 4; the CV count sets the knot count Rhino expects,
        // which GetNurbs already matches.
        var c = new NurbsCurve(3, false, 4, cvs.Length);
        for (int i = 0; i < cvs.Length; i++)
            c.Points.SetPoint(i, Map(cvs[i], plane, scale));
        for (int i = 0; i < knots.Length; i++)
            c.Knots[i] = knots[i] * scale;
        return c;
    }

    /// <summary>Image point → plane 3D point via the plane's own basis (preserves handedness; the Y-flip is the plane's).</summary>
    public static Point3d Map(TraceVec p, Plane plane, double scale) =>
        plane.PointAt(p.X * scale, p.Y * scale);
}
