// Stand-in for the Rhino SDK (RhinoCommon): Line.
using System;

namespace Rhino.Geometry;

public struct Line : IEquatable<Line>
{
  public Point3d From { get; set; }
  public Point3d To { get; set; }

  public Line(Point3d from, Point3d to) { From = from; To = to; }
  public Line(Point3d start, Vector3d direction, double length)
  {
    var d = direction;
    if (!d.Unitize()) d = Vector3d.ZAxis;
    From = start;
    To = start + d * length;
  }

  public static Line Unset => new Line(Point3d.Unset, Point3d.Unset);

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

  public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });

  public Point3d PointAt(double t) => From + t * (To - From);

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

  public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
  public static bool operator !=(Line a, Line b) => !(a == b);

  public bool Equals(Line other) => this == other;
  public override bool Equals(object obj) => obj is Line l && this == l;
  public override int GetHashCode() => HashCode.Combine(From, To);
  public override string ToString() => $"{From},{To}";
}
