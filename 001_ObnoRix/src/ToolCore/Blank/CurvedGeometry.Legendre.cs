using System;
using System.Collections.Generic;

namespace ToolCore.Blank;

/// <summary>
/// Summary of the curved geometry reconstruction applied before flattening.
/// </summary>
public sealed class CurvedGeometryReport
{
    public int TriangleCount;
    public int CorrectedTriangles;
    /// <summary>Triangles with three arced edges that received the Legendre correction.</summary>
    public int LegendreTriangles;
    /// <summary>Area of the chord triangles (in the caller's units squared).</summary>
    public double ChordAreaMm2;
    /// <summary>Sum of the reconstructed (arc) triangle areas, same units.</summary>
    public double CorrectedAreaMm2;
    public bool TrueNormals;

    /// <summary>Relative change of the area produced by including the arced edges, in per cent.</summary>
    public double AreaChangePercent => !(ChordAreaMm2 > 0) ? 0 : 100 * (CorrectedAreaMm2 / ChordAreaMm2 - 1);

    /// <summary>A short description for reports and component messages.</summary>
    public string Summary() =>
        $"hình học cong: {CorrectedTriangles}/{TriangleCount} tam giác dựng lại theo cung " +
        $"({LegendreTriangles} đủ ba cạnh cung + Legendre), diện tích chi tiết {AreaChangePercent:+0.0000;-0.0000}% so với dây cung " +
        $"(pháp tuyến {(TrueNormals ? "mặt thật" : "ước từ lưới")})";
}

/// <summary>
/// Curved geometry reconstruction before flattening. Edges whose corner normals describe a
/// circular arc get their arc length instead of the chord, and each triangle with arced edges
/// is rebuilt in its local 2D frame from these lengths. Triangles with three arced edges are
/// additionally scaled by the Legendre correction from the surface shape operator.
/// </summary>
public static class CurvedGeometry
{
    /// <summary>Minimum cosine between a corner normal and the facet normal with estimated normals (30°).</summary>
    public const double NormalTurnCos = 0.8660254037844387;
    /// <summary>Minimum cosine between a corner normal and the facet normal with true normals (60°).</summary>
    public const double TrueNormalTurnCos = 0.5;
    /// <summary>Max difference of an edge's corner normals between the triangles sharing it.</summary>
    public const double CreaseNormalTolerance = 0.01;
    /// <summary>Crease angle in degrees for estimated corner normals.</summary>
    public const double CreaseAngleDeg = 30.0;

    /// <summary>
    /// Rebuilds the triangles from arc edge lengths. <paramref name="cornerNormals"/> holds one normal
    /// per triangle corner in the order of <paramref name="mesh"/>.Triangles (triangle t: 3t..3t+2);
    /// when null or of the wrong size the normals are estimated from the mesh.
    /// Replaces <see cref="TriMesh.Final"/> by per-triangle local 2D coordinates.
    /// </summary>
    public static CurvedGeometryReport Apply(TriMesh mesh, V3[] cornerNormals = null)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        int triangleCount = mesh.TriangleCount;
        var report = new CurvedGeometryReport
        {
            TriangleCount = triangleCount,
            TrueNormals = cornerNormals != null && cornerNormals.Length == 3 * triangleCount
        };
        // Supplied normals are flipped to the facet side first, because the turn tests compare
        // them against facet normals by sign.
        var normals = report.TrueNormals ? OrientLike(mesh, cornerNormals) : EstimateCornerNormals(mesh, CreaseAngleDeg);
        // True normals allow a wider turn (60°) than estimated ones (30°) before an edge is
        // refused as an arc.
        var arcLengths = ArcLengths(mesh, normals, out var corrected,
            report.TrueNormals ? TrueNormalTurnCos : NormalTurnCos);

