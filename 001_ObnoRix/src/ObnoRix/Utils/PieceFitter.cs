using System;
using System.Collections.Generic;
using static ObnoRix.Utils.ImageTraceEngine;

namespace ObnoRix.Utils;

/// <summary>
/// Fits a cubic B-spline, open or periodic, to an ordered polyline within a geometric tolerance.
/// Knots are added where the fit misses the tolerance, then removed, redistributed and slid
/// while the fit stays within it. The module is deterministic: the same input always
/// reproduces the same fit.
/// </summary>
internal sealed partial class PieceFitter
{
    private readonly TraceVec[] _q;
    private readonly bool _periodic;
    private readonly int _m;
    private readonly double _length;
    private readonly double _tol;
    private readonly double _lambda;
    private readonly double[] _arc;
    private readonly TraceVec? _d0;
    private readonly TraceVec? _d1;

    internal static Action<string> Log;

    public PieceFitter(TraceVec[] q, bool periodic, double tol, double lambda, TraceVec? startDir = null, TraceVec? endDir = null)
    {
        // Direction hints shorter than 1e-12 are dropped rather than normalised, so a zero vector
        // never turns into NaN components.
        _d0 = Unit(startDir);
        _d1 = Unit(endDir);
        _q = q;
        _periodic = periodic;
        _m = q.Length;
        _tol = tol;
        _lambda = lambda;
        _arc = new double[_m];
        // Cumulative chord length; it seeds every fit's parameters, so vertex k starts at the arc
        // length from vertex 0.
        for (int k = 1; k < _m; k++) _arc[k] = _arc[k - 1] + (q[k] - q[k - 1]).Length;
        // A closed curve also counts the chord from the last vertex back to the first, so the
        // period covers the whole loop.
        _length = periodic ? _arc[_m - 1] + (q[0] - q[_m - 1]).Length : _arc[_m - 1];
    }

    private static TraceVec? Unit(TraceVec? v)
        => v == null || v.Value.Length < 1e-12 ? null : (TraceVec?)((1 / v.Value.Length) * v.Value);

    /// <summary>
    /// A periodic cubic has as many control points as spans, and four spans is the fewest the code
    /// accepts for a closed loop.
    /// </summary>
    private int MinSpans => _periodic ? 4 : 1;
    /// <summary>
    /// Caps the number of spans at about one per three vertices (e.g. 31 open vertices allow 10),
    /// and never below MinSpans.
    /// </summary>
    private int MaxSpans => Math.Max(MinSpans, _periodic ? _m / 3 : (_m - 1) / 3);
    /// <summary>
    /// On an open curve the end vertices are left out of projection and measurement, so their
    /// parameters stay at the clamped ends.
    /// </summary>
    private int FirstData => _periodic ? 0 : 1;
    private int LastData => _periodic ? _m - 1 : _m - 2;

    // ---------------------------------------------------------------- Algorithm

    public TraceSpline Run(bool optimize)
    {
        // Closed curves start with four equal spans, open ones with a single span over the whole
        // length.
        double[] init = _periodic
            ? new[] { 0.0, 0.25 * _length, 0.5 * _length, 0.75 * _length, _length }
            : new[] { 0.0, _length };
        Fit best = Solve(init, (double[])_arc.Clone(), 3);
        // Only a fit with control points can be returned at the end, even if it misses the
        // tolerance.
        Fit feasibleBest = best.P != null ? best : null;
        while (!best.Ok(_tol) && best.Knots.S < MaxSpans)
        {
            double[] refined = Refine(best);
            // Refine found nothing to split, so another pass would repeat the same fit.
            if (refined.Length == best.Knots.B.Length) break;
            best = Solve(refined, (double[])_arc.Clone(), 3);
            if (best.P != null) feasibleBest = best;
        }

        if (!best.Ok(_tol))
        {
            // Last resort: evenly spaced spans at the maximum count, kept only if it meets the
            // tolerance or beats the refined fit.
            int n0 = MaxSpans;
            var edges = new double[n0 + 1];
            for (int j = 0; j <= n0; j++) edges[j] = _length * j / n0;
            Fit uni = Solve(edges, (double[])_arc.Clone(), 1);
            if (uni.P != null && (uni.Ok(_tol) || uni.MaxErr < best.MaxErr)) best = uni;
            if (best.P != null) feasibleBest = best;
        }

        if (best.Ok(_tol))
            return Simplify(best, optimize).ToSpline(_tol);
        if (feasibleBest != null) return feasibleBest.ToSpline(_tol);
        // With no solvable fit at all, a straight line between the end vertices is returned with
        // infinite error.
        return TraceSpline.Line(_q[0], _q[_m - 1], double.PositiveInfinity, _tol);
    }

