/*
 * For each horizontal line and its matching curve, this collects intersection points within an X
 * band and cuts the curve into the pieces that lie inside the band. The band is bounded by the
 * second and second-to-last vertical lines, and X is measured along the chosen layout plane's X
 * axis. If a pair has no intersection inside the band, the curve's intersections with the two
 * boundary lines are used instead. The points are sorted by curve parameter, and each piece
 * between neighbouring parameters whose midpoint falls inside the band is kept. For closed curves
 * this includes the piece that crosses the seam.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.GH
{
    public class IntersectPolyWithHLines : LicensedGHComponent
    {
        /// <summary>
        /// Parameter intervals no wider than this are treated as empty and never trimmed.
        /// </summary>
        private const double MinParameterGap = 2.3283064365386963e-10;

        public IntersectPolyWithHLines()
            : base(
                name: "IntersectPolyWithHLines",
                nickname: "PolyHInt",
                description:
                "Intersect từng cặp (HLine, Poly[i]).\n" +
                "- Nếu điểm giao nằm giữa VLines[1] và VLines[-2] → dùng điểm đó.\n" +
                "- Nếu KHÔNG có điểm nào trong khoảng → dùng giao giữa Poly[i] với VLines[1] và VLines[-2].\n" +
                "- Sau đó dùng các điểm này để cắt Poly[i] và lấy các đoạn nằm phía trong hai VLines biên.",
                category: "ObnoRix",
                subcategory: "Geometry")
        { }



        public override Guid ComponentGuid =>
            new Guid("B8C2B1F2-9B1E-4A13-9F51-7C0C1E4F1234");

        protected override System.Drawing.Bitmap Icon =>
            Helps.Helpers.BitmapFromResource("Icons/IntersectPolyWithHLines");

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddLineParameter("Verticals", "V", "Các line đứng (VLines). Cần ít nhất 3 line.", GH_ParamAccess.list);
            p.AddLineParameter("Horizontals", "H", "Các line ngang (HLines).", GH_ParamAccess.list);
            p.AddCurveParameter("Polys", "P", "Danh sách PolyCurve/Curve, mỗi phần tử tương ứng với 1 HLine.", GH_ParamAccess.list);
            p.AddPlaneParameter("Plane", "Pl",
                "Mặt phẳng bố cục: \"nằm giữa hai VLines biên\" đo theo trục X của plane này. " +
                "Mặc định World XY.", GH_ParamAccess.item, Plane.WorldXY);
            p.Param(3).Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddPointParameter("Points", "Pts", "Các điểm giao đã xử lý theo rule.", GH_ParamAccess.list);
            p.AddCurveParameter("Cutouts", "C",
                "Các đoạn Poly được cắt từ Polys và nằm phía trong hai VLines biên.",
                GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var vLines = new List<Line>();
            var hLines = new List<Line>();
            var polys = new List<Curve>();

            // If any of the three required lists has no data, the solve ends quietly with no
            // message.
            if (!da.GetDataList(0, vLines)) return;
            if (!da.GetDataList(1, hLines)) return;
            if (!da.GetDataList(2, polys)) return;

            var layout = Plane.WorldXY;
            // The local function captures the variable layout, not its value, so the plane read on
            // the next line is the one it measures against.
            double LocalX(Point3d point) => (point - layout.Origin) * layout.XAxis;
            da.GetData(3, ref layout);
            if (!layout.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Plane không hợp lệ.");
                return;
            }

            if (vLines == null || vLines.Count < 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Cần ít nhất 3 vertical lines trong VLines (để dùng VLines[1] và VLines[-2]).");
                return;
            }
            if (hLines.Count == 0 || polys.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "HLines hoặc Polys rỗng.");
                return;
            }

            // Số lượng cặp bị giới hạn bởi danh sách ngắn hơn
            int count = Math.Min(hLines.Count, polys.Count);
            // Lines and curves are paired by index, so with 5 HLines and 3 Polys only pairs 0 to 2
            // are processed.
            if (hLines.Count != polys.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Số HLines ({hLines.Count}) ≠ số Polys ({polys.Count}). " +
                    $"Chỉ xử lý {count} cặp đầu tiên.");
            }

            // The tolerance falls back to 1e-6 when no document is active; it is used for the
            // intersections, band slack, duplicate merging and minimum piece length.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-6;

            // Lấy hai line biên (vertical) theo rule user: [1] và [-2]
            var leftLine = vLines[1];
            var rightLine = vLines[vLines.Count - 2];

            // A boundary line's X is the average of its endpoints' local X; for example, endpoints
            // at X 2 and 4 give 3, so a slightly slanted line still yields one value.
            double leftX = 0.5 * (LocalX(leftLine.From) + LocalX(leftLine.To));
            double rightX = 0.5 * (LocalX(rightLine.From) + LocalX(rightLine.To));

            // Sorting the two values means the band is the same whichever side VLines[1] lies on.
            double minX = Math.Min(leftX, rightX);
            double maxX = Math.Max(leftX, rightX);

            // Đổi line biên → NurbsCurve 1 lần, không tạo lại trong loop
            Curve leftCurve = leftLine.ToNurbsCurve();
            Curve rightCurve = rightLine.ToNurbsCurve();

            var allPoints = new List<Point3d>();
            var cutouts = new List<Curve>();

            for (int i = 0; i < count; i++)
            {
                Line h = hLines[i];
                Curve poly = polys[i];
                // A null curve is skipped, but its HLine still uses up its index in the pairing.
                if (poly == null) continue;

                Curve hCurve = h.ToNurbsCurve();

                var candidates = new List<Point3d>();
                var parameters = new List<double>();

                // 1. Intersect hCurve với poly - lọc trong [minX, maxX]
                var csHP = Intersection.CurveCurve(poly, hCurve, tol, tol);
                // Set when at least one intersection falls inside the band; it decides whether the
                // boundary-line fallback runs.
                bool hasInternal = false;

                if (csHP != null)
                {
                    foreach (var ev in csHP)
                    {
                        if (ev.IsPoint)
                        {
                            var p = ev.PointA;
                            double x = LocalX(p);

                            // The band is inclusive and widened by tol on both sides, so a point
                            // lying right on a boundary line still counts as inside.
                            if (x >= minX - tol && x <= maxX + tol)
                            {
                                // allPoints is merged across every pair for the output, while
                                // candidates and parameters are per pair and stay index-aligned
                                // for cutting this curve.
                                AddUnique(allPoints, p, tol);
                                AddUnique(candidates, parameters, p, ev.ParameterA, tol);
                                hasInternal = true;
                            }
                        }
                    }
                }

                // 2. Nếu không có giao điểm trong [minX, maxX] → intersect poly với vertical lines
                if (!hasInternal)
                {
                    var csLeft = Intersection.CurveCurve(poly, leftCurve, tol, tol);
                    if (csLeft != null)
                    {
                        foreach (var ev in csLeft)
                        {
                            if (ev.IsPoint)
                            {
                                var p = ev.PointA;
                                AddUnique(allPoints, p, tol);
                                AddUnique(candidates, parameters, p, ev.ParameterA, tol);
                            }
                        }
                    }

                    var csRight = Intersection.CurveCurve(poly, rightCurve, tol, tol);
                    if (csRight != null)
                    {
                        foreach (var ev in csRight)
                        {
                            if (ev.IsPoint)
                            {
                                var p = ev.PointA;
                                AddUnique(allPoints, p, tol);
                                AddUnique(candidates, parameters, p, ev.ParameterA, tol);
                            }
                        }
                    }
                }
                // At least two distinct cut points are needed to bound a piece; with one or none,
                // this curve adds no cutouts.
                if (candidates.Count >= 2)
                {
                    var orderedParameters = new List<double>(parameters);
                    if (orderedParameters.Count >= 2)
                    {
                        // After sorting, each neighbouring pair of parameters bounds one piece;
                        // for example, 0.2, 0.5 and 0.9 give the pieces [0.2,0.5] and [0.5,0.9].
                        orderedParameters.Sort();
                        for (var interval = 0; interval < orderedParameters.Count - 1; interval++)
                        {
                            var from = orderedParameters[interval];
                            var to = orderedParameters[interval + 1];
                            if (to - from <= MinParameterGap) continue;
                            var midpoint = 0.5 * (from + to);
                            // Testing the midpoint decides which side of a cut the piece lies on,
                            // so pieces running outside the band are dropped even though their
                            // ends touch it.
                            var midpointX = LocalX(poly.PointAt(midpoint));
                            if (midpointX < minX - tol || midpointX > maxX + tol) continue;
                            var segment = poly.Trim(from, to);
                            // A trim that fails or yields a piece no longer than tol is discarded.
                            if (segment != null && segment.GetLength() > tol) cutouts.Add(segment);
                        }
                        // A closed curve also has the piece from the last cut point across the
                        // seam back to the first, which the loop above never visits.
                        if (poly.IsClosed)
                        {
                            var domain = poly.Domain;
                            var from = orderedParameters[orderedParameters.Count - 1];
                            // For example, with domain [0,1] and parameters 0.2 and 0.9, the gap
                            // is 0.1 + 0.2 = 0.3, and the midpoint 0.9 + 0.15 = 1.05 wraps to
                            // 0.05.
                            var wrappedGap = (domain.Max - from) + (orderedParameters[0] - domain.Min);
                            if (wrappedGap > MinParameterGap)
                            {
                                var midpoint = from + 0.5 * wrappedGap;
                                if (midpoint > domain.Max) midpoint -= domain.Length;
                                var midpointX = LocalX(poly.PointAt(midpoint));
                                if (midpointX >= minX - tol && midpointX <= maxX + tol)
                                {
                                    // The last parameter is the start and the first is the end, so
                                    // on this closed curve the trim takes the piece that runs
                                    // across the seam.
                                    var segment = poly.Trim(from, orderedParameters[0]);
                                    if (segment != null && segment.GetLength() > tol) cutouts.Add(segment);
                                }
                            }
                        }
                    }
                }
            }

            da.SetDataList(0, allPoints);
            da.SetDataList(1, cutouts);
        }

        /// <summary>
        /// A linear scan: a point closer than tol to any stored point is dropped, so the first
        /// point found in each cluster is the one kept.
        /// </summary>
        private void AddUnique(List<Point3d> list, Point3d p, double tol)
        {
            foreach (var existing in list)
                if (p.DistanceTo(existing) < tol) return;
            list.Add(p);
        }

        /// <summary>
        /// Adds the point and its curve parameter together, or neither, so the two lists stay
        /// index-aligned; a merged duplicate keeps the parameter of the point found first.
        /// </summary>
        private static void AddUnique(List<Point3d> list, List<double> parameters, Point3d p, double t, double tol)
        {
            foreach (var existing in list)
                if (p.DistanceTo(existing) < tol) return;
            list.Add(p);
            parameters.Add(t);
        }
    }
}
