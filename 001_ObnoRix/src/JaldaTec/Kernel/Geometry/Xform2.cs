/*
 * A 2D placement made of an origin, an x axis and a mirror flag, with the y axis derived from the
 * x axis by PerpLeft, or by PerpRight when mirrored. Apply maps points and ApplyVector maps
 * directions. Compose, Inverse and AlignSegments each build a new instance through the
 * constructor, which passes the x axis through Unit().
 */
using System;
using System.Runtime.Serialization;

namespace JaldaTec.Kernel.Geometry;

/// <summary>
/// Transformación rígida 2D + reflexión opcional.
/// </summary>
[DataContract]
public struct Xform2
{
    [DataMember(Order = 1)] public Vec2 Origin { get; private set; }
    [DataMember(Order = 2)] public Vec2 XAxis { get; private set; }
    [DataMember(Order = 3)] public bool Mirrored { get; private set; }
    public Vec2 YAxis => Mirrored ? XAxis.PerpRight() : XAxis.PerpLeft();

    public Xform2(Vec2 origin, Vec2 xAxis, bool mirrored = false)
    {
        Origin = origin;
        XAxis = xAxis.Unit();
        Mirrored = mirrored;
    }

    public Vec2 Apply(Vec2 p) => Origin + XAxis * p.X + YAxis * p.Y;
    public Vec2 ApplyVector(Vec2 v) => XAxis * v.X + YAxis * v.Y;

    /// <summary>Composición exterior ∘ interior (aplica <paramref name="inner"/> primero).</summary>
    public Xform2 Compose(Xform2 inner)
        => new(Apply(inner.Origin), ApplyVector(inner.XAxis), Mirrored ^ inner.Mirrored);

    public Xform2 Inverse()
    {
        var ix = new Vec2(XAxis.X, YAxis.X);
        return new Xform2(new Vec2(-Vec2.Dot(Origin, XAxis), -Vec2.Dot(Origin, YAxis)), ix, Mirrored);
    }

    /// <summary>
    /// Alineación rígida que envía los extremos del segmento fuente sobre los del destino sin
    /// reflexión.
    /// </summary>
    public static Xform2 AlignSegments(Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1)
    {
        double aSrc = Math.Atan2(a1.Y - a0.Y, a1.X - a0.X);
        double aDst = Math.Atan2(b1.Y - b0.Y, b1.X - b0.X);
        // The x axis is the rotation by the difference of the two segment angles. For example, a
        // source along +X (angle 0) and a destination along +Y (angle π/2) give (0,1). Only
        // directions are used, so b1 is matched only when both segments have equal length.
        var xAxis = new Vec2(Math.Cos(aDst - aSrc), Math.Sin(aDst - aSrc));
        var rot = new Xform2(Vec2.Zero, xAxis);
        // The origin is chosen so that the rotated a0 lands on b0.
        return new Xform2(b0 - rot.Apply(a0), xAxis);
    }

    public static readonly Xform2 Identity = new(Vec2.Zero, Vec2.UnitX);
}
