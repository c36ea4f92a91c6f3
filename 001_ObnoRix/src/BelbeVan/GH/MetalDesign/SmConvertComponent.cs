/*
 * Turns a closed solid into a sheet-metal shell. It reads the solid, points marking the faces to
 * drop, thickness, inner radius, picked bend edges, rip gap and the outward flag, then resolves
 * the bend picks against the solid's convex edges. The resolved picks and the valid open-face
 * points go to SmJoinEngine.ConvertToSheetMetal. SmFeatureOutput.Put writes out the engine's
 * result, and then the bend axes and the bend count are set. An early return leaves the outputs
 * this method sets unwritten.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Như «Convert to Sheet Metal» của SolidWorks: khối đặc mặt phẳng (cả STEP/IGES
    /// nhập vào) → vỏ tôn dày t, bỏ các mặt chỉ định (miệng hở), cạnh gập chỉ định thành
    /// chỗ gập bán kính trong r thật, mọi góc còn lại xẻ khe + relief tự động.
    /// Nối vào SM Unfold nhận đủ bán kính/khe/relief đã dựng — món trải lại trùng khối.
    /// </summary>
    public class SmConvertComponent : SmPickComponent
    {
        public SmConvertComponent()
          : base("SM Convert to Sheet Metal", "SMConvert",
                 "Như Convert to Sheet Metal của SolidWorks: khối đặc mặt phẳng (kể cả STEP/IGES nhập vào) → vỏ tôn dày t, bỏ các mặt\n" +
                 "chỉ định (miệng hở), cạnh gập chỉ định thành chỗ gập bán kính trong r thật, mọi góc còn lại xẻ khe + relief tự động.",
                 "ObnoRix", "SheetMetal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Solid", "S", "Khối đặc kín, mọi mặt phẳng.", GH_ParamAccess.item);
            pManager.AddPointParameter("Open faces", "O", "Điểm trên các mặt bỏ đi (miệng hở).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày tôn.", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG của các chỗ gập (0 = góc sắc).", GH_ParamAccess.item, 2.0);
            pManager.AddGenericParameter("Bend edges", "BE", "Cạnh ngoài của khối sẽ thành chỗ gập: số thứ tự (hiện trên viewport khi chọn component), điểm gần cạnh hoặc curve. Trống = mọi góc đều xẻ.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Rip gap", "G", "Khe xẻ ở các góc không gập.", GH_ParamAccess.item, 0.5);
            pManager.AddBooleanParameter("Thickness outward", "Out", "True = bề dày ra NGOÀI (giữ kích thước trong); False = vào trong (giữ kích thước ngoài).", GH_ParamAccess.item, false);
            // Only Bend edges (index 4) may be left unconnected. An empty list still reaches
            // PickMany, and its description says an empty list means every corner is ripped.
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Chi tiết tôn — nối vào Sheet Metal Unfold.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend Axes", "Ax", "Các cạnh đã thành chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Mặt bỏ, chỗ gập, cạnh xẻ, relief.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep solid = null;
            var opens = new List<Point3d>();
            var bendPicks = new List<IGH_Goo>();
            double t = 2, r = 2, gap = 0.5;
            bool outward = false;

            if (!DA.GetData(0, ref solid) || solid == null) return;
            // Open faces has no default, so with no point the solve stops with a warning before
            // the other inputs are read.
            if (!DA.GetDataList(1, opens)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chọn mặt bỏ."); return; }
            DA.GetData(2, ref t); DA.GetData(3, ref r); DA.GetDataList(4, bendPicks); DA.GetData(5, ref gap); DA.GetData(6, ref outward);
            // Picks (numbers, points or curves) are matched against the candidate list from
            // SmPick.ConvexEdges, so an edge number refers to a position in that list. If PickMany
            // fails, the solve ends here.
            if (!PickMany(bendPicks, SmPick.ConvexEdges(solid, 0.0, SmGh.DocTolerance), "cạnh gập (Bend edges)", true, out var bendPts)) return;

            // Unset or otherwise invalid points are filtered out, so only usable face markers
            // reach the engine.
            var result = SmJoinEngine.ConvertToSheetMetal(solid, opens.Where(p => p.IsValid).ToList(),
                t, r, bendPts, gap, outward, SmGh.DocTolerance);
            // Index 2 is the position of the Report output. When Put returns false, the axes and
            // the message below are skipped.
            if (!SmFeatureOutput.Put(this, DA, result, 2, null)) return;
            DA.SetDataList(1, result.Bends.Select(b => b.Axis));
            Message = result.Bends.Count + " gập";
        }

        public override Guid ComponentGuid => new Guid("E5A1B7C3-9D24-4F68-8A0E-3C6B2D9F1E74");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => BelbeVan.Helps.Helpers.BitmapFromResource("Icons/SmConvertComponent");
    }
}
