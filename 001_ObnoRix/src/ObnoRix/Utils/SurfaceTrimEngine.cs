using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.Utils;

/// <summary>
/// Thuật toán XTrim hai mặt "trong không gian": cắt nhau, mỗi mặt giữ một phía
/// đường giao (XTrimSurface), hoặc cắt mitre hai tấm phẳng chồng nhau trên cùng
/// mặt phẳng (XTrimSrfOnSrf).
/// </summary>
internal static class SurfaceTrimEngine
{
    internal enum TrimMode { Both, FirstOnly, SecondOnly }

    /// <summary>Kết quả cắt: các mảnh giữ lại của hai mặt, giao tuyến và cảnh báo.</summary>
    internal sealed record TrimResult(
        IReadOnlyList<Brep> A, IReadOnlyList<Brep> B,
        IReadOnlyList<Curve> Curves, IReadOnlyList<string> Warnings);

    /// <summary>Độ dài tổng hai hướng thân tấm dưới ngưỡng này coi như hai tấm thẳng hàng, đối nhau.</summary>
    public const double AmbiguousRatio = 0.1;

    /// <summary>
    /// Cắt nhau. mode: Both cắt cả hai, FirstOnly chỉ Breps1, SecondOnly chỉ Breps2.
    /// flip giữ các mảnh nhỏ thay cho mảnh lớn nhất của mỗi mặt được cắt.
    /// </summary>
    internal static TrimResult Trim(Brep a, Brep b, TrimMode mode, bool flip, double tol)
    {
        // Validity is checked before IsSolid, so a null or invalid brep never reaches the solid
        // test.
        if (a == null || b == null || !a.IsValid || !b.IsValid)
            throw new ArgumentException("Breps1 hoặc Breps2 null/không hợp lệ.");
        // Splitting a closed solid with these paths returns open pieces whose areas cannot be
        // compared meaningfully, so solids are rejected up front.
        if (a.IsSolid || b.IsSolid)
            throw new ArgumentException("Cần mặt/polysurface hở; khối kín hãy dùng Boolean Split.");

        var warnings = new List<string>();
        if (!Intersection.BrepBrep(a, b, tol, out Curve[] raw, out _) || raw == null || raw.Length == 0)
            throw new ArgumentException("Hai mặt không giao nhau.");
        // Fragments no longer than tol are dropped before joining, and the join gap of 2*tol
        // bridges endpoints the intersector left slightly apart.
        var curves = Curve.JoinCurves(raw.Where(c => c != null && c.IsValid && c.GetLength() > tol), tol * 2)
                     ?? Array.Empty<Curve>();
        // Reached when every raw curve was a point-like sliver, meaning the surfaces only touch.
        if (curves.Length == 0)
            throw new ArgumentException("Hai mặt chỉ chạm nhau tại điểm, không có giao tuyến.");

        // The untouched side is returned as a one-element array holding the input itself, so
        // TrimResult always has at least one brep per side.
        var A = mode != TrimMode.SecondOnly ? Keep(a, b, curves, flip, tol, "Breps1", warnings) : new[] { a };
        var B = mode != TrimMode.FirstOnly ? Keep(b, a, curves, flip, tol, "Breps2", warnings) : new[] { b };
        return new TrimResult(A, B, curves, warnings);
    }

