using System;
using System.Collections.Generic;

namespace ToolCore.Blank;

/// <summary>
/// Tải mép xén (free-edge load). Minimising the plastic work of the membrane acts on every free edge
/// like a surface tension of magnitude t₀·w (work density × thickness, N/mm) that pulls the blank
/// inward. This load cancels it: each boundary loop L gets an outward tension q_L, with the same
/// potential as <see cref="BoundaryTension"/> per edge (p, q) in the winding of its triangle:
///
///     V += -0.5 · q_L · o · (p × q)
///
/// where o is the orientation sign of the flat mesh. q_L is refreshed from the work density of the
/// triangles along the loop.
/// </summary>
public sealed class FreeEdgeLoad
{
    private readonly TriMesh _mesh;
    private readonly Dictionary<(int, int), int> _edgeLoop;
    private readonly List<(int From, int To, int Triangle)>[] _loops;
    private readonly double[] _tension;
    private readonly double _orientation;

    private FreeEdgeLoad(TriMesh mesh, Dictionary<(int, int), int> edgeLoop,
        List<(int From, int To, int Triangle)>[] loops, double orientation)
    {
        _mesh = mesh;
        _edgeLoop = edgeLoop;
        _loops = loops;
        _orientation = orientation;
        _tension = new double[loops.Length];
    }

    public int LoopCount => _loops.Length;

    public int EdgeCount => _edgeLoop.Count;

    /// <summary>Tension q of the loop, N/mm.</summary>
    public double Tension(int loop) => _tension[loop];

    public void SetTension(int loop, double NPerMm)
    {
        if (double.IsNaN(NPerMm) || double.IsInfinity(NPerMm)) throw new ArgumentOutOfRangeException(nameof(NPerMm));
        _tension[loop] = NPerMm;
    }

