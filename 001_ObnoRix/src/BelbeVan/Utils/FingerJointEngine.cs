using Rhino.Geometry;

namespace BelbeVan.Utils;

/// <summary>
/// Cắt tấm (Brep) theo một đường ghép vẽ trên mặt tấm thành các mảnh ráp ngón
/// (finger joint): box / scarf / dovetail. Đường cắt là đường zig-zag nối các răng
/// xen kẽ hai phía đường ghép, đưa ra ngoài tấm ở cả hai đầu.
/// Engine pure (Rhino.Geometry only).
/// </summary>
internal static class FingerJointEngine
{
    internal enum JointType { Box, Scarf, Dovetail }

    /// <summary>Tham số một cú cắt.
    /// Width = bề rộng dải răng vuông góc đường ghép (±Width/2), Length = bước răng dọc đường ghép,
    /// Taper = độ vát t (Scarf/Dovetail), Tolerance = dung sai hình học.</summary>
    internal sealed record Settings(
        JointType Type,
        double Width,
        double Length,
        double Taper,
        double Tolerance);

    internal sealed record Result(
        IReadOnlyList<Brep> Pieces,
        Curve CutCurve,
        Plane Frame,
        int Fingers,
        IReadOnlyList<string> Warnings);

    public const int MaxFingers = 10000;

    internal static Result Solve(Brep brep, Curve line, Settings s)
    {
        if (brep is null || !brep.IsValid)
            throw new ArgumentException("Brep null/không hợp lệ.");
        if (line is null || !line.IsValid)
            throw new ArgumentException("JoinLine null/không hợp lệ.");
        ValidateSettings(s);

        double tol = s.Tolerance;
        var warn = new List<string>();
        double taper = s.Type == JointType.Box ? 0.0 : s.Taper;
        if (s.Type == JointType.Box && Math.Abs(s.Taper) > tol)
            warn.Add("Box joint không dùng t; t bị bỏ qua.");

        // ── Mặt tấm & frame gốc tại mặt gần điểm giữa đường ghép ──
        Point3d mid = line.PointAtNormalizedLength(0.5);
        if (!brep.ClosestPoint(mid, out Point3d origin, out _, out _, out _, double.MaxValue, out Vector3d n0)
            || !n0.Unitize())
            throw new ArgumentException("Không tìm được mặt Brep gần JoinLine.");
        double cDist = origin.DistanceTo(mid);
        var bbAll = brep.GetBoundingBox(accurate: true);
        // Rejects lines more than 5% of the bounding-box diagonal away; nearer ones are accepted
        // and projected, with a warning above 10·tol.
        if (cDist > 0.05 * bbAll.Diagonal.Length)
            throw new ArgumentException(
                $"JoinLine cách Brep {cDist:0.###} — quá xa để coi là vẽ trên mặt tấm.");
        if (cDist > 10 * tol)
            warn.Add($"JoinLine cách mặt tấm {cDist:0.###}; đã chiếu lên mặt gần nhất.");

        // Canonical makes the frame independent of which way the normal or the line happens to
        // point, so mirrored or reversed input gives the same frame.
        Vector3d n = Canonical(n0);
        Vector3d t0 = line.PointAtEnd - line.PointAtStart;
        // t0 must be projected before Unitize; a line parallel to the normal leaves a zero vector,
        // and Unitize then fails.
        t0 -= (t0 * n) * n; // khử thành phần pháp tuyến (chiếu lên mặt tiếp tuyến)
        if (!t0.Unitize() || line.PointAtStart.DistanceTo(line.PointAtEnd) <= tol)
            throw new ArgumentException("JoinLine vuông góc mặt tấm hoặc quá ngắn — không xác định được hướng đường ghép.");
        Vector3d t = Canonical(t0);
        Vector3d y = Vector3d.CrossProduct(n, t);
        var frame = new Plane(origin, t, y);

        // Khoảng tấm trong hệ frame.
        var bb = brep.GetBoundingBox(Transform.PlaneToPlane(frame, Plane.WorldXY));
        double xMin = bb.Min.X, xMax = bb.Max.X;
        double zMin = bb.Min.Z, zMax = bb.Max.Z;
        double half = s.Width / 2.0;
        if (half >= Math.Min(-bb.Min.Y, bb.Max.Y))
            warn.Add($"Dải răng ±{half:0.##} vượt ra ngoài tấm ở một phía đường ghép.");

        // The margin carries the cut surface past the plate on every side, so the split always
        // goes through the whole panel and never stops inside it.
        double margin = Math.Max(s.Width, s.Length) + Math.Abs(taper) + 10 * tol;
        double cap = Math.Max(10 * tol, 0.1 * s.Length); // loại răng quá sát mép tấm
        // Phía bắt đầu (+half / −half) theo chẵn/lẻ của chỉ số bước răng.
        double xs(double a) => Math.Floor(a / s.Length + 0.5) % 2 == 0 ? +half : -half;
        // The index range is padded by taper and one extra pitch at each end so that no tooth that
        // could fit is missed. The MaxFingers check is made on this range before any loop runs.
        long aLo = (long)Math.Floor((xMin - taper) / s.Length - 1.0);
        long aHi = (long)Math.Ceiling((xMax + taper) / s.Length + 1.0);
        if (aHi - aLo > MaxFingers)
            throw new ArgumentException(
                $"Số răng dự kiến {aHi - aLo:N0} vượt giới hạn {MaxFingers:N0}.");
        var keep = new List<double>();
        for (long dd = aLo; dd <= aHi; dd++)
        {
            // Tooth centres sit at half-pitch offsets, (dd + 0.5)·Length; with Length 20 they fall
            // at 10, 30, 50 and so on.
            double x = (dd + 0.5) * s.Length;
            // A tooth is kept only if its tapered span, widened by |t|/2 on each side, stays more
            // than cap inside the plate's X range.
            if (x - Math.Abs(taper) / 2 > xMin + cap && x + Math.Abs(taper) / 2 < xMax - cap)
                keep.Add(x);
        }
        if (keep.Count == 0)
            warn.Add("Tấm hẹp hơn một răng theo hướng đường ghép: cắt thẳng, không có răng.");

        // Đường polyline (X,Y) theo thứ tự X tăng; z0 = đáy mở ngoài tấm.
        var corners = new List<Point2d>();
        // Điểm đầu nằm ở phía ±half tương ứng với răng đầu tiên.
        double center = xs(keep.Count > 0 ? keep[0] - s.Length / 2.0 : 0.0);
        corners.Add(new Point2d(xMin - margin, center));
        double zPrev = center;
        foreach (double c in keep)
        {
            // Sides alternate at every kept tooth, so the cut keeps zig-zagging even where the
            // loop skipped teeth near the plate edges.
            double zCurr = -zPrev; // đổi phía ±half ở mỗi răng
            double a1, a2;
            switch (s.Type)
            {
                case JointType.Scarf: // mỗi góc dịch t/2 theo phía của nó
                    (a1, a2) = (c + Math.Sign(zPrev) * taper / 2, c + Math.Sign(zCurr) * taper / 2);
                    break;
                case JointType.Dovetail: // chân dồn vào, đỉnh dồn ra
                    (a1, a2) = (c + taper / 2, c - taper / 2);
                    break;
                default:
                    (a1, a2) = (c, c);
                    break;
            }
            corners.Add(new Point2d(a1, zPrev));
            corners.Add(new Point2d(a2, zCurr));
            zPrev = zCurr;
        }
        corners.Add(new Point2d(xMax + margin, zPrev));
        // The polyline is laid at the bottom, below zMin by margin, and extruded by zHeight, so it
        // crosses the full thickness with margin on both faces.
        double z0 = zMin - margin;
        double zHeight = zMax - zMin + 2 * margin;

        Point3d U(Point2d p) => frame.PointAt(p.X, p.Y, z0);
        Point3d UV(Point2d p) => frame.PointAt(p.X, p.Y);

        // Polyline ở đáy z0, đùn theo pháp tuyến phủ hết bề dày tấm.
        var poly = new Polyline(corners.Select(U));
        // Collapsing removes the near-zero segments that Box teeth make when a1 == a2 and the two
        // corners share X.
        poly.CollapseShortSegments(tol * 0.1);
        var body = Surface.CreateExtrusion(new PolylineCurve(poly), frame.Normal * zHeight);
        if (body is null)
            throw new ArgumentException("Không dựng được mặt cắt răng.");
        var cutter = body.ToBrep();

        var split = (Brep.CreateBooleanSplit(brep, cutter, tol) ?? [])
            .Where(static p => p is not null && p.IsValid).ToList();
        if (split.Count == 0)
            throw new ArgumentException("Rhino không tách được tấm bằng mặt cắt răng.");

        double originalVolume = PlateGeometry.Volume(brep);
        double totalVolume = split.Sum(PlateGeometry.Volume);
        if (Math.Abs(totalVolume - originalVolume) > 1e-4 * originalVolume)
            warn.Add($"Tổng thể tích các mảnh {totalVolume:0.###} lệch tấm gốc {originalVolume:0.###} ({(totalVolume - originalVolume) / originalVolume:P3}).");
        if (split.Count != 2)
            warn.Add($"Tách ra {split.Count} mảnh (dự kiến 2) — kiểm lại hình dạng tấm quanh đường ghép.");

        // Pieces are ordered along the frame Y axis, so the piece on the −Y side of the line comes
        // first.
        var pieces = split
            .OrderBy(p => (Centroid(p) - frame.Origin) * y)
            .ToList();

        var cutCurve = new PolylineCurve(corners.Select(UV));
        // The finger count is the number of kept teeth plus one, i.e. the number of straight runs
        // between them.
        return new Result(pieces, cutCurve, frame, keep.Count + 1, warn);
    }

