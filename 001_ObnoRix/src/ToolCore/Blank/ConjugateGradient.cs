/*
 * Solves sparse symmetric linear systems and answers nearest-point queries against triangle and
 * segment sets. ConjugateGradient runs Jacobi-preconditioned conjugate gradient on a SparseSym
 * matrix. NormalEquationSolver solves the damped system (H·H + lambda·D)x = -gradient: when asked
 * and the system is small enough it first tries a dense or banded Cholesky factorization, and
 * otherwise uses conjugate gradient with a scalar or 2×2 block preconditioner. Both solvers take
 * the caller's x as the starting guess, update it in place and report a CgResult with a relative
 * residual. TriangleGrid and SegmentGrid bucket primitives into a uniform hash grid over the node
 * bounds and search outward in cubic shells of cells for the closest point.
 */
namespace ToolCore.Blank;

using System;
using System.Collections.Generic;

/// <summary>Conjugate gradient for a positive definite sparse symmetric system.</summary>
public static class ConjugateGradient
{
    /// <summary>
    /// Uses x as the starting guess and overwrites it with the iterate, so b and x need length
    /// a.Size. Each iteration costs one matrix product. The loop stops on a relative residual
    /// ||r||/||b|| below tolerance, on non-positive curvature p·Ap, or after maxIterations. Every
    /// exit except a zero right-hand side reports Residual as ||r||/||b||.
    /// </summary>
    public static CgResult Solve(SparseSym a, double[] b, double[] x, int maxIterations, double tolerance)
    {
        int n = a.Size;
        double[] r = new double[n], z = new double[n], p = new double[n], q = new double[n];
        double[] diag = new double[n];
        for (int i = 0; i < n; i++)
        {
            double d = a.Diagonal(i);
            // The Jacobi preconditioner stores the reciprocal magnitude of each diagonal entry, so
            // a diagonal of -4 gives 0.25. Taking the absolute value keeps the preconditioner
            // positive. Entries with magnitude at or below 1e-300 use 1 instead of dividing by
            // almost nothing.
            diag[i] = Math.Abs(d) > 1e-300 ? 1.0 / Math.Abs(d) : 1.0;
        }
        // q serves as scratch for A·x, so the starting residual r = b - A·x reflects the incoming
        // guess rather than zero.
        a.Multiply(x, q);
        for (int i = 0; i < n; i++)
        {
            r[i] = b[i] - q[i];
        }
        double bn = Norm(b);
        // A zero right-hand side returns at once as converged and leaves x exactly as passed in.
        // This also avoids dividing by ||b|| below.
        if (bn <= 0)
        {
            return new CgResult { Converged = true, Iterations = 0, Residual = 0 };
        }
        // The first search direction is the preconditioned residual z = M⁻¹r.
        for (int i = 0; i < n; i++)
        {
            z[i] = diag[i] * r[i];
            p[i] = z[i];
        }
        // rho = r·z is carried across iterations because beta needs the previous value.
        double rho = Dot(r, z);
        for (int it = 1; it <= maxIterations; it++)
        {
            a.Multiply(p, q);
            double pq = Dot(p, q);
            // A non-positive p·Ap means A is not positive definite along p, or p has vanished, so
            // alpha would be meaningless. x keeps the updates from earlier iterations, and
            // NegativeCurvature tells the caller which case ended the solve.
            if (pq <= 0)
            {
                return new CgResult { Converged = false, Iterations = it, Residual = Norm(r) / bn, NegativeCurvature = true };
            }
            // x and r move together by the same step, so r stays equal to b - A·x without a second
            // matrix product.
            double alpha = rho / pq;
            for (int i = 0; i < n; i++)
            {
                x[i] += alpha * p[i];
                r[i] -= alpha * q[i];
            }
            // The test comes after the update. For example, ||b|| = 10 and ||r|| = 0.05 give rel =
            // 0.005, which passes a tolerance of 0.01.
            double rel = Norm(r) / bn;
            if (rel < tolerance)
            {
                return new CgResult { Converged = true, Iterations = it, Residual = rel };
            }
            for (int i = 0; i < n; i++)
            {
                z[i] = diag[i] * r[i];
            }
            double rhoNext = Dot(r, z);
            // Dividing the new r·z by the old one gives beta, which builds the next direction from
            // z plus a multiple of the previous p.
            double beta = rhoNext / rho;
            rho = rhoNext;
            for (int i = 0; i < n; i++)
            {
                p[i] = z[i] + beta * p[i];
            }
        }
        // An exhausted budget reports Iterations = maxIterations with the residual reached so far.
        return new CgResult { Converged = false, Iterations = maxIterations, Residual = Norm(r) / bn };
    }

    /// <summary>
    /// The loop runs over a.Length, so b must be at least as long as a.
    /// </summary>
    static double Dot(double[] a, double[] b)
    {
        double s = 0;
        for (int i = 0; i < a.Length; i++)
        {
            s += a[i] * b[i];
        }
        return s;
    }

