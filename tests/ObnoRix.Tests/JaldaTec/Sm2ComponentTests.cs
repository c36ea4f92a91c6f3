/*
 * Chains three Sm2 components: a base flange from a closed polyline, an edge flange on edge bf:e0,
 * then the flat pattern. The host solve must be refused with an error. The licensed solve must
 * give a flat with one side of 100 and the other as the flange arithmetic predicts.
 */
using Grasshopper.Kernel.Types;
using ObnoRix.GH.SheetMetalV2;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.JaldaTecTests;

public class Sm2ComponentTests
{
    static Curve Plate() => new PolylineCurve(new[]
    {
        new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(0, 50, 0), new Point3d(0, 0, 0),
    });

    // Base flange 100 × 50 (t 1.5, r 1.5, K 0.5), a 20 mm flange on edge bf:e0, then the flat:
    // 50 + 20 − 2·3 + π/2·(1.5 + 0.75) long.
    [Fact]
    public void BaseFlangeEdgeFlangeFlatPattern()
    {
        // Through the host path, the licence check stops the solve with an error.
        Assert.NotEmpty(Host.Solve<Sm2BaseFlangeComponent>(Plate()).Errors());

        var baseFlange = Host.SolveBehindLicence<Sm2BaseFlangeComponent>(Plate());
        Assert.Empty(baseFlange.Errors());
        var edge = Host.SolveBehindLicence<Sm2EdgeFlangeComponent>(baseFlange.Out(0).Single(), new GH_String("bf:e0"), 20.0);
        Assert.Empty(edge.Errors());
        Assert.Equal("bf:e0", edge.Out(2).Single().ToString());
        var flat = Host.SolveBehindLicence<Sm2FlattenComponent>(edge.Out(0).Single());
        Assert.Empty(flat.Errors());
        Assert.Single(flat.Out(1));
        Assert.Single(flat.Out(3));
        var sizes = new[] { ((GH_Number)flat.Out(6).Single()).Value, ((GH_Number)flat.Out(7).Single()).Value };
        Assert.Equal(100, sizes.Max(), 6);
        // 50 + 20 − 2·3 = 64 plus BA = π/2·(1.5 + 0.5·1.5); the other side stays 100.
        Assert.Equal(64 + Math.PI / 2 * 2.25, sizes.Min(), 6);
    }
}
