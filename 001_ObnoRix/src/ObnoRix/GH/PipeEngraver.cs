/*
 * Defines the settings for engraving and the record that carries its result: the engraved brep,
 * stroke curves, label count, removed volume and warnings.
 */
#nullable enable
using System.Collections.Generic;
using Rhino.Geometry;

namespace ObnoRix.GH;

/// <summary>Engraving parameters on a millimeter scale; <see cref="UnitToMm"/> is the document unit factor.</summary>
internal sealed record PipeEngraveSettings(double TextHeight, double Depth, double StrokeWidth, double EndOffset, double Tolerance, double UnitToMm = 1)
{
    /// <summary>
    /// Divides by the unit factor and uses 1 when that factor is zero, negative, NaN or infinite;
    /// with UnitToMm 10, a value of 7 mm returns 0.7.
    /// </summary>
    public double Mm(double mm) => mm / (UnitToMm > 0 && double.IsFinite(UnitToMm) ? UnitToMm : 1);
    /// <summary>
    /// Keeps UnitToMm at 1, so these values stay in millimeters.
    /// </summary>
    public static PipeEngraveSettings Default(double tolerance) => new(TextHeight: 7, Depth: 0.5, StrokeWidth: 1, EndOffset: 15, Tolerance: tolerance);
}

internal sealed record PipeEngraveResult(Brep Brep, IReadOnlyList<Curve> Strokes, int Labels, double RemovedVolume, IReadOnlyList<string> Warnings);
