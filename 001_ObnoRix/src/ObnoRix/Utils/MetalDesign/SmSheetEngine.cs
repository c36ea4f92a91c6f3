/*
 * Turns Rhino geometry into a sheet-metal solid and fills a SmSheetInfo record describing it.
 * Create sorts the inputs into curves or Breps and sends them down one of two paths. Curves become
 * extruded plates or bent profiles, built through SmFlangeEngine.BaseFlange or the smooth-profile
 * builder. Surfaces and polysurfaces get their straight creases filleted and are then offset by
 * the thickness, while ready-made solids are measured rather than rebuilt. Validation failures
 * return early through SmFlangeEngine.Fail, and on success the thickness, inside radius and source
 * label are written into info and stamped onto the solid with WriteTo.
 */
namespace ObnoRix.Utils.MetalDesign;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

public static class SmSheetEngine
{
    /// <summary>Curve KÍN → tấm phẳng đùn bề dày (khung/ống hộp, Base Flange curve) · Curve MỞ → tấm đùn theo đường cong phẳng (tôn ống trơn) · Mặt/polysurface/khối → đắp bề dày thành tôn.</summary>
    public static SmBuildResult Create(IList<GeometryBase> geometry, double thickness, double radius,
        double kFactor, double depth, bool flip, int direction, double tol, out SmSheetInfo info)
    {
        // info is created before any check, so the out parameter is assigned even when the call
        // fails. The builders below never receive kFactor; it is only range-checked and recorded
        // here.
        info = new SmSheetInfo { KFactor = kFactor };
        var r = new SmBuildResult();
        var ci = CultureInfo.CurrentCulture;
        if (geometry is null || geometry.Count == 0) return SmFlangeEngine.Fail(r, "Chưa có hình (curve, mặt hoặc khối).");
        if (!(kFactor > 0 && kFactor < 1)) return SmFlangeEngine.Fail(r, "K-factor phải trong (0; 1).");
        var curves = new List<Curve>(); var breps = new List<Brep>();
        foreach (GeometryBase g in geometry)
            switch (g)
            {
                // An invalid curve or Brep does not match its case and falls through to the
                // default branch, so it is reported as an unsupported type. The first rejected
                // item aborts the whole call.
                case Curve c when c.IsValid: curves.Add(c); break;
                case Brep b when b.IsValid: breps.Add(b); break;
                // Extrusions and bare surfaces are converted to Breps so that FromBreps sees a
                // single geometry type.
                case Extrusion e: if (e.ToBrep(true) is Brep eb) breps.Add(eb); break;
                case Surface s: if (Brep.CreateFromSurface(s) is Brep sb) breps.Add(sb); break;
                case Mesh: return SmFlangeEngine.Fail(r, "Mesh không dùng làm tôn được — đổi sang NURBS/mặt trước (MeshToNURB / vẽ lại bằng mặt).");
                default: return SmFlangeEngine.Fail(r, $"Hình không hỗ trợ: {g.ObjectType}.");
            }
        // Mixing the two kinds is refused because one call builds exactly one part, either from
        // profiles or from faces.
        if (curves.Count > 0 && breps.Count > 0) return SmFlangeEngine.Fail(r, "Nối curve HOẶC mặt/khối, không trộn hai loại.");
        return curves.Count > 0
            ? FromCurves(curves, thickness, radius, depth, flip, direction, tol, info, r, ci)
            : FromBreps(breps, thickness, radius, flip, tol, info, r, ci);
    }

