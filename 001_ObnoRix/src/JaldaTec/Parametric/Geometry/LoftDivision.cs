using JaldaTec.Kernel.Geometry;
using Rhino.Geometry;

namespace JaldaTec.Parametric.Geometry;

/// <summary>
/// Loft: chia hai rail thành các cặp điểm tương ứng (mm). Rail là polyline có số đoạn khớp
/// thì giữ đỉnh, ngược lại chia đều theo tham số; rail thứ hai đảo chiều nếu ngược hướng.
/// Trả null khi thiếu curve, curve kín hoặc không chia được.
/// </summary>
public static class LoftDivision
{
    public static (List<Vec3> Rail1, List<Vec3> Rail2)? Divide(
        Curve? c1, Curve? c2, int segments, double toMm)
    {
        if (c1 == null || c2 == null || c1.IsClosed || c2.IsClosed) return null;
        var r2 = c2.DuplicateCurve();
        // The second rail is reversed when crossing the ends gives a shorter total distance than
        // pairing start with start.
        var dsum = c1.PointAtStart.DistanceTo(r2.PointAtEnd) + c1.PointAtEnd.DistanceTo(r2.PointAtStart);
        var ssum = c1.PointAtStart.DistanceTo(r2.PointAtStart) + c1.PointAtEnd.DistanceTo(r2.PointAtEnd);
        if (dsum < ssum) r2.Reverse();

        bool isPolyline1 = c1.TryGetPolyline(out var pl1), isPolyline2 = r2.TryGetPolyline(out var pl2);
        List<Point3d> a, b;
        // Matching polylines keep their vertices only when no segment count is asked for.
        if (isPolyline1 && isPolyline2 && pl1.Count == pl2.Count && segments <= 0)
        {
            a = pl1.ToList();
            b = pl2.ToList();
        }
        else
        {
            // Without a count, the larger polyline segment count is used, with 12 for a rail that
            // is not a polyline.
            int n = Math.Max(1, segments > 0 ? segments
                : Math.Max(isPolyline1 ? pl1.Count - 1 : 12, isPolyline2 ? pl2.Count - 1 : 12));
            a = isPolyline1 && pl1.Count - 1 == n ? pl1.ToList() : Even(c1, n);
            b = isPolyline2 && pl2.Count - 1 == n ? pl2.ToList() : Even(r2, n);
        }

        // Fewer than two points or unequal counts mean the division failed.
        if (a.Count != b.Count || a.Count < 2) return null;
        return (a.Select(p => new Vec3(p.X * toMm, p.Y * toMm, p.Z * toMm)).ToList(),
                b.Select(p => new Vec3(p.X * toMm, p.Y * toMm, p.Z * toMm)).ToList());
    }

    private static List<Point3d> Even(Curve c, int n)
        => (c.DivideByCount(n, true) ?? Array.Empty<double>()).Select(c.PointAt).ToList();
}
