/*
 * Defines three sheet-metal features whose Apply methods edit the regeneration state in place:
 * vents cut openings into a panel, cross-breaks add a mark to a panel, and gussets attach specs to
 * a bend. A vent builds solid material from its ribs, spars and fill-ins and subtracts it from its
 * boundary to get the openings. It checks those openings against the panel, its existing holes and
 * its bend edges. It then replaces the panel outline and holes, and can add a rib solid. Gusset
 * specs stored on bends are later turned into 3D solids through the pose frames of the two joined
 * panels.
 */
using System.Runtime.Serialization;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Vent feature.</summary>
[DataContract(Name = "Vent", Namespace = "jaldatec")]
public sealed class VentFeature : SmFeature
{
    public override string TypeName => "Vent";
    [DataMember(Order = 10)] public string PanelId { get; set; } = "";
    [DataMember(Order = 11)] public Loop2 Boundary { get; set; } = new();
    /// <summary>
    /// Consecutive pairs of points are the centerlines of straight ribs, so an odd count is
    /// rejected.
    /// </summary>
    [DataMember(Order = 12)] public List<Vec2> Ribs { get; set; } = new();
    [DataMember(Order = 13)] public double RibWidth { get; set; } = 3;
    [DataMember(Order = 14)] public List<VentSpar> Spars { get; set; } = new();
    [DataMember(Order = 15)] public double SparWidth { get; set; } = 3;
    [DataMember(Order = 16)] public List<Loop2> FillIn { get; set; } = new();
    [DataMember(Order = 17)] public double FilletRadius { get; set; }
    /// <summary>Độ sâu gân (0 = bằng bề dày tấm).</summary>
    [DataMember(Order = 18, EmitDefaultValue = false)] public double RibDepth { get; set; }
    /// <summary>Cao độ mặt trên của gân so với mặt tấm; mặt dưới gân = RibOffset − độ sâu.</summary>
    [DataMember(Order = 19, EmitDefaultValue = false)] public double RibOffset { get; set; }
    public override IEnumerable<string> References() => new[] { PanelId };

    /// <summary>SM-E257: mỗi cặp điểm gân = một dải vật liệu, mỗi spar/fill-in = vật liệu;
    /// cửa thoáng = (mặt − tổng vật liệu); vật liệu tạo đảo rời (không bám khung) → E257.</summary>
    public List<Loop2> Openings(double tol)
    {
        if (Boundary.Count < 2 || Boundary.Area < 1e-9)
            throw Error("SM-E257", "Vent chưa có biên kín.");
        if (Ribs.Count % 2 != 0)
            throw Error("SM-E257", "Gân vent phải là cặp điểm.");

        var box = Boundary.BoundingBox();
        // This is the bounding-box diagonal plus 1. For a 30×40 box it is 51, so a rib extended by
        // it at both ends always crosses the whole boundary.
        double longSide = Vec2.Distance(box.Min, box.Max) + 1;
        List<List<Loop2>> members = new();

        for (int i = 0; i + 1 < Ribs.Count; i += 2)
        {
            var a0 = Ribs[i];
            var a1 = Ribs[i + 1];
            // Zero-length pairs are skipped before RibWidth is checked, so RibWidth is only
            // validated when a usable pair exists.
            if (Vec2.Distance(a0, a1) < tol)
                continue;                                          // distinct
            if (RibWidth <= 0)
                throw Error("SM-E257", "Bề rộng gân phải > 0.");
            var u = (a1 - a0).Unit();
            // n is half the rib width, perpendicular to the rib, so the four corners form a
            // rectangle RibWidth wide.
            var n = u.PerpLeft() * (RibWidth / 2);
            // extend end ribs so they always bind to the frame (E257 ≡ rib not bound)
            a0 -= u * longSide;
            a1 += u * longSide;
            members.Add(new List<Loop2> { Loop2.Polygon(new[] { a0 - n, a1 - n, a1 + n, a0 + n }) });
        }
        foreach (var spar in Spars)
        {
            // A spar is a ring with an outer circle of radius + width/2 and a reversed inner
            // circle of radius − width/2. For radius 10 and width 3 these are 11.5 and 8.5. The
            // inner radius must stay positive.
            if (SparWidth <= 0 || spar.Radius <= SparWidth / 2)
                throw Error("SM-E257", "Spar: bán kính phải lớn hơn nửa bề rộng.");
            members.Add(new List<Loop2>
            {
                Loop2.Circle(spar.Center, spar.Radius + SparWidth / 2, true),
                Loop2.Circle(spar.Center, spar.Radius - SparWidth / 2, false),
            });
        }
        foreach (var fill in FillIn)
            members.Add(new List<Loop2> { fill.Oriented(true) });

        var material = new List<Loop2>();
        foreach (var member in members)
            material = material.Count == 0 ? member : RegionBoolean.Union(material, member, tol).Loops.ToList();
        // open = Boundary − material; nothing attaches when material is empty (whole face open)
        var region = material.Count == 0
            ? RegionBoolean.Intersection(new[] { Boundary.Oriented(true) }, new[] { Boundary.Oriented(true) }, tol)
            : RegionBoolean.Difference(new[] { Boundary.Oriented(true) }, material, tol);
        List<Loop2> openings = new();
        // Only the outer loops become openings. Holes in the open region are material enclosed by
        // openings, and they are rejected below.
        foreach (var o in region.Outer)
        {
            // fillet the convex corners of every opening
            var loop = o;
            if (FilletRadius > 0)
                loop = LoopFillet.Apply(o, FilletRadius, (_, turn) => turn > 0, false, null, out _);
            openings.Add(loop);
        }
        if (region.Holes.Count > 0)
            throw Error("SM-E257", "Vent tạo đảo vật liệu rời (vành/spar không nối với khung) — thêm gân nối.");
        return openings;
    }

