/*
 * Seven hidden, obsolete Grasshopper components that apply sheet metal features: a mitered flange
 * along a chain of edges, corner fillet or chamfer, corner relief, closed corner, rip, normal cut
 * and round holes. Each solve reads the Brep first and returns quietly when it is missing. It then
 * gathers the other inputs and rejects out-of-range integer options before casting them to engine
 * enums. The work goes to SmCornerEngine or SmCutEngine with the document tolerance, and
 * SmFeatureOutput.Put writes the result back using the input Brep and the index of the Report
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign;

// Các component sheet metal đời cũ (Legacy, đã ẩn và đánh dấu Obsolete): Miter Flange / Break Corner / Corner Relief /
// Closed Corner / Rip / Normal Cut / Simple Hole. Kích thước tính theo đơn vị tài liệu.

/// <summary>SM Miter Flange: cánh chạy liên tục trên một chuỗi cạnh của cùng mặt tấm, vát góc theo mặt phân giác,
/// chừa khe Gap. Thay bằng Miter Flange.</summary>
public class SmMiterFlangeComponent : SmPickComponent
{
    /// <summary>
    /// The base constructor takes the name, nickname, description, the ObnoRix category and the
    /// Legacy subcategory, which groups this component with the other legacy ones.
    /// </summary>
    public SmMiterFlangeComponent() : base("SM Miter Flange", "SMMiter",
        "Như Miter Flange của SolidWorks: cánh chạy liên tục trên một chuỗi cạnh của CÙNG mặt tấm, cắt vát ở mỗi góc theo\nmặt phân giác hai mặt ngoài cánh, chừa khe Gap (bắt buộc > 0 để trải được). Chiều dài đo tới virtual sharp ngoài.",
        "ObnoRix", "Legacy")
    { }

    /// <summary>
    /// A saved Grasshopper definition finds this component by this Guid, so it must stay unchanged
    /// or existing files lose the link; each class here has its own distinct value.
    /// </summary>
    public override Guid ComponentGuid => new Guid("F2B6C8D1-4E3A-4B7C-9D05-A1E3C7F92B48");
    /// <summary>
    /// Hidden keeps it off the toolbar, while Obsolete and ReplacedBy mark it as superseded, so old
    /// definitions still load and point the user to the named replacement.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Miter Flange";
    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmMiterFlangeComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // The solve reads these inputs by position, 0 to 7, so reordering the registrations would
        // silently feed values into the wrong variables.
        pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
        pManager.AddGenericParameter("Edges", "E",
            "Các cạnh của CÙNG mặt tấm, nối tiếp nhau: số thứ tự (hiện trên viewport khi chọn component), hướng, điểm hoặc curve.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Length", "L", "Chiều dài cánh đo tới virtual sharp NGOÀI.", GH_ParamAccess.item, 30);
        pManager.AddNumberParameter("Angle", "A", "Góc GẬP (độ), 0 < α < 180.", GH_ParamAccess.item, 90);
        pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG. Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 2.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Position", "Pos", "0 Material Inside · 1 Material Outside · 2 Bend Outside.", GH_ParamAccess.item, 0);
        pManager.AddBooleanParameter("Flip", "F", "Gập về phía mặt tấm bên kia.", GH_ParamAccess.item, false);
        pManager.AddNumberParameter("Gap", "G", "Khe ở mỗi góc vát (> 0).", GH_ParamAccess.item, 0.5);
        // Edges and Radius are optional. An empty Edges list is still passed to PickMany, and an
        // empty Radius lets SmGh.FromSheet fall back to another source.
        pManager[1].Optional = true;
        pManager[4].Optional = true;
        // Labels the integer Position input with three names, in the same order as the 0..2 range
        // that the solve checks and casts to SmFlangePosition.
        SmGh.Named(pManager[5], "Material Inside", "Material Outside", "Bend Outside");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        // The solve relies on this output order: bend axes are written to index 1, and Report
        // index 2 is handed to SmFeatureOutput.Put.
        pManager.AddBrepParameter("Brep", "B", "Tấm có cánh vát góc.", GH_ParamAccess.item);
        pManager.AddLineParameter("Bend Axes", "Ax", "Trục các chỗ gập.", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        // caller is only an alias for this, used to post runtime messages.
        var caller = this;
        Brep? brep = null;
        var selection = new List<IGH_Goo>();
        double length = 0, angle = 0, gap = 0;
        int position = 0;
        bool flip = false;
        // A missing or null Brep ends the solve with no message and no outputs.
        if (!DA.GetData(0, ref brep) || brep is null)
            return;
        DA.GetDataList(1, selection);
        // SmPick.SheetEdges builds candidate edges of the Brep at document tolerance, and PickMany
        // resolves the generic selection against them. When it returns false, the solve stops
        // before any other input is read.
        if (!PickMany(selection, SmPick.SheetEdges(brep, SmGh.DocTolerance), "cạnh (Edges)", false, out var edges)) return;

        DA.GetData(2, ref length);
        DA.GetData(3, ref angle);
        // Radius comes from input 4 when given. Otherwise it is taken through the Radius selector
        // from sheet data tied to the Brep, with 2 as the last fallback.
        var radius = SmGh.FromSheet(DA, 4, brep, i => i.Radius, 2);
        DA.GetData(5, ref position);
        DA.GetData(6, ref flip);
        DA.GetData(7, ref gap);
        // Position is checked before the cast because any int casts to an enum; for example, 3
        // would otherwise become an undefined SmFlangePosition. Length, angle and gap are not
        // checked here, so the ranges the inputs describe (0 < angle < 180, gap > 0) are left to
        // the engine.
        if (position is < 0 or > 2) { caller.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Position phải 0..2."); return; }

        // Flip and the document tolerance go to the engine along with the picked edges. The engine
        // returns the geometry together with the list of bends it made.
        var result = SmCornerEngine.MiterFlange(brep, edges, length, angle, radius,
            (SmFlangePosition)position, flip, gap, SmGh.DocTolerance);
        // Put receives the result, Report index 2 and the input Brep. When it returns false, the
        // bend axes and the component message are left unset.
        if (!SmFeatureOutput.Put(this, DA, result, 2, brep)) return;
        // Each bend contributes its Axis line, so Bend Axes holds one entry per bend, in the order
        // of result.Bends.
        DA.SetDataList(1, result.Bends.Select(b => b.Axis));
        // The component label shows the bend count; for example, three bends give "3 cạnh".
        Message = $"{result.Bends.Count} cạnh";
    }
}

/// <summary>SM Break Corner: bo (Fillet) hoặc vát (Chamfer) các góc tấm. Trống Corners = mọi góc;
/// Internal only = chỉ góc TRONG. Thay bằng Break Corner.</summary>
public class SmBreakCornerComponent : LicensedGHComponent
{
    public SmBreakCornerComponent() : base("SM Break Corner", "SMBreak",
        "Như Break-Corner/Corner-Trim của SolidWorks: bo hoặc vát các góc tấm (cạnh bề dày giữa hai mặt cạnh). Bỏ trống Corners =\nmọi góc; Internal only (SolidWorks 2026) = chỉ góc TRONG. Góc trong được bo ĐẮP vật liệu, góc ngoài được cắt.",
        "ObnoRix", "Legacy")
    { }

    public override Guid ComponentGuid => new Guid("0C5D7E92-6A1B-4F84-B3C2-9E8D1A4F6B37");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Break Corner";
    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmBreakCornerComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // The solve reads inputs 0 to 4 by position, and only Corners is optional.
        pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín (phẳng hoặc đã gập).", GH_ParamAccess.item);
        pManager.AddPointParameter("Corners", "C", "Điểm gần các góc cần xử lý. Bỏ trống = mọi góc.", GH_ParamAccess.list);
        pManager.AddIntegerParameter("Type", "Ty", "0 = Fillet (bo) · 1 = Chamfer (vát).", GH_ParamAccess.item, 0);
        pManager.AddNumberParameter("Size", "S", "Bán kính bo / khoảng vát (đơn vị tài liệu).", GH_ParamAccess.item, 3);
        pManager.AddBooleanParameter("Internal only", "In", "Chỉ góc TRONG (lõm) — như tuỳ chọn mới của SolidWorks 2026.", GH_ParamAccess.item, false);
        pManager[1].Optional = true;
        // Names the Type values in the order the solve casts to SmCornerTreatment: 0 is Fillet and
        // 1 is Chamfer.
        SmGh.Named(pManager[2], "Fillet", "Chamfer");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm đã bo/vát góc.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "R", "Số góc trong/ngoài đã xử lý.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        var caller = this;
        Brep? brep = null;
        var selection = new List<Point3d>();
        int type = 0;
        double size = 0;
        bool internalOnly = false;
        if (!DA.GetData(0, ref brep) || brep is null) return;
        DA.GetDataList(1, selection);
        DA.GetData(2, ref type);
        DA.GetData(3, ref size);
        DA.GetData(4, ref internalOnly);
        // Type is range-checked before the cast, while Size and Internal only are passed as given.
        if (type is < 0 or > 1) { caller.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0 hoặc 1."); return; }
        // Invalid points, such as Point3d.Unset, are dropped before the call. A list made only of
        // invalid points therefore reaches the engine empty, the same as leaving Corners empty.
        var result = SmCornerEngine.BreakCorner(brep, selection.Where(p => p.IsValid).ToList(),
            (SmCornerTreatment)type, size, internalOnly, SmGh.DocTolerance);
        // The return value of Put is ignored because nothing is written after it; Report sits at
        // index 1.
        SmFeatureOutput.Put(this, DA, result, 1, brep);
    }
}

/// <summary>SM Corner Relief: khoét góc ngoài nơi hai chỗ gập gặp nhau — Rectangular hoặc Circular — để hai cánh
/// kề nhau trải được. Thay bằng Corner Relief.</summary>
public class SmCornerReliefComponent : LicensedGHComponent
{
    public SmCornerReliefComponent() : base("SM Corner Relief", "SMRelief",
        "Như Corner Relief của SolidWorks ở góc HAI chỗ gập: khoét phần góc ngoài cả hai đường tiếp tuyến gập (Rectangular),\nthêm lỗ tròn ở giao hai tiếp tuyến (Circular). Tách hai cánh ở góc — bắt buộc để trải được khi hai cánh kề nhau.",
        "ObnoRix", "Legacy")
    { }

    public override Guid ComponentGuid => new Guid("7A2E4C61-9B8D-4E15-A6F3-2C0B5D8E1F94");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Corner Relief";
    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmCornerReliefComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm tôn có hai cánh kề nhau ở một góc.", GH_ParamAccess.item);
        pManager.AddPointParameter("Corner", "C", "Điểm ở góc NGOÀI nơi hai chỗ gập gặp nhau.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Type", "Ty", "0 = Rectangular · 1 = Circular.", GH_ParamAccess.item, 0);
        pManager.AddNumberParameter("Offset", "O", "Lùi relief vào trong qua hai đường tiếp tuyến gập (≥ 0).", GH_ParamAccess.item, 0.5);
        pManager.AddNumberParameter("Diameter", "D", "Circular: đường kính lỗ tâm ở giao hai tiếp tuyến gập.", GH_ParamAccess.item, 10);
        // Names the Type values in the order of SmReliefType as cast in the solve: 0 is
        // Rectangular and 1 is Circular.
        SmGh.Named(pManager[2], "Rectangular", "Circular");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm đã khoét relief.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "R", "Relief và hai chỗ gập tìm được.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        var caller = this;
        Brep? brep = null;
        var corner = Point3d.Unset;
        int type = 0;
        double offset = 0, diameter = 0;
        if (!DA.GetData(0, ref brep) || brep is null) return;
        // Without a corner point the engine has nothing to locate the relief with, so the solve
        // warns and stops instead of calling it with Point3d.Unset.
        if (!DA.GetData(1, ref corner)) { caller.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chỉ góc."); return; }
        DA.GetData(2, ref type);
        DA.GetData(3, ref offset);
        DA.GetData(4, ref diameter);
        // Only Type is range-checked. Offset and diameter are passed for both types unchanged,
        // even though the diameter input is described for Circular only.
        if (type is < 0 or > 1) { caller.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0 hoặc 1."); return; }
        var result = SmCornerEngine.CornerRelief(brep, corner, (SmReliefType)type, offset, diameter, SmGh.DocTolerance);
        SmFeatureOutput.Put(this, DA, result, 1, brep);
    }
}

/// <summary>SM Closed Corner: kéo phần thẳng của cánh A tới cánh B, chừa khe Gap; Underlap hoặc Overlap.
/// Thay bằng Closed Corner.</summary>
public class SmClosedCornerComponent : LicensedGHComponent
{
    public SmClosedCornerComponent() : base("SM Closed Corner", "SMClose",
        "Như Closed Corner của SolidWorks: kéo phần THẲNG của cánh A tới cánh B chừa khe Gap. Underlap: A dừng trước mặt trong B.\nOverlap: A phủ tới mặt ngoài B, B kéo tới mặt trong A. Vùng gập giữ relief nên vẫn trải được.",
        "ObnoRix", "Legacy")
    { }

    public override Guid ComponentGuid => new Guid("C4E8A1B3-5D7F-4A92-8B6E-0F3D1C9A7E52");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Closed Corner";
    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmClosedCornerComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm có hai cánh vuông góc đã tách góc (Corner Relief).", GH_ParamAccess.item);
        pManager.AddPointParameter("Face A", "FA", "Điểm trên MẶT NGOÀI phẳng của cánh được kéo.", GH_ParamAccess.item);
        pManager.AddPointParameter("Face B", "FB", "Điểm trên MẶT NGOÀI phẳng của cánh kia.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Type", "Ty", "0 = Underlap (A đối đầu mặt trong B, B phủ) · 1 = Overlap (A phủ đầu B).", GH_ParamAccess.item, 0);
        pManager.AddNumberParameter("Gap", "G", "Khe giữa hai cánh (> 0).", GH_ParamAccess.item, 0.5);
        // Names the Type values in the order of SmClosedCornerType as cast in the solve: 0 is
        // Underlap and 1 is Overlap.
        SmGh.Named(pManager[3], "Underlap", "Overlap");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm đã khép góc.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "R", "Kiểu, khe.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        var caller = this;
        Brep? brep = null;
        var faceA = Point3d.Unset;
        var faceB = Point3d.Unset;
        int type = 0;
        double gap = 0;
        if (!DA.GetData(0, ref brep) || brep is null) return;
        // Both face points are required. Because of short-circuit evaluation, FB is not read at
        // all when FA is missing, and either gap raises the same warning without calling the
        // engine.
        if (!DA.GetData(1, ref faceA) || !DA.GetData(2, ref faceB)) { caller.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chỉ hai mặt cánh."); return; }
        DA.GetData(3, ref type);
        DA.GetData(4, ref gap);
        if (type is < 0 or > 1) { caller.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0 hoặc 1."); return; }
        // The gap goes to the engine unchecked, although the input asks for a value greater than
        // zero.
        var result = SmCornerEngine.ClosedCorner(brep, faceA, faceB, (SmClosedCornerType)type, gap, SmGh.DocTolerance);
        SmFeatureOutput.Put(this, DA, result, 1, brep);
    }
}

/// <summary>SM Rip: xẻ khe dọc cạnh góc ngoài giữa hai vách để khối vỏ trải được; Corner relief (mặc định bật)
/// khoét cột vuông t + Gap ở góc. Thay bằng Insert Bends (Rips).</summary>
public class SmRipComponent : SmPickComponent
{
    /// <summary>
    /// Like Miter Flange, this class derives from SmPickComponent, which supplies PickMany for the
    /// Edges input.
    /// </summary>
    public SmRipComponent() : base("SM Rip", "SMRip",
        "Như Rip của SolidWorks: xẻ khe dọc cạnh góc ngoài giữa hai vách để khối vỏ (shell) trải được. Corner relief (mặc định\nbật, như relief tự động của SolidWorks ở góc ba chỗ gập) khoét cột vuông t + Gap để hai vách không chồng khi trải.",
        "ObnoRix", "Legacy")
    { }

    public override Guid ComponentGuid => new Guid("2F9B3D75-8C1E-4A06-B7D4-5E2A9C6F0B13");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Insert Bends (Rips)";
    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmRipComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Khối vỏ tôn (ví dụ hộp shell).", GH_ParamAccess.item);
        pManager.AddGenericParameter("Edges", "E",
            "Cạnh góc ngoài cần xẻ: số thứ tự (hiện trên viewport khi chọn component), điểm gần cạnh hoặc curve.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Gap", "G", "Bề rộng khe xẻ.", GH_ParamAccess.item, 0.5);
        pManager.AddBooleanParameter("Corner relief", "CR", "Khoét cột vuông t + Gap ở góc (khuyên bật).", GH_ParamAccess.item, true);
        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Khối đã xẻ.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "R", "Số cạnh, khe.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        Brep? brep = null;
        var selection = new List<IGH_Goo>();
        double gap = 0;
        // relief starts true, matching the default registered for the Corner relief input.
        bool relief = true;
        if (!DA.GetData(0, ref brep) || brep is null) return;
        DA.GetDataList(1, selection);
        // Thickness is measured before the edges are picked because it feeds the construction of
        // the candidate list.
        var thickness = SmCornerEngine.MeasureThickness(brep, SmGh.DocTolerance);

        // A finite thickness t is doubled before being passed; for example, t = 1.5 gives 3. A
        // non-finite measurement, infinity or NaN, is replaced by 0.
        var pick = SmPick.ConvexEdges(brep,
            double.IsFinite(thickness) ? 2d * thickness : 0d, SmGh.DocTolerance);
        // Gap and Corner relief are read only after a successful pick, so a failed selection stops
        // the solve before they matter.
        if (!PickMany(selection, pick, "cạnh góc (Edges)", false, out var edges)) return;
        DA.GetData(2, ref gap);
        DA.GetData(3, ref relief);
        // The engine gets the picked edges, the gap and the relief flag; Put then writes the Brep
        // and uses Report index 1.
        var result = SmCornerEngine.Rip(brep, edges, gap, relief,
            SmGh.DocTolerance);
        SmFeatureOutput.Put(this, DA, result, 1, brep);
    }
}

/// <summary>SM Normal Cut: chiếu biên kín lên mặt tấm phẳng gần nhất và cắt đúng một bề dày theo pháp tuyến tấm.
/// Thay bằng Cut.</summary>
public class SmNormalCutComponent : LicensedGHComponent
{
    public SmNormalCutComponent() : base("SM Normal Cut", "SMCut",
        "Như Extruded Cut (Normal cut, Link to thickness) của SolidWorks sheet metal: chiếu biên kín lên mặt tấm phẳng gần nhất và\ncắt ĐÚNG MỘT bề dày theo pháp tuyến tấm — không xuyên sang vách phía sau.",
        "ObnoRix", "Legacy")
    { }

    public override Guid ComponentGuid => new Guid("6E1C9A83-2B5D-4F70-A8E9-3D7B1F4C2A65");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Cut";
    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmNormalCutComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
        // Profiles is not marked optional, but the solve still checks that the list could be read.
        pManager.AddCurveParameter("Profiles", "P", "Biên kín phẳng, song song mặt tấm cần cắt.", GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm đã cắt.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "R", "Số biên, bề dày cắt.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        var caller = this;
        Brep? brep = null;
        var profiles = new List<Curve>();
        if (!DA.GetData(0, ref brep) || brep is null) return;
        // If no profile list is obtained, the solve warns and stops before the engine is called.
        if (!DA.GetDataList(1, profiles)) { caller.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có biên cắt."); return; }
        // Null curves are removed before the call. All others, whether open, non-planar or not
        // parallel to the sheet, are passed to SmCutEngine.NormalCut as given.
        var result = SmCutEngine.NormalCut(brep, profiles.Where(c => c is not null).ToList(), SmGh.DocTolerance);
        SmFeatureOutput.Put(this, DA, result, 1, brep);
    }
}

/// <summary>SM Simple Hole: lỗ tròn tại các điểm, vuông góc mặt tấm phẳng chứa điểm, cắt đúng một bề dày.
/// Thay bằng Hole.</summary>
public class SmHoleComponent : LicensedGHComponent
{
    public SmHoleComponent() : base("SM Simple Hole", "SMHole",
        "Lỗ tròn Ø tại các điểm, vuông góc mặt tấm phẳng chứa điểm, cắt đúng một bề dày (như Simple Hole trên chi tiết tôn).",
        "ObnoRix", "Legacy")
    { }

    public override Guid ComponentGuid => new Guid("A8D3F1C6-7E4B-4952-9C0A-1B6E8D2F5C39");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Hole";
    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmHoleComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
        // Centers is required and Diameter has a default of 6, so a run normally depends only on
        // the points supplied.
        pManager.AddPointParameter("Centers", "C", "Tâm lỗ, nằm trên mặt tấm.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Diameter", "D", "Đường kính lỗ (đơn vị tài liệu).", GH_ParamAccess.item, 6);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm đã khoan.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "R", "Số lỗ, Ø.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        var caller = this;
        Brep? brep = null;
        var centers = new List<Point3d>();
        double diameter = 0;
        if (!DA.GetData(0, ref brep) || brep is null) return;
        // If no center list is obtained, the solve warns and stops before reading the diameter.
        if (!DA.GetDataList(1, centers)) { caller.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có tâm lỗ."); return; }
        DA.GetData(2, ref diameter);
        // Invalid points are filtered out, so a list of only invalid centers reaches
        // SmCutEngine.Hole empty. The diameter is passed unchecked, including zero or negative
        // values.
        var result = SmCutEngine.Hole(brep, centers.Where(p => p.IsValid).ToList(), diameter, SmGh.DocTolerance);
        // Put writes the drilled Brep and the Report at index 1; its return value is not needed
        // because nothing follows.
        SmFeatureOutput.Put(this, DA, result, 1, brep);
    }
}
