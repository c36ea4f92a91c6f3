/*
 * Trims each pair of flat panels at a corner along a mitre line and collects the results. Panels
 * are paired by index, and each pair goes to SurfaceTrimEngine.Mitre along with the diagonal
 * choice and the document tolerance. The trimmed pieces, the cut line and report lines are
 * gathered into flat output lists. A pair that throws ArgumentException is passed through
 * unchanged with a warning. After the loop, the bake latch decides whether every output is added
 * to two layers inside one undo record.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino;
using Rhino.Geometry;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Mitre planar panel pairs at corners.
    /// </summary>
    public class XTrimSrfOnSrf : LicensedGHComponent
    {
        /// <summary>
        /// Created lazily on the first solve and kept on the instance, so whether a bake fires
        /// depends on state carried between solves rather than on the toggle alone.
        /// </summary>
        private ActionLatch _bakeLatch;
        public XTrimSrfOnSrf() : base("XTrimSrfOnSrf", "Mitre",
            "Cắt mitre từng cặp tấm PHẲNG đồng phẳng chồng nhau ở góc: đường cắt nối góc trong và góc ngoài của vùng chồng, mỗi tấm giữ phần phía thân.",
            "ObnoRix", "Geometry") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps1", "b1", "Tấm phẳng thứ nhất của từng cặp.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Breps2", "b2", "Tấm phẳng thứ hai, cùng mặt phẳng, cùng số lượng với Breps1.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Bake", "b", "Bật để bake vào layer TrimSrf-1 / TrimSrf-2. Tắt rồi bật lại để bake lượt kế tiếp.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Change", "c", "Dùng đường chéo còn lại của vùng chồng (vát góc ngoài; hai tấm sẽ chồng nhau ở tam giác còn lại).", GH_ParamAccess.item, false);

            // Only the two toggles are optional; both brep lists must be supplied, or the solve
            // stops at the GetDataList checks.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps1", "b1", "Breps1 sau khi cắt.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Breps2", "b2", "Breps2 sau khi cắt.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Curves", "crv", "Đường mitre của từng cặp.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "Rp", "Kết quả và cảnh báo từng cặp.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var first = new List<Brep>();
            var second = new List<Brep>();
            bool bake = false, changeDiagonal = false;
            // If either list cannot be read, the method returns before any output is set.
            if (!DA.GetDataList(0, first)) return;
            if (!DA.GetDataList(1, second)) return;
            DA.GetData(2, ref bake);
            DA.GetData(3, ref changeDiagonal);
            // The latch is fired before the count check, so it receives the toggle value even on
            // solves that then stop with an error.
            bool doBake = (_bakeLatch ??= CreateLatch()).Fire(DA.Iteration, bake);

            if (first.Count != second.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Breps1 và Breps2 phải cùng số lượng ({first.Count} và {second.Count}).");
                return;
            }

            // Falls back to 0.01 when no Rhino document is active.
            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var outA = new List<Brep>();
            var outB = new List<Brep>();
            var curves = new List<Curve>();
            var report = new List<string>();

            // The outputs are flattened: result.A and result.B may hold any number of pieces, so
            // output indices need not line up with pair indices, while curves gets exactly one
            // line per successful pair.
            for (int i = 0; i < first.Count; i++)
            {
                string prefix = $"Cặp {i + 1}";
                try
                {
                    var result = SurfaceTrimEngine.Mitre(first[i], second[i],
                        changeDiagonal, tolerance);
                    outA.AddRange(result.A);
                    outB.AddRange(result.B);
                    curves.Add(result.Line);
                    report.Add($"{prefix}: đường mitre dài {result.Line.GetLength():0.###}.");
                    foreach (var warning in result.Warnings)
                        Warn(report, prefix + ": " + warning);
                }
                catch (System.ArgumentException ex)
                {
                    // Null inputs are skipped, so a failed pair with a missing panel adds nothing
                    // to that side.
                    if (first[i] != null) outA.Add(first[i]);
                    if (second[i] != null) outB.Add(second[i]);
                    Warn(report, prefix + ": " + ex.Message + " Giữ nguyên hai tấm.");
                }
            }

            // Baking runs after the loop, so it bakes exactly the lists sent to the outputs,
            // including the untouched panels from failed pairs.
            if (doBake) Bake(outA, outB, report);

            DA.SetDataList(0, outA);
            DA.SetDataList(1, outB);
            DA.SetDataList(2, curves);
            DA.SetDataList(3, report);
        }

        /// <summary>
        /// Sends each warning both to the component balloon and to the Report output, so the two
        /// stay in step.
        /// </summary>
        private void Warn(List<string> report, string message)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            report.Add(message);
        }

        private void Bake(List<Brep> first, List<Brep> second, List<string> report)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không có Rhino document để bake.");
                return;
            }

            // Both layers are baked inside one undo record, so a single Undo removes the whole
            // batch; the finally block closes the record even if baking throws.
            var history = doc.BeginUndoRecord("ObnoRix XTrimSrfOnSrf Bake");
            try
            {
                UsefulFunctions.bake(first, "TrimSrf-1", Color.Purple, out var firstIds, doc);
                UsefulFunctions.bake(second, "TrimSrf-2", Color.Purple, out var secondIds, doc);
                // The count comes from the returned IDs rather than the input lists. On an
                // exception this line is skipped, and only an error message is shown.
                report.Add($"Đã bake {firstIds.Count + secondIds.Count} tấm.");
            }
            catch (System.Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bake thất bại: " + ex.Message);
            }
            finally
            {
                doc.EndUndoRecord(history);
            }
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XTrimSrfOnSrf");
        public override System.Guid ComponentGuid => new System.Guid("E936110E-EFA9-4E06-A5B1-22A2F74974B1");
    }
}
