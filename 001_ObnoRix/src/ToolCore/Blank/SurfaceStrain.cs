/*
 * Estimates bending strains on the two faces of a triangulated sheet from its final 3D shape and
 * its flat blank. For each triangle it builds a basis in the deformed triangle's plane, gets the
 * in-plane deformation gradient from Cst.DeformationGradient, and fits a second-fundamental-form
 * tensor from unit normals at the three corners. Those normals are either shared node normals from
 * NodeNormals or caller-supplied corner normals, three per triangle in A, B, C order. Compute
 * offsets that tensor by ±t/2 and combines it with the gradient in Fiber to get log principal
 * strains per face, counting elements that fail the forming-limit curve only at a face. Curvatures
 * instead returns principal curvatures with their directions mapped back onto the flat blank.
 */
using System;

namespace ToolCore.Blank;

/// <summary>Kết quả phân tích uốn bề mặt.</summary>
public sealed class SurfaceStrainResult
{
    /// <summary>
    /// Largest thickness times largest absolute principal curvature over all triangles; it starts
    /// at 0 and Compute only raises it, so a flat or fully skipped mesh reports 0 rather than NaN.
    /// </summary>
    public double MaxThicknessOverRadius;
    /// <summary>
    /// Only counted when Compute is given a forming-limit curve.
    /// </summary>
    public int SurfaceOnlyFailCount;
    /// <summary>
    /// Triangles where half the thickness times the largest absolute curvature is at least 1.
    /// </summary>
    public int InvalidFiberCount;

    public string Summary()
    {
        var c = System.Globalization.CultureInfo.CurrentCulture;
        // TopMajor is empty for a default-built result or when Compute ran on a mesh with no
        // triangles.
        if (TopMajor.Length == 0) return "Uốn      : —";

        // Strains are logarithmic and are multiplied by 100 for the percent figures.
        var text = string.Format(c,
            "Uốn      : t/R lớn nhất {0:0.###} · ε₁ mặt +n {1:0.#}% · mặt −n {2:0.#}% (lớp giữa {3:0.#}%)",
            MaxThicknessOverRadius, 100 * MaxTopMajor, 100 * MaxBottomMajor, 100 * MaxMidMajor);

        if (SurfaceOnlyFailCount > 0)
            text += string.Format(c, " · {0} phần tử vượt FLC CHỈ ở mặt", SurfaceOnlyFailCount);
        if (InvalidFiberCount > 0)
            text += string.Format(c, " · {0} phần tử có t/2 ≥ bán kính cong", InvalidFiberCount);

        return text;
    }

    /// <summary>
    /// Per-triangle arrays indexed like blank.Triangles. NaN marks a triangle whose gradient
    /// failed, whose thickness was not positive, or whose offset fiber made K or G·Gᵀ non-positive.
    /// </summary>
    public double[] TopMajor = System.Array.Empty<double>();
    public double[] TopMinor = System.Array.Empty<double>();
    public double[] BottomMajor = System.Array.Empty<double>();
    public double[] BottomMinor = System.Array.Empty<double>();
    public double[] ThicknessOverRadius = System.Array.Empty<double>();
    /// <summary>
    /// The maxima stay NaN when no triangle produced a finite value.
    /// </summary>
    public double MaxTopMajor = double.NaN;
    public double MaxBottomMajor = double.NaN;
    public double MaxMidMajor = double.NaN;
}

