using JaldaTec.Kernel.Geometry;
using Vec2 = JaldaTec.Kernel.Geometry.Vec2;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>
/// Hợp phẳng — dùng để tạo panel NỐI trải phẳng: ghép mặt phẳng trải của hai miếng panel
/// (hoặc nhiều hơn) kề nhau thành MỘT mảnh vật liệu, bỏ phần cạnh chung (vết giáp mí nội bộ).
/// Phẳng ⇒ mọi thứ dưới đây đều tính chính xác tuyệt đối, không cần mesh:
///   1. Tách mỗi cạnh thẳng tại đầu mút của các cạnh thẳng khác nằm trên cùng đường thẳng.
///   2. Bỏ cặp cạnh trùng nhau nhưng ngược chiều (= cạnh chung).
///   3. Duyệt các đoạn còn lại thành vòng đóng: vòng có diện tích dương là vòng NGOÀI,
///      còn lại là vòng TRONG (lỗ).
/// </summary>
public static class PlanarUnion
{
    public sealed class Output
    {
        /// <summary>Các vòng NGOÀI của hợp (CCW) — thường 1; nếu >1 thì hai mảnh không nối được.</summary>
        public List<Loop2> Outer { get; } = new();
        /// <summary>Các vòng LỖ (CW) bên trong vòng ngoài.</summary>
        public List<Loop2> Holes { get; } = new();
        /// <summary>Số đoạn không ghép đóng được vòng.</summary>
        public int DanglingSegments { get; set; }
    }

    /// <summary>
    /// Hợp n mảnh phẳng. Giữ bulge của từng cạnh (đoạn cong).
    /// </summary>
    public static Output Union(IEnumerable<Loop2> faces, double tol = 1e-6)
    {
        List<LoopSegment> raw = new();
        foreach (Loop2 f in faces)
            raw.AddRange(f.Oriented(true).Segments().Where(s => Vec2.Distance(s.Start, s.End) > tol));

        // Order matters: cancelling needs shared edges split into identical pieces first, and
        // chaining needs the shared pieces gone.
        List<LoopSegment> split = SplitCollinear(raw, tol), kept = Cancel(split, tol);
        return Chain(kept, tol);
    }

    /// <summary>Tách cạnh thẳng tại đầu mút của các cạnh thẳng khác nằm trên cùng đường thẳng;
    /// cung giữ nguyên.</summary>
    private static List<LoopSegment> SplitCollinear(List<LoopSegment> segs, double tol)
    {
        List<LoopSegment> lines = segs.Where(s => !s.IsArc).ToList();
        List<LoopSegment> result = segs.Where(s => s.IsArc).ToList();
        for (int i = 0; i < lines.Count; i++)
        {
            LoopSegment s = lines[i];
            // Zero-length lines were filtered out in Union, so len is never zero here.
            Vec2 d = s.End - s.Start; double len = d.Length; Vec2 u = d / len;
            List<double> t = new();
            for (int j = 0; j < lines.Count; j++)
            {
                if (j == i) continue;
                foreach (Vec2 p in new[] { lines[j].Start, lines[j].End })
                {
                    Vec2 rel = p - s.Start;
                    // Points off the line by more than tol are not split points.
                    if (Math.Abs(Vec2.Cross(u, rel)) > tol) continue; // không đồng phương
                    double h = Vec2.Dot(rel, u);
                    // Only interior hits split; endpoints within tol of either end are ignored.
                    if (h > tol && h < len - tol) t.Add(h);
                }
            }
            // Unsplit lines go straight into the result list, which also holds the arcs.
            if (t.Count == 0) { result.Add(s); continue; } // nguyên đoạn thẳng (mép chữ L...)
            t.Sort();
            double prev = 0;
            foreach (double h in t.Concat(new[] { len }))
            {
                // Duplicate or near-duplicate split positions are skipped so no piece is shorter
                // than tol.
                if (h - prev <= tol) continue;
                result.Add(new LoopSegment(s.Start + u * prev, s.Start + u * h, 0, s.Tag));
                prev = h;
            }
        }
        return result;
    }

