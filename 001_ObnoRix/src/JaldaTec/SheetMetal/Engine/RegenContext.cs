using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;
using ToolCore.SheetMetal;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Mutable state shared by one regen pass: features write panels, bends and messages into State,
/// and the root is set through SetRoot.
/// </summary>
public sealed class RegenContext
{
    public SmPart Part { get; }
    public ManufacturingProfileDocument Profile { get; }
    public PbgState State { get; } = new();
    public double Tol { get; }
    public double Thickness => Part.Settings.Thickness;
    public string RootPanelId { get; private set; } = "";
    /// <summary>
    /// Stays empty with a world XY frame until a feature calls SetRoot; an empty id makes Run stop
    /// after bend computation.
    /// </summary>
    public Frame3 RootFrame { get; private set; } = Frame3.WorldXY;

    public RegenContext(SmPart part, ManufacturingProfileDocument profile, double tolerance = 1e-6)
    {
        Part = part;
        Profile = profile;
        Tol = tolerance;
    }

    public void SetRoot(string panelId, Frame3 frame)
    {
        RootPanelId = panelId;
        RootFrame = frame;
    }

    /// <summary>
    /// Edge tags are kept as a set, so marking the same edge twice has no further effect.
    /// </summary>
    public void MarkEdgeUsed(string tag) => _usedEdges.Add(tag);
    public bool IsEdgeUsed(string tag) => _usedEdges.Contains(tag);

    private readonly HashSet<string> _usedEdges = new();

    /// <summary>Bend command đang preview — fold up chỉ top-level bend trong tập này.</summary>
    public HashSet<string> UnfoldedBends { get; } = new();
    /// <summary>Solve phải reset về pose valid cho panel này (root / goal còn sống / neo trải-rời) — ≠ nóng.</summary>
    public string? UnfoldFixedPanelId { get; set; }

    /// <summary>Log message. <paramref name="featureId"/> rỗng = ảnh hưởng toàn part.</summary>
    public void Log(MessageLevel level, string code, string featureId, string text)
        => State.Messages.Add(new RegenMessage(level, code, featureId, text));
}