/// <summary>
/// Biến dạng uốn ở hai mặt tấm: từ độ cong mặt giữa (tenxơ dạng thứ hai theo pháp tuyến nút hoặc
/// pháp tuyến góc) và gradien biến dạng CST, tính biến dạng chính logarit ở thớ ±t/2.
/// </summary>
public static class SurfaceStrain
{
    /// <summary>Độ cong ở MẶT GIỮA từng tam giác, trên mặt phẳng tiếp tuyến BIẾN DẠNG địa phương.</summary>
    public static TriangleCurvature[] Curvatures(BlankResult blank, V3[]? cornerNormals = null)
    {
        // Returns one entry per triangle. An entry stays at its default, with Valid false, when
        // the gradient, its determinant or a mapped direction is degenerate.
        if (blank == null) throw new ArgumentNullException(nameof(blank));

        int tris = blank.Triangles.Length;
        // Corner normals are read at 3e, 3e+1 and 3e+2 for corners A, B and C of triangle e.
        if (cornerNormals != null && cornerNormals.Length != 3 * tris)
            throw new ArgumentException("Số pháp tuyến góc phải bằng 3 × số tam giác.", nameof(cornerNormals));

        var curvatures = new TriangleCurvature[tris];
        var x = blank.FinalNodes;
        var flat = blank.FlatNodes;
        // Node normals are built only when no corner normals are supplied; otherwise an empty
        // array stands in and is never indexed.
        var nodeN = cornerNormals == null ? SurfaceStrain.NodeNormals(x, blank.Triangles) : System.Array.Empty<V3>();

        for (int e = 0; e < tris; e++)
        {
            var t = blank.Triangles[e];
            var p0 = x[t.A]; var p1 = x[t.B]; var p2 = x[t.C];
            var edge1 = p1 - p0; var edge2 = p2 - p0;
            // ex runs along the first edge, normal comes from the edge cross product, and ey =
            // normal × ex completes a right-handed basis in the triangle's plane.
            var ex = edge1.Unit(); var normal = edge1.Cross(edge2).Unit(); var ey = normal.Cross(ex);

            // By default corner 0 sits at the origin and the other corners are edges projected
            // onto (ex, ey); FinalLocal, when set, overrides these coordinates.
            var c0 = new V2(0, 0); var c1 = new V2(edge1.Dot(ex), edge1.Dot(ey)); var c2 = new V2(edge2.Dot(ex), edge2.Dot(ey));
            if (blank.FinalLocal != null) { c0 = blank.FinalLocal[3 * e]; c1 = blank.FinalLocal[3 * e + 1]; c2 = blank.FinalLocal[3 * e + 2]; }

            if (!Cst.DeformationGradient(flat[t.A], flat[t.B], flat[t.C], c0, c1, c2,
                out double f11, out double f12, out double f21, out double f22))
            { continue; }

            V3 u0, u1, u2;
            if (cornerNormals != null) { u0 = cornerNormals[3 * e]; u1 = cornerNormals[3 * e + 1]; u2 = cornerNormals[3 * e + 2]; }
            else { u0 = nodeN[t.A]; u1 = nodeN[t.B]; u2 = nodeN[t.C]; }

            // Tenxơ dạng thứ hai, chiếu lên cơ sở địa phương.
            SurfaceStrain.ShapeOperator(p0, p1, p2, u0, u1, u2, ex, ey, out double h11, out double h12, out double h22);

            // Trị riêng của tenxơ dạng thứ hai.
            double a = 0.5 * (h11 - h22), b = 0.5 * (h11 + h22);
            // Eigenvalues of the symmetric 2×2 tensor are the mean b plus or minus the radius r.
            // For example, h11=0.02, h12=0, h22=0 gives a=0.01, b=0.01, r=0.01, so major=0.02,
            // minor=0 and thetaR=0.
            double r = Math.Sqrt(a * a + h12 * h12);
            double major = b + r, minor = b - r;
            // thetaR is the angle, measured from ex, of the eigenvector belonging to major.
            double thetaR = 0.5 * Math.Atan2(2 * h12, h11 - h22);

            var rulingLocal = new V2(Math.Cos(thetaR), Math.Sin(thetaR));
            var bendLocal = new V2(-rulingLocal.Y, rulingLocal.X);

            // KMax takes whichever eigenvalue has the larger magnitude. For example, major=0.001
            // and minor=-0.03 make ok false, so KMax=-0.03 and the two directions are exchanged.
            bool ok = Math.Abs(major) >= Math.Abs(minor);
            var rulingArea = ok ? rulingLocal : bendLocal;
            var bendArea = ok ? bendLocal : rulingLocal;

            double det = f11 * f22 - f12 * f21;
            // This test also rejects a NaN determinant.
            if (!(Math.Abs(det) > 0))
            { continue; }

            // Applies F⁻¹ through the 2×2 adjugate divided by det, taking a direction in the
            // deformed local plane back onto the flat blank.
            V2 Inverse(V2 cp) => new((f22 * cp.X - f12 * cp.Y) / det, (-f21 * cp.X + f11 * cp.Y) / det);
            var rulingFlat = Inverse(bendArea);
            var bendFlat = Inverse(rulingArea);
            // Each mapped direction is normalised; a zero or NaN length skips the triangle.
            double rLen = rulingFlat.Length; if (!(rLen > 0)) continue;
            double bLen = bendFlat.Length; if (!(bLen > 0)) continue;

            curvatures[e] = new TriangleCurvature
            {
                KMax = ok ? major : minor,
                KMin = ok ? minor : major,
                RulingFlat = new V2(rulingFlat.X / rLen, rulingFlat.Y / rLen),
                BendFlat   = new V2(bendFlat.X / bLen, bendFlat.Y / bLen),
                Valid = true
            };
        }
        return curvatures;
    }

