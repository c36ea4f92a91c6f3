/*
 * Builds a reference surface from a triangle mesh and a meshing policy, which other code uses to
 * project points and to look up a desired element size. The constructor runs in a fixed order. It
 * first builds a triangle grid for closest-point queries. It then computes a per-vertex curvature
 * estimate and a list of feature edges, classifies the vertices on those edges, and groups the
 * edges into connected curves, optionally paired with supplied exact curves. Last comes a
 * per-vertex size field, which is averaged into a per-triangle field. Each stage reads arrays made
 * by earlier ones, so reordering the constructor breaks it, and no public member changes state
 * afterwards.
 */
using System.Collections.Generic;
using System;

namespace ToolCore.Blank
{
    /// <summary>The reference geometry a blank is wrapped onto and compared with, expressed as a
    /// projection onto a triangle mesh through a proximity grid rather than through per-vertex
    /// closest-point queries.</summary>
    public sealed class SurfaceReference
    {
        /// <summary>
        /// Vertex positions from mesh.Final; every index held in _tris, in feature edges and in
        /// curve ids refers into this array.
        /// </summary>
        private readonly V3[] _nodes;
        private readonly Tri[] _tris;
        /// <summary>
        /// Triangle grid that answers closest-point queries and the nearby-minimum query used by
        /// TargetSizeLowerBound.
        /// </summary>
        private readonly TriangleGrid _grid;
        /// <summary>
        /// All feature edges of every component in one grid, used when no particular curve id is
        /// given or the id is out of range.
        /// </summary>
        private readonly SegmentGrid _features;
        /// <summary>
        /// Indexed by feature curve id, so the value in FeatureCurveId for a vertex selects its
        /// entry here.
        /// </summary>
        private readonly FeatureCurve[] _featureCurves;
        /// <summary>
        /// Per-vertex target edge length after the chord rule, feature tightening and gradation
        /// smoothing.
        /// </summary>
        private readonly double[] _targetSize;
        /// <summary>
        /// Per-triangle mean of the three vertex targets, read by TargetSizeLowerBound through the
        /// grid.
        /// </summary>
        private readonly double[] _triangleTarget;

        public MeshPolicy Policy { get; }
        public int FeatureSegmentCount => _features.Count;

        /// <summary>Feature components whose complete vertex set was matched to one input curve.
        /// Each match is geometric, one-to-one, and limited to a point tolerance derived from the
        /// weld tolerance.</summary>
        public int ExactFeatureCurveMatchCount { get; }

        /// <summary>Shortest target edge over the whole surface, for the summary.</summary>
        public double MinTargetSizeMm { get; private set; }
        /// <summary>
        /// Largest value of the size field. It is set together with MinTargetSizeMm at the end of
        /// BuildSizeField, and both equal the policy maximum edge when the mesh has no nodes.
        /// </summary>
        public double MaxTargetSizeMm { get; private set; }

        /// <summary>Default dihedral angle above which a mesh edge counts as a feature edge.</summary>
        public const double DefaultFeatureAngleDeg = 30.0;
        /// <summary>
        /// Turning angle above which a degree-two feature vertex is pinned rather than tested as a
        /// corner or curve point.
        /// </summary>
        public const double DefaultCornerAngleDeg = 50.0;
        /// <summary>
        /// Floor for the chord tolerance used on feature curves, applied before the cap by the
        /// policy chord tolerance.
        /// </summary>
        public const double DefaultBoundaryChordToleranceMm = 0.01;
        /// <summary>
        /// Chord tolerance per unit of feature radius; for example a radius of 100 mm gives 0.02
        /// mm, which beats the 0.01 mm floor.
        /// </summary>
        public const double BoundaryChordFractionOfRadius = 0.0002;
        /// <summary>
        /// A feature vertex can only be a relative corner if it turns at least this many degrees.
        /// </summary>
        public const double RelativeCornerMinDeg = 5.0;
        /// <summary>
        /// A relative corner must also turn at least this many times as much as the larger turn of
        /// its two feature neighbours.
        /// </summary>
        public const double RelativeCornerRatio = 3.0;

        /// <summary>
        /// Throws when mesh is null or policy is not valid; exactFeatureCurves may be null or
        /// empty, in which case no exact matching happens.
        /// </summary>
        public SurfaceReference(TriMesh mesh, MeshPolicy policy,
            double featureAngleDeg = DefaultFeatureAngleDeg,
            double cornerAngleDeg = DefaultCornerAngleDeg,
            IReadOnlyList<IFeatureCurveReference> exactFeatureCurves = null)
        {
            if (mesh == null) { throw new ArgumentNullException(nameof(mesh)); }
            if (!policy.IsValid) { throw new ArgumentException("Chính sách chia lưới không hợp lệ.", nameof(policy)); }
            _nodes = mesh.Final;
            _tris = mesh.Triangles;
            Policy = policy;
            // The grid must exist before anything below queries it.
            _grid = new TriangleGrid(_nodes, _tris);

            var edges = new List<(int, int)>();
            // AnalyseGeometry both returns the curvature estimate and fills edges with the feature
            // edges that every later stage reads.
            double[] curvature = AnalyseGeometry(featureAngleDeg, edges);
            _features = new SegmentGrid(_nodes, edges);

            // Vertex constraints must come before feature curvature and curve building, since both
            // read them.
            FeatureVertex = ClassifyFeatureVertices(edges, cornerAngleDeg);
            double[] featureCurvature = MeasureFeatureCurvature(edges, FeatureVertex);
            _featureCurves = BuildFeatureCurves(edges, FeatureVertex, exactFeatureCurves,
                out int[] curveId, out int exactMatches);
            FeatureCurveId = curveId;
            ExactFeatureCurveMatchCount = exactMatches;
            // Must follow the assignments of FeatureCurveId and _featureCurves, because
            // BuildSizeField tightens sizes through them.
            _targetSize = BuildSizeField(curvature, featureCurvature);

            _triangleTarget = new double[_tris.Length];
            for (int t = 0; t < _tris.Length; t++)
            {
                // Plain average of the vertex targets; for example 1, 2 and 3 mm give 2 mm.
                _triangleTarget[t] = (_targetSize[_tris[t].A]
                    + _targetSize[_tris[t].B] + _targetSize[_tris[t].C]) / 3.0;
            }
        }