    static double Norm(double[] a) => Math.Sqrt(Dot(a, a));
}

/// <summary>Normal-equation PCG for the sparse Gauss-Newton system, with optional dense or banded direct solves.</summary>
public static class NormalEquationSolver
{
    public const int DenseDirectDofLimit = 384;
    public const int BandedDirectDofLimit = 1600;
    public const int BandedDirectFullDurationDofLimit = 1050;
    public const int BandedDirectMediumDurationDofLimit = 1450;
    public const int BandedDirectBandwidthLimit = 132;

    /// <summary>
    /// Solves (H·H + lambda·diag(normalDiagonal))x = -gradient, using the symmetric h as its own
    /// transpose. With useNormalDirect, up to DenseDirectDofLimit unknowns try a dense Cholesky
    /// first. Up to BandedDirectDofLimit unknowns with half bandwidth at most
    /// BandedDirectBandwidthLimit then try a banded one. A factorization that succeeds at any shift
    /// is returned even when its checked residual misses tolerance. Only failure at every shift
    /// falls through to conjugate gradient, which refines x from its incoming value.
    /// </summary>
    public static CgResult Solve(SparseSym h, double[] gradient, double[] x, double lambda, double[] normalDiagonal, int maxIterations, double tolerance, int[]? blockStarts = null, bool useNormalDirect = false)
    {
        int n = h.Size;
        double[] rhs = new double[n];
        for (int i = 0; i < n; i++)
        {
            rhs[i] = -gradient[i];
        }
        if (useNormalDirect)
        {
            if (n <= DenseDirectDofLimit && TryDenseDirect(h, rhs, x, lambda, normalDiagonal, tolerance, out CgResult dense))
            {
                return dense;
            }
            // The half bandwidth is computed only when the dense path was skipped or failed. For
            // example, n = 1200 with half bandwidth 90 qualifies for the banded path, and half
            // bandwidth 140 does not.
            int halfBandwidth = h.NormalHalfBandwidth();
            if (n <= BandedDirectDofLimit && halfBandwidth <= BandedDirectBandwidthLimit && TryBandedDirect(h, rhs, x, lambda, normalDiagonal, tolerance, halfBandwidth, out CgResult banded))
            {
                return banded;
            }
        }
        double[] r = new double[n], z = new double[n], p = new double[n], tmp = new double[n], y = new double[n], diag = new double[n];
        double[]? cross = null, inv00 = null, inv01 = null, inv11 = null;
        double blockDeterminantFloor = 0.0;
        for (int i = 0; i < n; i++)
        {
            blockDeterminantFloor = Math.Max(blockDeterminantFloor, normalDiagonal[i]);
        }
        // The floor is the largest normalDiagonal entry times 1e-12, never below 1e-300, so a
        // largest entry of 1e4 gives 1e-8. The scalar and block tests share this floor, which
        // makes them relative to the problem's scale.
        blockDeterminantFloor = Math.Max(blockDeterminantFloor * 1e-12, 1e-300);
        for (int i = 0; i < n; i++)
        {
            // The scalar preconditioner inverts normalDiagonal·(1+lambda). With normalDiagonal 2
            // and lambda 0.5, d = 3 gives 1/3, and entries at or below the floor use 1.
            double d = normalDiagonal[i] * (1.0 + lambda);
            diag[i] = d > blockDeterminantFloor ? 1.0 / d : 1.0;
        }
        // Each block start a names the unknown pair (a, a+1), so a+1 must be a valid index. After
        // NormalBlockCross, cross[block] is read as the pair's off-diagonal entry a01.
        if (blockStarts is not null && blockStarts.Length > 0)
        {
            int blocks = blockStarts.Length;
            cross = new double[blocks];
            inv00 = new double[blocks];
            inv01 = new double[blocks];
            inv11 = new double[blocks];
            h.NormalBlockCross(blockStarts, cross);
            for (int block = 0; block < blocks; block++)
            {
                int a = blockStarts[block];
                double a00 = normalDiagonal[a] * (1.0 + lambda), a11 = normalDiagonal[a + 1] * (1.0 + lambda), a01 = cross[block];
                // The 2×2 inverse is [a11, -a01; -a01, a00]/det. For a00 = 4, a11 = 2 and a01 = 1,
                // det = 7, giving inv00 = 2/7, inv01 = -1/7 and inv11 = 4/7. The floor, relative
                // to a00·a11, rejects nearly singular pairs.
                double det = a00 * a11 - a01 * a01;
                double detFloor = Math.Max(a00 * a11, blockDeterminantFloor * blockDeterminantFloor) * 1e-12;
                if (a00 > blockDeterminantFloor && a11 > blockDeterminantFloor && det > detFloor)
                {
                    inv00[block] = a11 / det;
                    inv01[block] = -a01 / det;
                    inv11[block] = a00 / det;
                }
                else
                {
                    // inv01 keeps the zero it got from allocation here, so a rejected pair falls
                    // back to the two scalar reciprocals.
                    inv00[block] = diag[a];
                    inv11[block] = diag[a + 1];
                }
            }
        }
        // Apply writes N·x into r, with tmp holding H·x, and the loop then turns r into rhs - N·x.
        Apply(h, x, tmp, r, lambda, normalDiagonal);
        for (int i = 0; i < n; i++)
        {
            r[i] = rhs[i] - r[i];
        }
        double bn = Norm(rhs);
        // A zero gradient returns converged and leaves x unchanged.
        if (bn <= 0)
        {
            return new CgResult { Converged = true, Iterations = 0, Residual = 0 };
        }
        ApplyPreconditioner(r, z, diag, blockStarts, inv00, inv01, inv11);
        Array.Copy(z, p, n);
        double rho = Dot(r, z);
        for (int it = 1; it <= maxIterations; it++)
        {
            Apply(h, p, tmp, y, lambda, normalDiagonal);
            double pq = Dot(p, y);
            // Non-positive curvature ends the solve with Converged false and keeps the progress
            // made so far in x.
            if (pq <= 0)
            {
                return new CgResult { Converged = false, Iterations = it, Residual = Norm(r) / bn };
            }
            double alpha = rho / pq;
            for (int i = 0; i < n; i++)
            {
                x[i] += alpha * p[i];
                r[i] -= alpha * y[i];
            }
            double rel = Norm(r) / bn;
            if (rel < tolerance)
            {
                return new CgResult { Converged = true, Iterations = it, Residual = rel };
            }
            ApplyPreconditioner(r, z, diag, blockStarts, inv00, inv01, inv11);
            double nextRho = Dot(r, z);
            double beta = nextRho / rho;
            rho = nextRho;
            for (int i = 0; i < n; i++)
            {
                p[i] = z[i] + beta * p[i];
            }
        }
        return new CgResult { Converged = false, Iterations = maxIterations, Residual = Norm(r) / bn };
    }

