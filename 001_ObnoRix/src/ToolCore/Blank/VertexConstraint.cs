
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
    Interior = Free, // name used by the remesher
    Corner = Pinned, // a corner of a feature curve stays in place
}
