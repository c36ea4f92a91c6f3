using System.Runtime.Serialization;

namespace JaldaTec.Kernel.Geometry;

/// <summary>
/// Đỉnh của loop: điểm + <c>bulge</c> của CẠNH SAU nó (tan(θ/4), LWPOLYLINE
/// convention). <c>Bulge = ±1</c> là nửa đường tròn, 0 là cạnh thẳng.
/// </summary>
[DataContract]
public struct LoopVertex
{
    public LoopVertex(Vec2 point, double bulge = 0, string? tag = null)
    {
        Point = point;
        Bulge = bulge;
        Tag = tag;
    }

    [DataMember(Order = 1)] public Vec2 Point { get; private set; }
    [DataMember(Order = 2)] public double Bulge { get; private set; }
    /// <summary>Hint cho layer trên, vd "skt_conn_3" — null là không có.</summary>
    [DataMember(Order = 3, EmitDefaultValue = false)] public string? Tag { get; private set; }

    public LoopVertex WithPoint(Vec2 p) => new(p, Bulge, Tag);
    public LoopVertex WithTag(string? tag) => new(Point, Bulge, tag);
    /// <summary>
    /// The same 1e-15 threshold as LoopSegment.IsArc keeps vertex and segment classification
    /// consistent.
    /// </summary>
    public bool IsArcStart => Math.Abs(Bulge) > 1e-15;
}

/// <summary>Một cạnh loop (thẳng hoặc cung).</summary>
public readonly struct LoopSegment
{
    public LoopSegment(Vec2 start, Vec2 end, double bulge, string? tag = null)
    {
        Start = start;
        End = end;
        Bulge = bulge;
        Tag = tag;
    }

    public Vec2 Start { get; }
    public Vec2 End { get; }
    public double Bulge { get; }
    public string? Tag { get; }

    /// <summary>Đi ngược lại: cạnh thẳng giống hệt; cung đổi dấu bulge (góc φ→−φ).</summary>
    public LoopSegment Reversed() => new(End, Start, -Bulge, Tag);

    public bool IsArc => Math.Abs(Bulge) > 1e-15;
    /// <summary>Góc quét θ = 4·atan(bulge) (LWPOLYLINE convention) — đổi mút thì đổi dấu θ.</summary>
    public double SweepAngle => 4 * Math.Atan(Bulge);
    /// <summary>
    /// Chord c = 2R·sin(θ/2), so R = c / (2·sin(θ/2)); for bulge 1, θ = π and R = c/2.
    /// </summary>
    public double Radius => IsArc
        ? Math.Abs(Vec2.Distance(Start, End) / (2 * Math.Sin(SweepAngle / 2)))
        : double.PositiveInfinity;

    public Vec2 Center
    {
        get
        {
            var c = Vec2.Distance(Start, End);
            var mid = (Start + End) / 2;
            var axis = (End - Start).Unit();
            var theta = SweepAngle;
            // Khoảng dời từ mid tới tâm = (c/2)*cot(theta/2) — tan có dấu tự lo
            // phía của tâm so với dây cung.
            var d = c / 2 / Math.Tan(theta / 2);
            // For a semicircle, θ/2 = π/2, so tan is effectively infinite, d is about 0 and the
            // center falls on the chord midpoint.
            return mid + axis.PerpLeft() * d;
        }
    }

    public double Length => IsArc ? Math.Abs(SweepAngle) * Radius : Vec2.Distance(Start, End);

    /// <summary>Điểm tại <paramref name="t"/> ∈ [0,1] dọc cạnh (theo góc với cung).</summary>
    public Vec2 PointAt(double t)
    {
        if (!IsArc) return Vec2.Lerp(Start, End, t);
        var c = Center;
        var v = Start - c;
        // Rotating the start radius about the center by a fraction of the signed sweep stays on
        // the arc in the correct turning direction.
        return c + v.Rotate(SweepAngle * t);
    }

    /// <summary>Đóng góp vào diện tích có dấu (shoelace): cạnh thẳng là ½·cross;
    /// cung thêm phần viên ½·R²·(θ − sin θ) — loop tròn 2 cung bulge 1 cộng lại
    /// đúng π·R².</summary>
    public double SignedAreaContribution()
    {
        var linear = 0.5 * Vec2.Cross(Start, End);
        if (!IsArc) return linear;
        var theta = SweepAngle;
        var r = Radius;
        // R²(θ − sin θ)/2 is the circular-segment area; the signed θ makes an arc bulging inward
        // subtract area.
        return linear + 0.5 * r * r * (theta - Math.Sin(theta));
    }
}

