// Stand-in for the Rhino SDK (RhinoCommon): Rhino.Geometry.Intersect — real line/arc/plane intersections; Brep cases on planar faces.
namespace Rhino.Geometry.Intersect;

public class IntersectionEvent
{
    internal bool overlap;
    public bool IsPoint => !overlap;
    public bool IsOverlap => overlap;
    public Point3d PointA { get; internal set; }
    public Point3d PointA2 { get; internal set; }
    /// <summary>
    /// PointB, PointB2, OverlapA and OverlapB are internal in this stub, so callers outside it
    /// cannot read them; Rhino's IntersectionEvent exposes all four publicly.
    /// </summary>
    internal Point3d PointB { get; set; }
    internal Point3d PointB2 { get; set; }
    public double ParameterA { get; internal set; }
    public double ParameterB { get; internal set; }
    internal Interval OverlapA { get; set; }
    internal Interval OverlapB { get; set; }
}

public class CurveIntersections : IReadOnlyList<IntersectionEvent>
{
    private readonly List<IntersectionEvent> events;
    internal CurveIntersections(List<IntersectionEvent> events) { this.events = events; }
    public int Count => events.Count;
    public IntersectionEvent this[int index] => events[index];
    public IEnumerator<IntersectionEvent> GetEnumerator() => events.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

// Shared pieces of curve math for the curve classes and the intersections.
internal static class CurveMath
{
    // Points (with parameters) of a fine polygon along the curve; arcs are cut into short chords.
    public static List<(Point3d, double)> Polygon(Curve curve, bool coarse = false) => Polygon(curve, coarse ? 1e-4 : 1e-6, coarse ? 15 : 1, out _);

    // The polygon within relative deviation rel (of the curve's size) and the turn angle; deviation gives the absolute value.
    public static List<(Point3d, double)> Polygon(Curve curve, double rel, double angleDegrees, out double deviation)
    {
        var box = curve.GetBoundingBox(false);
        deviation = Math.Max(box.IsValid ? box.Diagonal.Length * rel : rel, 1e-9);
        var t = curve.FlattenParameters(deviation, RhinoMath.ToRadians(angleDegrees), 0);
        return t.Select(x => (curve.PointAt(x), x)).ToList();
    }

    // Parameters (0..1) of the closest points of two segments.
    public static void SegmentClosest(Line a, Line b, out double sa, out double sb)
    {
        var d1 = a.Direction; var d2 = b.Direction; var r = a.From - b.From;
        double A = d1 * d1, E = d2 * d2, F = d2 * r;
        if (A <= 1e-300 && E <= 1e-300) { sa = sb = 0; return; }
        if (A <= 1e-300) { sa = 0; sb = Clamp(F / E); return; }
        double C = d1 * r;
        if (E <= 1e-300) { sb = 0; sa = Clamp(-C / A); return; }
        double B = d1 * d2, den = A * E - B * B;
        sa = den > 1e-14 * A * E ? Clamp((B * F - C * E) / den) : 0;
        sb = (B * sa + F) / E;
        if (sb < 0) { sb = 0; sa = Clamp(-C / A); }
        else if (sb > 1) { sb = 1; sa = Clamp((B - C) / A); }
    }

