/*
 * Turns a FlatPattern into an in-memory DXF R12 writer, picking a layer name and color for each
 * kind of geometry from a preset. Build resolves the options to a preset and computes the
 * outer-loop bounds once. Every point then goes through a local Map that mirrors and shifts it.
 * Closed loops go through WriteLoop, which writes a CIRCLE for a full circle and a closed polyline
 * otherwise. Bend and cross-break lines are written only when BendLines is set, with optional text
 * notes. ExpectedCutLayerArea and CutLayers read the same preset, so their layer names match the
 * ones Build writes.
 */
using System.Globalization;
using JaldaTec.Fab;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>Tên layer DXF theo role. Cấu hình được.</summary>
public sealed class FlatDxfOptions
{
    /// <summary>built-in: "JaldaTec" | "Layer0" | "BendAngle" | "CypCut" | "SigmaNEST" | "Lantek" | "SoltavanLaser".</summary>
    public string Preset { get; set; } = "JaldaTec";
    public DxfVersion Version { get; set; }
    public DxfLayerPreset? Layers { get; set; }      // renvabex đè preset
    public bool BendLines { get; set; } = true;      // có renvabex đường bẻ layer BEND/BEND_UP/BEND_DOWN
    public bool BendNotes { get; set; }              // MTEXT renvabex bẻ lên/xuống
    public double TextHeight { get; set; } = 3.0;    // mm
    public bool Flip { get; set; }                   // đặt mặt trái lên trên
    public bool MoveToOrigin { get; set; } = true;

    /// <summary>
    /// An explicit Layers preset wins over the Preset name, and Find turns an unknown name into the
    /// first built-in preset.
    /// </summary>
    internal DxfLayerPreset Resolve()
    {
        return Layers ?? DxfLayerPreset.Find(Preset);
    }
}

