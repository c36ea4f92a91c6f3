/*
 * Places corner gussets between two thick plates along an axis curve. The component reads both
 * plates, the curve and the thickness, plus optional shape, leg length, end extension and count.
 * It passes these with the tolerance to CornerRibEngine.Solve under an Esc watcher. Cancellation
 * and argument errors end the solution early. Otherwise the gussets are output in the engine's
 * order, with a one-line summary followed by warnings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace RalveLio.GHComponent;

public class Xrib2Brep : LicensedGHComponent
{
    public Xrib2Brep()
        : base("XRib2Brep", "Xr", "Bản mã góc (gusset) giữa hai tấm dày gặp nhau: đặt dọc rail, tựa khít mặt trong hai tấm ở mọi góc (60°, 90°, 120°…, chữ L, chữ T). Rail chỉ quyết định vị trí — vẽ ở góc trong, góc ngoài hay giữa bề dày đều ra cùng kết quả.", "ObnoRix", "Geometry")
    {
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Brep1", "b1", "Tấm thứ nhất (khối kín có bề dày).", GH_ParamAccess.item);
        pManager.AddBrepParameter("Brep2", "b2", "Tấm thứ hai (khối kín có bề dày).", GH_ParamAccess.item);
        pManager.AddCurveParameter("Curve", "crv", "Đường dọc góc ghép; bản mã đặt trên mặt phẳng vuông góc đường này.", GH_ParamAccess.item);
        pManager.AddBooleanParameter("Type", "tri", "false = bản mã vuông (hình bình hành theo góc), true = tam giác.", GH_ParamAccess.item, false);
        pManager.AddNumberParameter("T1", "t1", "Chiều dài cạnh bản mã, đo dọc mặt trong mỗi tấm kể từ góc trong.", GH_ParamAccess.item, 50.0);
        pManager.AddNumberParameter("Extend", "ex", "Khoảng chừa ở hai đầu Curve trước khi chia (âm = kéo dài Curve).", GH_ParamAccess.item, 5.0);
        pManager.AddIntegerParameter("Count", "co", "Số đoạn chia Curve; bản mã đặt ở Count − 1 điểm chia bên trong.", GH_ParamAccess.item, 2);
        pManager.AddNumberParameter("Thickness", "t", "Bề dày bản mã, đối xứng qua mặt phẳng điểm chia.", GH_ParamAccess.item);
        pManager[3].Optional = true;
        pManager[4].Optional = true;
        pManager[5].Optional = true;
        pManager[6].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Breps", "b", "Các bản mã theo thứ tự dọc Curve.", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R", "Số bản mã, diện tích và cảnh báo từng điểm chia.", GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        Brep wall1 = null, wall2 = null;
        Curve axis = null;
        var triangle = false;
        // These locals hold the registered defaults (square shape, leg 50, extend 5, count 2) for
        // when the optional inputs are empty. Thickness has no default and must be wired.
        var width = 50.0;
        var extend = 5.0;
        var count = 2;
        var thickness = 0.0;

        if (!DA.GetData(0, ref wall1)) return;
        if (!DA.GetData(1, ref wall2)) return;
        if (!DA.GetData(2, ref axis)) return;
        DA.GetData(3, ref triangle);
        DA.GetData(4, ref width);
        DA.GetData(5, ref extend);
        DA.GetData(6, ref count);
        if (!DA.GetData(7, ref thickness)) return;

        // The tolerance comes from Helpers.DocTolerance and goes to the engine inside Settings.
        var tol = Helpers.DocTolerance(this);

        CornerRibEngine.Result result;
        try
        {
            // The watcher is disposed when the try block exits, whether Solve returns or throws.
            using var escape = new EscapeWatch();
            result = CornerRibEngine.Solve(wall1, wall2, axis, new CornerRibEngine.Settings(
                triangle, width, extend, count, thickness, tol));
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves both outputs unset.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đã huỷ (Esc) — không có kết quả.");
            Message = "đã huỷ";
            return;
        }
        catch (ArgumentException ex)
        {
            // Argument errors become the only Report line, and Breps stays empty.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            DA.SetDataList(1, new[] { ex.Message });
            return;
        }

        foreach (var warn in result.Warnings)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warn);
        // Zero gussets is flagged as an error, but the empty list and the report are still output.
        if (result.Ribs.Count == 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không tạo được bản mã nào.");

        // Numbers use invariant 0.### formatting, so a leg of 50 prints as 50 and an area of
        // 12.34567 prints as 12.346. Only the first gusset's area is reported. When no gusset was
        // built, the area part becomes a bare full stop, which avoids indexing an empty list.
        var report = new List<string>
        {
            FormattableString.Invariant($"{result.Ribs.Count}/{result.Stations} bản mã {(triangle ? "tam giác" : "vuông")}, cạnh {width:0.###}, dày {thickness:0.###}") +
            (result.Ribs.Count > 0 ? FormattableString.Invariant($", diện tích {result.Ribs[0].Area:0.###}.") : ".")
        };
        report.AddRange(result.Warnings);

        DA.SetDataList(0, result.Ribs.Select(r => r.Brep));
        DA.SetDataList(1, report);
        Message = $"{result.Ribs.Count} rib";
    }

    protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Xrib2Brep");

    public override Guid ComponentGuid => new("484A80EA-256C-47AE-BBF0-366B019ABA79");
}
