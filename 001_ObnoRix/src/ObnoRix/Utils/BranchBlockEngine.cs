/*
 * Turns each branch of geometry into a Rhino block definition. Each branch's geometry is
 * validated, copied and moved so its anchor sits at the origin. It is then either written into a
 * live definition recorded for that branch path in the owned map, or added as a new definition
 * with a generated prefix_NNN name. A shared set of taken names and a running counter keep
 * generated names distinct across the call. Definitions added during the call are deleted if a
 * later step throws, and the caller gets one Result per branch, in branch order.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace ObnoRix.Utils;

internal static class BranchBlockEngine
{
    /// <summary>
    /// Upper bound on branches per call; Build rejects larger inputs before touching the document.
    /// </summary>
    public const int MaxBranches = 10_000;

    public static List<Result> Build(
        RhinoDoc document,
        IReadOnlyList<Branch> branches,
        string prefix,
        IReadOnlyDictionary<string, Owned> owned,
        Point3d? basePoint)
    {
        ArgumentNullException.ThrowIfNull(document);
        var normalizedPrefix = NormalizePrefix(prefix);
        if (branches is null || branches.Count == 0)
            throw new ArgumentException("Không có nhánh nào có geometry.");
        if (branches.Count > MaxBranches)
            throw new ArgumentException(FormattableString.Invariant(
                $"Số nhánh vượt giới hạn an toàn {MaxBranches:N0}."));

        // Every branch is checked before any document change, so one empty or invalid branch fails
        // the whole call with nothing written.
        foreach (var branch in branches)
        {
            if (branch.Geometry is null || branch.Geometry.Count == 0)
                throw new ArgumentException($"Nhánh {branch.Path} rỗng.");
            if (branch.Geometry.Any(g => g is null || !g.IsValid))
                throw new ArgumentException($"Nhánh {branch.Path} có geometry không hợp lệ.");
        }

        // Collects only definitions this tool made for the branches in this call that are still
        // live; their names count as taken only when already prefixed, since those keep them.
        var owned_ids = new HashSet<Guid>();
        foreach (var branch in branches)
            if (owned.TryGetValue(branch.Path, out var o) && Live(document, o.DefinitionId) is not null)
                owned_ids.Add(o.DefinitionId);

        // Case-insensitive, so "BLOCK_001" and "block_001" collide. With prefix BLOCK, an owned
        // definition named "Wall" is left out because it is renamed below, while an owned
        // "BLOCK_004" stays reserved.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in AllLive(document))
            if (!owned_ids.Contains(definition.Id) || HasPrefix(definition.Name, normalizedPrefix))
                taken.Add(definition.Name);

        var results = new List<Result>(branches.Count);
        var created = new List<int>();
        // The counter is shared by all branches and only increases, so generated names continue
        // from the last one issued in this call.
        var counter = 0;
        try
        {
            foreach (var branch in branches)
            {
                // A valid base point gives every branch the same anchor; otherwise each branch is
                // anchored at its own centroid.
                var anchor = basePoint is { IsValid: true } point
                    ? point
                    : BlockUtils.GetCentroid(branch.Geometry);
                // Moves the anchor to the origin, matching the Point3d.Origin base point used when
                // definitions are added.
                var translation = Transform.Translation(Point3d.Origin - anchor);

                var geometry = new List<GeometryBase>(branch.Geometry.Count);
                var attributes = new List<ObjectAttributes>(branch.Geometry.Count);
                foreach (var source in branch.Geometry)
                {
                    // Works on a duplicate so the caller's geometry is not moved.
                    var copy = source.Duplicate();
                    if (copy is null || !copy.Transform(translation) || !copy.IsValid)
                        throw new InvalidOperationException(
                            $"Nhánh {branch.Path}: không dời được geometry về gốc block.");
                    geometry.Add(copy);
                    // Every object in the definition is placed on the document's current layer at
                    // the time of the call.
                    attributes.Add(new ObjectAttributes { LayerIndex = document.Layers.CurrentLayerIndex });
                }

                var existing = owned.TryGetValue(branch.Path, out var ownership)
                    ? Live(document, ownership.DefinitionId) : null;

                if (existing is not null)
                {
                    // Updates the geometry in place, so the definition keeps its id and Result
                    // reports the existing id.
                    if (!document.InstanceDefinitions.ModifyGeometry(existing.Index, geometry, attributes))
                        throw new InvalidOperationException(
                            $"Nhánh {branch.Path}: Rhino từ chối cập nhật block '{existing.Name}'.");

                    var currentName = existing.Name;
                    var renamed = false;
                    // A rename happens only when the name is not already the prefix, an underscore
                    // and an integer.
                    if (!HasPrefix(currentName, normalizedPrefix))
                    {
                        var replacement = NextFreeName(normalizedPrefix, taken, ref counter);
                        if (!document.InstanceDefinitions.Modify(
                                existing.Index, replacement, existing.Description, true))
                            throw new InvalidOperationException(
                                $"Nhánh {branch.Path}: không đổi được tên block '{currentName}' thành '{replacement}'.");
                        // Releases the old name and reserves the new one so later branches cannot
                        // be given it.
                        taken.Remove(currentName);
                        currentName = replacement;
                        renamed = true;
                    }
                    taken.Add(currentName);
                    results.Add(new Result(branch.Path, currentName, existing.Id, anchor, false, renamed));
                }
                else
                {
                    var name = NextFreeName(normalizedPrefix, taken, ref counter);
                    var index = document.InstanceDefinitions.Add(
                        name, $"ObnoRix XBlock, nhánh {branch.Path}",
                        Point3d.Origin, geometry, attributes);
                    if (index < 0)
                        throw new InvalidOperationException(
                            $"Nhánh {branch.Path}: Rhino từ chối tạo block '{name}'.");
                    // Only added definitions are recorded here; the catch below does not revert
                    // geometry updates or renames of existing definitions.
                    created.Add(index);
                    taken.Add(name);
                    var definition = document.InstanceDefinitions[index];
                    results.Add(new Result(branch.Path, name, definition.Id, anchor, true, false));
                }
            }
        }
        catch
        {
            // Deletes each definition added in this call, then rethrows the original exception.
            foreach (var index in created)
                document.InstanceDefinitions.Delete(index, true, true);
            throw;
        }
        return results;
    }


    /// <summary>
    /// The counter is advanced before each try, so a counter of 0 first yields prefix_001. The
    /// format pads to three digits but allows more, so 1000 gives prefix_1000. The chosen name is
    /// not added to taken here; callers do that.
    /// </summary>
    public static string NextFreeName(string prefix, ISet<string> taken, ref int counter)
    {
        string name;
        do { counter++; name = $"{prefix}_{counter:000}"; }
        while (taken.Contains(name));
        return name;
    }

    /// <summary>
    /// Null, empty or whitespace falls back to BLOCK; anything else is trimmed. A sample prefix_001
    /// name is checked against Rhino's naming rules, so a bad prefix fails before any block is
    /// made.
    /// </summary>
    public static string NormalizePrefix(string? prefix)
    {
        var normalized = string.IsNullOrWhiteSpace(prefix) ? "BLOCK" : prefix.Trim();
        if (!ModelComponent.IsValidComponentName($"{normalized}_001"))
            throw new ArgumentException($"Name '{normalized}' không dùng làm tên block được: có ký tự Rhino không cho phép.");
        return normalized;
    }

    /// <summary>
    /// True for the prefix, an underscore, then text int.TryParse accepts. With prefix block,
    /// "BLOCK_012" matches and "BLOCK_A1" does not.
    /// </summary>
    private static bool HasPrefix(string name, string prefix)
        => name.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(name[(prefix.Length + 1)..], out _);

    /// <summary>
    /// Walks the table by index and skips null or deleted entries. It is lazy, so the table is read
    /// while the caller enumerates.
    /// </summary>
    internal static IEnumerable<InstanceDefinition> AllLive(RhinoDoc document)
    {
        var table = document.InstanceDefinitions;
        for (var i = 0; i < table.Count; i++)
        {
            var definition = table[i];
            if (definition is not null && !definition.IsDeleted) yield return definition;
        }
    }

    /// <summary>
    /// An empty id means no recorded definition. A definition that is found but deleted is treated
    /// as missing.
    /// </summary>
    private static InstanceDefinition? Live(RhinoDoc document, Guid id)
    {
        if (id == Guid.Empty) return null;
        var definition = document.InstanceDefinitions.FindId(id);
        return definition is null || definition.IsDeleted ? null : definition;
    }

    internal sealed record Branch(string Path, IReadOnlyList<GeometryBase> Geometry);
    internal sealed record Owned(Guid DefinitionId, Point3d Anchor);
    /// <summary>
    /// Created is true for a newly added definition; Renamed is true when an existing definition
    /// was given a new name.
    /// </summary>
    internal sealed record Result(
        string Path, string Name, Guid DefinitionId, Point3d Anchor, bool Created, bool Renamed);
}
