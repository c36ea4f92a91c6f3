
namespace ToolCore.Blank;

/// <summary>
/// Supplies closest points and curvature of a feature curve. Implemented by the host adapter.
/// </summary>
public interface IFeatureCurveReference
{
    /// <summary>
    /// A closed curve has two paths between two points, so lengths and closest points must take
    /// that into account.
    /// </summary>
    bool IsClosed { get; }

    bool TryClosestPoint(V3 point, out V3 closest);

    /// <summary>
    /// Returns false where no radius can be given, for instance along a straight stretch.
    /// </summary>
    bool TryCurvatureRadius(V3 nearPoint, out double radiusMm);
}
