/*
 * Value sets used by the sheet-metal code, each with explicit values starting at zero. Several
 * contain aliases that share a value, such as Bevel for Chamfer and OutsideOffset for SameFace.
 */
namespace ObnoRix.Utils.MetalDesign
{
    public enum SmAutoRelief
    {
        None = 0,
        Rectangular = 1,
        Obround = 2,
        Tear = 3,
    }

    /// <summary>
    /// Values match the Sketched Bend Position input 0 to 3, which is cast straight to this type
    /// after a range check.
    /// </summary>
    public enum SmBendLinePosition
    {
        Centerline = 0,
        MaterialInside = 1,
        MaterialOutside = 2,
        BendOutside = 3,
    }

    /// <summary>
    /// Numeric order matches the Validate Level input 0 to 3, and Production (2) is that
    /// component's default.
    /// </summary>
    public enum SmCheckLevel
    {
        Design = 0,
        Prototype = 1,
        Production = 2,
        Release = 3,
    }

    public enum SmClosedCornerType
    {
        Underlap = 0,
        Overlap = 1,
    }

    /// <summary>
    /// Bevel equals Chamfer, so ToString on that value may return either name. Compare values
    /// rather than names.
    /// </summary>
    public enum SmCornerTreatment
    {
        Fillet = 0,
        Chamfer = 1,
        Bevel = Chamfer,
    }

    public enum SmDxfKind
    {
        Line = 0,
        Arc = 1,
        Circle = 2,
        Polyline = 3,
        Text = 4,
    }

    public enum SmExportStatus
    {
        Ready = 0,
        Exported = 1,
        Unchanged = 2,
        Blocked = 3,
        Failed = 4,
    }

    public enum SmFaceting
    {
        ChordTolerance = 0,
        NumberOfBends = 1,
        SegmentLength = 2,
        SegmentAngle = 3,
    }

    /// <summary>
    /// Numbering differs from SmBendLinePosition: MaterialInside is 0 here and 1 there, so the
    /// integers are not interchangeable.
    /// </summary>
    public enum SmFlangePosition
    {
        MaterialInside = 0,
        MaterialOutside = 1,
        BendOutside = 2,
    }

    public enum SmFormType
    {
        Dimple = 0,
        Rib = 1,
        ExtrudedHole = 2,
        LanceTab = 3,
        BridgeLance = 4,
    }

    public enum SmHemType
    {
        Closed = 0,
        Open = 1,
        TearDrop = 2,
        Rolled = 3,
    }

    public enum SmJogDimension
    {
        SameFace = 0,
        OutsideOffset = SameFace,
        Overall = 1,
        Inside = 2,
    }

    public enum SmProvenance
    {
        Unknown = 0,
        Manual = 1,
        StandardFormula = 2,
        BuiltInTable = 3,
        CompanyProfile = 4,
        SampleProfile = 5,
    }

    public enum SmReliefType
    {
        Rectangular = 0,
        Circular = 1,
    }

    public enum SmRuleGroup
    {
        CutGeometry = 0,
        Structure = 1,
        Process = 2,
        BendZone = 3,
        ProvenanceManual = 4,
        ProvenanceStandard = 5,
        DataIdentity = 6,
        DataRevision = 7,
        Advisory = 8,
        Fixed = 9,
    }

    /// <summary>
    /// Order matters, because Validate keeps issues with Severity &gt;= Warning for messages and
    /// sorts descending. Any new level must sit at the right number.
    /// </summary>
    public enum SmSeverity
    {
        Info = 0,
        Warning = 1,
        Error = 2,
        Fatal = 3,
    }
}
