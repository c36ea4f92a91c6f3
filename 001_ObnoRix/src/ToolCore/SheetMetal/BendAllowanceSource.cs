/*
 * Nine sources of a bend allowance correction, with explicit values zero to eight.
 */
using ToolCore.SheetMetal;

namespace ToolCore.SheetMetal;

/// <summary>Source of the bend allowance correction.</summary>
public enum BendAllowanceSource
{
    Unknown = 0,
    BendTable = 1,
    BendCalculationTable = 2,
    KFactor = 3,
    BendAllowance = 4,
    BendDeduction = 5,
    GaugeTable = 6,
    MaterialParameters = 7,
    /// <summary>
    /// Mixed is its own sequential value, not a combination of the values above.
    /// </summary>
    Mixed = 8,
}