        /// <summary>How a mesh node may move while the blank is relaxed away from
        /// the input mesh.</summary>
        public VertexConstraint[] FeatureVertex { get; }

        /// <summary>Connected feature component for each feature vertex; -1 for a
        /// node on no feature edge.</summary>
        public int[] FeatureCurveId { get; }

        /// <summary>Closest point on the source surface.</summary>
        public V3 ClosestPoint(V3 p)
        {
            // Discards the triangle index found by the grid.
            return _grid.ClosestPoint(p, out _);
        }

        /// <summary>
        /// The triangle index is negative when the grid finds none, as TargetSizeAt assumes.
        /// </summary>
        public V3 ClosestPoint(V3 p, out int triangle)
        {
            return _grid.ClosestPoint(p, out triangle);
        }

        /// <summary>Where a boundary or corner node may be carried instead of resting on the
        /// neighbouring surface: onto the feature edges when any exist.</summary>
        public V3 ClosestOnFeature(V3 p)
        {
            // With no feature edges at all, the point is returned unchanged.
            if (_features.Count > 0) { return _features.ClosestPoint(p); }
            return p;
        }

        public V3 ClosestOnFeature(V3 p, int featureCurveId)
        {
            // An id outside the range, including the -1 stored for non-feature nodes, falls back
            // to the nearest point on any feature edge.
            if (featureCurveId < 0 || featureCurveId >= _featureCurves.Length) { return ClosestOnFeature(p); }
            return _featureCurves[featureCurveId].ClosestPoint(p);
        }

        /// <summary>Smallest per-triangle target size of the source triangles near p.</summary>
        public double TargetSizeLowerBound(V3 p) => _grid.MinNear(p, _triangleTarget);

        /// <summary>
        /// Uses the triangle holding the closest surface point and averages its three vertex sizes
        /// without interpolating. If no triangle is found, it returns the policy element size.
        /// </summary>
        public double TargetSizeAt(V3 p)
        {
            _grid.ClosestPoint(p, out int t);
            if (t < 0) { return Policy.TargetElementMm; }
            Tri tri = _tris[t];
            return (_targetSize[tri.A] + _targetSize[tri.B] + _targetSize[tri.C]) / 3.0;
        }

        /// <summary>
        /// The curve-based size is never larger than the field value, since FeatureCurve.TargetSize
        /// returns the minimum of the two or the field itself.
        /// </summary>
        public double TargetSizeOnFeature(V3 p, int featureCurveId)
        {
            double field = TargetSizeAt(p);
            if (featureCurveId < 0 || featureCurveId >= _featureCurves.Length) { return field; }
            return _featureCurves[featureCurveId].TargetSize(Policy, field, p);
        }

        // --- analysis -------------------------------------------------------

