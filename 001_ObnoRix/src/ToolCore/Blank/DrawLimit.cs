namespace ToolCore.Blank;

/// <summary>
/// Sheet-stability criteria used by the drawing simulations: an ellipticity limit of the
/// tangent stiffness and a compression estimate for closed boundary loops.
/// </summary>
public static class DrawLimit
{
    /// <summary>
    /// Bisects the strain ratio at which the rank-one minimum of the tangent over a single probe
    /// triangle turns negative. Returns +∞ when it stays non-negative over the whole range and
    /// NaN when the tangent is unavailable.
    /// </summary>
    public static double EllipticityLimit(HillMaterial material, double thickness0Mm, double regularization)
    {
        if (material is null) { throw new ArgumentNullException(nameof(material)); }

        V2 q1, q2, q3;
        // A right triangle with 10 mm legs serves as the single probe; its final frame gives the
        // reference corners q1..q3.
        var probeMesh = new TriMesh(new[] { new V3(0, 0, 0), new V3(10, 0, 0), new V3(0, 10, 0) }, new[] { new Tri(0, 1, 2) });
        probeMesh.SetFinalLocal(null);
        var probe = new BlankEnergy(probeMesh, material, thickness0Mm, regularization);

        // Stretches the probe by e^-r along X and e^r along Y. The factors multiply to 1, so the
        // area is kept; r = 0.5 gives 0.61 and 1.65.
        double Configuration(double strainRatio)
        {
            double ex = Math.Exp(-strainRatio), ey = Math.Exp(strainRatio);
            V2 Map(V2 q) => new(ex * q.X, ey * q.Y);
            return RankOneMinimum(probe, probeMesh, 0, Map(q1), Map(q2), Map(q3));
        }

        // This must run before the first Configuration call, because the local function reads
        // q1..q3.
        Cst.FinalFrame(probeMesh, 0, out q1, out q2, out q3);
        // The strain ratio is searched only in 0.02..2. A negative value already at 0.02 is
        // reported as 0.02 rather than searched below it.
        double low = 0.02, high = 2;
        double gLow = Configuration(low), gHigh = Configuration(high);
        if (double.IsNaN(gLow) || double.IsNaN(gHigh)) { return double.NaN; }
        if (gHigh >= 0) { return double.PositiveInfinity; }
        if (gLow < 0) { return low; }
        // Invariant: g(low) ≥ 0 > g(high). Fifty halvings shrink the 1.98-wide bracket to about
        // 1.8e-15.
        for (int it = 0; it < 50; it++)
        {
            double mid = 0.5 * (low + high), g = Configuration(mid);
            if (double.IsNaN(g)) { return double.NaN; }
            if (g >= 0) { low = mid; } else { high = mid; }
        }
        return 0.5 * (low + high);
    }

    /// <summary>
    /// Smallest eigenvalue of the 2×2 acoustic tensor of the triangle's tangent stiffness over
    /// 180 directions, divided by the triangle's final area. NaN when the tangent is missing or
    /// the final area is not positive.
    /// </summary>
    internal static double RankOneMinimum(BlankEnergy energy, TriMesh mesh, int triIndex, V2 a, V2 b, V2 c)
    {
        // There are 36 entries, read as a 6×6 array. The indices below use only degrees 2–5, so
        // the first corner's two degrees never enter the tensor.
        var stiffness = new double[36];
        if (!energy.TryAutomaticTangent(triIndex, a, b, c, stiffness)) { return double.NaN; }

        Cst.FinalFrame(mesh, triIndex, out var p1, out var p2, out var p3);
        double area = Cst.SignedArea(p1, p2, p3);
        // The negated test also rejects a NaN area, not only inverted or flat triangles.
        if (!(area > 0)) { return double.NaN; }
        V2 edge1 = p2 - p1, edge2 = p3 - p1;
        double finest = double.PositiveInfinity;
        // A direction and its opposite flip the signs of n1 and n2 together and give the same
        // tensor, so half a turn in 1° steps covers every direction.
        for (int step = 0; step < 180; step++)
        {
            double theta = Math.PI * step / 180;
            double cosine = Math.Cos(theta), sine = Math.Sin(theta);
            double n1 = cosine * edge1.X + sine * edge1.Y;
            double n2 = cosine * edge2.X + sine * edge2.Y;
            double kxx = n1 * n1 * stiffness[14] + n1 * n2 * (stiffness[16] + stiffness[26]) + n2 * n2 * stiffness[28];
            double kxy = n1 * n1 * stiffness[15] + n1 * n2 * (stiffness[17] + stiffness[27]) + n2 * n2 * stiffness[29];
            double kyy = n1 * n1 * stiffness[21] + n1 * n2 * (stiffness[23] + stiffness[33]) + n2 * n2 * stiffness[35];
            double trace = kxx + kyy, determinant = kxx * kyy - kxy * kxy;
            // This is the smaller eigenvalue of the symmetric 2×2. Max(0, …) keeps rounding from
            // producing the root of a negative number.
            finest = Math.Min(finest, 0.5 * trace - Math.Sqrt(Math.Max(0, 0.25 * trace * trace - determinant)));
        }
        return finest / area;
    }

