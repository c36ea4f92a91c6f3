using ToolCore.SheetMetal;


namespace ToolCore.SheetMetal;

/// <summary>
/// Convention used by the angle column of an imported bend table.
/// </summary>
public enum TableAngleConvention
{
    /// <summary>
    /// Zero is the default; an Unknown convention leaves the angle column open to either reading.
    /// </summary>
    Unknown = 0,
    Opening = 1,
    Bend = 2,
}
