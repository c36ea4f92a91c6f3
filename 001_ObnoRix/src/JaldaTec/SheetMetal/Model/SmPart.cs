using System.Runtime.Serialization;
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Features;

namespace JaldaTec.SheetMetal.Model;

/// <summary>
/// SheetMetal part — cây feature. DataContract cần KnownType tường minh trên cây
/// đa hình <see cref="SmFeature"/>.
/// </summary>
[DataContract(Namespace = "")]
[KnownType(typeof(BaseFlangeFeature))]
[KnownType(typeof(EdgeFlangeFeature))]
[KnownType(typeof(HemFeature))]
[KnownType(typeof(CutFeature))]
[KnownType(typeof(HoleFeature))]
[KnownType(typeof(ImportedSheetFeature))]
public sealed class SmPart
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Always written; a file read without this member keeps 0 because initializers do not run
    /// during deserialization.
    /// </summary>
    [DataMember(Order = 1)] public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    [DataMember(Order = 2)] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [DataMember(Order = 3)] public string Name { get; set; } = "";
    [DataMember(Order = 4)] public SmSettings Settings { get; set; } = new();
    [DataMember(Order = 5)] public List<SmFeature> Features { get; set; } = new();
    [DataMember(Order = 6)] public FlatPatternSettings FlatPattern { get; set; } = new();
    [DataMember(Order = 7)] public Dictionary<string, string> Properties { get; set; } = new();
    /// <summary>Điểm Rollback — null = chạy hết cây feature.</summary>
    [DataMember(Order = 8, EmitDefaultValue = false)] public int? RollbackBefore { get; set; }

    /// <summary>
    /// Áp phép biến đổi điểm/vector lên các mặt phẳng, khung và điểm neo của feature:
    /// mặt sketch của flange đế, khung gốc của tấm Import, profile của gập lượn,
    /// điểm + hướng của Pattern, điểm + pháp tuyến UpTo của Jog.
    /// </summary>
    public void Transform(Func<Vec3, Vec3> point, Func<Vec3, Vec3> vector)
    {
        // Origin is treated as a point and the axes as vectors, so a translation moves the frame
        // without tilting it.
        Frame3 F(Frame3 l) => new Frame3(point(l.Origin), vector(l.XAxis), vector(l.YAxis));
        foreach (var f in Features)
            switch (f)
            {
                case BaseFlangeFeature b:
                    b.SketchPlane = F(b.SketchPlane);
                    break;
                case ImportedSheetFeature im:
                    im.RootFrame = F(im.RootFrame);
                    break;
                case LoftedBendFeature l:   // hai profile
                {
                    l.Profile1 = l.Profile1.Select(point).ToList();
                    l.Profile2 = l.Profile2.Select(point).ToList();
                    break;
                }
                // Only positions and directions change; count and spacing stay as they are even
                // under scaling.
                case PatternFeature p1:     // điểm + hướng(1/2); số lượng/khoảng cách KHÔNG đổi
                {
                    p1.Point = point(p1.Point);
                    p1.Direction = vector(p1.Direction);
                    p1.Direction2 = vector(p1.Direction2);
                    break;
                }
                case JogFeature j:           // điểm + pháp tuyến UpTo (nếu có)
                    // UpTo values that are null stay null, so a jog without a target is not given
                    // one.
                    if (j.UpToPoint is Vec3 up) j.UpToPoint = point(up);
                    if (j.UpToNormal is Vec3 un) j.UpToNormal = vector(un);
                    break;
            }
    }

    /// <summary>Khởi tạo giá trị mặc định trước khi đọc dữ liệu.</summary>
    [OnDeserializing] private void OnDeserializing(StreamingContext c)
    {
        // Deserialization skips constructors and initializers; these defaults stand in for members
        // absent from older data.
        Settings = new SmSettings();
        Features = new List<SmFeature>();
        FlatPattern = new FlatPatternSettings();
        Properties = new Dictionary<string, string>();
        // Id becomes empty rather than a new Guid when the stored data has no Id.
        Id = "";
        Name = "";
    }
}

[DataContract]
public sealed class ReliefSpec
{
    /// <summary>Rộng khe cho Tear (mm).</summary>
    public const double TearKerfMm = 0.1;

