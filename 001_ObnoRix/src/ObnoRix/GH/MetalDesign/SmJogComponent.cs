/*
 * A Grasshopper component, marked obsolete and hidden, that jogs a sheet body along a drawn line:
 * two opposite bends shift the far part parallel by an offset. Unlike the picking components, it
 * takes the line directly. It validates the line and the two enum indices, resolves radius and
 * K-factor from the body's sheet data when left blank, and calls SmFoldEngine.Jog. The report is
 * always written. The geometry, the bend axes and their labels are written only when the engine
 * succeeds.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign
{
    public class SmJogComponent : LicensedGHComponent
    {
        public override Guid ComponentGuid => new Guid("8B4D2F16-3C7E-4A59-9E0B-6D1F4C8A2E73");
        public override GH_Exposure Exposure => GH_Exposure.primary | GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Jog";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmJogComponent");

        public SmJogComponent()
            : base("SM Jog", "SMJog",
                "Như Jog của SolidWorks: hai chỗ gập ngược chiều từ một đường vẽ trên mặt tấm, phần sau lệch song song một\n" +
                "khoảng Offset. Cách đo: cùng da (Outside/Inside offset tuỳ mặt) · Overall · Inside. Góc ≤ 90°.",
                "ObnoRix", "Legacy")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.");
            pManager.AddLineParameter("Jog line", "L", "Đường vẽ trên một mặt phẳng của tấm.");
            pManager.AddPointParameter("Fixed point", "Fx",
                "Điểm ở phía GIỮ nguyên. Bỏ trống = phía chứa trọng tâm tấm.");
            pManager.AddNumberParameter("Offset", "O", "Độ lệch (đơn vị tài liệu), đo theo Dimension.",
                GH_ParamAccess.item, 20);
            pManager.AddIntegerParameter("Dimension", "Dm",
                "Cách đo Offset: 0 = giữa hai mặt CÙNG da · 1 = Overall (cùng da + t) · 2 = Inside (cùng da − t).",
                GH_ParamAccess.item, (int)SmJogDimension.OutsideOffset);
            // ParamCount - 1 is the parameter just added, so each Named call must stay directly
            // after the input it labels. These names follow the 0..2 order described for
            // Dimension.
            SmGh.Named(pManager[pManager.ParamCount - 1],
                "Outside offset (cùng da)", "Overall", "Inside offset");
            pManager.AddNumberParameter("Angle", "A",
                "Góc gập của mỗi chỗ gập (độ), 0 < α ≤ 90.", GH_ParamAccess.item, 90);
            pManager.AddNumberParameter("Radius", "R",
                "Bán kính TRONG (đơn vị tài liệu). Trống = theo thông số tôn đi kèm khối (SM Sheet " +
                "Metal), không có thì 2.", GH_ParamAccess.item);
            pManager.AddNumberParameter("K-factor", "K",
                "K quyết định bề rộng dải gập; dùng CÙNG K với Sheet Metal Unfold. Trống = theo thông " +
                "số tôn đi kèm khối (SM Sheet Metal), không có thì 0,5.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Position", "Pos",
                "Vị trí chỗ gập thứ nhất: 0 = Centerline · 1 = Material Inside · 2 = Material " +
                "Outside · 3 = Bend Outside.", GH_ParamAccess.item, (int)SmBendLinePosition.Centerline);
            // Same pattern for Position, with the names in the 0..3 order its description lists.
            SmGh.Named(pManager[pManager.ParamCount - 1],
                "Bend Centerline", "Material Inside", "Material Outside", "Bend Outside");
            pManager.AddBooleanParameter("Flip", "F", "Lệch về phía ngược với mặt có đường vẽ.",
                GH_ParamAccess.item, false);
            // Fixed point (2), Radius (6) and K-factor (7) may be left blank; the other inputs
            // carry defaults.
            pManager[2].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm đã jog.");
            pManager.AddLineParameter("Bend Axes", "Ax", "Trục hai chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Hai chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.");
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep body = null;
            Line line = Line.Unset;
            // If Fixed point is empty, fixedPt stays Point3d.Unset and is passed to the engine as
            // such. The input's description says the side holding the body's centroid is then
            // kept.
            Point3d fixedPt = Point3d.Unset;
            double off = 0, angle = 0, radius = 0, kFactor = 0;
            int dimIdx = 0, posIdx = 0;
            bool flip = false;
            if (!DA.GetData(0, ref body) || body == null) return;
            // The line must be valid and longer than the document tolerance. An unset or
            // zero-length line warns and stops before the engine runs.
            if (!DA.GetData(1, ref line) || !line.IsValid || line.Length <= SmGh.DocTolerance) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có đường jog hợp lệ."); return;
            }
            DA.GetData(2, ref fixedPt);
            DA.GetData(3, ref off);
            DA.GetData(4, ref dimIdx);
            DA.GetData(5, ref angle);
            // Radius and K-factor use SmGh.FromSheet with 2.0 and 0.5 as the final arguments.
            // These are the fallbacks the input descriptions give when neither the input nor the
            // body's sheet data supplies a value.
            radius = SmGh.FromSheet(DA, 6, body, i => i.Radius, 2.0);
            kFactor = SmGh.FromSheet(DA, 7, body, i => i.KFactor, 0.5);
            DA.GetData(8, ref posIdx);
            DA.GetData(9, ref flip);
            // Both indices are range-checked before the enum casts (Dimension 0..2, Position
            // 0..3). For example, Dimension 3 stops with an error.
            if (dimIdx < 0 || dimIdx > 2 || posIdx < 0 || posIdx > 3) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Dimension phải 0..2, Position phải 0..3."); return;
            }

            SmBuildResult r = SmFoldEngine.Jog(
                body, line, fixedPt, off, (SmJogDimension)dimIdx,
                angle, radius, kFactor, (SmBendLinePosition)posIdx, flip, SmGh.DocTolerance);

            // Report goes out before the success check, so a failure still shows the engine's
            // summary.
            DA.SetData(3, r.Report);
            if (!r.Ok) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, r.Error); return;
            }
            CultureInfo ci = CultureInfo.CurrentCulture;
            SmSheetInfo.Carry(body, r.Solid);
            DA.SetData(0, r.Solid);
            DA.SetDataList(1, r.Bends.Select(b => b.Axis));
            // Each bend is labelled with its position in r.Bends (0, 1, …), formatted with the
            // same culture as the message.
            DA.SetDataList(2, r.Bends.Select((b, i) => b.Label(ci, i)));
            // The offset is shown with at most two decimals in the current culture. For example,
            // 20 gives "jog 20", and 12.5 gives "jog 12.5", or "jog 12,5" where a comma is the
            // decimal separator.
            Message = "jog " + off.ToString("0.##", ci);
        }
    }
}
