using Grasshopper.Kernel.Types;
using ObnoRix.GH.Wood;
using RalveLio.GHComponent;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.FamiliesTests;

/// <summary>Jobs whose result hangs on how the host answers: rectangle casts, curve planes, edge intersections.</summary>
public class StandInAnswerTests
{
    static List<double> Nums(IEnumerable<IGH_Goo> goos) => goos.Select(g => ((GH_Number)g).Value).ToList();

    // Closed rectangular curves cast to rectangles: 1000 × 500 MDF18 and 600 × 400 PLY12.
    [Fact]
    public void WoodPanelFromRectangleCurves()
    {
        var rects = new List<Curve> { new Rectangle3d(Plane.WorldXY, 1000, 500).ToNurbsCurve(), new Rectangle3d(Plane.WorldXY, 600, 400).ToNurbsCurve() };
        var c = Host.SolveBehindLicence<WoodPanelFromRect>(rects, new List<string> { "MDF18", "PLY12" });
        Assert.Equal(new[] { 0.5, 0.24 }, Nums(c.Out(3)).Select(v => Math.Round(v, 6)));
        Assert.Equal(new[] { 6.3, 1.872 }, Nums(c.Out(5)).Select(v => Math.Round(v, 6)));
        Assert.Equal(new[] { 110000.0, 57600.0 }, Nums(c.Out(6)).Select(v => Math.Round(v, 6)));
    }

    // A 40 × 10 rectangle turned 30° and moved by (100, 50): the in-place box lies on it.
    [Fact]
    public void MinBoxLiesOnTurnedRectangle()
    {
        var plane = new Plane(new Point3d(100, 50, 0), new Vector3d(Math.Cos(Math.PI / 6), 0.5, 0), new Vector3d(-0.5, Math.Cos(Math.PI / 6), 0));
        var c = Host.SolveBehindLicence<XMinBBox>(new Rectangle3d(plane, 40, 10).ToNurbsCurve());
        Assert.True(((GH_Curve)c.Out(2).Single()).Value.TryGetPolyline(out Polyline box));
        foreach (var corner in new[] { new Point3d(100, 50, 0), new Point3d(134.641, 70, 0), new Point3d(129.641, 78.660, 0), new Point3d(95, 58.660, 0) })
            Assert.Contains(box, p => p.DistanceTo(corner) < 1e-3);
    }

    // A floor and a wall standing on its far edge (an L corner): the angle is measured along that edge.
    [Fact]
    public void AngleOfPlatesMeetingAtAnEdge()
    {
        var floor = new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10));
        var wall = new PlaneSurface(new Plane(new Point3d(0, 10, 0), Vector3d.XAxis, Vector3d.ZAxis), new Interval(0, 10), new Interval(0, 10));
        var c = Host.SolveBehindLicence<XAngleSrfAdSrf>(new List<Surface> { floor }, new List<Surface> { wall });
        Assert.Equal(90, Nums(c.Out(0)).Single(), 6);
    }
}
