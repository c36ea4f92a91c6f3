/*
 * Decides whether a blank solve on a prepared CAD mesh failed in a way a finer mesh might repair.
 * If it did, it makes one retry: it refines the mesh policy, re-prepares the same CAD mesh through
 * MeshPipeline, and solves again with the caller's delegate. The returned result starts as the
 * first attempt. It is overwritten only when the retry solve returns; otherwise Failure records
 * where the retry stopped.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>
    /// Repairs coarse-mesh blank divergence by refining and re-preparing the same CAD mesh.
    /// </summary>
    public static class AdaptiveBlankRetry
    {
        public const double DefaultLinearScale = 0.6666666666666666;

        /// <summary>
        /// A retry is wanted only for an untrustworthy result that has a solve record and no
        /// non-finite nodes, and that either did not converge or is flagged unstable. A null
        /// StableEquilibrium does not count as unstable.
        /// </summary>
        public static bool Needed(BlankResult blank)
        {
            return blank != null
                && !blank.Trustworthy
                && blank.Solve != null
                && blank.NonFiniteNodeCount == 0
                && (!blank.Solve.Converged || blank.StableEquilibrium == false);
        }

        public static AdaptiveBlankRetryResult RunIfNeeded(
            TriMesh cadMesh,
            MeshPolicy firstPolicy,
            MeshPipelineResult firstPrepared,
            BlankResult firstBlank,
            Func<TriMesh, BlankResult> solve,
            double linearScale = DefaultLinearScale,
            IReadOnlyList<IFeatureCurveReference> exactFeatureCurves = null,
            IExactSurfaceReference exactSurface = null)
        {
            if (cadMesh == null) throw new ArgumentNullException(nameof(cadMesh));
            if (firstPrepared == null) throw new ArgumentNullException(nameof(firstPrepared));
            if (firstBlank == null) throw new ArgumentNullException(nameof(firstBlank));
            if (solve == null) throw new ArgumentNullException(nameof(solve));

            var result = new AdaptiveBlankRetryResult
            {
                Prepared = firstPrepared,
                Blank = firstBlank,
                Policy = firstPolicy
            };
            // With no retry needed, the first attempt comes back unchanged and Attempted stays
            // false.
            if (!Needed(firstBlank))
                return result;

            result.Attempted = true;
            MeshPolicy retryPolicy;
            try
            {
                retryPolicy = firstPolicy.Refined(linearScale);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                result.Failure = "Không dựng được chính sách thử lại: " + ex.Message;
                return result;
            }

            var retried = MeshPipeline.Prepare(
                cadMesh,
                retryPolicy,
                null,
                exactFeatureCurves,
                exactSurface);
            if (!retried.Ok || !retried.GoodForSolver || retried.Mesh == null)
            {
                // Failure takes the pipeline's message when preparation failed; otherwise it takes
                // the quality verdict of a mesh judged unfit for the solver.
                result.Failure = !retried.Ok ? retried.Failure : retried.Quality.Verdict;
                return result;
            }

            try
            {
                var retryBlank = solve(retried.Mesh);
                // Prepared, Blank and Policy are replaced together, and only after solve returns,
                // so they always describe the same attempt.
                result.Prepared = retried;
                result.Blank = retryBlank;
                result.Policy = retryPolicy;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                result.Failure = "Lần thử lưới mịn bị lỗi: " + ex.Message;
            }
            return result;
        }
    }
}
