using Grasshopper.Kernel.Types;
using ObnoRix.GH;
using ObnoRix.GH.MetalDesign;
using ObnoRix.GH.Wood;
using RalveLio.GHComponent;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.FamiliesTests;

/// <summary>One component of each family, solved behind the licence check with inputs built here.</summary>
public class FamilyComponentTests
{
    static double Num(IGH_Goo goo) => ((GH_Number)goo).Value;

    // α 90°, r 3, t 2, K 0.42 → BA = π/2·(3 + 0.84), OSSB = 5, BD = 2·OSSB − BA.
    [Fact]
    public void MetalDesignBendAllowance()
    {
        Assert.NotEmpty(Host.Solve<SmBendAllowanceComponent>(90.0, 3.0, 2.0, 0.42, 0).Errors());

        var c = Host.SolveBehindLicence<SmBendAllowanceComponent>(90.0, 3.0, 2.0, 0.42, 0);
        Assert.Empty(c.Errors());
        double ba = Math.PI / 2 * 3.84;
        Assert.Equal(ba, Num(c.Out(0).Single()), 9);
        Assert.Equal(10 - ba, Num(c.Out(1).Single()), 9);
        Assert.Equal(5, Num(c.Out(2).Single()), 9);
        Assert.Equal(3.84, Num(c.Out(3).Single()), 9);
        Assert.NotEmpty(Host.SolveBehindLicence<SmBendAllowanceComponent>(0.0, 3.0, 2.0, 0.42, 0).Errors());
    }

    // A 10 × 4 rectangle turned 30°: the flat box is the rectangle itself.
    [Fact]
    public void FlatBoundingBoxOfTurnedRectangle()
    {
        var rect = new Rectangle3d(new Plane(new Point3d(5, 5, 0), new Vector3d(Math.Cos(Math.PI / 6), Math.Sin(Math.PI / 6), 0), new Vector3d(-Math.Sin(Math.PI / 6), Math.Cos(Math.PI / 6), 0)), 10, 4);
        var c = Host.SolveBehindLicence<FlatBoundingBox>(rect.ToNurbsCurve());
        Assert.Empty(c.Errors());
        Assert.Equal(10, Num(c.Out(1).Single()), 6);
        Assert.Equal(4, Num(c.Out(2).Single()), 6);
        Assert.Equal(40, Num(c.Out(3).Single()), 6);
    }

    // A 1000 × 40 × 20 box bar: its length is measured tip to tip.
    [Fact]
    public void BoxBarDrawingMeasuresBar()
    {
        var bar = new Box(Plane.WorldXY, new Interval(0, 1000), new Interval(0, 40), new Interval(0, 20)).ToBrep();
        var c = Host.SolveBehindLicence<BoxBarDrawing>(bar);
        Assert.Empty(c.Errors());
        Assert.Equal(1000, Num(c.Out(7).Single()), 6);
        Assert.Equal(0, ((GH_Integer)c.Out(9).Single()).Value);
    }

    // A bar with one slanted end and its copy turned half round share one cell; each one's
    // transform lays it onto the same drawn plan.
    [Fact]
    public void BoxBarDrawingLaysTurnedCopyOnPlan()
    {
        var bar = Brep.CreateFromBox(new[] { new Point3d(0, 0, 0), new Point3d(100, 0, 0), new Point3d(90, 20, 0), new Point3d(0, 20, 0), new Point3d(0, 0, 10), new Point3d(100, 0, 10), new Point3d(90, 20, 10), new Point3d(0, 20, 10) });
        var turned = bar.DuplicateBrep();
        turned.Transform(Transform.Rotation(Math.PI, new Point3d(50, 60, 0)));
        var c = Host.SolveBehindLicence<BoxBarDrawing>(new List<Brep> { bar, turned });
        Assert.Equal(new[] { "0", "0" }, c.Out(9).Select(g => g.ToString()));
        List<Point3d> OnPlan(Brep b, int k) => b.Vertices.Select(v => { var p = v.Location; p.Transform(((GH_Transform)c.Out(10)[k]).Value); return p; }).ToList();
        var plan = OnPlan(bar, 0);
        Assert.All(OnPlan(turned, 1), p => Assert.Contains(plan, q => q.DistanceTo(p) < 1e-6));
    }