/// <summary>Renvabex phôi ra DXF R12.</summary>
public static class FlatDxfExporter
{
    /// <summary>Dựng DXF in-memory (test so sánh từng dòng trước khi lên đĩa).</summary>
    public static DxfR12Writer Build(FlatPattern flat, FlatDxfOptions? options = null)
    {
        var o = options ?? new FlatDxfOptions();
        var preset = o.Resolve();
        var w = new DxfR12Writer(o.Version);

        // Bounds come from the outer loops only, so holes, marks and forms never move the origin.
        var (min, _) = Bounds(flat);

        // dịch để minX = 0 (mặc định trên layout); lật mặt theo dải
        Vec2 Map(Vec2 p)
        {
            double x = o.Flip ? -p.X : p.X;
            double y = p.Y;
            if (!o.MoveToOrigin)
                return new Vec2(x, y);
            // With Flip the shape is mirrored about the Y axis, and subtracting the negated max X
            // moves it back to positive X: a part spanning X 10..60 maps to -10..-60 and then to
            // 50..0.
            return new Vec2(x - (o.Flip ? -BoundsMaxX(flat) : min.X), y - min.Y);
        }

        string Layer(DxfRole role, FlatBendLine? b = null)
        {
            // A missing Form role falls back to a fixed FORM layer with color 6, and any other
            // missing role falls back to the Etch entry.
            var p = preset.Roles.TryGetValue(role, out var v) ? v
                : role == DxfRole.Form ? (Layer: "FORM", Color: 6) : preset.Roles[DxfRole.Etch];
            var layer = p.Layer;
            // Placeholders are filled only when a bend is passed: with the BendAngle preset, a 90°
            // valley bend with inner radius 1.6 gives BEND_DOWN_90_R1.6 before Clean.
            if (b is not null)
                layer = layer
                    .Replace("{DIR}", b.Direction == BendDirection.MountainFold ? "UP" : "DOWN")
                    .Replace("{ANGLE}", b.AngleDeg.ToString("0.#", CultureInfo.InvariantCulture))
                    .Replace("{R}", b.InnerRadius.ToString("0.##", CultureInfo.InvariantCulture));
            layer = DxfR12Writer.Clean(layer);
            // Hands the layer and its color to the writer on every lookup, not only the first.
            w.Layer(layer, p.Color);
            return layer;
        }

        foreach (var l in flat.Outer)
            WriteLoop(w, Layer(DxfRole.Cut), l, Map, o.Flip);
        foreach (var l in flat.Holes)
            WriteLoop(w, Layer(DxfRole.Hole), l, Map, o.Flip);
        foreach (var l in flat.Marks)
            WriteLoop(w, Layer(DxfRole.Etch), l, Map, o.Flip);

        // outline form (bề mặt dập nổi/lõm) — layer FORM, CLOSED
        foreach (var f in flat.Forms)
        {
            WriteLoop(w, Layer(DxfRole.Form), f.Outline, Map, o.Flip);

            // Lines holds point pairs, and stepping by two while k + 1 < Count drops an unpaired
            // last point, so five points give two segments.
            for (int k = 0; k + 1 < f.Lines.Count; k += 2)
            {
                var lo = Map(f.Lines[k]);
                var hi = Map(f.Lines[k + 1]);
                w.Line(Layer(DxfRole.Form), lo.X, lo.Y, hi.X, hi.Y);
            }
        }

        // cross-break: 2 đoạn thẳng + note
        if (o.BendLines)
        foreach (var c in flat.CrossBreaks)
        {
            // Viewing the blank from the other face swaps the fold sense, so a mountain fold goes
            // to the BendDown layer when flipped.
            var dir = o.Flip ? (c.Direction == BendDirection.MountainFold ? BendDirection.ValleyFold : BendDirection.MountainFold) : c.Direction;
            string bl = Layer(dir == BendDirection.MountainFold ? DxfRole.BendUp : DxfRole.BendDown);
            foreach (var (a, b) in new[] { (c.A0, c.A1), (c.B0, c.B1) })
            {
                var pa = Map(a);
                var pb = Map(b);
                w.Line(bl, pa.X, pa.Y, pb.X, pb.Y);
            }
            if (o.BendNotes)
            {
                // The note sits at the midpoint of the first strip, raised by 0.3 text heights
                // (0.9 mm at the default 3 mm), and is not rotated.
                var mid = Map((c.A0 + c.A1) / 2);
                // When flipped, the note is rebuilt through BendNote.Format with the flat's format
                // and precision instead of the stored Note, and order and allowance are passed as
                // zero.
                string note = o.Flip
                    ? BendNote.Format(flat.NoteFormat, c.Direction, c.AngleDeg, c.Radius, 0, 0, flat.NotePrecision, true)
                    : c.Note;
                w.Text(Layer(DxfRole.Text), mid.X, mid.Y + o.TextHeight * 0.3, o.TextHeight, note, 0);
            }
        }

        // bend lines + note
            if (o.BendLines)
        foreach (var b in flat.BendLines)
        {
            var dir = o.Flip ? (b.Direction == BendDirection.MountainFold ? BendDirection.ValleyFold : BendDirection.MountainFold) : b.Direction;
            // Only bend lines pass the bend itself, so only their layer names get the placeholders
            // filled.
            string bl = Layer(dir == BendDirection.MountainFold ? DxfRole.BendUp : DxfRole.BendDown, b);
            var a = Map(b.CenterStart);
            var c = Map(b.CenterEnd);
            w.Line(bl, a.X, a.Y, c.X, c.Y);
            if (o.BendNotes)
            {
                var mid = (a + c) / 2;
                // Rotates the note with the line: a line from (0,0) to (0,50) gives 90 degrees.
                double ang = Math.Atan2(c.Y - a.Y, c.X - a.X) * 180 / Math.PI;
                // Same as the cross-break case, but the bend's order and allowance go into the
                // rebuilt note.
                string note = o.Flip
                    ? BendNote.Format(flat.NoteFormat, b.Direction, b.AngleDeg, b.InnerRadius, b.Order, b.AllowanceMm, flat.NotePrecision, true)
                    : b.Note;
                w.Text(Layer(DxfRole.Text), mid.X, mid.Y + o.TextHeight * 0.3, o.TextHeight, note, ang);
            }
        }

        return w;
    }

