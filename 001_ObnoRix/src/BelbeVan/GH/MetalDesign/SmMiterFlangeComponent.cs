/*
 * Grasshopper components for sheet-metal corner and cut features. Each component reads a Brep and
 * its feature inputs by index and rejects integer options outside their enum range. It then calls
 * a static method on SmCornerEngine or SmCutEngine with the document tolerance and hands the
 * result to SmFeatureOutput.Put, together with the untouched input Brep. The miter flange and rip
 * components derive from SmPickComponent: before calling the engine, they resolve the user's edge
 * selectors through PickMany against a list of candidate edges built from the Brep. In every
 * component, bodyIdx equals the index of that component's Report output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>SM Miter Flange: cánh vát góc, chạy liên tục trên một chuỗi cạnh liên tiếp của cùng mặt tấm — như Miter Flange của SolidWorks.</summary>
    public class SmMiterFlangeComponent : SmPickComponent
    {
        /// <summary>
        /// The last two base arguments are the category and subcategory; every component in this
        /// file uses the same pair, so they are grouped together on the toolbar.
        /// </summary>
        public SmMiterFlangeComponent() : base("SM Miter Flange", "SMMiter",
            "Như Miter Flange của SolidWorks: cánh chạy liên tục trên một chuỗi cạnh của CÙNG mặt tấm, cắt vát ở mỗi góc theo\n"
            + "mặt phân giác hai mặt ngoài cánh, chừa khe Gap (bắt buộc > 0 để trải được). Chiều dài đo tới virtual sharp ngoài.",
            "ObnoRix", "SheetMetal")
        {
        }

        /// <summary>
        /// The registration order fixes the indices 0..7 that SolveLicensedInstance reads with
        /// DA.GetData. Inserting or reordering an input without updating those indices would feed
        /// values into the wrong variables.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            // This is a generic list, so a single input can mix edge indices, directions, points
            // and curves. They arrive as IGH_Goo and are only interpreted later by PickMany.
            pManager.AddGenericParameter("Edges", "E", "Các cạnh của CÙNG mặt tấm, nối tiếp nhau: số thứ tự (hiện trên viewport khi chọn component), hướng, điểm hoặc curve.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Length", "L", "Chiều dài cánh đo tới virtual sharp NGOÀI.", GH_ParamAccess.item, 30);
            pManager.AddNumberParameter("Angle", "A", "Góc GẬP (độ), 0 < α < 180.", GH_ParamAccess.item, 90);
            // This input has no default value, unlike Length and Angle. An empty input is
            // therefore visible as missing, which lets SmGh.FromSheet fall back to the sheet data
            // or to 2.0.
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG. Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 2.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Position", "Pos", "0 Material Inside · 1 Material Outside · 2 Bend Outside.", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Flip", "F", "Gập về phía mặt tấm bên kia.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Gap", "G", "Khe ở mỗi góc vát (> 0).", GH_ParamAccess.item, 0.5);
            // Edges and Radius are optional, so an unconnected Edges still reaches PickMany, which
            // decides what an empty selection means.
            pManager[1].Optional = true;
            pManager[4].Optional = true;
            // Labels the Position input with three names, listed in the same order as the 0, 1 and
            // 2 values accepted by the range check in SolveLicensedInstance.
            SmGh.Named(pManager[5], "Material Inside", "Material Outside", "Bend Outside");
        }

        /// <summary>
        /// The outputs are Brep at index 0, Bend Axes at 1 and Report at 2. Index 2 is what
        /// SolveLicensedInstance passes as bodyIdx, and index 1 is written directly with the bend
        /// axes.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm có cánh vát góc.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend Axes", "Ax", "Trục các chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
        }

        /// <summary>
        /// The order is: read the Brep, resolve the edges, read the numeric options, check
        /// Position, run the engine, then publish. Each early return leaves the outputs unset for
        /// that solve.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Brep brep = null;
            var boxes = new List<IGH_Goo>();
            double length = 0, angle = 0, finalR = 0, gap = 0;
            int pos = 0;
            bool flip = false;
            // Without a Brep there is nothing to pick from, so the method returns before the edge
            // list is read.
            if (!DA.GetData(0, ref brep) || brep == null) return;
            DA.GetDataList(1, boxes);
            // Candidate edges come from SmPick.SheetEdges on this Brep at document tolerance, and
            // multi is false. If PickMany fails, the method stops before any remaining input is
            // read or the engine is called.
            if (!PickMany(boxes, SmPick.SheetEdges(brep, SmGh.DocTolerance), "cạnh (Edges)", multi: false,
                    out var pts)) return;
            DA.GetData(2, ref length);
            DA.GetData(3, ref angle);
            // The radius is taken from input 4 when given. Otherwise it comes from the Radius of
            // the sheet data attached to the Brep, and 2.0 is used when neither exists.
            finalR = SmGh.FromSheet(DA, 4, brep, i => i.Radius, 2.0);
            DA.GetData(5, ref pos);
            DA.GetData(6, ref flip);
            DA.GetData(7, ref gap);
            // This check must come before the cast on the next call, because casting an
            // out-of-range int to SmFlangePosition would still compile and produce an undefined
            // enum value.
            if (pos < 0 || pos > 2) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Position phải 0..2."); return; }
            // The picked points, not the raw input objects, are what identify the edge chain
            // passed to the engine.
            var r = SmCornerEngine.MiterFlange(brep, pts, length, angle, finalR, (SmFlangePosition)pos, flip, gap,
                SmGh.DocTolerance);
            // When Put reports failure, the bend-axis output and the component message are
            // skipped, so stale axes are never published alongside a failed body.
            if (!SmFeatureOutput.Put(this, DA, r, bodyIdx: 2, original: brep)) return;
            // One line is written per entry of r.Bends, in the order the engine returns them.
            DA.SetDataList(1, r.Bends.Select(b => b.Axis).ToList());
            // The message under the component shows how many bends the engine produced. For
            // example, three bends display the count 3.
            Message = r.Bends.Count + " cạnh";
        }

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this GUID, so changing it
        /// would orphan existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F2B6C8D1-4E3A-4B7C-9D05-A1E3C7F92B48");
        /// <summary>
        /// Only this component is primary; the other components in the file are placed in the
        /// secondary group.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmMiterFlangeComponent");
    }

    /// <summary>SM Break Corner: bo hoặc vát góc tấm, tùy chọn chỉ xử lý góc trong.</summary>
    public class SmBreakCornerComponent : LicensedGHComponent
    {
        /// <summary>
        /// Uses the same category and subcategory as the other components, so it appears in the
        /// same toolbar group.
        /// </summary>
        public SmBreakCornerComponent() : base("SM Break Corner", "SMBreak",
            "Như Break-Corner/Corner-Trim của SolidWorks: bo hoặc vát các góc tấm (cạnh bề dày giữa hai mặt cạnh). Bỏ trống Corners =\n"
            + "mọi góc; Internal only (SolidWorks 2026) = chỉ góc TRONG. Góc trong được bo ĐẮP vật liệu, góc ngoài được cắt.",
            "ObnoRix", "SheetMetal")
        {
        }

        /// <summary>
        /// Input indices 0..4 here must match the reads in SolveLicensedInstance.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín (phẳng hoặc đã gập).", GH_ParamAccess.item);
            // Corners is optional and has no default. An empty list is passed on as an empty list,
            // which the description defines as treating every corner.
            pManager.AddPointParameter("Corners", "C", "Điểm gần các góc cần xử lý. Bỏ trống = mọi góc.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Type", "Ty", "0 = Fillet (bo) · 1 = Chamfer (vát).", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Size", "S", "Bán kính bo / khoảng vát (đơn vị tài liệu).", GH_ParamAccess.item, 3);
            pManager.AddBooleanParameter("Internal only", "In", "Chỉ góc TRONG (lõm) — như tuỳ chọn mới của SolidWorks 2026.", GH_ParamAccess.item, false);
            pManager[1].Optional = true;
            // Gives the Type input two names in the order matching values 0 and 1.
            SmGh.Named(pManager[2], "Fillet", "Chamfer");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã bo/vát góc.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Số góc trong/ngoài đã xử lý.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads all inputs, checks Type, filters the corner points, then runs BreakCorner and
        /// publishes the result.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Brep brep = null;
            var pts = new List<Rhino.Geometry.Point3d>();
            int type = 0;
            double size = 0;
            bool internalOnly = false;
            if (!DA.GetData(0, ref brep) || brep == null) return;
            // The return value is ignored here on purpose, so a missing Corners input simply
            // leaves pts empty instead of stopping the solve.
            DA.GetDataList(1, pts);
            DA.GetData(2, ref type);
            DA.GetData(3, ref size);
            DA.GetData(4, ref internalOnly);
            // Guards the cast to SmCornerTreatment below; only 0 and 1 reach the engine.
            if (type < 0 || type > 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0 hoặc 1."); return; }
            // Invalid points are dropped before the call. If every supplied point is invalid, the
            // engine receives an empty list, which is the same as leaving Corners blank.
            var r = SmCornerEngine.BreakCorner(brep, pts.Where(p => p.IsValid).ToList(),
                (SmCornerTreatment)type, size, internalOnly, SmGh.DocTolerance);
            // The bool returned by Put is not needed, because this component has no further
            // outputs to write after it.
            SmFeatureOutput.Put(this, DA, r, bodyIdx: 1, original: brep);
        }

        public override Guid ComponentGuid => new Guid("0C5D7E92-6A1B-4F84-B3C2-9E8D1A4F6B37");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmBreakCornerComponent");
    }

    /// <summary>SM Corner Relief: khoét góc ở chỗ hai chỗ gập gặp nhau — tách hai cánh để trải được.</summary>
    public class SmCornerReliefComponent : LicensedGHComponent
    {
        /// <summary>
        /// Same category and subcategory as the rest of the file.
        /// </summary>
        public SmCornerReliefComponent() : base("SM Corner Relief", "SMRelief",
            "Như Corner Relief của SolidWorks ở góc HAI chỗ gập: khoét phần góc ngoài cả hai đường tiếp tuyến gập (Rectangular),\n"
            + "thêm lỗ tròn ở giao hai tiếp tuyến (Circular). Tách hai cánh ở góc — bắt buộc để trải được khi hai cánh kề nhau.",
            "ObnoRix", "SheetMetal")
        {
        }

        /// <summary>
        /// Corner is not marked optional, unlike the Corners list in the break-corner component, so
        /// exactly one point is expected.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn có hai cánh kề nhau ở một góc.", GH_ParamAccess.item);
            pManager.AddPointParameter("Corner", "C", "Điểm ở góc NGOÀI nơi hai chỗ gập gặp nhau.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Type", "Ty", "0 = Rectangular · 1 = Circular.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Offset", "O", "Lùi relief vào trong qua hai đường tiếp tuyến gập (≥ 0).", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Diameter", "D", "Circular: đường kính lỗ tâm ở giao hai tiếp tuyến gập.", GH_ParamAccess.item, 10);
            // Names the Type input's two values in the order of 0 = Rectangular and 1 = Circular.
            SmGh.Named(pManager[2], "Rectangular", "Circular");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã khoét relief.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Relief và hai chỗ gập tìm được.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads Brep and corner point, then type, offset and diameter. It checks Type, then calls
        /// CornerRelief and publishes through Put.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Brep brep = null;
            var corner = Rhino.Geometry.Point3d.Unset;
            int type = 0;
            double off = 0, dia = 0;
            if (!DA.GetData(0, ref brep) || brep == null) return;
            // A missing corner gives a warning rather than an error, and the engine is not called.
            if (!DA.GetData(1, ref corner)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chỉ góc."); return; }
            DA.GetData(2, ref type);
            DA.GetData(3, ref off);
            DA.GetData(4, ref dia);
            // Guards the cast to SmReliefType.
            if (type < 0 || type > 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0 hoặc 1."); return; }
            // Diameter is passed for both types; according to the input description it only
            // matters for Circular.
            var r = SmCornerEngine.CornerRelief(brep, corner, (SmReliefType)type, off, dia, SmGh.DocTolerance);
            SmFeatureOutput.Put(this, DA, r, bodyIdx: 1, original: brep);
        }

        public override Guid ComponentGuid => new Guid("7A2E4C61-9B8D-4E15-A6F3-2C0B5D8E1F94");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmCornerReliefComponent");
    }

    /// <summary>SM Closed Corner: kéo phẳng một cánh chạm/phủ cánh kia chừa Gap — Underlap hoặc Overlap.</summary>
    public class SmClosedCornerComponent : LicensedGHComponent
    {
        /// <summary>
        /// Same category and subcategory as the rest of the file.
        /// </summary>
        public SmClosedCornerComponent() : base("SM Closed Corner", "SMClose",
            "Như Closed Corner của SolidWorks: kéo phần THẲNG của cánh A tới cánh B chừa khe Gap. Underlap: A dừng trước mặt trong B.\n"
            + "Overlap: A phủ tới mặt ngoài B, B kéo tới mặt trong A. Vùng gập giữ relief nên vẫn trải được.",
            "ObnoRix", "SheetMetal")
        {
        }

        /// <summary>
        /// Face A is the flange that gets extended. Swapping the FA and FB points changes which
        /// flange moves.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm có hai cánh vuông góc đã tách góc (Corner Relief).", GH_ParamAccess.item);
            pManager.AddPointParameter("Face A", "FA", "Điểm trên MẶT NGOÀI phẳng của cánh được kéo.", GH_ParamAccess.item);
            pManager.AddPointParameter("Face B", "FB", "Điểm trên MẶT NGOÀI phẳng của cánh kia.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Type", "Ty", "0 = Underlap (A đối đầu mặt trong B, B phủ) · 1 = Overlap (A phủ đầu B).", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Gap", "G", "Khe giữa hai cánh (> 0).", GH_ParamAccess.item, 0.5);
            SmGh.Named(pManager[3], "Underlap", "Overlap");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã khép góc.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Kiểu, khe.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Both face points are required before the type and gap are read. Type is checked before
        /// the cast, and then ClosedCorner runs.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Brep brep = null;
            var fa = Rhino.Geometry.Point3d.Unset;
            var fb = Rhino.Geometry.Point3d.Unset;
            int type = 0;
            double gap = 0;
            if (!DA.GetData(0, ref brep) || brep == null) return;
            // Because of short-circuit evaluation, the FB point is not read when FA is missing;
            // either gap gives the same warning and return.
            if (!DA.GetData(1, ref fa) || !DA.GetData(2, ref fb)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chỉ hai mặt cánh."); return; }
            DA.GetData(3, ref type);
            DA.GetData(4, ref gap);
            // Guards the cast to SmClosedCornerType.
            if (type < 0 || type > 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0 hoặc 1."); return; }
            var r = SmCornerEngine.ClosedCorner(brep, fa, fb, (SmClosedCornerType)type, gap, SmGh.DocTolerance);
            SmFeatureOutput.Put(this, DA, r, bodyIdx: 1, original: brep);
        }

        public override Guid ComponentGuid => new Guid("C4E8A1B3-5D7F-4A92-8B6E-0F3D1C9A7E52");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmClosedCornerComponent");
    }

    /// <summary>SM Rip: xẻ khe tại cạnh góc ngoài giữa hai vách, kèm corner relief tùy chọn.</summary>
    public class SmRipComponent : SmPickComponent
    {
        /// <summary>
        /// Same category and subcategory as the rest of the file.
        /// </summary>
        public SmRipComponent() : base("SM Rip", "SMRip",
            "Như Rip của SolidWorks: xẻ khe dọc cạnh góc ngoài giữa hai vách để khối vỏ (shell) trải được. Corner relief (mặc định\n"
            + "bật, như relief tự động của SolidWorks ở góc ba chỗ gập) khoét cột vuông t + Gap để hai vách không chồng khi trải.",
            "ObnoRix", "SheetMetal")
        {
        }

        /// <summary>
        /// Indices 0..3 here must match the reads in SolveLicensedInstance.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối vỏ tôn (ví dụ hộp shell).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Edges", "E", "Cạnh góc ngoài cần xẻ: số thứ tự (hiện trên viewport khi chọn component), điểm gần cạnh hoặc curve.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Gap", "G", "Bề rộng khe xẻ.", GH_ParamAccess.item, 0.5);
            // Defaults to true, matching the initial value of the local relief variable in
            // SolveLicensedInstance.
            pManager.AddBooleanParameter("Corner relief", "CR", "Khoét cột vuông t + Gap ở góc (khuyên bật).", GH_ParamAccess.item, true);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Khối đã xẻ.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Số cạnh, khe.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Thickness is measured first because the candidate edge list depends on it. The remaining
        /// options are only read after the edges resolve.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Brep brep = null;
            var boxes = new List<IGH_Goo>();
            double gap = 0;
            bool relief = true;
            if (!DA.GetData(0, ref brep) || brep == null) return;
            DA.GetDataList(1, boxes);
            // The thickness comes from the engine at document tolerance; the next call checks
            // whether the value is finite before using it.
            double t = SmCornerEngine.MeasureThickness(brep, SmGh.DocTolerance);
            // Candidates are the convex edges of the Brep, with twice the thickness as the size
            // argument. For example, t = 1.5 passes 3. A non-finite t passes 0 instead.
            if (!PickMany(boxes,
                    SmPick.ConvexEdges(brep, double.IsFinite(t) ? 2 * t : 0, SmGh.DocTolerance),
                    "cạnh góc (Edges)", multi: false, out var pts)) return;
            DA.GetData(2, ref gap);
            DA.GetData(3, ref relief);
            // Gap and the relief flag go straight to the engine, together with the picked points.
            var r = SmCornerEngine.Rip(brep, pts, gap, relief, SmGh.DocTolerance);
            SmFeatureOutput.Put(this, DA, r, bodyIdx: 1, original: brep);
        }

        public override Guid ComponentGuid => new Guid("2F9B3D75-8C1E-4A06-B7D4-5E2A9C6F0B13");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmRipComponent");
    }

    /// <summary>SM Normal Cut: cắt biên kín xuyên đúng một bề dày theo pháp tuyến tấm.</summary>
    public class SmNormalCutComponent : LicensedGHComponent
    {
        /// <summary>
        /// Same category and subcategory as the rest of the file.
        /// </summary>
        public SmNormalCutComponent() : base("SM Normal Cut", "SMCut",
            "Như Extruded Cut (Normal cut, Link to thickness) của SolidWorks sheet metal: chiếu biên kín lên mặt tấm phẳng gần nhất và\n"
            + "cắt ĐÚNG MỘT bề dày theo pháp tuyến tấm — không xuyên sang vách phía sau.",
            "ObnoRix", "SheetMetal")
        {
        }

        /// <summary>
        /// Profiles is a required list of curves; index 1 is read by GetDataList in
        /// SolveLicensedInstance.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Profiles", "P", "Biên kín phẳng, song song mặt tấm cần cắt.", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã cắt.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Số biên, bề dày cắt.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Needs a Brep and at least one profile curve. Null curves are removed before NormalCut
        /// runs.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Brep brep = null;
            var profiles = new List<Rhino.Geometry.Curve>();
            if (!DA.GetData(0, ref brep) || brep == null) return;
            // GetDataList returns false when the input holds no data, which ends the solve with a
            // warning.
            if (!DA.GetDataList(1, profiles)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có biên cắt."); return; }
            // Null curves are removed, so the engine only sees actual curves. A list made only of
            // nulls arrives at the engine empty.
            var r = SmCutEngine.NormalCut(brep, profiles.Where(c => c != null).ToList(), SmGh.DocTolerance);
            SmFeatureOutput.Put(this, DA, r, bodyIdx: 1, original: brep);
        }

        public override Guid ComponentGuid => new Guid("6E1C9A83-2B5D-4F70-A8E9-3D7B1F4C2A65");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmNormalCutComponent");
    }

    /// <summary>SM Hole: lỗ tròn xẻ xuyên một bề dày — Simple Hole trên mặt tấm.</summary>
    public class SmHoleComponent : LicensedGHComponent
    {
        /// <summary>
        /// Same category and subcategory as the rest of the file.
        /// </summary>
        public SmHoleComponent() : base("SM Simple Hole", "SMHole",
            "Lỗ tròn Ø tại các điểm, vuông góc mặt tấm phẳng chứa điểm, cắt đúng một bề dày (như Simple Hole trên chi tiết tôn).",
            "ObnoRix", "SheetMetal")
        {
        }

        /// <summary>
        /// Inputs 0..2 are read in SolveLicensedInstance in this order.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddPointParameter("Centers", "C", "Tâm lỗ, nằm trên mặt tấm.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Diameter", "D", "Đường kính lỗ (đơn vị tài liệu).", GH_ParamAccess.item, 6);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã khoan.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Số lỗ, Ø.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Needs a Brep and at least one centre point. Invalid points are filtered out, and then
        /// the engine drills all of the remaining points at one diameter.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Rhino.Geometry.Brep brep = null;
            var centers = new List<Rhino.Geometry.Point3d>();
            double dia = 0;
            if (!DA.GetData(0, ref brep) || brep == null) return;
            // An empty or missing Centers input warns and stops before the diameter is read.
            if (!DA.GetDataList(1, centers)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có tâm lỗ."); return; }
            DA.GetData(2, ref dia);
            // Invalid points are dropped, and the diameter is passed through as given together
            // with the document tolerance.
            var r = SmCutEngine.Hole(brep, centers.Where(p => p.IsValid).ToList(), dia, SmGh.DocTolerance);
            SmFeatureOutput.Put(this, DA, r, bodyIdx: 1, original: brep);
        }

        public override Guid ComponentGuid => new Guid("A8D3F1C6-7E4B-4952-9C0A-1B6E8D2F5C39");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmHoleComponent");
    }
}
