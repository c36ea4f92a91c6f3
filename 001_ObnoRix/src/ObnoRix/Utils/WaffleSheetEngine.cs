/*
 * Cuts matching half-lap slots into two families of sheet panels wherever a U sheet crosses a V
 * sheet. Solve thickens each mid-surface into a solid panel, reusing earlier panels through an
 * optional WaffleSheetPanelCache. It then walks every U×V pair whose bounding boxes overlap and
 * finds their intersection curves. For each joint it picks an opening direction from the sheets'
 * naked edges and builds a slot cutter for each panel, plus optional tool-radius relief cylinders.
 * The cutters are gathered per panel and removed from it in ApplyCutters. Every step that fails
 * adds a line to result.Log, and a per-joint WaffleJointInfo goes to result.Report.
 */
using System.Globalization;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ToolCore.Blank;

namespace ObnoRix.Utils;

public static partial class WaffleSheetEngine
{
    /// <summary>
    /// Convenience overload that runs the full solve with no panel cache, so every panel is built
    /// fresh.
    /// </summary>
    public static WaffleSheetResult Solve(
        IReadOnlyList<Brep> surfacesU,
        IReadOnlyList<Brep> surfacesV,
        WaffleSheetOptions options) =>
        Solve(surfacesU, surfacesV, options, null);

