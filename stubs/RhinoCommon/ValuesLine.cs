// Stand-in for the Rhino SDK (RhinoCommon): Line.
using System;

namespace Rhino.Geometry;

public struct Line : IEquatable<Line>
{
  public Point3d From { get; set; }
  public Point3d To { get; set; }

  public Line(Point3d from, Point3d to) { From = from; To = to; }
  public Line(Point3d start, Vector3d span) { From = start; To = start + span; }
  public Line(Point3d start, Vector3d direction, double length)
  {
    var d = direction;
    if (!d.Unitize()) d = Vector3d.ZAxis;
    From = start;
    To = start + d * length;
  }
  public Line(double x0, double y0, double z0, double x1, double y1, double z1)
  {
    From = new Point3d(x0, y0, z0);
    To = new Point3d(x1, y1, z1);
  }

  public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

  public double FromX { get => From.X; set => From = new Point3d(value, From.Y, From.Z); }
  public double FromY { get => From.Y; set => From = new Point3d(From.X, value, From.Z); }
  public double FromZ { get => From.Z; set => From = new Point3d(From.X, From.Y, value); }
  public double ToX { get => To.X; set => To = new Point3d(value, To.Y, To.Z); }
  public double ToY { get => To.Y; set => To = new Point3d(To.X, value, To.Z); }
  public double ToZ { get => To.Z; set => To = new Point3d(To.X, To.Y, value); }

  public bool IsValid => From.IsValid && To.IsValid && From != To;

  /// <summary>Length of the line; setting it moves the end point along the direction.</summary>
  public double Length
  {
    get => From.DistanceTo(To);
    set
    {
      var d = UnitTangent;
      if (d.IsTiny()) d = Vector3d.XAxis;
      To = From + d * value;
    }
  }

  public Vector3d Direction => To - From;

  public Vector3d UnitTangent
  {
    get
    {
      var d = Direction;
      return d.Unitize() ? d : Vector3d.Zero;
    }
  }

  public BoundingBox BoundingBox => new BoundingBox(From, To);

  public Point3d PointAt(double t) => From + t * (To - From);
  public Point3d PointAtLength(double distance) => From + UnitTangent * distance;

  public double ClosestParameter(Point3d testPoint)
  {
    var d = Direction;
    double dd = d * d;
    return dd > 0 ? ((testPoint - From) * d) / dd : 0.0;
  }

  public Point3d ClosestPoint(Point3d testPoint, bool limitToFiniteSegment)
  {
    double t = ClosestParameter(testPoint);
    if (limitToFiniteSegment) t = Math.Max(0.0, Math.Min(1.0, t));
    return PointAt(t);
  }

  public double DistanceTo(Point3d testPoint, bool limitToFiniteSegment) =>
    ClosestPoint(testPoint, limitToFiniteSegment).DistanceTo(testPoint);

  public double MinimumDistanceTo(Point3d testPoint) => DistanceTo(testPoint, true);

  public double MinimumDistanceTo(Line testLine)
  {
    // Segment-segment distance (clamped closest parameters).
    var d1 = Direction; var d2 = testLine.Direction; var r = From - testLine.From;
    double a = d1 * d1, e = d2 * d2, f = d2 * r;
    double s, t;
    if (a <= RhinoMath.ZeroTolerance && e <= RhinoMath.ZeroTolerance) return From.DistanceTo(testLine.From);
    if (a <= RhinoMath.ZeroTolerance) { s = 0; t = Math.Clamp(f / e, 0, 1); }
    else
    {
      double c = d1 * r;
      if (e <= RhinoMath.ZeroTolerance) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
      else
      {
        double b = d1 * d2, denom = a * e - b * b;
        s = denom != 0 ? Math.Clamp((b * f - c * e) / denom, 0, 1) : 0;
        t = (b * s + f) / e;
        if (t < 0) { t = 0; s = Math.Clamp(-c / a, 0, 1); }
        else if (t > 1) { t = 1; s = Math.Clamp((b - c) / a, 0, 1); }
      }
    }
    return PointAt(s).DistanceTo(testLine.PointAt(t));
  }

  public bool Transform(Transform xform)
  {
    From = xform * From;
    To = xform * To;
    return true;
  }

  public void Flip() { (From, To) = (To, From); }

  public bool Extend(double distance0, double distance1)
  {
    var d = UnitTangent;
    if (d.IsTiny()) return false;
    var a = From - d * distance0;
    var b = To + d * distance1;
    From = a; To = b;
    return true;
  }

  public NurbsCurve ToNurbsCurve() => new LineCurve(this).ToNurbsCurve();

  public bool EpsilonEquals(Line other, double epsilon) =>
    From.EpsilonEquals(other.From, epsilon) && To.EpsilonEquals(other.To, epsilon);

  public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
  public static bool operator !=(Line a, Line b) => !(a == b);

  public bool Equals(Line other) => this == other;
  public override bool Equals(object obj) => obj is Line l && this == l;
  public override int GetHashCode() => HashCode.Combine(From, To);
  public override string ToString() => $"{From},{To}";
}
