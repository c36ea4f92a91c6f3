using JaldaTec.Kernel.Geometry;
using JaldaTec.Parametric.Services;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;

namespace JaldaTec.Parametric.Geometry;

/// <summary>
/// Dựng khối hình dập (stamp, louver, khối custom) lên thân tấm đã gấp bằng boolean Rhino;
/// hình dập nào không dựng được thì giữ thân cũ và renvabex cảnh báo SM-W256.
/// </summary>
public static class FormToolBuilder
{
    /// <summary>
    /// Cutting volumes overshoot the sheet faces by this margin so the boolean never meets exactly
    /// coincident faces, which tends to fail or leave slivers.
    /// </summary>
    private const double Eps = 0.01; // nới biên để tạo thể tích cắt lấn ra ngoài body

    /// <summary>Cộng/trừ các khối hình dập vào thân tấm; không dựng được thì giữ khối phẳng
    /// (flat/DXF vẫn đúng). t = bề dày, toDoc = hệ số đổi ra đơn vị doc.</summary>
    public static Brep? Apply(Brep part, RegenResult res, double t, double toDoc, double tol,
        List<string> problems)
    {
        // Without a folded result there are no panel frames to place forms on, so the input part
        // is returned unchanged.
        if (res.Folded == null) return part;
        var cur = part;
        foreach (var panel in res.State.Panels)
        {
            // Panels with no forms, or with no frame in the folded result, are skipped rather than
            // reported.
            if (panel.Forms.Count == 0 || !res.Folded.Frames.TryGetValue(panel.Id, out var f)) continue;
            foreach (var fp in panel.Forms)
            {
                try
                {
                    // Each form is applied to the running result, so a later form sees the
                    // geometry of earlier ones.
                    var (add, remove) = Bodies(fp, f, t, toDoc, tol);
                    Brep? withForm;
                    // A louver cuts its slot first and then adds the blade; adding first would let
                    // the through-cut box remove the blade itself.
                    if (fp.Tool.Kind == FormToolKind.Louver)
                        withForm = Union(Subtract(cur, remove, tol), add, tol);
                    else
                    {
                        var united = Union(cur, add, tol);
                        withForm = Subtract(united, remove, tol);
                        // Only custom bodies fall back to the solid union when the inner cut
                        // fails; stamps with a failed cut fall through to the flat warning.
                        if (withForm == null && united != null && fp.Tool.Kind == FormToolKind.Custom)
                        {
                            withForm = united;
                            problems.Add(string.Format(GeometryText.L("SM-W256: không khoét được mặt dưới hình dập {0} ({1}) — dựng đặc."), fp.Tool.Name, fp.FeatureId));
                        }
                    }
                    // A null result keeps cur at the last good body, so one failed form does not
                    // discard forms already built.
                    if (withForm == null)
                        problems.Add(string.Format(GeometryText.L("SM-W256: không dựng được hình dập {0} ({1}) — hiển thị phẳng, flat/DXF vẫn đúng."), fp.Tool.Name, fp.FeatureId));
                    else cur = withForm;
                }
                catch (Exception ex) { problems.Add("SM-W256: form tool " + fp.FeatureId + ": " + ex.Message); }
            }
        }
        // Exceptions are caught per form, so later forms still get a try after one throws.
        return cur;
    }