    public override void Apply(RegenContext ctx)
    {
        var panel = ctx.State.FindPanel(PanelId) ?? throw Error("SM-E230", $"Không tìm thấy panel '{PanelId}'.");
        var openings = Openings(ctx.Tol);
        // Ribs and fill-ins can cover the whole boundary and leave no opening, which is an error.
        if (openings.Count == 0)
            throw Error("SM-E257", "Vent không còn cửa thoáng nào.");

        var bends = ctx.State.Bends.Where(b => b.PanelA == panel.Id || b.PanelB == panel.Id).ToList();
        // 1. inside the current face (and not overlapping holes)
        var faceRemainder = RegionBoolean.Difference(openings, new[] { panel.Outline }.Concat(panel.Holes), ctx.Tol);
        if (faceRemainder.Area > 1e-6)
            throw Error("SM-E252", "Vent ra ngoài mặt hoặc đè lỗ có sẵn.");
        // 2. openings must not touch outline edges that join a bend
        var prongEdges = panel.Outline.Segments().Where(s => bends.Any(b => BendStrip.IsOnAxis(b, panel.Id, s, 1e-6))).ToList();
        // Each opening is checked only at 16 sample points. A sample within 1e-6 of an outline
        // edge on a bend axis rejects the vent.
        var coincident = prongEdges.Any(s => openings.Any(o => o.Sample(16).Any(q => DistanceTo(s, q) <= 1e-6)));
        if (coincident)
            throw Error("SM-E250", "Vent chạm cạnh nối vùng uốn.");
        // post-bool validation: kept results must not split the face into loose pieces
        var result = RegionBoolean.Difference(new[] { panel.Outline }.Concat(panel.Holes), openings, ctx.Tol);
        // The cut face must remain exactly one outer loop.
        if (result.Outer.Count != 1)
            throw Error("SM-E252", "Vent làm mặt rời mảnh.");
        // The rib solid is built before the panel is changed, so its validation errors leave the
        // panel untouched.
        var ribSolid = RibSolid(ctx, openings);
        panel.Outline = result.Outer[0];
        // The holes are replaced as a whole, because the difference carries the old holes through
        // together with any new ones.
        panel.Holes.Clear();
        panel.Holes.AddRange(result.Holes);
        if (ribSolid != null)
            panel.VentRibs.Add(ribSolid);
        ctx.Log(MessageLevel.Info, "SM-I257", Id,
            $"Vent: {openings.Count} cửa, diện tích thoáng {BendMathFacade.Format(openings.Sum(o => o.Area))} mm².");
    }

