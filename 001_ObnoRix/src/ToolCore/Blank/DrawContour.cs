namespace ToolCore.Blank;

/// <summary>
/// One closed contour held as a polygon. A grid index of its segments serves nearest-point queries,
/// and a smooth closed spline (<see cref="ClosedSpline"/>) fitted to it serves projection.
/// </summary>
internal sealed class DrawContour
{
    public double[] Ax = [], Ay = [], Bx = [], By = [], Length = [];
    public double[] VNx = [], VNy = [], VWx = [], VWy = [], VWz = [];
    public double[] SlopeSin = [];
    public double Level;
    public double Perimeter;
    public int Count;

    private readonly Dictionary<long, List<int>> _cells = new();
    private double _cell = 1.0;
    private double _minX;
    private double _minY;

    private ClosedSpline? _spline;
    private double[] _cumulative = [];
    private double _seedScale = 1.0;

    internal void BuildIndex(double cell)
    {
        // Floors the cell size so the divisions in CellOf never divide by zero or a negative
        // number.
        _cell = Math.Max(cell, 1e-6);
        _minX = double.PositiveInfinity;
        _minY = double.PositiveInfinity;
        for (var index = 0; index < Count; index++)
        {
            _minX = Math.Min(_minX, Math.Min(Ax[index], Bx[index]));
            _minY = Math.Min(_minY, Math.Min(Ay[index], By[index]));
        }

        _cells.Clear();
        // Each segment is added to every cell its bounding box covers, so a segment can appear in
        // many lists.
        for (var index = 0; index < Count; index++)
        {
            var i0 = CellOf(Math.Min(Ax[index], Bx[index]), _minX);
            var i1 = CellOf(Math.Max(Ax[index], Bx[index]), _minX);
            var j0 = CellOf(Math.Min(Ay[index], By[index]), _minY);
            var j1 = CellOf(Math.Max(Ay[index], By[index]), _minY);
            for (var i = i0; i <= i1; i++)
            {
                for (var j = j0; j <= j1; j++)
                {
                    var key = Key(i, j);
                    if (!_cells.TryGetValue(key, out var list))
                    {
                        _cells[key] = list = [];
                    }

                    list.Add(index);
                }
            }
        }
    }

    /// <summary>
    /// Floor, not truncation, so points below the origin map to negative cells instead of sharing
    /// cell 0.
    /// </summary>
    private int CellOf(double v, double origin) => (int)Math.Floor((v - origin) / _cell);

    /// <summary>
    /// Packs i into the high 32 bits and j, reinterpreted as unsigned, into the low 32 bits, so
    /// negative j (cells left of the origin in Nearest) cannot sign-extend over i.
    /// </summary>
    private static long Key(int i, int j) => (long)i << 32 ^ (uint)j;

