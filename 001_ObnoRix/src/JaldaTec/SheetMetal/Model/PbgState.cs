/*
 * Holds the outcome of a sheet-metal regeneration: its panels, bends, weld bead specs and
 * messages, with lookups that find a panel by id, the panel and vertex carrying an edge tag, and
 * whether any error was reported.
 */
using JaldaTec.Kernel.Geometry;

namespace JaldaTec.SheetMetal.Model;

public sealed class RegenMessage
{
    public RegenMessage(MessageLevel level, string code, string featureId, string text)
    {
        Level = level;
        Code = code;
        FeatureId = featureId;
        Text = text;
    }

    public MessageLevel Level { get; }
    public string Code { get; }
    public string FeatureId { get; }
    public string Text { get; }

    public override string ToString() => $"{Level} {Code} [{FeatureId}] {Text}";
}

public sealed class PbgState
{
    public List<Panel> Panels { get; } = new();
    public List<Bend> Bends { get; } = new();
    public List<RegenMessage> Messages { get; } = new();
    public List<WeldBeadSpec> WeldBeads { get; } = new();

    public HashSet<string> NoEffect { get; } = new();

    /// <summary>
    /// Ordinal, case-sensitive id match; returns the first match, or null if no panel has that id.
    /// </summary>
    public Panel? FindPanel(string id) => Panels.FirstOrDefault(p => p.Id == id);

    public bool HasErrors => Messages.Any(m => m.Level == MessageLevel.Error);

    /// <summary>Tag cạnh → Panel + chỉ số đỉnh.</summary>
    public (Panel Panel, int Index)? FindEdge(string tag)
    {
        // Panels are scanned in list order, so the first outline holding the tag wins; a negative
        // index is taken as not found, and null means no panel has the tag.
        foreach (var p in Panels)
        {
            int i = p.Outline.IndexOfTag(tag);
            if (i >= 0) return (p, i);
        }
        return null;
    }
}
