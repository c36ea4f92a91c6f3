using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing; // REQUIRED for Icon type in .NET 8
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using BelbeVan.Helps;
using BelbeVan.GH;

namespace BelbeVan.GH
{
    /// <summary>
    /// Component that lays out a symmetric column grid in the XY plane at Z=0. Verticals sit at X=0
    /// and ±cumulative offsets, and every row lies at or below Y=0.
    /// </summary>
    public class XGridColumns : LicensedGHComponent
    {
        public XGridColumns()
            : base("XGridColumns",
                   "XGrid",
                   "Tạo lưới gồm cột đứng theo trục Y (tâm tại X=0, Z=0) và cột ngang theo cao độ tuyệt đối.\n" +
                   "Offsets = các khoảng cách giữa các cột đứng liên tiếp (đối xứng qua cột tâm).\n" +
                   "Toàn bộ lưới phát triển theo hướng -Y: đỉnh tại Y=0, kéo xuống dưới.\n" +
                   "Heights = CÁC CAO ĐỘ tuyệt đối (khoảng cách từ Y=0 kéo xuống từng hàng), tăng dần từ trên xuống dưới, CHƯA trừ JH.\n" +
                   "(Đến bản 1.5.31 mã hiểu Heights là khoảng cách từng tầng — file cũ nhập kiểu đó cần cộng dồn.)\n" +
                   "Sinh thêm 1 bộ cột ngang dịch xuống Shift (theo -Y) và xuất danh sách đứng, ngang, giao điểm.\n" +
                   "Các điểm giao trên 2 cột đứng ngoài cùng được dịch về tâm một đoạn ShiftV.\n" +
                   "Thêm bộ line KRT: dùng các HÀNG CHẴN (0,2,4,...), mỗi hàng tạo 1 line theo RowShifts; tất cả sort theo Y giảm dần.",
                   "ObnoRix", "Curves")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Offsets are gaps between neighbouring verticals, not positions. For example, d =
            // 3000, 2000 gives X = -5000, -3000, 0, 3000, 5000.
            p.AddNumberParameter("Offsets",   "d",  "Các khoảng cách a,b,c,... giữa các cột đứng liên tiếp (đối xứng qua cột tâm X=0).", GH_ParamAccess.list);
            // Heights are absolute depths below Y=0 and must strictly increase. Non-positive and
            // infinite values are dropped with a warning before that check runs.
            p.AddNumberParameter("Heights",   "h",  "Danh sách CAO ĐỘ tuyệt đối từng hàng (khoảng cách từ Y=0 kéo xuống), dương, sắp xếp từ trên xuống dưới.\n" +
                                                    "Ví dụ: h = 3000, 6200, 9000 → 3 cột ngang tại Y = -3000; -6200; -9000.\n" +
                                                    "Các giá trị này CHƯA tính JH (JH chỉ dùng để dịch bộ ngang thứ 2).", GH_ParamAccess.list);
            p.AddNumberParameter("JH",        "JH", "Khoảng dịch xuống (theo -Y) của bộ cột ngang thứ 2.", GH_ParamAccess.item, 50);
            p.AddNumberParameter("JV",        "JV", "Khoảng dịch theo trục X của các điểm giao trên 2 cột đứng ngoài cùng, hướng về tâm (X=0).", GH_ParamAccess.item, 0);
            p.AddNumberParameter("LightH",    "Rs", "Danh sách khoảng dịch cho các hàng chẵn (0,2,4,...) của KRT theo -Y.\n" +
                                                    "Rs[0] → hàng 0, Rs[1] → hàng 2, Rs[2] → hàng 4, ...", GH_ParamAccess.list);
            p.AddNumberParameter("OffsetLines", "dL", "Khoảng offset các line phụ từ 2 cột đứng (thứ 2 và kế cuối) về phía tâm X=0.",
                GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddCurveParameter("Verticals",     "V",  "Danh sách cột đứng (cột tâm X=0 và các cột đối xứng, đứng theo trục Y, kéo xuống -Y).", GH_ParamAccess.list);
            p.AddCurveParameter("Horizontals",   "H",  "Danh sách cột ngang (bộ trên + bộ dịch xuống), đã loại bỏ đường ngang trên cùng (bộ 1) và đường cuối cùng (bộ 2), sắp xếp theo Y giảm dần.", GH_ParamAccess.list);
            p.AddPointParameter ("Intersections","P",  "DataTree điểm giao giữa cột đứng và ngang.\nBranch {j} = các điểm trên đường ngang thứ j (từ trái sang phải, từ trên xuống dưới theo -Y).\nCác điểm giao trên 2 cột đứng ngoài cùng được dịch về tâm một đoạn ShiftV.\nKhông bao gồm các điểm giao của 2 đường ngang đã bỏ.", GH_ParamAccess.tree);
            p.AddGeometryParameter("Dims",       "D",  "Các TextDot thể hiện khoảng cách giữa các điểm giao trên hàng trên cùng và cột ngoài cùng bên trái,\nvà khoảng dịch LightH (RowShifts) của các line KRT.", GH_ParamAccess.list);
            p.AddCurveParameter   ("KRT Lines",   "K",  "Các line KRT: từ mỗi HÀNG CHẴN (0,2,4,...) tạo 1 line dịch RowShifts; tất cả sort theo Y từ trên xuống.", GH_ParamAccess.list);
            p.AddCurveParameter   ("Offset Verticals", "VL", "Các line offset từ 2 cột đứng (thứ 2 và kế cuối) về phía tâm X=0.", GH_ParamAccess.list);
        }

