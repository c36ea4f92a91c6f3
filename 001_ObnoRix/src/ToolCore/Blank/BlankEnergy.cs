/*
 * Computes the stored energy of a triangulated sheet blank as a function of its flat node
 * positions, together with that energy's gradient (the residual) and per-element Hessians (the
 * tangent), for a solver that moves the flat nodes. Each triangle contributes initial thickness
 * times signed flat area times a plastic work density of a log strain. That strain runs through
 * one of three paths: planar anisotropy in a rotating rolling frame, through-thickness layers, or
 * the default principal-strain path; planar and layered can combine. Optional boundary tension,
 * holder restraint and free-edge potentials are added on top. Gradients come from dual numbers,
 * with a central-difference fallback for the residual. TotalEnergy, Residual and RefreshFreeEdge
 * refresh the rolling angle and holder from the current positions before evaluating.
 */
using System;

namespace ToolCore.Blank
{
    /// <summary>
    /// The constructor fixes every field except the rolling-angle pair, the free-edge load and
    /// LastOrientationTorque, which change as methods are called on the same mesh.
    /// </summary>
    public sealed class BlankEnergy
    {
        /// <summary>
        /// The mesh's Flat positions are the unknowns: node n owns entries 2n (X) and 2n+1 (Y) of
        /// every residual this class builds.
        /// </summary>
        private readonly TriMesh _mesh;
        private readonly HillMaterial _material;
        /// <summary>
        /// Strictly positive; it scales every element energy and half of it sets the layer depths
        /// in the bending paths.
        /// </summary>
        private readonly double _thickness0;
        /// <summary>
        /// Perturbation size for FiniteDifferenceResidual only, derived once from the mesh in the
        /// constructor.
        /// </summary>
        private readonly double _step;
        /// <summary>
        /// Zero turns smoothing off; the dual-number paths then reject any element whose squared
        /// equivalent strain is not above 1e-24, so those elements fall back to finite differences.
        /// </summary>
        private readonly double _regularization;   // smoothing (miền đàn hồi)

        /// <summary>
        /// Value passed by the shortest constructor overload.
        /// </summary>
        public const double DefaultRegularization = 1e-3;
        private readonly BoundaryTension _boundaryTension;   // kéo/nén biên mẻ (null nếu không đặt)
        private readonly HolderRestraint _holder;           // sức cản khuôn kẹp
        private readonly ThroughThickness _bending;          // uốn chiều dày (null nếu không dùng)
        /// <summary>
        /// Stored as null when the supplied object reports IsNormal, so every planar branch below
        /// tests this field, not the constructor argument.
        /// </summary>
        private readonly PlanarAnisotropy _planar;           // dị hướng mặt phẳng (null/thường nếu không)
        /// <summary>
        /// Kept only when _planar is active; a frame supplied without active planar anisotropy is
        /// dropped and never size-checked.
        /// </summary>
        private readonly RollingFrame _frame;               // khung quay theo phôi khi đang cán
        /// <summary>
        /// Starts as angle zero (cos 1, sin 0) and stays there until RefreshOrientation runs with a
        /// frame present.
        /// </summary>
        private double _sinA, _cosA = 1;                      // hướng cán hiện tại trong mesh phẳng
        /// <summary>
        /// Set by TryEnableFreeEdgeCorrection and cleared by DisableFreeEdgeCorrection; every use
        /// goes through a null-conditional, so null means no free-edge term.
        /// </summary>
        private FreeEdgeLoad _freeEdge;                       // tải mép xén (null nếu tắt)

        /// <summary>
        /// When false, RefreshFreeEdge returns without touching the load, including the refresh
        /// inside TryEnableFreeEdgeCorrection.
        /// </summary>
        internal bool FreeEdgeAutoRefresh { get; set; } = true;

        /// <summary>
        /// Each shorter overload forwards to the next with zero or null for the missing arguments,
        /// ending in the full constructor below.
        /// </summary>
        public BlankEnergy(TriMesh mesh, HillMaterial material, double thickness0Mm)
            : this(mesh, material, thickness0Mm, DefaultRegularization) { }

        public BlankEnergy(TriMesh mesh, HillMaterial material, double thickness0Mm,
                           double regularization)
            : this(mesh, material, thickness0Mm, regularization, 0) { }

        public BlankEnergy(TriMesh mesh, HillMaterial material, double thickness0Mm,
                           double regularization, double boundaryTensionNPerMm)
            : this(mesh, material, thickness0Mm, regularization, boundaryTensionNPerMm, null)
        { }

        public BlankEnergy(TriMesh mesh, HillMaterial material, double thickness0Mm,
                           double regularization, double boundaryTensionNPerMm,
                           ThroughThickness bending)
            : this(mesh, material, thickness0Mm, regularization, boundaryTensionNPerMm, bending, null, null)
        { }

        public BlankEnergy(TriMesh mesh, HillMaterial material, double thickness0Mm,
                           double regularization, double boundaryTensionNPerMm,
                           ThroughThickness bending, PlanarAnisotropy planar, RollingFrame frame)
            : this(mesh, material, thickness0Mm, regularization, boundaryTensionNPerMm, bending, planar, frame, 0)
        { }

        /// <summary>
        /// Validates sizes and ranges, builds the optional load objects from the mesh, and derives
        /// the finite-difference step.
        /// </summary>
        public BlankEnergy(TriMesh mesh, HillMaterial material, double thickness0Mm,
                           double regularization, double boundaryTensionNPerMm,
                           ThroughThickness bending, PlanarAnisotropy planar, RollingFrame frame,
                           double holderRestraintNPerMm,
                           V3? formingDirection = null)
        {
            // Planar anisotropy that reports IsNormal is treated as absent, which also disables
            // the frame on the next line.
            _planar = planar != null && !planar.IsNormal ? planar : null;
            _frame = _planar != null ? frame : null;
            // These size checks run before the mesh null check, which is why they guard on mesh !=
            // null; a null mesh still throws two lines later.
            if (_frame != null && mesh != null && _frame.Reference.Length != mesh.NodeCount)
                throw new ArgumentException("Khung hướng cán dựng cho lưới khác.", nameof(frame));
            // The bending data is indexed per triangle (S11[e] and the other arrays in LayerWork),
            // so its length must equal TriangleCount.
            if (bending != null && mesh != null && bending.S11.Length != mesh.TriangleCount)
                throw new ArgumentException("Độ cong uốn dựng cho lưới khác.", nameof(bending));

            _bending = bending;
            _mesh = mesh ?? throw new ArgumentNullException(nameof(mesh));
            _material = material ?? throw new ArgumentNullException(nameof(material));
            if (thickness0Mm <= 0) throw new ArgumentOutOfRangeException(nameof(thickness0Mm));
            _thickness0 = thickness0Mm;

            if (regularization < 0) throw new ArgumentOutOfRangeException(nameof(regularization));
            _regularization = regularization;

            // Negative, NaN and infinite values throw; zero is accepted and simply builds no
            // tension object, so the getters then report 0.
            if (boundaryTensionNPerMm < 0 || double.IsNaN(boundaryTensionNPerMm) || double.IsInfinity(boundaryTensionNPerMm))
                throw new ArgumentOutOfRangeException(nameof(boundaryTensionNPerMm));
            if (boundaryTensionNPerMm > 0)
                _boundaryTension = BoundaryTension.Create(mesh, boundaryTensionNPerMm);

            if (double.IsNaN(holderRestraintNPerMm) || double.IsInfinity(holderRestraintNPerMm)
                || holderRestraintNPerMm < 0)
                throw new ArgumentOutOfRangeException(nameof(holderRestraintNPerMm));
            // An explicit formingDirection wins; otherwise the direction comes from
            // InitialGuess.GuessDirection on this mesh.
            if (holderRestraintNPerMm > 0)
                _holder = HolderRestraint.Create(mesh, holderRestraintNPerMm,
                    formingDirection ?? InitialGuess.GuessDirection(mesh));

            // Fixed perturbation scale, relative to the mesh — used only by the
            // finite-difference residual fallback.
            double refArea = Math.Sqrt(Math.Max(mesh.FinalArea(), 1e-12) / Math.Max(mesh.TriangleCount, 1));
            // refArea is a length: sqrt(final area / triangle count). For example a final area of
            // 10000 mm² over 400 triangles gives sqrt(25) = 5 mm and a step of 5e-6 mm; the floors
            // keep an empty or zero-area mesh from producing a zero step.
            _step = Math.Max(refArea * 1e-6, 1e-9);
        }

