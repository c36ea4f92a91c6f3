// Stand-in for the Rhino SDK (RhinoCommon): Surface, PlaneSurface, SumSurface, NurbsSurface, RevSurface, Extrusion.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public enum IsoStatus { None = 0, X = 1, Y = 2, West = 3, South = 4, East = 5, North = 6 }

// Surfaces are evaluated through PointAt; the numeric helpers here (normal, closest point, plane test,
// area) work on any of them by sampling and a few Newton steps.
public abstract class Surface : GeometryBase
{
    public override ObjectType ObjectType => ObjectType.Surface;

    public abstract Interval Domain(int direction);
    public abstract Point3d PointAt(double u, double v);

    public virtual Vector3d NormalAt(double u, double v)
    {
        Partials(u, v, out var su, out var sv);
        var n = Vector3d.CrossProduct(su, sv);
        n.Unitize();
        return n;
    }

    internal void Partials(double u, double v, out Vector3d su, out Vector3d sv)
    {
        Interval du = Domain(0), dv = Domain(1);
        double hu = Math.Max(Math.Abs(du.Length), 1e-9) * 1e-6, hv = Math.Max(Math.Abs(dv.Length), 1e-9) * 1e-6;
        double u0 = Math.Max(du.Min, u - hu), u1 = Math.Min(du.Max, u + hu);
        double v0 = Math.Max(dv.Min, v - hv), v1 = Math.Min(dv.Max, v + hv);
        su = (PointAt(u1, v) - PointAt(u0, v)) / (u1 - u0);
        sv = (PointAt(u, v1) - PointAt(u, v0)) / (v1 - v0);
    }

    public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
    {
        Interval du = Domain(0), dv = Domain(1);
        const int n = 24;
        u = du.Mid; v = dv.Mid;
        double best = double.MaxValue;
        for (int i = 0; i <= n; i++)
            for (int j = 0; j <= n; j++)
            {
                double uu = du.ParameterAt(i / (double)n), vv = dv.ParameterAt(j / (double)n);
                double d = PointAt(uu, vv).DistanceToSquared(testPoint);
                if (d < best) { best = d; u = uu; v = vv; }
            }
        for (int it = 0; it < 30; it++)
        {
            Partials(u, v, out var su, out var sv);
            var r = testPoint - PointAt(u, v);
            double a = su * su, b = su * sv, c = sv * sv, e = r * su, f = r * sv;
            double det = a * c - b * b;
            if (Math.Abs(det) < 1e-30) break;
            double dU = (e * c - f * b) / det, dV = (a * f - b * e) / det;
            u = Math.Min(du.Max, Math.Max(du.Min, u + dU));
            v = Math.Min(dv.Max, Math.Max(dv.Min, v + dV));
            if (Math.Abs(dU) < 1e-12 * (1 + Math.Abs(du.Length)) && Math.Abs(dV) < 1e-12 * (1 + Math.Abs(dv.Length))) break;
        }
        // Returns true even when the Newton steps stop on a near-singular system or run all 30
        // steps without settling, leaving the best grid sample or a partly refined point; Rhino's
        // ClosestPoint reports failure by returning false, which this stub never does.
        return true;
    }

    internal IEnumerable<Point3d> Samples(int n)
    {
        Interval du = Domain(0), dv = Domain(1);
        for (int i = 0; i <= n; i++)
            for (int j = 0; j <= n; j++)
                yield return PointAt(du.ParameterAt(i / (double)n), dv.ParameterAt(j / (double)n));
    }

    // Parameters where the surface may kink (ends of the pieces it is made from).
    internal virtual List<double> Breaks(int direction) => new List<double> { Domain(direction).T0, Domain(direction).T1 };

