// Stand-in for the Rhino SDK (RhinoCommon): Point3d, Vector3d, Point2d, Vector2d, Point3f, Vector3f, Point4d.
using System;

namespace Rhino.Geometry;

public struct Point3d : IEquatable<Point3d>, IComparable<Point3d>
{
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }

  public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
  public Point3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }
  public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }
  public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }
  public Point3d(Point4d point)
  {
    double w = (point.W != 1.0 && point.W != 0.0) ? 1.0 / point.W : 1.0;
    X = point.X * w; Y = point.Y * w; Z = point.Z * w;
  }

  public static Point3d Origin => new Point3d(0, 0, 0);
  public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);

  public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

  public double this[int index]
  {
    get => index == 0 ? X : index == 1 ? Y : index == 2 ? Z : throw new IndexOutOfRangeException();
    set { if (index == 0) X = value; else if (index == 1) Y = value; else if (index == 2) Z = value; else throw new IndexOutOfRangeException(); }
  }

  public double MaximumCoordinate => Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
  public double MinimumCoordinate => Math.Min(Math.Abs(X), Math.Min(Math.Abs(Y), Math.Abs(Z)));

  public double DistanceTo(Point3d other) => (this - other).Length;
  public double DistanceToSquared(Point3d other) => (this - other).SquareLength;

  public void Transform(Transform xform) { this = xform * this; }

  public void Interpolate(Point3d pA, Point3d pB, double t)
  {
    X = pA.X + t * (pB.X - pA.X); Y = pA.Y + t * (pB.Y - pA.Y); Z = pA.Z + t * (pB.Z - pA.Z);
  }

  public bool EpsilonEquals(Point3d other, double epsilon) =>
    RhinoMath.EpsilonEquals(X, other.X, epsilon) && RhinoMath.EpsilonEquals(Y, other.Y, epsilon) && RhinoMath.EpsilonEquals(Z, other.Z, epsilon);

  public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
  public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
  public static Point3d operator +(Vector3d v, Point3d p) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
  public static Point3d operator +(Point3d p, Vector3f v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
  public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
  public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
  public static Point3d operator -(Point3d p) => new Point3d(-p.X, -p.Y, -p.Z);
  public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
  public static Point3d operator *(double t, Point3d p) => new Point3d(p.X * t, p.Y * t, p.Z * t);
  public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
  public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator !=(Point3d a, Point3d b) => !(a == b);
  public static bool operator <(Point3d a, Point3d b) => a.CompareTo(b) < 0;
  public static bool operator >(Point3d a, Point3d b) => a.CompareTo(b) > 0;

  public static Point3d Add(Point3d a, Point3d b) => a + b;
  public static Point3d Add(Point3d p, Vector3d v) => p + v;
  public static Vector3d Subtract(Point3d a, Point3d b) => a - b;
  public static Point3d Multiply(Point3d p, double t) => p * t;
  public static Point3d Divide(Point3d p, double t) => p / t;

  public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
  public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
  public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
  public static explicit operator Point3d(Point4d p) => new Point3d(p);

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
  public string ToString(string format, IFormatProvider formatProvider) =>
    $"{X.ToString(format, formatProvider)},{Y.ToString(format, formatProvider)},{Z.ToString(format, formatProvider)}";
}

