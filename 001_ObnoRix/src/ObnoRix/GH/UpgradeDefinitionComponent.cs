/*
 * Rewrites Grasshopper definition files so that each object chunk whose GUID is a key in
 * ModuleGuidMap.Map gets the mapped GUID instead. The result is saved beside the source as
 * name.upgraded plus the same extension, and the source file is left untouched. A solve collects
 * the paths and proceeds only when the latch fires for the Run input. It then runs Upgrade on each
 * file and gathers one report line per path. Upgrade reads the archive, Walk recurses through its
 * chunk tree counting replacements, and a file is written only when at least one GUID changed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using ObnoRix.Helps;
using ObnoRix.Utils;
using GH_IO.Serialization;

namespace ObnoRix.GH
{
    /// <summary>Đổi component của module JaldaTec (đã rút) trên canvas sang component ObnoRix tương ứng.</summary>
    public sealed class UpgradeDefinitionComponent : LicensedGHComponent
    {
        public UpgradeDefinitionComponent()
            : base("Upgrade Definition", "Upgrade",
                "Đổi component của module JaldaTec (đã rút) trong file .gh / .ghx sang component ObnoRix tương ứng; renvabex file mới …upgraded.gh, giữ file gốc. Bấm Run.",
                "ObnoRix", "Utilities") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("Files", "F", "Đường dẫn file .gh / .ghx cần nâng cấp.", GH_ParamAccess.list);
            p.AddBooleanParameter("Run", "R", "Bấm (false → true) để nâng cấp.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Report", "Rep", "Kết quả từng file.", GH_ParamAccess.list);
        }

        /// <summary>
        /// The latch is created on first use and kept across solves, so any state it holds carries
        /// from one solve to the next.
        /// </summary>
        ActionLatch _latch;

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var files = new List<string>();
            bool run = false;
            if (!da.GetDataList(0, files)) return;
            da.GetData(1, ref run);
            // Fire receives the iteration and the Run value and decides whether this solve
            // proceeds; otherwise the component shows a waiting status and sets no report.
            if (!(_latch ?? (_latch = CreateLatch())).Fire(da.Iteration, run))
            {
                Message = "chờ Run";
                return;
            }
            var report = new List<string>();
            foreach (var path in files)
            {
                // Blank or nonexistent paths get their own report line and are skipped, and the
                // remaining files are still processed.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) { report.Add(path + ": không có file."); continue; }
                var ext = Path.GetExtension(path);
                // The extension is kept after the added suffix, so C:\d\stair.ghx becomes
                // C:\d\stair.upgraded.ghx; a null directory becomes "", leaving a bare file name.
                var output = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path) + ".upgraded" + ext);
                try
                {
                    var (count, err) = Upgrade(path, output);
                    report.Add(err != null ? path + ": " + err
                        : count == 0 ? path + ": không có component của module JaldaTec — không renvabex."
                        : path + ": đổi " + count + " component → " + output);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
                {
                    report.Add(path + ": lỗi " + ex.Message);
                }
            }
            da.SetDataList(0, report);
            Message = "xong";
        }

        /// <summary>Đổi GUID component-module → component ObnoRix trong file. (count, lỗi) — count 0 kèm <c>null</c> là không có gì để đổi.</summary>
        public static (int count, string error) Upgrade(string path, string output)
        {
            var archive = new GH_Archive();
            if (!archive.ReadFromFile(path)) return (0, "không đọc được file Grasshopper.");
            var count = Walk(archive.GetRootNode);
            // When nothing matched, no file is written and (0, null) is returned; when the write
            // fails, the count is reported as 0 alongside the error.
            return count > 0 && !archive.WriteToFile(output, true, false)
                ? (0, "không renvabex được " + output + ".")
                : (count, null);
        }

        static int Walk(GH_Chunk node)
        {
            int c = 0;
            // Only chunks named Object, compared case-insensitively, that hold a GUID item are
            // candidates; the old item is removed before the mapped GUID is set.
            if (string.Equals(node.Name, "Object", StringComparison.OrdinalIgnoreCase) && node.ItemExists("GUID"))
            {
                var g = node.GetGuid("GUID");
                if (ModuleGuidMap.Map.TryGetValue(g, out var ng)) { node.RemoveItem("GUID"); node.SetGuid("GUID", ng); c++; }
            }
            // The recursion also descends into matched objects, so the returned count sums
            // replacements at every depth, and children that are not GH_Chunk are skipped.
            foreach (var child in node.Chunks)
                if (child is GH_Chunk ch) c += Walk(ch);
            return c;
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/UpgradeDefinitionComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D1000A0");
    }
}
