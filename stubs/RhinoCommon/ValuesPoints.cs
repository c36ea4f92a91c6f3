// Stand-in for the Rhino SDK (RhinoCommon): Point3d, Vector3d, Point2d, Vector2d, Point3f, Vector3f.
using System;

namespace Rhino.Geometry;

public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
{
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }

  public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
  public Point3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }

  public static Point3d Origin => new Point3d(0, 0, 0);
  public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

  public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

  /// <summary>
  /// Subtracts and measures even when a point is Unset, so the result is huge or infinite;
  /// RhinoCommon gives 0 when either point is not valid.
  /// </summary>
  public double DistanceTo(Point3d other) => (this - other).Length;
  public double DistanceToSquared(Point3d other) => (this - other).SquareLength;

  public void Transform(Transform xform) { this = xform * this; }

  public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
  public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
  public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
  public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
  public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
  public static Point3d operator *(double t, Point3d p) => new Point3d(p.X * t, p.Y * t, p.Z * t);
  public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
  public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator !=(Point3d a, Point3d b) => !(a == b);
  public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);

  public int CompareTo(Point3d other)
  {
    if (X != other.X) return X < other.X ? -1 : 1;
    if (Y != other.Y) return Y < other.Y ? -1 : 1;
    if (Z != other.Z) return Z < other.Z ? -1 : 1;
    return 0;
  }
  public bool Equals(Point3d other) => this == other;
  public override bool Equals(object obj) => obj is Point3d p && this == p;
  public override int GetHashCode() => HashCode.Combine(X, Y, Z);
  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Vector3d : IEquatable<Vector3d>, IComparable<Vector3d>
{
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }

  public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
  public Vector3d(Point3d point) : this(point.X, point.Y, point.Z) { }

  public static Vector3d Zero => new Vector3d(0, 0, 0);
  public static Vector3d XAxis => new Vector3d(1, 0, 0);
  public static Vector3d YAxis => new Vector3d(0, 1, 0);
  public static Vector3d ZAxis => new Vector3d(0, 0, 1);
  public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

  public double this[int index]
  {
    get => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new IndexOutOfRangeException();
    set { if (index == 0) X = value; else if (index == 1) Y = value; else if (index == 2) Z = value; else throw new IndexOutOfRangeException(); }
  }

  public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
  /// <summary>
  /// Squares the components directly, so any component beyond about 1e154 gives an infinite length,
  /// and Unitize then fails; RhinoCommon scales by the largest component first to avoid this
  /// overflow.
  /// </summary>
  public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
  public double SquareLength => X * X + Y * Y + Z * Z;
  public bool IsZero => X == 0 && Y == 0 && Z == 0;

  public bool IsTiny() => IsTiny(RhinoMath.ZeroTolerance);
  public bool IsTiny(double tolerance) => Math.Abs(X) <= tolerance && Math.Abs(Y) <= tolerance && Math.Abs(Z) <= tolerance;

  public bool Unitize()
  {
    double len = Length;
    if (!(len > 0) || !IsValid) return false;
    X /= len; Y /= len; Z /= len;
    return true;
  }

  public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }

  public void Transform(Transform xform) { this = xform * this; }

  public bool Rotate(double angleRadians, Vector3d rotationAxis)
  {
    if (!rotationAxis.IsValid || rotationAxis.IsTiny()) return false;
    this = Geometry.Transform.Rotation(angleRadians, rotationAxis, Point3d.Origin) * this;
    return true;
  }

  /// <summary>Sets this vector to be perpendicular to another one (Rhino's rule: zero out the smallest coordinate).</summary>
  public bool PerpendicularTo(Vector3d other)
  {
    double x = other.X, y = other.Y, z = other.Z;
    double ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
    int i, j, k;
    double a, b;
    if (ay > ax) { if (az > ay) { i = 2; j = 1; k = 0; a = z; b = -y; } else if (az >= ax) { i = 1; j = 2; k = 0; a = y; b = -z; } else { i = 1; j = 0; k = 2; a = y; b = -x; } }
    else if (az > ax) { i = 2; j = 0; k = 1; a = z; b = -x; }
    else if (az > ay) { i = 0; j = 2; k = 1; a = x; b = -z; }
    else { i = 0; j = 1; k = 2; a = x; b = -y; }
    var v = new Vector3d();
    v[i] = b; v[j] = a; v[k] = 0.0;
    this = v;
    return a != 0.0;
  }

  /// <summary>1 = parallel, -1 = antiparallel, 0 = not parallel.</summary>
  public int IsParallelTo(Vector3d other) => IsParallelTo(other, RhinoMath.DefaultAngleTolerance);
  public int IsParallelTo(Vector3d other, double angleTolerance)
  {
    double ll = Length * other.Length;
    if (!(ll > 0)) return 0;
    double cos = (this * other) / ll;
    double c = Math.Cos(angleTolerance);
    if (cos >= c) return 1;
    if (cos <= -c) return -1;
    return 0;
  }

  public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
    new Vector3d(a.Y * b.Z - b.Y * a.Z, a.Z * b.X - b.Z * a.X, a.X * b.Y - b.X * a.Y);

  public static double VectorAngle(Vector3d a, Vector3d b)
  {
    if (!a.Unitize() || !b.Unitize()) return RhinoMath.UnsetValue;
    double d = a * b;
    if (d > 1.0) d = 1.0;
    if (d < -1.0) d = -1.0;
    return Math.Acos(d);
  }

  public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
  public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
  public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
  public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
  public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
  public static Vector3d operator *(double t, Vector3d v) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
  public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
  public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
  public static double Multiply(Vector3d a, Vector3d b) => a * b;

  public int CompareTo(Vector3d other)
  {
    if (X != other.X) return X < other.X ? -1 : 1;
    if (Y != other.Y) return Y < other.Y ? -1 : 1;
    if (Z != other.Z) return Z < other.Z ? -1 : 1;
    return 0;
  }
  public bool Equals(Vector3d other) => this == other;
  public override bool Equals(object obj) => obj is Vector3d v && this == v;
  public override int GetHashCode() => HashCode.Combine(X, Y, Z);
  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Point2d : IEquatable<Point2d>
{
  public double X { get; set; }
  public double Y { get; set; }

  public Point2d(double x, double y) { X = x; Y = y; }

  public static Point2d Unset => new Point2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

  public double DistanceTo(Point2d other) => (this - other).Length;

  public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
  public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
  public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
  public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
  public static bool operator !=(Point2d a, Point2d b) => !(a == b);

  public bool Equals(Point2d other) => this == other;
  public override bool Equals(object obj) => obj is Point2d p && this == p;
  public override int GetHashCode() => HashCode.Combine(X, Y);
  public override string ToString() => FormattableString.Invariant($"{X},{Y}");
}