    /// <summary>
    /// Tách target thành ít nhất hai mảnh rồi giữ mảnh lớn nhất (flip: các mảnh còn
    /// lại); cảnh báo khi hai mảnh lớn nhất gần bằng nhau.
    /// </summary>
    private static IReadOnlyList<Brep> Keep(Brep target, Brep cutter, Curve[] curves,
        bool flip, double tol, string label, List<string> warnings)
    {
        // The area is computed once and passed down, so each split attempt verifies its pieces
        // against the same total.
        double targetArea = PlateGeometry.Area(target);

        // Thử lần lượt: nguyên cutter → cutter kéo dài qua khỏi biên target
        // → giao tuyến kéo dài trên mặt target. Mỗi lần đều kiểm tổng diện tích các mảnh.
        var pieces = SplitByBrep(target, cutter, tol, targetArea);
        // Each fallback runs only when the previous attempt gave fewer than two verified pieces.
        if (pieces.Count < 2)
            pieces = SplitByExtendedCutter(target, cutter, curves, tol, targetArea);
        if (pieces.Count < 2)
            pieces = SplitByCurvesOnSurface(target, curves, tol, targetArea);
        if (pieces.Count < 2)
            throw new ArgumentException($"{label}: giao tuyến không chia được mặt thành hai phần " +
                                        "(mặt kia chỉ chạm, hoặc giao tuyến không tới được biên mặt).");

        // The list holds at least two entries here, so ordered[1] exists.
        var ordered = pieces.Select(p => (P: p, Area: PlateGeometry.Area(p)))
                            .OrderByDescending(x => x.Area).ToList();
        // Example: pieces of 10 and 9.5 give 9.5 >= 9.0, which warns; pieces of 10 and 8 do not.
        if (ordered[1].Area >= 0.9 * ordered[0].Area)
            warnings.Add($"{label}: hai phần sau khi cắt gần bằng nhau " +
                         $"({ordered[0].Area:0.##} và {ordered[1].Area:0.##}) — giữ phần lớn hơn; " +
                         "nếu sai dùng Flip hoặc Mode.");
        // With flip, every piece except the largest is kept, so the result can hold more than one
        // brep.
        return flip ? ordered.Skip(1).Select(x => x.P).ToList() : new[] { ordered[0].P };
    }

    /// <summary>Tách target bằng nguyên cutter.</summary>
    private static List<Brep> SplitByBrep(Brep target, Brep cutter, double tol, double targetArea)
    {
        Brep[] pieces = target.Split(cutter, tol);
        return Verified(targetArea, pieces, tol);
    }

    private static List<Brep> SplitByExtendedCutter(Brep target, Brep cutter, Curve[] originals,
        double tol, double targetArea)
    {
        // The extension length is the sum of both bounding-box diagonals, which is enough for an
        // extended cutter to reach past any edge of the target.
        double reach = target.GetBoundingBox(true).Diagonal.Length
                       + cutter.GetBoundingBox(true).Diagonal.Length;
        var candidates = new List<Curve>();
        foreach (var face in cutter.Faces)
        {
            // A duplicate is taken so that Extend never alters the cutter's own surface.
            if (face.UnderlyingSurface()?.Duplicate() is not Surface s) continue;
            foreach (var edge in new[] { IsoStatus.West, IsoStatus.East, IsoStatus.South, IsoStatus.North })
            {
                // chỉ kéo theo hướng hở; hướng kín (mặt trụ) kéo thêm là xấp mặt lên chính nó.
                bool uDir = edge == IsoStatus.West || edge == IsoStatus.East;
                // IsClosed takes 0 for the U direction, which is the West/East edges, and 1 for V.
                // A failed or invalid extension leaves s as it was.
                if (!s.IsClosed(uDir ? 0 : 1) && s.Extend(edge, reach, true) is { } ext
                    && ext.IsValid) s = ext;
            }
            // Each extended face is intersected with the target on its own, so one face's
            // extension cannot hide another's.
            if (Intersection.BrepBrep(target, s.ToBrep(), tol, out Curve[] raw, out _) && raw != null)
            {
                var joined = Curve.JoinCurves(raw, tol * 2) ?? Array.Empty<Curve>();
                for (int i = 0; i < joined.Length; i++)
                {
                    var c = joined[i];
                    // chỉ giữ đường giao đi qua điểm giữa của một giao tuyến gốc.
                    if (originals.Any(o => c.ClosestPoint(o.PointAtNormalizedLength(0.5), out double t)
                        && c.PointAt(t).DistanceTo(o.PointAtNormalizedLength(0.5)) <= 10 * tol)) candidates.Add(c);
                }
            }
        }
        return candidates.Count == 0
            ? new List<Brep>()
            : Verified(targetArea, target.Split(candidates, tol), tol);
    }

