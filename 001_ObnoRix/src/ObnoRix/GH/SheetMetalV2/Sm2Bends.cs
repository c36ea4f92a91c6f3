using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Rhino.Geometry;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Kernel.Standards;
using JaldaTec.Parametric.Geometry;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2;

/// <summary>Các tính năng uốn theo đường thẳng (Sketched Bend, Jog) + chi tiết lỗ + Flatten.
/// Đường thẳng phải nằm trên một mặt phẳng của chi tiết (Line + Fixed — giống Siemens chọn
/// mặt trước, chọn phía giữ cố định sau).</summary>
public abstract class Sm2BendLineComponent : Sm2Component
{
    /// <summary>
    /// Every bend-line component gets the same category and subcategory here, so subclasses supply
    /// only their name, nickname and description.
    /// </summary>
    protected Sm2BendLineComponent(string name, string nick, string description)
        : base(name, nick, description, "ObnoRix", "Sheet Metal") { }

    /// <summary>
    /// Output writes to these indices directly: Part goes to 0 and Brep to 1, so their order must
    /// not change.
    /// </summary>
    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
        p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
    }

    /// <summary>Các đầu vào chung: chi tiết + đường thẳng trên mặt + điểm phía giữ cố định.</summary>
    protected static void RegisterLine(GH_InputParamManager p)
    {
        // Read fetches indices 1 and 2 directly and solvers call Sm2.GetPart with index 0, so
        // these three inputs must stay first and in this order.
        p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
        p.AddLineParameter("Line", "Ln", "Đường thẳng nằm trên một mặt phẳng của chi tiết (ở trạng thái gập).", GH_ParamAccess.item);
        p.AddPointParameter("Fixed", "Fx", "Điểm trên mặt, ở PHÍA GIỮ CỐ ĐỊNH.", GH_ParamAccess.item);
    }

    /// <summary>Đọc chi tiết/đường thẳng/điểm; xác định mặt theo đường thẳng.</summary>
    protected static bool Read(GH_Component c, IGH_DataAccess da, SmPart part,
        out string panelId, out Vec2 start, out Vec2 end, out Vec2 fixedPt)
    {
        // The out values are set before any early return so the caller always receives defined
        // values, even when the method returns false.
        panelId = "";
        start = end = fixedPt = default;
        Line ln = Line.Unset;
        Point3d fx = Point3d.Unset;
        // A missing Line or Fixed input returns false without a runtime message, and the solver
        // then stops quietly.
        if (!da.GetData(1, ref ln) || !da.GetData(2, ref fx)) return false;

        // The part is regenerated first so the face lookup sees every feature already in
        // part.Features, including ones added upstream.
        var flat = Sm2.Regen(part);
        // Lookup runs on the folded geometry, with the tolerance floored at 0.05 mm so a
        // tiny document tolerance still lets a line drawn on the folded face match.
        var loc = FaceLocator.ForLine(flat, showFlat: false, ln.From, ln.To, Sm2.ToMm,
            part.Settings.Thickness, tolMm: Math.Max(0.05, Sm2.TolMm * 10));
        if (loc is null)
        {
            c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Đường thẳng không nằm trên mặt phẳng nào của chi tiết.");
            return false;
        }
        // The Fixed point is resolved on the same panel the line was found on. A null result
        // returns false with no message, so a Fixed point off that panel makes the component
        // produce nothing.
        var l = FaceLocator.Local(flat, showFlat: false, loc.Value.PanelId, fx, Sm2.ToMm);
        if (l is null) { return false; }
        // Start, end and fixed point are all returned as Vec2 values in the located panel's frame,
        // and the features store them in that form.
        panelId = loc.Value.PanelId; start = loc.Value.From; end = loc.Value.To; fixedPt = l.Value;
        return true;
    }

    /// <summary>Mã Position 0..3 của component → SketchedBendPosition của engine.</summary>
    protected static readonly SketchedBendPosition[] Positions =
        [SketchedBendPosition.BendCenterline, SketchedBendPosition.MaterialInside, SketchedBendPosition.MaterialOutside, SketchedBendPosition.BendOutside];

    /// <summary>Các đầu vào chung phần uốn: position/angle/radius/direction.</summary>
    protected static void RegisterBendInputs(GH_InputParamManager p, int first)
    {
        // Position is registered at index first, with Angle, Radius and Down following at first+1
        // to first+3. That is why Sketched Bend reads indices 3..6 and Jog reads 6..9.
        p.AddIntegerParameter("Position", "Pos", "0 BendCenterline · 1 MaterialInside · 2 MaterialOutside · 3 BendOutside.",
            GH_ParamAccess.item, 0);
        // Naming must follow the same 0..3 order as Positions, which maps the integer codes onto
        // SketchedBendPosition in the solvers.
        Sm2.Named(p.Param(first), "BendCenterline", "MaterialInside", "MaterialOutside", "BendOutside");
        p.AddNumberParameter("Angle", "A", "Góc uốn (độ).", GH_ParamAccess.item, 90.0);
        // Solvers turn any radius that is not above zero into a null Radius on the feature, so
        // both 0 and negative values mean the part default.
        p.AddNumberParameter("Radius", "R", "Bán kính trong (đơn vị tài liệu); 0 = mặc định của chi tiết.",
            GH_ParamAccess.item, 0.0);
        p.AddBooleanParameter("Down", "Dn", "Gập về phía dưới.", GH_ParamAccess.item, false);
    }

    /// <summary>Output Part + Brep.</summary>
    protected static void Output(GH_Component c, IGH_DataAccess da, SmPart part)
    {
        // Output regenerates again because the feature was just appended, so the reported status
        // and the Brep include it.
        var flat = Sm2.Regen(part);
        Sm2.Report(c, flat, 8);
        da.SetData(0, new GH_Sm2Part(part));
        // The Part is output even when regeneration fails, so downstream components still receive
        // it. Only the Brep is left empty.
        if (flat.Ok) da.SetData(1, Sm2.Folded(c, flat, part));
    }
}

