using System.Runtime.Serialization;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>
/// Nối một flange trên một cạnh thẳng của panel: lùi cạnh, tạo panel flange và bend nối
/// với chiều dài flange theo gốc đo, có relief khi dùng offset đầu/cuối.
/// </summary>
[DataContract(Name = "EdgeFlange", Namespace = "jaldatec")]
public sealed class EdgeFlangeFeature : SmFeature
{
    public override string TypeName => "EdgeFlange";

    /// <summary>Tham chiếu: tag hình học của cạnh gốc.</summary>
    [DataMember(Order = 10)] public string EdgeTag { get; set; } = "";
    [DataMember(Order = 11)] public double AngleDeg { get; set; } = 90;
    /// <summary>Chiều dài flange đo theo <see cref="LengthOrigin"/> — kiểu Inventor.</summary>
    [DataMember(Order = 12)] public double Length { get; set; } = 20;
    [DataMember(Order = 13)] public FlangeLengthOrigin LengthOrigin { get; set; }
    [DataMember(Order = 14)] public FlangePosition Position { get; set; }
    [DataMember(Order = 15)] public BendDirection Direction { get; set; }
    [DataMember(Order = 16)] public double? Radius { get; set; }
    [DataMember(Order = 17)] public BendAllowanceSpec? AllowanceOverride { get; set; }
    /// <summary>Offset đầu dọc theo cạnh gốc.</summary>
    [DataMember(Order = 18)] public double StartOffset { get; set; }
    [DataMember(Order = 19)] public double EndOffset { get; set; }
    [DataMember(Order = 20, EmitDefaultValue = false)] public ReliefSpec? ReliefOverride { get; set; }

    /// <summary>Profile kiểu Inventor — các vòng 2D trong hệ "cánh" (x dọc
    /// cạnh, y=0 ở tiếp tuyến). Null = cánh phẳng + relief
    /// (<see cref="StartOffset"/>/<see cref="EndOffset"/>).</summary>
    [DataMember(Order = 21, EmitDefaultValue = false)]
    public List<Loop2>? Profile { get; set; }

    /// <summary>Gương profile theo bề rộng flange (x → w − x).</summary>
    [DataMember(Order = 22, EmitDefaultValue = false)] public bool ProfileMirrored { get; set; }

    /// <summary>
    /// The panel and bend ids come from the feature id, so regenerating gives stable ids.
    /// </summary>
    public string NewPanelId => Id + ".P";
    public string BendId => Id + ".B";

    /// <summary>Khoảng lùi cạnh gốc theo vị trí flange.</summary>
    public static double TangentOffset(FlangePosition pos, double alphaDeg, double r, double t) =>
        pos switch
        {
            FlangePosition.MaterialInside or FlangePosition.BendFromVirtualSharp
                => BendMathFacade.OutsideSetback(alphaDeg, r, t),
            FlangePosition.MaterialOutside => BendMathFacade.InsideSetback(alphaDeg, r),
            FlangePosition.TangentToBend => r + t,
            _ => 0,
        };

    /// <summary>Phần phẳng thật của flange = chiều dài đặt trừ setback theo gốc đo.</summary>
    public static double FlatFlangeLength(FlangeLengthOrigin origin, double length, double alphaDeg, double r, double t) =>
        origin switch
        {
            FlangeLengthOrigin.OuterVirtualSharp => length - BendMathFacade.OutsideSetback(alphaDeg, r, t),
            FlangeLengthOrigin.InnerVirtualSharp => length - BendMathFacade.InsideSetback(alphaDeg, r),
            _ => length,
        };

    public override IEnumerable<string> References() => new[] { EdgeTag };

