using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>
    /// Builds an exact line+arc boundary from the polygonal boundary loops of an unrolled blank.
    ///
    /// <para>
    /// Each loop is cleaned, split at sharp corners and fitted greedily with the longest straight
    /// lines and circular arcs that stay within tolerance of the source vertices. A loop that lies
    /// on one circle becomes a single full-circle arc.
    /// </para>
    ///
    /// <para>
    /// Every fitted loop is verified: the segment chain must close, each source vertex and chord
    /// midpoint is measured against the fit, holes must nest inside the outer loop without
    /// crossing, and the enclosed area must match the source polygon (and, when known, the mesh
    /// area). Any failed check returns a report that is not clean, with a message.
    /// </para>
    /// </summary>
    /// <remarks>
    /// Pure functions without shared state.
    /// </remarks>
    public static class FlatOutline
    {
        /// <summary>Default largest deviation of a source vertex from the fitted boundary.</summary>
        public const double DefaultToleranceMm = 0.02;

        /// <summary>Boundary corners sharper than this (turn angle, degrees) are structural:
        /// the fit splits the loop there.</summary>
        public const double DefaultCornerAngleDeg = 30.0;

        /// <summary>Radius above which a three-point arc is rejected.</summary>
        public const double MaximumArcRadiusMm = 10000000.0;

        /// <summary>Fits the boundary of a flattened blank.</summary>
        public static FlatOutlineReport Build(BlankResult result, double toleranceMm = DefaultToleranceMm,
            double cornerAngleDeg = DefaultCornerAngleDeg)
        {
            // A null result fails the same way as an empty boundary list: the report comes back
            // with Clean false and a message.
            if (result == null) return Fail(new FlatOutlineReport(), "Không có kết quả trải phôi.");
            return Build(result.Boundaries, result.FlatAreaMm2, toleranceMm, cornerAngleDeg);
        }

        /// <summary>Fits explicit loops; <paramref name="meshFlatAreaMm2"/> (0 = unknown) is the
        /// fitted area's cross-check against the mesh it was derived from.</summary>
        public static FlatOutlineReport Build(IList<List<V2>> boundaries, double meshFlatAreaMm2,
            double toleranceMm = DefaultToleranceMm, double cornerAngleDeg = DefaultCornerAngleDeg)
        {
            // Record the parameters before validating them, so even a failed report shows what it
            // was asked to do.
            var report = new FlatOutlineReport { ToleranceMm = toleranceMm,
                CornerAngleDeg = cornerAngleDeg, MeshFlatAreaMm2 = meshFlatAreaMm2 };
            // These are written as negated comparisons so NaN is rejected too, because every
            // comparison with NaN is false.
            if (!(toleranceMm > 0) || !PlanarGeometry.Finite(toleranceMm))
                return Fail(report, "Dung sai biên phôi phải là số hữu hạn dương.");
            if (!(cornerAngleDeg > 0) || cornerAngleDeg >= 180 || !PlanarGeometry.Finite(cornerAngleDeg))
                return Fail(report, "Góc gãy phải nằm trong khoảng (0°, 180°).");
            if (boundaries == null || boundaries.Count == 0)
                return Fail(report, "Không có vòng biên nào để dựng đường.");

            // Densified copies of the fitted loops, used for the nesting and crossing checks.
            var densified = new List<List<V2>>();
            // The RMS deviation is taken over the source vertices of all loops together, not loop
            // by loop.
            double sumSq = 0;
            int sumN = 0;
            foreach (var raw in boundaries)
            {
                // One bad loop fails the whole outline; the report never covers only part of the
                // boundary.
                if (raw == null) return Fail(report, "Có vòng biên rỗng.");
                foreach (var p in raw)
                    if (!PlanarGeometry.Finite(p.X) || !PlanarGeometry.Finite(p.Y))
                        return Fail(report, "Vòng biên chứa toạ độ không hữu hạn.");
                // Cleaning drops repeated and closing vertices, so a ring given with its first
                // point repeated counts as three distinct points, not four.
                var loop = PlanarGeometry.CleanLoop(raw);
                // The point count is taken after cleaning, so it reflects distinct vertices only.
                if (loop.Count < 3) return Fail(report, "Một vòng biên có ít hơn ba điểm phân biệt.");
                report.SourcePointCount += loop.Count;

                // FitLoop returns null when a span cannot be fitted within its safety bound.
                var fitted = FitLoop(loop, toleranceMm, cornerAngleDeg);
                if (fitted == null || fitted.Segments.Count == 0)
                    return Fail(report, "Không dựng được đường thẳng/cung cho một vòng biên.");

                // Segment chain closes back on its own start end-to-end.
                for (int i = 0; i < fitted.Segments.Count; i++)
                {
                    // Adjacent segments must meet within 1e-9 mm. The last segment wraps to the
                    // first, so a one-segment full circle checks its end against its own start.
                    V2 end = fitted.Segments[i].End;
                    V2 nextStart = fitted.Segments[(i + 1) % fitted.Segments.Count].Start;
                    if ((nextStart - end).Length > 1e-9) return Fail(report, "Chuỗi đoạn của một vòng biên không nối kín.");
                }

                // Deviation of each source vertex, and of each source chord midpoint, from the fit.
                for (int i = 0; i < loop.Count; i++)
                {
                    // Each point is measured against the nearest segment of the whole loop, not
                    // just the segment that covers it.
                    double d = DistanceToLoop(fitted, loop[i]);
                    if (!PlanarGeometry.Finite(d))
                        return Fail(report, "Khoảng cách đỉnh biên tới đường dựng không hữu hạn.");
                    report.MaxDeviationMm = Math.Max(report.MaxDeviationMm, d);
                    sumSq += d * d;
                    sumN++;
                    // Chord midpoints catch fits that pass through the vertices but bulge between
                    // them. They feed the area tolerance, not the pass/fail deviation test.
                    var mid = new V2((loop[i].X + loop[(i + 1) % loop.Count].X) * 0.5,
                        (loop[i].Y + loop[(i + 1) % loop.Count].Y) * 0.5);
                    double mm = DistanceToLoop(fitted, mid);
                    // A non-finite midpoint distance is skipped rather than failing, unlike the
                    // vertex distance above.
                    if (PlanarGeometry.Finite(mm)) report.MaxChordSagittaMm = Math.Max(report.MaxChordSagittaMm, mm);
                }

                report.Loops.Add(fitted);
                // Densify at a quarter of the tolerance, so the polygons used for nesting and
                // crossing stay well inside the fitting error.
                densified.Add(PlanarGeometry.Densify(fitted, toleranceMm * 0.25));
            }
            if (sumN > 0) report.RmsDeviationMm = Math.Sqrt(sumSq / sumN);
            // Only the vertex deviation gates the fit; the chord sagitta is reported but does not
            // fail it.
            if (report.MaxDeviationMm > toleranceMm)
                return Fail(report, "Đường biên dựng ra lệch " + report.MaxDeviationMm.ToString("0.#####")
                    + " mm, quá dung sai " + toleranceMm.ToString("0.#####") + " mm.");

            // The loop with the largest area is the outer boundary, the rest are holes. The outer
            // loop is oriented counter-clockwise and holes clockwise.
            int outerIndex = 0;
            // Ties keep the earlier loop, so with equal areas the first loop listed becomes the
            // outer boundary.
            for (int i = 1; i < report.Loops.Count; i++)
                if (report.Loops[i].AreaMm2 > report.Loops[outerIndex].AreaMm2) outerIndex = i;
            for (int i = 0; i < report.Loops.Count; i++)
            {
                var loop = report.Loops[i];
                loop.IsHole = i != outerIndex;
                bool wantPositive = !loop.IsHole;
                // Reverse any loop whose orientation is wrong, so the outer loop has positive
                // signed area and holes negative. The matching densified polygon is reversed too
                // so the two stay in step.
                if ((loop.SignedAreaMm2 > 0) != wantPositive)
                {
                    ReverseLoop(loop);
                    densified[i].Reverse();
                }
                if (loop.IsHole) report.HoleCount++;
                report.LineCount += loop.LineCount;
                report.ArcCount += loop.ArcCount;
                if (loop.IsCircle) report.CircleCount++;
                report.LengthMm += loop.LengthMm;
            }
            // This is the net area, the outer loop minus every hole. AreaMm2 is taken as unsigned
            // here.
            report.OutlineAreaMm2 = report.Loops[outerIndex].AreaMm2;
            for (int i = 0; i < report.Loops.Count; i++)
                if (i != outerIndex) report.OutlineAreaMm2 -= report.Loops[i].AreaMm2;

            // The source polygons are measured as given, before cleaning. Only the closing repeat
            // and duplicates differ, and the shoelace area is unaffected by them.
            report.PolygonAreaMm2 = PolygonArea(boundaries, outerIndex);

            // Nesting runs before the crossing check, so a misplaced hole is reported as a nesting
            // error rather than a crossing.
            string nesting = CheckNesting(densified, outerIndex);
            if (!string.IsNullOrEmpty(nesting)) return Fail(report, nesting);

            var cross = OverlapCheck.Check(densified);
            if (!cross.Clean) return Fail(report, "Đường biên dựng ra tự cắt: " + cross.Message);

            // Area check against the source polygon: boundary length times the measured
            // deviations, plus floating-point slack.
            double areaTol = report.LengthMm * (report.MaxDeviationMm + report.MaxChordSagittaMm) + 1e-9;
            // The tolerance scales with boundary length times the band the fit may wander in. For
            // example, 1000 mm of boundary with 0.02 mm deviation and 0.01 mm sagitta allows 30
            // mm².
            if (Math.Abs(report.OutlineAreaMm2 - report.PolygonAreaMm2) > areaTol)
                return Fail(report, "Diện tích trong đường dựng ra lệch " + Math.Abs(report.OutlineAreaMm2
                    - report.PolygonAreaMm2).ToString("0.####") + " mm² so với đa giác biên của lưới — quá hàng rào "
                    + areaTol.ToString("0.####") + " mm².");
            // Area check against the mesh's own triangles.
            if (meshFlatAreaMm2 > 0 && Math.Abs(report.OutlineAreaMm2 - meshFlatAreaMm2)
                    > areaTol + meshFlatAreaMm2 * 1e-9)
                return Fail(report, "Diện tích trong đường dựng ra không khớp tổng diện tích tam giác"
                    + " phôi phẳng — biên và lưới không cùng một lời giải.");

            // Clean keeps its initial value on success; only Fail sets it false.
            report.Message = "Biên phôi đã thành đường thẳng + cung. " + report.Summary();
            return report;
        }

        /// <summary>Fits one cleaned polygon. A loop on one circle becomes a full-circle arc;
        /// otherwise the loop is split at corners sharper than the corner angle (or, without any,
        /// at its sharpest vertex) and each span is fitted with lines and arcs.</summary>
        private static OutlineLoop FitLoop(List<V2> points, double tolerance, double cornerAngleDeg)
        {
            var loop = new OutlineLoop();

            // A whole loop that lies on one circle to tolerance becomes a single full circle.
            if (TryWholeCircle(points, tolerance, out V2 wcenter, out double wradius))
            {
                // The full-circle sweep follows the source orientation. The loop may still be
                // reversed later to match its outer or hole role.
                bool ccw = PlanarGeometry.SignedArea(points) > 0;
                double a0 = Math.Atan2(points[0].Y - wcenter.Y, points[0].X - wcenter.X);
                var seg = new OutlineSegment { Kind = OutlineSegmentKind.Arc, Center = wcenter,
                    RadiusMm = wradius, StartAngleRad = a0,
                    SweepRad = ccw ? 2 * Math.PI : -2 * Math.PI, FullCircle = true };
                // Start and End are the same point, so the closure check sees a zero gap.
                seg.Start = seg.PointAt(0);
                seg.End = seg.PointAt(0);
                loop.Segments.Add(seg);
                loop.IsCircle = true;
                loop.CircleCenter = wcenter;
                loop.CircleRadiusMm = wradius;
                loop.ArcCount = 1;
                Measure(loop);
                return loop;
            }

            int n = points.Count;
            // This is compared with TurnAngle, so it is an angle in radians. The
            // default of 30° is about 0.524.
            double cornerAngle = cornerAngleDeg * Math.PI / 180.0;
            var knots = new List<int>();
            double maxTurn = -1; int maxTurnIndex = 0;
            for (int i = 0; i < n; i++)
            {
                double turn = PlanarGeometry.TurnAngle(points[(i - 1 + n) % n], points[i], points[(i + 1) % n]);
                if (turn > maxTurn) { maxTurn = turn; maxTurnIndex = i; }
                if (turn > cornerAngle) knots.Add(i);
            }
            // Every loop gets at least one knot, so a smooth loop is still cut at one vertex and
            // fitted as a single open span.
            if (knots.Count == 0) knots.Add(maxTurnIndex); // no corner: split at the sharpest-turning vertex

            for (int k = 0; k < knots.Count; k++)
            {
                int start = knots[k];
                // This is the number of steps to the next knot, wrapping around. With a single
                // knot the result is 0 and becomes n, so the span runs the full loop back to its
                // start vertex.
                int len = (knots[(k + 1) % knots.Count] - start + n) % n;
                if (len == 0) len = n;
                var span = new List<V2>(len + 1);
                // A span includes both end knots (len+1 points), so consecutive spans share their
                // knot vertex and the segments chain end to start.
                for (int i = 0; i <= len; i++) span.Add(points[(start + i) % n]);
                // One unfitted span discards the whole loop.
                if (!FitSpan(span, tolerance, loop.Segments)) return null;
            }
            foreach (var s in loop.Segments)
                if (s.Kind == OutlineSegmentKind.Line) loop.LineCount++; else loop.ArcCount++;
            Measure(loop);
            return loop;
        }

        /// <summary>Greedy maximal-run fit of one corner-free span under both primitive kinds.</summary>
        private static bool FitSpan(List<V2> span, double tolerance, List<OutlineSegment> output)
        {
            int startIndex = 0;
            int safety = 0;
            // Each step advances startIndex by at least one, because LongestLine never returns
            // less than from+1.
            while (startIndex < span.Count - 1)
            {
                // This guard bounds the loop at one iteration per vertex, plus slack.
                if (++safety > span.Count + 2) return false;
                int lineEnd = LongestLine(span, startIndex, tolerance);
                OutlineSegment arc;
                int arcEnd = LongestArc(span, startIndex, tolerance, out arc);
                // LongestArc returns -1 when no arc fits. On a tie the line wins, so straight runs
                // are never represented by arcs.
                if (arcEnd > lineEnd && arc != null)
                {
                    output.Add(arc);
                    startIndex = arcEnd;
                }
                else
                {
                    output.Add(new OutlineSegment { Kind = OutlineSegmentKind.Line, Start = span[startIndex], End = span[lineEnd] });
                    startIndex = lineEnd;
                }
            }
            // False only if the safety bound stopped the loop before reaching the span's end.
            return startIndex == span.Count - 1;
        }

        /// <summary>Largest j such that every span vertex in (from, j) lies within tolerance of
        /// segment span[from]→span[j]. The scan stops at the first failure.</summary>
        private static int LongestLine(List<V2> span, int from, double tolerance)
        {
            // Two adjacent vertices always form a valid line, which guarantees progress in
            // FitSpan.
            int best = from + 1;
            for (int j = from + 2; j < span.Count; j++)
            {
                bool ok = true;
                for (int m = from + 1; m < j; m++)
                    if (PlanarGeometry.DistanceToSegment(span[m], span[from], span[j]) > tolerance) { ok = false; break; }
                // The scan stops at the first failure, so the run is contiguous: a longer segment
                // that fits again after a failure is not looked for.
                if (!ok) break;
                best = j;
            }
            return best;
        }

        /// <summary>Largest arc from span[from] through an interior midpoint to span[j] that stays
        /// within tolerance of every span vertex it spans. One failure ends the scan.</summary>
        private static int LongestArc(List<V2> span, int from, double tolerance, out OutlineSegment arc)
        {
            arc = null;
            int best = -1;
            for (int j = from + 2; j < span.Count; j++)
            {
                // The third defining point is the span vertex halfway between the two ends. It
                // changes as j grows, so each candidate is a fresh circle.
                var cand = ArcThrough(span[from], span[(from + j) / 2], span[j]);
                // A degenerate circle ends the scan, so an arc never extends across a nearly
                // straight stretch.
                if (cand == null) break;
                bool ok = true;
                for (int m = from + 1; m < j; m++)
                    if (cand.DistanceTo(span[m]) > tolerance) { ok = false; break; }
                if (!ok) break;
                best = j;
                arc = cand;
            }
            return best;
        }

        /// <summary>The arc through three points (circumcentre), signed by orientation, covering
        /// angular position b between a and c. Null for near-collinear or degenerate radii.</summary>
        public static OutlineSegment ArcThrough(V2 a, V2 b, V2 c)
        {
            double ax = a.X, ay = a.Y, bx = b.X, by = b.Y, cx = c.X, cy = c.Y;
            double den = 2 * (ax * (by - cy) + bx * (cy - ay) + cx * (ay - by));
            // Collinear points give a zero denominator; this threshold also rejects near-collinear
            // triples before the division.
            if (Math.Abs(den) < 1e-15) return null;
            double a2 = ax * ax + ay * ay, b2 = bx * bx + by * by, c2 = cx * cx + cy * cy;
            double ux = (a2 * (by - cy) + b2 * (cy - ay) + c2 * (ay - by)) / den;
            double uy = (a2 * (cx - bx) + b2 * (ax - cx) + c2 * (bx - ax)) / den;
            var center = new V2(ux, uy);
            double r = (a - center).Length;
            // Huge radii come from nearly straight triples and are left to the line fitter.
            if (!PlanarGeometry.Finite(r) || r <= 0 || r > MaximumArcRadiusMm) return null;

            double a0 = Math.Atan2(ay - uy, ax - ux);
            double ab = Math.Atan2(by - uy, bx - ux);
            double ac = PlanarGeometry.NormalizePositive(Math.Atan2(cy - uy, cx - ux) - a0);
            double abd = PlanarGeometry.NormalizePositive(ab - a0);
            // Going counter-clockwise from a, reaching b before c means the arc turns
            // counter-clockwise (positive sweep). Otherwise it takes the clockwise way round,
            // giving a sweep in (-2π, 0].
            double sweep = abd < ac ? ac : ac - 2 * Math.PI;
            return new OutlineSegment { Kind = OutlineSegmentKind.Arc, Center = center, RadiusMm = r,
                StartAngleRad = a0, SweepRad = sweep, Start = a, End = c };
        }

        /// <summary>True when the loop has at least eight vertices, every vertex sits within
        /// tolerance of one circle, and no angular gap between neighbouring vertices reaches 60°.</summary>
        private static bool TryWholeCircle(List<V2> points, double tolerance, out V2 center, out double radius)
        {
            center = default(V2); radius = 0;
            int n = points.Count;
            // Fewer than eight vertices, such as a square or hexagon, is too little evidence for a
            // circle, so such loops go through the corner fitter.
            if (n < 8) return false;
            // The circle comes from three vertices about a third of the loop apart. Every vertex
            // must then lie within tolerance of its radius.
            var three = ArcThrough(points[0], points[n / 3], points[2 * n / 3]);
            if (three == null) return false;
            center = three.Center; radius = three.RadiusMm;
            foreach (var p in points)
                if (Math.Abs((p - center).Length - radius) > tolerance) return false;

            // Coverage: no angular gap of 60° or more between consecutive vertices.
            var angles = new List<double>(n);
            foreach (var p in points) angles.Add(PlanarGeometry.NormalizePositive(Math.Atan2(p.Y - center.Y, p.X - center.X)));
            angles.Sort();
            // The gap check includes the wrap-around gap from the last angle back through 2π to
            // the first.
            double gap = angles[0] + 2 * Math.PI - angles[n - 1];
            for (int i = 1; i < n; i++) gap = Math.Max(gap, angles[i] - angles[i - 1]);
            // The largest gap must be under 60°. Eight evenly spaced vertices (45° gaps) pass; a
            // ring of points covering only part of the circle fails.
            return gap < 2 * Math.PI / 6.0;
        }

        private static double DistanceToLoop(OutlineLoop loop, V2 p)
        {
            // A loop with no segments returns infinity, which the caller rejects as non-finite.
            double best = double.PositiveInfinity;
            foreach (var s in loop.Segments)
            {
                double d = s.DistanceTo(p);
                if (d < best) best = d;
            }
            return best;
        }

        private static void Measure(OutlineLoop loop)
        {
            loop.SignedAreaMm2 = 0; loop.LengthMm = 0;
            foreach (var s in loop.Segments)
            {
                // SignedAreaTerm is summed per segment, so lines and arc bulges together give the
                // shoelace area of the exact boundary.
                loop.SignedAreaMm2 += s.SignedAreaTerm();
                loop.LengthMm += s.LengthMm;
            }
        }

        /// <summary>Walks the loop backwards with each segment flipped: identical primitives, opposite orientation.</summary>
        private static void ReverseLoop(OutlineLoop loop)
        {
            var reversed = new List<OutlineSegment>(loop.Segments.Count);
            // The order is reversed as well as each segment, so every segment's End still meets
            // the next one's Start.
            for (int i = loop.Segments.Count - 1; i >= 0; i--) reversed.Add(loop.Segments[i].Reversed());
            loop.Segments = reversed;
            Measure(loop);
        }

        private static double PolygonArea(IList<List<V2>> boundaries, int outer)
        {
            double sum = 0;
            for (int i = 0; i < boundaries.Count; i++)
            {
                // Each source loop counts by magnitude, with the outer loop positive and the rest
                // subtracted, mirroring the fitted net area.
                double a = Math.Abs(PlanarGeometry.SignedArea(boundaries[i]));
                sum += (i == outer) ? a : -a;
            }
            return sum;
        }

        /// <summary>Every non-outer loop inside the outer loop, holes not inside each other, and
        /// no two loops crossing.</summary>
        private static string CheckNesting(List<List<V2>> densified, int outer)
        {
            for (int i = 0; i < densified.Count; i++)
            {
                if (i == outer) continue;
                // Every densified point of a hole must lie inside the outer polygon, not just one
                // sample.
                foreach (var p in densified[i])
                    if (!PlanarGeometry.PointInPolygon(p, densified[outer]))
                        return "Một lỗ nằm ngoài biên phôi — vòng biên không lồng đúng.";
                for (int j = 0; j < densified.Count; j++)
                {
                    // Any point of one hole inside another hole means they are nested; the two
                    // holes cannot bound a single face.
                    if (j == outer || j == i) continue;
                    foreach (var p in densified[i])
                        if (PlanarGeometry.PointInPolygon(p, densified[j]))
                            return "Hai lỗ lồng vào nhau — biên phôi không dựng được thành mặt.";
                }
            }
            // Containment alone misses loops that poke through each other, so every pair is also
            // tested for crossings.
            for (int i = 0; i < densified.Count; i++)
                for (int j = i + 1; j < densified.Count; j++)
                    if (LoopsCross(densified[i], densified[j]))
                        return "Hai vòng biên cắt nhau — biên phôi không dựng được thành mặt.";
            // An empty string means the nesting is valid; the caller tests IsNullOrEmpty.
            return "";
        }

        /// <summary>Pairwise segment crossing test between two closed polygons, after a
        /// bounding-box rejection.</summary>
        private static bool LoopsCross(List<V2> a, List<V2> b)
        {
            double aMinX, aMinY, aMaxX, aMaxY, bMinX, bMinY, bMaxX, bMaxY;
            Bounds(a, out aMinX, out aMinY, out aMaxX, out aMaxY);
            Bounds(b, out bMinX, out bMinY, out bMaxX, out bMaxY);
            // Boxes that do not overlap cannot cross, which skips the quadratic edge test.
            if (aMaxX < bMinX || bMaxX < aMinX || aMaxY < bMinY || bMaxY < aMinY) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var a1 = a[i]; var a2 = a[(i + 1) % a.Count];
                for (int j = 0; j < b.Count; j++)
                    if (OverlapCheck.SegmentsCross(a1, a2, b[j], b[(j + 1) % b.Count])) return true;
            }
            return false;
        }

        private static void Bounds(List<V2> loop, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.PositiveInfinity;
            maxX = maxY = double.NegativeInfinity;
            foreach (var p in loop)
            {
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
            }
        }

        private static FlatOutlineReport Fail(FlatOutlineReport report, string message)
        {
            // The partially filled report is returned as is, so counts gathered before the failure
            // remain visible.
            report.Clean = false;
            report.Message = message;
            return report;
        }
    }
}
