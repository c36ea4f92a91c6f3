/*
 * Grasshopper component that reads a solid sheet brep, one or more bend lines and the bend
 * settings, checks them, and hands the folding to SmFoldEngine.SketchedBend. Radius and K-factor
 * come from SmGh.FromSheet, which takes the optional input, the brep, a selector on its sheet data
 * and a fallback of 2.0 or 0.5. The engine result supplies the report, the folded solid, the bend
 * axes and a label for each bend. Sheet info is carried from the input brep to the folded solid
 * before that solid is output.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    public class SmSketchedBendComponent : LicensedGHComponent
    {
        public SmSketchedBendComponent()
            : base("SM Sketched Bend", "SMSkBend",
                "Như Sketched Bend của SolidWorks: gập tấm theo đường thẳng vẽ trên MẶT tấm. Góc, bán kính trong, K-factor" +
                "\n(dải gập rộng BA = α·(r + K·t) — trải lại bằng cùng K cho đúng phôi cũ), vị trí Bend Centerline / Material" +
                "\nInside / Material Outside / Bend Outside, điểm giữ cố định. Nhiều đường song song = gập nhiều lần một lệnh.",
                "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend lines", "L", "Đường gập vẽ trên một mặt phẳng của tấm (nhiều đường thì phải song song).", GH_ParamAccess.list);
            pManager.AddPointParameter("Fixed point", "Fx", "Điểm ở phía GIỮ nguyên. Bỏ trống = phía chứa trọng tâm tấm.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle", "A", "Góc GẬP α (độ), 0 < α < 180.", GH_ParamAccess.item, 90.0);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG (đơn vị tài liệu). Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 2.", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-factor", "K", "K quyết định bề rộng dải gập BA; dùng CÙNG K với Sheet Metal Unfold. Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 0,5.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Position", "Pos", "0 = Bend Centerline · 1 = Material Inside · 2 = Material Outside · 3 = Bend Outside.", GH_ParamAccess.item, 0);
            SmGh.Named(pManager[pManager.ParamCount - 1], "Bend Centerline", "Material Inside", "Material Outside", "Bend Outside");
            pManager.AddBooleanParameter("Flip", "F", "Gập về phía ngược với mặt có đường vẽ.", GH_ParamAccess.item, false);

            // Fixed point, Radius and K-factor are optional. An empty Fixed point leaves diem as
            // Point3d.Unset, and that value is passed unchanged to the engine.
            pManager[2].Optional = true; pManager[4].Optional = true; pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã gập.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend Axes", "Ax", "Trục các chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Góc, bán kính, chiều, BA từng chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep tam = null;
            var duong = new List<Line>();
            var diem = Point3d.Unset;
            double goc = 0.0, r = 0.0, k = 0.0;
            int viTri = 0;
            bool lat = false;
            // A missing brep ends the solve silently with no outputs, whereas missing lines raise
            // an error message.
            if (!DA.GetData(0, ref tam) || tam == null) return;
            if (!DA.GetDataList(1, duong) || duong.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Chưa có đường gập."); return; }
            DA.GetData(2, ref diem);
            DA.GetData(3, ref goc);
            // Per the input descriptions, empty Radius and K fall back to the brep's sheet data.
            // Example with the fallbacks: α = 90° (1.5708 rad), r = 2, K = 0.5 and t = 1 give BA =
            // 1.5708 × (2 + 0.5 × 1) ≈ 3.93.
            r = SmGh.FromSheet(DA, 4, tam, i => i.Radius, 2.0);
            k = SmGh.FromSheet(DA, 5, tam, i => i.KFactor, 0.5);
            DA.GetData(6, ref viTri);
            DA.GetData(7, ref lat);
            // The range check guards the cast to SmBendLinePosition below, whose four values are 0
            // to 3. The angle is not range-checked here and goes straight to the engine.
            if (viTri < 0 || viTri > 3) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Position phải là 0, 1, 2 hoặc 3."); return; }
            // Lines that are invalid, or no longer than the document tolerance, are dropped. A
            // list made only of near-zero lines therefore ends with a warning and never reaches
            // the engine.
            duong = duong.Where(l => l.IsValid && l.Length > SmGh.DocTolerance).ToList();
            if (duong.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Đường gập dài ≈ 0."); return; }

            var kq = SmFoldEngine.SketchedBend(tam, duong, diem, goc, r, k, (SmBendLinePosition)viTri, lat, SmGh.DocTolerance);
            // The report is set before the success check, so it still reaches the Report output
            // when the engine fails. In that case the other outputs stay empty.
            DA.SetData(3, kq.Report);
            if (!kq.Ok) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, kq.Error); return; }
            var ci = CultureInfo.CurrentCulture;
            // Sheet info is carried onto the folded solid before it is output, so later components
            // that read the solid see the same sheet data as the input brep.
            SmSheetInfo.Carry(tam, kq.Solid);
            DA.SetData(0, kq.Solid);
            DA.SetDataList(1, kq.Bends.Select(b => b.Axis));
            // Each label gets its bend index and the current culture, so number formatting follows
            // the user's locale.
            DA.SetDataList(2, kq.Bends.Select((b, i) => b.Label(ci, i)));
            Message = kq.Bends.Count + " gập";
        }

        public override Guid ComponentGuid => new Guid("1E8C3B5D-7A92-4F06-B4D1-9C2E6A8F0D35");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmSketchedBendComponent");
    }
}
