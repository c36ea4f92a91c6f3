using System;
using System.Collections.Generic;
using ToolCore.SheetMetal;

namespace ToolCore.Blank;

/// <summary>
/// Keeler–Brazier estimate of the FLC for low-carbon steel: FLC₀ = (23.3 + 14.13·t)·n/0.21 % (n capped
/// at 0.21, t at 3.175 mm), a left branch of constant thinning and a right branch of slope 0.6.
/// </summary>
public static class KeelerBrazier
{
    public const double MaxThicknessMm = 3.175;

    /// <summary>Builds the estimated curve, or null with the reason in <paramref name="text"/>.</summary>
    public static FormingLimitCurve TryBuild(double thicknessMm, double n, double r, out string text)
    {
        if (!(thicknessMm > 0) || double.IsInfinity(thicknessMm))
        {
            text = "không ước lượng được FLC Keeler–Brazier: chiều dày phải dương.";
            return null;
        }
        if (!(n > 0) || double.IsInfinity(n))
        {
            text = "không ước lượng được FLC Keeler–Brazier: n phải dương.";
            return null;
        }
        double t = Math.Min(thicknessMm, MaxThicknessMm);
        double percent = (23.3 + 14.13 * t) * Math.Min(n, 0.21) / 0.21;
        // The formula gives engineering strain in percent; the curve is kept in true strain.
        double flc0 = Math.Log(1.0 + percent / 100.0);
        var points = new List<FlcPoint>();
        for (int i = -5; i <= 5; i++)
        {
            double minor = 0.1 * i;
            double major = minor < 0 ? flc0 - minor : flc0 + 0.6 * minor;
            points.Add(new FlcPoint { Minor = minor, Major = major });
        }
        text = "ước lượng Keeler–Brazier: FLC₀ = " + flc0.ToString("0.000") + " (t = " + t.ToString("0.###")
            + " mm, n = " + n.ToString("0.###") + ")" + (thicknessMm > MaxThicknessMm ? ", t cắt ở 3,175 mm" : "");
        return new FormingLimitCurve(points, true, "Keeler–Brazier");
    }

    /// <summary>Reads the "FLC estimate" input: empty or "none" = no estimate, "Keeler-steel" = Keeler–Brazier.</summary>
    public static bool TryParse(string raw, out FlcEstimate estimate, out string error)
    {
        error = "";
        estimate = FlcEstimate.None;
        switch (HardeningLaw.Normalize(raw))
        {
            case "":
            case "none":
                return true;
            case "keelersteel":
            case "keeler":
            case "keelerbrazier":
            case "keelerbraziersteel":
                estimate = FlcEstimate.KeelerBrazierSteel;
                return true;
            default:
                error = "FLC estimate không rõ: '" + raw + "'. Để trống hoặc dùng Keeler-steel.";
                return false;
        }
    }
}