        // Each triangle gets its own three 2D corners, so shared vertices are no longer shared
        // after this call.
        var result = new V2[3 * triangleCount];
        for (int t = 0; t < triangleCount; t++)
        {
            var tri = mesh.Triangles[t];
            Cst.LocalFrame(mesh.Final[tri.A], mesh.Final[tri.B], mesh.Final[tri.C], out var a, out var b, out var c);
            double chord = Cst.SignedArea(a, b, c);
            report.ChordAreaMm2 += chord;

            // Chord frame coordinates are written first, so a triangle that is skipped below keeps
            // its chord shape.
            result[3 * t + 0] = a;
            result[3 * t + 1] = b;
            result[3 * t + 2] = c;

            var ab = Key(tri.A, tri.B);
            var bc = Key(tri.B, tri.C);
            var ca = Key(tri.C, tri.A);
            bool allArced = corrected.Contains(ab) && corrected.Contains(bc) && corrected.Contains(ca);
            if (!(corrected.Contains(ab) || corrected.Contains(bc) || corrected.Contains(ca)))
            {
                report.CorrectedAreaMm2 += chord;
                continue;
            }
            // Edges that are not arced still carry their chord length here, because ArcLengths
            // stores a length for every edge.
            double lab = arcLengths[ab], lbc = arcLengths[bc], lca = arcLengths[ca];

            // Triangle from the edge lengths: projection of C onto AB and the squared height.
            double cx = (lab * lab + lca * lca - lbc * lbc) / (2 * lab);
            // This is the squared y coordinate of C; a non-positive value means the lengths
            // violate the triangle inequality.
            double cySquared = lca * lca - cx * cx;
            // A zero or NaN base length, or lengths that cannot form a triangle, leave the chord
            // triangle unchanged.
            if (!(lab > 0) || !(cySquared > 0))
            {
                report.CorrectedAreaMm2 += chord;
                continue;
            }

            // Legendre correction for triangles with three arced edges: the Gaussian curvature K is
            // the determinant of the shape operator in the triangle's frame, and the triangle is
            // scaled by sqrt(1 + K * (a^2 + b^2 + c^2) / 24).
            var o = mesh.Final[tri.B] - mesh.Final[tri.A];
            var w = mesh.Final[tri.C] - mesh.Final[tri.A];
            var oHat = o.Unit();
            var nHat = o.Cross(w).Unit();
            var eB = nHat.Cross(oHat);
            SurfaceStrain.ShapeOperator(mesh.Final[tri.A], mesh.Final[tri.B], mesh.Final[tri.C],
                normals[3 * t], normals[3 * t + 1], normals[3 * t + 2],
                oHat, eB, out double h11, out double h12, out double h22);
            double dK = h11 * h22 - h12 * h12;
            // Only triangles with all three edges arced are scaled; e.g. K = 0.01 with squared
            // sides summing to 24 gives 1.01, a scale of about 1.005.
            double boost = allArced ? 1 + dK * (lab * lab + lbc * lbc + lca * lca) / 24.0 : 1;
            // Strongly negative curvature, or NaN or infinite values, fall back to the chord
            // triangle instead of shrinking it by more than half.
            if (!(boost > 0.5) || double.IsInfinity(boost))
            {
                report.CorrectedAreaMm2 += chord;
                continue;
            }
            double scale = Math.Sqrt(boost);
            result[3 * t + 0] = new V2(0, 0);
            result[3 * t + 1] = new V2(scale * lab, 0);
            result[3 * t + 2] = new V2(scale * cx, scale * Math.Sqrt(cySquared));
            report.CorrectedAreaMm2 += Cst.SignedArea(result[3 * t + 0], result[3 * t + 1], result[3 * t + 2]);
            report.CorrectedTriangles++;
            if (allArced) report.LegendreTriangles++;
        }
        // This must come after the loop, because every step above reads the 3D positions in Final.
        mesh.SetFinalLocal(result);
        return report;
    }

    /// <summary>
    /// Corner normals estimated from the mesh: a neighbouring triangle enters the angle-weighted
    /// average of a vertex only when its normal is within <paramref name="creaseDeg"/> of this
    /// corner's triangle normal. Creases thus keep their own normal, and a planar corner is exact.
    /// </summary>
    public static V3[] EstimateCornerNormals(TriMesh mesh, double creaseDeg)
    {
        int count = mesh.TriangleCount;
        var triangleNormal = new V3[count];
        var fans = new List<int>[mesh.NodeCount];
        for (int t = 0; t < count; t++)
        {
            var tri = mesh.Triangles[t];
            triangleNormal[t] = (mesh.Final[tri.B] - mesh.Final[tri.A])
                .Cross(mesh.Final[tri.C] - mesh.Final[tri.A]).Unit();
            // Fans list, for each vertex, the triangles that touch it; a vertex no triangle uses
            // keeps a null fan.
            foreach (int vertex in new[] { tri.A, tri.B, tri.C })
                (fans[vertex] ??= new List<int>()).Add(t);
        }
        double limit = Math.Cos(creaseDeg * Math.PI / 180.0);
        var result = new V3[3 * count];
        for (int t = 0; t < count; t++)
        {
            var tri = mesh.Triangles[t];
            int[] corners = { tri.A, tri.B, tri.C };
            for (int i = 0; i < 3; i++)
            {
                int vertex = corners[i];
                var sum = new V3(0, 0, 0);
                foreach (int u in fans[vertex])
                {
                    // The triangle itself always passes this test, so a non-degenerate triangle
                    // always contributes to its own corners.
                    if (triangleNormal[u].Dot(triangleNormal[t]) < limit)
                        continue;
                    sum = sum + AngleAt(mesh, u, vertex) * triangleNormal[u];
                }
                // If all weights are zero, as with a degenerate fan, the corner uses its own facet
                // normal.
                result[3 * t + i] = sum.Length > 0 ? sum.Unit() : triangleNormal[t];
            }
        }
        return result;
    }

    /// <summary>Normals reversed on corners where they point away from their triangle's facet normal.</summary>
    internal static V3[] OrientLike(TriMesh mesh, V3[] normals)
    {
        var result = new V3[normals.Length];
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            var tri = mesh.Triangles[t];
            var facet = (mesh.Final[tri.B] - mesh.Final[tri.A]).Cross(mesh.Final[tri.C] - mesh.Final[tri.A]);
            for (int i = 0; i < 3; i++)
            {
                var n = normals[3 * t + i];
                // Only the sign is tested, so the facet normal needs no normalising here.
                result[3 * t + i] = n.Dot(facet) < 0 ? (-1.0) * n : n;
            }
        }
        return result;
    }

    private static double AngleAt(TriMesh mesh, int e, int v)
    {
        var tri = mesh.Triangles[e];
        int other, back;
        if (tri.A == v) { other = tri.B; back = tri.C; }
        else if (tri.B == v) { other = tri.C; back = tri.A; }
        else { other = tri.A; back = tri.B; }
        var a = mesh.Final[other] - mesh.Final[v];
        var b = mesh.Final[back] - mesh.Final[v];
        double la = a.Length, lb = b.Length;
        // Clamping keeps Acos defined under rounding; a zero-length side gives zero weight.
        return la > 0 && lb > 0
            ? Math.Acos(Math.Max(-1.0, Math.Min(1.0, a.Dot(b) / (la * lb))))
            : 0;
    }

    /// <summary>
    /// Arc length per undirected edge. An edge whose corner normals agree with their facets within
    /// <paramref name="turnCos"/> and between the triangles sharing it within
    /// <see cref="CreaseNormalTolerance"/> is treated as a circular arc: its curvature comes from
    /// the normal change along the edge, and with u = half the curvature times the chord its length
    /// is asin(u)/u times the chord. Such edges are added to <paramref name="corrected"/>; all
    /// other edges keep their chord length.
    /// </summary>
    internal static Dictionary<(int, int), double> ArcLengths(TriMesh mesh, V3[] normals, out HashSet<(int, int)> corrected, double turnCos = NormalTurnCos)
    {
        var owners = new Dictionary<(int, int), List<(int Tri, int V, int W)>>();
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            var tri = mesh.Triangles[t];
            int[] v = { tri.A, tri.B, tri.C };
            for (int i = 0; i < 3; i++)
            {
                int a = v[i], b = v[(i + 1) % 3];
                var key = Key(a, b);
                if (!owners.TryGetValue(key, out var list))
                    owners[key] = list = new List<(int, int, int)>(2);
                // V and W are stored so that V is the corner at the lower vertex index, which
                // makes the turn sign agree across both triangles.
                list.Add(a < b ? (t, i, (i + 1) % 3) : (t, (i + 1) % 3, i));
            }
        }
        corrected = new HashSet<(int, int)>();
        var result = new Dictionary<(int, int), double>(owners.Count);
        foreach (var kvp in owners)
        {
            var (a, b) = kvp.Key;
            var edge = mesh.Final[b] - mesh.Final[a];
            double length = edge.Length;
            result[kvp.Key] = length;
            // Degenerate edges keep a length of zero and are never marked as arced.
            if (length <= 0) continue;

            double normalTurn = 0;
            V3 first = default, other = default;
            bool coherent = true;
            for (int i = 0; i < kvp.Value.Count && coherent; i++)
            {
                var (t, u, w) = kvp.Value[i];
                var nu = normals[3 * t + u];
                var nw = normals[3 * t + w];
                var facet = (mesh.Final[mesh.Triangles[t].B] - mesh.Final[mesh.Triangles[t].A])
                    .Cross(mesh.Final[mesh.Triangles[t].C] - mesh.Final[mesh.Triangles[t].A]).Unit();
                // Any corner normal that is non-finite, not unit length, or turned too far from
                // its facet or its partner disqualifies the edge.
                if (!UnitFinite(nu) || !UnitFinite(nw) || nu.Dot(facet) < turnCos ||
                    nw.Dot(facet) < turnCos || nu.Dot(nw) < turnCos)
                { coherent = false; break; }
                if (i == 0) { first = nu; other = nw; }
                else if ((nu - first).Length > CreaseNormalTolerance ||
                         (nw - other).Length > CreaseNormalTolerance)
                { coherent = false; break; }
                // Normal change along the edge per unit length squared, which estimates the
                // curvature along it.
                normalTurn += (nw - nu).Dot(edge) / (length * length);
            }
            if (!coherent) continue;
            // The turn is averaged over the owning triangles; its sign is dropped because arc
            // length does not depend on which way it bends.
            normalTurn = Math.Abs(normalTurn / kvp.Value.Count);
            double u2 = 0.5 * normalTurn * length;
            // u at or beyond 0.5 means the arc covers at least 60°, and the edge is left as its
            // chord.
            if (u2 >= 0.5) continue;
            // asin(u)/u is at least 1 and grows with u; e.g. u = 0.1 lengthens the chord by about
            // 0.17%.
            result[kvp.Key] = u2 > 1e-12
                ? Math.Asin(u2) / u2 * length
                : length;
            corrected.Add(kvp.Key);
        }
        return result;
    }

    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
    private static bool UnitFinite(V3 n) =>
        !double.IsNaN(n.X) && !double.IsNaN(n.Y) && !double.IsNaN(n.Z) &&
        !double.IsInfinity(n.X) && !double.IsInfinity(n.Y) && !double.IsInfinity(n.Z) &&
        Math.Abs(n.Length - 1.0) < 0.001;
}
