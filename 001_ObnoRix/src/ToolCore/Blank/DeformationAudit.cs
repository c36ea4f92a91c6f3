/*
 * Checks a flattened blank against its formed shape without trusting the strains stored with it.
 * The two public Check overloads turn a BlankResult, or a TriMesh with its elements, into plain
 * arrays and pass them to the private Check. That method recomputes each element's strain from
 * flat and final coordinates, compares it with the reported strain, and adds up areas, volumes and
 * triangle quality. It then runs the edge-envelope test, the optional overlap search and the
 * boundary-area identity. Failure conditions are tested in a fixed order, and only the first one
 * that holds becomes the report's message.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>
    /// Bộ kiểm tra tự động cho trạng thái biến dạng và dựng phôi.
    ///
    /// Không dùng thẳng con số hệ thống tự báo cáo: nó đo lại toạ độ phôi bằng hình
    /// học, tính lại biến dạng, so với biến dạng đã cất kèm kết quả, rồi soi phôi
    /// có gấp chồng hay không. Trải phẳng là một ánh xạ, nên phôi tuyệt đối không được
    /// tự cắt nhau — nếu có, cả khối vật liệu đã gấp lại chính nó.
    /// </summary>
    public static class DeformationAudit
    {
        /// <summary>
        /// Largest allowed difference between a reported and a recomputed principal strain. It is
        /// also reused as the relative tolerance for the area identity, as the smallest
        /// bounding-box size, and as the touch-distance factor in FindOverlaps.
        /// </summary>
        public const double StrainMatchTolerance = 1e-9;
        /// <summary>
        /// Allowed distance, in log strain, between an edge's log strain and its element's
        /// principal-strain range.
        /// </summary>
        public const double EnvelopeTolerance = 1e-7;
        /// <summary>
        /// Largest relative volume error allowed for any single element; FindOverlaps also uses it
        /// as the smallest grid cell size, as a fraction of the diagonal.
        /// </summary>
        public const double VolumeTolerance = 1e-6;

        /// <summary>
        /// Only a null result fails here; every other check, including null fields inside the
        /// result, happens in the private Check, which builds its own report.
        /// </summary>
        public static DeformationAuditReport Check(BlankResult result, double thickness0Mm, bool checkGlobalOverlap = true)
        {
            var report = new DeformationAuditReport();
            if (result == null) return Fail(report, "Không có kết quả để soi.");
            return Check(result.FlatNodes, result.Triangles, ElementStrains(result), FinalFromResult(result), thickness0Mm, result.Boundaries, checkGlobalOverlap, result.FinalLocal);
        }

        /// <summary>
        /// If elements is null, Strains returns null, so the private Check fails with its
        /// missing-data message.
        /// </summary>
        public static DeformationAuditReport Check(TriMesh mesh, BlankElement[] elements, double thickness0Mm, IList<List<V2>> boundaries = null, bool checkGlobalOverlap = true)
        {
            var report = new DeformationAuditReport();
            if (mesh == null) return Fail(report, "Không có lưới để soi biến dạng.");
            return Check(mesh.Flat, mesh.Triangles, Strains(elements), mesh.Final, thickness0Mm, boundaries, checkGlobalOverlap, mesh.FinalLocal);
        }

        /// <summary>
        /// When finalLocal is given, it holds three 2D points per element at indices 3e, 3e+1 and
        /// 3e+2, in that element's own frame. Strain, final area and edge lengths then come from
        /// these points instead of the shared 3D final nodes.
        /// </summary>
        private static DeformationAuditReport Check(V2[] flat, Tri[] triangles, ElementStrain[] reported, V3[] final, double thickness0Mm, IList<List<V2>> boundaries, bool checkGlobalOverlap, V2[] finalLocal = null)
        {
            var report = new DeformationAuditReport();
            if (flat == null || triangles == null || final == null || reported == null)
                return Fail(report, "Thiếu toạ độ hoặc topology để soi biến dạng.");
            if (triangles.Length == 0)
                return Fail(report, "Lưới không có phần tử nào.");
            if (reported.Length != triangles.Length)
                return Fail(report, "Số phần tử biến dạng không khớp topology lưới.");
            if (flat.Length != final.Length)
                return Fail(report, "Số nút phẳng và nút chi tiết không bằng nhau.");
            // Written as !(x > 0) so that NaN is rejected along with zero and negative values.
            if (!(thickness0Mm > 0.0) || !PlanarGeometry.Finite(thickness0Mm))
                return Fail(report, "Bề dày phôi ban đầu phải là số hữu hạn dương.");

            report.ElementCount = triangles.Length;
            // Entries for degenerate elements stay at 0, and Spread still includes them.
            double[] thinning = new double[triangles.Length], major = new double[triangles.Length], thickness = new double[triangles.Length];
            for (int e = 0; e < triangles.Length; e++)
            {
                Tri t = triangles[e];
                if (t.A < 0 || t.B < 0 || t.C < 0 || t.A >= flat.Length || t.B >= flat.Length || t.C >= flat.Length)
                    return Fail(report, "Phần tử " + e + " trỏ tới nút không tồn tại.");
                // Strain recomputed from coordinates alone; the reported strain is used only for
                // comparison.
                ElementStrain independent = finalLocal != null
                    ? Cst.Strain(flat[t.A], flat[t.B], flat[t.C],
                                 finalLocal[3 * e], finalLocal[3 * e + 1], finalLocal[3 * e + 2], thickness0Mm)
                    : Cst.Strain(flat[t.A], flat[t.B], flat[t.C], final[t.A], final[t.B], final[t.C], thickness0Mm);
                // Degenerate and inverted elements are only counted here. The loop carries on so
                // the totals are complete, and the failure is raised after the loop.
                if (independent.Degenerate)
                {
                    report.DegenerateElementCount++;
                }
                if (independent.Inverted) report.InvertedElementCount++;
                if (!independent.Degenerate)
                {
                    if (!PlanarGeometry.Finite(independent.Eps1) || !PlanarGeometry.Finite(independent.Eps2) || !PlanarGeometry.Finite(independent.ThicknessMm))
                        return Fail(report, "Phần tử " + e + " cho biến dạng không hữu hạn.");
                    ElementStrain claimed = reported[e];
                    // Mismatch is the larger absolute difference of the two principal strains. For
                    // example, reported 0.10/−0.05 against recomputed 0.10/−0.0500001 gives 1e-7,
                    // which is above 1e-9, so the element counts as mismatched.
                    double mismatch = Math.Max(Math.Abs(claimed.Eps1 - independent.Eps1), Math.Abs(claimed.Eps2 - independent.Eps2));
                    // Only the maximum is kept in the report; no failure condition below compares
                    // it.
                    double thicknessDelta = Math.Abs(claimed.ThicknessMm - independent.ThicknessMm);
                    if (!PlanarGeometry.Finite(mismatch) || !PlanarGeometry.Finite(thicknessDelta))
                        return Fail(report, "Phần tử " + e + " báo ra biến dạng không hữu hạn.");
                    report.MaxPrincipalStrainMismatch = Math.Max(report.MaxPrincipalStrainMismatch, mismatch);
                    report.MaxThicknessMismatchMm = Math.Max(report.MaxThicknessMismatchMm, thicknessDelta);
                    if (mismatch > StrainMatchTolerance) report.MismatchedElementCount++;

                    // Thinning as a percentage of the starting thickness: t0 = 1.0 mm and t = 0.85
                    // mm give 15%, and a thickened element gives a negative value.
                    thinning[e] = (1.0 - independent.ThicknessMm / thickness0Mm) * 100.0;
                    major[e] = Math.Max(Math.Abs(independent.Eps1), Math.Abs(independent.Eps2));
                    thickness[e] = independent.ThicknessMm;
                }
                // Flat area is taken as absolute, but the local final area stays signed, while the
                // 3D path uses Area3d.
                double flatArea = Math.Abs(independent.SignedFlatArea);
                double finalArea = finalLocal != null
                    ? Cst.SignedArea(finalLocal[3 * e], finalLocal[3 * e + 1], finalLocal[3 * e + 2])
                    : Cst.Area3d(final[t.A], final[t.B], final[t.C]);
                report.FlatAreaMm2 += flatArea;
                report.FinalAreaMm2 += finalArea;
                // Volume conservation per element is checked as flat area × starting thickness
                // against final area × final thickness. For example, 10 mm² × 1 mm against 11.5
                // mm² × 0.87 mm gives a relative error of 5e-4, which exceeds VolumeTolerance.
                double material0 = flatArea * thickness0Mm;
                double materialFinal = finalArea * independent.ThicknessMm;
                report.MaterialVolumeMm3 += material0;
                report.FinalVolumeMm3 += materialFinal;
                // Elements with almost no material are left out, so a tiny denominator cannot
                // inflate the worst error.
                if (material0 > 1e-12)
                    report.WorstElementVolumeError = Math.Max(report.WorstElementVolumeError, Math.Abs(materialFinal - material0) / material0);
                report.MinTriangleQuality = Math.Min(report.MinTriangleQuality, Quality(flat[t.A], flat[t.B], flat[t.C]));
            }

            report.Thinning = Spread(thinning);
            report.MajorStrain = Spread(major);
            report.ThicknessMm = Spread(thickness);

            // A non-empty string means a zero-length or non-finite edge or strain, which fails at
            // once; envelope violations are only counted and judged further down.
            string envelopeError = CheckEdgeEnvelope(flat, final, triangles, reported, report, finalLocal);
            if (!string.IsNullOrEmpty(envelopeError)) return Fail(report, envelopeError);

            if (checkGlobalOverlap)
            {
                report.OverlapChecked = true;
                FindOverlaps(flat, triangles, report);
            }

            // The loop with the largest absolute area is taken as the outer boundary and every
            // other loop is subtracted as a hole. For example, outer 100 mm² and hole 10 mm² give
            // 90 mm², which is then compared with the summed flat triangle area.
            if (boundaries != null && boundaries.Count > 0)
            {
                report.AreaIdentityChecked = true;
                double maxArea = 0.0; int outer = -1;
                for (int l = 0; l < boundaries.Count; l++)
                {
                    double a = Math.Abs(PlanarGeometry.SignedArea(boundaries[l]));
                    if (a > maxArea) { maxArea = a; outer = l; }
                }
                report.EnclosedAreaMm2 = maxArea;
                for (int l = 0; l < boundaries.Count; l++)
                    if (l != outer) report.EnclosedAreaMm2 -= Math.Abs(PlanarGeometry.SignedArea(boundaries[l]));
                report.AreaIdentityErrorMm2 = Math.Abs(report.EnclosedAreaMm2 - report.FlatAreaMm2);
            }

            // Checks run in this order: degenerate, inverted, strain mismatch, edge envelope,
            // overlap, volume, area identity. The earliest one that holds sets the message, and
            // the measurements gathered so far stay in the report.
            if (report.DegenerateElementCount > 0)
                return Fail(report, report.DegenerateElementCount + "/" + report.ElementCount
                    + " phần tử phôi bẹt về diện tích 0 — không có biến dạng nào đọc được từ chúng.");

            if (report.InvertedElementCount > 0)
                return Fail(report, report.InvertedElementCount + "/" + report.ElementCount
                    + " tam giác phôi bị LẬT. Phôi đã gấp lại chính nó, biên bên dưới vô nghĩa.");

            if (report.MismatchedElementCount > 0)
                return Fail(report, report.MismatchedElementCount + "/" + report.ElementCount
                    + " phần tử có trường biến dạng KHÔNG khớp toạ độ phôi (lệch tối đa "
                    + report.MaxPrincipalStrainMismatch.ToString("0.###e+00")
                    + "). Bản đồ biến dạng và biên phôi không cùng một lời giải.");

            if (report.EdgeEnvelopeViolationCount > 0)
                return Fail(report, report.EdgeEnvelopeViolationCount + "/" + report.EdgeCount
                    + " cạnh có tỷ lệ chiều dài nằm ngoài bao hai biến dạng chính (lệch tối đa "
                    + report.MaxEdgeEnvelopeError.ToString("0.###e+00") + ").");

            if (report.OverlappingPairCount > 0)
                return Fail(report, report.OverlappingPairCount + " cặp tam giác phôi CHỒNG lên nhau (phần tử "
                    + report.FirstOverlappingElement + " trở đi). Mọi tam giác đều đúng chiều mà cả tấm vẫn gấp thành hai lớp — đừng cắt theo biên này.");

            if (report.WorstElementVolumeError > VolumeTolerance)
                return Fail(report, "Sai lệch bảo toàn thể tích " + report.WorstElementVolumeError.ToString("0.###e+00")
                    + " vượt trần " + VolumeTolerance.ToString("0.###e+00") + " — động học có vấn đề.");

            if (report.AreaIdentityChecked)
            {
                // The tolerance scales with the flat area but never drops below 1e-9; a 5000 mm²
                // blank allows 5e-6 mm².
                double tolerance = Math.Max(StrainMatchTolerance, report.FlatAreaMm2 * StrainMatchTolerance);
                if (report.AreaIdentityErrorMm2 > tolerance)
                    return Fail(report, "Diện tích các vòng biên bao lại (" + report.EnclosedAreaMm2.ToString("0.####")
                        + " mm²) không bằng tổng diện tích tam giác phôi ("
                        + report.FlatAreaMm2.ToString("0.####") + " mm²) — biên xuất ra không phải biên của lưới này.");
            }

            report.Message = "Biến dạng sau khi trải nhất quán. " + report.Summary();
            return report;
        }

        /// <summary>
        /// Each unique edge gets the log strain ln(final length ÷ flat length), which must lie
        /// between the smaller and larger principal strain of every non-degenerate element that
        /// uses it. For example, 10 → 10.5 mm gives ln 1.05 ≈ 0.0488: that is inside 0.06/−0.02,
        /// but 0.0188 above 0.03/−0.01. An edge counts once as a violation, however many neighbours
        /// reject it.
        /// </summary>
        private static string CheckEdgeEnvelope(V2[] flat, V3[] final, Tri[] triangles, ElementStrain[] reported, DeformationAuditReport report, V2[] finalLocal = null)
        {
            // Chiều dài cạnh sau tạo hình: lấy ở vị trí thực, hoặc trong hệ toạ độ riêng
            // của phần tử chứa cạnh khi có toạ độ cục bộ.
            double FinalLength(int t, int a, int b)
            {
                if (finalLocal == null) return (final[b] - final[a]).Length;
                Tri tri = triangles[t];
                // Any node that is neither A nor B maps to slot 2, so only the nodes of triangle t
                // may be passed in.
                int Slot(int node) => node == tri.A ? 0 : node == tri.B ? 1 : 2;
                return (finalLocal[3 * t + Slot(b)] - finalLocal[3 * t + Slot(a)]).Length;
            }
            var edges = new Dictionary<(int, int), List<int>>(triangles.Length * 2);
            for (int t = 0; t < triangles.Length; t++)
            {
                AddEdge(edges, triangles[t].A, triangles[t].B, t);
                AddEdge(edges, triangles[t].B, triangles[t].C, t);
                AddEdge(edges, triangles[t].C, triangles[t].A, t);
            }
            report.EdgeCount = edges.Count;
            foreach (KeyValuePair<(int A, int B), List<int>> e in edges)
            {
                int a = e.Key.A, b = e.Key.B;
                // The first adjacent triangle gives the starting value. With shared 3D nodes every
                // neighbour would give the same length, and with local frames the value is
                // recomputed per triangle below.
                double finalLength = FinalLength(e.Value[0], a, b);
                double flatLength = (flat[b] - flat[a]).Length;
                if (!(finalLength > 1e-12) || !(flatLength > 1e-12) || !PlanarGeometry.Finite(finalLength) || !PlanarGeometry.Finite(flatLength))
                    return "Lưới có cạnh dài bằng 0 hoặc không hữu hạn.";
                double edgeLogStrain = Math.Log(finalLength / flatLength);
                report.MaxAbsEdgeLogStrain = Math.Max(report.MaxAbsEdgeLogStrain, Math.Abs(edgeLogStrain));
                bool violated = false;
                foreach (int t in e.Value)
                {
                    ElementStrain strain = reported[t];
                    if (strain.Degenerate) continue;
                    double low = Math.Min(strain.Eps1, strain.Eps2);
                    double high = Math.Max(strain.Eps1, strain.Eps2);
                    if (!PlanarGeometry.Finite(low) || !PlanarGeometry.Finite(high))
                        return "Phần tử " + t + " có biến dạng không hữu hạn.";
                    if (finalLocal != null)
                        edgeLogStrain = Math.Log(FinalLength(t, a, b) / flatLength);
                    // Error is zero inside [low, high] and otherwise the distance to the nearer
                    // end of the range.
                    double error = edgeLogStrain < low ? low - edgeLogStrain : edgeLogStrain > high ? edgeLogStrain - high : 0.0;
                    report.MaxEdgeEnvelopeError = Math.Max(report.MaxEdgeEnvelopeError, error);
                    if (error > EnvelopeTolerance) violated = true;
                }
                if (violated) report.EdgeEnvelopeViolationCount++;
            }
            // An empty string tells the caller there was no hard error.
            return "";
        }

        private static void AddEdge(Dictionary<(int A, int B), List<int>> map, int a, int b, int t)
        {
            // The key is normalised so the smaller index comes first, which lets both triangles of
            // an interior edge land in one list.
            var key = a < b ? (a, b) : (b, a);
            if (!map.TryGetValue(key, out var list)) map[key] = list = new List<int>(2);
            list.Add(t);
        }

        /// <summary>
        /// Uses a uniform grid to find candidate pairs, then a separating-axis test on each pair. A
        /// non-finite coordinate makes it return before any pair is tested.
        /// </summary>
        private static void FindOverlaps(V2[] flat, Tri[] triangles, DeformationAuditReport report)
        {
            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
            foreach (V2 p in flat)
            {
                if (!PlanarGeometry.Finite(p.X) || !PlanarGeometry.Finite(p.Y)) return;
                if (p.X < minX) minX = p.X; if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X; if (p.Y > maxY) maxY = p.Y;
            }
            // Width and height are floored at 1e-9, so a collinear or single-point layout still
            // gives a positive cell size and diagonal.
            double w = Math.Max(maxX - minX, StrainMatchTolerance);
            double h = Math.Max(maxY - minY, StrainMatchTolerance);
            double diag = Math.Sqrt(w * w + h * h);
            // Projections that overlap by no more than this amount count as separate, so triangles
            // that only touch are not reported. A 1000 mm diagonal gives 1e-6 mm.
            double touch = diag * StrainMatchTolerance;
            // The cell size is about twice the square root of the mean bounding area per triangle.
            // For example, a 200 × 100 mm box with 5000 triangles gives √4 × 2 = 4 mm cells, with
            // a floor of diagonal × 1e-6.
            double cell = Math.Max(Math.Sqrt(w * h / Math.Max(triangles.Length, 1)) * 2.0, diag * VolumeTolerance);
            var grid = new Dictionary<(int X, int Y), List<int>>();
            // Pairs are keyed as a·N + b with a < b, so a pair that shares several cells is tested
            // only once.
            var tested = new HashSet<long>();
            for (int t = 0; t < triangles.Length; t++)
            {
                Tri tri = triangles[t];
                TriangleBounds(flat, tri, out double tMinX, out double tMinY, out double tMaxX, out double tMaxY);
                int x0 = (int)Math.Floor((tMinX - minX) / cell), x1 = (int)Math.Floor((tMaxX - minX) / cell);
                int y0 = (int)Math.Floor((tMinY - minY) / cell), y1 = (int)Math.Floor((tMaxY - minY) / cell);
                // A triangle whose bounds span more than 4096 cells is never placed in the grid,
                // so it is never paired.
                if ((long)(x1 - x0 + 1) * (long)(y1 - y0 + 1) > 4096) continue;
                for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++)
                {
                    if (!grid.TryGetValue((x, y), out var list)) grid[(x, y)] = list = new List<int>(4);
                    list.Add(t);
                }
            }
            foreach (var cellPair in grid)
            {
                List<int> candidates = cellPair.Value;
                for (int i = 0; i < candidates.Count; i++) for (int j = i + 1; j < candidates.Count; j++)
                {
                    int a = candidates[i], b = candidates[j];
                    if (a > b) { int q = a; a = b; b = q; }
                    long key = (long)a * triangles.Length + b;
                    // Triangles that share a node are neighbours in the mesh and touch by
                    // construction, so they are skipped.
                    if (!tested.Add(key) || SharesNode(triangles[a], triangles[b])) continue;
                    if (!Overlap(flat, triangles[a], triangles[b], touch)) continue;
                    report.OverlappingPairCount++;
                    // Records the smaller index of the first overlapping pair in grid enumeration
                    // order, which need not be the smallest such index overall.
                    if (report.FirstOverlappingElement < 0) report.FirstOverlappingElement = a;
                }
            }
        }

        private static void TriangleBounds(V2[] flat, Tri t, out double minX, out double minY, out double maxX, out double maxY)
        {
            V2 a = flat[t.A], b = flat[t.B], c = flat[t.C];
            minX = Math.Min(a.X, Math.Min(b.X, c.X)); minY = Math.Min(a.Y, Math.Min(b.Y, c.Y));
            maxX = Math.Max(a.X, Math.Max(b.X, c.X)); maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y));
        }

        private static bool SharesNode(Tri a, Tri b)
        {
            return a.A == b.A || a.A == b.B || a.A == b.C ||
                   a.B == b.A || a.B == b.B || a.B == b.C ||
                   a.C == b.A || a.C == b.B || a.C == b.C;
        }

        private static bool Overlap(V2[] flat, Tri ta, Tri tb, double epsilon)
        {
            V2[] A = { flat[ta.A], flat[ta.B], flat[ta.C] };
            V2[] B = { flat[tb.A], flat[tb.B], flat[tb.C] };
            // Two triangles overlap only when no edge normal of either one separates them, which
            // covers all six candidate axes.
            return !Separated(A, B, epsilon) && !Separated(B, A, epsilon);
        }

        private static bool Separated(V2[] a, V2[] b, double epsilon)
        {
            // Zero-length edges give no axis and are skipped; if all three are skipped, this
            // triangle cannot separate.
            for (int edge = 0; edge < 3; edge++)
            {
                V2 d = a[(edge + 1) % 3] - a[edge];
                V2 axis = new V2(-d.Y, d.X);
                double len = axis.Length;
                if (len < 1e-15) continue;
                axis = new V2(axis.X / len, axis.Y / len);
                Project(a, axis, out double aMin, out double aMax);
                Project(b, axis, out double bMin, out double bMax);
                // Either side of b on the axis counts, and an overlap no deeper than epsilon is
                // treated as a gap.
                if (aMax - bMin <= epsilon || bMax - aMin <= epsilon) return true;
            }
            return false;
        }

        private static void Project(V2[] points, V2 axis, out double min, out double max)
        {
            min = double.PositiveInfinity; max = double.NegativeInfinity;
            foreach (V2 p in points)
            {
                double v = p.X * axis.X + p.Y * axis.Y;
                if (v < min) min = v;
                if (v > max) max = v;
            }
        }

        /// <summary>
        /// Quality is 4√3 × area divided by the sum of squared edge lengths. An equilateral
        /// triangle with side 1 has area √3/4, which gives 3 ÷ 3 = 1; a degenerate triangle gives
        /// 0.
        /// </summary>
        private static double Quality(V2 a, V2 b, V2 c)
        {
            double area = Math.Abs(Cst.SignedArea(a, b, c));
            double denominator = (b - a).Length * (b - a).Length + (c - b).Length * (c - b).Length + (a - c).Length * (a - c).Length;
            return !(denominator > 1e-24) ? 0.0 : 4.0 * Math.Sqrt(3.0) * area / denominator;
        }

        /// <summary>
        /// Works on a sorted copy. The median is the upper middle value for an even count, and P95
        /// takes index floor(0.95n), clamped to the last element: n = 10 gives sorted[5] and
        /// sorted[9].
        /// </summary>
        private static StrainSpread Spread(double[] values)
        {
            StrainSpread spread = new StrainSpread();
            if (values == null || values.Length == 0) return spread;
            double[] sorted = (double[])values.Clone();
            Array.Sort(sorted);
            spread.Min = sorted[0]; spread.Max = sorted[sorted.Length - 1]; spread.Median = sorted[sorted.Length / 2]; spread.P95 = sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.95))];
            return spread;
        }

        private static ElementStrain[] Strains(BlankElement[] elements)
        {
            // A null input passes through as null, and the caller turns it into a failure.
            if (elements == null) return null;
            ElementStrain[] strains = new ElementStrain[elements.Length];
            for (int i = 0; i < elements.Length; i++) strains[i] = elements[i].Strain;
            return strains;
        }

        private static ElementStrain[] ElementStrains(BlankResult result)
        {
            return Strains(result.Elements);
        }

        private static V3[] FinalFromResult(BlankResult result)
        {
            return result.FinalNodes;
        }

        /// <summary>
        /// Marks the report as failed but keeps every field filled so far, so a failed report still
        /// carries its partial measurements.
        /// </summary>
        private static DeformationAuditReport Fail(DeformationAuditReport report, string message)
        {
            report.Clean = false;
            report.Message = message;
            return report;
        }
    }
}