    /// <summary>Split each span that misses the tolerance at its worst point, or at its middle
    /// when that point lies close to the span ends.</summary>
    private double[] Refine(Fit fit)
    {
        SplineKnots k = fit.Knots;
        fit.SpanStats(_q, out double[] spanErr, out double[] worstT);
        var list = new List<double>(k.B);
        // New knots closer than a millionth of the length to an existing one are skipped, so no
        // span collapses to zero width.
        double eps = 1e-6 * _length;

        for (int j = 0; j < k.S; j++)
        {
            if (spanErr[j] <= _tol) continue;
            double a = k.B[j], b = k.B[j + 1], w = b - a;
            double t = worstT[j];
            // Keep the new knot away from the span ends; otherwise split the span in the middle.
            if (double.IsNaN(t) || t < a + 0.15 * w || t > b - 0.15 * w)
                t = 0.5 * (a + b);
            if (t - a > eps && b - t > eps) list.Add(t);
        }

        // Splits are appended after the existing knots, so sorting restores increasing order.
        list.Sort();
        return list.ToArray();
    }

    /// <summary>Remove knots while the fit stays within tolerance. With <paramref name="optimize"/> on,
    /// the knots are also redistributed and slid between removal rounds.</summary>
    private Fit Simplify(Fit fit, bool optimize)
    {
        for (int round = 0; round < (optimize ? 4 : 2); round++)
        {
            bool improved = false;
            foreach (double value in RemovalOrder(fit))
            {
                // Removal stops at the fewest spans allowed, even when more knots would pass.
                if (fit.Knots.S <= MinSpans) break;
                Fit next = TryRemove(fit, value);
                if (next != null) { fit = next; improved = true; }
            }
            if (optimize && Redistribute(ref fit)) improved = true;
            // Sliding is limited to fits of at most 64 spans because every knot tries four
            // candidate fits.
            bool moved = optimize && fit.Knots.S <= 64 && Slide(ref fit);
            // Stop once a round changes nothing, and after the first round also when removal and
            // redistribution gained nothing.
            if ((!improved && !moved) || (!improved && round > 0)) break;
        }
        return fit;
    }

    /// <summary>Interior knots ordered by the larger error of their two neighbouring spans, smallest first.</summary>
    private IEnumerable<double> RemovalOrder(Fit fit)
    {
        SplineKnots k = fit.Knots;
        fit.SpanStats(_q, out double[] spanErr, out double[] _);
        var order = new List<(double Len, double Value)>();
        // On an open curve the first and last breaks are end knots and are never removed; a
        // periodic curve can lose any break before the closing one.
        for (int j = _periodic ? 0 : 1; j <= k.S - 1; j++)
        {
            // Index j - 1 wraps to the last span, so periodic break 0 is scored against the span
            // that closes the loop.
            double a = spanErr[((j - 1) % k.S + k.S) % k.S];
            double b = spanErr[j % k.S];
            order.Add((Math.Max(a, b), k.B[j]));
        }
        order.Sort((x, y) => x.Len.CompareTo(y.Len));
        foreach (var (_, value) in order) yield return value;
    }

