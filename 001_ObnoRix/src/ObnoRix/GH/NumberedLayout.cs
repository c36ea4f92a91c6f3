using System.Runtime.CompilerServices;
using Rhino.Geometry;

namespace ObnoRix.GH;

/// <summary>
/// Lays out the parts of a numbered-export run on one sheet so they can be cut from one uniform
/// stock length. Every part is first brought into its own flat frame: x = length, y/z = the
/// rectangular bounding box, the cut end at x = 0.
/// </summary>
internal static class NumberedLayout
{
    public const int ModeCount = 4;

    /// <summary>
    /// Frames already measured, keyed weakly on the geometry list and reused while the
    /// tolerance and slack they were measured with stay the same.
    /// </summary>
    static readonly ConditionalWeakTable<IReadOnlyList<GeometryBase>, FrameEntry> FrameCache = new();

    static NumberedPartFrame CachedFrame(IReadOnlyList<GeometryBase> geometry, double tolerance, double minSlack)
    {
        // The entry is reused only when tolerance and slack match exactly; otherwise the frame is
        // measured again and replaces it.
        if (FrameCache.TryGetValue(geometry, out var entry)
            && entry.Tolerance.Equals(tolerance) && entry.MinSlack.Equals(minSlack))
            return entry.Value;

        var frame = Frame(geometry, tolerance, minSlack);
        FrameCache.AddOrUpdate(geometry,
            new FrameEntry { Tolerance = tolerance, MinSlack = minSlack, Value = frame });
        return frame;
    }

    public static NumberedLayoutResult Arrange(IReadOnlyList<NumberedExportItem> items, NumberedLayoutMode mode,
        double gap, double stockLength, double tolerance, double unitToMm = 1.0)
    {
        var result = new NumberedLayoutResult(items.Count);
        // Two sections count as the same profile within a tenth of a millimetre, whatever
        // length the geometry happens to be measured in.
        double profileSlack = 0.1 / (unitToMm > 0 && double.IsFinite(unitToMm) ? unitToMm : 1.0);
        if (mode == NumberedLayoutMode.None) return result;

        gap = Math.Max(0, gap);
        tolerance = Math.Max(tolerance, 1e-6);
        result.StockLength = stockLength;
        result.Gap = gap;
        result.Tolerance = tolerance;

        var laid = new (Transform ToFrame, BoundingBox Frame)?[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Geometry.Count == 0) continue;
            var frame = CachedFrame(items[i].Geometry, tolerance, profileSlack);
            if (!frame.Box.IsValid) continue;
            // Parts with no geometry or no valid box keep no transform, length or profile and are
            // left out of the layout.
            laid[i] = (Transform.PlaneToPlane(frame.Plane, Plane.WorldXY), frame.Box);
            result.Lengths[i] = frame.Box.Max.X - frame.Box.Min.X;
            result.Profiles[i] = frame.Profile;
        }
        var sized = Enumerable.Range(0, items.Count).Where(i => laid[i].HasValue).ToArray();
        if (sized.Length == 0) return result;

        if (mode == NumberedLayoutMode.Rows)
        {
            double x = 0;
            bool first = true;
            foreach (int i in sized)
            {
                var frame = laid[i]!.Value.Frame;
                double half = (frame.Max.Y - frame.Min.Y) / 2.0;
                // Rows are stacked across Y, each part centred on its line: the step is half of
                // this part's height plus half of the previous one plus the gap, with no step
                // before the first.
                if (!first) x += half;
                first = false;
                result.Transforms[i] = Place(laid[i]!.Value, 0, x);
                x += half + gap;
            }
            return result;
        }