/// <summary>Uốn một mặt theo đường thẳng (Sketched Bend / Edge Bend) — phía chứa điểm Fixed
/// giữ cố định, phía còn lại chuyển động quay. Flat pattern giữ nguyên (đường tâm trải dài).</summary>
public sealed class Sm2SketchedBendComponent : Sm2BendLineComponent
{
    public Sm2SketchedBendComponent()
        : base("Sketched Bend", "SM2SkB", "Uốn một mặt theo đường thẳng vẽ trên nó. Phía chứa điểm Fixed giữ nguyên; flat pattern không đổi.") { }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        RegisterLine(p);                       // 0..2
        RegisterBendInputs(p, 3);              // 3..6
    }

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
        // The part must be obtained before Read, because Read regenerates it to locate the line.
        if (!Sm2.GetPart(da, 0, out var part)) return;
        if (!Read(this, da, part, out var panelId, out var start, out var end, out var fixPt)) return;

        int pos = 0;
        double angle = 90, radiusIn = 0;
        bool down = false;
        // The return values are ignored, so an input that cannot be read keeps the local default:
        // Position 0, 90 degrees, radius 0, direction up.
        da.GetData(3, ref pos); da.GetData(4, ref angle);
        // Radius is a length and goes through Sm2.GetLen; the angle and the integer codes are read
        // raw.
        Sm2.GetLen(da, 5, ref radiusIn); da.GetData(6, ref down);

        // The range is checked before the lookup because an out-of-range int has no entry in
        // Positions.
        if (pos < 0 || pos > 3) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Position phải 0..3."); return; }

        // Example: Position 2, angle 90, radius 0 and Down false give a feature with
        // MaterialOutside, AngleDeg 90, Radius null and Direction Up.
        part.Features.Add(new SketchedBendFeature
        {
            PanelId = panelId,
            LineStart = start, LineEnd = end, FixedPoint = fixPt,
            Position = Positions[pos],
            AngleDeg = angle,
            Radius = radiusIn > 0 ? radiusIn : null,
            Direction = down ? BendDirection.Down : BendDirection.Up,
        });

        Output(this, da, part);
    }

    protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2SketchedBendComponent");
    public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100014");
}

