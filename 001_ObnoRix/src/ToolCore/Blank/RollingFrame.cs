/*
 * Relates the rolling direction of the sheet to the flat blank. Create projects the mesh's final
 * 3D nodes onto the plane normal to the forming direction and centers them by area weight. It then
 * keeps that projection or its mirror image, whichever a rigid rotation fits better to mesh.Flat.
 * Angle and AngleGradient later measure a flat layout's rotation against this stored Reference, so
 * their arrays must index nodes as the mesh did.
 */
using System;

namespace ToolCore.Blank;

public sealed class RollingFrame
{
    /// <summary>
    /// Centered node positions, indexed like the mesh nodes; their weighted sum is zero.
    /// </summary>
    internal readonly V2[] Reference;
    /// <summary>
    /// Per-node area weight: each triangle's 3D area is split equally among its three corners.
    /// </summary>
    internal readonly double[] Weight;
    /// <summary>
    /// Rolling angle in the reference frame. For a mirrored reference it is π − θ, because negating
    /// X reflects an angle θ to π − θ.
    /// </summary>
    internal readonly double Theta0;

    public bool Mirrored { get; }
    public double RollingAngleDeg { get; }
    public double FitRmsMm { get; }

    private RollingFrame(V2[] reference, double[] weight, double theta0, bool mirrored,
                         double angleDeg, double rms) { Reference = reference; Weight = weight; Theta0 = theta0; Mirrored = mirrored; RollingAngleDeg = angleDeg; FitRmsMm = rms; }

