/*
 * Reads a batch of sheet-metal parts and export options from the Grasshopper inputs, checks the
 * level and arc tolerance, and passes everything to SmExporter.Run, which returns one result item
 * per part. A workshop profile is loaded only when some part has both a material and bends, and a
 * failed load stops the solve before anything is exported. The item list then becomes four
 * outputs: DXF paths, status lines and geometry hashes, all three in the same part order, plus one
 * batch report. Runtime messages are raised for a folder problem, for issues of Error severity or
 * worse and for failed items, and the folder message is not repeated for each part.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign;

/// <summary>
/// SM DXF: xuất DXF R12 đúng ITool.SheetMetal.V1 (layer theo vai trò, cung giữ là cung, mm, gốc góc dưới-trái)
/// + JSON đi kèm. Hai chế độ: Export=False chỉ xem trước (tên file, trạng thái, băm hình, báo lỗi); Export=True renvabex file,
/// file đã có giống từng byte thì bỏ qua (KHÔNG ĐỔI), khác thì không renvabex đè khi chưa bật Overwrite, renvabex xong ĐỌC LẠI kiểm tra.
/// Xuất từng chi tiết một; một chi tiết hỏng không dừng cả lô.
/// </summary>
public class SmDxfComponent : LicensedGHComponent
{
    public SmDxfComponent() : base("SM DXF", "SMDXF",
        "Xuất DXF R12 sản xuất (mm) + JSON đi kèm: {PartId}_REV-{Rev}.dxf/.json. Layer theo vai trò (SM_OUTER, SM_HOLE,\nSM_BEND_UP/DOWN…), cung giữ là cung, curve tự do thay bằng cung tiếp tuyến trong dung sai. Kiểm trước khi renvabex,\nđọc lại file sau khi renvabex. Export = False: chỉ xem trước tên file và trạng thái.",
        "ObnoRix", "SheetMetal")
    { }
    /// <summary>
    /// Grasshopper matches saved component instances to this class through this GUID, so changing
    /// it breaks existing definitions that contain the component.
    /// </summary>
    public override Guid ComponentGuid => new("9E5B2C71-1F4A-4D38-B6C0-8D3E7A1F5C26");
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    protected override Bitmap? Icon => Helps.Helpers.BitmapFromResource("Icons/SmDxfComponent");

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new SmPartParam(), "Parts", "P", "Các chi tiết từ SM Part (một chi tiết hỏng không dừng cả lô).", GH_ParamAccess.list);
        pManager.AddTextParameter("Folder", "F", "Thư mục xuất (đường dẫn tuyệt đối). Tạo mới nếu chưa có.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Level", "L", "Cấp kiểm: 0 Design · 1 Prototype · 2 Production · 3 Release. Càng cao, quy tắc công nghệ và nguồn gốc dữ liệu càng bị nâng mức (Production: lỗ sát mép = ERROR, chặn xuất).", GH_ParamAccess.item, 2);
        // Attaches the level names to the parameter just added through ParamCount - 1, so it must
        // stay directly after the AddIntegerParameter call for Level.
        SmGh.Named(pManager[pManager.ParamCount - 1], "Design", "Prototype", "Production", "Release");
        pManager.AddBooleanParameter("Accept warnings", "AW", "True = đã xem và chấp nhận các WARNING (renvabex vào JSON). False = cảnh báo cũng chặn xuất.", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Overwrite", "OW", "True = cho renvabex đè file cùng tên đã có nội dung khác. Mặc định chặn (DXF-007).", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Bend text", "BT", "Chữ 'B01 90°UP R3' cạnh đường gập, trên chính layer gập.", GH_ParamAccess.item, true);
        pManager.AddBooleanParameter("Part mark", "PM", "Chữ Part ID + revision trên layer SM_MARK (không cắt).", GH_ParamAccess.item, false);
        pManager.AddNumberParameter("Arc tolerance", "Tol", "Sai lệch tối đa khi thay curve tự do bằng cung/đoạn (mm).", GH_ParamAccess.item, 0.01);
        pManager.AddTextParameter("Profile", "Prof", "Đường dẫn hồ sơ xưởng JSON (ToolCore schema 1.2, dùng chung với ITool/JaldaTec). Trống = tìm mặc định: biến ITOOL_SHEET_METAL_PROFILE → %LocalAppData%\\ITool\\sheetmetal → cạnh Rhino; không có file nào thì dùng bộ MẪU chưa kiểm (có cảnh báo). Dùng cho kiểm bán kính tối thiểu.", GH_ParamAccess.item);
        pManager.AddBooleanParameter("Export", "E", "True = renvabex file. File đã có giống từng byte thì bỏ qua (KHÔNG ĐỔI).", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Bend regions", "BR", "Hai đường tiếp tuyến của vùng gập trên layer SM_BEND_ZONE (không cắt, không vào băm hình).", GH_ParamAccess.item, false);
        pManager.AddBooleanParameter("Bounding box", "BB", "Khung bao nhỏ nhất (theo vân nếu chi tiết có Grain) trên layer SM_BBOX (không cắt, không vào băm hình).", GH_ParamAccess.item, false);
        // Index 8 is the Profile input; inserting an input earlier would move this flag and every
        // positional GetData/SetData index in the solve.
        pManager[8].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Files", "Fi", "Đường dẫn DXF (đã renvabex hoặc sẽ renvabex), cùng thứ tự Parts.", GH_ParamAccess.list);
        pManager.AddTextParameter("Status", "S", "SẴN SÀNG · ĐÃ XUẤT · KHÔNG ĐỔI · BỊ CHẶN · LỖI — từng chi tiết.", GH_ParamAccess.list);
        pManager.AddTextParameter("Hash", "H", "Băm hình từng chi tiết (renvabex vào JSON).", GH_ParamAccess.list);
        pManager.AddTextParameter("Report", "R", "Tổng kết lô và mọi phát hiện chặn xuất.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        List<SmPartGoo> goos = new();
        string folder = "";
        string profilePath = "";
        int accRaw = 2;
        // These starting values match the parameter defaults (Level 2, Bend text true, the rest
        // false, tolerance 0.01) and stay in place when no data arrives.
        bool acceptWarnings = false, overwrite = false, bendText = true, partMark = false, export = false, bendZones = false, boundingBox = false;
        double tol = 0.01;
        DA.GetDataList(0, goos);
        DA.GetData(1, ref folder);
        DA.GetData(2, ref accRaw);
        DA.GetData(3, ref acceptWarnings);
        DA.GetData(4, ref overwrite);
        DA.GetData(5, ref bendText);
        DA.GetData(6, ref partMark);
        DA.GetData(7, ref tol);
        // An unconnected Profile leaves profilePath as "", and that empty string is what
        // SmProfiles.Load receives.
        DA.GetData(8, ref profilePath);   // Optional → trống được
        DA.GetData(9, ref export);
        // The result of GetData is checked so that both optional-looking flags are explicitly
        // false whenever no value is delivered.
        if (!DA.GetData(10, ref bendZones)) bendZones = false;
        if (!DA.GetData(11, ref boundingBox)) boundingBox = false;
        // SmGh.Level turns the raw integer into a level; when it returns false the solve stops
        // with no outputs set.
        if (!SmGh.Level(this, accRaw, out var acc)) return;
        // The negated range test also rejects NaN, because every comparison with NaN is false; for
        // example 0.00005 is rejected while 0.01 and 1.0 pass.
        if (!(tol >= 0.0001 && tol <= 1.0)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Arc tolerance phải trong [0,0001; 1] mm."); return; }
        var parts = SmGh.Parts(goos);
        // With no usable parts the component gives only a Warning and leaves all four outputs
        // empty.
        if (parts.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có chi tiết hợp lệ (nối output Part của SM Part)."); return; }

        SmProfileHandle? handle = null;
        // The profile is loaded only for parts that have a material and at least one bend;
        // otherwise handle stays null and null is passed on to Run.
        if (parts.Any(p => p.Material != null && p.Pattern.Bends.Count > 0))
        {
            handle = SmProfiles.Load(profilePath, out string profileNote);
            if (handle is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, profileNote); return; }
        }
        SmDxfSettings settings = new() { ArcToleranceMm = tol, BendText = bendText, PartMark = partMark,
            BendZones = bendZones, BoundingBox = boundingBox };
        // The single Run call covers both modes, and the export flag decides between them; a null
        // folder is passed as "".
        var items = SmExporter.Run(parts, folder ?? "", export, acc, acceptWarnings, overwrite,
            settings, new SmLimits(), handle, SmGh.Generator);
        var culture = CultureInfo.CurrentCulture;

        // The folder is checked again here only to get its error text, which is empty when the
        // folder is fine; the out value is discarded.
        string folderError = SmExporter.FolderError(folder ?? "", out _);
        if (folderError.Length > 0)
            AddRuntimeMessage(export ? GH_RuntimeMessageLevel.Error : GH_RuntimeMessageLevel.Warning, folderError);
        SmGh.Messages(this, items.SelectMany(i => i.Issues).Where(i => i.Severity >= SmSeverity.Error), 6);
        // Failed items whose message equals the folder error are skipped, so one bad folder is not
        // reported once per part.
        foreach (var i in items.Where(i => i.Status == SmExportStatus.Failed && i.Message != folderError))
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, i.Line);

        var r = new StringBuilder();
        // The counts come from CountOf. For example, with 3 items of which 2 are Exported and 1 is
        // Blocked, the line ends "2 đã xuất, 0 không đổi, 0 sẵn sàng, 1 bị chặn, 0 lỗi".
        r.AppendLine(string.Format(culture, "{0} chi tiết · cấp kiểm {1} · {2}: {3} đã xuất, {4} không đổi, {5} sẵn sàng, {6} bị chặn, {7} lỗi",
            items.Count, SmIssueMatrix.LevelName(acc), export ? "RENVABEX FILE" : "XEM TRƯỚC (Export = False)",
            CountOf(SmExportStatus.Exported), CountOf(SmExportStatus.Unchanged), CountOf(SmExportStatus.Ready), CountOf(SmExportStatus.Blocked), CountOf(SmExportStatus.Failed)));
        r.AppendLine("DXF R12 (AC1009), mm, gốc góc dưới-trái; kerf KHÔNG bù (việc của CAM). UP = cánh quay về +Z của DXF.");
        foreach (var item in items)
        {
            r.AppendLine(item.Line);
            // Under each item's status line, only issues of Error severity or worse are listed,
            // indented by four spaces.
            foreach (var c in item.Issues.Where(i => i.Severity >= SmSeverity.Error)) r.AppendLine("    " + c.Line(culture));
        }

        // Each list follows the order of items, so index i in the Files, Status and Hash outputs
        // always refers to the same part.
        DA.SetDataList(0, items.Select(i => i.DxfPath));
        DA.SetDataList(1, items.Select(i => i.Line));
        DA.SetDataList(2, items.Select(i => i.GeometryHash));
        // TrimEnd removes the trailing newline left by the last AppendLine.
        DA.SetData(3, r.ToString().TrimEnd());
        // After an export the component caption shows the exported and blocked counts; in preview
        // it shows only a fixed label.
        Message = export ? $"{CountOf(SmExportStatus.Exported)} xuất · {CountOf(SmExportStatus.Blocked)} chặn" : "xem trước";

        // This local function is declared after its first use, which C# allows, and it recounts
        // items on every call.
        int CountOf(SmExportStatus s) => items.Count(i => i.Status == s);
    }
}
