/*
 * Builds and edits sheet-metal geometry in the shared RegenContext state. BaseFlangeFeature makes
 * the first panels of a part. In Plate mode it makes one panel from a closed outline with holes.
 * Otherwise it extrudes a profile into one panel per leg, joined by bends whose setbacks shorten
 * the legs; arcs in the profile are first collapsed into sharp corners that carry their radius.
 * ClosedCornerFeature works on flanges that already exist: it pairs flanges meeting at a corner,
 * extends both, solves their frames, then clips each one with a half-plane to form a butt or
 * overlap joint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Base Flange — Plate hoặc Profile‑extrude thành sheet‑metal thật.</summary>
[DataContract(Name = "BaseFlange", Namespace = "jaldatec")]
public sealed class BaseFlangeFeature : SmFeature
{
    /// <summary>Dung sai tiếp tuyến giữa cung và đoạn thẳng kề (0.05°, radian).</summary>
    public const double TangentToleranceRad = 0.0008726646259971648;

    // ---- cấu hình ----
    public override string TypeName => "BaseFlange";

    /// <summary>
    /// Only Plate selects the outline path in Apply; every other value takes the profile path.
    /// </summary>
    [DataMember(Order = 10)] public BaseFlangeMode Mode { get; set; }
    [DataMember(Order = 11)] public Frame3 SketchPlane { get; set; } = Frame3.WorldXY;

    // Plate
    [DataMember(Order = 12)] public Loop2? Outline { get; set; }
    /// <summary>
    /// Each hole is checked against the outline by its first vertex only, then stored with the
    /// opposite orientation to the outline.
    /// </summary>
    [DataMember(Order = 13)] public List<Loop2> Holes { get; set; } = new List<Loop2>();

    // Profile
    [DataMember(Order = 14)] public List<Vec2> ProfilePoints { get; set; } = new List<Vec2>();
    /// <summary>
    /// Extrusion extent along panel Y. With MidPlane, a depth of 100 spans -50..50; otherwise it
    /// spans 0..100.
    /// </summary>
    [DataMember(Order = 15)] public double Depth { get; set; } = 100;
    [DataMember(Order = 16)] public DepthMode DepthMode { get; set; }
    [DataMember(Order = 17)] public double? Radius { get; set; }          // bán kính trong; null = IT của part

    /// <summary>Độ cong (bulge) của từng đoạn profile bắt đầu tại đỉnh tương ứng; thiếu hoặc 0 = đoạn thẳng.</summary>
    [DataMember(Order = 18, EmitDefaultValue = false)] public List<double>? ProfileBulges { get; set; }

    /// <summary>
    /// Thay mỗi cung (nằm giữa và tiếp tuyến với hai đoạn thẳng kề) bằng đỉnh giao của hai đoạn thẳng đó. Trả về
    /// polyline và, cho từng góc, bán kính cung (null = góc nhọn).
    /// </summary>
    public (List<Vec2> outline, List<double?> sections) SharpProfile(double tol = 1e-9)
    {
        // A missing list, or an index past its end, reads as bulge 0, so that segment is straight.
        double Bulge(int o) => ProfileBulges is { } pb && o < pb.Count ? pb[o] : 0.0;
        var src = (ProfilePoints ?? new List<Vec2>()).ToList();
        // m is the number of segments between consecutive points.
        int m = src.Count - 1;
        var geo = new List<Vec2>(); var sections = new List<double?>();
        // With fewer than two points the input comes back unchanged and with no sections.
        if (m < 1) return (src, sections);
        geo.Add(src[0]);
        // One section is added per interior corner of the output. Example: points A,B,C,D with
        // only B→C bulged gives outline A, apex, D and sections [radius]. At i=0 B is skipped, at
        // i=1 the apex is added, and at i=2 D is added with no section because it is an end point.
        for (int i = 0; i < m; i++)
        {
            double o = Bulge(i);
            if (Math.Abs(o) < 1e-12)
            {
                // A straight segment followed by an arc: the apex added for the arc replaces its end point.
                if (i + 1 < m && Math.Abs(Bulge(i + 1)) >= 1e-12) continue;
                geo.Add(src[i + 1]);
                // The last point is an end of the profile, not a corner, so it gets no section.
                if (i + 1 < m) sections.Add(null);
                continue;
            }
            // An arc on the first or last segment lacks a straight neighbour on one side, so no
            // apex can be formed.
            if (i == 0 || i == m - 1)
                throw Error("SM-E108", $"Cung ở đầu/cuối profile — cung phải nằm giữa hai đoạn thẳng (đoạn {i}).");
            if (Math.Abs(Bulge(i - 1)) >= 1e-12 || Math.Abs(Bulge(i + 1)) >= 1e-12)
                throw Error("SM-E108", $"Hai cung liền nhau trong profile (đoạn {i}) — thêm đoạn thẳng giữa hai cung.");

            var arc = new LoopSegment(src[i], src[i + 1], o);
            // du is the direction of the incoming straight segment and dv of the outgoing one;
            // src[i+2] exists because of the end check above.
            var du = (src[i] - src[i - 1]).Unit();
            var dv = (src[i + 2] - src[i + 1]).Unit();
            // On a circular arc each end tangent differs from the chord by half the sweep, so
            // rotating the chord direction by ±half gives both tangents.
            double half = arc.SweepAngle / 2;
            var u = (src[i + 1] - src[i]).Unit();
            var tu = Rotate(u, -half);    // tangent of the arc at its start
            var tv = Rotate(u, half);     // tangent of the arc at its end
            if (Angle(du, tu) > TangentToleranceRad || Angle(tv, dv) > TangentToleranceRad)
                throw Error("SM-E109", $"Cung đoạn {i} không tiếp tuyến với đoạn thẳng kề — profile cung phải trơn (tangent).");
            // Apex: intersect the two straight lines.
            double cr = Vec2.Cross(du, dv);
            if (Math.Abs(cr) < 1e-12) throw Error("SM-E107", $"Cung đoạn {i} quay ngược 180° — dùng Hem.");
            // Solves src[i] + du·t lying on the line through src[i+1] along dv: t =
            // cross(src[i+1]−src[i], dv) / cross(du, dv).
            double t = Vec2.Cross(src[i + 1] - src[i], dv) / cr;
            geo.Add(src[i] + du * t);
            sections.Add(arc.Radius);
        }
        return (geo, sections);
    }

    /// <summary>
    /// Rotates v counterclockwise by a radians.
    /// </summary>
    static Vec2 Rotate(Vec2 v, double a) => new(v.X * Math.Cos(a) - v.Y * Math.Sin(a), v.X * Math.Sin(a) + v.Y * Math.Cos(a));
    /// <summary>
    /// Unsigned angle between the two vectors, in [0, π].
    /// </summary>
    static double Angle(Vec2 a, Vec2 b) => Math.Abs(Math.Atan2(Vec2.Cross(a, b), Vec2.Dot(a, b)));

    /// <summary>
    /// The same ids name the panels when they are created and the PanelA/PanelB of each bend, so
    /// they must match.
    /// </summary>
    public string PanelId(int i) => Id + ".P" + i;

    public override void Apply(RegenContext ctx)
    {
        // Any panel already present means another feature ran first.
        if (ctx.State.Panels.Count > 0) throw Error("SM-E101", "Base Flange phải là feature đầu tiên của chi tiết.");

        if (Mode == BaseFlangeMode.Plate) { ApplyPlate(ctx); return; }
        ApplyProfile(ctx);
    }

    void ApplyPlate(RegenContext ctx)
    {
        // An area below Tol² is treated as zero.
        if (Outline == null || Outline.Count < 2 || Outline.Area < ctx.Tol * ctx.Tol)
            throw Error("SM-E100", "Biên Base Flange không khép kín hoặc diện tích bằng 0.");

        // The outline is reoriented and its edges are tagged with this feature's id before it
        // becomes the panel boundary.
        var outline = Outline.Oriented(true).WithEdgeTags(Id + ":e");
        var panel = new Panel(PanelId(0), outline, Id);
        foreach (var h in Holes ?? new List<Loop2>())
        {
            if (!outline.Contains(h.Vertices[0].Point, 1e-9)) throw Error("SM-E102", "Lỗ nằm ngoài biên Base Flange.");
            panel.Holes.Add(h.Oriented(false));
        }
        ctx.State.Panels.Add(panel);
        ctx.SetRoot(panel.Id, SketchPlane);
    }

    void ApplyProfile(RegenContext ctx)
    {
        if ((ProfilePoints?.Count ?? 0) < 2) throw Error("SM-E103", "Profile cần ít nhất 2 điểm.");
        // Written as a negation so that NaN is rejected too.
        if (!(Depth > 0)) throw Error("SM-E104", "Chiều sâu Base Flange phải > 0.");

        // Arcs become sharp corners carrying their radius as the section; from here on the profile is a plain polyline.
        var prof = SharpProfile(ctx.Tol);
        var pts = prof.outline;
        var sections = prof.sections;
        double t = ctx.Thickness;
        // The default inner radius is used for every corner whose section is not an arc.
        double rIn0 = Radius ?? ctx.Part.Settings.DefaultInnerRadius;
        // Reversing thickness flips each bend direction and the panel normal below.
        bool rev = ctx.Part.Settings.ReverseThickness;

        int n = pts.Count - 1; // so flange
        // unit vector & length of each leg
        var dir = new Vec2[n]; var L = new double[n];
        for (int i = 0; i < n; i++)
        {
            var d = pts[i + 1] - pts[i]; L[i] = d.Length;
            if (L[i] < ctx.Tol) throw Error("SM-E105", $"Profile có đoạn dài 0 tại đỉnh {i}.");
            dir[i] = d / L[i];
        }
        // bend angles, directions, setbacks
        var angles = new double[Math.Max(0, n - 1)]; var dirs = new bool[Math.Max(0, n - 1)];
        var setback = new double[Math.Max(0, n - 1)]; var rIn = new double[Math.Max(0, n - 1)];
        for (int i = 0; i < n - 1; i++)
        {
            double cross = Vec2.Cross(dir[i], dir[i + 1]);
            // The angle between consecutive legs, in degrees; the dot product is clamped because
            // rounding can push it just past ±1. Example: +X then +Y gives 90°, and cross is +1,
            // so inside is false.
            double a = Math.Acos(Math.Max(-1, Math.Min(1, Vec2.Dot(dir[i], dir[i + 1])))) * 180 / Math.PI;
            if (a < 1e-6) throw Error("SM-E106", $"Hai đoạn profile thẳng hàng tại đỉnh {i + 1} — gộp chúng lại.");
            if (a > 179.999) throw Error("SM-E107", $"Profile gập ngược 180° tại đỉnh {i + 1} — dùng Hem.");
            // Direction from the polyline turn sign.
            bool inside = cross < 0;
            dirs[i] = rev ? !inside : inside;
            angles[i] = a;
            // Per-section radius: a curved section's arc radius (less the thickness on the outside), else the global rIn.
            rIn[i] = rIn0;
            if (i < sections.Count && sections[i] is double cr)
            {
                // A value just below zero, within Tol, is clamped to 0 below; anything lower is an
                // error.
                rIn[i] = dirs[i] ? cr : cr - t;
                if (rIn[i] < -ctx.Tol)
                    throw Error("SM-E111",
                        $"Cung tại góc {i + 1} có bán kính {BendMathFacade.Format(cr)} mm < chiều dày {BendMathFacade.Format(t)} mm "
                        + "ở phía ngoài — bán kính trong sẽ âm.");
                rIn[i] = Math.Max(0, rIn[i]);
            }
            // The setback is the length trimmed from each adjoining leg at this corner.
            setback[i] = dirs[i] ? BendMathFacade.InsideSetback(a, rIn[i]) : BendMathFacade.OutsideSetback(a, rIn[i], t);
        }

        double yMin = DepthMode == DepthMode.MidPlane ? -Depth / 2 : 0, yMax = yMin + Depth;
        var normalDir = rev ? -SketchPlane.ZAxis : SketchPlane.ZAxis;

        for (int i = 0; i < n; i++)
        {
            // The first leg is not trimmed at its start and the last leg not at its end. Example:
            // L=50 with setbacks 3 and 4 leaves 43.
            double startCut = i > 0 ? setback[i - 1] : 0, endCut = i < n - 1 ? setback[i] : 0;
            double local = L[i] - startCut - endCut;
            if (local <= ctx.Tol)
                throw Error("SM-E201", $"Đoạn profile {i} quá ngắn cho bán kính/chiều dày (còn {BendMathFacade.Format(local)} mm).");

            // Local frame: X along the leg, Y along the depth.
            var outline = new Loop2(new[] {
                new LoopVertex(new Vec2(0, yMin), 0, Id+":p"+i+":e0"), new LoopVertex(new Vec2(local, yMin), 0, Id+":p"+i+":end"),
                new LoopVertex(new Vec2(local, yMax), 0, Id+":p"+i+":e1"), new LoopVertex(new Vec2(0, yMax), 0, Id+":p"+i+":start") });
            // The vertex tags put ":end" on the edge at x=local and ":start" on the edge at x=0;
            // the bends and MarkEdgeUsed below refer to these.
            var panel = new Panel(PanelId(i), outline, Id);
            ctx.State.Panels.Add(panel);
            // Only the first panel gets a root frame: its origin is the first profile point, X is
            // the first leg's direction mapped onto the sketch plane, and Z is the (possibly
            // reversed) normal.
            if (i == 0)
            {
                var localAxes = SketchPlane.VectorAt(dir[0]);
                var f = new Frame3(SketchPlane.PointAt(pts[0]), localAxes, normalDir);
                ctx.SetRoot(panel.Id, f);
            }
        }
        for (int i = 0; i < n - 1; i++)
        {
            // Recomputes the same trimmed length as the panel loop, so the bend axis sits on panel
            // i's end edge at x=local.
            double local = L[i] - (i > 0 ? setback[i - 1] : 0) - setback[i];
            ctx.State.Bends.Add(new Bend {
                Id = Id + ".B" + i, CreatedBy = Id, PanelA = PanelId(i), PanelB = PanelId(i + 1),
                AxisAStart = new Vec2(local, yMin), AxisAEnd = new Vec2(local, yMax),
                AxisBStart = new Vec2(0, yMin), AxisBEnd = new Vec2(0, yMax),
                AngleDeg = angles[i], InnerRadius = rIn[i], Direction = dirs[i] ? BendDirection.Up : BendDirection.Down,
            });
            // outgoing is panel i's end edge, incoming is panel i+1's start edge
            ctx.MarkEdgeUsed(Id + ":p" + i + ":end");
            ctx.MarkEdgeUsed(Id + ":p" + (i + 1) + ":start");
        }
    }
}

/// <summary>
/// Close Corner — kéo dài các flange kề nhau tại góc chung rồi cắt chúng thành mối nối đối đầu hoặc chồng mép.
/// </summary>
[DataContract(Name = "ClosedCorner", Namespace = "jaldatec")]
public sealed class ClosedCornerFeature : SmFeature
{
    /// <summary>
    /// Each id must be the child panel (PanelB) of some bend.
    /// </summary>
    [DataMember(Order = 10)] public List<string> ExtendPanelIds { get; set; } = new();
    [DataMember(Order = 11)] public ClosedCornerType Type { get; set; } = ClosedCornerType.Overlap;
    /// <summary>
    /// For butt joints each side is clipped by Gap/2; in overlap mode Gap is applied to the
    /// overlapped flange only.
    /// </summary>
    [DataMember(Order = 12)] public double Gap { get; set; } = 0.1;
    /// <summary>
    /// The overlapping flange is clipped at (1−Ratio)·t from the other flange's face: Ratio 1 gives
    /// offset 0 and Ratio 0 gives a full thickness.
    /// </summary>
    [DataMember(Order = 13)] public double Ratio { get; set; } = 1.0;
    public override string TypeName => "ClosedCorner";
    public override IEnumerable<string> References() => ExtendPanelIds;

    public override void Apply(RegenContext ctx)
    {
        if (ExtendPanelIds.Count == 0) throw Error("SM-E010", "Closed corner chưa chọn flange.");
        if (Gap < 0) throw Error("SM-E219", "Khe phải ≥ 0.");
        // Ratio is only checked when it is used, that is for the overlap types.
        if (Type != ClosedCornerType.ButtJoint && !(Ratio >= 0 && Ratio <= 1)) throw Error("SM-E219", "Tỉ lệ chồng phải trong [0, 1].");
        double t = ctx.Thickness;

        // Collect each corner shared by two flanges once, with the end of each bend that meets the corner.
        var joints = new List<(int key, BendCorner co, Bend A, bool aAtEnd, Bend Bj, bool bAtEnd)>();
        var seen = new HashSet<string>();
        foreach (var pid in ExtendPanelIds)
        {
            // The first bend whose child is this panel is taken as its parent.
            var A = ctx.State.Bends.FirstOrDefault(b => b.PanelB == pid) ?? throw Error("SM-E010", $"Panel '{pid}' không phải flange (không có bend cha).");
            // Corners are searched among the bends that share A's parent panel, then kept only
            // when A takes part.
            var cs = CornerTools.Find(ctx.State.Bends.Where(b => b.PanelA == A.PanelA).ToList()).Where(c => ReferenceEquals(c.A, A) || ReferenceEquals(c.B, A)).ToList();
            if (cs.Count == 0) { ctx.Log(MessageLevel.Warning, "SM-W251", Id, $"Flange {pid} không có flange kề chung góc."); continue; }
            foreach (var c in cs)
            {
                bool amA = ReferenceEquals(c.A, A); var Bn = amA ? c.B : c.A;
                // The key does not depend on order, so a pair whose two flanges are both selected
                // is handled once; example "F.B0|F.B1".
                string key = string.CompareOrdinal(A.Id, Bn.Id) < 0 ? A.Id + "|" + Bn.Id : Bn.Id + "|" + A.Id;
                // The joint index keys the tags of the extension and clip edges.
                if (seen.Add(key)) joints.Add((joints.Count, c, A, amA ? c.AAtEnd : c.BAtEnd, Bn, amA ? c.BAtEnd : c.AAtEnd));
            }
        }
        // No corner was found for any selected flange, so the feature is recorded as having no
        // effect.
        if (joints.Count == 0) { ctx.State.NoEffect.Add(Id); return; }
        foreach (var j in joints)
        {
            // Both flanges of a joint are extended by the same computed length.
            double ext = CornerTools.ExtendLength(ctx, ctx.State.FindPanel(j.A.PanelB), ctx.State.FindPanel(j.Bj.PanelB));
            CornerTools.Extend(ctx, j.A, j.aAtEnd, ext, Id + ":x" + j.key + "e");
            CornerTools.Extend(ctx, j.Bj, j.bAtEnd, ext, Id + ":x" + j.key + "m");
        }
        // Frames are solved after every extension, and clips are only collected here; they are
        // applied after all joints are processed, from the same solved frames.
        var sol = CornerTools.Solve(ctx); var clips = new List<(Panel P, Bend b, Loop2 half)>();
        foreach (var j in joints)
        {
            var pa = ctx.State.FindPanel(j.A.PanelB); var pb = ctx.State.FindPanel(j.Bj.PanelB);
            var oa = sol.Frames[pa.Id]; var ob = sol.Frames[pb.Id];
            // The interior points are taken at −t/2 along each frame's normal.
            var ia = oa.PointAt(CornerTools.InteriorPoint(j.A, pa), -t / 2); var ib = ob.PointAt(CornerTools.InteriorPoint(j.Bj, pb), -t / 2);
            // Parallel normals have no line of intersection to close against.
            if (Vec3.Cross(oa.ZAxis, ob.ZAxis).Length < 1e-9) { ctx.Log(MessageLevel.Warning, "SM-W251", Id, $"Hai flange {pa.Id}, {pb.Id} song song — không khép góc."); continue; }
            string k1 = Id + ":c" + j.key + "e", k2 = Id + ":c" + j.key + "m";
            if (Type == ClosedCornerType.ButtJoint)
            {
                // With no bisector the joint is skipped; otherwise the two flanges are cut by
                // half-planes with opposite normals, each offset Gap/2.
                var b = CornerTools.Bisector(oa, CornerTools.InteriorPoint(j.A, pa), ob, CornerTools.InteriorPoint(j.Bj, pb), t);
                if (b == null) continue;
                clips.Add((pa, j.A, CornerTools.HalfPlane(oa, b.Value.Bottom, b.Value.Sector, Gap / 2, t, false, k1)));
                clips.Add((pb, j.Bj, CornerTools.HalfPlane(ob, b.Value.Bottom, -b.Value.Sector, Gap / 2, t, false, k2)));
            }
            else
            {
                // Overlap lets flange A run over B; the other overlap type swaps the roles.
                bool overlapA = Type == ClosedCornerType.Overlap;
                var olap = overlapA ? oa : ob; var oo = overlapA ? ia : ib; var po = overlapA ? pa : pb; var bo = overlapA ? j.A : j.Bj; var ko = overlapA ? k1 : k2;
                var over = overlapA ? ob : oa; var boo = overlapA ? ib : ia; var co = overlapA ? pb : pa; var bb = overlapA ? j.Bj : j.A; var kb = overlapA ? k2 : k1;
                var f = CornerTools.Face(over, t, oo, true);
                clips.Add((po, bo, CornerTools.HalfPlane(olap, f.Point, f.Normal, (1 - Ratio) * t, t, false, ko)));
                var q = CornerTools.Face(olap, t, boo, false);
                clips.Add((co, bb, CornerTools.HalfPlane(over, q.Point, q.Normal, Gap, t, false, kb)));
            }
        }
        // Each panel is looked up again by id at clip time.
        foreach (var c in clips) CornerTools.Clip(ctx, ctx.State.FindPanel(c.P.Id), c.b, c.half);
    }
}
