/*
 * Turns sheet-metal parts into DXF files plus JSON sidecar files inside one absolute folder. Run
 * validates each part, checks warning acceptance and the Part ID, builds DXF geometry and names
 * the pair of files, then settles duplicate PartId+revision rows by geometry hash before anything
 * touches disk. WriteOne writes the DXF to a hidden temp file, reads it back and compares it, and
 * moves it over the target before doing the same for the JSON. SmExportItem carries status, paths,
 * hash and issues through all these steps. SmBuiltBend and SmBuildResult hold the output of
 * building one bent solid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Rhino.Geometry;

namespace ObnoRix.Utils.MetalDesign
{
    // Export DXF/sidecar. Renvabex tạm + xác minh + rename nguyên tử.
    // Tên file: PartId + _REV-<rev>.
    public sealed class SmExportItem
    {
        public SmExportStatus Status;
        public string PartId = "";
        public string Revision = "";
        public string DxfPath = "";
        public string JsonPath = "";
        public string GeometryHash = "";
        public string Message = "";
        public SmValidationResult Validation;
        /// <summary>
        /// Build and Part are filled by Run and read by WriteOne. Build is set only when
        /// SmDxf.Build returned no error.
        /// </summary>
        internal SmDxfBuild Build;
        internal SmPart Part;
        public List<SmIssue> Issues = new List<SmIssue>();
        public string StatusText
        {
            get
            {
                // Any value not listed, Failed included, falls to the default error text.
                switch (Status)
                {
                    case SmExportStatus.Ready: return "SẴN SÀNG";
                    case SmExportStatus.Exported: return "ĐÃ XUẤT";
                    case SmExportStatus.Unchanged: return "KHÔNG ĐỔI";
                    case SmExportStatus.Blocked: return "BỊ CHẶN";
                    default: return "LỖI";
                }
            }
        }
        public string Line
        {
            get
            {
                // For example, PartId "P1", Revision "A", status Exported, an empty Message and
                // DxfPath "C:\out\P1_REV-A.dxf" give "P1 REV-A · ĐÃ XUẤT · P1_REV-A.dxf".
                return (PartId.Length > 0 ? PartId : "(chưa có Part ID)")
                    + (Revision.Length > 0 ? " REV-" + Revision : "")
                    + " · " + StatusText
                    + (Message.Length > 0 ? " · " + Message : "")
                    + (DxfPath.Length > 0 ? " · " + Path.GetFileName(DxfPath) : "");
            }
        }
    }

    public static class SmExporter
    {
        // Cùng PartId+revision MÀ KHÁC hình → bị chặn (BOM-001).
        // Cùng PartId+revision VÀ cùng hình → chỉ xuất một, các dòng còn lại quy chiếu về bản đó.

        private static SmIssue Fixed(string code, SmSeverity severity, SmPart part, string message, string action)
        {
            // Issues raised by the exporter itself are tagged with the Fixed rule group and carry
            // the part's PartId.
            return new SmIssue { Code = code, Severity = severity, Group = SmRuleGroup.Fixed, Message = message,
                Action = action, PartId = part.PartId };
        }

        /// <summary>
        /// Only status and message are changed here, so callers that need an issue recorded add it
        /// before calling.
        /// </summary>
        private static void Block(SmExportItem item, string message)
        {
            item.Status = SmExportStatus.Blocked;
            item.Message = message;
        }

        private static void TryDelete(string path)
        {
            // An empty path means no temp file is pending, because WriteOne clears the path after
            // a successful move.
            if (path.Length == 0) return;
            try
            {
                // IO and permission errors are swallowed so cleanup in a finally block cannot
                // replace the item's result.
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Sidecar JSON: material, thickness, grain, BB, area, mass, contours,
        // bends, warnings, units, provenance, version, checksum, layers.
        public static string Sidecar(SmPart part, SmDxfBuild build, string dxfName, SmValidationResult validation,
            bool acceptWarnings, SmDxfSettings settings, SmProfileHandle profile, string generator)
        {
            SmFlatPattern p = part.Pattern;
            using (var ms = new MemoryStream())
            {
                var o = new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
                using (var w = new Utf8JsonWriter(ms, o))
                {
                    // Rounds to 6 decimals and writes null for NaN or infinity, which
                    // Utf8JsonWriter would otherwise reject. For example, 1.23456789 becomes
                    // 1.234568, and a missing material gives NaN density and so "densityKgM3":
                    // null.
                    void Num(string name, double value)
                    {
                        if (double.IsFinite(value)) w.WriteNumber(name, Math.Round(value, 6));
                        else w.WriteNull(name);
                    }
                    w.WriteStartObject();
                    w.WriteString("schema", "obnorix.metaldesign.part/1");
                    w.WriteString("partId", part.PartId);
                    w.WriteString("revision", part.Revision);
                    w.WriteStartObject("material");
                    w.WriteString("id", part.MaterialId);
                    w.WriteString("name", part.Material?.Name ?? "");
                    Num("densityKgM3", part.Material?.DensityKgM3 ?? double.NaN);
                    w.WriteEndObject();
                    Num("thicknessMm", p.ThicknessMm);
                    w.WriteString("units", "mm");
                    w.WriteNumber("quantity", part.Quantity);
                    w.WriteString("finish", part.Finish);
                    // The grain vector is moved into the flat pattern's mm XY frame and unitized,
                    // so only its direction is written. For example, (3,4,0) after the transform
                    // becomes x 0.6, y 0.8. An invalid or zero grain writes null.
                    if (part.Grain.IsValid && !part.Grain.IsZero)
                    {
                        Vector3d g = part.Grain;
                        g.Transform(p.ToMmXY);
                        g.Unitize();
                        w.WriteStartObject("grain");
                        Num("x", g.X);
                        Num("y", g.Y);
                        w.WriteEndObject();
                    }
                    else w.WriteNull("grain");
                    w.WriteStartObject("boundingBox");
                    Num("width", build.Width);
                    Num("height", build.Height);
                    w.WriteEndObject();
                    Num("flatAreaMm2", p.FlatAreaMm2);
                    Num("weightKg", part.WeightKg);
                    w.WriteStartObject("contours");
                    // Each count covers a single role, so a contour with any other role is not
                    // counted anywhere here.
                    w.WriteNumber("outer", p.Contours.Count(c => c.Role == SmContourRole.Outer));
                    w.WriteNumber("holes", p.Contours.Count(c => c.Role == SmContourRole.Hole));
                    w.WriteNumber("slots", p.Contours.Count(c => c.Role == SmContourRole.Slot));
                    w.WriteNumber("cutouts", p.Contours.Count(c => c.Role == SmContourRole.Cutout));
                    w.WriteNumber("forms", p.Contours.Count(c => c.Role == SmContourRole.Form));
                    w.WriteEndObject();
                    SmCutList cl = SmCutList.From(part);
                    w.WriteStartObject("cutList");
                    Num("boundingBoxLengthMm", cl.BoundingBoxLengthMm);
                    Num("boundingBoxWidthMm", cl.BoundingBoxWidthMm);
                    Num("boundingBoxAreaMm2", cl.BoundingBoxAreaMm2);
                    Num("boundingBoxAngleDeg", cl.BoundingBoxAngleDeg);
                    w.WriteBoolean("boundingBoxAlongGrain", cl.GrainAligned);
                    Num("areaBlankMm2", cl.AreaBlankMm2);
                    Num("cuttingLengthOuterMm", cl.CuttingLengthOuterMm);
                    Num("cuttingLengthInnerMm", cl.CuttingLengthInnerMm);
                    w.WriteNumber("cutOuts", cl.CutOuts);
                    w.WriteNumber("bends", cl.Bends);
                    Num("massKg", cl.MassKg);
                    Num("flattenedMassKg", cl.FlattenedMassKg);
                    w.WriteEndObject();
                    w.WriteNumber("bendCount", p.Bends.Count);
                    w.WriteString("bendReference", "UP = cánh quay về +Z của DXF (mặt nhìn thấy); góc là góc gập, 0 = phẳng");
                    w.WriteStartArray("bends");
                    // Bends are sorted by Id with ordinal comparison so the array, and therefore
                    // the bytes, do not depend on input order.
                    foreach (SmBendMark b in p.Bends.OrderBy(b => b.Id, StringComparer.Ordinal))
                    {
                        w.WriteStartObject();
                        w.WriteString("id", b.Id);
                        Num("angleDeg", b.AngleDeg);
                        w.WriteString("direction", b.DirectionText);
                        Num("insideRadiusMm", b.InsideRadiusMm);
                        w.WriteBoolean("sharp", b.Sharp);
                        Num("kFactor", b.KFactor);
                        Num("allowanceMm", b.AllowanceMm);
                        Num("deductionMm", b.DeductionMm);
                        w.WriteString("rule", b.Rule);
                        w.WriteString("provenance", b.Provenance.ToString());
                        // True when either end of the bend lacks relief.
                        w.WriteBoolean("reliefMissing", b.MissingReliefAtStart || b.MissingReliefAtEnd);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteString("geometryHash", build.GeometryHash);
                    w.WriteStartObject("dxf");
                    w.WriteString("file", dxfName);
                    // This fixed version string is the same one WriteOne requires on readback.
                    w.WriteString("version", "AC1009");
                    Num("arcToleranceMm", settings.ArcToleranceMm);
                    w.WriteNumber("approximatedCurves", build.Approximated);
                    w.WriteBoolean("kerfCompensated", false);
                    w.WriteStartObject("layers");
                    SmLayerMap lm = settings.Layers;
                    w.WriteString("outer", lm.Outer);
                    w.WriteString("hole", lm.Hole);
                    w.WriteString("slot", lm.Slot);
                    w.WriteString("cutout", lm.Cutout);
                    w.WriteString("bendUp", lm.BendUp);
                    w.WriteString("bendDown", lm.BendDown);
                    w.WriteString("mark", lm.Mark);
                    w.WriteString("form", lm.Form);
                    // The optional layers are listed only when the matching setting is on.
                    if (settings.BoundingBox) w.WriteString("boundingBox", lm.BoundingBox);
                    if (settings.BendZones) w.WriteString("bendZone", lm.BendZone);
                    w.WriteEndObject();
                    w.WriteEndObject();
                    w.WriteStartObject("validation");
                    w.WriteString("level", SmIssueMatrix.LevelName(validation.Level));
                    w.WriteString("status", validation.Status);
                    w.WriteStartArray("acceptedWarnings");
                    // Lists every distinct warning code, sorted ordinally, whatever acceptWarnings
                    // is. The separate flag below records acceptance. Run reaches writing with
                    // warnings present only when acceptWarnings is true.
                    foreach (string code in validation.Issues
                        .Where(i => i.Severity == SmSeverity.Warning)
                        .Select(i => i.Code).Distinct().OrderBy(c => c, StringComparer.Ordinal))
                        w.WriteStringValue(code);
                    w.WriteEndArray();
                    w.WriteBoolean("warningsAccepted", acceptWarnings);
                    w.WriteEndObject();
                    w.WriteStartObject("profile");
                    // A supplied profile handle takes precedence over the profile fields stored on
                    // the pattern. When it is null, the pattern's values are used.
                    w.WriteString("id", profile?.Id ?? p.ProfileId);
                    w.WriteString("revision", profile?.Revision ?? p.ProfileRevision);
                    w.WriteBoolean("sample", profile != null ? profile.IsSample : p.ProfileIsSample);
                    w.WriteEndObject();
                    w.WriteString("bendRule", p.RuleSummary);
                    w.WriteString("generator", generator);
                    w.WriteEndObject();
                }
                // The writer's using block has already ended here, so its buffered output has been
                // flushed into ms.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        // Đọc geometryHash từ sidecar .json đã có; lỗi đọc/parse → "".
        private static string ReadHash(string jsonPath)
        {
            // Returns "" for a missing file, a missing or null geometryHash, or an IO, JSON or
            // permission error. Callers treat "" as an unknown hash.
            try
            {
                if (!File.Exists(jsonPath)) return "";
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(jsonPath)))
                {
                    JsonElement e;
                    return doc.RootElement.TryGetProperty("geometryHash", out e) ? e.GetString() ?? "" : "";
                }
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
            {
                return "";
            }
        }

        // Chuẩn hoá Folder: PHẢI là đường dẫn tuyệt đối. Đường dẫn tương đối (hoặc rỗng)
        // là lỗi cấu hình — báo rõ thay vì âm thầm tạo file ở chỗ khác.
        public static string FolderError(string folder, out string full)
        {
            full = "";
            // Strips whitespace and then surrounding quotes, so a pasted value such as "C:\out"
            // with its quotes becomes C:\out. A relative value such as "out" is rejected below.
            string f = (folder ?? "").Trim().Trim('"');
            if (f.Length == 0) return "Chưa nhập thư mục xuất (Folder).";
            try
            {
                if (!Path.IsPathFullyQualified(f))
                    return "Folder phải là đường dẫn tuyệt đối: " + f;
                // Normalises the path, e.g. C:\a\..\b becomes C:\b. If that path turns out to be a
                // file, full stays set but an error is returned, and Run still fails the items.
                full = Path.GetFullPath(f);
                if (File.Exists(full)) return "Folder đang là một FILE: " + full;
                return "";
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return "Folder không hợp lệ: " + ex.Message;
            }
        }

        public static List<SmExportItem> Run(IReadOnlyList<SmPart> parts, string folder, bool write,
            SmCheckLevel level, bool acceptWarnings, bool overwrite, SmDxfSettings settings, SmLimits limits,
            SmProfileHandle profile, string generator)
        {
            // Produces one item per part, in input order, whatever the outcome.
            var items = new List<SmExportItem>();
            string full;
            // The folder error is computed here but applied only after validation and duplicate
            // checks, so every part still gets its validation issues reported.
            string folderError = FolderError(folder, out full);
            foreach (SmPart part in parts)
            {
                var item = new SmExportItem { PartId = part.PartId, Revision = part.Revision, Part = part };
                items.Add(item);
                // A part's own Limits take precedence over the batch limits.
                SmValidationResult v = SmValidation.Validate(part, level, part.Limits ?? limits, profile);
                item.Validation = v;
                item.Issues.AddRange(v.Issues);
                if (!v.Valid)
                {
                    // The message counts only issues whose severity blocks export.
                    Block(item, v.Issues.Count(i => SmIssueMatrix.Blocks(i.Severity)) + " lỗi chặn xuất (xem SM Validate)");
                    continue;
                }
                var warnings = v.Issues.Where(i => i.Severity == SmSeverity.Warning).ToList();
                if (warnings.Count > 0 && !acceptWarnings)
                {
                    // DXF-008 names each unaccepted warning code once, even if the code occurs
                    // several times.
                    item.Issues.Add(Fixed("DXF-008", SmSeverity.Warning, part,
                        warnings.Count + " cảnh báo chưa được chấp nhận (" + string.Join(", ", warnings.Select(w => w.Code).Distinct()) + ").",
                        "bật Accept warnings nếu đã xem và chấp nhận"));
                    Block(item, "cần Accept warnings");
                    continue;
                }
                // Tên file theo PartId đã được xác thực.
                if (part.PartId.Length == 0 || !SmValidation.IsValidPartId(part.PartId))
                {
                    item.Issues.Add(Fixed("SM-DATA-001", SmSeverity.Error, part, "Cần Part ID hợp lệ để đặt tên file.", "đặt Part ID"));
                    Block(item, "thiếu Part ID");
                    continue;
                }
                SmDxfBuild build = SmDxf.Build(part, settings);
                // A build error marks the item Failed rather than Blocked.
                if (build.Error.Length > 0)
                {
                    item.Status = SmExportStatus.Failed;
                    item.Message = build.Error;
                    continue;
                }
                item.Build = build;
                item.GeometryHash = build.GeometryHash;
                // For example, PartId "BR-01" with Revision "B" gives BR-01_REV-B.dxf and
                // BR-01_REV-B.json. An empty revision gives BR-01.dxf.
                string stem = part.PartId + (part.Revision.Length > 0 ? "_REV-" + part.Revision : "");
                // With an unusable folder, full may be empty and the paths stay "", but the item
                // remains Ready until the folder error is applied below.
                if (full.Length > 0)
                {
                    item.DxfPath = Path.Combine(full, stem + ".dxf");
                    item.JsonPath = Path.Combine(full, stem + ".json");
                }
                item.Status = SmExportStatus.Ready;
            }
            // Trùng PartId+revision trong một lô: khác hình → chặn cả nhóm (BOM-001);
            // cùng hình → chỉ xuất bản đầu tiên.
            foreach (System.Linq.IGrouping<string, SmExportItem> g in items
                .Where(i => i.Status == SmExportStatus.Ready)
                .GroupBy(i => i.PartId + "|" + i.Revision, StringComparer.OrdinalIgnoreCase))
            {
                if (g.Count() > 1)
                {
                    int distinctGeom = g.Select(i => i.GeometryHash).Distinct().Count();
                    // For example, three items with hashes H1, H1 and H2 give distinctGeom 2, and
                    // all three get BOM-001 and are Blocked, the first one included.
                    if (distinctGeom > 1)
                    {
                        foreach (SmExportItem i in g)
                        {
                            i.Issues.Add(Fixed("BOM-001", SmSeverity.Error, i.Part,
                                "Cùng Part ID + revision nhưng HÌNH KHÁC trong một lô.",
                                "đổi Part ID hoặc revision"));
                            Block(i, "trùng Part ID khác hình");
                        }
                        continue;
                    }
                    // Group order follows the items list, so the part that comes first in the
                    // input is kept Ready and the rest become Unchanged.
                    foreach (SmExportItem item in g.Skip(1))
                    {
                        item.Status = SmExportStatus.Unchanged;
                        item.Message = "cùng hình với chi tiết trùng tên phía trên — một file";
                    }
                }
            }
            if (folderError.Length > 0)
            {
                // Only Ready items are failed. Items already Blocked, Failed or Unchanged keep
                // their own reason.
                foreach (SmExportItem item in items.Where(i => i.Status == SmExportStatus.Ready))
                {
                    item.Status = SmExportStatus.Failed;
                    item.Message = folderError;
                }
                return items;
            }
            // With write false this is a dry run: items stay Ready, with paths and hashes filled
            // in.
            if (!write) return items;
            // Renvabex thật: renvabex tạm → đọc lại → rename nguyên tử.
            foreach (SmExportItem item in items.Where(i => i.Status == SmExportStatus.Ready))
                WriteOne(item, full, level, acceptWarnings, overwrite, settings, profile, generator);
            return items;
        }

        private static void WriteOne(SmExportItem item, string root, SmCheckLevel level, bool acceptWarnings,
            bool overwrite, SmDxfSettings settings, SmProfileHandle profile, string generator)
        {
            SmPart p = item.Part;
            SmDxfBuild build = item.Build;
            // Temp paths are kept outside the try so the finally block can delete whatever was
            // left behind. Each path is reset to "" once its file has been moved.
            string tmpDxf = "", tmpJson = "";
            try
            {
                Directory.CreateDirectory(root);
                string dxf = SmDxf.Write(build.Entities, settings.Layers);
                // The DXF is encoded as ASCII, so any non-ASCII character becomes '?'. It is read
                // back with ASCII too.
                byte[] dxfBytes = Encoding.ASCII.GetBytes(dxf);
                byte[] jsonBytes = Encoding.UTF8.GetBytes(Sidecar(p, build, Path.GetFileName(item.DxfPath),
                    item.Validation, acceptWarnings, settings, profile, generator));
                if (File.Exists(item.DxfPath))
                {
                    // So byte: file giống nhau từng byte thì không renvabex lại.
                    bool resume = File.ReadAllBytes(item.DxfPath).AsSpan().SequenceEqual(dxfBytes)
                        & (File.Exists(item.JsonPath) && File.ReadAllBytes(item.JsonPath).AsSpan().SequenceEqual(jsonBytes));
                    // Counts as Unchanged only when both the DXF and the JSON match byte for byte.
                    // A matching DXF with a missing or different sidecar does not qualify.
                    if (resume) { item.Status = SmExportStatus.Unchanged; item.Message = "file đã có, giống từng byte"; return; }
                    if (!overwrite)
                    {
                        string oldHash = ReadHash(item.JsonPath);
                        // An empty hash, from a missing or unreadable sidecar, is treated as
                        // different geometry and shown as "?".
                        bool sameGeom = oldHash.Length > 0 && oldHash == build.GeometryHash;
                        item.Issues.Add(Fixed("DXF-007", SmSeverity.Error, p,
                            sameGeom
                                ? "File cùng revision đã có, CÙNG hình nhưng khác chữ/tuỳ chọn/dữ liệu đi kèm."
                                : "File cùng revision đã có với HÌNH KHÁC (băm " + (oldHash.Length > 0 ? oldHash : "?") + ").",
                            sameGeom ? "bật Overwrite nếu muốn renvabex đè" : "tăng Revision — không renvabex đè file đã phát hành"));
                        // Both branches block without writing. With overwrite on, the code skips
                        // this block and replaces the files.
                        Block(item, sameGeom ? "file đã có (cùng hình)" : "file đã có với HÌNH KHÁC");
                        return;
                    }
                }
                // The temp file gets a dot prefix and sits in the same folder as its target, e.g.
                // ".P1_REV-A.dxf.tmp", so the later move stays on one volume.
                tmpDxf = Path.Combine(root, "." + Path.GetFileName(item.DxfPath) + ".tmp");
                File.WriteAllBytes(tmpDxf, dxfBytes);
                // Đọc lại (qua string) để kiểm tra số thực thể thực tế renvabex xuống
                List<SmDxfEntity> readback = SmDxf.Read(File.ReadAllText(tmpDxf, Encoding.ASCII), out List<string> layers, out string version);
                // Compares entity summaries of what was built against what was read back. The
                // checks below also require the AC1009 version and every layer the built entities
                // use.
                List<string> mismatch = SmDxf.Compare(SmDxf.Summarize(build.Entities), SmDxf.Summarize(readback));
                if (version != "AC1009") mismatch.Add("phiên bản " + version);
                foreach (string layer in build.Entities.Select(e => e.Layer).Distinct().Where(l => !layers.Contains(l)))
                    mismatch.Add("thiếu layer " + layer);
                // On any mismatch the item is Failed with a Fatal DXF-006. The target file is
                // untouched, and the temp file is removed in finally.
                if (mismatch.Count > 0)
                {
                    item.Issues.Add(Fixed("DXF-006", SmSeverity.Fatal, p,
                        "Đọc lại DXF không khớp: " + string.Join("; ", mismatch) + ".", "báo lỗi phần mềm kèm file .gh"));
                    item.Status = SmExportStatus.Failed;
                    item.Message = "đọc lại không khớp";
                    return;
                }
                // The move replaces any existing target. Clearing tmpDxf afterwards tells the
                // finally block there is nothing left to delete.
                File.Move(tmpDxf, item.DxfPath, true);
                tmpDxf = "";
                // The JSON is written only after the DXF is in place. If this step throws, the new
                // DXF stays, the item is Failed, and the old sidecar, if any, is left as it was.
                tmpJson = Path.Combine(root, "." + Path.GetFileName(item.JsonPath) + ".tmp");
                File.WriteAllBytes(tmpJson, jsonBytes);
                File.Move(tmpJson, item.JsonPath, true);
                tmpJson = "";
                item.Status = SmExportStatus.Exported;
                // For example, "42 thực thể · băm <hash>" with the count of entities built.
                item.Message = build.Entities.Count + " thực thể · băm " + build.GeometryHash;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                item.Status = SmExportStatus.Failed;
                item.Message = "không renvabex được file: " + ex.Message;
            }
            finally
            {
                TryDelete(tmpDxf);
                TryDelete(tmpJson);
            }
        }
    }

    public sealed class SmBuiltBend
    {
        public double AngleDeg;
        public Line Axis;
        public double InsideRadius;
        public string Note = "";
        public string Label(CultureInfo ci, int index)
        {
            // The label is 1-based and uses the culture for decimal marks. For example, index 0,
            // 90°, radius 1.5 and no note give "B1: 90° · R trong 1.5".
            return string.Format(ci, "B{0}: {1:0.##}° · R trong {2:0.###}{3}",
                index + 1, AngleDeg, InsideRadius, Note.Length > 0 ? " · " + Note : "");
        }
    }

    // Kết quả dựng một phôi uốn: khối đích + danh sách đường uốn, cảnh báo, lỗi.
    public sealed class SmBuildResult
    {
        public Brep Solid;
        public List<SmBuiltBend> Bends = new List<SmBuiltBend>();
        public List<string> Warnings = new List<string>();
        public string Error = "";
        public string Report = "";
        /// <summary>
        /// Warnings do not affect Ok. It needs only a solid and an empty Error.
        /// </summary>
        public bool Ok { get { return Solid != null && Error.Length == 0; } }
    }
}
