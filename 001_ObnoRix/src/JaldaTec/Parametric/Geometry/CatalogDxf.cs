/*
 * Turns a catalog DXF preset into layer assignments and flat-pattern exporter options, and checks
 * an exported file against its flat pattern. Options finds the preset by name and passes it
 * through ToLayers, which takes each role's layer and ACI from one preset row. Verify reads a
 * written file back, sums the areas of closed entities on the exporter's cut layers and compares
 * that sum with the exporter's expected cut area.
 */
using System;
using System.Globalization;
using System.Linq;
using JaldaTec.Fab;
using JaldaTec.Kernel.Dxf;
using JaldaTec.SheetMetal.Engine;

namespace JaldaTec.Parametric.Geometry;

/// <summary>
/// The Grasshopper component's seam around the catalog's DXF presets and FlatDxfExporter.
/// </summary>
public static class CatalogDxf
{
    public static DxfLayerPreset ToLayers(DxfPresetRow p)
    {
        if (p == null)
        {
            throw new ArgumentNullException(nameof(p));
        }

        //One source for layer name+ACI per role: a preset cannot disagree with itself.
        (DxfRole, string, int) row(DxfRole role, string name)
        {
            DxfRoleRow r = p.Role(name);
            return (role, r.Layer, r.Aci);
        }
        // Six roles map to fixed row keys; for example, BendUp reads the row named BEND_UP.
        return new DxfLayerPreset(p.Name, new[]
        {
            row(DxfRole.Cut, "CUT"), row(DxfRole.Hole, "HOLE"), row(DxfRole.BendUp, "BEND_UP"),
            row(DxfRole.BendDown, "BEND_DOWN"), row(DxfRole.Etch, "ETCH"), row(DxfRole.Text, "TEXT"),
        });
    }

    public static FlatDxfOptions Options(FabCatalogData catalog, string presetName, DxfVersion version,
        bool bendLines, bool bendNotes, bool flip)
    {
        if (catalog == null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }
        // Preset holds the row's Name rather than the caller's presetName string.
        DxfPresetRow p = catalog.Preset(presetName);
        return new FlatDxfOptions
        {
            Version = version, Preset = p.Name, Layers = ToLayers(p),
            BendLines = bendLines, BendNotes = bendNotes, Flip = flip,
        };
    }

    /// <summary>
    /// Read the emitted file back through the app's independent DXF reader and verify structure plus cut-layer area.
    /// </summary>
    public static (bool Ok, int EntityCount, System.Collections.Generic.List<string> Errors) Verify(
        string path, FlatPattern flat, FlatDxfOptions options)
    {
        DxfSummary summary = DxfCheck.ReadFile(path);
        var errors = summary.Errors.ToList();
        var cutLayers = new System.Collections.Generic.HashSet<string>(
            FlatDxfExporter.CutLayers(options), StringComparer.Ordinal);
        // Open entities and NaN areas are skipped, because a single NaN would make the whole sum
        // NaN and fail every comparison.
        double actualArea = summary.Entities.Where(e => e.Closed && !double.IsNaN(e.Area) && cutLayers.Contains(e.Layer))
            .Sum(e => e.Area);
        double expectedArea = FlatDxfExporter.ExpectedCutLayerArea(flat, options);
        // The tolerance is 0.1% of the expected area, with a floor of 0.001: an expected 50000
        // allows 50, and an expected 0.2 allows 0.001.
        bool areaOk = Math.Abs(actualArea - expectedArea) <= 1e-3 * Math.Max(1, expectedArea);
        if (!areaOk)
        {
            errors.Add("cut area " + actualArea.ToString("0.###", CultureInfo.InvariantCulture) +
                " ≠ " + expectedArea.ToString("0.###", CultureInfo.InvariantCulture));
        }
        // Ok needs both the reader's own check and the area match. Errors keeps the reader's
        // messages and adds any area mismatch.
        return (summary.Ok && areaOk, summary.EntityCount, errors);
    }
}