    public static string ToDxf(FlatPattern flat, FlatDxfOptions? options = null) => Build(flat, options).Build();

    /// <summary>Tổng diện tích các vòng kín nằm trên layer cắt (CUT/HOLE; thêm ETCH/FORM nếu preset
    /// gán chúng vào layer cắt).</summary>
    public static double ExpectedCutLayerArea(FlatPattern flat, FlatDxfOptions? options = null)
    {
        var preset = (options ?? new FlatDxfOptions()).Resolve();
        // Uses the same role lookup and fallbacks as Build's Layer, so names are compared exactly
        // as they are written.
        string Layer(DxfRole r) => DxfR12Writer.Clean(preset.Roles.TryGetValue(r, out var v)
            ? v.Layer : r == DxfRole.Form ? "FORM" : preset.Roles[DxfRole.Etch].Layer);
        var cut = CutLayers(options);
        // Hole areas are added, not subtracted, because this totals every closed loop drawn on a
        // cut layer rather than the blank area.
        double area = flat.Outer.Sum(l => l.Area) + flat.Holes.Sum(l => l.Area);
        // Marks and forms only count when their layer name is one of the cut layers, as with
        // SoltavanLaser where nothing but "0" cuts.
        if (cut.Contains(Layer(DxfRole.Etch)))
            area += flat.Marks.Sum(l => l.Area);
        // No built-in preset has a Form role, so Form resolves to FORM and counts only if a custom
        // preset lists FORM as its Cut or Hole layer.
        if (cut.Contains(Layer(DxfRole.Form)))
            area += flat.Forms.Sum(f => f.Outline.Area);
        return area;
    }

    /// <summary>Layer nào là "đường cắt" theo preset — tên layer của role CUT và HOLE.</summary>
    public static HashSet<string> CutLayers(FlatDxfOptions? options = null)
    {
        var preset = (options ?? new FlatDxfOptions()).Resolve();
        // The set ignores case, so a preset that uses CUT for both roles yields one entry.
        return new[] { DxfRole.Cut, DxfRole.Hole }
            .Select(r => DxfR12Writer.Clean(preset.Roles[r].Layer))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static void WriteLoop(DxfR12Writer w, string layer, Loop2 loop, Func<Vec2, Vec2> map, bool flip)
    {
        // vòng tròn đủ — DXF có entity CIRCLE
        if (loop.Count == 2 && Math.Abs(Math.Abs(loop.Vertices[0].Bulge) - 1.0) < 1e-12
            && Math.Abs(Math.Abs(loop.Vertices[1].Bulge) - 1.0) < 1e-12)
        {
            var seg = loop.Segment(0);
            var c = map(seg.Center);
            // Map only shifts and mirrors, so the radius carries over unchanged.
            w.Circle(layer, c.X, c.Y, seg.Radius);
            return;
        }

        var verts = loop.Vertices.Select(v =>
        {
            var pt = map(v.Point);
            // Mirroring reverses the turn of each arc, so the bulge sign is negated to keep the
            // arcs bowing the same way.
            return (pt.X, pt.Y, flip ? -v.Bulge : v.Bulge);
        }).ToList();
        w.Polyline(layer, verts, closed: true);
    }

    private static (Vec2 Min, Vec2 Max) Bounds(FlatPattern flat)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var l in flat.Outer)
        {
            var (mn, mx) = l.BoundingBox();
            minX = Math.Min(minX, mn.X);
            minY = Math.Min(minY, mn.Y);
            maxX = Math.Max(maxX, mx.X);
            maxY = Math.Max(maxY, mx.Y);
        }
        // With no outer loops, min stays at MaxValue and both corners become zero, so Map then
        // shifts nothing.
        return minX == double.MaxValue ? (Vec2.Zero, Vec2.Zero) : (new Vec2(minX, minY), new Vec2(maxX, maxY));
    }

    private static double BoundsMaxX(FlatPattern flat) => Bounds(flat).Max.X;
}

