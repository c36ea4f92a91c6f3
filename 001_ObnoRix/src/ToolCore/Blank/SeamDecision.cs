
namespace ToolCore.Blank;

/// <summary>Why FindSeam did - or did not - place a cut.</summary>
public enum SeamDecision
{
    /// <summary>
    /// Zero is the default, so an unset decision reads as no cut placed.
    /// </summary>
    NotFound = 0,
    NotNeeded,              // no cut required
    CutClosed,              // closed surface cut open
    CutConnectsBoundaries,  // cut connecting boundary loops
    CutConePoint,           // cut through a cone point
}
