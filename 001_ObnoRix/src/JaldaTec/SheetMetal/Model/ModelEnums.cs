namespace JaldaTec.SheetMetal.Model;

/// <summary>Severity of a regen / check message (same members as ToolCore's ConsistencyLevel).</summary>
public enum MessageLevel
{
    Info = 0,
    Warning = 1,
    Error = 2,
}

/// <summary>
/// Fold direction. MountainFold is Up (BEND_UP layer), ValleyFold is Down; Convex is Up (the
/// inside corner on the top face).
/// </summary>
public enum BendDirection
{
    Up = 0,
    Down = 1,
    MountainFold = Up,
    ValleyFold = Down,
    Convex = Up,
}

public enum BendKind
{
    Flange = 0,
    Hem,
    Jog,
    Sketched,
}

/// <summary>Flat-pattern corner trim; order as the Flat options component lists it.</summary>
public enum CornerTrimType
{
    None = 0,
    Circular = 1,
    Square = 2,
}

/// <summary>Bend-line notch in the flat; order as the Flat options component lists it.</summary>
public enum BendNotchType
{
    None = 0,
    Triangular = 1,
    Rectangular = 2,
    Circular = 3,
}

/// <summary>Automatic bend relief; order as the Settings component lists it.</summary>
public enum ReliefType
{
    Rectangular = 0,
    Obround = 1,
    Tear = 2,
    None = 3,
}
