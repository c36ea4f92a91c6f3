/*
 * Moves the flat 2D positions of a triangle mesh until every triangle has positive signed area,
 * leaving the 3D positions untouched. Run measures 3D reference areas, then alternates an outer
 * loop that halves eps with an inner gradient-descent loop that backtracks when the energy does
 * not drop. Energy, Gradient and MinSignedArea all read mesh.Flat, which Shift changes in place,
 * so the mesh is modified even when the report says failure.
 */
using System;

namespace ToolCore.Blank
{
    /// <summary>
    /// Gỡ các tam giác bị lật (diện tích có dấu không dương) trong lưới phẳng trước khi trải.
    ///
    /// Năng lượng dùng hàm χ(eps, s) = 0.5 * (s + sqrt(eps² + s²)), với trọng số là bình
    /// phương diện tích 3D của từng tam giác. eps bắt đầu lớn (theo diện tích trung bình
    /// và tam giác lật tệ nhất) rồi giảm một nửa sau mỗi vòng ngoài, tới khi không còn
    /// tam giác lật. Mỗi vòng trong đi theo gradient với bước tự điều chỉnh.
    /// </summary>
    public static class Untangler
    {
        public const int DefaultOuterIterations = 40;
        public const int DefaultInnerIterations = 30;

        /// <summary>
        /// Mutates mesh.Flat in place and returns a report; with no triangles, or a zero mean 3D
        /// area, it returns early before touching the mesh.
        /// </summary>
        public static UntangleReport Run(TriMesh mesh, int outerIterations = DefaultOuterIterations, int innerIterations = DefaultInnerIterations)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var report = new UntangleReport();

            // Diện tích 3D tham chiếu.
            var refArea = new double[mesh.TriangleCount];
            double refTotal = 0;
            for (int i = 0; i < mesh.TriangleCount; i++)
            {
                var t = mesh.Triangles[i];
                refArea[i] = Cst.Area3d(mesh.Final[t.A], mesh.Final[t.B], mesh.Final[t.C]);
                refTotal += refArea[i];
            }
            // refTotal becomes the mean 3D triangle area; the Max keeps an empty mesh from
            // dividing by zero, giving 0 and the early return.
            refTotal /= Math.Max(mesh.TriangleCount, 1);
            if (refTotal <= 0) { report.Message = "Chi tiết có diện tích bằng 0."; return report; }

            report.MinSignedAreaBefore = MinSignedArea(mesh, out int invBefore);
            report.InvertedBefore = invBefore;
            // A mesh that is already untangled is returned unchanged, with success set.
            if (invBefore == 0) { report.Success = true; report.MinSignedAreaAfter = report.MinSignedAreaBefore; report.Message = "Không có tam giác lật, không cần gỡ."; return report; }

            // eps starts at the larger of the mean area and four times the worst flipped area, so
            // a mean of 2 and a worst of -3 give eps 12, keeping the first energy smooth even
            // around badly flipped triangles.
            double eps = Math.Max(refTotal, 4 * Math.Abs(report.MinSignedAreaBefore));
            // minLimit is the positive area every triangle must exceed for an early stop, and
            // scaled by 1e-3 it also floors eps.
            double minLimit = refTotal * 1e-6;
            // The initial step is a tenth of the length scale implied by the mean area; stepSize
            // carries over between inner and outer iterations.
            double stepSize = Math.Sqrt(refTotal) * 0.1;

            for (int outer = 1; outer <= outerIterations; outer++)
            {
                BlankCancellation.ThrowIfRequested();
                report.Iterations = outer;
                for (int inner = 0; inner < innerIterations; inner++)
                {
                    var gradient = Gradient(mesh, refArea, eps);
                    double maxGrad = MaxAbs(gradient);
                    // A zero gradient means no direction improves the energy at this eps, so the
                    // inner loop ends.
                    if (maxGrad <= 1e-300) break;
                    double current = Energy(mesh, refArea, eps);
                    bool improved = false;
                    for (int tries = 0; tries < 24; tries++)
                    {
                        // Dividing by the largest component makes the farthest-moving node move
                        // exactly stepSize.
                        double scale = stepSize / maxGrad;
                        Shift(mesh, gradient, -scale);
                        double candidate = Energy(mesh, refArea, eps);
                        // Energy returns +Infinity when any χ collapses, so such steps fail this
                        // test and are undone.
                        if (candidate < current && !double.IsNaN(candidate))
                        {
                            improved = true; stepSize *= 1.3; break;
                        }
                        // A failed try undoes the shift and halves the step, so 24 failures shrink
                        // it by about 6e-8; a success instead grows it by 1.3 for the next try.
                        Shift(mesh, gradient, scale); stepSize *= 0.5;
                    }
                    // With no acceptable step even at the smallest size, the inner loop ends for
                    // this eps.
                    if (!improved) break;
                }
                double minSigned = MinSignedArea(mesh, out int remaining);
                // Stops once nothing is flipped and the smallest area clears minLimit; otherwise
                // eps halves, bounded below by minLimit × 1e-3.
                if (remaining == 0 && minSigned > minLimit) break;
                eps *= 0.5;
                if (eps < minLimit * 1e-3) eps = minLimit * 1e-3;
            }

