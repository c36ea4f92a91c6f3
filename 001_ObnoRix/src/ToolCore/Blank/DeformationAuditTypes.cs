/*
 * Result types for DeformationAudit: StrainSpread holds four order statistics of one quantity, and
 * DeformationAuditReport collects the counts, maxima, areas, volumes and spreads that Check fills
 * in, along with the pass flag and message.
 */
namespace ToolCore.Blank;

/// <summary>
/// Phân bố một đại lượng: nhỏ nhất / trung vị / phân vị 95% / lớn nhất.
/// </summary>
public struct StrainSpread
{
    public double Min;
    public double Median;
    public double P95;
    public double Max;

    /// <summary>
    /// Each value is printed with up to three decimals and followed by the unit, so Min 1.23456
    /// with "%" prints as 1.235%.
    /// </summary>
    public string Format(string unit = "") =>
        string.Format("{0:0.###}{4} / {1:0.###}{4} / {2:0.###}{4} / {3:0.###}{4}",
            Min, Median, P95, Max, unit);
}

public sealed class DeformationAuditReport
{
    public bool Clean = true;
    public string Message = "";
    public int ElementCount;
    public int EdgeCount;

    public int MismatchedElementCount;
    public double MaxPrincipalStrainMismatch;
    public double MaxThicknessMismatchMm;

    public int InvertedElementCount;
    public int DegenerateElementCount;
    /// <summary>
    /// Starts at 1, the equilateral maximum, so the running minimum always takes the first measured
    /// quality.
    /// </summary>
    public double MinTriangleQuality = 1.0;
    public int OverlappingPairCount;
    /// <summary>
    /// −1 means no overlapping pair was found.
    /// </summary>
    public int FirstOverlappingElement = -1;
    public bool OverlapChecked;

    public int EdgeEnvelopeViolationCount;
    public double MaxEdgeEnvelopeError;
    public double MaxAbsEdgeLogStrain;

    public double FlatAreaMm2;
    public double FinalAreaMm2;
    public double MaterialVolumeMm3;
    public double FinalVolumeMm3;
    public double WorstElementVolumeError;

    public bool AreaIdentityChecked;
    public double EnclosedAreaMm2;
    public double AreaIdentityErrorMm2;

    /// <summary>
    /// Signed total change in percent; 1000 → 1002 mm³ gives 0.2%. The result is 0 when there is no
    /// material.
    /// </summary>
    public double VolumeErrorPercent => MaterialVolumeMm3 > 0 ? (FinalVolumeMm3 - MaterialVolumeMm3) / MaterialVolumeMm3 * 100.0 : 0.0;
    public StrainSpread Thinning;
    public StrainSpread MajorStrain;
    public StrainSpread ThicknessMm;

    /// <summary>
    /// Returns a "no data" text when ElementCount is 0.
    /// </summary>
    public string Summary() =>
        ElementCount == 0
            ? "soi biến dạng: chưa có số liệu"
            : $"soi biến dạng: {ElementCount} phần tử · {EdgeCount} cạnh · mỏng nhỏ/trung vị/95%/lớn nhất {Thinning.Format("%")} · |ε₁| lớn nhất {MajorStrain.Max:0.###} · lệch bảo toàn vật chất {WorstElementVolumeError:0.###e+00} · chất lượng tam giác nhỏ nhất {MinTriangleQuality:0.###}";
}
