/*
 * Builds the two meshes shared by the blank and flatten tests as plain vertex and triangle arrays.
 * Both put a vertex at the origin and lift the surface in +z as r(1 − cos a), so each shape starts
 * flat at the origin and curves upward.
 */
using ToolCore.Blank;

namespace ObnoRix.Tests.ToolCore;

/// <summary>Small triangulated test shapes built with ToolCore's own mesh types.</summary>
internal static class ToolCoreMeshes
{
    /// <summary>Spherical cap of radius r up to the polar angle, rings × segments, apex at the origin.</summary>
    public static TriMesh Dome(double r = 60, double angleDeg = 40, int rings = 5, int segments = 16)
    {
        // Vertex 0 is the apex, and ring i starts at index 1 + (i − 1)·segments. The defaults give
        // 1 + 5·16 = 81 vertices.
        var points = new List<V3> { new V3(0, 0, 0) };
        for (int i = 1; i <= rings; i++)
        {
            // The polar angle grows evenly to angleDeg at the outer ring: with 40° and 5 rings,
            // each ring adds 8°.
            double a = angleDeg * Math.PI / 180 * i / rings;
            for (int s = 0; s < segments; s++)
            {
                double phi = 2 * Math.PI * s / segments;
                points.Add(new V3(r * Math.Sin(a) * Math.Cos(phi), r * Math.Sin(a) * Math.Sin(phi), r * (1 - Math.Cos(a))));
            }
        }
        var triangles = new List<Tri>();
        // Apex fan; the modulo closes the last triangle onto the ring's first vertex.
        for (int s = 0; s < segments; s++) triangles.Add(new Tri(0, 1 + s, 1 + (s + 1) % segments));
        for (int i = 1; i < rings; i++)
            for (int s = 0; s < segments; s++)
            {
                int a = 1 + (i - 1) * segments + s, b = 1 + (i - 1) * segments + (s + 1) % segments;
                int c = 1 + i * segments + s, d = 1 + i * segments + (s + 1) % segments;
                // Each quad between neighbouring rings becomes two triangles, for 16 + 4·16·2 =
                // 144 triangles with the defaults.
                triangles.Add(new Tri(a, c, d));
                triangles.Add(new Tri(a, d, b));
            }
        return new TriMesh(points.ToArray(), triangles.ToArray());
    }

    /// <summary>Cylinder segment (axis Y) of radius r over the sweep; a 360° sweep welds the seam into a tube.</summary>
    public static TriMesh Cylinder(double r = 50, double sweepDeg = 90, double length = 40, int nu = 12, int nv = 6)
    {
        bool closed = sweepDeg >= 360;
        // A full sweep omits the column at 360°, which would repeat column 0, so (i + 1) % columns
        // wraps the last quad to column 0 and welds the seam. An open sweep keeps nu + 1 columns,
        // and because i < nu the modulo never wraps.
        int columns = closed ? nu : nu + 1;
        var points = new List<V3>();
        for (int j = 0; j <= nv; j++)
            for (int i = 0; i < columns; i++)
            {
                double a = sweepDeg * Math.PI / 180 * i / nu;
                // Example: a 360° sweep with nu = 16 puts column 8 at angle π, where x ≈ 0 and z =
                // 2r.
                points.Add(new V3(r * Math.Sin(a), length * j / nv, r * (1 - Math.Cos(a))));
            }
        var triangles = new List<Tri>();
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++)
            {
                int a = j * columns + i, b = j * columns + (i + 1) % columns, c = a + columns, d = b + columns;
                triangles.Add(new Tri(a, b, d));
                triangles.Add(new Tri(a, d, c));
            }
        return new TriMesh(points.ToArray(), triangles.ToArray());
    }
}
