
namespace ToolCore.Blank;

/// <summary>
/// Per-triangle curvature, expressed in the flat blank frame.
///
/// 'RulingFlat' and 'BendFlat' are the two distinguished tangent directions: the ruling line
/// of zero normal curvature, and the direction across the bend.
/// </summary>
public struct TriangleCurvature
{
    public double KMax;
    public double KMin;
    /// <summary>
    /// Both directions are in the flat frame, not the 3D tangent plane.
    /// </summary>
    public V2 RulingFlat;
    public V2 BendFlat;
    /// <summary>
    /// When false, the other fields carry no meaning.
    /// </summary>
    public bool Valid;
}
