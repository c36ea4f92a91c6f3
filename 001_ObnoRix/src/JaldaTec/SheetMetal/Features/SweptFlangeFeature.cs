/*
 * Stores a swept flange as a text cross-section profile plus the edge tags to sweep it along, and
 * regenerates by turning itself into a MiterFlangeFeature. ParseProfile turns "x,y; x,y" text into
 * points, and ToSegments turns those points into a first flange length, angle and direction plus
 * any further segments. ToMiter runs both steps and rethrows their FormatException or
 * ArgumentException as SM-E220 feature errors. Apply runs the resulting miter flange at the
 * context thickness. FormatProfile writes points back in the same text form.
 */
using System.Globalization;
using System.Runtime.Serialization;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Features;

/// <summary>Swept Flange: tiết diện trong mặt phẳng cắt (do người dùng dựng) + dọc theo tập cạnh.
/// Đỉnh profile là đỉnh bên ngoài của nếp, mốc OuterVirtualSharp. Tiết diện đa đoạn qua <see cref="ToSegments"/>
/// → MiterFlangeFeature per cạnh.</summary>
[DataContract(Name = "SweptFlange", Namespace = "jaldatec")]
public sealed class SweptFlangeFeature : SmFeature
{
    public override string TypeName => "SweptFlange";

    [DataMember(Order = 10)]
    public List<string> EdgeTags { get; set; } = new List<string>();

    /// <summary>Tiết diện trong mặt phẳng cắt, "x,y;x,y": đỉnh ngoài của nếp, đoạn thẳng.</summary>
    [DataMember(Order = 11)]
    public string Profile { get; set; } = "0,0; 0,20";

    [DataMember(Order = 12)]
    public FlangePosition Position { get; set; }

    [DataMember(Order = 13)]
    public double? Radius { get; set; }

    [DataMember(Order = 14)]
    public double Gap { get; set; } = 0.1;

    [DataMember(Order = 15)]
    public MiterCut Cut { get; set; }

    [DataMember(Order = 16)]
    public double StartOffset { get; set; }

    [DataMember(Order = 17)]
    public double EndOffset { get; set; }

    [DataMember(Order = 18, EmitDefaultValue = false)]
    public BendAllowanceSpec? AllowanceOverride { get; set; }

    [DataMember(Order = 19, EmitDefaultValue = false)]
    public ReliefSpec? ReliefOverride { get; set; }

    public override IEnumerable<string> References() => EdgeTags;

    /// <summary>Hình học profile → segment MiterFlange per cạnh. Đoạn đầu phải rời mặt tấm (góc gập trong (0, 180));
    /// hai đoạn liền kề không thẳng hàng và không gập ngược 180°. Tại đỉnh gập ngược phía nếp đầu, điểm mốc là giao
    /// hai đường offset t; đoạn nào còn chiều dài ≤ 0 thì lỗi.</summary>
    public static (double Length, double AngleDeg, BendDirection Direction, List<MiterSegment> RestSegments) ToSegments(
        IList<Vec2> profile, double t)
    {
        // Rotates a vector 90° counterclockwise, e.g. (1,0) becomes (0,1).
        static Vec2 Left(Vec2 u) => new Vec2(-u.Y, u.X);
        if (profile is null || profile.Count < 2)
        {
            throw new ArgumentException("Tiết diện cần ít nhất 2 điểm.");
        }
        if (profile[0].Length > 1e-9)
        {
            throw new ArgumentException("Điểm đầu tiết diện phải là (0, 0) — đỉnh ảo ngoài của nếp đầu.");
        }
        // n segments come from n+1 points; dir holds their unit directions and ang their absolute
        // angles in degrees.
        int n = profile.Count - 1;
        var dir = new Vec2[n];
        var ang = new double[n];
        for (int i = 0; i < n; i++)
        {
            Vec2 v = profile[i + 1] - profile[i];
            if (v.Length < 1e-6)
            {
                throw new ArgumentException($"Đoạn tiết diện thứ {i + 1} dài 0.");
            }
            dir[i] = v * (1 / v.Length);
            ang[i] = Math.Atan2(v.Y, v.X) * 180 / Math.PI;
        }
        var bend = new double[n];
        // The first bend angle is the first segment's angle from the sheet along +x. The default
        // profile "0,0; 0,20" gives 90, an Up bend of 90°. An angle of 0 or ±180 stays in the
        // sheet plane and is rejected.
        bend[0] = ang[0];
        if (Math.Abs(bend[0]) < 1e-6 || Math.Abs(Math.Abs(bend[0]) - 180) < 1e-6)
        {
            throw new ArgumentException("Đoạn đầu tiết diện phải rời mặt tấm (góc gập trong (0, 180)).");
        }
        for (int i = 1; i < n; i++)
        {
            // The turn between consecutive segments is normalized to (-180, 180]. For example,
            // angles 90 then 0 give -90, a 90° Down bend.
            double d = ang[i] - ang[i - 1];
            while (d > 180) { d -= 360; }
            while (d <= -180) { d += 360; }
            if (Math.Abs(d) < 1e-6 || Math.Abs(Math.Abs(d) - 180) < 1e-6)
            {
                throw new ArgumentException($"Đoạn {i} và {i + 1} của tiết diện thẳng hàng hoặc gập ngược 180°.");
            }
            bend[i] = d;
        }
        // side is the turning sense of the first bend. A vertex turning the same way keeps its
        // point; a vertex turning the opposite way is moved.
        int side = bend[0] > 0 ? 1 : -1;
        var v2 = new Vec2[n];
        v2[0] = profile[0];
        for (int i = 1; i < n; i++)
        {
            if (Math.Sign(bend[i]) == side)
            {
                v2[i] = profile[i];
            }
            else
            {
                // Both adjacent segment lines are offset by t toward side and intersected; s is
                // the distance along the previous direction from p0. The divisor is nonzero
                // because collinear turns were rejected above. For points (0,0),(0,20),(10,20)
                // with t=1: p0=(-1,0), s=21, so v2[1]=(-1,21).
                Vec2 p0 = profile[i - 1] + Left(dir[i - 1]) * (t * side);
                double s = Vec2.Cross(profile[i] + Left(dir[i]) * (t * side) - p0, dir[i]) / Vec2.Cross(dir[i - 1], dir[i]);
                v2[i] = p0 + dir[i - 1] * s;
            }
        }
        var len = new double[n];
        for (int i = 0; i < n; i++)
        {
            // Each length is projected onto its own direction, measured to the next adjusted
            // vertex, or to the last raw point for the final segment. The example above gives
            // lengths 21 and 11.
            len[i] = Vec2.Dot((i + 1 < n ? v2[i + 1] : profile[n]) - v2[i], dir[i]);
            if (len[i] < 1e-6)
            {
                throw new ArgumentException($"Đoạn tiết diện thứ {i + 1} quá ngắn so với chiều dày.");
            }
        }
        // Turns after the first become MiterSegment entries with an unsigned angle and a direction
        // taken from the turn's sign. The list is empty for a two-point profile.
        var rest = new List<MiterSegment>();
        for (int i = 1; i < n; i++)
        {
            rest.Add(new MiterSegment
            {
                Length = len[i],
                AngleDeg = Math.Abs(bend[i]),
                Direction = bend[i] > 0 ? BendDirection.Up : BendDirection.Down,
            });
        }
        return (len[0], Math.Abs(bend[0]), bend[0] > 0 ? BendDirection.Up : BendDirection.Down, rest);
    }

