/*
 * Adds tabs to a straight, unused edge of one panel and cuts matching slots in a second panel,
 * without creating panels. Tab outlines are built in the tab panel's 2D coordinates and their
 * outer corners are optionally rounded or chamfered. CornerTools.Solve then places both panels in
 * 3D. Each tab's two faces are mapped into the slot panel's frame, checked for contact, and
 * enclosed by a rectangle aligned with the edge and enlarged by the clearances. Every check runs
 * before either panel's outline is replaced, and the edge is marked used last.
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

/// <summary>
/// Tab trên cạnh thẳng của một mặt + slot trên mặt khác: tab dài <c>TabLength</c> (≤ 0 ⇒ dày tôn),
/// góc tab theo <see cref="TabCorner"/>. Slot = hình bao của tab trên mặt slot cộng khe hở,
/// bo góc theo <see cref="SlotCornerRadius"/>. KHÔNG tạo mặt mới.
/// </summary>
[DataContract(Name = "TabSlot", Namespace = "jaldatec")]
public sealed class TabSlotFeature : SmFeature
{
    public override string TypeName => "TabSlot";

    [DataMember(Order = 10)] public string EdgeTag { get; set; } = "";
    [DataMember(Order = 11)] public string SlotPanelId { get; set; } = "";
    [DataMember(Order = 12)] public int Count { get; set; } = 2;
    [DataMember(Order = 13)] public double StartOffset { get; set; } = 10;  // mm
    [DataMember(Order = 14)] public double EndOffset { get; set; } = 10;    // mm
    [DataMember(Order = 15)] public double TabWidth { get; set; } = 10;     // > 0
    /// <summary>
    /// Zero or negative means the tab length equals the sheet thickness ctx.Thickness.
    /// </summary>
    [DataMember(Order = 16)] public double TabLength { get; set; }    // mm; ≤ 0 ⇒ t
    [DataMember(Order = 17)] public TabCorner Corner { get; set; }
    [DataMember(Order = 18)] public double CornerSize { get; set; } = 0.5;
    [DataMember(Order = 19)] public double SlotClearanceLength { get; set; } = 0.1;
    [DataMember(Order = 20)] public double SlotClearanceWidth { get; set; } = 0.1;
    [DataMember(Order = 21)] public double SlotCornerRadius { get; set; }

    public override IEnumerable<string> References() => new[] { EdgeTag, SlotPanelId };

    public override void Apply(RegenContext ctx)
    {
        // A missing edge gives SM-E010, and an edge already joined to a bend gives SM-E202.
        var found = ctx.State.FindEdge(EdgeTag) ?? throw Error("SM-E010", $"Không tìm thấy cạnh '{EdgeTag}'.");
        if (ctx.IsEdgeUsed(EdgeTag))
            throw Error("SM-E202", $"Cạnh '{EdgeTag}' đã nối với một bend.");
        var panel = found.Panel;
        var slotPanel = ctx.State.FindPanel(SlotPanelId) ?? throw Error("SM-E230", $"Không tìm thấy mặt slot '{SlotPanelId}'.");
        if (panel.Id == slotPanel.Id) throw Error("SM-E265", "Tab và slot phải trên hai mặt khác nhau.");

        var edge = panel.Outline.Segment(found.Index);
        if (edge.IsArc) throw Error("SM-E205", "Tab trên cạnh cong chưa hỗ trợ.");

        // Writing !(TabWidth > 0) also rejects NaN.
        if (Count < 1 || !(TabWidth > 0)) throw Error("SM-E265", "Số tab ≥ 1 và bề rộng tab > 0.");
        double t = ctx.Thickness;
        double len = TabLength > 0 ? TabLength : t;
        double L = edge.Length;
        // usable is the span between the two offsets, and the 1e-9 tolerance lets tabs fill it
        // exactly. For example, L=100 with offsets of 10 and 10 gives 80, which fits at most 8
        // tabs 10 mm wide.
        double usable = L - StartOffset - EndOffset;
        if (usable < Count * TabWidth - 1e-9)
            throw Error("SM-E265", $"Cạnh dài {BendMathFacade.Format(L)} mm không đủ chỗ cho {Count} tab rộng {BendMathFacade.Format(TabWidth)} mm.");

        var dir = (edge.End - edge.Start).Unit();
        var normal = dir.PerpRight();   // ra ngoài lòng panel
        var tabs = new List<Loop2>();
        for (int i = 0; i < Count; i++)
        {
            // Each tab is centred in one of Count equal sub-spans. With usable 80 and Count 2, uc
            // is 30 and 70, so the tabs cover 25–35 and 65–75 along the edge.
            double uc = StartOffset + usable * (i + 0.5) / Count;
            var a = edge.Start + dir * (uc - TabWidth / 2);
            var b = edge.Start + dir * (uc + TabWidth / 2);
            var tab = new Loop2(new[]
            {
                new LoopVertex(a, 0, $"{Id}:t{i}s0"),
                new LoopVertex(a + normal * len, 0, $"{Id}:t{i}"),
                new LoopVertex(b + normal * len, 0, $"{Id}:t{i}s1"),
                new LoopVertex(b, 0, null),
            }).Oriented(true);
            if (Corner != TabCorner.Square && CornerSize > 0)
            {
                // Chỉ bo/vát hai đỉnh ngoài của tab; hai chân trên cạnh (a, b) giữ nguyên.
                var top = new[] { a + normal * len, b + normal * len };
                // Corners are picked by position against the two outer points, not by index, so
                // the feet a and b are never touched. Any corner that cannot be treated throws.
                tab = LoopFillet.Apply(tab, CornerSize, (vi, _) => tab.Vertices[vi].Point.EpsilonEquals(top[0], 1e-9) || tab.Vertices[vi].Point.EpsilonEquals(top[1], 1e-9),
                    Corner == TabCorner.Chamfer, null, out var failed);
                if (failed.Count > 0)
                    throw Error("SM-E265", $"Góc tab {BendMathFacade.Format(CornerSize)} mm quá lớn.");
            }
            tabs.Add(tab);
        }

        // ── Vị trí tab khi phẳng: cấy lên mặt phẳng của slot (overlay 3D) ──
        var sol = CornerTools.Solve(ctx);
        if (!sol.Frames.TryGetValue(panel.Id, out var fa) || !sol.Frames.TryGetValue(slotPanel.Id, out var fb))
            throw Error("SM-E265", "Không đặt được hai mặt trong không gian.");

        var slotOutlines = new List<Loop2>();
        // u is the tab edge direction expressed in the slot plane. A near-zero length means the
        // edge runs along the slot panel's normal.
        var u = Proj(fb, fa.VectorAt(dir));
        if (u.Length < 1e-6) throw Error("SM-E265", "Cạnh tab vuông góc mặt slot — không tạo được slot.");
        u = u.Unit();
        var v = u.PerpLeft();
        for (int i = 0; i < Count; i++)
        {
            // Hai mặt của tab trong không gian, chiếu lên mặt phẳng của slot.
            var flatTab = tabs[i].Vertices.SelectMany(v3 => new[] { fa.PointAt(v3.Point, 0), fa.PointAt(v3.Point, -t) }).ToList();
            // across is each point's signed distance along the slot panel's normal. The tab must
            // overlap the slab from -t to 0 within 1e-6, and otherwise the error reports the
            // smaller gap.
            var across = flatTab.Select(p => Vec3.Dot(p - fb.Origin, fb.ZAxis)).ToList();
            if (across.Max() < -t - 1e-6 || across.Min() > 1e-6)
                throw Error("SM-E265", $"Tab {i + 1} không chạm mặt slot {slotPanel.Id} (khoảng cách {BendMathFacade.Format(Math.Min(Math.Abs(across.Max() + t), Math.Abs(across.Min())))} mm).");
            var q = flatTab.Select(p => fb.ToLocal(p)).Select(p => new Vec2(p.X, p.Y)).ToList();
            // The slot is the tab's bounding box in u/v, widened by the clearance on each side. A
            // 10 mm tab with 0.1 clearance gives a 10.2 mm slot along u.
            double umin = q.Min(p => Vec2.Dot(p, u)) - SlotClearanceLength, umax = q.Max(p => Vec2.Dot(p, u)) + SlotClearanceLength;
            double vmin = q.Min(p => Vec2.Dot(p, v)) - SlotClearanceWidth, vmax = q.Max(p => Vec2.Dot(p, v)) + SlotClearanceWidth;
            Vec2 P(double a, double b) => u * a + v * b;
            var hole = Loop2.Polygon([P(umin, vmin), P(umax, vmin), P(umax, vmax), P(umin, vmax)]).Oriented(true);
            if (SlotCornerRadius > 0)
            {
                // The radius is capped just below half the shorter side, so a 10.2×1.2 slot allows
                // at most about 0.6. Only corners with a positive turn are filleted, and any
                // failures are ignored.
                hole = LoopFillet.Apply(hole, Math.Min(SlotCornerRadius, Math.Min(umax - umin, vmax - vmin) / 2 - 1e-6), (ii, turn) => turn > 0, false, null, out _);
            }
            slotOutlines.Add(hole);
        }
        // Slots minus the slot panel's region must leave no area, or else some slot lies outside
        // the panel or over one of its holes.
        var sloted = RegionBoolean.Difference(slotOutlines, [slotPanel.Outline, .. slotPanel.Holes], ctx.Tol);
        if (sloted.Area > 1e-6) throw Error("SM-E266", $"Slot ra ngoài mặt {slotPanel.Id} hoặc đè lỗ.");
        // The slot panel must stay one piece once the slots are cut.
        var s2 = RegionBoolean.Difference([slotPanel.Outline, .. slotPanel.Holes], slotOutlines, ctx.Tol);
        if (s2.Outer.Count != 1) throw Error("SM-E266", $"Slot làm mặt {slotPanel.Id} rời mảnh.");
        var p2 = RegionBoolean.Union([panel.Outline, .. panel.Holes], tabs, ctx.Tol);
        if (p2.Outer.Count != 1) throw Error("SM-E265", "Tab không nối liền cạnh.");
        // The panels are changed only here, after every check has passed, and their holes are
        // replaced as a whole.
        panel.Outline = p2.Outer[0]; panel.Holes.Clear(); panel.Holes.AddRange(p2.Holes);
        slotPanel.Outline = s2.Outer[0]; slotPanel.Holes.Clear(); slotPanel.Holes.AddRange(s2.Holes);
        // Marking the edge makes later features that check IsEdgeUsed reject it.
        ctx.MarkEdgeUsed(EdgeTag);
    }

    /// <summary>
    /// Keeps only the components along the frame's X and Y axes and drops the part along the
    /// normal.
    /// </summary>
    private static Vec2 Proj(Frame3 f, Vec3 v) => new(Vec3.Dot(v, f.XAxis), Vec3.Dot(v, f.YAxis));
}
