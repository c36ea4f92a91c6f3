using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// BendCAD PanelEngine: quay các panel quanh trục sau bend theo thứ tự BFS từ panel
/// gốc. Phóng khỏi tamHinh/panel_engine.py (không import PyMeshLib/Eigen/matplotlib/sympy).
/// Sửa lỗi đã biết của "update_location": nếu từ panel B vào panel đã có pose thì phải
/// so pose mới với pose cũ (ghép không liên tục ⇒ unreached), thay vì renvabex đè.
/// </summary>
public static class PoseSolver
{
    public sealed class Result
    {
        public Dictionary<string, Frame3> Frames { get; } = new();
        public List<BendPose> Bends { get; } = new();
        public List<string> Unreached { get; } = new();
    }

    /// <summary>
    /// Walks bends breadth-first from the root panel; each bend is used once, and a panel reached
    /// twice keeps its first frame while the bend is reported in Unreached if the second placement
    /// differs by more than 0.0001.
    /// </summary>
    public static Result Solve(PbgState state, string rootPanelId, Frame3 rootFrame, double thickness,
        ISet<string>? unfoldedBends = null, double tol = 1e-6)
    {
        var r = new Result();
        // An unknown root panel yields an empty result with no frames, bends or unreached entries.
        if (state.FindPanel(rootPanelId) == null) return r;
        r.Frames[rootPanelId] = rootFrame;
        var queue = new Queue<string>();
        queue.Enqueue(rootPanelId);
        var usedBends = new HashSet<string>();
        while (queue.Count > 0)
        {
            var known = queue.Dequeue();
            // Only panels already holding a frame are dequeued, so r.Frames[known] below always
            // exists.
            foreach (var bend in state.Bends.Where(b => (b.PanelA == known || b.PanelB == known)
                                                        && !usedBends.Contains(b.Id)))
            {
                usedBends.Add(bend.Id);
                var v = BendView.From(bend, known);
                var unfold = unfoldedBends != null && unfoldedBends.Contains(bend.Id);
                var (frameOther, pose) = unfold
                    ? PlaceFlat(r.Frames[known], v, double.IsNaN(bend.AllowanceMm) ? 0 : bend.AllowanceMm,
                        bend.PanelA == known)
                    : Place(r.Frames[known], v, bend.AngleDeg,
                        bend.GeometricRadius ?? bend.InnerRadius, thickness);
                pose.BendId = bend.Id;
                pose.FromA = bend.PanelA == known;
                r.Bends.Add(pose);
                // Cycles in the bend graph land here; the existing frame is never overwritten, so
                // the result does not depend on later bends in the loop.
                if (r.Frames.TryGetValue(v.Other, out var existing))
                {
                    if (!existing.EpsilonEquals(frameOther, 0.0001))
                        r.Unreached.Add(bend.Id);
                }
                else
                {
                    r.Frames[v.Other] = frameOther;
                    queue.Enqueue(v.Other);
                }
            }
        }
        return r;
    }

    /// <summary>Đơn dựng "bẻ ra phẳng": không xoay, mép chung đặt trong mặt phẳng của panel
    /// đã biết, lệch ngược pháp tuyến một đoạn = khoảng bù của bend (diện tích trung tính
    /// chung của 2 tab). Chiều ngược lại được dựng sau đó bằng TransformComponent trên khối
    /// tab thật (CADFix MoveToFlat) nên 2 biểu diễn tiếp xúc nhau đúng.</summary>
    internal static (Frame3 Frame, BendPose Pose) PlaceFlat(Frame3 fa, BendView v, double ba, bool fromA)
    {
        // The shared edge stays in the known panel's plane (z = 0), shifted along the in-plane
        // normal by the allowance; no rotation is applied.
        var ps = fa.PointAt(v.AxisKnownStart, 0);
        var pe = fa.PointAt(v.AxisKnownEnd, 0);
        var u = (pe - ps).Unit();
        var zKnown = fa.ZAxis;
        var yKnown = Vec3.Cross(u, zKnown);
        var length = Vec3.Distance(ps, pe);
        var center = ps + yKnown * ba;
        var du = (v.AxisOtherEnd - v.AxisOtherStart).Unit();
        // Maps the other panel's 2D axis direction onto (u, yKnown) so the other panel's edge
        // lines up with the shifted edge; xo and yo stay orthonormal when du is a unit vector.
        var xo = u * du.X + yKnown * du.Y;
        var yo = u * du.Y - yKnown * du.X;
        var origin = center - xo * v.AxisOtherStart.X - yo * v.AxisOtherStart.Y;
        // The strip frame starts at the A-side end of the edge; coming from B it starts at the far
        // end with both axes negated.
        var sheet = fromA
            ? new Frame3(ps, u, yKnown)
            : new Frame3(ps + u * length + yKnown * ba, -u, -yKnown);
        var pose = new BendPose
        {
            Center = ps, AxisDirection = u, Length = length,
            StartRadial = -zKnown, RotationAxis = -u, AngleRad = 0,
            Unfolded = true, StripFrame = sheet, FlatNormal = zKnown,
        };
        return (new Frame3(origin, xo, yo), pose);
    }

