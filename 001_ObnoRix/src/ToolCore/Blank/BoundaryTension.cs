using System.Collections.Generic;

namespace ToolCore.Blank;

/// <summary>
/// Lực chặn biên. Với mỗi cạnh (p, q) của vòng biên ngoài, theo hướng của tam giác sở hữu nó:
///
///     V += -0.5 · T · o · (p × q)
///
/// o là dấu chiều của vòng ngoài, nên tổng thể năng bằng -T · |diện tích vòng ngoài|;
/// gradient của nó là lực kéo T (N/mm) vuông góc từng cạnh biên, hướng ra ngoài.
/// </summary>
public sealed class BoundaryTension
{
    private readonly TriMesh _mesh;

    /// <summary>Các cạnh (khóa không hướng) của vòng biên có diện tích lớn nhất.</summary>
    private readonly HashSet<(int, int)> _outerEdges;

    /// <summary>+1 nếu diện tích có dấu của vòng ngoài không âm, ngược lại -1.</summary>
    private readonly double _orientation;

    private BoundaryTension(
        TriMesh mesh,
        HashSet<(int, int)> outerEdges,
        double orientation,
        double tensionNPerMm)
    {
        _mesh = mesh;
        _outerEdges = outerEdges;
        _orientation = orientation;
        TensionNPerMm = tensionNPerMm;
    }

    /// <summary>Cường độ T, N/mm.</summary>
    public double TensionNPerMm { get; }

    /// <summary>Tổng chiều dài phẳng của biên ngoài lưới hiện tại.</summary>
    public double BoundaryLengthMm
    {
        get
        {
            double length = 0;
            foreach (var edge in _outerEdges)
            {
                int a = edge.Item1;
                int b = edge.Item2;
                length += (_mesh.Flat[b] - _mesh.Flat[a]).Length;
            }
            return length;
        }
    }

    public int LoadedEdgeCount => _outerEdges.Count;

    /// <summary>
    /// Nối các cạnh biên có hướng thành vòng kín, chọn vòng có |diện tích| lớn nhất làm biên ngoài
    /// và renvabex lại chiều của nó.
    /// </summary>
    public static BoundaryTension Create(TriMesh mesh, double tensionNPerMm)
    {
        if (mesh == null) throw new System.ArgumentNullException(nameof(mesh));
        if (!(tensionNPerMm > 0) || double.IsNaN(tensionNPerMm) || double.IsInfinity(tensionNPerMm))
            throw new System.ArgumentOutOfRangeException(nameof(tensionNPerMm));
        var uses = new Dictionary<(int A, int B), EdgeUse>();
        foreach (var triangle in mesh.Triangles)
        {
            Add(uses, triangle.A, triangle.B);
            Add(uses, triangle.B, triangle.C);
            Add(uses, triangle.C, triangle.A);
        }
        var next = new Dictionary<int, int>();
        // Each boundary edge keeps the direction it had in its only triangle. On a consistently
        // wound mesh this gives each vertex exactly one successor.
        foreach (var use in uses.Values)
            if (use.Count == 1)
            {
                // A vertex that already has a successor is where two boundary loops touch, so the
                // successor map cannot be built.
                if (next.ContainsKey(use.From))
                    throw new System.InvalidOperationException("Biên lưới phân nhánh — không đặt được lực chặn.");
                next.Add(use.From, use.To);
            }
        if (next.Count < 3)
            throw new System.InvalidOperationException("Lưới không có vòng biên kín để đặt lực chặn.");
        var unvisited = new HashSet<int>(next.Keys);
        List<int> best = null;
        double bestArea = 0;
        while (unvisited.Count > 0)
        {
            int seed = First(unvisited);
            int current = seed;
            var loop = new List<int>();
            do
            {
                // A vertex that is already visited or has no successor means the directed edges do
                // not close into a loop.
                if (!unvisited.Remove(current) || !next.TryGetValue(current, out int following))
                    throw new System.InvalidOperationException("Biên lưới không tạo thành các vòng kín.");
                loop.Add(current);
                current = following;
                if (loop.Count > next.Count)
                    throw new System.InvalidOperationException("Biên lưới bị lặp mà không khép kín.");
            }
            while (current != seed);
            if (loop.Count < 3) continue;
            double area = SignedArea(mesh, loop);
            // Only the loop with the largest absolute area gets tension. Holes and other loops
            // carry no load.
            if (best == null || System.Math.Abs(area) > System.Math.Abs(bestArea))
            {
                best = loop;
                bestArea = area;
            }
        }
        if (best == null || System.Math.Abs(bestArea) <= 1e-18)
            throw new System.InvalidOperationException("Biên ngoài có diện tích bằng không.");
        var outerEdges = new HashSet<(int, int)>();
        for (int i = 0; i < best.Count; i++)
        {
            int a = best[i];
            int b = best[(i + 1) % best.Count];
            outerEdges.Add(Key(a, b));
        }
        // The orientation sign makes o·(p×q) summed over the loop equal twice the positive area,
        // whichever way the loop is wound.
        return new BoundaryTension(mesh, outerEdges, bestArea >= 0 ? 1 : -1, tensionNPerMm);
    }

