// Stand-in for the Rhino SDK (RhinoCommon): Transform, a 4x4 matrix acting on points and vectors.
using System;

namespace Rhino.Geometry;

public struct Transform : IEquatable<Transform>
{
  public double M00 { get; set; }
  public double M01 { get; set; }
  public double M02 { get; set; }
  public double M03 { get; set; }
  public double M10 { get; set; }
  public double M11 { get; set; }
  public double M12 { get; set; }
  public double M13 { get; set; }
  public double M20 { get; set; }
  public double M21 { get; set; }
  public double M22 { get; set; }
  public double M23 { get; set; }
  public double M30 { get; set; }
  public double M31 { get; set; }
  public double M32 { get; set; }
  public double M33 { get; set; }

  /// <summary>Diagonal transform (Rhino: new Transform(1.0) is identity).</summary>
  public Transform(double diagonalValue) : this()
  {
    M00 = M11 = M22 = diagonalValue;
    M33 = 1.0;
  }

  /// <summary>
  /// Row and column are folded into one index, so an out-of-range pair such as (0, 4) reaches M10
  /// here instead of failing, and the setter does the same. RhinoCommon checks the row and the
  /// column against 0..3 separately and throws IndexOutOfRangeException.
  /// </summary>
  public double this[int row, int column]
  {
    get => (row * 4 + column) switch
    {
      0 => M00, 1 => M01, 2 => M02, 3 => M03,
      4 => M10, 5 => M11, 6 => M12, 7 => M13,
      8 => M20, 9 => M21, 10 => M22, 11 => M23,
      12 => M30, 13 => M31, 14 => M32, 15 => M33,
      _ => throw new IndexOutOfRangeException(),
    };
    set
    {
      switch (row * 4 + column)
      {
        case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
        case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
        case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
        case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
        default: throw new IndexOutOfRangeException();
      }
    }
  }

  public static Transform Identity => new Transform(1.0);
  public static Transform ZeroTransformation => new Transform();
  public static Transform Unset
  {
    get
    {
      var t = new Transform();
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
          t[r, c] = RhinoMath.UnsetValue;
      return t;
    }
  }

  public bool IsValid
  {
    get
    {
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
          if (!RhinoMath.IsValidDouble(this[r, c])) return false;
      return true;
    }
  }

  public bool IsIdentity => this == Identity;

  // --- constructors of common transforms -------------------------------------------------------

  public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

  public static Transform Translation(double dx, double dy, double dz)
  {
    var t = Identity;
    t.M03 = dx; t.M13 = dy; t.M23 = dz;
    return t;
  }

