/*
 * Collects sheet-metal parts and export options in Grasshopper, checks the check level and arc
 * tolerance, and loads a workshop profile only when it is needed. It then hands everything to
 * SmExporter.Run, which returns one item per exported part. Those items become parallel output
 * lists (DXF path, status line, geometry hash) and a batch report. Folder problems, failed items
 * and severity ≥ 2 issues are raised as runtime messages. With Export false, the same Run call
 * still produces paths and statuses, so the component acts as a preview. The component is hidden
 * and obsolete.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Kernel = ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>
    /// Xuất DXF R12 sản xuất (mm) + JSON đi kèm cho từng chi tiết. Cấp kiểm, chấp nhận cảnh báo và
    /// cho renvabex đè quyết định chi tiết nào được renvabex; Export = False chỉ xem trước tên file và trạng thái.
    /// Hồ sơ vật liệu/công nghệ: <b>Profile</b> — đường dẫn hồ sơ JSON; chỉ nạp khi có chi tiết
    /// có vật liệu và đường gập. Đã thay bằng Export DXF.</summary>
    public class SmDxfComponent : LicensedGHComponent
    {
        public SmDxfComponent() : base("SM DXF", "SMDXF",
                "Xuất DXF R12 sản xuất (mm) + JSON đi kèm: {PartId}_REV-{Rev}.dxf/.json. Layer theo vai trò (SM_OUTER, SM_HOLE,\n" +
                "SM_BEND_UP/DOWN…), cung giữ là cung, curve tự do thay bằng cung tiếp tuyến trong dung sai. Kiểm trước khi renvabex,\n" +
                "đọc lại file sau khi renvabex. Export = False: chỉ xem trước tên file và trạng thái.",
                 "ObnoRix", "Legacy")
        {
        }

        /// <summary>
        /// SolveLicensedInstance reads inputs by position 0–11, and pManager[8] below assumes
        /// Profile is ninth, so any reordering here must be mirrored in both places.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new SmPartParam(), "Parts", "P", "Các chi tiết từ SM Part (một chi tiết hỏng không dừng cả lô).",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Folder", "F", "Thư mục xuất (đường dẫn tuyệt đối). Tạo mới nếu chưa có.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter("Level", "L",
                "Cấp kiểm: 0 Design · 1 Prototype · 2 Production · 3 Release. Càng cao, quy tắc công nghệ và nguồn gốc dữ liệu càng bị nâng mức "
                + "(Production: lỗ sát mép = ERROR, chặn xuất).",
                GH_ParamAccess.item, (int)Kernel.SmCheckLevel.Production);
            // Targets the most recently added parameter, so it must stay directly after the Level
            // input is added.
            SmGh.Named(pManager[pManager.ParamCount - 1],
                "Design", "Prototype", "Production", "Release");
            pManager.AddBooleanParameter("Accept warnings", "AW",
                "True = đã xem và chấp nhận các WARNING (renvabex vào JSON). False = cảnh báo cũng chặn xuất.",
                GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Overwrite", "OW",
                "True = cho renvabex đè file cùng tên đã có nội dung khác. Mặc định chặn (DXF-007).",
                GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Bend text", "BT", "Chữ 'B01 90°UP R3' cạnh đường gập, trên chính layer gập.",
                GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Part mark", "PM", "Chữ Part ID + revision trên layer SM_MARK (không cắt).",
                GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Arc tolerance", "Tol", "Sai lệch tối đa khi thay curve tự do bằng cung/đoạn (mm).",
                GH_ParamAccess.item, 0.01);
            pManager.AddTextParameter("Profile", "Prof",
                "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). Trống = tìm mặc định: biến "
                + "ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; không có file nào thì "
                + "dùng bộ MẪU chưa kiểm (có cảnh báo). Dùng cho kiểm bán kính tối thiểu.",
                GH_ParamAccess.item);
            pManager.AddBooleanParameter("Export", "E", "True = renvabex file. File đã có giống từng byte thì bỏ qua (KHÔNG ĐỔI).",
                GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Bend regions", "BR",
                "Hai đường tiếp tuyến của vùng gập trên layer SM_BEND_ZONE (không cắt, không vào băm hình).",
                GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Bounding box", "BB",
                "Khung bao nhỏ nhất (theo vân nếu chi tiết có Grain) trên layer SM_BBOX (không cắt, không vào băm hình).",
                GH_ParamAccess.item, false);
            // Only Profile is optional, and it has no default, so when it is unconnected
            // profilePath stays empty when it reaches SmProfiles.Load.
            pManager[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // All three lists come from the same items sequence, so entry n of Files, Status and
            // Hash describes the same part.
            pManager.AddTextParameter("Files", "Fi", "Đường dẫn DXF (đã renvabex hoặc sẽ renvabex), cùng thứ tự Parts.", GH_ParamAccess.list);
            pManager.AddTextParameter("Status", "S",
                "SẴN SÀNG · ĐÃ XUẤT · KHÔNG ĐỔI · BỊ CHẶN · LỖI — từng chi tiết.", GH_ParamAccess.list);
            pManager.AddTextParameter("Hash", "H", "Băm hình từng chi tiết (renvabex vào JSON).", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tổng kết lô và mọi phát hiện chặn xuất.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // Locals start at the same values as the input defaults, so a GetData call that leaves
            // a variable untouched keeps the documented default.
            var parts = new List<SmPartGoo>();
            string folder = string.Empty;
            string profilePath = string.Empty;
            int level = (int)Kernel.SmCheckLevel.Production;
            bool acceptWarnings = false, overwrite = false;
            bool bendText = true, partMark = false, exportNow = false;
            double arcTol = 0.01;
            DA.GetDataList(0, parts);
            DA.GetData(1, ref folder);
            DA.GetData(2, ref level);
            DA.GetData(3, ref acceptWarnings);
            DA.GetData(4, ref overwrite);
            DA.GetData(5, ref bendText);
            DA.GetData(6, ref partMark);
            DA.GetData(7, ref arcTol);
            DA.GetData(8, ref profilePath);
            DA.GetData(9, ref exportNow);
            bool bendRegions = false, boundingBox = false;
            // Bend regions and Bounding box sit at indices 10 and 11, after Export, matching their
            // registration order.
            DA.GetData(10, ref bendRegions);
            DA.GetData(11, ref boundingBox);
            // A false result ends the solve before any output is set.
            if (!SmGh.Level(this, level, out Kernel.SmCheckLevel checkLevel)) return;
            // The negated inclusive test also rejects NaN, because every comparison with NaN is
            // false. For example, 0.00005 fails and 1.0 passes.
            if (!(arcTol >= 0.0001 && arcTol <= 1.0))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Arc tolerance phải trong [0,0001; 1] mm.");
                return;
            }
            List<Kernel.SmPart> designs = SmGh.Parts(parts);
            if (designs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có chi tiết hợp lệ (nối output Part của SM Part).");
                return;
            }
            Kernel.SmProfileHandle profileHandle = null;
            // Profile loading is skipped unless some part has both a material and at least one
            // bend; otherwise a null handle goes to Run. A load failure reports pe as an error and
            // stops the whole batch.
            if (designs.Any(p => p.Material != null && p.Pattern.Bends.Count > 0))
            {
                profileHandle = Kernel.SmProfiles.Load(profilePath, out string pe);
                if (profileHandle == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, pe); return; }
            }
            var settings = new Kernel.SmDxfSettings
            {
                ArcToleranceMm = arcTol,
                BendText = bendText,
                PartMark = partMark,
                BendZones = bendRegions,
                BoundingBox = boundingBox
            };
            // exportNow is passed to Run rather than branching here, so preview and real export
            // share one path; a null folder becomes an empty string.
            var items = Kernel.SmExporter.Run(designs, folder ?? string.Empty, exportNow, checkLevel,
                acceptWarnings, overwrite, settings, new Kernel.SmLimits(),
                profileHandle, SmGh.Generator);
            var culture = CultureInfo.CurrentCulture;
            // An empty string means no folder problem. The same text is an error when writing and
            // only a warning in preview.
            string folderError = Kernel.SmExporter.FolderError(folder ?? string.Empty, out _);
            if (folderError.Length > 0)
                AddRuntimeMessage(exportNow ? GH_RuntimeMessageLevel.Error : GH_RuntimeMessageLevel.Warning, folderError);
            SmGh.Messages(this, items.SelectMany(i => i.Issues).Where(i => (int)i.Severity >= 2), 6);
            // Failed items whose Message equals the folder error are skipped, because that message
            // was already raised once above; otherwise a bad folder would repeat it for every
            // part.
            foreach (Kernel.SmExportItem i in items.Where(i =>
                     i.Status == Kernel.SmExportStatus.Failed && i.Message != folderError))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, i.Line);
            var report = new StringBuilder();
            // Example: five parts with three exported, one blocked and one failed give "5 chi tiết
            // … 3 đã xuất, 0 không đổi, 0 sẵn sàng, 1 bị chặn, 1 lỗi".
            report.AppendLine(string.Format(culture,
                "{0} chi tiết · cấp kiểm {1} · {2}: {3} đã xuất, {4} không đổi, {5} sẵn sàng, {6} bị chặn, {7} lỗi",
                items.Count, Kernel.SmIssueMatrix.LevelName(checkLevel),
                exportNow ? "RENVABEX FILE" : "XEM TRƯỚC (Export = False)",
                items.Count(i => i.Status == Kernel.SmExportStatus.Exported),
                items.Count(i => i.Status == Kernel.SmExportStatus.Unchanged),
                items.Count(i => i.Status == Kernel.SmExportStatus.Ready),
                items.Count(i => i.Status == Kernel.SmExportStatus.Blocked),
                items.Count(i => i.Status == Kernel.SmExportStatus.Failed)));
            report.AppendLine("DXF R12 (AC1009), mm, gốc góc dưới-trái; kerf KHÔNG bù (việc của CAM). UP = cánh quay về +Z của DXF.");
            foreach (Kernel.SmExportItem item in items)
            {
                report.AppendLine(item.Line);
                // Under each item line, only issues with severity ≥ 2 are listed, indented four
                // spaces.
                foreach (Kernel.SmIssue issue in item.Issues.Where(i => (int)i.Severity >= 2))
                    report.AppendLine("    " + issue.Line(culture));
            }
            DA.SetDataList(0, items.Select(i => i.DxfPath));
            DA.SetDataList(1, items.Select(i => i.Line));
            DA.SetDataList(2, items.Select(i => i.GeometryHash));
            // TrimEnd removes the newline left by the last AppendLine.
            DA.SetData(3, report.ToString().TrimEnd());
            // The export badge counts only exported and blocked items; unchanged and failed parts
            // do not appear in it, e.g. "3 xuất · 1 chặn".
            Message = exportNow
                ? items.Count(i => i.Status == Kernel.SmExportStatus.Exported) + " xuất · "
                  + items.Count(i => i.Status == Kernel.SmExportStatus.Blocked) + " chặn"
                : "xem trước";
        }

        /// <summary>
        /// Saved Grasshopper definitions locate the component by this Guid, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9E5B2C71-1F4A-4D38-B6C0-8D3E7A1F5C26");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        /// <summary>
        /// Obsolete, hidden exposure and ReplacedBy together keep old definitions loading while
        /// steering users to Export DXF.
        /// </summary>
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Export DXF";
        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmDxfComponent");
    }
}