/// <summary>
/// Đa tuyến đóng trong một mặt phẳng, CCW là diện tích dương — cạnh thẳng
/// hoặc cung theo bulge của đỉnh.
/// </summary>
[DataContract]
public sealed class Loop2
{
    [DataMember(Order = 1)] public List<LoopVertex> Vertices { get; set; } = new();

    public Loop2() { }
    public Loop2(IEnumerable<LoopVertex> vertices) => Vertices = vertices.ToList();

    public static Loop2 Polygon(params Vec2[] points) =>
        new(points.Select(p => new LoopVertex(p)));

    public static Loop2 Rectangle(double x0, double y0, double x1, double y1) =>
        Polygon(new Vec2(x0, y0), new Vec2(x1, y0), new Vec2(x1, y1), new Vec2(x0, y1));

    /// <summary>Vòng tròn qua 2 điểm đối diện, 2 cạnh cung bulge ±1.</summary>
    public static Loop2 Circle(Vec2 center, double radius, bool ccw = true)
    {
        var s = ccw ? 1.0 : -1.0;
        return new Loop2(new[]
        {
            new LoopVertex(center + new Vec2(radius, 0), s),
            new LoopVertex(center - new Vec2(radius, 0), s),
        });
    }

    public int Count => Vertices.Count;

    /// <summary>Các cạnh theo thứ tự đỉnh — cạnh k nối v[k]→v[k+1] dùng bulge của đỉnh v[k].</summary>
    public IEnumerable<LoopSegment> Segments()
    {
        for (var i = 0; i < Vertices.Count; i++)
        {
            var v = Vertices[i];
            // The modulo wraps the last vertex back to the first, so the loop is always treated as
            // closed.
            var next = Vertices[(i + 1) % Vertices.Count];
            yield return new LoopSegment(v.Point, next.Point, v.Bulge, v.Tag);
        }
    }

    /// <summary>Diện tích có dấu (shoelace) CỘNG đóng góp viên của cạnh cung.
    /// `IsCounterClockwise` và `Oriented` theo dấu này. Loop thẳng thuần: giống
    /// shoelace thường.</summary>
    public double SignedArea() => Segments().Sum(s => s.SignedAreaContribution());

    public double Area => Math.Abs(SignedArea());
    public bool IsCounterClockwise => SignedArea() > 0;

    public double Perimeter => Segments().Sum(s => s.Length);

    /// <summary>Đảo chiều: đỉnh theo thứ tự ngược, mỗi đỉnh nhận bulge đổi dấu
    /// và tag của đỉnh đứng trước nó trong loop cũ — diện tích có dấu đổi dấu.</summary>
    public Loop2 Reversed()
    {
        var n = Vertices.Count;
        var arr = new List<LoopVertex>(n);
        for (var i = n - 1; i >= 0; i--)
        {
            // Bulge and tag belong to the outgoing edge; after reversal, the edge leaving v[i] was
            // the edge leaving v[i-1], negated.
            arr.Add(new LoopVertex(Vertices[i].Point, -Vertices[(i - 1 + n) % n].Bulge, Vertices[(i - 1 + n) % n].Tag));
        }
        return new Loop2(arr);
    }

    /// <summary>Đạt chiều mong muốn — trả Reversed() nếu chiều hiện tại ngược,
    /// clone nếu khớp (không trả self để caller giữ aliasing an toàn).</summary>
    public Loop2 Oriented(bool ccw) =>
        IsCounterClockwise != ccw ? Reversed() : Clone();

    /// <summary>Xoay/dịch/lật/scale bằng <paramref name="x"/>. Lật (mirror) đổi
    /// dấu bulge (góc θ→−θ) — không thì cạnh cung phình sai phía.</summary>
    public Loop2 Transform(Xform2 x) =>
        new(Vertices.Select(v => new LoopVertex(x.Apply(v.Point), x.Mirrored ? -v.Bulge : v.Bulge, v.Tag)));

    public Loop2 Clone() => new(Vertices);

    public int IndexOfTag(string tag)
    {
        for (var i = 0; i < Vertices.Count; i++)
            if (Vertices[i].Tag == tag) return i;
        return -1;
    }

