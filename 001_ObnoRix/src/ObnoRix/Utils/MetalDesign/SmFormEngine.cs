/*
 * Builds real formed features on a closed sheet-metal solid: forming tools (dimple, rib, extruded
 * hole, lance tab, bridge lance), a triangular gusset across a bend, and welded corners that fill
 * narrow gaps. For most forming tools, Form places a local frame at each point with Place, builds
 * a closed forming solid from revolved or extruded section faces (Hat, Revolve, Extrude, Join),
 * checks its footprint with Fits, punches the footprint out with Prism, and unions the formed
 * solid back in. The lance tab instead cuts a U slot and folds the tongue. Gusset and WeldCorner
 * work on the measured thickness and on bends or facing faces found in the part. Each public
 * method works on a duplicate of the input and returns an SmBuildResult carrying the message of
 * the first failed step.
 */
using Grasshopper.Kernel.Geometry;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObnoRix.Utils.MetalDesign;

/// <summary>
/// Forming tool, Flat gusset và Welded corner: tạo hình THẬT trên khối tôn.
/// </summary>
public static class SmFormEngine
{
    /// <summary>
    /// Placement context for one location: the local frame, the thickness measured there, and the
    /// planar face the point was found on. In local coordinates the sheet always occupies z from -T
    /// to 0, whether or not the feature is flipped.
    /// </summary>
    private sealed class Site
    {
        public Plane Frame;          // O = điểm đặt trên mặt tôn; Z = hướng tạo hình
        public double T;             // bề dày
        public BrepFace Face;        // mặt phẳng chứa điểm đặt
        /// <summary>
        /// Maps local coordinates to a world point, so W(0,0,0) is the frame origin and z runs
        /// along the forming direction.
        /// </summary>
        public Point3d W(double x, double y, double z) =>
            Frame.Origin + Frame.XAxis * x + Frame.YAxis * y + Frame.ZAxis * z;
    }

    // Điểm đặt → mặt phẳng → mặt ngoài + bề dày (ray cắt khối ngược hướng ra ngoài).
    private static Site Place(Brep part, Point3d p, Vector3d along, bool flip, double tol, out string error)
    {
        error = "";
        // Every planar face is tried, and the one whose closest point to p is interior and nearest
        // wins. A point that projects onto a face boundary or into a hole is not counted for that
        // face.
        BrepFace onFace = null;
        var best = double.MaxValue;
        var onFacePt = Point3d.Unset;
        foreach (var f in part.Faces)
            if (f.IsPlanar(tol) && f.ClosestPoint(p, out var u, out var v)
                    && f.IsPointOnFace(u, v) == PointFaceRelation.Interior)
            {
                var cp = f.PointAt(u, v);
                if (cp.DistanceTo(p) < best) { best = cp.DistanceTo(p); onFace = f; onFacePt = cp; }
            }
        if (onFace is null) { error = "Điểm đặt không nằm trên mặt tấm phẳng nào."; return null; }

        // SmFlangeEngine.Outward gives the normal pointing out of the solid at the chosen point.
        var outward = SmFlangeEngine.Outward(part, onFace, onFacePt);
        var dia = part.GetBoundingBox(true).Diagonal;
        // The ray starts 10·tol inside the face so it does not hit the face itself. It then runs
        // inward by the bounding-box diagonal, which is long enough to cross the whole solid.
        var ray = new LineCurve(onFacePt - outward * (10 * tol), onFacePt - outward * dia.Length);
        if (!Intersection.CurveBrep(ray, part, tol, out _, out var hits) || hits == null)
        { error = "Không đo được bề dày tại điểm đặt."; return null; }
        // Thickness is the nearest hit farther than 20·tol. With no such hit, DefaultIfEmpty gives
        // NaN, and the check below rejects it because NaN > tol is false. Example: hits at 2.0 and
        // 40.0 give T = 2.0.
        var targetT = hits.Select(pt => pt.DistanceTo(onFacePt)).Where(x => x > 20 * tol)
            .DefaultIfEmpty(double.NaN).Min();
        if (!(targetT > tol)) { error = "Không đo được bề dày tại điểm đặt."; return null; }

        // A missing or zero along direction falls back to world X. It is then projected into the
        // face plane by removing its component on the outward normal.
        var useAlong = along.IsValid && along.Length > 0 ? along : Vector3d.XAxis;
        useAlong -= outward * (useAlong * outward);
        // If along is parallel to the normal, for example Z on a horizontal face, the projection
        // vanishes. World Y, projected the same way, is used instead.
        if (useAlong.Length < 1e-9) useAlong = Vector3d.YAxis - outward * (Vector3d.YAxis * outward);
        useAlong.Unitize();
        // With flip, the origin moves to the opposite face and Z becomes -outward, so the feature
        // is formed from the back side. The frame's Y is Z×X, which makes the plane normal equal
        // to outward, or to -outward when flipped.
        var origin = flip ? onFacePt - outward * targetT : onFacePt;
        return new Site
        {
            Frame = new Plane(origin, useAlong, Vector3d.CrossProduct(flip ? -outward : outward, useAlong)),
            T = targetT, Face = onFace
        };
    }

    // Chân đế phải nằm gọn trên MẶT PHẲNG tôn và cách biên mặt ít nhất t.
    private static string Fits(Site s, Curve footprint, double tol)
    {
        // Returns null when the footprint fits, otherwise a user message.
        var t = s.T;
        // Every loop of the face, outer and inner, is taken as a boundary that the footprint has
        // to keep clear of.
        var others = s.Face.Loops.Select(l => l.To3dCurve()).Where(c => c != null).Cast<Curve>().ToList();
        var top = footprint.DuplicateCurve();
        // A Z that differs from the face's outward normal by more than one radian is the flipped
        // case. The origin then sits on the far face, so the footprint is shifted back by T onto
        // the supporting face before testing.
        if (Vector3d.VectorAngle(s.Frame.ZAxis, SmFlangeEngine.Outward(s.Face.Brep, s.Face, s.Frame.Origin)) > 1)
            top.Translate(-s.Frame.ZAxis * s.T);   // đặt chìm: hình chiếu phải nằm trên mặt đỡ
        // The footprint is sampled at 65 parameter values, 0 through 1 inclusive, and the test is
        // made at these points only.
        for (var i = 0; i <= 64; i++)
        {
            var pt = top.PointAt(top.Domain.ParameterAt(i / 64.0));
            // Each sample must project onto the face interior and lie within 10·tol of the face.
            if (!s.Face.ClosestPoint(pt, out var u, out var v)
                    || s.Face.IsPointOnFace(u, v) != PointFaceRelation.Interior
                    || s.Face.PointAt(u, v).DistanceTo(pt) > 10 * tol)
                return "Vùng tạo hình vượt ra ngoài mặt tấm (sát mép, lỗ hoặc chỗ gập) — dời điểm đặt hoặc giảm kích thước.";
            // Each sample must also stay at least t - tol from every loop. Example: with t = 1.5,
            // a sample 1.2 from a hole edge is rejected.
            foreach (var lp in others)
                if (lp.ClosestPoint(pt, out var lt) && lp.PointAt(lt).DistanceTo(pt) < t - tol)
                    return $"Vùng tạo hình cách biên mặt tấm < t = {t:0.###} — dời điểm đặt.";
        }
        return null;
    }

