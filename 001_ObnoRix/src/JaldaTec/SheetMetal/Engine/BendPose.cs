using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Pose của một khu vực gập B (khác ép góc ở chỗ B có CHIỀU RỘNG):
///
/// Trục của B là dọc chiều LON của nó, đi từ mép A tới mép C (cạnh đối lập). Tại mỗi điểm
/// trên trục, tiết diện cắt THẲNG GÓC với trục là cung tròn giữa bán kính trong và ngoài,
/// quay quanh RotationAxis một góc AngleRad.
/// </summary>
public sealed class BendPose
{
    public string BendId { get; set; } = "";
    public bool FromA { get; set; } = true;
    public Vec3 Center { get; set; }
    public Vec3 AxisDirection { get; set; }
    /// <summary>Chiều dài trục của vùng gập.</summary>
    public double Length { get; set; }
    public Vec3 StartRadial { get; set; }
    public Vec3 RotationAxis { get; set; }
    public double AngleRad { get; set; }
    public double InnerRadius { get; set; }
    public double OuterRadius { get; set; }
    public bool Unfolded { get; set; }
    public Frame3 StripFrame { get; set; }
    public Vec3 FlatNormal { get; set; }

    /// <summary>
    /// Depth is measured against FlatNormal, so positive depth goes into the material behind the
    /// strip plane.
    /// </summary>
    public Vec3 StripPoint(double x, double y, double depth = 0)
        => StripFrame.PointAt(x, y, 0) - FlatNormal * depth;

    public (double X, double Y) MapStrip(double x, double y, double allowance)
    {
        // Allowance zero or negative maps every point to the start edge (u = 0) instead of
        // dividing by zero.
        double u = allowance > 0 ? y / allowance : 0;
        // Seen from panel C the strip runs the other way, so both the axis coordinate and the
        // angle fraction flip: x = 2 on Length 10 becomes 8.
        return FromA ? (x, AngleRad * u) : (Length - x, AngleRad * (1 - u));
    }

    public Vec2 StripOf(Vec3 point, double allowance)
    {
        Vec3 v = point - Center;
        double x = Vec3.Dot(v, AxisDirection);
        Vec3 rejected = v - AxisDirection * x;
        // Signed angle from StartRadial to the point's radial, measured about RotationAxis, in
        // (-π, π].
        double a = Math.Atan2(Vec3.Dot(Vec3.Cross(StartRadial, rejected), RotationAxis), Vec3.Dot(StartRadial, rejected));
        // Negative angles are wrapped into [0, 2π) so a bend past 180° still maps to a positive
        // fraction; the small slack keeps points on the start radial at 0.
        if (a < -1e-9) a += Math.PI * 2;
        double u = AngleRad > 0 ? a / AngleRad : 0;
        // Inverse of MapStrip: with allowance 6 and a point halfway round the arc, y = 3.
        return FromA ? new Vec2(x, u * allowance) : new Vec2(Length - x, (1 - u) * allowance);
    }

    public Vec3 PointAt(double axial, double angle, double radius)
        => Center + AxisDirection * axial + Vec3.RotateAbout(StartRadial, RotationAxis, angle) * radius;
}
