
namespace ToolCore.Blank;

/// <summary>
/// Principal stretches of a mapped (deformed) triangle against its 3D original.
/// </summary>
public struct ElementStrain
{
    public double Lambda1;      // first principal stretch
    public double Lambda2;      // second principal stretch
    /// <summary>
    /// Engineering strain from the stretch, for example a stretch of 1.2 gives 0.2 and 0.9 gives
    /// -0.1.
    /// </summary>
    public double Eps1;         // Lambda1 - 1
    public double Eps2;         // Lambda2 - 1
    public double EpsThickness; // thickness strain

    /// <summary>Estimated local sheet thickness after deformation, in millimetres.</summary>
    public double ThicknessMm;

    /// <summary>
    /// When set, the stretches and strains of this element carry no meaning.
    /// </summary>
    public bool Degenerate;     // zero-area triangle
    public bool Inverted;       // mapped triangle is flipped
    /// <summary>
    /// The sign carries the orientation, so a negative value goes with an inverted triangle.
    /// </summary>
    public double SignedFlatArea;
}