    [DataMember(Order = 1)] public ReliefType Type { get; set; }
    [DataMember(Order = 2)] public bool UseRatio { get; set; } = true;   // true: ×t; false: đặt cứng mm
    [DataMember(Order = 3)] public double Ratio { get; set; } = 0.5;
    /// <summary>Rộng (mm) khi không dùng tỉ lệ.</summary>
    [DataMember(Order = 4)] public double WidthMm { get; set; }
    /// <summary>Sâu (mm) khi không dùng tỉ lệ.</summary>
    [DataMember(Order = 5)] public double DepthMm { get; set; }

    /// <summary>Rộng rãnh theo bề dày panel.</summary>
    public double Width(double t) => Type == ReliefType.Tear ? TearKerfMm : UseRatio ? Ratio * t : WidthMm;

    /// <summary>Sâu rãnh theo bề dày panel (Tear = 0).</summary>
    public double Depth(double t) => Type == ReliefType.Tear ? 0 : UseRatio ? Ratio * t : DepthMm;

    /// <summary>
    /// A shallow copy is enough because every member is a value type.
    /// </summary>
    public ReliefSpec Clone() => (ReliefSpec)MemberwiseClone();
}

[DataContract]
public sealed class SmSettings
{
    [DataMember(Order = 1)] public double Thickness { get; set; } = 1.5;     // bề dày tấm t
    [DataMember(Order = 2)] public double DefaultInnerRadius { get; set; } = 1.5;
    [DataMember(Order = 3)] public BendAllowanceSpec Allowance { get; set; } = BendAllowanceSpec.KFactor(0.5);
    [DataMember(Order = 4)] public ReliefSpec AutoRelief { get; set; } = new();
    [DataMember(Order = 5)] public bool ReverseThickness { get; set; }       // đảo chiều bề dày
    [DataMember(Order = 6)] public string MaterialName { get; set; } = "";
    /// <summary>Bảng gauge hiện hành (null = không chọn — Thickness/K nhập tay).</summary>
    [DataMember(Order = 7, EmitDefaultValue = false)] public GaugeTable? Gauge { get; set; }
    /// <summary>Tên gauge đang chọn trong <see cref="Gauge"/>.</summary>
    [DataMember(Order = 8, EmitDefaultValue = false)] public string? GaugeName { get; set; }

    [DataMember(Order = 9, EmitDefaultValue = false)] public string? ProfileId { get; set; }
    [DataMember(Order = 10, EmitDefaultValue = false)] public string? ProfileSignature { get; set; }

    public SmSettings Clone()
    {
        // Allowance and AutoRelief are copied so edits to the clone leave the original alone;
        // Gauge is still the same shared table.
        var s = (SmSettings)MemberwiseClone();
        s.Allowance = Allowance.Clone();
        s.AutoRelief = AutoRelief.Clone();
        return s;
    }
}

[DataContract]
public sealed class FlatPatternSettings
{
    /// <summary>Panel chọn làm tham chiếu dàn trải.</summary>
    [DataMember(Order = 1)] public string FixedPanelId { get; set; } = "";
    [DataMember(Order = 2)] public bool MergeFaces { get; set; } = true;     // gộp mặt phẳng nối liền
    /// <summary>Công thức renvabex chú nếp gập: bend-direction / bend-angle / bend-radius.</summary>
    [DataMember(Order = 3)] public string BendNoteFormat { get; set; } = "<bend-direction> <bend-angle>° R <bend-radius>";
    [DataMember(Order = 4)] public double GrainX { get; set; }
    [DataMember(Order = 5)] public double GrainY { get; set; }
    [DataMember(Order = 6)] public int NotePrecision { get; set; } = 2;      // số lẻ của <bend-radius>
    [DataMember(Order = 7)] public BendNotchType NotchType { get; set; }
    [DataMember(Order = 8)] public double NotchWidth { get; set; } = 1.0;    // mm
    [DataMember(Order = 9)] public double NotchDepth { get; set; } = 1.0;
    [DataMember(Order = 10)] public CornerTrimType CornerTrim { get; set; }
    [DataMember(Order = 11)] public double CornerTrimSize { get; set; } = 1.0; // mm
    [DataMember(Order = 12)] public double ConvexFilletRadius { get; set; }  // mm
}