    /// <summary>
    /// Builds the load on the free edges of the mesh. Returns null with <paramref name="why"/> set
    /// when the mesh has no free edge, its boundary branches, or its flat area is zero.
    /// </summary>
    public static FreeEdgeLoad Create(TriMesh mesh, out string why)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        why = "";
        var uses = new Dictionary<(int, int), (int Count, int From, int To, int Triangle)>();
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            Tri tri = mesh.Triangles[t];
            Use(uses, tri.A, tri.B, t);
            Use(uses, tri.B, tri.C, t);
            Use(uses, tri.C, tri.A, t);
        }
        var next = new Dictionary<int, (int To, int Triangle)>();
        foreach (var use in uses.Values)
        {
            if (use.Count != 1) continue;
            if (next.ContainsKey(use.From))
            {
                why = "biên lưới phân nhánh tại nút " + use.From + ".";
                return null;
            }
            next.Add(use.From, (use.To, use.Triangle));
        }
        if (next.Count < 3)
        {
            why = "lưới không có mép tự do.";
            return null;
        }

        double signedArea = 0;
        foreach (Tri tri in mesh.Triangles) signedArea += Cst.SignedArea(mesh.Flat[tri.A], mesh.Flat[tri.B], mesh.Flat[tri.C]);
        if (!(Math.Abs(signedArea) > 1e-18))
        {
            why = "diện tích phẳng của lưới bằng không.";
            return null;
        }

        var loops = new List<List<(int From, int To, int Triangle)>>();
        var edgeLoop = new Dictionary<(int, int), int>();
        var unvisited = new HashSet<int>(next.Keys);
        while (unvisited.Count > 0)
        {
            int seed = -1;
            foreach (int v in unvisited) { seed = v; break; }
            int current = seed;
            var loop = new List<(int From, int To, int Triangle)>();
            do
            {
                if (!unvisited.Remove(current) || !next.TryGetValue(current, out var step))
                {
                    why = "biên lưới không khép thành vòng kín.";
                    return null;
                }
                loop.Add((current, step.To, step.Triangle));
                current = step.To;
            }
            while (current != seed);
            foreach (var e in loop) edgeLoop[Key(e.From, e.To)] = loops.Count;
            loops.Add(loop);
        }
        return new FreeEdgeLoad(mesh, edgeLoop, loops.ToArray(), signedArea > 0 ? 1 : -1);
    }

    /// <summary>
    /// Sets each loop's tension to t₀ times the length-weighted mean work density of the triangles
    /// along it. Triangles whose density is NaN (inverted, bad work) are skipped; a loop with none
    /// left keeps its tension.
    /// </summary>
    public void Refresh(double thickness0, Func<int, double> workDensityPerTriangle)
    {
        if (workDensityPerTriangle == null) throw new ArgumentNullException(nameof(workDensityPerTriangle));
        for (int L = 0; L < _loops.Length; L++)
        {
            double weighted = 0, length = 0;
            foreach (var e in _loops[L])
            {
                double w = workDensityPerTriangle(e.Triangle);
                if (double.IsNaN(w) || double.IsInfinity(w)) continue;
                double l = (_mesh.Flat[e.To] - _mesh.Flat[e.From]).Length;
                weighted += l * w;
                length += l;
            }
            if (length > 0) _tension[L] = thickness0 * weighted / length;
        }
    }

    public double ElementPotential(Tri tri, V2 a, V2 b, V2 c)
    {
        return Scale(tri.A, tri.B) * a.Cross(b) + Scale(tri.B, tri.C) * b.Cross(c) + Scale(tri.C, tri.A) * c.Cross(a);
    }

    /// <summary>Adds the gradient of <see cref="ElementPotential"/> to the 6-component force vector.</summary>
    internal void AddElementResidual(Tri tri, V2 a, V2 b, V2 c, double[] residual)
    {
        AddCrossGradient(0, 1, a, b, Scale(tri.A, tri.B), residual);
        AddCrossGradient(1, 2, b, c, Scale(tri.B, tri.C), residual);
        AddCrossGradient(2, 0, c, a, Scale(tri.C, tri.A), residual);
    }

    /// <summary>Adds the (constant) Hessian of <see cref="ElementPotential"/> to a row-major 6×6 matrix.</summary>
    internal void AddElementTangent(Tri tri, double[] tangent)
    {
        if (tangent is null || tangent.Length < 36) throw new ArgumentException("Cần ma trận tiếp tuyến 6×6.", nameof(tangent));
        AddCrossTangent(0, 1, Scale(tri.A, tri.B), tangent);
        AddCrossTangent(1, 2, Scale(tri.B, tri.C), tangent);
        AddCrossTangent(2, 0, Scale(tri.C, tri.A), tangent);
    }

    /// <summary>Potential factor of the edge: −0.5·q·o on a free edge, 0 elsewhere.</summary>
    private double Scale(int a, int b)
    {
        return _edgeLoop.TryGetValue(Key(a, b), out int loop) ? -0.5 * _tension[loop] * _orientation : 0.0;
    }

    private static void AddCrossGradient(int u, int v, V2 pu, V2 pv, double scale, double[] residual)
    {
        if (scale == 0) return;
        residual[2 * u] += scale * pv.Y;
        residual[2 * u + 1] -= scale * pv.X;
        residual[2 * v] -= scale * pu.Y;
        residual[2 * v + 1] += scale * pu.X;
    }

    private static void AddCrossTangent(int u, int v, double scale, double[] tangent)
    {
        if (scale == 0) return;
        int ux = 2 * u, uy = ux + 1, vx = 2 * v, vy = vx + 1;
        tangent[6 * ux + vy] += scale; tangent[6 * vy + ux] += scale;
        tangent[6 * uy + vx] -= scale; tangent[6 * vx + uy] -= scale;
    }

    private static void Use(Dictionary<(int, int), (int Count, int From, int To, int Triangle)> uses, int from, int to, int triangle)
    {
        var key = Key(from, to);
        if (uses.TryGetValue(key, out var use)) uses[key] = (use.Count + 1, use.From, use.To, use.Triangle);
        else uses.Add(key, (1, from, to, triangle));
    }

    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
}