    /// <summary>Khối gân: tiết diện (biên ∖ cửa) trong dải [Bottom, Top] — chỉ tạo khi Offset≠0 hoặc
    /// độ sâu ≠ bề dày; không thì null.</summary>
    private VentRibSolid? RibSolid(RegenContext ctx, List<Loop2> openings)
    {
        double t = ctx.Thickness;
        // A RibDepth of zero means a depth equal to the sheet thickness.
        double depth = RibDepth > 0 ? RibDepth : t;
        if (RibDepth < 0)
            throw Error("SM-E257", "Độ sâu gân vent phải ≥ 0 (0 = bằng bề dày tấm).");
        // A rib flush with the sheet (full depth, no offset) needs no separate solid.
        if (Math.Abs(depth - t) <= ctx.Tol && Math.Abs(RibOffset) <= ctx.Tol)
            return null;
        // the sheet occupies [−t, 0]; the rib must overlap it
        double top = RibOffset, bottom = RibOffset - depth;
        // This is the overlap of [bottom, top] with [−t, 0]. With t=2, offset 1 and depth 2 the
        // rib spans [−1, 1], giving an overlap of 1, which is accepted. With offset 3 it spans [1,
        // 3], giving −1, which is rejected.
        if (Math.Min(top, 0) - Math.Max(bottom, -t) <= ctx.Tol)
            throw Error("SM-E257", $"Gân vent không chạm lớp tấm (độ lệch {BendMathFacade.Format(RibOffset)} mm, sâu {BendMathFacade.Format(depth)} mm).");
        // The rib cross-section is the vent boundary minus the openings.
        var material = RegionBoolean.Difference(new[] { Boundary.Oriented(true) }, openings, ctx.Tol);
        if (material.IsEmpty)
            return null;
        return new VentRibSolid { FeatureId = Id, Region = material.Loops.ToList(), Top = top, Bottom = bottom };
    }

    private static double DistanceTo(LoopSegment s, Vec2 q)
    {
        var d = s.End - s.Start;
        // The projection parameter is clamped to [0,1], so points beyond the ends measure to an
        // endpoint. For segment (0,0)–(10,0) and q=(12,3), t=1 and the distance is √13 ≈ 3.61.
        double t = Math.Max(0, Math.Min(1, Vec2.Dot(q - s.Start, d) / d.LengthSquared));
        return Vec2.Distance(q, s.Start + d * t);
    }
}

/// <summary>CrossBreak feature.</summary>
[DataContract(Name = "CrossBreak", Namespace = "jaldatec")]
public sealed class CrossBreakFeature : SmFeature
{
    public override string TypeName => "CrossBreak";
    [DataMember(Order = 10)] public string PanelId { get; set; } = "";
    [DataMember(Order = 11)] public List<Vec2> Points { get; set; } = new();
    [DataMember(Order = 12)] public double AngleDeg { get; set; } = 5;
    [DataMember(Order = 13)] public double Radius { get; set; } = 100;
    [DataMember(Order = 14)] public BendDirection Direction { get; set; }

    public override IEnumerable<string> References() => new[] { PanelId };

