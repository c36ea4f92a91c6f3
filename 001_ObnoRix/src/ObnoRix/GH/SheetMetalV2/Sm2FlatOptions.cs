/*
 * Four Grasshopper components that each take an SM2 part, add flat-pattern settings or a feature
 * to it, regenerate it and pass it on. Sm2FlatOptionsComponent writes notch, corner-trim and
 * fillet values into the part's FlatPattern. The form-tool, vent and cross-break components first
 * regenerate the part as it stands. They locate the target planar face from the input geometry,
 * express the geometry in that face's local 2D coordinates and append a feature keyed by the
 * face's panel id. The form-tool component regenerates again to return the folded Brep and punch
 * table, while the vent and cross-break components hand the part to the base class's Output.
 */
using ObnoRix.Helps;
using Grasshopper.Kernel;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Writes only flat-pattern settings and adds no feature; regeneration is run so its messages
    /// reach the component.
    /// </summary>
    public sealed class Sm2FlatOptionsComponent : Sm2Component
    {
        public Sm2FlatOptionsComponent()
          : base("Flat Options", "SM2FOpt",
                 "Tuỳ chọn chỉ áp lên flat/DXF: bend notch ở đầu đường uốn, corner trim ở góc lõm, vê góc lồi.",
                 "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddIntegerParameter("Notch", "N", "0 None · 1 Triangular · 2 Rectangular · 3 Circular.", GH_ParamAccess.item, 0);
            // Labels the integer input just registered; the label order matches the 0..3 numbering
            // given in its description.
            Sm2.Named(p[1], "None", "Triangular", "Rectangular", "Circular");
            p.AddNumberParameter("Notch width", "Nw", "Bề rộng khấc ở hai đầu đường uốn trên flat (đơn vị tài liệu).", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Notch depth", "Nd", "Độ sâu khấc tính từ mép phôi (đơn vị tài liệu).", GH_ParamAccess.item, 1.0);
            p.AddIntegerParameter("Corner trim", "Ct", "0 None · 1 Circular · 2 Square.", GH_ParamAccess.item, 0);
            Sm2.Named(p[4], "None", "Circular", "Square");
            p.AddNumberParameter("Trim size", "Cs", "Cỡ vát/khoét góc trên flat: đường kính (Circular) hoặc cạnh (Square), đơn vị tài liệu.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Convex fillet", "Fr", "Bán kính vê góc lồi (đơn vị tài liệu); 0 = không.", GH_ParamAccess.item, 0.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
        }
        /// <summary>
        /// All numbers are read before any validation, so a bad notch or corner index stops the
        /// component after reading but before the part is touched.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            int notch = 0, corner = 0;
            double nw = 1.0, nd = 1.0, size = 1.0, filletLen = 0;
            da.GetData(1, ref notch);
            Sm2.GetLen(da, 2, ref nw);
            Sm2.GetLen(da, 3, ref nd);
            da.GetData(4, ref corner);
            Sm2.GetLen(da, 5, ref size);
            Sm2.GetLen(da, 6, ref filletLen);
            // The integers are cast straight to the enums below, so this range check is what keeps
            // out codes the named lists do not offer; on failure nothing is output.
            if (notch < 0 || notch > 3 || corner < 0 || corner > 2) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Notch 0..3, Corner trim 0..2."); return; }
            // The options object is assigned field by field, so every setting on the part's
            // FlatPattern is overwritten on each solve.
            var opt = part.FlatPattern;
            opt.NotchType = (BendNotchType)notch;
            opt.NotchWidth = nw;
            opt.NotchDepth = nd;
            opt.CornerTrim = (CornerTrimType)corner;
            opt.CornerTrimSize = size;
            opt.ConvexFilletRadius = filletLen;
            // The part is output whatever the regeneration result is, and any problems appear only
            // through Report.
            Sm2.Report(this, Sm2.Regen(part), 8);
            da.SetData(0, new GH_Sm2Part(part));
        }
        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2FlatOptionsComponent");
        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so it must
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100021");
    }

    /// <summary>
    /// Inserts either a named or library form tool at points, or a single stamp built from a closed
    /// profile; when a profile is connected it takes precedence and Points and Tool are ignored.
    /// </summary>
    public sealed class Sm2FormToolComponent : Sm2Component
    {
        public Sm2FormToolComponent()
          : base("Form Tool", "SM2Form",
                 "Đặt form tool (Dimple, Emboss, Louver, ExtrudedHole hoặc tool thư viện) tại các điểm trên mặt. Nối Profile (curve kín trên mặt) = Stamp tại chỗ.",
                 "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddPointParameter("Points", "Pt", "Điểm chèn trên mặt (bỏ trống khi dùng Profile).", GH_ParamAccess.list); p[1].Optional = true;
            p.AddTextParameter("Tool", "T", "Tên tool: Dimple, Emboss, Louver, ExtrudedHole hoặc tên trong thư viện.", GH_ParamAccess.item, "Dimple");
            p.AddNumberParameter("Size1", "S1", "Kích thước 1 (đơn vị tài liệu); 0 = mặc định.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Size2", "S2", "Kích thước 2 (đơn vị tài liệu); 0 = mặc định.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Depth", "D", "Chiều cao dập (đơn vị tài liệu); 0 = mặc định.", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Angle", "A", "Góc xoay (độ).", GH_ParamAccess.item, 0.0);
            p.AddBooleanParameter("Reverse", "R", "Dập về phía ngược mặt tham chiếu.", GH_ParamAccess.item, false);
            // Optional, like Points; which of the two is connected decides the branch taken in the
            // solve method.
            p.AddCurveParameter("Profile", "C", "Stamp: curve kín nằm trên một mặt (tuỳ chọn).", GH_ParamAccess.item); p[8].Optional = true;
            p.AddNumberParameter("Draft", "Dr", "Stamp: góc thoát (độ).", GH_ParamAccess.item, 10.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddBrepParameter("Brep", "B", "Hình gập (có hình dập).", GH_ParamAccess.item);
            p.AddTextParameter("Punch table", "PT", "PunchID, X, Y, góc trên flat.", GH_ParamAccess.list);
        }
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var pts = new List<Rhino.Geometry.Point3d>();
            string toolName = "Dimple";
            double s1 = 0, s2 = 0, depth = 0, angle = 0, draft = 10.0;
            bool rev = false;
            Rhino.Geometry.Curve profile = null;
            da.GetDataList(1, pts);
            da.GetData(2, ref toolName);
            Sm2.GetLen(da, 3, ref s1);
            Sm2.GetLen(da, 4, ref s2);
            Sm2.GetLen(da, 5, ref depth);
            da.GetData(6, ref angle);
            da.GetData(7, ref rev);
            da.GetData(8, ref profile);
            da.GetData(9, ref draft);

            // Faces are located on the part as regenerated before this feature exists; a second
            // regeneration further down includes the new feature.
            RegenResult cur = Sm2.Regen(part);
            if (profile != null)
            {
                // A null hit means the curve is not planar or lies on no face, and the conversion
                // to a loop can also fail; both cases end with the same warning and no output.
                var hit = JaldaTec.Parametric.Services.FaceLocator.ForPlanarCurve(cur, false, profile, Sm2.ToMm, Sm2.Tol);
                var loop = hit == null ? null : JaldaTec.Parametric.Geometry.RhinoConvert.ToLoop(profile, hit.Plane, Sm2.ToMm, Sm2.Tol);
                if (hit == null || loop == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Profile không phẳng hoặc không song song mặt nào."); return; }
                // The loop is re-expressed about its bounding-box centre c, which also becomes the
                // single insertion point, so the stamp lands where the profile was drawn; for a
                // box from (10,20) to (30,40), c is (20,30).
                var (mn, mx) = loop.BoundingBox();
                var c = (mn + mx) / 2.0;
                var def = new FormToolDef
                {
                    Name = "Stamp",
                    PunchId = "STAMP",
                    Kind = FormToolKind.Stamp,
                    Depth = depth > 0 ? depth : 2.0,
                    DraftDeg = draft,
                    Profile = loop.Transform(new JaldaTec.Kernel.Geometry.Xform2(-c, JaldaTec.Kernel.Geometry.Vec2.UnitX, false)).Oriented(true),
                };
                part.Features.Add(new FormToolFeature { PanelId = hit.PanelId, Tool = def, Points = { c }, Reverse = rev });
            }
            else
            {
                FormToolDef def;
                // A null name becomes empty and surrounding spaces are dropped; the switch
                // compares exactly, so "dimple" is not a built-in and is looked up in the library
                // instead.
                var key = (toolName ?? "").Trim();
                switch (key)
                {
                    case "Dimple":
                        // Each size of 0 or less takes that tool's fallback; with all inputs at 0,
                        // Dimple is built as (10, 2) and Louver as (50, 8, 4).
                        def = FormToolLibrary.Dimple(s1 > 0 ? s1 : 10.0, depth > 0 ? depth : 2.0);
                        break;
                    case "Emboss":
                        def = FormToolLibrary.Emboss(s1 > 0 ? s1 : 40.0, s2 > 0 ? s2 : 10.0, depth > 0 ? depth : 2.0);
                        break;
                    case "Louver":
                        def = FormToolLibrary.Louver(s1 > 0 ? s1 : 50.0, s2 > 0 ? s2 : 8.0, depth > 0 ? depth : 4.0);
                        break;
                    case "ExtrudedHole":
                        def = FormToolLibrary.ExtrudedHole(s1 > 0 ? s1 : 8.0, depth > 0 ? depth : 3.0);
                        break;
                    default:
                        def = JaldaTec.Parametric.Services.FormToolLibraryService.Load(key);
                        break;
                }
                // The tool is checked before the points, so an unknown name warns even when no
                // points are given.
                if (def == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Không tìm thấy tool '{toolName}'."); return; }
                // A missing point list is a Remark rather than a warning, and the part is not
                // output.
                if (pts.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Chưa có điểm chèn."); return; }
                // Points are grouped by panel id so that each face gets one feature holding all of
                // its points.
                var map = new Dictionary<string, List<JaldaTec.Kernel.Geometry.Vec2>>();
                foreach (var pt in pts)
                {
                    // The search tolerance is at least 0.05; for example, TolMm 0.001 gives
                    // max(0.01, 0.05) = 0.05, while TolMm 0.02 gives 0.2.
                    var hit = JaldaTec.Parametric.Services.FaceLocator.AtPoint(cur, false, pt, Sm2.ToMm, part.Settings.Thickness, Math.Max(Sm2.TolMm * 10, 0.05));
                    // A single point off every face aborts the whole solve, including the points
                    // that were already located.
                    if (hit == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Điểm " + pt.ToString() + " không nằm trên mặt phẳng nào."); return; }
                    if (!map.TryGetValue(hit.Value.Item1, out var list)) map[hit.Value.Item1] = list = new List<JaldaTec.Kernel.Geometry.Vec2>();
                    list.Add(hit.Value.Item2);
                }
                foreach (var kv in map)
                    part.Features.Add(new FormToolFeature { PanelId = kv.Key, Tool = def.Clone(), Points = kv.Value, AngleDeg = angle, Reverse = rev });
            }
            var result = Sm2.Regen(part);
            Sm2.Report(this, result, 8);
            da.SetData(0, new GH_Sm2Part(part));
            // On a failed regeneration the part is still output but the Brep and punch table stay
            // empty.
            if (!result.Ok) return;
            da.SetData(1, Sm2.Folded(this, result, part));
            if (result.Flat != null)
                da.SetDataList(2, PunchTable.Rows(result.Flat).Select(r => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}, {1:0.###}, {2:0.###}, {3:0.##}", r.PunchId, r.X, r.Y, r.AngleDeg)));
        }
        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2FormToolComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100022");
    }

    /// <summary>
    /// Builds a vent from a closed boundary with ribs, spars and fill-in regions on one face, and
    /// reports its open area.
    /// </summary>
    public sealed class Sm2VentComponent : Sm2CornerComponent
    {
        public Sm2VentComponent()
          : base("Vent", "SM2Vent",
                 "Cửa thoáng: biên kín trên mặt − gân (đoạn thẳng) − spar (đường tròn) − vùng lấp; vê góc cửa. Xuất diện tích thoáng.")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddCurveParameter("Boundary", "Bd", "Biên kín nằm trên một mặt.", GH_ParamAccess.item);
            p.AddLineParameter("Ribs", "Rb", "Gân (đoạn thẳng trên mặt).", GH_ParamAccess.list); p[2].Optional = true;
            p.AddCircleParameter("Spars", "Sp", "Spar (đường tròn trên mặt).", GH_ParamAccess.list); p[3].Optional = true;
            p.AddCurveParameter("Fill-in", "Fi", "Vùng lấp (đường kín).", GH_ParamAccess.list); p[4].Optional = true;
            p.AddNumberParameter("Rib width", "Rw", "Bề rộng gân ngăn giữa các cửa thoáng (đơn vị tài liệu).", GH_ParamAccess.item, 3.0);
            p.AddNumberParameter("Spar width", "Sw", "Bề rộng vành tròn (spar) quanh các đường tròn (đơn vị tài liệu).", GH_ParamAccess.item, 3.0);
            p.AddNumberParameter("Fillet", "F", "Bán kính vê góc cửa (đơn vị tài liệu).", GH_ParamAccess.item, 0.0);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            // Flow area is registered after the base outputs and is written at index 2 in the
            // solve method.
            base.RegisterOutputParams(p);
            p.AddNumberParameter("Flow area", "A", "Diện tích thoáng (đơn vị tài liệu²).", GH_ParamAccess.item);
        }
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            Rhino.Geometry.Curve boundary = null;
            var ribs = new List<Rhino.Geometry.Line>();
            var spars = new List<Rhino.Geometry.Circle>();
            var fillIn = new List<Rhino.Geometry.Curve>();
            double ribW = 3.0, sparW = 3.0, fil = 0.0;
            // The boundary is required; without it the component returns with no output and no
            // message.
            if (!da.GetData(1, ref boundary) || boundary == null) return;
            da.GetDataList(2, ribs);
            da.GetDataList(3, spars);
            da.GetDataList(4, fillIn);
            Sm2.GetLen(da, 5, ref ribW);
            Sm2.GetLen(da, 6, ref sparW);
            Sm2.GetLen(da, 7, ref fil);

            RegenResult cur = Sm2.Regen(part);
            var hit = JaldaTec.Parametric.Services.FaceLocator.ForPlanarCurve(cur, false, boundary, Sm2.ToMm, Sm2.Tol);
            // The mapping reads hit.Plane, but it is only called after the null check below; plane
            // parameters are scaled by ToMm into the feature's units.
            Func<Rhino.Geometry.Point3d, JaldaTec.Kernel.Geometry.Vec2> L = q => { hit.Plane.ClosestParameter(q, out double s, out double t); return new JaldaTec.Kernel.Geometry.Vec2(s * Sm2.ToMm, t * Sm2.ToMm); };
            var bl = hit == null ? null : JaldaTec.Parametric.Geometry.RhinoConvert.ToLoop(boundary, hit.Plane, Sm2.ToMm, Sm2.Tol);
            if (hit == null || bl == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Biên không phẳng hoặc không song song mặt nào."); return; }
            var feat = new VentFeature
            {
                PanelId = hit.PanelId,
                Boundary = bl.Oriented(true),
                RibWidth = ribW,
                SparWidth = sparW,
                FilletRadius = fil,
            };
            // Ribs are stored as a flat point list where each line adds two consecutive entries,
            // From then To.
            foreach (var l in ribs) { feat.Ribs.Add(L(l.From)); feat.Ribs.Add(L(l.To)); }
            // The radius is scaled by ToMm, as the mapped centre is.
            foreach (var c in spars) feat.Spars.Add(new VentSpar { Center = L(c.Center), Radius = c.Radius * Sm2.ToMm });
            // Null fill-in curves are skipped, and curves that fail to convert to a loop are
            // dropped without a message.
            foreach (var f in fillIn.Where(x => x != null))
            {
                var fl = JaldaTec.Parametric.Geometry.RhinoConvert.ToLoop(f, hit.Plane, Sm2.ToMm, Sm2.Tol);
                if (fl != null) feat.FillIn.Add(fl);
            }
            double area = 0;
            // Open area is computed before the feature is added; if the openings cannot be built
            // the area stays 0 and the feature is still added, leaving regeneration to report the
            // failure. The tolerance is the one Sm2.Regen runs with.
            try { area = feat.Openings(1e-6).Sum(o => o.Area); }
            catch (JaldaTec.SheetMetal.Features.SmFeatureException) { }
            part.Features.Add(feat);
            Output(da, part);
            // Area is in the feature's units, computed from the feature's own openings and not
            // from the regenerated part.
            da.SetData(2, area);
        }
        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2VentComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100023");
    }

    /// <summary>
    /// Adds a cross break to the face that contains a given point; the optional endpoints are
    /// converted to that face's coordinates.
    /// </summary>
    public sealed class Sm2CrossBreakComponent : Sm2CornerComponent
    {
        public Sm2CrossBreakComponent()
          : base("Cross Break", "SM2XBrk",
                 "Hai đường chéo gân trên một mặt (chỉ hiển thị + flat/DXF). Points trống = nối bốn góc.")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
            p.AddPointParameter("Face", "F", "Điểm trên mặt.", GH_ParamAccess.item);
            p.AddPointParameter("Points", "Pt", "4 điểm đầu mút (tuỳ chọn).", GH_ParamAccess.list); p[2].Optional = true;
            p.AddNumberParameter("Angle", "A", "Góc gân (độ).", GH_ParamAccess.item, 5.0);
            p.AddNumberParameter("Radius", "R", "Bán kính (đơn vị tài liệu).", GH_ParamAccess.item, 100.0);
            p.AddBooleanParameter("Down", "Dn", "Hướng xuống.", GH_ParamAccess.item, false);
        }
        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            if (!Sm2.GetPart(da, 0, out var part)) return;
            var at = Rhino.Geometry.Point3d.Unset;
            var pts = new List<Rhino.Geometry.Point3d>();
            double ang = 5.0, rad = 100.0;
            bool down = false;
            // The face point is required; without it nothing is output.
            if (!da.GetData(1, ref at)) return;
            da.GetDataList(2, pts);
            da.GetData(3, ref ang);
            Sm2.GetLen(da, 4, ref rad);
            da.GetData(5, ref down);
            RegenResult cur = Sm2.Regen(part);
            // Uses the same face search and minimum 0.05 tolerance as the form-tool points.
            var hit = JaldaTec.Parametric.Services.FaceLocator.AtPoint(cur, false, at, Sm2.ToMm, part.Settings.Thickness, Math.Max(Sm2.TolMm * 10, 0.05));
            if (hit == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Face không nằm trên mặt phẳng nào."); return; }
            // Points that cannot be localised on the chosen panel are dropped without a message,
            // so fewer than four may reach the feature, and an empty list is passed on as is.
            var local = pts.Select(q => JaldaTec.Parametric.Services.FaceLocator.Local(cur, false, hit.Value.Item1, q, Sm2.ToMm)).Where(q => q.HasValue).Select(q => q.Value).ToList();
            // The Down toggle selects the bend direction; false gives Up.
            part.Features.Add(new CrossBreakFeature { PanelId = hit.Value.Item1, Points = local, AngleDeg = ang, Radius = rad, Direction = down ? BendDirection.Down : BendDirection.Up });
            Output(da, part);
        }

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2CrossBreakComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100024");
    }
}