public struct Vector2d : IEquatable<Vector2d>
{
  public double X { get; set; }
  public double Y { get; set; }

  public Vector2d(double x, double y) { X = x; Y = y; }

  public static Vector2d Zero => new Vector2d(0, 0);
  public double Length => Math.Sqrt(X * X + Y * Y);
  public double SquareLength => X * X + Y * Y;

  public bool Unitize()
  {
    double len = Length;
    if (!(len > 0)) return false;
    X /= len; Y /= len;
    return true;
  }

  public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
  public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
  public static Vector2d operator -(Vector2d v) => new Vector2d(-v.X, -v.Y);
  public static double operator *(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
  public static Vector2d operator *(Vector2d v, double t) => new Vector2d(v.X * t, v.Y * t);
  public static Vector2d operator *(double t, Vector2d v) => new Vector2d(v.X * t, v.Y * t);
  public static Vector2d operator /(Vector2d v, double t) => new Vector2d(v.X / t, v.Y / t);
  public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
  public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);

  public bool Equals(Vector2d other) => this == other;
  public override bool Equals(object obj) => obj is Vector2d v && this == v;
  public override int GetHashCode() => HashCode.Combine(X, Y);
  public override string ToString() => FormattableString.Invariant($"{X},{Y}");
}

public struct Point3f : IEquatable<Point3f>
{
  public float X { get; set; }
  public float Y { get; set; }
  public float Z { get; set; }

  public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }

  public static bool operator ==(Point3f a, Point3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator !=(Point3f a, Point3f b) => !(a == b);

  public bool Equals(Point3f other) => this == other;
  public override bool Equals(object obj) => obj is Point3f p && this == p;
  public override int GetHashCode() => HashCode.Combine(X, Y, Z);
  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Vector3f : IEquatable<Vector3f>
{
  public float X { get; set; }
  public float Y { get; set; }
  public float Z { get; set; }

  public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }

  public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
  public static bool operator ==(Vector3f a, Vector3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator !=(Vector3f a, Vector3f b) => !(a == b);

  public bool Equals(Vector3f other) => this == other;
  public override bool Equals(object obj) => obj is Vector3f v && this == v;
  public override int GetHashCode() => HashCode.Combine(X, Y, Z);
  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}
