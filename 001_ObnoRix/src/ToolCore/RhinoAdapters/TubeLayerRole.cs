namespace ToolCore.RhinoAdapters;

/// <summary>
/// Role of a generated Rhino layer.
/// </summary>
public enum TubeLayerRole
{
    /// <summary>
    /// The explicit values fix the numbers so they do not shift if members are reordered.
    /// </summary>
    Centreline = 0,
    Outline = 1,
    Grid = 2,
    Dimension = 3,
    Text = 4,
}
