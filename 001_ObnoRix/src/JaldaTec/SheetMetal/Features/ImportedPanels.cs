/*
 * Data contracts for panels and bends read from CAD. ImportedPanel carries an outline, holes, a
 * source face number and optional marks. ImportedBend refers to its two panels by integer and
 * gives separate axis endpoints for side A and side B. Members marked EmitDefaultValue = false are
 * left out when they hold their default value.
 */
using System.Runtime.Serialization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Panel nhập từ CAD. Loop2 là data contract Kernel và giữ nguyên OUTER + INNER.</summary>
[DataContract(Name = "ImportedPanel", Namespace = "jaldatec")]
public sealed class ImportedPanel
{
    [DataMember(Order = 1)] public Loop2 Outline { get; set; } = new Loop2();
    [DataMember(Order = 2)] public List<Loop2> Holes { get; set; } = new List<Loop2>();
    /// <summary>
    /// Defaults to -1 here and in OnDeserializing.
    /// </summary>
    [DataMember(Order = 3)] public int SourceFace { get; set; } = -1;
    /// <summary>Các nhãn gấp đi kèm panel (mm).</summary>
    [DataMember(Order = 4, EmitDefaultValue = false)] public List<Loop2>? Marks { get; set; }

    /// <summary>
    /// DataContractSerializer runs no constructor or initializer, so this restores defaults; a
    /// stream without Outline or Holes then leaves empty values, not null. Marks is not reset and
    /// stays null when absent.
    /// </summary>
    [OnDeserializing]
    void OnDeserializing(StreamingContext _)
    {
        Outline = new Loop2();
        Holes = new List<Loop2>();
        SourceFace = -1;
    }
}

/// <summary>Khớp gấp nhập từ CAD.</summary>
[DataContract(Name = "ImportedBend", Namespace = "jaldatec")]
public sealed class ImportedBend
{
    /// <summary>
    /// Integer panel references, unlike the string panel ids used by Bend.
    /// </summary>
    [DataMember(Order = 1)] public int PanelA { get; set; }
    [DataMember(Order = 2)] public int PanelB { get; set; }
    [DataMember(Order = 3)] public Vec2 AxisAStart { get; set; }
    [DataMember(Order = 4)] public Vec2 AxisAEnd { get; set; }
    [DataMember(Order = 5)] public Vec2 AxisBStart { get; set; }
    [DataMember(Order = 6)] public Vec2 AxisBEnd { get; set; }
    [DataMember(Order = 7)] public double AngleDeg { get; set; }
    [DataMember(Order = 8)] public double InnerRadius { get; set; }
    [DataMember(Order = 9)] public BendDirection Direction { get; set; }
    [DataMember(Order = 10)] public bool FromSharpEdge { get; set; }
    /// <summary>
    /// When absent from the stream, this member keeps the enum's default value.
    /// </summary>
    [DataMember(Order = 11, EmitDefaultValue = false)] public BendKind Kind { get; set; }
    [DataMember(Order = 12, EmitDefaultValue = false)] public double? GeometricRadius { get; set; }
    [DataMember(Order = 13, EmitDefaultValue = false)] public JaldaTec.Kernel.Bending.BendAllowanceSpec? AllowanceOverride { get; set; }
    [DataMember(Order = 14, EmitDefaultValue = false)] public List<Loop2>? StripRegion { get; set; }
    [DataMember(Order = 15, EmitDefaultValue = false)] public double? EditedRadius { get; set; }
    [DataMember(Order = 16, EmitDefaultValue = false)] public List<Loop2>? StripLoops { get; set; }
}
