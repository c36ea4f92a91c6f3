/*
 * Divides each input curve into points at roughly a target spacing, after applying the Extend
 * amount to both ends, and can bake those points into the active Rhino document.
 * SolveLicensedInstance reads the inputs and rejects a non-finite or non-positive Distance and a
 * non-finite Extend. For each curve it then adjusts the ends, derives a segment count from the
 * adjusted length, and stores the division points under the curve's index. The index-keyed results
 * become the output tree under the iteration's base path. When the bake latch fires, each
 * non-empty point list is baked and grouped inside a single undo record.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using ObnoRix.Helps;
using ObnoRix.Properties;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    /// <summary>
    /// Trim nhanh đầu/cuối curve bằng Extend, rồi chia curve thành các điểm theo distance mong muốn.
    /// Output là DataTree: mỗi curve output một branch points {i}; nhưng bake là point cho mỗi curve output 1 group.
    /// </summary>
    public class XDivides : LicensedGHComponent
    {
        /// <summary>
        /// Upper bound on segments per curve, checked against the unrounded length/Distance ratio.
        /// For example, a length of 1000 with Distance 0.001 asks for 1,000,000 segments, so that
        /// curve gets an error and an empty branch.
        /// </summary>
        const int MaxDivisionCount = 100000;
        /// <summary>
        /// Created lazily on the first solve and kept in a field, so its state carries over between
        /// solves.
        /// </summary>
        ObnoRix.Utils.ActionLatch _bakeLatch;

        public XDivides()
            : base(
            "XDivides",
            "XD",
            "Chia curve thành các đoạn gần bằng Distance sau khi cắt bớt Extend ở hai đầu; mỗi curve ra một nhánh điểm.",
            "ObnoRix",
            "Geometry")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                ObnoRix.Properties.Resources.XDivides_Input_Curves_Name,
                ObnoRix.Properties.Resources.XDivides_Input_Curves_Nick,
                ObnoRix.Properties.Resources.XDivides_Input_Curves_Description,
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Extend", "ex", "Cắt bớt mỗi đầu curve một đoạn này trước khi chia (âm = kéo dài). Đơn vị tài liệu.", GH_ParamAccess.item);
            pManager.AddNumberParameter(
                "Distance",
                "d",
                "Khoảng chia mong muốn (> 0, đơn vị tài liệu); số đoạn = làm tròn(chiều dài / Distance).",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter(
                "bake",
                "b",
                "Bật để bake các điểm vào layer Points (mỗi curve một group). Tắt rồi bật lại để bake lượt kế tiếp.",
                GH_ParamAccess.item,
                false);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter(
                "Points",
                "p",
                "Điểm chia, nhánh {i} ứng với curve i.",
                GH_ParamAccess.tree);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var goos = new List<IGH_GeometricGoo>();
            bool bake = false;
            double extend = 0;
            double distance = 0;
            if (!DA.GetDataList(0, goos)) return;
            if (!DA.GetData(1, ref extend)) return;
            if (!DA.GetData(2, ref distance)) return;
            if (!DA.GetData(3, ref bake)) return;

            // bakeNow comes from the stored latch and is given the iteration and the bake flag.
            // Baking further down runs only when it returns true.
            var bakeLatch = _bakeLatch ??= CreateLatch();
            bool bakeNow = bakeLatch.Fire(DA.Iteration, bake);

            if (!double.IsFinite(distance) || distance <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Distance phải là số hữu hạn lớn hơn 0.");
                return;
            }

            if (!double.IsFinite(extend))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Extend phải là số hữu hạn.");
                return;
            }

            // Keyed by curve index. Every path through the loop below assigns an entry, with an
            // empty list on failure, so branch i stays matched to curve i.
            var pointsByCurve = new Dictionary<int, List<Point3d>>();

            var curves = goos.ConvertGooToCurve();
            for (int i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (curve == null || !curve.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Curve {i + 1}: null hoặc không hợp lệ.");
                    pointsByCurve[i] = new List<Point3d>();
                    continue;
                }

                // The negated Extend is passed for both ends, so a positive Extend shortens the
                // curve and a negative one lengthens it, as the input description states.
                var trimmedCurve = curve.ExtendCurve(-extend, -extend);
                if (trimmedCurve == null || !trimmedCurve.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Curve {i + 1}: không thể trim/extend với giá trị {extend}.");
                    pointsByCurve[i] = new List<Point3d>();
                    continue;
                }

                // The non-finite check catches an infinite or NaN ratio before it is cast to int
                // below.
                double numberRaw = trimmedCurve.GetLength() / distance;
                if (!double.IsFinite(numberRaw) || numberRaw > MaxDivisionCount)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Curve {i + 1}: yêu cầu {numberRaw:N0} đoạn, vượt giới hạn an toàn {MaxDivisionCount:N0}.");
                    pointsByCurve[i] = new List<Point3d>();
                    continue;
                }

                // The count is rounded with midpoint away from zero, so 5.15 becomes 5 and 2.5
                // becomes 3 rather than 2. Max(1, …) keeps a curve shorter than half a Distance
                // from getting zero segments. For example, 0.4 / 2 = 0.2 rounds to 0, which is
                // raised to 1.
                int number = Math.Max(1, (int)Math.Round(numberRaw, MidpointRounding.AwayFromZero));
                var pts = trimmedCurve.DivideCurveByCout(number);
                if (pts.Count == 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Curve {i + 1}: Rhino không chia được curve thành {number} đoạn.");
                pointsByCurve[i] = pts;
            }

            var pointTree = pointsByCurve.DataTreeOut(this.IterationBasePath(DA, 0));

            if (bakeNow)
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không có Rhino document để bake.");
                }
                else
                {
                    // One undo record covers every group baked in this pass. The finally block
                    // closes it even when a bake throws partway through.
                    uint undo = doc.BeginUndoRecord("ObnoRix XDivides Bake");
                    try
                    {
                        foreach (var kvp in pointsByCurve)
                        {
                            // Curves that failed or produced no points are skipped, so no empty
                            // group is created.
                            if (kvp.Value.Count == 0) continue;
                            kvp.Value.bake("Points", Color.Purple, out var ids, doc);
                            ids.BakeGroup("PointGroup", doc);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bake thất bại: " + ex.Message);
                    }
                    finally
                    {
                        doc.EndUndoRecord(undo);
                    }
                }
            }

            // The output tree is set whether or not baking ran or failed.
            DA.SetDataTree(0, pointTree);
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/XDivides");

        public override Guid ComponentGuid => new Guid("1FB783A3-FDD1-42B7-B415-986D2670B598");
    }
}
