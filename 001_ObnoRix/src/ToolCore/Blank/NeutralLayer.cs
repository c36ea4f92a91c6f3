/*
 * Moves a triangulated sheet surface onto its neutral layer, the surface the K-factor places
 * within the thickness, starting from the inner, outer or middle face. Build checks the inputs and
 * computes a signed offset toward the concave side. It then measures the bending with NormalBend
 * when corner normals are given, or with QuadricBend otherwise, and refuses a surface that bends
 * both ways. Shift then displaces each node along a least-squares fit of its corner normals, and
 * the shifted triangles are checked for flipping or collapse. Success and refusal both come back
 * in the same NeutralLayerResult, with refusals set through Fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ToolCore.Blank
{
    public static class NeutralLayer
    {
        /// <summary>
        /// Largest share of the bending on the minority side that still counts as a one-sided bend:
        /// pos = 99, neg = 1 gives 0.01 and passes, while 98 and 2 gives 0.02 and Build refuses.
        /// </summary>
        public const double MixedBendTolerance = 0.01;

        /// <summary>
        /// In Shift, a node whose fan holds a normal more than this many degrees from its mean
        /// normal is counted as a crease node; the cosine is about 0.866.
        /// </summary>
        public const double CreaseAngleDeg = 30.0;

        /// <summary>
        /// Each refusal returns r with whatever was already filled in, for example MixedFraction on
        /// a two-sided bend.
        /// </summary>
        public static NeutralLayerResult Build(TriMesh mesh, V3[] cornerNormals, double thicknessMm,
                                               SheetFace face, double kFactor)
        {
            // The input mesh is stored first, so every return that does not shift hands back the
            // input surface.
            var r = new NeutralLayerResult
            {
                ThicknessMm = thicknessMm,
                KFactor = kFactor,
                Face = face,
                Mesh = mesh,
            };
            if (mesh == null)
                return Fail(r, "không có lưới.");
            if (double.IsNaN(thicknessMm) || double.IsInfinity(thicknessMm) || thicknessMm < 0.0)
                return Fail(r, "bề dày phải ≥ 0.");
            if (double.IsNaN(kFactor) || kFactor < 0.0 || kFactor > 1.0)
                return Fail(r, "K-factor phải nằm trong [0, 1].");
            if (face != SheetFace.Middle && face != SheetFace.Outer && face != SheetFace.Inner)
                return Fail(r, "mặt đưa vào không hợp lệ.");
            // Corner normals are stored three per triangle, at index 3·t + k for corners A, B, C
            // in order, so any other count is rejected. A null array is allowed and switches the
            // bend measure to quadric fitting.
            if (cornerNormals != null && cornerNormals.Length != 3 * mesh.TriangleCount)
                return Fail(r, "số pháp tuyến góc không bằng 3 × số tam giác.");

            // Both areas start as the input area and stay equal on every path that returns without
            // shifting.
            r.InputAreaMm2 = r.LayerAreaMm2 = mesh.FinalArea();
            // With zero thickness the surface is its own neutral layer.
            if (thicknessMm == 0.0)
                return r;

            // This is the signed distance from the input face to the neutral layer, positive
            // toward the concave side. With t = 2 mm and K = 0.4, Outer gives 1.2 mm, Inner gives
            // −0.8 mm (toward the convex side) and Middle gives 0.2 mm; Middle with K = 0.5 gives
            // 0.
            r.OffsetTowardConcaveMm = face switch
            {
                SheetFace.Inner  => -kFactor * thicknessMm,
                SheetFace.Outer  => (1.0 - kFactor) * thicknessMm,
                _                => (0.5 - kFactor) * thicknessMm,
            };
            // The threshold scales with the thickness, so a rounding residue in (0.5 − K)·t is
            // treated as no offset.
            if (Math.Abs(r.OffsetTowardConcaveMm) <= 1e-12 * thicknessMm)
            {
                // input exactly the neutral surface: nothing to shift and nothing to check
                r.OffsetTowardConcaveMm = 0.0;
                return r;
            }

            // These are unnormalised cross products; each length is twice its triangle's area,
            // which the flip test below relies on.
            var faceN = FaceNormals(mesh);
            BendMeasure(mesh, cornerNormals, faceN, out double pos, out double neg);
            double bending = pos + neg;
            // The negated comparison also sends a NaN sum down this path.
            if (!(bending > 0.0))
                return r; // a (nearly) flat feature: one surface, every face is the neutral layer

            // a mixed surface is refused rather than offset: there is no single lateral direction,
            // so any offset would shrink one side while stretching the other
            r.MixedFraction = Math.Min(pos, neg) / bending;
            if (r.MixedFraction > MixedBendTolerance)
            {
                return Fail(r, string.Format(CultureInfo.CurrentCulture,
                    "mặt uốn về CẢ HAI phía ({0:0.#}% độ cong ngược dấu) nên không có mặt trong/mặt ngoài. Đưa vào MẶT GIỮA của tấm với K = 0,5, hoặc tách mặt thành các mảnh uốn một phía.",
                    100.0 * r.MixedFraction));
            }

            // Both bend measures count as positive a bend whose concave side lies along the node
            // normals. The dominant sign therefore turns the concave-side offset into a distance
            // along those normals, and a tie goes to +1.
            r.BendSign = pos >= neg ? +1 : -1;
            double offset = r.BendSign * r.OffsetTowardConcaveMm;
            // Shift returns one position per node; a node with no usable corner keeps its place.
            V3[] shifted = Shift(mesh, cornerNormals, faceN, offset, out int creaseNodes, out double maxShift);
            r.CreaseNodes = creaseNodes;
            r.MaxShiftMm = maxShift;

            // A non-finite position would corrupt the area sums and the result mesh, so it is
            // refused before any measuring.
            for (int i = 0; i < shifted.Length; i++)
                if (!Finite(shifted[i]))
                    return Fail(r, "dời nút ra toạ độ không hữu hạn.");

            // the thickness can exceed the concave radius; refuse rather than hand back a shell
            // that has folded through itself
            int flipped = 0;
            double area = 0.0;
            // A triangle counts as bad when its new normal no longer has a positive dot product
            // with the original one, or when its area drops below 5 % of the original. Degenerate
            // input triangles (a0 = 0) are never counted. The area is summed over all triangles
            // but only kept on success.
            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                var tri = mesh.Triangles[t];
                var after = (shifted[tri.B] - shifted[tri.A]).Cross(shifted[tri.C] - shifted[tri.A]);
                double a = 0.5 * after.Length;
                double a0 = 0.5 * faceN[t].Length;
                area += a;
                if (a0 > 0.0 && (after.Dot(faceN[t]) <= 0.0 || a < 0.05 * a0))
                    flipped++;
            }
            if (flipped > 0)
            {
                return Fail(r, string.Format(CultureInfo.CurrentCulture,
                    "bề dày quá lớn so với bán kính cong phía lõm — {0} tam giác của lớp trung hoà bị lật/bẹp (dời {1:0.###} mm). Kiểm tra bề dày, K-factor và mặt đưa vào.",
                    flipped, Math.Abs(offset)));
            }

            // On success the result carries the shifted nodes on the input triangle list, and
            // Attach receives the original nodes, the shifted nodes and those triangles.
            r.LayerAreaMm2 = area;
            r.Mesh = new TriMesh(shifted, mesh.Triangles);
            r.Shifted = true;
            r.Attach(mesh.Final, shifted, mesh.Triangles);
            return r;
        }

        /// <summary>
        /// Returns each triangle's (B − A) × (C − A) unnormalised: its direction follows the
        /// winding A, B, C and its length is twice the area.
        /// </summary>
        internal static V3[] FaceNormals(TriMesh mesh)
        {
            var n = new V3[mesh.TriangleCount];
            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                var tri = mesh.Triangles[t];
                n[t] = (mesh.Final[tri.B] - mesh.Final[tri.A]).Cross(mesh.Final[tri.C] - mesh.Final[tri.A]);
            }
            return n;
        }

        // ---- measuring which way the surface bends ---------------------------------------------
        //
        // With corner normals the bending is read off the turning of the normal along each edge
        // and across creased interior edges; without them a quadric is fitted to the two-ring of
        // each interior node.
        internal static void BendMeasure(TriMesh mesh, V3[] cornerNormals, V3[] faceNormals,
                                         out double positive, out double negative)
        {
            if (cornerNormals != null)
            {
                NormalBend(mesh, cornerNormals, faceNormals, out positive, out negative);
                return;
            }
            QuadricBend(mesh, faceNormals, out positive, out negative);
        }

        // the normal the surface carries at a corner; anything not finite or not near unit length
        // falls back to the face normal
        private static V3 CornerNormal(V3[] cornerNormals, int t, int k, V3 face)
        {
            // Index 3·t + k matches the corner order A, B, C used by the length check in Build;
            // the 0.5 floor also rejects a zero vector.
            var n = cornerNormals[3 * t + k];
            if (!Finite(n) || n.Length <= 0.5)
                return face;
            return n.Unit();
        }

        private static void NormalBend(TriMesh mesh, V3[] cornerNormals, V3[] faceNormals,
                                       out double positive, out double negative)
        {
            positive = 0.0;
            negative = 0.0;

            // a dihedral angle only counts as a bend when the corner normals on the two sides of
            // the edge differ by more than half a degree
            double flat = Math.Cos(0.5 * Math.PI / 180.0);

            // Keyed by the edge with its smaller node first. The value holds the first triangle on
            // the edge, that triangle's vertex opposite the edge, and its two corner normals in
            // key order, so a later triangle can be compared with it.
            var edges = new Dictionary<(int, int), (int T, int Opp, V3 Nt, V3 Nu)>();
            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                var tri = mesh.Triangles[t];
                var ids = new[] { tri.A, tri.B, tri.C };
                var nf = faceNormals[t].Unit();
                // A degenerate triangle, whose unit normal cannot reach length one, contributes
                // nothing.
                if (!(nf.Length > 0.5))
                    continue;
                for (int k = 0; k < 3; k++)
                {
                    int a = ids[k];
                    int b = ids[(k + 1) % 3];
                    int opp = ids[(k + 2) % 3];
                    var na = CornerNormal(cornerNormals, t, k, nf);
                    var nb = CornerNormal(cornerNormals, t, (k + 1) % 3, nf);

                    // always take this corner's own turn along the edge
                    var e = mesh.Final[b] - mesh.Final[a];
                    double l = e.Length;
                    // d is the normal's turn along the edge. On a sphere of radius R with outward
                    // normals, nb − na = e/R and so d = −l²/R, which is negative because the
                    // concave side lies against the normals. An interior edge gets this term from
                    // both of its triangles, since reversing the edge reverses both differences.
                    double d = -(nb - na).Dot(e);
                    if (l > 0.0 && Math.Abs(d) > 1e-9 * l)
                    {
                        if (d > 0.0) positive += d;
                        else negative -= d;
                    }

                    // This triangle's normals at the smaller and at the larger node, in the same
                    // order as stored for the first triangle.
                    var key = a < b ? (a, b) : (b, a);
                    var na2 = a < b ? na : nb;
                    var nb2 = a < b ? nb : na;
                    // An edge shared by more than two triangles is compared with its first
                    // triangle each time.
                    if (!edges.TryGetValue(key, out var first))
                    {
                        edges[key] = (t, opp, na2, nb2);
                        continue;
                    }
                    // On a smooth edge both corners agree with the first triangle's within half a
                    // degree, and the corner turns have already measured it.
                    if (first.Nt.Dot(na2) >= flat && first.Nu.Dot(nb2) >= flat)
                        continue;

                    var nt = faceNormals[first.T].Unit();
                    // d2 adds the height of each triangle's far vertex above the other triangle's
                    // plane, so it is positive when the fold closes toward the face normals, the
                    // same convention as the corner turns. A creased edge then adds its dihedral
                    // angle times its length.
                    double d2 = nt.Dot(mesh.Final[opp] - mesh.Final[a])
                              + nf.Dot(mesh.Final[first.Opp] - mesh.Final[a]);
                    double angle = Math.Atan2(nt.Cross(nf).Length, nt.Dot(nf));
                    if (nt.Length <= 0.5 || angle <= 1e-9 || d2 == 0.0)
                        continue;
                    if (d2 > 0.0) positive += angle * l;
                    else          negative += angle * l;
                }
            }
        }

        /// <summary>
        /// Fits z = c0·x² + c1·xy + c2·y² + c3·x + c4·y to each interior node's two-ring, in a
        /// frame around its vertex normal. The sign of c0 + c2, weighted by the node's area share,
        /// goes into positive or negative.
        /// </summary>
        private static void QuadricBend(TriMesh mesh, V3[] faceNormals, out double positive, out double negative)
        {
            positive = 0.0;
            negative = 0.0;
            int n = mesh.NodeCount;

            // neighbour lists, angle-weighted vertex normals and barycentric areas
            var ring = new HashSet<int>[n];
            var vertexNormal = new V3[n];
            var area = new double[n];
            var edgeUse = new Dictionary<(int, int), int>();
            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                var tri = mesh.Triangles[t];
                var ids = new[] { tri.A, tri.B, tri.C };
                var nt = faceNormals[t].Unit();
                // Each corner gets a third of the triangle's area: |faceN| / 2 / 3.
                double aTri = faceNormals[t].Length / 6.0;
                for (int k = 0; k < 3; k++)
                {
                    int a = ids[k];
                    int b = ids[(k + 1) % 3];
                    int c = ids[(k + 2) % 3];
                    ring[a] ??= new HashSet<int>();
                    ring[a].Add(b);
                    ring[a].Add(c);
                    var key = a < b ? (a, b) : (b, a);
                    // Each triangle counts each of its edges once, so an edge used only once lies
                    // on the border.
                    edgeUse[key] = edgeUse.TryGetValue(key, out int u) ? u + 1 : 1;

                    var u1 = mesh.Final[b] - mesh.Final[a];
                    var v1 = mesh.Final[c] - mesh.Final[a];
                    double ang = Math.Atan2(u1.Cross(v1).Length, u1.Dot(v1));
                    if (ang > 0.0 && nt.Length > 0.5)
                        vertexNormal[a] += ang * nt;
                    area[a] += aTri;
                }
            }

            // a node on the border has a one-sided neighbourhood, so no quadric is fitted there
            var onBoundary = new bool[n];
            foreach (var (key, count) in edgeUse)
                if (count == 1)
                {
                    onBoundary[key.Item1] = true;
                    onBoundary[key.Item2] = true;
                }

            var twoRing = new HashSet<int>();
            var h = new double[5, 5];
            var rhs = new double[5];
            for (int a = 0; a < n; a++)
            {
                if (onBoundary[a] || ring[a] == null)
                    continue;
                var unit = vertexNormal[a].Unit();
                if (!(unit.Length > 0.5))
                    continue;
                twoRing.Clear();
                foreach (int b in ring[a])
                {
                    twoRing.Add(b);
                    if (ring[b] != null)
                        foreach (int c in ring[b])
                            twoRing.Add(c);
                }
                twoRing.Remove(a);
                // Five unknowns need at least five neighbours, or the normal equations are
                // singular.
                if (twoRing.Count < 5)
                    continue;

                // The x axis is the seed unless the normal lies nearly along it. Gram–Schmidt and
                // a cross product then give the orthonormal frame e1, e2, unit.
                var tx = Math.Abs(unit.X) < 0.9 ? new V3(1, 0, 0) : new V3(0, 1, 0);
                var e1 = (tx - tx.Dot(unit) * unit).Unit();
                var e2 = unit.Cross(e1);
                // Coordinates are divided by the two-ring radius so they lie within [−1, 1] and
                // the entries of the normal equations stay of similar size.
                double size = 0.0;
                foreach (int b in twoRing)
                    size = Math.Max(size, (mesh.Final[b] - mesh.Final[a]).Length);
                if (!(size > 0.0))
                    continue;

                Array.Clear(h);
                Array.Clear(rhs);
                // Accumulates the least-squares normal equations H·c = rhs; SolveSmall leaves the
                // coefficients in rhs.
                foreach (int b in twoRing)
                {
                    var d = mesh.Final[b] - mesh.Final[a];
                    double x = d.Dot(e1) / size;
                    double y = d.Dot(e2) / size;
                    double z = d.Dot(unit) / size;
                    double[] basis = { x * x, x * y, y * y, x, y };
                    for (int i = 0; i < 5; i++)
                    {
                        rhs[i] += basis[i] * z;
                        for (int j = 0; j < 5; j++)
                            h[i, j] += basis[i] * basis[j];
                    }
                }

                if (!SolveSmall(h, rhs, 5))
                    continue;

                // c0 + c2 is half the Laplacian of the fit at the node, and a positive value means
                // the fit rises toward the vertex normal. Dividing by size turns the scaled
                // curvature back into mesh units before it is weighted by area.
                double kxx = rhs[0] + rhs[2];
                if (!(Math.Abs(kxx) > 1e-9))
                    continue;
                double cost = Math.Abs(kxx) / size * area[a];
                if (kxx > 0.0) positive += cost;
                else           negative += cost;
            }
        }

        // Gaussian elimination with partial pivoting on a small square system, in place
        private static bool SolveSmall(double[,] a, double[] b, int n)
        {
            // Scale for the relative pivot threshold; an all-zero or NaN matrix is refused at
            // once.
            double scale = 0.0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    scale = Math.Max(scale, Math.Abs(a[i, j]));
            if (!(scale > 0.0))
                return false;
            for (int col = 0; col < n; col++)
            {
                int pivot = col;
                for (int row = col + 1; row < n; row++)
                    if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col]))
                        pivot = row;
                // A pivot at or below 1e-12 of the largest entry counts as singular, and the
                // caller skips this node.
                if (!(Math.Abs(a[pivot, col]) > 1e-12 * scale))
                    return false;
                if (pivot != col)
                {
                    for (int j = 0; j < n; j++)
                        (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
                    (b[col], b[pivot]) = (b[pivot], b[col]);
                }
                for (int row = col + 1; row < n; row++)
                {
                    double f = a[row, col] / a[col, col];
                    if (f == 0.0)
                        continue;
                    for (int j = col; j < n; j++)
                        a[row, j] -= f * a[col, j];
                    b[row] -= f * b[col];
                }
            }
            // Back substitution overwrites b with the solution, while a stays upper triangular.
            for (int row = n - 1; row >= 0; row--)
            {
                double s = b[row];
                for (int j = row + 1; j < n; j++)
                    s -= a[row, j] * b[j];
                b[row] = s / a[row, row];
            }
            return true;
        }

        // ---- the shift: a vertex normal fitted to the surface ---------------------------------
        //
        // Each node accumulates its corner normals weighted by corner angle: P = Σ w n nᵀ and
        // B = Σ w n. The node moves by d·m₀ (m₀ the normalised B) plus the minimum-norm correction
        // solving P·x = d·B − P·(d·m₀); a node whose fan holds a normal further than the crease
        // angle from m₀ is counted as a crease node.
        internal static V3[] Shift(TriMesh mesh, V3[] cornerNormals, V3[] faceNormals, double d,
                                   out int creaseNodes, out double maxShift)
        {
            int n = mesh.NodeCount;

            var pSum = new double[n, 6]; // symmetric 3×3: xx xy xz yy yz zz
            var bSum = new V3[n];
            var weightSum = new double[n];
            var near = new List<V3>[n];
            // Corners with zero angle or no usable normal are skipped, so a node touched only by
            // such corners keeps its position.
            for (int t = 0; t < mesh.TriangleCount; t++)
            {
                var tri = mesh.Triangles[t];
                var ids = new[] { tri.A, tri.B, tri.C };
                var nf = faceNormals[t].Unit();
                for (int k = 0; k < 3; k++)
                {
                    int a = ids[k];
                    var e1 = mesh.Final[ids[(k + 1) % 3]] - mesh.Final[a];
                    var e2 = mesh.Final[ids[(k + 2) % 3]] - mesh.Final[a];
                    var cross = e1.Cross(e2);
                    // The corner angle is the weight w.
                    double angle = Math.Atan2(cross.Length, e1.Dot(e2));
                    // Falls back to the face normal when the corner normal is missing, non-finite
                    // or too short.
                    V3 ni = nf;
                    if (cornerNormals != null)
                    {
                        var ncorner = cornerNormals[3 * t + k];
                        if (Finite(ncorner) && ncorner.Length > 0.5)
                            ni = ncorner.Unit();
                    }
                    if (!Finite(ni) || ni.Length < 0.5 || !(angle > 0.0))
                        continue;
                    pSum[a, 0] += angle * ni.X * ni.X;
                    pSum[a, 1] += angle * ni.X * ni.Y;
                    pSum[a, 2] += angle * ni.X * ni.Z;
                    pSum[a, 3] += angle * ni.Y * ni.Y;
                    pSum[a, 4] += angle * ni.Y * ni.Z;
                    pSum[a, 5] += angle * ni.Z * ni.Z;
                    bSum[a] += angle * ni;
                    weightSum[a] += angle;
                    (near[a] ??= new List<V3>()).Add(ni);
                }
            }

            // a node whose fan holds a normal turned further than the crease angle from the
            // mean normal is a crease
            double cosCrease = Math.Cos(CreaseAngleDeg * Math.PI / 180.0);
            var shifted = new V3[n];
            creaseNodes = 0;
            maxShift = 0.0;
            for (int a = 0; a < n; a++)
            {
                if (!(weightSum[a] > 0.0))
                {
                    shifted[a] = mesh.Final[a];
                    continue;
                }

                // m₀ is the angle-weighted mean normal; a node with a non-finite m₀ is left in
                // place.
                var m0 = bSum[a].Unit();
                if (!Finite(m0))
                {
                    shifted[a] = mesh.Final[a];
                    continue;
                }

                bool crease = false;
                foreach (var nl in near[a])
                    if (nl.Dot(m0) < cosCrease)
                    {
                        crease = true;
                        break;
                    }
                if (crease)
                    creaseNodes++;

                // The move x solves P·x = d·B, the normal equations of Σ w (n·x − d)², written as
                // d·m₀ plus a minimum-norm correction. On a flat fan every n equals m₀, the
                // correction is zero and the node moves exactly d. At a 90° fold with equally
                // weighted normals (1,0,0) and (0,1,0), the correction is (d − d/√2)(1,1,0) and
                // the move is (d, d, 0). That move has length d·√2 and keeps both offset faces at
                // distance d.
                var sProj = new[] { pSum[a, 0], pSum[a, 1], pSum[a, 2], pSum[a, 3], pSum[a, 4], pSum[a, 5] };
                var offsetDir = d * m0;
                var rhs = d * bSum[a] - Multiply(sProj, offsetDir);
                var move = offsetDir + PseudoSolve(sProj, rhs);
                // A non-finite correction falls back to the plain shift along m₀.
                if (!Finite(move))
                    move = offsetDir;

                shifted[a] = mesh.Final[a] + move;
                maxShift = Math.Max(maxShift, move.Length);
            }
            return shifted;
        }

        /// <summary>
        /// Multiplies the packed symmetric matrix (xx xy xz yy yz zz) by a vector.
        /// </summary>
        private static V3 Multiply(double[] s, V3 v) => new V3(
            s[0] * v.X + s[1] * v.Y + s[2] * v.Z,
            s[1] * v.X + s[3] * v.Y + s[4] * v.Z,
            s[2] * v.X + s[4] * v.Y + s[5] * v.Z);

        // cyclic Jacobi eigen-decomposition of a symmetric 3×3 matrix, then the minimum-norm
        // solution of s·m = r (near-zero eigenvalues are dropped).
        private static V3 PseudoSolve(double[] s, V3 r)
        {
            // The packed matrix is unpacked in full. v starts as the identity and collects the
            // rotations, so its columns end as eigenvectors and the diagonal of a holds the
            // eigenvalues.
            var a = new double[,] { { s[0], s[1], s[2] }, { s[1], s[3], s[4] }, { s[2], s[4], s[5] } };
            var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            // Runs at most 32 sweeps and stops early once the off-diagonal squares fall below
            // 1e-30 of the diagonal squares.
            for (int sweep = 0; sweep < 32; sweep++)
            {
                double off = a[0, 1] * a[0, 1] + a[0, 2] * a[0, 2] + a[1, 2] * a[1, 2];
                double diag = a[0, 0] * a[0, 0] + a[1, 1] * a[1, 1] + a[2, 2] * a[2, 2];
                if (!(off > 1e-30 * diag))
                    break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0.0)
                            continue;
                        double tau = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
                        // Takes the smaller root of t² + 2τt − 1 = 0, which keeps the rotation
                        // within 45°; τ = 0 gets sign +1 so equal diagonal entries still rotate.
                        double tt = Math.Sign(tau == 0.0 ? 1.0 : tau) / (Math.Abs(tau) + Math.Sqrt(tau * tau + 1.0));
                        double c = 1.0 / Math.Sqrt(tt * tt + 1.0);
                        double ss = tt * c;
                        // Each rotation is applied to the columns and then the rows of a, and to
                        // the columns of v.
                        for (int i = 0; i < 3; i++)
                        {
                            double aip = a[i, p], aiq = a[i, q];
                            a[i, p] = c * aip - ss * aiq;
                            a[i, q] = ss * aip + c * aiq;
                        }
                        for (int j = 0; j < 3; j++)
                        {
                            double apj = a[p, j], aqj = a[q, j];
                            a[p, j] = c * apj - ss * aqj;
                            a[q, j] = ss * apj + c * aqj;
                        }
                        for (int i = 0; i < 3; i++)
                        {
                            double vip = v[i, p], viq = v[i, q];
                            v[i, p] = c * vip - ss * viq;
                            v[i, q] = ss * vip + c * viq;
                        }
                    }
            }
            // P is a sum of w·n·nᵀ with positive w, so in exact arithmetic its eigenvalues are not
            // negative; a zero peak returns no correction.
            double peak = Math.Max(a[0, 0], Math.Max(a[1, 1], a[2, 2]));
            if (!(peak > 0.0))
                return new V3(0, 0, 0);
            double rx = 0.0, ry = 0.0, rz = 0.0;
            for (int k = 0; k < 3; k++)
            {
                double lam = a[k, k];
                // Directions whose eigenvalue is below 1e-9 of the largest are dropped, such as
                // the fold line in the 90° case. Dropping them gives the minimum-norm solution.
                if (!(lam > 1e-9 * peak))
                    continue;
                double coef = (v[0, k] * r.X + v[1, k] * r.Y + v[2, k] * r.Z) / lam;
                rx += coef * v[0, k];
                ry += coef * v[1, k];
                rz += coef * v[2, k];
            }
            return new V3(rx, ry, rz);
        }

        /// <summary>
        /// Solves p − a = v·(b − a) + w·(c − a) by least squares in the triangle's plane, with u =
        /// 1 − v − w. p = a gives (1, 0, 0) and p = b gives (0, 1, 0); a degenerate triangle
        /// returns (1, 0, 0).
        /// </summary>
        internal static void Barycentric(V3 a, V3 b, V3 c, V3 p, out double u, out double v, out double w)
        {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            double d00 = ab.Dot(ab);
            double d01 = ab.Dot(ac);
            double d11 = ac.Dot(ac);
            double d20 = ap.Dot(ab);
            double d21 = ap.Dot(ac);
            double denom = d00 * d11 - d01 * d01;
            if (!(Math.Abs(denom) > 0.0))
            {
                u = 1.0;
                v = 0.0;
                w = 0.0;
                return;
            }
            v = (d11 * d20 - d01 * d21) / denom;
            w = (d00 * d21 - d01 * d20) / denom;
            u = 1.0 - v - w;
        }

        private static bool Finite(V3 p) =>
            !double.IsNaN(p.X) && !double.IsInfinity(p.X) &&
            !double.IsNaN(p.Y) && !double.IsInfinity(p.Y) &&
            !double.IsNaN(p.Z) && !double.IsInfinity(p.Z);

        /// <summary>
        /// Marks the result as a refusal with its reason and clears Shifted; other fields keep what
        /// was set before the failure.
        /// </summary>
        private static NeutralLayerResult Fail(NeutralLayerResult r, string why)
        {
            r.Ok = false;
            r.Failure = why;
            r.Shifted = false;
            return r;
        }
    }
}
