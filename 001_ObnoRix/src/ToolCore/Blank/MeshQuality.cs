using System;
using System.Collections.Generic;
using System.Globalization;

namespace ToolCore.Blank
{
    /// <summary>
    /// Chất lượng của MỘT tam giác, đo trên nguyên 3 điểm — không trải, không chạm bộ giải.
    /// </summary>
    public readonly struct TriangleQuality
    {
        public TriangleQuality(double quality, double minAngleDeg, double maxAngleDeg,
                               double aspectRatio, double areaMm2,
                               double shortestEdgeMm, double longestEdgeMm)
        {
            Quality = quality;
            MinAngleDeg = minAngleDeg;
            MaxAngleDeg = maxAngleDeg;
            AspectRatio = aspectRatio;
            AreaMm2 = areaMm2;
            ShortestEdgeMm = shortestEdgeMm;
            LongestEdgeMm = longestEdgeMm;
        }

        /// <summary>
        /// q = 4√3·A / (l₁² + l₂² + l₃²). Bằng 1 ở tam giác đều; gần 0 thì biến dạng
        /// vọt lên vô lý dù thực chất không giãn bao nhiêu.
        /// </summary>
        public double Quality { get; }
        public double MinAngleDeg { get; }
        public double MaxAngleDeg { get; }
        /// <summary>Tỉ số bán kính ngoại tiếp trên hai lần bán kính nội tiếp; bằng 1 ở tam giác đều.</summary>
        public double AspectRatio { get; }
        public double AreaMm2 { get; }
        public double ShortestEdgeMm { get; }
        public double LongestEdgeMm { get; }

        /// <summary>
        /// Negated so a NaN area also counts as degenerate.
        /// </summary>
        public bool IsDegenerate => !(AreaMm2 > 0) || double.IsNaN(Quality);
    }

    /// <summary>Báo cáo chất lượng của một lưới. Câu trả lời cho "lưới này có dùng được không".</summary>
    public sealed class MeshQualityReport
    {
        public int NodeCount;
        public int TriangleCount;

        public double MinQuality;
        public double MeanQuality;
        /// <summary>Đáng tin hơn trung bình khi có vài phần tử rất xấu kéo lệch.</summary>
        public double MedianQuality;

        public double MinAngleDeg;
        public double MaxAngleDeg;
        public double MaxAspectRatio;

        public double ShortestEdgeMm;
        public double LongestEdgeMm;
        public double MeanEdgeMm;

        /// <summary>q &lt; <see cref="MeshQuality.SliverThreshold"/> — thứ gây biến dạng vô lý.</summary>
        public int SliverCount;
        /// <summary>q &lt; <see cref="MeshQuality.PoorThreshold"/> — dùng được nhưng nên chia lại.</summary>
        public int PoorCount;
        /// <summary>Diện tích ≈ 0.</summary>
        public int DegenerateCount;

        public double TotalAreaMm2;

        /// <summary>Lưới qua được mọi ngưỡng kiểm tra.</summary>
        public bool GoodForSolver;

        /// <summary>Tỉ số cạnh dài nhất trên cạnh ngắn nhất của cả lưới.</summary>
        public double EdgeLengthRatio => ShortestEdgeMm > 0 ? LongestEdgeMm / ShortestEdgeMm : 0;

        public double SliverFraction => TriangleCount > 0 ? (double)SliverCount / TriangleCount : 0;

        /// <summary>Một dòng tóm tắt cho thanh trạng thái.</summary>
        public string Summary() =>
            string.Format(CultureInfo.InvariantCulture,
                "{0} tam giác / {1} nút · q min {2:0.###}, trung vị {3:0.###} · góc nhỏ nhất {4:0.#}°"
                + " · cạnh {5:0.###}–{6:0.###} mm (tỉ số {7:0.#}) · {8} sliver, {9} kém, {10} suy biến",
                TriangleCount, NodeCount, MinQuality, MedianQuality, MinAngleDeg,
                ShortestEdgeMm, LongestEdgeMm, EdgeLengthRatio, SliverCount, PoorCount, DegenerateCount);

        /// <summary>Phân bố q theo từng bậc 0,1 — dán vào báo cáo xem lỗi tập trung ở đâu.</summary>
        public int[] QualityHistogram = new int[10];

        public string Verdict = "";
    }

