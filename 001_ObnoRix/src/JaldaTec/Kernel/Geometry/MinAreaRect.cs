namespace JaldaTec.Kernel.Geometry;

/// <summary>
/// Hình chữ nhật xoay (OBB) ôm một tập điểm — dựng trên trục <c>Axis</c> và
/// pháp trái của nó.
/// </summary>
public readonly struct OrientedRect
{
    public OrientedRect(Vec2 center, Vec2 axis, double length, double width)
    {
        Center = center;
        Axis = axis;
        Length = length;
        Width = width;
    }

    public Vec2 Center { get; }
    public Vec2 Axis { get; }
    public double Length { get; }
    public double Width { get; }
    public double Area => Length * Width;
}

/// <summary>
/// Convex hull trên các điểm, rồi thử từng cạnh hull (rotating calipers) lấy
/// diện tích nhỏ nhất, hoặc ép trục theo <paramref name="fixedDirection"/>.
/// <c>Length</c>/<c>Width</c> luôn chuẩn hoá <c>Length ≥ Width</c>, <c>Axis</c>
/// theo cạnh dài.
/// </summary>
public static class MinAreaRect
{
    public static OrientedRect Compute(IEnumerable<Vec2> points, Vec2? fixedDirection = null)
    {
        var hull = ConvexHull(points.ToList());
        if (hull.Count == 0) return new OrientedRect(Vec2.Zero, Vec2.UnitX, 0, 0);

        // A zero-length direction is ignored and falls through to the minimum-area search.
        if (fixedDirection is { Length: > 0 } dir) return Fit(hull, dir.Unit());

        // Seeding with the X axis gives a valid result when every hull edge is degenerate.
        var best = Fit(hull, Vec2.UnitX);
        for (var i = 0; i < hull.Count; i++)
        {
            var edge = hull[(i + 1) % hull.Count] - hull[i];
            if (edge.Length < 1e-12) continue;
            var candidate = Fit(hull, edge.Unit());
            // The epsilon keeps the earlier candidate on near-ties, so results are stable for
            // rectangles whose areas are equal.
            if (candidate.Area < best.Area - 1e-12) best = candidate;
        }
        return best;
    }

    private static OrientedRect Fit(List<Vec2> hull, Vec2 u)
    {
        var v = u.PerpLeft();
        double minU = double.MaxValue, maxU = double.MinValue, minV = double.MaxValue, maxV = double.MinValue;
        foreach (var p in hull)
        {
            var pu = Vec2.Dot(p, u);
            var pv = Vec2.Dot(p, v);
            minU = Math.Min(minU, pu); maxU = Math.Max(maxU, pu);
            minV = Math.Min(minV, pv); maxV = Math.Max(maxV, pv);
        }
        // The center is rebuilt in world coordinates from the midpoints of the projected ranges.
        var center = u * ((minU + maxU) / 2) + v * ((minV + maxV) / 2);
        var spanU = maxU - minU;
        var spanV = maxV - minV;
        return spanU >= spanV
            ? new OrientedRect(center, u, spanU, spanV)
            : new OrientedRect(center, v, spanV, spanU);
    }

    /// <summary>Andrew monotone chain — bỏ điểm trùng và điểm thẳng hàng trên
    /// biên (<c>Cross ≤ 0</c>).</summary>
    public static List<Vec2> ConvexHull(List<Vec2> pts)
    {
        // Distinct relies on exact equality, so nearly coincident points remain separate.
        var sorted = pts.Distinct().OrderBy(a => a.X).ThenBy(a => a.Y).ToList();
        // Fewer than 3 distinct points are returned as they are, in sorted order.
        if (sorted.Count < 3) return sorted;

        var stack = new Vec2[2 * sorted.Count];
        var k = 0;
        for (var i = 0; i < sorted.Count; i++)
        {
            while (k >= 2 && Vec2.Cross(stack[k - 1] - stack[k - 2], sorted[i] - stack[k - 2]) <= 0) k--;
            stack[k++] = sorted[i];
        }
        // The lower chain is protected from being popped while the upper chain is built.
        var lower = k + 1;
        for (var i = sorted.Count - 2; i >= 0; i--)
        {
            while (k >= lower && Vec2.Cross(stack[k - 1] - stack[k - 2], sorted[i] - stack[k - 2]) <= 0) k--;
            stack[k++] = sorted[i];
        }
        // The last point repeats the first, so it is dropped.
        return stack.Take(k - 1).ToList();
    }
}
