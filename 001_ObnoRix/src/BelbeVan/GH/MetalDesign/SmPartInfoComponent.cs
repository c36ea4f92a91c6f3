/*
 * Grasshopper component that takes one sheet-metal part and spreads its data over 23 outputs. The
 * solve step reads the part and its flat pattern, then writes out the scalar fields and a copy of
 * each curve. It splits the bends by the sign of their direction and builds a DXF export only to
 * get that export's geometry hash. Cutting figures come from a cut list derived from the same
 * part. A missing weight raises a warning, and the component's message shows the bend and hole
 * counts.
 */
using System;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign
{
    /// <summary>
    /// Đọc chi tiết từ một SM Part: biên ngoài, lỗ, đường gập tách LÊN / XUỐNG dạng curve thường,
    /// bảng gập, băm hình cắt + gập, và các số cho cắt: Cutting Length (outer + inner), bounding
    /// box dài / rộng, số lỗ; vùng gập và chân dập.
    /// </summary>
    public class SmPartInfoComponent : LicensedGHComponent
    {
        public SmPartInfoComponent()
            : base("SM Part Info", "SMInfo",
                "Đọc chi tiết tôn: Part ID, revision, vật liệu, bề dày, số lượng, khối lượng, kích thước phôi,\n"
                + "biên ngoài / lỗ / đường gập LÊN / XUỐNG dạng curve thường, bảng gập và băm hình.",
                "ObnoRix", "SheetMetal")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // The single input is an item and is not optional, so an unconnected input leaves the
            // solve step with no data.
            pManager.AddParameter(new SmPartParam(), "Part", "P", "Chi tiết từ SM Part.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveLicensedInstance addresses these outputs by position 0 to 22, so inserting or
            // reordering a registration here shifts every index used there.
            pManager.AddTextParameter("Part ID", "ID", "Mã chi tiết.", GH_ParamAccess.item);
            pManager.AddTextParameter("Revision", "Rev", "Revision.", GH_ParamAccess.item);
            pManager.AddTextParameter("Material", "M", "Mã vật liệu (hoặc chữ chưa tra được).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày (mm).", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Quantity", "Q", "Số lượng.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Weight", "W",
                "Khối lượng MỘT chi tiết (kg): thể tích khối gập thật (hoặc diện tích × t) × khối lượng riêng.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("Width", "Wd", "Bề rộng khung phôi (mm).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Height", "Ht", "Bề cao khung phôi (mm).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Area", "A", "Diện tích phôi đã trừ lỗ (mm²).", GH_ParamAccess.item);
            pManager.AddCurveParameter("Outer", "O", "Biên ngoài (đơn vị tài liệu).", GH_ParamAccess.item);
            pManager.AddCurveParameter("Inner", "I", "Lỗ, rãnh, lỗ khoét.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Up", "BU", "Đường gập LÊN (cánh quay về +Z của mặt phẳng phôi).", GH_ParamAccess.list);
            pManager.AddCurveParameter("Bend Down", "BDn", "Đường gập XUỐNG.", GH_ParamAccess.list);
            pManager.AddTextParameter("Bend Info", "BI", "Từng chỗ gập: góc, chiều, bán kính, BA, BD, K, luật.", GH_ParamAccess.list);
            pManager.AddTextParameter("Geometry Hash", "H", "Băm hình cắt + gập (đổi hình là đổi băm) — cùng số với JSON khi xuất DXF.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Bounding Box", "BB", "Khung bao nhỏ nhất của phôi (theo vân nếu có Grain).", GH_ParamAccess.item);
            pManager.AddNumberParameter("BBox Length", "BL", "Bounding Box Length: cạnh DÀI của khung bao (mm).", GH_ParamAccess.item);
            pManager.AddNumberParameter("BBox Width", "BW", "Bounding Box Width: cạnh NGẮN của khung bao (mm).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Cut Length Outer", "CLo", "Cutting Length-Outer: chu vi biên ngoài (mm) — tính thời gian cắt.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Cut Length Inner", "CLi", "Cutting Length-Inner: tổng chu vi lỗ cắt (mm).", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Cut Outs", "CO", "Số lỗ cắt kín (tính thời gian chạy không).", GH_ParamAccess.item);
            pManager.AddCurveParameter("Bend Regions", "BR", "Vùng gập trên phôi (dải rộng BA).", GH_ParamAccess.list);
            pManager.AddCurveParameter("Forms", "Fm", "Biên chân hình dập (không cắt).", GH_ParamAccess.list);
        }

        /// <summary>
        /// Scalars are passed through, and each curve is duplicated so that downstream edits never
        /// reach the part's own geometry. Derived figures come from two helpers built from the same
        /// part: the DXF builder and the cut list.
        /// </summary>
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            SmPartGoo goo = null;
            // If there is no data, or the wrapper holds a null part, the method returns early and
            // every output stays empty.
            if (!DA.GetData(0, ref goo) || goo?.Value == null) return;
            SmPart part = goo.Value;
            SmFlatPattern fp = part.Pattern;
            CultureInfo ci = CultureInfo.CurrentCulture;

            // The first tuple element is written to output 6 and the second to output 7.
            var (len, wid) = fp.SizeMm();

            // A NaN weight is still written to output 5; the warning only flags it to the user.
            if (double.IsNaN(part.WeightKg))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Chưa tính được khối lượng (thiếu vật liệu hoặc khối lượng riêng).");

            DA.SetData(0, part.PartId);
            DA.SetData(1, part.Revision);
            DA.SetData(2, part.MaterialId);
            DA.SetData(3, fp.ThicknessMm);
            DA.SetData(4, part.Quantity);
            DA.SetData(5, part.WeightKg);
            DA.SetData(6, len);
            DA.SetData(7, wid);
            DA.SetData(8, fp.FlatAreaMm2);
            // A pattern with no outer boundary sets null, so the Outer output is left empty.
            DA.SetData(9, fp.Outer?.Curve.DuplicateCurve());
            DA.SetDataList(10, fp.Inners.Select(c => c.Curve.DuplicateCurve()));
            DA.SetDataList(11, fp.Bends.Where(b => b.Direction >= 0 && b.Line != null).Select(b => b.Line.DuplicateCurve()));
            DA.SetDataList(12, fp.Bends.Where(b => b.Direction < 0 && b.Line != null).Select(b => b.Line.DuplicateCurve()));
            DA.SetDataList(13, fp.Bends.Select(b => b.Label(ci)));
            // Băm dựng từ chính cái sẽ xuất ra: cắt + gập, cùng số với JSON bên cạnh.
            DA.SetData(14, SmDxf.Build(part, new SmDxfSettings()).GeometryHash);
            SmCutList cutList = SmCutList.From(part);
            // An invalid box leaves the Bounding Box output empty, while its length and width
            // numbers on outputs 16 and 17 are still written.
            if (cutList.BoundingBox.IsValid)
                DA.SetData(15, cutList.BoundingBox.ToNurbsCurve());
            DA.SetData(16, cutList.BoundingBoxLengthMm);
            DA.SetData(17, cutList.BoundingBoxWidthMm);
            DA.SetData(18, cutList.CuttingLengthOuterMm);
            DA.SetData(19, cutList.CuttingLengthInnerMm);
            DA.SetData(20, cutList.CutOuts);
            // Only bends that carry a region contribute, so this list may be shorter than the bend
            // count.
            DA.SetDataList(21, fp.Bends.Where(b => b.Region != null).Select(b => b.Region.DuplicateCurve()));
            DA.SetDataList(22, fp.Forms.Select(c => c.Curve.DuplicateCurve()));

            // Bends exposes Count while Inners is counted through LINQ; for example, 3 bends and 2
            // holes show "3 gập · 2 lỗ".
            Message = $"{fp.Bends.Count} gập · {fp.Inners.Count()} lỗ";
        }

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it breaks components
        /// already placed in existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7F0B3E58-4C21-4D9A-A6E3-1B8D5C2F9E47");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmPartInfoComponent");
    }
}
