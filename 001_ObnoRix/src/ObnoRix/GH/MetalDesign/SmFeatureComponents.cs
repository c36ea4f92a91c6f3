/*
 * Provides two obsolete Grasshopper wrappers around SmCutEngine. The vent component reads a solid
 * Brep, a closed boundary, optional rib lines and spar curves with their widths. It drops invalid
 * ribs and null spars and calls SmCutEngine.Vent with the document tolerance; SmFeatureOutput.Put
 * publishes the resulting Brep and report, then the opening curves are set. The cross-break
 * component validates a break angle and asks SmCutEngine.CrossBreak for the diagonals of the face
 * at a picked point. It reports angle, direction and length as text, leaving the solid unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Kernel = ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>
    /// VENT — như Vent của SolidWorks: vùng Boundary (curve kín) trừ gân (Ribs, dày Rib width)
    /// và dầm (Spars, curve kín dày Spar width); phần còn lại là lỗ thông gió, cắt đúng một bề dày.
    /// Trả Brep đã khoét + biên các lỗ. Đã thay bằng Vent.</summary>
    public class SmVentComponent : LicensedGHComponent
    {
        public SmVentComponent() : base("SM Vent", "SMVent",
                "Như Vent của SolidWorks: vùng Boundary trừ gân (Ribs, dày Rib width, kéo qua hết vùng) " +
                "và dầm (Spars, curve kín dày\nSpar width) — phần còn lại là lỗ thông gió, cắt đúng một bề dày.",
                 "ObnoRix", "Legacy")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Boundary", "Bd", "Biên ngoài vùng thông gió (kín, phẳng, trên mặt tấm).", GH_ParamAccess.item);
            pManager.AddLineParameter("Ribs", "Rb", "Gân (đường thẳng) — vật liệu giữ lại.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Rib width", "Rw", "Bề rộng gân.", GH_ParamAccess.item, 3.0);
            pManager.AddCurveParameter("Spars", "Sp", "Dầm (curve kín) — vành vật liệu giữ lại.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Spar width", "Sw", "Bề rộng dầm.", GH_ParamAccess.item, 3.0);
            // Ribs and Spars are optional, so the vent runs with either, both or neither, and
            // empty lists are passed on.
            pManager[2].Optional = true;
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã khoét lỗ thông gió.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Openings", "O", "Biên các lỗ.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Số lỗ.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            Curve bnd = null;
            var ribsIn = new List<Line>();
            var sparsIn = new List<Curve>();
            double ribW = 0, sparW = 0;
            // A missing Brep ends silently, while a missing Boundary raises a warning.
            if (!DA.GetData(0, ref brep) || brep == null) return;
            if (!DA.GetData(1, ref bnd) || bnd == null)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có Boundary."); return; }
            DA.GetDataList(2, ribsIn);
            DA.GetData(3, ref ribW);
            DA.GetDataList(4, sparsIn);
            DA.GetData(5, ref sparW);
            // Lines whose IsValid is false and null spar curves are filtered out first. Rib and
            // spar widths are passed through unchecked.
            Kernel.SmBuildResult res = Kernel.SmCutEngine.Vent(
                brep, bnd,
                ribsIn.Where(l => l.IsValid).ToList(), ribW,
                sparsIn.Where(s => s != null).ToList(), sparW,
                SmGh.DocTolerance, out List<Curve> openings);
            // Put receives the Report output index and the input Brep; when it returns false,
            // Openings and Message are left unset.
            if (!SmFeatureOutput.Put(this, DA, res, 2, brep)) return;
            DA.SetDataList(1, openings);
            Message = openings.Count + " lỗ";
        }

        public override Guid ComponentGuid => new Guid("3B7F0E25-9A6C-4D81-B2E4-8C5A1D7F3E06");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Vent";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmVentComponent");
    }

    /// <summary>
    /// CROSS BREAK. Như <c>Cross-Break</c> của SolidWorks: đánh dấu X trên mặt tấm tứ
    /// giác (tăng cứng tấm lớn bằng dập nhẹ). Giống SolidWorks, đây là
    /// đặc trưng MỸ THUẬT — không đổi khối; ra hai đường chéo và thông số để đưa lên bản vẽ / DXF lớp đánh dấu.</summary>
    public class SmCrossBreakComponent : LicensedGHComponent
    {
        public SmCrossBreakComponent() : base("SM Cross Break", "SMXBreak",
                "Như Cross-Break của SolidWorks: đánh dấu X trên mặt tấm tứ giác (tăng cứng tấm lớn bằng dập nhẹ). Giống SolidWorks, đây là\n" +
                "đặc trưng MỸ THUẬT — không đổi khối; ra hai đường chéo và thông số để đưa lên bản vẽ / DXF lớp đánh dấu.",
                 "ObnoRix", "Legacy")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddPointParameter("Face", "F", "Điểm trên mặt tứ giác cần cross-break.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Break angle", "A", "Góc dập (độ) — chỉ là thông số renvabex chú.", GH_ParamAccess.item, 2.0);
            pManager.AddBooleanParameter("Up", "U", "Hướng dập: True = lồi về phía mặt đã chọn.", GH_ParamAccess.item, true);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Lines", "L", "Hai đường chéo cross-break.", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "I", "Thông số cross-break.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            // Point3d.Unset is the fallback, but a false GetData already stops here with a warning
            // before the point is used.
            Point3d pt = Point3d.Unset;
            double angle = 0;
            bool up = true;
            if (!DA.GetData(0, ref brep) || brep == null) return;
            if (!DA.GetData(1, ref pt))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chỉ mặt."); return; }
            DA.GetData(2, ref angle);
            DA.GetData(3, ref up);
            // The open interval rejects exactly 0 and 45 and, through the negation, NaN. Angle and
            // Up only feed the Info text; they are not passed to CrossBreak.
            if (!(angle > 0 && angle < 45))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Break angle phải trong (0°; 45°)."); return; }
            // On failure, probMsg becomes the error text and no output is set.
            if (!Kernel.SmCutEngine.CrossBreak(brep, pt, SmGh.DocTolerance, out List<Curve> lines, out string probMsg))
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, probMsg); return; }
            DA.SetDataList(0, lines);
            // Reading lines[0] relies on a true CrossBreak result carrying at least one curve.
            DA.SetData(1, string.Format(CultureInfo.CurrentCulture,
                "Cross-break {0:0.##}° {1} · 2 đường chéo dài {2:0.###}",
                angle, up ? "UP" : "DOWN", lines[0].GetLength()));
        }

        /// <summary>
        /// The fixed Guid lets saved definitions keep resolving this component, even though it is
        /// hidden and points to Cross Break.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9D4A6C18-3F2E-4B75-A0D9-6E1C8B3F5A27");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Cross Break";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmCrossBreakComponent");
    }
}
