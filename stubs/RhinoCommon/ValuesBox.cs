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

  public BoundingBox(IEnumerable<Point3d> points, Transform xform) : this()
  {
    this = Empty;
    if (points == null) return;
    foreach (var p in points) Union(xform * p);
  }

  public static BoundingBox Empty => new BoundingBox(1, 0, 0, -1, 0, 0);
  public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);

  public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

  public Point3d Center => 0.5 * (Min + Max);
  public Vector3d Diagonal => Max - Min;
  public double Area
  {
    get
    {
      if (!IsValid) return 0;
      var d = Diagonal;
      return 2.0 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X);
    }
  }
  public double Volume
  {
    get
    {
      if (!IsValid) return 0;
      var d = Diagonal;
      return d.X * d.Y * d.Z;
    }
  }

  /// <summary>0 = box, 1 = flat (rectangle), 2 = line, 3 = point, 4 = invalid.</summary>
  public int IsDegenerate(double tolerance)
  {
    if (!IsValid) return 4;
    if (!(tolerance >= 0)) tolerance = RhinoMath.SqrtEpsilon * Math.Max(Min.MaximumCoordinate, Max.MaximumCoordinate);
    var d = Diagonal;
    int n = (d.X <= tolerance ? 1 : 0) + (d.Y <= tolerance ? 1 : 0) + (d.Z <= tolerance ? 1 : 0);
    return n;
  }

  public Point3d PointAt(double tx, double ty, double tz) => new Point3d(
    (1 - tx) * Min.X + tx * Max.X, (1 - ty) * Min.Y + ty * Max.Y, (1 - tz) * Min.Z + tz * Max.Z);

  public Point3d Corner(bool minX, bool minY, bool minZ) => new Point3d(
    minX ? Min.X : Max.X, minY ? Min.Y : Max.Y, minZ ? Min.Z : Max.Z);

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

  public Line[] GetEdges()
  {
    var c = GetCorners();
    if (c == null) return null;
    return new[]
    {
      new Line(c[0], c[1]), new Line(c[1], c[2]), new Line(c[2], c[3]), new Line(c[3], c[0]),
      new Line(c[4], c[5]), new Line(c[5], c[6]), new Line(c[6], c[7]), new Line(c[7], c[4]),
      new Line(c[0], c[4]), new Line(c[1], c[5]), new Line(c[2], c[6]), new Line(c[3], c[7]),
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
  public bool Contains(BoundingBox box) => Contains(box, false);
  public bool Contains(BoundingBox box, bool strict) => box.IsValid && Contains(box.Min, strict) && Contains(box.Max, strict);

  public Point3d ClosestPoint(Point3d point) => new Point3d(
    Math.Max(Min.X, Math.Min(Max.X, point.X)), Math.Max(Min.Y, Math.Min(Max.Y, point.Y)), Math.Max(Min.Z, Math.Min(Max.Z, point.Z)));

  public void Inflate(double amount) => Inflate(amount, amount, amount);
  public void Inflate(double xAmount, double yAmount, double zAmount)
  {
    if (!IsValid) return;
    Min = new Point3d(Min.X - xAmount, Min.Y - yAmount, Min.Z - zAmount);
    Max = new Point3d(Max.X + xAmount, Max.Y + yAmount, Max.Z + zAmount);
  }

  public bool MakeValid()
  {
    if (!Min.IsValid || !Max.IsValid) return false;
    var a = Min; var b = Max;
    Min = new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    Max = new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    return true;
  }

  public bool Transform(Transform xform)
  {
    var c = GetCorners();
    if (c == null) return false;
    this = new BoundingBox(c, xform);
    return IsValid;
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

  public static BoundingBox Union(BoundingBox box, Point3d point)
  {
    var b = box;
    b.Union(point);
    return b;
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

  public Box ToBox() => new Box(this);
  public Brep ToBrep() => Brep.CreateFromBox(new Box(this));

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

  /// <summary>A box in a plane's frame; the bounding box is given in that plane's coordinates.</summary>
  public Box(Plane basePlane, BoundingBox boundingbox) : this(basePlane, new Interval(boundingbox.Min.X, boundingbox.Max.X),
    new Interval(boundingbox.Min.Y, boundingbox.Max.Y), new Interval(boundingbox.Min.Z, boundingbox.Max.Z)) { }

  /// <summary>The smallest box in the plane's frame that holds the points.</summary>
  public Box(Plane basePlane, IEnumerable<Point3d> points) : this()
  {
    var bb = BoundingBox.Empty;
    foreach (var p in points ?? Enumerable.Empty<Point3d>())
    {
      basePlane.RemapToPlaneSpace(p, out var q);
      bb.Union(q);
    }
    this = bb.IsValid ? new Box(basePlane, bb) : Unset;
  }

  public static Box Empty => new Box(Plane.WorldXY, new Interval(0, 0), new Interval(0, 0), new Interval(0, 0));
  public static Box Unset => new Box(Plane.Unset, Interval.Unset, Interval.Unset, Interval.Unset);

  public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid && Z.IsValid
                         && X.T0 <= X.T1 && Y.T0 <= Y.T1 && Z.T0 <= Z.T1;

  public Point3d Center => PointAt(0.5, 0.5, 0.5);
  public double Volume => Math.Abs(X.Length * Y.Length * Z.Length);
  public double Area
  {
    get
    {
      double a = Math.Abs(X.Length), b = Math.Abs(Y.Length), c = Math.Abs(Z.Length);
      return 2.0 * (a * b + b * c + c * a);
    }
  }

  public BoundingBox BoundingBox => IsValid ? new BoundingBox(GetCorners()) : BoundingBox.Empty;

  public Point3d PointAt(double x, double y, double z) =>
    Plane.PointAt(X.ParameterAt(x), Y.ParameterAt(y), Z.ParameterAt(z));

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

  public bool Contains(Point3d point) => Contains(point, false);
  public bool Contains(Point3d point, bool strict)
  {
    if (!IsValid) return false;
    Plane.RemapToPlaneSpace(point, out var q);
    return X.IncludesParameter(q.X, strict) && Y.IncludesParameter(q.Y, strict) && Z.IncludesParameter(q.Z, strict);
  }

  public Point3d ClosestPoint(Point3d point)
  {
    Plane.RemapToPlaneSpace(point, out var q);
    return Plane.PointAt(Math.Clamp(q.X, X.Min, X.Max), Math.Clamp(q.Y, Y.Min, Y.Max), Math.Clamp(q.Z, Z.Min, Z.Max));
  }

  public void Inflate(double amount) => Inflate(amount, amount, amount);
  public void Inflate(double xAmount, double yAmount, double zAmount)
  {
    X = new Interval(X.T0 - xAmount, X.T1 + xAmount);
    Y = new Interval(Y.T0 - yAmount, Y.T1 + yAmount);
    Z = new Interval(Z.T0 - zAmount, Z.T1 + zAmount);
  }

  public bool MakeValid()
  {
    if (!Plane.IsValid || !X.IsValid || !Y.IsValid || !Z.IsValid) return false;
    var x = X; x.MakeIncreasing(); X = x;
    var y = Y; y.MakeIncreasing(); Y = y;
    var z = Z; z.MakeIncreasing(); Z = z;
    return true;
  }

  /// <summary>Moves the box with a similarity transform (moves, rotations, uniform scales, mirrors).</summary>
  public bool Transform(Transform xform)
  {
    var c = GetCorners();
    if (c == null) return false;
    var plane = Plane;
    if (!plane.Transform(xform)) return false;
    var bb = BoundingBox.Empty;
    foreach (var p in c)
    {
      plane.RemapToPlaneSpace(xform * p, out var q);
      bb.Union(q);
    }
    this = new Box(plane, bb);
    return true;
  }

  public Brep ToBrep() => Brep.CreateFromBox(this);

  public static bool operator ==(Box a, Box b) => a.Plane == b.Plane && a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator !=(Box a, Box b) => !(a == b);

  public bool Equals(Box other) => this == other;
  public override bool Equals(object obj) => obj is Box b && this == b;
  public override int GetHashCode() => HashCode.Combine(Plane, X, Y, Z);
}