    /// <summary>
    /// Panels are indexed like the input lists, and ResultU/ResultV keep that order. A null or
    /// invalid input yields a null panel slot rather than shifting later indices.
    /// </summary>
    public static WaffleSheetResult Solve(
        IReadOnlyList<Brep> surfacesU,
        IReadOnlyList<Brep> surfacesV,
        WaffleSheetOptions options,
        WaffleSheetPanelCache? cache)
    {
        var result = new WaffleSheetResult();
        // A floor of 1e-9 keeps every tolerance-derived distance (tol*10, tol*20, 5*tol) above
        // zero even when options.Tolerance is zero or negative.
        double tol = Math.Max(options.Tolerance, 1.0e-9);
        // Bề dày tăng thêm khe rời.
        double thickness = options.Thickness;
        // The clearance a wall must leave: one panel thickness plus the fit gap. For example,
        // thickness 6 and gap 0.5 give 6.5.
        double wallClearance = thickness + options.Gap;
        // The angle is clamped to 0.1–89 degrees before the sine is taken, so minSin is always
        // positive. For example, 30 degrees gives minSin 0.5.
        double minSin = Math.Sin(Clamp(options.MinAngleDegrees, 0.1, 89.0) * Math.PI / 180.0);

        var panelsU = new List<Brep>(surfacesU.Count);
        var panelsV = new List<Brep>(surfacesV.Count);
        // previous is whatever cache.Begin returns for this thickness and tolerance, and it is
        // read by source Brep. It stays null when no cache is passed.
        var previous = cache?.Begin(thickness, tol);
        var current = new Dictionary<Brep, WaffleSheetPanelCache.Entry>(ReferenceEqualityComparer.Instance);
        // Returns the solid panel for one source surface and copies its build notes into the log,
        // prefixed with the tag such as "U3". It caches only when both a cache and a non-null
        // source exist.
        Brep? PanelFor(Brep? source, string tag)
        {
            // A null source also takes this uncached path, where BuildPanel turns it into a note
            // and a null panel.
            if (source == null || cache == null)
            {
                var notes = new List<string>();
                var built = BuildPanel(source!, thickness, tol, notes);
                foreach (string note in notes) result.Log.Add(tag + note);
                return built;
            }

            // The current run's entries are checked first, so a Brep instance listed twice is
            // built once. Only after that is the previous run's cache consulted.
            if (!current.TryGetValue(source, out var entry)
                && (previous == null || !previous.TryGetValue(source, out entry))) entry = null;
            if (entry == null)
            {
                entry = new WaffleSheetPanelCache.Entry();
                entry.Panel = BuildPanel(source, thickness, tol, entry.Notes);
            }
            // Each source used in this run, whether hit or newly built, is recorded in current so
            // that Commit receives exactly this run's set.
            current[source] = entry;
            foreach (string note in entry.Notes) result.Log.Add(tag + note);
            return entry.Panel;
        }
        for (int i = 0; i < surfacesU.Count; i++)
            panelsU.Add(PanelFor(surfacesU[i], "U" + i)!);
        for (int j = 0; j < surfacesV.Count; j++)
            panelsV.Add(PanelFor(surfacesV[j], "V" + j)!);
        // Commit is called only after every panel has been resolved, and it receives the entries
        // gathered in current.
        cache?.Commit(current);

        // One cutter list per panel, filled by the pair loop and consumed later by ApplyCutters at
        // the same index.
        var cutU = Enumerable.Range(0, surfacesU.Count).Select(_ => new List<Brep>()).ToArray();
        var cutV = Enumerable.Range(0, surfacesV.Count).Select(_ => new List<Brep>()).ToArray();
        Vector3d reference = options.Reference;
        // Only a usable reference is kept, and it is unitized. Otherwise it becomes Unset, and
        // PreferPlus then falls back to the dominant axis component.
        if (reference.IsValid && reference.Length > tol) reference.Unitize();
        else reference = Vector3d.Unset;

        // SheetInfo is built from the mid-surface, not from the panel. It is null when the surface
        // is invalid or its panel failed, and such sheets are skipped below.
        var sheetU = surfacesU.Select((s, i) => SheetInfo.Of(s, panelsU[i], options.CutExtension)).ToArray();
        var sheetV = surfacesV.Select((s, j) => SheetInfo.Of(s, panelsV[j], options.CutExtension)).ToArray();
        var offsets = new OffsetCache();
        // Bounding boxes are padded by 20·tol, so sheets that only touch within tolerance are
        // still tested for joints.
        double overlap = tol * 20;

        for (int u = 0; u < surfacesU.Count; u++)
        {
            var A = sheetU[u];
            if (A == null) continue;
            var midU = A.Brep;
            double reachU = A.Reach;

            for (int v = 0; v < surfacesV.Count; v++)
            {
                // Cancellation is checked once per U×V pair, before any intersection work for that
                // pair.
                BlankCancellation.ThrowIfRequested();
                var B = sheetV[v];
                // This is a cheap box test that avoids running a Brep–Brep intersection on sheets
                // that cannot meet.
                if (B == null || !Overlaps(A.Box, B.Box, overlap)) continue;
                var midV = B.Brep;
                double reachV = B.Reach;

                // One pair may give several separate joints. Each joint gets its own report and
                // its own cutters.
                foreach (Curve joint in JointCurves(midU, midV, tol))
                {
                    var report = new WaffleJointInfo { IndexU = u, IndexV = v };
                    Point3d jointStart = joint.PointAtStart;
                    Point3d jointEnd = joint.PointAtEnd;
                    Vector3d jointAxis = jointEnd - jointStart;
                    // A closed intersection curve has coincident ends, so the chord has zero
                    // length. Unitize then fails and the joint is logged and skipped.
                    if (!jointAxis.Unitize())
                    {
                        result.Log.Add($"U{u}-V{v}: đường giao khép kín, không phải mối half-lap.");
                        continue;
                    }
                    Point3d mid = MidPoint(joint);
                    // The deviation is the largest distance of 33 sample points from the straight
                    // chord through the joint's ends. A straight joint gives 0.
                    report.Deviation = ChordDeviation(joint, jointStart, jointAxis);

                    // The normals are taken at the arc-length midpoint of the joint, on the
                    // nearest face of each mid-surface.
                    Vector3d nU = NormalAt(midU, mid), nV = NormalAt(midV, mid);
                    if (!nU.Unitize() || !nV.Unitize())
                    {
                        result.Log.Add($"U{u}-V{v}: không xác định được pháp tuyến tấm.");
                        continue;
                    }
                    // The sine comes from the cross product of unit normals, and the absolute dot
                    // product serves as the cosine. The reported angle therefore always lies
                    // between 0 and 90 degrees.
                    double sinTheta = Vector3d.CrossProduct(nU, nV).Length;
                    double cosTheta = Math.Abs(nU * nV);
                    report.AngleDegrees = Math.Asin(Math.Min(1.0, sinTheta)) * 180.0 / Math.PI;
                    // Near-parallel panels would need a slot width of slotClearance / sinTheta that
                    // grows without bound, so the pair is skipped.
                    if (sinTheta <= 1.0e-6)
                    {
                        result.Log.Add($"U{u}-V{v}: hai tấm gần song song, không tạo rãnh.");
                        continue;
                    }

                    // Cửa sổ = bề dày + khe rời
                    double slotClearance = wallClearance + thickness * cosTheta;
                    // A sharp angle is only reported, and the slot is still built; e.g. slotClearance
                    // 10 at 20 degrees (sin 0.342) gives a width of about 29.2.
                    if (sinTheta < minSin)
                    {
                        // Invariant culture keeps the decimal separator fixed in the note. For
                        // example, a minimum of 30 and slotClearance 10 at sin 0.342 reads "goc
                        // nho hon 30 do, ranh rong 29.2".
                        report.Note = string.Create(CultureInfo.InvariantCulture,
                            $"goc nho hon {options.MinAngleDegrees:0.#} do, ranh rong {slotClearance / sinTheta:0.0}");
                        result.Log.Add(string.Create(CultureInfo.InvariantCulture,
                            $"U{u}-V{v}: góc quá nhọn, rãnh rộng {slotClearance / sinTheta:0.0}."));
                    }

                    // Hướng mở theo đầu hở của hai tấm; nếu cả hai đầu đều hợp thì chọn theo reference.
                    double nearEndpoint = tol * 20;
                    // Each flag asks whether a sheet has a naked edge within 20·tol of a joint
                    // end. A slot can leave a sheet only through such an open edge.
                    bool openAtEnd = TouchesNakedEdge(A.NakedEdges, jointEnd, nearEndpoint);
                    bool bFreeAtEnd = TouchesNakedEdge(B.NakedEdges, jointEnd, nearEndpoint);
                    bool openAtStart = TouchesNakedEdge(A.NakedEdges, jointStart, nearEndpoint);
                    bool bFreeAtStart = TouchesNakedEdge(B.NakedEdges, jointStart, nearEndpoint);
                    // fitsAtEnd means U can slot in from the end while V slots in from the start;
                    // fitsAtStart is the mirror case. For example, if A is open only at the end
                    // and B only at the start, U opens toward +jointAxis.
                    bool fitsAtEnd = openAtEnd && bFreeAtStart;
                    bool fitsAtStart = openAtStart && bFreeAtEnd;
                    bool plusFreeU;
                    if (fitsAtEnd && fitsAtStart)
                    {
                        // Both orientations are possible here, so the reference direction, or the
                        // dominant axis sign, decides. Flip inverts that choice.
                        plusFreeU = PreferPlus(jointAxis, reference) ^ options.Flip;
                    }
                    else if (fitsAtEnd)
                    {
                        plusFreeU = true;
                    }
                    else if (fitsAtStart)
                    {
                        plusFreeU = false;
                    }
                    else
                    {
                        // No orientation fits, so the same tie-break is used. The slot will then
                        // run past the overlap region, which is recorded in the note and the log.
                        plusFreeU = PreferPlus(jointAxis, reference) ^ options.Flip;
                        report.Note = Join(report.Note, "co ranh ho thua ngoai vung chong");
                        result.Log.Add($"U{u}-V{v}: một tấm dài hơn tấm kia ở cả hai đầu; vẫn ráp được nhưng rãnh sẽ hở thừa ra ngoài vùng chồng.");
                    }

                    // Assemblable only checks that each sheet has at least one naked edge
                    // anywhere. Cutter failure below can still clear it.
                    bool joinsU = A.NakedEdges.Count > 0;
                    bool joinsV = B.NakedEdges.Count > 0;
                    report.Assemblable = joinsU && joinsV;
                    if (!report.Assemblable)
                    {
                        report.Note = Join(report.Note, "mat kin, khong co mep ho de xe ranh");
                        result.Log.Add($"U{u}-V{v}: mặt kín, rãnh không có mép hở nào để chạy ra.");
                    }
                    // The two slots open in opposite directions along the joint, so each panel
                    // takes half the crossing from its own side.
                    Vector3d openU = plusFreeU ? jointAxis : -jointAxis;
                    Vector3d openV = -openU;

                    // Passed to BuildCutter as its overlap. It sets how far the slot floor is
                    // pushed back past the joint midpoint, and it is at least 5·tol. For example,
                    // gap 0.5 gives 0.25.
                    double halfClearance = Math.Max(5.0 * tol, options.Gap * 0.5);

                    var reliefsU = new List<Brep>();
                    var reliefsV = new List<Brep>();

                    // The U cutter is built on the U mid-surface with the V sheet as the mating
                    // wall; the V call mirrors it with the roles swapped.
                    var cutterU = BuildCutter(
                        midU, midV, joint, mid, nU, openU, slotClearance, wallClearance, sinTheta,
                        thickness, reachU, halfClearance, options, tol, offsets, out double widthU,
                        reliefsU, result.Log, $"U{u}-V{v} (U)");
                    var cutterV = BuildCutter(
                        midV, midU, joint, mid, nV, openV, slotClearance, wallClearance, sinTheta,
                        thickness, reachV, halfClearance, options, tol, offsets, out double widthV,
                        reliefsV, result.Log, $"U{u}-V{v} (V)");
                    // The wider of the two slots is reported, because curved walls can widen
                    // either cutter beyond slotClearance / sinTheta.
                    report.SlotWidth = Math.Max(widthU, widthV);

                    // If either side fails, neither cutter nor any relief is added. Both panels
                    // then stay uncut at this joint rather than getting only half a lap.
                    if (cutterU == null || cutterV == null)
                    {
                        report.Note = Join(report.Note, "khong dung duoc cutter");
                        report.Assemblable = false;
                        result.Report.Add(report);
                        continue;
                    }

                    cutU[u].Add(cutterU);
                    cutV[v].Add(cutterV);
                    cutU[u].AddRange(reliefsU);
                    cutV[v].AddRange(reliefsV);
                    // Duplicates go to the visible output, while the originals go into the
                    // per-panel lists that ApplyCutters subtracts.
                    result.Cutters.Add(cutterU.DuplicateBrep());
                    result.Cutters.Add(cutterV.DuplicateBrep());
                    result.Joints.Add(joint);
                    // Arrow length is half the joint length, but never shorter than wallClearance.
                    // For example, a joint of 100 gives an arrow of 50 each way.
                    double arrowHalf = Math.Max(joint.GetLength() * 0.5, wallClearance);
                    result.ArrowsU.Add(new Line(mid, mid + openU * arrowHalf));
                    result.ArrowsV.Add(new Line(mid, mid + openV * arrowHalf));
                    result.Report.Add(report);
                }
            }
        }

        // Subtraction runs only after all pairs are done, so each panel receives all of its slots
        // in one pass.
        result.ResultU = ApplyCutters(panelsU, cutU, tol, "U", result.Log);
        result.ResultV = ApplyCutters(panelsV, cutV, tol, "V", result.Log);
        return result;
    }

