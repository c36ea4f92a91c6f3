using System;
using System.Collections.Generic;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>Sheet-metal DFM thresholds, kept in one place so the rules are easy to audit.</summary>
public static class DfmRules
{
    /// <summary>Minimum unbent flange = f·V, f = 0.77.</summary>
    public const double MinFlangeFactor = 0.77;
    /// <summary>Straight between two parallel bends is at least this factor · V.</summary>
    public const double CloseBendsFactor = 0.5;
    /// <summary>Hole edge is at least 2·thickness + R from a bend.</summary>
    public const double HoleToBendThicknessFactor = 2.0;
    /// <summary>FormPunch edge is at least 3·thickness + R from a bend.</summary>
    public const double FormToBendThicknessFactor = 3.0;
    /// <summary>FormPunch edge is at least 3·thickness from the plate edge.</summary>
    public const double FormToEdgeThicknessFactor = 3.0;

    /// <summary>The standard die V openings, mm.</summary>
    public static readonly IReadOnlyList<double> StandardV =
        new double[] { 4, 6, 8, 10, 12, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200, 250 };

    /// <summary>Recommended V/t ratio for a thickness: t ≤ 2.6 → 6, ≤ 8 → 8, ≤ 10 → 10, else 12.</summary>
    public static double RecommendedRatio(double t) =>
        t <= 2.6 ? 6.0 : t <= 8.0 ? 8.0 : t <= 10.0 ? 10.0 : 12.0;

    /// <summary>The smallest standard die covering the target, or the largest one available.</summary>
    public static double PickStandardV(double target)
    {
        // StandardV is ascending, so the first value at or above the target is the smallest die
        // that covers it.
        foreach (double v in StandardV)
            if (v >= target - 1e-9)
                return v;
        // A target above 250 gets the largest die, which is smaller than the target.
        return StandardV[StandardV.Count - 1];
    }

    /// <summary>The die a bend runs: the declared die V when it is a finite positive value,
    /// else the standard ratio pick.</summary>
    public static double DieV(double thickness, double declaredDieV) =>
        declaredDieV is > 0 and not double.PositiveInfinity ? declaredDieV : PickStandardV(RecommendedRatio(thickness) * thickness);

    /// <summary>
    /// For example, V16 needs a flange of at least 12.32 mm.
    /// </summary>
    public static double MinFlange(double dieV) => MinFlangeFactor * dieV;

    /// <summary>Minimum distance from a hole edge to a bend line.</summary>
    public static double HoleToBendMin(double thickness, double insideRadius) =>
        HoleToBendThicknessFactor * thickness + Math.Max(0.0, insideRadius);

    /// <summary>Minimum distance from a form-punch edge to a bend line.</summary>
    public static double FormToBendMin(double thickness, double insideRadius) =>
        FormToBendThicknessFactor * thickness + Math.Max(0.0, insideRadius);

    /// <summary>Minimum distance from a form-punch edge to the plate edge.</summary>
    public static double FormToEdgeMin(double thickness) => FormToEdgeThicknessFactor * thickness;

    /// <summary>Stainless and aluminium are crack-prone at tight inside radii, so they carry a
    /// ≥ 1·t bend-radius floor while mild steel manages 0.5·t.</summary>
    public static bool IsCrackProne(string materialIdOrName)
    {
        // Matching is by prefix after trimming and upper-casing. "ALU" and "a5052" both match, and
        // null counts as not crack-prone.
        string m = (materialIdOrName ?? "").Trim().ToUpperInvariant();
        return m.StartsWith("SUS", StringComparison.Ordinal)
            || m.StartsWith("AL", StringComparison.Ordinal)
            || m.StartsWith("A1", StringComparison.Ordinal)
            || m.StartsWith("A5", StringComparison.Ordinal)
            || m.StartsWith("A6", StringComparison.Ordinal)
            || m.StartsWith("NSS", StringComparison.Ordinal);
    }
}
