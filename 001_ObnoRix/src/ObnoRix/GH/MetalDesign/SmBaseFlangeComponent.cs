/*
 * Builds a closed sheet-metal solid from a sketch curve. It reads the profile, optional holes,
 * thickness, inner bend radius, extrusion depth, material side, extrusion direction, an optional
 * plane and a start offset, and passes them all to SmFlangeEngine.BaseFlange with the document
 * tolerance. It then publishes the solid, one axis line and one label per bend, and a text report.
 * An open profile yields bends, and a closed profile yields a flat tab, which is what the
 * component message shows. The report is written before the success check, so it reaches its
 * output even when building fails.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign;

/// <summary>Như Base Flange/Tab của SolidWorks: dựng Brep đặc kín từ profile + thông số.
/// Ra kín → nối thẳng vào SM Edge Flange hoặc Sheet Metal Unfold.</summary>
public class SmBaseFlangeComponent : LicensedGHComponent
{
    public SmBaseFlangeComponent() : base("SM Base Flange", "SMBase",
        "Như Base Flange/Tab của SolidWorks. Profile HỞ (polyline) → tấm tôn gập: đường phác là một mặt tấm, mỗi góc\nthành chỗ gập bán kính trong Radius, đùn theo Depth. Profile KÍN (+ Holes) → tấm phẳng (Tab) dày Thickness.\nRa Brep đặc kín — nối thẳng vào SM Edge Flange hoặc Sheet Metal Unfold.",
        "ObnoRix", "Legacy")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // The profile is the only input whose absence ends the solve. It is read as a single item,
        // so each solve handles exactly one sketch.
        pManager.AddCurveParameter("Profile", "Pr", "Đường phác: polyline HỞ (tôn gập) hoặc curve KÍN phẳng (tấm Tab).", GH_ParamAccess.item);
        pManager.AddCurveParameter("Holes", "H", "Lỗ cho Tab (curve kín cùng mặt phẳng). Bỏ qua với profile hở.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Thickness", "T", "Bề dày t (đơn vị tài liệu).", GH_ParamAccess.item, 2.0);
        pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG r ở mọi chỗ gập (đơn vị tài liệu); 0 = góc sắc.", GH_ParamAccess.item, 2.0);
        pManager.AddNumberParameter("Depth", "D", "Chiều đùn của tôn gập (bề rộng tấm), đơn vị tài liệu.", GH_ParamAccess.item, 100.0);
        pManager.AddBooleanParameter("Flip side", "Fs", "Đổi phía vật liệu so với đường phác (mặc định: bên TRÁI hướng đi, nhìn từ pháp tuyến mặt phẳng phác).", GH_ParamAccess.item, false);
        pManager.AddIntegerParameter("Direction", "Dir", "Hướng đùn: 0 = theo pháp tuyến mặt phẳng phác · 1 = ngược lại · 2 = đối xứng hai phía.", GH_ParamAccess.item, 0);
        // Attaches the three labels to the Direction parameter just added. Their order must match
        // the values 0, 1 and 2 that the engine receives as dir.
        SmGh.Named(pManager[pManager.ParamCount - 1], new[] { "Theo pháp tuyến", "Ngược lại", "Đối xứng" });
        pManager.AddPlaneParameter("Plane", "Pl", "Mặt phẳng phác — chỉ cần khi profile là MỘT đoạn thẳng (không tự suy ra được).", GH_ParamAccess.item);
        pManager.AddNumberParameter("Start offset", "SO", "(SolidWorks 2026 \"From: Offset\") Khối bắt đầu cách mặt phẳng phác một khoảng theo hướng đùn; 0 = ngay mặt phác.", GH_ParamAccess.item, 0.0);
        // Only Holes (index 1) and Plane (index 7) are optional; every other input either has a
        // default or is required. These indexes, like every GetData index below, depend on the
        // registration order above, so inserting a parameter shifts them all.
        pManager[1].Optional = pManager[7].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Khối tôn đặc kín.", GH_ParamAccess.item);
        pManager.AddLineParameter("Bend Axes", "Ax", "Trục các chỗ gập (tâm cung trong).", GH_ParamAccess.list);
        pManager.AddTextParameter("Bend Info", "BI", "Từng chỗ gập: góc, bán kính trong.", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        Curve profile = null;
        var holes = new List<Curve>();
        double thickness = 0, radius = 0, depth = 0;
        bool flip = false;
        int dir = 0;
        Plane plane = Plane.Unset;
        // A missing or null profile returns silently, with no runtime message, and leaves every
        // output empty.
        if (!DA.GetData(0, ref profile) || profile == null) return;
        DA.GetDataList(1, holes);
        DA.GetData(2, ref thickness);
        DA.GetData(3, ref radius);
        DA.GetData(4, ref depth);
        DA.GetData(5, ref flip);
        DA.GetData(6, ref dir);
        // hasPlane is true only when a plane was supplied and is valid. An invalid plane is
        // treated as if none were given.
        bool hasPlane = DA.GetData(7, ref plane) && plane.IsValid;
        double startOffset = 0;
        DA.GetData(8, ref startOffset);

        // A null Plane? tells the engine that no sketch plane was supplied.
        var res = SmFlangeEngine.BaseFlange(profile, holes, hasPlane ? plane : (Plane?)null,
            thickness, radius, depth, flip, dir, startOffset, SmGh.DocTolerance);
        // Setting the report before the Ok check means a failed build still explains itself on
        // output 3, while res.Error appears as the error bubble.
        DA.SetData(3, res.Report);
        if (!res.Ok)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, res.Error);
            return;
        }
        // Warnings are raised only on success; a failed build shows just its error.
        foreach (var w in res.Warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
        var ci = System.Globalization.CultureInfo.CurrentCulture;
        DA.SetData(0, res.Solid);
        DA.SetDataList(1, res.Bends.Select(b => b.Axis));
        // Each label gets the bend's position i in res.Bends, so label numbering matches the order
        // of the axis lines on output 1.
        DA.SetDataList(2, res.Bends.Select((b, i) => b.Label(ci, i)));
        // The message depends on whether the input profile is closed, not on the result. For an
        // open profile it shows res.Bends.Count, so two bends give "2 gập".
        Message = profile.IsClosed ? "Tab" : $"{res.Bends.Count} gập";
    }

    /// <summary>
    /// Grasshopper uses this GUID to match the component in saved definitions, so changing it stops
    /// existing files from finding it.
    /// </summary>
    public override Guid ComponentGuid => new("B6F1A2C3-8D4E-4F5A-9B0C-1D2E3F4A5B67");
    public override GH_Exposure Exposure => GH_Exposure.hidden;
    /// <summary>
    /// Together with the hidden exposure, this keeps the component off the toolbar while
    /// definitions that already use it still load. ReplacedBy names the component to use instead.
    /// </summary>
    public override bool Obsolete => true;
    protected override string ReplacedBy => "Base Flange";
    protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmBaseFlangeComponent");
}
