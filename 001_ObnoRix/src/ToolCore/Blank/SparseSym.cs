/*
 * Assembles a sparse square matrix and performs the products a least-squares solver needs. Add
 * sums entries into a dictionary, and Compress turns them into compressed rows with columns sorted
 * ascending. Every other method reads that compressed form, so Compress must run first, and Add no
 * longer works after it. The Normal methods build pieces of AᵀA from the stored rows: its
 * diagonal, chosen neighbouring off-diagonals, a dense copy or a lower band, each with optional
 * diagonal damping. Multiply, ShiftDiagonal and FixDof act on A itself.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank;

public sealed class SparseSym
{
    /// <summary>
    /// Below this many rows <see cref="Multiply"/> runs on the calling thread.
    /// </summary>
    public static int ParallelRowThreshold = 4096;

    private readonly int _n;
    /// <summary>
    /// Build-time entries keyed by r·n + c; Compress sets this to null.
    /// </summary>
    private Dictionary<long, double> _build;
    /// <summary>
    /// _rowPtr[r] up to _rowPtr[r+1] bounds row r's slice of _col and _val.
    /// </summary>
    private int[] _rowPtr;
    private int[] _col;
    private double[] _val;

    public int Size => _n;

    public SparseSym(int n)
    {
        _n = n;
        _build = new Dictionary<long, double>(n * 12);
    }

    public void Add(int r, int c, double v)
    {
        // Zeros are not stored, so they never create a structural entry.
        if (v == 0.0) return;
        // The long key keeps r·n from overflowing int, and Compress can decode it only when 0 ≤ c
        // < n. Repeated Adds to one cell are summed: Add(2,3,1.5) then Add(2,3,0.5) stores 2.0.
        long key = (long)r * _n + c;
        _build.TryGetValue(key, out double cur);
        _build[key] = cur + v;
    }

    public void Compress()
    {
        var rows = new List<KeyValuePair<int, double>>[_n];
        for (int i = 0; i < _n; i++) rows[i] = new List<KeyValuePair<int, double>>();
        foreach (var kv in _build)
        {
            int r = (int)(kv.Key / _n);
            int c = (int)(kv.Key % _n);
            rows[r].Add(new KeyValuePair<int, double>(c, kv.Value));
        }
        _build = null;

        _rowPtr = new int[_n + 1];
        int nnz = 0;
        for (int i = 0; i < _n; i++)
        {
            _rowPtr[i] = nnz;
            nnz += rows[i].Count;
        }
        _rowPtr[_n] = nnz;

        _col = new int[nnz];
        _val = new double[nnz];
        int pos = 0;
        for (int i = 0; i < _n; i++)
        {
            // NormalBlockCross and NormalHalfBandwidth rely on these sorted columns for adjacency
            // and for each row's first and last column.
            rows[i].Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var kv in rows[i])
            {
                _col[pos] = kv.Key;
                _val[pos] = kv.Value;
                pos++;
            }
        }
    }

    /// <summary>
    /// y = A·x. Large matrices split their rows over parallel workers; each worker writes disjoint rows.
    /// </summary>
    public void Multiply(double[] x, double[] y)
    {
        if (_n < ParallelRowThreshold)
        {
            MultiplyRows(x, y, 0, _n);
            return;
        }
        // Uses about one worker per 1024 rows, capped by the core count; n = 8192 on 16 cores
        // gives 8 workers of 1024 rows each.
        int workers = Math.Min(Environment.ProcessorCount, Math.Max(1, _n / 1024));
        System.Threading.Tasks.Parallel.For(0, workers, worker =>
        {
            // Row bounds use long arithmetic so n·worker cannot overflow. Consecutive ranges meet
            // exactly, so each row is covered once.
            int from = (int)((long)_n * worker / workers);
            int to = (int)((long)_n * (worker + 1) / workers);
            MultiplyRows(x, y, from, to);
        });
    }

    private void MultiplyRows(double[] x, double[] y, int from, int to)
    {
        for (int r = from; r < to; r++)
        {
            double sum = 0;
            for (int k = _rowPtr[r], end = _rowPtr[r + 1]; k < end; k++)
                sum += _val[k] * x[_col[k]];
            // y is overwritten, not accumulated. x and y must be different arrays, because later
            // rows still read x.
            y[r] = sum;
        }
    }

    /// <summary>
    /// Diagonal of AᵀA — the sum of squares of each row's stored entries.
    /// </summary>
    public void NormalDiagonal(double[] outDiagonal)
    {
        for (int r = 0; r < _n; r++)
        {
            double sum = 0;
            for (int k = _rowPtr[r], end = _rowPtr[r + 1]; k < end; k++)
            {
                double v = _val[k];
                sum += v * v;
            }
            outDiagonal[r] = sum;
        }
    }

    /// <summary>
    /// For each block start s, sums over all rows the products of adjacent stored entries in columns s
    /// and s + 1.
    /// </summary>
    public void NormalBlockCross(int[] blockStarts, double[] outCross)
    {
        if (blockStarts == null) throw new ArgumentNullException(nameof(blockStarts));
        if (outCross == null || outCross.Length < blockStarts.Length)
            throw new ArgumentException("Mảng block đường chéo không đủ dài.", nameof(outCross));

        Array.Clear(outCross, 0, outCross.Length);
        var blockByStart = new int[_n];
        for (int i = 0; i < blockByStart.Length; i++) blockByStart[i] = -1;
        for (int block = 0; block < blockStarts.Length; block++)
        {
            int start = blockStarts[block];
            if (start < 0 || start + 1 >= _n)
                throw new ArgumentOutOfRangeException(nameof(blockStarts));
            // A start listed twice maps to its last block, so the earlier block's entry stays
            // zero.
            blockByStart[start] = block;
        }

        for (int row = 0; row < _n; row++)
        {
            // Only neighbouring stored entries are checked. With sorted columns, the next stored
            // column is the only place col+1 can appear in that row. A row with columns 4 and 5
            // holding 2 and 3 adds 6 to the block that starts at 4.
            for (int k = _rowPtr[row], end = _rowPtr[row + 1]; k + 1 < end; k++)
            {
                int col = _col[k];
                int block = blockByStart[col];
                if (block >= 0 && _col[k + 1] == col + 1)
                    outCross[block] += _val[k] * _val[k + 1];
            }
        }
    }

    /// <summary>
    /// Dense AᵀA with lambda times the given diagonal added to its diagonal.
    /// </summary>
    internal double[,] NormalDense(double lambda, double[] normalDiagonal)
    {
        var dense = new double[_n, _n];
        for (int r = 0; r < _n; r++)
        {
            int start = _rowPtr[r], end = _rowPtr[r + 1];
            for (int p = start; p < end; p++)
                for (int q = start; q <= p; q++)
                {
                    // Row r adds a_rc·a_rk to AᵀA[c,k]. Limiting q to p or less visits each pair
                    // once, and the mirrored write fills the other triangle.
                    int c = _col[p], k = _col[q];
                    double v = _val[p] * _val[q];
                    dense[c, k] += v;
                    if (c != k) dense[k, c] += v;
                }
        }
        // Damping scales each diagonal entry by the caller's normalDiagonal, which needs at least
        // n entries.
        if (lambda > 0)
            for (int i = 0; i < _n; i++) dense[i, i] += lambda * normalDiagonal[i];
        return dense;
    }

    internal int NormalHalfBandwidth()
    {
        int bandwidth = 0;
        for (int r = 0; r < _n; r++)
        {
            int start = _rowPtr[r], end = _rowPtr[r + 1];
            if (start == end) continue;
            // AᵀA[c,k] can be nonzero only when columns c and k share a row, so the widest column
            // span of any row bounds the band. This needs sorted columns.
            bandwidth = Math.Max(bandwidth, _col[end - 1] - _col[start]);
        }
        return bandwidth;
    }

    internal double[,] NormalBand(double lambda, double[] normalDiagonal, int bandwidth)
    {
        var band = new double[_n, bandwidth + 1];
        for (int r = 0; r < _n; r++)
        {
            int start = _rowPtr[r], end = _rowPtr[r + 1];
            for (int p = start; p < end; p++)
                for (int q = start; q <= p; q++)
                {
                    int row = _col[p], col = _col[q];
                    // Lower band storage: band[i, j] holds AᵀA[i, i−j], so column 0 is the
                    // diagonal. A bandwidth smaller than NormalHalfBandwidth would index past the
                    // band.
                    if (row < col) (row, col) = (col, row);
                    band[row, row - col] += _val[p] * _val[q];
                }
        }
        if (lambda > 0)
            for (int i = 0; i < _n; i++) band[i, 0] += lambda * normalDiagonal[i];
        return band;
    }

    /// <summary>Diagonal entry A[i,i] (0 if absent).</summary>
    public double Diagonal(int i)
    {
        int start = _rowPtr[i], end = _rowPtr[i + 1];
        for (int k = start; k < end; k++)
            if (_col[k] == i) return _val[k];
        return 0.0;
    }

    /// <summary>A[i,i] += lambda where the diagonal is stored.</summary>
    public void ShiftDiagonal(double lambda)
    {
        for (int i = 0; i < _n; i++)
        {
            int start = _rowPtr[i], end = _rowPtr[i + 1];
            for (int k = start; k < end; k++)
                if (_col[k] == i) { _val[k] += lambda; break; }
        }
    }

    /// <summary>Zeroes the stored row and column of a degree of freedom and sets its diagonal to 1.</summary>
    public void FixDof(int dof)
    {
        for (int r = 0; r < _n; r++)
        {
            int start = _rowPtr[r], end = _rowPtr[r + 1];
            for (int k = start; k < end; k++)
            {
                int c = _col[k];
                // A row with no stored diagonal gets no new entry, so that row ends up all zero.
                if (r == dof || c == dof)
                    _val[k] = (r == dof && c == dof) ? 1.0 : 0.0;
            }
        }
    }

}
