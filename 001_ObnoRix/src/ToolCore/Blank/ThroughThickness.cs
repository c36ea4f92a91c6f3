/*
 * Precomputes each triangle's second fundamental form for a TriMesh through
 * SurfaceStrain.ShapeOperator, using corner or node normals, and then integrates a caller-supplied
 * work function through the thickness. Create validates the inputs and refuses meshes where t₀
 * times the largest absolute principal curvature reaches 1. Given a triangle's in-plane gradient,
 * MeanWork first places the neutral fiber with NeutralZeta. It then splits each side into Breaks
 * segments that grow from the neutral fiber outward, and applies GaussUnit points on every
 * segment. UntangleReport is a separate plain record of counts and areas.
 */
using System;
using System.Text.Json.Serialization;

namespace ToolCore.Blank;

/// <summary>
/// Uốn trong thế năng: tích phân công biến dạng qua bề dày, chia đoạn về phía thớ trung hoà
/// và dùng điểm Gauss trên từng đoạn.
/// </summary>
public sealed class ThroughThickness
{
    public const int DefaultPointsPerSegment = 3;
    public const double MaximumThicknessCurvature = 1.0;
    /// <summary>
    /// The neutral-fiber offset is smoothly held below this fraction of the half thickness.
    /// </summary>
    internal const double NeutralLimit = 0.9;

    /// <summary>
    /// Per-triangle second-form components, each in that triangle's own local basis.
    /// </summary>
    internal readonly double[] S11;
    internal readonly double[] S12;
    internal readonly double[] S22;
    /// <summary>
    /// Qss is the curvature's quadratic form under the C weighting and is used as a denominator in
    /// NeutralZeta.
    /// </summary>
    internal readonly double[] Qss;
    /// <summary>
    /// C = r̄/(1+r̄); for example, r̄=1 gives C=0.5.
    /// </summary>
    internal readonly double C;
    /// <summary>
    /// Gauss points and weights on [0, 1], reused for every segment.
    /// </summary>
    internal readonly double[] Unit;
    internal readonly double[] UnitWeight;

    public int PointsPerSegment { get; }

    /// <summary>
    /// Two sides × four segments × points; the default 3 points give 24.
    /// </summary>
    public int LayerCount => 2 * (Breaks.Length - 1) * PointsPerSegment;

    public double MaxThicknessCurvature { get; }

    private ThroughThickness(double[] s11, double[] s12, double[] s22, double c, int points, double maxTk)
    {
        S11 = s11;
        S12 = s12;
        S22 = s22;
        C = c;
        PointsPerSegment = points;
        MaxThicknessCurvature = maxTk;
        GaussUnit(points, out Unit, out UnitWeight);

        Qss = new double[s11.Length];
        for (int e = 0; e < s11.Length; e++)
        {
            double trace = s11[e] + s22[e];
            // For example, s11=0.1, s12=s22=0 and c=0.5 give 0.5·0.01 + 0.5·0.01 = 0.01.
            Qss[e] = (1 - c) * (s11[e] * s11[e] + 2 * s12[e] * s12[e] + s22[e] * s22[e]) + c * trace * trace;
        }
    }

    public static ThroughThickness? Create(
        TriMesh mesh, double thickness0Mm, double normalAnisotropy, V3[]? cornerNormals, int pointsPerSegment, out string reason)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        reason = "";

        // This range matches the cases GaussUnit handles; any other count would make it throw.
        if (pointsPerSegment < 1 || pointsPerSegment > 5)
        {
            reason = "Số điểm Gauss mỗi đoạn phải từ 1 đến 5.";
            return null;
        }
        // NaN fails the > 0 test, so it is rejected along with zero and negatives.
        if (!(thickness0Mm > 0) || double.IsInfinity(thickness0Mm))
        {
            reason = "Bề dày phải dương.";
            return null;
        }
        if (!(normalAnisotropy > 0) || double.IsInfinity(normalAnisotropy))
        {
            reason = "r̄ phải dương.";
            return null;
        }

        int n = mesh.TriangleCount;
        if (cornerNormals != null && cornerNormals.Length != 3 * n)
        {
            reason = $"Số pháp tuyến góc ({cornerNormals.Length}) khác 3 × số tam giác ({3 * n}).";
            return null;
        }

        var nodeN = cornerNormals == null ? SurfaceStrain.NodeNormals(mesh.Final, mesh.Triangles) : System.Array.Empty<V3>();
        var s11 = new double[n];
        var s12 = new double[n];
        var s22 = new double[n];
        double maxTk = 0;
        int worst = -1;

