
namespace ToolCore.Blank;

/// <summary>
/// Which tool face the geometry refers to.
/// </summary>
public enum StampingFace
{
    /// <summary>
    /// Zero is the default, so the middle surface applies unless a tool face is chosen.
    /// </summary>
    Middle = 0,
    Punch = 1,
    Die = 2,
}