    /// <summary>Phân tích uốn đầy đủ. <paramref name="flc"/> xác định FAIL chỉ-ở-mặt.</summary>
    public static SurfaceStrainResult Compute(
        BlankResult blank, FormingLimitCurve? flc = null, V3[]? cornerNormals = null, double thicknessMm = double.NaN)
    {
        // Computes face strains, curvature ratios and running maxima in one pass. The arrays are
        // allocated before the empty-mesh return, so Summary then sees length 0.
        if (blank == null) throw new ArgumentNullException(nameof(blank));

        int n = blank.Triangles.Length;
        var r = new SurfaceStrainResult
        {
            TopMajor = new double[n], TopMinor = new double[n],
            BottomMajor = new double[n], BottomMinor = new double[n],
            ThicknessOverRadius = new double[n]
        };
        if (n == 0) return r;

        if (cornerNormals != null && cornerNormals.Length != 3 * n)
            throw new ArgumentException("Số pháp tuyến góc phải bằng 3 × số tam giác.", nameof(cornerNormals));

        var x = blank.FinalNodes;
        var flat = blank.FlatNodes;
        var nodeN = cornerNormals == null ? SurfaceStrain.NodeNormals(x, blank.Triangles) : System.Array.Empty<V3>();

        double maxTop = double.NegativeInfinity;
        double maxBottom = double.NegativeInfinity;
        double maxMid = double.NegativeInfinity;

        for (int e = 0; e < n; e++)
        {
            var t = blank.Triangles[e];
            var p0 = x[t.A]; var p1 = x[t.B]; var p2 = x[t.C];
            var edge1 = p1 - p0; var edge2 = p2 - p0;
            var ex = edge1.Unit(); var normal = edge1.Cross(edge2).Unit(); var ey = normal.Cross(ex);

            var c0 = new V2(0, 0); var c1 = new V2(edge1.Dot(ex), edge1.Dot(ey)); var c2 = new V2(edge2.Dot(ex), edge2.Dot(ey));
            if (blank.FinalLocal != null) { c0 = blank.FinalLocal[3 * e]; c1 = blank.FinalLocal[3 * e + 1]; c2 = blank.FinalLocal[3 * e + 2]; }

            // An explicit thicknessMm applies to every triangle. Otherwise each element's own
            // strain thickness is used, or NaN when Elements is shorter than Triangles, which then
            // fails the th > 0 test.
            double th = double.IsNaN(thicknessMm) ? (e < blank.Elements.Length ? blank.Elements[e].Strain.ThicknessMm : double.NaN) : thicknessMm;

            if (!Cst.DeformationGradient(flat[t.A], flat[t.B], flat[t.C], c0, c1, c2,
                out double f11, out double f12, out double f21, out double f22) || !(th > 0))
            {
                // ThicknessOverRadius keeps its 0 for a skipped triangle.
                r.TopMajor[e] = r.TopMinor[e] = r.BottomMajor[e] = r.BottomMinor[e] = double.NaN;
                continue;
            }

            // Pháp tuyến mặt GIỮA tại ba nút.
            V3 n0, n1, n2;
            if (cornerNormals != null) { n0 = cornerNormals[3 * e]; n1 = cornerNormals[3 * e + 1]; n2 = cornerNormals[3 * e + 2]; }
            else { n0 = nodeN[t.A]; n1 = nodeN[t.B]; n2 = nodeN[t.C]; }

            // Tenxơ dạng thứ hai, chiếu lên cơ sở địa phương.
            SurfaceStrain.ShapeOperator(p0, p1, p2, n0, n1, n2, ex, ey, out double s11, out double s12, out double s22);

            // For example, th=1 mm and k1=0.25, k2=-0.05 per mm give kMax=0.25 and t/R=0.25.
            PrincipalCurvatures(s11, s12, s22, out double k1, out double k2);
            double kMax = Math.Max(Math.Abs(k1), Math.Abs(k2));
            r.ThicknessOverRadius[e] = th * kMax;
            r.MaxThicknessOverRadius = Math.Max(r.MaxThicknessOverRadius, r.ThicknessOverRadius[e]);

            // t/2·κ ≥ 1 ⟺ t ≥ 2·R: bán kính cong không lớn hơn nửa bề dày, thớ trong chạm tâm cong.
            if (0.5 * th * kMax >= 1) r.InvalidFiberCount++;

            // Hai mặt lấy từ CÙNG một gradien CST; chỉ z·κ đổi dấu.
            Fiber(f11, f12, f21, f22, s11, s12, s22, +0.5 * th, out r.TopMajor[e], out r.TopMinor[e]);
            // The bottom face uses the negated offset, so which face is convex depends on the
            // normals' orientation.
            Fiber(f11, f12, f21, f22, s11, s12, s22, -0.5 * th, out r.BottomMajor[e], out r.BottomMinor[e]);

            // Zero curvature and zero offset reduce Fiber to the pure membrane strain of F, which
            // serves as the mid-layer reference.
            Fiber(f11, f12, f21, f22, 0, 0, 0, 0, out double mid, out double midMinor);

            // Only finite values enter the maxima; NegativeInfinity serves as the starting value.
            if (Finite(r.TopMajor[e])) maxTop = Math.Max(maxTop, r.TopMajor[e]);
            if (Finite(r.BottomMajor[e])) maxBottom = Math.Max(maxBottom, r.BottomMajor[e]);
            if (Finite(mid)) maxMid = Math.Max(maxMid, mid);

            if (flc != null && Finite(mid))
            {
                bool midFail = flc.Evaluate(mid, midMinor).Zone == FormingZone.Fail;
                bool topFail = Finite(r.TopMajor[e]) && flc.Evaluate(r.TopMajor[e], r.TopMinor[e]).Zone == FormingZone.Fail;
                bool bottomFail = Finite(r.BottomMajor[e]) && flc.Evaluate(r.BottomMajor[e], r.BottomMinor[e]).Zone == FormingZone.Fail;

                // A triangle counts only when the mid layer passes the curve but at least one face
                // lands in the Fail zone.
                if (!midFail && (topFail || bottomFail)) r.SurfaceOnlyFailCount++;
            }
        }

        // A maximum still at NegativeInfinity means no finite value was seen, so it is reported as
        // NaN.
        r.MaxTopMajor = double.IsNegativeInfinity(maxTop) ? double.NaN : maxTop;
        r.MaxBottomMajor = double.IsNegativeInfinity(maxBottom) ? double.NaN : maxBottom;
        r.MaxMidMajor = double.IsNegativeInfinity(maxMid) ? double.NaN : maxMid;
        return r;
    }

