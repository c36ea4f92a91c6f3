/*
 * Converts a Rhino Brep into an RBody for feature recognition, with lengths scaled by toMm. The
 * Brep is first duplicated, its coplanar faces are merged, and it is flipped outward if it is a
 * closed inward-facing solid. Edges shared by exactly two faces are then recorded, so that each
 * face's boundary segments can point back to them by body-edge index. Each face is classified as
 * planar, cylindrical or other, and its trims are exploded into line and arc segments. FaceAt
 * works on the returned normalized Brep, whose face indices match the RFace indices.
 */
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Recognition;
using Rhino;
using Rhino.Geometry;

namespace JaldaTec.Parametric.Geometry;

/// <summary>
/// Adapter: Brep → RBody cho nhận dạng feature. Gộp mặt đồng phẳng, đổi đơn vị sang mm,
/// phân loại mặt phẳng/trụ/khác và tách các vòng biên thành đoạn thẳng/cung.
/// </summary>
public static class BrepToRBody
{
    public sealed class Output(RBody body, Brep brep)
    {
        public RBody Body { get; } = body;
        public Brep Brep { get; } = brep;
        public List<string> Notes { get; } = new();
    }

    public static Output Convert(Brep source, double toMm, double tol)
    {
        // The source Brep is left untouched, and after the merge all face and edge indices refer
        // to the merged copy.
        var n = source.DuplicateBrep();
        n.MergeCoplanarFaces(tol);
        // An outward orientation matters because the convexity test below compares the face normal
        // with the radial direction.
        if (n.IsSolid && n.SolidOrientation == BrepSolidOrientation.Inward) n.Flip();

        var body = new RBody();
        var output = new Output(body, n);
        if (!n.IsSolid) output.Notes.Add(GeometryText.L("Khối không kín — nhận dạng vẫn chạy nhưng có thể thiếu cặp mặt."));

        var edges = new Dictionary<int, int>(); // brep edge → body edge
        foreach (var be in n.Edges)
        {
            var pair = be.AdjacentFaces();
            // Naked edges (one face) and non-manifold edges (three or more faces) are skipped, so
            // trims on them get edge index -1 below.
            if (pair.Length != 2) continue;
            bool smooth = IsSmooth(n, be, pair[0], pair[1], tol);
            // The value stored is this edge's position in body.Edges.
            edges[be.EdgeIndex] = body.Edges.Count;
            body.Edges.Add(new REdge(pair[0], pair[1], smooth,
                ToVec(be.PointAtStart, toMm), ToVec(be.PointAtEnd, toMm)));
        }

        foreach (var face in n.Faces)
        {
            var rf = new RFace { Index = face.FaceIndex };
            var (sampled, normal) = Sample(face);
            if (face.TryGetPlane(out var plane, tol))
            {
                rf.Kind = RFaceKind.Planar;
                rf.PlaneOrigin = ToVec(plane.ClosestPoint(sampled), toMm);
                rf.Normal = ToDir(normal);
            }
            else if (face.TryGetCylinder(out var cyl, tol))
            {
                rf.Kind = RFaceKind.Cylindrical;
                var axis = cyl.Axis; axis.Unitize();
                var foot = cyl.BasePlane.Origin;
                rf.AxisPoint = ToVec(foot, toMm);
                rf.AxisDirection = ToDir(axis);
                rf.Radius = cyl.Radius * toMm;
                // This is the sample point minus its projection onto the axis. With the foot at
                // the origin, the axis along Z and a sample at (5,0,3), radial is (5,0,0). An
                // outward normal of (1,0,0) gives a dot product of 5 > 0, so the face is a convex
                // boss. A hole's normal points toward the axis, so the result is negative.
                var radial = sampled - (foot + axis * ((sampled - foot) * axis));
                rf.Convex = radial * normal > 0;
            }
            else rf.Kind = RFaceKind.Other;

            // Area is a squared quantity, so it is scaled by toMm twice; a failed computation
            // gives 0.
            rf.Area = (AreaMassProperties.Compute(face.DuplicateFace(false), true, false, false, false)?.Area ?? 0) * toMm * toMm;
            foreach (var loop in face.Loops)
            {
                var segments = new List<RSegment>();
                foreach (var trim in loop.Trims)
                {
                    if (trim.Edge == null) continue;
                    var c = trim.Edge.DuplicateCurve();
                    // Reversing keeps the segments running in the loop's own direction.
                    if (trim.IsReversed()) c.Reverse();
                    int edgeIndex = edges.TryGetValue(trim.Edge.EdgeIndex, out var e) ? e : -1;
                    Explode(c, segments, edgeIndex, toMm, tol);
                }
                if (segments.Count > 0) rf.Loops.Add(new RLoop(loop.LoopType == BrepLoopType.Outer, segments));
            }
            body.Faces.Add(rf);
        }
        return output;
    }

