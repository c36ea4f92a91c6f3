using System;

namespace ToolCore.Blank;

/// <summary>
/// Kết quả kéo nút mesh từ mặt xấp xỉ về mặt CAD. Giữ topology hiện tại, chỉ dời
/// về điểm gần nhất trên mặt, bỏ qua nếu bước dời lớn hoặc gây lật tam giác.
/// </summary>
public sealed class SurfaceSnapReport
{
    public bool Applied;
    public int NodeCount;
    public int SnappedNodes;
    public int MissedNodes;
    public double MaxMoveMm;
    public string Reason = "";

    public string Summary()
    {
        if (!Applied) return "không kéo nút về mặt CAD: " + Reason;
        return string.Format("kéo {0}/{1} nút về mặt CAD, dời lớn nhất {2:0.####} mm",
            SnappedNodes, NodeCount, MaxMoveMm);
    }
}

public static class SurfaceSnap
{
    // Bước dời tối đa bằng hai lần chord tolerance.
    public const double MaxMoveChordFactor = 2.0;

    // Không chấp nhận tam giác lật hoặc diện tích tụt quá nửa.
    public const double MinimumAreaRatio = 0.5;

    public static TriMesh Apply(TriMesh mesh, IExactSurfaceReference? surface, MeshPolicy policy,
        out SurfaceSnapReport report)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        report = new SurfaceSnapReport { NodeCount = mesh.NodeCount };
        if (surface == null) { report.Reason = "không có mặt CAD"; return mesh; }

        // The floor keeps a positive search radius when the chord tolerance is zero.
        double radius = Math.Max(MaxMoveChordFactor * policy.ChordToleranceMm, 1e-6);
        var moved = new V3[mesh.NodeCount];
        for (int i = 0; i < mesh.NodeCount; i++)
        {
            var p = mesh.Final[i];
            // A node that misses keeps its old position, so the moved array is always complete.
            moved[i] = p;
            if (!surface.TryClosestPoint(p, radius, out var q) || !Finite(q))
            {
                report.MissedNodes++;
                continue;
            }
            double move = (q - p).Length;
            // Written as !(move <= radius) so a NaN distance also counts as a miss.
            if (!(move <= radius)) { report.MissedNodes++; continue; }
            moved[i] = q;
            report.SnappedNodes++;
            report.MaxMoveMm = Math.Max(report.MaxMoveMm, move);
        }

        // Kiểm tra từng tam giác trước và sau: chỉ chấp nhận khi pháp tuyến không
        // đảo chiều và diện tích không tụt quá nửa.
        for (int t = 0; t < mesh.TriangleCount; t++)
        {
            var tri = mesh.Triangles[t];
            var before = (mesh.Final[tri.B] - mesh.Final[tri.A])
                .Cross(mesh.Final[tri.C] - mesh.Final[tri.A]);
            var after = (moved[tri.B] - moved[tri.A]).Cross(moved[tri.C] - moved[tri.A]);
            // The cross product length is twice the area. For example, an area drop from 10 to 4
            // mm² (ratio 0.4) is rejected.
            if (after.Dot(before) <= 0 || after.Length < MinimumAreaRatio * before.Length)
            {
                report.Reason = "tam giác " + t + " lật/bẹp sau khi kéo — giữ lưới cũ";
                // The counters are reset so the report does not describe moves that were
                // discarded.
                report.SnappedNodes = 0;
                report.MaxMoveMm = 0;
                return mesh;
            }
        }

        report.Applied = report.SnappedNodes > 0;
        if (!report.Applied) { report.Reason = "không nút nào tìm được điểm trên mặt CAD"; return mesh; }
        return new TriMesh(moved, mesh.Triangles);
    }

    private static bool Finite(V3 p) =>
        !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsNaN(p.Z) &&
        !double.IsInfinity(p.X) && !double.IsInfinity(p.Y) && !double.IsInfinity(p.Z);
}