/// <summary>Bậc (Jog) — hai uốn ngược chiều theo đường thẳng trên mặt. Dimension →
/// Offset = chiều cao bậc; Fix projected → giữ chiều dài chiếu của phần di chuyển (bằng vật liệu thêm).</summary>
public sealed class Sm2JogComponent : Sm2BendLineComponent
{
    public Sm2JogComponent()
        : base("Jog", "SM2Jog", "Bậc (jog): hai uốn ngược chiều theo đường thẳng trên mặt. Fix projected = giữ chiều dài chiếu của phần di chuyển (thêm vật liệu).") { }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        RegisterLine(p);                       // 0..2
        p.AddNumberParameter("Offset", "O", "Chiều cao bậc (đơn vị tài liệu).", GH_ParamAccess.item, 10.0);     // 3
        p.AddIntegerParameter("Dimension", "Dim", "0 Outside offset · 1 Inside offset · 2 Reference faces.",
            GH_ParamAccess.item, 0);                                                                            // 4
        // The solver casts dim straight to JogDimension, so these labels depend on that enum's
        // numeric order matching 0, 1, 2.
        Sm2.Named(p.Param(4), "OutsideOffset", "InsideOffset", "ReferenceFaces");
        p.AddBooleanParameter("Fix projected", "Fix", "Giữ chiều dài chiếu của phần di chuyển.", GH_ParamAccess.item, true); // 5
        // Bend inputs start at 6 here because Offset, Dimension and Fix projected occupy indices 3
        // to 5.
        RegisterBendInputs(p, 6);              // 6..9
    }

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
        if (!Sm2.GetPart(da, 0, out var part)) return;
        if (!Read(this, da, part, out var panelId, out var start, out var end, out var fixPt)) return;

        // These defaults match the registered defaults and apply only when a read fails.
        double offset = 10, angle = 90, radiusIn = 0;
        int dim = 0, pos = 0;
        bool fix = true, down = false;
        // Offset is read as a length through Sm2.GetLen. Its sign and zero are not checked here
        // and pass straight to the feature.
        Sm2.GetLen(da, 3, ref offset);
        da.GetData(4, ref dim); da.GetData(5, ref fix);
        da.GetData(6, ref pos);  da.GetData(7, ref angle);
        Sm2.GetLen(da, 8, ref radiusIn); da.GetData(9, ref down);

        // Both enum codes are checked together before they are used.
        if (dim < 0 || dim > 2 || pos < 0 || pos > 3) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Dimension phải 0..2, Position 0..3."); return; }

        // Example: Offset 10, Dimension 1, Fix true and Position 0 give a JogFeature with
        // InsideOffset, FixProjectedLength true and BendCenterline, plus the bend settings shared
        // with Sketched Bend.
        part.Features.Add(new JogFeature
        {
            PanelId = panelId,
            LineStart = start, LineEnd = end, FixedPoint = fixPt,
            Offset = offset,
            Dimension = (JogDimension)dim,
            FixProjectedLength = fix,
            Position = Positions[pos],
            AngleDeg = angle,
            Radius = radiusIn > 0 ? radiusIn : null,
            Direction = down ? BendDirection.Down : BendDirection.Up,
        });

        Output(this, da, part);
    }

    protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2JogComponent");
    public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100015");
}

