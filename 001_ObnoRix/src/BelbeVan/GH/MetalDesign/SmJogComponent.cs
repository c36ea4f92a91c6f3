/*
 * Builds a jog: two opposite bends along a line drawn on a flat face of a sheet solid, which shift
 * the far part by an offset. It takes a line instead of an edge pick, and it derives from
 * LicensedGHComponent rather than the picking base. Inputs are read, Dimension and Position are
 * range-checked, and everything goes to SmFoldEngine.Jog. The report is written first; on success
 * the sheet parameters are carried over, and both bend axes and their labels are output.
 */
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Như Jog của SolidWorks: hai chỗ gập ngược chiều từ một đường vẽ trên mặt tấm,
    /// phần sau lệch song song một khoảng Offset. Cách đo: cùng da (Outside/Inside
    /// offset tuỳ mặt) · Overall · Inside. Góc ≤ 90°.
    /// </summary>
    public class SmJogComponent : LicensedGHComponent
    {
        public SmJogComponent()
          : base("SM Jog", "SMJog",
                 "Như Jog của SolidWorks: hai chỗ gập ngược chiều từ một đường vẽ trên mặt tấm, phần sau lệch song song một\n" +
                 "khoảng Offset. Cách đo: cùng da (Outside/Inside offset tuỳ mặt) · Overall · Inside. Góc ≤ 90°.",
                 "ObnoRix", "SheetMetal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddLineParameter("Jog line", "L", "Đường vẽ trên một mặt phẳng của tấm.", GH_ParamAccess.item);
            pManager.AddPointParameter("Fixed point", "Fx", "Điểm ở phía GIỮ nguyên. Bỏ trống = phía chứa trọng tâm tấm.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Offset", "O", "Độ lệch (đơn vị tài liệu), đo theo Dimension.", GH_ParamAccess.item, 20.0);
            pManager.AddIntegerParameter("Dimension", "Dm", "Cách đo Offset: 0 = giữa hai mặt CÙNG da · 1 = Overall (cùng da + t) · 2 = Inside (cùng da − t).", GH_ParamAccess.item, 0);
            // ParamCount − 1 names the parameter just added (Dimension, index 4), so Named must
            // come right after its AddIntegerParameter. The name order matches the 0..2 codes that
            // are cast to SmJogDimension.
            SmGh.Named(pManager[pManager.ParamCount - 1], "Outside offset (cùng da)", "Overall", "Inside offset");
            pManager.AddNumberParameter("Angle", "A", "Góc gập của mỗi chỗ gập (độ), 0 < α ≤ 90.", GH_ParamAccess.item, 90.0);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG (đơn vị tài liệu). Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 2.", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-factor", "K", "K quyết định bề rộng dải gập; dùng CÙNG K với Sheet Metal Unfold. Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 0,5.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Position", "Pos", "Vị trí chỗ gập thứ nhất: 0 = Centerline · 1 = Material Inside · 2 = Material Outside · 3 = Bend Outside.", GH_ParamAccess.item, 1);
            // The same pattern applies to Position (index 8), whose names follow the 0..3 codes
            // cast to SmBendLinePosition.
            SmGh.Named(pManager[pManager.ParamCount - 1], "Bend Centerline", "Material Inside", "Material Outside", "Bend Outside");
            pManager.AddBooleanParameter("Flip", "F", "Lệch về phía ngược với mặt có đường vẽ.", GH_ParamAccess.item, false);
            // Fixed point, Radius and K-factor may be unconnected. An empty fixed point stays
            // Point3d.Unset, which the description treats as the side that holds the sheet's
            // centroid.
            pManager[2].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã jog.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend Axes", "Ax", "Trục hai chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Hai chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep tole = null;
            Line line = Line.Unset;
            Point3d pointOnSide = Point3d.Unset;
            double offset = 0, angle = 0, r = 0, k = 0;
            int dim = 0, pos = 0;
            bool flip = false;

            if (!DA.GetData(0, ref tole) || tole == null) return;
            // A missing line, an invalid one, or one no longer than the document tolerance stops
            // with a warning before anything else is read.
            if (!DA.GetData(1, ref line) || !line.IsValid || line.Length <= SmGh.DocTolerance)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có đường jog hợp lệ."); return;
            }
            DA.GetData(2, ref pointOnSide);
            DA.GetData(3, ref offset); DA.GetData(4, ref dim);
            DA.GetData(5, ref angle);
            // An empty Radius or K-factor comes from the parameters attached to the sheet, or else
            // 2.0 and 0.5. The description asks for the same K as Sheet Metal Unfold.
            r = SmGh.FromSheet(DA, 6, tole, i => i.Radius, 2.0);
            k = SmGh.FromSheet(DA, 7, tole, i => i.KFactor, 0.5);
            DA.GetData(8, ref pos); DA.GetData(9, ref flip);
            // Both codes are checked before the casts below; for example, Dimension 3 or Position
            // −1 stops with an error.
            if (dim < 0 || dim > 2 || pos < 0 || pos > 3)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Dimension phải 0..2, Position phải 0..3."); return;
            }

            var result = SmFoldEngine.Jog(tole, line, pointOnSide, offset,
                (SmJogDimension)dim, angle, r, k, (SmBendLinePosition)pos, flip, SmGh.DocTolerance);
            // Report is set before the Ok check, so the summary survives a failure.
            DA.SetData(3, result.Report);
            if (!result.Ok) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error); return; }

            var ci = CultureInfo.CurrentCulture;
            SmSheetInfo.Carry(tole, result.Solid);
            DA.SetData(0, result.Solid);
            DA.SetDataList(1, result.Bends.Select(b => b.Axis));
            // Each label receives its bend's position in the list, so the labels are numbered from
            // 0.
            DA.SetDataList(2, result.Bends.Select((b, i) => b.Label(ci, i)));
            // Offset prints with at most two decimals in the current culture; for example, 20
            // gives "jog 20" and 3.14159 gives "jog 3.14".
            Message = "jog " + offset.ToString("0.##", ci);
        }

        public override Guid ComponentGuid => new Guid("8B4D2F16-3C7E-4A59-9E0B-6D1F4C8A2E73");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => BelbeVan.Helps.Helpers.BitmapFromResource("Icons/SmJogComponent");
    }
}
