/*
 * Measures the angle between two surfaces along their intersection for each index-matched pair,
 * with a status text and preview arrows. Each surface becomes a Brep, and the pair is intersected;
 * the first usable intersection curve is sampled at its arc-length midpoint. At that point, each
 * surface gets a direction lying in it, perpendicular to the seam and turned toward the surface's
 * centroid. The angle between these two directions is reported in 0–180°. Failures yield NaN plus
 * a reason, and the arrow fields are shared with the preview and clipping-box overrides as in the
 * curve version.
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
    /// Measures the angle, in degrees, between pairs of intersecting surfaces at
    /// their intersection. One Arrow preview direction is emitted for each individual measured
    /// surface.
    /// </summary>
    public class XAngleSrfAdSrf : LicensedGHComponent
    {
        /// <summary>
        /// Filled only for measured pairs, so arrow positions need not match pair indices.
        /// </summary>
        private readonly List<Line> arrow1s = new List<Line>();
        private readonly List<Line> arrow2s = new List<Line>();

        public XAngleSrfAdSrf()
            : base("AngleSrfSrf", "AngleSrf",
                "Góc (độ) giữa từng cặp mặt phẳng, đo tại đường giao của chúng; mũi tên preview chỉ hai hướng được đo (nằm trong mặt, vuông góc giao tuyến).",
                "ObnoRix", "Geometry")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddSurfaceParameter("PlanarSrf 1", "srf1", "Mặt phẳng thứ nhất của từng cặp.", GH_ParamAccess.list);
            pManager.AddSurfaceParameter("PlanarSrf 2", "srf2", "Mặt phẳng thứ hai, cùng số lượng với PlanarSrf 1.", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Degree", "deg", "Góc giữa hai mặt (độ); cặp không đo được ra NaN.", GH_ParamAccess.list);
            pManager.AddTextParameter("status", "st", "Trạng thái đo của từng cặp (hoặc lý do không đo được).", GH_ParamAccess.list);
        }

        /// <summary>
        /// Clearing at solution start keeps arrows from all solve iterations of the current
        /// solution and drops older ones.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            arrow1s.Clear();
            arrow2s.Clear();
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var surfaces1 = new List<Surface>();
            var surfaces2 = new List<Surface>();
            var degrees = new List<double>();
            var statuses = new List<string>();
            if (!DA.GetDataList(0, surfaces1)) return;
            if (!DA.GetDataList(1, surfaces2)) return;
            // Surfaces are paired by index; unequal counts stop the solve with an error and no
            // output.
            if (surfaces1.Count != surfaces2.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Hai danh sách surface phải có cùng số phần tử ({surfaces1.Count} và {surfaces2.Count}).");
                return;
            }

            // With no active document, 0.01 is used as the intersection and length tolerance.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            double angleTol = UsefulFunctions.DocAngleToleranceDegrees();
            for (int i = 0; i < surfaces1.Count; i++)
            {
                Surface surface1 = surfaces1[i];
                Surface surface2 = surfaces2[i];
                if (surface1 == null || surface2 == null || !surface1.IsValid || !surface2.IsValid)
                {
                    AddFailure(i, "Surface null hoặc không hợp lệ.", degrees, statuses);
                    continue;
                }

                Brep brep1 = surface1.ToBrep();
                Brep brep2 = surface2.ToBrep();
                if (brep1 == null || brep2 == null || brep1.Faces.Count == 0 || brep2.Faces.Count == 0)
                {
                    AddFailure(i, "Không đổi được surface sang Brep.", degrees, statuses);
                    continue;
                }

                bool success = Intersection.BrepBrep(brep1, brep2, tolerance,
                    out Curve[] curves, out Point3d[] _);
                // Curves no longer than the tolerance are skipped, so a bare touching point or
                // tiny sliver does not count as a seam.
                Curve intersectionCurve = curves?.FirstOrDefault(curve =>
                    curve != null && curve.IsValid && curve.GetLength() > tolerance);
                if (!success || intersectionCurve == null)
                {
                    AddFailure(i, "Hai surface không có đường giao hợp lệ.", degrees, statuses);
                    continue;
                }

                // Prefers the arc-length midpoint. If that fails, the midpoint of the parameter
                // domain is used, which can sit elsewhere on a non-uniformly parameterized curve.
                if (!intersectionCurve.NormalizedLengthParameter(0.5, out double t))
                    t = intersectionCurve.Domain.ParameterAt(0.5);
                Point3d point = intersectionCurve.PointAt(t);
                Vector3d lineDirection = intersectionCurve.TangentAt(t);
                if (!lineDirection.IsValid || !lineDirection.Unitize())
                {
                    AddFailure(i, "Không xác định được hướng giao tuyến.", degrees, statuses);
                    continue;
                }

                // Both surfaces are measured at the same seam point and against the same seam
                // direction, so their in-face directions are comparable.
                if (!TryInFaceDirection(brep1, point, lineDirection, out Vector3d direction1) ||
                    !TryInFaceDirection(brep2, point, lineDirection, out Vector3d direction2))
                {
                    AddFailure(i, "Không xác định được pháp tuyến bề mặt tại giao tuyến.", degrees, statuses);
                    continue;
                }

                // The clamp stops rounding beyond ±1 from turning Acos into NaN. Example: a plate
                // extending along +X from the seam and a wall rising along +Z give (1,0,0)·(0,0,1)
                // = 0, so 90°.
                double dot = direction1 * direction2;
                dot = Math.Max(-1.0, Math.Min(1.0, dot));
                double angle = RhinoMath.ToDegrees(Math.Acos(dot));
                degrees.Add(angle);

                // Arrows are a quarter of the smaller bounding-box diagonal: diagonals of 10 and 4
                // give arrows of length 1.
                double arrowLength = 0.25 * Math.Min(
                    surface1.GetBoundingBox(false).Diagonal.Length,
                    surface2.GetBoundingBox(false).Diagonal.Length);
                Line arrow1 = new Line(point, direction1, arrowLength);
                Line arrow2 = new Line(point, direction2, arrowLength);
                arrow1s.Add(arrow1);
                arrow2s.Add(arrow2);
                statuses.Add(UsefulFunctions.AngleTypeLabel(angle, angleTol));
            }

            DA.SetDataList(0, degrees);
            DA.SetDataList(1, statuses);
        }

        /// <summary>
        /// Returns the unit vector lying in the Brep's first face, perpendicular to lineDir at the
        /// face point closest to the given point. Crossing the normal with the seam direction puts
        /// the vector in the tangent plane, which leaves two opposite choices. The sign is chosen
        /// so it points toward the area centroid, or the bounding-box center when area properties
        /// are unavailable. Returns false when the closest point or normal fails, or when the
        /// normal is parallel to the seam and the cross product has zero length.
        /// </summary>
        private static bool TryInFaceDirection(
            Brep brep, Point3d point, Vector3d lineDir, out Vector3d direction)
        {
            direction = Vector3d.Unset;
            BrepFace face = brep.Faces[0];
            if (!face.ClosestPoint(point, out double u, out double v)) return false;
            Vector3d normal = face.NormalAt(u, v);
            if (!normal.IsValid || !normal.Unitize()) return false;

            direction = Vector3d.CrossProduct(normal, lineDir);
            if (!direction.Unitize()) return false;

            AreaMassProperties amp = AreaMassProperties.Compute(brep, true, true, false, false);
            Point3d centroid = amp?.Centroid ?? brep.GetBoundingBox(false).Center;
            // A negative dot product means the centroid lies behind the vector, so flipping it
            // makes the arrow point into the body of the surface.
            if ((centroid - face.PointAt(u, v)) * direction < 0) direction.Reverse();
            return true;
        }

        /// <summary>
        /// Adds NaN and the reason so outputs stay aligned with input pairs, and warns with a pair
        /// number counted from 1.
        /// </summary>
        private void AddFailure(int index, string message, List<double> degrees, List<string> statuses)
        {
            degrees.Add(double.NaN);
            statuses.Add("Không tính được: " + message);
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Cặp {index + 1}: {message}");
        }

        /// <summary>
        /// Coral arrows show the first surface's direction and green the second's.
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
                // Widens the box by every valid arrow so the viewport does not clip them, starting
                // from an arrow's box when the base box is invalid.
                BoundingBox box = base.ClippingBox;
                foreach (Line arrow in arrow1s.Concat(arrow2s))
                    if (arrow.IsValid)
                        box = box.IsValid ? BoundingBox.Union(box, arrow.BoundingBox) : arrow.BoundingBox;
                return box;
            }
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XAngleSrfAdSrf");
        public override Guid ComponentGuid => new Guid("A281B91F-5EEB-45C2-8305-0924D29AC825");
    }
}
