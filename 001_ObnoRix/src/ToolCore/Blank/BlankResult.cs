/*
 * Collects what the blank analysis and the solver stages produce: copied geometry, per-element
 * checks, zone counters, solver reports and text notes. It also turns them into text. StageReport
 * writes a numbered multi-line log, ThinningSummary gives the thinning distribution, and Headline
 * gives a one-line verdict. Reject is the path in this file that clears Trustworthy: it resets
 * Quality and keeps the first reason given. The two boundary report classes hold edge-length
 * measurements of the flat outline against the 3D edge, and only their ratios and summary text are
 * computed here.
 */
using System.Collections.Generic;
using System.Linq;

namespace ToolCore.Blank;

public sealed class BlankResult
{
    /// <summary>
    /// Filled by BlankAnalysis.Build with one entry per strain, in the same order as Triangles.
    /// </summary>
    public BlankElement[] Elements = System.Array.Empty<BlankElement>();
    public V2[] FlatNodes = System.Array.Empty<V2>();
    public Tri[] Triangles = System.Array.Empty<Tri>();
    public V3[] FinalNodes = System.Array.Empty<V3>();
    public string Geometry = "";
    public string ReferenceLayer = "";
    /// <summary>
    /// Each loop is a list of flat points whose last point joins back to the first without
    /// repeating it.
    /// </summary>
    public List<List<V2>> Boundaries = new();

    /// <summary>Biến dạng của chính biên phẳng — đo riêng trên Boundaries, không lấy giữa phần tử.</summary>
    public BoundaryDeformationReport BoundaryDeformation = new();
    /// <summary>Kiểm tra độc lập: ngữ nghĩa biến dạng, đẳng tích, xếp hình, vịnh, khoảng cách ba ranh giới.</summary>
    public DeformationAuditReport Audit = new();
    /// <summary>Hình sản xuất: suy từ biên phôi 3D and khớp ảnh biến dạng, vẽ được mà không tác giả soạn tay.</summary>
    public FlatOutlineReport Outline = new();

    /// <summary>
    /// Rejections may be inserted at the front. Headline falls back to the first entry when
    /// FailureReason is empty, and also when Quality is Unknown.
    /// </summary>
    public List<string> Warnings = new();

    /// <summary>Kết quả có thể tin để gia công không. Ngưỡng PassiveHold hoặc phần dư Newton lớn là NON‑CONVERGED.</summary>
    public bool Trustworthy = true;
    /// <summary>
    /// Holds the first rejection reason only; later calls to Reject do not overwrite it.
    /// </summary>
    public string FailureReason = "";

    /// <summary>Biên co vòng lớn nhất của LỜI GIẢI ĐẦU — mốc với ngưỡng E13, KHÔNG phải giá trị lúc vuốt sâu.</summary>
    public double DrawCompression = double.NaN;
    /// <summary>
    /// Printed next to DrawCompression in StageReport, and only when DrawCompression is not NaN.
    /// </summary>
    public double DrawEllipticityLimit = double.NaN;

    public string MultiStep = "";
    public string Holder = "";
    public string Hardening = "";
    public string FlcSource = "";

    public string Bending = "";
    public string Anisotropy = "";
    public double RollingAngleOnBlankDeg = double.NaN;

    /// <summary>
    /// A null or blank reason is replaced by a default message, and others are trimmed. An
    /// identical message is not added to Warnings twice, but Trustworthy and Quality are still
    /// reset on every call. With putWarningFirst the newest message goes to index 0, ahead of
    /// earlier ones.
    /// </summary>
    public void Reject(string reason, bool putWarningFirst = false)
    {
        var clean = string.IsNullOrWhiteSpace(reason)
            ? "Kết quả không vượt qua kiểm tra an toàn."
            : reason.Trim();
        Trustworthy = false;
        Quality = BlankQuality.Unknown;
        if (string.IsNullOrEmpty(FailureReason)) FailureReason = clean;
        if (!Warnings.Contains(clean))
        {
            if (putWarningFirst) Warnings.Insert(0, clean);
            else Warnings.Add(clean);
        }
    }
    /// <summary>
    /// Stays Unknown unless Build finds no reason to reject; Reject sets it back to Unknown.
    /// </summary>
    public BlankQuality Quality = BlankQuality.Unknown;
    public SolveReport? Solve;
    public V2[]? FinalLocal;
    public V3[]? ReferenceNodes;
    public bool DirectionSuspect;