    public override void Apply(RegenContext ctx)
    {
        // The negated form also rejects NaN, because every comparison with NaN is false. The upper
        // bound keeps the angle just under 180.
        if (!(AngleDeg > 0 && AngleDeg <= 179.999)) throw Error("SM-E204", "Góc flange phải trong (0, 180).");

        var found = ctx.State.FindEdge(EdgeTag) ?? throw Error("SM-E010", $"Không tìm thấy cạnh '{EdgeTag}' (tham chiếu mất).");
        if (ctx.IsEdgeUsed(EdgeTag)) throw Error("SM-E202", $"Cạnh '{EdgeTag}' đã nối với một bend.");
        var (a, i) = found;
        var edge = a.Outline.Segment(i);
        if (edge.IsArc) throw Error("SM-E205", "Edge flange trên cạnh cong chưa hỗ trợ (WP-SM-12).");

        double t = ctx.Thickness;
        double r = Radius ?? ctx.Part.Settings.DefaultInnerRadius;
        if (Position == FlangePosition.TangentToBend && AngleDeg < 90 - 1e-9)
            throw Error("SM-E203", $"Tangent to Bend chỉ dùng cho flange gập từ 90° trở lên (góc hiện {BendMathFacade.Format(AngleDeg)}°).");

        double s = TangentOffset(Position, AngleDeg, r, t);            // s: lùi vuông góc cạnh gốc
        double len = FlatFlangeLength(LengthOrigin, Length, AngleDeg, r, t);  // chiều dài phẳng của cánh
        // Profile tự chứa chiều dài — KHÔNG kiểm ở đây; kiểm trong ProfilePanel.
        if (Profile == null && len <= ctx.Tol) throw Error("SM-E201", $"Flange quá ngắn: phần phẳng còn {BendMathFacade.Format(len)} mm.");

        var dir = (edge.End - edge.Start).Unit();
        var inward = dir.PerpLeft();
        double alongLen = Vec2.Distance(edge.Start, edge.End);
        // The offsets must leave more than tolerance of edge length for the flange width.
        if (StartOffset < 0 || EndOffset < 0 || StartOffset + EndOffset >= alongLen - ctx.Tol)
            throw Error("SM-E213", $"Offset đầu/cuối flange không hợp lệ (tổng phải nhỏ hơn chiều dài cạnh {BendMathFacade.Format(alongLen)} mm).");
        // An offset within tolerance counts as zero, so the end is flanged to the corner and no
        // relief is cut there.
        bool fullStart = StartOffset <= ctx.Tol, fullEnd = EndOffset <= ctx.Tol;
        Vec2 p0, p1;
        if (fullStart && fullEnd)
        {
            var (q0, q1) = OffsetEdge(a.Outline, i, inward * s, ctx.Tol);
            p0 = q0; p1 = q1;
            if (Vec2.Distance(p0, p1) <= ctx.Tol || Vec2.Dot(p1 - p0, dir) <= 0)
                throw Error("SM-E206", $"Lùi cạnh {BendMathFacade.Format(s)} mm làm panel suy biến.");
            // All trims must run before ReplaceEdge. They search for bends by the edge's original
            // end points, which ReplaceEdge overwrites.
            TrimNeighbourBend(ctx, a, edge.Start, p0);
            TrimNeighbourBend(ctx, a, edge.End, p1);
            // The relief tags ":rp0" and ":rp1" go on the vertex that TrimParentBend inserts into
            // the parent-side panel.
            TrimParentBend(ctx, a, edge.Start, p0, Id + ":rp0");
            TrimParentBend(ctx, a, edge.End, p1, Id + ":rp1");
            ReplaceEdge(a, i, p0, p1);
        }
        else
        {
            (p0, p1) = PartialEdge(ctx, a, i, s, alongLen, fullStart, fullEnd);
        }
        // Chiều rộng theo đường nối THẬT (cạnh straight).
        double w = Vec2.Distance(p0, p1);

        // Hai tùy chọn: profile tự vẽ hoặc cánh phẳng.
        Panel newPanel;
        if (Profile == null)
        {
            var flangeLoop = new Loop2(new[]
            {
                new LoopVertex(new Vec2(0, -len), 0, Id + ":far"),
                new LoopVertex(new Vec2(w, -len), 0, Id + ":side1"),
                new LoopVertex(new Vec2(w, 0), 0, Id + ":tan"),
                new LoopVertex(new Vec2(0, 0), 0, Id + ":side0"),
            });
            newPanel = new Panel(NewPanelId, flangeLoop, createdBy: Id);
        }
        else
        {
            // Length − len is the setback implied by the length origin, and it becomes the
            // profile's base offset. Example: Length 20 with a flat length of 17 gives d = 3.
            newPanel = ProfilePanel(ctx, w, Length - len);
        }
        ctx.State.Panels.Add(newPanel);

        ctx.State.Bends.Add(new Bend
        {
            Id = BendId,
            CreatedBy = Id,
            PanelA = a.Id,
            PanelB = NewPanelId,
            AxisAStart = p0,
            AxisAEnd = p1,
            AxisBStart = new Vec2(0, 0),
            AxisBEnd = new Vec2(w, 0),
            AngleDeg = AngleDeg,
            InnerRadius = r,
            Direction = Direction,
            AllowanceOverride = AllowanceOverride,
        });

        ctx.MarkEdgeUsed(EdgeTag);
        // Marking the tangent edge as used stops a later edge flange from being placed on the bend
        // line.
        ctx.MarkEdgeUsed(Id + ":tan");   // không cho edge flange lên đường tiếp tuyến
    }