    /// <summary>Đổi trục dựng panel gốc: mọi frame panel và pose bend bị điểm-cố-định
    /// nguồn→đích đẳng thức vẫn hợp thức (toàn bộ đồng nhất thức). Pose phẳng giữ mặt
    /// trung tính tại chỗ (FlatNormal đổi theo).</summary>
    public static void Remap(Result res, Frame3 from, Frame3 to)
    {
        // P maps points and V maps directions only, so translations affect origins and centers but
        // never axes.
        Vec3 P(Vec3 p) { var l = from.ToLocal(p); return to.PointAt(l.X, l.Y, l.Z); }
        Vec3 V(Vec3 v) => to.XAxis * Vec3.Dot(v, from.XAxis) + to.YAxis * Vec3.Dot(v, from.YAxis)
                        + to.ZAxis * Vec3.Dot(v, from.ZAxis);
        Frame3 F(Frame3 f) => new(P(f.Origin), V(f.XAxis), V(f.YAxis));
        foreach (var k in res.Frames.Keys.ToList()) res.Frames[k] = F(res.Frames[k]);
        foreach (var b in res.Bends)
        {
            b.Center = P(b.Center);
            b.AxisDirection = V(b.AxisDirection);
            b.StartRadial = V(b.StartRadial);
            b.RotationAxis = V(b.RotationAxis);
            // Only flat poses carry StripFrame and FlatNormal, so only those are remapped.
            if (b.Unfolded) { b.StripFrame = F(b.StripFrame); b.FlatNormal = V(b.FlatNormal); }
        }
    }

    internal static (Frame3 Frame, BendPose Pose) Place(Frame3 fa, BendView v, double alphaDeg, double r, double t)
    {
        // Axis in known frame
        var ps = fa.PointAt(v.AxisKnownStart, 0);
        var pe = fa.PointAt(v.AxisKnownEnd, 0);
        var u = (pe - ps).Unit();
        var zKnown = fa.ZAxis;
        var yKnown = Vec3.Cross(u, zKnown); // pháp tuyến tấm đã biết
        var aRad = alphaDeg * Math.PI / 180.0;
        var up = v.Direction == BendDirection.Up;
        // Tâm tiết diện bend (giao pháp mặt tấm đã biết với trục)
        var c0 = up ? ps + zKnown * r : ps - zKnown * (r + t);
        var axisSign = up ? -u : u; // trục quay của panel kia
        // Rotating the start point about the center by the bend angle gives the other panel's
        // edge; for a 90° bend with r = 2 the edge moves 2 along u×z and 2 along z.
        var c = c0 + Vec3.RotateAbout(ps - c0, axisSign, aRad);
        var yOther0 = Vec3.RotateAbout(yKnown, axisSign, aRad); // pháp panel kia LÚC NGANG
        // Tính tương thích local2D của BendCAD giữ NGUYÊN hệ trục 2D của tấm
        // (Mat2.hpp Transform_Local2D_Stationary: pivot = origin, changeOfBasis = I).
        // anchor1A/A1Ref là 2D trong hệ tấm B (trục [Y]).
        var du = (v.AxisOtherEnd - v.AxisOtherStart).Unit();
        // Same 2D-to-3D basis as in PlaceFlat, but using the rotated in-plane normal.
        var xo = u * du.X + yOther0 * du.Y;
        var yo = u * du.Y - yOther0 * du.X;
        var origin = c - xo * v.AxisOtherStart.X - yo * v.AxisOtherStart.Y;
        var frameOther = new Frame3(origin, xo, yo);
        var pose = new BendPose
        {
            Center = c0,
            AxisDirection = u,
            Length = Vec3.Distance(ps, pe),
            StartRadial = up ? -zKnown : zKnown,
            RotationAxis = axisSign,
            AngleRad = aRad,
            InnerRadius = r,
            OuterRadius = r + t,
        };
        return (frameOther, pose);
    }
}

internal readonly struct BendView
{
    public string Other { get; }
    public Vec2 AxisKnownStart { get; }
    public Vec2 AxisKnownEnd { get; }
    public Vec2 AxisOtherStart { get; }
    public Vec2 AxisOtherEnd { get; }
    public BendDirection Direction { get; }

    private BendView(string other, Vec2 ks, Vec2 ke, Vec2 os, Vec2 oe, BendDirection d)
    { Other = other; AxisKnownStart = ks; AxisKnownEnd = ke; AxisOtherStart = os; AxisOtherEnd = oe; Direction = d; }

    /// <summary>
    /// Seen from B, the start and end of both axes are swapped so the known axis still runs in the
    /// same 3D direction as seen from A.
    /// </summary>
    public static BendView From(Bend b, string known)
        => b.PanelA == known
            ? new BendView(b.PanelB, b.AxisAStart, b.AxisAEnd, b.AxisBStart, b.AxisBEnd, b.Direction)
            : new BendView(b.PanelA, b.AxisBEnd, b.AxisBStart, b.AxisAEnd, b.AxisAStart, b.Direction);
}
