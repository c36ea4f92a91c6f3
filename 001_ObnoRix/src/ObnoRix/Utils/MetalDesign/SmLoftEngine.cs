using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.Utils.MetalDesign;

/// <summary>
/// Sheet metal lofting (SolidWorks "Lofted-Bend"). Two open planar profiles on parallel
/// planes are joined by a strip of planar facets. The strip is developed flat, the flat's
/// area is checked against the 3D mid surface, and the strip is thickened into a solid.
/// Units are the document's.
/// </summary>
public static class SmLoftEngine
{
    /// <summary>
    /// Stations on a curve: the end of every linear segment, and on curved segments a
    /// number of stations set by the faceting mode (1 to 2048). Stations closer than the
    /// tolerance to the previous one are dropped.
    /// </summary>
    internal static List<Point3d> Discretize(Curve c, SmFaceting mode, double value, double tol, double transition = 0)
    {
        var pts = new List<Point3d> { c.PointAtStart };
        // A curve with no sub-segments is treated as one span.
        foreach (var span in c.DuplicateSegments().DefaultIfEmpty(c))
        {
            if (span.IsLinear(tol)) { pts.Add(span.PointAtEnd); continue; }
            var al = span.GetLength();
            var total = TotalTurn(span);
            // For non-arcs the radius is the mean one, length over turn, and never less than tol.
            var chordRadius = span.TryGetArc(out var a, tol) ? a.Radius : System.Math.Max(al / System.Math.Max(total, 1e-9), tol);
            // Chord-tolerance spans get n = turn / (2·acos(1 − h/R)), with h capped at R. For a
            // quarter arc with R = 10 and h = 0.1, each step turns 0.283 rad, so n = ceil(5.55) =
            // 6.
            var n = mode switch
            {
                SmFaceting.NumberOfBends => transition > 1e-9
                    // With a transition angle the requested bend count is shared by turning
                    // angle, rounded up.
                    ? (int)System.Math.Ceiling(total / transition * System.Math.Round(value) - 1e-9)
                    : (int)System.Math.Round(value),
                SmFaceting.SegmentLength => (int)System.Math.Ceiling(al / value),
                SmFaceting.SegmentAngle => (int)System.Math.Ceiling(total / (value * System.Math.PI / 180)),
                _ => (int)System.Math.Ceiling(total / (2 * System.Math.Acos(System.Math.Max(-1.0, 1 - System.Math.Min(value, chordRadius) / chordRadius)))),
            };
            // The count is clamped to 1..2048, so a span always adds at least its end station.
            n = System.Math.Max(1, System.Math.Min(n, 2048));
            if (span.TryGetArc(out var arc, tol))
            {
                for (int i = 1; i <= n; i++) pts.Add(span.PointAt(span.Domain.ParameterAt(i / (double)n)));
                continue;
            }
            // Both ends are included, so the first parameter is skipped because the previous span
            // already added that point. A null result still adds the span's end.
            var dp = span.DivideByCount(n, true) ?? System.Array.Empty<double>();
            foreach (var p in dp.Skip(1)) pts.Add(span.PointAt(p));
            if (dp.Length == 0) pts.Add(span.PointAtEnd);
        }
        // Stations within tol of the previous one are dropped, which avoids zero-length steps and
        // degenerate facets.
        var keep = new List<Point3d>();
        foreach (var p in pts)
            if (keep.Count == 0 || keep[^1].DistanceTo(p) > tol) keep.Add(p);
        return keep;
    }

    /// <summary>
    /// Returns the smallest turn between consecutive segments above 0.001 rad, or 0 when the curve
    /// has no such corner.
    /// </summary>
    private static double CornerTurn(Curve c, double tol)
    {
        var segs = c.DuplicateSegments();
        double worst = 0;
        for (int i = 1; i < segs.Length; i++)
        {
            var a = Vector3d.VectorAngle(segs[i - 1].TangentAtEnd, segs[i].TangentAtStart);
            if (a > 0.001 && (worst == 0 || a < worst)) worst = a; // the smallest corner turn above noise
        }
        return worst;
    }