    /// <summary>
    /// Computes y = H(Hx) + lambda·d∘x, with tmp holding the intermediate Hx. A lambda of zero or
    /// below adds no damping term.
    /// </summary>
    static void Apply(SparseSym h, double[] x, double[] tmp, double[] y, double lambda, double[] d)
    {
        h.Multiply(x, tmp);
        h.Multiply(tmp, y);
        if (lambda > 0)
        {
            for (int i = 0; i < y.Length; i++)
            {
                y[i] += lambda * d[i] * x[i];
            }
        }
    }

    /// <summary>
    /// Every entry first gets the scalar reciprocal. Then each block pair is overwritten by its 2×2
    /// product, so block values replace the scalar ones for those unknowns. If any block array is
    /// null, only the scalar pass applies.
    /// </summary>
    static void ApplyPreconditioner(double[] r, double[] z, double[] scalarInv, int[]? blockStarts, double[]? blockInv00, double[]? blockInv01, double[]? blockInv11)
    {
        for (int i = 0; i < r.Length; i++)
        {
            z[i] = scalarInv[i] * r[i];
        }
        if (blockStarts is not null && blockInv00 is not null && blockInv01 is not null && blockInv11 is not null)
        {
            for (int block = 0; block < blockStarts.Length; block++)
            {
                int i = blockStarts[block];
                double r0 = r[i], r1 = r[i + 1];
                z[i] = blockInv00[block] * r0 + blockInv01[block] * r1;
                z[i + 1] = blockInv01[block] * r0 + blockInv11[block] * r1;
            }
        }
    }

    static double Dot(double[] a, double[] b)
    {
        double s = 0;
        for (int i = 0; i < a.Length; i++)
        {
            s += a[i] * b[i];
        }
        return s;
    }

    static double Norm(double[] a) => Math.Sqrt(Dot(a, a));

