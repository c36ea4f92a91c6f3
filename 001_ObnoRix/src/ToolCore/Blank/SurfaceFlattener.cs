/*
 * Flattens a triangulated 3D surface into 2D positions in stages that all edit one position array
 * in place, so each stage starts from the previous one's result. Start builds a conformal or Tutte
 * layout, and Arap refines it with a cotangent system factored once. A second Arap with stiff
 * springs can then pull boundary edge lengths and corner spans toward targets, and MaterialPhase
 * can run Newton on an anisotropic material energy. Problem computes, once, the rest triangles,
 * cotangent weights, boundary edges and corners that every stage reads. Place then moves and turns
 * the layout, Run copies it into mesh.Flat, and Analyse measures strains, traces the outline and
 * runs the checks that can reject the blank.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ToolCore.Blank
{
    /// <summary>
    /// Duỗi mặt cong ra phẳng với biến dạng nhỏ nhất: khởi tạo bảo giác (LSCM) hoặc Tutte, rồi ARAP
    /// (as-rigid-as-possible, cục bộ/toàn cục, ma trận cotang phân tích Cholesky một lần), pha giữ
    /// chiều dài biên và góc biên bằng lò xo cứng, pha vật liệu (Newton trên năng lượng vật liệu),
    /// neo/xoay theo Origin/Direction (không có Origin: hình chữ nhật bao nhỏ nhất, cạnh dài theo X), cuối cùng biến dạng, biên và kiểm độc lập như bộ giải phôi.
    /// The rest shape of each triangle is its 3D shape, with edges measured along the arc of the
    /// true surface when corner normals are given.
    /// </summary>
    public static class SurfaceFlattener
    {
        /// <summary>Nominal sheet thickness for the strain and volume bookkeeping (the flattening has none).</summary>
        private const double NominalThicknessMm = 1.0;

        /// <summary>A developable surface may exceed the developable threshold on at most this share of area (%).</summary>
        private const double SingularAreaPercent = 1.0;

        /// <summary>
        /// An invalid mesh, a start that cannot be built and an ARAP matrix that cannot be factored
        /// are all recorded as rejections on result.Blank, and the result is returned early instead
        /// of an exception being thrown. Failures in the later stages (boundary springs, material
        /// data) only add warnings and keep the layout they had reached.
        /// </summary>
        public static SurfaceFlattenResult Run(TriMesh mesh, SurfaceFlattenOptions options)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (options == null) throw new ArgumentNullException(nameof(options));
            // One Stopwatch runs from here and is passed to every iterative stage, so
            // TimeBudgetSeconds is one budget shared by free ARAP, the held-boundary phase and the
            // material phase, not a budget per stage.
            var clock = Stopwatch.StartNew();
            // The limits are copied as percentages before any check runs, so they are present on
            // the result even when the mesh is rejected a few lines below.
            var result = new SurfaceFlattenResult
            {
                StrainLimitPercent = 100.0 * options.StrainLimit,
                DevelopableThresholdPercent = 100.0 * options.DevelopableStrainThreshold,
            };
            // A mesh that fails the check returns before Problem is built or any solver runs. This
            // early return leaves Seconds unset, unlike the later early returns.
            MeshCheck check = MeshValidation.Check(mesh);
            if (!check.CanUnfold)
            {
                result.Blank.Reject("KHÔNG TRẢI ĐƯỢC: " + check.Message);
                return result;
            }

            // The Problem is built once here and shared by every stage below: its rest shape and
            // cotangents drive ARAP and the material energy, its boundary edges and corners supply
            // the spring targets, and Analyse measures strain against the same rest triangles.
            var problem = new Problem(mesh, options);
            result.EdgeCount = problem.EdgeCount;
            result.ArcCorrectedEdges = problem.ArcCorrectedEdges;
            result.MaxArcCorrectionPercent = problem.MaxArcCorrectionPercent;
            result.SurfaceAreaMm2 = problem.RestArea;
            result.BoundaryEdgeCount = problem.BoundaryEdges.Count;
            result.CadMeasuredBoundaryEdges = problem.CadMeasuredBoundaryEdges;
            // Counts only the boundary nodes whose surface angle turns from straight by more than
            // OutlineCornerAngleDeg, not every boundary node.
            result.CornerCount = problem.Corners.Count(c => c.IsCorner);
            // An explicit positive PositionToleranceMm wins; otherwise a tenth of the outline
            // tolerance is used. For example, OutlineToleranceMm 0.05 gives 0.005 mm, while a zero
            // or negative outline tolerance falls to 0.1·1e-6 = 1e-7 mm.
            double tolerance = options.PositionToleranceMm > 0
                ? options.PositionToleranceMm
                : Math.Max(1e-9, 0.1 * Math.Max(options.OutlineToleranceMm, 1e-6));
            result.PositionToleranceMm = tolerance;

            // 1 — Khởi tạo.
            V2[] x = Start(problem, options, result, out string startNote);
            // Start returns null only when no usable layout exists; startNote then says which
            // start methods failed and is copied into the rejection.
            if (x == null)
            {
                result.Blank.Reject("KHÔNG TRẢI ĐƯỢC: không dựng được lời giải ban đầu (" + startNote + ").");
                result.Seconds = clock.Elapsed.TotalSeconds;
                return result;
            }

            // 2 — ARAP tự do.
            var arap = new Arap(problem, options.MaxDirectSolverEntries);
            // The free solve factors the plain cotangent Laplacian with no springs and zero
            // stiffness. This same object is used again for FinalEnergy, so both energies are the
            // spring-free ARAP energy and can be compared.
            if (!arap.Factor(null, 0.0, out string factorFailure))
            {
                result.Blank.Reject("KHÔNG TRẢI ĐƯỢC: ma trận ARAP không phân tích được (" + factorFailure + ").");
                result.Seconds = clock.Elapsed.TotalSeconds;
                return result;
            }
            // Measured on the start layout before any iteration, so a drop from InitialEnergy to
            // FinalEnergy shows what the later stages gained.
            result.InitialEnergy = arap.Energy(x);
            // Iterate moves x in place and returns false on time-out, on a non-finite solve or
            // when it runs out of iterations. The error is its estimate of the remaining distance
            // to the fixed point, not a measured residual.
            bool converged = arap.Iterate(x, options.MaxIterations, tolerance, options.TimeBudgetSeconds, clock, result,
                out int iterations, out double error);
            result.Iterations = iterations;
            result.EstimatedPositionErrorMm = error;
            // The note builds up one segment per stage, separated by " · ", with the start method
            // first and then each solver's own note.
            string solverNote = startNote + " · " + arap.Note;

            // 3 — Giữ chiều dài biên / góc biên.
            result.FreeBoundaryLengthErrorPercent = problem.BoundaryLengthError(x, out _, out double freePerimeterError);
            // These free-boundary figures are taken before any spring acts. freePerimeterError is
            // a fraction (0.03 means 3 %) and is compared against MaxFreePerimeterErrorForBoundary
            // in the same unit; the warning scales both by 100 for display.
            result.FreeCornerErrorDeg = problem.CornerError(x);
            var springs = new List<(int I, int J, double Length)>();
            bool lengths = options.PreserveBoundaryLengths && problem.BoundaryEdges.Count > 0;
            // When the free layout's perimeter is already off by more than the allowed fraction,
            // length springs are dropped and a warning is recorded. Corner springs can still be
            // added below, because that choice is made separately.
            if (lengths && freePerimeterError > options.MaxFreePerimeterErrorForBoundary)
            {
                result.Warnings.Add(string.Format(
                    "Không giữ được chiều dài biên: ARAP tự do lệch chu vi {0:0.#}% (> {1:0.#}%) — mặt quá xa khai triển được, biên để tự do.",
                    100 * freePerimeterError, 100 * options.MaxFreePerimeterErrorForBoundary));
                lengths = false;
            }
            // One spring per boundary edge, pulling the edge toward its target: the CAD-measured
            // length when one was given, otherwise the averaged arc length.
            if (lengths)
                foreach (var e in problem.BoundaryEdges) springs.Add((e.From, e.To, e.Target));
            bool corners = options.PreserveCorners && result.CornerCount > 0;
            // A corner spring ties the corner's previous and next boundary neighbours at the
            // CornerDiagonal distance. Fixing that span holds the corner angle indirectly, without
            // a separate angle term.
            if (corners)
                foreach (var c in problem.Corners.Where(c => c.IsCorner))
                    springs.Add((c.P, c.N, problem.CornerDiagonal(c)));
            // The held phase is skipped entirely once the time spent already exceeds the budget. x
            // then keeps the free ARAP result, and the Preserved flags stay false.
            if (springs.Count > 0 && !(clock.Elapsed.TotalSeconds > options.TimeBudgetSeconds))
            {
                // A new Arap is needed because the springs add stiffness to the matrix itself, so
                // the free factorisation cannot be reused. If this factorisation fails, x keeps
                // the free result and only a warning is recorded.
                var held = new Arap(problem, options.MaxDirectSolverEntries);
                if (!held.Factor(springs, options.BoundaryStiffness, out factorFailure))
                {
                    result.Warnings.Add("Không giữ được chiều dài biên: ma trận có lò xo biên không phân tích được (" + factorFailure + ").");
                }
                else
                {
                    // The held solve continues from the free result. Its convergence flag and
                    // error estimate replace those of the free solve, so the final verdict
                    // describes the last phase that actually ran.
                    bool heldConverged = held.Iterate(x, options.MaxBoundaryIterations, tolerance, options.TimeBudgetSeconds, clock, result,
                        out int boundaryIterations, out double heldError);
                    result.BoundaryIterations = boundaryIterations;
                    result.EstimatedPositionErrorMm = heldError;
                    converged = heldConverged;
                    // The flags are set only when the held phase ran. This means the
                    // leftover-error warnings below fire only for a held solve, never for a free
                    // one.
                    result.BoundaryLengthsPreserved = lengths;
                    result.CornersPreserved = corners;
                    solverNote += " · giữ biên " + held.Note;
                }
            }
            // Measured after whichever phase ran last: the worst relative edge error in percent,
            // plus the largest absolute error in millimetres. The perimeter fraction is not needed
            // here.
            result.BoundaryLengthErrorPercent = problem.BoundaryLengthError(x, out double errorMm, out _);
            result.BoundaryLengthErrorMm = errorMm;
            result.MaxCornerErrorDeg = problem.CornerError(x);
            // The tolerance is 0.1 % of edge length. For example, a 50 mm edge that ends 0.06 mm
            // long or short is 0.12 % off and triggers the warning.
            if (result.BoundaryLengthsPreserved && result.BoundaryLengthErrorPercent > 0.1)
                result.Warnings.Add(string.Format("Không giữ được chiều dài biên: còn lệch {0:0.###}% ({1:0.####} mm).",
                    result.BoundaryLengthErrorPercent, result.BoundaryLengthErrorMm));
            // Corner angles are allowed 0.5° of leftover error before a warning is added.
            if (result.CornersPreserved && result.MaxCornerErrorDeg > 0.5)
                result.Warnings.Add(string.Format("Không giữ được góc biên: còn lệch {0:0.##}°.", result.MaxCornerErrorDeg));

            // 4 — Pha vật liệu.
            if (options.Material != null && !options.Material.IsIsotropic)
            {
                // An empty string from Validate means the material data are usable. A non-empty
                // message skips the whole material phase with a warning rather than rejecting the
                // blank.
                string materialError = options.Material.Validate();
                if (materialError.Length > 0) result.Warnings.Add("Bỏ pha vật liệu: " + materialError);
                else
                {
                    // The material phase is built only for a non-isotropic material. A null or
                    // isotropic material leaves x exactly as ARAP left it.
                    var phase = new MaterialPhase(problem, options.Material);
                    // The Newton loop is capped at 60 iterations here regardless of MaxIterations.
                    // It returns the number of steps it completed and can set TimedOut on the
                    // shared result.
                    result.MaterialIterations = phase.Run(x, 60, tolerance, options.TimeBudgetSeconds, clock, result, out string note);
                    result.MaterialNote = options.Material.Summary() + " · " + note;
                    // Fibre and cross strains are reported only when a fibre direction was given;
                    // without one, every triangle's fibre defaults to the rest-frame x axis.
                    if (options.Material.FiberDirection != null) phase.FiberStrains(x, result);
                }
            }

            // Converged requires the last ARAP phase to have converged and no stage to have timed
            // out, including the material phase. The material phase's own stopping reason appears
            // only in MaterialNote.
            result.Converged = converged && !result.TimedOut;
            // Uses the spring-free ARAP object, so this is the pure ARAP distortion of the final
            // layout after springs and material steps, on the same scale as InitialEnergy.
            result.FinalEnergy = arap.Energy(x);
            result.SolverNote = solverNote;

            // 5 — Neo và xoay.
            Place(problem, x, options, result);
            // The mesh passed in is edited here: its flat positions are overwritten with the
            // placed layout. Analyse reads mesh.Flat rather than x, so this copy must come first.
            for (int i = 0; i < mesh.NodeCount; i++) mesh.Flat[i] = x[i];

            // 6 — Biến dạng, biên, kiểm tra.
            Analyse(problem, options, result);
            // Seconds is taken after Analyse, so it includes the strain analysis, outline tracing
            // and all checks.
            result.Seconds = clock.Elapsed.TotalSeconds;
            // The warning tells a time-out (a partial layout) apart from running out of
            // iterations, and the iteration count adds both ARAP phases.
            if (!result.Converged)
                result.Warnings.Add(result.TimedOut
                    ? "Bộ trải HẾT GIỜ trước khi hội tụ — hình trải là lời giải dở dang."
                    : "Bộ trải chưa hội tụ sau " + (result.Iterations + result.BoundaryIterations) + " vòng.");
            return result;
        }

        /// <summary>The initial flat positions, oriented counter-clockwise; null when none could be built.</summary>
        private static V2[] Start(Problem problem, SurfaceFlattenOptions options, SurfaceFlattenResult result, out string note)
        {
            // ForceStart chooses the method: Provided, Conformal and Tutte force one, and None
            // tries conformal first and falls back to Tutte. The Provided branch skips both
            // branches below and reaches the end with its cloned positions, without Orient.
            TriMesh mesh = problem.Mesh;
            V2[] x = null;
            note = "";
            FlattenStart start = options.ForceStart;
            if (start == FlattenStart.Provided)
            {
                x = (V2[])mesh.Flat.Clone();
                // The negated comparison rejects both a zero total area and a NaN area. A provided
                // layout must also have only finite coordinates.
                if (x.Any(p => !double.IsFinite(p.X) || !double.IsFinite(p.Y)) || !(Math.Abs(problem.SignedFlatArea(x)) > 0))
                {
                    note = "vị trí có sẵn không dùng được";
                    return null;
                }
            }
            // Forced Conformal accepts any conformal result, even one with folded triangles. The
            // automatic start accepts it only when no triangle is inverted.
            if (start == FlattenStart.None || start == FlattenStart.Conformal)
            {
                V2[] conformal = Lscm(problem, options.MaxDirectSolverEntries, out string failure);
                if (conformal != null)
                {
                    Orient(problem, conformal);
                    // Inversions are counted after orienting, because InvertedCount treats every
                    // triangle with non-positive signed area as folded, and that depends on
                    // orientation.
                    result.ConformalInvertedCount = problem.InvertedCount(conformal);
                }
                // A conformal layout is taken here either because it was forced or because it
                // folds nothing. Otherwise the code falls to the Tutte branch, or fails when
                // conformal was forced but could not be built.
                if (conformal != null && (start == FlattenStart.Conformal || result.ConformalInvertedCount == 0))
                {
                    x = conformal;
                    start = FlattenStart.Conformal;
                }
                else if (start == FlattenStart.Conformal)
                {
                    // This branch is reached only when conformal was forced and Lscm returned
                    // null, so failure holds Lscm's reason.
                    note = "bảo giác: " + failure;
                    return null;
                }
                else
                {
                    // Ties go to Tutte. For example, conformal folding 4 triangles against Tutte
                    // folding 4 picks Tutte, while Tutte folding 5 keeps the conformal layout. If
                    // neither can be built, both failure reasons are joined into the note.
                    V2[] tutte = Tutte(problem, options.MaxDirectSolverEntries, out string tutteFailure);
                    if (tutte != null) Orient(problem, tutte);
                    // The conformal start is kept when Tutte cannot be built or folds more.
                    if (tutte != null && (conformal == null || problem.InvertedCount(tutte) <= result.ConformalInvertedCount))
                    { x = tutte; start = FlattenStart.Tutte; }
                    else if (conformal != null) { x = conformal; start = FlattenStart.Conformal; }
                    else { note = "bảo giác: " + failure + "; Tutte: " + tutteFailure; return null; }
                }
            }
            else if (start == FlattenStart.Tutte)
            {
                // Forced Tutte has no fallback; a null embedding ends the whole run with Tutte's
                // reason.
                x = Tutte(problem, options.MaxDirectSolverEntries, out string failure);
                if (x == null) { note = "Tutte: " + failure; return null; }
                Orient(problem, x);
            }
            // Start records the method actually used, which can differ from ForceStart when the
            // automatic choice was made. On success the note is replaced by that method's name.
            result.Start = start;
            note = "khởi tạo " + SurfaceFlattenResult.StartName(start);
            return x;
        }

        /// <summary>Mirrors the layout when its triangles run clockwise.</summary>
        private static void Orient(Problem problem, V2[] x)
        {
            // Mirroring X flips the sign of every triangle's area, so a layout whose total signed
            // area is negative becomes positive. Single triangles that run against the majority
            // stay inverted.
            if (problem.SignedFlatArea(x) < 0)
                for (int i = 0; i < x.Length; i++) x[i] = new V2(-x[i].X, x[i].Y);
        }

        /// <summary>
        /// Least-squares conformal map: minimises Dirichlet energy minus signed area (the conformal
        /// energy) with the two boundary nodes farthest apart pinned at their 3D distance.
        /// </summary>
        private static V2[] Lscm(Problem problem, long maxEntries, out string failure)
        {
            // The conformal map needs two pinned nodes to remove translation, rotation and scale;
            // both are taken from the boundary, so a mesh without at least three boundary edges
            // fails here.
            failure = "";
            TriMesh mesh = problem.Mesh;
            int n = mesh.NodeCount;
            // A closed surface fails here. The automatic start then tries Tutte, which needs a
            // closed boundary loop and so fails as well.
            if (problem.BoundaryEdges.Count < 3) { failure = "lưới không có biên"; return null; }
            var boundaryNodes = problem.BoundaryEdges.Select(e => e.From).ToList();
            // Two passes pick the pins: p1 is the boundary node farthest from the first one, then
            // p0 moves to any node farther from p1. For example, nodes at x = 4 (first), 0 and 10
            // give p1 = 10 (distance 6), then p0 = 0 (distance 10).
            int p0 = boundaryNodes[0], p1 = p0;
            double far = -1;
            foreach (int v in boundaryNodes)
            {
                double d = (mesh.Final[v] - mesh.Final[p0]).Length;
                if (d > far) { far = d; p1 = v; }
            }
            foreach (int v in boundaryNodes)
            {
                double d = (mesh.Final[v] - mesh.Final[p1]).Length;
                if (d > far) { far = d; p0 = v; }
            }
            // Coincident pins or a zero or NaN span leave nothing to fix the scale, so the map is
            // refused.
            if (p0 == p1 || !(far > 0)) { failure = "biên suy biến"; return null; }

            // Unknowns: (u, v) of every node but the two pins.
            var pinned = new Dictionary<int, V2> { [p0] = new V2(0, 0), [p1] = new V2(far, 0) };
            // Each free node gets two interleaved unknowns, u at 2·index and v at 2·index+1, while
            // pinned nodes get −1 and enter only through the right-hand side.
            var index = new int[n];
            int free = 0;
            for (int i = 0; i < n; i++) index[i] = pinned.ContainsKey(i) ? -1 : free++;
            if (free == 0) { failure = "không có nút tự do"; return null; }
            var a = new SymmetricBuilder(2 * free);
            var rhs = new double[2 * free];

            // Free–free couplings go into the matrix. A free–pinned coupling moves the known
            // pinned coordinate to the right-hand side with half the weight and the opposite sign,
            // which is the linear term left after substituting the pin. Couplings between two pins
            // are constants and are dropped.
            void Add(int ni, int ci, int nj, int cj, double value)
            {
                int ri = index[ni], rj = index[nj];
                if (ri >= 0 && rj >= 0)
                {
                    int I = 2 * ri + ci, J = 2 * rj + cj;
                    if (I == J) a.Add(I, I, value);
                    else if (I > J || (I < J)) a.Add(I, J, 0.5 * value);
                }
                else if (ri >= 0)
                {
                    V2 q = pinned[nj];
                    rhs[2 * ri + ci] -= 0.5 * value * (cj == 0 ? q.X : q.Y);
                }
                else if (rj >= 0)
                {
                    V2 q = pinned[ni];
                    rhs[2 * rj + cj] -= 0.5 * value * (ci == 0 ? q.X : q.Y);
                }
            }

            // Quadratic form ½xᵀMx, M = Dirichlet Hessian − area Hessian. Each call adds the
            // symmetric pair (i,ci)-(j,cj) with total weight value (diagonal entries once).
            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                // The cotangent at corner k weights the opposite edge (i, j). The three calls add
                // w·(u_i − u_j)² for each coordinate; for example, a 60° corner has cot ≈ 0.577,
                // which gives w ≈ 0.289.
                Tri tri = mesh.Triangles[t];
                int[] v = { tri.A, tri.B, tri.C };
                for (int k = 0; k < 3; k++)
                {
                    int i = v[(k + 1) % 3], j = v[(k + 2) % 3];
                    double w = 0.5 * problem.Cot[3 * t + k];
                    for (int c = 0; c < 2; c++)
                    {
                        Add(i, c, i, c, w);
                        Add(j, c, j, c, w);
                        Add(i, c, j, c, -2 * w);
                    }
                }
            }
            // The signed area is written as a sum over boundary edges, so these cross terms pair u
            // of one end with v of the other. Subtracting it from the Dirichlet energy leaves the
            // conformal energy, whose minimum is the least-squares conformal map.
            foreach (var e in problem.BoundaryEdges)
            {
                // Area = ½ Σ (u_i v_j − u_j v_i) over boundary edges in triangle order.
                Add(e.From, 0, e.To, 1, -1.0);
                Add(e.To, 0, e.From, 1, 1.0);
            }
            // The assembled system is factored once; Create fills failure with its reason when the
            // matrix is too large or cannot be factored.
            var solver = SpdSolver.Create(a, maxEntries, out failure);
            if (solver == null) return null;
            var solution = new double[2 * free];
            // The u and v unknowns are solved together in one system, unlike Tutte and ARAP, which
            // solve x and y separately.
            if (!solver.Solve(rhs, solution)) { failure = "nghiệm không hữu hạn"; return null; }
            var x = new V2[n];
            // Pinned nodes take their fixed positions, (0, 0) and (span, 0), so the conformal
            // layout starts with its long pinned span on the +X axis.
            for (int i = 0; i < n; i++)
                x[i] = index[i] < 0 ? pinned[i] : new V2(solution[2 * index[i]], solution[2 * index[i] + 1]);
            return x;
        }

        /// <summary>Tutte embedding: the longest boundary loop on a circle by arc length, the other nodes at the mean of their neighbours.</summary>
        private static V2[] Tutte(Problem problem, long maxEntries, out string failure)
        {
            // Only the longest boundary loop is fixed on the circle; nodes on any other boundary
            // loop are solved like interior nodes.
            failure = "";
            TriMesh mesh = problem.Mesh;
            List<int> loop = problem.LongestLoop();
            if (loop == null || loop.Count < 3) { failure = "không có vòng biên kín"; return null; }
            int n = mesh.NodeCount;
            var fixedAt = new Dictionary<int, V2>();
            double perimeter = 0;
            // The perimeter is the sum of 3D chord lengths around the loop, closing back from the
            // last node to the first.
            for (int i = 0; i < loop.Count; i++) perimeter += (mesh.Final[loop[(i + 1) % loop.Count]] - mesh.Final[loop[i]]).Length;
            // The radius makes the circle's circumference equal the perimeter, and each loop node
            // sits at an angle in proportion to the arc length before it. For example, a square
            // loop of four 10 mm edges gives a perimeter of 40, a radius of about 6.37 and nodes
            // at 0°, 90°, 180° and 270°.
            double radius = perimeter / (2 * Math.PI), s = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                double angle = 2 * Math.PI * s / perimeter;
                fixedAt[loop[i]] = new V2(radius * Math.Cos(angle), radius * Math.Sin(angle));
                s += (mesh.Final[loop[(i + 1) % loop.Count]] - mesh.Final[loop[i]]).Length;
            }
            var index = new int[n];
            int free = 0;
            for (int i = 0; i < n; i++) index[i] = fixedAt.ContainsKey(i) ? -1 : free++;
            var x = new V2[n];
            foreach (var kv in fixedAt) x[kv.Key] = kv.Value;
            // When every node lies on the loop there is nothing to solve, and the circle itself is
            // the layout.
            if (free == 0) return x;
            var a = new SymmetricBuilder(free);
            var bx = new double[free];
            var by = new double[free];
            // Uniform weight 1 per edge gives the graph Laplacian, so each free node solves to the
            // mean of its neighbours. A fixed neighbour's coordinates go to the right-hand side
            // instead of the matrix.
            foreach (var (i, j) in problem.Edges)
            {
                int ri = index[i], rj = index[j];
                if (ri >= 0) a.Add(ri, ri, 1);
                if (rj >= 0) a.Add(rj, rj, 1);
                if (ri >= 0 && rj >= 0) a.Add(ri, rj, -1);
                else if (ri >= 0) { bx[ri] += fixedAt[j].X; by[ri] += fixedAt[j].Y; }
                else if (rj >= 0) { bx[rj] += fixedAt[i].X; by[rj] += fixedAt[i].Y; }
            }
            var solver = SpdSolver.Create(a, maxEntries, out failure);
            if (solver == null) return null;
            var sx = new double[free];
            var sy = new double[free];
            // The same factorisation serves both coordinates; one non-finite solve fails the whole
            // embedding.
            if (!solver.Solve(bx, sx) || !solver.Solve(by, sy)) { failure = "nghiệm không hữu hạn"; return null; }
            for (int i = 0; i < n; i++) if (index[i] >= 0) x[i] = new V2(sx[index[i]], sy[index[i]]);
            return x;
        }

        /// <summary>
        /// Moves the Anchor point to the origin and turns AlignDirection onto +X; without an anchor
        /// the layout is turned into its smallest bounding rectangle, long side along +X, and its
        /// lower-left corner goes to the origin (the Origin input's "left empty" placement).
        /// </summary>
        private static void Place(Problem problem, V2[] x, SurfaceFlattenOptions options, SurfaceFlattenResult result)
        {
            TriMesh mesh = problem.Mesh;
            // With an anchor, the closest surface point is found and its barycentric weights in
            // the 3D triangle are applied to the flat triangle, so the anchor's flat image becomes
            // the origin.
            if (options.Anchor.HasValue)
            {
                V3 anchor = options.Anchor.Value;
                var grid = new TriangleGrid(mesh.Final, mesh.Triangles);
                V3 on = grid.ClosestPoint(anchor, out int t);
                // When no triangle is found, the code falls through to the bounding-rectangle
                // placement, and Anchored stays false.
                if (t >= 0)
                {
                    Tri tri = mesh.Triangles[t];
                    Barycentric(mesh.Final[tri.A], mesh.Final[tri.B], mesh.Final[tri.C], on, out double wa, out double wb, out double wc);
                    V2 origin = wa * x[tri.A] + wb * x[tri.B] + wc * x[tri.C];
                    double angle = 0;
                    if (options.AlignDirection.HasValue)
                    {
                        // The direction is carried into the flat through the triangle's own map.
                        V3 d = options.AlignDirection.Value;
                        // A probe point a tenth of the mean edge along the direction is projected
                        // onto the triangle's plane. Its barycentric weights may lie outside the
                        // triangle, and because the map is affine the flat probe is still valid.
                        V3 tip = on + (0.1 * problem.MeanEdge / Math.Max(d.Length, 1e-300)) * d;
                        V3 a3 = mesh.Final[tri.A], b3 = mesh.Final[tri.B], c3 = mesh.Final[tri.C];
                        V3 normal = (b3 - a3).Cross(c3 - a3).Unit();
                        tip = tip - normal.Dot(tip - on) * normal;
                        Barycentric(a3, b3, c3, tip, out double ta, out double tb, out double tc);
                        V2 flatTip = ta * x[tri.A] + tb * x[tri.B] + tc * x[tri.C];
                        V2 dir = flatTip - origin;
                        // The angle turns the flat direction onto +X. For example, a direction of
                        // (0, 1) gives atan2 = 90°, so the angle is −90° and the rotation sends
                        // (0, 1) to (1, 0). A zero-length flat direction leaves the angle at 0, so
                        // only translation is applied.
                        if (dir.Length > 0) angle = -Math.Atan2(dir.Y, dir.X);
                    }
                    double cos = Math.Cos(angle), sin = Math.Sin(angle);
                    for (int i = 0; i < x.Length; i++)
                    {
                        V2 p = x[i] - origin;
                        x[i] = new V2(cos * p.X - sin * p.Y, sin * p.X + cos * p.Y);
                    }
                    result.Anchored = true;
                    return;
                }
            }
            // The layout is rotated so the rectangle's Axis lies along +X. It is then shifted so
            // the smallest x and y are zero, which puts every node at non-negative coordinates.
            var box = ObnoRix.Utils.MinimumAreaRectangle2D.Solve(x.Select(p => new ObnoRix.Utils.MinimumAreaRectangle2D.Point(p.X, p.Y)).ToList());
            double ax = box.Axis.X, ay = box.Axis.Y;
            for (int i = 0; i < x.Length; i++) x[i] = new V2(ax * x[i].X + ay * x[i].Y, -ay * x[i].X + ax * x[i].Y);
            double minX = x.Min(p => p.X), minY = x.Min(p => p.Y);
            for (int i = 0; i < x.Length; i++) x[i] = new V2(x[i].X - minX, x[i].Y - minY);
        }

        /// <summary>
        /// Solves the 2×2 Gram system of the triangle's edges, so a point off the plane gets the
        /// weights of its projection. For example, p = b gives wb = 1 and wc = 0.
        /// </summary>
        private static void Barycentric(V3 a, V3 b, V3 c, V3 p, out double wa, out double wb, out double wc)
        {
            V3 v0 = b - a, v1 = c - a, v2 = p - a;
            double d00 = v0.Dot(v0), d01 = v0.Dot(v1), d11 = v1.Dot(v1), d20 = v2.Dot(v0), d21 = v2.Dot(v1);
            double denominator = d00 * d11 - d01 * d01;
            // A collinear or zero-size triangle makes the Gram determinant zero (or NaN), and all
            // the weight then goes to the first corner.
            if (!(Math.Abs(denominator) > 0)) { wa = 1; wb = wc = 0; return; }
            wb = (d11 * d20 - d01 * d21) / denominator;
            wc = (d00 * d21 - d01 * d20) / denominator;
            wa = 1 - wb - wc;
        }

        /// <summary>Strains of pressing the flat sheet back onto the surface, the blank with its outline, and the checks.</summary>
        private static void Analyse(Problem problem, SurfaceFlattenOptions options, SurfaceFlattenResult result)
        {
            // Works only from mesh.Flat and the Problem, so Run must copy the placed positions
            // into the mesh before calling this.
            TriMesh mesh = problem.Mesh;
            var blank = result.Blank;
            // The blank gets its own cloned arrays, so its nodes and triangles are separate from
            // the mesh arrays, which are edited further below.
            blank.FlatNodes = (V2[])mesh.Flat.Clone();
            blank.FinalNodes = (V3[])mesh.Final.Clone();
            blank.Triangles = (Tri[])mesh.Triangles.Clone();
            blank.FlatAreaMm2 = mesh.FlatArea();
            // The 3D area reported is the sum of the rest triangles, built from arc-corrected
            // lengths, not the area of the raw chord triangles.
            blank.FinalAreaMm2 = problem.RestArea;
            result.FlatAreaMm2 = blank.FlatAreaMm2;

            int m = mesh.TriangleCount;
            blank.Elements = new BlankElement[m];
            result.DominantStrainPercent = new double[m];
            double maxStretch = 0, maxCompression = 0, squares = 0, area = 0, overLimit = 0, overDevelopable = 0;
            int inverted = 0;
            for (int t = 0; t < m; t++)
            {
                Tri tri = mesh.Triangles[t];
                // Each flat triangle is compared with its rest triangle at the nominal 1 mm
                // thickness, so the thickness and thinning figures are relative numbers.
                ElementStrain strain = Cst.Strain(mesh.Flat[tri.A], mesh.Flat[tri.B], mesh.Flat[tri.C],
                    problem.Rest[3 * t], problem.Rest[3 * t + 1], problem.Rest[3 * t + 2], NominalThicknessMm);
                // Flattening makes no forming-limit judgement: zone Unknown, NaN limit and margin,
                // and only thinning is filled. For example, a strain thickness of 0.95 mm gives a
                // thinning of 0.05.
                var element = new BlankElement
                {
                    Strain = strain,
                    Check = new FormingCheck
                    {
                        Zone = FormingZone.Unknown,
                        LimitMajor = double.NaN,
                        Margin = double.NaN,
                        Thinning = 1.0 - strain.ThicknessMm / NominalThicknessMm,
                        Reason = "Trải mặt: không đánh giá theo FLC.",
                    },
                };
                blank.Elements[t] = element;
                // Degenerate triangles are left out of every statistic, and their dominant strain
                // stays at 0.
                if (strain.Degenerate) { blank.DegenerateElementCount++; continue; }
                // Inverted triangles are counted for the rejection below but still contribute to
                // the strain statistics.
                if (strain.Inverted || strain.SignedFlatArea <= 0) inverted++;
                double a = Math.Abs(strain.SignedFlatArea);
                // The dominant strain is whichever principal strain is larger in magnitude, with
                // its sign kept. For example, ε1 = 0.02 and ε2 = −0.05 give −5 %.
                double big = Math.Abs(strain.Eps1) >= Math.Abs(strain.Eps2) ? strain.Eps1 : strain.Eps2;
                result.DominantStrainPercent[t] = 100.0 * big;
                maxStretch = Math.Max(maxStretch, Math.Max(strain.Eps1, strain.Eps2));
                maxCompression = Math.Min(maxCompression, Math.Min(strain.Eps1, strain.Eps2));
                // The area-weighted sum of ½(ε1² + ε2²) gives the RMS figure. For example, a
                // single triangle with ε1 = 0.03 and ε2 = −0.01 gives ½(0.0009 + 0.0001) = 0.0005,
                // whose square root is 2.24 %.
                squares += a * 0.5 * (strain.Eps1 * strain.Eps1 + strain.Eps2 * strain.Eps2);
                area += a;
                // Over-limit and over-threshold shares are measured by area, not by number of
                // triangles.
                if (Math.Abs(big) > options.StrainLimit) overLimit += a;
                if (Math.Abs(big) > options.DevelopableStrainThreshold) overDevelopable += a;
                blank.MaxThinning = Math.Max(blank.MaxThinning, element.Check.Thinning);
                blank.MaxMajorStrain = Math.Max(blank.MaxMajorStrain, Math.Max(strain.Eps1, strain.Eps2));
                // Every non-degenerate element is counted in the Unknown zone, because no
                // forming-limit check is made here.
                blank.UnknownCount++;
            }
            result.MaxStretchPercent = 100.0 * maxStretch;
            result.MaxCompressionPercent = 100.0 * maxCompression;
            result.RmsStrainPercent = area > 0 ? 100.0 * Math.Sqrt(squares / area) : 0;
            result.AreaOverLimitPercent = area > 0 ? 100.0 * overLimit / area : 0;
            result.AreaOverDevelopablePercent = area > 0 ? 100.0 * overDevelopable / area : 0;
            // Developable needs both a low RMS and almost no hot spots. For example, an RMS of 0.5
            // % under a 1 % threshold still fails if 2 % of the area exceeds the threshold.
            result.Developable = result.RmsStrainPercent < result.DevelopableThresholdPercent
                && result.AreaOverDevelopablePercent <= SingularAreaPercent;
            blank.Quality = result.Developable ? BlankQuality.Developable : BlankQuality.NeedsForming;
            // Nodes with a NaN or infinite coordinate are counted for the first rejection below.
            foreach (V2 p in mesh.Flat)
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) blank.NonFiniteNodeCount++;

            // The boundaries are traced from the flat mesh. An empty result is itself a rejection,
            // and it also disables the overlap check.
            blank.Boundaries = BlankAnalysis.TraceBoundaries(mesh);
            // Only the first applicable reason among non-finite nodes, degenerate triangles and
            // inverted triangles is reported. The checks after it still run and can add their own
            // rejections.
            if (blank.NonFiniteNodeCount > 0)
                blank.Reject($"KHÔNG DÙNG ĐƯỢC: bộ trải trả về {blank.NonFiniteNodeCount} nút không hữu hạn.", true);
            else if (blank.DegenerateElementCount > 0)
                blank.Reject($"KHÔNG DÙNG ĐƯỢC: {blank.DegenerateElementCount}/{m} tam giác suy biến.", true);
            else if (inverted > 0)
                blank.Reject($"KHÔNG DÙNG ĐƯỢC: {inverted}/{m} tam giác bị lật trên hình trải.", true);
            if (blank.Boundaries.Count == 0)
                blank.Reject("KHÔNG DÙNG ĐƯỢC: không tìm được đường bao hình trải.");
            // The overlap check runs only when it is enabled and an outline was found.
            if (options.CheckFlatOverlap && blank.Boundaries.Count > 0)
            {
                OverlapReport overlap = OverlapCheck.Check(blank.Boundaries);
                if (!overlap.Clean) blank.Reject("KHÔNG DÙNG ĐƯỢC: " + overlap.Message);
            }
            // Kiểm biên và soi lại biến dạng so với cùng hình nghỉ (dây cung → cung theo pháp tuyến) đã đo biến dạng ở trên.
            mesh.SetFinalLocal(problem.Rest);
            // The boundary check compares 3D and flat boundary lengths against the same elements
            // and boundaries, limited by MaximumBoundaryLogStrain.
            blank.BoundaryDeformation = BoundaryDeformationCheck.Check(mesh, blank.Elements, blank.Boundaries, options.MaximumBoundaryLogStrain);
            if (!blank.BoundaryDeformation.Clean)
                blank.Reject("KHÔNG DÙNG ĐƯỢC: kiểm chiều dài biên 3D/phẳng thất bại — " + blank.BoundaryDeformation.Message);
            blank.Audit = DeformationAudit.Check(mesh, blank.Elements, NominalThicknessMm, blank.Boundaries, options.CheckFlatOverlap);
            // The audit is always stored, but its failure is added as a rejection only while the
            // blank is still trustworthy.
            if (blank.Trustworthy && !blank.Audit.Clean)
                blank.Reject("KHÔNG DÙNG ĐƯỢC: soi lại biến dạng sau khi trải thất bại — " + blank.Audit.Message);
            // The outline is built even for a rejected blank, from the traced boundaries, the flat
            // area and the outline tolerance and corner angle.
            blank.Outline = FlatOutline.Build(blank.Boundaries, blank.FlatAreaMm2, options.OutlineToleranceMm, options.OutlineCornerAngleDeg);
        }

        /// <summary>Rest geometry, edges, boundary and corners of the mesh to flatten.</summary>
        private sealed class Problem
        {
            /// <summary>
            /// Built in the constructor and then only read; the mesh itself is held by reference.
            /// </summary>
            public readonly TriMesh Mesh;
            /// <summary>Rest triangle corners in each triangle's own plane, 3 per triangle.</summary>
            public readonly V2[] Rest;
            /// <summary>Cotangent of the rest angle at each corner, 3 per triangle.</summary>
            public readonly double[] Cot;
            /// <summary>
            /// Each undirected edge appears once, stored as its (smaller, larger) node key.
            /// </summary>
            public readonly List<(int, int)> Edges = new();
            /// <summary>
            /// Edges used by exactly one triangle, directed as that triangle winds, each with the
            /// length it should keep on the flat.
            /// </summary>
            public readonly List<(int From, int To, double Target)> BoundaryEdges = new();
            /// <summary>
            /// One entry per boundary node that has both a predecessor and a successor on the
            /// boundary.
            /// </summary>
            public readonly List<BoundaryCorner> Corners = new();
            public readonly double RestArea;
            public readonly double MeanEdge;
            public readonly int EdgeCount;
            public readonly int ArcCorrectedEdges;
            public readonly double MaxArcCorrectionPercent;
            public readonly int CadMeasuredBoundaryEdges;

            /// <summary>
            /// The constructor works in three passes: edge lengths with arc correction, then rest
            /// triangles and cotangents, then boundary edges and corner angles.
            /// </summary>
            public Problem(TriMesh mesh, SurfaceFlattenOptions options)
            {
                Mesh = mesh;
                int m = mesh.TriangleCount;
                // Holds the sum and count of the length estimates from every triangle using an
                // edge. With per-corner normals, two triangles sharing an edge can estimate
                // different arcs, and the average is used.
                var length = new Dictionary<(int, int), (double Sum, int Count)>();
                var uses = new Dictionary<(int, int), int>();
                // Corner normals are used only when exactly three per triangle are given; any
                // other count falls back to plain chords for every edge.
                bool normals = options.CornerNormals != null && options.CornerNormals.Length == 3 * m;
                for (int t = 0; t < m; t++)
                {
                    Tri tri = mesh.Triangles[t];
                    int[] v = { tri.A, tri.B, tri.C };
                    for (int s = 0; s < 3; s++)
                    {
                        int i = v[s], j = v[(s + 1) % 3];
                        var key = Key(i, j);
                        double chord = (mesh.Final[j] - mesh.Final[i]).Length;
                        double factor = 1.0;
                        if (normals)
                        {
                            // The arc through both ends whose tangents turn with the normals: the
                            // chord of angle θ has arc length chord·(θ/2)/sin(θ/2).
                            V3 ni = options.CornerNormals[3 * t + s], nj = options.CornerNormals[3 * t + (s + 1) % 3];
                            // θ is the angle between the two corner normals. For example, θ = 60°
                            // gives 0.5236 / 0.5 ≈ 1.047, an arc 4.7 % longer than the chord.
                            // Parallel normals (θ ≈ 0) and opposite normals (θ = π) keep the
                            // chord.
                            double cos = ni.Dot(nj) / Math.Max(ni.Length * nj.Length, 1e-300);
                            double theta = Math.Acos(Math.Max(-1, Math.Min(1, cos)));
                            if (theta > 1e-9 && theta < Math.PI) factor = 0.5 * theta / Math.Sin(0.5 * theta);
                        }
                        // Each triangle adds its own estimate for the edge, so an interior edge is
                        // averaged over two estimates.
                        length[key] = length.TryGetValue(key, out var sum) ? (sum.Sum + chord * factor, sum.Count + 1) : (chord * factor, 1);
                        // The use count later tells boundary edges (one use) from interior ones.
                        uses[key] = uses.TryGetValue(key, out int c) ? c + 1 : 1;
                    }
                }
                EdgeCount = length.Count;
                double edgeSum = 0;
                foreach (var kv in length)
                {
                    Edges.Add(kv.Key);
                    // The averaged arc sets the rest length, while MeanEdge is built from plain
                    // chords. An edge counts as arc-corrected only when it was lengthened by more
                    // than a relative 1e-12.
                    double arc = kv.Value.Sum / kv.Value.Count;
                    double chord = (mesh.Final[kv.Key.Item2] - mesh.Final[kv.Key.Item1]).Length;
                    edgeSum += chord;
                    if (chord > 0 && arc > chord * (1 + 1e-12))
                    {
                        ArcCorrectedEdges++;
                        MaxArcCorrectionPercent = Math.Max(MaxArcCorrectionPercent, 100.0 * (arc / chord - 1));
                    }
                }
                // MeanEdge sets only the probe step that Place uses to carry the align direction
                // into the flat.
                MeanEdge = EdgeCount > 0 ? edgeSum / EdgeCount : 0;

                Rest = new V2[3 * m];
                Cot = new double[3 * m];
                for (int t = 0; t < m; t++)
                {
                    Tri tri = mesh.Triangles[t];
                    // The rest triangle is rebuilt from its three lengths: A at the origin, B on
                    // +X, and C placed by the law of cosines. For example, lengths 3, 4, 5 give x
                    // = (9 + 16 − 25) / 6 = 0 and y² = 16, so C sits at (0, 4).
                    double lab = Len(length, tri.A, tri.B), lbc = Len(length, tri.B, tri.C), lca = Len(length, tri.C, tri.A);
                    double x = lab > 0 ? (lab * lab + lca * lca - lbc * lbc) / (2 * lab) : 0;
                    double y2 = lca * lca - x * x;
                    V2 p1, p2, p3;
                    // When the averaged arc lengths break the triangle inequality or the first
                    // edge has zero length, the rest triangle falls back to the 3D corners' own
                    // local frame.
                    if (lab > 0 && y2 > 0) { p1 = new V2(0, 0); p2 = new V2(lab, 0); p3 = new V2(x, Math.Sqrt(y2)); }
                    else Cst.LocalFrame(mesh.Final[tri.A], mesh.Final[tri.B], mesh.Final[tri.C], out p1, out p2, out p3);
                    Rest[3 * t] = p1; Rest[3 * t + 1] = p2; Rest[3 * t + 2] = p3;
                    // The rest area sums absolute triangle areas, so it does not depend on
                    // winding.
                    RestArea += Math.Abs(Cst.SignedArea(p1, p2, p3));
                    V2[] r = { p1, p2, p3 };
                    for (int k = 0; k < 3; k++)
                    {
                        // The cotangent is the dot product over the absolute cross product; a
                        // zero-area corner gets 0. An obtuse angle gives a negative cotangent, and
                        // so a negative weight.
                        V2 e1 = r[(k + 1) % 3] - r[k], e2 = r[(k + 2) % 3] - r[k];
                        double cross = Math.Abs(e1.Cross(e2));
                        Cot[3 * t + k] = cross > 0 ? (e1.X * e2.X + e1.Y * e2.Y) / cross : 0;
                    }
                }

                // Boundary edges in their triangle's winding, with their target lengths.
                var next = new Dictionary<int, int>();
                // Only edges with a single use are boundary edges. A positive CAD length keyed by
                // the ordered node pair replaces the averaged arc and is counted.
                for (int t = 0; t < m; t++)
                {
                    Tri tri = mesh.Triangles[t];
                    int[] v = { tri.A, tri.B, tri.C };
                    for (int s = 0; s < 3; s++)
                    {
                        int i = v[s], j = v[(s + 1) % 3];
                        var key = Key(i, j);
                        if (uses[key] != 1) continue;
                        double target = Len(length, i, j);
                        if (options.BoundaryLengths != null && options.BoundaryLengths.TryGetValue(key, out double cad) && cad > 0)
                        {
                            target = cad;
                            CadMeasuredBoundaryEdges++;
                        }
                        BoundaryEdges.Add((i, j, target));
                        // next maps a boundary node to its successor. A node where two boundary
                        // loops touch keeps only the successor written last.
                        next[i] = j;
                    }
                }
                var previous = new Dictionary<int, int>();
                // previous is the inverse of next, used to find each corner's incoming neighbour.
                foreach (var kv in next) previous[kv.Value] = kv.Key;
                var angleSum = new Dictionary<int, double>();
                // Sums the rest interior angles at each boundary node over all its triangles,
                // giving the surface angle the flat corner should keep.
                for (int t = 0; t < m; t++)
                {
                    Tri tri = mesh.Triangles[t];
                    int[] v = { tri.A, tri.B, tri.C };
                    for (int k = 0; k < 3; k++)
                    {
                        if (!next.ContainsKey(v[k])) continue;
                        // Atan2(1, cot) turns a cotangent back into an angle in (0, π). For
                        // example, cot 0 gives 90° and cot −1 gives 135°; a degenerate corner
                        // stored as cot 0 therefore counts as 90°.
                        angleSum[v[k]] = (angleSum.TryGetValue(v[k], out double a) ? a : 0) + Math.Atan2(1, Cot[3 * t + k]);
                    }
                }
                // A node is a corner when its angle sum differs from a straight 180° by more than
                // OutlineCornerAngleDeg. For example, with 30°, a square corner (90°) qualifies,
                // while a node on a straight edge (180°) does not.
                double cornerAngle = options.OutlineCornerAngleDeg * Math.PI / 180.0;
                foreach (var kv in next)
                {
                    if (!previous.TryGetValue(kv.Key, out int p)) continue;
                    double target = angleSum[kv.Key];
                    // Each entry holds the node, its predecessor, its successor and its surface
                    // angle; nodes below the angle threshold are kept with IsCorner false.
                    Corners.Add(new BoundaryCorner(kv.Key, p, kv.Value, target, Math.Abs(Math.PI - target) > cornerAngle));
                }
            }

            /// <summary>
            /// Sums the signed areas of all triangles in the given layout; a positive total means
            /// mostly counter-clockwise.
            /// </summary>
            public double SignedFlatArea(V2[] x)
            {
                double sum = 0;
                foreach (Tri t in Mesh.Triangles) sum += Cst.SignedArea(x[t.A], x[t.B], x[t.C]);
                return sum;
            }

            /// <summary>
            /// Counts zero-area and NaN triangles as inverted along with clockwise ones, because
            /// the test is a negated "greater than zero".
            /// </summary>
            public int InvertedCount(V2[] x)
            {
                int count = 0;
                foreach (Tri t in Mesh.Triangles) if (!(Cst.SignedArea(x[t.A], x[t.B], x[t.C]) > 0)) count++;
                return count;
            }

            /// <summary>Largest relative boundary-edge length error (%), its size in mm, and the perimeter error (fraction).</summary>
            public double BoundaryLengthError(V2[] x, out double errorMm, out double perimeterError)
            {
                // For example, targets of 10 and 10 with flat lengths of 10.2 and 9.9 give a worst
                // error of 2 %, an errorMm of 0.2 and a perimeter error of |20.1 − 20| / 20 = 0.5
                // %.
                double worst = 0, flat = 0, target = 0;
                errorMm = 0;
                foreach (var e in BoundaryEdges)
                {
                    double l = (x[e.To] - x[e.From]).Length;
                    flat += l;
                    target += e.Target;
                    double d = Math.Abs(l - e.Target);
                    errorMm = Math.Max(errorMm, d);
                    if (e.Target > 0) worst = Math.Max(worst, 100.0 * d / e.Target);
                }
                perimeterError = target > 0 ? Math.Abs(flat - target) / target : 0;
                return worst;
            }

            /// <summary>Largest difference (degrees) between flat and surface angle at the corners.</summary>
            public double CornerError(V2[] x)
            {
                // Flat angles are signed through atan2, so a folded triangle subtracts from a
                // node's angle sum rather than adding to it.
                double worst = 0;
                var flatSum = new Dictionary<int, double>();
                foreach (Tri t in Mesh.Triangles)
                {
                    int[] v = { t.A, t.B, t.C };
                    for (int k = 0; k < 3; k++)
                    {
                        V2 e1 = x[v[(k + 1) % 3]] - x[v[k]], e2 = x[v[(k + 2) % 3]] - x[v[k]];
                        double angle = Math.Atan2(e1.Cross(e2), e1.X * e2.X + e1.Y * e2.Y);
                        flatSum[v[k]] = (flatSum.TryGetValue(v[k], out double a) ? a : 0) + angle;
                    }
                }
                foreach (var c in Corners)
                    if (c.IsCorner) worst = Math.Max(worst, Math.Abs(flatSum[c.C] - c.Target) * 180.0 / Math.PI);
                return worst;
            }

            /// <summary>Target distance between the two boundary neighbours of a corner that keeps its angle.</summary>
            public double CornerDiagonal(BoundaryCorner c)
            {
                // Law of cosines on the two target edge lengths and the surface angle. For
                // example, legs of 10 and 10 at 90° give √200 ≈ 14.14. The Max with 0 keeps
                // rounding from taking a root of a tiny negative number.
                double a = TargetLength(c.P, c.C), b = TargetLength(c.C, c.N);
                return Math.Sqrt(Math.Max(a * a + b * b - 2 * a * b * Math.Cos(c.Target), 0));
            }

            private double TargetLength(int i, int j)
            {
                // A linear search over the boundary edges; a pair that is not a boundary edge in
                // this direction falls back to its 3D chord.
                foreach (var e in BoundaryEdges) if (e.From == i && e.To == j) return e.Target;
                return (Mesh.Final[j] - Mesh.Final[i]).Length;
            }

            /// <summary>Nodes of the longest boundary loop, in order.</summary>
            public List<int> LongestLoop()
            {
                // Walks successors from each unseen seed. A walk counts as a loop only if it
                // returns to its seed; open chains, and walks that run into nodes already seen
                // from another seed, are discarded.
                var next = new Dictionary<int, int>();
                foreach (var e in BoundaryEdges) next[e.From] = e.To;
                var seen = new HashSet<int>();
                List<int> best = null;
                double bestLength = 0;
                foreach (int seed in next.Keys)
                {
                    if (seen.Contains(seed)) continue;
                    var loop = new List<int>();
                    double length = 0;
                    int current = seed;
                    while (seen.Add(current) && next.TryGetValue(current, out int following))
                    {
                        loop.Add(current);
                        length += (Mesh.Final[following] - Mesh.Final[current]).Length;
                        current = following;
                    }
                    if (current != seed) continue;
                    // Loops are compared by 3D chord length, not by node count.
                    if (best == null || length > bestLength) { best = loop; bestLength = length; }
                }
                return best;
            }

            private static double Len(Dictionary<(int, int), (double Sum, int Count)> length, int i, int j)
            {
                // Called only for triangle edges, which the first pass of the constructor has
                // entered; any other pair would make the dictionary indexer throw.
                var v = length[Key(i, j)];
                return v.Sum / v.Count;
            }
        }

        /// <summary>
        /// Local/global ARAP with the cotangent Laplacian factored once; optional stiff springs
        /// hold chosen node pairs at target distances along their current direction.
        /// </summary>
        private sealed class Arap
        {
            /// <summary>
            /// The factorisation from Factor is kept and reused by every Iterate call, so the
            /// matrix is never rebuilt during iterations.
            /// </summary>
            private readonly Problem _problem;
            private readonly long _maxEntries;
            private SpdSolver _solver;
            private int[] _index;
            private int _pin;
            private List<(int I, int J, double Length)> _springs;
            private double _stiffness;

            public Arap(Problem problem, long maxEntries)
            {
                _problem = problem;
                _maxEntries = maxEntries;
            }

            /// <summary>
            /// Empty until Factor has created a solver.
            /// </summary>
            public string Note => _solver?.Note ?? "";

            public bool Factor(List<(int I, int J, double Length)> springs, double stiffness, out string failure)
            {
                TriMesh mesh = _problem.Mesh;
                int n = mesh.NodeCount;
                // A null spring list becomes empty, so the free solve and the held solve share the
                // same code paths.
                _springs = springs ?? new List<(int, int, double)>();
                // The spring stiffness is relative to the mean cotangent weight.
                double meanWeight = _problem.Cot.Length > 0 ? _problem.Cot.Average(c => Math.Abs(0.5 * c)) : 1.0;
                // Stiffness is given as a multiple of the mean |½ cot| weight. For example, a mean
                // weight of 0.3 and a BoundaryStiffness of 100 give 30 per spring.
                _stiffness = stiffness * Math.Max(meanWeight, 1e-12);
                // One node is pinned against translation; rotation is fixed by the local rotations.
                _pin = 0;
                // Node 0 is removed from the unknowns; Iterate relies on this single pin when it
                // sizes its arrays to n − 1.
                _index = new int[n];
                int free = 0;
                for (int i = 0; i < n; i++) _index[i] = i == _pin ? -1 : free++;
                failure = "";
                // A single-node mesh has no unknowns left once node 0 is pinned.
                if (free == 0) { failure = "chỉ có một nút"; return false; }
                var a = new SymmetricBuilder(free);
                // Each triangle adds ½ cot for each of its edges, and each spring adds an extra
                // edge of weight _stiffness. Both parts are fixed, so one factorisation serves
                // every iteration.
                for (int t = 0; t < mesh.TriangleCount; t++)
                {
                    Tri tri = mesh.Triangles[t];
                    int[] v = { tri.A, tri.B, tri.C };
                    for (int k = 0; k < 3; k++)
                        AddPair(a, v[(k + 1) % 3], v[(k + 2) % 3], 0.5 * _problem.Cot[3 * t + k]);
                }
                // Springs enter the matrix like extra edges; their targets are supplied through
                // the right-hand side in Iterate.
                foreach (var s in _springs) AddPair(a, s.I, s.J, _stiffness);
                _solver = SpdSolver.Create(a, _maxEntries, out failure);
                return _solver != null;
            }

            /// <summary>
            /// Stamps w on both diagonals and −w off the diagonal; terms touching the pinned node
            /// are dropped here and appear in AddRhs instead.
            /// </summary>
            private void AddPair(SymmetricBuilder a, int i, int j, double w)
            {
                int ri = _index[i], rj = _index[j];
                if (ri >= 0) a.Add(ri, ri, w);
                if (rj >= 0) a.Add(rj, rj, w);
                if (ri >= 0 && rj >= 0) a.Add(ri, rj, -w);
            }

            /// <summary>ARAP energy Σ w·|(p_i − p_j) − R(r_i − r_j)|² with the best rotation per triangle.</summary>
            public double Energy(V2[] x)
            {
                // Uses the best rotation for the current layout and leaves the springs out, so it
                // measures distortion of the triangles alone.
                TriMesh mesh = _problem.Mesh;
                double e = 0;
                for (int t = 0; t < mesh.TriangleCount; t++)
                {
                    Rotation(t, x, out double cos, out double sin);
                    Tri tri = mesh.Triangles[t];
                    int[] v = { tri.A, tri.B, tri.C };
                    for (int k = 0; k < 3; k++)
                    {
                        int i = (k + 1) % 3, j = (k + 2) % 3;
                        V2 r = _problem.Rest[3 * t + i] - _problem.Rest[3 * t + j];
                        V2 p = x[v[i]] - x[v[j]];
                        V2 d = new V2(p.X - (cos * r.X - sin * r.Y), p.Y - (sin * r.X + cos * r.Y));
                        e += 0.5 * _problem.Cot[3 * t + k] * (d.X * d.X + d.Y * d.Y);
                    }
                }
                return e;
            }

            /// <summary>The rotation taking the rest triangle closest to its flat image.</summary>
            private void Rotation(int t, V2[] x, out double cos, out double sin)
            {
                // The best rotation comes from the weighted 2×2 cross-covariance of flat and rest
                // edges. For example, a flat triangle equal to its rest triangle turned by 30°
                // gives an angle of 30°.
                Tri tri = _problem.Mesh.Triangles[t];
                int[] v = { tri.A, tri.B, tri.C };
                double c00 = 0, c01 = 0, c10 = 0, c11 = 0;
                for (int k = 0; k < 3; k++)
                {
                    int i = (k + 1) % 3, j = (k + 2) % 3;
                    double w = 0.5 * _problem.Cot[3 * t + k];
                    V2 r = _problem.Rest[3 * t + i] - _problem.Rest[3 * t + j];
                    V2 p = x[v[i]] - x[v[j]];
                    c00 += w * p.X * r.X; c01 += w * p.X * r.Y;
                    c10 += w * p.Y * r.X; c11 += w * p.Y * r.Y;
                }
                // atan2 of the covariance's antisymmetric and trace parts gives the rotation that
                // maximises alignment, with no need for an explicit SVD in 2D.
                double angle = Math.Atan2(c10 - c01, c00 + c11);
                cos = Math.Cos(angle);
                sin = Math.Sin(angle);
            }

            /// <summary>
            /// Local/global iterations until the estimated position error is below the tolerance.
            /// Steps that would fold more triangles are shortened.
            /// </summary>
            public bool Iterate(V2[] x, int maxIterations, double tolerance, double budgetSeconds, Stopwatch clock,
                SurfaceFlattenResult result, out int iterations, out double error)
            {
                // A pass computes the per-triangle rotations from the current x, solves the fixed
                // system for new positions, then limits the step so that no extra triangles fold.
                TriMesh mesh = _problem.Mesh;
                // free = n − 1 matches the single pin set up in Factor.
                int n = mesh.NodeCount, free = n - 1;
                var bx = new double[free];
                var by = new double[free];
                var sx = new double[free];
                var sy = new double[free];
                var rotCos = new double[mesh.TriangleCount];
                var rotSin = new double[mesh.TriangleCount];
                double lastMove = double.NaN, lastRatio = 0;
                error = double.PositiveInfinity;
                iterations = 0;
                // At least one pass runs even when maxIterations is zero or negative.
                for (int it = 0; it < Math.Max(1, maxIterations); it++)
                {
                    // Cancellation is checked once per pass and throws out of the whole flatten.
                    BlankCancellation.ThrowIfRequested();
                    // A time-out marks the shared result and stops with the positions reached so
                    // far; error keeps its last estimate, which is infinity if no pass finished.
                    if (clock.Elapsed.TotalSeconds > budgetSeconds) { result.TimedOut = true; return false; }
                    iterations = it + 1;
                    // The local step: each triangle's rotation is computed from the positions
                    // before this pass.
                    for (int t = 0; t < mesh.TriangleCount; t++) Rotation(t, x, out rotCos[t], out rotSin[t]);
                    Array.Clear(bx, 0, free);
                    Array.Clear(by, 0, free);
                    V2 pin = x[_pin];
                    // The global right-hand side collects each rest edge, rotated and weighted,
                    // from both triangles that share it.
                    for (int t = 0; t < mesh.TriangleCount; t++)
                    {
                        Tri tri = mesh.Triangles[t];
                        int[] v = { tri.A, tri.B, tri.C };
                        for (int k = 0; k < 3; k++)
                        {
                            int i = (k + 1) % 3, j = (k + 2) % 3;
                            double w = 0.5 * _problem.Cot[3 * t + k];
                            V2 r = _problem.Rest[3 * t + i] - _problem.Rest[3 * t + j];
                            V2 d = new V2(rotCos[t] * r.X - rotSin[t] * r.Y, rotSin[t] * r.X + rotCos[t] * r.Y);
                            AddRhs(bx, by, v[i], v[j], w, d, pin);
                        }
                    }
                    // Each spring asks for its current direction scaled to the target length. For
                    // example, nodes now 9.8 apart with a target of 10 get a target vector of
                    // length 10 along their present direction. A zero-length spring has no
                    // direction and is skipped.
                    foreach (var s in _springs)
                    {
                        V2 p = x[s.I] - x[s.J];
                        double l = p.Length;
                        if (!(l > 0)) continue;
                        AddRhs(bx, by, s.I, s.J, _stiffness, (s.Length / l) * p, pin);
                    }
                    // The same factorisation solves x and y separately; a failed solve reports a
                    // NaN error.
                    if (!_solver.Solve(bx, sx) || !_solver.Solve(by, sy)) { error = double.NaN; return false; }

                    var proposal = new V2[n];
                    // The pinned node keeps its current position, so node 0 does not move during
                    // ARAP.
                    for (int i = 0; i < n; i++) proposal[i] = _index[i] < 0 ? pin : new V2(sx[_index[i]], sy[_index[i]]);
                    // The step toward the proposal is halved while it folds more triangles than
                    // the current layout. After 30 halvings the last candidate is taken as it is.
                    int before = _problem.InvertedCount(x);
                    double step = 1.0;
                    var candidate = proposal;
                    for (int halving = 0; halving < 30 && _problem.InvertedCount(candidate) > before; halving++)
                    {
                        step *= 0.5;
                        candidate = new V2[n];
                        for (int i = 0; i < n; i++) candidate[i] = x[i] + step * (proposal[i] - x[i]);
                    }
                    // Counts the passes whose step was shortened to avoid folding, summed across
                    // both ARAP phases through the shared result.
                    if (step < 1.0) result.InjectivityLimitedSteps++;
                    double move = 0;
                    for (int i = 0; i < n; i++)
                    {
                        move = Math.Max(move, (candidate[i] - x[i]).Length);
                        x[i] = candidate[i];
                    }
                    // Linear convergence: the remaining distance is about move·ρ/(1−ρ), with ρ the
                    // slower of the last two contraction ratios; at least three passes are made.
                    double ratio = double.IsNaN(lastMove) || !(lastMove > 0) ? 0.5 : Math.Min(move / lastMove, 0.999);
                    double slower = Math.Max(ratio, lastRatio);
                    // The 1e-3 floor keeps the estimate from reaching zero when one pass happens
                    // to barely move.
                    error = move * Math.Max(slower, 1e-3) / (1 - slower);
                    lastMove = move;
                    lastRatio = ratio;
                    // A pass that moves nothing ends at once, even the first; otherwise the
                    // tolerance test is applied only from the third pass on.
                    if (move == 0 || (it >= 2 && error <= tolerance)) return true;
                }
                return false;
            }

            /// <summary>
            /// Adds w·d to the first node and −w·d to the second, the gradient of w·|p_i − p_j −
            /// d|².
            /// </summary>
            private void AddRhs(double[] bx, double[] by, int i, int j, double w, V2 d, V2 pin)
            {
                int ri = _index[i], rj = _index[j];
                if (ri >= 0) { bx[ri] += w * d.X; by[ri] += w * d.Y; }
                if (rj >= 0) { bx[rj] -= w * d.X; by[rj] -= w * d.Y; }
                // The pinned node's coupling moves to the right-hand side.
                if (ri >= 0 && rj < 0) { bx[ri] += w * pin.X; by[ri] += w * pin.Y; }
                // The pin's fixed position is added to its free neighbour's row, because AddPair
                // left that coupling out of the matrix.
                if (rj >= 0 && ri < 0) { bx[rj] += w * pin.X; by[rj] += w * pin.Y; }
            }
        }

        /// <summary>
        /// Newton on the material energy Σ area·W(F), F the map from the rest triangle to the flat
        /// one, with a backtracking line search that never folds a triangle.
        /// </summary>
        private sealed class MaterialPhase
        {
            /// <summary>
            /// Works on the rest triangles and node indexing from Problem; x is edited in place by
            /// Run.
            /// </summary>
            private readonly Problem _problem;
            private readonly FlattenMaterial _material;
            private readonly V2[] _fiber;

            public MaterialPhase(Problem problem, FlattenMaterial material)
            {
                _problem = problem;
                _material = material;
                TriMesh mesh = problem.Mesh;
                // One unit fibre direction per triangle, in that triangle's rest frame.
                _fiber = new V2[mesh.TriangleCount];
                for (int t = 0; t < mesh.TriangleCount; t++)
                {
                    // Without a fibre direction every triangle uses the rest x axis, which is only
                    // a placeholder for the energy call.
                    if (material.FiberDirection == null) { _fiber[t] = new V2(1, 0); continue; }
                    // The fibre in the rest frame: x along the first edge, y across it in the triangle plane.
                    Tri tri = mesh.Triangles[t];
                    // The frame puts x along A→B and y across it toward C's side, matching the
                    // rest frame built from lengths, where B lies on +X and C above it. A fibre
                    // normal to the triangle projects to zero and falls back to (1, 0).
                    V3 a = mesh.Final[tri.A], b = mesh.Final[tri.B], c = mesh.Final[tri.C];
                    V3 ex = (b - a).Unit(), normal = (b - a).Cross(c - a).Unit(), ey = normal.Cross(ex);
                    V3 f = material.FiberDirection.Value;
                    V2 local = new V2(f.Dot(ex), f.Dot(ey));
                    double length = local.Length;
                    _fiber[t] = length > 0 ? (1.0 / length) * local : new V2(1, 0);
                }
            }

            /// <summary>
            /// The deformation gradient maps the rest triangle onto its flat image. A false return
            /// makes Energy infinite and makes Run skip that triangle's derivatives.
            /// </summary>
            private bool Map(int t, V2[] x, out double a, out double b, out double c, out double d) =>
                Cst.DeformationGradient(_problem.Rest[3 * t], _problem.Rest[3 * t + 1], _problem.Rest[3 * t + 2],
                    x[_problem.Mesh.Triangles[t].A], x[_problem.Mesh.Triangles[t].B], x[_problem.Mesh.Triangles[t].C],
                    out a, out b, out c, out d);

            /// <summary>
            /// The rest area weights each triangle's energy density, so the energy is an integral
            /// over the rest surface.
            /// </summary>
            private double RestArea(int t) => Math.Abs(Cst.SignedArea(_problem.Rest[3 * t], _problem.Rest[3 * t + 1], _problem.Rest[3 * t + 2]));

            public double Energy(V2[] x)
            {
                double e = 0;
                for (int t = 0; t < _problem.Mesh.TriangleCount; t++)
                {
                    // One unmappable triangle makes the whole energy infinite, so the line search
                    // in Run rejects that candidate.
                    if (!Map(t, x, out double a, out double b, out double c, out double d)) return double.PositiveInfinity;
                    e += RestArea(t) * MaterialEnergy.Energy(_material, a, b, c, d, _fiber[t]);
                }
                return e;
            }

            public int Run(V2[] x, int maxIterations, double tolerance, double budgetSeconds, Stopwatch clock,
                SurfaceFlattenResult result, out string note)
            {
                TriMesh mesh = _problem.Mesh;
                int n = mesh.NodeCount;
                var g = new double[4];
                var h = new double[16];
                // The starting energy is the bar that each accepted step must not exceed.
                double energy = Energy(x);
                note = "";
                int it;
                for (it = 0; it < maxIterations; it++)
                {
                    BlankCancellation.ThrowIfRequested();
                    if (clock.Elapsed.TotalSeconds > budgetSeconds) { result.TimedOut = true; note = "hết giờ"; return it; }
                    // DOFs: (x, y) of every node but node 0; a small shift keeps the rotation mode definite.
                    var builder = new SymmetricBuilder(2 * (n - 1));
                    // Node 0 is pinned, so a mesh with n nodes has 2(n − 1) unknowns in the same
                    // (x, y) layout that Dof defines.
                    var gradient = new double[2 * (n - 1)];
                    // The gradient g holds ∂W/∂F indexed as g[2·r + k] for F's row r and column k,
                    // and h is the matching 4×4 Hessian. The chain rule through G carries them to
                    // the node unknowns.
                    for (int t = 0; t < mesh.TriangleCount; t++)
                    {
                        if (!Map(t, x, out double a, out double b, out double c, out double d)) continue;
                        if (!MaterialEnergy.Derivatives(_material, a, b, c, d, _fiber[t], g, h)) continue;
                        double area = RestArea(t);
                        // ∂F_rk/∂p_(m,r) = G[m,k] with G rows −(B0+B1), B0, B1 of B = Dm⁻¹.
                        V2 r1 = _problem.Rest[3 * t], r2 = _problem.Rest[3 * t + 1], r3 = _problem.Rest[3 * t + 2];
                        V2 da = r2 - r1, db = r3 - r1;
                        double det = da.Cross(db);
                        // This is the inverse of the 2×2 matrix whose columns are the rest edges
                        // da and db. For example, the rest triangle (0,0), (1,0), (0,1) gives the
                        // identity, so G has rows (−1, −1), (1, 0) and (0, 1).
                        double b00 = db.Y / det, b01 = -db.X / det, b10 = -da.Y / det, b11 = da.X / det;
                        double[,] G = { { -b00 - b10, -b01 - b11 }, { b00, b01 }, { b10, b11 } };
                        Tri tri = mesh.Triangles[t];
                        int[] node = { tri.A, tri.B, tri.C };
                        for (int mI = 0; mI < 3; mI++)
                            for (int rI = 0; rI < 2; rI++)
                            {
                                int dofI = Dof(node[mI], rI);
                                if (dofI < 0) continue;
                                gradient[dofI] += area * (g[2 * rI] * G[mI, 0] + g[2 * rI + 1] * G[mI, 1]);
                                for (int mJ = 0; mJ < 3; mJ++)
                                    for (int rJ = 0; rJ < 2; rJ++)
                                    {
                                        int dofJ = Dof(node[mJ], rJ);
                                        // Each symmetric pair is added once, with dofJ ≤ dofI, and
                                        // pinned unknowns are skipped.
                                        if (dofJ < 0 || dofJ > dofI) continue;
                                        double value = 0;
                                        for (int k = 0; k < 2; k++)
                                            for (int k2 = 0; k2 < 2; k2++)
                                                value += h[4 * (2 * rI + k) + (2 * rJ + k2)] * G[mI, k] * G[mJ, k2];
                                        builder.Add(dofI, dofJ, area * value);
                                    }
                            }
                    }
                    // A diagonal shift of 1e-8·max(1, largest |gradient|) keeps the matrix
                    // definite where the rotation mode or an indefinite material Hessian would
                    // stop Cholesky.
                    double gradientNorm = gradient.Max(v => Math.Abs(v));
                    double shift = 1e-8 * Math.Max(1.0, gradientNorm);
                    for (int i = 0; i < gradient.Length; i++) builder.Add(i, i, shift);
                    // The entry cap is set out of reach, so only a failed factorisation stops
                    // Newton, not the matrix size.
                    var solver = SpdSolver.Create(builder, long.MaxValue / 4, out string failure);
                    if (solver == null) { note = "Newton dừng: " + failure; return it; }
                    var step = new double[gradient.Length];
                    // The Newton step solves H·s = −g.
                    var minus = gradient.Select(v => -v).ToArray();
                    if (!solver.Solve(minus, step)) { note = "Newton dừng: bước không hữu hạn"; return it; }
                    double alpha = 1.0, trial = double.PositiveInfinity;
                    V2[] candidate = null;
                    // Backtracking halves α up to 30 times and accepts the first candidate whose
                    // energy is not higher than before. Node 0 is copied unchanged into every
                    // candidate.
                    for (int ls = 0; ls < 30; ls++, alpha *= 0.5)
                    {
                        candidate = (V2[])x.Clone();
                        for (int v = 1; v < n; v++)
                            candidate[v] = new V2(x[v].X + alpha * step[Dof(v, 0)], x[v].Y + alpha * step[Dof(v, 1)]);
                        trial = Energy(candidate);
                        if (trial <= energy) break;
                    }
                    // When no tried step keeps the energy from rising, the loop stops and reports
                    // convergence without moving x.
                    if (!(trial <= energy) || candidate == null) { note = "hội tụ (không giảm được năng lượng)"; return it; }
                    double move = 0;
                    for (int v = 0; v < n; v++) move = Math.Max(move, (candidate[v] - x[v]).Length);
                    Array.Copy(candidate, x, n);
                    energy = trial;
                    // Stops once the largest node move of an accepted step is within the position
                    // tolerance; the returned count includes that step.
                    if (move <= tolerance) { note = "hội tụ"; return it + 1; }
                }
                note = "hết " + maxIterations + " vòng";
                return it;
            }

            /// <summary>
            /// Node 0 is pinned; node k uses unknowns 2(k − 1) and 2(k − 1) + 1.
            /// </summary>
            private static int Dof(int node, int coordinate) => node == 0 ? -1 : 2 * (node - 1) + coordinate;

            /// <summary>Largest fibre and cross strains (%) and shear angle (°) of pressing the sheet back onto the surface.</summary>
            public void FiberStrains(V2[] x, SurfaceFlattenResult result)
            {
                // Fibre and cross strains keep the signed value with the largest magnitude, while
                // shear keeps the largest deviation from a right angle.
                double fiber = 0, cross = 0, shear = 0;
                for (int t = 0; t < _problem.Mesh.TriangleCount; t++)
                {
                    if (!Map(t, x, out double a, out double b, out double c, out double d)) continue;
                    V2 u = _fiber[t], w = new V2(-u.Y, u.X);
                    V2 fu = new V2(a * u.X + b * u.Y, c * u.X + d * u.Y), fw = new V2(a * w.X + b * w.Y, c * w.X + d * w.Y);
                    // The sheet stretches by 1/|F·u| − 1 when laid back onto the surface.
                    double ef = 1.0 / Math.Max(fu.Length, 1e-300) - 1, ec = 1.0 / Math.Max(fw.Length, 1e-300) - 1;
                    // For example, |F·u| = 0.98 gives 1 / 0.98 − 1 ≈ 2.04 % stretch along the
                    // fibre when the sheet is laid back onto the surface.
                    if (Math.Abs(ef) > Math.Abs(fiber)) fiber = ef;
                    if (Math.Abs(ec) > Math.Abs(cross)) cross = ec;
                    double angle = Math.Acos(Math.Max(-1, Math.Min(1, (fu.X * fw.X + fu.Y * fw.Y) / Math.Max(fu.Length * fw.Length, 1e-300))));
                    shear = Math.Max(shear, Math.Abs(90.0 - angle * 180.0 / Math.PI));
                }
                result.MaxFiberStrainPercent = 100.0 * fiber;
                result.MaxCrossStrainPercent = 100.0 * cross;
                result.MaxShearAngleDeg = shear;
            }
        }

        /// <summary>
        /// Ordering the pair makes both directions of an edge share one dictionary key, as the
        /// edge-length, use-count and CAD-length lookups require.
        /// </summary>
        private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
    }
}