    /// <summary>
    /// Makes a cutter prism from a closed region in the frame plane, spanning the full sheet
    /// thickness with a small overshoot at both faces.
    /// </summary>
    private static Brep Prism(Site s, Curve region, double tol)
    {
        // The overshoot is the larger of 10·tol and 5% of T. Example: T = 2 and tol = 0.001 give
        // max(0.01, 0.1) = 0.1.
        var over = Math.Max(10 * tol, 0.05 * s.T);   // chừa một chút mỗi mặt cho boolean "sạch"
        var lifted = region.DuplicateCurve();
        // The region is lifted to z = +over. The extrusion below runs T + 2·over along -Z, so the
        // prism spans z from +over to -(T + over) and fully encloses the sheet band from 0 to -T.
        lifted.Translate(s.Frame.ZAxis * over);
        var planar = Brep.CreatePlanarBreps(lifted, tol);
        // The region has to yield exactly one planar face, otherwise there is no cutter.
        if (planar == null || planar.Length != 1) return null;
        var f = planar[0].Faces[0];
        // The path starts at the face's parameter midpoint; only its direction and length shape
        // the extrusion.
        var c = f.PointAt(f.Domain(0).Mid, f.Domain(1).Mid);
        var prism = f.CreateExtrusion(
            new LineCurve(c, c - s.Frame.ZAxis * (s.T + 2 * over)), true);
        if (prism == null || !prism.IsSolid) return null;
        // The prism is flipped when needed so that it is outward-facing before it is used in
        // booleans.
        if (prism.SolidOrientation == BrepSolidOrientation.Inward) prism.Flip();
        return prism;
    }

    // Ghép các mặt của khối forming: JoinBreps → chưa kín thì CapPlanarHoles → vẫn hở thì bỏ.
    private static Brep Join(List<Brep> faces, double tol)
    {
        // The faces are joined with a looser 10·tol and must join into a single piece.
        var joined = Brep.JoinBreps(faces, 10 * tol);
        if (joined == null || joined.Length != 1) return null;
        var b = joined[0];
        // CapPlanarHoles may return null; the uncapped brep is kept in that case, and the solid
        // check that follows then rejects it.
        if (!b.IsSolid) b = b.CapPlanarHoles(10 * tol) ?? b;
        if (!b.IsSolid) return null;
        // Coplanar faces are merged to reduce the face count before orienting the solid outward.
        b.MergeCoplanarFaces(tol);
        if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
        return b;
    }

    /// <summary>
    /// Revolves each segment of a closed section about the axis by angle and adds one surface brep
    /// per segment to faces. It returns false as soon as one revolve fails.
    /// </summary>
    private static bool Revolve(Curve section, Line axis, double angle, List<Brep> faces, double tol)
    {
        foreach (var seg in section.DuplicateSegments())
        {
            // Segments lying on the axis, with start, end and midpoint all within tol, are
            // skipped, because revolving them produces no area.
            if (axis.DistanceTo(seg.PointAtStart, false) < tol
                    && axis.DistanceTo(seg.PointAtEnd, false) < tol
                    && axis.DistanceTo(seg.PointAt(seg.Domain.Mid), false) < tol)
                continue;
            var rev = RevSurface.Create(seg, axis, 0, angle);
            if (rev == null) return false;
            var b = Brep.CreateFromRevSurface(rev, false, false);
            if (b == null) return false;
            faces.Add(b);
        }
        return true;
    }

    /// <summary>
    /// Extrudes each segment by v into a surface brep and adds it to faces, skipping segments the
    /// skip predicate selects. It returns false on the first failure.
    /// </summary>
    private static bool Extrude(Curve section, Vector3d v, List<Brep> faces, Func<Curve, bool> skip = null)
    {
        foreach (var seg in section.DuplicateSegments())
        {
            if (skip != null && skip(seg)) continue;
            var s = Surface.CreateExtrusion(seg, v);
            if (s == null) return false;
            faces.Add(Brep.CreateFromSurface(s));
        }
        return true;
    }

    // Nửa tiết diện mũ: nền phẳng → vách nghiêng theo draft → đỉnh; mọi góc bo cùng Radius.
    private static SmFlangeEngine.SmSection Hat(Site s, Plane sectionPlane, double baseHalf, double height,
        double draftDeg, double r, double far, double tol, out string error)
    {
        var inv = CultureInfo.CurrentCulture;
        // Section plane X is the radial direction and Y is the forming height.
        var a = draftDeg * Math.PI / 180;
        // Example: baseHalf 10, height 4 and draft 20° give tan ≈ 0.364, so topHalf ≈ 8.54.
        var topHalf = baseHalf - height * Math.Tan(a);
        // The outline runs from the outer flat edge at far, in to the wall foot, up the drafted
        // wall, across the top, and ends on the axis at x = 0.
        var pts = new List<Point3d>
        {
            sectionPlane.PointAt(far, 0), sectionPlane.PointAt(baseHalf, 0),
            sectionPlane.PointAt(topHalf, height), sectionPlane.PointAt(0, height)
        };
        // Each corner between the flat and the wall turns by 90° - draft. A bend of radius R
        // through angle θ uses R·tan(θ/2) of each adjoining leg, and tq is that tan factor.
        var tq = Math.Tan((Math.PI / 2 - a) / 2);
        var axial = height / Math.Cos(a);
        // The wall has to hold the inner bend (r·tq) and the outer bend ((r+T)·tq). Example: r =
        // 1, T = 1 and draft 0 give tq = 1 and minAxial = 3, so a height of 2.5 fails.
        var minAxial = (2 * r + s.T) * tq;
        if (axial < minAxial + tol)
        {
            error = string.Format(inv, "Height {0:0.###} quá thấp cho Radius {1:0.###} và bề dày {2:0.###}: vách nghiêng dài {3:0.###}"
                + " < phần bo hai đầu {4:0.###} — tăng Height hoặc giảm Radius.",
                height, r, s.T, axial, minAxial);
            return null;
        }
        // The top half width must hold the tangent length of the outer radius r + T.
        if (topHalf < (r + s.T) * tq + tol)
        {
            error = string.Format(inv, "Đỉnh quá hẹp: nửa bề rộng đỉnh {0:0.###} < phần bo {1:0.###}"
                + " — tăng Diameter/Width hoặc giảm Height/Angle/Radius.", topHalf, (r + s.T) * tq);
            return null;
        }
        // ThickSection turns the four points into the thick section with corner radius r; its
        // Closed curve is what the callers revolve or extrude.
        return SmFlangeEngine.ThickSection(pts, sectionPlane, s.T, r, flipSide: false, 0.5, tol, out error);
    }