    // Mối giao giữa hai mặt trung bình.
    static IEnumerable<Curve> JointCurves(Brep midU, Brep midV, double tol)
    {
        // The intersection tolerance is 10·tol, and pieces are joined at twice that. Results no
        // longer than 100·tol (meetTol·10) are dropped as noise. For example, tol 0.001 drops
        // curves of 0.1 or less.
        double meetTol = tol * 10;
        if (!Intersection.BrepBrep(midU, midV, meetTol, out Curve[] joined, out _) || joined == null)
            yield break;
        // Giao Brep–Brep có thể trả nhiều đoạn rời cho một mối; nối lại để một rãnh
        // không bị tính thành nhiều vết cắt chồng nhau.
        Curve[] curves = Curve.JoinCurves(joined.Where(c => c != null && c.IsValid), meetTol * 2) ?? joined;
        foreach (Curve c in curves)
        {
            if (c == null || !c.IsValid || c.GetLength() <= meetTol * 10) continue;
            yield return c;
        }
    }

    /// <summary>
    /// Builds the solid that removes one panel's slot. It returns null, with a tagged log line,
    /// when any geometric step fails. slotWidth is reported through the out parameter even on
    /// failure, and reliefs receives the tool-radius lobes.
    /// </summary>
    static Brep? BuildCutter(
        Brep host, Brep other, Curve joint, Point3d mid, Vector3d hostNormal, Vector3d open,
        double slotClearance, double wallClearance, double sinTheta, double thickness, double reach,
        double overlap, WaffleSheetOptions options, double tol, OffsetCache offsets,
        out double slotWidth, ICollection<Brep> reliefs, ICollection<string> log, string tag)
    {
        // This is the width the clearance takes up where it crosses the panel face. For example,
        // slotClearance 10 at sinTheta 0.5 gives 20.
        slotWidth = slotClearance / sinTheta; // hình chiếu của khe hở trên mặt tấm

        // Only the face nearest the joint midpoint is split. A multi-face host therefore gets its
        // slot on that one face.
        BrepFace? face = NearestFace(host, mid);
        if (face == null)
        {
            log.Add($"{tag}: không tìm được mặt chứa mối giao.");
            return null;
        }

        // Rãnh chĩa vào TRONG tấm. Chỉ lấy phần thành phần nằm trên mặt tấm.
        Vector3d into = open - hostNormal * (open * hostNormal);
        // into is the opening direction projected into the host's tangent plane. It fails when the
        // opening direction is parallel to the host normal.
        if (!into.Unitize()) { log.Add($"{tag}: hướng ráp trùng pháp tuyến tấm."); return null; }
        // wall lies in the face and is perpendicular to into, so high/low offsets along it set the
        // two slot sides.
        Vector3d wall = Vector3d.CrossProduct(hostNormal, into);
        // Khung rãnh suy biến thì loại rãnh.
        if (!wall.Unitize()) { log.Add($"{tag}: không dựng được khung rãnh."); return null; }

        Curve? lowWall = null, highWall = null;
        double wallHigh = 0.0, wallLow = 0.0;
        // Wall tracing runs only when either sheet is curved or has several faces; two single
        // planar faces keep the plain ±slotWidth/2 sides.
        if (!IsSinglePlanar(host, tol) || !IsSinglePlanar(other, tol))
        {
            WallTraces(host, face, other, mid, into, wall, wallClearance, thickness, reach, tol, offsets,
                out highWall, out lowWall, out wallHigh, out wallLow);
        }
        double high = slotWidth * 0.5;
        double low = -slotWidth * 0.5;
        // Traced walls can only widen the slot, never narrow it. For example, ±5 with a traced
        // high wall at 6 gives high 6, low -5 and width 11.
        if (highWall != null) high = Math.Max(high, wallHigh);
        if (lowWall != null) low = Math.Min(low, wallLow);

        // Biên rãnh bám chính mặt tấm.
        var plusWall = SurfaceWall(face, mid, into, wall, high, reach, tol);
        var minusWall = SurfaceWall(face, mid, into, wall, low, reach, tol);
        slotWidth = high - low;

        // Mép đáy rãnh: giao tấm với mặt phẳng vuông góc hướng ráp, lùi một đoạn overlap.
        Point3d endWall = mid - into * overlap;
        var plane = new Plane(endWall, into);
        var core = new List<Curve> { plusWall, minusWall };
        // The floor edge is the host cut by that plane. If that yields nothing, a straight segment
        // of half-length max(slotWidth, reach) along wall stands in.
        if (Intersection.BrepPlane(host, plane, tol, out Curve[] endCurves, out _)
            && endCurves is { Length: > 0 })
            core.AddRange(endCurves.Where(c => c != null && c.IsValid));
        else
            core.Add(StraightWall(endWall, wall, Math.Max(slotWidth, reach)));

        Brep? cut;
        // Splitting the face with the two sides and the floor must give at least two regions, and
        // one of them is the slot strip.
        try { cut = face.Split(core, tol); }
        catch { cut = null; }
        if (cut == null || cut.Faces.Count < 2)
        {
            log.Add($"{tag}: không tách được vệt rãnh trên mặt tấm.");
            return null;
        }

        // The probe point lies inside the slot strip, ahead of the floor along into. The search
        // radius of a quarter slot width lets it pick that region even when the probe is slightly
        // off the face.
        Point3d probe = ProbePoint(joint, mid, into, overlap, slotWidth);
        BrepFace? slotFace = FaceContaining(cut, probe, Math.Max(tol * 20, slotWidth * 0.25));
        if (slotFace == null)
        {
            log.Add($"{tag}: không định vị được vùng rãnh sau khi tách.");
            return null;
        }

        // Đùn hai phía quá nửa bề dày thành solid để cắt xuyên tấm.
        double depth = thickness * 0.5 + Math.Max(thickness * 0.25, 10.0 * tol);
        Brep? cutter;
        try { cutter = Brep.CreateFromOffsetFace(slotFace, depth, tol, true, true); }
        catch { cutter = null; }
        if (cutter == null || !cutter.IsValid)
        {
            log.Add($"{tag}: không đùn được vùng rãnh thành cutter solid.");
            return null;
        }

        // When a tool radius is set, a relief cylinder is added at each floor corner so a round
        // tool can clear the square inside corner.
        if (options.ToolRadius > tol)
        {
            foreach (int side in new[] { 1, -1 })
            {
                Point3d end = endWall + wall * (side > 0 ? high : low);
                // For side +1 this is into minus wall, which points diagonally into the slot. The
                // lobe centre sits one radius from the corner, so the circle passes through that
                // corner.
                Vector3d continuation = into - wall * side;
                if (!continuation.Unitize())
                    continue;
                Point3d lobeCenter = end + continuation * options.ToolRadius;
                // The lobe is a straight cylinder along the host normal at the joint midpoint. It
                // has the same ±depth extent as the cutter.
                var lobe = new Cylinder(new Circle(new Plane(lobeCenter - hostNormal * depth, hostNormal),
                    options.ToolRadius), depth * 2.0).ToBrep(true, true);
                if (lobe != null && lobe.IsValid) reliefs.Add(lobe);
            }
        }

        return cutter;
    }

