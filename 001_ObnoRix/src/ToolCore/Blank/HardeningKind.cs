
namespace ToolCore.Blank;

/// <summary>Which hardening law a curve was fitted to.</summary>
public enum HardeningKind
{
    Swift = 0,
    HockettSherby = 1,
    Voce = 2,
    /// <summary>
    /// Unlike the other kinds this has no closed-form law, only the measured points.
    /// </summary>
    Table = 3,              // piecewise-linear over measured points
}
