/*
 * Reads ribs, panels and joint settings, hands them with the document tolerance to
 * TabSlotEngine.Solve, and copies its rib, panel, centerline, tab and slot lists to the outputs.
 * An ArgumentException from the engine becomes an error message and the only output set, in
 * Report. Engine warnings are raised on the component and also appended to the Report list after a
 * summary line and the engine's own report lines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils;

namespace BelbeVan.GH
{
    // Mộng-lỗ (tab & slot) giữa rib phẳng và panel phẳng hoặc cong.
    public class XGrooveCurved : LicensedGHComponent
    {
        public XGrooveCurved()
            : base("XGroove Joints Curved", "GJ_Curved",
                "Mộng – lỗ (tab & slot) giữa rib phẳng đứng trên panel phẳng hoặc cong: rib được gắn mộng, panel được khoét lỗ vừa mộng cộng khe hở.",
                "ObnoRix", "Joints")
        {
        }

        /// <summary>
        /// Solve reads these by index 0 to 6, so inserting or reordering a parameter means changing
        /// every GetData index below.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Ribs", "R", "Các rib: tấm PHẲNG dày, mép rib chạm hoặc cắm vào mặt panel.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Panels", "P", "Các panel: tấm dày, phẳng hoặc cong.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Side Offset", "S", "Khoảng từ đầu đường ghép tới mép mộng đầu tiên.", GH_ParamAccess.item, 10.0);
            pManager.AddNumberParameter("Length", "L", "Chiều dài mỗi mộng, đo dọc đường ghép.", GH_ParamAccess.item, 20.0);
            pManager.AddNumberParameter("Gap", "G", "Khe hở lắp ráp: lỗ dài hơn và rộng hơn mộng đúng Gap (mỗi bên Gap/2).", GH_ParamAccess.item, 0.2);
            pManager.AddNumberParameter("Height", "H", "Chiều cao mộng nhô vào panel. 0 = xuyên hết bề dày panel.", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Count", "C", "Số mộng trên mỗi đường ghép (tự giảm nếu không đủ chỗ).", GH_ParamAccess.item, 3);
        }

        /// <summary>
        /// Indexes 0 to 5 here must match the SetDataList calls at the end of Solve.
        /// </summary>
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
            var ribs = new List<Brep>();
            var panels = new List<Brep>();
            double side = 10, length = 20, gap = 0.2, height = 0;
            int count = 3;

            // Ribs and panels are required: if either list can't be read, Solve returns with no
            // outputs set. The other inputs keep the initial values above, which match the
            // registered defaults, when GetData fails.
            if (!DA.GetDataList(0, ribs)) return;
            if (!DA.GetDataList(1, panels)) return;
            DA.GetData(2, ref side);
            DA.GetData(3, ref length);
            DA.GetData(4, ref gap);
            DA.GetData(5, ref height);
            DA.GetData(6, ref count);

            // Without an active Rhino document the tolerance falls back to 0.01 model units.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;

            TabSlotEngine.Result result;
            try
            {
                // Settings are positional, so side, length, gap, height, count and tol must stay
                // in the constructor's order.
                result = TabSlotEngine.Solve(ribs, panels,
                    new TabSlotEngine.Settings(side, length, gap, height, count, tol));
            }
            catch (ArgumentException ex)
            {
                // The error text also goes to Report so it shows downstream, while the geometry
                // outputs stay empty.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetDataList(5, new[] { ex.Message });
                return;
            }

            foreach (string w in result.Warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            // With 6 tabs on 2 centerlines the first line reads "6 mộng trên 2 đường ghép."
            var allReport = new List<string>
            {
                $"{result.Tabs.Count} mộng trên {result.Centerlines.Count} đường ghép.",
            };
            allReport.AddRange(result.Report);
            allReport.AddRange(result.Warnings);

            DA.SetDataList(0, result.Ribs);
            DA.SetDataList(1, result.Panels);
            DA.SetDataList(2, result.Centerlines);
            DA.SetDataList(3, result.Tabs);
            DA.SetDataList(4, result.Slots);
            DA.SetDataList(5, allReport);
            // Shows the tab count under the component on the canvas.
            Message = $"{result.Tabs.Count} mộng";
        }

        protected override Bitmap? Icon => Helpers.BitmapFromResource("Icons/XGrooveCurved");

        /// <summary>
        /// Grasshopper identifies saved component instances by this GUID, so changing it breaks
        /// existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C652B1B5-9F16-4C55-8519-5E48B3BA216A");
    }
}