        public double Thickness0Mm { get { return _thickness0; } }
        /// <summary>
        /// Reports 0 when no tension was configured, since the object is only built for a positive
        /// value.
        /// </summary>
        public double BoundaryTensionNPerMm { get { return _boundaryTension?.TensionNPerMm ?? 0; } }
        public double LoadedBoundaryLengthMm { get { return _boundaryTension?.BoundaryLengthMm ?? 0; } }

        /// <summary>Độ cứng kẹp trên đơn vị chiều dài (N/mm).</summary>
        public double HolderRestraintNPerMm { get { return _holder?.RestraintNPerMm ?? 0; } }

        /// <summary>
        /// Reports 0 without a holder, like the other holder getters.
        /// </summary>
        public double HolderContourLengthMm { get { return _holder?.ContourLengthMm ?? 0; } }

        /// <summary>Thế năng khuôn kẹp.</summary>
        public double HolderPotential() { return _holder?.Potential() ?? 0; }

        /// <summary>True if the energy has coupling that is not element-local (holder).</summary>
        public bool HasGlobalCoupling { get { return _holder != null; } }

        /// <summary>Refreshes the holder and writes its global low-rank part
        /// into <paramref name="a1"/>, <paramref name="a2"/>, <paramref name="a3"/>
        /// and <paramref name="c"/>.</summary>
        internal void GlobalLowRank(double[] a1, double[] a2, double[] a3, double[,] c)
        {
            // Precondition: a holder exists (HasGlobalCoupling is true), since _holder is
            // dereferenced directly; Refresh runs first so the low-rank data matches the current
            // flat positions.
            _holder.Refresh();
            _holder.LowRank(a1, a2, a3, c);
        }
        /// <summary>Số cạnh biên chịu tải.</summary>
        public int LoadedBoundaryEdgeCount { get { return _boundaryTension?.LoadedEdgeCount ?? 0; } }
        public ThroughThickness Bending { get { return _bending; } }
        /// <summary>
        /// Null whenever planar anisotropy was dropped at construction, even if an object was
        /// passed in.
        /// </summary>
        public PlanarAnisotropy Planar { get { return _planar; } }
        public RollingFrame Frame { get { return _frame; } }
        /// <summary>
        /// Angle in radians of the stored pair; zero until RefreshOrientation has run with a frame.
        /// </summary>
        public double RollingAngleInFlat { get { return Math.Atan2(_sinA, _cosA); } }

        /// <summary>
        /// Recomputes the rolling direction from the current flat positions; every energy, residual
        /// and free-edge refresh calls it first so planar work uses an up-to-date angle.
        /// </summary>
        public void RefreshOrientation()
        {
            if (_frame == null) return;
            double beta, delta, sigma;
            V2 bias;
            // Only beta is used; delta, sigma and bias are read and discarded.
            beta = _frame.Angle(_mesh.Flat, out delta, out sigma, out bias);
            // The material angle is Theta0 minus the measured frame angle: with Theta0 = 0.3 and
            // beta = 0.1 the pair becomes cos 0.2 ≈ 0.980, sin 0.2 ≈ 0.199.
            double a = _frame.Theta0 - beta;
            _cosA = Math.Cos(a);
            _sinA = Math.Sin(a);
        }

        /// <summary>
        /// Returns s²/sqrt(s² + reg²), which tends to s for large s and to zero with zero slope at
        /// the origin. With reg = 1e-3, s = 1e-3 gives 7.07e-4 and s = 0.1 gives about 0.099995.
        /// Non-positive input returns 0, except that with reg 0 the input is returned unchanged,
        /// including negative values.
        /// </summary>
        public double SmoothStrain(double equivalentStrain)
        {
            if (_regularization <= 0) return equivalentStrain;
            double s = equivalentStrain, reg = _regularization;
            if (s <= 0) return 0;
            return s * s / Math.Sqrt(s * s + reg * reg);
        }

        /// <summary>Degrees of freedom: two per node.</summary>
        public int Dof { get { return _mesh.NodeCount * 2; } }

        /// <summary>Energy of one triangle, including external loads.</summary>
        public double ElementEnergy(int triIndex, V2 a, V2 b, V2 c)
        {
            // Adds the external potentials; RefreshFreeEdge instead calls the core with external =
            // false to get internal work only.
            return ElementEnergyCore(triIndex, a, b, c, true);
        }

        /// <summary>
        /// Chooses the internal model in a fixed order: planar first (with or without bending),
        /// then the default path when there is no bending, then bending alone.
        /// </summary>
        private double ElementEnergyCore(int triIndex, V2 a, V2 b, V2 c, bool external)
        {
            Tri tri = _mesh.Triangles[triIndex];

            V2 u, v, w;
            // u, v and w are the final-shape corners the flat triangle is compared against; the
            // same call appears in every path so all of them measure strain against the same
            // reference.
            Cst.FinalFrame(_mesh, triIndex, out u, out v, out w);

            ElementStrain s = Cst.Strain(a, b, c, u, v, w, _thickness0);
            // Degenerate and inverted elements get infinite energy, which TotalEnergy turns into
            // an infinite total.
            if (s.Degenerate) return double.PositiveInfinity;
            if (s.Inverted) return double.PositiveInfinity;

            // Positive here because inverted and degenerate elements have already returned.
            double K = s.SignedFlatArea;
            double internalEnergy;
            if (_planar != null)
            {
                // Planar anisotropy: work of the log strain measured in the
                // rolling frame (material axes).
                internalEnergy = PlanarElementWork(triIndex, a, b, c, _cosA, _sinA);
                // The density returned by PlanarElementWork is per unit volume, so it is scaled by
                // thickness and flat area; infinity is passed through first.
                if (double.IsInfinity(internalEnergy)) return internalEnergy;
                internalEnergy *= _thickness0 * K;
            }
            else if (_bending == null)
            {
                // Default path: smoothed equivalent strain of the two principal log strains, then
                // the material's work density.
                double s1 = SmoothStrain(_material.EquivalentStrain(s.Eps1, s.Eps2));
                internalEnergy = _thickness0 * K * _material.PlasticWorkDensity(s1);
            }
            else
            {
                // Uốn theo chiều dày: công trên deformation gradient, lấy trung bình
                // qua chiều dày (xem ThroughThickness).
                double g11, g12, g21, g22;
                // A failed deformation gradient is treated like an inverted element.
                if (!Cst.DeformationGradient(a, b, c, u, v, w, out g11, out g12, out g21, out g22))
                    return double.PositiveInfinity;
                // MeanWork averages the delegate's density over the thickness using half the
                // initial thickness; the delegate returns infinity when principal stretches cannot
                // be found.
                internalEnergy = _thickness0 * K * _bending.MeanWork(triIndex, g11, g12, g21, g22, 0.5 * _thickness0,
                    delegate (double f11, double f12, double f21, double f22)
                    {
                        double l1, l2;
                        if (!Cst.PrincipalStretches(f11, f12, f21, f22, out l1, out l2))
                            return double.PositiveInfinity;
                        return _material.PlasticWorkDensity(SmoothStrain(_material.EquivalentStrain(
                            Math.Log(l1), Math.Log(l2))));
                    });
            }

            // Internal-only energies skip every load term, so the free-edge refresh never sees its
            // own potential.
            if (!external) return internalEnergy;

            // Each missing load contributes zero; all three take the same triangle and corner
            // positions.
            double external_ = (_boundaryTension?.ElementPotential(tri, a, b, c) ?? 0)
                + (_holder?.ElementPotential(tri, a, b, c) ?? 0)
                + (_freeEdge?.ElementPotential(tri, a, b, c) ?? 0);
            return internalEnergy + external_;
        }

        /// <summary>Total energy of the loaded mesh.</summary>
        public double TotalEnergy()
        {
            // Order matters: the rolling angle and holder data must reflect the current Flat
            // positions before any element is evaluated.
            RefreshOrientation();
            _holder?.Refresh();                  // data for the current position
            double e = 0;
            for (int t = 0; t < _mesh.TriangleCount; t++)
            {
                Tri tri = _mesh.Triangles[t];
                double w = ElementEnergy(t, _mesh.Flat[tri.A], _mesh.Flat[tri.B], _mesh.Flat[tri.C]);
                // A single non-finite element makes the whole energy +Infinity, so a solver can
                // reject the step outright.
                if (double.IsInfinity(w) || double.IsNaN(w)) return double.PositiveInfinity;
                e += w;
            }
            return e;
        }

