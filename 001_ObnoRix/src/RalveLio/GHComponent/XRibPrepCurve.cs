/*
 * Generates ribs across a rail that fit inside a closed envelope brep. The component reads the
 * rail, the envelope and both thicknesses, plus optional count, chamfer and end offset. It packs
 * these with the document tolerance into ShellRibEngine.Settings and calls ShellRibEngine.Solve
 * under an Esc watcher. Cancellation and argument errors end the solution early. Otherwise the
 * ribs are output in the engine's order, with an info list of spacing, rib count and warnings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace RalveLio.GHComponent;

public class XRibPrepCurve : LicensedGHComponent
{
    public XRibPrepCurve()
        : base("XRibPrepCurves", "Ribs", "Vách ngăn (rib) vuông góc rail, vừa khít bên trong khối vỏ sau khi chừa bề dày tấm panel; vát các góc lồi. Dùng được cho dầm thẳng, dầm cong theo rail, tiết diện đa giác, chữ L, tròn.", "ObnoRix", "Geometry")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddCurveParameter("Curve", "crv", "Rail dọc cấu kiện; rib vuông góc rail tại các điểm chia.", GH_ParamAccess.item);
        pManager.AddBrepParameter("Brep", "b", "Khối kín bao ngoài vỏ (mặt ngoài của các tấm panel).", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Count", "n", "Số khoảng chia rail; số rib = Count + 1 (gồm hai đầu đã chừa End Offset).", GH_ParamAccess.item, 2);
        pManager.AddNumberParameter("RibThickness", "rt", "Bề dày rib, đối xứng qua mặt phẳng điểm chia.", GH_ParamAccess.item);
        pManager.AddNumberParameter("PanelThickness", "pt", "Bề dày tấm panel: rib lùi vào trong đúng khoảng này.", GH_ParamAccess.item);
        pManager.AddNumberParameter("Chamfer", "ch", "Vát các góc lồi của rib, đo dọc mỗi cạnh. 0 = không vát.", GH_ParamAccess.item, 0.0);
        pManager.AddNumberParameter("End Offset", "eo", "Khoảng chừa ở hai đầu rail trước khi chia (bản cũ cố định 10).", GH_ParamAccess.item, 10.0);
        pManager[2].Optional = true;
        pManager[5].Optional = true;
        pManager[6].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Ribs", "r", "Các rib theo thứ tự dọc rail.", GH_ParamAccess.list);
        pManager.AddTextParameter("Infos", "i", "Dòng đầu \"Rail Len\" là khoảng cách giữa hai rib; tiếp theo là số rib và cảnh báo.", GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        Curve rail = null;
        Brep envelope = null;
        // These locals hold the registered defaults (count 2, chamfer 0, end offset 10), which
        // apply when the optional inputs are empty.
        int count = 2;
        double ribThickness = 0.0, panelThickness = 0.0, chamfer = 0.0, endOffset = 10.0;

        if (!DA.GetData(0, ref rail)) return;
        if (!DA.GetData(1, ref envelope)) return;
        DA.GetData(2, ref count);
        // Neither thickness has a default, so leaving one unwired stops the solution with nothing
        // output.
        if (!DA.GetData(3, ref ribThickness)) return;
        if (!DA.GetData(4, ref panelThickness)) return;
        DA.GetData(5, ref chamfer);
        DA.GetData(6, ref endOffset);

        var tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

        ShellRibEngine.Result result;
        try
        {
            // The watcher is disposed when the try block exits, whether Solve returns or throws.
            using var escape = new EscapeWatch();
            result = ShellRibEngine.Solve(rail, envelope,
                new ShellRibEngine.Settings(count, ribThickness, panelThickness, chamfer, endOffset, tol));
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves both outputs unset and shows the cancelled message on the
            // component.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ (Esc) — không có kết quả.");
            Message = "đã huỷ";
            return;
        }
        catch (ArgumentException ex)
        {
            // Argument errors become the only Info line, and Ribs stays empty.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            DA.SetDataList(1, new[] { ex.Message });
            return;
        }

        foreach (var warn in result.Warnings)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warn);
        // An empty result is flagged as an error, but the empty rib list and the infos are still
        // output.
        if (result.Ribs.Count == 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không tạo được rib hợp lệ nào.");

        // Spacing is rounded to two decimals with invariant formatting, so 1234.5678 prints as
        // 1234.57. The second line reads built/stations; for example, Ribs: 3/5 means two stations
        // produced no rib.
        var infos = new List<string>
        {
            "Rail Len: " + Math.Round(result.Spacing, 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
            $"Ribs: {result.Ribs.Count}/{result.Stations}"
        };
        infos.AddRange(result.Warnings);

        DA.SetDataList(0, result.Ribs.Select(r => r.Brep));
        DA.SetDataList(1, infos);
        Message = $"{result.Ribs.Count} rib";
    }

    protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XRibPrepCurve");

    public override Guid ComponentGuid => new("55F593F9-33CC-4CEB-85E6-F93A05D01AA6");
}
