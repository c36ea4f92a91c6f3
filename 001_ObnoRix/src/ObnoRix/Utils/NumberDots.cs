/*
 * Builds text labels for numbered cells and adds them to a Rhino document as text dots. Label
 * joins a trimmed prefix and one number, and CellLabel falls back to Label for a single number or
 * compresses several into runs through Ranges. Bake places dots the caller has already positioned
 * onto one shared layer and a new group, inside a single undo record, and returns the new object
 * ids.
 */
using System;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ObnoRix.Utils
{
    internal static class NumberDots
    {
        public const string LayerName = "ObnoRix Dots";

        /// <summary>
        /// Example: prefix " A " and 7 give "A-7", while a null or blank prefix gives just "7".
        /// </summary>
        public static string Label(string prefix, int number)
        {
            string num = number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string p = (prefix ?? "").Trim();
            return p.Length == 0 ? num : p + "-" + num;
        }

        public static string CellLabel(string prefix, System.Collections.Generic.IReadOnlyCollection<int> numbers)
        {
            // Several numbers use a colon instead, e.g. prefix "A" with {3,4,5,9} gives "A: 3-5,
            // 9"; an empty collection gives "A: ".
            if (numbers.Count == 1) return Label(prefix, numbers.First());
            string p = (prefix ?? "").Trim();
            string rng = Ranges(numbers);
            return p.Length == 0 ? rng : p + ": " + rng;
        }

        public static string Ranges(System.Collections.Generic.IEnumerable<int> numbers)
        {
            // Duplicates are dropped and values sorted ascending, so {5,3,4,4,9} produces the same
            // runs as {3,4,5,9}.
            var list = numbers.Distinct().OrderBy(n => n).ToList();
            var parts = new System.Collections.Generic.List<string>();
            int i = 0;
            while (i < list.Count)
            {
                // j advances while the next value is exactly one higher, so list[i]..list[j] is a
                // maximal consecutive run.
                int j = i;
                while (j + 1 < list.Count && list[j + 1] == list[j] + 1) j++;
                parts.Add(j == i
                    ? list[i].ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : list[i].ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + list[j].ToString(System.Globalization.CultureInfo.InvariantCulture));
                i = j + 1;
            }
            return string.Join(", ", parts);
        }

        // The cell's top-left corner, moved `inset` along the direction of the
        // bottom edge and `inset` along the direction from the top-left toward
        // the bottom-left corner, i.e. diagonally toward the cell centre.
        public static Point3d TopLeftInset(Point3d bottomLeft, Point3d bottomRight, Point3d topLeft, double inset)
        {
            var right = bottomRight - bottomLeft; right.Unitize();
            var up = bottomLeft - topLeft;        up.Unitize();
            return topLeft + inset * right + inset * up;
        }

        // Add each dot to the "ObnoRix Dots" layer (created black if missing),
        // grouped together, all in one undo record. Caller supplies the dots
        // already positioned.
        public static System.Collections.Generic.List<System.Guid> Bake(
            RhinoDoc doc, System.Collections.Generic.IReadOnlyList<TextDot> dots)
        {
            var ids = new System.Collections.Generic.List<System.Guid>();
            // Returns before opening an undo record or redrawing.
            if (doc == null || dots.Count == 0) return ids;
            uint undo = doc.BeginUndoRecord("ObnoRix Bake Dot");
            try
            {
                // -1 signals that no layer has this path, which triggers creating it.
                int layerIndex = doc.Layers.FindByFullPath(LayerName, -1);
                if (layerIndex < 0) layerIndex = doc.Layers.Add(LayerName, Color.Black);

                int groupIndex = doc.Groups.Add();

                foreach (var dot in dots)
                {
                    // Skipped dots mean the returned ids can be fewer than the input dots.
                    if (dot == null || !dot.IsValid) continue;
                    var attr = new ObjectAttributes();
                    if (layerIndex >= 0) attr.LayerIndex = layerIndex;
                    if (groupIndex >= 0) attr.AddToGroup(groupIndex);
                    Guid id = doc.Objects.AddTextDot(dot, attr);
                    if (id != Guid.Empty) ids.Add(id);
                }
            }
            finally
            {
                // Closing in finally keeps the undo record balanced even if adding an object
                // throws.
                if (undo != 0) doc.EndUndoRecord(undo);
            }
            doc.Views.Redraw();
            return ids;
        }
    }
}
