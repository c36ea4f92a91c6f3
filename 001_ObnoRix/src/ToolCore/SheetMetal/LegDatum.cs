using ToolCore.SheetMetal;

namespace ToolCore.SheetMetal;

/// <summary>
/// How the leg lengths were anchored.
/// </summary>
public enum LegDatum
{
    /// <summary>
    /// Zero is the default, so an unset datum reads as Unknown.
    /// </summary>
    Unknown = 0,
    ApexIntersection = 1,
    DinAcute = 2,
}
