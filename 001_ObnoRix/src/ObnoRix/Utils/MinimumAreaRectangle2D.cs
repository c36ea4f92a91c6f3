using System;
using System.Collections.Generic;

namespace ObnoRix.Utils;

/// <summary>
/// Smallest-area enclosing rectangle of a planar point set: convex hull (monotone chain), then
/// rotating calipers over the hull edges, since the best rectangle has one side on a hull edge.
/// </summary>
internal static class MinimumAreaRectangle2D
{
    internal readonly struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    /// <summary>
    /// Width is measured along <see cref="Axis"/> (a unit direction), Height along its left
    /// perpendicular (-Axis.Y, Axis.X); Width ≥ Height.
    /// </summary>
    internal sealed record Solution(double Area, double Width, double Height, Point Center, Point Axis, int HullCount);

    public static Solution Solve(List<Point> points) => Solve(points, 0);

    /// <summary>
    /// Rectangles whose areas differ by no more than <paramref name="orientationTieTolerance"/>
    /// (relative to the smaller) count as equal; of those, the one whose axis is nearest the X
    /// direction is taken, so the result does not depend on where the hull starts.
    /// </summary>
    public static Solution Solve(List<Point> points, double orientationTieTolerance)
    {
        var hull = ConvexHull(points);
        if (hull.Count == 0) return new Solution(0, 0, 0, new Point(0, 0), new Point(1, 0), 0);
        var tie = double.IsFinite(orientationTieTolerance) && orientationTieTolerance > 0 ? orientationTieTolerance : 0;

        // The X direction is the fallback for a single point, whose hull has no edges.
        Solution best = Fit(hull, 1, 0);
        bool first = hull.Count == 1;
        for (int i = 0; i < hull.Count && hull.Count > 1; i++)
        {
            var a = hull[i];
            var b = hull[(i + 1) % hull.Count];
            double dx = b.X - a.X, dy = b.Y - a.Y, length = Math.Sqrt(dx * dx + dy * dy);
            if (length == 0) continue;
            var candidate = Fit(hull, dx / length, dy / length);
            if (!first) { best = candidate; first = true; continue; }
            double limit = tie * Math.Min(best.Area, candidate.Area);
            if (candidate.Area < best.Area - limit
                || (candidate.Area <= best.Area + limit && AngleToX(candidate.Axis) < AngleToX(best.Axis)))
                best = candidate;
        }
        return best;
    }

    /// <summary>Rectangle with one side along (ux, uy), a unit vector.</summary>
    private static Solution Fit(List<Point> hull, double ux, double uy)
    {
        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        foreach (var p in hull)
        {
            double pu = p.X * ux + p.Y * uy;
            double pv = -p.X * uy + p.Y * ux;
            minU = Math.Min(minU, pu); maxU = Math.Max(maxU, pu);
            minV = Math.Min(minV, pv); maxV = Math.Max(maxV, pv);
        }
        double cu = 0.5 * (minU + maxU), cv = 0.5 * (minV + maxV);
        var center = new Point(cu * ux - cv * uy, cu * uy + cv * ux);
        double spanU = maxU - minU, spanV = maxV - minV;
        // The axis follows the longer side and points to +X (or +Y when vertical).
        double ax = ux, ay = uy;
        if (spanU < spanV) { (ax, ay) = (-uy, ux); (spanU, spanV) = (spanV, spanU); }
        if (ax < 0 || (ax == 0 && ay < 0)) { ax = -ax; ay = -ay; }
        return new Solution(spanU * spanV, spanU, spanV, center, new Point(ax, ay), hull.Count);
    }

    private static double AngleToX(Point axis) => Math.Abs(Math.Atan2(axis.Y, axis.X));

    /// <summary>Andrew's monotone chain, counter-clockwise, without repeated or collinear points.</summary>
    private static List<Point> ConvexHull(List<Point> points)
    {
        var sorted = new List<Point>(points);
        sorted.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
        var unique = new List<Point>(sorted.Count);
        foreach (var p in sorted)
            if (unique.Count == 0 || unique[^1].X != p.X || unique[^1].Y != p.Y) unique.Add(p);
        if (unique.Count < 3) return unique;

        var hull = new Point[2 * unique.Count];
        int k = 0;
        for (int i = 0; i < unique.Count; i++)
        {
            while (k >= 2 && Cross(hull[k - 2], hull[k - 1], unique[i]) <= 0) k--;
            hull[k++] = unique[i];
        }
        for (int i = unique.Count - 2, lower = k + 1; i >= 0; i--)
        {
            while (k >= lower && Cross(hull[k - 2], hull[k - 1], unique[i]) <= 0) k--;
            hull[k++] = unique[i];
        }
        // The last point repeats the first.
        var result = new List<Point>(k - 1);
        for (int i = 0; i < k - 1; i++) result.Add(hull[i]);
        return result;
    }

    private static double Cross(Point o, Point a, Point b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
}
