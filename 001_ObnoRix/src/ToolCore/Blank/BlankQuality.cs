
namespace ToolCore.Blank;

/// <summary>How trustworthy the unfolded blank is, judged by the geometry pipeline.</summary>
public enum BlankQuality
{
    /// <summary>
    /// Zero is the default, so an uninitialised or failed result reads as Unknown rather than as a
    /// usable blank.
    /// </summary>
    Unknown = 0,    // nothing could be computed
    Developable,    // ruled or single-curvature surface
    NeedsForming,   // doubly-curved patch - an engineering approximation
}
