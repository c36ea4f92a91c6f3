/*
 * Builds a starting flat layout in mesh.Flat for a 3D triangle mesh from two candidates and keeps
 * the better one. BuildBest makes a projection along the forming direction and a polar unrolling
 * by geodesic distance from an apex, and snapshots mesh.Flat after each. Both are scaled to the
 * Final surface area. It prefers the candidate with fewer inverted triangles, then the one with
 * the better minimum triangle quality. It then relaxes that layout, undoes the relaxation if it
 * adds inversions, and mirrors it so most triangles have positive area. A GuessReport records the
 * counts and choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ToolCore.Blank;

public static class InitialGuess
{
    public static void ProjectAlong(TriMesh mesh, V3 direction)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        // A direction that does not normalize to about unit length is rejected.
        var n = direction.Unit();
        if (n.Length < 0.5)
            throw new ArgumentException("Hướng dập không hợp lệ.", nameof(direction));

        BasisFor(n, out var e1, out var e2);
        for (int i = 0; i < mesh.NodeCount; i++)
        {
            var p = mesh.Final[i];
            // Flat coordinates are the point's components along two axes perpendicular to the
            // direction.
            mesh.Flat[i] = new V2(p.Dot(e1), p.Dot(e2));
        }
    }

    /// <summary>
    /// Sums the area vectors of all triangles, giving an area-weighted mean normal: a flat XY
    /// square wound counter-clockwise gives (0,0,1). When the sum nearly cancels, as on a closed
    /// surface, it falls back to +Z.
    /// </summary>
    public static V3 GuessDirection(TriMesh mesh)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        var sum = new V3(0, 0, 0);
        foreach (var tri in mesh.Triangles)
        {
            var a = mesh.Final[tri.A];
            var b = mesh.Final[tri.B];
            var c = mesh.Final[tri.C];
            sum += 0.5 * (b - a).Cross(c - a);
        }
        var n = sum.Unit();
        return n.Length >= 0.5 ? n : new V3(0, 0, 1);
    }

    public static void NormalizeArea(TriMesh mesh)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));

        double areaFlat = mesh.FlatArea();
        double areaFinal = mesh.FinalArea();
        if (areaFlat <= 1e-12 || areaFinal <= 1e-12) return;

        // Uniform scale by the square root of the area ratio: flat area 4 and final area 9 give g
        // = 1.5, and 1.5² · 4 = 9.
        double g = Math.Sqrt(areaFinal / areaFlat);
        for (int i = 0; i < mesh.NodeCount; i++)
            mesh.Flat[i] = g * mesh.Flat[i];
    }

    public static void Build(TriMesh mesh)
    {
        BuildBest(mesh, null);
    }

    public static GuessReport BuildBest(TriMesh mesh, V3? formingDirection)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        var report = new GuessReport();

        var projected = TryGuess(mesh, () =>
        {
            ProjectAlong(mesh, formingDirection ?? GuessDirection(mesh));
            NormalizeArea(mesh);
        });

        var unrolled = TryGuess(mesh, () =>
        {
            // A failed unroll fills Flat with NaN, so FlippedCount rates this candidate as
            // all-flipped and it loses.
            if (UnrollByArcLength(mesh, formingDirection))
                NormalizeArea(mesh);
            else
                for (int i = 0; i < mesh.NodeCount; i++)
                    mesh.Flat[i] = new V2(double.NaN, double.NaN);
        });

        report.FlippedProjected = FlippedCount(mesh, projected);
        report.FlippedUnrolled = FlippedCount(mesh, unrolled);
        report.QualityProjected = QualityOf(mesh, projected);
        report.QualityUnrolled = QualityOf(mesh, unrolled);
        // False exactly when the unrolled candidate counts as all-flipped, which is what its NaN
        // fill produces.
        report.UnrollAvailable = report.FlippedUnrolled < mesh.TriangleCount;

        // The unrolled candidate is passed first, so it wins ties.
        var best = Prefer(mesh, unrolled, projected);
        report.Branch = ReferenceEquals(best, unrolled)
            ? "trai theo cung" : "chieu doc truc";

        Array.Copy(best, mesh.Flat, mesh.NodeCount);
        int flippedTrial = FlippedCount(mesh, best);

        IsometricGuess.Relax(mesh, IsometricGuess.DefaultIterations);
        report.FlippedAfterRelax = FlippedCount(mesh, mesh.Flat);
        // The relaxed layout is kept only if it has no more inverted triangles than the chosen
        // candidate.
        report.RelaxKept = report.FlippedAfterRelax <= flippedTrial;
        if (!report.RelaxKept)
            Array.Copy(best, mesh.Flat, mesh.NodeCount);

        report.MirroredToConvention = NormalizeOrientation(mesh);
        report.FlippedFinal = FlippedCount(mesh, mesh.Flat);
        report.QualityFinal = MinimumTriangleQuality(mesh);
        return report;
    }

    /// <summary>
    /// Mirrors x when negative-area triangles outnumber positive ones; mirroring flips every sign.
    /// Ties and zero-area triangles leave the layout unchanged.
    /// </summary>
    public static bool NormalizeOrientation(TriMesh mesh)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));

        int pos = 0, neg = 0;
        foreach (var tri in mesh.Triangles)
        {
            double s = Cst.SignedArea(mesh.Flat[tri.A], mesh.Flat[tri.B], mesh.Flat[tri.C]);
            if (s > 0) pos++;
            else if (s < 0) neg++;
        }
        if (neg <= pos) return false;
        for (int i = 0; i < mesh.NodeCount; i++)
            mesh.Flat[i] = new V2(-mesh.Flat[i].X, mesh.Flat[i].Y);
        return true;
    }

    /// <summary>
    /// Fewer flipped triangles wins; on equal counts, higher minimum quality wins, and the first
    /// candidate wins exact ties.
    /// </summary>
    private static V2[] Prefer(TriMesh mesh, V2[] first, V2[] second)
    {
        int fLat = FlippedCount(mesh, first);
        int fLon = FlippedCount(mesh, second);
        if (fLat != fLon) return fLat <= fLon ? first : second;
        return QualityOf(mesh, first) >= QualityOf(mesh, second) ? first : second;
    }

    /// <summary>
    /// Swaps the candidate into mesh.Flat because the quality routine reads only mesh.Flat, then
    /// restores it; NaN quality counts as 0.
    /// </summary>
    private static double QualityOf(TriMesh mesh, V2[] flat)
    {
        var saved = new V2[mesh.NodeCount];
        Array.Copy(mesh.Flat, saved, mesh.NodeCount);
        Array.Copy(flat, mesh.Flat, mesh.NodeCount);
        double q = MinimumTriangleQuality(mesh);
        Array.Copy(saved, mesh.Flat, mesh.NodeCount);
        return double.IsNaN(q) ? 0.0 : q;
    }

    /// <summary>
    /// Runs a builder that writes mesh.Flat and returns a copy, because the next builder overwrites
    /// it.
    /// </summary>
    private static V2[] TryGuess(TriMesh mesh, Action build)
    {
        build();
        var snapshot = new V2[mesh.NodeCount];
        Array.Copy(mesh.Flat, snapshot, mesh.NodeCount);
        return snapshot;
    }

    /// <summary>
    /// Counts the minority orientation: 7 positive, 2 negative and 1 zero-area triangle give 2. Any
    /// NaN area returns the full triangle count.
    /// </summary>
    public static int FlippedCount(TriMesh mesh, V2[] flat)
    {
        int pos = 0, neg = 0;
        foreach (var tri in mesh.Triangles)
        {
            double s = Cst.SignedArea(flat[tri.A], flat[tri.B], flat[tri.C]);
            if (double.IsNaN(s))
                return mesh.TriangleCount;
            if (s > 0) pos++;
            else if (s < 0) neg++;
        }
        return Math.Min(pos, neg);
    }

    public static bool UnrollByArcLength(TriMesh mesh)
        => UnrollByArcLength(mesh, default);

    /// <summary>
    /// Takes the node farthest by edge-path distance from the rim as apex. Each node's path
    /// distance from the apex becomes its radius, and its azimuth around the axis becomes the
    /// angle. It returns false with no rim, when every node lies on the rim, or when some node
    /// cannot be reached; Flat may already be partly written then.
    /// </summary>
    public static bool UnrollByArcLength(TriMesh mesh, V3? axisOverride)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));

        var adj = BuildAdjacency(mesh);
        var rim = mesh.BoundaryEdges();
        if (rim.Count == 0) return false;

        var boundary = new HashSet<int>();
        foreach (var (i, j) in rim) { boundary.Add(i); boundary.Add(j); }

        var d1 = Dijkstra(mesh, adj, boundary);
        int apex = 0;
        double farthest = -1;
        for (int i = 0; i < mesh.NodeCount; i++)
            if (d1[i] > farthest && !double.IsPositiveInfinity(d1[i]))
            { farthest = d1[i]; apex = i; }
        if (!(farthest > 0)) return false;
        var dApex = Dijkstra(mesh, adj, new HashSet<int> { apex });

        var centroid = new V3(0, 0, 0);
        foreach (int i in boundary) centroid += mesh.Final[i];
        centroid = 1.0 / boundary.Count * centroid;
        // By default the axis runs from the apex toward the rim centroid; a degenerate axis falls
        // back to the area-weighted normal.
        var axis = (axisOverride ?? (centroid - mesh.Final[apex])).Unit();
        if (axis.Length < 0.5) axis = GuessDirection(mesh);
        BasisFor(axis, out var e1, out var e2);

        var p0 = mesh.Final[apex];
        for (int i = 0; i < mesh.NodeCount; i++)
        {
            double r = dApex[i];
            if (double.IsPositiveInfinity(r)) return false;
            var d = mesh.Final[i] - p0;
            double theta = Math.Atan2(d.Dot(e2), d.Dot(e1));
            mesh.Flat[i] = new V2(r * Math.Cos(theta), r * Math.Sin(theta));
        }
        return true;
    }

    private static List<int>[] BuildAdjacency(TriMesh mesh)
    {
        var nb = new List<int>[mesh.NodeCount];
        for (int i = 0; i < mesh.NodeCount; i++) nb[i] = new List<int>(6);
        foreach (var tri in mesh.Triangles)
        {
            Link(nb, tri.A, tri.B);
            Link(nb, tri.B, tri.C);
            Link(nb, tri.C, tri.A);
        }
        return nb;
    }

    private static void Link(List<int>[] neighbours, int a, int b)
    {
        if (!neighbours[a].Contains(b)) neighbours[a].Add(b);
        if (!neighbours[b].Contains(a)) neighbours[b].Add(a);
    }

    /// <summary>
    /// Multi-source shortest paths over mesh edges weighted by 3D length. The sorted set acts as a
    /// priority queue: a shorter path removes the node's old entry and adds the new one, and stale
    /// entries are skipped.
    /// </summary>
    private static double[] Dijkstra(TriMesh mesh, List<int>[] neighbours, HashSet<int> sources)
    {
        var dist = new double[mesh.NodeCount];
        for (int i = 0; i < dist.Length; i++) dist[i] = double.PositiveInfinity;
        var pending = new SortedSet<(double Dist, int Node)>();
        foreach (int s in sources)
        {
            dist[s] = 0;
            pending.Add((0, s));
        }
        while (pending.Count > 0)
        {
            var min = pending.Min;
            double d = min.Dist;
            int node = min.Node;
            pending.Remove(pending.Min);
            if (d > dist[node]) continue;

            foreach (int v in neighbours[node])
            {
                double w = (mesh.Final[v] - mesh.Final[node]).Length;
                double nd = d + w;
                if (nd >= dist[v]) continue;
                // When the node has no entry yet, its distance is infinite and this removal finds
                // nothing.
                pending.Remove((dist[v], v));
                dist[v] = nd;
                pending.Add((nd, v));
            }
        }
        return dist;
    }

    public static void BuildProjectionOnly(TriMesh mesh)
    {
        ProjectAlong(mesh, GuessDirection(mesh));
        NormalizeArea(mesh);
    }

    /// <summary>
    /// Returns the worst of 4√3·area / (sum of squared edge lengths), which is 1 for an equilateral
    /// triangle and 0 for a degenerate one. An empty mesh gives 0.
    /// </summary>
    public static double MinimumTriangleQuality(TriMesh mesh)
    {
        if (mesh is null) throw new ArgumentNullException(nameof(mesh));
        double worst = double.MaxValue;
        foreach (var tri in mesh.Triangles)
        {
            var a = mesh.Flat[tri.A];
            var b = mesh.Flat[tri.B];
            var c = mesh.Flat[tri.C];

            double area = Math.Abs(Cst.SignedArea(a, b, c));
            double perim2 = Sq(b - a) + Sq(c - b) + Sq(a - c);
            double quality = perim2 <= 1e-18
                ? 0.0
                : 4.0 * Math.Sqrt(3.0) * area / perim2;
            if (quality < worst) worst = quality;
        }
        return worst == double.MaxValue ? 0.0 : worst;
    }

    private static double Sq(V2 v) => v.X * v.X + v.Y * v.Y;

    /// <summary>
    /// Builds unit axes e1 and e2 perpendicular to n, with e1 × e2 = n; the seed switches to X when
    /// n is near Z.
    /// </summary>
    private static void BasisFor(V3 n, out V3 e1, out V3 e2)
    {
        V3 seed = Math.Abs(n.Z) < 0.9 ? new V3(0, 0, 1) : new V3(1, 0, 0);
        e1 = seed.Cross(n).Unit();
        e2 = n.Cross(e1).Unit();
    }

    /// <summary>
    /// Counts and qualities for each candidate and stage of BuildBest, with a one-line summary
    /// formatted in the invariant culture.
    /// </summary>
    public sealed class GuessReport
    {
        public string Branch = "";
        public int FlippedProjected, FlippedUnrolled;
        public double QualityProjected, QualityUnrolled;
        public bool UnrollAvailable;

        public bool RelaxKept;
        public int FlippedAfterRelax;
        public int FlippedFinal;
        public double QualityFinal;
        public bool MirroredToConvention;

        public string Summary() => string.Format(CultureInfo.InvariantCulture,
            "chon '{0}' · chieu doc truc: {1} lat / q {2:0.####} · trai theo cung: {3} · tha long: {4} · cuoi: {5} lat / q {6:0.####}",
            Branch, FlippedProjected, QualityProjected,
            UnrollAvailable ? $"{FlippedUnrolled} lat / q {QualityUnrolled:0.####}" : "khong dung duoc",
            RelaxKept ? $"giu ({FlippedAfterRelax} lat)" : $"BO (lam ra {FlippedAfterRelax} lat)",
            FlippedFinal, QualityFinal);
    }
}
