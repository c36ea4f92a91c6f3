using System;

namespace ObnoRix.Utils;

/// <summary>
/// Clamped and periodic knot vectors for the spline fitter: the knot count, the extended knot
/// sequence and the span search all live in this one type.
/// </summary>
internal sealed class SplineKnots
{
    public readonly double[] B;
    public readonly bool Periodic;
    public readonly int S;
    public readonly double T;

    public SplineKnots(double[] breaks, bool periodic)
    {
        B = breaks;
        Periodic = periodic;
        S = breaks.Length - 1;
        T = breaks[S] - breaks[0];
    }

    /// <summary>
    /// A clamped cubic needs three more control points than spans, while a periodic one reuses them
    /// round the loop.
    /// </summary>
    public int CpCount => Periodic ? S : S + 3;

    /// <summary>Knot i of the extended sequence: clamped to the end breaks on an open curve,
    /// shifted by whole periods on a periodic one.</summary>
    public double U(int i)
    {
        if (!Periodic)
            return i > 0 ? (i < S ? B[i] : B[S]) : B[0];
        // Floor division keeps negative indices on the correct earlier period.
        int wrap = (int)Math.Floor((double)i / S);
        return B[i - wrap * S] + wrap * T;
    }

    /// <summary>A clamped curve clamps the parameter to the knot range; a periodic one wraps it
    /// back into its fundamental range.</summary>
    public double Wrap(double t)
    {
        if (!Periodic)
            return t < B[0] ? B[0] : (t > B[S] ? B[S] : t);
        // The C# remainder keeps the sign of t - B[0], so negative values are shifted up by one
        // period.
        double w = (t - B[0]) % T;
        if (w < 0) w += T;
        return B[0] + w;
    }

    /// <summary>
    /// The span t falls in, by binary search; parameters before the first break fall into the first
    /// span and parameters past the last span's start into the last span.
    /// </summary>
    public int Span(double t)
    {
        int lo = 0, hi = S - 1;
        // A parameter at or past the last span's start, including the end break, belongs to the
        // last span.
        if (t >= B[hi]) return hi;
        if (t <= B[0]) return 0;

        while (lo < hi)
        {
            int mid = (lo + hi + 1) >> 1;
            if (B[mid] <= t) lo = mid;
            else hi = mid - 1;
        }

        return lo;
    }

    /// <summary>Knot values at span - 2 ... span + 3 and the control point indices that scatter to
    /// them, wrapped on a periodic curve.</summary>
    public void Local(int span, Span<double> kn, Span<int> idx)
    {
        // A cubic span needs six knots, from span - 2 to span + 3, for its basis functions.
        for (int a = 0; a < 6; a++)
            kn[a] = U(span - 2 + a);
        for (int a = 0; a < 4; a++)
            idx[a] = Periodic ? ((span - 3 + a) % S + S) % S : span + a;
    }
}
