/*
 * Splits each input Brep along its paired curve into pieces by calling FingerJointEngine.Solve,
 * with one settings object shared by all items. Breps and curves are paired by list index. Joint
 * type and sizes are validated once before any item is solved. Each item is then solved on its
 * own, and its failures become messages and report lines while the other items continue. A bake
 * latch, created on the first solve and kept on the instance, decides whether this solve also
 * bakes every resulting piece into one undo record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino;
using Rhino.Geometry;
using RalveLio.ClassUseful;
using FJE = ObnoRix.Utils.FingerJointEngine;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Cắt tấm thành hai mảnh ghép răng dọc theo một đường vẽ trên mặt tấm.
    /// Răng đối xứng qua trung điểm đường; dải răng ôm đều hai bên đường.
    /// Ba kiểu ghép: Box / Scarf / Dovetail.
    /// Bakeable: mặc định false, ActionLatch bake đúng một lần.
    /// </summary>
    public class XJoints : LicensedGHComponent
    {
        /// <summary>Latch bake.</summary>
        private ActionLatch _bakeLatch;

        public XJoints()
            : base(
                "XJoints",
                "XJ",
                "Cắt tấm thành hai mảnh ghép răng (Box / Scarf / Dovetail) dọc đường vẽ trên mặt tấm. Răng đối xứng qua trung điểm đường, dải răng ôm đều hai bên đường.",
                "ObnoRix", "Architecture")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Breps and JoinLines are lists matched by index, one curve per Brep.
            pManager.AddBrepParameter("Breps", "b", "Các tấm cần cắt ghép.", GH_ParamAccess.list);
            pManager.AddCurveParameter("JoinLines", "Jl", "Mỗi tấm một đường, vẽ trên (hoặc sát) mặt tấm; cùng số lượng với Breps.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("JoinType", "Jt", "0 = Box joint, 1 = Scarf joint, 2 = Dovetail joint", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Shape W", "SW", "Chiều sâu răng: dải răng rộng W, chia đều hai bên đường ghép.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Shape L", "SL", "Bề rộng mỗi răng đo dọc đường ghép.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("t", "t", "Scarf: độ nghiêng sườn răng; Dovetail: độ loe (|t| < Shape L). Box bỏ qua.", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("bake", "bk", "Bật để bake các mảnh vào layer XJoint. Tắt rồi bật lại để bake lượt kế tiếp.", GH_ParamAccess.item, false);

            pManager[2].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Branch paths are built from the iteration's base path plus the item index, so piece
            // and curve branch i always belongs to input i.
            pManager.AddBrepParameter("Breps", "b", "Nhánh {nhánh input;i}: hai mảnh của tấm i, mảnh phía −Y khung ghép trước.", GH_ParamAccess.tree);
            pManager.AddCurveParameter("Cut Curves", "C", "Nhánh {nhánh input;i}: đường răng trên mặt tấm i.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Report", "R", "Số răng, số mảnh và cảnh báo từng tấm.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var breps = new List<Brep>();
            var cutCurves = new List<Curve>();
            var jointType = 0;
            var shapeW = 0.0;
            var shapeL = 0.0;
            var t = 0.0;
            var doBake = false;

            // Only the two lists can stop the solve. The other GetData results are ignored, so an
            // input with no data keeps the default set above.
            if (!DA.GetDataList(0, breps)) return;
            if (!DA.GetDataList(1, cutCurves)) return;
            DA.GetData(2, ref jointType);
            DA.GetData(3, ref shapeW);
            DA.GetData(4, ref shapeL);
            DA.GetData(5, ref t);
            DA.GetData(6, ref doBake);

            // Fire is called before any validation return, so the latch sees the toggle on every
            // solve, including solves that end in an error.
            bool doBakeNow = (_bakeLatch ??= CreateLatch())
                .Fire(DA.Iteration, doBake);

            if (breps.Count != cutCurves.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Breps và JoinLines phải có cùng số phần tử ({breps.Count} và {cutCurves.Count}).");
                return;
            }

            // Checked before the cast, because casting an out-of-range integer to the enum would
            // not fail.
            if (jointType < 0 || jointType > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "JoinType chỉ nhận 0, 1 hoặc 2.");
                return;
            }

            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var settings = new FJE.Settings(
                (FJE.JointType)jointType, shapeW, shapeL, t, tol);
            try
            {
                // ValidateSettings reports bad settings by throwing ArgumentException, and its
                // message goes to both the error and the Report output.
                FJE.ValidateSettings(settings);
            }
            catch (ArgumentException ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetDataList(2, new[] { ex.Message });
                return;
            }

            var outBreps = new DataTree<Brep>();
            var outCurves = new DataTree<Curve>();
            var report = new List<string>();

            var brepPrefix = UsefulFunctions.IterationBasePath(this, DA, 0);
            var curvePrefix = UsefulFunctions.IterationBasePath(this, DA, 1);
            for (int i = 0; i < breps.Count; i++)
            {
                var brepPath = UsefulFunctions.BranchPath(brepPrefix, i);
                var curvePath = UsefulFunctions.BranchPath(curvePrefix, i);
                // The branches are created before solving, so a failed item still leaves an empty
                // branch at its index.
                outBreps.EnsurePath(brepPath);
                outCurves.EnsurePath(curvePath);

                try
                {
                    var result = FJE.Solve(breps[i], cutCurves[i], settings);
                    outBreps.AddRange(result.Pieces, brepPath);
                    outCurves.Add(result.CutCurve, curvePath);
                    report.Add($"Brep {i + 1}: {result.Pieces.Count} mảnh, {result.Fingers} răng.");
                    foreach (var note in result.Warnings)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Brep {i + 1}: {note}");
                        report.Add($"Brep {i + 1}: {note}");
                    }
                }
                catch (ArgumentException ex)
                {
                    // A bad single Brep is an error, but with several Breps it is only a warning,
                    // so the other pieces are still output.
                    AddRuntimeMessage(breps.Count == 1
                        ? GH_RuntimeMessageLevel.Error : GH_RuntimeMessageLevel.Warning,
                        $"Brep {i + 1}: {ex.Message}");
                    report.Add($"Brep {i + 1}: {ex.Message}");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Brep {i + 1}: lỗi hình học — {ex.Message}");
                    report.Add($"Brep {i + 1}: lỗi hình học — {ex.Message}");
                }
            }

            // Baking runs once, after all items, on the pieces from every branch.
            if (doBakeNow)
                Bake(outBreps.AllData(), report);

            DA.SetDataTree(0, outBreps);
            DA.SetDataTree(1, outCurves);
            DA.SetDataList(2, report);
            Message = $"{outBreps.AllData().Count} mảnh";
        }

        /// <summary>Bake mọi mảnh vào layer XJoint trong một undo record.</summary>
        private void Bake(List<Brep> breps, List<string> report)
        {
            var doc = RhinoDoc.ActiveDoc;
            // Without an active document nothing is baked, and the error is raised even when there
            // are no pieces.
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không có Rhino document để bake.");
                return;
            }
            if (breps.Count == 0) return;

            // A serial of 0 means no undo record was opened, so EndUndoRecord is skipped. The
            // finally block closes the record even when bake throws.
            uint undo = doc.BeginUndoRecord("ObnoRix XJoints Bake");
            try
            {
                UsefulFunctions.bake(breps, "XJoint", System.Drawing.Color.Purple, out var ids, doc);
                // Only non-empty ids count as baked pieces.
                report.Add($"Đã bake {ids.Count(id => id != Guid.Empty)} mảnh vào layer XJoint.");
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Bake thất bại: {ex.Message}");
            }
            finally
            {
                if (undo != 0)
                    doc.EndUndoRecord(undo);
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Helpers.BitmapFromResource("Icons/XJoints"); }
        }

        public override Guid ComponentGuid
        {
            // Grasshopper identifies saved instances of this component by this GUID, so changing
            // it breaks existing definitions.
            get { return new Guid("BDF1B847-056C-4D19-8F63-2EC17A68DE8A"); }
        }
    }
}