    public double FlatAreaMm2;
    public double FinalAreaMm2;
    /// <summary>
    /// MaxThinning, MaxMajorStrain and MinMinorStrain are filled by Build starting from 0.
    /// </summary>
    public double MaxThinning;
    public double MaxMajorStrain;
    public double MinMinorStrain;
    public double WorstVolumeError;

    /// <summary>
    /// In Build each element raises one zone counter. Degenerate elements raise both UnknownCount
    /// and DegenerateElementCount.
    /// </summary>
    public int SafeCount;
    public int MarginalCount;
    public int FailCount;
    public int WrinkleCount;
    public int UnderStretchCount;
    public int UnknownCount;
    public int NonFiniteNodeCount;
    public int NonFiniteElementCount;
    public int DegenerateElementCount;

    public InitialGuess.GuessReport? Guess;
    public bool UsedProvidedGuess;
    public bool? StableEquilibrium;
    public bool DrawLimitExceeded;
    public bool MultiStepApplied;
    public AxisymmetricDrawResult? Draw;
    public DrawBlankResult? Draw3D;
    public SolveReport? OneStepSolve;
    /// <summary>
    /// Shown as before → after in stage 2 of StageReport.
    /// </summary>
    public int FlippedBeforeUntangle, FlippedAfterUntangle;
    public int AnchoredNodeCount;
    public double AnchoredAreaMm2;
    public double BlankHolderTensionNPerMm;
    /// <summary>Chiều dài biên thỏa đủ ba điều kiện kéo/kích thước/Laplace; là cơ sở pháp lý duy nhất của q.</summary>
    public double LoadedBoundaryLengthMm;
    public double HolderRestraintNPerMm;
    public double HolderContourLengthMm;
    public int LoadedBoundaryEdgeCount;
    public FormingLimitCurve? Flc;
    public double MembraneFlatAreaMm2;
    public double MembraneMaxThinning;
    public bool BendingApplied;
    public bool PlanarApplied;
    public double OrientationTorque;

    /// <summary>
    /// False when Flc is null.
    /// </summary>
    public bool FlcEstimated => Flc?.IsEstimate == true;
    /// <summary>
    /// The checks run in order and the first match wins, so an unconverged solve is reported as
    /// such whatever its Newton flags say.
    /// </summary>
    private string OneStepVerdict()
    {
        if (OneStepSolve == null) return "không chạy";
        if (!OneStepSolve.Converged) return "KHÔNG hội tụ";
        if (!OneStepSolve.UsedEnergyNewton) return "hội tụ, CHƯA kiểm ổn định — nhiều bước theo yêu cầu (MultiStep = Force)";
        if (OneStepSolve.EnergyNewtonFellBack) return "Newton hạ năng lượng KHÔNG hội tụ, thang bốn nấc hội tụ (CHƯA kiểm ổn định)";
        if (!OneStepSolve.EnergyNewtonPositiveDefinite) return "hội tụ nhưng KHÔNG ổn định";
        return "hội tụ ổn định — nhiều bước theo yêu cầu (MultiStep = Force)";
    }

