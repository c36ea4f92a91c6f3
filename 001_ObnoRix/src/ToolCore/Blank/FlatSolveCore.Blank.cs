using System;
using System.Collections.Generic;

namespace ToolCore.Blank;

/// <summary>
/// Cholesky theo <b>vỏ bao</b> của ma trận đối xứng, sau khi sắp xếp lại bằng
/// Cuthill–McKee đảo ngược. Bỏ qua các số 0 bên ngoài vỏ bao, phần bên trong là
/// phép khử Gauss đầy đủ; <see cref="Failure"/> cho biết lí do khi vỏ bao vượt
/// trần hoặc pivot không dương.
/// </summary>
internal sealed class EnvelopeCholesky
{
    /// <summary>Lí do phân tách thất bại.</summary>
    public enum Failure { None, TooLarge, NotPositiveDefinite }

    private readonly int _n;
    private readonly int[] _perm;   // thứ tự mới -> cũ
    private readonly int[] _first;  // cột không khác 0 đầu tiên của hàng (thứ tự mới)
    private readonly long[] _start; // giá trị (i,j), j <= i, nằm ở _val[_start[i] + (j - first[i])]
    private readonly double[] _val; // phía dưới đường chéo, hàng đầy đủ

    private EnvelopeCholesky(int n, int[] perm, int[] first, long[] start, double[] val)
    {
        _n = n;
        _perm = perm;
        _first = first;
        _start = start;
        _val = val;
    }

    public int Size => _n;
    public long EnvelopeEntries => _val.Length;

    /// <summary>Phân tách ma trận đã dựng; <see cref="Failure.None"/> khi thành công.</summary>
    /// <param name="maxEntries">Trần số ô của vỏ bao.</param>
    public static EnvelopeCholesky? TryFactor(SymmetricBuilder a, long maxEntries,
        out Failure reason, out string message)
    {
        reason = Failure.None;
        message = "";
        if (a == null) throw new ArgumentNullException(nameof(a));
        int n = a.Size;
        var pattern = EnvelopePattern.Build(n, Keys(a));
        long entries = pattern.Entries;
        // The second limit keeps the count usable as a .NET array length, which is int-bounded,
        // with some headroom.
        if (entries > maxEntries || entries > int.MaxValue - 64)
        {
            reason = Failure.TooLarge;
            message = "vỏ bao " + entries + " ô vượt trần " + maxEntries;
            return null;
        }
        var val = new double[entries];
        // Keys encode (row, col) as row * n + col. A key written as (i,j) or as (j,i) maps to the
        // same lower-triangle slot, and values landing in one slot add up.
        foreach (var kv in a.Entries)
            val[pattern.Slot((int)(kv.Key / n), (int)(kv.Key % n))] += kv.Value;
        // val now holds the permuted lower triangle, which is factored in place into L.
        return FactorInPlace(pattern, val, out reason, out message);
    }

    private static IEnumerable<long> Keys(SymmetricBuilder a)
    {
        foreach (var kv in a.Entries) yield return kv.Key;
    }

    /// <summary>
    /// Phân tách vỏ bao <paramref name="val"/> theo mẫu <paramref name="pattern"/>.
    /// Vòng trong là tích vô hướng của hai đoạn hàng liền nhau trong vỏ bao.
    /// </summary>
    internal static EnvelopeCholesky? FactorInPlace(EnvelopePattern pattern, double[] val,
        out Failure reason, out string message)
    {
        reason = Failure.None;
        message = "";
        int n = pattern.Size;
        int[] perm = pattern.Perm;
        int[] first = pattern.First;
        long[] start = pattern.Start;
        // Copied before the loop because row i's diagonal is overwritten with its square root once
        // that row is done.
        var diag = new double[n]; // đường chéo gốc, để kiểm tra pivot tương đối
        for (int i = 0; i < n; i++) diag[i] = val[start[i] + (i - first[i])];
        for (int i = 0; i < n; i++)
        {
            long ri = start[i];
            int fi = first[i];
            // Row j < i is already final, so its diagonal holds L[j][j] and not the original
            // value.
            for (int j = fi; j < i; j++)
            {
                long rj = start[j];
                int fj = first[j];
                // Before max(first[i], first[j]) one of the two rows is zero, so the dot product
                // starts there and no index leaves either row.
                int k0 = fi > fj ? fi : fj;
                double s = val[ri + (j - fi)];
                long pi = ri + (k0 - fi), pj = rj + (k0 - fj);
                for (int k = k0; k < j; k++) s -= val[pi++] * val[pj++];
                val[ri + (j - fi)] = s / val[rj + (j - fj)];
            }
            double d = val[ri + (i - fi)];
            // Subtracts the squared off-diagonal entries of row i, i.e. d = A[i][i] - sum
            // L[i][k]^2.
            for (long p = ri, e = ri + (i - fi); p < e; p++) d -= val[p] * val[p];
            double scale = Math.Abs(diag[i]);
            // Pivot không vượt 1e-13 lần đường chéo gốc coi như không xác định dương.
            if (!(d > 1e-13 * scale) || double.IsNaN(d) || double.IsInfinity(d))
            {
                reason = Failure.NotPositiveDefinite;
                // Reports the row in the caller's original numbering, not the permuted one.
                message = "ma trận không xác định dương ở hàng " + perm[i];
                return null;
            }
            val[ri + (i - fi)] = Math.Sqrt(d);
        }
        return new EnvelopeCholesky(n, perm, first, start, val);
    }

