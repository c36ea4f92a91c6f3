/*
 * Finds a minimum-area rectangle that encloses flat geometry lying in 3D space. Solve collects
 * exact vertices and rational Bezier spans from curves, meshes, breps, surfaces and points, then
 * takes the given plane or builds one. It projects every point into that plane and checks that
 * each one lies within tolerance of it. Each span is split until its control polygon is within
 * tolerance of its chord. Control points, which enclose the curve when weights are positive, feed
 * the enclosing solve, and chord endpoints feed a second solve that gives a lower area bound. The
 * padded rectangle, its transform to world XY and the area gap are returned together.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace ObnoRix.Utils;

internal static class FlatBoundingBoxEngine
{
    /// <summary>
    /// Checked on the raw point count before projection, and again on the enclosing list while
    /// subdivision adds points.
    /// </summary>
    private const int PointLimit = 500_000;

    /// <summary>
    /// LowerArea comes from points that lie on the geometry, shrunk by padding, and AreaGap is the
    /// reported rectangle area minus it. Points is the size of the on-curve list, and HullPoints is
    /// the count reported by the solver.
    /// </summary>
    internal sealed record Result(Rectangle3d Box, Transform ToXY, double LowerArea, double AreaGap,
        double NumericalPadding, bool Curved, int Points, int HullPoints);

    public static Result Solve(IReadOnlyList<GeometryBase> geometry, Plane? requestedPlane, double tolerance,
        double orientationTieTolerance = 0)
    {
        if (!double.IsFinite(tolerance) || tolerance <= 0) throw new ArgumentException("Tolerance phải lớn hơn 0 và hữu hạn.");
        if (geometry == null || geometry.Count == 0) throw new ArgumentException("Chưa có hình học tấm phẳng.");
        var vertices = new List<Point3d>();
        var spans = new List<Span>();
        // Extract only appends: polylines, meshes and points add exact vertices, and other curves
        // add Bezier spans.
        foreach (var item in geometry) Extract(item, vertices, spans, tolerance);
        var all = new List<Point3d>(vertices);
        foreach (var span in spans) all.AddRange(span.Points);
        if (all.Count == 0) throw new ArgumentException("Hình học không có điểm hoặc biên hợp lệ.");
        if (all.Count > PointLimit) throw new ArgumentException("Quá 500.000 điểm điều khiển; hãy chia tấm thành các nhánh.");
        foreach (var point in all) if (!point.IsValid) throw new ArgumentException("Hình học chứa tọa độ không hợp lệ.");
        // With no plane given, one is fitted from all collected points, including the span control
        // points.
        var plane = requestedPlane ?? FindPlane(all);
        if (!plane.IsValid) throw new ArgumentException("Plane không hợp lệ.");
        // Canonical translation avoids dependence on matching normal signs for
        // positive and negative changes of the source coordinates.
        plane.Origin = plane.ClosestPoint(all[0]);
        var polygon = new List<MinimumAreaRectangle2D.Point>();
        var hull = new List<MinimumAreaRectangle2D.Point>();
        var scale = 0d;
        var worldScale = 0d;

        // Throws when a point is off the plane by more than tolerance. As a side effect it records
        // the largest local and world coordinate magnitudes, and the padding is computed from
        // these only after every point has been projected.
        MinimumAreaRectangle2D.Point Project(Point3d value)
        {
            var v = value - plane.Origin;
            if (Math.Abs(v * plane.ZAxis) > tolerance)
                throw new ArgumentException("Hình học chưa phẳng hoặc không đồng phẳng trong Tolerance. Hãy nối biên/tấm đã flatten (không nối solid có bề dày).");
            var u = v * plane.XAxis;
            var x = v * plane.YAxis;
            scale = Math.Max(scale, Math.Max(Math.Abs(u), Math.Abs(x)));
            worldScale = Math.Max(worldScale, Math.Max(Math.Abs(value.X), Math.Max(Math.Abs(value.Y), Math.Abs(value.Z))));
            return new MinimumAreaRectangle2D.Point(u, x);
        }

        // Exact vertices lie on the geometry, so they count toward both the lower bound and the
        // enclosing set.
        foreach (var vertex in vertices)
        {
            var point = Project(vertex);
            polygon.Add(point);
            hull.Add(point);
        }
        foreach (var span in spans)
        {
            var projected = new MinimumAreaRectangle2D.Point[span.Points.Length];
            for (var i = 0; i < projected.Length; i++) projected[i] = Project(span.Points[i]);
            Subdivide(projected, span.Weights, tolerance, 0, polygon, hull);
        }
        var solution = MinimumAreaRectangle2D.Solve(hull, orientationTieTolerance);
        // Without curves the two point lists hold the same points, so the first solution is
        // reused.
        var lower = spans.Count == 0 ? solution : MinimumAreaRectangle2D.Solve(polygon);
        // Padding grows linearly with the largest coordinate: a maximum of 1000 gives about
        // 1.42e-11.
        var padding = 1.4210854715202004e-14 * Math.Max(scale, worldScale);
        if (padding > tolerance) throw new ArgumentException("Tolerance quá nhỏ so với độ lớn tọa độ. Di chuyển hình về gần gốc hoặc tăng Tolerance.");
        // The degeneracy test uses the unpadded width and height.
        if (solution.Width <= tolerance || solution.Height <= tolerance)
            throw new ArgumentException("Tấm suy biến: điểm, đường thẳng hoặc chiều rộng nhỏ hơn Tolerance.");
        if (!double.IsFinite(solution.Area)) throw new ArgumentException("Diện tích vượt phạm vi số học.");
        // A solver axis (a, b) becomes a·X + b·Y in the plane, and y2 uses (-b, a), its quarter
        // turn. For example, (1, 0) keeps the plane's own axes.
        var x2 = solution.Axis.X * plane.XAxis + solution.Axis.Y * plane.YAxis;
        var y2 = -solution.Axis.Y * plane.XAxis + solution.Axis.X * plane.YAxis;
        var source = plane.PointAt(solution.Center.X, solution.Center.Y);
        var width = solution.Width + 2 * padding;
        var height = solution.Height + 2 * padding;
        // The corner is moved back by half the padded size, so the widened rectangle stays centred
        // on the solution centre.
        var targetOrigin = source - 0.5 * width * x2 - 0.5 * height * y2;
        var boxPlane = new Plane(targetOrigin, x2, y2);
        var rectangle = new Rectangle3d(boxPlane, width, height);
        // Subtracts 4·padding·(Width+Height+padding) and clamps the result at zero. For example,
        // 10×5 with padding 0.001 gives 50 − 0.060004 = 49.939996.
        var lowerArea = Math.Max(0, lower.Area - 4 * padding * (lower.Width + lower.Height + padding));
        return new Result(rectangle, Transform.PlaneToPlane(boxPlane, Plane.WorldXY), lowerArea,
            Math.Max(0, rectangle.Area - lowerArea), padding, spans.Count != 0, polygon.Count, solution.HullCount);
    }

    /// <summary>
    /// The origin is the first point, and the other points choose the axes.
    /// </summary>
    private static Plane FindPlane(List<Point3d> points)
    {
        var origin = points[0];
        var xAxis = Vector3d.Zero;
        var maxLength = 0.0;
        foreach (var point in points)
        {
            var vector = point - origin;
            // The farthest point from the first one sets the X axis, and the point farthest from
            // that line sets the normal, so near-collinear input is rejected below.
            if (vector.SquareLength <= maxLength) continue;
            maxLength = vector.SquareLength;
            xAxis = vector;
        }
        // The X axis is zero only if every point coincides with the first one.
        if (!xAxis.Unitize()) throw new ArgumentException("Tấm chỉ có một điểm.");
        var normal = Vector3d.Zero;
        maxLength = 0;
        foreach (var point in points)
        {
            // With a unit X axis, the cross product's length equals the point's distance from the
            // X line.
            var candidate = Vector3d.CrossProduct(xAxis, point - origin);
            if (candidate.SquareLength <= maxLength) continue;
            maxLength = candidate.SquareLength;
            normal = candidate;
        }
        if (!normal.Unitize()) throw new ArgumentException("Các điểm của tấm thẳng hàng.");
        // Canonicalize only the normal orientation, not the plane X axis. A
        // sign-canonical X axis can jump under an arbitrarily small coordinate
        // translation and change the reported BoxU convention.
        var primary = Math.Abs(normal.Z) >= Math.Max(Math.Abs(normal.X), Math.Abs(normal.Y)) ? normal.Z
            : Math.Abs(normal.Y) >= Math.Abs(normal.X) ? normal.Y : normal.X;
        if (primary < 0) normal = -normal;
        // Removes the normal part from world X. When the normal is close to X, world Y is used
        // instead. A normal of (0,0,1) gives axes matching world XY.
        var inPlane = Vector3d.XAxis - normal.X * normal;
        if (inPlane.Length < 0.1) inPlane = Vector3d.YAxis - normal.Y * normal;
        inPlane.Unitize();
        return new Plane(origin, inPlane, Vector3d.CrossProduct(normal, inPlane));
    }

    private static void Extract(GeometryBase geometry, List<Point3d> vertices, List<Span> spans, double tolerance)
    {
        if (geometry == null || !geometry.IsValid) throw new ArgumentException("Hình học rỗng hoặc không hợp lệ.");
        switch (geometry)
        {
            // Curves that are exact polylines add their vertices directly and are never
            // subdivided.
            case Curve curve when curve.TryGetPolyline(out var polyline):
                vertices.AddRange(polyline);
                break;
            case Curve curve:
                // After MakePiecewiseBezier, neighbouring segments share an end control point.
                // Degree 3 with 7 points therefore gives spans 0–3 and 3–6, which is why (Count−1)
                // must divide evenly by the degree.
                using (var nurbs = curve.ToNurbsCurve())
                {
                    if (nurbs == null || !nurbs.MakePiecewiseBezier(false))
                        throw new ArgumentException("Không thể đổi đường cong thành các đoạn Bezier chính xác.");
                    var degree = nurbs.Degree;
                    if (degree < 1 || degree > 32) throw new ArgumentException("Chỉ hỗ trợ đường cong bậc 1–32.");
                    if ((nurbs.Points.Count - 1) % degree != 0) throw new ArgumentException("Cấu trúc Bezier không hợp lệ.");
                    for (var start = 0; start + degree < nurbs.Points.Count; start += degree)
                    {
                        var points = new Point3d[degree + 1];
                        var weights = new double[degree + 1];
                        // Weights must be positive so each rational segment stays inside the
                        // convex hull of its control points.
                        var maxWeight = 0.0;
                        for (var i = 0; i <= degree; i++)
                        {
                            var control = nurbs.Points[start + i];
                            points[i] = control.Location;
                            weights[i] = control.Weight;
                            if (!double.IsFinite(control.Weight) || control.Weight <= 0)
                                throw new ArgumentException("NURBS cần trọng số dương để bảo đảm bao kín.");
                            maxWeight = Math.Max(maxWeight, control.Weight);
                        }
                        // Preserve bounded weights without overflowing weighted coordinates.
                        for (var i = 0; i <= degree; i++)
                        {
                            weights[i] /= maxWeight;
                            // Dividing by the span's largest weight sets that weight to 1. A span
                            // is rejected when any other weight ends up below the fixed floor.
                            if (weights[i] < 1e-100) throw new ArgumentException("Trọng số NURBS có tỷ lệ quá lớn.");
                        }
                        spans.Add(new Span(points, weights));
                    }
                }
                break;
            // Every mesh vertex is treated as an exact point.
            case Mesh mesh:
                for (var i = 0; i < mesh.Vertices.Count; i++) vertices.Add(mesh.Vertices.Point3dAt(i));
                break;
            case Brep brep:
                // Every face must be planar within tolerance before its edges are used.
                foreach (var face in brep.Faces)
                    if (!face.IsPlanar(tolerance)) throw new ArgumentException("Brep có mặt cong. Hãy flatten trước hoặc nối riêng các đường biên 2D.");
                // Extract only topological boundaries. Using brep.Vertices or a
                // mesh would include opposite faces of a thickened 3D panel.
                foreach (var edge in brep.Edges) Extract(edge, vertices, spans, tolerance);
                break;
            case Surface surface:
                // The temporary brep is disposed once its edges have been extracted.
                using (var brep = surface.ToBrep()) Extract(brep, vertices, spans, tolerance);
                break;
            case Point point:
                vertices.Add(point.Location);
                break;
            default:
                throw new ArgumentException("Không hỗ trợ " + geometry.GetType().Name + ". Dùng Curve, Mesh, Brep hoặc Surface phẳng.");
        }
    }

    /// <summary>
    /// Control points and normalized weights for one Bezier segment, both of length degree + 1.
    /// </summary>
    private sealed record Span(Point3d[] Points, double[] Weights);

    /// <summary>
    /// Runs rational de Casteljau splitting at the midpoint in homogeneous coordinates and recurses
    /// on each half until the half is flat.
    /// </summary>
    private static void Subdivide(MinimumAreaRectangle2D.Point[] p, double[] w, double tolerance, int depth,
        List<MinimumAreaRectangle2D.Point> inner, List<MinimumAreaRectangle2D.Point> outer)
    {
        var flat = true;
        // A span is flat when each interior control point is within tolerance of the end-to-end
        // chord. Degree-1 spans have no interior points, so they are always flat.
        for (var i = 1; i < p.Length - 1; i++)
            if (DistanceToSegment(p[i], p[0], p[^1]) > tolerance) { flat = false; break; }
        if (flat)
        {
            // The limit is checked before appending, so the enclosing list never goes past
            // PointLimit.
            if (outer.Count + p.Length > PointLimit)
                throw new ArgumentException("Vượt giới hạn 500.000 điểm; tăng Tolerance hoặc chia nhánh.");
            // Only the endpoints lie on the curve, so they go to the lower-bound list. The whole
            // control polygon goes to the enclosing list.
            inner.Add(p[0]);
            inner.Add(p[^1]);
            outer.AddRange(p);
            return;
        }
        if (depth >= 32) throw new ArgumentException("Không đạt Tolerance sau 32 lần chia Bezier. Tăng Tolerance.");
        var n = p.Length;
        var x = new double[n]; var y = new double[n]; var weight = (double[])w.Clone();
        // Coordinates are premultiplied by their weights, and the weights are averaged alongside
        // them.
        for (var i = 0; i < n; i++) { x[i] = p[i].X * w[i]; y[i] = p[i].Y * w[i]; }
        var left = new MinimumAreaRectangle2D.Point[n]; var right = new MinimumAreaRectangle2D.Point[n];
        var lw = new double[n]; var rw = new double[n];
        left[0] = p[0]; right[^1] = p[^1]; lw[0] = w[0]; rw[^1] = w[^1];
        // Each level averages neighbours in place. The first entry gives the next left control
        // point, and the last live entry gives the next right one. For a quadratic, level 1 yields
        // (P0+P1)/2 and (P1+P2)/2, and level 2 yields (P0+2P1+P2)/4, which both halves share.
        for (var level = 1; level < n; level++)
        {
            for (var i = 0; i < n - level; i++)
            {
                x[i] = 0.5 * (x[i] + x[i + 1]); y[i] = 0.5 * (y[i] + y[i + 1]); weight[i] = 0.5 * (weight[i] + weight[i + 1]);
            }
            var right0 = n - level - 1;
            left[level] = new MinimumAreaRectangle2D.Point(x[0] / weight[0], y[0] / weight[0]);
            lw[level] = weight[0];
            right[right0] = new MinimumAreaRectangle2D.Point(x[right0] / weight[right0], y[right0] / weight[right0]);
            rw[right0] = weight[right0];
        }
        Subdivide(left, lw, tolerance, depth + 1, inner, outer);
        Subdivide(right, rw, tolerance, depth + 1, inner, outer);
    }

    /// <summary>
    /// Projects p onto the segment with t clamped to [0,1]. When a equals b, t is 0 and the result
    /// is the distance to a.
    /// </summary>
    private static double DistanceToSegment(MinimumAreaRectangle2D.Point p, MinimumAreaRectangle2D.Point a, MinimumAreaRectangle2D.Point b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var denominator = dx * dx + dy * dy;
        var t = denominator == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / denominator, 0, 1);
        var px = p.X - a.X - t * dx;
        var py = p.Y - a.Y - t * dy;
        return Math.Sqrt(px * px + py * py);
    }
}
