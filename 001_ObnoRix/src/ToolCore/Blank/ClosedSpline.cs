/*
 * Builds a periodic cubic spline through node values at increasing parameters and evaluates it.
 * For each component, the constructor solves a cyclic tridiagonal system for the second
 * derivatives at the nodes: a plain tridiagonal sweep plus a corner correction. Callers wrap a
 * parameter with Interval, then pass the returned index and wrapped parameter to Evaluate.
 */
namespace ToolCore.Blank;

/// <summary>
/// Periodic cubic spline through points given at parameters u_0..u_n with u_n the total length.
/// Interpolates every component over the closed arc.
/// </summary>
internal sealed class ClosedSpline
{
    private readonly int _n;        // number of intervals; value at u_n equals value at u_0
    private readonly double[] _u;
    private readonly double[][] _values;
    private readonly double[][] _m;  // second derivatives per component per node

    public ClosedSpline(double[] knots, double[][] values)
    {
        _n = knots.Length - 1;
        _u = knots;
        _values = values;
        _m = new double[values.Length][];
        for (int c = 0; c < values.Length; c++)
            _m[c] = Solve(values[c]);
    }

    public double Length => _u[_n];
    public int Count => _n;

    /// <summary>
    /// Width of interval i, with the index wrapped into 0.._n-1, so H(-1) is the width of the last
    /// interval.
    /// </summary>
    private double H(int i) => _u[((i % _n) + _n) % _n + 1] - _u[((i % _n) + _n) % _n];

    private double[] Solve(double[] v)
    {
        int n = _n;
        var result = new double[n];
        // With fewer than three intervals the second derivatives stay zero, and Evaluate reduces
        // to linear interpolation between nodes.
        if (n < 3) return result;
        var sub = new double[n];
        var diag = new double[n];
        var super = new double[n];
        var rhs = new double[n];
        for (int i = 0; i < n; i++)
        {
            double hL = H(i - 1), hR = H(i);
            double vL = v[(i - 1 + n) % n], vC = v[i], vR = v[(i + 1) % n];
            sub[i] = hL;
            diag[i] = 2.0 * (hL + hR);
            super[i] = hR;
            // Row i is the periodic continuity condition h_{i-1} m_{i-1} + 2(h_{i-1}+h_i) m_i +
            // h_i m_{i+1} = 6 times the slope change at node i; sub[0] and super[n-1] couple row 0
            // and row n-1 to the opposite end.
            rhs[i] = 6.0 * ((vR - vC) / hR - (vC - vL) / hL);
        }
        return Cyclic(sub, diag, super, sub[0], super[n - 1], rhs);
    }

    private static double[] Cyclic(double[] a, double[] b, double[] c, double beta, double alpha, double[] r)
    {
        int n = b.Length;
        double gamma = -b[0];
        var bb = (double[])b.Clone();
        bb[0] = b[0] - gamma;
        // The corner terms are folded into the diagonal; the system is solved twice, for r and for
        // the vector u, and the two results are combined by a Sherman-Morrison step.
        bb[n - 1] = b[n - 1] - alpha * beta / gamma;
        var x = Tridiagonal(a, bb, c, r);
        var u = new double[n];
        u[0] = gamma;
        u[n - 1] = alpha;
        var z = Tridiagonal(a, bb, c, u);
        double fact = (x[0] + beta * x[n - 1] / gamma) / (1.0 + z[0] + beta * z[n - 1] / gamma);
        for (int i = 0; i < n; i++) x[i] -= fact * z[i];
        return x;
    }

    private static double[] Tridiagonal(double[] a, double[] b, double[] c, double[] r)
    {
        int n = b.Length;
        var u = new double[n];
        var gam = new double[n];
        double bet = b[0];
        u[0] = r[0] / bet;
        for (int j = 1; j < n; j++)
        {
            gam[j] = c[j - 1] / bet;
            bet = b[j] - a[j] * gam[j];
            u[j] = (r[j] - a[j] * u[j - 1]) / bet;
        }
        for (int j = n - 2; j >= 0; j--)
            u[j] -= gam[j + 1] * u[j + 1];
        return u;
    }

    /// <summary>Locates the interval containing parameter u (wrapped into [0,Length)).</summary>
    public int Interval(ref double u)
    {
        double len = _u[_n];
        // Wraps u into [0, Length): with Length 10, u = -2 becomes 8 and u = 23 becomes 3. The
        // search keeps _u[lo] <= u < _u[hi], so the result lies in 0.._n-1.
        u -= System.Math.Floor(u / len) * len;
        int lo = 0, hi = _n;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (_u[mid] <= u) lo = mid; else hi = mid;
        }
        return lo;
    }

    /// <summary>Value and first/second derivative of a component at (i, u).</summary>
    public void Evaluate(int component, int i, double u, out double value, out double d1, out double d2)
    {
        var y = _values[component];
        var m = _m[component];
        int j = (i + 1) % _n;
        double h = _u[i + 1] - _u[i];
        // b is the fraction through the interval: with _u[i]=2, _u[i+1]=5 and u=3, h=3, b=1/3 and
        // a=2/3. At b=0 the value is y[i].
        double b = (u - _u[i]) / h;
        double a = 1.0 - b;
        value = a * y[i] + b * y[j] + ((a * a * a - a) * m[i] + (b * b * b - b) * m[j]) * h * h / 6.0;
        d1 = (y[j] - y[i]) / h - (3.0 * a * a - 1.0) / 6.0 * h * m[i] + (3.0 * b * b - 1.0) / 6.0 * h * m[j];
        d2 = a * m[i] + b * m[j];
    }
}