    static SmBuildResult FromCurves(List<Curve> curves, double thickness, double radius, double depth, bool flip,
        int direction, double tol, SmSheetInfo info, SmBuildResult r, CultureInfo ci)
    {
        if (!(thickness > tol)) return SmFlangeEngine.Fail(r, "Cần Thickness > 0 cho tấm dựng từ curve (hoặc nối Material có bề dày kho).");
        // The negated test also catches NaN, so a negative or NaN radius falls back to the
        // thickness. For example, t 1.5 gives R 1.5.
        if (!(radius >= 0)) radius = thickness;                                            // R mặc định = t
        SmBuildResult result;
        if (curves.All(c => c.IsClosed))
        {
            // Closed curves are sorted by enclosed area, and a null area counts as 0. The largest
            // loop becomes the outer boundary.
            var loops = curves.OrderByDescending(c => AreaMassProperties.Compute(c)?.Area ?? 0).ToList();
            var profile = loops[0];
            if (!profile.TryGetPlane(out Plane pl, 10 * tol)) return SmFlangeEngine.Fail(r, "Curve kín phải PHẲNG.");
            var inner = new List<Curve>();
            foreach (Curve extra in loops.Skip(1))                                         // các curve kín nhỏ hơn là lỗ trong biên lớn nhất
            {
                // Every smaller loop must lie inside the boundary on the boundary's plane, and
                // each accepted one is passed to BaseFlange as a hole.
                if (Curve.PlanarClosedCurveRelationship(extra, profile, pl, tol) != RegionContainment.AInsideB)
                    return SmFlangeEngine.Fail(r, "Có curve kín nằm NGOÀI biên lớn nhất — mỗi chi tiết một nhánh (Graft), các curve trong biên là lỗ.");
                inner.Add(extra);
            }
            result = SmFlangeEngine.BaseFlange(profile, inner, null, thickness, radius, depth, flip, direction, tol);
            info.Source = "Tab";
        }
        else if (curves.Count == 1)                                                        // một curve hở = profile đùn
        {
            var profile = curves[0];
            // A polyline profile goes to BaseFlange, which bends the corners by radius. A curved
            // profile goes to SmoothProfile, which overwrites radius with the inside radius it
            // measures from the arcs.
            result = profile.TryGetPolyline(out _)
                ? SmFlangeEngine.BaseFlange(profile, null, null, thickness, radius, depth, flip, direction, tol)
                : SmoothProfile(profile, thickness, depth, flip, direction, tol, out radius);
            info.Source = "Base Flange";
        }
        else return SmFlangeEngine.Fail(r, "Nhiều curve hở: mỗi profile một nhánh (Graft) — một chi tiết một profile.");
        // A failed build is returned as is, and info is written onto the solid only on success.
        if (!result.Ok) return result;
        info.Thickness = thickness; info.Radius = radius;
        info.WriteTo(result.Solid);
        return result;
    }

