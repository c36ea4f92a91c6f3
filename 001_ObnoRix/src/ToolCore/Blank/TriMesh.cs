using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ToolCore.Blank;

/// <summary>Một tam giác theo chỉ số ba nút.</summary>
public struct Tri
{
    public int A;
    public int B;
    public int C;

    public Tri(int a, int b, int c) { A = a; B = b; C = c; }
}

/// <summary>
/// Lưới tam giác với toạ độ nút ở hình dạng cuối (3D) và trên tấm phôi phẳng (2D).
/// </summary>
public sealed class TriMesh
{
    /// <summary>Toạ độ địa phương 2D tuỳ chọn của ba góc mỗi tam giác ở hình dạng cuối; khi có,
    /// diện tích cuối tính theo chúng.</summary>
    public V2[]? FinalLocal { get; private set; }

    public V3[] Final { get; }
    public V2[] Flat { get; }
    public Tri[] Triangles { get; }

    public int NodeCount => Final.Length;
    public int TriangleCount => Triangles.Length;

    public TriMesh(V3[] final, Tri[] triangles)
    {
        Final = final ?? throw new ArgumentNullException(nameof(final));
        Triangles = triangles ?? throw new ArgumentNullException(nameof(triangles));
        // Flat coordinates start at the origin for every node until they are filled in.
        Flat = new V2[final.Length];
        foreach (var t in triangles)
            if (t.A < 0 || t.B < 0 || t.C < 0 || t.A >= final.Length || t.B >= final.Length || t.C >= final.Length)
                throw new ArgumentException("Tam giác trỏ tới nút không tồn tại.");
    }

    public void SetFinalLocal(V2[]? local)
    {
        // Three local corners per triangle, in the same order as A, B, C.
        if (local != null && local.Length != 3 * Triangles.Length)
            throw new ArgumentException("Cần đúng 3 điểm cho mỗi tam giác.", nameof(local));
        FinalLocal = local;
    }

    /// <summary>Diện tích tam giác e ở hình dạng cuối; có dấu khi dùng toạ độ địa phương.</summary>
    public double FinalTriangleArea(int e)
    {
        // With local coordinates, the area is signed, so inverted triangles reduce FinalArea.
        if (FinalLocal != null)
            return Cst.SignedArea(FinalLocal[3 * e], FinalLocal[3 * e + 1], FinalLocal[3 * e + 2]);

        var t = Triangles[e];
        return Cst.Area3d(Final[t.A], Final[t.B], Final[t.C]);
    }

    /// <summary>Tổng diện tích ở hình dạng cuối.</summary>
    public double FinalArea()
    {
        double area = 0;
        if (FinalLocal != null)
        {
            for (int e = 0; e < Triangles.Length; e++) area += FinalTriangleArea(e);
            return area;
        }
        foreach (var t in Triangles) area += Cst.Area3d(Final[t.A], Final[t.B], Final[t.C]);
        return area;
    }

    public double FlatArea()
    {
        double area = 0;
        foreach (var t in Triangles)
            area += Math.Abs(Cst.SignedArea(Flat[t.A], Flat[t.B], Flat[t.C]));
        return area;
    }

    /// <summary>Cạnh biên: tham gia đúng một tam giác.</summary>
    public List<(int, int)> BoundaryEdges()
    {
        var count = new Dictionary<(int, int), int>();

        void Bump(int a, int b)
        {
            // Keys are direction-free, so an edge shared by two triangles counts twice whatever
            // its winding.
            var key = a < b ? (a, b) : (b, a);
            count.TryGetValue(key, out var c);
            count[key] = c + 1;
        }

        foreach (var t in Triangles) { Bump(t.A, t.B); Bump(t.B, t.C); Bump(t.C, t.A); }

        var result = new List<(int, int)>();
        // Edges used exactly once are boundary edges.
        foreach (var kv in count) if (kv.Value == 1) result.Add(kv.Key);
        return result;
    }

    /// <summary>Đa tạp: không cạnh nào thuộc quá hai tam giác.</summary>
    public bool IsManifold()
    {
        var count = new Dictionary<(int, int), int>();
        void Bump(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            count.TryGetValue(key, out var c); count[key] = c + 1;
        }
        foreach (var t in Triangles) { Bump(t.A, t.B); Bump(t.B, t.C); Bump(t.C, t.A); }
        // Edges used by three or more triangles break the manifold rule.
        foreach (var kv in count) if (kv.Value > 2) return false;
        return true;
    }
}