    /// <summary>Total turning angle of a span, sampled into 64 pieces.</summary>
    private static double TotalTurn(Curve s)
    {
        const int n = 64;
        double turn = 0;
        var prev = s.TangentAtStart;
        for (int k = 1; k <= n; k++)
        {
            var t = s.TangentAt(s.Domain.ParameterAt(k / (double)n));
            turn += Vector3d.VectorAngle(prev, t);
            prev = t;
        }
        return turn;
    }

    /// <summary>
    /// Heading of each step between stations in the frame's XY plane, unwrapped so that
    /// consecutive headings differ by at most π.
    /// </summary>
    private static List<double> Headings(List<Point3d> p, Plane frame)
    {
        var h = new List<double>();
        double prev = double.NaN;
        for (int i = 0; i + 1 < p.Count; i++)
        {
            var d = p[i + 1] - p[i];
            double a = System.Math.Atan2(d * frame.YAxis, d * frame.XAxis);
            if (!double.IsNaN(prev))
            {
                while (a - prev > System.Math.PI) a -= 2 * System.Math.PI;
                while (a - prev < -System.Math.PI) a += 2 * System.Math.PI;
            }
            h.Add(a);
            prev = a;
        }
        return h;
    }

    internal sealed class Strip
    {
        public List<Point3d> A = new(), B = new(); // tube midlines, same station count
        public List<int> Kind = new();             // 0 = quad (both advance), 1 = triangle advancing B, 2 = triangle advancing A
    }

    /// <summary>
    /// Merge of two station sequences by heading: each step advances the sequence whose
    /// heading comes first along the overall turning direction, or both when they match.
    /// </summary>
    internal static Strip Triangulate(List<Point3d> a, List<Point3d> b, Plane frame)
    {
        // Both profiles need at least two stations, because ha[0] and hb[0] are read.
        var ha = Headings(a, frame);
        var hb = Headings(b, frame);
        // Shift B's headings into the same branch as A's.
        double mount = 0;
        while (hb[0] + mount - ha[0] > System.Math.PI) mount -= 2 * System.Math.PI;
        while (hb[0] + mount - ha[0] < -System.Math.PI) mount += 2 * System.Math.PI;
        for (int x = 0; x < hb.Count; x++) hb[x] += mount;
        // The overall turning direction is the sign of both profiles' net heading change. Zero is
        // treated as positive.
        double orient = System.Math.Sign(ha[^1] - ha[0] + (hb[^1] - hb[0]));
        if (orient == 0) orient = 1;
        var s = new Strip();
        // i and j are the current stations, and k and l are the last ones. Heading index i is the
        // step from station i to i + 1.
        int i = 0, j = 0, k = a.Count - 1, l = b.Count - 1;
        s.A.Add(a[0]); s.B.Add(b[0]);
        while (i < k || j < l)
        {
            int kind;
            // Once one side has reached its end, only the other side can advance.
            if (i == k) kind = 1;
            else if (j == l) kind = 2;
            else
            {
                double u = orient * ha[i], v = orient * hb[j];
                // The side whose next step heads earlier advances. Equal headings within 1e-9
                // advance both and make a quad.
                kind = System.Math.Abs(u - v) < 1e-9 ? 0 : u < v ? 2 : 1;
            }
            if (kind == 0) { i++; j++; }
            else if (kind == 2) i++; else j++;
            // A and B always grow together. A repeated point on one side marks a triangle, so the
            // facet count ends up between max(k, l) and k + l.
            s.A.Add(a[i]); s.B.Add(b[j]); s.Kind.Add(kind);
        }
        return s;
    }

