using System.Runtime.Serialization;

namespace JaldaTec.Kernel.Geometry;

/// <summary>
/// Members are ordered explicitly so the serialized layout does not depend on declaration order.
/// </summary>
[DataContract]
public struct Frame3
{
    /// <summary>Frame world: origin O, các trục chuẩn.</summary>
    public static readonly Frame3 WorldXY = new(Vec3.Zero, Vec3.UnitX, Vec3.UnitY);

    [DataMember(Order = 1)] public Vec3 Origin { get; private set; }
    [DataMember(Order = 2)] public Vec3 XAxis { get; private set; }
    [DataMember(Order = 3)] public Vec3 YAxis { get; private set; }
    /// <summary>
    /// Z is derived rather than stored, so it always equals X cross Y and never drifts from the
    /// stored axes.
    /// </summary>
    public Vec3 ZAxis => Vec3.Cross(XAxis, YAxis);

    /// <summary>Chuẩn hoá X, tính Z cross Y rồi cross lại thành Y trực giao chắc
    /// chắn. Không trực giao được (X song song Y) → ném, không silent-fix.</summary>
    public Frame3(Vec3 origin, Vec3 xAxis, Vec3 yAxis)
    {
        var x = xAxis.Unit();
        // Z is taken before Y is fixed, so any component of yAxis along X is removed when Y is
        // rebuilt from Z cross X.
        var z = Vec3.Cross(x, yAxis).Unit();
        // A unit vector normally has length 1; a length well below that means the cross product
        // was near zero, which makes Unit() unreliable.
        if (z.Length < 0.5) throw new ArgumentException("Trục X và Y song song — không dựng được frame.");
        Origin = origin;
        XAxis = x;
        // Since z and x are orthonormal, this Y is unit length without a second normalization.
        YAxis = Vec3.Cross(z, x); // = -Cross(x, z), exact
    }

    public Vec3 PointAt(double u, double v, double w = 0) =>
        Origin + XAxis * u + YAxis * v + ZAxis * w;

    public Vec3 PointAt(Vec2 uv, double w = 0) => PointAt(uv.X, uv.Y, w);

    public Vec3 VectorAt(Vec2 uv) => XAxis * uv.X + YAxis * uv.Y;

    /// <summary>World point → frame coords (u,v,w). Ngược PointAt.</summary>
    public Vec3 ToLocal(Vec3 world)
    {
        var d = world - Origin;
        // Dot products are enough here only because the constructor keeps the axes orthonormal.
        return new Vec3(Vec3.Dot(d, XAxis), Vec3.Dot(d, YAxis), Vec3.Dot(d, ZAxis));
    }

    /// <summary>Xoay cả frame quanh <paramref name="axis"/> (qua
    /// <paramref name="center"/>) góc <paramref name="radians"/> — quay CẢ vị trí
    /// Origin lẫn 2 trục.</summary>
    public Frame3 Rotate(Vec3 center, Vec3 axis, double radians) =>
        new(
            center + Vec3.RotateAbout(Origin - center, axis, radians),
            Vec3.RotateAbout(XAxis, axis, radians),
            Vec3.RotateAbout(YAxis, axis, radians));

    /// <summary>
    /// The constructor re-normalizes the axes, so translating an already-valid frame leaves them
    /// unchanged.
    /// </summary>
    public Frame3 Translate(Vec3 d) => new(Origin + d, XAxis, YAxis);

    public bool EpsilonEquals(Frame3 o, double tol) =>
        Origin.EpsilonEquals(o.Origin, tol)
        && XAxis.EpsilonEquals(o.XAxis, tol)
        && YAxis.EpsilonEquals(o.YAxis, tol);

    public override string ToString() => $"O{Origin} X{XAxis} Y{YAxis}";
}
