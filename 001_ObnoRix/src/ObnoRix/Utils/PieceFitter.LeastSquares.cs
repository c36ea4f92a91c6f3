using System;
using static ObnoRix.Utils.ImageTraceEngine;

namespace ObnoRix.Utils;

internal sealed partial class PieceFitter
{
    /// <summary>
    /// Control points minimising Σ rᵀ·M·r over the data vertices (r = curve point − vertex, M the
    /// vertex's metric, identity when <paramref name="M"/> is null) plus λ·∫|C''|² over the spans
    /// (only the spans flagged in <paramref name="window"/> when it is given). Only the control
    /// points flagged in <paramref name="frozen"/> are solved for (all when it is null); the others
    /// keep <paramref name="baseP"/>. On an open curve the end control points sit on the end
    /// vertices and, with a direction hint, the next one lies on the tangent line through them.
    /// The normal equations are banded (a vertex touches four neighbouring control points) and go
    /// through <see cref="SkylineCholesky"/>. Returns null when the system is not positive definite.
    /// </summary>
    private TraceVec[] LeastSquares(SplineKnots k, double[] t, int[] win, bool[] frozen, TraceVec[] baseP, bool[] window, Metric[] M)
    {
        int cc = k.CpCount;
        // Each control point is known + Σ z·g over its unknowns: none (fixed), one (along a
        // direction) or two (free in x and y).
        var known = new TraceVec[cc];
        var dir = new TraceVec[cc];
        var col = new int[cc];
        var count = new int[cc];
        int n = 0;
        for (int i = 0; i < cc; i++)
        {
            bool open = !_periodic;
            if (frozen != null && !frozen[i]) known[i] = baseP[i];
            else if (open && i == 0) known[i] = _q[0];
            else if (open && i == cc - 1) known[i] = _q[_m - 1];
            else if (open && i == 1 && _d0 != null) { known[i] = _q[0]; dir[i] = _d0.Value; col[i] = n; count[i] = 1; n += 1; }
            else if (open && i == cc - 2 && _d1 != null) { known[i] = _q[_m - 1]; dir[i] = _d1.Value; col[i] = n; count[i] = 1; n += 1; }
            else { col[i] = n; count[i] = 2; n += 2; }
        }
        if (n == 0) return known;

        var first = new int[n];
        for (int u = 0; u < n; u++) first[u] = u;
        double[][] rows = null;
        var rhs = new double[n];

        var kn = new double[6];
        var idx = new int[4];
        var n0 = new double[4];
        var n1 = new double[4];
        var n2 = new double[4];
        var us = new int[8];
        var vs = new TraceVec[8];
        int dataCount = win != null ? win.Length : LastData - FirstData + 1;
        // Gauss–Legendre with two points integrates |C''|², a quadratic on a cubic span, exactly.
        double g = 0.5 / Math.Sqrt(3);

        // Pass 0 finds the band profile, pass 1 fills it.
        for (int pass = 0; pass < 2; pass++)
        {
            if (pass == 1)
            {
                rows = new double[n][];
                for (int u = 0; u < n; u++) rows[u] = new double[u - first[u] + 1];
            }
            for (int i = 0; i < dataCount; i++)
            {
                int j = win != null ? win[i] : FirstData + i;
                double tj = k.Wrap(t[j]);
                k.Local(k.Span(tj), kn, idx);
                SplineMath.Basis(tj, kn, n0, n1, n2);
                Add(pass, n0, M != null ? M[j] : Metric.Identity, _q[j], 1.0);
            }
            if (_lambda > 0)
            {
                for (int s = 0; s < k.S; s++)
                {
                    if (window != null && !window[s]) continue;
                    double a = k.B[s], h = k.B[s + 1] - a;
                    if (!(h > 0)) continue;
                    k.Local(s, kn, idx);
                    foreach (double x in new[] { 0.5 - g, 0.5 + g })
                    {
                        SplineMath.Basis(a + x * h, kn, n0, n1, n2);
                        Add(pass, n2, Metric.Identity, new TraceVec(0, 0), _lambda * 0.5 * h);
                    }
                }
            }
        }

        if (!SkylineCholesky.Factor(rows, first)) return null;
        SkylineCholesky.Solve(rows, first, rhs);

        var result = new TraceVec[cc];
        for (int i = 0; i < cc; i++)
        {
            double x = known[i].X, y = known[i].Y;
            if (count[i] == 2) { x += rhs[col[i]]; y += rhs[col[i] + 1]; }
            else if (count[i] == 1) { x += rhs[col[i]] * dir[i].X; y += rhs[col[i]] * dir[i].Y; }
            if (!double.IsFinite(x) || !double.IsFinite(y)) return null;
            result[i] = new TraceVec(x, y);
        }
        return result;

        // One residual r = Σ basis·P − target, weighted by metric·scale.
        void Add(int pass, double[] basis, Metric metric, TraceVec target, double scale)
        {
            TraceVec e0 = new TraceVec(0, 0) - target;
            int c = 0;
            for (int a = 0; a < 4; a++)
            {
                int i = idx[a];
                e0 = e0 + basis[a] * known[i];
                if (count[i] == 1) { us[c] = col[i]; vs[c++] = basis[a] * dir[i]; }
                else if (count[i] == 2)
                {
                    us[c] = col[i]; vs[c++] = new TraceVec(basis[a], 0);
                    us[c] = col[i] + 1; vs[c++] = new TraceVec(0, basis[a]);
                }
            }
            for (int p = 0; p < c; p++)
            {
                int u = us[p];
                if (pass == 1) rhs[u] -= scale * vs[p].Dot(metric.Apply(e0));
                for (int q = 0; q < c; q++)
                {
                    int v = us[q];
                    if (v > u) continue;
                    if (pass == 0) { if (v < first[u]) first[u] = v; }
                    else rows[u][v - first[u]] += scale * vs[p].Dot(metric.Apply(vs[q]));
                }
            }
        }
    }
}