    /// <summary>Cạnh index→index+1 (wrap), bulge và tag lấy của đỉnh index —
    /// để <c>Segment(IndexOfTag(x))</c> lấy lại đúng cạnh mang tag đó.</summary>
    public LoopSegment Segment(int index)
    {
        var n = Vertices.Count;
        // The double modulo accepts negative indices, so Segment(-1) returns the last edge.
        var v = Vertices[((index % n) + n) % n];
        var next = Vertices[(((index + 1) % n) + n) % n];
        return new LoopSegment(v.Point, next.Point, v.Bulge, v.Tag);
    }

    /// <summary>Renvabex <c>{prefix}{i}</c> vào tag các cạnh — vd "edge_0".."edge_7",
    /// dùng <c>Segment(IndexOfTag(tag))</c> về sau để lấy lại đúng cạnh.</summary>
    public Loop2 WithEdgeTags(string prefix) =>
        new(Vertices.Select((v, i) => v.WithTag(prefix + i)));

    /// <summary>Mẫu hoá điểm dọc loop — cạnh thẳng lấy mút đầu, cạnh cung thêm
    /// điểm trong theo <paramref name="arcSegmentsPerQuarter"/> đoạn/góc vuông
    /// (tối thiểu 2 đoạn cho 1 cung).</summary>
    public IEnumerable<Vec2> Sample(int arcSegmentsPerQuarter = 8)
    {
        foreach (var s in Segments())
        {
            yield return s.Start;
            if (!s.IsArc) continue;
            // Steps scale with the sweep; a quarter arc at the default 8 gives 8 steps, and a very
            // small arc still gets 2.
            var arcSteps = Math.Max(2, (int)Math.Ceiling(Math.Abs(s.SweepAngle) / (Math.PI / 2) * arcSegmentsPerQuarter));
            // The end point is left out because the next segment yields it as its own start.
            for (var i = 1; i < arcSteps; i++) yield return s.PointAt((double)i / arcSteps);
        }
    }

