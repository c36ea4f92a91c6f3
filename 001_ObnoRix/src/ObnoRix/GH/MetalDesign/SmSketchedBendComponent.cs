/*
 * A legacy, obsolete Grasshopper component that folds a closed sheet-metal brep along straight
 * lines drawn on one of its faces. SolveLicensedInstance reads the inputs and checks them. Radius
 * and K-factor come from SmGh.FromSheet, and invalid or very short lines are dropped. All
 * remaining lines then go to SmFoldEngine.SketchedBend in a single call. The report is written
 * even when folding fails. Only on success are the solid, the bend axes and the per-bend labels
 * output, with the sheet's metal data passed on to the new solid.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using ObnoRix.Utils.MetalDesign;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ObnoRix.Helps;
using Rhino.Geometry;
using GH_IO.Serialization;

namespace ObnoRix.GH.MetalDesign
{
    public class SmSketchedBendComponent : LicensedGHComponent
    {
        public SmSketchedBendComponent()
            : base(
                "SM Sketched Bend",
                "SMSkBend",
                "Như Sketched Bend của SolidWorks: gập tấm theo đường thẳng vẽ trên MẶT tấm. Góc, bán kính trong, K-factor\n" +
                "(dải gập rộng BA = α·(r + K·t) — trải lại bằng cùng K cho đúng phôi cũ), vị trí Bend Centerline / Material\n" +
                "Inside / Material Outside / Bend Outside, điểm giữ cố định. Nhiều đường song song = gập nhiều lần một lệnh.",
                "ObnoRix", "Legacy")
        {
        }

        /// <summary>
        /// Registration order fixes the indices 0 to 7 that SolveLicensedInstance reads, so
        /// inserting or reordering inputs shifts every GetData call.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend lines", "L", "Đường gập vẽ trên một mặt phẳng của tấm (nhiều đường thì phải song song).", GH_ParamAccess.list);
            pManager.AddPointParameter("Fixed point", "Fx", "Điểm ở phía GIỮ nguyên. Bỏ trống = phía chứa trọng tâm tấm.", GH_ParamAccess.item);
            // The default is 90 degrees; this component passes the value to the fold engine
            // without checking its range.
            pManager.AddNumberParameter("Angle", "A", "Góc GẬP α (độ), 0 < α < 180.", GH_ParamAccess.item, 90);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG (đơn vị tài liệu). Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 2.", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-factor", "K", "K quyết định bề rộng dải gập BA; dùng CÙNG K với Sheet Metal Unfold. Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 0,5.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Position", "Pos", "0 = Bend Centerline · 1 = Material Inside · 2 = Material Outside · 3 = Bend Outside.", GH_ParamAccess.item, 0);
            // Named targets the parameter at ParamCount - 1, so this call must come directly after
            // the Position input is added.
            SmGh.Named(pManager[pManager.ParamCount - 1], "Bend Centerline", "Material Inside", "Material Outside", "Bend Outside");
            pManager.AddBooleanParameter("Flip", "F", "Gập về phía ngược với mặt có đường vẽ.", GH_ParamAccess.item, false);
            // The indices here are fixed point, radius and K-factor; the solve code relies on
            // these three being optional.
            pManager[2].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        /// <summary>
        /// The output indices 0 to 3 must match the SetData calls: solid, axes, labels, report.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã gập.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend Axes", "Ax", "Trục các chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Góc, bán kính, chiều, BA từng chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep sheet = null;
            List<Line> lines = new List<Line>();
            // A missing brep ends the solve silently, with no runtime message.
            if (!DA.GetData(0, ref sheet) || sheet == null) return;
            if (!DA.GetDataList(1, lines) || lines.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có đường gập.");
                return;
            }

            // When the input is empty, the point stays Point3d.Unset and is passed to the engine
            // as is.
            Point3d fixedPoint = Point3d.Unset;
            DA.GetData(2, ref fixedPoint);
            double angle = 0;
            DA.GetData(3, ref angle);
            // FromSheet reads input 4, with the sheet selector and 2.0 given as fallbacks; the
            // K-factor on the next line is read the same way, with 0.5 as its fallback.
            double radius = SmGh.FromSheet(DA, 4, sheet, i => i.Radius, 2.0);
            double kFactor = SmGh.FromSheet(DA, 5, sheet, i => i.KFactor, 0.5);
            int position = 0;
            DA.GetData(6, ref position);
            bool flip = false;
            DA.GetData(7, ref flip);

            // The range is checked before the cast below, because casting an int to an enum would
            // accept any out-of-range value without error.
            if (position < 0 || position > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Position phải là 0, 1, 2 hoặc 3.");
                return;
            }

            // The filter keeps only lines that are valid and longer than the document tolerance.
            // For example, with a tolerance of 0.01, a line of length 0.005 is removed. If every
            // line is removed, the error below is raised.
            lines = lines.Where(l => l.IsValid && l.Length > SmGh.DocTolerance).ToList();
            if (lines.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Đường gập dài ≈ 0.");
                return;
            }

            var r = SmFoldEngine.SketchedBend(sheet, lines, fixedPoint, angle, radius, kFactor,
                (SmBendLinePosition)position, flip, SmGh.DocTolerance);

            // The report is set before Ok is checked, so a failed fold still shows its report
            // while the other outputs stay empty.
            DA.SetData(3, r.Report);
            if (!r.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, r.Error);
                return;
            }
            CultureInfo ci = CultureInfo.CurrentCulture;
            // Carry is given the input sheet and the folded solid, and runs only after a
            // successful fold.
            SmSheetInfo.Carry(sheet, r.Solid);
            DA.SetData(0, r.Solid);
            DA.SetDataList(1, r.Bends.Select(b => b.Axis));
            // Each label gets the current culture and its zero-based bend index, in the same order
            // as the axes output.
            DA.SetDataList(2, r.Bends.Select((b, i) => b.Label(ci, i)));
            Message = r.Bends.Count + " gập";
        }

        public override Guid ComponentGuid => new Guid("1E8C3B5D-7A92-4F06-B4D1-9C2E6A8F0D35");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// The component is obsolete and hidden, and ReplacedBy names its successor.
        /// </summary>
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Sketched Bend";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmSketchedBendComponent");
    }
}