    /// <summary>
    /// Writes four numbered stages. Stage 3 prefers the 3D draw, then the axisymmetric draw, then
    /// the plain Newton report. Detailed solver lines appear only when no multi-step draw was
    /// applied. Optional lines are skipped when their string is empty or their count is zero.
    /// </summary>
    public string StageReport()
    {
        var b = new System.Text.StringBuilder();
        b.Append("1. Lời giải ban đầu: " + (Guess?.Summary() ?? (UsedProvidedGuess ? "nhận từ ngoài — liên tục hoá theo lưới" : "chưa chạy"))).Append('\n');
        b.Append("2. Gỡ rối: " + FlippedBeforeUntangle + " → " + FlippedAfterUntangle + " tam giác lật\n");
        if (MultiStepApplied && Draw3D != null)
            b.Append("3. Giải: một bước " + OneStepVerdict()
                + " → mô phỏng VUỐT NHIỀU BƯỚC 3D (R3b): " + Draw3D.Stages + " nấc hành trình, "
                + Draw3D.NewtonIterations + " vòng Newton, " + Draw3D.Shots + " lần bắn biên phôi").Append('\n');
        else if (MultiStepApplied && Draw != null)
            b.Append("3. Giải: một bước " + OneStepVerdict()
                + " → mô phỏng VUỐT NHIỀU BƯỚC: " + Draw.Stages + " nấc hành trình, "
                + Draw.NewtonIterations + " vòng Newton, " + Draw.Shots + " lần bắn bán kính phôi").Append('\n');
        else
            b.Append("3. Newton: " + (Solve == null ? "chưa chạy" : (Solve.Converged ? "hội tụ" : "KHÔNG hội tụ") + " sau " + Solve.Iterations + " vòng, phần dư " + Solve.InitialResidualNorm.ToString("0.###e+0") + " → " + Solve.ResidualNorm.ToString("0.###e+0"))).Append('\n');
        if (Solve != null && !MultiStepApplied)
        {
            // Steps that were not true Newton steps. For example, 20 iterations with 3
            // Gauss–Newton and 2 descent steps are reported as Newton 15, Gauss–Newton 3 and
            // steepest descent 2.
            var fallback = Solve.GaussNewtonSteps + Solve.ResidualDescentSteps;
            if (Solve.FullDofCount > 0) b.Append("   hệ tuyến tính: " + Solve.FullDofCount + " DOF đầy đủ → " + Solve.FreeDofCount + " DOF tự do").Append('\n');
            b.Append("   dùng nấc: " + (fallback == 0 ? "Newton thật suốt " + Solve.Iterations + " vòng" : "Newton " + (Solve.Iterations - fallback) + " · Gauss–Newton " + Solve.GaussNewtonSteps + " · dốc nhất " + Solve.ResidualDescentSteps) + (Solve.DampingRaises > 0 ? " · nới chỉnh " + Solve.DampingRaises + " lần" : "")).Append('\n');
            if (Solve.UsedEnergyNewton) b.Append("   đường: Newton hạ năng lượng " + Solve.EnergyNewtonIterations + " vòng · dịch đường chéo " + Solve.EnergyNewtonShifts + " lần" + (Solve.EnergyNewtonFullOperatorSteps > 0 ? " · " + Solve.EnergyNewtonFullOperatorSteps + " bước giải trên toán tử đầy đủ (có lực chặn)" : "") + (Solve.EnergyNewtonFellBack ? " · KHÔNG hội tụ, đã nhường thang bốn nấc" : "")).Append('\n');
            if (Solve.FreeEdge.Length > 0) b.Append("   mép tự do: " + Solve.FreeEdge).Append('\n');
            if (StableEquilibrium.HasValue) b.Append(StableEquilibrium.Value ? "   cân bằng: ỔN ĐỊNH — cực tiểu của thế năng (Hessian xác định dương)" : "   cân bằng: ĐIỂM YÊN NGỰA — không ổn định, không phải phôi vật lý").Append('\n');
            // DrawCompression is NaN until set, so this line appears only once a draw limit was
            // computed.
            if (!double.IsNaN(DrawCompression)) b.Append($"   giới hạn mô hình: biên co vòng ln {DrawCompression:0.000} theo lời giải đầu · ngưỡng mất elliptic ở trạng thái vuốt {DrawEllipticityLimit:0.000}{(DrawLimitExceeded ? " — VƯỢT" : " — chưa vượt")}").Append('\n');
            if (Solve.UsedLargeSystemExactTangent) b.Append("   tiếp tuyến: Hessian phần tử chính xác bằng AD bậc hai/giải tích").Append('\n');
            if (Solve.BlockPreconditionerRestarts > 0)
                b.Append("   tiền điều kiện: khởi động lại block X/Y " + Solve.BlockPreconditionerRestarts + " lần").Append('\n');
        }

        if (MultiStep.Length > 0) b.Append("   vuốt nhiều bước: " + (MultiStepApplied ? "ĐÃ DÙNG — " : "") + MultiStep).Append('\n');

        if (AnchoredNodeCount > 0)
            b.Append("   bám chày: ghim " + AnchoredNodeCount + " nút, mảng phẳng " + AnchoredAreaMm2.ToString("0.#") + " mm² — đáp số là lời giải DẬP VUỐT").Append('\n');
        if (Holder.Length > 0) b.Append("   " + Holder).Append('\n');
        if (BlankHolderTensionNPerMm > 0) b.Append($"   lực TRỢ KÉO ổn định hoá (không phải lực chặn phôi): q={BlankHolderTensionNPerMm:0.###} N/mm trên {LoadedBoundaryEdgeCount} cạnh, dài {LoadedBoundaryLengthMm:0.#} mm").Append('\n');
        b.Append(ThinningSummary()).Append('\n');
        if (FlcSource.Length > 0) b.Append("   FLC: " + FlcSource).Append('\n');
        if (ReferenceLayer.Length > 0) b.Append("   " + ReferenceLayer).Append('\n');
        if (Geometry.Length > 0) b.Append("   " + Geometry).Append('\n');
        if (Bending.Length > 0) b.Append("   uốn: " + Bending).Append('\n');
        if (Anisotropy.Length > 0) b.Append("   dị hướng: " + Anisotropy).Append('\n');
        if (BoundaryDeformation.EdgeCount > 0) b.Append("   " + BoundaryDeformation.Summary()).Append('\n');
        if (Audit.ElementCount > 0) b.Append("   " + Audit.Summary()).Append('\n');
        if (Outline.SegmentCount > 0) b.Append("   " + Outline.Summary()).Append('\n');
        // An untrusted result gets a more specific label when Solve exists and did not converge.
        b.Append("4. Kết quả: " + (Trustworthy ? "tin được" : Solve != null && !Solve.Converged ? "KHÔNG TIN ĐƯỢC (chưa hội tụ)" : "KHÔNG TIN ĐƯỢC") + ", diện tích phôi " + FlatAreaMm2.ToString("0.#") + " mm², mỏng nhất " + MaxThinning.ToString("P2"));
        return b.ToString();
    }

