/*
 * Places closed planar curves onto a rectangular sheet one at a time, in input order. For each
 * shape, every allowed rotation about the world origin is tried against a grid of candidate
 * positions. The kept placement is the one whose bounding-box minimum lies nearest the sheet's
 * bounding-box minimum, among those whose area centroid is inside the sheet and that are disjoint
 * from every curve already placed. The growing placedShapes list is shared across calls, so each
 * success constrains later shapes. Shapes that cannot be placed are dropped from both outputs,
 * which therefore stay index-aligned.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using Rhino;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Intersect;
using System.Drawing;
using ObnoRix.Helps;

namespace RalveLio.GHComponent
{
    public class XDeepNesting : LicensedGHComponent
    {
        public XDeepNesting() : base("XDeepNesting", "Nesting", "Sắp xếp các biên dạng lên tấm theo khe hở và số góc xoay cho phép.", "ObnoRix", "Sorts")
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Shapes", "S", "PolyCurves", GH_ParamAccess.list);
            pManager.AddRectangleParameter("Sheet", "S", "PolyCurves", GH_ParamAccess.item);
            pManager.AddNumberParameter("Gap", "G", "Khe ho", GH_ParamAccess.item);
            pManager.AddIntegerParameter("maxRotations", "MaxRo", "Max Rotations", GH_ParamAccess.item);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("NestedShapes", "S", "PolyCurves", GH_ParamAccess.list);
            pManager.AddTransformParameter("shapeTransforms", "TR", "Transforms", GH_ParamAccess.list);
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.nesting;

        public override Guid ComponentGuid => new Guid("7FC28D57-5BD1-45FD-9425-ACC026606ABD");

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            List<Curve> shapes = new List<Curve>();
            List<Transform> transforms = new List<Transform>();
            List<Curve> placedShapes = new List<Curve>();
            Rectangle3d rect = new Rectangle3d();
            double gap = 0;
            int maxRotations = 0;
            // A missing input at any of the four slots ends the solve with no outputs set.
            if (!DA.GetDataList(0, shapes)) return;
            if (!DA.GetData(1, ref rect)) return;
            if (!DA.GetData(2, ref gap)) return;
            if (!DA.GetData(3, ref maxRotations)) return;
            var sheetBoundary = rect.ToNurbsCurve();
            foreach (var shape in shapes)
            {
                // Each placed curve is appended and checked against later shapes, so input
                // order decides priority on the sheet.
                if (TryPlaceShape(shape, sheetBoundary, gap, maxRotations, placedShapes, out var transform))
                {
                    // The placed curve is a transformed copy, so the input curve itself is left
                    // unchanged.
                    var c = shape.DuplicateCurve();
                    c.Transform(transform);
                    placedShapes.Add(c);
                    transforms.Add(transform);
                }
            }
            DA.SetDataList(0, placedShapes);
            DA.SetDataList(1, transforms);
        }

        /// <summary>
        /// Returns false with an identity transform when no rotation and position pass both checks,
        /// including when maxRotations is zero or negative and the loop never runs.
        /// </summary>
        private bool TryPlaceShape(Curve shape, Curve sheetBoundary, double gap, int maxRotations, List<Curve> placedShapes, out Transform bestTransform)
        {
            bestTransform = Transform.Identity;
            double bestScore = double.MaxValue;

            for (int i = 0; i < maxRotations; i++)
            {
                // Rotations are evenly spaced over a full turn; for example, maxRotations 4 gives
                // 0, 90, 180 and 270 degrees.
                double angle = RhinoMath.ToRadians(i * (360.0 / maxRotations));
                Transform rotation = Transform.Rotation(angle, Point3d.Origin);
                Curve rotatedShape = shape.DuplicateCurve();
                rotatedShape.Transform(rotation);

                var candidatePositions = GenerateCandidatePositions(rotatedShape, sheetBoundary, gap);

                foreach (var position in candidatePositions)
                {
                    // Moves the rotated bounding-box minimum onto the grid point; for example, a
                    // min of (2,3) and a position of (10,0) give a translation of (8,-3).
                    Transform move = Transform.Translation(position - rotatedShape.GetBoundingBox(true).Min);
                    Curve movedShape = rotatedShape.DuplicateCurve();
                    movedShape.Transform(move);

                    if (IsContained(movedShape, sheetBoundary) && !IsColliding(movedShape, placedShapes))
                    {
                        double score = EvaluatePlacement(movedShape, sheetBoundary);
                        // Strict less-than keeps the first-found candidate when scores tie.
                        if (score < bestScore)
                        {
                            bestScore = score;
                            // Rhino applies the right-hand operand first, so the combined
                            // transform rotates and then translates, matching how movedShape was
                            // built.
                            bestTransform = move * rotation;
                        }
                    }
                }
            }

            return bestScore < double.MaxValue;
        }

        private List<Point3d> GenerateCandidatePositions(Curve shape, Curve sheetBoundary, double gap)
        {
            List<Point3d> positions = new List<Point3d>();
            // A gap of zero or less would stop the grid loops from advancing, so it yields no
            // candidates and therefore no placement.
            if (gap <= 0) return positions;
            BoundingBox sheetBBox = sheetBoundary.GetBoundingBox(true);
            BoundingBox shapeBBox = shape.GetBoundingBox(true);

            // Generate a grid of positions within the sheet boundary
            for (double x = sheetBBox.Min.X; x < sheetBBox.Max.X - shapeBBox.Diagonal.X; x += gap)
            {
                // Stopping before the sheet maximum minus the shape extent keeps the box inside
                // the sheet on this axis; for example, a sheet from 0 to 100 with a shape 30 wide
                // and a gap of 10 gives x values of 0, 10, …, 60.
                for (double y = sheetBBox.Min.Y; y < sheetBBox.Max.Y - shapeBBox.Diagonal.Y; y += gap)
                {
                    // Candidates lie at z = 0, so placed shapes are moved onto the world XY plane
                    // by their bounding-box minimum.
                    positions.Add(new Point3d(x, y, 0));
                }
            }
            return positions;
        }

        private bool IsContained(Curve shape, Curve sheetBoundary)
        {
            var region = Brep.CreatePlanarBreps(shape, 0.001)?.FirstOrDefault();
            // An open or non-planar shape has no planar region, so it is not contained and is
            // left unplaced.
            if (region == null) return false;
            // Only the area centroid is tested against the sheet; if mass properties cannot be
            // computed, the default world origin is tested instead.
            var massProperties = AreaMassProperties.Compute(region);
            Point3d shapeCenter = default(Point3d);
            if (massProperties != null) shapeCenter = massProperties.Centroid;
            return sheetBoundary.Contains(shapeCenter, Plane.WorldXY, RhinoMath.ZeroTolerance) == PointContainment.Inside;
        }

        private bool IsColliding(Curve shape, List<Curve> placedShapes)
        {
            // Crossing, lying inside or enclosing a placed shape all count as overlapping it.
            foreach (var c in placedShapes)
                if (Curve.PlanarClosedCurveRelationship(shape, c, Plane.WorldXY, RhinoMath.ZeroTolerance) != RegionContainment.Disjoint) return true;
            return false;
        }

        private double EvaluatePlacement(Curve shape, Curve sheetBoundary)
        {
            var shapeBox = shape.GetBoundingBox(true);
            var sheetBox = sheetBoundary.GetBoundingBox(true);
            // Lower is better; for example, a shape minimum of (10,20) against a sheet minimum of
            // (0,0) scores about 22.36.
            return shapeBox.Min.DistanceTo(sheetBox.Min); // Prefer placements closer to the sheet origin
        }


    }
}