    // Dò vết hai thành rãnh: giao tấm (và hai mặt offset nửa bề dày) với tấm kia offset ± nửa khe.
    static void WallTraces(
        Brep host, BrepFace hostFace, Brep other, Point3d mid, Vector3d along, Vector3d across,
        double wallClearance, double thickness, double reach, double tol, OffsetCache offsets,
        out Curve? plus, out Curve? minus, out double bestPlus, out double bestMinus)
    {
        // The outputs start at null and 0. Because of that, a plus trace is kept only if its
        // extreme is above 0, and a minus trace only if it is below 0.
        plus = null; minus = null; bestPlus = 0; bestMinus = 0;
        BrepFace? otherFace = NearestFace(other, mid);
        if (otherFace == null)
        {
            return;
        }

        // The host is tried as its mid-surface and as its two skins at ±thickness/2, since the
        // widest contact can lie on either skin of a curved panel.
        var hosts = new List<Brep> { host };
        foreach (double distance in new[] { thickness * 0.5, -thickness * 0.5 })
        {
            // OffsetCache keeps each face offset, including a failed null one. Repeated joints on
            // the same face therefore never rebuild or retry it.
            var offset = offsets.Get(host, hostFace, distance, tol);
            if (offset != null) hosts.Add(offset);
        }
        // Bỏ các vết nằm quá xa điểm giữa mối giao.
        double maxHalf = (wallClearance + thickness) * 4 + reach * 0.5;
        foreach (double distance in new[] { wallClearance * 0.5, -wallClearance * 0.5 })
        {
            var offset = offsets.Get(other, otherFace, distance, tol);
            if (offset == null) continue;
            foreach (var host_ in hosts)
            {
                if (!Intersection.BrepBrep(host_, offset, tol * 10, out Curve[] curves, out _) || curves == null)
                    continue;
                foreach (Curve curve in curves.Where(c => c != null && c.IsValid))
                {
                    if (curve.GetLength() <= tol * 10) continue;
                    if (!curve.ClosestPoint(mid, out double t)) continue;
                    double offsetU = (curve.PointAt(t) - mid) * across;
                    if (Math.Abs(offsetU) > maxHalf) continue;
                    // The side is chosen by where the curve passes nearest the midpoint. The
                    // recorded value is the curve's extreme local offset on that side.
                    if (offsetU >= 0)
                    {
                        double ext = ExtremeOffset(curve, hostFace, mid, along, across, true);
                        if (ext > bestPlus) { bestPlus = ext; plus = curve; }
                    }
                    else
                    {
                        double ext = ExtremeOffset(curve, hostFace, mid, along, across, false);
                        if (ext < bestMinus) { bestMinus = ext; minus = curve; }
                    }
                }
            }
        }
    }

