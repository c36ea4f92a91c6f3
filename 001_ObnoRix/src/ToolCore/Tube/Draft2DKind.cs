namespace ToolCore.Tube;

/// <summary>Kind of a 2D draft segment.</summary>
public enum Draft2DKind
{
    /// <summary>
    /// The explicit values fix the numbers so they do not shift if members are reordered.
    /// </summary>
    Line = 0,
    Arc = 1,
}
