using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using Rhino.Geometry;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Mặt phẳng (Plane) đi qua 3 điểm: điểm thứ nhất là gốc,
    /// điểm thứ nhất → điểm thứ hai là trục X (XAxis),
    /// điểm thứ ba quyết định phía dương của trục Y (YAxis).
    /// Có hơn 3 điểm thì chỉ dùng 3 phần tử đầu và báo Remark.
    /// </summary>
    public class XPlane : LicensedGHComponent
    {
        public XPlane()
          : base("XPlane", "XP",
              "Mặt phẳng qua 3 điểm: P0 là gốc, P0→P1 là trục X, P2 quyết định phía trục Y.",
              "ObnoRix", "Geometry") { }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "P", "P0 gốc Plane , P1 hướng X, P2 Hướng Y", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Plane", "P", "Plane qua 3 điểm", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            List<Point3d> points = new System.Collections.Generic.List<Point3d>();
            if (!DA.GetDataList(0, points)) { return; }

            // A missing or invalid point among the first three is an error. Invalid points after
            // the third are never checked.
            if (points.Count < 3 || !points[0].IsValid || !points[1].IsValid || !points[2].IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Cần 3 điểm hợp lệ: P0 gốc, P1 hướng X, P2 hướng Y (đang có {points.Count}).");
                return;
            }

            // Extra points are only a remark, and the plane still gets built.
            if (points.Count > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Chỉ dùng 3 điểm đầu, bỏ qua {points.Count - 3} điểm còn lại.");
            }

            // P0 is the origin and P0→P1 is the X axis. P2 only picks the side of the Y axis, so
            // it need not lie on that axis.
            Plane plane = new Plane(points[0], points[1], points[2]);
            // Coincident or collinear points give an invalid plane. In that case no output is set.
            if (!plane.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Ba điểm trùng nhau hoặc thẳng hàng — không xác định được mặt phẳng.");
                return;
            }

            DA.SetData(0, plane);
        }

        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XPlane");
        public override Guid ComponentGuid => new("C9B45D4D-76C0-4D23-BD38-5471C212105F");
    }
}