    // Grid parameters: straight spans between breaks stay whole, curved spans get `curved` parts.
    internal List<double> GridParams(int direction, int curved)
    {
        var b = Breaks(direction);
        var other = Domain(1 - direction).T0;
        var result = new List<double> { b[0] };
        for (int i = 0; i + 1 < b.Count; i++)
        {
            double t0 = b[i], t1 = b[i + 1];
            Func<double, Point3d> at = t => direction == 0 ? PointAt(t, other) : PointAt(other, t);
            Point3d a = at(t0), c = at(t1);
            var line = new Line(a, c);
            double tol = 1e-9 * (1 + a.DistanceTo(c));
            bool straight = a.DistanceTo(c) > 0 && line.DistanceTo(at(0.5 * (t0 + t1)), true) <= tol && line.DistanceTo(at(0.75 * t0 + 0.25 * t1), true) <= tol;
            int n = straight ? 1 : curved;
            for (int k = 1; k <= n; k++) result.Add(t0 + (t1 - t0) * k / n);
        }
        return result;
    }

    public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);

    public virtual bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = Plane.Unset;
        var pts = Samples(8).ToList();
        if (Plane.FitPlaneToPoints(pts, out var fit) != PlaneFitResult.Success) return false;
        if (pts.Any(p => Math.Abs(fit.DistanceTo(p)) > tolerance)) return false;
        Interval du = Domain(0), dv = Domain(1);
        var n = NormalAt(du.Mid, dv.Mid);
        plane = new Plane(PointAt(du.Min, dv.Min), fit.ZAxis * n < 0 ? -fit.ZAxis : fit.ZAxis);
        return true;
    }

    public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);

    /// <summary>
    /// The base version always returns false, so here a PlaneSurface, a NurbsSurface or an
    /// Extrusion, including one from CreateCylinderExtrusion, never reports a cylinder; Rhino tests
    /// any surface for a cylinder within the tolerance.
    /// </summary>
    public virtual bool TryGetCylinder(out Cylinder cylinder, double tolerance)
    {
        cylinder = Cylinder.Unset;
        return false;
    }

    public virtual bool IsClosed(int direction)
    {
        Interval du = Domain(0), dv = Domain(1);
        for (int k = 0; k <= 4; k++)
        {
            Point3d a, b;
            if (direction == 0) { double v = dv.ParameterAt(k / 4.0); a = PointAt(du.T0, v); b = PointAt(du.T1, v); }
            else { double u = du.ParameterAt(k / 4.0); a = PointAt(u, dv.T0); b = PointAt(u, dv.T1); }
            if (a.DistanceTo(b) > RhinoMath.ZeroTolerance * 1000) return false;
        }
        return true;
    }

    /// <summary>
    /// The box only encloses the sampled grid points (33 by 33 when accurate, 9 by 9 otherwise), so
    /// a bulge between samples can fall outside it; Rhino's accurate box encloses the whole
    /// surface.
    /// </summary>
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Samples(accurate ? 32 : 8));

    public virtual Brep ToBrep() => Brep.CreateFromSurface(this);

    // Extending a surface is kernel work; Rhino gives null when it cannot.
    public virtual Surface Extend(IsoStatus edge, double extensionLength, bool smooth) => null;

    // Offsetting a general surface is kernel work; Rhino gives null when it cannot.
    public virtual Surface Offset(double distance, double tolerance) => null;

    public static Surface CreateExtrusion(Curve profile, Vector3d direction)
    {
        if (profile == null || !profile.IsValid || direction.IsTiny()) return null;
        return new SumSurface(profile.DuplicateCurve(), direction);
    }

    // The curve where the surface meets its domain edge, in the direction Rhino gives (West: v rising at u min...).
    internal virtual Curve BoundaryCurve(IsoStatus side)
    {
        Interval du = Domain(0), dv = Domain(1);
        Func<double, Point3d> f = side switch
        {
            IsoStatus.South => t => PointAt(du.ParameterAt(t), dv.T0),
            IsoStatus.East => t => PointAt(du.T1, dv.ParameterAt(t)),
            IsoStatus.North => t => PointAt(du.ParameterAt(1 - t), dv.T1),
            _ => t => PointAt(du.T0, dv.ParameterAt(1 - t)),
        };
        return SampledCurve(f);
    }

    // A straight edge as a line, otherwise the edge drawn as a fine polyline.
    internal static Curve SampledCurve(Func<double, Point3d> f)
    {
        Point3d a = f(0), b = f(1), m = f(0.5);
        if (new Line(a, b).DistanceTo(m, true) <= 1e-9 * (1 + a.DistanceTo(b)) && new Line(a, b).DistanceTo(f(0.25), true) <= 1e-9 * (1 + a.DistanceTo(b)))
            return new LineCurve(a, b);
        var pts = new List<Point3d>();
        const int n = 64;
        for (int i = 0; i <= n; i++) pts.Add(f(i / (double)n));
        return new PolylineCurve(pts);
    }
}