        private double[] AnalyseGeometry(double featureAngleDeg, List<(int, int)> featureEdges)
        {
            // Estimates each vertex's larger principal curvature from two quantities. One is a
            // discrete mean curvature, the sum of edge-length-weighted signed dihedral angles over
            // four times the vertex area. The other is a Gaussian curvature from the angle
            // deficit. The estimate is |H| + sqrt(max(0, H² − K)). It also collects feature edges:
            // those not shared by exactly two triangles, and those whose face normals differ by
            // more than the feature angle.
            int n = _nodes.Length;
            var area = new double[n];
            var fan = new double[n];
            var turning = new double[n];
            var onBoundary = new bool[n];

            foreach (Tri t in _tris)
            {
                V3 a = _nodes[t.A], b = _nodes[t.B], c = _nodes[t.C];
                double area3d = Cst.Area3d(a, b, c);
                // The negated test also skips triangles whose area is NaN, so degenerate triangles
                // add neither area nor angles.
                if (!(area3d > 0)) { continue; }
                // Each vertex receives a third of every incident triangle's area.
                area[t.A] += area3d / 3; area[t.B] += area3d / 3; area[t.C] += area3d / 3;
                // Sums the interior angles at each vertex; for an interior vertex on a flat patch
                // the sum is 2π.
                fan[t.A] += Angle(b - a, c - a);
                fan[t.B] += Angle(a - b, c - b);
                fan[t.C] += Angle(a - c, b - c);
            }

            // Keys are ordered with the smaller index first, so both orientations of an edge share
            // one entry.
            var edgeTriangles = new Dictionary<(int, int), List<int>>();
            for (int t = 0; t < _tris.Length; t++)
            {
                AddEdge(edgeTriangles, _tris[t].A, _tris[t].B, t);
                AddEdge(edgeTriangles, _tris[t].B, _tris[t].C, t);
                AddEdge(edgeTriangles, _tris[t].C, _tris[t].A, t);
            }

            // With the default 30 degrees the threshold is about 0.866; an edge is a feature when
            // its normals' dot product falls below it.
            double cosThreshold = Math.Cos(featureAngleDeg * Math.PI / 180.0);
            foreach (var kv in edgeTriangles)
            {
                int i = kv.Key.Item1, j = kv.Key.Item2;
                // One incident triangle means a boundary edge, and three or more a non-manifold
                // one. Both become features and mark their ends as boundary, which drops the
                // deficit term for them and lets Lift raise them. They add no dihedral term.
                if (kv.Value.Count != 2)
                {
                    featureEdges.Add((i, j));
                    onBoundary[i] = true; onBoundary[j] = true;
                    continue;
                }

                int f0 = kv.Value[0], f1 = kv.Value[1];
                V3 n0 = Normal(_tris[f0]), n1 = Normal(_tris[f1]);
                // An edge next to a zero-area triangle is neither a feature nor part of the
                // curvature sum.
                if (!(n0.Length > 0) || !(n1.Length > 0)) { continue; }
                n0 = (1 / n0.Length) * n0;
                n1 = (1 / n1.Length) * n1;

                double cos = n0.Dot(n1);
                // Clamping keeps rounding from pushing the cosine outside Atan2's meaningful
                // range.
                if (cos > 1) { cos = 1; }
                if (cos < -1) { cos = -1; }
                if (cos < cosThreshold) { featureEdges.Add((i, j)); }

                // Signed dihedral across the edge, weighted by the edge length.
                if (!EditableMesh.TryOpposite(_tris[f0], i, j, out int k, out bool sameOrder)) { continue; }
                // Unit direction from i to j; the sine of the dihedral is measured about this
                // axis.
                V3 ridge = _nodes[j] - _nodes[i];
                if (!(ridge.Length > 0)) { continue; }
                ridge = (1 / ridge.Length) * ridge;
                V3 n0x = n0, n1x = n1;
                // When sameOrder is false the two normals are swapped, which negates the cross
                // product and so the sign of the angle.
                if (!sameOrder) { V3 tmp = n0x; n0x = n1x; n1x = tmp; }
                double sin = n0x.Cross(n1x).Dot(ridge);
                // Atan2 gives the signed dihedral in (−π, π], so ridges and valleys contribute
                // with opposite signs.
                double theta = Math.Atan2(sin, cos);
                double length = (_nodes[j] - _nodes[i]).Length;
                // Both endpoints receive the whole weighted angle; the division by four times the
                // area at the per-vertex step turns the sum into a mean curvature.
                turning[i] += theta * length;
                turning[j] += theta * length;
            }

            var curv = new double[n];
            for (int v = 0; v < n; v++)
            {
                // Vertices with no area keep curvature 0 and therefore later get the maximum edge.
                if (!(area[v] > 0)) { continue; }
                double k = turning[v] / (4.0 * area[v]);
                // The angle deficit over area approximates Gaussian curvature; boundary vertices
                // use 0 because their angle fan is not closed.
                double extra = onBoundary[v] ? 0.0 : (2.0 * Math.PI - fan[v]) / area[v];
                double disc = k * k - extra;
                // For a sphere of radius 10, H = 0.1 and K = 0.01, so disc = 0 and the result is
                // 0.1. For a cylinder of radius 10, H = 0.05 and K = 0, so the result is 0.05 +
                // 0.05 = 0.1. Either way it is the larger principal curvature.
                curv[v] = Math.Abs(k) + Math.Sqrt(Math.Max(0.0, disc));
            }

            // Lift reads the unmodified curv and writes into this copy, so each boundary vertex
            // takes values from its direct neighbours only, not values raised during the same
            // pass.
            double[] stabilized = (double[])curv.Clone();
            foreach (Tri t in _tris)
            {
                Lift(curv, stabilized, onBoundary, t.A, t.B);
                Lift(curv, stabilized, onBoundary, t.B, t.C);
                Lift(curv, stabilized, onBoundary, t.C, t.A);
            }
            return stabilized;
        }

        /// <summary>
        /// A boundary vertex takes the larger of its own curvature and each mesh neighbour's, since
        /// its own estimate lacks the deficit term.
        /// </summary>
        private static void Lift(double[] source, double[] target, bool[] onBoundary, int a, int b)
        {
            if (onBoundary[a] && source[b] > target[a]) { target[a] = source[b]; }
            if (onBoundary[b] && source[a] > target[b]) { target[b] = source[a]; }
        }

        /// <summary>
        /// Unsigned angle between two vectors in [0, π]; returns 0 when either length is zero or
        /// NaN.
        /// </summary>
        private static double Angle(V3 a, V3 b)
        {
            double denom = a.Length * b.Length;
            if (!(denom > 0)) { return 0; }
            double c = a.Dot(b) / denom;
            if (c > 1) { c = 1; }
            if (c < -1) { c = -1; }
            return Math.Acos(c);
        }

        // Curvature of a feature curve at its curve nodes: the exterior turning
        // angle over the mean length of the two adjacent feature segments.
        private double[] MeasureFeatureCurvature(List<(int, int)> featureEdges, VertexConstraint[] constraints)
        {
            // Only Curve vertices with exactly two feature neighbours get a value; others stay 0.
            // For a regular 36-gon of radius R, each side is 2R·sin 5° and the turn is 10°, so
            // 2·sin 5° over that length gives 1/R.
            var curvature = new double[_nodes.Length];
            var lists = new List<int>[_nodes.Length];
            foreach ((int a, int b) in featureEdges)
            {
                (lists[a] ??= new List<int>(2)).Add(b);
                (lists[b] ??= new List<int>(2)).Add(a);
            }

            for (int v = 0; v < _nodes.Length; v++)
            {
                if (constraints[v] != VertexConstraint.Curve || lists[v] == null || lists[v].Count != 2) { continue; }
                V3 d0 = _nodes[lists[v][0]] - _nodes[v];
                V3 d1 = _nodes[lists[v][1]] - _nodes[v];
                double mean = 0.5 * (d0.Length + d1.Length);
                // Coincident or near-coincident segment ends give no curvature rather than a
                // division by almost zero.
                if (!(mean > 1e-12)) { continue; }
                double exteriorTurning = Math.Max(0.0, Math.PI - Angle(d0, d1));
                double sine = 2.0 * Math.Sin(0.5 * exteriorTurning);
                curvature[v] = sine / mean;
            }
            return curvature;
        }

