// Stand-in for the Rhino SDK (RhinoCommon): LineCurve, ArcCurve, PolylineCurve and PolyCurve, with their parameterisations.
namespace Rhino.Geometry;

public class LineCurve : Curve
{
    private Line line;
    private Interval t;

    public LineCurve() : this(new Line(Point3d.Origin, new Point3d(1, 0, 0))) { }
    public LineCurve(Line line) : this(line, 0, line.Length > 0 ? line.Length : 1) { }
    public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
    public LineCurve(Line line, double t0, double t1) { this.line = line; t = new Interval(t0, t1); }

    public Line Line
    {
        get => line;
        set { line = value; Changed(); }
    }

    internal override List<CurvePiece> BuildPieces() => new List<CurvePiece> { CurvePiece.Of(line, t.T0, t.T1) };
    internal override Interval GetDomain() => t;
    internal override void SetDomain(Interval domain) => t = domain;
    internal override Curve SubCurve(double t0, double t1) => new LineCurve(new Line(PointAt(t0), PointAt(t1)), t0, t1);
    internal override void ReverseData() { line.Flip(); t = new Interval(-t.T1, -t.T0); }
    internal override void CopyDataFrom(Curve source) { var s = (LineCurve)source; line = s.line; t = s.t; Changed(); }
    public override bool IsClosed => false;
    public override bool IsValid => !Disposed && line.IsValid && t.IsIncreasing;

    public override bool Transform(Transform xform)
    {
        bool ok = line.Transform(xform);
        Changed();
        return ok;
    }

    internal override Curve MergeExtension(List<Curve> parts) => new LineCurve(parts[0].PointAtStart, parts[parts.Count - 1].PointAtEnd);

    public override bool SetStartPoint(Point3d point) { line.From = point; Changed(); return true; }
    public override bool SetEndPoint(Point3d point) { line.To = point; Changed(); return true; }
}

public class ArcCurve : Curve
{
    private Arc arc;
    private Interval t;

    public ArcCurve(Arc arc) : this(arc, 0, arc.Length > 0 ? arc.Length : 1) { }
    public ArcCurve(Arc arc, double t0, double t1) { this.arc = arc; t = new Interval(t0, t1); }
    public ArcCurve(Circle circle) : this(new Arc(circle, 2 * Math.PI)) { }

    public Arc Arc => arc;
    public bool IsCompleteCircle => arc.IsCircle;

    internal override List<CurvePiece> BuildPieces() => new List<CurvePiece> { CurvePiece.Of(arc, t.T0, t.T1) };
    internal override Interval GetDomain() => t;
    internal override void SetDomain(Interval domain) => t = domain;
    internal override Curve SubCurve(double t0, double t1) { var p = Pieces[0]; return p.Sub(p.S(t0), p.S(t1)).ToCurve(); }
    internal override void ReverseData() { arc.Reverse(); t = new Interval(-t.T1, -t.T0); }
    internal override void CopyDataFrom(Curve source) { var s = (ArcCurve)source; arc = s.arc; t = s.t; Changed(); }
    public override bool IsClosed => arc.IsCircle;
    public override bool IsValid => !Disposed && arc.IsValid && t.IsIncreasing;
    public override int Degree => 2;

    // Only a similarity keeps an arc an arc; the plane's axes are mapped so the angles stay the same.
    public override bool Transform(Transform xform)
    {
        var pl = arc.Plane;
        var o = xform * pl.Origin;
        var x = xform * (pl.Origin + pl.XAxis) - o;
        var y = xform * (pl.Origin + pl.YAxis) - o;
        double sx = x.Length, sy = y.Length;
        if (sx <= 0 || Math.Abs(sx - sy) > 1e-9 * sx || Math.Abs(x * y) > 1e-9 * sx * sy) return false;
        arc = new Arc(new Circle(new Plane(o, x, y), arc.Radius * sx), arc.AngleDomain);
        Changed();
        return true;
    }

    // As Rhino: the arc through the kept end, with its tangent there, to the new point (not for circles).
    public override bool SetStartPoint(Point3d point)
    {
        if (arc.IsCircle) return false;
        var a = new Arc(PointAtEnd, -TangentAtEnd, point);
        if (!a.IsValid) return false;
        a.Reverse();
        arc = a;
        Changed();
        return true;
    }