        // A stock length no longer than the tolerance means the stock is as long as required.
        bool unlimited = stockLength <= tolerance;
        // Profiles match within at least ten tolerances, so looser-modelled sections still share a
        // bar.
        double matchSlack = Math.Max(profileSlack, 10.0 * tolerance);
        // StockOptimized places the longest parts first, the first-fit-decreasing order, with ties
        // broken by index so the result is repeatable; other modes keep the input order.
        var order = mode == NumberedLayoutMode.StockOptimized
            ? sized.OrderByDescending(i => result.Lengths[i]).ThenBy(i => i)
            : (IEnumerable<int>)sized;
        foreach (int i in order)
        {
            double length = result.Lengths[i];
            double height = laid[i]!.Value.Frame.Max.Y - laid[i]!.Value.Frame.Min.Y;
            var profile = result.Profiles[i];
            // An oversize part never joins an existing bar; it gets a bar of its own and a
            // warning.
            bool oversize = !unlimited && length > stockLength + tolerance;
            NumberedStockBar? bar = null;
            if (!oversize)
            {
                if (mode == NumberedLayoutMode.StockOptimized)
                    bar = result.Bars.FirstOrDefault(b => SameProfile(b, profile, matchSlack)
                        && Fits(b, length, gap, stockLength, unlimited, tolerance));
                else
                {
                    // Sequential mode only looks at the latest bar of the same profile, so parts
                    // stay in input order along each bar.
                    var last = result.Bars.LastOrDefault(b => SameProfile(b, profile, matchSlack));
                    bar = last is not null && Fits(last, length, gap, stockLength, unlimited, tolerance)
                        ? last : null;
                }
            }
            if (bar is null)
            {
                bar = new NumberedStockBar(result.Bars.Count + 1, profile);
                result.Bars.Add(bar);
                if (oversize)
                    result.Warnings.Add(
                        $"{items[i].Label}: dài {length:0.##} > cây phôi {stockLength:0.##} — để riêng một cây.");
            }
            // The gap is counted only between parts, matching Fits.
            if (bar.Items.Count > 0) bar.Used += gap;
            bar.Items.Add(i);
            bar.Used += length;
            bar.Width = Math.Max(bar.Width, height);
        }