    private static Vector3d Normal(Strip s, int f)
    {
        // The longer advancing edge is used so that a triangle's zero-length edge never defines
        // the normal.
        var up = s.A[f + 1] - s.A[f];
        if (up.Length < (s.B[f + 1] - s.B[f]).Length) up = s.B[f + 1] - s.B[f];
        var across = s.B[f] - s.A[f];
        var n = Vector3d.CrossProduct(up, across);
        n.Unitize();
        return n;
    }

    /// <summary>
    /// Development of <paramref name="s"/>'s two midlines: each facet is laid into the XY
    /// plane on the ruling already placed by the previous facet, on the side away from the
    /// previous facet, keeping its 3D lengths.
    /// </summary>
    internal static (List<Point3d> A, List<Point3d> B) Develop(Strip s)
    {
        int m = s.Kind.Count;
        var A = new List<Point3d>(new Point3d[m + 1]);
        var B = new List<Point3d>(new Point3d[m + 1]);
        var prev = Transform.Identity;
        for (int i = 0; i < m; i++)
        {
            var a0 = s.A[i]; var b0 = s.B[i];
            var ruling = b0 - a0;
            // The longer advancing edge spans the facet plane, because a triangle's other edge has
            // zero length.
            var next = (s.A[i + 1] - a0).Length > (s.B[i + 1] - b0).Length ? s.A[i + 1] - a0 : s.B[i + 1] - b0;
            // The plane's Y axis points toward the facet's far side, so mapping it onto t puts the
            // new facet on t's side.
            var plane = new Plane(a0, ruling, next);
            if (i == 0)
            {
                // The first facet is placed by its own plane onto world XY. Z is dropped because
                // the facet is planar.
                prev = Transform.PlaneToPlane(plane, Plane.WorldXY);
                var pa = a0; var pb = b0; pa.Transform(prev); pb.Transform(prev);
                A[0] = new Point3d(pa.X, pa.Y, 0); B[0] = new Point3d(pb.X, pb.Y, 0);
            }
            else
            {
                var fromA = A[i]; var fromB = B[i];
                var r = fromB - fromA;
                var t = new Vector3d(-r.Y, r.X, 0.0); // in-plane normal to the ruling
                // The previous facet's far station is taken from its longer edge.
                if ((((A[i - 1] - fromA).Length > (B[i - 1] - fromB).Length ? A[i - 1] : B[i - 1]) - fromA) * t > 0)
                    t = -t; // keep the previous facet on the other side of the ruling
                // The 3D ruling maps onto the already placed flat ruling, so lengths are kept.
                prev = Transform.PlaneToPlane(plane, new Plane(fromA, r, t));
            }
            var pa2 = s.A[i + 1]; var pb2 = s.B[i + 1];
            pa2.Transform(prev); pb2.Transform(prev);
            A[i + 1] = new Point3d(pa2.X, pa2.Y, 0); B[i + 1] = new Point3d(pb2.X, pb2.Y, 0);
        }
        return (A, B);
    }

    /// <summary>Planar polygon through <paramref name="pts"/> as a Brep; null when not planar.</summary>
    private static Brep Polygon(IList<Point3d> pts, double tol)
    {
        var p = new List<Point3d>();
        foreach (var q in pts)
            if (p.Count == 0 || p[^1].DistanceTo(q) > tol) p.Add(q);
        // A closing duplicate is removed, so a quad with a repeated point becomes a triangle.
        if (p.Count > 2 && p[0].DistanceTo(p[^1]) <= tol) p.RemoveAt(p.Count - 1);
        if (p.Count < 3) return null;
        p.Add(p[0]);
        var b = Brep.CreatePlanarBreps(new PolylineCurve(p), tol);
        return b != null && b.Length == 1 ? b[0] : null;
    }

