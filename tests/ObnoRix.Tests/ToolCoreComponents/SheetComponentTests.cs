/*
 * Runs the flatten and blank components through the test host on Rhino meshes and Breps built
 * here. It checks outline size, strains and areas against values worked out from the geometry. A
 * plain Host.Solve must report errors, while Host.SolveBehindLicence on the same inputs must not.
 * Grid builds the cylinder and the tube from a point function, Dome repeats the shared test dome
 * with Rhino's mesh type, and OutlineSize measures the flat outline of a solved Flatten Surface.
 */
using Grasshopper.Kernel.Types;
using ObnoRix.GH;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.ToolCoreComponents;

/// <summary>Flatten Surface and the two Blank From Mesh components, each on a Rhino mesh made here.</summary>
public class SheetComponentTests
{
    /// <summary>Grid mesh of z(x, y) with nu × nv quads split into triangles.</summary>
    private static Mesh Grid(Func<double, double, Point3d> at, int nu, int nv)
    {
        // Vertices are added row by row, (nu + 1)·(nv + 1) of them, with vertex (i, j) at index
        // j·(nu + 1) + i and u = i/nu, v = j/nv in 0..1.
        var mesh = new Mesh();
        for (int j = 0; j <= nv; j++)
            for (int i = 0; i <= nu; i++)
                mesh.Vertices.Add(at((double)i / nu, (double)j / nv));
        for (int j = 0; j < nv; j++)
            for (int i = 0; i < nu; i++)
            {
                // b is the right neighbour and c the vertex one row up; each quad is split along
                // its a–d diagonal.
                int a = j * (nu + 1) + i, b = a + 1, c = a + nu + 1, d = c + 1;
                mesh.Faces.AddFace(a, b, d);
                mesh.Faces.AddFace(a, d, c);
            }
        return mesh;
    }

    /// <summary>Quarter of a cylinder, radius 50, length 40 along Y.</summary>
    private static Mesh Cylinder() => Grid((u, v) =>
    {
        // A quarter turn over u in 0..1 with 12 columns, so each facet spans π/24.
        double a = Math.PI / 2 * u;
        return new Point3d(50 * Math.Sin(a), 40 * v, 50 * (1 - Math.Cos(a)));
    }, 12, 6);

    /// <summary>Spherical cap of radius 60 up to 40°, apex ring triangles around the pole at the origin.</summary>
    private static Mesh Dome()
    {
        const int rings = 5, segments = 16;
        var mesh = new Mesh();
        // The vertex order and faces match ToolCoreMeshes.Dome with its defaults: the apex at
        // index 0, then 5 rings of 16.
        mesh.Vertices.Add(0, 0, 0);
        for (int i = 1; i <= rings; i++)
        {
            double a = 40 * Math.PI / 180 * i / rings;
            for (int s = 0; s < segments; s++)
            {
                double phi = 2 * Math.PI * s / segments;
                mesh.Vertices.Add(60 * Math.Sin(a) * Math.Cos(phi), 60 * Math.Sin(a) * Math.Sin(phi), 60 * (1 - Math.Cos(a)));
            }
        }
        for (int s = 0; s < segments; s++) mesh.Faces.AddFace(0, 1 + s, 1 + (s + 1) % segments);
        for (int i = 1; i < rings; i++)
            for (int s = 0; s < segments; s++)
            {
                int a = 1 + (i - 1) * segments + s, b = 1 + (i - 1) * segments + (s + 1) % segments;
                // a + segments and b + segments are the matching vertices on the next ring
                // outward.
                mesh.Faces.AddFace(a, a + segments, b + segments);
                mesh.Faces.AddFace(a, b + segments, b);
            }
        return mesh;
    }

    /// <summary>
    /// 2π·60²·(1 − cos 40°) ≈ 5292 mm², the area of the smooth spherical cap the mesh follows.
    /// </summary>
    private static double DomeArea() => 2 * Math.PI * 60 * 60 * (1 - Math.Cos(40 * Math.PI / 180));

    [Fact]
    public void FlattenSurface_CylinderSegment_KeepsItsEdgeLengths()
    {
        Assert.NotEmpty(Host.Solve<FlattenSurface>(Cylinder()).Errors());

        var c = Host.SolveBehindLicence<FlattenSurface>(Cylinder());
        Assert.Empty(c.Errors());
        var outline = c.Out(1).Select(g => ((GH_Curve)g).Value).ToList();
        Assert.NotEmpty(outline);
        // The flat piece is a rectangle: straight edges 40 long, the arcs unrolled to their chord length.
        double arc = 12 * 2 * 50 * Math.Sin(Math.PI / 48);
        Assert.Equal(2 * (40 + arc), outline.Sum(curve => curve.GetLength()), 1);
        // Samples 200 points on each outline curve for the extent checks below.
        var points = outline.SelectMany(curve => Enumerable.Range(0, 200).Select(i => curve.PointAt(curve.Domain.ParameterAt(i / 200.0)))).ToList();
        // Origin left empty: smallest bounding rectangle, long edge (the unrolled arc) along X, lower-left corner at the origin.
        Assert.Equal(0, points.Min(p => p.X), 1);
        Assert.Equal(0, points.Min(p => p.Y), 1);
        Assert.Equal(arc, points.Max(p => p.X), 1);
        Assert.Equal(40, points.Max(p => p.Y), 1);
        Assert.InRange(((GH_Number)c.Out(5).Single()).Value, 0, 0.1);   // developable: next to no strain
    }