public class PlaneSurface : Surface
{
    private Plane plane;
    private Interval x, y;

    public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
    {
        this.plane = plane;
        x = xExtents;
        y = yExtents;
    }

    public override bool IsValid => plane.IsValid && x.IsValid && y.IsValid && x.Length != 0 && y.Length != 0;
    public override Interval Domain(int direction) => direction == 0 ? x : y;
    public override Point3d PointAt(double u, double v) => plane.PointAt(u, v);
    public override Vector3d NormalAt(double u, double v) => plane.ZAxis;

    public override bool ClosestPoint(Point3d testPoint, out double u, out double v)
    {
        plane.ClosestParameter(testPoint, out u, out v);
        u = Math.Min(x.Max, Math.Max(x.Min, u));
        v = Math.Min(y.Max, Math.Max(y.Min, v));
        return true;
    }

    public override bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = this.plane;
        return true;
    }

    public override bool IsClosed(int direction) => false;

    public override BoundingBox GetBoundingBox(bool accurate)
        => new BoundingBox(new[] { PointAt(x.T0, y.T0), PointAt(x.T1, y.T0), PointAt(x.T0, y.T1), PointAt(x.T1, y.T1) });

    public override Surface Offset(double distance, double tolerance)
    {
        var p = plane;
        p.Origin = plane.Origin + plane.ZAxis * distance;
        return new PlaneSurface(p, x, y);
    }

    // The plane is carried by the images of its origin and axis points; lengths along the axes scale the domain.
    public override bool Transform(Transform xform)
    {
        Point3d o = xform * plane.Origin, px = xform * (plane.Origin + plane.XAxis), py = xform * (plane.Origin + plane.YAxis);
        Vector3d ax = px - o, ay = py - o;
        double sx = ax.Length, sy = ay.Length;
        if (sx == 0 || sy == 0) return false;
        plane = new Plane(o, ax, ay);
        x = x * sx;
        y = y * sy;
        return true;
    }

    public override GeometryBase Duplicate() => new PlaneSurface(plane, x, y);
}

// A curve swept along a straight direction (what Surface.CreateExtrusion gives).
public class SumSurface : Surface
{
    internal Curve Profile;
    internal Vector3d Direction;

    internal SumSurface(Curve profile, Vector3d direction) { Profile = profile; Direction = direction; }

    public override bool IsValid => Profile != null && Profile.IsValid && !Direction.IsTiny();
    public override Interval Domain(int direction) => direction == 0 ? Profile.Domain : new Interval(0, Direction.Length);
    public override Point3d PointAt(double u, double v) => Profile.PointAt(u) + Direction * (v / Direction.Length);

    public override bool TryGetPlane(out Plane plane, double tolerance)
    {
        plane = Plane.Unset;
        if (!Profile.IsLinear(tolerance)) return false;
        var along = Profile.PointAtEnd - Profile.PointAtStart;
        var n = Vector3d.CrossProduct(along, Direction);
        if (!n.Unitize()) return false;
        plane = new Plane(Profile.PointAtStart, along, Direction);
        return true;
    }

