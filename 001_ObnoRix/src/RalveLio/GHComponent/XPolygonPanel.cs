/*
 * Builds 3D panels from elevation-labelled text dots and the curves that join them. Dots, curves,
 * base plane, tolerance and snap go to PolygonPanelEngine.Solve. The engine's panels are output
 * twice: joined into as few breps as JoinBreps manages, and one by one. The parsed heights and a
 * text report are output as well. A latch that persists between solutions decides whether to bake,
 * and a bake puts the joined set on the PolygonPanel layer inside a single undo record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent;

public class XPolygonPanel : LicensedGHComponent
{
    /// <summary>
    /// Created on the first solve and then reused, so whatever state it keeps survives between
    /// solutions of this component instance.
    /// </summary>
    private ActionLatch _bakeLatch;

    public XPolygonPanel()
        : base("XPolygonPanel", "Polygon",
            "Dựng tấm 3D từ TextDot cao độ (chữ của dot là cao độ) và các đường nối giữa các dot. Mỗi vòng kín là một tấm; đỉnh tấm là dot nâng lên theo cao độ.",
            "ObnoRix", "Geometry")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddGeometryParameter("TextDots", "td",
            "TextDot có chữ là cao độ: '3.600', '+3,600', 'EL 3.600', '±0.000'… đọc như nhau trên mọi ngôn ngữ Windows.",
            GH_ParamAccess.list);
        pManager.AddCurveParameter("Curves", "crv",
            "Đường nối giữa các dot. Một đường đi qua nhiều dot tự tách thành nhiều cạnh.",
            GH_ParamAccess.list);
        pManager.AddPlaneParameter("Plane", "p",
            "Mặt phẳng nền; cao độ nâng theo pháp tuyến của nó.",
            GH_ParamAccess.item, Plane.WorldXY);
        pManager.AddBooleanParameter("bake", "b",
            "Bật để bake các tấm vào layer PolygonPanel. Tắt rồi bật lại để bake lượt kế tiếp.",
            GH_ParamAccess.item, false);
        pManager.AddNumberParameter("Snap", "s",
            "Khoảng bắt dot vào đường. 0 = tự tính (25% khoảng cách nhỏ nhất giữa hai dot).",
            GH_ParamAccess.item, 0.0);
        pManager[2].Optional = true;
        pManager[3].Optional = true;
        pManager[4].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Polygon", "P", "Các tấm đã nối (như bản cũ).", GH_ParamAccess.list);
        pManager.AddBrepParameter("Panels", "PN", "Từng tấm riêng, thứ tự đọc: trên xuống, trái sang phải.",
            GH_ParamAccess.list);
        pManager.AddNumberParameter("Heights", "H", "Cao độ đọc được của từng TextDot, cùng thứ tự input — để soát.",
            GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R",
            "Số tấm, số cạnh, Snap đã dùng và cảnh báo.", GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        var dots = new List<TextDot>();
        var curves = new List<Curve>();
        var plane = Plane.WorldXY;
        var bake = false;
        var snap = 0.0;

        // Dots and curves are both required; if either cannot be read, the solution ends with no
        // outputs set.
        if (!DA.GetDataList(0, dots)) return;
        if (!DA.GetDataList(1, curves)) return;
        DA.GetData(2, ref plane);
        DA.GetData(3, ref bake);
        DA.GetData(4, ref snap);

        // The latch's return value decides whether this solution bakes, not the raw toggle; the
        // toggle and DA.Iteration are passed in on every solve.
        var doBake = (_bakeLatch ?? (_bakeLatch = CreateLatch())).Fire(DA.Iteration, bake);
        // When there is no active Rhino document, a tolerance of 0.01 is used for both solving and
        // joining.
        var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

        PolygonPanelEngine.Result result;
        try
        {
            // Null dots become null entries instead of being dropped, so positions in the list
            // passed on still match the input list.
            result = PolygonPanelEngine.Solve(
                dots.Select(d => d == null ? null : new PolygonPanelEngine.Dot(d.Point, d.Text)).ToList(),
                curves, plane, tol, snap);
        }
        catch (ArgumentException ex)
        {
            // Argument errors are shown as-is and become the only Report line, and the other three
            // outputs stay empty.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            DA.SetDataList(3, new[] { ex.Message });
            return;
        }
        catch (Exception ex)
        {
            // Any other exception is reported the same way, with a geometry-error prefix.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lỗi hình học: " + ex.Message);
            DA.SetDataList(3, new[] { "Lỗi hình học: " + ex.Message });
            return;
        }

        foreach (var warn in result.Warnings)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warn);

        var panels = result.Panels.Select(p => p.Brep).ToList();
        // JoinBreps may return null, and null or invalid results are filtered out. If nothing
        // valid survives, the unjoined panels are output instead. For example, five panels that
        // share edges can come back as one brep in Polygon while Panels still lists five.
        var joined = Brep.JoinBreps(panels, tol)?.Where(b => b != null && b.IsValid).ToList()
                     ?? new List<Brep>();
        var outPanels = joined.Count > 0 ? joined : panels;

        // Panels are classed by corner count: 3 is a triangle, 4 is a quad and more than 4 is a
        // polygon. Edges and snap use invariant formatting, so a snap of 0.123456 prints as 0.1235
        // whatever the Windows culture.
        var report = new List<string>
        {
            $"{panels.Count} tấm ({result.Panels.Count(p => p.DotIndices.Length == 3)} tam giác, " +
            $"{result.Panels.Count(p => p.DotIndices.Length == 4)} tứ giác, " +
            $"{result.Panels.Count(p => p.DotIndices.Length > 4)} đa giác); " +
            FormattableString.Invariant($"{result.Edges} cạnh; Snap {result.Snap:G4}.")
        };
        report.AddRange(result.Warnings);

        // Baking runs after the report is built, so the bake line is appended last. It bakes the
        // joined set rather than the individual panels.
        if (doBake) BakePanels(outPanels, report);

        DA.SetDataList(0, outPanels);
        DA.SetDataList(1, panels);
        DA.SetDataList(2, result.Heights);
        DA.SetDataList(3, report);
        Message = $"{panels.Count} tấm";
    }

    private void BakePanels(List<Brep> panels, List<string> report)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc == null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không có Rhino document để bake.");
            return;
        }

        // All additions share one undo record, so a single Undo removes the whole batch.
        var record = doc.BeginUndoRecord("ObnoRix XPolygonPanel Bake");
        try
        {
            var layer = UsefulFunctions.GetOrCreateLayer(doc, "PolygonPanel");
            var attrs = new ObjectAttributes { LayerIndex = layer.Index };
            var added = 0;
            foreach (var panel in panels)
            {
                // AddBrep returns Guid.Empty on failure; those panels get a warning and are left
                // out of the count.
                if (doc.Objects.AddBrep(panel, attrs) != Guid.Empty) added++;
                else AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Một panel không bake được.");
            }
            report.Add($"Đã bake {added} đối tượng vào layer PolygonPanel.");
        }
        finally
        {
            // This runs even if baking throws, and it closes the record only when BeginUndoRecord
            // returned a nonzero serial.
            if (record != 0) doc.EndUndoRecord(record);
        }
    }

    protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XPolygonPanel");

    public override Guid ComponentGuid => new("0ECE5359-DB2E-4239-B21A-F495E14BF87F");
}