    /// <summary>Remove one knot and re-fit around it, falling back to a full solve. If that fit
    /// misses the tolerance, try once more with the knots around the gap spaced evenly.</summary>
    private Fit TryRemove(Fit fit, double value)
    {
        double[] without = Without(fit.Knots.B, value, out int gap, out int removed);
        if (without == null) return null;

        // The local re-fit is tried first; it returns null when its window would cover too much of
        // the curve.
        Fit next = Local(fit, without, removed, 1, 0) ?? Solve(without, fit.T, 2);
        if (next.Ok(_tol)) return next;

        double[] spread = Spread(without, gap);
        if (spread == null) return null;
        next = Local(fit, spread, removed, 1, 2) ?? Solve(spread, fit.T, 2);
        return next.Ok(_tol) ? next : null;
    }

    /// <summary>The knots next to <paramref name="gap"/> spaced evenly between their outer neighbours.</summary>
    private double[] Spread(double[] b, int gap)
    {
        int s = b.Length - 1;
        if (_periodic)
        {
            // Fewer than four spans leave no room for the two respaced knots around the gap.
            if (s < 4) return null;
            double period = b[s] - b[0];
            // Extended knot lookup that shifts by whole periods, so indices around the gap may run
            // past either end.
            double U(int o) { int w = (int)Math.Floor((double)o / s); return b[o - w * s] + w * period; }
            double a = U(gap - 2), c = U(gap + 1);
            var raw = new List<double>(s + 1);
            for (int o = 0; o < s; o++)
            {
                // The two knots on either side of the gap are placed at one and two thirds between
                // their outer neighbours.
                if (Mod(gap - 1, s) == o) raw.Add(a + (c - a) / 3);
                else if (Mod(gap, s) == o) raw.Add(a + 2 * (c - a) / 3);
                else raw.Add(b[o]);
            }
            // Bring every knot into one period starting at the first, then restore the order.
            double origin = raw[0];
            for (int o = 0; o < s; o++)
                raw[o] = origin + ((raw[o] - origin) % period + period) % period;
            raw.Sort();
            // The closing break repeats the first one a period later, as SplineKnots expects.
            raw.Add(raw[0] + period);
            return raw.ToArray();
        }

        // On an open curve the end breaks stay fixed; every break strictly between p and q is
        // spaced evenly.
        int p = Math.Max(0, gap - 2), q = Math.Min(s, gap + 1);
        // With no break between p and q there is nothing to respace.
        if (q - p < 2) return null;
        var result = (double[])b.Clone();
        int n = q - p - 1;
        for (int o = 1; o <= n; o++) result[p + o] = b[p] + (b[q] - b[p]) * o / (n + 1);
        return result;
    }

    private double[] Without(double[] b, double value, out int gap, out int removed)
    {
        int s = b.Length - 1;
        var raw = new List<double>(s + 1);
        gap = -1;
        removed = -1;
        if (_periodic)
        {
            for (int o = 0; o < s; o++)
            {
                // Exact comparison works because the value comes from this same knot array.
                if (b[o] != value) raw.Add(b[o]);
                else
                {
                    gap = raw.Count;
                    removed = o;
                }
            }
            if (gap < 0) return null;
            // Removing the last break before the closing one makes the gap wrap around to index 0.
            if (gap == raw.Count) gap = 0;

            // The closing break is rebuilt from the first remaining break plus the unchanged
            // period.
            raw.Add(raw[0] + (b[s] - b[0]));
        }
        else
        {
            for (int o = 0; o <= s; o++)
            {
                // The end breaks of an open curve are always kept, even when one equals the value.
                if (o == 0 || o == s || b[o] != value) raw.Add(b[o]);
                else
                {
                    gap = raw.Count;
                    removed = o;
                }
            }
            if (gap < 0) return null;
        }
        return raw.ToArray();
    }

