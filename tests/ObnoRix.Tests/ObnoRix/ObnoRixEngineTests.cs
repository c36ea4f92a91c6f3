using ObnoRix.Utils;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.ObnoRixTests;

public class ObnoRixEngineTests
{
    // A 10 × 4 rectangle turned 30°, with points inside it: the smallest box is the rectangle.
    [Fact]
    public void MinimumAreaRectangleFindsRotatedRectangle()
    {
        double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
        MinimumAreaRectangle2D.Point At(double x, double y) => new(3 + x * c - y * s, -2 + x * s + y * c);
        var points = new List<MinimumAreaRectangle2D.Point> { At(-5, -2), At(5, -2), At(5, 2), At(-5, 2), At(0, 0), At(1, 1), At(-4, 1.5) };

        var box = MinimumAreaRectangle2D.Solve(points);

        Assert.Equal(40, box.Area, 9);
        Assert.Equal(10, box.Width, 9);
        Assert.Equal(4, box.Height, 9);
        Assert.Equal(c, box.Axis.X, 9);
        Assert.Equal(s, box.Axis.Y, 9);
        Assert.Equal(3, box.Center.X, 9);
        Assert.Equal(-2, box.Center.Y, 9);
        Assert.Equal(4, box.HullCount);
    }

    // A square's four edge directions give equal areas: the tie goes to the axis nearest X.
    [Fact]
    public void MinimumAreaRectangleTieTakesAxisNearestX()
    {
        var square = new List<MinimumAreaRectangle2D.Point> { new(0, 0), new(2, 0), new(2, 2), new(0, 2) };
        var box = MinimumAreaRectangle2D.Solve(square, 1e-9);
        Assert.Equal(1, box.Axis.X, 12);
        Assert.Equal(0, box.Axis.Y, 12);
    }

    // The weighted least-squares fit of a closed ring of samples on a circle stays within tolerance.
    [Fact]
    public void SplineFitOfCircleSamplesMeetsTolerance()
    {
        var q = Enumerable.Range(0, 90).Select(i => new TraceVec(50 + 20 * Math.Cos(i * Math.PI / 45), 50 + 20 * Math.Sin(i * Math.PI / 45))).ToArray();

        var spline = new PieceFitter(q, true, 0.05, 0.125).Run(false);

        Assert.True(spline.WithinTolerance);
        Assert.True(spline.MaxErrorPx <= 0.05);
        Assert.True(spline.Periodic);
    }

    // An open run with end tangents: the ends stay on the end samples.
    [Fact]
    public void OpenSplineFitKeepsEndsOnEndSamples()
    {
        var q = Enumerable.Range(0, 40).Select(i => new TraceVec(i, 5 * Math.Sin(i / 8.0))).ToArray();

        var spline = new PieceFitter(q, false, 0.05, 0.125, new TraceVec(1, 0.625), null).Run(true);

        Assert.True(spline.WithinTolerance);
        Assert.Equal(0, spline.ControlPoints[0].X, 9);
        Assert.Equal(q[^1].X, spline.ControlPoints[^1].X, 9);
        Assert.Equal(q[^1].Y, spline.ControlPoints[^1].Y, 9);
    }

    // One closed rectangle through four dots closes one panel: its last dot joins back to the first.
    [Fact]
    public void PolygonPanelClosedCurveClosesItsLoop()
    {
        var dots = new[] { new PolygonPanelEngine.Dot(new Point3d(0, 0, 0), "0"), new(new Point3d(10, 0, 0), "1"),
            new(new Point3d(10, 10, 0), "2"), new(new Point3d(0, 10, 0), "1") };
        var loop = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 10, 0), new Point3d(0, 10, 0), new Point3d(0, 0, 0) });

        var result = PolygonPanelEngine.Solve(dots, new Curve[] { loop }, Plane.WorldXY, 0.01, 0);

        Assert.Equal(4, result.Edges);
        Assert.Single(result.Panels);
    }
}

public class SizeListEngineTests
{
    // An inch mark inside a part number is a literal quote, so the semicolons after it still split the line.
    [Fact]
    public void SemicolonLineWithInchMarkKeepsItsColumns()
    {
        var warnings = new List<string>();
        var rows = SizeListEngine.Parse(new[] { "P12\"x4;500;300;2" }, warnings);

        var row = Assert.Single(rows);
        Assert.Equal("P12\"x4", row.PartNo);
        Assert.Equal(500, row.Width);
        Assert.Equal(2, row.Qty);
    }
}

public class NumberedExportNamingTests
{
    [Fact]
    public void PrefixIsTrimmedAndCheckedForFileNames()
    {
        Assert.True(ObnoRix.GH.NumberedExportEngine.TryNormalizePrefix("  CAY1. ", out var prefix, out _));
        Assert.Equal("CAY1", prefix);
        Assert.Equal("CAY1-ALL", ObnoRix.GH.NumberedExportEngine.CombinedName(prefix));
        Assert.False(ObnoRix.GH.NumberedExportEngine.TryNormalizePrefix("   ", out _, out var empty));
        Assert.NotEmpty(empty);
        Assert.False(ObnoRix.GH.NumberedExportEngine.TryNormalizePrefix("A/B", out _, out _));
    }
}

public class BranchBlockNamingTests
{
    // The block made for branch {1} keeps BLOCK_001; a new branch {0} solved before it takes BLOCK_002.
    [Fact]
    public void NewBranchSkipsNameOfOwnedBlock()
    {
        var doc = Rhino.RhinoDoc.CreateHeadless(null);
        BranchBlockEngine.Branch Of(string path) => new(path, new List<Rhino.Geometry.GeometryBase> { new Rhino.Geometry.LineCurve(new Rhino.Geometry.Point3d(0, 0, 0), new Rhino.Geometry.Point3d(10, 0, 0)) });
        var first = BranchBlockEngine.Build(doc, new[] { Of("{1}") }, "BLOCK", new Dictionary<string, BranchBlockEngine.Owned>(), null);
        var owned = first.ToDictionary(r => r.Path, r => new BranchBlockEngine.Owned(r.DefinitionId, r.Anchor));

        var again = BranchBlockEngine.Build(doc, new[] { Of("{0}"), Of("{1}") }, "BLOCK", owned, null);

        Assert.Equal(new[] { "BLOCK_002", "BLOCK_001" }, again.Select(r => r.Name));
    }
}