    /// <summary>Độ lệch để đổi profile sang panel:
    /// <c>baseOffset = Length − phần phẳng theo gốc đo hiện hành</c>.</summary>
    public double ProfileBaseOffset(double thickness, double defaultRadius)
    {
        double r = Radius ?? defaultRadius;
        return Length - FlatFlangeLength(LengthOrigin, Length, AngleDeg, r, thickness);
    }

    /// <summary>Đổi vòng của panel flange về hệ profile (y = baseOffset − y, đảo bulge, bỏ tag).</summary>
    public static Loop2 PanelToProfile(Loop2 loop, double baseOffset) =>
        new(loop.Vertices.Select(v => new LoopVertex(
            new Vec2(v.Point.X, baseOffset - v.Point.Y), -v.Bulge, null)));

    private Panel ProfilePanel(RegenContext ctx, double w, double d)
    {
        // Đổi mọi vòng profile sang hệ panel; mirror nếu cần.
        var profiles = Profile!.Where(l => l != null && l.Count >= 2)
            .Select(l => new Loop2(l.Vertices.Select(v => new LoopVertex(
                new Vec2(ProfileMirrored ? w - v.Point.X : v.Point.X, d - v.Point.Y),
                ProfileMirrored ? v.Bulge : -v.Bulge, null))))
            .ToList();
        if (profiles.Count == 0) throw Error("SM-E221", "Profile flange rỗng.");
        // Vòng ngoài trước cho boolean; ta sẽ tự đặt góc/tag trên kết quả.
        var ordered = profiles.OrderByDescending(l => l.Area).Select((l, k) => l.Oriented(ccw: k == 0)).ToList();
        // This large rectangle keeps only the part of the profile with y ≤ 0 in panel coordinates.
        // Anything on the bend side of the tangent line is cut away.
        var rec = Loop2.Rectangle(-1e6, -1e6, 1e6, 0);
        var fr = RegionBoolean.Intersection(ordered, new[] { rec }, ctx.Tol);
        if (fr.Outer.Count != 1)
            throw Error("SM-E221",
                $"Profile flange sau khi bỏ phần trong vùng uốn {(fr.Outer.Count == 0 ? "rỗng" : $"rời thành {fr.Outer.Count} mảnh")}.");
        var outer = fr.Outer[0];
        // Chân profile phải nằm trên đường TIẾP TUYẾN y=0 và phủ đúng chiều rộng flange.
        var footSegs = outer.Segments().Where(s =>
            !s.IsArc && Math.Abs(s.Start.Y) <= 1e-6 && Math.Abs(s.End.Y) <= 1e-6).ToList();
        double footMinX = footSegs.Count == 0 ? double.NaN : footSegs.Min(s => Math.Min(s.Start.X, s.End.X));
        double footMaxX = footSegs.Count == 0 ? double.NaN : footSegs.Max(s => Math.Max(s.Start.X, s.End.X));
        // The foot must start at x = 0, end at x = w, and its lengths must sum to w. A gapped or
        // overlapping foot fails the sum test even when both ends line up.
        if (footSegs.Count == 0 || Math.Abs(footMinX) > 1e-6 || Math.Abs(footMaxX - w) > 1e-6
            || Math.Abs(footSegs.Sum(s => s.Length) - w) > 1e-6)
            throw Error("SM-E221",
                $"Chân profile flange trên đường tiếp tuyến phải phủ đúng bề rộng {BendMathFacade.Format(w)} mm " +
                $"(đang {(footSegs.Count == 0 ? "không chạm" : $"{BendMathFacade.Format(footMinX)} → {BendMathFacade.Format(footMaxX)}")}).");
        // Bỏ điểm trên cạnh thẳng nối tiếp nhau trước khi gắn tag.
        outer = LoopTools.Merge(outer, ctx.Tol);
        // The flange spans negative y from the tangent line. The segment whose midpoint has the
        // lowest y is therefore the one farthest from the bend, and only that one gets the ":far"
        // tag.
        int far = Enumerable.Range(0, outer.Count).OrderBy(k => outer.Segment(k).PointAt(0.5).Y).First();
        // Gắn tag đặc biệt: cạnh ngang ở tiếp tuyến = Id+":tan"; cạnh xa nhất = Id+":far".
        var verts = outer.Vertices.Select((v, k) =>
        {
            var s = outer.Segment(k);
            // Every straight segment lying on y = 0 gets the ":tan" tag, so one or more foot
            // pieces all become tangent edges.
            bool tan = !s.IsArc && Math.Abs(s.Start.Y) <= 1e-6 && Math.Abs(s.End.Y) <= 1e-6;
            return v.WithTag(tan ? Id + ":tan" : k == far ? Id + ":far" : Id + ":p" + k);
        });
        var np = new Panel(NewPanelId, new Loop2(verts), createdBy: Id);
        foreach (var h in fr.Holes) np.Holes.Add(h.Oriented(ccw: false));   // lỗ trong phần thẳng của profile giữ nguyên
        return np;
    }

