/*
 * Maps points and directions between a 3D triangle mesh and its flattened copy, and holds the
 * line/arc records that the boundary fit produces and checks. FlatMap finds the closest point on
 * the 3D or flat mesh and computes barycentric weights in one triangle. It then applies those
 * weights to the same triangle's other image. The 3D search grid is built in the constructor; the
 * flat one is built on the first Unmap call and then kept. OutlineSegment supplies the length,
 * point, signed-area and distance formulas that OutlineLoop and FlatOutlineReport totals are built
 * from.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank;

/// <summary>Ánh xạ giữa lưới 3D và lưới trải phẳng.</summary>
public sealed class FlatMap
{
    /// <summary>
    /// Node i of _final and node i of _flat are the same mesh node, so one triangle's indices
    /// address both arrays.
    /// </summary>
    private readonly V3[] _final;
    private readonly V2[] _flat;
    private readonly Tri[] _triangles;
    private readonly TriangleGrid _grid;
    /// <summary>
    /// Null until the first Unmap call, which builds it and reuses it afterwards.
    /// </summary>
    private TriangleGrid? _flatGrid;

    public FlatMap(V3[] final, V2[] flat, Tri[] triangles)
    {
        _final = final ?? throw new ArgumentNullException(nameof(final));
        _flat = flat ?? throw new ArgumentNullException(nameof(flat));
        _triangles = triangles ?? throw new ArgumentNullException(nameof(triangles));
        // Equal counts are required because every Tri index is read from both the 3D and the flat
        // array.
        if (final.Length != flat.Length)
            throw new ArgumentException("Số nút 3D và số nút phẳng phải bằng nhau.");
        if (triangles.Length == 0) throw new ArgumentException("Lưới không có tam giác nào.", nameof(triangles));
        _grid = new TriangleGrid(final, triangles);
    }

    /// <summary>Dựng từ nút 3D, nút phẳng và tam giác của kết quả.</summary>
    public static FlatMap From(BlankResult result)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        return new FlatMap(result.FinalNodes, result.FlatNodes, result.Triangles);
    }

    /// <summary>Ảnh phẳng của điểm gần nhất trên lưới; <paramref name="distanceMm"/> là khoảng cách tới lưới.</summary>
    public V2 Map(V3 point, out double distanceMm, out int triangle)
    {
        // The barycentric weights are measured on the 3D triangle and then applied to that
        // triangle's flat vertices.
        var clamped = _grid.ClosestPoint(point, out triangle);
        distanceMm = (clamped - point).Length;
        // A negative triangle index means no triangle was found; the caller gets a NaN point, but
        // distanceMm is still set.
        if (triangle < 0) return new V2(double.NaN, double.NaN);
        Barycentric(clamped, triangle, out double u, out double v, out double w);
        return FlatAt(triangle, u, v, w);
    }

    /// <summary>
    /// Như <see cref="Map"/>, nhưng dùng hình chiếu lên mặt phẳng tam giác gần nhất khi nó cách
    /// điểm gần nhất không quá <paramref name="reach"/> lần cạnh dài nhất, để ngoại suy qua mép lưới.
    /// </summary>
    public V2 MapExtended(V3 point, out double distanceMm, out int triangle, double reach)
    {
        var clamped = _grid.ClosestPoint(point, out triangle);
        distanceMm = (clamped - point).Length;
        if (triangle < 0) return new V2(double.NaN, double.NaN);
        var t = _triangles[triangle];
        var a = _final[t.A];
        var b = _final[t.B];
        var c = _final[t.C];
        // The cross product's length is twice the triangle's area, so a zero length means a
        // degenerate triangle.
        var normal = (b - a).Cross(c - a);
        double doubleArea = normal.Length;
        if (doubleArea > 0)
        {
            // Tam giác diện tích 0 không có pháp tuyến nên giữ điểm gần nhất.
            normal = (1 / doubleArea) * normal;
            var projected = point - (point - a).Dot(normal) * normal;
            double edge = Math.Max((b - a).Length, Math.Max((c - b).Length, (a - c).Length));
            // The projection is used only when it lies near the closest point. For example, reach
            // 0.5 and a longest edge of 10 mm accept a projection up to 5 mm away. Weights outside
            // the triangle then extrapolate linearly past the mesh edge.
            if ((projected - clamped).Length <= reach * edge) clamped = projected;
        }
        Barycentric(clamped, triangle, out double u, out double v, out double w);
        return FlatAt(triangle, u, v, w);
    }

    /// <summary>Điểm 3D ứng với một điểm trên lưới phẳng.</summary>
    public V3 Unmap(V2 point, out double distanceMm, out int triangle)
    {
        // Flat nodes are lifted to z = 0 so that the same TriangleGrid search works in the plane.
        if (_flatGrid == null)
        {
            var planar = new V3[_flat.Length];
            for (int i = 0; i < planar.Length; i++) planar[i] = new V3(_flat[i].X, _flat[i].Y, 0);
            _flatGrid = new TriangleGrid(planar, _triangles);
        }
        var p = new V3(point.X, point.Y, 0);
        var clamped = _flatGrid.ClosestPoint(p, out triangle);
        distanceMm = (clamped - p).Length;
        if (triangle < 0) return new V3(double.NaN, double.NaN, double.NaN);
        var flatTri = _triangles[triangle];
        var a2 = _flat[flatTri.A];
        var b2 = _flat[flatTri.B];
        var c2 = _flat[flatTri.C];
        // den is twice the flat triangle's signed area. When it is zero, u and v stay 0 and the
        // point maps to vertex A.
        double den = (b2.X - a2.X) * (c2.Y - a2.Y) - (c2.X - a2.X) * (b2.Y - a2.Y);
        double u = 0, v = 0;
        if (Math.Abs(den) > 0)
        {
            u = ((clamped.X - a2.X) * (c2.Y - a2.Y) - (c2.X - a2.X) * (clamped.Y - a2.Y)) / den;
            v = ((b2.X - a2.X) * (clamped.Y - a2.Y) - (clamped.X - a2.X) * (b2.Y - a2.Y)) / den;
        }
        // w weights vertex A, u weights B and v weights C, matching the solve above.
        double w = 1 - u - v;
        var a3 = _final[flatTri.A];
        var b3 = _final[flatTri.B];
        var c3 = _final[flatTri.C];
        return new V3(w * a3.X + u * b3.X + v * c3.X,
                      w * a3.Y + u * b3.Y + v * c3.Y,
                      w * a3.Z + u * b3.Z + v * c3.Z);
    }

    /// <summary>
    /// Đưa một hướng từ 3D về mặt phẳng: chiếu hướng lên mặt phẳng tam giác gần nhất,
    /// dời một đoạn bằng 1/4 cạnh dài nhất, rồi lấy hiệu hai ảnh phẳng và chuẩn hóa.
    /// </summary>
    public bool TryMapDirection(V3 point, V3 direction, out V2 flatDirection)
    {
        flatDirection = new V2(double.NaN, double.NaN);
        // Map finds the triangle whose flat image turns the direction into a flat direction.
        var origin = Map(point, out double _, out int triangle);
        if (triangle < 0) return false;
        var t = _triangles[triangle];
        var a = _final[t.A];
        var b = _final[t.B];
        var c = _final[t.C];
        var normal = (b - a).Cross(c - a).Unit();
        var edgeLength = (b - a).Length;
        edgeLength = (c - b).Length > edgeLength ? (c - b).Length : edgeLength;
        edgeLength = (a - c).Length > edgeLength ? (a - c).Length : edgeLength;
        // Stops when the triangle has no usable unit normal or no positive edge length.
        if (normal.Length < 0.5 || !(edgeLength > 0)) return false;

        // Bỏ thành phần pháp tuyến, chỉ ánh xạ phần tiếp tuyến.
        var tangent = direction - direction.Dot(normal) * normal;
        // The tangent must be a meaningful fraction of the direction. A zero direction fails here
        // because 0 > 0 is false.
        if (!(tangent.Length > 1e-9 * Math.Max(direction.Length, 1e-300))) return false;
        tangent = tangent.Unit();
        // Steps a quarter of the longest edge from the clamped point. Even when this leaves the
        // triangle, the weights extrapolate the triangle's affine flat map, so the difference
        // below is still that map applied to the tangent.
        var local = _grid.ClosestPoint(point, out _) + 0.25 * edgeLength * tangent;
        Barycentric(local, triangle, out double u, out double v, out double w);
        var difference = FlatAt(triangle, u, v, w) - origin;
        double length = difference.Length;
        if (!(length > 0) || double.IsNaN(length)) return false;
        flatDirection = new V2(difference.X / length, difference.Y / length);
        return true;
    }

    private V2 FlatAt(int triangle, double u, double v, double w)
    {
        var t = _triangles[triangle];
        var a = _flat[t.A];
        var b = _flat[t.B];
        var c = _flat[t.C];
        // u, v and w weight vertices A, B and C, the order Barycentric returns them in.
        return new V2(u * a.X + v * b.X + w * c.X, u * a.Y + v * b.Y + w * c.Y);
    }

    private void Barycentric(V3 p, int triangle, out double u, out double v, out double w)
    {
        // Tính trong ảnh 3D rồi dùng bộ số đó cho ảnh phẳng.
        var t = _triangles[triangle];
        var a = _final[t.A];
        var d1 = _final[t.B] - a;
        var d2 = _final[t.C] - a;
        var r = p - a;
        double d11 = d1.Dot(d1), d12 = d1.Dot(d2), d22 = d2.Dot(d2), pr1 = r.Dot(d1), pr2 = r.Dot(d2);
        double det = d11 * d22 - d12 * d12;
        // A degenerate triangle puts all the weight on vertex A.
        if (!(Math.Abs(det) > 0)) { u = 1; v = 0; w = 0; return; }
        // Solves the 2×2 normal equations in edge vectors d1 and d2. A point off the triangle's
        // plane therefore gets the weights of its projection onto that plane.
        v = (d22 * pr1 - d12 * pr2) / det;
        w = (d11 * pr2 - d12 * pr1) / det;
        u = 1 - v - w;
    }
}

/// <summary>Đoạn thẳng hoặc cung phẳng theo tọa độ mm trên sketch.</summary>
public sealed class OutlineSegment
{
    public OutlineSegmentKind Kind;
    public V2 Start, End;
    // Cung: center, bán kính, góc đầu và độ quét có dấu đơn vị rad.
    public V2 Center;
    public double RadiusMm;
    public double StartAngleRad;
    public double SweepRad;
    public bool FullCircle;

    /// <summary>
    /// The sign of the sweep gives the arc's direction; a line keeps sweep 0 and reads as
    /// clockwise.
    /// </summary>
    public bool CounterClockwise => SweepRad > 0;
    /// <summary>
    /// For an arc, the length is radius times absolute sweep; for example, r = 2 and sweep π/2 give
    /// π mm.
    /// </summary>
    public double LengthMm => Kind == OutlineSegmentKind.Line
        ? (End - Start).Length
        : RadiusMm * Math.Abs(SweepRad);

    public V2 PointAt(double t)
    {
        if (Kind == OutlineSegmentKind.Line)
            return new V2(Start.X + (End.X - Start.X) * t, Start.Y + (End.Y - Start.Y) * t);
        // t runs from 0 at Start to 1 at End along the signed sweep.
        double theta = StartAngleRad + SweepRad * t;
        return new V2(Center.X + RadiusMm * Math.Cos(theta), Center.Y + RadiusMm * Math.Sin(theta));
    }

    /// <summary>Thành phần của 0,5*sum(x*dy-y*dx); tổng có dấu mới là diện tích.</summary>
    public double SignedAreaTerm()
    {
        // The chord term is the shoelace contribution of the segment. An arc adds its circular
        // segment, 0.5·r²·(θ − sin θ), with θ's sign. For a full circle, Start equals End, so the
        // chord term is 0 and the term is 0.5·r²·2π = πr².
        double chord = 0.5 * (Start.X * End.Y - End.X * Start.Y);
        return Kind == OutlineSegmentKind.Line
            ? chord
            : chord + 0.5 * RadiusMm * RadiusMm * (SweepRad - Math.Sin(SweepRad));
    }

    public double DistanceTo(V2 p)
    {
        if (Kind == OutlineSegmentKind.Line) return PlanarGeometry.DistanceToSegment(p, Start, End);
        var v = new V2(p.X - Center.X, p.Y - Center.Y);
        double r = v.Length;
        // At the centre, every arc point is one radius away.
        if (r < 1e-15) return RadiusMm;
        double theta = PlanarGeometry.NormalizeSigned(Math.Atan2(v.Y, v.X) - StartAngleRad, SweepRad);
        bool inside = SweepRad >= 0 ? theta >= 0 && theta <= SweepRad : theta <= 0 && theta >= SweepRad;
        // Inside the swept range, the distance is radial; outside it, the nearest endpoint is
        // used.
        if (inside) return Math.Abs(r - RadiusMm);
        return Math.Min((p - Start).Length, (p - End).Length);
    }

    public OutlineSegment Reversed()
    {
        var r = new OutlineSegment
        {
            Kind = Kind, Start = End, End = Start, Center = Center,
            RadiusMm = RadiusMm, FullCircle = FullCircle,
        };
        if (Kind == OutlineSegmentKind.Arc)
        {
            // Traces the same points from the old end. For example, start 0 with sweep π/2 becomes
            // start π/2 with sweep −π/2.
            r.StartAngleRad = StartAngleRad + SweepRad;
            r.SweepRad = -SweepRad;
        }
        return r;
    }
}

public sealed class OutlineLoop
{
    public bool IsHole;
    public bool IsCircle;
    public V2 CircleCenter;
    public double CircleRadiusMm;
    /// <summary>
    /// Filled by the fitter's Measure from each segment's SignedAreaTerm; the sign follows the
    /// orientation.
    /// </summary>
    public double SignedAreaMm2;
    public double AreaMm2 => Math.Abs(SignedAreaMm2);
    public double LengthMm;
    public int LineCount;
    public int ArcCount;
    public int SegmentCount => Segments.Count;
    public List<OutlineSegment> Segments = new();
}

public sealed class FlatOutlineReport
{
    public double ToleranceMm;
    public double CornerAngleDeg;
    public int SourcePointCount;
    public int LineCount, ArcCount, CircleCount, HoleCount;
    public double MaxDeviationMm, RmsDeviationMm;
    public double MaxChordSagittaMm;
    public double OutlineAreaMm2;
    public double PolygonAreaMm2;
    public double MeshFlatAreaMm2;
    public double LengthMm;
    /// <summary>
    /// Starts true; only a failure path sets it to false and fills Message.
    /// </summary>
    public bool Clean = true;
    public string Message = "";
    public List<OutlineLoop> Loops = new();

    /// <summary>
    /// Example: an outline of 1010 mm² against a mesh of 1000 mm² gives +1%. An unknown mesh area
    /// (0) gives 0.
    /// </summary>
    public double AreaDeviationPercent => MeshFlatAreaMm2 > 0
        ? (OutlineAreaMm2 - MeshFlatAreaMm2) / MeshFlatAreaMm2 * 100
        : 0;
    public int SegmentCount => LineCount + ArcCount;

    public string Summary()
    {
        if (Loops.Count == 0) return "biên phôi: chưa dựng được";
        // The {7} format shows an explicit plus sign for growth, a minus sign for shrinkage, and a
        // bare 0 when equal.
        return string.Format(
            "biên phôi: {0} vòng ({1} lỗ) · {2} đoạn thẳng + {3} cung + {4} đường tròn · " +
            "lệch tối đa {5:0.####} mm · diện tích {6:0.###} mm² ({7:+0.###;-0.###;0}% so với lưới)",
            Loops.Count, HoleCount, LineCount, ArcCount, CircleCount, MaxDeviationMm,
            OutlineAreaMm2, AreaDeviationPercent);
    }
}