    /// <summary>Tôn ống tròn từ curve phẳng TRƠN: lệch profile một bề dày sang phía trong/ngoài rồi GHÉP hai biên + hai đầu thành tiết diện → đùn tiết diện theo Depth; bán kính mặc định tính từ chính cung của profile.</summary>
    static SmBuildResult SmoothProfile(Curve profile, double t, double depth, bool flip, int direction, double tol,
        out double radius)
    {
        radius = double.NaN;
        var r = new SmBuildResult();
        var ci = CultureInfo.CurrentCulture;
        if (!profile.TryGetPlane(out Plane pl, 10 * tol)) return SmFlangeEngine.Fail(r, "Profile phải PHẲNG.");
        // Turning the plane so its Z axis points into the world +Z half fixes which side counts as
        // outward, whatever orientation the curve's fitted plane came back with.
        if (pl.ZAxis * Vector3d.ZAxis < 0) pl.Flip();
        var segs = profile.DuplicateSegments();
        // Neighbouring segments must meet tangentially to within 1e-3 rad. A profile that mixes
        // arcs with sharp corners is therefore rejected.
        for (int i = 1; i < segs.Length; i++)
            if (Vector3d.VectorAngle(segs[i - 1].TangentAtEnd, segs[i].TangentAtStart) > 1e-3)
                return SmFlangeEngine.Fail(r, "Profile vừa có cung vừa có góc nhọn — vẽ toàn polyline (góc tự bo theo Radius) hoặc bo hết các góc.");
        if (!(depth > tol)) return SmFlangeEngine.Fail(r, "Depth phải > 0 với profile hở.");
        var start = profile.TangentAtStart;
        var outward = Vector3d.CrossProduct(pl.ZAxis, start); outward.Unitize();
        Curve offset = null;
        // Both offset signs are tried, and the first single-curve result on the wanted side is
        // kept. With flip false that is the side of outward, which is Z crossed with the start
        // tangent; flip true takes the opposite side.
        foreach (double d in new[] { t, -t })
        {
            var o = profile.Offset(pl, d, 0.1 * tol, CurveOffsetCornerStyle.Round);
            if (o is null || o.Length != 1 || (o[0].PointAtStart - profile.PointAtStart) * outward > 0 == flip) continue;
            offset = o[0];
            break;
        }
        if (offset is null) return SmFlangeEngine.Fail(r, "Không lệch được profile một bề dày (cung nhỏ hơn t ở phía trong?).");
        // The section is closed in order: profile, an end cap to the offset's end, the reversed
        // offset, then a cap back to the profile's start. This gives one continuous loop for
        // JoinCurves.
        var loop = new List<Curve> { profile, new LineCurve(profile.PointAtEnd, offset.PointAtEnd) };
        var backEdge = offset.DuplicateCurve(); backEdge.Reverse();
        loop.Add(backEdge);
        loop.Add(new LineCurve(offset.PointAtStart, profile.PointAtStart));
        var closed = Curve.JoinCurves(loop, 10 * tol);
        if (closed.Length != 1 || !closed[0].IsClosed) return SmFlangeEngine.Fail(r, "Không khép được tiết diện tấm.");
        // The closed section is extruded by passing depth in BaseFlange's thickness slot, with
        // zero radius and zero depth.
        var pipe = SmFlangeEngine.BaseFlange(closed[0], null, pl, depth, 0, 0, false, direction, tol).Solid;
        if (pipe is null) return SmFlangeEngine.Fail(r, "Không đùn được tiết diện.");
        // Only arc segments are inspected, and the smallest inside radius among them is kept.
        double minInside = double.MaxValue;                                                // R trong: bán kính cung trừ t nếu tâm nằm phía TRONG
        foreach (Curve s in segs)
            if (s.TryGetArc(out Arc a, tol))
            {
                var mid = s.PointAt(s.Domain.Mid);
                var toCenter = a.Center - mid;
                var outwardAt = Vector3d.CrossProduct(pl.ZAxis, s.TangentAt(s.Domain.Mid));
                // When the arc centre lies on the side the thickness was added to, the profile is
                // the outer face, so the inside radius is R − t. For example, R 10 and t 2 give 8;
                // otherwise the arc radius itself is the inside radius.
                bool centerIn = toCenter * outwardAt > 0 == !flip;
                minInside = Math.Min(minInside, centerIn ? a.Radius - t : a.Radius);
            }
        // With no arcs the radius is 0, and a negative value is clamped to 0 for reporting. The
        // next line still fails when an arc is tighter than t by more than tol.
        radius = minInside == double.MaxValue ? 0 : Math.Max(minInside, 0);
        if (minInside < -tol) return SmFlangeEngine.Fail(r, "Có cung bán kính nhỏ hơn bề dày ở phía trong.");
        r.Solid = pipe;
        r.Report = $"Base Flange (profile trơn): t {t:0.###}, bán kính trong nhỏ nhất {radius:0.###}.";
        return r;
    }

