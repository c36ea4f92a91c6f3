using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolCore.Blank;

/// <summary>
/// A part recognised as a body of revolution: its axis, its meridian profile (starting on the axis
/// with a horizontal tangent, as <see cref="AxisymmetricDraw"/> expects) and each node's arc length
/// along that meridian.
/// </summary>
public sealed class AxisymmetricPart
{
    /// <summary>Largest node distance from the fitted meridian, relative to the part size.</summary>
    public const double RelativeTolerance = 0.02;

    /// <summary>Largest gap, in degrees, between nodes around the axis for a full revolution.</summary>
    public const double MaxAngularGapDeg = 60.0;

    private readonly V3 _origin;
    private readonly V3 _axis;
    private readonly V3 _u;
    private readonly V3 _v;
    private readonly double _deviation;

    private AxisymmetricPart(V3 origin, V3 axis, V3 u, V3 v, MeridianProfile profile, double[] arc, double deviation)
    {
        _origin = origin;
        _axis = axis;
        _u = u;
        _v = v;
        Profile = profile;
        Arc = arc;
        _deviation = deviation;
    }

    public MeridianProfile Profile { get; }

    /// <summary>Meridian arc length of each node, from the axis.</summary>
    public double[] Arc { get; }

    /// <summary>
    /// Recognises a body of revolution. The axis is the forming direction when given, else the
    /// area-weighted mean normal (side normals cancel around the axis); it passes through the area
    /// centroid and points from the bottom towards the rim. Returns null with the reason when the
    /// nodes do not lie on one meridian within tolerance or do not go round the axis.
    /// </summary>
    public static AxisymmetricPart Detect(TriMesh mesh, V3? formingDirection, V3[] cornerNormals, out string reason)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        reason = "";
        if (mesh.TriangleCount < 4) { reason = "lưới quá ít tam giác"; return null; }

