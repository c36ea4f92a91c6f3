/*
 * Plain data holders for a parsed DXF: DxfEntity keeps one entity's geometry, and DxfSummary
 * gathers the entities, per-layer tallies, closed areas and errors. Ok, EntityCount and
 * TotalLength are computed on every read from Errors, Entities and LengthByLayer, so they follow
 * whatever the filling code has added. Layer keys in both dictionaries match regardless of case.
 */
using System.Collections.Generic;
using System.Linq;

namespace JaldaTec.Kernel.Dxf;

/// <summary>Entidad DXF ya interpretada en términos geométricos (sin tipos de RhinoCommon).</summary>
public sealed class DxfEntity
{
    public string Type { get; set; } = "";
    public string Layer { get; set; } = "0";
    public string Handle { get; set; } = "";
    public bool Closed { get; set; }
    public double Length { get; set; }
    /// <summary>
    /// NaN rather than zero is the default, so a NaN check tells an area that was never set from a
    /// real zero area.
    /// </summary>
    public double Area { get; set; } = double.NaN;
    public double X { get; set; }
    public double Y { get; set; }
    public double Radius { get; set; }
    public double StartDeg { get; set; }
    public double EndDeg { get; set; }
    public System.Collections.Generic.List<(double X, double Y, double Bulge)> Vertices { get; } = new();
    public string Text { get; set; } = "";
}

/// <summary>Resumen de un DXF reconocido. Sin dependencias de Grasshopper ni Rhino.</summary>
public sealed class DxfSummary
{
    public string Version { get; set; } = "";
    /// <summary>
    /// A summary with no entities still counts as Ok as long as nothing was added to Errors.
    /// </summary>
    public bool Ok => Errors.Count == 0;
    public int EntityCount => Entities.Count;
    public double TotalLength => LengthByLayer.Values.Sum();
    public bool HasSpline { get; set; }
    public Dictionary<string, int> CountByLayer { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, double> LengthByLayer { get; } = new(System.StringComparer.OrdinalIgnoreCase);
    public List<(string Layer, double Area)> ClosedAreas { get; } = new();
    public List<string> Errors { get; } = new();
    public List<DxfEntity> Entities { get; } = new();
    public string HandSeed { get; set; } = "";
    public List<string> Handles { get; } = new();
}
