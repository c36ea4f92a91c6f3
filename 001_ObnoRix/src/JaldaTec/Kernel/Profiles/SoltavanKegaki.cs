/*
 * Looks up a groove-remaining value x for a material and sheet thickness in SoltavanProfile.Rows,
 * and turns x into a bend deduction. Material ids and legacy integer codes both resolve to a
 * SoltavanTableKind. For sheets 1 mm or thinner, the Thin table is searched before the material's
 * own table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JaldaTec.Kernel.Profiles;

public static class SoltavanKegaki
{
    public static string? MaterialFromLegacyCode(int code) => code switch
    {
        1 => "AL",
        2 => "SUS",
        3 => "ST",
        4 => "CuBs",
        _ => null,
    };

    private static SoltavanTableKind? Kind(string materialId) => materialId switch
    {
        "AL" => SoltavanTableKind.AL,
        "SUS" => SoltavanTableKind.SUS,
        "ST" => SoltavanTableKind.ST,
        "CuBs" => SoltavanTableKind.CuBs,
        _ => null,
    };

    public static bool TryX(string materialId, double thicknessMm, out double x, out string ruleId)
    {
        x = double.NaN;
        ruleId = "";
        var kind = Kind(materialId);
        // Written as !(thicknessMm > 0) so that NaN is rejected along with zero and negative
        // values.
        if (kind is null || !(thicknessMm > 0)) return false;
        SoltavanTableKind[] candidates = thicknessMm <= 1.0 + 1e-9
            ? new[] { SoltavanTableKind.Thin, kind.Value }
            : new[] { kind.Value };
        foreach (var k in candidates)
        {
            // A thickness must match within 1e-6. The cast to nullable makes FirstOrDefault return
            // null when nothing matches, instead of a zeroed struct.
            var row = SoltavanProfile.Rows.Where(r => r.Kind == k && Math.Abs(r.ThicknessMm - thicknessMm) < 1e-6)
                .Select(r => (SoltavanRow?)r)
                .FirstOrDefault();
            if (row is not null)
            {
                x = row.Value.X;
                ruleId = SoltavanProfile.RuleId(row.Value);
                return true;
            }
        }
        return false;
    }

    public static IReadOnlyList<double> Thicknesses(string materialId)
    {
        var kind = Kind(materialId);
        // Thin rows of 1 mm or less are merged in, matching how TryX searches them, so duplicates
        // are removed and the list is sorted ascending.
        if (kind is null) return Array.Empty<double>();
        return SoltavanProfile.Rows
            .Where(r => r.Kind == kind || (r.Kind == SoltavanTableKind.Thin && r.ThicknessMm <= 1.0 + 1e-9))
            .Select(r => r.ThicknessMm)
            .Distinct()
            .OrderBy(t => t)
            .ToList();
    }

    /// <summary>
    /// Computes 2·x·tan(angle/2). For example, x = 0.5 at 90° gives 2·0.5·tan 45° = 1.0.
    /// </summary>
    public static double Deduction(double x, double bendAngleDeg)
        => 2.0 * x * Math.Tan(bendAngleDeg * Math.PI / 360.0);
}