    // ---------- đồng bộ cạnh kề / vòng bend ----------

    /// <summary>
    /// Nếu mút <paramref name="oldVertex"/> của panel cha là mút trục một bend (panel cha ở phía A)
    /// thì dời mút trục tới đỉnh mới và dời cạnh bên tương ứng của panel kề theo cùng độ dịch.
    /// </summary>
    private static void TrimNeighbourBend(RegenContext ctx, Panel a, Vec2 oldVertex, Vec2 newVertex)
    {
        // The trim is skipped when the corner did not move, so bends at an unshifted end stay
        // untouched.
        if (oldVertex.EpsilonEquals(newVertex, ctx.Tol)) return;
        foreach (var o in ctx.State.Bends)
        {
            if (o.PanelA != a.Id) continue;
            bool atStart = o.AxisAStart.EpsilonEquals(oldVertex, 1e-6);
            bool atEnd = o.AxisAEnd.EpsilonEquals(oldVertex, 1e-6);
            if (!atStart && !atEnd) continue;
            var axis = (o.AxisAEnd - o.AxisAStart).Unit();
            // The shift is the corner's movement projected onto this bend's axis. The
            // cross-product check below requires that movement to lie on the axis.
            double shift = Vec2.Dot(newVertex - oldVertex, axis);
            // Đỉnh góc KHÔNG nằm trên trục của bend kề: phải từ chối thay vì co cạnh.
            if (Math.Abs(Vec2.Cross(axis, newVertex - oldVertex)) > 1e-6)
                throw new SmFeatureException("SM-E208",
                    $"Đỉnh góc không nằm trên trục bend {o.Id} — góc chưa hỗ trợ.");
            var pb = ctx.State.FindPanel(o.PanelB);
            if (pb == null) continue;
            var axisB = (o.AxisBEnd - o.AxisBStart).Unit();
            Vec2 endB = atStart ? o.AxisBStart : o.AxisBEnd;
            bool contShared = ctx.State.Bends.Any(x =>
                !ReferenceEquals(x, o) && (x.PanelA == pb.Id || x.PanelB == pb.Id)
                && TouchesSide(x, pb.Id, endB, axisB));
            if (contShared)
            {
                // Panel kề có bend khác ở cạnh bên: chỉ cảnh báo, vẫn dời cạnh bên.
                ctx.Log(MessageLevel.Warning, "SM-W331", "",
                    $"Flange {pb.Id} có bend khác ở cạnh bên — góc chưa cắt theo chuỗi.");
            }
            var verts = pb.Outline.Vertices;
            var outline = new Loop2(verts);
            // Dời CẢ ĐOẠN cạnh bên của flange kề (mọi đỉnh nằm trên đường vuông góc trục qua mút).
            for (int k = 0; k < verts.Count; k++)
                if (Math.Abs(Vec2.Dot(verts[k].Point - endB, axisB)) <= 1e-6)
                    outline.Vertices[k] = verts[k].WithPoint(verts[k].Point + axisB * shift);
            pb.Outline = outline;
            if (atStart) { o.AxisAStart = newVertex; o.AxisBStart += axisB * shift; }
            else { o.AxisAEnd = newVertex; o.AxisBEnd += axisB * shift; }
            // Width is checked only after the axis ends move. A shift that reaches or passes the
            // other end collapses the bend and is rejected.
            if (Vec2.Distance(o.AxisAStart, o.AxisAEnd) <= ctx.Tol)
                throw new SmFeatureException("SM-E209",
                    $"Flange kề {pb.Id} bị cắt hết chiều rộng.");
        }
    }

