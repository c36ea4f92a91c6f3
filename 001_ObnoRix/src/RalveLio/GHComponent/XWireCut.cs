/*
 * A Grasshopper component that cuts a brep with a list of curves in order. Each cutter is
 * projected onto the current working brep along the normal of the cutter's own plane, and the brep
 * is split by the projected curves. The largest piece by area becomes the working brep for the
 * next cutter, and every other piece is appended to CutOut. Because each cutter acts on the result
 * of the one before it, the order of the Cutters list changes the outcome. A cutter that fails at
 * any step raises a warning and is skipped, which leaves the working brep as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using ObnoRix.Helps;

namespace RalveLio.GHComponent
{
    public class XWireCut : LicensedGHComponent

    {
        public XWireCut()
            : base("XCutter", "WC",
                   "Cắt Brep bằng các curve chiếu theo pháp tuyến mặt phẳng của chính curve; sau mỗi lần cắt giữ mảnh LỚN NHẤT làm Brep, các mảnh còn lại ra CutOut.",
                   "ObnoRix", "Geometry")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "b", "Brep hoặc surface cần cắt.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Cutters", "ct", "Các curve cắt (phẳng, không thẳng hàng).", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "b", "Mảnh lớn nhất còn lại sau mọi lần cắt.", GH_ParamAccess.list);
            pManager.AddBrepParameter("CutOut", "co", "Các mảnh bị cắt rời.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep currentBrep = new Brep();
            List<Curve> cutters = new List<Curve>();
            List<Brep> cutoutBreps = new List<Brep>();

            if (!DA.GetData(0, ref currentBrep)) return;
            if (!DA.GetDataList(1, cutters)) return;

            if (currentBrep == null || !currentBrep.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Brep đầu vào null hoặc không hợp lệ.");
                return;
            }

            // Falls back to 0.01 when there is no active document; the same value is used for the
            // length checks, projection, splitting and the minimum piece area.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // Cutting a duplicate leaves the input brep unchanged.
            Brep workingBrep = currentBrep.DuplicateBrep();

            for (int cutterIndex = 0; cutterIndex < cutters.Count; cutterIndex++)
            {
                Curve cutter = cutters[cutterIndex];

                try
                {
                    if (cutter == null || !cutter.IsValid || cutter.GetLength() <= tolerance)
                    {
                        AddCutWarning(cutterIndex, "Cutter null, không hợp lệ hoặc quá ngắn.");
                        continue;
                    }

                    // Dividing into three segments gives four points on an open curve and three on
                    // a closed one; the first three define the plane, so a straight cutter gives
                    // collinear points and an invalid plane.
                    cutter.DivideByCount(3, true, out Point3d[] basePoints);
                    if (basePoints == null || basePoints.Length < 3)
                    {
                        AddCutWarning(cutterIndex, "Không lấy được ba điểm để xác định mặt phẳng chiếu.");
                        continue;
                    }

                    Plane cutterPlane = new Plane(basePoints[0], basePoints[1], basePoints[2]);
                    Vector3d projectionDirection = cutterPlane.Normal;

                    if (!cutterPlane.IsValid || !projectionDirection.Unitize())
                    {
                        // Cutter nhiều đoạn/không thẳng hàng tuyệt đối: giải mặt phẳng gần nhất
                        // thay vì chỉ dùng ba mẫu đầu tiên.
                        if (cutter.IsLinear(tolerance))
                        {
                            // A straight cutter has no single plane, so the plane is set to Unset
                            // and the check below reports it.
                            cutterPlane = Plane.Unset;
                        }
                        else if (!cutter.TryGetPlane(out cutterPlane, tolerance))
                        {
                            // Reached only when TryGetPlane fails within tolerance; the fit needs
                            // at least three samples and a Success result, otherwise the plane
                            // stays Unset.
                            Point3d[] fitSamples;
                            if (cutter.DivideByCount(32, true, out fitSamples) == null || fitSamples == null)
                                fitSamples = Array.Empty<Point3d>();

                            if (fitSamples.Length < 3 || Plane.FitPlaneToPoints(fitSamples, out cutterPlane) != PlaneFitResult.Success)
                                cutterPlane = Plane.Unset;
                        }

                        projectionDirection = cutterPlane.IsValid ? cutterPlane.Normal : Vector3d.Unset;
                    }

                    if (!cutterPlane.IsValid || !projectionDirection.IsValid || !projectionDirection.Unitize())
                    {
                        AddCutWarning(cutterIndex, "Ba điểm cutter thẳng hàng; không xác định được hướng chiếu.");
                        continue;
                    }

                    // Projects onto the current working brep rather than the input, so earlier
                    // cuts limit where later cutters can land.
                    Curve[] projected = Curve.ProjectToBrep(cutter, workingBrep, projectionDirection, tolerance);
                    List<Curve> usableProjectedCurves = projected?
                        .Where(curve => curve != null && curve.IsValid && curve.GetLength() > tolerance)
                        .ToList() ?? new List<Curve>();

                    if (usableProjectedCurves.Count == 0)
                    {
                        AddCutWarning(cutterIndex, "Không chiếu được cutter lên Brep hiện tại.");
                        continue;
                    }

                    Brep[] pieces = workingBrep.Split(usableProjectedCurves, tolerance);
                    // Pieces are ranked by area, largest first; a piece whose area is not finite,
                    // or not above tolerance squared (0.0001 at a tolerance of 0.01), is dropped
                    // before counting.
                    List<Brep> validPieces = pieces?
                        .Where(piece => piece != null && piece.IsValid)
                        .Select(piece => new { Piece = piece, Area = piece.GetArea() })
                        .Where(item => double.IsFinite(item.Area) && item.Area > tolerance * tolerance)
                        .OrderByDescending(item => item.Area)
                        .Select(item => item.Piece)
                        .ToList() ?? new List<Brep>();

                    // Fewer than two usable pieces means nothing was separated, so the working
                    // brep is kept and nothing is added to CutOut.
                    if (validPieces.Count < 2)
                    {
                        AddCutWarning(cutterIndex, "Split không tạo được ít nhất hai mảnh Brep hợp lệ.");
                        continue;
                    }

                    // When two pieces have equal area, OrderByDescending is stable, so the one
                    // that Split returned first is kept.
                    workingBrep = validPieces[0];
                    cutoutBreps.AddRange(validPieces.Skip(1));
                }
                catch (Exception ex)
                {
                    // An exception skips only this cutter; pieces already moved to CutOut by
                    // earlier cutters stay there.
                    AddCutWarning(cutterIndex, "Lỗi hình học: " + ex.Message);
                }
            }

            // Output 0 receives the single final working brep, which is a copy of the input when
            // every cutter was skipped.
            DA.SetData(0, workingBrep);
            DA.SetDataList(1, cutoutBreps);
        }

        private void AddCutWarning(int cutterIndex, string message)
        {
            // Cutter numbers in messages start at 1, so index 0 shows as Cutter 1.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Cutter {cutterIndex + 1}: {message}");
        }

        protected override System.Drawing.Bitmap Icon
            => Helpers.BitmapFromResource("Icons/XWireCut");


        /// <summary>
        /// Nhắc: luôn dùng GUID “cố định” từ trước, đừng thay mỗi lần build
        /// </summary>
        public override Guid ComponentGuid
            => new Guid("E0884F1D-9F58-453C-A665-8D0EC4DB4C86");
    }
}
