/*
 * Checks that a triangle mesh's boundary has consistent lengths between its final 3D shape and its
 * flat layout, and that the exported 2D polylines reproduce that boundary; it reports problems and
 * changes no geometry. Check collects the edges used by exactly one triangle, traces them into
 * closed loops, and measures the log strain ln(3D/flat) for each loop and each edge. It then tests
 * each edge's strain against the principal strains of its owning triangle and matches the exported
 * polylines to loops by point count and flat length. Every failure goes through Fail, which marks
 * the report not clean, stores a message and returns the report. Structural and export mismatches
 * return before the strain-count failures.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ToolCore.Blank;

/// <summary>
/// Kiểm tra nội bộ — không thay đổi hình học xuất. Đối chiếu chiều dài biên 3D/phẳng của lưới,
/// luôn trên đúng các cạnh biên được renvabex trong lưới:
/// 1. chu vi 3D và phẳng của từng vòng cho ε = ln(ℓ3D/ℓphẳng), |ε| không vượt trần;
/// 2. từng cạnh biên không lệch khỏi ε của vòng chứa nó quá trần;
/// 3. tỷ lệ chiều dài cạnh biên nằm giữa hai biến dạng chính của tam giác sở hữu cạnh;
/// 4. polyline xuất phải có cùng số vòng, số điểm theo lưới và tổng chiều dài 2D.
/// </summary>
public static class BoundaryDeformationCheck
{
    /// <summary>Trần |ε| cho chu vi một vòng biên và cho độ lệch của từng cạnh khỏi vòng chứa nó.</summary>
    public const double DefaultMaximumAbsLogStrain = 0.8;

    /// <summary>Phần tử sát biên phải chứa strain của chính chuỗi cạnh biên.</summary>
    public const double StrainEnvelopeTolerance = 1e-7;

    /// <param name="mesh">Lưới.</param>
    /// <param name="elements">Tensor biến dạng trên lưới.</param>
    /// <param name="exportedBoundaries">Polyline sẽ phát ra.</param>
    public static BoundaryDeformationReport Check(TriMesh mesh, BlankElement[] elements,
        IList<List<V2>> exportedBoundaries, double maximumAbsLogStrain = DefaultMaximumAbsLogStrain)
    {
        var report = new BoundaryDeformationReport();
        if (mesh == null) return Fail(report, "Không có lưới để kiểm chiều dài biên.");
        // Elements are indexed by triangle number later (elements[triangle]), so there must be
        // exactly one per triangle.
        if (elements == null || elements.Length != mesh.TriangleCount)
            return Fail(report, "Số phần tử biến dạng không khớp topology lưới.");
        // The negated comparison also rejects NaN, because NaN > 0 is false; Finite additionally
        // rejects positive infinity.
        if (!(maximumAbsLogStrain > 0) || !Finite(maximumAbsLogStrain))
            return Fail(report, "Trần biến dạng biên không hợp lệ.");
        var map = BuildEdgeMap(mesh.Triangles);
        var edges = new List<(int A, int B, int Triangle)>();
        // An edge used by one triangle is a boundary edge. Edges used by two triangles are
        // interior, and edges used by three or more are silently ignored here. The stored A/B
        // order is the normalized key order, not the triangle's winding.
        foreach (var pair in map)
            if (pair.Value.Count == 1)
                edges.Add((pair.Key.Item1, pair.Key.Item2, pair.Value[0]));
        if (edges.Count == 0)
            return Fail(report, "Lưới không có cạnh biên để đối chiếu 3D/phẳng.");
        // On failure TraceIndexLoops returns an empty list and a non-empty message, so the message
        // alone decides.
        var loopEdges = TraceIndexLoops(edges, out string traceFailure);
        if (!string.IsNullOrEmpty(traceFailure)) return Fail(report, traceFailure);
        var edgeOwner = new Dictionary<(int, int), int>(edges.Count);
        report.LoopCount = loopEdges.Count;
        report.EdgeCount = edges.Count;
        foreach (var edge in edges)
        {
            int a = edge.A, b = edge.B, triangle = edge.Triangle;
            edgeOwner[a < b ? (a, b) : (b, a)] = triangle;
        }
        // Chiều dài 3D của cạnh biên theo tam giác sở hữu nó (-1 nếu không tìm được — dùng đỉnh 3D chung).
        double FinalLength(int a, int b)
        {
            // For traced boundary edges the lookup normally succeeds; -1 makes FinalEdgeLength
            // fall back to the shared 3D vertices.
            int owner = edgeOwner.TryGetValue(a < b ? (a, b) : (b, a), out int t) ? t : -1;
            return FinalEdgeLength(mesh, owner, a, b);
        }
        var edgeToLoop = new Dictionary<(int, int), int>(edges.Count);
        for (int loopIndex = 0; loopIndex < loopEdges.Count; loopIndex++)
        {
            var loop = loopEdges[loopIndex];
            var bounding = new BoundaryLoopLengthReport { EdgeCount = loop.Count };
            for (int i = 0; i < loop.Count; i++)
            {
                // The modulo closes the loop. For loop [4,7,9] the edges are 4-7, 7-9 and 9-4.
                int a = loop[i], b = loop[(i + 1) % loop.Count];
                bounding.FinalLengthMm += FinalLength(a, b);
                bounding.FlatLengthMm += (mesh.Flat[b] - mesh.Flat[a]).Length;
                edgeToLoop[a < b ? (a, b) : (b, a)] = loopIndex;
            }
            // Written as !(x > 1e-12) so that NaN perimeters fail as well as zero ones. A zero
            // length would otherwise make the logarithm below infinite.
            if (!(bounding.FinalLengthMm > 1e-12) || !(bounding.FlatLengthMm > 1e-12)
                || !Finite(bounding.FinalLengthMm) || !Finite(bounding.FlatLengthMm))
                return Fail(report, "Một vòng biên có chu vi bằng 0 hoặc không hữu hạn.");
            // Example: a 3D perimeter of 110 mm over a flat one of 100 mm gives ε = ln 1.1 ≈
            // 0.095, well under the default cap of 0.8.
            bounding.LogStrain = System.Math.Log(bounding.FinalLengthMm / bounding.FlatLengthMm);
            report.MaximumAbsLoopLogStrain = System.Math.Max(report.MaximumAbsLoopLogStrain, System.Math.Abs(bounding.LogStrain));
            // Biên chẳng hạn trải 40 mm xuống một đoạn 5 mm (|ε| ≈ 2,07) là hình học không thể in.
            if (System.Math.Abs(bounding.LogStrain) > maximumAbsLogStrain) report.ExcessiveStrainLoopCount++;
            report.Loops.Add(bounding);
        }
        foreach (var edge in edges)
        {
            int a = edge.A, b = edge.B, triangle = edge.Triangle;
            double finalLength = FinalLength(a, b);
            double flatLength = (mesh.Flat[b] - mesh.Flat[a]).Length;
            if (!(finalLength > 1e-12) || !(flatLength > 1e-12) || !Finite(finalLength) || !Finite(flatLength))
                return Fail(report, "Biên có cạnh dài bằng 0 hoặc không hữu hạn.");
            report.FinalLengthMm += finalLength;
            report.FlatLengthMm += flatLength;
            // This ratio is flat over 3D, the inverse of the ratio inside edgeStrain. A value
            // above 1 means the edge shortened when formed.
            double ratio = flatLength / finalLength;
            report.MinimumFlatToFinalRatio = System.Math.Min(report.MinimumFlatToFinalRatio, ratio);
            report.MaximumFlatToFinalRatio = System.Math.Max(report.MaximumFlatToFinalRatio, ratio);
            double edgeStrain = System.Math.Log(finalLength / flatLength);
            report.MaximumAbsLogStrain = System.Math.Max(report.MaximumAbsLogStrain, System.Math.Abs(edgeStrain));
            // An edge missing from every loop is compared against 0, so its deviation is just its
            // own strain.
            double loopStrain = edgeToLoop.TryGetValue(a < b ? (a, b) : (b, a), out int owner)
                ? report.Loops[owner].LogStrain
                : 0;
            // Example: loop ε 0.095 and an edge of 12 mm in 3D over 10 mm flat (ln 1.2 ≈ 0.182)
            // give a deviation of about 0.087.
            double deviation = System.Math.Abs(edgeStrain - loopStrain);
            report.MaximumEdgeDeviationFromLoop = System.Math.Max(report.MaximumEdgeDeviationFromLoop, deviation);
            // Cạnh lệch hẳn khỏi tỉ lệ chu vi của vòng chứa nó = một đoạn biên đi khác hẳn các đoạn bên cạnh.
            if (deviation > maximumAbsLogStrain)
                report.ExcessiveStrainEdgeCount++;

            // Tỷ lệ chiều dài cạnh biên phải nằm giữa hai biến dạng chính của tam giác sở hữu cạnh.
            ElementStrain s = elements[triangle].Strain;
            // The principal strains are compared directly with the edge's log strain, so ordering
            // them as low/high makes the test independent of which one is Eps1.
            double low = System.Math.Min(s.Eps1, s.Eps2), high = System.Math.Max(s.Eps1, s.Eps2);
            if (!Finite(low) || !Finite(high)) return Fail(report, "Phần tử sát biên có biến dạng không hữu hạn.");
            // Distance outside the [low, high] band. Example: band [0.05, 0.15] and edge strain
            // 0.182 give an error of 0.032, which far exceeds StrainEnvelopeTolerance.
            double envelopeError = edgeStrain < low ? low - edgeStrain
                : edgeStrain > high ? edgeStrain - high
                : 0;
            report.MaximumStrainEnvelopeError = System.Math.Max(report.MaximumStrainEnvelopeError, envelopeError);
            if (envelopeError > StrainEnvelopeTolerance) report.StrainEnvelopeViolationCount++;
        }
        // The exported loop count must equal the traced loop count before any per-loop matching is
        // attempted.
        if (exportedBoundaries == null || exportedBoundaries.Count != report.LoopCount)
            return Fail(report, "Số vòng biên xuất ra không khớp topology lưới.");
        double[] exportedLoopLengths = new double[exportedBoundaries.Count];
        for (int loopIndex = 0; loopIndex < exportedBoundaries.Count; loopIndex++)
        {
            var polyline = exportedBoundaries[loopIndex];
            // Each polyline is treated as closed, since the last point joins back to the first. If
            // the first point is repeated at the end, that gives a zero-length segment and fails
            // just below.
            if (polyline == null || polyline.Count < 3)
                return Fail(report, "Vòng biên xuất ra bị thiếu điểm.");
            for (int index = 0; index < polyline.Count; index++)
            {
                double length = (polyline[(index + 1) % polyline.Count] - polyline[index]).Length;
                if (!(length > 1e-12) || !Finite(length))
                    return Fail(report, "Vòng biên xuất ra có đoạn dài bằng 0 hoặc không hữu hạn.");
                exportedLoopLengths[loopIndex] += length;
            }
            report.ExportedFlatLengthMm += exportedLoopLengths[loopIndex];
        }
        // Relative tolerance with an absolute floor. A 1000 mm boundary allows max(1e-8, 1e-6) =
        // 1e-6 mm of total difference.
        double topologyTolerance = System.Math.Max(1e-8, report.FlatLengthMm * 1e-9);
        if (!Finite(report.ExportedFlatLengthMm)) return Fail(report, "Tổng chiều dài polyline xuất ra không hữu hạn.");
        if (System.Math.Abs(report.ExportedFlatLengthMm - report.FlatLengthMm) > topologyTolerance)
            return Fail(report, "Tổng chiều dài polyline xuất ra không khớp các cạnh biên của lưới.");
        // Greedy matching. Each polyline in output order takes the unused loop with the same edge
        // count and the closest flat perimeter, so a loop claimed earlier can no longer be chosen.
        bool[] usedLoop = new bool[report.Loops.Count];
        for (int outputIndex = 0; outputIndex < exportedBoundaries.Count; outputIndex++)
        {
            int match = -1;
            double bestDifference = double.PositiveInfinity;
            for (int loopIndex = 0; loopIndex < report.Loops.Count; loopIndex++)
            {
                var loop = report.Loops[loopIndex];
                // A closed polyline with n points has n segments, so its point count must equal
                // the loop's edge count.
                if (usedLoop[loopIndex] || loop.EdgeCount != exportedBoundaries[outputIndex].Count) continue;
                double difference = System.Math.Abs(loop.FlatLengthMm - exportedLoopLengths[outputIndex]);
                if (difference < bestDifference) { match = loopIndex; bestDifference = difference; }
            }
            if (match < 0) return Fail(report, "Không ghép được vòng biên xuất ra với topology theo số cạnh.");
            // Each loop gets its own tolerance, scaled by that loop's flat perimeter.
            double loopTolerance = System.Math.Max(1e-8, report.Loops[match].FlatLengthMm * 1e-9);
            if (bestDifference > loopTolerance)
                return Fail(report, "Chiều dài một vòng biên xuất ra không khớp topology lưới.");
            usedLoop[match] = true;
            report.Loops[match].ExportedFlatLengthMm = exportedLoopLengths[outputIndex];
        }
        // Strain-count failures are reported only after the topology and export checks pass, in
        // the fixed order envelope, loop, edge.
        if (report.StrainEnvelopeViolationCount > 0)
            return Fail(report, $"{report.StrainEnvelopeViolationCount}/{report.EdgeCount} cạnh biên có tỷ lệ chiều dài không khớp tensor biến dạng sát biên.");
        if (report.ExcessiveStrainLoopCount > 0)
            return Fail(report, $"{report.ExcessiveStrainLoopCount}/{report.LoopCount} vòng biên co/giãn quá trần |ε|={maximumAbsLogStrain.ToString("0.###", CultureInfo.CurrentCulture)} tính trên CHU VI cả vòng (e^{maximumAbsLogStrain.ToString("0.###", CultureInfo.CurrentCulture)} = {System.Math.Exp(maximumAbsLogStrain).ToString("0.##", CultureInfo.CurrentCulture)} lần — quá tỉ số vuốt một nguyên công). {report.Summary()}");
        if (report.ExcessiveStrainEdgeCount > 0)
            return Fail(report, $"{report.ExcessiveStrainEdgeCount}/{report.EdgeCount} cạnh biên lệch quá {maximumAbsLogStrain.ToString("0.###", CultureInfo.CurrentCulture)} khỏi tỉ lệ chu vi của chính vòng chứa nó — một đoạn biên đi khác hẳn các đoạn bên cạnh. {report.Summary()}");
        // Reached only when every check passed; Clean itself is not set on this path.
        report.Message = $"Chiều dài biên 3D/phẳng nhất quán. {report.Summary()}";
        return report;
    }

    /// <summary>Chiều dài 3D thực tế của cùng topology biên phẳng.</summary>
    /// <param name="triangle">Tam giác sở hữu cạnh (-1 nếu không biết).</param>
    internal static double FinalEdgeLength(TriMesh mesh, int triangle, int a, int b)
    {
        // FinalLocal holds three positions per triangle at index 3*triangle+slot. The edge length
        // is therefore measured on the owning triangle's own vertex copies rather than on shared
        // vertices.
        var local = mesh.FinalLocal;
        if (local == null || triangle < 0) return (mesh.Final[b] - mesh.Final[a]).Length;
        var t = mesh.Triangles[triangle];
        // The slot is -1 when the vertex is not a corner of the triangle. That leads to the
        // shared-vertex fallback below.
        int slot(int id) => id == t.A ? 0 : id == t.B ? 1 : id == t.C ? 2 : -1;
        int u = slot(a), v = slot(b);
        if (u < 0 || v < 0) return (mesh.Final[b] - mesh.Final[a]).Length;
        return (local[3 * triangle + v] - local[3 * triangle + u]).Length;
    }

    /// <summary>
    /// Maps each undirected edge, keyed as (smaller, larger) vertex, to the indices of the
    /// triangles that use it.
    /// </summary>
    private static Dictionary<(int, int), List<int>> BuildEdgeMap(Tri[] triangles)
    {
        var result = new Dictionary<(int, int), List<int>>();
        for (int t = 0; t < triangles.Length; t++)
        {
            Add(result, triangles[t].A, triangles[t].B, t);
            Add(result, triangles[t].B, triangles[t].C, t);
            Add(result, triangles[t].C, triangles[t].A, t);
        }
        return result;
    }

    private static void Add(Dictionary<(int, int), List<int>> map, int a, int b, int triangle)
    {
        var key = a < b ? (a, b) : (b, a);
        // The capacity of 2 fits a manifold mesh, where an edge has at most two triangles.
        if (!map.TryGetValue(key, out var users)) map[key] = users = new List<int>(2);
        users.Add(triangle);
    }

    /// <summary>Trace boundary edge thành MỌI vòng kín, không chỉ loop lớn nhất.</summary>
    private static List<List<int>> TraceIndexLoops(List<(int A, int B, int Triangle)> edges, out string failure)
    {
        // An empty string signals success to Check.
        failure = "";
        var adjacency = new Dictionary<int, List<int>>();
        foreach (var edge in edges)
        {
            int a = edge.A, b = edge.B;
            if (!adjacency.TryGetValue(a, out var ea)) adjacency[a] = ea = new List<int>(2);
            if (!adjacency.TryGetValue(b, out var eb)) adjacency[b] = eb = new List<int>(2);
            ea.Add(b); eb.Add(a);
        }
        // Every boundary vertex needs exactly two boundary neighbours. A vertex where two loops
        // touch (degree 4), or an open end (degree 1), is rejected.
        foreach (var pair in adjacency)
            if (pair.Value.Count != 2) { failure = $"Topology biên hở/nhánh tại nút {pair.Key}."; return new List<List<int>>(); }
        var remaining = new HashSet<(int, int)>();
        foreach (var edge in edges) { int a = edge.A, b = edge.B; remaining.Add(a < b ? (a, b) : (b, a)); }
        var loops = new List<List<int>>();
        while (remaining.Count > 0)
        {
            var anyEdge = default((int, int));
            bool haveEdge = false;
            // Takes an arbitrary unused edge as the seed of a new loop; HashSet iteration order is
            // unspecified.
            foreach (var candidate in remaining) { anyEdge = candidate; haveEdge = true; break; }
            if (!haveEdge) break;
            int start = anyEdge.Item1;
            int previous = start;
            int current = anyEdge.Item2;
            var loop = new List<int> { start };
            remaining.Remove(anyEdge);
            int guard = 0;
            // The guard caps the walk at edges.Count + 1 steps, so a broken adjacency cannot spin
            // forever.
            while (current != start && ++guard <= edges.Count + 1)
            {
                loop.Add(current);
                var neighbors = adjacency[current];
                // With degree 2, the next vertex is whichever neighbour is not the one just left.
                int next = neighbors[0] == previous ? neighbors[1] : neighbors[0];
                var edge = current < next ? (current, next) : (next, current);
                // Failing to remove the edge means it was already consumed by this or another
                // loop, so the walk did not close cleanly.
                if (!remaining.Remove(edge)) { failure = "Không thể nối kín toàn bộ cạnh biên theo topology."; return new List<List<int>>(); }
                previous = current; current = next;
            }
            // Rejects a walk stopped by the guard, and any loop of fewer than 3 vertices.
            if (current != start || loop.Count < 3) { failure = "Biên lưới không tạo thành vòng kín hợp lệ."; return new List<List<int>>(); }
            loops.Add(loop);
        }
        return loops;
    }

    /// <summary>
    /// The report is returned rather than thrown, so callers always receive the counts gathered up
    /// to the failure.
    /// </summary>
    private static BoundaryDeformationReport Fail(BoundaryDeformationReport report, string message)
    {
        report.Clean = false;
        report.Message = message;
        return report;
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>Số cạnh biên được đo chiều dài trên CAD.</summary>
public sealed class CadBoundaryLengthReport
{
    public int BoundaryEdges;
    public int ExactCurve;
    public int CadPolyline;
    public int Unmatched;
    /// <summary>
    /// The matched count is ExactCurve + CadPolyline out of BoundaryEdges. The unmatched note is
    /// appended only when Unmatched is positive, and numbers use the current culture.
    /// </summary>
    public string Summary() => string.Format(CultureInfo.CurrentCulture,
        "Chiều dài biên đo trên CAD: {0}/{1} cạnh ({2} theo đường cong CAD, {3} theo polyline lưới CAD){4}",
        ExactCurve + CadPolyline, BoundaryEdges, ExactCurve, CadPolyline,
        Unmatched > 0 ? $" · {Unmatched} cạnh không khớp đường biên nào — suy từ lưới" : "");
}
