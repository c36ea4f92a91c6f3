/*
 * Cuts a plate Brep into two interlocking pieces along a finger-joint profile drawn near one of
 * its faces. Solve validates the inputs, builds a local frame whose X axis follows the projected
 * join line and whose Z axis is the canonicalized face normal, and measures the plate in that
 * frame. It then lays out alternating finger points in frame (u, v), extrudes that profile through
 * the plate and splits the Brep with it. Volumes and centroids from VolumeAndCentroid check the
 * split and order the pieces across the line, and non-fatal problems are collected as warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace ObnoRix.Utils;

internal static class FingerJointEngine
{
    /// <summary>
    /// Caps the candidate slot range, which is checked before any centers are generated, so a tiny
    /// Length on a large plate fails fast.
    /// </summary>
    public const int MaxFingers = 10_000;

    internal enum JointType { Box = 0, Scarf = 1, Dovetail = 2 }

    internal sealed record Settings(JointType Type, double Width, double Length,
                                    double Taper, double Tolerance);

    internal sealed record Result(
        System.Collections.Generic.IReadOnlyList<Brep> Pieces,
        Curve CutCurve, Plane Frame, int Fingers,
        System.Collections.Generic.IReadOnlyList<string> Warnings);

    internal static Result Solve(Brep brep, Curve line, Settings s)
    {
        if (brep is null || !brep.IsValid)
            throw new ArgumentException("Brep null/không hợp lệ.");
        if (line is null || !line.IsValid)
            throw new ArgumentException("JoinLine null/không hợp lệ.");
        ValidateSettings(s);
        double tol = s.Tolerance;
        var warnings = new List<string>();
        double effTaper = s.Type == JointType.Box ? 0 : s.Taper;   // Box nghĩa là thẳng đứng → t không có nghĩa
        if (s.Type == JointType.Box && Math.Abs(s.Taper) > tol)
            warnings.Add("Box joint không dùng t; t bị bỏ qua.");

        // Pha 1 — neo vào mặt Brep thật trên đường ghép.
        var mid = line.PointAtNormalizedLength(0.5);
        // The closest point to the line's midpoint becomes the frame origin on the plate, and its
        // face normal becomes the frame's Z axis.
        if (!brep.ClosestPoint(mid, out var pt, out _, out _, out _, double.MaxValue, out var faceNormal) ||
            !faceNormal.Unitize())
            throw new ArgumentException("Không tìm được mặt Brep gần JoinLine.");
        double dist = pt.DistanceTo(mid);
        var box0 = brep.GetBoundingBox(true);
        // Lines farther than 5% of the bounding-box diagonal are rejected. For example, a
        // 1000-unit diagonal allows 50 units, and distances above 10×tol but within that limit
        // only warn.
        if (dist > 0.05 * box0.Diagonal.Length)
            throw new ArgumentException(
                $"JoinLine cách Brep {dist:0.###} — quá xa để coi là vẽ trên mặt tấm.");
        if (dist > 10 * tol)
            warnings.Add(FormattableString.Invariant(
                $"JoinLine cách mặt tấm {dist:0.###}; đã chiếu lên mặt gần nhất."));
        var n = Canonical(faceNormal);
        var rawD = line.PointAtEnd - line.PointAtStart;
        // Removes the normal component so the joint direction lies in the face plane; a line
        // parallel to the normal leaves a zero vector and Unitize fails.
        var d = rawD - rawD * n * n;
        if (!d.Unitize() || line.PointAtStart.DistanceTo(line.PointAtEnd) <= tol)
            throw new ArgumentException("JoinLine vuông góc mặt tấm hoặc quá ngắn — không xác định được hướng đường ghép.");
        d = Canonical(d);
        var y = Vector3d.CrossProduct(n, d);
        var frame = new Plane(pt, d, y);
        // The plate's bounding box in frame coordinates: X runs along the joint, Y across it and Z
        // through the thickness.
        var lb = brep.GetBoundingBox(Transform.PlaneToPlane(frame, Plane.WorldXY));
        double xMin = lb.Min.X, xMax = lb.Max.X, zLo = lb.Min.Z, zHi = lb.Max.Z;
        double half = s.Width / 2;
        if (Math.Abs(half) >= Math.Min(-lb.Min.Y, lb.Max.Y))
            warnings.Add(FormattableString.Invariant(
                $"Dải răng ±{half:0.##} vượt ra ngoài tấm ở một phía đường ghép."));

        // Pha 2 — đa giác răng ở local 2D (u, v).
        double ext = Math.Max(s.Width, s.Length) + Math.Abs(effTaper) + 10 * tol;
        double end = Math.Max(10 * tol, 0.1 * s.Length);
        // Candidate slot indices are padded by one pitch plus the taper on each side. With L=20,
        // xMin=-50, xMax=50 and no taper, this gives -4..4.
        long nMax = (long)Math.Floor((xMin - effTaper) / s.Length - 1);
        long nMin0 = (long)Math.Ceiling((xMax + effTaper) / s.Length + 1);
        if (nMin0 - nMax > MaxFingers)
            throw new ArgumentException($"Số răng dự kiến {nMin0 - nMax:N0} vượt giới hạn {MaxFingers:N0}.");
        // Răng giao tấm một phần → rìa không giao tấm = giao rỗng → cắt lỗi.
        // Chỉ chấp nhận tâm răng nằm giữa tấm.
        var centers = new List<double>();
        for (long bi = nMax; bi <= nMin0; bi++)
        {
            double cx = (bi + 0.5) * s.Length;
            // Continuing with end=2: centers -30, -10, 10 and 30 pass, while -50 and 50 fall
            // inside the end margin.
            if (cx - Math.Abs(effTaper) / 2 > xMin + end && cx + Math.Abs(effTaper) / 2 < xMax - end)
                centers.Add(cx);
        }
        if (centers.Count == 0)
            warnings.Add("Tấm hẹp hơn một răng theo hướng đường ghép: cắt thẳng, không có răng.");
        // Chooses +half or -half from the parity of the slot under xs. For xs=-40 and L=20,
        // floor(-1.5)=-2 is even, so the profile starts at +half.
        double LayerSide(double xs) => (Math.Floor(xs / s.Length + 0.5) % 2) != 0 ? -half : half;
        var pts = new List<Point2d>();
        pts.Add(new Point2d(xMin - ext, LayerSide(centers.Count > 0 ? centers[0] - s.Length / 2 : 0)));
        double layer = LayerSide(centers.Count > 0 ? centers[0] - s.Length / 2 : 0);
        foreach (double cx in centers)
        {
            double nl = -layer;
            // Box steps straight across at cx. Scarf puts every flank on the line from (cx+t/2,
            // +half) to (cx-t/2, -half), so all flanks lean the same way. Dovetail always runs
            // from cx+t/2 on the current side to cx-t/2 on the other, so the lean alternates
            // between neighbouring flanks.
            var (xEdge, layerOffset) = s.Type switch
            {
                JointType.Scarf => (cx + Math.Sign(layer) * effTaper / 2,
                                    cx + Math.Sign(nl) * effTaper / 2),
                JointType.Dovetail => (cx + effTaper / 2, cx - effTaper / 2),
                _ => (cx, cx),
            };
            pts.Add(new Point2d(xEdge, layer));
            pts.Add(new Point2d(layerOffset, nl));
            layer = nl;
        }
        pts.Add(new Point2d(xMax + ext, layer));

        // Pha 3 — extrude mặt cắt theo pháp tuyến khung → tách bằng Rhino boolean.
        var zl = zHi - zLo + 2 * ext;
        double z0 = zLo - ext;
        var poly = new Polyline(pts.Select(p => frame.PointAt(p.X, p.Y, z0)));
        poly.CollapseShortSegments(tol * 0.1);
        var body = Surface.CreateExtrusion(new PolylineCurve(poly), frame.Normal * zl);
        if (body is null)
            throw new ArgumentException("Không dựng được mặt cắt răng.");
        var cutter = body.ToBrep();
        var split = Brep.CreateBooleanSplit(brep, cutter, tol);
        var pieceList = (split ?? System.Array.Empty<Brep>()).Where(p => p is not null && p.IsValid).ToList();
        if (pieceList.Count == 0)
            throw new ArgumentException("Rhino không tách được tấm bằng mặt cắt răng.");

        // Pha 4 — kiểm tra bảo toàn thể tích.
        var mass = pieceList.Select(VolumeAndCentroid).ToList();
        // The centroid's offset along frame Y orders the pieces from the -Y side of the join line
        // to the +Y side.
        double OrderLikeOriginal(int k) => (mass[k].Centroid - frame.Origin) * y;
        Brep PieceAt(int k) => pieceList[k];
        double expected = PlateGeometry.Volume(brep);
        double actual = mass.Sum(m => m.V);
        // This is a relative check: a plate of volume 1000 tolerates a difference of 0.1.
        if (Math.Abs(actual - expected) > 1e-4 * expected)
            warnings.Add(FormattableString.Invariant(
                $"Tổng thể tích các mảnh {actual:0.###} lệch tấm gốc {expected:0.###} ({(actual - expected) / expected:P3})."));
        if (mass.Count != 2)
            warnings.Add($"Tách ra {mass.Count} mảnh (dự kiến 2) — kiểm lại hình dạng tấm quanh đường ghép.");

        var bound = Enumerable.Range(0, pieceList.Count)
            .OrderBy(OrderLikeOriginal)
            .Select(PieceAt)
            .ToList();
        var cutCurve = new PolylineCurve(pts.Select(p => frame.PointAt(p.X, p.Y)));

        // Fingers counts profile segments, one more than the number of steps, so a plate with no
        // centers reports 1.
        return new Result(bound, cutCurve, frame, centers.Count + 1, warnings);
    }

    private static (double V, Point3d Centroid) VolumeAndCentroid(Brep brep)
    {
        using var vmp = VolumeMassProperties.Compute(brep, true, true, false, false);
        // Volume is taken as an absolute value. When no properties come back, the piece counts as
        // zero volume at its bounding-box center, which lowers the sum used in the volume check.
        return vmp is not null ? (Math.Abs(vmp.Volume), vmp.Centroid) : (0d, brep.GetBoundingBox(true).Center);
    }

    internal static void ValidateSettings(Settings s)
    {
        // The negated comparisons also reject NaN, because NaN > 0 is false.
        if (!(s.Width > 0) || double.IsInfinity(s.Width) || !(s.Length > 0) || double.IsInfinity(s.Length))
            throw new ArgumentException("Shape W và Shape L phải là số hữu hạn lớn hơn 0.");
        if (!double.IsFinite(s.Taper))
            throw new ArgumentException("t phải là số hữu hạn.");
        if (s.Type == JointType.Dovetail && Math.Abs(s.Taper) >= s.Length)
            throw new ArgumentException(FormattableString.Invariant(
                $"Dovetail cần |t| < Shape L ({Math.Abs(s.Taper):0.##} ≥ {s.Length:0.##}): chân răng sẽ bằng 0 hoặc tự cắt nhau."));
    }

    // Hướng đơn trị: thành phần khác 0 đầu tiên dương; Brep đổi pháp tuyến không được đổi
    // dấu trục local.
    internal static Vector3d Canonical(Vector3d v)
    {
        // The components are checked in the order X, Y, Z, with 1e-9 as the zero threshold. For
        // example, (-0.5, 0.2, 0) becomes (0.5, -0.2, 0), and (0, 0, -1) becomes (0, 0, 1).
        double pivot = Math.Abs(v.X) > 1e-9 ? v.X : (Math.Abs(v.Y) > 1e-9 ? v.Y : v.Z);
        return pivot < 0 ? -v : v;
    }
}