    /// <summary>Search for the fewest spans whose curvature-weighted knot placement still fits within
    /// tolerance, and take that fit when one is found.</summary>
    private bool Redistribute(ref Fit fit)
    {
        Fit best = fit, feasible = null;
        // Binary search over span counts below the current one; a feasible count moves the upper
        // bound down.
        int lo = MinSpans, hi = fit.Knots.S - 1;
        while (lo <= hi)
        {
            int s = (lo + hi) / 2;
            Fit passed = null;
            // A closed curve also tries the breaks shifted by half a step, since it has no fixed
            // start.
            foreach (double phase in _periodic ? new[] { 0.0, 0.5 } : new[] { 0.0 })
            {
                double[] breaks = DensityBreaks(best, s, phase);
                if (breaks == null) continue;
                Fit next = Solve(breaks, best.T, 3);
                if (!next.Ok(_tol)) continue;
                if (passed == null || next.MaxErr < passed.MaxErr) passed = next;
            }
            if (passed != null) { feasible = passed; hi = s - 1; } else lo = s + 1;
        }
        if (feasible == null) return false;
        fit = feasible;
        return true;
    }

    /// <summary>Breaks for <paramref name="spans"/> spans placed at equal steps of a density built
    /// from the curve's curvature plus a uniform floor, offset by <paramref name="phase"/> of a step.</summary>
    private double[] DensityBreaks(Fit fit, int spans, double phase)
    {
        SplineKnots k = fit.Knots;
        // The density is sampled at 64 cells per current span.
        int cells = 64 * k.S;
        double origin = k.B[0], length = k.B[k.S] - origin;
        var cum = new double[cells + 1];
        var rate = new double[cells];
        var width = new double[cells];
        double mean = 0;
        for (int c = 0; c < cells; c++)
        {
            double s = origin + (c + 0.5) / cells * length;
            SplineMath.Evaluate(k, fit.P, s, out _, out TraceVec d, out var dd);
            double speed = d.Length;
            // A zero velocity leaves curvature undefined, so redistribution is abandoned for this
            // fit.
            if (speed < 1e-12) return null;
            rate[c] = Math.Abs(d.Cross(dd)) / (speed * speed * speed);
            width[c] = speed * length / cells;
            mean += width[c];
        }
        // The uniform floor is 2π divided by the curve length, the curvature of a circle with that
        // perimeter; it keeps straight stretches from getting no knots.
        double eta = 2 * Math.PI / Math.Max(mean, 1e-9);
        for (int c = 0; c < cells; c++)
            cum[c + 1] = cum[c] + Math.Pow(rate[c] + eta, 0.75) * width[c];
        double total = cum[cells];

        var out_ = new double[spans + 1];
        int step = 0;
        for (int j = 0; j <= spans; j++)
        {
            if (!_periodic && (j == 0 || j == spans))
            {
                out_[j] = j == 0 ? origin : origin + length;
                continue;
            }
            if (_periodic && j == spans)
            {
                out_[j] = out_[0] + length;
                continue;
            }
            double snapped = total * (j + phase) / spans;
            // The targets increase with j, so the cell search keeps moving forward and the whole
            // pass is linear.
            while (step < cells - 1 && cum[step + 1] < snapped)
                step++;
            double span = cum[step + 1] - cum[step];
            double alpha = span > 0 ? (snapped - cum[step]) / span : 0;
            out_[j] = origin + (step + alpha) / cells * length;
        }
        for (int j = 1; j <= spans; j++)
            if (!(out_[j] > out_[j - 1])) return null;
        return out_;
    }

