/*
 * A legacy, obsolete component that checks an SmPart against manufacturing rules at a chosen check
 * level. It reads the part, the level, four limit factors and an optional profile path. It rejects
 * a bad level and any negative or non-finite factor. A shop profile is loaded only when the part
 * has material and at least one bend, and a failed load stops the solve. SmValidation.Validate
 * produces the issues, valid flag, status and report. Issues of Warning severity or higher become
 * runtime messages, and all issues are sorted for the list outputs. A copy of the part carrying
 * the limits used is output for downstream rechecks.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using ObnoRix.Utils.MetalDesign;
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ObnoRix.Helps;
using Rhino.Geometry;

namespace ObnoRix.GH.MetalDesign
{
    public class SmValidateComponent : LicensedGHComponent
    {
        public SmValidateComponent()
            : base(
                "SM Validate",
                "SMCheck",
                "Kiểm chi tiết tôn trước sản xuất: biên cắt (kín, tự cắt, trùng, phẳng), cấu trúc lỗ, lỗ nhỏ, cầu vật liệu,\n" +
                "lỗ gần/cắt vào vùng gập, bán kính tối thiểu, bề dày kho, nguồn gốc luật gập, Part ID/revision/số lượng.\n" +
                "Mỗi phát hiện có mã, giá trị, giới hạn, nguồn và việc nên làm. ERROR/FATAL chặn xuất DXF.",
                "ObnoRix", "Legacy")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new SmPartParam(), "Part", "P", "Chi tiết từ SM Part.", GH_ParamAccess.item);
            // The level defaults to Production, cast to int; Named labels the four values for the
            // parameter just added.
            pManager.AddIntegerParameter("Level", "L", "Cấp kiểm: 0 Design · 1 Prototype · 2 Production · 3 Release. Càng cao, quy tắc công nghệ và nguồn gốc dữ liệu càng bị nâng mức (Production: lỗ sát mép = ERROR, chặn xuất).", GH_ParamAccess.item, (int)SmCheckLevel.Production);
            SmGh.Named(pManager[pManager.ParamCount - 1], "Design", "Prototype", "Production", "Release");
            // Each limit factor has a default here, and the solve code accepts zero but rejects
            // negatives, NaN and infinities.
            pManager.AddNumberParameter("Min hole", "Hmin", "Đường kính lỗ / bề rộng rãnh tối thiểu = hệ số × t. Mặc định 1 — khởi đầu, chưa phải số của xưởng.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Edge web", "Ew", "Cầu vật liệu lỗ–mép (đo mép–mép) tối thiểu = hệ số × t.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Hole web", "Hw", "Cầu vật liệu lỗ–lỗ tối thiểu = hệ số × t.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Hole to bend", "Hb", "Mép lỗ tới mép VÙNG GẬP tối thiểu = hệ số × t + r.", GH_ParamAccess.item, 2.0);
            pManager.AddTextParameter("Profile", "Prof", "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo). Dùng cho bán kính tối thiểu.", GH_ParamAccess.item);
            // Only the profile path is optional; the solve code reads indices 0 to 6 in this
            // order.
            pManager[6].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // The output indices 0 to 6 must match the SetData calls in SolveLicensedInstance.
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
            // A missing part, or a goo with a null Value, ends the solve silently.
            if (!DA.GetData(0, ref goo) || goo?.Value == null) return;
            int levelIndex = (int)SmCheckLevel.Production;
            DA.GetData(1, ref levelIndex);
            // GetData writes straight into the SmLimits members through ref, which C# only allows
            // on fields, so these must stay fields rather than properties.
            SmLimits L = new SmLimits();
            DA.GetData(2, ref L.MinHoleFactor);
            DA.GetData(3, ref L.EdgeWebFactor);
            DA.GetData(4, ref L.HoleWebFactor);
            DA.GetData(5, ref L.HoleBendFactor);
            // When no path is supplied, profilePath stays empty and is passed to SmProfiles.Load
            // as is.
            string profilePath = "";
            DA.GetData(6, ref profilePath);
            // The level is converted after all inputs are read; if Level returns false, the solve
            // stops with no outputs.
            if (!SmGh.Level(this, levelIndex, out SmCheckLevel level)) return;
            // IsFinite rejects NaN and both infinities. For example, 0 passes, while -0.5 or NaN
            // stops the solve with an error.
            foreach (double f in new[] { L.MinHoleFactor, L.EdgeWebFactor, L.HoleWebFactor, L.HoleBendFactor })
                if (!double.IsFinite(f) || f < 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Các hệ số giới hạn phải ≥ 0.");
                    return;
                }

            SmPart part = goo.Value;
            SmProfileHandle profile = null;
            // A part without material or without bends skips the profile entirely, and Validate
            // then receives a null profile.
            if (part.Material != null && part.Pattern.Bends.Count > 0)
            {
                // When Load returns null, err holds the message that is shown as the runtime
                // error.
                profile = SmProfiles.Load(profilePath, out string err);
                if (profile == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                    return; // hồ sơ hỏng/bị sửa: không kiểm trên số liệu không biết được
                }
            }
            var result = SmValidation.Validate(part, level, L, profile);
            CultureInfo ci = CultureInfo.CurrentCulture;
            SmGh.Messages(this, result.Issues.Where(i => i.Severity >= SmSeverity.Warning), 6);
            // Issues are sorted by highest severity first, then by ordinal code. For example, two
            // warnings coded B2 and A1 come out as A1 then B2, after any higher-severity issues.
            var ordered = result.Issues
                .OrderByDescending(i => i.Severity)
                .ThenBy(i => i.Code, StringComparer.Ordinal)
                .ToList();
            DA.SetData(0, result.Valid);
            DA.SetData(1, result.Status);
            DA.SetDataList(2, ordered.Select(i => i.Line(ci)));
            DA.SetDataList(3, ordered.Select(i => i.Code));
            // Only valid locations are kept, so this list can be shorter than Issues, and its
            // entries then no longer line up index for index.
            DA.SetDataList(4, ordered.Where(i => i.Location.IsValid).Select(i => i.Location));
            DA.SetData(5, result.Report);
            // The part is duplicated so the input part is not modified, and the copy receives its
            // own duplicate of the limits.
            var p = part.Duplicate();
            p.Limits = L.Duplicate(); // qua SM DXF, DXF sẽ kiểm lại đúng các ngưỡng này
            DA.SetData(6, new SmPartGoo(p));
            // The canvas message shows the status followed by the level name.
            Message = result.Status + " · " + SmIssueMatrix.LevelName(level);
        }

        public override Guid ComponentGuid => new Guid("2A6D9F14-8B3C-4E75-9C1D-6E0F4A8B2C93");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// The component is obsolete and hidden, and ReplacedBy names its successor.
        /// </summary>
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Validate";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmValidateComponent");
    }
}