  /// <summary>Rotation about the world Z axis through a center point.</summary>
  public static Transform Rotation(double angleRadians, Point3d rotationCenter) =>
    Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);

  public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) =>
    Rotation(Math.Sin(angleRadians), Math.Cos(angleRadians), rotationAxis, rotationCenter);

  public static Transform Rotation(double sinAngle, double cosAngle, Vector3d rotationAxis, Point3d rotationCenter)
  {
    var a = rotationAxis;
    if (!a.Unitize()) return Identity;
    double s = sinAngle, c = cosAngle, t = 1.0 - c;
    var r = Identity;
    r.M00 = t * a.X * a.X + c;
    r.M01 = t * a.X * a.Y - s * a.Z;
    r.M02 = t * a.X * a.Z + s * a.Y;
    r.M10 = t * a.X * a.Y + s * a.Z;
    r.M11 = t * a.Y * a.Y + c;
    r.M12 = t * a.Y * a.Z - s * a.X;
    r.M20 = t * a.X * a.Z - s * a.Y;
    r.M21 = t * a.Y * a.Z + s * a.X;
    r.M22 = t * a.Z * a.Z + c;
    return AboutCenter(r, rotationCenter);
  }

  /// <summary>Rotation that turns one direction into another about their common perpendicular.</summary>
  public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
  {
    var a = startDirection; var b = endDirection;
    if (!a.Unitize() || !b.Unitize()) return Identity;
    var axis = Vector3d.CrossProduct(a, b);
    double s = axis.Length;
    double c = a * b;
    if (s <= RhinoMath.ZeroTolerance)
    {
      if (c > 0) return Identity;
      axis.PerpendicularTo(a);
      return Rotation(0.0, -1.0, axis, rotationCenter);
    }
    return Rotation(s, c, axis, rotationCenter);
  }

  public static Transform Scale(Point3d anchor, double scaleFactor)
  {
    return AboutCenter(new Transform(scaleFactor), anchor);
  }

  /// <summary>Projects points straight onto a plane.</summary>
  public static Transform PlanarProjection(Plane plane)
  {
    var n = plane.ZAxis;
    n.Unitize();
    var m = Identity;
    m.M00 = 1 - n.X * n.X; m.M01 = -n.X * n.Y; m.M02 = -n.X * n.Z;
    m.M10 = -n.Y * n.X; m.M11 = 1 - n.Y * n.Y; m.M12 = -n.Y * n.Z;
    m.M20 = -n.Z * n.X; m.M21 = -n.Z * n.Y; m.M22 = 1 - n.Z * n.Z;
    return AboutCenter(m, plane.Origin);
  }

  /// <summary>Moves geometry that sits on plane0 to the same place on plane1.</summary>
  public static Transform PlaneToPlane(Plane plane0, Plane plane1)
  {
    var f0 = FromPlane(plane0);
    if (!f0.TryGetInverse(out var f0i)) return ZeroTransformation;
    return FromPlane(plane1) * f0i;
  }

  /// <summary>Maps the coordinates of a point in plane0 to its coordinates in plane1.</summary>
  public static Transform ChangeBasis(Plane plane0, Plane plane1)
  {
    var f1 = FromPlane(plane1);
    if (!f1.TryGetInverse(out var f1i)) return ZeroTransformation;
    return f1i * FromPlane(plane0);
  }

  public bool TryGetInverse(out Transform inverseTransform)
  {
    var a = ToArray();
    var inv = new double[4, 4];
    for (int i = 0; i < 4; i++) inv[i, i] = 1.0;
    for (int col = 0; col < 4; col++)
    {
      int pivot = col;
      for (int r = col + 1; r < 4; r++)
        if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
      if (Math.Abs(a[pivot, col]) <= 1e-300)
      {
        inverseTransform = ZeroTransformation;
        return false;
      }
      if (pivot != col)
        for (int c = 0; c < 4; c++)
        {
          (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
          (inv[col, c], inv[pivot, c]) = (inv[pivot, c], inv[col, c]);
        }
      double d = a[col, col];
      for (int c = 0; c < 4; c++) { a[col, c] /= d; inv[col, c] /= d; }
      for (int r = 0; r < 4; r++)
      {
        if (r == col) continue;
        double f = a[r, col];
        if (f == 0) continue;
        for (int c = 0; c < 4; c++) { a[r, c] -= f * a[col, c]; inv[r, c] -= f * inv[col, c]; }
      }
    }
    var t = new Transform();
    for (int r = 0; r < 4; r++)
      for (int c = 0; c < 4; c++)
        t[r, c] = inv[r, c];
    inverseTransform = t;
    return true;
  }

  public static Transform operator *(Transform a, Transform b)
  {
    var t = new Transform();
    for (int r = 0; r < 4; r++)
      for (int c = 0; c < 4; c++)
        t[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
    return t;
  }

  public static Point3d operator *(Transform m, Point3d p)
  {
    double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03;
    double y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
    double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23;
    double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
    if (w != 0.0 && w != 1.0) { x /= w; y /= w; z /= w; }
    return new Point3d(x, y, z);
  }

  public static Vector3d operator *(Transform m, Vector3d v) => new Vector3d(
    m.M00 * v.X + m.M01 * v.Y + m.M02 * v.Z,
    m.M10 * v.X + m.M11 * v.Y + m.M12 * v.Z,
    m.M20 * v.X + m.M21 * v.Y + m.M22 * v.Z);

  public static bool operator ==(Transform a, Transform b)
  {
    for (int r = 0; r < 4; r++)
      for (int c = 0; c < 4; c++)
        if (a[r, c] != b[r, c]) return false;
    return true;
  }
  public static bool operator !=(Transform a, Transform b) => !(a == b);

  public bool Equals(Transform other) => this == other;
  public override bool Equals(object obj) => obj is Transform t && this == t;
  public override int GetHashCode() => HashCode.Combine(HashCode.Combine(M00, M01, M02, M03, M10, M11, M12, M13),
    HashCode.Combine(M20, M21, M22, M23, M30, M31, M32, M33));
  public override string ToString() => FormattableString.Invariant(
    $"R0=({M00},{M01},{M02},{M03}), R1=({M10},{M11},{M12},{M13}), R2=({M20},{M21},{M22},{M23}), R3=({M30},{M31},{M32},{M33})");

  // --- helpers --------------------------------------------------------------------------------

  private static Transform FromColumns(Vector3d x, Vector3d y, Vector3d z, Vector3d origin)
  {
    var t = Identity;
    t.M00 = x.X; t.M01 = y.X; t.M02 = z.X; t.M03 = origin.X;
    t.M10 = x.Y; t.M11 = y.Y; t.M12 = z.Y; t.M13 = origin.Y;
    t.M20 = x.Z; t.M21 = y.Z; t.M22 = z.Z; t.M23 = origin.Z;
    return t;
  }

  /// <summary>Matrix taking plane coordinates (u, v, w) to world points.</summary>
  private static Transform FromPlane(Plane plane) =>
    FromColumns(plane.XAxis, plane.YAxis, plane.ZAxis, new Vector3d(plane.Origin));

  private static Transform AboutCenter(Transform linear, Point3d center) =>
    Translation(new Vector3d(center)) * linear * Translation(-new Vector3d(center));

  private double[,] ToArray()
  {
    var a = new double[4, 4];
    for (int r = 0; r < 4; r++)
      for (int c = 0; c < 4; c++)
        a[r, c] = this[r, c];
    return a;
  }
}
