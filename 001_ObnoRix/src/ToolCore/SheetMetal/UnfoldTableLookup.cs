/*
 * Looks up bend values in a thickness × inside radius × angle grid, by trilinear interpolation or,
 * when interpolation is off, by exact node match, and never extrapolates. TryLookup checks the
 * table's declared settings, converts the angle to the table's convention, brackets each axis with
 * TryAxis and blends up to eight cells. Failures return false plus a reason instead of throwing.
 * Resolve passes the raw value to BendMath according to the value kind, and Validate writes
 * configuration problems into a diagnostics list ahead of use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ToolCore.SheetMetal;

/// <summary>
/// Nội suy tuyến tính +Table trên 3 trục: bề dày × bán kính trong × góc. Việc quy đổi vai trò cột
/// Deduction/Allowance nằm ở <see cref="Resolve"/> qua BendMath, không trong bước tra bảng.
/// </summary>
public static class UnfoldTableLookup
{
    /// <summary>
    /// A value within 1e-6 of a node, in the axis units, counts as that node; the same margin
    /// widens the range check.
    /// </summary>
    public const double NodeTolerance = 1e-6;

    /// <summary>
    /// Tra giá trị thô (Deduction hoặc BendAllowance như bảng khai). Không ngoại suy.
    /// Mọi lỗi trả <c>false</c> kèm lý do rõ ràng.
    /// </summary>
    public static bool TryLookup(UnfoldTableRow table, double thicknessMm, double insideRadiusMm,
        double openingAngleDeg, out double value, out string reason)
    {
        // value stays NaN on every failure path.
        value = double.NaN;
        if (table == null)
        {
            reason = "Không có bảng.";
            return false;
        }

        if (!table.Enabled)
        {
            reason = $"Bảng '{table.Id}' đang tắt.";
            return false;
        }

        if (table.Kind == UnfoldTableValueKind.Unknown)
        {
            reason = $"Bảng '{table.Id}' không khai valueKind hợp lệ.";
            return false;
        }

        // Convention không có mặc định: buộc khai để ý định được renvabex thành dữ liệu.
        if (table.Convention == TableAngleConvention.Unknown)
        {
            reason = $"Bảng '{table.Id}' không khai angleConvention.";
            return false;
        }

        if (table.Mode == UnfoldInterpolation.Unknown)
        {
            reason = $"Bảng '{table.Id}' không khai interpolation hợp lệ.";
            return false;
        }

        // Only the cell count is checked here; axis order is left to Validate.
        if (table.ExpectedValueCount == 0 || table.Values == null
            || table.Values.Count != table.ExpectedValueCount)
        {
            reason = $"Bảng '{table.Id}' có số ô không khớp kích thước lưới.";
            return false;
        }

        // A Bend-convention table is indexed by 180 minus the opening angle, so an opening of 135°
        // looks up 45°.
        double openingDeg = table.Convention == TableAngleConvention.Bend
            ? 180.0 - openingAngleDeg : openingAngleDeg;

        // The first failing axis stops the lookup and its reason is passed out unchanged.
        if (!TryAxis(table.ThicknessAxisMm, thicknessMm, table.Mode, "bề dày", table.Id,
                out int y0, out int y1, out double thicknessU, out reason))
            return false;
        if (!TryAxis(table.InsideRadiusAxisMm, insideRadiusMm, table.Mode, "bán kính trong", table.Id,
                out int z0, out int z1, out double radiusW, out reason))
            return false;
        if (!TryAxis(table.AngleAxisDeg, openingDeg, table.Mode, "góc", table.Id,
                out int ang0, out int ang1, out double angleV, out reason))
            return false;

        // Each corner weight is (1 - u or u) × (1 - w or w) × (1 - v or v). With thickness and
        // angle on nodes and radius halfway, only two corners get weight, 0.5 each.
        double accumulated = 0;
        for (int ay = 0; ay < 2; ay++)
        {
            for (int az = 0; az < 2; az++)
            {
                for (int an = 0; an < 2; an++)
                {
                    int y = ay == 0 ? y0 : y1;
                    int z = az == 0 ? z0 : z1;
                    int a = an == 0 ? ang0 : ang1;
                    double weight = (ay == 0 ? 1 - thicknessU : thicknessU)
                        * (az == 0 ? 1 - radiusW : radiusW)
                        * (an == 0 ? 1 - angleV : angleV);
                    if (weight == 0) continue; // trọng số 0 không đụng ô trống

                    double? cell = table.ValueAt(y, z, a);
                    // Any empty cell with nonzero weight fails the whole lookup, and the reason
                    // names the node values.
                    if (cell == null)
                    {
                        reason = $"Bảng '{table.Id}' thiếu ô tại bề dày "
                            + $"{table.ThicknessAxisMm[y]:0.###} · bán kính "
                            + $"{table.InsideRadiusAxisMm[z]:0.###} · góc "
                            + $"{table.AngleAxisDeg[a]:0.##}.";
                        return false;
                    }
                    accumulated += weight * cell.Value;
                }
            }
        }

        value = accumulated;
        reason = "";
        return true;
    }

    /// <summary>
    /// Tra rồi quy đổi đúng vai trò cột qua <see cref="BendMath.FromDeduction"/> hoặc
    /// <see cref="BendMath.FromAllowance"/>.
    /// </summary>
    public static BendDeduction Resolve(UnfoldTableRow table, double thicknessMm,
        double insideRadiusMm, double openingAngleDeg)
    {
        // BendMath receives the caller's opening angle; only the lookup uses the
        // convention-adjusted one. A failed lookup becomes an Unknown result carrying the reason.
        if (!TryLookup(table, thicknessMm, insideRadiusMm, openingAngleDeg,
                out double raw, out string reason))
            return BendDeduction.Unknown(UnfoldMethod.Table, reason);

        return table.Kind == UnfoldTableValueKind.Deduction
            ? BendMath.FromDeduction(thicknessMm, insideRadiusMm, openingAngleDeg, raw, UnfoldMethod.Table)
            : BendMath.FromAllowance(thicknessMm, insideRadiusMm, openingAngleDeg, raw, UnfoldMethod.Table);
    }

    /// <summary>Phát hiện bảng lỗi TRƯỚC khi chạy được — không để lộ ra lúc solve.</summary>
    public static void Validate(UnfoldTableRow table, IList<string> diagnostics)
    {
        // Null inputs do nothing. Otherwise every problem found is appended and nothing is thrown,
        // so one table may collect several messages.
        if (table == null || diagnostics == null) return;
        string name = string.IsNullOrWhiteSpace(table.Id) ? "(không tên)" : table.Id;

        if (table.Kind == UnfoldTableValueKind.Unknown)
            diagnostics.Add($"Bảng '{name}': valueKind phải là Deduction hoặc BendAllowance.");

        if (table.Mode == UnfoldInterpolation.Unknown)
            diagnostics.Add($"Bảng '{name}': interpolation phải là Linear hoặc None.");

        if (table.Convention == TableAngleConvention.Unknown)
            diagnostics.Add($"Bảng '{name}': angleConvention phải là Opening hoặc Bend (bắt buộc khai).");

        ValidateAxis(table.ThicknessAxisMm, "bề dày", name, diagnostics);
        ValidateAxis(table.InsideRadiusAxisMm, "bán kính trong", name, diagnostics);
        ValidateAxis(table.AngleAxisDeg, "góc", name, diagnostics);

        int expected = table.ExpectedValueCount;
        // Null Values counts as zero cells, so the count message still appears.
        int actual = table.Values?.Count ?? 0;
        if (expected == 0)
            diagnostics.Add($"Bảng '{name}': lưới rỗng.");
        else if (actual != expected)
            diagnostics.Add($"Bảng '{name}': cần {expected} ô, có {actual}.");

        int missing = 0;
        // The non-finite message is added once per bad cell.
        foreach (double? cell in table.Values ?? new List<double?>())
        {
            if (cell == null)
                missing++;
            else if (double.IsNaN(cell.Value) || double.IsInfinity(cell.Value))
                diagnostics.Add($"Bảng '{name}': có ô không phải số hữu hạn.");
        }

        // Reported on its own because an all-empty grid passes the count check.
        if (expected > 0 && missing == expected)
            diagnostics.Add($"Bảng '{name}': mọi ô đều trống.");
    }

    /// <summary>
    /// Each axis must be non-empty and strictly ascending. The !(&gt;) form also rejects NaN, which
    /// fails every comparison. Only the first order fault per axis is reported.
    /// </summary>
    static void ValidateAxis(List<double> axis, string axisName, string tableId, IList<string> diagnostics)
    {
        if (axis == null || axis.Count == 0)
        {
            diagnostics.Add($"Bảng '{tableId}': trục {axisName} rỗng.");
            return;
        }

        for (int i = 1; i < axis.Count; i++)
        {
            if (!(axis[i] > axis[i - 1]))
            {
                diagnostics.Add($"Bảng '{tableId}': trục {axisName} phải tăng dần nghiêm ngặt.");
                return;
            }
        }
    }

    /// <summary>
    /// Returns the bracketing node indices and the fraction of the way from lower to upper; it
    /// relies on an ascending axis.
    /// </summary>
    static bool TryAxis(List<double> axis, double value, UnfoldInterpolation mode, string axisName, string tableId,
        out int lower, out int upper, out double fraction, out string reason)
    {
        lower = upper = 0;
        fraction = 0;

        if (axis == null || axis.Count == 0)
        {
            reason = $"Bảng '{tableId}': trục {axisName} rỗng.";
            return false;
        }

        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            reason = $"Giá trị {axisName} không hợp lệ.";
            return false;
        }

        // Without interpolation the first node within NodeTolerance wins, with fraction 0.
        if (mode == UnfoldInterpolation.None)
        {
            for (int i = 0; i < axis.Count; i++)
            {
                if (Math.Abs(axis[i] - value) <= NodeTolerance)
                {
                    lower = upper = i;
                    reason = "";
                    return true;
                }
            }

            reason = $"Bảng '{tableId}' không nội suy, và {axisName} = {value:0.###} không trùng nút nào.";
            return false;
        }

        if (value < axis[0] - NodeTolerance || value > axis[axis.Count - 1] + NodeTolerance)
        {
            reason = $"Bảng '{tableId}': {axisName} = {value:0.###} nằm ngoài miền "
                + $"[{axis[0]:0.###}, {axis[axis.Count - 1]:0.###}] — không ngoại suy.";
            return false;
        }

        // A single node makes that axis constant.
        if (axis.Count == 1)
        {
            lower = upper = 0;
            reason = "";
            return true;
        }

        // The first node at or above the value, within tolerance, closes the bracket. Axis [1, 2,
        // 4] with value 3 gives lower 1, upper 2 and fraction (3 - 2) / 2 = 0.5, while value 2
        // stops at i = 1 with fraction 1. Clamping absorbs the tolerance, and a zero span gives 0.
        for (int i = 1; i < axis.Count; i++)
        {
            if (value <= axis[i] + NodeTolerance)
            {
                lower = i - 1;
                upper = i;
                double span = axis[i] - axis[i - 1];
                fraction = span > 0 ? (value - axis[i - 1]) / span : 0;
                if (fraction < 0) fraction = 0;
                if (fraction > 1) fraction = 1;
                reason = "";
                return true;
            }
        }

        lower = upper = axis.Count - 1;
        reason = "";
        return true;
    }
}
