/*
 * Finds flat node positions for a triangle mesh at which the residual from BlankEnergy vanishes,
 * and writes them into the mesh's Flat array in place. Solve first fixes a few DOFs through DofMap
 * to remove rigid motion. It can then run an energy-descent Newton method with shifted Hessians
 * and, for global coupling, a Woodbury low-rank correction. If that is off or fails, it falls back
 * to a residual loop that tries, in turn, a Newton/CG step, a damped normal-equation step and a
 * steepest-descent step, raising the damping when all of them fail. Element tangents come either
 * from an exact routine in the energy or from central differences of element residuals, and can be
 * precomputed in parallel into a shared cache. Every trial step is applied from a saved copy of
 * the positions and undone on rejection, so the mesh and the energy object are mutable state
 * shared by all methods.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ToolCore.Blank
{
    public sealed class InverseSolver
    {
        /// <summary>
        /// Upper bound on passes of the residual loop in Solve; the one-time adaptive restart
        /// resets the counter, so more passes than this can run in total.
        /// </summary>
        public int MaxIterations { get; set; } = 60;
        public int StallCheckIteration { get; set; } = 25;
        public double StallThinning { get; set; } = 0.5;
        /// <summary>
        /// With the default 0 the early stall exit in Solve never fires, because the test needs a
        /// positive ratio; StallCheckIteration and StallThinning only matter once this is set.
        /// </summary>
        public double StallResidualRatio { get; set; } = 0;
        /// <summary>
        /// Solve stops when the max-norm residual falls to this fraction of its starting value,
        /// with an absolute floor of 1e-12.
        /// </summary>
        public double RelativeTolerance { get; set; } = 1e-8;
        public int MaxLineSearchSteps { get; set; } = 20;
        public int MaxCgIterations { get; set; } = 400;
        /// <summary>
        /// Number of consecutive accepted Gauss–Newton steps in block mode before the direct
        /// normal-equation solver is switched on.
        /// </summary>
        public int NormalDirectActivationAfterBlockSteps { get; set; } = 8;
        /// <summary>
        /// Length of the direct normal-equation phase, chosen by free DOF count against the
        /// NormalEquationSolver limits: small systems use this value, medium ones the large-system
        /// value and bigger ones the very-large value.
        /// </summary>
        public int NormalDirectDuration { get; set; } = 20;
        public int NormalDirectLargeSystemDuration { get; set; } = 9;
        public int NormalDirectVeryLargeSystemDuration { get; set; } = 6;
        public bool UseAdaptiveBlockNormalPreconditioner { get; set; } = false;
        public bool UseAdaptiveNormalDirectSolver { get; set; } = false;
        public double NormalDirectTangentStepMultiplier { get; set; } = 0.01;
        public double LargeBlockTangentStepMultiplier { get; set; } = 0.02;
        public double DevelopableStrainThreshold { get; set; } = 1e-3;
        public bool UseLargeSystemExactTangent { get; set; } = false;
        public bool UseEnergyNewton { get; set; } = false;
        public int EnergyNewtonMaxIterations { get; set; } = 50;
        /// <summary>
        /// Ceiling on envelope entries for factoring the Hessian directly; above it the energy
        /// Newton uses conjugate gradients on a sparse matrix instead.
        /// </summary>
        public long EnergyNewtonMaxDirectEntries { get; set; } = 60_000_000L;
        public bool UseFreeEdgeCorrection { get; set; } = false;
        public int FreeEdgeMaxOuterIterations { get; set; } = 8;
        public double FreeEdgeTolerance { get; set; } = 1e-5;
        public double FreeEdgeMaxAreaChange { get; set; } = 0.25;
        /// <summary>
        /// Nodes whose X and Y are both fixed in addition to the rigid-motion constraints;
        /// out-of-range indices are ignored, and any anchored node disables the exact large-system
        /// tangent and the adaptive restart.
        /// </summary>
        public int[] AnchoredNodes { get; set; } = Array.Empty<int>();
        public int FullOperatorIterations { get; set; } = 40;
        public int FullOperatorStepIterations { get; set; } = 100;

        /// <summary>
        /// Storage for the Hessian on free DOFs, kept across Newton iterations so the pattern and
        /// slot lookups are built only once.
        /// </summary>
        private sealed class HessianWorkspace
        {
            public EnvelopePattern Pattern;
            /// <summary>
            /// True when the envelope is small enough to store and factor; then Values, Work and
            /// Slots are used, otherwise Sparse.
            /// </summary>
            public bool Direct;
            /// <summary>
            /// Envelope slot for each of the 21 lower-triangle entries of every triangle's 6×6
            /// block, in (i, j ≤ i) order, or -1 where either DOF is fixed.
            /// </summary>
            public long[] Slots = Array.Empty<long>();
            public long[] DiagonalSlots = Array.Empty<long>();
            public double[] Values = Array.Empty<double>();
            /// <summary>
            /// Scratch copy of Values that the in-place Cholesky overwrites, so the assembled
            /// Hessian survives for the next shift.
            /// </summary>
            public double[] Work = Array.Empty<double>();
            public SparseSym Sparse;
            /// <summary>
            /// Diagonal shift already added into Sparse, kept so that a new shift can be applied as
            /// a difference.
            /// </summary>
            public double AppliedShift;
            /// <summary>
            /// Mean absolute diagonal of the assembled Hessian; each shift τ is multiplied by it,
            /// so τ is relative to the matrix's own scale.
            /// </summary>
            public double DiagonalScale = 1;
            /// <summary>
            /// Factor from the latest direct solve; it is null after a failed factorisation.
            /// </summary>
            public EnvelopeCholesky Factor;
            /// <summary>
            /// Row, column and slot of every distinct nonzero pair with row ≥ col, used to multiply
            /// by the unfactored Hessian.
            /// </summary>
            public int[] PairRow = Array.Empty<int>();
            public int[] PairCol = Array.Empty<int>();
            public long[] PairSlot = Array.Empty<long>();
        }
        /// <summary>
        /// Triangle count from which exact element tangents are computed in parallel before
        /// assembly instead of one at a time.
        /// </summary>
        public static int ParallelElementThreshold = 2048;
        private readonly TriMesh _mesh;
        private readonly BlankEnergy _energy;
        /// <summary>
        /// Cache of 36 doubles per triangle filled by PrecomputeExactTangents; it grows but never
        /// shrinks, and _tangentReady marks the triangles that hold a valid block.
        /// </summary>
        private double[] _tangentBulk = null;
        private bool[] _tangentReady = null;
        /// <summary>
        /// Base finite-difference step, scaled to the mesh's typical edge length.
        /// </summary>
        private readonly double _hessianStep;
        /// <summary>
        /// First damping and first shift tried; also the lower bound for the tangent step
        /// multipliers.
        /// </summary>
        private const double SeedDamping = 1e-6;
        /// <summary>
        /// Consecutive accepted Gauss–Newton steps that trigger the one-time restart with block
        /// preconditioning.
        /// </summary>
        private const int AdaptiveBlockRestartThreshold = 12;

        public InverseSolver(TriMesh mesh, BlankEnergy energy)
        {
            _mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
            _energy = energy ?? throw new ArgumentNullException(nameof(energy));
            // l is the side of a square with the mean triangle area: an area of 10000 over 10000
            // triangles gives l = 1 and a step of 1e-4. The 1e-7 floor keeps tiny meshes from
            // using a step lost in rounding.
            double l = Math.Sqrt(Math.Max(mesh.FinalArea(), 1e-12) / Math.Max(mesh.TriangleCount, 1));
            _hessianStep = Math.Max(l * 1e-4, 1e-7);
        }

        /// <summary>
        /// Fixes three DOFs to remove two translations and one rotation: both coordinates of node 0
        /// and one coordinate of the node farthest from it in the flat layout. Both coordinates of
        /// each anchored node are added on top.
        /// </summary>
        public int[] ConstrainedDofs()
        {
            int anchor = 0;
            int other = 0;
            double best = -1;
            for (int i = 1; i < _mesh.NodeCount; i++)
            {
                V2 d = _mesh.Flat[i] - _mesh.Flat[anchor];
                double m = d.X * d.X + d.Y * d.Y;
                if (m > best) { best = m; other = i; }
            }
            V2 e = _mesh.Flat[other] - _mesh.Flat[anchor];
            // Fixes the coordinate that moves most under a rotation about the anchor: for e = (10,
            // 2) the X extent dominates, so component 1 (Y) of the far node is fixed.
            int component = Math.Abs(e.X) >= Math.Abs(e.Y) ? 1 : 0;
            int[] built = { 2 * anchor, 2 * anchor + 1, 2 * other + component };
            // Without anchors the three DOFs are returned as they are; with anchors a set merges
            // everything so that repeated DOFs appear once.
            if (AnchoredNodes == null || AnchoredNodes.Length == 0) return built;
            HashSet<int> set = new HashSet<int>(built);
            foreach (int node in AnchoredNodes)
                if (node >= 0 && node < _mesh.NodeCount) { set.Add(2 * node); set.Add(2 * node + 1); }
            int[] all = new int[set.Count];
            set.CopyTo(all);
            return all;
        }

        /// <summary>
        /// Full tangent over all DOFs, with no DOFs removed and the unscaled finite-difference
        /// step.
        /// </summary>
        public SparseSym Tangent() => Tangent(null, _energy.Dof, 1.0);

        /// <summary>
        /// Assembles the symmetric tangent on free DOFs. fullToFree maps each full DOF to its free
        /// index, or -1 to drop it; size is the matrix order; stepMultiplier scales the difference
        /// step. Each triangle adds either an exact 6×6 block or a central-difference block.
        /// </summary>
        private SparseSym Tangent(int[] fullToFree, int size, double stepMultiplier)
        {
            _energy.RefreshOrientation();
            SparseSym s = new SparseSym(size);
            // Example: base step 1e-4 with multiplier 0.01 gives 1e-6. Multipliers below 1e-6 are
            // raised to it, and the step never falls below 1e-10.
            double step = Math.Max(_hessianStep * Math.Max(stepMultiplier, SeedDamping), 1e-10);
            V2[] p = new V2[3];
            int[] n = new int[3];
            double[] e0 = new double[6];
            double[] e1 = new double[6];
            double[] element = new double[36];
            bool autoEligible = ExactAutomaticTangentEligible(size);
            // Bulk precomputation happens only when exact tangents are allowed and the mesh is
            // large; otherwise each triangle asks the energy directly below.
            bool[] ready = autoEligible && _mesh.TriangleCount >= ParallelElementThreshold
                ? PrecomputeExactTangents() : null;
            for (int e = 0; e < _mesh.TriangleCount; e++)
            {
                Tri t = _mesh.Triangles[e];
                n[0] = t.A; n[1] = t.B; n[2] = t.C;
                p[0] = _mesh.Flat[t.A]; p[1] = _mesh.Flat[t.B]; p[2] = _mesh.Flat[t.C];
                bool auto = ready != null
                    ? ready[e]
                    : autoEligible && _energy.TryAutomaticTangent(e, p[0], p[1], p[2], element);
                if (auto)
                {
                    if (ready != null)
                        Array.Copy(_tangentBulk, 36 * e, element, 0, 36);
                    // Local index p runs over Ax, Ay, Bx, By, Cx, Cy, so node n[p/2] and
                    // coordinate p%2 give the full index 2·node + coord. Only p1 ≤ p2 is read and
                    // then mirrored, so each pair is added once in each direction.
                    for (int p2 = 0; p2 < 6; p2++)
                    {
                        int full2 = 2 * n[p2 / 2] + p2 % 2;
                        int free2 = fullToFree == null ? full2 : fullToFree[full2];
                        if (free2 < 0) continue;
                        for (int p1 = 0; p1 <= p2; p1++)
                        {
                            int full1 = 2 * n[p1 / 2] + p1 % 2;
                            int free1 = fullToFree == null ? full1 : fullToFree[full1];
                            if (free1 < 0) continue;
                            double v = element[6 * p1 + p2];
                            s.Add(free1, free2, v);
                            if (free1 != free2) s.Add(free2, free1, v);
                        }
                    }
                    continue;
                }
                // Finite-difference path: moving element DOF comp by ±step and differencing the
                // element residuals gives column comp of the element tangent; only rows q ≤ comp
                // are kept, then mirrored.
                for (int comp = 0; comp < 6; comp++)
                {
                    int full = 2 * n[comp / 2] + comp % 2;
                    int free = fullToFree == null ? full : fullToFree[full];
                    if (free < 0) continue;
                    V2 a = p[0], b = p[1], c = p[2];
                    Shift(ref a, ref b, ref c, comp, step);
                    _energy.ElementResidual(e, a, b, c, e0);
                    a = p[0]; b = p[1]; c = p[2];
                    Shift(ref a, ref b, ref c, comp, -step);
                    _energy.ElementResidual(e, a, b, c, e1);
                    for (int q = 0; q <= comp; q++)
                    {
                        int fullP = 2 * n[q / 2] + q % 2;
                        int freeP = fullToFree == null ? fullP : fullToFree[fullP];
                        if (freeP < 0) continue;
                        double v = (e0[q] - e1[q]) / (2 * step);
                        // Non-finite entries are dropped so they do not spread through the whole
                        // matrix.
                        if (Bad(v)) continue;
                        s.Add(freeP, free, v);
                        if (freeP != free) s.Add(free, freeP, v);
                    }
                }
            }
            s.Compress();
            return s;
        }

        /// <summary>
        /// Computes exact element tangents for all triangles in parallel into _tangentBulk and
        /// flags each success in _tangentReady; triangles left false fall back to finite
        /// differences in the callers.
        /// </summary>
        private bool[] PrecomputeExactTangents()
        {
            _energy.RefreshOrientation();
            int count = _mesh.TriangleCount;
            if (_tangentBulk == null || _tangentBulk.Length < 36 * count)
                _tangentBulk = new double[36 * count];
            if (_tangentReady == null || _tangentReady.Length < count)
                _tangentReady = new bool[count];
            double[] bulk = _tangentBulk;
            bool[] ready = _tangentReady;
            // Flags from an earlier call must be cleared, because only successes are written
            // below.
            Array.Clear(ready, 0, count);
            // About one worker per 512 triangles, capped by the core count: 2048 triangles on an
            // 8-core machine give 4 workers over [0, 512), [512, 1024) and so on.
            int workers = Math.Min(Environment.ProcessorCount, Math.Max(1, count / 512));
            Parallel.For(0, workers, worker =>
            {
                double[] element = new double[36];
                // Long arithmetic keeps count·worker from overflowing int. Contiguous ranges mean
                // each worker writes its own part of bulk and ready.
                int begin = (int)((long)count * worker / workers);
                int end = (int)((long)count * (worker + 1) / workers);
                for (int e = begin; e < end; e++)
                {
                    Tri t = _mesh.Triangles[e];
                    if (!_energy.TryAutomaticTangent(e, _mesh.Flat[t.A], _mesh.Flat[t.B], _mesh.Flat[t.C], element))
                        continue;
                    Array.Copy(element, 0, bulk, 36 * e, 36);
                    ready[e] = true;
                }
            });
            return ready;
        }

        /// <summary>
        /// Exact element tangents are used only when enabled, with more than 1600 DOFs and no
        /// anchored nodes.
        /// </summary>
        private bool ExactAutomaticTangentEligible(int size)
        {
            return UseLargeSystemExactTangent && size > 1600 && (AnchoredNodes == null || AnchoredNodes.Length == 0);
        }

        private static bool Bad(double v) => double.IsNaN(v) || double.IsInfinity(v);

        /// <summary>
        /// Moves one of the six element coordinates by d: dof/2 picks the vertex and dof%2 picks X
        /// or Y.
        /// </summary>
        private static void Shift(ref V2 a, ref V2 b, ref V2 c, int dof, double d)
        {
            int i = dof / 2, j = dof % 2;
            if (i == 0) { if (j == 0) a.X += d; else a.Y += d; }
            else if (i == 1) { if (j == 0) b.X += d; else b.Y += d; }
            else { if (j == 0) c.X += d; else c.Y += d; }
        }

        /// <summary>
        /// Runs the whole solve and fills the report. Mesh positions end at the last accepted
        /// state, or unchanged if the start is already balanced or developable.
        /// </summary>
        public SolveReport Solve()
        {
            SolveReport rep = new SolveReport { RelativeTolerance = RelativeTolerance };
            int[] fixedDofs = ConstrainedDofs();
            DofMap dofs = DofMap.Create(_energy.Dof, fixedDofs);
            int n = dofs.FreeCount;
            rep.FullDofCount = _energy.Dof;
            rep.FreeDofCount = n;
            // From here on only free DOFs are kept; residual components at fixed DOFs are dropped.
            double[] r = dofs.Gather(_energy.Residual());
            rep.InitialResidualNorm = BlankEnergy.MaxNorm(r);
            rep.ResidualNorm = rep.InitialResidualNorm;
            // Steps are accepted on this Euclidean norm, while convergence is judged on the max
            // norm.
            double merit = Two(r);
            if (rep.InitialResidualNorm <= 0) { rep.Converged = true; rep.Message = "Cấu hình ban đầu đã cân bằng."; return rep; }
            // If no strain exceeds the threshold and there is no holder restraint, the start is
            // returned as converged. A degenerate element makes MaxStrain infinite, so this exit
            // is skipped.
            if (MaxStrain() < DevelopableStrainThreshold && !(_energy.HolderRestraintNPerMm > 0))
            {
                // Chi tiết khai triển được (biến dạng ~ 0) và không có khung giữ:
                // không cần dập, trả về nguyên trạng để dùng bộ trải phẳng.
                rep.Converged = true;
                rep.Message = "Chi tiết khai triển được (biến dạng " + MaxStrain().ToString("E2")
                            + ") — không cần dập, dùng bộ trải phẳng.";
                rep.ResidualNorm = rep.InitialResidualNorm;
                return rep;
            }
            // Example: an initial max residual of 500 with tolerance 1e-8 gives a target of 5e-6.
            double target = Math.Max(rep.InitialResidualNorm * RelativeTolerance, 1e-12);
            if (UseEnergyNewton)
            {
                // Snapshot so that a failed energy Newton can be undone completely before the
                // residual loop starts.
                V2[] preNewton = (V2[])_mesh.Flat.Clone();
                rep.UsedEnergyNewton = true;
                bool hit = TryEnergyNewton(dofs, rep, target, ref r);
                if (hit)
                {
                    if (UseFreeEdgeCorrection) ApplyFreeEdgeCorrection(dofs, rep, target);
                    return rep;
                }
                // Khôi phục lời giải đầu nhưng giữ nhật ký của Newton để chẩn đoán.
                Array.Copy(preNewton, _mesh.Flat, _mesh.NodeCount);
                r = dofs.Gather(_energy.Residual());
                rep.ResidualNorm = rep.InitialResidualNorm;
                rep.EnergyNewtonFellBack = true;
                merit = Two(r);
                rep.Trace.Add("── Newton hạ năng lượng không hội tụ (" + rep.Message + "); quay về thang bốn nấc từ lời giải đầu");
                rep.Message = "";
            }
            if (ExactAutomaticTangentEligible(n))
            {
                rep.UsedLargeSystemExactTangent = true;
                rep.Trace.Add(_energy.BoundaryTensionNPerMm > 0
                    ? "── dùng tiếp tuyến phần tử chính xác: AD bậc hai + tải biên giải tích"
                    : "── dùng tiếp tuyến phần tử chính xác bằng AD bậc hai");
            }
            // Damping for the normal equations; 0 means undamped until a step fails.
            double mu = 0;
            double[] y = new double[n];
            V2[] backup = new V2[_mesh.NodeCount];
            double[] normalResidual = new double[n];
            double[] normalDiagonal = new double[n];
            double[] rhs = new double[n];
            // acceptedPlain counts consecutive accepted normal-equation steps and is reset by any
            // accepted Newton step; rejected counts consecutive failed passes.
            int acceptedPlain = 0, rejected = 0;
            bool adaptiveBlockNormal = false, normalDirectEnabled = false,
                 blockRestarted = false;
            int normalDirectSteps = 0;
            int[] normalBlockChain = Array.Empty<int>();
            // The direct normal solver is considered only when the free system is within
            // NormalEquationSolver's banded limit.
            bool sizeAutoNormal = UseAdaptiveNormalDirectSolver && n <= NormalEquationSolver.BandedDirectDofLimit;
            // Starting positions kept for the one-time adaptive restart. null disables the
            // restart, which needs an adaptive option, no anchors and no boundary tension.
            V2[] adaptiveBackup = (UseAdaptiveBlockNormalPreconditioner
                                    || UseAdaptiveNormalDirectSolver)
                && (AnchoredNodes == null || AnchoredNodes.Length == 0)
                && _energy.BoundaryTensionNPerMm <= 0
                ? (V2[])_mesh.Flat.Clone() : null;
            // Hệ số nhân bước sai phân khi dựng tiếp tuyến.
            double tangentStepMultiplier = 1.0;
            for (int iter = 1; iter <= MaxIterations; iter++)
            {
                BlankCancellation.ThrowIfRequested();
                rep.Iterations = iter;
                // Every step is applied from backup, so a rejection restores exactly these
                // positions.
                Array.Copy(_mesh.Flat, backup, _mesh.NodeCount);
                SparseSym t = Tangent(dofs.FullToFree, n, tangentStepMultiplier);
                for (int i = 0; i < n; i++) rhs[i] = -r[i];
                Array.Clear(y, 0, n);
                // Newton step: solve T·y = −r by CG. The step is used only if CG met no negative
                // curvature and the line search lowers the merit.
                CgResult cg = ConjugateGradient.Solve(t, rhs, y, MaxCgIterations, 1e-10);
                double alpha = 1;
                double newNorm = rep.ResidualNorm;
                double newMerit = merit;
                bool moved = !cg.NegativeCurvature && TryStep(y, backup, dofs, merit, ref r, out alpha, out newNorm, out newMerit);
                if (moved) acceptedPlain = 0;
                if (!moved)
                {
                    // Fallback step: T·r, the normal-equation diagonal of T and damping mu go to
                    // NormalEquationSolver. Depending on the current phase it also receives the
                    // block chain and permission for the direct solver.
                    t.NormalDiagonal(normalDiagonal);
                    t.Multiply(r, normalResidual);
                    Array.Clear(y, 0, n);
                    cg = NormalEquationSolver.Solve(
                        t, normalResidual, y, mu, normalDiagonal,
                        MaxCgIterations, 1e-8,
                        adaptiveBlockNormal ? normalBlockChain : null,
                        normalDirectEnabled);
                    // Counts direct applications and ends the direct phase after its
                    // size-dependent number of steps. blockRestarted then keeps the direct solver
                    // from being switched on again.
                    if (cg.NormalDirectUsed)
                    {
                        rep.NormalDirectApplications++;
                        if (cg.NormalDirectBanded) rep.NormalDirectBandedApplications++;
                        normalDirectSteps++;
                        rep.NormalDirectMaxShift = Math.Max(rep.NormalDirectMaxShift,
                                                            cg.NormalDirectShift);
                        rep.NormalDirectMaxBandwidth = Math.Max(rep.NormalDirectMaxBandwidth,
                                                                cg.NormalDirectBandwidth);
                        // Pha direct chỉ kéo dài một số bước, tuỳ theo cỡ hệ.
                        int dd = n <= NormalEquationSolver.BandedDirectFullDurationDofLimit ? NormalDirectDuration
                            : n <= NormalEquationSolver.BandedDirectMediumDurationDofLimit ? NormalDirectLargeSystemDuration
                            : NormalDirectVeryLargeSystemDuration;
                        if (normalDirectSteps >= Math.Max(1, dd))
                        {
                            // Hết pha direct: quay lại block PCG và không bật lại direct.
                            normalDirectEnabled = false;
                            blockRestarted = true;
                            tangentStepMultiplier = 1.0;
                            rep.Trace.Add("── kết thúc pha direct hệ chuẩn; quay lại block PCG");
                        }
                    }
                    else if (normalDirectEnabled)
                    {
                        normalDirectEnabled = false;
                        blockRestarted = true;
                        tangentStepMultiplier = 1.0;
                        rep.Trace.Add("── direct không phù hợp cấu trúc; fallback block PCG");
                    }
                    moved = TryStep(y, backup, dofs, merit, ref r, out alpha, out newNorm, out newMerit);
                    if (moved)
                    {
                        rep.GaussNewtonSteps++;
                        acceptedPlain++;
                        // After 12 consecutive accepted Gauss–Newton steps in the first phase, the
                        // solve restarts from the original positions with the block
                        // preconditioner, resetting counters and the trace. This happens at most
                        // once, because adaptiveBlockNormal stays true.
                        if (adaptiveBackup != null && !adaptiveBlockNormal
                            && acceptedPlain >= AdaptiveBlockRestartThreshold)
                        {
                            Array.Copy(adaptiveBackup, _mesh.Flat, _mesh.NodeCount);
                            r = dofs.Gather(_energy.Residual());
                            rep.ResidualNorm = rep.InitialResidualNorm;
                            rep.Iterations = 0;
                            rep.GaussNewtonSteps = 0;
                            rep.ResidualDescentSteps = 0;
                            rep.DampingRaises = 0;
                            rep.BlockPreconditionerRestarts++;
                            if (sizeAutoNormal) rep.NormalDirectRestarts++;
                            rep.Trace.Clear();
                            merit = Two(r);
                            mu = 0;
                            rejected = 0;
                            acceptedPlain = 0;
                            normalBlockChain = dofs.NormalBlockStarts();
                            adaptiveBlockNormal = true;
                            // Khi direct được bật theo cỡ hệ, giữ block X/Y vài bước trước khi
                            // bật direct HᵀH; ngược lại thu nhỏ bước sai phân của tiếp tuyến.
                            if (!sizeAutoNormal)
                                tangentStepMultiplier = Math.Max(LargeBlockTangentStepMultiplier, SeedDamping);
                            rep.Trace.Add(sizeAutoNormal
                                ? "── khởi động lại; giữ basin bằng block trước direct"
                                : $"── khởi động lại sau {AdaptiveBlockRestartThreshold} bước Gauss–Newton; "
                                  + $"block X/Y, bước tiếp tuyến {tangentStepMultiplier:G3}×");
                            // iter = 0 together with continue makes the next pass iteration 1
                            // again.
                            iter = 0;
                            continue;
                        }
                        // Direct normal solving is switched on once, with a smaller tangent step,
                        // after enough consecutive accepted steps in block mode.
                        if (sizeAutoNormal && adaptiveBlockNormal && !normalDirectEnabled
                            && !blockRestarted
                            && acceptedPlain >= Math.Max(0, NormalDirectActivationAfterBlockSteps))
                        {
                            normalDirectEnabled = true;
                            tangentStepMultiplier = Math.Max(NormalDirectTangentStepMultiplier, SeedDamping);
                            normalDirectSteps = 0;
                            rep.Trace.Add("── bật direct HᵀH sau khi đã giữ basin");
                        }
                    }
                }
                // Third option: a steepest-descent step on the residual norm from the restored
                // positions; success resets the damping and the counters.
                if (!moved)
                {
                    Array.Copy(backup, _mesh.Flat, _mesh.NodeCount);
                    double[] trial = TryResidualDescent(t, r, merit, backup, dofs, rep, iter);
                    if (trial != null)
                    {
                        r = trial;
                        rep.ResidualNorm = BlankEnergy.MaxNorm(r);
                        merit = Two(r);
                        mu = 0;
                        rejected = 0;
                        acceptedPlain = 0;
                        if (rep.ResidualNorm <= target) { rep.Converged = true; rep.Message = "Đã hội tụ."; return rep; }
                        continue;
                    }
                }
                // All three options failed: restore, raise damping (0 → 1e-6, then ×10 each time)
                // and give up after 41 consecutive failures.
                if (!moved)
                {
                    Array.Copy(backup, _mesh.Flat, _mesh.NodeCount);
                    rep.Trace.Add($"it{iter,3} DO DUONG THAT BAI |R|={newNorm:E3} -> mu={mu:E2}");
                    mu = mu <= 0 ? SeedDamping : mu * 10.0;
                    rep.DampingRaises++;
                    if (++rejected > 40) { rep.Message = "Dò đường không giảm được phần dư."; return rep; }
                    continue;
                }
                rejected = 0;
                rep.Trace.Add($"it{iter,3} |R|={newNorm:E3} alpha={alpha:E2} mu={mu:E2} cg={cg.Iterations}/{(cg.Converged?"ok":"no")} E={_energy.TotalEnergy():E3}");
                rep.ResidualNorm = newNorm;
                merit = newMerit;
                // A full step while damping is active relaxes the damping fourfold.
                if (alpha >= 1.0 && mu > 0) mu *= 0.25;
                if (newNorm <= target) { rep.Converged = true; rep.Message = "Đã hội tụ."; return rep; }
                // Stall exit, tested only from StallCheckIteration on: the residual is still above
                // StallResidualRatio of its start and the sheet has thinned more than
                // StallThinning.
                if (iter >= StallCheckIteration && StallResidualRatio > 0 && rep.InitialResidualNorm > 0
                    && newNorm > StallResidualRatio * rep.InitialResidualNorm && MaxThinning() > StallThinning)
                {
                    rep.StalledEarly = true;
                    rep.Message = $"Dừng sớm ở vòng {iter}: phần dư còn {newNorm / rep.InitialResidualNorm:P2} "
                                + $"của lúc đầu mà đã mỏng {MaxThinning():P1} — đây là nhánh co về không, chạy tiếp "
                                + "cũng không tới. Hãy liên tục hoá theo lưới.";
                    return rep;
                }
            }
            // Reached only when MaxIterations passes end without meeting the target.
            rep.Message = "Hết vòng lặp mà chưa đạt ngưỡng.";
            return rep;
        }

        /// <summary>
        /// Minimises total energy by Newton steps with a scaled diagonal shift and Armijo
        /// backtracking. r is updated in place and positions stay at the last accepted step.
        /// Returns true only when the max-norm residual reaches target.
        /// </summary>
        private bool TryEnergyNewton(DofMap dofs, SolveReport report, double target,
                                     ref double[] r)
        {
            // Newton trên thế năng: (H + τI)·δ = −r, dò đường Armijo trên thế năng.
            int n = dofs.FreeCount;
            if (n < 1) return false;
            // The pattern and slot lookups are built once here and reused in every iteration.
            HessianWorkspace hw = CreateHessianWorkspace(dofs, EnergyNewtonMaxDirectEntries);
            bool direct = hw.Direct;
            V2[] backup = new V2[_mesh.NodeCount];
            double[] step = new double[n];
            double[] rhs = new double[n];
            // Shift that worked in the previous iteration; NextShift starts the next search at a
            // tenth of it.
            double lastTau = 0;
            System.Collections.Generic.List<double> resHistory = new System.Collections.Generic.List<double>();
            System.Collections.Generic.List<double> mrHistory = new System.Collections.Generic.List<double>();
            int indefiniteRun = 0;
            report.Trace.Add(direct
                ? "── Newton hạ năng lượng · Cholesky vỏ bao " + hw.Pattern.Entries + " ô"
                : "── Newton hạ năng lượng · gradient liên hợp (vỏ bao " + hw.Pattern.Entries + " ô vượt trần)");
            for (int iter = 1; iter <= EnergyNewtonMaxIterations; iter++)
            {
                BlankCancellation.ThrowIfRequested();
                report.EnergyNewtonIterations = iter;
                report.Iterations = iter;
                AssembleHessian(hw, dofs);
                double e0 = _energy.TotalEnergy();
                double rinf = BlankEnergy.MaxNorm(r);
                if (Bad(e0)) { report.Message = "thế năng xuất phát không hữu hạn"; return false; }

                bool acceptedStep = false;
                double alphaUsed = 0;
                double tau = 0;
                // Shift search: up to 30 values of τ, each solving (H + τ·scale·I)·step = −r. The
                // first τ that gives a descent direction and passes the line search is accepted.
                for (int attempt = 0; attempt < 30 && !acceptedStep; attempt++)
                {
                    for (int i = 0; i < n; i++) { rhs[i] = -r[i]; step[i] = 0; }
                    bool solved = SolveShifted(hw, tau, rhs, step);
                    // With global coupling the factor covers only the local Hessian, and the
                    // Woodbury update adds the U·A·Uᵀ part.
                    if (solved && _energy.HasGlobalCoupling && hw.Direct && hw.Factor != null)
                        solved = ApplyGlobalLowRank(dofs, hw.Factor, step);
                    bool usedFullOperator = false;
                    if (solved && tau > 0 && _energy.HasGlobalCoupling && hw.Direct && hw.Factor != null)
                    {
                        // Khi đã dịch chuyển τ, tinh chỉnh bước trên toán tử đầy đủ.
                        usedFullOperator = RefineOnFullOperator(dofs, hw, rhs, step,
                                Math.Max(1e-10, Math.Min(0.5, Math.Sqrt(rinf / report.InitialResidualNorm))));
                        if (usedFullOperator) report.EnergyNewtonFullOperatorSteps++;
                    }
                    if (solved)
                        EnergyNewtonStepObserver?.Invoke((double[])step.Clone(), tau, usedFullOperator);
                    double decrease = 0;
                    // decrease = rᵀ·step is the directional derivative of the energy when r is its
                    // gradient, so it must be negative.
                    if (solved) for (int i = 0; i < n; i++) decrease += r[i] * step[i];
                    // δᵀr ≥ 0 thì không phải hướng hạ thế năng: tăng τ.
                    if (!solved || decrease >= 0 || Bad(decrease))
                    {
                        tau = NextShift(tau, lastTau);
                        report.EnergyNewtonShifts++;
                        continue;
                    }
                    Array.Copy(_mesh.Flat, backup, _mesh.NodeCount);
                    double alpha = 1;
                    bool accepted = false;
                    for (int ls = 0; ls < 40; ls++)
                    {
                        dofs.ApplyStep(_mesh, backup, step, alpha);
                        double e1 = _energy.TotalEnergy();
                        if (!Bad(e1))
                        {
                            // Armijo test with c = 1e-4: a decrease of −2 at alpha 0.5 requires e1
                            // ≤ e0 − 1e-4.
                            if (e1 <= e0 + 1e-4 * alpha * decrease) { accepted = true; break; }
                            // Gần nghiệm năng lượng gần như không đổi: vẫn nhận nếu phần dư giảm.
                            if (e1 <= e0 + 1e-12 * Math.Abs(e0)
                                && BlankEnergy.MaxNorm(dofs.Gather(_energy.Residual())) < rinf) { accepted = true; break; }
                        }
                        // Up to 40 halvings, so the smallest alpha tried is 2^-39.
                        alpha *= 0.5;
                    }
                    // No step length was acceptable: restore the positions and try the next,
                    // larger shift.
                    if (!accepted) { Array.Copy(backup, _mesh.Flat, _mesh.NodeCount);
                        tau = NextShift(tau, lastTau); report.EnergyNewtonShifts++; continue; }
                    acceptedStep = true;
                    alphaUsed = alpha;
                }
                if (!acceptedStep)
                {
                    report.Message = "không còn bước nào hạ được thế năng (τ = " + tau.ToString("E1") + ")";
                    return false;
                }
                lastTau = tau;
                // True only when the unshifted Hessian produced the step.
                report.EnergyNewtonPositiveDefinite = tau <= 0;
                r = dofs.Gather(_energy.Residual());
                report.ResidualNorm = BlankEnergy.MaxNorm(r);
                report.Trace.Add($"it{iter,3} NANG LUONG |R|={report.ResidualNorm:E3} alpha={alphaUsed:E2} tau={tau:E1} E={_energy.TotalEnergy():E6}");
                if (report.ResidualNorm <= target)
                {
                    report.Converged = true;
                    report.Message = "Đã hội tụ (Newton hạ năng lượng, " + iter + " vòng).";
                    if (_energy.HasGlobalCoupling)
                        report.EnergyNewtonPositiveDefinite = FullOperatorStable(dofs, hw) == true;
                    return true;
                }
                double eNow = _energy.TotalEnergy();
                resHistory.Add(report.ResidualNorm); mrHistory.Add(eNow);
                // Counts consecutive iterations that needed τ ≥ 100; six in a row end the method.
                indefiniteRun = tau >= 100 ? indefiniteRun + 1 : 0;
                if (indefiniteRun >= 6)
                {
                    report.Message = "Hessian bất định nặng suốt " + 6 + " vòng (τ ≥ 100)";
                    return false;
                }
                int last = resHistory.Count;
                // Stagnation test, run once more than six iterations are recorded. It stops if the
                // energy fell by at most 1e-8·|E| over the last six and the residual is still
                // above half the best value seen before them.
                if (last > 6)
                {
                    double gainSixBack = mrHistory[last - 1 - 6] - eNow;
                    double bestEarlier = double.PositiveInfinity;
                    for (int i = 0; i < last - 6; i++) bestEarlier = Math.Min(bestEarlier, resHistory[i]);
                    if (gainSixBack <= 1e-8 * Math.Abs(eNow) && report.ResidualNorm > 0.5 * bestEarlier)
                    {
                        report.Message = "thế năng hết giảm mà phần dư không tiến (" + 6 + " vòng)";
                        return false;
                    }
                }
            }
            report.Message = "hết " + EnergyNewtonMaxIterations + " vòng";
            return false;
        }

        /// <summary>
        /// Fixed-point iteration on per-loop free-edge tensions. Each outer pass solves the energy
        /// problem with the tensions frozen, recomputes them from the result and updates them,
        /// using a secant step from the second pass on. The result is kept only if Newton
        /// converged, the tensions settled within FreeEdgeTolerance and the flat area changed by at
        /// most FreeEdgeMaxAreaChange; otherwise the positions are restored.
        /// </summary>
        private void ApplyFreeEdgeCorrection(DofMap dofs, SolveReport report, double target)
        {
            if (!_energy.TryEnableFreeEdgeCorrection(out string skipped))
            {
                report.FreeEdge = "không áp dụng — " + skipped;
                return;
            }
            int edgeCount = _energy.FreeEdgeEdgeCount;
            int loopCount = _energy.FreeEdgeLoopCount;
            // Positions before the correction, restored if the corrected result is refused.
            V2[] allowance = (V2[])_mesh.Flat.Clone();
            double areaBefore = _mesh.FlatArea();

            SolveReport inner = new SolveReport { RelativeTolerance = RelativeTolerance };
            bool converged = true;
            int outer = 0;
            double change = double.PositiveInfinity;
            double firstTension = _energy.FreeEdgeTension(0);
            // Mỗi vòng biên có bước cát tuyến riêng.
            double[] tOld = new double[loopCount];
            double[] dtOld = new double[loopCount];
            bool hasPositions = false;
            // Auto refresh is off so the tensions stay fixed while Newton runs; they are refreshed
            // explicitly once per pass.
            _energy.FreeEdgeAutoRefresh = false;
            try
            {
            while (outer < FreeEdgeMaxOuterIterations)
            {
                outer++;
                double[] rDof = dofs.Gather(_energy.Residual());
                SolveReport pass = new SolveReport { RelativeTolerance = RelativeTolerance,
                    InitialResidualNorm = Math.Max(BlankEnergy.MaxNorm(rDof), 1e-300) };
                pass.ResidualNorm = pass.InitialResidualNorm;
                converged = TryEnergyNewton(dofs, pass, target, ref rDof);
                inner.Iterations += pass.Iterations;
                inner.EnergyNewtonIterations += pass.EnergyNewtonIterations;
                inner.EnergyNewtonShifts += pass.EnergyNewtonShifts;
                inner.EnergyNewtonFullOperatorSteps += pass.EnergyNewtonFullOperatorSteps;
                inner.EnergyNewtonPositiveDefinite = pass.EnergyNewtonPositiveDefinite;
                inner.ResidualNorm = pass.ResidualNorm;
                inner.Trace.AddRange(pass.Trace);
                if (!converged) { inner.Message = pass.Message; break; }

                double[] tOldLoop = new double[loopCount];
                for (int L = 0; L < loopCount; L++) tOldLoop[L] = _energy.FreeEdgeTension(L);

                _energy.FreeEdgeAutoRefresh = true;
                _energy.RefreshFreeEdge();
                _energy.FreeEdgeAutoRefresh = false;
                double[] dtLoop = new double[loopCount];
                change = 0;
                for (int L = 0; L < loopCount; L++)
                {
                    dtLoop[L] = _energy.FreeEdgeTension(L) - tOldLoop[L];
                    // change is the largest relative tension change over all loops, with a 1e-9
                    // floor on the old value; a pass at or below FreeEdgeTolerance ends the loop.
                    change = Math.Max(change, Math.Abs(dtLoop[L]) / Math.Max(Math.Abs(tOldLoop[L]), 1e-9));
                }
                firstTension = tOldLoop[0];
                inner.Trace.Add(string.Format(
                    "── mép tự do, lặp ngoài {0}: q vòng đầu {1:0.###} → {2:0.###} N/mm (đổi {3:E1})",
                    outer, tOldLoop[0], _energy.FreeEdgeTension(0), change));
                if (change <= FreeEdgeTolerance) break;

                for (int L = 0; L < loopCount; L++)
                {
                    double next = _energy.FreeEdgeTension(L);
                    if (hasPositions)
                    {
                        // Bước cát tuyến, chỉ nhận khi nằm trong khoảng hợp lý quanh giá trị cũ.
                        double dLast = dtLoop[L] - dtOld[L]; double dCur = tOldLoop[L] - tOld[L];
                        if (dCur != 0 && Math.Abs(dLast) > 1e-12 * Math.Max(Math.Abs(dtLoop[L]), 1e-9))
                        {
                            double tSecant = tOldLoop[L] - dtLoop[L] * dCur / dLast;
                            if (!double.IsNaN(tSecant) && !double.IsInfinity(tSecant)
                                && tSecant > 0.2 * tOldLoop[L] && tSecant < 5 * tOldLoop[L])
                                next = tSecant;
                        }
                    }
                    _energy.SetFreeEdgeTension(L, next);
                }
                Array.Copy(tOldLoop, tOld, loopCount);
                Array.Copy(dtLoop, dtOld, loopCount);
                hasPositions = true;
            }
            }
            finally
            {
                // Runs even on cancellation or an exception, so the energy is never left with the
                // correction on and auto refresh off.
                _energy.DisableFreeEdgeCorrection();
                _energy.FreeEdgeAutoRefresh = true;
            }

            // NaN when the starting area is not positive, and a NaN change leads to refusal.
            double areaChange = areaBefore > 0 ? _mesh.FlatArea() / areaBefore - 1.0 : double.NaN;
            string refusal = "";
            // Refusal reasons are checked in order, and only the first one found is reported.
            if (!converged) refusal = "Newton không hội tụ (" + inner.Message + ")";
            else if (!(change <= FreeEdgeTolerance)) refusal = $"q chưa ổn định sau {outer} lần lặp ngoài (đổi {change:E1})";
            else if (double.IsNaN(areaChange) || Math.Abs(areaChange) > FreeEdgeMaxAreaChange)
                refusal = $"đổi diện tích phôi {100 * areaChange:+0.##;-0.##} % quá trần {100 * FreeEdgeMaxAreaChange:0.#} %";
            if (refusal.Length > 0)
            {
                Array.Copy(allowance, _mesh.Flat, _mesh.NodeCount);
                report.FreeEdge = "KHÔNG áp dụng (" + refusal + ") — nghiệm CHƯA hiệu chỉnh mép tự do";
                report.Trace.Add("── hiệu chỉnh mép tự do: " + report.FreeEdge);
                return;
            }
            // Accepted: counts from the inner passes are added to the caller's report.
            report.FreeEdgeApplied = true;
            report.FreeEdgeIterations = inner.EnergyNewtonIterations;
            report.FreeEdgeEdges = edgeCount;
            report.FreeEdgeAreaChange = areaChange;
            report.Iterations += inner.Iterations;
            report.EnergyNewtonIterations += inner.EnergyNewtonIterations;
            report.EnergyNewtonShifts += inner.EnergyNewtonShifts;
            report.EnergyNewtonFullOperatorSteps += inner.EnergyNewtonFullOperatorSteps;
            report.EnergyNewtonPositiveDefinite = inner.EnergyNewtonPositiveDefinite;
            report.ResidualNorm = inner.ResidualNorm;
            report.FreeEdge = string.Format(
                "mép tự do không bị kéo: bù sức căng bề mặt trên {0} cạnh biên ({1} vòng, q vòng đầu {2:0.#} N/mm), "
                + "{3} lần lặp ngoài, {4} vòng Newton, diện tích phôi {5:+0.###;-0.###} %",
                edgeCount, loopCount, firstTension, outer, inner.EnergyNewtonIterations,
                100 * areaChange);
            report.Trace.Add("── hiệu chỉnh mép tự do: " + report.FreeEdge);
            report.Trace.AddRange(inner.Trace);
        }

        /// <summary>
        /// τ ≤ 0 or NaN restarts at a tenth of the last working shift, but not below 1e-6;
        /// otherwise τ grows tenfold. For example, lastTau 1e-2 gives 1e-3, 1e-2, 1e-1 and so on.
        /// </summary>
        private static double NextShift(double tau, double lastTau) => !(tau > 0) ? Math.Max(SeedDamping, 0.1 * lastTau) : tau * 10;

        /// <summary>
        /// True when the Hessian on free DOFs is positive definite, judged by whether its Cholesky
        /// factor exists. null when there are no free DOFs or the envelope is too large to factor.
        /// With global coupling the check is done by FullOperatorStable.
        /// </summary>
        public bool? IsStableEquilibrium()
        {
            DofMap dofs = DofMap.Create(_energy.Dof, ConstrainedDofs());
            int n = dofs.FreeCount;
            if (n < 1) return null;
            HessianWorkspace hw = CreateHessianWorkspace(dofs, EnergyNewtonMaxDirectEntries);
            if (!hw.Direct) return null;
            if (_energy.HasGlobalCoupling) return FullOperatorStable(dofs, hw);
            AssembleHessian(hw, dofs);
            // Factors a copy so that Values stay intact.
            Array.Copy(hw.Values, hw.Work, hw.Values.Length);
            EnvelopeCholesky factor = EnvelopeCholesky.FactorInPlace(hw.Pattern, hw.Work, out _, out _);
            return factor != null;
        }

        /// <summary>
        /// Dựng mẫu vỏ bao và vị trí ô của Hessian trên các DOF tự do.
        /// </summary>
        private HessianWorkspace CreateHessianWorkspace(DofMap dofs, long maxDirectEntries)
        {
            int n = dofs.FreeCount;
            int tris = _mesh.TriangleCount;
            // Each distinct free pair (hi, lo) is coded as hi·n + lo: with n = 100 the pair (7, 3)
            // becomes 703, so sorting the codes orders pairs by row, then column.
            HashSet<long> pairs = new HashSet<long>();
            int[] local = new int[6];
            for (int e = 0; e < tris; e++)
            {
                FreeDofs(e, dofs, local);
                for (int i = 0; i < 6; i++) if (local[i] >= 0)
                    for (int j = 0; j <= i; j++) if (local[j] >= 0)
                    {
                        int hi = Math.Max(local[i], local[j]), lo = Math.Min(local[i], local[j]);
                        pairs.Add((long)hi * n + lo);
                    }
            }
            List<long> edges = new List<long>(pairs);
            edges.Sort();
            HessianWorkspace hw = new HessianWorkspace { Pattern = EnvelopePattern.Build(n, edges) };
            // Direct storage also needs the entry count to fit an int-indexed array with a small
            // margin.
            hw.Direct = hw.Pattern.Entries <= maxDirectEntries && hw.Pattern.Entries <= int.MaxValue - 64;
            if (!hw.Direct) return hw;
            // 21 = 6·7/2 lower-triangle entries per triangle; this (i, j ≤ i) order must match the
            // loop in AssembleHessian.
            hw.Slots = new long[21 * tris];
            for (int e = 0; e < tris; e++)
            {
                FreeDofs(e, dofs, local);
                int o = 21 * e;
                for (int i = 0; i < 6; i++)
                    for (int j = 0; j <= i; j++)
                        hw.Slots[o++] = local[i] >= 0 && local[j] >= 0
                            ? hw.Pattern.Slot(local[i], local[j]) : -1;
            }
            hw.DiagonalSlots = new long[n];
            for (int i = 0; i < n; i++) hw.DiagonalSlots[i] = hw.Pattern.Slot(i, i);
            hw.PairRow = new int[edges.Count]; hw.PairCol = new int[edges.Count];
            hw.PairSlot = new long[edges.Count];
            for (int i = 0; i < edges.Count; i++)
            {
                // Decoding the code: row = code / n, column = code % n.
                hw.PairRow[i] = (int)(edges[i] / n); hw.PairCol[i] = (int)(edges[i] % n);
                hw.PairSlot[i] = hw.Pattern.Slot(hw.PairRow[i], hw.PairCol[i]);
            }
            hw.Values = new double[hw.Pattern.Entries];
            hw.Work = new double[hw.Pattern.Entries];
            return hw;
        }

        /// <summary>
        /// Adds every triangle's 6×6 tangent into the workspace, through slots into Values or into
        /// a fresh sparse matrix, and records the mean absolute diagonal as the shift scale.
        /// </summary>
        private void AssembleHessian(HessianWorkspace hw, DofMap dofs)
        {
            _energy.RefreshOrientation();
            int n = dofs.FreeCount;
            int tris = _mesh.TriangleCount;
            double[] el = new double[36];
            double[] p0 = new double[6], p1 = new double[6];
            V2[] pts = new V2[3];
            int[] local = new int[6];
            // Here precomputation depends only on size, unlike Tangent, which also requires the
            // exact-tangent options.
            bool[] ready = tris >= ParallelElementThreshold
                ? PrecomputeExactTangents() : null;
            if (hw.Direct) Array.Clear(hw.Values, 0, hw.Values.Length);
            else { hw.Sparse = new SparseSym(n); hw.AppliedShift = 0; }
            double diagSum = 0;
            for (int e = 0; e < tris; e++)
            {
                Tri t = _mesh.Triangles[e];
                pts[0] = _mesh.Flat[t.A]; pts[1] = _mesh.Flat[t.B]; pts[2] = _mesh.Flat[t.C];
                bool auto = ready != null
                    ? ready[e]
                    : _energy.TryAutomaticTangent(e, pts[0], pts[1], pts[2], el);
                if (auto)
                {
                    if (ready != null)
                        Array.Copy(_tangentBulk, 36 * e, el, 0, 36);
                }
                else FiniteDifferenceTangent(e, pts, el, p0, p1);
                FreeDofs(e, dofs, local);
                int o = 21 * e;
                for (int i = 0; i < 6; i++)
                    for (int j = 0; j <= i; j++, o++)
                    {
                        if (local[i] < 0 || local[j] < 0) continue;
                        double v = el[6 * i + j];
                        if (Bad(v)) continue;
                        if (hw.Direct) hw.Values[hw.Slots[o]] += v;
                        else
                        {
                            hw.Sparse.Add(local[i], local[j], v);
                            if (local[i] != local[j]) hw.Sparse.Add(local[j], local[i], v);
                        }
                        if (i == j) diagSum += Math.Abs(v);
                    }
            }
            hw.Sparse?.Compress();
            // Example: diagonal magnitudes summing to 6000 over 3 free DOFs give a scale of 2000.
            // Zero, NaN or infinity falls back to 1.
            hw.DiagonalScale = n > 0 ? diagSum / n : 1;
            if (!(hw.DiagonalScale > 0) || Bad(hw.DiagonalScale)) hw.DiagonalScale = 1;
        }

        /// <summary>
        /// Product of the full residual's Jacobian, global coupling included, with v by central
        /// difference along v; positions are restored afterwards.
        /// </summary>
        private double[] FullHessianTimes(DofMap dofs, double[] v)
        {
            double vInf = 0;
            foreach (double x in v) vInf = Math.Max(vInf, Math.Abs(x));
            double[] hv = new double[v.Length];
            if (!(vInf > 0)) return hv;
            // The step makes the largest node move 1e-3 of the base step: base 1e-4 and |v|∞ = 2
            // give 5e-8.
            double step = 1e-3 * _hessianStep / vInf;
            V2[] backup = (V2[])_mesh.Flat.Clone();
            dofs.ApplyStep(_mesh, backup, v, step);
            double[] plus = dofs.Gather(_energy.Residual());
            dofs.ApplyStep(_mesh, backup, v, -step);
            double[] minus = dofs.Gather(_energy.Residual());
            Array.Copy(backup, _mesh.Flat, _mesh.NodeCount);
            // Evaluates the residual again at the restored positions, so the last evaluation is at
            // the current mesh.
            _energy.Residual();
            for (int i = 0; i < v.Length; i++) hv[i] = (plus[i] - minus[i]) / (2 * step);
            return hv;
        }

        /// <summary>
        /// Hiệu chỉnh hạng ba (Woodbury) cho phần ghép toàn cục U·A·Uᵀ của Hessian.
        /// </summary>
        private bool ApplyGlobalLowRank(DofMap dofs, EnvelopeCholesky factor, double[] step)
        {
            int fullCount = _energy.Dof;
            int n = step.Length;
            double[][] uFull = { new double[fullCount], new double[fullCount], new double[fullCount] };
            double[,] a = new double[3, 3];
            // Global coupling comes as three full-length vectors and a 3×3 matrix, mapped to free
            // DOFs below.
            _energy.GlobalLowRank(uFull[0], uFull[1], uFull[2], a);
            double[][] u = new double[3][], z = new double[3][];
            for (int m = 0; m < 3; m++)
            {
                u[m] = dofs.Gather(uFull[m]);
                double scale = 0;
                foreach (double v in u[m]) scale = Math.Max(scale, Math.Abs(v));
                // Each column is scaled to a unit max norm, and A's row and column are scaled to
                // match, so U·A·Uᵀ is unchanged (A[m,m] is multiplied by scale²). An all-zero
                // column keeps scale 1.
                if (!(scale > 0)) scale = 1;
                for (int k = 0; k < n; k++) u[m][k] /= scale;
                for (int num = 0; num < 3; num++) { a[m, num] *= scale; a[num, m] *= scale; }
                z[m] = new double[n];
                factor.Solve(u[m], z[m]);
            }
            double[,] uz = new double[3, 3];
            double[] ux = new double[3];
            // With x = H⁻¹b already in step, Woodbury gives (H + UAUᵀ)⁻¹b = x − Z·(I +
            // A·UᵀZ)⁻¹·A·Uᵀx, where Z = H⁻¹U; s and rhs form that 3×3 system.
            for (int k = 0; k < 3; k++)
            {
                ux[k] = Dot(u[k], step);
                for (int m = 0; m < 3; m++) uz[k, m] = Dot(u[k], z[m]);
            }
            double[,] s = new double[3, 3];
            double[] rhs = new double[3];
            for (int k = 0; k < 3; k++)
            {
                for (int m = 0; m < 3; m++)
                {
                    double v = k == m ? 1 : 0;
                    for (int t2 = 0; t2 < 3; t2++) v += a[k, t2] * uz[t2, m];
                    s[k, m] = v;
                }
                for (int t2 = 0; t2 < 3; t2++) rhs[k] += a[k, t2] * ux[t2];
            }
            // A singular or non-finite 3×3 system reports failure, and the caller treats it like a
            // failed solve.
            if (!Solve3(s, rhs, out double[] coeff)) return false;
            for (int i = 0; i < n; i++)
                step[i] -= z[0][i] * coeff[0] + z[1][i] * coeff[1] + z[2][i] * coeff[2];
            return true;
        }

        /// <summary>
        /// Optional hook that receives a copy of each solved Newton step, its shift and whether
        /// full-operator refinement was used.
        /// </summary>
        internal Action<double[], double, bool> EnergyNewtonStepObserver { get; set; }

        /// <summary>
        /// Giải lại bước trên toán tử đầy đủ H + U·A·Uᵀ bằng gradient liên hợp, tiền điều kiện
        /// bằng Cholesky đã dịch chuyển kèm hiệu chỉnh Woodbury.
        /// </summary>
        private bool RefineOnFullOperator(DofMap dofs, HessianWorkspace hw, double[] rhs, double[] step, double forcing)
        {
            int n = step.Length;
            int fullCount = _energy.Dof;
            EnvelopeCholesky factor = hw.Factor;
            double[][] uFull = { new double[fullCount], new double[fullCount], new double[fullCount] };
            double[,] a = new double[3, 3];
            _energy.GlobalLowRank(uFull[0], uFull[1], uFull[2], a);
            double[][] u = new double[3][], z = new double[3][];
            for (int m = 0; m < 3; m++)
            {
                u[m] = dofs.Gather(uFull[m]);
                double scale = 0;
                foreach (double v in u[m]) scale = Math.Max(scale, Math.Abs(v));
                if (!(scale > 0)) scale = 1;
                for (int k = 0; k < n; k++) u[m][k] /= scale;
                for (int num = 0; num < 3; num++) { a[m, num] *= scale; a[num, m] *= scale; }
                z[m] = new double[n];
                factor.Solve(u[m], z[m]);
            }
            double[,] s = new double[3, 3];
            for (int k = 0; k < 3; k++)
                for (int m = 0; m < 3; m++)
                {
                    double v = k == m ? 1 : 0;
                    for (int t2 = 0; t2 < 3; t2++) v += a[k, t2] * Dot(u[t2], z[m]);
                    s[k, m] = v;
                }
            // w = s⁻¹·A, built column by column, so Precondition applies the Woodbury inverse of
            // the shifted H plus UAUᵀ.
            double[,] w = new double[3, 3];
            for (int k = 0; k < 3; k++)
            {
                if (!Solve3(s, new[] { a[0, k], a[1, k], a[2, k] }, out double[] sol)) return false;
                for (int m = 0; m < 3; m++) w[m, k] = sol[m];
            }
            double[] c = new double[3];
            // c is scratch shared by Precondition and Apply, which never run at the same time.
            void Precondition(double[] b, double[] result)
            {
                factor.Solve(b, result);
                for (int k = 0; k < 3; k++) c[k] = Dot(u[k], result);
                for (int m = 0; m < 3; m++)
                {
                    double coeff = w[m, 0]*c[0] + w[m, 1]*c[1] + w[m, 2]*c[2];
                    for (int i = 0; i < n; i++) result[i] -= z[m][i]*coeff;
                }
            }
            // Multiplies by the unshifted assembled Hessian, built from its stored pairs, plus
            // U·A·Uᵀ; that is, the operator without τ.
            void Apply(double[] input, double[] result)
            {
                Array.Clear(result, 0, n);
                for (int i = 0; i < hw.PairSlot.Length; i++)
                {
                    int row = hw.PairRow[i], col = hw.PairCol[i];
                    double h = hw.Values[hw.PairSlot[i]];
                    result[row] += h * input[col];
                    if (row != col) result[col] += h * input[row];
                }
                for (int k = 0; k < 3; k++) c[k] = Dot(u[k], input);
                for (int k = 0; k < 3; k++)
                {
                    double coeff = a[k, 0]*c[0] + a[k, 1]*c[1] + a[k, 2]*c[2];
                    for (int i = 0; i < n; i++) result[i] += u[k][i]*coeff;
                }
            }
            // CG starts from the shifted step, so it only has to correct it.
            double[] x = (double[])step.Clone();
            double[] rr = new double[n];
            double[] mr = new double[n];
            double[] d = new double[n];
            Apply(x, d);
            for (int i = 0; i < n; i++) rr[i] = rhs[i] - d[i];
            double rhsNorm = Math.Sqrt(Dot(rhs, rhs));
            double target = forcing * rhsNorm;
            int iterations = 0;
            Precondition(rr, mr);
            double[] p = (double[])mr.Clone();
            double rz = Dot(rr, mr);
            while (iterations < FullOperatorStepIterations && Math.Sqrt(Dot(rr, rr)) > target)
            {
                // Non-positive or non-finite curvature aborts and leaves step unchanged.
                if (!(rz > 0) || Bad(rz)) return false;
                Apply(p, d);
                double pd = Dot(p, d);
                if (!(pd > 0) || Bad(pd)) return false;
                double alpha = rz / pd;
                for (int i = 0; i < n; i++) { x[i] += alpha * p[i]; rr[i] -= alpha * d[i]; }
                Precondition(rr, mr);
                double rzNew = Dot(rr, mr);
                double beta = rzNew / rz;
                rz = rzNew;
                for (int i = 0; i < n; i++) p[i] = mr[i] + beta * p[i];
                iterations++;
            }
            // Refinement counts only if at least one iteration ran and the residual is within the
            // target, or at least within 1e-3 of |rhs|; otherwise step keeps its shifted value.
            if (iterations == 0) return false;
            if (!(Math.Sqrt(Dot(rr, rr)) <= Math.Max(target, 1e-3 * rhsNorm))) return false;

            Array.Copy(x, step, n);
            return true;
        }

        /// <summary>
        /// Cramer's rule: each unknown is the determinant with its column replaced by b, divided by
        /// det(a). A near-zero or non-finite determinant fails.
        /// </summary>
        private static bool Solve3(double[,] a, double[] b, out double[] x)
        {
            x = new double[3];
            double det = Determinant3(a);
            if (!(Math.Abs(det) > 1e-300) || Bad(det)) return false;
            for (int col = 0; col < 3; col++)
            {
                double[,] replaced = (double[,])a.Clone();
                for (int row = 0; row < 3; row++) replaced[row, col] = b[row];
                x[col] = Determinant3(replaced) / det;
                if (Bad(x[col])) return false;
            }
            return true;
        }

        /// <summary>
        /// Cofactor expansion along the first row.
        /// </summary>
        private static double Determinant3(double[,] m)
        {
            return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                 - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                 + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        }

        /// <summary>
        /// Kiểm tra độ cong dương của toán tử đầy đủ bằng gradient liên hợp tiền điều kiện;
        /// null nếu không phân rã được tiền điều kiện.
        /// </summary>
        private bool? FullOperatorStable(DofMap dofs, HessianWorkspace hw)
        {
            int n = dofs.FreeCount;
            AssembleHessian(hw, dofs);
            double[] probe = new double[n];
            double[] zero = new double[n];
            double tau = 0;
            EnvelopeCholesky factor = null;
            // Finds the first shift in 0, 1e-6, 1e-5, … at which the Hessian factors; the zero
            // right-hand side only exercises the factorisation.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                if (SolveShifted(hw, tau, zero, probe) && hw.Factor != null)
                {
                    factor = hw.Factor;
                    break;
                }
                tau = NextShift(tau, 0);
            }
            if (factor == null) return null;
            double[] r = new double[n];
            // Fixed deterministic start vector, so repeated checks give the same answer.
            for (int i = 0; i < n; i++)
                r[i] = Math.Sin(1.2345 * (i + 1)) + 0.5 * Math.Cos(0.3711 * (i + 7));
            double[] mr = new double[n];
            factor.Solve(r, mr);
            double[] p = (double[])mr.Clone();
            double rz = Dot(r, mr);
            // Preconditioned CG on the finite-difference full operator; any search direction with
            // non-positive curvature means not positive definite. Only the directions visited
            // within FullOperatorIterations are tested.
            for (int it = 0; it < FullOperatorIterations; it++)
            {
                double[] hp = FullHessianTimes(dofs, p);
                double curvature = Dot(p, hp);
                if (!(curvature > 0) || Bad(curvature)) return false;
                double alpha = rz / curvature;
                for (int i = 0; i < n; i++) r[i] -= alpha * hp[i];
                factor.Solve(r, mr);
                double rzNew = Dot(r, mr);
                // Stops early once the preconditioned residual product drops below 1e-24 of the
                // previous one.
                if (!(rzNew > 1e-24 * Math.Abs(rz))) break;
                double beta = rzNew / rz;
                rz = rzNew;
                for (int i = 0; i < n; i++) p[i] = mr[i] + beta * p[i];
            }
            return true;
        }

        private static double Dot(double[] a, double[] b)
        {
            double s = 0; for (int i = 0; i < a.Length; i++) s += a[i]*b[i]; return s;
        }

        /// <summary>
        /// Giải (H + τI)δ = b: Cholesky vỏ bao nếu trực tiếp, ngược lại gradient liên hợp.
        /// </summary>
        private bool SolveShifted(HessianWorkspace hw, double tau, double[] b, double[] x)
        {
            int n = b.Length;
            if (hw.Direct)
            {
                // Values are copied first because the factorisation overwrites Work. Example: τ =
                // 1e-3 with scale 2000 adds 2 to each diagonal.
                Array.Copy(hw.Values, hw.Work, hw.Values.Length);
                if (tau > 0) for (int i = 0; i < n; i++) hw.Work[hw.DiagonalSlots[i]] += tau * hw.DiagonalScale;
                EnvelopeCholesky factor = EnvelopeCholesky.FactorInPlace(hw.Pattern, hw.Work, out _, out _);
                // Stored even when null, so callers reading hw.Factor see the result of this call.
                hw.Factor = factor;
                if (factor == null) return false;
                factor.Solve(b, x);
                return true;
            }
            double shift = tau * hw.DiagonalScale;
            // The sparse matrix keeps its shift, so only the difference is added.
            if (shift != hw.AppliedShift)
            {
                hw.Sparse.ShiftDiagonal(shift - hw.AppliedShift);
                hw.AppliedShift = shift;
            }
            // Success means only that CG met no negative curvature; an unconverged CG still counts
            // as solved.
            return !ConjugateGradient.Solve(hw.Sparse, b, x, Math.Max(MaxCgIterations, 1000), 1e-10).NegativeCurvature;
        }

        /// <summary>
        /// Free indices of a triangle's six DOFs in the order Ax, Ay, Bx, By, Cx, Cy, with -1 for
        /// fixed ones.
        /// </summary>
        private void FreeDofs(int e, DofMap dofs, int[] local)
        {
            Tri t = _mesh.Triangles[e];
            local[0] = dofs.FullToFree[2 * t.A]; local[1] = dofs.FullToFree[2 * t.A + 1];
            local[2] = dofs.FullToFree[2 * t.B]; local[3] = dofs.FullToFree[2 * t.B + 1];
            local[4] = dofs.FullToFree[2 * t.C]; local[5] = dofs.FullToFree[2 * t.C + 1];
        }

        /// <summary>
        /// Central-difference element tangent with the base step. Column comp holds the derivatives
        /// of all six residuals, then the block is symmetrised by averaging (i, j) with (j, i).
        /// </summary>
        private void FiniteDifferenceTangent(int e, V2[] pts, double[] element, double[] plus, double[] minus)
        {
            double step = _hessianStep;
            for (int comp = 0; comp < 6; comp++)
            {
                V2 a = pts[0], b = pts[1], c = pts[2];
                Shift(ref a, ref b, ref c, comp, step);
                _energy.ElementResidual(e, a, b, c, plus);
                a = pts[0]; b = pts[1]; c = pts[2];
                Shift(ref a, ref b, ref c, comp, -step);
                _energy.ElementResidual(e, a, b, c, minus);
                for (int i = 0; i < 6; i++) element[6 * i + comp] = (plus[i] - minus[i]) / (2 * step);
            }
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < i; j++)
                {
                    double v = 0.5 * (element[6 * i + j] + element[6 * j + i]);
                    element[6 * i + j] = v;
                    element[6 * j + i] = v;
                }
        }

        /// <summary>
        /// Largest relative thinning over elements, 1 − tMin/t0: t0 = 1.0 with the thinnest at 0.8
        /// gives 0.2. Any degenerate element gives 1, and no elements or a non-positive t0 give 0.
        /// </summary>
        public double MaxThinning()
        {
            double tMin = double.MaxValue;
            foreach (ElementStrain s in _energy.StrainField())
            {
                if (s.Degenerate) return 1.0;
                if (s.ThicknessMm < tMin) tMin = s.ThicknessMm;
            }
            double t0 = _energy.Thickness0Mm;
            if (tMin == double.MaxValue || !(t0 > 0)) return 0;
            return Math.Max(0, 1 - tMin / t0);
        }

        /// <summary>
        /// Biến dạng chính cực đại; vô cùng nếu có phần tử suy biến.
        /// </summary>
        public double MaxStrain()
        {
            double m = 0;
            foreach (ElementStrain s in _energy.StrainField())
            {
                if (s.Degenerate) return double.PositiveInfinity;
                m = Math.Max(m, Math.Max(Math.Abs(s.Eps1), Math.Abs(s.Eps2)));
            }
            return m;
        }

        /// <summary>
        /// Backtracking on the Euclidean residual norm. It applies alpha·step from backup, halving
        /// alpha up to MaxLineSearchSteps times, and accepts the first strict decrease. On failure
        /// it restores backup and returns false, with the last tried values in the outputs.
        /// </summary>
        private bool TryStep(double[] step, V2[] backup, DofMap dofs, double merit, ref double[] r, out double alpha, out double newNorm, out double newMerit)
        {
            alpha = 1;
            newNorm = double.NaN;
            newMerit = double.NaN;
            for (int ls = 0; ls < MaxLineSearchSteps; ls++)
            {
                dofs.ApplyStep(_mesh, backup, step, alpha);
                double[] trial = dofs.Gather(_energy.Residual());
                newNorm = BlankEnergy.MaxNorm(trial);
                newMerit = Two(trial);
                if (!double.IsNaN(newMerit) && newMerit < merit) { r = trial; return true; }
                alpha = alpha*0.5;
            }
            Array.Copy(backup, _mesh.Flat, _mesh.NodeCount);
            return false;
        }

        /// <summary>
        /// Cauchy step: with T symmetric, g = T·r is the gradient of ½|r|². alpha = |g|²/|T·g|²
        /// minimises the linearised |r − alpha·T·g|²; a zero gradient returns null at once.
        /// </summary>
        private double[] TryResidualDescent(SparseSym plain, double[] residual, double merit,
            V2[] backup, DofMap dofs, SolveReport report, int iter)
        {
            int n = residual.Length;
            double[] jtr = new double[n];
            plain.Multiply(residual, jtr);
            double descentScale = 0;
            for (int i = 0; i < n; i++) descentScale += jtr[i]*jtr[i];
            if (!(descentScale > 0)) return null;
            double[] hjtr = new double[n];
            plain.Multiply(jtr, hjtr);
            double curvature = 0;
            for (int i = 0; i < n; i++) curvature += hjtr[i]*hjtr[i];
            double alpha = curvature > 0 ? descentScale / curvature : 1.0;
            if (!(alpha > 0) || double.IsNaN(alpha) || double.IsInfinity(alpha)) return null;
            double requested = alpha;
            double bestTry = double.PositiveInfinity;
            for (int ls = 0; ls < MaxLineSearchSteps; ls++)
            {
                // Step of −alpha·g from the saved positions, halved until the Euclidean norm
                // drops.
                dofs.ApplyStep(_mesh, backup, jtr, -alpha);
                double[] trial = dofs.Gather(_energy.Residual());
                double trialMerit = Two(trial);
                if (!double.IsNaN(trialMerit) && trialMerit < merit)
                {
                    report.Trace.Add($"it{iter,3} DOC NHAT alpha={alpha:E2} |R|2={trialMerit:E3} |R|inf={BlankEnergy.MaxNorm(trial):E3}");
                    report.ResidualDescentSteps++;
                    return trial;
                }
                bestTry = Math.Min(bestTry, trialMerit);
                alpha *= 0.5;
            }
            Array.Copy(backup, _mesh.Flat, _mesh.NodeCount);
            report.Trace.Add($"it{iter,3} DOC NHAT HONG |R|2={merit:E3} tot nhat={bestTry:E3} alpha0={requested:E2}");
            return null;
        }

        /// <summary>
        /// Euclidean norm, used as the merit function.
        /// </summary>
        private static double Two(double[] v) { double s = 0; foreach (double x in v) s += x*x; return Math.Sqrt(s); }

        /// <summary>
        /// Ánh xạ giữa không gian mọi DOF và không gian DOF tự do.
        /// </summary>
        private sealed class DofMap
        {
            public int[] FullToFree { get; }
            public int[] FreeToFull { get; }
            public int FreeCount => FreeToFull.Length;

            // Chỉ số đầu của các khối X/Y mà cả hai DOF của nút đều tự do.
            public int[] NormalBlockStarts()
            {
                List<int> starts = new List<int>();
                // A node qualifies when its X and Y map to consecutive free indices, which happens
                // exactly when both are free, since free indices follow the full order.
                for (int i = 0; i + 1 < FullToFree.Length; i += 2)
                {
                    int x = FullToFree[i], y = FullToFree[i + 1];
                    if (x >= 0 && y == x + 1) starts.Add(x);
                }
                return starts.ToArray();
            }
            private DofMap(int[] fullToFree, int[] freeToFull)
            { FullToFree = fullToFree; FreeToFull = freeToFull; }

            /// <summary>
            /// Example: 6 DOFs with {0, 1, 3} fixed give FullToFree [-1, -1, 0, -1, 1, 2] and
            /// FreeToFull [2, 4, 5]. Out-of-range or repeated fixed indices are ignored.
            /// </summary>
            public static DofMap Create(int fullCount, int[] fixedDofs)
            {
                bool[] fixedFlag = new bool[fullCount];
                foreach (int d in fixedDofs) if (d >= 0 && d < fullCount) fixedFlag[d] = true;
                int[] toFree = new int[fullCount];
                for (int i = 0; i < fullCount; i++) toFree[i] = -1;
                int free = 0;
                for (int i = 0; i < fullCount; i++) if (!fixedFlag[i]) toFree[i] = free++;
                int[] toFull = new int[free];
                for (int i = 0; i < fullCount; i++) if (toFree[i] >= 0) toFull[toFree[i]] = i;
                return new DofMap(toFree, toFull);
            }
            public double[] Gather(double[] full)
            {
                double[] result = new double[FreeCount];
                for (int k = 0; k < result.Length; k++) result[k] = full[FreeToFull[k]];
                return result;
            }
            /// <summary>
            /// Sets positions to backup + alpha·step instead of adding to the current ones, so
            /// repeated calls with different alpha do not accumulate; fixed DOFs keep their backup
            /// value.
            /// </summary>
            public void ApplyStep(TriMesh mesh, V2[] backup, double[] reducedStep, double alpha)
            {
                for (int i = 0; i < mesh.NodeCount; i++)
                {
                    int ix = FullToFree[2 * i], iy = FullToFree[2 * i + 1];
                    double sx = ix >= 0 ? reducedStep[ix] : 0;
                    double sy = iy >= 0 ? reducedStep[iy] : 0;
                    mesh.Flat[i] = new V2(backup[i].X + alpha * sx, backup[i].Y + alpha * sy);
                }
            }
        }
    }
}
