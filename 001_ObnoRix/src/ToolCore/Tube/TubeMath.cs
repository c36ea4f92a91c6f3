/*
 * Rotates a point about the line through centre along axis, by an angle in degrees.
 */
using System;
using ToolCore.Blank;

namespace ToolCore.Tube;

internal static class TubeMath
{
    public static V3 RotateAround(V3 point, V3 centre, V3 axis, double degrees)
    {
        V3 u = axis.Unit();
        V3 p = point - centre;
        double radians = degrees * Math.PI / 180.0;
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        // Rodrigues' rotation formula, applied to the offset from centre.
        V3 rotated = cos * p + sin * u.Cross(p) + u.Dot(p) * (1.0 - cos) * u;
        return centre + rotated;
    }
}
