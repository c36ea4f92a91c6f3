/*
 * Takes a list of curves, drops null and invalid ones, and passes the rest to
 * UsefulFunctions.MinBbox, whose five result lists go straight to the five outputs in order.
 * SolveLicensedInstance wraps the work in SolveCore so that argument, null-reference,
 * invalid-operation and index-out-of-range exceptions become a runtime error message; other
 * exception types still propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using ObnoRix.Helps;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    public class XMinBBox : LicensedGHComponent
    {
        public XMinBBox()
          : base("XMinBBox", "MBBOX",
              "Tìm Min BoudingBox",
              "ObnoRix", "Geometry")
        {
        }


        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("PolyCurves", "PC", "Danh sách PolyCurve tao rectange boudingbox", GH_ParamAccess.list);
        }


        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("RotateGeo", "geo", "Đường cong đã xoay theo hộp bao nhỏ nhất.", GH_ParamAccess.list);
            pManager.AddCurveParameter("MinBox", "box", "Hộp bao diện tích nhỏ nhất (tại chỗ).", GH_ParamAccess.list);
            pManager.AddCurveParameter("RotateBox", "rbox", "Hộp bao đã xoay về trục.", GH_ParamAccess.list);
            pManager.AddNumberParameter("W", "W", "Chiều rộng hộp bao.", GH_ParamAccess.list); // output
            pManager.AddNumberParameter("L", "L", "Chiều dài hộp bao.", GH_ParamAccess.list); // output
        }


        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            try { SolveCore(DA); }
            catch (Exception ex) when (ex is ArgumentException or NullReferenceException or InvalidOperationException or IndexOutOfRangeException)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không tính được hộp bao: " + ex.Message);
            }
        }

        private void SolveCore(IGH_DataAccess DA)
        {
            List<Curve> crvs = new List<Curve>();
            // With no input list the solve stops and every output stays empty.
            if (!DA.GetDataList(0, crvs)) return;

            // danh sách đã lọc null
            crvs = crvs.Where(c => c != null && c.IsValid).ToList();
            // If every curve was filtered out, MinBbox is not called and no outputs are set.
            if (crvs.Count == 0) return;

            UsefulFunctions.MinBbox(crvs,
                out List<Curve> rectangle_Rotate, out List<Polyline> box, out List<Polyline> rboxs, out List<double> wlist, out List<double> llist);


            // Output indices 0 to 4 match the out parameters in order: rotated curves, boxes in
            // place, rotated boxes, widths and lengths.
            DA.SetDataList(0, rectangle_Rotate);
            DA.SetDataList(1, box);
            DA.SetDataList(2, rboxs);
            DA.SetDataList(3, wlist);
            DA.SetDataList(4, llist);
        }

        protected override System.Drawing.Bitmap Icon => RalveLio.Properties.Resources.minbbox;


        public override Guid ComponentGuid
        {
            get { return new Guid("fa594623-b4f7-4fe8-b9a6-8c838f92f2df"); }
        }
    }
}
