/*
 * A Grasshopper component, marked obsolete and hidden, that joins two sheet bodies with tabs and
 * slots. It picks an edge of the tab body through the inherited PickOne and reads the count, tab
 * width, protrusion length, clearance and end margin. It then calls SmJoinEngine.TabAndSlot, which
 * returns both modified bodies, a report and an error text through out parameters. On success,
 * each result is handed with its own source body to SmSheetInfo.Carry before output.
 */
using System;
using System.Drawing;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign
{
    public class SmTabSlotComponent : SmPickComponent
    {
        public override Guid ComponentGuid => new Guid("4D8F2A6B-1C3E-4B97-9E5A-7F0C3B8D2A61");
        public override GH_Exposure Exposure => GH_Exposure.primary | GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Tab and Slot";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmTabSlotComponent");

        public SmTabSlotComponent()
            : base("SM Tab and Slot", "SMTabSlot",
                "Như Tab and Slot của SolidWorks: tấm A tì vào mặt tấm B dọc một cạnh; thêm mộng trên A và khoét rãnh tương ứng trong B\n" +
                "(hở Clearance mỗi phía) để hai tấm tự định vị trước khi hàn.", "ObnoRix", "Legacy")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Tab body", "A", "Tấm có mộng.");
            pManager.AddBrepParameter("Slot body", "B", "Tấm có rãnh.");
            pManager.AddGenericParameter("Edge", "E",
                "Cạnh của A nằm trên mặt B: số thứ tự (hiện trên viewport khi chọn component), hướng, điểm gần cạnh " +
                "hoặc curve.");
            pManager.AddIntegerParameter("Count", "N", "Số mộng, chia đều.", GH_ParamAccess.item, 3);
            pManager.AddNumberParameter("Width", "W", "Bề rộng mộng dọc cạnh.",
                GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Length", "L",
                "Chiều nhô của mộng vào B (thường = bề dày B để xuyên).", GH_ParamAccess.item, 2);
            pManager.AddNumberParameter("Clearance", "C", "Khe hở rãnh mỗi phía.",
                GH_ParamAccess.item, 0.1);
            pManager.AddNumberParameter("Margin", "M", "Cách hai đầu cạnh.",
                GH_ParamAccess.item, 10);
            // Only Edge is optional; a missing reference stays null when it is handed to PickOne.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Tab body", "A", "Tấm A có mộng.");
            pManager.AddBrepParameter("Slot body", "B", "Tấm B có rãnh.");
            pManager.AddTextParameter("Report", "R", "Số mộng, kích thước, bước.");
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep tab = null, slot = null;
            IGH_Goo edgeRef = null;
            int count = 0;
            double w = 0, l = 0, clear = 0, margin = 0;
            // Both bodies are required; if either is missing, the solve returns with no outputs.
            if (!DA.GetData(0, ref tab) || tab == null || !DA.GetData(1, ref slot) || slot == null) return;
            DA.GetData(2, ref edgeRef);
            // Edges are looked up on the tab body only, and just the resolved point is passed on
            // to the engine.
            if (!PickOne(edgeRef, SmPick.SheetEdges(tab, SmGh.DocTolerance),
                "cạnh (Edge) của A", out Point3d pt)) return;
            // A failed read here leaves the zero initial value; the registered defaults normally
            // supply the values.
            DA.GetData(3, ref count);
            DA.GetData(4, ref w);
            DA.GetData(5, ref l);
            DA.GetData(6, ref clear);
            DA.GetData(7, ref margin);

            bool ok = SmJoinEngine.TabAndSlot(
                tab, slot, pt, count, w, l, clear, margin, SmGh.DocTolerance,
                out Brep ta, out Brep sl, out string report, out string err);
            // On failure, the error is raised on the component and also written to the Report
            // output with a prefix, leaving both Brep outputs unset.
            if (!ok) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                DA.SetData(2, "KHÔNG DỰNG ĐƯỢC: " + err);
                return;
            }
            // Each result is paired with its own input body: tab with ta, and slot with sl.
            SmSheetInfo.Carry(tab, ta);
            SmSheetInfo.Carry(slot, sl);
            DA.SetData(0, ta);
            DA.SetData(1, sl);
            DA.SetData(2, report);
            // The message shows the requested tab count, not a count read back from the engine.
            Message = count + " mộng";
        }
    }
}