            report.MinSignedAreaAfter = MinSignedArea(mesh, out int invAfter);
            report.InvertedAfter = invAfter;
            // Success depends only on having no triangle with signed area ≤ 0, not on clearing
            // minLimit.
            report.Success = invAfter == 0;
            report.Message = report.Success
                ? $"Đã gỡ {report.InvertedBefore} tam giác lật."
                : $"Còn {invAfter}/{report.InvertedBefore} tam giác lật. Lưới có thể quá thô ở chỗ cong gắt, hoặc chi tiết cần cắt bớt trước khi trải.";
            return report;
        }

        // --- toán gỡ ---
        public static double Chi(double eps, double s) => 0.5 * (s + Math.Sqrt(eps * eps + s * s));

        /// <summary>
        /// Sums refArea² / χ(eps, signed flat area) per triangle. For eps &gt; 0, χ stays positive
        /// and falls toward eps²/(4|s|) as a triangle flips further; eps 1 and s -1 give χ ≈ 0.207,
        /// so flipped triangles dominate the sum.
        /// </summary>
        static double Energy(TriMesh mesh, double[] refArea, double eps)
        {
            double total = 0;
            for (int i = 0; i < mesh.TriangleCount; i++)
            {
                var t = mesh.Triangles[i];
                double area = Cst.SignedArea(mesh.Flat[t.A], mesh.Flat[t.B], mesh.Flat[t.C]);
                double chi = Chi(eps, area);
                if (chi <= 1e-300) return double.PositiveInfinity;
                total += refArea[i] * refArea[i] / chi;
            }
            return total;
        }

        /// <summary>
        /// Applies the chain rule per triangle: d(w²/χ) = -w²/χ² · dχ/ds · ds/dp, with dχ/ds =
        /// 0.5(1 + s/√(eps²+s²)) and ds/dp taken from the standard signed-area formula for each
        /// corner. The result is laid out as x, y per node.
        /// </summary>
        static double[] Gradient(TriMesh mesh, double[] refArea, double eps)
        {
            var gradient = new double[mesh.NodeCount * 2];
            for (int i = 0; i < mesh.TriangleCount; i++)
            {
                var t = mesh.Triangles[i];
                var p = mesh.Flat[t.A];
                var q = mesh.Flat[t.B];
                var r = mesh.Flat[t.C];
                double area = Cst.SignedArea(p, q, r);
                double root = Math.Sqrt(eps * eps + area * area);
                double chi = 0.5 * (area + root);
                // Triangles whose χ underflows are skipped, matching the infinity Energy returns
                // for them.
                if (chi <= 1e-300) continue;
                double dChi = 0.5 * (1 + (root > 0 ? area / root : 0));
                double coef = -refArea[i] * refArea[i] / (chi * chi) * dChi;
                gradient[2 * t.A] += coef * 0.5 * (q.Y - r.Y);
                gradient[2 * t.A + 1] += coef * 0.5 * (r.X - q.X);
                gradient[2 * t.B] += coef * 0.5 * (r.Y - p.Y);
                gradient[2 * t.B + 1] += coef * 0.5 * (p.X - r.X);
                gradient[2 * t.C] += coef * 0.5 * (p.Y - q.Y);
                gradient[2 * t.C + 1] += coef * 0.5 * (q.X - p.X);
            }
            return gradient;
        }

        /// <summary>
        /// Adds scale × direction to every node, so calling it again with -scale undoes a rejected
        /// step.
        /// </summary>
        static void Shift(TriMesh mesh, double[] direction, double scale)
        {
            for (int i = 0; i < mesh.NodeCount; i++)
                mesh.Flat[i] = new V2(mesh.Flat[i].X + scale * direction[2 * i], mesh.Flat[i].Y + scale * direction[2 * i + 1]);
        }

        /// <summary>
        /// Counts zero-area triangles as flipped too; an empty triangle list gives 0 with none
        /// flipped.
        /// </summary>
        static double MinSignedArea(TriMesh mesh, out int inverted)
        {
            double min = double.MaxValue;
            inverted = 0;
            foreach (var t in mesh.Triangles)
            {
                double area = Cst.SignedArea(mesh.Flat[t.A], mesh.Flat[t.B], mesh.Flat[t.C]);
                if (area <= 0) inverted++;
                if (area < min) min = area;
            }
            return min != double.MaxValue ? min : 0;
        }

        static double MaxAbs(double[] v)
        {
            double max = 0;
            foreach (var x in v) max = Math.Max(max, Math.Abs(x));
            return max;
        }
    }
}
