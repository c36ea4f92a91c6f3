using System;
using System.Collections.Generic;
using System.Linq;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine
{
    /// <summary>Một góc: hai bend, đầu nào của mỗi bend nối tại góc.</summary>
    public sealed class BendCorner
    {
        public Bend A { get; set; }
        public bool AAtEnd { get; set; }
        public Bend B { get; set; }
        public bool BAtEnd { get; set; }

        /// <summary>
        /// The corner point is taken from bend A's axis A only; Find already requires B's matching
        /// end to coincide with it.
        /// </summary>
        public Vec2 Point => AAtEnd ? A.AxisAEnd : A.AxisAStart;
    }

    /// <summary>
    /// Tìm đỉnh-bend trên phẳng & công cụ cắt-góc: mặt cắt tại góc là half-plane
    /// (bisector góc-hai-flange) giao với flange đã kéo dài.
    /// </summary>
    public static class CornerTools
    {
        /// <summary>Tìm các cặp đầu bend (cùng PanelA) trùng nhau tại một điểm.</summary>
        public static List<BendCorner> Find(IList<Bend> bends, double tol = 1.0e-6)
        {
            var result = new List<BendCorner>();
            for (int i = 0; i < bends.Count; i++)
            {
                for (int k = i + 1; k < bends.Count; k++)
                {
                    var a = bends[i];
                    var b = bends[k];
                    // Only bends that share PanelA can meet at a corner; each unordered pair is
                    // visited once, because k always starts after i.
                    if (a.PanelA != b.PanelA)
                        continue;
                    foreach (bool aEnd in new[] { true, false })
                    {
                        foreach (bool bEnd in new[] { false, true })
                        {
                            var pa = aEnd ? a.AxisAEnd : a.AxisAStart;
                            var pb = bEnd ? b.AxisAEnd : b.AxisAStart;
                            // All four end pairings are tried, so two bends whose axes coincide at
                            // both ends give two corners.
                            if (!pa.EpsilonEquals(pb, tol))
                                continue;
                            result.Add(new BendCorner { A = a, AAtEnd = aEnd, B = b, BAtEnd = bEnd });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Kéo dài flange B tại đầu góc: hai đỉnh ở đầu đó dời ra theo hướng trục một đoạn big;
        /// đỉnh nằm trên trục được tách thêm một đỉnh tại đầu trục.
        /// </summary>
        public static void Extend(RegenContext ctx, Bend b, bool atEnd, double big, string extTag)
        {
            var pB = ctx.State.FindPanel(b.PanelB);
            var axisStart = b.AxisBStart;
            var axisEnd = b.AxisBEnd;
            var u = (axisEnd - axisStart).Unit();
            var perp = u.PerpRight();
            var end = atEnd ? axisEnd : axisStart;
            var outward = atEnd ? u : -u;

            var verts = pB.Outline.Vertices;
            var corners = Enumerable.Range(0, verts.Count)
                .Where(i => Math.Abs(Vec2.Dot(verts[i].Point - end, u)) <= 1.0e-6).ToList();
            // Exactly two such vertices are needed, a square end; any other flange shape raises
            // SM-E219.
            if (corners.Count != 2)
                throw new SmFeatureException(
                    "SM-E219",
                    "Flange " + pB.Id + " không phải hình chữ nhật ở đầu góc — chưa hỗ trợ.");

            var newVerts = new List<LoopVertex>();
            for (int i = 0; i < verts.Count; i++)
            {
                var v = verts[i];
                if (!corners.Contains(i))
                {
                    newVerts.Add(v);
                    continue;
                }

                bool adjacent = Math.Abs(Vec2.Dot(v.Point - end, perp)) <= 1.0e-6;
                var moved = v.Point + (outward * big);
                // The test for whether the next vertex is also a corner sets loop order, so the
                // inserted axis-end vertex lands on the correct side of the moved vertex.
                bool neighborAtEnd = corners.Contains((i + 1) % verts.Count);

                if (adjacent && neighborAtEnd)
                {
                    // The vertex on the axis stays at the axis end under extTag, and a moved copy
                    // keeps the old tag, so the edge along the axis is not stretched.
                    newVerts.Add(new LoopVertex(end, 0, extTag));
                    newVerts.Add(new LoopVertex(moved, 0, v.Tag));
                }
                else if (adjacent)
                {
                    newVerts.Add(new LoopVertex(moved, 0, extTag));
                    newVerts.Add(new LoopVertex(end, 0, v.Tag));
                }
                else
                {
                    newVerts.Add(v.WithPoint(moved));
                }
            }

            pB.Outline = new Loop2(newVerts);
        }

        /// <summary>Điểm trong flange B: giữa trục, lùi vào nửa bề rộng flange.</summary>
        public static Vec2 InteriorPoint(Bend b, Panel p)
        {
            var axisDir = (b.AxisBEnd - b.AxisBStart).Unit();
            var perp = axisDir.PerpRight();
            // maxD is the farthest perpendicular reach of the outline; half of it gives a point
            // midway into the flange width.
            double maxD = p.Outline.Vertices.Max(v => Vec2.Dot(v.Point - b.AxisBStart, perp));
            return ((b.AxisBStart + b.AxisBEnd) / 2) + (perp * (maxD / 2));
        }

        /// <summary>
        /// Trung phân góc 3D: điểm trên giao tuyến hai mặt giữa + pháp tuyến mặt phân giác hướng về phía flange A.
        /// null ⇒ hai flange song song hoặc không tách được.
        /// </summary>
        public static (Vec3 Bottom, Vec3 Sector)? Bisector(Frame3 fa, Vec2 qa, Frame3 fb, Vec2 qb, double t)
        {
            var za = fa.ZAxis;
            var zb = fb.ZAxis;
            var cross = Vec3.Cross(za, zb);
            // Parallel or nearly parallel flange normals have no line of intersection, so no
            // bisector exists.
            if (cross.Length < 1.0e-9)
                return null;
            var pa0 = fa.PointAt(0, 0, -t / 2);
            var pb0 = fb.PointAt(0, 0, -t / 2);
            double da = Vec3.Dot(za, pa0);
            double db = Vec3.Dot(zb, pb0);
            // This is a point on the line where the two mid-planes (offset -t/2) meet, from the
            // plane equations za·p=da and zb·p=db.
            var bottom = ((Vec3.Cross(zb, cross) * da) + (Vec3.Cross(cross, za) * db)) / Vec3.Dot(cross, cross);
            var sa = fa.PointAt(qa, -t / 2);
            var sb = fb.PointAt(qb, -t / 2);
            // Of the two bisecting planes (normals za-zb and za+zb), the chosen one is the plane
            // that puts the two sample points on opposite sides.
            foreach (var n in new[] { za - zb, za + zb })
            {
                if (n.Length < 1.0e-9)
                    continue;
                var nu = n.Unit();
                double ea = Vec3.Dot(sa - bottom, nu);
                double eb = Vec3.Dot(sb - bottom, nu);
                // A sign change shows the plane separates the flanges; the normal is flipped to
                // point toward flange A's sample point.
                if ((ea * eb) < 0)
                    return (bottom, ea > 0 ? nu : -nu);
            }

            return null;
        }

        /// <summary>
        /// Mặt gần/xa điểm clip + pháp tuyến hướng VÀO bên có điểm đó (dùng chung panel-A & panel-B).
        /// </summary>
        public static (Vec3 Point, Vec3 Normal) Face(Frame3 f, double t, Vec3 toward, bool far)
        {
            var w = f.ZAxis;
            double side = Vec3.Dot(toward - f.Origin, w);
            // A point above the mid-plane (-t/2) picks the face at w=0; far selects the opposite
            // face.
            bool pickZero = side > -t / 2;
            bool atZero = far ? !pickZero : pickZero;
            return (f.PointAt(0, 0, atZero ? 0 : -t), side > -t / 2 ? w : -w);
        }

        /// <summary>Nửa mặt phẳng trong mặt (u, v) của frame: pháp tuyến n, biên qua điểm x, lệch g.</summary>
        public static Loop2 HalfPlane(
            Frame3 f,
            Vec3 x,
            Vec3 n,
            double g,
            double t,
            bool midPlane,
            string tag)
        {
            // Clip(w) gives the signed clearance g, measured from the cutting plane at depth w
            // along the frame normal.
            double Clip(double w) => g - Vec3.Dot((f.Origin + (f.ZAxis * w)) - x, n);
            var a2 = new Vec2(Vec3.Dot(f.XAxis, n), Vec3.Dot(f.YAxis, n));
            double scale = a2.Length;
            if (scale < 1.0e-9)
                throw new SmFeatureException("SM-E219", "Mặt cắt góc song song mặt flange.");

            // Biên cắt: mặt giữa, hoặc bên sâu hơn của hai mặt.
            double bottom = midPlane ? Clip(-t / 2) : Math.Max(Clip(0), Clip(-t));
            var dir = a2 / scale;
            // The boundary line lies where the projected distance equals bottom; dividing by scale
            // turns plane units into in-plane units.
            var point = dir * (bottom / scale);
            var perp = dir.PerpRight();
            return new Loop2(new[]
            {
                new LoopVertex(point - (perp * 1.0e5), 0, tag),
                new LoopVertex(point + (perp * 1.0e5), 0, null),
                new LoopVertex(point + (perp * 1.0e5) + (dir * (2 * 1.0e5)), 0, null),
                new LoopVertex(point - (perp * 1.0e5) + (dir * (2 * 1.0e5)), 0, null),
            });
        }

        /// <summary>
        /// Giao outline + holes của panel với nửa mặt phẳng; lỗi nếu kết quả rỗng/rời mảnh hoặc ăn vào trục uốn.
        /// </summary>
        public static void Clip(RegenContext ctx, Panel p, Bend b, Loop2 half)
        {
            var clipped = RegionBoolean.Intersection(new[] { p.Outline }.Concat(p.Holes), new[] { half }, ctx.Tol);

            // The clip must leave exactly one outer loop; an empty or split flange raises SM-E219.
            if (clipped.Outer.Count != 1)
                throw new SmFeatureException(
                    "SM-E219",
                    "Cắt góc làm flange " + p.Id + " rỗng hoặc rời mảnh — kiểm tra góc/chiều dài/khe.");

            double axisLen = Vec2.Distance(b.AxisBStart, b.AxisBEnd);
            double axisTotal = clipped.Outer[0].Segments().Where(s => BendStrip.IsOnAxis(b, p.Id, s, 1.0e-6)).Sum(s => s.Length);
            // If the length left on the bend axis is shorter than the full axis, the cut has
            // reached into the bend zone.
            if (axisTotal < axisLen - 1.0e-6)
                throw new SmFeatureException(
                    "SM-E219",
                    "Mặt cắt góc ăn vào vùng uốn của " + p.Id + " — góc giữa hai flange quá nhỏ hoặc khe quá lớn.");

            p.Outline = clipped.Outer[0];
            // Holes are replaced by the holes that come out of the intersection, so any hole cut
            // away by the half-plane disappears.
            p.Holes.Clear();
            p.Holes.AddRange(clipped.Holes);
        }

        /// <summary>Độ dài kéo dài đủ lớn để vượt qua cả 2 flange.</summary>
        public static double ExtendLength(RegenContext ctx, Panel a, Panel b)
        {
            static double Size(Panel p)
            {
                var (mn, mx) = p.Outline.BoundingBox();
                return Vec2.Distance(mn, mx);
            }

            // Twice the sum of the two bounding-box diagonals plus a thickness margin; for
            // diagonals of 100 and 50 with t=2, this gives 300+20+10=330.
            return (2 * (Size(a) + Size(b))) + (10 * ctx.Thickness) + 10;
        }

        public static BendCorner Nearest(RegenResult res, Vec3 point, double maxDistance)
        {
            if (res.Folded == null)
            {
                return null;
            }

            BendCorner best = null;
            double bestDistance = maxDistance;
            // Hem bends are left out of the corner search.
            foreach (var corner in Find(res.State.Bends.Where(b => b.Kind != BendKind.Hem).ToList()))
            {
                if (!res.Folded.Frames.TryGetValue(corner.A.PanelA, out var frame))
                {
                    continue;
                }

                // The corner point lies in panel A's flat coordinates and is mapped into 3D
                // through that panel's folded frame.
                var worldCorner = frame.PointAt(corner.Point, 0);
                double distance = Vec3.Distance(worldCorner, point);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = corner;
                }
            }

            return best;
        }

        /// <summary>
        /// The key depends on order: it uses A|B exactly as Find paired the bends.
        /// </summary>
        public static string Key(BendCorner c) => c.A.Id + "|" + c.B.Id;

        public static PoseSolver.Result Solve(RegenContext ctx)
        {
            // Bends must be recomputed before the pose solve because the solver reads the state
            // they produce.
            Regen.ComputeBends(ctx);
            return PoseSolver.Solve(ctx.State, ctx.RootPanelId, ctx.RootFrame, ctx.Thickness, null, ctx.Tol);
        }
    }
}
