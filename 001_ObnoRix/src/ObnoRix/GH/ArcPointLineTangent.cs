/*
 * For each point A paired by index with a line, builds a curve that touches the line's endpoint
 * nearest A and runs along the line's direction there. It returns a straight segment from A to
 * that endpoint when A lies on the line's infinite extension, and an arc otherwise. Each pair that
 * is rejected adds a warning through Fail plus a null result, so result i always belongs to input
 * pair i.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ObnoRix.GH
{
    public class ArcPointLineTangent : ObnoRix.Helps.LicensedGHComponent
    {
        public ArcPointLineTangent()
          : base("ArcPointLineTangent",
                 "ArcPL",
                 "Tạo cung tròn qua A,B và tiếp tuyến với line tại B.\nNếu A nằm trên line → trả về Line qua A,B kéo dài.",
                 "ObnoRix", "Geometry")
        { }

        public override Guid ComponentGuid => new Guid("A2E3F4B1-9C23-4E5A-8F10-1C2D3E4F5678");

        protected override System.Drawing.Bitmap Icon
        {
            get { return Helps.Helpers.BitmapFromResource("Icons/ArcPointLineTangent"); }
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddPointParameter("Points", "P", "Các điểm A", GH_ParamAccess.list);
            p.AddLineParameter("Lines", "L", "Các line tương ứng", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Results", "R", "Arc nếu tạo được, còn không thì trả về Line.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var pts = new List<Point3d>();
            var lines = new List<Line>();

            if (!da.GetDataList(0, pts)) return;
            if (!da.GetDataList(1, lines)) return;

            // Extra items in the longer list are ignored, for example 5 points and 3 lines give 3
            // results.
            int n = Math.Min(pts.Count, lines.Count);
            if (pts.Count != lines.Count)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Points ({pts.Count}) và Lines ({lines.Count}) khác số lượng — chỉ xử lý {n} cặp đầu.");
            var results = new List<Curve>();
            // Falls back to 1e-6 when no document is active or its tolerance is not positive.
            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-6;
            if (tol <= 0) tol = 1e-6;

            for (int i = 0; i < n; i++)
            {
                Curve outCrv = null;
                Point3d A = pts[i];
                Line L = lines[i];

                // The null entry keeps later results aligned with their input indices.
                if (!L.IsValid || L.Length <= tol || !A.IsValid)
                {
                    Fail(i, "line/điểm không hợp lệ.");
                    results.Add(null);
                    continue;
                }

                // Điểm B là đầu nào của line gần A nhất
                Point3d P0 = L.From;
                Point3d P1 = L.To;
                // On a tie, From is chosen.
                Point3d B = (A.DistanceTo(P0) <= A.DistanceTo(P1)) ? P0 : P1;

                // Hướng tiếp tuyến dọc theo line (B → đầu kia của line)
                Vector3d tanDir = (B == P0) ? L.Direction : -L.Direction;
                // tanDir is flipped when B is To, so it always points from B into the line. Unit
                // length is needed so the projection below gives a true distance.
                if (!tanDir.Unitize())
                {
                    Fail(i, "line dài bằng 0.");
                    results.Add(null);
                    continue;
                }

                // A có nằm cùng đường thẳng với line không?
                {
                    Vector3d BA = A - B;
                    double along = BA * tanDir;                    // phép chiếu lên trục line
                    // This is A's distance to the infinite line. With B=(0,0,0), tanDir=(1,0,0)
                    // and A=(-3,1e-7,0), the remainder is 1e-7 < tol, so a line is returned even
                    // though A lies outside the segment.
                    if ((BA - along * tanDir).Length < tol)        // phần dư ≈ 0 → A ∈ line
                    {
                        // A thẳng hàng với line: không có cung tiếp tuyến, trả về Line(A,B).
                        outCrv = new Line(A, B).ToNurbsCurve();
                        results.Add(outCrv);
                        continue;
                    }
                }

                // Arc qua A, tiếp tuyến tại B là tanDir
                var arc = new Arc(B, tanDir, A);
                // The arc starts at B with tangent tanDir and ends at A.
                if (!arc.IsValid)
                {
                    Fail(i, "không dựng được cung tiếp tuyến.");
                    results.Add(null);
                }
                else
                {
                    outCrv = arc.ToNurbsCurve();
                    results.Add(outCrv);
                }
            }

            // Null entries stay in the list, so its length equals n.
            da.SetDataList(0, results);
        }

        /// <summary>
        /// Fail only reports the warning, and the caller adds the null.
        /// </summary>
        private void Fail(int index, string reason)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Cặp {index}: {reason} Kết quả null.");
        }
    }
}