        public bool FreeEdgeActive { get { return _freeEdge != null; } }
        public int FreeEdgeLoopCount { get { return _freeEdge?.LoopCount ?? 0; } }
        public int FreeEdgeEdgeCount { get { return _freeEdge?.EdgeCount ?? 0; } }
        /// <summary>
        /// Returns 0 when the free-edge load is disabled.
        /// </summary>
        public double FreeEdgeTension(int loop) { return _freeEdge?.Tension(loop) ?? 0; }

        /// <summary>Bật tải mép xén trên lưới này. Trả false nếu không dựng được;
        /// <paramref name="why"/> giải thích lý do.</summary>
        public bool TryEnableFreeEdgeCorrection(out string why)
        {
            // A failed Create stores null, so a previously enabled load is also switched off, and
            // why carries the reason.
            _freeEdge = FreeEdgeLoad.Create(_mesh, out why);
            if (_freeEdge == null) return false;
            // Runs only if FreeEdgeAutoRefresh is true; otherwise the freshly built load keeps
            // whatever state Create gave it.
            RefreshFreeEdge();
            return true;
        }

        public void DisableFreeEdgeCorrection() { _freeEdge = null; }

        internal void SetFreeEdgeTension(int loop, double tensionNPerMm)
        {
            // Silently ignored when the free-edge load is disabled.
            _freeEdge?.SetTension(loop, tensionNPerMm);
        }

        /// <summary>
        /// Hands the free-edge load a per-triangle internal work density at the current positions,
        /// after refreshing the rolling angle so planar work uses the current direction.
        /// </summary>
        public void RefreshFreeEdge()
        {
            if (_freeEdge == null || !FreeEdgeAutoRefresh) return;
            RefreshOrientation();
            // The delegate returns internal energy per unit volume, w / (t0·K): for w = 2, t0 = 1
            // and K = 4 it returns 0.5. Inverted, degenerate or non-finite elements return NaN.
            _freeEdge.Refresh(_thickness0, delegate (int tri)
            {
                Tri tr = _mesh.Triangles[tri];
                V2 a = _mesh.Flat[tr.A], b = _mesh.Flat[tr.B], c = _mesh.Flat[tr.C];
                double K = Cst.SignedArea(a, b, c);
                double w = ElementEnergyCore(tri, a, b, c, false);
                if (K <= 0 || Bad(w)) return double.NaN;
                return w / (_thickness0 * K);
            });
        }

        /// <summary>Residual ∇E assembled on the full mesh.</summary>
        public double[] Residual()
        {
            // Same refresh order as TotalEnergy, so the residual is the gradient of the energy at
            // these positions.
            RefreshOrientation();
            _holder?.Refresh();
            // Layout: entry 2n is the X derivative and 2n+1 the Y derivative for node n.
            double[] residual = new double[Dof];

            // Scratch buffers reused for every triangle; ElementResidual clears the first six
            // entries on each call.
            double[] element = new double[6];
            int[] nodes = new int[3];

            for (int t = 0; t < _mesh.TriangleCount; t++)
            {
                Tri tri = _mesh.Triangles[t];
                V2 a = _mesh.Flat[tri.A], b = _mesh.Flat[tri.B], c = _mesh.Flat[tri.C];

                nodes[0] = tri.A; nodes[1] = tri.B; nodes[2] = tri.C;

                // The boolean result is ignored here; both the dual-number result and the
                // finite-difference fallback are assembled the same way.
                ElementResidual(t, a, b, c, element);

                // Scatter-add of local entry 2·local+comp into global 2·node+comp: with node 7 as
                // local corner 1, the Y term element[3] lands in residual[15].
                for (int local = 0; local < 3; local++)
                {
                    int n = nodes[local];
                    for (int comp = 0; comp < 2; comp++)
                        residual[2 * n + comp] += element[2 * local + comp];
                }
            }

            // Only present with planar anisotropy and a frame, because the rolling angle itself
            // depends on the node positions.
            if (_frame != null) AddOrientationResidual(residual);
            // The holder's non-local part is added after all element terms; its element-local part
            // was already added per triangle.
            _holder?.AddGlobalResidual(residual);

            return residual;
        }

        /// <summary>Residual of one element by forward-mode automatic
        /// differentiation.  Falls back to central differences when that fails
        /// and then returns false.</summary>
        internal bool ElementResidual(int triIndex, V2 a, V2 b, V2 c, double[] residual)
        {
            // Needs at least six slots, one per corner coordinate in the order aX, aY, bX, bY, cX,
            // cY.
            if (residual == null || residual.Length < 6)
                throw new ArgumentException("Cần mảng phần dư có ít nhất 6 phần tử.", "residual");
            Array.Clear(residual, 0, 6);

            if (TryAutomaticResidual(triIndex, a, b, c, residual))
                return true;

            // Fallback runs when any guard in the dual-number path fails, including undeformed
            // elements whose equal principal stretches make the default path return false.
            FiniteDifferenceResidual(triIndex, a, b, c, residual);
            return false;
        }