    /// <summary>AABB (min, max) — cung tính cả các cực trị giữa hai mút, không
    /// chỉ mút.</summary>
    public (Vec2 Min, Vec2 Max) BoundingBox()
    {
        var minX = double.MaxValue; var minY = double.MaxValue;
        var maxX = double.MinValue; var maxY = double.MinValue;
        void Add(Vec2 p) { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
        foreach (var s in Segments())
        {
            Add(s.Start);
            if (!s.IsArc) continue;
            var center = s.Center;
            var r = s.Radius;
            var t0 = Math.Atan2(s.Start.Y - center.Y, s.Start.X - center.X);
            var sweep = s.SweepAngle;
            // The range -4..8 covers multiples of π/2 from -2π to 4π, so every axis extreme within
            // one sweep of t0 is tested.
            for (var i = -4; i <= 8; i++)
            {
                var theta = i * Math.PI / 2;
                // This is the angle from the start, measured in the sweep direction, into [0, 2π).
                var rel = sweep >= 0 ? NormalizePositive(theta - t0) : NormalizePositive(t0 - theta);
                if (rel <= Math.Abs(sweep) + 1e-12) Add(center + new Vec2(Math.Cos(theta), Math.Sin(theta)) * r);
            }
        }
        return (new Vec2(minX, minY), new Vec2(maxX, maxY));
    }

    private static double NormalizePositive(double a)
    {
        const double twoPi = 2 * Math.PI;
        a %= twoPi;
        return a < 0 ? a + twoPi : a;
    }

    /// <summary>Ray-cast trên điểm mẫu của loop + biên-check cùng lúc: điểm nằm
    /// sát cạnh (trong ngưỡng <paramref name="tol"/>) luôn được báo trong.</summary>
    public bool Contains(Vec2 p, double tol = 1e-9)
    {
        // Arcs are flattened to 32 steps per quarter, so points near an arc but within the chord
        // deviation may be classified by the polygon.
        var pts = Sample(32).ToList();
        var inside = false;
        var j = pts.Count - 1;
        for (var i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[j];
            if (DistanceToSegment(p, a, b) <= tol) return true;
            // The half-open comparison counts a vertex lying exactly at p.Y only once, which also
            // guarantees b.Y != a.Y in the division.
            if (a.Y > p.Y != b.Y > p.Y
                && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
            j = i;
        }
        return inside;
    }

    internal static double DistanceToSegment(Vec2 p, Vec2 a, Vec2 b)
    {
        var ab = b - a;
        var len2 = ab.LengthSquared;
        // A zero-length segment falls back to the distance from its start point.
        var t = len2 > 0 ? Math.Max(0, Math.Min(1, Vec2.Dot(p - a, ab) / len2)) : 0;
        return Vec2.Distance(p, a + ab * t);
    }
}

/// <summary>
/// Bo (fillet) hoặc vát (<paramref name="chamfer"/> = true) các góc của loop.
/// Góc kề cạnh cung (bulge ≠ 0) được bỏ qua và giữ nguyên.
/// </summary>
public static class LoopFillet
{
    /// <summary>Trả loop đã bo/vát + <paramref name="skipped"/> chứa vị trí mỗi góc
    /// bị bỏ qua vì đoạn cắt không vừa cạnh (cạnh quá ngắn so với khoảng cắt
    /// của hai góc hai đầu).</summary>
    public static Loop2 Apply(Loop2 loop, double r, Func<int, double, bool> select,
        bool chamfer, Func<int, string>? tag, out List<Vec2> skipped)
    {
        skipped = new List<Vec2>();
        var segs = loop.Segments().ToList();
        var n = segs.Count;
        // This loop records the cut distance along each corner's edges.
        var cut = new double[n];      // khoảng cắt dọc mỗi cạnh, 0 = không bo góc này
        var turnAngle = new double[n]; // theta_k (signed turn tại góc k), dùng cho bulge tan(theta/4)

        for (var k = 0; k < n; k++)
        {
            var prev = segs[(k - 1 + n) % n];
            var curr = segs[k];
            // Corners that touch an arc are left with cut 0, so they pass through unchanged.
            if (prev.IsArc || curr.IsArc) continue;
            var dirPrev = (prev.End - prev.Start).Unit();
            var dirNext = (curr.End - curr.Start).Unit();
            // This is the signed turn from the incoming to the outgoing direction, within (-π, π];
            // positive means a left turn.
            var theta = Math.Atan2(Vec2.Cross(dirPrev, dirNext), Vec2.Dot(dirPrev, dirNext));
            turnAngle[k] = theta;
            if (Math.Abs(theta) < 1e-9 || !select(k, theta)) continue;
            // A fillet tangent distance is r·tan(|θ|/2); for a 90° corner, that gives r.
            cut[k] = chamfer ? r : r * Math.Tan(Math.Abs(theta) / 2);
        }

        // Bỏ góc có khoảng cắt cộng với khoảng cắt của góc bên kia cạnh vượt
        // chiều dài cạnh — renvabex vị trí vào skipped để caller tự quyết.
        for (var k = 0; k < n; k++)
        {
            if (cut[k] == 0) continue;
            var a0 = cut[k];
            var b0 = cut[(k + 1) % n];
            // The corner must fit on both adjacent edges after the neighbouring corner's cut; a
            // corner zeroed earlier in this pass frees room for later ones.
            var extent = Math.Min(segs[k].Length - b0, segs[(k - 1 + n) % n].Length - cut[(k - 1 + n) % n]);
            if (a0 > extent + 1e-9) { skipped.Add(segs[k].Start); cut[k] = 0; }
        }

        var result = new List<LoopVertex>();
        var nextTag = 0;
        for (var k = 0; k < n; k++)
        {
            var prev = segs[(k - 1 + n) % n];
            var curr = segs[k];
            if (cut[k] == 0) { result.Add(new LoopVertex(curr.Start, curr.Bulge, curr.Tag)); continue; }
            var dirPrev = (prev.End - prev.Start).Unit();
            var dirNext = (curr.End - curr.Start).Unit();
            // chamfer → bulge 0 (cạnh thẳng); fillet → tan(θ/4) (cung).
            var midBulge = chamfer ? 0.0 : Math.Tan(turnAngle[k] / 4);
            // The first point sits on the incoming edge and carries the new arc or chamfer; the
            // tag callback numbers only the corners actually rounded.
            result.Add(new LoopVertex(curr.Start - dirPrev * cut[k], midBulge, tag?.Invoke(nextTag++)));
            // The second point starts the rest of the original edge, so it keeps that edge's tag
            // and straight bulge.
            result.Add(new LoopVertex(curr.Start + dirNext * cut[k], 0, curr.Tag));
        }
        return new Loop2(result);
    }
}
