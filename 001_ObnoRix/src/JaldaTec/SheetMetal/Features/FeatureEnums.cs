namespace JaldaTec.SheetMetal.Features;

// Orders follow the labels of the Sheet Metal V2 components, which cast their integer inputs.

public enum FlangePosition
{
    MaterialInside = 0,
    MaterialOutside = 1,
    BendOutside = 2,
    BendFromVirtualSharp = 3,
    TangentToBend = 4,
}

public enum FlangeLengthOrigin
{
    OuterVirtualSharp = 0,
    InnerVirtualSharp = 1,
}

public enum MiterCut
{
    Open = 0,
    MidPlane = 1,
}

public enum JogDimension
{
    OutsideOffset = 0,
    InsideOffset = 1,
    ReferenceFaces = 2,
}

public enum CutDepth
{
    ThroughAll = 0,
    ThroughMaterial = 1,
    Mark = 2,
}

public enum TabCorner
{
    Square = 0,
    Round = 1,
    Chamfer = 2,
}

public enum PatternKind
{
    Linear = 0,
    Circular = 1,
    Mirror = 2,
}

public enum HemType
{
    Closed = 0,
    Open = 1,
    TearDrop = 2,
    Rolled = 3,
}

/// <summary>Component labels: 0 MaterialInside, 1 BendOutside.</summary>
public enum HemPosition
{
    Inside = 0,
    Outside = 1,
}

public enum FormToolKind
{
    Stamp = 0,
    Louver = 1,
    Custom = 2,
}

public enum DepthMode
{
    Blind = 0,
    MidPlane = 1,
}

public enum CornerScope
{
    All = 0,
    External = 1,
    Internal = 2,
}

public enum CornerReliefType
{
    Rectangular = 0,
    Circular = 1,
    Obround = 2,
}

public enum ClosedCornerType
{
    ButtJoint = 0,
    Overlap = 1,
    Underlap = 2,
}

/// <summary>Component labels: 0 Fillet, 1 Chamfer.</summary>
public enum BreakCornerType
{
    Round = 0,
    Chamfer = 1,
}

public enum BaseFlangeMode
{
    Plate = 0,
    Profile = 1,
}
