/*
 * Maps a free-text material name to a material Id in the profile. An exact match on Id, canonical
 * name or alias in any material wins over a prefix match. It returns null for a null profile, a
 * blank name or no hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolCore.SheetMetal;

namespace JaldaTec.Kernel.Profiles;

public static class ProfileMaterials
{
    public static string? Resolve(ManufacturingProfileDocument profile, string? name)
    {
        if (profile == null || string.IsNullOrWhiteSpace(name)) return null;
        var n = name.Trim();
        foreach (var m in profile.Materials.Where(m => m != null))
        {
            if (SheetMetalText.SameName(m.Id, n) || SheetMetalText.SameName(m.CanonicalName, n)) return m.Id;
            if ((m.Aliases ?? new List<string>()).Any(a => SheetMetalText.SameName(a, n))) return m.Id;
        }
        // This prefix pass runs only after no material matched exactly.
        foreach (var m in profile.Materials.Where(m => m != null))
            if (n.StartsWith(m.Id, StringComparison.OrdinalIgnoreCase)) return m.Id;
        return null;
    }
}