        private FeatureCurve[] BuildFeatureCurves(List<(int, int)> featureEdges, VertexConstraint[] constraints,
            IReadOnlyList<IFeatureCurveReference> exactFeatureCurves,
            out int[] featureCurveId, out int exactMatches)
        {
            // Groups feature edges into connected components by breadth-first search. Each feature
            // vertex gets its component's index, and each component becomes one FeatureCurve at
            // the same index.
            exactMatches = 0;
            featureCurveId = new int[_nodes.Length];
            for (int v = 0; v < featureCurveId.Length; v++) { featureCurveId[v] = -1; }
            // With no feature edges every vertex stays -1 and no curves exist.
            if (featureEdges.Count == 0) { return Array.Empty<FeatureCurve>(); }

            // Unlike the vertex lists used elsewhere, these hold edge indices, so the search can
            // gather each component's segments.
            var lists = new List<int>[_nodes.Length];
            for (int e = 0; e < featureEdges.Count; e++)
            {
                (int a, int b) = featureEdges[e];
                (lists[a] ??= new List<int>(2)).Add(e);
                (lists[b] ??= new List<int>(2)).Add(e);
            }

            var components = new List<FeatureComponent>();
            for (int start = 0; start < _nodes.Length; start++)
            {
                // Only feature vertices not yet reached start a new component, so ids run 0, 1, 2
                // with no gaps.
                if (lists[start] == null || featureCurveId[start] >= 0) { continue; }
                int id = components.Count;
                var queue = new Queue<int>();
                var edgeIndices = new HashSet<int>();
                featureCurveId[start] = id;
                queue.Enqueue(start);

                while (queue.Count > 0)
                {
                    int v = queue.Dequeue();
                    foreach (int e in lists[v])
                    {
                        // Every edge is seen from both ends, and the set keeps one copy.
                        edgeIndices.Add(e);
                        (int a, int b) = featureEdges[e];
                        int other = a == v ? b : a;
                        // A vertex already carrying an id has been queued, which stops revisits
                        // around loops.
                        if (featureCurveId[other] >= 0) { continue; }
                        featureCurveId[other] = id;
                        queue.Enqueue(other);
                    }
                }

                // Segment order follows the set's enumeration, not the curve; CircleProjection
                // walks its own loop order.
                var segments = new List<(int, int)>(edgeIndices.Count);
                foreach (int e in edgeIndices) { segments.Add(featureEdges[e]); }
                components.Add(new FeatureComponent(segments, constraints));
            }

            // Aligned with components, with null for a component that got no exact curve.
            IFeatureCurveReference[] exactByComponent = MatchExactFeatureCurves(
                components, exactFeatureCurves, out exactMatches);
            var curves = new List<FeatureCurve>(components.Count);
            for (int c = 0; c < components.Count; c++)
            {
                // List position c equals component id c, keeping FeatureCurveId valid as an index
                // into _featureCurves.
                curves.Add(new FeatureCurve(_nodes, components[c].Segments, constraints, exactByComponent[c]));
            }
            return curves.ToArray();
        }

        /// <summary>
        /// Pairs components with supplied exact curves one to one. Every candidate pair within
        /// tolerance is scored by RMS and maximum vertex distance, and the best-scoring pairs are
        /// then claimed greedily.
        /// </summary>
        private IFeatureCurveReference[] MatchExactFeatureCurves(
            List<FeatureComponent> components, IReadOnlyList<IFeatureCurveReference> exactFeatureCurves,
            out int matchCount)
        {
            matchCount = 0;
            var matches = new IFeatureCurveReference[components.Count];
            // With no exact curves, every entry stays null and the count is 0.
            if (exactFeatureCurves == null || exactFeatureCurves.Count == 0) { return matches; }

            // The point tolerance is four times the weld tolerance, at least 1e-5; a weld
            // tolerance of 0.01 mm allows 0.04 mm.
            double exactPointTolerance = Math.Max(1e-5, 4.0 * Policy.WeldToleranceMm);
            var candidates = new List<FeatureMatch>();
            for (int c = 0; c < components.Count; c++)
            {
                FeatureComponent component = components[c];
                // Only closed loops made entirely of Curve vertices can match; open chains and
                // loops with corners or pins never do.
                if (!component.IsSmoothClosedLoop) { continue; }

                for (int e = 0; e < exactFeatureCurves.Count; e++)
                {
                    IFeatureCurveReference candidate = exactFeatureCurves[e];
                    // Null entries and open exact curves are skipped.
                    if (candidate == null || !candidate.IsClosed) { continue; }

                    double sumSquares = 0.0;
                    double maximum = 0.0;
                    bool valid = true;
                    foreach (int vertex in component.Vertices)
                    {
                        // A failed projection or a non-finite distance for any single vertex
                        // rejects the whole pair.
                        if (!candidate.TryClosestPoint(_nodes[vertex], out V3 projected)) { valid = false; break; }
                        double distance = (projected - _nodes[vertex]).Length;
                        if (double.IsNaN(distance) || double.IsInfinity(distance)) { valid = false; break; }
                        sumSquares += distance * distance;
                        if (distance > maximum) { maximum = distance; }
                    }

                    // Every vertex must lie within tolerance; the RMS distance then ranks the
                    // surviving pair.
                    if (!valid || maximum > exactPointTolerance) { continue; }
                    double rms = Math.Sqrt(sumSquares / component.Vertices.Length);
                    candidates.Add(new FeatureMatch(c, e, rms, maximum));
                }
            }

            // Sorts by RMS, then maximum distance, then component index, then curve index, so ties
            // always resolve the same way.
            candidates.Sort((a, b) =>
            {
                int comparison = a.Rms.CompareTo(b.Rms);
                if (comparison != 0) { return comparison; }
                comparison = a.Maximum.CompareTo(b.Maximum);
                if (comparison != 0) { return comparison; }
                comparison = a.Component.CompareTo(b.Component);
                return comparison != 0 ? comparison : a.Curve.CompareTo(b.Curve);
            });

            var componentUsed = new bool[components.Count];
            var curveUsed = new bool[exactFeatureCurves.Count];
            foreach (FeatureMatch match in candidates)
            {
                // The best-ranked pair claims both its component and its curve, and any later pair
                // reusing either is skipped.
                if (componentUsed[match.Component] || curveUsed[match.Curve]) { continue; }
                matches[match.Component] = exactFeatureCurves[match.Curve];
                componentUsed[match.Component] = true;
                curveUsed[match.Curve] = true;
                matchCount++;
            }
            return matches;
        }

