
namespace ToolCore.Blank;

/// <summary>
/// Which surface of the sheet the geometry refers to.
/// </summary>
public enum SheetFace
{
    /// <summary>
    /// Zero is the default, so the middle surface applies unless another is chosen.
    /// </summary>
    Middle = 0,
    Outer = 1,
    Inner = 2,
}
