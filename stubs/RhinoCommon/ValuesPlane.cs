// Stand-in for the Rhino SDK (RhinoCommon): Plane and PlaneFitResult.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

public enum PlaneFitResult
{
  Failure = -1,
  Success = 0,
  Inconclusive = 1,
}

public struct Plane : IEquatable<Plane>
{
  public Point3d Origin { get; set; }
  public Vector3d XAxis { get; set; }
  public Vector3d YAxis { get; set; }
  public Vector3d ZAxis { get; set; }

  public double OriginX { get => Origin.X; set => Origin = new Point3d(value, Origin.Y, Origin.Z); }
  public double OriginY { get => Origin.Y; set => Origin = new Point3d(Origin.X, value, Origin.Z); }
  public double OriginZ { get => Origin.Z; set => Origin = new Point3d(Origin.X, Origin.Y, value); }

  public Vector3d Normal => ZAxis;

  public Plane(Plane other) : this()
  {
    Origin = other.Origin; XAxis = other.XAxis; YAxis = other.YAxis; ZAxis = other.ZAxis;
  }

  /// <summary>Plane through a point with a normal; the X axis is a vector perpendicular to it.</summary>
  public Plane(Point3d origin, Vector3d normal) : this()
  {
    var z = normal;
    if (!z.Unitize()) { this = Unset; return; }
    var x = new Vector3d();
    x.PerpendicularTo(z);
    x.Unitize();
    Origin = origin; XAxis = x; ZAxis = z; YAxis = Vector3d.CrossProduct(z, x);
  }

