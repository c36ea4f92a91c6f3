/*
 * Simulates drawing a flat blank into the part described by a DrawGeometry as a chain of static
 * equilibrium problems, with no time or mass. Run validates the inputs, Prepare precomputes
 * per-triangle reference inverses and volumes, and Execute advances the stroke in adaptive stages.
 * Each TryStage slices the contact contour at the stage level and holds already pinned nodes at
 * developed plan positions. It minimises the membrane energy of the free nodes with a shifted
 * Newton solver, pins free nodes that ended inside the contour onto the punch surface, and checks
 * the plastic increment. Only Accept writes the committed state, so a failed trial leaves it
 * untouched and Execute retries with a smaller step. Finish then converts that state into final
 * node positions, rim misses and thicknesses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace ToolCore.Blank;

/// <summary>
/// Mô phỏng dập kéo bằng thế năng toàn phần rời rạc: tại mỗi nấc hành trình chày, tìm hình
/// cân bằng phẳng của phần phôi còn tự do, nút đi vào trong đường tiếp xúc bị ghim lên mặt chày.
/// Chạy đến hết hành trình.
/// <para>
/// Đây không phải mô phỏng thời gian (không có khối lượng): nó giải một chuỗi bài toán trạng thái
/// dừng.
/// </para>
/// </summary>
internal sealed class DrawSimulation
{
    /// <summary>
    /// Upper limit on the number of parallel chunks Energy splits the elements into.
    /// </summary>
    private const int MaxChunks = 8;
    /// <summary>Usually prevents tiny two-thread chunks without throwing away the multicore fallback.</summary>
    private const int MinElementsPerChunk = 48;
    private readonly DrawGeometry _geo;
    private readonly ElastoPlasticMembrane _material;
    private readonly double _t0;
    private readonly DrawSimulationOptions _opt;
    /// <summary>
    /// The clock starts when the object is constructed; MaxSeconds 0 disables the check.
    /// </summary>
    private bool Expired => _opt.MaxSeconds > 0 && _clock.Elapsed.TotalSeconds > _opt.MaxSeconds;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private readonly int _nodeCount;
    private readonly Tri[] _tri;
    private readonly V2[] _ref;
    /// <summary>
    /// Per-element inverse of the reference triangle and its reference volume t0·|det0|, both
    /// filled by Prepare before any energy is evaluated.
    /// </summary>
    private readonly double[] _p11, _p12, _p21, _p22, _v0;
    /// <summary>
    /// Elements touching each node; NewtonStage uses this to limit how far a node may move in one
    /// step.
    /// </summary>
    private readonly List<int>[] _nodeElements;
    /// <summary>
    /// Orientation sign of the first reference triangle. Prepare rejects mixed orientations, so
    /// every element's current plan cross product must share this sign.
    /// </summary>
    private readonly double _referenceSign;

    // Trạng thái phôi: vị trí phẳng, nút đã gắn và điểm gắn trên mặt chày
    private readonly V2[] _p;
    /// <summary>
    /// True once a node is pinned to the punch; Accept only ever sets it, so a pinned node never
    /// becomes free again.
    /// </summary>
    private readonly bool[] _frozen;
    /// <summary>
    /// Capture point of each pinned node in the geometry's plan and height coordinates; TryStage
    /// develops it back into the plane and Finish reports it.
    /// </summary>
    private readonly V3[] _q;
    /// <summary>
    /// Slope recorded at capture; Finish divides the rim node's depth by it, never using less than
    /// 0.2.
    /// </summary>
    private readonly double[] _captureSlope;
    /// <summary>
    /// Last accepted material state of each element; trial stages evaluate from it but never write
    /// to it.
    /// </summary>
    private ElastoPlasticMembrane.State[] _state;
    /// <summary>
    /// Bình phương cạnh đã gắn nếu tam giác đã có một cạnh gắn hai đầu (thử nghiệm
    /// <see cref="DrawSimulationOptions.HoldFrozenEdges"/>), NaN nếu chưa.
    /// </summary>
    private readonly double[] _frozenEdgeSq;
    /// <summary>
    /// Force unit: initial yield stress × t0 × median edge. For example, 200 × 1 × 2 gives 400,
    /// which sets the Newton tolerances at 4e-6 and 0.08.
    /// </summary>
    private double _forceScale;

    private DrawSimulation(DrawGeometry geo, ElastoPlasticMembrane material, double thickness0,
        V2[] reference, Tri[] triangles, DrawSimulationOptions options)
    {
        _geo = geo;
        _material = material;
        _t0 = thickness0;
        _opt = options;
        _nodeCount = reference.Length;
        _tri = triangles;
        _ref = reference;
        int m = triangles.Length;
        _p11 = new double[m]; _p12 = new double[m]; _p21 = new double[m]; _p22 = new double[m];
        _v0 = new double[m];
        _nodeElements = new List<int>[_nodeCount];
        for (int i = 0; i < _nodeCount; i++) _nodeElements[i] = new List<int>();
        for (int e = 0; e < m; e++)
        {
            Tri tri = triangles[e];
            _nodeElements[tri.A].Add(e);
            _nodeElements[tri.B].Add(e);
            _nodeElements[tri.C].Add(e);
        }
        // The blank starts flat at its reference positions, with every node free.
        _p = (V2[])reference.Clone();
        _frozen = new bool[_nodeCount];
        _q = new V3[_nodeCount];
        _captureSlope = new double[_nodeCount];
        _frozenEdgeSq = new double[m];
        for (int e = 0; e < m; e++) _frozenEdgeSq[e] = double.NaN;
        _state = new ElastoPlasticMembrane.State[m];
        // An empty mesh defaults to positive orientation.
        _referenceSign = m > 0 && Cst.SignedArea(reference[triangles[0].A], reference[triangles[0].B], reference[triangles[0].C]) < 0.0
            ? -1.0 : 1.0;
    }

    /// <summary>Chuẩn bị phần tử: nghịch đảo tham chiếu và thể tích ban đầu; chuỗi rỗng nếu phôi hợp lệ.</summary>
    private string Prepare()
    {
        int negative = 0, positive = 0;
        for (int e = 0; e < _tri.Length; e++)
        {
            Tri tri = _tri[e];
            if (!HenckyTriangle.ReferenceInverse(_ref[tri.A], _ref[tri.B], _ref[tri.C],
                    out _p11[e], out _p12[e], out _p21[e], out _p22[e], out double det0))
                return $"phôi có tam giác suy biến (tam giác {e})";
            // Counts both orientations so a blank mixing flipped and unflipped triangles is
            // rejected after the loop.
            if (det0 > 0.0) positive++; else negative++;
            _v0[e] = _t0 * Math.Abs(det0);
        }
        if (negative > 0 && positive > 0)
            return $"phôi có tam giác lật lẫn với tam giác thuận ({negative}/{_tri.Length})";
        return "";
    }

    /// <summary>Số ô vỏ bao khi mọi nút đều tự do: cỡ bài toán lớn nhất.</summary>
    private long FullEnvelopeEntries()
    {
        // Two DOFs per node. Keys are row·n + column with row ≥ column, the same lower-triangle
        // layout BuildPattern uses.
        int n = 2 * _nodeCount;
        var keys = new HashSet<long>();
        Span<int> d = stackalloc int[6];
        foreach (Tri tri in _tri)
        {
            d[0] = 2 * tri.A; d[1] = 2 * tri.A + 1;
            d[2] = 2 * tri.B; d[3] = 2 * tri.B + 1;
            d[4] = 2 * tri.C; d[5] = 2 * tri.C + 1;
            for (int i = 0; i < 6; i++) for (int j = 0; j <= i; j++)
                keys.Add((long)Math.Max(d[i], d[j]) * n + Math.Min(d[i], d[j]));
        }
        // Diagonal entries are always present, because Newton adds its shift to them.
        for (int i = 0; i < n; i++) keys.Add((long)i * n + i);
        // Each stage's pattern covers only free DOFs and is therefore no larger, so this bounds
        // the worst stage.
        return EnvelopePattern.Build(n, keys).Entries;
    }

    /// <summary>Chạy mô phỏng dập kéo cho phôi đã cho.</summary>
    public static DrawSimulationResult Run(DrawGeometry geo, ElastoPlasticMembrane material,
        double thickness0, V2[] reference, Tri[] triangles, DrawSimulationOptions options)
    {
        if (geo == null) throw new ArgumentNullException(nameof(geo));
        if (material == null) throw new ArgumentNullException(nameof(material));
        if (reference == null) throw new ArgumentNullException(nameof(reference));
        if (options == null) throw new ArgumentNullException(nameof(options));
        var result = new DrawSimulationResult();
        // The negated comparisons also reject NaN thickness and NaN options.
        if (!(thickness0 > 0.0) || reference.Length != geo.NodeCount
            || !(options.MaxStrokeStepMm > 0.0) || !(options.MaxPlasticIncrement > 0.0)
            || !(options.RestraintNPerMm >= 0.0) || !(options.CaptureDepthFraction > 0.0))
        {
            result.Message = "thông số không hợp lệ"; return result;
        }
        var sim = new DrawSimulation(geo, material, thickness0, reference, triangles, options);
        string prepare = sim.Prepare();
        if (prepare.Length > 0) { result.Message = prepare; return result; }
        long full = sim.FullEnvelopeEntries();
        if (full > options.MaxEnvelopeEntries)
        {
            result.Message = $"lưới quá lớn cho R3b: Hessian vỏ bao {full} ô > trần {options.MaxEnvelopeEntries} ({geo.NodeCount} nút)";
            result.Fatal = true;
            return result;
        }
        var timer = Stopwatch.StartNew();
        sim.Execute(result);
        result.ElapsedSeconds = timer.Elapsed.TotalSeconds;
        return result;
    }

    /// <summary>Hành trình còn lại sau một nấc; trả 0 (nấc cuối) khi phần còn lại không đáng kể
    /// hoặc mức cắt đã tới mức cuối.</summary>
    internal static double StageTarget(double target, double height, double endLevel)
    {
        // Example: height 20 and end level 19.998 turn a target of 0.001 into 0, because the level
        // 19.999 is already past the end level.
        if (target < 1e-9 * height || height - target >= endLevel) return 0.0;
        return target;
    }

    /// <summary>Mức cắt của một nấc; nấc cuối dùng mức cuối.</summary>
    internal static double StageLevel(double target, double height, double endLevel)
        => target != 0.0 ? height - target : endLevel;

    private void Execute(DrawSimulationResult result)
    {
        double height = _geo.Height;
        // The step never exceeds the part height.
        double maxStep = Math.Min(_opt.MaxStrokeStepMm, height);
        // Nấc đầu nhỏ: mặc định 5% bước lớn nhất, không quá nửa chiều cao.
        double firstStep = _opt.FirstStrokeMm > 0 ? _opt.FirstStrokeMm : 0.05 * maxStep;
        firstStep = Math.Min(firstStep, 0.5 * height);

        // remaining is the stroke still to go. A stage's target is what remains after it, and its
        // slice level is height − target.
        double remaining = height;
        double endLevel = _geo.EndLevel(_opt.EndLevelFraction);
        // Force scale used by NewtonStage's convergence thresholds.
        _forceScale = _material.Hardening.Stress(0.0) * _t0 * Math.Max(_geo.MedianEdge, 1e-6);
        int halvings = 0;
        bool first = true;
        string lastFailure = "";
        double maxPlastic = 0.0;

        while (remaining > 0.0)
        {
            BlankCancellation.ThrowIfRequested();
            if (Expired)
            {
                result.Message = $"quá thời gian {_opt.MaxSeconds:0} s ở hành trình {height - remaining:0.###}/{height:0.###} mm";
                return;
            }
            double tentative = first ? firstStep : maxStep;
            // Example: height 20 and first step 0.025 give target 19.975, so the first contour is
            // sliced 0.025 above the part bottom.
            double target = StageTarget(first ? height - firstStep : Math.Max(0.0, remaining - tentative), height, endLevel);
            var trial = TryStage(target, out string failure);
            if (trial == null)
            {
                lastFailure = failure;
                _opt.Log?.Invoke($"   NẤC HỎNG: {failure}");
                if (first)
                {
                    // Nấc đầu không giải được: chia đôi nấc đầu.
                    firstStep *= 0.5;
                    result.StepHalvings++;
                    if (++halvings > 10 || firstStep < 1e-7 * height)
                    {
                        result.Message = "nấc đầu (đáy chày chạm phôi) không giải được: " + failure;
                        return;
                    }
                }
                else
                {
                    // Later stages halve maxStep and retry from the same remaining stroke, up to
                    // MaxHalvings times in a row.
                    maxStep = Math.Min(maxStep, tentative) * 0.5;
                    result.StepHalvings++;
                    if (++halvings > _opt.MaxHalvings || maxStep < 1e-7 * height)
                    {
                        result.Message = $"không hội tụ ở hành trình {height - remaining:0.###}/{height:0.###} mm: {lastFailure}";
                        return;
                    }
                }
                continue; // cùng mức chày, nấc nhỏ hơn
            }
            // The halving counter counts only consecutive failures.
            halvings = 0;
            _opt.Log?.Invoke($"   nấc xong: {trial.Iterations} vòng Newton, gia số dẻo lớn nhất {trial.MaxIncrement:E2}, đã gắn {trial.FrozenTotal}, bước kế {tentative:0.####}");
            Accept(trial);
            result.Stages++;
            result.NewtonIterations += trial.Iterations;
            maxPlastic = Math.Max(maxPlastic, trial.MaxIncrement);
            _opt.StageObserver?.Invoke(target, trial.FrozenTotal, trial.Iterations, trial.MaxIncrement);
            remaining = target;
            first = false;
            // Nấc thành công: nới bước thêm 50%, không vượt bước lớn nhất.
            maxStep = Math.Min(_opt.MaxStrokeStepMm, Math.Max(maxStep, tentative) * 1.5);
        }
        result.MaxPlasticIncrement = maxPlastic;
        // Finish runs only once remaining reaches 0, that is after the final stage at the end
        // level.
        Finish(result);
    }

    /// <summary>Nhận nấc: đẩy vị trí nút; nút vừa gắn lưu <see cref="_q"/>; renvabex nhớ trạng thái gắn.</summary>
    private void Accept(StageTrial trial)
    {
        // Pinned nodes keep their last flat position in _p; from then on their shape is carried by
        // _q.
        for (int i = 0; i < _nodeCount; i++) if (!_frozen[i]) _p[i] = trial.Positions[i];
        for (int j = 0; j < trial.Freeze.Count; j++)
        {
            int node = trial.Freeze[j];
            _frozen[node] = true;
            _q[node] = trial.FreezeAt[j];
            _captureSlope[node] = trial.FreezeSlope[j];
        }
        for (int k = 0; k < trial.TouchedElements.Count; k++)
            _state[trial.TouchedElements[k]] = trial.NewStates[k];
        // TryStage supplies a baseline only when an element's entry is still NaN, so each held
        // edge keeps the squared length from the stage where it was first held.
        foreach ((int element, double baseline) in trial.EdgeBaselines)
            _frozenEdgeSq[element] = baseline;
    }

    /// <summary>Giải một nấc; null cùng lý do nếu hỏng. _state KHÔNG được renvabex với trạng thái thử.</summary>
    private StageTrial TryStage(double target, out string failure)
    {
        failure = "";
        double height = _geo.Height;
        // Final stages (target 0) slice at the end level, all others at height − target.
        double level = StageLevel(target, height, _geo.EndLevel(_opt.EndLevelFraction));
        DrawContour? slice = _geo.Slice(level, out string sliceFailure);
        if (slice == null) { failure = "đường tiếp xúc: " + sliceFailure; return null; }

        // Độ sâu chụp: tỷ phần của cạnh ngắn trung vị trong các phần tử tự do.
        var minEdges = new List<double>();
        // Only elements with no pinned node contribute their shortest current edge.
        for (int e = 0; e < _tri.Length; e++)
        {
            Tri tri = _tri[e];
            if (_frozen[tri.A] || _frozen[tri.B] || _frozen[tri.C]) continue;
            minEdges.Add(Math.Min((_p[tri.B] - _p[tri.A]).Length,
                Math.Min((_p[tri.C] - _p[tri.B]).Length, (_p[tri.A] - _p[tri.C]).Length)));
        }
        minEdges.Sort();
        // Falls back to the geometry's median edge when every element touches a pinned node.
        double meshEdge = minEdges.Count > 0 ? minEdges[minEdges.Count / 2] : _geo.MedianEdge;
        // Example: a fraction of 0.8 and a median short edge of 1.5 mm allow nodes to sit 1.2 mm
        // inside the contour on sloped ground.
        double depth = Math.Max(_opt.CaptureDepthFraction * meshEdge, 1e-9);

        // free is the _frozen array itself, so free[i] is true for pinned nodes, which get no DOF.
        bool[] free = _frozen;
        // dofOf maps each unpinned node to its index among freeNodes, and maps pinned nodes to −1.
        int[] dofOf = new int[_nodeCount];
        var freeNodes = new List<int>();
        for (int i = 0; i < _nodeCount; i++)
        {
            dofOf[i] = -1;
            if (free[i]) continue;
            dofOf[i] = freeNodes.Count;
            freeNodes.Add(i);
        }
        // Only elements with at least one unpinned node enter the energy; fully pinned elements
        // stay at their committed state.
        var dofElements = new List<int>();
        for (int e = 0; e < _tri.Length; e++)
        {
            Tri tri = _tri[e];
            if (dofOf[tri.A] >= 0 || dofOf[tri.B] >= 0 || dofOf[tri.C] >= 0) dofElements.Add(e);
        }
        int nDof = 2 * freeNodes.Count;

        // Triển khai phẳng nút gắn: đặt nút ra ngoài chân trên đường tiếp xúc, cách chân đúng
        // khoảng cách thẳng từ chân tới điểm gắn trên mặt chày.
        var developed = new V2[_nodeCount];
        var handled = new bool[_nodeCount];
        // Develops each pinned node that shares an element with an unpinned one back into the
        // plane, placing it on the contour at its foot.
        foreach (int e in dofElements)
        {
            Tri tri = _tri[e];
            foreach (int node in new int[] { tri.A, tri.B, tri.C })
                if (free[node] && !handled[node])
                {
                    handled[node] = true;
                    V3 q = _q[node];
                    if (!slice.Foot(q.X, q.Y, out double footX, out double footY, out double tx, out double ty,
                            out _, out _, out _, out _))
                    {
                        failure = $"nút gắn {node} kề nút tự do mà ở xa đường tiếp xúc";
                        return null;
                    }
                    // Distance from the foot to the capture point, including the height drop. A
                    // capture point 3 mm from the foot in plan and 4 mm below the level gives 5
                    // mm.
                    double height2 = q.Z - level;
                    double expectedRim = Math.Sqrt((q.X - footX) * (q.X - footX) + (q.Y - footY) * (q.Y - footY) + height2 * height2);
                    // The developed node sits that distance from the foot along the direction (tx,
                    // ty) that Foot returns.
                    developed[node] = new V2(footX + expectedRim * tx, footY + expectedRim * ty);
                }
        }

        // Hiệu chỉnh Gram để giữ chiều dài cạnh gắn hai đầu (tuỳ chọn).
        var gram = new double[3 * dofElements.Count];
        var edgeBaselines = new List<(int element, double baseline)>();
        if (_opt.HoldFrozenEdges)
            for (int k = 0; k < dofElements.Count; k++)
            {
                int e = dofElements[k];
                Tri t = _tri[e];
                bool a = free[t.A], b = free[t.B], c = free[t.C];
                // Only elements with exactly two pinned nodes carry a held edge.
                if ((a ? 1 : 0) + (b ? 1 : 0) + (c ? 1 : 0) != 2) continue;
                // f and o are the two pinned nodes: A and B, A and C, or B and C.
                int f = a ? t.A : t.B; // hai nút gắn
                int o = c ? t.C : t.B;
                double ex = developed[f].X - developed[o].X, ey = developed[f].Y - developed[o].Y;
                double lenSq = ex * ex + ey * ey;
                double baseline = _frozenEdgeSq[e];
                // On the first stage in which an element's edge is held, its current squared
                // length becomes the baseline.
                if (double.IsNaN(baseline))
                {
                    baseline = lenSq;
                    edgeBaselines.Add((e, lenSq));
                }
                // Which Gram entries receive the length correction depends on whether the held
                // edge is BC, AB or AC.
                if (!a) gram[3 * k + 1] = 0.5 * (lenSq - baseline);
                else
                {
                    if (b) gram[3 * k] = baseline - lenSq; else gram[3 * k + 2] = baseline - lenSq;
                    gram[3 * k + 1] = 0.5 * (baseline - lenSq);
                }
            }

        var ctx = new StageContext { Contour = slice, FreeNodes = freeNodes.ToArray(), DofOf = dofOf,
            DofElements = dofElements.ToArray(), NDof = nDof, Gram = gram, Frozen = free, Developed = developed };
        BuildRestraint(ctx);
        var x = new double[nDof];
        string Describe(int node)
        {
            if (!ctx.Frozen[node]) return $"{node}: tự do p ({x[2 * ctx.DofOf[node]]:0.###}, {x[2 * ctx.DofOf[node] + 1]:0.###})";
            return $"{node}: gắn q({_q[node].X:0.###}, {_q[node].Y:0.###}, {_q[node].Z:0.###}) triển khai ({developed[node].X:0.###}, {developed[node].Y:0.###})";
        }
        // The Newton start is the committed flat position of each unpinned node.
        for (int k = 0; k < freeNodes.Count; k++)
        { x[2 * k] = _p[freeNodes[k]].X; x[2 * k + 1] = _p[freeNodes[k]].Y; }
        // Start is kept so that Energy can charge the restraint work on displacement made during
        // this stage.
        ctx.Start = (double[])x.Clone();
        if (_opt.Log != null)
            _opt.Log($"nấc δ {target:0.####}: mức {level:0.####}, chu vi {slice.Perimeter:0.##}, đã gắn {_nodeCount - freeNodes.Count}, tự do {freeNodes.Count}, phần tử {dofElements.Count}, nút chịu cản {ctx.Restraint.Count}, cạnh tự do {meshEdge:0.###}");

        var trial = new StageTrial { EdgeBaselines = edgeBaselines };
        // With every node pinned there is nothing to solve, and the stage goes straight to the
        // capture and plastic checks.
        if (nDof > 0)
        {
            if (!NewtonStage(ctx, x, out int iterations, out string why))
            { failure = "Newton: " + why; return null; }
            trial.Iterations = iterations;
        }

        // Nút tự do đã vào trong đường tiếp xúc được ghim lên mặt chày.
        for (int k = 0; k < freeNodes.Count; k++)
        {
            double px = x[2 * k], py = x[2 * k + 1];
            bool foot = slice.Foot(px, py, out double fx, out double fy, out double tx, out double ty,
                out double distance, out double ndx, out double ndy, out double ndz);
            // A node counts as inside when Foot reports a positive distance, or, when Foot finds
            // no segment, when Contains says so.
            if (!(foot ? distance > 0.0 : slice.Contains(px, py))) continue;
            int node = freeNodes[k];
            double captureX, captureY, captureZ, captureSlope;
            // Flat means the height surface exists under the node and its plan gradient is at most
            // FlatTan.
            bool flat = _geo.HeightAt(px, py, out double surfaceZ, out double sgx, out double sgy) &&
                        Math.Sqrt(sgx * sgx + sgy * sgy) <= DrawGeometry.FlatTan;
            if (foot)
            {
                distance = Math.Max(distance, 0.0);
                // A node that went deeper than the capture depth on sloped ground fails the stage,
                // which makes Execute halve the step.
                if (distance > depth && !flat)
                {
                    failure = $"nút {node} vào sâu {distance:0.###} mm (> {depth:0.###}) trong vùng dốc — nấc quá lớn";
                    return null;
                }
                // The capture point is found by walking down the surface from the foot. If the
                // walk leaves the indexed surface, the capture point falls back to a straight
                // offset along (ndx, ndy, ndz).
                if (!_geo.WalkDown(fx, fy, tx, ty, level, distance, out captureX, out captureY, out captureZ))
                { captureX = fx + distance * ndx; captureY = fy + distance * ndy; captureZ = level + distance * ndz; }
                // The capture slope is never less than 0.05.
                captureSlope = Math.Max(-ndz, 0.05);
            }
            else if (flat)
            {
                // Nút trong đường tiếp xúc trên vùng gần phẳng: gắn thẳng lên mặt chày.
                captureX = px; captureY = py; captureZ = surfaceZ;
                captureSlope = 0.2;
            }
            else
            {
                failure = $"nút {node} vào trong đường tiếp xúc trên vùng dốc mà không có đoạn đường nào gần";
                return null;
            }
            trial.Freeze.Add(node);
            trial.FreezeAt.Add(new V3(captureX, captureY, captureZ));
            trial.FreezeSlope.Add(captureSlope);
        }

        // Gia số dẻo của các phần tử có nút tự do.
        double maxIncrement = 0.0; int worst = -1; int maxElement = 0;
        var u = new double[3];
        for (int k = 0; k < dofElements.Count; k++)
        {
            int e = dofElements[k];
            Tri tri = _tri[e];
            V3 a = NodePosition(ctx, tri.A, x), b = NodePosition(ctx, tri.B, x), c = NodePosition(ctx, tri.C, x);
            if (!HenckyTriangle.StrainCoordinates(b - a, c - a, _p11[e], _p12[e], _p21[e], _p22[e],
                    gram[3 * k], gram[3 * k + 1], gram[3 * k + 2], out double l1, out double l2, out double l3))
            {
                failure = $"tam giác {e} suy biến";
                return null;
            }
            // Updates from the committed state; the new state is only stored in the trial.
            if (!_material.Update(in _state[e], l1, l2, l3, out _, u, null, out ElastoPlasticMembrane.State ns))
            {
                failure = $"ánh xạ trả về hỏng ở tam giác {e}";
                return null;
            }
            double increment = ns.Alpha - _state[e].Alpha;
            if (increment > maxIncrement)
            {
                maxIncrement = increment;
                worst = e;
                maxElement = k;
            }
            trial.TouchedElements.Add(e);
            trial.NewStates.Add(ns);
        }

        // Exceeding the cap rejects the stage, which makes Execute retry with a smaller step.
        if (maxIncrement > _opt.MaxPlasticIncrement)
        {
            failure = $"gia số dẻo {maxIncrement:0.####} vượt trần {_opt.MaxPlasticIncrement:0.###}";
            if (_opt.Log != null && _opt.Probe && worst >= 0)
            {
                Tri bad = _tri[worst];
                _opt.Log($"      phần tử {worst} tăng dẻo lớn nhất: A [{Describe(bad.A)}]; B [{Describe(bad.B)}]; C [{Describe(bad.C)}]; tham chiếu A ({_ref[bad.A].X:0.###}, {_ref[bad.A].Y:0.###}) B ({_ref[bad.B].X:0.###}, {_ref[bad.B].Y:0.###}) C ({_ref[bad.C].X:0.###}, {_ref[bad.C].Y:0.###}); Gram d11 {gram[3 * maxElement]:0.####} d12 {gram[3 * maxElement + 1]:0.####} d22 {gram[3 * maxElement + 2]:0.####}");
            }
            return null;
        }

        trial.MaxIncrement = maxIncrement;
        // Positions copies every committed position and overwrites those of the unpinned nodes
        // with the solution.
        trial.Positions = new V2[_nodeCount];
        for (int i = 0; i < _nodeCount; i++) trial.Positions[i] = _p[i];
        for (int k = 0; k < freeNodes.Count; k++) trial.Positions[freeNodes[k]] = new V2(x[2 * k], x[2 * k + 1]);
        trial.FrozenTotal = 0;
        // The count includes nodes pinned earlier plus those this trial will pin.
        for (int i = 0; i < _nodeCount; i++) if (_frozen[i]) trial.FrozenTotal++;
        trial.FrozenTotal += trial.Freeze.Count;
        return trial;
    }

    /// <summary>Toạ độ nút trong mặt phẳng: nút gắn lấy vị trí triển khai, nút tự do lấy từ x.</summary>
    private V3 NodePosition(StageContext c, int node, double[] x)
    {
        // Pinned nodes use their developed position; unpinned nodes read their pair from x. Every
        // node lies in the plane z = 0.
        if (c.Frozen[node])
        {
            V2 d = c.Developed[node];
            return new V3(d.X, d.Y, 0.0);
        }
        int k = c.DofOf[node];
        return new V3(x[2 * k], x[2 * k + 1], 0.0);
    }

    /// <summary>Lực cản phân bố dọc đường tiếp xúc, dồn vào nút tự do gần nhất trong số các nút
    /// tự do kề nút gắn.</summary>
    private void BuildRestraint(StageContext c)
    {
        c.Restraint.Clear();
        // A zero or NaN restraint adds no force.
        if (!(_opt.RestraintNPerMm > 0.0)) return;
        var anchors = new HashSet<int>();
        // Anchors are unpinned nodes that share an element with a pinned node, the front just
        // outside the contact line.
        foreach (int e in c.DofElements)
        {
            Tri tri = _tri[e];
            var nodes = new int[] { tri.A, tri.B, tri.C };
            bool touches = false;
            foreach (int n in nodes) if (c.Frozen[n]) touches = true;
            if (touches) foreach (int n in nodes) if (!c.Frozen[n]) anchors.Add(n);
        }
        if (anchors.Count == 0) return;
        DrawContour contour = c.Contour;
        // Scaling by RimLength/Perimeter keeps the total restraint fixed. Example: 10 N/mm with a
        // rim of 300 mm and a contour of 150 mm gives 20 N/mm, or 3000 in total.
        double forcePerMm = _opt.RestraintNPerMm * _geo.RimLength / contour.Perimeter;
        var pending = new Dictionary<int, (double rhs0, double rhs1)>();
        for (int i = 0; i < contour.Count; i++)
        {
            double mx = 0.5 * (contour.Ax[i] + contour.Bx[i]), my = 0.5 * (contour.Ay[i] + contour.By[i]);
            int nearest = -1;
            double best = double.PositiveInfinity;
            foreach (int node in anchors)
            {
                // The nearest anchor is chosen by its committed position, not by the stage's
                // current solution.
                double dx = _p[node].X - mx, dy = _p[node].Y - my;
                double d = dx * dx + dy * dy;
                if (d < best) { best = d; nearest = node; }
            }
            // (nx, ny) is the segment's left, inward normal; each segment's force pushes its
            // anchor the opposite way.
            double nx = -(contour.By[i] - contour.Ay[i]) / contour.Length[i], ny = (contour.Bx[i] - contour.Ax[i]) / contour.Length[i];
            double f = forcePerMm * contour.Length[i];
            // Forces from several segments landing on the same anchor are summed.
            pending.TryGetValue(nearest, out var pair);
            pending[nearest] = (pair.rhs0 - f * nx, pair.rhs1 - f * ny);
        }
        foreach (KeyValuePair<int, (double rhs0, double rhs1)> kv in pending)
            c.Restraint.Add((kv.Key, kv.Value.rhs0, kv.Value.rhs1));
    }

    /// <summary>Mẫu vỏ bao Hessian của nấc và vị trí renvabex của từng phần tử trong mẫu.</summary>
    private void BuildPattern(StageContext c)
    {
        var cells = new HashSet<long>();
        var dofs = new List<int[]>();
        foreach (int e in c.DofElements)
        {
            Tri tri = _tri[e];
            var nodes = new int[] { tri.A, tri.B, tri.C };
            var d = new List<int>();
            foreach (int node in nodes)
                if (c.DofOf[node] >= 0) { d.Add(2 * c.DofOf[node]); d.Add(2 * c.DofOf[node] + 1); }
            // Keys use the same lower-triangle layout as FullEnvelopeEntries, but only over this
            // stage's free DOFs.
            for (int i = 0; i < d.Count; i++) for (int j = 0; j <= i; j++)
                cells.Add((long)Math.Max(d[i], d[j]) * c.NDof + Math.Min(d[i], d[j]));
            dofs.Add(d.ToArray());
        }
        for (int i = 0; i < c.NDof; i++) cells.Add((long)i * c.NDof + i);
        c.Pattern = EnvelopePattern.Build(c.NDof, cells);
        c.Dofs = dofs.ToArray();
        c.Slots = new long[c.DofElements.Length][];
        for (int k = 0; k < dofs.Count; k++)
        {
            int d = dofs[k].Length;
            // Packed lower triangle of the element's d free DOFs: d(d + 1)/2 slots, 21 when all
            // three nodes are free.
            var slots = new long[d * (d + 1) / 2];
            int t = 0;
            for (int i = 0; i < d; i++) for (int j = 0; j <= i; j++)
                slots[t++] = c.Pattern.Slot(dofs[k][i], dofs[k][j]);
            c.Slots[k] = slots;
        }
        // Diagonal slots let NewtonStage read the diagonal and add its shift.
        c.DiagonalSlot = new long[c.NDof];
        for (int k = 0; k < c.NDof; k++) c.DiagonalSlot[k] = c.Pattern.Slot(k, k);
    }

    /// <summary>Thế năng toàn phần; tuỳ chọn gradien (trên mỗi DOF) và vỏ bao Hessian renvabex vào mẫu.
    /// Trả +∞ nếu có tam giác lật hoặc vật liệu không cập nhật được.</summary>
    private double Energy(StageContext c, double[] x, double[] gradient, double[] values)
    {
        int elements = c.DofElements.Length;
        // The per-element caches are reallocated only when the element count changes.
        if (c.ElementEnergy.Length != elements)
        {
            c.ElementEnergy = new double[elements];
            c.ElementGradient = new double[6 * elements];
            c.ElementHessian = new double[21 * elements];
        }
        bool wantGradient = gradient != null;
        bool wantHessian = values != null;
        // Example: 100 elements give min(8, 2) = 2 chunks, while 47 give 1 and run without
        // Parallel.For.
        int chunks = Math.Max(1, Math.Min(MaxChunks, elements / MinElementsPerChunk));
        if (c.Scratch.Length != chunks)
        {
            c.Scratch = new ChunkScratch[chunks];
            for (int i = 0; i < chunks; i++) c.Scratch[i] = new ChunkScratch();
        }

        var valid = new bool[chunks];
        if (chunks == 1)
        {
            valid[0] = EvaluateElements(c, x, wantGradient, wantHessian, 0, elements, c.Scratch[0]);
        }
        else
        {
            try
            {
                // Each chunk writes a disjoint range of the element caches and uses its own
                // scratch, so the chunks share no output.
                Parallel.For(0, chunks, k => valid[k] = EvaluateElements(
                    c, x, wantGradient, wantHessian,
                    (int)((long)elements * k / chunks),
                    (int)((long)elements * (k + 1) / chunks), c.Scratch[k]));
            }
            catch (AggregateException error) when (error.InnerExceptions.Count > 0)
            {
                // Parallel.For wraps body failures; rethrow the first one unwrapped.
                ExceptionDispatchInfo.Capture(error.InnerExceptions[0]).Throw();
                throw;
            }
        }
        // One inverted or failed element makes the whole configuration +∞, which the line search
        // rejects.
        foreach (bool ok in valid) if (!ok) return double.PositiveInfinity;

        if (gradient != null) Array.Clear(gradient, 0, gradient.Length);
        if (values != null) Array.Clear(values, 0, values.Length);
        double total = 0.0;
        // Elements share DOFs, so gradient and Hessian are assembled serially after all chunks
        // finish.
        for (int k = 0; k < elements; k++)
        {
            total += c.ElementEnergy[k];
            if (gradient == null) continue;
            int[] d = c.Dofs[k];
            for (int i = 0; i < d.Length; i++) gradient[d[i]] += c.ElementGradient[6 * k + i];
            if (values != null)
            {
                long[] slots = c.Slots[k];
                for (int i = 0; i < slots.Length; i++) values[slots[i]] += c.ElementHessian[21 * k + i];
            }
        }
        // Thế của lực cản ngoài: trừ công của lực trên dịch chuyển từ đầu nấc.
        foreach ((int node, double rhs0, double rhs1) in c.Restraint)
        {
            int k = c.DofOf[node];
            if (k < 0) continue;
            // Constant-force potential: subtracting F·(x − Start) makes the restraint act as a
            // fixed load whose gradient is −F.
            total -= rhs0 * (x[2 * k] - c.Start[2 * k]) + rhs1 * (x[2 * k + 1] - c.Start[2 * k + 1]);
            if (gradient != null) { gradient[2 * k] -= rhs0; gradient[2 * k + 1] -= rhs1; }
        }
        return total;
    }

    private bool EvaluateElements(StageContext c, double[] x, bool wantGradient, bool wantHessian,
        int from, int to, ChunkScratch scratch)
    {
        var s = scratch.Stress;
        var tangent = wantGradient ? scratch.Tangent : null;
        var g = scratch.GradX;
        var h = scratch.HessX;
        var node = scratch.Hn;
        for (int k = from; k < to; k++)
        {
            int e = c.DofElements[k];
            Tri tri = _tri[e];
            for (int i = 0; i < 3; i++)
            {
                int n = i == 0 ? tri.A : (i == 1 ? tri.B : tri.C);
                // Pinned nodes are fixed at their developed positions; unpinned ones are free
                // within the plane.
                if (c.Frozen[n]) node[i] = HenckyNode.Fixed(new V3(c.Developed[n].X, c.Developed[n].Y, 0.0));
                else
                {
                    int j = c.DofOf[n];
                    node[i] = HenckyNode.OnPlane(new V3(x[2 * j], x[2 * j + 1], 0.0));
                }
            }
            // Tam giác lật so với phôi: cấu hình không hợp lệ.
            double cross = (node[1].Position.X - node[0].Position.X) * (node[2].Position.Y - node[0].Position.Y)
                         - (node[2].Position.X - node[0].Position.X) * (node[1].Position.Y - node[0].Position.Y);
            // Rejects elements whose orientation differs from the reference sign, or that are
            // collapsed or NaN.
            if (!(cross * _referenceSign > 0.0)) return false;

            double gramD11 = c.Gram[3 * k], gramD12 = c.Gram[3 * k + 1], gramD22 = c.Gram[3 * k + 2];
            double l1, l2, l3;
            if (wantGradient)
            {
                if (!HenckyTriangle.Evaluate(node[0], node[1], node[2],
                        _p11[e], _p12[e], _p21[e], _p22[e], gramD11, gramD12, gramD22,
                        out l1, out l2, out l3, g, h, out _)) return false;
            }
            else
            {
                // Chỉ cần thế năng: tính toạ độ biến dạng, không cần đạo hàm.
                if (!HenckyTriangle.StrainCoordinates(node[1].Position - node[0].Position, node[2].Position - node[0].Position,
                        _p11[e], _p12[e], _p21[e], _p22[e], gramD11, gramD12, gramD22,
                        out l1, out l2, out l3)) return false;
            }
            // The state is evaluated from the committed _state[e], and the updated state is
            // discarded.
            if (!_material.Update(in _state[e], l1, l2, l3, out double density, s, tangent, out _))
                return false;
            double v0 = _v0[e];
            c.ElementEnergy[k] = v0 * density;
            if (wantGradient)
            {
                int nd = c.Dofs[k].Length;
                for (int i = 0; i < nd; i++)
                    c.ElementGradient[6 * k + i] = v0 * (s[0] * g[i] + s[1] * g[6 + i] + s[2] * g[12 + i]);
                if (wantHessian)
                {
                    int slot = 0;
                    for (int i = 0; i < nd; i++) for (int j = 0; j <= i; j++)
                    {
                        double hij = 0.0;
                        for (int p = 0; p < 3; p++)
                        {
                            // Hessian entry: the stress times the second derivatives, plus the
                            // tangent times products of first derivatives, scaled by v0.
                            hij += s[p] * h[36 * p + 6 * i + j];
                            for (int q = 0; q < 3; q++) hij += tangent[3 * p + q] * g[6 * p + i] * g[6 * q + j];
                        }
                        c.ElementHessian[21 * k + slot++] = v0 * hij;
                    }
                }
            }
        }
        return true;
    }

    private static double MaxAbs(double[] v)
    {
        double m = 0.0;
        foreach (double a in v) m = Math.Max(m, Math.Abs(a));
        return m;
    }

    /// <summary>Giải một nấc bằng Newton có dịch Hessian và dò đường lùi.</summary>
    private bool NewtonStage(StageContext c, double[] x, out int iterations, out string why)
    {
        iterations = 0; why = "";
        int nDof = c.NDof;
        BuildPattern(c);
        EnvelopePattern pattern = c.Pattern;
        var g = new double[nDof];
        var base2 = new double[pattern.Entries];
        var values = new double[pattern.Entries];
        var delta = new double[nDof];
        var rhs = new double[nDof];
        var trialX = new double[nDof];
        // Ngưỡng hội tụ theo thang lực của vật liệu.
        c.Tolerance = 1e-8 * _forceScale;
        // Two thresholds: Tolerance (1e-8 × force scale) ends the iteration outright, looseTolerance is the
        // looser level accepted when progress stalls or iterations run out.
        double looseTolerance = 2e-4 * _forceScale;
        double energy = Energy(c, x, g, base2);
        if (double.IsInfinity(energy) || double.IsNaN(energy)) { why = "cấu hình đầu nấc không hợp lệ"; return false; }
        _opt.Log?.Invoke($"   Newton: Π đầu {energy:E4}, ngưỡng dư {c.Tolerance:E2} N");
        // Giới hạn dịch chuyển mỗi bước của nút: 0.35 cạnh tham chiếu ngắn nhất kề nút.
        var maxDisplacement = new double[c.FreeNodes.Length];
        for (int i = 0; i < maxDisplacement.Length; i++)
        {
            double edge = double.PositiveInfinity;
            foreach (int e in _nodeElements[c.FreeNodes[i]])
            {
                Tri t = _tri[e];
                edge = Math.Min(edge, Math.Min((_ref[t.B] - _ref[t.A]).Length, Math.Min((_ref[t.C] - _ref[t.B]).Length, (_ref[t.A] - _ref[t.C]).Length)));
            }
            maxDisplacement[i] = 0.35 * edge;
        }

        // The shift carried between iterations, so a well-conditioned Hessian quickly returns to
        // an unshifted Newton step.
        double lastTau = 0.0;
        for (int it = 1; it <= _opt.MaxNewtonIterations; it++)
        {
            iterations = it;
            BlankCancellation.ThrowIfRequested();
            if (Expired) { why = "quá thời gian"; return false; }
            double norm = MaxAbs(g);
            if (norm <= c.Tolerance) return true;

            // Thang đường chéo để dịch Hessian.
            double scale = 0.0;
            // The shift unit is the mean absolute diagonal, floored at 1e-300 so it is never zero.
            for (int i = 0; i < nDof; i++) scale += Math.Abs(base2[c.DiagonalSlot[i]]);
            scale = Math.Max(scale / nDof, 1e-300);

            for (int i = 0; i < nDof; i++) rhs[i] = -g[i];
            // Dịch Hessian đến khi phân tích Cholesky được, rồi dò đường theo hướng Newton.
            bool accepted = false;
            double tauUsed = 0.0, alpha = 0.0, rate = 0.0;
            for (int attempt = 0; attempt < 18 && !accepted; attempt++)
            {
                if (Expired) { why = "quá thời gian"; return false; }
                double tau = lastTau;
                EnvelopeCholesky? factor = null;
                // The shift grows 0, 1e-8, 1e-7, and so on, up to 14 tries, until the Cholesky
                // factorisation succeeds.
                for (int shift = 0; shift < 14; shift++)
                {
                    Array.Copy(base2, values, base2.Length);
                    if (tau > 0.0) for (int i = 0; i < nDof; i++) values[c.DiagonalSlot[i]] += tau * scale;
                    factor = EnvelopeCholesky.FactorInPlace(pattern, values, out _, out _);
                    if (factor != null) break;
                    tau = tau == 0.0 ? 1e-8 : tau * 10.0;
                }
                if (factor == null) { why = "Hessian không xác định dương dù đã dịch"; return false; }
                factor.Solve(rhs, delta);

                // Độ dốc của thế năng theo hướng Newton.
                rate = 0.0;
                for (int i = 0; i < nDof; i++) rate += g[i] * delta[i];
                tauUsed = tau;
                // A step that does not descend makes the next attempt start from a larger shift.
                if (!(rate < 0.0)) { lastTau = Math.Max(10.0 * tau, 1e-6); continue; }
                // Only on the first attempt, and only if the residual is already below looseTolerance, is a
                // predicted decrease below roundoff treated as convergence.
                if (attempt == 0 && -0.5 * rate <= 3e-12 * (Math.Abs(energy) + _forceScale) && norm <= looseTolerance)
                {
                    // Mức giảm hứa hẹn dưới nhiễu số và dư đủ nhỏ: coi là hội tụ.
                    _opt.Log?.Invoke($"   Newton {it}: Π {energy:E6}, |g|∞ {norm:E3} — bước hứa giảm {-0.5 * rate:E2} dưới nhiễu: hội tụ");
                    return true;
                }
                // Shrinks the whole step uniformly so that no node moves more than its limit. If
                // the limit is 0.7 and one node would move 1.4, every node's move is halved.
                double stepScale = 1.0;
                for (int i = 0; i < c.FreeNodes.Length; i++)
                {
                    double m = Math.Sqrt(delta[2 * i] * delta[2 * i] + delta[2 * i + 1] * delta[2 * i + 1]);
                    if (m * stepScale > maxDisplacement[i]) stepScale = maxDisplacement[i] / m;
                }
                // The tie allowance lets a step pass when the energy stays level within roundoff.
                double tieLimit = 1e-13 * (Math.Abs(energy) + _forceScale);
                alpha = stepScale;
                // Armijo test with coefficient 1e-4, trying the scaled step, then its half, then
                // its quarter.
                for (int shrink = 0; shrink < 3; shrink++)
                {
                    for (int i = 0; i < nDof; i++) trialX[i] = x[i] + alpha * delta[i];
                    double trial = Energy(c, trialX, null, null);
                    if (!double.IsInfinity(trial) && !double.IsNaN(trial) && trial <= energy + 1e-4 * alpha * rate + tieLimit)
                    { accepted = true; break; }
                    alpha *= 0.5;
                }
                // A successful attempt relaxes the next shift tenfold, or to zero once it is 1e-8
                // or below; a failure raises it at least to 1e-6.
                if (accepted) lastTau = tau <= 1e-8 ? 0.0 : 0.1 * tau; else lastTau = Math.Max(10.0 * tau, 1e-6);
            }
            _opt.Log?.Invoke($"   Newton {it}: Π {energy:E6}, |g|∞ {norm:E3}, độ dốc {rate:E3}, τ {tauUsed:E1}, α {alpha:E2}{(accepted ? "" : " — KHÔNG chấp nhận")}");
            if (!accepted)
            {
                // Failing to find a descent step is still accepted when the residual is below the
                // looseTolerance threshold, 2e-4 of the force scale.
                if (norm <= looseTolerance) return true;
                why = $"dò đường không tìm được bước giảm thế năng (Π {energy:E6}, |g|∞ {norm:E3}, τ {tauUsed:E1})";
                return false;
            }
            Array.Copy(trialX, x, nDof);
            // The gradient and Hessian are recomputed at the accepted point, so the next iteration
            // starts from fresh derivatives.
            energy = Energy(c, x, g, base2);
            if (double.IsInfinity(energy) || double.IsNaN(energy)) { why = "thế năng hỏng sau bước"; return false; }
        }
        // After the iteration limit, a residual within looseTolerance still counts as converged.
        if (MaxAbs(g) <= looseTolerance) return true;
        why = $"hết {_opt.MaxNewtonIterations} vòng Newton (|g|∞ {MaxAbs(g):E3})";
        return false;
    }

    private void Finish(DrawSimulationResult result)
    {
        double height = _geo.Height;
        result.Final = new V3[_nodeCount];
        result.Captured = new bool[_nodeCount];
        for (int i = 0; i < _nodeCount; i++)
        {
            result.Captured[i] = _frozen[i];
            // Pinned nodes end at their capture points; unpinned nodes stay flat at the rim level
            // z = height.
            result.Final[i] = _frozen[i] ? _q[i] : new V3(_p[i].X, _p[i].Y, height);
        }
        // Độ hụt của nút vành so với đường tiếp xúc ở mức cuối.
        DrawContour? final = _geo.Slice(_geo.EndLevel(_opt.EndLevelFraction), out _);
        result.RimMiss = new double[_geo.Rim.Length];
        double worstRim = 0.0;
        for (int r = 0; r < _geo.Rim.Length; r++)
        {
            int node = _geo.Rim[r];
            double rimMiss;
            // A pinned rim node reports a negative miss: its depth below the rim divided by its
            // capture slope (at least 0.2). Depth 0.1 with slope 0.5 gives −0.2.
            if (_frozen[node]) rimMiss = -(height - _q[node].Z) / Math.Max(_captureSlope[node], 0.2);
            else if (final != null && final.Foot(_p[node].X, _p[node].Y, out _, out _, out _, out _, out double dist, out _, out _, out _))
                rimMiss = dist > 0.0 ? 0.0 : -dist;
            else rimMiss = double.PositiveInfinity;
            result.RimMiss[r] = rimMiss;
            worstRim = Math.Max(worstRim, Math.Abs(rimMiss));
        }
        result.MaxMissMm = worstRim;

        result.Thickness = new double[_tri.Length];
        result.Alpha = new double[_tri.Length];
        // Thickness and Alpha are per triangle; thickness stays t0 when the strain coordinates
        // cannot be formed.
        for (int e = 0; e < _tri.Length; e++)
        {
            Tri tri = _tri[e];
            V3 a = result.Final[tri.A], b = result.Final[tri.B], c = result.Final[tri.C];
            double thickness = _t0;
            if (HenckyTriangle.StrainCoordinates(b - a, c - a, _p11[e], _p12[e], _p21[e], _p22[e], out double l1, out _, out _))
                thickness = _t0 * Math.Exp(_material.ThicknessStrain(l1, in _state[e]));
            result.Thickness[e] = thickness;
            result.Alpha[e] = _state[e].Alpha;
        }
        result.Success = true;
    }

    /// <summary>
    /// Everything a stage would change, held apart from the committed state until Accept applies
    /// it.
    /// </summary>
    private sealed class StageTrial
    {
        public int Iterations;
        public int FrozenTotal;
        public double MaxIncrement;
        public V2[] Positions = Array.Empty<V2>();
        public List<int> Freeze = new List<int>();
        public List<V3> FreezeAt = new List<V3>();
        public List<double> FreezeSlope = new List<double>();
        public List<int> TouchedElements = new List<int>();
        public List<ElastoPlasticMembrane.State> NewStates = new List<ElastoPlasticMembrane.State>();
        public List<(int element, double baseline)> EdgeBaselines = new List<(int, double)>();
    }

    /// <summary>
    /// Per-stage data shared by BuildRestraint, BuildPattern, Energy, EvaluateElements and
    /// NewtonStage.
    /// </summary>
    private sealed class StageContext
    {
        public DrawContour Contour = null!;
        public double Tolerance;
        public int NDof;
        public EnvelopePattern Pattern = null!;
        public int[] FreeNodes = Array.Empty<int>();
        public int[] DofOf = Array.Empty<int>();
        public int[] DofElements = Array.Empty<int>();
        public bool[] Frozen = Array.Empty<bool>();
        public V2[] Developed = Array.Empty<V2>();
        public double[] Gram = Array.Empty<double>();
        public double[] Start = Array.Empty<double>();
        public List<(int node, double rhs0, double rhs1)> Restraint = new List<(int, double, double)>();
        public long[][] Slots = Array.Empty<long[]>();   // vỏ bao chỉ số của từng phần tử
        public int[][] Dofs = Array.Empty<int[]>();      // DOF của từng phần tử
        public long[] DiagonalSlot = Array.Empty<long>();
        public ChunkScratch[] Scratch = Array.Empty<ChunkScratch>();
        public double[] ElementEnergy = Array.Empty<double>();
        public double[] ElementGradient = Array.Empty<double>();
        public double[] ElementHessian = Array.Empty<double>();
    }

    /// <summary>
    /// Per-chunk work buffers: GradX holds 3 × 6 first derivatives and HessX holds 3 × 36 second
    /// derivatives.
    /// </summary>
    private sealed class ChunkScratch
    {
        public readonly double[] Stress = new double[3];
        public readonly double[] Tangent = new double[9];
        public readonly double[] GradX = new double[18];
        public readonly double[] HessX = new double[108];
        public readonly HenckyNode[] Hn = new HenckyNode[3];
    }
}