/// <summary>Chi tiết lỗ tròn xuyên — điểm Point tại mặt trên chi tiết gập; Size là cỡ ren chuẩn ISO 273
/// (M3…M36 — tra bảng) hoặc để trống; Diameter dùng khi Size trống.</summary>
public sealed class Sm2HoleComponent : Sm2Component
{
    public Sm2HoleComponent()
        : base("Hole", "SM2Hole", "Lỗ tròn xuyên tại các điểm nằm trên mặt chi tiết. Size = cỡ ren ISO 273 (M3…M36) hoặc trống = Diameter.", "ObnoRix", "Sheet Metal") { }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);                                    // 0
        p.AddPointParameter("Points", "Pt", "Tâm lỗ (trên mặt chi tiết).", GH_ParamAccess.list);                // 1
        p.AddTextParameter("Size", "Sz", "Cỡ ren ISO 273 (vd M6); trống = dùng Diameter.",
            GH_ParamAccess.item, "");                                                                            // 2
        p.AddNumberParameter("Diameter", "D", "Đường kính (đơn vị tài liệu).", GH_ParamAccess.item, 10.0);      // 3
        // Fit is later cast straight to HoleFit, so the labels rely on that enum's order 0 Fine, 1
        // Normal, 2 Coarse.
        p.AddIntegerParameter("Fit", "F", "0 Fine · 1 Normal · 2 Coarse.", GH_ParamAccess.item, 1);            // 4
        Sm2.Named(p.Param(4), "Fine", "Normal", "Coarse");
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);
        p.AddBrepParameter("Brep", "B", "Hình gập.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
        if (!Sm2.GetPart(da, 0, out var part)) return;
        var pts = new List<Point3d>();
        string size = "";
        double diameter = 10;
        int fit = 1;
        // If the Points list cannot be read, the solver returns before anything is added and
        // leaves both outputs unset.
        if (!da.GetDataList(1, pts)) return;
        da.GetData(2, ref size);
        Sm2.GetLen(da, 3, ref diameter); da.GetData(4, ref fit);

        // The check runs before the (HoleFit) cast, because an out-of-range int would otherwise
        // become an undefined enum value.
        if (fit < 0 || fit > 2) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Fit phải 0..2."); return; }

        // Every point is located against this one regeneration, so holes added in this call cannot
        // change where later points land.
        var flat = Sm2.Regen(part);
        // Gom các điểm theo mặt.
        var byPanel = new Dictionary<string, List<Vec2>>();
        foreach (var wp in pts)
        {
            // The tolerance is ten times Sm2.TolMm but never below 0.05 mm. For example, 0.001 mm
            // gives 0.01, which is raised to 0.05, while 0.02 mm gives 0.2.
            var loc = FaceLocator.AtPoint(flat, showFlat: false, wp, Sm2.ToMm, part.Settings.Thickness,
                tolMm: Math.Max(0.05, Sm2.TolMm * 10));
            // Points off every face are skipped with a warning rather than an error. If all are
            // skipped, no feature is added but both outputs are still written.
            if (loc is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bỏ qua điểm không nằm trên mặt phẳng nào của chi tiết."); continue; }
            // Example: three points, two on panel A and one on panel B, produce two HoleFeatures,
            // with A holding two centers and B one.
            if (!byPanel.TryGetValue(loc.Value.PanelId, out var list)) byPanel[loc.Value.PanelId] = list = [];
            list.Add(loc.Value.Point);
        }
        foreach (var kv in byPanel)
            part.Features.Add(new HoleFeature { PanelId = kv.Key, Centers = kv.Value, Size = (size ?? "").Trim(), Diameter = diameter, Fit = (HoleFit)fit });

        // The part is regenerated after the holes are added, so the report and the Brep include
        // them.
        var after = Sm2.Regen(part);
        Sm2.Report(this, after, 8);
        da.SetData(0, new GH_Sm2Part(part));
        if (after.Ok) da.SetData(1, Sm2.Folded(this, after, part));
    }

    protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2HoleComponent");
    public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100006");
}