    /// <summary>Giải <c>A x = b</c>; <paramref name="b"/> và <paramref name="x"/> theo thứ tự gốc, có thể cùng mảng.</summary>
    public void Solve(double[] b, double[] x)
    {
        // Toàn bộ phép toán trong không gian thứ tự mới, ánh xạ đúng hai lần ở vào/ra.
        var t = new double[_n];
        // Working in a separate buffer is what lets b and x be the same array.
        for (int i = 0; i < _n; i++) t[i] = b[_perm[i]];
        for (int i = 0; i < _n; i++) // L y = b
        {
            long ri = _start[i];
            int fi = _first[i];
            double s = t[i];
            long p = ri;
            // After this loop p points at the diagonal, which is the last entry stored in each
            // row.
            for (int j = fi; j < i; j++) s -= _val[p++] * t[j];
            t[i] = s / _val[p]; // đường chéo đứng cuối hàng
        }
        // The backward pass runs column-wise over the stored rows of L, pushing each solved xi
        // into the earlier unknowns.
        for (int i = _n - 1; i >= 0; i--) // L^T x = y
        {
            long ri = _start[i];
            int fi = _first[i];
            double xi = t[i] / _val[ri + (i - fi)];
            t[i] = xi;
            long p = ri;
            for (int j = fi; j < i; j++) t[j] -= _val[p++] * xi;
        }
        for (int i = 0; i < _n; i++) x[_perm[i]] = t[i];
    }

    // ------------------------------------------------------------------
    //                Sắp xếp lại và cấu trúc vỏ bao
    // ------------------------------------------------------------------

    /// <summary>
    /// Dựng cột không khác 0 đầu tiên và vị trí hàng theo hoán vị từ các khóa của pattern.
    /// </summary>
    internal static long Envelope(int n, IReadOnlyList<long> keys,
        int[] perm, out int[] first, out long[] start)
    {
        var invPos = new int[n]; // chỉ số gốc -> thứ tự mới
        for (int k = 0; k < n; k++) invPos[perm[k]] = k;
        first = new int[n];
        // Starting at i guarantees every row holds its diagonal, even with no key for it.
        for (int i = 0; i < n; i++) first[i] = i;
        foreach (long key in keys)
        {
            int a = invPos[(int)(key / n)], b = invPos[(int)(key % n)];
            // Only the lower triangle is stored, so each pair is oriented as row ≥ column in the
            // new order.
            if (a < b) { int t = a; a = b; b = t; }
            if (b < first[a]) first[a] = b;
        }
        start = new long[n + 1];
        long total = 0;
        for (int i = 0; i < n; i++)
        {
            start[i] = total;
            // Row length is i - first[i] + 1. For example, first = [0,0,1] gives start = [0,1,3]
            // and a total of 5.
            total += i - first[i] + 1;
        }
        start[n] = total;
        return total;
    }

    /// <summary>Đồ thị đối xứng CSR, không gồm đường chéo.</summary>
    internal static void BuildAdjacency(int n, IReadOnlyList<long> keys,
        out int[] adjStart, out int[] adj, out int[] degree)
    {
        degree = new int[n];
        // A duplicate key adds a duplicate neighbour and inflates degree. BFS stays correct
        // because visited nodes are skipped.
        foreach (long key in keys)
        {
            int i = (int)(key / n), j = (int)(key % n);
            if (i == j) continue;
            degree[i]++;
            degree[j]++;
        }
        adjStart = new int[n + 1];
        for (int k = 0; k < n; k++) adjStart[k + 1] = adjStart[k] + degree[k];
        adj = new int[adjStart[n]];
        var fill = new int[n];
        foreach (long key in keys)
        {
            int i = (int)(key / n), j = (int)(key % n);
            if (i == j) continue;
            adj[adjStart[i] + fill[i]++] = j;
            adj[adjStart[j] + fill[j]++] = i;
        }
        // Sorted neighbour lists make the resulting ordering deterministic for the same keys.
        for (int i = 0; i < n; i++) Array.Sort(adj, adjStart[i], degree[i]);
    }

