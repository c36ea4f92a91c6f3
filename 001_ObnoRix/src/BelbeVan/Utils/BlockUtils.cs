/*
 * Builds a block definition from a set of geometries and places one instance of it in a Rhino
 * document. Each geometry is duplicated and shifted so that the anchor point becomes the
 * definition origin. The instance transform then translates it back, so the block lands where the
 * source geometry was. Helpers pick a free numbered block name, test whether geometry can be
 * baked, check that an instance's definition still exists, and return the bounding-box center of a
 * geometry list. The block name passed by reference is written back once a definition has been
 * found or created.
 */
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelbeVan.Utils
{
    public static class BlockUtils
    {

        public static List<Guid> CreateAndInsertBlockFromGeometries(RhinoDoc doc, IReadOnlyList<GeometryBase> geos, IReadOnlyList<ObjectAttributes> attrs, Point3d anchor, ref string blockName, bool replace)
        {
            var created = new List<Guid>();
            if (doc == null || geos == null || geos.Count == 0) return created;

            string bname = string.IsNullOrWhiteSpace(blockName) ? GetUniqueBlockName(doc) : blockName.Trim();

            // Definition geometry uses anchor-relative coordinates so instance xform can restore position.
            var toDef = Transform.Translation(-anchor.X, -anchor.Y, -anchor.Z);
            var defGeos = new List<GeometryBase>(geos.Count);
            var defAttrs = new List<ObjectAttributes>(geos.Count);
            for (int i = 0; i < geos.Count; i++)
            {
                // A single null or unbakeable item aborts the whole call before anything is added,
                // so an empty result signals failure.
                if (geos[i] == null || !IsBakeable(geos[i])) return created;

                var dg = geos[i].Duplicate();
                if (dg == null || !dg.Transform(toDef) || !dg.IsValid) return created;
                defGeos.Add(dg);
                // When attrs is null or shorter than geos, the missing entries get default
                // attributes.
                defAttrs.Add(attrs != null && i < attrs.Count
                    ? (attrs[i]?.Duplicate() ?? new ObjectAttributes())
                    : new ObjectAttributes());
            }

            var existing = doc.InstanceDefinitions.Find(bname);
            if (existing != null && replace)
            {
                if (!doc.InstanceDefinitions.ModifyGeometry(existing.Index, defGeos, defAttrs)) return created;
            }
            // If the name exists and replace is false, the existing definition is reused unchanged
            // and the new geometries are discarded.
            int idefIndex = existing?.Index ?? -1;
            if (idefIndex < 0)
            {
                // The base point is the origin because the definition geometry is already
                // anchor-relative.
                idefIndex = doc.InstanceDefinitions.Add(bname, "Auto-created", Point3d.Origin, defGeos, defAttrs);
                if (idefIndex < 0) return created;
            }

            // Place instance in the model so net translation to anchor is correct.
            var inst = Transform.Translation(anchor - Point3d.Origin);
            var id = doc.Objects.AddInstanceObject(idefIndex, inst);
            // A failed insert still leaves the definition in the document and still updates
            // blockName, but returns an empty list.
            if (id != Guid.Empty) created.Add(id);

            blockName = bname;
            return created;
        }

        internal static bool IsBakeable(GeometryBase geometry)
        {
            // A reference counts as bakeable from its id and transform alone; HasDefinition checks
            // whether the definition is still live.
            if (geometry is InstanceReferenceGeometry instance)
                return instance.ParentIdefId != Guid.Empty && instance.Xform.IsValid;
            return geometry.IsValid;
        }

        internal static bool HasDefinition(RhinoDoc doc, InstanceReferenceGeometry instance)
        {
            var definition = doc.InstanceDefinitions.FindId(instance.ParentIdefId);
            return definition != null && !definition.IsDeleted;
        }

        public static Point3d GetCentroid(IReadOnlyList<GeometryBase> geos)
        {
            var bbox = BoundingBox.Empty;

            // Invalid boxes are skipped; with an empty list or no valid box the result is the
            // origin.
            foreach (var g in geos)
            {
                var bb = g.GetBoundingBox(accurate: true);
                if (bb.IsValid) bbox.Union(bb);
            }

            return bbox.IsValid
                ? bbox.Center
                : Point3d.Origin;
        }

        public static string GetUniqueBlockName(RhinoDoc doc, string prefix = "BLOCK_", int pad = 3)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            // A negative pad means no zero-padding, because an empty format string gives plain
            // digits.
            if (pad < 0) pad = 0;

            // Prefix must be a literal; escape regex chars like '.'.
            var rx = new Regex("^" + System.Text.RegularExpressions.Regex.Escape(prefix) + @"(\d+)$");

            // Track the maximum numeric suffix seen
            int max = 0;

            // Enumerate all existing instance definitions once
            var defs = doc.InstanceDefinitions;
            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                if (d == null || d.IsDeleted) continue;

                var m = rx.Match(d.Name ?? string.Empty);
                if (!m.Success) continue;

                // Suffixes too large for int fail TryParse and are ignored. For example, BLOCK_007
                // and BLOCK_12 give max 12, so the name becomes BLOCK_013.
                if (int.TryParse(m.Groups[1].Value, out int n) && n > max)
                    max = n;
            }

            // Increment until we find an unused name (should be O(1) normally)
            string candidate;
            // Stepping continues until Find reports no definition by that name, which covers names
            // the scan skipped.
            do
            {
                max++;
                candidate = prefix + max.ToString(new string('0', pad));
            }
            while (defs.Find(candidate) != null);

            return candidate;
        }
    }
}
