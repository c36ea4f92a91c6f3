
namespace ToolCore.Blank;

/// <summary>Chosen initialisation for the vertex positions.</summary>
public enum FlattenStart
{
    /// <summary>
    /// Zero is the default, meaning no initialisation has been chosen yet.
    /// </summary>
    None = 0,
    Conformal,  // conformal parameterisation of the surface
    Tutte,      // Tutte embedding
    Provided,   // positions were supplied by the caller
}