    /// <summary>
    /// Tách target theo giao tuyến: mỗi đầu của giao tuyến hở được kéo dài trên mặt
    /// target chứa nó.
    /// </summary>
    private static List<Brep> SplitByCurvesOnSurface(Brep target, Curve[] curves, double tol,
        double targetArea)
    {
        var candidates = new List<Curve>();
        foreach (var c in curves)
        {
            var sc = c.DuplicateCurve();
            // Closed curves are added unchanged, since they have no ends to extend.
            if (!sc.IsClosed)
                foreach (var end in new[] { CurveEnd.Start, CurveEnd.End })
                {
                    // Each end is looked up after any earlier extension, so the End point comes
                    // from the already extended curve.
                    var ep = end == CurveEnd.Start ? sc.PointAtStart : sc.PointAtEnd;
                    var face = FaceAt(target, ep);
                    if (face != null && sc.ExtendOnSurface(end, face) is { } ext && ext.IsValid) sc = ext;
                }
            candidates.Add(sc);
        }
        return Verified(targetArea, target.Split(candidates, tol), tol);
    }

    /// <summary>Mặt chứa điểm — chiếu vào brep rồi lấy mặt của thành phần gần nhất.</summary>
    private static BrepFace? FaceAt(Brep brep, Point3d point)
    {
        // A maximum distance of double.MaxValue means a point is always found unless the call
        // fails.
        if (!brep.ClosestPoint(point, out Point3d _, out ComponentIndex ci,
                out _, out _, double.MaxValue, out _))
            return null;
        if (ci.ComponentIndexType == ComponentIndexType.BrepFace) return brep.Faces[ci.Index];
        if (ci.ComponentIndexType == ComponentIndexType.BrepEdge)
        {
            int[] faces = brep.Edges[ci.Index].AdjacentFaces();
            // An edge takes its first adjacent face. Edges with no adjacent face give null.
            return faces.Length > 0 ? brep.Faces[faces[0]] : null;
        }
        // A hit on a vertex or any other component resolves only when the brep has a single face.
        return brep.Faces.Count == 1 ? brep.Faces[0] : null;
    }

    /// <summary>
    /// Kiểm Split trước khi dùng: ít nhất hai mảnh hợp lệ, tổng diện tích khớp target.
    /// </summary>
    private static List<Brep> Verified(Brep target, Brep[]? pieces, double tol)
    {
        // Dropping bad pieces before the count check lets a split that also produced nulls still
        // pass, as long as two valid pieces remain.
        var valid = (pieces ?? Array.Empty<Brep>()).Where(p => p != null && p.IsValid).ToList();
        if (valid.Count < 2) return new List<Brep>();
        return Verified(PlateGeometry.Area(target), valid.ToArray(), tol);
    }

