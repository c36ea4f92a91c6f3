/*
 * Holds per-polyline marked and total cut lengths plus marked-edge and added-node counts, with
 * Coverage giving each polyline's marked fraction.
 */
using System;

namespace ToolCore.Blank
{
    /// <summary>Độ dài đo được trên các polyline cắt trên lưới (mm).</summary>
    public sealed class MeshCutReport
    {
        public double[] MarkedLengthMm = Array.Empty<double>();
        public double[] PolylineLengthMm = Array.Empty<double>();
        public int MarkedEdgeCount;
        public int AddedNodeCount;

        /// <summary>
        /// Returns 0 for an out-of-range index or a zero, negative or NaN length; 3 mm marked of 4
        /// mm gives 0.75.
        /// </summary>
        public double Coverage(int polyline)
        {
            if (polyline < 0 || polyline >= PolylineLengthMm.Length || !(PolylineLengthMm[polyline] > 0))
                return 0;
            return MarkedLengthMm[polyline] / PolylineLengthMm[polyline];
        }
    }
}
