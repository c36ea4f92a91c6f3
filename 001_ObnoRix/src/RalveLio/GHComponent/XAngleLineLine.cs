/*
 * Measures the angle between two curves at an intersection point for each index-matched pair,
 * along with a status text and preview arrows. For each curve, the direction is taken along its
 * longer arm leaving the intersection, and the angle is the arccosine of the dot product of the
 * two unit vectors, giving 0–180°. A pair that cannot be measured yields NaN and a reason, so both
 * outputs keep one entry per input pair. Arrows are collected during the solve, cleared in
 * BeforeSolveInstance, and read by DrawViewportWires and ClippingBox.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Measures the angle, in degrees, between pairs of intersecting curves at their
    /// intersection. One Arrow preview direction is emitted for each individual measured curve.
    /// </summary>
    public class XAngleLineLine : LicensedGHComponent
    {
        /// <summary>
        /// Arrows come only from measured pairs, so a failed pair adds none and an arrow's position
        /// can differ from its pair index.
        /// </summary>
        private readonly List<Line> arrow1s = new List<Line>();
        private readonly List<Line> arrow2s = new List<Line>();

        public XAngleLineLine()
            : base("XAngleLineLine", "ALL",
                "Góc (độ) giữa từng cặp curve tại giao điểm của chúng; mũi tên preview chỉ hai hướng được đo.",
                "ObnoRix", "Geometry")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves-1", "crvs-1", "Curve thứ nhất của từng cặp.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Curves-2", "crvs-2", "Curve thứ hai của từng cặp, cùng số lượng với Curves-1.", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Degree", "deg", "Góc giữa hai curve (độ); cặp không đo được ra NaN.", GH_ParamAccess.list);
            pManager.AddTextParameter("status", "st", "Trạng thái đo của từng cặp (hoặc lý do không đo được).", GH_ParamAccess.list);
        }

        /// <summary>
        /// Clearing here keeps the arrows from every solve iteration of one solution while dropping
        /// those of the previous solution.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            arrow1s.Clear();
            arrow2s.Clear();
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var curves1 = new List<Curve>();
            var curves2 = new List<Curve>();
            var degrees = new List<double>();
            var statuses = new List<string>();
            if (!DA.GetDataList(0, curves1)) return;
            if (!DA.GetDataList(1, curves2)) return;
            // Pairs are matched by index, so unequal counts stop the solve with no output.
            if (curves1.Count != curves2.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Hai danh sách curve phải có cùng số phần tử ({curves1.Count} và {curves2.Count}).");
                return;
            }

            // Falls back to 0.01 when no document is open. The same value is used as both
            // intersection and overlap tolerance.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            double angleTol = UsefulFunctions.DocAngleToleranceDegrees();
            for (int i = 0; i < curves1.Count; i++)
            {
                Curve curve1 = curves1[i];
                Curve curve2 = curves2[i];
                if (curve1 == null || curve2 == null || !curve1.IsValid || !curve2.IsValid)
                {
                    AddFailure(i, "Curve null hoặc không hợp lệ.", degrees, statuses);
                    continue;
                }

                CurveIntersections intersections =
                    Intersection.CurveCurve(curve1, curve2, tolerance, tolerance);
                // Overlap events are ignored. Only the first point event, in the order returned,
                // is measured.
                IntersectionEvent evt = intersections?.Cast<IntersectionEvent>().FirstOrDefault(item => item.IsPoint);
                if (evt == null)
                {
                    AddFailure(i, "Hai curve không có giao điểm điểm duy nhất để đo góc.", degrees, statuses);
                    continue;
                }
                // Extra point intersections only produce a warning; measurement still uses the
                // first event.
                int pointCount = intersections?.Cast<IntersectionEvent>().Count(item => item.IsPoint) ?? 0;
                if (pointCount > 1)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Cặp {i + 1}: {pointCount} giao điểm — chỉ đo tại giao điểm đầu tiên theo Curve-1.");
                }

                Point3d point = evt.PointA;

                if (!TryArmDirection(curve1, evt.ParameterA, out Vector3d direction1))
                {
                    AddFailure(i, "Không xác định được hướng của curve thứ nhất.", degrees, statuses);
                    continue;
                }
                if (!TryArmDirection(curve2, evt.ParameterB, out Vector3d direction2))
                {
                    AddFailure(i, "Không xác định được hướng của curve thứ hai.", degrees, statuses);
                    continue;
                }

                // Both vectors are unit length, so the dot product is the cosine. Rounding can
                // push it just past ±1, where Math.Acos returns NaN, hence the clamp. Example:
                // directions (1,0,0) and (0,1,0) give dot 0 and 90°, while opposite directions
                // give 180°.
                double dot = direction1 * direction2;
                dot = Math.Max(-1.0, Math.Min(1.0, dot));
                double angle = RhinoMath.ToDegrees(Math.Acos(dot));
                degrees.Add(angle);

                // Arrows are a quarter of the shorter curve's length: curves of 8 and 20 give
                // arrows of length 2.
                double arrowLength = 0.25 * Math.Min(curve1.GetLength(), curve2.GetLength());
                Line arrow1 = new Line(point, direction1, arrowLength);
                Line arrow2 = new Line(point, direction2, arrowLength);
                arrow1s.Add(arrow1);
                arrow2s.Add(arrow2);
                // The status label comes from the helper, using the angle and the document angle
                // tolerance in degrees.
                statuses.Add(UsefulFunctions.AngleTypeLabel(angle, angleTol));
            }

            DA.SetDataList(0, degrees);
            DA.SetDataList(1, statuses);
        }

        /// <summary>
        /// Gets a unit direction leaving the point at parameter t along the longer arm of the
        /// curve. Example: at the start of a curve the past length is 0, so the outgoing tangent is
        /// used. At the end the future length is 0, so the tangent from below is taken and
        /// reversed, pointing back into the curve. When both arms are equal, the outgoing side
        /// wins. Returns false only when neither the derivative nor TangentAt gives a usable
        /// vector.
        /// </summary>
        private static bool TryArmDirection(Curve curve, double t, out Vector3d direction)
        {
            Interval domain = curve.Domain;
            // Clamping keeps the length intervals and evaluation inside the domain even when the
            // intersection parameter lies slightly outside it.
            t = Math.Min(domain.Max, Math.Max(domain.Min, t));
            double pastLength = t > domain.Min ? curve.GetLength(new Interval(domain.Min, t)) : 0.0;
            double futureLength = t < domain.Max ? curve.GetLength(new Interval(t, domain.Max)) : 0.0;
            bool isOutgoing = futureLength >= pastLength;
            // The evaluation side matters at kinks: Above reads the tangent just after t and Below
            // just before it.
            Vector3d[] derivatives = curve.DerivativeAt(
                t,
                1,
                isOutgoing ? CurveEvaluationSide.Above : CurveEvaluationSide.Below);
            // Index 0 holds the point and index 1 the first derivative. A zero-length derivative
            // fails Unitize and falls back to TangentAt.
            direction = derivatives != null && derivatives.Length > 1 ? derivatives[1] : Vector3d.Unset;
            if (!direction.IsValid || !direction.Unitize())
            {
                direction = curve.TangentAt(t);
                if (!direction.IsValid || !direction.Unitize()) return false;
            }
            if (!isOutgoing) direction.Reverse();
            return true;
        }

        /// <summary>
        /// Adds NaN and the reason so both output lists stay aligned with the inputs, and raises a
        /// warning that numbers pairs from 1.
        /// </summary>
        private void AddFailure(int index, string message, List<double> degrees, List<string> statuses)
        {
            degrees.Add(double.NaN);
            statuses.Add("Không tính được: " + message);
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Cặp {index + 1}: {message}");
        }

        /// <summary>
        /// Coral arrows belong to the first curve of each pair and green arrows to the second.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            for (int i = 0; i < arrow1s.Count; i++)
                if (arrow1s[i].IsValid) args.Display.DrawArrow(arrow1s[i], Color.Coral);
            for (int i = 0; i < arrow2s.Count; i++)
                if (arrow2s[i].IsValid) args.Display.DrawArrow(arrow2s[i], Color.Green);
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                // Widens the box by every valid arrow so the arrows are not clipped. If the base
                // box is invalid, the first arrow's box becomes the start.
                BoundingBox box = base.ClippingBox;
                foreach (Line arrow in arrow1s.Concat(arrow2s))
                    if (arrow.IsValid)
                        box = box.IsValid ? BoundingBox.Union(box, arrow.BoundingBox) : arrow.BoundingBox;
                return box;
            }
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XAngleLineLine");
        public override Guid ComponentGuid => new Guid("0E49255C-A865-4A05-93DA-8524B0B353B7");
    }
}
