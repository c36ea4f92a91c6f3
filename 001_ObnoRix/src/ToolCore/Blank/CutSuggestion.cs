namespace ToolCore.Blank;

/// <summary>
/// Đề xuất <i>vết cắt</i> để tấm cong trải phẳng được với ít biến dạng hơn.
///
/// <para>
/// Cắt là thao tác <b>tô pô thuần</b>: các cạnh trên vết cắt được tách ra (<see cref="MeshCut.Cut"/>),
/// hình trở nên có thêm bờ. Nó không đổi hình dạng 3D của lưới.
/// </para>
///
/// <para>
/// Mỗi đường ứng viên được thử bằng chính trải phẳng của lưới đã cắt
/// (<see cref="MeshCut.Cut"/> + <see cref="SurfaceFlattener.Run"/>); vết cắt chỉ được nhận nếu giảm theo
/// thứ tự <c>vượt ngưỡng → RMS</c>. Không còn vết cắt nào giúp được thì <b>dừng</b>, không cắt thêm.
/// </para>
/// </summary>
public static class CutSuggestion
{
    /// <summary>
    /// Mục tiêu: phần diện tích vượt ngưỡng bằng hoặc dưới 0,1%. Không đạt thì
    /// <see cref="CutSuggestionResult.Reached"/> báo <c>false</c>.
    /// </summary>
    public const double GoalAreaPercent = 0.10;

    /// <summary>
    /// Số vết cắt lớn nhất cho phép.
    /// </summary>
    public const int MaximumCuts = 64;

    /// <summary>
    /// Greedy search: each round tries every candidate path on the accumulated cut set, keeps the
    /// best one only if it beats the current result, and stops at the goal, the cut budget, or the
    /// first round with no improvement. The passed-in initial result is reused instead of
    /// flattening the uncut mesh again.
    /// </summary>
    public static CutSuggestionResult Run(TriMesh mesh, SurfaceFlattenOptions options, int maxCuts,
        SurfaceFlattenResult? initial = null)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        if (options is null) throw new ArgumentNullException(nameof(options));
        if (maxCuts < 0 || maxCuts > MaximumCuts)
            throw new ArgumentOutOfRangeException(nameof(maxCuts), $"Số vết cắt phải trong [0, {MaximumCuts}].");

        var log = new CutSuggestionResult();
        var before = initial ?? Flatten(mesh, options, log);
        // After starts equal to Before, so an early return or a final re-flatten that fails
        // reports the uncut result.
        log.Before = log.After = before;

        if (!before.Trustworthy)
        {
            log.StopReason = "Trải lưới chưa cắt không tin được — không đề xuất.";
            return log;
        }
        if (before.AreaOverLimitPercent <= GoalAreaPercent)
        {
            log.Reached = true;
            log.StopReason = "Chưa cắt đã đạt ngưỡng.";
            return log;
        }
        if (maxCuts == 0)
        {
            log.StopReason = "Hết số vết cắt cho phép (0).";
            return log;
        }

        // Screening options drop the boundary-length and corner constraints and relax the position
        // tolerance to at least half the outline tolerance, for example 0.2 mm and 1.0 mm give 0.5
        // mm. This ranks candidates only; the final numbers come from the user's own options.
        var screening = options.Clone();
        screening.PreserveBoundaryLengths = false;
        screening.PreserveCorners = false;
        screening.PositionToleranceMm = Math.Max(options.PositionToleranceMm, 0.5 * options.OutlineToleranceMm);
        var probed = Flatten(mesh, screening, log);
        if (!probed.Trustworthy)
        {
            log.StopReason = $"Lượt trải sàng lọc của lưới chưa cắt không tin được ({probed.Blank.FailureReason}).";
            return log;
        }
        // The first step records the screening baseline rather than Before, so every later step
        // compares like with like under the same relaxed options.
        log.Steps.Add((probed.AreaOverLimitPercent, probed.RmsStrainPercent));