    /// <summary>
    /// Thể năng lực chặn của một tam giác theo ba đỉnh (a, b, c) của nó: mỗi cạnh thuộc biên ngoài
    /// góp -0.5 · T · o · (p × q) theo thứ tự đỉnh của tam giác, các cạnh còn lại góp 0.
    /// </summary>
    public double ElementPotential(Tri tri, V2 a, V2 b, V2 c)
    {
        double crossSum = 0;
        // A triangle's cross terms use its own vertex order, which matches the direction recorded
        // for the outer loop in Create.
        if (_outerEdges.Contains(Key(tri.A, tri.B))) crossSum += a.Cross(b);
        if (_outerEdges.Contains(Key(tri.B, tri.C))) crossSum += b.Cross(c);
        if (_outerEdges.Contains(Key(tri.C, tri.A))) crossSum += c.Cross(a);
        return -0.5 * TensionNPerMm * _orientation * crossSum;
    }

    /// <summary>Cộng gradient của <see cref="ElementPotential"/> vào vector lực 6 thành phần.</summary>
    internal void AddElementResidual(Tri tri, V2 a, V2 b, V2 c, double[] residual)
    {
        double scale = -0.5 * TensionNPerMm * _orientation;
        if (_outerEdges.Contains(Key(tri.A, tri.B))) AddCrossGradient(0, 1, a, b, scale, residual);
        if (_outerEdges.Contains(Key(tri.B, tri.C))) AddCrossGradient(1, 2, b, c, scale, residual);
        if (_outerEdges.Contains(Key(tri.C, tri.A))) AddCrossGradient(2, 0, c, a, scale, residual);
    }

    internal void AddElementTangent(Tri tri, double[] tangent)
    {
        // The tangent is a row-major 6×6 matrix over (ax, ay, bx, by, cx, cy).
        if (tangent is null || tangent.Length < 36) throw new System.ArgumentException("Cần ma trận tiếp tuyến 6×6.", nameof(tangent));
        double scale = -0.5 * TensionNPerMm * _orientation;
        if (_outerEdges.Contains(Key(tri.A, tri.B))) AddCrossTangent(0, 1, scale, tangent);
        if (_outerEdges.Contains(Key(tri.B, tri.C))) AddCrossTangent(1, 2, scale, tangent);
        if (_outerEdges.Contains(Key(tri.C, tri.A))) AddCrossTangent(2, 0, scale, tangent);
    }

    /// <summary>Gradient của scale · (pu × pv) theo hai đỉnh ở vị trí u và v.</summary>
    private static void AddCrossGradient(int u, int v, V2 pu, V2 pv, double scale, double[] residual)
    {
        // d(p×q)/dp = (q.Y, −q.X) and d(p×q)/dq = (−p.Y, p.X). Both are scaled by the same factor
        // as the potential.
        residual[2 * u] += scale * pv.Y;
        residual[2 * u + 1] -= scale * pv.X;
        residual[2 * v] -= scale * pu.Y;
        residual[2 * v + 1] += scale * pu.X;
    }

    /// <summary>Ma trận Hessian (hằng) của scale · (pu × pv), cộng vào ma trận 6×6.</summary>
    private static void AddCrossTangent(int u, int v, double scale, double[] tangent)
    {
        int ux = 2 * u, uy = ux + 1, vx = 2 * v, vy = vx + 1;
        // The cross product is bilinear, so its Hessian is constant and has entries only between
        // the x and y of different vertices. It needs no current positions.
        tangent[6 * ux + vy] += scale; tangent[6 * vy + ux] += scale;
        tangent[6 * uy + vx] -= scale; tangent[6 * vx + uy] -= scale;
    }

    private static void Add(Dictionary<(int, int), EdgeUse> uses, int from, int to)
    {
        var key = Key(from, to);
        if (uses.TryGetValue(key, out var use))
        {
            // EdgeUse is a struct, so the changed copy has to be written back into the dictionary.
            // The From and To of the first use are kept.
            use.Count++;
            uses[key] = use;
        }
        else
        {
            uses.Add(key, new EdgeUse { Count = 1, From = from, To = to });
        }
    }

    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    private static int First(HashSet<int> values)
    {
        foreach (int value in values) return value;
        return -1;
    }

    private static double SignedArea(TriMesh mesh, List<int> loop)
    {
        double area = 0.0;
        for (int i = 0; i < loop.Count; i++)
            area += mesh.Flat[loop[i]].Cross(mesh.Flat[loop[(i + 1) % loop.Count]]);
        return 0.5 * area;
    }

    private struct EdgeUse
    {
        public int Count, From, To;
    }
}
