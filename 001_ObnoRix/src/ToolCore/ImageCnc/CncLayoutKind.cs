using ToolCore.ImageCnc;

namespace ToolCore.ImageCnc;

/// <summary>Geometric path for repeated cut features.</summary>
public enum CncLayoutKind
{
    Rectangular = 0,
    Staggered = 1,
    Hexagonal = 2,
    /// <summary>
    /// The only layout that is not fully regular, so its output also depends on the random offsets.
    /// </summary>
    RandomJitter = 3,
    Radial = 4,
    Spiral = 5,
}