    static bool Overlaps(BoundingBox a, BoundingBox b, double pad) =>
        a.Min.X <= b.Max.X + pad && b.Min.X <= a.Max.X + pad
        && a.Min.Y <= b.Max.Y + pad && b.Min.Y <= a.Max.Y + pad
        && a.Min.Z <= b.Max.Z + pad && b.Min.Z <= a.Max.Z + pad;

    /// <summary>
    /// Offsets the whole underlying surface, not the trimmed face. A planar surface is translated
    /// along its plane normal; any other surface uses Surface.Offset. Any exception becomes null.
    /// </summary>
    static Brep? OffsetWall(BrepFace face, double distance, double tol)
    {
        try
        {
            Surface surface = face.UnderlyingSurface();
            // Mặt phẳng: tịnh tiến theo pháp tuyến; mặt cong: dùng Offset.
            if (surface.TryGetPlane(out Plane plane, tol))
            {
                Brep? shifted = surface.ToBrep();
                if (shifted == null) return null;
                shifted.Transform(Transform.Translation(plane.Normal * distance));
                return shifted;
            }
            Surface? moved = surface.Offset(distance, tol);
            return moved?.ToBrep();
        }
        catch { return null; }
    }

    // ----- Trừ cutter -----

    static List<Brep> ApplyCutters(
        IReadOnlyList<Brep> panels, IReadOnlyList<List<Brep>> cutters, double tol,
        string group, ICollection<string> log)
    {
        var result = new List<Brep>();
        for (int i = 0; i < panels.Count; i++)
        {
            BlankCancellation.ThrowIfRequested();
            var panel = panels[i];
            // A null panel keeps a null placeholder so that output indices still match input
            // indices.
            if (panel == null) { result.Add(null!); continue; }
            var tools = cutters[i];
            // Panels without cutters are still copied, so every non-null output is its own Brep.
            if (tools.Count == 0) { result.Add(panel.DuplicateBrep()); continue; }

            // Gộp cutter chạm nhau trước; nếu boolean trên bản gộp thất bại thì thử bản chưa gộp.
            var combined = tools.Count > 1 ? UnionByGroup(tools, tol) : tools;
            Brep? trimmed = Difference(panel, combined, tol);
            if (trimmed == null && !ReferenceEquals(combined, tools))
            {
                trimmed = Difference(panel, tools, tol);
                if (trimmed != null)
                    log.Add($"{group}{i}: boolean trên cutter đã hợp nhất thất bại; đã trừ bản chưa hợp nhất.");
            }

            // Trừ tuần tự từng cutter.
            if (trimmed == null)
            {
                // The sequential pass uses the merged cutters and keeps whatever partial progress
                // it makes.
                trimmed = Sequential(panel, combined, tol);
                if (trimmed != null)
                    log.Add($"{group}{i}: boolean một lượt thất bại; đã trừ tuần tự.");
            }

            if (trimmed == null)
            {
                // Dự phòng: split và giữ mảnh lớn nhất.
                Brep[] split;
                // Last resort: split the panel by the cutters and keep the best-scoring valid
                // piece. If even that is empty, the uncut panel is kept.
                try { split = panel.Split(combined, tol) ?? Array.Empty<Brep>(); }
                catch { split = Array.Empty<Brep>(); }
                trimmed = LargestValid(split);
                log.Add(trimmed == null
                    ? $"{group}{i}: boolean và split đều thất bại; giữ tấm chưa cắt."
                    : $"{group}{i}: boolean thất bại; đã dùng split fallback.");
            }

            // The output is always a copy, whether it is trimmed or the original panel.
            result.Add((trimmed ?? panel).DuplicateBrep());
        }
        return result;
    }