    // Radii are one shared value or one per centre line, never two for three lines.
    [Fact]
    public void PipeMiterRadiusCountRule()
    {
        var lines = new List<Curve> { new LineCurve(new Point3d(0, 0, 0), new Point3d(100, 0, 0)), new LineCurve(new Point3d(100, 0, 0), new Point3d(100, 100, 0)), new LineCurve(new Point3d(100, 100, 0), new Point3d(0, 100, 0)) };
        var c = Host.SolveBehindLicence<PipeMiterCutter>(lines, new List<double> { 5, 6 });
        Assert.Contains(c.Errors(), e => e.Contains("hiện có 2"));
        Assert.Empty(c.Out(0));
        var gap = Host.SolveBehindLicence<PipeMiterCutter>(lines, 5.0, 0.0, 5.0);
        Assert.Contains(gap.Errors(), e => e.Contains("Weld Gap"));
    }

    // A 220 rail less 10 at each end, in 4 spaces: ribs every 50, five stations.
    [Fact]
    public void RibPrepSpacesRibsAlongRail()
    {
        var rail = new LineCurve(new Point3d(0, 0, 0), new Point3d(220, 0, 0));
        var shell = new Box(Plane.WorldXY, new Interval(0, 220), new Interval(-50, 50), new Interval(-50, 50)).ToBrep();
        var c = Host.SolveBehindLicence<XRibPrepCurve>(rail, shell, 4, 10.0, 5.0, 0.0, 10.0);
        var infos = c.Out(1).Select(g => g.ToString()).ToList();
        Assert.Equal("Rail Len: 50", infos[0]);
        Assert.EndsWith("/5", infos[1]);
    }

