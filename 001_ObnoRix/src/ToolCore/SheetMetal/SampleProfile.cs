/*
 * Builds a throwaway test profile that IsSample recognises only by its dedicated profile id, never
 * by the per-punch source text. Create fills one new document in order: materials, thickness rows
 * for each material via AddThickness, punches, dies generated in a loop, one tooling row that
 * lists those punch and die ids by hand, one broad unfold rule, and finally one bend rule per
 * material. Several ids are repeated as plain strings between these steps, so renaming one means
 * renaming its references too.
 */
using System.Globalization;

namespace ToolCore.SheetMetal;

/// <summary>
/// Hồ sơ mẫu để THỬ; được nhận ra qua mã hồ sơ riêng. <b>Số liệu chày cối của mẫu này chưa đo —
/// không thể dùng để làm thật.</b>
/// </summary>
public static class SampleProfile
{
    /// <summary>Mã hồ sơ mẫu. Hồ sơ thật không được dùng mã này.</summary>
    public const string SampleProfileId = "MAU-CHUA-KIEM";

    /// <summary>Nguồn renvabex trên chày mẫu: nói thẳng là chưa đo.</summary>
    private const string SampleSource = "MẪU — chưa kiểm, phải thay bằng số của xưởng";

    /// <summary>Hồ sơ này có phải mẫu không: MÃ hồ sơ, không phải nguồn từng mũi chày.</summary>
    public static bool IsSample(ManufacturingProfileDocument profile) =>
        profile != null && profile.ProfileId == SampleProfileId;