    /// <summary>Points = [A0, A1, B0, B1]; empty = outline vertices nearest the bounding-box corners.</summary>
    public override void Apply(RegenContext ctx)
    {
        var panel = ctx.State.FindPanel(PanelId) ?? throw Error("SM-E230", $"Không tìm thấy panel '{PanelId}'.");
        Vec2[] pts;
        if (Points.Count == 4)
        {
            // Exactly four points give two lines, A0–A1 and B0–B1.
            pts = Points.ToArray();
        }
        else if (Points.Count == 0)
        {
            var box = panel.Outline.BoundingBox();
            var vertices = panel.Outline.Vertices.Select(v => v.Point).ToList();
            Vec2 Near(Vec2 c) => vertices.OrderBy(v => Vec2.Distance(v, c)).First();
            // In the automatic case, the outline vertices nearest the box min and max form line A,
            // and those nearest the other two box corners form line B. On a rectangle this gives
            // the two diagonals.
            pts = new[] { Near(box.Min), Near(box.Max),
                Near(new Vec2(box.Max.X, box.Min.Y)),
                Near(new Vec2(box.Min.X, box.Max.Y)) };
        }
        else throw Error("SM-E258", "Cross-break cần đúng 4 điểm (hoặc bỏ trống để tự động).");
        // Either line shorter than tol is rejected. In automatic mode this happens when one vertex
        // is nearest to two box corners.
        if (Vec2.Distance(pts[0], pts[1]) < ctx.Tol || Vec2.Distance(pts[2], pts[3]) < ctx.Tol)
            throw Error("SM-E258", "Đường cross-break suy biến.");
        // Panel geometry is not changed; only a mark is appended.
        panel.CrossBreaks.Add(new CrossBreakMark
        {
            FeatureId = Id, A0 = pts[0], A1 = pts[1], B0 = pts[2], B1 = pts[3],
            AngleDeg = AngleDeg, Radius = Radius, Direction = Direction,
        });
    }
}

/// <summary>Gusset feature.</summary>
[DataContract(Name = "Gusset", Namespace = "jaldatec")]
public sealed class GussetFeature : SmFeature
{
    public override string TypeName => "Gusset";
    [DataMember(Order = 10)] public string BendId { get; set; } = "";
    [DataMember(Order = 11)] public List<double> Positions { get; set; } = new();
    [DataMember(Order = 12)] public double LegA { get; set; } = 10;
    [DataMember(Order = 13)] public double LegB { get; set; } = 10;
    [DataMember(Order = 14)] public double Width { get; set; } = 5;
    [DataMember(Order = 15)] public bool Rounded { get; set; }
    [DataMember(Order = 16)] public bool ShowInFlat { get; set; } = true;
    [DataMember(Order = 17, EmitDefaultValue = false)] public double EdgeFillet { get; set; }   // bottom-foot corner radius, rect style only
    public override IEnumerable<string> References() => new[] { BendId };

