// Stand-in for the Rhino SDK (RhinoCommon): NurbsCurve with its control points and knots (real B-spline evaluation, knot insertion, interpolation).
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public struct ControlPoint
{
    public ControlPoint(Point3d pt, double weight) { Location = pt; Weight = weight; }

    public Point3d Location { get; set; }
    public double Weight { get; set; }
}

public class NurbsCurve : Curve
{
    // Control points in homogeneous form (x*w, y*w, z*w, w); knots as Rhino keeps them (count = points + degree - 1).
    internal double[][] Cv;
    internal double[] Kn;
    private int degree;
    private bool rational;

    /// <summary>
    /// The dimension argument is ignored here, unlike RhinoCommon, which builds a curve of that
    /// dimension. Every curve in this stub is three-dimensional, with each control point held as
    /// x*w, y*w, z*w and w.
    /// </summary>
    public NurbsCurve(int dimension, bool rational, int order, int pointCount)
    {
        degree = order - 1;
        this.rational = rational;
        Cv = Enumerable.Range(0, pointCount).Select(_ => new double[] { 0, 0, 0, 1 }).ToArray();
        Kn = new double[Math.Max(0, pointCount + order - 2)];
    }

    public NurbsCurve(NurbsCurve other)
    {
        CopyDataFrom(other);
    }

    internal NurbsCurve(int degree, double[][] cv, double[] knots)
    {
        this.degree = degree;
        Cv = cv;
        Kn = knots;
        rational = cv.Any(p => p[3] != 1.0);
    }

    public NurbsCurvePointList Points => new NurbsCurvePointList(this);
    public NurbsCurveKnotList Knots => new NurbsCurveKnotList(this);
    public override int Degree => degree;

    internal void SetRational() => rational = true;

    public override bool IsValid => !Disposed && degree >= 1 && Cv.Length > degree && Kn.Length == Cv.Length + degree - 1
        && GetDomain().IsIncreasing && Cv.All(p => p[3] > 0);

    // ---- evaluation ------------------------------------------------------------------------

    private double[] Full()
    {
        var u = new double[Kn.Length + 2];
        u[0] = Kn[0];
        Array.Copy(Kn, 0, u, 1, Kn.Length);
        u[u.Length - 1] = Kn[Kn.Length - 1];
        return u;
    }