        //------------------------------------------------------------------
        // Solve
        //------------------------------------------------------------------
        protected override void SolveLicensedInstance(IGH_DataAccess DA)
        {
            // GetData leaves a variable untouched when its optional input is empty, so these start
            // values stand for JV, LightH and OffsetLines in that case.
            var offsets = new List<double>();
            var heightsRaw = new List<double>();
            double jh = 0.0, jv = 0.0;
            var lightHsRaw = new List<double>();
            double offsetLines = 0.0;

            if (!DA.GetDataList(0, offsets))      return;
            if (!DA.GetDataList(1, heightsRaw))  return;
            if (!DA.GetData    (2, ref jh))      return;
            DA.GetData(3, ref jv);
            DA.GetDataList(4, lightHsRaw);
            DA.GetData(5, ref offsetLines);

            // This is 2^-32, a fixed numeric threshold that does not depend on model units. Inputs
            // at or below it count as zero or as equal.
            double tol = 2.3283064365386963e-10;

            // Giá trị nhập lỗi có thể thành NaN/∞.
            // NaN > 0.0 luôn là false — không lọc trước thì offsetLines vẫn NaN, rớt hết đường offset.
            if (!double.IsFinite(jh) || !double.IsFinite(jv) || !double.IsFinite(offsetLines))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "JH, JV và OffsetLines phải là số hữu hạn.");
                return;
            }
            // A non-finite KRT shift becomes 0 instead of being dropped. Dropping it would move
            // every later shift onto the wrong even row.
            lightHsRaw = lightHsRaw.Select(r => double.IsFinite(r) ? r : 0.0).ToList();