    public override void Apply(RegenContext ctx)
    {
        var bend = ctx.State.Bends.FirstOrDefault(x => x.Id == BendId)
            ?? throw Error("SM-E010", $"Không tìm thấy bend '{BendId}'.");
        // Hems and bends of 179° or more cannot carry a gusset.
        if (bend.Kind == BendKind.Hem || bend.AngleDeg >= 179)
            throw Error("SM-E259", "Gusset chỉ đặt trên bend góc < 180° (không hem).");
        if (Width <= 0 || LegA <= 0 || LegB <= 0)
            throw Error("SM-E259", "Kích thước gusset phải > 0.");
        // EdgeFillet is checked only for the rectangular style. Rounded gussets use width/2
        // instead.
        if (!Rounded && (EdgeFillet < 0 || EdgeFillet >= Width / 2))        // fillet ≥ width/2 collapses the profile
            throw Error("SM-E259", $"Bán kính vê cạnh gusset phải trong [0, {BendMathFacade.Format(Width / 2)}) mm.");
        // Both legs must reach past the inside setback, which means beyond the bend zone.
        double setback = BendMathFacade.InsideSetback(bend.AngleDeg, bend.InnerRadius);
        if (LegA <= setback || LegB <= setback)
            throw Error("SM-E259", $"Cạnh gusset phải dài hơn setback trong {BendMathFacade.Format(setback)} mm (vượt qua vùng uốn).");
        // For a rounded gusset, the shorter leg beyond the setback must hold the half-width round
        // end. With setback 2, legs 10 and width 5, 8 ≥ 2.5 is accepted.
        if (Rounded && Math.Min(LegA, LegB) - setback < Width / 2)
            throw Error("SM-E259", $"Gusset tròn: phần cạnh ngoài vùng uốn ({BendMathFacade.Format(Math.Min(LegA, LegB) - setback)} mm) phải ≥ nửa bề rộng {BendMathFacade.Format(Width / 2)} mm.");

        // Positions are distances from AxisAStart along the side-A axis. With no positions given,
        // one gusset is placed at the midpoint.
        double length = Vec2.Distance(bend.AxisAStart, bend.AxisAEnd);
        var pos = Positions.Count > 0 ? Positions : new List<double> { length / 2 };
        foreach (double p in pos)
        {
            // The full width must fit on the bend. For a length of 100 and width 5, p must lie in
            // [2.5, 97.5].
            if (p - Width / 2 < -1e-9 || p + Width / 2 > length + 1e-9)
                throw Error("SM-E259", $"Gusset tại {BendMathFacade.Format(p)} mm vượt khỏi chiều dài bend {BendMathFacade.Format(length)} mm.");
            // Two gussets overlap when their centers are closer than their average width. Each
            // position is added right away, so later positions in the same list are checked
            // against earlier ones.
            if (bend.Gussets.Any(g => Math.Abs(g.Position - p) < (g.Width + Width) / 2))
                throw Error("SM-E255", $"Hai gusset chồng nhau tại {BendMathFacade.Format(p)} mm.");
            bend.Gussets.Add(new GussetSpec
            {
                FeatureId = Id, Position = p, LegA = LegA, LegB = LegB, Width = Width,
                Rounded = Rounded, ShowInFlat = ShowInFlat,
                EdgeFillet = Rounded ? 0 : EdgeFillet,
            });
        }
    }

    /// <summary>Derived solids for the Manufacturing display (rect/rounded).</summary>
    public static List<GussetSolid> Solids(PbgState state, PoseSolver.Result pose, double t)
    {
        var list = new List<GussetSolid>();
        foreach (var bend in state.Bends.Where(x => x.Gussets.Count > 0))
        {
            // A bend is skipped unless both joined panels have a pose frame.
            if (!pose.Frames.TryGetValue(bend.PanelA, out var a) || !pose.Frames.TryGetValue(bend.PanelB, out var b))
                continue;
            var ua = (bend.AxisAEnd - bend.AxisAStart).Unit();
            var ub = (bend.AxisBEnd - bend.AxisBStart).Unit();
            double setback = BendMathFacade.InsideSetback(bend.AngleDeg, bend.InnerRadius);
            // The gusset corner sits on the top face (z=0) of panel A for convex bends, otherwise
            // on the bottom face (z=−t).
            double zA = bend.Direction == BendDirection.Convex ? 0 : -t;
            // The legs run perpendicular to each panel's bend axis, in that panel's frame.
            var dirA = a.VectorAt(ua.PerpLeft());
            var dirB = b.VectorAt(ub.PerpRight());
            var axis = a.VectorAt(ua);
            foreach (var g in bend.Gussets)
            {
                var posOnAxis = bend.AxisAStart + ua * g.Position;
                // The corner lies at the gusset position along axis A, offset by the setback to
                // the right of the axis, which is where the two legs meet.
                var corner = a.PointAt(posOnAxis + ua.PerpRight() * setback, zA);
                list.Add(new GussetSolid
                {
                    FeatureId = g.FeatureId, BendId = bend.Id, Corner = corner, DirA = dirA, DirB = dirB,
                    Axis = axis, LegA = g.LegA, LegB = g.LegB, Width = g.Width,
                    EdgeFillet = g.Rounded ? g.Width / 2 : g.EdgeFillet, Rounded = g.Rounded,
                });
            }
        }
        return list;
    }
}