    public static RollingFrame Create(TriMesh mesh, V3 formingDirection, V3 rollingDirection, out string reason)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        reason = "";
        V3 a = formingDirection.Unit();
        if (!(a.Length > .5)) { reason = "Hướng dập không hợp lệ."; return null; }
        V3 seed = new(1, 0, 0);
        if (Math.Abs(seed.Dot(a)) > .9) seed = new V3(0, 1, 0);
        // x and y span the plane normal to the forming direction. The seed axis is swapped when
        // nearly parallel so that x cannot collapse.
        V3 x = (seed - seed.Dot(a) * a).Unit(), y = a.Cross(x);
        V3 providedRoll = rollingDirection - rollingDirection.Dot(a) * a;
        if (providedRoll.Length <= 1e-9 * Math.Max(rollingDirection.Length, 1e-300) || double.IsNaN(providedRoll.Length))
        {
            reason = "Hướng cán song song với hướng dập — không xác định được trên phôi.";
            return null;
        }
        // Rolling angle measured from x toward y within that plane.
        double theta = Math.Atan2(providedRoll.Dot(y), providedRoll.Dot(x));
        int nodes = mesh.NodeCount;
        double[] weight = new double[nodes];
        foreach (var t in mesh.Triangles) { double w = Cst.Area3d(mesh.Final[t.A], mesh.Final[t.B], mesh.Final[t.C]) / 3d; weight[t.A] += w; weight[t.B] += w; weight[t.C] += w; }
        V2[] xy = new V2[nodes]; for (int i = 0; i < nodes; i++) xy[i] = new V2(mesh.Final[i].Dot(x), mesh.Final[i].Dot(y)); Center(xy, weight);
        V2[] mirrored = new V2[nodes]; for (int i = 0; i < nodes; i++) mirrored[i] = new V2(-xy[i].X, xy[i].Y);
        double direct = Misfit(mesh.Flat, xy, weight), mirror = Misfit(mesh.Flat, mirrored, weight);
        // Ties keep the direct, unmirrored projection.
        bool useMirror = mirror < direct;
        double deg = theta * 180d / Math.PI;
        // The result is null only when both fits are infinite or NaN, as when every weight is
        // zero.
        if (Math.Min(direct, mirror) < double.PositiveInfinity) return new RollingFrame(useMirror ? mirrored : xy, weight, useMirror ? Math.PI - theta : theta, useMirror, deg, Math.Min(direct, mirror));
        reason = "Không khớp được phôi với hình chiếu chi tiết.";
        return null;
    }

    internal double Angle(V2[] flat, out double cx, out double sx, out V2 center)
    {
        center = Centroid(flat, Weight); cx = 0; sx = 0;
        // cx and sx are weighted dot and cross sums between the centered layout and Reference, so
        // atan2 gives the rotation that best turns the layout onto Reference.
        for (int i = 0; i < flat.Length; i++) { V2 p = flat[i] - center, q = Reference[i]; cx += Weight[i] * (p.X * q.X + p.Y * q.Y); sx += Weight[i] * (p.X * q.Y - p.Y * q.X); }
        return Math.Atan2(sx, cx);
    }

    internal void AngleGradient(V2[] flat, double[] gradient)
    {
        // Uses d atan2(sx, cx) = (cx·∂sx − sx·∂cx)/(cx² + sx²). For a node's X, ∂cx = w·q.X and
        // ∂sx = w·q.Y; for its Y, ∂cx = w·q.Y and ∂sx = −w·q.X. The centroid's own dependence on
        // the layout drops out because Reference has zero weighted sum.
        Angle(flat, out double cx, out double sx, out _); double denominator = cx * cx + sx * sx;
        for (int i = 0; i < flat.Length; i++)
        {
            V2 q = Reference[i];
            double dcx = Weight[i] * q.Y, dsx = -Weight[i] * q.X;
            double dcy = Weight[i] * q.X, dsy = Weight[i] * q.Y;
            gradient[2 * i] = (cx * dcx - sx * dcy) / denominator;
            gradient[2 * i + 1] = (cx * dsx - sx * dsy) / denominator;
        }
    }

    private static double Misfit(V2[] flat, V2[] reference, double[] weight)
    {
        V2 referenceCenter = Centroid(flat, weight);
        double dot = 0, det = 0, total = 0;
        for (int i = 0; i < flat.Length; i++)
        {
            V2 p = flat[i] - referenceCenter, q = reference[i];
            dot += weight[i] * (p.X * q.X + p.Y * q.Y);
            det += weight[i] * (p.X * q.Y - p.Y * q.X);
            total += weight[i];
        }
        // Finds the best rotation of the centered flat layout onto the reference, then sums the
        // weighted squared distance that remains.
        double angle = Math.Atan2(det, dot), cos = Math.Cos(angle), sin = Math.Sin(angle), error = 0;
        for (int i = 0; i < flat.Length; i++)
        {
            V2 p = flat[i] - referenceCenter;
            double dx = cos * p.X - sin * p.Y - reference[i].X;
            double dy = sin * p.X + cos * p.Y - reference[i].Y;
            error += weight[i] * (dx * dx + dy * dy);
        }
        // A total weight that is zero or negative reports infinite misfit, so that choice is not
        // picked.
        if (!(total > 0)) return double.PositiveInfinity;
        return Math.Sqrt(error / total);
    }

    private static V2 Centroid(V2[] p, double[] w)
    {
        double X = 0, Y = 0, W = 0;
        for (int i = 0; i < p.Length; i++) { X += w[i] * p[i].X; Y += w[i] * p[i].Y; W += w[i]; }
        return W > 0 ? new V2(X / W, Y / W) : new V2(0, 0);
    }

    private static void Center(V2[] p, double[] w)
    {
        V2 c = Centroid(p, w);
        for (int i = 0; i < p.Length; i++) p[i] -= c;
    }

    public string Summary()
    {
        return string.Format(
            "hướng cán {0:0.#}° so với trục X của hình chiếu chi tiết{1}; phôi khớp hình chiếu sai RMS {2:0.###} mm",
            RollingAngleDeg, Mirrored ? " (phôi là ảnh gương của hình chiếu)" : "", FitRmsMm);
    }
}