        /// <summary>
        /// Seeds the six corner coordinates as independent dual variables, in the same order as the
        /// residual slots, so Derivative(k) is the derivative with respect to slot k.
        /// </summary>
        private bool TryAutomaticResidual(int triIndex, V2 a, V2 b, V2 c, double[] residual)
        {
            Tri tri = _mesh.Triangles[triIndex];
            var ax = ForwardDual6.Variable(a.X, 0);
            var ay = ForwardDual6.Variable(a.Y, 1);
            var bx = ForwardDual6.Variable(b.X, 2);
            var by = ForwardDual6.Variable(b.Y, 3);
            var cx = ForwardDual6.Variable(c.X, 4);
            var cy = ForwardDual6.Variable(c.Y, 5);
            var x21 = bx - ax; var y21 = by - ay;
            var x31 = cx - ax; var y31 = cy - ay;
            // det is twice the signed flat area; non-positive or non-finite values abandon the
            // dual path.
            var det = x21 * y31 - y21 * x31;
            if (!(det.Value > 1e-18) || Bad(det.Value)) return false;

            V2 u, v, w;
            Cst.FinalFrame(_mesh, triIndex, out u, out v, out w);
            // Final-shape edge vectors; they are plain doubles, so they carry no derivative.
            double du1 = v.X - u.X, dv1 = v.Y - u.Y;
            double du2 = w.X - u.X, dv2 = w.Y - u.Y;
            // q is the inverse of the flat edge matrix [[x21, x31], [y21, y31]], so F = (final
            // edges)·q maps flat edges onto final edges.
            var q11 = y31 / det; var q12 = -x31 / det;
            var q21 = -y21 / det; var q22 = x21 / det;
            var f11 = (ForwardDual6)du1 * q11 + (ForwardDual6)du2 * q21;
            var f12 = (ForwardDual6)du1 * q12 + (ForwardDual6)du2 * q22;
            var f21 = (ForwardDual6)dv1 * q11 + (ForwardDual6)dv2 * q21;
            var f22 = (ForwardDual6)dv1 * q12 + (ForwardDual6)dv2 * q22;

            // Bending is checked first; when both bending and planar are active, the layer work
            // reaches the planar density through WorkOf.
            if (_bending != null || _planar != null)
            {
                // Bend: lặp qua các lớp chiều dày. Planar: góc cán là hằng số trong
                // một lần tính residual, W là hàm đại số theo F.
                if (_bending != null)
                {
                    // Layer-averaged work density, with the neutral-surface shift differentiated
                    // along with everything else.
                    if (!LayerWork(triIndex, f11, f12, f21, f22, out var mean)) return false;
                    // t0/2·det equals t0 times the flat area, matching the scaling in
                    // ElementEnergyCore.
                    var bEnergy = (ForwardDual6)(_thickness0 / 2.0) * det * mean;
                    if (Bad(bEnergy.Value)) return false;
                    for (int local = 0; local < 6; local++)
                    {
                        double dEnergy = bEnergy.Derivative(local);
                        if (Bad(dEnergy)) return false;
                        residual[local] = dEnergy;
                    }
                    // The loads add to slots already overwritten with internal derivatives, so
                    // this must come after the loop.
                    _boundaryTension?.AddElementResidual(tri, a, b, c, residual);
                    _holder?.AddElementResidual(tri, a, b, c, residual);
                    _freeEdge?.AddElementResidual(tri, a, b, c, residual);
                    return true;
                }
                // The three arguments are the entries of C = FᵀF; WorkOf sends them to the planar
                // density because _planar is set here.
                if (!WorkOf(f11 * f11 + f21 * f21,
                            f11 * f12 + f21 * f22,
                            f12 * f12 + f22 * f22, out var work)) return false;
                // Planar energy: thickness times flat area times work density.
                var energy = (ForwardDual6)(_thickness0 / 2.0) * det * work;
                if (Bad(energy.Value)) return false;
                for (int local = 0; local < 6; local++)
                {
                    // ∂(t·det·W/2)/∂p.
                    double dEnergy = energy.Derivative(local);
                    if (Bad(dEnergy)) return false;
                    residual[local] = dEnergy;
                }
                _boundaryTension?.AddElementResidual(tri, a, b, c, residual);
                _holder?.AddElementResidual(tri, a, b, c, residual);
                _freeEdge?.AddElementResidual(tri, a, b, c, residual);
                return true;
            }
            else
            {
                // Right Cauchy-Green tensor and its principal log strains.
                var e11 = f11 * f11 + f21 * f21;
                var e12 = f11 * f12 + f21 * f22;
                var e22 = f12 * f12 + f22 * f22;
                var half = (ForwardDual6)0.5;
                // Eigenvalues of C are (trace ± sqrt((C11−C22)² + 4·C12²))/2. For C = diag(1.21,
                // 1): trace 2.21, root 0.21, eigenvalues 1.21 and 1, first log strain 0.5·ln 1.21
                // ≈ 0.0953.
                var trace = e11 + e22;
                var orientationDelta = e11 - e22;
                var anisotropicQuadratic = orientationDelta * orientationDelta + (ForwardDual6)4.0 * e12 * e12;
                double scale = Math.Max(trace.Value * trace.Value, 1e-30);
                // Equal eigenvalues make the square root non-differentiable, so any near-isotropic
                // C, including the undeformed state, leaves this path and uses finite differences.
                if (!(anisotropicQuadratic.Value > scale * 1e-24)
                    || Bad(anisotropicQuadratic.Value)) return false;
                var root = ForwardDual6.Sqrt(anisotropicQuadratic);
                var lamX2 = half * (trace + root);
                var lamY2 = half * (trace - root);
                if (!(lamX2.Value > 0) || !(lamY2.Value > 0)
                    || Bad(lamX2.Value) || Bad(lamY2.Value)) return false;
                var e1 = half * ForwardDual6.Log(lamX2);
                var e2 = half * ForwardDual6.Log(lamY2);
                // Quadratic form in the two principal log strains, mixed by _material.C.
                var anisotropicStrain = e1 * e1 + e2 * e2
                    + (ForwardDual6)(2.0 * _material.C) * e1 * e2;
                const double NearZeroTolerance = 1e-14;
                // The squared factor times the form gives the squared equivalent strain; for the
                // residual to be the gradient of ElementEnergy it must agree with
                // HillMaterial.EquivalentStrain, and WorkOf and the tangent repeat the same
                // formula.
                double rFactor = (1 + _material.R) / Math.Sqrt(1 + 2 * _material.R);
                var equivalentStrain = (ForwardDual6)(rFactor * rFactor) * anisotropicStrain;
                // Small negatives down to -1e-14 are tolerated as rounding noise; anything lower
                // abandons the dual path.
                if (equivalentStrain.Value < -NearZeroTolerance || Bad(equivalentStrain.Value)) return false;
                if (_regularization > 0)
                {
                    // Derivative stays finite at ε = 0.
                    var reg = (ForwardDual6)(_regularization * _regularization);
                    // With x the squared strain, x/sqrt(x + reg²) equals s²/sqrt(s² + reg²), the
                    // same value SmoothStrain gives, while skipping a square root whose slope is
                    // infinite at zero.
                    equivalentStrain = equivalentStrain / ForwardDual6.Sqrt(equivalentStrain + reg);
                }
                else if (!(equivalentStrain.Value > 1e-24)) return false;
                else equivalentStrain = ForwardDual6.Sqrt(equivalentStrain);
                ForwardDual6 work;
                // Closed-form work integral; subtracting the Eps0 term makes the work zero at zero
                // strain.
                if (_material.IsSwift)
                {
                    double omega = _material.N + 1.0;
                    work = (ForwardDual6)(_material.K / omega) * (
                        ForwardDual6.Pow((ForwardDual6)_material.Eps0 + equivalentStrain, omega)
                        - (ForwardDual6)Math.Pow(_material.Eps0, omega));
                }
                else
                {
                    // Other hardening laws: Chain builds the dual from the work value and the
                    // stress as its first derivative.
                    var law = _material.Hardening;
                    work = ForwardDual6.Chain(equivalentStrain,
                        law.Work(equivalentStrain.Value), law.Stress(equivalentStrain.Value));
                }
                // Same scaling as the other branches, t0 times flat area.
                var internalEnergy = (ForwardDual6)(_thickness0 * 0.5) * det * work;
                if (Bad(internalEnergy.Value)) return false;
                for (int local = 0; local < 6; local++)
                {
                    double dEnergy = internalEnergy.Derivative(local);
                    if (Bad(dEnergy)) return false;
                    residual[local] = dEnergy;
                }
                // Load terms are added after the internal derivatives, exactly as in the other
                // branches.
                _boundaryTension?.AddElementResidual(tri, a, b, c, residual);
                _holder?.AddElementResidual(tri, a, b, c, residual);
                _freeEdge?.AddElementResidual(tri, a, b, c, residual);
                return true;
            }
        }

