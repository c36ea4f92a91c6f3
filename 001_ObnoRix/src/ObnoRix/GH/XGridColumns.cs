/*
 * Builds a planar grid in the XY plane. Vertical lines sit at X positions mirrored about X=0,
 * built from cumulative Offsets. Horizontal lines sit at Y=0 and at Y=-Heights[i], plus a copy of
 * each lowered by JH. Each row keeps both raw and JV-shifted intersection points, and the
 * bottom-most row is dropped. The shifted points then feed the P tree and the KRT lines, while the
 * raw points feed the dimension TextDots. Optional offset lines come from the second and
 * second-to-last verticals, and every input check runs before any output is set.
 */
using System.Globalization;
using ObnoRix.Helps;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Geometry;
using RalveLio.ClassUseful;

namespace ObnoRix.GH;

/// <summary>
/// XGridColumns:
/// - Các giao điểm P trên cột ngoài cùng bên trái và phải được dịch về tâm JV.
/// - JV = khoảng dịch theo trục X của 2 cột đứng ngoài cùng, hướng về tâm.
/// - Loại bỏ đường ngang cuối cùng (bottom-most).
/// - D: khoảng cách giữa các điểm giao trên hàng trên cùng, giữa điểm đầu các hàng liên tiếp, và khoảng dịch LightH của các line KRT.
/// - KRT từ các hàng chẵn (0,2,4,...) của P: line nối 2 điểm gần tâm nhất (trái/phải), dịch theo -Y một đoạn LightH.
/// - OffsetLines: line offset từ cột đứng thứ 2 và kế cuối về phía tâm X=0.
/// </summary>
public class XGridColumns : LicensedGHComponent
{
    public XGridColumns()
        : base(
            "XGridColumns", "XGrid",
            "Tạo lưới gồm cột đứng theo trục Y (tâm tại X=0, Z=0) và cột ngang theo cao độ tuyệt đối.\n" +
            "Offsets = các khoảng cách giữa các cột đứng liên tiếp (đối xứng qua cột tâm).\n" +
            "Toàn bộ lưới phát triển theo hướng -Y: đỉnh tại Y=0, kéo xuống dưới.\n" +
            "Heights = CÁC CAO ĐỘ tuyệt đối (khoảng cách từ Y=0 kéo xuống từng hàng), tăng dần từ trên xuống dưới, CHƯA trừ JH.\n" +
            "(Đến bản 1.5.31 mã hiểu Heights là khoảng cách từng tầng — file cũ nhập kiểu đó cần cộng dồn.)\n" +
            "Sinh thêm 1 bộ cột ngang dịch xuống Shift (theo -Y) và xuất danh sách đứng, ngang, giao điểm.\n" +
            "Các điểm giao trên 2 cột đứng ngoài cùng được dịch về tâm một đoạn ShiftV.\n" +
            "Thêm bộ line KRT: dùng các HÀNG CHẴN (0,2,4,...), mỗi hàng tạo 1 line theo RowShifts; tất cả sort theo Y giảm dần.",
            "ObnoRix", "Geometry")
    { }

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Offsets", "d",
            "Các khoảng cách a,b,c,... giữa các cột đứng liên tiếp (đối xứng qua cột tâm X=0).",
            GH_ParamAccess.list);
        // Heights must be strictly ascending; SolveLicensedInstance rejects the whole list
        // otherwise.
        p.AddNumberParameter("Heights", "h",
            "Danh sách CAO ĐỘ tuyệt đối từng hàng (khoảng cách từ Y=0 kéo xuống), dương, sắp xếp từ trên xuống dưới.\n" +
            "Ví dụ: h = 3000, 6200, 9000 → 3 cột ngang tại Y = -3000; -6200; -9000.\n" +
            "Các giá trị này CHƯA tính JH (JH chỉ dùng để dịch bộ ngang thứ 2).",
            GH_ParamAccess.list);
        p.AddNumberParameter("JH", "JH",
            "Khoảng dịch xuống (theo -Y) của bộ cột ngang thứ 2.",
            GH_ParamAccess.item, 50.0);
        p.AddNumberParameter("JV", "JV",
            "Khoảng dịch theo trục X của các điểm giao trên 2 cột đứng ngoài cùng, hướng về tâm (X=0).",
            GH_ParamAccess.item, 0.0);
        // Entry i of this list belongs to even row 2i of the output tree; extra entries are
        // ignored and rows without an entry get no KRT line.
        p.AddNumberParameter("LightH", "Rs",
            "Danh sách khoảng dịch cho các hàng chẵn (0,2,4,...) của KRT theo -Y.\n" +
            "Rs[0] → hàng 0, Rs[1] → hàng 2, Rs[2] → hàng 4, ...",
            GH_ParamAccess.list);
        p.AddNumberParameter("OffsetLines", "dL",
            "Khoảng offset các line phụ từ 2 cột đứng (thứ 2 và kế cuối) về phía tâm X=0.",
            GH_ParamAccess.item, 0.0);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddCurveParameter("Verticals", "V",
            "Danh sách cột đứng (cột tâm X=0 và các cột đối xứng, đứng theo trục Y, kéo xuống -Y).",
            GH_ParamAccess.list);
        p.AddCurveParameter("Horizontals", "H",
            "Danh sách cột ngang (bộ trên + bộ dịch xuống), đã loại bỏ đường ngang trên cùng (bộ 1) và đường cuối cùng (bộ 2), sắp xếp theo Y giảm dần.",
            GH_ParamAccess.list);
        p.AddPointParameter("Intersections", "P",
            "DataTree điểm giao giữa cột đứng và ngang.\n" +
            "Branch {j} = các điểm trên đường ngang thứ j (từ trái sang phải, từ trên xuống dưới theo -Y).\n" +
            "Các điểm giao trên 2 cột đứng ngoài cùng được dịch về tâm một đoạn ShiftV.\n" +
            "Không bao gồm các điểm giao của 2 đường ngang đã bỏ.",
            GH_ParamAccess.tree);
        p.AddGeometryParameter("Dims", "D",
            "Các TextDot thể hiện khoảng cách giữa các điểm giao trên hàng trên cùng và cột ngoài cùng bên trái,\nvà khoảng dịch LightH (RowShifts) của các line KRT.",
            GH_ParamAccess.list);
        p.AddCurveParameter("KRT Lines", "K",
            "Các line KRT: từ mỗi HÀNG CHẴN (0,2,4,...) tạo 1 line dịch RowShifts; tất cả sort theo Y từ trên xuống.",
            GH_ParamAccess.list);
        p.AddCurveParameter("Offset Verticals", "VL",
            "Các line offset từ 2 cột đứng (thứ 2 và kế cuối) về phía tâm X=0.",
            GH_ParamAccess.list);
    }

    protected override void SolveLicensedInstance(IGH_DataAccess DA)
    {
        List<double> offsets = new List<double>();
        List<double> heights = new List<double>();
        double jH = 0.0, jV = 0.0;
        List<double> lightHGridH = new List<double>();
        double offsetLine = 0.0;

        // Offsets, Heights and JH must arrive or the solve returns with no outputs; JV, LightH and
        // OffsetLines keep their zero or empty values when not supplied.
        if (!DA.GetDataList(0, offsets)) return;
        if (!DA.GetDataList(1, heights)) return;
        if (!DA.GetData(2, ref jH))  return;
        DA.GetData(3, ref jV);
        DA.GetDataList(4, lightHGridH);
        DA.GetData(5, ref offsetLine);

        // Fixed small threshold for the 'positive' and 'nonzero' tests, separate from the document
        // tolerance tol, which is used to merge coordinates and to test JV.
        double tol0 = 2.3283064365386963e-10;
        double tol = Helpers.DocTolerance(this);
        if (!double.IsFinite(jH) || !double.IsFinite(jV) || !double.IsFinite(offsetLine))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "JH, JV và OffsetLines phải là số hữu hạn.");
            return;
        }
        // A non-finite shift becomes 0, which still yields an unshifted KRT line for that row but
        // skips its dimension dot.
        lightHGridH = lightHGridH.Select(r => double.IsFinite(r) ? r : 0.0).ToList();

        // NaN fails h > tol0, so NaN and infinite entries are both counted and removed here; this
        // only raises a Remark.
        int invalidHeights = heights.Count(h => !(h > tol0) || double.IsInfinity(h));
        heights = heights.Where(h => h > tol0 && !double.IsInfinity(h)).ToList();
        if (invalidHeights > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
            $"Bỏ {invalidHeights} giá trị Heights không dương/không hữu hạn.");
        if (heights.Count == 0)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "Heights phải có ít nhất một CAO ĐỘ > 0 (tính từ Y=0 kéo xuống).");
            return;
        }

        // Heights là các CAO ĐỘ TUYỆT ĐỐI (khoảng cách từ Y=0 kéo xuống) của từng hàng,
        // KHÔNG còn là khoảng cách từng tầng. Hàng i nằm tại Y = -Heights[i]; phải sắp xếp tăng dần.
        for (int i = 1; i < heights.Count; i++)
        {
            // Each height must exceed the previous one by more than tol0; for example 3000, 3000
            // fails at i = 1 and aborts the solve.
            if (heights[i] <= heights[i - 1] + tol0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    FormattableString.Invariant($"Heights là CAO ĐỘ tuyệt đối nên phải tăng dần; Heights[{i}] = {heights[i]:0.##} ≤ Heights[{i - 1}] = {heights[i - 1]:0.##}. ") +
                    "Nếu đang nhập khoảng cách từng tầng (cách hiểu đến bản 1.5.31), hãy cộng dồn chúng (Mass Addition → Partial Results).");
                return;
            }
        }

        // 1) X positions cho cột đứng
        List<double> xPos = new List<double> { 0.0 };
        // Non-positive or infinite offsets are skipped, and each accepted one extends a running
        // total mirrored to both sides: Offsets 1000, 500 give X = -1500, -1000, 0, 1000, 1500.
        double acc = 0.0;
        foreach (double dd in offsets)
        {
            if (!(dd > tol0) || double.IsInfinity(dd)) continue;
            acc += dd;
            xPos.Add(acc);
            xPos.Add(-acc);
        }
        // Ascending order makes index 0 the leftmost and the last index the rightmost column,
        // which the JV shift and the offset-line picks rely on; X values within tol collapse to
        // one.
        xPos = DistinctSorted(xPos, tol, descending: false);
        // Only the centre column remains when no offset is usable.
        if (xPos.Count < 2)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                "Offsets cần ít nhất một khoảng cách dương để có cột đứng ngoài cột tâm.");
            return;
        }

        // Trục X của 2 cột đứng ngoài cùng (đầu mút các đường ngang).
        double xLeftColumnX = xPos.Min();   // cột ngoài cùng bên trái
        double xRightColumnX = xPos.Max();  // cột ngoài cùng bên phải

        // 2) Y rows:
        // - heights là các CAO ĐỘ tuyệt đối → hàng i tại Y = -Heights[i] (tăng dần ⇒ từ trên xuống dưới).
        // - Bộ ngang thứ 2 dịch xuống jH: Y = -Heights[i] - jH (chỉ khi jH ≠ 0).
        List<double> rowY = new List<double> { 0.0 };
        // Example: Heights 3000, 6200 with JH 50 give rows 0, -3000, -3050, -6200, -6250; with JH
        // 0 the lowered copies are not added.
        foreach (double h in heights)
        {
            rowY.Add(-h);
            if (Math.Abs(jH) > tol0)
            {
                rowY.Add(-h - jH);
            }
        }
        // Descending order puts the Y=0 row first; a lowered row that lands within tol of another
        // row merges into it.
        rowY = DistinctSorted(rowY, tol, descending: true);

        // 3) Cột đứng kéo dài xuống dưới hàng thấp nhất một đoạn = min(khoảng cách tầng nhỏ nhất, |JH|).
        double minHeight = heights[0];
        // The gap from Y=0 to heights[0] counts as the first gap: 3000, 6200 give min(3000, 3200)
        // = 3000, and with JH 50 the extension becomes 50, so verticals end at -6250 - 50 = -6300.
        for (int i = 1; i < heights.Count; i++) minHeight = Math.Min(minHeight, heights[i] - heights[i - 1]);
        double extend = Math.Abs(jH) > tol0 ? Math.Min(minHeight, Math.Abs(jH)) : minHeight;
        double yTop = 0.0;
        double yBottom = rowY.Min() - extend;

        // Verticals are built in xPos order, so verticals[ci] and xPos[ci] refer to the same
        // column in the loops below.
        var verticals = new List<Curve>();
        foreach (double x in xPos)
        {
            var a = new Point3d(x, yTop, 0);
            var b = new Point3d(x, yBottom, 0);
            var line = new Line(a, b);
            verticals.Add(line.ToNurbsCurve());
        }

        var rows = new List<Row>();
        // Each horizontal spans the full width between the outermost columns.
        foreach (double y in rowY)
        {
            var a = new Point3d(xLeftColumnX, y, 0);
            var b = new Point3d(xRightColumnX, y, 0);
            var line = new Line(a, b);
            var horizontal = line.ToNurbsCurve();
            if (horizontal == null) continue;

            var row = new Row
            {
                Y = y,
                Horizontal = horizontal
            };
            // RawPts and ShiftPts are filled in step, one point per column, so index ci in either
            // list is the same column.
            for (int ci = 0; ci < verticals.Count; ci++)
            {
                var raw = new Point3d(xPos[ci], y, 0);
                row.RawPts.Add(raw);

                Point3d shifted = raw;
                // A positive JV moves the leftmost point right and the rightmost point left; a
                // negative JV moves them outward, and the centre and inner columns never move.
                if (Math.Abs(jV) > tol)
                {
                    // Chỉ 2 cột ngoài cùng mới bị dịch về phía tâm. Cột tâm X=0 giữ nguyên.
                    if (ci == 0) shifted += new Vector3d(jV, 0, 0);
                    else if (ci == verticals.Count - 1) shifted += new Vector3d(-jV, 0, 0);
                }

                row.ShiftPts.Add(shifted);
            }

            rows.Add(row);
        }

        // Sort theo Y giảm dần (index 0 = trên cùng)
        rows.Sort((a, b) => b.Y.CompareTo(a.Y));

        var horizontals = new List<Curve>();
        var intersections = new DataTree<Point3d>();
        var rawIntersections = new DataTree<Point3d>();

        // After sorting, the last (lowest) row is left out of H, P and the dims, while the
        // verticals still reach below it.
        int horizontalCount = Math.Max(rows.Count - 1, 0);
        // Branch j of the raw and shifted trees uses the same path, so both trees share one branch
        // layout.
        GH_Path basePath = this.IterationBasePath(DA, 2);
        for (int j = 0; j < horizontalCount; j++)
        {
            Row row = rows[j];
            horizontals.Add(row.Horizontal);
            GH_Path p = basePath.BranchPath(j);
            foreach (var pr in row.RawPts) rawIntersections.Add(pr, p);
            foreach (var ps in row.ShiftPts) intersections.Add(ps, p);
        }

        // ====== Tạo các điểm dim ======
        var dims = new List<TextDot>();

        // Đơn vị tham chiếu cho offset TextDot theo model unit (50 mm).
        double modelScale = RhinoDoc.ActiveDoc != null
            ? RhinoMath.UnitScale(UnitSystem.Millimeters, RhinoDoc.ActiveDoc.ModelUnitSystem)
            : 1.0;

        // RhinoMath.UnitScale turns 50 mm into model units, for example 0.05 in a metre model;
        // with no active document the raw value 50 is used.
        double onTopDimOffset = 50.0 * modelScale;
        double sideDimOffset = 50.0 * modelScale;

        // 1) Dim khoảng cách giữa các điểm giao liên tiếp trên đường ngang thứ 1 (top-most sau sort, chưa dịch JV).
        if (rawIntersections.BranchCount > 0)
        {
            // Branch 0 is the Y=0 row; raw points are used so the JV shift does not change the
            // spacing shown.
            var top = rawIntersections.Branch(0);
            if (top != null && top.Count >= 2)
            {
                double topY = top[0].Y;
                for (int i = 0; i < top.Count - 1; i++)
                {
                    var p0 = top[i];
                    var p1 = top[i + 1];
                    double dist = p0.DistanceTo(p1);
                    double mx = 0.5 * (p0.X + p1.X);
                    // Adding the offset to Y places each dot above the top row, outside the grid.
                    double my = topY + onTopDimOffset;
                    var position = new Point3d(mx, my, 0);
                    string text = dist.ToString("0.##", CultureInfo.InvariantCulture);
                    dims.Add(new TextDot(text, position));
                }
            }
        }

        // 2) Dim giữa điểm đầu của các line liên tiếp - điểm đầu trùng với cột ngoài cùng bên trái (X nhỏ nhất).
        if (rawIntersections.BranchCount >= 2)
        {
            var leftEndPoints = new List<Point3d>();
            // Item 0 of every branch is the leftmost column point, so successive distances are the
            // row spacings, for example 3000 then 50.
            for (int b = 0; b < rawIntersections.BranchCount; b++)
            {
                var branch = rawIntersections.Branch(b);
                if (branch != null && branch.Count > 0)
                    leftEndPoints.Add(branch[0]);
            }
            if (leftEndPoints.Count >= 2)
            {
                for (int i = 0; i < leftEndPoints.Count - 1; i++)
                {
                    var p0 = leftEndPoints[i];
                    var p1 = leftEndPoints[i + 1];
                    double dist = p0.DistanceTo(p1);
                    double my = 0.5 * (p0.Y + p1.Y);
                    // Each dot sits left of the left column, halfway between the two rows in Y.
                    double mx = p0.X - sideDimOffset;
                    var position = new Point3d(mx, my, 0);
                    string text = dist.ToString("0.##", CultureInfo.InvariantCulture);
                    dims.Add(new TextDot(text, position));
                }
            }
        }

        // 3) Dim các line KRT: hiển thị khoảng dịch LightH cho mỗi HÀNG CHẴN.
        var offsetVerticals = new List<Curve>();

        // KRT lines are built from the JV-shifted points, unlike the dims above.
        int rowLineCount = intersections.BranchCount;
        if (rowLineCount > 0 && lightHGridH != null && lightHGridH.Count > 0)
        {
            var krtInfos = new List<(double y, Line krt)>();
            // Only rows 0, 2, 4... are used: 5 rows give (5 + 1) / 2 = 3 even rows, capped by the
            // number of LightH values.
            int evenCount = Math.Min((rowLineCount + 1) / 2, lightHGridH.Count);

            for (int i = 0; i < evenCount; i++)
            {
                int evenIdx = 2 * i;
                var raw = intersections.Branch(evenIdx);

                if (raw != null && raw.Count >= 2)
                {
                    Point3d? rawLeft = null, rawRight = null;
                    double minLeftX = double.MaxValue, minRightX = double.MaxValue;
                    // For X < 0 and X > 0 separately, the point with the smallest |X| is kept; the
                    // centre point at X = 0 falls in neither group.
                    foreach (var pt in raw)
                    {
                        if (pt.X < 0)
                        {
                            double ax = Math.Abs(pt.X);
                            if (ax < minLeftX) { minLeftX = ax; rawLeft = pt; }
                        }
                        else if (pt.X > 0)
                        {
                            double ax = Math.Abs(pt.X);
                            if (ax < minRightX) { minRightX = ax; rawRight = pt; }
                        }
                    }

                    // A row lacking a point on either side gets no line and no dot but still
                    // consumes its LightH entry.
                    if (rawLeft.HasValue && rawRight.HasValue)
                    {
                        Line baseLine = new Line(rawLeft.Value, rawRight.Value);

                        // A positive LightH moves the line down (-Y), a negative one moves it up.
                        double offsetY = lightHGridH[i];
                        Vector3d shift = new Vector3d(0, -offsetY, 0);
                        Point3d krtS = baseLine.From + shift;
                        Point3d krtE = baseLine.To + shift;
                        Line krtLine = new Line(krtS, krtE);

                        double y = 0.5 * (krtS.Y + krtE.Y);
                        krtInfos.Add((y, krtLine));

                        // The dot sits halfway between the midpoints of the base line and the
                        // shifted line and shows the unsigned offset.
                        if (Math.Abs(offsetY) > tol0)
                        {
                            double sx = 0.5 * (baseLine.From.X + baseLine.To.X);
                            double sy = 0.5 * (baseLine.From.Y + baseLine.To.Y);
                            double ex = 0.5 * (krtS.X + krtE.X);
                            double ey = 0.5 * (krtS.Y + krtE.Y);
                            double mx = 0.5 * (sx + ex);
                            double my = 0.5 * (sy + ey);
                            var position = new Point3d(mx, my, 0);

                            string text = Math.Abs(offsetY).ToString("0.##", CultureInfo.InvariantCulture);
                            dims.Add(new TextDot(text, position));
                        }
                    }
                }
            }

            // Sort KRT lines theo Y giảm dần (trên cùng trước).
            foreach (var info in krtInfos.OrderByDescending(t => t.y))
            {
                // These KRT curves are written to output K (index 4), while offsetLines go to VL.
                offsetVerticals.Add(info.krt.ToNurbsCurve());
            }
        }

        var offsetLines = new List<Curve>();
        // The picks are index 1 and Count - 2, the second column from each side; a pick lying at X
        // = 0 is skipped by the sign test.
        if (Math.Abs(offsetLine) > tol0 && verticals.Count >= 4)
        {
            int[] picks = { 1, verticals.Count - 2 };
            foreach (int vi in picks)
            {
                double side = Math.Sign(xPos[vi]);
                if (side == 0.0) continue;
                // Multiplying by -sign(x) moves a line toward X = 0 for a positive value: a column
                // at X = 1000 with 100 gives X = 900, over the full vertical length.
                double shift = -side * offsetLine;
                Curve c = verticals[vi];
                var p0 = c.PointAtStart + new Vector3d(shift, 0, 0);
                var p1 = c.PointAtEnd + new Vector3d(shift, 0, 0);
                Line ln = new Line(p0, p1);
                offsetLines.Add(ln.ToNurbsCurve());
            }
        }

        // Outputs are set only when every check above has passed; an early return leaves all of
        // them empty.
        DA.SetDataList(0, verticals);
        DA.SetDataList(1, horizontals);
        DA.SetDataTree(2, intersections);
        DA.SetDataList(3, dims);
        DA.SetDataList(4, offsetVerticals);
        DA.SetDataList(5, offsetLines);
    }

    /// <summary>
    /// Keeps a value only when it differs from the last kept value by more than tol; because it
    /// compares only with the last kept value, values 0, 0.6·tol and 1.2·tol keep 0 and 1.2·tol.
    /// </summary>
    private static List<double> DistinctSorted(IEnumerable<double> values, double tol, bool descending)
    {
        var ordered = descending ? values.OrderByDescending(v => v) : values.OrderBy(v => v);
        var result = new List<double>();
        foreach (double v in ordered)
        {
            if (result.Count == 0 || Math.Abs(v - result[result.Count - 1]) > tol)
                result.Add(v);
        }
        return result;
    }

    protected override System.Drawing.Bitmap Icon => Helpers.BitmapFromResource("Icons/XGridColumns");
    public override Guid ComponentGuid => new Guid("E9B71E73-3162-4F88-BD98-5E6F9ADB85E1");

    /// <summary>
    /// One horizontal row: its Y, its curve, and per-column raw and JV-shifted points in parallel
    /// lists.
    /// </summary>
    private class Row
    {
        public double Y;
        public required Curve Horizontal;
        public List<Point3d> RawPts = new List<Point3d>();
        public List<Point3d> ShiftPts = new List<Point3d>();
    }
}