        /// <summary>
        /// One candidate pairing of a component index with an exact-curve index and its fit errors.
        /// </summary>
        private readonly struct FeatureMatch
        {
            public FeatureMatch(int component, int curve, double rms, double maximum)
            {
                Component = component; Curve = curve; Rms = rms; Maximum = maximum;
            }

            public int Component { get; }
            public int Curve { get; }
            public double Rms { get; }
            public double Maximum { get; }
        }

        /// <summary>
        /// Summary of one connected feature component: its segments, its sorted vertices and
        /// whether it forms a closed loop.
        /// </summary>
        private sealed class FeatureComponent
        {
            public FeatureComponent(List<(int, int)> segments, VertexConstraint[] constraints)
            {
                Segments = segments;
                // Counts incident segments per vertex within the component.
                var degree = new Dictionary<int, int>();
                foreach ((int a, int b) in segments)
                {
                    degree[a] = degree.TryGetValue(a, out int da) ? da + 1 : 1;
                    degree[b] = degree.TryGetValue(b, out int db) ? db + 1 : 1;
                }
                // Vertices are sorted ascending by index.
                Vertices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(degree.Keys, x => x));
                // A connected component where every vertex has degree two and there are at least
                // three vertices is a single cycle.
                IsClosedLoop = Vertices.Length >= 3 && System.Linq.Enumerable.All(degree.Values, x => x == 2);
                IsSmoothClosedLoop = IsClosedLoop && System.Linq.Enumerable.All(
                    Vertices, x => constraints[x] == VertexConstraint.Curve);
            }

            public List<(int, int)> Segments { get; }
            public int[] Vertices { get; }

            /// <summary>Every vertex of the component has exactly two incident segments.</summary>
            public bool IsClosedLoop { get; }
            /// <summary>
            /// Also requires every vertex to be classified Curve, which excludes loops with corners
            /// or pinned nodes.
            /// </summary>
            public bool IsSmoothClosedLoop { get; }
        }

        // --- feature computed from the meshed feature loops ---------------

        // A node incident to other than two feature segments is an open end or a junction and is
        // pinned, as is a node whose turning exceeds the corner angle. Of the remaining nodes, one
        // that turns clearly more than its feature neighbours is a corner; the others lie on a curve.
        private VertexConstraint[] ClassifyFeatureVertices(List<(int, int)> featureEdges, double cornerAngleDeg)
        {
            // Turning is measured only at vertices with exactly two feature neighbours. All
            // others, and those with a zero-length neighbour vector, keep NaN and are pinned
            // below.
            var constraints = new VertexConstraint[_nodes.Length];
            var adjacent = new List<int>[_nodes.Length];
            foreach ((int a, int b) in featureEdges)
            {
                (adjacent[a] ??= new List<int>()).Add(b);
                (adjacent[b] ??= new List<int>()).Add(a);
            }

            var turning = new double[_nodes.Length];
            for (int v = 0; v < _nodes.Length; v++)
            {
                turning[v] = double.NaN;
                var neighbours = adjacent[v];
                if (neighbours == null || neighbours.Count != 2) { continue; }
                V3 a = _nodes[neighbours[0]] - _nodes[v];
                V3 b = _nodes[neighbours[1]] - _nodes[v];
                if (!(a.Length > 0) || !(b.Length > 0)) { continue; }
                double cosine = Math.Max(-1.0, Math.Min(1.0, a.Dot(b) / (a.Length * b.Length)));
                // Turning is π minus the interior angle: 0 on a straight run, 90° at a square
                // corner, which exceeds the 50° default and pins the node.
                turning[v] = Math.PI - Math.Acos(cosine);
            }

            double cornerAngle = cornerAngleDeg * Math.PI / 180.0;
            double curveFloor = RelativeCornerMinDeg * Math.PI / 180.0;
            for (int v = 0; v < _nodes.Length; v++)
            {
                var neighbours = adjacent[v];
                // Nodes on no feature edge may move freely.
                if (neighbours == null || neighbours.Count == 0)
                {
                    constraints[v] = VertexConstraint.Free;
                    continue;
                }

                if (double.IsNaN(turning[v]) || turning[v] > cornerAngle)
                {
                    constraints[v] = VertexConstraint.Pinned;
                    continue;
                }

                // A point on a curve turns about as much as its neighbours; a point on a
                // corner turns more than any of them. A point whose own turn is clearly
                // larger than a neighbour is recognised as a corner, and a curve point
                // carries the discrete targets sampled over that arc.
                double neighbourTurn = Math.Max(
                    NeighbourTurn(turning, neighbours[0]),
                    NeighbourTurn(turning, neighbours[1]));
                // For example, a turn of 10° with neighbours turning 2° and 3° meets both 5° and 3
                // × 3° = 9°, so it is a Corner. With a neighbour at 4° it needs 12°, so it stays a
                // Curve point.
                constraints[v] = turning[v] >= curveFloor && turning[v] >= RelativeCornerRatio * neighbourTurn
                    ? VertexConstraint.Corner
                    : VertexConstraint.Curve;
            }
            return constraints;
        }

        /// <summary>
        /// A neighbour with no measured turn, such as a pinned end, counts as 0, so a vertex beside
        /// it needs only the absolute floor to become a corner.
        /// </summary>
        private static double NeighbourTurn(double[] turn, int node)
        {
            return double.IsNaN(turn[node]) ? 0.0 : turn[node];
        }