            // --- Validate Heights: tolerance-based ---
            int invalidCount = heightsRaw.Count(h => !(h > tol) || double.IsInfinity(h));
            // The filter keeps the same values that invalidCount treats as valid. NaN fails "h >
            // tol", so it is dropped as well.
            var heights = heightsRaw
                .Where(h => h > tol && !double.IsInfinity(h))
                .ToList();
            if (invalidCount > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Bỏ {invalidCount} giá trị Heights không dương/không hữu hạn.");
            if (heights.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Heights phải có ít nhất một CAO ĐỘ > 0 (tính từ Y=0 kéo xuống).");
                return;
            }

            // Heights là các CAO ĐỘ tuyệt đối (khoảng cách từ Y=0 kéo xuống từng hàng),
            // tăng dần từ trên xuống dưới. Trước đây tài liệu mơ hồ nên mã hiểu là
            // khoảng cách từng tầng — file đã lưu theo cách đó bị đọc sai.
            for (int i = 1; i < heights.Count; i++)
            {
                // Equal or descending depths stop the solve rather than being sorted. Silent
                // sorting would hide input still written as per-storey distances.
                if (heights[i] <= heights[i - 1] + tol)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"Heights là CAO ĐỘ tuyệt đối nên phải tăng dần; Heights[{i}] = {heights[i]:0.##} ≤ Heights[{i - 1}] = {heights[i - 1]:0.##}. " +
                        "Nếu đang nhập khoảng cách từng tầng (cách hiểu đến bản 1.5.31), hãy cộng dồn chúng (Mass Addition → Partial Results).");
                    return;
                }
            }

            // --- Vertical x-coords: cột tâm X=0, các cột đối xứng ±cumsum ---
            var xs = new List<double> { 0.0 };
            double cum = 0.0;
            foreach (double delta in offsets)
            {
                // Non-positive gaps are skipped without adding to the running sum. A skipped gap
                // therefore never leaves a duplicate or zero-width column.
                if (delta > tol && !double.IsInfinity(delta))
                {
                    cum += delta;
                    xs.Add(cum);
                    xs.Add(-cum);
                }
            }
            // Distinct removes the duplicate 0 that would appear if the sum stayed 0. The
            // ascending order makes index 0 the leftmost vertical and the last index the
            // rightmost, which the JV shift and the offset lines rely on.
            xs = xs.Distinct().OrderBy(x => x).ToList();
            // With only the centre line there is no horizontal extent, because xLeft equals
            // xRight.
            if (xs.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Offsets cần ít nhất một khoảng cách dương để có cột đứng ngoài cột tâm.");
                return;
            }

            double xLeft  = xs.Min();
            double xRight = xs.Max();

            // --- Horizontal y-coords (CAO ĐỘ tuyệt đối từ Y=0 kéo xuống từng hàng) ---
            // Danh sách = Y=0 (đỉnh) + mỗi -height_k, và thêm -height_k - jh cho bộ dưới,
            // sắp xếp Y giảm dần → trên→dưới, mọi hàng kéo xuống theo hướng -Y.
            var ys = new List<double> { 0.0 };   // đỉnh hệ cột tại Y = 0
            // Each depth adds a top-set row at -h. When JH is non-zero it also adds a second-set
            // row at -h - JH. For example, h = 3000, 6200 with JH = 50 gives Y = 0, -3000, -3050,
            // -6200, -6250.
            foreach (double h in heights)
            {
                // Bộ hàng trên: cao độ tuyệt đối = h
                ys.Add(-h);
                // Bộ hàng dưới: dịch thêm jh
                if (Math.Abs(jh) > tol) ys.Add(-h - jh);
            }
            // Distinct merges a second-set row with a later top-set row when -h_k - JH lands
            // exactly on -h_(k+1), so that level yields one row.
            ys = ys.Distinct().OrderByDescending(v => v).ToList();

            // --- Khoảng kéo dài cột đứng xuống dưới hàng thấp nhất ---
            double minH = heights[0];
            // minH is the smallest gap between consecutive rows, counting Y=0 to the first depth.
            // For example, h = 3000, 6200, 9000 gives min(3000, 3200, 2800) = 2800.
            for (int i = 1; i < heights.Count; i++) minH = Math.Min(minH, heights[i] - heights[i - 1]);
            // The verticals run past the lowest row by the smaller of that gap and |JH|. Every
            // horizontal then crosses every vertical inside its span.
            double shiftLevel = Math.Abs(jh) > tol ? Math.Min(minH, Math.Abs(jh)) : minH;
            double ignoreTop  = 0.0;
            double ignoreBot  = ys.Min() - shiftLevel;

            // --- Build cột đứng (Y-axis, kéo xuống -Y) ---
            var verticals = new List<Curve>();
            foreach (double x in xs)
            {
                var pStart = new Point3d(x, ignoreTop, 0.0);
                var pEnd   = new Point3d(x, ignoreBot, 0.0);
                var line   = new Line(pStart, pEnd);
                verticals.Add(line.ToNurbsCurve());
            }

            // --- Build cột ngang + điểm giao ---
            // Row là class riêng.
            var rows = new List<Row>();
            // With no active document, 1e-6 serves as the intersection tolerance.
            double tolIntersect = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-6;

            foreach (double y in ys)
            {
                var pLeft   = new Point3d(xLeft,  y, 0);
                var pRight  = new Point3d(xRight, y, 0);
                var line    = new Line(pLeft, pRight);
                // Each horizontal spans exactly xLeft to xRight, so it ends on the outer
                // verticals. The intersection there is an endpoint touch.
                var rowCurve = line.ToNurbsCurve();   // returns Curve (NurbsCurve at runtime) — never null for valid points
                if (rowCurve == null) continue;

                var row = new Row { Y = y, Horizontal = rowCurve };
                for (int i = 0; i < verticals.Count; i++)
                {
                    var vert = verticals[i];
                    // Verticals are walked in ascending X order, so RawPts and ShiftPts run left
                    // to right. Only the first event per pair is kept.
                    var events = Intersection.CurveCurve(rowCurve, vert, tolIntersect, tolIntersect);
                    if (events == null || events.Count == 0) continue;

                    Point3d ptOnA = events[0].PointA;   // điểm trên đường ngang
                    row.RawPts.Add(ptOnA);               // độc lập với shift thực tế

                    // RawPt luôn giữ toạ độ intersection thô. Toạ độ ShiftPt chỉ dùng
                    // cho DataTree đầu ra.
                    Point3d ptShift = ptOnA;
                    // Chỉ dịch 2 đường đứng ngoài cùng về tâm.
                    if (Math.Abs(jv) > tolIntersect)
                    {
                        // The index test matches the outer columns only because the ascending
                        // order of verticals follows xs. Points on inner columns are never
                        // shifted.
                        if (i == 0)
                            ptShift += new Vector3d(jv, 0, 0);                  // đường ngoài trái: sang phải
                        else if (i == verticals.Count - 1)
                            ptShift += new Vector3d(-jv, 0, 0);                 // đường ngoài phải: sang trái
                    }
                    row.ShiftPts.Add(ptShift);
                }
                rows.Add(row);
            }

            // --- Outputs ---
            // Horizontals: sort Y giảm dần. Bỏ dòng thấp nhất (hàng cuối cùng theo
            // hướng -Y) khỏi dữ liệu đầu ra.
            rows.Sort((a, b) => b.Y.CompareTo(a.Y)); // giảm dần: Y lớn trước
            var horizontals = new List<Curve>();
            var outTree     = new DataTree<Point3d>();
            var rawOutTree  = new DataTree<Point3d>();
            {
                // The lowest row is left out of every output: horizontals, the point trees, and
                // the dims and KRT rows derived from them. The top row at Y=0 is still included.
                // Branch j is the j-th row from the top.
                int outputRowCount = Math.Max(rows.Count - 1, 0);
                for (int j = 0; j < outputRowCount; j++)
                {
                    var row = rows[j];
                    horizontals.Add(row.Horizontal);
                    var bp = new GH_Path(j);
                    foreach (Point3d pt in row.RawPts)   rawOutTree.Add(pt, bp);
                    foreach (Point3d pt in row.ShiftPts) outTree.Add(pt, bp);
                }
            }

            // --- Dims output: TextDot showing inter-intersection distances on row 0 (top) ---
            // (Row 0 = top row in sorted order = Y lớn nhất.) Dùng RawPts (chưa dịch JV)
            // nên vị trí và giá trị TextDot không phụ thuộc JV.
            var dims = new List<TextDot>();
            // The 50 mm dot offset is converted to model units. For example, in a metre model it
            // becomes 0.05.
            double unitScale = Rhino.RhinoDoc.ActiveDoc is not null
                ? Rhino.RhinoMath.UnitScale(Rhino.UnitSystem.Millimeters, Rhino.RhinoDoc.ActiveDoc.ModelUnitSystem)
                : 1.0;
            double dotOffsetY = 50.0 * unitScale;   // đổi 50 mm → unit tài liệu
            double dotOffsetX = 50.0 * unitScale;   // đổi 50 mm → unit tài liệu
            {
                // Width labels use the top row only, which is branch 0 at Y=0. Each label sits
                // midway between neighbouring raw points and 50 mm above them.
                if (rawOutTree.BranchCount > 0)
                {
                List<Point3d> row0Raw = rawOutTree.Branch(0);
                if (row0Raw != null && row0Raw.Count >= 2)
                {
                    double y0 = row0Raw[0].Y;
                    for (int k = 0; k < row0Raw.Count - 1; k++)
                    {
                        Point3d a = row0Raw[k];
                        Point3d b = row0Raw[k + 1];
                        double  d = a.DistanceTo(b);
                        double midX = 0.5 * (a.X + b.X);
                        double textY = y0 + dotOffsetY;  // đặt phía trên đường ngang (+Y)
                        Point3d textPt = new Point3d(midX, textY, 0.0);
                        string txt = d.ToString("0.##");
                        dims.Add(new TextDot(txt, textPt));
                    }
                }

                // Distance on left outer vertical line between consecutive rows (RawPts by row).
                if (rawOutTree.BranchCount >= 2)
                {
                    // The first raw point of each row lies on the leftmost vertical, so
                    // consecutive entries give the storey heights. These labels sit 50 mm to the
                    // left of that line.
                    var firstPerRow = new List<Point3d>();
                    for (int r = 0; r < rawOutTree.BranchCount; r++)
                    {
                        List<Point3d> br = rawOutTree.Branch(r);
                        if (br != null && br.Count > 0)
                            firstPerRow.Add(br[0]);
                    }
                    if (firstPerRow.Count >= 2)
                    {
                        for (int k = 0; k < firstPerRow.Count - 1; k++)
                        {
                            Point3d a = firstPerRow[k];
                            Point3d b = firstPerRow[k + 1];
                            double d = a.DistanceTo(b);
                            double midY = 0.5 * (a.Y + b.Y);
                            double textX = a.X - dotOffsetX;
                            Point3d textPt = new Point3d(textX, midY, 0.0);
                            string txt = d.ToString("0.##");
                            dims.Add(new TextDot(txt, textPt));
                        }
                    }
                }
                }
            }

            // --- KRT Lines: từ mỗi HÀNG CHẴN (0,2,4,...) tạo 1 line dịch RowShifts.
            //     Tất cả sort theo Y giảm dần là thứ tự trên→dưới. ---
            var krtLines = new List<Curve>();
            // KRT uses the shifted tree, so row points on the outer columns include the JV offset.
            int rowCount = outTree.BranchCount;
            if (rowCount > 0 && lightHsRaw is not null && lightHsRaw.Count > 0)
            {
                // (keyY, line) — line đã dịch lightHsRaw[i] theo -Y.
                var krtPairs = new List<(double keyY, Line ln)>();
                // Even rows 0, 2, 4, ... number (rowCount + 1) / 2. For example, 5 rows give 3.
                // The count is also capped by the number of LightH values.
                int desired = Math.Min((rowCount + 1) / 2, lightHsRaw.Count);
                for (int i = 0; i < desired; i++)
                {
                    int srcRow = 2 * i;
                    var row = outTree.Branch(srcRow);
                    // A row with points on only one side of X=0 is skipped. Its LightH value is
                    // then not used by any other row.
                    if (row == null || row.Count < 2) continue;

                    // Điểm có |X| nhỏ nhất ở mỗi phía cột tâm trên hàng này.
                    Point3d? minPos = null;
                    double   posMin = double.MaxValue;
                    Point3d? maxNeg = null;
                    double   negMax = double.MaxValue;
                    foreach (Point3d pt in row)
                    {
                        if (pt.X < 0)
                        {
                            double d = Math.Abs(pt.X);
                            if (d < negMax) { negMax = d; maxNeg = pt; }
                        }
                        else if (pt.X > 0)
                        {
                            double d = Math.Abs(pt.X);
                            if (d < posMin) { posMin = d; minPos = pt; }
                        }
                    }
                    if (!minPos.HasValue || !maxNeg.HasValue) continue;

                    var baseLn = new Line(maxNeg.Value, minPos.Value);

                    // Vectơ dịch của đường hàng theo -Y.
                    double shiftH = lightHsRaw[i];
                    Vector3d rs = new Vector3d(0, -shiftH, 0);
                    Point3d a = baseLn.From + rs;
                    Point3d b = baseLn.To   + rs;
                    var movedLn = new Line(a, b);
                    // The sort key is the midpoint Y after shifting. A large LightH can therefore
                    // reorder lines relative to the row order.
                    double keyY = 0.5 * (a.Y + b.Y);
                    krtPairs.Add((keyY, movedLn));

                    // TextDot giữa trung điểm đường hàng và trung điểm line đã dịch:
                    // hiển thị lightHsRaw[i] trên canvas.
                    if (Math.Abs(shiftH) > tol)
                    {
                        double midX = 0.5 * (baseLn.From.X + baseLn.To.X);
                        double midY = 0.5 * (baseLn.From.Y + baseLn.To.Y);
                        double movedMidX = 0.5 * (a.X + b.X);
                        double movedMidY = 0.5 * (a.Y + b.Y);
                        double textX = 0.5 * (midX + movedMidX);
                        double textY = 0.5 * (midY + movedMidY);
                        Point3d textPt = new Point3d(textX, textY, 0.0);
                        string  txt = Math.Abs(shiftH).ToString("0.##");
                        dims.Add(new TextDot(txt, textPt));
                    }
                }

                foreach (var pair in krtPairs.OrderByDescending(t => t.keyY))
                    krtLines.Add(pair.ln.ToNurbsCurve());
            }

            // --- Offset Verticals: 2 cột đứng (thứ 2 và kế cuối): offset OffsetLines về phía tâm ---
            var offCurves = new List<Curve>();
            // At least 4 verticals are needed so that the second and penultimate lines are not the
            // outer ones. Because xs is symmetric, these two lie at ±X.
            if (Math.Abs(offsetLines) > tol && verticals.Count >= 4)
            {
                int idxSecond = 1;
                int idxPenult = verticals.Count - 2;
                foreach (int idx in new[] { idxSecond, idxPenult })
                {
                    double sgn = Math.Sign(xs[idx]);
                    if (sgn == 0) continue;       // cột tâm giữ nguyên
                    // The sign is flipped by side, so a positive OffsetLines always moves toward
                    // X=0. A negative value moves the line outward.
                    double delta = -sgn * offsetLines;       // hướng về X = 0
                    Curve crv = verticals[idx];
                    Point3d pStart = crv.PointAtStart + new Vector3d(delta, 0, 0);
                    Point3d pEnd   = crv.PointAtEnd   + new Vector3d(delta, 0, 0);
                    var line = new Line(pStart, pEnd);
                    offCurves.Add(line.ToNurbsCurve());
                }
            }

            // --- Set outputs ---
            DA.SetDataList(0, verticals);
            DA.SetDataList(1, horizontals);
            DA.SetDataTree(2, outTree);
            DA.SetDataList(3, dims);
            DA.SetDataList(4, krtLines);
            DA.SetDataList(5, offCurves);
        }

        //------------------------------------------------------------------
        // Icon / GUID
        //------------------------------------------------------------------
        protected override Bitmap? Icon => Helpers.BitmapFromResource("Icons/XGridColumns");
        public override Guid ComponentGuid => new Guid("E9B71E73-3162-4F88-BD98-5E6F9ADB85E1");

        // Class nội bộ tổng quát cho 1 hàng cột ngang:
        //   Y           : tung độ của hàng
        //   Horizontal  : đường cột ngang (chỉ từ X_left->X_right ở tung độ Y)
        //   RawPts       : điểm giao thô trên cột đứng — không chịu ảnh hưởng JV,
        //                 dùng cho TextDot khoảng cách
        //   ShiftPts     : điểm giao sau khi dịch về tâm JV cho 2 cột ngoài cùng,
        //                 dùng cho DataTree đầu ra Intersections
        private class Row
        {
            /// <summary>
            /// Row.Y is also the sort key. Horizontal is an uncut line from xLeft to xRight at that
            /// Y.
            /// </summary>
            public required Curve  Horizontal;
            public List<Point3d>   RawPts   = new List<Point3d>();
            public List<Point3d>   ShiftPts = new List<Point3d>();
            public double          Y;
        }
    }
}
