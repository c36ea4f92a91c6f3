using ToolCore.Flex;

namespace ToolCore.Blank;

/// <summary>How a vertex is allowed to move during the solve.</summary>
public enum VertexConstraint
{
    /// <summary>
    /// The values rise with restriction, from free to fully fixed.
    /// </summary>
    Free = 0,   // interior vertex, moves
    Curve = 1,  // moves along a curve only
    Pinned = 2, // fixed in place
}
