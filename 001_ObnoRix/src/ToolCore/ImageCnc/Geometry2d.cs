/*
 * Measures cut contours on the panel: perimeter, shortest edge, whether a contour crosses itself,
 * the clear gap between two contours and where the cutter enters. Public methods dispatch on the
 * concrete CncCircle or CncPolygon type. They share three private helpers: a point-to-segment
 * distance, an even-odd point-in-polygon test and an orientation-based segment crossing test.
 * Every polygon is treated as closed, with an edge from the last vertex back to the first.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.ImageCnc;

/// <summary>Plane geometry of cut contours: lengths, distances, self-intersection.</summary>
public static class Geometry2d
{
    public static double Perimeter(CncPrimitive primitive)
    {
        // A primitive that is neither a circle nor a polygon has perimeter 0; a polygon's loop
        // includes the closing edge, and an empty polygon sums to 0.
        if (primitive is CncCircle circle) return 2.0 * Math.PI * circle.RadiusMm;
        if (primitive is CncPolygon polygon)
        {
            double length = 0;
            var p = polygon.Points;
            for (int i = 0; i < p.Count; i++) length += Math.Sqrt(DistanceSquared(p[i], p[(i + 1) % p.Count]));
            return length;
        }
        return 0;
    }

    /// <summary>True when two edges of the closed contour that do not share a vertex cross or touch.</summary>
    public static bool HasSelfIntersection(IReadOnlyList<Point2d> points)
    {
        int n = points.Count;
        // With fewer than four vertices every pair of edges shares a vertex, so there is nothing
        // to test.
        if (n < 4) return false;
        for (int i = 0; i < n; i++)
        {
            Point2d a = points[i], b = points[(i + 1) % n];
            // Starting j after i tests each unordered edge pair once.
            for (int j = i + 1; j < n; j++)
            {
                // Neighbouring edges share a vertex and are not tested.
                if (j == i + 1 || (i == 0 && j == n - 1)) continue;
                if (SegmentsIntersect(a, b, points[j], points[(j + 1) % n])) return true;
            }
        }
        return false;
    }

    /// <summary>Shortest edge of the closed contour, the closing edge included.</summary>
    public static double MinimumSegmentLength(IReadOnlyList<Point2d> points)
    {
        // An empty list leaves the result at positive infinity.
        double shortest = double.PositiveInfinity;
        for (int i = 0; i < points.Count; i++)
            shortest = Math.Min(shortest, Math.Sqrt(DistanceSquared(points[i], points[(i + 1) % points.Count])));
        return shortest;
    }

    /// <summary>Clear distance between two cutouts; 0 when they touch, overlap or one holds the other.</summary>
    public static double MinimumDistance(CncPrimitive a, CncPrimitive b)
    {
        // Circle pair: centre distance minus both radii, clamped to 0 when the discs overlap; e.g.
        // centres 10 mm apart with radii 3 and 4 leave a 3 mm web.
        if (a is CncCircle ca && b is CncCircle cb)
            return Math.Max(0.0, Math.Sqrt(DistanceSquared(ca.Center, cb.Center)) - ca.RadiusMm - cb.RadiusMm);
        if (a is CncCircle c1 && b is CncPolygon p1) return CirclePolygon(c1, p1);
        if (a is CncPolygon p2 && b is CncCircle c2) return CirclePolygon(c2, p2);
        if (a is CncPolygon pa && b is CncPolygon pb)
        {
            var A = pa.Points;
            var B = pb.Points;
            // A polygon without vertices has no edges, so the gap is reported as infinite rather
            // than 0.
            if (A.Count == 0 || B.Count == 0) return double.PositiveInfinity;
            // Testing one vertex of each catches full containment, which the edge loop alone would
            // report as a positive gap.
            if (Contains(A, B[0]) || Contains(B, A[0])) return 0;
            double best = double.PositiveInfinity;
            for (int i = 0; i < A.Count; i++)
            {
                Point2d a0 = A[i], a1 = A[(i + 1) % A.Count];
                for (int j = 0; j < B.Count; j++)
                {
                    Point2d b0 = B[j], b1 = B[(j + 1) % B.Count];
                    // Any crossing or touching edge pair means there is no gap, so the search
                    // stops early.
                    if (SegmentsIntersect(a0, a1, b0, b1)) return 0;
                    // For two segments that do not cross, the shortest distance lies at an
                    // endpoint of one of them, so four point-to-segment checks cover the pair.
                    best = Math.Min(best, Math.Min(
                        Math.Min(PointSegment(a0, b0, b1), PointSegment(a1, b0, b1)),
                        Math.Min(PointSegment(b0, a0, a1), PointSegment(b1, a0, a1))));
                }
            }
            return best;
        }
        return double.PositiveInfinity;
    }

    /// <summary>Where the cutter pierces the contour: the rightmost point of a circle, the first vertex of a polygon.</summary>
    public static Point2d EntryPoint(CncPrimitive primitive)
    {
        if (primitive is CncCircle circle) return new Point2d(circle.Center.X + circle.RadiusMm, circle.Center.Y);
        if (primitive is CncPolygon polygon && polygon.Points.Count > 0) return polygon.Points[0];
        // Empty polygons and any other primitive type fall back to the centre.
        return primitive.Center;
    }

    public static double DistanceSquared(Point2d a, Point2d b)
    {
        double dx = a.X - b.X, dy = a.Y - b.Y;
        return dx * dx + dy * dy;
    }

    private static double CirclePolygon(CncCircle circle, CncPolygon polygon)
    {
        var p = polygon.Points;
        if (p.Count == 0) return double.PositiveInfinity;
        // A circle centre inside the polygon means the shapes overlap.
        if (Contains(p, circle.Center)) return 0;
        double best = double.PositiveInfinity;
        for (int i = 0; i < p.Count; i++) best = Math.Min(best, PointSegment(circle.Center, p[i], p[(i + 1) % p.Count]));
        // The polygon may also lie wholly inside the circle.
        return Math.Max(0.0, best - circle.RadiusMm);
    }

    private static double PointSegment(Point2d p, Point2d a, Point2d b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double length2 = dx * dx + dy * dy;
        // t is the projection of p onto the segment as a fraction of its length, clamped to [0,1]
        // so the nearest point stays on the segment; a zero-length segment uses endpoint a.
        // Example: p (1,1), a (0,0), b (2,0) gives t 0.5, nearest point (1,0), distance 1.
        double t = length2 > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length2 : 0;
        t = Math.Max(0, Math.Min(1, t));
        return Math.Sqrt(DistanceSquared(p, new Point2d(a.X + t * dx, a.Y + t * dy)));
    }

    private static bool Contains(IReadOnlyList<Point2d> polygon, Point2d p)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            Point2d a = polygon[i], b = polygon[j];
            // Ray cast towards +X: each edge straddling p's height that crosses to the right of p
            // flips the result, so an odd count means inside. The straddle test guarantees a.Y
            // differs from b.Y before the division runs.
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    private static bool SegmentsIntersect(Point2d a, Point2d b, Point2d c, Point2d d)
    {
        // d1 and d2 give the side of line cd on which a and b lie; d3 and d4 give the side of line
        // ab for c and d.
        double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        // Without a proper crossing, an endpoint that is exactly collinear and inside the other
        // segment's box counts as touching; the zero tests are exact, so nearly collinear points
        // do not qualify.
        return (d1 == 0 && OnSegment(c, d, a)) || (d2 == 0 && OnSegment(c, d, b))
            || (d3 == 0 && OnSegment(a, b, c)) || (d4 == 0 && OnSegment(a, b, d));
    }

    private static double Cross(Point2d o, Point2d a, Point2d b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>
    /// Checks the bounding box only; each caller pairs it with a zero cross product, so the point
    /// is also on the line.
    /// </summary>
    private static bool OnSegment(Point2d a, Point2d b, Point2d p) =>
        Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) && Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);
}
