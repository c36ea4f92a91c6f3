namespace JaldaTec.Kernel.Geometry;

/// <summary>
/// Kết quả 1 phép boolean vùng — loop ngoài và loop lỗ tách riêng.
/// </summary>
public sealed class RegionResult
{
    public List<Loop2> Outer { get; } = new();
    public List<Loop2> Holes { get; } = new();

    /// <summary>Mọi loop (outer rồi hole) trả phẳng.</summary>
    public IEnumerable<Loop2> Loops => Outer.Concat(Holes);

    public bool IsEmpty => Outer.Count == 0;

    /// <summary>|Σ outer| − |Σ hole| — diện tích phần đặc.</summary>
    public double Area => Outer.Sum(l => l.Area) - Holes.Sum(l => l.Area);

    /// <summary>Gán mỗi lỗ vào outer bé nhất chứa điểm dò của nó. Điểm dò lấy từ
    /// trung điểm cạnh đầu của lỗ, lệch theo pháp trái một khoảng theo
    /// <paramref name="tol"/>. Lỗ không lọt outer nào thì bị bỏ. Trả tất cả outer,
    /// kể cả outer không chứa lỗ nào.</summary>
    public List<(Loop2 Outer, List<Loop2> Holes)> Group(double tol = 1e-6)
    {
        // Owners are sorted by increasing area, so the first one that contains the probe is the
        // smallest, innermost one.
        var ordered = Outer.OrderBy(o => o.Area).Select(o => (Outer: o, Holes: new List<Loop2>())).ToList();
        foreach (var hole in Holes)
        {
            // The probe is moved off the hole edge so that the hole's own boundary does not decide
            // containment; which side it lands on depends on the hole's orientation.
            var probe = RegionBoolean.MidPoint(hole.Segment(0))
                        + RegionBoolean.MidTangent(hole.Segment(0)).PerpLeft() * RegionBoolean.ProbeOffset(tol);
            foreach (var owner in ordered)
            {
                if (!RegionBoolean.Contains(new[] { owner.Outer }, probe)) continue;
                owner.Holes.Add(hole);
                // Each hole goes to exactly one owner; a hole that no owner contains is dropped
                // from the result.
                break;
            }
        }
        return ordered;
    }
}
