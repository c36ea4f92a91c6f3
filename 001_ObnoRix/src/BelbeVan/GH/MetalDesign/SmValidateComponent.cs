/*
 * Grasshopper component that checks a sheet-metal part against limit factors and a check level,
 * then reports the findings and passes the part on. Inputs are read into one SmLimits instance and
 * validated, and a shop profile is loaded only when the part has a material and at least one bend.
 * SmValidation.Validate produces the issues, validity flag, status and report. Issues of Warning
 * or higher also become runtime messages, and all issues are sorted for the list outputs. The
 * outgoing part is a duplicate that carries the limits used, so a later DXF step can re-check
 * against them.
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
    public class SmValidateComponent : LicensedGHComponent
    {
        public SmValidateComponent()
            : base("SM Validate", "SMCheck",
                "Kiểm chi tiết tôn trước sản xuất: biên cắt (kín, tự cắt, trùng, phẳng), cấu trúc lỗ, lỗ nhỏ, cầu vật liệu," +
                "\nlỗ gần/cắt vào vùng gập, bán kính tối thiểu, bề dày kho, nguồn gốc luật gập, Part ID/revision/số lượng." +
                "\nMỗi phát hiện có mã, giá trị, giới hạn, nguồn và việc nên làm. ERROR/FATAL chặn xuất DXF.",
                "ObnoRix", "SheetMetal") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new SmPartParam(), "Part", "P", "Chi tiết từ SM Part.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Level", "L", "Cấp kiểm: 0 Design · 1 Prototype · 2 Production · 3 Release. Càng cao, quy tắc công nghệ và nguồn gốc dữ liệu càng bị nâng mức (Production: lỗ sát mép = ERROR, chặn xuất).", GH_ParamAccess.item, 2);
            SmGh.Named(pManager[pManager.ParamCount - 1], "Design", "Prototype", "Production", "Release");
            pManager.AddNumberParameter("Min hole", "Hmin", "Đường kính lỗ / bề rộng rãnh tối thiểu = hệ số × t. Mặc định 1 — khởi đầu, chưa phải số của xưởng.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Edge web", "Ew", "Cầu vật liệu lỗ–mép (đo mép–mép) tối thiểu = hệ số × t.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Hole web", "Hw", "Cầu vật liệu lỗ–lỗ tối thiểu = hệ số × t.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Hole to bend", "Hb", "Mép lỗ tới mép VÙNG GẬP tối thiểu = hệ số × t + r.", GH_ParamAccess.item, 2.0);
            pManager.AddTextParameter("Profile", "Prof", "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo). Dùng cho bán kính tối thiểu.", GH_ParamAccess.item);
            // Only Profile is optional, since every factor has a default. An empty profile string
            // is passed as is to SmProfiles.Load.
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Valid", "V", "True khi không có ERROR/FATAL (cảnh báo vẫn là True).", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "S", "PASS · WARNING · BLOCKED.", GH_ParamAccess.item);
            pManager.AddTextParameter("Issues", "I", "Từng phát hiện: mức, mã, nội dung, giá trị, giới hạn, nguồn, việc nên làm.", GH_ParamAccess.list);
            pManager.AddTextParameter("Codes", "C", "Mã phát hiện, cùng thứ tự Issues.", GH_ParamAccess.list);
            pManager.AddPointParameter("Locations", "Loc", "Vị trí phát hiện trên phôi (cùng thứ tự Issues; phát hiện không gắn chỗ nào thì bỏ).", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Báo cáo đầy đủ: phát hiện, luật đã đạt, luật bỏ qua và lý do.", GH_ParamAccess.item);
            pManager.AddParameter(new SmPartParam(), "Part", "P", "Chi tiết đi tiếp, MANG THEO các giới hạn vừa dùng — nối sang SM DXF để DXF kiểm lại đúng bằng chúng.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            SmPartGoo goo = null;
            // Starts at Production (2), the same value as the Level input default.
            int lv = (int)SmCheckLevel.Production;
            var lim = new SmLimits();
            string profile = "";
            if (!DA.GetData(0, ref goo) || goo?.Value == null) return;
            DA.GetData(1, ref lv);
            // Factors are read by ref straight into the SmLimits fields and are checked only after
            // all inputs have been read.
            DA.GetData(2, ref lim.MinHoleFactor);
            DA.GetData(3, ref lim.EdgeWebFactor);
            DA.GetData(4, ref lim.HoleWebFactor);
            DA.GetData(5, ref lim.HoleBendFactor);
            DA.GetData(6, ref profile);
            // SmGh.Level turns the integer into an SmCheckLevel. When it returns false, the solve
            // stops with no outputs.
            if (!SmGh.Level(this, lv, out var level)) return;
            // NaN, infinity and negative values are rejected. Zero is accepted and makes that
            // limit zero, because each limit is factor × t. Example: Hole to bend 2 with t = 1.5
            // and r = 2 requires 2 × 1.5 + 2 = 5 from hole edge to bend zone.
            foreach (var f in new[] { lim.MinHoleFactor, lim.EdgeWebFactor, lim.HoleWebFactor, lim.HoleBendFactor })
                if (!double.IsFinite(f) || f < 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Các hệ số giới hạn phải ≥ 0."); return; }

            var part = goo.Value;
            SmProfileHandle prof = null;
            // A part without a material, or without bends, skips profile loading and passes prof
            // as null. A failed load stops the solve and shows the loader's error text.
            if (part.Material != null && part.Pattern.Bends.Count > 0)
            {
                prof = SmProfiles.Load(profile, out string err);
                if (prof == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err); return; }
            }
            var result = SmValidation.Validate(part, level, lim, prof);
            var ci = CultureInfo.CurrentCulture;
            // Only Warning, Error and Fatal issues raise component messages. Info issues appear
            // only in the outputs.
            SmGh.Messages(this, result.Issues.Where(i => i.Severity >= SmSeverity.Warning), 6);

            // Sorting by descending severity puts Fatal (value 3) first. Ordinal code order breaks
            // ties, so the result does not depend on culture.
            var rows = result.Issues.OrderByDescending(i => i.Severity).ThenBy(i => i.Code, StringComparer.Ordinal).ToList();
            DA.SetData(0, result.Valid);
            DA.SetData(1, result.Status);
            DA.SetDataList(2, rows.Select(i => i.Line(ci)));
            DA.SetDataList(3, rows.Select(i => i.Code));
            // Issues without a valid location are dropped here. This list can therefore be shorter
            // than Issues, and its indices then no longer line up with it.
            DA.SetDataList(4, rows.Where(i => i.Location.IsValid).Select(i => i.Location));
            DA.SetData(5, result.Report);
            // The outgoing part is the Duplicate() result with Limits replaced by lim.Duplicate(),
            // so a downstream SM DXF receives the factors checked here. The incoming part object
            // is not assigned to.
            var echoed = part.Duplicate();
            echoed.Limits = lim.Duplicate();
            DA.SetData(6, new SmPartGoo(echoed));
            Message = result.Status + " · " + SmIssueMatrix.LevelName(level);
        }

        public override Guid ComponentGuid => new Guid("2A6D9F14-8B3C-4E75-9C1D-6E0F4A8B2C93");
        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/SmValidateComponent");
    }
}