    // Chỉ gộp các cutter có hộp bao giao nhau (nới 2·tol), theo từng nhóm liên thông.
    static List<Brep> UnionByGroup(List<Brep> tools, double tol)
    {
        // Groups are formed with a union–find over padded bounding boxes, using path halving in
        // Find. Overlap links boxes transitively, so A–B and B–C put A, B and C in one group.
        int n = tools.Count;
        var boxes = tools.Select(b => b.GetBoundingBox(true)).ToArray();
        var parent = Enumerable.Range(0, n).ToArray();
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                if (Overlaps(boxes[i], boxes[j], tol * 2))
                    parent[Find(i)] = Find(j);

        var result = new List<Brep>();
        bool anyMerged = false;
        foreach (var grp in Enumerable.Range(0, n).GroupBy(Find))
        {
            var members = grp.Select(k => tools[k]).ToList();
            if (members.Count > 1)
            {
                Brep[]? merged = null;
                // A group whose union throws, returns nothing or returns any invalid Brep is
                // passed on as its separate members.
                try { merged = Brep.CreateBooleanUnion(members, tol); } catch { }
                if (merged is { Length: > 0 } && merged.All(b => b != null && b.IsValid))
                {
                    result.AddRange(merged);
                    anyMerged = true;
                    continue;
                }
            }
            result.AddRange(members);
        }
        return anyMerged ? result : tools;
    }

    static Brep? Difference(Brep panel, IEnumerable<Brep> tools, double tol)
    {
        try
        {
            // This is a difference with manifoldOnly set to false, and only the best-scoring valid
            // piece is kept, so small detached fragments are dropped. It returns null on exception
            // or empty output.
            var diff = Brep.CreateBooleanDifference(new[] { panel }, tools, tol, false);
            return LargestValid(diff ?? Array.Empty<Brep>());
        }
        catch { return null; }
    }

    // Trừ từng cutter một — chỉ thành công một phần cũng hơn giữ nguyên panel.
    static Brep? Sequential(Brep panel, IEnumerable<Brep> tools, double tol)
    {
        // Each cutter that subtracts cleanly becomes the base for the next one. Failing cutters
        // are skipped, and the result is null only if none succeeded.
        Brep current = panel;
        bool progressed = false;
        foreach (Brep tool in tools)
        {
            Brep? step = Difference(current, new[] { tool }, tol);
            if (step == null) continue;
            current = step;
            progressed = true;
        }
        return progressed ? current : null;
    }

    // ----- Tấm -----

    static Brep? BuildPanel(Brep source, double thickness, double tol, ICollection<string> notes)
    {
        // Bad input is reported as a note and a null panel rather than an exception.
        if (source == null || !source.IsValid || source.Faces.Count == 0)
        {
            notes.Add(": Brep không hợp lệ.");
            return null;
        }
        // An input that is already solid is used as the panel unchanged, copied, and thickness is
        // ignored.
        if (source.IsSolid)
            return source.DuplicateBrep();

        var sides = new List<Brep>();
        foreach (BrepFace face in source.Faces)
        {
            Brep? offset;
            // Each face is offset thickness/2 to both sides and capped into a solid, so the
            // mid-surface stays centred in the panel.
            try { offset = Brep.CreateFromOffsetFace(face, thickness * 0.5, tol, true, true); }
            catch { offset = null; }
            if (offset != null && offset.IsValid)
                sides.Add(offset);
        }
        if (sides.Count == 0)
        {
            notes.Add(": không offset được mặt giữa thành tấm solid.");
            return null;
        }
        if (sides.Count == 1) return sides[0];

        // Nhiều mặt: hợp nhất các tấm đã offset.
        Brep[]? joined = null;
        try { joined = Brep.CreateBooleanUnion(sides, tol); } catch { }
        // If the pieces do not fuse into exactly one solid, the note is added. The largest union
        // piece is used, or failing that the largest single-face solid.
        if (joined == null || joined.Length != 1)
            notes.Add($": mặt giữa gồm {source.Faces.Count} mặt; rãnh chỉ dựng trên mặt chứa mối giao.");
        return LargestValid(joined ?? Array.Empty<Brep>()) ?? LargestValid(sides);
    }

