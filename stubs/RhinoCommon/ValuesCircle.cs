// Stand-in for the Rhino SDK (RhinoCommon): Circle and Arc.
using System;

namespace Rhino.Geometry;

public struct Circle : IEquatable<Circle>
{
  public Plane Plane { get; set; }
  public double Radius { get; set; }

  public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
  public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }

  public Circle(Plane plane, Point3d center, double radius)
  {
    var p = plane;
    p.Origin = center;
    Plane = p;
    Radius = radius;
  }

  /// <summary>Circle through three points.</summary>
  public Circle(Point3d point1, Point3d point2, Point3d point3)
  {
    this = Unset;
    if (Circumcenter(point1, point2, point3, out var center, out var normal))
    {
      var x = point1 - center;
      var y = Vector3d.CrossProduct(normal, x);
      Plane = new Plane(center, x, y);
      Radius = center.DistanceTo(point1);
    }
  }

  public static Circle Unset => new Circle(Plane.Unset, RhinoMath.UnsetValue);

  public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;

  public Point3d Center
  {
    get => Plane.Origin;
    set { var p = Plane; p.Origin = value; Plane = p; }
  }

  public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();

  public static bool operator ==(Circle a, Circle b) => a.Plane == b.Plane && a.Radius == b.Radius;
  public static bool operator !=(Circle a, Circle b) => !(a == b);
  public bool Equals(Circle other) => this == other;
  public override bool Equals(object obj) => obj is Circle c && this == c;
  public override int GetHashCode() => HashCode.Combine(Plane, Radius);

  internal static bool Circumcenter(Point3d a, Point3d b, Point3d c, out Point3d center, out Vector3d normal)
  {
    var ab = b - a; var ac = c - a;
    normal = Vector3d.CrossProduct(ab, ac);
    double n2 = normal.SquareLength;
    center = Point3d.Unset;
    if (!(n2 > RhinoMath.ZeroTolerance * RhinoMath.ZeroTolerance)) return false;
    var toCenter = (Vector3d.CrossProduct(normal, ab) * ac.SquareLength + Vector3d.CrossProduct(ac, normal) * ab.SquareLength) / (2.0 * n2);
    center = a + toCenter;
    normal.Unitize();
    return true;
  }
}

public struct Arc : IEquatable<Arc>
{
  public Plane Plane { get; set; }
  public double Radius { get; set; }
  public Interval AngleDomain { get; set; }

  public Arc(Circle circle, double angleRadians) : this(circle, new Interval(0, angleRadians)) { }
  public Arc(Circle circle, Interval angleIntervalRadians)
  {
    Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians;
  }
  public Arc(Plane plane, double radius, double angleRadians)
  {
    Plane = plane; Radius = radius; AngleDomain = new Interval(0, angleRadians);
  }

  /// <summary>Arc from a start point through an interior point to an end point.</summary>
  public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
  {
    this = Unset;
    if (!Circle.Circumcenter(startPoint, pointOnInterior, endPoint, out var center, out var normal)) return;
    var x = startPoint - center;
    var plane = new Plane(center, x, Vector3d.CrossProduct(normal, x));
    Plane = plane;
    Radius = center.DistanceTo(startPoint);
    AngleDomain = new Interval(0, AngleOf(plane, endPoint));
  }

  /// <summary>Arc from a start point, the tangent there, and an end point.</summary>
  public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB)
  {
    this = Unset;
    var t = tangentA;
    var d = pointB - pointA;
    if (!t.Unitize()) return;
    var n = Vector3d.CrossProduct(t, d);
    if (!n.Unitize()) return;
    var p = Vector3d.CrossProduct(n, t);
    double dp = d * p;
    if (Math.Abs(dp) <= RhinoMath.ZeroTolerance) return;
    double r = d.SquareLength / (2.0 * dp);
    var center = pointA + r * p;
    var x = pointA - center;
    var plane = new Plane(center, x, Vector3d.CrossProduct(n, x));
    Plane = plane;
    Radius = Math.Abs(r);
    AngleDomain = new Interval(0, AngleOf(plane, pointB));
  }

  public static Arc Unset => new Arc(Plane.Unset, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

  public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0 && AngleDomain.IsValid
                         && AngleDomain.IsIncreasing && AngleDomain.Length <= 2.0 * Math.PI + RhinoMath.ZeroTolerance;
  public bool IsCircle => Math.Abs(Math.Abs(Angle) - 2.0 * Math.PI) <= RhinoMath.ZeroTolerance;

  public Point3d Center
  {
    get => Plane.Origin;
    set { var p = Plane; p.Origin = value; Plane = p; }
  }

  public double Length => Math.Abs(Angle * Radius);
  public double Angle
  {
    get => AngleDomain.Length;
    set => AngleDomain = new Interval(AngleDomain.T0, AngleDomain.T0 + value);
  }
  public double AngleDegrees { get => RhinoMath.ToDegrees(Angle); set => Angle = RhinoMath.ToRadians(value); }

  public Point3d StartPoint => PointAt(AngleDomain.T0);
  public Point3d EndPoint => PointAt(AngleDomain.T1);

  public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));

  public Vector3d TangentAt(double t)
  {
    var v = -Math.Sin(t) * Plane.XAxis + Math.Cos(t) * Plane.YAxis;
    v.Unitize();
    return v;
  }

  public BoundingBox BoundingBox()
  {
    var bb = new BoundingBox(new[] { StartPoint, EndPoint });
    // add the extreme points of the circle that lie on the arc
    for (int axis = 0; axis < 3; axis++)
    {
      var e = new Vector3d(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0);
      double cu = Plane.XAxis * e, cv = Plane.YAxis * e;
      if (Math.Abs(cu) + Math.Abs(cv) <= RhinoMath.ZeroTolerance) continue;
      foreach (double a in new[] { Math.Atan2(cv, cu), Math.Atan2(-cv, -cu) })
      {
        double t = a;
        while (t < AngleDomain.T0) t += 2.0 * Math.PI;
        while (t >= AngleDomain.T0 + 2.0 * Math.PI) t -= 2.0 * Math.PI;
        if (t <= AngleDomain.T1) bb.Union(PointAt(t));
      }
    }
    return bb;
  }

  public void Reverse()
  {
    var d = AngleDomain;
    var p = Plane;
    p.YAxis = -p.YAxis;
    p.ZAxis = -p.ZAxis;
    Plane = p;
    AngleDomain = new Interval(-d.T1, -d.T0);
  }

  public bool Trim(Interval domain)
  {
    if (!domain.IsIncreasing) return false;
    AngleDomain = domain;
    return true;
  }

  public NurbsCurve ToNurbsCurve() => new ArcCurve(this).ToNurbsCurve();

  public static bool operator ==(Arc a, Arc b) => a.Plane == b.Plane && a.Radius == b.Radius && a.AngleDomain == b.AngleDomain;
  public static bool operator !=(Arc a, Arc b) => !(a == b);
  public bool Equals(Arc other) => this == other;
  public override bool Equals(object obj) => obj is Arc a && this == a;
  public override int GetHashCode() => HashCode.Combine(Plane, Radius, AngleDomain);

  // Angle of a point about the plane's Z axis, in (0, 2pi].
  private static double AngleOf(Plane plane, Point3d point)
  {
    plane.ClosestParameter(point, out double u, out double v);
    double a = Math.Atan2(v, u);
    if (a <= RhinoMath.ZeroTolerance) a += 2.0 * Math.PI;
    return a;
  }
}
