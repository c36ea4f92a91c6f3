namespace JaldaTec.SheetMetal.Recognition;

/// <summary>Surface kind of a recognized body face; the names are written in the RBody text format.</summary>
public enum RFaceKind
{
    Planar,
    Cylindrical,
    Other,
}
