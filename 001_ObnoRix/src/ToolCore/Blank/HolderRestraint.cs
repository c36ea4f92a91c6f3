/*
 * Applies a blank-holder restraint as edge loads on the outer boundary loop of a triangle mesh,
 * and supplies its potential, residual and a low-rank curvature term for a flattening solver.
 * Create finds the longest closed boundary loop and measures each edge. It drops edges nearly
 * parallel to the forming direction and stores a force and an outward unit normal for each
 * remaining edge in a rolling reference frame. Refresh caches the loop's flat centroid and the
 * frame angle, which the other methods use to rotate normals and to measure edge midpoints.
 * Potential calls Refresh itself; ElementPotential, both residual methods and LowRank use whatever
 * Refresh cached last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolCore.Blank;

public sealed class HolderRestraint
{
    private readonly TriMesh _mesh;
    private readonly RollingFrame _frame;
    /// <summary>
    /// Outer-loop vertex indices in the winding order taken from the triangles; their plain mean is
    /// the centroid used as the lever origin.
    /// </summary>
    private readonly int[] _loop;
    /// <summary>
    /// Keyed by the sorted vertex pair so that a lookup from either winding finds the edge; skipped
    /// edges have no entry.
    /// </summary>
    private readonly Dictionary<(int, int), EdgeLoad> _edges;
    /// <summary>
    /// The centroid and the rotation cosine and sine are written by Refresh, which the constructor
    /// calls, so they are valid before first use.
    /// </summary>
    private V2 _center;
    private double _cos = 1.0, _sin;

    /// <summary>
    /// An edge whose projected length is at most this fraction of its 3D chord gets no load: a 5 mm
    /// edge projecting to 0.4 mm falls under 0.5 mm and is skipped.
    /// </summary>
    public const double MinimumProjectedFraction = 0.10;

    public double RestraintNPerMm { get; }
    /// <summary>
    /// Sum of every loop edge's length, skipped edges included.
    /// </summary>
    public double ContourLengthMm { get; }
    public int LoadedEdgeCount => _edges.Count;
    public int SkippedEdges { get; }

    private HolderRestraint(TriMesh mesh, RollingFrame frame, int[] loop,
        Dictionary<(int, int), EdgeLoad> edges, double restraintNPerMm,
        double contourLengthMm, int skipped)
    {
        _mesh = mesh;
        _frame = frame;
        _loop = loop;
        _edges = edges;
        RestraintNPerMm = restraintNPerMm;
        ContourLengthMm = contourLengthMm;
        SkippedEdges = skipped;
        Refresh();
    }

    /// <summary>
    /// Friction on both holder faces spread over the contour, plus any drawbead line force. For
    /// 10000 N, friction 0.1, 1000 mm and 5 N/mm: 2·0.1·10000/1000 + 5 = 7 N/mm. A contour of zero
    /// or less leaves only the drawbead term.
    /// </summary>
    public static double Restraint(double holderForceN, double friction,
        double drawbeadNPerMm, double contourLengthMm)
    {
        return contourLengthMm > 0
            ? 2.0 * friction * holderForceN / contourLengthMm + drawbeadNPerMm
            : drawbeadNPerMm;
    }

    public static double OuterContourLength(TriMesh mesh)
    {
        // Returns 0 when no closed outer loop exists, so callers can test for that case without
        // catching an exception.
        if (!TryOuterLoop(mesh, out var loop, out var owner)) return 0.0;
        double total = 0.0;
        for (int k = 0; k < loop.Length; k++)
        {
            int from = loop[k], to = loop[(k + 1) % loop.Length];
            // The owner triangle lets the length routine measure the edge within a triangle that
            // contains it.
            total += BoundaryDeformationCheck.FinalEdgeLength(mesh, owner[Key(from, to)], from, to);
        }
        return total;
    }

    public static HolderRestraint Create(TriMesh mesh, double restraintNPerMm, V3 formingDirection)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        // The negated comparison also rejects NaN.
        if (!(restraintNPerMm > 0) || double.IsInfinity(restraintNPerMm))
            throw new ArgumentOutOfRangeException(nameof(restraintNPerMm));
        if (!TryOuterLoop(mesh, out var loop, out var owner))
            throw new InvalidOperationException(
                "Lưới không có vòng biên ngoài kín để đặt lực chặn phôi.");

        var dir = formingDirection.Unit();
        // The seed axis is chosen away from the forming direction so the projection below cannot
        // collapse to zero.
        V3 seed = Math.Abs(dir.X) < 0.9 ? new V3(1, 0, 0) : new V3(0, 1, 0);
        // Gram-Schmidt step: removes the forming-direction component, leaving a vector in the
        // projection plane.
        V3 inPlane = seed - seed.Dot(dir) * dir;
        var frame = RollingFrame.Create(mesh, formingDirection, inPlane, out var frameError)
                    ?? throw new InvalidOperationException(
                        $"Không dựng được khung hình chiếu cho lực chặn phôi: {frameError}");

        // Shoelace sum (twice the signed area) of the loop in the reference frame; its sign tells
        // whether the loop runs counter-clockwise.
        double signedArea = 0;
        for (int i = 0; i < loop.Length; i++)
            signedArea += frame.Reference[loop[i]].Cross(frame.Reference[loop[(i + 1) % loop.Length]]);
        // Pháp tuyến trải = xoay phải chiều đi vòng (cùng phía so với tâm).
        double orient = signedArea >= 0 ? 1.0 : -1.0;

        var edges = new Dictionary<(int, int), EdgeLoad>(loop.Length);
        double contour = 0;
        int skipped = 0;
        for (int k = 0; k < loop.Length; k++)
        {
            int from = loop[k], to = loop[(k + 1) % loop.Length];
            // The loaded force uses this length, while the skip test below uses the straight 3D
            // chord.
            double length = BoundaryDeformationCheck.FinalEdgeLength(mesh, owner[Key(from, to)], from, to);
            contour += length;

            var d = frame.Reference[to] - frame.Reference[from];
            double dProj = d.Length;
            double finalLength = (mesh.Final[to] - mesh.Final[from]).Length;
            // Written as a negation so a NaN projection is also skipped.
            if (!(dProj > MinimumProjectedFraction * finalLength))
            {
                skipped++;
                continue;
            }

            // Rotates the unit edge direction to the right, with the sign flipped for a clockwise
            // loop, so every normal points to the same side of the loop.
            var normal = new V2(orient * d.Y / dProj, -orient * d.X / dProj);
            // Weight is the restraint per unit length times the edge length, i.e. a total edge
            // force.
            edges[Key(from, to)] = new EdgeLoad(from, to, restraintNPerMm * length, normal);
        }

        if (edges.Count == 0)
            throw new InvalidOperationException(
                "Mọi cạnh biên đều song song hướng dập — không có mép khuôn để đặt lực chặn phôi.");

        return new HolderRestraint(mesh, frame, loop, edges,
            restraintNPerMm, contour, skipped);
    }

    /// <summary>
    /// Recomputes the centroid from the current flat loop positions and caches the rotation by the
    /// negated frame angle. It must run after mesh.Flat changes, or normals and lever arms stay
    /// stale.
    /// </summary>
    public void Refresh()
    {
        double cx = 0, cy = 0;
        foreach (int v in _loop) { cx += _mesh.Flat[v].X; cy += _mesh.Flat[v].Y; }
        _center = new V2(cx / _loop.Length, cy / _loop.Length);

        double angle = _frame.Angle(_mesh.Flat, out _, out _, out _);
        _cos = Math.Cos(-angle);
        _sin = Math.Sin(-angle);
    }

    /// <summary>
    /// Rotates a reference-frame normal into flat coordinates using the cached cosine and sine.
    /// </summary>
    private V2 FlatNormal(V2 n) => new(_cos * n.X - _sin * n.Y, _sin * n.X + _cos * n.Y);

    /// <summary>
    /// Sums weight·n·(midpoint − centroid) over the triangle's loaded edges, using the supplied
    /// corner positions, so trial positions can be evaluated without writing them to the mesh.
    /// </summary>
    public double ElementPotential(Tri tri, V2 a, V2 b, V2 c)
    {
        double sum = 0;
        ForEdge(tri, a, b, c, (load, p, q, _, _) =>
        {
            var n = FlatNormal(load.Normal);
            sum += load.Weight
                 * (n.X * (0.5 * (p.X + q.X) - _center.X)
                  + n.Y * (0.5 * (p.Y + q.Y) - _center.Y));
        });
        return sum;
    }

    /// <summary>
    /// Gradient of each edge term with the normal and centroid held fixed: half the weight times n
    /// on each endpoint. Indices are local corners 0–2, so the residual holds 6 entries.
    /// </summary>
    internal void AddElementResidual(Tri tri, V2 a, V2 b, V2 c, double[] residual)
    {
        ForEdge(tri, a, b, c, (load, p, q, ip, iq) =>
        {
            var n = FlatNormal(load.Normal);
            residual[2 * ip]     += 0.5 * load.Weight * n.X;
            residual[2 * ip + 1] += 0.5 * load.Weight * n.Y;
            residual[2 * iq]     += 0.5 * load.Weight * n.X;
            residual[2 * iq + 1] += 0.5 * load.Weight * n.Y;
        });
    }

    /// <summary>
    /// Adds the chain-rule terms that the element residual leaves out: those from the centroid
    /// moving with the loop, and those from the frame angle rotating every normal.
    /// </summary>
    internal void AddGlobalResidual(double[] residual)
    {
        double totalX = 0, totalY = 0, moment = 0;
        foreach (var load in _edges.Values)
        {
            var n = FlatNormal(load.Normal);
            totalX += load.Weight * n.X;
            totalY += load.Weight * n.Y;

            var p = _mesh.Flat[load.From];
            var q = _mesh.Flat[load.To];
            double dx = 0.5 * (p.X + q.X) - _center.X, dy = 0.5 * (p.Y + q.Y) - _center.Y;
            moment += load.Weight * (n.Y * dx - n.X * dy);
        }

        // The centroid is the loop mean, so each loop vertex takes −1/N of the total force; for a
        // 40-vertex loop, 1/40 each.
        double inv = 1.0 / _loop.Length;
        foreach (int v in _loop)
        {
            residual[2 * v] -= inv * totalX;
            residual[2 * v + 1] -= inv * totalY;
        }
        // The summed moment is spread through the frame angle's gradient over all coordinates.
        var gA = new double[residual.Length];
        _frame.AngleGradient(_mesh.Flat, gA);
        for (int p = 0; p < residual.Length; p++) residual[p] += moment * gA[p];
    }

    /// <summary>
    /// Fills three coordinate-length vectors and a symmetric 3×3 matrix c, whose combination Σ aᵢ
    /// c_ij a_jᵀ gives a rank-three curvature term. a1 collects the perpendicular edge forces less
    /// their loop mean, and a2 and a3 come from frame weights and reference positions.
    /// </summary>
    internal void LowRank(double[] a1, double[] a2, double[] a3, double[,] c)
    {
        Array.Clear(a1); Array.Clear(a2); Array.Clear(a3);
        double support = 0, torque = 0, sumX = 0, sumY = 0;
        foreach (var load in _edges.Values)
        {
            var n = FlatNormal(load.Normal);
            var p = _mesh.Flat[load.From];
            var q = _mesh.Flat[load.To];
            double rx = 0.5 * (p.X + q.X) - _center.X, ry = 0.5 * (p.Y + q.Y) - _center.Y;
            support += load.Weight * (n.X * rx + n.Y * ry);
            torque  += load.Weight * (n.Y * rx - n.X * ry);

            double gx = load.Weight * n.Y, gy = -load.Weight * n.X;
            int from2 = 2 * load.From, to2 = 2 * load.To;
            a1[from2] += 0.5 * gx;  a1[from2 + 1] += 0.5 * gy;
            a1[to2]   += 0.5 * gx;  a1[to2 + 1]   += 0.5 * gy;
            sumX += gx; sumY += gy;
        }
        double inv = 1.0 / _loop.Length;
        foreach (int v in _loop) { a1[2 * v] -= inv * sumX; a1[2 * v + 1] -= inv * sumY; }

        // sx and sy come from the frame's angle evaluation; their squared norm scales each entry
        // of c.
        _frame.Angle(_mesh.Flat, out double sx, out double sy, out _);
        double norm2 = sx * sx + sy * sy;
        for (int k = 0; k < _mesh.NodeCount; k++)
        {
            var x = _frame.Reference[k];
            double w = _frame.Weight[k];
            double wx = w * x.X, wy = w * x.Y;
            double dx = w * x.Y, dy = -w * x.X;
            a2[2 * k]     = sx * dx - sy * wx;
            a2[2 * k + 1] = sx * dy - sy * wy;
            a3[2 * k]     = sx * wx + sy * dx;
            a3[2 * k + 1] = sx * wy + sy * dy;
        }
        c[0, 0] = 0;            c[0, 1] = 1 / norm2;                         c[0, 2] = 0;
        c[1, 0] = 1 / norm2;    c[1, 1] = -support / (norm2 * norm2);        c[1, 2] = -torque / (norm2 * norm2);
        c[2, 0] = 0;            c[2, 1] = -torque / (norm2 * norm2);         c[2, 2] = 0;
    }

    /// <summary>
    /// Refreshes first, so this value always matches the current mesh.Flat.
    /// </summary>
    public double Potential()
    {
        Refresh();
        double sum = 0;
        foreach (var load in _edges.Values)
        {
            var n = FlatNormal(load.Normal);
            var p = _mesh.Flat[load.From];
            var q = _mesh.Flat[load.To];
            sum += load.Weight
                 * (n.X * (0.5 * (p.X + q.X) - _center.X)
                  + n.Y * (0.5 * (p.Y + q.Y) - _center.Y));
        }
        return sum;
    }

    /// <summary>
    /// Calls the action once for each loaded edge of the triangle, passing endpoints in the stored
    /// From→To order with their local corner indices.
    /// </summary>
    private void ForEdge(Tri tri, V2 a, V2 b, V2 c, EdgeAction action)
    {
        // Quick exit for interior triangles, which make up most of a mesh.
        if (!_edges.ContainsKey(Key(tri.A, tri.B))
            && !_edges.ContainsKey(Key(tri.B, tri.C))
            && !_edges.ContainsKey(Key(tri.C, tri.A)))
            return;

        var global = new[] { tri.A, tri.B, tri.C };
        var flat = new[] { a, b, c };
        for (int k = 0; k < 3; k++)
        {
            int gi = global[k], gj = global[(k + 1) % 3];
            if (!_edges.TryGetValue(Key(gi, gj), out var load)) continue;
            // The triangle may run the edge in either direction; this maps the local corners so
            // that li always matches load.From.
            int li = load.From == gi ? k : (k + 1) % 3;
            int lj = load.From == gi ? (k + 1) % 3 : k;
            action(load, flat[li], flat[lj], li, lj);
        }
    }

    /// <summary>
    /// Counts each undirected edge over all triangles; edges used once are boundary. Each boundary
    /// edge is linked from its start vertex in triangle winding order. It fails if a vertex starts
    /// two boundary edges or a chain does not close, and otherwise returns the longest closed chain
    /// of at least 3 vertices.
    /// </summary>
    private static bool TryOuterLoop(TriMesh mesh,
        out int[] loop, out Dictionary<(int, int), int> owner)
    {
        loop = Array.Empty<int>();
        owner = new Dictionary<(int, int), int>();

        var count = new Dictionary<(int, int), int>();
        var boundary = new Dictionary<int, int>();
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            var tri = mesh.Triangles[t];
            int[] n = { tri.A, tri.B, tri.C };
            for (int i = 0; i < 3; i++)
            {
                var key = Key(n[i], n[(i + 1) % 3]);
                count[key] = count.TryGetValue(key, out int c) ? c + 1 : 1;
                // The last triangle seen wins; for a boundary edge it is the only one.
                owner[key] = t;
            }
        }
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            var tri = mesh.Triangles[t];
            int[] n = { tri.A, tri.B, tri.C };
            for (int i = 0; i < 3; i++)
            {
                var key = Key(n[i], n[(i + 1) % 3]);
                if (count[key] != 1) continue;
                if (boundary.ContainsKey(n[i]))
                    return false;
                boundary[n[i]] = n[(i + 1) % 3];
            }
        }

        var unvisited = new HashSet<int>(boundary.Keys);
        List<int>? best = null;
        double bestLength = 0;
        while (unvisited.Count > 0)
        {
            int start = -1;
            foreach (int v in unvisited) { start = v; break; }
            var chain = new List<int>();
            int cur = start;
            do
            {
                if (!unvisited.Remove(cur) || !boundary.TryGetValue(cur, out int next))
                    return false;
                chain.Add(cur);
                cur = next;
                // Stops a walk that cannot return to its start.
                if (chain.Count > boundary.Count) return false;
            } while (cur != start);

            double length = 0;
            for (int i = 0; i < chain.Count; i++)
                length += (mesh.Final[chain[(i + 1) % chain.Count]] - mesh.Final[chain[i]]).Length;
            // The longest chain by 3D length is taken as the outer rim; holes lose to it.
            if (chain.Count >= 3 && length > bestLength)
            {
                best = chain;
                bestLength = length;
            }
        }
        if (best is null) return false;
        loop = best.ToArray();
        return true;
    }

    /// <summary>
    /// Orders the pair so (3,7) and (7,3) give the same key.
    /// </summary>
    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>
    /// From and To follow the loop order; Normal is a unit vector in the reference frame.
    /// </summary>
    private readonly struct EdgeLoad
    {
        public readonly int From, To;
        public readonly double Weight;
        public readonly V2 Normal;

        public EdgeLoad(int from, int to, double weight, V2 normal)
        {
            From = from; To = to; Weight = weight; Normal = normal;
        }
    }

    private delegate void EdgeAction(EdgeLoad load, V2 from, V2 to, int fromLocal, int toLocal);
}
