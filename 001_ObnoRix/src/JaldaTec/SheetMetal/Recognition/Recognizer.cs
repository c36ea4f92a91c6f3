/*
 * Recognizes a sheet-metal part from a boundary-representation body. The sheet thickness comes
 * from the nearest anti-parallel face that overlaps the fixed face. Planar faces with an opposite
 * face at that thickness become skin, and qualifying cylinders become bends; a union-find then
 * joins them into the fixed face's connected part. Bends are walked breadth-first from the fixed
 * face to order the panels, and each bend axis is located on both panels' 2D outlines before the
 * outlines are adjusted for rips and sharp bends. The result is packed as an ImportedSheetFeature
 * inside a RecognizeResult that also collects the errors and warnings, and SnapToStock can
 * afterwards swap the measured thickness of a successful result for a stock thickness.
 */
using System.Globalization;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Kernel.Profiles;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Recognition;

/// <summary>Suy cây tôn từ B-rep (flat-pattern assumption).</summary>
// ReSharper disable once InconsistentNaming
public static class Recognizer
{
    /// <summary>
    /// Invariant culture keeps a dot decimal separator in every number written into messages,
    /// whatever the machine locale.
    /// </summary>
    static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

    /// <summary>
    /// Orders a face-index pair so that (5, 2) and (2, 5) become the same key (2, 5). The rip set
    /// and the edge lookup by face pair depend on this.
    /// </summary>
    static (int A, int B) Pair(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>Đưa bề dày đã nhận dạng về bề dày có trong kho vật liệu của hồ sơ sản xuất
    /// (renvabex cả vào Feature); trả về true nếu bề dày đã được đổi.</summary>
    public static bool SnapToStock(RecognizeResult rec, global::ToolCore.SheetMetal.ManufacturingProfileDocument profile, string materialId)
    {
        // Only a successful result with a feature and a positive thickness is snapped. The negated
        // `> 0` test also rejects NaN.
        if (rec is not {Ok: true, Feature: not null} || !(rec.Thickness > 0)) return false;
        // When the profile has no matching stock row for the material, the result is left
        // untouched.
        if (!ProfileStock.TrySnapThickness(profile, materialId, rec.Thickness, out double snapped, out string? rowId))
            return false;
        // The 1e-9 mm window keeps floating-point noise from being reported as a change, so no
        // info message is added and false is returned.
        if (System.Math.Abs(snapped - rec.Thickness) <= 1e-9) return false;                  // đã khớp kho
        // The message is recorded before the values are overwritten, so it can show both the
        // measured and the stock thickness.
        rec.Info("SM-I307", $"Bề dày đo {rec.Thickness.ToString("0.####", Ci)} mm → bề dày kho "
            + $"{snapped.ToString("0.###", Ci)} mm ({rowId})");
        rec.Thickness = snapped;
        // The feature is updated together with the result so that the two report the same
        // thickness.
        rec.Feature!.RecognizedThickness = snapped;
        return true;
    }

    /// <summary>
    /// On a fatal problem this returns early with an error and no Feature. Errors for single faces
    /// or bends are only accumulated, and the feature is still built from whatever was recognized.
    /// </summary>
    public static RecognizeResult Run(RBody body, RecognizeOptions? options = null)
    {
        // Tolerance serves as the distance tolerance in mm throughout and also scales the probe
        // nudges and the match windows below.
        var o = options ?? new RecognizeOptions();
        var tol = o.Tolerance;
        var result = new RecognizeResult();

        // Face Index is overwritten with the list position, because later dictionaries, union-find
        // slots and edge FaceA/FaceB lookups all index body.Faces directly.
        for (int i = 0; i < body.Faces.Count; i++) body.Faces[i].Index = i;      // chuẩn hoá chỉ số
        var planar = body.Faces.Where(f => f.Kind == RFaceKind.Planar).ToList();
        if (planar.Count == 0) { result.Error("SM-E306", "Khối không có mặt phẳng nào."); return result; }
        // A negative or out-of-range FixedFace falls back to the planar face with the largest
        // area, so -1 picks the biggest plane. An in-range index can still name a non-planar face,
        // which the next check rejects.
        var fixedFace = o.FixedFace >= 0 && o.FixedFace < body.Faces.Count
            ? body.Faces[o.FixedFace] : planar.OrderByDescending(f => f.Area).First();
        if (fixedFace.Kind != RFaceKind.Planar)
        { result.Error("SM-E306", "Mặt cố định phải là mặt phẳng."); return result; }

        // Each planar face gets its local frame once. All 2D outlines, overlap probes and axis
        // points below are expressed in these frames.
        var frameOf = planar.ToDictionary(f => f.Index, FaceFrame);
        var outlines = new Dictionary<int, (Loop2 Outer, List<Loop2> Holes)>();
        foreach (var f in planar)
        {
            // A loop flagged Outer is preferred, and otherwise the first loop is used. A face with
            // no loops gets no outline and therefore can never become a panel.
            var outer = f.Loops.FirstOrDefault(l => l.Outer) ?? f.Loops.FirstOrDefault();
            if (outer == null) continue;
            var frame = frameOf[f.Index];
            var o2 = Project(outer, frame).Oriented(true);
            // Every loop other than the chosen outer one is treated as a hole, including any
            // second loop that is flagged Outer.
            var holes = f.Loops.Where(l => !ReferenceEquals(l, outer))
                .Select(l => Project(l, frame).Oriented(false)).ToList();
            outlines[f.Index] = (o2, holes);
        }

        // 1. Bề dày: mặt đối diện song song gần nhất có overlap (cùng vùng).
        double t = o.Thickness;
        // A positive Thickness option skips measurement. Zero, a negative value or NaN makes the
        // code measure against the fixed face.
        if (!(t > 0))
        {
            // Example: on a 2 mm plate, the top skin with an overlapping bottom face 2 mm below
            // yields t = 2.
            var t0 = NearestOpposite(fixedFace, planar, frameOf, outlines, tol);
            if (t0 == null)
            { result.Error("SM-E300", "Không tìm thấy mặt đối diện song song với mặt cố định — không đo được bề dày."); return result; }
            t = t0.Value;
        }
        result.Thickness = t;

        // 2. Skin = mặt phẳng có mặt đối diện ở khoảng cách t; mặt lớn có mặt đối diện ở
        //    khoảng cách khác (dưới 3t) bị báo bề dày không đều.
        var skinPlanes = new HashSet<int>();
        // Maps each skin face to the first opposite face found at distance t. This map later keeps
        // thickness-side pairs out of sharp bends and pairs up rips on both skins.
        var opposite = new Dictionary<int, int>();
        var maxArea = planar.Max(f => f.Area);
        foreach (var f in planar)
        {
            // A face becomes skin when some overlapping anti-parallel face lies at t within tol.
            var g = OppositeAt(f, planar, frameOf, outlines, t, tol);
            if (g != null) { skinPlanes.Add(f.Index); opposite[f.Index] = g.Index; continue; }
            var any = NearestOpposite(f, planar, frameOf, outlines, tol);
            // Only faces with at least 20% of the largest plane's area and a nearer opposite under
            // 3t are reported. This keeps small faces and distant walls from being flagged.
            // Example with t = 2: a large face whose nearest opposite is 3.5 mm away is an error,
            // but at 7 mm it is not.
            if (any != null && f.Area >= 0.2 * maxArea && any.Value < 3 * t)
                result.Error("SM-E300", string.Format(Ci, "Bề dày không đều: mặt #{0} cách mặt đối diện {1:0.###} mm, khác t = {2:0.###} mm.", f.Index, any.Value, t));
        }
        // This is fatal because every later step grows outward from the fixed face's connected
        // component.
        if (!skinPlanes.Contains(fixedFace.Index))
        { result.Error("SM-E300", "Mặt cố định không có mặt đối diện ở khoảng cách t."); return result; }

        // 3. Mặt trụ uốn: có trụ đồng trục lệch bán kính đúng t, hoặc là mặt lồi bán kính t;
        //    và nối trơn với ít nhất một mặt skin.
        var cyl = body.Faces.Where(f => f.Kind == RFaceKind.Cylindrical).ToList();
        var bendCyl = new HashSet<int>();
        foreach (var c in cyl)
        {
            // A partner cylinder on the same axis whose radius differs by t pairs the inner and
            // outer bend surfaces, for example radii 1 and 3 with t = 2.
            var hasJoinCyl = cyl.Any(c2 => c2 != c && Coaxial(c, c2, tol)
                && Math.Abs(Math.Abs(c.Radius - c2.Radius) - t) <= tol);
            // A convex cylinder of radius t counts even without a partner; its inner radius works
            // out to zero below.
            bool joinedR = c.Convex && Math.Abs(c.Radius - t) <= tol;
            // The cylinder must also meet a skin plane through a smooth edge, which excludes
            // cylinders that only meet the sheet at sharp edges.
            bool hasLines = body.Edges.Any(e => e.Smooth && (e.FaceA == c.Index || e.FaceB == c.Index)
                && skinPlanes.Contains(e.Other(c.Index)));
            if ((hasJoinCyl || joinedR) && hasLines) bendCyl.Add(c.Index);
        }
        // Mặt không phẳng/không trụ nối trơn với skin (nón, lofted…): báo lỗi rõ ràng.
        foreach (var face in body.Faces.Where(f => f.Kind == RFaceKind.Other))
            if (body.Edges.Any(e => e.Smooth && (e.FaceA == face.Index || e.FaceB == face.Index)
                && skinPlanes.Contains(e.Other(face.Index))))
                result.Error("SM-E302", $"Mặt #{face.Index} không phải mặt phẳng/trụ (nón, lofted…) — chưa hỗ trợ nhận dạng.");

        // RIP: người dùng chỉ định cạnh sắc giữa hai mặt tấm ⇒ hai mặt không còn nối qua cạnh đó.
        var clearedPairs = new HashSet<(int, int)>();
        // A null RipEdges list means no rips.
        foreach (var ri in o.RipEdges ?? [])
        {
            // An invalid index becomes null and is reported by the warning below instead of
            // throwing.
            var re = ri >= 0 && ri < body.Edges.Count ? body.Edges[ri] : null;
            // A rip must be a sharp edge with skin faces on both sides; anything else is warned
            // about and skipped.
            if (re == null || re.Smooth || !skinPlanes.Contains(re.FaceA) || !skinPlanes.Contains(re.FaceB))
            { result.Warn("SM-W311", $"Cạnh rip #{ri} không phải đường nối sắc giữa hai mặt tấm — bỏ qua."); continue; }
            // The pair is stored ordered, so the edge loop below finds it whatever order the edge
            // lists the two faces in.
            clearedPairs.Add(Pair(re.FaceA, re.FaceB));                      // RIP nhập tay luôn thắng
            if (opposite.TryGetValue(re.FaceA, out var oa) && opposite.TryGetValue(re.FaceB, out var ob))
                clearedPairs.Add(Pair(oa, ob));                              // bề dày đồng nhất ⇒ cặp mặt đối diện cùng cắt
        }

        // 4. Bộ phận tôn = thành phần liên thông qua cạnh trơn (mặt trụ uốn) và qua cạnh sắc giữa
        //    hai mặt tấm không song song, không đối diện nhau và không bị rip (uốn sắc).
        var skin = (int i) => skinPlanes.Contains(i) || bendCyl.Contains(i);
        // There is one slot per face, but only skin planes and bend cylinders are ever unioned.
        var uf = new UnionFind(body.Faces.Count);
        var splitEdges = new List<REdge>();                                  // cạnh sắc nối hai mặt tấm — uốn sắc
        foreach (var e in body.Edges)
        {
            // An edge touching any non-skin face never connects anything, so side faces and hole
            // walls stay out of the part.
            if (!skin(e.FaceA) || !skin(e.FaceB)) continue;
            // Smooth edges join skin planes to their bend cylinders, which links the walls through
            // each bend.
            if (e.Smooth) uf.Union(e.FaceA, e.FaceB);
            else if (!clearedPairs.Contains(Pair(e.FaceA, e.FaceB))
                && skinPlanes.Contains(e.FaceA) && skinPlanes.Contains(e.FaceB)
                && (!opposite.TryGetValue(e.FaceA, out var oppo) || oppo != e.FaceB)
                && Math.Abs(Vec3.Dot(body.Faces[e.FaceA].Normal, body.Faces[e.FaceB].Normal)) <= 0.999999999)
            { uf.Union(e.FaceA, e.FaceB); splitEdges.Add(e); }
        }

        // The part is the component that contains the fixed face; faces outside it are dropped
        // without a message.
        var refSkin = uf.Find(fixedFace.Index);
        // Panels are the skin planes in that component that also have a projected outline.
        var panels = planar.Where(f => skinPlanes.Contains(f.Index) && uf.Find(f.Index) == refSkin
                                       && outlines.ContainsKey(f.Index)).ToList();
        var bendCyls = body.Faces.Where(f => bendCyl.Contains(f.Index) && uf.Find(f.Index) == refSkin).ToList();

        // 5. Mỗi mặt trụ uốn phải nối trơn đúng hai panel; các mặt trụ cùng cặp panel, đồng trục,
        //    cùng bán kính được gộp thành một bend.
        var raw = new List<RawBend>();
        // The edge pairs collected here come from every smooth edge of the cylinder whose other
        // face is a panel.
        foreach (var c in bendCyls)
        {
            var v = body.Edges.Where(e => e.Smooth && (e.FaceA == c.Index || e.FaceB == c.Index))
                .Select(e => (e, Other: e.Other(c.Index))).Where(x => panels.Any(p => p.Index == x.Other)).ToList();
            var pan = v.Select(x => x.Other).Distinct().ToList();
            // Exactly two distinct panels are required. A cylinder that reaches one panel, or
            // three or more, is reported and skipped.
            if (pan.Count != 2)
            { result.Error("SM-E303", $"Vùng uốn (mặt trụ #{c.Index}) không nối đúng hai mặt phẳng — hai bend liền nhau chưa hỗ trợ."); continue; }
            var fa = Math.Min(pan[0], pan[1]);
            var fb = Math.Max(pan[0], pan[1]);
            // Inner radius: a convex surface subtracts t (convex R 3 with t = 2 gives 1), while a
            // concave surface already is the inner side.
            var rIn = c.Convex ? c.Radius - t : c.Radius;
            // Cylinders with the same panel pair, the same axis and the same radius accumulate
            // into one RawBend, for example one bend face split in two by a cut.
            var rb = raw.FirstOrDefault(x => x.FaceA == fa && x.FaceB == fb
                && Coaxial(x.Cylinders[0], c, tol) && Math.Abs(x.Cylinders[0].Radius - c.Radius) <= tol);
            if (rb == null)
            {
                // The first edge to each panel becomes the representative edge. Max(0, …) keeps
                // the radius non-negative, and the direction is Down for a convex face and Up for
                // a concave one.
                rb = new RawBend(fa, fb,
                    v.First(x => x.Other == fa).e,
                    v.First(x => x.Other == fb).e,
                    Math.Max(0, rIn), c.Convex ? BendDirection.Down : BendDirection.Up, false);
                raw.Add(rb);
            }
            // All cylinders and tangent edges are kept. More than one edge on a side later makes
            // the bend ambiguous, and its axis is then rebuilt by SpanAxis.
            rb.Cylinders.Add(c);
            rb.EdgesToA.AddRange(v.Where(x => x.Other == fa).Select(x => x.e));
            rb.EdgesToB.AddRange(v.Where(x => x.Other == fb).Select(x => x.e));
        }

        // Only sharp edges whose two faces are both panels become zero-radius bends. The Up
        // direction given here is provisional and is recomputed below.
        foreach (var e in splitEdges)                        // cạnh sắc giữa hai panel → bend sắc
            if (panels.Any(p => p.Index == e.FaceA) && panels.Any(p => p.Index == e.FaceB))
                raw.Add(new RawBend(e.FaceA, e.FaceB, e, e, 0, BendDirection.Up, true));

        // 6. BFS từ mặt cố định qua các bend.
        var order = new List<int> { fixedFace.Index };
        var chain = new List<(RawBend raw, int known)>();               // mỗi bend nối panel đã biết → panel mới
        var seen = new HashSet<int> { fixedFace.Index };
        var usedRaw = new HashSet<RawBend>();
        // order grows while it is iterated and acts as a breadth-first queue with k as its head. A
        // panel's position in order is its BFS rank, and the fixed face has rank 0.
        for (int k = 0; k < order.Count; k++)
        {
            var known = order[k];
            // A bend is consumed when it first reaches a new panel. A bend whose far panel was
            // already seen stays unused, which signals a closed loop.
            foreach (var r in raw.Where(x => (x.FaceA == known || x.FaceB == known) && !usedRaw.Contains(x)))
            {
                var other = r.FaceA == known ? r.FaceB : r.FaceA;
                if (seen.Contains(other)) continue;
                usedRaw.Add(r);
                seen.Add(other);
                order.Add(other);
                chain.Add((r, known));
            }
        }
        // Bend không được dùng nối hai panel đã nối với nhau ⇒ khối kín.
        var unusedRaw = raw.Where(x => !usedRaw.Contains(x)).ToList();
        // Example: a tube folded from four walls has four bends, but three reach every wall, so
        // the fourth stays unused. AutoRip turns that case into a warning instead of an error.
        if (unusedRaw.Count > 0)
        {
            var list = string.Join(", ", unusedRaw.Select(b => $"#{b.FaceA}–#{b.FaceB}"));
            if (o.AutoRip)
                result.Warn("SM-W310", $"Khối kín: đã bỏ {unusedRaw.Count} chỗ uốn khép vòng ({list}) như Rip — flat có khe tại đó.");
            else
                result.Error("SM-E310", $"Khối kín (bend khép vòng tại {list}) — cần Rip một cạnh, hoặc bật AutoRip.");
        }

        // These are panels in the component that the BFS never reached through any bend.
        var orphans = panels.Where(p => !seen.Contains(p.Index)).ToList();
        foreach (var p in orphans)
            result.Error("SM-E301", $"Mặt #{p.Index} không nối tới mặt cố định qua vùng uốn nào.");

        // Build feature.
        var feat = new Features.ImportedSheetFeature { RecognizedThickness = t, Source = "Recognizer" };
        // These are working copies of the outer outlines, keyed by face. They are later offset for
        // rips and sharp bends and split at strip points, while holes are used unchanged.
        var outline = new Dictionary<int, Loop2>();
        for (int k = 0; k < order.Count; k++)
        {
            int i = order[k];
            // The panel number is the BFS rank, which the bends' PanelA and PanelB refer to.
            result.FaceToPanel[i] = k;
            outline[i] = outlines[i].Outer;
        }
        // Holds one entry per chain bend, oriented from the already known panel (a) to the newly
        // reached one (b).
        var stepped = new List<(int PanelA, int PanelB, int SegA, int SegB, double Angle, double Radius, BendDirection Dir, bool Sharp, RawBend R)>();
        foreach (var (r, known) in chain)
        {
            int a = known;
            int b = r.FaceA == known ? r.FaceB : r.FaceA;
            var frA = frameOf[a];
            var normA = body.Faces[a].Normal;
            var normB = body.Faces[b].Normal;
            // The dot product is clamped to [-1, 1] so that rounding cannot make Acos return NaN.
            // Perpendicular walls give 90°.
            double angleDeg = Math.Acos(Math.Max(-1, Math.Min(1, Vec3.Dot(normA, normB)))) * 180.0 / Math.PI;
            // The edges are swapped when the BFS crossed the bend from its FaceB side.
            var edgeA = r.FaceA == a ? r.EdgeA : r.EdgeB;
            var edgeB = r.FaceA == a ? r.EdgeB : r.EdgeA;
            // A cylinder bend with several tangent edges on a side skips the single-segment
            // lookup; its axis is built later from all of its edges.
            bool ambiguous = !r.Sharp && (r.EdgesToA.Count != 1 || r.EdgesToB.Count != 1);
            // FindSegment returns -1 when the 3D edge matches no straight outline segment.
            int segA = ambiguous ? -1 : FindSegment(outline[a], frA, edgeA.Start, edgeA.End, tol);
            int segB = ambiguous ? -1 : FindSegment(outline[b], frameOf[b], edgeB.Start, edgeB.End, tol);
            // Sharp bends need both segments. A cylinder bend with a missing segment falls through
            // to the SpanAxis path instead.
            if ((segA < 0 || segB < 0) && r.Sharp)
            { result.Error("SM-E303", $"Không tìm thấy cạnh nối vùng uốn trên biên mặt #{(segA < 0 ? a : b)}."); continue; }
            var dir = r.Direction;
            if (r.Sharp)                                                 // bend sắc: hướng theo pháp tuyến mặt B
            {
                var sa = outline[a].Segment(segA);
                var e1 = frA.VectorAt(sa.End - sa.Start).Unit();
                // The direction is the sign of normB along normA × (segment direction on A). For
                // example, normA = +Z and a segment along +X give +Y, so a face B whose normal
                // points +Y is an Up bend.
                dir = Vec3.Dot(normB, Vec3.Cross(normA, e1)) > 0 ? BendDirection.Up : BendDirection.Down;
            }
            // A positive SharpRadius option replaces the zero radius of sharp bends; cylinder
            // bends keep their own inner radius.
            stepped.Add((a, b, segA, segB, angleDeg,
                r.Sharp && o.SharpRadius > 0 ? o.SharpRadius : r.Radius, dir, r.Sharp, r));
        }
        var rips = new List<(int Panel, int Seg, double D)>();
        foreach (var (fa, fb) in clearedPairs)
        {
            // outline holds only faces reached by the BFS, so a rip involving any other face is
            // ignored.
            if (!outline.ContainsKey(fa) || !outline.ContainsKey(fb)) continue;
            // Takes the first sharp edge between the two faces, whichever order the edge lists
            // them in.
            var re = body.Edges.FirstOrDefault(e => !e.Smooth && Pair(e.FaceA, e.FaceB) == (fa, fb));
            int segA = re == null ? -1 : FindSegment(outline[fa], frameOf[fa], re.Start, re.End, tol);
            int segB = re == null ? -1 : FindSegment(outline[fb], frameOf[fb], re.Start, re.End, tol);
            if (segA < 0 || segB < 0)
            { result.Warn("SM-W311", $"Rip giữa mặt #{fa} và #{fb}: không tìm thấy đường nối trên biên hai mặt — không lùi khe."); continue; }
            var sa = outline[fa].Segment(segA);
            var eA = frameOf[fa].VectorAt(sa.End - sa.Start).Unit();
            // This uses the same cross-product sign test as the sharp-bend direction. When it is
            // positive, each face is pulled back by half the gap. Otherwise only the face later in
            // BFS order is pulled back, by t + gap; with t = 2 and gap 0.5 that is 0.25 each, or
            // 2.5 on one face.
            bool sameSide = Vec3.Dot(body.Faces[fb].Normal, Vec3.Cross(body.Faces[fa].Normal, eA)) > 0;
            // A negative RipGap is treated as zero.
            var gap = Math.Max(0, o.RipGap);
            if (sameSide) { rips.Add((fa, segA, gap / 2)); rips.Add((fb, segB, gap / 2)); }
            else if (order.IndexOf(fa) > order.IndexOf(fb)) rips.Add((fa, segA, t + gap));
            else rips.Add((fb, segB, t + gap));
        }
        // Offsets at or below tol are skipped; for example, the same-side case with RipGap 0 moves
        // nothing.
        foreach (var (fa, seg, s) in rips)
            if (s > tol) outline[fa] = OffsetSegment(outline[fa], seg, s, tol);
        foreach (var st in stepped.Where(x => x.Sharp))
        {
            // Setback per panel is (R, or t + R for Down) × tan(angle / 2); the term angle·π/360
            // is half the angle in radians. Example: 90°, R = 0, Down, t = 2 gives 2 mm on each
            // panel, while Up with R = 0 gives 0 and is skipped.
            double v = (st.Dir == BendDirection.Down ? t + st.Radius : st.Radius) * Math.Tan(st.Angle * Math.PI / 360.0);
            if (v <= tol) continue;
            // OffsetSegment moves vertices without adding any, so segment indices found earlier
            // stay valid here.
            outline[st.PanelA] = OffsetSegment(outline[st.PanelA], st.SegA, v, tol);
            outline[st.PanelB] = OffsetSegment(outline[st.PanelB], st.SegB, v, tol);
        }
        var bends = new List<ImportedBend>();
        var strips = new List<(int Panel, Vec2 At)>();                  // điểm chèn đỉnh trên biên panel
        foreach (var st in stepped)
        {
            var (a, b, segA, segB, angleDeg, radius, dir, sharp, rb) = st;
            var frA = frameOf[a];
            var frB = frameOf[b];
            // These stay at their defaults unless ok becomes true.
            Vec2 axA0 = default, axA1 = default, axB0 = default, axB1 = default;
            Vec3 a0 = default, dA = default, b0 = default;
            bool ok = false;
            string why = "";
            if (segA >= 0 && segB >= 0)
            {
                var sA = outline[a].Segment(segA);
                var sB = outline[b].Segment(segB);
                axA0 = sA.Start; axA1 = sA.End;
                // Cạnh chung của hai panel là một đường thẳng trong không gian: segment trên B được
                // đặt cùng hướng với segment trên A.
                a0 = frA.PointAt(axA0);
                dA = (frA.PointAt(axA1) - a0).Unit();
                axB0 = sB.Start; axB1 = sB.End;
                // B's segment is reversed when it runs against A's in 3D, so both axes start at
                // the same physical end.
                if (Vec3.Dot(frB.PointAt(axB1) - frB.PointAt(axB0), dA) < 0)
                { var t1 = axB0; axB0 = axB1; axB1 = t1; }
                b0 = frB.PointAt(axB0);
                // d1 is how far B's start lies along A's axis, and l1 and l2 are the two lengths.
                // A clean shared edge has d1 ≈ 0 and l1 ≈ l2 within 10·tol.
                double d1 = Vec3.Dot(b0 - a0, dA);
                double l1 = Vec2.Distance(axA0, axA1), l2 = Vec2.Distance(axB0, axB1);
                ok = Math.Abs(d1) <= tol * 10 && Math.Abs(l1 - l2) <= tol * 10;
                if (!ok) why = $"{d1.ToString("0.###", Ci)} mm / dài {l1.ToString("0.###", Ci)} vs {l2.ToString("0.###", Ci)}";
                // Bend sắc có hai cạnh lệch nhau: chỉ giữ đoạn chồng nhau, đánh dấu điểm cắt trên biên.
                if (sharp)
                {
                    // Only the overlap [max(0, d1), min(l1, d1 + l2)] along A is kept. Example:
                    // with l1 = 100, l2 = 80 and d1 = 10, A's axis is trimmed to 10..90 and B's
                    // keeps its full 0..80.
                    if (Math.Abs(d1) > 1e-6 || Math.Abs(l1 - l2) > 1e-6)
                    {
                        double s = Math.Max(0, d1), e2 = Math.Min(l1, d1 + l2);
                        if (e2 - s > tol)
                        {
                            var u1 = (axA1 - axA0) / l1;
                            var u2 = (axB1 - axB0) / l2;
                            var nB0 = axB0 + u2 * (s - d1);
                            var nB1 = axB0 + u2 * (e2 - d1);
                            axA1 = axA0 + u1 * e2;
                            axA0 = axA0 + u1 * s;
                            axB0 = nB0;
                            axB1 = nB1;
                            // The four trimmed endpoints are recorded so that SplitAt can insert
                            // outline vertices there at the end.
                            strips.Add((a, axA0));
                            strips.Add((a, axA1));
                            strips.Add((b, axB0));
                            strips.Add((b, axB1));
                            a0 = frA.PointAt(axA0);
                            b0 = frB.PointAt(axB0);
                            ok = true;
                        }
                    }
                }
            }
            // Cylinder bends that are ambiguous or whose segments do not line up get their axis
            // rebuilt in 3D from the tangent edges.
            if (!ok && !sharp)
            {
                // The bend's stored A/B order may differ from the walk direction, so the edge
                // lists are swapped to match panel a.
                bool first = rb.FaceA == a;                                  // mặt #a = A?
                ok = SpanAxis(body.Faces[a], frA, outlines[a],
                    first ? rb.EdgesToA : rb.EdgesToB,
                    first ? rb.EdgesToB : rb.EdgesToA,
                    rb.Cylinders[0].AxisDirection, tol, out a0, out dA, out double len, out b0);
                if (ok)
                {
                    // Both axes are projected with the same length, so they match by construction.
                    axA0 = To2(frA, a0);
                    axA1 = To2(frA, a0 + dA * len);
                    axB0 = To2(frB, b0);
                    axB1 = To2(frB, b0 + dA * len);
                }
                else why = "không dựng được trục từ các cạnh tiếp tuyến";
            }
            if (!ok)
            { result.Error("SM-E303", $"Vùng uốn giữa mặt #{a} và #{b}: hai cạnh tiếp tuyến lệch nhau ({why}) — chưa hỗ trợ."); continue; }

            List<Loop2>? strip = null;
            if (!sharp)
            {
                // StripLoops is null for a plain bend region; otherwise it holds the cut-out
                // boundaries mapped onto the bend strip.
                strip = StripLoops(rb.Cylinders, a0, dA, Vec2.Distance(axA0, axA1), b0, angleDeg, tol, out bool bad);
                if (bad) result.Warn("SM-W304", $"Vùng uốn giữa mặt #{a} và #{b}: biên cắt trên mặt trụ không ánh xạ được lên dải uốn — phần cắt trên vùng uốn bị bỏ qua; thêm lại bằng RICut trên flat.");
            }

            bends.Add(new ImportedBend
            {
                PanelA = result.FaceToPanel[a], PanelB = result.FaceToPanel[b],
                AxisAStart = axA0, AxisAEnd = axA1, AxisBStart = axB0, AxisBEnd = axB1,
                AngleDeg = angleDeg, InnerRadius = radius,
                Direction = dir, FromSharpEdge = sharp, StripLoops = strip,
            });
        }
        // Vertices are inserted only after every offset, because insertion would shift the segment
        // indices used above.
        foreach (var (p, at) in strips)
            outline[p] = SplitAt(outline[p], at, tol);
        // Panels are added in BFS order, so panel k comes from order[k]. Holes come from the
        // unmodified projections.
        foreach (int i in order)
            feat.Panels.Add(new ImportedPanel { Outline = outline[i], Holes = outlines[i].Holes, SourceFace = i });
        feat.Bends = bends;
        feat.RootPanel = 0;                                              // mặt cố định tại đầu chuỗi
        feat.RootFrame = frameOf[fixedFace.Index];
        // The default radius is the most frequent inner radius rounded to 0.001 mm; radii 1, 1 and
        // 1.5 give 1. On a tie the group met first wins, since OrderByDescending keeps the input
        // order.
        result.DefaultRadius = bends.Count == 0 ? 0 : bends.GroupBy(b => Math.Round(b.InnerRadius, 3)).OrderByDescending(g => g.Count()).First().Key;
        result.Feature = feat;
        return result;
    }

    /// <summary>Frame mặt phẳng: tx=cạnh vòng ngoài, tz=pháp tuyến.</summary>
    internal static Frame3 FaceFrame(RFace f)
    {
        var n = f.Normal.Unit();
        var outer = f.Loops.FirstOrDefault(l => l.Outer) ?? f.Loops.FirstOrDefault();
        // The origin starts at the first segment's start point and is moved onto the plane on the
        // return line.
        var o = outer?.Segments.FirstOrDefault()?.Start ?? f.PlaneOrigin;
        var tx = Vec3.Zero;
        if (outer != null) foreach (var g in outer.Segments)
        {
            // The x axis is the in-plane part of the first straight segment longer than 1e-9.
            var d = (g.End - g.Start) - n * Vec3.Dot(g.End - g.Start, n);
            if (!g.IsArc && d.Length > 1e-9) { tx = d.Unit(); break; }
        }
        // When there is no such segment, the normal is crossed with world X, or with Y when the
        // normal is nearly along X, so the cross product never collapses.
        if (tx.Length < 0.5) tx = Math.Abs(n.X) < 0.9 ? Vec3.Cross(n, Vec3.UnitX).Unit() : Vec3.Cross(n, Vec3.UnitY).Unit();
        // y = n × x gives a right-handed frame with z along the normal.
        return new Frame3(o - n * Vec3.Dot(o - f.PlaneOrigin, n), tx, Vec3.Cross(n, tx));
    }

    /// <summary>
    /// Returns local x and y and drops the height above the plane.
    /// </summary>
    static Vec2 To2(Frame3 f, Vec3 p) { var l = f.ToLocal(p); return new Vec2(l.X, l.Y); }

    /// <summary>Biên B-rep → biên 2D + bulge.</summary>
    internal static Loop2 Project(RLoop loop, Frame3 f)
    {
        var verts = new List<LoopVertex>();
        foreach (var seg in loop.Segments)
        {
            var p = To2(f, seg.Start);
            var q = To2(f, seg.End);
            double b = 0;
            if (seg.Mid != null)
            {
                var m = To2(f, seg.Mid.Value);
                // Bulge = 2 × sagitta / chord, taken from the mid point. From (0,0) to (2,0) with
                // mid (1,-1) the cross product is -2 and b = 1, a half circle. A full circle has
                // zero chord, so it becomes two half-circle vertices through the start and mid
                // points.
                var ch = (q - p).LengthSquared;
                if (ch > 1e-18) b = -2 * Vec2.Cross(q - p, m - p) / ch;
                else { verts.Add(new LoopVertex(p, 1)); verts.Add(new LoopVertex(m, 1)); continue; }
            }
            verts.Add(new LoopVertex(p, b));
        }
        return new Loop2(verts);
    }

    static bool Coaxial(RFace a, RFace b, double tol)
    {
        // The axes must be parallel or anti-parallel within 1e-6 in |dot|.
        if (Math.Abs(Math.Abs(Vec3.Dot(a.AxisDirection.Unit(), b.AxisDirection.Unit())) - 1) > 1e-6) return false;
        var d = b.AxisPoint - a.AxisPoint;
        var u = a.AxisDirection.Unit();
        // The perpendicular distance from b's axis point to a's axis line must be within tol.
        return (d - u * Vec3.Dot(d, u)).Length <= tol;
    }

    static RFace? OppositeAt(RFace f, List<RFace> planar, Dictionary<int, Frame3> frames,
        Dictionary<int, (Loop2, List<Loop2>)> outlines, double t, double tol)
    {
        foreach (var g in planar)
        {
            // Only faces with anti-parallel normals are candidates.
            if (ReferenceEquals(g, f) || Vec3.Dot(f.Normal, g.Normal) > -0.999999) continue;
            // The signed distance along f's normal must equal t. For example, f at z = 2 with
            // normal +Z and g at z = 0 with normal -Z gives 2, which matches t = 2.
            if (Math.Abs(Vec3.Dot(f.PlaneOrigin - g.PlaneOrigin, f.Normal) - t) > tol) continue;
            // Overlap is tested both ways because a small face inside a large one may not catch
            // the large face's probe points. The first match is returned, not the nearest.
            if (Overlaps(f, g, frames, outlines, tol) || Overlaps(g, f, frames, outlines, tol)) return g;
        }
        return null;
    }

    static double? NearestOpposite(RFace f, List<RFace> planar, Dictionary<int, Frame3> frames,
        Dictionary<int, (Loop2, List<Loop2>)> outlines, double tol)
    {
        double? best = null;
        foreach (var g in planar)
        {
            if (ReferenceEquals(g, f) || Vec3.Dot(f.Normal, g.Normal) > -0.999999) continue;
            double d = Vec3.Dot(f.PlaneOrigin - g.PlaneOrigin, f.Normal);
            // Faces at or within tol behind, or on the normal's side of f, are excluded.
            if (d <= tol) continue;
            // A candidate that is not closer skips the overlap test.
            if (best != null && d >= best) continue;
            if (Overlaps(f, g, frames, outlines, tol) || Overlaps(g, f, frames, outlines, tol)) best = d;
        }
        return best;
    }

    /// <summary>Điểm lệch vào trong từ trung điểm các cạnh biên ngoài của f (tối đa 8 cạnh) có điểm
    /// nào nằm trong vùng của g không.</summary>
    static bool Overlaps(RFace f, RFace g, Dictionary<int, Frame3> frames,
        Dictionary<int, (Loop2 Outer, List<Loop2> Holes)> outlines, double tol)
    {
        if (!outlines.TryGetValue(f.Index, out var ol) || !outlines.TryGetValue(g.Index, out var og)) return false;
        var frA = frames[f.Index];
        var frB = frames[g.Index];
        // The outer loop and the holes are passed together to RegionBoolean.Contains as one
        // region.
        var holesB = new List<Loop2> { og.Outer };
        holesB.AddRange(og.Holes);
        var holesA = new List<Loop2> { ol.Outer };
        holesA.AddRange(ol.Holes);
        var (bbMin, bbMax) = ol.Outer.BoundingBox();
        // Độ lệch vào trong: tối đa 0.25 mm, nhỏ lại theo kích thước mặt, không dưới 5·tol.
        var nudge = Math.Max(tol * 5, Math.Min(0.25, 0.1 * Math.Min(bbMax.X - bbMin.X, bbMax.Y - bbMin.Y)));

        // Probing only the first eight outer segments bounds the cost on detailed outlines.
        foreach (var seg in ol.Outer.Segments().Take(8))
        {
            if (seg.Length <= tol) continue;
            var c = seg.PointAt(0.5);
            // For an arc, the chord between parameters 0.49 and 0.51 approximates the tangent at
            // its midpoint.
            var d = seg.IsArc ? (seg.PointAt(0.51) - seg.PointAt(0.49)).Unit() : (seg.End - seg.Start).Unit();
            var inward = c + d.PerpLeft() * nudge;
            // A probe that does not fall inside f's own region is discarded.
            if (!RegionBoolean.Contains(holesA, inward)) continue;
            var p = frA.PointAt(inward);
            // The probe is lifted to 3D through f's frame and projected into g's frame, which
            // drops the distance between the planes.
            if (RegionBoolean.Contains(holesB, To2(frB, p))) return true;
        }
        return false;
    }

    /// <summary>Trục vùng uốn = khoảng phủ của các cạnh tiếp tuyến dọc trục trụ; chiều trục chọn sao
    /// cho mặt A nằm về phía trái của trục.</summary>
    static bool SpanAxis(RFace faceA, Frame3 frA, (Loop2 Outer, List<Loop2> Holes) outlineA,
        List<REdge> edgesA, List<REdge> edgesB,
        Vec3 axis, double tol, out Vec3 a0, out Vec3 dA, out double length, out Vec3 b0)
    {
        a0 = dA = b0 = default;
        length = 0;
        // Fails when either side has no edges or the axis has no length.
        if (edgesA.Count == 0 || edgesB.Count == 0 || axis.Length < 1e-12) return false;
        var u = axis.Unit();
        var pA = edgesA[0].Start;
        var pB = edgesB[0].Start;
        // Every endpoint is projected onto the axis relative to pA. Edges spanning 0..40 and
        // 60..100 give length 100, gap included.
        var ts = edgesA.Concat(edgesB).SelectMany(e => new[] { e.Start, e.End }).Select(p => Vec3.Dot(p - pA, u)).ToList();
        double lo = ts.Min(), hi = ts.Max();
        length = hi - lo;
        if (length <= tol) return false;
        // The midpoint of the longest edge on A is used for the side test.
        var e = edgesA.OrderByDescending(x => (x.End - x.Start).Length).First();
        var mid = (e.Start + e.End) * 0.5;
        var nrm = (faceA.Normal).Unit();
        var side = Vec3.Cross(nrm, u);
        var outer = new List<Loop2> { outlineA.Outer };
        outer.AddRange(outlineA.Holes);
        double nudge = Math.Max(tol * 5, 0.001);                      // lệch ≥ 1 µm sang một bên
        bool pos = RegionBoolean.Contains(outer, To2(frA, mid + side * nudge));
        // When neither side of that midpoint lies in A's region, no axis can be oriented and the
        // method fails.
        if (!pos && !RegionBoolean.Contains(outer, To2(frA, mid - side * nudge))) return false;
        // If A lies on the n × u side the axis runs along u from lo; otherwise it runs along -u
        // from hi.
        dA = pos ? u : -u;
        double t0 = pos ? lo : hi;
        a0 = pA + u * t0;
        // b0 is placed at the same axial parameter as a0, but on the line of B's first edge.
        b0 = pB + u * (t0 - Vec3.Dot(pB - pA, u));
        return true;
    }

    /// <summary>Biên trụ không gian → tọa độ dải uốn (x dọc trục, y theo tỉ lệ cung 0..1).</summary>
    static List<Loop2>? StripLoops(List<RFace> cylinders, Vec3 a0, Vec3 dA, double length, Vec3 b0,
        double alphaDeg, double tol, out bool bad)
    {
        bad = false;
        if (cylinders.All(c => c.Loops.Count == 0)) return null;          // mặt trụ không có biên
        var c0 = cylinders[0];
        var u = c0.AxisDirection.Unit();
        var center = c0.AxisPoint;
        double alpha = alphaDeg * Math.PI / 180.0;
        // The arc length is measured at the first cylinder's radius.
        double arcLen = alpha * c0.Radius;
        if (alpha <= 1e-9 || arcLen <= tol) return null;                  // không uốn
        Vec3 Perp(Vec3 p) { var q = p - center; return q - u * Vec3.Dot(q, u); }
        // These are unit radial directions from the axis toward a0 and b0.
        var r0 = Perp(a0).Unit();
        var r1 = Perp(b0).Unit();
        // Chiều quay từ a0 sang b0.
        var k = Vec3.Cross(r0, r1);
        Vec3 Perp2(Vec3 p) { var qx = p - center; qx -= u * Vec3.Dot(qx, u); return qx; }
        // Parallel radials, as in a 180° bend, give no cross product, so the turning sense is
        // taken from an arc on the cylinder boundary.
        if (k.Length > 1e-6) k = k.Unit(); else
        {
            // r0, r1 song song: lấy chiều quay theo một cung trên biên trụ.
            k = u;
            var probe = cylinders.SelectMany(c => c.Loops).SelectMany(l => l.Segments).FirstOrDefault(sg => sg.IsArc);
            if (probe != null && Vec3.Dot(Vec3.Cross(r0, Perp2(probe.Mid!.Value)), k) < 0) k = -k;
        }
        // ex is the overshoot allowed before a point counts as off the strip.
        double ex = Math.Max(tol * 10, 1e-6);
        Vec2 Uv(Vec3 p)
        {
            var q = Perp2(p);
            double th = Math.Atan2(Vec3.Dot(Vec3.Cross(r0, q), k), Vec3.Dot(r0, q));
            // The angle is wrapped to [0, 2π); tiny negative values within 1e-6 stay near zero
            // instead of jumping to 2π.
            if (th < -1e-6) th += 2 * Math.PI;
            return new Vec2(Vec3.Dot(p - a0, dA), th * c0.Radius);
        }
        var strip = new List<Loop2>();
        double signed = 0;
        foreach (var c in cylinders)
            foreach (var loop in c.Loops)
            {
                var pts = new List<Vec2>();
                foreach (var sg in loop.Segments)
                    if (!sg.IsArc) pts.Add(Uv(sg.Start));
                    else foreach (var m in ArcSamples(sg.Start, sg.Mid!.Value, sg.End, 16)) pts.Add(Uv(m));
                pts = Simplify(pts, tol);
                if (pts.Count < 3) continue;
                // A single point off the strip marks the whole result bad and drops every strip
                // loop.
                if (pts.Any(p => p.X < -ex || p.X > length + ex || p.Y < -ex || p.Y > arcLen + ex))
                { bad = true; return null; }
                // X is clamped to [0, length], and Y is normalized by arcLen to 0..1; with arcLen
                // = 3.14 a point at 1.57 becomes 0.5.
                var clamped = pts.Select(p => new Vec2(Math.Max(0, Math.Min(length, p.X)),
                    Math.Max(0, Math.Min(1, p.Y / arcLen))));
                var poly = Loop2.Polygon(clamped.ToArray());
                // A loop counts as outer when it is flagged Outer or is its cylinder's only loop.
                bool outerLoop = loop.Outer || c.Loops.Count == 1;
                strip.Add(poly.Oriented(outerLoop));
                // Adds outer areas and subtracts hole areas. An uncut strip covers length × 1 in
                // these units.
                signed += outerLoop ? poly.Area : -poly.Area;
            }
        if (strip.Count == 0) return null;
        // Một dải nguyên không bị cắt ⇒ không cần biên riêng.
        if (cylinders.Count == 1 && strip.Count == 1 && Math.Abs(signed - length) <= 1e-4 * length + tol) return null;
        return strip;
    }

    static IEnumerable<Vec3> ArcSamples(Vec3 a, Vec3 m, Vec3 b, int n)
    {
        var e1d = a - b; var e2d = m - b;
        var nd = Vec3.Cross(e1d, e2d);
        double d2 = Vec3.Dot(nd, nd);
        if (d2 < 1e-18) { yield return a; yield return m; yield break; }
        // This is the circumcenter of the triangle a, m, b. The collinear case above returns just
        // a and m.
        var c = b + Vec3.Cross(e2d * Vec3.Dot(e1d, e1d) - e1d * Vec3.Dot(e2d, e2d), nd) / (2 * d2);
        var e = nd / Math.Sqrt(d2);
        var e1 = (a - c).Unit();
        var e2 = Vec3.Cross(e, e1);
        // Ang gives the angle around the center measured from a, in [0, 2π).
        double Ang(Vec3 x) { double q = Math.Atan2(Vec3.Dot(x - c, e2), Vec3.Dot(x - c, e1)); return q < 0 ? q + 2 * Math.PI : q; }
        double angM = Ang(m), angB = Ang(b);
        // When m comes before b counterclockwise, the sweep is positive; otherwise it runs the
        // other way, with a negative span.
        double span = angM <= angB ? angB : angB - 2 * Math.PI;
        double r = (a - c).Length;
        // n samples include a and exclude b, because the next segment starts at b.
        for (int i = 0; i < n; i++)
        {
            double th = span * i / n;
            yield return c + (e1 * Math.Cos(th) + e2 * Math.Sin(th)) * r;
        }
    }

    static List<Vec2> Simplify(List<Vec2> pts, double tol)
    {
        var clean = new List<Vec2>();
        foreach (var p in pts)
        {
            // Consecutive points within tol are collapsed.
            if (clean.Count > 0 && clean[^1].EpsilonEquals(p, tol)) continue;
            clean.Add(p);
        }
        // A closing point that repeats the first one is removed.
        if (clean.Count > 1 && clean[0].EpsilonEquals(clean[^1], tol)) clean.RemoveAt(clean.Count - 1);
        for (int i = 0; clean.Count > 3 && i < clean.Count; i++)
        {
            var a = clean[(i + clean.Count - 1) % clean.Count];
            var m = clean[i];
            var b = clean[(i + 1) % clean.Count];
            var h = Vec2.Distance(a, b);
            if (h <= 1e-12) continue;
            // A point is dropped when it lies within tol of the line through its neighbours and
            // does not backtrack. The scan restarts after each removal and stops at three points.
            if (Math.Abs(Vec2.Cross(b - a, m - a)) / h <= tol && Vec2.Dot(m - a, b - m) >= 0)
            { clean.RemoveAt(i); i = -1; }
        }
        return clean;
    }

    /// <summary>Chèn một đỉnh tại điểm <c>at</c> nếu điểm này nằm bên trong một cạnh thẳng của biên.</summary>
    static Loop2 SplitAt(Loop2 loop, Vec2 at, double tol)
    {
        for (int i = 0; i < loop.Count; i++)
        {
            var s = loop.Segment(i);
            if (s.IsArc) continue;
            var len = Vec2.Distance(s.Start, s.End);
            if (len <= tol) continue;
            var d = (s.End - s.Start) / len;
            double t = Vec2.Dot(at - s.Start, d);
            // The point must lie within 0.1·tol of the segment's line.
            if (Math.Abs(Vec2.Cross(d, at - s.Start)) > tol * 0.1) continue;
            // Only interior points qualify; the first matching segment gets the vertex, and
            // without a match the loop is returned unchanged.
            if (t <= tol || t >= len - tol) continue;
            var verts = loop.Vertices.ToList();
            verts.Insert(i + 1, new LoopVertex(s.Start + d * t));
            return new Loop2(verts);
        }
        return loop;
    }

    /// <summary>Chỉ số cạnh thẳng của biên trùng với đoạn (p, q) chiếu lên frame (hướng tùy ý); -1 nếu không có.</summary>
    static int FindSegment(Loop2 loop, Frame3 f, Vec3 p, Vec3 q, double tol)
    {
        var a = To2(f, p);
        var b = To2(f, q);
        for (int i = 0; i < loop.Count; i++)
        {
            var s = loop.Segment(i);
            if (s.IsArc) continue;
            // Endpoints may match in either order; arc segments never match.
            if (!((s.Start.EpsilonEquals(a, tol) && s.End.EpsilonEquals(b, tol))
                  || (s.Start.EpsilonEquals(b, tol) && s.End.EpsilonEquals(a, tol)))) continue;
            return i;
        }
        return -1;
    }

    /// <summary>Dời cạnh thứ i của biên một khoảng s theo pháp tuyến trái của cạnh; hai đỉnh của
    /// cạnh được tính lại bằng <c>EdgeFlangeFeature.OffsetEdge</c>.</summary>
    static Loop2 OffsetSegment(Loop2 loop, int i, double s, double tol)
    {
        var seg = loop.Segment(i);
        // The offset runs along the left normal of the segment's own direction.
        var n = ((seg.End - seg.Start).Unit()).PerpLeft();
        var (newA, newB) = EdgeFlangeFeature.OffsetEdge(loop, i, n * s, tol);
        var verts = loop.Vertices.ToList();
        int k = verts.Count;
        // Only the segment's two vertices move, so the vertex count and segment indices are
        // preserved.
        verts[i] = verts[i].WithPoint(newA);
        verts[(i + 1) % k] = verts[(i + 1) % k].WithPoint(newB);
        return new Loop2(verts);
    }

    /// <summary>
    /// Union-find over face indices with path halving; no rank is kept.
    /// </summary>
    sealed class UnionFind
    {
        readonly int[] _p;

        public UnionFind(int n) { _p = Enumerable.Range(0, n).ToArray(); }

        public int Find(int x)
        {
            // Each visited node is pointed at its grandparent, which shortens later lookups.
            while (_p[x] != x) { _p[x] = _p[_p[x]]; x = _p[x]; }
            return x;
        }

        public void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            // b's root is attached under a's root.
            if (a != b) _p[b] = a;
        }
    }

    /// <summary>
    /// Holds one bend candidate between two panel faces, with a representative edge on each side;
    /// sharp bends pass the same edge for both.
    /// </summary>
    sealed class RawBend(int a, int b, REdge ea, REdge eb, double r, BendDirection d, bool sharp)
    {
        public int FaceA { get; } = a;
        public int FaceB { get; } = b;
        public REdge EdgeA { get; } = ea;
        public REdge EdgeB { get; } = eb;
        public double Radius { get; } = r;
        public BendDirection Direction { get; } = d;
        public bool Sharp { get; } = sharp;                              // uốn sắc từ cạnh nối hai mặt phẳng
        /// <summary>
        /// The cylinder and edge lists start empty and are filled after construction while merging
        /// cylinders.
        /// </summary>
        public List<RFace> Cylinders { get; } = [];
        public List<REdge> EdgesToA { get; } = [];
        public List<REdge> EdgesToB { get; } = [];
    }
}