    /// <summary>Khối cộng thêm và khối cần trừ của một hình dập, dựng theo hệ trục panel
    /// (đã xoay AngleDeg, lật theo Reverse) và đổi ra đơn vị doc.</summary>
    public static (List<Brep> add, List<Brep> remove) Bodies(
        FormPlacement fp, Frame3 panelFrame, double t, double toDoc, double tol)
    {
        var tool = fp.Tool;
        // Rotating the panel axes by AngleDeg: for 90 degrees ox becomes the panel Y axis and oy
        // becomes minus X.
        double ang = fp.AngleDeg * Math.PI / 180.0;
        var ox = panelFrame.XAxis * Math.Cos(ang) + panelFrame.YAxis * Math.Sin(ang);
        var oy = panelFrame.YAxis * Math.Cos(ang) - panelFrame.XAxis * Math.Sin(ang);
        // Reverse flips the form to the other side; zSide then moves the sheet's base face so
        // forms always start on the face they rise from.
        var zs = fp.Reverse ? -panelFrame.ZAxis : panelFrame.ZAxis;
        var origin = panelFrame.PointAt(fp.Insert, 0);
        // With t = 1, the sheet spans z from -1 to 0 on the normal side, or 0 to 1 along the
        // flipped axis.
        double zSide = fp.Reverse ? 0 : -t;
        Point3d P(double x, double y, double z)
            => RhinoConvert.ToPoint(origin + ox * x + oy * y + zs * z, toDoc);
        var plane = new Plane(RhinoConvert.ToPoint(origin, toDoc), RhinoConvert.ToVector(ox), RhinoConvert.ToVector(oy));
        Vector3d Z(double z) => RhinoConvert.ToVector(zs) * z * toDoc;
        Curve O(Loop2 l, double z) { var c = RhinoConvert.ToCurve(l, plane, toDoc); c.Translate(Z(z)); return c; }
        var add = new List<Brep>();
        var remove = new List<Brep>();

        switch (tool.Kind)
        {
            case FormToolKind.Stamp:
            {
                // khối nhô: loft từ biên dạng ở mặt tấm lên biên dạng co theo góc draft;
                // khối trừ: loft tương ứng lệch vào trong một bề dày t/cos(draft).
                double h = tool.Depth;
                // Negative draft is clamped to zero, giving straight walls.
                double tanD = Math.Tan(Math.Max(0, tool.DraftDeg) * Math.PI / 180.0);
                // Example: h = 2, t = 1, draft 10 degrees gives tanD ≈ 0.176, insetHigh ≈ 0.53 and
                // insetLow ≈ 1.015.
                double insetHigh = (h + t) * tanD, insetLow = t / Math.Cos(Math.Max(0, tool.DraftDeg) * Math.PI / 180.0);
                // The added body starts Eps above the base face so it overlaps the sheet instead
                // of touching it.
                Curve faceLow = O(tool.Profile, zSide + Eps), faceHigh = Inset(O(tool.Profile, zSide + t + h), plane, insetHigh * toDoc, tol);
                // The cut body starts Eps below the base face so it breaks through that face
                // cleanly.
                Curve cutLow = Inset(O(tool.Profile, zSide - Eps), plane, insetLow * toDoc, tol);
                Curve cutTop = Inset(O(tool.Profile, zSide + h), plane, (h * tanD + insetLow) * toDoc, tol);
                add.Add(Loft(faceLow, faceHigh, tol));
                remove.Add(Loft(cutLow, cutTop, tol));
                break;
            }
            case FormToolKind.Louver:
            {
                // khoét hộp bao của biên dạng xuyên qua tấm, rồi dựng lá nghiêng cao Depth
                // cùng hai thành bên dày t ở hai đầu.
                var (bb0, bb1) = tool.Profile.BoundingBox();
                // Only the bounding box of the profile is used; the louver is always rectangular
                // in panel axes.
                double bx = bb0.X, bx1 = bb1.X, by = bb0.Y, by1 = bb1.Y, zd = tool.Depth;
                remove.Add(Box(P, bx, bx1, by, by1, zSide - Eps, zSide + t + Eps, tol));
                // The blade section rises by Depth across the Y span and is extruded along the
                // full X width.
                add.Add(Prism(new[] { P(bx, by - Eps, zSide), P(bx, by - Eps, zSide + t), P(bx, by1, zSide + t + zd), P(bx, by1, zSide + zd) }, RhinoConvert.ToVector(ox) * (bx1 - bx) * toDoc, tol));
                // Side walls sit at both X ends, each t + Eps thick, and the left one starts Eps
                // outside the slot.
                foreach (double wx in new[] { bx - Eps, bx1 - t })
                    add.Add(Prism(new[] { P(wx, by - Eps, zSide + t - Eps), P(wx, by1, zSide + t + zd - Eps), P(wx, by1, zSide + t), P(wx, by1 + Eps, zSide + t), P(wx, by1 + Eps, zSide + Eps) },
                        RhinoConvert.ToVector(ox) * (t + Eps) * toDoc, tol));
                break;
            }
            case FormToolKind.Custom:
            {
                // khối từ file thư viện, đặt lên mặt panel tại điểm chèn; phần trừ là khối
                // offset vào trong một bề dày, dời xuống t (bỏ qua nếu offset lỗi).
                var nb = FormToolLibraryService.LoadBody(tool) ?? throw new InvalidOperationException(string.Format(GeometryText.L("không tìm thấy file khối '{0}'"), tool.BodyFile));
                var target = new Plane(RhinoConvert.ToPoint(origin + zs * (zSide + t), toDoc),
                    RhinoConvert.ToVector(ox), RhinoConvert.ToVector(oy));
                // If the target plane's normal points against the form direction, flipping Y turns
                // it back so the body is not mirrored through the sheet.
                if (Vector3d.VectorAngle(target.ZAxis, RhinoConvert.ToVector(zs)) > Math.PI / 2)
                    target = new Plane(target.Origin, target.XAxis, -target.YAxis);
                // The library body is scaled about the world origin before placing, so its own
                // origin becomes the insert point.
                nb.Transform(Transform.Scale(Point3d.Origin, toDoc));
                nb.Transform(Transform.PlaneToPlane(Plane.WorldXY, target));
                add.Add(nb);
                var rem = Brep.CreateOffsetBrep(nb, -t * toDoc, false, false, tol, out _, out _);
                // The cut is used only when the offset gives one closed solid with real volume;
                // otherwise the form is added solid with no cut.
                if (rem is { Length: 1 } && rem[0].IsSolid && (VolumeMassProperties.Compute(rem[0])?.Volume ?? 0) > tol)
                {
                    var cut = rem[0];
                    cut.Translate(-RhinoConvert.ToVector(zs) * t * toDoc);
                    remove.Add(cut);
                }
                break;
            }
        }
        return (add, remove);
    }

