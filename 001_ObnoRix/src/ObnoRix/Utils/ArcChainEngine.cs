/*
 * Fits a Rhino curve with a tangent-continuous chain of circular arcs, and optionally straight
 * lines, held within a distance tolerance. Fit cuts the curve at G1 discontinuities and, if asked,
 * at curvature sign flips, then runs whole trials, each at one tolerance. A trial samples every
 * piece on a parameter grid and picks span boundaries with a greedy or dynamic path search over
 * cached span fits. It then checks each chosen span both ways and recursively splits spans that
 * fail. A trial aborts by exception once it passes its segment or refine-work budget, and Fit
 * retries with a looser tolerance; an arc-count cap adds a doubling and geometric bisection over
 * tolerance. The winning trial is joined into one curve, measured for its largest tangent break
 * and summarised in a text report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Rhino;
using Rhino.Geometry;
using ToolCore.Blank;

namespace ObnoRix.Utils
{
    /// <summary>
    /// Curve → tangent arcs: cut a curve into pieces at kinks (and optionally inflections), then fit
    /// each piece with a G1 chain of circular arcs (and straight lines where allowed) that stays within
    /// the tolerance of the target curve.
    /// </summary>
    public static class ArcChainEngine
    {
        #region fitting parameters

        /// <summary>Grid samples per piece are bounded: never coarser than this...</summary>
        private const int GridMin = 64;

        /// <summary>...never finer than this.</summary>
        private const int GridMax = 800;

        /// <summary>How deep <see cref="RefineRange"/> recurses before it accepts the best-effort fit.</summary>
        private const int RefineMaxDepth = 30;

        /// <summary>Minimum number of samples along a span in the refine pass.</summary>
        private const int RefineSamples = 24;

        /// <summary>Number of splits tried before a soft (Rmin-violating) candidate is accepted.</summary>
        private const int SoftSplitLimit = 2;

        /// <summary>Angle (radians) below which a tangent counts as straight along the chord.</summary>
        private const double NearStraightRad = 5e-08;

        #endregion

        /// <summary>
        /// Entry point. Bad input (a null or invalid curve, or zero length) returns the shared
        /// result with only warnings and a report, and no segments. Every option that is zero or
        /// negative falls back to a default computed here. The values finally used are stored on
        /// the result so the report can show them.
        /// </summary>
        public static ArcChainResult Fit(Curve curve, ArcChainOptions opt)
        {
            var res = new ArcChainResult();
            if (opt == null) opt = new ArcChainOptions();
            if (curve == null || !curve.IsValid)
            {
                res.Warnings.Add("Curve rỗng hoặc không hợp lệ.");
                res.Report = BuildReport(res, opt);
                return res;
            }
            double curveLen = curve.GetLength();
            if (curveLen <= RhinoMath.ZeroTolerance) { res.Warnings.Add("Curve có chiều dài bằng 0."); res.Report = BuildReport(res, opt); return res; }
            var bb = curve.GetBoundingBox(false);
            // The bounding-box diagonal scales the automatic tolerance and the default Rmax. An
            // invalid or zero-size box falls back to the curve length so these products stay
            // positive.
            double diag = bb.IsValid ? bb.Diagonal.Length : curveLen; if (diag <= RhinoMath.ZeroTolerance) diag = curveLen;

            res.CurveLength = curveLen;
            // MeasureMinRadius returns positive infinity when no sample has measurable curvature,
            // and the report prints that case with its own text.
            res.CurveMinRadius = MeasureMinRadius(curve);           // worst-case target curvature radius
            res.UsedMode = opt.Mode;

            double docTol    = opt.DocTolerance > 0 ? opt.DocTolerance : 0.001;
            // Worked example of the automatic tolerance: length 1000 and diagonal 800 give
            // max(0.1, 0.04, docTol 0.001) = 0.1.
            double tol       = opt.Tolerance > 0 ? opt.Tolerance : AutoTolerance(curveLen, diag, docTol);
            double rmin      = opt.MinRadius > 0 ? opt.MinRadius : 0.0;
            // The default Rmax is a thousand times the larger of diagonal and length, for example
            // 1000 for a curve 1 unit long. Fitting never enforces it; only Emit counts arcs above
            // it.
            double rmax      = opt.MaxRadius > 0 ? opt.MaxRadius : Math.Max(diag, curveLen) * 1000.0;
            // The G1 angle defaults to 0.05 degrees. It is converted to radians in the trial
            // context, where it bounds the line test and the single-arc end-tangent test in
            // FitEndpoints.
            double g1Deg     = opt.G1AngleDeg > 0 ? opt.G1AngleDeg : 0.05;

            res.UsedMinRadius = rmin; res.UsedMaxRadius = rmax; res.UsedG1AngleDeg = g1Deg;

            // ---- split at kinks (and inflections), pieces are continuous enough to fit ----
            var pieces = SplitPieces(curve, opt, tol, res);
            if (pieces.Count == 0)
            {
                res.Warnings.Add("Không tách được đoạn nào từ curve.");
                res.Report = BuildReport(res, opt);
                return res;
            }

            // ---- fit, growing the tolerance until the segment budget is met ----
            int budget = opt.SegmentBudget > 0 ? opt.SegmentBudget : 20000;

            // One trial at a candidate tolerance. Returns NULL when the trial itself ran away: the caller
            // must then relax the tolerance, never use that run.
            ArcChainResult TrySolve(double k)
            {
                // Each trial gets a fresh context and with it a fresh work Counter, so refine work
                // is budgeted per trial. WorkBudget is eight times the segment budget, which is
                // 160000 for the default of 20000.
                var ctx = new Ctx
                {
                    Tol = k, RMin = rmin, RMax = rmax,
                    G1 = RhinoMath.ToRadians(g1Deg), Mode = opt.Mode,
                    AllowLines = opt.AllowLines, SegmentBudget = budget, WorkBudget = budget * 8,
                };
                // NewTrial copies only the used settings, so each trial starts with empty
                // segments, warnings and counts, while the shared res keeps the curve-level facts
                // and warnings.
                var trial = NewTrial(res, k);
                try
                {
                    foreach (var pc in pieces)
                    {
                        BlankCancellation.ThrowIfRequested();
                        // KinkJoints records the segment index at which this piece begins, for
                        // example 0 for the flagged first piece of a closed curve, so Complete
                        // leaves that joint out of the tangent-break statistic.
                        if (pc.StartsAtKink) trial.KinkJoints.Add(trial.Segments.Count);
                        // SolvePiece appends straight into the trial. Emit throws
                        // BudgetExceededException as soon as the segment count passes the budget.
                        // Exceptions from BlankCancellation.ThrowIfRequested are not caught here
                        // and leave Fit.
                        SolvePiece(pc.Curve, ctx, trial);
                    }
                }
                catch (BudgetExceededException) { return null; }  // runaway — signal caller to relax tol
                // Complete runs only for trials that finished, building the joined chain and the
                // deviation and break statistics.
                Complete(curve, trial, docTol);
                return trial;
            }

            // The piece count is the floor used below: the arc-count search stops once a trial's
            // segment count is at or below the number of pieces.
            int startArcs = pieces.Count;
            double solveTol = tol;
            ArcChainResult bestTrial = null;
            // Each runaway trial quadruples the tolerance, for at most 12 trials: tol, 4·tol,
            // 16·tol and so on up to 4^11·tol, about 4.2 million times tol.
            for (int sweep = 0; sweep < 12 && bestTrial == null; sweep++)
            {
                bestTrial = TrySolve(solveTol);
                if (bestTrial == null) solveTol *= 4.0;
            }
            if (bestTrial == null)
            {
                res.Warnings.Add($"Vượt trần {budget} phần tử ở mọi mức dung sai — hình học suy biến.");
                res.Report = BuildReport(res, opt);
                return res;
            }
            // solveTol exceeds tol only when at least one trial ran away; one failure, for
            // example, leaves solveTol = 4·tol.
            if (solveTol > tol)
            {
                // Solve had to loosen beyond the user's tolerance to fit the budget. Flag it.
                bestTrial.BudgetRelaxed = true;
                res.Warnings.Add(
                    $"Dung sai {tol.ToString("G4", CultureInfo.InvariantCulture)} cần hơn {budget} phần tử — " +
                    $"đã nới lên {solveTol.ToString("G4", CultureInfo.InvariantCulture)}.");
            }

            // The arc-count search runs only when a cap is set and the current count is above both
            // the cap and the piece count. It doubles the tolerance until a trial meets the cap or
            // drops to the piece count. It then narrows between the last failing tolerance lo and
            // the fitting one hi.
            if (opt.MaxArcs > 0 && bestTrial.Segments.Count > opt.MaxArcs && bestTrial.Segments.Count > startArcs)
            {
                double lo = solveTol, hi = solveTol;
                ArcChainResult fitting = null;
                for (int b = 0; b < RefineMaxDepth; b++)
                {
                    hi *= 2;
                    var t = TrySolve(hi);
                    // A runaway trial at hi counts as infeasible: lo moves up and doubling
                    // continues without replacing bestTrial.
                    if (t == null) { lo = hi; continue; }
                    // bestTrial always holds the latest finished trial. If no doubling meets the
                    // cap within RefineMaxDepth steps, the loosest completed trial is kept.
                    bestTrial = t;
                    if (t.Segments.Count <= opt.MaxArcs || t.Segments.Count <= startArcs)
                    {
                        fitting = t;
                        break;
                    }               // fits, or can't improve further
                    lo = hi;
                }
                if (fitting != null)                                          // bisect between infeasible and feasible
                {
                    for (int b = 0; b < 6; b++)
                    {
                        // The midpoint is geometric because tolerances span orders of magnitude:
                        // lo 0.01 and hi 0.04 give 0.02. Six steps shrink the ratio hi/lo from 2
                        // to about 2^(1/64).
                        double mid = Math.Sqrt(lo * hi);
                        var t = TrySolve(mid);
                        // Only a finished trial within the cap moves hi. A runaway or over-cap
                        // trial moves lo.
                        if (t != null && t.Segments.Count <= opt.MaxArcs) { hi = mid; fitting = t; }
                        else lo = mid;
                    }
                    bestTrial = fitting;
                }
                // This flag is set even when the cap could not be met, so the report marks the
                // tolerance as loosened. The warning below then states the count reached.
                bestTrial.ToleranceRelaxed = true;
                bestTrial.BudgetRelaxed = solveTol > tol;
            }
            // A closed curve ends with no segments when it is one piece no longer than the
            // tolerance whose ends coincide, because SolvePiece emits nothing for such a piece.
            if (bestTrial.Segments.Count == 0 && curve.IsClosed)
                res.Warnings.Add("Curve kín ngắn hơn dung sai — không còn gì để nội suy.");
            if (opt.MaxArcs > 0 && bestTrial.Segments.Count > opt.MaxArcs)
                res.Warnings.Add(
                    $"Không thể xuống dưới {opt.MaxArcs} phần tử: hình học bắt buộc ít nhất {bestTrial.Segments.Count} " +
                    $"(có {res.KinkCount} điểm gãy, {res.InflectionCount} điểm uốn). " +
                    "Hạ Rmin hoặc tắt cắt điểm uốn nếu muốn ít hơn.");
            // Warnings collected on the shared res (budget, cap) are merged into the returned
            // trial without duplicates, after any warnings Complete added. The curve-level counts
            // are copied over because trials are created without them.
            foreach (var w in res.Warnings) if (!bestTrial.Warnings.Contains(w)) bestTrial.Warnings.Add(w);
            bestTrial.CurveLength = res.CurveLength; bestTrial.CurveMinRadius = res.CurveMinRadius;
            bestTrial.KinkCount = res.KinkCount; bestTrial.InflectionCount = res.InflectionCount;
            bestTrial.Report = BuildReport(bestTrial, opt);
            return bestTrial;
        }

        /// <summary>
        /// Automatic tolerance: the largest of 1e-4 of the length, 5e-5 of the bounding diagonal
        /// and the document tolerance.
        /// </summary>
        private static double AutoTolerance(double len, double diag, double docTol)
        {
            double byLen = len * 0.0001;
            double byDiag = diag * 5e-05;
            return Math.Max(Math.Max(byLen, byDiag), docTol);
        }

        /// <summary>
        /// Finds the smallest radius of curvature over 401 parameters from DivideByCount, or over
        /// 201 evenly spaced domain parameters when that division fails. Samples with curvature at
        /// or below 1e-12 count as straight and are skipped, so a line returns positive infinity.
        /// </summary>
        private static double MeasureMinRadius(Curve c)
        {
            double minR = double.PositiveInfinity;
            var ts = c.DivideByCount(400, true);
            if (ts == null || ts.Length == 0)
            {
                var d = c.Domain;
                ts = new double[201];
                for (int i = 0; i <= 200; i++) ts[i] = d.ParameterAt(i / 200.0);
            }
            foreach (double t in ts)
            {
                double k = c.CurvatureAt(t).Length;
                if (k > 1e-12)
                {
                    double r = 1.0 / k;
                    if (r < minR) minR = r;
                }
            }
            return minR;
        }

        /// <summary>
        /// Builds an empty result carrying the trial's tolerance and the shared used settings.
        /// SolvePiece and Complete fill in the segments and statistics.
        /// </summary>
        private static ArcChainResult NewTrial(ArcChainResult src, double tol)
        {
            return new ArcChainResult
            {
                UsedTolerance = tol, UsedMinRadius = src.UsedMinRadius, UsedMaxRadius = src.UsedMaxRadius,
                UsedG1AngleDeg = src.UsedG1AngleDeg, UsedMode = src.UsedMode,
            };
        }

        #region splitting

        /// <summary>
        /// Cuts the curve at each G1 discontinuity found by stepping GetNextDiscontinuity from the
        /// domain start. The loop stops when no further point exists, when a step fails to advance
        /// past ZeroTolerance, or after about 5000 steps. Each part may then be cut again at
        /// inflections. KinkCount and InflectionCount are written to res as side effects.
        /// </summary>
        private static List<Piece> SplitPieces(Curve curve, ArcChainOptions opt, double tol, ArcChainResult res)
        {
            var pieces = new List<Piece>();
            var kinks = new List<double>();
            var dom = curve.Domain;
            double t = dom.Min;
            int guard = 0;
            do
            {
                if (!curve.GetNextDiscontinuity(Continuity.G1_locus_continuous, t, dom.Max, out double next) ||
                    next <= t + RhinoMath.ZeroTolerance)
                    break;
                kinks.Add(next);
                t = next;
            } while (++guard <= 5000);
            res.KinkCount = kinks.Count;

            // When Split returns null or nothing, the whole curve is used as a single part.
            var parts = kinks.Count > 0 ? curve.Split(kinks) : new[] { curve };
            if (parts == null || parts.Length == 0) parts = new[] { curve };
            bool closedWithKinks = curve.IsClosed && kinks.Count > 0;

            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                // Invalid or zero-length parts are dropped. Later parts keep their kink flag,
                // because the flag comes from the part's index and not from the part before it.
                if (part == null || !part.IsValid || part.GetLength() <= RhinoMath.ZeroTolerance) continue;
                // Every part after the first starts at a kink. The first part of a closed curve
                // counts as kinked whenever the curve has any kink, which keeps the seam joint out
                // of the tangent-break statistic. The first part of an open curve never does.
                bool startsAtKink = i > 0 ? kinks.Count > 0 : closedWithKinks;
                if (!opt.SplitAtInflection)
                {
                    pieces.Add(new Piece { Curve = part, StartsAtKink = startsAtKink });
                    continue;
                }
                var inflections = FindInflections(part, tol);
                res.InflectionCount += inflections.Count;
                if (inflections.Count == 0)
                {
                    pieces.Add(new Piece { Curve = part, StartsAtKink = startsAtKink });
                    continue;
                }
                var sub = part.Split(inflections);
                if (sub == null || sub.Length == 0)
                {
                    pieces.Add(new Piece { Curve = part, StartsAtKink = startsAtKink });
                    continue;
                }
                bool first = true;
                foreach (var s in sub)
                {
                    if (s != null && s.IsValid && s.GetLength() > RhinoMath.ZeroTolerance)
                    {
                        // Only the first surviving sub-piece inherits the kink flag. Joints at
                        // inflections are smooth and are measured as normal joints.
                        pieces.Add(new Piece { Curve = s, StartsAtKink = first && startsAtKink });
                        first = false;
                    }
                }
            }
            // Guarantees at least one piece by falling back to the unsplit curve.
            if (pieces.Count == 0) pieces.Add(new Piece { Curve = curve, StartsAtKink = false });
            return pieces;
        }

        /// <summary>
        /// Detects sign flips of the curvature vector over 201 sample parameters. A negative dot
        /// product between two successive significant curvature vectors marks an inflection, which
        /// BisectCurvatureFlip then locates. Samples at or below kMin are skipped, so across a
        /// nearly straight stretch the last significant vector is compared with the next one.
        /// </summary>
        private static List<double> FindInflections(Curve c, double tol)
        {
            var result = new List<double>();
            var ts = c.DivideByCount(200, true);
            if (ts == null || ts.Length < 3) return result;
            Vector3d prevK = Vector3d.Unset;
            double prevT = ts[0];
            double len = Math.Max(c.GetLength(), 1e-06);
            // The curvature threshold comes from length and tolerance. For length 100 and tol 0.01
            // it is max(1e-11, 0.08·0.01/10000) = 8e-8, so radii above 12.5 million count as
            // straight.
            double kMin = Math.Max(1e-09 / len, 0.08 * tol / (len * len));
            for (int i = 0; i < ts.Length; i++)
            {
                var k = c.CurvatureAt(ts[i]);
                if (k.Length <= kMin) continue;
                if (prevK.IsValid && prevK != Vector3d.Unset && k * prevK < 0)
                {
                    double flip = BisectCurvatureFlip(c, prevT, ts[i], prevK);
                    // Flips within ZeroTolerance of either end are ignored, since a split there
                    // would leave a sub-piece of almost zero length.
                    if (flip > c.Domain.Min + RhinoMath.ZeroTolerance && flip < c.Domain.Max - RhinoMath.ZeroTolerance)
                        result.Add(flip);
                }
                prevK = k;
                prevT = ts[i];
            }
            return result;
        }

        /// <summary>
        /// Bisects [a, b], keeping a on the side where curvature agrees with refK. It stops after
        /// 40 halvings or once the bracket is under 1e-12, and returns the bracket's midpoint.
        /// </summary>
        private static double BisectCurvatureFlip(Curve c, double a, double b, Vector3d refK)
        {
            for (int k = 0; k < 40; k++)
            {
                double mid = 0.5 * (a + b);
                if (c.CurvatureAt(mid) * refK >= 0) a = mid; else b = mid;
                if (b - a < 1e-12) break;
            }
            return 0.5 * (a + b);
        }

        #endregion

        /// <summary>True when an arc of the fit is tighter than the minimum radius.</summary>
        private static bool ViolatesRMin(SpanFit f, Ctx ctx)
        {
            // There is no bound when RMin is zero. Straight segments have radius 0 and never
            // count. The 1e-9 slack matches the checks in Emit and FitEndpoints.
            if (ctx.RMin <= 0) return false;
            foreach (var r in f.Radii)
                if (r > 0 && r < ctx.RMin - 1e-9) return true;
            return false;
        }

        #region solving

        /// <summary>
        /// Fit one continuous piece: sample it on a grid, choose the span boundaries, then certify and emit
        /// each span (refining the ones that fail).
        /// </summary>
        private static void SolvePiece(Curve piece, Ctx ctx, ArcChainResult res)
        {
            var len = piece.GetLength();
            // A piece no longer than the tolerance becomes one line between its ends, or nothing
            // when the ends coincide. Certify is called with an unlimited tolerance only to
            // measure the line's deviation.
            if (len <= Math.Max(ctx.Tol, RhinoMath.ZeroTolerance))
            {
                // Shorter than the tolerance: a single straight line.
                var ls = piece.PointAtStart; var le = piece.PointAtEnd;
                if (ls.DistanceTo(le) <= RhinoMath.ZeroTolerance) return;
                var line = LineFit(ls, le, Vector3d.Unset, Vector3d.Unset);
                Certify(piece, piece.Domain.Min, piece.Domain.Max, line, double.MaxValue, 16, out double dev);
                Emit(line.WithDev(dev), ctx, res);
                return;
            }
            // Grid size comes from GridCount. Example: a piece of length 10 at tol 0.1 with 2π of
            // turning gives 13 cells by tolerance and about 45 by turning, raised to GridMin, 64.
            int n = GridCount(len, ctx.Tol, EstimateTurning(piece));
            var ps = piece.DivideByCount(n, true);
            // When division fails, evenly spaced domain parameters are used instead.
            if (ps == null || ps.Length < 2)
            {
                var d = piece.Domain;
                ps = new double[n + 1];
                for (int i = 0; i <= n; i++) ps[i] = d.ParameterAt(i / (double)n);
            }
            // Make sure the grid reaches the end of the piece.
            if (ps[ps.Length - 1] < piece.Domain.Max - 1e-9)
            {
                // The grid must end exactly at the domain end, so that the last span's end point
                // and tangent match the piece end and the chain reaches it.
                var grid = new double[ps.Length + 1];
                Array.Copy(ps, grid, ps.Length);
                grid[ps.Length] = piece.Domain.Max;
                ps = grid;
            }
            // n is recomputed from the final grid and may exceed the requested count by one.
            n = ps.Length - 1;
            var P = new Point3d[n + 1];
            var T = new Vector3d[n + 1];
            var Pm = new Point3d[n];
            // P and T hold grid points and unit tangents. A tangent that cannot be unitized copies
            // the previous one, or the X axis at the first point. Pm holds cell midpoints, used as
            // extra fit samples.
            for (int i = 0; i <= n; i++) { P[i] = piece.PointAt(ps[i]); var t = piece.TangentAt(ps[i]); if (!t.Unitize()) t = i > 0 ? T[i - 1] : Vector3d.XAxis; T[i] = t; }
            for (int i = 0; i < n; i++) Pm[i] = piece.PointAt(0.5 * (ps[i] + ps[i + 1]));
            // step is the average length per cell, so a span's length is estimated as (j -
            // i)·step.
            double step = len / n;

            // Span fits are cached by (i, j) so the path searches do not repeat the same fit.
            var strictCache = new Dictionary<long, SpanFit>();
            // strictCache and softCache memoize fits, null failures included, so FindMaxFeasible,
            // SolveGreedy, SolveDynamic and PathCostOf can ask for the same (i, j) repeatedly at
            // no extra cost. The relaxed fit is not cached.
            var softCache   = new Dictionary<long, SpanFit>();
            // The soft context exists only when Rmin is positive and enforced. It fits with Rmin
            // switched off but shares the same work counter. Without it softFit is null, and every
            // user checks for that.
            Ctx softCtx = ctx.HasSoftTier ? ctx.Soft() : null;
            Func<int, int, SpanFit> softFit = softCtx != null ? (int i, int j) =>
            {
                // The key i·804 + j is distinct for all pairs because j stays below 804: the grid
                // has at most GridMax cells plus one appended end parameter.
                long key = i * 804L + j;
                if (softCache.TryGetValue(key, out var hit)) return hit;
                var sp = TryFitSpan(piece, ps, P, T, Pm, i, j, step, softCtx, false);
                // Soft is measured against the strict context, so it marks a fit that breaks the
                // real Rmin.
                if (sp != null) sp.Soft = ViolatesRMin(sp, ctx);
                softCache[key] = sp;
                return sp;
            } : (Func<int, int, SpanFit>)null;
            Func<int, int, SpanFit> strictFit = (int i, int j) =>
            {
                long key = i * 804L + j;
                if (strictCache.TryGetValue(key, out var hit)) return hit;
                var sp = TryFitSpan(piece, ps, P, T, Pm, i, j, step, ctx, false);
                strictCache[key] = sp;
                return sp;
            };
            Func<int, int, SpanFit> relaxedFit = (int i, int j) =>
            {
                // Relaxed fits have no tolerance bound and may fall back to a straight line, so
                // one exists for any span with distinct end points. Soft and Over record what the
                // fit breaks, so path costs rank it behind clean fits.
                var sp = TryFitSpan(piece, ps, P, T, Pm, i, j, step, softCtx ?? ctx, true);
                if (sp != null)
                {
                    sp.Soft = ViolatesRMin(sp, ctx);
                    sp.Over = sp.Dev > ctx.Tol;
                }
                return sp;
            };
            // The greedy path comes first; in Fast mode it is used as is.
            var path = SolveGreedy(n, strictFit, softFit);

            if (ctx.Mode != ArcChainMode.Fast)
            {
                // Greedy is myopic; the dynamic search looks at the whole piece and wins when its path is cheaper.
                var dynamicPath = SolveDynamic(n, strictFit, softFit, relaxedFit);
                // The dynamic path replaces the greedy one only when strictly cheaper by
                // ComparePath, with deviation as the final tie-breaker. Both paths are costed with
                // the same fitting functions.
                if (dynamicPath != null &&
                    ComparePath(PathCostOf(dynamicPath, strictFit, softFit, relaxedFit),
                                PathCostOf(path,        strictFit, softFit, relaxedFit), true) < 0)
                    path = dynamicPath;
            }

            var mfScratch = new List<SpanFit>(2);
            for (int k = 0; k + 1 < path.Count; k++)
            {
                BlankCancellation.ThrowIfRequested();
                int i = path[k], j = path[k + 1];
                // Strict fit first, then soft. Both can be null when the path took a forced
                // one-cell step; then there is no candidate and the span goes straight to
                // RefineRange.
                var fit = strictFit(i, j) ?? (softFit != null ? softFit(i, j) : null);
                mfScratch.Clear();
                if (fit != null)
                {
                    // In OptimalPolish mode a two-segment fit may get a polished alternative. It
                    // is tried before the original only when Better ranks it lower in penalty or,
                    // on a tie, in deviation.
                    if (ctx.Mode == ArcChainMode.OptimalPolish && fit.Count == 2)
                    {
                        var polished = PolishBiarc(piece, ps, P, T, Pm, i, j, step, ctx);
                        if (polished != null && Better(polished, fit, ctx))
                        {
                            polished.Soft = ViolatesRMin(polished, ctx);
                            mfScratch.Add(polished);
                        }
                    }
                    mfScratch.Add(fit);
                }
                // Certification density grows with the span's cell count, for example 32 samples
                // for 1 cell, 48 for 10, and the 512 cap for 200. The same density is passed to
                // RefineRange as its sample count.
                int fitDens = CertifyDensity(j - i);
                bool emitted = false;
                // The first candidate that passes the two-way check is emitted with its measured
                // deviation, which replaces the sample-based Dev the fit carried.
                foreach (var cand in mfScratch)
                    if (Certify(piece, ps[i], ps[j], cand, ctx.Tol, fitDens, out double dev))
                        { Emit(cand.WithDev(dev), ctx, res); emitted = true; break; }
                // A span with no certified candidate is refit from the true curve points at its
                // parameter ends, splitting further as needed.
                if (!emitted) RefineRange(piece, ps[i], ps[j], ctx, res, 0, 0, fitDens);
            }
        }

        /// <summary>Commit a SpanFit to the result and count radius violations.</summary>
        private static void Emit(SpanFit f, Ctx ctx, ArcChainResult res)
        {
            // Adds each segment with its arc, radius and the span deviation. It counts arcs below
            // Rmin, with 1e-9 slack, and arcs above Rmax; lines have radius 0 and fall into
            // neither count while Rmax is positive.
            for (int k = 0; k < f.Segs.Length; k++)
            {
                res.Add(f.Segs[k], f.Arcs[k], f.Radii[k], f.Dev);
                if (ctx.RMin > 0 && f.Radii[k] > 0 && f.Radii[k] < ctx.RMin - 1e-9) ++res.BelowMinRadiusCount;
                if (f.Radii[k] > ctx.RMax) ++res.AboveMaxRadiusCount;
            }
            // The check comes after adding, so a trial aborts on its first segment beyond
            // SegmentBudget; TrySolve catches the exception and returns null.
            if (res.Segments.Count > ctx.SegmentBudget) throw new BudgetExceededException();
        }

        /// <summary>
        /// Fit a parameter range directly from its end points; split it and recurse when no candidate
        /// passes certification.
        /// </summary>
        private static void RefineRange(Curve piece, double ta, double tb, Ctx ctx, ArcChainResult res, int depth, int softTries, int nSamples)
        {
            // Each call counts one unit of work on the counter shared by the trial's strict and
            // soft contexts. Passing WorkBudget aborts the trial just as an overflowing segment
            // count does.
            var work = ctx.Work;
            if (++work.Value > ctx.WorkBudget) throw new BudgetExceededException();
            BlankCancellation.ThrowIfRequested();

            var a = piece.PointAt(ta); var b = piece.PointAt(tb);
            var t0 = piece.TangentAt(ta); var t1 = piece.TangentAt(tb);
            // A tangent that cannot be unitized, or coincident end points, make the range unfit
            // for arcs. A line is emitted when the ends differ, and counted as over tolerance when
            // its measured deviation exceeds Tol; otherwise nothing is emitted.
            if (!t0.Unitize() || !t1.Unitize() || a.DistanceTo(b) <= RhinoMath.ZeroTolerance)
            {
                // Degenerate range — emit a straight line as a last resort.
                if (a.DistanceTo(b) > RhinoMath.ZeroTolerance)
                {
                    var line = LineFit(a, b, Vector3d.Unset, Vector3d.Unset);
                    Certify(piece, ta, tb, line, double.MaxValue, RefineSamples, out double d);
                    if (d > ctx.Tol) ++res.OverToleranceSpans;
                    Emit(line.WithDev(d), ctx, res);
                }
                return;
            }
            // At least RefineSamples (24) samples are used. Interior samples sit at ta + (tb -
            // ta)·k/samples for k = 1 to samples - 1, for example 23 of them for 24. They are
            // evenly spaced in parameter, not in arc length.
            int samples = Math.Max(RefineSamples, nSamples);
            var sparams = new List<double>(samples); var samples2 = new List<Point3d>(samples);
            for (int k = 1; k < samples; k++)
            {
                double sp = ta + (tb - ta) * k / samples;
                sparams.Add(sp); samples2.Add(piece.PointAt(sp));
            }
            // l is the polyline length through a, the samples and b. FitEndpoints uses it as the
            // span length for its arc-length bounds.
            double l = a.DistanceTo(samples2[0]);
            for (int k = 1; k < samples2.Count; k++) l += samples2[k - 1].DistanceTo(samples2[k]);
            l += samples2[samples2.Count - 1].DistanceTo(b);

            // (a) Strict pass: only candidates within tolerance.
            var strict = FitEndpoints(piece, ta, tb, a, t0, b, t1, sparams, samples2, l, ctx, ctx.Tol, lineFallback: false);
            // A strict candidate still has to pass Certify at the same sample density before it is
            // emitted.
            if (strict != null && Certify(piece, ta, tb, strict, ctx.Tol, samples, out double sDev))
            { Emit(strict.WithDev(sDev), ctx, res); return; }

            // (b) Soft pass: Rmin not enforced; accepted only after enough splits or at the depth cap.
            bool wantSoft = false;
            // The depth cap triggers at RefineMaxDepth levels, or when the parameter range is at
            // most 8·ZeroTolerance; after that no further split happens.
            bool depthCap = depth >= RefineMaxDepth || tb - ta <= 8 * RhinoMath.ZeroTolerance;
            if (ctx.HasSoftTier)
            {
                var soft = FitEndpoints(piece, ta, tb, a, t0, b, t1, sparams, samples2, l, ctx.Soft(), ctx.Tol, lineFallback: false);
                if (soft != null && Certify(piece, ta, tb, soft, ctx.Tol, samples, out double soDev))
                {
                    // A certified soft candidate, fitted with Rmin not enforced, is accepted only
                    // after SoftSplitLimit levels that already had one, or at the cap. Until then
                    // the range is split further. soft.Soft records whether the real Rmin is
                    // broken.
                    if (softTries >= SoftSplitLimit || depthCap) { soft.Soft = ViolatesRMin(soft, ctx); Emit(soft.WithDev(soDev), ctx, res); return; }
                    wantSoft = true;
                }
            }

            // (c) Best effort without tolerance bound.
            var over = FitEndpoints(piece, ta, tb, a, t0, b, t1, sparams, samples2, l, ctx, double.MaxValue, lineFallback: true);

            // At the cap, the unbounded best-effort fit is emitted with its measured deviation and
            // counted in OverToleranceSpans. When no fit exists because the ends coincide, nothing
            // is emitted.
            if (depthCap)
            {
                if (over != null) { Certify(piece, ta, tb, over, double.MaxValue, samples, out double mDev); Emit(over.WithDev(mDev), ctx, res); ++res.OverToleranceSpans; }
                return;
            }

            // (d) Split and recurse.
            double split = ChooseSplit(piece, ta, tb, sparams, samples2, over);
            // childSoftTries grows only when this level found a certified soft fit. childSamples
            // halves each level but stays at least 24; for example 64 gives 32 for each half.
            int childSoftTries = wantSoft ? softTries + 1 : softTries;
            int childSamples = Math.Max(RefineSamples, samples / 2);
            // The left half is refined before the right half, which keeps segments in curve order
            // because Emit appends.
            RefineRange(piece, ta, split, ctx, res, depth + 1, childSoftTries, childSamples);
            RefineRange(piece, split, tb, ctx, res, depth + 1, childSoftTries, childSamples);
        }

        /// <summary>Number of certification samples for a span of the given number of grid cells.</summary>
        private static int CertifyDensity(int gridCells)
            => Math.Min(512, Math.Max(32, 4 * gridCells + 8));

        /// <summary>
        /// Two-way deviation check of a fit against the target range [ta, tb]: target samples against the
        /// fit, then points of every fit segment against the target.
        /// </summary>
        private static bool Certify(Curve piece, double ta, double tb, SpanFit f, double tol, int n, out double dev)
        {
            // Forward pass: n - 1 interior target points are measured against the nearest probe of
            // any segment, keeping the running maximum as dev. It stops at the first point above
            // cap, which is tol plus a relative 1e-9 and an absolute 1e-12 slack; with tol at
            // double.MaxValue it never stops.
            dev = 0.0;
            var probes = BuildProbes(f);
            bool bounded = tol < double.MaxValue;
            double cap = bounded ? tol * 1.000000001 + 1e-12 : double.MaxValue;
            for (int i = 1; i < n; i++)
            {
                var m = piece.PointAt(ta + (tb - ta) * i / n);
                double best = double.MaxValue;
                foreach (var probe in probes) best = Math.Min(best, probe.Distance(m));
                if (best > dev) dev = best;
                if (dev > cap) return false;
            }

            // win widens the range slightly so closest-point parameters at the span ends still
            // count as inside it.
            double win = 1e-9 * Math.Abs(tb - ta) + RhinoMath.ZeroTolerance;
            Curve trimmed = null;
            bool trimTried = false;
            try
            {
                foreach (var seg in f.Segs)
                {
                    // Backward pass: seven interior points per segment, at eighths of its domain,
                    // are projected onto the piece. With a bound, ClosestPoint fails when no curve
                    // point lies within cap, and that fails the check with dev raised to cap.
                    for (int q = 1; q < 8; q++)
                    {
                        var pt = seg.PointAt(seg.Domain.ParameterAt(q / 8.0));
                        double s;
                        if (!(bounded ? piece.ClosestPoint(pt, out s, cap) : piece.ClosestPoint(pt, out s)))
                        {
                            dev = Math.Max(dev, cap);
                            return false;
                        }
                        double e;
                        if (s >= ta - win && s <= tb + win)
                        {
                            e = pt.DistanceTo(piece.PointAt(s));
                        }
                        else
                        {
                            // The closest point lies outside the span: measure against the span only.
                            if (!trimTried)
                            {
                                trimTried = true;
                                // When the closest point falls on another part of the piece, the
                                // piece is trimmed to [ta, tb] once and the trimmed copy is reused
                                // for later points. When the range is too short to trim, the
                                // parameter is instead clamped into the range.
                                trimmed = tb - ta > RhinoMath.ZeroTolerance ? piece.Trim(ta, tb) : null;
                            }
                            if (trimmed != null)
                            {
                                double w;
                                if (!(bounded ? trimmed.ClosestPoint(pt, out w, cap) : trimmed.ClosestPoint(pt, out w)))
                                {
                                    dev = Math.Max(dev, cap);
                                    return false;
                                }
                                e = pt.DistanceTo(trimmed.PointAt(w));
                            }
                            else
                            {
                                e = pt.DistanceTo(piece.PointAt(Math.Min(tb, Math.Max(ta, s))));
                            }
                        }
                        if (e > dev) dev = e;
                        if (dev > cap) return false;
                    }
                }
                return true;
            }
            finally
            {
                // The trimmed copy is disposed on every exit path, the early returns included.
                trimmed?.Dispose();
            }
        }

        /// <summary>
        /// Builds a straight span fit. Break is the larger angle between the chord and the two
        /// tangents, in degrees; with unset tangents, as SolvePiece and RefineRange pass, Break
        /// stays 0. Dev is 0 until the fit is certified.
        /// </summary>
        private static SpanFit LineFit(Point3d p0, Point3d p1, Vector3d t0, Vector3d t1)
        {
            double breakDeg = 0;
            var dir = p1 - p0;
            if (dir.Unitize() && t0.IsValid && t1.IsValid)
                breakDeg = RhinoMath.ToDegrees(Math.Max(Vector3d.VectorAngle(dir, t0), Vector3d.VectorAngle(dir, t1)));
            return new SpanFit { Segs = new Curve[] { new LineCurve(p0, p1) }, Arcs = new Arc[] { Arc.Unset }, Radii = new double[] { 0 },
                                 Dev = 0, Break = breakDeg };
        }

        /// <summary>
        /// Split parameter for a failed range: an inflection in the middle half if there is one, else the
        /// sample where the best candidate deviates most, else the midpoint.
        /// </summary>
        private static double ChooseSplit(Curve piece, double ta, double tb, List<double> sparams, List<Point3d> samples, SpanFit best)
        {
            // Only splits in the middle half are accepted, so each child keeps at least a quarter
            // of the range.
            double lo = ta + (tb - ta) * 0.25;
            double hi = ta + (tb - ta) * 0.75;
            Vector3d prevK = Vector3d.Unset;
            double prevT = ta;
            // Looks for a curvature sign flip among the failed fit's samples, skipping near-zero
            // curvature. The first flip whose bisected position lands in the middle half wins.
            for (int k = 0; k < sparams.Count; k++)
            {
                var kv = piece.CurvatureAt(sparams[k]);
                if (kv.Length <= 1e-14) continue;
                if (prevK.IsValid && kv * prevK < 0)
                {
                    double flip = BisectCurvatureFlip(piece, prevT, sparams[k], prevK);
                    if (flip > lo && flip < hi) return flip;
                }
                prevK = kv;
                prevT = sparams[k];
            }
            // Otherwise the split goes where the unbounded best-effort fit is farthest from the
            // target among samples in the middle half. With no such fit or sample, it falls back
            // to the midpoint.
            if (best != null)
            {
                var probes = BuildProbes(best);
                double worst = -1;
                double worstT = double.NaN;
                for (int k = 0; k < samples.Count; k++)
                {
                    if (sparams[k] <= lo || sparams[k] >= hi) continue;
                    double d = double.MaxValue;
                    foreach (var probe in probes) d = Math.Min(d, probe.Distance(samples[k]));
                    if (d > worst) { worst = d; worstT = sparams[k]; }
                }
                if (!double.IsNaN(worstT)) return worstT;
            }
            return 0.5 * (ta + tb);
        }

        /// <summary>
        /// Builds one probe per segment, in segment order: arcs from their Arc, and straight
        /// segments (radius 0) from their end points.
        /// </summary>
        private static List<ArcProbe> BuildProbes(SpanFit f)
        {
            var probes = new List<ArcProbe>(f.Segs.Length);
            for (int k = 0; k < f.Segs.Length; k++)
            {
                if (f.Radii[k] > 0) probes.Add(new ArcProbe(f.Arcs[k]));
                else probes.Add(ArcProbe.FromLine(f.Segs[k].PointAtStart, f.Segs[k].PointAtEnd));
            }
            return probes;
        }

        #endregion

        #region discretization

        /// <summary>Grid size of a piece, from its length, the tolerance and its total turning.</summary>
        private static int GridCount(double plen, double tol, double turningRad)
        {
            // Cells by tolerance use a spacing of 8·tol, never below plen/GridMax, so that count
            // is at most GridMax; turning adds one cell per 8 degrees. Example: plen 100 and tol
            // 0.01 give spacing max(0.08, 0.125) = 0.125, hence 800 cells. The result is clamped
            // to [64, 800].
            double byTol = Math.Max(tol * 8, plen / GridMax);
            int n = (int)Math.Ceiling(plen / byTol);
            int byTurn = (int)Math.Ceiling(turningRad / RhinoMath.ToRadians(8.0));
            int count = Math.Max(n, byTurn);
            if (count < GridMin) count = GridMin;
            if (count > GridMax) count = GridMax;
            return count;
        }

        /// <summary>Total tangent change along the curve, from 200 samples.</summary>
        private static double EstimateTurning(Curve piece)
        {
            // Sums the angles between successive unit tangents at 201 parameters. Tangents that
            // cannot be unitized are skipped, and the next valid one is compared with the last
            // valid one. Returns 0 when division fails.
            var gs = piece.DivideByCount(200, true);
            if (gs == null || gs.Length < 2) return 0;
            double sum = 0; Vector3d prev = Vector3d.Unset;
            foreach (var q in gs)
            {
                var t = piece.TangentAt(q);
                if (!t.Unitize()) continue;
                if (prev.IsValid) sum += Vector3d.VectorAngle(prev, t);
                prev = t;
            }
            return sum;
        }

        #endregion

        private static bool Better(SpanFit a, SpanFit b, Ctx ctx)
        {
            // The lower penalty wins. Penalties within 1e-15 of each other count as equal, and
            // then the lower deviation decides.
            double ap = Penalty(a, ctx), bp = Penalty(b, ctx);
            if (Math.Abs(ap - bp) > 1e-15) return ap < bp;
            return a.Dev < b.Dev;
        }

        private static double Penalty(SpanFit f, Ctx ctx)
        {
            // The penalty is the deviation plus, for each arc tighter than RMin, its relative
            // shortfall times 100·Tol. Example: RMin 10, radius 8 and Tol 0.01 add 0.2·0.01·100 =
            // 0.2, far above a deviation of about Tol.
            double v = f.Dev;
            if (ctx.RMin > 0)
                foreach (var r in f.Radii)
                    if (r > 0 && r < ctx.RMin)
                        v += (ctx.RMin - r) / ctx.RMin * ctx.Tol * 100.0;
            return v;
        }

        #region span paths

        /// <summary>Greedy path: from each node, take the farthest feasible span.</summary>
        private static List<int> SolveGreedy(int n, Func<int, int, SpanFit> strict, Func<int, int, SpanFit> soft)
        {
            // From node i the path jumps to the farthest strict span, else the farthest soft span,
            // else one cell forward with no fit. Each step advances at least one cell, and grids
            // have at most 801 cells, so the path reaches n well before the iteration cap.
            var path = new List<int> { 0 };
            int i = 0, iters = 0;
            while (i < n && ++iters < 100000)
            {
                BlankCancellation.ThrowIfRequested();
                int j = FindMaxFeasible(i, n, strict);
                if (j <= i && soft != null) j = FindMaxFeasible(i, n, soft);
                if (j <= i) j = i + 1;
                path.Add(j); i = j;
            }
            return path;
        }

        /// <summary>Largest j &gt; i for which <paramref name="fit"/> succeeds, by doubling then bisection;
        /// -1 when even the first cell fails.</summary>
        private static int FindMaxFeasible(int i, int n, Func<int, int, SpanFit> fit)
        {
            // Gallops through j = i+1, i+2, i+4 and so on, clamped to n, until a fit fails, then
            // bisects between the last success and the first failure. Example: i = 0, n = 10, with
            // successes at 1, 2, 4 and 8 and a failure at 10, leaves ok 8 and fail 10, and one
            // probe at 9. Once n itself has succeeded, j equals prev and the loop ends.
            int prev = -1;
            int step = 1;
            int j = i + step;
            while (j <= n && j > prev)
            {
                if (fit(i, j) == null) break;
                prev = j;
                step *= 2;
                j = Math.Min(i + step, n);
            }
            if (prev < 0) return -1;
            if (prev >= n) return n;
            int ok = prev, fail = Math.Min(n, i + step);
            while (fail - ok > 1)
            {
                int mid = ok + (fail - ok) / 2;
                if (fit(i, mid) != null) ok = mid; else fail = mid;
            }
            // The result is a j whose fit succeeded, with j + 1 tested and failing, or j = n.
            return ok;
        }

        /// <summary>Orders path costs: over-tolerance spans, then soft spans, then segment count, then deviation.</summary>
        private static int ComparePath(PathCost a, PathCost b, bool withDev)
        {
            // The order is lexicographic: fewer over-tolerance spans, then fewer soft spans, then
            // fewer segments, then, when withDev is set, lower summed deviation. So 20 clean
            // segments beat 5 segments with one soft span.
            if (a.Over != b.Over) return a.Over.CompareTo(b.Over);
            if (a.Soft != b.Soft) return a.Soft.CompareTo(b.Soft);
            if (a.Count != b.Count) return a.Count.CompareTo(b.Count);
            if (!withDev) return 0;
            return a.Dev.CompareTo(b.Dev);
        }

        /// <summary>
        /// Dynamic path search over a few candidate span lengths from each reached node; returns the
        /// cheapest path to n by <see cref="ComparePath"/>, or null if n is not reached.
        /// </summary>
        private static List<int> SolveDynamic(int n, Func<int, int, SpanFit> strict, Func<int, int, SpanFit> soft,
                                              Func<int, int, SpanFit> relaxed)
        {
            // Forward relaxation over the nodes in index order, which is valid because every edge
            // goes forward. best[j] is the cheapest known cost to reach grid node j, and back[j]
            // is its predecessor.
            var best = new PathCost[n + 1];
            var reached = new bool[n + 1];
            var back = new int[n + 1];
            for (int i = 0; i <= n; i++) back[i] = -1;
            reached[0] = true;
            // Candidate jumps are fractions of the room up to the farthest feasible node m. With
            // room 20 from node i the jumps are 20, 17, 14, 11, 8 and 5 cells, plus the one-cell
            // edge; duplicates from rounding are dropped.
            var stepOpt = new double[] { 1, 0.85, 0.70, 0.55, 0.40, 0.25 };
            var cut = new List<int>(8);
            for (int i = 0; i < n; i++)
            {
                if (!reached[i]) continue;
                BlankCancellation.ThrowIfRequested();
                // A node that a later node already beats is not expanded.
                bool stale = false;
                // Node i is skipped when some later reached node already has a strictly lower
                // cost, comparing without deviation.
                for (int j2 = n; j2 > i; j2--)
                    if (reached[j2] && ComparePath(best[j2], best[i], false) < 0) { stale = true; break; }
                if (stale) continue;
                Func<int, int, SpanFit> fit = strict;
                int m = FindMaxFeasible(i, n, strict);
                // Soft spans are used from i only when no strict span, not even one cell long,
                // exists there.
                if (m <= i && soft != null) { fit = soft; m = FindMaxFeasible(i, n, soft); }
                cut.Clear();
                if (m > i)
                {
                    int room = m - i;
                    foreach (var s in stepOpt) { int j = i + Math.Max(1, (int)Math.Round(room * s)); if (j > m) j = m; if (j > i && !cut.Contains(j)) cut.Add(j); }
                }
                if (!cut.Contains(i + 1)) cut.Add(i + 1);
                foreach (int j in cut) if (j <= n)
                {
                    var sp = fit(i, j);
                    // A failed candidate is dropped, except the one-cell edge, which falls back
                    // through EdgeFit to soft and then relaxed fitting.
                    if (sp == null) { if (j != i + 1) continue; sp = EdgeFit(i, j, strict, soft, relaxed); if (sp == null) continue; }
                    var cand = best[i].Add(sp);
                    // The edge is relaxed with the full ComparePath, deviation included.
                    // PathCost.Add returns a new value, so best[i] itself is not modified.
                    if (!reached[j] || ComparePath(cand, best[j], true) < 0) { best[j] = cand; back[j] = i; reached[j] = true; }
                }
            }
            // When n is unreachable the result is null, and the caller keeps the greedy path.
            if (!reached[n]) return null;
            var path = new List<int>(); int k = n, iters = 0;
            // Walks back from n along the back links; the result counts as a full path only when
            // it ends at node 0.
            while (k >= 0 && ++iters < 100000) { path.Add(k); if (k == 0) break; k = back[k]; }
            if (path[path.Count - 1] != 0) return null;
            path.Reverse();
            return path;
        }

        #endregion

        /// <summary>Fit one grid span [i, j].</summary>
        private static SpanFit TryFitSpan(Curve piece, double[] ps, Point3d[] P, Vector3d[] T, Point3d[] Pm,
                                          int i, int j, double step, Ctx ctx, bool relaxed)
        {
            // Fits grid span [i, j] from the stored points and tangents at both ends, using
            // samples from CollectSamples and the estimated length (j - i)·step. relaxed removes
            // the tolerance bound and allows the straight-line fallback.
            if (j <= i) return null;
            var samples = CollectSamples(piece, ps, P, Pm, i, j, out var sampleParams);
            return FitEndpoints(piece, ps[i], ps[j], P[i], T[i], P[j], T[j], sampleParams, samples, (j - i) * step,
                                ctx, relaxed ? double.MaxValue : ctx.Tol, lineFallback: relaxed);
        }

        private static SpanFit EdgeFit(int i, int j, Func<int, int, SpanFit> strict, Func<int, int, SpanFit> soft, Func<int, int, SpanFit> relaxed)
        {
            // Returns the best available fit, trying strict, then soft if present, then relaxed. A
            // relaxed result carries its Soft and Over flags into the path cost.
            var f = strict(i, j);
            if (f == null)
            {
                f = soft != null ? soft(i, j) : null;
                if (f == null) f = relaxed(i, j);
            }
            return f;
        }

        private static PathCost PathCostOf(List<int> st, Func<int, int, SpanFit> strict, Func<int, int, SpanFit> soft, Func<int, int, SpanFit> relaxed)
        {
            // Costs an existing path edge by edge with EdgeFit. An edge with no fit at all counts
            // as one over-tolerance span worth two segments.
            var c = new PathCost();
            for (int k = 0; k + 1 < st.Count; k++)
            {
                var f = EdgeFit(st[k], st[k + 1], strict, soft, relaxed);
                if (f != null) c = c.Add(f); else { c.Over++; c.Count += 2; }
            }
            return c;
        }

        /// <summary>
        /// Fit a span from its end points and tangents: a straight line (if allowed), a single arc, or a
        /// biarc (with the joint chosen by rho = 1 or located on the target).
        /// </summary>
        private static SpanFit FitEndpoints(Curve piece, double ta, double tb,
                                            Point3d p0, Vector3d t0, Point3d p1, Vector3d t1,
                                            List<double> sampleParams, List<Point3d> samples, double spanLen,
                                            Ctx ctx, double tol, bool lineFallback)
        {
            SpanFit body;
            // A line candidate is tried only when lines are allowed and the chord is within the G1
            // angle of both end tangents. Its deviation is the farthest sample from the chord
            // segment, and Break records that angle in degrees.
            if (ctx.AllowLines)
            {
                var chord = p1 - p0;
                if (chord.Unitize() && Vector3d.VectorAngle(chord, t0) <= ctx.G1 &&
                    Vector3d.VectorAngle(chord, t1) <= ctx.G1)
                {
                    var ln = new Line(p0, p1); double dev = 0;
                    foreach (var m in samples) { double d = m.DistanceTo(ln.ClosestPoint(m, true)); if (d > dev) dev = d; }
                    if (dev <= tol) return new SpanFit { Segs = new Curve[] { new LineCurve(ln) }, Arcs = new Arc[] { Arc.Unset }, Radii = new double[] { 0 }, Dev = dev, Break = RhinoMath.ToDegrees(Math.Max(Vector3d.VectorAngle(chord, t0), Vector3d.VectorAngle(chord, t1))) };
                }
            }

            // A single arc leaves p0 along t0 and passes through p1; it is tried only when the
            // tangent is neither along nor against the chord. It must arrive within the G1 angle
            // of t1, respect Rmin unless enforcement is off, be at most 3.5 times the span length,
            // and keep every sample within tol.
            if (ArcIsWellConditioned(t0, p1 - p0))
            {
                var arc = new Arc(p0, t0, p1);
                if (arc.IsValid && arc.Radius > RhinoMath.ZeroTolerance && !double.IsInfinity(arc.Radius))
                {
                    double e1 = Vector3d.VectorAngle(ArcEndTangent(arc), t1);
                    bool rm = !ctx.EnforceRMin || ctx.RMin <= 0 || arc.Radius >= ctx.RMin - 1e-9;
                    if (e1 <= ctx.G1 && rm && arc.Length <= spanLen * 3.5)
                    {
                        double dev = MaxDistance(new ArcProbe(arc), samples);
                        if (dev <= tol) return new SpanFit { Segs = new Curve[] { new ArcCurve(arc) }, Arcs = new Arc[] { arc }, Radii = new double[] { arc.Radius }, Dev = dev, Break = RhinoMath.ToDegrees(e1) };
                    }
                }
            }

            // A biarc with equal tangent lengths (rho 1) is tried first. A second biarc, whose
            // joint is a point found on the target, replaces it only with a strictly lower
            // deviation, because its tolerance is tightened to the first one's deviation.
            body = FitBiarcRho(p0, t0, p1, t1, 1.0, spanLen, samples, ctx, tol);
            if (piece != null
                && FindJointParam(piece, ta, tb, p0, t0, p1, t1, sampleParams, samples, out double tJ))
            {
                var joint = FitBiarcJoint(p0, t0, piece.PointAt(tJ), p1, t1, spanLen, samples, ctx, body != null ? Math.Min(tol, body.Dev) : tol);
                if (joint != null && (body == null || joint.Dev < body.Dev)) body = joint;
            }
            // A found biarc goes through TryMergeCocircular, which may turn it into one arc or one
            // line.
            if (body != null) return TryMergeCocircular(body, p0, t0, p1);

            // Without lineFallback, a span with no arc fit fails with null. With it, the chord is
            // returned with its true sample deviation, however large.
            if (!lineFallback) return null;
            if (p0.DistanceTo(p1) <= RhinoMath.ZeroTolerance) return null;
            var seg = new Line(p0, p1);
            double max = 0;
            foreach (var m in samples) { double d = m.DistanceTo(seg.ClosestPoint(m, true)); if (d > max) max = d; }
            var tangent = p1 - p0; tangent.Unitize();
            return new SpanFit { Segs = new Curve[] { new LineCurve(seg) }, Arcs = new Arc[] { Arc.Unset }, Radii = new double[] { 0 },
                                 Dev = max, Break = RhinoMath.ToDegrees(Math.Max(Vector3d.VectorAngle(tangent, t0), Vector3d.VectorAngle(tangent, t1))) };
        }

        /// <summary>
        /// Biarc from (p0, t0) to (p1, t1) with the given ratio rho of the two tangent lengths.
        /// </summary>
        private static SpanFit FitBiarcRho(Point3d p0, Vector3d t0, Point3d p1, Vector3d t1, double rho, double spanLen,
                                           List<Point3d> samples, Ctx ctx, double tol)
        {
            // Builds the joint point and joint tangent, then makes each half an arc, or a line
            // when its tangent runs along its chord.
            if (!BuildBiarc(p0, t0, p1, t1, rho, out var joint, out var tA))
                return null;
            var s0 = MakeSegment(p0, t0, joint, out var r0, out var a0);
            var s1 = MakeSegment(joint, tA, p1, out var r1, out var a1);
            if (s0 == null || s1 == null) return null;
            return EvaluateBiarc(s0, s1, a0, a1, r0, r1, joint, p0, p1, spanLen, samples, ctx, tol, 0);
        }

        /// <summary>
        /// Biarc from (p0, t0) to (p1, t1) through a given joint point; rejected when the two arcs do
        /// not meet tangentially.
        /// </summary>
        private static SpanFit FitBiarcJoint(Point3d p0, Vector3d t0, Point3d joint, Point3d p1, Vector3d t1,
                                             double spanLen, List<Point3d> samples, Ctx ctx, double tol)
        {
            // The joint lies on the target, so the first arc is fixed by p0, t0 and the joint, and
            // the second by p1, t1 and the joint. The pair is kept only when the arcs meet with a
            // tangent break of at most 1e-5 radians.
            if (!BuildJointBiarc(p0, t0, joint, p1, t1, out var s0, out var s1, out var a0, out var a1,
                                 out double r0, out double r1, out double breakRad))
                return null;
            if (breakRad > 1e-05) return null;   // real tangent kink
            return EvaluateBiarc(s0, s1, a0, a1, r0, r1, joint, p0, p1, spanLen, samples, ctx, tol, RhinoMath.ToDegrees(breakRad));
        }

        /// <summary>
        /// Check a two-segment candidate for length, radius bound and deviation from the samples.
        /// </summary>
        private static SpanFit EvaluateBiarc(Curve s0, Curve s1, Arc a0, Arc a1, double r0, double r1,
                                             Point3d joint,
                                             Point3d p0, Point3d p1, double spanLen,
                                             List<Point3d> samples, Ctx ctx, double tol,
                                             double breakDeg)
        {
            // The total length must lie between 0.25 and 3.5 times the span length. Rmin is
            // enforced only when the context enforces it and the tolerance is bounded, so
            // unbounded polish and relaxed calls may return arcs tighter than Rmin.
            double arcLen = s0.GetLength() + s1.GetLength();
            if (arcLen > spanLen * 3.5 || arcLen < spanLen * 0.25) return null;
            if (ctx.EnforceRMin && ctx.RMin > 0 && tol != double.MaxValue &&
                ((r0 > 0 && r0 < ctx.RMin - 1e-9) || (r1 > 0 && r1 < ctx.RMin - 1e-9)))
                return null;
            var arm1 = r0 > 0 ? new ArcProbe(a0) : ArcProbe.FromLine(p0, joint);
            var arm2 = r1 > 0 ? new ArcProbe(a1) : ArcProbe.FromLine(joint, p1);
            double dev = 0;
            // Each sample is measured to the nearer half, and the loop exits as soon as one sample
            // exceeds tol.
            foreach (var m in samples)
            {
                double d = Math.Min(arm1.Distance(m), arm2.Distance(m));
                if (d > dev) dev = d;
                if (dev > tol) return null;
            }
            return new SpanFit { Segs = new[] { s0, s1 }, Arcs = new[] { a0, a1 },
                                 Radii = new[] { r0, r1 }, Dev = dev, Break = breakDeg };
        }

        /// <summary>
        /// Search rho for the biarc with the lowest penalty: a coarse scan of log(rho), then a
        /// golden-section refinement. Returns null unless the best fit is within tolerance.
        /// </summary>
        private static SpanFit PolishBiarc(Curve piece, double[] ps, Point3d[] P, Vector3d[] T, Point3d[] Pm,
                                           int i, int j, double step, Ctx ctx)
        {
            // Searches the ratio rho of the biarc's tangent lengths in log space over [1/6, 6],
            // scoring each candidate by Penalty with no tolerance bound.
            var samples = CollectSamples(piece, ps, P, Pm, i, j, out _);
            double spanLen = (j - i) * step;
            var p0 = P[i]; var p1 = P[j]; var t0 = T[i]; var t1 = T[j];

            double bestScore = double.MaxValue;
            SpanFit best = null;
            // Score evaluates one log-rho value and records any candidate better than all seen so
            // far, so best is the minimum over both the scan and the refinement, not only the
            // final bracket.
            double Score(double t)
            {
                var cand = FitBiarcRho(p0, t0, p1, t1, Math.Exp(t), spanLen, samples, ctx, double.MaxValue);
                if (cand == null) return double.MaxValue;
                double sc = Penalty(cand, ctx);
                if (sc < bestScore) { bestScore = sc; best = cand; }
                return sc;
            }

            const double lo = 0.16666666666666666, hi = 6.0;
            double gm = Math.Log(lo), gm2 = Math.Log(hi);
            double gb = 0;
            // A coarse scan of 14 evenly spaced log-rho values, with step ln 36 / 13 ≈ 0.276,
            // keeps the best one as gb.
            for (int k = 0; k <= 13; k++)
            {
                double g = gm + (gm2 - gm) * k / 13.0;
                var cand = FitBiarcRho(p0, t0, p1, t1, Math.Exp(g), spanLen, samples, ctx, double.MaxValue);
                if (cand == null) continue;
                double sc = Penalty(cand, ctx);
                if (sc < bestScore) { bestScore = sc; best = cand; gb = g; }
            }
            if (best == null) return null;

            double delta = (gm2 - gm) / 13.0;
            // Golden-section search over [gb - delta, gb + delta], for up to 14 steps while the
            // bracket is wider than 1e-4; each step shrinks the bracket by a factor of 0.618.
            double a = gb - delta, b = gb + delta;
            const double invphi = 0.6180339887498949;
            double c = b - invphi * (b - a);
            double d = a + invphi * (b - a);
            double fc = Score(c), fd = Score(d);
            for (int k = 0; k < 14 && b - a > 1e-4; k++)
            {
                if (fc < fd) { b = d; d = c; fd = fc; c = b - invphi * (b - a); fc = Score(c); }
                else         { a = c; c = d; fc = fd; d = a + invphi * (b - a); fd = Score(d); }
            }
            // The search ran without a tolerance bound, so the result is returned only when its
            // sample deviation is within Tol.
            if (!(best.Dev <= ctx.Tol)) return null;
            return best;
        }

        #region biarc constructors

        /// <summary>
        /// Two-arc G1 Hermite construction. The first arc leaves p0 along t0; the second arrives at p1
        /// along t1. rho is the ratio of the two tangent lengths.
        /// </summary>
        private static bool BuildBiarc(Point3d p0, Vector3d t0, Point3d p1, Vector3d t1, double rho, out Point3d joint, out Vector3d tangentAtJoint)
        {
            // Let E1 = p0 + r·t0 and E2 = p1 - h·t1, with r = rho·h. Requiring |E2 - E1| = r + h
            // gives the quadratic kA·h² + kB·h + |d|² = 0 with the coefficients below. The joint
            // is then the point at distance r from E1 along E1→E2, so each arc has two tangent
            // legs of equal length and the arcs meet tangentially.
            joint = Point3d.Unset; tangentAtJoint = Vector3d.Unset;
            if (rho <= 0 || double.IsNaN(rho) || double.IsInfinity(rho)) return false;

            var d = p1 - p0;
            double k2 = d.SquareLength;
            if (k2 <= 1e-24) return false;

            double ctp = t0 * t1;
            double stp = d * t0;
            double ctd = d * t1;

            double kA = -2 * rho * (1 - ctp);
            double kB = -2 * (rho * stp + ctd);
            double h;
            // Parallel equal tangents (t0·t1 = 1) make kA vanish, leaving the linear equation h =
            // -|d|²/kB.
            if (Math.Abs(kA) <= 1e-14 * Math.Max(1.0, k2))
            {
                if (Math.Abs(kB) <= 1e-18) return false;
                h = -k2 / kB;
            }
            else
            {
                double disc = kB * kB - 4 * kA * k2;
                if (disc < 0) return false;
                double sq = Math.Sqrt(disc);
                double h1 = (-kB + sq) / (2 * kA);
                double h2 = (-kB - sq) / (2 * kA);
                // The smallest positive root gives the shorter tangent legs. NaN, when no root is
                // positive, fails the check below.
                h = SmallestPositive(h1, h2);
            }
            if (!(h > 1e-12) || double.IsNaN(h) || double.IsInfinity(h)) return false;
            double r = rho * h;
            if (!(r > 1e-12)) return false;

            var E1 = p0 + r * t0;
            var E2 = p1 - h * t1;
            double H = r + h;
            // The weighted point (h·E1 + r·E2)/(r + h) lies at distance r from E1 and h from E2,
            // matching the leg lengths from p0 and p1.
            joint = new Point3d(
                (h * E1.X + r * E2.X) / H,
                (h * E1.Y + r * E2.Y) / H,
                (h * E1.Z + r * E2.Z) / H);
            tangentAtJoint = E2 - E1;
            if (!tangentAtJoint.Unitize()) return false;
            return true;
        }

        /// <summary>
        /// Center of the circle used to locate the biarc joint, from the chord p0→p1 and the segment
        /// between p0 + t0 and p1 + t1.
        /// </summary>
        private static bool JointCircleCenter(Point3d p0, Vector3d t0, Point3d p1, Vector3d t1, out Point3d center)
        {
            // The center is sought in the plane through p0 spanned by the chord direction u and
            // the part n of ic perpendicular to it. It must lie on the chord's bisector plane and
            // on the plane through the midpoint of e1 and e2 perpendicular to ic. The 2×2 system
            // in s along u and t along n is solved by Cramer's rule, and a near-zero determinant
            // returns false.
            center = Point3d.Unset;
            var e1 = p0 + t0; var e2 = p1 + t1;
            var chordO = p1 - p0;
            var ic = e2 - e1;
            if (chordO.SquareLength <= 1e-24 || ic.SquareLength <= 1e-24)
                return false;
            var u = chordO; if (!u.Unitize()) return false;
            var n = ic - ic * u * u;
            if (!n.Unitize()) return false;

            var mO = p0 + 0.5 * chordO;
            var m2 = e1 + 0.5 * ic;
            double uo = chordO * u, un = chordO * n, iu = ic * u, ic2 = ic * n;
            double det = uo * ic2 - un * iu;
            if (Math.Abs(det) <= 1e-14) return false;
            double rhs1 = (mO - p0) * chordO;
            double rhs2 = (m2 - p0) * ic;
            double s = (rhs1 * ic2 - un * rhs2) / det;
            double t = (uo * rhs2 - rhs1 * iu) / det;
            center = p0 + s * u + t * n;
            return center.IsValid;
        }

        /// <summary>
        /// Parameter on the target where it crosses the joint circle (or the chord plane when there is
        /// no circle): the middle sign change among the samples, refined by bisection.
        /// </summary>
        private static bool FindJointParam(Curve piece, double ta, double tb,
                                           Point3d p0, Vector3d t0, Point3d p1, Vector3d t1,
                                           List<double> sparams, List<Point3d> samples,
                                           out double tJoint)
        {
            // sideFn is positive outside the joint circle and negative inside it (squared distance
            // minus squared radius). Without a circle it is the signed distance along n, the
            // direction in the chord–t0 plane perpendicular to the chord.
            tJoint = double.NaN;
            if (sparams == null || sparams.Count < 3) return false;

            double slen;
            Func<Point3d, double> sideFn;
            if (JointCircleCenter(p0, t0, p1, t1, out var cc))
            {
                double rr = (p0 - cc).SquareLength;
                if (rr <= 1e-24) return false;
                sideFn = q => (q - cc).SquareLength - rr;
                slen = rr;
            }
            else
            {
                var chord = p1 - p0;
                if (!chord.Unitize()) return false;
                var n = Vector3d.CrossProduct(Vector3d.CrossProduct(chord, t0), chord);
                if (!n.Unitize()) return false;
                sideFn = q => (q - p0) * n;
                slen = p0.DistanceTo(p1);
                if (slen <= RhinoMath.ZeroTolerance) return false;
            }

            int m = samples.Count;
            var values = new double[m];
            double peak = 0.0;
            for (int k = 0; k < m; k++) { values[k] = sideFn(samples[k]); peak = Math.Max(peak, Math.Abs(values[k])); }
            // When every sample lies on the boundary within a relative margin of 1e-12, the
            // midpoint parameter is used.
            if (peak <= 1e-12 * slen)
                { tJoint = 0.5 * (ta + tb); return true; }

            var candidates = new List<int>();
            for (int k = 0; k + 1 < m; k++)
                if (values[k] * values[k + 1] < 0) candidates.Add(k);
            if (candidates.Count == 0) return false;
            // Among several crossings, the middle one is bisected, at most RefineSamples (24)
            // times or until the bracket is under 1e-13. The joint must fall strictly inside (ta,
            // tb).
            int pick = candidates[candidates.Count / 2];
            double low = sparams[pick], high = sparams[pick + 1];
            double lowVal = values[pick];
            for (int k = 0; k < RefineSamples && high - low > 1e-13; k++)
            {
                double mid = 0.5 * (low + high);
                double v = sideFn(piece.PointAt(mid));
                if (lowVal * v <= 0.0) high = mid; else { low = mid; lowVal = v; }
            }
            tJoint = 0.5 * (low + high);
            return tJoint > ta && tJoint < tb;
        }

        /// <summary>Biarc through a given joint: s0 leaves p0 along t0; s1 arrives at p1 along t1.
        /// <paramref name="breakRad"/> is the tangent break at the joint.
        /// </summary>
        private static bool BuildJointBiarc(Point3d p0, Vector3d t0, Point3d joint, Point3d p1, Vector3d t1,
                                            out Curve s0, out Curve s1, out Arc a0, out Arc a1,
                                            out double r0, out double r1, out double breakRad)
        {
            // breakRad starts at π, so after a false return it reads as a full reversal.
            s0 = s1 = null; a0 = a1 = Arc.Unset; r0 = r1 = 0; breakRad = Math.PI;
            if (p0.DistanceTo(joint) <= RhinoMath.ZeroTolerance) return false;
            if (joint.DistanceTo(p1) <= RhinoMath.ZeroTolerance) return false;

            s0 = MakeSegment(p0, t0, joint, out r0, out a0);
            if (s0 == null) return false;

            // Build the second arc backwards from p1, then take its tangent at the joint.
            if (MakeSegment(p1, -t1, joint, out double rBack, out Arc aBack) == null) return false;
            Vector3d entry;
            if (rBack > 0)
            {
                // Reversing the back-built arc's end tangent gives the forward direction at the
                // joint. Building s1 forward from that direction traces the same circle, so s1
                // arrives at p1 along t1.
                entry = -ArcEndTangent(aBack);
            }
            else
            {
                entry = p1 - joint;
                if (!entry.Unitize()) return false;
            }
            s1 = MakeSegment(joint, entry, p1, out r1, out a1);
            if (s1 == null) return false;

            Vector3d exit;
            if (r0 > 0)
            {
                exit = ArcEndTangent(a0);
            }
            else
            {
                exit = joint - p0;
                if (!exit.Unitize()) return false;
            }
            // The break is the angle between the first half's exit tangent and the second half's
            // entry tangent at the joint.
            breakRad = Vector3d.VectorAngle(exit, entry);
            return true;
        }

        /// <summary>
        /// Merge two arcs on the same circle into one arc, or two collinear lines into one line.
        /// </summary>
        private static SpanFit TryMergeCocircular(SpanFit body, Point3d p0, Vector3d t0, Point3d p1)
        {
            // Two arcs merge when their radii and centers agree within 1e-7 relative to max(r, 1).
            // The single arc from p0 along t0 to p1 must then match the radius within 1e-6 and the
            // total length within 1e-6 relative; otherwise the biarc is kept. The merged arc keeps
            // the biarc's deviation.
            if (body == null || body.Count != 2) return body;
            double r1 = body.Radii[0], r2 = body.Radii[1];

            if (r1 > 0d && r2 > 0d)
            {
                double scale = Math.Max(r1, 1.0);
                if (Math.Abs(r1 - r2) > 1e-7 * scale) return body;
                var c1 = body.Arcs[0].Center; var c2 = body.Arcs[1].Center;
                if (c1.DistanceTo(c2) > 1e-7 * scale) return body;

                var merged = new Arc(p0, t0, p1);
                if (!merged.IsValid || merged.Radius <= RhinoMath.ZeroTolerance) return body;
                if (Math.Abs(merged.Radius - r1) > 1e-6 * scale) return body;
                double l1 = body.Segs[0].GetLength() + body.Segs[1].GetLength();
                if (Math.Abs(merged.Length - l1) > 1e-6 * Math.Max(l1, 1.0)) return body;
                return new SpanFit {
                    Segs = new Curve[] { new ArcCurve(merged) },
                    Arcs = new Arc[] { merged }, Radii = new double[] { merged.Radius },
                    Dev = body.Dev, Break = 0.0 };
            }

            // Two lines whose directions differ by at most 1e-9 radians become the single chord
            // p0→p1.
            if (r1 == 0d && r2 == 0d)
            {
                var d1 = body.Segs[0].PointAtEnd - body.Segs[0].PointAtStart;
                var d2 = body.Segs[1].PointAtEnd - body.Segs[1].PointAtStart;
                if (d1.Unitize() && d2.Unitize() && Vector3d.VectorAngle(d1, d2) <= 1e-9)
                {
                    return new SpanFit { Segs = new Curve[] { new LineCurve(p0, p1) },
                                 Arcs = new Arc[] { Arc.Unset }, Radii = new double[] { 0 }, Dev = body.Dev, Break = body.Break };
                }
            }
            return body;
        }

        /// <summary>Smallest positive root; NaN if neither is positive.</summary>
        private static double SmallestPositive(double a, double b)
        {
            // Roots at or below 1e-12 count as not positive.
            bool a_pos = a > 1e-12, b_pos = b > 1e-12;
            if (a_pos && b_pos) return Math.Min(a, b);
            if (a_pos) return a;
            if (b_pos) return b;
            return double.NaN;
        }

        /// <summary>
        /// True when a single arc from tangent <paramref name="t"/> along <paramref name="chord"/> is
        /// neither nearly straight nor nearly reversed.
        /// </summary>
        private static bool ArcIsWellConditioned(Vector3d t, Vector3d chord)
        {
            // The angle between t and the chord must lie strictly between NearStraightRad (5e-8)
            // and π - 1e-6. The arc radius is chord/(2·sin θ), which grows without bound as θ
            // nears either limit.
            if (!t.IsValid || !chord.IsValid || t.IsTiny() || chord.IsTiny()) return false;
            double s2 = Vector3d.VectorAngle(t, chord);
            return s2 > NearStraightRad && s2 < Math.PI - 1e-6;
        }

        /// <summary>
        /// Arc from (a, t) to b; a straight line when the tangent runs along the chord; null when the
        /// tangent points back along the chord.
        /// </summary>
        private static Curve MakeSegment(Point3d a, Vector3d t, Point3d b, out double radius, out Arc arc)
        {
            // Near 0 a line is returned and near π null. An unusable tangent gives θ = 0 and so a
            // line. An arc that fails its validity checks also falls back to the line.
            arc = Arc.Unset; radius = 0;
            var chord = b - a;
            if (chord.Length <= RhinoMath.ZeroTolerance) return null;
            double h = t.IsValid && !t.IsTiny() ? Vector3d.VectorAngle(t, chord) : 0;
            if (h >= Math.PI - 1e-6) return null;       // tangent reversed — unbounded arc
            if (h > NearStraightRad)
            {
                var C = new Arc(a, t, b);
                if (C.IsValid && C.Radius > RhinoMath.ZeroTolerance && !double.IsNaN(C.Radius) && !double.IsInfinity(C.Radius) && C.Length > RhinoMath.ZeroTolerance)
                {
                    arc = C; radius = C.Radius;
                    return new ArcCurve(C);
                }
            }
            return new LineCurve(a, b);
        }

        /// <summary>Unit tangent at the end of an arc.</summary>
        private static Vector3d ArcEndTangent(Arc arc)
        {
            // The derivative of the circle point at angle a in the arc plane is -sin a·X + cos
            // a·Y. It is taken at the domain end T1, with the sign flipped when the angle domain
            // decreases.
            var plane = arc.Plane;
            var domain = arc.AngleDomain;
            double angle = domain.T1;
            Vector3d ei = (domain.Length >= 0 ? 1 : -1) * (-Math.Sin(angle) * plane.XAxis + Math.Cos(angle) * plane.YAxis);
            ei.Unitize();
            return ei;
        }

        #endregion

        #region samples

        /// <summary>Samples of the target inside span [i, j]: inner grid points and cell midpoints,
        /// densified when there are fewer than 17.</summary>
        private static List<Point3d> CollectSamples(Curve piece, double[] ps, Point3d[] P, Point3d[] Pm, int i, int j, out List<double> sampleParams)
        {
            // Collects inner grid points and every cell midpoint of span [i, j] in parameter
            // order: j - i midpoints and j - i - 1 grid points, for example 19 samples for 10
            // cells. A span of up to 8 cells gives fewer than 17, so 19 evenly spaced parameters
            // are added and both lists are sorted together.
            var ss = new List<Point3d>((j - i) * 2 + RefineSamples);
            sampleParams = new List<double>(ss.Capacity);
            for (int k = i; k < j; k++)
            {
                if (k > i) { ss.Add(P[k]); sampleParams.Add(ps[k]); }
                ss.Add(Pm[k]);
                sampleParams.Add(0.5 * (ps[k] + ps[k + 1]));
            }
            if (ss.Count < 17)
            {
                double first = ps[i], last = ps[j];
                for (int k = 1; k < 20; k++)
                {
                    double ev = first + (last - first) * k / 20.0;
                    ss.Add(piece.PointAt(ev));
                    sampleParams.Add(ev);
                }
                SortByParam(sampleParams, ss);
            }
            return ss;
        }

        /// <summary>Sort two parallel lists by key.</summary>
        private static void SortByParam(List<double> keys, List<Point3d> values)
        {
            // Sorts an index array by key using a copy of the keys, then writes keys and values
            // back from copies so the two lists stay paired.
            var order = new int[keys.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            var k2 = keys.ToArray();
            Array.Sort(order, (a, v) => k2[a].CompareTo(k2[v]));
            var v2 = values.ToArray();
            for (int i = 0; i < order.Length; i++)
            {
                keys[i] = k2[order[i]]; values[i] = v2[order[i]];
            }
        }

        /// <summary>Largest distance of the samples from the probe.</summary>
        private static double MaxDistance(ArcProbe probe, List<Point3d> samples)
        {
            // Returns zero for an empty sample list.
            double top = 0;
            foreach (var m in samples)
            {
                double d = probe.Distance(m);
                if (d > top) top = d;
            }
            return top;
        }

        #endregion

        #region result

        /// <summary>Build the chain curve, stations and joint statistics of a finished trial.</summary>
        private static void Complete(Curve source, ArcChainResult res, double docTol)
        {
            // The maximum deviation is taken over all recorded span deviations. A trial with no
            // segments gets only that, with no chain, stations or break statistic.
            double maxDev = 0;
            foreach (double d in res.Deviations)
                if (d > maxDev) maxDev = d;
            res.MaxDeviation = maxDev;
            if (res.Segments.Count == 0) return;

            // Stations are the chain's start point plus the end of each segment, one more than the
            // segment count.
            res.Stations.Add(res.Segments[0].PointAtStart);
            foreach (var seg in res.Segments) res.Stations.Add(seg.PointAtEnd);

            if (res.Segments.Count == 1)
            {
                res.Chain = res.Segments[0].DuplicateCurve();
            }
            else
            {
                // Copies of the segments are appended to a PolyCurve. If any append fails or the
                // segment count differs, JoinCurves with max(docTol, 1e-6) is used instead and
                // only its first curve is kept.
                var poly = new PolyCurve();
                bool ok = true;
                foreach (var seg in res.Segments)
                {
                    if (!poly.Append(seg.DuplicateCurve())) { ok = false; break; }
                }
                if (ok && poly.SegmentCount == res.Segments.Count)
                {
                    res.Chain = poly;
                }
                else
                {
                    var joined = Curve.JoinCurves(res.Segments, Math.Max(docTol, 1e-06));
                    res.Chain = joined != null && joined.Length != 0 ? joined[0] : null;
                    if (res.Chain == null)
                        res.Warnings.Add("Không ghép được chuỗi thành một curve duy nhất.");
                }
            }
            // A closed source gets a closed chain, via MakeClosed with the same tolerance.
            if (source.IsClosed && res.Chain != null && !res.Chain.IsClosed)
                res.Chain.MakeClosed(Math.Max(docTol, 1e-06));

            // Finds the largest angle between consecutive segment tangents, skipping joints
            // recorded as kinks. For a closed source, the wrap-around joint from the last segment
            // to the first is included unless index 0 is a kink joint.
            double maxBreak = 0;
            for (int k = 1; k < res.Segments.Count; k++)
                if (!res.KinkJoints.Contains(k))
                    maxBreak = Math.Max(maxBreak, JointBreak(res.Segments[k - 1], res.Segments[k]));
            if (source.IsClosed && res.Segments.Count > 1 && !res.KinkJoints.Contains(0))
                maxBreak = Math.Max(maxBreak, JointBreak(res.Segments[res.Segments.Count - 1], res.Segments[0]));
            res.MaxTangentBreakDeg = RhinoMath.ToDegrees(maxBreak);
        }

        private static double JointBreak(Curve a, Curve b)
        {
            var ta = a.TangentAtEnd;
            var tb = b.TangentAtStart;
            // The break counts as zero when either tangent cannot be unitized.
            if (!ta.Unitize() || !tb.Unitize()) return 0;
            return Vector3d.VectorAngle(ta, tb);
        }

        private static string BuildReport(ArcChainResult r, ArcChainOptions opt)
        {
            // Builds a multi-line report in the invariant culture: mode, segment counts, deviation
            // against tolerance, largest tangent break, used settings with automatic ones marked,
            // and curve facts, followed by flags and warnings. TrimEnd drops the trailing newline.
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("── CURVE → TANGENT ARCCHAIN ──");
            sb.AppendLine($"Chế độ            : {ModeName(r.UsedMode)}");
            sb.AppendLine($"Phần tử           : {r.Segments.Count}  ({r.ArcCount} cung, {r.LineCount} đoạn thẳng)");
            sb.AppendLine($"Độ lệch lớn nhất  : {r.MaxDeviation.ToString("G4", ci)}  / dung sai {r.UsedTolerance.ToString("G4", ci)}");
            sb.AppendLine($"Gãy tiếp tuyến max: {r.MaxTangentBreakDeg.ToString("G3", ci)}°  (0 = G1 tuyệt đối)");
            sb.AppendLine();
            sb.AppendLine("Thông số đã dùng (sao vào slider để tinh chỉnh):");
            sb.AppendLine($"  Tol   = {r.UsedTolerance.ToString("G6", ci)}{(opt.Tolerance > 0 ? "" : "   (tự động)")}");
            sb.AppendLine($"  Rmin  = {(r.UsedMinRadius > 0 ? r.UsedMinRadius.ToString("G6", ci) : "0 (không ràng buộc)")}");
            sb.AppendLine($"  Rmax  = {r.UsedMaxRadius.ToString("G6", ci)}{(opt.MaxRadius > 0 ? "" : "   (tự động)")}");
            sb.AppendLine($"  Angle = {r.UsedG1AngleDeg.ToString("G4", ci)}°");
            sb.AppendLine();
            sb.AppendLine("Curve gốc:");
            sb.AppendLine($"  Chiều dài            : {r.CurveLength.ToString("G6", ci)}");
            sb.AppendLine($"  R cong nhỏ nhất đo   : {(double.IsInfinity(r.CurveMinRadius) ? "∞ (thẳng)" : r.CurveMinRadius.ToString("G6", ci))}");
            sb.AppendLine($"  Điểm gãy / điểm uốn  : {r.KinkCount} / {r.InflectionCount}");
            if (r.BudgetRelaxed)
                sb.AppendLine($"\n! Đã nới dung sai lên {r.UsedTolerance.ToString("G4", ci)}: dung sai nhập cần quá {opt.SegmentBudget} phần tử.");
            if (r.ToleranceRelaxed)
                sb.AppendLine($"\n! Đã nới dung sai lên {r.UsedTolerance.ToString("G4", ci)} để đạt trần số cung.");
            if (r.OverToleranceSpans > 0)
                sb.AppendLine($"\n! {r.OverToleranceSpans} nhịp không đạt dung sai dù đã chia hết cỡ " +
                              "— chỗ đó curve có điểm gãy trá hình hoặc độ cong vọt đột ngột.");
            if (r.BelowMinRadiusCount > 0)
                sb.AppendLine($"\n! {r.BelowMinRadiusCount} cung có R < Rmin — curve gốc cong hơn Rmin, không thể khắc phục bằng chia nhỏ.");
            if (r.AboveMaxRadiusCount > 0)
                sb.AppendLine($"\n! {r.AboveMaxRadiusCount} cung phẳng hơn Rmax (gần như thẳng).");
            foreach (var w in r.Warnings) sb.AppendLine("! " + w);
            return sb.ToString().TrimEnd();
        }

        private static string ModeName(ArcChainMode m)
        {
            // Fast and OptimalPolish have their own labels; every other mode value falls to the
            // default label.
            switch (m)
            {
                case ArcChainMode.Fast:
                    return "0 · Fast (tham lam)";
                case ArcChainMode.OptimalPolish:
                    return "2 · Optimal + Polish";
                default:
                    return "1 · Optimal (quy hoạch động)";
            }
        }

        #endregion

        #region types

        /// <summary>A continuous piece of the input curve.</summary>
        private sealed class Piece
        {
            public Curve Curve;
            /// <summary>
            /// StartsAtKink tells TrySolve to record the index of the piece's first segment in
            /// KinkJoints.
            /// </summary>
            public bool StartsAtKink;
        }

        /// <summary>Settings of one fitting trial.</summary>
        private sealed class Ctx
        {
            public double Tol;
            public double RMin;
            public double RMax;
            /// <summary>
            /// G1 is the joint angle limit in radians.
            /// </summary>
            public double G1;
            public ArcChainMode Mode;
            public bool AllowLines;
            /// <summary>
            /// A soft tier exists only while Rmin is positive and enforced; the soft copy itself
            /// has none.
            /// </summary>
            public bool HasSoftTier => EnforceRMin && RMin > 0;

            /// <summary>Same settings with the minimum radius not enforced; shares the work counter.</summary>
            public Ctx Soft()
            {
                // Work is copied by reference, so refine steps taken with the soft copy count
                // against the same WorkBudget.
                return new Ctx
                {
                    Tol = Tol, RMin = RMin, RMax = RMax, G1 = G1, Mode = Mode, AllowLines = AllowLines,
                    EnforceRMin = false, SegmentBudget = SegmentBudget, WorkBudget = WorkBudget, Work = Work,
                };
            }

            public bool EnforceRMin = true;
            public int SegmentBudget = 20000;
            /// <summary>
            /// These are defaults only; TrySolve sets both budgets from the option.
            /// </summary>
            public int WorkBudget = 160000;
            public Counter Work = new Counter();
        }

        /// <summary>Shared count of refine steps within one trial.</summary>
        private sealed class Counter { public int Value; }

        /// <summary>
        /// Thrown out of the fitting loop the moment a trial exceeds its budget. This is NOT truncation:
        /// abort, and let the caller retry with a looser tolerance.
        /// </summary>
        private sealed class BudgetExceededException : Exception { }

        /// <summary>A fitted run of segments for one span, with its deviation from the target.</summary>
        private sealed class SpanFit
        {
            public Curve[] Segs;
            public Arc[] Arcs;             // Unset for straight lines
            public double[] Radii;         // 0 for a straight line
            /// <summary>
            /// Dev is the sample-based deviation at fit time; before emission, WithDev replaces it
            /// with the certified value.
            /// </summary>
            public double Dev;
            public double Break;
            public bool Soft;              // violates the curvature bound — only valid as a relaxed fit
            public bool Over;              // over the tolerance — only valid as a relaxed fit
            public int Count => Segs.Length;
            /// <summary>
            /// Returns a copy with a new deviation; the segment, arc and radius arrays are shared,
            /// not copied.
            /// </summary>
            public SpanFit WithDev(double dev)
            {
                return new SpanFit { Segs = Segs, Arcs = Arcs, Radii = Radii, Dev = dev, Break = Break, Soft = Soft, Over = Over };
            }
        }

        /// <summary>Accumulated cost of a path of spans.</summary>
        private struct PathCost
        {
            public int Over;
            public int Soft;
            public int Count;
            public double Dev;

            /// <summary>
            /// Returns a new cost with the span's flags, segment count and deviation added; the
            /// receiver is unchanged.
            /// </summary>
            public PathCost Add(SpanFit f)
            {
                return new PathCost
                {
                    Over = Over + (f.Over ? 1 : 0),
                    Soft = Soft + (f.Soft ? 1 : 0),
                    Count = Count + f.Count,
                    Dev = Dev + f.Dev,
                };
            }
        }

        /// <summary>Fast point distance to an arc or a line segment.</summary>
        private readonly struct ArcProbe
        {
            private readonly Point3d _c;
            private readonly Point3d _p0;
            private readonly Point3d _p1;
            private readonly Vector3d _x;
            private readonly Vector3d _y;
            private readonly Vector3d _n;
            private readonly double _r;
            private readonly double _a0;
            private readonly double _sweep;
            private readonly bool _isLine;

            /// <summary>
            /// Stores the arc's plane frame, its radius and its angle interval as a start angle
            /// plus a nonnegative sweep, so Distance works for either orientation of the domain.
            /// </summary>
            public ArcProbe(Arc a)
            {
                var plane = a.Plane;
                _c = plane.Origin;
                _x = plane.XAxis;
                _y = plane.YAxis;
                _n = plane.ZAxis;
                _r = a.Radius;
                var dom = a.AngleDomain;
                _a0 = Math.Min(dom.T0, dom.T1);
                _sweep = Math.Abs(dom.Length);
                _p0 = a.StartPoint;
                _p1 = a.EndPoint;
                _isLine = false;
            }

            private ArcProbe(Point3d p0, Point3d p1, bool line)
            {
                // For a line probe, only the end points and _isLine matter.
                _c = Point3d.Origin;
                _x = Vector3d.XAxis;
                _y = Vector3d.YAxis;
                _n = Vector3d.ZAxis;
                _r = 0;
                _a0 = 0;
                _sweep = 0;
                _p0 = p0;
                _p1 = p1;
                _isLine = line;
            }

            public static ArcProbe FromLine(Point3d p0, Point3d p1) => new ArcProbe(p0, p1, true);

            public double Distance(Point3d q)
            {
                if (_isLine)
                {
                    // The line distance uses the finite segment, clamping to its ends.
                    var ln = new Line(_p0, _p1);
                    return q.DistanceTo(ln.ClosestPoint(q, true));
                }
                var v = q - _c;
                double x = v * _x;
                double y = v * _y;
                double z = v * _n;
                // The angle in the arc plane is measured from the interval start and wrapped into
                // [0, 2π). Inside the sweep, the distance combines the in-plane radial gap with
                // the offset z from the plane; outside it, the distance is to the nearer end
                // point. Example: radius 5, a point at in-plane radius 6 with z 0 inside the sweep
                // gives distance 1.
                double ang = Math.Atan2(y, x) - _a0;
                while (ang < 0) ang += 2 * Math.PI;
                while (ang >= 2 * Math.PI) ang -= 2 * Math.PI;
                if (ang <= _sweep)
                {
                    double radial = Math.Sqrt(x * x + y * y) - _r;
                    return Math.Sqrt(radial * radial + z * z);
                }
                return Math.Min(q.DistanceTo(_p0), q.DistanceTo(_p1));
            }
        }

        #endregion
    }
}