    public static double Clamp(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

    // Newton steps on both curves towards a common point.
    public static void Refine(Curve a, Curve b, ref double ta, ref double tb)
    {
        var da = a.Domain; var db = b.Domain;
        for (int k = 0; k < 12; k++)
        {
            var ea = a.DerivativeAt(ta, 1); var eb = b.DerivativeAt(tb, 1);
            var diff = new Point3d(ea[0]) - new Point3d(eb[0]);
            if (diff.Length < 1e-12) return;
            Vector3d u = ea[1], v = -eb[1];
            double uu = u * u, uv = u * v, vv = v * v, ud = u * diff, vd = v * diff;
            double den = uu * vv - uv * uv;
            if (Math.Abs(den) < 1e-14 * Math.Max(uu * vv, 1e-300)) return;
            double x = -(vv * ud - uv * vd) / den, y = -(uu * vd - uv * ud) / den;
            double na = Math.Max(da.T0, Math.Min(da.T1, ta + x)), nb = Math.Max(db.T0, Math.Min(db.T1, tb + y));
            if (a.PointAt(na).DistanceTo(b.PointAt(nb)) >= diff.Length) return;
            ta = na; tb = nb;
        }
    }

    public static List<IntersectionEvent> CurveCurve(Curve a, Curve b, double tolerance, double overlapTolerance, bool self)
    {
        double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
        var pa = Polygon(a, 1e-4, 5, out double devA);
        double devB = devA;
        var pb = self ? pa : Polygon(b, 1e-4, 5, out devB);
        double near = tol + 2 * (devA + devB);
        var events = new List<IntersectionEvent>();
        bool closed = self && a.IsClosed;
        for (int i = 0; i + 1 < pa.Count; i++)
        {
            var la = new Line(pa[i].Item1, pa[i + 1].Item1);
            var boxA = new BoundingBox(new[] { la.From, la.To }); boxA.Inflate(near);
            for (int j = self ? i + 2 : 0; j + 1 < pb.Count; j++)
            {
                if (closed && i == 0 && j + 2 == pb.Count) continue;
                var lb = new Line(pb[j].Item1, pb[j + 1].Item1);
                if (!Overlaps(boxA, new BoundingBox(new[] { lb.From, lb.To }))) continue;
                double ta0 = pa[i].Item2, ta1 = pa[i + 1].Item2, tb0 = pb[j].Item2, tb1 = pb[j + 1].Item2;
                if (Collinear(la, lb, tol))
                {
                    // overlap: the stretch of each segment that lies on the other
                    var dir = la.Direction; double len2 = dir.SquareLength;
                    double s0 = ((lb.From - la.From) * dir) / len2, s1 = ((lb.To - la.From) * dir) / len2;
                    double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(1, Math.Max(s0, s1));
                    if (hi < lo) continue;
                    double ua = ta0 + lo * (ta1 - ta0), ub = ta0 + hi * (ta1 - ta0);
                    b.ClosestPoint(la.PointAt(lo), out double va);
                    b.ClosestPoint(la.PointAt(hi), out double vb);
                    if ((hi - lo) * Math.Sqrt(len2) <= tol) AddPoint(events, a.PointAt(ua), ua, b.PointAt(va), va, tol);
                    else AddOverlap(events, a, b, ua, ub, va, vb);
                    continue;
                }
                SegmentClosest(la, lb, out double sa, out double sb);
                if (la.PointAt(sa).DistanceTo(lb.PointAt(sb)) > near) continue;
                double x = ta0 + sa * (ta1 - ta0), y = tb0 + sb * (tb1 - tb0);
                Refine(a, b, ref x, ref y);
                var p = a.PointAt(x); var q = b.PointAt(y);
                if (p.DistanceTo(q) > tol) continue;
                // on one curve, two parameters of nearly one spot are no crossing
                if (self)
                {
                    double along = a.GetLength(new Interval(Math.Min(x, y), Math.Max(x, y)));
                    if (closed) along = Math.Min(along, a.GetLength() - along);
                    if (along <= 10 * tol) continue;
                }
                AddPoint(events, p, x, q, y, tol);
            }
        }
        events.Sort((e, f) => e.ParameterA.CompareTo(f.ParameterA));
        return MergeOverlaps(events);
    }

    private static bool Overlaps(BoundingBox a, BoundingBox b) =>
        a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;

    private static bool Collinear(Line a, Line b, double tol)
    {
        if (a.Length <= tol || b.Length <= tol) return false;
        var inf = new Line(a.From, a.To);
        return inf.DistanceTo(b.From, false) <= tol && inf.DistanceTo(b.To, false) <= tol;
    }

    private static void AddPoint(List<IntersectionEvent> events, Point3d p, double ta, Point3d q, double tb, double tol)
    {
        foreach (var e in events)
        {
            if (e.IsPoint && e.PointA.DistanceTo(p) <= tol && e.PointB.DistanceTo(q) <= tol) return;
            if (e.IsOverlap && e.OverlapA.Min - 1e-12 <= ta && ta <= e.OverlapA.Max + 1e-12) return;
        }
        events.Add(new IntersectionEvent { PointA = p, PointA2 = p, PointB = q, PointB2 = q, ParameterA = ta, ParameterB = tb, OverlapA = new Interval(ta, ta), OverlapB = new Interval(tb, tb) });
    }

    private static void AddOverlap(List<IntersectionEvent> events, Curve a, Curve b, double ua, double ub, double va, double vb)
    {
        events.RemoveAll(e => e.IsPoint && ua - 1e-12 <= e.ParameterA && e.ParameterA <= ub + 1e-12);
        events.Add(new IntersectionEvent
        {
            overlap = true, PointA = a.PointAt(ua), PointA2 = a.PointAt(ub), PointB = b.PointAt(va), PointB2 = b.PointAt(vb),
            ParameterA = ua, ParameterB = va, OverlapA = new Interval(ua, ub), OverlapB = new Interval(va, vb),
        });
    }

    // Overlap pieces that follow each other along A become one overlap.
    private static List<IntersectionEvent> MergeOverlaps(List<IntersectionEvent> events)
    {
        var result = new List<IntersectionEvent>();
        foreach (var e in events)
        {
            var last = result.Count > 0 ? result[result.Count - 1] : null;
            if (e.IsOverlap && last != null && last.IsOverlap && Math.Abs(last.OverlapA.T1 - e.OverlapA.T0) <= 1e-9)
            {
                last.OverlapA = new Interval(last.OverlapA.T0, e.OverlapA.T1);
                last.OverlapB = new Interval(last.OverlapB.T0, e.OverlapB.T1);
                last.PointA2 = e.PointA2;
                last.PointB2 = e.PointB2;
                continue;
            }
            if (e.IsPoint && last != null && last.IsOverlap && last.OverlapA.Min - 1e-9 <= e.ParameterA && e.ParameterA <= last.OverlapA.Max + 1e-9) continue;
            result.Add(e);
        }
        return result;
    }
}

public static class Intersection
{
    public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
    {
        if (curveA == null || curveB == null) return null;
        // overlapTolerance is passed on, but CurveMath.CurveCurve never reads it, so overlaps are
        // judged with tolerance alone; Rhino uses overlapTolerance when it finds overlap regions.
        return new CurveIntersections(CurveMath.CurveCurve(curveA, curveB, tolerance, overlapTolerance, false));
    }