    /// <summary>
    /// Biến dạng chính logarit của thớ cách mặt giữa z, trên CÙNG mặt phẳng tiếp tuyến địa phương
    /// và dùng lại F đồng phẳng của <see cref="Compute"/>.
    /// </summary>
    private static void Fiber(
        double f11, double f12, double f21, double f22,
        double s11, double s12, double s22, double z,
        out double major, out double minor)
    {
        // K = I + z·S stretches a fiber at offset z relative to the mid-surface. For example,
        // s11=0.1 and z=0.5 give k11=1.05, which is 5% extra stretch along ex.
        double k11 = 1 + z * s11;
        double k12 = z * s12;
        double k21 = z * s12;
        double k22 = 1 + z * s22;

        // z vượt bán kính cong: thớ đi qua tâm cong, K mất khả nghịch.
        if (k11 * k22 - k12 * k21 <= 0) { major = minor = double.NaN; return; }

        // G = K·F.
        double g11 = k11 * f11 + k12 * f21;
        // The products are formed in K·F order, so K acts in the deformed local plane.
        double g12 = k11 * f12 + k12 * f22;
        double g21 = k21 * f11 + k22 * f21;
        double g22 = k21 * f12 + k22 * f22;

        // G·Gᵀ.
        double p = g11 * g11 + g12 * g12;
        // The eigenvalues of G·Gᵀ are the squared principal stretches.
        double q = g11 * g21 + g12 * g22;
        double rr = g21 * g21 + g22 * g22;

        double trace = p + rr;
        // Clamping at zero stops a slightly negative discriminant from rounding from producing
        // NaN.
        double disc = Math.Sqrt(Math.Max((p - rr) * (p - rr) + 4 * q * q, 0));

        double lambda1 = 0.5 * (trace + disc);
        double lambda2 = 0.5 * (trace - disc);
        // A non-positive or NaN smaller eigenvalue has no real logarithm, so both strains are set
        // to NaN.
        if (!(lambda2 > 0)) { major = minor = double.NaN; return; }

        // Half the log of a squared stretch is the log strain. For example, lambda1=1.21 gives
        // major=ln 1.1≈0.0953.
        major = 0.5 * Math.Log(lambda1);
        minor = 0.5 * Math.Log(lambda2);
    }