        var geometry = new Geometry(mesh);
        // Edges are stored as Key pairs with the smaller node first, so (5,3) and (3,5) are one
        // edge in the cut set.
        var cut = new HashSet<(int A, int B)>();
        var current = probed;
        TriMesh? currentMesh = null;
        for (var done = 0; ; done++)
        {
            BlankCancellation.ThrowIfRequested();
            if (done > 0 && current.AreaOverLimitPercent <= GoalAreaPercent) { log.StopReason = "Đạt ngưỡng."; break; }
            if (done >= maxCuts) { log.StopReason = $"Hết số vết cắt cho phép ({maxCuts})."; break; }

            var candidates = geometry.Candidates(cut, current.DominantStrainPercent);
            if (candidates.Count == 0) { log.StopReason = "Không còn đường cắt nào đi qua nút trong."; break; }

            int[]? bestPath = null;
            HashSet<(int, int)>? bestCut = null;
            TriMesh? bestMesh = null; SurfaceFlattenResult? best = null;
            string lastRejection = "";
            foreach (var path in candidates)
            {
                // Each candidate copies the accumulated cut set, so a rejected path never leaks
                // into the next candidate or round.
                var candidateCut = new HashSet<(int, int)>(cut);
                for (var i = 0; i + 1 < path.Length; i++) candidateCut.Add(Key(path[i], path[i + 1]));
                // MeshCut.Cut always takes the original mesh with the whole cut set, not the
                // previous round's cut mesh. This keeps node indices in paths and in the Geometry
                // valid across rounds.
                var cutMesh = MeshCut.Cut(mesh, candidateCut);
                var result = Flatten(cutMesh, screening, log);
                if (!result.Trustworthy) { lastRejection = result.Blank.FailureReason; continue; }
                if (best is null || Better(result, best))
                { bestPath = path; bestCut = candidateCut; bestMesh = cutMesh; best = result; }
            }
            if (best is null || bestPath is null || bestCut is null)
            {
                log.StopReason = $"Mọi ứng viên cho vết cắt thứ {done + 1} đều làm hình trải không tin được ({lastRejection}).";
                break;
            }
            // The winning candidate must also beat the current state. Otherwise the search stops
            // rather than take a cut that does not help.
            if (!Better(best, current))
            {
                log.StopReason = $"Vết cắt thứ {done + 1} không giảm biến dạng (vượt ngưỡng " +
                    $"{current.AreaOverLimitPercent:0.##}% → {best.AreaOverLimitPercent:0.##}%, RMS " +
                    $"{current.RmsStrainPercent:0.###}% → {best.RmsStrainPercent:0.###}%) — dừng.";
                break;
            }

            cut = bestCut; current = best; currentMesh = bestMesh;
            log.Paths.Add(bestPath);
            var polyline = new V3[bestPath.Length];
            // The polyline uses 3D positions from the uncut mesh, so TotalLengthMm is the cut
            // length on the curved part. For example, two segments of 10 mm and 15 mm add 25 mm.
            for (var i = 0; i < bestPath.Length; i++) polyline[i] = mesh.Final[bestPath[i]];
            for (var i = 0; i + 1 < bestPath.Length; i++) log.TotalLengthMm += (polyline[i + 1] - polyline[i]).Length;
            log.Polylines.Add(polyline);
            log.Steps.Add((current.AreaOverLimitPercent, current.RmsStrainPercent));
        }