    /// <summary>
    /// Đánh giá lưới bằng chỉ số hình học thuần (q, góc, tỉ số cạnh), không chạy bộ giải màng.
    /// </summary>
    public static class MeshQuality
    {
        /// <summary>Dưới ngưỡng này coi là dẹt. Tam giác đều là 1.</summary>
        public const double SliverThreshold = 0.1;
        /// <summary>Dưới ngưỡng này coi là chất lượng thấp — trải được nhưng nên chia lại.</summary>
        public const double PoorThreshold = 0.3;
        /// <summary>Vượt tỉ lệ sliver này là đánh trượt.</summary>
        public const double MaxSliverFraction = 0.01;
        /// <summary>Góc nhỏ nhất dưới ngưỡng này là trượt.</summary>
        public const double MinimumAcceptableAngleDeg = 5.0;
        /// <summary>Chất lượng tối thiểu để một tam giác dùng được.</summary>
        public const double UsableQuality = 1e-6;

        /// <summary>
        /// Tam giác dùng được khi không suy biến và có q lớn hơn <see cref="UsableQuality"/>.
        /// </summary>
        public static bool IsUsable(V3 a, V3 b, V3 c)
        {
            TriangleQuality t = Measure(a, b, c);
            return !t.IsDegenerate && t.Quality > UsableQuality;
        }

        /// <summary>
        /// Đo một tam giác. q = 4√3·A / (l₁² + l₂² + l₃²), bằng 1 ở tam giác đều.
        /// </summary>
        public static TriangleQuality Measure(V3 a, V3 b, V3 c)
        {
            // d23/d13/d12 lần lượt đối diện đỉnh a, b, c.
            double d23 = (c - b).Length, d13 = (a - c).Length, d12 = (b - a).Length;
            double area = Cst.Area3d(a, b, c);
            double shortest = Math.Min(d23, Math.Min(d13, d12));
            double longest = Math.Max(d23, Math.Max(d13, d12));

            // Zero area or a zero edge gets q = 0, 0°/180° and an infinite aspect ratio, which
            // avoids dividing by zero below.
            if (!(area > 0) || !(shortest > 0))
                return new TriangleQuality(0, 0, 180, double.PositiveInfinity, area, shortest, longest);

            double l2 = d23 * d23 + d13 * d13 + d12 * d12;
            double quality = 4.0 * Math.Sqrt(3.0) * area / l2;

            // Each angle is taken against its opposite side: angle1 is at a (opposite d23), angle2
            // at c, angle3 at b.
            double angle1 = AngleDeg(d13, d12, d23);
            double angle2 = AngleDeg(d12, d23, d13);
            double angle3 = AngleDeg(d23, d13, d12);

            // R/(2r) = l₁·l₂·l₃·(l₁+l₂+l₃) / (16·A²)
            double aspect = d23 * d13 * d12 * (d23 + d13 + d12) / (16.0 * area * area);

            return new TriangleQuality(
                quality,
                Math.Min(angle1, Math.Min(angle2, angle3)),
                Math.Max(angle1, Math.Max(angle2, angle3)),
                aspect, area, shortest, longest);
        }

        /// <summary>Đo cả một lưới và phân loại phần tử xấu theo ngưỡng.</summary>
        public static MeshQualityReport Measure(TriMesh mesh)
        {
            MeshQualityReport r = new MeshQualityReport();
            if (mesh == null || mesh.TriangleCount == 0)
            {
                r.Verdict = "Lưới rỗng.";
                return r;
            }

            r.NodeCount = mesh.NodeCount;
            r.TriangleCount = mesh.TriangleCount;
            // These are seeded with MaxValue so the first triangle sets them; the maxima start at
            // the 0 defaults.
            r.MinQuality = double.MaxValue;
            r.MinAngleDeg = double.MaxValue;
            r.ShortestEdgeMm = double.MaxValue;

            List<double> qualities = new List<double>(mesh.TriangleCount);
            double sumQ = 0, sumEdgePair = 0;
            int edgePairs = 0;

            foreach (Tri t in mesh.Triangles)
            {
                TriangleQuality tq = Measure(mesh.Final[t.A], mesh.Final[t.B], mesh.Final[t.C]);

                // A triangle is counted in at most one bucket, so the poor count excludes slivers
                // and the sliver count excludes degenerate ones.
                if (tq.IsDegenerate) r.DegenerateCount++;
                else if (tq.Quality < SliverThreshold) r.SliverCount++;
                else if (tq.Quality < PoorThreshold) r.PoorCount++;

                qualities.Add(tq.Quality);
                sumQ += tq.Quality;
                r.TotalAreaMm2 += tq.AreaMm2;

                if (tq.Quality < r.MinQuality) r.MinQuality = tq.Quality;
                if (tq.MinAngleDeg < r.MinAngleDeg) r.MinAngleDeg = tq.MinAngleDeg;
                if (tq.MaxAngleDeg > r.MaxAngleDeg) r.MaxAngleDeg = tq.MaxAngleDeg;
                if (tq.AspectRatio > r.MaxAspectRatio) r.MaxAspectRatio = tq.AspectRatio;
                if (tq.ShortestEdgeMm < r.ShortestEdgeMm) r.ShortestEdgeMm = tq.ShortestEdgeMm;
                if (tq.LongestEdgeMm > r.LongestEdgeMm) r.LongestEdgeMm = tq.LongestEdgeMm;

                // Only the shortest and longest edge of each triangle go in, so MeanEdgeMm is the
                // mean of those two, not of all three edges.
                sumEdgePair += tq.ShortestEdgeMm + tq.LongestEdgeMm;
                edgePairs += 2;

                // A perfect q = 1 would map to bin 10, so it is clamped into the last bin.
                int bin = (int)(tq.Quality * 10.0);
                if (bin < 0) bin = 0;
                if (bin > 9) bin = 9;
                r.QualityHistogram[bin]++;
            }

            r.MeanQuality = sumQ / mesh.TriangleCount;
            r.MeanEdgeMm = edgePairs > 0 ? sumEdgePair / edgePairs : 0;

            qualities.Sort();
            // For an even count this takes the upper of the two middle values, not their mean.
            r.MedianQuality = qualities[qualities.Count / 2];

            // This resets the seed if nothing lowered it, so the report never shows MaxValue.
            if (r.ShortestEdgeMm == double.MaxValue) r.ShortestEdgeMm = 0;
            if (r.MinAngleDeg == double.MaxValue) r.MinAngleDeg = 0;

            Judge(r);
            return r;
        }

