/*
 * Reads ribs, panels and tab settings, passes them to TabSlotEngine.Solve, and maps the returned
 * ribs, panels, centerlines, tabs, slots and text onto six outputs. The solve runs inside an
 * EscapeWatch scope. A cancellation, an ArgumentException or any other exception ends the run with
 * a message and no geometry outputs. Engine warnings are raised as Remarks and are also appended
 * to the Report after a summary line and the engine's own report lines.
 */
using ObnoRix.Helps;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace ObnoRix.GH;

/// <summary>
/// Mộng – lỗ giữa các rib và panel.
///
/// Rib là tấm phẳng dày, mép rib chạm (hoặc cắm vào) mặt panel phẳng hoặc cong. Với mỗi cặp (rib, panel):
/// mỗi đường ghép có <b>một đường tâm</b> (giữa bề dày rib, trên mặt panel).
/// Dọc theo đường ghép đó đặt mộng; mỗi mộng được khoét một lỗ <b>vừa mộng, dài và rộng hơn Gap</b>
/// (mỗi bên Gap/2), nên các chi tiết lắp không cần khớp tuyệt đối.
/// </summary>
public class XGrooveCurved : LicensedGHComponent
{
    public XGrooveCurved()
        : base("XGroove Joints Curved", "GJ_Curved",
            "Mộng – lỗ (tab & slot) giữa rib phẳng đứng trên panel phẳng hoặc cong: rib được gắn mộng, panel được khoét lỗ vừa mộng cộng khe hở.",
            "ObnoRix", "Architecture")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddBrepParameter("Ribs", "R", "Các rib: tấm PHẲNG dày, mép rib chạm hoặc cắm vào mặt panel.", GH_ParamAccess.list);
        pManager.AddBrepParameter("Panels", "P", "Các panel: tấm dày, phẳng hoặc cong.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Side Offset", "S", "Khoảng từ đầu đường ghép tới mép mộng đầu tiên.", GH_ParamAccess.item, 10.0);
        pManager.AddNumberParameter("Length", "L", "Chiều dài mỗi mộng, đo dọc đường ghép.", GH_ParamAccess.item, 20.0);
        pManager.AddNumberParameter("Gap", "G", "Khe hở lắp ráp: lỗ dài hơn và rộng hơn mộng đúng Gap (mỗi bên Gap/2).", GH_ParamAccess.item, 0.2);
        pManager.AddNumberParameter("Height", "H", "Chiều cao mộng nhô vào panel. 0 = xuyên hết bề dày panel.", GH_ParamAccess.item, 0.0);
        // The count may be lowered per joint line when it does not fit, as the input description
        // states.
        pManager.AddIntegerParameter("Count", "C", "Số mộng trên mỗi đường ghép (tự giảm nếu không đủ chỗ).", GH_ParamAccess.item, 3);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddBrepParameter("Ribs", "R_Out", "Rib đã gắn mộng, cùng thứ tự input.", GH_ParamAccess.list);
        pManager.AddBrepParameter("Panels", "P_Out", "Panel đã khoét lỗ, cùng thứ tự input.", GH_ParamAccess.list);
        pManager.AddCurveParameter("DebugIntersections", "D", "Đường tâm các mối ghép (giữa bề dày rib, trên mặt panel).", GH_ParamAccess.list);
        pManager.AddBrepParameter("Tabs", "T", "Khối mộng riêng (để kiểm / xuất CNC).", GH_ParamAccess.list);
        pManager.AddBrepParameter("Slots", "SL", "Khối dao khoét lỗ (vượt ra ngoài panel để cắt sạch).", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "Rp", "Mỗi cặp rib × panel: số đường ghép, chiều dài, số mộng; cảnh báo.", GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        List<Brep> ribs = new List<Brep>();
        List<Brep> panels = new List<Brep>();
        double sideOffset = 10.0;
        double length = 20.0;
        double gap = 0.2;
        double height = 0.0;
        int count = 3;

        // Ribs and Panels are required; the other inputs keep the defaults set above when not
        // supplied.
        if (!DA.GetDataList(0, ribs)) return;
        if (!DA.GetDataList(1, panels)) return;
        DA.GetData(2, ref sideOffset);
        DA.GetData(3, ref length);
        DA.GetData(4, ref gap);
        DA.GetData(5, ref height);
        DA.GetData(6, ref count);

        // Dung sai lấy từ file Rhino đang mở.
        double absTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
        // No range checks happen here; the values go to the engine exactly as read, together with
        // the tolerance.
        TabSlotEngine.Result result;
        try
        {
            // The using-block disposes the EscapeWatch whether Solve returns or throws.
            using (new EscapeWatch())
            {
                result = TabSlotEngine.Solve(ribs, panels,
                    new TabSlotEngine.Settings(sideOffset, length, gap, height, count, absTol));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves every output empty and shows a short state in the component
            // message instead.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Đã huỷ (Esc) — không có kết quả.");
            Message = "đã huỷ";
            return;
        }
        catch (ArgumentException ex)
        {
            // The argument error text is also written to Report so it can be seen downstream.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
            DA.SetDataList(5, new[] { ex.Message });
            return;
        }
        catch (Exception ex)
        {
            // Any other failure is shown with a prefix and mirrored into Report the same way.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lỗi hình học: " + ex.Message);
            DA.SetDataList(5, new[] { "Lỗi hình học: " + ex.Message });
            return;
        }

        // Each warning is raised here as a Remark and is repeated again at the end of the Report.
        foreach (string w in result.Warnings)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, w);

        // The first report line gives totals taken from the Tabs and Centerlines counts, for
        // example 6 tabs on 2 joint lines.
        var report = new List<string> { $"{result.Tabs.Count} mộng trên {result.Centerlines.Count} đường ghép." };
        report.AddRange(result.Report);
        report.AddRange(result.Warnings);

        DA.SetDataList(0, result.Ribs);
        DA.SetDataList(1, result.Panels);
        DA.SetDataList(2, result.Centerlines);
        DA.SetDataList(3, result.Tabs);
        DA.SetDataList(4, result.Slots);
        DA.SetDataList(5, report);
        // The component label shows the total tab count.
        Message = $"{result.Tabs.Count} mộng";
    }

    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XGrooveCurved");
    public override Guid ComponentGuid => new Guid("C652B1B5-9F16-4C55-8519-5E48B3BA216A");
}
