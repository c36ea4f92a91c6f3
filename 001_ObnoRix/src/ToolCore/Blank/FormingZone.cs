
namespace ToolCore.Blank;

/// <summary>What the strain state near the FLC means for the blank.</summary>
public enum FormingZone
{
    /// <summary>
    /// Zero is the default, so an unset check never reads as Safe.
    /// </summary>
    Unknown = 0,
    Safe,                   // below the FLC with clear margin
    Marginal,               // close to the FLC
    Fail,                   // on or above the FLC - necking
    /// <summary>
    /// Wrinkle and InsufficientStretch are judged apart from necking and are not steps along the
    /// FLC.
    /// </summary>
    Wrinkle,                // net compression
    InsufficientStretch,    // not enough stretch
}