    /// <summary>The strip's mid surface: one planar face per facet, joined.</summary>
    internal static Brep MidSurface(Strip s, double tol)
    {
        var faces = new List<Brep>();
        for (int i = 0; i < s.Kind.Count; i++)
        {
            var f = Polygon(new[] { s.A[i], s.A[i + 1], s.B[i + 1], s.B[i] }, tol);
            // One non-planar facet fails the whole mid surface.
            if (f == null) return null;
            faces.Add(f);
        }
        var mid = Brep.JoinBreps(faces, tol);
        return mid != null && mid.Length == 1 ? mid[0] : null;
    }

    /// <summary>
    /// Lofted-Bend between two open planar profiles on parallel planes. Bent facets by the
    /// given faceting settings; Formed uses a fine chord step. Returns the solid and fills
    /// the flat pattern.
    /// </summary>
    public static SmBuildResult LoftedBend(Curve profileA, Curve profileB, double thickness,
        bool bent, SmFaceting faceting, double facetValue,
        double tol, out SmLoftFlat flat)
    {
        flat = new SmLoftFlat();
        var fp = new SmBuildResult();
        if (profileA == null || profileB == null || !profileA.IsValid || !profileB.IsValid)
            return SmFlangeEngine.Fail(fp, "Cần hai profile hợp lệ.");
        if (profileA.IsClosed || profileB.IsClosed)
            return SmFlangeEngine.Fail(fp, "Profile phải HỞ (chừa khe nối) — như SolidWorks; chuyển tiếp kín không trải thành một tấm.");
        if (!(thickness > tol)) return SmFlangeEngine.Fail(fp, "Thickness phải > dung sai.");
        if (bent && !(facetValue > 0)) return SmFlangeEngine.Fail(fp, "Facet value phải > 0.");
        // A straight line has no unique plane, so the frame comes from a profile that is planar
        // and not linear.
        bool curvA = profileA.TryGetPlane(out var fa, 10 * tol) && !profileA.IsLinear(tol);
        bool curvB = profileB.TryGetPlane(out var fb, 10 * tol) && !profileB.IsLinear(tol);
        if (!profileA.IsPlanar(10 * tol) || !profileB.IsPlanar(10 * tol))
            return SmFlangeEngine.Fail(fp, "Mỗi profile phải PHẲNG.");
        if (!curvA && !curvB)
            return SmFlangeEngine.Fail(fp, "Cần ít nhất một profile cong hoặc gấp khúc (hai đoạn thẳng thì dùng Base Flange/Sketched Bend).");
        Plane frame = curvA ? fa : fb;
        var n = frame.ZAxis;
        // Each profile's height is measured along the frame normal from its start point. The 33
        // samples below must all stay within 10·tol of that height.
        double zA = (profileA.PointAtStart - frame.Origin) * n, zB = (profileB.PointAtStart - frame.Origin) * n;
        foreach (var (prof, z0) in new[] { (profileA, zA), (profileB, zB) })
            for (int i = 0; i <= 32; i++)
                if (System.Math.Abs((prof.PointAt(prof.Domain.ParameterAt(i / 32.0)) - frame.Origin) * n - z0) > 10 * tol)
                    return SmFlangeEngine.Fail(fp, "Hai profile phải nằm trên hai mặt phẳng SONG SONG.");
        if (System.Math.Abs(zA - zB) < 10 * tol) return SmFlangeEngine.Fail(fp, "Hai profile nằm trên cùng một mặt phẳng — không có chuyển tiếp.");
        // The profiles are copied, so reversing B leaves the input untouched.
        var a = profileA.DuplicateCurve(); var b = profileB.DuplicateCurve();
        Point3d Pr(Point3d q) => q - n * ((q - frame.Origin) * n);
        double cornerA, cornerB;
        // Each profile's bend count is scaled by the other profile's corner turn. cornerA and
        // cornerB must be set before the first call to Build.
        Strip Build(double chord) => bent
            ? Triangulate(Discretize(a, faceting, facetValue, tol, cornerB), Discretize(b, faceting, facetValue, tol, cornerA), frame)
            : Triangulate(Discretize(a, SmFaceting.ChordTolerance, chord, tol), Discretize(b, SmFaceting.ChordTolerance, chord, tol), frame);
        // Pair the profile ends that lie closest in plan view.
        double fwd = Pr(a.PointAtStart).DistanceTo(Pr(b.PointAtStart)) + Pr(a.PointAtEnd).DistanceTo(Pr(b.PointAtEnd));
        double swp = Pr(a.PointAtStart).DistanceTo(Pr(b.PointAtEnd)) + Pr(a.PointAtEnd).DistanceTo(Pr(b.PointAtStart));
        // B is reversed when crossing the ends gives the shorter plan-view pairing.
        if (swp < fwd) b.Reverse();
        double diag = System.Math.Max(a.GetBoundingBox(true).Diagonal.Length, b.GetBoundingBox(true).Diagonal.Length);
        // For a diagonal of 500 and a small tol, coarse = 0.001 and fine = 0.05. The strip built
        // at coarse is developed. For Formed, the fine strip gives the reported mid surface and
        // the solid.
        double coarse = System.Math.Max(tol, 2e-6 * diag), fine = System.Math.Max(10 * tol, 1e-4 * diag);
        cornerA = CornerTurn(a, tol); cornerB = CornerTurn(b, tol);
        var colS = Build(coarse);
        var colSaudit = bent ? colS : Build(fine);
        int m = colS.Kind.Count;
        flat.Facets = m;
        var mid = MidSurface(colS, tol);
        if (mid == null) return SmFlangeEngine.Fail(fp, "Không dựng được mặt giữa (profile tự cắt hoặc hai profile quá lệch?).");
        flat.MidSurface = bent ? mid : MidSurface(colSaudit, tol) ?? mid;
        var (P, Q) = Develop(colS);
        // The outline runs along A forward, then along B backward, closing at P[0].
        var outline = new List<Point3d>(P);
        for (int i = Q.Count - 1; i >= 0; i--) outline.Add(Q[i]);
        outline.Add(P[0]);
        var bare = new Polyline();
        foreach (var q in outline)
            if (bare.Count == 0 || bare[^1].DistanceTo(q) > tol) bare.Add(q);
        // A self-overlapping development cannot be cut as one flat sheet.
        if (Intersection.CurveSelf(bare.ToPolylineCurve(), tol) is { Count: > 0 })
            return SmFlangeEngine.Fail(fp, "Hình trải TỰ ĐÈ — chuyển tiếp này không trải thành một tấm (đổi điểm nối/khe nối).");
        var boundary = Tidy(bare, !bent, tol); flat.Outline = boundary;
        var srf = Brep.CreatePlanarBreps(boundary, tol);
        if (srf == null || srf.Length != 1) return SmFlangeEngine.Fail(fp, "Không dựng được mặt trải.");
        flat.Flat = srf[0];
        // A failed area computation yields 0 and −1, which differ, so the check fails rather than
        // passing.
        var areaMid = AreaMassProperties.Compute(mid)?.Area ?? 0;
        double areaFlat = AreaMassProperties.Compute(srf[0])?.Area ?? -1;
        // The flat must keep the mid surface's area: relative 1e-6 (Bent) or 1e-5 (Formed), plus 100·tol².
        if (System.Math.Abs(areaMid - areaFlat) > (bent ? 1e-6 : 1e-5) * areaMid + 100 * tol * tol)
            return SmFlangeEngine.Fail(fp, $"Tự kiểm hỏng: diện tích trải {areaFlat:0.###} ≠ mặt giữa {areaMid:0.###}.");
        int up = 0, dn = 0;
        for (int f = 1; f < m; f++)
        {
            double ang = Vector3d.VectorAngle(Normal(colS, f - 1), Normal(colS, f));
            if (ang > 1e-6 && bent)
            {
                var o = Normal(colS, f - 1);
                // A bend is positive when the next facet's far station lies on the negative side
                // of the previous facet's normal.
                bool outward = (((colS.A[f + 1] - colS.A[f]).Length > (colS.B[f + 1] - colS.B[f]).Length
                        ? colS.A[f + 1] : colS.B[f + 1]) - colS.A[f]) * -o > 0;
                if (outward) up++; else dn++;
                // The shared ruling f in the flat is the bend line.
                flat.BendLines.Add(new LineCurve(P[f], Q[f]));
                flat.BendAngles.Add((outward ? 1 : -1) * ang * 180 / System.Math.PI);
            }
        }
        if (!bent)
        {
            // Method-convergence check: the same strip rebuilt at a quarter the step size.
            var finer = Build(coarse / 4);
            // The step change is measured on the developed edge lengths of both profiles and on
            // the width of the last ruling.
            var (P2, Q2) = Develop(finer);
            double d1 = Length(P), d2 = Length(P2), d3 = Length(Q), d4 = Length(Q2);
            double g1 = P[^1].DistanceTo(Q[^1]), g2 = P2[^1].DistanceTo(Q2[^1]);
            flat.Convergence = System.Math.Max(System.Math.Max(System.Math.Abs(d1 - d2), System.Math.Abs(d3 - d4)), System.Math.Abs(g1 - g2));
        }
        var solid = Thicken(colSaudit, n, thickness, tol, out var err);
        if (solid == null) return SmFlangeEngine.Fail(fp, err);
        fp.Solid = solid;
        new SmSheetInfo { Thickness = thickness, Radius = thickness, Source = "Loft" }.WriteTo(solid);
        fp.Report = $"Lofted-Bend {(bent ? "Bent" : "Formed")}: t {thickness:0.###}, {m} mặt phẳng ({colS.Kind.Count(k => k != 0)} tam giác, {colS.Kind.Count(k => k == 0)} tứ giác); cao {System.Math.Abs(zB - zA):0.###}.";
        fp.Report += $"\nHình trải (mặt giữa): diện tích {areaFlat:0.###} = mặt giữa 3D; cạnh profile A trải {Length(P):0.####}, B {Length(Q):0.####}.";
        if (bent) fp.Report += $"\n{flat.BendLines.Count} nếp gập ({up} lên, {dn} xuống), góc lớn nhất {(flat.BendAngles.Count > 0 ? flat.BendAngles.Max(x => System.Math.Abs(x)) : 0):0.###}°.";
        else fp.Report += $"\nFormed: chia mịn, sai số khai triển ước tính {flat.Convergence:0.#####} (so với chia gấp đôi).";
        return fp;
    }

