using System;
using System.Globalization;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal;

/// <summary>The user-drawn bend-note template. Only bend-* placeholders are replaced, every other character stays literal.</summary>
public static class BendNote
{
    public const string DefaultFormat = "<bend-direction> <bend-angle>° R <bend-radius>";

    /// <summary>
    /// <paramref name="radius"/> nominal internal radius, zero or epsilon becomes SHARP. <paramref name="allowance"/>
    /// bend allowance, or <see cref="double.NaN"/>→"?".
    /// <paramref name="precision"/> decimals of R and BA. <paramref name="flip"/> swaps the bend direction.
    /// </summary>
    public static string Format(string format, BendDirection direction, double angleDeg, double radius,
        int order, double allowance, int precision = 2, bool flip = false)
    {
        // Flip only swaps Up and Down; other direction values become Up.
        BendDirection dir = flip
            ? (direction == BendDirection.Up ? BendDirection.Down : BendDirection.Up)
            : direction;
        string template = string.IsNullOrWhiteSpace(format) ? DefaultFormat : format;
        // precision 2 gives "0.00"; a negative precision is treated as 0, giving "0." with no
        // decimals.
        string f = "0." + new string('0', Math.Max(0, precision));
        string r = radius <= 1e-9 ? "SHARP" : radius.ToString(f, CultureInfo.InvariantCulture);
        return template
            .Replace("<bend-direction>", dir == BendDirection.Up ? "UP" : "DOWN")
            .Replace("<bend-angle>", angleDeg.ToString("0.##", CultureInfo.InvariantCulture))
            .Replace("<bend-complementary-angle>", (180d - angleDeg).ToString("0.##", CultureInfo.InvariantCulture))
            .Replace("<bend-radius>", r)
            .Replace("<bend-order>", order.ToString(CultureInfo.InvariantCulture))
            .Replace("<bend-allowance>", double.IsNaN(allowance) ? "?" : allowance.ToString(f, CultureInfo.InvariantCulture))
            //"R SHARP" reads poorly; collapse the radius token after substitution.
            .Replace("R SHARP", "SHARP")
            .Replace("RSHARP", "SHARP");
    }
}