        for (int e = 0; e < n; e++)
        {
            var t = mesh.Triangles[e];
            var p0 = mesh.Final[t.A]; var p1 = mesh.Final[t.B]; var p2 = mesh.Final[t.C];
            var edge1 = p1 - p0; var edge2 = p2 - p0;
            var ex = edge1.Unit(); var normal = edge1.Cross(edge2).Unit(); var ey = normal.Cross(ex);

            V3 n0, n1, n2;
            if (cornerNormals != null) { n0 = cornerNormals[3 * e]; n1 = cornerNormals[3 * e + 1]; n2 = cornerNormals[3 * e + 2]; }
            else { n0 = nodeN[t.A]; n1 = nodeN[t.B]; n2 = nodeN[t.C]; }

            SurfaceStrain.ShapeOperator(p0, p1, p2, n0, n1, n2, ex, ey, out s11[e], out s12[e], out s22[e]);
            if (!Finite(s11[e]) || !Finite(s12[e]) || !Finite(s22[e]))
            {
                reason = $"Độ cong của tam giác {e} không hữu hạn — lưới hoặc pháp tuyến hỏng.";
                return null;
            }

            // Độ cong chính lớn nhất theo trị tuyệt đối.
            double mean = 0.5 * (s11[e] + s22[e]);
            double half = 0.5 * (s11[e] - s22[e]);
            // |mean| plus the eigen radius equals the larger absolute eigenvalue. For example,
            // s11=0.2, s12=0, s22=-0.1 give 0.05+0.15=0.2.
            double kAbs = Math.Abs(mean) + Math.Sqrt(half * half + s12[e] * s12[e]);
            if (thickness0Mm * kAbs > maxTk)
            {
                maxTk = thickness0Mm * kAbs;
                worst = e;
            }
        }

        // When t₀·κ ≥ 1 the inner fiber would reach the centre of curvature, so no bending model
        // is built.
        if (maxTk >= 1)
        {
            reason = string.Format(
                "t₀/R = {0:0.###} ở tam giác {1} — bán kính cong không lớn hơn bề dày, thớ trong chạm tâm cong; không đưa uốn vào thế năng.",
                maxTk, worst);
            return null;
        }