    /// <summary>
    /// Cuthill–McKee đảo ngược, từng thành phần tách rời, với đỉnh gốc
    /// là đỉnh giả ngoại biên của thành phần.
    /// </summary>
    internal static int[] ReverseCuthillMcKee(int n, int[] adjStart, int[] adj, int[] degree)
    {
        var order = new int[n];
        var seen = new bool[n];
        var level = new int[n];
        var stamp = new int[n];
        int stampValue = 0, count = 0;
        var frontier = new List<int>(16);
        // Each pass of the outer loop orders one connected component, so isolated nodes still
        // appear in the ordering exactly once.
        for (int s = 0; s < n; s++)
        {
            if (seen[s]) continue;
            int root = PseudoPeripheral(s, adjStart, adj, degree, level, stamp, ref stampValue);
            int head = count;
            order[count++] = root;
            seen[root] = true;
            while (head < count)
            {
                int u = order[head++];
                frontier.Clear();
                for (int k = adjStart[u]; k < adjStart[u + 1]; k++)
                {
                    if (seen[adj[k]]) continue;
                    seen[adj[k]] = true;
                    frontier.Add(adj[k]);
                }
                // Lower degree first, ties broken by index, so the ordering does not depend on key
                // order.
                frontier.Sort((x, y) => degree[x] != degree[y] ? degree[x].CompareTo(degree[y]) : x.CompareTo(y));
                foreach (int v in frontier) order[count++] = v;
            }
        }
        var perm = new int[n];
        // Reversing the Cuthill–McKee order usually reduces envelope fill compared with the
        // forward order.
        for (int k = 0; k < n; k++) perm[k] = order[n - 1 - k];
        return perm;
    }

    /// <summary>
    /// Đỉnh giả ngoại biên: bắt đầu từ nút bậc nhỏ nhất của thành phần, lặp BFS từ
    /// nút bậc nhỏ nhất ở mức cuối và dừng khi chiều cao không tăng, tối đa 8 lần.
    /// </summary>
    private static int PseudoPeripheral(int seed, int[] adjStart, int[] adj, int[] degree,
        int[] level, int[] stamp, ref int stampValue)
    {
        int pivot = seed;
        int height = Bfs(seed, adjStart, adj, level, stamp, ref stampValue, out var reached);
        foreach (int u in reached)
            if (degree[u] < degree[pivot] || degree[u] == degree[pivot] && u < pivot) pivot = u;
        height = Bfs(pivot, adjStart, adj, level, stamp, ref stampValue, out reached);
        // The cap bounds the extra BFS passes at 8 per component.
        for (int guard = 0; guard < 8; guard++)
        {
            int next = -1;
            foreach (int u in reached)
            {
                if (level[u] != height) continue;
                if (next < 0 || degree[u] < degree[next] ||
                    degree[u] == degree[next] && u < next) next = u;
            }
            if (next < 0) break;
            int h = Bfs(next, adjStart, adj, level, stamp, ref stampValue, out var nextReached);
            // Stops once a new root no longer deepens the level structure.
            if (h <= height) break;
            pivot = next; height = h; reached = nextReached;
        }
        return pivot;
    }

    /// <summary>BFS dùng mảng nhãn thế hệ; <paramref name="level"/> chỉ đúng với các nút mang nhãn hiện tại.</summary>
    private static int Bfs(int root, int[] adjStart, int[] adj, int[] level, int[] stamp,
        ref int stampValue, out List<int> reached)
    {
        // A fresh stamp marks the nodes of this pass, so stamp and level never need clearing
        // between calls.
        stampValue++;
        reached = new List<int> { root };
        stamp[root] = stampValue;
        level[root] = 0;
        int height = 0;
        for (int head = 0; head < reached.Count; head++)
        {
            int u = reached[head];
            for (int k = adjStart[u]; k < adjStart[u + 1]; k++)
            {
                int v = adj[k];
                if (stamp[v] == stampValue) continue;
                stamp[v] = stampValue;
                level[v] = level[u] + 1;
                if (level[v] > height) height = level[v];
                reached.Add(v);
            }
        }
        return height;
    }
}

