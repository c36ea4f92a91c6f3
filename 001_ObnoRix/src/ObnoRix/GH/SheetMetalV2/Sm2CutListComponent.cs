/*
 * Builds a cut list from a list of sheet-metal parts. Each valid part is regenerated, and its
 * cut-list data becomes one CSV row. Totals of mass and cut length, each multiplied by quantity,
 * are summed as the rows are built. The rows, the full CSV with its header and both totals are
 * output on every solve that gets a part list. The file is written only when the latch fires for
 * the Write toggle and a path is given. Items that are not parts, or whose regeneration gives no
 * cut list, are counted and reported in one warning and do not stop the run.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ObnoRix.Utils;
using Grasshopper.Kernel;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>
    /// Tạo bảng phôi cho nhiều chi tiết SM2: mỗi part → một dòng (vật liệu, bề dày, phôi LxW,
    /// diện tích, khối lượng, số gập, chiều dài cắt). Trả danh sách chuỗi + CSV; nút Write
    /// renvabex file.
    /// </summary>
    public sealed class Sm2CutListComponent : Sm2Component
    {
        /// <summary>
        /// Created on first use and kept across solves; its Fire result, not the raw Write value,
        /// decides whether the CSV is written.
        /// </summary>
        private ActionLatch _latch;

        public Sm2CutListComponent()
            : base("Cut List", "SM2CL",
                "Bảng phôi cho nhiều chi tiết (vật liệu, bề dày, phôi L × W, diện tích, khối lượng, số gập, chiều dài cắt, số lượng) + CSV; File + Write để renvabex.",
                "ObnoRix", "Sheet Metal")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Parts", "P", "SM2 Part (danh sách).", GH_ParamAccess.list);
            p.AddTextParameter("File", "F", "Đường dẫn CSV (trống = không renvabex).", GH_ParamAccess.item, "");
            p.AddBooleanParameter("Write", "W", "Bấm (false → true) để renvabex CSV.", GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Rows", "R", "Mỗi chi tiết một dòng (CSV).", GH_ParamAccess.list);
            p.AddTextParameter("CSV", "CSV", "Bảng đầy đủ (dòng tiêu đề + các dòng).", GH_ParamAccess.item);
            p.AddNumberParameter("Mass", "M", "Tổng khối lượng (kg) = Σ khối lượng × số lượng.", GH_ParamAccess.item);
            p.AddNumberParameter("Cut length", "Cl", "Tổng chiều dài cắt (đơn vị tài liệu) = Σ (ngoài + trong) × số lượng.", GH_ParamAccess.item);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess da)
        {
            var items = new List<Grasshopper.Kernel.Types.IGH_Goo>();
            if (!da.GetDataList(0, items)) return;
            Sm2.Prewarm(items.OfType<GH_Sm2Part>().Select(g => g.Value));
            // Wraps a field in double quotes, doubling any inner quotes, when it holds a comma,
            // quote or newline or starts with =, +, - or @; e.g. a,b becomes "a,b" and -12 becomes
            // "-12".
            static string Q(string s) =>
                s.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 || (s.Length > 0 && "=+-@".IndexOf(s[0]) >= 0)
                    ? "\"" + s.Replace("\"", "\"\"") + "\""
                    : s;
            string file = ""; bool write = false;
            da.GetData(1, ref file); da.GetData(2, ref write);
            bool writeNow = (_latch ?? (_latch = CreateLatch())).Fire(da.Iteration, write);

            var ci = CultureInfo.InvariantCulture;
            // Formats with invariant culture so the decimal point never becomes a comma that would
            // split the CSV field; NaN gives an empty cell.
            string N(double v, string fmt) => double.IsNaN(v) ? "" : v.ToString(fmt, ci);

            var rows = new List<string>();
            double totalMass = 0, totalCutLen = 0;
            int bad = 0;
            foreach (var g in items)
            {
                // Non-part items and parts with a null value are skipped and counted in bad.
                if (!(g is GH_Sm2Part gp) || gp.Value == null) { bad++; continue; }
                var p = gp.Value;
                var r = Sm2.Regen(p);
                var cl = r.CutList;
                if (cl == null) { bad++; continue; }
                // Qty comes from the part property; missing, unparsable, zero or negative values
                // fall back to 1, so "3" gives 3 but "0" or "abc" give 1.
                int qty = p.Properties.TryGetValue("Qty", out var rawQty)
                          && int.TryParse(rawQty, NumberStyles.Integer, ci, out var q) && q > 0 ? q : 1;
                // The PartNumber property names the row unless it is missing or blank, in which
                // case the part's Name is used.
                string part = p.Properties.TryGetValue("PartNumber", out var pn) && !string.IsNullOrWhiteSpace(pn)
                              ? pn : p.Name;
                // Chu vi ngoài + trong = chiều dài cắt.
                double cutLen = cl.CuttingLengthOuter + cl.CuttingLengthInner;
                // A NaN mass leaves the total unchanged; e.g. 2.5 kg with Qty 4 adds 10.
                if (!double.IsNaN(cl.MassKg)) totalMass += cl.MassKg * qty;
                totalCutLen += cutLen * qty;
                // Column order here must match the header built below; the blank area is scaled by
                // 1e-6 for the Area_m2 column, so 250000 becomes 0.25.
                rows.Add(string.Join(",",
                    Q(part), Q(cl.Material),
                    N(Sm2.ToDocLen(cl.SheetMetalThickness), "0.###"),
                    N(Sm2.ToDocLen(cl.BoundingBoxLength), "0.##"),
                    N(Sm2.ToDocLen(cl.BoundingBoxWidth), "0.##"),
                    N(cl.BoundingBoxAreaBlank * 1e-6, "0.####"),
                    N(cl.MassKg, "0.###"),
                    cl.Bends.ToString(ci),
                    N(Sm2.ToDocLen(cutLen), "0.#"),
                    qty.ToString(ci)));
            }
            // The header line and every row end with a newline, including the last row.
            string csv = "Part,Material,Thickness,Length,Width,Area_m2,Mass_kg,Bends,CutLength,Qty"
                         + "\n" + string.Join("\n", rows) + "\n";
            da.SetDataList(0, rows);
            da.SetData(1, csv);
            da.SetData(2, totalMass);
            da.SetData(3, Sm2.ToDocLen(totalCutLen));
            if (bad > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{bad} phần tử không phải SM2 Part hoặc không dựng được — bỏ qua.");
            if (writeNow && !string.IsNullOrWhiteSpace(file))
            {
                // The encoding passed here writes a UTF-8 byte order mark. Only the listed I/O and
                // argument exceptions become an error message, and Message then keeps whatever it
                // held before.
                try { File.WriteAllText(file, csv, new UTF8Encoding(true)); Message = "đã renvabex"; }
                catch (System.Exception e) when (e is IOException || e is System.UnauthorizedAccessException || e is System.ArgumentException || e is System.NotSupportedException)
                { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Không renvabex được CSV: {e.Message}"); }
            }
            else
            {
                // Also reached when Write fired but File is blank, so nothing is written and the
                // row count is shown.
                base.Message = $"{rows.Count} chi tiết";
            }
        }

        protected override Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/Sm2CutListComponent");

        public override System.Guid ComponentGuid => new System.Guid("5E2A0C11-7B1F-4B6A-9C31-2A0B7D10003B");
    }
}