    public static List<Vec2> ParseProfile(string text)
    {
        var ret = new List<Vec2>();
        // Points split on ';' or '|' with empty pieces dropped. Null or empty text yields an empty
        // list, which ToSegments then rejects.
        foreach (string part in (text ?? "").Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] xy = part.Trim().Split(',');
            if (xy.Length != 2
                || !double.TryParse(xy[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                || !double.TryParse(xy[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                throw new FormatException($"Điểm tiết diện '{part.Trim()}' phải dạng x,y.");
            }
            ret.Add(new Vec2(x, y));
        }
        return ret;
    }

    /// <summary>
    /// Uses the "; " separator, at most four decimals and the invariant culture, so ParseProfile
    /// can read the output back.
    /// </summary>
    public static string FormatProfile(IEnumerable<Vec2> pts)
        => string.Join("; ", pts.Select(p => p.X.ToString("0.####", CultureInfo.InvariantCulture)
            + "," + p.Y.ToString("0.####", CultureInfo.InvariantCulture)));

    /// <summary>Lỗi tiết diện → SM-E220.</summary>
    public MiterFlangeFeature ToMiter(double t)
    {
        List<Vec2> pts;
        (double Length, double AngleDeg, BendDirection Direction, List<MiterSegment> RestSegments) prof;
        try
        {
            pts = ParseProfile(Profile);
        }
        catch (FormatException e)
        {
            throw Error("SM-E220", e.Message);
        }
        try
        {
            prof = ToSegments(pts, t);
        }
        catch (ArgumentException e)
        {
            throw Error("SM-E220", e.Message);
        }
        // The length origin is OuterVirtualSharp because the profile is drawn at the outer vertex.
        // Segments stays null when there are no further turns. Id and Name are copied, so the
        // miter flange regenerates under this feature's id.
        return new MiterFlangeFeature
        {
            Id = Id,
            Name = Name,
            EdgeTags = EdgeTags.ToList(),
            AngleDeg = prof.AngleDeg,
            Length = prof.Length,
            LengthOrigin = FlangeLengthOrigin.OuterVirtualSharp,
            Position = Position,
            Direction = prof.Direction,
            Radius = Radius,
            Gap = Gap,
            Cut = Cut,
            StartOffset = StartOffset,
            EndOffset = EndOffset,
            AllowanceOverride = AllowanceOverride,
            ReliefOverride = ReliefOverride,
            Segments = prof.RestSegments.Count > 0 ? prof.RestSegments : null,
        };
    }

    public override void Apply(RegenContext ctx)
    {
        ToMiter(ctx.Thickness).Apply(ctx);
    }
}
