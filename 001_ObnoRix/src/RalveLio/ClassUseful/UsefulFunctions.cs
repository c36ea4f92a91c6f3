/*
 * Static helpers for Rhino and Grasshopper components. They create layers, move, rotate, extend
 * and trim geometry, convert Grasshopper goo to RhinoCommon types, bake lists of geometry onto a
 * named layer, look up kegaki values through SoltavanKegaki, and build data trees. Patterns is the
 * longest path through the file. It joins each brep's edges into an outline, and MinBbox turns
 * each outline in one-degree steps to choose a bounding rectangle and centres it on the world
 * origin. GridsQuareCells then lays out square cells sized from the longest rectangle side, and
 * every part, rectangle and number label is moved into its cell. TwoVectorCheck and AngleTypeLabel
 * share the three label constants, and MinBbox compares against one of them. PointOnFace and
 * DocAngleToleranceDegrees read RhinoDoc.ActiveDoc for tolerances.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using JaldaTec.Kernel.Profiles;

namespace RalveLio.ClassUseful
{
    
    /// <summary>
    /// Holds no instance state; every shown member is static, and several are extension methods
    /// usable on Curve, List&lt;Point3d&gt;, List&lt;Guid&gt;, GH_Path, dictionaries and
    /// components.
    /// </summary>
    internal static class UsefulFunctions
    {
        /// <summary>
        /// In radians; TwoVectorCheck uses Math.Sin of it (about 1e-9) as the cosine band that
        /// counts as a right angle.
        /// </summary>
        internal const double PerpendicularAngleTolerance = 1.0e-9;
        /// <summary>
        /// The three labels are the only angleType values TwoVectorCheck and AngleTypeLabel return,
        /// so callers can compare against these constants, as MinBbox does.
        /// </summary>
        internal const string AngleLabelAcute = "Acute(<90°)";
        internal const string AngleLabelPerpendicular = "Perpendicular(90°)";
        internal const string AngleLabelObtuse = "Obtuse(90°~180°)";
        /// <summary>
        /// A new layer gets Azure; an existing layer is returned untouched. The second FindName
        /// returns the document's own layer, whose Index the bake methods put on object attributes.
        /// </summary>
        public static Layer GetOrCreateLayer(RhinoDoc doc, string layerName)
        {
            Layer layer = doc.Layers.FindName(layerName);
            if (layer == null)
            {
                layer = new Layer();
                layer.Name = layerName;
                layer.Color = Color.Azure;
                doc.Layers.Add(layer);
            }
            return doc.Layers.FindName(layerName);
        }


        /// <summary>
        /// Same lookup as the overload above, but a newly created layer takes the given color; an
        /// existing layer keeps its color.
        /// </summary>
        public static Layer GetOrCreateLayer(RhinoDoc doc, string layerName, Color color)
        {
            Layer layer = doc.Layers.FindName(layerName);
            if (layer == null)
            {
                layer = new Layer();
                layer.Name = layerName;
                layer.Color = color;
                doc.Layers.Add(layer);
            }
            return doc.Layers.FindName(layerName);
        }
        /// <summary>
        /// Works on a duplicate, so the input curve is unchanged. A non-negative length extends
        /// smoothly at that end, and a negative one trims that much length off. For example, start
        /// -2 and end 5 trims 2 units from the start, then extends the end by 5.
        /// </summary>
        public static Curve ExtendCurve(this Curve curve, double startExtension, double endExtension)
        {
            Curve curve2 = curve.DuplicateCurve();
            if (curve2 != null)
            {
                CurveExtensionStyle curveExtensionStyle = CurveExtensionStyle.Smooth;
                CurveEnd curveEnd_Start = CurveEnd.Start;
                CurveEnd curveEnd_End = CurveEnd.End;

                // Extend/Trim は NaN や無限大を拒否し null を返すため、入口で検証する。
                // ・ Reject non-finite lengths before Extend/Trim.
                if (!double.IsFinite(startExtension) || !double.IsFinite(endExtension))
                {
                    return null;
                }

                // Zero takes the Extend branch with length 0, not Trim.
                if (startExtension >= 0)
                {
                    curve2 = curve2.Extend(curveEnd_Start, startExtension, curveExtensionStyle);
                }
                else
                {
                    curve2 = curve2.Trim(curveEnd_Start, -startExtension);
                }

                // Checked between the two ends because Extend and Trim return null on failure, and
                // the end step would then be called on null. The end step's result is returned
                // without this check, so it may also be null.
                if (curve2 == null)
                {
                    return null;
                }

                if (endExtension >= 0)
                {
                    curve2 = curve2.Extend(curveEnd_End, endExtension, curveExtensionStyle);
                }
                else
                {
                    curve2 = curve2.Trim(curveEnd_End, -endExtension);
                }

                return curve2;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Uses half the arc length, not the middle of the parameter domain; the two differ on
        /// unevenly parameterised curves.
        /// </summary>
        public static Point3d CrvMidPoint(Curve curve)
        {
            return curve.PointAtNormalizedLength(0.5);
        }
        /// <summary>
        /// Returns the curve point nearest to pt, found through the closest parameter.
        /// </summary>
        public static Point3d CrvClosedPt(Curve curve, Point3d pt)
        {
            curve.ClosestPoint(pt, out double par);
            return curve.PointAt(par);
        }
        /// <summary>
        /// Same as the overload above, also giving the straight-line distance from pt to that curve
        /// point.
        /// </summary>
        public static Point3d CrvClosedPt(Curve curve, Point3d pt, out double distance)
        {
            curve.ClosestPoint(pt, out double par);
            Point3d closedpt = curve.PointAt(par);
            distance = pt.DistanceTo(closedpt);
            return closedpt;
        }
        /// <summary>
        /// The vector is not unitized, so the move length is vt's length times distance: vt (2,0,0)
        /// with distance 3 moves 6 units along X. The brep is moved as a duplicate.
        /// </summary>
        public static Brep MoveBrepByVector(Brep brep, Vector3d vt, double distance)
        {
            Transform xform = Transform.Translation(vt * distance);
            Brep movedBrep = brep.DuplicateBrep();
            movedBrep.Transform(xform);
            return movedBrep;
        }
        /// <summary>
        /// Point3d is a struct, so the caller's point is not changed; the same vector scaling as
        /// MoveBrepByVector applies.
        /// </summary>
        public static Point3d MovePointByVector(Point3d point, Vector3d vt, double distance)
        {
            Transform xform = Transform.Translation(vt * distance);
            Point3d movedBrep = point;
            movedBrep.Transform(xform);
            return movedBrep;
        }
        /// <summary>
        /// Translates a duplicate by Pt1 - Pt0, so whatever sat at Pt0 ends at Pt1.
        /// </summary>
        public static Brep MovePointToPoint(Brep brep, Point3d Pt0, Point3d Pt1)
        {
            Transform xform = Transform.Translation(Pt1 - Pt0);
            Brep movedBrep = brep.DuplicateBrep();
            movedBrep.Transform(xform);
            return movedBrep;

        }
        /// <summary>
        /// Polyline version: the duplicate is translated by Pt1 - Pt0.
        /// </summary>
        public static Polyline MovePointToPoint(Polyline polyline, Point3d Pt0, Point3d Pt1)
        {

            Transform xform = Transform.Translation(Pt1 - Pt0);
            Polyline movedpolyline = polyline.Duplicate();
            movedpolyline.Transform(xform);
            return movedpolyline;
        }
        /// <summary>
        /// Curve version: the duplicate is translated by Pt1 - Pt0.
        /// </summary>
        public static Curve MovePointToPoint(Curve polyline, Point3d Pt0, Point3d Pt1)
        {

            Transform xform = Transform.Translation(Pt1 - Pt0);
            Curve movedpolyline = polyline.DuplicateCurve();
            movedpolyline.Transform(xform);
            return movedpolyline;
        }
        /// <summary>
        /// Rotates a duplicate by angle radians about the plane's Z axis through its origin;
        /// MinBbox passes Math.PI / 2 with WorldXY for a quarter turn about the world origin.
        /// </summary>
        public static Polyline RotatePolyline(Polyline polyline, double angle, Plane plane)
        {
            Vector3d axis = plane.ZAxis;

            Point3d center = plane.Origin;
            Transform rotation = Transform.Rotation(angle, axis, center);
            Polyline rotatedPolyline = polyline.Duplicate();
            rotatedPolyline.Transform(rotation);
            return rotatedPolyline;
        }
        /// <summary>
        /// Curve version of RotatePolyline: same axis, centre and radians.
        /// </summary>
        public static Curve RotateCurve(Curve curve, double angle, Plane plane)
        {
            Vector3d axis = plane.ZAxis;

            Point3d center = plane.Origin;
            Transform rotation = Transform.Rotation(angle, axis, center);
            Curve rotatedPolyline = curve.DuplicateCurve();
            rotatedPolyline.Transform(rotation);
            return rotatedPolyline;
        }
        /// <summary>
        /// Takes the middle of each parameter domain, not the area centroid. Domains [0,10] and
        /// [2,4] give (5,3), and the plane sits at that surface point with the surface normal
        /// there.
        /// </summary>
        public static Plane NormalCentroidSurface(Surface srf)
        {
            Interval ivdomian0 = srf.Domain(0);
            Interval ivdomian1 = srf.Domain(1);
            double paramter0 = ivdomian0.ParameterAt(0.5);
            double paramter1 = ivdomian1.ParameterAt(0.5);
            Vector3d normal = srf.NormalAt(paramter0, paramter1);
            Point3d pt = srf.PointAt(paramter0, paramter1);
            return new Plane(pt, normal);
        }
        /// <summary>
        /// Tolerance 0 matches only an edge whose midpoint coincides exactly with the curve
        /// midpoint.
        /// </summary>
        public static List<BrepFace> AdjacentEdgeFace(Brep brep, Curve curve)
        {
            return AdjacentEdgeFace(brep, curve, 0);
        }
        // Picks the edge whose midpoint is nearest to the curve midpoint
        // within tolerance and returns its adjacent faces.
        public static List<BrepFace> AdjacentEdgeFace(Brep brep, Curve curve, double tolerance)
        {
            // An empty list is returned for null input and when no edge midpoint lies within
            // tolerance.
            List<BrepFace> ADjacentFaces = new List<BrepFace>();
            if (brep == null || curve == null)
            {
                return ADjacentFaces;
            }
            // NaN, infinite and negative tolerances fall back to 0, the exact-match case.
            if (!double.IsFinite(tolerance) || tolerance < 0.0)
            {
                tolerance = 0.0;
            }
            BrepEdgeList Edges = brep.Edges;
            int[] edgeIndex = null;
            BrepFaceList Faces = brep.Faces;
            Point3d crvMidpt = CrvMidPoint(curve);
            // Holds the distance of the best edge so far; edges beyond tolerance never reach it.
            double bestDist = double.MaxValue;
            foreach (var edge in Edges)
            {
                if (edge == null)
                {
                    continue;
                }
                Point3d Midpt = CrvMidPoint(edge);
                double d = Midpt.DistanceTo(crvMidpt);
                if (d > tolerance)
                {
                    continue;
                }
                // The <= test means that on equal distances the later edge in the edge list wins.
                if (d <= bestDist)
                {
                    bestDist = d;
                    // Only the face indices of the best edge are kept; the faces are looked up
                    // after the loop.
                    edgeIndex = edge.AdjacentFaces();
                }
            }
            if (edgeIndex == null)
            {
                return ADjacentFaces;
            }
            foreach (var index in edgeIndex)
            {
                // Skips any index outside the face list, such as -1.
                if (index >= 0 && index < Faces.Count)
                {
                    ADjacentFaces.Add(Faces[index]);
                }
            }
            return ADjacentFaces;
        }
        /// <summary>
        /// A point counts as on the face when its distance to the closest surface point is at most
        /// the active document's absolute tolerance. It is false when ClosestPoint fails.
        /// </summary>
        public static bool PointOnFace(BrepFace surface, Point3d point)
        {
            // This checks to see if the point is on the surface within
            // Rhino tolerance
            bool pointOnSurface = false;
            // Needs an open active document; RhinoDoc.ActiveDoc is dereferenced without a check.
            double tolerance = RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

            double u, v;
            if (surface.ClosestPoint(point, out u, out v))
            {
                var p = surface.PointAt(u, v);
                pointOnSurface = ((point.DistanceTo(p) <= tolerance));
            }
            else
            {
                pointOnSurface = false;
            }
            return pointOnSurface;
        }
        /// <summary>
        /// Builds rows * cols cells row by row. Column j starts at x = j * cellSize and row i at y
        /// = -i * cellSize, so rows go down in the plane's -Y. With cellSize 10, i = 1 and j = 2,
        /// the cell spans x 20..30 and y -10..-20 with centre (25,-15). Zero or negative counts
        /// give empty lists.
        /// </summary>
        public static void GridsQuareCells(Plane plane, int rows, int cols, double cellSize, out List<Point3d> grid, out List<Rectangle3d> rectangles)
        {
            List<Point3d> Grid = new List<Point3d>();
            List<Rectangle3d> rectangle3Ds = new List<Rectangle3d>();

            // 计算每个单元的坐标
            for (var i = 0; i < rows; i++)
            {
                for (var j = 0; j < cols; j++)
                {
                    double x = j * cellSize;
                    double y = -i * cellSize;
                    // The Y interval runs from y down to y - cellSize to match rows growing in -Y.
                    Rectangle3d rectangle3d = new Rectangle3d(plane, new Interval(x, x + cellSize), new Interval(y, y - cellSize));
                    // grid and rectangles are parallel lists; Patterns indexes both by part
                    // number.
                    Grid.Add(rectangle3d.Center);
                    rectangle3Ds.Add(rectangle3d);

                }
            }
            grid = Grid;
            rectangles = rectangle3Ds;
        }
        /// <summary>
        /// minbox
        /// </summary>
        /// <param name="geometrys"></param>
        /// <param name="geometryouts"></param>
        /// <param name="bboxs"></param>
        /// <param name="bboxmoves"></param>
        /// <param name="withs"></param>
        /// <param name="lengths"></param>
        public static void MinBbox(List<Curve> geometrys, out List<Curve> geometryouts, out List<Polyline> bboxs, out List<Polyline> bboxmoves, out List<double> withs, out List<double> lengths)
        {
            // Fills five parallel lists with one entry per input curve. Each curve must be closed
            // and planar, since the code reads element 0 of CreatePlanarBreps and the plane from
            // TryGetPlane.
            bboxs = new List<Polyline>();
            bboxmoves = new List<Polyline>(); ;
            geometryouts = new List<Curve>();
            withs = new List<double>();
            lengths = new List<double>();
            Plane xy = Plane.WorldXY;
            foreach (Curve geometry in geometrys)
            {
                // The planar brep only supplies the outline's own area, used to rank the trial
                // rectangles.
                Brep[] brep = Brep.CreatePlanarBreps(geometry, 0.001);
                // The fitted plane's origin is the rotation centre, and the plane is later the
                // target for mapping the chosen rectangle back.
                geometry.TryGetPlane(out Plane planecrv);
                double area = brep[0].GetArea();
                List<Minbbox> sortbboxs = new List<Minbbox>();
                // Tries 360 rotations of 1° to 360° (i + 1 degrees) of a duplicate, taken about
                // planecrv.Origin.
                for (int i = 0; i < 360; i++)
                {
                    Transform xform = Transform.Rotation(RhinoMath.ToRadians(i + 1), planecrv.Origin);
                    Curve cDup = geometry.DuplicateCurve();
                    cDup.Transform(xform);
                    // The box is taken in world XY axes, and its corners are flattened to Z = 0 to
                    // form a closed rectangle.
                    BoundingBox bbox = cDup.GetBoundingBox(xy);
                    Point3d pt0 = new Point3d(bbox.Min.X, bbox.Min.Y, 0);
                    Point3d pt1 = new Point3d(bbox.Max.X, bbox.Min.Y, 0);
                    Point3d pt2 = new Point3d(bbox.Max.X, bbox.Max.Y, 0);
                    Point3d pt3 = new Point3d(bbox.Min.X, bbox.Max.Y, 0);
                    Polyline polyline_bbox = new Polyline(new List<Point3d> { pt0, pt1, pt2, pt3, pt0 });
                    double area_new = Brep.CreatePlanarBreps(polyline_bbox.ToPolylineCurve(), 0.001)[0].GetArea();
                    Minbbox minbbox = new Minbbox();
                    // The key is the rectangle area minus the outline area, that is, the
                    // rectangle's excess area over the shape.
                    minbbox.sortkey = area_new - area;
                    minbbox.sortkey = area_new - area;
                    minbbox.bbox = polyline_bbox;
                    minbbox.geometry = cDup;
                    sortbboxs.Add(minbbox);
                }
                // Sorted with Minbbox's own comparison, and the first entry after sorting is the
                // one used from here on.
                sortbboxs.Sort();
                Polyline polyline = sortbboxs[0].bbox;
                sortbboxs[0].geometry.TryGetPlane(out Plane plane);
                // Maps the chosen rectangle from the plane fitted to the rotated copy onto the
                // input curve's plane. That result goes to bboxmoves; the other outputs use the
                // rotated copy.
                Transform transform = Transform.PlaneToPlane(plane, planecrv);
                Polyline movebbox = polyline.Duplicate();
                movebbox.Transform(transform);
                List<Curve> lines = new List<Curve>();
                // The closed polyline has five points, so Count - 1 gives its four sides as
                // separate curves.
                for (int i = 0; i < polyline.Count - 1; i++)
                {
                    Line line = new Line(polyline[i], polyline[i + 1]);
                    lines.Add(line.ToNurbsCurve());
                }
                CurveMaxMinLen(lines, true, out Curve max, out double maxlen);
                CurveMaxMinLen(lines, false, out Curve min, out double minlen);
                // Plane.WorldYZ.XAxis is the world Y direction. A longest side along world X is
                // perpendicular to it and is left as is. Any other result, such as a side along Y
                // (cosine ±1), triggers a 90° turn about the world origin.
                TwoVectorCheck(max.PointAtEnd - max.PointAtStart, Plane.WorldYZ.XAxis, out double angle, out string angleAlign);
                Curve rotatedcrv;
                Polyline rotatedbbox;
                // The test uses string equality with the shared label constant, so it depends on
                // TwoVectorCheck's exact return value.
                if (angleAlign != AngleLabelPerpendicular)
                {
                    rotatedcrv = RotateCurve(sortbboxs[0].geometry, Math.PI / 2, Plane.WorldXY);
                    rotatedbbox = RotatePolyline(sortbboxs[0].bbox, Math.PI / 2, Plane.WorldXY);
                }
                else
                {
                    rotatedcrv = sortbboxs[0].geometry;
                    rotatedbbox = sortbboxs[0].bbox;
                }
                // The rectangle centre is moved to the world origin, and the curve moves with it.
                // Patterns later moves every part from the origin to its grid cell.
                Point3d centerpt = rotatedbbox.CenterPoint();
                Curve movedcrv = MovePointToPoint(rotatedcrv, centerpt, xy.Origin);
                Polyline bbox_new = MovePointToPoint(rotatedbbox, centerpt, xy.Origin);
                geometryouts.Add(movedcrv);
                bboxs.Add(bbox_new);
                bboxmoves.Add(movebbox);
                // The width is the shortest side and the length is the longest side of the chosen
                // rectangle.
                withs.Add(minlen);
                lengths.Add(maxlen);
            }
        }
        /// <summary>
        /// Only a GH_Curve is unwrapped; any other goo, including null, gives null without trying a
        /// conversion.
        /// </summary>
        public static Curve ConvertGooToCurve(IGH_GeometricGoo goo)
        {
            if (goo is GH_Curve ghCurve)
            {
                return ghCurve.Value;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Items that are not GH_Curve go through GH_Convert.ToCurve with both primary and
        /// secondary conversion. A failure adds null, so the output stays index-aligned with the
        /// input.
        /// </summary>
        public static List<Curve> ConvertGooToCurve(this List<IGH_GeometricGoo> goo)
        {
            List<Curve> curves = new List<Curve>();
            if (goo == null)
            {
                return curves;
            }
            foreach (var item in goo)
            {
                if (item is GH_Curve ghCurve)
                {
                    curves.Add(ghCurve.Value);
                }
                else
                {
                    Curve? curve = null;
                    if (item != null && GH_Convert.ToCurve(item, ref curve, GH_Conversion.Both))
                    {
                        curves.Add(curve);
                    }
                    else
                    {
                        curves.Add(null);
                    }
                }
            }
            return curves;
        }
        /// <summary>
        /// Items that are not GH_Brep are dropped, so the output may be shorter than the input and
        /// not index-aligned.
        /// </summary>
        public static List<Brep> ConvertGooToBrep(List<IGH_GeometricGoo> goos)
        {
            List<Brep> breps = new List<Brep>();
            foreach (var goo in goos)
            {
                if (goo is GH_Brep ghbrep)
                {

                    breps.Add(ghbrep.Value);
                }
            }
            return breps;
        }
        /// <summary>
        /// Returns a new empty Brep rather than null when the goo is not a GH_Brep.
        /// </summary>
        public static Brep ConvertGooToBrep(IGH_GeometricGoo goos)
        {
            Brep brep = new Brep();
            if (goos is GH_Brep ghbrep)
            {

                brep = ghbrep.Value;


            }
            return brep;
        }
        /// <summary>
        /// The text entity gets the given content, height and font name, an oblique thin style and
        /// middle justification. Plane is a struct, so setting its origin to location leaves the
        /// caller's plane unchanged.
        /// </summary>
        public static TextEntity TxtDotToTxtEntity(string content, Point3d location, double txtHeight, string font, Plane plane)
        {
            TextEntity dot = new();
            plane.Origin = location;
            Rhino.DocObjects.Font.FontStyle fontStyle = Rhino.DocObjects.Font.FontStyle.Oblique;
            Rhino.DocObjects.Font.FontWeight fontWeight = Rhino.DocObjects.Font.FontWeight.Thin;
            Rhino.DocObjects.Font monotxt = new Rhino.DocObjects.Font(font, fontWeight, fontStyle, false, false);
            dot.PlainText = content;
            dot.Plane = plane;
            dot.Font = monotxt;
            dot.TextHeight = txtHeight;
            dot.Justification = TextJustification.Middle;
            return dot;
        }
        /// <summary>
        /// Vector3d is a struct, so Unitize changes local copies only, and the dot product of the
        /// unit vectors is the cosine. For example, (1,0,0) and (1,1,0) give 0.7071, which is 45°
        /// and acute.
        /// </summary>
        public static void TwoVectorCheck(Vector3d vectorA, Vector3d vectorB, out double angleDegrees, out string angleType)
        {
            // 计算向量A和向量B的夹角
            vectorA.Unitize();
            vectorB.Unitize();
            double cor = Vector3d.Multiply(vectorA, vectorB); ;
            // Round-off can push the dot product slightly past ±1, which would make Math.Acos
            // return NaN.
            if (cor > 1)
            {
                cor = 1;
            }
            else if (cor < -1)
            {
                cor = -1;
            }

            // 余弦值非常接近 0 时视为垂直。
            // ・ A cosine within round-off of 0 is treated as exactly perpendicular.
            if (Math.Abs(cor) <= Math.Sin(PerpendicularAngleTolerance)) { cor = 0; }
            // After the snap, a near-zero cosine gives exactly 90° and the perpendicular label,
            // instead of, say, 89.9999999°.
            double angleRadians = Math.Acos(cor);
            angleDegrees = RhinoMath.ToDegrees(angleRadians);
            if (cor > 0)
            {
                angleType = AngleLabelAcute; // 锐角
            }
            else if (cor < 0)
            {
                angleType = AngleLabelObtuse; // 钝角
            }
            else
            {
                angleType = AngleLabelPerpendicular; // 垂直
            }


        }

        /// <summary>
        /// The test !(rad &gt; 0.0) also rejects NaN, which a rad &lt;= 0 test would let through. A
        /// missing active document gives 0 through the null-conditional and so also returns 1°.
        /// </summary>
        internal static double DocAngleToleranceDegrees()
        {
            // モデル許容角が未設定（0 / 非有限）の場合は 1° を返す。
            // ・ Falls back to 1 deg when the document angle tolerance is unset or not finite.
            double rad = RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? 0.0;
            if (!(rad > 0.0) || double.IsInfinity(rad))
            {
                return 1.0;
            }
            return RhinoMath.ToDegrees(rad);
        }

        /// <summary>
        /// The band around 90° is inclusive. With a tolerance of 1°, 89.5 and 91.0 are
        /// perpendicular, 88.9 is acute and 91.2 is obtuse.
        /// </summary>
        internal static string AngleTypeLabel(double angleDegrees, double toleranceDegrees)
        {
            if (Math.Abs(angleDegrees - 90.0) <= toleranceDegrees)
            {
                return AngleLabelPerpendicular;
            }
            if (angleDegrees < 90.0) { return AngleLabelAcute; }
            return AngleLabelObtuse;
        }

        
        /// <summary>
        /// Each bake overload resolves the layer once. The color only applies if the layer is newly
        /// created. Every object is added on that layer, and the ids come back in input order.
        /// </summary>
        public static void bake(List<Brep> Geometrys, string layerName, Color color, out List<Guid> guids, RhinoDoc doc)
        {
            
            guids = new List<Guid>();
            var layer = GetOrCreateLayer(doc, layerName, color);
            ObjectAttributes dotAttr = new ObjectAttributes();
            // One attributes object is shared by every add call in the loop; only its layer index
            // is set.
            dotAttr.LayerIndex = layer.Index;
            foreach (var geometry in Geometrys)
            {
                Guid trimguid = doc.Objects.AddBrep(geometry, dotAttr);
                guids.Add(trimguid);
            }
        }
        /// <summary>
        /// Point overload, also usable as an extension method on a point list.
        /// </summary>
        public static void bake(this List<Point3d> Geometrys, string layerName, Color color, out List<Guid> guids, RhinoDoc doc)
        {

            guids = new List<Guid>();
            var layer = GetOrCreateLayer(doc, layerName, color);
            ObjectAttributes dotAttr = new ObjectAttributes();
            dotAttr.LayerIndex = layer.Index;
            foreach (var geometry in Geometrys)
            {
                Guid trimguid = doc.Objects.AddPoint(geometry, dotAttr);
                guids.Add(trimguid);
            }
        }
        /// <summary>
        /// Surface overload, adding each surface on the resolved layer.
        /// </summary>
        public static void bake(List<Surface> Geometrys, string layerName, Color color, out List<Guid> guids, RhinoDoc doc)
        {

            guids = new List<Guid>();
            var layer = GetOrCreateLayer(doc, layerName, color);
            ObjectAttributes dotAttr = new ObjectAttributes();
            dotAttr.LayerIndex = layer.Index;
            foreach (var geometry in Geometrys)
            {
                Guid trimguid = doc.Objects.AddSurface(geometry, dotAttr);
                guids.Add(trimguid);
            }
        }
        /// <summary>
        /// Curve overload, adding each curve on the resolved layer.
        /// </summary>
        public static void bake(List<Curve> Geometrys, string layerName, Color color, out List<Guid> guids, RhinoDoc doc)
        {
            guids = new List<Guid>();
            var layer = GetOrCreateLayer(doc, layerName, color);
            ObjectAttributes dotAttr = new ObjectAttributes();
            dotAttr.LayerIndex = layer.Index;
            foreach (var geometry in Geometrys)
            {
                Guid trimguid = doc.Objects.AddCurve(geometry, dotAttr);
                guids.Add(trimguid);
            }
        }
        /// <summary>
        /// Text dot overload, used for Patterns' numbered DotOutputs.
        /// </summary>
        public static void bake(List<TextDot> Geometrys, string layerName, Color color, out List<Guid> guids, RhinoDoc doc)
        {
            guids = new List<Guid>();
            var layer = GetOrCreateLayer(doc, layerName, color);
            ObjectAttributes dotAttr = new ObjectAttributes();
            dotAttr.LayerIndex = layer.Index;
            foreach (var geometry in Geometrys)
            {
                Guid trimguid = doc.Objects.AddTextDot(geometry, dotAttr);
                guids.Add(trimguid);
            }
        }

        /// <summary>
        /// Text entity overload, used for Patterns' TextOuts and PartNumbers.
        /// </summary>
        public static void bake(List<TextEntity> Geometrys, string layerName, Color color, out List<Guid> guids, RhinoDoc doc)
        {
            guids = new List<Guid>();
            var layer = GetOrCreateLayer(doc, layerName, color);
            ObjectAttributes dotAttr = new ObjectAttributes();
            dotAttr.LayerIndex = layer.Index;
            foreach (var geometry in Geometrys)
            {
                Guid trimguid = doc.Objects.AddText(geometry, dotAttr);
                guids.Add(trimguid);
            }
        }
        /// <summary>
        /// Returns the id of the Rhino object the goo references, read from its ReferenceID.
        /// </summary>
        public static Guid FindGuidID(IGH_GeometricGoo geometry, RhinoDoc doc)
        {
            return geometry.ReferenceID;
        }
        public static void DeleteGeometry(IGH_GeometricGoo geometry, RhinoDoc doc)
        {
            // The object is selected and then deleted; true asks Delete to run quietly.
            Guid guid = FindGuidID(geometry, doc);
            doc.Objects.Select(guid);
            doc.Objects.Delete(guid, true);
        }
        /// <summary>
        /// Same select-then-delete as above, for an id the caller already has.
        /// </summary>
        public static void DeleteGeometry(Guid guid, RhinoDoc doc)
        {
            doc.Objects.Select(guid);
            doc.Objects.Delete(guid, true);
        }
        /// <summary>
        /// Each curve is keyed by its length and sorted with SortCurveWithLen's comparison, and the
        /// order is reversed when max is true. The first entry and its length are returned. An
        /// empty list throws at index 0.
        /// </summary>
        public static void CurveMaxMinLen(List<Curve> curves, bool max, out Curve curve, out double len)
        {
            List<SortCurveWithLen> sortbyLen = new List<SortCurveWithLen>();
            foreach (Curve crv in curves)
            {

                SortCurveWithLen sort = new SortCurveWithLen();
                sort.Key = crv.GetLength();
                sort.curve = crv;
                sortbyLen.Add(sort);
            }
            sortbyLen.Sort();
            if (max)
            {
                sortbyLen.Reverse();

            }
            curve = sortbyLen[0].curve;
            len = sortbyLen[0].Key;
        }

        /// <summary>
        /// 旧 int 材料コードによる呼び出し。新規ロジックは `SoltavanKegaki.TryX` を使う。
        /// </summary>
        public static bool TryKegakiDist(int material, double thickness, out double kegaki, out string supported)
        {
            // Forwards to the full overload and discards the rule id.
            return TryKegakiDist(material, thickness, out kegaki, out supported, out _);
        }

        /// <summary>
        /// Looks up the marking distance for a legacy material code and thickness. Unsupported thickness → failure.
        /// </summary>
        public static bool TryKegakiDist(int material, double thickness, out double kegaki, out string supported, out string ruleId)
        {
            // The outputs are set before any return, so every failure leaves 0 and empty strings.
            kegaki = 0.0;
            supported = string.Empty;
            ruleId = string.Empty;

            string? resolved = SoltavanKegaki.MaterialFromLegacyCode(material);
            // An unknown legacy code, or a NaN or infinite thickness, fails here with supported
            // still empty.
            if (resolved is null || !double.IsFinite(thickness))
            {
                return false;
            }
            // Filled before TryX so that a thickness with no rule still reports the listed
            // options. Each value uses invariant "0.0#" format: 6 gives "6.0", 4.5 gives "4.5" and
            // 3.25 gives "3.25".
            supported = string.Join(", ", SoltavanKegaki.Thicknesses(resolved)
                .Select(v => v.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture)));
            if (!SoltavanKegaki.TryX(resolved, thickness, out double found, out string foundRule))
            {
                return false;
            }
            kegaki = found;
            ruleId = foundRule;
            return true;
        }

        /// <summary>Material label for missing-rule advisories, "?" when unknown.</summary>
        public static string KegakiMaterialName(int material)
        {
            // Returns the resolved material name for a legacy code, or "?" when the code has no
            // mapping.
            return SoltavanKegaki.MaterialFromLegacyCode(material) ?? "?";
        }

        /// <summary>Double-only; 0 when material/thickness has no rule.</summary>
        public static double KegakiDist(int material, double thickness)
        {
            return TryKegakiDist(material, thickness, out double distance, out _) ? distance : 0.0;
        }
        /// <summary>
        /// An empty list is skipped, so no group is added for nothing. Otherwise one named group
        /// holds all the ids.
        /// </summary>
        public static void BakeGroup(this List<Guid> guids, string GroupName, RhinoDoc doc)
        {

            if (guids.Count > 0)
            {
                doc.Groups.Add(GroupName, guids);
            }
        }
        public static void Patterns(List<Brep> breps, int row, out List<Brep> Movedberps, out List<Curve> Movedbbox,out List<TextEntity> TextOuts,out List<TextDot> DotOutputs,out List<double> Withs,out List<double> Lengths,out double maxLenghout, out List<Rectangle3d> SquareCell, out List<TextEntity> PartNumbers)
        {
            // Only the first curve from joining each brep's edges is used, so each brep is taken
            // as one planar part with a single closed outline.
            List<Point3d> pts = new List<Point3d>();
            List<Curve> crvs = new List<Curve>();
            PartNumbers = new List<TextEntity>();
            DotOutputs = new List<TextDot>();
            Movedberps = new List<Brep>();
            Movedbbox = new List<Curve>();
            TextOuts = new List<TextEntity>();
            Withs = new List<double>();
            Lengths= new List<double>();
            foreach (var item in breps)
            {
                Curve[] curves = Curve.JoinCurves(item.DuplicateEdgeCurves());
                crvs.Add(curves[0]);
            }
            // The MinBbox outputs are parallel to crvs and to breps. The outlines come back
            // centred on the world origin with the longest side along X.
            MinBbox(crvs, out List<Curve> curveouts, out List<Polyline> bbox, out List<Polyline> bboxMoves, out List<double> withs, out List<double> lengths);
            // row is the number of cells per row. The division is integer division before
            // rounding, so 7 parts with row 3 give 7 / 3 = 2, plus 1, which is 3 rows; 6 parts
            // also give 3 rows. A row of 0 throws.
            var rows = (int)Math.Round((double)(crvs.Count / row)) + 1;
            var maxlen = lengths.Max();
            maxLenghout = maxlen;
            // The cell is the longest part length plus 150/297 of it, so spacing scales with the
            // largest part. A maxlen of 297 gives a cell of 447.
            var cellSize = maxlen + ((maxlen / 297) * 150);
            GridsQuareCells(Plane.WorldXY, rows, row, cellSize, out List<Point3d> pts_Patten,out SquareCell);

            for (int i = 0; i < crvs.Count; i++)
            {
                // The placed brep is rebuilt from the centred outline rather than moved from the
                // input brep, then translated from the origin to the cell centre.
                var brepmove = Brep.CreatePlanarBreps(curveouts[i], 0.001);
                var bboxmove = bbox[i];
                Point3d pt1 = Plane.WorldXY.Origin;// move brep to center~
                Point3d pt2 = pts_Patten[i];
                var brep_Cell = MovePointToPoint(brepmove[0], pt1, pt2);
                var bbox_Cell = MovePointToPoint(bboxmove, pt1, pt2);
                Movedberps.Add(brep_Cell);
                Movedbbox.Add(bbox_Cell.ToNurbsCurve());//BBOX
                Vector3d vector = Plane.WorldXY.XAxis;
                vector.Reverse();
                // The part-number point sits left of the cell centre by the part's length plus
                // maxlen * 5 / 297. With maxlen 297 and a length of 200, that is 205 units in -X.
                var pt_text = MovePointByVector(pt2, vector, lengths[i] + (((maxlen / 297) * 5)));
                pts.Add(pt_text);
            }

            for (int i = 0; i < Movedberps.Count; i++)
            {
                // The grid has rows * row cells, which is at least the part count, so index i is
                // in range. Numbers start at 1 and sit at the cell centre.
                TextDot TXtDt = new TextDot((i + 1).ToString(), pts_Patten[i]);
                TextEntity textentid = new TextEntity();
                TextEntity textentid_partNumber = new TextEntity();
                Plane plane = Plane.WorldXY;
                plane.Origin = pts_Patten[i];
                Rhino.DocObjects.Font.FontStyle fontStyle = Rhino.DocObjects.Font.FontStyle.Oblique;
                Rhino.DocObjects.Font.FontWeight fontWeight = Rhino.DocObjects.Font.FontWeight.Thin;
                Rhino.DocObjects.Font monotxt = new Rhino.DocObjects.Font("monotxt", fontWeight, fontStyle, false, false);
                // The text height scales with the largest part: maxlen 297 gives height 15.
                var textHeight = (maxlen / 297) * 15;
                textentid.PlainText = (i + 1).ToString();
                textentid.Plane = plane;
                textentid.Font = monotxt;
                textentid.TextHeight = textHeight;
                textentid.Justification = TextJustification.Middle;

                // The second label uses the offset point from the first loop instead of the cell
                // centre.
                Plane plane2 = Plane.WorldXY;
                plane2.Origin = pts[i];
                textentid_partNumber.PlainText = (i + 1).ToString();
                textentid_partNumber.Plane = plane2;
                textentid_partNumber.Font = monotxt;
                textentid_partNumber.TextHeight = textHeight;
                textentid_partNumber.Justification = TextJustification.Middle;

                TextOuts.Add(textentid);

                DotOutputs.Add(TXtDt);
                PartNumbers.Add(textentid_partNumber);
            }
            // Copies the MinBbox widths and lengths into the outputs in part order.
            for (int i = 0; i < crvs.Count; i++)
            {
                Withs.Add(withs[i]);
                Lengths.Add(lengths[i]);
            }
        }
        /// <summary>
        /// Passing true keeps both curve ends, so an open curve gives segmentCount + 1 points. A
        /// null result from DivideByCount gives an empty list.
        /// </summary>
        public static List<Point3d> DivideCurveByCout(this Curve curve,int segmentCount)
        {
            List<Point3d> points = new List<Point3d>();
            // 等分曲线并获取点集
            double[] parameters = curve.DivideByCount(segmentCount, true);
            // 检查是否成功获取到等分点参数
            if (parameters != null)
            {
                // 获取等分点对应的3D点集
                foreach (var para in parameters)
                {
                    points.Add(curve.PointAt(para));
                }
            }
            return points;
        }
        /// <summary>
        /// Same division as the overload above; the parameters are also returned, and both lists
        /// stay empty when division fails.
        /// </summary>
        public static List<Point3d> DivideCurveByCout(Curve curve, int segmentCount, out  List<double> para)
        {
            List<Point3d> points = new List<Point3d>();
            para = new List<double>();
            // 等分曲线并获取点集
            double[] parameters = curve.DivideByCount(segmentCount, true);
            // 检查是否成功获取到等分点参数
            if (parameters != null)
            {
                para = parameters.ToList();
            }
                if (parameters != null)
            {
                // 获取等分点对应的3D点集
                foreach (var item in parameters)
                {
                    points.Add(curve.PointAt(item));
                }
            }
            return points;
        }
        /// <summary>
        /// 获取树形数据输出的基础路径
        /// </summary>
        public static GH_Path IterationBasePath(this IGH_Component component, IGH_DataAccess da, int outputIndex)
        {
            // 检查是否有超出1条path的数据输入流
            bool hasIteration = component.Params.Input.Any(param => param.VolatileData.PathCount > 1);

            // When every input holds at most one path, null is returned so BranchPath produces
            // top-level paths {k}. Otherwise this iteration's target path keeps the branches of
            // different iterations apart.
            if (!hasIteration)
            {
                return null;
            }

            return da.ParameterTargetPath(outputIndex);
        }

        /// <summary>
        /// 创建分支路径
        /// </summary>
        public static GH_Path BranchPath(this GH_Path basePath, int k)
        {
            // A base of {0;2} with k = 3 gives {0;2;3}; a null base gives {3}.
            if (basePath != null)
            {
                return basePath.AppendElement(k);
            }
            else return new GH_Path(k);
        }

        /// <summary>
        /// 将字典数据转换为树形结构
        /// </summary>
        public static DataTree<Point3d> DataTreeOut(this Dictionary<int, List<Point3d>> dictionData, GH_Path basePath)
        {
            // Branches follow the dictionary's enumeration order.
            DataTree<Point3d> outDataTree = new DataTree<Point3d>();
            foreach (var item in dictionData)
            {

                GH_Path path = BranchPath(basePath, item.Key);
                // EnsurePath creates the branch even when its list is empty, so empty entries
                // still appear in the tree.
                outDataTree.EnsurePath(path);
                var list = item.Value;
                foreach (var pt in list)
                {
                    outDataTree.Add(pt, path);
                }
            }
            return outDataTree;
        }
        /// <summary>
        /// 将字典数据转换为树形结构
        /// </summary>
        public static DataTree<Point3d> DataTreeOut(Dictionary<int, List<Point3d>> dictionData)
        {
            // Without EnsurePath, a key whose list is empty gets no branch in the tree.
            DataTree<Point3d> outDataTree = new DataTree<Point3d>();
            foreach (var item in dictionData)
            {
                GH_Path path = new GH_Path(item.Key);
                var list = item.Value;
                foreach (var pt in list)
                {
                    outDataTree.Add(pt, path);
                }
            }
            return outDataTree;
        }
        public static DataTree<Brep> DataTreeOut(Dictionary<int, List<Brep>> dictionData)
        {
            // Brep version; a key whose list is empty gets no branch.
            DataTree<Brep> outDataTree = new DataTree<Brep>();
            foreach (var item in dictionData)
            {
                GH_Path path = new GH_Path(item.Key);
                var list = item.Value;
                foreach (var pt in list)
                {
                    outDataTree.Add(pt, path);
                }
            }
            return outDataTree;
        }
        public static DataTree<Curve> DataTreeOut(Dictionary<int, List<Curve>> dictionData)
        {
            // Curve version; a key whose list is empty gets no branch.
            DataTree<Curve> outDataTree = new DataTree<Curve>();
            foreach (var item in dictionData)
            {
                GH_Path path = new GH_Path(item.Key);
                var list = item.Value;
                foreach (var pt in list)
                {
                    outDataTree.Add(pt, path);
                }
            }
            return outDataTree;
        }
        /// <summary>
        /// Every face is duplicated as its own brep and keyed by area. The list is sorted with
        /// SortBrepWithArea's comparison and reversed when reverse is true, and all faces are
        /// returned, not just one.
        /// </summary>
        public static List<Brep> MaxFaceBrep(Brep brep, bool reverse)
        {
            List<Brep> breps = new List<Brep>();
            BrepFaceList breps_Faces = brep.Faces;
            List<SortBrepWithArea> sortBreps = new List<SortBrepWithArea>();
            foreach (var item in breps_Faces)
            {
                Brep duFace = item.DuplicateFace(false);
                SortBrepWithArea sortBrep = new SortBrepWithArea();
                sortBrep.Key = duFace.GetArea();
                sortBrep.brep = duFace;
                sortBreps.Add(sortBrep);
            }
            sortBreps.Sort();
            if (reverse)
            {
                sortBreps.Reverse();
            }
            foreach (var item in sortBreps) { breps.Add(item.brep); }
            return breps;
        }
        /// <summary>
        /// Rotates the input plane about its origin so that its Y axis points along the given vector.
        /// </summary>
        /// <param name="plane">The input plane.</param>
        /// <param name="vector">The target direction.</param>
        /// <returns>The rotated plane.</returns>
        public static Plane AlignPlane(Plane plane, Vector3d vector)
        {
            // The plane is turned about the cross product of its Y axis and the vector, by the
            // angle between them. For WorldXY and (1,0,0), the axis is (0,0,-1) at 90°, which
            // carries Y onto X. Plane is a struct, so the caller's plane is unchanged.
            vector.Unitize();
            // Get the Y axis of the input plane.
            Vector3d normal = plane.YAxis;

            // Calculate the angle between the Y axis and the target vector.
            double angle = Vector3d.VectorAngle(normal, vector);

            // Calculate the rotation axis.
            Vector3d axis = Vector3d.CrossProduct(normal, vector);

            // Create a rotation matrix.
            Transform rotation = Transform.Rotation(angle, axis, plane.Origin);

            // Transform the input plane.
            plane.Transform(rotation);

            return plane;
        }
    }
}