    static SmBuildResult FromBreps(List<Brep> breps, double thickness, double radius, bool flip, double tol,
        SmSheetInfo info, SmBuildResult r, CultureInfo ci)
    {
        Brep brep;
        // A single Brep is duplicated rather than joined, so a closed solid stays intact and the
        // caller's object is not modified.
        if (breps.Count == 1) brep = breps[0].DuplicateBrep();                             // có thể là khối: không nối lại
        else
        {
            var joined = Brep.JoinBreps(breps, 10 * tol);
            if (joined is null || joined.Length != 1)
                return SmFlangeEngine.Fail(r, "Các mặt không nối thành MỘT polysurface — mỗi chi tiết một nhánh (Graft).");
            brep = joined[0];
        }
        if (brep.IsSolid)                                                                  // KHỐI: đo bề dày và nếp gập có sẵn rồi renvabex vào thông tin tôn
        {
            double solidT = SmCornerEngine.MeasureThickness(brep, tol);
            if (!(solidT > tol)) return SmFlangeEngine.Fail(r, "Không đo được bề dày của khối.");
            var box = brep.GetBoundingBox(true);
            // smallest holds the largest of the three bounding-box extents, and the 1/5 rule below
            // uses it.
            double smallest = Math.Max(box.Max.X - box.Min.X, Math.Max(box.Max.Y - box.Min.Y, box.Max.Z - box.Min.Z));
            // A given thickness must match the measured one within max(0.1% of t, 10·tol). For
            // example, t 2 and tol 0.001 allow a difference of 0.01.
            if (thickness > tol && Math.Abs(thickness - solidT) > Math.Max(0.001 * thickness, 10 * tol))
                return SmFlangeEngine.Fail(r, $"Khối dày {solidT:0.###} ≠ Thickness {thickness:0.###} — nếu là khối đặc (không phải tôn) thì dùng SM Convert to Sheet Metal (chọn mặt bỏ).");
            // For example, a body 100 long that measures 25 thick exceeds 100/5 = 20 and is
            // rejected as a block rather than a sheet.
            if (solidT > smallest / 5)                                                     // tôn: bề dày không quá 1/5 kích thước lớn nhất của khối
                return SmFlangeEngine.Fail(r, $"Khối dày {solidT:0.###} so với kích thước {smallest:0.###} không phải tấm tôn — dùng SM Convert to Sheet Metal để biến khối đặc thành vỏ tôn.");
            var bends = SmBendCore.FindBends(brep, solidT, tol);
            // A non-negative radius wins. Otherwise the most frequent bend radius, rounded to 3
            // decimals, is used, and with no bends the measured thickness is used.
            double useRadius = radius >= 0 ? radius
                : bends.Count > 0 ? bends.GroupBy(b => Math.Round(b.Radius, 3)).OrderByDescending(g => g.Count()).First().Key : solidT;
            // An inward-facing solid is flipped so the stored body has outward normals.
            if (brep.SolidOrientation == BrepSolidOrientation.Inward) brep.Flip();
            info.Thickness = solidT; info.Radius = useRadius; info.Source = "Solid";
            info.WriteTo(brep);
            r.Solid = brep;
            r.Report = $"Khối tôn có sẵn: đo bề dày {solidT:0.###}, {bends.Count} chỗ gập có bán kính{(bends.Count > 0 ? $" (R trong {string.Join(", ", bends.Select(b => b.Radius.ToString("0.###", ci)).Distinct())})" : "")}; bán kính mặc định {useRadius:0.###}.";
            return r;
        }
        if (!(thickness > tol)) return SmFlangeEngine.Fail(r, "Mặt/polysurface cần Thickness > 0 (hoặc nối Material có bề dày kho).");
        // Only planar or cylindrical faces are accepted, since the offset and fillet steps below
        // expect single-curvature faces.
        foreach (var face in brep.Faces)                                                   // Offset + Fillet chỉ bền với mặt kiểu TÔN (phẳng hoặc trụ)
            if (!face.IsPlanar(10 * tol) && !face.TryGetCylinder(out _, 10 * tol))
                return SmFlangeEngine.Fail(r, $"Mặt #{face.FaceIndex} không phẳng, không trụ — mặt cong kép không phải tôn gập (dùng Flatten Surface).");
        double innerR = radius >= 0 ? radius : thickness;                                  // R đo về phía TRONG
        var flipped = flip;
        int auto = 0;
        // Creases are filleted only when the inside radius exceeds tol; a zero radius leaves sharp
        // creases for the offset.
        if (innerR > tol)
        {
            var edgeIdx = new List<int>(); var edgeRad = new List<double>();
            foreach (var edge in brep.Edges)
                if (edge.Valence == EdgeAdjacency.Interior && edge.IsLinear(tol))
                {
                    var af = edge.AdjacentFaces();
                    if (af.Length == 2 && brep.Faces[af[0]].IsPlanar(tol) && brep.Faces[af[1]].IsPlanar(tol))
                    {
                        var cc = edge.ConcavityAt(edge.Domain.Mid, tol);
                        if (cc is Concavity.Convex or Concavity.Concave)
                        {
                            // Both ends of a crease must touch a naked edge. A crease that meets
                            // another crease at a corner, as in a tray, cannot be filleted alone.
                            if (!edge.StartVertex.EdgeIndices().Any(i => brep.Edges[i].Valence == EdgeAdjacency.Naked) ||
                                !edge.EndVertex.EdgeIndices().Any(i => brep.Edges[i].Valence == EdgeAdjacency.Naked))
                                return SmFlangeEngine.Fail(r, $"Nếp gãy tại {edge.PointAt(edge.Domain.Mid)} gặp nếp khác ở góc (khay/hộp vẽ bằng mặt): tách mặt ở góc (để hở khe) hoặc dựng khối rồi dùng SM Convert to Sheet Metal (tự xẻ góc + relief).");
                            // If the face lies on the inside of the bend, the surface fillet is
                            // the inside radius. Otherwise the thickness grows inward and the
                            // surface carries the outer radius. For example, innerR 2 and t 1.5
                            // give 3.5.
                            bool into = (cc == Concavity.Concave) ^ flipped;
                            edgeIdx.Add(edge.EdgeIndex);
                            edgeRad.Add(into ? innerR : innerR + thickness);
                            var pm = edge.PointAt(edge.Domain.Mid);
                            // The bend angle is the angle between the two face normals at the
                            // crease midpoint, converted to degrees.
                            r.Bends.Add(new SmBuiltBend
                            {
                                AngleDeg = Vector3d.VectorAngle(Normal(brep.Faces[af[0]], pm), Normal(brep.Faces[af[1]], pm)) * 180 / Math.PI,
                                InsideRadius = innerR, Axis = new Line(edge.PointAtStart, edge.PointAtEnd), Note = "nếp gãy"
                            });
                        }
                    }
                }
            if (edgeIdx.Count > 0)
            {
                // All qualifying creases are filleted in one call with a constant radius from end
                // to end, and the result must be a single Brep.
                var filleted = Brep.CreateFilletEdges(brep, edgeIdx, edgeRad, edgeRad,
                    BlendType.Fillet, RailType.DistanceFromEdge, tol);
                if (filleted is null || filleted.Length != 1)
                    return SmFlangeEngine.Fail(r, "Không bo được nếp gãy trên mặt (bán kính lớn hơn cạnh kề?).");
                brep = filleted[0];
                auto = edgeIdx.Count;
            }
        }
        // The thickness goes along the face normal when flip is set and against it otherwise,
        // which matches the wording of the report.
        double dist = flipped ? thickness : -thickness;
        // A solid offset is requested, and anything other than one closed result is treated as a
        // failure.
        var offset = Brep.CreateOffsetBrep(brep, dist, true, false, false, tol, out _, out _);
        if (offset is null || offset.Length != 1 || !offset[0].IsSolid)
            return SmFlangeEngine.Fail(r, "Không đắp được bề dày lên mặt (Rhino Offset hỏng — mặt tự cắt hoặc bán kính cung < t ở phía trong?).");
        var body = offset[0];
        if (body.SolidOrientation == BrepSolidOrientation.Inward) body.Flip();
        info.Thickness = thickness;                                                        // mặt có cung sẵn: R đo trên solid cuối
        // After auto-filleting, or when there are no cylindrical faces, the requested innerR is
        // recorded. Faces that already carried arcs get their radius measured on the finished
        // solid.
        info.Radius = auto > 0 || !brep.Faces.Any(f => f.TryGetCylinder(out _, 10 * tol)) ? innerR : MeasuredRadius(body, thickness, innerR, tol);
        info.Source = "Surface";
        info.WriteTo(body);
        r.Solid = body;
        r.Report = $"Mặt → tôn: đắp bề dày {thickness:0.###} về phía {(flip ? "THEO" : "NGƯỢC")} pháp tuyến mặt; {auto} nếp gãy thành chỗ gập R trong {innerR:0.###}.";
        return r;
    }

    /// <summary>
    /// Projects p onto the face to get u,v and returns the unit normal there. It feeds the
    /// bend-angle calculation above.
    /// </summary>
    static Vector3d Normal(BrepFace f, Point3d p)
    {
        f.ClosestPoint(p, out double u, out double v);
        var n = f.NormalAt(u, v); n.Unitize();
        return n;
    }

    /// <summary>R THẬT của tôn gập: đo trên SOLID cuối, nhóm các cung theo Round(R,3) lấy R nhiều cung nhất; không đo được cung nào thì dùng fallback.</summary>
    static double MeasuredRadius(Brep body, double t, double fallback, double tol)
    {
        // For example, bend radii 2.0004, 2.0001 and 3 round to 2.000, 2.000 and 3.000, so 2 is
        // returned.
        var bends = SmBendCore.FindBends(body, t, tol);
        return bends.Count == 0 ? fallback : bends.GroupBy(b => Math.Round(b.Radius, 3)).OrderByDescending(g => g.Count()).First().Key;
    }
}