    public override bool SetEndPoint(Point3d point)
    {
        if (arc.IsCircle) return false;
        var a = new Arc(PointAtStart, TangentAtStart, point);
        if (!a.IsValid) return false;
        arc = a;
        Changed();
        return true;
    }

    // Two arcs of one circle meeting end to start stay one arc.
    internal override Curve JoinTwo(Curve a, Curve b)
    {
        if (a is ArcCurve x && b is ArcCurve y && x.PointAtEnd.DistanceTo(y.PointAtStart) <= RhinoMath.ZeroTolerance * 100)
        {
            double sweep = Math.Min(x.arc.Angle + y.arc.Angle, 2 * Math.PI);
            var joined = new Arc(new Circle(x.arc.Plane, x.arc.Radius), new Interval(x.arc.AngleDomain.T0, x.arc.AngleDomain.T0 + sweep));
            return new ArcCurve(joined, x.t.T0, x.t.T1 + y.t.Length);
        }
        return base.JoinTwo(a, b);
    }

    internal override Curve MergeExtension(List<Curve> parts)
    {
        if (parts.All(p => p is ArcCurve)) return parts.Aggregate((a, b) => JoinTwo(a, b));
        return base.MergeExtension(parts);
    }
}

public class PolylineCurve : Curve
{
    private List<Point3d> pts;
    private List<double> ts;

    public PolylineCurve(IEnumerable<Point3d> points)
    {
        pts = points.ToList();
        ts = Enumerable.Range(0, pts.Count).Select(i => (double)i).ToList();
    }
    internal PolylineCurve(IEnumerable<Point3d> points, IEnumerable<double> parameters) { pts = points.ToList(); ts = parameters.ToList(); }

    public int PointCount => pts.Count;
    public Point3d Point(int index) => pts[index];
    public void SetPoint(int index, Point3d point) { pts[index] = point; Changed(); }
    public Polyline ToPolyline() => new Polyline(pts);

    internal override List<CurvePiece> BuildPieces()
    {
        var result = new List<CurvePiece>();
        for (int i = 0; i + 1 < pts.Count; i++) result.Add(CurvePiece.Of(new Line(pts[i], pts[i + 1]), ts[i], ts[i + 1]));
        return result;
    }

    internal override Interval GetDomain() => ts.Count == 0 ? new Interval(0, 0) : new Interval(ts[0], ts[ts.Count - 1]);

    internal override void SetDomain(Interval domain)
    {
        var d = GetDomain();
        for (int i = 0; i < ts.Count; i++) ts[i] = domain.ParameterAt(d.NormalizedParameterAt(ts[i]));
    }

    internal override Curve SubCurve(double t0, double t1)
    {
        var p = new List<Point3d> { PointAt(t0) };
        var t = new List<double> { t0 };
        for (int i = 0; i < pts.Count; i++)
            if (ts[i] > t0 && ts[i] < t1) { p.Add(pts[i]); t.Add(ts[i]); }
        p.Add(PointAt(t1));
        t.Add(t1);
        return new PolylineCurve(p, t);
    }

    internal override void ReverseData()
    {
        pts.Reverse();
        ts = ts.Select(x => -x).Reverse().ToList();
    }

    internal override void CopyDataFrom(Curve source)
    {
        var s = (PolylineCurve)source;
        pts = new List<Point3d>(s.pts);
        ts = new List<double>(s.ts);
        Changed();
    }

    public override int Degree => 1;
    /// <summary>
    /// Checks only the first and last parameters; Rhino's PolylineCurve also needs every parameter
    /// to be greater than the one before it.
    /// </summary>
    public override bool IsValid => !Disposed && pts.Count >= 2 && GetDomain().IsIncreasing;
    public override bool IsClosed => pts.Count >= 4 && pts[0].DistanceTo(pts[pts.Count - 1]) <= RhinoMath.ZeroTolerance;

    public override bool Transform(Transform xform)
    {
        for (int i = 0; i < pts.Count; i++) pts[i] = xform * pts[i];
        Changed();
        return true;
    }

    public override bool SetStartPoint(Point3d point) { if (pts.Count == 0) return false; pts[0] = point; Changed(); return true; }
    public override bool SetEndPoint(Point3d point) { if (pts.Count == 0) return false; pts[pts.Count - 1] = point; Changed(); return true; }

