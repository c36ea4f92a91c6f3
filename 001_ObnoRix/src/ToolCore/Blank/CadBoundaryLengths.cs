/*
 * Measures each boundary edge of a mesh, keyed by its sorted vertex pair, by preferring an exact
 * feature-curve arc length and falling back to the shorter way along a closed boundary loop of a
 * CAD mesh. Measure walks the boundary edges once and tries the curves in list order. If no curve
 * gives a length, it asks a LoopIndex built up front from the CAD mesh; edges neither source can
 * measure are counted as unmatched and left out of the dictionary. LoopIndex stores each closed
 * loop as points plus cumulative arc lengths. It hashes the loop segments into a uniform grid, so
 * a point is located by testing only the segments in neighbouring cells.
 */
using System;
using System.Collections.Generic;
using ToolCore.Blank;

namespace ToolCore.Blank;

/// <summary>
/// Boundary edge lengths of a mesh, measured on exact feature curves or on a CAD mesh.
/// </summary>
public static class CadBoundaryLengths
{
    /// <summary>
    /// Uses exact arc lengths of the feature curves where a curve joins both ends of a boundary edge.
    /// Other edges fall back to the boundary polylines of the CAD mesh.
    /// </summary>
    public static Dictionary<(int A, int B), double> Measure(
        TriMesh mesh,
        TriMesh cadMesh,
        IReadOnlyList<IFeatureCurveReference> exactCurves,
        double toleranceMm,
        out CadBoundaryLengthReport report)
    {
        // The report and the dictionary are created before the guard, so callers always get
        // non-null outputs; a null mesh, or a NaN, zero, negative or infinite tolerance, returns
        // an empty dictionary.
        report = new CadBoundaryLengthReport();
        var lengths = new Dictionary<(int, int), double>();
        if (mesh == null || !(toleranceMm > 0) || double.IsInfinity(toleranceMm))
            return lengths;

        // Exact curve lengths first, CAD boundary polylines only as fallback.
        var lengthCurves = new List<IFeatureCurveLength>();
        // Only curves implementing IFeatureCurveLength can measure a length; any other curve
        // reference is skipped without notice.
        if (exactCurves != null)
            foreach (var curve in exactCurves)
                if (curve is IFeatureCurveLength exact)
                    lengthCurves.Add(exact);

        // This is null when there is no CAD mesh or when the CAD mesh has no closed boundary loop;
        // every edge not measured by a curve then counts as Unmatched.
        var polylines = cadMesh == null ? null : LoopIndex.Build(cadMesh, toleranceMm);
        foreach (var edge in mesh.BoundaryEdges())
        {
            int a = edge.Item1, b = edge.Item2;
            report.BoundaryEdges++;
            // Sorting the pair gives (7,3) and (3,7) the same entry, so a boundary edge met twice
            // overwrites rather than duplicates.
            var key = a < b ? (a, b) : (b, a);
            var pa = mesh.Final[a];
            var pb = mesh.Final[b];
            bool measured = false;
            foreach (var curve in lengthCurves)
            {
                try
                {
                    // The first curve returning a positive, finite length wins; NaN fails the > 0
                    // test. A curve that throws is ignored and the next one tried, while
                    // cancellation still propagates.
                    if (curve.TryLengthBetween(pa, pb, toleranceMm, out double exactLength) &&
                        exactLength > 0 && !double.IsInfinity(exactLength))
                    {
                        lengths[key] = exactLength;
                        report.ExactCurve++;
                        measured = true;
                        break;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException) { }
            }
            if (measured) continue;

            if (polylines != null && polylines.TryLength(pa, pb, out double polylineLength))
            {
                lengths[key] = polylineLength;
                report.CadPolyline++;
            }
            else
                report.Unmatched++;
        }
        return lengths;
    }

    private sealed class LoopIndex
    {
        private readonly List<V3[]> _points = new List<V3[]>();
        private readonly List<double[]> _arc = new List<double[]>();
        private readonly Dictionary<(long X, long Y, long Z), List<(int Loop, int Segment)>> _cells =
            new Dictionary<(long X, long Y, long Z), List<(int Loop, int Segment)>>();
        private double _cell;
        private double _tolerance;

        public static LoopIndex Build(TriMesh cad, double tolerance)
        {
            // Counts how many triangles use each undirected edge; a count of exactly 1 marks a
            // boundary edge.
            var counts = new Dictionary<(int A, int B), int>();
            foreach (var tri in cad.Triangles)
                foreach (var edge in new[] { (tri.A, tri.B), (tri.B, tri.C), (tri.C, tri.A) })
                {
                    var key = edge.Item1 < edge.Item2 ? (edge.Item1, edge.Item2) : (edge.Item2, edge.Item1);
                    counts[key] = counts.TryGetValue(key, out int c) ? c + 1 : 1;
                }

            var next = new Dictionary<int, int>();
            var conflicts = new HashSet<int>();
            foreach (var tri in cad.Triangles)
                foreach (var edge in new[] { (tri.A, tri.B), (tri.B, tri.C), (tri.C, tri.A) })
                {
                    var key = edge.Item1 < edge.Item2 ? (edge.Item1, edge.Item2) : (edge.Item2, edge.Item1);
                    if (counts[key] != 1) continue;
                    // next keeps each boundary edge in its triangle's winding direction, so walks
                    // follow that orientation. A vertex with a second outgoing boundary edge keeps
                    // its first successor but is marked conflicting, and any walk reaching it
                    // stops.
                    if (next.ContainsKey(edge.Item1)) conflicts.Add(edge.Item1);
                    else next[edge.Item1] = edge.Item2;
                }

            var index = new LoopIndex { _tolerance = tolerance };
            var used = new HashSet<int>();
            double perimeter = 0;
            int segments = 0;
            foreach (int start in next.Keys)
            {
                if (used.Contains(start)) continue;
                var vertices = new List<int>();
                int current = start;
                bool closed = false;
                // The bound guarantees termination. A walk also ends at a conflict, a dead end, an
                // already used vertex, or back at start. Vertices of open walks stay in used, so
                // they never seed another walk.
                while (vertices.Count <= next.Count)
                {
                    if (conflicts.Contains(current)) break;
                    vertices.Add(current);
                    used.Add(current);
                    if (!next.TryGetValue(current, out int following)) break;
                    if (following == start) { closed = true; break; }
                    if (used.Contains(following)) break;
                    current = following;
                }
                // Only closed loops with at least three vertices are indexed; open chains and
                // pinched loops are dropped.
                if (!closed || vertices.Count < 3) continue;

                var points = new V3[vertices.Count];
                // arc[i] is the distance from vertex 0 to vertex i along the loop, and the extra
                // last entry is the full perimeter including the closing segment; a square of side
                // 2 gives 0, 2, 4, 6, 8.
                var arc = new double[vertices.Count + 1];
                for (int i = 0; i < vertices.Count; i++) points[i] = cad.Final[vertices[i]];
                for (int i = 0; i < vertices.Count; i++)
                {
                    double distance = (points[(i + 1) % vertices.Count] - points[i]).Length;
                    arc[i + 1] = arc[i] + distance;
                    perimeter += distance;
                    segments++;
                }
                index._points.Add(points);
                index._arc.Add(arc);
            }
            // With no indexed segment the average edge length is undefined, so the caller gets
            // null instead of an empty index.
            if (segments == 0) return null;

            // Grid cell size: twice the average perimeter edge length, at least four times the tolerance.
            // Thus each tested segment spans only a small number of cells instead of a whole part.
            index._cell = Math.Max(2 * perimeter / segments, 4 * tolerance);
            for (int loop = 0; loop < index._points.Count; loop++)
            {
                var points = index._points[loop];
                for (int si = 0; si < points.Length; si++)
                {
                    var a = points[si];
                    var b = points[(si + 1) % points.Length];
                    var min = new V3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
                    var max = new V3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
                    // Each segment is registered in every cell its bounding box touches. Because
                    // the cell is larger than the tolerance, any segment within tolerance of a
                    // point has a cell within one step of that point's cell, which is what
                    // Locate's 3x3x3 search relies on.
                    var (x0, y0, z0) = index.Cell(min);
                    var (x1, y1, z1) = index.Cell(max);
                    for (long x = x0; x <= x1; x++)
                        for (long y = y0; y <= y1; y++)
                            for (long z = z0; z <= z1; z++)
                            {
                                if (!index._cells.TryGetValue((x, y, z), out var items))
                                    index._cells[(x, y, z)] = items = new List<(int, int)>();
                                items.Add((loop, si));
                            }
                }
            }
            return index;
        }

        /// <summary>
        /// Floor rather than a cast alone, so with a 6 mm cell a coordinate of -0.1 maps to cell -1
        /// instead of sharing cell 0 with +0.1.
        /// </summary>
        private (long X, long Y, long Z) Cell(V3 p) => (
            (long)Math.Floor(p.X / _cell), (long)Math.Floor(p.Y / _cell), (long)Math.Floor(p.Z / _cell));

        public bool TryLength(V3 a, V3 b, out double length)
        {
            length = double.PositiveInfinity;
            // A point may lie on the loop more than once (both sides of a seam cut): the nearest
            // pair of copies on one loop is measured.
            var atB = Locate(b);
            foreach (var (loopA, arcA) in Locate(a))
                foreach (var (loopB, arcB) in atB)
                {
                    if (loopA != loopB) continue;
                    double total = _arc[loopA][_arc[loopA].Length - 1];
                    double forward = Math.Abs(arcB - arcA);
                    // Either way round the loop may be shorter: with a perimeter of 100, arcA 10
                    // and arcB 95 give forward 85 and backward 15, so 15 is kept. The minimum is
                    // taken over all pairs of copies on one loop.
                    length = Math.Min(length, Math.Min(forward, total - forward));
                }
            // No shared loop, or both points landing on the same arc position, gives a length of 0
            // and a false result, so the edge is reported as unmatched.
            if (double.IsInfinity(length)) length = 0;
            return length > 0;
        }

        private List<(int Loop, double Arc)> Locate(V3 p)
        {
            var found = new List<(int Loop, double Arc)>();
            // Every segment within the tolerance counts.
            var c = Cell(p);
            var seen = new HashSet<(int, int)>();
            for (long x = c.X - 1; x <= c.X + 1; x++)
                for (long y = c.Y - 1; y <= c.Y + 1; y++)
                    for (long z = c.Z - 1; z <= c.Z + 1; z++)
                    {
                        if (!_cells.TryGetValue((x, y, z), out var items)) continue;
                        foreach (var item in items)
                        {
                            // A segment spanning several cells is met more than once in the
                            // neighbourhood; seen makes sure each is tested only once.
                            if (!seen.Add(item)) continue;
                            var points = _points[item.Loop];
                            var a = points[item.Segment];
                            var edge = points[(item.Segment + 1) % points.Length] - a;
                            double l2 = edge.Dot(edge);
                            // p is projected onto the segment with the parameter clamped to its
                            // ends, and a zero-length segment uses its start. The arc position is
                            // the segment's start arc plus u times its length.
                            double u = l2 > 0 ? Math.Clamp((p - a).Dot(edge) / l2, 0, 1) : 0;
                            double d = (a + u * edge - p).Length;
                            if (d > _tolerance) continue;
                            found.Add((item.Loop, _arc[item.Loop][item.Segment] + u * Math.Sqrt(l2)));
                        }
                    }
            return found;
        }
    }
}