    private static double Length(List<Point3d> p)
    {
        double len = 0;
        for (int i = 1; i < p.Count; i++) len += p[i].DistanceTo(p[i - 1]);
        return len;
    }

    /// <summary>
    /// Solid from a strip: each facet is offset by ±t/2 along its normal, adjacent offset
    /// planes are intersected into rulings (with a mitred ruling as fallback), and the
    /// rulings are cut by the planes of the two profiles. Where a cap row runs backwards,
    /// the offending stations are merged into one point. The faces are joined into a
    /// closed, outward-facing solid.
    /// </summary>
    internal static Brep Thicken(Strip s, Vector3d n, double t, double tol, out string error)
    {
        error = ""; int m = s.Kind.Count;
        // Normal sign follows ruling × advance, the same for every facet, so adjacent offsets are
        // on the same side.
        var normals = Enumerable.Range(0, m).Select(f => Normal(s, f)).ToList();
        Plane RowPlane(int f, double d) => new(s.A[f] + normals[f] * d, normals[f]);
        Line Ruling(int j, double d)
        {
            // Ruling j lies between facets j−1 and j. The two end rulings use only one facet.
            int lo = System.Math.Max(j - 1, 0), hi = System.Math.Min(j, m - 1);
            // Offset planes are intersected only when the facets are not parallel and the
            // resulting line is not parallel to the cap planes.
            if (lo != hi && Vector3d.VectorAngle(normals[lo], normals[hi]) > 1e-9
                && Intersection.PlanePlane(RowPlane(lo, d), RowPlane(hi, d), out var ls)
                && System.Math.Abs(ls.Direction / ls.Length * n) > 1e-6)
                return ls;
            var along = lo == hi ? normals[lo] : normals[lo] + normals[hi];
            along.Unitize();
            // Mitre fallback: along the bisector, reach = d / cos(half angle). A 90° fold with d =
            // 1 gives 1.414.
            double reach = lo == hi ? d : d / System.Math.Cos(0.5 * Vector3d.VectorAngle(normals[lo], normals[hi]));
            return new Line(s.A[j] + along * reach, s.B[j] + along * reach);
        }
        Point3d LinePlane(Line l, Plane p) { Intersection.LinePlane(l, p, out var u); return l.PointAt(u); }
        List<Point3d> Cap(List<Point3d> refRow, Plane cap, double d)
        {
            var r = new List<Point3d>();
            for (int j = 0; j <= m; j++) r.Add(LinePlane(Ruling(j, d), cap));
            var along = new Func<int, Vector3d>(j =>
            {
                var v = refRow[j + 1] - refRow[j];
                if (v.Length > tol) return v;
                // A zero-length step: widen to the nearest stations that differ.
                int lo = j, hi = j + 1;
                while (lo > 0 && refRow[lo].DistanceTo(refRow[j]) <= tol) lo--;
                while (hi < m && refRow[hi].DistanceTo(refRow[j + 1]) <= tol) hi++;
                return refRow[hi] - refRow[lo];
            });
            // At most 8 passes. Each backward run lo..hi+1 is collapsed onto one point g, and j
            // jumps past it.
            for (int pass = 0; pass < 8; pass++)
            {
                bool moved = false;
                for (int j = 0; j < m; j++)
                    if ((r[j + 1] - r[j]) * along(j) < -1e-12)
                    {
                        int lo = j, hi = j;
                        while (hi + 1 < m && (r[hi + 2] - r[hi + 1]) * along(hi + 1) < -1e-12) hi++;
                        int from = System.Math.Max(lo - 1, 0), to = System.Math.Min(hi + 1, m - 1);
                        Point3d g;
                        // Runs touching an end collapse onto that end station. Otherwise g is the
                        // neighbouring facets' offset-plane line cut by the cap, falling back to
                        // the mean of the run.
                        if (lo == 0) g = r[0];
                        else if (hi + 1 == m) g = r[m];
                        else if (from != to && Intersection.PlanePlane(RowPlane(from, d), RowPlane(to, d), out var line)
                                 && System.Math.Abs(line.Direction / line.Length * n) > 1e-6) g = LinePlane(line, cap);
                        else { g = Point3d.Origin; for (int q = lo; q <= hi + 1; q++) g += r[q]; g /= hi - lo + 2; }
                        for (int q = lo; q <= hi + 1; q++) r[q] = g;
                        moved = true; j = hi;
                    }
                if (!moved) break;
            }
            return r;
        }
        var up = new Plane(s.A[0], n); var ub = new Plane(s.B[0], n);
        // cu and cb are the −t/2 side and tu and tb the +t/2 side, cut by the cap planes through
        // profile A and profile B.
        var cu = Cap(s.A, up, -t / 2); var tu = Cap(s.A, up, t / 2);
        var cb = Cap(s.B, ub, -t / 2); var tb = Cap(s.B, ub, t / 2);
        var faces = new List<Brep>(); var failed = new List<string>();
        void Emit(IList<Point3d> poly)
        {
            var face = Polygon(poly, tol);
            if (face != null) faces.Add(face);
            else if (poly.Count <= 4) failed.Add(string.Join(" ", poly.Select(p => p.ToString())));
            else failed.Add("ring " + poly.Count);
        }
        // Each facet gives two offset faces, plus two cap rings and two end quads, making 2m + 4
        // faces.
        for (int f = 0; f < m; f++)
        {
            Emit(new[] { cu[f], cu[f + 1], cb[f + 1], cb[f] });
            Emit(new[] { tu[f], tu[f + 1], tb[f + 1], tb[f] });
        }
        var sideU = new List<Point3d>(cu); for (int j = m; j >= 0; j--) sideU.Add(tu[j]);
        var sideB = new List<Point3d>(cb); for (int j = m; j >= 0; j--) sideB.Add(tb[j]);
        Emit(sideU); Emit(sideB);
        Emit(new[] { cu[0], cb[0], tb[0], tu[0] });
        Emit(new[] { cu[m], cb[m], tb[m], tu[m] });
        var joined = Brep.JoinBreps(faces, 10 * tol);
        if (joined == null || joined.Length != 1 || !joined[0].IsSolid)
        {
            int open = joined != null ? joined.Sum(j => j.Edges.Count(e => e.Valence == EdgeAdjacency.Naked)) : -1;
            error = $"Không khép được khối dày của chuyển tiếp (bề dày quá lớn so với độ cong profile?) [{faces.Count}/{2 * m + 4} mặt, {(joined != null ? joined.Length : 0)} mảnh, {open} cạnh hở]. " + string.Join(" | ", failed);
            return null;
        }
        var solid = joined[0]; solid.MergeCoplanarFaces(tol);
        // The joined solid's orientation is not fixed, so it is flipped outward when needed.
        if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
        return solid;
    }