    /// <summary>Tương tự cho bend mà panel là phía B: dời mút trục và tách cạnh của panel phía A tại điểm mới.</summary>
    private static void TrimParentBend(RegenContext ctx, Panel a, Vec2 oldVertex, Vec2 newVertex, string reliefTag)
    {
        if (oldVertex.EpsilonEquals(newVertex, ctx.Tol)) return;
        foreach (var o in ctx.State.Bends)
        {
            if (o.PanelB != a.Id) continue;
            bool atStart = o.AxisBStart.EpsilonEquals(oldVertex, 1e-6);
            bool atEnd = o.AxisBEnd.EpsilonEquals(oldVertex, 1e-6);
            if (!atStart && !atEnd) continue;
            var axisB = (o.AxisBEnd - o.AxisBStart).Unit();
            // Đỉnh góc phải nằm trên trục bend kề (xem nhánh axis-A ở trên) — không co trục oblique.
            if (Math.Abs(Vec2.Cross(axisB, newVertex - oldVertex)) > 1e-6)
                throw new SmFeatureException("SM-E208",
                    $"Đỉnh góc không nằm trên trục bend {o.Id} — góc chưa hỗ trợ.");
            double shiftU = Vec2.Dot(newVertex - oldVertex, axisB);
            var pa = ctx.State.FindPanel(o.PanelA);
            if (pa == null) continue;
            var axis = (o.AxisAEnd - o.AxisAStart).Unit();
            Vec2 endA = atStart ? o.AxisAStart : o.AxisAEnd;
            // The parent-side axis end moves by the same distance along its own axis, so both
            // sides of the bend stay equal in length.
            Vec2 otherA = endA + axis * shiftU;
            if (atStart) { o.AxisBStart = newVertex; o.AxisAStart = otherA; }
            else { o.AxisBEnd = newVertex; o.AxisAEnd = otherA; }
            if (Vec2.Distance(o.AxisAStart, o.AxisAEnd) <= ctx.Tol)
                throw new SmFeatureException("SM-E209",
                    $"Bend {o.Id} bị cắt hết chiều rộng.");
            // The parent panel's edge is split at the new axis end instead of moving a vertex, so
            // the rest of that edge beyond the bend remains.
            SplitEdgeAt(pa, endA, otherA, reliefTag);
        }
    }