    public override bool TryGetCylinder(out Cylinder cylinder, double tolerance)
    {
        cylinder = Cylinder.Unset;
        if (!Profile.TryGetArc(out Arc arc, tolerance)) return false;
        if (arc.Plane.ZAxis.IsParallelTo(Direction) == 0) return false;
        var p = arc.Plane;
        if (p.ZAxis * Direction < 0) { p.ZAxis = -p.ZAxis; p.YAxis = -p.YAxis; }
        cylinder = new Cylinder(new Circle(p, arc.Radius), Direction.Length);
        return true;
    }

    public override bool Transform(Transform xform)
    {
        var start = Profile.PointAtStart;
        var end = xform * (start + Direction);
        if (!Profile.Transform(xform)) return false;
        Direction = end - Profile.PointAtStart;
        return true;
    }

    public override GeometryBase Duplicate() => new SumSurface(Profile.DuplicateCurve(), Direction);

    internal override List<double> Breaks(int direction)
        => direction == 0 ? new[] { Profile.Pieces[0].T0 }.Concat(Profile.Pieces.Select(p => p.T1)).ToList() : base.Breaks(1);

    internal override Curve BoundaryCurve(IsoStatus side)
    {
        Point3d a = Profile.PointAtStart, b = Profile.PointAtEnd;
        switch (side)
        {
            case IsoStatus.South: return Profile.DuplicateCurve();
            case IsoStatus.East: return new LineCurve(b, b + Direction);
            case IsoStatus.North:
                var top = Profile.DuplicateCurve();
                top.Transform(Rhino.Geometry.Transform.Translation(Direction));
                top.Reverse();
                return top;
            default: return new LineCurve(a + Direction, a);
        }
    }
}

// Ruled and bilinear surfaces between two curves; u runs along the curves, v from the first to the second.
public class NurbsSurface : Surface
{
    private Curve a, b;

    private NurbsSurface(Curve curveA, Curve curveB) { a = curveA; b = curveB; }

    public static NurbsSurface CreateFromCorners(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4)
        => new NurbsSurface(new LineCurve(corner1, corner2), new LineCurve(corner4, corner3));

    public static NurbsSurface CreateRuledSurface(Curve curveA, Curve curveB)
    {
        if (curveA == null || curveB == null) return null;
        return new NurbsSurface(curveA.DuplicateCurve(), curveB.DuplicateCurve());
    }

    public override bool IsValid => a != null && b != null && a.IsValid && b.IsValid;
    public override Interval Domain(int direction) => new Interval(0, 1);

    public override Point3d PointAt(double u, double v)
    {
        var pa = a.PointAt(a.Domain.ParameterAt(u));
        var pb = b.PointAt(b.Domain.ParameterAt(u));
        return pa + (pb - pa) * v;
    }

    public override bool Transform(Transform xform) => a.Transform(xform) && b.Transform(xform);
    public override GeometryBase Duplicate() => new NurbsSurface(a.DuplicateCurve(), b.DuplicateCurve());
}

// A profile curve turned about an axis; u is the angle, v the profile's parameter (each maps onto the set domain).
public class RevSurface : Surface
{
    private Curve profile;
    private Line axis;
    private Interval angles;
    private Interval uDomain, vDomain;

    private RevSurface(Curve curve, Line axisOfRevolution, Interval angleRange)
    {
        profile = curve;
        axis = axisOfRevolution;
        angles = angleRange;
        uDomain = angleRange;
        vDomain = curve.Domain;
    }

