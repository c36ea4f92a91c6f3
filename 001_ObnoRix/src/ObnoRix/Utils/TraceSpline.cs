namespace ObnoRix.Utils;

using System;
using System.Collections.Generic;

/// <summary>A traced planar piece. Degree 3 = cubic NURBS; degree 1 = line; periodic flags the cyclic closed cubic.</summary>
public sealed class TraceSpline
{
    private readonly TraceVec[] _cps;
    private readonly double[] _breaks;
    private readonly SplineKnots? _knots; // null for line
    /// <summary>A traced planar piece. Degree 3 = cubic NURBS; degree 1 = line; periodic flags the cyclic closed cubic.</summary>
    internal TraceSpline(int degree, bool periodic, TraceVec[] cps, double[] breaks, double maxErr, bool ok)
    {
        Degree = degree;
        Periodic = periodic;
        _cps = cps;
        _breaks = breaks;
        // Only cubics get a knot structure; lines evaluate directly from their two points, so
        // _knots stays null for degree 1.
        _knots = degree == 3 ? new SplineKnots(breaks, periodic) : null;
        MaxErrorPx = maxErr;
        WithinTolerance = ok;
    }

    /// <summary>Straight piece from <paramref name="a"/> to <paramref name="b"/>, parameterised by its length.</summary>
    internal static TraceSpline Line(TraceVec a, TraceVec b, double err, double tol) =>
        new(1, false, new[] { a, b }, new[] { 0.0, Math.Max(1e-9, (b - a).Length) }, err, err <= tol);

    /// <inheritdoc cref="TraceSpline(int, bool, TraceVec[], double[], double, bool)" />
    public int Degree { get; }

    /// <inheritdoc cref="TraceSpline(int, bool, TraceVec[], double[], double, bool)" />
    public bool Periodic { get; }

    /// <inheritdoc cref="TraceSpline(int, bool, TraceVec[], double[], double, bool)" />
    public IReadOnlyList<TraceVec> ControlPoints => _cps;

    /// <inheritdoc cref="TraceSpline(int, bool, TraceVec[], double[], double, bool)" />
    public IReadOnlyList<double> Breaks => _breaks;

    /// <inheritdoc cref="TraceSpline(int, bool, TraceVec[], double[], double, bool)" />
    public double MaxErrorPx { get; }

    /// <inheritdoc cref="TraceSpline(int, bool, TraceVec[], double[], double, bool)" />
    public bool WithinTolerance { get; }

    /// <summary>Parameter-domain start.</summary>
    public double Domain0 => _breaks[0];

    /// <summary>Parameter-domain end.</summary>
    public double Domain1 => _breaks[_breaks.Length - 1];

    /// <summary>Evaluates the curve at <paramref name="t"/>; lines interpolate linearly.</summary>
    public TraceVec PointAt(double t)
    {
        if (Degree == 1)
        {
            // Maps t to 0..1 over the domain and clamps, so a parameter outside the line returns
            // an endpoint rather than extrapolating.
            double s = Domain1 > Domain0 ? ImageTraceEngine.Clamp((t - Domain0) / (Domain1 - Domain0), 0, 1) : 0;
            return _cps[0] + s * (_cps[1] - _cps[0]);
        }
        // Cubic pieces always have knots here, so the null-forgiving access holds for every degree
        // other than 1.
        return SplineMath.Point(_knots!, _cps, t);
    }

    /// <summary>First (or, for <paramref name="order"/> other than 1, second) derivative at <paramref name="t"/>.</summary>
    public TraceVec DerivativeAt(double t, int order = 1)
    {
        // A line has a constant first derivative and no higher ones.
        if (Degree == 1)
            return order == 1 ? (1.0 / (Domain1 - Domain0)) * (_cps[1] - _cps[0]) : default;
        // Evaluate wraps t into the domain, so out-of-range parameters on a cubic do not throw.
        SplineMath.Evaluate(_knots!, _cps, t, out _, out var d1, out var d2);
        return order == 1 ? d1 : d2;
    }

    // Tangent at the active-range endpoint, with a tiny-vector fallback to a chord.
    internal TraceVec StartTangent()
    {
        TraceVec v = _cps[1] - _cps[0];
        // When the first two control points coincide, the first leg gives no direction; the chord
        // to the point 5% into the domain stands in.
        return v.Length > 1e-9 ? v : PointAt(Domain0 + 0.05 * (Domain1 - Domain0)) - _cps[0];
    }

    internal TraceVec EndTangent()
    {
        int n = _cps.Length;
        TraceVec v = _cps[n - 1] - _cps[n - 2];
        // Mirror of StartTangent: a chord from 5% before the end replaces a near-zero last leg.
        return v.Length > 1e-9 ? v : _cps[n - 1] - PointAt(Domain1 - 0.05 * (Domain1 - Domain0));
    }

    /// <summary>NURBS data: <c>(cvs, knots)</c>. For a <b>periodic</b> cubic the CVs are the wrapped band <c>cv[i] = cps[((i-3) mod S + S) mod S]</c> (length <c>S+3</c>); cubics get the knots <c>U(-2..S+2)</c>. Lines pass their two points with <c>[d0,d1]</c>; open cubics pass the live control points.</summary>
    public void GetNurbs(out TraceVec[] cvs, out double[] knots)
    {
        if (Degree == 1)
        {
            cvs = (TraceVec[])_cps.Clone();
            knots = [Domain0, Domain1];
            return;
        }
        var k = _knots!;
        int s = k.S;
        if (Periodic)
        {
            // Periodic CVs repeat the first three after the last S, so a span starting near the
            // end reads its neighbours without index wrapping; e.g. S=4 gives cps[1,2,3,0,1,2,3].
            cvs = new TraceVec[s + 3];
            for (int i = 0; i < s + 3; i++)
                cvs[i] = _cps[((i - 3) % s + s) % s];
        }
        else
        {
            cvs = (TraceVec[])_cps.Clone();
        }
        // S spans need S+5 knots for degree 3: the CV count plus degree plus one, minus the
        // clamping convention of U(-2..S+2).
        knots = new double[s + 5];
        for (int i = 0; i < s + 5; i++)
            knots[i] = k.U(i - 2);
    }

    /// <summary>Converts to cubic Bezier segments. Degree-1 pieces become straight cubics (interior CVs at the 1/3 and 2/3 points).</summary>
    public List<TraceVec[]> ToBezierSegments()
    {
        var list = new List<TraceVec[]>();
        if (Degree == 1)
        {
            var a = _cps[0];
            var b = _cps[1];
            list.Add(new[] { a, a + (1.0 / 3.0) * (b - a), a + (2.0 / 3.0) * (b - a), b });
            return list;
        }
        // One Bezier segment per knot span; zero-length spans are skipped because they contribute
        // no curve.
        for (int busy = 0; busy < _knots!.S; busy++)
        {
            double d0 = _knots.B[busy], d1 = _knots.B[busy + 1];
            if (d1 <= d0)
                continue;
            list.Add(new[]
            {
                SplineMath.Blossom(_knots, _cps, busy, d0, d0, d0),
                SplineMath.Blossom(_knots, _cps, busy, d0, d0, d1),
                SplineMath.Blossom(_knots, _cps, busy, d0, d1, d1),
                SplineMath.Blossom(_knots, _cps, busy, d1, d1, d1),
            });
        }
        return list;
    }
}
