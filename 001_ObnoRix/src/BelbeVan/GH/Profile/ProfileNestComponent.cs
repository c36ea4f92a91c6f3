/*
 * Turns straight bar solids and plain lengths into a cutting plan on fixed-length stock bars, then
 * lays the result out in Rhino and can export one file per stock bar. Inputs are expanded by
 * quantity into one part per piece. The parts go to ProfileNestEngine.Run, whose bar assignments
 * drive every output. When common cut is on, Shape reads each solid's cross-section, its
 * symmetries and its end bevels so the engine can rotate or flip parts and share bevel cuts. With
 * common cut off, each part carries no shape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel;
using BelbeVan.GH.MetalDesign;
using BelbeVan.GH.Tube;
using BelbeVan.Helps;
using BelbeVan.Utils.Profile;
using BelbeVan.Utils.Tube;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace BelbeVan.GH.Profile
{
    /// <summary>
    /// Grasshopper component built on LicensedGHComponent; all solving happens in
    /// SolveLicensedInstance.
    /// </summary>
    public class ProfileNestComponent : LicensedGHComponent
    {
        public ProfileNestComponent()
            : base("Profile Nest", "PNest",
                "Xếp thanh lên cây nguyên liệu (cây 6 m của laser ống / cưa): ÍT CÂY NHẤT, có khe giữa chi tiết, cắt bỏ đầu cây, đuôi kẹp không dùng.\n" +
                "Nhận thanh thẳng (Straight của Profile Bend — dài theo X) và/hoặc chiều dài. Giải chính xác bằng nhánh cận (báo TỐI ƯU khi chứng\n" +
                "minh được), ra bố trí, phần dư từng cây, xuất mỗi cây một file STP.",
                "ObnoRix", "Tube")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBrepParameter("Bars", "B", "Thanh THẲNG nằm dọc X (output Straight của Profile Bend). Chiều dài = khung bao theo X.", GH_ParamAccess.list);
            p.AddNumberParameter("Lengths", "L", "Chiều dài chi tiết (đơn vị tài liệu) — thêm sau Bars, khi không có hình.", GH_ParamAccess.list);
            p.AddTextParameter("IDs", "ID", "Tên chi tiết theo thứ tự Bars rồi Lengths. Trống = P1, P2…", GH_ParamAccess.list);
            p.AddIntegerParameter("Quantity", "Q", "Số lượng mỗi chi tiết (một số = cho tất cả).", GH_ParamAccess.list, 1);
            p.AddNumberParameter("Stock", "S", "Chiều dài cây nguyên liệu (đơn vị tài liệu; 6000 = 6 m khi tài liệu tính mm).", GH_ParamAccess.item, 6000.0);
            p.AddNumberParameter("Kerf", "K", "Khe giữa hai chi tiết trên cây: bề rộng vết cắt + khoảng an toàn của máy.", GH_ParamAccess.item, 3.0);
            p.AddNumberParameter("Head", "H", "Cắt bỏ đầu cây (làm vuông đầu).", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Tail", "T", "Đuôi cây không cắt được (mâm cặp / phôi kẹp cuối).", GH_ParamAccess.item, 0.0);
            p.AddNumberParameter("Row spacing", "Sp", "Khoảng cách giữa các cây khi bày ra (trống = tự tính theo tiết diện).", GH_ParamAccess.item);
            p.AddTextParameter("Prefix", "Px", "Tên file mỗi cây: Prefix-01, Prefix-02…", GH_ParamAccess.item, "NEST");
            p.AddTextParameter("Folder", "F", "Thư mục xuất (đường dẫn tuyệt đối).", GH_ParamAccess.item);
            p.AddTextParameter("Formats", "Fmt", "Định dạng xuất: stp, step, igs, 3dm…", GH_ParamAccess.list, "stp");
            p.AddBooleanParameter("Export", "E", "True = renvabex mỗi cây một file (các chi tiết đặt đúng vị trí trên cây, trục +X).", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Common cut", "CC", "Cắt CHUNG đầu vát: thanh có đầu vát (khung hàn góc vát) được xoay / lật đầu–đuôi để hai mặt vát song song kề nhau dùng MỘT vết cắt (bớt tam giác vát + một khe; khe đo vuông góc mặt vát). Chỉ bật khi máy cắt được vết chung. False = xếp theo khung bao như cũ.", GH_ParamAccess.item, false);
            // Bars, Lengths, IDs, Row spacing and Folder may be left empty. Row spacing has no
            // default, so an empty input keeps it at NaN.
            foreach (int i in new[] { 0, 1, 2, 8, 10 }) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddBrepParameter("Layout", "Lay", "Thanh đã bày lên từng cây (cây j ở hàng j theo Y).", GH_ParamAccess.list);
            p.AddLineParameter("Stock", "S", "Cây nguyên liệu (đường dọc X, hàng j).", GH_ParamAccess.list);
            p.AddIntegerParameter("Bar", "Bi", "Cây của từng chi tiết (theo thứ tự nhập, đã trải số lượng), đếm từ 1.", GH_ParamAccess.list);
            p.AddNumberParameter("Position", "Pos", "Vị trí đầu chi tiết trên cây, tính từ đầu cây.", GH_ParamAccess.list);
            p.AddTextParameter("Plan", "P", "Mỗi cây một dòng: chi tiết, dùng, dư.", GH_ParamAccess.list);
            p.AddIntegerParameter("Count", "N", "Số cây.", GH_ParamAccess.item);
            p.AddNumberParameter("Utilization", "U", "Tỉ lệ dùng vật liệu (%).", GH_ParamAccess.item);
            p.AddNumberParameter("Offcuts", "Off", "Đoạn dư từng cây (kể cả đuôi kẹp).", GH_ParamAccess.list);
            p.AddTextParameter("Files", "Fi", "File đã renvabex.", GH_ParamAccess.list);
            p.AddTextParameter("Report", "R", "Tóm tắt: số cây, cận dưới, tối ưu hay chưa.", GH_ParamAccess.item);
            p.AddTransformParameter("Transform", "X", "Phép đặt từng chi tiết (hình gốc → vị trí trên cây đã bày, kể cả xoay / lật khi cắt chung), cùng thứ tự Bar.", GH_ParamAccess.list);
        }

        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            var bars = new List<Brep>(); var lens = new List<double>(); var ids = new List<string>(); var qtys = new List<int>();
            // These defaults match the registered defaults. spacing starts as NaN so that an unset
            // input falls back to automatic spacing.
            double stock = 6000, kerf = 3, head = 0, tail = 0, spacing = double.NaN;
            string prefix = "NEST", folder = ""; var formats = new List<string>(); bool export = false; bool common = false;
            DA.GetDataList(0, bars); DA.GetDataList(1, lens); DA.GetDataList(2, ids); DA.GetDataList(3, qtys);
            DA.GetData(4, ref stock); DA.GetData(5, ref kerf); DA.GetData(6, ref head); DA.GetData(7, ref tail); DA.GetData(8, ref spacing);
            DA.GetData(9, ref prefix); DA.GetData(10, ref folder); DA.GetDataList(11, formats); DA.GetData(12, ref export); DA.GetData(13, ref common);
            var ci = CultureInfo.CurrentCulture;
            // Chi tiết = thanh thẳng; chiều dài theo X.
            var items = new List<(double len, Brep brep)>(); var boxes = new List<BoundingBox>(); var shapes = new List<NestShape>();
            // items, boxes and shapes stay index-aligned only for brep items. Lengths are appended
            // to items afterwards, so they have no box or shape entry.
            foreach (var brep in bars)
            {
                // Null or invalid breps are skipped without a message, so later IDs and quantities
                // line up with the valid breps only.
                if (brep == null || !brep.IsValid) continue;
                var bb = brep.GetBoundingBox(true);
                double sx = bb.Max.X - bb.Min.X;
                // Length is always the X extent of the bounding box. A bar lying along Y or Z
                // still gets used, but with the wrong length, so this only warns.
                if (sx < Math.Max(bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z))
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Thanh {items.Count + 1} không nằm dọc X — chiều dài đo theo X ({sx.ToString("0.###", ci)}). Dùng output Straight của Profile Bend.");
                items.Add((sx, brep)); boxes.Add(bb);
                // Thử nhận tiết diện + các vị trí không đổi; không nhận được → khung bao (an toàn).
                shapes.Add(common ? Shape(brep, SmGh.DocTolerance) : null);
            }
            // Length-only items carry a null brep. They produce plan and position output but no
            // layout geometry.
            foreach (var l in lens) { items.Add((l, null)); }
            if (items.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Chưa có thanh (Bars) hay chiều dài (Lengths)."); return; }
            // Quantity is one shared value or one value per item. An empty list means 1 each.
            if (qtys.Count > 1 && qtys.Count != items.Count) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Quantity phải là một số hoặc đúng {items.Count} số (mỗi chi tiết một)."); return; }
            var parts = new List<NestPart>();
            for (int i = 0; i < items.Count; i++)
            {
                int q = qtys.Count == 0 ? 1 : qtys.Count == 1 ? qtys[0] : qtys[i];
                if (q < 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Quantity phải ≥ 0."); return; }
                // Names come from IDs by item index. A missing or blank ID becomes P{i+1}. With
                // quantity 3, ID "A" yields A#1, A#2, A#3, and quantity 0 drops the item entirely.
                string baseId = i < ids.Count && !string.IsNullOrWhiteSpace(ids[i]) ? ids[i].Trim() : $"P{i + 1}";
                for (int k = 0; k < q; k++)
                    parts.Add(new NestPart { Id = q > 1 ? $"{baseId}#{k + 1}" : baseId, Length = items[i].len, Source = i, Shape = i < shapes.Count ? shapes[i] : null });
            }
            if (parts.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Số lượng tất cả bằng 0."); return; }

            // Stock, kerf, head and tail are passed through in document units, along with the
            // unit-to-mm factor and the common-cut switch.
            var res = ProfileNestEngine.Run(parts, stock, kerf, head, tail, 2_000_000, SmGh.UnitToMm, common);
            // The report is written before the Ok check, so it reaches the output even when the
            // engine fails.
            DA.SetData(9, res.Report);
            if (!res.Ok) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, res.Error); return; }
            if (!res.Optimal) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Chưa chứng minh được tối ưu trong giới hạn tìm kiếm — cận dưới {res.LowerBound} cây.");

            // Bày lên cây (+X, cây j ở hàng j theo Y).
            double maxsec = boxes.Count == 0 ? 0 : boxes.Max(b => Math.Max(b.Max.Y - b.Min.Y, b.Max.Z - b.Min.Z));
            // An explicit positive spacing wins. Otherwise the rows are max(2 × largest section,
            // 2% of stock) apart. For a 50 section on 6000 stock that is max(100, 120) = 120.
            // Lengths-only input gives 0.02 × stock.
            double row = double.IsFinite(spacing) && spacing > 0 ? spacing : Math.Max(2 * maxsec, 0.02 * stock);
            var layout = new List<Brep>(); var stockBars = new List<Line>();
            // These arrays are indexed in expanded part order, not in bar order, so the Bar,
            // Position and Transform outputs follow the input sequence.
            var sources = new int[parts.Count]; var positions = new double[parts.Count]; var transforms = new Transform[parts.Count];
            var groups = new List<List<GeometryBase>>();
            foreach (var bar in res.Bars)
            {
                stockBars.Add(new Line(new Point3d(0, bar.Index * row, 0), new Point3d(stock, bar.Index * row, 0)));
                var grp = new List<GeometryBase>();
                foreach (var (part, pos) in bar.Parts)
                {
                    // This finds the part's slot in the expanded list, which is what keeps the
                    // per-part outputs in input order.
                    int gi = parts.IndexOf(part);
                    // Bar numbers are reported from 1, while bar.Index counts from 0.
                    sources[gi] = bar.Index + 1; positions[gi] = pos;
                    var brep = items[part.Source].brep;
                    // Length-only parts get a plain translation to their position on row j.
                    transforms[gi] = Transform.Translation(pos, bar.Index * row, 0);
                    if (brep != null)
                    {
                        var bb = boxes[part.Source];
                        // Đặt: về khung bao gốc → xoay / lật theo phương hướng → vào vị trí trên cây.
                        var place = Transform.Translation(pos, 0, 0) * ProfileNestEngine.Orient(part.Orientation, part.Length) *
                                    Transform.Translation(-bb.Min.X, -bb.Center.Y, -bb.Center.Z);
                        transforms[gi] = Transform.Translation(0, bar.Index * row, 0) * place;
                        var placed = brep.DuplicateBrep();
                        placed.Transform(place);
                        // The copy taken before the row offset keeps every exported bar on the X
                        // axis at Y = 0.
                        grp.Add(placed.DuplicateBrep()); // tách riêng để xuất từng file
                        placed.Transform(Transform.Translation(0, bar.Index * row, 0));
                        layout.Add(placed);
                    }
                }
                groups.Add(grp);
            }

            DA.SetDataList(0, layout); DA.SetDataList(1, stockBars); DA.SetDataList(2, sources); DA.SetDataList(3, positions);
            // Each line lists the bar number, every part with its length and orientation label,
            // the used length and the offcut, formatted in the current culture.
            DA.SetDataList(4, res.Bars.Select(b => string.Format(ci, "Cây {0}: {1} · dùng {2:0.###} · dư {3:0.###}", b.Index + 1,
                string.Join(" + ", b.Parts.Select(x => x.Item1.Id + " " + x.Item1.Length.ToString("0.###", ci) + OrientLabel(x.Item1.Orientation))), b.Used, b.Offcut)));
            // Utilization is multiplied by 100 here to give a percentage.
            DA.SetData(5, res.Bars.Count); DA.SetData(6, res.Utilization * 100); DA.SetDataList(7, res.Bars.Select(b => b.Offcut));
            DA.SetDataList(10, transforms);

            var files = new List<string>();
            if (export)
            {
                // Groups only hold breps, so input made only of lengths gives nothing to export.
                if (groups.All(g => g.Count == 0)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Không có hình (chỉ Lengths) — không có gì để xuất."); }
                else
                {
                    // A failed prefix, format or folder check returns early. The Files output and
                    // the component message are then left unset.
                    if (!NumberedExportEngine.TryNormalizePrefix(prefix, out var safePrefix, out var perr)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Prefix: " + perr); return; }
                    if (!NumberedExportEngine.TryNormalizeFormats(formats, out var fmts, out var ferr)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ferr); return; }
                    if (!NumberedExportEngine.TryPrepareDirectory(folder, out var dir, out var derr)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, derr); return; }
                    var items2 = new List<NumberedExportItem>();
                    for (int i = 0; i < groups.Count; i++)
                        if (groups[i].Count > 0)
                            items2.Add(new NumberedExportItem(safePrefix + "-" + (i + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture), groups[i], new Point3d(stock / 2, 0, 0)));
                    var r = NumberedExportEngine.Export(items2, dir, fmts, Rhino.RhinoDoc.ActiveDoc);
                    files.AddRange(r.Files);
                    // Only export log lines containing the failure marker become error messages;
                    // other log lines are dropped.
                    foreach (var line in r.Log.Where(l => l.Contains("HỎNG")))
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, line);
                }
            }
            DA.SetDataList(8, files);
            Message = string.Format(ci, "{0} cây · {1:0.#} %{2}", res.Bars.Count, res.Utilization * 100, res.Optimal ? " · tối ưu" : "");
        }

        /// <summary>
        /// Builds a NestShape from a solid along X: its largest interior cross-section, the group
        /// elements that leave that section unchanged, and each end as a single bevel plane. It
        /// returns null when no closed section is found.
        /// </summary>
        public static NestShape Shape(Brep brep, double tol)
        {
            if (brep == null || !brep.IsValid) return null;
            var bb = brep.GetBoundingBox(true);
            double x0 = bb.Min.X, x1 = bb.Max.X, len = x1 - x0, cy = bb.Center.Y, cz = bb.Center.Z;
            double section = Math.Max(bb.Max.Y - bb.Min.Y, bb.Max.Z - bb.Min.Z);
            // The negated comparisons also reject NaN extents.
            if (!(len > 10 * tol) || !(section > 10 * tol)) return null;

            // Mặt cắt vuông góc trục X tại 7 vị trí khác nhau, chọn mặt cắt lớn nhất (ổn định).
            Curve[] bestSec = null;
            double bestArea = -1;
            // Sections are taken at 1/8 … 7/8 of the length, which keeps them away from the
            // bevelled ends.
            for (int s = 1; s <= 7; s++)
            {
                var pl = new Plane(new Point3d(x0 + len * s / 8.0, cy, cz), Vector3d.YAxis, Vector3d.ZAxis);
                if (!Intersection.BrepPlane(brep, pl, tol, out var curves, out _) || curves == null || curves.Length == 0) continue;
                var closed = Curve.JoinCurves(curves, 10 * tol);
                // If any joined curve is open, the whole station is discarded.
                if (closed.Any(c => !c.IsClosed)) continue; // mặt cắt hở — bỏ qua vị trí này
                double sum = 0;
                foreach (var c in closed)
                {
                    var area = AreaMassProperties.Compute(c)?.Area ?? 0;
                    // Outer loops count positive and holes negative. A tube with a 100 outer loop
                    // and a 64 hole gives 36.
                    sum += (c.ClosedCurveOrientation(pl) == CurveOrientation.CounterClockwise ? 1 : -1) * area; // lỗ trừ
                }
                // A strict increase with a tiny relative margin keeps the first of several equal
                // sections.
                if (Math.Abs(sum) > bestArea + 1e-9 * section * section) { bestArea = Math.Abs(sum); bestSec = closed; }
            }
            if (bestSec == null) return null;

            var shape = new NestShape { Length = len };
            // Tiết diện (y, z) từ các đường cong (lấy mẫu dày + đỉnh polyline).
            var pts = new List<Point3d>();
            foreach (var c in bestSec)
            {
                // 96 divisions plus the polyline vertices make sure sharp corners are sampled.
                c.DivideByCount(96, true, out var dp);
                if (dp != null) pts.AddRange(dp);
                if (c.TryGetPolyline(out var poly)) pts.AddRange(poly);
            }
            // Section points are relative to the bounding-box centre, the same axis the layout
            // transform centres on.
            shape.Section = pts.Select(p => new Point2d(p.Y - cy, p.Z - cz)).ToList();

            // Đối xứng: mọi phép trong nhóm giữ nguyên tiết diện (mỗi điểm ảnh nằm trên đường cắt).
            double symTol = Math.Max(10 * tol, 1e-4 * section);
            // Group element 0 is neither tested nor added.
            for (int g = 1; g < ProfileNestEngine.Group.Length; g++)
            {
                bool stays = true;
                foreach (var p in shape.Section)
                {
                    var m = ProfileNestEngine.Map(g, p);
                    // The mapped point is placed back in the plane of the chosen section, using
                    // the X of the first sample.
                    var test = new Point3d(pts[0].X, cy + m.X, cz + m.Y);
                    double d = double.MaxValue;
                    // The search is limited to 2 × symTol. If no curve is within reach, d stays at
                    // MaxValue and the element fails.
                    foreach (var c in bestSec) if (c.ClosestPoint(test, out var t, symTol * 2)) d = Math.Min(d, c.PointAt(t).DistanceTo(test));
                    if (d > symTol) { stays = false; break; }
                }
                if (stays) shape.Symmetries.Add(g);
            }

            // Đầu vát chung: các mặt phẳng ở đầu mút phải nằm trên cùng một mặt phẳng cắt.
            double reach = Math.Max(10 * tol, 1e-7 * len);
            // An end that fails any bevel test becomes a plain square end at 0 or len.
            shape.Start = TipEnd(true) ?? new NestEnd(false, 0, Vector2d.Zero);
            shape.End = TipEnd(false) ?? new NestEnd(false, len, Vector2d.Zero);
            return shape;

            NestEnd TipEnd(bool start)
            {
                var planes = new List<Plane>(); double area = 0;
                foreach (var f in brep.Faces)
                {
                    if (!f.TryGetPlane(out var pl, tol)) continue;
                    var n = pl.ZAxis;
                    // Faces with almost no X component in their normal are side faces of the bar,
                    // not end faces.
                    if (Math.Abs(n.X) < 0.05) continue; // mặt dọc thân thanh
                    var face = f.DuplicateFace(false);
                    var fb = face.GetBoundingBox(true);
                    bool atEnd = start ? fb.Min.X <= x0 + reach : fb.Max.X >= x1 - reach;
                    if (!atEnd) continue;
                    planes.Add(pl);
                    // Multiplying by |n.X| gives the face area projected onto the YZ plane, which
                    // is comparable with the section area.
                    area += (AreaMassProperties.Compute(face, true, false, false, false)?.Area ?? 0) * Math.Abs(n.X);
                }
                // Diện tích chiếu của các mặt đầu phải bằng tiết diện — nếu không thì không phải một vết cắt.
                if (Math.Abs(area - bestArea) > 0.001 * bestArea) return null;
                if (planes.Count == 0) return null;
                var p0 = planes[0];
                foreach (var q in planes)
                    if (Math.Abs(Math.Abs(q.ZAxis * p0.ZAxis) - 1) > 1e-9 || Math.Abs(p0.DistanceTo(q.Origin)) > 10 * tol) return null;
                var n3 = p0.ZAxis;
                // Solving the plane for x gives the slope dx/dy = -nY/nX, and likewise for z. A
                // 45° bevel with n = (0.707, 0.707, 0) gives (-1, 0).
                var normal = new Vector2d(-n3.Y / n3.X, -n3.Z / n3.X); // pháp tuyến trong mặt (y, z), |n| = tan(góc vát)
                // Vị trí mặt vát theo X tại tâm tiết diện, tính từ đầu thanh; phủ = along + normal·(y, z) trên tiết diện.
                double along = p0.Origin.X - (n3.Y * (cy - p0.Origin.Y) + n3.Z * (cz - p0.Origin.Z)) / n3.X - x0;
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var p in shape.Section)
                {
                    // v is where the bevel plane crosses X at this section point. lo and hi are
                    // the bevel's extent along the bar.
                    double v = along + normal.X * p.X + normal.Y * p.Y;
                    lo = Math.Min(lo, v); hi = Math.Max(hi, v);
                }
                // A start bevel must reach down to 0, and an end bevel up to len.
                double cover = start ? lo : hi, want = start ? 0 : len;
                // Vết cắt phải BẰNG mặt vát của đầu (cùng phủ: mép ngoài tại 0 / len) — một vết, không lát thêm bên trong.
                if (Math.Abs(cover - want) > Math.Max(20 * tol, 1e-6 * len)) return null;
                // The offset is nudged by the small remaining error so the outer edge sits exactly
                // at 0 or len.
                return new NestEnd(true, along + (want - cover), normal);
            }
        }

        /// <summary>
        /// Codes 0–3 are rotations in 90° steps and 4 is a flip. Higher codes add (o − 4) × 90°, so
        /// 6 reads as flip + 180°.
        /// </summary>
        private static string OrientLabel(int o) => o switch
        {
            0 => "",
            1 => " (xoay 90°)",
            2 => " (xoay 180°)",
            3 => " (xoay 270°)",
            4 => " (lật)",
            _ => " (lật + xoay " + ((o - 4) * 90) + "°)"
        };

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so it must
        /// stay constant.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9C3F5A21-7B4D-4E86-A1C2-3D5E7F9B0A18");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => Helps.Helpers.BitmapFromResource("Icons/ProfileNestComponent");
    }
}
