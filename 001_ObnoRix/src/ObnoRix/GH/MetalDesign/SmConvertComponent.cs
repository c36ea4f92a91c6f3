/*
 * A Grasshopper component, marked obsolete and hidden, that turns a closed solid into sheet metal.
 * It reads the solid, points on the faces to leave open, thickness, inner radius, bend-edge
 * references, rip gap and thickness direction. It resolves the bend references against the solid's
 * convex edges through the inherited PickMany, then hands everything to
 * SmJoinEngine.ConvertToSheetMetal. The result goes out through SmFeatureOutput.Put first. The
 * bend axes and the canvas message are set only when Put succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign
{
    public class SmConvertComponent : SmPickComponent
    {
        public override Guid ComponentGuid => new Guid("E5A1B7C3-9D24-4F68-8A0E-3C6B2D9F1E74");
        public override GH_Exposure Exposure => GH_Exposure.primary | GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Recognize / Insert Bends";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmConvertComponent");

        public SmConvertComponent()
            : base("SM Convert to Sheet Metal", "SMConvert",
                "Như Convert to Sheet Metal của SolidWorks: khối đặc mặt phẳng (kể cả STEP/IGES nhập vào) → vỏ tôn dày t, bỏ các mặt\n" +
                "chỉ định (miệng hở), cạnh gập chỉ định thành chỗ gập bán kính trong r thật, mọi góc còn lại xẻ khe + relief tự động.",
                "ObnoRix", "Legacy")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Solid", "S", "Khối đặc kín, mọi mặt phẳng.");
            pManager.AddPointParameter("Open faces", "O",
                "Điểm trên các mặt bỏ đi (miệng hở).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày tôn.", GH_ParamAccess.item, 2);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG của các chỗ gập (0 = góc sắc).",
                GH_ParamAccess.item, 2);
            pManager.AddGenericParameter("Bend edges", "BE",
                "Cạnh ngoài của khối sẽ thành chỗ gập: số thứ tự (hiện trên viewport khi chọn component), điểm gần cạnh " +
                "hoặc curve. Trống = mọi góc đều xẻ.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Rip gap", "G", "Khe xẻ ở các góc không gập.",
                GH_ParamAccess.item, 0.5);
            pManager.AddBooleanParameter("Thickness outward", "Out",
                "True = bề dày ra NGOÀI (giữ kích thước trong); False = vào trong (giữ kích thước ngoài).",
                GH_ParamAccess.item, false);
            // Index 4 is Bend edges. Making it optional lets the solve run with nothing connected,
            // so bendRefs then reaches PickMany as an empty list.
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Chi tiết tôn — nối vào Sheet Metal Unfold.");
            pManager.AddLineParameter("Bend Axes", "Ax", "Các cạnh đã thành chỗ gập.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Mặt bỏ, chỗ gập, cạnh xẻ, relief.");
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep body = null;
            var openRefs = new List<Point3d>();
            var bendRefs = new List<IGH_Goo>();
            double t = 0, r = 0, gap = 0;
            bool outward = false;
            // Without a solid the solve returns silently and sets no outputs.
            if (!DA.GetData(0, ref body) || body == null) return;
            // The open-face points must be readable before any geometry work; otherwise the
            // component warns and stops.
            if (!DA.GetDataList(1, openRefs)) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chọn mặt bỏ."); return;
            }
            // The return values of these reads are ignored. Each input registers a default, and a
            // failed read leaves the zero or false initial value.
            DA.GetData(2, ref t);
            DA.GetData(3, ref r);
            DA.GetDataList(4, bendRefs);
            DA.GetData(5, ref gap);
            DA.GetData(6, ref outward);
            // PickMany resolves the bend references (indices, points or curves) against
            // ConvexEdges(body, 0, tolerance) into points. A false result ends the solve here.
            if (!PickMany(bendRefs, SmPick.ConvexEdges(body, 0, SmGh.DocTolerance),
                "cạnh gập (Bend edges)", true, out var bendPts)) return;

            // Open-face points that fail IsValid are dropped before the list reaches the engine.
            SmBuildResult res = SmJoinEngine.ConvertToSheetMetal(
                body, openRefs.Where(p => p.IsValid).ToList(),
                t, r, bendPts, gap, outward, SmGh.DocTolerance);
            // The 2 matches the Report output's index. When Put returns false, the Bend Axes
            // output and the message stay unset.
            if (!SmFeatureOutput.Put(this, DA, res, 2, null)) return;
            DA.SetDataList(1, res.Bends.Select(b => b.Axis));
            // The message shows the bend count; for example, three bends give "3 gập".
            Message = res.Bends.Count + " gập";
        }
    }
}
