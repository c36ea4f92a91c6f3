using System.Runtime.Serialization;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Jog (step) sketched.
///
/// Cạnh của profile định vị bước theo 1 trong 3 chuẩn (<see cref="JogDimension"/>): ngược chiều hoặc cùng chiều gập.
/// Giữa là tiết diện chữ Z (hoặc biến thể), mỗi nửa tính bằng đúng dung sai gập dùng chung với Sketched Bend.
/// Giữa luôn dài đúng (canonical là giữa); FixProjectedLength chèn thêm vật liệu để nửa ngoài không co.</summary>
[DataContract(Name = "Jog", Namespace = "jaldatec")]
public sealed class JogFeature : SmFeature
{
    public override string TypeName => "Jog";

    [DataMember(Order = 10)]
    public string PanelId { get; set; } = "";

    [DataMember(Order = 11)]
    public Vec2 LineStart { get; set; }

    [DataMember(Order = 12)]
    public Vec2 LineEnd { get; set; }

    [DataMember(Order = 13)]
    public Vec2 FixedPoint { get; set; }

    [DataMember(Order = 14)]
    public double Offset { get; set; } = 10;

    [DataMember(Order = 15)]
    public JogDimension Dimension { get; set; }

    [DataMember(Order = 16)]
    public double AngleDeg { get; set; } = 90;

    [DataMember(Order = 17)]
    public SketchedBendPosition Position { get; set; }

    [DataMember(Order = 18)]
    public BendDirection Direction { get; set; }

    /// <summary>null = DefaultInnerRadius. Inside Radius trên profile.</summary>
    [DataMember(Order = 19)]
    public double? Radius { get; set; }

    [DataMember(Order = 20)]
    public bool FixProjectedLength { get; set; } = true;

    // Up To Point/Surface: dọc trục pháp tuyến từ dây dẫn — Dimension/Direction giữ nguyên nghĩa.
    [DataMember(Order = 21, EmitDefaultValue = false)]
    public Vec3? UpToPoint { get; set; }

    [DataMember(Order = 22, EmitDefaultValue = false)]
    public Vec3? UpToNormal { get; set; }

    [DataMember(Order = 23, EmitDefaultValue = false)]
    public double SurfaceOffset { get; set; }

    /// <summary>Cao độ đứng đáy của jog (dọc trục pháp tuyến panel), cùng quy ước Up To Point.</summary>
    public static double OffsetToHeight(JogDimension d, BendDirection dir, double z, double t)
        => dir == BendDirection.Up
            ? z - (d == JogDimension.InsideOffset ? -t : 0)
            : (d == JogDimension.InsideOffset ? -t : 0) - z;

    /// <summary>Offset → khoảng offset-reference của giữa. Tính nội bộ, không lộ ra API.</summary>
    public static double ReferenceStep(JogDimension d, double offset, double t)
        => d switch
        {
            JogDimension.OutsideOffset => offset - t,
            JogDimension.InsideOffset => offset + t,
            _ => offset,
        };

    /// <summary>Chiều dài giữa canonical: hRef = (2r + t)(1−cosα) + M·sinα → M = (hRef − (2r + t)(1−cosα))/sinα.</summary>
    public static double MiddleLength(double hRef, double alphaDeg, double r, double t)
    {
        // Angles arrive in degrees; the jog accepts only (0, 180), so sinα is positive and the
        // division never hits zero.
        double a = alphaDeg * Math.PI / 180;
        // Worked example: hRef = 10, α = 90, r = 1, t = 2 gives (2·1 + 2)(1 − 0) = 4, so M = (10 −
        // 4)/1 = 6.
        return (hRef - (2 * r + t) * (1 - Math.Cos(a))) / Math.Sin(a);
    }

    /// <summary>Nửa ngoài được chèn vật liệu: bendedFlat = 2·BA + W.</summary>
    public static double ConsumedFlat(double ba, double w) => 2 * ba + w;