    // A vertex closer than the tolerance to the one kept before it goes; the end vertex stays in place of that one.
    public override bool RemoveShortSegments(double tolerance)
    {
        if (pts.Count < 3) return false;
        var p = new List<Point3d> { pts[0] };
        var t = new List<double> { ts[0] };
        for (int i = 1; i < pts.Count; i++)
        {
            if (pts[i].DistanceTo(p[p.Count - 1]) >= tolerance) { p.Add(pts[i]); t.Add(ts[i]); }
            else if (i == pts.Count - 1 && p.Count > 1) { p[p.Count - 1] = pts[i]; t[t.Count - 1] = ts[i]; }
        }
        if (p.Count < 2 || p.Count == pts.Count) return false;
        pts = p;
        ts = t;
        Changed();
        return true;
    }

    internal override void CollectSegments(List<Curve> into)
    {
        foreach (var p in Pieces) into.Add(new LineCurve(p.Line, p.T0, p.T1));
    }

    // A straight extension moves the end vertex along the end segment.
    internal override Curve MergeExtension(List<Curve> parts)
    {
        var copy = (PolylineCurve)DuplicateCurve();
        if (parts[0] != null && !(parts[0] is PolylineCurve)) copy.pts[0] = parts[0].PointAtStart;
        if (!(parts[parts.Count - 1] is PolylineCurve)) copy.pts[copy.pts.Count - 1] = parts[parts.Count - 1].PointAtEnd;
        copy.Changed();
        return copy;
    }
}

public class PolyCurve : Curve
{
    private List<Curve> segs = new List<Curve>();
    private List<double> segT = new List<double>();

    public PolyCurve() { }

    public int SegmentCount => segs.Count;
    public Curve[] Explode() => segs.Select(s => s.DuplicateCurve()).ToArray();

    // Appends a copy of the curve, its start moved onto the current end as Rhino does.
    public bool Append(Curve curve)
    {
        if (curve == null || !curve.IsValid) return false;
        if (segs.Count > 0 && (IsClosed || curve.IsClosed)) return false;
        var c = curve.DuplicateCurve();
        if (segs.Count > 0 && c.PointAtStart.DistanceTo(PointAtEnd) > 0) c.SetStartPoint(PointAtEnd);
        double t0 = segT.Count == 0 ? c.Domain.T0 : segT[segT.Count - 1];
        AddRaw(c, t0, t0 + c.Domain.Length);
        return true;
    }

    public bool Append(Line line) => Append(new LineCurve(line));
    public bool Append(Arc arc) => Append(new ArcCurve(arc));

    private void AddRaw(Curve c, double t0, double t1)
    {
        if (segT.Count == 0) segT.Add(t0);
        segs.Add(c);
        segT.Add(t1);
        Changed();
    }

    // Parameter of segment i (its own domain) from the polycurve parameter, and back.
    private double ToSegment(int i, double t)
    {
        var d = segs[i].Domain;
        double span = segT[i + 1] - segT[i];
        return span == 0 ? d.T0 : d.T0 + (t - segT[i]) / span * d.Length;
    }

    private double ToOuter(int i, double s)
    {
        var d = segs[i].Domain;
        return d.Length == 0 ? segT[i] : segT[i] + (s - d.T0) / d.Length * (segT[i + 1] - segT[i]);
    }

    internal override List<CurvePiece> BuildPieces()
    {
        var result = new List<CurvePiece>();
        for (int i = 0; i < segs.Count; i++)
            foreach (var p in segs[i].Pieces)
            {
                var q = p;
                q.T0 = ToOuter(i, p.T0);
                q.T1 = ToOuter(i, p.T1);
                result.Add(q);
            }
        return result;
    }

    public override Point3d PointAt(double t)
    {
        if (segs.Count == 0) return Point3d.Unset;
        int i = SegmentAt(t);
        return segs[i].PointAt(ToSegment(i, t));
    }

    public override Vector3d TangentAt(double t)
    {
        if (segs.Count == 0) return Vector3d.Unset;
        int i = SegmentAt(t);
        return segs[i].TangentAt(ToSegment(i, t));
    }