    /// <summary>Move each knot 15% or 30% of the way toward either neighbour and keep the best move
    /// that lowers the error by at least 3%.</summary>
    private bool Slide(ref Fit fit)
    {
        bool pass = false;
        for (int j = _periodic ? 0 : 1; j <= fit.Knots.S - 1; j++)
        {
            double[] b = fit.Knots.B;
            int end = b.Length - 1;
            if (j >= end) break;
            // For periodic break 0 the left neighbour is the last break taken back one period.
            double left = j == 0 ? b[end - 1] - (b[end] - b[0]) : b[j - 1];
            double right = b[j + 1];
            double value = b[j];
            Fit best = fit;
            foreach (double f in new[] { -0.30, -0.15, 0.15, 0.30 })
            {
                double halfway = f < 0 ? value + f * (value - left) : value + f * (right - value);
                var moved = (double[])b.Clone();
                moved[j] = halfway;
                // Moving the first break of a closed curve also moves the closing break so the
                // period stays the same.
                if (_periodic && j == 0) moved[end] = halfway + (b[end] - b[0]);
                Fit candidate = Local(fit, moved, j, 0, 0) ?? Solve(moved, fit.T, 2);
                // Ok(infinity) only checks that the fit is valid; a slide must also lower the
                // error by at least 3%.
                if (candidate.Ok(double.PositiveInfinity) && candidate.MaxErr < best.MaxErr * 0.97) best = candidate;
            }
            if (!ReferenceEquals(best, fit)) { fit = best; pass = true; }
        }
        return pass;
    }

    /// <summary>Full fit on the given breaks: alternate a weighted least-squares solve with projecting
    /// the parameters onto the curve, then measure the result.</summary>
    private Fit Solve(double[] breaks, double[] tInit, int rounds)
    {
        var k = new SplineKnots(breaks, _periodic);
        var t = (double[])tInit.Clone();
        // Parameters are wrapped into the new knot range, because seeds taken from an older fit or
        // from arc length may lie outside it.
        if (_periodic) for (int j = 0; j < _m; j++) t[j] = k.Wrap(t[j]);
        TraceVec[] P = null;
        Metric[] M = null;
        for (int r = 0; r < rounds; r++)
        {
            // The first round passes no metric, so it is plain least squares; later rounds weight
            // each residual with metrics from the previous curve.
            P = LeastSquares(k, t, null, null, null, null, M);
            // A failed least-squares solve gives a fit with infinite error that can never pass Ok.
            if (P == null) return Fit.Invalid(k, t, _m);
            Project(k, P, t, null);
            if (r + 1 < rounds) M = Metrics(k, P, t, null);
        }
        var fit = new Fit(k, P, t, new double[_m], new double[_m]);
        Measure(fit, null);
        return fit;
    }


    /// <summary>Re-fit with only the control points and data around index <paramref name="r"/> free,
    /// everything else taken from <paramref name="old"/>. Returns null when the free window would
    /// cover too much of the curve, in which case the full <see cref="Solve"/> is used.</summary>
    private Fit Local(Fit old, double[] breaks, int r, int shift, int extra)
    {
        var k = new SplineKnots(breaks, _periodic);
        int cc = k.CpCount;
        int s = k.S;
        // The window of free control points widens by extra on each side when the knots near the
        // gap have been respaced.
        int ball = 2 + extra;
        var frozen = new bool[cc];
        var baseP = new TraceVec[cc];
        var window = new bool[s];
        if (_periodic)
        {
            int p = r - 3 - ball;
            int q = r - 1 - shift + ball;
            // If the free window would reach around most of the loop, the full solve is used
            // instead.
            if (q - p + 4 >= s) return null;
            for (int o = p; o <= q; o++) frozen[Mod(o, cc)] = true;
            for (int o = q + 1; o <= p - 1 + cc; o++)
            {
                // Frozen control points past the removed knot come from the old fit shifted by
                // shift, the number of knots removed.
                int n = o <= cc - 1 ? o + shift : o - cc;
                baseP[Mod(o, cc)] = old.P[Mod(n, old.P.Length)];
            }
            for (int o = p; o <= q + 3; o++) window[Mod(o, s)] = true;
        }
        else
        {
            int p = Math.Max(0, r - ball);
            int q = Math.Min(cc - 1, r + 2 - shift + ball);
            // If almost every control point would be free, the full solve is used instead.
            if (q - p + 1 >= cc - 2) return null;
            for (int o = 0; o < cc; o++)
            {
                if (o >= p && o <= q) frozen[o] = true;
                else baseP[o] = old.P[o < p ? o : o + shift];
            }
            for (int o = Math.Max(0, p - 3); o <= Math.Min(s - 1, q); o++) window[o] = true;
        }

        var t = (double[])old.T.Clone();
        var data = new List<int>();
        for (int o = FirstData; o <= LastData; o++)
        {
            if (_periodic) t[o] = k.Wrap(t[o]);
            // Only vertices whose parameter falls in a span touched by the free control points
            // take part in the local solve.
            if (window[k.Span(t[o])]) data.Add(o);
        }
        int[] win = data.ToArray();

        Metric[] M = Metrics(old.Knots, old.P, old.T, win);
        TraceVec[] P = null;
        for (int r1 = 0; r1 < 2; r1++)
        {
            P = LeastSquares(k, t, win, frozen, baseP, window, M);
            if (P == null) return null;
            Project(k, P, t, win);
            if (r1 == 0) M = Metrics(k, P, t, win);
        }
        // Error arrays are copied from the old fit, so entries outside the window keep their old
        // values and Measure updates only the window.
        var fit = new Fit(k, P, t, (double[])old.E.Clone(), (double[])old.EM.Clone());
        Measure(fit, win);
        return fit;
    }

