// Stand-in for the Rhino SDK (RhinoCommon): BoundingBox and Box.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

public struct BoundingBox : IEquatable<BoundingBox>
{
  public Point3d Min { get; set; }
  public Point3d Max { get; set; }

  public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
  public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
    : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }

  public BoundingBox(IEnumerable<Point3d> points) : this()
  {
    this = Empty;
    if (points == null) return;
    foreach (var p in points) Union(p);
  }

  public static BoundingBox Empty => new BoundingBox(1, 0, 0, -1, 0, 0);

  public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

  public Point3d Center => 0.5 * (Min + Max);
  public Vector3d Diagonal => Max - Min;

  /// <summary>Eight corners: bottom face counter-clockwise from Min, then the top face.</summary>
  public Point3d[] GetCorners()
  {
    if (!IsValid) return null;
    return new[]
    {
      new Point3d(Min.X, Min.Y, Min.Z), new Point3d(Max.X, Min.Y, Min.Z),
      new Point3d(Max.X, Max.Y, Min.Z), new Point3d(Min.X, Max.Y, Min.Z),
      new Point3d(Min.X, Min.Y, Max.Z), new Point3d(Max.X, Min.Y, Max.Z),
      new Point3d(Max.X, Max.Y, Max.Z), new Point3d(Min.X, Max.Y, Max.Z),
    };
  }

  public bool Contains(Point3d point) => Contains(point, false);
  public bool Contains(Point3d point, bool strict)
  {
    if (!IsValid || !point.IsValid) return false;
    if (strict)
      return point.X > Min.X && point.X < Max.X && point.Y > Min.Y && point.Y < Max.Y && point.Z > Min.Z && point.Z < Max.Z;
    return point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;
  }
  public bool Contains(BoundingBox box, bool strict) => box.IsValid && Contains(box.Min, strict) && Contains(box.Max, strict);

  public void Inflate(double amount) => Inflate(amount, amount, amount);
  public void Inflate(double xAmount, double yAmount, double zAmount)
  {
    if (!IsValid) return;
    Min = new Point3d(Min.X - xAmount, Min.Y - yAmount, Min.Z - zAmount);
    Max = new Point3d(Max.X + xAmount, Max.Y + yAmount, Max.Z + zAmount);
  }

  public void Union(BoundingBox other) { this = Union(this, other); }

  public void Union(Point3d point)
  {
    if (!point.IsValid) return;
    if (!IsValid) { Min = point; Max = point; return; }
    Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
    Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
  }

  public static BoundingBox Union(BoundingBox a, BoundingBox b)
  {
    if (!a.IsValid) return b.IsValid ? b : Empty;
    if (!b.IsValid) return a;
    return new BoundingBox(
      Math.Min(a.Min.X, b.Min.X), Math.Min(a.Min.Y, b.Min.Y), Math.Min(a.Min.Z, b.Min.Z),
      Math.Max(a.Max.X, b.Max.X), Math.Max(a.Max.Y, b.Max.Y), Math.Max(a.Max.Z, b.Max.Z));
  }

  /// <summary>Common part of two boxes; an empty (invalid) box when they do not overlap.</summary>
  public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
  {
    if (!a.IsValid || !b.IsValid) return Empty;
    var r = new BoundingBox(
      Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z),
      Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z));
    return r.IsValid ? r : Empty;
  }

  public static bool operator ==(BoundingBox a, BoundingBox b) => a.Min == b.Min && a.Max == b.Max;
  public static bool operator !=(BoundingBox a, BoundingBox b) => !(a == b);

  public bool Equals(BoundingBox other) => this == other;
  public override bool Equals(object obj) => obj is BoundingBox b && this == b;
  public override int GetHashCode() => HashCode.Combine(Min, Max);
  public override string ToString() => $"{Min} - {Max}";
}

public struct Box : IEquatable<Box>
{
  public Plane Plane { get; set; }
  public Interval X { get; set; }
  public Interval Y { get; set; }
  public Interval Z { get; set; }

  public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize)
  {
    Plane = basePlane; X = xSize; Y = ySize; Z = zSize;
  }

  public Box(BoundingBox bbox) : this(Plane.WorldXY, new Interval(bbox.Min.X, bbox.Max.X),
    new Interval(bbox.Min.Y, bbox.Max.Y), new Interval(bbox.Min.Z, bbox.Max.Z)) { }

  public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid
                         && X.T0 <= X.T1 && Y.T0 <= Y.T1 && Z.T0 <= Z.T1;

  /// <summary>Eight corners: bottom face counter-clockwise, then the top face.</summary>
  public Point3d[] GetCorners()
  {
    if (!IsValid) return null;
    return new[]
    {
      Plane.PointAt(X.T0, Y.T0, Z.T0), Plane.PointAt(X.T1, Y.T0, Z.T0),
      Plane.PointAt(X.T1, Y.T1, Z.T0), Plane.PointAt(X.T0, Y.T1, Z.T0),
      Plane.PointAt(X.T0, Y.T0, Z.T1), Plane.PointAt(X.T1, Y.T0, Z.T1),
      Plane.PointAt(X.T1, Y.T1, Z.T1), Plane.PointAt(X.T0, Y.T1, Z.T1),
    };
  }

  public Brep ToBrep() => Brep.CreateFromBox(this);

  public static bool operator ==(Box a, Box b) => a.Plane == b.Plane && a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator !=(Box a, Box b) => !(a == b);

  public bool Equals(Box other) => this == other;
  public override bool Equals(object obj) => obj is Box b && this == b;
  public override int GetHashCode() => HashCode.Combine(Plane, X, Y, Z);
}
