namespace ToolCore.Tube;

/// <summary>Kinds of primitive the decomposition may emit.</summary>
public enum TubeSegmentKind
{
    /// <summary>
    /// The explicit values fix the numbers so they do not shift if members are reordered.
    /// </summary>
    Line = 0,
    Arc = 1,
}