    /// <summary>Forming tool: dimple, rib, extruded hole, lance tab hoặc bridge lance tại mỗi
    /// điểm đặt. size = Diameter/Width, length = khoảng cách hai tâm đầu rib / bề rộng lưỡi,
    /// angle = draft / góc gập / dốc, flip = đặt chìm, gap = bề rộng khe xẻ.
    /// out: dấu tâm, đường đánh dấu và đường cắt trên phôi.</summary>
    public static SmBuildResult Form(Brep part, IList<Point3d> locations, Vector3d along, SmFormType type,
        double size, double length, double height, double angleDeg, double radius, bool flip,
        double gap, double tol, out SmFormMarks marks)
    {
        var tolB = tol;
        marks = new SmFormMarks();
        var report = new SmBuildResult();
        var inv = CultureInfo.CurrentCulture;
        if (part == null || !part.IsValid || !part.IsSolid)
            return SmFlangeEngine.Fail(report, "Cần KHỐI tôn kín.");
        if (locations == null || locations.Count == 0)
            return SmFlangeEngine.Fail(report, "Chưa có điểm đặt.");
        // Height may be zero only for LanceTab. The negated comparisons also reject NaN values.
        if (!(size > tolB) || (!(height > tolB) && type != SmFormType.LanceTab))
            return SmFlangeEngine.Fail(report, "Size và Height phải > 0.");
        if (type == SmFormType.LanceTab || type == SmFormType.BridgeLance)
        { if (!(gap > tolB)) return SmFlangeEngine.Fail(report, "Gap (bề rộng khe xẻ) phải > 0."); }
        if (!(radius >= 0))
            return SmFlangeEngine.Fail(report, "Radius phải ≥ 0.");

        // The work is done on a copy. Each location replaces brepTmp, so later locations are
        // placed on the solid already formed by earlier ones.
        var brepTmp = part.DuplicateBrep();
        var notes = new List<string>();
        // Holds sheet-thickness boxes added by the bridge lance. They are unioned together with
        // that location's result and then cleared.
        var solids = new List<Brep>();
        foreach (var p0 in locations)
        {
            // A failure at any location aborts the whole call; no partial result is returned.
            var s = Place(brepTmp, p0, along, flip, tol, out var err);
            if (s == null) return SmFlangeEngine.Fail(report, err);
            var t = s.T;
            var faces = new List<Brep>();
            Curve footprint = null;
            string note = null;
            switch (type)
            {
                case SmFormType.Dimple:
                {
                    if (!(angleDeg >= 0 && angleDeg < 80))
                        return SmFlangeEngine.Fail(report, "Angle (draft) phải trong [0°; 80°).");
                    // The flat ring around the feature reaches this radius. Example: size 20,
                    // radius 2 and t 1 give far = 14.
                    var far = size / 2 + radius + 2 * t;
                    // The section plane is spanned by the frame's X (radial) and Z (height), so
                    // revolving it about the frame Z gives the dimple.
                    var frame = new Plane(s.Frame.Origin, s.Frame.XAxis, s.Frame.ZAxis);
                    var sec = Hat(s, frame, size / 2, height, angleDeg, radius, far, tol, out err);
                    if (sec == null) return SmFlangeEngine.Fail(report, err);
                    if (!Revolve(sec.Closed, new Line(s.Frame.Origin, s.Frame.Origin + s.Frame.ZAxis),
                            2 * Math.PI, faces, tol))
                        return SmFlangeEngine.Fail(report, "Không xoay được tiết diện dimple.");
                    // The footprint disk of radius far is punched from the sheet and replaced by
                    // the revolved solid; the mark shows the nominal diameter.
                    footprint = new ArcCurve(new Circle(s.Frame, far));
                    marks.Marks.Add(new ArcCurve(new Circle(s.Frame, size / 2)));
                    note = string.Format(inv, "Dimple Ø{0:0.###} cao {1:0.###} draft {2:0.#}°", size, height, angleDeg);
                    break;
                }
                case SmFormType.Rib:
                {
                    if (!(length > tol))
                        return SmFlangeEngine.Fail(report, "Rib cần Length > 0 (khoảng cách hai tâm đầu).");
                    if (!(angleDeg >= 0 && angleDeg < 80))
                        return SmFlangeEngine.Fail(report, "Angle (draft) phải trong [0°; 80°).");
                    var far = size / 2 + radius + 2 * t;
                    // The first end centre lies at x = -length/2. Both half sections are built
                    // across the rib, in the planes spanned by ±Y and Z, with one half mirrored.
                    var origin0 = s.W(-length / 2, 0, 0);
                    var frame = new Plane(origin0, s.Frame.YAxis, s.Frame.ZAxis);
                    var mirror = new Plane(origin0, -s.Frame.YAxis, s.Frame.ZAxis);
                    var sec = Hat(s, frame, size / 2, height, angleDeg, radius, far, tol, out err);
                    var secMirror = Hat(s, mirror, size / 2, height, angleDeg, radius, far, tol, out err);
                    if (sec == null || secMirror == null) return SmFlangeEngine.Fail(report, err);
                    var axisLine0 = new Line(origin0, origin0 + s.Frame.ZAxis);
                    var trans = s.Frame.XAxis * length;
                    // Both halves are swept by length along X. Segments lying on the end axis are
                    // skipped, since their sweep would only be the face the two halves share.
                    if (!Extrude(sec.Closed, trans, faces,
                            cc => axisLine0.DistanceTo(cc.PointAtStart, false) < tol && axisLine0.DistanceTo(cc.PointAtEnd, false) < tol)
                        || !Extrude(secMirror.Closed, trans, faces,
                            cc => axisLine0.DistanceTo(cc.PointAtStart, false) < tol && axisLine0.DistanceTo(cc.PointAtEnd, false) < tol))
                        return SmFlangeEngine.Fail(report, "Không đùn được thân gân.");
                    // A half turn about +Z at the first end sweeps from +Y through -X to -Y, which
                    // closes the -X end.
                    if (!Revolve(sec.Closed, new Line(origin0, origin0 + s.Frame.ZAxis), Math.PI, faces, tol))
                        return SmFlangeEngine.Fail(report, "Không xoay được đầu gân.");
                    // The far cap uses the section moved to the other end and turned about -Z,
                    // which sweeps from +Y through +X and closes the +X end.
                    var tail = sec.Closed.DuplicateCurve();
                    tail.Translate(trans);
                    var c2 = origin0 + trans;
                    if (!Revolve(tail, new Line(c2, c2 - s.Frame.ZAxis), Math.PI, faces, tol))
                        return SmFlangeEngine.Fail(report, "Không xoay được đầu gân.");
                    // The cut footprint uses semicircles of radius far, and the mark uses the
                    // nominal half width.
                    footprint = Stadium(s, length, far);
                    marks.Marks.Add(Stadium(s, length, size / 2));
                    // Overall rib length is the centre distance plus one full width.
                    note = string.Format(inv, "Rib {0:0.###} × {1:0.###} cao {2:0.###}", length + size, size, height);
                    break;
                }
                case SmFormType.ExtrudedHole:
                {
                    var hr = size / 2;
                    // The collar must be taller than the bend radius plus half the thickness so
                    // that it keeps a straight part.
                    if (!(height > radius + t / 2))
                        return SmFlangeEngine.Fail(report, "Extruded hole: Height phải > Radius + t/2 (cổ phải có đoạn thẳng).");
                    // The section is the flat from far in to the collar's outer radius hr + t,
                    // then up to height, so the collar's inside diameter equals size.
                    var far = hr + t + radius + 2 * t;
                    var frame = new Plane(s.Frame.Origin, s.Frame.XAxis, s.Frame.ZAxis);
                    var pts = new List<Point3d>
                    {
                        frame.PointAt(far, 0), frame.PointAt(hr + t, 0), frame.PointAt(hr + t, height)
                    };
                    var sec = SmFlangeEngine.ThickSection(pts, frame, t, radius, flipSide: false, 0.5, tol, out err);
                    if (sec == null) return SmFlangeEngine.Fail(report, err);
                    if (!Revolve(sec.Closed, new Line(s.Frame.Origin, s.Frame.Origin + s.Frame.ZAxis),
                            2 * Math.PI, faces, tol))
                        return SmFlangeEngine.Fail(report, "Không xoay được tiết diện cổ lỗ.");
                    footprint = new ArcCurve(new Circle(s.Frame, far));
                    // Lỗ mồi trên phôi: diện tích vành còn lại phải bằng diện tích mặt giữa của cổ.
                    var midA = MidArea(sec, s.Frame.Origin, s.Frame.ZAxis);
                    // The pilot hole radius is chosen so the ring from rhole to far has exactly
                    // the collar's mid-surface area: π(far² - rhole²) = midA. Example: far = 10
                    // and midA = 200 give rhole² ≈ 36.34 and rhole ≈ 6.03.
                    var rhole2 = far * far - midA / Math.PI;
                    if (!(rhole2 > tol * tol))
                    {
                        // The message reports how much area the collar still needs beyond the flat
                        // ring between rInner and far, compared with the whole disk inside rInner.
                        var rInner = hr + t + radius;
                        var want = midA - Math.PI * (far * far - rInner * rInner);
                        return SmFlangeEngine.Fail(report, string.Format(inv,
                            "Cổ cao {0:0.###} không đủ vật liệu: cổ cần diện tích mặt giữa {1:0.###},"
                            + " cả đĩa Ø{2:0.###} bên trong chỉ có {3:0.###} — giảm Height hoặc tăng đường kính lỗ.",
                            height, want, 2 * rInner, Math.PI * rInner * rInner));
                    }
                    var rhole = Math.Sqrt(rhole2);
                    // The pilot hole goes to the cuts, not the marks, because it is cut on the
                    // blank.
                    marks.Cuts.Add(new ArcCurve(new Circle(s.Frame, rhole)));
                    note = string.Format(inv, "Extruded hole lỗ Ø{0:0.###} cao {1:0.###} · lỗ mồi trên phôi Ø{2:0.###}", size, height, 2 * rhole);
                    break;
                }
                case SmFormType.LanceTab:
                {
                    // Xẻ khe chữ U rộng Gap quanh lưỡi rồi gập THẬT lưỡi quanh bản lề.
                    if (!(length > tol))
                        return SmFlangeEngine.Fail(report, "Lance tab cần Length > 0 (bề rộng lưỡi dọc bản lề).");
                    if (!(angleDeg > 0 && angleDeg < 180))
                        return SmFlangeEngine.Fail(report, "Angle (góc gập lưỡi) phải trong (0°; 180°).");
                    // The tongue spans x from -half to half and y from 0 to size, and its root
                    // along y = 0 is the hinge.
                    var half = length / 2;
                    // The outline covers the tongue plus the gap on three sides. It is checked
                    // here because this case leaves the loop before the common Fits check.
                    var footprintLT = new PolylineCurve(new[]
                    {
                        s.W(-half - gap, 0, 0), s.W(half + gap, 0, 0), s.W(half + gap, size + gap, 0),
                        s.W(-half - gap, size + gap, 0), s.W(-half - gap, 0, 0)
                    });
                    var badLT = Fits(s, footprintLT, tol);
                    if (badLT != null) return SmFlangeEngine.Fail(report, badLT);
                    // The slot traces the U-shaped strip of width gap around the tongue, leaving
                    // the tongue attached along the hinge.
                    var slot = new Polyline();
                    slot.Add(s.W(-half - gap, 0, 0)); slot.Add(s.W(-half, 0, 0)); slot.Add(s.W(-half, size, 0));
                    slot.Add(s.W(half, size, 0)); slot.Add(s.W(half, 0, 0)); slot.Add(s.W(half + gap, 0, 0));
                    slot.Add(s.W(half + gap, size + gap, 0)); slot.Add(s.W(-half - gap, size + gap, 0));
                    slot.Add(s.W(-half - gap, 0, 0));
                    var prism = Prism(s, slot.ToPolylineCurve(), tol);
                    if (prism == null) return SmFlangeEngine.Fail(report, "Không dựng được khe xẻ.");
                    var cut = Brep.CreateBooleanDifference(brepTmp, prism, tol);
                    if (cut == null || cut.Length != 1) return SmFlangeEngine.Fail(report, "Không xẻ được khe chữ U.");
                    var frameLT = s.Frame;
                    // Bend data for the hinge: it starts at the tongue's -X root corner, runs
                    // along X from 0 to length, and folds by angleDeg with radius and thickness t.
                    var bendLT = new SmFlatBend
                    {
                        O = s.W(-half, 0, 0), U = frameLT.YAxis, V = frameLT.ZAxis, E = frameLT.XAxis,
                        AngleDeg = angleDeg, Radius = radius, KFactor = 0.5, Thickness = t,
                        E0 = 0, E1 = length
                    };
                    // The bend zone (Ba) must be shorter than the tongue, otherwise there is
                    // nothing left to fold.
                    if (!(bendLT.Ba < size - tol))
                        return SmFlangeEngine.Fail(report, string.Format(inv, "Lưỡi dài {0:0.###} không đủ cho dải gập BA {1:0.###}.", size, bendLT.Ba));
                    // Fold receives a point at mid-thickness on the y < 0 side of the hinge, in
                    // the sheet outside the slot.
                    var folded = SmBendCore.Fold(cut[0], new[] { bendLT }, s.W(0, -2 * t - radius, -t / 2), tol, out _, out err);
                    if (folded == null) return SmFlangeEngine.Fail(report, err);
                    // The folded brep becomes the working solid directly. The continue skips the
                    // common footprint, join, punch and union steps, so marks and notes are
                    // recorded here.
                    brepTmp = folded;
                    marks.Cuts.Add(slot.ToPolylineCurve());
                    marks.Marks.Add(new LineCurve(s.W(-half, bendLT.Ba / 2, 0), s.W(half, bendLT.Ba / 2, 0)));
                    marks.Centers.Add(s.Frame.Origin);
                    notes.Add(string.Format(inv, "Lance tab {0:0.###} × {1:0.###} gập {2:0.##}° R {3:0.###}, khe {4:0.###} — gập THẬT, Sheet Metal Unfold trải được (khe hiện trên phôi)",
                        length, size, angleDeg, radius, gap));
                    continue;
                }
                case SmFormType.BridgeLance:
                {
                    // Cầu dài Length, cao Height, dốc Angle ở hai gối; hai khe xẻ rộng Gap dọc hai bên.
                    if (!(length > tol))
                        return SmFlangeEngine.Fail(report, "Bridge lance cần Length > 0.");
                    if (!(angleDeg > 0 && angleDeg <= 90)) return SmFlangeEngine.Fail(report, "Angle (dốc) phải trong (0°; 90°].");
                    // rBB is the flat margin left at each end of the bridge.
                    var rBB = radius + 2 * t;                                    // phần nền chừa hai đầu
                    // Horizontal run of each ramp. Example: height 3 at 45° gives 3.
                    var skewB = height / Math.Tan(angleDeg * Math.PI / 180);
                    // The top has to stay flat: with a ramp run of 3, a length of 5 fails because
                    // 5 < 6.
                    if (!(length > 2 * skewB + tol))
                        return SmFlangeEngine.Fail(report, "Bridge lance: Length phải > 2·Height/tan(Angle) (còn mặt cầu phẳng).");
                    // One long edge of the bridge, at y = -size/2, with a section plane spanned by
                    // X and Z.
                    var baseLineB = s.W(0, -size / 2, 0);                        // cạnh cầu
                    var planeB = new Plane(baseLineB, s.Frame.XAxis, s.Frame.ZAxis);
                    // Profile: end flat, ramp up, flat top, ramp down, end flat, spanning rBB
                    // beyond ±length/2.
                    var secB = SmFlangeEngine.ThickSection(new List<Point3d>
                    {
                        planeB.PointAt(-length / 2 - rBB, 0), planeB.PointAt(-length / 2, 0),
                        planeB.PointAt(-length / 2 + skewB, height), planeB.PointAt(length / 2 - skewB, height),
                        planeB.PointAt(length / 2, 0), planeB.PointAt(length / 2 + rBB, 0)
                    }, planeB, t, radius, flipSide: true, 0.5, tol, out err);
                    if (secB == null) return SmFlangeEngine.Fail(report, err);
                    // The section is swept across the bridge width along +Y.
                    if (!Extrude(secB.Closed, s.Frame.YAxis * size, faces)) return SmFlangeEngine.Fail(report, "Không đùn được cầu.");
                    // The footprint also covers a strip of width gap on each side, where the slits
                    // are.
                    footprint = new PolylineCurve(new[]
                    {
                        s.W(-length / 2 - rBB, -(size / 2 + gap), 0), s.W(length / 2 + rBB, -(size / 2 + gap), 0),
                        s.W(length / 2 + rBB, size / 2 + gap, 0), s.W(-length / 2 - rBB, size / 2 + gap, 0),
                        s.W(-length / 2 - rBB, -(size / 2 + gap), 0)
                    });
                    // Tangent length of the foot bend. The slits extend past ±length/2 by this
                    // amount.
                    var rCurveB = radius * Math.Tan(angleDeg * Math.PI / 360);   // phần bo ở gối
                    // The lower slit spans y from -size/2 - gap to -size/2, and the upper one from
                    // size/2 to size/2 + gap.
                    foreach (var ySlit in new[] { -size / 2 - gap, size / 2 })
                    {
                        marks.Cuts.Add(new PolylineCurve(new[]
                        {
                            s.W(-length / 2 - rCurveB, ySlit, 0), s.W(length / 2 + rCurveB, ySlit, 0),
                            s.W(length / 2 + rCurveB, ySlit + gap, 0), s.W(-length / 2 - rCurveB, ySlit + gap, 0),
                            s.W(-length / 2 - rCurveB, ySlit, 0)
                        }));
                        // The punch removed the whole slit strips. These boxes refill each strip
                        // between the slit end and the end of the flat margin, so only the slit
                        // stays open.
                        foreach (var (xx0, xx1) in new[] { (-length / 2 - rBB, -length / 2 - rCurveB), (length / 2 + rCurveB, length / 2 + rBB) })
                            solids.Add(SmFlangeEngine.CutterBox(s.Frame.Origin, s.Frame.XAxis, s.Frame.YAxis, s.Frame.ZAxis,
                                xx0, xx1, ySlit, ySlit + gap, -t, 0));
                    }
                    // Stretch of the bridge strip, from the developed section width against its
                    // flat span. Example: 26 developed over a span of 25 gives 4%.
                    var bridgeStretch = (secB.DevelopedWidth - (length + 2 * rBB)) / (length + 2 * rBB);
                    note = string.Format(inv, "Bridge lance {0:0.###} × {1:0.###} cao {2:0.###} dốc {3:0.#}° · dải cầu giãn {4:0.##}%",
                        length, size, height, angleDeg, bridgeStretch * 100);
                    break;
                }
                default:
                    return SmFlangeEngine.Fail(report, "Type phải 0..4.");
            }

            // Fits, Join, the punch and the union are shared by every case that breaks out of the
            // switch.
            var bad = Fits(s, footprint, tol);
            if (bad != null) return SmFlangeEngine.Fail(report, bad);
            var solid = Join(faces, tol);
            if (solid == null)
                return SmFlangeEngine.Fail(report, "Không khép được khối tạo hình (kích thước tự chạm?).");
            // The footprint is punched through the sheet, and the formed solid plus any refill
            // boxes are unioned into the hole.
            var puncture = Prism(s, footprint, tol);
            if (puncture == null) return SmFlangeEngine.Fail(report, "Không dựng được vùng khoét.");
            var hole = Brep.CreateBooleanDifference(brepTmp, puncture, tol);
            if (hole == null || hole.Length != 1)
                return SmFlangeEngine.Fail(report, "Không khoét được vùng tạo hình (Brep boolean hỏng).");
            var toUnion = new List<Brep> { hole[0], solid };
            toUnion.AddRange(solids);
            solids.Clear();
            var un = SmFlangeEngine.UnionAll(toUnion, tol, out var ue);
            if (un == null) return SmFlangeEngine.Fail(report, ue);
            brepTmp = un;
            marks.Centers.Add(s.Frame.Origin);
            notes.Add(note);
        }

        report.Solid = brepTmp;
        // Distinct collapses identical notes produced by repeated locations into a single line.
        report.Report = string.Format(inv,
            "Forming tool: {0} vị trí.\n{1}\nĐặc trưng tạo hình không trải — hình trải dùng khối CHƯA dập"
            + " + Cuts (Map curves).", locations.Count, string.Join("\n", notes.Distinct()));
        return report;
    }

