
namespace ToolCore.Blank;

/// <summary>
/// Supplies the exact surface to the flattening solve. Implemented by the host adapter.
/// </summary>
public interface IExactSurfaceReference
{
    /// <summary>
    /// Returns false when no point is found within maxDistanceMm; closest is then not to be used.
    /// </summary>
    bool TryClosestPoint(V3 point, double maxDistanceMm, out V3 closest);
}
