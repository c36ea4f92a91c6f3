/*
 * Builds gusset plates (ribs) in the corner between two solid plates along a rail curve. Solve
 * checks the inputs, passes the negated EndOffset to both ends of the rail, and divides the result
 * into Count segments. At each interior division point it builds a perpendicular frame and calls
 * Station. Station cuts both breps with that plane and reads each section through Analyse, SetLine
 * and ResolveTie. It intersects the two inner-skin lines to find the corner, picks the empty
 * quadrant nearest the rail, and extrudes a triangle or four-sided outline. A station that cannot
 * be built adds a warning instead of throwing.
 */
using Rhino.Geometry;
using ToolCore.Blank;
using RalveLio.ClassUseful;

namespace ObnoRix.Utils;

// Corner stiffener: given two solid plates meeting at a corner and a rail along that corner, places one gusset plate of thickness T
// at every inner division point of the rail, in the plane perpendicular to the rail.
internal static class CornerRibEngine
{
    /// <summary>
    /// Caps Count, which is a segment count, so at most 9,999 stations are tried.
    /// </summary>
    public const int MaxCount = 10000;

    // Solve returns every rib that could be built plus one warning per station that failed, and the number of stations tried.
    internal static Result Solve(
        Brep? a,
        Brep? b,
        Curve? rail,
        Settings s)
    {
        if (a == null || b == null || rail == null || !a.IsValid || !b.IsValid || !rail.IsValid)
        {
            throw new ArgumentException("Brep1, Brep2 hoặc Curve null/không hợp lệ.");
        }

        if (!a.IsSolid || !b.IsSolid)
        {
            throw new ArgumentException("Brep1 và Brep2 phải là tấm dày kín (solid); mặt không bề dày không xác định được mặt trong.");
        }

        // Writing !(x > 0) rejects NaN as well as zero and negative values.
        if (!(s.Leg > 0) || double.IsInfinity(s.Leg) || !(s.Thickness > 0) || double.IsInfinity(s.Thickness) || !double.IsFinite(s.EndOffset))
        {
            throw new ArgumentException("T1 và Thickness phải lớn hơn 0; Extend phải là số hữu hạn.");
        }

        // Count 1 would leave no interior division point, so 2 is the minimum and gives a single
        // rib.
        if (s.Count < 2 || s.Count > MaxCount)
        {
            throw new ArgumentException(FormattableString.Invariant($"Count phải trong khoảng 2..{MaxCount:N0}: Count là số đoạn chia rail, rib nằm ở {Math.Max(0, s.Count - 1)} điểm chia bên trong."));
        }

        double tol = s.Tolerance;
        // Negative extensions are passed at both ends, and the result must still be longer than
        // the tolerance.
        var trimmed = UsefulFunctions.ExtendCurve(rail, -s.EndOffset, -s.EndOffset);
        if (trimmed == null || !trimmed.IsValid || trimmed.GetLength() <= tol)
        {
            throw new ArgumentException(FormattableString.Invariant($"Rail dài {rail.GetLength():0.###} không đủ để cắt bớt Extend = {s.EndOffset:0.###} ở hai đầu."));
        }

        // With includeEnds false, RhinoCommon returns Count-1 interior parameters at equal arc
        // length. For example, Count 4 on a 100-long curve gives stations at 25, 50 and 75.
        var parameters = trimmed.DivideByCount(s.Count, false);
        if (parameters == null || parameters.Length == 0)
        {
            throw new ArgumentException("Rhino không chia được rail theo Count.");
        }

        var warnings = new List<string>();
        var ribs = new List<Rib>();
        for (int i = 0; i < parameters.Length; i++)
        {
            // Cancellation is checked once per station. The catch below lets
            // OperationCanceledException escape Solve, while any other geometry error becomes a
            // warning for that station.
            BlankCancellation.ThrowIfRequested();
            string label = $"Rib {i + 1}";
            // The frame origin lies on the rail, so Station can treat (0,0) in frame coordinates
            // as the rail point.
            if (!trimmed.PerpendicularFrameAt(parameters[i], out Plane frame) || !frame.IsValid)
            {
                warnings.Add(label + ": không dựng được mặt phẳng vuông góc rail.");
                continue;
            }

            try
            {
                var rib = Station(a, b, frame, s, label, warnings);
                if (rib != null)
                {
                    ribs.Add(rib);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                warnings.Add(label + ": lỗi hình học — " + ex.Message);
            }
        }

        // Stations counts every division point tried, including those that only produced warnings.
        return new Result(ribs, warnings, parameters.Length);
    }

    // ---------------- one station ----------------

    private static Rib? Station(Brep a, Brep b, Plane frame, Settings s, string label, List<string> warnings)
    {
        double tol = s.Tolerance;
        // This is the rail point in frame coordinates, used to rank loops, quadrants and tied
        // skins.
        var origin = new Point2d(0, 0);

        var loopA = NearestLoop(a, frame, tol);
        var loopB = NearestLoop(b, frame, tol);
        if (loopA == null || loopB == null)
        {
            warnings.Add(label + ": mặt phẳng tại điểm chia không cắt " + (loopA == null ? "Brep1" : "Brep2") + ".");
            return null;
        }

        // Each plate's skins are judged against the other plate's centroid.
        var centroidA = PlateGeometry.Centroid(loopA);
        var centroidB = PlateGeometry.Centroid(loopB);
        var plateA = Analyse(loopA, centroidA, centroidB, frame, tol);
        var plateB = Analyse(loopB, centroidB, centroidA, frame, tol);
        if (plateA == null || plateB == null)
        {
            warnings.Add(label + ": tiết diện " + (plateA == null ? "Brep1" : "Brep2") + " không phải tấm dày (không tìm được hai mặt da song song).");
            return null;
        }

        ResolveTie(plateA, centroidB, frame, origin);
        ResolveTie(plateB, centroidA, frame, origin);

        // The corner is where the two inner-skin lines cross.
        double cross = plateA.LineDir.X * plateB.LineDir.Y - plateA.LineDir.Y * plateB.LineDir.X;
        // The cross product of two unit directions is the sine of the angle between them. A value
        // of 0.05 corresponds to about 2.9°.
        if (Math.Abs(cross) < 0.05)
        {
            warnings.Add(FormattableString.Invariant($"{label}: hai tấm gần song song (góc {Math.Asin(Math.Min(1, Math.Abs(cross))) * 180 / Math.PI:0.#}°), không có góc để đặt bản mã."));
            return null;
        }

        Vector2d between = plateB.LineBase - plateA.LineBase;
        // Solves LineBaseA + along·DirA = LineBaseB + u·DirB. For A at (0,0) with direction (1,0)
        // and B at (5,3) with direction (0,1), cross is 1 and along is 5, so the corner is (5,0).
        double along = (between.X * plateB.LineDir.Y - between.Y * plateB.LineDir.X) / cross;
        Point2d corner = plateA.LineBase + along * plateA.LineDir;

        // For thicknesses 10 and 12 and Leg 100, reach is 136. A corner farther than this from
        // either inner skin means the plates do not meet here.
        double reach = Math.Max(plateA.Thickness, plateB.Thickness) * 3 + s.Leg;
        if (Distance(plateA.InnerSkin, frame, corner) > reach || Distance(plateB.InnerSkin, frame, corner) > reach)
        {
            warnings.Add(label + ": hai tấm không gặp nhau tại điểm chia này (góc trong cách mặt tấm quá xa).");
            return null;
        }

        // Of the four quadrants around the corner, keep those that lie outside both plates.
        double gap = 0.25 * Math.Min(plateA.Thickness, plateB.Thickness);
        var candidates = new List<(Vector2d DirA, Vector2d DirB, double Distance)>();
        foreach (int signA in new[] { 1, -1 })
        {
            foreach (int signB in new[] { 1, -1 })
            {
                Vector2d dirA = signA * plateA.LineDir;
                Vector2d dirB = signB * plateB.LineDir;
                // The probe sits a quarter of the thinner thickness from the corner along the
                // quadrant's diagonal. A quadrant is kept only if the probe is outside both
                // sections.
                var probe = PlateGeometry.To3d(frame, corner + gap * (dirA + dirB));
                if (plateA.Loop.Contains(probe, frame, tol) == PointContainment.Outside &&
                    plateB.Loop.Contains(probe, frame, tol) == PointContainment.Outside)
                {
                    // Candidates are ranked by how far the middle of the would-be rib lies from
                    // the rail point.
                    Point2d middle = corner + 0.5 * s.Leg * (dirA + dirB);
                    candidates.Add((dirA, dirB, middle.DistanceTo(origin)));
                }
            }
        }

        if (candidates.Count == 0)
        {
            warnings.Add(label + ": không có khoảng trống giữa hai tấm tại góc (tấm chồng lên nhau?).");
            return null;
        }

        var ordered = candidates.OrderBy(cnd => cnd.Distance).ToList();
        // Within tolerance a tie cannot be settled geometrically. The first entry is still used,
        // and the warning tells the user to move the rail.
        if (ordered.Count > 1 && Math.Abs(ordered[1].Distance - ordered[0].Distance) < tol)
        {
            warnings.Add($"{label}: có {ordered.Count} góc trống cách rail như nhau; đã chọn một — dời rail về phía góc cần đặt bản mã.");
        }

        var chosen = ordered[0];
        Vector2d legA = chosen.DirA;
        Vector2d legB = chosen.DirB;
        // These are the absolute sine of the angle between the legs.
        double sine = Math.Abs(legA.X * legB.Y - legA.Y * legB.X);
        Point2d endA = corner + s.Leg * legA;
        Point2d endB = corner + s.Leg * legB;

        // The vertex order (corner, endA, optional opposite corner, endB) gives a triangle or a
        // parallelogram without self-crossing.
        var points = new List<Point2d> { corner, endA };
        if (!s.Triangle)
        {
            points.Add(corner + s.Leg * (legA + legB));
        }

        points.Add(endB);

        List<Curve> outlines;
        if (plateA.Linear && plateB.Linear)
        {
            outlines = new List<Curve> { PlateGeometry.Polygon(frame, points) };
        }
        else
        {
            // Curved plates: grow the outline into the plates and cut the plate sections away.
            double overlap = (Math.Max(Sag(plateA, frame, corner, legA, s.Leg), Sag(plateB, frame, corner, legB, s.Leg)) + 0.5 * Math.Min(plateA.Thickness, plateB.Thickness)) / Math.Max(sine, 0.05);
            // Shifts the corner and both leg ends past the inner skins, so the later subtraction
            // trims the rib exactly to the curved skins.
            var grown = new List<Point2d> { corner - overlap * (legA + legB), endA - overlap * legB, endA };
            if (!s.Triangle)
            {
                grown.Add(corner + s.Leg * (legA + legB));
            }

            grown.Add(endB);
            grown.Add(endB - overlap * legA);

            // A null result from the boolean difference is treated as no pieces.
            var pieces = Curve.CreateBooleanDifference(PlateGeometry.Polygon(frame, grown), new[] { plateA.Loop, plateB.Loop }, tol) ?? Array.Empty<Curve>();
            // corner + Leg/3·(legA + legB) is the centroid of the triangle corner, endA, endB.
            // Closed pieces containing it are preferred, then the largest by area.
            var inside = PlateGeometry.To3d(frame, corner + s.Leg / 3 * (legA + legB));
            var piece = pieces
                .Where(c => c.IsClosed)
                .OrderBy(c => c.Contains(inside, frame, tol) == PointContainment.Inside ? 0 : 1)
                .ThenByDescending(c => Math.Abs(PlateGeometry.Area(c)))
                .FirstOrDefault();
            if (piece == null)
            {
                warnings.Add(label + ": không trừ được tiết diện tấm cong khỏi bản mã.");
                return null;
            }

            outlines = new List<Curve> { piece };
        }

        // Area is the flat outline area, measured before extrusion.
        double area = outlines.Sum(c => Math.Abs(PlateGeometry.Area(c)));
        var solids = PlateGeometry.ExtrudeSymmetric(outlines, s.Thickness, tol);
        // Anything other than exactly one solid is reported as a failure for this station.
        if (solids.Count != 1)
        {
            warnings.Add(FormattableString.Invariant($"{label}: không đùn được bản mã dày {s.Thickness:0.###}."));
            return null;
        }

        return new Rib(solids[0], frame, PlateGeometry.To3d(frame, corner), area);
    }

    private static Curve? NearestLoop(Brep brep, Plane frame, double tol)
    {
        // Loops that contain the rail point or touch it sort first, then loops nearer the rail
        // point.
        return PlateGeometry.SectionLoops(brep, frame, tol)
            .OrderBy(l => l.Contains(frame.Origin, frame, tol) == PointContainment.Outside ? 1 : 0)
            .ThenBy(l => Distance(l, frame, new Point2d(0, 0)))
            .FirstOrDefault();
    }

    private static double Distance(Curve curve, Plane frame, Point2d point)
    {
        var p3 = PlateGeometry.To3d(frame, point);
        // A failed closest-point search yields MaxValue, which sorts last and exceeds any reach.
        return curve.ClosestPoint(p3, out double t) ? curve.PointAt(t).DistanceTo(p3) : double.MaxValue;
    }

    /// <summary>
    /// Analyse and SetLine fill these mutable fields. ResolveTie may later swap the skins and
    /// recompute the line.
    /// </summary>
    private sealed class Plate
    {
        public Curve Loop = null!;
        public Point2d Centroid;
        public Curve InnerSkin = null!;
        public Curve OuterSkin = null!;
        public double SkinDifference;
        public double Thickness;
        public Point2d LineBase;
        public Vector2d LineDir;
        public bool Linear;
    }

    // Reads a plate section: the two longest kink-free segments are its skins, their distance its thickness.
    private static Plate? Analyse(Curve loop, Point3d loopCentroid, Point3d otherCentroid, Plane frame, double tol)
    {
        var segments = PlateGeometry.SplitAtKinks(loop).OrderByDescending(c => c.GetLength()).ToList();
        if (segments.Count < 2)
        {
            return null;
        }

        var skin = segments[0];
        var end = segments[1];

        var tail = segments.Count > 2 ? segments[2].GetLength() : 0;
        // The second-longest segment must be at least 1.5 times the third. Lengths 100, 100, 10,
        // 10 pass, while 100, 40, 30 fail because 40 < 45.
        if (end.GetLength() < 1.5 * tail)
        {
            return null;
        }

        var middle = skin.PointAtNormalizedLength(0.5);
        // Thickness is measured from the midpoint of the longest segment to the second. A zero or
        // near-zero gap means the two segments are not parallel skins.
        if (!end.ClosestPoint(middle, out double t) || middle.DistanceTo(end.PointAt(t)) <= tol)
        {
            return null;
        }

        // The skin nearer the other plate's centroid is taken as the inner one, and the difference
        // is kept for ResolveTie.
        var dist1 = DistanceTo(skin, otherCentroid);
        var dist2 = DistanceTo(end, otherCentroid);

        Plate plate = new()
        {
            Loop = loop,
            Thickness = middle.DistanceTo(end.PointAt(t)),
            Centroid = PlateGeometry.To2d(frame, loopCentroid),
            InnerSkin = dist1 <= dist2 ? skin : end,
            OuterSkin = dist1 <= dist2 ? end : skin,
            SkinDifference = Math.Abs(dist1 - dist2),
        };

        SetLine(plate, frame, otherCentroid, tol);
        return plate;
    }

    // When both skins are about equally far from the other plate, take the skin nearer the rail as the inner one.
    private static void ResolveTie(Plate plate, Point3d otherCentroid, Plane frame, Point2d origin)
    {
        // For a plate of thickness 10, distances differing by 2.5 or more are decisive and the
        // skins are left as they are.
        if (plate.SkinDifference >= 0.25 * plate.Thickness)
        {
            return;
        }

        if (DistanceTo(plate.OuterSkin, PlateGeometry.To3d(frame, origin)) < DistanceTo(plate.InnerSkin, PlateGeometry.To3d(frame, origin)))
        {
            (plate.InnerSkin, plate.OuterSkin) = (plate.OuterSkin, plate.InnerSkin);
            // After the swap the line is recomputed. With 1e-9 the linearity check in SetLine uses
            // its 1e-6 floor.
            SetLine(plate, frame, otherCentroid, 1e-9);
        }
    }

    // The line of the inner skin: the chord for a straight skin, otherwise the tangent at the end nearer the other plate.
    private static void SetLine(Plate plate, Plane frame, Point3d toward, double tol)
    {
        var bottom = plate.InnerSkin;
        // Linear decides whether Station builds the outline directly or subtracts the sections,
        // and whether Sag returns 0.
        plate.Linear = bottom.IsLinear(Math.Max(tol, 1e-6));
        var start = bottom.PointAtStart;
        var end = bottom.PointAtEnd;

        if (plate.Linear)
        {
            plate.LineBase = PlateGeometry.To2d(frame, start);
            Vector2d v = PlateGeometry.To2d(frame, end) - plate.LineBase;
            v.Unitize();
            plate.LineDir = v;
        }
        else
        {
            // The end nearer the other plate's centroid is used, since that end lies near the
            // corner.
            var atStart = start.DistanceTo(toward) <= end.DistanceTo(toward);
            var base3 = atStart ? start : end;
            Vector3d tangent = bottom.TangentAt(atStart ? bottom.Domain.T0 : bottom.Domain.T1);

            plate.LineBase = PlateGeometry.To2d(frame, base3);
            // The 3D tangent becomes a 2D direction by projecting a point one tangent-length away.
            Vector2d v = PlateGeometry.To2d(frame, base3 + tangent) - plate.LineBase;
            v.Unitize();
            plate.LineDir = v;
        }
    }

    // Largest distance between a curved inner skin and the straight leg from the corner, sampled at 16 points.
    private static double Sag(Plate plate, Plane frame, Point2d corner, Vector2d dir, double leg)
    {
        if (plate.Linear)
        {
            return 0;
        }

        double sag = 0;
        // Samples lie at leg·i/16 along the leg. For Leg 160 this means every 10 units, from 10 up
        // to 160.
        for (int i = 1; i <= 16; i++)
        {
            var sample = PlateGeometry.To3d(frame, corner + leg * i / 16 * dir);
            sag = Math.Max(sag, DistanceTo(plate.InnerSkin, sample));
        }

        return sag;
    }

    private static double DistanceTo(Curve curve, Point3d point)
    {
        // A failed closest-point search returns MaxValue, so it never counts as close.
        return curve.ClosestPoint(point, out double t) ? curve.PointAt(t).DistanceTo(point) : double.MaxValue;
    }

    /// <summary>
    /// Triangle chooses the three-point outline over the four-point one. Count is the number of
    /// rail segments, and Thickness is the rib's extrusion thickness.
    /// </summary>
    internal sealed record Settings(bool Triangle, double Leg, double EndOffset, int Count, double Thickness, double Tolerance);

    internal sealed record Result(
        IReadOnlyList<Rib> Ribs,
        IReadOnlyList<string> Warnings,
        int Stations);

    /// <summary>
    /// Corner is the 3D corner point, and Area is the flat outline area before extrusion.
    /// </summary>
    internal sealed record Rib(Brep Brep, Plane Plane, Point3d Corner, double Area);
}