    /// <summary>Chiều dài chiếu của 1 nửa ngoài: (2r + t)·sinα + W·cosα.</summary>
    public static double ProjectedLength(double alphaDeg, double r, double t, double w)
    {
        double a = alphaDeg * Math.PI / 180;
        // At α = 90 the cosine term drops out: r = 1, t = 2 gives a projected length of 4 whatever
        // W is.
        return (2 * r + t) * Math.Sin(a) + w * Math.Cos(a);
    }

    public string MiddlePanelId => Id + ".M";

    public string MovingPanelId => Id + ".P";

    /// <summary>Dịch phần panel nằm ở phía dương của đường chèn một khoảng delta theo n; bend, lỗ, cross break,
    /// form tool và mark ở phía đó dịch theo.</summary>
    internal static void Stretch(RegenContext ctx, Panel p, Vec2 c, Vec2 n, double u0, double delta)
    {
        double tol = ctx.Tol;
        Vec2 shift = n * delta;
        // Signed distance past the insertion line, measured along n from c and then shifted by u0;
        // only points with a positive value move.
        Func<Vec2, double> uOf = q => Vec2.Dot(q - c, n) - u0;
        // Cạnh cong cắt ngang hoặc nằm trên chỗ chèn vật liệu: từ chối.
        Func<Vec2, int> sideOf = q =>
        {
            double v = uOf(q);
            // Points within tol of the line count as on it (0), so a vertex lying exactly on the
            // line stays put and is never split.
            return v > tol ? 1 : v < -tol ? -1 : 0;
        };
        Func<Loop2, Loop2> shiftLoop = l =>
        {
            var vs = new List<LoopVertex>();
            foreach (LoopSegment s in l.Segments())
            {
                int a = sideOf(s.Start), b = sideOf(s.End);
                // An arc whose ends sit on opposite sides cannot be split by linear interpolation,
                // so it is rejected rather than distorted.
                if (s.IsArc && a * b < 0)
                {
                    throw new SmFeatureException("SM-E218",
                        "Cạnh cong cắt ngang chỗ chèn vật liệu của jog — tắt FixProjectedLength.");
                }
                if (s.IsArc && a == 0 && b == 0)
                {
                    throw new SmFeatureException("SM-E218",
                        "Cạnh cong tiếp xúc chỗ chèn vật liệu của jog — tắt FixProjectedLength.");
                }
                Vec2 u = a > 0 ? s.Start + shift : s.Start;
                // A straight edge crossing the line is cut at its crossing point q, and a bridging
                // edge of length delta is inserted between q and q + shift.
                if (a * b < 0)
                {
                    double t0 = uOf(s.Start);
                    double t1 = uOf(s.End);
                    // t0 and t1 have opposite signs here, so t0/(t0 − t1) lies in (0, 1).
                    Vec2 q = Vec2.Lerp(s.Start, s.End, t0 / (t0 - t1));
                    vs.Add(new LoopVertex(u, 0, s.Tag));
                    vs.Add(new LoopVertex(a < 0 ? q : q + shift, 0, s.Tag));
                    vs.Add(new LoopVertex(a < 0 ? q + shift : q, 0, s.Tag));
                }
                else if (a == 0 && b > 0)
                {
                    vs.Add(new LoopVertex(u, 0, s.Tag));
                    // The bulge moves to the vertex that starts the part of the segment that was
                    // shifted; the bridging edge before it stays straight.
                    vs.Add(new LoopVertex(s.Start + shift, s.Bulge, s.Tag));
                }
                else if (a > 0 && b == 0)
                {
                    vs.Add(new LoopVertex(u, s.Bulge, s.Tag));
                    vs.Add(new LoopVertex(s.End + shift, 0, s.Tag));
                }
                else
                {
                    vs.Add(new LoopVertex(u, s.Bulge, s.Tag));
                }
            }
            // Merging drops the zero-length or collinear vertices that the insertion leaves
            // behind.
            return LoopTools.Merge(new Loop2(vs), tol, true);
        };

        foreach (Bend b in ctx.State.Bends.Where(b => b.PanelA == p.Id || b.PanelB == p.Id))
        {
            bool isA = b.PanelA == p.Id;
            Vec2 s = isA ? b.AxisAStart : b.AxisBStart, e = isA ? b.AxisAEnd : b.AxisBEnd;
            int a = sideOf(s), bb = sideOf(e);
            // A bend axis that straddles the insertion would need stretching, which is not
            // supported.
            if (a * bb < 0)
            {
                throw new SmFeatureException("SM-E210", $"Jog cắt qua bend có sẵn {b.Id}.");
            }
            // Axes lying wholly on or behind the line stay unchanged; an axis touching the line at
            // one end and ahead at the other is shifted whole.
            if (a <= 0 && bb <= 0)
            {
                continue;
            }
            if (isA)
            {
                b.AxisAStart += shift;
                b.AxisAEnd += shift;
                if (b.StripRegion is not null)
                {
                    // Only the A side's strip region moves with its axis; the B side is updated
                    // through its axis alone.
                    b.StripRegion = b.StripRegion.Select(l => l.Transform(new Xform2(shift, Vec2.UnitX, false))).ToList();
                }
            }
            else
            {
                b.AxisBStart += shift;
                b.AxisBEnd += shift;
            }
        }

        p.Outline = shiftLoop(p.Outline);
        var holes = p.Holes.Select(shiftLoop).ToList();
        p.Holes.Clear();
        p.Holes.AddRange(holes);
        var cbs = p.CrossBreaks
            .Select(cb => new CrossBreakMark
            {
                FeatureId = cb.FeatureId,
                AngleDeg = cb.AngleDeg,
                Radius = cb.Radius,
                Direction = cb.Direction,
                A0 = uOf(cb.A0) > tol ? cb.A0 + shift : cb.A0,
                A1 = uOf(cb.A1) > tol ? cb.A1 + shift : cb.A1,
                B0 = uOf(cb.B0) > tol ? cb.B0 + shift : cb.B0,
                B1 = uOf(cb.B1) > tol ? cb.B1 + shift : cb.B1,
            })
            .ToList();
        p.CrossBreaks.Clear();
        p.CrossBreaks.AddRange(cbs);
        var forms0 = p.Forms.ToList();
        p.Forms.Clear();
        foreach (FormPlacement f in forms0)
        {
            // Xét mọi điểm mẫu của footprint: nằm cả hai phía thì từ chối, hoàn toàn phía dương thì dịch theo.
            double evMin = f.Footprint.Sample(16).Min(uOf), evMax = f.Footprint.Sample(16).Max(uOf);
            if (evMin < -tol && evMax > tol)
            {
                throw new SmFeatureException("SM-E250",
                    $"Chỗ chèn vật liệu của jog cắt qua form tool {f.FeatureId}.");
            }
            if (evMin >= -tol && evMax > tol)
            {
                f.Insert += shift;
            }
            p.Forms.Add(f);
        }

        // Marks move whole, decided by their bounding-box centre, so a mark straddling the line is
        // never rejected.
        var marks = p.Marks.Select(m => uOf((m.BoundingBox().Item1 + m.BoundingBox().Item2) / 2) > 0
            ? m.Transform(new Xform2(shift, Vec2.UnitX, false)) : m).ToList();
        p.Marks.Clear();
        p.Marks.AddRange(marks);
    }