    // Vòng kín kiểu đường đua: hai đoạn thẳng + hai nửa cung bán kính radius.
    private static Curve Stadium(Site s, double length, double radius)
    {
        // Closed outline centred on the frame origin: straight sides along X at y = ±radius, with
        // semicircles centred at x = ±h. Total length is length + 2·radius.
        var h = length / 2;
        var crv = new PolyCurve();
        crv.Append(new Line(s.W(-h, -radius, 0), s.W(h, -radius, 0)));
        crv.Append(new Arc(s.W(h, -radius, 0), s.W(h + radius, 0, 0), s.W(h, radius, 0)));
        crv.Append(new Line(s.W(h, radius, 0), s.W(-h, radius, 0)));
        crv.Append(new Arc(s.W(-h, radius, 0), s.W(-h - radius, 0, 0), s.W(-h, -radius, 0)));
        return crv;
    }

    /// <summary>Diện tích mặt tròn xoay của đường giữa tiết diện quanh trục (Pappus:
    /// 2π·bán kính giữa·chiều dài, theo từng đoạn polyline).</summary>
    private static double MidArea(SmFlangeEngine.SmSection sec, Point3d axisPoint, Vector3d axisDir)
    {
        // Each mid-line segment adds the lateral area of a frustum, π(r0 + r1)·L. Example: a
        // segment at constant radius 5 with length 4 gives 40π, the area of the matching cylinder.
        double a = 0;
        for (var i = 1; i < sec.Mid.Count; i++)
        {
            var p0 = sec.Mid[i - 1].Item1;
            var p1 = sec.Mid[i].Item1;
            a += Math.PI * (RadiusOf(p0, axisPoint, axisDir) + RadiusOf(p1, axisPoint, axisDir))
                 * p0.DistanceTo(p1);
        }
        return a;
    }

