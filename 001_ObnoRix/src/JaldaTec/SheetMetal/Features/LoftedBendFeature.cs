/*
 * Builds the whole sheet-metal part from two profiles of matching points. Each strip between
 * consecutive point pairs becomes one or two planar facets. Consecutive facets within
 * MergeAngleDeg are unioned, and every remaining facet becomes a panel outlined in its own local
 * frame. For each pair of neighbouring panels, Apply finds their shared 3D edge and computes the
 * bend angle and the inside or outside setback. It pulls both panel edges back by that setback and
 * then records a Bend whose axes lie on the shortened edges. Panels are found again only through
 * PanelId, so the index k must match the merged facet order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Kernel.Bending;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features
{
    /// <summary>
    /// "Lofted Bend": dựng chi tiết tấm từ hai profile (Profile1[i]↔Profile2[i]).
    /// Mỗi dải giữa hai cặp điểm liền nhau thành mặt phẳng (tứ giác nếu đồng
    /// phẳng, nếu không thì hai tam giác). Mặt liền kề đồng phẳng được gộp; các
    /// mặt kề nhau được nối bằng một bend.
    /// </summary>
    [DataContract(Name = "LoftedBend", Namespace = "jaldatec")]
    public sealed class LoftedBendFeature : SmFeature
    {
        public override string TypeName => "LoftedBend";
        [DataMember(Order = 10)] public List<Vec3> Profile1 { get; set; } = new();
        [DataMember(Order = 11)] public List<Vec3> Profile2 { get; set; } = new();
        /// <summary>Null = bán kính trong mặc định của chi tiết.</summary>
        [DataMember(Order = 12)] public double? Radius { get; set; }
        /// <summary>Đảo pháp tuyến của mọi mặt.</summary>
        [DataMember(Order = 13)] public bool FlipThickness { get; set; } = false;
        /// <summary>
        /// This is the largest distance, in model units, of the fourth strip corner from the plane
        /// of the other three at which the strip stays one quad instead of two triangles.
        /// </summary>
        [DataMember(Order = 14)] public double PlanarTolerance { get; set; } = 1e-2;
        /// <summary>
        /// Neighbouring facets whose unit normals differ by less than this many degrees become one
        /// panel.
        /// </summary>
        [DataMember(Order = 15)] public double MergeAngleDeg { get; set; } = 0.05;
        public string PanelId(int k) => Id + ".P" + k;

        public override void Apply(RegenContext ctx)
        {
            if (ctx.State.Panels.Count > 0) throw Error("SM-E101", "Lofted Bend phải là feature đầu tiên của chi tiết.");
            int n = Profile1.Count;
            if (n < 2 || Profile2.Count != n)
                throw Error("SM-E290", "Hai profile cần cùng số điểm (≥ 2) — chia lại profile.");
            double t = ctx.Thickness;
            double r = Radius ?? ctx.Part.Settings.DefaultInnerRadius;
            // The floor keeps the distance tests meaningful even when the context tolerance is
            // zero or negative.
            double tol = Math.Max(1e-6, ctx.Tol);

            // 1 ─ mặt của từng dải i: tam giác khi một biên suy biến thành điểm,
            // tứ giác khi đồng phẳng, hai tam giác khi không phẳng.
            var facets = new List<Facet>();
            for (int i = 0; i < n - 1; i++)
            {
                var a0 = Profile1[i]; var a1 = Profile1[i + 1];
                var b0 = Profile2[i]; var b1 = Profile2[i + 1];
                // A side shorter than tol is treated as collapsed to a point, as at a cone apex.
                // If both sides collapse, the strip has no area.
                bool decA = Vec3.Distance(a0, a1) < tol, decB = Vec3.Distance(b0, b1) < tol;
                if (decA && decB) throw Error("SM-E290", "Dải " + i + " suy biến.");
                if (decA) { Add(facets, new[] { a0, b1, b0 }); continue; }
                if (decB) { Add(facets, new[] { a0, a1, b0 }); continue; }
                var nrm = Vec3.Cross(a1 - a0, b0 - a0);
                // flat is the distance of b1 from the plane through a0, a1 and b0. If those three
                // are collinear, MaxValue forces the split into triangles, which Add checks again.
                double flat = nrm.Length < 1e-12 ? double.MaxValue
                    : Math.Abs(Vec3.Dot(b1 - a0, nrm.Unit()));
                if (flat <= PlanarTolerance) Add(facets, new[] { a0, a1, b1, b0 });
                else { Add(facets, new[] { a0, a1, b1 }); Add(facets, new[] { a0, b1, b0 }); }
            }
            // Only normals are negated; vertex order stays as built, so later steps must take
            // orientation from N, not from the winding.
            if (FlipThickness) foreach (var f in facets) f.N = -f.N;

            // 2 ─ gộp mặt liền kề đồng phẳng
            var merged = new List<Facet> { facets[0] };
            for (int i = 1; i < facets.Count; i++)
            {
                var pv = merged[merged.Count - 1]; var cf = facets[i];
                double ang = Math.Acos(Math.Max(-1, Math.Min(1, Vec3.Dot(pv.N, cf.N)))) * 180 / Math.PI;
                if (ang < MergeAngleDeg) pv.Poly = MergePolys(pv.Poly, cf.Poly, pv.N, tol);
                else merged.Add(cf);
            }

            // 3 ─ khung và outline phẳng của từng mặt
            var frames = new List<Frame3>();
            for (int k = 0; k < merged.Count; k++)
            {
                var poly = merged[k].Poly;
                Vec3 ex = Vec3.Zero;
                // The loop takes the first polygon edge that is not near zero length as the
                // frame's x direction.
                for (int s = 0; s < poly.Count && ex.Length < 1e-9; s++) ex = poly[(s + 1) % poly.Count] - poly[s];
                var nr = merged[k].N;
                // Removing the normal component keeps ex in the facet plane even for quads that
                // are only planar within PlanarTolerance. With y = N × ex, local Z runs along the
                // normal and is dropped.
                ex = (ex - nr * Vec3.Dot(ex, nr)).Unit();
                var f = new Frame3(poly[0], ex, Vec3.Cross(nr, ex));
                frames.Add(f);
                var loop = new Loop2(poly.Select((p, j) =>
                {
                    var l = f.ToLocal(p);
                    return new LoopVertex(new Vec2(l.X, l.Y), 0, Id + ":f" + k + ":e" + j);
                }));
                if (loop.Area < tol) throw Error("SM-E290", "Mặt " + k + " có diện tích bằng 0.");
                ctx.State.Panels.Add(new Panel(PanelId(k), loop, Id));
            }
            ctx.SetRoot(PanelId(0), frames[0]);   // gốc = mặt đầu tiên

            var plan = new List<(int i, Vec3 s0, Vec3 s1, double ang, bool inside, double sb)>();
            for (int i = 0; i + 1 < merged.Count; i++)
            {
                // Panel i and panel i+1 must share exactly two vertices within tol. A merged
                // polygon that touches its neighbour at only one point, or at more than two, is
                // rejected.
                var shared = merged[i].Poly.Where(p => merged[i + 1].Poly.Any(q => Vec3.Distance(p, q) < tol)).ToList();
                if (shared.Count != 2) throw Error("SM-E290", "Mặt " + i + " và " + (i + 1) + " không chung một cạnh.");
                double ang = Math.Acos(Math.Max(-1, Math.Min(1, Vec3.Dot(merged[i].N, merged[i + 1].N)))) * 180 / Math.PI;
                if (ang > 179.999) throw Error("SM-E290", "Góc gập giữa mặt " + i + " và " + (i + 1) + " ≥ 180°.");
                // The bend counts as inside (Up) when the next panel's centroid lies on the normal
                // side of panel i. For example, with normal +Z and the next panel rising above the
                // shared edge, the result is Up.
                bool inside = Vec3.Dot(Centroid(merged[i + 1].Poly) - shared[0], merged[i].N) > 0;
                double sb = inside ? BendMathFacade.InsideSetback(ang, r)
                                   : BendMathFacade.OutsideSetback(ang, r, t);
                plan.Add((i, shared[0], shared[1], ang, inside, sb));
            }
            // Every setback is applied before any bend is measured. A later Shift on a
            // neighbouring edge rewrites shared vertices, so axis extents must come from the final
            // outlines.
            foreach (var p in plan)
            {
                Shift(ctx, ctx.State.FindPanel(PanelId(p.i)), frames[p.i], p.s0, p.s1, p.sb, tol);
                Shift(ctx, ctx.State.FindPanel(PanelId(p.i + 1)), frames[p.i + 1], p.s0, p.s1, p.sb, tol);
            }
            foreach (var p in plan)
            {
                var pa = ctx.State.FindPanel(PanelId(p.i)); var pb = ctx.State.FindPanel(PanelId(p.i + 1));
                var fa = frames[p.i]; var fb = frames[p.i + 1];
                var ta = Tangent(pa, fa, p.s0, p.s1, p.sb);
                var tb = Tangent(pb, fb, p.s0, p.s1, p.sb);
                // axis runs along the bend edge in panel A's frame. via carries it into 3D, and
                // inA expresses it in panel B's frame. The check below requires B's inward
                // perpendicular to agree with it to within about 2.6°.
                var axis = ta.perp.PerpRight();
                var via = fa.VectorAt(axis);
                var inA = new Vec2(Vec3.Dot(via, fb.XAxis), Vec3.Dot(via, fb.YAxis)).Unit();
                if (Vec2.Dot(inA.PerpRight(), tb.perp) < 0.999)
                    throw Error("SM-E291", "Hướng hai mặt tại bend " + p.i + " không nhất quán (profile tự cắt?).");
                // Each tangent segment's end points are projected onto the axis relative to its
                // tangent point. The bend axes on both panels then span the union [glo, renvabex]
                // of the two intervals.
                double loA = Vec2.Dot(ta.seg.Start - ta.p, axis), hiA = Vec2.Dot(ta.seg.End - ta.p, axis);
                double loB = Vec2.Dot(tb.seg.Start - tb.p, inA), hiB = Vec2.Dot(tb.seg.End - tb.p, inA);
                double lo = Math.Min(loA, hiA), hi = Math.Max(loA, hiA);
                double qlo = Math.Min(loB, hiB), qhi = Math.Max(loB, hiB);
                double glo = Math.Min(lo, qlo), renvabex = Math.Max(hi, qhi);
                var b = new Bend
                {
                    Id = Id + ".B" + p.i, CreatedBy = Id,
                    PanelA = pa.Id, PanelB = pb.Id,
                    AxisAStart = ta.p + axis * glo, AxisAEnd = ta.p + axis * renvabex,
                    AxisBStart = tb.p + inA * glo, AxisBEnd = tb.p + inA * renvabex,
                    AngleDeg = p.ang, InnerRadius = r,
                    Direction = p.inside ? BendDirection.Up : BendDirection.Down
                };
                // If panel A spans 0–100 along the axis and panel B spans 0–80, a strip quad is
                // built in A's frame. It joins A's span on the tangent line to B's span shifted
                // outward by the allowance.
                if (Math.Abs(lo - qlo) > tol || Math.Abs(hi - qhi) > tol)   // hai cạnh tiếp tuyến lệch nhau → vùng dải riêng
                {
                    double allh = BendSplitter.Allowance(ctx, p.ang, r, null);
                    var nout = -ta.perp;
                    b.StripRegion = new List<Loop2>
                    {
                        Loop2.Polygon(new[] { ta.p + axis * lo, ta.p + axis * hi,
                            ta.p + axis * qhi + nout * allh, ta.p + axis * qlo + nout * allh }).Oriented(true)
                    };
                }
                ctx.State.Bends.Add(b);
                ctx.MarkEdgeUsed(ta.seg.Tag); ctx.MarkEdgeUsed(tb.seg.Tag);
            }
        }

        private sealed class Facet { public List<Vec3> Poly = new(); public Vec3 N; }
        private static void Add(List<Facet> list, Vec3[] poly)
        {
            // The normal comes from the first edge and the closing edge at poly[0]. Three
            // collinear points there make it zero and throw.
            var n = Vec3.Cross(poly[1] - poly[0], poly[poly.Length - 1] - poly[0]);
            if (n.Length < 1e-12) throw new SmFeatureException("SM-E290", "Mặt suy biến (ba điểm thẳng hàng).");
            list.Add(new Facet { Poly = poly.ToList(), N = n.Unit() });
        }
        /// <summary>
        /// This is the plain vertex average, not an area centroid.
        /// </summary>
        private static Vec3 Centroid(List<Vec3> p) => p.Aggregate(Vec3.Zero, (s, q) => s + q) / p.Count;
        private static List<Vec3> MergePolys(List<Vec3> a, List<Vec3> b, Vec3 n, double tol)
        {
            // Both polygons are projected into a frame on the plane of a, so any out-of-plane
            // offset of b is dropped. The union must give one outer loop and no holes. The result
            // is passed through LoopTools.Merge and mapped back to 3D.
            var f = new Frame3(a[0], (a[1] - a[0]).Unit(), Vec3.Cross(n, (a[1] - a[0]).Unit()));
            Loop2 p2(List<Vec3> poly) => Loop2.Polygon(poly.Select(q => { var l = f.ToLocal(q); return new Vec2(l.X, l.Y); }).ToArray()).Oriented(true);
            // hai mặt kề chung một cạnh nên phép hợp phải cho đúng một vùng
            var u = JaldaTec.Kernel.Geometry.RegionBoolean.Union(new[] { p2(a) }, new[] { p2(b) }, tol);
            if (u.Outer.Count != 1 || u.Holes.Count > 0) throw new SmFeatureException("SM-E290", "Không gộp được hai mặt đồng phẳng.");
            var m = LoopTools.Merge(u.Outer[0], tol);
            return m.Vertices.Select(v => f.PointAt(v.Point)).ToList();
        }
        /// <summary>
        /// Chỉ số cạnh outline trùng (s0,s1), cùng hoặc ngược chiều; nếu không có
        /// thì lấy cạnh song song gần đường (s0,s1) nhất.
        /// </summary>
        private static int EdgeIndex(Panel p, Frame3 f, Vec3 s0, Vec3 s1, double tol)
        {
            // The first pass looks for an outline edge whose end points match s0 and s1 to within
            // 1e-6, in either direction.
            var a = f.ToLocal(s0); var b = f.ToLocal(s1);
            var p0 = new Vec2(a.X, a.Y); var p1 = new Vec2(b.X, b.Y);
            for (int i = 0; i < p.Outline.Count; i++)
            {
                var s = p.Outline.Segment(i);
                if ((s.Start.EpsilonEquals(p0, 1e-6) && s.End.EpsilonEquals(p1, 1e-6)) ||
                    (s.Start.EpsilonEquals(p1, 1e-6) && s.End.EpsilonEquals(p0, 1e-6))) return i;
            }
            // The fallback serves edges whose end points no longer match, for example after an
            // earlier Shift changed this panel's vertices. It picks the parallel edge nearest to
            // the line through s0 and s1.
            var u = (p1 - p0).Unit();
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < p.Outline.Count; i++)
            {
                var s = p.Outline.Segment(i);
                if (Math.Abs(Math.Abs(Vec2.Dot((s.End - s.Start).Unit(), u)) - 1) > 1e-9) continue;
                // The cross product with the unit direction gives the perpendicular distance of
                // the segment start from that line.
                double dist = Math.Abs(Vec2.Cross(u, s.Start - p0));
                if (dist < bestDist) { bestDist = dist; best = i; }
            }
            if (best < 0) throw new SmFeatureException("SM-E290", "Không tìm thấy cạnh chung trên " + p.Id + ".");
            return best;
        }
        private static void Shift(RegenContext ctx, Panel p, Frame3 f, Vec3 s0, Vec3 s1, double sb, double tol)
        {
            // PerpLeft of the edge direction points into the panel for a counter-clockwise
            // outline, so the edge moves inward by sb. The checks reject an edge that flips,
            // shrinks below tolerance, or leaves a loop that is empty or clockwise. The panel's
            // outline is replaced only after every check passes.
            int i = EdgeIndex(p, f, s0, s1, tol);
            var s = p.Outline.Segment(i);
            var u = (s.End - s.Start).Unit();
            var nin = u.PerpLeft();
            var (c, d) = EdgeFlangeFeature.OffsetEdge(p.Outline, i, nin * sb, ctx.Tol);
            if (Vec2.Dot(d - c, s.End - s.Start) <= 0 || Vec2.Distance(c, d) < ctx.Tol)
                throw new SmFeatureException("SM-E292", "Mặt " + p.Id + " quá hẹp cho bán kính uốn (cạnh lùi suy biến).");
            var v = new Loop2(p.Outline.Vertices);
            int n = v.Count;
            v.Vertices[i] = v.Vertices[i].WithPoint(c);
            v.Vertices[(i + 1) % n] = v.Vertices[(i + 1) % n].WithPoint(d);
            if (v.Area < ctx.Tol || !v.IsCounterClockwise)
                throw new SmFeatureException("SM-E292", "Mặt " + p.Id + " quá hẹp cho bán kính uốn.");
            p.Outline = v;
        }
        /// <summary>
        /// Tangent rebuilds the shifted edge line without an edge index. The perpendicular is
        /// turned toward the centre of the outline's bounding box, and the point s + perp·sb is
        /// placed on the shifted line. It returns the longest straight outline segment lying on
        /// that line to within 1e-6; if none exists, First throws.
        /// </summary>
        private static (Vec2 p, Vec2 perp, LoopSegment seg) Tangent(Panel p, Frame3 f, Vec3 s0, Vec3 s1, double sb)
        {
            var a = f.ToLocal(s0); var b = f.ToLocal(s1);
            var s = new Vec2(a.X, a.Y); var e = new Vec2(b.X, b.Y);
            var u = (e - s).Unit();
            var (mn, mx) = p.Outline.BoundingBox();
            var perp = u.PerpLeft();
            if (Vec2.Dot(((mn + mx) / 2) - s, perp) < 0) perp = -perp;
            var pt = s + perp * sb;
            var seg = p.Outline.Segments().Where(x => !x.IsArc
                && Math.Abs(Vec2.Cross(u, x.Start - pt)) < 1e-6 && Math.Abs(Vec2.Cross(u, x.End - pt)) < 1e-6)
                .OrderByDescending(x => x.Length).First();
            return (pt, perp, seg);
        }
    }
}