    /// <summary>Tạo hồ sơ mẫu. Mỗi lần gọi là một bộ mới, để các lần gọi không chung tham chiếu.</summary>
    public static ManufacturingProfileDocument Create()
    {
        // A new document and new lists on every call keep callers from mutating each other's
        // sample; EffectiveUtc is left empty rather than given a time.
        var p = new ManufacturingProfileDocument
        {
            SchemaVersion = "1.2",
            ProfileId = SampleProfileId,
            Revision = "mau-0",
            EffectiveUtc = "",
        };

        // These Ids are what thickness rows, bend rules and the unfold rule refer to through
        // MaterialId, so they must stay stable.
        p.Materials.Add(new MaterialProfile
        {
            Id = "SS400",
            CanonicalName = "SS400",
            Aliases = new List<string> { "SS 400", "SPHC", "thép tấm", "mild steel" },
            DensityKgM3 = 7850,
        });
        p.Materials.Add(new MaterialProfile
        {
            Id = "SPCC",
            CanonicalName = "SPCC",
            Aliases = new List<string> { "SPCC-SD", "thép cán nguội" },
            DensityKgM3 = 7850,
        });
        // Id and CanonicalName differ here; after SheetMetalText.NormalizeName both "SUS-304" and
        // the alias "SUS 304" become "SUS 304", so SameName treats them as one name.
        p.Materials.Add(new MaterialProfile
        {
            Id = "SUS304",
            CanonicalName = "SUS-304",
            Aliases = new List<string> { "SUS 304", "304", "inox 304", "AISI 304" },
            DensityKgM3 = 7930,
        });
        p.Materials.Add(new MaterialProfile
        {
            Id = "A5052",
            CanonicalName = "A5052",
            Aliases = new List<string> { "5052", "AL5052", "nhôm 5052" },
            DensityKgM3 = 2680,
        });

        // Each value becomes its own row, e.g. SS400 gets six rows with ids like "SS400-1.6" and
        // "SS400-6.0".
        AddThickness(p, "SS400", new[] { 1.6, 2.0, 2.3, 3.2, 4.5, 6.0 });
        AddThickness(p, "SPCC", new[] { 0.8, 1.0, 1.2, 1.6, 2.0 });
        AddThickness(p, "SUS304", new[] { 0.8, 1.0, 1.2, 1.5, 2.0, 3.0 });
        AddThickness(p, "A5052", new[] { 1.0, 1.5, 2.0, 3.0 });

        // Punch Ids must match the PunchIds list in the tooling row below; ProfileRevision.Flatten
        // keys rows by Id, so a duplicate Id would overwrite the earlier row's entries in the
        // signature.
        p.Punches.Add(new PunchRow
        {
            Id = "P-88-R06",
            Type = "Standard",
            TipRadiusMm = 0.6,
            AngleDeg = 88,
            HeightMm = 100,
            Source = SampleSource,
        });
        p.Punches.Add(new PunchRow
        {
            Id = "P-88-R20",
            Type = "Radius",
            TipRadiusMm = 2.0,
            AngleDeg = 88,
            HeightMm = 100,
            Source = SampleSource,
        });
        p.Punches.Add(new PunchRow
        {
            Id = "P-30-R02",
            Type = "Acute",
            TipRadiusMm = 0.2,
            AngleDeg = 30,
            HeightMm = 100,
            Source = SampleSource,
        });

        // The "0" format turns 6.0 into "D-V6" and 35.0 into "D-V35", which are the exact strings
        // the tooling row lists.
        foreach (double v in new[] { 6.0, 8.0, 12.0, 16.0, 20.0, 25.0, 35.0 })
        {
            p.Dies.Add(new DieRow
            {
                Id = "D-V" + v.ToString("0", CultureInfo.InvariantCulture),
                VOpeningMm = v,
                AngleDeg = 88,
                ShoulderRadiusMm = 0.8,
                Source = SampleSource,
            });
        }

        // Both id lists are written out by hand and must be kept in step with the punches and the
        // die loop above.
        p.MachineTooling.Add(new MachineToolingRow
        {
            Id = "may-1-tooling",
            MachineId = "MAY-1",
            PunchIds = new List<string> { "P-88-R06", "P-88-R20", "P-30-R02" },
            DieIds = new List<string>
            {
                "D-V6", "D-V8", "D-V12", "D-V16", "D-V20", "D-V25", "D-V35",
            },
        });

        // This single rule has an empty MaterialId and spans 0.4 to 8 mm thickness, 0 to 40 mm
        // inside radius and 0 to 180 degrees opening angle; its Method is the enum name string,
        // not a number.
        p.UnfoldRules.Add(new UnfoldRuleRow
        {
            Id = "din6935-nen",
            Priority = 1000,
            Enabled = true,
            MaterialId = "",
            MinimumThicknessMm = 0.4,
            MaximumThicknessMm = 8.0,
            MinimumInsideRadiusMm = 0.0,
            MaximumInsideRadiusMm = 40.0,
            MinimumOpeningAngleDeg = 0.0,
            MaximumOpeningAngleDeg = 180.0,
            Method = UnfoldMethod.Din6935.ToString(),
            Source = "DIN 6935",
            Revision = "mau-0",
        });

        // This must run after the materials are added; it produces one rule per material, e.g.
        // "ba-SS400", each allowing K-factors from 0.25 to 0.5 and three allowance sources.
        foreach (MaterialProfile m in p.Materials)
        {
            p.BendRules.Add(new BendProfileRow
            {
                Id = "ba-" + m.Id,
                Priority = 100,
                Enabled = true,
                MaterialId = m.Id,
                MinimumThicknessMm = 0.4,
                MaximumThicknessMm = 8.0,
                MinimumInsideRadiusMm = 0.1,
                MaximumInsideRadiusMm = 40.0,
                AllowedSources = new List<string>
                {
                    BendAllowanceSource.KFactor.ToString(),
                    BendAllowanceSource.BendTable.ToString(),
                    BendAllowanceSource.BendDeduction.ToString(),
                },
                MinimumKFactor = 0.25,
                MaximumKFactor = 0.5,
            });
        }

        return p;
    }

    private static void AddThickness(
        ManufacturingProfileDocument profile,
        string materialId,
        IEnumerable<double> thicknesses)
    {
        foreach (double t in thicknesses)
        {
            // Every row gets its own new SheetSize list holding two sizes, so rows never share one
            // list; "0.0#" keeps one to two decimals, so 2.0 gives "A5052-2.0" and 2.25 would give
            // "-2.25".
            profile.Thicknesses.Add(new ThicknessRow
            {
                Id = materialId + "-" + t.ToString("0.0#", CultureInfo.InvariantCulture),
                Enabled = true,
                MaterialId = materialId,
                ThicknessMm = t,
                ToleranceMm = 0.1,
                SheetSizes = new List<SheetSize>
                {
                    new SheetSize { WidthMm = 1219, LengthMm = 2438, Label = "4x8" },
                    new SheetSize { WidthMm = 1524, LengthMm = 3048, Label = "5x10" },
                },
            });
        }
    }
}