    /// <summary>
    /// Reach is the bounding-box diagonal plus a non-negative extension. For example, diagonal 300
    /// with extension -5 gives 300.
    /// </summary>
    static double ReachOf(Brep brep, double extension) =>
        brep.GetBoundingBox(true).Diagonal.Length + Math.Max(0.0, extension);

    /// <summary>
    /// A segment of length 2·reach centred on origin.
    /// </summary>
    static Curve StraightWall(Point3d origin, Vector3d direction, double reach) =>
        new LineCurve(origin - direction * reach, origin + direction * reach);

    /// <summary>
    /// Returns one slot side at offset half across the slot. It is a straight line on a planar
    /// face; on a curved face it is traced on the surface.
    /// </summary>
    static Curve SurfaceWall(
        BrepFace face, Point3d origin, Vector3d along, Vector3d across,
        double half, double reach, double tol)
    {
        if (face.IsPlanar(tol)) return StraightWall(origin + across * half, along, reach);
        var points = new List<Point3d>();
        const int samples = 64;
        for (int i = 0; i <= samples; i++)
        {
            // 65 stations run from -reach to +reach along the slot axis, and each is projected
            // onto the face.
            double distance = -reach + 2 * reach * i / samples;
            Point3d raw = origin + along * distance;
            if (!face.ClosestPoint(raw, out double u, out double v)) continue;
            Point3d onSurface = face.PointAt(u, v);
            // Stations whose projection slides along the axis by more than 20·tol lie beyond the
            // face and are dropped.
            if (Math.Abs((onSurface - raw) * along) > tol * 20) continue;
            // The local across direction is perpendicular to both the surface normal and the axis,
            // flipped to agree with across. Stepping half along it and reprojecting keeps the side
            // on the surface.
            Vector3d outward = Vector3d.CrossProduct(face.NormalAt(u, v), along);
            if (!outward.Unitize()) continue;
            if (outward * across < 0) outward.Reverse();
            Point3d candidate = onSurface + outward * half;
            if (face.ClosestPoint(candidate, out u, out v)) candidate = face.PointAt(u, v);
            // Points within tol of the previous one are skipped so the interpolation gets distinct
            // points.
            if (points.Count == 0 || candidate.DistanceTo(points[^1]) > tol) points.Add(candidate);
        }
        if (points.Count < 2) return StraightWall(origin + across * half, along, reach);
        // A degree-3 interpolation is tried first, with a polyline through the same points if it
        // fails.
        Curve? curve = Curve.CreateInterpolatedCurve(points, 3);
        if (curve == null || !curve.IsValid)
            curve = new PolylineCurve(points);
        return ExtendAlong(curve, along, reach);
    }

    /// <summary>
    /// Adds straight runs of length reach along the axis at both ends, so the side still reaches
    /// past the face edges when it is used for splitting.
    /// </summary>
    static Curve ExtendAlong(Curve curve, Vector3d along, double reach)
    {
        // Nối thêm hai đoạn thẳng dọc hướng rãnh ở hai đầu.
        var extended = new PolyCurve();
        extended.Append(new LineCurve(curve.PointAtStart - along * reach, curve.PointAtStart));
        extended.Append(curve.DuplicateCurve());
        extended.Append(new LineCurve(curve.PointAtEnd, curve.PointAtEnd + along * reach));
        return extended;
    }

    static double ExtremeOffset(
        Curve curve, BrepFace? face, Point3d origin, Vector3d along, Vector3d across, bool maximum)
    {
        // Checks 49 points along the curve. Each is measured from the slot axis across the
        // surface, using the across direction local to that spot on the face.
        curve.DivideByCount(48, true, out Point3d[]? points);
        if (points == null || points.Length == 0)
            points = new[] { curve.PointAtStart, curve.PointAtEnd };
        double best = maximum ? double.NegativeInfinity : double.PositiveInfinity;
        foreach (Point3d sample in points)
        {
            Point3d surfacePoint = sample;
            if (face != null && face.ClosestPoint(sample, out double u, out double v))
                surfacePoint = face.PointAt(u, v);
            Point3d axisPoint = origin + along * ((surfacePoint - origin) * along);
            Vector3d localAcross = across;
            if (face != null && face.ClosestPoint(axisPoint, out double axisU, out double axisV))
            {
                axisPoint = face.PointAt(axisU, axisV);
                Vector3d local = Vector3d.CrossProduct(face.NormalAt(axisU, axisV), along);
                if (local.Unitize())
                {
                    if (local * across < 0) local.Reverse();
                    localAcross = local;
                }
            }
            double offset = (surfacePoint - axisPoint) * localAcross;
            if (maximum ? offset > best : offset < best) best = offset;
        }
        // Infinity remains only when no sample was compared, and that case returns 0.
        return double.IsInfinity(best) ? 0.0 : best;
    }

