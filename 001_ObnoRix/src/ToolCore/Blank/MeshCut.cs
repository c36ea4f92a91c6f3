/*
 * Cuts a triangle mesh along chosen edges by giving each side of a cut its own copy of the shared
 * nodes, and splits a mesh into edge-connected pieces. CutSeamIfNeeded runs the full path:
 * MarkEdgesAlong picks the edges near the seam, boundary edges are dropped, BoundaryLoops and
 * AngleDefectDeg decide whether the seam must be opened, and only then does Cut duplicate nodes.
 * Cut and SplitComponents both group elements with the shared Find/Union helpers. Edges are always
 * handled in Key's (min, max) form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolCore.Blank
{
    /// <summary>
    /// Cắt lưới theo cạnh: đánh dấu cạnh dọc polyline, tách nút dọc các cạnh cắt và tách mảnh rời.
    /// </summary>
    public static class MeshCut
    {
        /// <summary>An interior seam end whose angle defect is below this (degrees) is not a cone point.</summary>
        public const double ConePointDefectDeg = 1.0;

        /// <summary>
        /// Splits the nodes along the given edges: the triangles round a node that are joined only
        /// across cut edges get their own copy of the node. Original nodes keep their index; copies
        /// are appended in triangle order. Edges may be given in either order.
        /// </summary>
        public static TriMesh Cut(TriMesh mesh, HashSet<(int A, int B)> edges, MeshCutReport report = null)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            // An empty edge set returns the same mesh instance, not a copy.
            if (edges == null || edges.Count == 0) return mesh;
            var cut = new HashSet<(int, int)>();
            // Keys are put in (min, max) form so that lookups match whichever order the caller
            // gave.
            foreach (var e in edges) cut.Add(Key(e.A, e.B));

            int tris = mesh.TriangleCount;
            // One corner per (triangle, slot); corners that share a node across an uncut edge are joined.
            var parent = new int[3 * tris];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // This holds the first triangle seen on each uncut edge. Later triangles on that edge
            // join to it, and the classes become transitive through Union.
            var owner = new Dictionary<(int, int), (int Tri, int SlotA, int SlotB)>();
            for (int t = 0; t < tris; t++)
            {
                Tri tri = mesh.Triangles[t];
                int[] v = { tri.A, tri.B, tri.C };
                for (int s = 0; s < 3; s++)
                {
                    int a = v[s], b = v[(s + 1) % 3];
                    var key = Key(a, b);
                    // A cut edge never joins corners, so the fans on its two sides stay in
                    // separate classes.
                    if (cut.Contains(key)) continue;
                    if (owner.TryGetValue(key, out var other))
                    {
                        // Join the corners of a and of b in both triangles.
                        Tri o = mesh.Triangles[other.Tri];
                        int oa = Slot(o, a), ob = Slot(o, b);
                        // Example: triangles 0=(1,2,3) and 1=(3,2,4) share edge 2–3. At t=1, s=0,
                        // a=3 and b=2, giving oa=2 and ob=1. This joins corners 3 and 2, which are
                        // both node 3, and corners 4 and 1, which are both node 2.
                        Union(parent, 3 * t + s, 3 * other.Tri + oa);
                        Union(parent, 3 * t + (s + 1) % 3, 3 * other.Tri + ob);
                    }
                    else owner[key] = (t, s, (s + 1) % 3);
                }
            }

            // Starting from every original position keeps the indices of untouched nodes. Copies
            // go after index NodeCount−1.
            var nodes = new List<V3>(mesh.Final);
            var classNode = new Dictionary<int, int>();
            // taken records that a node's original index has already gone to one class. Any later
            // class of the same node gets a new copy.
            var taken = new bool[mesh.NodeCount];
            var triangles = new Tri[tris];
            int added = 0;
            for (int t = 0; t < tris; t++)
            {
                Tri tri = mesh.Triangles[t];
                int[] v = { tri.A, tri.B, tri.C };
                int[] mapped = new int[3];
                for (int s = 0; s < 3; s++)
                {
                    int root = Find(parent, 3 * t + s);
                    // Classes are met in triangle order, so the class holding the lowest triangle
                    // that uses a node keeps the original index.
                    if (!classNode.TryGetValue(root, out int node))
                    {
                        if (!taken[v[s]]) { node = v[s]; taken[v[s]] = true; }
                        else { node = nodes.Count; nodes.Add(mesh.Final[v[s]]); added++; }
                        classNode[root] = node;
                    }
                    mapped[s] = node;
                }
                triangles[t] = new Tri(mapped[0], mapped[1], mapped[2]);
            }
            // The count adds to any value already in the report.
            if (report != null) report.AddedNodeCount += added;
            var result = new TriMesh(nodes.ToArray(), triangles);
            // FinalLocal holds one entry per triangle corner, and Cut keeps the triangle order, so
            // a straight copy stays aligned.
            if (mesh.FinalLocal != null) result.SetFinalLocal((V2[])mesh.FinalLocal.Clone());
            // Only the original indices are copied into Flat. The appended copies are not set
            // here.
            for (int i = 0; i < mesh.NodeCount; i++) result.Flat[i] = mesh.Flat[i];
            return result;
        }

        /// <summary>
        /// Mesh edges lying along the polylines: both ends and the midpoint within
        /// <paramref name="markWindow"/> of the same polyline. The report gets the marked and the
        /// polyline length of each polyline.
        /// </summary>
        public static HashSet<(int A, int B)> MarkEdgesAlong(TriMesh mesh, List<IList<V3>> polylines, double touchWindow,
            double markWindow, MeshCutReport report)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var marked = new HashSet<(int A, int B)>();
            // A null list counts as no polylines, and the report then gets empty arrays.
            polylines ??= new List<IList<V3>>();
            var markedLength = new double[polylines.Count];
            var polylineLength = new double[polylines.Count];
            // Only the larger of the two windows is used as the tolerance.
            double window = Math.Max(markWindow, touchWindow);
            var edges = AllEdges(mesh);
            for (int p = 0; p < polylines.Count; p++)
            {
                IList<V3> line = polylines[p];
                // Null or one-point polylines add no length and mark no edges.
                if (line == null || line.Count < 2) continue;
                for (int i = 0; i + 1 < line.Count; i++) polylineLength[p] += (line[i + 1] - line[i]).Length;
                foreach (var e in edges)
                {
                    V3 a = mesh.Final[e.Item1], b = mesh.Final[e.Item2];
                    if (Distance(line, a) > window || Distance(line, b) > window) continue;
                    // The midpoint test rejects edges whose ends lie near the line but whose
                    // middle strays from it, such as a chord across a bend.
                    if (Distance(line, 0.5 * (a + b)) > window) continue;
                    // Add is false for an edge that an earlier polyline already marked, so each
                    // edge's length counts toward the first polyline only.
                    if (marked.Add(e)) markedLength[p] += (b - a).Length;
                }
            }
            if (report != null)
            {
                // The length arrays replace any earlier ones, while the edge count accumulates.
                report.MarkedLengthMm = markedLength;
                report.PolylineLengthMm = polylineLength;
                report.MarkedEdgeCount += marked.Count;
            }
            return marked;
        }

        /// <summary>
        /// Cuts the mesh along a seam curve of the CAD surface when the cut is needed: the surface is
        /// closed, the seam joins two boundary loops, or it ends at a cone point. Otherwise returns
        /// the mesh unchanged with the reason in <paramref name="decision"/>.
        /// </summary>
        public static TriMesh CutSeamIfNeeded(TriMesh mesh, IList<V3> seam, double touchWindow, double markWindow,
            out SeamDecision decision, MeshCutReport report)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            // A report is created when none is given, so the calls below always have one to write
            // into.
            report ??= new MeshCutReport();
            var marked = MarkEdgesAlong(mesh, new List<IList<V3>> { seam }, touchWindow, markWindow, report);
            if (marked.Count == 0)
            {
                decision = SeamDecision.NotFound;
                return mesh;
            }

            // Edges on the boundary have only one triangle, so cutting them would separate
            // nothing.
            var boundary = new HashSet<(int, int)>(mesh.BoundaryEdges().Select(e => Key(e.Item1, e.Item2)));
            var interior = new HashSet<(int A, int B)>(marked.Where(e => !boundary.Contains(e)));
            if (interior.Count == 0)
            {
                decision = SeamDecision.NotNeeded;
                return mesh;
            }

            int[] loopOf = BoundaryLoops(mesh, boundary);
            var loopsTouched = new HashSet<int>();
            var degree = new Dictionary<int, int>();
            // degree counts the interior seam edges at each node. A degree of 1 marks an end of
            // the seam.
            foreach (var e in interior)
            {
                foreach (int v in new[] { e.A, e.B })
                {
                    if (loopOf[v] >= 0) loopsTouched.Add(loopOf[v]);
                    degree[v] = degree.TryGetValue(v, out int d) ? d + 1 : 1;
                }
            }

            // With no boundary edges the surface is closed, and any interior seam has to be
            // opened.
            if (boundary.Count == 0) decision = SeamDecision.CutClosed;
            else if (loopsTouched.Count >= 2) decision = SeamDecision.CutConnectsBoundaries;
            else if (degree.Any(kv => kv.Value == 1 && loopOf[kv.Key] < 0
                                      && Math.Abs(AngleDefectDeg(mesh, kv.Key)) > ConePointDefectDeg))
                decision = SeamDecision.CutConePoint;
            else
            {
                // This covers a seam that touches at most one loop and ends only on the boundary
                // or at flat nodes.
                decision = SeamDecision.NotNeeded;
                return mesh;
            }
            // This replaces the count that MarkEdgesAlong added with the number of interior edges
            // actually cut.
            report.MarkedEdgeCount = interior.Count;
            return Cut(mesh, interior, report);
        }

        /// <summary>The edge-connected pieces of the mesh, each with its own compact node numbering.</summary>
        public static List<TriMesh> SplitComponents(TriMesh mesh)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            var pieces = new List<TriMesh>();
            int tris = mesh.TriangleCount;
            if (tris == 0) return pieces;
            var parent = new int[tris];
            for (int i = 0; i < tris; i++) parent[i] = i;
            var owner = new Dictionary<(int, int), int>();
            for (int t = 0; t < tris; t++)
            {
                Tri tri = mesh.Triangles[t];
                // Triangles join only by a shared edge. Touching at a single node leaves them in
                // separate pieces.
                foreach (var key in new[] { Key(tri.A, tri.B), Key(tri.B, tri.C), Key(tri.C, tri.A) })
                {
                    if (owner.TryGetValue(key, out int other)) Union(parent, t, other);
                    else owner[key] = t;
                }
            }
            var groups = new Dictionary<int, List<int>>();
            var order = new List<int>();
            for (int t = 0; t < tris; t++)
            {
                int root = Find(parent, t);
                // order lists the roots by their first triangle, so pieces come out in the
                // original triangle order.
                if (!groups.TryGetValue(root, out var list)) { groups[root] = list = new List<int>(); order.Add(root); }
                list.Add(t);
            }
            // A mesh with one piece is returned as the same instance, not a copy.
            if (order.Count == 1) { pieces.Add(mesh); return pieces; }
            foreach (int root in order)
            {
                var map = new Dictionary<int, int>();
                var nodes = new List<V3>();
                var local = mesh.FinalLocal != null ? new List<V2>() : null;
                var triangles = new List<Tri>();
                foreach (int t in groups[root])
                {
                    Tri tri = mesh.Triangles[t];
                    triangles.Add(new Tri(Map(tri.A), Map(tri.B), Map(tri.C)));
                    // Corner values are appended in the order the piece's triangles are added, so
                    // they stay aligned with the new triangle indices.
                    if (local != null) { local.Add(mesh.FinalLocal[3 * t]); local.Add(mesh.FinalLocal[3 * t + 1]); local.Add(mesh.FinalLocal[3 * t + 2]); }
                }
                var piece = new TriMesh(nodes.ToArray(), triangles.ToArray());
                if (local != null) piece.SetFinalLocal(local.ToArray());
                foreach (var kv in map) piece.Flat[kv.Value] = mesh.Flat[kv.Key];
                pieces.Add(piece);

                // Nodes get new numbers in the order of first use within this piece, and map
                // records the old-to-new index.
                int Map(int v)
                {
                    if (!map.TryGetValue(v, out int m)) { m = nodes.Count; map[v] = m; nodes.Add(mesh.Final[v]); }
                    return m;
                }
            }
            return pieces;
        }

        /// <summary>
        /// The method sums the angle at the node in every triangle that uses it and subtracts the
        /// sum from 360°. Six equilateral triangles give 0°, and five give 60°. Each call scans all
        /// triangles.
        /// </summary>
        private static double AngleDefectDeg(TriMesh mesh, int node)
        {
            double sum = 0;
            foreach (Tri t in mesh.Triangles)
            {
                int a, b;
                // The other two corners are taken in cyclic order from the node.
                if (t.A == node) { a = t.B; b = t.C; }
                else if (t.B == node) { a = t.C; b = t.A; }
                else if (t.C == node) { a = t.A; b = t.B; }
                else continue;
                V3 u = mesh.Final[a] - mesh.Final[node], w = mesh.Final[b] - mesh.Final[node];
                // The floor on the denominator avoids dividing by zero for zero-length edges. The
                // clamp below keeps rounding from pushing Acos out of its domain.
                double cos = u.Dot(w) / Math.Max(u.Length * w.Length, 1e-300);
                sum += Math.Acos(Math.Max(-1, Math.Min(1, cos)));
            }
            return (2 * Math.PI - sum) * 180.0 / Math.PI;
        }

        /// <summary>Loop id per node on the boundary, −1 for interior nodes.</summary>
        private static int[] BoundaryLoops(TriMesh mesh, HashSet<(int, int)> boundary)
        {
            var loopOf = Enumerable.Repeat(-1, mesh.NodeCount).ToArray();
            var parent = new int[mesh.NodeCount];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            // Union keeps the smaller root, so a loop's id is its lowest node index.
            foreach (var e in boundary) Union(parent, e.Item1, e.Item2);
            foreach (var e in boundary)
            {
                loopOf[e.Item1] = Find(parent, e.Item1);
                loopOf[e.Item2] = Find(parent, e.Item2);
            }
            return loopOf;
        }

        private static List<(int, int)> AllEdges(TriMesh mesh)
        {
            // The result lists each edge once, in Key form and in order of first appearance.
            var seen = new HashSet<(int, int)>();
            var list = new List<(int, int)>();
            foreach (Tri t in mesh.Triangles)
                foreach (var key in new[] { Key(t.A, t.B), Key(t.B, t.C), Key(t.C, t.A) })
                    if (seen.Add(key)) list.Add(key);
            return list;
        }

        private static double Distance(IList<V3> line, V3 p)
        {
            // A polyline with fewer than two points returns infinity, but the callers skip those
            // polylines.
            double best = double.PositiveInfinity;
            for (int i = 0; i + 1 < line.Count; i++)
                best = Math.Min(best, (SegmentGrid.ClosestOnSegment(p, line[i], line[i + 1]) - p).Length);
            return best;
        }

        /// <summary>
        /// Any node other than A or B yields 2, so the caller must pass a corner of t.
        /// </summary>
        private static int Slot(Tri t, int v) => t.A == v ? 0 : t.B == v ? 1 : 2;

        private static (int A, int B) Key(int a, int b) => a < b ? (a, b) : (b, a);

        private static int Find(int[] parent, int i)
        {
            // Path halving: each visited entry is pointed at its grandparent to shorten later
            // searches.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            a = Find(parent, a); b = Find(parent, b);
            // The smaller index becomes the root, so a class's root is always its minimum element.
            if (a != b) parent[Math.Max(a, b)] = Math.Min(a, b);
        }
    }
}