    // Mặt gần điểm nhất mà hình chiếu của điểm không rơi ra ngoài mặt; -1 nếu không có.
    public static int FaceAt(Brep normalized, Point3d point)
    {
        int best = -1;
        double bestDist = double.MaxValue;
        foreach (var face in normalized.Faces)
        {
            if (!face.ClosestPoint(point, out var u, out var v)) continue;
            // Ties keep the first face found, because only a strictly smaller distance replaces
            // the best one.
            if (face.IsPointOnFace(u, v) == PointFaceRelation.Exterior) continue;
            double d = face.PointAt(u, v).DistanceTo(point);
            if (d < bestDist) { bestDist = d; best = face.FaceIndex; }
        }
        return best;
    }

    private static Vec3 ToVec(Point3d p, double s) => new(p.X * s, p.Y * s, p.Z * s);
    private static Vec3 ToDir(Vector3d v) { v.Unitize(); return new(v.X, v.Y, v.Z); }

    private static (Point3d, Vector3d) Sample(BrepFace f)
    {
        var du = f.Domain(0); var dv = f.Domain(1);
        // Cell centres of 5×5, then 17×17, then 65×65 grids are tried, and the first interior
        // point wins. Small trimmed regions are only found at the finer grids.
        foreach (int grid in new[] { 5, 17, 65 })
            for (int i = 0; i < grid; i++)
                for (int j = 0; j < grid; j++)
                {
                    double u = du.ParameterAt((i + 0.5) / grid), v = dv.ParameterAt((j + 0.5) / grid);
                    if (f.IsPointOnFace(u, v) != PointFaceRelation.Interior) continue;
                    return (f.PointAt(u, v), Normal(f, u, v));
                }
        // This fallback point may lie outside the trimmed region.
        double um = du.Mid, vm = dv.Mid;
        return (f.PointAt(um, vm), Normal(f, um, vm));
    }

    private static Vector3d Normal(BrepFace f, double u, double v)
    {
        var n = f.NormalAt(u, v); n.Unitize();
        return n;
    }

    private static bool IsSmooth(Brep b, BrepEdge e, int fa, int fb, double tol)
    {
        var mid = e.PointAt(e.Domain.Mid);
        var A = b.Faces[fa]; var B = b.Faces[fb];
        if (!A.ClosestPoint(mid, out var ua, out var va) || !B.ClosestPoint(mid, out var ub, out var vb)) return false;
        // Faces count as smooth when their normals differ by under 1°, that is, a dot product
        // above cos 1° ≈ 0.99985. A failed closest-point lookup counts as a sharp edge.
        return Normal(A, ua, va) * Normal(B, ub, vb) > Math.Cos(RhinoMathDeg(1));
    }

    private static double RhinoMathDeg(double deg) => deg * Math.PI / 180.0;

    // Tách cạnh thành đoạn thẳng/cung; PolyCurve tách đệ quy, đường cong khác xấp xỉ bằng cung và đoạn thẳng.
    private static void Explode(Curve c, List<RSegment> output, int edge, double s, double tol)
    {
        if (c is PolyCurve pc)
        {
            foreach (var seg in pc.Explode()) Explode(seg, output, edge, s, tol);
            return;
        }
        // The linearity test comes before the polyline test, so a straight curve yields one
        // segment.
        if (c.IsLinear(tol))
        {
            output.Add(new RSegment(ToVec(c.PointAtStart, s), ToVec(c.PointAtEnd, s), null, edge));
            return;
        }
        if (c.TryGetPolyline(out var pl))
        {
            for (int i = 0; i + 1 < pl.Count; i++)
                output.Add(new RSegment(ToVec(pl[i], s), ToVec(pl[i + 1], s), null, edge));
            return;
        }
        if (c.TryGetArc(out var arc, tol))
        {
            var arcCurve = new ArcCurve(arc);
            // A full circle's start and end coincide, so it is split into two half-arcs. Each half
            // then has distinct endpoints plus a midpoint.
            if (arcCurve.IsClosed || arc.AngleDegrees > 359.999)
            {
                var parts = arcCurve.Split(arcCurve.Domain.Mid);
                if (parts != null && parts.Length == 2)
                {
                    foreach (var part in parts)
                        output.Add(new RSegment(ToVec(part.PointAtStart, s), ToVec(part.PointAtEnd, s),
                            ToVec(part.PointAt(part.Domain.Mid), s), edge));
                    return;
                }
            }
            output.Add(new RSegment(ToVec(c.PointAtStart, s), ToVec(c.PointAtEnd, s),
                ToVec(c.PointAt(c.Domain.Mid), s), edge));
            return;
        }
        // Any other curve is approximated with a 1° angle tolerance and exploded recursively. If
        // the approximation fails, no segment is added.
        var flat = c.ToArcsAndLines(tol, RhinoMath.ToRadians(1), 0, 0);
        if (flat != null) foreach (var seg in flat.Explode()) Explode(seg, output, edge, s, tol);
    }
}