    [Fact]
    public void BlankFromMeshAuto_DomeGivesAFlatBlankWithThinning()
    {
        Assert.NotEmpty(Host.Solve<BlankFromMeshAuto>(Dome()).Errors());

        var c = Host.SolveBehindLicence<BlankFromMeshAuto>(Dome());
        Assert.Empty(c.Errors());
        Assert.NotEmpty(c.Out(0));
        var thinning = c.Out(2).Select(g => ((GH_Number)g).Value).ToList();
        Assert.NotEmpty(thinning);
        double maxThinning = ((GH_Number)c.Out(3).Single()).Value;
        Assert.True(maxThinning > 0);
        // Output 3 must equal the largest per-element thinning to nine places.
        Assert.Equal(thinning.Max(), maxThinning, 9);
        // The blank area must be 85 % to 100 % of the cap's ≈ 5292 mm², i.e. about 4498 to 5292
        // mm².
        Assert.InRange(((GH_Number)c.Out(4).Single()).Value, 0.85 * DomeArea(), DomeArea());
        Assert.Equal(thinning.Count, c.Out(9).Count);               // surface strain per element
    }

    [Fact]
    public void BlankFromMesh_WithFlc_ZonesTheDome_AndRefusesTwoRValues()
    {
        // The inputs 550 and 0.22 and the r list 1.8, 1.4, 2.1 are the same numbers as Steel() in
        // the blank engine tests.
        var flc = new List<Point3d> { new(-0.3, 0.52, 0), new(0, 0.28, 0), new(0.3, 0.4, 0) };
        var inputs = new object[] { Dome(), 3.0, 5.0, 1.0, 550.0, 0.22, new List<double> { 1.8, 1.4, 2.1 }, flc };
        Assert.NotEmpty(Host.Solve<BlankFromMesh>(inputs).Errors());

        var c = Host.SolveBehindLicence<BlankFromMesh>(inputs);
        Assert.Empty(c.Errors());
        Assert.NotEmpty(c.Out(0));
        Assert.True(((GH_Number)c.Out(3).Single()).Value > 0);
        Assert.NotNull(((GH_Mesh)c.Out(1).Single()).Value);

        // With only two r values the job must fail with an error that mentions "r values".
        inputs[6] = new List<double> { 1.8, 1.4 };
        Assert.Contains(Host.SolveBehindLicence<BlankFromMesh>(inputs).Errors(), e => e.Contains("r values"));
    }

    /// <summary>Width (X) and height (Y) of the flat outline of a solved Flatten Surface.</summary>
    private static (double W, double H) OutlineSize(FlattenSurface c)
    {
        // Starting from BoundingBox.Empty lets the first union take the first curve's box as it
        // is.
        var box = BoundingBox.Empty;
        foreach (var g in c.Out(1)) box.Union(((GH_Curve)g).Value.GetBoundingBox(true));
        return (box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
    }

    [Fact]
    public void FlattenSurface_QuarterCylinderBrep_UnrollsToItsArcLength()
    {
        // An exact quarter circle of radius 50 extruded 40 along Z, with arc length 25π ≈ 78.54,
        // slightly more than the 78.48 of the meshed arc above.
        var brep = Surface.CreateExtrusion(new ArcCurve(new Arc(Plane.WorldXY, 50, Math.PI / 2)), new Vector3d(0, 0, 40)).ToBrep();
        var c = Host.SolveBehindLicence<FlattenSurface>(brep, 2.0);
        Assert.Empty(c.Errors());
        var (w, h) = OutlineSize(c);
        Assert.Equal(25 * Math.PI, w, 1);
        Assert.Equal(40, h, 1);
    }

    [Fact]
    public void FlattenSurface_TubeCutAlongItsSeam_KeepsEdges()
    {
        // Forty columns go around a radius-30 circle; the u = 0 and u = 1 columns coincide in
        // space but are separate vertices.
        var tube = Grid((u, v) => new Point3d(30 * Math.Cos(2 * Math.PI * u), 30 * Math.Sin(2 * Math.PI * u), 40 * v), 40, 8);
        // The seam line at x = 30, y = 0 runs along the u = 0 column from z = 0 to 40.
        var c = Host.SolveBehindLicence<FlattenSurface>(tube, null, null, null, new LineCurve(new Point3d(30, 0, 0), new Point3d(30, 0, 40)));
        Assert.Empty(c.Errors());
        var (w, h) = OutlineSize(c);
        // 188.3 is 40 chords of 2·30·sin(π/40) ≈ 4.7075 each, not the circle's 2π·30 ≈ 188.5.
        Assert.Equal(188.3, w, 1);
        Assert.Equal(40, h, 1);
    }
}
