/*
 * Turns labelled points and dividing curves into surface panels. Each label is read as a height,
 * and the points are projected into a plane. Every curve links the points it passes near, in order
 * along it, and the resulting straight-edge graph is checked for unmarked crossings before its
 * closed regions are traced. Each region's corners are then raised along the plane normal by their
 * heights and built into a Brep, with larger non-planar regions split into triangles. Solve drives
 * the whole pipeline, and the private helpers share the projected uv array and the set of packed
 * edge keys. Fatal problems surface as ArgumentException; softer ones become warnings in the
 * Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Rhino.Geometry;

namespace ObnoRix.Utils
{
    /// <summary>
    /// Logic thuần (không phụ thuộc Grasshopper component) của lệnh dựng panel từ TextDot.
    /// </summary>
    internal static class PolygonPanelEngine
    {
        /// <summary>Một số trong chuỗi, tính cả dấu và ngăn cách phần ngàn.</summary>
        private static readonly Regex NumberToken = new(@"[+\-−±]?\s*\d[\d.,]*", RegexOptions.Compiled);

        /// <summary>
        /// Đọc cao độ từ một chuỗi. Mọi thứ không phải số hoặc là dấu phẩy/chấm thập phân được
        /// bỏ qua, nên "Height 2,5", "H = -3", "3,52 m" đều đọc được.
        /// </summary>
        public static bool TryParseHeight(string text, out double value)
        {
            // The out value is NaN whenever false is returned, so callers must check the result
            // rather than the number.
            value = double.NaN;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Only the first number-like run is used: in "H = -3" the match is "-3", and anything
            // after it, such as a second number, is ignored.
            var match = NumberToken.Match(text);
            if (!match.Success) return false;

            // Whitespace can only sit between the sign and the digits of a match, so this joins "-
            // 3" into "-3". A trailing separator, as in a label ending "3.", is dropped so it is
            // not taken for a decimal mark.
            var raw = match.Value.Replace(" ", string.Empty).TrimEnd('.', ',');
            // Only the hyphen and the minus sign make the value negative; a leading '+' or '±' is
            // stripped and leaves it positive.
            var negative = raw.StartsWith("-", StringComparison.Ordinal) ||
                           raw.StartsWith("−", StringComparison.Ordinal);
            // Signs are removed here because the parse below allows a decimal point but no sign.
            raw = raw.TrimStart('+', '-', '−', '±');

            // Dấu thập phân là ký tự xuất hiện sau cùng trong phần số (sau nó là phần lẻ).
            var lastDot = raw.LastIndexOf('.');
            var lastComma = raw.LastIndexOf(',');
            char? decimalMark = null;
            // Worked cases: "1.234,5" has both marks with the comma last, so the comma is decimal
            // and the result is 1234.5. "2,5" has a single comma and gives 2.5, and "1,234"
            // likewise gives 1.234. "1.234.567" repeats the dot, so no decimal mark is chosen, the
            // dots are treated as grouping, and the result is 1234567.
            if (lastDot >= 0 && lastComma >= 0)
                decimalMark = lastDot > lastComma ? '.' : ',';
            else if (lastDot >= 0)
                decimalMark = raw.Count(c => c == '.') == 1 ? '.' : (char?)null;
            else if (lastComma >= 0)
                decimalMark = raw.Count(c => c == ',') == 1 ? ',' : (char?)null;

            string canonical;
            // Grouping marks are deleted and the decimal mark is rewritten to '.', so the string
            // fits the invariant culture's format.
            if (decimalMark == ',')
                canonical = raw.Replace(".", string.Empty).Replace(',', '.');
            else if (decimalMark == '.')
                canonical = raw.Replace(",", string.Empty);
            else
                canonical = raw.Replace(".", string.Empty).Replace(",", string.Empty);

            // AllowDecimalPoint with the invariant culture accepts digits and at most one '.',
            // which is all the canonical string can contain.
            if (!double.TryParse(canonical,
                                 System.Globalization.NumberStyles.AllowDecimalPoint,
                                 System.Globalization.CultureInfo.InvariantCulture,
                                 out var parsed))
                return false;

            // A very long digit run can parse to infinity; such values are rejected instead of
            // being used as heights.
            if (!double.IsFinite(parsed)) return false;

            value = negative ? -parsed : parsed;
            return true;
        }

        /// <summary>
        /// Một TextDot: toạ độ và nhãn chứa cao độ của nó.
        /// </summary>
        internal sealed record Dot(Point3d Point, string Text);

        /// <summary>
        /// Một tấm panel (Brep) kèm chỉ số các dot nâng nó lên.
        /// </summary>
        internal sealed record Panel(Brep Brep, int[] DotIndices, bool Triangulated);

        /// <summary>
        /// Kết quả dựng mặt.
        /// </summary>
        internal sealed record Result(
            IReadOnlyList<Panel> Panels,
            IReadOnlyList<double> Heights,
            IReadOnlyList<string> Warnings,
            double Snap,
            int Edges);

        /// <summary>
        /// Giới hạn kích thước đầu vào.
        /// </summary>
        public const int MaxDots = 200_000;
        /// <summary>
        /// Solve throws before any geometry work when the dot or curve count exceeds these limits.
        /// </summary>
        public const int MaxCurves = 400_000;

        /// <summary>
        /// Dựng mặt từ dot + curve trong mặt phẳng <paramref name="plane"/>, rồi nâng từng đỉnh
        /// lên đúng cao độ của dot nằm trên nó.
        /// </summary>
        /// <param name="snap">
        /// Bán kính bắt một dot về điểm gần nhất trên đường. Bằng 0 thì dùng mặc định
        /// = 1/4 khoảng cách dot nhỏ nhất.
        /// </param>
        public static Result Solve(
            IReadOnlyList<Dot> dots,
            IReadOnlyList<Curve> curves,
            Plane plane,
            double tolerance,
            double snap)
        {
            // Preconditions are checked in this order: a valid plane, a finite positive tolerance,
            // between 3 and MaxDots dots, between 1 and MaxCurves curves, and a finite
            // non-negative snap. Each failure throws ArgumentException.
            if (!plane.IsValid) throw new ArgumentException("Plane không hợp lệ.");
            if (!double.IsFinite(tolerance) || tolerance <= 0) throw new ArgumentException("Tolerance phải lớn hơn 0.");
            if (dots == null || dots.Count < 3) throw new ArgumentException("Cần ít nhất 3 TextDot để tạo panel.");
            if (dots.Count > MaxDots) throw new ArgumentException(
                FormattableString.Invariant($"Số TextDot vượt giới hạn an toàn {MaxDots:N0}."));
            if (curves == null || curves.Count == 0) throw new ArgumentException("Chưa có curve chia panel.");
            if (curves.Count > MaxCurves) throw new ArgumentException(
                FormattableString.Invariant($"Số curve vượt giới hạn an toàn {MaxCurves:N0}."));
            if (!double.IsFinite(snap) || snap < 0) throw new ArgumentException("Snap phải là số không âm.");
            // Không cho phép chồng dot: chọn dot khác toạ độ để panel sinh đúng hình học.
            // (Cao độ trùng nhau thì vẫn được — miễn toạ độ mặt phẳng không trùng.)

            var warnings = new List<string>();

            // heights and uv are indexed like dots, and every later step refers to a dot by this
            // index. uv holds the dot's coordinates in the plane's own frame, so all graph work is
            // 2D.
            var n = dots.Count;
            var heights = new double[n];
            var uv = new Point2d[n];
            var failures = new List<string>();
            for (var i = 0; i < n; i++)
            {
                var dot = dots[i];
                // A null dot or invalid point is recorded and skipped, leaving its uv and height
                // at defaults. That is harmless only because any failure throws below, before the
                // arrays are used.
                if (dot == null || !dot.Point.IsValid) { failures.Add($"#{i + 1} (không có toạ độ)"); continue; }
                // A bad label is recorded but the dot is still projected, so all failures are
                // collected in one pass.
                if (!TryParseHeight(dot.Text, out heights[i])) failures.Add($"#{i + 1} '{dot.Text}'");

                plane.ClosestParameter(dot.Point, out var u, out var v);
                uv[i] = new Point2d(u, v);
            }

            // Up to ten failing dots are listed with 1-based numbers, and an ellipsis marks that
            // more were cut.
            if (failures.Count > 0)
                throw new ArgumentException(
                    $"{failures.Count} TextDot không đọc được cao độ: {string.Join(", ", failures.Take(10))}" +
                    (failures.Count > 10 ? "…" : "."));

            // minPair is the smallest uv distance between two dots. It sets the scale for the
            // default snap, the lookup cell size and the row banding of the final sort.
            var minPair = ClosestPair(uv, out var i1, out var i2);
            // The cell is never smaller than the gap between the closest two dots nor than the
            // average spacing from EstimateCell; the grid is only queried after the duplicate
            // check below.
            var lattice = new PointGrid(uv, Math.Max(minPair, EstimateCell(uv)));
            // Dots closer than tolerance in the plane count as one position, even if their heights
            // differ.
            if (minPair <= tolerance)
                throw new ArgumentException(FormattableString.Invariant(
                    $"TextDot #{i1 + 1} và #{i2 + 1} trùng vị trí (cách {minPair:G4})."));

            // A snap of 0 means a quarter of the closest spacing. With minPair 2.0 the radius is
            // 0.5, so no curve point can be within snap of two dots at once.
            var effectiveSnap = snap > 0 ? snap : minPair * 0.25;
            // A user snap of half minPair or more lets one curve point lie within snap of two dots
            // (minPair 2.0 with snap 1.0 already does). Only a warning is given, and the value is
            // still used.
            if (snap > 0 && snap >= minPair * 0.5)
                warnings.Add(FormattableString.Invariant(
                    $"Snap {snap:G4} ≥ nửa khoảng cách dot nhỏ nhất ({minPair:G4}): ") +
                    $"một đường có thể bắt nhầm dot kề.");

            // Mỗi curve nối các dot nằm trên nó, theo đúng thứ tự dọc đường.
            var edges = new HashSet<long>();
            // edgeOwner records the first curve that produced each edge; it is used only to name
            // curves in the crossing error.
            var edgeOwner = new Dictionary<long, int>();
            // untouched collects curves that are invalid, no longer than tolerance, or reach fewer
            // than two dots; they are reported, not fatal.
            var untouched = new List<int>();

            for (var ci = 0; ci < curves.Count; ci++)
            {
                var curve = curves[ci];
                // Broken or zero-length curves cannot order dots, so they are set aside like
                // curves that capture nothing.
                if (curve == null || !curve.IsValid || curve.GetLength() <= tolerance)
                {
                    untouched.Add(ci);
                    continue;
                }

                var captured = new List<(double Parameter, int Dot)>();
                // The box's X and Y are compared with uv coordinates, and the box is grown by the
                // snap radius so dots just beside the curve's extent are still candidates.
                var bounds = curve.GetBoundingBox(plane);
                // The grid returns every dot whose cell overlaps the rectangle, which is a
                // superset; the distance test below decides capture.
                foreach (var candidate in lattice.Candidates(
                             bounds.Min.X - effectiveSnap, bounds.Min.Y - effectiveSnap,
                             bounds.Max.X + effectiveSnap, bounds.Max.Y + effectiveSnap))
                {
                    // The test starts from the dot's projection on the plane rather than its
                    // original position and measures the gap again in plane coordinates, so
                    // capture depends only on the 2D layout.
                    var dot3d = plane.PointAt(uv[candidate].X, uv[candidate].Y);
                    if (!curve.ClosestPoint(dot3d, out var t)) continue;
                    var onCurve = curve.PointAt(t);
                    plane.ClosestParameter(onCurve, out var u, out var v);
                    // The parameter t is kept with the dot so captured dots can be put in order
                    // along the curve.
                    if (new Point2d(u, v).DistanceTo(uv[candidate]) <= effectiveSnap)
                        captured.Add((t, candidate));
                }

                if (captured.Count < 2)
                {
                    untouched.Add(ci);
                    continue;
                }

                // Sorting by parameter turns the captured set into a chain: dots 4, 7 and 2 at t =
                // 0.1, 0.5 and 0.9 give edges 4–7 and 7–2, never 4–2.
                captured.Sort((a, b) => a.Parameter.CompareTo(b.Parameter));
                for (var k = 1; k < captured.Count; k++)
                {
                    var a = captured[k - 1].Dot;
                    var b = captured[k].Dot;
                    if (a == b) continue;
                    // Key is order-independent, so the same segment produced by two curves, or in
                    // either direction, is stored once and keeps its first owner.
                    var key = Key(a, b);
                    if (edges.Add(key)) edgeOwner[key] = ci;
                }

                // A closed curve also joins its last captured dot back to the first.
                if (curve.IsClosed && captured.Count > 2 && captured[^1].Dot != captured[0].Dot)
                {
                    var closingKey = Key(captured[^1].Dot, captured[0].Dot);
                    if (edges.Add(closingKey)) edgeOwner[closingKey] = ci;
                }
            }

            if (untouched.Count > 0)
                warnings.Add(
                    FormattableString.Invariant(
                        $"{untouched.Count} curve không nối được hai dot nào (trong Snap {effectiveSnap:G4}) nên bị bỏ qua: ") +
                    string.Join(", ", untouched.Take(10).Select(c => $"#{c + 1}")) +
                    (untouched.Count > 10 ? "…" : "."));

            // Fewer than three distinct edges cannot bound even a triangle.
            if (edges.Count < 3)
                throw new ArgumentException("Không đủ đường nối giữa các dot để khép thành tấm nào.");

            // Crossings are fatal because the face walk below relies on edges meeting only at
            // dots.
            var crossings = FindCrossings(uv, edges, tolerance);
            if (crossings.Count > 0)
            {
                // Crossing pairs are positions in the edge set's enumeration. EdgeKeyAt maps them
                // back through the same unchanged set, so the order matches the array
                // FindCrossings built. At most five pairs are named.
                var sample = string.Join("; ", crossings.Take(5).Select(
                    p => $"curve #{edgeOwner[EdgeKeyAt(edges, p.a)] + 1} × curve #{edgeOwner[EdgeKeyAt(edges, p.b)] + 1}"));
                throw new ArgumentException(
                    $"{crossings.Count} cặp đường cắt nhau mà giao điểm không có TextDot: {sample}" +
                    (crossings.Count > 5 ? "…" : ".") +
                    " Thêm dot tại giao điểm hoặc bỏ một đường.");
            }

            // Only counter-clockwise regions in uv come back. Dead ends are pruned and component
            // boundaries are dropped inside the call, which adds warnings as needed.
            var faces = EnumerateFaces(uv, edges, warnings);
            if (faces.Count == 0)
                throw new ArgumentException("Các đường không khép thành vòng kín nào.");

            // Each corner is the dot's own 3D point moved along the plane normal by its height. A
            // height of 2.5 puts it 2.5 units beyond where the dot sits, not above the plane
            // itself.
            var elevated = new Point3d[n];
            for (var i = 0; i < n; i++)
                elevated[i] = dots[i].Point + plane.ZAxis * heights[i];

            var panels = new List<Panel>(faces.Count);
            var triangulated = 0;
            var failed = 0;
            var degenerate = 0;
            foreach (var face in faces)
            {
                // Cạnh cầu nối hai cụm làm vòng đi qua cùng một dot hai lần; bỏ qua vòng đó.
                if (face.Distinct().Count() != face.Length) { degenerate++; continue; }
                // BuildPanel returns null when it cannot produce a single valid Brep; those faces
                // are counted instead of aborting.
                var panel = BuildPanel(face, uv, elevated, tolerance);
                if (panel == null) { failed++; continue; }
                if (panel.Triangulated) triangulated++;
                panels.Add(panel);
            }

            // Warnings summarise skipped or split panels by count only; they do not identify which
            // ones.
            if (triangulated > 0)
                warnings.Add(
                    $"{triangulated} tấm trên 4 cạnh không phẳng sau khi nâng cao độ nên được chia tam giác.");
            if (failed > 0)
                warnings.Add($"{failed} vòng kín không dựng được tấm hợp lệ.");
            if (degenerate > 0)
                warnings.Add(
                    $"{degenerate} vòng đi qua cùng một dot hai lần (hai cụm nối bằng một cạnh cầu) nên bị bỏ qua.");

            if (panels.Count == 0)
                throw new ArgumentException("Không có panel hợp lệ để xuất.");

            // Thứ tự đặt: trên xuống dưới theo tung độ tâm, rồi trái sang phải. Thang tung
            // được làm tròn theo nửa khoảng cách dot nhỏ nhất để các tâm cùng hàng không vì
            // sai số thực mà sắp sai.
            var stripeHeight = minPair * 0.5;
            // Keyed by reference because Panel is a record, whose default equality compares
            // members rather than identity.
            var sortKey = new Dictionary<Panel, (double Row, double X)>(ReferenceEqualityComparer.Instance);
            foreach (var panel in panels)
            {
                var c = Centroid(panel.DotIndices, uv);
                // Rows are numbered from the top. With minPair 2.0 the band is 1.0, so centroids
                // at Y 10.2 and 9.9 both round to row -10 and are then ordered by X, while Y 8.6
                // falls in row -9 and comes after.
                sortKey[panel] = (Math.Round(-c.Y / stripeHeight), c.X);
            }
            panels.Sort((a, b) =>
            {
                var ka = sortKey[a];
                var kb = sortKey[b];
                var byRow = ka.Row.CompareTo(kb.Row);
                return byRow != 0 ? byRow : ka.X.CompareTo(kb.X);
            });

            // Heights cover every dot in input order, not just dots used by panels. Snap reports
            // the radius actually applied, and Edges the distinct segment count.
            return new Result(panels, heights, warnings, effectiveSnap, edges.Count);
        }

        /// <summary>
        /// Packs an unordered pair into one long with the smaller index in the high 32 bits: Key(7,
        /// 3) and Key(3, 7) both give (3 &lt;&lt; 32) | 7.
        /// </summary>
        private static long Key(int a, int b) =>
            a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        /// <summary>
        /// Inverse of Key; A is always the smaller index.
        /// </summary>
        private static (int A, int B) Unkey(long key) => ((int)(key >> 32), (int)key);

        /// <summary>
        /// ElementAt walks the set from the start, so each lookup is linear in the edge count. The
        /// position must come from an enumeration of the same unchanged set.
        /// </summary>
        private static long EdgeKeyAt(HashSet<long> edges, int index) => edges.ElementAt(index);

        /// <summary>Cặp dot kề nhau nhất. Quét theo x rồi dừng sớm theo y.</summary>
        private static double ClosestPair(Point2d[] uv, out int a, out int b)
        {
            a = b = -1;
            // Sorting by X lets the inner loop stop once the X gap alone reaches the best distance
            // so far; the Y test only skips a pair without ending the scan.
            var order = Enumerable.Range(0, uv.Length)
                .OrderBy(i => uv[i].X).ThenBy(i => uv[i].Y).ToArray();
            var best = double.PositiveInfinity;

            for (var i = 0; i < order.Length; i++)
            {
                var p = uv[order[i]];
                for (var j = i + 1; j < order.Length; j++)
                {
                    var q = uv[order[j]];
                    if (q.X - p.X >= best) break;
                    if (Math.Abs(q.Y - p.Y) >= best) continue;

                    var d = p.DistanceTo(q);
                    if (d < best)
                    {
                        best = d;
                        a = order[i];
                        b = order[j];
                    }
                }
            }

            // Indices come back smaller first. With the n ≥ 3 check in Solve, the first pair is
            // always measured, so best is finite.
            if (a > b) (a, b) = (b, a);
            return best;
        }

        /// <summary>Kích thước ô ước lượng theo mật độ dot, để lưới tra cứu không rỗng.</summary>
        private static double EstimateCell(Point2d[] uv)
        {
            // sqrt(area / count) is the side of the square each dot would get if spread evenly: a
            // 100 × 100 box with 10,000 dots gives 1.0. The floors keep the result positive when
            // the box is flat, as when all dots lie on one horizontal line.
            var box = new BoundingBox(uv.Select(p => new Point3d(p.X, p.Y, 0)));
            return Math.Max(Math.Sqrt(Math.Max(box.Diagonal.X * box.Diagonal.Y, 1e-12) / uv.Length), 1e-9);
        }

        /// <summary>
        /// Plain average of the corner positions, not the area centroid; it only drives the sort
        /// order.
        /// </summary>
        private static Point2d Centroid(int[] indices, Point2d[] uv)
        {
            double x = 0, y = 0;
            foreach (var i in indices) { x += uv[i].X; y += uv[i].Y; }
            return new Point2d(x / indices.Length, y / indices.Length);
        }

        /// <summary>
        /// Tìm các cặp cạnh cắt nhau ngoài điểm dùng chung một đầu.
        /// Đoạn so bằng bounding box trước để bỏ phần lớn cặp không gần nhau,
        /// hình học phẳng sau.
        /// </summary>
        private static List<(int a, int b)> FindCrossings(Point2d[] uv, HashSet<long> edges, double tolerance)
        {
            // seglist freezes the set's order, and the returned pairs are indices into it.
            var seglist = edges.ToArray();
            var seg = new (double MinX, double MinY, double MaxX, double MaxY, int V0, int V1)[seglist.Length];
            double totalLength = 0;
            for (var i = 0; i < seglist.Length; i++)
            {
                var (v0, v1) = Unkey(seglist[i]);
                seg[i] = (Math.Min(uv[v0].X, uv[v1].X), Math.Min(uv[v0].Y, uv[v1].Y),
                          Math.Max(uv[v0].X, uv[v1].X), Math.Max(uv[v0].Y, uv[v1].Y), v0, v1);
                totalLength += uv[v0].DistanceTo(uv[v1]);
            }

            // The cell is the mean edge length, but never below ten tolerances. A mean length of
            // 3.0 gives cell 3.0, so a segment whose box spans X 2 to 7 lands in columns 0 through
            // 2.
            var cell = Math.Max(totalLength / Math.Max(1, seglist.Length), tolerance * 10);
            var grid = new Dictionary<(int, int), List<int>>();
            for (var si = 0; si < seglist.Length; si++)
            {
                var (mnx, mny, mxx, mxy, _, _) = seg[si];
                for (var gx = (int)Math.Floor(mnx / cell); gx <= (int)Math.Floor(mxx / cell); gx++)
                    for (var gy = (int)Math.Floor(mny / cell); gy <= (int)Math.Floor(mxy / cell); gy++)
                    {
                        // A segment is listed in every cell its box touches, so two segments are
                        // compared only if their boxes share a cell.
                        if (!grid.TryGetValue((gx, gy), out var bucket)) grid[(gx, gy)] = bucket = new List<int>();
                        bucket.Add(si);
                    }
            }

            // The same pair can meet in several buckets. found stops a crossing pair being
            // reported twice, but non-crossing pairs may be tested again elsewhere.
            var found = new HashSet<(int, int)>();
            foreach (var bucket in grid.Values)
            {
                for (var i = 0; i < bucket.Count; i++)
                    for (var j = i + 1; j < bucket.Count; j++)
                    {
                        var si = Math.Min(bucket[i], bucket[j]);
                        var sj = Math.Max(bucket[i], bucket[j]);
                        if (found.Contains((si, sj))) continue;

                        var (v0, v1) = Unkey(seglist[si]);
                        var (v2, v3) = Unkey(seglist[sj]);
                        // Edges that share a dot meet there by design and are never counted as
                        // crossing.
                        if (v0 == v2 || v0 == v3 || v1 == v2 || v1 == v3) continue;
                        if (SegmentsCross(uv[v0], uv[v1], uv[v2], uv[v3], tolerance)) found.Add((si, sj));
                    }
            }

            // Sorted so the error message lists pairs in a stable order.
            return found.OrderBy(p => p.Item1).ThenBy(p => p.Item2).ToList();
        }

        private static bool SegmentsCross(Point2d p1, Point2d p2, Point2d q1, Point2d q2, double tolerance)
        {
            // Cross is twice the signed area of triangle o, m, p, that is, the distance of p from
            // line o–m times the length of o–m.
            static double Cross(Point2d o, Point2d m, Point2d p) =>
                (m.X - o.X) * (p.Y - o.Y) - (m.Y - o.Y) * (p.X - o.X);

            var d1 = Cross(q1, q2, p1);
            var d2 = Cross(q1, q2, p2);
            var d3 = Cross(p1, p2, q1);
            var d4 = Cross(p1, p2, q2);
            // Hai đầu mút ở khác phía tính theo khoảng cách, không phụ thuộc độ dài cạnh.
            var scale1 = q1.DistanceTo(q2) * tolerance;
            // Multiplying tolerance by the length makes |d| > scale mean the point is more than
            // tolerance away from the other segment's line.
            var scale2 = p1.DistanceTo(p2) * tolerance;

            // A proper crossing needs both endpoints of each segment clearly on opposite sides of
            // the other's line. An endpoint within tolerance of the other segment, as in a
            // T-junction, fails this test and, not being collinear, is not reported.
            var proper = (d1 > scale1 && d2 < -scale1 || d1 < -scale1 && d2 > scale1) &&
                         (d3 > scale2 && d4 < -scale2 || d3 < -scale2 && d4 > scale2);
            if (proper) return true;

            // Hai cạnh thẳng hàng và chồng lên nhau một đoạn cũng tính là cắt nhau.
            if (Math.Abs(d1) <= scale1 && Math.Abs(d2) <= scale1)
            {
                var dir = q2 - q1;
                var len2 = dir.X * dir.X + dir.Y * dir.Y;
                // A zero-length segment has no direction to project onto.
                if (len2 <= 0) return false;
                // p and q are the projections of p1 and p2 as fractions along q1→q2. With q from
                // (0,0) to (10,0) and p from (8,0) to (15,0), p = 0.8 and q = 1.5, so the overlap
                // is 0.2, i.e. 2 units, which counts when tolerance is below 2.
                var p = ((p1.X - q1.X) * dir.X + (p1.Y - q1.Y) * dir.Y) / len2;
                var q = ((p2.X - q1.X) * dir.X + (p2.Y - q1.Y) * dir.Y) / len2;
                var overlap = Math.Min(Math.Max(p, q), 1) - Math.Max(Math.Min(p, q), 0);
                return overlap > tolerance / Math.Sqrt(len2);
            }

            return false;
        }

        /// <summary>
        /// Liệt kê vòng khép trên đồ thị cạnh bằng quy tắc "rẽ về phía gần pháp tuyến nhất",
        /// rồi tách phía trong/phía ngoài bằng diện tích có dấu.
        /// </summary>
        private static List<int[]> EnumerateFaces(Point2d[] uv, HashSet<long> edges, List<string> warnings)
        {
            // Dựng danh sách kề rồi bóc các nút bậc một (đoạn nối cụt) trước khi duyệt vòng.
            var adjacencyOf = new Dictionary<int, List<int>>();
            void AddEdge(int a, int b)
            {
                if (!adjacencyOf.TryGetValue(a, out var list)) adjacencyOf[a] = list = new List<int>();
                list.Add(b);
            }
            // Each undirected edge becomes two adjacency entries.
            foreach (var key in edges)
            {
                var (a, b) = Unkey(key);
                AddEdge(a, b);
                AddEdge(b, a);
            }

            var pruned = 0;
            // Removing a dead-end vertex can make its neighbour a dead end, so the queue repeats
            // until none remain. A tail 1–2–3 hanging off a loop at 3 loses 1, then 2. Both ends
            // of an isolated edge start queued, and the second is skipped because its list is
            // already empty.
            var pending = new Queue<int>(adjacencyOf.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key));
            while (pending.Count > 0)
            {
                var v = pending.Dequeue();
                // Cleared vertices stay in the map with empty lists and contribute nothing to the
                // walk.
                if (!adjacencyOf.TryGetValue(v, out var adj) || adj.Count != 1) continue;
                var u = adj[0];
                adj.Clear();
                adjacencyOf[u].Remove(v);
                pruned++;
                if (adjacencyOf[u].Count == 1) pending.Enqueue(u);
            }

            if (pruned > 0)
                warnings.Add($"{pruned} đoạn nối cụt (không khép vòng) bị bỏ qua.");

            // Neighbours are sorted counter-clockwise by direction angle around each vertex, which
            // the turn rule relies on.
            foreach (var (v, neighbours) in adjacencyOf)
            {
                var angle = new Dictionary<int, double>(neighbours.Count);
                foreach (var w in neighbours)
                    angle[w] = Math.Atan2(uv[w].Y - uv[v].Y, uv[w].X - uv[v].X);
                neighbours.Sort((a, b) => angle[a].CompareTo(angle[b]));
            }

            var visited = new HashSet<(int, int)>();
            var outer = new List<int[]>();
            var holes = new List<int[]>();

            foreach (var (v, neighbours) in adjacencyOf)
                foreach (var u in neighbours)
                {
                    // visited holds directed edges. Each undirected edge is walked once in each
                    // direction, once for each region on its two sides, so every region is traced
                    // a single time.
                    if (visited.Contains((v, u))) continue;

                    var cycle = new List<int>();
                    var cur = v;
                    var next = u;
                    var guard = 0;
                    while (visited.Add((cur, next)))
                    {
                        cycle.Add(cur);
                        var onNext = adjacencyOf[next];
                        var index = onNext.IndexOf(cur);
                        // Arriving at next from cur, the walk takes the neighbour just before cur
                        // in next's counter-clockwise order. For a square A(0,0), B(1,0), C(1,1),
                        // D(0,1), stepping A→B finds B's neighbours sorted C, A and turns to C, so
                        // inner regions come out counter-clockwise.
                        var turn = onNext[(index - 1 + onNext.Count) % onNext.Count];
                        cur = next;
                        next = turn;
                        // The guard caps a single walk at twice the edge count plus four steps.
                        if (++guard > edges.Count * 2 + 4) break;
                    }

                    // Walks of fewer than three vertices enclose nothing.
                    if (cycle.Count < 3) continue;
                    // A positive shoelace area means a bounded region. The negative cycles are the
                    // outer boundaries of connected groups, so more than one of them means the
                    // graph is in separate pieces.
                    if (SignedArea(cycle, uv) > 0) outer.Add(cycle.ToArray());
                    else holes.Add(cycle.ToArray());
                }

            if (holes.Count > 1)
                warnings.Add($"Có {holes.Count} cụm tấm rời nhau.");

            // Cụm nằm trong lòng một tấm khác mà không nối vào nó thì tấm ngoài phủ đè lên
            // cụm đó; chỉ cảnh báo.
            var holeNested = 0;
            foreach (var hole in holes)
            {
                var own = new HashSet<int>(hole);
                // The first vertex of each boundary is tested against every face that shares none
                // of its dots.
                var probe = uv[hole[0]];
                if (outer.Any(face => !face.Any(own.Contains) && PointInPolygon(probe, face, uv)))
                    holeNested++;
            }
            if (holeNested > 0)
                warnings.Add(
                    $"{holeNested} cụm nằm trong lòng một tấm khác mà không nối vào nó: tấm bao ngoài phủ đè lên cụm đó. " +
                    "Nối cụm bên trong với biên ngoài nếu muốn khoét lỗ.");

            // Only bounded regions are returned; the boundary cycles served just for the warnings.
            return outer;
        }

        /// <summary>Ray casting; dùng đỉnh chưa nâng chiều.</summary>
        private static bool PointInPolygon(Point2d point, int[] polygon, Point2d[] uv)
        {
            var inside = false;
            // Even-odd rule with a ray toward +X. The straddle test comes first, so the division
            // never sees b.Y equal to a.Y.
            for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
            {
                var a = uv[polygon[i]];
                var b = uv[polygon[j]];
                if (a.Y > point.Y != b.Y > point.Y &&
                    point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Shoelace formula in uv, positive for counter-clockwise cycles: (0,0), (1,0), (1,1),
        /// (0,1) gives +1.
        /// </summary>
        private static double SignedArea(IReadOnlyList<int> cycle, Point2d[] uv)
        {
            double area = 0;
            for (var i = 0; i < cycle.Count; i++)
            {
                var p = uv[cycle[i]];
                var q = uv[cycle[(i + 1) % cycle.Count]];
                area += p.X * q.Y - q.X * p.Y;
            }
            return area * 0.5;
        }

        // ---------- Dựng Brep ----------

        private static Panel BuildPanel(int[] face, Point2d[] uv, Point3d[] elevated, double tolerance)
        {
            // Corner order follows the traced cycle.
            var points = face.Select(i => elevated[i]).ToArray();

            // A triangle is always planar, so it never counts as triangulated.
            if (face.Length == 3)
            {
                var tri = Brep.CreateFromCornerPoints(points[0], points[1], points[2], tolerance);
                return tri == null || !tri.IsValid ? null : new Panel(tri, face, false);
            }

            if (face.Length == 4)
            {
                // Four corners become one bilinear surface even when they are not coplanar, so
                // quads are never split.
                var patch = NurbsSurface.CreateFromCorners(points[0], points[1], points[2], points[3])?.ToBrep();
                return patch == null || !patch.IsValid ? null : new Panel(patch, face, false);
            }

            // Đỉnh 3D đã nâng; nếu vẫn đồng phẳng thì giữ tấm nhiều cạnh.
            var closed = new Polyline(points);
            // The first point is appended so the polyline closes.
            closed.Add(points[0]);
            // Planarity is judged on the raised corners, within tolerance.
            if (closed.ToPolylineCurve().TryGetPlane(out _, tolerance))
            {
                var planar = Brep.CreatePlanarBreps(closed.ToPolylineCurve(), tolerance);
                // Accepted only if exactly one valid planar Brep comes back; otherwise the face
                // falls through to triangulation.
                if (planar is { Length: 1 } && planar[0].IsValid) return new Panel(planar[0], face, false);
            }

            // Không đồng phẳng: chia tam giác theo hình chiếu phẳng rồi join lại thành một tấm.
            var shells = new List<Brep>();
            // EarClip works on the flat uv outline, where the face is a counter-clockwise polygon,
            // and the triangles are then built from the raised corners.
            foreach (var (ia, ib, ic) in EarClip(face, uv))
            {
                var triangle = Brep.CreateFromCornerPoints(elevated[ia], elevated[ib], elevated[ic], tolerance);
                if (triangle == null || !triangle.IsValid) return null;
                shells.Add(triangle);
            }

            // An n-gon must give exactly n − 2 triangles; fewer means ear clipping stalled, and
            // the face is given up.
            if (shells.Count != face.Length - 2) return null;
            // Joining must yield one valid Brep, which is flagged as triangulated for the warning
            // count.
            var joined = Brep.JoinBreps(shells, tolerance);
            return joined == null || joined.Length != 1 || !joined[0].IsValid
                ? null
                : new Panel(joined[0], face, true);
        }

        /// <summary>Chia đa giác đơn thành tam giác bằng ear-clipping (hướng CCW).</summary>
        private static IEnumerable<(int, int, int)> EarClip(int[] polygon, Point2d[] uv)
        {
            var remaining = polygon.ToList();
            // remaining shrinks by one vertex per ear; the guard of n² caps the outer loop.
            var guard = remaining.Count * remaining.Count;

            while (remaining.Count > 3 && guard-- > 0)
            {
                var cut = false;
                for (var i = 0; i < remaining.Count; i++)
                {
                    var prev = remaining[(i - 1 + remaining.Count) % remaining.Count];
                    var cur = remaining[i];
                    var next = remaining[(i + 1) % remaining.Count];
                    var a = uv[prev];
                    var b = uv[cur];
                    var c = uv[next];

                    double cross = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
                    // cross > 0 keeps only convex corners of a counter-clockwise polygon; a
                    // straight corner with zero cross is not an ear.
                    if (cross <= 0) continue;

                    // InTriangle counts points on the edges as inside, so a vertex merely touching
                    // the candidate ear also blocks it.
                    bool blocked = remaining.Any(k => k != prev && k != cur && k != next &&
                                                      InTriangle(uv[k], a, b, c));
                    if (blocked) continue;

                    // Triangles are yielded lazily as BuildPanel's loop asks for them. After each
                    // cut the scan restarts from the first vertex.
                    yield return (prev, cur, next);
                    remaining.RemoveAt(i);
                    cut = true;
                    break;
                }

                // With no ear left the sequence ends early, short of n − 2 triangles, and
                // BuildPanel rejects it.
                if (!cut) yield break;
            }

            if (remaining.Count == 3)
                yield return (remaining[0], remaining[1], remaining[2]);
        }

        private static bool InTriangle(Point2d p, Point2d a, Point2d b, Point2d c)
        {
            static double S(Point2d p1, Point2d p2, Point2d p3) =>
                (p1.X - p3.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p3.Y);

            // S gives the side of p against each edge. The point counts as inside when no two
            // signs disagree, so a zero on any edge still means inside.
            var d1 = S(p, a, b);
            var d2 = S(p, b, c);
            var d3 = S(p, c, a);
            bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
            bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(hasNeg && hasPos);
        }

        /// <summary>Lưới băm để tra nhanh các dot nằm trong một vùng.</summary>
        private sealed class PointGrid
        {
            private readonly Point2d[] _points;
            private readonly double _cell;
            private readonly Dictionary<(int, int), List<int>> _buckets = new();

            /// <summary>
            /// Each point goes into exactly one bucket, keyed by the floor of its coordinates over
            /// the cell size, so a query never yields the same index twice.
            /// </summary>
            public PointGrid(Point2d[] points, double cell)
            {
                _points = points;
                _cell = cell;
                for (var i = 0; i < points.Length; i++)
                {
                    var key = ((int)Math.Floor(points[i].X / cell), (int)Math.Floor(points[i].Y / cell));
                    if (!_buckets.TryGetValue(key, out var bucket)) _buckets[key] = bucket = new();
                    bucket.Add(i);
                }
            }

            public IEnumerable<int> Candidates(double x0, double y0, double x1, double y1)
            {
                // The query rectangle is turned into inclusive cell ranges.
                var gx0 = (int)Math.Floor(x0 / _cell);
                var gx1 = (int)Math.Floor(x1 / _cell);
                var gy0 = (int)Math.Floor(y0 / _cell);
                var gy1 = (int)Math.Floor(y1 / _cell);

                // When the range covers more cells than there are occupied buckets, scanning the
                // buckets is cheaper: a 1,000 × 1,000 cell range over 50 buckets checks 50 keys
                // instead of a million lookups. The product is taken in long so wide ranges do not
                // overflow int.
                if ((long)(gx1 - gx0 + 1) * (gy1 - gy0 + 1) > _buckets.Count)
                {
                    foreach (var (key, bucket) in _buckets)
                    {
                        if (key.Item1 < gx0 || key.Item1 > gx1 || key.Item2 < gy0 || key.Item2 > gy1) continue;
                        foreach (var i in bucket) yield return i;
                    }
                    yield break;
                }

                // Otherwise every cell in range is looked up directly.
                for (var gx = gx0; gx <= gx1; gx++)
                    for (var gy = gy0; gy <= gy1; gy++)
                        if (_buckets.TryGetValue((gx, gy), out var bucket))
                            foreach (var i in bucket) yield return i;
            }
        }
    }
}