    public static CurveIntersections CurveSelf(Curve curve, double tolerance)
    {
        if (curve == null) return null;
        return new CurveIntersections(CurveMath.CurveCurve(curve, curve, tolerance, tolerance, true));
    }

    private static bool LineLine(Line lineA, Line lineB, out double a, out double b)
    {
        var d1 = lineA.Direction; var d2 = lineB.Direction; var r = lineA.From - lineB.From;
        double A = d1 * d1, B = d1 * d2, E = d2 * d2, C = d1 * r, F = d2 * r;
        double den = A * E - B * B;
        a = b = 0;
        if (A == 0 || E == 0 || den <= 1e-12 * A * E) return false;
        a = (B * F - C * E) / den;
        b = (A * F - B * C) / den;
        return true;
    }

    public static bool LineLine(Line lineA, Line lineB, out double a, out double b, double tolerance, bool finiteSegments)
    {
        if (finiteSegments) CurveMath.SegmentClosest(lineA, lineB, out a, out b);
        else if (!LineLine(lineA, lineB, out a, out b)) return false;
        return tolerance <= 0 || lineA.PointAt(a).DistanceTo(lineB.PointAt(b)) <= tolerance;
    }

    public static bool LinePlane(Line line, Plane plane, out double lineParameter)
    {
        lineParameter = 0;
        double den = line.Direction * plane.ZAxis;
        if (Math.Abs(den) <= 1e-12 * line.Direction.Length) return false;
        lineParameter = ((plane.Origin - line.From) * plane.ZAxis) / den;
        return true;
    }

    public static bool PlanePlane(Plane planeA, Plane planeB, out Line intersectionLine)
    {
        intersectionLine = Line.Unset;
        var n1 = planeA.ZAxis; var n2 = planeB.ZAxis;
        var dir = Vector3d.CrossProduct(n1, n2);
        if (dir.Length <= 1e-12) return false;
        dir.Unitize();
        // the point of the line nearest plane A's origin
        double d1 = n1 * new Vector3d(planeA.Origin), d2 = n2 * new Vector3d(planeB.Origin);
        var p = new Point3d((d1 * Vector3d.CrossProduct(n2, dir) + d2 * Vector3d.CrossProduct(dir, n1)) / (Vector3d.CrossProduct(n1, n2) * dir));
        p += ((planeA.Origin - p) * dir) * dir;
        intersectionLine = new Line(p, p + dir);
        return true;
    }

