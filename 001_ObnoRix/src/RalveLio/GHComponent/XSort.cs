/*
 * Reads a parts table from one of three sources, groups rows by size through SizeListEngine, and
 * writes each group as sorted lines, compact lines, trees and flat lists. Pasted Text takes
 * precedence over an existing file, and the file takes precedence over the four parallel lists.
 * The engine parses or builds SizeRow items, then Group orders and merges them using the
 * Descending and Tolerance inputs. Every per-group output is filled in the same loop, so index g
 * in the flat lists matches branch g in the trees. Warnings from parsing and source selection go
 * into the Report output through Publish before the report is set.
 */
using System.Collections.Generic;
using System.Linq;
using ObnoRix.Utils;
using Grasshopper;
using Grasshopper.Kernel.Data;
using RalveLio.ClassUseful;

namespace RalveLio.GHComponent
{
    public class XSort : ObnoRix.Helps.LicensedGHComponent
    {
        public XSort()
          : base("XSorts", "XS", "Sắp bảng kích thước giảm dần theo Rộng rồi Cao; gộp dòng trùng kích thước (cộng Qty, nối PartNo). Nhận list, dòng chữ dán vào, hoặc file CSV/TXT.", "ObnoRix", "Utilities")
        {
        }

        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            // Input indices here (0 path, 1–4 lists, 5 text, 6 separator, 7 descending, 8
            // tolerance) must match the GetData indices used in SolveLicensedInstance.
            pManager.AddTextParameter("File path", "path", "Đường dẫn file CSV/TXT: mỗi dòng PartNo, Rộng, Cao, Qty (ngăn bằng , ; hoặc tab). Dòng tiêu đề tự bỏ qua.",
                Grasshopper.Kernel.GH_ParamAccess.item, string.Empty);
            pManager.AddTextParameter("PartNo", "No", "Danh sách part number.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddNumberParameter("Width", "W", "Danh sách chiều rộng, cùng số phần tử với PartNo.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddNumberParameter("Height", "L", "Danh sách chiều cao, cùng số phần tử với PartNo.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddNumberParameter("Qty", "qty", "Danh sách số lượng: để trống thì mỗi dòng tính 1, nối một giá trị thì mọi dòng dùng chung.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("Text", "txt", "Dòng chữ dán thẳng vào (một dòng một chi tiết). Có Text thì bỏ qua File path và 4 list trên.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("Separator", "s", "Dấu nối part number khi gộp.", Grasshopper.Kernel.GH_ParamAccess.item, "/");
            pManager.AddBooleanParameter("Descending", "d", "true = lớn trước (mặc định, như bản cũ); false = nhỏ trước.", Grasshopper.Kernel.GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Tolerance", "t", "Dung sai gộp kích thước: chênh nhau tới mức này vẫn coi là cùng kích thước. 0 = phải bằng đúng.",
                Grasshopper.Kernel.GH_ParamAccess.item, 0.0);
            // All nine inputs (indices 0–8) are optional, so the component still solves with any
            // subset connected. Source selection at solve time then decides which inputs are used.
            for (var i = 0; i < 9; i++) pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Sorteds", "S", "Từng dòng đã sắp, dạng CSV: PartNo,Rộng,Cao,Qty.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("Sorteds&Compact", "SC", "Bảng đã gộp, có dòng tiêu đề: PartNo,Width,Height,Qty.", Grasshopper.Kernel.GH_ParamAccess.list);
            // Outputs 2–4 are trees that share one branch per size group, with items at matching
            // positions. Outputs 5–8 hold one value per group, in the same group order.
            pManager.AddTextParameter("PartNo", "No", "Cây: mỗi nhánh một kích thước, part number sắp theo thứ tự tự nhiên.", Grasshopper.Kernel.GH_ParamAccess.tree);
            pManager.AddIntegerParameter("Index", "i", "Cây: chỉ số dòng gốc, cùng vị trí với PartNo. Dùng List Item để sắp lại hình học theo bảng.", Grasshopper.Kernel.GH_ParamAccess.tree);
            pManager.AddNumberParameter("Qty", "q", "Cây: số lượng từng dòng, cùng vị trí với PartNo.", Grasshopper.Kernel.GH_ParamAccess.tree);
            pManager.AddNumberParameter("Width", "W", "Chiều rộng của từng kích thước (một giá trị cho mỗi nhánh).", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddNumberParameter("Height", "H", "Chiều cao của từng kích thước.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddNumberParameter("Total Qty", "Q", "Tổng số lượng của từng kích thước.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("Merged PartNo", "M", "Part number của từng kích thước, nối bằng Separator.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "Rp", "Nguồn dữ liệu, số dòng, số kích thước và cảnh báo từng dòng hỏng.", Grasshopper.Kernel.GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            string path = string.Empty;
            string separator = "/";
            bool descending = true;
            double tolerance = 0;

            var partNos = new List<string>();
            var widths = new List<double>();
            var heights = new List<double>();
            var qties = new List<double>();
            var lines = new List<string>();

            DA.GetData(0, ref path);
            DA.GetDataList(1, partNos);
            DA.GetDataList(2, widths);
            DA.GetDataList(3, heights);
            DA.GetDataList(4, qties);
            DA.GetDataList(5, lines);
            DA.GetData(6, ref separator);
            DA.GetData(7, ref descending);
            DA.GetData(8, ref tolerance);
            // double.IsFinite rejects NaN and both infinities, so a zero or positive finite
            // tolerance is the only value that reaches Group.
            if (!double.IsFinite(tolerance) || tolerance < 0) { AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Tolerance phải là số hữu hạn không âm."); return; }

            var warnings = new List<string>();
            var report = new List<string>();
            // Surrounding whitespace is trimmed first, then double quotes at either end, so a
            // pasted  "parts.csv"  becomes parts.csv. A null path becomes empty and skips the file
            // branch.
            path = (path ?? string.Empty).Trim().Trim('"');

            List<SizeListEngine.SizeRow> rows;
            // Any pasted Text line makes the component ignore both the file and the lists, even
            // when they are connected.
            if (lines.Count > 0)
            {
                rows = SizeListEngine.Parse(lines, warnings);
                report.Add("Nguồn: Text (" + lines.Count + " dòng).");
            }
            else if (path.Length > 0 && System.IO.File.Exists(path))
            {
                string[] fileLines;
                // A file that exists but cannot be read, for example because it is locked or
                // access is denied, stops the solve with an error instead of falling back to the
                // lists.
                try { fileLines = System.IO.File.ReadAllLines(path); }
                catch (System.Exception ex) { AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Không đọc được file: " + ex.Message); return; }
                rows = SizeListEngine.Parse(fileLines, warnings);
                report.Add("Nguồn: file " + System.IO.Path.GetFileName(path) + " (" + fileLines.Length + " dòng).");
            }
            else
            {
                // A path was given but no file exists there. Without lists this is an error. With
                // lists it only adds a warning and falls back to them.
                if (path.Length > 0)
                {
                    if (partNos.Count == 0) { AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Không có file «" + path + "» và cũng không có list để sắp."); return; }
                    warnings.Add("Không có file «" + path + "» — dùng 4 list PartNo/Width/Height/Qty.");
                }
                // Reached with an empty path and no PartNo list. This is a warning rather than an
                // error, because an unconnected component is a normal state.
                if (partNos.Count == 0) { AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, "Chưa có dữ liệu: nối 4 list PartNo/Width/Height/Qty, hoặc Text, hoặc File path."); return; }
                // Any ArgumentException from FromLists becomes the error text and ends the solve
                // with no outputs set.
                try { rows = SizeListEngine.FromLists(partNos, widths, heights, qties); }
                catch (System.ArgumentException ex) { AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.Message); return; }
                report.Add("Nguồn: list (" + rows.Count + " dòng).");
            }
            // With zero parsed rows, only the Report output is set, and it still carries the
            // warnings collected so far.
            if (rows.Count == 0) { Publish(warnings, report); AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, "Không đọc được dòng dữ liệu nào. Mỗi dòng cần PartNo, Rộng, Cao, Qty."); DA.SetDataList(9, report); return; }

            // Group receives the sort direction and the merge tolerance. A tolerance of 0 means
            // sizes must match exactly, as the Tolerance input describes.
            var groups = SizeListEngine.Group(rows, descending, tolerance, 1e-06);

            var sortedLines = new List<string>(rows.Count);
            // The compact table starts with its header row, so it holds groups.Count + 1 lines.
            var compactLines = new List<string>(groups.Count + 1) { "PartNo,Width,Height,Qty" };
            var tree = new DataTree<string>();
            var indexTree = new DataTree<int>();
            var qtyTree = new DataTree<double>();
            var widthsOut = new List<double>(groups.Count);
            var heightsOut = new List<double>(groups.Count);
            var qtiesOut = new List<double>(groups.Count);
            var mergedOut = new List<string>(groups.Count);

            var basePath = this.IterationBasePath(DA, 2);
            // Each group gets branch index g under basePath. EnsurePath creates the branch in all
            // three trees up front, so they keep identical branch lists.
            for (var g = 0; g < groups.Count; g++)
            {
                var group = groups[g];
                var branch = basePath.BranchPath(g);
                tree.EnsurePath(branch);
                indexTree.EnsurePath(branch);
                qtyTree.EnsurePath(branch);

                // Sorted lines are emitted group by group in Group's order, not in input order.
                // Each row also adds its PartNo, original Index and Qty at the same position in
                // the three trees.
                foreach (var r in group.Rows)
                {
                    sortedLines.Add(SizeListEngine.Line(r.PartNo, r.Width, r.Height, r.Qty));
                    tree.Add(r.PartNo, branch);
                    indexTree.Add(r.Index, branch);
                    qtyTree.Add(r.Qty, branch);
                }
                // A null Separator falls back to "/", the same as the input's default.
                var merged = group.Merge(separator ?? "/");
                compactLines.Add(SizeListEngine.Line(merged, group.Width, group.Height, group.Qty));
                widthsOut.Add(group.Width);
                heightsOut.Add(group.Height);
                qtiesOut.Add(group.Qty);
                mergedOut.Add(merged);
            }
            // Total Qty is the sum of each group's Qty over all groups.
            report.Add(rows.Count + " dòng → " + groups.Count + " kích thước, tổng Qty " + SizeListEngine.Number(groups.Sum(g => g.Qty)) + ".");
            if (tolerance > 0) report.Add("Dung sai gộp kích thước: " + SizeListEngine.Number(tolerance) + ".");
            // Publish must run before report is set on output 9 so that the warning lines are
            // included.
            Publish(warnings, report);

            DA.SetDataList(0, sortedLines);
            DA.SetDataList(1, compactLines);
            DA.SetDataTree(2, tree);
            DA.SetDataTree(3, indexTree);
            DA.SetDataTree(4, qtyTree);
            DA.SetDataList(5, widthsOut);
            DA.SetDataList(6, heightsOut);
            DA.SetDataList(7, qtiesOut);
            DA.SetDataList(8, mergedOut);
            DA.SetDataList(9, report);
        }

        /// <summary>
        /// Each warning is appended to the report with a prefix. The runtime balloon joins up to
        /// three warnings with spaces. For more, it shows a count plus the first one: five warnings
        /// give "5 dòng có vấn đề (xem Report). " followed by warnings[0].
        /// </summary>
        private void Publish(System.Collections.Generic.IReadOnlyList<string> warnings, System.Collections.Generic.IList<string> report)
        {
            foreach (var w in warnings) report.Add("Cảnh báo: " + w);
            if (warnings.Count == 0) return;
            AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, warnings.Count <= 3 ? string.Join(" ", warnings) : warnings.Count + " dòng có vấn đề (xem Report). " + warnings[0]);
        }

        protected override System.Drawing.Bitmap Icon => ObnoRix.Helps.Helpers.BitmapFromResource("Icons/XSort");

        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so changing it
        /// breaks existing definitions.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("F8AC6527-E383-457F-822D-EF04FF38D3CC");
    }
}
