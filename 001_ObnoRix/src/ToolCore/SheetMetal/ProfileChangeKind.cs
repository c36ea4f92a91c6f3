using ToolCore.SheetMetal;

namespace ToolCore.SheetMetal;

/// <summary>Semantic category of a profile edit.</summary>
public enum ProfileChangeKind
{
    /// <summary>
    /// The explicit values fix the numbers so they do not shift if members are reordered.
    /// </summary>
    Added = 0,
    Removed = 1,
    Changed = 2,
}
