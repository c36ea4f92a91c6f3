/*
 * Holds a triangle mesh in growable parallel lists so that edges can be split, collapsed and
 * flipped in place, then compacted back into a TriMesh. Vertices and triangles are never removed;
 * a dead flag marks them instead. Each vertex keeps a list of triangle indices that can go stale,
 * so every query goes through TrianglesAt, which filters out dead triangles and ones that no
 * longer use the vertex. Neighbour, edge and boundary queries are built on TrianglesAt, and the
 * three edit operations build on those queries plus TryOpposite to keep each new triangle's
 * winding. Every change to a vertex takes a fresh value from one shared clock as its stamp, and
 * ToTriMesh and CompactConstraints renumber surviving vertices in the same order so their outputs
 * line up index for index.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    public sealed class EditableMesh
    {
        
        /// <summary>
        /// Positions, constraint tags, feature-curve ids, alive flags, incidence lists and stamps
        /// are parallel lists indexed by vertex; AddVertex appends to each of them so they keep one
        /// length.
        /// </summary>
        private readonly List<V3> _pos;
        /// <summary>
        /// Starts at the enum's default value for each input vertex; CollapseEdge compares these
        /// tags by their underlying values.
        /// </summary>
        private readonly List<VertexConstraint> _tag;
        /// <summary>
        /// -1 means the vertex lies on no feature curve; CollapseEdge treats any non-negative value
        /// as a curve id.
        /// </summary>
        private readonly List<int> _featureCurve;
        private readonly List<bool> _vertexAlive;
        private readonly List<Tri> _tris;
        private readonly List<bool> _triAlive;
        /// <summary>
        /// Triangle indices per vertex. Kill leaves entries in place and CollapseEdge rewrites
        /// triangles without pruning, so entries may be dead or may no longer use the vertex; read
        /// them only through TrianglesAt.
        /// </summary>
        private readonly List<List<int>> _vertexTris;
        /// <summary>
        /// Holds the value of _clock at the vertex's last change; a larger stamp means a later
        /// change, so callers can compare stamps to see which vertices changed since they last
        /// looked.
        /// </summary>
        private readonly List<long> _stamp;
        private long _clock;
        private int _liveVertices;
        private int _liveTriangles;

        /// <summary>
        /// Copies the input positions and triangles, so edits never touch the source TriMesh. Every
        /// input vertex starts alive, with no feature curve and stamp zero, which is below any
        /// stamp an edit assigns.
        /// </summary>
        public EditableMesh(TriMesh mesh)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException("mesh");
            }

            _pos = new List<V3>(mesh.Final);
            _tag = new List<VertexConstraint>(new VertexConstraint[mesh.NodeCount]);
            _featureCurve = new List<int>(mesh.NodeCount);
            for (int i = 0; i < mesh.NodeCount; i++)
            {
                _featureCurve.Add(-1);
            }
            _vertexAlive = new List<bool>(mesh.NodeCount);
            for (int i = 0; i < mesh.NodeCount; i++)
            {
                _vertexAlive.Add(true);
            }
            _tris = new List<Tri>(mesh.Triangles);
            _triAlive = new List<bool>(_tris.Count);
            for (int i = 0; i < _tris.Count; i++)
            {
                _triAlive.Add(true);
            }

            _vertexTris = new List<List<int>>(mesh.NodeCount);
            for (int i = 0; i < mesh.NodeCount; i++)
            {
                _vertexTris.Add(new List<int>(6));
            }

            _stamp = new List<long>(mesh.NodeCount);
            for (int i = 0; i < mesh.NodeCount; i++)
            {
                _stamp.Add(0L);
            }

            // Incidence lists must exist for every vertex before Attach indexes them by corner.
            for (int t = 0; t < _tris.Count; t++)
            {
                Attach(t);
            }
            _liveVertices = mesh.NodeCount;
            _liveTriangles = _tris.Count;
        }

        public int VertexCapacity
        {
            get { return _pos.Count; }
        }

        public int TriangleCapacity
        {
            get { return _tris.Count; }
        }

        public int LiveVertexCount
        {
            get { return _liveVertices; }
        }

        public int LiveTriangleCount
        {
            get { return _liveTriangles; }
        }

        public bool VertexAlive(int v)
        {
            return v >= 0 && v < _vertexAlive.Count && _vertexAlive[v];
        }

        public bool TriangleAlive(int t)
        {
            return t >= 0 && t < _triAlive.Count && _triAlive[t];
        }

        public V3 Position(int v)
        {
            return _pos[v];
        }

        public void SetPosition(int v, V3 p)
        {
            _pos[v] = p;
            // Pre-increment means the first stamped change gets 1, so stamp 0 only marks untouched
            // input vertices.
            _stamp[v] = ++_clock;
        }

        public long PositionStamp(int v)
        {
            return _stamp[v];
        }

        public VertexConstraint Constraint(int v)
        {
            return _tag[v];
        }

        public void SetConstraint(int v, VertexConstraint c)
        {
            _tag[v] = c;
            _stamp[v] = ++_clock;
        }

        public int FeatureCurve(int v)
        {
            return _featureCurve[v];
        }

        public void SetFeatureCurve(int v, int featureCurve)
        {
            _featureCurve[v] = featureCurve;
            _stamp[v] = ++_clock;
        }

        public Tri Triangle(int t)
        {
            return _tris[t];
        }

        /// <summary>
        /// Filters the raw incidence list by the alive flag and by checking that the triangle still
        /// has v as a corner, which hides entries left behind by Kill and by CollapseEdge's
        /// in-place rewrites. Returns a new list on each call.
        /// </summary>
        public List<int> TrianglesAt(int v)
        {
            List<int> result = new List<int>(8);
            List<int> stored = _vertexTris[v];
            for (int i = 0; i < stored.Count; i++)
            {
                int t = stored[i];
                if (_triAlive[t] && Contains(_tris[t], v))
                {
                    result.Add(t);
                }
            }
            return result;
        }

        /// <summary>
        /// Collects the other two corners of every live incident triangle; the set removes the
        /// repeats a fan produces, and its order is unspecified.
        /// </summary>
        public List<int> Neighbours(int v)
        {
            HashSet<int> set = new HashSet<int>();
            List<int> tris = TrianglesAt(v);
            for (int i = 0; i < tris.Count; i++)
            {
                Tri t = _tris[tris[i]];
                if (t.A != v)
                {
                    set.Add(t.A);
                }
                if (t.B != v)
                {
                    set.Add(t.B);
                }
                if (t.C != v)
                {
                    set.Add(t.C);
                }
            }
            return new List<int>(set);
        }

        /// <summary>
        /// Counts live triangles that have both u and v as corners and reports the first two found.
        /// A count above two marks a non-manifold edge whose further triangles are not returned,
        /// and -1 stays in t1 or t2 when fewer are found.
        /// </summary>
        public int TrianglesOnEdge(int u, int v, out int t1, out int t2)
        {
            t1 = -1;
            t2 = -1;
            int count = 0;
            List<int> tris = TrianglesAt(u);
            for (int i = 0; i < tris.Count; i++)
            {
                int t = tris[i];
                if (Contains(_tris[t], v))
                {
                    if (count == 0)
                    {
                        t1 = t;
                    }
                    else if (count == 1)
                    {
                        t2 = t;
                    }
                    count++;
                }
            }
            return count;
        }

        public bool IsBoundaryEdge(int u, int v)
        {
            int t1;
            int t2;
            return TrianglesOnEdge(u, v, out t1, out t2) == 1;
        }

        /// <summary>
        /// True when any edge from v to a neighbour has exactly one triangle; this costs one
        /// TrianglesOnEdge scan per neighbour.
        /// </summary>
        public bool IsBoundaryVertex(int v)
        {
            List<int> ns = Neighbours(v);
            for (int i = 0; i < ns.Count; i++)
            {
                if (IsBoundaryEdge(v, ns[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the new vertex index, or -1 without changing anything when the edge has no live
        /// triangle or more than two. The midpoint position is stored exactly as given.
        /// </summary>
        public int SplitEdge(int u, int v, V3 midpoint, VertexConstraint constraint, int featureCurve = -1)
        {
            int t1;
            int t2;
            int side = TrianglesOnEdge(u, v, out t1, out t2);
            if (side == 0 || side > 2)
            {
                return -1;
            }

            int m = AddVertex(midpoint, constraint, featureCurve);
            SplitOneSide(t1, u, v, m);
            if (side == 2)
            {
                SplitOneSide(t2, u, v, m);
            }
            return m;
        }

        /// <summary>
        /// Replaces one triangle by two that share the new vertex m and keep the original winding.
        /// Example: for live triangle (u, v, o), TryOpposite gives o with forward true, producing
        /// (o, u, m) and (o, m, v), both running from u toward v like the original. A triangle
        /// without the edge is left alone.
        /// </summary>
        private void SplitOneSide(int t, int u, int v, int m)
        {
            int opposite;
            bool forward;
            if (!TryOpposite(_tris[t], u, v, out opposite, out forward))
            {
                return;
            }
            Kill(t);
            if (forward)
            {
                AddTriangle(opposite, u, m);
                AddTriangle(opposite, m, v);
            }
            else
            {
                AddTriangle(opposite, m, u);
                AddTriangle(opposite, v, m);
            }
        }

        /// <summary>
        /// Merges vertex from into vertex into and moves into to target; returns false and changes
        /// nothing if any check fails. Checks run from cheapest to costliest: identity and
        /// liveness, edge manifoldness, constraint rules, the link condition, then a geometric test
        /// of every surviving triangle.
        /// </summary>
        public bool CollapseEdge(int from, int into, V3 target, double maxNormalFlipCos = 0.2)
        {
            if (from == into || !VertexAlive(from) || !VertexAlive(into))
            {
                return false;
            }
            int t1;
            int t2;
            int edgeTriangles = TrianglesOnEdge(from, into, out t1, out t2);
            if (edgeTriangles == 0 || edgeTriangles > 2)
            {
                return false;
            }
            VertexConstraint fromC = _tag[from];
            VertexConstraint intoC = _tag[into];
            // A pinned vertex may be the survivor but never the vertex removed.
            if (fromC == VertexConstraint.Pinned)
            {
                return false;
            }

            // A curve vertex may not be absorbed into a free vertex.
            if (fromC == VertexConstraint.Curve && intoC == VertexConstraint.Free)
            {
                return false;
            }

            // When both ends are constrained they must carry the same feature-curve id; a free
            // vertex at either end skips this test.
            if (fromC != VertexConstraint.Free && intoC != VertexConstraint.Free
                && _featureCurve[from] != _featureCurve[into])
            {
                return false;
            }

            if (!LinkConditionOk(from, into, edgeTriangles, t1, t2))
            {
                return false;
            }

            // The surviving triangles are those around either end, except the one or two on the
            // edge, each listed once; these are the triangles whose shape the move changes.
            List<int> kept = new List<int>();
            List<int> touched = TrianglesAt(from);
            for (int i = 0; i < touched.Count; i++)
            {
                int t = touched[i];
                if (t != t1 && t != t2)
                {
                    kept.Add(t);
                }
            }
            touched = TrianglesAt(into);
            for (int i = 0; i < touched.Count; i++)
            {
                int t = touched[i];
                if (t != t1 && t != t2 && !kept.Contains(t))
                {
                    kept.Add(t);
                }
            }

            // Tests each surviving triangle with both ends placed at target. n1 must have positive
            // length, which also fails on NaN, MeshQuality.IsUsable must accept the new corners,
            // and the cosine between old and new normals must reach maxNormalFlipCos; the default
            // 0.2 refuses any rotation beyond about 78.5 degrees. The angle test is skipped when
            // the old triangle was already degenerate.
            bool safe = true;
            for (int i = 0; i < kept.Count; i++)
            {
                Tri t = _tris[kept[i]];
                V3 n0 = (_pos[t.B] - _pos[t.A]).Cross(_pos[t.C] - _pos[t.A]);
                V3 a = At(t.A, from, into, target);
                V3 b = At(t.B, from, into, target);
                V3 c = At(t.C, from, into, target);
                V3 n1 = (b - a).Cross(c - a);
                if (!(n1.Length > 0.0))
                {
                    safe = false;
                    break;
                }
                if (!MeshQuality.IsUsable(a, b, c))
                {
                    safe = false;
                    break;
                }
                if (n0.Length > 0.0 && n0.Dot(n1) / (n0.Length * n1.Length) < maxNormalFlipCos)
                {
                    safe = false;
                    break;
                }
            }
            if (!safe)
            {
                return false;
            }

            // Killing the edge triangles before re-reading TrianglesAt(from) keeps them out of the
            // rewrite, where they would become triangles with a repeated corner.
            Kill(t1);
            if (edgeTriangles == 2)
            {
                Kill(t2);
            }
            // Rewrites each remaining triangle of from in place with into as its corner, so
            // triangle indices stay valid, and records each one in into's incidence list.
            touched = TrianglesAt(from);
            for (int i = 0; i < touched.Count; i++)
            {
                int t = touched[i];
                Tri x = _tris[t];
                _tris[t] = new Tri(x.A == from ? into : x.A, x.B == from ? into : x.B, x.C == from ? into : x.C);
                _vertexTris[into].Add(t);
            }
            // from stays in the lists as a dead slot; its stamp is still bumped so that stamp
            // watchers see the change.
            _vertexAlive[from] = false;
            _liveVertices--;
            _vertexTris[from].Clear();

            _stamp[from] = ++_clock;
            _pos[into] = target;
            _stamp[into] = ++_clock;
            // The stronger tag, by underlying enum value, survives and brings its curve id with
            // it; otherwise into inherits a curve id only when it had none.
            if (_tag[from] > _tag[into])
            {
                _tag[into] = _tag[from];
                _featureCurve[into] = _featureCurve[from];
            }
            else if (_featureCurve[into] < 0 && _featureCurve[from] >= 0)
            {
                _featureCurve[into] = _featureCurve[from];
            }
            return true;
        }

        private V3 At(int vertex, int from, int into, V3 target)
        {
            return vertex == from || vertex == into ? target : _pos[vertex];
        }

        /// <summary>
        /// Topology test for the collapse: the only vertices adjacent to both ends must be the
        /// apexes of the edge's triangles. Example: an interior edge with apexes p and q passes
        /// only when from and into share exactly the neighbours {p, q}. A third shared neighbour w
        /// would make the edges from-w and into-w coincide after the merge.
        /// </summary>
        private bool LinkConditionOk(int from, int into, int edgeTriangles, int t1, int t2)
        {
            HashSet<int> opposite = new HashSet<int>();
            int o;
            bool forward;
            if (TryOpposite(_tris[t1], from, into, out o, out forward))
            {
                opposite.Add(o);
            }
            if (edgeTriangles == 2 && TryOpposite(_tris[t2], from, into, out o, out forward))
            {
                opposite.Add(o);
            }

            HashSet<int> a = new HashSet<int>(Neighbours(from));
            HashSet<int> b = new HashSet<int>(Neighbours(into));
            a.IntersectWith(b);
            if (a.Count != opposite.Count)
            {
                return false;
            }
            foreach (int v in opposite)
            {
                if (!a.Contains(v))
                {
                    return false;
                }
            }
            // An interior edge whose two ends both lie on a boundary is refused.
            if (edgeTriangles == 2 && IsBoundaryVertex(from) && IsBoundaryVertex(into))
            {
                return false;
            }

            // Each apex must keep at least one live triangle besides the edge's triangles, because
            // the collapse kills those.
            foreach (int v in opposite)
            {
                bool spanned = false;
                List<int> ts = TrianglesAt(v);
                for (int i = 0; i < ts.Count; i++)
                {
                    if (ts[i] != t1 && ts[i] != t2)
                    {
                        spanned = true;
                        break;
                    }
                }
                if (!spanned)
                {
                    return false;
                }
            }
            // With four or fewer live triangles, only a boundary edge may collapse; an edge with
            // two triangles is refused.
            if (LiveTriangleCount <= 4)
            {
                return edgeTriangles == 1;
            }
            return true;
        }

        /// <summary>
        /// Replaces the two triangles on edge u-v by two triangles on the other diagonal oa-ob.
        /// Returns false and changes nothing unless the edge has exactly two live triangles with
        /// opposite directions along it, distinct apexes, and no existing oa-ob edge.
        /// </summary>
        public bool FlipEdge(int u, int v)
        {
            int a;
            int b;
            if (TrianglesOnEdge(u, v, out a, out b) != 2)
            {
                return false;
            }

            int oa;
            bool fa;
            if (!TryOpposite(_tris[a], u, v, out oa, out fa))
            {
                return false;
            }
            int ob;
            bool fb;
            if (!TryOpposite(_tris[b], u, v, out ob, out fb))
            {
                return false;
            }
            // fa equal to fb means both triangles run from u toward v, so their orientations
            // disagree.
            if (fa == fb || oa == ob)
            {
                return false;
            }
            // After the swap, a runs u → v → oa and b runs v → u → ob; the new triangles (oa, u,
            // ob) and (oa, ob, v) rely on this to keep the same winding.
            if (!fa)
            {
                int ti = a; a = b; b = ti;
                int to = oa; oa = ob; ob = to;
            }
            int x;
            int y;
            // An existing oa-ob edge would be duplicated by the flip.
            if (TrianglesOnEdge(oa, ob, out x, out y) > 0)
            {
                return false;
            }

            Kill(a);
            Kill(b);
            AddTriangle(oa, u, ob);
            AddTriangle(oa, ob, v);
            return true;
        }

        /// <summary>
        /// Drops dead triangles and every vertex that no live triangle uses. Kept vertices are
        /// numbered in order of first appearance while live triangles are scanned by index and by
        /// corners A, B, C. Example: if the only live triangle is (7, 3, 9), vertices 7, 3 and 9
        /// become 0, 1 and 2.
        /// </summary>
        public TriMesh ToTriMesh()
        {
            int[] remap = new int[_pos.Count];
            for (int i = 0; i < remap.Length; i++)
            {
                remap[i] = -1;
            }
            List<V3> nodes = new List<V3>(_pos.Count);
            List<Tri> tris = new List<Tri>(_tris.Count);
            for (int t = 0; t < _tris.Count; t++)
            {
                if (!_triAlive[t])
                {
                    continue;
                }
                Tri x = _tris[t];
                tris.Add(new Tri(Map(x.A, remap, nodes), Map(x.B, remap, nodes), Map(x.C, remap, nodes)));
            }
            return new TriMesh(nodes.ToArray(), tris.ToArray());
        }

        /// <summary>
        /// Walks triangles and corners in the same order as ToTriMesh, so entry k is the tag of
        /// ToTriMesh's node k; the two loops must change together.
        /// </summary>
        public VertexConstraint[] CompactConstraints()
        {
            int[] remap = new int[_pos.Count];
            for (int i = 0; i < remap.Length; i++)
            {
                remap[i] = -1;
            }
            List<VertexConstraint> tags = new List<VertexConstraint>();
            for (int t = 0; t < _tris.Count; t++)
            {
                if (!_triAlive[t])
                {
                    continue;
                }
                Tri x = _tris[t];
                int[] vs = new int[] { x.A, x.B, x.C };
                for (int i = 0; i < vs.Length; i++)
                {
                    int v = vs[i];
                    if (remap[v] < 0)
                    {
                        remap[v] = tags.Count;
                        tags.Add(_tag[v]);
                    }
                }
            }
            return tags.ToArray();
        }

        private int Map(int v, int[] remap, List<V3> nodes)
        {
            if (remap[v] < 0)
            {
                remap[v] = nodes.Count;
                nodes.Add(_pos[v]);
            }
            return remap[v];
        }

        /// <summary>
        /// Each undirected edge of the live triangles appears once, as (smaller, larger), in order
        /// of first encounter.
        /// </summary>
        public List<(int U, int V)> Edges()
        {
            HashSet<ValueTuple<int, int>> seen = new HashSet<ValueTuple<int, int>>();
            List<ValueTuple<int, int>> list = new List<ValueTuple<int, int>>();
            for (int t = 0; t < _tris.Count; t++)
            {
                if (!_triAlive[t])
                {
                    continue;
                }
                Tri x = _tris[t];
                AddEdge(seen, list, x.A, x.B);
                AddEdge(seen, list, x.B, x.C);
                AddEdge(seen, list, x.C, x.A);
            }
            return list;
        }

        private static void AddEdge(HashSet<ValueTuple<int, int>> seen, List<ValueTuple<int, int>> list, int x, int y)
        {
            ValueTuple<int, int> key = x < y
                ? new ValueTuple<int, int>(x, y)
                : new ValueTuple<int, int>(y, x);
            if (seen.Add(key))
            {
                list.Add(key);
            }
        }
        
        
        /// <summary>
        /// Appends to every per-vertex list and stamps the new vertex from the shared clock;
        /// returns its index, which is always the last slot.
        /// </summary>
        private int AddVertex(V3 p, VertexConstraint c, int featureCurve)
        {
            _pos.Add(p);
            _tag.Add(c);
            _featureCurve.Add(featureCurve);
            _vertexAlive.Add(true);
            _vertexTris.Add(new List<int>(6));
            _stamp.Add(++_clock);
            _liveVertices++;
            return _pos.Count - 1;
        }

        private int AddTriangle(int a, int b, int c)
        {
            _tris.Add(new Tri(a, b, c));
            _triAlive.Add(true);
            _liveTriangles++;
            int t = _tris.Count - 1;
            Attach(t);
            return t;
        }

        private void Attach(int t)
        {
            Tri x = _tris[t];
            _vertexTris[x.A].Add(t);
            _vertexTris[x.B].Add(t);
            _vertexTris[x.C].Add(t);
        }

        /// <summary>
        /// Only clears the alive flag. It is idempotent, so a triangle killed twice is counted down
        /// once, and incidence lists keep the index for TrianglesAt to filter.
        /// </summary>
        private void Kill(int t)
        {
            if (!_triAlive[t])
            {
                return;
            }
            _triAlive[t] = false;
            _liveTriangles--;
        }

        private static bool Contains(Tri t, int v)
        {
            return t.A == v || t.B == v || t.C == v;
        }


        /// <summary>
        /// Finds the corner other than x and y, and reports in forward whether x directly precedes
        /// y in the cyclic order A → B → C → A. Example: for (5, 8, 2), x = 8 and y = 2 give
        /// opposite 5 with forward true, while x = 2 and y = 8 give forward false. Returns false
        /// with opposite -1 when x-y is not an edge of t.
        /// </summary>
        internal static bool TryOpposite(Tri t, int x, int y, out int opposite, out bool forward)
        {
            if (t.A == x && t.B == y)
            {
                opposite = t.C;
                forward = true;
                return true;
            }
            if (t.B == x && t.C == y)
            {
                opposite = t.A;
                forward = true;
                return true;
            }
            if (t.C == x && t.A == y)
            {
                opposite = t.B;
                forward = true;
                return true;
            }
            if (t.B == x && t.A == y)
            {
                opposite = t.C;
                forward = false;
                return true;
            }
            if (t.C == x && t.B == y)
            {
                opposite = t.A;
                forward = false;
                return true;
            }
            if (t.A == x && t.C == y)
            {
                opposite = t.B;
                forward = false;
                return true;
            }
            opposite = -1;
            forward = false;
            return false;
        }
    }
}