        /// <summary>
        /// Diễn giải khuyên. Cố ý đưa ra kết LUẬN ("chia lưới lại", "chia đều hơn") chứ không chỉ liệt kê
        /// số — liệt kê xong, người mới vẫn không biết phải làm gì tiếp theo.
        /// </summary>
        private static void Judge(MeshQualityReport report)
        {
            // The checks run in order of severity and the first failure decides; a degenerate mesh
            // is never judged on angles.
            if (report.DegenerateCount > 0)
            {
                report.GoodForSolver = false;
                report.Verdict = "Có " + report.DegenerateCount.ToString() + " tam giác suy biến "
                    + "(diện tích 0). Gradient biến dạng không nghịch đảo được ở những phần tử ấy. "
                    + "Thường là do dung sai hàn quá chặt — tăng nó lên, hoặc chia lưới lại thô hơn.";
                return;
            }
            if (report.MinAngleDeg < MinimumAcceptableAngleDeg)
            {
                report.GoodForSolver = false;
                report.Verdict = "Góc nhỏ nhất chỉ " + report.MinAngleDeg.ToString("0.#") + "° — "
                    + "ma trận tiếp tuyến sẽ mất điều kiện ở đó. Bộ giải vẫn chạy và phần dư vẫn giảm, "
                    + "nên đừng tin vẻ ngoài của nó. Chia lưới lại với cỡ phần tử đều hơn.";
                return;
            }
            // Example: 2 slivers in 100 triangles is 0.02, which is over 0.01 and fails.
            if (report.SliverFraction > MaxSliverFraction)
            {
                report.GoodForSolver = false;
                report.Verdict = "Có " + report.SliverCount.ToString() + "/" + report.TriangleCount.ToString()
                    + " phần tử dẹt (q < " + SliverThreshold.ToString("0.0#", CultureInfo.InvariantCulture)
                    + "). Biến dạng ở chúng sẽ vọt lên vô lý và kéo theo vùng FLD báo rách sai chỗ.";
                return;
            }
            report.GoodForSolver = true;
            report.Verdict = report.PoorCount > 0
                ? "Dùng được. Có " + report.PoorCount.ToString() + " phần tử chất lượng thấp "
                  + "(q < " + PoorThreshold.ToString("0.0#", CultureInfo.InvariantCulture)
                  + ") — không cản việc, nhưng nếu kết quả trông lạ thì đây là chỗ nhìn trước."
                : "Lưới tốt.";
        }

        private static double AngleDeg(double side1, double side2, double opposite)
        {
            double d = 2.0 * side1 * side2;
            // A zero side would divide by zero, so the angle is reported as 0.
            if (!(d > 0)) return 0;
            double cos = (side1 * side1 + side2 * side2 - opposite * opposite) / d;
            // Rounding can push the cosine slightly outside [-1, 1], where Acos returns NaN.
            if (cos > 1) cos = 1;
            if (cos < -1) cos = -1;
            return Math.Acos(cos) * 180.0 / Math.PI;
        }
    }
}