    public static RevSurface Create(Curve revoluteCurve, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
    {
        if (revoluteCurve == null || !axisOfRevolution.IsValid || endAngleRadians <= startAngleRadians) return null;
        return new RevSurface(revoluteCurve.DuplicateCurve(), axisOfRevolution, new Interval(startAngleRadians, endAngleRadians));
    }

    public static RevSurface Create(Line revoluteLine, Line axisOfRevolution, double startAngleRadians, double endAngleRadians)
        => Create(new LineCurve(revoluteLine.From, revoluteLine.To), axisOfRevolution, startAngleRadians, endAngleRadians);

    public override bool IsValid => profile != null && profile.IsValid && axis.IsValid;
    public override Interval Domain(int direction) => direction == 0 ? uDomain : vDomain;

    public bool SetDomain(int direction, Interval domain)
    {
        if (!domain.IsIncreasing) return false;
        if (direction == 0) uDomain = domain; else vDomain = domain;
        return true;
    }

    public override Point3d PointAt(double u, double v)
    {
        double angle = angles.ParameterAt(uDomain.NormalizedParameterAt(u));
        var p = profile.PointAt(profile.Domain.ParameterAt(vDomain.NormalizedParameterAt(v)));
        return Rhino.Geometry.Transform.Rotation(angle, axis.Direction, axis.From) * p;
    }

    public override bool TryGetCylinder(out Cylinder cylinder, double tolerance)
    {
        cylinder = Cylinder.Unset;
        if (!profile.IsLinear(tolerance)) return false;
        var dir = profile.PointAtEnd - profile.PointAtStart;
        if (dir.IsParallelTo(axis.Direction) == 0) return false;
        double t = axis.ClosestParameter(profile.PointAtStart);
        var foot = axis.PointAt(t);
        double r = foot.DistanceTo(profile.PointAtStart);
        if (r <= tolerance) return false;
        var z = axis.Direction;
        z.Unitize();
        double h = dir * z;
        var plane = new Plane(foot, profile.PointAtStart - foot, Vector3d.CrossProduct(z, profile.PointAtStart - foot));
        if (h < 0) { plane.Origin = foot + z * h; h = -h; }
        cylinder = new Cylinder(new Circle(plane, r), h);
        return true;
    }

    public override bool Transform(Transform xform)
    {
        var ax = axis;
        ax.Transform(xform);
        axis = ax;
        return profile.Transform(xform);
    }

    public override GeometryBase Duplicate() => new RevSurface(profile.DuplicateCurve(), axis, angles) { uDomain = uDomain, vDomain = vDomain };

    internal override List<double> Breaks(int direction)
        => direction == 0 ? base.Breaks(0)
            : new[] { profile.Pieces[0].T0 }.Concat(profile.Pieces.Select(p => p.T1)).Select(t => vDomain.ParameterAt(profile.Domain.NormalizedParameterAt(t))).ToList();

    // Iso-curves at the profile's ends are arcs about the axis; at the angle ends, the turned profile.
    internal override Curve BoundaryCurve(IsoStatus side)
    {
        if (side == IsoStatus.South || side == IsoStatus.North)
        {
            var p = profile.PointAt(side == IsoStatus.South ? profile.Domain.T0 : profile.Domain.T1);
            var foot = axis.ClosestPoint(p, false);
            double r = foot.DistanceTo(p);
            if (r <= RhinoMath.ZeroTolerance) return new LineCurve(foot, foot);
            var x = Rhino.Geometry.Transform.Rotation(angles.T0, axis.Direction, axis.From) * p - foot;
            var plane = new Plane(foot, x, Vector3d.CrossProduct(axis.Direction, x));
            var arc = new ArcCurve(new Arc(plane, r, angles.Length));
            if (side == IsoStatus.North) arc.Reverse();
            return arc;
        }
        var turned = profile.DuplicateCurve();
        turned.Transform(Rhino.Geometry.Transform.Rotation(side == IsoStatus.East ? angles.T1 : angles.T0, axis.Direction, axis.From));
        if (side == IsoStatus.West) turned.Reverse();
        return turned;
    }
}

// A planar profile (with optional inner profiles) pushed along a straight path.
public class Extrusion : Surface
{
    private Curve outer;
    private readonly List<Curve> inner = new List<Curve>();
    private Vector3d path;
    private bool capped;

