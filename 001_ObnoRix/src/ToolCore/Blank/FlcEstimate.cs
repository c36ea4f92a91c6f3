
namespace ToolCore.Blank;

/// <summary>Which Forming Limit Curve estimator was used.</summary>
public enum FlcEstimate
{
    /// <summary>
    /// Zero is the default, so an unset field reports no estimate.
    /// </summary>
    None = 0,                 // no estimate
    KeelerBrazierSteel = 1,   // Keeler-Brazier estimate for steel
}