    /// <summary>
    /// Ít nhất hai mảnh hợp lệ và tổng diện tích khớp diện tích gốc.
    /// </summary>
    private static List<Brep> Verified(double area, Brep[]? pieces, double tol)
    {
        var valid = (pieces ?? Array.Empty<Brep>()).Where(p => p != null && p.IsValid).ToList();
        if (valid.Count < 2) return new List<Brep>();
        // The tolerance is relative plus an absolute tol². Example: area 100 and tol 0.01 allow a
        // gap of 0.01 + 0.0001. Written as !(x <= y), it also rejects the result when the sum is
        // NaN.
        if (!(Math.Abs(valid.Sum(PlateGeometry.Area) - area) <= 1e-4 * area + tol * tol))
            return new List<Brep>();
        return valid;
    }
    /// <summary>
    /// Cắt mitre hai tấm phẳng chồng nhau trên cùng mặt phẳng: đường mitre nối hai
    /// góc của vùng chồng, chọn theo tổng (Change: hiệu) hai hướng từ tâm vùng chồng
    /// tới tâm mỗi tấm; mỗi tấm giữ phía chứa thân của nó.
    /// </summary>
    internal static MitreResult Mitre(Brep a, Brep b, bool change, double tol)
    {
        if (a == null || b == null || !a.IsValid || !b.IsValid)
            throw new ArgumentException("Breps1 hoặc Breps2 null/không hợp lệ.");

        var pl = CommonPlane(a, b, tol);
        var la = OuterLoop(a, tol, "Breps1");
        var lb = OuterLoop(b, tol, "Breps2");
        // Boolean intersection of the outer loops ignores holes, so the overlap region is found
        // from the outer outlines only.
        var inter = Curve.CreateBooleanIntersection(la, lb, tol) ?? Array.Empty<Curve>();
        var overlaps = inter.Where(c => c.IsClosed && Math.Abs(PlateGeometry.Area(c)) > tol * tol).ToList();
        if (overlaps.Count == 0)
            throw new ArgumentException("Hai tấm không chồng lên nhau — không có vùng để cắt mitre.");
        if (overlaps.Count > 1)
            throw new ArgumentException($"Hai tấm chồng nhau ở {overlaps.Count} vùng rời; mitre cần đúng một vùng chồng.");
        var region = overlaps[0];

        // Fewer than three kink points means a smooth or degenerate loop, which has no corners for
        // the line to join.
        var corners = PlateGeometry.SplitAtKinks(region).Select(s => s.PointAtStart).ToList();
        if (corners.Count < 3)
            throw new ArgumentException("Vùng chồng không có góc (biên cong trơn) — không xác định được đường mitre.");

        var center = PlateGeometry.Centroid(region);
        var da = InPlane(PlateGeometry.Centroid(la) - center, pl);
        var db = InPlane(PlateGeometry.Centroid(lb) - center, pl);
        // The square root of the area is a length scale, so both the 5% centre test and the 1e-6
        // overlap threshold scale with the region.
        double scale = Math.Sqrt(Math.Abs(PlateGeometry.Area(region)));
        if (da.Length < 0.05 * scale || db.Length < 0.05 * scale)
            throw new ArgumentException("Một tấm có tâm nằm ngay vùng chồng (hai tấm cắt chéo qua nhau) — không phải góc ghép mitre.");
        da.Unitize(); db.Unitize();
        // Hai góc của đường mitre là hai góc vùng chồng xa nhất theo trục chọn:
        // tổng hai hướng thân, Change dùng hiệu.
        var sum = da + db; var diff = da - db;
        // da and db are unit vectors, so a sum shorter than 0.1 means they point nearly opposite
        // each other.
        if (sum.Length < AmbiguousRatio)
            throw new ArgumentException("Hai tấm thẳng hàng, thân nằm hai phía đối nhau — không có góc để cắt mitre.");
        var axis = change ? diff : sum;
        // near is the corner farthest along the axis and far is the one farthest against it. Ties
        // go to the first corner in loop order.
        var near = corners.OrderByDescending(p => (p - center) * axis).First();
        var far = corners.OrderBy(p => (p - center) * axis).First();
        if (near.DistanceTo(far) <= tol)
            throw new ArgumentException("Hai góc đường mitre trùng nhau.");

        var bounds = a.GetBoundingBox(true); bounds.Union(b.GetBoundingBox(true));
        var dir = far - near; dir.Unitize();
        // The line is extended at both ends by the combined diagonal plus the segment length, so
        // it crosses both plates entirely.
        double half = bounds.Diagonal.Length + near.DistanceTo(far);
        Curve line = new LineCurve(near - dir * half, far + dir * half);

        // Pháp tuyến của đường mitre trong mặt phẳng tấm, để xác định phía giữ.
        var normal = Vector3d.CrossProduct(pl.Normal, dir);
        var warnings = new List<string>();
        // Both plates are cut with the same line and the same normal. Each one keeps the side its
        // own body direction points to.
        var pieces1 = KeepSide(a, line, near, normal, da, tol, "Breps1", warnings);
        var pieces2 = KeepSide(b, line, near, normal, db, tol, "Breps2", warnings);

        double overlap = OverlapArea(pieces1, pieces2, tol, warnings);
        // The threshold is relative to the region. Example: a region of area 100 only warns above
        // 0.0001.
        if (overlap > 1e-6 * scale * scale)
            warnings.Add(change
                ? $"Change: hai tấm vẫn chồng nhau {overlap:0.##} (tam giác còn lại của vùng chồng)."
                : $"Hai tấm sau khi cắt vẫn chồng nhau {overlap:0.##}.");

        // The result carries the short segment between the two corners, not the extended cutting
        // line.
        return new MitreResult(pieces1, pieces2, new LineCurve(near, far), overlap, warnings);
    }

