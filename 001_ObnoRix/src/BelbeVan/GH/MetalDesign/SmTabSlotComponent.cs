/*
 * Cuts tabs on one sheet and matching slots in another. The edge of the tab body that lies on the
 * slot body is picked from the tab body's SmPick.SheetEdges, and then count, width, length,
 * clearance and margin go to SmJoinEngine.TabAndSlot. That call returns success along with both
 * modified solids, a report and an error text. On success each new solid receives the sheet
 * parameters of its own source through Carry.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Drawing;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Như Tab and Slot của SolidWorks: tấm A tì vào mặt tấm B dọc một cạnh; thêm
    /// mộng trên A và khoét rãnh tương ứng trong B (hở Clearance mỗi phía) để hai
    /// tấm tự định vị trước khi hàn.
    /// </summary>
    public class SmTabSlotComponent : SmPickComponent
    {
        public SmTabSlotComponent()
          : base("SM Tab and Slot", "SMTabSlot",
                 "Như Tab and Slot của SolidWorks: tấm A tì vào mặt tấm B dọc một cạnh; thêm mộng trên A và khoét rãnh tương ứng trong B\n" +
                 "(hở Clearance mỗi phía) để hai tấm tự định vị trước khi hàn.",
                 "ObnoRix", "SheetMetal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Tab body", "A", "Tấm có mộng.", GH_ParamAccess.item);
            pManager.AddBrepParameter("Slot body", "B", "Tấm có rãnh.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Edge", "E", "Cạnh của A nằm trên mặt B: số thứ tự (hiện trên viewport khi chọn component), hướng, điểm gần cạnh hoặc curve.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Count", "N", "Số mộng, chia đều.", GH_ParamAccess.item, 3);
            pManager.AddNumberParameter("Width", "W", "Bề rộng mộng dọc cạnh.", GH_ParamAccess.item, 10.0);
            pManager.AddNumberParameter("Length", "L", "Chiều nhô của mộng vào B (thường = bề dày B để xuyên).", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Clearance", "C", "Khe hở rãnh mỗi phía.", GH_ParamAccess.item, 0.1);
            pManager.AddNumberParameter("Margin", "M", "Cách hai đầu cạnh.", GH_ParamAccess.item, 10.0);
            // Only Edge is optional. Both bodies must be present, or the solve returns without a
            // message.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Tab body", "A", "Tấm A có mộng.", GH_ParamAccess.item);
            pManager.AddBrepParameter("Slot body", "B", "Tấm B có rãnh.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Số mộng, kích thước, bước.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep tabBody = null, slotBody = null;
            IGH_Goo edgePick = null;
            // These zeros are placeholders; the registered defaults replace them whenever an input
            // is unconnected.
            int count = 0;
            double width = 0, length = 0, cl = 0, margin = 0;
            if (!DA.GetData(0, ref tabBody) || tabBody == null) return;
            if (!DA.GetData(1, ref slotBody) || slotBody == null) return;
            DA.GetData(2, ref edgePick);
            // The edge candidates come from the tab body alone; slotBody plays no part in
            // resolving the pick.
            if (!PickOne(edgePick, SmPick.SheetEdges(tabBody, SmGh.DocTolerance), "cạnh (Edge) của A", out var p)) return;
            DA.GetData(3, ref count); DA.GetData(4, ref width); DA.GetData(5, ref length);
            DA.GetData(6, ref cl); DA.GetData(7, ref margin);

            // TabAndSlot reports success through its return value, and every result comes back
            // through out parameters.
            if (!SmJoinEngine.TabAndSlot(tabBody, slotBody, p, count, width, length, cl, margin,
                SmGh.DocTolerance, out var tab, out var slot, out string report, out string error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                // On failure the error also goes to Report with a prefix, and no body is output.
                DA.SetData(2, "KHÔNG DỰNG ĐƯỢC: " + error);
                return;
            }
            // Each result receives the sheet parameters of its own input, A for the tab and B for
            // the slot, so the two are not mixed.
            SmSheetInfo.Carry(tabBody, tab);
            SmSheetInfo.Carry(slotBody, slot);
            DA.SetData(0, tab);
            DA.SetData(1, slot);
            DA.SetData(2, report);
            // The message shows the requested count; for example, 3 gives "3 mộng".
            Message = count + " mộng";
        }

        public override Guid ComponentGuid => new Guid("4D8F2A6B-1C3E-4B97-9E5A-7F0C3B8D2A61");
        /// <summary>
        /// Secondary exposure places the component in the second group of the SheetMetal panel,
        /// after the primary components.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => BelbeVan.Helps.Helpers.BitmapFromResource("Icons/SmTabSlotComponent");
    }
}