    /// <summary>
    /// Rebuilds the flat loop: it is split at corners (turns over 5° or a fourfold length
    /// jump), and each run becomes a line, a polyline or, when smooth, an interpolated curve.
    /// </summary>
    internal static Curve Tidy(Polyline pl, bool smooth, double tol)
    {
        var v = pl.ToList();
        if (v.Count > 1 && v[0].DistanceTo(v[^1]) <= tol) v.RemoveAt(v.Count - 1);
        int n = v.Count;
        var marked = new bool[n];
        for (int i = 0; i < n; i++)
        {
            var u = v[i] - v[(i - 1 + n) % n]; var w = v[(i + 1) % n] - v[i];
            double ang = Vector3d.VectorAngle(u, w);
            // A corner is a turn over 5° (π/36) or a step more than four times its neighbour.
            marked[i] = ang > System.Math.PI / 36 || u.Length > 4 * w.Length || w.Length > 4 * u.Length;
        }
        var pieces = new List<Curve>();
        // With no corner the loop starts at 0 and a single run covers it.
        int start = System.Array.IndexOf(marked, true);
        if (start < 0) start = 0;
        int cur = start;
        do
        {
            var run = new List<Point3d> { v[cur] };
            int next = (cur + 1) % n;
            while (true)
            {
                run.Add(v[next]);
                if (marked[next] || next == start) break;
                next = (next + 1) % n;
            }
            var ln = new Line(run[0], run[^1]);
            // A run within tol of its chord becomes a line. Otherwise it becomes a degree-3 curve
            // (Formed, more than two points) or a polyline.
            double dev = run.Max(p => ln.DistanceTo(p, true));
            if (dev > tol && run.Count > 2 && smooth) pieces.Add(Curve.CreateInterpolatedCurve(run, 3));
            else pieces.Add(dev > tol ? new PolylineCurve(run) : new LineCurve(ln));
            cur = next;
        } while (cur != start);
        var joined = Curve.JoinCurves(pieces, 10 * tol);
        // If the pieces do not join into one curve, the plain polyline is returned.
        return joined.Length == 1 ? joined[0] : pl.ToPolylineCurve();
    }
}
