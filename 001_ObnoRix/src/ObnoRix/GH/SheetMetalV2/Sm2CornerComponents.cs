/*
 * Grasshopper components that add corner features to a sheet-metal part: closing gaps between
 * flanges, rounding or chamfering outline vertices, corner reliefs and welded corners. Each solve
 * reads the part and the picked points. It regenerates the part as it stands and turns the picked
 * 3D points into the ids the feature stores: panel ids, 2D vertices or corner keys. It then
 * appends one feature to the part and regenerates again to report and output the result. The
 * shared base supplies the Part and Brep outputs, the point-to-corner-key lookup and that final
 * regenerate-and-output step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using ObnoRix.Helps;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Parametric.Geometry;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Nhãn góc ngoài SM2: tham chiếu điểm trên đầu bend → đỉnh 2D gần.</summary>
    public abstract class Sm2CornerComponent : Sm2Component
    {
        /// <summary>
        /// Every corner component sits in the ObnoRix / Sheet Metal tab, so subclasses pass only
        /// their name, nickname and description.
        /// </summary>
        protected Sm2CornerComponent(string name, string nick, string description)
            : base(name, nick, description, "ObnoRix", "Sheet Metal") { }

        /// <summary>
        /// Output index 0 is the part and index 1 the folded Brep; Output writes to these indices,
        /// and the welded-corner component appends a third output after calling this.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Maps each picked point to the nearest two-bend corner of the regenerated result and
        /// returns the corners' keys in first-seen order with duplicates dropped, so two points
        /// near one corner give one key. An empty point list gives an empty list. If any point
        /// finds no corner within the search radius, an error is raised and null is returned, and
        /// callers must then stop without adding a feature.
        /// </summary>
        protected List<string> CornerKeys(RegenResult res, SmPart part, IEnumerable<Point3d> pts)
        {
            var keys = new List<string>();
            // The search radius grows with the sheet but never drops below 20: with thickness 2
            // and inner radius 1 it is max(20, 20 + 4) = 24, while with thickness 0.5 and inner
            // radius 0.5 it stays at 20.
            double radius = Math.Max(20, 10 * part.Settings.Thickness + 4 * part.Settings.DefaultInnerRadius);
            foreach (var p in pts)
            {
                // The picked point is converted with Sm2.ToMm before the search, and the radius
                // above is used with that converted point as is.
                var corner = CornerTools.Nearest(res, RhinoConvert.ToVec3(p, Sm2.ToMm), radius);
                if (corner == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Điểm " + p + " không gần góc hai bend nào.");
                    // Returning null instead of a partial list keeps a feature from being built on
                    // only some of the picked corners.
                    return null;
                }
                var key = CornerTools.Key(corner);
                if (!keys.Contains(key)) keys.Add(key);
            }
            return keys;
        }

        /// <summary>
        /// Regenerates the part with the feature just added, posts the result's messages and always
        /// outputs the part. The folded Brep is set only when regeneration succeeded, so a failing
        /// feature still passes the part downstream with the Brep left empty.
        /// </summary>
        protected void Output(IGH_DataAccess da, SmPart part)
        {
            var res = Sm2.Regen(part);
            Sm2.Report(this, res, 8);
            da.SetData(0, new GH_Sm2Part(part));
            if (res.Ok) da.SetData(1, Sm2.Folded(this, res, part));
        }
    }

    /// <summary>Khép góc hở giữa hai flange: tham chiếu là điểm trên mặt flange cần kéo dài.</summary>
    public sealed class Sm2ClosedCornerComponent : Sm2CornerComponent
    {
        public Sm2ClosedCornerComponent()
            : base("Closed Corner", "SM2Close",
                "Khép góc hở giữa hai flange kề: điểm trên mặt flange cần kéo dài; flange khớp tự tìm. Butt / Overlap / Underlap.")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddPointParameter("Faces", "F", "Điểm trên mặt các flange cần kéo dài.", GH_ParamAccess.list);
            p.AddIntegerParameter("Type", "Ty", "0 Butt · 1 Overlap · 2 Underlap.", GH_ParamAccess.item, 1);
            Sm2.Named(p.GetParam(2), new[] { "Butt", "Overlap", "Underlap" });
            p.AddNumberParameter("Gap", "G", "Khe (đơn vị tài liệu).", GH_ParamAccess.item, 0.1);
            p.AddNumberParameter("Ratio", "R", "Overlap/Underlap: phần chiều dày flange kia bị phủ (0..1, 1 = tới mặt ngoài).", GH_ParamAccess.item, 1.0);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out SmPart part)) return;
            var pts = new List<Point3d>();
            int type = 1;
            double gap = 0.1, ratio = 1;
            // If the face point list cannot be read the solve stops with no output; the remaining
            // inputs keep their defaults when missing.
            if (!da.GetDataList(1, pts)) return;
            da.GetData(2, ref type);
            // Gap goes through Sm2.GetLen like the other length inputs, while Ratio is read as a
            // plain number because it is a fraction of the other flange's thickness.
            Sm2.GetLen(da, 3, ref gap);
            da.GetData(4, ref ratio);
            // Type is checked before the cast to ClosedCornerType, because casting an out-of-range
            // int to an enum does not fail in C#.
            if (type < 0 || type > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0..2.");
                return;
            }
            // The part is regenerated before the feature is added, so the points are located on
            // the current geometry.
            var res = Sm2.Regen(part);
            var panels = new List<string>();
            foreach (var p in pts)
            {
                // Face tolerance is Sm2.TolMm × 10 with a floor of 0.05: a TolMm of 0.001 gives
                // 0.05, and a TolMm of 0.01 gives 0.1.
                var hit = FaceLocator.AtPoint(res, false, p, Sm2.ToMm, part.Settings.Thickness,
                    Math.Max(0.05, Sm2.TolMm * 10));
                // Only panels that are the PanelB side of some bend count as flanges here. A point
                // on a panel that is never PanelB is rejected, and the whole solve stops at the
                // first bad point.
                if (hit == null || !res.State.Bends.Any(b => b.PanelB == hit.Value.Item1))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Điểm " + p + " không nằm trên mặt flange.");
                    return;
                }
                // Several points on one flange add its id once, and ids keep the order of their
                // first pick.
                if (!panels.Contains(hit.Value.Item1)) panels.Add(hit.Value.Item1);
            }
            part.Features.Add(new ClosedCornerFeature
            {
                ExtendPanelIds = panels,
                Type = (ClosedCornerType)type,
                Gap = gap,
                Ratio = ratio
            });
            Output(da, part);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2ClosedCornerComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100017");
    }

    /// <summary>Vê tròn/vát góc ngoài.</summary>
    public sealed class Sm2BreakCornerComponent : Sm2CornerComponent
    {
        public Sm2BreakCornerComponent()
            : base("Break Corner", "SM2Break",
                "Vê tròn/vát đỉnh biên một mặt. Corners trống = mọi đỉnh theo Scope (bỏ đỉnh nối vùng uốn).")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddPointParameter("Face", "F", "Điểm trên mặt.", GH_ParamAccess.item);
            p.AddPointParameter("Corners", "C", "Điểm gần các đỉnh (tuỳ chọn).", GH_ParamAccess.list);
            p.GetParam(2).Optional = true;
            p.AddIntegerParameter("Type", "Ty", "0 Fillet · 1 Chamfer.", GH_ParamAccess.item, 0);
            Sm2.Named(p.GetParam(3), new[] { "Fillet", "Chamfer" });
            p.AddNumberParameter("Size", "S", "Bán kính / khoảng vát (đơn vị tài liệu).", GH_ParamAccess.item, 5.0);
            p.AddIntegerParameter("Scope", "Sc", "0 All · 1 External · 2 Internal (khi không chọn đỉnh).", GH_ParamAccess.item, 0);
            Sm2.Named(p.GetParam(5), new[] { "All", "External", "Internal" });
        }

        /// <summary>
        /// Unlike the other corner components, this one works in one panel's 2D outline instead of
        /// with corner keys: the picked corner points are snapped to that panel's vertices.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out SmPart part)) return;
            var face = Point3d.Unset;
            var pts = new List<Point3d>();
            int type = 0, scope = 0;
            double size = 5;
            // Face is required while Corners is optional, so an empty corner list is valid and
            // leaves Points empty, with Scope stored alongside it.
            if (!da.GetData(1, ref face)) return;
            da.GetDataList(2, pts);
            da.GetData(3, ref type);
            Sm2.GetLen(da, 4, ref size);
            da.GetData(5, ref scope);
            // Both integers are range-checked before casting for the same reason as elsewhere: an
            // out-of-range int would cast to the enum without error.
            if (type < 0 || type > 1 || scope < 0 || scope > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type 0..1, Scope 0..2.");
                return;
            }
            var res = Sm2.Regen(part);
            var hit = FaceLocator.AtPoint(res, false, face, Sm2.ToMm, part.Settings.Thickness,
                Math.Max(0.05, Sm2.TolMm * 10));
            if (hit == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Face không nằm trên mặt phẳng nào.");
                return;
            }
            // hit.Value.Item1 is the panel id; FindPanel gives the panel whose outline and holes
            // are searched next.
            var panel = res.State.FindPanel(hit.Value.Item1);
            // Vertices of the outer outline and of every hole are flattened into one list, so a
            // corner point may also snap to a hole vertex.
            var outline = new[] { panel.Outline }.Concat(panel.Holes).SelectMany(l => l.Vertices.Select(v => v.Point)).ToList();
            var localPts = new List<Vec2>();
            foreach (var p in pts)
            {
                // Points that cannot be expressed in the panel's local frame are skipped silently
                // instead of failing the solve.
                var loc = FaceLocator.Local(res, false, panel.Id, p, Sm2.ToMm);
                if (loc == null) continue;
                // Each point snaps to the closest vertex by 2D distance. For example, a point at
                // (9.8, 0.3) with vertices (10, 0) and (0, 0) picks (10, 0), at a distance of
                // about 0.36. Two points that snap to the same vertex store it once.
                var nearest = outline.OrderBy(v => Vec2.Distance(v, loc.Value)).First();
                if (!localPts.Contains(nearest)) localPts.Add(nearest);
            }
            part.Features.Add(new BreakCornerFeature
            {
                PanelId = panel.Id,
                Points = localPts,
                Type = (BreakCornerType)type,
                Size = size,
                Scope = (CornerScope)scope
            });
            Output(da, part);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2BreakCornerComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100018");
    }

    /// <summary>Relief tại góc hai bend.</summary>
    public sealed class Sm2CornerReliefComponent : Sm2CornerComponent
    {
        public Sm2CornerReliefComponent()
            : base("Corner Relief", "SM2CRel",
                "Relief tại góc hai bend: Rectangular / Circular / Obround. Corners trống = mọi góc; Size 0 = tự động.")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddPointParameter("Corners", "C", "Điểm gần các góc (tuỳ chọn).", GH_ParamAccess.list);
            p.GetParam(1).Optional = true;
            p.AddIntegerParameter("Type", "Ty", "0 Rectangular · 1 Circular · 2 Obround.", GH_ParamAccess.item, 1);
            Sm2.Named(p.GetParam(2), new[] { "Rectangular", "Circular", "Obround" });
            p.AddNumberParameter("Size", "S", "Kích thước (đơn vị tài liệu); 0 = tự động.", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Centered", "Ce", "Tâm tại giao hai đường tâm vùng uốn.", GH_ParamAccess.item, true);
        }

        /// <summary>
        /// Type defaults to 1 (Circular) and Size to 0, and Corners may be left empty.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out SmPart part)) return;
            var pts = new List<Point3d>();
            int type = 1;
            double size = 0;
            bool centered = true;
            da.GetDataList(1, pts);
            da.GetData(2, ref type);
            Sm2.GetLen(da, 3, ref size);
            da.GetData(4, ref centered);
            if (type < 0 || type > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0..2.");
                return;
            }
            // Corner keys are found on the part as regenerated before this feature is added; a
            // null from CornerKeys means an error was already raised.
            var keys = CornerKeys(Sm2.Regen(part), part, pts);
            if (keys == null) return;
            part.Features.Add(new CornerReliefFeature
            {
                Corners = keys,
                Type = (CornerReliefType)type,
                Size = size,
                CenteredOnBendLines = centered
            });
            Output(da, part);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2CornerReliefComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100019");
    }

    /// <summary>Đường hàn góc trong.</summary>
    public sealed class Sm2WeldedCornerComponent : Sm2CornerComponent
    {
        public Sm2WeldedCornerComponent()
            : base("Welded Corner", "SM2Weld",
                "Đường hàn góc trong giữa hai flange kề (chỉ hình gập). Corners trống = mọi góc; Size 0 = bề dày.")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddPointParameter("Corners", "C", "Điểm gần các góc (tuỳ chọn).", GH_ParamAccess.list);
            p.GetParam(1).Optional = true;
            p.AddNumberParameter("Size", "S", "Cạnh mối hàn (đơn vị tài liệu); 0 = bề dày.", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            base.RegisterOutputParams(p);
            p.AddBrepParameter("Beads", "W", "Khối đường hàn.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Writes its outputs itself instead of calling Output, because it also emits weld beads at
        /// index 2. It regenerates twice: once to resolve corner keys and once with the new
        /// feature. When the second regeneration fails, the part is still output but neither the
        /// Brep nor the beads are set.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out SmPart part)) return;
            var pts = new List<Point3d>();
            double size = 0;
            da.GetDataList(1, pts);
            Sm2.GetLen(da, 2, ref size);
            var keys = CornerKeys(Sm2.Regen(part), part, pts);
            if (keys == null) return;
            part.Features.Add(new WeldedCornerFeature { Corners = keys, Size = size });
            var res = Sm2.Regen(part);
            Sm2.Report(this, res, 8);
            da.SetData(0, new GH_Sm2Part(part));
            if (!res.Ok) return;
            da.SetData(1, Sm2.Folded(this, res, part));
            da.SetDataList(2, res.WeldBeads.Select(w => SmBrepBuilder.WeldBead(w, Sm2.ToDoc, Sm2.Tol))
                .Where(b => b != null));
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2WeldedCornerComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100020");
    }
}
