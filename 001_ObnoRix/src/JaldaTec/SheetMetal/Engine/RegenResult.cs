using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>Kết quả regen: state, pose gấp, flat/cutlist và log theo-feature.</summary>
public sealed class RegenResult
{
    /// <summary>Trạng thái của mỗi feature theo id.</summary>
    public Dictionary<string, FeatureStatus> FeatureStatus { get; } = new();
    /// <summary>
    /// Id of the panel the pose is solved from, with RootFrame as its frame. It starts as an empty
    /// string until set.
    /// </summary>
    public string RootPanelId { get; set; } = "";
    /// <summary>Id các bend được trải.</summary>
    public List<string> UnfoldedBends { get; } = new();
    /// <summary>Các đường hàn.</summary>
    public List<WeldBead> WeldBeads { get; } = new();
    /// <summary>Các gân tăng cứng.</summary>
    public List<GussetSolid> Gussets { get; } = new();
    /// <summary>State sau regen.</summary>
    public PbgState State { get; }
    public Frame3 RootFrame { get; set; }
    /// <summary>
    /// These stay null until the regen step that produces them has run.
    /// </summary>
    public PoseSolver.Result? Folded { get; set; }
    public FlatPattern? Flat { get; set; }
    public CutListProps? CutList { get; set; }

    /// <summary>
    /// Messages and Ok read straight from State, so they always match the state that was passed in
    /// and never hold a separate copy.
    /// </summary>
    public IReadOnlyList<RegenMessage> Messages => State.Messages;
    public bool Ok => !State.HasErrors;

    public RegenResult(PbgState state)
    {
        State = state;
    }
}