public sealed class DxfLayerPreset
{
    /// <summary>Role → (layer name, màu AutoCAD).</summary>
    public Dictionary<DxfRole, (string Layer, int Color)> Roles { get; } = new();

    public DxfLayerPreset(string name, params (DxfRole role, string layer, int color)[] roles)
    {
        Name = name;
        foreach (var r in roles)
            Roles[r.role] = (r.layer, r.color);
    }

    public string Name { get; }

    /// <summary>
    /// Every built-in preset defines Cut, Hole, BendUp, BendDown, Etch and Text, and none defines
    /// Form.
    /// </summary>
    public static readonly IReadOnlyList<DxfLayerPreset> BuiltIn = new[]
    {
        new DxfLayerPreset("JaldaTec",         (DxfRole.Cut, "CUT", 7), (DxfRole.Hole, "HOLE", 4),
            (DxfRole.BendUp, "BEND_UP", 1), (DxfRole.BendDown, "BEND_DOWN", 5),
            (DxfRole.Etch, "ETCH", 3), (DxfRole.Text, "TEXT", 2)),
        new DxfLayerPreset("Layer0",         (DxfRole.Cut, "0", 7), (DxfRole.Hole, "0", 7),
            (DxfRole.BendUp, "BEND", 1), (DxfRole.BendDown, "BEND", 1),
            (DxfRole.Etch, "ETCH", 3), (DxfRole.Text, "TEXT", 2)),
        new DxfLayerPreset("BendAngle",      (DxfRole.Cut, "CUT", 7), (DxfRole.Hole, "HOLE", 4),
            (DxfRole.BendUp, "BEND_UP_{ANGLE}_R{R}", 1), (DxfRole.BendDown, "BEND_DOWN_{ANGLE}_R{R}", 5),
            (DxfRole.Etch, "ETCH", 3), (DxfRole.Text, "TEXT", 2)),
        new DxfLayerPreset("CypCut",         (DxfRole.Cut, "CUT", 7), (DxfRole.Hole, "CUT", 7),
            (DxfRole.BendUp, "BEND_UP", 1), (DxfRole.BendDown, "BEND_DOWN", 5),
            (DxfRole.Etch, "MARK", 2), (DxfRole.Text, "TEXT", 8)),
        new DxfLayerPreset("SigmaNEST",      (DxfRole.Cut, "CUT", 7), (DxfRole.Hole, "CUT", 7),
            (DxfRole.BendUp, "BEND_UP", 1), (DxfRole.BendDown, "BEND_DOWN", 5),
            (DxfRole.Etch, "ETCH", 2), (DxfRole.Text, "TEXT", 8)),
        new DxfLayerPreset("Lantek",         (DxfRole.Cut, "CUT", 7), (DxfRole.Hole, "CUT", 7),
            (DxfRole.BendUp, "BEND_UP", 1), (DxfRole.BendDown, "BEND_DOWN", 5),
            (DxfRole.Etch, "ETCH", 2), (DxfRole.Text, "TEXT", 8)),
        new DxfLayerPreset("SoltavanLaser",      (DxfRole.Cut, "0", 7), (DxfRole.Hole, "0", 7),
            (DxfRole.BendUp, "LASER_MARK", 2), (DxfRole.BendDown, "LASER_MARK", 2),
            (DxfRole.Etch, "LASER_MARK", 2), (DxfRole.Text, "LASER_MARK", 2)),
    };

    /// <summary>
    /// The name match ignores case, and an unknown name gives the first built-in preset.
    /// </summary>
    public static DxfLayerPreset Find(string name)
        => BuiltIn.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
           ?? BuiltIn[0];
}
