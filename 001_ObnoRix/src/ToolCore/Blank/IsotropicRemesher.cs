using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ToolCore.Blank
{
    public static class IsotropicRemesher
    {
        // Isotropic remeshing. Each iteration splits edges longer than 4/3 of the target size at
        // a point on the surface, collapses edges shorter than 0.8 of it, flips diagonals to
        // even out valence, and then relaxes vertices tangentially. Feature-curve vertices may
        // only slide along their own curve; pinned vertices never move and never go.

        private const double SplitFactor = 4.0 / 3.0;
        private const double CollapseFactor = 0.8;
        /// <summary>
        /// Grading only counts when the largest target is more than twice the smallest, e.g. a 1–2
        /// mm field is treated as uniform and 1–2.5 mm as graded.
        /// </summary>
        private const double GradedFieldRatio = 2.0;
        /// <summary>
        /// Relax moves shorter than 5% of an edge's former length are never refused for stretching
        /// it.
        /// </summary>
        private const double SmallMove = 0.05;

        public static RemeshResult Run(TriMesh input,
                                       MeshPolicy policy,
                                       RemeshOptions options = null,
                                       IReadOnlyList<IFeatureCurveReference> exactFeatureCurves = null)
        {
            if (input == null) throw new ArgumentNullException("input");
            // Checked before any work starts, so an invalid policy never builds a reference or
            // mesh.
            if (!policy.IsValid) throw new ArgumentException("Chính sách chia lưới không hợp lệ.", "policy");
            if (options == null) options = new RemeshOptions();

            var result = new RemeshResult { Mesh = input, Before = MeshQuality.Measure(input) };
            var phase = Stopwatch.StartNew();
            var reference = new SurfaceReference(input, policy, options.FeatureAngleDeg, options.CornerAngleDeg, exactFeatureCurves);
            result.ReferenceMs = phase.Elapsed.TotalMilliseconds;
            result.ExactFeatureCurveMatches = reference.ExactFeatureCurveMatchCount;
            var mesh = new EditableMesh(input);
            // Constraints are copied only for the input's vertex indices, so vertices added later
            // start from EditableMesh's own defaults.
            for (int v = 0; v < input.NodeCount; v++)
            {
                mesh.SetConstraint(v, reference.FeatureVertex[v]);
                mesh.SetFeatureCurve(v, reference.FeatureCurveId[v]);
            }
            // Converts the feature angle into a cosine for the flip tests: 30° gives about 0.866,
            // and a larger angle gives a smaller cosine and admits more flips.
            double featureCos = Math.Cos(options.FeatureAngleDeg * Math.PI / 180.0);
            // Per-remesh memo of edge targets, shared by the split and collapse passes and
            // invalidated by the endpoint position stamps.
            var sizeMemo = new EdgeSizeMemo();
            // At least one iteration always runs, even when Iterations is zero or negative.
            for (int iteration = 0; iteration < Math.Max(1, options.Iterations); iteration++)
            {
                // Checked once per iteration, so cancellation takes effect only between whole
                // passes.
                BlankCancellation.ThrowIfRequested();
                result.Iterations = iteration + 1;
                int splits = 0;
                // At the vertex cap the split pass is skipped, but collapse, flip and relax still
                // run.
                if (mesh.LiveVertexCount < options.MaximumVertices)
                {
                    phase.Restart();
                    splits = SplitLongEdges(mesh, reference, options, result, sizeMemo);
                    result.SplitMs += phase.Elapsed.TotalMilliseconds;
                    result.Splits += splits;
                }
                else result.HitVertexLimit = true;
                phase.Restart();
                int collapses = CollapseShortEdges(mesh, reference, options, result, sizeMemo);
                result.CollapseMs += phase.Elapsed.TotalMilliseconds;
                phase.Restart();
                int flips = FlipForValence(mesh, featureCos, result);
                result.FlipMs += phase.Elapsed.TotalMilliseconds;
                // Relaxations are not part of the stop test below: the loop ends once topology
                // stops changing, even if points would still move.
                result.Collapses += collapses;
                result.Flips += flips;
                phase.Restart();
                result.Relaxations += Relax(mesh, reference, options);
                result.RelaxMs += phase.Elapsed.TotalMilliseconds;
                // Convergence: no split, collapse or flip in a whole iteration.
                if (splits == 0 && collapses == 0 && flips == 0) break;
            }

            // Polish: flip for a better minimum angle, then relax in place; nothing is split
            // or collapsed here.
            for (int pass = 0; pass < Math.Max(0, options.PolishPasses); pass++)
            {
                phase.Restart();
                int flips = FlipForAngle(mesh, featureCos, result);
                result.FlipMs += phase.Elapsed.TotalMilliseconds;
                phase.Restart();
                result.Relaxations += Relax(mesh, reference, options);
                result.RelaxMs += phase.Elapsed.TotalMilliseconds;
                result.Flips += flips;
                result.PolishFlips += flips;
                // Polishing stops as soon as a pass finds nothing to flip; relax still ran once in
                // that last pass.
                if (flips == 0) break;
            }

            phase.Restart();
            result.Mesh = mesh.ToTriMesh();
            // Taken after ToTriMesh so the constraints line up with the compacted vertex
            // numbering.
            result.Constraints = mesh.CompactConstraints();
            result.After = MeshQuality.Measure(result.Mesh);
            // Deviation is measured against the reference built from the input, not against the
            // input mesh itself.
            MeasureDeviation(result, reference, input);
            result.FinishMs = phase.Elapsed.TotalMilliseconds;
            return result;
        }

        public static bool UseSizeMemo = true;

        public static bool ExemptSliversFromCreaseVeto = true;

        public static int ParallelEdgeThreshold = 2048;

        // Per-remesh memo of EdgeSize, keyed by vertex pair and guarded by the endpoint
        // position stamps.
        private sealed class EdgeSizeMemo
        {
            public bool TryGet(EditableMesh mesh, int u, int v,
                               out double target, out bool onCurve, out int curve)
            {
                target = 0.0; onCurve = false; curve = -1;
                Entry e;
                if (!_map.TryGetValue(Key(u, v), out e)) return false;
                // A stale entry is treated as a miss whenever either endpoint has moved since it
                // was stored; a vertex pair whose ends have not moved may still hit.
                if (e.StampU != mesh.PositionStamp(u) || e.StampV != mesh.PositionStamp(v)) return false;
                target = e.Target; onCurve = e.OnCurve; curve = e.Curve;
                return true;
            }

            public void Put(EditableMesh mesh, int u, int v, double target, bool onCurve, int curve)
            {
                _map[Key(u, v)] = new Entry(mesh.PositionStamp(u), mesh.PositionStamp(v), target, onCurve, curve);
            }

            private static (int, int) Key(int u, int v)
            {
                // Ordered key, so (u, v) and (v, u) share one entry.
                return u < v ? (u, v) : (v, u);
            }

            private readonly struct Entry
            {
                public Entry(long stampU, long stampV, double target, bool onCurve, int curve)
                {
                    StampU = stampU; StampV = stampV;
                    Target = target; OnCurve = onCurve; Curve = curve;
                }
                public readonly long StampU;
                public readonly long StampV;
                public readonly double Target;
                public readonly bool OnCurve;
                public readonly int Curve;
            }

            private readonly Dictionary<(int, int), Entry> _map =
                new Dictionary<(int, int), Entry>();
        }

        private static EdgeSize Measure(EditableMesh mesh, SurfaceReference reference, RemeshOptions options, int u, int v)
        {
            V3 middle = 0.5 * (mesh.Position(u) + mesh.Position(v));
            double target = Target(reference, middle, options);
            int curve;
            bool onCurve = OnFeature(mesh, reference, u, v, middle, target, out curve);
            // On a feature curve in adaptive mode, the curve's own size replaces the surface field
            // size at the midpoint.
            if (onCurve && options.Adaptive) target = reference.TargetSizeOnFeature(middle, curve);
            return new EdgeSize(target, onCurve, curve);
        }

        // Repeat split sweeps (at most 12) until a whole sweep finds nothing left too long,
        // or the vertex cap stops it.
        private static int SplitLongEdges(EditableMesh mesh, SurfaceReference reference, RemeshOptions options, RemeshResult log, EdgeSizeMemo memo)
        {
            int total = 0;
            // Capped at 12 sweeps per iteration; each sweep re-lists the edges, so new halves that
            // are still too long get split on the next sweep.
            for (int pass = 0; pass < 12; pass++)
            {
                if (mesh.LiveVertexCount >= options.MaximumVertices) break;
                int n = SplitPass(mesh, reference, options, log, memo);
                total += n;
                if (n == 0) break;
            }
            return total;
        }

        private static int SplitPass(EditableMesh mesh, SurfaceReference reference, RemeshOptions options, RemeshResult log, EdgeSizeMemo memo)
        {
            // The edge list and sizes are taken once; splits made during this sweep change the
            // mesh, and the alive checks below skip edges whose ends have gone.
            List<(int U, int V)> edges = mesh.Edges();
            var size = new EdgeSize[edges.Count];
            var missing = new List<int>();
            for (int i = 0; i < edges.Count; i++)
            {
                int u = edges[i].U, v = edges[i].V;
                if (!mesh.VertexAlive(u) || !mesh.VertexAlive(v)) continue;
                double t; bool c; int f;
                if (UseSizeMemo && memo.TryGet(mesh, u, v, out t, out c, out f))
                    size[i] = new EdgeSize(t, c, f);
                else missing.Add(i);
            }
            // Each miss slot is written by exactly one task at a unique index. Small sweeps
            // stay sequential.
            if (missing.Count >= ParallelEdgeThreshold)
                System.Threading.Tasks.Parallel.For(0, missing.Count, k =>
                {
                    int i = missing[k];
                    size[i] = Measure(mesh, reference, options, edges[i].U, edges[i].V);
                });
            else
                for (int k = 0; k < missing.Count; k++)
                {
                    int i = missing[k];
                    size[i] = Measure(mesh, reference, options, edges[i].U, edges[i].V);
                }
            // Memo entries are stamped with the positions before any split in this sweep.
            foreach (int i in missing)
                memo.Put(mesh, edges[i].U, edges[i].V, size[i].Target, size[i].OnCurve, size[i].Curve);
            int splits = 0;
            for (int i = 0; i < edges.Count; i++)
            {
                int u = edges[i].U, v = edges[i].V;
                if (!mesh.VertexAlive(u) || !mesh.VertexAlive(v)) continue;
                // Checked per edge, so a sweep stops the moment the cap is reached.
                if (mesh.LiveVertexCount >= options.MaximumVertices) break;
                var p = mesh.Position(u); var q = mesh.Position(v);
                double length = (q - p).Length;
                V3 middle = 0.5 * (p + q);
                double target = size[i].Target; bool onCurve = size[i].OnCurve; int curve = size[i].Curve;
                if (length <= SplitFactor * target) continue;
                // The placed point must stay on the surface, not on the chord it replaces.
                V3 placed = onCurve ? reference.ClosestOnFeature(middle, curve) : reference.ClosestPoint(middle);
                // A projected point within 10% of the length of either end would leave a near-zero
                // half edge, so the split is refused. For a 5 mm edge that is closer than 0.5 mm.
                if ((placed - p).Length < 0.1 * length || (placed - q).Length < 0.1 * length)
                    log.RejectedSplits++;
                else if (!SplitKeepsTrianglesUsable(mesh, u, v, placed))
                    log.RejectedSplits++;
                else if (mesh.SplitEdge(u, v, placed, onCurve ? VertexConstraint.Curve : VertexConstraint.Interior, onCurve ? curve : -1) >= 0)
                    splits++;
            }
            return splits;
        }

        // A boundary edge has one adjacent triangle and an interior edge two; the placed
        // point must be a usable opposite vertex of every one of them, or the split is
        // refused before any mesh entity is changed.
        private static bool SplitKeepsTrianglesUsable(EditableMesh mesh, int u, int v, V3 placed)
        {
            int first, second;
            int count = mesh.TrianglesOnEdge(u, v, out first, out second);
            // An edge with no triangles is never split.
            if (count == 0) return false;
            if (!HalvesUsable(mesh, first, u, v, placed)) return false;
            return count == 1 || HalvesUsable(mesh, second, u, v, placed);
        }

        private static bool HalvesUsable(EditableMesh mesh, int t, int u, int v, V3 placed)
        {
            int opposite;
            bool ignored;
            // The flag TryOpposite returns is not used here.
            if (!EditableMesh.TryOpposite(mesh.Triangle(t), u, v, out opposite, out ignored)) return false;
            var o = mesh.Position(opposite);
            return MeshQuality.IsUsable(o, mesh.Position(u), placed)
                && MeshQuality.IsUsable(o, placed, mesh.Position(v));
        }

        private static bool OnFeature(EditableMesh mesh, SurfaceReference reference, int u, int v, V3 middle, double target, out int featureCurve)
        {
            featureCurve = -1;
            // A vertex may sit on more than one curve; it only lies on an edge the curves
            // share, and that is the only curve the edge may be fitted to.
            int cu = mesh.FeatureCurve(u), cv = mesh.FeatureCurve(v);
            // Both ends must report the same curve id.
            if (cu < 0 || cu != cv) return false;
            // A boundary edge between two vertices on the same curve is taken as lying on that
            // curve with no distance test.
            if (mesh.IsBoundaryEdge(u, v))
            {
                featureCurve = cu;
                return true;
            }
            // A vertex marked Interior cannot carry a curve edge, whatever its curve id says.
            if (mesh.Constraint(u) == VertexConstraint.Interior || mesh.Constraint(v) == VertexConstraint.Interior) return false;
            // Both endpoints on the boundary but the edge cuts across the surface: a chord,
            // never a crease.
            if (mesh.IsBoundaryVertex(u) && mesh.IsBoundaryVertex(v)) return false;
            if (reference.FeatureSegmentCount == 0) return false;
            // Otherwise the midpoint must lie within 10% of the target size of the curve: for a 2
            // mm target, within 0.2 mm.
            if ((reference.ClosestOnFeature(middle, cu) - middle).Length >= 0.1 * target) return false;
            featureCurve = cu;
            return true;
        }

        private static int CollapseShortEdges(EditableMesh mesh, SurfaceReference reference, RemeshOptions options, RemeshResult log, EdgeSizeMemo memo)
        {
            int collapses = 0;
            // Edges are listed once up front; the alive check skips those whose ends an earlier
            // collapse in this loop removed.
            foreach (var edge in mesh.Edges())
            {
                int u = edge.U, v = edge.V;
                if (!mesh.VertexAlive(u) || !mesh.VertexAlive(v)) continue;
                var p = mesh.Position(u); var q = mesh.Position(v);
                double length = (q - p).Length;
                V3 middle = 0.5 * (p + q);
                double target; bool onCurve; int f;
                if (!UseSizeMemo || !memo.TryGet(mesh, u, v, out target, out onCurve, out f))
                {
                    var size0 = Measure(mesh, reference, options, u, v);
                    target = size0.Target; onCurve = size0.OnCurve; f = size0.Curve;
                    memo.Put(mesh, u, v, target, onCurve, f);
                }
                if (length >= CollapseFactor * target) continue;
                if (!ChooseCollapse(mesh, reference, u, v, middle, out int from, out int into, out V3 destination)) { log.RejectedCollapses++; continue; }
                if (CreatesLongEdge(mesh, reference, options, from, into, destination)) { log.RejectedCollapses++; continue; }
                // 0.2 is passed as a tolerance to CollapseEdge; a false return counts as a
                // rejected collapse.
                if (mesh.CollapseEdge(from, into, destination, 0.2)) collapses++;
                else log.RejectedCollapses++;
            }
            return collapses;
        }

        // Which of the two may be removed, and where it may land. Pinned vertices never move
        // and never go. An edge whose two constrained ends sit on different feature curves is
        // refused: such an edge is where two creases meet, and collapsing it would join them.
        private static bool ChooseCollapse(EditableMesh mesh, SurfaceReference reference, int u, int v, V3 middle,
                                           out int from, out int into, out V3 destination)
        {
            VertexConstraint a = mesh.Constraint(u), b = mesh.Constraint(v);
            from = into = -1;
            destination = middle;
            if (a == VertexConstraint.Pinned && b == VertexConstraint.Pinned) return false;
            // Constraint ordering is used below, so the more constrained end survives and the
            // other end moves onto it.
            if (a != VertexConstraint.Interior && b != VertexConstraint.Interior
                && mesh.FeatureCurve(u) != mesh.FeatureCurve(v)) return false;
            // Unequal constraints: the less constrained end goes and lands exactly on the kept
            // one.
            if (a > b) { from = v; into = u; destination = mesh.Position(u); return true; }
            if (b > a) { from = u; into = v; destination = mesh.Position(v); return true; }
            // Equal constraints: v survives and takes the projected midpoint, on its curve if both
            // are curve vertices.
            from = u; into = v;
            destination = a == VertexConstraint.Curve
                ? reference.ClosestOnFeature(middle, mesh.FeatureCurve(u))
                : reference.ClosestPoint(middle);
            return true;
        }

        // A collapse is refused when it would leave either vertex with an edge that is
        // longer than the split limit, because the next split pass would undo it.
        //
        // Graded: on a graded field a lengthened edge is also refused when it exceeds the
        // split limit of the target at its own midpoint.
        private static bool CreatesLongEdge(EditableMesh mesh, SurfaceReference reference, RemeshOptions options,
                                            int from, int into, V3 destination)
        {
            // One limit, from the target at the landing point, applies to every re-hung edge.
            double limit = SplitFactor * Target(reference, destination, options);
            bool graded = GradedField(reference, options);
            // Both ends are checked because each one's neighbours get re-hung to the destination.
            return Worsens(mesh, reference, options, graded, from, into, destination, limit)
                || Worsens(mesh, reference, options, graded, into, from, destination, limit);
        }

        private static bool Worsens(EditableMesh mesh, SurfaceReference reference, RemeshOptions options,
                                    bool graded, int moving, int other, V3 destination, double limit)
        {
            V3 original = mesh.Position(moving);
            double floor = SplitFactor * reference.MinTargetSizeMm;
            foreach (int n in mesh.Neighbours(moving))
            {
                // The edge being collapsed is skipped; it vanishes.
                if (n == other) continue;
                V3 p = mesh.Position(n);
                double before = (p - original).Length;
                double after = (p - destination).Length;
                // Only edges that cross the limit count; an edge that was already too long before
                // is not blamed on this collapse.
                if (before <= limit && after > limit) return true;
                // Graded fields only, and only for edges that lengthen past the floor's split
                // limit.
                if (!graded || after <= floor || after <= before) continue;
                V3 middle = 0.5 * (p + destination);
                // Bound check first, so the exact target is looked up only when the edge might
                // fail.
                if (after <= SplitFactor * reference.TargetSizeLowerBound(middle)) continue;
                if (after > SplitFactor * Target(reference, middle, options)) return true;
            }
            return false;
        }

        // The grading rule CreatesLongEdge and Relax use: an adaptive field grades when its
        // max exceeds twice the floor.
        private static bool GradedField(SurfaceReference reference, RemeshOptions options)
        {
            return options.Adaptive && reference.MaxTargetSizeMm > GradedFieldRatio * reference.MinTargetSizeMm;
        }

        // Flips the shared diagonal of two near-coplanar triangles when that brings the four
        // vertices closer to their target valence, and only when the quad is convex.
        private static int FlipForValence(EditableMesh mesh, double featureCos, RemeshResult log)
        {
            int flips = 0;
            foreach (var edge in mesh.Edges())
            {
                int u = edge.U, v = edge.V;
                if (!mesh.VertexAlive(u) || !mesh.VertexAlive(v) || mesh.TrianglesOnEdge(u, v, out int t1, out int t2) != 2) continue;
                if (!EditableMesh.TryOpposite(mesh.Triangle(t1), u, v, out int p, out bool forward1)) continue;
                if (!EditableMesh.TryOpposite(mesh.Triangle(t2), u, v, out int q, out bool forward2)) continue;
                // The two triangles must run the edge in opposite directions, i.e. be consistently
                // oriented, and must not share their opposite vertex.
                if (forward1 == forward2 || p == q) continue;
                // Orders p and q so that p, u, q, v runs round the quad in one order whichever
                // triangle came first.
                if (!forward1) { int tmp = p; p = q; q = tmp; }
                if (!NearlyFlat(mesh, p, u, q, v, featureCos)) continue;
                if (!ConvexQuad(mesh, p, u, q, v)) { log.RejectedFlips++; continue; }
                int du = Deviation(mesh, u), dv = Deviation(mesh, v), dp = Deviation(mesh, p), dq = Deviation(mesh, q);
                // Sum of squared valence deviations. Flipping u–v to p–q takes one neighbour from
                // u and v and gives one to p and q. Example: deviations 1, 1, -1, -1 give 4 before
                // and 0 after.
                int before = du * du + dv * dv + dp * dp + dq * dq;
                int after = (du - 1) * (du - 1) + (dv - 1) * (dv - 1) + (dp + 1) * (dp + 1) + (dq + 1) * (dq + 1);
                if (after < before && mesh.FlipEdge(u, v)) flips++;
            }
            return flips;
        }

        private static int FlipForAngle(EditableMesh mesh, double featureCos, RemeshResult log)
        {
            int flips = 0;
            foreach (var edge in mesh.Edges())
            {
                int u = edge.U, v = edge.V;
                if (!mesh.VertexAlive(u) || !mesh.VertexAlive(v) || mesh.TrianglesOnEdge(u, v, out int t1, out int t2) != 2) continue;
                if (!EditableMesh.TryOpposite(mesh.Triangle(t1), u, v, out int p, out bool forward1)) continue;
                if (!EditableMesh.TryOpposite(mesh.Triangle(t2), u, v, out int q, out bool forward2)) continue;
                if (forward1 == forward2 || p == q) continue;
                if (!forward1) { int tmp = p; p = q; q = tmp; }
                // Candidates: a triangle lying wholly on one feature curve, a sliver beside an
                // edge that is not fully constrained, or a near-flat pair. The flip is taken
                // only when it raises the smaller minimum angle of the pair.
                if (ChordTriangle(mesh, p, u, v) || ChordTriangle(mesh, q, v, u)
                    || (ExemptSliversFromCreaseVeto && !BothConstrained(mesh, u, v)
                        && (SliverTriangle(mesh, p, u, v) || SliverTriangle(mesh, q, v, u)))
                    || NearlyFlat(mesh, p, u, q, v, featureCos))
                {
                    if (!ConvexQuad(mesh, p, u, q, v)) { log.RejectedFlips++; continue; }
                    var tp = mesh.Position(p); var tu = mesh.Position(u); var tq = mesh.Position(q); var tv = mesh.Position(v);
                    // Smaller minimum angle of the current pair (p,u,v) and (q,v,u) against that
                    // of the flipped pair (p,u,q) and (p,q,v).
                    double currentMin = Math.Min(MeshQuality.Measure(tp, tu, tv).MinAngleDeg, MeshQuality.Measure(tq, tv, tu).MinAngleDeg);
                    double alternateMin = Math.Min(MeshQuality.Measure(tp, tu, tq).MinAngleDeg, MeshQuality.Measure(tp, tq, tv).MinAngleDeg);
                    // The 1e-6 margin stops flips that gain nothing, which could otherwise flip
                    // back and forth.
                    if (alternateMin > currentMin + 1e-6 && mesh.FlipEdge(u, v)) flips++;
                }
            }
            return flips;
        }

        private static bool ChordTriangle(EditableMesh mesh, int a, int b, int c)
        {
            int curve = mesh.FeatureCurve(a);
            if (curve < 0) return false;
            if (mesh.FeatureCurve(b) != curve || mesh.FeatureCurve(c) != curve) return false;
            return mesh.Constraint(a) != VertexConstraint.Interior
                && mesh.Constraint(b) != VertexConstraint.Interior
                && mesh.Constraint(c) != VertexConstraint.Interior;
        }

        private static bool SliverTriangle(EditableMesh mesh, int a, int b, int c)
        {
            // Quality below 0.1 on the MeshQuality scale counts as a sliver.
            return MeshQuality.Measure(mesh.Position(a), mesh.Position(b), mesh.Position(c)).Quality < 0.1;
        }

        // Slivers beside an edge whose two vertices are both constrained are not flipped
        // for being slivers.
        private static bool BothConstrained(EditableMesh mesh, int a, int b)
        {
            return mesh.Constraint(a) != VertexConstraint.Interior && mesh.Constraint(b) != VertexConstraint.Interior;
        }

        // Target valence is 6 for an interior vertex and 4 for a constrained one. Signed deviation from that.
        private static int Deviation(EditableMesh mesh, int v)
        {
            int valence = mesh.Neighbours(v).Count;
            // A constrained vertex has about half a fan, so its target valence is 4.
            int target = mesh.Constraint(v) == VertexConstraint.Interior ? 6 : 4;
            return valence - target;
        }

        // Two triangles whose normals make a cosine above featureCos are near-coplanar, so
        // their shared diagonal does not lie on a crease.
        private static bool NearlyFlat(EditableMesh mesh, int p, int u, int q, int v, double featureCos)
        {
            var a = mesh.Position(p);
            var b = mesh.Position(u);
            var c = mesh.Position(q);
            var d = mesh.Position(v);
            V3 n1 = (b - a).Cross(d - a);
            V3 n2 = (d - c).Cross(b - c);
            // A degenerate triangle has no normal, so the test fails rather than dividing by zero.
            if (!(n1.Length > 0.0) || !(n2.Length > 0.0)) return false;
            return n1.Dot(n2) / (n1.Length * n2.Length) > featureCos;
        }

        // A flip is only legal if the replacement diagonal lies inside the quadrilateral.
        // Without this the flipped pair overlap and the mesh folds.
        private static bool ConvexQuad(EditableMesh mesh, int p, int u, int q, int v)
        {
            var a = mesh.Position(p);
            var b = mesh.Position(u);
            var c = mesh.Position(q);
            var d = mesh.Position(v);
            V3 n1 = (b - a).Cross(d - a);
            V3 n2 = (d - c).Cross(b - c);
            V3 n = n1 + n2;
            if (!(n.Length > 0.0)) return false;
            V3 e = c - a;
            // s1 and s2 give the sides of diagonal a–c on which b and d lie; opposite signs are
            // needed for the new diagonal to cross the old one inside the quad.
            double s1 = e.Cross(b - a).Dot(n);
            double s2 = e.Cross(d - a).Dot(n);
            if (s1 * s2 >= 0.0) return false;
            // Both new triangles must also pass the usability check.
            return MeshQuality.IsUsable(a, b, c) && MeshQuality.IsUsable(a, c, d);
        }

        // Tangential Laplacian smoothing. Each move is projected back onto the surface and
        // refused if it would fold or degrade an adjacent triangle, or, on a graded field,
        // stretch an edge past its target.
        private static int Relax(EditableMesh mesh, SurfaceReference reference, RemeshOptions options)
        {
            int moved = 0;
            // Clamped to [0,1]: a weight above 1 overshoots the Laplacian average.
            double weight = Math.Max(0.0, Math.Min(1.0, options.RelaxWeight));
            if (weight <= 0.0) return 0;
            bool graded = GradedField(reference, options);
            for (int v = 0; v < mesh.VertexCapacity; v++)
            {
                if (!mesh.VertexAlive(v)) continue;
                var constraint = mesh.Constraint(v);
                if (constraint == VertexConstraint.Pinned) continue;
                var neighbours = mesh.Neighbours(v);
                if (neighbours.Count == 0) continue;
                V3 original = mesh.Position(v);
                V3 target;
                if (constraint == VertexConstraint.Curve)
                {
                    // A crease may slide along its own curve, never across it.
                    var along = new List<int>(2);
                    int curve = mesh.FeatureCurve(v);
                    foreach (int n in neighbours)
                        if (mesh.Constraint(n) != VertexConstraint.Interior && mesh.FeatureCurve(n) == curve)
                            along.Add(n);
                    // Needs exactly two neighbours along the curve; curve ends and junctions stay
                    // put.
                    if (along.Count != 2) continue;
                    V3 halfway = 0.5 * (mesh.Position(along[0]) + mesh.Position(along[1]));
                    // The blend is pulled back onto the vertex's own curve so it cannot drift off
                    // the crease.
                    target = reference.ClosestOnFeature(original + weight * (halfway - original), curve);
                }
                else
                {
                    // Laplacian toward the one-ring average, tangential part only — the
                    // surface projection already constrains the normal direction.
                    V3 sum = new V3(0, 0, 0);
                    foreach (int n in neighbours) sum = sum + mesh.Position(n);
                    V3 average = (1.0 / neighbours.Count) * sum;
                    V3 normal = VertexNormal(mesh, v);
                    V3 delta = average - original;
                    // With a zero normal the full, untangential delta is used and left to the
                    // surface projection.
                    if (normal.Length > 0.0)
                    {
                        V3 n = (1.0 / normal.Length) * normal;
                        delta = delta - delta.Dot(n) * n;
                    }
                    target = reference.ClosestPoint(original + weight * delta);
                }
                if (!SafeToMove(mesh, v, target)) continue;
                // Graded fields only: a relax pull must not re-create a long edge.
                if (graded && StretchesEdge(mesh, reference, options, v, original, target)) continue;
                mesh.SetPosition(v, target);
                moved++;
            }
            return moved;
        }

        // A move is refused if it would make any adjacent triangle unusable or turn its normal
        // by more than the cosine tolerance of 0.2.
        private static bool SafeToMove(EditableMesh mesh, int v, V3 candidate)
        {
            foreach (int t in mesh.TrianglesAt(v))
            {
                var tri = mesh.Triangle(t);
                V3 a = tri.A == v ? candidate : mesh.Position(tri.A);
                V3 b = tri.B == v ? candidate : mesh.Position(tri.B);
                V3 c = tri.C == v ? candidate : mesh.Position(tri.C);
                V3 before = Normal(mesh, tri);
                V3 after = (b - a).Cross(c - a);
                if (!MeshQuality.IsUsable(a, b, c)) return false;
                // The new normal must keep a cosine of at least 0.2 with the old one, about 78°. A
                // degenerate old normal skips this check.
                if (before.Length > 0.0 && before.Dot(after) / (before.Length * after.Length) < 0.2) return false;
            }
            return true;
        }

        // A relaxation move is refused when it noticeably lengthens an edge past the split
        // limit of the target at that edge's midpoint. Small moves and edges that get
        // shorter always pass.
        private static bool StretchesEdge(EditableMesh mesh, SurfaceReference reference, RemeshOptions options,
                                          int v, V3 current, V3 candidate)
        {
            double floor = SplitFactor * reference.MinTargetSizeMm;
            double step = (candidate - current).Length;
            foreach (int n in mesh.Neighbours(v))
            {
                V3 p = mesh.Position(n);
                double before = (p - current).Length;
                double after = (p - candidate).Length;
                // Edges that stay within the floor's split limit, or that shorten, always pass.
                if (after <= floor || after <= before) continue;
                if (step < SmallMove * before) continue;
                V3 middle = 0.5 * (p + candidate);
                if (after <= SplitFactor * reference.TargetSizeLowerBound(middle)) continue;
                if (after > SplitFactor * Target(reference, middle, options)) return true;
            }
            return false;
        }

        // Sum of incident face normals, weighted by triangle area.
        private static V3 VertexNormal(EditableMesh mesh, int v)
        {
            var total = new V3(0, 0, 0);
            // Unnormalised cross products have length twice the triangle area, so the sum is
            // area-weighted.
            foreach (int t in mesh.TrianglesAt(v)) total = total + Normal(mesh, mesh.Triangle(t));
            return total;
        }

        private static V3 Normal(EditableMesh mesh, Tri t)
        {
            return (mesh.Position(t.B) - mesh.Position(t.A)).Cross(mesh.Position(t.C) - mesh.Position(t.A));
        }

        private static double Target(SurfaceReference reference, V3 position, RemeshOptions options)
        {
            // Non-adaptive: one global size everywhere.
            if (!options.Adaptive) return reference.Policy.TargetElementMm;
            return reference.TargetSizeAt(position);
        }

        private static void MeasureDeviation(RemeshResult result, SurfaceReference reference, TriMesh input)
        {
            TriMesh mesh = result.Mesh;
            foreach (var p in mesh.Final)
            {
                double d = (reference.ClosestPoint(p) - p).Length;
                if (d > result.MaxVertexDeviationMm) result.MaxVertexDeviationMm = d;
            }
            foreach (var t in mesh.Triangles)
            {
                V3 centroid = (1.0 / 3.0) * (mesh.Final[t.A] + mesh.Final[t.B] + mesh.Final[t.C]);
                double d = (reference.ClosestPoint(centroid) - centroid).Length;
                if (d > result.MaxCentroidDeviationMm) result.MaxCentroidDeviationMm = d;
            }
            double before = input.FinalArea();
            // Area change in percent of the input area; a zero-area input reports 0 instead of
            // dividing by zero.
            result.AreaChangePercent = before > 0.0 ? (mesh.FinalArea() - before) / before * 100.0 : 0.0;
        }

        private readonly struct EdgeSize
        {
            public EdgeSize(double target, bool onCurve, int curve) { Target = target; OnCurve = onCurve; Curve = curve; }
            public readonly double Target;
            public readonly bool OnCurve;
            public readonly int Curve;
        }
    }

    public struct V3
    {
        public double X;
        public double Y;
        public double Z;

        public V3(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static V3 operator *(double s, V3 a) { return new V3(s * a.X, s * a.Y, s * a.Z); }

        public double Dot(V3 b) { return X * b.X + Y * b.Y + Z * b.Z; }

        public V3 Cross(V3 b)
        {
            return new V3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        }

        public double Length
        {
            get { return Math.Sqrt(Dot(this)); }
        }

        public V3 Unit()
        {
            double length = Length;
            // A zero-length vector comes back as zero rather than as NaN, so callers must check
            // for that themselves.
            if (length <= 0.0) return new V3(0, 0, 0);
            return new V3(X / length, Y / length, Z / length);
        }
    }

    public struct V2
    {
        public double X;
        public double Y;

        public V2(double x, double y) { X = x; Y = y; }

        public static V2 operator -(V2 a, V2 b) { return new V2(a.X - b.X, a.Y - b.Y); }
        public static V2 operator +(V2 a, V2 b) { return new V2(a.X + b.X, a.Y + b.Y); }
        public static V2 operator *(double s, V2 a) { return new V2(s * a.X, s * a.Y); }

        /// <summary>
        /// The z component of the 3D cross product; positive when b lies counter-clockwise of this
        /// vector.
        /// </summary>
        public double Cross(V2 b) { return X * b.Y - Y * b.X; }

        public double Length
        {
            get { return Math.Sqrt(X * X + Y * Y); }
        }
    }

    // Elastic strain of one deformed triangle against its rest shape, in the triangle's own plane.
    // The thickness is computed from the strain.
    public static class Cst
    {
        public static void LocalFrame(V3 x1, V3 x2, V3 x3, out V2 p1, out V2 p2, out V2 p3)
        {
            V3 a = x2 - x1, b = x3 - x1;
            V3 x = a.Unit();
            // For a degenerate triangle Unit() returns zero and the frame collapses to zero
            // coordinates; DeformationGradient then still runs on those points.
            V3 n = a.Cross(b).Unit();
            // n × x is already unit length because n and x are orthogonal unit vectors, so no
            // normalising is needed.
            V3 y = n.Cross(x);
            // The first point is the origin and the first edge lies along +X, so the frame keeps
            // lengths and angles but drops the absolute position and orientation.
            p1 = new V2(0, 0);
            p2 = new V2(a.Dot(x), a.Dot(y));
            p3 = new V2(b.Dot(x), b.Dot(y));
        }

        public static double SignedArea(V2 a, V2 b, V2 c)
        {
            // Half the cross product: positive for counter-clockwise a, b, c and negative for
            // clockwise.
            return 0.5 * (b - a).Cross(c - a);
        }

        public static double Area3d(V3 a, V3 b, V3 c)
        {
            return 0.5 * (b - a).Cross(c - a).Length;
        }

        // F = P · D⁻¹ for a linear triangle, with D the rest shape and P the deformed shape.
        public static bool DeformationGradient(V2 X1, V2 X2, V2 X3, V2 p1, V2 p2, V2 p3,
                                               out double f11, out double f12, out double f21, out double f22)
        {
            f11 = f12 = f21 = f22 = 0.0;
            V2 DA = X2 - X1, DB = X3 - X1;
            double det = DA.Cross(DB);
            // A rest triangle with near-zero area has no usable inverse; the 1e-18 threshold is
            // absolute, so it scales with the square of the coordinate units.
            if (Math.Abs(det) < 1e-18) return false;
            V2 PA = p2 - p1, PB = p3 - p1;
            // Entries of D⁻¹ for D = [DA DB] as columns: the adjugate divided by the determinant.
            double d11 = DB.Y / det, d12 = -DB.X / det, d21 = -DA.Y / det, d22 = DA.X / det;
            f11 = PA.X * d11 + PB.X * d21;
            f12 = PA.X * d12 + PB.X * d22;
            f21 = PA.Y * d11 + PB.Y * d21;
            f22 = PA.Y * d12 + PB.Y * d22;
            return true;
        }

        // The eigenvalues of F^T F are the squared singular values of F.
        public static bool PrincipalStretches(double f11, double f12, double f21, double f22,
                                              out double lambda1, out double lambda2)
        {
            lambda1 = lambda2 = 0.0;
            // e, f and g are the entries of the symmetric matrix F^T F: [[e, f], [f, g]].
            double e = f11 * f11 + f21 * f21;
            double f = f11 * f12 + f21 * f22;
            double g = f12 * f12 + f22 * f22;
            double trace = e + g;
            double h = e - g;
            // Discriminant of the 2×2 symmetric eigenproblem; the Max with 0 guards against a tiny
            // negative from rounding before the square root.
            double s = Math.Sqrt(Math.Max(h * h + 4.0 * f * f, 0.0));
            double t1 = 0.5 * (trace + s);
            double t2 = 0.5 * (trace - s);
            // A non-positive eigenvalue means F is singular (the triangle collapsed to a line or
            // point), so no logarithmic strain exists.
            if (t1 <= 0.0 || t2 <= 0.0) return false;
            lambda1 = Math.Sqrt(t1);
            lambda2 = Math.Sqrt(t2);
            return true;
        }

        // Strain against the rest triangle X, with the deformed triangle x taken into its
        // own plane first.
        public static ElementStrain Strain(V2 X1, V2 X2, V2 X3, V3 x1, V3 x2, V3 x3, double thickness0Mm)
        {
            V2 p1, p2, p3;
            LocalFrame(x1, x2, x3, out p1, out p2, out p3);
            return Strain(X1, X2, X3, p1, p2, p3, thickness0Mm);
        }

        // One deformed triangle's plane frame: the stored per-triangle local coordinates when
        // the mesh has them, otherwise derived from the final points.
        public static void FinalFrame(TriMesh mesh, int e, out V2 p1, out V2 p2, out V2 p3)
        {
            V2[] frames = mesh.FinalLocal;
            if (frames != null)
            {
                // Stored frames are laid out as three consecutive V2 per triangle, so triangle e
                // occupies indices 3e, 3e+1 and 3e+2.
                p1 = frames[3 * e];
                p2 = frames[3 * e + 1];
                p3 = frames[3 * e + 2];
                return;
            }
            Tri t = mesh.Triangles[e];
            LocalFrame(mesh.Final[t.A], mesh.Final[t.B], mesh.Final[t.C], out p1, out p2, out p3);
        }

        public static ElementStrain Strain(V2 X1, V2 X2, V2 X3, V2 p1, V2 p2, V2 p3, double thickness0Mm)
        {
            // Starts as degenerate with the unchanged rest thickness, so any early return reports
            // the input thickness and no strains.
            var ev = new ElementStrain { ThicknessMm = thickness0Mm, Degenerate = true };
            ev.SignedFlatArea = SignedArea(X1, X2, X3);
            // Inverted depends only on the rest triangle's winding; a zero-area rest triangle also
            // counts as inverted.
            ev.Inverted = ev.SignedFlatArea <= 0.0;
            double f11, f12, f21, f22;
            if (!DeformationGradient(X1, X2, X3, p1, p2, p3, out f11, out f12, out f21, out f22))
                return ev;
            double lambda1, lambda2;
            if (!PrincipalStretches(f11, f12, f21, f22, out lambda1, out lambda2))
                return ev;
            ev.Degenerate = false;
            // The two stretches come back already ordered here, but the Max/Min keeps Lambda1 as
            // the larger stretch whatever order is passed.
            ev.Lambda1 = Math.Max(lambda1, lambda2);
            ev.Lambda2 = Math.Min(lambda1, lambda2);
            // Logarithmic (true) strain: ln of each principal stretch, so stretch 1.1 gives about
            // 0.0953 and compression 0.9 gives about -0.1054; an unstretched edge gives exactly 0.
            ev.Eps1 = Math.Log(ev.Lambda1);
            ev.Eps2 = Math.Log(ev.Lambda2);
            // Volume is held constant, so the three log strains sum to zero and the thickness
            // strain is minus the in-plane sum. Example: stretches 1.2 and 1.0 give Eps1 ≈ 0.182,
            // Eps2 = 0, EpsThickness ≈ -0.182.
            ev.EpsThickness = -(ev.Eps1 + ev.Eps2);
            // exp of the thickness strain equals 1/(Lambda1·Lambda2); with stretches 1.2 and 1.0 a
            // 1.0 mm sheet becomes about 0.833 mm.
            ev.ThicknessMm = thickness0Mm * Math.Exp(ev.EpsThickness);
            return ev;
        }
    }
}