    public override IEnumerable<string> References() => new[] { PanelId };

    public override void Apply(RegenContext ctx)
    {
        // The negated form also rejects NaN.
        if (!(AngleDeg > 0 && AngleDeg < 180))
        {
            throw Error("SM-E204", "Góc jog phải trong (0, 180).");
        }
        Panel p = ctx.State.FindPanel(PanelId) ?? throw Error("SM-E230", $"Không tìm thấy panel '{PanelId}'.");
        double t = ctx.Thickness;
        double r = Radius ?? ctx.Part.Settings.DefaultInnerRadius;
        double alphaRad = AngleDeg * Math.PI / 180;

        double offset = Offset;
        // Up To Point/Surface: cao độ đích quy đổi qua OffsetToHeight — Dimension và Direction giữ nguyên nghĩa;
        // điểm/mặt đích nằm sai phía của panel là lỗi (không tự đổi Direction).
        if (UpToPoint is Vec3 dp)
        {
            Frame3 fr = CornerTools.Solve(ctx).Frames.TryGetValue(PanelId, out Frame3 f0)
                ? f0 : throw Error("SM-E230", $"Panel '{PanelId}' chưa có tư thế.");
            if (UpToNormal is Vec3 nn && (nn.Length < 1e-12
                || Math.Abs(Math.Abs(Vec3.Dot(nn.Unit(), fr.ZAxis)) - 1) > 1e-6))
            {
                throw Error("SM-E223",
                    $"Mặt đích Up To Surface không song song với panel {PanelId}.");
            }
            offset = OffsetToHeight(Dimension, Direction, fr.ToLocal(dp).Z, t) + SurfaceOffset;
            // A target on the wrong side gives a height ≤ tol; Direction is left for the user to
            // change, never flipped automatically.
            if (!(offset > ctx.Tol))
            {
                throw Error("SM-E222",
                    $"Điểm/mặt đích nằm sai phía hoặc trên chính mặt panel (offset {BendMathFacade.Format(offset)} mm) — đổi Direction.");
            }
        }
        double hRef = ReferenceStep(Dimension, offset, t);
        double middle = MiddleLength(hRef, AngleDeg, r, t);
        if (!(middle > ctx.Tol))
        {
            // This is the offset at which middle reaches zero: the bend-only rise plus the gap
            // between Offset and hRef for the chosen Dimension.
            double minOffset = (2 * r + t) * (1 - Math.Cos(alphaRad)) + (offset - hRef);
            throw Error("SM-E217",
                $"Jog quá thấp cho góc/bán kính này: cần Offset > {BendMathFacade.Format(minOffset)} mm.");
        }

        var (lineA, lineB) = SketchedBendFeature.Frame(LineStart, LineEnd, FixedPoint, ctx.Tol);
        double ba = BendSplitter.Allowance(ctx, AngleDeg, r, null);
        // Bend thứ nhất từ tangentA tới tangentA + ba, đoạn giữa dài middle, rồi bend thứ hai tới tangentB.
        double tangentA = SketchedBendFeature.TangentA(Position, AngleDeg, r, t, ba);
        double midEnd = tangentA + ba + middle;
        double tangentB = midEnd + ba;

        if (FixProjectedLength)
        {
            // delta is the extra flat material needed so the jog's projected length equals the
            // flat it consumes; it is zero or negative when the jog already fits.
            double delta = ConsumedFlat(ba, middle) - ProjectedLength(AngleDeg, r, t, middle);
            if (delta > ctx.Tol)
            {
                // Stretching has to happen before splitting, because BendSplitter works on the
                // outline and bends that Stretch has already moved.
                Stretch(ctx, p, LineStart, lineB, tangentB, delta);
            }
            // The panel is looked up again by its id after stretching instead of reusing the
            // earlier reference.
            p = ctx.State.FindPanel(PanelId)!;
        }

        // The second bend runs opposite to the first so the far flat comes out parallel to the
        // panel, giving the Z shape.
        BendDirection inner = Direction == BendDirection.Up ? BendDirection.Down : BendDirection.Up;
        string idFirst = MiddlePanelId;
        var first = BendSplitter.Apply(ctx, p, LineStart, lineA, lineB, tangentA, tangentA + ba, Id, $"{Id}:b1", $"{Id}.B1",
            idFirst, AngleDeg, r, Direction, null, BendKind.Jog);
        string idSecond = MovingPanelId;
        // The second bend splits only the moving panel left by the first, and midEnd is measured
        // on the same line frame.
        BendSplitter.Apply(ctx, first.Moving, LineStart, lineA, lineB, midEnd, midEnd + ba, Id, $"{Id}:b2", $"{Id}.B2",
            idSecond, AngleDeg, r, inner, null, BendKind.Jog);
    }
}