    /// <summary>Phân bố độ mỏng tổng hợp. Giá trị LỚN NHẤT là phép đo bất ổn của lưới, không phải đỉnh spike còn sót: Triangles là silhouette.</summary>
    public string ThinningSummary()
    {
        // NaN and infinite thinning values are left out, so the counts and percentiles cover
        // finite elements only.
        var thinning = new List<double>(Elements.Length);
        foreach (var element in Elements)
        {
            var value = element.Check.Thinning;
            if (!double.IsNaN(value) && !double.IsInfinity(value)) thinning.Add(value);
        }
        if (thinning.Count == 0) return "   mỏng: chưa có số liệu";
        // Sorted ascending, so the last entry is the maximum and Percentile can interpolate
        // between neighbours.
        thinning.Sort();
        var over30 = 0; var over60 = 0;
        // Both thresholds are strict: an element at exactly 0.30 is not counted. The share is
        // taken over the finite values only.
        foreach (var value in thinning) { if (value > 0.30) over30++; if (value > 0.60) over60++; }
        return $"   mỏng: trung vị {Percentile(thinning, 0.5):P1} · phân vị 95 {Percentile(thinning, 0.95):P1} · lớn nhất {thinning[^1]:P1} · {over30} phần tử >30% ({(double)over30 / thinning.Count:P0}) · {over60} phần tử >60%";
    }
    /// <summary>
    /// Linear interpolation on a sorted, non-empty list. For [0.1, 0.2, 0.3, 0.4] with q = 0.5, the
    /// index is 1.5, giving 0.2 + 0.5 × 0.1 = 0.25; q = 0.95 gives index 2.85 and 0.385.
    /// </summary>
    private static double Percentile(List<double> sorted, double q)
    {
        if (sorted.Count == 1) return sorted[0];
        var index = q * (sorted.Count - 1);
        var lower = (int)System.Math.Floor(index);
        var upper = System.Math.Min(lower + 1, sorted.Count - 1);
        return sorted[lower] + (index - lower) * (sorted[upper] - sorted[lower]);
    }

    public bool HasFailure => FailCount > 0;

    /// <summary>
    /// Priority runs: untrusted, developable, undecided quality, then any failed element,
    /// unclassified elements, marginal elements, and finally a pass. One failed element therefore
    /// outweighs every unknown or marginal count.
    /// </summary>
    public string Headline()
    {
        if (!Trustworthy)
            return "KHÔNG DÙNG ĐƯỢC: " + (!string.IsNullOrEmpty(FailureReason) ? FailureReason
                : (Warnings.Count > 0 ? Warnings[0] : "kết quả không vượt qua kiểm tra an toàn."));
        if (Quality == BlankQuality.Developable) return "Chi tiết KHAI TRIỂN ĐƯỢC — gập được, không cần dập.";
        if (Quality == BlankQuality.Unknown) return "Chưa kết luận được: " + (Warnings.Count > 0 ? Warnings[0] : "thiếu dữ liệu.");
        // Fractions are shown as percentages: a MaxThinning of 0.153 prints as 15.3.
        var stats = $"Phôi {FlatAreaMm2:F0} mm² · mỏng thành lớn nhất {MaxThinning * 100:F1}% · ε₁ lớn nhất {MaxMajorStrain * 100:F1}%";
        // FlcEstimated is true only when Flc is non-null, so the null-forgiving access here cannot
        // reach a null Flc.
        var estimated = FlcEstimated ? $" (theo FLC {Flc!.Label}, KHÔNG phải FLC đo)" : "";
        if (FailCount > 0) return $"KHÔNG DẬP ĐƯỢC{estimated} — {FailCount} phần tử vượt giới hạn. " + stats;
        if (UnknownCount > 0) return $"Chưa đủ dữ liệu FLD cho {UnknownCount} phần tử{estimated}. " + stats;
        if (MarginalCount > 0) return $"Sát giới hạn ở {MarginalCount} phần tử{estimated}. " + stats;
        return $"Dập được{estimated}. " + stats;
    }
}

