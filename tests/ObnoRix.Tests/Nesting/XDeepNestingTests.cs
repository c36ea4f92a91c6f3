using Grasshopper.Kernel.Types;
using RalveLio.GHComponent;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.NestingTests;

public class XDeepNestingTests
{
    // 40×10, 20×20 and 30×5 on a 100×50 sheet: all three are placed, inside the sheet, none on another.
    [Fact]
    public void ThreeRectanglesArePlacedWithoutOverlap()
    {
        var shapes = new[] { (40, 10), (20, 20), (30, 5) }
            .Select(s => (Curve)new Rectangle3d(Plane.WorldXY, s.Item1, s.Item2).ToNurbsCurve()).ToList();

        var c = Host.SolveBehindLicence<XDeepNesting>(shapes, new Rectangle3d(Plane.WorldXY, 100, 50), 1.0, 4);

        Assert.Empty(c.Errors());
        var boxes = c.Out(0).Select(g => ((GH_Curve)g).Value.GetBoundingBox(true)).ToList();
        Assert.Equal(3, boxes.Count);
        for (int i = 0; i < 3; i++)
        {
            Assert.True(boxes[i].Min.X >= -1e-9 && boxes[i].Min.Y >= -1e-9 && boxes[i].Max.X <= 100 && boxes[i].Max.Y <= 50);
            for (int j = i + 1; j < 3; j++)
                Assert.True(boxes[i].Max.X <= boxes[j].Min.X + 1e-9 || boxes[j].Max.X <= boxes[i].Min.X + 1e-9 || boxes[i].Max.Y <= boxes[j].Min.Y + 1e-9 || boxes[j].Max.Y <= boxes[i].Min.Y + 1e-9);
        }

        // An open line among the shapes, on a sheet round the origin: no error, the two closed shapes are placed and the line is not.
        var mixed = new List<Curve> { shapes[0], new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), shapes[1] };
        var m = Host.SolveBehindLicence<XDeepNesting>(mixed, new Rectangle3d(Plane.WorldXY, new Point3d(-50, -25, 0), new Point3d(50, 25, 0)), 1.0, 4);
        Assert.Empty(m.Errors());
        Assert.Equal(2, m.Out(0).Count);
        Assert.DoesNotContain(m.Out(0), g => !((GH_Curve)g).Value.IsClosed);
    }
}
