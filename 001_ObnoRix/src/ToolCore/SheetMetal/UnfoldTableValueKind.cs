using System.Linq;


namespace ToolCore.SheetMetal;

/// <summary>What the imported numbers represent.</summary>
public enum UnfoldTableValueKind
{
    /// <summary>
    /// Zero is the default; with Unknown the imported numbers cannot be read as either a deduction
    /// or an allowance.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Amount subtracted from the sum of the two flange legs.
    /// </summary>
    Deduction,

    /// <summary>
    /// Developed length of the bend itself.
    /// </summary>
    BendAllowance,
}