    // Span s of the full knot vector with U[s] <= t < U[s+1], within [degree, n-1].
    private int Span(double[] u, double t, bool fromBelow = false)
    {
        int lo = degree, hi = Cv.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (fromBelow ? u[mid] < t : u[mid] <= t) lo = mid; else hi = mid - 1;
        }
        while (lo > degree && u[lo] == u[lo + 1]) lo--;
        return lo;
    }

    private double[] EvalH(double[] u, int s, double t)
    {
        int d = degree;
        var pts = new double[d + 1][];
        for (int j = 0; j <= d; j++) pts[j] = (double[])Cv[j + s - d].Clone();
        for (int r = 1; r <= d; r++)
            for (int j = d; j >= r; j--)
            {
                double den = u[j + 1 + s - r] - u[j + s - d];
                double a = den == 0 ? 0 : (t - u[j + s - d]) / den;
                for (int c = 0; c < 4; c++) pts[j][c] = (1 - a) * pts[j - 1][c] + a * pts[j][c];
            }
        return pts[d];
    }

    private static Point3d Euclid(double[] h) => new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3]);

    // Point, first and second derivative on one span's polynomial.
    private void Eval(double t, bool fromBelow, out Point3d p, out Vector3d d1, out Vector3d d2)
    {
        var u = Full();
        int s = Span(u, t, fromBelow);
        var dom = GetDomain();
        // The first and second derivatives are estimated by central differences with this step, so
        // TangentAt, DerivativeAt, CurvatureAt and RefineClosest only approximate what RhinoCommon
        // computes exactly from the span polynomial. For a domain of length 10 the step is 1e-5.
        double h = Math.Max(1e-6 * dom.Length, 1e-12);
        var a = EvalH(u, s, t);
        var ap = EvalH(u, s, t + h);
        var am = EvalH(u, s, t - h);
        p = Euclid(a);
        var A1 = new double[4]; var A2 = new double[4];
        for (int c = 0; c < 4; c++) { A1[c] = (ap[c] - am[c]) / (2 * h); A2[c] = (ap[c] - 2 * a[c] + am[c]) / (h * h); }
        double w = a[3], w1 = A1[3], w2 = A2[3];
        var C = new Vector3d(p);
        d1 = (new Vector3d(A1[0], A1[1], A1[2]) - w1 * C) / w;
        d2 = (new Vector3d(A2[0], A2[1], A2[2]) - 2 * w1 * d1 - w2 * C) / w;
    }

    public override Point3d PointAt(double t)
    {
        if (Cv.Length <= degree || degree < 1) return Point3d.Unset;
        var u = Full();
        return Euclid(EvalH(u, Span(u, t), t));
    }

    public override Vector3d TangentAt(double t)
    {
        if (Cv.Length <= degree || degree < 1) return Vector3d.Unset;
        Eval(t, t >= GetDomain().T1, out _, out var d1, out _);
        d1.Unitize();
        return d1;
    }

    public override Vector3d[] DerivativeAt(double t, int derivativeCount, CurveEvaluationSide side)
    {
        Eval(t, side == CurveEvaluationSide.Below || t >= GetDomain().T1, out var p, out var d1, out var d2);
        var result = new Vector3d[derivativeCount + 1];
        result[0] = new Vector3d(p);
        if (derivativeCount >= 1) result[1] = d1;
        if (derivativeCount >= 2) result[2] = d2;
        // Derivatives above the second are always returned as zero vectors here, whereas
        // RhinoCommon returns the true higher derivatives, which are not zero on, for example, a
        // degree 3 span.
        for (int i = 3; i <= derivativeCount; i++) result[i] = Vector3d.Zero;
        return result;
    }

    public override Vector3d CurvatureAt(double t)
    {
        Eval(t, t >= GetDomain().T1, out _, out var d1, out var d2);
        double l2 = d1.SquareLength;
        if (l2 == 0) return Vector3d.Zero;
        return (d2 - (d2 * d1) / l2 * d1) / l2;
    }

    internal override double RefineClosest(Point3d testPoint, double t)
    {
        var dom = GetDomain();
        double best = PointAt(t).DistanceTo(testPoint);
        double u = t;
        for (int k = 0; k < 8; k++)
        {
            Eval(u, u >= dom.T1, out var p, out var d1, out var d2);
            var v = p - testPoint;
            double f = v * d1, df = d1 * d1 + v * d2;
            if (df == 0) break;
            u = Math.Max(dom.T0, Math.Min(dom.T1, u - f / df));
            double d = PointAt(u).DistanceTo(testPoint);
            if (d < best) { best = d; t = u; }
        }
        return t;
    }

    internal override List<CurvePiece> BuildPieces()
    {
        var result = new List<CurvePiece>();
        if (!IsValid) return result;
        List<double> ts;
        if (degree == 1) ts = Enumerable.Range(0, Cv.Length).Select(i => Kn[i]).ToList();
        else
        {
            var box = new BoundingBox(Cv.Select(Euclid));
            ts = FlattenParameters(Math.Max(box.Diagonal.Length * 1e-5, 1e-9), RhinoMath.ToRadians(3), 0);
        }
        for (int i = 0; i + 1 < ts.Count; i++)
            if (ts[i + 1] > ts[i]) result.Add(CurvePiece.Of(new Line(PointAt(ts[i]), PointAt(ts[i + 1])), ts[i], ts[i + 1]));
        return result;
    }

    internal override List<double> FlattenParameters(double tolerance, double angleTolerance, double maxEdge)
    {
        var result = new List<double>();
        if (!IsValid) return result;
        if (degree == 1)
        {
            result.AddRange(Enumerable.Range(0, Cv.Length).Select(i => Kn[i]).Distinct());
            return result;
        }
        if (tolerance <= 0) tolerance = 1e-3;
        if (angleTolerance <= 0) angleTolerance = RhinoMath.ToRadians(5);
        var u = Full();
        var dom = GetDomain();
        var breaks = new List<double> { dom.T0 };
        for (int i = degree; i < Cv.Length; i++) if (u[i + 1] > u[i] && u[i + 1] <= dom.T1) breaks.Add(u[i + 1]);
        result.Add(dom.T0);
        for (int i = 0; i + 1 < breaks.Count; i++)
            for (int k = 0; k < 4; k++)
            {
                double a = breaks[i] + (breaks[i + 1] - breaks[i]) * k / 4, b = breaks[i] + (breaks[i + 1] - breaks[i]) * (k + 1) / 4;
                Subdivide(a, b, tolerance, angleTolerance, maxEdge, 0, result);
            }
        return result;
    }

    private void Subdivide(double a, double b, double tol, double angleTol, double maxEdge, int depth, List<double> into)
    {
        var pa = PointAt(a); var pb = PointAt(b);
        double m = 0.5 * (a + b);
        var pm = PointAt(m);
        bool split = depth < 14 && (new Line(pa, pb).DistanceTo(pm, true) > tol
            || Vector3d.VectorAngle(TangentAt(a), TangentAt(b)) > angleTol
            || maxEdge > 0 && pa.DistanceTo(pb) > maxEdge);
        if (split)
        {
            Subdivide(a, m, tol, angleTol, maxEdge, depth + 1, into);
            Subdivide(m, b, tol, angleTol, maxEdge, depth + 1, into);
        }
        else into.Add(b);
    }

    public override bool TryGetArc(out Arc arc, double tolerance)
    {
        arc = Arc.Unset;
        if (degree < 2 || IsLinear(tolerance)) return false;
        var d = GetDomain();
        var candidate = new Arc(PointAtStart, PointAt(d.Mid), PointAtEnd);
        if (IsClosed) candidate = new Arc(new Circle(PointAtStart, PointAt(d.ParameterAt(1.0 / 3)), PointAt(d.ParameterAt(2.0 / 3))), 2 * Math.PI);
        if (!candidate.IsValid) return false;
        for (int i = 0; i <= 32; i++)
        {
            var p = PointAt(d.ParameterAt(i / 32.0));
            if (Math.Abs(p.DistanceTo(candidate.Center) - candidate.Radius) > Math.Max(tolerance, RhinoMath.ZeroTolerance)) return false;
        }
        arc = candidate;
        return true;
    }

    // ---- domain, editing --------------------------------------------------------------------

    internal override Interval GetDomain() => Kn.Length < Cv.Length || degree < 1 ? new Interval(0, 0) : new Interval(Kn[degree - 1], Kn[Cv.Length - 1]);

    internal override void SetDomain(Interval domain)
    {
        var d = GetDomain();
        for (int i = 0; i < Kn.Length; i++) Kn[i] = domain.ParameterAt(d.NormalizedParameterAt(Kn[i]));
    }

    private int Multiplicity(double t) => Kn.Count(k => k == t);

    private void InsertKnot(double t)
    {
        var u = Full();
        int n = Cv.Length, d = degree;
        int k = Span(u, t);
        var q = new double[n + 1][];
        for (int i = 0; i <= k - d; i++) q[i] = Cv[i];
        for (int i = k - d + 1; i <= k; i++)
        {
            double den = u[i + d] - u[i];
            double a = den == 0 ? 0 : (t - u[i]) / den;
            q[i] = new double[4];
            for (int c = 0; c < 4; c++) q[i][c] = a * Cv[i][c] + (1 - a) * Cv[i - 1][c];
        }
        for (int i = k + 1; i <= n; i++) q[i] = Cv[i - 1];
        var kn = new List<double>(Kn);
        kn.Insert(k, t);   // full index k+1 is Rhino index k
        Cv = q;
        Kn = kn.ToArray();
    }

    private void SaturateKnot(double t)
    {
        for (int m = Multiplicity(t); m < degree; m++) InsertKnot(t);
    }

    internal override Curve SubCurve(double t0, double t1)
    {
        var c = new NurbsCurve(this);
        c.SaturateKnot(t0);
        c.SaturateKnot(t1);
        int a = Array.LastIndexOf(c.Kn, t0) - degree + 1;
        int b = Array.IndexOf(c.Kn, t1);
        var cv = c.Cv.Skip(a).Take(b - a + 1).Select(p => (double[])p.Clone()).ToArray();
        var kn = c.Kn.Skip(a).Take(b - a + degree).ToArray();
        return new NurbsCurve(degree, cv, kn) { rational = rational };
    }

    public bool MakePiecewiseBezier(bool setEndWeightsToOne)
    {
        if (!IsValid) return false;
        var dom = GetDomain();
        var clamped = (NurbsCurve)SubCurve(dom.T0, dom.T1);
        foreach (var t in clamped.Kn.Where(x => x > dom.T0 && x < dom.T1).Distinct().ToList()) clamped.SaturateKnot(t);
        if (setEndWeightsToOne)
        {
            double w0 = clamped.Cv[0][3];
            foreach (var p in clamped.Cv) for (int c = 0; c < 4; c++) p[c] /= w0;
        }
        Cv = clamped.Cv;
        Kn = clamped.Kn;
        Changed();
        return true;
    }

    internal override void ReverseData()
    {
        Array.Reverse(Cv);
        Kn = Kn.Select(k => -k).Reverse().ToArray();
    }

    internal override void CopyDataFrom(Curve source)
    {
        var s = (NurbsCurve)source;
        degree = s.degree;
        rational = s.rational;
        Cv = s.Cv.Select(p => (double[])p.Clone()).ToArray();
        Kn = (double[])s.Kn.Clone();
        Changed();
    }

    public override bool Transform(Transform xform)
    {
        foreach (var h in Cv)
        {
            var p = xform * Euclid(h);
            h[0] = p.X * h[3]; h[1] = p.Y * h[3]; h[2] = p.Z * h[3];
        }
        Changed();
        return true;
    }

    private bool SetEnd(int i, Point3d point)
    {
        if (Cv.Length == 0) return false;
        var h = Cv[i];
        h[0] = point.X * h[3]; h[1] = point.Y * h[3]; h[2] = point.Z * h[3];
        Changed();
        return true;
    }

    public override bool SetStartPoint(Point3d point) => SetEnd(0, point);
    public override bool SetEndPoint(Point3d point) => SetEnd(Cv.Length - 1, point);

    public override NurbsCurve ToNurbsCurve() => new NurbsCurve(this);

    // ---- construction -----------------------------------------------------------------------

    internal static NurbsCurve FromPieces(List<CurvePiece> pieces)
    {
        if (pieces.Count == 0) return null;
        if (pieces.All(p => !p.IsArc))
        {
            var cv = new List<double[]> { H(pieces[0].Start, 1) };
            var kn = new List<double> { pieces[0].T0 };
            foreach (var p in pieces) { cv.Add(H(p.End, 1)); kn.Add(p.T1); }
            return new NurbsCurve(1, cv.ToArray(), kn.ToArray());
        }
        if (pieces.Count == 1) return FromArc(pieces[0].Arc, pieces[0].T0, pieces[0].T1);
        var d = new Interval(pieces[0].T0, pieces[pieces.Count - 1].T1);
        return JoinSegments(pieces.Select(p => p.IsArc ? FromArc(p.Arc, p.T0, p.T1) : FromPieces(new List<CurvePiece> { p })).ToList(), d);
    }

    private static double[] H(Point3d p, double w) => new[] { p.X * w, p.Y * w, p.Z * w, w };

    // The exact rational quadratic form of an arc, one span per quarter turn at most.
    internal static NurbsCurve FromArc(Arc arc, double t0, double t1)
    {
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.Angle) / (Math.PI / 2) - 1e-9));
        double step = arc.Angle / n, w = Math.Cos(step / 2);
        var cv = new List<double[]>();
        var kn = new List<double>();
        for (int i = 0; i < n; i++)
        {
            double a = arc.AngleDomain.T0 + i * step;
            cv.Add(H(arc.PointAt(a), 1));
            double rho = arc.Radius / w, mid = a + step / 2;
            cv.Add(H(arc.Plane.PointAt(rho * Math.Cos(mid), rho * Math.Sin(mid)), w));
            double k = t0 + (t1 - t0) * i / n;
            kn.Add(k); kn.Add(k);
        }
        cv.Add(H(arc.EndPoint, 1));
        kn.Add(t1); kn.Add(t1);
        var c = new NurbsCurve(2, cv.ToArray(), kn.ToArray());
        c.rational = true;
        return c;
    }

    // Global interpolation through the points, chord-length parameters and averaged knots.
    internal static NurbsCurve Interpolate(List<Point3d> points, int degree)
    {
        if (points == null || degree < 1) return null;
        var q = new List<Point3d>();
        foreach (var p in points) if (q.Count == 0 || q[q.Count - 1].DistanceTo(p) > RhinoMath.ZeroTolerance) q.Add(p);
        int n = q.Count;
        if (n < 2) return null;
        int d = Math.Min(degree, n - 1);
        var par = new double[n];
        for (int i = 1; i < n; i++) par[i] = par[i - 1] + q[i].DistanceTo(q[i - 1]);
        var u = new double[n + d + 1];
        for (int i = 0; i <= d; i++) { u[i] = par[0]; u[n + i] = par[n - 1]; }
        for (int j = 1; j < n - d; j++) u[j + d] = Enumerable.Range(j, d).Average(i => par[i]);
        var kn = u.Skip(1).Take(n + d - 1).ToArray();
        if (d == 1) return new NurbsCurve(1, q.Select(p => H(p, 1)).ToArray(), kn);
        var probe = new NurbsCurve(d, q.Select(p => H(p, 1)).ToArray(), kn);
        var m = new double[n, n];
        for (int i = 0; i < n; i++)
        {
            int s = probe.Span(u, par[i]);
            for (int j = s - d; j <= s; j++)
            {
                // basis j at par[i]: evaluate with a unit control value
                for (int k = s - d; k <= s; k++) probe.Cv[k] = new double[] { k == j ? 1 : 0, 0, 0, 1 };
                m[i, j] = probe.EvalH(u, s, par[i])[0];
            }
        }
        var xs = Solve(m, q.Select(p => p.X).ToArray());
        var ys = Solve(m, q.Select(p => p.Y).ToArray());
        var zs = Solve(m, q.Select(p => p.Z).ToArray());
        if (xs == null || ys == null || zs == null) return null;
        return new NurbsCurve(d, Enumerable.Range(0, n).Select(i => new[] { xs[i], ys[i], zs[i], 1.0 }).ToArray(), kn);
    }

    private static double[] Solve(double[,] a0, double[] b0)
    {
        int n = b0.Length;
        var a = (double[,])a0.Clone();
        var b = (double[])b0.Clone();
        for (int c = 0; c < n; c++)
        {
            int piv = c;
            for (int r = c + 1; r < n; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[piv, c])) piv = r;
            if (Math.Abs(a[piv, c]) < 1e-14) return null;
            if (piv != c)
            {
                for (int k = 0; k < n; k++) (a[c, k], a[piv, k]) = (a[piv, k], a[c, k]);
                (b[c], b[piv]) = (b[piv], b[c]);
            }
            for (int r = c + 1; r < n; r++)
            {
                double f = a[r, c] / a[c, c];
                if (f == 0) continue;
                for (int k = c; k < n; k++) a[r, k] -= f * a[c, k];
                b[r] -= f * b[c];
            }
        }
        var x = new double[n];
        for (int r = n - 1; r >= 0; r--)
        {
            double s = b[r];
            for (int k = r + 1; k < n; k++) s -= a[r, k] * x[k];
            x[r] = s / a[r, r];
        }
        return x;
    }

    // Segments joined end to end as one curve: Bezier spans raised to a common degree.
    internal static NurbsCurve JoinSegments(List<NurbsCurve> segments, Interval domain)
    {
        if (segments.Count == 0 || segments.Any(s => s == null || !s.IsValid)) return null;
        int d = segments.Max(s => s.degree);
        var cv = new List<double[]>();
        var spanLengths = new List<double>();
        foreach (var seg in segments)
        {
            var b = new NurbsCurve(seg);
            b.MakePiecewiseBezier(false);
            var u = b.Kn.Distinct().ToList();
            for (int s = 0; s * b.degree + b.degree < b.Cv.Length; s++)
            {
                var pts = b.Cv.Skip(s * b.degree).Take(b.degree + 1).Select(p => (double[])p.Clone()).ToList();
                for (int p = b.degree; p < d; p++) pts = Elevate(pts);
                if (cv.Count > 0)
                {
                    // scale the span's weights so its first point matches the previous last point
                    double f = cv[cv.Count - 1][3] / pts[0][3];
                    foreach (var h in pts) for (int c = 0; c < 4; c++) h[c] *= f;
                    pts.RemoveAt(0);
                }
                cv.AddRange(pts);
                spanLengths.Add(s + 1 < u.Count ? u[s + 1] - u[s] : 1);
            }
        }
        double total = spanLengths.Sum();
        var kn = new List<double>();
        double at = 0;
        for (int i = 0; i < d; i++) kn.Add(domain.T0);
        foreach (var l in spanLengths)
        {
            at += l;
            double k = domain.ParameterAt(at / total);
            for (int i = 0; i < d; i++) kn.Add(k);
        }
        return new NurbsCurve(d, cv.ToArray(), kn.ToArray());
    }

    private static List<double[]> Elevate(List<double[]> p)
    {
        int n = p.Count - 1;
        var q = new List<double[]> { (double[])p[0].Clone() };
        for (int i = 1; i <= n; i++)
        {
            double a = (double)i / (n + 1);
            q.Add(Enumerable.Range(0, 4).Select(c => a * p[i - 1][c] + (1 - a) * p[i][c]).ToArray());
        }
        q.Add((double[])p[n].Clone());
        return q;
    }
}