    // khối loft thẳng giữa hai biên dạng đóng, đóng nắp và quay pháp tuyến ra ngoài.
    private static Brep Loft(Curve a, Curve b, double tol)
    {
        // A straight loft gives flat side walls; both curves must be closed for the capping to
        // give a solid.
        var loft = Brep.CreateFromLoft(new[] { a, b }, Point3d.Unset, Point3d.Unset, LoftType.Straight, false);
        if (loft == null || loft.Length == 0) throw new InvalidOperationException(GeometryText.L("loft thất bại"));
        var capped = loft[0].CapPlanarHoles(tol) ?? throw new InvalidOperationException(GeometryText.L("không đóng được khối loft"));
        // Boolean operations need outward normals, so an inward solid is flipped.
        if (capped.SolidOrientation == BrepSolidOrientation.Inward) capped.Flip();
        return capped;
    }

    // co biên dạng đóng vào trong một khoảng dist (thử cả hai chiều offset, lấy kết quả
    // có diện tích nhỏ hơn); không co được thì tool quá nhỏ.
    private static Curve Inset(Curve c, Plane plane, double dist, double tol)
    {
        // Distances at or below tolerance return the curve unchanged rather than offsetting by
        // noise.
        if (dist <= tol) return c;
        var orient = new Plane(c.PointAtStart, plane.XAxis, plane.YAxis);
        var area = AreaMassProperties.Compute(c)?.Area ?? 0;
        Curve? q = null;
        // Offset side depends on curve direction, so both signs are tried and the one with smaller
        // area is kept as the inward one.
        foreach (double d in new[] { dist, -dist })
        {
            var r = c.Offset(orient, d, tol, CurveOffsetCornerStyle.Sharp);
            if (r is { Length: 1 } && r[0].IsClosed
                && (AreaMassProperties.Compute(r[0])?.Area ?? double.MaxValue) < area) q = r[0];
        }
        // No shrinking result means the inset would collapse the profile.
        return q ?? throw new InvalidOperationException(GeometryText.L("tool quá nhỏ so với draft/bề dày"));
    }

    // lăng trụ đóng kín: đùn tiết diện đa giác theo `run`, pháp tuyến hướng ra ngoài.
    private static Brep Prism(Point3d[] section, Vector3d run, double tol)
    {
        // The first point is repeated to close the polyline before extrusion.
        var face = new PolylineCurve(section.Concat(new[] { section[0] }));
        var prism = Surface.CreateExtrusion(face, run).ToBrep().CapPlanarHoles(tol)
                    ?? throw new InvalidOperationException(GeometryText.L("không dựng được lăng trụ"));
        // Kinked faces are split so each planar side becomes its own face.
        prism.Faces.SplitKinkyFaces(RhinoMath.ToRadians(1), true);
        if (prism.SolidOrientation == BrepSolidOrientation.Inward) prism.Flip();
        return prism;
    }

    private static Brep Box(Func<double, double, double, Point3d> P, double x0, double x1, double y0, double y1, double z0, double z1, double tol)
        => Prism(new[] { P(x0, y0, z0), P(x0, y1, z0), P(x0, y1, z1), P(x0, y0, z1) }, P(x1, y0, z0) - P(x0, y0, z0), tol);

    // cộng lần lượt từng khối (gộp trước nếu gộp được thành một); kết quả rỗng hoặc
    // tách rời thì trả null.
    private static Brep? Union(Brep? cur, List<Brep> add, double tol)
    {
        IEnumerable<Brep> parts = add;
        // If the pieces merge into one body first, only one union with cur is needed; otherwise
        // each piece is added separately.
        if (add.Count > 1 && Brep.CreateBooleanUnion(add, tol) is { Length: 1 } u) parts = u;
        foreach (var piece in parts)
        {
            if (cur == null) break;
            var r = Brep.CreateBooleanUnion(new[] { cur, piece }, tol);
            // More than one result counts as failure, because a disjoint piece means the form did
            // not join the part.
            cur = r is { Length: 1 } ? r[0] : null;
        }
        return cur;
    }

    private static Brep? Subtract(Brep? cur, List<Brep> remove, double tol)
    {
        foreach (var piece in remove)
        {
            if (cur == null) break;
            var r = Brep.CreateBooleanDifference(cur, piece, tol);
            // A difference giving zero or several bodies is treated as failure and returns null.
            cur = r is { Length: 1 } ? r[0] : null;
        }
        return cur;
    }
}
