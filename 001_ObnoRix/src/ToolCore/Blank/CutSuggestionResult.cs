using System;
using System.Collections.Generic;
using System.Globalization;

namespace ToolCore.Blank;

/// <summary>
/// Result of suggesting cuts that reduce the flattening distortion.
/// </summary>
public sealed class CutSuggestionResult
{
    /// <summary>The mesh with the cut paths applied.</summary>
    public TriMesh CutMesh;
    /// <summary>The flattening result before cutting.</summary>
    public SurfaceFlattenResult Before;
    /// <summary>The flattening result after the last accepted step.</summary>
    public SurfaceFlattenResult After;
    /// <summary>The over-tolerance share reached its target.</summary>
    public bool Reached;
    /// <summary>Number of evaluations run during the search.</summary>
    public int Evaluations;
    /// <summary>Sum of the lengths of all suggested cuts, in mm.</summary>
    public double TotalLengthMm;
    /// <summary>Why the search stopped.</summary>
    public string StopReason = "";
    /// <summary>Cut paths in source vertex indices.</summary>
    public List<int[]> Paths = new List<int[]>();
    /// <summary>The same paths in final 3D coordinates.</summary>
    public List<V3[]> Polylines = new List<V3[]>();
    /// <summary>Unordered edges traversed by the cut paths.</summary>
    public HashSet<(int A, int B)> Edges = new HashSet<(int A, int B)>();
    /// <summary>Over-tolerance per accepted step in per cent.</summary>
    public List<(double Stretch, double Compression)> Steps = new List<(double, double)>();

    /// <summary>A short description for reports and component messages.</summary>
    public string Summary()
    {
        // With no before result the search did not run, so no figures are shown.
        if (Before == null) return "Tự cắt: không chạy.";
        // When no step was accepted, After may be null and the before values are repeated as the
        // outcome.
        var after = After ?? Before;
        // Formatting uses the current culture, so decimal separators follow the user's locale.
        return string.Format(CultureInfo.CurrentCulture,
            "Tự cắt {0} vết, tổng dài {1:0.#} mm: vượt ngưỡng ±{2:0.###}% trên {3:0.##}% → {4:0.##}% diện tích, biến dạng lớn nhất {5:0.###}% → {6:0.###}%{7}. {8}",
            Paths.Count, TotalLengthMm, Before.StrainLimitPercent,
            Before.AreaOverLimitPercent, after.AreaOverLimitPercent,
            MaxAbs(Before), MaxAbs(after),
            Reached ? " — ĐẠT" : " — chưa đạt", StopReason);
    }

    /// <summary>
    /// Compression may be reported as a negative number, so both values are compared by magnitude.
    /// </summary>
    internal static double MaxAbs(SurfaceFlattenResult r) =>
        Math.Max(Math.Abs(r.MaxStretchPercent), Math.Abs(r.MaxCompressionPercent));
}
