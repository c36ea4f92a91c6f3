/*
 * Two sheet-metal feature components that check their Grasshopper inputs and pass the geometry
 * work to SmCutEngine, using SmGh.DocTolerance as the tolerance. SmVentComponent drops invalid
 * ribs and null spars, asks SmCutEngine.Vent for the cut Brep together with the opening outlines,
 * and hands the result to SmFeatureOutput.Put. It sets the openings only when Put returns true.
 * SmCrossBreakComponent checks the break angle and asks SmCutEngine.CrossBreak for the diagonal
 * lines of the face marked by a point. It then reports the angle, the direction and the diagonal
 * length as text; the angle and direction are never passed to the geometry call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign;

/// <summary>SM Vent: lưới gân + dầm với biên ngoài, xuất Brep đã khoét và biên các lỗ thông gió.</summary>
public class SmVentComponent : LicensedGHComponent
{
    public SmVentComponent() : base("SM Vent", "SMVent",
        "Như Vent của SolidWorks: vùng Boundary trừ gân (Ribs, dày Rib width, kéo qua hết vùng) và dầm (Spars, curve kín dày\nSpar width) — phần còn lại là lỗ thông gió, cắt đúng một bề dày.",
        "ObnoRix", "SheetMetal")
    { }
    /// <summary>
    /// Grasshopper identifies saved instances of this component by this GUID, so it must not
    /// change.
    /// </summary>
    public override Guid ComponentGuid => new("3B7F0E25-9A6C-4D81-B2E4-8C5A1D7F3E06");
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    protected override Bitmap? Icon => Helps.Helpers.BitmapFromResource("Icons/SmVentComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
        pManager.AddCurveParameter("Boundary", "Bd", "Biên ngoài vùng thông gió (kín, phẳng, trên mặt tấm).", GH_ParamAccess.item);
        pManager.AddLineParameter("Ribs", "Rb", "Gân (đường thẳng) — vật liệu giữ lại.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Rib width", "Rw", "Bề rộng gân.", GH_ParamAccess.item, 3.0);
        pManager.AddCurveParameter("Spars", "Sp", "Dầm (curve kín) — vành vật liệu giữ lại.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Spar width", "Sw", "Bề rộng dầm.", GH_ParamAccess.item, 3.0);
        // Ribs and Spars are optional, so either list can reach Vent empty.
        pManager[2].Optional = true;
        pManager[4].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm đã khoét lỗ thông gió.", GH_ParamAccess.item);
        pManager.AddCurveParameter("Openings", "O", "Biên các lỗ.", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R", "Số lỗ.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        Brep? brep = null;
        Curve? boundary = null;
        List<Line> ribs = new();
        List<Curve> spars = new();
        // These zeros are only starting values; the registered defaults of 3.0 normally replace
        // them.
        double ribW = 0, sparW = 0;
        // A missing Brep ends the solve silently, while a missing Boundary below also raises a
        // Warning.
        if (!DA.GetData(0, ref brep) || brep == null) return;
        if (!DA.GetData(1, ref boundary) || boundary == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có Boundary."); return; }
        DA.GetDataList(2, ribs);
        DA.GetData(3, ref ribW);
        DA.GetDataList(4, spars);
        DA.GetData(5, ref sparW);

        // Invalid lines and null curves are removed first, so Vent receives only usable ribs and
        // spars; the rib and spar widths are passed unchecked.
        SmBuildResult res = SmCutEngine.Vent(brep, boundary,
            ribs.Where(l => l.IsValid).ToList(), ribW,
            spars.Where(s => s != null).ToList(), sparW,
            SmGh.DocTolerance, out List<Curve> openings);
        // When Put returns false the solve stops here, and the Openings output and the caption are
        // left unset.
        if (!SmFeatureOutput.Put(this, DA, res, 2, brep)) return;
        DA.SetDataList(1, openings);
        // The caption shows the number of opening outlines that Vent returned.
        Message = $"{openings.Count} lỗ";
    }
}

/// <summary>SM Cross Break: đường X trên mặt tấm tứ giác — tăng cứng tấm lớn, xuất đường làm lớp đánh dấu dập (không đổi khối).</summary>
public class SmCrossBreakComponent : LicensedGHComponent
{
    public SmCrossBreakComponent() : base("SM Cross Break", "SMXBreak",
        "Như Cross-Break của SolidWorks: đánh dấu X trên mặt tấm tứ giác (tăng cứng tấm lớn bằng dập nhẹ). Giống SolidWorks, đây là\nđặc trưng MỸ THUẬT — không đổi khối; ra hai đường chéo và thông số để đưa lên bản vẽ / DXF lớp đánh dấu.",
        "ObnoRix", "SheetMetal")
    { }
    /// <summary>
    /// This GUID ties saved definitions to this component and must stay fixed.
    /// </summary>
    public override Guid ComponentGuid => new("9D4A6C18-3F2E-4B75-A0D9-6E1C8B3F5A27");
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    protected override Bitmap? Icon => Helps.Helpers.BitmapFromResource("Icons/SmCrossBreakComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
        pManager.AddPointParameter("Face", "F", "Điểm trên mặt tứ giác cần cross-break.", GH_ParamAccess.item);
        // The break angle and the Up flag only feed the Info text; CrossBreak is called without
        // them.
        pManager.AddNumberParameter("Break angle", "A", "Góc dập (độ) — chỉ là thông số renvabex chú.", GH_ParamAccess.item, 2.0);
        pManager.AddBooleanParameter("Up", "U", "Hướng dập: True = lồi về phía mặt đã chọn.", GH_ParamAccess.item, true);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddCurveParameter("Lines", "L", "Hai đường chéo cross-break.", GH_ParamAccess.list);
        pManager.AddTextParameter("Info", "I", "Thông số cross-break.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        Brep? brep = null;
        // Point3d.Unset is only the starting value; the solve returns early if no point arrives.
        Point3d face = Point3d.Unset;
        double angle = 0;
        bool up = true;
        if (!DA.GetData(0, ref brep) || brep == null) return;
        if (!DA.GetData(1, ref face)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chỉ mặt."); return; }
        DA.GetData(2, ref angle);
        DA.GetData(3, ref up);
        // The test excludes both ends of the range and, being negated, also rejects NaN; for
        // example 2 passes while 0 and 45 fail.
        if (!(angle > 0 && angle < 45)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Break angle phải trong (0°; 45°)."); return; }

        // On failure the reason from whyNot is shown as an Error and no lines are output.
        if (!SmCutEngine.CrossBreak(brep, face, SmGh.DocTolerance, out List<Curve> lines, out string whyNot))
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, whyNot); return; }
        DA.SetDataList(0, lines);
        // The text uses the length of the first returned line; for example, angle 2, Up true and a
        // 1000 × 1000 face would give "Cross-break 2° UP · 2 đường chéo dài 1414.214".
        DA.SetData(1, string.Format(System.Globalization.CultureInfo.CurrentCulture,
            "Cross-break {0:0.##}° {1} · 2 đường chéo dài {2:0.###}", angle, up ? "UP" : "DOWN", lines[0].GetLength()));
    }
}
