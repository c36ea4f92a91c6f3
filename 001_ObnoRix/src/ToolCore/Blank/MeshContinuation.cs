/*
 * Builds a coarse-to-fine continuation for the flattening solve. When the solve on the target mesh
 * needs a retry, RunIfNeeded tries each coarsening rung in order. It prepares a coarser mesh,
 * solves it cold, and stops at the first trustworthy result. TransferFlat then projects every fine
 * node onto the nearest coarse triangle in 3D and interpolates that triangle's flat coordinates.
 * Only then is the fine mesh solved warm. The transfer writes into the target mesh's Flat array,
 * so it must run before the warm solve call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolCore.Blank
{
    /// <summary>Kết quả chuyển nghiệm giữa hai mức lưới trong cùng một tam giác cha.</summary>
    public sealed class ContinuationTransfer
    {
        /// <summary>
        /// Set true only at the end of a successful transfer; every Fail path leaves it false.
        /// </summary>
        public bool Ok;
        public int NodeCount;
        public int CoarseTriangleCount;
        public double MaxDistanceMm;
        public double MeanDistanceMm;
        /// <summary>
        /// The fence the worst node distance is checked against: either the caller's limit or half
        /// the average coarse edge.
        /// </summary>
        public double DistanceLimitMm;
        /// <summary>
        /// Informational count of inverted triangles in the transferred layout; a nonzero value
        /// does not clear Ok.
        /// </summary>
        public int FlippedAfterTransfer;
        public string Message = "";

        public string Summary()
            => string.Format("chuyển nghiệm: {0} nút · cách lưới thô {1:0.####}/{2:0.####} mm (trung bình/xa nhất, hàng rào {3:0.####}) · lật {4}",
                             NodeCount, MeanDistanceMm, MaxDistanceMm, DistanceLimitMm, FlippedAfterTransfer);
    }

    /// <summary>
    /// Kết quả toàn bộ cầu thang: một phép giải trên lưới mịn đích, hoặc một nấc thô
    /// tin được cộng một phép giải nóng (warm start).
    /// </summary>
    public sealed class MeshContinuationResult
    {
        public bool Attempted;
        /// <summary>
        /// True only when the warm solve was trustworthy and Blank was replaced by it.
        /// </summary>
        public bool Improved;
        public BlankResult Blank;
        public MeshPolicy Policy;
        /// <summary>
        /// Starts as the target policy and is overwritten by every rung that builds a policy, so
        /// after a total failure it holds the last rung tried, not one that worked.
        /// </summary>
        public MeshPolicy CoarsePolicy;
        /// <summary>
        /// Holds the last rung's solve even when that solve was untrustworthy.
        /// </summary>
        public BlankResult CoarseBlank;
        public double CoarseningScale;
        /// <summary>
        /// Counts rungs that got as far as mesh preparation; rungs whose policy could not be built
        /// are not counted.
        /// </summary>
        public int CoarseAttempts;
        public string Failure = "";
        public MeshPipelineResult Prepared = new MeshPipelineResult();
        public MeshPipelineResult CoarsePrepared = new MeshPipelineResult();
        public string LadderNote = "";
        public ContinuationTransfer Transfer = new ContinuationTransfer();
    }

    /// <summary>
    /// Cầu thang lưới: giải trên lưới thô, chuyển nghiệm phẳng sang lưới mịn đích
    /// rồi giải nóng trên lưới mịn.
    /// </summary>
    public static class MeshContinuation
    {
        public const double DefaultCoarseningScale = 1.5;
        /// <summary>
        /// The default fence is average coarse edge times this factor; a 2 mm average edge gives a
        /// 1 mm fence.
        /// </summary>
        public const double DefaultDistanceLimitFactor = 0.5;
        /// <summary>
        /// Các nấc làm thô lưới thử tuần tự khi nấc trước không cho nghiệm tin được.
        /// </summary>
        public static readonly double[] DefaultCoarseningLadder = { 1.5, 2.5, 4.0 };

        /// <summary>
        /// Chuyển toạ độ phẳng từ lưới thô sang lưới mịn bằng nội suy barycentric trên
        /// tam giác thô gần nhất; thất bại khi lưới mịn cách lưới thô quá hàng rào.
        /// </summary>
        public static ContinuationTransfer TransferFlat(TriMesh coarse, TriMesh fine, double distanceLimitMm = 0.0)
        {
            ContinuationTransfer report = new ContinuationTransfer();
            if (coarse == null || fine == null)
                return Fail(report, "Thiếu lưới để chuyển nghiệm.");
            if (coarse.TriangleCount == 0 || fine.NodeCount == 0)
                return Fail(report, "Lưới rỗng, không chuyển được nghiệm.");
            foreach (V2 point in coarse.Flat)
                if (!PlanarGeometry.Finite(point.X) || !PlanarGeometry.Finite(point.Y))
                    return Fail(report, "Nghiệm phẳng của lưới thô có toạ độ không hữu hạn.");

            report.NodeCount = fine.NodeCount;
            report.CoarseTriangleCount = coarse.TriangleCount;
            // A zero, negative, NaN or infinite limit falls back to the edge-based default.
            report.DistanceLimitMm = distanceLimitMm > 0.0 && PlanarGeometry.Finite(distanceLimitMm)
                ? distanceLimitMm : AverageEdge(coarse) * DefaultDistanceLimitFactor;

            // The search grid is built over coarse 3D positions, not flat ones, because fine nodes
            // are matched in space.
            TriangleGrid grid = new TriangleGrid(coarse.Final, coarse.Triangles);
            // Results are staged here so any failure mid-loop leaves fine.Flat untouched.
            V2[] result = new V2[fine.NodeCount];
            double distanceSum = 0.0;
            for (int index = 0; index < fine.NodeCount; index++)
            {
                V3 point = fine.Final[index];
                V3 projected = grid.ClosestPoint(point, out int triangle);
                if (triangle < 0)
                    return Fail(report, "Không tìm được tam giác thô gần nút lưới mịn.");
                double distance = (projected - point).Length;
                if (!PlanarGeometry.Finite(distance))
                    return Fail(report, "Khoảng cách nút mịn tới lưới thô không hữu hạn.");
                report.MaxDistanceMm = Math.Max(report.MaxDistanceMm, distance);
                distanceSum += distance;
                Tri face = coarse.Triangles[triangle];
                // Weights come from the 3D triangle and are applied to its flat corners, so a node
                // projected to the midpoint of edge AB (u=v=0.5, w=0) lands on the midpoint of the
                // flat edge AB.
                Barycentric(projected, coarse.Final[face.A], coarse.Final[face.B], coarse.Final[face.C],
                            out double u, out double v, out double w);
                result[index] = new V2(
                    u * coarse.Flat[face.A].X + v * coarse.Flat[face.B].X + w * coarse.Flat[face.C].X,
                    u * coarse.Flat[face.A].Y + v * coarse.Flat[face.B].Y + w * coarse.Flat[face.C].Y);
                if (!PlanarGeometry.Finite(result[index].X) || !PlanarGeometry.Finite(result[index].Y))
                    return Fail(report, "Toạ độ phẳng nội suy không hữu hạn.");
            }
            // NodeCount is nonzero here because empty meshes were rejected above.
            report.MeanDistanceMm = distanceSum / fine.NodeCount;
            // Checked only after the loop, since the worst distance is known only once every node
            // has been projected.
            if (report.MaxDistanceMm > report.DistanceLimitMm)
                return Fail(report, "Lưới mịn cách lưới thô tới " + report.MaxDistanceMm.ToString("0.####")
                    + " mm, quá hàng rào " + report.DistanceLimitMm.ToString("0.####")
                    + " mm — hai lưới không tả cùng một chi tiết.");

            // The only write to fine.Flat, reached after every node and the fence have passed.
            Array.Copy(result, fine.Flat, fine.NodeCount);
            report.FlippedAfterTransfer = InitialGuess.FlippedCount(fine, fine.Flat);
            report.Ok = true;
            report.Message = "Đã chuyển nghiệm phẳng sang lưới mịn. " + report.Summary();
            return report;
        }

        /// <summary>Cùng điều kiện kích hoạt với thử lại phôi thích nghi.</summary>
        public static bool Needed(BlankResult blank)
            => AdaptiveBlankRetry.Needed(blank);

        /// <summary>
        /// Nếu nghiệm trên lưới đích cần thử lại, thử lần lượt các nấc thô
        /// trong <paramref name="coarseningLadder"/> (ví dụ 1.5, 2.5, rồi 4): nấc nào ra lưới
        /// dùng được và giải tin được thì chuyển nghiệm về phẳng và giải nóng
        /// trên lưới mịn. Nấc không ra lưới/không tin được bị bỏ qua. <paramref name="solve"/>
        /// nhận lưới và cờ giải nóng.
        /// </summary>
        public static MeshContinuationResult RunIfNeeded(TriMesh cadMesh, MeshPolicy targetPolicy,
                                                         MeshPipelineResult targetPrepared, BlankResult targetBlank,
                                                         Func<TriMesh, bool, BlankResult> solve,
                                                         IReadOnlyList<double> coarseningLadder = null,
                                                         IReadOnlyList<IFeatureCurveReference> exactFeatureCurves = null,
                                                         IExactSurfaceReference exactSurface = null)
        {
            if (cadMesh == null) throw new ArgumentNullException(nameof(cadMesh));
            if (targetPrepared == null) throw new ArgumentNullException(nameof(targetPrepared));
            if (targetBlank == null) throw new ArgumentNullException(nameof(targetBlank));
            if (solve == null) throw new ArgumentNullException(nameof(solve));

            // Starts from the target values so any early return reports the original solve
            // unchanged.
            MeshContinuationResult result = new MeshContinuationResult { Prepared = targetPrepared, Blank = targetBlank, Policy = targetPolicy, CoarsePolicy = targetPolicy };
            // Returns with Attempted false when no retry is needed or there is no target mesh.
            if (!Needed(targetBlank) || targetPrepared.Mesh == null)
                return result;
            result.Attempted = true;

            IReadOnlyList<double> ladder = (coarseningLadder != null && coarseningLadder.Count > 0)
                ? coarseningLadder : DefaultCoarseningLadder;

            MeshPipelineResult usedPrepared = null;
            BlankResult coarseBlank = null;
            List<string> attempts = new List<string>();

            // Thử từng nấc thô. Nấc không ra lưới, ngoài miền, hay lưới thô vẫn không tin
            // được đều bị bỏ qua và thử nấc kế tiếp.
            foreach (double scale in ladder)
            {
                MeshPolicy candidatePolicy;
                MeshPipelineResult candidate;
                // Cancellation is excluded from the catch and propagates to the caller; other
                // errors just skip the rung.
                try { candidatePolicy = targetPolicy.Coarsened(scale); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                { attempts.Add("×" + scale.ToString("0.##") + " không dựng được chính sách (" + ex.Message + ")"); continue; }
                candidate = MeshPipeline.Prepare(cadMesh, candidatePolicy, null, exactFeatureCurves, exactSurface);
                // Recorded before the checks so a failure report shows the last rung attempted.
                result.CoarsePolicy = candidatePolicy;
                result.CoarsePrepared = candidate;
                result.CoarseAttempts++;

                if (!candidate.Ok || !candidate.GoodForSolver || candidate.Mesh == null)
                { attempts.Add("×" + scale.ToString("0.##") + " lưới không dùng được (" + (!candidate.Ok ? candidate.Failure : candidate.Quality.Verdict) + ")"); continue; }

                BlankResult blank;
                // The false flag asks for a cold solve on the coarse mesh.
                try { blank = solve(candidate.Mesh, false); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                { attempts.Add("×" + scale.ToString("0.##") + " lỗi khi giải (" + ex.Message + ")"); continue; }
                result.CoarseBlank = blank;

                if (!blank.Trustworthy)
                { attempts.Add("×" + scale.ToString("0.##") + " (" + candidate.Mesh.TriangleCount + " mặt) không cho nghiệm tin được"); continue; }

                usedPrepared = candidate;
                coarseBlank = blank;
                result.CoarseningScale = scale;
                break;
            }

            // Also reached when the loop runs through every rung without a break.
            if (usedPrepared?.Mesh == null || coarseBlank == null)
            {
                result.Failure = "Không nấc thô nào cho nghiệm tin được: " + string.Join("; ", attempts) + ".";
                return result;
            }
            // Even on success, the note lists rungs skipped before the one used.
            if (attempts.Count > 0)
                result.LadderNote = "đã bỏ qua " + string.Join("; ", attempts);

            // No limit is passed, so the fence defaults to half the coarse average edge.
            ContinuationTransfer transfer = TransferFlat(usedPrepared.Mesh, targetPrepared.Mesh);
            result.Transfer = transfer;
            if (!transfer.Ok)
            {
                result.Failure = transfer.Message;
                return result;
            }

            BlankResult warm;
            // The true flag requests the warm solve, now that the target mesh carries the
            // transferred flat layout.
            try { warm = solve(targetPrepared.Mesh, true); }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            { result.Failure = "Lần giải nóng bị lỗi: " + ex.Message; return result; }
            // On failure, Blank still holds the original target result and Improved stays false.
            if (!warm.Trustworthy)
            {
                result.Failure = "Giải nóng vẫn không cho nghiệm tin được — "
                    + (string.IsNullOrEmpty(warm.FailureReason) ? "không rõ lý do." : warm.FailureReason);
                return result;
            }

            result.Blank = warm;
            result.Improved = true;
            return result;
        }

        /// <summary>
        /// Each triangle adds its three edges, so an edge shared by two triangles counts twice;
        /// returns 0 when there are no triangles.
        /// </summary>
        private static double AverageEdge(TriMesh mesh)
        {
            double sum = 0.0;
            int count = 0;
            foreach (Tri triangle in mesh.Triangles)
            {
                sum += (mesh.Final[triangle.B] - mesh.Final[triangle.A]).Length;
                sum += (mesh.Final[triangle.C] - mesh.Final[triangle.B]).Length;
                sum += (mesh.Final[triangle.A] - mesh.Final[triangle.C]).Length;
                count += 3;
            }
            return count > 0 ? sum / count : 0.0;
        }

        /// <summary>
        /// Solves the 2×2 normal equations for p's weights in the plane of abc; p is already the
        /// closest point on the triangle, so clamping and renormalising only absorb rounding.
        /// </summary>
        private static void Barycentric(V3 p, V3 a, V3 b, V3 c,
                                        out double u, out double v, out double w)
        {
            V3 ab = b - a, ac = c - a, ap = p - a;
            double d00 = ab.Dot(ab), d01 = ab.Dot(ac), d11 = ac.Dot(ac);
            double d20 = ap.Dot(ab), d21 = ap.Dot(ac);
            double denominator = d00 * d11 - d01 * d01;
            // A near-zero Gram determinant means a sliver or collapsed triangle, so the weights
            // would blow up.
            if (Math.Abs(denominator) < 1e-18)
            {
                // Degenerate triangle; use the nearest corner.
                double da = (p - a).Length, db = (p - b).Length, dc = (p - c).Length;
                // On ties a beats b and c, and b beats c, so exactly one weight becomes 1.
                u = (da <= db && da <= dc) ? 1 : 0;
                v = (db < da && db <= dc) ? 1 : 0;
                w = (u == 0 && v == 0) ? 1 : 0;
                return;
            }
            v = (d11 * d20 - d01 * d21) / denominator;
            w = (d00 * d21 - d01 * d20) / denominator;
            u = 1.0 - v - w;
            // For example, u=−0.01, v=0.51, w=0.5 clamps to 0, 0.51, 0.5 (sum 1.01), then
            // renormalises to about 0, 0.505, 0.495.
            u = Clamp01(u); v = Clamp01(v); w = Clamp01(w);
            double sum = u + v + w;
            if (sum > 1e-12) { u /= sum; v /= sum; w /= sum; }
            else { u = 1; v = 0; w = 0; }
        }

        private static double Clamp01(double value) => value < 0.0 ? 0.0 : (value > 1.0 ? 1.0 : value);

        /// <summary>
        /// Statistics already written to the report are kept, so a failed transfer still shows the
        /// distances measured.
        /// </summary>
        private static ContinuationTransfer Fail(ContinuationTransfer report, string message)
        {
            report.Ok = false;
            report.Message = message;
            return report;
        }
    }
}