        // --- size field -----------------------------------------------------

        // The size field applies the chord rule to the surface and feature curvature, tightens it
        // along feature curves and then limits its growth across mesh edges.
        private double[] BuildSizeField(double[] curvature, double[] featureCurvature)
        {
            // The chord rule h = sqrt(8·R·δ) gives the edge length whose sagitta on a circle of
            // radius R is δ; for example R = 50 mm and δ = 0.01 mm give h = 2 mm.
            double hMax = Policy.MaximumEdgeMm;
            double hMin = Policy.MinimumEdgeMm;
            double deflection = Policy.ChordToleranceMm;

            var size = new double[_nodes.Length];
            for (int v = 0; v < size.Length; v++)
            {
                // Flat vertices start at the maximum edge.
                double target = hMax;
                if (curvature[v] > 1e-12)
                {
                    double radius = 1.0 / curvature[v];
                    target = Math.Sqrt(8.0 * radius * deflection);
                }
                // Feature-curve curvature can only shrink the surface-based target.
                if (featureCurvature[v] > 1e-12)
                {
                    double radius = 1.0 / featureCurvature[v];
                    target = Math.Min(target, Math.Sqrt(8.0 * radius * deflection));
                }
                // The result is clamped to the policy's edge range.
                size[v] = Math.Min(hMax, Math.Max(hMin, target));
            }

            for (int v = 0; v < size.Length; v++)
            {
                // Vertices on a feature curve are tightened by that curve's radius; TargetSize
                // never returns more than the size passed in.
                int curveId = FeatureCurveId[v];
                if (curveId >= 0 && curveId < _featureCurves.Length)
                {
                    size[v] = _featureCurves[curveId].TargetSize(Policy, size[v], _nodes[v]);
                }
            }
            // Smoothing runs after tightening, so small feature sizes spread into the surrounding
            // surface.
            SmoothSizeField(size, 0.3);

            // Sets the summary extremes from the final field.
            MinTargetSizeMm = double.MaxValue; MaxTargetSizeMm = 0;
            foreach (double s in size)
            {
                if (s < MinTargetSizeMm) { MinTargetSizeMm = s; }
                if (s > MaxTargetSizeMm) { MaxTargetSizeMm = s; }
            }
            if (size.Length == 0) { MinTargetSizeMm = MaxTargetSizeMm = hMax; }
            return size;
        }

        // Bound growth across mesh edges (gradation ~0.3). Relax: size[v] <= size[u] + gradation*|uv|
        private void SmoothSizeField(double[] size, double gradation)
        {
            // Repeatedly lowers sizes so that across each mesh edge a neighbour u never exceeds
            // size[v] + gradation·|uv|. With size 1 mm, an edge of 10 mm and gradation 0.3, u is
            // capped at 4 mm. Sizes only decrease. After 20 passes the loop stops even if some
            // caps still change.
            var neighbours = new List<int>[_nodes.Length];
            foreach (Tri t in _tris)
            {
                // An interior edge is linked from both of its triangles, so neighbour lists can
                // repeat entries, which only costs repeated checks.
                Link(neighbours, t.A, t.B); Link(neighbours, t.B, t.C); Link(neighbours, t.C, t.A);
            }
            for (int pass = 0; pass < 20; pass++)
            {
                bool moved = false;
                for (int v = 0; v < size.Length; v++)
                {
                    var nb = neighbours[v];
                    if (nb == null) { continue; }
                    foreach (int u in nb)
                    {
                        double limit = size[v] + gradation * (_nodes[u] - _nodes[v]).Length;
                        // The small relative margin keeps rounding noise from counting as a change
                        // and prolonging the passes.
                        if (size[u] > limit + limit * 1e-12) { size[u] = limit; moved = true; }
                    }
                }
                if (!moved) { break; }
            }
        }

        private static void Link(List<int>[] neighbours, int a, int b)
        {
            (neighbours[a] ??= new List<int>(6)).Add(b);
            (neighbours[b] ??= new List<int>(6)).Add(a);
        }

        /// <summary>
        /// Stores the triangle under the edge's key with the smaller index first.
        /// </summary>
        private static void AddEdge(Dictionary<(int, int), List<int>> map, int x, int y, int tri)
        {
            var key = x < y ? (x, y) : (y, x);
            if (!map.TryGetValue(key, out List<int> list)) { map[key] = list = new List<int>(2); }
            list.Add(tri);
        }

        /// <summary>
        /// Unnormalised face normal whose length is twice the triangle area and whose direction
        /// follows the A, B, C winding.
        /// </summary>
        private V3 Normal(Tri t)
        {
            return (_nodes[t.B] - _nodes[t.A]).Cross(_nodes[t.C] - _nodes[t.A]);
        }

        // --- one manifold boundary/common-edge component -------------------

        // One connected feature component. Projection and target size use the
        // matched exact curve when there is one, else a fitted circle, else the
        // sampled segments with a radius estimated from a smooth closed loop.
        private sealed class FeatureCurve
        {
            /// <summary>
            /// Always built, and used when there is neither an exact curve nor a fitted circle.
            /// </summary>
            private readonly SegmentGrid _segments;
            private readonly CircleProjection _circle;
            private readonly double _smoothClosedRadius;
            private readonly IFeatureCurveReference _exact;

            public FeatureCurve(V3[] nodes, List<(int, int)> segments, VertexConstraint[] constraints,
                IFeatureCurveReference exact)
            {
                _segments = new SegmentGrid(nodes, segments);
                _exact = exact;
                // When a circle fits, _smoothClosedRadius stays 0 and is never estimated.
                if (CircleProjection.TryCreate(nodes, segments, out CircleProjection circle))
                {
                    _circle = circle;
                    return;
                }
                _smoothClosedRadius = EstimateSmoothClosedRadius(nodes, segments, constraints);
            }