    // Two planar surfaces hinged on the X axis, one flat, one rising at 120° from it, measure 120°;
    // parallel surfaces have no intersection line and give NaN.
    [Fact]
    public void AngleBetweenSurfacesAlongTheirIntersection()
    {
        var flat = new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 10));
        var raised = new PlaneSurface(new Plane(Point3d.Origin, Vector3d.XAxis, new Vector3d(0, -0.5, Math.Sqrt(3) / 2)), new Interval(0, 10), new Interval(0, 10));
        var above = new PlaneSurface(new Plane(new Point3d(0, 0, 5), Vector3d.XAxis, Vector3d.YAxis), new Interval(0, 10), new Interval(0, 10));
        var c = Host.SolveBehindLicence<XAngleSrfAdSrf>(new List<Surface> { flat, flat }, new List<Surface> { raised, above });
        var degrees = c.Out(0).Select(Num).ToList();
        Assert.Equal(120, degrees[0], 6);
        Assert.True(double.IsNaN(degrees[1]));
        Assert.StartsWith("Không tính được", c.Out(1)[1].ToString());
    }

    // Each row ends with a newline; the file is written once per false → true toggle.
    [Fact]
    public void CsvSavesRows()
    {
        var path = Path.Combine(Path.GetTempPath(), $"xcsv-{Guid.NewGuid():N}.csv");
        try
        {
            var c = Host.SolveBehindLicence<XCsv>(new List<string> { "a,b", "1,2" }, path, true);
            Assert.Empty(c.Errors());
            Assert.StartsWith("Saved 2 row(s)", c.Out(0).Single().ToString());
            Assert.Equal("a,b\n1,2\n", File.ReadAllText(path));
        }
        finally { File.Delete(path); }
    }

    // 1000 × 500 mm of MDF18 (700 kg/m³, 220 000 VND/m²): 0.5 m², 0.009 m³, 6.3 kg.
    [Fact]
    public void WoodPanelFromRectangle()
    {
        var rect = new Rectangle3d(Plane.WorldXY, 1000, 500);
        var c = Host.SolveBehindLicence<WoodPanelFromRect>(rect, "mdf18");
        Assert.Empty(c.Errors());
        Assert.Equal(18, Num(c.Out(2).Single()), 9);
        Assert.Equal(0.5, Num(c.Out(3).Single()), 9);
        Assert.Equal(0.009, Num(c.Out(4).Single()), 9);
        Assert.Equal(6.3, Num(c.Out(5).Single()), 9);
        Assert.Equal(110_000, Num(c.Out(6).Single()), 6);
        var box = ((GH_Brep)c.Out(0).Single()).Value.GetBoundingBox(true);
        Assert.Equal(18, box.Max.Z - box.Min.Z, 9);
        // "MDF" is the start of two keys: ambiguous, no panel.
        Assert.Equal("[Unknown: MDF]", Host.SolveBehindLicence<WoodPanelFromRect>(rect, "MDF").Out(1).Single().ToString());
    }

    // A 270° plan arc is walked as two 135° arcs.
    [Fact]
    public void TwistStairSplitsLongArc()
    {
        var plan = new ArcCurve(new Arc(new Circle(Plane.WorldXY, 100), new Interval(0, 1.5 * Math.PI)));
        double length = 1.5 * Math.PI * 100;
        var flat = new Rectangle3d(Plane.WorldXY, length, 50).ToNurbsCurve();
        var c = Host.SolveBehindLicence<TwistStair>(plan, new Point3d(100, 0, 0), flat, Point3d.Origin, 0.001);
        var segments = c.Out(2).Select(g => ((GH_Curve)g).Value).ToList();
        Assert.Equal(2, segments.Count);
        Assert.All(segments, s => Assert.Equal(length / 2, s.GetLength(), 6));
        Assert.Contains("(chia đôi cung)", c.Out(6).Single().ToString());
    }

    // Odd indices of five items are 1 and 3.
    [Fact]
    public void PickEvenOddKeepsOddIndices()
    {
        var c = Host.SolveBehindLicence<PickEvenOdd>(new List<int> { 10, 11, 12, 13, 14 }, true);
        Assert.Equal(new[] { "11", "13" }, c.Out(0).Select(g => g.ToString()));
    }

    // An empty odd branch ({1}) keeps its line: branches {3} and {5} still pair with the second and third lines.
    [Fact]
    public void RectParallelEdgesKeepsLineOfEmptyOddBranch()
    {
        var points = new Grasshopper.Kernel.Data.GH_Structure<GH_Point>();
        for (int i = 0; i < 6; i++) points.EnsurePath(i);
        points.EnsurePath(3).Add(new GH_Point(new Point3d(-5, 10, 0)));
        points.EnsurePath(5).Add(new GH_Point(new Point3d(-5, 20, 0)));
        var lines = new List<Line> { new(new Point3d(0, 0, 0), new Point3d(10, 0, 0)), new(new Point3d(0, 10, 0), new Point3d(10, 10, 0)), new(new Point3d(0, 20, 0), new Point3d(10, 20, 0)) };
        var c = Host.SolveBehindLicence<RectParallelEdges>(points, lines);
        Assert.Equal(new[] { 10.0, 20.0 }, c.Out(1).Select(g => ((GH_Line)g).Value.From.Y));
    }

    // With a tolerance a straight polyline counts as a line; without one it stays in Others.
    [Fact]
    public void ClassifyArcLineSortsCurves()
    {
        var curves = new List<Curve>
        {
            new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
            new ArcCurve(new Arc(new Point3d(0, 0, 0), new Point3d(5, 5, 0), new Point3d(10, 0, 0))),
            new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(0, 10, 0) }),
        };
        var strict = Host.SolveBehindLicence<ClassifyArcLine>(curves);
        Assert.Equal(new[] { 1, 1, 1 }, new[] { strict.Out(0).Count, strict.Out(1).Count, strict.Out(2).Count });
        var loose = Host.SolveBehindLicence<ClassifyArcLine>(curves, 0.01);
        Assert.Equal(new[] { 2, 1, 0 }, new[] { loose.Out(0).Count, loose.Out(1).Count, loose.Out(2).Count });
        Assert.Equal(5, ((GH_Arc)loose.Out(1).Single()).Value.Radius, 9);
    }

    // Points in two rows read row by row, each row left to right; zigzag turns the second row.
    [Fact]
    public void PointSortsReadsRows()
    {
        var points = new List<Point3d> { new(20, 0.1, 0), new(0, 10, 0), new(0, 0, 0), new(10, 0, 0), new(10, 10.2, 0) };
        var c = Host.SolveBehindLicence<XPointSorts>(points, null, Plane.WorldXY, 0.0, false, false, false, true);
        Assert.Empty(c.Errors());
        var rows = c.Params.Output[2].VolatileData;
        Assert.Equal(2, rows.PathCount);
        Assert.Equal(new[] { "2", "3", "0", "4", "1" }, c.Out(2).Select(g => g.ToString()));
    }

    // A semicircle becomes one arc of its own radius.
    [Fact]
    public void TangentArcChainOfArc()
    {
        var semi = new ArcCurve(new Arc(new Circle(Plane.WorldXY, 25), new Interval(0, Math.PI)));
        var c = Host.SolveBehindLicence<CurveToTangentArcChain>(semi);
        Assert.Empty(c.Errors());
        Assert.Equal(25, Num(c.Out(3).Single()), 6);
        Assert.Equal(25 * Math.PI, ((GH_Curve)c.Out(0).Single()).Value.GetLength(), 6);
        Assert.True(Num(c.Out(5).Single()) < 1e-6);
    }

    // The arc through A = (2, 3) tangent at the near end of a line drawn from (10, 0) to (0, 0)
    // leaves that end along the line, towards its other end.
    [Fact]
    public void ArcPointLineTangentAtLineEnd()
    {
        var line = new Line(new Point3d(10, 0, 0), Point3d.Origin);
        var c = Host.SolveBehindLicence<ArcPointLineTangent>(new List<Point3d> { new(2, 3, 0) }, new List<Line> { line });
        var arc = ((GH_Curve)c.Out(0).Single()).Value;
        Assert.True(arc.PointAtStart.DistanceTo(Point3d.Origin) < 1e-9);
        Assert.Equal(1, arc.TangentAtStart.X, 9);
    }

    // Two separate 10 × 10 plates, the first with a hole: the filled mesh keeps both plates.
    [Fact]
    public void RemoveHolesKeepsSeparatePlates()
    {
        var holed = Brep.CreatePlanarBreps(new Curve[] { new Rectangle3d(Plane.WorldXY, 10, 10).ToNurbsCurve(), new Circle(new Point3d(5, 5, 0), 2).ToNurbsCurve() }, 0.001)[0];
        holed.Append(Brep.CreatePlanarBreps(new Rectangle3d(Plane.WorldXY, new Point3d(20, 0, 0), new Point3d(30, 10, 0)).ToNurbsCurve(), 0.001)[0]);
        var c = Host.SolveBehindLicence<RemoveHoles>(holed);
        Assert.Equal(30, ((GH_Mesh)c.Out(0).Single()).Value.GetBoundingBox(true).Max.X, 6);
    }

    // A 20 × 10 plate turned and moved groups with itself; a 20 × 20 plate does not, unless only
    // the shape counts and the plate is a scaled copy (40 × 20).
    [Fact]
    public void ShapeClassifierGroupsTurnedCopies()
    {
        Brep Plate(double w, double h, double turn, double dx)
        {
            var rect = new Rectangle3d(Plane.WorldXY, w, h).ToNurbsCurve();
            rect.Transform(Transform.Translation(dx, 0, 0) * Transform.Rotation(turn, Point3d.Origin));
            return Brep.CreatePlanarBreps(rect, 0.001)[0];
        }
        var plates = new List<Brep> { Plate(20, 10, 0, 0), Plate(20, 20, 0, 100), Plate(20, 10, 0.7, 200), Plate(40, 20, 0, 300) };

        var exact = Host.SolveBehindLicence<ShapeClassifierComponent>(plates, false);
        Assert.Empty(exact.Errors());
        var groups = exact.Params.Output[1].VolatileData;
        Assert.Equal(3, groups.PathCount);
        Assert.Equal(new[] { "0", "2" }, groups.get_Branch(groups.Paths[0]).Cast<object>().Select(g => g.ToString()));

        var shapeOnly = Host.SolveBehindLicence<ShapeClassifierComponent>(plates, true);
        Assert.Equal(2, shapeOnly.Params.Output[1].VolatileData.PathCount);

        // Two circles, radius 1 and 2: one shape when only the shape counts.
        var circles = new List<Curve> { new Circle(Plane.WorldXY, 1).ToNurbsCurve(), new Circle(Plane.WorldXY, 2).ToNurbsCurve() };
        Assert.Equal(1, Host.SolveBehindLicence<ShapeClassifierComponent>(circles, true).Params.Output[1].VolatileData.PathCount);

        // A 20 × 10 rectangle outline, an open L and a line of 20 each group with their copies
        // turned 0.7 rad and moved.
        Curve[] Outlines() => new Curve[] { new Rectangle3d(Plane.WorldXY, 20, 10).ToNurbsCurve(), new Polyline(new[] { new Point3d(0, 10, 0), Point3d.Origin, new Point3d(20, 0, 0) }).ToNurbsCurve(), new LineCurve(Point3d.Origin, new Point3d(20, 0, 0)) };
        var turned = Outlines();
        foreach (var c in turned) c.Transform(Transform.Translation(200, 0, 0) * Transform.Rotation(0.7, Point3d.Origin));
        var curveGroups = Host.SolveBehindLicence<ShapeClassifierComponent>(Outlines().Concat(turned).ToList(), false).Params.Output[1].VolatileData;
        Assert.Equal(new[] { "0,3", "1,4", "2,5" }, curveGroups.Paths.Select(p => string.Join(",", curveGroups.get_Branch(p).Cast<object>())));
    }
}
