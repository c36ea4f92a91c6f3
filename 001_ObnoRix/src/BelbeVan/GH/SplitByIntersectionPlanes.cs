/*
 * Splits each input brep with planes built from its intersection curves with the other inputs,
 * then keeps only pieces whose area reaches a minimum. SolveLicensedInstance reads the inputs and
 * sizes the cutting planes from the combined bounding box. It then intersects each unordered pair
 * once, turns every long enough intersection curve into a plane through TryCutPlane, and records
 * that plane for both breps of the pair. Each brep is then split by its planes in turn, and AreaOK
 * filters the final pieces. A brep that gets no planes passes through whole if it is large enough.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using BelbeVan.Helps;

namespace BelbeVan.GH
{
    /// <summary>
    /// Tìm curve giao giữa các surface, tạo mặt phẳng qua Start-End-Mid
    /// của curve đó, rồi dùng các plane này để cắt surface và lọc mảnh nhỏ.
    /// </summary>
    public class SplitByIntersectionPlanes : LicensedGHComponent
    {
        public SplitByIntersectionPlanes()
          : base(
              "SplitByIntersectionPlanes",
              "SFxPlane",
              "Tìm curve giao giữa các surface, tạo mặt phẳng qua Start-End-Mid của curve đó, rồi dùng các plane này để cắt surface và lọc mảnh nhỏ.",
              "ObnoRix",
              "Surfaces")
        {
        }


        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SplitByIntersectionPlanes");

        public override Guid ComponentGuid => new Guid("5A0E0B7D-2AD3-4F5B-8F31-2C0F98A4C321");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Surfaces", "S", "Danh sách Surface/Brep cần xử lý.", GH_ParamAccess.list);
            p.AddNumberParameter("MinArea", "Amin", "Diện tích nhỏ nhất được giữ lại.", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Tolerance", "Tol", "Sai số hình học.", GH_ParamAccess.item, 0.01);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Result", "S", "Các mảnh Brep sau khi cắt bằng plane và lọc diện tích.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var surfaces = new List<Brep>();
            double minArea = 0.0;
            double tol = 0.01;

            // Any missing input ends the solve without setting the output.
            if (!da.GetDataList(0, surfaces)) return;
            if (!da.GetData(1, ref minArea)) return;
            if (!da.GetData(2, ref tol)) return;

            int count = surfaces.Count;
            if (count == 0) return;

            // The tolerance is used for intersection, splitting, the linearity test and the
            // minimum curve length, so it must be finite and above zero.
            if (!double.IsFinite(tol) || tol <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tolerance phải là số dương.");
                return;
            }

            // Null entries are skipped, and fast (non-accurate) boxes are enough because the
            // result only sizes the cutters.
            BoundingBox bbox = BoundingBox.Empty;
            foreach (var s in surfaces)
                if (s != null) bbox.Union(s.GetBoundingBox(accurate: false));

            // Half-width of every cutting square. For example, a diagonal of 50 with tol 0.01
            // gives 50, and a diagonal of 5 gives 10 (1000 × tol). A square of half-width equal to
            // the diagonal, centred anywhere on the geometry, covers the whole box. When every
            // input is null the box stays invalid and 9999 is used.
            double extrude = bbox.IsValid
                ? Math.Max(bbox.Diagonal.Length, tol * 1000.0)
                : 9999.0;

            // One plane list per input index, parallel to surfaces, so list i gathers the planes
            // from every pair that involves i.
            var planePerSurface = new List<List<Plane>>();
            for (int i = 0; i < count; i++) planePerSurface.Add(new List<Plane>());

            for (int i = 0; i < count; i++)
            {
                var A = surfaces[i];
                if (A == null) continue;

                // Starting j at i + 1 intersects each pair once; the plane is then shared by both
                // members.
                for (int j = i + 1; j < count; j++)
                {
                    var B = surfaces[j];
                    if (B == null) continue;
                    if (!Intersection.BrepBrep(A, B, tol, out var curves, out var _)) continue;
                    if (curves == null || curves.Length == 0) continue;

                    foreach (var crv in curves)
                    {
                        // Curves shorter than 5 × tol are ignored, for example anything under 0.05
                        // when tol is 0.01.
                        if (crv == null || crv.GetLength() < tol * 5) continue;

                        // On failure only this curve is dropped, with a warning naming both input
                        // indices; the pair's other curves still go on.
                        if (!TryCutPlane(crv, A, B, tol, out var cutPlane))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                $"Giao tuyến giữa surface {i} và {j} không dựng được mặt phẳng cắt — bỏ qua.");
                            continue;
                        }

                        planePerSurface[i].Add(cutPlane);
                        planePerSurface[j].Add(cutPlane);
                    }
                }
            }

            var resultPieces = new List<Brep>();

            for (int i = 0; i < count; i++)
            {
                var src = surfaces[i];
                if (src == null) continue;

                var planes = planePerSurface[i];
                // A brep with no cutting planes is kept unsplit, subject only to the area filter.
                if (planes.Count == 0)
                {
                    if (AreaOK(src, minArea))
                        resultPieces.Add(src);
                    continue;
                }

                var current = new List<Brep> { src };

                // Every plane is applied to every piece produced by the earlier planes, so the
                // piece count can grow with each plane.
                foreach (var pl in planes)
                {
                    var next = new List<Brep>();

                    foreach (var b in current)
                    {
                        if (b == null) continue;

                        // The square lies in the plane's own X and Y axes, centred on the plane
                        // origin, which is the curve's midpoint or start point.
                        var plSrf = new PlaneSurface(
                            pl,
                            new Interval(-extrude, extrude),
                            new Interval(-extrude, extrude)
                        );
                        var cutter = plSrf.ToBrep();

                        var split = b.Split(cutter, tol);
                        // A plane that misses the piece yields no split, and the piece is carried
                        // on unchanged.
                        if (split == null || split.Length == 0)
                            next.Add(b);
                        else
                            next.AddRange(split);
                    }

                    current = next;
                }

                foreach (var piece in current)
                {
                    if (AreaOK(piece, minArea))
                        resultPieces.Add(piece);
                }
            }

            // Pieces come out in input order, and within one input in the order the splits
            // produced them.
            da.SetDataList(0, resultPieces);
        }


        /// <summary>
        /// Builds one cutting plane for an intersection curve. A straight curve gets a plane
        /// containing the line whose normal bisects the two surface normals. A curved one gets a
        /// plane through its start, end and midpoint, or a plane fitted to sampled points when
        /// those three are collinear.
        /// </summary>
        private static bool TryCutPlane(Curve crv, Brep a, Brep b, double tol, out Plane plane)
        {
            // Stays Unset whenever an early false is returned.
            plane = Plane.Unset;

            var sp = crv.PointAtStart;
            var ep = crv.PointAtEnd;
            // Midpoint by arc length, not by curve parameter.
            var mp = crv.PointAtNormalizedLength(0.5);

            // For a straight curve the three points are collinear, so the three-point plane cannot
            // be used.
            if (crv.IsLinear(tol))
            {
                // Đoạn giao thẳng: pháp tuyến mặt cắt lấy từ tổng (hoặc hiệu) hai
                // pháp tuyến mặt a và b tại điểm giữa, bỏ thành phần dọc giao tuyến.
                var axis = ep - sp;
                // A zero-length chord fails here.
                if (!axis.Unitize()) return false;
                // Normals of both breps at their closest points to the midpoint.
                if (!a.ClosestPoint(mp, out _, out _, out _, out _, 0, out var n1)) return false;
                if (!b.ClosestPoint(mp, out _, out _, out _, out _, 0, out var n2)) return false;
                n1.Unitize();
                n2.Unitize();
                // The sum bisects the two normals. When they are opposite, for example (0,0,1) and
                // (0,0,-1), the sum drops under 1e-6 and the difference is used instead.
                var n = n1 + n2;
                if (n.Length < 1e-6)
                    n = n1 - n2;
                // Removes the part along the line so the line lies in the plane. For example, n1
                // (0,0,1), n2 (1,0,0) and axis (0,1,0) give n (1,0,1), which becomes
                // (0.707,0,0.707).
                n -= n * axis * axis;
                // Fails when the normal was parallel to the line.
                if (!n.Unitize()) return false;
                plane = new Plane(mp, n);
                return plane.IsValid;
            }

            // Invalid when the three points are collinear, for example on a closed curve where the
            // start equals the end.
            plane = new Plane(sp, ep, mp);
            if (plane.IsValid) return true;

            // Giao tuyến cong với start/end/mid thẳng hàng → dựng mặt phẳng
            // khớp qua lưới điểm dày trên curve.
            var pts = Enumerable.Range(0, 17)
                .Select(k => crv.PointAtNormalizedLength(k / 16.0)).ToArray();

            // Fallback plane fitted to 17 points at arc-length fractions 0, 1/16 … 1; it succeeds
            // only on PlaneFitResult.Success with a valid plane.
            return Plane.FitPlaneToPoints(pts.OfType<object>().Cast<Point3d>().ToArray(), out plane)
                   == PlaneFitResult.Success && plane.IsValid;
        }


        /// <summary>
        /// Only area is computed. A failed computation returns false, so that piece is dropped. The
        /// test is inclusive, so a minimum of 0 keeps every piece whose area computes.
        /// </summary>
        private bool AreaOK(Brep b, double minArea)
        {
            var mp = AreaMassProperties.Compute(b, true, false, false, false);
            if (mp == null) return false;
            return mp.Area >= minArea;
        }
    }
}