/// <summary>Flat pattern đặt trên Plane — dùng đúng bộ phát hiện lõi/bảng uốn như lệnh RIFlatPattern. Output dạng
/// hình học (đường cắt, nét uốn) để dựng sheet.</summary>
public sealed class Sm2FlattenComponent : Sm2Component
{
    public Sm2FlattenComponent()
        : base("Flatten", "SM2Flat", "Flat pattern (cùng lõi/bảng uốn với lệnh RIFlatPattern) đặt trên Plane.", "ObnoRix", "Sheet Metal") { }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Part", "P", "SM2 Part.", GH_ParamAccess.item);                     // 0
        p.AddPlaneParameter("Plane", "Pl", "Mặt phẳng đặt flat (toạ độ flat = toạ độ panel cố định).",
            GH_ParamAccess.item, Plane.WorldXY);                                                  // 1
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddBrepParameter("Flat", "F", "Phôi phẳng dày t.", GH_ParamAccess.item);
        p.AddCurveParameter("Outline", "O", "Biên cắt ngoài.", GH_ParamAccess.list);
        p.AddCurveParameter("Holes", "H", "Lỗ/khoét.", GH_ParamAccess.list);
        p.AddLineParameter("Bend up", "Up", "Đường uốn gập lên.", GH_ParamAccess.list);
        p.AddLineParameter("Bend down", "Dn", "Đường uốn gập xuống.", GH_ParamAccess.list);
        p.AddTextParameter("Notes", "N", "Renvabex chú đường uốn (#thứ tự hướng góc R).", GH_ParamAccess.list);
        p.AddNumberParameter("Length", "L", "Chiều dài hộp bao (đơn vị tài liệu).", GH_ParamAccess.item);
        p.AddNumberParameter("Width", "W", "Chiều rộng hộp bao (đơn vị tài liệu).", GH_ParamAccess.item);
        p.AddCurveParameter("Marks", "Mk", "Vạch khắc.", GH_ParamAccess.list);
    }

    protected override int PrewarmInput => 0;

    protected override void SolveLicensedInstance(IGH_DataAccess da)
    {
        if (!Sm2.GetPart(da, 0, out var part)) return;
        Plane plane = Plane.WorldXY;
        da.GetData(1, ref plane);

        // If Report returns false or there is no flat pattern, the solver returns and every output
        // stays empty.
        var flat = Sm2.Regen(part);
        if (!Sm2.Report(this, flat, 8) || flat.Flat is null) return;

        double toDoc = Sm2.ToDoc;
        FlatPattern fp = flat.Flat;
        var holes = fp.Holes.Select(h => RhinoConvert.ToCurve(h, plane, toDoc)).ToList();
        var outer = fp.Outer.Select(o => RhinoConvert.ToCurve(o, plane, toDoc)).ToList();

        // Phôi phẳng dày t.
        var boxes = Brep.CreatePlanarBreps(outer.Concat(holes), Sm2.Tol);
        if (boxes is { Length: > 0 })
            da.SetData(0, boxes[0].Faces[0].CreateExtrusion(
                new LineCurve(plane.Origin, plane.Origin - plane.ZAxis * part.Settings.Thickness * toDoc), true));
        da.SetDataList(1, outer);
        da.SetDataList(2, holes);
        // The local function maps a bend's 2D centre-line endpoints onto the plane with the same
        // scaling as the curves.
        Line PlanePt(Vec2 a, Vec2 b) => new(
            plane.PointAt(a.X * toDoc, a.Y * toDoc), plane.PointAt(b.X * toDoc, b.Y * toDoc));
        // Bends are split by Direction into the up and down outputs. Notes at index 5 cover all
        // bends in BendLines order, so a note's index matches neither split list alone.
        da.SetDataList(3, fp.BendLines.Where(b => b.Direction == BendDirection.Up).Select(b => PlanePt(b.CenterStart, b.CenterEnd)));
        da.SetDataList(4, fp.BendLines.Where(b => b.Direction == BendDirection.Down).Select(b => PlanePt(b.CenterStart, b.CenterEnd)));
        // Each note is "#" plus the bend order, a space, then the note text; for example, order 3
        // gives "#3 " followed by the note.
        da.SetDataList(5, fp.BendLines.Select(b => "#" + b.Order + " " + b.Note));
        da.SetData(6, Sm2.ToDocLen(fp.BoundingBox.Length));
        da.SetData(7, Sm2.ToDocLen(fp.BoundingBox.Width));
        da.SetDataList(8, fp.Marks.Select(m => RhinoConvert.ToCurve(m, plane, toDoc)));
        Message = string.Format(CultureInfo.InvariantCulture, "{0:0.##} × {1:0.##}", fp.BoundingBox.Length, fp.BoundingBox.Width);
    }

    protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2FlattenComponent");
    public override Guid ComponentGuid => new("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100008");
}
