namespace ToolCore.SheetMetal;

/// <summary>
/// Một bài tra trải phẳng. Độ dày đã phải là độ dày hiệu dụng (đã cộng dung sai).
/// </summary>
public readonly struct UnfoldQuery
{
    public UnfoldQuery(
        string materialId,
        double thicknessMm,
        double insideRadiusMm,
        double openingAngleDeg,
        double vOpeningMm = 0)
    {
        // A null material becomes empty so that name comparisons do not need null checks.
        MaterialId = materialId ?? "";
        ThicknessMm = thicknessMm;
        InsideRadiusMm = insideRadiusMm;
        OpeningAngleDeg = openingAngleDeg;
        VOpeningMm = vOpeningMm;
    }

    public string MaterialId { get; }

    public double ThicknessMm { get; }

    public double InsideRadiusMm { get; }

    public double OpeningAngleDeg { get; }

    public double VOpeningMm { get; }
}

/// <summary>
/// Một luật đã bị loại, và vì sao — phải in vào nhật ký, không được câm để người dùng không biết
/// luật nào của hồ sơ đã được dùng.
/// </summary>
public sealed class RejectedRule
{
    public RejectedRule(string ruleId, string reason)
    {
        RuleId = ruleId ?? "";
        Reason = reason ?? "";
    }

    public string RuleId { get; }

    public string Reason { get; }

    public override string ToString() => "'" + RuleId + "': " + Reason;
}

/// <summary>
/// Kết quả chọn luật tra trải phẳng từ hồ sơ, kèm cả những luật đã bỏ qua và lý do.
/// </summary>
public sealed class UnfoldResolution
{
    public UnfoldResolution(BendDeduction deduction, UnfoldRuleRow rule, IReadOnlyList<RejectedRule> rejected)
    {
        Deduction = deduction;
        Rule = rule;
        // A null list becomes empty so that Explain and callers can read Count without a null
        // check.
        Rejected = rejected ?? Array.Empty<RejectedRule>();
    }

    /// <summary>Trị trải phẳng sinh ra. <see cref="BendDeduction.Known"/> = false kèm lý do nếu
    /// không luật nào dùng được — lệnh phải dừng.</summary>
    public BendDeduction Deduction { get; }

    /// <summary>Luật đã dùng, null nếu không tìm được. Id của nó là bằng chứng renvabex lên đường nối.</summary>
    public UnfoldRuleRow Rule { get; }

    /// <summary>Những luật đã bị bỏ qua, theo thứ tự ưu tiên, và vì sao — nhật ký cho người dùng.</summary>
    public IReadOnlyList<RejectedRule> Rejected { get; }

    public bool Known => Deduction.Known;

    public string RuleId => Rule?.Id ?? "";

    /// <summary>Lý do ngắn, dùng trong thông báo lỗi: đã tra được thì nói luật nào, chưa thì nói thiếu gì.</summary>
    public string Explain()
    {
        // Known comes from Deduction, not from Rule, so head reports on the deduction even when
        // Rule is null.
        string head = Known
            ? "Dùng luật '" + RuleId + "' (" + Deduction.Method.ToString() + ")."
            : "Không tra được: " + Deduction.Reason;
        if (Rejected.Count == 0)
        {
            return head;
        }

        // Rejected rules are listed in the order given, separated by " · ", each as "'id':
        // reason".
        return head + " Đã bỏ qua: " + string.Join(" · ", Rejected.Select(x => x.ToString()));
    }
}
