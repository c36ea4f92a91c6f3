/*
 * Trims pairs of open surfaces where they intersect, optionally trimming only one side of each
 * pair. Inputs are read as generic geometry so that referenced Rhino objects keep their IDs. Each
 * pair is converted to breps and passed to SurfaceTrimEngine.Trim with the mode, the flip flag and
 * the tolerance. The IDs of the surfaces that mode actually trims are collected. When baking with
 * Replace on, those originals are deleted in the same undo record, but only if every output baked
 * successfully.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using ObnoRix.Utils;
using Rhino;
using Rhino.Geometry;
using RalveLio.ClassUseful;
using Helpers = ObnoRix.Helps.Helpers;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Trim paired open surfaces at their intersection.
    /// </summary>
    public class XTrimSurface : LicensedGHComponent
    {
        /// <summary>
        /// Kept across solves and created on first use; it decides from the iteration and the
        /// toggle whether this solve bakes.
        /// </summary>
        private ActionLatch _bakeLatch;
        public XTrimSurface() : base("XTrimSurface", "TrimSrf",
            "Cắt từng cặp mặt giao nhau tại giao tuyến và bỏ phần thò (góc L). Mặt cong được: giao tuyến kéo dài theo mặt tới biên.",
            "ObnoRix", "Geometry") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Breps1", "b1", "Mặt/polysurface hở thứ nhất của từng cặp (có thể tham chiếu từ Rhino).", GH_ParamAccess.list);
            pManager.AddGenericParameter("Breps2", "b2", "Mặt/polysurface hở thứ hai, cùng số lượng với Breps1.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("bake", "b", "Bật để bake vào layer TrimSrf-1 / TrimSrf-2. Tắt rồi bật lại để bake lượt kế tiếp.", GH_ParamAccess.item, false);
            // The value is cast directly to SurfaceTrimEngine.TrimMode, so the 0–2 range check in
            // the solve is what keeps the cast meaningful.
            pManager.AddIntegerParameter("Mode", "M", "0 = cắt cả hai mặt, 1 = chỉ cắt Breps1, 2 = chỉ cắt Breps2 (chữ T: mặt chính giữ nguyên).", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Flip", "F", "false = giữ phần lớn nhất; true = giữ phần còn lại.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Replace", "R", "Khi bake: xóa object Rhino gốc đã tham chiếu (một lần Undo khôi phục cả hai).", GH_ParamAccess.item, false);

            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Breps1", "b1", "Breps1 sau khi cắt.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Breps2", "b2", "Breps2 sau khi cắt.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Curves", "crv", "Giao tuyến của từng cặp.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "Rp", "Kết quả và cảnh báo từng cặp.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // Generic goo is used instead of brep parameters so that ReferenceID is still
            // available for the Replace option.
            var firstGoo = new List<IGH_GeometricGoo>();
            var secondGoo = new List<IGH_GeometricGoo>();
            bool bake = false, flip = false, replace = false;
            int mode = 0;
            if (!DA.GetDataList(0, firstGoo)) return;
            if (!DA.GetDataList(1, secondGoo)) return;
            DA.GetData(2, ref bake);
            DA.GetData(3, ref mode);
            DA.GetData(4, ref flip);
            DA.GetData(5, ref replace);
            bool doBake = (_bakeLatch ??= CreateLatch()).Fire(DA.Iteration, bake);

            if (firstGoo.Count != secondGoo.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Breps1 và Breps2 phải cùng số lượng ({firstGoo.Count} và {secondGoo.Count}).");
                return;
            }
            // Rejects out-of-range modes before the cast at the Trim call.
            if (mode < 0 || mode > 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mode chỉ nhận 0, 1 hoặc 2.");
                return;
            }

            // Falls back to 0.01 when no Rhino document is active.
            var tolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.01;
            var outA = new List<Brep>();
            var outB = new List<Brep>();
            var curves = new List<Curve>();
            var report = new List<string>();
            var sourceIds = new List<Guid>();

            for (int i = 0; i < firstGoo.Count; i++)
            {
                string prefix = $"Cặp {i + 1}";
                // A pair that fails conversion is warned about and skipped, so it adds nothing to
                // any output. If both fail, the warning names only Breps1.
                Brep first = ToBrep(firstGoo[i]), second = ToBrep(secondGoo[i]);
                if (first == null || second == null)
                {
                    Warn(report, prefix + ": " + (first == null ? "Breps1" : "Breps2")
                        + " không phải mặt/Brep.");
                    continue;
                }
                try
                {
                    var result = SurfaceTrimEngine.Trim(first, second,
                        (SurfaceTrimEngine.TrimMode)mode, flip, tolerance);
                    outA.AddRange(result.A);
                    outB.AddRange(result.B);
                    curves.AddRange(result.Curves);
                    report.Add($"{prefix}: {result.Curves.Count} giao tuyến.");
                    foreach (var warning in result.Warnings)
                        Warn(report, prefix + ": " + warning);
                    // Records only the originals this mode trims. For example, mode 1 records only
                    // the first ID and mode 0 records both. Failed pairs never reach this point,
                    // so their originals are never deleted.
                    if (mode != 2) sourceIds.Add(firstGoo[i].ReferenceID);
                    if (mode != 1) sourceIds.Add(secondGoo[i].ReferenceID);
                }
                catch (ArgumentException ex)
                {
                    // Unlike unconvertible pairs, pairs the engine rejects are passed through
                    // unchanged to the outputs.
                    outA.Add(first);
                    outB.Add(second);
                    Warn(report, prefix + ": " + ex.Message + " Giữ nguyên hai mặt.");
                }
            }

            // IDs equal to Guid.Empty (geometry not referenced from Rhino) are dropped. With
            // Replace off, an empty list is passed, so nothing is deleted.
            if (doBake) Bake(outA, outB, replace
                ? sourceIds.Where(id => id != Guid.Empty).ToList()
                : new List<Guid>(), report);

            DA.SetDataList(0, outA);
            DA.SetDataList(1, outB);
            DA.SetDataList(2, curves);
            DA.SetDataList(3, report);
        }

        private void Warn(List<string> report, string message)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            report.Add(message);
        }

        /// <summary>
        /// GH_Conversion.Both allows both primary and secondary conversions. Breps that convert but
        /// are invalid are treated like failures and return null.
        /// </summary>
        private static Brep ToBrep(IGH_GeometricGoo goo)
        {
            if (goo == null) return null;
            Brep brep = null;
            return GH_Convert.ToBrep(goo, ref brep, GH_Conversion.Both)
                       && brep != null && brep.IsValid
                ? brep
                : null;
        }

        private void Bake(List<Brep> first, List<Brep> second, List<Guid> delete,
            List<string> report)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không có Rhino document để bake.");
                return;
            }

            var history = doc.BeginUndoRecord("ObnoRix XTrimSurface Bake");
            try
            {
                UsefulFunctions.bake(first, "TrimSrf-1", Color.Purple, out var firstIds, doc);
                UsefulFunctions.bake(second, "TrimSrf-2", Color.Purple, out var secondIds, doc);

                // The bake counts as complete only if each list produced one ID per brep and none
                // is empty. For example, three breps and two IDs means incomplete.
                var complete = firstIds.Count == first.Count
                    && secondIds.Count == second.Count
                    && firstIds.Concat(secondIds).All(id => id != Guid.Empty);
                // Deleting originals after a partial bake would lose geometry, so Replace is
                // cancelled for this run instead.
                if (delete.Count > 0 && !complete)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Có mặt không bake được nên KHÔNG xoá object gốc (Replace bị bỏ qua lượt này).");
                    delete = new List<Guid>();
                }
                // Distinct prevents deleting the same object twice when one referenced surface
                // appears in several pairs. Only deletions that return true are counted.
                var deleted = delete.Distinct().Count(id => doc.Objects.Delete(id, true));
                // The deletion count is reported only when the delete list survived the
                // completeness check.
                report.Add($"Đã bake {firstIds.Count + secondIds.Count} mặt"
                    + (delete.Count > 0 ? $", xóa {deleted} object gốc." : "."));
                doc.Views.Redraw();
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bake thất bại: " + ex.Message);
            }
            finally
            {
                // Closing the record in finally keeps the bake and the deletions as one undoable
                // step, even after an exception.
                doc.EndUndoRecord(history);
            }
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XTrimSurface");
        public override Guid ComponentGuid => new Guid("8B0AC763-D218-4EFB-B3D9-4E704113A1F7");
    }
}
