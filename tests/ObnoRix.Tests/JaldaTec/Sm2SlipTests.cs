using Grasshopper.Kernel.Types;
using ObnoRix.GH.SheetMetalV2;
using Rhino.Geometry;
using Xunit;
using static ObnoRix.Tests.JaldaTecTests.Sm2FamilyTests;

namespace ObnoRix.Tests.JaldaTecTests;

/// <summary>Slips found in Sheet Metal V2 jobs, through the components behind the licence (t 1.5, r 1.5, K 0.5).</summary>
public class Sm2SlipTests
{
    // Flanges on two adjacent edges: the triangular notches at their shared corner overlap.
    [Fact]
    public void NotchesOnATrayKeepTheFlat()
    {
        var tray = Flange(Flange(Plate(), "bf:e0"), "bf:e1");
        var notched = Solved(Host.SolveBehindLicence<Sm2FlatOptionsComponent>(tray, 1, 2.0, 1.0));
        Assert.Equal(114 + Math.PI / 2 * 2.25, FlatSize(notched)[1], 6);
    }

    // R 25: the flat's box comes from a sampled outline, so it is a little under 50.
    [Fact]
    public void BaseFlangeFromACircle()
    {
        var round = Solved(Host.SolveBehindLicence<Sm2BaseFlangeComponent>(new ArcCurve(new Circle(Point3d.Origin, 25))));
        Assert.All(FlatSize(round), v => Assert.Equal(50, v, 0));
    }
}
