/*
 * Turns a list of sheet-metal parts into BOM rows through SmBom.Build. It renders those rows as
 * CSV text and builds a report with per-material/thickness totals plus the build issues. When
 * Write is true and the path is valid, it can also write the CSV to disk. The per-row outputs are
 * parallel lists taken from the same rows list, so index i refers to the same row in every list.
 * File writing happens before the outputs are set, so a failed write still leaves the table and
 * CSV on the node.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>
    /// Bảng BOM / cut list tôn (một dòng = Part ID + revision + vật liệu + bề dày +
    /// số lượng + kích thước phôi + khối lượng + diện tích + số gập +
    /// tham chiếu DXF + băm hình).
    ///
    /// Trùng Part ID cùng hình thì gộp; trùng Part ID khác hình là lỗi BOM-001.
    /// Sắp theo vật liệu → bề dày để thành nhóm cắt.
    /// </summary>
    public class SmBomComponent : LicensedGHComponent
    {
        public SmBomComponent()
            : base(
                "SM BOM",
                "SMBOM",
                "Bảng BOM / cut list từ các chi tiết tôn: Part ID, revision, vật liệu, bề dày, số lượng, kích thước phôi,\n" +
                "khối lượng, bề mặt, số chỗ gập, tên file DXF, băm hình. Sắp theo vật liệu → bề dày để thành nhóm cắt.\n" +
                "Gộp chi tiết trùng Part ID cùng hình; trùng Part ID khác hình là lỗi BOM-001.",
                "ObnoRix",
                "Legacy")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // List access: all parts are gathered in one solve so duplicates across the whole list
            // can be merged by SmBom.Build.
            pManager.AddParameter(new SmPartParam(), "Parts", "P", "Các chi tiết từ SM Part.", GH_ParamAccess.list);
            pManager.AddTextParameter("CSV path", "Csv", "File .csv để renvabex (đường dẫn tuyệt đối). Bỏ trống = chỉ xuất bảng.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Write", "W", "True = renvabex file CSV (UTF-8 có BOM để Excel đọc đúng tiếng Việt). File giống từng byte thì bỏ qua.", GH_ParamAccess.item, false);
            // Only CSV path is optional; Write defaults to false, so nothing is written unless
            // asked.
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
            List<SmPartGoo> wrapped = new List<SmPartGoo>();
            string path = "";
            bool write = false;
            DA.GetDataList(0, wrapped);
            DA.GetData(1, ref path);
            DA.GetData(2, ref write);

            // Converts the wrapped goo to parts; if none survive, the solve stops with a warning
            // and every output stays empty.
            List<SmPart> parts = SmGh.Parts(wrapped);
            if (parts.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có chi tiết hợp lệ (nối output Part của SM Part).");
                return;
            }

            // A fresh default SmDxfSettings is used for each solve; issues come back through the
            // out list rather than as exceptions.
            List<SmBomRow> rows = SmBom.Build(parts, new SmDxfSettings(), out List<SmIssue> issues);
            SmGh.Messages(this, issues, 6);

            // The CSV is built once and used both for the C output and for the file, so the
            // written file matches the output text apart from the leading BOM.
            string csv = SmBom.ToCsv(rows);

            // Report: tổng khối lượng theo từng nhóm cắt + lỗi.
            var ci = CultureInfo.CurrentCulture;
            var report = new StringBuilder();
            // Row count versus summed quantities. Example: three rows with quantities 2, 1 and 4
            // give "3 dòng · 7 chi tiết".
            report.AppendLine($"{rows.Count} dòng · {rows.Sum(r => r.Quantity)} chi tiết");
            // Groups by an exact (MaterialId, ThicknessMm) tuple, so thicknesses that differ only
            // by floating-point noise land in separate groups. Groups appear in the order of their
            // first row.
            foreach (var g in rows.GroupBy(r => (r.MaterialId, r.ThicknessMm)))
            {
                // Non-finite row weights are left out of the sum and flagged by the suffix below.
                // Example: weights 3.2, NaN and 1.1 give 4.3 kg plus the note.
                double w = g.Where(r => double.IsFinite(r.WeightTotalKg)).Sum(r => r.WeightTotalKg);
                report.AppendLine(
                    $"  {(g.Key.MaterialId.Length > 0 ? g.Key.MaterialId : "?")} t{g.Key.ThicknessMm:0.##}: {g.Sum(r => r.Quantity)} chi tiết · {w:0.###} kg" +
                    (g.Any(r => !double.IsFinite(r.WeightTotalKg)) ? " (thiếu khối lượng một số dòng)" : ""));
            }
            // Issues follow the totals, each formatted with the same culture as the rest of the
            // report.
            foreach (SmIssue issue in issues)
            {
                report.AppendLine(issue.Line(ci));
            }

            // Renvabex file: ByteOrderMark + giống từng byte thì bỏ qua để click-driven
            // re-run không báo CSV mới liên tục.
            if (write)
            {
                // Guards against null, then trims whitespace and surrounding quotes, so a path
                // pasted as "C:\…\bom.csv" is accepted.
                string fullPath = (path ?? "").Trim().Trim('"');
                // Relative paths are rejected instead of being resolved against the process
                // working directory. The extension check ignores case, so .CSV also passes.
                if (fullPath.Length == 0 || !Path.IsPathFullyQualified(fullPath) || !string.Equals(Path.GetExtension(fullPath), ".csv", StringComparison.OrdinalIgnoreCase))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "CSV path phải là đường dẫn tuyệt đối tới file .csv.");
                }
                else
                {
                    try
                    {
                        // Prepends the UTF-8 byte order mark so Excel detects the encoding; the
                        // comparison below includes these bytes.
                        byte[] bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv)).ToArray();
                        // A byte-for-byte match skips the write. Any difference, including a
                        // missing BOM or different line endings in an existing file, causes a
                        // rewrite.
                        if (File.Exists(fullPath) && File.ReadAllBytes(fullPath).AsSpan().SequenceEqual(bytes))
                        {
                            report.AppendLine($"CSV không đổi: {fullPath}");
                        }
                        else
                        {
                            // GetDirectoryName can return null or empty for a root path, so
                            // directory creation is skipped in that case.
                            string? dir = Path.GetDirectoryName(fullPath);
                            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                            File.WriteAllBytes(fullPath, bytes);
                            report.AppendLine($"Đã renvabex CSV: {fullPath}");
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                    {
                        // Only these four exception kinds are turned into a node error; any other
                        // exception propagates out of the solve.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Không renvabex được CSV: {e.Message}");
                    }
                }
            }

            DA.SetDataList(0, rows.Select(r => r.PartId));
            DA.SetDataList(1, rows.Select(r => r.MaterialId));
            DA.SetDataList(2, rows.Select(r => r.ThicknessMm));
            DA.SetDataList(3, rows.Select(r => r.Quantity));
            DA.SetDataList(4, rows.Select(r => r.WeightTotalKg));
            // Width and height are formatted with the current culture. Example: 120.5 × 80 prints
            // as "120.5 × 80", or "120,5 × 80" under a comma-decimal culture.
            DA.SetDataList(5, rows.Select(r => $"{r.WidthMm.ToString("0.##", ci)} × {r.HeightMm.ToString("0.##", ci)}"));
            DA.SetData(6, csv);
            // TrimEnd drops the newline left by the last AppendLine.
            DA.SetData(7, report.ToString().TrimEnd());
            Message = $"{rows.Count} dòng";
        }

        /// <summary>
        /// Saved definitions find this component by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4C8A6E13-7D2B-4F90-A5E1-3B9C0D7F6A48");
        public override GH_Exposure Exposure => GH_Exposure.hidden;
        public override bool Obsolete => true;
        protected override string ReplacedBy => "Cut List";

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/SmBomComponent");
    }
}