    /// <summary>Symmetric 2×2 weighting (A11, A12, A22) applied to a vertex's residual.</summary>
    private readonly struct Metric
    {
        public readonly double A11, A12, A22;
        public Metric(double a11, double a12, double a22) { A11 = a11; A12 = a12; A22 = a22; }
        public TraceVec Apply(TraceVec v) => new(A11 * v.X + A12 * v.Y, A12 * v.X + A22 * v.Y);
        public static readonly Metric Identity = new(1, 0, 1);
    }

    /// <summary>Per-vertex weighting: the full normal component of the residual plus a tangential
    /// component whose weight grows on the concave side of a curved piece, with a floor of 0.02.
    /// Vertices where the curve has no velocity keep the identity.</summary>
    private Metric[] Metrics(SplineKnots k, TraceVec[] cps, double[] t, int[] data)
    {
        var metrics = new Metric[_m];
        for (int j = 0; j < _m; j++) metrics[j] = Metric.Identity;
        int count = data != null ? data.Length : LastData - FirstData + 1;
        for (int i = 0; i < count; i++)
        {
            int j = data != null ? data[i] : FirstData + i;
            SplineMath.Evaluate(k, cps, t[j], out TraceVec p, out TraceVec d1, out TraceVec d2);
            double speed = d1.Length;
            if (speed < 1e-12) continue;

            var n = new TraceVec(d1.X / speed, d1.Y / speed);
            var out90 = new TraceVec(-n.Y, n.X);

            // Signed curvature: its sign tells which side the curve bends toward.
            double kappa = d1.Cross(d2) / (speed * speed * speed);
            double w = 0;
            if (Math.Abs(kappa) > 1e-12)
            {
                double pad = 1 / Math.Abs(kappa);
                double normalError = (_q[j] - p).Dot((double)Math.Sign(kappa) * out90);
                // Tangential weight grows only for vertices on the concave side; for an inside
                // distance d and radius r it is d/(d-r), e.g. 0.5 when d = -r.
                if (normalError < 0) w = normalError / (normalError - pad);
            }
            w = Math.Max(w, 0.02);
            metrics[j] = new Metric(out90.X * out90.X + w * n.X * n.X,
                                    out90.X * out90.Y + w * n.X * n.Y,
                                    out90.Y * out90.Y + w * n.Y * n.Y);
        }
        return metrics;
    }