        /// <summary>
        /// Fills a 6×6 row-major Hessian, entry 6i+j, using second-order duals; the internal paths
        /// mirror TryAutomaticResidual step for step. Only boundary tension and free-edge terms are
        /// added per element here; the holder is exposed separately through HasGlobalCoupling and
        /// GlobalLowRank. Returns false, with the buffer partly written, when any guard fails.
        /// </summary>
        internal bool TryAutomaticTangent(int triIndex, V2 a, V2 b, V2 c, double[] tangent)
        {
            if (tangent == null || tangent.Length < 36)
                throw new ArgumentException("Cần mảng tiếp tuyến có ít nhất 36 phần tử.", "tangent");
            Array.Clear(tangent, 0, 36);
            Tri tri = _mesh.Triangles[triIndex];
            var ax = SecondDual6.Variable(a.X, 0); var ay = SecondDual6.Variable(a.Y, 1);
            var bx = SecondDual6.Variable(b.X, 2); var by = SecondDual6.Variable(b.Y, 3);
            var cx = SecondDual6.Variable(c.X, 4); var cy = SecondDual6.Variable(c.Y, 5);
            var x21 = bx - ax; var y21 = by - ay;
            var x31 = cx - ax; var y31 = cy - ay;
            var det = x21 * y31 - y21 * x31;
            // Same positivity guard as the residual path.
            if (!(det.Value > 1e-18) || Bad(det.Value)) return false;
            V2 u, v, w;
            Cst.FinalFrame(_mesh, triIndex, out u, out v, out w);
            double du1 = v.X - u.X, dv1 = v.Y - u.Y, du2 = w.X - u.X, dv2 = w.Y - u.Y;
            // Same inverse of the flat edge matrix as in TryAutomaticResidual.
            var q11 = y31 / det; var q12 = -x31 / det; var q21 = -y21 / det; var q22 = x21 / det;
            var f11 = (SecondDual6)du1 * q11 + (SecondDual6)du2 * q21;
            var f12 = (SecondDual6)du1 * q12 + (SecondDual6)du2 * q22;
            var f21 = (SecondDual6)dv1 * q11 + (SecondDual6)dv2 * q21;
            var f22 = (SecondDual6)dv1 * q12 + (SecondDual6)dv2 * q22;
            // Same branch order as the residual: bending first, planar through WorkOf.
            if (_bending != null || _planar != null)
            {
                if (_bending != null)
                {
                    if (!LayerWork(triIndex, f11, f12, f21, f22, out var mean)) return false;
                    var energy = (SecondDual6)(_thickness0 / 2.0) * det * mean;
                    if (Bad(energy.Value)) return false;
                    for (int i = 0; i < 6; i++)
                        for (int j = 0; j < 6; j++)
                        {
                            // Symmetrised average of the two mixed partials; for example
                            // tangent[15] holds row 2 (bX), column 3 (bY).
                            double h = 0.5 * (energy.Hessian(i, j) + energy.Hessian(j, i));
                            if (Bad(h)) return false;
                            tangent[6 * i + j] = h;
                        }
                    _boundaryTension?.AddElementTangent(tri, tangent);
                    _freeEdge?.AddElementTangent(tri, tangent);
                    return true;
                }
                if (!WorkOf(f11 * f11 + f21 * f21,
                            f11 * f12 + f21 * f22,
                            f12 * f12 + f22 * f22, out var planarWork)) return false;
                var work2 = (SecondDual6)(_thickness0 / 2.0) * det * planarWork;
                if (Bad(work2.Value)) return false;
                for (int i = 0; i < 6; i++)
                    for (int j = 0; j < 6; j++)
                    {
                        double h = 0.5 * (work2.Hessian(i, j) + work2.Hessian(j, i));
                        if (Bad(h)) return false;
                        tangent[6 * i + j] = h;
                    }
                _boundaryTension?.AddElementTangent(tri, tangent);
                _freeEdge?.AddElementTangent(tri, tangent);
                return true;
            }

            // Default path: eigenvalues of C, log strains, equivalent strain and work, as in
            // TryAutomaticResidual.
            var e11 = f11 * f11 + f21 * f21;
            var e12 = f11 * f12 + f21 * f22;
            var e22 = f12 * f12 + f22 * f22;
            var trace = e11 + e22;
            var delta = e11 - e22;
            var quad = delta * delta + (SecondDual6)4.0 * e12 * e12;
            double floor = Math.Max(trace.Value * trace.Value, 1e-30);
            // Near-equal eigenvalues fail here too; there is no finite-difference fallback for the
            // tangent, so the caller receives false.
            if (!(quad.Value > floor * 1e-24) || Bad(quad.Value)) return false;
            var root = SecondDual6.Sqrt(quad);
            var l1 = (SecondDual6)0.5 * (trace + root);
            var l2 = (SecondDual6)0.5 * (trace - root);
            if (!(l1.Value > 0) || !(l2.Value > 0) || Bad(l1.Value) || Bad(l2.Value)) return false;
            var hh = (SecondDual6)0.5 * SecondDual6.Log(l1);
            var hv = (SecondDual6)0.5 * SecondDual6.Log(l2);
            var ah = hh * hh + hv * hv + (SecondDual6)(2.0 * _material.C) * hh * hv;
            double rf = (1 + _material.R) / Math.Sqrt(1 + 2 * _material.R);
            var equivalent = (SecondDual6)(rf * rf) * ah;
            // Same -1e-14 tolerance as the residual path.
            if (equivalent.Value < -1e-14 || Bad(equivalent.Value)) return false;
            if (_regularization > 0)
            {
                var reg = (SecondDual6)(_regularization * _regularization);
                equivalent = equivalent / SecondDual6.Sqrt(equivalent + reg);
            }
            else if (!(equivalent.Value > 1e-24)) return false;
            else equivalent = SecondDual6.Sqrt(equivalent);
            SecondDual6 work;
            if (_material.IsSwift)
            {
                double n = _material.N + 1;
                work = (SecondDual6)(_material.K / n) * (SecondDual6.Pow((SecondDual6)_material.Eps0 + equivalent, n) - (SecondDual6)Math.Pow(_material.Eps0, n));
            }
            else
            {
                var law = _material.Hardening;
                double value = equivalent.Value;
                // The second-order Chain also needs Slope, the derivative of stress, for the
                // second derivative.
                work = SecondDual6.Chain(equivalent, law.Work(value), law.Stress(value), law.Slope(value));
            }
            // Energy scaled by t0/2 times det.
            var full = (SecondDual6)(_thickness0 / 2.0) * det * work;
            if (Bad(full.Value)) return false;
            for (int i = 0; i < 6; i++)
                for (int j = 0; j < 6; j++)
                {
                    double h = 0.5 * (full.Hessian(i, j) + full.Hessian(j, i));
                    if (Bad(h)) return false;
                    tangent[6 * i + j] = h;
                }
            // The load tangents are added on top of the symmetrised internal block.
            _boundaryTension?.AddElementTangent(tri, tangent);
            _freeEdge?.AddElementTangent(tri, tangent);
            return true;
        }

