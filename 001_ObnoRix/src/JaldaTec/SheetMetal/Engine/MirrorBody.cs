using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Đối xứng sheet metal: tạo chi tiết mới chứa một feature import gồm các panel và bend của
/// nguồn đã được phản chiếu; panel gốc đặt theo frame đối xứng qua mặt phẳng đã cho.
/// Gusset, form tool, cross-break và welded corner không được sao chép mà được liệt kê bỏ.
/// </summary>
public static class MirrorBody
{
    public sealed class Result
    {
        public Result(SmPart part) { Part = part; }
        public SmPart Part { get; }
        public List<string> Dropped { get; } = new();
    }

    /// <summary>
    /// Tạo chi tiết đối xứng của nguồn đã regen qua mặt (point, normal). Nguồn phải regen không
    /// lỗi và đang ở trạng thái gập.
    /// </summary>
    public static Result Create(SmPart source, RegenResult res, Vec3 point, Vec3 normal,
        string featureId = "mb")
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (res == null) throw new ArgumentNullException(nameof(res));
        // The panel map and root frame below need a clean folded state with at least one panel.
        if (!res.Ok || res.Folded == null || res.State.Panels.Count == 0)
            throw new SmFeatureException("SM-E282", "Chi tiết nguồn có lỗi regen — sửa trước khi đối xứng.");
        if (normal.Length < 1e-12)
            throw new SmFeatureException("SM-E280", "Pháp tuyến mặt đối xứng bằng 0.");
        // Frames are read from the folded result, so unfolded bends would mirror a partly flat
        // shape.
        if (res.UnfoldedBends.Count > 0)
            throw new SmFeatureException("SM-E282", "Chi tiết nguồn đang Unfold — Fold lại trước khi đối xứng.");

        Rigid3 m = Rigid3.Reflection(point, normal);
        PbgState fs = res.State;
        var map = new Dictionary<string, int>();          // id panel nguồn → index trong feature mirror
        var feature = new ImportedSheetFeature
        {
            Id = featureId,
            RecognizedThickness = source.Settings.Thickness,
            Source = "Mirror of " + source.Name
        };
        foreach (Panel p in fs.Panels)
        {
            // Panels without a folded frame are skipped; bends touching them are skipped too.
            if (!res.Folded.Frames.ContainsKey(p.Id)) continue;
            map[p.Id] = feature.Panels.Count;
            var ip = new ImportedPanel
            {
                Outline = Reflect(p.Outline),
                Holes = p.Holes.Select(Reflect).ToList()
            };
            if (p.Marks.Count > 0) ip.Marks = p.Marks.Select(Reflect).ToList();
            feature.Panels.Add(ip);
        }
        var result = new Result(new SmPart());
        foreach (Bend b in fs.Bends)
        {
            if (!map.TryGetValue(b.PanelA, out int pa) || !map.TryGetValue(b.PanelB, out int pb)) continue;
            feature.Bends.Add(new ImportedBend
            {
                PanelA = pa, PanelB = pb,
                AxisAStart = Flip(b.AxisAEnd), AxisAEnd = Flip(b.AxisAStart),
                AxisBStart = Flip(b.AxisBEnd), AxisBEnd = Flip(b.AxisBStart), AngleDeg = b.AngleDeg,
                InnerRadius = b.InnerRadius, Direction = b.Direction, Kind = b.Kind,
                GeometricRadius = b.GeometricRadius,
                AllowanceOverride = b.AllowanceOverride,
                StripRegion = b.StripRegion?.Select(Reflect).ToList()
            });
            if (b.Gussets.Count > 0)
                result.Dropped.Add("Gusset " + b.Id);
        }
        // If the source root was skipped, the first mapped panel becomes root; map has at least
        // one entry because the folded state has panels.
        string rootId = map.ContainsKey(res.RootPanelId) ? res.RootPanelId : map.Keys.First();
        feature.RootPanel = map[rootId];
        Frame3 rootFrame = res.Folded.Frames[rootId];
        // Panels are reflected in 2D, so the root frame is mirrored to place them as the reflected
        // body.
        feature.RootFrame = MirrorFrame(rootFrame, m);
        foreach (Panel p in fs.Panels)                                                          // features on panels are dropped
        {
            if (p.Forms.Count > 0) result.Dropped.Add("Form tool " + p.Id + " × " + p.Forms.Count);
            if (p.CrossBreaks.Count > 0) result.Dropped.Add("Cross-break " + p.Id);
        }
        if (fs.WeldBeads.Count > 0) result.Dropped.Add("Welded corner × " + fs.WeldBeads.Count);

        SmPart part = result.Part;
        // The serialize round trip keeps the mirror's settings, flat pattern and properties from
        // sharing objects with the source.
        SmPart clone = SmJson.Deserialize(SmJson.Serialize(source));   // deep copy source — no shared references
        part.Name = source.Name + " (mirror)";
        part.Settings = clone.Settings;
        part.FlatPattern = clone.FlatPattern;
        part.Properties = clone.Properties;
        part.Properties["MirrorOf"] = source.Name;
        string fixedId = source.FlatPattern.FixedPanelId;
        // The fixed panel is remapped to the new feature's panel id, or cleared when it was not
        // copied.
        part.FlatPattern.FixedPanelId = !string.IsNullOrEmpty(fixedId) && map.TryGetValue(fixedId, out int fi) ? feature.PanelId(fi) : "";
        part.FlatPattern.GrainX = -part.FlatPattern.GrainX;     // grain direction flips with the mirror
        part.Features.Add(feature);
        return result;
    }

    /// <summary>Frame mirrored: origin qua mặt, trục X đảo (giữ right-handed).</summary>
    public static Frame3 MirrorFrame(Frame3 f, Rigid3 m)
        => new Frame3(m.Point(f.Origin), m.Vector(f.XAxis) * -1, m.Vector(f.YAxis));

    /// <summary>Lật điểm 2D qua trục Y (x → −x).</summary>
    private static Vec2 Flip(Vec2 p) => new Vec2(-p.X, p.Y);

    /// <summary>Lật loop 2D qua trục Y: x → −x, bulge đổi dấu, giữ chiều quay của loop gốc.</summary>
    public static Loop2 Reflect(Loop2 l)
        => new Loop2(l.Vertices.Select(v => new LoopVertex(Flip(v.Point), -v.Bulge, v.Tag))).Oriented(l.IsCounterClockwise);
}
