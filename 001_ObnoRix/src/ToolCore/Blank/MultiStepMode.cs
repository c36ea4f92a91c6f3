
namespace ToolCore.Blank;

/// <summary>
/// Interstage (multi-step) mode.
/// </summary>
public enum MultiStepMode
{
    /// <summary>
    /// Zero is the default, so Auto applies unless a mode is chosen.
    /// </summary>
    Auto = 0,
    Off = 1,
    Force = 2,
}
