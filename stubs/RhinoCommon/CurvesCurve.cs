// Stand-in for the Rhino SDK (RhinoCommon): Curve, the base of all curves, evaluated for real on its line and arc pieces; curve enums.
using Rhino.DocObjects;

namespace Rhino.Geometry;

/// <summary>
/// Declares the enums that the curve methods take or return, along with a curve model that stores
/// each curve as a list of straight and circular pieces. Each piece carries the span of the curve's
/// parameter it covers and maps that span onto its own 0..1 value. Curve builds the piece list from
/// its subclass the first time it is needed and caches it. Changed drops the cache; the domain
/// setter, Reverse and ChangeClosedCurveSeam call it after they alter the data. Point evaluation
/// finds a piece by binary search on the piece start parameters. Length, division, closest point
/// and the join, trim and split methods work on those pieces or on a polygon built from them, and
/// edits go through the subclass hooks SubCurve, ReverseData, SetDomain and CopyDataFrom.
/// </summary>
public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
public enum CurveExtensionStyle { Line = 0, Smooth = 2 }
public enum CurveOffsetCornerStyle { Sharp = 1, Round = 2 }
public enum CurveOrientation { Undefined = 0, Clockwise = -1, CounterClockwise = 1 }
public enum CurveEvaluationSide { Default = 0, Below = -1, Above = 1 }
public enum RegionContainment { Disjoint = 0, MutualIntersection = 1, AInsideB = 2, BInsideA = 3 }
public enum Continuity
{
    C0_continuous = 1, G1_continuous = 4,
    C0_locus_continuous = 6, G1_locus_continuous = 9, G2_locus_continuous = 10,
}

// One straight or circular piece of a curve over [T0,T1] of the curve's parameter; both kinds are
// linear in arc length over that interval.
internal struct CurvePiece
{
    public bool IsArc;
    public Line Line;
    public Arc Arc;
    public double T0, T1;

    public static CurvePiece Of(Line line, double t0, double t1) => new CurvePiece { Line = line, T0 = t0, T1 = t1 };
    public static CurvePiece Of(Arc arc, double t0, double t1) => new CurvePiece { IsArc = true, Arc = arc, T0 = t0, T1 = t1 };

    public double Length => IsArc ? Arc.Length : Line.Length;
    public double S(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
    public double T(double s) => T0 + s * (T1 - T0);
    public Point3d At(double s) => IsArc ? Arc.PointAt(Arc.AngleDomain.T0 + s * Arc.Angle) : Line.PointAt(s);
    public Point3d Start => At(0);
    public Point3d End => At(1);

    public Vector3d Tangent(double s)
    {
        Vector3d v = IsArc ? Arc.TangentAt(Arc.AngleDomain.T0 + s * Arc.Angle) : Line.Direction;
        v.Unitize();
        return v;
    }

    // Derivative with respect to s (the piece's own 0..1 parameter).
    public Vector3d D1(double s)
    {
        if (!IsArc) return Line.Direction;
        var t = Tangent(s);
        return t * Arc.Length;
    }

    public Vector3d D2(double s)
    {
        if (!IsArc) return Vector3d.Zero;
        double a = Arc.Angle;
        return (Arc.Center - At(s)) * (a * a);
    }

    public double Closest(Point3d p)
    {
        if (!IsArc)
        {
            var d = Line.Direction;
            double l2 = d.SquareLength;
            return l2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((p - Line.From) * d) / l2));
        }
        var pl = Arc.Plane;
        var v = p - pl.Origin;
        double x = v * pl.XAxis, y = v * pl.YAxis;
        if (x == 0 && y == 0) return 0;
        double rel = Math.Atan2(y, x) - Arc.AngleDomain.T0;
        double full = 2 * Math.PI;
        rel = ((rel % full) + full) % full;
        double sweep = Arc.Angle;
        if (rel <= sweep) return sweep == 0 ? 0 : rel / sweep;
        return p.DistanceTo(At(0)) <= p.DistanceTo(At(1)) ? 0 : 1;
    }

    public CurvePiece Sub(double s0, double s1)
    {
        if (!IsArc) return Of(new Line(At(s0), At(s1)), T(s0), T(s1));
        var d = Arc.AngleDomain;
        return Of(new Arc(new Circle(Arc.Plane, Arc.Radius), new Interval(d.T0 + s0 * Arc.Angle, d.T0 + s1 * Arc.Angle)), T(s0), T(s1));
    }

    public Curve ToCurve() => IsArc ? new ArcCurve(Arc, T0, T1) : new LineCurve(Line, T0, T1);
}

public abstract class Curve : GeometryBase
{
    private List<CurvePiece> pieces;

    public override ObjectType ObjectType => ObjectType.Curve;

