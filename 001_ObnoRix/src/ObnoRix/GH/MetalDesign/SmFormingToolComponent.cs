/*
 * Three Grasshopper components wrap sheet metal operations on a brep: stamped forming tools placed
 * at points, a gusset across one chosen bend, and welded corners that fill gaps near given points.
 * Each solve reads its inputs by index, returns early when the required brep or list is missing,
 * and passes the values plus the document tolerance to an SmFormEngine method. The result then
 * goes through SmFeatureOutput.Put, and the extra outputs (cuts, marks, weld lines, length) are
 * written only when Put returns true. The gusset component also collects bend candidates with
 * SmPick and calls Show so the numbered bends can be picked from the viewport. All three are
 * hidden, marked obsolete and name a replacement component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>Như Forming Tool của SolidWorks, bộ dụng cụ dựng sẵn có tham số: 0 Dimple · 1 Rib (gân dập) · 2 Extruded hole (lỗ cổ bẻ,
    /// tính lỗ mồi theo bảo toàn diện tích) · 3 Lance tab (xẻ chữ U, gập lưỡi — trải được) · 4 Bridge lance (cầu dập).
    /// Vách dập dày đúng t. Đặt nhiều vị trí một lần. Cuts = đường cắt trên phôi (đưa vào Map curves của Sheet Metal Unfold).</summary>
    public class SmFormingToolComponent : LicensedGHComponent
    {
        /// <summary>
        /// Category "ObnoRix" and subcategory "Legacy" place this next to the other hidden
        /// components in this file; the description repeats the class summary.
        /// </summary>
        public SmFormingToolComponent()
            : base("SM Forming Tool", "SMForm",
                "Như Forming Tool của SolidWorks, bộ dụng cụ dựng sẵn có tham số: 0 Dimple · 1 Rib (gân dập) · 2 Extruded hole (lỗ cổ bẻ,\n" +
                "tính lỗ mồi theo bảo toàn diện tích) · 3 Lance tab (xẻ chữ U, gập lưỡi — trải được) · 4 Bridge lance (cầu dập).\n" +
                "Vách dập dày đúng t. Đặt nhiều vị trí một lần. Cuts = đường cắt trên phôi (đưa vào Map curves của Sheet Metal Unfold).",
                "ObnoRix", "Legacy")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Registration order fixes input indices 0–10, and SolveLicensedInstance reads them by
            // those numbers, so inserting or reordering a parameter shifts every DA.GetData call
            // below.
            pManager.AddBrepParameter("Brep", "B", "Tấm tôn đặc kín.", GH_ParamAccess.item);
            pManager.AddPointParameter("Locations", "Lc", "Điểm đặt trên MẶT tấm phẳng (mặt chọn là phía lồi của hình dập). Nhiều điểm = nhiều hình dập.", GH_ParamAccess.list);
            // The value is checked to lie in 0..4 and then cast straight to SmFormType, so the
            // enum order must match this list.
            pManager.AddIntegerParameter("Type", "Ty", "0 Dimple · 1 Rib · 2 Extruded hole · 3 Lance tab · 4 Bridge lance.", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Size", "S", "Dimple/Rib: bề rộng ĐÁY · Extruded hole: đường kính LỖ · Lance tab: chiều dài lưỡi (bản lề → mép) · Bridge lance: bề rộng cầu.", GH_ParamAccess.item, 20.0);
            pManager.AddNumberParameter("Length", "L", "Rib: khoảng cách hai tâm đầu · Lance tab: bề rộng lưỡi · Bridge lance: chiều dài giữa hai chân dốc.", GH_ParamAccess.item, 30.0);
            pManager.AddNumberParameter("Height", "H", "Chiều cao mặt ngoài so với mặt tấm (Lance tab không dùng).", GH_ParamAccess.item, 4.0);
            pManager.AddNumberParameter("Angle", "A", "Dimple/Rib: góc vách so với phương đứng · Lance tab: góc gập lưỡi · Bridge lance: góc dốc.", GH_ParamAccess.item, 30.0);
            pManager.AddNumberParameter("Radius", "R", "Bán kính TRONG ở mọi góc dập.", GH_ParamAccess.item, 1.0);
            // Direction has no default value; when it is left empty, dir keeps Vector3d.Unset and
            // that sentinel is passed to the engine unchanged.
            pManager.AddVectorParameter("Direction", "D", "Hướng dọc dụng cụ (Rib, Lance tab, Bridge lance), chiếu lên mặt tấm. Trống = X.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Flip", "F", "Dập về phía mặt tấm bên kia.", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Gap", "G", "Bề rộng khe xẻ (Lance tab, Bridge lance).", GH_ParamAccess.item, 0.2);
            // Index 8 is Direction, the only input here without a registered default. Brep and
            // Locations stay required.
            pManager[8].Optional = true;
            // The five names follow the same 0..4 order as the Type description and the SmFormType
            // cast.
            SmGh.Named(pManager[2], "Dimple", "Rib", "Extruded hole", "Lance tab", "Bridge lance");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The Report output sits at index 4, and 4 is the index passed to SmFeatureOutput.Put
            // below. In every component here, the number given to Put equals its Report output
            // index.
            pManager.AddBrepParameter("Brep", "B", "Tấm đã tạo hình.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Cuts", "Cu", "Đường CẮT trên phôi (khe xẻ, lỗ mồi) — trên mặt tấm chưa dập.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Marks", "Mk", "Vạch đánh dấu vị trí/biên dụng cụ trên phôi.", GH_ParamAccess.list);
            pManager.AddPointParameter("Centers", "C", "Tâm từng hình dập.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep face = null;
            var pts = new List<Point3d>();
            int type = 0;
            double size = 0, len = 0, height = 0, angle = 0, radius = 0, gap = 0;
            // Unset marks an empty Direction input. A zero vector would be a different value.
            Vector3d dir = Vector3d.Unset;
            bool flip = false;
            // A missing or null brep stops the solve without a message, so every output stays
            // empty.
            if (!DA.GetData(0, ref face) || face == null) return;
            // GetDataList returns false when no points arrive. The warning is shown and nothing is
            // computed.
            if (!DA.GetDataList(1, pts)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có điểm đặt."); return; }
            // The return values are ignored from here on because each of these inputs has a
            // registered default; only Direction (index 8) can stay unset.
            DA.GetData(2, ref type);
            DA.GetData(3, ref size);
            DA.GetData(4, ref len);
            DA.GetData(5, ref height);
            DA.GetData(6, ref angle);
            DA.GetData(7, ref radius);
            DA.GetData(8, ref dir);
            DA.GetData(9, ref flip);
            DA.GetData(10, ref gap);
            // The range is checked before the cast at 72, so a value such as 5 never becomes an
            // undefined SmFormType.
            if (type is < 0 or > 4) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Type phải 0..4."); return; }

            // Invalid points, such as Unset ones, are filtered out here. The engine can therefore
            // get fewer points than were connected.
            var res = SmFormEngine.Form(face, pts.Where(p => p.IsValid).ToList(), dir, (SmFormType)type,
                size, len, height, angle, radius, flip, gap, SmGh.DocTolerance, out var marks);
            // Put writes the brep and the report; when it returns false, the cut, mark and center
            // outputs are left unset.
            if (!SmFeatureOutput.Put(this, DA, res, 4, face)) return;
            DA.SetDataList(1, marks.Cuts);
            DA.SetDataList(2, marks.Marks);
            DA.SetDataList(3, marks.Centers);
            // The label counts points as received, before the IsValid filter. It shows the
            // SmFormType member name, then "×", then that count.
            Message = ((SmFormType)type) + " × " + pts.Count;
        }

        /// <summary>
        /// Grasshopper matches saved components by this GUID, so it must stay fixed for existing
        /// definitions to load.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C1F5A937-6E2D-4B84-8F0A-2D9B7E4C1A56");
        // Legacy / Ẩn. Tham chiếu cũ vẫn tải; thay thế: Form Tool
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Obsolete together with ReplacedBy points users from this component to the named
        /// replacement.
        /// </summary>
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Form Tool";

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmFormingToolComponent");
    }

    /// <summary>Như Sheet Metal Gusset của SolidWorks (Flat gusset): gân dập ngang chỗ gập, tiết diện tam giác đo từ virtual sharp TRONG
    /// (d1 dọc cánh 1, d2 dọc cánh 2), rộng Width, vách dày t, lòng rỗng mở ra phía ngoài. Bend: số thứ tự chỗ gập (hiện trên
    /// viewport khi chọn component), hướng, điểm hoặc curve. Không trải — phôi dùng khối trước gusset.</summary>
    public class SmGussetComponent : SmPickComponent
    {
        /// <summary>
        /// The base is SmPickComponent rather than LicensedGHComponent; it provides the Show calls
        /// used to display bend candidates.
        /// </summary>
        public SmGussetComponent()
            : base("SM Gusset", "SMGusset",
                "Như Sheet Metal Gusset của SolidWorks (Flat gusset): gân dập ngang chỗ gập, tiết diện tam giác đo từ virtual sharp TRONG\n" +
                "(d1 dọc cánh 1, d2 dọc cánh 2), rộng Width, vách dày t, lòng rỗng mở ra phía ngoài. Bend: số thứ tự chỗ gập (hiện trên\n" +
                "viewport khi chọn component), hướng, điểm hoặc curve. Không trải — phôi dùng khối trước gusset.",
                "ObnoRix", "Legacy")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tôn đã gập (chỗ gập có bán kính).", GH_ParamAccess.item);
            // Generic access lets Bend arrive as an index, a vector or text, a point, or a curve;
            // SmPick.Resolve sorts these out against the candidates.
            pManager.AddGenericParameter("Bend", "Bd", "Chỗ gập: số thứ tự (0, 1…), hướng (vectơ / \"+X\"…), điểm hoặc curve gần chỗ gập.", GH_ParamAccess.item);
            // When Location is empty, loc stays Point3d.Unset and is passed to Gusset as is.
            pManager.AddPointParameter("Location", "Lc", "Vị trí dọc chỗ gập (hình chiếu lên trục). Trống = giữa.", GH_ParamAccess.item);
            pManager.AddNumberParameter("d1", "d1", "Chân gân dọc cánh 1, từ virtual sharp trong.", GH_ParamAccess.item, 15.0);
            pManager.AddNumberParameter("d2", "d2", "Chân gân dọc cánh 2 (0 = bằng d1).", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Width", "W", "Bề rộng gân (> 2t).", GH_ParamAccess.item, 20.0);
            // Bend and Location are optional, so with one bend and no Location the component runs
            // on the brep alone.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tôn có gusset.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Marks", "Mk", "Vạch tâm gusset (trên mặt ngoài chỗ gập) — như Show center của SolidWorks.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            Grasshopper.Kernel.Types.IGH_Goo bendRef = null;
            Point3d loc = Point3d.Unset;
            double d1 = 0, d2 = 0, width = 0;
            if (!DA.GetData(0, ref brep) || brep == null) return;
            // Candidates are computed before the other inputs are read, so Show has them on every
            // path, including the error paths.
            var cands = SmPick.Bends(brep, SmGh.DocTolerance);
            DA.GetData(1, ref bendRef);
            DA.GetData(2, ref loc);
            DA.GetData(3, ref d1);
            DA.GetData(4, ref d2);
            DA.GetData(5, ref width);

            Point3d bend = Point3d.Unset;
            int idx = -1;
            // With no Bend input, the pick is automatic only when exactly one candidate exists.
            // With three bends the warning names "0…2" and every candidate is shown for picking.
            if (bendRef == null)
            {
                Show(cands);
                if (cands.Count != 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chọn chỗ gập (Bend): " + cands.Count + " chỗ gập, số 0…" + (cands.Count - 1) + " hiện trên viewport."); return; }
                bend = cands[0].Mid;
                idx = 0;
            }
            else if (!SmPick.Resolve(bendRef, cands, "Bend", out bend, out idx, out string bendErr)) { Show(cands); AddRuntimeMessage(GH_RuntimeMessageLevel.Error, bendErr); return; }
            // Only the chosen index is highlighted after a successful pick, whether it was
            // automatic (0) or resolved.
            Show(cands, new[] { idx });
            // The engine receives a point on the bend (the candidate midpoint or the resolved
            // point), not the candidate index.
            var res = SmFormEngine.Gusset(brep, bend, loc, d1, d2, width, SmGh.DocTolerance, out var marks);
            // Report is output 2 here, matching the index given to Put.
            if (!SmFeatureOutput.Put(this, DA, res, 2, brep)) return;
            DA.SetDataList(1, marks.Marks);
        }

        public override Guid ComponentGuid => new Guid("5B9D3E71-8A2C-4F65-9D1B-4E7A0C2F8B93");
        // Legacy / Ẩn. Tham chiếu cũ vẫn tải; thay thế: Gusset
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Gusset";

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmGussetComponent");
    }

    /// <summary>Như Welded Corner của SolidWorks: lấp khe góc (Closed Corner, góc vát Miter, khe Rip) bằng mối hàn đặc, tuỳ chọn bo góc
    /// ngoài. Ra đường hàn và tổng chiều dài (cho ký hiệu hàn / định mức). Không trải — phôi dùng khối trước khi hàn.</summary>
    public class SmWeldedCornerComponent : LicensedGHComponent
    {
        public SmWeldedCornerComponent()
            : base("SM Welded Corner", "SMWeld",
                "Như Welded Corner của SolidWorks: lấp khe góc (Closed Corner, góc vát Miter, khe Rip) bằng mối hàn đặc, tuỳ chọn bo góc\n" +
                "ngoài. Ra đường hàn và tổng chiều dài (cho ký hiệu hàn / định mức). Không trải — phôi dùng khối trước khi hàn.",
                "ObnoRix", "Legacy")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tôn đã khép góc (còn khe).", GH_ParamAccess.item);
            pManager.AddPointParameter("Corners", "C", "Điểm gần khe cần hàn (một điểm mỗi góc).", GH_ParamAccess.list);
            // Zero is a default sentinel that the description defines as 2t; the code passes it to
            // WeldCorner unchanged.
            pManager.AddNumberParameter("Max gap", "MG", "Khe lớn nhất coi là khe hàn (0 = 2t).", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Fillet radius", "FR", "Bo cạnh góc ngoài dọc mối hàn (0 = không bo).", GH_ParamAccess.item, 0.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Brep", "B", "Tôn đã hàn góc.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Weld lines", "WL", "Đường hàn (giữa khe).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Length", "L", "Tổng chiều dài hàn.", GH_ParamAccess.item);
            pManager.AddTextParameter("Report", "R", "Tóm tắt.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            Brep brep = null;
            var pts = new List<Point3d>();
            double maxGap = 0, fillet = 0;
            if (!DA.GetData(0, ref brep) || brep == null) return;
            // An empty corner list stops the solve with a warning before any welding is tried.
            if (!DA.GetDataList(1, pts)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa chỉ góc cần hàn."); return; }
            DA.GetData(2, ref maxGap);
            DA.GetData(3, ref fillet);
            // As with Locations, invalid corner points are dropped before WeldCorner, which also
            // returns the weld lines and their total length.
            var res = SmFormEngine.WeldCorner(brep, pts.Where(p => p.IsValid).ToList(), maxGap, fillet, SmGh.DocTolerance, out var lines, out var length);
            if (!SmFeatureOutput.Put(this, DA, res, 3, brep)) return;
            DA.SetDataList(1, lines);
            DA.SetData(2, length);
            // The length is formatted with at most one decimal in the current culture, so 12.34 is
            // shown as "12.3 hàn" in a culture that uses a dot as decimal separator.
            Message = length.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture) + " hàn";
        }

        public override Guid ComponentGuid => new Guid("E2C8A4B6-1D7F-4E39-A5C0-9B3D6F1E2A84");
        // Legacy / Ẩn. Tham chiếu cũ vẫn tải; thay thế: Welded Corner
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Welded Corner";

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmWeldedCornerComponent");
    }
}
