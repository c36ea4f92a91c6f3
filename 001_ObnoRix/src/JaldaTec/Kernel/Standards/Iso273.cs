/*
 * Returns ISO 273 clearance-hole diameters for metric thread sizes M1.6 to M36 at a fine, medium
 * or coarse fit. TryClearance normalises the size text and scans the fixed table. Clearance wraps
 * it and throws ArgumentException for an unknown size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JaldaTec.Kernel.Standards;

public static class Iso273
{
    public static double Clearance(string size, HoleFit fit)
    {
        if (!TryClearance(size, fit, out var value))
        {
            throw new ArgumentException($"Cỡ ren '{size}' không có trong ISO 273 (M1.6–M36).", nameof(size));
        }
        return value;
    }

    public static bool TryClearance(string size, HoleFit fit, out double diameter)
    {
        diameter = double.NaN;
        if (string.IsNullOrWhiteSpace(size)) return false;
        // Accepts "m3", "3" or "M3.0" alike. Text is trimmed and upper-cased, given an M prefix if
        // it lacks one, and its number is reformatted with "0.#", so "2.50" becomes "M2.5".
        var k = size.Trim().ToUpperInvariant();
        if (!k.StartsWith("M", StringComparison.Ordinal)) k = "M" + k;
        if (double.TryParse(k[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out var num))
            k = "M" + num.ToString("0.#", CultureInfo.InvariantCulture);
        foreach (var (Size, Fine, Medium, Coarse) in Rows)
        {
            if (Size != k) continue;
            // Any fit other than Fine or Coarse falls back to Medium. For example, "M8" with
            // Medium gives 9.0.
            diameter = fit switch
            {
                HoleFit.Fine => Fine,
                HoleFit.Coarse => Coarse,
                _ => Medium,
            };
            return true;
        }
        return false;
    }

    // ISO 273: Fine (f), Medium (m), Coarse (c).
    private static readonly (string Size, double Fine, double Medium, double Coarse)[] Rows =
    {
        ("M1.6", 1.7, 1.8, 2.0),
        ("M2", 2.2, 2.4, 2.6),
        ("M2.5", 2.7, 2.9, 3.1),
        ("M3", 3.2, 3.4, 3.6),
        ("M4", 4.3, 4.5, 4.8),
        ("M5", 5.3, 5.5, 5.8),
        ("M6", 6.4, 6.6, 7.0),
        ("M8", 8.4, 9.0, 10.0),
        ("M10", 10.5, 11.0, 12.0),
        ("M12", 13.0, 13.5, 14.5),
        ("M14", 15.0, 15.5, 16.5),
        ("M16", 17.0, 17.5, 18.5),
        ("M18", 19.0, 20.0, 21.0),
        ("M20", 21.0, 22.0, 24.0),
        ("M22", 23.0, 24.0, 26.0),
        ("M24", 25.0, 26.0, 28.0),
        ("M27", 28.0, 30.0, 32.0),
        ("M30", 31.0, 33.0, 35.0),
        ("M33", 34.0, 36.0, 38.0),
        ("M36", 37.0, 39.0, 42.0),
    };

    /// <summary>
    /// Built from Rows, which is declared above it, so the static initialiser finds the table
    /// already filled. Sizes keep table order.
    /// </summary>
    public static IReadOnlyList<string> Sizes { get; } = Rows.Select(r => r.Size).ToArray();
}
