/*
 * Nests straight bars and bare lengths onto stock bars of one fixed length, then turns the
 * engine's answer into placed geometry, stock lines, per-part bar numbers, positions, transforms
 * and text lines. Valid Breps and the Lengths list are merged into one piece list, expanded by
 * Quantity into NestPart objects and passed to ProfileNestEngine.Run. When Common cut is on, each
 * Brep is first analysed by Shape into a cross-section, its symmetries and its planar end faces,
 * and the result is kept per Brep in a weak table so later solves can reuse it. After nesting,
 * each part is centred on the X axis, oriented, moved to its offset and lifted to its bar's row.
 * Files are written only when the latch fires, through NumberedExportEngine, one file set per bar
 * that has geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using ObnoRix.GH.MetalDesign;
using ObnoRix.Helps;
using ObnoRix.Utils;
using ObnoRix.Utils.Profile;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.GH.Profile
{
    /// <summary>
    /// Profile Nest — xếp thanh Profile Bend lên cây nguyên liệu 6 m của một dây chuyền
    /// laser ống/cưa: ít cây nhất, có khe giữa chi tiết, cắt bỏ đầu cây, đuôi kẹp không dùng.
    ///
    /// Đầu vào: thanh THẲNG từ Straight của Profile Bend, thêm chiều dài cho chi tiết
    /// không có hình. Giải bằng nhánh cận; ra bố trí, phần dư của từng cây, và tuỳ chọn
    /// xuất MỘT FILE MỖI CÂY.
    /// </summary>
    public class ProfileNestComponent : LicensedGHComponent
    {
        /// <summary>
        /// Tiết diện đã phân tích của từng Brep đầu vào, kèm dung sai đã dùng.
        /// </summary>
        private readonly ConditionalWeakTable<Brep, ShapeEntry> _shapes
            = new ConditionalWeakTable<Brep, ShapeEntry>();

        /// <summary>
        /// Created by CreateLatch on the first solve and then reused; its Fire result, not the raw
        /// Export input, decides whether files are written.
        /// </summary>
        private ActionLatch _exportLatch;

        public ProfileNestComponent()
            : base(
                  "Profile Nest",
                  "PNest",
                  "Xếp thanh lên cây nguyên liệu (cây 6 m của laser ống / cưa): ÍT CÂY NHẤT, có khe giữa chi tiết, cắt bỏ đầu cây, đuôi kẹp không dùng.\n" +
                  "Nhận thanh thẳng (Straight của Profile Bend — dài theo X) và/hoặc chiều dài. Giải chính xác bằng nhánh cận (báo TỐI ƯU khi chứng\n" +
                  "minh được), ra bố trí, phần dư từng cây, xuất mỗi cây một file STP.",
                  "ObnoRix",
                  "Tube")
        { }

        public override System.Guid ComponentGuid => new System.Guid("9C3F5A21-7B4D-4E86-A1C2-3D5E7F9B0A18");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/ProfileNestComponent");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Params
            pManager.AddBrepParameter("Bars", "B", "Thanh THẲNG nằm dọc X (output Straight của Profile Bend). " +
                                                   "Chiều dài = khung bao theo X.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Lengths", "L", "Chiều dài chi tiết (đơn vị tài liệu) — thêm sau Bars, " +
                                                        "khi không có hình.", GH_ParamAccess.list);
            pManager.AddTextParameter("IDs", "ID",
                "Tên chi tiết theo thứ tự Bars rồi Lengths. Trống = P1, P2…", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Quantity", "Q", "Số lượng mỗi chi tiết (một số = cho tất cả).",
                GH_ParamAccess.list, 1);
            pManager.AddNumberParameter("Stock", "S", "Chiều dài cây nguyên liệu (đơn vị tài liệu; " +
                                                      "6000 = 6 m khi tài liệu tính mm).", GH_ParamAccess.item, 6000.0);
            pManager.AddNumberParameter("Kerf", "K", "Khe giữa hai chi tiết trên cây: bề rộng vết cắt " +
                                                     "+ khoảng an toàn của máy.", GH_ParamAccess.item, 3.0);
            pManager.AddNumberParameter("Head", "H", "Cắt bỏ đầu cây (làm vuông đầu).", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Tail", "T", "Đuôi cây không cắt được (mâm cặp / phôi kẹp cuối).",
                GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("Row spacing", "Sp", "Khoảng cách giữa các cây khi bày ra " +
                                                             "(trống = tự tính theo tiết diện).", GH_ParamAccess.item);

            pManager.AddTextParameter("Prefix", "Px", "Tên file mỗi cây: Prefix-01, Prefix-02…", GH_ParamAccess.item, "NEST");
            pManager.AddTextParameter("Folder", "F", "Thư mục xuất (đường dẫn tuyệt đối).", GH_ParamAccess.item);
            pManager.AddTextParameter("Formats", "Fmt", "Định dạng xuất: stp, step, igs, 3dm…",
                GH_ParamAccess.list, "stp");
            pManager.AddBooleanParameter("Export", "E", "True = renvabex mỗi cây một file (các chi tiết đặt đúng vị trí " +
                                                        "trên cây, trục +X).", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Common cut", "CC", "Cắt CHUNG đầu vát: thanh có đầu vát (khung hàn góc vát) " +
                                                             "được xoay / lật đầu–đuôi để hai mặt vát song song kề nhau dùng MỘT vết cắt " +
                                                             "(bớt tam giác vát + một khe; khe đo vuông góc mặt vát). Chỉ bật khi máy cắt " +
                                                             "được vết chung. False = xếp theo khung bao như cũ.", GH_ParamAccess.item, false);
            // These are Bars, Lengths, IDs, Row spacing and Folder. Row spacing has no default, so
            // when it is empty `given` stays NaN and the automatic spacing is used.
            foreach (int optional in new[] { 0, 1, 2, 8, 10 })
                pManager[optional].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddBrepParameter("Layout", "Lay", "Thanh đã bày lên từng cây (cây j ở hàng j theo Y).",
                GH_ParamAccess.list);
            pManager.AddLineParameter("Stock", "S", "Cây nguyên liệu (đường dọc X, hàng j).", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Bar", "Bi", "Cây của từng chi tiết (theo thứ tự nhập, đã trải số lượng), đếm từ 1.",
                GH_ParamAccess.list);
            pManager.AddNumberParameter("Position", "Pos", "Vị trí đầu chi tiết trên cây, tính từ đầu cây.",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Plan", "P", "Mỗi cây một dòng: chi tiết, dùng, dư.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Count", "N", "Số cây.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Utilization", "U", "Tỉ lệ dùng vật liệu (%).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Offcuts", "Off", "Đoạn dư từng cây (kể cả đuôi kẹp).", GH_ParamAccess.list);
            pManager.AddTextParameter("Files", "Fi", "File đã renvabex.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "Tóm tắt: số cây, cận dưới, tối ưu hay chưa.", GH_ParamAccess.item);
            pManager.AddTransformParameter("Transform", "X", "Phép đặt từng chi tiết (hình gốc → vị trí trên cây đã bày, kể cả xoay / lật khi cắt chung), cùng thứ tự Bar.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var bars = new List<Brep>();
            var lengths = new List<double>();
            var ids = new List<string>();
            var quantity = new List<int>();
            // These locals repeat the input defaults. NaN in `given` means no row spacing was
            // supplied.
            double stock = 6000, kerf = 3, head = 0, tail = 0, given = double.NaN;
            string prefix = "NEST", folder = "";
            var formats = new List<string>();
            bool export = false, common = false;
            DA.GetDataList(0, bars);
            DA.GetDataList(1, lengths);
            DA.GetDataList(2, ids);
            DA.GetDataList(3, quantity);
            DA.GetData(4, ref stock);
            DA.GetData(5, ref kerf);
            DA.GetData(6, ref head);
            DA.GetData(7, ref tail);
            DA.GetData(8, ref given);
            DA.GetData(9, ref prefix);
            DA.GetData(10, ref folder);
            DA.GetDataList(11, formats);
            DA.GetData(12, ref export);
            DA.GetData(13, ref common);
            bool doExport = (_exportLatch ?? (_exportLatch = CreateLatch()))
                .Fire(DA.Iteration, export);

            var ci = CultureInfo.CurrentCulture;

            // Shared by every CachedShape call in this solve, so two bars never receive the same
            // NestShape instance.
            var cache = new HashSet<NestShape>();
            var pieces = new List<(double L, Brep Src)>();
            var bBoxes = new List<BoundingBox>();
            var brepShape = new List<NestShape>();
            foreach (var br in bars)
                if (br != null && br.IsValid)
                {
                    var bb = br.GetBoundingBox(true);
                    // The X extent is taken as the part length and the larger of the Y and Z
                    // extents as its width. Example: a bar 1200 long with a 40 × 60 section gives
                    // along 1200 and across 60.
                    double along = bb.Max.X - bb.Min.X, across = Math.Max(bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z);
                    // This is only a warning; the X extent is still used as the length.
                    if (along < across)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            "Thanh " + (pieces.Count + 1) + " không nằm dọc X — chiều dài đo theo X (" +
                            along.ToString("0.###", ci) + "). Dùng output Straight của Profile Bend.");
                    pieces.Add((along, br));
                    bBoxes.Add(bb);
                    // Stays index-aligned with pieces for the Brep entries. The entry is null when
                    // Common cut is off or when the analysis fails.
                    brepShape.Add(common ? CachedShape(br, SmGh.DocTolerance, cache) : null);
                }
            // Lengths come after the bars and have a null Src, so their Source index has no
            // geometry and no shape.
            foreach (double l in lengths)
            {
                pieces.Add((l, null));
            }

            if (pieces.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có thanh (Bars) hay chiều dài (Lengths).");
                return;
            }
            // A single Quantity applies to every piece. Otherwise there must be exactly one value
            // per piece, counting valid bars first and then lengths.
            if (quantity.Count > 1 && quantity.Count != pieces.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Quantity phải là một số hoặc đúng " + pieces.Count + " số (mỗi chi tiết một).");
                return;
            }
            var parts = new List<NestPart>();
            for (int k = 0; k < pieces.Count; k++)
            {
                // Example: Quantity {2} with three pieces gives 2 of each; Quantity {1, 0, 3}
                // gives one copy of the first piece, none of the second and three of the third.
                int q = quantity.Count == 0 ? 1 : quantity.Count == 1 ? quantity[0] : quantity[k];
                if (q < 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Quantity phải ≥ 0.");
                    return;
                }
                // The fallback name counts valid bars first and then lengths, so an invalid Brep
                // that was skipped shifts the P numbers of everything after it.
                string baseId = k < ids.Count && !string.IsNullOrWhiteSpace(ids[k]) ? ids[k].Trim() : "P" + (k + 1);
                // With more than one copy, each copy is suffixed #1…#q. A quantity of 0 adds
                // nothing, but the piece still uses its index in IDs.
                for (int c = 0; c < q; c++)
                    parts.Add(new NestPart { Id = q > 1 ? baseId + "#" + (c + 1) : baseId, Length = pieces[k].L, Source = k, Shape = k < brepShape.Count ? brepShape[k] : null });
            }
            if (parts.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Số lượng tất cả bằng 0.");
                return;
            }

            // The Escape-key check is passed as a delegate so the engine can poll it for
            // cancellation. SmGh.UnitToMm passes the document unit scale.
            NestResult result = ProfileNestEngine.Run(
                parts, stock, kerf, head, tail, 2000000L,
                SmGh.UnitToMm, common, Grasshopper.Kernel.GH_Document.IsEscapeKeyDown);
            // The report is set before the Ok check, so it still reaches its output when nesting
            // fails.
            DA.SetData(9, result.Report);
            if (!result.Ok)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, result.Error);
                return;
            }
            // A result that is not proven optimal is only a remark; layout and outputs are still
            // produced.
            if (!result.Optimal)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Chưa chứng minh được tối ưu trong giới hạn tìm kiếm — cận dưới " +
                                  result.LowerBound + " cây.");

            // Bày lên cây. Cây j nằm ngửa theo X ở hàng Y = j × khe hàng; hàng đủ xa nhau để chi tiết
            // của cây này không chạm cây kia dù tiết diện thế nào.
            double maxW = bBoxes.Count == 0 ? 0 : bBoxes.Max(b => Math.Max(b.Max.Y - b.Min.Y, b.Max.Z - b.Min.Z));
            // An explicit positive spacing wins. Otherwise the gap is the larger of twice the
            // widest section and 2 % of stock. Example: widest 60, stock 6000 gives max(120, 120)
            // = 120. With lengths only, maxW is 0 and the gap is 0.02 × stock.
            double gap = double.IsFinite(given) && given > 0 ? given : Math.Max(2 * maxW, 0.02 * stock);

            var layout = new List<Brep>();
            var stockLines = new List<Line>();
            var barIdx = new int[parts.Count];
            var position = new double[parts.Count];
            var transforms = new Transform[parts.Count];
            var geometry = new List<List<GeometryBase>>();
            // Maps each part object back to its index in the expanded input order, so Bar,
            // Position and Transform follow input order rather than bar order.
            var slot = new Dictionary<NestPart, int>(parts.Count);
            for (int i = 0; i < parts.Count; i++) slot[parts[i]] = i;
            foreach (var bin in result.Bars)
            {
                stockLines.Add(new Line(new Point3d(0, bin.Index * gap, 0), new Point3d(stock, bin.Index * gap, 0)));
                var barGeometry = new List<GeometryBase>();
                foreach (var (np, off) in bin.Parts)
                {
                    int idx = slot[np];
                    // Bar numbers are reported from 1, while bin.Index counts from 0.
                    barIdx[idx] = bin.Index + 1;
                    position[idx] = off;
                    var t = pieces[np.Source].Src;
                    // transform = hình gốc → vị trí trên cây đã bày (kể cả xoay/lật khi cắt chung) — cùng phép đặt geometry dưới.
                    transforms[idx] = Transform.Translation(off, bin.Index * gap, 0);
                    if (t != null)
                    {
                        var bb = bBoxes[ np.Source];
                        // Read right to left: move the bbox start to x = 0 and the section centre
                        // onto the X axis, apply the engine's orientation over the part length,
                        // then slide to the offset. Example: bb.Min.X = 100 and off = 250 put the
                        // part's start at x = 250.
                        var placement = Transform.Translation(off, 0, 0) * ProfileNestEngine.Orient(np.Orientation, np.Length) * Transform.Translation(-bb.Min.X, -bb.Center.Y, -bb.Center.Z);
                        transforms[idx] = Transform.Translation(0, bin.Index * gap, 0) * placement;
                        var p = t.DuplicateBrep();
                        p.Transform(placement);          // đầu tại x = off
                        // The export copy is taken before the row shift, so each bar file holds
                        // its parts along the +X axis at y = z = 0.
                        if (doExport) barGeometry.Add(p.DuplicateBrep()); // export dùng hệ toạ độ cây (trục +X)
                        p.Transform(Transform.Translation(0, bin.Index * gap, 0));
                        layout.Add(p);
                    }
                }
                // Added for every bin, even an empty one, so geometry[i] stays aligned with
                // result.Bars and the file numbers follow bar order.
                geometry.Add(barGeometry);
            }

            DA.SetDataList(0, layout);
            DA.SetDataList(1, stockLines);
            DA.SetDataList(2, barIdx);
            DA.SetDataList(3, position);
            // Each plan line lists the part IDs and lengths with an orientation label, then the
            // used length and offcut formatted in the current culture.
            DA.SetDataList(4, result.Bars.Select(b => string.Format(ci, "Cây {0}: {1} · dùng {2:0.###} · dư {3:0.###}",
                b.Index + 1, string.Join(" + ", b.Parts.Select(x => $"{x.Item1.Id} {x.Item1.Length.ToString("0.###", ci)}{OrientLabel(x.Item1.Orientation)}")), b.Used, b.Offcut)));
            DA.SetData(5, result.Bars.Count);
            // Utilization is converted from a fraction to a percentage.
            DA.SetData(6, result.Utilization * 100);
            DA.SetDataList(7, result.Bars.Select(b => b.Offcut));
            DA.SetDataList(10, transforms);

            var files = new List<string>();
            if (doExport)
            {
                // When every part came from Lengths there is nothing to write. This is a warning
                // and the other outputs stay set.
                if (geometry.All(g => g.Count == 0))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có hình (chỉ Lengths) — không có gì để xuất.");
                }
                else
                {
                    // Each of these three checks stops the solve with an error, before Files or
                    // Message is set.
                    if (!NumberedExportEngine.TryNormalizePrefix(prefix, out string cleanPrefix, out string prefixProblem))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Prefix: " + prefixProblem);
                        return;
                    }
                    if (!NumberedExportEngine.TryNormalizeFormats(formats, out string[] formatKeys, out string formatProblem))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, formatProblem);
                        return;
                    }
                    if (!NumberedExportEngine.TryPrepareDirectory(folder, out string outputFolder, out string folderProblem))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, folderProblem);
                        return;
                    }

                    var exportItems = new List<NumberedExportItem>();
                    for (int i = 0; i < geometry.Count; i++)
                    {
                        if (geometry[i].Count == 0) continue;
                        // Names use the bar's position in geometry, so bars without geometry are
                        // skipped but leave gaps in the numbering. Example: if bar 2 is
                        // length-only, the files are NEST-01 and NEST-03.
                        exportItems.Add(new NumberedExportItem(
                            cleanPrefix + "-" + (i + 1).ToString("00", CultureInfo.InvariantCulture),
                            geometry[i], new Point3d(stock / 2, 0, 0)));
                    }
                    var exportOutcome = NumberedExportEngine.Export(
                        exportItems,
                        outputFolder,
                        formatKeys,
                        Rhino.RhinoDoc.ActiveDoc,
                        Grasshopper.Kernel.GH_Document.IsEscapeKeyDown);
                    files.AddRange(exportOutcome.Files);
                    // Only log lines containing "HỎNG" are raised as errors; other log lines are
                    // not shown.
                    foreach (string log in exportOutcome.Log.Where(l => l.Contains("HỎNG"))) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, log);
                }
            }

            DA.SetDataList(8, files);
            // The component label shows the bar count, the utilization to one decimal and an
            // "optimal" tag when it was proven.
            Message = string.Format(ci, "{0} cây · {1:0.#} %{2}", result.Bars.Count, result.Utilization * 100,
                result.Optimal ? " · tối ưu" : "");
        }

        /// <summary>
        /// Codes 0–3 are rotations of k × 90°. Codes from 4 up add a flip, with rotation (k − 4) ×
        /// 90°. Example: 6 gives "lật + xoay 180°".
        /// </summary>
        private static string OrientLabel(int k) => k switch
        {
            0 => "", 1 => " (xoay 90°)", 2 => " (xoay 180°)", 3 => " (xoay 270°)", 4 => " (lật)",
            _ => " (lật + xoay " + ((k - 4) * 90) + "°)",
        };

        /// <summary>
        /// Tiết diện của <paramref name="brep"/> lấy từ bộ nhớ đệm khi cùng dung sai; một tiết diện đã dùng
        /// trong lần chạy này thì phân tích lại để mỗi thanh có bản riêng.
        /// </summary>
        private NestShape CachedShape(Brep brep, double tol, HashSet<NestShape> used)
        {
            // A cached entry is reused only when its tolerance matches and its shape has not
            // already been handed out in this solve. A null shape is returned as is, since there
            // is no instance to share.
            if (_shapes.TryGetValue(brep, out var entry) && entry.Tol.Equals(tol)
                && (entry.Shape == null || !used.Contains(entry.Shape)))
            {
                if (entry.Shape != null) used.Add(entry.Shape);
                return entry.Shape;
            }
            // A second copy of the same Brep in one solve lands here and gets a freshly analysed
            // NestShape of its own.
            var shape = Shape(brep, tol);
            // The cache is written only when there is no entry or the tolerance changed. A fresh
            // duplicate made for an already-cached Brep is not stored.
            if (entry == null || !entry.Tol.Equals(tol))
                _shapes.AddOrUpdate(brep, new ShapeEntry { Tol = tol, Shape = shape });
            if (shape != null) used.Add(shape);
            return shape;
        }

        /// <summary>Tiết diện đã phân tích của một Brep, kèm dung sai đã dùng.</summary>
        private sealed class ShapeEntry
        {
            public double Tol;
            public NestShape Shape;
        }

        /// <summary>
        /// Phân tích thanh thẳng dọc X: tiết diện lớn nhất trong bảy mặt cắt ngang, các đối xứng của nó và hai đầu
        /// phẳng (vát) của thanh. <c>null</c> nếu thanh quá nhỏ hoặc không có mặt cắt kín.
        /// </summary>
        public static NestShape Shape(Brep brep, double tol)
        {
            if (brep == null || !brep.IsValid) return null;
            var bbox = brep.GetBoundingBox(true);
            double x0 = bbox.Min.X, x1 = bbox.Max.X, len = x1 - x0, cy = bbox.Center.Y, cz = bbox.Center.Z;
            double across = Math.Max(bbox.Max.Y - bbox.Min.Y, bbox.Max.Z - bbox.Min.Z);
            // The negated comparisons also reject NaN extents. Bars no longer or wider than 10 ×
            // tolerance give null.
            if (!(len > 10 * tol) || !(across > 10 * tol)) return null;

            Curve[] section = null;
            double bestArea = -1;
            // Seven cross-sections are cut at 1/8 … 7/8 of the length, away from the ends where
            // bevels change the section.
            for (int s = 1; s <= 7; s++)
            {
                var slice = new Plane(new Point3d(x0 + len * s / 8.0, cy, cz), Vector3d.YAxis, Vector3d.ZAxis);
                if (!Intersection.BrepPlane(brep, slice, tol, out var curves, out _) || curves == null || curves.Length == 0) continue;
                var closed = Curve.JoinCurves(curves, 10 * tol);
                // A slice is discarded if any joined curve stays open, so the chosen section is
                // always made of closed loops.
                if (closed.Any(c => !c.IsClosed)) continue;
                double area = 0;
                foreach (var c in closed)
                    using (var amp = AreaMassProperties.Compute(c))
                        area += (c.ClosedCurveOrientation(slice) == CurveOrientation.CounterClockwise ? 1 : -1) * (amp?.Area ?? 0);
                // A slice replaces the current best only if it is larger by more than a tiny
                // margin, so on ties the earliest slice is kept.
                if (Math.Abs(area) <= bestArea + 1e-9 * across * across) continue;
                bestArea = Math.Abs(area);
                section = closed;
            }
            if (section == null) return null;

            var s2 = new NestShape { Length = len };
            var pts = new List<Point3d>();
            foreach (var c in section)
            {
                // Adds 96 evenly spaced points plus the exact polyline vertices when a loop is a
                // polyline, so corners are represented exactly.
                c.DivideByCount(96, true, out var dp);
                if (dp != null) pts.AddRange(dp);
                if (c.TryGetPolyline(out var poly)) pts.AddRange(poly);
            }
            // Section points are stored in (Y, Z) relative to the bbox centre, the same axis the
            // layout moves parts onto.
            s2.Section = pts.Select(p => new Point2d(p.Y - cy, p.Z - cz)).ToList();
            double gtol = Math.Max(10 * tol, 1e-4 * across);
            // Group element 0 is skipped. Each other element is accepted only if every mapped
            // sample lies within gtol of the section. When no curve point lies within 2 × gtol,
            // ClosestPoint fails, best stays MaxValue and the element is rejected.
            for (int g = 1; g < ProfileNestEngine.Group.Length; g++)
            {
                bool ok = true;
                foreach (var v in s2.Section)
                {
                    var mp = ProfileNestEngine.Map(g, v);
                    // All sample points lie on the chosen slice plane, so the X of the first point
                    // is that slice's X.
                    var probe = new Point3d(pts[0].X, cy + mp.X, cz + mp.Y);
                    double best = double.MaxValue;
                    foreach (var c in section)
                        if (c.ClosestPoint(probe, out var tc, gtol * 2)) best = Math.Min(best, c.PointAt(tc).DistanceTo(probe));
                    if (best > gtol) { ok = false; break; }
                }
                if (ok) s2.Symmetries.Add(g);
            }
            double reach = Math.Max(10 * tol, 1e-7 * len);
            // If an end has no single planar cut covering the section, it is treated as square:
            // not bevelled, at 0 or len.
            s2.Start = EndOp(true) ?? new NestEnd(false, 0, Vector2d.Zero);
            s2.End = EndOp(false) ?? new NestEnd(false, len, Vector2d.Zero);
            return s2;

            NestEnd EndOp(bool start)
            {
                var cands = new List<Plane>();
                double areaSum = 0;
                foreach (var f in brep.Faces)
                    if (f.TryGetPlane(out var fp, tol) && Math.Abs(fp.ZAxis.X) >= 0.05)
                    {
                        using var dup = f.DuplicateFace(false);
                        var fb = dup.GetBoundingBox(true);
                        // A face counts for an end only if it reaches within `reach` of that end
                        // of the bbox.
                        if (!(start ? fb.Min.X <= x0 + reach : fb.Max.X >= x1 - reach)) continue;

                        cands.Add(fp);
                        using var amp = AreaMassProperties.Compute(dup, true, false, false, false);
                        // Each face's area is projected onto the YZ plane by multiplying by
                        // |normal.X|.
                        areaSum += (amp?.Area ?? 0) * Math.Abs(fp.ZAxis.X);
                    }
                // The projected end faces must match the section area within 0.1 %, so together
                // they cover the whole section.
                if (Math.Abs(areaSum - bestArea) > 1e-3 * bestArea) return null;
                if (cands.Count == 0) return null;
                var plane = cands[0];
                foreach (var q in cands)
                    if (Math.Abs(Math.Abs(q.ZAxis * plane.ZAxis) - 1) > 1e-9 || Math.Abs(plane.DistanceTo(q.Origin)) > 10 * tol) return null;
                var zax = plane.ZAxis;
                // Solving the plane for x gives x = ox − (ny(y − oy) + nz(z − oz)) / nx. So perp
                // is the change in cut position per unit of section Y and Z, and base1 is the
                // cut's x at the section centre, measured from x0.
                var perp = new Vector2d(-zax.Y / zax.X, -zax.Z / zax.X);
                double base1 = plane.Origin.X - (zax.Y * (cy - plane.Origin.Y) + zax.Z * (cz - plane.Origin.Z)) / zax.X - x0;
                double sMin = double.MaxValue, sMax = double.MinValue;
                // Traces the cut position at every section point. Example: normal (1, 1, 0)/√2
                // through the centre at x0 + 20 gives perp (−1, 0) and base1 = 20; section y ∈
                // [−20, 20] gives t from 40 down to 0.
                foreach (var p in s2.Section) { double t2 = base1 + perp.X * p.X + perp.Y * p.Y; sMin = Math.Min(sMin, t2); sMax = Math.Max(sMax, t2); }
                double near = start ? sMin : sMax, end = start ? 0 : len;
                // The cut's nearest point must reach the bar end, 0 for the start or len for the
                // end, within max(20 × tol, 1e-6 × len).
                if (Math.Abs(near - end) > Math.Max(20 * tol, 1e-6 * len)) return null;
                // Shifts base1 by the small residual so the cut's extreme point lands exactly on
                // the bar end.
                return new NestEnd(true, base1 + (end - near), perp);
            }
        }
    }
}
