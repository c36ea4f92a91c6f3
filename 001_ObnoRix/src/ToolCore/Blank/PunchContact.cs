/*
 * Finds the largest group of coplanar triangles in a mesh's final 3D shape and uses it to seed the
 * flat layout. FindLargestFlatRegion groups triangles into planes and keeps the largest one if it
 * has enough nodes and area. It returns that plane's nodes, triangles, area and normal.
 * MatchGuessScale then rescales the flat layout so the region's flat area equals its 3D area.
 * ApplyIsometricSeed overwrites the region's flat nodes with its 3D shape, rotated onto the
 * current guess; both methods change mesh.Flat in place.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank;

public static class PunchContact
{
    /// <summary>
    /// A region must cover at least 5% of the whole mesh's 3D area; 30 mm² of a 1000 mm² mesh is 3%
    /// and is rejected.
    /// </summary>
    public const double MinimumAreaFraction = .05;
    /// <summary>
    /// Counted as distinct nodes, after duplicates shared between the winning region's triangles
    /// are removed.
    /// </summary>
    public const int MinimumNodes = 12;
    public static FlatRegion FindLargestFlatRegion(TriMesh mesh, double angleToleranceDeg = 1.0, double offsetToleranceMm = .001)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (mesh.TriangleCount == 0) return null;
        // Two unit normals count as one direction when the absolute dot product is at least
        // cos(tolerance), about 0.99985 at 1°. The absolute value lets opposite-facing triangles
        // join the same plane.
        double cosine = Math.Cos(angleToleranceDeg * Math.PI / 180);
        var planes = new List<(V3 Normal, double Offset, double Area, List<int> Triangles)>();
        for (int index = 0; index < mesh.TriangleCount; index++)
        {
            Tri t = mesh.Triangles[index];
            V3 p = mesh.Final[t.A], q = mesh.Final[t.B], r = mesh.Final[t.C];
            V3 cross = Cross(Sub(q, p), Sub(r, p));
            double length = Length(cross);
            // Degenerate triangles, whose cross product is near zero, join no plane and add no
            // area here.
            if (length <= 1e-14) continue;
            double triangleArea = length / 2;
            cross = new V3(cross.X / length, cross.Y / length, cross.Z / length);
            // Signed distance of the triangle's plane from the origin, measured along its unit
            // normal.
            double offset = Dot(cross, p);
            bool placed = false;
            for (int i = 0; i < planes.Count; i++)
            {
                // Each plane keeps the normal and offset of the triangle that created it; later
                // members add area but never move the plane.
                var plane = planes[i];
                double alignment = Dot(plane.Normal, cross);
                if (Math.Abs(alignment) < cosine) continue;                       // not same plane direction
                // A flipped normal negates the offset, so the offset is compared in the plane's
                // own orientation. A triangle at offset −5 with the opposite normal still matches
                // a plane at 5.
                double sameFaceOffset = (alignment > 0 ? offset : -offset);
                if (Math.Abs(sameFaceOffset - plane.Offset) > offsetToleranceMm) continue; // parallel shell bottom
                plane.Area += triangleArea;
                plane.Triangles.Add(index);
                // The tuple is a value copy, so it must be written back for the new area to stick;
                // the triangle list is shared by reference.
                planes[i] = plane;
                placed = true;
                break;
            }
            if (!placed) planes.Add((cross, offset, triangleArea, new List<int> { index }));
        }
        if (planes.Count == 0) return null;
        int best = 0;
        // Ties keep the earlier plane, because only a strictly larger area replaces best.
        for (int i = 1; i < planes.Count; i++) if (planes[i].Area > planes[best].Area) best = i;
        var nodes = new HashSet<int>();
        foreach (int triangleIndex in planes[best].Triangles)
        {
            Tri t = mesh.Triangles[triangleIndex];
            nodes.Add(t.A); nodes.Add(t.B); nodes.Add(t.C);
        }
        double totalArea = 0;
        for (int index = 0; index < mesh.TriangleCount; index++)
        {
            Tri t = mesh.Triangles[index];
            totalArea += Length(Cross(Sub(mesh.Final[t.B], mesh.Final[t.A]), Sub(mesh.Final[t.C], mesh.Final[t.A]))) / 2;
        }
        if (nodes.Count < MinimumNodes) return null;
        // The area-fraction test is skipped when the total area is zero.
        if (totalArea > 0 && planes[best].Area / totalArea < MinimumAreaFraction) return null;
        var sorted = new int[nodes.Count]; nodes.CopyTo(sorted); Array.Sort(sorted);
        return new FlatRegion
        {
            Nodes = sorted,
            Triangles = planes[best].Triangles.ToArray(),
            AreaMm2 = planes[best].Area,
            Normal = planes[best].Normal
        };
    }

    public static void MatchGuessScale(TriMesh mesh, FlatRegion region)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        // A missing or empty region, or one with no positive area, leaves the flat layout
        // untouched.
        if (region == null || region.Triangles.Length == 0 || region.AreaMm2 <= 0) return;
        double guessed = 0;
        foreach (int index in region.Triangles)
        {
            Tri t = mesh.Triangles[index];
            V2 a = mesh.Flat[t.A], b = mesh.Flat[t.B], c = mesh.Flat[t.C];
            guessed += Math.Abs((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y)) / 2;
        }
        if (guessed <= 1e-12) return;
        // Area grows with the square of length, so the square root gives the linear factor. A
        // region of 400 mm² in 3D laid out at 100 mm² gives scale 2.
        double scale = Math.Sqrt(region.AreaMm2 / guessed);
        if (!(scale > 0) || double.IsNaN(scale) || double.IsInfinity(scale)) return;
        // Every node is scaled about the origin, not only the region's nodes, so the whole layout
        // keeps its shape.
        for (int i = 0; i < mesh.NodeCount; i++)
            mesh.Flat[i] = new V2(mesh.Flat[i].X * scale, mesh.Flat[i].Y * scale);
    }

    public static void ApplyIsometricSeed(TriMesh mesh, FlatRegion region)
    {
        if (mesh == null) throw new ArgumentNullException(nameof(mesh));
        if (region == null || region.Nodes.Length == 0) return;
        V3 normal = region.Normal;
        // The helper axis is picked away from the normal so the cross product below cannot vanish.
        V3 helper = Math.Abs(normal.X) < .9 ? new V3(1, 0, 0) : new V3(0, 1, 0);
        V3 u = Normalize(Cross(normal, helper));
        // u and v form an orthonormal basis of the region's plane, so the 2D coordinates keep the
        // 3D distances.
        V3 v = Cross(normal, u);
        int n = region.Nodes.Length;
        var model = new V2[n];
        var guessed = new V2[n];
        for (int i = 0; i < n; i++)
        {
            V3 point = mesh.Final[region.Nodes[i]];
            model[i] = new V2(Dot(point, u), Dot(point, v));
            guessed[i] = mesh.Flat[region.Nodes[i]];
        }
        double mx = 0, my = 0, gx = 0, gy = 0;
        for (int i = 0; i < n; i++) { mx += model[i].X; my += model[i].Y; gx += guessed[i].X; gy += guessed[i].Y; }
        mx /= n; my /= n; gx /= n; gy /= n;
        double cross = 0, dot = 0;
        for (int i = 0; i < n; i++)
        {
            double ax = model[i].X - mx, ay = model[i].Y - my;
            double bx = guessed[i].X - gx, by = guessed[i].Y - gy;
            cross += ax * by - ay * bx;
            dot += ax * bx + ay * by;
        }
        // The rotation that best turns the centered model onto the centered guess comes from the
        // summed cross and dot terms. If the guess is the model turned 90° counterclockwise, dot
        // sums to 0 and cross is positive, so angle is 90°.
        double angle = Math.Atan2(cross, dot);
        double c = Math.Cos(angle), s = Math.Sin(angle);
        for (int i = 0; i < n; i++)
        {
            double ax = model[i].X - mx, ay = model[i].Y - my;
            // The region's flat nodes become a rigid copy of its 3D shape, rotated and moved to
            // the guess's centroid. No reflection is tried.
            mesh.Flat[region.Nodes[i]] = new V2(gx + c * ax - s * ay, gy + s * ax + c * ay);
        }
    }

    private static V3 Sub(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private static V3 Cross(V3 a, V3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    private static double Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    private static double Length(V3 a) => Math.Sqrt(Dot(a, a));
    /// <summary>
    /// A near-zero vector falls back to the X axis instead of dividing by zero.
    /// </summary>
    private static V3 Normalize(V3 a) { double n = Length(a); return n > 1e-14 ? new V3(a.X / n, a.Y / n, a.Z / n) : new V3(1, 0, 0); }

    public sealed class FlatRegion
    {
        public int[] Nodes = Array.Empty<int>();
        public int[] Triangles = Array.Empty<int>();
        public double AreaMm2;
        public V3 Normal;
    }
}