    static bool TryDenseDirect(SparseSym h, double[] rhs, double[] x, double lambda, double[] normalDiagonal, double tolerance, out CgResult result)
    {
        // The dense normal matrix is built once and reused for every shift, because
        // TryDenseCholesky only reads it and writes a fresh factor.
        double[,] n = h.NormalDense(lambda, normalDiagonal);
        // Shifts are tried in increasing order, each scaled by normalDiagonal[i] on the diagonal.
        // The first that factors is used and reported as NormalDirectShift.
        double[] shifts = new[] { 0.0, 1e-14, 1e-12, 1e-10, 1e-8, 1e-6 };
        foreach (double shift in shifts)
        {
            if (TryDenseCholesky(n, normalDiagonal, shift, out double[,] l))
            {
                int m = rhs.Length;
                double[] y = new double[m];
                // Forward substitution solves L·y = rhs.
                for (int i = 0; i < m; i++)
                {
                    double s = rhs[i];
                    for (int j = 0; j < i; j++)
                    {
                        s -= l[i, j] * y[j];
                    }
                    y[i] = s / l[i, i];
                }
                // Back substitution solves Lᵀ·x = y by reading L transposed as l[j, i]. It
                // overwrites x, so the incoming guess plays no part on this path.
                for (int i = m - 1; i >= 0; i--)
                {
                    double s = y[i];
                    for (int j = i + 1; j < m; j++)
                    {
                        s -= l[j, i] * x[j];
                    }
                    x[i] = s / l[i, i];
                }
                // The residual is recomputed with the unshifted operator rather than the factor.
                // Any error the shift introduced therefore shows up in Residual and Converged.
                double[] hx = new double[m], check = new double[m];
                h.Multiply(x, hx);
                h.Multiply(hx, check);
                if (lambda > 0)
                {
                    for (int i = 0; i < m; i++)
                    {
                        check[i] += lambda * normalDiagonal[i] * x[i];
                    }
                }
                for (int i = 0; i < m; i++)
                {
                    check[i] = rhs[i] - check[i];
                }
                double rhsNorm = Norm(rhs);
                double relative = rhsNorm > 0 ? Norm(check) / rhsNorm : 0.0;
                result = new CgResult { Converged = relative < tolerance, Iterations = 1, Residual = relative, NormalDirectUsed = true, NormalDirectShift = shift };
                return true;
            }
        }
        // When every shift fails, x is untouched and the caller moves on to the next method.
        result = default;
        return false;
    }

    static bool TryBandedDirect(SparseSym h, double[] rhs, double[] x, double lambda, double[] normalDiagonal, double tolerance, int bandwidth, out CgResult result)
    {
        int m = rhs.Length;
        // Band storage keeps entry (i, j), for i - bandwidth ≤ j ≤ i, at [i, i - j], so column 0
        // holds the diagonal.
        double[,] normal = h.NormalBand(lambda, normalDiagonal, bandwidth);
        double[] shifts = new[] { 0.0, 1e-14, 1e-12, 1e-10, 1e-8, 1e-6 };
        foreach (double shift in shifts)
        {
            // A fresh copy is needed for each shift because the factorization works in place and a
            // failed attempt leaves a partial factor behind.
            double[,] l = (double[,])normal.Clone();
            if (TryBandedCholesky(l, normalDiagonal, shift, bandwidth))
            {
                // The forward solve writes y straight into x, reading L(i, j) at l[i, i - j] only
                // inside the band.
                for (int i = 0; i < m; i++)
                {
                    double s = rhs[i];
                    for (int j = Math.Max(0, i - bandwidth); j < i; j++)
                    {
                        s -= l[i, i - j] * x[j];
                    }
                    x[i] = s / l[i, 0];
                }
                // The back solve runs in place over x and reads Lᵀ(i, j) = L(j, i) at l[j, j - i].
                // The bound high stops at the band edge or the last row.
                for (int i = m - 1; i >= 0; i--)
                {
                    double s = x[i];
                    int high = Math.Min(m - 1, i + bandwidth);
                    for (int j = i + 1; j <= high; j++)
                    {
                        s -= l[j, j - i] * x[j];
                    }
                    x[i] = s / l[i, 0];
                }
                double[] hx = new double[m], check = new double[m];
                h.Multiply(x, hx);
                h.Multiply(hx, check);
                if (lambda > 0)
                {
                    for (int i = 0; i < m; i++)
                    {
                        check[i] += lambda * normalDiagonal[i] * x[i];
                    }
                }
                for (int i = 0; i < m; i++)
                {
                    check[i] = rhs[i] - check[i];
                }
                double rhsNorm = Norm(rhs);
                double relative = rhsNorm > 0 ? Norm(check) / rhsNorm : 0.0;
                result = new CgResult { Converged = relative < tolerance, Iterations = 1, Residual = relative, NormalDirectUsed = true, NormalDirectBanded = true, NormalDirectShift = shift, NormalDirectBandwidth = bandwidth };
                return true;
            }
        }
        result = default;
        return false;
    }

    // Banded lower triangular Cholesky in place, with a scaled diagonal shift.
    static bool TryBandedCholesky(double[,] lower, double[] diagonalScale, double shift, int bandwidth)
    {
        int n = lower.GetLength(0);
        double diagonalFloor = 0.0;
        for (int i = 0; i < n; i++)
        {
            diagonalFloor = Math.Max(diagonalFloor, lower[i, 0]);
        }
        // The pivot floor is the largest diagonal times 1e-18, never below 1e-300, so a largest
        // diagonal of 1e6 gives 1e-12. A pivot at or below the floor, or one that is NaN or
        // infinite, rejects this shift.
        diagonalFloor = Math.Max(diagonalFloor * 1e-18, 1e-300);
        for (int i = 0; i < n; i++)
        {
            int low = Math.Max(0, i - bandwidth);
            for (int j = low; j <= i; j++)
            {
                double value = lower[i, i - j];
                if (i == j)
                {
                    value += shift * diagonalScale[i];
                }
                // k starts at max(low, j - bandwidth), the first column where both rows i and j
                // still have band entries, so no product reads outside the band.
                for (int k = Math.Max(low, j - bandwidth); k < j; k++)
                {
                    value -= lower[i, i - k] * lower[j, j - k];
                }
                if (i == j)
                {
                    if (value <= diagonalFloor || double.IsNaN(value) || double.IsInfinity(value))
                    {
                        return false;
                    }
                    lower[i, 0] = Math.Sqrt(value);
                }
                else
                {
                    // This divides by the pivot of row j, which is already final because j < i.
                    // Rows must therefore be factored in increasing order.
                    lower[i, i - j] = value / lower[j, 0];
                }
            }
        }
        return true;
    }