    /// <summary>Cạnh trùng đoạn (cùng đầu-cuối, bulge đảo chiều) từ hai mảnh ⇒ loại cả hai.</summary>
    private static List<LoopSegment> Cancel(List<LoopSegment> segs, double tol)
    {
        bool[] removed = new bool[segs.Count];
        for (int i = 0; i < segs.Count; i++)
        {
            if (removed[i]) continue;
            for (int j = i + 1; j < segs.Count; j++)
            {
                if (removed[j]) continue;
                LoopSegment a = segs[i], b = segs[j];
                if (!a.Start.EpsilonEquals(b.End, tol)) continue;
                if (!a.End.EpsilonEquals(b.Start, tol)) continue;
                // cạnh chung giữa hai mảnh: một cạnh xuôi A→B, một ngược B→A.
                // hai cung trùng khớp đảo nhau về hình học đều có Bulge = -Bulge (không cần điều chỉnh)
                if (Math.Abs(a.Bulge + b.Bulge) > 1e-9) continue;
                removed[i] = removed[j] = true;
                // Each segment cancels at most one partner, so three coincident copies leave one
                // behind.
                break;
            }
        }
        return segs.Where((s, i) => !removed[i]).ToList();
    }

    /// <summary>Nối các đoạn còn lại thành vòng đóng; tại đỉnh có nhiều đường tiếp nối thì chọn
    /// đường rẽ phải nhất. Vòng diện tích dương vào Outer, còn lại vào Holes.</summary>
    private static Output Chain(List<LoopSegment> segs, double tol)
    {
        Output output = new();
        bool[] used = new bool[segs.Count];
        for (int i = 0; i < segs.Count; i++)
        {
            if (used[i]) continue;
            List<LoopSegment> loop = new() { segs[i] };
            used[i] = true;
            Vec2 start = segs[i].Start;
            bool closed = false;
            // The step cap bounds the walk even if the picked chain never returns to start.
            for (int step = 0; step < segs.Count + 1; step++)
            {
                LoopSegment cur = loop[loop.Count - 1];
                if (cur.End.EpsilonEquals(start, tol)) { closed = true; break; }
                int next = PickNext(segs, used, cur, tol);
                if (next < 0) break;
                used[next] = true;
                loop.Add(segs[next]);
            }
            // Open chains are counted, not emitted; their segments stay marked used.
            if (!closed) { output.DanglingSegments += loop.Count; continue; }
            Loop2 simple = MergeCollinear(loop, tol);
            // Loops that collapse to fewer than two vertices are discarded.
            if (simple.Count < 2) continue;
            if (simple.SignedArea() > 0) output.Outer.Add(simple);
            else output.Holes.Add(simple);
        }
        return output;
    }

    private static int PickNext(List<LoopSegment> segs, bool[] used, LoopSegment cur, double tol)
    {
        int best = -1;
        double bestAngle = double.MaxValue;
        Vec2 inDir = Tangent(cur, atEnd: true);
        for (int i = 0; i < segs.Count; i++)
        {
            if (used[i]) continue;
            if (!segs[i].Start.EpsilonEquals(cur.End, tol)) continue;
            Vec2 outDir = Tangent(segs[i], atEnd: false);
            // Signed turn in (-π, π]; the smallest value is the sharpest right turn, which keeps
            // the walk on the boundary at vertices shared by several pieces.
            double turn = Math.Atan2(Vec2.Cross(inDir, outDir), Vec2.Dot(inDir, outDir));
            if (turn < bestAngle) { bestAngle = turn; best = i; }
        }
        return best;
    }

    private static Vec2 Tangent(LoopSegment s, bool atEnd)
    {
        if (!s.IsArc) return (s.End - s.Start).Unit();
        Vec2 c = s.Center;
        Vec2 r = (atEnd ? s.End : s.Start) - c;
        // The arc tangent is perpendicular to the radius, on the side given by the sweep
        // direction.
        Vec2 t = s.SweepAngle > 0 ? r.PerpLeft() : r.PerpRight();
        return t.Unit();
    }

    private static Loop2 MergeCollinear(List<LoopSegment> loop, double tol)
    {
        List<LoopVertex> vs = new();
        int n = loop.Count;
        for (int i = 0; i < n; i++)
        {
            LoopSegment prev = loop[(i - 1 + n) % n], cur = loop[i];
            bool sameLine = !prev.IsArc && !cur.IsArc
                && Math.Abs(Vec2.Cross((prev.End - prev.Start).Unit(), (cur.End - cur.Start).Unit())) <= 1e-12
                && Vec2.Dot(prev.End - prev.Start, cur.End - cur.Start) > 0;
            if (sameLine) continue;
            vs.Add(new LoopVertex(cur.Start, cur.Bulge, cur.Tag));
        }
        return new Loop2(vs);
    }
}
