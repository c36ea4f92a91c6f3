using System;
using System.Runtime.Serialization;

namespace JaldaTec.Kernel.Geometry;

/// <summary>
/// 3D point / vector in mm. X, Y and Z are data members so SmJson keeps the coordinates.
/// </summary>
[DataContract]
public struct Vec3 : IEquatable<Vec3>
{
    public static readonly Vec3 Zero = new(0, 0, 0);
    public static readonly Vec3 UnitX = new(1, 0, 0);
    public static readonly Vec3 UnitY = new(0, 1, 0);
    public static readonly Vec3 UnitZ = new(0, 0, 1);

    [DataMember(Order = 1)] public double X { get; private set; }
    [DataMember(Order = 2)] public double Y { get; private set; }
    [DataMember(Order = 3)] public double Z { get; private set; }

    public Vec3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Unit vector; a zero vector stays zero.</summary>
    public Vec3 Unit()
    {
        double l = Length;
        return l > 0 ? new Vec3(X / l, Y / l, Z / l) : Zero;
    }

    public bool EpsilonEquals(Vec3 o, double tol) =>
        Math.Abs(X - o.X) <= tol && Math.Abs(Y - o.Y) <= tol && Math.Abs(Z - o.Z) <= tol;

    public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vec3 Cross(Vec3 a, Vec3 b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static double Distance(Vec3 a, Vec3 b) => (a - b).Length;

    /// <summary>Rodrigues rotation of <paramref name="v"/> about <paramref name="axis"/> (right-hand rule).</summary>
    public static Vec3 RotateAbout(Vec3 v, Vec3 axis, double radians)
    {
        var k = axis.Unit();
        double c = Math.Cos(radians), s = Math.Sin(radians);
        return v * c + Cross(k, v) * s + k * (Dot(k, v) * (1 - c));
    }

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3 operator /(Vec3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);

    public bool Equals(Vec3 o) => X.Equals(o.X) && Y.Equals(o.Y) && Z.Equals(o.Z);
    public override bool Equals(object? obj) => obj is Vec3 o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);

    public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###}, {Z:0.###})");
}