    // The curve as line/arc pieces in its own parameter (NURBS curves give a fine approximation).
    internal abstract List<CurvePiece> BuildPieces();
    internal abstract Interval GetDomain();
    internal abstract void SetDomain(Interval domain);
    // The part between t0 < t1 (both inside the domain), keeping the parameters.
    internal abstract Curve SubCurve(double t0, double t1);
    internal abstract void ReverseData();

    internal List<CurvePiece> Pieces => pieces ??= BuildPieces();
    internal void Changed() { pieces = null; }

    public Interval Domain
    {
        get => GetDomain();
        set { if (value.IsIncreasing) { SetDomain(value); Changed(); } }
    }

    public virtual int Degree => Pieces.Any(p => p.IsArc) ? 2 : 1;
    public override bool IsValid => !Disposed && Pieces.Count > 0 && Domain.IsIncreasing;

    public override GeometryBase Duplicate() => DuplicateCurve();
    public virtual Curve DuplicateCurve()
    {
        var copy = (Curve)base.Duplicate();
        copy.CopyDataFrom(this);
        return copy;
    }
    // Gives a MemberwiseClone its own copies of mutable data.
    internal abstract void CopyDataFrom(Curve source);

    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var box = BoundingBox.Empty;
        foreach (var p in Pieces)
        {
            if (p.IsArc) box.Union(p.Arc.BoundingBox());
            else { box.Union(p.Line.From); box.Union(p.Line.To); }
        }
        return box;
    }

    // ---- evaluation ------------------------------------------------------------------------

    internal int PieceIndex(double t)
    {
        var ps = Pieces;
        int lo = 0, hi = ps.Count - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (ps[mid].T0 <= t) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    public virtual Point3d PointAt(double t)
    {
        if (Pieces.Count == 0) return Point3d.Unset;
        var p = Pieces[PieceIndex(t)];
        return p.At(p.S(t));
    }

    public virtual Vector3d TangentAt(double t)
    {
        if (Pieces.Count == 0) return Vector3d.Unset;
        var ps = Pieces;
        int i = PieceIndex(t);
        // a zero-length piece has no direction: take the nearest one that has
        if (t >= ps[ps.Count - 1].T1) while (i > 0 && ps[i].Length == 0) i--;
        while (i < ps.Count - 1 && ps[i].Length == 0) i++;
        return ps[i].Tangent(ps[i].S(t));
    }

    public Point3d PointAtStart => PointAt(Domain.T0);
    public Point3d PointAtEnd => PointAt(Domain.T1);
    public Vector3d TangentAtStart => TangentAt(Domain.T0);
    public Vector3d TangentAtEnd => TangentAt(Domain.T1);

    public virtual Vector3d[] DerivativeAt(double t, int derivativeCount) => DerivativeAt(t, derivativeCount, CurveEvaluationSide.Default);

    public virtual Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
    {
        var ps = Pieces;
        if (ps.Count == 0) return null;
        int i = PieceIndex(t);
        if (side == CurveEvaluationSide.Below && i > 0 && t <= ps[i].T0) i--;
        var p = ps[i];
        double s = p.S(t), k = p.T1 == p.T0 ? 0 : 1.0 / (p.T1 - p.T0);
        var result = new Vector3d[derivativeCount + 1];
        result[0] = new Vector3d(p.At(s));
        if (derivativeCount >= 1) result[1] = p.D1(s) * k;
        if (derivativeCount >= 2) result[2] = p.D2(s) * (k * k);
        for (int d = 3; d <= derivativeCount; d++) result[d] = Vector3d.Zero;
        return result;
    }

    public virtual Vector3d CurvatureAt(double t)
    {
        var ps = Pieces;
        if (ps.Count == 0) return Vector3d.Unset;
        var p = ps[PieceIndex(t)];
        if (!p.IsArc) return Vector3d.Zero;
        var toCenter = p.Arc.Center - p.At(p.S(t));
        return toCenter / (p.Arc.Radius * p.Arc.Radius);
    }

    // Frame with the tangent as its Z axis, carried along the curve without twist.
    public bool PerpendicularFrameAt(double t, out Plane plane)
    {
        var d = Domain;
        var ps = Pieces;
        Vector3d x = PerpendicularOf(TangentAt(d.T0));
        Vector3d prev = TangentAt(d.T0);
        foreach (var p in ps)
        {
            if (p.T0 >= t) break;
            double s1 = Math.Min(1, p.S(t));
            int steps = p.IsArc ? 16 : 1;
            for (int k = 1; k <= steps; k++)
            {
                var tan = p.Tangent(s1 * k / steps);
                x = RotateFrame(x, prev, tan);
                prev = tan;
            }
        }
        var z = TangentAt(t);
        x = RotateFrame(x, prev, z);
        plane = new Plane(PointAt(t), x, Vector3d.CrossProduct(z, x));
        return plane.IsValid;
    }

    private static Vector3d RotateFrame(Vector3d x, Vector3d from, Vector3d to)
    {
        if (!from.IsTiny() && !to.IsTiny() && !(from - to).IsTiny(1e-12))
            x.Transform(Rhino.Geometry.Transform.Rotation(from, to, Point3d.Origin));
        x = x - (x * to) * to;
        x.Unitize();
        return x;
    }

    internal static Vector3d PerpendicularOf(Vector3d v)
    {
        var x = new Vector3d();
        x.PerpendicularTo(v);
        x.Unitize();
        return x;
    }

    // ---- length --------------------------------------------------------------------------

    public double GetLength() => Pieces.Sum(p => p.Length);
    public double GetLength(Interval subdomain) => Math.Abs(LengthAt(subdomain.T1) - LengthAt(subdomain.T0));

    internal double LengthAt(double t)
    {
        double sum = 0;
        foreach (var p in Pieces)
        {
            if (t >= p.T1) { sum += p.Length; continue; }
            if (t > p.T0) sum += p.Length * p.S(t);
            break;
        }
        return sum;
    }

    internal double ParameterAtLength(double length)
    {
        var ps = Pieces;
        double sum = 0;
        foreach (var p in ps)
        {
            double l = p.Length;
            if (length <= sum + l && l > 0) return p.T(Math.Max(0, (length - sum) / l));
            sum += l;
        }
        return Domain.T1;
    }

    public bool LengthParameter(double segmentLength, out double t)
    {
        double total = GetLength();
        t = RhinoMath.UnsetValue;
        double tiny = 1e-8 * Math.Max(1, total);
        if (segmentLength < -tiny || segmentLength > total + tiny) return false;
        t = ParameterAtLength(Math.Max(0, Math.Min(total, segmentLength)));
        return true;
    }

    public bool NormalizedLengthParameter(double s, out double t)
    {
        t = RhinoMath.UnsetValue;
        if (s < -1e-12 || s > 1 + 1e-12) return false;
        t = ParameterAtLength(Math.Max(0, Math.Min(1, s)) * GetLength());
        return true;
    }

    public Point3d PointAtNormalizedLength(double length)
        => NormalizedLengthParameter(length, out double t) ? PointAt(t) : Point3d.Unset;

    public double[] DivideByCount(int segmentCount, bool includeEnds)
    {
        if (segmentCount < 1) return null;
        double total = GetLength();
        if (total <= 0) return null;
        bool closed = IsClosed;
        var result = new List<double>();
        int first = includeEnds ? 0 : 1;
        int last = includeEnds && !closed ? segmentCount : segmentCount - 1;
        for (int i = first; i <= last; i++)
            result.Add(i == 0 ? Domain.T0 : i == segmentCount ? Domain.T1 : ParameterAtLength(total * i / segmentCount));
        return result.ToArray();
    }

    public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
    {
        var t = DivideByCount(segmentCount, includeEnds);
        points = t?.Select(PointAt).ToArray();
        return t;
    }

    // ---- closest point -------------------------------------------------------------------

    public bool ClosestPoint(Point3d testPoint, out double t) => ClosestPoint(testPoint, out t, 0);

    public bool ClosestPoint(Point3d testPoint, out double t, double maximumDistance)
    {
        t = RhinoMath.UnsetValue;
        if (!testPoint.IsValid) return false;
        double best = double.MaxValue;
        foreach (var p in Pieces)
        {
            double s = p.Closest(testPoint);
            double d = p.At(s).DistanceTo(testPoint);
            if (d < best) { best = d; t = p.T(s); }
        }
        t = RefineClosest(testPoint, t);
        return t != RhinoMath.UnsetValue && (maximumDistance <= 0 || PointAt(t).DistanceTo(testPoint) <= maximumDistance);
    }

    // Exact curves (lines, arcs) need nothing more; a NURBS curve polishes its approximate answer.
    internal virtual double RefineClosest(Point3d testPoint, double t) => t;

    public bool ClosestPoints(Curve otherCurve, out Point3d pointOnThisCurve, out Point3d pointOnOtherCurve)
    {
        pointOnThisCurve = Point3d.Unset;
        pointOnOtherCurve = Point3d.Unset;
        if (otherCurve == null) return false;
        var a = Intersect.CurveMath.Polygon(this);
        var b = Intersect.CurveMath.Polygon(otherCurve);
        double best = double.MaxValue;
        for (int i = 0; i + 1 < a.Count; i++)
            for (int j = 0; j + 1 < b.Count; j++)
            {
                var la = new Line(a[i].Item1, a[i + 1].Item1);
                var lb = new Line(b[j].Item1, b[j + 1].Item1);
                Intersect.CurveMath.SegmentClosest(la, lb, out double sa, out double sb);
                double d = la.PointAt(sa).DistanceTo(lb.PointAt(sb));
                if (d < best) { best = d; pointOnThisCurve = la.PointAt(sa); pointOnOtherCurve = lb.PointAt(sb); }
            }
        if (best == double.MaxValue) return false;
        // polish on the true curves
        for (int k = 0; k < 8; k++)
        {
            if (!ClosestPoint(pointOnOtherCurve, out double ta)) break;
            pointOnThisCurve = PointAt(ta);
            if (!otherCurve.ClosestPoint(pointOnThisCurve, out double tb)) break;
            pointOnOtherCurve = otherCurve.PointAt(tb);
        }
        return true;
    }

    // ---- shape queries -------------------------------------------------------------------

    public virtual bool IsClosed
    {
        get
        {
            var ps = Pieces;
            if (ps.Count == 0) return false;
            if (ps.Count == 1 && !ps[0].IsArc) return false;
            if (ps.Count == 2 && !ps[0].IsArc && !ps[1].IsArc) return false;
            return PointAtStart.DistanceTo(PointAtEnd) <= RhinoMath.ZeroTolerance;
        }
    }

    public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);
    public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
    public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

    public bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = Plane.Unset;
        var ps = Pieces;
        if (ps.Count == 0) return false;
        var pts = Intersect.CurveMath.Polygon(this, true).Select(x => x.Item1).ToList();
        var arc = ps.FirstOrDefault(p => p.IsArc);
        Vector3d normal;
        if (ps.Any(p => p.IsArc)) normal = arc.Arc.Plane.ZAxis;
        else
        {
            // Newell's normal of the point loop; collinear points get the upright plane through them.
            normal = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                normal += new Vector3d((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
            }
            if (normal.Length <= 1e-12 * Math.Max(1, GetBoundingBox(true).Diagonal.SquareLength))
            {
                var dir = PointAtEnd - PointAtStart;
                foreach (var p in pts) if ((p - pts[0]).Length > dir.Length) dir = p - pts[0];
                if (dir.IsTiny()) return false;
                dir.Unitize();
                normal = Vector3d.ZAxis - (Vector3d.ZAxis * dir) * dir;
                if (normal.IsTiny(1e-9)) normal = Vector3d.XAxis - (Vector3d.XAxis * dir) * dir;
            }
        }
        normal.Unitize();
        // one normal per plane whatever the curve's direction: upwards (then towards +X, +Y)
        if (normal.Z < -1e-12 || Math.Abs(normal.Z) <= 1e-12 && (normal.X < -1e-12 || Math.Abs(normal.X) <= 1e-12 && normal.Y < 0)) normal = -normal;
        var origin = PointAtStart;
        foreach (var p in pts) if (Math.Abs((p - origin) * normal) > Math.Max(tolerance, RhinoMath.ZeroTolerance)) return false;
        // X along the start tangent, in the plane
        var x = TangentAtStart - (TangentAtStart * normal) * normal;
        plane = ps.Count == 1 && arc.IsArc ? arc.Arc.Plane : new Plane(origin, x, Vector3d.CrossProduct(normal, x));
        return plane.IsValid;
    }

    public bool IsInPlane(Plane testPlane, double tolerance)
        => Intersect.CurveMath.Polygon(this, true).All(x => Math.Abs(testPlane.DistanceTo(x.Item1)) <= Math.Max(tolerance, RhinoMath.ZeroTolerance));

    public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

    public bool IsLinear(double tolerance)
    {
        var a = PointAtStart; var b = PointAtEnd;
        if (a.DistanceTo(b) <= tolerance) return false;
        var line = new Line(a, b);
        return Intersect.CurveMath.Polygon(this, true).All(x => line.DistanceTo(x.Item1, true) <= Math.Max(tolerance, RhinoMath.ZeroTolerance));
    }

    public bool TryGetArc(out Arc arc) => TryGetArc(out arc, RhinoMath.ZeroTolerance);

    public virtual bool TryGetArc(out Arc arc, double tolerance)
    {
        arc = Arc.Unset;
        var ps = Pieces.Where(p => p.Length > 0).ToList();
        if (ps.Count == 0 || ps.Any(p => !p.IsArc)) return false;
        var first = ps[0].Arc;
        double sweep = 0;
        foreach (var p in ps)
        {
            if (p.Arc.Center.DistanceTo(first.Center) > tolerance || Math.Abs(p.Arc.Radius - first.Radius) > tolerance) return false;
            if (p.Arc.Plane.ZAxis * first.Plane.ZAxis < 1 - 1e-9) return false;
            sweep += p.Arc.Angle;
        }
        arc = new Arc(new Circle(first.Plane, first.Radius), new Interval(first.AngleDomain.T0, first.AngleDomain.T0 + Math.Min(sweep, 2 * Math.PI)));
        return true;
    }

    public bool TryGetCircle(out Circle circle) => TryGetCircle(out circle, RhinoMath.ZeroTolerance);

    public bool TryGetCircle(out Circle circle, double tolerance)
    {
        circle = Circle.Unset;
        if (!TryGetArc(out var arc, tolerance) || Math.Abs(arc.Angle - 2 * Math.PI) > 1e-9 && !IsClosed) return false;
        circle = new Circle(arc.Plane, arc.Radius);
        return true;
    }

    public virtual bool TryGetPolyline(out Polyline polyline)
    {
        polyline = null;
        var ps = Pieces;
        if (ps.Count == 0 || ps.Any(p => p.IsArc) || Degree > 1) return false;
        polyline = new Polyline();
        polyline.Add(ps[0].Line.From);
        foreach (var p in ps) polyline.Add(p.Line.To);
        return true;
    }

    // ---- closed planar curves ------------------------------------------------------------

    public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
    {
        if (!IsClosed || !testPoint.IsValid) return PointContainment.Unset;
        var poly = Intersect.CurveMath.Polygon(this).Select(x => ToPlane(plane, x.Item1)).ToList();
        var p = ToPlane(plane, testPoint);
        double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
        int winding = 0;
        for (int i = 0; i + 1 < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[i + 1];
            if (new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0)).DistanceTo(new Point3d(p.X, p.Y, 0), true) <= tol)
                return PointContainment.Coincident;
            double cross = (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);
            if (a.Y <= p.Y) { if (b.Y > p.Y && cross > 0) winding++; }
            else if (b.Y <= p.Y && cross < 0) winding--;
        }
        return winding != 0 ? PointContainment.Inside : PointContainment.Outside;
    }

    private static Point3d ToPlane(Plane plane, Point3d p)
    {
        var v = p - plane.Origin;
        return new Point3d(v * plane.XAxis, v * plane.YAxis, v * plane.ZAxis);
    }

    internal double SignedArea(Plane plane)
    {
        var poly = Intersect.CurveMath.Polygon(this).Select(x => ToPlane(plane, x.Item1)).ToList();
        double area = 0;
        for (int i = 0; i + 1 < poly.Count; i++) area += poly[i].X * poly[i + 1].Y - poly[i + 1].X * poly[i].Y;
        return area / 2;
    }

    public CurveOrientation ClosedCurveOrientation(Plane plane)
    {
        if (!IsClosed) return CurveOrientation.Undefined;
        double a = SignedArea(plane);
        return a > 0 ? CurveOrientation.CounterClockwise : a < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
    }

    // ---- editing -------------------------------------------------------------------------

    public bool Reverse()
    {
        var d = Domain;
        ReverseData();
        SetDomain(new Interval(-d.T1, -d.T0));
        Changed();
        return true;
    }

    public virtual bool SetStartPoint(Point3d point) => false;
    public virtual bool SetEndPoint(Point3d point) => false;

    // Drops segments shorter than the tolerance (polylines and polycurves); true when one was dropped.
    public virtual bool RemoveShortSegments(double tolerance) => false;

    public bool MakeClosed(double tolerance)
    {
        if (IsClosed) return true;
        var ps = Pieces;
        if (ps.Count < 2 && !ps.Any(p => p.IsArc) || ps.Count == 2 && !ps[0].IsArc && !ps[1].IsArc) return false;
        if (tolerance > 0 && PointAtStart.DistanceTo(PointAtEnd) > tolerance) return false;
        return SetEndPoint(PointAtStart);
    }

    // The same closed curve, starting at t; the domain becomes [t, t + length of the old domain].
    public bool ChangeClosedCurveSeam(double t)
    {
        if (!IsClosed) return false;
        var d = Domain;
        if (t <= d.T0 || t >= d.T1) return true;
        var joined = JoinTwo(SubCurve(t, d.T1), SubCurve(d.T0, t));
        if (joined == null || joined.GetType() != GetType()) return false;
        CopyDataFrom(joined);
        SetDomain(new Interval(t, t + d.Length));
        Changed();
        return true;
    }

    public Curve Trim(double t0, double t1)
    {
        var d = Domain;
        if (t0 == t1 || !RhinoMath.IsValidDouble(t0) || !RhinoMath.IsValidDouble(t1)) return null;
        if (t0 > t1)
        {
            if (!IsClosed) return null;
            var a = t0 < d.T1 ? SubCurve(Math.Max(t0, d.T0), d.T1) : null;
            var b = t1 > d.T0 ? SubCurve(d.T0, Math.Min(t1, d.T1)) : null;
            if (a == null) return b;
            if (b == null) return a;
            var joined = JoinTwo(a, b);
            joined?.SetDomain(new Interval(t0, t1 + d.Length));
            joined?.Changed();
            return joined;
        }
        t0 = Math.Max(t0, d.T0);
        t1 = Math.Min(t1, d.T1);
        if (t1 - t0 <= RhinoMath.ZeroTolerance * Math.Max(1, Math.Abs(d.Length))) return null;
        return SubCurve(t0, t1);
    }

    internal virtual Curve JoinTwo(Curve a, Curve b)
    {
        var joined = JoinCurves(new[] { a, b }, RhinoMath.ZeroTolerance * 100, true);
        return joined.Length == 1 ? joined[0] : null;
    }

    public Curve Trim(CurveEnd side, double length)
    {
        double total = GetLength();
        double l0 = side.HasFlag(CurveEnd.Start) ? length : 0;
        double l1 = side.HasFlag(CurveEnd.End) ? total - length : total;
        if (l0 >= l1) return null;
        return Trim(ParameterAtLength(l0), ParameterAtLength(l1));
    }

    public Curve[] Split(double t)
    {
        var d = Domain;
        if (t <= d.T0 || t >= d.T1) return null;
        return new[] { SubCurve(d.T0, t), SubCurve(t, d.T1) };
    }

    public Curve[] Split(IEnumerable<double> t)
    {
        var d = Domain;
        var cuts = t.Where(x => x > d.T0 && x < d.T1).Distinct().OrderBy(x => x).ToList();
        if (cuts.Count == 0) return new Curve[0];
        var result = new List<Curve>();
        bool closed = IsClosed;
        if (!closed) cuts.Insert(0, d.T0);
        for (int i = 0; i + 1 < cuts.Count; i++) result.Add(SubCurve(cuts[i], cuts[i + 1]));
        if (closed) result.Add(Trim(cuts[cuts.Count - 1], cuts[0]));
        else result.Add(SubCurve(cuts[cuts.Count - 1], d.T1));
        return result.Where(c => c != null).ToArray();
    }

    public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
    {
        if (IsClosed || length < 0) return null;
        if (length == 0 || side == CurveEnd.None) return DuplicateCurve();
        var parts = new List<Curve>();
        var ps = Pieces;
        var first = ps[0]; var last = ps[ps.Count - 1];
        if (side.HasFlag(CurveEnd.Start)) parts.Add(ExtensionPiece(first, 0, length, style));
        parts.Add(DuplicateCurve());
        if (side.HasFlag(CurveEnd.End)) parts.Add(ExtensionPiece(last, 1, length, style));
        return MergeExtension(parts);
    }

    // A line or arc continuing the piece beyond its start (s = 0) or end (s = 1).
    private static Curve ExtensionPiece(CurvePiece p, double s, double length, CurveExtensionStyle style)
    {
        var at = p.At(s);
        if (p.IsArc && style != CurveExtensionStyle.Line)
        {
            var a = p.Arc;
            double da = length / a.Radius * Math.Sign(a.Angle);
            var dom = s == 0 ? new Interval(a.AngleDomain.T0 - da, a.AngleDomain.T0) : new Interval(a.AngleDomain.T1, a.AngleDomain.T1 + da);
            return new ArcCurve(new Arc(new Circle(a.Plane, a.Radius), dom));
        }
        var tan = p.Tangent(s);
        return s == 0 ? new LineCurve(at - tan * length, at) : new LineCurve(at, at + tan * length);
    }

    // Joins the extension pieces to the curve; a straight extension of a straight end merges into it.
    internal virtual Curve MergeExtension(List<Curve> parts)
    {
        var joined = JoinCurves(parts, RhinoMath.ZeroTolerance * 100, true);
        return joined.Length == 1 ? joined[0] : null;
    }

    /// <summary>
    /// In this stub the result is null for any input. Rhino instead extends the curve end across
    /// the given face.
    /// </summary>
    public Curve ExtendOnSurface(CurveEnd side, BrepFace face) => null;

    public virtual NurbsCurve ToNurbsCurve() => NurbsCurve.FromPieces(Pieces);

    public Curve[] DuplicateSegments()
    {
        var result = new List<Curve>();
        CollectSegments(result);
        return result.ToArray();
    }

    internal virtual void CollectSegments(List<Curve> into) => into.Add(DuplicateCurve());

    // Vertices of a polyline within the given deviation, turn angle and edge length.
    internal virtual List<double> FlattenParameters(double tolerance, double angleTolerance, double maxEdge)
    {
        var result = new List<double>();
        var ps = Pieces;
        if (ps.Count == 0) return result;
        result.Add(ps[0].T0);
        foreach (var p in ps)
        {
            int n = 1;
            if (p.IsArc)
            {
                double sweep = Math.Abs(p.Arc.Angle), r = p.Arc.Radius;
                double byAngle = angleTolerance > 0 ? sweep / angleTolerance : 0;
                double byTol = tolerance > 0 && tolerance < r ? sweep / (2 * Math.Acos(1 - tolerance / r)) : 0;
                if (byAngle == 0 && byTol == 0) byAngle = sweep / (Math.PI / 18);
                n = (int)Math.Ceiling(Math.Max(Math.Max(byAngle, byTol), 1));
            }
            if (maxEdge > 0) n = Math.Max(n, (int)Math.Ceiling(p.Length / maxEdge));
            for (int k = 1; k <= n; k++) result.Add(k == n ? p.T1 : p.T((double)k / n));
        }
        return result;
    }

    /// <summary>
    /// In this stub minimumLength is never read, so short segments are kept. Rhino's ToPolyline
    /// uses it as the least allowed segment length.
    /// </summary>
    public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
    {
        var t = FlattenParameters(tolerance, angleTolerance, maximumLength);
        if (t.Count < 2) return null;
        return new PolylineCurve(t.Select(PointAt), t);
    }

    /// <summary>
    /// In this stub subSegmentCount, maxChordLengthRatio, maxAspectRatio, minEdgeLength and
    /// keepStartPoint are ignored, and only the angle, tolerance, maximum edge length and main
    /// segment count shape the result. Rhino applies every one of these settings.
    /// </summary>
    public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
        double maxAspectRatio, double tolerance, double minEdgeLength, double maxEdgeLength, bool keepStartPoint)
    {
        var t = FlattenParameters(tolerance, maxAngleRadians, maxEdgeLength);
        if (mainSegmentCount > 0 && t.Count - 1 < mainSegmentCount)
        {
            var d = Domain;
            t = Enumerable.Range(0, mainSegmentCount + 1).Select(i => d.ParameterAt((double)i / mainSegmentCount)).ToList();
        }
        if (t.Count < 2) return null;
        return new PolylineCurve(t.Select(PointAt), t);
    }

    // Lines and arcs stay; free-form parts become lines within the tolerance.
    public PolyCurve ToArcsAndLines(double tolerance, double angleTolerance, double minimumLength, double maximumLength)
    {
        // In this stub minimumLength goes unused, and maximumLength only limits the lines made
        // from free-form segments. Rhino applies both lengths to the segments it returns.
        var result = new PolyCurve();
        foreach (var seg in DuplicateSegments())
        {
            if (seg is NurbsCurve n && n.Degree > 1)
            {
                var t = n.FlattenParameters(tolerance, angleTolerance, maximumLength);
                for (int i = 0; i + 1 < t.Count; i++) result.Append(new LineCurve(n.PointAt(t[i]), n.PointAt(t[i + 1])));
            }
            else foreach (var p in seg.Pieces) if (p.Length > 0) result.Append(p.IsArc ? new ArcCurve(p.Arc) : new LineCurve(p.Line));
        }
        return result.SegmentCount > 0 ? result : null;
    }

    // Interior joints where the direction turns (G1) and, for a locus test, the seam of a closed curve.
    public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        => GetNextDiscontinuity(continuityType, t0, t1, Math.Cos(RhinoMath.ToRadians(1)), RhinoMath.SqrtEpsilon, out t);

    public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, double cosAngleTolerance, double curvatureTolerance, out double t)
    {
        t = RhinoMath.UnsetValue;
        var ps = Pieces;
        bool up = t1 >= t0;
        double lo = Math.Min(t0, t1), hi = Math.Max(t0, t1);
        var candidates = new List<double>();
        for (int i = 0; i + 1 < ps.Count; i++)
        {
            double at = ps[i].T1;
            if (!(up ? at > lo && at <= hi : at >= lo && at < hi)) continue;
            if (IsBreak(continuityType, ps[i].End, ps[i + 1].Start, at, at, cosAngleTolerance, curvatureTolerance)) candidates.Add(at);
        }
        var d = Domain;
        bool locus = continuityType >= Continuity.C0_locus_continuous && continuityType <= Continuity.G2_locus_continuous;
        bool closed = IsClosed;
        if (locus && (!closed || IsBreak(continuityType, PointAtEnd, PointAtStart, d.T1, d.T0, cosAngleTolerance, curvatureTolerance)))
            candidates.Add(d.T1);
        var hits = candidates.Where(c => up ? c > lo && c <= hi : c >= lo && c < hi).ToList();
        if (hits.Count == 0) return false;
        t = up ? hits.Min() : hits.Max();
        return true;
    }

    // Compares the curve just before tBelow with the curve just after tAbove.
    private bool IsBreak(Continuity c, Point3d end, Point3d start, double tBelow, double tAbove, double cosTol, double curvatureTol)
    {
        if (end.DistanceTo(start) > RhinoMath.ZeroTolerance) return true;
        if (c == Continuity.C0_continuous || c == Continuity.C0_locus_continuous) return false;
        var a = DerivativeAt(tBelow, 2, CurveEvaluationSide.Below);
        var b = DerivativeAt(tAbove, 2, CurveEvaluationSide.Above);
        Vector3d ta = a[1], tb = b[1];
        if (!ta.Unitize() || !tb.Unitize() || ta * tb < cosTol) return true;
        if (c == Continuity.G1_continuous || c == Continuity.G1_locus_continuous) return false;
        return (Curvature(a[1], a[2]) - Curvature(b[1], b[2])).Length > curvatureTol;
    }

    private static Vector3d Curvature(Vector3d d1, Vector3d d2)
    {
        double l2 = d1.SquareLength;
        return l2 == 0 ? Vector3d.Zero : (d2 - (d2 * d1) / l2 * d1) / l2;
    }

    // ---- kernel operations: the stand-in reports what Rhino reports when they fail --------

    public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle) => null;
    public Curve[] OffsetOnSurface(BrepFace face, double distance, double fittingTolerance) => null;

    public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance) => new Curve[0];
    public static Curve[] CreateBooleanDifference(Curve curveA, IEnumerable<Curve> subtractors, double tolerance) => new Curve[0];
    public static Curve[] CreateBooleanIntersection(Curve curveA, Curve curveB, double tolerance) => new Curve[0];
    public static Curve CreateFilletCornersCurve(Curve curve, double radius, double tolerance, double angleTolerance) => null;
    public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance) => new Curve[0];

    // ---- statics with plain real work ------------------------------------------------------

    public static NurbsCurve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        => NurbsCurve.Interpolate(points?.ToList(), degree);

    public static Curve ProjectToPlane(Curve curve, Plane plane)
    {
        if (curve == null) return null;
        var xf = Rhino.Geometry.Transform.PlanarProjection(plane);
        var copy = curve.DuplicateCurve();
        if (copy.Transform(xf)) return copy;
        // arcs seen at a slant are no arcs any more: their NURBS form projects exactly
        var nurbs = curve.ToNurbsCurve();
        return nurbs != null && nurbs.Transform(xf) ? nurbs : null;
    }

    public static RegionContainment PlanarClosedCurveRelationship(Curve curveA, Curve curveB, Plane testPlane, double tolerance)
    {
        var x = Intersect.Intersection.CurveCurve(curveA, curveB, tolerance, tolerance);
        if (x != null && x.Count > 0) return RegionContainment.MutualIntersection;
        if (curveB.Contains(curveA.PointAtStart, testPlane, tolerance) == PointContainment.Inside) return RegionContainment.AInsideB;
        if (curveA.Contains(curveB.PointAtStart, testPlane, tolerance) == PointContainment.Inside) return RegionContainment.BInsideA;
        return RegionContainment.Disjoint;
    }

    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves) => JoinCurves(inputCurves, 0, false);
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

    // Chains curves end to end (reversing where allowed) and closes gaps within the tolerance.
    public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
    {
        if (inputCurves == null) return new Curve[0];
        double tol = Math.Max(joinTolerance, RhinoMath.ZeroTolerance);
        var left = inputCurves.Where(c => c != null && c.IsValid).Select(c => c.DuplicateCurve()).ToList();
        var result = new List<Curve>();
        while (left.Count > 0)
        {
            var chain = new List<Curve> { left[0] };
            left.RemoveAt(0);
            bool grown = true;
            while (grown && !(chain.Count > 1 && chain[chain.Count - 1].PointAtEnd.DistanceTo(chain[0].PointAtStart) <= tol))
            {
                grown = false;
                var end = chain[chain.Count - 1].PointAtEnd;
                var start = chain[0].PointAtStart;
                for (int i = 0; i < left.Count && !grown; i++)
                {
                    var c = left[i];
                    if (c.PointAtStart.DistanceTo(end) <= tol) { chain.Add(c); grown = true; }
                    else if (!preserveDirection && c.PointAtEnd.DistanceTo(end) <= tol) { c.Reverse(); chain.Add(c); grown = true; }
                    else if (c.PointAtEnd.DistanceTo(start) <= tol) { chain.Insert(0, c); grown = true; }
                    else if (!preserveDirection && c.PointAtStart.DistanceTo(start) <= tol) { c.Reverse(); chain.Insert(0, c); grown = true; }
                    if (grown) left.RemoveAt(i);
                }
            }
            result.Add(Chain(chain, tol));
        }
        return result.ToArray();
    }

    private static Curve Chain(List<Curve> chain, double tol)
    {
        bool closes = chain[chain.Count - 1].PointAtEnd.DistanceTo(chain[0].PointAtStart) <= tol
            && (chain.Count > 1 || chain[0].IsClosed || chain[0].PointAtEnd.DistanceTo(chain[0].PointAtStart) > 0);
        if (chain.Count == 1)
        {
            if (closes && !chain[0].IsClosed) chain[0].SetEndPoint(chain[0].PointAtStart);
            return chain[0];
        }
        if (chain.All(c => c.TryGetPolyline(out _)))
        {
            var pts = new Polyline();
            foreach (var c in chain)
            {
                c.TryGetPolyline(out var pl);
                for (int i = pts.Count == 0 ? 0 : 1; i < pl.Count; i++) pts.Add(pl[i]);
            }
            if (closes) pts[pts.Count - 1] = pts[0];
            return new PolylineCurve(pts);
        }
        var pc = new PolyCurve();
        for (int i = 0; i < chain.Count; i++)
        {
            var c = chain[i];
            if (i > 0) c.SetStartPoint(pc.PointAtEnd);
            if (i == chain.Count - 1 && closes) c.SetEndPoint(pc.PointAtStart);
            pc.Append(c);
        }
        return pc;
    }
}