    internal static void ValidateSettings(Settings s)
    {
        if (!(s.Width > 0) || double.IsInfinity(s.Width)
            || !(s.Length > 0) || double.IsInfinity(s.Length))
            throw new ArgumentException("Shape W và Shape L phải là số hữu hạn lớn hơn 0.");
        if (!double.IsFinite(s.Taper))
            throw new ArgumentException("t phải là số hữu hạn.");
        // With |t| ≥ Length the root of a dovetail tooth would shrink to nothing or cross the
        // neighbouring tooth.
        if (s.Type == JointType.Dovetail && Math.Abs(s.Taper) >= s.Length)
            throw new ArgumentException(
                $"Dovetail cần |t| < Shape L ({Math.Abs(s.Taper):0.##} ≥ {s.Length:0.##}): chân răng sẽ bằng 0 hoặc tự cắt nhau.");
    }

    internal static Vector3d Canonical(Vector3d v)
    {
        // The sign is taken from the first component whose magnitude exceeds 1e-9, checked in X,
        // Y, Z order.
        double key = Math.Abs(v.X) > 1e-9 ? v.X : (Math.Abs(v.Y) > 1e-9 ? v.Y : v.Z);
        return key < 0 ? -v : v;
    }

    private static Point3d Centroid(Brep brep)
    {
        using var vmp = VolumeMassProperties.Compute(brep, true, true, false, false);
        return vmp?.Centroid ?? brep.GetBoundingBox(accurate: true).Center;
    }
}
