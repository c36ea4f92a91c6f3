namespace ToolCore.SheetMetal;

/// <summary>Which formula or imported table produced the deduction.</summary>
public enum UnfoldMethod
{
    /// <summary>
    /// Zero is the default, so an unset method reads as Unknown.
    /// </summary>
    Unknown = 0,
    Din6935,
    KFactor,
    Table,
    Formula,
}