    /// <summary>Thêm đỉnh <paramref name="cut"/> trên cạnh thẳng có mút <paramref name="end"/>.</summary>
    private static void SplitEdgeAt(Panel p, Vec2 end, Vec2 cut, string tag)
    {
        int n = p.Outline.Count;
        var verts = p.Outline.Vertices;
        for (int k = 0; k < n; k++)
        {
            var seg = p.Outline.Segment(k);
            if (seg.IsArc) continue;
            var dir = seg.End - seg.Start;
            double len = dir.Length;
            if (len <= 1e-9) continue;
            var u = dir / len;
            double tc = Vec2.Dot(cut - seg.Start, u);
            if (Math.Abs(Vec2.Cross(u, cut - seg.Start)) > 1e-6) continue;
            if (Math.Abs(Vec2.Cross(u, end - seg.Start)) > 1e-6) continue;
            // The cut must fall strictly inside the segment. A cut at either end point would add a
            // duplicate vertex.
            if (tc <= 1e-6 || tc >= len - 1e-6) continue;
            double te = Vec2.Dot(end - seg.Start, u);
            var loop = new Loop2(verts);
            // When the known end is this segment's end, the cut goes after the start vertex and
            // carries the relief tag.
            if (te >= len - 1e-6) loop.Vertices.Insert(k + 1, new LoopVertex(cut, 0, tag));
            else if (te <= 1e-6) { loop.Vertices.Insert(k + 1, new LoopVertex(cut, 0, verts[k].Tag)); loop.Vertices[k] = verts[k].WithTag(tag); }
            else continue;
            p.Outline = loop;
            return;
        }
    }

    /// <summary>Flange không phủ hết cạnh gốc: thay cạnh gốc bằng chuỗi đỉnh gồm phần còn lại,
    /// relief và đoạn lùi; trả về hai mút trục bend trên panel gốc.</summary>
    private (Vec2 P0, Vec2 P1) PartialEdge(RegenContext ctx, Panel a, int i, double s, double len,
        bool fullStart, bool fullEnd)
    {
        double t = ctx.Thickness;
        var edge = a.Outline.Segment(i);
        var dir = (edge.End - edge.Start).Unit();
        var inward = dir.PerpLeft();
        // Maps edge-local coordinates to panel space: u runs along the edge from its start and v
        // runs inward. Example: EdgePoint(5, 2) is 5 along the edge and 2 inward.
        Vec2 EdgePoint(double u, double v) => edge.Start + dir * u + inward * v;
        var spec = ReliefOverride ?? ctx.Part.Settings.AutoRelief;
        double w = spec.Width(t), d = spec.Depth(t);
        if (spec.Type != ReliefType.None && w <= ctx.Tol)
            throw Error("SM-E214", "Bề rộng relief phải > 0.");
        if (spec.Type == ReliefType.None)
            ctx.Log(MessageLevel.Warning, "SM-W340", Id,
                "Flange không có relief — vật liệu sẽ bị xé ở đầu vùng uốn khi gập.");

        double u0 = StartOffset, u1 = len - EndOffset;
        // Chỉ lùi cả cạnh khi có ít nhất một mút đầy đủ
        Vec2 p0, p1;
        if (!fullStart && !fullEnd)
        {
            // When neither end is full these values are never read. Both outline ends then come
            // from EdgePoint at the offset positions.
            p0 = p1 = Vec2.Zero;
        }
        else
        {
            var (q0, q1) = OffsetEdge(a.Outline, i, inward * s, ctx.Tol);
            p0 = q0; p1 = q1;
        }
        var verts = new List<LoopVertex>();
        string stTag = a.Outline.Vertices[i].Tag ?? EdgeTag;
        var outline_p0 = fullStart ? p0 : EdgePoint(u0, s);
        var outline_p1 = fullEnd ? p1 : EdgePoint(u1, s);

        // Mút đầu
        if (fullStart)
        {
            // Bend kề nối ở mút này được dời theo trục của chính nó.
            TrimNeighbourBend(ctx, a, edge.Start, outline_p0);
            TrimParentBend(ctx, a, edge.Start, outline_p0, Id + ":rp0");
            verts.Add(new LoopVertex(outline_p0, 0, stTag));
        }
        else
        {
            // A relief slot at the start reaches back by w from u0. With an offset smaller than w,
            // the slot would run past the start of the edge.
            if (spec.Type != ReliefType.None && u0 < w - ctx.Tol)
                throw Error("SM-E213", $"Offset đầu {BendMathFacade.Format(u0)} mm nhỏ hơn bề rộng relief {BendMathFacade.Format(w)} mm — đặt 0 hoặc ≥ bề rộng relief.");
            verts.Add(new LoopVertex(edge.Start, 0, Id + ":rem0"));
            verts.AddRange(Relief(spec, u0, s, w, d, start: true, EdgePoint, Id + ":rlf0:"));
            verts.Add(new LoopVertex(outline_p0, 0, stTag));
        }

        // Mút cuối
        if (!fullEnd)
        {
            if (spec.Type != ReliefType.None && len - u1 < w - ctx.Tol)
                throw Error("SM-E213", $"Offset cuối {BendMathFacade.Format(len - u1)} mm nhỏ hơn bề rộng relief {BendMathFacade.Format(w)} mm — đặt 0 hoặc ≥ bề rộng relief.");
            var relief = Relief(spec, u1, s, w, d, start: false, EdgePoint, Id + ":rlf1:");
            if (relief.Count > 0) verts.AddRange(relief); else verts.Add(new LoopVertex(outline_p1, 0, Id + ":rlf1:0"));
            // The last vertex begins the remaining stretch of the original edge, so it is retagged
            // ":rem1" to mark that stretch.
            verts[verts.Count - 1] = verts[verts.Count - 1].WithTag(Id + ":rem1");
        }
        else
        {
            TrimNeighbourBend(ctx, a, edge.End, outline_p1);
            TrimParentBend(ctx, a, edge.End, outline_p1, Id + ":rp1");
        }

        // Ghép vào panel gốc
        int n = a.Outline.Count;
        var src = a.Outline.Vertices.ToList();
        int jNextEnd = (i + 1) % n;
        // For a full end, the vertex after edge i is moved onto the offset line. This must happen
        // before RemoveAt(i) shifts the indices.
        if (fullEnd) src[jNextEnd] = src[jNextEnd].WithPoint(outline_p1);
        src.RemoveAt(i);
        // The original vertex i is replaced by the chain built above: the remaining piece, the
        // relief, and the offset ends.
        src.InsertRange(i, verts);
        // kẹp đỉnh trùng
        for (int k = src.Count - 1; k >= 0 && src.Count > 3; k--)
            if (Vec2.Distance(src[k].Point, src[(k + 1) % src.Count].Point) <= ctx.Tol)
                src.RemoveAt(k);
        a.Outline = new Loop2(src);
        // A non-positive signed area means the relief or setback folded or reversed the panel
        // outline.
        if (a.Outline.SignedArea() <= ctx.Tol)
            throw Error("SM-E215", $"Relief/lùi cạnh làm panel {a.Id} suy biến.");

        return (outline_p0, outline_p1);
    }