        // Bars grow apart by their half-heights plus one gap, so neighbours never overlap.
        double axisY = 0;
        for (int b = 0; b < result.Bars.Count; b++)
        {
            var bar = result.Bars[b];
            // Adjacent bars are spaced by the average of their widths plus the gap, so edges stay
            // exactly one gap apart.
            if (b > 0) axisY += (result.Bars[b - 1].Width + bar.Width) / 2.0 + gap;
            bar.AxisY = axisY;
            double along = 0;
            foreach (int i in bar.Items)
            {
                result.Transforms[i] = Place(laid[i]!.Value, along, axisY);
                along += result.Lengths[i] + gap;
            }
            // Limited stock is drawn at full stock length, or longer when an oversize part
            // overruns it.
            double extent = unlimited ? bar.Used : Math.Max(stockLength, bar.Used);
            double half = bar.Width / 2.0;
            bar.Outline = new PolylineCurve(new[]
            {
                new Point3d(0, axisY - half, 0), new Point3d(extent, axisY - half, 0),
                new Point3d(extent, axisY + half, 0), new Point3d(0, axisY + half, 0),
                new Point3d(0, axisY - half, 0),
            });
        }
        return result;
    }

    /// <summary>Whether a bar carries the given profile; a bar without a profile only takes parts without one.</summary>
    static bool SameProfile(NumberedStockBar bar, NumberedProfile? profile, double slack) =>
        bar.Profile is null ? profile is null : bar.Profile.SameAs(profile, slack);

    /// <summary>Whether a part of the given length may be appended to a bar.</summary>
    static bool Fits(NumberedStockBar bar, double length, double gap, double stock,
        bool unlimited, double tolerance)
    {
        if (unlimited) return true;
        return bar.Used + (bar.Items.Count > 0 ? gap : 0) + length <= stock + tolerance;
    }

    /// <summary>
    /// Maps a part's framed geometry into its layout pose: the cut end lands at <c>x</c>
    /// and the frame's Y/Z centre lands on <c>(y, 0)</c>.
    /// </summary>
    static Transform Place((Transform ToFrame, BoundingBox Frame) laid, double x, double y)
    {
        var frame = laid.Frame;
        double midY = (frame.Min.Y + frame.Max.Y) / 2.0;
        double midZ = (frame.Min.Z + frame.Max.Z) / 2.0;
        // The translation is applied after ToFrame, so the offsets are in frame coordinates.
        return Transform.Translation(x - frame.Min.X, y - midY, -midZ) * laid.ToFrame;
    }

    /// <summary>
    /// The part's layout frame: x along the length, y/z over the section.
    /// </summary>
    /// <remarks>
    /// A single pipe resolves to its own round frame (see <see cref="TryRoundFrame"/>). Anything
    /// else takes its length axis from its straight edges or its normal tensor, and its up
    /// direction from the section's face normals.
    /// <paramref name="minSlack"/> is the lowest allowance a round section's bounding box may
    /// be off its diameter.
    /// </remarks>
    internal static NumberedPartFrame Frame(IReadOnlyList<GeometryBase> geometry, double tolerance,
        double minSlack = 0.1)
    {
        if (TryRoundFrame(geometry, tolerance, minSlack, out var round)) return round;

        var mesh = SurfaceMesh(geometry);
        double[,]? normals = mesh is null ? null : NormalTensor(mesh);
        var axis = Canonical(ProfileAxis(geometry, normals, tolerance));
        var up = UpReference(axis);
        // A rectangular section's box is symmetric about both bisectors of its sides, so the plane
        // above is ambiguous by 90 degrees: which side face is "up" must come from the model.
        if (mesh is not null && normals is not null)
            up = SectionUp(geometry, mesh, axis, up, tolerance);
        var plane = MakePlane(Point3d.Origin, axis, up);
        var box = BoxIn(geometry, plane);
        NumberedProfile? profile = box.IsValid
            ? new NumberedProfile(false, box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z) : null;
        return new NumberedPartFrame(plane, box, profile);
    }

    /// <summary>
    /// Frames a part that is a single pipe brep, on the axis <see cref="PipeLabelEngraver.Axis"/>
    /// finds for it. The frame is kept only when the bounding box in it matches the outer diameter
    /// on both section axes and is centred on the axis, each within the slack.
    /// </summary>
    static bool TryRoundFrame(IReadOnlyList<GeometryBase> geometry, double tolerance, double minSlack,
        out NumberedPartFrame frame)
    {
        frame = default;
        if (geometry.Count != 1 || geometry[0] is not Brep brep) return false;
        PipeLabelEngraver.PipeAxis section;
        try { section = PipeLabelEngraver.Axis(brep, tolerance); }
        catch (ArgumentException) { return false; }

        var axis = Canonical(section.Outer.Axis);
        var plane = MakePlane(section.Outer.Center, axis, UpReference(axis));
        var box = BoxIn(geometry, plane);
        if (!box.IsValid) return false;

        double diameter = 2.0 * section.Outer.Radius;
        // The allowance is at least minSlack, ten tolerances, and one percent of the diameter; a
        // 50 diameter pipe gets at least 0.5.
        double slack = Math.Max(Math.Max(minSlack, 10.0 * tolerance), 0.01 * diameter);
        // Rejects the round frame when either box side differs from the diameter or the box is
        // off-centre from the axis; the caller then uses the general frame.
        if (Math.Abs(box.Max.Y - box.Min.Y - diameter) > slack
            || Math.Abs(box.Max.Z - box.Min.Z - diameter) > slack
            || Math.Abs(box.Min.Y + box.Max.Y) / 2.0 > slack
            || Math.Abs(box.Min.Z + box.Max.Z) / 2.0 > slack)
            return false;

        frame = new NumberedPartFrame(plane, box,
            new NumberedProfile(true, diameter, Math.Min(section.Wall, section.Outer.Radius)));
        return true;
    }

    /// <summary>
    /// Length axis of the part. Straight edges are tried first: among those whose direction carries
    /// the least share of the normal tensor, the longest wins. Without edges the tensor's smallest
    /// eigenvector is taken, and without a tensor the world axis of the largest bounding extent.
    /// </summary>
    static Vector3d ProfileAxis(IReadOnlyList<GeometryBase> geometry, double[,]? normals, double tolerance)
    {
        double trace = normals is null ? 0 : normals[0, 0] + normals[1, 1] + normals[2, 2];
        var edges = StraightEdges(geometry)
            .Select(curve => curve.PointAtEnd - curve.PointAtStart)
            .Where(v => v.Length > tolerance)
            .Select(v => (Axis: v, Share: trace > 0 ? Quadratic(normals!, v / v.Length) / trace : 0))
            .ToList();
        if (edges.Count > 0)
        {
            double best = edges.Min(e => e.Share);
            // Edges within 0.02 of the lowest normal share count as equally good, and the longest
            // of them wins, so short edges across a section never set the length.
            return edges.Where(e => e.Share <= best + 0.02).OrderByDescending(e => e.Axis.Length).First().Axis;
        }

        if (trace > 0) return SmallestEigenvector(normals!);

        var bb = BoundingBox.Empty;
        foreach (var g in geometry) bb.Union(g.GetBoundingBox(true));
        var d = bb.Diagonal;
        // Ties go to X before Y before Z.
        return d.X >= d.Y && d.X >= d.Z ? Vector3d.XAxis
            : d.Y >= d.Z ? Vector3d.YAxis
            : Vector3d.ZAxis;
    }

    /// <summary>
    /// The up direction of the section. The fourfold moment of the face normals about the axis
    /// gives the orientation of the section's sides; of the four side directions, those whose box
    /// is lying flat and whose area sits most balanced are kept, and the one closest to the
    /// nominal up wins.
    /// </summary>
    static Vector3d SectionUp(IReadOnlyList<GeometryBase> geometry, Mesh mesh, Vector3d axis, Vector3d up0, double tolerance)
    {
        var side0 = Vector3d.CrossProduct(up0, axis);
        double m4c = 0, m4s = 0, total = 0;
        foreach (var area in FaceAreaVectors(mesh))
        {
            double len = area.Length;
            double u = area * up0 / len, side = area * side0 / len;
            // Weights each face by its area times the squared part of its normal lying across the
            // axis, so end caps add nothing to the moment.
            double w = len * (side * side + u * u);
            double t = Math.Atan2(side, u);
            // Multiplying the angle by four folds the four sides of a rectangle onto one
            // direction: normals at 0, 90, 180 and 270 degrees all add to the same moment.
            m4c += w * Math.Cos(4 * t);
            m4s += w * Math.Sin(4 * t);
            total += w;
        }
        // A fourfold moment below a fifth of the total means no dominant side orientation, as on a
        // round section, so the nominal up stands.
        if (total <= 0 || Math.Sqrt(m4c * m4c + m4s * m4s) < 0.2 * total) return up0;

        // Dividing by four turns the moment's direction back into a side angle between -45 and 45
        // degrees from up0.
        double angle = Math.Atan2(m4s, m4c) / 4;
        // A planar face only disambiguates when it is close to this one: a wide ring's wall is just
        // as planar, at 45 degrees to every side of its box, and moving up onto it is what tipped
        // the section sideways.
        angle += SnapToPlanarFace(geometry, axis, up0, side0, angle, tolerance);
        var up = Math.Cos(angle) * up0 + Math.Sin(angle) * side0;
        up.Unitize();
        var p0 = MakePlane(Point3d.Origin, axis, up);
        var b0 = BoxIn(geometry, p0);
        if (!b0.IsValid) return up;
        double y0 = b0.Max.Y - b0.Min.Y, z0 = b0.Max.Z - b0.Min.Z;
        // Where the section's own area sits in its plane. Writing on a flat face that lies off
        // centre is still writing on a flat face, but points the stamp at the wrong length of
        // metal, so of the equally flat candidates the most balanced one is kept.
        double cy = 0, cz = 0;
        using (var mass = AreaMassProperties.Compute(mesh))
            if (mass is not null && p0.RemapToPlaneSpace(mass.Centroid, out var c))
            { cy = c.Y - (b0.Min.Y + b0.Max.Y) / 2; cz = c.Z - (b0.Min.Z + b0.Max.Z) / 2; }
        var lean = Vector3d.CrossProduct(axis, up);
        // The four quarter turns of up, each with its own box extents and centroid offsets rotated
        // to match.
        var candidates = new[] { (up, y0, z0, cy, cz), (lean, z0, y0, cz, -cy), (-up, y0, z0, -cy, -cz), (-lean, z0, y0, -cz, cy) };
        double scale = Math.Max(y0, z0);
        double flat = Math.Max(10 * tolerance, 0.005 * scale), balanceSlack = 0.05 * scale;
        // Keeps directions where the section lies flat, wider than it is tall within the flat
        // allowance.
        candidates = [.. candidates.Where(p => p.Item2 >= p.Item3 - flat)];
        // Of the flat ones, keeps those whose area sits lowest across Z, then most balanced across
        // Y, each within five percent of the section size.
        double low = candidates.Min(p => p.Item5);
        candidates = [.. candidates.Where(p => p.Item5 <= low + balanceSlack)];
        low = candidates.Min(p => p.Item4);
        candidates = [.. candidates.Where(p => p.Item4 <= low + balanceSlack)];
        // Among what is left, the direction closest to the nominal up wins, so the result is
        // stable from run to run.
        return candidates.OrderByDescending(p => p.Item1 * up0).First().Item1;
    }

    /// <summary>
    /// Turns the offset about the axis onto a planar face to its angle, when one is within reach.
    /// A pipe or rod carries no planar faces, so its nominal offset stands.
    /// </summary>
    static double SnapToPlanarFace(IReadOnlyList<GeometryBase> geometry, Vector3d axis, Vector3d up0,
        Vector3d side0, double angle, double tolerance)
    {
        // Half a degree: only a face this close to the fitted side direction may move it, so a
        // ring's diagonal wall is never reached.
        const double maxReach = Math.PI / 360;
        double reach = maxReach, snap = 0;
        foreach (var solid in geometry.OfType<Brep>())
            foreach (var face in solid.Faces)
                if (face.IsPlanar(tolerance) && face.TryGetPlane(out var p, tolerance))
                {
                    var normal = p.Normal;
                    // Only faces parallel to the length axis describe the section's sides; end
                    // caps and skewed faces are skipped.
                    if (!normal.Unitize() || Math.Abs(normal * axis) > 0.001) continue;
                    double n = Math.Atan2(normal * side0, normal * up0);
                    // Distances are taken modulo a quarter turn, since the fourfold angle cannot
                    // tell the four sides apart; a face 92 degrees from angle counts as 2 degrees
                    // away.
                    double d = Math.IEEERemainder(4 * (n - angle), 2 * Math.PI) / 4;
                    if (Math.Abs(d) < reach) { reach = Math.Abs(d); snap = d; }
                }
        return snap;
    }

    /// <summary>The nominal up direction perpendicular to a length axis.</summary>
    static Vector3d UpReference(Vector3d axis)
    {
        var up = Vector3d.ZAxis - Vector3d.ZAxis * axis * axis;
        // When the axis is nearly vertical, world Z leaves too little across it, so world X sets
        // the up direction instead.
        if (up.Length < 0.1) up = Vector3d.XAxis - Vector3d.XAxis * axis * axis;
        up.Unitize();
        return up;
    }

    /// <summary>Frame whose X follows the length and whose Y and Z are free.</summary>
    static Plane MakePlane(Point3d origin, Vector3d axis, Vector3d up) =>
        new(origin, axis, Vector3d.CrossProduct(up, axis));

    /// <summary>Bounding box of the geometry expressed in the frame.</summary>
    static BoundingBox BoxIn(IReadOnlyList<GeometryBase> geometry, Plane plane)
    {
        var box = BoundingBox.Empty;
        foreach (var g in geometry)
        {
            var b = g.GetBoundingBox(plane);
            if (b.IsValid) box.Union(b);
        }
        return box;
    }

    /// <summary>Straight curves: every linear brep edge, extrusion paths and linear curves.</summary>
    static IEnumerable<Curve> StraightEdges(IReadOnlyList<GeometryBase> geometry)
    {
        foreach (var g in geometry)
        {
            if (g is Brep brep)
            {
                foreach (var edge in brep.Edges)
                    if (edge.IsLinear()) yield return edge;
            }
            else if (g is Extrusion extrusion)
                yield return new LineCurve(extrusion.PathStart, extrusion.PathEnd);
            else if (g is Curve curve && curve.IsLinear())
                yield return curve;
        }
    }

    /// <summary>All supplied geometry as one mesh, for the area-weighted normal tensor; null when empty.</summary>
    static Mesh? SurfaceMesh(IReadOnlyList<GeometryBase> geometry)
    {
        var mesh = new Mesh();
        foreach (var g in geometry)
        {
            var brep = g as Brep
                ?? (g as Extrusion)?.ToBrep()
                ?? (g as Surface)?.ToBrep();
            if (g is Mesh m) mesh.Append(m);
            else if (brep is not null)
                foreach (var r in Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh) ?? [])
                    mesh.Append(r);
        }
        return mesh.Faces.Count > 0 ? mesh : null;
    }

    /// <summary>Area-weighted normal of every mesh face, as vectors whose length is the face's area.</summary>
    static IEnumerable<Vector3d> FaceAreaVectors(Mesh mesh)
    {
        for (int f = 0; f < mesh.Faces.Count; f++)
        {
            var face = mesh.Faces[f];
            var a = (Point3d)mesh.Vertices[face.A];
            var b = (Point3d)mesh.Vertices[face.B];
            var c = (Point3d)mesh.Vertices[face.C];
            var normal = face.IsQuad
                ? 0.5 * Vector3d.CrossProduct(c - a, (Point3d)mesh.Vertices[face.D] - b)
                : 0.5 * Vector3d.CrossProduct(b - a, c - a);
            if (normal.Length > 0) yield return normal;
        }
    }

    /// <summary>
    /// Area-weighted second moment of the surface normal directions: anisotropic only for objects
    /// with narrow faces, so its smallest eigenvector is the length of a bar.
    /// </summary>
    static double[,]? NormalTensor(Mesh mesh)
    {
        var m = new double[3, 3];
        foreach (var normal in FaceAreaVectors(mesh))
        {
            var n = new[] { normal.X, normal.Y, normal.Z };
            double area = normal.Length;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i, j] += n[i] * n[j] / area;
        }
        // Zero trace means there is no surface area and the tensor carries no information.
        return m[0, 0] + m[1, 1] + m[2, 2] > 0 ? m : null;
    }

    static double Quadratic(double[,] m, Vector3d v)
    {
        var n = new[] { v.X, v.Y, v.Z };
        double sum = 0;
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++)
                sum += n[i] * m[i, j] * n[j];
        return sum;
    }

    /// <summary>
    /// Eigenvector of the smallest eigenvalue of a symmetric 3×3 matrix, by Jacobi rotations.
    /// </summary>
    static Vector3d SmallestEigenvector(double[,] m)
    {
        double[,] a = (double[,])m.Clone();
        double[,] v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        for (int sweep = 0; sweep < 50; sweep++)
        {
            double off = a[0, 1] * a[0, 1] + a[0, 2] * a[0, 2] + a[1, 2] * a[1, 2];
            double diag = a[0, 0] * a[0, 0] + a[1, 1] * a[1, 1] + a[2, 2] * a[2, 2];
            // Stops once the off-diagonal mass is negligible next to the diagonal; fifty sweeps
            // bound the work when it never gets there.
            if (off <= 1e-30 * diag) break;
            for (int p = 0; p < 2; p++)
                for (int q = p + 1; q < 3; q++)
                {
                    if (a[p, q] == 0) continue;
                    double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                    // Standard Jacobi step: t is the smaller root of t^2 + 2θt - 1 = 0, so each
                    // rotation turns by at most 45 degrees and zeroes a[p,q] without letting the
                    // other entries grow.
                    double t = (theta >= 0 ? 1 : -1) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int i = 0; i < 3; i++)
                    {
                        double aip = a[i, p], aiq = a[i, q];
                        a[i, p] = c * aip - s * aiq;
                        a[i, q] = s * aip + c * aiq;
                    }
                    for (int j = 0; j < 3; j++)
                    {
                        double apj = a[p, j], aqj = a[q, j];
                        a[p, j] = c * apj - s * aqj;
                        a[q, j] = s * apj + c * aqj;
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        double vip = v[i, p], viq = v[i, q];
                        v[i, p] = c * vip - s * viq;
                        v[i, q] = s * vip + c * viq;
                    }
                }
        }
        // After the rotations the diagonal holds the eigenvalues and column best of v holds the
        // matching eigenvector.
        int best = a[0, 0] <= a[1, 1] && a[0, 0] <= a[2, 2] ? 0 : a[1, 1] <= a[2, 2] ? 1 : 2;
        return new Vector3d(v[0, best], v[1, best], v[2, best]);
    }

    /// <summary>Unit axis whose first non-negligible component is positive.</summary>
    static Vector3d Canonical(Vector3d v)
    {
        v.Unitize();
        // Flips the axis to a fixed sign so the same bar measured from either end gets the same
        // frame and cached results stay comparable.
        double d = Math.Abs(v.X) > 1e-9 ? v.X : Math.Abs(v.Y) > 1e-9 ? v.Y : v.Z;
        return d < 0 ? -v : v;
    }

    /// <summary>
    /// What <see cref="Frame"/> measured for one list, with the exact tolerance and slack
    /// it was measured with: a different tolerance is a different frame.
    /// </summary>
    private sealed class FrameEntry
    {
        public double Tolerance;
        public double MinSlack;
        public NumberedPartFrame Value;
    }
}