    /// <summary>
    /// Tenxơ dạng thứ hai của tam giác trên cơ sở (e1, e2), khớp bình phương tối thiểu theo độ biến thiên
    /// pháp tuyến đơn vị dọc ba cạnh.
    /// </summary>
    internal static void ShapeOperator(
        V3 x1, V3 x2, V3 x3, V3 n1, V3 n2, V3 n3, V3 e1, V3 e2,
        out double s11, out double s12, out double s22)
    {
        // Least-squares fit of a symmetric S with dn ≈ S·d along the three edges. Each edge
        // contributes da ≈ s11·a + s12·b and db ≈ s12·a + s22·b, and the m and r sums are the
        // resulting normal equations. The first row has no s22 term, so m13 stays 0.
        double m11 = 0, m12 = 0, m13 = 0, m22 = 0, m23 = 0, m33 = 0, r1 = 0, r2 = 0, r3 = 0;

        void Edge(V3 xa, V3 xb, V3 na, V3 nb)
        {
            var d = xb - xa; var dn = nb - na;
            double a = d.Dot(e1), b = d.Dot(e2), da = dn.Dot(e1), db = dn.Dot(e2);

            m11 += a * a; m12 += a * b; m22 += b * b + a * a;
            m23 += a * b; m33 += b * b;
            r1 += a * da; r2 += b * da + a * db; r3 += b * db;
        }

        // Normals are normalised before differencing, so dn reflects only the change in direction.
        Edge(x1, x2, n1.Unit(), n2.Unit());
        Edge(x2, x3, n2.Unit(), n3.Unit());
        Edge(x3, x1, n3.Unit(), n1.Unit());

        // Cofactors of the symmetric 3×3 system. The determinant is expanded along the first row,
        // and the solution is adjugate times right-hand side over det.
        double c00 = m22 * m33 - m23 * m23; double c01 = m13 * m23 - m12 * m33; double c02 = m12 * m23 - m13 * m22;
        double det = m11 * c00 + m12 * c01 + m13 * c02;
        // A singular system, such as one from a degenerate triangle, yields zero curvature.
        if (!(Math.Abs(det) > 1e-300)) { s11 = s12 = s22 = 0; return; }

        double c11 = m11 * m33 - m13 * m13; double c12 = m12 * m13 - m11 * m23;
        double c22 = m11 * m22 - m12 * m12;
        s11 = (c00 * r1 + c01 * r2 + c02 * r3) / det;
        s12 = (c01 * r1 + c11 * r2 + c12 * r3) / det;
        s22 = (c02 * r1 + c12 * r2 + c22 * r3) / det;
    }

    /// <summary>
    /// Gives the eigenvalues of the symmetric tensor, with k1 ≥ k2. For example, s11=0.1, s12=0,
    /// s22=-0.1 give k1=0.1 and k2=-0.1.
    /// </summary>
    private static void PrincipalCurvatures(double s11, double s12, double s22, out double k1, out double k2)
    {
        double a = 0.5 * (s11 + s22), b = 0.5 * (s11 - s22);
        double r = Math.Sqrt(b * b + s12 * s12);
        k1 = a + r; k2 = a - r;
    }

    internal static V3[] NodeNormals(V3[] x, Tri[] triangles)
    {
        var accumulated = new V3[x.Length];

        foreach (var triangle in triangles)
        {
            // The unnormalised cross product has length twice the triangle area, so larger faces
            // weigh more in each node's sum.
            var normal = (x[triangle.B] - x[triangle.A]).Cross(x[triangle.C] - x[triangle.A]);
            accumulated[triangle.A] = accumulated[triangle.A] + normal;
            accumulated[triangle.B] = accumulated[triangle.B] + normal;
            accumulated[triangle.C] = accumulated[triangle.C] + normal;
        }

        for (int i = 0; i < accumulated.Length; i++)
            accumulated[i] = accumulated[i].Unit();

        return accumulated;
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
}
