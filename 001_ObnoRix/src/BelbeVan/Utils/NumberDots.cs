/*
 * Builds node labels from a prefix and numbers, collapses runs of numbers into compact range text,
 * finds a point inset from a rectangle's top-left corner, and adds text dots to the document. The
 * label helpers are pure string functions. Bake alone changes the document: it puts valid dots on
 * the named layer and in a new group inside one undo record, then returns the ids of the objects
 * it added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BelbeVan.Utils;

/// <summary>
/// Formats numbered-node labels and bakes number dots into the document.
/// </summary>
internal static class NumberDots
{
    public const string LayerName = "ObnoRix Dots";

    public static string Label(string? prefix, int number)
    {
        var n = number.ToString(CultureInfo.InvariantCulture);
        var p = (prefix ?? "").Trim();
        // A blank or null prefix yields just the number. For example, prefix " A " and number 7
        // give "A-7".
        return p.Length == 0 ? n : p + "-" + n;
    }

    public static string CellLabel(string? prefix, IReadOnlyCollection<int> numbers)
    {
        // Count includes duplicates, so {3,3} skips this branch and becomes "A: 3" through Ranges.
        if (numbers.Count == 1) return Label(prefix, numbers.First());
        var p = (prefix ?? "").Trim();
        var ranges = Ranges(numbers);
        return p.Length == 0 ? ranges : p + ": " + ranges;
    }

    public static string Ranges(IEnumerable<int> numbers)
    {
        // Sorting and removing duplicates first lets each run be found by adjacency. For example,
        // {5,3,4,9,4} becomes 3,4,5,9, which joins as "3-5, 9".
        var values = numbers.Distinct().OrderBy(n => n).ToList();
        var parts = new List<string>();
        for (var i = 0; i < values.Count;)
        {
            var end = i;
            while (end + 1 < values.Count && values[end + 1] == values[end] + 1) end++;
            parts.Add(end == i
                ? values[i].ToString(CultureInfo.InvariantCulture)
                : values[i].ToString(CultureInfo.InvariantCulture) + "-" + values[end].ToString(CultureInfo.InvariantCulture));
            i = end + 1;
        }
        return string.Join(", ", parts);
    }

    public static Point3d TopLeftInset(Point3d bottomLeft, Point3d bottomRight, Point3d topLeft, double inset)
    {
        // The inset moves right along the bottom edge and down along the left edge. For example,
        // topLeft (0,10), bottomLeft (0,0), bottomRight (4,0) and inset 1 give (1,9).
        var rightward = bottomRight - bottomLeft;
        var downward = bottomLeft - topLeft;
        rightward.Unitize();
        downward.Unitize();
        return topLeft + inset * rightward + inset * downward;
    }

    /// <summary>
    /// One undoable operation on the dedicated layer. All baked dots are
    /// placed in one new group.
    /// </summary>
    public static List<Guid> Bake(RhinoDoc doc, IReadOnlyList<TextDot> dots)
    {
        var ids = new List<Guid>();
        // An empty list returns before any undo record, layer or group is created.
        if (doc is null || dots.Count == 0) return ids;
        var undo = doc.BeginUndoRecord("ObnoRix Bake Dot");
        try
        {
            var layer = doc.Layers.FindByFullPath(LayerName, -1);
            if (layer < 0) layer = doc.Layers.Add(LayerName, System.Drawing.Color.Black);
            var group = doc.Groups.Add();
            foreach (var dot in dots)
            {
                if (dot is null || !dot.IsValid) continue;
                var atts = new ObjectAttributes();
                // If adding the layer or group failed, the index is negative and the dot keeps the
                // default attribute instead.
                if (layer >= 0) atts.LayerIndex = layer;
                if (group >= 0) atts.AddToGroup(group);
                var id = doc.Objects.AddTextDot(dot, atts);
                if (id != Guid.Empty) ids.Add(id);
            }
        }
        finally
        {
            // Ending the record in finally keeps the undo step balanced even if adding a dot
            // throws.
            if (undo != 0) doc.EndUndoRecord(undo);
        }
        doc.Views.Redraw();
        return ids;
    }
}
