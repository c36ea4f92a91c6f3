/*
 * A Grasshopper component, marked obsolete and hidden, that adds a hem along one straight edge of
 * a sheet body. It picks the edge from the body's sheet edges through the inherited PickOne. It
 * then reads the hem type, lengths, gap, radius, angle, placement flags, end offsets and relief
 * settings, and passes them to SmFlangeEngine.Hem. The report is always published. The solid, bend
 * axis and bend info are published only when the engine reports success, after the body and the
 * new solid have gone through SmSheetInfo.Carry.
 */
using System;
using System.Drawing;
using System.Globalization;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign
{
    public class SmHemComponent : SmPickComponent
    {
        public override Guid ComponentGuid => new Guid("5A9E1C47-2D8B-4F63-A0E5-7B3C9D1F4A26");
        public override GH_Exposure Exposure => GH_Exposure.primary | GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Hem";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmHemComponent");

        public SmHemComponent()
            : base("SM Hem", "SMHem",
                "Như Hem của SolidWorks: mép gấp ở một cạnh thẳng. " +
                "0 Closed · 1 Open (khe Gap) · 2 Tear Drop (góc > 180°, bán kính,\n" +
                "đoạn thẳng) · 3 Rolled (chỉ cung). Material Inside: mặt ngoài chỗ gập nằm đúng cạnh cũ. Trải lại bằng Sheet Metal\n" +
                "Unfold (Rule 1 K-factor) — BA = α·(r + K·t), BD không định nghĩa cho mép gấp.",
                "ObnoRix", "Legacy")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.");
            pManager.AddGenericParameter("Edge", "E",
                "Cạnh cần gấp mép: số thứ tự (hiện trên viewport khi chọn component), hướng (\"-Y\", vectơ), điểm " +
                "gần cạnh hoặc curve.");
            pManager.AddIntegerParameter("Type", "Ty",
                "0 Closed · 1 Open · 2 Tear Drop · 3 Rolled.", GH_ParamAccess.item, (int)SmHemType.Open);
            pManager.AddNumberParameter("Length", "L", "Closed/Open: tổng chiều dài mép gấp đo từ mặt ngoài " +
                "chỗ gập. Tear Drop: đoạn thẳng sau cung (0 = không).", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Gap", "G", "Open: khe giữa hai lớp (bán kính trong = Gap/2).",
                GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Radius", "R",
                "Tear Drop / Rolled: bán kính TRONG. Trống = theo thông số tôn đi kèm khối (SM " +
                "Sheet Metal), không có thì 2.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle", "A",
                "Tear Drop / Rolled: góc gập (độ), 180 < α < 360 (bị chặn khi mép cuộn chạm lại tấm).",
                GH_ParamAccess.item, 270);
            pManager.AddBooleanParameter("Material inside", "MI",
                "True = mặt ngoài chỗ gập nằm đúng cạnh cũ (kích thước ngoài giữ nguyên); False = gập ngay tại cạnh.",
                GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Flip", "F", "Gấp về phía mặt tấm bên kia.",
                GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Offset start", "O0", "Lùi mép gấp khỏi đầu cạnh.",
                GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Offset end", "O1", "Lùi mép gấp khỏi cuối cạnh.",
                GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Relief", "Rel",
                "Material inside + lùi đầu: relief tự động như SolidWorks — " +
                "0 None · 1 Rectangular (rãnh ratio·t, sâu hết vùng gập + ratio·t) · 2 Obround " +
                "· 3 Tear (khe một vết cắt 0,1·t).",
                GH_ParamAccess.item, (int)SmAutoRelief.Rectangular);
            pManager.AddNumberParameter("Relief ratio", "RR",
                "Rectangular / Obround: bề rộng và độ sâu vượt vùng gập = ratio × bề dày (0,05–2).",
                GH_ParamAccess.item, 0.5);
            // Edge (1) and Radius (5) are optional. A missing edge reference stays null and is
            // still handed to PickOne, and a blank Radius is resolved by SmGh.FromSheet below.
            pManager[1].Optional = true;
            pManager[5].Optional = true;
            // The names label the integer inputs Type (2) and Relief (11) in the same 0..3 order
            // that each input's description lists.
            SmGh.Named(pManager[2], "Closed", "Open", "Tear Drop", "Rolled");
            SmGh.Named(pManager[11], "None", "Rectangular", "Obround", "Tear");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm có mép gấp.");
            pManager.AddLineParameter("Bend Axis", "Ax", "Trục chỗ gập.");
            pManager.AddTextParameter("Bend Info", "BI", "Góc, bán kính, kiểu.");
            pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.");
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep body = null;
            IGH_Goo edgeRef = null;
            // Type and relief start at the same enum values these inputs register as defaults, and
            // ratio starts at the same 0.5.
            int type = (int)SmHemType.Open;
            int relief = (int)SmAutoRelief.Rectangular;
            double length = 0, gap = 0, radius = 0, angle = 0, os0 = 0, os1 = 0, ratio = 0.5;
            bool inside = true, flip = false;
            // Without a body the solve returns silently.
            if (!DA.GetData(0, ref body) || body == null) return;
            DA.GetData(1, ref edgeRef);
            // PickOne resolves the reference against SmPick.SheetEdges of the body and yields only
            // a point, which is all that is passed on to SmFlangeEngine.Hem. A false result ends
            // the solve.
            if (!PickOne(edgeRef, SmPick.SheetEdges(body, SmGh.DocTolerance),
                "cạnh (Edge)", out Point3d edgeHint)) return;
            DA.GetData(2, ref type);
            DA.GetData(3, ref length);
            DA.GetData(4, ref gap);
            // Radius goes through SmGh.FromSheet with the body, a selector for the sheet's Radius,
            // and 2.0 as the last argument. The input's description gives 2 as the fallback when
            // neither the input nor the body's sheet data supplies a value.
            radius = SmGh.FromSheet(DA, 5, body, i => i.Radius, 2.0);
            DA.GetData(6, ref angle);
            DA.GetData(7, ref inside);
            DA.GetData(8, ref flip);
            DA.GetData(9, ref os0);
            DA.GetData(10, ref os1);
            DA.GetData(11, ref relief);
            DA.GetData(12, ref ratio);
            // Type is checked after all reads and before the cast to SmHemType, so a value such as
            // 4 stops with an error instead of reaching the engine.
            if (type < 0 || type > 3) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0..3."); return;
            }

            SmBuildResult r = SmFlangeEngine.Hem(
                body, edgeHint, (SmHemType)type,
                length, gap, radius, angle, inside, flip, os0, os1, (SmAutoRelief)relief, ratio,
                SmGh.DocTolerance);

            // Report is set before the success check, so the engine's summary still reaches output
            // 3 when it fails.
            DA.SetData(3, r.Report);
            if (!r.Ok) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, r.Error); return;
            }
            foreach (var w in r.Warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
            // Carry receives the input body and the new solid before that solid is output.
            SmSheetInfo.Carry(body, r.Solid);
            DA.SetData(0, r.Solid);
            // Bend Axis and Bend Info are single-item outputs, so only the first entry of r.Bends
            // is published. It is labelled with index 0 in the current culture.
            DA.SetData(1, r.Bends[0].Axis);
            DA.SetData(2, r.Bends[0].Label(CultureInfo.CurrentCulture, 0));
            // The message is the SmHemType name of the chosen type number.
            Message = ((SmHemType)type).ToString();
        }
    }
}