    /// <summary>
    /// Các đỉnh relief tại vị trí <paramref name="u0"/> dọc cạnh gốc (đầu hoặc cuối flange).
    /// <c>Obround</c>: đáy khe là cung khi đủ sâu; các kiểu khác đáy thẳng.
    /// </summary>
    private static List<LoopVertex> Relief(ReliefSpec spec, double u0, double s, double w, double d, bool start,
        Func<double, double, Vec2> P, string tag)
    {
        var v = new List<LoopVertex>();
        if (spec.Type == ReliefType.None)
        {
            // Không khe: cắt thẳng từ cạnh gốc tới đường lùi.
            if (start) v.Add(new LoopVertex(P(u0, 0), 0, tag + "0"));
            else { v.Add(new LoopVertex(P(u0, s), 0, tag + "0")); v.Add(new LoopVertex(P(u0, 0), 0, tag + "1")); }
            return v;
        }
        double depth = s + d;
        // A rounded bottom is used only when the slot is deeper than half its width. The straight
        // part stops at depth − w/2, and a bulge of −1 adds a half circle of diameter w. Example:
        // s = 2, d = 3, w = 4 gives depth 5 and straight sides to 3, with the arc reaching 5.
        bool obround = spec.Type == ReliefType.Obround && depth > w / 2;
        double midU = obround ? depth - w / 2 : depth;
        double b = obround ? -1 : 0;
        if (start)
        {
            // At the start the slot lies before u0, over [u0 − w, u0]. At the end it lies after
            // u1, over [u1, u1 + w].
            v.Add(new LoopVertex(P(u0 - w, 0), 0, tag + "0"));
            v.Add(new LoopVertex(P(u0 - w, midU), b, tag + "1"));
            v.Add(new LoopVertex(P(u0, midU), 0, tag + "2"));
        }
        else
        {
            v.Add(new LoopVertex(P(u0, s), 0, tag + "0"));
            v.Add(new LoopVertex(P(u0, midU), b, tag + "1"));
            v.Add(new LoopVertex(P(u0 + w, midU), 0, tag + "2"));
            v.Add(new LoopVertex(P(u0 + w, 0), 0, tag + "3"));
        }
        return v;
    }