            public V3 ClosestPoint(V3 p)
            {
                // An exact curve whose projection fails falls through to the circle or the
                // segments.
                if (_exact != null && _exact.TryClosestPoint(p, out V3 exact)) { return exact; }
                if (_circle != null) { return _circle.Project(p); }
                return _segments.ClosestPoint(p);
            }

            public double TargetSize(MeshPolicy policy, double fallback, V3 p)
            {
                // The radius comes from the exact curve at p when available, else the circle
                // radius, else the loop estimate, which may be 0.
                double radius = 0.0;
                if (_exact == null || !_exact.TryCurvatureRadius(p, out radius))
                {
                    radius = _circle?.Radius ?? _smoothClosedRadius;
                }
                // A missing or non-finite radius leaves the incoming size unchanged.
                if (!(radius > 0.0) || double.IsInfinity(radius) || double.IsNaN(radius)) { return fallback; }
                // For radius 100 mm and a policy chord of 0.05 mm, max(0.01, 0.02) = 0.02 and the
                // cap keeps 0.02, so the size is sqrt(8·100·0.02) = 4 mm.
                double boundaryChord = Math.Min(policy.ChordToleranceMm,
                    Math.Max(DefaultBoundaryChordToleranceMm, radius * BoundaryChordFractionOfRadius));
                double result = Math.Sqrt(8.0 * radius * boundaryChord);
                result = Math.Max(policy.MinimumEdgeMm, Math.Min(policy.MaximumEdgeMm, result));
                // The feature size can only tighten the incoming value.
                return Math.Min(fallback, result);
            }

            /// <summary>
            /// Estimates one radius for a loop of at least eight segments where every vertex has
            /// two neighbours and is a Curve point. Each vertex's radius is the mean adjacent
            /// length over 2·sin of half its exterior turn, the reciprocal of
            /// MeasureFeatureCurvature.
            /// </summary>
            private static double EstimateSmoothClosedRadius(V3[] nodes, List<(int, int)> segments, VertexConstraint[] constraints)
            {
                if (segments.Count < 8) { return 0.0; }
                var adjacency = new Dictionary<int, List<int>>();
                foreach ((int a, int b) in segments)
                {
                    if (!adjacency.TryGetValue(a, out List<int> la)) { adjacency[a] = la = new List<int>(2); }
                    if (!adjacency.TryGetValue(b, out List<int> lb)) { adjacency[b] = lb = new List<int>(2); }
                    la.Add(b); lb.Add(a);
                }
                // Only a manifold loop made of curve nodes has a trustworthy radius.
                if (System.Linq.Enumerable.Any(adjacency.Values, x => x.Count != 2)
                    || System.Linq.Enumerable.Any(adjacency.Keys, x => constraints[x] != VertexConstraint.Curve))
                {
                    return 0.0;
                }
                var radii = new List<double>(adjacency.Count);
                foreach (var kv in adjacency)
                {
                    V3 a = nodes[kv.Value[0]] - nodes[kv.Key];
                    V3 b = nodes[kv.Value[1]] - nodes[kv.Key];
                    double mean = 0.5 * (a.Length + b.Length);
                    if (!(mean > 1e-9)) { continue; }
                    double exteriorTurning = Math.Max(0.0, Math.PI - Angle(a, b));
                    double sine = 2.0 * Math.Sin(0.5 * exteriorTurning);
                    // Vertices on a straight run give no usable radius and are skipped.
                    if (!(sine > 1e-9)) { continue; }
                    double radius = mean / sine;
                    if (radius > 0.0 && !double.IsInfinity(radius) && !double.IsNaN(radius)) { radii.Add(radius); }
                }
                // At least four vertices, and at least half of them, must give a radius.
                if (radii.Count < Math.Max(4, adjacency.Count / 2)) { return 0.0; }
                radii.Sort();
                // Takes the 10th-percentile radius; with 30 radii the index is floor(29 × 0.1) =
                // 2, the third smallest, which favours a smaller size.
                int index = Math.Min(radii.Count - 1, Math.Max(0, (int)Math.Floor((radii.Count - 1) * 0.10)));
                return radii[index];
            }
        }

        // A planar closed feature loop that fits a circle within tolerance is projected onto
        // that circle, and the circle's radius sets the feature target size.
        private sealed class CircleProjection
        {
            /// <summary>
            /// Circle centre, unit plane normal, unit in-plane direction used when a point lies on
            /// the axis, and radius.
            /// </summary>
            private readonly V3 _center;
            private readonly V3 _normal;
            private readonly V3 _fallbackDirection;
            private readonly double _radius;
            public double Radius => _radius;

            private CircleProjection(V3 center, V3 normal, V3 fallbackDirection, double radius)
            {
                _center = center; _normal = normal; _fallbackDirection = fallbackDirection; _radius = radius;
            }

            /// <summary>
            /// Drops the point's offset along the normal and scales the remainder to the radius. A
            /// point on the axis goes toward the first loop vertex.
            /// </summary>
            public V3 Project(V3 p)
            {
                V3 direction = p - _center;
                direction -= direction.Dot(_normal) * _normal;
                if (!(direction.Length > 1e-15)) { direction = _fallbackDirection; }
                return _center + ((_radius / direction.Length) * direction);
            }

