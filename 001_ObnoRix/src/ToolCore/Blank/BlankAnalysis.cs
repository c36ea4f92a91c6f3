/*
 * Turns a solved mesh and its per-element strain field into a BlankResult. It copies the geometry,
 * checks each element against the forming limit curve when one is given, and tracks strain
 * extremes, zone counts and a volume-conservation error. It then decides trust and quality in a
 * fixed priority order and traces the flat boundary loops last. Every rejection goes through
 * BlankResult.Reject, so warnings accumulate while FailureReason keeps only the first reason. A
 * mesh with no open boundary is rejected even after a converged solve.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace ToolCore.Blank;

/// <summary>Rút biên phôi và bản đồ biến dạng ra khỏi lời giải.</summary>
public static class BlankAnalysis
{
    /// <summary>
    /// Strain i must belong to mesh.Triangles[i], because the volume check indexes triangles by the
    /// strain index. thickness0Mm is a divisor for the thinning when no FLC is given, and a factor
    /// in the volume check.
    /// </summary>
    public static BlankResult Build(TriMesh mesh, BlankEnergy energy, SolveReport solve, FormingLimitCurve? flc,
        double thickness0Mm, double developableStrainThreshold = 1e-3)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (energy == null) throw new ArgumentNullException(nameof(energy));

        // The result holds its own arrays, not the mesh's, so replacing entries in the mesh arrays
        // afterwards does not change it.
        var result = new BlankResult
        {
            Solve = solve,
            FlatAreaMm2 = mesh.FlatArea(),
            FinalAreaMm2 = mesh.FinalArea(),
            FlatNodes = (V2[])mesh.Flat.Clone(),
            FinalNodes = (V3[])mesh.Final.Clone(),
            Triangles = (Tri[])mesh.Triangles.Clone(),
            FinalLocal = (V2[]?)mesh.FinalLocal?.Clone()
        };

        var strains = energy.StrainField();
        result.Elements = new BlankElement[strains.Length];
        // Largest absolute principal strain over non-degenerate elements; it starts at 0, so a
        // mesh of only degenerate elements reports 0. With the default threshold, a maximum of
        // 5e-4 gives Developable and 2e-3 gives NeedsForming.
        var maxStrain = 0.0;

        for (var i = 0; i < strains.Length; i++)
        {
            var strain = strains[i];
            // A degenerate element keeps a default Check and is counted as Unknown and as
            // degenerate. It is left out of the extremes and the volume check, and later forces a
            // rejection.
            if (strain.Degenerate)
            {
                result.Warnings.Add($"Phần tử {i} suy biến — lưới hoặc lời giải hỏng.");
                result.Elements[i] = new BlankElement { Strain = strain };
                result.UnknownCount++;
                result.DegenerateElementCount++;
                continue;
            }
            // Math.Max returns NaN if either argument is NaN, so one NaN strain makes maxStrain
            // NaN for good, which the IsFinite test below catches.
            maxStrain = Math.Max(maxStrain, Math.Max(Math.Abs(strain.Eps1), Math.Abs(strain.Eps2)));

            // Without an FLC the zone is Unknown and thinning comes straight from thickness: 1.0
            // mm thinned to 0.85 mm gives 0.15.
            FormingCheck check = flc != null
                ? flc.Evaluate(strain.Eps1, strain.Eps2)
                : new FormingCheck
                {
                    Zone = FormingZone.Unknown,
                    LimitMajor = double.NaN,
                    Margin = double.NaN,
                    Thinning = 1.0 - strain.ThicknessMm / thickness0Mm,
                    Reason = "Chưa khai đường giới hạn tạo hình."
                };

            result.Elements[i] = new BlankElement { Strain = strain, Check = check };
            // These extremes start from the field defaults of 0, so MaxThinning and MaxMajorStrain
            // never go below 0 and MinMinorStrain never goes above 0.
            result.MaxThinning = Math.Max(result.MaxThinning, check.Thinning);
            result.MaxMajorStrain = Math.Max(result.MaxMajorStrain, Math.Max(strain.Eps1, strain.Eps2));
            result.MinMinorStrain = Math.Min(result.MinMinorStrain, Math.Min(strain.Eps1, strain.Eps2));

            // Each non-degenerate element adds to exactly one counter; any zone not listed here
            // counts as Unknown.
            switch (check.Zone)
            {
                case FormingZone.Safe: result.SafeCount++; break;
                case FormingZone.Marginal: result.MarginalCount++; break;
                case FormingZone.Fail: result.FailCount++; break;
                case FormingZone.Wrinkle: result.WrinkleCount++; break;
                case FormingZone.InsufficientStretch: result.UnderStretchCount++; break;
                default: result.UnknownCount++; break;
            }

            var tri = mesh.Triangles[i];
            // Volume check: flat area × initial thickness against final area × current thickness.
            // For example, 10 mm² × 1 mm = 10 and 11 mm² × 0.9 mm = 9.9 give a relative error of
            // 0.01. Elements with near-zero flat volume are skipped to avoid dividing by zero.
            var a0 = Math.Abs(Cst.SignedArea(mesh.Flat[tri.A], mesh.Flat[tri.B], mesh.Flat[tri.C]));
            var a1 = mesh.FinalTriangleArea(i);
            var v0 = a0 * thickness0Mm;
            var v1 = a1 * strain.ThicknessMm;
            if (v0 > 1e-12) result.WorstVolumeError = Math.Max(result.WorstVolumeError, Math.Abs(v1 - v0) / v0);
        }

        foreach (var point in mesh.Flat)
        {
            if (!IsFinite(point.X) || !IsFinite(point.Y)) result.NonFiniteNodeCount++;
        }
        // This recount covers every strain, degenerate ones included.
        foreach (var strain in strains)
        {
            if (!IsFinite(strain.Eps1) || !IsFinite(strain.Eps2) || !IsFinite(strain.ThicknessMm))
                result.NonFiniteElementCount++;
        }

        // The priority is non-finite values, then degenerate elements, then no convergence. Only
        // the first matching branch rejects, and its message is inserted at the front of Warnings.
        // Quality is set only when none of these apply; otherwise Reject leaves it Unknown.
        if (result.NonFiniteNodeCount > 0 || result.NonFiniteElementCount > 0 || !IsFinite(maxStrain))
        {
            result.Reject($"KHÔNG DÙNG ĐƯỢC: bộ giải trả về số không hữu hạn — {result.NonFiniteNodeCount}/{mesh.NodeCount} nút phẳng và {result.NonFiniteElementCount}/{strains.Length} phần tử là NaN. Biên phôi bên dưới KHÔNG có nghĩa, đừng đem đi cắt.", true);
        }
        else if (result.DegenerateElementCount > 0)
        {
            result.Reject($"KHÔNG DÙNG ĐƯỢC: có {result.DegenerateElementCount}/{strains.Length} phần tử strain suy biến. Không thể lập bản đồ tạo hình hay biên phôi sản xuất từ lưới này.", true);
        }
        else if (solve != null && !solve.Converged)
        {
            // Fraction of the initial residual still left; a zero initial residual reports 0.
            var ratio = solve.InitialResidualNorm > 0 ? solve.ResidualNorm / solve.InitialResidualNorm : 0.0;
            result.Reject($"KHÔNG DÙNG ĐƯỢC: bộ giải chưa hội tụ sau {solve.Iterations} vòng — phần dư mới giảm còn {ratio:P2} của lúc đầu (cần dưới {solve.RelativeTolerance:P4}). Biên phôi và độ mỏng bên dưới là lời giải DỞ DANG, đừng đem đi cắt.", true);
        }
        else
        {
            result.Quality = maxStrain < developableStrainThreshold
                ? BlankQuality.Developable
                : BlankQuality.NeedsForming;
        }

        // Boundaries are traced even for rejected results. An empty trace appends its warning at
        // the end and sets FailureReason only if none was set yet.
        result.Boundaries = TraceBoundaries(mesh);
        if (result.Boundaries.Count == 0)
            result.Reject("KHÔNG DÙNG ĐƯỢC: không tìm được đường bao phôi — lưới có thể kín hoặc hỏng.");
        return result;
    }
    private static bool IsFinite(double value) => double.IsFinite(value);

    /// <summary>Nối các cạnh biên ngoài thành từng vòng kín.</summary>
    public static List<List<V2>> TraceBoundaries(TriMesh mesh)
    {
        // Adjacency of boundary nodes: each edge's endpoints list each other, so a simple loop
        // gives every node two neighbours.
        var edges = mesh.BoundaryEdges();
        var memberships = new Dictionary<int, List<int>>();
        foreach (var (a, b) in edges)
        {
            if (!memberships.TryGetValue(a, out var left)) memberships[a] = left = new();
            if (!memberships.TryGetValue(b, out var right)) memberships[b] = right = new();
            left.Add(b); right.Add(a);
        }
        // Edges are keyed as (smaller, larger) node index, so an edge walked in either direction
        // counts as used once.
        var visited = new HashSet<(int, int)>();
        var loops = new List<List<V2>>();
        // Each edge not yet used starts a walk from its first node. At each node the walk takes
        // the first neighbour, in insertion order, that is not the previous node and whose edge is
        // unused.
        foreach (var (start, first) in edges)
        {
            var firstKey = start < first ? (start, first) : (first, start);
            if (visited.Contains(firstKey)) continue;
            var current = new List<V2>();
            var previous = start;
            var node = first;
            visited.Add(firstKey);
            current.Add(mesh.Flat[start]);
            var guard = 0;
            // The walk ends back at start, at a dead end of an open chain, or when the guard
            // exceeds the edge count plus two. The start point is not repeated at the end.
            while (node != start && ++guard < edges.Count + 2)
            {
                current.Add(mesh.Flat[node]);
                var nextNode = -1;
                foreach (var candidate in memberships[node])
                {
                    if (candidate == previous) continue;
                    var edge = node < candidate ? (node, candidate) : (candidate, node);
                    if (visited.Contains(edge)) continue;
                    nextNode = candidate;
                    visited.Add(edge);
                    break;
                }
                if (nextNode < 0) break;
                previous = node;
                node = nextNode;
            }
            // For a closed loop the point count equals its edge count. A dangling single edge
            // yields two points and is dropped.
            if (current.Count >= 3) loops.Add(current);
        }
        return loops;
    }
}
