/*
 * Engraves a text label as grooves into a solid straight pipe Brep. Text becomes single-stroke
 * font centerlines laid flat, with X along the pipe axis, Y across it and Z radial. Prepare finds
 * the main cylindrical band and its wall. It then scans angles around the axis for solid body runs
 * and picks one or two axial label positions. It wraps the centerlines onto the surface through
 * CylinderWrap and returns a Plan. Cut takes that Plan, turns the strokes into outlined slabs,
 * wraps and subtracts them, and checks the groove depth before returning the result.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.GH;

internal static class PipeLabelEngraver
{
    /// <summary>Engraving-faithful fonts shipped with Rhino (single-stroke CAD fonts).</summary>
    public static readonly string[] EngravingFonts = { "SLF-RHN Architect", "MecSoft_Font-1" };

    /// <summary>Angular positions of the planned label on the body, sampled around the axis.</summary>
    private const int AngleSamples = 36;
    /// <summary>
    /// State passed from Prepare to Cut. Positions are axial offsets of each label's start along
    /// BasePlane.Normal. LabelStrokes are the flat strokes at the origin, FlatStrokes are shifted
    /// copies per position, and Strokes are the wrapped copies that morphed successfully.
    /// </summary>
    internal sealed class Plan
    {
        public Brep Pipe = null!;
        public PipeEngraveSettings Settings = null!;
        /// <summary>
        /// Outer radius of the main straight band; every wrap and depth check is measured from it.
        /// </summary>
        public double Radius;
        /// <summary>
        /// Origin at the band centre, normal along the canonical axis direction.
        /// </summary>
        public Plane BasePlane;
        public Vector3d Reference;
        /// <summary>
        /// Angle around the axis, measured from Reference, at which the label's Y = 0 line sits.
        /// </summary>
        public double Angle;
        public List<double> Positions = new();
        public List<Curve> LabelStrokes = new();
    public List<Curve> Strokes = new();
    public List<Curve> FlatStrokes = new();
    public List<string> Warnings = new();
}



    /// <summary>Label text with its flat stroke centerlines and their length.</summary>
    internal sealed record LabelText(string Label, List<Curve> Strokes, double Length);

    /// <summary>Outer straight band, wall thickness and an optional <see cref="Warning"/>.</summary>
    internal sealed record PipeAxis(Cylinder Outer, double Wall, string? Warning);

    // ---------------------------------------------------------------- API --

    internal static LabelText Text(string label, PipeEngraveSettings s)
    {
        // Blank labels are rejected before any font lookup.
        if (string.IsNullOrWhiteSpace(label)) throw new ArgumentException("Nhãn rỗng.");
        var strokes = TextStrokes(label, s.TextHeight,
                                  out var length);
        return new LabelText(label, strokes, length);
    }

    internal static PipeEngraveResult Engrave(Brep pipe, string label,
        PipeEngraveSettings s) => Cut(Prepare(pipe, label, s));

    internal static Plan Prepare(Brep pipe, string label, PipeEngraveSettings s)
        => Prepare(pipe, Text(label, s), s);

    internal static Plan Prepare(Brep pipe, LabelText text, PipeEngraveSettings s)
    {
        // Checks run from cheapest to costliest: settings, Brep validity, then face analysis.
        Validate(s);
        if (pipe is null || !pipe.IsValid) throw new ArgumentException("Brep null/không hợp lệ.");
        if (!pipe.IsSolid) throw new ArgumentException("Ống phải là khối kín (solid).");
        double tol = s.Tolerance;
        // Outer radius and wall thickness of the main straight band.
        var axis = Axis(pipe, tol);
        var outer = axis.Outer;
        double radius = outer.Radius;
        // Depth must stay below the radius so the groove floor radius R − Depth stays positive
        // once wrapped.
        if (s.Depth >= radius)
            throw new ArgumentException(
                $"Depth {s.Depth} không nhỏ hơn bán kính ống {radius:0.###}.");
        double wall = axis.Wall;
        // Wall is outer minus bore radius. For a solid rod with no bore it equals the full radius,
        // so only the depth check above limits it.
        if (wall <= s.Depth + tol)
            throw new ArgumentException(
                $"Thành ống dày {wall:0.###} mỏng hơn hoặc bằng độ sâu khắc {s.Depth} — khắc sẽ thủng ống.");

        var plan = new Plan { Pipe = pipe, Settings = s, Radius = radius };
        if (axis.Warning is not null) plan.Warnings.Add(axis.Warning);

        // Canonical orientation makes the label direction independent of how the cylinder face
        // happens to be parameterised.
        var axisDir = Canonical(outer.Axis);
        plan.BasePlane = new Plane(outer.Center, axisDir);
        plan.Reference = UpReference(axisDir);
        var strokes = text.Strokes;
        double length = text.Length;
        plan.LabelStrokes = strokes;
        // Footprint = text plus half a stroke at each end.
        double margin = s.StrokeWidth / 2.0;
        double footprint = length + 2.0 * margin;
        // Angular half-width of the label in radians. For example, TextHeight 5, stroke 0.6 and R
        // 20 give (2.5 + 0.3) / 20 = 0.14 rad.
        double halfAngle = (s.TextHeight / 2.0 + margin) / radius;
        if (2.0 * halfAngle >= 2 * Math.PI)
            throw new ArgumentException(
                $"Chữ cao {s.TextHeight} quấn hết chu vi ống R{radius:0.###}.");
        // Runs are probed at the groove's mid-depth radius, e.g. R 20 and Depth 1 give 19.5, so
        // holes that reach the groove count.
        double mid = radius - s.Depth / 2.0;
// Keep both end offsets between the text and the open ends. Long pipes leave
// the middle free; short pipes reduce to a single label at the midpoint.
var (best, positions, bestScore, bestLwin, bestRwin, lmax, rmax) =
    (0.0, new List<double>(), double.NegativeInfinity, 0.0, 0.0, 0.0, 0.0);
bool found = false;
var box = pipe.GetBoundingBox(true);
// Each of the AngleSamples angles is scored; the strict comparison below keeps the earliest angle
// on ties.
for (int v = 0; v < AngleSamples; v++)
{
    double theta = 2 * Math.PI * v / AngleSamples;
    var body = BodyIntervals(pipe, box, plan.BasePlane,
        plan.Reference, mid, theta, halfAngle, tol);
    if (body.Count == 0) continue;
    found = true;
    var (pos, lwin, rwin) = Place(body, s, length, footprint, margin);
    var dir = Direction(plan.BasePlane, plan.Reference, theta);
    // Label count first, then the low-side, horizontal-reference and quarter-turn tie-breakers.
    double score = pos.Count * 1e9 - lwin - rwin
                   + 1e-6 * (dir * plan.Reference);
    if (score > bestScore) (best, positions, bestScore, bestLwin, bestRwin, lmax, rmax) =
        (theta, pos, score, lwin, rwin, body[0].From, body[^1].Thru);
}
// The refined result replaces the sampled one, so a hole found only at 9 samples can drop
// positions to zero and trigger the error below.
if (found && positions.Count > 0)
{
    // A second look at full resolution for the chosen angle, so a hole
    // between sample points cannot slip under the pick.
    var body = BodyIntervals(pipe, box, plan.BasePlane,
        plan.Reference, mid, best, halfAngle, tol, samples: 9);
    var refined = body.Count > 0 ? Place(body, s, length, footprint, margin) : (Positions: new List<double>(), Lwin: 0.0, Rwin: 0.0);
    (best, positions, bestLwin, bestRwin) = (best, refined.Positions, refined.Lwin, refined.Rwin);
}
if (!found) throw new ArgumentException(
    "Không dò được thân ống dọc trục ở góc nào (Brep hỏng hoặc không phải ống).");
if (positions.Count == 0)
    throw new ArgumentException(
        $"Không có đoạn thân ống liền nào dài đủ một nhãn ({footprint:0.#}) cộng hai khoảng cách {s.EndOffset:0.#} — ống quá ngắn hoặc bị khoét/lỗ dày đặc.");
plan.Angle = best;
plan.Positions.AddRange(positions);
if (positions.Count == 1) plan.Warnings.Add(
    $"Ống không đủ chỗ cho hai nhãn cách đầu {s.EndOffset:0.#}: khắc một nhãn ở giữa đoạn thân dài nhất.");
// Any shift larger than EndOffset means holes at an end pushed a label inward onto continuous
// body.
if (bestLwin > s.EndOffset || bestRwin > s.EndOffset)
    plan.Warnings.Add(
        $"Đầu ống có lỗ/khoét: nhãn lùi vào {Math.Max(bestLwin, bestRwin):0.#} để nằm trên thân liền.");
var wrap = Wrap(plan);
// FlatStrokes gets every shifted copy, but Strokes gets only copies whose Morph succeeded, so the
// two lists can differ in length.
foreach (double pos in plan.Positions)
{
    var shift = Transform.Translation(pos, 0, 0);
    foreach (var c0 in strokes)
    {
        var flat = Moved(c0, shift);
        plan.FlatStrokes.Add(flat);
        var curved = flat.ToNurbsCurve();
        if (wrap.Morph(curved!)) plan.Strokes.Add(curved!);
    }
}
return plan;
    }

    /// <summary>
    /// Builds a fresh morph per use from the Plan fields. Prepare, Cut and VerifyDepth therefore
    /// map flat coordinates identically.
    /// </summary>
    private static CylinderWrap Wrap(Plan plan) => new CylinderWrap(
        plan.BasePlane, plan.Reference, plan.Radius, plan.Angle)
    {
        Tolerance = plan.Settings.Tolerance,
        PreserveStructure = false,
        QuickPreview = false
    };

    /// <summary>
    /// Requires a Plan from Prepare. The groove region is built once at the origin and translated
    /// to each position before wrapping.
    /// </summary>
    internal static PipeEngraveResult Cut(Plan plan)
    {
        var s = plan.Settings;
        double tol = s.Tolerance;

        // Cuttable region: join stroke outlines; negatives stay islands.
        var flatRegion = GrooveRegion(plan.LabelStrokes, s.StrokeWidth, tol);
        var faces = Brep.CreatePlanarBreps(flatRegion, tol);
        double regionArea = faces == null ? 0 : faces.Sum(b => AreaOf(b));
        // A zero total area means no planar face could be made from the outlines, so nothing would
        // be cut.
        if (regionArea <= 0) throw new ArgumentException(
            "Không dựng được vùng rãnh từ nét chữ.");
        var wrap = Wrap(plan);
        var cutters = new List<Brep>();
        foreach (double pos in plan.Positions)
        {
            var shift = Transform.Translation(pos, 0, 0);
            var here = Brep.CreatePlanarBreps(flatRegion.Select(
                c0 => Moved(c0, shift)), tol) ?? Array.Empty<Brep>();
            foreach (var flat in here)
            {
                // Each slab spans Z from −Depth to +Depth, so once wrapped its floor is at R −
                // Depth and its top clears the outer surface.
                var cutter = Slab(flat, s.Depth, tol);
                if (cutter is null || !wrap.Morph(cutter) || !cutter.IsValid)
                    throw new ArgumentException("Không cuộn được khối rãnh lên mặt ống.");
                // Morphing can invert the solid, so orientation is rechecked after wrapping; a
                // subtraction needs an outward cutter.
                if (cutter.SolidOrientation == BrepSolidOrientation.Inward) cutter.Flip();
                cutters.Add(cutter);
            }
        }

        // Subtract returns new geometry, so plan.Pipe is left untouched if this or the depth check
        // throws.
        var engraved = Subtract(plan.Pipe, cutters, tol);
        if (engraved is null) throw new ArgumentException(
            "Boolean khắc rãnh thất bại — ống giữ nguyên.");
        VerifyDepth(plan, engraved);
        // Volume of a shell sector whose outer arc area is A: A·d·(1 − d/2R). For example, A 100,
        // d 1, R 20 gives 97.5 per label.
        double removed = regionArea * plan.Positions.Count * s.Depth
                         * (1.0 - s.Depth / (2.0 * plan.Radius));
        return new PipeEngraveResult(engraved, plan.Strokes, plan.Positions.Count, removed, plan.Warnings);
    }

    // -------------------------------------------------------- verification --

    /// <summary>The groove must actually reach the required depth.</summary>
    private static void VerifyDepth(Plan plan, Brep engraved)
    {
        var s = plan.Settings;
        var wrap = Wrap(plan);
        var axisLine = new Line(plan.BasePlane.Origin,
                                plan.BasePlane.Origin + plan.BasePlane.Normal);
        int probed = 0, hit = 0;
        foreach (var flat in plan.FlatStrokes)
        {
            if (flat.GetLength() < s.StrokeWidth) continue;
            var p = flat.PointAtNormalizedLength(0.5);
            // Radially outside the surface by Depth + 1, so the probe starts in air.
            var outer = wrap.MorphPoint(new Point3d(p.X, p.Y, s.Depth + 1.0));
            // Below the groove floor by a margin that is capped at Depth.
            var inner = wrap.MorphPoint(new Point3d(p.X, p.Y, -s.Depth - Math.Min(s.Mm(0.5), s.Depth)));
            var line = new LineCurve(outer, inner);
            if (!Intersection.CurveBrep(line, engraved, s.Tolerance, out _, out var pts) || pts.Length == 0)
                continue;
            probed++;
            // The hit nearest the outer end is the first surface met from outside, which is the
            // groove floor when the cut succeeded.
            var deepest = pts.OrderBy(h => h.DistanceTo(outer)).First();
            if (Math.Abs(axisLine.DistanceTo(deepest, false) - (plan.Radius - s.Depth))
                <= Math.Max(s.Mm(0.05), 5 * s.Tolerance)) hit++;
        }
        if (probed == 0 || hit < probed)
            throw new ArgumentException(
                $"Kiểm độ sâu rãnh không đạt ({hit}/{probed} điểm) — không trả hình sai.");
    }

    // ------------------------------------------------------------ internals --

    internal static void Validate(PipeEngraveSettings s)
    {
        // NaN fails here because every comparison with NaN is false; the same holds for the
        // EndOffset check.
        static bool Positive(double v) => v > 0 && !double.IsInfinity(v);
        if (!Positive(s.TextHeight) || !Positive(s.Depth)
            || !Positive(s.StrokeWidth) || !(s.EndOffset >= 0) || double.IsInfinity(s.EndOffset))
            throw new ArgumentException("Label Height, Depth, Stroke phải > 0; End Offset không âm.");
        // Stroke width must be under half the text height, or adjacent strokes would merge.
        if (s.StrokeWidth >= s.TextHeight / 2)
            throw new ArgumentException(
                $"Stroke {s.StrokeWidth} quá dày so với chữ cao {s.TextHeight}: các nét sẽ dính liền.");
    }

    /// <summary>
    /// The outermost straight band of the main coaxial group of cylindrical
    /// faces, and the wall thickness: its radius minus the largest smaller
    /// radius on the same axis (0 when there is none).
    /// </summary>
    internal static PipeAxis Axis(Brep pipe, double tol)
    {
        // Collects faces that fit a cylinder within 10·tol, together with their trimmed area, so
        // small patches weigh less.
        var cyls = new List<(Cylinder Cyl, double Area)>();
        foreach (var face in pipe.Faces)
        {
            if (!face.UnderlyingSurface().TryGetCylinder(out var c, tol * 10)) continue;
            if (c.Radius <= tol) continue;
            var part = face.DuplicateFace(false);
            double area = AreaOf(part);
            if (area > 0) cyls.Add((c, area));
        }
        if (cyls.Count == 0) throw new ArgumentException(
            "Không phải ống thẳng (không có mặt trụ tròn).");

        // Group faces by common axis.
        var groups = new List<List<(Cylinder Cyl, double Area)>>();
        // Greedy grouping in descending area order: a face joins the first group whose largest
        // face is coaxial with it, or starts a new group.
        foreach (var f in cyls.OrderByDescending(c => c.Area))
        {
            var g = groups.FirstOrDefault(grp => CoAxial(grp[0].Cyl, f.Cyl, tol));
            if (g is null) groups.Add(new() { f }); else g.Add(f);
        }
        var ordered = groups.OrderByDescending(g => g.Sum(f => f.Area)).ToList();
        var main = ordered[0];
        // Main group is the one with the most total area. The band is its largest face at the
        // outer radius, and the bore is the largest clearly smaller radius.
        double outerRadius = main.Max(f => f.Cyl.Radius);
        var band = main
            .Where(f => Math.Abs(f.Cyl.Radius - outerRadius) <= tol * 10)
            .OrderByDescending(f => f.Area).First().Cyl;
        double insideRadius = main
            .Where(f => f.Cyl.Radius < outerRadius - tol * 10)
            .Select(f => f.Cyl.Radius).DefaultIfEmpty(0).Max();

        string? warning = null;
        // Warns when a second group of the same radius carries over 30% of the main group's area,
        // which suggests another straight leg.
        if (ordered.Count > 1 && ordered[1].Sum(f => f.Area) > 0.3 * main.Sum(f => f.Area)
            && Math.Abs(ordered[1].Max(f => f.Cyl.Radius) - outerRadius) <= tol * 10)
            warning = "Brep có nhiều đoạn ống thẳng khác trục: khắc trên đoạn lớn nhất.";

        return new PipeAxis(band, outerRadius - insideRadius, warning);
    }

    private static bool CoAxial(Cylinder a, Cylinder b, double tol)
    {
        // Parallel when |cos| ≥ 0.99996, about half a degree. Centres must then lie within 10·tol
        // or 1% of the larger radius of each other's axis.
        if (Math.Abs(a.Axis * b.Axis) < 0.99996 * a.Axis.Length * b.Axis.Length) return false;
        return new Line(a.Center, a.Center + a.Axis).DistanceTo(b.Center, false)
               <= Math.Max(10 * tol, 0.01 * Math.Max(a.Radius, b.Radius));
    }

    /// <summary>The largest straight band.</summary>
    internal static Cylinder OuterCylinder(Brep pipe, double tol) => Axis(pipe, tol).Outer;

    private static Vector3d Canonical(Vector3d v)
    {
        v.Unitize();
        // Flips the vector so its first non-negligible component is positive, e.g. (0, 0, −1)
        // becomes (0, 0, 1).
        double a = Math.Abs(v.X) > 1e-9 ? v.X : Math.Abs(v.Y) > 1e-9 ? v.Y : v.Z;
        return a < 0 ? -v : v;
    }

    private static Vector3d UpReference(Vector3d axis)
    {
        // Projects world Z onto the plane normal to the axis. When the axis is near vertical and
        // the projection is shorter than 0.1, world X is used instead.
        var r = Vector3d.ZAxis - Vector3d.ZAxis * axis * axis;
        if (r.Length < 0.1) r = Vector3d.XAxis - Vector3d.XAxis * axis * axis;
        r.Unitize();
        return r;
    }

    private static Vector3d Direction(Plane basePlane, Vector3d reference, double angle)
    {
        // Angle 0 is the reference; positive angles rotate toward Normal × reference.
        var ortho = Vector3d.CrossProduct(basePlane.Normal, reference);
        return Math.Cos(angle) * reference + Math.Sin(angle) * ortho;
    }

    /// <summary>
    /// Returns axial spans, as parameters along the axis, where lines parallel to the axis at
    /// radius r stay inside the solid. Samples are spread across ±halfAngle (3 gives offsets −1, 0
    /// and 1), and only spans inside on every line are kept.
    /// </summary>
    private static List<(double From, double Thru)> BodyIntervals(
        Brep pipe, BoundingBox box, Plane basePlane, Vector3d reference,
        double r, double angle, double halfAngle, double tol, int samples = 3)
    {
        // Scan from beyond the two pipe ends so a hole at the end cannot
        // clamp the whole range to its depth.
        double half = box.Diagonal.Length
                      + basePlane.Origin.DistanceTo(box.Center) + r;
        List<(double From, double Thru)>? body = null;
        for (int k = 0; k < samples; k++)
        {
            double offset = samples == 1 ? 0 : -1 + 2.0 * k / (samples - 1);
            var dir = Direction(basePlane, reference, angle + offset * halfAngle);
            var center = basePlane.Origin + dir * r;
            var line = new LineCurve(center - basePlane.Normal * half,
                                     center + basePlane.Normal * half);
            // A failed intersection makes the angle unusable; the caller skips empty results.
            if (!Intersection.CurveBrep(line, pipe, tol, out var overlaps, out var points))
                return new();
            var ts = points.Select(p => (p - basePlane.Origin) * basePlane.Normal)
                .Concat(from c0 in overlaps from p in new[] { c0.PointAtStart, c0.PointAtEnd }
                        select (p - basePlane.Origin) * basePlane.Normal)
                .OrderBy(x => x).ToList();
            // Overlap ends count as boundaries too.
            var distinct = new List<double>();
            foreach (double t in ts)
                if (distinct.Count == 0 || t - distinct[^1] > tol) distinct.Add(t);
            var spans = new List<(double, double)>();
            // Exactly two boundaries means one entry and one exit. Otherwise each gap's midpoint
            // is tested against the solid, and touching inside gaps are merged.
            if (distinct.Count == 2) spans.Add((distinct[0], distinct[1]));
            else
            {
                // Axial parameter of the line's own point, used to place probes at the gap
                // midpoints.
                double mid = (center - basePlane.Origin) * basePlane.Normal;
                for (int i = 0; i + 1 < distinct.Count; i++)
                {
                    var probe = center + basePlane.Normal * ((distinct[i] + distinct[i + 1]) / 2 - mid);
                    if (pipe.IsPointInside(probe, tol, false))
                    {
                        if (spans.Count > 0 && Math.Abs(spans[^1].Item2 - distinct[i]) <= tol)
                            spans[^1] = (spans[^1].Item1, distinct[i + 1]);
                        else spans.Add((distinct[i], distinct[i + 1]));
                    }
                }
            }
            // Running intersection across sample lines; it stops early once nothing is left.
            body = body is null ? spans : Intersect(body, spans);
            if (body.Count == 0) return body;
        }
        // Spans no longer than 10·tol are dropped as noise.
        return body!.Where(iv => iv.Thru - iv.From > 10 * tol).ToList();
    }

    /// <summary>
    /// Two labels, each an end offset in from the outermost runs of body
    /// long enough for one; when the body only fits one, a single label
    /// centred on the longest such run; none when it cannot fit.
    /// </summary>
    private static (List<double> Positions, double Lwin, double Rwin) Place(
        List<(double From, double Thru)> body, PipeEngraveSettings s,
        double textLength, double footprint, double margin)
    {
        var positions = new List<double>();
        // Each run must hold one footprint plus an end offset on both sides.
        double need = footprint + 2 * s.EndOffset;

        int first = body.FindIndex(iv => iv.Thru - iv.From >= need);
        if (first < 0) return (positions, 0, 0);
        int last = body.FindLastIndex(iv => iv.Thru - iv.From >= need);

        // Start of the first label: one end offset plus half a stroke in from the first fitting
        // run.
        double lo = body[first].From + s.EndOffset + margin;
        // Start of the second label, placed so its text ends one offset plus half a stroke before
        // the last fitting run ends.
        double hi = body[last].Thru - s.EndOffset - margin - textLength;
        // Two labels if they sit in different runs, or if one run leaves at least EndOffset
        // between them. Example: run [0, 200], offset 10, text 50, margin 0.5 gives lo 10.5 and hi
        // 139.5; 129 ≥ 61, so two labels.
        if (last > first || hi - lo >= footprint + s.EndOffset)
        {
            positions.Add(lo);
            positions.Add(hi);
            // The returned shifts are the body lengths skipped before the first fitting run and
            // after the last one.
            return (positions, body[first].From - body[0].From,
                    body[^1].Thru - body[last].Thru);
        }
        var run = body.Where(iv => iv.Thru - iv.From >= need)
            .OrderByDescending(iv => iv.Thru - iv.From).First();
        // Centres the text in the longest fitting run, e.g. run [0, 100] with text 50 starts at
        // 25.
        positions.Add((run.From + run.Thru - textLength) / 2.0);
        return (positions, 0, 0);
    }

    /// <summary>Spans where both interval lists are inside.</summary>
    private static List<(double From, double Thru)> Intersect(
        List<(double From, double Thru)> x, List<(double From, double Thru)> y)
    {
        var result = new List<(double From, double Thru)>();
        int i = 0, j = 0;
        // Two-pointer sweep over sorted lists; the interval that ends first is advanced, since it
        // cannot overlap anything further on.
        while (i < x.Count && j < y.Count)
        {
            double lo = Math.Max(x[i].From, y[j].From);
            double hi = Math.Min(x[i].Thru, y[j].Thru);
            if (hi > lo) result.Add((lo, hi));
            if (x[i].Thru < y[j].Thru) i++; else j++;
        }
        return result;
    }

    /// <summary>The engraving font: every single-stroke Rhino font, first wins.</summary>
    internal static Font EngravingFont()
    {
        // Returns the first listed font that resolves and reports itself as an engraving font.
        foreach (var name in EngravingFonts)
            if (Font.FromQuartetProperties(name, false, false) is { IsEngravingFont: true } f)
                return f;
        throw new ArgumentException(
            "Không tìm thấy font khắc nét đơn của Rhino (SLF-RHN Architect / MecSoft_Font-1).");
    }

    /// <summary>
    /// Stroke centerlines of <paramref name="text"/>, scaled so a capital H
    /// is <paramref name="height"/> tall, starting at x = 0 and centred on
    /// y = 0. <paramref name="length"/> is the scaled text width.
    /// </summary>
    internal static List<Curve> TextStrokes(string text, double height,
                                             out double length)
    {
        var font = EngravingFont();
        // Both the reference H and the label are built with this style, so the scale measured on H
        // applies to the label.
        var style = new DimensionStyle { Font = font, TextHeight = 10 };
        var unit = CurvesBox(RawCurves("H", style));
        if (!unit.IsValid || unit.Max.Y - unit.Min.Y <= 0)
            throw new ArgumentException("Font khắc không dựng được chữ mẫu.");
        double scale = height / (unit.Max.Y - unit.Min.Y);

        var raw = RawCurves(text, style);
        var box = CurvesBox(raw);
        if (raw.Count == 0 || !box.IsValid)
            throw new ArgumentException($"Font khắc không dựng được nhãn \"{text}\".");
        // Applied right to left: the translation first moves the text start to x = 0 and the H's
        // vertical middle to y = 0, then everything is scaled about the origin. For example, an H
        // 7 units tall with height 5 gives scale 5/7.
        var xf = Transform.Scale(Point3d.Origin, scale)
               * Transform.Translation(-box.Min.X,
                                       -(unit.Min.Y + unit.Max.Y) / 2.0, 0);
        var strokes = raw.Select(c0 => Moved(c0, xf)).ToList();
        // Width is measured before scaling and then multiplied by the same scale.
        length = (box.Max.X - box.Min.X) * scale;
        return strokes;
    }

    private static List<Curve> RawCurves(string text, DimensionStyle style)
    {
        var te = TextEntity.Create(text, Plane.WorldXY, style, false, 0, 0);
        // Null or invalid curves are dropped, so an empty list means the font produced nothing.
        return te?.CreateCurves(style, true, 0, 0)
            ?.Where(c => c is not null && c.IsValid).ToList() ?? new();
    }

    private static BoundingBox CurvesBox(IEnumerable<Curve> curves)
    {
        var b = BoundingBox.Empty;
        foreach (var c in curves) b.Union(c.GetBoundingBox(true));
        return b;
    }

    /// <summary>
    /// One region for every groove: stroke outlines of the real font, joined
    /// by a boolean union. Closed strokes (O, A, 0…) yield an outer ring plus
    /// an inner negative contour; both are returned as separate curves so
    /// the counter stays open.
    /// </summary>
    internal static List<Curve> GrooveRegion(IEnumerable<Curve> strokes, double width, double tol)
    {
        var positive = new List<Curve>();
        var negative = new List<Curve>();
        foreach (var stroke in strokes)
        {
            // A closed centerline offset to both sides gives two rings: the larger is the outer
            // edge and the smaller becomes a hole.
            if (stroke.IsClosed)
            {
                // Centerline of a closed stroke is itself closed: the
                // inner contour is the smaller of the two offsets.
                var rings = new[] { 1.0, -1.0 }
                    .SelectMany(sign => stroke.Offset(Plane.WorldXY, sign * width / 2.0,
                                    tol * 0.1, CurveOffsetCornerStyle.Round) ?? Array.Empty<Curve>())
                    .Where(c => c.IsClosed)
                    .OrderByDescending(c => Math.Abs(AreaOf(c)))
                    .ToList();
                if (rings.Count < 2)
                    throw new ArgumentException("Không offset được nét chữ kín thành rãnh.");
                positive.Add(rings[0]);
                negative.Add(rings[^1]);
            }
            else
            {
                var outline = StrokeOutline(stroke, width / 2.0, tol)
                    ?? throw new ArgumentException("Không offset được nét chữ thành rãnh.");
                positive.Add(outline);
            }
        }

        // If the union fails, the unjoined outlines are kept so each stroke can still become its
        // own face.
        var unioned = Curve.CreateBooleanUnion(positive, tol);
        var result = (unioned is { Length: > 0 } ? unioned : positive.ToArray()).ToList();
        // Negatives are appended after the union, so planar face building nests them as holes
        // inside their outer rings.
        result.AddRange(negative);
        return result;
    }

    /// <summary>
    /// Closed outline of one stroke: offset both sides, close the ends with
    /// arcs. A self-intersecting outline is healed by a boolean union with
    /// itself. Returns <c>null</c> when the outline cannot be built.
    /// </summary>
    internal static Curve? StrokeOutline(Curve stroke, double half, double tol)
    {
        // Offsets both sides by half the stroke width; either failing yields null and the caller
        // throws.
        var side = SingleOffset(stroke, half, tol);
        var other = SingleOffset(stroke, -half, tol);
        if (side is null || other is null) return null;
        // Orient both sides to the SAME walk (start→end) so the four joins
        // below sit between consecutive endpoints, in either drawing order.
        if (side.PointAtStart.DistanceTo(stroke.PointAtStart)
            > side.PointAtEnd.DistanceTo(stroke.PointAtStart)) side.Reverse();
        if (other.PointAtStart.DistanceTo(stroke.PointAtStart)
            > other.PointAtEnd.DistanceTo(stroke.PointAtStart)) other.Reverse();

        var outT = stroke.TangentAtEnd;
        var inT = stroke.TangentAtStart;
        // End cap is an arc through the point half a width beyond the stroke end along its
        // tangent; the start cap mirrors it backward.
        var cap = new ArcCurve(new Arc(side.PointAtEnd, stroke.PointAtEnd + outT * half, other.PointAtEnd));
        var root = new ArcCurve(new Arc(other.PointAtStart, stroke.PointAtStart - inT * half, side.PointAtStart));
        var other2 = other.DuplicateCurve();
        other2.Reverse();
        // Join order side → cap → reversed other → root walks the outline as one loop; anything
        // other than a single closed curve is rejected.
        var joined = Curve.JoinCurves(new[] { side, cap, other2, root }, tol);
        if (joined is null || joined.Length != 1 || !joined[0].IsClosed) return null;

        var closed = joined[0];
        if (Intersection.CurveSelf(closed, tol).Count > 0)
        {
            // The offset flipped part of the contour around a tight join:
            // merging it with itself unions the overlaps away.
            var healed = Curve.CreateBooleanUnion(new[] { closed }, tol);
            // The self-union result is used only when it is a single curve; otherwise the
            // self-intersecting outline is returned as is.
            if (healed is { Length: 1 }) closed = healed[0];
        }
        return closed;
    }

    private static Curve? SingleOffset(Curve curve, double distance, double tol)
    {
        // Round corners keep offsets of sharp stroke corners continuous. A result split into
        // pieces is rejoined, and anything that will not join into one curve gives null.
        var split = curve.Offset(Plane.WorldXY, distance, tol * 0.1,
                                 CurveOffsetCornerStyle.Round);
        if (split is null || split.Length == 0) return null;
        if (split.Length == 1) return split[0];
        var merged = Curve.JoinCurves(split, tol);
        return merged is { Length: 1 } ? merged[0] : null;
    }

    private static Brep? Slab(Brep flat, double depth, double tol)
    {
        // Works on a copy of the face Brep, so the flat region passed in stays at Z = 0 for the
        // next position.
        var down = flat.DuplicateBrep();
        down.Translate(0, 0, -depth);                 // start depth inside the cylinder
        // Extruding 2·depth upward from −depth gives a capped solid from −depth to +depth.
        var slab = down.Faces[0].CreateExtrusion(
            new LineCurve(new Point3d(0, 0, 0), new Point3d(0, 0, 2 * depth)), true);
        if (slab is null) return null;
        if (slab.SolidOrientation == BrepSolidOrientation.Inward) slab.Flip();
        return slab;
    }

    private static Brep? Subtract(Brep pipe, List<Brep> cutters, double tol)
    {
        var union = new Brep();
        foreach (var c0 in cutters) union.Append(c0);
        // A single difference against all cutters combined is tried first; it is accepted only as
        // one solid.
        var once = Brep.CreateBooleanDifference(new[] { pipe }, new[] { union }, tol);
        if (once is { Length: 1 } && once[0].IsSolid) return once[0];
        // Fall back to one cutter at a time.
        var acc = pipe;
        // Sequential fallback: every step must give exactly one solid, or the whole subtraction
        // returns null.
        foreach (var c0 in cutters)
        {
            var r = Brep.CreateBooleanDifference(acc, c0, tol);
            if (r is not { Length: 1 } || !r[0].IsSolid) return null;
            acc = r[0];
        }
        return acc;
    }

    /// <summary>
    /// Transforms a duplicate so shared stroke lists are never changed.
    /// </summary>
    private static Curve Moved(Curve c, Transform xf)
    {
        var d = c.DuplicateCurve();
        d.Transform(xf);
        return d;
    }
    private static double AreaOf(Curve c)
    {
        // Mass properties that cannot be computed give an area of 0.
        using var m = AreaMassProperties.Compute(c);
        return m?.Area ?? 0;
    }
    private static double AreaOf(Brep b)
    {
        using var m = AreaMassProperties.Compute(b, true, false, false, false);
        return m?.Area ?? 0;
    }
    private static double Volume(Brep b)
    {
        using var m = VolumeMassProperties.Compute(b, true, false, false, false);
        // Volume is taken as an absolute value; it is 0 when it cannot be computed.
        return m is null ? 0 : Math.Abs(m.Volume);
    }

/// <summary>
/// Maps the flat label frame onto the cylinder: X is the distance along the axis, Y is arc length
/// at the outer radius and Z is radial offset from the surface.
/// </summary>
private sealed class CylinderWrap : SpaceMorph
{
    private readonly Plane _plane;
    private readonly Vector3d _reference;
    private readonly double _radius;
    private readonly double _angle;
    public CylinderWrap(Plane plane, Vector3d reference, double radius, double angle)
    {
        _plane = plane; _reference = reference; _radius = radius; _angle = angle;
    }
    public override Point3d MorphPoint(Point3d point)
    {
        // X along axis, Y arc-length, Z radial depth.
        double theta = _angle - point.Y / _radius;
        var dir = PipeLabelEngraver.Direction(_plane, _reference, theta);
        // Z = −Depth lands at radius R − Depth, which puts the groove floor at the checked depth.
        return _plane.Origin + _plane.Normal * point.X + dir * (_radius + point.Z);
    }
}
}