/// <summary>
/// Length measurements for one boundary loop, comparing the 3D edge with the flat blank edge.
/// </summary>
public sealed class BoundaryLoopLengthReport
{
    public int EdgeCount;
    /// <summary>Tổng chiều dài các đoạn trên biên 3D FinalLocal.</summary>
    public double FinalLengthMm;
    /// <summary>Tổng chiều dài các đoạn trên biên phôi; là đại lượng lập trình cắt tự suy ra từ phôi.</summary>
    public double FlatLengthMm;
    /// <summary>Đưa FinalLocal qua cùng phép chiếu phẳng như xuất giới hạn tạo hình; khác FlatLengthMm khi chiếu tỷ lệ.</summary>
    public double ExportedFlatLengthMm;
    /// <summary>log(phẳng / giữa-phẳng-và-3D) của toàn vòng; giá trị đại diện LUÔN đi cùng một đoạn có tỷ số cực trị.</summary>
    public double LogStrain;

    /// <summary>
    /// For example, a flat length of 102 mm against a final length of 100 mm gives 1.02. The ratio
    /// is 0 when the final length is not positive.
    /// </summary>
    public double FlatToFinalRatio => FinalLengthMm > 0 ? FlatLengthMm / FinalLengthMm : 0;
}

/// <summary>Đo TRỰC TIẾP biến dạng của biên phôi: chỉ với giá trị LỚN NHẤT của ba vùng (Triangles, FinalLocal, Interior), một đoạn mép biến dạng dọc biên không lộ ra ở đâu.</summary>
public sealed class BoundaryDeformationReport
{
    /// <summary>
    /// Totals and extremes over all boundary edges and loops. EdgeCount of 0 means nothing was
    /// measured, and Summary then prints a placeholder.
    /// </summary>
    public int EdgeCount;
    public int LoopCount;
    public double FinalLengthMm;
    public double FlatLengthMm;
    public double ExportedFlatLengthMm;
    public double MaximumFlatToFinalRatio;
    /// <summary>
    /// Starts at positive infinity so the first measured edge ratio replaces it. With no edges it
    /// is never printed, because Summary returns early.
    /// </summary>
    public double MinimumFlatToFinalRatio = double.PositiveInfinity;
    public double MaximumAbsLogStrain;
    public double MaximumStrainEnvelopeError;
    public int StrainEnvelopeViolationCount;
    public int ExcessiveStrainEdgeCount;
    public double MaximumAbsLoopLogStrain;
    public int ExcessiveStrainLoopCount;
    public double MaximumEdgeDeviationFromLoop;
    public List<BoundaryLoopLengthReport> Loops = new();
    public bool Clean = true;
    public string Message = "";

    public double TotalFlatToFinalRatio => FinalLengthMm > 0 ? FlatLengthMm / FinalLengthMm : 0;
    /// <summary>
    /// A ratio of 1.02 gives +2%. A zero final length makes the ratio 0 and so reports −100%.
    /// </summary>
    public double TotalLengthChangePercent => (TotalFlatToFinalRatio - 1.0) * 100.0;

    /// <summary>
    /// The format +0.##;-0.##;0 prints an explicit sign for growth or shrinkage and a plain 0 for
    /// no change.
    /// </summary>
    public string Summary()
    {
        if (EdgeCount == 0) return "biên: chưa có số liệu";
        return $"biên 3D {FinalLengthMm:0.###} mm → phẳng {FlatLengthMm:0.###} mm ({TotalLengthChangePercent:+0.##;-0.##;0}%) · {LoopCount} vòng · tỷ lệ đoạn {MinimumFlatToFinalRatio:0.###}–{MaximumFlatToFinalRatio:0.###} · |ε| max {MaximumAbsLogStrain:0.###} · |ε| vòng max {MaximumAbsLoopLogStrain:0.###} · lệch khỏi vòng {MaximumEdgeDeviationFromLoop:0.###}";
    }
}
