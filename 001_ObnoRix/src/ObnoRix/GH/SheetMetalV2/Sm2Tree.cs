/*
 * Resolves user input to feature Ids and bend Ids of a part for several components. On failure
 * each method posts a warning on the calling component and returns null, so callers can simply
 * return when they get null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using JaldaTec.Parametric.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    internal static class Sm2Tree
    {
        /// <summary>Nhận Id (dotted name), số thứ tự (1…n) hoặc tên feature; lỗi thì báo message rồi trả null.</summary>
        public static string FeatureId(GH_Component c, SmPart part, string text)
        {
            var t = (text ?? "").Trim();
            if (t.Length == 0) return null;
            // A whole number from 1 to Count is tried first, so "2" always means Features[1] even
            // if some feature's Id or name is "2". Numbers outside that range fall through to Id
            // and name matching.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ix) && ix >= 1 && ix <= part.Features.Count)
                return part.Features[ix - 1].Id;
            // An exact Id match wins over a case-insensitive name match, and the first match of
            // each kind is used.
            var f = part.Features.FirstOrDefault(x => x.Id == t) ?? part.Features.FirstOrDefault(x => string.Equals(x.Name, t, StringComparison.OrdinalIgnoreCase));
            if (f != null) return f.Id;
            c.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không tìm thấy feature '" + t + "' (Id, tên hoặc số thứ tự 1–" + part.Features.Count + ").");
            return null;
        }

        /// <summary>Bend Id từ điểm trên vùng uốn hoặc Id trực tiếp; lỗi thì báo rồi trả null.</summary>
        public static List<string> BendIds(GH_Component c, SmPart part, RegenResult res, IEnumerable<IGH_Goo> items)
        {
            var ids = new List<string>();
            // This is the same max(0.05, TolMm × 10) search distance that the flange Reset points
            // use.
            var tol = Math.Max(0.05, Sm2.TolMm * 10.0);
            foreach (var it in items)
            {
                string id = null;
                // Non-blank strings are trimmed and used as Ids, points are resolved with
                // BendLocator, and any other item leaves id null.
                if (it is GH_String s && !string.IsNullOrWhiteSpace(s.Value)) id = s.Value.Trim();
                else if (it is GH_Point pt) id = BendLocator.At(res, RhinoConvert.ToVec3(pt.Value, Sm2.ToMm), part.Settings.Thickness, tol);
                // Every Id must exist in the regenerated bends, and one bad item rejects the whole
                // list.
                if (id == null || !res.State.Bends.Any(b => b.Id == id))
                { c.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không tìm thấy bend ở " + it + " (điểm trên vùng uốn hoặc Id bend)."); return null; }
                // Duplicates are dropped while the first-seen order is kept; an empty input
                // returns an empty list, not null.
                if (!ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }
    }
}