    static double ChordDeviation(Curve curve, Point3d start, Vector3d axis)
    {
        // 33 samples; the largest perpendicular distance from the chord line through start along
        // axis.
        curve.DivideByCount(32, true, out Point3d[]? points);
        if (points == null) return 0.0;
        double best = 0.0;
        foreach (Point3d p in points)
        {
            Vector3d d = p - start;
            double off = (d - axis * (d * axis)).Length;
            if (off > best) best = off;
        }
        return best;
    }

    static Point3d ProbePoint(Curve joint, Point3d mid, Vector3d along, double overlap, double slotWidth)
    {
        // The step is the largest of four overlaps, the slot width, or a quarter of the joint
        // length. For example, 0.5, 20 and 100 give 25.
        double step = Math.Max(overlap * 4, Math.Max(slotWidth, joint.GetLength() * 0.25));
        Point3d probe = mid + along * step;
        if (joint.ClosestPoint(probe, out double t))
        {
            Point3d onLine = joint.PointAt(t);
            // The probe is snapped onto the joint only if that point still lies more than overlap
            // ahead of the midpoint. Otherwise the unsnapped probe is returned.
            if ((onLine - mid) * along > overlap) return onLine;
        }
        return probe;
    }

    static bool PreferPlus(Vector3d axis, Vector3d reference)
    {
        // Có reference thì theo reference; không thì theo dấu thành phần trội của trục.
        if (reference.IsValid && reference.Length > RhinoMath.ZeroTolerance)
            return axis * reference >= 0;
        // Without a reference, the sign of the largest-magnitude component decides, with ties
        // favouring X, then Y. For example, (0.2, -0.9, 0.3) gives false.
        double ax = Math.Abs(axis.X), ay = Math.Abs(axis.Y), az = Math.Abs(axis.Z);
        double value = ax >= ay && ax >= az ? axis.X : ay >= az ? axis.Y : axis.Z;
        return value >= 0;
    }

    static bool TouchesNakedEdge(List<BrepEdge> nakedEdges, Point3d point, double tol)
    {
        foreach (BrepEdge e in nakedEdges)
            if (e.ClosestPoint(point, out double t) && e.PointAt(t).DistanceTo(point) <= tol) return true;
        return false;
    }

    static bool IsSinglePlanar(Brep brep, double tol) =>
        brep.Faces.Count == 1 && brep.Faces[0].IsPlanar(tol);

    /// <summary>
    /// Returns the face whose closest point is nearest, compared by squared distance. It is null
    /// when the Brep has no faces or every projection fails.
    /// </summary>
    static BrepFace? NearestFace(Brep brep, Point3d point)
    {
        BrepFace? best = null;
        double bestDistance = double.PositiveInfinity;
        foreach (BrepFace face in brep.Faces)
        {
            if (!face.ClosestPoint(point, out double u, out double v)) continue;
            double distance = face.PointAt(u, v).DistanceToSquared(point);
            if (distance < bestDistance) { bestDistance = distance; best = face; }
        }
        return best;
    }

    /// <summary>
    /// Unlike NearestFace, this skips faces where the projected point falls outside the trim. It
    /// also requires the distance to be within tol.
    /// </summary>
    static BrepFace? FaceContaining(Brep brep, Point3d point, double tol)
    {
        BrepFace? best = null;
        double bestDistance = double.PositiveInfinity;
        foreach (BrepFace face in brep.Faces)
        {
            if (!face.ClosestPoint(point, out double u, out double v)) continue;
            if (face.IsPointOnFace(u, v) == PointFaceRelation.Exterior) continue;
            double distance = face.PointAt(u, v).DistanceTo(point);
            if (distance <= tol && distance < bestDistance) { bestDistance = distance; best = face; }
        }
        return best;
    }

    /// <summary>
    /// Returns Vector3d.Unset when no face or closest point is found. The normal follows the
    /// nearest face's own orientation.
    /// </summary>
    static Vector3d NormalAt(Brep brep, Point3d point)
    {
        BrepFace? face = NearestFace(brep, point);
        if (face == null) return Vector3d.Unset;
        return face.ClosestPoint(point, out double u, out double v)
            ? face.NormalAt(u, v) : Vector3d.Unset;
    }

    /// <summary>
    /// Returns the point at half the arc length, or the parameter-domain midpoint if that lookup
    /// fails.
    /// </summary>
    static Point3d MidPoint(Curve curve) =>
        curve.NormalizedLengthParameter(0.5, out double t) ? curve.PointAt(t) : curve.PointAt(curve.Domain.Mid);

    static Brep? LargestValid(IEnumerable<Brep> breps) =>
        breps.Where(b => b != null && b.IsValid).OrderByDescending(Score).FirstOrDefault();

    /// <summary>
    /// Solids rank by absolute volume. Open Breps, or solids whose volume cannot be computed, rank
    /// by bounding-box diagonal length.
    /// </summary>
    static double Score(Brep brep)
    {
        if (brep.IsSolid)
        {
            VolumeMassProperties? vmp = VolumeMassProperties.Compute(brep, true, false, false, false);
            if (vmp != null && double.IsFinite(vmp.Volume)) return Math.Abs(vmp.Volume);
        }
        return brep.GetBoundingBox(true).Diagonal.Length;
    }

    /// <summary>
    /// Notes are appended with "; " so one report can carry several reasons.
    /// </summary>
    static string Join(string? existing, string addition) =>
        string.IsNullOrEmpty(existing) ? addition : existing + "; " + addition;

    static double Clamp(double value, double low, double high) =>
        value < low ? low : value > high ? high : value;
}
