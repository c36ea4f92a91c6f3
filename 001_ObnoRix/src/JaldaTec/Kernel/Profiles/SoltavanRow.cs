/*
 * Immutable row linking a table kind and sheet thickness to its groove remaining and x values,
 * along with the name of its source file.
 */
namespace JaldaTec.Kernel.Profiles;

/// <summary>One (material, thickness) → groove remaining <c>x</c> row of 切起・曲げ表.</summary>
public readonly struct SoltavanRow
{
    public SoltavanRow(string file, SoltavanTableKind kind, double grooveRemain, double thickness, double x)
    {
        File = file;
        Kind = kind;
        GrooveRemainMm = grooveRemain;
        ThicknessMm = thickness;
        X = x;
    }

    public string File { get; }

    public SoltavanTableKind Kind { get; }

    public double GrooveRemainMm { get; }

    public double ThicknessMm { get; }

    public double X { get; }
}
