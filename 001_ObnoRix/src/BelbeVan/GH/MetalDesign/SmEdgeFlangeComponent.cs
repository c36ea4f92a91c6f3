/*
 * Adds bent flanges to one or more straight edges of a closed sheet brep and reports the new
 * bends. SolveLicensedInstance lists the candidate sheet edges first, so the viewport numbering
 * can be shown even before any edge is chosen. Each Edge item is matched to one of those
 * candidates and becomes a hint point. SmFlangeEngine.EdgeFlanges then builds the geometry from
 * the hints and the numeric inputs. On success the solid, one axis and one label per bend are
 * output, and the input's sheet record is passed on via SmSheetInfo.Carry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    public class SmEdgeFlangeComponent : SmPickComponent
    {
        public SmEdgeFlangeComponent()
            : base(
                "SM Edge Flange", "SMEdge",
                "Như Edge Flange của SolidWorks: thêm cánh gập vào MỘT hoặc NHIỀU cạnh thẳng của tấm tôn đặc. Góc gập, bán kính trong,\nchiều dài cánh đo tới virtual sharp NGOÀI, vị trí Material Inside / Material Outside / Bend Outside, lùi hai đầu.\nNhiều cạnh chung góc → cánh vát góc có khe Gap (như SolidWorks). Edge: số thứ tự cạnh (hiện trên viewport khi chọn\ncomponent — kéo slider là đổi), hướng (\"-Y\" hoặc vectơ), điểm hoặc curve.",
                "ObnoRix", "SheetMetal")
        { }

        /// <summary>
        /// Inputs are read by position in SolveLicensedInstance, and the Optional and Named calls
        /// below also use indices, so reordering or inserting parameters breaks all three.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín (từ SM Base Flange hoặc Edge Flange trước).", GH_ParamAccess.item);
            pManager.AddGenericParameter("Edge", "E", "Cạnh cần gập (một hoặc nhiều): số thứ tự (0, 1…; số hiện trên viewport), hướng mặt cạnh (\"-Y\", vectơ), điểm gần cạnh, hoặc curve. Cạnh của MẶT TẤM, không phải mặt bề dày.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Length", "L", "Chiều dài cánh đo tới virtual sharp NGOÀI (đơn vị tài liệu).", GH_ParamAccess.item, 30);
            pManager.AddNumberParameter("Angle", "A", "Góc GẬP α (độ), 0 < α < 180 — 90 = gập vuông.", GH_ParamAccess.item, 90);
            // Has no default: when left empty, SmGh.FromSheet supplies the value.
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG (đơn vị tài liệu). Trống = theo thông số tôn đi kèm khối (SM Sheet Metal), không có thì 2.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Position", "Pos", "0 = Material Inside (mặt ngoài cánh trùng cạnh cũ) · 1 = Material Outside (mặt trong cánh trùng cạnh cũ) · 2 = Bend Outside (gập ngay tại cạnh).", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Flip", "F", "Gập về phía mặt tấm bên kia.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Offset start", "O0", "Lùi cánh khỏi đầu cạnh (đơn vị tài liệu).", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Offset end", "O1", "Lùi cánh khỏi cuối cạnh (đơn vị tài liệu).", GH_ParamAccess.item, 0);
            // No default, so an empty input leaves upTo at Point3d.Unset and Length applies.
            pManager.AddPointParameter("Up to point", "UP", "(SolidWorks 2026) Chiều dài cánh tính tới điểm này (hình chiếu lên phương cánh, từ virtual sharp ngoài). Bỏ trống = dùng Length.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Gap", "G", "Nhiều cạnh chung góc: khe ở góc vát giữa hai cánh (> 0).", GH_ParamAccess.item, 0.5);
            pManager.AddIntegerParameter("Relief", "Rel", "Relief tự động khi cánh lùi khỏi đầu cạnh và tấm bị cắt lùi (như Auto relief / Custom relief type của SolidWorks): 0 None (không khoét, chỉ cảnh báo) · 1 Rectangular (rãnh ratio·t, sâu hết vùng gập + ratio·t) · 2 Obround (đáy rãnh nửa tròn) · 3 Tear (khe một vết cắt 0,1·t tới tiếp tuyến gập).", GH_ParamAccess.item, 1);
            pManager.AddNumberParameter("Relief ratio", "RR", "Rectangular / Obround: bề rộng và độ sâu vượt vùng gập = ratio × bề dày (SolidWorks 0,05–2, mặc định 0,5).", GH_ParamAccess.item, 0.5);

            // ParamCount - 2 is Relief (index 11) only while Relief ratio stays last; names 0–3
            // must match the SmAutoRelief values that the integer is cast to.
            SmGh.Named(pManager[pManager.ParamCount - 2], "None", "Rectangular", "Obround", "Tear");
            // Radius and Up to point are the only inputs without defaults, so they must be
            // optional or the component would not solve when they are empty.
            pManager[4].Optional = true;
            pManager[9].Optional = true;
            // Name order must follow 0, 1, 2, because the integer is cast directly to
            // SmFlangePosition.
            SmGh.Named(pManager[5], "Material Inside", "Material Outside", "Bend Outside");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0–3 are written by SetData in SolveLicensedInstance, so their order
            // is fixed.
            pManager.AddBrepParameter("Brep", "B", "Tấm có cánh mới.", GH_ParamAccess.item);
            pManager.AddLineParameter("Bend Axis", "Ax", "Trục chỗ gập mới (nhiều cạnh: nhiều trục).", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Góc, bán kính, vị trí từng chỗ gập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt dựng hình.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            var raw   = new List<IGH_Goo>();
            // These starting values only survive where GetData leaves them untouched; radius is
            // always replaced by FromSheet.
            double length = 0, angle = 0, radius = 0.5;
            double gap = 0.5;
            var position = 0; var flip = false;
            double o0 = 0, o1 = 0; var upTo = Point3d.Unset;
            var relief = 1; double reliefRatio = 0.5;
            if (!DA.GetData(0, ref brep) || brep == null) return;
            // Computed before the Edge check so an empty Edge input can still display the numbered
            // candidates.
            var cands = SmPick.SheetEdges(brep, SmGh.DocTolerance);
            // A list made only of nulls is treated the same as no Edge input.
            if (!DA.GetDataList(1, raw) || raw.All(g => g == null))
            {
                Show(cands, Array.Empty<int>());
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chỉ cạnh (Edge): " + cands.Count + " cạnh, số 0…" + (cands.Count - 1) + " hiện trên viewport (hoặc gõ hướng \"-Y\").");
                return;
            }
            DA.GetData(2, ref length);
            DA.GetData(3, ref angle);
            // An explicit finite value wins, else the brep's sheet record Radius, else 2. For
            // example, an empty input on a brep whose record holds 1.5 gives 1.5.
            radius = SmGh.FromSheet(DA, 4, brep, i => i.Radius, 2);
            DA.GetData(5, ref position);
            DA.GetData(6, ref flip);
            DA.GetData(7, ref o0);
            DA.GetData(8, ref o1);
            DA.GetData(9, ref upTo);
            DA.GetData(10, ref gap);
            DA.GetData(11, ref relief);
            DA.GetData(12, ref reliefRatio);
            // The later enum cast accepts any integer, so the range must be checked here.
            if (position < 0 || position > 2)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Position phải là 0, 1 hoặc 2."); return; }

            var edges = new List<Point3d>();
            var clicks = new List<int>();
            // Items are resolved in order, and the first failure stops the solve. The indices
            // matched so far are still highlighted before the error is reported.
            foreach (var g in raw.Where(g => g != null))
            {
                if (!SmPick.Resolve(g, cands, "Edge", out var hint, out var click, out var bad))
                { Show(cands, clicks); AddRuntimeMessage(GH_RuntimeMessageLevel.Error, bad); return; }
                edges.Add(hint); clicks.Add(click);
            }
            Show(cands, clicks);

            // The engine receives hint points rather than candidate indices, so it locates the
            // edges on the brep itself.
            var r = SmFlangeEngine.EdgeFlanges(
                brep, edges, length, angle, radius, (SmFlangePosition)position,
                flip, o0, o1, upTo, gap, (SmAutoRelief)relief, reliefRatio, SmGh.DocTolerance);
            // The report is written before Ok is checked, so it is still available when the build
            // fails.
            DA.SetData(3, r.Report);
            if (!r.Ok) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, r.Error); return; }
            foreach (var w in r.Warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            var ci = System.Globalization.CultureInfo.CurrentCulture;
            // Carry receives both the input brep and the new solid, so the output can keep the
            // sheet record that FromSheet falls back on.
            SmSheetInfo.Carry(brep, r.Solid);
            DA.SetData(0, r.Solid);
            DA.SetDataList(1, r.Bends.Select(b => b.Axis));
            DA.SetDataList(2, r.Bends.Select((b, i) => b.Label(ci, i)));
            // With angle 90 and three bends this reads "90° · 3 cạnh". With one bend, that bend's
            // Note follows the angle instead.
            Message = angle.ToString("0.#", ci) + "° · " +
                      (r.Bends.Count > 1 ? r.Bends.Count + " cạnh" : r.Bends[0].Note);
        }

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// orphans existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D3A7C9E1-2B4F-4A68-8C1D-5E7F9A0B2C84");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => BelbeVan.Helps.Helpers.BitmapFromResource("Icons/SmEdgeFlangeComponent");
    }
}
