/*
 * Holds the outcome of a remesh run: the resulting mesh, operation counters, deviation figures,
 * per-phase timings and quality reports from before and after. It formats them into two one-line
 * summaries using the invariant culture.
 */
using System;
using System.Globalization;

namespace ToolCore.Blank
{
    public sealed class RemeshResult
    {
        public TriMesh Mesh;
        public int Splits;
        public int Collapses;
        public int Flips;
        public int Relaxations;
        public int Iterations;
        public int RejectedSplits;
        public int RejectedFlips;
        public int RejectedCollapses;
        public int PolishFlips;
        public bool HitVertexLimit;
        public int ExactFeatureCurveMatches;
        public double MaxCentroidDeviationMm;
        public double MaxVertexDeviationMm;
        public double AreaChangePercent;
        public double ReferenceMs;
        public double SplitMs;
        public double CollapseMs;
        public double FlipMs;
        public double RelaxMs;
        public double FinishMs;
        /// <summary>
        /// Starts as an empty array rather than null, so callers can enumerate it without a null
        /// check.
        /// </summary>
        public VertexConstraint[] Constraints = Array.Empty<VertexConstraint>();
        public MeshQualityReport Before = new MeshQualityReport();
        public MeshQualityReport After = new MeshQualityReport();

        /// <summary>
        /// Sum of the six phase timings; for example, 1.0 + 2.0 + 0.5 + 0.5 + 3.0 + 1.0 gives 8.0
        /// ms.
        /// </summary>
        public double TotalMs => ReferenceMs + SplitMs + CollapseMs + FlipMs + RelaxMs + FinishMs;

        public string TimingSummary()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "tổng {0:0.#} ms · mặt tham chiếu {1:0.#} · tách {2:0.#} · gộp {3:0.#} · lật {4:0.#} · trượt {5:0.#} · kết {6:0.#}",
                TotalMs, ReferenceMs, SplitMs, CollapseMs, FlipMs, RelaxMs, FinishMs);
        }

        public string Summary()
        {
            // The area placeholder has three format sections: positive values get a plus sign,
            // negative values a minus sign, and zero prints as 0, so 1.23456 shows as +1.235.
            return string.Format(CultureInfo.InvariantCulture,
                "{0} vòng · {1} tách, {2} gộp, {3} lật, {4} lần trượt · q nhỏ nhất {5:0.###} → {6:0.###}, góc nhỏ nhất {7:0.#}° → {8:0.#}° · {9} → {10} phần tử · lệch mặt ≤ {11:0.####} mm, diện tích {12:+0.###;-0.###;0}%",
                Iterations, Splits, Collapses, Flips, Relaxations,
                Before.MinQuality, After.MinQuality, Before.MinAngleDeg, After.MinAngleDeg,
                Before.TriangleCount, After.TriangleCount, MaxCentroidDeviationMm, AreaChangePercent);
        }
    }
}