/// <summary>
/// Cấu trúc vỏ bao có thể dùng chung cho nhiều giá trị cùng pattern.
/// </summary>
internal sealed class EnvelopePattern
{
    public int Size { get; }
    internal int[] Perm { get; }
    internal int[] Inv { get; }
    internal int[] First { get; }
    internal long[] Start { get; }
    public long Entries => Start[Size];

    private EnvelopePattern(int n, int[] perm, int[] first, long[] start)
    {
        Size = n;
        Perm = perm;
        First = first;
        Start = start;
        Inv = new int[n];
        for (int k = 0; k < n; k++) Inv[perm[k]] = k;
    }

    public static EnvelopePattern Build(int n, IEnumerable<long> keys)
    {
        if (n < 1) throw new ArgumentOutOfRangeException(nameof(n));
        // The keys are enumerated three times, so a one-shot sequence must be materialized first.
        var materialized = keys as IReadOnlyList<long> ?? new List<long>(keys);
        EnvelopeCholesky.BuildAdjacency(n, materialized, out var adjStart, out var adj, out var degree);
        var perm = EnvelopeCholesky.ReverseCuthillMcKee(n, adjStart, adj, degree);
        EnvelopeCholesky.Envelope(n, materialized, perm, out var first, out var start);
        return new EnvelopePattern(n, perm, first, start);
    }

    public long Slot(int i, int j)
    {
        // Maps original indices into the new order, then swaps so the row is the larger one,
        // matching the lower-triangle layout.
        int a = Inv[i], b = Inv[j];
        if (a < b)
        {
            int t = a;
            a = b;
            b = t;
        }
        // Entries before First[a] are outside the envelope. Callers only ask for pattern keys,
        // which Envelope placed inside.
        return Start[a] + (b - First[a]);
    }
}

/// <summary>
/// Giải hệ SPD của lưới. Cholesky vỏ bao khi vỏ bao vừa trần cho phép; nếu vỏ bao
/// quá lớn thì chuyển sang gradient liên hợp. Pivot không dương là lỗi, không
/// chuyển nhánh.
/// </summary>
internal sealed class SpdSolver
{
    private readonly EnvelopeCholesky? _direct;
    private readonly SparseSym? _iterative;
    private readonly int _n;
    public string Note { get; private set; } = "";

    private SpdSolver(int n, EnvelopeCholesky? direct, SparseSym? iterative)
    {
        _n = n;
        _direct = direct;
        _iterative = iterative;
    }

    public bool Direct => _direct != null;
    public long EnvelopeEntries => _direct?.EnvelopeEntries ?? 0;

    public static SpdSolver? Create(SymmetricBuilder a, long maxDirectEntries, out string failure)
    {
        failure = "";
        var direct = EnvelopeCholesky.TryFactor(a, maxDirectEntries,
            out var reason, out var message);
        if (direct != null)
            return new SpdSolver(a.Size, direct, null) { Note = "Cholesky vỏ bao " + direct.EnvelopeEntries + " ô" };
        // A non-positive pivot is treated as a real matrix error, so only an oversized envelope
        // falls back to the iterative path.
        if (reason == EnvelopeCholesky.Failure.NotPositiveDefinite)
        {
            failure = message;
            return null;
        }
        var sp = new SparseSym(a.Size);
        int n = a.Size;
        foreach (var kv in a.Entries)
        {
            int i = (int)(kv.Key / n), j = (int)(kv.Key % n);
            sp.Add(i, j, kv.Value);
            // SparseSym receives both halves explicitly, while off-diagonal values are stored once
            // in the builder.
            if (i != j) sp.Add(j, i, kv.Value);
        }
        sp.Compress();
        return new SpdSolver(n, null, sp) { Note = "gradient liên hợp (" + message + ")" };
    }

    public bool Solve(double[] b, double[] x)
    {
        if (_direct != null)
        {
            _direct.Solve(b, x);
            for (int i = 0; i < _n; i++)
                if (double.IsNaN(x[i]) || double.IsInfinity(x[i])) return false;
            return true;
        }
        // The iteration cap scales with size. For example, n = 5000 allows 20000 steps, and small
        // systems still get 1000.
        var result = ConjugateGradient.Solve(_iterative!, b, x, Math.Max(1000, 4 * _n), 1e-12);
        for (int i = 0; i < _n; i++)
            if (double.IsNaN(x[i]) || double.IsInfinity(x[i])) return false;
        // A run without the converged flag is still accepted when the residual is below 1e-9.
        return result.Converged || result.Residual < 1e-9;
    }
}