    // Dense lower triangular Cholesky with a scaled diagonal shift.
    static bool TryDenseCholesky(double[,] matrix, double[] diagonalScale, double shift, out double[,] lower)
    {
        int n = matrix.GetLength(0);
        lower = new double[n, n];
        double diagonalFloor = 0.0;
        for (int i = 0; i < n; i++)
        {
            diagonalFloor = Math.Max(diagonalFloor, matrix[i, i]);
        }
        // Uses the same relative pivot floor as the banded factorization.
        diagonalFloor = Math.Max(diagonalFloor * 1e-18, 1e-300);
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j <= i; j++)
            {
                // Only matrix[i, j] with j ≤ i is ever read, so only the lower half of the input
                // has to be filled in.
                double sum = matrix[i, j];
                if (i == j)
                {
                    sum += shift * diagonalScale[i];
                }
                for (int k = 0; k < j; k++)
                {
                    sum -= lower[i, k] * lower[j, k];
                }
                if (i == j)
                {
                    if (sum <= diagonalFloor || double.IsNaN(sum) || double.IsInfinity(sum))
                    {
                        return false;
                    }
                    lower[i, j] = Math.Sqrt(sum);
                }
                else
                {
                    lower[i, j] = sum / lower[j, j];
                }
            }
        }
        return true;
    }
}

/// <summary>Spatial grid for closest-point queries on a triangle mesh.</summary>
internal sealed class TriangleGrid
{
    private readonly V3[] _nodes;
    private readonly Tri[] _tris;
    /// <summary>
    /// Maps a cell key to the indices of every triangle whose bounding box touches that cell.
    /// </summary>
    private readonly Dictionary<(int, int, int), List<int>> _cells = new();
    /// <summary>
    /// Caches the MinNear result for each home cell, and _nearLock guards this cache alone.
    /// </summary>
    private readonly Dictionary<(int, int, int), double> _nearMin = new();
    private readonly object _nearLock = new();
    private readonly double _cell;
    private readonly V3 _origin;
    private readonly int _maxRing;
    private readonly V3[] _centre;
    /// <summary>
    /// Together with _centre, holds a bounding sphere for each triangle, used to prune candidates
    /// in ClosestPoint.
    /// </summary>
    private readonly double[] _radius;

    /// <summary>
    /// The nodes and tris arrays are kept by reference. Buckets and spheres come from the positions
    /// at construction, so moving nodes afterwards is not reflected in them.
    /// </summary>
    public TriangleGrid(V3[] nodes, Tri[] tris)
    {
        _nodes = nodes;
        _tris = tris;
        Bounds(nodes, out V3 min, out V3 max);
        _origin = min;
        double extent = (max - min).Length;
        double averageEdge = AverageEdge(nodes, tris);
        // For example, extent 100 and an average edge of 0.2 give a cell of max(0.3, 0.390625,
        // 1e-9) = 0.390625, and _maxRing = 256 + 2 = 258. The 1e-9 floor keeps the cell positive
        // when all nodes coincide.
        _cell = Math.Max(Math.Max(averageEdge * 1.5, extent / 256.0), 1e-9);
        _maxRing = (int)Math.Ceiling(extent / _cell) + 2;
        _centre = new V3[tris.Length];
        _radius = new double[tris.Length];
        for (int i = 0; i < tris.Length; i++)
        {
            Tri t = tris[i];
            V3 a = nodes[t.A], b0 = nodes[t.B], c = nodes[t.C];
            V3 centre = new((a.X + b0.X + c.X) / 3, (a.Y + b0.Y + c.Y) / 3, (a.Z + b0.Z + c.Z) / 3);
            _centre[i] = centre;
            // The radius is the distance from the centroid to the farthest vertex, so the sphere
            // encloses the whole triangle.
            _radius[i] = Math.Max((a - centre).Length, Math.Max((b0 - centre).Length, (c - centre).Length));
        }
        for (int i = 0; i < tris.Length; i++)
        {
            Insert(i);
        }
    }

