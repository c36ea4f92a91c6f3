/*
 * Adds a hem along one straight edge of a closed sheet solid. The edge pick is resolved first
 * against SmPick.SheetEdges. Then the type, lengths, radius, angle, placement, end offsets and
 * relief settings are read and handed to SmFlangeEngine.Hem; an empty radius is taken from the
 * sheet's carried parameters. The report is written even on failure. On success the engine's
 * warnings become remarks, the sheet parameters are carried onto the new solid, and the solid, the
 * single bend axis and its label are output.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Globalization;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Như Hem của SolidWorks: mép gấp ở một cạnh thẳng.
    /// 0 Closed · 1 Open (khe Gap) · 2 Tear Drop (góc &gt; 180°, bán kính, đoạn thẳng) · 3 Rolled (chỉ cung).
    /// Material Inside: mặt ngoài chỗ gập nằm đúng cạnh cũ. Trải lại bằng Sheet Metal Unfold
    /// (Rule 1 K-factor) — BA = α·(r + K·t), BD không định nghĩa cho mép gấp.
    /// </summary>
    public class SmHemComponent : SmPickComponent
    {
        public SmHemComponent()
          : base("SM Hem", "SMHem",
                 "Như Hem của SolidWorks: mép gấp ở một cạnh thẳng. 0 Closed · 1 Open (khe Gap) · 2 Tear Drop (góc > 180°, bán kính,\n" +
                 "đoạn thẳng) · 3 Rolled (chỉ cung). Material Inside: mặt ngoài chỗ gập nằm đúng cạnh cũ. Trải lại bằng Sheet Metal\n" +
                 "Unfold (Rule 1 K-factor) — BA = α·(r + K·t), BD không định nghĩa cho mép gấp.",
                 "ObnoRix", "SheetMetal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddGenericParameter("Edge", "E", "Cạnh cần gấp mép: số thứ tự (hiện trên viewport khi chọn component), hướng (\"-Y\", vectơ), điểm gần cạnh hoặc curve.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Type", "Ty", "0 Closed · 1 Open · 2 Tear Drop · 3 Rolled.", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Length", "L", "Closed/Open: tổng chiều dài mép gấp đo từ mặt ngoài chỗ gập. Tear Drop: đoạn thẳng sau cung (0 = không).", GH_ParamAccess.item, 10.0);
            pManager.AddNumberParameter("Gap", "G", "Open: khe giữa hai lớp (bán kính trong = Gap/2).", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Radius", "R", "Tear Drop / Rolled: bán kính TRONG. Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 2.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Angle", "A", "Tear Drop / Rolled: góc gập (độ), 180 < α < 360 (bị chặn khi mép cuộn chạm lại tấm).", GH_ParamAccess.item, 270.0);
            pManager.AddBooleanParameter("Material inside", "MI", "True = mặt ngoài chỗ gập nằm đúng cạnh cũ (kích thước ngoài giữ nguyên); False = gập ngay tại cạnh.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Flip", "F", "Gấp về phía mặt tấm bên kia.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Offset start", "O0", "Lùi mép gấp khỏi đầu cạnh.", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Offset end", "O1", "Lùi mép gấp khỏi cuối cạnh.", GH_ParamAccess.item, 0.0);
            pManager.AddIntegerParameter("Relief", "Rel", "Material inside + lùi đầu: relief tự động như SolidWorks — 0 None · 1 Rectangular (rãnh ratio·t, sâu hết vùng gập + ratio·t) · 2 Obround · 3 Tear (khe một vết cắt 0,1·t).", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Relief ratio", "RR", "Rectangular / Obround: bề rộng và độ sâu vượt vùng gập = ratio × bề dày (0,05–2).", GH_ParamAccess.item, 0.5);
            // Edge (1) and Radius (5) may be unconnected. An empty Edge still reaches PickOne as
            // null, and an empty Radius falls back through SmGh.FromSheet.
            pManager[1].Optional = true;
            pManager[5].Optional = true;
            // The name order must stay aligned with the integer codes in the descriptions, because
            // the chosen integer is cast straight to SmHemType and SmAutoRelief when the engine is
            // called.
            SmGh.Named(pManager[2], "Closed", "Open", "Tear Drop", "Rolled");
            SmGh.Named(pManager[11], "None", "Rectangular", "Obround", "Tear");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm có mép gấp.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend Axis", "Ax", "Trục chỗ gập.", GH_ParamAccess.item);
            pManager.AddTextParameter("Bend Info", "BI", "Góc, bán kính, kiểu.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep tole = null;
            IGH_Goo edgePick = null;
            // The default type and relief come from the enums themselves. r starts at 0 only as a
            // placeholder, because the FromSheet line always assigns it.
            int type = (int)SmHemType.Open, rel = (int)SmAutoRelief.Rectangular;
            double len = 10, gap = 1, r = 0, ang = 270, o0 = 0, o1 = 0, ratio = 0.5;
            bool inside = true, flip = false;

            if (!DA.GetData(0, ref tole) || tole == null) return;
            DA.GetData(1, ref edgePick);
            // The edge is resolved before the remaining inputs are read, so a failed pick ends the
            // solve without reading them.
            if (!PickOne(edgePick, SmPick.SheetEdges(tole, SmGh.DocTolerance), "cạnh (Edge)", out var point)) return;
            DA.GetData(2, ref type); DA.GetData(3, ref len); DA.GetData(4, ref gap);
            // As the input's description states, an empty Radius uses the radius attached to the
            // sheet, or 2.0 if there is none.
            r = SmGh.FromSheet(DA, 5, tole, i => i.Radius, 2.0);
            DA.GetData(6, ref ang); DA.GetData(7, ref inside); DA.GetData(8, ref flip);
            DA.GetData(9, ref o0); DA.GetData(10, ref o1); DA.GetData(11, ref rel); DA.GetData(12, ref ratio);
            // A Type outside 0..3, for example 4, stops with an error before any geometry is
            // built.
            if (type < 0 || type > 3) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0..3."); return; }

            var result = SmFlangeEngine.Hem(tole, point, (SmHemType)type, len, gap, r, ang,
                inside, flip, o0, o1, (SmAutoRelief)rel, ratio, SmGh.DocTolerance);
            // Report is set before the Ok check, so the summary stays visible when construction
            // fails.
            DA.SetData(3, result.Report);
            if (!result.Ok) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error); return; }
            // Engine warnings are shown as remarks rather than warnings, so a hem that was built
            // does not put the component in the warning state.
            foreach (var w in result.Warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, w);
            // Carry runs with the input and output solids, so the sheet parameters that FromSheet
            // reads for empty inputs can follow the result downstream.
            SmSheetInfo.Carry(tole, result.Solid);
            DA.SetData(0, result.Solid);
            // A hem makes one bend, so only Bends[0] is output. A successful result is expected to
            // hold at least one bend.
            DA.SetData(1, result.Bends[0].Axis);
            DA.SetData(2, result.Bends[0].Label(CultureInfo.CurrentCulture, 0));
            // The message shows the enum name; for example, Type 1 displays Open.
            Message = ((SmHemType)type).ToString();
        }

        public override Guid ComponentGuid => new Guid("5A9E1C47-2D8B-4F63-A0E5-7B3C9D1F4A26");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => BelbeVan.Helps.Helpers.BitmapFromResource("Icons/SmHemComponent");
    }
}
