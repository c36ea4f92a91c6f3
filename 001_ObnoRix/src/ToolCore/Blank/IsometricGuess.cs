using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>
    /// Bản đồ đẳng cự (chiều dài cạnh được giữ) của lưới, bắt đầu từ vị trí phẳng hiện có:
    /// lặp xen kẽ giữa việc kéo từng cạnh về chiều dài đích và giải hệ Laplace cho toạ độ mới,
    /// sao cho sai số chiều dài cạnh nhỏ nhất.
    /// </summary>
    public static class IsometricGuess
    {
        public const int DefaultIterations = 800;
        public const double DefaultTolerance = 1e-10; // chênh lệch chiều dài cạnh theo tỉ lệ

        /// <summary>
        /// Nắn lại toạ độ phẳng của lưới để chiều dài cạnh khớp chiều dài đích; dừng khi sai số
        /// đủ nhỏ hoặc không còn giảm.
        /// </summary>
        public static void Relax(TriMesh mesh, int iterations = DefaultIterations)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            int n = mesh.NodeCount;
            // Fewer than three nodes cannot form a triangle, so the flat coordinates are left
            // unchanged.
            if (n < 3) return;

            var edges = BuildEdges(mesh, out var targetLength);
            if (edges.Count == 0) return;

            var laplacian = BuildLaplacian(n, edges);
            // The graph Laplacian only fixes positions up to a shared shift, so pinning node 0
            // gives one solution and keeps the layout from drifting.
            laplacian.FixDof(0); // ghim một đỉnh để mặt không trôi tự do

            var bx = new double[n]; var by = new double[n];
            var x = new double[n]; var y = new double[n];

            // Shifting everything so node 0 sits at the origin matches the pin, which holds node 0
            // at zero.
            var origin = mesh.Flat[0];
            for (int i = 0; i < n; i++)
            {
                x[i] = mesh.Flat[i].X - origin.X;
                y[i] = mesh.Flat[i].Y - origin.Y;
            }

            double bestError = double.MaxValue;
            int stalled = 0;
            for (int it = 0; it < iterations; it++)
            {
                Array.Clear(bx, 0, n);
                Array.Clear(by, 0, n);
                for (int e = 0; e < edges.Count; e++)
                {
                    int u = edges[e].a, v = edges[e].b;
                    double dx = x[u] - x[v], dy = y[u] - y[v];
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    // If the two ends coincide there is no direction, so (1,0) is used to keep the
                    // division finite and push the ends apart.
                    if (d < 1e-12) { dx = 1; dy = 0; d = 1; }

                    // This is the factor that scales the current edge to its target. For example,
                    // current length 2 and target 3 give 1.5, so the edge vector (2,0) becomes
                    // (3,0).
                    double target = targetLength[e] / d;
                    double cx = dx * target, cy = dy * target;
                    // The two ends get opposite contributions, so the right-hand side sums to zero
                    // over the mesh, as the Laplacian system needs.
                    bx[u] += cx; by[u] += cy; bx[v] -= cx; by[v] -= cy;
                }
                // The pinned row's right-hand side must be zero, or node 0 would move off the
                // origin.
                bx[0] = 0; by[0] = 0; // cố định lại gốc

                // x and y are solved separately with the same matrix. At least 200 solver
                // iterations are allowed even on small meshes.
                ConjugateGradient.Solve(laplacian, bx, x, Math.Max(200, n), DefaultTolerance);
                ConjugateGradient.Solve(laplacian, by, y, Math.Max(200, n), DefaultTolerance);
                // The error is checked only every 16th iteration, because each check rebuilds the
                // edge list.
                if ((it & 15) == 15)
                {
                    for (int i = 0; i < n; i++) mesh.Flat[i] = new V2(x[i], y[i]);
                    double error = WorstEdgeError(mesh);
                    if (error <= DefaultTolerance) break;
                    // If an improvement under 0.1% happens three checks in a row (48 iterations),
                    // the loop stops. bestError still takes the latest error even when it got
                    // worse.
                    if (error >= bestError * 0.999)
                    { if (++stalled >= 3) break; }
                    else { stalled = 0; }
                    bestError = error;
                }
            }

            // The mesh is written again because the loop may end between checks.
            for (int i = 0; i < n; i++) mesh.Flat[i] = new V2(x[i], y[i]);
        }

        /// <summary>Sai số chiều dài cạnh lớn nhất so với cạnh gốc của nó.</summary>
        public static double WorstEdgeError(TriMesh mesh)
        {
            var edges = BuildEdges(mesh, out var target);
            double worst = 0.0;
            for (int e = 0; e < edges.Count; e++)
            {
                V2 d = mesh.Flat[edges[e].a] - mesh.Flat[edges[e].b];
                double len = d.Length;
                // Edges with near-zero target length are skipped so the ratio never divides by
                // zero.
                if (target[e] > 1e-12)
                    worst = Math.Max(worst, Math.Abs(len - target[e]) / target[e]);
            }
            return worst;
        }

        /// <summary>
        /// Các cạnh của lưới và chiều dài đích của mỗi cạnh: lấy từ mặt thực, hoặc nếu có toạ độ
        /// cục bộ từng tam giác thì lấy trung bình các chiều dài cục bộ của cạnh đó.
        /// </summary>
        private static List<(int a, int b)> BuildEdges(TriMesh mesh, out double[] lengths)
        {
            var seen = new HashSet<(int, int)>();
            var list = new List<(int, int)>();
            void Add(int p, int q)
            {
                // The endpoint order is normalised so an edge shared by two triangles is counted
                // only once.
                var k = p < q ? (p, q) : (q, p);
                if (seen.Add(k)) list.Add(k);
            }
            foreach (var t in mesh.Triangles)
            {
                Add(t.A, t.B); Add(t.B, t.C); Add(t.C, t.A);
            }
            lengths = new double[list.Count];
            for (int e = 0; e < list.Count; e++)
                lengths[e] = (mesh.Final[list[e].Item1] - mesh.Final[list[e].Item2]).Length;
            var local = mesh.FinalLocal;
            if (local != null)
            {
                var acc = new Dictionary<(int, int), (double sum, int count)>(list.Count);
                for (int i = 0; i < mesh.TriangleCount; i++)
                {
                    var t = mesh.Triangles[i];
                    var v = new[] { t.A, t.B, t.C };
                    for (int k = 0; k < 3; k++)
                    {
                        int p = v[k], q = v[(k + 1) % 3];
                        var key = p < q ? (p, q) : (q, p);
                        // local holds three points per triangle in A, B, C order. The edge length
                        // comes from that triangle's own layout and is averaged over the triangles
                        // sharing the edge, so 2.0 and 2.2 give 2.1.
                        double len = (local[3 * i + (k + 1) % 3] - local[3 * i + k]).Length;
                        acc[key] = acc.TryGetValue(key, out var p0)
                            ? (p0.sum + len, p0.count + 1) : (len, 1);
                    }
                }
                for (int e = 0; e < list.Count; e++)
                    if (acc.TryGetValue(list[e], out var av) && av.count > 0)
                        lengths[e] = av.sum / av.count;
            }
            return list;
        }

        private static SparseSym BuildLaplacian(int n, List<(int a, int b)> edges)
        {
            var m = new SparseSym(n);
            foreach (var (a, b) in edges)
            {
                // Each unique edge adds 1 to both diagonals and -1 off the diagonal, so each
                // diagonal entry equals the node's degree.
                m.Add(a, a, 1.0); m.Add(b, b, 1.0);
                m.Add(a, b, -1.0); m.Add(b, a, -1.0);
            }
            m.Compress();
            return m;
        }
    }
}