    private Extrusion(Curve profile, Vector3d pathVector, bool cap) { outer = profile; path = pathVector; capped = cap; }

    public static Extrusion Create(Curve planarCurve, double height, bool cap)
    {
        if (planarCurve == null || !planarCurve.TryGetPlane(out Plane plane)) return null;
        return Create(planarCurve, plane, height, cap);
    }

    public static Extrusion Create(Curve planarCurve, Plane plane, double height, bool cap)
    {
        if (planarCurve == null || !planarCurve.IsValid || height == 0 || !plane.IsValid) return null;
        if (!planarCurve.IsPlanar() || (cap && !planarCurve.IsClosed)) return null;
        return new Extrusion(planarCurve.DuplicateCurve(), plane.ZAxis * height, cap);
    }

    public static Extrusion CreateCylinderExtrusion(Cylinder cylinder, bool capBottom, bool capTop)
    {
        if (!cylinder.IsValid || !cylinder.IsFinite) return null;
        var circle = cylinder.CircleAt(cylinder.Height1);
        // Both ends are capped when either flag is true, unlike Rhino, whose extrusions cap the
        // bottom and the top separately.
        return new Extrusion(new ArcCurve(circle), cylinder.Axis * cylinder.TotalHeight, capBottom || capTop);
    }

    public static Extrusion CreatePipeExtrusion(Cylinder cylinder, double otherRadius, bool capTop, bool capBottom)
    {
        var ext = CreateCylinderExtrusion(cylinder, capBottom, capTop);
        if (ext == null || otherRadius <= 0 || otherRadius == cylinder.Radius) return ext;
        var other = cylinder.CircleAt(cylinder.Height1);
        other.Radius = otherRadius;
        if (otherRadius > cylinder.Radius) { ext.inner.Add(ext.outer); ext.outer = new ArcCurve(other); }
        else ext.inner.Add(new ArcCurve(other));
        return ext;
    }

    public Point3d PathStart => outer.PointAtStart;
    public Point3d PathEnd => outer.PointAtStart + path;

    public bool AddInnerProfile(Curve innerProfile)
    {
        if (innerProfile == null || !innerProfile.IsClosed || !outer.TryGetPlane(out Plane plane)) return false;
        if (!innerProfile.TryGetPlane(out Plane p2) || Math.Abs(plane.DistanceTo(p2.Origin)) > 1e-6 || p2.ZAxis.IsParallelTo(plane.ZAxis) == 0) return false;
        inner.Add(innerProfile.DuplicateCurve());
        return true;
    }

    public override bool IsValid => outer != null && outer.IsValid && !path.IsTiny();
    public override Interval Domain(int direction) => direction == 0 ? outer.Domain : new Interval(0, path.Length);
    public override Point3d PointAt(double u, double v) => outer.PointAt(u) + path * (v / path.Length);

    public override Brep ToBrep() => ToBrep(false);

    /// <summary>
    /// The splitKinkyFaces flag is ignored in this stub; in Rhino, true splits the faces at kinks
    /// in the profiles so each face is smooth.
    /// </summary>
    public Brep ToBrep(bool splitKinkyFaces)
        => Brep.ExtrudeLoops(new[] { outer }.Concat(inner).ToList(), path, capped, capped);

    public override bool Transform(Transform xform)
    {
        var end = xform * (outer.PointAtStart + path);
        if (!outer.Transform(xform)) return false;
        foreach (var c in inner) c.Transform(xform);
        path = end - outer.PointAtStart;
        return true;
    }

    public override GeometryBase Duplicate()
    {
        var copy = new Extrusion(outer.DuplicateCurve(), path, capped);
        copy.inner.AddRange(inner.Select(c => c.DuplicateCurve()));
        return copy;
    }
}