    private static bool TouchesSide(Bend o, string panelId, Vec2 sidePoint, Vec2 axis)
    {
        // Mút trục của bend ở phía panelId nằm trên cạnh bên qua sidePoint?
        var bs = o.PanelA == panelId ? o.AxisAStart : o.AxisBStart;
        var be = o.PanelA == panelId ? o.AxisAEnd : o.AxisBEnd;
        return Math.Abs(Vec2.Dot(bs - sidePoint, axis)) <= 1e-6 ||
               Math.Abs(Vec2.Dot(be - sidePoint, axis)) <= 1e-6;
    }

    // ---------- hình học cạnh ----------

    /// <summary>Lùi cạnh <paramref name="i"/> theo <paramref name="shift"/>, mút mới là giao với hai cạnh kề.</summary>
    internal static (Vec2 P0, Vec2 P1) OffsetEdge(Loop2 loop, int i, Vec2 shift, double tol)
    {
        var edge = loop.Segment(i);
        var prev = loop.Segment(i - 1);
        var next = loop.Segment(i + 1);
        var s0 = edge.Start + shift;
        var s1 = edge.End + shift;
        // A negligible shift returns the edge unchanged before the arc and parallel checks, so
        // zero setback works beside arcs too.
        if (shift.Length <= tol) return (edge.Start, edge.End);
        if (prev.IsArc || next.IsArc)
            throw new SmFeatureException("SM-E207", "Cạnh kề là cung — chưa hỗ trợ lùi cạnh (WP-SM-09).");
        // The new end points are where the shifted edge line meets the lines of the neighbouring
        // edges. This keeps those edges' directions and changes only their lengths.
        var q0 = IntersectLines(s0, s1, prev.Start, prev.End)
            ?? throw new SmFeatureException("SM-E206", "Cạnh kề song song với cạnh flange.");
        var q1 = IntersectLines(s0, s1, next.Start, next.End)
            ?? throw new SmFeatureException("SM-E206", "Cạnh kề song song với cạnh flange.");
        return (q0, q1);
    }

    /// <summary>Giao hai đường thẳng; null nếu song song.</summary>
    internal static Vec2? IntersectLines(Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1)
    {
        var da = a1 - a0;
        var db = b1 - b0;
        double den = Vec2.Cross(da, db);
        if (Math.Abs(den) < 1e-12) return null;
        // k is the parameter along a0→a1. Example: a from (0, 0) to (2, 0) and b from (1, −1) to
        // (1, 1) give k = 0.5, which is the point (1, 0).
        double k = Vec2.Cross(b0 - a0, db) / den;
        return a0 + da * k;
    }

    /// <summary>Dời hai mút của cạnh <paramref name="i"/> tới <paramref name="p0"/>, <paramref name="p1"/>.</summary>
    private static void ReplaceEdge(Panel a, int i, Vec2 p0, Vec2 p1)
    {
        int n = a.Outline.Count;
        var verts = a.Outline.Vertices;
        var loop = new Loop2(verts);
        loop.Vertices[i] = verts[i].WithPoint(p0);
        // The index wraps modulo n, so for the last edge the end vertex is vertex 0.
        loop.Vertices[(i + 1) % n] = verts[(i + 1) % n].WithPoint(p1);
        a.Outline = loop;
    }
}
