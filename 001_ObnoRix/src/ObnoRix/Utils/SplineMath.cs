/*
 * Evaluates one cubic B-spline span and its first two derivatives, and extracts Bezier control
 * points by blossoming, always through a six-knot window around that span. Evaluate wraps t into
 * the domain and asks SplineKnots for the span, its local knots and its four control-point
 * indices. It then calls Basis and sums the four weights against those points. Blossom uses the
 * same window but gives each de Boor level its own parameter. All buffers are stackalloc'd, so
 * calls allocate nothing on the heap.
 */
namespace ObnoRix.Utils;

using System;

/// <summary>Cubic B-spline basis, evaluation and blossoming over a per-span knot window.</summary>
internal static class SplineMath
{
    /// <summary>Basis n[0..3], n'[0..3], n''[0..3] at t, window kn[0..5].</summary>
    public static void Basis(double t, ReadOnlySpan<double> kn, Span<double> n0, Span<double> n1, Span<double> n2)
    {
        Span<double> x = stackalloc double[4];
        Span<double> y = stackalloc double[4];
        // The upper triangle and diagonal collect basis values of rising degree, and the lower
        // triangle stores knot differences that the derivative pass reuses.
        Span<double> nOut = stackalloc double[4 * 4]; // [container][m], available i = 0..3
        Span<double> nd = stackalloc double[2 * 4]; // [container][k]

        nOut[0] = 1;
        for (int k = 1; k <= 3; k++)
        {
            // x[k] is t minus the k-th knot left of the span and y[k] is the k-th knot right minus
            // t, so the span is [kn[2], kn[3]].
            x[k] = t - kn[3 - k];
            y[k] = kn[2 + k] - t;
            double saved = 0;
            for (int i = 0; i < k; i++)
            {
                // y[i+1] plus x[k-i] is the knot difference kn[3+i] - kn[3-k+i]; for example, k=1
                // and i=0 give kn[3] - kn[2].
                nOut[k * 4 + i] = y[i + 1] + x[k - i];
                double term = nOut[i * 4 + k - 1] / nOut[k * 4 + i];
                // Cox–de Boor step: each lower-degree value is split between two neighbours, and
                // saved carries the right share forward.
                nOut[i * 4 + k] = saved + y[i + 1] * term;
                saved = x[k - i] * term;
            }
            nOut[k * 4 + k] = saved;
        }
        // Column 3 holds the cubic weights; uniform knots 0..5 at t=2 give 1/6, 2/3, 1/6, 0.
        for (int i = 0; i <= 3; i++)
            n0[i] = nOut[i * 4 + 3];

        for (int j = 0; j <= 3; j++)
        {
            // Two nd rows swap roles as current and next difference coefficients, so rows are
            // never copied.
            int cont = 0, other = 1;
            nd.Clear();
            nd[0] = 1;
            for (int m = 1; m <= 2; m++)
            {
                double ds = 0;
                int abase = j - m;
                int cBase = 3 - m;
                if (j >= m)
                {
                    nd[other * 4] = nd[cont * 4] / nOut[(cBase + 1) * 4 + abase];
                    ds = nd[other * 4] * nOut[abase * 4 + cBase];
                }
                int a1 = abase >= -1 ? 1 : -abase;
                int c1 = j - 1 <= cBase ? m - 1 : 3 - j;
                for (int r = a1; r <= c1; r++)
                {
                    nd[other * 4 + r] = (nd[cont * 4 + r] - nd[cont * 4 + r - 1]) / nOut[(cBase + 1) * 4 + abase + r];
                    ds += nd[other * 4 + r] * nOut[(abase + r) * 4 + cBase];
                }
                if (j <= cBase)
                {
                    nd[other * 4 + m] = -nd[cont * 4 + m - 1] / nOut[(cBase + 1) * 4 + j];
                    ds += nd[other * 4 + m] * nOut[j * 4 + cBase];
                }
                // The factors p=3 and p(p-1)=6 restore the scaling that the differencing leaves
                // out.
                if (m == 1)
                    n1[j] = ds * 3.0;
                else
                    n2[j] = ds * 6.0;
                int tmp = other; other = cont; cont = tmp;
            }
        }
    }

    /// <summary>Point, first and second derivative at t (wrapped into the domain).</summary>
    public static void Evaluate(SplineKnots k, TraceVec[] cps, double t, out TraceVec c, out TraceVec d1, out TraceVec d2)
    {
        Span<double> kn = stackalloc double[6];
        Span<int> idx = stackalloc int[4];
        Span<double> n0 = stackalloc double[4];
        Span<double> n1 = stackalloc double[4];
        Span<double> n2 = stackalloc double[4];

        // Wrapping first lets Span and Local see an in-domain parameter, including on periodic
        // curves.
        t = k.Wrap(t);
        k.Local(k.Span(t), kn, idx);
        Basis(t, kn, n0, n1, n2);

        double cx = 0, cy = 0, d1x = 0, d1y = 0, d2x = 0, d2y = 0;
        for (int i = 0; i < 4; i++)
        {
            var cp = cps[idx[i]];
            cx += n0[i] * cp.X; cy += n0[i] * cp.Y;
            d1x += n1[i] * cp.X; d1y += n1[i] * cp.Y;
            d2x += n2[i] * cp.X; d2y += n2[i] * cp.Y;
        }
        c = new TraceVec(cx, cy);
        d1 = new TraceVec(d1x, d1y);
        d2 = new TraceVec(d2x, d2y);
    }

    /// <summary>
    /// Returns the position only, though Evaluate still computes both derivatives.
    /// </summary>
    public static TraceVec Point(SplineKnots k, TraceVec[] cps, double t)
    {
        Evaluate(k, cps, t, out var c, out _, out _);
        return c;
    }

    /// <summary>Blossom of the span cubic evaluated at triple t = {t1,t2,t3}; used for exact Bezier extraction.</summary>
    public static TraceVec Blossom(SplineKnots k, TraceVec[] cps, int span, double t1, double t2, double t3)
    {
        Span<double> kn = stackalloc double[6];
        Span<int> idx = stackalloc int[4];
        k.Local(span, kn, idx);

        Span<double> bx = stackalloc double[4];
        Span<double> by = stackalloc double[4];
        for (int i = 0; i < 4; i++)
        {
            bx[i] = cps[idx[i]].X;
            by[i] = cps[idx[i]].Y;
        }
        ReadOnlySpan<double> t = stackalloc double[3] { t1, t2, t3 };
        // Level r uses its own argument; {d0,d0,d1} yields a span's second Bezier control point.
        for (int r = 1; r <= 3; r++)
        {
            double ti = t[r - 1];
            for (int i = 3; i >= r; i--)
            {
                double ka = kn[i - 1];
                double kb = kn[i + 3 - r];
                // Coincident knots give a zero-length interval, so the weight is 0 and the left
                // point is kept instead of dividing by zero.
                double a = kb > ka ? (ti - ka) / (kb - ka) : 0;
                bx[i] = (1 - a) * bx[i - 1] + a * bx[i];
                by[i] = (1 - a) * by[i - 1] + a * by[i];
            }
        }
        return new TraceVec(bx[3], by[3]);
    }
}
