/*
 * Maps a curve through a caller's function into pieces, each tagged with an owner index. The curve
 * is cut at tangent breaks, and each span is sampled into points. Every sample is mapped, and
 * consecutive samples with the same owner are rebuilt as one curve; samples with a negative owner
 * end the current run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace ObnoRix.Utils
{
    internal static class CurveMapping
    {
        internal const int MaxSamples = 500000;

        /// <summary>
        /// Runs never cross a span end or an owner change, so neighbouring pieces share no end
        /// point. The method only increments missed and never resets it, so a caller can total it
        /// over several calls.
        /// </summary>
        internal static List<(Curve curve, int owner)> Map(Curve curve, Func<Point3d, (int owner, Point3d mapped)> map, double sagitta, double maxEdge, ref int missed)
        {
            var pieces = new List<(Curve, int)>();
            foreach (var span in SplitAtKinks(curve))
            {
                var samples = Sample(span, sagitta, maxEdge);
                int runOwner = -1;
                var run = new List<Point3d>();
                // Emits the current run and resets it. A run with no owner or only one point
                // yields nothing.
                void Flush()
                {
                    if (runOwner >= 0 && run.Count >= 2)
                    {
                        var chord = new Line(run[0], run[run.Count - 1]);
                        // The straightness test scales with the chord: a chord of 10 with sagitta
                        // 0.01 allows 1e-4 of deviation.
                        double straightTolerance = Math.Min(sagitta, 1e-5 * chord.Length);
                        // Cubic interpolation needs at least four points and a span that is not
                        // straight; otherwise the mapped points stay a polyline.
                        Curve piece = chord.Length > 0 && run.All(q => chord.DistanceTo(q, true) <= straightTolerance)
                            ? new LineCurve(chord)
                            : run.Count >= 4 && !span.IsLinear(1e-9)
                                ? Curve.CreateInterpolatedCurve(run, 3)
                                : new PolylineCurve(run);
                        if (piece != null && piece.IsValid) pieces.Add((piece, runOwner));
                    }
                    run = new List<Point3d>();
                    runOwner = -1;
                }
                foreach (var sample in samples)
                {
                    var anchored = map(sample);
                    if (anchored.owner < 0) { missed++; Flush(); continue; }
                    if (runOwner >= 0 && runOwner != anchored.owner) Flush();
                    runOwner = anchored.owner;
                    run.Add(anchored.mapped);
                }
                Flush();
            }
            return pieces;
        }

        internal static IEnumerable<Curve> SplitAtKinks(Curve curve)
        {
            var kinks = new List<double>();
            double min = curve.Domain.Min;
            double max = curve.Domain.Max;
            double scan = min;
            // The hit > scan check stops the loop when a search fails to move forward.
            while (curve.GetNextDiscontinuity(Continuity.G1_continuous, scan, max, out double hit) && hit > scan)
            {
                kinks.Add(hit);
                scan = hit;
            }
            if (kinks.Count == 0) return new[] { curve };
            var pieces = curve.Split(kinks);
            return pieces is { Length: > 0 } ? pieces : new[] { curve };
        }

        internal static List<Point3d> Sample(Curve curve, double sagitta, double maxEdge)
        {
            var points = new List<Point3d>();
            PolylineCurve span = null;
            try
            {
                // Sagitta serves as the chord tolerance and maxEdge as the longest segment; small
                // floors keep zero or negative values out of the call.
                span = curve.ToPolyline(0, 0, 0, 0, 0, Math.Max(sagitta, 1e-9), 0, Math.Max(maxEdge, 1e-6), true);
            }
            catch
            {
                span = null;
            }
            if (span != null && span.PointCount >= 2)
            {
                for (int i = 0; i < span.PointCount; i++) points.Add(span.Point(i));
                return points;
            }
            // In the fallback, points are spaced evenly in normalized parameter. For example, a
            // length of 10 with maxEdge 1 gives 11 points, and the count is clamped to between 2
            // and MaxSamples.
            double estimate = Math.Ceiling(curve.GetLength() / Math.Max(maxEdge, 1e-6)) + 1;
            int steps = double.IsFinite(estimate) ? (int)Math.Max(2, Math.Min(MaxSamples, estimate)) : 2;
            for (int i = 0; i < steps; i++) points.Add(curve.PointAt(curve.Domain.ParameterAt(i / (double)(steps - 1))));
            return points;
        }
    }
}