    /// <summary>Hai tấm phải cùng mặt phẳng và phẳng — mặt cong dùng XTrimSurface.</summary>
    private static Plane CommonPlane(Brep a, Brep b, double tol)
    {
        if (!a.Faces.All(f => f.IsPlanar(tol)) || !b.Faces.All(f => f.IsPlanar(tol)))
            throw new ArgumentException("XTrimSrfOnSrf cần hai tấm PHẲNG; mặt cong hãy dùng XTrimSurface.");
        // The plane comes from the first face of a. The vertex check below then confirms that all
        // of b lies in it too.
        if (!a.Faces[0].TryGetPlane(out Plane plane, tol))
            throw new ArgumentException("Không lấy được mặt phẳng của Breps1.");
        double dev = a.Vertices.Concat(b.Vertices)
                      .Max(v => Math.Abs(plane.DistanceTo(v.Location)));
        // The plane allows 10*tol, looser than the per-face planarity test, so plates with small
        // offsets still pass.
        if (dev > 10 * tol)
            throw new ArgumentException($"Hai tấm không cùng mặt phẳng (lệch tới {dev:0.###}); tấm giao nhau trong không gian hãy dùng XTrimSurface.");
        return plane;
    }

    private static Curve OuterLoop(Brep brep, double tol, string label)
    {
        // Only naked edges form the boundary. The largest closed loop by absolute area is taken as
        // the outer edge.
        var loops = Curve.JoinCurves(brep.DuplicateNakedEdgeCurves(true, false), tol * 2) ?? Array.Empty<Curve>();
        return loops.Where(c => c.IsClosed).OrderByDescending(c => Math.Abs(PlateGeometry.Area(c))).FirstOrDefault()
               ?? throw new ArgumentException($"{label}: không lấy được biên ngoài kín.");
    }

    /// <summary>Hình chiếu của <paramref name="v"/> lên mặt phẳng (bỏ thành phần pháp).</summary>
    private static Vector3d InPlane(Vector3d v, Plane plane) => v - (v * plane.Normal) * plane.Normal;

    /// <summary>
    /// Cắt tấm theo đường và giữ các mảnh có tâm nằm cùng phía với hướng thân;
    /// không cắt được thì giữ nguyên tấm, không mảnh nào đúng phía thì giữ mảnh lớn nhất.
    /// </summary>
    private static List<Brep> KeepSide(Brep brep, Curve line, Point3d onLine, Vector3d normal,
        Vector3d body, double tol, string label, List<string> warnings)
    {
        var pieces = Verified(brep, brep.Split(new[] { line }, tol), tol);
        if (pieces.Count < 2)
        {
            warnings.Add($"{label}: đường mitre không cắt qua tấm; giữ nguyên.");
            return new List<Brep> { brep };
        }
        // side is 0 when the body direction runs along the line. Pieces are then not filtered by
        // side, and the largest one is kept.
        double side = Math.Sign(body * normal);
        var keep = pieces.Where(p => Math.Sign((AreaCentroid(p) - onLine) * normal) == side).ToList();
        if (side == 0 || keep.Count == 0) keep = new List<Brep> { pieces.OrderByDescending(PlateGeometry.Area).First() };
        return keep;
    }

    private static Point3d AreaCentroid(Brep brep)
    {
        using var m = AreaMassProperties.Compute(brep, true, true, false, false);
        // When the area computation fails, the bounding-box centre is used as an approximate side
        // test.
        return m?.Centroid ?? brep.GetBoundingBox(true).Center;
    }

    private static double OverlapArea(List<Brep> a, List<Brep> b, double tol, List<string> warnings)
    {
        double sum = 0; int skipped = 0;
        foreach (var pb in a)
        foreach (var ba in b)
        {
            Curve ca, cb;
            // A piece without a closed outer loop is counted and skipped instead of aborting. The
            // empty label appears only in the caught exception.
            try { ca = OuterLoop(pb, tol, ""); cb = OuterLoop(ba, tol, ""); }
            catch (ArgumentException) { skipped++; continue; }
            var o = Curve.CreateBooleanIntersection(ca, cb, tol);
            // Overlaps are summed over every pair of pieces, so a region shared by several pieces
            // is counted once for each pair.
            if (o != null) sum += o.Sum(c => Math.Abs(PlateGeometry.Area(c)));
        }
        if (skipped > 0)
            warnings.Add($"Không kiểm được chồng lấn sau cắt ở {skipped} cặp mảnh (mảnh không có biên ngoài kín).");
        return sum;
    }

    internal sealed record MitreResult(
        IReadOnlyList<Brep> A, IReadOnlyList<Brep> B,
        Curve Line, double Overlap, IReadOnlyList<string> Warnings);
}