    // Brep intersections are worked out for planar faces (loops as polygons, arcs in fine chords); a face of a
    // curved surface that the other object reaches needs the kernel and is reported as failed.
    public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
    {
        overlapCurves = new Curve[0];
        intersectionPoints = new Point3d[0];
        if (curve == null || brep == null) return false;
        double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
        var poly = CurveMath.Polygon(curve);
        var hits = new List<(double t, Point3d p)>();
        var overlaps = new List<Line>();
        for (int i = 0; i + 1 < poly.Count; i++)
        {
            var seg = new Line(poly[i].Item1, poly[i + 1].Item1);
            double len = seg.Length;
            if (len <= 0) continue;
            var dir = seg.Direction / len;
            foreach (var f in brep.faceItems)
            {
                if (!Near(f, new BoundingBox(new[] { seg.From, seg.To }), tol)) continue;
                if (!FacePlane(f, tol, out Plane plane, out var loops)) return false;
                double da = plane.DistanceTo(seg.From), db = plane.DistanceTo(seg.To);
                if (Math.Abs(da) <= tol && Math.Abs(db) <= tol)
                {
                    foreach (var iv in Inside(loops, plane.ZAxis, seg.From, dir, tol))
                    {
                        double s0 = Math.Max(0, iv.T0), s1 = Math.Min(len, iv.T1);
                        if (s1 - s0 > tol) overlaps.Add(new Line(seg.PointAt(s0 / len), seg.PointAt(s1 / len)));
                        else if (s1 >= s0 - tol) hits.Add((i + s0 / len, seg.PointAt(Math.Max(0, s0) / len)));
                    }
                    continue;
                }
                if ((da > tol && db > tol) || (da < -tol && db < -tol) || da == db) continue;
                double a = CurveMath.Clamp(da / (da - db));
                var x = seg.PointAt(a);
                if (Inside(loops, plane.ZAxis, x, plane.XAxis, tol).Any(iv => iv.T0 - tol <= 0 && 0 <= iv.T1 + tol)) hits.Add((i + a, x));
            }
        }
        overlapCurves = Curve.JoinCurves(overlaps.Select(l => (Curve)new LineCurve(l)), tol) ?? new Curve[0];
        var points = new List<Point3d>();
        foreach (var (_, p) in hits.OrderBy(h => h.t))
            if (!points.Any(q => q.DistanceTo(p) <= tol) && !overlaps.Any(l => l.DistanceTo(p, true) <= tol)) points.Add(p);
        intersectionPoints = points.ToArray();
        return true;
    }

    public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
    {
        intersectionCurves = new Curve[0];
        intersectionPoints = new Point3d[0];
        if (brepA == null || brepB == null) return false;
        double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
        var segments = new List<Line>();
        var points = new List<Point3d>();
        foreach (var fa in brepA.faceItems)
            foreach (var fb in brepB.faceItems)
            {
                if (!Near(fa, fb.GetBoundingBox(false), tol)) continue;
                if (!FacePlane(fa, tol, out Plane pa, out var la) || !FacePlane(fb, tol, out Plane pb, out var lb)) return false;
                if (!Common(pa, pb, out Point3d o, out Vector3d dir)) continue;
                var ib = Inside(lb, pb.ZAxis, o, dir, tol);
                foreach (var ia in Inside(la, pa.ZAxis, o, dir, tol))
                    foreach (var i in ib)
                    {
                        double s0 = Math.Max(ia.T0, i.T0), s1 = Math.Min(ia.T1, i.T1);
                        if (s1 - s0 > tol) segments.Add(new Line(o + dir * s0, o + dir * s1));
                        else if (s1 >= s0 - tol) points.Add(o + dir * s0);
                    }
            }
        Finish(segments, points, tol, out intersectionCurves, out intersectionPoints);
        return true;
    }

