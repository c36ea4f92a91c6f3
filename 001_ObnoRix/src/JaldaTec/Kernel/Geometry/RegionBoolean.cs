/*
 * Computes union, intersection and difference of planar regions whose boundaries are closed loops
 * of line and arc segments, returning outer rings and hole rings. The sweep in RunCore works in
 * five steps. It cleans both operands and splits each segment where it meets a segment of the
 * other operand. It then classifies every piece by sampling odd-even containment a small probe
 * offset to its left and right. Finally it removes duplicate pieces and chains the survivors into
 * rings, sorted by the sign of their area. DifferenceNear adds a shortcut for an outer loop with
 * many holes: holes whose padded boxes touch nothing else skip the sweep and contribute a per-hole
 * canonical ring, memoised in a weak table keyed by hole instance. Two thread-static values are
 * shared across calls: a counter of holes that took the shortcut, and a flag that forces
 * exhaustive scans and disables the shortcut.
 */
using System;
using System.Collections.Generic;

namespace JaldaTec.Kernel.Geometry
    {
    public static class RegionBoolean
        {
        /// <summary>
        /// Thin wrappers over Run. Each operand is a set of loops combined by odd-even containment,
        /// so a loop nested inside another loop of the same operand acts as a hole whatever its
        /// direction.
        /// </summary>
        public static RegionResult Union (IEnumerable<Loop2> a, IEnumerable<Loop2> b, double tol = 1e-6) => Run (a, b, RegionOp.Union, tol);

        public static RegionResult Intersection (IEnumerable<Loop2> a, IEnumerable<Loop2> b, double tol = 1e-6) => Run (a, b, RegionOp.Intersection, tol);

        public static RegionResult Difference (IEnumerable<Loop2> a, IEnumerable<Loop2> b, double tol = 1e-6) => Run (a, b, RegionOp.Difference, tol);

        /// <summary>
        /// Thread-static, so each thread keeps its own count and concurrent solves do not mix their
        /// totals; read and reset it through FarHolesPassed.
        /// </summary>
        [System.ThreadStatic]
        private static int _farHolesPassed;

        /// <summary>
        /// Thread-static backing for BruteForce; a value set on one thread does not affect any
        /// other thread.
        /// </summary>
        [System.ThreadStatic]
        private static bool _bruteForce = false;

        /// <summary>
        /// The probe offset used to decide which side of a boundary an evaluation point lies on. It is
        /// the contract both the classifier and the reuse argument depend on, so it lives in exactly one
        /// place. The floor guards a degenerate tolerance value.
        /// </summary>
        public static double ProbeOffset (double tol) => Math.Max (50.0 * tol, 1e-9);

        /// <summary>
        /// Region-boolean entry point: runs the sweep over both operands without origin tracking.
        /// </summary>
        public static RegionResult Run (IEnumerable<Loop2> a, IEnumerable<Loop2> b, RegionOp op, double tol = 1e-6)
            {
            // Reuses the caller's List when one is passed, and copies any other sequence once so
            // RunCore can index and count it.
            var la = a as List<Loop2> ?? new List<Loop2> (a);
            var lb = b as List<Loop2> ?? new List<Loop2> (b);
            // Null origin lists switch off ring-to-loop tracking in Chain.
            return RunCore (la, lb, op, tol, null, null);
            }

        /// <summary>
        /// When given, the origin lists receive, for each outer or hole ring produced, the index of
        /// the input loop its first chained piece came from. Loop i of a gets i and loop i of b
        /// gets a.Count + i.
        /// </summary>
        private static RegionResult RunCore (List<Loop2> a, List<Loop2> b, RegionOp op, double tol,
            List<int> outerOrigin, List<int> holeOrigin)
            {
            // The indices of b are offset by a.Count so both operands share one index space.
            // Indices keep pointing into the input lists even when CleanIndexed drops a loop.
            var ca = CleanIndexed (a, tol, 0);
            var cb = CleanIndexed (b, tol, a.Count);
            var la = System.Linq.Enumerable.ToList (System.Linq.Enumerable.Select (ca, t => t.L));
            var lb = System.Linq.Enumerable.ToList (System.Linq.Enumerable.Select (cb, t => t.L));

            var segs = new List<Seg> ();
            // Each segment longer than tol becomes a mutable Seg tagged with its operand (0 for a,
            // 1 for b) and its loop index; shorter segments never take part in intersection.
            foreach (var (q, k) in ca)
                segs.AddRange (System.Linq.Enumerable.Select (System.Linq.Enumerable.Where (q.Segments (), s => s.Length > tol), s => new Seg (s, 0, k)));
            // Segments 0..aCount-1 belong to a and the rest to b; the pairing loop below relies on
            // this boundary.
            int aCount = segs.Count;
            foreach (var (u, k) in cb)
                segs.AddRange (System.Linq.Enumerable.Select (System.Linq.Enumerable.Where (u.Segments (), s => s.Length > tol), s => new Seg (s, 1, k)));

            var boxes = System.Linq.Enumerable.ToList (System.Linq.Enumerable.Select (segs, s => Box (s, tol)));
            // Only pairs from different operands are tested, after a padded box check, so
            // crossings between two segments of the same operand are not split here.
            for (int i = 0; i < aCount; i++)
                for (int j = aCount; j < segs.Count; j++)
                    if (Overlaps (boxes[i], boxes[j]))
                        Intersect (segs[i], segs[j], tol);

            var pieces = new List<Piece> ();
            // Each segment is cut at its recorded crossings; a segment with none becomes a single
            // piece.
            foreach (var s in segs)
                Split (s, tol, pieces);

            var ia = new RayIndex (la);
            var ib = new RayIndex (lb);
            // With the default tol of 1e-6 the probe is 5e-5, so each piece is sampled that far on
            // either side of its midpoint.
            double probe = ProbeOffset (tol);
            var kept = new List<Piece> ();
            foreach (var p in pieces)
                {
                var seg = p.Segment;
                var mid = MidPoint (seg);
                var offset = MidTangent (seg).PerpLeft () * probe;
                bool left = Inside (ia, ib, op, mid + offset);
                bool right = Inside (ia, ib, op, mid - offset);
                // A piece lies on the result boundary only if exactly one side is inside. It is
                // kept facing so that the inside is on its left, which makes outer rings positive
                // and holes negative in area. Pieces with both sides in, or both out, are dropped.
                if (left != right)
                    kept.Add (left ? p : p.Reversed ());
                }
            // Coincident pieces kept from both operands are collapsed to one before chaining.
            kept = Dedupe (kept, tol);
            return Chain (kept, tol, outerOrigin, holeOrigin);
            }

        /// <summary>
        /// Number of far holes, counted per thread, whose canonical rings were merged into a
        /// <see cref="DifferenceNear" /> result without taking part in the sweep.
        /// </summary>
        internal static int FarHolesPassed {
            // Reads the current thread's counter; assigning a value (for example 0) affects only
            // this thread's count.
            get => _farHolesPassed;
            set => _farHolesPassed = value;
            }

        /// <summary>
        /// Conservative per-hole broad phase: a hole is near if its expanded bbox overlaps another
        /// hole, a cutter loop or an outer segment, or if its own extents are non-finite. Missing a true
        /// near hole would change results silently, so the envelope is generous: the probe offset, a
        /// per-segment clean slack, and a float absorption relative to the model magnitude.
        /// </summary>
        private static bool[] NearHoles (Loop2 outer, IReadOnlyList<Loop2> holes, IReadOnlyList<Loop2> cutter, double tol)
            {
            // Boxes of holes carry their hole index, while cutter loops and each outer segment
            // carry -1. Only pairs that involve at least one hole can mark anything.
            var boxes = new List<(Vec2 lo, Vec2 hi, int hole)> ();
            // Tracks the largest absolute coordinate seen, which scales the float-absorption part
            // of the margin.
            double mag = 0.0;
            void add ((Vec2 lo, Vec2 hi) b, int hole)
                {
                boxes.Add ((b.lo, b.hi, hole));
                mag = Math.Max (mag, Math.Max (Math.Max (Math.Abs (b.lo.X), Math.Abs (b.lo.Y)),
                    Math.Max (Math.Abs (b.hi.X), Math.Abs (b.hi.Y))));
                }
            for (int i = 0; i < holes.Count; i++)
                add (holes[i].BoundingBox (), i);
            foreach (var c in cutter)
                if (c != null && c.Count > 0)
                    add (c.BoundingBox (), -1);
            foreach (var s in outer.Segments ())
                {
                // A two-vertex loop made of the start (with the segment's bulge) and the end gives
                // a box that covers an arc's bulge, not just its endpoints.
                var seg = new[] { new LoopVertex (s.Start, s.Bulge), new LoopVertex (s.End, 0.0) };
                add (new Loop2 (seg).BoundingBox (), -1);
                }

            // Example: tol 1e-6 with coordinates up to 1000 gives 5e-5 + 1e-5 + 1.001e-6, about
            // 6.1e-5.
            double margin = ProbeOffset (tol) + 10.0 * tol + 1e-9 * (1.0 + mag);
            var isNear = new bool[holes.Count];
            // Sweep and prune on x: after sorting by lo.X, the inner loop stops once a box starts
            // more than margin past box i's right edge, because every later box starts even
            // further right.
            boxes.Sort ((x, y) => x.lo.X.CompareTo (y.lo.X));
            for (int i = 0; i < boxes.Count; i++)
                {
                for (int j = i + 1; j < boxes.Count && boxes[j].lo.X <= boxes[i].hi.X + margin; j++)
                    if ((boxes[i].hole >= 0 || boxes[j].hole >= 0) &&
                        !(boxes[j].lo.Y > boxes[i].hi.Y + margin) && !(boxes[i].lo.Y > boxes[j].hi.Y + margin))
                        {
                        if (boxes[i].hole >= 0) isNear[boxes[i].hole] = true;
                        if (boxes[j].hole >= 0) isNear[boxes[j].hole] = true;
                        }
                }
            // Non-finite bounds are always treated as near.
            for (int h = 0; h < holes.Count; h++)
                {
                var (lo, hi) = holes[h].BoundingBox ();
                if (!Finite (lo.X) || !Finite (lo.Y) || !Finite (hi.X) || !Finite (hi.Y))
                    isNear[h] = true;
                }

            bool Finite (double v) => !double.IsNaN (v) && !double.IsInfinity (v);
            return isNear;
            }

        /// <summary>
        /// Hole canonicalisation: the canonical ring of a hole under tol -- Clean, split every segment
        /// longer than tol, and keep each piece oriented as a hole ring by the complemented odd-even
        /// test. When the canonical ring reproduces the hole vertex for vertex, the hole itself is
        /// returned. The result is memoised per hole instance and tol, so repeated evaluations skip
        /// the sweep. A <c>ConditionalWeakTable</c> because components may solve on several threads.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Loop2, CanonicalEntry> CanonicalCache = new ();

        /// <summary>
        /// Returns null when sweeping the lone hole yields any positive-area ring, which
        /// DifferenceNear treats as a reason to fall back to the full sweep. No other operand takes
        /// part, so no crossings are recorded. Each Split call therefore yields one piece per
        /// segment, with an arc's bulge recomputed from its sweep.
        /// </summary>
        private static List<Loop2> Canonical (Loop2 hole, double tol)
            {
            var cleaned = Clean (new[] { hole }, tol);
            var pieces = new List<Piece> ();
            foreach (var c in cleaned)
                foreach (var s in c.Segments ())
                    if (s.Length > tol)
                        Split (new Seg (s, 0), tol, pieces);
            // The index is built from the cleaned loop, so the probes test against the same
            // geometry the pieces came from.
            var index = new RayIndex (cleaned);
            double probe = ProbeOffset (tol);
            var kept = new List<Piece> ();
            foreach (var p in pieces)
                {
                var seg = p.Segment;
                var mid = MidPoint (seg);
                var offset = MidTangent (seg).PerpLeft () * probe;
                // Complemented odd-even: the hole interior ends up on the right of every kept piece.
                bool a = !(BruteForce ? index.ContainsBrute (mid + offset) : index.Contains (mid + offset));
                bool b = !(BruteForce ? index.ContainsBrute (mid - offset) : index.Contains (mid - offset));
                if (a != b)
                    kept.Add (a ? p : p.Reversed ());
                }
            // With the hole interior kept on the right, a valid hole ring chains with negative
            // area and lands in Holes.
            var result = Chain (Dedupe (kept, tol), tol, null, null);
            return result.Outer.Count == 0 ? result.Holes : null;
            }

        /// <summary>
        /// A cache hit needs the same tol (compared with Equals) and a bit-identical vertex
        /// snapshot; otherwise the ring is recomputed and the entry replaced. Null results are
        /// cached too, so a hole that cannot be canonicalised keeps sending DifferenceNear to the
        /// full sweep without repeating the work. The same list instance is handed to every later
        /// hit.
        /// </summary>
        private static List<Loop2> CanonicalCached (Loop2 hole, double tol)
            {
            if (CanonicalCache.TryGetValue (hole, out var cached) && cached.Tol.Equals (tol) &&
                SameVertices (cached.Snapshot, hole.Vertices))
                return cached.Result;
            var result = Canonical (hole, tol);
            if (result != null && result.Count == 1 && SameVertices (result[0].Vertices.ToArray (), hole.Vertices))
                result = new List<Loop2> { hole };
            // The snapshot is a separate array, so replacing entries in the hole's vertex list is
            // caught as a mismatch on the next lookup.
            var entry = new CanonicalEntry { Tol = tol, Snapshot = hole.Vertices.ToArray (), Result = result };
            // Remove then Add happen under one lock. ConditionalWeakTable.Add throws if the key is
            // already present, and the lock keeps two threads from interleaving between the two
            // calls.
            lock (CanonicalCache)
                {
                CanonicalCache.Remove (hole);
                CanonicalCache.Add (hole, entry);
                }
            return result;
            }

        /// <summary>
        /// Bit-exact vertex comparison against the memoised entry: a vertex byte change anywhere
        /// invalidates, which keeps the cache correct if a caller ever mutates the hole's buffer in
        /// place while retaining the same instance.
        /// </summary>
        private static bool SameVertices (LoopVertex[] a, List<LoopVertex> b)
            {
            if (a.Length != b.Count)
                return false;
            // Comparing raw bits treats 0.0 and -0.0 as different and a NaN as equal to an
            // identical NaN, unlike ==.
            for (int i = 0; i < a.Length; i++)
                if (BitConverter.DoubleToInt64Bits (a[i].Point.X) != BitConverter.DoubleToInt64Bits (b[i].Point.X) ||
                    BitConverter.DoubleToInt64Bits (a[i].Point.Y) != BitConverter.DoubleToInt64Bits (b[i].Point.Y) ||
                    BitConverter.DoubleToInt64Bits (a[i].Bulge) != BitConverter.DoubleToInt64Bits (b[i].Bulge) ||
                    !string.Equals (a[i].Tag, b[i].Tag, StringComparison.Ordinal))
                    return false;
            return true;
            }

        /// <summary>
        /// Filled in once before being added to the cache. Tol and Snapshot identify the input that
        /// Result was computed for, and Result may be null.
        /// </summary>
        private sealed class CanonicalEntry
            {
            public double Tol;
            public LoopVertex[] Snapshot = System.Array.Empty<LoopVertex> ();
            public List<Loop2> Result;
            }

        /// <summary>
        /// When true on the current thread, containment, chaining and duplicate searches scan every
        /// candidate instead of using RayIndex bins or PointGrid cells, and DifferenceNear always
        /// runs the full sweep. Candidates are visited in ascending index order in both modes.
        /// </summary>
        internal static bool BruteForce {
            get => _bruteForce;
            set => _bruteForce = value;
            }

        /// <summary>
        /// Computes outer with holes minus cutter. It runs the plain full Difference when there are
        /// fewer than 8 holes, in brute-force mode, when every hole is near, or when any far hole
        /// fails to canonicalise. Otherwise only the outer and the near holes are swept against the
        /// cutter, each far hole contributes its canonical rings unchanged, and the holes are
        /// reordered to follow input order.
        /// </summary>
        public static RegionResult DifferenceNear (Loop2 outer, IReadOnlyList<Loop2> holes, IReadOnlyList<Loop2> cutter, double tol = 1e-6)
            {
            // Index 0 of this list is the outer and hole h sits at h + 1; the ordering keys below
            // use the same numbering.
            var all = new List<Loop2> (holes.Count + 1) { outer };
            all.AddRange (holes);
            if (BruteForce || holes.Count < 8)
                return Run (all, cutter, RegionOp.Difference, tol);
            var near = NearHoles (outer, holes, cutter, tol);
            bool allNear = System.Linq.Enumerable.All (near, v => v);
            if (allNear)
                return Run (all, cutter, RegionOp.Difference, tol);

            // Every far hole is canonicalised before the counter or the sweep is touched, so a
            // null result can still abort to the full sweep.
            var farCanon = new List<Loop2> [holes.Count];
            for (int h = 0; h < holes.Count; h++)
                if (!near[h])
                    {
                    var ring = CanonicalCached (holes[h], tol);
                    if (ring == null) return Run (all, cutter, RegionOp.Difference, tol);
                    farCanon[h] = ring;
                    }
            // Counted only once the shortcut is certain to be used.
            FarHolesPassed += System.Linq.Enumerable.Count (near, v => !v);

            // Sweep set: outer + NEAR holes only, plus the dedup metadata that maps each sweep hole back
            // to its all-holes origin index so the canonicalised subtraction list keeps input order.
            var sub = new List<Loop2> { outer };
            // subIndex[i] holds the all-holes index of sweep loop i: 0 for the outer, h + 1 for
            // hole h.
            var subIndex = new List<int> { 0 };
            // Origins below sub.Count are sweep loops and map through subIndex. Higher origins
            // come from cutter loop origin - sub.Count and are keyed past every hole. Example:
            // with 10 holes and a sweep set of 4 loops, cutter loop 1 has origin 5 and key 10 + 1
            // + 1 = 12.
            int SubKey (int origin) => origin < sub.Count ? subIndex[origin] : holes.Count + 1 + (origin - sub.Count);
            for (int h = 0; h < holes.Count; h++)
                if (near[h])
                    {
                    sub.Add (holes[h]);
                    subIndex.Add (h + 1);
                    }
            var origin = new List<int> ();
            var subOrigin = new List<int> ();
            // subOrigin receives, for each swept hole ring, the cleaned-loop index its first
            // chained piece came from.
            var swept = RunCore (sub, new List<Loop2> (cutter), RegionOp.Difference, tol, origin, subOrigin);

            // Swept holes and far rings share one origin ordering.
            var keyedHoles = new List<(int key, int serial, Loop2 hole)> ();
            // The serial keeps swept holes that share a key in the sweep's output order.
            for (int h = 0; h < swept.Holes.Count; h++)
                keyedHoles.Add ((SubKey (subOrigin[h]), h, swept.Holes[h]));
            // Far rings use key h + 1, with their position in the canonical list as serial. Near
            // and far holes never share a key, since each hole is either one or the other.
            for (int h = 0; h < holes.Count; h++)
                if (!near[h])
                    for (int k = 0; k < farCanon[h].Count; k++)
                        keyedHoles.Add ((h + 1, k, farCanon[h][k]));
            var result = new RegionResult ();
            result.Outer.AddRange (swept.Outer);
            // OrderBy is stable and ThenBy breaks ties by serial. The hole list therefore runs:
            // holes traced from the outer first, then by hole index, then holes traced from cutter
            // loops.
            result.Holes.AddRange (
                System.Linq.Enumerable.Select (
                    System.Linq.Enumerable.ThenBy (
                        System.Linq.Enumerable.OrderBy (keyedHoles, t => t.key), t => t.serial),
                    t => t.hole));
            return result;
            }

        /// <summary>
        /// Builds closed rings by walking pieces end to start. Each unused piece starts a walk, and
        /// at every end PickNext chooses an unused piece starting there until the walk returns to
        /// its first start. Walks that dead-end are discarded, and their pieces stay marked used. A
        /// ring is kept if its merged form has at least 2 vertices and |area| &gt; tol².
        /// </summary>
        private static RegionResult Chain (List<Piece> segs, double tol, List<int> outerOrigin, List<int> holeOrigin)
            {
            var result = new RegionResult ();
            var used = new bool[segs.Count];
            // Pieces are indexed by start point, so PickNext only inspects pieces that start near
            // the current end.
            var grid = new PointGrid (tol);
            for (int i = 0; i < segs.Count; i++)
                grid.Add (segs[i].S, i);

            for (int start = 0; start < segs.Count; start++)
                {
                if (used[start]) continue;
                var loop = new List<Piece> { segs[start] };
                used[start] = true;
                var anchor = segs[start].S;
                bool closed = false;
                // The guard caps a walk at segs.Count + 1 steps, enough to use every piece once,
                // so a walk ends even if it never closes.
                for (int guard = 0; guard <= segs.Count; guard++)
                    {
                    var cur = loop[loop.Count - 1];
                    if (cur.E.EpsilonEquals (anchor, tol))
                        {
                        closed = true;
                        break;
                        }
                    int next = PickNext (segs, used, cur, tol, grid);
                    if (next < 0) break;
                    used[next] = true;
                    loop.Add (segs[next]);
                    }
                if (!closed) continue;

                var ring = Merge (loop, tol);
                if (ring.Count < 2) continue;
                double area = ring.SignedArea ();
                // Example: with tol 1e-6, a ring of area 1e-12 or less is dropped as degenerate.
                if (Math.Abs (area) <= tol * tol) continue;
                if (area > 0)
                    {
                    result.Outer.Add (ring);
                    // The origin recorded is the Loop index of the walk's first piece, even if
                    // later pieces came from other loops.
                    outerOrigin?.Add (loop[0].Loop);
                    }
                else
                    {
                    result.Holes.Add (ring);
                    holeOrigin?.Add (loop[0].Loop);
                    }
                }
            return result;
            }

        /// <summary>
        /// Among unused pieces whose start is within tol of cur's end, picks the one with the
        /// smallest signed turn from cur's end tangent, which is the most clockwise continuation.
        /// Example: arriving while heading +y, a piece heading -x turns +π/2 and one heading +x
        /// turns -π/2, so the +x piece wins. Ties keep the lowest index because candidates arrive
        /// ascending and the comparison is strict. Returns -1 when nothing starts there.
        /// </summary>
        private static int PickNext (List<Piece> segs, bool[] used, Piece cur, double tol, PointGrid grid)
            {
            int best = -1;
            double bestTurn = double.MaxValue;
            var inDir = EndTangent (cur.Segment, true);
            var cands = BruteForce ? System.Linq.Enumerable.Range (0, segs.Count) : grid.Near (cur.E);
            foreach (int i in cands)
                {
                if (used[i]) continue;
                if (!segs[i].S.EpsilonEquals (cur.E, tol)) continue;
                var outDir = EndTangent (segs[i].Segment, false);
                double turn = Math.Atan2 (Vec2.Cross (inDir, outDir), Vec2.Dot (inDir, outDir));
                if (turn < bestTurn)
                    {
                    bestTurn = turn;
                    best = i;
                    }
                }
            return best;
            }

        /// <summary>
        /// Unit travel direction of s at its end (atEnd true) or at its start. For an arc, this is
        /// the radius vector at that endpoint rotated +90° for a positive sweep and -90° otherwise.
        /// </summary>
        internal static Vec2 EndTangent (LoopSegment s, bool atEnd)
            {
            if (!s.IsArc)
                return (s.End - s.Start).Unit ();
            var r = (atEnd ? s.End : s.Start) - s.Center;
            var t = s.SweepAngle > 0 ? r.PerpLeft () : r.PerpRight ();
            return t.Unit ();
            }

        private static Loop2 Merge (List<Piece> loop, double tol) => new Loop2 (LoopTools.MergeSegments (System.Linq.Enumerable.ToList (System.Linq.Enumerable.Select (loop, p => p.Segment)), tol, true));

        /// <summary>
        /// Wraps an angle into [0, 2π); C# % keeps the sign of the dividend, hence the correction.
        /// Example: -π/2 becomes 3π/2.
        /// </summary>
        private static double Norm (double a)
            {
            const double full = 2 * Math.PI;
            a %= full;
            return a < 0 ? a + full : a;
            }

        /// <summary>
        /// Raw odd-even containment of a point in a set of loops, tested segment by segment with a
        /// rightward ray.
        /// </summary>
        public static bool Contains (IEnumerable<Loop2> region, Vec2 p)
            {
            // Applies the same parity rule as RayIndex.ContainsBrute, but over any loops and
            // without cleaning or indexing.
            bool inside = false;
            foreach (var loop in region)
                foreach (var s in loop.Segments ())
                    if (CrossesRay (s, p))
                        inside = !inside;
            return inside;
            }

        /// <summary>
        /// One query per piece: union OR / intersection AND / difference alpha && !beta against the
        /// raw odd-even indexes.
        /// </summary>
        private static bool Inside (RayIndex a, RayIndex b, RegionOp op, Vec2 p)
            {
            bool alpha = BruteForce ? a.ContainsBrute (p) : a.Contains (p);
            bool beta = BruteForce ? b.ContainsBrute (p) : b.Contains (p);
            // Example: for Difference, a probe inside both a and b is out. Any op value other than
            // Union or Intersection is treated as Difference.
            switch (op)
                {
                case RegionOp.Union: return alpha || beta;
                case RegionOp.Intersection: return alpha && beta;
                default: return alpha && !beta;
                }
            }

        /// <summary>
        /// Mutable working copy of one input segment during a sweep. Owner is 0 for operand a and 1
        /// for b, and Loop is the loop's index. Splits collects (parameter, point) pairs from the
        /// intersection routines until Split cuts the segment.
        /// </summary>
        private sealed class Seg
            {
            public Vec2 S, E;
            public double Bulge;
            public string Tag;
            public int Owner, Loop;
            public readonly List<(double t, Vec2 p)> Splits = new List<(double, Vec2)> ();

            // Arc fields, cached at construction (they are re-read on every intersection and ray test).
            public Vec2 C;
            /// <summary>
            /// A0 is the start angle about C. A point at parameter t lies at angle A0 + Sweep·t, so
            /// t runs from 0 to 1 along the arc in its direction of travel.
            /// </summary>
            public double R, A0, Sweep;
            public bool IsArc;

            /// <summary>
            /// Arc data are filled in only for arcs; for lines C, R, A0 and Sweep stay zero.
            /// </summary>
            public Seg (LoopSegment s, int owner, int loop = 0)
                {
                S = s.Start;
                E = s.End;
                Bulge = s.Bulge;
                Tag = s.Tag;
                Owner = owner;
                Loop = loop;
                IsArc = s.IsArc;
                if (IsArc)
                    {
                    C = s.Center;
                    R = s.Radius;
                    Sweep = s.SweepAngle;
                    A0 = Math.Atan2 (S.Y - C.Y, S.X - C.X);
                    }
                }

            /// <summary>
            /// Arc length is |Sweep|·R; for example, a quarter arc of radius 2 has length π.
            /// </summary>
            public double Length => IsArc ? Math.Abs (Sweep) * R : Vec2.Distance (S, E);

            /// <summary>
            /// Point at parameter t: found by angle for arcs and by linear interpolation for lines.
            /// </summary>
            public Vec2 At (double t) => IsArc ? C + new Vec2 (Math.Cos (A0 + Sweep * t), Math.Sin (A0 + Sweep * t)) * R : Vec2.Lerp (S, E, t);

            /// <summary>
            /// Parameter of a point known to lie on this segment, or NaN when it is too far off.
            /// tol is the caller's clean tolerance: cleaning moves a vertex by up to tol, so an
            /// intersection point can legitimately sit a distance ~tol off this segment's curve -- the
            /// off-curve test must allow at least that, or a clean-moved vertex is not recognised as
            /// lying on its own segment.
            /// </summary>
            public double ParamOf (Vec2 p, double tol)
                {
                // For a line, t is the projection of p onto S→E. Only the overshoot along the line
                // is bounded, by tol converted to parameter units. Example: length 10 and tol 1e-6
                // give off 1e-7, so t = -5e-8 is accepted and clamped to 0.
                if (!IsArc)
                    {
                    var d = E - S;
                    double ls = d.LengthSquared;
                    var t = Vec2.Dot (p - S, d) / ls;
                    double off = tol / Math.Sqrt (ls);
                    return t < -off || t > 1 + off ? double.NaN : Math.Max (0, Math.Min (1, t));
                    }
                // Angular distance from the start angle; tol/R in angle is the off-radius allowance.
                double a = Math.Atan2 (p.Y - C.Y, p.X - C.X);
                // delta is the angle from the start, measured in the sweep's direction, in [0,
                // 2π).
                double delta = Sweep >= 0 ? Norm (a - A0) : Norm (A0 - a);
                double total = Math.Abs (Sweep);
                double slack = tol / R;
                if (delta <= total + slack)
                    return Math.Min (1, delta / total);
                // Example: R 1, tol 1e-6, Sweep π/2, A0 0. A point at angle -1e-7 gives delta 2π -
                // 1e-7, which is within slack of a full turn, so it maps to 0 instead of NaN.
                if (delta >= 2 * Math.PI - slack)
                    return 0; // the wrap-around point reads as start, not just past end
                return double.NaN;
                }

            public void AddSplit (Vec2 p, double tol)
                {
                // Points within tol of either endpoint are already vertices, so they are not
                // recorded; this keeps Split from cutting sub-tol pieces at the ends.
                if (Vec2.Distance (p, S) <= tol || Vec2.Distance (p, E) <= tol) return;
                double t = ParamOf (p, tol);
                if (double.IsNaN (t)) return; // off-curve: a bug or non-finite input, not a split point
                Splits.Add ((t, p));
                }
            }

        private static void AddBoth (Seg p, Seg q, Vec2 x, double tol)
            {
            // An intersection p and q cannot localise on is not a point on either segment: splitting on
            // it would corrupt both pieces.
            if (double.IsNaN (p.ParamOf (x, tol)) || double.IsNaN (q.ParamOf (x, tol)))
                return;
            // Each AddSplit can still skip the point on its own segment if it lies within tol of
            // that segment's endpoints.
            p.AddSplit (x, tol);
            q.AddSplit (x, tol);
            }

        /// <summary>
        /// Dispatches on segment kinds. LineArc always receives the line first, so the order of p
        /// and q does not matter in the mixed case.
        /// </summary>
        private static void Intersect (Seg p, Seg q, double tol)
            {
            if (!p.IsArc && !q.IsArc)
                LineLine (p, q, tol);
            else if (!p.IsArc)
                LineArc (p, q, tol);
            else if (!q.IsArc)
                LineArc (q, p, tol);
            else
                ArcArc (p, q, tol);
            }

        /// <summary>
        /// Records crossings of two straight segments as split points on both. Non-parallel lines
        /// give one candidate on p's infinite line, accepted only when it lies within tol of both
        /// segments. Parallel lines within tol of each other exchange endpoints instead.
        /// </summary>
        private static void LineLine (Seg p, Seg q, double tol)
            {
            var r = p.E - p.S;
            var s = q.E - q.S;
            double lr = r.Length, ls = s.Length;
            double denom = Vec2.Cross (r, s);
            // |r × s| = |r||s|·sin θ, so the lines count as parallel when sin θ ≤ 1e-12, whatever
            // their lengths.
            if (Math.Abs (denom) > 1e-12 * lr * ls)
                {
                // t is the crossing's parameter along p, from the cross-product solution of p.S +
                // r·t = q.S + s·u.
                double t = Vec2.Cross (q.S - p.S, s) / denom;
                var x = p.S + r * t;
                if (Loop2.DistanceToSegment (x, p.S, p.E) <= tol && Loop2.DistanceToSegment (x, q.S, q.E) <= tol)
                    {
                    // Snapping to a nearby endpoint makes crossings at shared vertices land
                    // exactly on the vertex coordinates.
                    SnapToEndpoint (ref x, p, q, tol);
                    p.AddSplit (x, tol);
                    q.AddSplit (x, tol);
                    }
                return;
                }
            // Collinear: a clean overlap contributes the other segment's endpoints that lie on ours.
            if (Math.Abs (Vec2.Cross (r / lr, q.S - p.S)) > tol)
                return;
            foreach (var v in new[] { q.S, q.E })
                if (Loop2.DistanceToSegment (v, p.S, p.E) <= tol)
                    p.AddSplit (v, tol);
            foreach (var v in new[] { p.S, p.E })
                if (Loop2.DistanceToSegment (v, q.S, q.E) <= tol)
                    q.AddSplit (v, tol);
            }

        /// <summary>
        /// Replaces x with the first of p.S, p.E, q.S, q.E that lies within tol, tried in that
        /// order, so p's endpoints win when several qualify.
        /// </summary>
        private static void SnapToEndpoint (ref Vec2 x, Seg p, Seg q, double tol)
            {
            foreach (var c in new[] { p.S, p.E, q.S, q.E })
                if (Vec2.Distance (c, x) <= tol)
                    {
                    x = c;
                    return;
                    }
            }

        /// <summary>
        /// Solves |line.S + d·t - C|² = R² as a·t² + b·t + c = 0. Example: line (-2,0)→(2,0),
        /// centre (0,0), R 1 gives a 16, b -16, c 3 and disc 64, so t is 0.25 and 0.75, at points
        /// (-1,0) and (1,0). Roots are filtered to the line segment here and to the arc's angular
        /// range by AddBoth.
        /// </summary>
        private static void LineArc (Seg line, Seg arc, double tol)
            {
            var d = line.E - line.S;
            var f = line.S - arc.C;
            double a = Vec2.Dot (d, d);
            double b = 2 * Vec2.Dot (f, d);
            double c = Vec2.Dot (f, f) - arc.R * arc.R;
            double disc = b * b - 4 * a * c;
            double len = Math.Sqrt (a);
            // dist is the centre's perpendicular distance from the line.
            double dist = Math.Abs (Vec2.Cross (d / len, arc.C - line.S));
            var ts = new List<double> ();
            // Tangency is checked before disc, so a line within tol of tangent yields one foot
            // point (the projection of the centre) instead of two nearly equal points or none.
            if (Math.Abs (dist - arc.R) <= tol)
                ts.Add (-b / (2 * a)); // tangent: a single grazing point
            else if (disc > 0)
                {
                double sq = Math.Sqrt (disc);
                ts.Add ((-b - sq) / (2 * a));
                ts.Add ((-b + sq) / (2 * a));
                }
            foreach (double t in ts)
                {
                var x = line.S + d * t;
                if (Loop2.DistanceToSegment (x, line.S, line.E) > tol)
                    continue;
                SnapToEndpoint (ref x, line, arc, tol);
                AddBoth (line, arc, x, tol);
                }
            }

        /// <summary>
        /// Intersects the two arcs' circles and keeps only points both arcs can localise, via
        /// AddBoth. Example: centres (0,0) and (1,0), both of radius 1, give d 1, a 0.5 and h 0.75,
        /// so the points are (0.5, ±0.866).
        /// </summary>
        private static void ArcArc (Seg p, Seg q, double tol)
            {
            var dVec = q.C - p.C;
            double d = dVec.Length;
            if (d <= tol)
                {
                // Coincident centres: circles coincide (or nearly), the classic split points are the
                // other arc's endpoints that sit on ours.
                if (Math.Abs (p.R - q.R) <= tol)
                    {
                    foreach (var v in new[] { q.S, q.E })
                        p.AddSplit (v, tol);
                    foreach (var v in new[] { p.S, p.E })
                        q.AddSplit (v, tol);
                    }
                return;
                }
            // Circles farther apart than their radii allow, or one inside the other, each beyond
            // tol, share no point.
            if (d > p.R + q.R + tol || d < Math.Abs (p.R - q.R) - tol)
                return;
            // Radical-line decomposition: 0/1/2 transversal points; the tangent case is 1 point and
            // falls out as a single grazing point.
            double a = (p.R * p.R - q.R * q.R + d * d) / (2 * d);
            double h = p.R * p.R - a * a;
            var u = dVec / d;
            var mid = p.C + u * a;
            var pts = new List<Vec2> ();
            // h ≤ tol² also covers the small negative h that the tol bands above let through; it
            // counts as tangency.
            if (h <= tol * tol)
                pts.Add (mid);
            else
                {
                double hh = Math.Sqrt (h);
                pts.Add (mid + u.PerpLeft () * hh);
                pts.Add (mid - u.PerpLeft () * hh);
                }
            foreach (var x0 in pts)
                {
                var x = x0;
                SnapToEndpoint (ref x, p, q, tol);
                AddBoth (p, q, x, tol);
                }
            }

        /// <summary>
        /// Y-binned index of loop segments answering raw odd-even containment with a rightward ray.
        /// </summary>
        private sealed class RayIndex
            {
            /// <summary>
            /// All segments of all loops, flattened into one set; parity is taken over the whole
            /// set, so nested loops act as holes.
            /// </summary>
            private readonly LoopSegment[] _segs;
            /// <summary>
            /// Padded maximum x of each segment. A segment lying wholly left of the query point
            /// cannot cross a rightward ray.
            /// </summary>
            private readonly double[] _maxX;
            /// <summary>
            /// For each y bin, the indices of the segments whose padded y range overlaps it; one
            /// segment may sit in many bins.
            /// </summary>
            private readonly List<int>[] _bins;
            private readonly double _y0, _y1, _dy;

            /// <summary>
            /// Computes a padded box for each segment and the overall y range, then fills bins of
            /// equal height.
            /// </summary>
            public RayIndex (List<Loop2> loops)
                {
                _segs = System.Linq.Enumerable.ToArray (System.Linq.Enumerable.SelectMany (loops, l => l.Segments ()));
                int m = _segs.Length;
                _maxX = new double[m];
                double[] lo = new double[m], hi = new double[m];
                _y0 = double.MaxValue;
                _y1 = double.MinValue;
                for (int i = 0; i < m; i++)
                    {
                    var s = _segs[i];
                    Vec2 slo, shi;
                    if (!s.IsArc)
                        {
                        slo = new Vec2 (Math.Min (s.Start.X, s.End.X), Math.Min (s.Start.Y, s.End.Y));
                        shi = new Vec2 (Math.Max (s.Start.X, s.End.X), Math.Max (s.Start.Y, s.End.Y));
                        }
                    else
                        {
                        // An arc reaches past its endpoints wherever its circle bulges out. A box that
                        // ignored it would let the y bins skip a segment a right ray still crosses and
                        // flip a genuine containment to false. The loop bbox carries the exact arc extremes.
                        var bb = new Loop2 (new[] { new LoopVertex (s.Start, s.Bulge), new LoopVertex (s.End, 0.0) }).BoundingBox ();
                        slo = bb.Min;
                        shi = bb.Max;
                        }
                    // The slack grows with coordinate magnitude so rounding cannot push a crossing
                    // segment out of its bin. Example: y from 100 to 101 with max x 50 gives about
                    // 2.52e-7.
                    double slack = 1e-9 * (1.0 + Math.Abs (slo.Y) + Math.Abs (shi.Y) + Math.Abs (shi.X));
                    lo[i] = slo.Y - slack;
                    hi[i] = shi.Y + slack;
                    _maxX[i] = shi.X + slack;
                    _y0 = Math.Min (_y0, lo[i]);
                    _y1 = Math.Max (_y1, hi[i]);
                    }
                // About 4·√m bins, capped at 1024. For example, 100 segments give 40 bins, and
                // 70000 give 1024 (264 × 4 = 1056, capped).
                int bins = m == 0 ? 1 : Math.Max (1, Math.Min (1024, (int)Math.Sqrt (m) * 4));
                // A flat or empty range falls back to unit bin height, so Bin never divides by
                // zero.
                _dy = m == 0 || !(_y1 > _y0) ? 1.0 : (_y1 - _y0) / bins;
                _bins = new List<int>[bins];
                for (int i = 0; i < bins; i++)
                    _bins[i] = new List<int> ();
                for (int i = 0; i < m; i++)
                    for (int y = Bin (lo[i]), ye = Bin (hi[i]); y <= ye; y++)
                        _bins[y].Add (i);
                }

            /// <summary>
            /// Clamps to a valid bin, so values at or just past the ends of the range map to the
            /// first or last bin.
            /// </summary>
            private int Bin (double y) => Math.Max (0, Math.Min (_bins.Length - 1, (int)Math.Floor ((y - _y0) / _dy)));

            /// <summary>
            /// Points outside the overall y range are reported outside without a scan. Otherwise
            /// only the bin holding p.Y is scanned, since every segment whose padded range spans
            /// p.Y is registered in it.
            /// </summary>
            public bool Contains (Vec2 p)
                {
                if (_segs.Length == 0 || p.Y < _y0 || p.Y > _y1)
                    return false;
                bool inside = false;
                foreach (int i in _bins[Bin (p.Y)])
                    if (_maxX[i] >= p.X && CrossesRay (_segs[i], p))
                        inside = !inside;
                return inside;
                }

            /// <summary>
            /// Tests every segment; used when BruteForce is set.
            /// </summary>
            public bool ContainsBrute (Vec2 p)
                {
                bool inside = false;
                foreach (var s in _segs)
                    if (CrossesRay (s, p))
                        inside = !inside;
                return inside;
                }
            }

        /// <summary>
        /// Returns whether a rightward ray from p crosses s an odd number of times. Arcs are cut at
        /// the parameters where their angle reaches ±π/2, the circle's top and bottom, giving
        /// pieces that are monotone in y. Each piece that straddles p.Y adds one crossing if p lies
        /// left of the circle's x at that height on the piece's side of the centre.
        /// </summary>
        private static bool CrossesRay (LoopSegment s, Vec2 p)
            {
            if (!s.IsArc)
                return CrossesLine (s.Start, s.End, p);
            var c = s.Center;
            double r = s.Radius;
            double sweep = s.SweepAngle;
            double a0 = Math.Atan2 (s.Start.Y - c.Y, s.Start.X - c.X);
            // Rightward ray: only arc points with y == p.Y and x > p.X cross it.
            var ts = new List<double> { 0.0 };
            foreach (double side in new[] { Math.PI / 2, -Math.PI / 2 })
                for (int k = -2; k <= 2; k++)
                    {
                    // Split the arc at its vertical extremes so every piece is monotone in y.
                    double par = (side + 2 * Math.PI * k - a0) / sweep;
                    // Parameters within 1e-12 of either end are skipped, since both ends are
                    // already in ts.
                    if (par > 1e-12 && par < 1 - 1e-12)
                        ts.Add (par);
                    }
            ts.Add (1.0);
            ts = System.Linq.Enumerable.ToList (System.Linq.Enumerable.OrderBy (System.Linq.Enumerable.Distinct (ts), x => x));
            bool inside = false;
            for (int k = 0; k + 1 < ts.Count; k++)
                {
                double t0 = ts[k], t1 = ts[k + 1];
                if (t1 - t0 <= 1e-15) continue;
                var lo = c + new Vec2 (Math.Cos (a0 + sweep * t0), Math.Sin (a0 + sweep * t0)) * r;
                var hi = c + new Vec2 (Math.Cos (a0 + sweep * t1), Math.Sin (a0 + sweep * t1)) * r;
                // The first and last pieces use the exact stored endpoints, so the straddle test
                // sees the same vertex coordinates as the neighbouring segments' tests.
                if (k == 0) lo = s.Start;
                if (k + 2 == ts.Count) hi = s.End;
                // Uses the same half-open rule as CrossesLine: a piece counts only if exactly one
                // of its ends is strictly above p.Y.
                if ((lo.Y > p.Y) == (hi.Y > p.Y))
                    continue;
                double tm = (t0 + t1) / 2;
                double xm = c.X + Math.Cos (a0 + sweep * tm) * r;
                double dy = p.Y - c.Y;
                double w = Math.Sqrt (Math.Max (0.0, r * r - dy * dy));
                // The piece's x at its middle shows which half of the circle it lies on, and so
                // whether the right or the left root of the chord at p.Y applies.
                double xA = xm >= c.X ? c.X + w : c.X - w;
                if (p.X < xA)
                    inside = !inside;
                }
            return inside;
            }

        /// <summary>
        /// Uses a half-open straddle test: an endpoint exactly at p.Y counts as below, and
        /// horizontal edges never cross. A ray through a vertex is counted once where the boundary
        /// passes through it, and an even number of times where it only touches. Example: a (0,0),
        /// b (2,2), p (0.5,1) give x = 1, and 0.5 &lt; 1 returns true.
        /// </summary>
        private static bool CrossesLine (Vec2 a, Vec2 b, Vec2 p)
            {
            if ((a.Y > p.Y) == (b.Y > p.Y))
                return false;
            double x = (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X;
            return p.X < x;
            }

        internal static Vec2 MidPoint (LoopSegment s) => s.PointAt (0.5); // exact arc mid, no float atan2/Norm

        /// <summary>
        /// Unit travel direction at the middle of s; PerpLeft of it aims the side probes.
        /// </summary>
        internal static Vec2 MidTangent (LoopSegment s)
            {
            if (!s.IsArc)
                return (s.End - s.Start).Unit ();
            var r = s.PointAt (0.5) - s.Center;
            // CCW sweep: travel direction is r rotated +90; CW is -90. Unit-normalise so the probe
            // offset is <= 50*tol at a mid-arc piece too (r has length R between split points).
            var tangent = s.SweepAngle > 0 ? r.PerpLeft () : r.PerpRight ();
            return tangent.Unit ();
            }

        /// <summary>
        /// Cleans the loops with indices starting at 0 and discards the indices.
        /// </summary>
        private static List<Loop2> Clean (IEnumerable<Loop2> loops, double tol) => System.Linq.Enumerable.ToList (System.Linq.Enumerable.Select (CleanIndexed (System.Linq.Enumerable.ToList (loops), tol, 0), t => t.L));

        /// <summary>
        /// Degenerate-validity policy: a loop with fewer than 2 kept vertices or with
        /// area <= tol*tol is dropped as a whole.
        /// </summary>
        private static List<(Loop2 L, int Orig)> CleanIndexed (List<Loop2> loops, double tol, int offset)
            {
            var cleaned = new List<(Loop2, int)> ();
            // Orig is offset + i, the loop's position in the input list, so null or dropped loops
            // leave gaps instead of shifting later indices. Example: with offset 3, the second
            // loop gets 4.
            for (int i = 0; i < loops.Count; i++)
                {
                var loop = loops[i];
                if (loop == null)
                    continue;
                var kept = new List<LoopVertex> ();
                int n = loop.Count;
                for (int k = 0; k < n; k++)
                    {
                    var v = loop.Vertices[k];
                    var nv = loop.Vertices[(k + 1) % n];
                    // Of consecutive vertices within tol of each other, all but the last are
                    // dropped. A NaN distance also fails the > test and drops the vertex.
                    if (!(Vec2.Distance (v.Point, nv.Point) > tol))
                        continue; // a zero-length non-line segment would feed atan2(0,0)/Norm(NaN) downstream
                    kept.Add (v);
                    }
                // The area test uses the same !(x > y) form, so a NaN area also discards the loop.
                if (kept.Count < 2 || !(Math.Abs (new Loop2 (kept).SignedArea ()) > tol * tol))
                    continue;
                cleaned.Add ((new Loop2 (kept), offset + i));
                }
            return cleaned;
            }

        /// <summary>
        /// Immutable piece of a split segment. It carries the source tag, operand and loop index
        /// through classification, dedupe and chaining.
        /// </summary>
        private readonly struct Piece
            {
            public Piece (Vec2 s, Vec2 e, double bulge, string tag, int owner, int loop)
                {
                S = s;
                E = e;
                Bulge = bulge;
                Tag = tag;
                Owner = owner;
                Loop = loop;
                }

            public Vec2 S { get; }

            public Vec2 E { get; }

            public double Bulge { get; }

            public string Tag { get; }

            public int Owner { get; }

            public int Loop { get; }

            /// <summary>
            /// Rebuilt on each access rather than stored.
            /// </summary>
            public LoopSegment Segment => new LoopSegment (S, E, Bulge, Tag);

            /// <summary>
            /// Swapping the ends and negating the bulge traverses the same line or arc in the
            /// opposite direction.
            /// </summary>
            public Piece Reversed () => new Piece (E, S, -Bulge, Tag, Owner, Loop);
            }

        /// <summary>
        /// Axis-aligned box of a Seg, padded by 2·tol on every side so segments within tol of each
        /// other still reach the exact intersection tests. Arcs use the two-vertex loop box, which
        /// includes their bulge.
        /// </summary>
        private static (Vec2 lo, Vec2 hi) Box (Seg s, double tol)
            {
            Vec2 lo, hi;
            if (!s.IsArc)
                {
                lo = new Vec2 (Math.Min (s.S.X, s.E.X), Math.Min (s.S.Y, s.E.Y));
                hi = new Vec2 (Math.Max (s.S.X, s.E.X), Math.Max (s.S.Y, s.E.Y));
                }
            else
                {
                var bb = new Loop2 (new[] { new LoopVertex (s.S, s.Bulge), new LoopVertex (s.E, 0.0) }).BoundingBox ();
                lo = bb.Min;
                hi = bb.Max;
                }
            var pad = new Vec2 (tol * 2, tol * 2);
            return (lo - pad, hi + pad);
            }

        /// <summary>
        /// Closed-interval test, so boxes that merely touch count as overlapping.
        /// </summary>
        private static bool Overlaps ((Vec2 lo, Vec2 hi) a, (Vec2 lo, Vec2 hi) b) => a.lo.X <= b.hi.X && b.lo.X <= a.hi.X && a.lo.Y <= b.hi.Y && b.lo.Y <= a.hi.Y;

        /// <summary>
        /// Cuts s at its recorded splits in parameter order. A split within tol of the previous
        /// kept point is dropped, as is a last split within tol of E, so consecutive cut points are
        /// more than tol apart. Arc pieces get bulge tan(Δangle/4); for example, a quarter arc
        /// split at t 0.5 gives two pieces of bulge tan(π/16) ≈ 0.199.
        /// </summary>
        private static void Split (Seg s, double tol, List<Piece> output)
            {
            var splits = System.Linq.Enumerable.ToList (System.Linq.Enumerable.OrderBy (s.Splits, x => x.t));
            var unique = new List<(double t, Vec2 p)> { (0.0, s.S) };
            foreach (var (t, p) in splits)
                if (Vec2.Distance (p, unique[unique.Count - 1].p) > tol)
                    unique.Add ((t, p));
            // The Count > 1 check keeps the start point even when it lies within tol of E.
            if (Vec2.Distance (unique[unique.Count - 1].p, s.E) <= tol && unique.Count > 1)
                unique.RemoveAt (unique.Count - 1);
            unique.Add ((1.0, s.E));
            for (int i = 0; i + 1 < unique.Count; i++)
                {
                double g = s.IsArc ? Math.Tan (s.Sweep * (unique[i + 1].t - unique[i].t) / 4.0) : 0.0;
                output.Add (new Piece (unique[i].p, unique[i + 1].p, g, s.Tag, s.Owner, s.Loop));
                }
            }

        /// <summary>
        /// Removes pieces that repeat another piece in the same direction: starts and ends within
        /// tol, bulges within 1e-7. Reversed copies are not matched. Coincident boundary stretches
        /// of both operands can both pass the side test, and only one copy should reach Chain.
        /// </summary>
        private static List<Piece> Dedupe (List<Piece> pieces, double tol)
            {
            var removed = new bool[pieces.Count];
            var grid = new PointGrid (tol);
            for (int i = 0; i < pieces.Count; i++)
                grid.Add (pieces[i].S, i);
            for (int i = 0; i < pieces.Count; i++)
                {
                if (removed[i]) continue;
                var cands = BruteForce ? System.Linq.Enumerable.Range (i + 1, pieces.Count - i - 1) : System.Linq.Enumerable.Where (grid.Near (pieces[i].S), j => j > i);
                foreach (int j in cands)
                    {
                    if (removed[j]) continue;
                    var a = pieces[i];
                    var b = pieces[j];
                    if (!a.S.EpsilonEquals (b.S, tol) || !a.E.EpsilonEquals (b.E, tol) || Math.Abs (a.Bulge - b.Bulge) > 1e-7)
                        continue;
                    // The lower owner wins; on a tie the earlier piece is kept.
                    if (b.Owner < a.Owner)
                        {
                        removed[i] = true;
                        // Once i is removed it stops comparing; the surviving j meets any
                        // remaining duplicates when its own turn comes.
                        break;
                        }
                    removed[j] = true;
                    }
                }
            return System.Linq.Enumerable.ToList (System.Linq.Enumerable.Where (pieces, (p, i) => !removed[i]));
            }

        /// <summary>
        /// Uniform hash grid of points with cells 4·max(tol, 1e-12) wide. Any point within tol of a
        /// query lies in the query's cell or one of its 8 neighbours, which Near returns.
        /// </summary>
        private sealed class PointGrid
            {
            private readonly double _cell;
            private readonly Dictionary<(long, long), List<int>> _cells = new Dictionary<(long, long), List<int>> ();

            public PointGrid (double tol)
                {
                _cell = Math.Max (tol, 1e-12) * 4.0;
                }

            private (long, long) Key (Vec2 p) => (Cell (p.X), Cell (p.Y));

            private long Cell (double v)
                {
                double c = Math.Floor (v / _cell);
                // Cell indices are clamped to ±long.MaxValue/2 beyond 1e15, which keeps both the
                // cast and the ±1 neighbour arithmetic from overflowing.
                if (c > 1e15)
                    return long.MaxValue / 2;
                if (c < -1e15)
                    return long.MinValue / 2;
                return (long)c;
                }

            public void Add (Vec2 p, int index)
                {
                var key = Key (p);
                if (!_cells.TryGetValue (key, out var list))
                    _cells[key] = list = new List<int> ();
                list.Add (index);
                }

            /// <summary>
            /// Returns the indices in the 3×3 block of cells around p. These can include points
            /// farther than tol away, so callers still test the distance.
            /// </summary>
            public List<int> Near (Vec2 p)
                {
                var (kx, ky) = Key (p);
                var result = new List<int> ();
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        if (_cells.TryGetValue ((kx + dx, ky + dy), out var list))
                            result.AddRange (list);
                // Sorting restores ascending index order, matching the brute-force ranges so that
                // ties resolve the same way in both modes.
                result.Sort ();
                return result;
                }
            }

        }
    }
