using System;
using System.Linq;
using ToolCore.SheetMetal;

namespace JaldaTec.Kernel.Profiles;

// Snap vật liệu thực tế về bề dày danh nghĩa mới khớp DÒNG.
// Khớp nằm trong dung sai của dòng (tối thiểu 1 µm); hai dòng đều
// khớp thì lấy dòng danh nghĩa gần hơn, rồi Id theo thứ tự Ordinal.
public static class ProfileStock
{
    /// <summary>
    /// Floor for the match window, so a row with zero or negative tolerance still accepts a
    /// measurement equal to its nominal.
    /// </summary>
    public const double MinimumToleranceMm = 0.000001;

    // False: không dòng nào khớp — giữ nguyên số đo.
    public static bool TrySnapThickness(ManufacturingProfileDocument? profile, string? materialId,
                                        double measuredMm, out double stockMm, out string rowId)
    {
        stockMm = measuredMm;
        rowId = "";
        // Zero, negative or NaN measurements never snap; out values keep the measured number and
        // an empty row id.
        if (profile?.Thicknesses == null || !(measuredMm > 0)) return false;
        var row = profile.Thicknesses
            .Where(r => r != null && r.Enabled && r.ThicknessMm > 0)
            .Where(r => string.IsNullOrWhiteSpace(materialId)
                        || string.Equals(r.MaterialId, materialId, StringComparison.OrdinalIgnoreCase))
            .Where(r => Math.Abs(r.ThicknessMm - measuredMm) <= Math.Max(r.ToleranceMm, MinimumToleranceMm))
            .OrderBy(r => Math.Abs(r.ThicknessMm - measuredMm))
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .FirstOrDefault();
        if (row == null) return false;
        stockMm = row.ThicknessMm;
        rowId = row.Id;
        return true;
    }
}
