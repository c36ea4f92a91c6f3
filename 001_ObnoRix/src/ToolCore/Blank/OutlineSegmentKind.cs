
namespace ToolCore.Blank;

/// <summary>One segment of an outline.</summary>
public enum OutlineSegmentKind
{
    /// <summary>
    /// The explicit values fix the numbers so they do not shift if members are reordered.
    /// </summary>
    Line = 0,
    Arc = 1,
}
