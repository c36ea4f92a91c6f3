/*
 * Cuts holes in a frame Brep and joins cylindrical studs onto a panel Brep at evenly spaced points
 * along an edge of the frame. After the inputs are checked, the code picks the largest frame face
 * that touches the edge. It offsets the edge across that face, trims or extends both ends, and
 * divides the result by Count. At each point it builds a plane from the face normal and the curve
 * tangent, then extrudes a stud and one hole tool, circular or rounded rectangle, along the
 * reversed normal. One boolean difference cuts all tools from the frame, and one boolean union
 * joins all studs to the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    public class XHoleOnBrep : LicensedGHComponent
    {
        /// <summary>
        /// Upper bound for Count, checked in SolveLicensedInstance and printed with thousands
        /// separators in its error message.
        /// </summary>
        private const int MaxHoleCount = 10000;

        public XHoleOnBrep()
            : base(
                "XHoleOnBrep",
                "HoleB",
                "Khoét lỗ trên Frame và gắn chốt (stud) lên Panel dọc một cạnh chung: Count vị trí đều nhau sau khi offset/cắt hai đầu. Kích thước theo đơn vị tài liệu.",
                "ObnoRix", "Geometry")
        {
        }

        /// <summary>
        /// Frame, Panel and Curve are taken as generic goo and converted to Brep or Curve in the
        /// solve, so a wrong type is reported there rather than rejected by the parameter.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Frame", "f", "Khung (Brep) được khoét lỗ.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Panel", "p", "Tấm (Brep) được gắn chốt.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Curve", "c", "Cạnh của Frame dọc theo đó đặt lỗ.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Offset", "o", "Khoảng offset đường đặt lỗ vào trong mặt Frame.", GH_ParamAccess.item, 50.0);
            pManager.AddNumberParameter("Extend", "e", "Chừa ở hai đầu đường đặt lỗ trước khi chia (âm = kéo dài).", GH_ParamAccess.item, 50.0);
            pManager.AddIntegerParameter("Count", "n", "Số khoảng chia đường đặt lỗ (1..10000).", GH_ParamAccess.item, 5);
            pManager.AddNumberParameter("Hole-W", "w", "Bề rộng lỗ.", GH_ParamAccess.item, 10.0);
            pManager.AddNumberParameter("Hole-L", "l", "Chiều dài lỗ.", GH_ParamAccess.item, 20.0);
            pManager.AddBooleanParameter("Flip Hole", "fl", "Đổi chiều rộng/chiều dài lỗ.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("studφ", "sφ", "Đường kính chốt.", GH_ParamAccess.item, 6.0);
            pManager.AddNumberParameter("studH", "sH", "Chiều cao chốt.", GH_ParamAccess.item, 15.0);
            pManager.AddBooleanParameter("HoleShape", "hs", "false = lỗ tròn đường kính Hole-W; true = lỗ ô-van Hole-W × Hole-L.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("StudDir", "dir", "Đảo chiều chốt theo pháp tuyến mặt Frame.", GH_ParamAccess.item, false);
            // Indices 3 to 12 are every input after Curve, so each of them falls back to its
            // registered default when left unconnected.
            for (int index = 3; index <= 12; index++)
            {
                pManager[index].Optional = true;
            }
        }

        /// <summary>
        /// Frame and Panel are lists because a boolean operation can return more than one Brep.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Frame", "F", "Frame sau khi khoét lỗ.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Panel", "P", "Panel đã hợp nhất với các chốt.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Panels", "PS", "Các chốt và Panel gốc, chưa hợp nhất.", GH_ParamAccess.list);
        }

        /// <summary>
        /// The whole pipeline runs in order: read inputs, validate, find the face, offset, trim,
        /// divide, build per-point tools, then run the two booleans. Any hard failure adds an error
        /// and returns before any output is set.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            IGH_GeometricGoo frameGoo = null;
            IGH_GeometricGoo panelGoo = null;
            IGH_GeometricGoo curveGoo = null;
            double offset = 0.0;
            double extend = 0.0;
            int count = 0;
            double holeWidth = 0.0;
            double holeLength = 0.0;
            bool flipHole = false;
            double studDiameter = 0.0;
            double studHeight = 0.0;
            bool ovalHole = false;
            bool flipStudDir = false;

            // A failed GetData returns silently without a runtime message.
            if (!DA.GetData(0, ref frameGoo)) return;
            if (!DA.GetData(1, ref panelGoo)) return;
            if (!DA.GetData(2, ref curveGoo)) return;
            if (!DA.GetData(3, ref offset)) return;
            if (!DA.GetData(4, ref extend)) return;
            if (!DA.GetData(5, ref count)) return;
            if (!DA.GetData(6, ref holeWidth)) return;
            if (!DA.GetData(7, ref holeLength)) return;
            if (!DA.GetData(8, ref flipHole)) return;
            if (!DA.GetData(9, ref studDiameter)) return;
            if (!DA.GetData(10, ref studHeight)) return;
            if (!DA.GetData(11, ref ovalHole)) return;
            if (!DA.GetData(12, ref flipStudDir)) return;

            // A null goo stays null so that one combined check below reports every kind of bad
            // geometry input with a single error.
            Brep frame = frameGoo == null ? null : UsefulFunctions.ConvertGooToBrep(frameGoo);
            Brep panel = panelGoo == null ? null : UsefulFunctions.ConvertGooToBrep(panelGoo);
            Curve edge = curveGoo == null ? null : UsefulFunctions.ConvertGooToCurve(curveGoo);
            if (frame == null || panel == null || edge == null ||
                !frame.IsValid || !panel.IsValid || !edge.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Frame, Panel hoặc Curve không đúng kiểu/null/không hợp lệ.");
                return;
            }
            // IsFinite rejects NaN and infinities. Offset and Extend may be zero or negative, but
            // hole and stud sizes must be strictly positive.
            if (!double.IsFinite(offset) ||
                !double.IsFinite(extend) ||
                !double.IsFinite(holeWidth) ||
                holeWidth <= 0 ||
                !double.IsFinite(holeLength) ||
                holeLength <= 0 ||
                !double.IsFinite(studDiameter) ||
                studDiameter <= 0 ||
                !double.IsFinite(studHeight) ||
                studHeight <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Offset/Extend phải hữu hạn; Hole-W, Hole-L, studφ và studH phải lớn hơn 0.");
                return;
            }
            if (count <= 0 || count > MaxHoleCount)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Count phải trong khoảng 1..{MaxHoleCount:N0}.");
                return;
            }

            // Falls back to 0.01 when no Rhino document is active.
            double tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            // Factor from millimetres to model units, for example 1.0 in a millimetre model and
            // 0.001 in a metre model. It makes the stud one millimetre longer than the hole tool,
            // whatever the model unit.
            double unitScale = RhinoDoc.ActiveDoc != null
                ? RhinoMath.UnitScale(UnitSystem.Millimeters, RhinoDoc.ActiveDoc.ModelUnitSystem)
                : 1.0;
            if (!double.IsFinite(unitScale) || unitScale <= 0.0)
            {
                unitScale = 1.0;
            }
            // flipHole swaps the two sizes. With W=10 and L=20, the cross section is 10 and the
            // length 20; flipped, they become 20 and 10.
            double holeCrossSection = flipHole ? holeLength : holeWidth;
            double holeLengthTool = flipHole ? holeWidth : holeLength;
            // Among the faces that AdjacentEdgeFace returns for the edge, the face with the
            // largest area wins. Faces whose area is not finite or not above tolerance squared are
            // dropped, which is 0.0001 at a tolerance of 0.01.
            var targetFaceInfo = UsefulFunctions.AdjacentEdgeFace(frame, edge, tolerance)
                .Where(face => face != null)
                .Select(face => new { Face = face, Area = face.DuplicateFace(false).GetArea() })
                .Where(item => double.IsFinite(item.Area) && item.Area > tolerance * tolerance)
                .OrderByDescending(item => item.Area)
                .Select(item => item.Face)
                .FirstOrDefault();
            if (targetFaceInfo == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Curve không trùng cạnh nào của Frame theo tolerance hiện tại.");
                return;
            }

            // The sign of a valid offset depends on the curve and face orientation, so the
            // opposite sign is tried when the first attempt yields nothing. The longest valid
            // curve is then kept.
            var offsetCurves = edge.OffsetOnSurface(targetFaceInfo, offset, tolerance);
            if (offsetCurves == null || offsetCurves.Length == 0)
            {
                offsetCurves = edge.OffsetOnSurface(targetFaceInfo, -offset, tolerance);
            }
            var offsetCurve = offsetCurves == null
                ? null
                : offsetCurves.Where(curve => curve != null && curve.IsValid)
                    .OrderByDescending(curve => curve.GetLength())
                    .FirstOrDefault();
            if (offsetCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Không offset được Curve trên mặt Frame.");
                return;
            }

            // Extend is negated before the call, so a positive Extend shortens both ends: Extend
            // 50 becomes ExtendCurve(curve, -50, -50). A negative Extend lengthens the curve, as
            // the input describes.
            Curve targetCurve = UsefulFunctions.ExtendCurve(offsetCurve, -extend, -extend);
            // A curve no longer than tolerance cannot be divided meaningfully, so it is treated as
            // a failure.
            if (targetCurve == null || !targetCurve.IsValid || targetCurve.GetLength() <= tolerance)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Không trim/extend được Curve sau offset.");
                return;
            }

            // points and parameters must pair up index by index, because the loop reads
            // parameters[pointIndex] for the tangent.
            var points = UsefulFunctions.DivideCurveByCout(targetCurve, count, out List<double> parameters);
            if (points.Count == 0 || points.Count != parameters.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Rhino không chia được Curve theo Count.");
                return;
            }
            var studs = new List<Brep>();
            var ovalHoleTools = new List<Brep>();
            var circularHoleTools = new List<Brep>();
            // A failure at one position only warns and skips that hole. The result can therefore
            // contain fewer holes than division points, but stud and hole tool lists stay in step,
            // because a stud and its selected hole tool are added together.
            for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
            {
                try
                {
                    // Each division point lies on a curve offset across this face, so its UV is
                    // found by projecting it back onto the face.
                    if (!targetFaceInfo.ClosestPoint(points[pointIndex], out double targetU, out double targetV))
                    {
                        AddHoleWarning(pointIndex, "Không tìm được UV trên mặt Frame.");
                        continue;
                    }

                    Vector3d faceNormal = targetFaceInfo.NormalAt(targetU, targetV);
                    Vector3d curveTangent = targetCurve.TangentAt(parameters[pointIndex]);
                    // Unitize returns false for a zero-length vector, so a degenerate normal or
                    // tangent skips the point.
                    if (!faceNormal.Unitize() || !curveTangent.Unitize())
                    {
                        AddHoleWarning(pointIndex, "Normal hoặc tangent có độ dài bằng 0.");
                        continue;
                    }
                    // Reversing the normal flips both the extrusion direction and the later shift
                    // of the stud and tool.
                    if (flipStudDir)
                    {
                        faceNormal.Reverse();
                    }

                    // The plane's Z is the face normal at the point, and AlignPlane orients it
                    // using the curve tangent. The profiles below are drawn in this plane.
                    Plane holePlane = UsefulFunctions.AlignPlane(new Plane(points[pointIndex], faceNormal), curveTangent);
                    if (!holePlane.IsValid)
                    {
                        AddHoleWarning(pointIndex, "Không dựng được plane profile.");
                        continue;
                    }

                    // The rectangle is centred on the point. A cross section of 10 and a length of
                    // 20 give X from -5 to 5 and Y from -10 to 10.
                    Rectangle3d rectangle = new Rectangle3d(
                        holePlane,
                        new Interval(-holeCrossSection / 2.0, holeCrossSection / 2.0),
                        new Interval(-holeLengthTool / 2.0, holeLengthTool / 2.0));
                    // Either branch resolves to Hole-W / 2: unflipped it is holeCrossSection = W,
                    // and flipped it is holeLengthTool = W. With W=10 the radius is 5 both ways.
                    double filletRadius = (flipHole ? holeLengthTool : holeCrossSection) / 2.0;
                    Curve ovalProfile = !ovalHole ? null : Curve.CreateFilletCornersCurve(
                        rectangle.ToNurbsCurve(),
                        filletRadius,
                        tolerance,
                        tolerance);
                    // The circular hole's diameter is holeCrossSection, which is Hole-L when
                    // flipHole is set.
                    var studProfile = new Circle(holePlane, studDiameter / 2.0);
                    // Only the hole profile chosen by HoleShape is checked and extruded.
                    var circularProfile = new Circle(holePlane, holeCrossSection / 2.0);
                    if ((ovalHole ? (ovalProfile == null || !ovalProfile.IsValid) : !circularProfile.IsValid) ||
                        !studProfile.IsValid)
                    {
                        AddHoleWarning(pointIndex, "Profile lỗ hoặc stud không hợp lệ.");
                        continue;
                    }

                    // Both lines start at the point and run into the frame along the reversed
                    // normal. With studH 15 in a millimetre model, the stud is 16 long and the
                    // tool 15.
                    Line studLine = new Line(points[pointIndex], -faceNormal, studHeight + unitScale);
                    Line toolLine = new Line(points[pointIndex], -faceNormal, studHeight);
                    Brep ovalTool = null;
                    Brep circularTool = null;
                    // The stud is extruded first, so if it fails no tool is attempted. The ternary
                    // extrudes only the tool for the selected hole shape.
                    if (!TryExtrudeProfile(studProfile.ToNurbsCurve(), studLine, tolerance, out Brep stud) ||
                        (ovalHole
                            ? !TryExtrudeProfile(ovalProfile, toolLine, tolerance, out ovalTool)
                            : !TryExtrudeProfile(circularProfile.ToNurbsCurve(), toolLine, tolerance, out circularTool)))
                    {
                        AddHoleWarning(pointIndex, "Không extrude được một hoặc nhiều profile.");
                        continue;
                    }

                    // After extrusion, MoveBrepByVector shifts the stud by unitScale and the tool
                    // by half the stud height along the face normal.
                    studs.Add(UsefulFunctions.MoveBrepByVector(stud, faceNormal, unitScale));
                    if (ovalHole)
                        ovalHoleTools.Add(UsefulFunctions.MoveBrepByVector(ovalTool, faceNormal, studHeight / 2.0));
                    else
                        circularHoleTools.Add(UsefulFunctions.MoveBrepByVector(circularTool, faceNormal, studHeight / 2.0));
                }
                catch (Exception exception)
                {
                    // Any geometry exception becomes a warning for this point only, and the loop
                    // goes on with the next point.
                    AddHoleWarning(pointIndex, $"Lỗi hình học: {exception.Message}");
                }
            }

            // Only the list for the chosen HoleShape is used; the other one stays empty.
            var selectedHoleTools = ovalHole ? ovalHoleTools : circularHoleTools;
            if (studs.Count == 0 || selectedHoleTools.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Không tạo được cặp stud/hole hợp lệ nào.");
                return;
            }

            // All tools are subtracted in a single call, and invalid or null pieces of the result
            // are dropped.
            Brep[] frameResult = Brep.CreateBooleanDifference(new[] { frame }, selectedHoleTools, tolerance);
            var validFrameResults = frameResult == null
                ? null
                : frameResult.Where(result => result != null && result.IsValid).ToList();
            // A null boolean result is turned into an empty list so that one count check covers
            // both cases.
            if (validFrameResults == null)
            {
                validFrameResults = new List<Brep>();
            }
            if (validFrameResults.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "BooleanDifference Frame thất bại.");
                return;
            }

            // The panel is appended after the studs. The same list, not unioned, is also output as
            // Panels.
            var panelAndStuds = new List<Brep>(studs) { panel };
            Brep[] panelResult = Brep.CreateBooleanUnion(panelAndStuds, tolerance);
            var validPanelResults = panelResult == null
                ? null
                : panelResult.Where(result => result != null && result.IsValid).ToList();
            if (validPanelResults == null)
            {
                validPanelResults = new List<Brep>();
            }
            if (validPanelResults.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "BooleanUnion Panel và stud thất bại.");
                return;
            }

            // Outputs are set only after both booleans have succeeded.
            DA.SetDataList(0, validFrameResults);
            DA.SetDataList(1, validPanelResults);
            DA.SetDataList(2, panelAndStuds);
        }

        /// <summary>
        /// Turns a closed planar profile into a capped solid along a straight path. It returns
        /// false instead of throwing when the profile is open or invalid, the path is shorter than
        /// tolerance, no planar Brep can be made, or the extrusion is invalid. Only the first face
        /// of the first planar Brep is extruded.
        /// </summary>
        private static bool TryExtrudeProfile(Curve profile, Line path, double tolerance, out Brep extrusion)
        {
            extrusion = null;
            if (!profile.IsValid || !profile.IsClosed || !path.IsValid || path.Length <= tolerance)
            {
                return false;
            }

            Brep[] basePlanes = Brep.CreatePlanarBreps(profile, tolerance);
            if (basePlanes == null || basePlanes.Length == 0 || basePlanes[0].Faces.Count == 0)
            {
                return false;
            }

            Brep result = basePlanes[0].Faces[0].CreateExtrusion(
                path.ToNurbsCurve(), capped: true);
            if (result == null || !result.IsValid)
            {
                return false;
            }

            extrusion = result;
            return true;
        }

        /// <summary>
        /// The hole number in the message is 1-based, so point index 0 is reported as Hole 1.
        /// </summary>
        private void AddHoleWarning(int holeIndex, string message)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Hole {holeIndex + 1}: {message}");
        }

        protected override Bitmap Icon
        {
            get { return Helpers.BitmapFromResource("Icons/XHoleOnBrep"); }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies saved instances of this component by this GUID, so changing
            // it breaks existing definitions.
            get { return new Guid("67752FAA-9F10-4054-8B0B-18BBD7A6A35A"); }
        }
    }
}
