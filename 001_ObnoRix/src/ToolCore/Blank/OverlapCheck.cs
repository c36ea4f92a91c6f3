/*
 * Checks a flattened blank's boundary loops for self-crossings. Check walks each loop and tests
 * every pair of non-adjacent segments with SegmentsCross. The total count and the first loop that
 * crossed go into an OverlapReport whose message states the verdict. Loops are never tested
 * against each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolCore.Blank
{
    // Counts self-crossings within each boundary loop; segments that merely share an endpoint
    // are not counted.
    public sealed class OverlapReport
    {
        public int Crossings;
        public bool Clean => Crossings == 0;
        /// <summary>
        /// Index of the first loop with a crossing, or −1 when there is none.
        /// </summary>
        public int FirstLoop = -1;
        public string Message = "";
    }

    public static class OverlapCheck
    {
        public static OverlapReport Check(IList<List<V2>> boundaries)
        {
            // No loops at all gives zero crossings, so the report is Clean and carries an
            // explanatory message.
            if (boundaries == null || boundaries.Count == 0)
                return new OverlapReport { Message = "Không có đường bao để kiểm." };

            int crossings = 0;
            int first = -1;
            for (int i = 0; i < boundaries.Count; i++)
            {
                var a = boundaries[i];
                // With fewer than four points every pair of segments is adjacent, so there is
                // nothing to test.
                if (a == null || a.Count < 4)
                    continue;
                int na = a.Count;
                for (int j = 0; j < na; j++)
                {
                    var p1 = a[j];
                    var p2 = a[(j + 1) % na];
                    for (int k = j + 1; k < na; k++)
                    {
                        // skip the segment itself and its two neighbours
                        if (k == j)
                            continue;
                        // With na = 5 and j = 0, k = 1 is skipped as the next segment and k = 4 as
                        // the closing one, so only k = 2 and 3 are tested. Starting k at j + 1
                        // counts each pair once.
                        if ((k + 1) % na == j || k == (j + 1) % na)
                            continue;
                        var q1 = a[k];
                        var q2 = a[(k + 1) % na];
                        if (SegmentsCross(p1, p2, q1, q2))
                        {
                            crossings++;
                            if (first < 0)
                                first = i;
                        }
                    }
                }
            }
            return new OverlapReport
            {
                Crossings = crossings,
                FirstLoop = first,
                Message = crossings == 0
                    ? "Đường bao không tự cắt."
                    : crossings + " chỗ đường bao tự cắt (vòng " + first +
                      "). Phôi đã gấp chồng lên chính nó — ĐỪNG cắt theo biên này.",
            };
        }

        public static bool SegmentsCross(V2 p1, V2 p2, V2 q1, V2 q2)
        {
            // d1 and d2 give the side of q on which each end of p lies, and d3 and d4 do the same
            // for q against p. Strictly opposite signs in both pairs mean a proper crossing.
            double d1 = Cross(q1, q2, p1);
            double d2 = Cross(q1, q2, p2);
            double d3 = Cross(p1, p2, q1);
            double d4 = Cross(p1, p2, q2);

            if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) &&
                ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
                return true;

            // shared endpoints are not a crossing
            if (d1 == 0 && OnSegment(q1, q2, p1) && !Same(p1, q1) && !Same(p1, q2)) return true;
            if (d2 == 0 && OnSegment(q1, q2, p2) && !Same(p2, q1) && !Same(p2, q2)) return true;
            // An end touching the other segment away from its ends still counts. For example, p
            // (0,0)–(2,0) against q (1,0)–(1,1) gives d3 = 0 with q1 inside p, a T junction.
            if (d3 == 0 && OnSegment(p1, p2, q1) && !Same(q1, p1) && !Same(q1, p2)) return true;
            if (d4 == 0 && OnSegment(p1, p2, q2) && !Same(q2, p1) && !Same(q2, p2)) return true;
            return false;
        }

        /// <summary>
        /// Twice the signed area of a, b, c, positive when c lies left of a→b.
        /// </summary>
        private static double Cross(V2 a, V2 b, V2 c) =>
            (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

        private static bool OnSegment(V2 a, V2 b, V2 p) =>
            Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) &&
            Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);

        private static bool Same(V2 a, V2 b) =>
            Math.Abs(a.X - b.X) < 1e-12 && Math.Abs(a.Y - b.Y) < 1e-12;
    }
}
