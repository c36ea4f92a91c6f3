using System;
using System.Runtime.Serialization;

namespace JaldaTec.Kernel.Geometry;

/// <summary>
/// 2D point / vector in mm. X and Y are data members so SmJson keeps the coordinates.
/// </summary>
[DataContract]
public struct Vec2 : IEquatable<Vec2>
{
    public static readonly Vec2 Zero = new(0, 0);
    public static readonly Vec2 UnitX = new(1, 0);
    public static readonly Vec2 UnitY = new(0, 1);

    [DataMember(Order = 1)] public double X { get; private set; }
    [DataMember(Order = 2)] public double Y { get; private set; }

    public Vec2(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double LengthSquared => X * X + Y * Y;
    public double Length => Math.Sqrt(LengthSquared);

    /// <summary>Unit vector; a zero vector stays zero.</summary>
    public Vec2 Unit()
    {
        double l = Length;
        return l > 0 ? new Vec2(X / l, Y / l) : Zero;
    }

    /// <summary>Rotated +90° (counter-clockwise).</summary>
    public Vec2 PerpLeft() => new(-Y, X);

    /// <summary>Rotated −90° (clockwise).</summary>
    public Vec2 PerpRight() => new(Y, -X);

    /// <summary>Rotated counter-clockwise by <paramref name="radians"/>.</summary>
    public Vec2 Rotate(double radians)
    {
        double c = Math.Cos(radians), s = Math.Sin(radians);
        return new Vec2(X * c - Y * s, X * s + Y * c);
    }

    public bool EpsilonEquals(Vec2 o, double tol) => Math.Abs(X - o.X) <= tol && Math.Abs(Y - o.Y) <= tol;

    public static double Dot(Vec2 a, Vec2 b) => a.X * b.X + a.Y * b.Y;

    /// <summary>Z of the 3D cross product: positive when b turns counter-clockwise from a.</summary>
    public static double Cross(Vec2 a, Vec2 b) => a.X * b.Y - a.Y * b.X;

    public static double Distance(Vec2 a, Vec2 b) => (a - b).Length;

    public static Vec2 Lerp(Vec2 a, Vec2 b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator -(Vec2 a) => new(-a.X, -a.Y);
    public static Vec2 operator *(Vec2 a, double s) => new(a.X * s, a.Y * s);
    public static Vec2 operator /(Vec2 a, double s) => new(a.X / s, a.Y / s);

    public bool Equals(Vec2 o) => X.Equals(o.X) && Y.Equals(o.Y);
    public override bool Equals(object? obj) => obj is Vec2 o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(X, Y);

    public override string ToString() => FormattableString.Invariant($"({X:0.###}, {Y:0.###})");
}