    public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
    {
        intersectionCurves = new Curve[0];
        intersectionPoints = new Point3d[0];
        if (brep == null || !plane.IsValid) return false;
        double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
        var segments = new List<Line>();
        var points = new List<Point3d>();
        foreach (var f in brep.faceItems)
        {
            var d = f.GetBoundingBox(false).GetCorners().Select(c => plane.DistanceTo(c)).ToList();
            if (d.Min() > tol || d.Max() < -tol) continue;
            if (!FacePlane(f, tol, out Plane fp, out var loops)) return false;
            if (!Common(fp, plane, out Point3d o, out Vector3d dir)) continue;
            foreach (var iv in Inside(loops, fp.ZAxis, o, dir, tol))
            {
                if (iv.T1 - iv.T0 > tol) segments.Add(new Line(o + dir * iv.T0, o + dir * iv.T1));
                else points.Add(o + dir * iv.T0);
            }
        }
        Finish(segments, points, tol, out intersectionCurves, out intersectionPoints);
        return true;
    }

    private static bool FacePlane(BrepFace face, double tol, out Plane plane, out List<List<Point3d>> loops)
    {
        loops = null;
        if (!face.Srf.TryGetPlane(out plane, tol)) return false;
        loops = face.LoopCurves.Select(l => l.SelectMany(c => BrepFace.Sample(c)).ToList()).ToList();
        return true;
    }

    private static bool Near(BrepFace face, BoundingBox box, double tol)
    {
        box.Inflate(tol);
        return BoundingBox.Intersection(face.GetBoundingBox(false), box).IsValid;
    }

    // The line two planes share, as a point and a unit direction; none for parallel planes.
    private static bool Common(Plane a, Plane b, out Point3d origin, out Vector3d dir)
    {
        origin = Point3d.Unset; dir = Vector3d.Unset;
        if (Vector3d.CrossProduct(a.ZAxis, b.ZAxis).Length <= 1e-10 || !PlanePlane(a, b, out Line line)) return false;
        origin = line.From; dir = line.Direction; dir.Unitize();
        return true;
    }

    // The stretches (distances along the unit direction from the origin) of a line in the face's plane that lie
    // on the face, boundary included: the loops' crossings with the line, paired up (holes included; a corner
    // within the tolerance of the line counts as on its positive side), and the loop edges lying on the line,
    // merged where they touch.
    private static List<Interval> Inside(List<List<Point3d>> loops, Vector3d normal, Point3d origin, Vector3d dir, double tol)
    {
        var side = Vector3d.CrossProduct(dir, normal);
        side.Unitize();
        var s = new List<double>();
        var all = new List<Interval>();
        foreach (var loop in loops)
            for (int i = 0; i < loop.Count; i++)
            {
                Point3d a = loop[i], b = loop[(i + 1) % loop.Count];
                double da = (a - origin) * side, db = (b - origin) * side;
                if (Math.Abs(da) <= tol) da = 0;
                if (Math.Abs(db) <= tol) db = 0;
                if (da == 0 && db == 0) { var e = new Interval((a - origin) * dir, (b - origin) * dir); e.MakeIncreasing(); all.Add(e); }
                if ((da >= 0) == (db >= 0)) continue;
                s.Add((a + (b - a) * (da / (da - db)) - origin) * dir);
            }
        s.Sort();
        for (int i = 0; i + 1 < s.Count; i += 2) all.Add(new Interval(s[i], s[i + 1]));
        var result = new List<Interval>();
        foreach (var iv in all.OrderBy(iv => iv.T0))
            if (result.Count > 0 && iv.T0 <= result[^1].T1 + tol) result[^1] = new Interval(result[^1].T0, Math.Max(result[^1].T1, iv.T1));
            else result.Add(iv);
        return result;
    }

    // Segments found twice (an edge shared by two faces) are kept once, then joined; lone points off the curves stay points.
    private static void Finish(List<Line> segments, List<Point3d> points, double tol, out Curve[] curves, out Point3d[] lonePoints)
    {
        var unique = new List<Line>();
        foreach (var l in segments)
            if (!unique.Any(u => (u.From.DistanceTo(l.From) <= tol && u.To.DistanceTo(l.To) <= tol) || (u.From.DistanceTo(l.To) <= tol && u.To.DistanceTo(l.From) <= tol)))
                unique.Add(l);
        curves = unique.Count == 0 ? new Curve[0] : Curve.JoinCurves(unique.Select(l => (Curve)new LineCurve(l)), tol) ?? new Curve[0];
        var lone = new List<Point3d>();
        foreach (var p in points)
            if (!unique.Any(l => l.DistanceTo(p, true) <= tol) && !lone.Any(q => q.DistanceTo(p) <= tol)) lone.Add(p);
        lonePoints = lone.ToArray();
    }
}
