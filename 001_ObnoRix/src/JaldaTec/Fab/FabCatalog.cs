using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using JaldaTec.SheetMetal.Engine;

namespace JaldaTec.Fab;

/// <summary>
/// The shop catalog: read once from <c>%AppData%\JaldaTec\catalog.json</c> when that file exists,
/// otherwise the built-in defaults. A read or parse failure throws to the caller and is retried on
/// the next access.
/// </summary>
public static class FabCatalog
{
    private static FabCatalogData? _data;

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JaldaTec", "catalog.json");

    public static FabCatalogData Data
    {
        get
        {
            if (_data != null) return _data;
            var d = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<FabCatalogData>(File.ReadAllText(FilePath)) ?? new FabCatalogData()
                : new FabCatalogData();
            if (d.Presets.Count == 0) d.Presets = FabCatalogData.BuiltInPresets();
            if (d.Materials.Count == 0) d.Materials = FabCatalogData.BuiltInMaterials();
            return _data = d;
        }
    }
}

public sealed class FabCatalogData
{
    /// <summary>"vi", "en" or "ja".</summary>
    public string Language { get; set; } = "vi";
    public List<DxfPresetRow> Presets { get; set; } = new();
    public List<FabMaterial> Materials { get; set; } = new();

    /// <summary>The preset of that name (case-insensitive); a blank or unknown name gives the first, the catalog's default.</summary>
    public DxfPresetRow Preset(string name)
        => Presets.FirstOrDefault(p => string.Equals(p.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? Presets.FirstOrDefault() ?? BuiltInPresets()[0];

    /// <summary>The exporter's built-in layer presets as catalog rows, role names CUT/HOLE/BEND_UP/BEND_DOWN/ETCH/TEXT.</summary>
    public static List<DxfPresetRow> BuiltInPresets()
        => DxfLayerPreset.BuiltIn.Select(p => new DxfPresetRow
        {
            Name = p.Name,
            Roles = p.Roles.Select(kv => new DxfRoleRow { Role = RoleName(kv.Key), Layer = kv.Value.Layer, Aci = kv.Value.Color }).ToList(),
        }).ToList();

    /// <summary>Densities as in the sample manufacturing profile.</summary>
    public static List<FabMaterial> BuiltInMaterials() => new()
    {
        new FabMaterial { Id = "SS400", Name = "SS400", NameEn = "Mild steel SS400", NameJa = "SS400", DensityGcm3 = 7.85 },
        new FabMaterial { Id = "SPCC", Name = "SPCC", NameEn = "Cold-rolled steel SPCC", NameJa = "SPCC", DensityGcm3 = 7.85 },
        new FabMaterial { Id = "SUS304", Name = "SUS304", NameEn = "Stainless SUS304", NameJa = "SUS304", DensityGcm3 = 7.93, TensileMpa = 520, YieldMpa = 205, ModulusGpa = 193, KFactor = 0.45, CutGroup = "Stainless" },
        new FabMaterial { Id = "A5052", Name = "A5052", NameEn = "Aluminium A5052", NameJa = "A5052", DensityGcm3 = 2.68, TensileMpa = 230, YieldMpa = 195, ModulusGpa = 70, KFactor = 0.40, CutGroup = "Aluminium" },
    };

    private static string RoleName(DxfRole r) => r switch
    {
        DxfRole.BendUp => "BEND_UP",
        DxfRole.BendDown => "BEND_DOWN",
        _ => r.ToString().ToUpperInvariant(),
    };
}

/// <summary>A DXF layer preset: one layer name and AutoCAD colour per role.</summary>
public sealed class DxfPresetRow
{
    public string Name { get; set; } = "";
    public List<DxfRoleRow> Roles { get; set; } = new();

    /// <summary>The row of that role; a role the preset leaves out takes the default preset's row.</summary>
    public DxfRoleRow Role(string roleName)
        => Roles.FirstOrDefault(r => string.Equals(r.Role, roleName, StringComparison.OrdinalIgnoreCase))
           ?? FabCatalogData.BuiltInPresets()[0].Roles.First(r => r.Role == roleName);
}

public sealed class DxfRoleRow
{
    public string Role { get; set; } = "";
    public string Layer { get; set; } = "";
    public int Aci { get; set; } = 7;
}

public static class MaterialCatalog
{
    /// <summary>The catalog material whose id or name (vi/en/ja) equals the name, ignoring case; null if none.</summary>
    public static FabMaterial? Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var n = name.Trim();
        return FabCatalog.Data.Materials.FirstOrDefault(m => m != null && new[] { m.Id, m.Name, m.NameEn, m.NameJa }
            .Any(s => string.Equals(s, n, StringComparison.OrdinalIgnoreCase)));
    }
}
