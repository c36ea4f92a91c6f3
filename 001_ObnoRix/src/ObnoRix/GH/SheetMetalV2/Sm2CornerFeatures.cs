/*
 * Adds corner-type features to an SM2 part from Grasshopper inputs: gussets across bends, tabs
 * with matching slots, and patterns that repeat existing features. The gusset and tab/slot solves
 * first regenerate the part and locate the picked points on its folded geometry. A gusset point
 * only counts if it lies on a bend, and a slot point only counts if it lies on a flat face of the
 * current model. The pattern solve reads no geometry; it only resolves source features by position
 * or Id. Each solve appends its feature(s) to part.Features and then passes the part to the base
 * class's Output.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Parametric.Geometry;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Gân tăng cứng qua vùng uốn. LegA/LegB tính từ virtual-sharp trong.</summary>
    public sealed class Sm2GussetComponent : Sm2CornerComponent
    {
        public Sm2GussetComponent()
            : base("Gusset", "SM2Gus", "Gân tăng cứng qua vùng uốn tại các điểm bấm trên vùng uốn. LegA/LegB tính từ virtual sharp trong.") { }
        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2GussetComponent");
        public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100025");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddPointParameter("Points", "Pt", "Điểm trên vùng uốn (vị trí gân).", GH_ParamAccess.list);
            p.AddNumberParameter("LegA", "La", "Chân gân dọc mặt panel A tính từ đỉnh góc trong (đơn vị tài liệu).", GH_ParamAccess.item, 10);
            p.AddNumberParameter("LegB", "Lb", "Chân gân dọc mặt panel B tính từ đỉnh góc trong (đơn vị tài liệu).", GH_ParamAccess.item, 10);
            p.AddNumberParameter("Width", "W", "Bề dày gân theo trục uốn (đơn vị tài liệu).", GH_ParamAccess.item, 5);
            p.AddBooleanParameter("Rounded", "R", "True = gân tròn (flat obround); False = gân phẳng.", GH_ParamAccess.item, false);
            p.AddNumberParameter("EdgeFillet", "F",
                "Gân phẳng: bán kính vê cạnh ngoài (đơn vị tài liệu, < W/2).", GH_ParamAccess.item, 0.0);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var pts = new List<Point3d>();
            // These locals start at the registered defaults and change only when the matching read
            // succeeds.
            var legA = 10.0; var legB = 10.0; var width = 5.0; var rounded = false; var fillet = 0.0;
            // If the point list cannot be read, the solve stops before any feature is added.
            if (!da.GetDataList(1, pts)) return;
            Sm2.GetLen(da, 2, ref legA); Sm2.GetLen(da, 3, ref legB); Sm2.GetLen(da, 4, ref width);
            da.GetData(5, ref rounded); Sm2.GetLen(da, 6, ref fillet);
            // The part is regenerated once, before any new gusset exists, and every point is
            // located against this same result.
            var r = Sm2.Regen(part);

            // Mỗi bend ⇒ một GussetFeature; các điểm được gom theo BendId.
            var byBend = new Dictionary<string, List<double>>();
            foreach (var p3 in pts)
            {
                var p = RhinoConvert.ToVec3(p3, Sm2.ToMm);
                // The search tolerance is ten times the document tolerance in mm, with a floor of
                // 0.05 mm. With TolMm = 0.001 the product 0.01 is raised to 0.05, while TolMm =
                // 0.01 gives 0.1.
                var bendId = BendLocator.At(r, p, part.Settings.Thickness, Math.Max(0.05, Sm2.TolMm * 10.0));
                var pose = r.Folded?.Bends.FirstOrDefault(x => x.BendId == bendId);
                var bend = r.State.Bends.FirstOrDefault(x => x.Id == bendId);
                // A point is rejected if no bend is found, if the folded view has no pose for that
                // bend (Folded may be null), or if the bend state is missing. One bad point aborts
                // the whole solve, and because features are added only after the loop, the part
                // gets no gussets at all.
                if (bendId == null || pose == null || bend == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Điểm {p3} không nằm trên vùng uốn.");
                    return;
                }
                if (!byBend.TryGetValue(bendId, out var xs)) byBend[bendId] = xs = new List<double>();
                // The picked point is mapped into the bend's strip coordinates using that bend's
                // allowance. Only the X component is kept, as the gusset position along the bend.
                var strip = pose.StripOf(p, bend.AllowanceMm);
                xs.Add(strip.X);
            }
            // One GussetFeature is created per distinct bend, carrying all positions collected for
            // it in input order. The same legs, width and shape apply to every bend. EdgeFillet is
            // forced to 0 for rounded gussets, so the fillet input only affects flat ones.
            foreach (var (bendId, xs) in byBend)
                part.Features.Add(new GussetFeature
                {
                    BendId = bendId,
                    Positions = xs,
                    LegA = legA, LegB = legB, Width = width,
                    Rounded = rounded, EdgeFillet = rounded ? 0.0 : fillet
                });
            Output(da, part);
        }
    }

    /// <summary>
    /// Tab và slot. Slot tự cắt trên mặt nhận (SF = điểm chọn trên mặt nhận)
    /// tại hình chiếu tab.
    /// </summary>
    public sealed class Sm2TabSlotComponent : Sm2CornerComponent
    {
        public Sm2TabSlotComponent()
            : base("Tab and Slot", "SM2Tab", "Tab trên một cạnh, slot tự cắt trên mặt nhận (cùng chi tiết) tại hình chiếu tab, có khe hở.") { }
        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2TabSlotComponent");
        public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100026");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddGenericParameter("Edge", "E", "Cạnh làm tab (nhãn, điểm hoặc curve).", GH_ParamAccess.item);
            p.AddPointParameter("Slot face", "SF", "Điểm trên mặt nhận slot.", GH_ParamAccess.item);
            p.AddIntegerParameter("Count", "N", "Số tab.", GH_ParamAccess.item, 2);
            p.AddNumberParameter("Tab width", "W", "Bề rộng mỗi tab dọc cạnh (đơn vị tài liệu).", GH_ParamAccess.item, 10);
            p.AddNumberParameter("Tab length", "L", "Đơn vị tài liệu; 0 = bề dày.", GH_ParamAccess.item, 0);
            p.AddNumberParameter("Offsets", "O", "Lùi hai đầu cạnh (đơn vị tài liệu).", GH_ParamAccess.item, 10);
            p.AddNumberParameter("Clearance", "C", "Khe hở slot (đơn vị tài liệu, cả dài và rộng).", GH_ParamAccess.item, 0.1);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            IGH_Goo? raw = null; var slotPt = Point3d.Unset; var count = 2;
            var w = 10.0; var len = 0.0; var off = 10.0; var cl = 0.1;
            da.GetData(1, ref raw);
            // The slot point is required; without it nothing is added.
            if (!da.GetData(2, ref slotPt)) return;
            da.GetData(3, ref count);
            Sm2.GetLen(da, 4, ref w); Sm2.GetLen(da, 5, ref len); Sm2.GetLen(da, 6, ref off); Sm2.GetLen(da, 7, ref cl);
            // Sm2.EdgeTag resolves the raw edge input against this part; the read result at input
            // 1 is not checked, and a null tag ends the solve without adding a feature.
            var edge = Sm2.EdgeTag(this, raw, part);
            if (edge == null) return;

            // The slot panel is found on the folded view, using the same tolerance rule as
            // Gusset: ten times the document tolerance, at least 0.05 mm.
            var anchor = FaceLocator.AtPoint(Sm2.Regen(part), showFlat: false, slotPt, Sm2.ToMm, part.Settings.Thickness, Math.Max(0.05, Sm2.TolMm * 10.0));
            if (anchor == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Slot face không nằm trên mặt phẳng nào.");
                return;
            }
            // The located face's panel id becomes SlotPanelId. One offset value is used for both
            // edge ends, and one clearance for both slot length and width. Count and the sizes are
            // passed on without range checks here.
            part.Features.Add(new TabSlotFeature
            {
                EdgeTag = edge, SlotPanelId = anchor.Value.Item1, Count = count,
                TabWidth = w, TabLength = len, StartOffset = off, EndOffset = off,
                SlotClearanceLength = cl, SlotClearanceWidth = cl
            });
            Output(da, part);
        }
    }

    /// <summary>Pattern: LINEAR (vector+spacing), CIRCULAR (plane origin+Z axis+angle), MIRROR (plane).</summary>
    public sealed class Sm2PatternComponent : Sm2CornerComponent
    {
        public Sm2PatternComponent()
            : base("Pattern", "SM2Pat", "Nhân bản feature: Kind 0 Linear (Vector, Spacing, Count), 1 Circular (Plane.Origin + Plane.Z làm trục, Angle, Count), 2 Mirror (Plane = mặt đối xứng). Sources = Id feature hoặc số thứ tự (1…).") { }
        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2PatternComponent");
        public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100027");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddTextParameter("Sources", "S", "Id hoặc số thứ tự feature nguồn.", GH_ParamAccess.list);
            p.AddIntegerParameter("Kind", "K", "0 Linear · 1 Circular · 2 Mirror.", GH_ParamAccess.item, 0);
            Sm2.Named(p[2], "Linear", "Circular", "Mirror");
            p.AddVectorParameter("Direction", "D", "Linear: hướng.", GH_ParamAccess.item, Vector3d.XAxis);
            p.AddNumberParameter("Spacing", "Sp", "Linear: khoảng cách (đơn vị tài liệu).", GH_ParamAccess.item, 20);
            p.AddIntegerParameter("Count", "N", "Số bản (kể cả gốc).", GH_ParamAccess.item, 2);
            p.AddPlaneParameter("Plane", "Pl", "Circular: gốc + trục Z; Mirror: mặt đối xứng.", GH_ParamAccess.item, Plane.WorldYZ);
            p.AddNumberParameter("Angle", "A", "Circular: tổng góc chia đều (độ).", GH_ParamAccess.item, 360);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var srcs = new List<string>();
            var kind = 0;
            var count = 2;
            var dir = Vector3d.XAxis;
            var spacing = 20.0;
            var angle = 360.0;
            var plane = Plane.WorldYZ;
            // Sources are required; if the list cannot be read, the solve ends.
            if (!da.GetDataList(1, srcs)) return;
            da.GetData(2, ref kind);
            da.GetData(3, ref dir);
            da.GetData(4, ref spacing);
            da.GetData(5, ref count);
            da.GetData(6, ref plane);
            da.GetData(7, ref angle);
            // Only Kind is range-checked here; Count, Spacing and Angle pass through as given.
            if (kind is < 0 or > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Kind phải 0..2.");
                return;
            }
            var ids = new List<string>();
            foreach (var s in srcs)
            {
                // Each source is trimmed (null becomes empty) and tried first as a 1-based index
                // into part.Features, then as an exact Id. For example, "2" resolves to the Id of
                // part.Features[1] when at least two features exist. "7" on a five-feature part
                // falls through to the Id lookup and fails unless some feature's Id is literally
                // 7.
                var t = (s ?? "").Trim();
                if (int.TryParse(t, out var idx) && idx >= 1 && idx <= part.Features.Count) ids.Add(part.Features[idx - 1].Id);
                else if (part.Features.Any(f => f.Id == t)) ids.Add(t);
                else
                {
                    // Any unresolved source aborts the solve, so no partial pattern is added.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Không tìm thấy feature '{t}'.");
                    return;
                }
            }
            // Indexes were turned into Ids above, so the pattern refers to its sources by Id
            // rather than by position.
            var feature = new PatternFeature { SourceIds = ids, Kind = (PatternKind)kind, Count = count };
            if (kind == 0)
            {
                feature.Direction = RhinoConvert.ToVec3(dir);
                // Spacing is scaled to mm here with Sm2.ToMm, while the direction vector is
                // converted without scaling.
                feature.Spacing = spacing * Sm2.ToMm;
            }
            else if (kind == 1)
            {
                // For Circular, the plane origin (scaled to mm) is a point on the rotation axis
                // and the plane's Z axis is its direction. Angle stays in degrees, and
                // EqualSpacing is set.
                feature.Point = RhinoConvert.ToVec3(plane.Origin, Sm2.ToMm);
                feature.Direction = RhinoConvert.ToVec3(plane.ZAxis);
                feature.AngleDeg = angle;
                feature.EqualSpacing = true;
            }
            else
            {
                // Mirror reuses the same two fields: the origin is a point on the mirror plane and
                // the Z axis is its normal.
                feature.Point = RhinoConvert.ToVec3(plane.Origin, Sm2.ToMm);
                feature.Direction = RhinoConvert.ToVec3(plane.ZAxis);
            }
            part.Features.Add(feature);
            Output(da, part);
        }
    }
}