    /// <summary>
    /// Largest log ratio of flat to formed length over the closed boundary loops of the mesh;
    /// 0 when the boundary branches.
    /// </summary>
    public static double LoopCompression(TriMesh mesh, IReadOnlyList<V2> flat)
    {
        if (mesh is null) { throw new ArgumentNullException(nameof(mesh)); }

        // Keys are sorted node pairs. The stored triangle and corner order come from the first
        // triangle that used the edge, so a boundary edge keeps that triangle's winding.
        var edges = new Dictionary<(int A, int B), (int Tri, int Local, int Next, int Count)>();
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            var triangle = mesh.Triangles[t];
            int[] nodes = { triangle.A, triangle.B, triangle.C };
            for (int e = 0; e < 3; e++)
            {
                int p = nodes[e], q = nodes[(e + 1) % 3];
                var key = p < q ? (p, q) : (q, p);
                edges[key] = edges.TryGetValue(key, out var stored) ? (stored.Tri, stored.Local, stored.Next, stored.Count + 1) : (t, e, (e + 1) % 3, 1);
            }
        }

        var next = new Dictionary<int, (int End, double FormingM, double FlatM)>();
        foreach (var edge in edges)
        {
            // An edge used by exactly one triangle is a boundary edge.
            if (edge.Value.Count != 1) { continue; }
            var triangle = mesh.Triangles[edge.Value.Tri];
            int[] vertices = { triangle.A, triangle.B, triangle.C };
            int start = vertices[edge.Value.Local], end = vertices[edge.Value.Next];
            double formingLength = mesh.FinalLocal is not null
                ? (mesh.FinalLocal[3 * edge.Value.Tri + edge.Value.Next] - mesh.FinalLocal[3 * edge.Value.Tri + edge.Value.Local]).Length
                : (mesh.Final[end] - mesh.Final[start]).Length;
            // Two boundary edges leave the same node, so the loops cannot be followed one way.
            if (next.ContainsKey(start)) { return 0; } // Bifurcated/nonmanifold support: no scalar limit is truthful.
            next[start] = (end, formingLength, (flat[end] - flat[start]).Length);
        }

        double result = 0;
        var visited = new HashSet<int>();
        foreach (int start in next.Keys)
        {
            if (visited.Contains(start)) { continue; }
            double formingM = 0, flatM = 0; int cursor = start, guard = 0; bool closed = false;
            do
            {
                // The guard ends a chain that never returns to its start; such a chain is skipped.
                if (!visited.Add(cursor) || !next.TryGetValue(cursor, out var step) || guard++ > next.Count) { break; }
                formingM += step.FormingM; flatM += step.FlatM; cursor = step.End;
                closed = cursor == start;
            } while (!closed);
            if (closed && formingM > 0 && flatM > 0)
            {
                // A value is positive when the flat loop is longer than the formed one; flat 110
                // and formed 100 give ln 1.1 ≈ 0.095. The result starts at 0, so lengthened loops
                // never lower it.
                result = Math.Max(result, Math.Log(flatM / formingM));
            }
        }
        return result;
    }
}