            /// <summary>
            /// Succeeds only for a loop of at least eight segments forming one simple cycle whose
            /// vertices are planar and on one circle within a very tight tolerance.
            /// </summary>
            public static bool TryCreate(V3[] nodes, List<(int, int)> segments, out CircleProjection circle)
            {
                circle = null;
                if (segments.Count < 8) { return false; }
                var adjacency = new Dictionary<int, List<int>>();
                foreach ((int a, int b) in segments)
                {
                    if (!adjacency.TryGetValue(a, out List<int> la)) { adjacency[a] = la = new List<int>(2); }
                    if (!adjacency.TryGetValue(b, out List<int> lb)) { adjacency[b] = lb = new List<int>(2); }
                    la.Add(b); lb.Add(a);
                }
                // Any vertex with other than two neighbours means the segments are not a single
                // loop.
                foreach (List<int> nb in adjacency.Values) { if (nb.Count != 2) { return false; } }

                // Walk the simple cycle to establish the loop order.
                int start = segments[0].Item1, prev = -1, current = start;
                var loop = new List<int>(adjacency.Count);
                do
                {
                    // Stops a walk that would not return to the start.
                    if (loop.Count > adjacency.Count) { return false; }
                    loop.Add(current);
                    List<int> nb = adjacency[current];
                    int next = nb[0] == prev ? nb[1] : nb[0];
                    prev = current; current = next;
                } while (current != start);
                // The walk must visit every vertex, so the segments form one cycle rather than
                // several.
                if (loop.Count != adjacency.Count) { return false; }

                V3 center = new V3(0, 0, 0);
                foreach (int id in loop) { center += nodes[id]; }
                center = (1.0 / loop.Count) * center;

                // Summing cross products of consecutive offsets gives a normal whose direction
                // follows the loop's orientation.
                V3 normal = new V3(0, 0, 0);
                for (int i = 0; i < loop.Count; i++)
                {
                    V3 a = nodes[loop[i]] - center, b = nodes[loop[(i + 1) % loop.Count]] - center;
                    normal += a.Cross(b);
                }
                if (!(normal.Length > 1e-12)) { return false; }
                normal = (1.0 / normal.Length) * normal;

                // Picks the longest in-plane offset from the centroid as the first in-plane axis.
                V3 e0 = new V3(0, 0, 0);
                foreach (int id in loop)
                {
                    V3 direction = nodes[id] - center;
                    direction -= direction.Dot(normal) * normal;
                    if (!(direction.Length <= e0.Length)) { e0 = direction; }
                }
                if (!(e0.Length > 1e-12)) { return false; }
                e0 = (1.0 / e0.Length) * e0;
                // e1 completes a right-handed in-plane basis with e0 and the normal.
                V3 e1 = normal.Cross(e0).Unit();

                // Least-squares fit of u² + v² + D·u + E·v + F = 0. These sums form the normal
                // equations, whose right-hand sides are the negated moments of w = u² + v².
                double a11 = 0, a12 = 0, a13 = 0, a22 = 0, a23 = 0, a33 = 0;
                double r1 = 0, r2 = 0, r3 = 0;
                double maxPlaneError = 0;
                foreach (int id in loop)
                {
                    V3 d = nodes[id] - center;
                    double u = d.Dot(e0), v = d.Dot(e1);
                    maxPlaneError = Math.Max(maxPlaneError, Math.Abs(d.Dot(normal)));
                    double w = u * u + v * v;
                    a11 += u * u; a12 += u * v; a13 += u;
                    a22 += v * v; a23 += v; a33 += 1;
                    r1 -= u * w; r2 -= v * w; r3 -= w;
                }

                if (!SolveThreeByThree(new[,] { { a11, a12, a13, r1 }, { a12, a22, a23, r2 }, { a13, a23, a33, r3 } },
                    out double d0, out double d1, out double d2)) { return false; }
                // The centre is (−D/2, −E/2) and r² = cu² + cv² − F.
                double cu = -0.5 * d0, cv = -0.5 * d1;
                double radiusSquared = cu * cu + cv * cv - d2;
                if (!(radiusSquared > 0)) { return false; }
                double radius = Math.Sqrt(radiusSquared);
                V3 arcCenter = center + (cu * e0) + (cv * e1);

                double radialError = 0.0;
                foreach (int id in loop)
                {
                    double error = Math.Abs((nodes[id] - arcCenter).Length - radius);
                    if (error > radialError) { radialError = error; }
                }
                // Tolerance is one millionth of the radius with a 1e-7 floor; a radius of 10 mm
                // allows only 1e-5 mm off plane or off circle.
                double tolerance = Math.Max(1e-7, radius * 1e-6);
                if (maxPlaneError > tolerance || radialError > tolerance) { return false; }

                // The first loop vertex's direction becomes the fallback for projecting points on
                // the axis.
                V3 direction0 = nodes[loop[0]] - arcCenter;
                direction0 -= direction0.Dot(normal) * normal;
                if (!(direction0.Length > 1e-12)) { return false; }
                direction0 = (1.0 / direction0.Length) * direction0;
                circle = new CircleProjection(arcCenter, normal, direction0, radius);
                return true;
            }

            /// <summary>
            /// Gauss–Jordan elimination with partial pivoting on the 3×4 augmented matrix, done in
            /// place. It fails when a pivot falls below 1e-18, and otherwise reads the solution
            /// from the last column.
            /// </summary>
            private static bool SolveThreeByThree(double[,] matrix, out double x, out double y, out double z)
            {
                x = y = z = 0;
                for (int p = 0; p < 3; p++)
                {
                    int pivot = p;
                    for (int r = p + 1; r < 3; r++) { if (Math.Abs(matrix[r, p]) > Math.Abs(matrix[pivot, p])) { pivot = r; } }
                    if (Math.Abs(matrix[pivot, p]) < 1e-18) { return false; }
                    if (pivot != p)
                    {
                        for (int c = p; c < 4; c++) { (matrix[p, c], matrix[pivot, c]) = (matrix[pivot, c], matrix[p, c]); }
                    }
                    double scale = matrix[p, p];
                    for (int c = p; c < 4; c++) { matrix[p, c] /= scale; }
                    for (int r = 0; r < 3; r++)
                    {
                        if (r == p) { continue; }
                        double factor = matrix[r, p];
                        for (int c = p; c < 4; c++) { matrix[r, c] -= factor * matrix[p, c]; }
                    }
                }
                x = matrix[0, 3]; y = matrix[1, 3]; z = matrix[2, 3];
                return true;
            }
        }
    }
}