        return new ThroughThickness(s11, s12, s22, normalAnisotropy / (1 + normalAnisotropy), pointsPerSegment, maxTk);
    }

    public string Summary() =>
        string.Format("uốn trong thế năng: {0} lớp qua bề dày (chia đoạn về thớ trung hoà), t₀/R lớn nhất {1:0.###}",
            LayerCount, MaxThicknessCurvature);

    /// <summary>Vị trí thớ trung hoà của tam giác e, chặn trơn trong ±NeutralLimit·half.</summary>
    internal double NeutralZeta(int e, double f11, double f12, double f21, double f22, double half)
    {
        // With negligible curvature the neutral fiber stays on the mid-surface.
        if (!(Qss[e] > 1e-300)) return 0;

        double c11 = f11 * f11 + f12 * f12;
        double c12 = f11 * f21 + f12 * f22;
        double c22 = f21 * f21 + f22 * f22;

        // Biến dạng Green mặt giữa.
        double g11 = 0.5 * (c11 - 1);
        double g12 = 0.5 * c12;
        double g22 = 0.5 * (c22 - 1);

        double coupling = (1 - C) * (g11 * S11[e] + 2 * g12 * S12[e] + g22 * S22[e]) + C * (g11 + g22) * (S11[e] + S22[e]);
        // The offset is the C-weighted coupling between mid-surface Green strain and curvature,
        // divided by Qss and scaled by the area ratio det F, with sign reversed.
        double zeta = -(f11 * f22 - f12 * f21) * coupling / Qss[e];

        double ratio = zeta / (NeutralLimit * half);
        double ratio2 = ratio * ratio;
        double ratio4 = ratio2 * ratio2;
        // ζ/(1+(ζ/L)⁸)^(1/8) leaves small offsets almost unchanged and tends to ±L for large ones.
        // For example, half=0.5 gives L=0.45, and ζ=0.45 becomes ≈0.413.
        return zeta / Math.Pow(1 + ratio4 * ratio4, 0.125);
    }

    /// <summary>Công trung bình qua bề dày của tam giác e; vô cùng khi gradien suy biến hoặc thớ chạm tâm cong.</summary>
    internal double MeanWork(
        int e, double f11, double f12, double f21, double f22, double halfThickness0,
        Func<double, double, double, double, double> workOfGradient)
    {
        double jacobian = f11 * f22 - f12 * f21;
        // A non-positive or NaN area ratio returns infinite work, as does a fiber that reaches the
        // centre of curvature.
        if (!(jacobian > 0)) return double.PositiveInfinity;

        double thickness0 = 2 * halfThickness0;
        double zeta = NeutralZeta(e, f11, f12, f21, f22, halfThickness0);
        double sum = 0;

        for (int side = -1; side <= 1; side += 2)
        {
            // span is the distance from the neutral fiber to this side's face. Side −1 covers zeta
            // down to −half and side +1 covers zeta up to +half, so together they span the full
            // thickness.
            double span = halfThickness0 - side * zeta;
            for (int s = 0; s + 1 < Breaks.Length; s++)
            {
                // Breaks are fractions of span measured from the neutral fiber, so the shortest
                // segments sit next to it.
                double start = Breaks[s] * span;
                double length = (Breaks[s + 1] - Breaks[s]) * span;
                for (int g = 0; g < Unit.Length; g++)
                {
                    // The offset from the mid-surface is divided by det F before it enters K.
                    double z = (zeta + side * (start + length * Unit[g])) / jacobian;

                    double k11 = 1 + z * S11[e];
                    double k12 = z * S12[e];
                    double k22 = 1 + z * S22[e];
                    if (k11 * k22 - k12 * k12 <= 0) return double.PositiveInfinity;

                    double g11 = k11 * f11 + k12 * f21;
                    double g12 = k11 * f12 + k12 * f22;
                    double g21 = k12 * f11 + k22 * f21;
                    double g22 = k12 * f12 + k22 * f22;

                    // Segment lengths sum to thickness0 and the unit weights sum to 1, so dividing
                    // by thickness0 turns the sum into a thickness average.
                    sum += length * UnitWeight[g] / thickness0 * workOfGradient(g11, g12, g21, g22);
                }
            }
        }
        return sum;
    }

    /// <summary>Điểm và trọng số Gauss–Legendre m điểm trên đoạn [0, 1].</summary>
    internal static void GaussUnit(int m, out double[] x, out double[] w)
    {
        // Standard Gauss–Legendre nodes on [−1, 1] are mapped by (x+1)/2 and the weights halved so
        // they sum to 1. For example, m=2 gives points 0.2113 and 0.7887 with weights 0.5 each.
        double[] points, weights;
        switch (m)
        {
            case 1:
                points = new double[] { 0.0 };
                weights = new double[] { 2.0 };
                break;
            case 2:
                points = new double[] { -0.5773502691896257, 0.5773502691896257 };
                weights = new double[] { 1.0, 1.0 };
                break;
            case 3:
                points = new double[] { -0.7745966692414834, 0.0, 0.7745966692414834 };
                weights = new double[] { 0.5555555555555556, 0.8888888888888888, 0.5555555555555556 };
                break;
            case 4:
                points = new double[] { -0.8611363115940526, -0.3399810435848563, 0.3399810435848563, 0.8611363115940526 };
                weights = new double[] { 0.3478548451374538, 0.6521451548625461, 0.6521451548625461, 0.3478548451374538 };
                break;
            case 5:
                points = new double[] { -0.906179845938664, -0.5384693101056831, 0.0, 0.5384693101056831, 0.906179845938664 };
                weights = new double[] { 0.2369268850561891, 0.4786286704993665, 0.5688888888888889, 0.4786286704993665, 0.2369268850561891 };
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(m));
        }

        x = new double[m];
        w = new double[m];
        for (int i = 0; i < m; i++)
        {
            x[i] = 0.5 * (points[i] + 1);
            w[i] = 0.5 * weights[i];
        }
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Four segments per side. Each break is a fraction of the span from the neutral fiber, and the
    /// array must start at 0 and end at 1.
    /// </summary>
    internal static readonly double[] Breaks = { 0.0, 0.015625, 0.0625, 0.25, 1.0 };
}

/// <summary>Báo cáo gỡ rối lưới: số tam giác lật và diện tích ký nhỏ nhất trước và sau.</summary>
public sealed class UntangleReport
{
    public bool Success;
    public int Iterations;
    public int InvertedBefore;
    public int InvertedAfter;
    public double MinSignedAreaBefore;
    public double MinSignedAreaAfter;
    public string Message = "";
}
