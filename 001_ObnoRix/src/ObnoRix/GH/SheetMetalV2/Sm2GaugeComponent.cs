/*
 * Loads a gauge table from a CSV or xlsx path and applies one named gauge to sheet settings. It
 * outputs those settings, the names of all gauges, and the resulting thickness and default inner
 * radius. The loaded table is cached on the component instance, keyed by path and the file's UTC
 * last-write time, so unchanged files are not parsed on each solve. Gauge names are matched
 * case-insensitively, and a blank name selects the first row.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.Helps;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Nạp bảng gauge (CSV/xlsx) và áp một gauge vào thiết lập tấm: bề dày + bán kính mặc định (+ nhãn).</summary>
    public sealed class Sm2GaugeComponent : Sm2Component
    {
        /// <summary>
        /// _stamp, _table and _file form the cache key and value; they persist between solves of
        /// this component.
        /// </summary>
        private DateTime _stamp;
        private GaugeTable _table;
        private string _file = "";

        public Sm2GaugeComponent() : base("Gauge", "SM2Gauge",
            "Nạp bảng gauge (*.gauge.csv / .csv / .xlsx) và áp một gauge vào thiết lập tấm (bề dày, bán kính, luật uốn của bảng).",
            "ObnoRix", "Sheet Metal") { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("File", "F", "Đường dẫn bảng gauge.", GH_ParamAccess.item);
            p.AddTextParameter("Gauge", "G", "Tên gauge trong bảng (trống = dòng đầu).", GH_ParamAccess.item, "");
            p.AddGenericParameter("Settings", "S", "Sheet Settings gốc (trống = mặc định).", GH_ParamAccess.item);
            p.Param(2).Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddGenericParameter("Settings", "S", "Thiết lập tấm theo gauge.", GH_ParamAccess.item);
            p.AddTextParameter("Gauges", "N", "Tên các gauge trong bảng.", GH_ParamAccess.list);
            p.AddNumberParameter("Thickness", "T", "Bề dày (đơn vị tài liệu).", GH_ParamAccess.item);
            p.AddNumberParameter("Radius", "R", "Bán kính trong (đơn vị tài liệu).", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var path = ""; var name = "";
            // A missing or blank path returns silently and sets no outputs.
            if (!da.GetData(0, ref path) || string.IsNullOrWhiteSpace(path)) return;
            da.GetData(1, ref name);
            if (!File.Exists(path)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có file '" + path + "'."); return; }

            var stamp = File.GetLastWriteTimeUtc(path);
            // The table reloads on the first solve, when the path changes, when a load failed and
            // cleared _table, or when the file was saved again and its timestamp moved.
            if (_table == null || _file != path || _stamp != stamp)
            {
                // The cache fields are assigned only after Load returns, so a failed load never
                // pairs a new path with an old table.
                try { _table = GaugeTable.Load(path); _file = path; _stamp = stamp; }
                catch (Exception ex) when (ex is FormatException || ex is IOException || ex is UnauthorizedAccessException)
                { _table = null; AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không đọc được bảng gauge: " + ex.Message); return; }
            }
            var table = _table;
            // The names are output before the empty check, so an empty table still produces an
            // empty Gauges list.
            da.SetDataList(1, table.Entries.Select(e => e.Name));
            if (table.Entries.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Bảng gauge rỗng."); return; }

            name = (name ?? "").Trim();
            // When several entries share a name that differs only in case, FirstOrDefault picks
            // the earliest one.
            var entry = name.Length == 0 ? table.Entries[0]
                : table.Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có gauge '" + name + "'. Có: " + string.Join(", ", table.Entries.Select(e => e.Name)) + "."); return; }

            // Apply receives the settings read from input 2, and outputs 0, 2 and 3 all read from
            // s after that call.
            var s = Sm2SettingsComponent.Read(da, 2);
            try { table.Apply(s, entry.Name); }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is System.Collections.Generic.KeyNotFoundException)
            { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ex.Message); return; }
            da.SetData(0, new GH_ObjectWrapper(s));
            da.SetData(2, Sm2.ToDocLen(s.Thickness));
            da.SetData(3, Sm2.ToDocLen(s.DefaultInnerRadius));
            Message = entry.Name;
        }

        protected override Bitmap Icon => Helpers.BitmapFromResource("Icons/Sm2GaugeComponent");
        public override Guid ComponentGuid => new Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D100032");
    }
}