        V3 centroid = new V3(0, 0, 0), meanNormal = new V3(0, 0, 0);
        double area = 0;
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            Tri tri = mesh.Triangles[t];
            V3 a = mesh.Final[tri.A], b = mesh.Final[tri.B], c = mesh.Final[tri.C];
            V3 n = (b - a).Cross(c - a);
            double at = 0.5 * n.Length;
            if (cornerNormals != null && cornerNormals.Length == 3 * mesh.TriangleCount)
                n = (2 * at / 3.0) * (cornerNormals[3 * t] + cornerNormals[3 * t + 1] + cornerNormals[3 * t + 2]);
            meanNormal = meanNormal + n;
            centroid = centroid + (at / 3.0) * (a + b + c);
            area += at;
        }
        if (!(area > 0)) { reason = "diện tích lưới bằng không"; return null; }
        centroid = (1.0 / area) * centroid;
        V3 axis = formingDirection.HasValue ? formingDirection.Value.Unit() : meanNormal.Unit();
        if (!(axis.Length > 0.5)) { reason = "không xác định được trục (pháp tuyến triệt tiêu nhau)"; return null; }

        int n0 = mesh.NodeCount;
        var r = new double[n0];
        var z = new double[n0];
        for (int i = 0; i < n0; i++)
        {
            V3 d = mesh.Final[i] - centroid;
            z[i] = d.Dot(axis);
            r[i] = (d - z[i] * axis).Length;
        }

        // The rim (mesh boundary) must lie above the bottom: flip the axis if it does not.
        var boundary = new HashSet<int>();
        foreach (var (a, b) in mesh.BoundaryEdges()) { boundary.Add(a); boundary.Add(b); }
        if (boundary.Count == 0) { reason = "lưới kín, không có vành"; return null; }
        double rimZ = boundary.Average(i => z[i]);
        double rMax = r.Max();
        var nearAxis = Enumerable.Range(0, n0).Where(i => r[i] <= 0.1 * rMax).ToList();
        if (nearAxis.Count == 0) { reason = "không có nút gần trục"; return null; }
        double axisZ = nearAxis.Average(i => z[i]);
        if (rimZ < axisZ)
        {
            axis = -1.0 * axis;
            for (int i = 0; i < n0; i++) z[i] = -z[i];
            axisZ = -axisZ;
        }

        double size = Math.Max(rMax, z.Max() - z.Min());
        if (!(size > 0)) { reason = "chi tiết suy biến"; return null; }
        double tolerance = RelativeTolerance * size;

        V3 u = Math.Abs(axis.X) < 0.9 ? new V3(1, 0, 0).Cross(axis).Unit() : new V3(0, 1, 0).Cross(axis).Unit();
        V3 v = axis.Cross(u);

        // Coverage round the axis.
        var angles = Enumerable.Range(0, n0).Where(i => r[i] > 0.1 * rMax)
            .Select(i => { V3 d = mesh.Final[i] - centroid; return Math.Atan2(d.Dot(v), d.Dot(u)); })
            .OrderBy(a => a).ToList();
        if (angles.Count < 3) { reason = "quá ít nút ngoài trục"; return null; }
        double gap = angles[0] + 2 * Math.PI - angles[angles.Count - 1];
        for (int i = 1; i < angles.Count; i++) gap = Math.Max(gap, angles[i] - angles[i - 1]);
        if (gap * 180.0 / Math.PI > MaxAngularGapDeg)
        {
            reason = $"chi tiết không quay đủ vòng quanh trục (khe {gap * 180.0 / Math.PI:0}°)";
            return null;
        }

        // On a convex meridian the polar angle seen from the axis point at the top orders the
        // nodes from the axis to the rim; equal-count bins give the meridian samples.
        double zTop = z.Max();
        var order = Enumerable.Range(0, n0).OrderBy(i => Math.Atan2(z[i] - zTop, r[i])).ToList();
        int bins = Math.Max(4, Math.Min(60, (int)Math.Sqrt(n0)));
        var samples = new List<(double R, double Z)> { (0.0, axisZ) };
        for (int b = 0; b < bins; b++)
        {
            int from = b * n0 / bins, to = (b + 1) * n0 / bins;
            if (to <= from) continue;
            double sr = 0, sz = 0;
            for (int k = from; k < to; k++) { sr += r[order[k]]; sz += z[order[k]]; }
            sr /= to - from; sz /= to - from;
            var last = samples[samples.Count - 1];
            if (sr <= last.R && sz <= last.Z) continue;
            if (Math.Sqrt((sr - last.R) * (sr - last.R) + (sz - last.Z) * (sz - last.Z)) < 1e-3 * size) continue;
            samples.Add((sr, sz));
        }
        // The last sample is the rim itself.
        double rimR = boundary.Average(i => r[i]);
        double rimZ2 = boundary.Average(i => z[i]);
        samples[samples.Count - 1] = (rimR, rimZ2);
        if (samples.Count < 2) { reason = "không dựng được kinh tuyến"; return null; }

        // Tangent angles: horizontal on the axis, chord directions elsewhere, kept non-decreasing
        // and at most 90° so the profile stays convex.
        var tangent = new double[samples.Count];
        for (int i = 1; i < samples.Count; i++)
        {
            int lo = i - 1, hi = Math.Min(i + 1, samples.Count - 1);
            double a = Math.Atan2(samples[hi].Z - samples[lo].Z, samples[hi].R - samples[lo].R);
            tangent[i] = Math.Min(Math.PI / 2, Math.Max(tangent[i - 1], a));
        }
        var segments = new List<MeridianProfile.Segment>();
        for (int i = 0; i + 1 < samples.Count; i++)
        {
            var into = new List<MeridianProfile.Segment>();
            if (MeridianProfile.Biarc(samples[i].R, samples[i].Z, tangent[i], samples[i + 1].R, samples[i + 1].Z, tangent[i + 1], into))
            {
                segments.AddRange(into);
            }
            else
            {
                double dr = samples[i + 1].R - samples[i].R, dz = samples[i + 1].Z - samples[i].Z;
                segments.Add(MeridianProfile.Line(samples[i].R, samples[i].Z, Math.Atan2(dz, dr), Math.Sqrt(dr * dr + dz * dz)));
            }
        }
        if (segments.Count == 0) { reason = "không dựng được kinh tuyến"; return null; }
        var profile = new MeridianProfile(segments);

        var arc = new double[n0];
        double deviation = 0;
        for (int i = 0; i < n0; i++)
        {
            arc[i] = profile.Closest(r[i], z[i], out double distance);
            deviation = Math.Max(deviation, distance);
        }
        if (!(deviation <= tolerance))
        {
            reason = $"không tròn xoay: nút lệch kinh tuyến tới {deviation:0.###} mm (> {tolerance:0.###} mm)";
            return null;
        }
        return new AxisymmetricPart(centroid, axis, u, v, profile, arc, deviation);
    }

    /// <summary>
    /// Flat blank positions of the nodes: the drawn blank radius at each node's meridian arc, at the
    /// node's angle round the axis; mirrored if needed so the triangles keep a positive winding.
    /// </summary>
    public V2[] FlatMap(TriMesh mesh, AxisymmetricDrawResult draw)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (draw == null) throw new ArgumentNullException(nameof(draw));
        var flat = new V2[mesh.NodeCount];
        for (int i = 0; i < mesh.NodeCount; i++)
        {
            V3 d = mesh.Final[i] - _origin;
            double phi = Math.Atan2(d.Dot(_v), d.Dot(_u));
            double radius = draw.BlankRadiusAt(Arc[i]);
            flat[i] = new V2(radius * Math.Cos(phi), radius * Math.Sin(phi));
        }
        double signed = 0;
        foreach (Tri t in mesh.Triangles) signed += Cst.SignedArea(flat[t.A], flat[t.B], flat[t.C]);
        if (signed < 0)
            for (int i = 0; i < flat.Length; i++) flat[i] = new V2(flat[i].X, -flat[i].Y);
        return flat;
    }

    public string Summary()
    {
        Profile.Evaluate(Profile.Length, out double rim, out double top, out double wall, out _);
        Profile.Evaluate(0, out _, out double bottom, out _, out _);
        return string.Format("tròn xoay: trục ({0:0.###}, {1:0.###}, {2:0.###}), R vành {3:0.##} mm, sâu {4:0.##} mm, góc thành {5:0.#}°, {6} đoạn kinh tuyến, lệch lớn nhất {7:0.###} mm",
            _axis.X, _axis.Y, _axis.Z, rim, top - bottom, wall * 180.0 / Math.PI, Profile.SegmentCount, _deviation);
    }
}
