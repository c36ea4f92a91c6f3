/*
 * Reads one sheet-metal part from the single input and breaks it into separate outputs:
 * identification text, scalar measurements, duplicated curves and a geometry hash. Most values
 * come from the part's flat pattern, the hash comes from a DXF build with default settings, and
 * the bounding box and cutting figures come from a cut list derived from the same part. The output
 * indices written in SolveLicensedInstance depend on the registration order in
 * RegisterOutputParams, so the two methods must change together.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Linq;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>Đọc chi tiết tôn: thông tin + hình học rời (biên, lỗ, gập).</summary>
    public class SmPartInfoComponent : ObnoRix.Helps.LicensedGHComponent
    {
        public SmPartInfoComponent()
            : base("SM Part Info", "SMInfo",
                "Đọc chi tiết tôn: Part ID, revision, vật liệu, bề dày, số lượng, khối lượng, kích thước phôi,\n" +
                "biên ngoài / lỗ / đường gập LÊN / XUỐNG dạng curve thường, bảng gập và băm hình.",
                "ObnoRix", "Legacy")
        { }

        /// <summary>
        /// Gives the base class the name "Deconstruct" as this legacy component's replacement.
        /// </summary>
        protected override string ReplacedBy => "Deconstruct";

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Item access means each solve handles one part, and a list of parts makes Grasshopper
            // run the solve once per item.
            pManager.AddParameter(new SmPartParam(), "Part", "P", "Chi tiết từ SM Part.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The order of these registrations fixes output indices 0 to 22, so inserting or
            // moving a parameter shifts every later DA.SetData index in SolveLicensedInstance.
            pManager.AddTextParameter("Part ID", "ID", "Mã chi tiết.", GH_ParamAccess.item);
            pManager.AddTextParameter("Revision", "Rev", "Revision.", GH_ParamAccess.item);
            pManager.AddTextParameter("Material", "M", "Mã vật liệu (hoặc chữ chưa tra được).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Thickness", "T", "Bề dày (mm).", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Quantity", "Q", "Số lượng.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Weight", "W", "Khối lượng MỘT chi tiết (kg): thể tích khối gập thật (hoặc diện tích × t) × khối lượng riêng.", GH_ParamAccess.item);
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

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            SmPartGoo pgoo = null;
            // If the input is missing or wraps no part, the method returns before any output is
            // set, so all outputs stay empty.
            if (!DA.GetData(0, ref pgoo) || pgoo?.Value == null) return;
            var p = pgoo.Value;
            var fp = p.Pattern;
            // Passed to each bend's Label so the bend text is formatted with the user's current
            // culture.
            var ci = System.Globalization.CultureInfo.CurrentCulture;

            // Width and height of the flat blank, sent to outputs 6 and 7.
            var (w, h) = fp.SizeMm();

            // A NaN weight is still written to output 5, and the remark only explains it.
            if (double.IsNaN(p.WeightKg))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Chưa tính được khối lượng (thiếu vật liệu hoặc khối lượng riêng).");

            DA.SetData(0, p.PartId);
            DA.SetData(1, p.Revision);
            DA.SetData(2, p.MaterialId);
            DA.SetData(3, fp.ThicknessMm);
            DA.SetData(4, p.Quantity);
            DA.SetData(5, p.WeightKg);
            DA.SetData(6, w);
            DA.SetData(7, h);
            DA.SetData(8, fp.FlatAreaMm2);
            // A null outer boundary leaves output 9 empty. Curves are duplicated so that
            // downstream edits do not change the geometry stored in the part.
            DA.SetData(9, fp.Outer?.Curve.DuplicateCurve());
            DA.SetDataList(10, fp.Inners.Select(c => c.Curve.DuplicateCurve()));
            // A bend with Direction zero or above goes to Bend Up and a negative one to Bend Down.
            // Bends without a line are left out of both lists but still get a label at index 13,
            // so with directions +1, -1 and a third bend that has no line, BU and BDn hold one
            // curve each while BI holds three.
            DA.SetDataList(11, fp.Bends.Where(b => b.Direction >= 0 && b.Line != null).Select(b => b.Line.DuplicateCurve()));
            DA.SetDataList(12, fp.Bends.Where(b => b.Direction < 0 && b.Line != null).Select(b => b.Line.DuplicateCurve()));
            DA.SetDataList(13, fp.Bends.Select(b => b.Label(ci)));
            // A full DXF is built with default settings only to read its hash, so the hash matches
            // a default-settings export, and the build runs on every solve.
            DA.SetData(14, Utils.MetalDesign.SmDxf.Build(p, new Utils.MetalDesign.SmDxfSettings()).GeometryHash);

            var cut = Utils.MetalDesign.SmCutList.From(p);
            // An invalid box leaves output 15 empty, while its length and width are still written.
            if (cut.BoundingBox.IsValid) DA.SetData(15, cut.BoundingBox.ToNurbsCurve());
            DA.SetData(16, cut.BoundingBoxLengthMm);
            DA.SetData(17, cut.BoundingBoxWidthMm);
            DA.SetData(18, cut.CuttingLengthOuterMm);
            DA.SetData(19, cut.CuttingLengthInnerMm);
            DA.SetData(20, cut.CutOuts);
            // Only bends that have a region curve contribute, so this list can be shorter than the
            // bend count.
            DA.SetDataList(21, fp.Bends.Where(b => b.Region != null).Select(b => b.Region.DuplicateCurve()));
            DA.SetDataList(22, fp.Forms.Select(c => c.Curve.DuplicateCurve()));

            // Shows the bend and hole counts under the component, for example "4 gập · 2 lỗ".
            Message = fp.Bends.Count + " gập · " + fp.Inners.Count() + " lỗ";
        }

        /// <summary>Legacy component. ComponentGuid (fixed per-component id).</summary>
		public override Guid ComponentGuid => new Guid("7F0B3E58-4C21-4D9A-A6E3-1B8D5C2F9E47");

        /// <summary>Legacy component. Exposure (forced hidden).</summary>
        public override GH_Exposure Exposure => GH_Exposure.hidden;

        /// <summary>Legacy component. Obsolete.</summary>
        public override bool Obsolete => true;

        /// <summary>Legacy component. Icon.</summary>
        protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/SmPartInfoComponent");
    }
}