        /// <summary>
        /// Layer-averaged work density over the thickness for first-order duals; the second-order
        /// overload below must stay in step with it.
        /// </summary>
        private bool LayerWork(int e, ForwardDual6 f11, ForwardDual6 f12,
                               ForwardDual6 f21, ForwardDual6 f22, out ForwardDual6 mean)
        {
            mean = (ForwardDual6)0;
            var b = _bending;
            // J = det F; a non-positive or non-finite value means an inverted mapping and fails.
            var J = f11 * f22 - f12 * f21;
            if (!(J.Value > 0) || Bad(J.Value)) return false;
            double half = 0.5 * _thickness0;

            ForwardDual6 etaS = (ForwardDual6)0;
            // With Qss at or below 1e-300 the shift stays zero and both sides of the mid-surface
            // get half the thickness.
            if (b.Qss[e] > 1e-300)
            {
                // Entries of F·Fᵀ; the next three lines halve their difference from the identity.
                ForwardDual6 I1 = f11 * f11 + f12 * f12;
                ForwardDual6 I12 = f11 * f21 + f12 * f22;
                ForwardDual6 I2 = f21 * f21 + f22 * f22;
                ForwardDual6 q11s = (ForwardDual6)0.5 * (I1 - (ForwardDual6)1.0);
                ForwardDual6 q12s = (ForwardDual6)0.5 * I12;
                ForwardDual6 q22s = (ForwardDual6)0.5 * (I2 - (ForwardDual6)1.0);
                // Contracts those entries with S11, S12 and S22 of element e, blended by b.C.
                var bend = (ForwardDual6)(1.0 - b.C) * (q11s * (ForwardDual6)b.S11[e]
                         + (ForwardDual6)2.0 * q12s * (ForwardDual6)b.S12[e] + q22s * (ForwardDual6)b.S22[e])
                         + (ForwardDual6)b.C * (q11s + q22s) * (ForwardDual6)(b.S11[e] + b.S22[e]);
                // Raw neutral-surface offset, scaled by J and divided by Qss.
                var bc = (ForwardDual6)(-1.0) * J * bend / (ForwardDual6)b.Qss[e];
                // Dịch mặt trung hòa, giới hạn mềm bằng (1 + t⁸)^(1/8) quanh 0.9·half.
                var tt2 = bc / (ForwardDual6)(0.9 * half);
                var t2 = tt2 * tt2;
                var t4 = t2 * t2;
                etaS = bc / ForwardDual6.Pow((ForwardDual6)1.0 + t4 * t4, 0.125);
            }
            // side −1 covers depth half + etaS, side +1 covers half − etaS; the two depths always
            // sum to t0.
            for (int side = -1; side <= 1; side += 2)
            {
                var eta = (ForwardDual6)half - (ForwardDual6)(double)side * etaS;
                // Each side is split at ThroughThickness.Breaks, and each segment is sampled at
                // the Unit points.
                for (int si = 0; si < ThroughThickness.Breaks.Length - 1; si++)
                {
                    var lo = (ForwardDual6)ThroughThickness.Breaks[si] * eta;
                    var width = (ForwardDual6)(ThroughThickness.Breaks[si + 1]
                                             - ThroughThickness.Breaks[si]) * eta;
                    for (int p = 0; p < b.Unit.Length; p++)
                    {
                        // Sample height from the mid-surface, including the shift, divided by J.
                        var eta0 = (etaS + (ForwardDual6)(double)side
                                  * (lo + width * (ForwardDual6)b.Unit[p])) / J;
                        // The face matrix is I + eta0·S; a non-positive determinant at any sample
                        // abandons the element.
                        var face11 = (ForwardDual6)1.0 + eta0 * (ForwardDual6)b.S11[e];
                        var face12 = eta0 * (ForwardDual6)b.S12[e];
                        var face22 = (ForwardDual6)1.0 + eta0 * (ForwardDual6)b.S22[e];
                        if (!(face11.Value * face22.Value - face12.Value * face12.Value > 0))
                            return false;
                        // Layer gradient G = face·F, whose C = GᵀG feeds WorkOf.
                        var g11 = face11 * f11 + face12 * f21;
                        var g12 = face11 * f12 + face12 * f22;
                        var g21 = face12 * f11 + face22 * f21;
                        var g22 = face12 * f12 + face22 * f22;
                        if (!WorkOf(g11 * g11 + g21 * g21, g11 * g12 + g21 * g22,
                                    g12 * g12 + g22 * g22, out var fw))
                            return false;
                        // Weighted by segment width·UnitWeight/t0. If Breaks span 0 to 1 and
                        // UnitWeight sums to 1, a constant work w gives mean = w, because the two
                        // sides' depths add up to t0.
                        mean = mean + width * (ForwardDual6)(b.UnitWeight[p] / _thickness0) * fw;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// First-order work density from the entries of C; the planar check must come first so
        /// planar runs with bending use the rotated law.
        /// </summary>
        private bool WorkOf(ForwardDual6 c11, ForwardDual6 c12, ForwardDual6 c22, out ForwardDual6 work)
        {
            // Dị hướng mặt phẳng: công riêng (xem <see cref="PlanarAnisotropy"/>).
            if (_planar != null) return PlanarWorkOf(c11, c12, c22, out work);
            // Default law with the same guards, strain formula and smoothing as
            // TryAutomaticResidual, so changes there must be repeated here.
            work = (ForwardDual6)0;
            var trace = c11 + c22;
            var delta = c11 - c22;
            var quad = delta * delta + (ForwardDual6)4.0 * c12 * c12;
            double scale = Math.Max(trace.Value * trace.Value, 1e-30);
            if (!(quad.Value > scale * 1e-24) || Bad(quad.Value))
                return false;
            var root = ForwardDual6.Sqrt(quad);
            var l1 = (ForwardDual6)0.5 * (trace + root);
            var l2 = (ForwardDual6)0.5 * (trace - root);
            if (!(l1.Value > 0) || !(l2.Value > 0) || Bad(l1.Value) || Bad(l2.Value)) return false;
            var hh = (ForwardDual6)0.5 * ForwardDual6.Log(l1);
            var hv = (ForwardDual6)0.5 * ForwardDual6.Log(l2);
            var ah = hh * hh + hv * hv + (ForwardDual6)(2.0 * _material.C) * hh * hv;
            const double NearZeroTolerance = 1e-14;
            double rf = (1 + _material.R) / Math.Sqrt(1 + 2 * _material.R);
            var equivalent = (ForwardDual6)(rf * rf) * ah;
            if (equivalent.Value < -NearZeroTolerance || Bad(equivalent.Value)) return false;
            if (_regularization > 0)
            {
                var reg = (ForwardDual6)(_regularization * _regularization);
                equivalent = equivalent / ForwardDual6.Sqrt(equivalent + reg);
            }
            else if (!(equivalent.Value > 1e-24)) return false;
            else equivalent = ForwardDual6.Sqrt(equivalent);
            if (_material.IsSwift)
            {
                double n = _material.N + 1.0;
                work = (ForwardDual6)(_material.K / n) * (ForwardDual6.Pow((ForwardDual6)_material.Eps0 + equivalent, n)
                    - (ForwardDual6)Math.Pow(_material.Eps0, n));
            }
            else
            {
                var law = _material.Hardening;
                work = ForwardDual6.Chain(equivalent, law.Work(equivalent.Value),
                    law.Stress(equivalent.Value));
            }
            // A non-finite work value fails the element rather than propagating.
            return !Bad(work.Value);
        }

        /// <summary>Second-order variant of the layer work; the layer offset is
        /// smoothed with <c>(1+t⁸)^(1/8)</c>.</summary>
        private bool LayerWork(int e, SecondDual6 f11, SecondDual6 f12, SecondDual6 f21, SecondDual6 f22,
                               out SecondDual6 mean)
        {
            // Mirrors the first-order LayerWork line for line; only the dual type changes.
            mean = (SecondDual6)0;
            var b = _bending;
            var J = f11 * f22 - f12 * f21;
            if (!(J.Value > 0) || Bad(J.Value)) return false;
            double half = 0.5 * _thickness0;
            SecondDual6 etaS = (SecondDual6)0;
            if (b.Qss[e] > 1e-300)
            {
                SecondDual6 I1 = f11 * f11 + f12 * f12;
                SecondDual6 I12 = f11 * f21 + f12 * f22;
                SecondDual6 I2 = f21 * f21 + f22 * f22;
                SecondDual6 q11s = (SecondDual6)0.5 * (I1 - (SecondDual6)1.0);
                SecondDual6 q12s = (SecondDual6)0.5 * I12;
                SecondDual6 q22s = (SecondDual6)0.5 * (I2 - (SecondDual6)1.0);
                var bend = (SecondDual6)(1.0 - b.C) * (q11s * (SecondDual6)b.S11[e]
                         + (SecondDual6)2.0 * q12s * (SecondDual6)b.S12[e] + q22s * (SecondDual6)b.S22[e])
                         + (SecondDual6)b.C * (q11s + q22s) * (SecondDual6)(b.S11[e] + b.S22[e]);
                // Raw offset, softly limited on the next lines exactly as in the first-order
                // version.
                var bc = (SecondDual6)(-1.0) * J * bend / (SecondDual6)b.Qss[e];
                var tt2 = bc / (SecondDual6)(0.9 * half);
                var t2 = tt2 * tt2;
                var t4 = t2 * t2;
                etaS = bc / SecondDual6.Pow((SecondDual6)1.0 + t4 * t4, 0.125);
            }
            // Same two-sided depths, segments and weights as the first-order version.
            for (int side = -1; side <= 1; side += 2)
            {
                var eta = (SecondDual6)half - (SecondDual6)(double)side * etaS;
                for (int si = 0; si < ThroughThickness.Breaks.Length - 1; si++)
                {
                    var lo = (SecondDual6)ThroughThickness.Breaks[si] * eta;
                    var width = (SecondDual6)(ThroughThickness.Breaks[si + 1]
                                            - ThroughThickness.Breaks[si]) * eta;
                    for (int p = 0; p < b.Unit.Length; p++)
                    {
                        var eta0 = (etaS + (SecondDual6)(double)side
                                 * (lo + width * (SecondDual6)b.Unit[p])) / J;
                        var face11 = (SecondDual6)1.0 + eta0 * (SecondDual6)b.S11[e];
                        var face12 = eta0 * (SecondDual6)b.S12[e];
                        var face22 = (SecondDual6)1.0 + eta0 * (SecondDual6)b.S22[e];
                        if (!(face11.Value * face22.Value - face12.Value * face12.Value > 0))
                            return false;
                        var g11 = face11 * f11 + face12 * f21;
                        var g12 = face11 * f12 + face12 * f22;
                        var g21 = face12 * f11 + face22 * f21;
                        var g22 = face12 * f12 + face22 * f22;
                        if (!WorkOf(g11 * g11 + g21 * g21, g11 * g12 + g21 * g22,
                                    g12 * g12 + g22 * g22, out var fw))
                            return false;
                        // Same width·weight/t0 accumulation.
                        mean = mean + width * (SecondDual6)(b.UnitWeight[p] / _thickness0) * fw;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Second-order counterpart of WorkOf; here Chain also receives Slope.
        /// </summary>
        private bool WorkOf(SecondDual6 c11, SecondDual6 c12, SecondDual6 c22, out SecondDual6 work)
        {
            // Planar dispatch first, as in the first-order overload.
            if (_planar != null) return PlanarWorkOf(c11, c12, c22, out work);
            work = (SecondDual6)0;
            var trace = c11 + c22;
            var delta = c11 - c22;
            var quad = delta * delta + (SecondDual6)4.0 * c12 * c12;
            double scale = Math.Max(trace.Value * trace.Value, 1e-30);
            if (!(quad.Value > scale * 1e-24)
                || Bad(quad.Value)) return false;
            var root = SecondDual6.Sqrt(quad);
            var lamX2 = (SecondDual6)0.5 * (trace + root);
            var lamY2 = (SecondDual6)0.5 * (trace - root);
            if (!(lamX2.Value > 0) || !(lamY2.Value > 0) || Bad(lamX2.Value) || Bad(lamY2.Value)) return false;
            var e1 = (SecondDual6)0.5 * SecondDual6.Log(lamX2);
            var e2 = (SecondDual6)0.5 * SecondDual6.Log(lamY2);
            var anisotropic = e1 * e1 + e2 * e2 + (SecondDual6)(2.0 * _material.C) * e1 * e2;
            const double NearZeroTolerance = 1e-14;
            double rFactor = (1 + _material.R) / Math.Sqrt(1 + 2 * _material.R);
            var equivalent = (SecondDual6)(rFactor * rFactor) * anisotropic;
            if (equivalent.Value < -NearZeroTolerance || Bad(equivalent.Value)) return false;
            if (_regularization > 0)
            {
                var reg = (SecondDual6)(_regularization * _regularization);
                equivalent = equivalent / SecondDual6.Sqrt(equivalent + reg);
            }
            else if (!(equivalent.Value > 1e-24)) return false;
            else equivalent = SecondDual6.Sqrt(equivalent);

            if (_material.IsSwift)
            {
                double n = _material.N + 1.0;
                work = (SecondDual6)(_material.K / n)
                    * (SecondDual6.Pow((SecondDual6)_material.Eps0 + equivalent, n) -
                       (SecondDual6)Math.Pow(_material.Eps0, n));
            }
            else
            {
                var law = _material.Hardening;
                double value = equivalent.Value;
                work = SecondDual6.Chain(equivalent, law.Work(value), law.Stress(value), law.Slope(value));
            }
            // A non-finite result fails, so TryAutomaticTangent returns false.
            return !Bad(work.Value);
        }

        /// <summary>Công dị hướng mặt phẳng của một phần tử, đo trong khung cán
        /// có hướng (cosA, sinA).</summary>
        private double PlanarElementWork(int triIndex, V2 a, V2 b, V2 c, double cosA, double sinA)
        {
            Tri tri = _mesh.Triangles[triIndex];
            V2 u, v, w;
            Cst.FinalFrame(_mesh, triIndex, out u, out v, out w);
            double g11, g12, g21, g22;
            // Failure is reported as infinity, which the callers treat as an unusable element.
            if (!Cst.DeformationGradient(a, b, c, u, v, w, out g11, out g12, out g21, out g22))
                return double.PositiveInfinity;
            // Without bending, one density from C; with bending, MeanWork averages the same planar
            // law through the thickness.
            if (_bending == null)
            {
                return PlanarWorkOf(g11 * g11 + g21 * g21, g11 * g12 + g21 * g22,
                    g12 * g12 + g22 * g22, cosA, sinA);
            }
            return _bending.MeanWork(triIndex, g11, g12, g21, g22, 0.5 * _thickness0,
                delegate (double f11, double f12, double f21, double f22)
                {
                    return PlanarWorkOf(f11 * f11 + f21 * f21, f11 * f12 + f21 * f22, f12 * f12 + f22 * f22, cosA, sinA);
                });
        }

        /// <summary>Mật độ công dị hướng mặt phẳng từ tensor Cauchy-Green phải,
        /// với log-strain xoay vào khung cán.</summary>
        private double PlanarWorkOf(double c11, double c12, double c22, double cosA, double sinA)
        {
            double e11, e12, e22;
            // Failed log strain returns infinity, like an inverted element.
            if (!PlanarAnisotropy.LogStrain(c11, c12, c22, out e11, out e12, out e22))
                return double.PositiveInfinity;
            // Components in the rolling frame. At 90°, with cos 0 and sin 1, along becomes e22,
            // across becomes e11 and shear becomes −e12.
            double along = cosA * cosA * e11 + 2.0 * cosA * sinA * e12 + sinA * sinA * e22;
            double across = sinA * sinA * e11 - 2.0 * cosA * sinA * e12 + cosA * cosA * e22;
            double shear = -cosA * sinA * e11 + (cosA * cosA - sinA * sinA) * e12 + cosA * sinA * e22;
            // SmoothStrain is applied here just as in the default path.
            return _material.PlasticWorkDensity(SmoothStrain(_planar.EquivalentStrain(along, shear, across)));
        }

        /// <summary>Đóng góp của góc cán vào residual: đạo hàm năng lượng theo góc
        /// (sai phân trung tâm) nhân với gradient của góc theo tọa độ nút.</summary>
        private void AddOrientationResidual(double[] r)
        {
            // Uses the pair stored by the preceding RefreshOrientation, so Residual must refresh
            // first.
            double phi = Math.Atan2(_sinA, _cosA);
            const double dphi = 1e-5;
            double cp = Math.Cos(phi + dphi), sp = Math.Sin(phi + dphi);
            double cm = Math.Cos(phi - dphi), sm = Math.Sin(phi - dphi);
            double dL = 0;
            for (int t = 0; t < _mesh.TriangleCount; t++)
            {
                Tri tri = _mesh.Triangles[t];
                V2 a = _mesh.Flat[tri.A], b = _mesh.Flat[tri.B], c = _mesh.Flat[tri.C];
                double K = Cst.SignedArea(a, b, c);
                double Wp = PlanarElementWork(t, a, b, c, cp, sp);
                double Wm = PlanarElementWork(t, a, b, c, cm, sm);
                if (!Bad(Wp) && !Bad(Wm))
                    dL += _thickness0 * K * (Wp - Wm) / (2 * dphi);
            }
            // Full-length buffer filled by AngleGradient for every degree of freedom.
            double[] dAngle = new double[r.Length];
            _frame.AngleGradient(_mesh.Flat, dAngle);
            for (int i = 0; i < r.Length; i++) r[i] -= dL * dAngle[i];
            // Kept for reporting; it holds the value from the most recent Residual call that had a
            // frame.
            LastOrientationTorque = dL;
        }

        /// <summary>Đạo hàm năng lượng theo góc cán ở lần tính residual gần nhất.</summary>
        public double LastOrientationTorque { get; private set; }

        /// <summary>
        /// Closed-form log strain from C: the mean part is ln(det C)/4, and the deviatoric part is
        /// C's deviator times 0.5·(artanh b / b)/tra, with b = sqrt(c² + C12²)/tra. For C =
        /// diag(1.21, 1): tra 1.105, b ≈ 0.095, coefficient ≈ 0.454, giving M ≈ 0.0953 and N = 0.
        /// This avoids the equal-eigenvalue failure of the default path.
        /// </summary>
        private bool PlanarWorkOf(ForwardDual6 c11, ForwardDual6 c12, ForwardDual6 c22, out ForwardDual6 work)
        {
            work = (ForwardDual6)0;
            var plx = c11 * c22 - c12 * c12;                       // = J²
            var tra = (ForwardDual6)0.5 * (c11 + c22);
            // Requires positive det C and a positive mean; otherwise the element fails.
            if (!(plx.Value > 0) || !(tra.Value > 0) || Bad(plx.Value)) return false;
            var c = (ForwardDual6)0.5 * (c11 - c22);
            var pb = (c * c + c12 * c12) / (tra * tra);        // b² ⊂ [0,1)
            ForwardDual6 arth;
            // The comparison is on b², not b; the series in b² avoids 0/0 when b is zero.
            if (pb.Value < PlanarAnisotropy.SeriesLimit)
            {   // chuỗi lũy thừa của artanh(b)/b khi b < 0.2
                arth = (ForwardDual6)0.0;
                var pw = (ForwardDual6)1.0;
                // artanh(b)/b = Σ b^(2n)/(2n+1), with pw holding (b²)ⁿ.
                for (int n = 0; n < PlanarAnisotropy.SeriesTerms; ++n) { arth = arth + pw * (ForwardDual6)(1.0 / (2 * n + 1)); pw = pw * pb; }
            }
            else
            {
                var sb = ForwardDual6.Sqrt(pb);
                // Direct form 0.5·ln((1+b)/(1−b))/b, used for larger b.
                arth = (ForwardDual6)0.5 * ForwardDual6.Log(((ForwardDual6)1.0 + sb) / ((ForwardDual6)1.0 - sb)) / sb;
            }
            var coef = (ForwardDual6)0.5 * arth / tra;
            var lxx = (ForwardDual6)0.25 * ForwardDual6.Log(plx);
            var M = lxx + coef * c;
            var N = lxx - coef * c;
            var X = coef * c12;
            // The rolling angle is a constant here, so the residual carries no angle derivative;
            // AddOrientationResidual supplies it.
            var cs = _cosA;
            var sn = _sinA;
            // Same rotation into along, across and shear as the double-precision PlanarWorkOf.
            var A = (ForwardDual6)(cs * cs) * M + (ForwardDual6)(2.0 * cs * sn) * X + (ForwardDual6)(sn * sn) * N;
            var B = (ForwardDual6)(sn * sn) * M - (ForwardDual6)(2.0 * cs * sn) * X + (ForwardDual6)(cs * cs) * N;
            var D = (ForwardDual6)(-cs * sn) * M + (ForwardDual6)(cs * cs - sn * sn) * X + (ForwardDual6)(cs * sn) * N;
            var pl = _planar;
            // Squared equivalent strain as a quadratic form weighted by the planar coefficients.
            var eq2 = (ForwardDual6)pl.A * A * A + (ForwardDual6)(2.0 * pl.B) * A * B + (ForwardDual6)pl.D * B * B + (ForwardDual6)pl.S * D * D;
            const double NearZeroTol2 = 1e-14;
            if (eq2.Value < -NearZeroTol2 || Bad(eq2.Value)) return false;
            ForwardDual6 eqd;
            // Same smoothing of the squared measure as the default path.
            if (_regularization > 0) eqd = eq2 / ForwardDual6.Sqrt(eq2 + (ForwardDual6)(_regularization * _regularization));
            else if (!(eq2.Value > 1e-24)) return false;
            else eqd = ForwardDual6.Sqrt(eq2);

            // Same hardening choices as WorkOf.
            if (_material.IsSwift) { var omg = _material.N + 1.0; work = (ForwardDual6)(_material.K / omg) * (ForwardDual6.Pow((ForwardDual6)_material.Eps0 + eqd, omg) - (ForwardDual6)Math.Pow(_material.Eps0, omg)); }
            else { var law = _material.Hardening; work = ForwardDual6.Chain(eqd, law.Work(eqd.Value), law.Stress(eqd.Value)); }
            return !Bad(work.Value);
        }

        /// <summary>
        /// Second-order copy of the planar work above; keep both in step.
        /// </summary>
        private bool PlanarWorkOf(SecondDual6 c11, SecondDual6 c12, SecondDual6 c22, out SecondDual6 work)
        {
            work = (SecondDual6)0;
            var plx = c11 * c22 - c12 * c12;                       // = J²
            var tra = (SecondDual6)0.5 * (c11 + c22);
            if (!(plx.Value > 0) || !(tra.Value > 0) || Bad(plx.Value)) return false;
            var c = (SecondDual6)0.5 * (c11 - c22);
            var pb = (c * c + c12 * c12) / (tra * tra);        // b² ⊂ [0,1)
            SecondDual6 arth;
            if (pb.Value < PlanarAnisotropy.SeriesLimit)
            {   // chuỗi lũy thừa của artanh(b)/b khi b < 0.2
                arth = (SecondDual6)0.0;
                var pw = (SecondDual6)1.0;
                for (int n = 0; n < PlanarAnisotropy.SeriesTerms; ++n) { arth = arth + pw * (SecondDual6)(1.0 / (2 * n + 1)); pw = pw * pb; }
            }
            else
            {
                var sb = SecondDual6.Sqrt(pb);
                arth = (SecondDual6)0.5 * SecondDual6.Log(((SecondDual6)1.0 + sb) / ((SecondDual6)1.0 - sb)) / sb;
            }
            var coef = (SecondDual6)0.5 * arth / tra;
            var lxx = (SecondDual6)0.25 * SecondDual6.Log(plx);
            var M = lxx + coef * c;
            var N = lxx - coef * c;
            var X = coef * c12;
            var cs = _cosA;
            var sn = _sinA;
            var A = (SecondDual6)(cs * cs) * M + (SecondDual6)(2.0 * cs * sn) * X + (SecondDual6)(sn * sn) * N;
            var B = (SecondDual6)(sn * sn) * M - (SecondDual6)(2.0 * cs * sn) * X + (SecondDual6)(cs * cs) * N;
            var D = (SecondDual6)(-cs * sn) * M + (SecondDual6)(cs * cs - sn * sn) * X + (SecondDual6)(cs * sn) * N;
            var pl = _planar;
            var eq2 = (SecondDual6)pl.A * A * A + (SecondDual6)(2.0 * pl.B) * A * B + (SecondDual6)pl.D * B * B + (SecondDual6)pl.S * D * D;
            const double NearZeroTol2 = 1e-14;
            if (eq2.Value < -NearZeroTol2 || Bad(eq2.Value)) return false;
            SecondDual6 eqd;
            // Smoothing identical to the first-order version.
            if (_regularization > 0) eqd = eq2 / SecondDual6.Sqrt(eq2 + (SecondDual6)(_regularization * _regularization));
            else if (!(eq2.Value > 1e-24)) return false;
            else eqd = SecondDual6.Sqrt(eq2);

            // Chain also receives Slope for the second derivative.
            if (_material.IsSwift) { var omg = _material.N + 1.0; work = (SecondDual6)(_material.K / omg) * (SecondDual6.Pow((SecondDual6)_material.Eps0 + eqd, omg) - (SecondDual6)Math.Pow(_material.Eps0, omg)); }
            else { var law = _material.Hardening; double value = eqd.Value; work = SecondDual6.Chain(eqd, law.Work(value), law.Stress(value), law.Slope(value)); }
            return !Bad(work.Value);
        }

        /// <summary>Central-difference fallback for the element residual.  It
        /// writes only into the caller-owned <paramref name="residual"/> buffer.</summary>
        private void FiniteDifferenceResidual(int triIndex, V2 a, V2 b, V2 c, double[] residual)
        {
            double d = _step;

            for (int local = 0; local < 3; local++)
            {
                for (int comp = 0; comp < 2; comp++)
                {
                    // Fresh copies for each perturbation, so only one coordinate differs from the
                    // caller's position.
                    V2 ap = a, bp = b, cp = c;
                    Shift(ref ap, ref bp, ref cp, local, comp, d);
                    double ep = ElementEnergy(triIndex, ap, bp, cp);

                    ap = a; bp = b; cp = c;
                    Shift(ref ap, ref bp, ref cp, local, comp, -d);
                    double em = ElementEnergy(triIndex, ap, bp, cp);

                    if (!Bad(ep) && !Bad(em))
                        residual[2 * local + comp] = (ep - em) / (2 * d);
                }
            }
        }

        /// <summary>
        /// True for NaN or either infinity; every guard in this class uses it.
        /// </summary>
        private static bool Bad(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value);
        }

        /// <summary>
        /// Moves one coordinate of one corner by d; any local other than 0 or 1 moves corner c.
        /// </summary>
        private static void Shift(ref V2 a, ref V2 b, ref V2 c, int local, int comp, double d)
        {
            switch (local)
            {
                case 0: if (comp == 0) a.X += d; else a.Y += d; break;
                case 1: if (comp == 0) b.X += d; else b.Y += d; break;
                default: if (comp == 0) c.X += d; else c.Y += d; break;
            }
        }

        /// <summary>Infinity norm of a vector.</summary>
        public static double MaxNorm(double[] v)
        {
            double m = 0;
            foreach (double x in v)
            {
                double a = Math.Abs(x);
                if (a > m) m = a;
            }
            return m;
        }

        /// <summary>Strain field of the current configuration.</summary>
        public ElementStrain[] StrainField()
        {
            ElementStrain[] field = new ElementStrain[_mesh.TriangleCount];
            for (int t = 0; t < _mesh.TriangleCount; t++)
            {
                Tri tri = _mesh.Triangles[t];
                V2 i, j, k;
                Cst.FinalFrame(_mesh, t, out i, out j, out k);
                field[t] = Cst.Strain(_mesh.Flat[tri.A], _mesh.Flat[tri.B], _mesh.Flat[tri.C],
                    i, j, k, _thickness0);
            }
            return field;
        }
    }
}