        // Trải lại lần cuối bằng CHÍNH tuỳ chọn người dùng đã chọn, trên hình đã cắt. Phần sàng lọc
        // dùng tuỳ chọn với các điều kiện cứng nới ra — chỉ để xếp hạng; số liệu cuối phải là của
        // đúng trường hợp người dùng hỏi.
        if (currentMesh != null)
        {
            // currentMesh stays null when no cut was accepted, and then the user-option flatten is
            // skipped.
            var report = Flatten(currentMesh, options, log);
            if (report.Trustworthy)
            {
                log.CutMesh = currentMesh;
                log.Edges = cut;
                log.After = report;
            }
            else
            {
                // If the exact options fail on the cut shape, all cuts are dropped and After keeps
                // the uncut result. Steps and Evaluations are still kept as a record of the
                // search.
                log.StopReason += $" Trải lại hình đã cắt với đúng tuỳ chọn thì không tin được " +
                    $"({report.Blank.FailureReason}) — bỏ mọi vết cắt.";
                log.Paths.Clear(); log.Polylines.Clear(); log.TotalLengthMm = 0;
            }
        }
        // Reached is taken from whatever After holds last, so it also covers the case where the
        // cuts were rolled back.
        log.Reached = log.After.AreaOverLimitPercent <= GoalAreaPercent;
        return log;
    }

    private static SurfaceFlattenResult Flatten(TriMesh mesh, SurfaceFlattenOptions options, CutSuggestionResult log)
    {
        log.Evaluations++;
        return SurfaceFlattener.Run(mesh, options);
    }

    private static bool Better(SurfaceFlattenResult candidate, SurfaceFlattenResult incumbent)
    {
        // Giảm theo thứ tự: vượt ngưỡng trước, rồi RMS.
        const double Epsilon = 1e-6;
        // The epsilon makes near-equal over-limit areas count as a tie, and only then is RMS
        // compared. RMS must fall by more than 0.1% relative, for example from 2.000% to below
        // 1.998%.
        if (candidate.AreaOverLimitPercent < incumbent.AreaOverLimitPercent - Epsilon) return true;
        if (candidate.AreaOverLimitPercent > incumbent.AreaOverLimitPercent + Epsilon) return false;
        return candidate.RmsStrainPercent < incumbent.RmsStrainPercent * (1.0 - 1e-3);
    }

    private static (int A, int B) Key(int a, int b) => a < b ? (a, b) : (b, a);

    internal static List<int[]> Candidates(TriMesh mesh, HashSet<(int A, int B)> cutEdges, double[] strainPerTriangle)
    {
        return new Geometry(mesh).Candidates(cutEdges, strainPerTriangle);
    }

    /// <summary>
    /// Tô pô trên lưới 3D: đỉnh bờ, tam giác kề mỗi đỉnh và cạnh kề có trọng số.
    ///
    /// <para>
    /// <b>Trọng số = độ dài cạnh ÷ (1 + ½(cong₁ + cong₂)).</b> Độ cong của mỗi đỉnh trong là độ hụt góc
    /// |2π − Σ góc| chia diện tích kề, chuẩn hoá theo trung bình và chặn ở 10. Nhờ vậy đường ngắn nhất
    /// ưu tiên đi qua vùng cong.
    /// </para>
    /// </summary>
    private sealed class Geometry
    {
        private readonly TriMesh _mesh;
        private readonly List<(int Node, double Length, double Weight)>[] _adjacent;
        private readonly bool[] _originalBoundary;
        private readonly List<int>[] _triangles;

        public Geometry(TriMesh mesh)
        {
            _mesh = mesh;
            var n = mesh.NodeCount;
            _originalBoundary = new bool[n];
            foreach (var (a, b) in mesh.BoundaryEdges())
                _originalBoundary[a] = _originalBoundary[b] = true;

            _triangles = new List<int>[n];
            for (var i = 0; i < n; i++) _triangles[i] = new List<int>(6);
            var angle = new double[n]; var area = new double[n];
            for (var ti = 0; ti < mesh.TriangleCount; ti++)
            {
                var t = mesh.Triangles[ti];
                var tri = new[] { t.A, t.B, t.C };
                // A third of each triangle's area goes to each corner, so every node gets a
                // barycentric share of the area around it.
                var a = Cst.Area3d(mesh.Final[t.A], mesh.Final[t.B], mesh.Final[t.C]) / 3.0;
                for (var k = 0; k < 3; k++)
                {
                    _triangles[tri[k]].Add(ti); area[tri[k]] += a;
                    angle[tri[k]] += Angle(mesh.Final[tri[k]], mesh.Final[tri[(k + 1) % 3]], mesh.Final[tri[(k + 2) % 3]]);
                }
            }
            var curvature = new double[n];
            var sum = 0.0; var count = 0;
            for (var i = 0; i < n; i++)
                if (!_originalBoundary[i] && area[i] > 0)
                { curvature[i] = Math.Abs(2 * Math.PI - angle[i]) / area[i]; sum += curvature[i]; count++; }
            var mean = count > 0 ? sum / count : 0.0;
            // When the mean is 0, as on a flat sheet, normalisation is skipped and all curvature
            // stays 0, so the weight equals the edge length.
            if (mean > 0) for (var i = 0; i < n; i++) curvature[i] = Math.Min(curvature[i] / mean, 10.0);

            // SortedSet drops edges shared by two triangles and gives a fixed adjacency order, so
            // path searches are repeatable.
            var edges = new SortedSet<(int A, int B)>();
            foreach (var t in mesh.Triangles)
            { edges.Add(Key(t.A, t.B)); edges.Add(Key(t.B, t.C)); edges.Add(Key(t.C, t.A)); }

            _adjacent = new List<(int Node, double Length, double Weight)>[n];
            for (var i = 0; i < n; i++) _adjacent[i] = new List<(int, double, double)>(6);
            foreach (var (a, b) in edges)
            {
                var length = (mesh.Final[b] - mesh.Final[a]).Length;
                var weight = length / (1.0 + 0.5 * (curvature[a] + curvature[b]));
                _adjacent[a].Add((b, length, weight));
                _adjacent[b].Add((a, length, weight));
            }
        }

        /// <summary>
        /// Giá trị biến dạng của mỗi nút là |biến dạng| lớn nhất của các tam giác kề. Các đường ứng viên
        /// chỉ là đề xuất; đường nào làm hình trải xấu đi bị <b>từ chối</b> bằng trải toàn bộ lưới ở
        /// vòng lặp.
        /// </summary>
        public List<int[]> Candidates(HashSet<(int A, int B)> cutEdges, double[] strain)
        {
            var n = _mesh.NodeCount;
            // Nodes on earlier cuts count as boundary, so new paths end on a cut instead of
            // crossing it.
            var boundary = (bool[])_originalBoundary.Clone();
            foreach (var (a, b) in cutEdges)
                boundary[a] = boundary[b] = true;

            var value = new double[n];
            for (var i = 0; i < n; i++)
                foreach (var t in _triangles[i])
                    if (t < strain.Length)
                        value[i] = Math.Max(value[i], Math.Abs(strain[t]));

            var result = new List<int[]>();
            void Add(int[]? path)
            {
                if (path is null || path.Length < 2) return;
                // Paths come back source first, and reversing puts the boundary end first.
                // Duplicate paths from different seeds are then dropped by exact sequence match.
                Array.Reverse(path);
                foreach (var kept in result)
                    if (Same(kept, path)) return;
                result.Add(path);
            }

            // Ba seed:
            //   1. đỉnh trong xa bờ nhất, nối tới bờ gần nhất;
            //   2. đỉnh trong có biến dạng cao nhất, nối tới bờ gần nhất;
            //   3. từ đỉnh xa bờ nhất nối tới đỉnh bờ có biến dạng cao nhất.
            var deepest = Deepest(boundary);
            // With no interior node reachable, every node is already boundary or cut, and no
            // candidate is offered.
            if (deepest < 0) return result;
            Add(Shortest(deepest, boundary, -1));

            var local = ArgMax(value, i => !boundary[i]);
            if (local >= 0) Add(Shortest(local, boundary, -1));
            var remote = ArgMax(value, i => boundary[i]);
            if (remote >= 0) Add(Shortest(deepest, boundary, remote));
            return result;
        }

        private int ArgMax(double[] value, Func<int, bool> allowed)
        {
            var best = -1;
            for (var i = 0; i < value.Length; i++)
                if (_triangles[i].Count > 0 && allowed(i) && (best < 0 || value[i] > value[best])) best = i;
            return best;
        }

        private static bool Same(int[] a, int[] b)
        {
            if (a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Đỉnh trong xa bờ nhất: Dijkstra đa nguồn lan từ mọi đỉnh bờ, rồi chọn đỉnh trong có khoảng
        /// cách lớn nhất.
        /// </summary>
        private int Deepest(bool[] boundary)
        {
            var n = _mesh.NodeCount;
            var distance = new double[n];
            var open = new SortedSet<(double Distance, int Node)>();
            for (var i = 0; i < n; i++)
            {
                distance[i] = double.PositiveInfinity;
                // Only nodes that are on the boundary and belong to a triangle seed the search.
                // Interior nodes that cannot be reached stay at infinity and are never chosen.
                if (!boundary[i] || _triangles[i].Count == 0) continue;
                distance[i] = 0;
                open.Add((0.0, i));
            }

            while (open.Count > 0)
            {
                var (d, i) = open.Min;
                open.Remove(open.Min);
                foreach (var (j, length, _) in _adjacent[i])
                {
                    // The spread never enters another boundary node, so a distance measures the
                    // path through the interior only.
                    if (boundary[j]) continue;
                    var alternative = d + length;
                    if (alternative < distance[j])
                    {
                        // SortedSet has no decrease-key operation, so the old entry is removed by
                        // its exact (distance, node) pair before the new distance goes in.
                        if (!double.IsPositiveInfinity(distance[j])) open.Remove((distance[j], j));
                        distance[j] = alternative;
                        open.Add((alternative, j));
                    }
                }
            }

            var best = -1;
            for (var i = 0; i < n; i++)
                if (!boundary[i] && !double.IsPositiveInfinity(distance[i]) && (best < 0 || distance[i] > distance[best])) best = i;
            return best;
        }

        private int[]? Shortest(int source, bool[] boundary, int target)
        {
            var n = _mesh.NodeCount;
            var distance = new double[n];
            var prev = new int[n];
            for (var i = 0; i < n; i++) { distance[i] = double.PositiveInfinity; prev[i] = -1; }
            distance[source] = 0;
            var open = new SortedSet<(double Distance, int Node)> { (0.0, source) };
            var reached = -1;
            while (open.Count > 0)
            {
                var (d, i) = open.Min;
                open.Remove(open.Min);
                // Tới bờ là dừng; có đích thì chỉ dừng ở đúng đích, không đi xuyên qua các nút bờ khác.
                if (i != source && boundary[i]) { if (target >= 0 && i != target) continue; reached = i; break; }
                // Weights rather than plain lengths are used here, so paths bend toward
                // high-curvature regions.
                foreach (var (j, _, weight) in _adjacent[i])
                {
                    // With a target, other boundary nodes are never entered. Without one, the
                    // first boundary node popped ends the search.
                    if (boundary[j] && target >= 0 && j != target) continue;
                    var alternative = d + weight;
                    if (alternative < distance[j])
                    {
                        if (!double.IsPositiveInfinity(distance[j])) open.Remove((distance[j], j));
                        distance[j] = alternative; prev[j] = i;
                        open.Add((alternative, j));
                    }
                }
            }
            // A null result means no allowed boundary node could be reached. Add discards it.
            if (reached < 0) return null;
            var path = new List<int>();
            for (var cursor = reached; cursor >= 0; cursor = prev[cursor]) path.Add(cursor);
            path.Reverse();
            return path.ToArray();
        }

        private static double Angle(V3 at, V3 p, V3 q)
        {
            var u = p - at; var v = q - at;
            var ul = u.Length; var vl = v.Length;
            // A zero-length or NaN side gives an angle of 0 instead of a NaN from Acos. The clamp
            // guards against rounding pushing the cosine beyond ±1.
            if (!(ul > 0) || !(vl > 0)) return 0;
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, u.Dot(v) / (ul * vl))));
        }
    }
}
