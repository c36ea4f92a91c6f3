// Stand-in for the Rhino SDK (RhinoCommon): triangulation of planar faces with holes (for meshing breps).
namespace Rhino.Geometry;

// Ear clipping; holes are bridged into the outer loop first.
internal static class PolygonTriangulator
{
    internal static List<(int, int, int)> Triangulate(List<Point2d> pts, List<int> loopSizes)
    {
        var loops = new List<List<int>>();
        int start = 0;
        foreach (int n in loopSizes) { loops.Add(Enumerable.Range(start, n).ToList()); start += n; }
        for (int i = 0; i < loops.Count; i++)
        {
            bool ccw = Area(pts, loops[i]) > 0;
            if ((i == 0) != ccw) loops[i].Reverse();
        }
        var poly = loops[0];
        foreach (var hole in loops.Skip(1).OrderByDescending(h => h.Max(i => pts[i].X)))
        {
            if (hole.Count < 3) continue;
            int mk = 0;
            for (int k = 1; k < hole.Count; k++) if (pts[hole[k]].X > pts[hole[mk]].X) mk = k;
            int m = hole[mk];
            int best = -1; double bestD = double.MaxValue;
            for (int k = 0; k < poly.Count; k++)
            {
                double d = pts[poly[k]].DistanceTo(pts[m]);
                if (d >= bestD || Crosses(pts, poly, pts[poly[k]], pts[m]) || Crosses(pts, hole, pts[poly[k]], pts[m])) continue;
                best = k; bestD = d;
            }
            if (best < 0) continue;
            var spliced = new List<int>();
            spliced.AddRange(poly.Take(best + 1));
            for (int k = 0; k <= hole.Count; k++) spliced.Add(hole[(mk + k) % hole.Count]);
            spliced.AddRange(poly.Skip(best));
            poly = spliced;
        }
        var tris = new List<(int, int, int)>();
        var ring = new List<int>(poly);
        int guard = ring.Count * ring.Count + 10;
        while (ring.Count > 3 && guard-- > 0)
        {
            bool clipped = false;
            for (int i = 0; i < ring.Count; i++)
            {
                int a = ring[(i + ring.Count - 1) % ring.Count], b = ring[i], c = ring[(i + 1) % ring.Count];
                if (Cross(pts[a], pts[b], pts[c]) <= 0) continue;
                bool empty = true;
                foreach (int q in ring)
                {
                    if (q == a || q == b || q == c || pts[q] == pts[a] || pts[q] == pts[b] || pts[q] == pts[c]) continue;
                    if (Inside(pts[q], pts[a], pts[b], pts[c])) { empty = false; break; }
                }
                if (!empty) continue;
                tris.Add((a, b, c));
                ring.RemoveAt(i);
                clipped = true;
                break;
            }
            if (!clipped)
            {
                // Degenerate leftovers (collinear runs): drop the flattest corner.
                int flat = Enumerable.Range(0, ring.Count).OrderBy(i => Math.Abs(Cross(pts[ring[(i + ring.Count - 1) % ring.Count]], pts[ring[i]], pts[ring[(i + 1) % ring.Count]]))).First();
                ring.RemoveAt(flat);
            }
        }
        if (ring.Count == 3 && Cross(pts[ring[0]], pts[ring[1]], pts[ring[2]]) > 0) tris.Add((ring[0], ring[1], ring[2]));
        return tris;
    }

    private static double Area(List<Point2d> pts, List<int> loop)
    {
        double a = 0;
        for (int i = 0; i < loop.Count; i++)
        {
            var p = pts[loop[i]]; var q = pts[loop[(i + 1) % loop.Count]];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }

    private static double Cross(Point2d a, Point2d b, Point2d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static bool Inside(Point2d p, Point2d a, Point2d b, Point2d c)
        => Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;

    // Whether the open segment p-q crosses an edge of the loop (edges touching p or q do not count).
    private static bool Crosses(List<Point2d> pts, List<int> loop, Point2d p, Point2d q)
    {
        for (int i = 0; i < loop.Count; i++)
        {
            var a = pts[loop[i]]; var b = pts[loop[(i + 1) % loop.Count]];
            if (a == p || a == q || b == p || b == q) continue;
            double d1 = Cross(p, q, a), d2 = Cross(p, q, b), d3 = Cross(a, b, p), d4 = Cross(a, b, q);
            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        }
        return false;
    }
}
