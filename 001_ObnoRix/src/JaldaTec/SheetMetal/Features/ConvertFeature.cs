/*
 * Unfold and Fold change which bends count as flattened by editing state shared through
 * RegenContext: the UnfoldedBends set and UnfoldFixedPanelId. Both turn requested bend ids into a
 * checked, duplicate-free list through UnfoldFeature.Resolve. Fold needs an earlier Unfold in the
 * same regeneration to have left at least one bend unfolded, or it throws SM-E242.
 */
using System.Linq;
using System.Runtime.Serialization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Unfold và Fold.</summary>
[DataContract(Name = "Unfold", Namespace = "jaldatec")]
public sealed class UnfoldFeature : SmFeature
{
    public override string TypeName => "Unfold";

    /// <summary>Rỗng ⇒ mọi bend hiện có.</summary>
    [DataMember(Order = 10)] public System.Collections.Generic.List<string> BendIds { get; set; } = new();

    /// <summary>Rỗng ⇒ không đổi mặt cố định.</summary>
    [DataMember(Order = 11, EmitDefaultValue = false)] public string? FixedPanelId { get; set; }

    /// <summary>
    /// An empty BendIds yields no bend references, since "all bends" names none; the fixed panel is
    /// added only when one is set.
    /// </summary>
    public override System.Collections.Generic.IEnumerable<string> References()
        => string.IsNullOrEmpty(FixedPanelId) ? BendIds : BendIds.Concat(new[] { FixedPanelId });

    public override void Apply(RegenContext ctx)
    {
        // The fixed panel is checked before any bend is marked, so a missing panel leaves the
        // context unchanged.
        if (!string.IsNullOrEmpty(FixedPanelId) && ctx.State.FindPanel(FixedPanelId) == null)
            throw Error("SM-E010", $"Không tìm thấy mặt cố định '{FixedPanelId}'.");

        var resolved = Resolve(ctx, BendIds);
        if (resolved.Count == 0)
            throw Error("SM-E240", "Chi tiết chưa có bend nào để unfold.");
        // When Add reports that the bend is already present, this is a warning rather than an
        // error, and the rest of the list is still applied.
        foreach (var id in resolved)
            if (!ctx.UnfoldedBends.Add(id))
                ctx.Log(MessageLevel.Warning, "SM-W241", Id, $"Bend {id} đã ở trạng thái unfold.");

        // An empty FixedPanelId keeps whatever fixed panel an earlier Unfold set.
        if (!string.IsNullOrEmpty(FixedPanelId))
            ctx.UnfoldFixedPanelId = FixedPanelId;
    }

    /// <summary>
    /// An empty request means every bend in the current state. Otherwise the first unknown id
    /// throws SM-E010, and duplicates are dropped in first-seen order, so ["b2","b1","b2"] gives
    /// ["b2","b1"].
    /// </summary>
    internal static System.Collections.Generic.List<string> Resolve(RegenContext ctx, System.Collections.Generic.List<string> requested)
    {
        if (requested.Count == 0) return ctx.State.Bends.Select(b => b.Id).ToList();
        foreach (var id in requested)
            if (!ctx.State.Bends.Any(b => b.Id == id))
                throw new SmFeatureException("SM-E010", $"Không tìm thấy bend '{id}' (tham chiếu mất).");
        return requested.Distinct().ToList();
    }
}

[DataContract(Name = "Fold", Namespace = "jaldatec")]
public sealed class FoldFeature : SmFeature
{
    public override string TypeName => "Fold";

    [DataMember(Order = 10)] public System.Collections.Generic.List<string> BendIds { get; set; } = new(); // rỗng ⇒ mọi bend

    public override System.Collections.Generic.IEnumerable<string> References() => BendIds;

    public override void Apply(RegenContext ctx)
    {
        if (ctx.UnfoldedBends.Count == 0)
            throw Error("SM-E242", "Không có bend nào đang unfold để fold lại.");

        // The set is copied with ToList so the loop can remove from it. Explicit ids must still
        // exist in the state, while existing bends that are not unfolded only log a warning.
        var target = BendIds.Count == 0 ? ctx.UnfoldedBends.ToList() : UnfoldFeature.Resolve(ctx, BendIds);
        foreach (var id in target)
            if (!ctx.UnfoldedBends.Remove(id))
                ctx.Log(MessageLevel.Warning, "SM-W241", Id, $"Bend {id} không ở trạng thái unfold.");

        if (ctx.UnfoldedBends.Count == 0)
            ctx.UnfoldFixedPanelId = null;
    }
}
