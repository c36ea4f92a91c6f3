namespace ToolCore.Tube;

/// <summary>Defect codes found while gating the input spine.</summary>
public enum TubeDefect
{
    /// <summary>
    /// Zero is the default, so an unset value reads as no defect.
    /// </summary>
    None = 0,
    Empty,
    Disconnected,
    NotTangent,
    NotPlanar,
    RadiusTooSmall,
    BadDiameter,
}
