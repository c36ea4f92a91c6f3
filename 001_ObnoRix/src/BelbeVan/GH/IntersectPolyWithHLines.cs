using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Drawing;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    /// <summary>
    /// Intersect từng cặp (HLine, Poly[i]).
    /// - Nếu điểm giao nằm giữa VLines[1] và VLines[-2] → dùng điểm đó.
    /// - Nếu KHÔNG có điểm nào trong khoảng → dùng giao giữa Poly[i] với VLines[1] và VLines[-2].
    /// - Sau đó dùng các điểm này để cắt Poly[i] và lấy các đoạn nằm
    ///   phía trong hai VLines biên (nếu xuất hiện nhiều đoạn).
    /// </summary>
    public class IntersectPolyWithHLines : LicensedGHComponent
    {
        public IntersectPolyWithHLines()
            : base(
                "IntersectPolyWithHLines",
                "PolyHInt",
                "Intersect từng cặp (HLine, Poly[i]).\n" +
                "- Nếu điểm giao nằm giữa VLines[1] và VLines[-2] → dùng điểm đó.\n" +
                "- Nếu KHÔNG có điểm nào trong khoảng → dùng giao giữa Poly[i] với VLines[1] và VLines[-2].\n" +
                "- Sau đó dùng các điểm này để cắt Poly[i] và lấy các đoạn nằm phía trong hai VLines biên.",
                 "ObnoRix", "Curves")
        { }


        public override Guid ComponentGuid => new Guid("B8C2B1F2-9B1E-4A13-9F51-7C0C1E4F1234");
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/IntersectPolyWithHLines");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddLineParameter("Verticals", "V", "Các line đứng (VLines). Cần ít nhất 3 line.", GH_ParamAccess.list);
            p.AddLineParameter("Horizontals", "H", "Các line ngang (HLines).", GH_ParamAccess.list);
            p.AddCurveParameter("Polys", "P", "Danh sách PolyCurve/Curve, mỗi phần tử tương ứng với 1 HLine.", GH_ParamAccess.list);
            p.AddPlaneParameter("Plane", "Pl",
                "Mặt phẳng bố cục: \"nằm giữa hai VLines biên\" đo theo trục X của plane này. Mặc định World XY.",
                GH_ParamAccess.item, Plane.WorldXY);
            p[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddPointParameter("Points", "Pts", "Các điểm giao đã xử lý theo rule.", GH_ParamAccess.list);
            p.AddCurveParameter("Cutouts", "C", "Các đoạn Poly được cắt từ Polys và nằm phía trong hai VLines biên.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var verts = new List<Line>();
            var horizs = new List<Line>();
            var polys = new List<Curve>();

            // Any of the three required lists being absent ends the solve without output.
            if (!da.GetDataList(0, verts)) return;
            if (!da.GetDataList(1, horizs)) return;
            if (!da.GetDataList(2, polys)) return;

            // "Giữa hai VLines biên" phải đo theo trục hợp lệ của plane bố cục.
            // Mặc định World XY; plane xoay đi thì lấy XAxis của nó, không mặc định X thế giới.
            Plane layout = Plane.WorldXY;
            // Captures layout by reference, so it measures against the plane read on the next
            // line, not the WorldXY placeholder.
            double LocalX(Point3d point) => (point - layout.Origin) * layout.XAxis;
            da.GetData(3, ref layout);
            if (!layout.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Plane không hợp lệ.");
                return;
            }

            if (verts == null || verts.Count < 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Cần ít nhất 3 vertical lines trong VLines (để dùng VLines[1] và VLines[-2]).");
                return;
            }

            if (horizs.Count == 0 || polys.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "HLines hoặc Polys rỗng.");
                return;
            }

            // Số cặp xử lý: min(HLines, Polys)
            int count = Math.Min(horizs.Count, polys.Count);
            if (horizs.Count != polys.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Số HLines ({horizs.Count}) ≠ số Polys ({polys.Count}). " +
                    $"Chỉ xử lý {count} cặp đầu tiên.");
            }

            double tol = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-6;

            // VLines biên dùng cho logic "nằm giữa":
            // VLines[1], VLines[-2] tương đương index 1 và (Count-2) trong C#.
            Line va = verts[1];
            Line vb = verts[verts.Count - 2];

            // Dùng trung điểm hai đầu mút để xác định "giữa hai VLines biên" theo X.
            double xA = 0.5 * (LocalX(va.From) + LocalX(va.To));
            double xB = 0.5 * (LocalX(vb.From) + LocalX(vb.To));
            double xMin = Math.Min(xA, xB);
            double xMax = Math.Max(xA, xB);

            Curve vaCrv = va.ToNurbsCurve();
            Curve vbCrv = vb.ToNurbsCurve();

            var allPoints = new List<Point3d>();
            var cutouts = new List<Curve>();

            for (int i = 0; i < count; i++)
            {
                Line hLine = horizs[i];
                Curve polyC = polys[i];
                if (polyC == null) continue;

                Curve hCrv = hLine.ToNurbsCurve();

                var localPoints = new List<Point3d>();

                // ---- Bước 1: tìm giao giữa Poly[i] và HLine[i] ----
                CurveIntersections hx = Intersection.CurveCurve(polyC, hCrv, tol, tol);
                bool hasInterval = false;

                if (hx != null)
                {
                    foreach (IntersectionEvent evt in hx)
                    {
                        if (!evt.IsPoint) continue;
                        Point3d p = evt.PointA;
                        double x = LocalX(p);

                        // Nếu trong khoảng (xMin, xMax) → rule chính: dùng điểm này
                        if (x >= xMin - tol && x <= xMax + tol)
                        {
                            AddUnique(allPoints, p, tol);
                            AddUnique(localPoints, p, tol);
                            hasInterval = true;
                        }
                    }
                }

                // ---- Bước 2 (FALLBACK): nếu KHÔNG có điểm nào trong khoảng ----
                // → dùng giao của Poly với VLines biên để đo từ đầu đến cuối Poly (trong phạm vi bố cục).
                if (!hasInterval)
                {
                    CurveIntersections vax = Intersection.CurveCurve(polyC, vaCrv, tol, tol);
                    if (vax != null)
                    {
                        foreach (IntersectionEvent evt in vax)
                        {
                            if (!evt.IsPoint) continue;
                            Point3d p = evt.PointA;
                            AddUnique(allPoints, p, tol);
                            AddUnique(localPoints, p, tol);
                        }
                    }

                    CurveIntersections vbx = Intersection.CurveCurve(polyC, vbCrv, tol, tol);
                    if (vbx != null)
                    {
                        foreach (IntersectionEvent evt in vbx)
                        {
                            if (!evt.IsPoint) continue;
                            Point3d p = evt.PointA;
                            AddUnique(allPoints, p, tol);
                            AddUnique(localPoints, p, tol);
                        }
                    }
                }

                // At least two distinct points are needed to bound one segment.
                if (localPoints.Count < 2) continue;

                // ---- Sort theo param và tạo đoạn cắt trong miền giữa VLines biên ----
                var prms = new List<double>();
                foreach (Point3d p in localPoints)
                {
                    // Points map back to parameters on the poly so they can be ordered along the
                    // curve, not by position in space.
                    if (polyC.ClosestPoint(p, out double t)) prms.Add(t);
                }

                if (prms.Count < 2) continue;

                prms.Sort();

                for (int k = 0; k < prms.Count - 1; k++)
                {
                    double pa = prms[k];
                    double pb = prms[k + 1];
                    // Parameters closer than tol give a near-zero piece and are skipped; this
                    // compares parameter space with a distance tolerance.
                    if (Math.Abs(pb - pa) < tol) continue;

                    // Each span is kept or dropped by where its parameter midpoint falls, so a
                    // span that leaves and re-enters the band is judged by that single point.
                    double pm = 0.5 * (pa + pb);
                    Point3d pm3 = polyC.PointAt(pm);
                    double xm = LocalX(pm3);

                    // Chỉ giữ những đoạn nằm phía trong hai VLines biên.
                    if (xm < xMin - tol || xm > xMax + tol) continue;

                    Curve seg = polyC.Trim(pa, pb);
                    if (seg != null && seg.GetLength() > tol)
                    {
                        cutouts.Add(seg);
                    }
                }
            }

            // Output
            da.SetDataList(0, allPoints);
            da.SetDataList(1, cutouts);
        }

        /// <summary>
        /// Linear scan, so adding n points costs O(n²); a point closer than tol to any stored one
        /// is dropped, keeping the first.
        /// </summary>
        private void AddUnique(List<Point3d> list, Point3d p, double tol)
        {
            foreach (var q in list)
            {
                if (p.DistanceTo(q) < tol)
                    return;
            }
            list.Add(p);
        }
    }
}
