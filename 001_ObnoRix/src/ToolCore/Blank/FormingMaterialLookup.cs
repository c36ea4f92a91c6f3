using System;
using System.Linq;
using ToolCore.SheetMetal;

namespace ToolCore.Blank;

/// <summary>Outcome of looking a forming material up in a manufacturing profile.</summary>
public sealed class MaterialLookupResult
{
    public bool Ok;
    public string Reason = "";
    public FormingPropertiesRow Row;
    public string MaterialId = "";
}

/// <summary>Turns forming-property rows of a manufacturing profile into solver materials and FLCs.</summary>
public static class FormingMaterialLookup
{
    /// <summary>Thickness rows within this relative distance count as the same gauge.</summary>
    public const double ThicknessTolerance = 0.05;

    public static HillMaterial ToMaterial(FormingPropertiesRow row)
    {
        if (row == null) throw new ArgumentNullException(nameof(row));
        return new HillMaterial(row.NormalAnisotropy, row.StrengthCoefficientMpa, row.HardeningExponent, row.PreStrain);
    }

    /// <summary>The measured FLC of the row; without points the curve has no data.</summary>
    public static FormingLimitCurve ToFlc(FormingPropertiesRow row)
    {
        return new FormingLimitCurve(row?.FlcCurve, false, "FLC đo " + (row?.MaterialId ?? ""));
    }

    /// <summary>
    /// Finds the enabled forming row of the named material (by id, canonical name or alias) whose
    /// thickness is closest to <paramref name="thicknessMm"/>.
    /// </summary>
    public static MaterialLookupResult Resolve(ManufacturingProfileDocument profile, string materialName, double thicknessMm)
    {
        if (profile == null) return new MaterialLookupResult { Reason = "Không có hồ sơ sản xuất." };
        if (string.IsNullOrWhiteSpace(materialName)) return new MaterialLookupResult { Reason = "Chưa nêu tên vật liệu." };
        if (!(thicknessMm > 0)) return new MaterialLookupResult { Reason = "Chiều dày phải dương." };

        MaterialProfile material = profile.Materials.FirstOrDefault(m => m != null
            && (SheetMetalText.SameName(m.Id, materialName) || SheetMetalText.SameName(m.CanonicalName, materialName)
                || m.Aliases.Any(a => SheetMetalText.SameName(a, materialName))));
        string id = material != null ? material.Id : materialName;
        var rows = profile.FormingProperties
            .Where(r => r != null && SheetMetalText.SameName(r.MaterialId, id))
            .ToList();
        if (rows.Count == 0)
            return new MaterialLookupResult { Reason = "Hồ sơ không có dữ liệu tạo hình cho vật liệu '" + materialName + "'.", MaterialId = id };
        var enabled = rows.Where(r => r.Enabled).ToList();
        if (enabled.Count == 0)
            return new MaterialLookupResult { Reason = "Mọi dòng tạo hình của '" + materialName + "' đều bị tắt.", MaterialId = id };
        FormingPropertiesRow best = enabled.OrderBy(r => Math.Abs(r.ThicknessMm - thicknessMm)).First();
        if (Math.Abs(best.ThicknessMm - thicknessMm) > ThicknessTolerance * thicknessMm)
            return new MaterialLookupResult
            {
                Reason = "Không có dòng tạo hình của '" + materialName + "' ở t = " + thicknessMm.ToString("0.###") + " mm (gần nhất "
                    + best.ThicknessMm.ToString("0.###") + " mm).",
                MaterialId = id,
            };
        if (!best.IsSolvable)
            return new MaterialLookupResult { Reason = "Dòng tạo hình '" + best.Id + "' thiếu K, n hoặc r.", MaterialId = id, Row = best };
        return new MaterialLookupResult
        {
            Ok = true,
            Row = best,
            MaterialId = id,
            Reason = "dòng " + best.Id + ", t = " + best.ThicknessMm.ToString("0.###") + " mm",
        };
    }
}