    /// <summary>
    /// Adds the triangle to every cell of its axis-aligned bounding box. This is conservative: some
    /// cells list triangles that do not actually cross them.
    /// </summary>
    private void Insert(int index)
    {
        Tri t = _tris[index];
        V3 a = _nodes[t.A], b = _nodes[t.B], c = _nodes[t.C];
        (int minX, int minY, int minZ) = Cell(new V3(Math.Min(a.X, Math.Min(b.X, c.X)), Math.Min(a.Y, Math.Min(b.Y, c.Y)), Math.Min(a.Z, Math.Min(b.Z, c.Z))));
        (int maxX, int maxY, int maxZ) = Cell(new V3(Math.Max(a.X, Math.Max(b.X, c.X)), Math.Max(a.Y, Math.Max(b.Y, c.Y)), Math.Max(a.Z, Math.Max(b.Z, c.Z))));
        for (int i = minX; i <= maxX; i++)
        {
            for (int j = minY; j <= maxY; j++)
            {
                for (int k = minZ; k <= maxZ; k++)
                {
                    (int, int, int) key = (i, j, k);
                    if (!_cells.TryGetValue(key, out List<int>? values))
                    {
                        _cells[key] = values = new List<int>(4);
                    }
                    values.Add(index);
                }
            }
        }
    }

    /// <summary>
    /// Searches cube shells of growing radius around p's cell. It returns p with triangle -1 when
    /// no triangle is found within _maxRing shells.
    /// </summary>
    public V3 ClosestPoint(V3 p, out int triangle)
    {
        triangle = -1;
        V3 best = p;
        double bestDistance = double.MaxValue;
        (int cx, int cy, int cz) = Cell(p);
        for (int ring = 0; ring <= _maxRing; ring++)
        {
            foreach ((int x, int y, int z) in Shell((cx, cy, cz), ring))
            {
                if (!_cells.TryGetValue((x, y, z), out List<int>? values))
                {
                    continue;
                }
                foreach (int index in values)
                {
                    // No point of the triangle is closer to p than the centre's distance minus the
                    // radius. Once a hit exists, triangles that cannot beat it are skipped.
                    if (bestDistance < double.MaxValue && (_centre[index] - p).Length - _radius[index] > bestDistance)
                    {
                        continue;
                    }
                    Tri t = _tris[index];
                    V3 c = ClosestOnTriangle(p, _nodes[t.A], _nodes[t.B], _nodes[t.C]);
                    double d = (c - p).Length;
                    // On equal distances the lower index wins, so the answer does not depend on
                    // the order of cells or lists. A triangle listed in several cells is simply
                    // re-evaluated to the same result.
                    if (d < bestDistance || (d == bestDistance && index < triangle))
                    {
                        bestDistance = d;
                        best = c;
                        triangle = index;
                    }
                }
            }
            // p lies inside its home cell, so every unvisited cell is at least ring·_cell away.
            // With a cell of 0.5 and ring 2, the search can stop once the best distance is at most
            // 1.0.
            if (triangle >= 0 && bestDistance <= ring * _cell)
            {
                break;
            }
        }
        return best;
    }