  /// <summary>Plane from an origin and two directions; the Y direction is made perpendicular to X.</summary>
  public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
  {
    var x = xDirection;
    if (!x.Unitize()) { this = Unset; return; }
    var y = yDirection - (yDirection * x) * x;
    if (!y.Unitize()) { this = Unset; return; }
    Origin = origin; XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y);
  }

  /// <summary>Plane through three points: origin, a point on the X axis, a point in the XY half-plane.</summary>
  public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }

  public static Plane WorldXY => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.XAxis, YAxis = Vector3d.YAxis, ZAxis = Vector3d.ZAxis };
  public static Plane WorldYZ => new Plane { Origin = Point3d.Origin, XAxis = Vector3d.YAxis, YAxis = Vector3d.ZAxis, ZAxis = Vector3d.XAxis };
  public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };

  /// <summary>
  /// Unlike RhinoCommon, which also rejects a left-handed frame, this stub checks only that the
  /// origin and axes are valid, of unit length and mutually perpendicular. So a frame whose ZAxis
  /// is the negative of XAxis cross YAxis still counts as valid here.
  /// </summary>
  public bool IsValid
  {
    get
    {
      if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid) return false;
      if (Math.Abs(XAxis.Length - 1) > RhinoMath.SqrtEpsilon || Math.Abs(YAxis.Length - 1) > RhinoMath.SqrtEpsilon
          || Math.Abs(ZAxis.Length - 1) > RhinoMath.SqrtEpsilon) return false;
      return Math.Abs(XAxis * YAxis) <= RhinoMath.SqrtEpsilon && Math.Abs(YAxis * ZAxis) <= RhinoMath.SqrtEpsilon
             && Math.Abs(ZAxis * XAxis) <= RhinoMath.SqrtEpsilon;
    }
  }

  public Point3d PointAt(double u, double v) => Origin + u * XAxis + v * YAxis;
  public Point3d PointAt(double u, double v, double w) => Origin + u * XAxis + v * YAxis + w * ZAxis;

  public bool ClosestParameter(Point3d testPoint, out double s, out double t)
  {
    var d = testPoint - Origin;
    s = d * XAxis;
    t = d * YAxis;
    return true;
  }

  public Point3d ClosestPoint(Point3d testPoint)
  {
    ClosestParameter(testPoint, out double s, out double t);
    return PointAt(s, t);
  }

  /// <summary>Signed distance from the plane (positive on the normal's side).</summary>
  public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;

  /// <summary>Coordinates of a world point in this plane's frame.</summary>
  public bool RemapToPlaneSpace(Point3d ptSample, out Point3d ptPlane)
  {
    var d = ptSample - Origin;
    ptPlane = new Point3d(d * XAxis, d * YAxis, d * ZAxis);
    return true;
  }

  public bool Transform(Transform xform)
  {
    if (!xform.IsValid) return false;
    var o = xform * Origin;
    var xp = xform * (Origin + XAxis);
    var yp = xform * (Origin + YAxis);
    var p = new Plane(o, xp - o, yp - o);
    if (!p.IsValid) return false;
    this = p;
    return true;
  }

  public bool Rotate(double angle, Vector3d axis) => Rotate(angle, axis, Origin);

  public bool Rotate(double angle, Vector3d axis, Point3d centerOfRotation)
  {
    if (axis.IsTiny()) return false;
    return Transform(Geometry.Transform.Rotation(angle, axis, centerOfRotation));
  }

  public void Flip()
  {
    var x = XAxis;
    XAxis = YAxis;
    YAxis = x;
    ZAxis = -ZAxis;
  }

  public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane) =>
    FitPlaneToPoints(points, out plane, out _);

  /// <summary>Least squares plane: normal is the direction of least spread of the points about their centroid.</summary>
  public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane, out double maximumDeviation)
  {
    plane = Unset;
    maximumDeviation = 0.0;
    var pts = points?.ToList() ?? new List<Point3d>();
    if (pts.Count < 2) return PlaneFitResult.Failure;

    double cx = 0, cy = 0, cz = 0;
    foreach (var p in pts) { cx += p.X; cy += p.Y; cz += p.Z; }
    var c = new Point3d(cx / pts.Count, cy / pts.Count, cz / pts.Count);

    var m = new double[3, 3];
    foreach (var p in pts)
    {
      var d = p - c;
      m[0, 0] += d.X * d.X; m[0, 1] += d.X * d.Y; m[0, 2] += d.X * d.Z;
      m[1, 1] += d.Y * d.Y; m[1, 2] += d.Y * d.Z; m[2, 2] += d.Z * d.Z;
    }
    m[1, 0] = m[0, 1]; m[2, 0] = m[0, 2]; m[2, 1] = m[1, 2];

    SymmetricEigen3(m, out var values, out var vectors);
    // values sorted descending
    if (values[0] <= RhinoMath.ZeroTolerance) return PlaneFitResult.Failure;

    var x = vectors[0];
    var y = vectors[1];
    x.Unitize();
    y = y - (y * x) * x;
    if (!y.Unitize())
    {
      y = new Vector3d();
      y.PerpendicularTo(x);
      y.Unitize();
    }
    plane = new Plane(c, x, y);
    foreach (var p in pts)
      maximumDeviation = Math.Max(maximumDeviation, Math.Abs(plane.DistanceTo(p)));
    return values[1] <= RhinoMath.ZeroTolerance * values[0] ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
  }

  // Jacobi rotations on a symmetric 3x3 matrix; eigenvalues returned in descending order.
  private static void SymmetricEigen3(double[,] a, out double[] values, out Vector3d[] vectors)
  {
    var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
    for (int sweep = 0; sweep < 50; sweep++)
    {
      double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
      if (off < 1e-300) break;
      for (int p = 0; p < 2; p++)
        for (int q = p + 1; q < 3; q++)
        {
          if (Math.Abs(a[p, q]) < 1e-300) continue;
          double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
          double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
          double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
          for (int k = 0; k < 3; k++)
          {
            double akp = a[k, p], akq = a[k, q];
            a[k, p] = cs * akp - sn * akq;
            a[k, q] = sn * akp + cs * akq;
          }
          for (int k = 0; k < 3; k++)
          {
            double apk = a[p, k], aqk = a[q, k];
            a[p, k] = cs * apk - sn * aqk;
            a[q, k] = sn * apk + cs * aqk;
          }
          for (int k = 0; k < 3; k++)
          {
            double vkp = v[k, p], vkq = v[k, q];
            v[k, p] = cs * vkp - sn * vkq;
            v[k, q] = sn * vkp + cs * vkq;
          }
        }
    }
    var order = new[] { 0, 1, 2 }.OrderByDescending(i => a[i, i]).ToArray();
    values = order.Select(i => a[i, i]).ToArray();
    vectors = order.Select(i => new Vector3d(v[0, i], v[1, i], v[2, i])).ToArray();
  }

  public static bool operator ==(Plane a, Plane b) =>
    a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
  public static bool operator !=(Plane a, Plane b) => !(a == b);

  public bool Equals(Plane other) => this == other;
  public override bool Equals(object obj) => obj is Plane p && this == p;
  public override int GetHashCode() => HashCode.Combine(Origin, XAxis, YAxis, ZAxis);
  public override string ToString() =>
    $"Origin={Origin} XAxis={XAxis}, YAxis={YAxis}, ZAxis={ZAxis}";
}