    /// <summary>Move each parameter to the nearest curve point by a few damped Newton steps, each
    /// clamped to half its span and backtracked until the distance does not grow. Afterwards a
    /// parameter that fell out of order with its neighbours is put halfway between them.</summary>
    private void Project(SplineKnots k, TraceVec[] cps, double[] t, int[] data)
    {
        int count = data != null ? data.Length : LastData - FirstData + 1;
        const int maxIter = 3;
        for (int i = 0; i < count; i++)
        {
            int j = data != null ? data[i] : FirstData + i;
            double param = t[j];
            TraceVec q = _q[j];
            for (int iter = 0; iter < maxIter; iter++)
            {
                int span = k.Span(param);
                SplineMath.Evaluate(k, cps, param, out TraceVec p, out TraceVec dp, out TraceVec d2p);
                TraceVec diff = p - q;
                double numerator = diff.Dot(dp);
                double speed2 = dp.Dot(dp);
                double h = speed2 + diff.Dot(d2p);
                // Negative or small curvature terms fall back to a Gauss-Newton step, so the step
                // always moves toward a minimum.
                if (h < 0.1 * speed2)
                    h = speed2;

                if (h <= 1e-18)
                    break;

                double step = -numerator / h;
                // The step is limited to half of the current span, so a single step never jumps
                // past a neighbouring span.
                double limit = 0.5 * (k.B[span + 1] - k.B[span]);
                if (Math.Abs(step) > limit)
                    step = Math.Sign(step) * limit;

                if (Math.Abs(step) < 1e-9 * _length)
                    break;

                double err = diff.Dot(diff);
                double best = param;
                // The step is halved at most four times; if the distance still grows, this vertex
                // stops iterating.
                for (int back = 0; back < 4; back++)
                {
                    double u1 = k.Wrap(param + step);
                    TraceVec v = SplineMath.Point(k, cps, u1) - q;
                    if (v.Dot(v) <= err)
                    { best = u1; break; }
                    step *= 0.5;
                }
                if (best == param)
                    break;
                param = best;
            }
            t[j] = param;
        }

        for (int i = 0; i < count; i++)
        {
            int j = data != null ? data[i] : FirstData + i;
            int left = j - 1, right = j + 1;
            if (_periodic) { left = (left + _m) % _m; right %= _m; }
            double leftDelta = Diff(k, t[left], t[j]);
            double rightDelta = Diff(k, t[j], t[right]);
            double totalDelta = Diff(k, t[left], t[right]);
            if (leftDelta < 0 || rightDelta < 0)
            {
                // A vertex that is out of order is moved to the midpoint only when its neighbours
                // are in order and close to one another.
                if (totalDelta >= 0 && leftDelta + rightDelta <= 0.5 * k.T)
                    t[j] = k.Wrap(t[left] + 0.5 * totalDelta);
            }
        }
    }

    /// <summary>Signed parameter advance going forward from <paramref name="from"/>; on a periodic
    /// spline taken within half a period either way.</summary>
    private double Diff(SplineKnots k, double from, double to)
    {
        double diff = to - from;
        // On a periodic spline the difference is reduced into [-T/2, T/2], so a gap across the
        // seam counts as a small step.
        return _periodic ? diff - k.T * Math.Round(diff / k.T) : diff;
    }

    /// <summary>Record each vertex's distance to the curve and each vertex pair's midpoint error, then
    /// the maximum of both. A fit is invalid when a pair is out of order or, on a periodic curve, when
    /// the parameters do not go round the loop once.</summary>
    private void Measure(Fit fit, int[] data)
    {
        SplineKnots k = fit.Knots;
        int span = _periodic ? _m : _m - 1;
        if (data == null)
        {
            for (int j = FirstData; j <= LastData; j++)
                fit.E[j] = (SplineMath.Point(k, fit.P, fit.T[j]) - _q[j]).Length;
            for (int i = 0; i < span; i++)
                fit.EM[i] = PairError(fit, i);
        }
        else
        {
            foreach (int j in data)
            {
                fit.E[j] = (SplineMath.Point(k, fit.P, fit.T[j]) - _q[j]).Length;
                // The last vertex of an open curve starts no pair, so its index is clamped to the
                // last pair.
                fit.EM[j < span ? j : span - 1] = PairError(fit, j < span ? j : span - 1);
                int o = _periodic ? (j - 1 + _m) % _m : j - 1;
                if (o >= 0)
                    fit.EM[o] = PairError(fit, o);
            }
        }

        double maxError = 0;
        bool valid = true;
        for (int j = 0; j < _m; j++)
        {
            if (fit.E[j] > maxError) maxError = fit.E[j];
            if (j >= span) continue;
            if (double.IsPositiveInfinity(fit.EM[j])) valid = false;
            if (fit.EM[j] > maxError) maxError = fit.EM[j];
        }

        if (_periodic)
        {
            double total = 0;
            for (int j = 0; j < _m; j++)
            {
                double w = fit.T[(j + 1) % _m] - fit.T[j];
                total += w - k.T * Math.Round(w / k.T);
            }
            // Wrapped parameter steps around a valid closed curve should add up to one period;
            // more than 25% off means the curve winds wrongly.
            if (Math.Abs(total - k.T) > 0.25 * k.T) valid = false;
        }

        fit.MaxErr = maxError;
        fit.Valid = valid;
    }