    /// <summary>
    /// Distance from p to the axis through o along z, with z assumed to be of unit length.
    /// </summary>
    private static double RadiusOf(Point3d p, Point3d o, Vector3d z)
    {
        var v = p - o;
        return (v - z * (v * z)).Length;
    }

    /// <summary>Flat gusset: gân tam giác nối hai cánh tại một chỗ gập, d1/d2 đo từ
    /// VIRTUAL SHARP. bendHint chọn chỗ gập gần nhất nếu có nhiều. width = bề rộng gân;
    /// vách bên dày t. out: dấu tâm (phôi = khối trước gusset).</summary>
    public static SmBuildResult Gusset(Brep part, Point3d bendHint, Point3d location,
        double d1, double d2, double width, double tol, out SmFormMarks marks)
    {
        var tolG = tol;
        marks = new SmFormMarks();
        var report = new SmBuildResult();
        var inv = CultureInfo.CurrentCulture;
        if (part == null || !part.IsValid || !part.IsSolid)
            return SmFlangeEngine.Fail(report, "Cần KHỐI tôn kín.");
        if (!(d1 > tolG)) return SmFlangeEngine.Fail(report, "d1 phải > 0.");
        // A missing or non-positive d2 is set equal to d1.
        if (!(d2 > tolG)) d2 = d1;
        var t = SmCornerEngine.MeasureThickness(part, tolG);
        if (!(t > tolG)) return SmFlangeEngine.Fail(report, "Không đo được bề dày.");
        // The rib needs room for two side walls of thickness t.
        if (!(width > 2 * t + tolG))
            return SmFlangeEngine.Fail(report, string.Format(inv, "Width phải > 2t = {0:0.###} (hai vách bên dày t).", 2 * t));

        var bends = SmBendCore.FindBends(part, t, tolG);
        if (bends.Count == 0) return SmFlangeEngine.Fail(report, "Không thấy chỗ gập có bán kính nào.");
        // The bend whose midpoint is nearest the hint is used; without a hint the first bend found
        // is used.
        var fb = bendHint.IsValid ? bends.OrderBy(b =>
            b.Mid.DistanceTo(bendHint)).First() : bends[0];
        var span = fb.Span;
        var r = fb.Radius;
        // span is the bend arc in radians and must lie strictly between 0 and π.
        if (!(span > 1e-3 && span < Math.PI - 1e-3))
            return SmFlangeEngine.Fail(report, "Gusset cần chỗ gập góc trong (0°; 180°).");
        // The position along the bend axis is the location projected onto fb.Z, or the middle of
        // A0..A1 when no location is given.
        var along = location.IsValid ? (location - fb.AxisPoint) * fb.Z : 0.5 * (fb.A0 + fb.A1);
        // Example: A0 = 0, A1 = 50, t = 2 and width 10 at along = 25 occupy 20..30, which lies
        // inside 2..48.
        if (along - width / 2 < fb.A0 + t - tolG || along + width / 2 > fb.A1 - t + tolG)
            return SmFlangeEngine.Fail(report, string.Format(inv, "Gusset rộng {0:0.###} tại vị trí này vượt ra ngoài chỗ gập dài {1:0.###} (chừa t mỗi đầu).",
                width, fb.A1 - fb.A0));

        var o = fb.AxisPoint + fb.Z * along;
        // dA and dB are the radial directions at the two ends of the arc. nA and nB, given by Z ×
        // radial, run along the flanges leaving the bend.
        var dA = fb.Radial(fb.Phi0);
        var dB = fb.Radial(fb.Phi0 + span);
        var nA = Vector3d.CrossProduct(fb.Z, dA);
        var nB = Vector3d.CrossProduct(fb.Z, dB);
        // Intersects the two lines as unbounded lines and returns the point on the first one.
        Point3d LineHit(Point3d p, Vector3d dd, Point3d q, Vector3d nn)
        {
            Intersection.LineLine(new Line(p, p + dd), new Line(q, q + nn), out var ta, out _, 0, false);
            return p + dd * ta;
        }
        // Lines tangent at radius r on both flanges meet at the inner virtual sharp, the point d1
        // and d2 are measured from.
        var vr = LineHit(o + dA * r, nA, o + dB * r, nB);                // đỉnh sắc (lý thuyết)
        LineHit(o + dA * (r + t), nA, o + dB * (r + t), nB);

        // The feet lie on the inner flange surfaces, d1 back along flange A and d2 along flange B.
        var f1 = vr - nA * d1;
        var f2 = vr + nB * d2;
        // tr is the setback from the sharp to the bend's tangent point. Example: r = 2 at 90°
        // gives tr = 2, so with t = 1 both d1 and d2 must be at least 3.
        var tr = r * Math.Tan(span / 2);
        if (d1 < tr + t || d2 < tr + t)
            return SmFlangeEngine.Fail(report, string.Format(inv,
                "d1, d2 phải > r·tan(α/2) + t = {0:0.###} (chân gân nằm trên phần thẳng của cánh).",
                tr + t));

        // Both feet must lie on the part within 10·tol.
        foreach (var p in new[] { f1, f2 })
            if (part.ClosestPoint(p).DistanceTo(p) > 10 * tolG)
                return SmFlangeEngine.Fail(report, "Chân gusset vượt ra ngoài cánh — giảm d1/d2.");
        var dg = f2 - f1;
        // n is the normal to the hypotenuse in the bend cross-section, turned toward the sharp.
        var n = Vector3d.CrossProduct(fb.Z, dg);
        n.Unitize();
        if ((vr - f1) * n < 0) n = -n;                                   // hướng về phía đỉnh sắc
        var tt = Math.Max(10 * tolG, 0.05 * t);                          // chừa thêm cho boolean
        // The hollow is bounded by the line t inside the hypotenuse and by the two flange lines at
        // radius r + t pushed a further tt outward. gi1 and gi2 are its hypotenuse corners, and
        // gi3 is its apex.
        var gi1 = LineHit(f1 + n * t, dg, o + dA * (r + t + tt), nA);
        var gi2 = LineHit(f1 + n * t, dg, o + dB * (r + t + tt), nB);
        var gi3 = LineHit(o + dA * (r + t + tt), nA, o + dB * (r + t + tt), nB);
        foreach (var p in new[] { gi1, gi2 })
            if (part.ClosestPoint(p).DistanceTo(p) > t + 2 * tt)
                return SmFlangeEngine.Fail(report, "Lòng gusset thủng ra ngoài phần thẳng của cánh — tăng d1/d2 hoặc giảm bề dày.");

        // The outer sector is the full rib. The cut sector, narrower by 2t, is subtracted after
        // the union and leaves walls of thickness t.
        var outer = Sector(vr, f1, f2, width);
        var cut = Sector(gi3, gi1, gi2, width - 2 * t);
        if (outer == null || cut == null)
            return SmFlangeEngine.Fail(report, "Không dựng được tiết diện gusset.");
        // The bent band of radius r + t, spanning width + 2·tt along the axis, trims the outer
        // prism. If it fails to build or the difference is not a single piece, the untrimmed prism
        // is used.
        var cutter = SmBendCore.BentSector(new SmFlatBend
        {
            O = o + dA * (r + t) - fb.Z * (width / 2 + tt), U = nA, V = -dA, E = fb.Z,
            AngleDeg = span * 180 / Math.PI, Radius = r + t, KFactor = 0.5,
            Thickness = d1 + d2 + r + t
        }, 0, width + 2 * tt, 0, tol);
        if (cutter != null)
        {
            var shaped = Brep.CreateBooleanDifference(outer, cutter, tol);
            if (shaped != null && shaped.Length == 1) outer = shaped[0];
        }
        var merged = SmFlangeEngine.UnionAll(new[] { part.DuplicateBrep(), outer }, tol, out var ge);
        if (merged == null) return SmFlangeEngine.Fail(report, "Không đắp được gân: " + ge);
        // Subtracting the inner sector after the union hollows out the rib.
        var brepOut = Brep.CreateBooleanDifference(merged, cut, tol);
        if (brepOut == null || brepOut.Length != 1)
            return SmFlangeEngine.Fail(report, "Không khoét được lòng gân (Brep boolean hỏng).");
        var result = brepOut[0];
        result.MergeCoplanarFaces(tolG);
        report.Solid = result;
        // The mark sits at the bend's mid-angle on radius r + t and runs across the rib width.
        var mark = o + fb.Radial(fb.Phi0 + span / 2) * (r + t);
        marks.Centers.Add(mark);
        marks.Marks.Add(new LineCurve(mark - fb.Z * (width / 2), mark + fb.Z * (width / 2)));
        report.Report = string.Format(inv,
            "Gusset (Flat): d1 {0:0.###}, d2 {1:0.###} từ virtual sharp trong, rộng {2:0.###}, vách t {3:0.###}; chỗ gập {4:0.##}° R {5:0.###}."
            + " Không trải — phôi dùng khối trước gusset, tâm đánh dấu ở output Marks.",
            d1, d2, width, t, span * 180 / Math.PI, r);
        return report;

        // Triangle p, q, s, placed w/2 below along the bend axis and extruded by w, so the prism
        // is centred on the plane through p.
        Brep Sector(Point3d p, Point3d q, Point3d s, double w)
        {
            var planar = Brep.CreatePlanarBreps(new PolylineCurve(new[]
            {
                p - fb.Z * (w / 2), q - fb.Z * (w / 2), s - fb.Z * (w / 2), p - fb.Z * (w / 2)
            }), tolG);
            if (planar == null || planar.Length != 1) return null;
            var face = planar[0].Faces[0];
            var cd = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
            var ext = face.CreateExtrusion(new LineCurve(cd, cd + fb.Z * w), true);
            if (ext != null && ext.SolidOrientation == BrepSolidOrientation.Inward) ext.Flip();
            return ext;
        }
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>Welded Corner: tìm khe (hai mặt phẳng song song đối diện, khe ≤ maxGap) gần
    /// mỗi điểm chỉ, lấp đầy khe bằng khối mối hàn, rồi bo cạnh góc ngoài dọc mối hàn nếu
    /// filletRadius &gt; 0. weldLines = đường tâm mối hàn; weldLength = tổng chiều dài.</summary>
    public static SmBuildResult WeldCorner(Brep part, IList<Point3d> seams, double maxGap,
        double filletRadius, double tol, out List<Curve> weldLines, out double weldLength)
    {
        var tolWD = tol;
        weldLines = new List<Curve>();
        weldLength = 0;
        var report = new SmBuildResult();
        var invWD = CultureInfo.CurrentCulture;
        if (part == null || !part.IsValid || !part.IsSolid)
            return SmFlangeEngine.Fail(report, "Cần KHỐI tôn kín.");
        if (seams == null || seams.Count == 0)
            return SmFlangeEngine.Fail(report, "Chưa chỉ góc cần hàn.");
        if (!(filletRadius >= 0))
            return SmFlangeEngine.Fail(report, "Fillet radius phải ≥ 0.");
        var t = SmCornerEngine.MeasureThickness(part, tolWD);
        // The default search gap is 2t.
        if (!(maxGap > tolWD)) maxGap = 2 * t;

        // Each seam updates brepOut, so later seams also see earlier welds.
        var brepOut = part.DuplicateBrep();
        foreach (var q in seams)
        {
            // Candidate tuple: face, its plane, the outward normal at the point nearest q, and
            // that distance.
            var cand = new List<(BrepFace, Plane, Vector3d, double)>();
            foreach (var f in brepOut.Faces)
                if (f.TryGetPlane(out var pl, tolWD) && f.ClosestPoint(q, out var u, out var v))
                {
                    var fp = f.PointAt(u, v);
                    cand.Add((f, pl, SmFlangeEngine.Outward(brepOut, f, fp), fp.DistanceTo(q)));
                }
            (BrepFace, BrepFace, Vector3d, double)? best = null;
            var bestScore = double.MaxValue;
            // Each unordered pair is visited once. Only pairs whose outward normals are opposite
            // within 1e-6 are kept.
            foreach (var x in cand)
                foreach (var y in cand)
                    if (x.Item1.FaceIndex < y.Item1.FaceIndex
                            && !(x.Item3 * y.Item3 > -1 + 1e-6))
                    {
                        // Gap along x's outward normal. Example: x at z = 0 facing +Z and y at z =
                        // 3 facing -Z give 3; a non-positive value means the faces do not face
                        // across empty space.
                        var gap0 = (y.Item2.Origin - x.Item2.Origin) * x.Item3;
                        if (gap0 <= tolWD || gap0 > maxGap + tolWD) continue;
                        // The pair nearest q in total distance wins, and a total above 4(maxGap +
                        // t) counts as no match.
                        var score = x.Item4 + y.Item4;
                        if (score < bestScore) { bestScore = score; best = (x.Item1, y.Item1, x.Item3, gap0); }
                    }
            if (best == null || bestScore > 4 * (maxGap + t))
                return SmFlangeEngine.Fail(report, string.Format(invWD,
                    "Không thấy khe (hai mặt phẳng song song đối diện, khe ≤ {0:0.###}) gần điểm chỉ.", maxGap));
            var (fA, fB, n, gap) = best.Value;

            fA.TryGetPlane(out var plA, tolWD);
            var plane = new Plane(plA.Origin, n);
            var cA = fA.OuterLoop.To3dCurve();
            var cB = fB.OuterLoop.To3dCurve();
            if (cA == null || cB == null)
                return SmFlangeEngine.Fail(report, "Không đọc được biên hai mặt khe.");
            // Both outer loops are projected onto fA's plane, and their overlap is the area the
            // weld fills.
            var cBp = Curve.ProjectToPlane(cB, plane);
            var shared = Curve.CreateBooleanIntersection(Curve.ProjectToPlane(cA, plane), cBp, tolWD);
            if (shared == null || shared.Length == 0)
                return SmFlangeEngine.Fail(report, "Hai mặt khe không đối diện nhau (hình chiếu không chồng).");
            // Each overlap piece is extruded across the gap into a weld block and unioned into the
            // solid.
            foreach (var piece in shared)
            {
                var fp = Brep.CreatePlanarBreps(piece, tolWD);
                if (fp == null || fp.Length != 1) continue;
                var face = fp[0].Faces[0];
                var cF = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
                var ex = face.CreateExtrusion(new LineCurve(cF, cF + n * gap), true);
                if (ex == null || !ex.IsSolid)
                    return SmFlangeEngine.Fail(report, "Không dựng được mối hàn.");
                if (ex.SolidOrientation == BrepSolidOrientation.Inward) ex.Flip();
                var un = SmFlangeEngine.UnionAll(new[] { brepOut, ex }, tolWD, out var ue);
                if (un == null) return SmFlangeEngine.Fail(report, "Không ghép được mối hàn: " + ue);
                brepOut = un;
                // The weld line runs along the piece's longest edge and is moved to mid-gap.
                var axis = LongAxis(piece, plane);
                axis.Transform(Transform.Translation(n * (gap / 2)));
                weldLines.Add(new LineCurve(axis));
                weldLength += axis.Length;
            }
        }

        if (filletRadius > tolWD)
        {
            // The centroid of the welded solid decides which edge is outermost; the world origin
            // is used if it cannot be computed.
            var centroidW = VolumeMassProperties.Compute(brepOut, true, true, false, false)?.Centroid ?? Point3d.Origin;
            var edgeSet = new List<int>();
            foreach (var w in weldLines)
            {
                var dir = w.PointAtEnd - w.PointAtStart;
                dir.Unitize();
                // For each weld line, the chosen edge is linear, shared by two faces, convex,
                // parallel to the weld, within 2t + maxGap of it, and farthest from the centroid.
                var outer = brepOut.Edges
                    .Where(e => e.IsLinear(tolWD) && e.AdjacentFaces().Length == 2
                        && e.ConcavityAt(e.Domain.Mid, tolWD) == Concavity.Convex)
                    .Where(e => { var ed = e.PointAtEnd - e.PointAtStart; ed.Unitize(); return Math.Abs(Math.Abs(ed * dir) - 1) < 1e-6; })
                    .Where(e => { var axisLine = new Line(w.PointAtStart, w.PointAtEnd); return axisLine.DistanceTo(e.PointAt(e.Domain.Mid), false) < 2 * t + maxGap; })
                    .OrderByDescending(e => e.PointAt(e.Domain.Mid).DistanceTo(centroidW))
                    .FirstOrDefault();
                // Duplicate edges are skipped, so two welds that pick the same edge fillet it
                // once.
                if (outer != null && !edgeSet.Contains(outer.EdgeIndex)) edgeSet.Add(outer.EdgeIndex);
            }
            if (edgeSet.Count == 0) return SmFlangeEngine.Fail(report, "Không thấy cạnh góc ngoài dọc mối hàn để bo.");
            var radii = edgeSet.Select(i => filletRadius).ToArray();
            // Every chosen edge gets the same rolling-ball fillet radius at both ends, and the
            // result must be a single solid.
            var blent = Brep.CreateFilletEdges(brepOut, edgeSet, radii, radii,
                BlendType.Fillet, RailType.RollingBall, tolWD);
            if (blent == null || blent.Length != 1 || !blent[0].IsSolid)
                return SmFlangeEngine.Fail(report, "Không bo được góc hàn — Fillet radius phải nhỏ hơn cung tiếp tuyến hai mặt ngoài.");
            brepOut = blent[0];
        }

        if (brepOut.SolidOrientation == BrepSolidOrientation.Inward) brepOut.Flip();
        report.Solid = brepOut;
        report.Report = string.Format(invWD,
            "Welded Corner: {0} mối hàn, tổng dài {1:0.###}{2}. Mối hàn không trải — phôi dùng khối trước khi hàn.",
            weldLines.Count, weldLength,
            filletRadius > tolWD ? string.Format(invWD, ", bo góc ngoài R {0:0.###}", filletRadius) : "");
        return report;
    }

    /// <summary>
    /// Returns a line through the region's centroid along its longest segment, with that segment's
    /// length. Example: a 100 × 3 rectangle gives a 100-long line through its centre.
    /// </summary>
    private static Line LongAxis(Curve region, Plane plane)
    {
        var c = AreaMassProperties.Compute(region)?.Centroid ?? region.PointAtStart;
        var dir = Vector3d.XAxis;
        var len = 0.0;
        foreach (var seg in region.DuplicateSegments())
        {
            var l = seg.GetLength();
            if (l > len) { len = l; dir = seg.PointAtEnd - seg.PointAtStart; }
        }
        dir.Unitize();
        return new Line(c - dir * (len / 2), c + dir * (len / 2));
    }
}