public struct Vector3d : IEquatable<Vector3d>, IComparable<Vector3d>
{
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }

  public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
  public Vector3d(Point3d point) : this(point.X, point.Y, point.Z) { }
  public Vector3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }
  public Vector3d(Vector3f vector) : this(vector.X, vector.Y, vector.Z) { }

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
  public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
  public double SquareLength => X * X + Y * Y + Z * Z;
  public bool IsZero => X == 0 && Y == 0 && Z == 0;
  public bool IsUnitVector => Math.Abs(Length - 1.0) <= RhinoMath.SqrtEpsilon;
  public double MaximumCoordinate => Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z)));
  public double MinimumCoordinate => Math.Min(Math.Abs(X), Math.Min(Math.Abs(Y), Math.Abs(Z)));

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
  public bool IsPerpendicularTo(Vector3d other) => IsPerpendicularTo(other, RhinoMath.DefaultAngleTolerance);
  public bool IsPerpendicularTo(Vector3d other, double angleTolerance)
  {
    double ll = Length * other.Length;
    if (!(ll > 0)) return false;
    return Math.Abs((this * other) / ll) <= Math.Sin(angleTolerance);
  }

  public bool EpsilonEquals(Vector3d other, double epsilon) =>
    RhinoMath.EpsilonEquals(X, other.X, epsilon) && RhinoMath.EpsilonEquals(Y, other.Y, epsilon) && RhinoMath.EpsilonEquals(Z, other.Z, epsilon);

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

  /// <summary>Angle from a to b (0..2pi) measured counter-clockwise about the plane's normal.</summary>
  public static double VectorAngle(Vector3d a, Vector3d b, Plane plane)
  {
    var pa = new Point3d(plane.XAxis * a, plane.YAxis * a, 0);
    var pb = new Point3d(plane.XAxis * b, plane.YAxis * b, 0);
    var va = new Vector3d(pa.X, pa.Y, 0);
    var vb = new Vector3d(pb.X, pb.Y, 0);
    if (!va.Unitize() || !vb.Unitize()) return RhinoMath.UnsetValue;
    double s = CrossProduct(va, vb).Z;
    double c = va * vb;
    double angle = Math.Atan2(s, c);
    if (angle < 0) angle += 2.0 * Math.PI;
    return angle;
  }

  public static double VectorAngle(Vector3d a, Vector3d b, Vector3d vNormal)
  {
    var plane = new Plane(Point3d.Origin, vNormal);
    return VectorAngle(a, b, plane);
  }

  public static bool AreOrthogonal(Vector3d x, Vector3d y, Vector3d z) =>
    x.IsPerpendicularTo(y) && y.IsPerpendicularTo(z) && z.IsPerpendicularTo(x);

  public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
  public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
  public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
  public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
  public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
  public static Vector3d operator *(double t, Vector3d v) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
  public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
  public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

  public static Vector3d Add(Vector3d a, Vector3d b) => a + b;
  public static Vector3d Subtract(Vector3d a, Vector3d b) => a - b;
  public static Vector3d Negate(Vector3d v) => -v;
  public static double Multiply(Vector3d a, Vector3d b) => a * b;
  public static Vector3d Multiply(Vector3d v, double t) => v * t;
  public static Vector3d Multiply(double t, Vector3d v) => v * t;
  public static Vector3d Divide(Vector3d v, double t) => v / t;

  public static implicit operator Vector3d(Vector3f v) => new Vector3d(v.X, v.Y, v.Z);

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
  public Point2d(Point3d point) : this(point.X, point.Y) { }

  public static Point2d Origin => new Point2d(0, 0);
  public static Point2d Unset => new Point2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
  public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y);

  public double DistanceTo(Point2d other) => (this - other).Length;
  public bool EpsilonEquals(Point2d other, double epsilon) =>
    RhinoMath.EpsilonEquals(X, other.X, epsilon) && RhinoMath.EpsilonEquals(Y, other.Y, epsilon);

  public static Point2d operator +(Point2d a, Point2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
  public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
  public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
  public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
  public static Point2d operator *(Point2d p, double t) => new Point2d(p.X * t, p.Y * t);
  public static Point2d operator *(double t, Point2d p) => new Point2d(p.X * t, p.Y * t);
  public static Point2d operator /(Point2d p, double t) => new Point2d(p.X / t, p.Y / t);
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
  public static Vector2d Unset => new Vector2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
  public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y);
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

  public static Point3f Origin => new Point3f(0, 0, 0);
  public static Point3f Unset => new Point3f(RhinoMath.UnsetSingle, RhinoMath.UnsetSingle, RhinoMath.UnsetSingle);
  public bool IsValid => RhinoMath.IsValidSingle(X) && RhinoMath.IsValidSingle(Y) && RhinoMath.IsValidSingle(Z);

  public double DistanceTo(Point3f other) => ((Point3d)this).DistanceTo(other);

  public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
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

  public static Vector3f Zero => new Vector3f(0, 0, 0);
  public double Length => Math.Sqrt((double)X * X + (double)Y * Y + (double)Z * Z);

  public bool Unitize()
  {
    double len = Length;
    if (!(len > 0)) return false;
    X = (float)(X / len); Y = (float)(Y / len); Z = (float)(Z / len);
    return true;
  }

  public static explicit operator Vector3f(Vector3d v) => new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
  public static bool operator ==(Vector3f a, Vector3f b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
  public static bool operator !=(Vector3f a, Vector3f b) => !(a == b);

  public bool Equals(Vector3f other) => this == other;
  public override bool Equals(object obj) => obj is Vector3f v && this == v;
  public override int GetHashCode() => HashCode.Combine(X, Y, Z);
  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Point4d : IEquatable<Point4d>
{
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }
  public double W { get; set; }

  public Point4d(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
  public Point4d(Point3d point) : this(point.X, point.Y, point.Z, 1.0) { }

  public static bool operator ==(Point4d a, Point4d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W;
  public static bool operator !=(Point4d a, Point4d b) => !(a == b);

  public bool Equals(Point4d other) => this == other;
  public override bool Equals(object obj) => obj is Point4d p && this == p;
  public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
  public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z},{W}");
}
