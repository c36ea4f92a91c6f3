namespace ToolCore.SheetMetal;

/// <summary>How an imported table is read between its rows.</summary>
public enum UnfoldInterpolation
{
    /// <summary>
    /// None is a real choice, reading no value between rows; Unknown at zero means no choice was
    /// made.
    /// </summary>
    Unknown = 0,
    Linear,
    None,
}