    /// <summary>Distance from the curve point halfway between two neighbouring vertices' parameters to
    /// the segment joining them; infinity when the two parameters are out of order.</summary>
    private double PairError(Fit fit, int j)
    {
        SplineKnots k = fit.Knots;
        int o = (j + 1) % _m;
        double span = fit.T[o] - fit.T[j];
        if (_periodic) span -= k.T * Math.Round(span / k.T);
        // A small negative tolerance lets equal parameters pass despite rounding.
        if (span < -1e-9 * _length) return double.PositiveInfinity;

        double u = k.Wrap(fit.T[j] + 0.5 * span);
        return DistanceToSegment(SplineMath.Point(k, fit.P, u), _q[j], _q[o]);
    }

    private sealed class Fit
    {
        public readonly SplineKnots Knots;
        public readonly TraceVec[] P;
        public readonly double[] T;
        public readonly double[] E;
        public readonly double[] EM;
        public double MaxErr;
        public bool Valid;

        public Fit(SplineKnots knots, TraceVec[] p, double[] t, double[] e, double[] em)
        {
            Knots = knots;
            P = p;
            T = t;
            E = e;
            EM = em;
        }

        public bool Ok(double tol) => P != null && Valid && MaxErr <= tol;

        public static Fit Invalid(SplineKnots knots, double[] t, int m)
        {
            var em = new double[m];
            for (int j = 0; j < m; j++) em[j] = double.PositiveInfinity;
            return new Fit(knots, null, t, new double[m], em) { MaxErr = double.PositiveInfinity, Valid = false };
        }

        /// <summary>The worst vertex or pair error in each span and the parameter where it occurs.</summary>
        public void SpanStats(TraceVec[] q, out double[] spanErr, out double[] worstT)
        {
            int m = T.Length;
            int s = Knots.S;
            spanErr = new double[s];
            worstT = new double[s];
            for (int j = 0; j < s; j++) worstT[j] = double.NaN;
            bool periodic = Knots.Periodic;
            int pairs = periodic ? m : m - 1;
            for (int j = 0; j < m; j++)
            {
                int span = Knots.Span(Knots.Wrap(T[j]));
                if (E[j] > spanErr[span])
                {
                    spanErr[span] = E[j];
                    worstT[span] = T[j];
                }
                if (j < pairs)
                {
                    double w = T[(j + 1) % m] - T[j];
                    if (periodic) w -= Knots.T * Math.Round(w / Knots.T);
                    double mid = Knots.Wrap(T[j] + 0.5 * Math.Max(0, w));
                    int midSpan = Knots.Span(mid);
                    // An infinite pair error still claims a span that has no worst point yet, so
                    // Refine has somewhere to split.
                    if (EM[j] > spanErr[midSpan] || (double.IsPositiveInfinity(EM[j]) && double.IsNaN(worstT[midSpan])))
                    {
                        spanErr[midSpan] = EM[j];
                        worstT[midSpan] = mid;
                    }
                }
            }
        }

        public TraceSpline ToSpline(double tol) => new TraceSpline(3, Knots.Periodic, P, Knots.B, MaxErr, Ok(tol));
    }
}
