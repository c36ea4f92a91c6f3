
namespace ToolCore.Blank;

/// <summary>Closed integer set of defect kinds - nothing is encoded in strings.</summary>
public enum MeshDefect
{
    /// <summary>
    /// Zero is the default, so an unset value reads as no defect.
    /// </summary>
    None = 0,
    Empty,
    NonManifoldEdge,
    NonManifoldVertex,
    MultipleComponents,
    /// <summary>
    /// Closed and NonZeroGenus meshes need a seam before they can be flattened.
    /// </summary>
    Closed,
    NonZeroGenus,
    MultipleBoundaryLoops,
    InconsistentOrientation,
    DegenerateFace,
}