    public override Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
    {
        int i = SegmentAt(t);
        if (side == CurveEvaluationSide.Below && i > 0 && t <= segT[i]) i--;
        var result = segs[i].DerivativeAt(ToSegment(i, t), derivativeCount, side);
        // chain rule: the segment runs at its own parameter speed
        double k = segT[i + 1] == segT[i] ? 0 : segs[i].Domain.Length / (segT[i + 1] - segT[i]);
        double f = 1;
        for (int d = 1; d < result.Length; d++) { f *= k; result[d] = result[d] * f; }
        return result;
    }

    private int SegmentAt(double t)
    {
        int i = 0;
        while (i < segs.Count - 1 && t >= segT[i + 1]) i++;
        return i;
    }

    internal override Interval GetDomain() => segT.Count == 0 ? new Interval(0, 0) : new Interval(segT[0], segT[segT.Count - 1]);

    internal override void SetDomain(Interval domain)
    {
        var d = GetDomain();
        for (int i = 0; i < segT.Count; i++) segT[i] = domain.ParameterAt(d.NormalizedParameterAt(segT[i]));
    }

    internal override Curve SubCurve(double t0, double t1)
    {
        var result = new PolyCurve();
        for (int i = 0; i < segs.Count; i++)
        {
            double a = Math.Max(t0, segT[i]), b = Math.Min(t1, segT[i + 1]);
            if (b - a <= RhinoMath.ZeroTolerance * Math.Max(1, Math.Abs(segT[i + 1] - segT[i]))) continue;
            var piece = a == segT[i] && b == segT[i + 1] ? segs[i].DuplicateCurve() : segs[i].SubCurve(ToSegment(i, a), ToSegment(i, b));
            result.AddRaw(piece, a, b);
        }
        return result.segs.Count == 0 ? null : result;
    }

    internal override void ReverseData()
    {
        segs.Reverse();
        foreach (var s in segs) s.Reverse();
        segT = segT.Select(x => -x).Reverse().ToList();
    }

    internal override void CopyDataFrom(Curve source)
    {
        var s = (PolyCurve)source;
        segs = s.segs.Select(c => c.DuplicateCurve()).ToList();
        segT = new List<double>(s.segT);
        Changed();
    }

    public override int Degree => segs.Count == 0 ? 1 : segs.Max(s => s.Degree);
    /// <summary>
    /// Checks only that there is a segment and that each one is valid; Rhino's PolyCurve is also
    /// invalid where one segment's end does not meet the next one's start.
    /// </summary>
    public override bool IsValid => !Disposed && segs.Count > 0 && segs.All(s => s.IsValid);

    public override bool Transform(Transform xform)
    {
        bool ok = true;
        foreach (var s in segs) ok &= s.Transform(xform);
        Changed();
        return ok;
    }

    public override bool SetStartPoint(Point3d point) { bool ok = segs.Count > 0 && segs[0].SetStartPoint(point); Changed(); return ok; }
    public override bool SetEndPoint(Point3d point) { bool ok = segs.Count > 0 && segs[segs.Count - 1].SetEndPoint(point); Changed(); return ok; }

    // A short segment goes and the next one (for the last, the one before) stretches over its place.
    public override bool RemoveShortSegments(double tolerance)
    {
        bool changed = false;
        foreach (var s in segs) changed |= s.RemoveShortSegments(tolerance);
        for (int i = 0; segs.Count > 1 && i < segs.Count; i++)
        {
            if (segs[i].GetLength() >= tolerance) continue;
            if (i + 1 < segs.Count) { segs[i + 1].SetStartPoint(segs[i].PointAtStart); segT.RemoveAt(i + 1); }
            else { segs[i - 1].SetEndPoint(segs[i].PointAtEnd); segT.RemoveAt(i); }
            segs.RemoveAt(i--);
            changed = true;
        }
        if (changed) Changed();
        return changed;
    }

    internal override void CollectSegments(List<Curve> into)
    {
        foreach (var s in segs) s.CollectSegments(into);
    }

    public override NurbsCurve ToNurbsCurve() => NurbsCurve.JoinSegments(segs.Select(s => s.ToNurbsCurve()).ToList(), GetDomain());

    internal override Curve JoinTwo(Curve a, Curve b)
    {
        var pc = new PolyCurve();
        if (!pc.Append(a) || !pc.Append(b)) return null;
        return pc;
    }
}
