/*
 * Builds a cut list from sheet-metal parts. SmBom.Build turns the parts into rows and issues,
 * SmBom.ToCsv renders those rows as CSV, and a text report totals quantity and weight per material
 * and thickness. When Write is true and the path is an absolute .csv path, the CSV is written as
 * UTF-8 with a byte-order mark. The write is skipped if the file already holds exactly the same
 * bytes. Every list output is projected from the same row list, so index i refers to the same row
 * in each one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;
using BelbeVan.Helps;
using BelbeVan.Utils.MetalDesign;

namespace BelbeVan.GH.MetalDesign;

/// <summary>
/// BOM cho nhà xưởng: từ danh sách chi tiết ra một bảng hàng trên mỗi dòng
/// (Part ID, vật liệu, bề dày, số lượng, kích thước phôi, khối lượng, số lần
/// gập, tên file DXF, băm hình) và xuất CSV. Gộp chi tiết trùng mã. Báo tổng
/// theo vật liệu/bề dày vì ở xưởng sắp theo đó để cắt.
/// </summary>
public class SmBomComponent : LicensedGHComponent
{
    public SmBomComponent()
        : base("SM BOM", "SMBOM",
               "Bảng BOM / cut list từ các chi tiết tôn: Part ID, revision, vật liệu, bề dày, số lượng, kích thước phôi,\n" +
               "khối lượng, bề mặt, số chỗ gập, tên file DXF, băm hình. Sắp theo vật liệu → bề dày để thành nhóm cắt.\n" +
               "Gộp chi tiết trùng Part ID cùng hình; trùng Part ID khác hình là lỗi BOM-001.",
               "ObnoRix", "SheetMetal")
    { }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new SmPartParam(), "Parts", "P", "Các chi tiết từ SM Part.", GH_ParamAccess.list);
        pManager.AddTextParameter("CSV path", "Csv", "File .csv để renvabex (đường dẫn tuyệt đối). Bỏ trống = chỉ xuất bảng.", GH_ParamAccess.item);
        pManager.AddBooleanParameter("Write", "W", "True = renvabex file CSV (UTF-8 có BOM để Excel đọc đúng tiếng Việt). File giống từng byte thì bỏ qua.", GH_ParamAccess.item, false);
        // Only the CSV path is optional; with Write left false the path is never read.
        pManager[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddTextParameter("Part ID", "ID", "Mã chi tiết từng dòng.", GH_ParamAccess.list);
        pManager.AddTextParameter("Material", "M", "Vật liệu từng dòng.", GH_ParamAccess.list);
        pManager.AddNumberParameter("Thickness", "T", "Bề dày (mm).", GH_ParamAccess.list);
        pManager.AddIntegerParameter("Quantity", "Q", "Số lượng (đã gộp).", GH_ParamAccess.list);
        pManager.AddNumberParameter("Weight", "W", "Khối lượng cả dòng (kg) = khối lượng một chi tiết × số lượng.", GH_ParamAccess.list);
        pManager.AddTextParameter("Size", "Sz", "Khung phôi 'rộng × cao' (mm).", GH_ParamAccess.list);
        pManager.AddTextParameter("CSV", "C", "Nội dung CSV.", GH_ParamAccess.item);
        pManager.AddTextParameter("Report", "R", "Tổng khối lượng theo vật liệu/bề dày và các lỗi BOM.", GH_ParamAccess.item);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        var goos = new List<SmPartGoo>();
        var path = "";
        var write = false;
        DA.GetDataList(0, goos);
        DA.GetData(1, ref path);
        DA.GetData(2, ref write);

        // SmGh.Parts converts the goo list; an empty result stops the solve with a warning and no
        // outputs.
        var parts = SmGh.Parts(goos);
        if (parts.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                "Chưa có chi tiết hợp lệ (nối output Part của SM Part).");
            return;
        }

        // Build uses default DXF settings, and its issues go both to runtime messages and, further
        // down, to the report text.
        var rows = SmBom.Build(parts, new SmDxfSettings(), out var issues);
        SmGh.Messages(this, issues, 6);

        var csv = SmBom.ToCsv(rows);
        var ci = CultureInfo.CurrentCulture;
        var report = new StringBuilder();
        // The header counts rows, then total parts as the sum of merged quantities, e.g. 3 rows
        // with quantities 2, 5, 1 give "3 dòng · 8 chi tiết".
        report.AppendLine($"{rows.Count} dòng · {rows.Sum(r => r.Quantity)} chi tiết");
        // Groups by the exact (material, thickness) pair, so 2.0 and 2.0000001 form separate
        // groups; groups appear in order of first occurrence in rows.
        foreach (var group in rows.GroupBy(r => (r.MaterialId, r.ThicknessMm)))
        {
            // Non-finite row weights are left out of the sum so one bad row doesn't turn the whole
            // group total into NaN; the group is then flagged as missing some weights.
            var kg = group.Where(r => double.IsFinite(r.WeightTotalKg)).Sum(r => r.WeightTotalKg);
            // The current culture formats the numbers, so the decimal separator may be a comma; an
            // empty material ID is shown as "?".
            report.AppendLine(string.Format(ci,
                "  {0} t{1:0.##}: {2} chi tiết · {3:0.###} kg{4}",
                group.Key.MaterialId.Length > 0 ? group.Key.MaterialId : "?",
                group.Key.ThicknessMm,
                group.Sum(r => r.Quantity),
                kg,
                group.Any(r => !double.IsFinite(r.WeightTotalKg)) ? " (thiếu khối lượng một số dòng)" : ""));
        }
        foreach (var issue in issues) report.AppendLine(issue.Line(ci));

        if (write)
        {
            // Whitespace is trimmed first, then surrounding double quotes, so a quoted pasted path
            // is accepted.
            var trimmed = (path ?? "").Trim().Trim('"');
            // The path must be fully qualified and end in .csv, in any letter case; otherwise an
            // error is raised and nothing is written.
            if (trimmed.Length == 0 || !Path.IsPathFullyQualified(trimmed)
                || !string.Equals(Path.GetExtension(trimmed), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "CSV path phải là đường dẫn tuyệt đối tới file .csv.");
            }
            else
            {
                try
                {
                    // The UTF-8 preamble is prepended by hand, because Encoding.UTF8.GetBytes
                    // never emits it.
                    var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
                    // An identical existing file is left untouched, so its timestamp does not
                    // change on every recompute.
                    if (File.Exists(trimmed) && File.ReadAllBytes(trimmed).AsSpan().SequenceEqual(bytes))
                        report.AppendLine($"CSV không đổi: {trimmed}");
                    else
                    {
                        var dir = Path.GetDirectoryName(trimmed);
                        // Creates any missing parent folders before writing.
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        File.WriteAllBytes(trimmed, bytes);
                        report.AppendLine($"Đã renvabex CSV: {trimmed}");
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or ArgumentException or NotSupportedException)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Không renvabex được CSV: {ex.Message}");
                }
            }
        }

        // Row outputs are set even when writing failed, so the table is still available.
        DA.SetDataList(0, rows.Select(r => r.PartId));
        DA.SetDataList(1, rows.Select(r => r.MaterialId));
        DA.SetDataList(2, rows.Select(r => r.ThicknessMm));
        DA.SetDataList(3, rows.Select(r => r.Quantity));
        DA.SetDataList(4, rows.Select(r => r.WeightTotalKg));
        // Size text uses the current culture with up to two decimals, e.g. 120.5 and 80 give
        // "120.5 × 80".
        DA.SetDataList(5, rows.Select(r =>
            $"{r.WidthMm.ToString("0.##", ci)} × {r.HeightMm.ToString("0.##", ci)}"));
        DA.SetData(6, csv);
        DA.SetData(7, report.ToString().TrimEnd());

        Message = $"{rows.Count} dòng";
    }

    public override Guid ComponentGuid => new("4C8A6E13-7D2B-4F90-A5E1-3B9C0D7F6A48");
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmBomComponent");
}
