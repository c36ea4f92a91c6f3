
namespace ToolCore.Blank;

/// <summary>
/// Measures along a reference curve between two of its own points.
/// Implemented by the host adapter.
/// </summary>
public interface IFeatureCurveLength
{
    /// <summary>
    /// Returns false when either point lies farther than maxDistanceMm from the curve; lengthMm is
    /// then not to be used.
    /// </summary>
    bool TryLengthBetween(V3 a, V3 b, double maxDistanceMm, out double lengthMm);
}
