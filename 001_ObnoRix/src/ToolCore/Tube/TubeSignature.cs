/*
 * Builds a text key for a tube path from its diameter and its sequence of straight and arc
 * segments, with values rounded to tolerances; TubeSheet.Build merges parts whose keys are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolCore.Tube;

/// <summary>
/// Chữ ký hình học–vật lý của một ống, dùng để gom nhóm part giống nhau.
/// </summary>
public static class TubeSignature
{
    public static string Of(TubePath path, double lengthToleranceMm = 0.1, double angleToleranceDeg = 0.1)
    {
        if (path == null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        var forward = new List<string>();   // thứ tự khi quét từ đầu tới cuối
        var backward = new List<string>();  // thứ tự khi lộn ngược cả ống
        foreach (TubeSegment segment in path.Segments)
        {
            if (!segment.IsArc)
            {
                string token = "L" + Q(segment.LengthMm, lengthToleranceMm);
                forward.Add(token);
                backward.Add(token);
                continue;
            }

            // Sign of the arc normal against the plane normal; a zero dot product counts as +1.
            int orientation = segment.Normal.Dot(path.PlaneNormal) >= 0 ? 1 : -1;
            string core = "A" + Q(segment.RadiusMm, lengthToleranceMm) + ":" + Q(segment.SweepDeg, angleToleranceDeg) + ":";
            forward.Add(core + orientation);
            backward.Add(core + (-orientation));
        }

        var flippedForward = new List<string>(forward);
        flippedForward.Reverse();
        var flippedBackward = new List<string>(backward);
        flippedBackward.Reverse();

        // The four candidates cover both scan directions, each with orientation signs as read and
        // negated. Keeping the ordinal-smallest join gives all four readings of a part the same
        // key.
        string best = new[] { forward, backward, flippedForward, flippedBackward }
            .Select(x => string.Join("|", x))
            .OrderBy(x => x, StringComparer.Ordinal)
            .First();

        return "D" + Q(path.DiameterMm, lengthToleranceMm) + "|" + best;
    }

    /// <summary>
    /// Rounds to the nearest multiple of tolerance and prints four decimals: Q(12.34, 0.1) gives
    /// "12.3000". A zero, negative or NaN tolerance falls back to 1e-6.
    /// </summary>
    private static string Q(double value, double tolerance)
    {
        if (!(tolerance > 0))
        {
            tolerance = 1e-6;
        }

        return (Math.Round(value / tolerance) * tolerance).ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
    }
}