    /// <summary>
    /// Tests in turn the regions of vertex A, vertex B, edge AB, vertex C, edge AC and edge BC,
    /// then falls into the interior, using dot products of the edges with p minus each vertex. For
    /// a = (0,0,0), b = (1,0,0), c = (0,1,0) and p = (0.2,0.2,5), the weights are va = 0.6, vb =
    /// 0.2 and vc = 0.2, giving (0.2,0.2,0). Zero denominators use parameter 0, and a zero or NaN
    /// weight sum returns a.
    /// </summary>
    public static V3 ClosestOnTriangle(V3 p, V3 a, V3 b, V3 c)
    {
        V3 ab = b - a, ac = c - a, ap = p - a;
        double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
        if (d1 <= 0 && d2 <= 0)
        {
            return a;
        }
        V3 bp = p - b;
        double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
        if (d3 >= 0 && d4 <= d3)
        {
            return b;
        }
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0)
        {
            double denominator = d1 - d3;
            double t = denominator != 0 ? d1 / denominator : 0;
            return a + t * ab;
        }
        V3 cp = p - c;
        double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
        if (d6 >= 0 && d5 <= d6)
        {
            return c;
        }
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0)
        {
            double denominator = d2 - d6;
            double amount = denominator != 0 ? d2 / denominator : 0;
            return a + amount * ac;
        }
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
        {
            double denominator = (d4 - d3) + (d5 - d6);
            double amount = denominator != 0 ? (d4 - d3) / denominator : 0;
            return b + amount * (c - b);
        }
        double sum = va + vb + vc;
        if (!(Math.Abs(sum) > 0))
        {
            return a;
        }
        double first = vb / sum, second = vc / sum;
        return a + first * ab + second * ac;
    }

    /// <summary>
    /// The floor makes points below the origin give negative indices, so queries outside the bounds
    /// still map to a cell.
    /// </summary>
    private (int, int, int) Cell(V3 p) => ((int)Math.Floor((p.X - _origin.X) / _cell), (int)Math.Floor((p.Y - _origin.Y) / _cell), (int)Math.Floor((p.Z - _origin.Z) / _cell));

    /// <summary>
    /// Returns the smallest triangleValue among triangles in the 27 cells around p's cell, or 0
    /// when none are listed, and caches the result per cell. The key is the cell alone, so a later
    /// call for the same cell returns the stored value whatever array it passes.
    /// </summary>
    public double MinNear(V3 p, double[] triangleValue)
    {
        var home = Cell(p);
        lock (_nearLock)
        {
            if (_nearMin.TryGetValue(home, out double cachedResult))
            {
                return cachedResult;
            }
            double result = double.PositiveInfinity;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (!_cells.TryGetValue((home.Item1 + dx, home.Item2 + dy, home.Item3 + dz), out List<int>? values))
                        {
                            continue;
                        }
                        foreach (int i in values)
                        {
                            if (triangleValue[i] < result)
                            {
                                result = triangleValue[i];
                            }
                        }
                    }
                }
            }
            if (double.IsPositiveInfinity(result))
            {
                result = 0;
            }
            _nearMin[home] = result;
            return result;
        }
    }

    /// <summary>
    /// Yields only cells whose largest axis offset equals ring. Ring 1 has 27 - 1 = 26 cells and
    /// ring 2 has 125 - 27 = 98.
    /// </summary>
    internal static IEnumerable<(int, int, int)> Shell((int x, int y, int z) home, int ring)
    {
        if (ring == 0)
        {
            yield return home;
            yield break;
        }
        for (int dx = -ring; dx <= ring; dx++)
        {
            for (int dy = -ring; dy <= ring; dy++)
            {
                for (int dz = -ring; dz <= ring; dz++)
                {
                    if (Math.Abs(dx) == ring || Math.Abs(dy) == ring || Math.Abs(dz) == ring)
                    {
                        yield return (home.x + dx, home.y + dy, home.z + dz);
                    }
                }
            }
        }
    }

    internal static void Bounds(V3[] nodes, out V3 min, out V3 max)
    {
        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (V3 p in nodes)
        {
            if (p.X < minX)
            {
                minX = p.X;
            }
            if (p.X > maxX)
            {
                maxX = p.X;
            }
            if (p.Y < minY)
            {
                minY = p.Y;
            }
            if (p.Y > maxY)
            {
                maxY = p.Y;
            }
            if (p.Z < minZ)
            {
                minZ = p.Z;
            }
            if (p.Z > maxZ)
            {
                maxZ = p.Z;
            }
        }
        // With no nodes, the sentinel extremes would remain, so both corners are set to the origin
        // instead.
        if (nodes.Length == 0)
        {
            minX = minY = minZ = maxX = maxY = maxZ = 0;
        }
        min = new V3(minX, minY, minZ);
        max = new V3(maxX, maxY, maxZ);
    }

    /// <summary>
    /// Each triangle contributes the mean of its three edge lengths, so edges of 3, 4 and 5 add 4.
    /// With no triangles the result is 1.
    /// </summary>
    private static double AverageEdge(V3[] nodes, Tri[] tris)
    {
        if (tris.Length == 0)
        {
            return 1;
        }
        double sum = 0;
        foreach (Tri t in tris)
        {
            sum += ((nodes[t.B] - nodes[t.A]).Length + (nodes[t.C] - nodes[t.B]).Length + (nodes[t.A] - nodes[t.C]).Length) / 3.0;
        }
        return sum / tris.Length;
    }
}

/// <summary>Spatial grid for closest-point queries on line segments.</summary>
internal sealed class SegmentGrid
{
    private readonly V3[] _nodes;
    private readonly List<(int A, int B)> _segments;
    private readonly Dictionary<(int, int, int), List<int>> _cells = new();
    private readonly double _cell;
    private readonly V3 _origin;
    private readonly int _maxRing;

    public SegmentGrid(V3[] nodes, List<(int, int)> segments)
    {
        _nodes = nodes;
        _segments = segments;
        TriangleGrid.Bounds(nodes, out V3 min, out V3 max);
        _origin = min;
        double extent = (max - min).Length, total = 0;
        foreach ((int a, int b) in segments)
        {
            total += (nodes[b] - nodes[a]).Length;
        }
        double average = segments.Count > 0 ? total / segments.Count : extent;
        // Sizes cells like TriangleGrid but from mean segment length, falling back to the extent
        // when there are no segments. For example, a mean of 2 and an extent of 100 give a cell of
        // max(3, 0.390625) = 3.
        _cell = Math.Max(Math.Max(average * 1.5, extent / 256.0), 1e-9);
        _maxRing = (int)Math.Ceiling(extent / _cell) + 2;
        for (int i = 0; i < segments.Count; i++)
        {
            Insert(i);
        }
    }

    public int Count => _segments.Count;

