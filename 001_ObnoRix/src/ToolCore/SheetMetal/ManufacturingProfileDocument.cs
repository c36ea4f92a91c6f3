/*
 * Data-contract model of a manufacturing profile: a few header strings followed by twelve row
 * lists, among them materials, bend rules, machines, tooling and unfold tables. MaterialProfile is
 * one material row. Both classes re-create their lists in an OnDeserializing callback, because the
 * data-contract serializer builds objects without running constructors or property initializers. A
 * list absent from the input therefore comes back empty rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ToolCore.SheetMetal;

[DataContract]
public sealed class ManufacturingProfileDocument
{
    /// <summary>
    /// Order fixes each member's position in the serialized output; here the numbers run from 1 to
    /// 16 without gaps.
    /// </summary>
    [DataMember(Order = 1)]
    public string SchemaVersion { get; set; } = "1.1";

    [DataMember(Order = 2)]
    public string ProfileId { get; set; } = "";

    [DataMember(Order = 3)]
    public string Revision { get; set; } = "";

    [DataMember(Order = 4)]
    public string EffectiveUtc { get; set; } = "";

    [DataMember(Order = 5)]
    public List<MaterialProfile> Materials { get; set; } = new List<MaterialProfile>();

    [DataMember(Order = 6)]
    public List<BendProfileRow> BendRules { get; set; } = new List<BendProfileRow>();

    [DataMember(Order = 7)]
    public List<MachineCapabilityRow> Machines { get; set; } = new List<MachineCapabilityRow>();

    [DataMember(Order = 8)]
    public List<TonnageFormulaRow> TonnageFormulas { get; set; } = new List<TonnageFormulaRow>();

    [DataMember(Order = 9)]
    public List<FormingPropertiesRow> FormingProperties { get; set; } = new List<FormingPropertiesRow>();

    [DataMember(Order = 10)]
    public List<ThicknessRow> Thicknesses { get; set; } = new List<ThicknessRow>();

    [DataMember(Order = 11)]
    public List<PunchRow> Punches { get; set; } = new List<PunchRow>();

    [DataMember(Order = 12)]
    public List<DieRow> Dies { get; set; } = new List<DieRow>();

    [DataMember(Order = 13)]
    public List<MachineToolingRow> MachineTooling { get; set; } = new List<MachineToolingRow>();

    [DataMember(Order = 14)]
    public List<UnfoldRuleRow> UnfoldRules { get; set; } = new List<UnfoldRuleRow>();

    [DataMember(Order = 15)]
    public List<UnfoldTableRow> UnfoldTables { get; set; } = new List<UnfoldTableRow>();

    [DataMember(Order = 16)]
    public List<AchievableRadiusRow> AchievableRadius { get; set; } = new List<AchievableRadiusRow>();

    /// <summary>
    /// Runs before any member is read, so lists present in the input replace these empty ones.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context)
    {
        Materials = new List<MaterialProfile>();
        BendRules = new List<BendProfileRow>();
        Machines = new List<MachineCapabilityRow>();
        TonnageFormulas = new List<TonnageFormulaRow>();
        FormingProperties = new List<FormingPropertiesRow>();
        Thicknesses = new List<ThicknessRow>();
        Punches = new List<PunchRow>();
        Dies = new List<DieRow>();
        MachineTooling = new List<MachineToolingRow>();
        UnfoldRules = new List<UnfoldRuleRow>();
        UnfoldTables = new List<UnfoldTableRow>();
        AchievableRadius = new List<AchievableRadiusRow>();
    }
}

[DataContract]
public sealed class MaterialProfile
{
    [DataMember(Order = 1)]
    public string Id { get; set; } = "";

    [DataMember(Order = 2)]
    public string CanonicalName { get; set; } = "";

    [DataMember(Order = 3)]
    public List<string> Aliases { get; set; } = new List<string>();

    [DataMember(Order = 4)]
    public double DensityKgM3 { get; set; }

    [DataMember(Order = 5)]
    public double TensileMpa { get; set; }

    [DataMember(Order = 6)]
    public double YieldMpa { get; set; }

    /// <summary>
    /// Carries no DataMember, so it is not serialized. The getter joins Aliases with ", " and
    /// treats a null list as empty. The setter replaces Aliases with whatever
    /// MachineToolingRow.SplitIds returns for the text.
    /// </summary>
    public string AliasList
    {
        get { return string.Join(", ", Aliases ?? new List<string>()); }
        set { Aliases = MachineToolingRow.SplitIds(value); }
    }

    /// <summary>
    /// Without this, a missing Aliases element would leave the list null.
    /// </summary>
    [OnDeserializing]
    private void OnDeserializing(StreamingContext context)
    {
        Aliases = new List<string>();
    }
}