    /// <summary>Point-in-polygon, ray cast.</summary>
    public bool Contains(double px, double py)
    {
        var inside = false;
        for (var index = 0; index < Count; index++)
        {
            var ay = Ay[index];
            var by = By[index];
            // Half-open test on the y-range: a vertex lying exactly on the ray counts for only one
            // of its two segments, and horizontal segments are skipped, so by - ay is never zero
            // below.
            if ((ay > py) == (by > py))
            {
                continue;
            }

            var crossX = Ax[index] + (py - ay) / (by - ay) * (Bx[index] - Ax[index]);
            if (crossX > px)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>Nearest point on the polygon among the segments indexed in the 3×3 cells around the
    /// point: (segment, tau, distance).</summary>
    public bool Nearest(double px, double py, out int segment, out double tau, out double distance)
    {
        segment = -1;
        tau = 0.0;
        distance = double.PositiveInfinity;
        if (Count == 0)
        {
            return false;
        }

        var ci = CellOf(px, _minX);
        var cj = CellOf(py, _minY);
        // Only the 3×3 block around the point is searched, so points farther than one cell from
        // every segment return false; the cell size sets the query range.
        for (var i = ci - 1; i <= ci + 1; i++)
        {
            for (var j = cj - 1; j <= cj + 1; j++)
            {
                if (!_cells.TryGetValue(Key(i, j), out var list))
                {
                    continue;
                }

                foreach (var index in list)
                {
                    var dx = Bx[index] - Ax[index];
                    var dy = By[index] - Ay[index];
                    var len2 = dx * dx + dy * dy;
                    // Degenerate zero-length segments project to their start point.
                    var t = len2 > 0.0 ? ((px - Ax[index]) * dx + (py - Ay[index]) * dy) / len2 : 0.0;
                    t = t < 0.0 ? 0.0 : t > 1.0 ? 1.0 : t;
                    var nx = Ax[index] + t * dx - px;
                    var ny = Ay[index] + t * dy - py;
                    var d = Math.Sqrt(nx * nx + ny * ny);
                    if (d < distance)
                    {
                        distance = d;
                        segment = index;
                        tau = t;
                    }
                }
            }
        }

        return segment >= 0;
    }

    /// <summary>One umbrella pass on a closed sequence: each value moves by the given factor towards
    /// the average of its two neighbours.</summary>
    private static void Umbrella(double[] v, double factor)
    {
        // Writes into a copy so every value averages the neighbours from before this pass; index
        // wrap treats the sequence as closed.
        var n = v.Length;
        var copy = new double[n];
        for (var i = 0; i < n; i++)
        {
            copy[i] = v[i] + factor * (0.5 * (v[(i + n - 1) % n] + v[(i + 1) % n]) - v[i]);
        }

        Array.Copy(copy, v, n);
    }

    /// <summary>Samples the loop at equal arc length, smooths the samples and fits a closed spline
    /// through positions and W vectors on the chord lengths of the smoothed samples.</summary>
    internal void BuildSpline(double spacing, int passes)
    {
        // Cumulative arc length per segment start; entry Count is the total perimeter, and Locate
        // reuses it for its seed.
        _cumulative = new double[Count + 1];
        for (var index = 0; index < Count; index++)
        {
            _cumulative[index + 1] = _cumulative[index] + Length[index];
        }

        var perimeter = _cumulative[Count];
        // Fewer than four segments, a zero or NaN perimeter, or a non-positive spacing leave no
        // spline, and Locate then returns false.
        if (Count < 4 || !(perimeter > 0.0) || !(spacing > 0.0))
        {
            _spline = null;
            return;
        }

        // At least 24 samples even for a coarse spacing; with perimeter 100 and spacing 2 there
        // are 50 samples, each 2 apart.
        var samples = Math.Max(24, (int)Math.Round(perimeter / spacing));
        var ds = perimeter / samples;
        var px = new double[samples];
        var py = new double[samples];
        var wx = new double[samples];
        var wy = new double[samples];
        var wz = new double[samples];
        var segment = 0;
        for (var sample = 0; sample < samples; sample++)
        {
            var target = sample * ds;
            // Samples ascend, so the segment cursor only moves forward; the bound keeps it on the
            // last segment if rounding puts a target at or past the end.
            while (segment + 1 < Count && _cumulative[segment + 1] <= target)
            {
                segment++;
            }

            // The W vector is stored per vertex, so it blends between this segment's start vertex
            // and the next one, wrapping to vertex 0 after the last segment.
            var next = (segment + 1) % Count;
            var tau = Length[segment] > 0.0 ? (target - _cumulative[segment]) / Length[segment] : 0.0;
            tau = Math.Min(1.0, Math.Max(0.0, tau));
            px[sample] = Ax[segment] + tau * (Bx[segment] - Ax[segment]);
            py[sample] = Ay[segment] + tau * (By[segment] - Ay[segment]);
            wx[sample] = (1.0 - tau) * VWx[segment] + tau * VWx[next];
            wy[sample] = (1.0 - tau) * VWy[segment] + tau * VWy[next];
            wz[sample] = (1.0 - tau) * VWz[segment] + tau * VWz[next];
        }

        for (var pass = 0; pass < passes; pass++)
        {
            // Taubin smoothing of geometry and W vector together: a shrinking pass, then an inflating one.
            Umbrella(px, 0.5);
            Umbrella(py, 0.5);
            Umbrella(wx, 0.5);
            Umbrella(wy, 0.5);
            Umbrella(wz, 0.5);
            Umbrella(px, -0.53);
            Umbrella(py, -0.53);
            Umbrella(wx, -0.53);
            Umbrella(wy, -0.53);
            Umbrella(wz, -0.53);
        }

        // Fit on the smoothed nodes' own chords.
        var knots = new double[samples + 1];
        for (var sample = 0; sample < samples; sample++)
        {
            var next = (sample + 1) % samples;
            var ex = px[next] - px[sample];
            var ey = py[next] - py[sample];
            knots[sample + 1] = knots[sample] + Math.Sqrt(ex * ex + ey * ey);
        }

        // All samples collapsed to one point after smoothing; a zero-length knot span cannot be
        // fitted.
        if (!(knots[samples] > 0.0))
        {
            _spline = null;
            return;
        }

        // Ratio of smoothed chord length to polygon perimeter; e.g. perimeter 100 with chords
        // summing to 97 gives 0.97.
        _seedScale = knots[samples] / perimeter;
        _spline = new ClosedSpline(knots, [px, py, wx, wy, wz]);
    }

    /// <summary>Projects a point onto the spline by Newton's method, seeded from the polygon's nearest
    /// point: returns the parameter, its interval, the foot, the unit normal and the signed distance.
    /// Step length is capped by the seed distance; when the converged foot lies too far away, the seed
    /// parameter is used instead. Returns false when there is no usable seed or tangent.</summary>
    private bool Locate(double px, double py, out double u, out double d,
        out double fx, out double fy, out double nx, out double ny, out int interval)
    {
        u = 0.0;
        d = double.NegativeInfinity;
        double distance, tau, tx, ty, secondDerivative, tangentLength;
        fx = fy = nx = ny = u = 0.0;
        interval = 0;
        if (!Nearest(px, py, out var segment, out tau, out distance))
        {
            return false;
        }

        if (_spline is null)
        {
            return false;
        }

        var total = _spline.Length;
        // Arc length on the polygon scaled into the spline's chord parameter, since smoothing
        // shortens the loop and the knots measure the smoothed chords.
        u = (_cumulative[segment] + tau * Length[segment]) * _seedScale;
        var seed = u;
        for (var iteration = 0; iteration < 12; iteration++)
        {
            interval = _spline.Interval(ref u);
            _spline.Evaluate(0, interval, u, out var cx, out var cdx, out var cddx);
            _spline.Evaluate(1, interval, u, out var cy, out var cdy, out var cddy);
            var rx = px - cx;
            var ry = py - cy;
            var g = rx * cdx + ry * cdy;
            var h = -(cdx * cdx + cdy * cdy) + rx * cddx + ry * cddy;
            // A vanishing second derivative of the squared distance gives no usable Newton step,
            // so iteration stops at the current u.
            if (!(Math.Abs(h) > 1e-14))
            {
                break;
            }

            var step = -g / h;
            // Caps each Newton step at half the seed distance plus one, so a near-zero or
            // wrong-signed h cannot throw u to a far part of the loop; a seed 4 away allows steps
            // of at most 3.
            if (Math.Abs(step) > 0.5 * distance + 1.0)
            {
                step = Math.Sign(step) * (0.5 * distance + 1.0);
            }

            u += step;
            if (Math.Abs(step) < 1e-13 * total)
            {
                break;
            }
        }

        interval = _spline.Interval(ref u);
        _spline.Evaluate(0, interval, u, out fx, out tx, out secondDerivative);
        _spline.Evaluate(1, interval, u, out fy, out ty, out secondDerivative);
        tangentLength = Math.Sqrt(tx * tx + ty * ty);
        if (!(tangentLength > 1e-12))
        {
            return false;
        }

        // The tangent rotated a quarter turn counterclockwise; d is positive on that side.
        nx = -ty / tangentLength;
        ny = tx / tangentLength;
        d = (px - fx) * nx + (py - fy) * ny;
        // If the converged foot is farther than the polygon's nearest point by more than 0.5 plus
        // 5 %, Newton has jumped to another branch; e.g. seed distance 10 allows at most 11.
        if (Math.Sqrt((px - fx) * (px - fx) + (py - fy) * (py - fy)) > distance + 0.5 + 0.05 * distance)
        {
            // Falls back to the seed parameter; tangentLength is not checked again here, so a zero
            // tangent at the seed gives a non-finite normal.
            u = seed;
            interval = _spline.Interval(ref u);
            _spline.Evaluate(0, interval, u, out fx, out tx, out secondDerivative);
            _spline.Evaluate(1, interval, u, out fy, out ty, out secondDerivative);
            tangentLength = Math.Sqrt(tx * tx + ty * ty);
            nx = -ty / tangentLength;
            ny = tx / tangentLength;
            d = (px - fx) * nx + (py - fy) * ny;
        }

        return true;
    }

    /// <summary>Projects a point onto the fitted contour and returns the foot, the unit normal, the
    /// signed distance and the unit W vector interpolated at the foot.</summary>
    public bool Foot(double px, double py, out double fx, out double fy, out double nx, out double ny, out double d,
        out double wx, out double wy, out double wz)
    {
        if (!Locate(px, py, out var u, out d, out fx, out fy, out nx, out ny, out var interval))
        {
            wx = wy = wz = 0.0;
            return false;
        }

        _spline!.Evaluate(2, interval, u, out wx, out _, out _);
        _spline.Evaluate(3, interval, u, out wy, out _, out _);
        _spline.Evaluate(4, interval, u, out wz, out _, out _);
        // The interpolated W vector can shrink or cancel after blending and smoothing; a near-zero
        // result returns false instead of a direction.
        var length = Math.Sqrt(wx * wx + wy * wy + wz * wz);
        if (!(length > 1e-12))
        {
            return false;
        }

        wx /= length;
        wy /= length;
        wz /= length;
        return true;
    }
}