    private void Insert(int index)
    {
        V3 a = _nodes[_segments[index].A], b = _nodes[_segments[index].B];
        (int minX, int minY, int minZ) = Cell(new V3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z)));
        (int maxX, int maxY, int maxZ) = Cell(new V3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z)));
        for (int ix = minX; ix <= maxX; ix++)
        {
            for (int iy = minY; iy <= maxY; iy++)
            {
                for (int iz = minZ; iz <= maxZ; iz++)
                {
                    (int, int, int) key = (ix, iy, iz);
                    if (!_cells.TryGetValue(key, out List<int>? values))
                    {
                        _cells[key] = values = new List<int>(2);
                    }
                    values.Add(index);
                }
            }
        }
    }

    /// <summary>
    /// Uses the same shell search and stop rule as TriangleGrid but without sphere pruning. Because
    /// of the strict comparison, the first segment found keeps a tie. The method returns p when
    /// nothing is found.
    /// </summary>
    public V3 ClosestPoint(V3 p)
    {
        V3 best = p;
        double bestDistance = double.MaxValue;
        bool found = false;
        (int cx, int cy, int cz) = Cell(p);
        for (int ring = 0; ring <= _maxRing; ring++)
        {
            foreach ((int x, int y, int z) in TriangleGrid.Shell((cx, cy, cz), ring))
            {
                if (!_cells.TryGetValue((x, y, z), out List<int>? values))
                {
                    continue;
                }
                foreach (int segmentIndex in values)
                {
                    V3 c = ClosestOnSegment(p, _nodes[_segments[segmentIndex].A], _nodes[_segments[segmentIndex].B]);
                    double d = (c - p).Length;
                    if (d < bestDistance)
                    {
                        bestDistance = d;
                        best = c;
                        found = true;
                    }
                }
            }
            if (found && bestDistance <= ring * _cell)
            {
                break;
            }
        }
        return best;
    }

    /// <summary>
    /// Projects p onto the line and clamps the parameter to [0, 1]. For a = (0,0,0), b = (2,0,0)
    /// and p = (3,1,0), t = 6/4 = 1.5 is clamped to 1, giving b. A zero-length segment, or a NaN
    /// length, returns a.
    /// </summary>
    public static V3 ClosestOnSegment(V3 p, V3 a, V3 b)
    {
        V3 direction = b - a;
        double lengthSquared = direction.Dot(direction);
        if (!(lengthSquared > 0))
        {
            return a;
        }
        double t = (p - a).Dot(direction) / lengthSquared;
        if (t < 0)
        {
            t = 0;
        }
        if (t > 1)
        {
            t = 1;
        }
        return a + t * direction;
    }

    private (int, int, int) Cell(V3 p) => ((int)Math.Floor((p.X - _origin.X) / _cell), (int)Math.Floor((p.Y - _origin.Y) / _cell), (int)Math.Floor((p.Z - _origin.Z) / _cell));
}

/// <summary>Settings for surface flattening.</summary>
public sealed class SurfaceFlattenOptions
{
    public int MaxIterations = 3000;
    public double TimeBudgetSeconds = 120;
    public double StrainLimit = 0.010;
    public double DevelopableStrainThreshold = 0.001;
    public bool CheckFlatOverlap = true;
    public double OutlineToleranceMm = FlatOutline.DefaultToleranceMm;
    public double OutlineCornerAngleDeg = FlatOutline.DefaultCornerAngleDeg;
    public double MaximumBoundaryLogStrain = BoundaryDeformationCheck.DefaultMaximumAbsLogStrain;
    public double PositionToleranceMm;
    public long MaxDirectSolverEntries = 40000000;
    public V3? Anchor;
    public V3? AlignDirection;
    public FlattenStart ForceStart;
    public V3[]? CornerNormals;
    public bool PreserveBoundaryLengths = true;
    public IReadOnlyDictionary<(int, int), double>? BoundaryLengths;
    public double BoundaryStiffness = 1e6;
    public int MaxBoundaryIterations = 100;
    public double MaxFreePerimeterErrorForBoundary = 0.15;
    public FlattenMaterial? Material;
    public bool PreserveCorners;

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Value fields are copied, while reference fields such
    /// as CornerNormals and BoundaryLengths still point to the same objects as the original.
    /// </summary>
    public SurfaceFlattenOptions Clone() => (SurfaceFlattenOptions)MemberwiseClone();
}

/// <summary>Boundary vertex with its previous and next neighbours and a target value.</summary>
internal readonly struct BoundaryCorner
{
    public readonly int C, P, N;
    public readonly double Target;
    public readonly bool IsCorner;

    /// <summary>
    /// Stores the arguments as given, without validation.
    /// </summary>
    public BoundaryCorner(int c, int p, int n, double target, bool isCorner)
    {
        C = c;
        P = p;
        N = n;
        Target = target;
        IsCorner = isCorner;
    }
}
