/*
 * Builds a Rhino block definition from loose geometry and places one instance of it at an anchor
 * point. Each geometry is checked with IsBakeable, duplicated and shifted so the anchor becomes
 * the definition origin. The shifted copies then either replace an existing definition's geometry
 * or form a new definition. The instance is translated back to the anchor. When no block name is
 * given, one is generated by scanning existing definitions for a prefix followed by a number and
 * counting upward.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObnoRix.Utils
{
    public static class BlockUtils
    {
        public static List<Guid> CreateAndInsertBlockFromGeometries(
            RhinoDoc doc,
            IReadOnlyList<GeometryBase> geos,
            IReadOnlyList<ObjectAttributes> attrs,
            Point3d anchor,
            ref string blockName,
            bool replace,
            ObjectAttributes instanceAttributes = null)
        {
            var instanceIds = new List<Guid>();

            if (doc == null || geos == null || geos.Count == 0)
                return instanceIds;

            string target = string.IsNullOrWhiteSpace(blockName)
                ? GetUniqueBlockName(doc)
                : blockName.Trim();

            // Local Transform
            Transform toLocal = Transform.Translation(-anchor.X, -anchor.Y, -anchor.Z);

            var localGeometry = new List<GeometryBase>(geos.Count);
            var localAttrs = new List<ObjectAttributes>(geos.Count);

            for (int i = 0; i < geos.Count; i++)
            {
                // Any null or unbakeable item aborts the whole call with an empty list, before the
                // document is changed.
                if (geos[i] == null || !IsBakeable(geos[i]))
                    return instanceIds;

                var duplicate = geos[i].Duplicate();
                // Working on a duplicate leaves the caller's geometry where it was; a failed
                // transform also aborts the call.
                if (duplicate == null || !duplicate.Transform(toLocal) || !duplicate.IsValid)
                    return instanceIds;

                localGeometry.Add(duplicate);
                // Attributes are matched by index, and missing or null entries get fresh defaults,
                // so both lists stay the same length.
                localAttrs.Add(attrs != null && i < attrs.Count
                    ? attrs[i]?.Duplicate() ?? new ObjectAttributes()
                    : new ObjectAttributes());
            }

            var definition = doc.InstanceDefinitions.Find(target);
            // If the definition exists and replace is false, it is reused unchanged and only a new
            // instance is added.
            if (definition != null && replace)
            {
                if (!doc.InstanceDefinitions.ModifyGeometry(definition.Index, localGeometry, localAttrs))
                    return instanceIds;
            }

            int id = definition?.Index ?? -1;
            if (id < 0)
            {
                // The base point is the origin to match the toLocal shift. With anchor (10,5,0), a
                // point at (12,5,0) is stored at (2,0,0), and toTarget moves it back.
                id = doc.InstanceDefinitions.Add(target, "Auto-created",
                    Point3d.Origin, localGeometry, localAttrs);
                if (id < 0)
                    return instanceIds;
            }

            Transform toTarget = Transform.Translation(anchor - Point3d.Origin);
            // Explicit instance attributes win; otherwise the first geometry's attributes are
            // used.
            var az = instanceAttributes ?? (attrs != null && attrs.Count > 0 ? attrs[0] : null);

            Guid instId = az != null
                ? doc.Objects.AddInstanceObject(id, toTarget, az.Duplicate())
                : doc.Objects.AddInstanceObject(id, toTarget);

            if (instId != Guid.Empty)
                instanceIds.Add(instId);

            // Early returns leave the caller's name untouched; from here it holds the name
            // actually used.
            blockName = target;
            return instanceIds;
        }

        internal static bool IsBakeable(GeometryBase geometry)
        {
            // Only the parent id and transform are checked here; whether that definition still
            // exists is left to HasDefinition.
            if (geometry is InstanceReferenceGeometry reference)
                return reference.ParentIdefId != Guid.Empty && reference.Xform.IsValid;

            return geometry.IsValid;
        }

        internal static bool HasDefinition(RhinoDoc doc, InstanceReferenceGeometry instance)
        {
            var definition = (doc.InstanceDefinitions as CommonComponentTable<InstanceDefinition>).FindId(instance.ParentIdefId);
            // A definition that is found but marked deleted counts as missing.
            return definition != null && !definition.IsDeleted;
        }

        public static Point3d GetCentroid(IReadOnlyList<GeometryBase> geos)
        {
            var box = BoundingBox.Empty;
            foreach (var g in geos)
            {
                // Invalid boxes are skipped; with none valid or an empty list, the result is the
                // origin.
                var bb = g.GetBoundingBox(true);
                if (bb.IsValid)
                    box.Union(bb);
            }
            return box.IsValid ? box.Center : Point3d.Origin;
        }


        /// <summary>Returns the next free, unique block name based on a prefix and zero-padding.</summary>  
        public static string GetUniqueBlockName(RhinoDoc doc, string prefix = "BLOCK_", int pad = 3)  
        {
            return GetUniqueBlockNames(doc, prefix, pad, 1)[0];
        }

        /// <summary>Returns one or more free, unique block names that do not collide with the current document.</summary>
        public static List<string> GetUniqueBlockNames(RhinoDoc doc, string prefix, int pad, int count)  
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (pad < 0) pad = 0;

            // Only the prefix followed by digits alone matches: "BLOCK_007" yields 7, while
            // "BLOCK_7a" is ignored.
            var regex = new Regex($"^{Regex.Escape(prefix)}(\\d+)$");
            int max = 0;
            var defs = doc.InstanceDefinitions;

            for (int i = 0; i < defs.Count; i++)
            {
                var d = defs[i];
                if (d == null || d.IsDeleted) continue;
                string name = d.Name ?? string.Empty;
                var m = regex.Match(name);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int n))
                    if (n > max) max = n;
            }

            // Padding is a minimum width: with pad 3, 7 becomes "007" and 1234 stays "1234".
            string fmt = new string('0', pad);
            var names = new List<string>(Math.Max(0, count));
            // Numbering continues past the highest existing number; with BLOCK_001 and BLOCK_004
            // present, the first name is BLOCK_005. Taken candidates are skipped, and a count of
            // zero or less returns an empty list.
            while (names.Count < count)
            {
                max++;
                string candidate = prefix + max.ToString(fmt);
                if (defs.Find(candidate) == null)
                {
                    names.Add(candidate);
                }
            }
            return names;
        }
    }
}
