using ObnoRix.GH;
using ObnoRix.Utils;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.FamiliesTests;

/// <summary>Rules of the engines the families call.</summary>
public class EngineRuleTests
{
    static Brep Plate(double x, double y, double z0, double z1) => new Box(Plane.WorldXY, new Interval(0, x), new Interval(0, y), new Interval(z0, z1)).ToBrep();

    // A dovetail needs |t| < Shape L; a join line must lie on the plate, not far off it.
    [Fact]
    public void FingerJointRules()
    {
        var dovetail = new FingerJointEngine.Settings(FingerJointEngine.JointType.Dovetail, 20, 10, 10, 0.01);
        Assert.Throws<ArgumentException>(() => FingerJointEngine.ValidateSettings(dovetail));
        FingerJointEngine.ValidateSettings(dovetail with { Taper = 9 });

        var box = new FingerJointEngine.Settings(FingerJointEngine.JointType.Box, 20, 10, 0, 0.01);
        var far = new LineCurve(new Point3d(100, 0, 200), new Point3d(100, 100, 200));
        var error = Assert.Throws<ArgumentException>(() => FingerJointEngine.Solve(Plate(200, 100, 0, 18), far, box));
        Assert.Contains("quá xa", error.Message);
    }

    // Count is 1..1000; a rib that is not a closed plate is named and the parts come back 1:1.
    [Fact]
    public void TabSlotRules()
    {
        var panel = Plate(200, 100, 0, 18);
        var settings = new TabSlotEngine.Settings(20, 30, 0, 0, 0, 0.01);
        Assert.Throws<ArgumentException>(() => TabSlotEngine.Solve(new[] { panel }, new[] { panel }, settings));

        var openRib = Brep.CreatePlanarBreps(new Rectangle3d(new Plane(new Point3d(0, 50, 18), Vector3d.XAxis, Vector3d.ZAxis), 200, 80).ToNurbsCurve(), 0.01)[0];
        var result = TabSlotEngine.Solve(new[] { openRib }, new[] { panel }, settings with { Count = 2 });
        Assert.Contains(result.Warnings, w => w.StartsWith("Rib 1") && w.Contains("solid"));
        Assert.Single(result.Ribs);
        Assert.Single(result.Panels);
        Assert.Empty(result.Tabs);
    }

    // A 6 mm rib standing across a 200 × 100 panel: the joint line is where the rib's mid-plane
    // meets the panel's top skin, the whole 200 length at y 50, z 18.
    [Fact]
    public void TabSlotJointLineUnderRib()
    {
        var panel = Plate(200, 100, 0, 18);
        var rib = new Box(Plane.WorldXY, new Interval(0, 200), new Interval(47, 53), new Interval(18, 98)).ToBrep();
        var result = TabSlotEngine.Solve(new[] { rib }, new[] { panel }, new TabSlotEngine.Settings(20, 30, 0, 0, 2, 0.01));
        var joint = Assert.Single(result.Centerlines);
        Assert.Equal(200, joint.GetLength(), 6);
        Assert.All(new[] { joint.PointAtStart, joint.PointAtEnd }, p => { Assert.Equal(50, p.Y, 6); Assert.Equal(18, p.Z, 6); });
        Assert.StartsWith("Rib 1 × Panel 1: 1 đường ghép dài 200,", Assert.Single(result.Report));
    }

    // Fewer radii than lines: the last radius is reused; closed or too short centre lines are refused.
    [Fact]
    public void PipeMiterInputRules()
    {
        var lines = new List<Curve>
        {
            new LineCurve(new Point3d(0, 0, 0), new Point3d(100, 0, 0)),
            new LineCurve(new Point3d(100, 0, 0), new Point3d(100, 100, 0)),
            new LineCurve(new Point3d(100, 100, 0), new Point3d(0, 100, 0)),
            new Rectangle3d(Plane.WorldXY, 10, 10).ToNurbsCurve(),
        };
        var result = PipeMiterEngine.Run(lines, new[] { 5.0, 0.0 }, 0, true, 0, 0.001, 0.01);
        Assert.Contains("Pipe 1: bán kính", result.Log[1]);
        Assert.Contains(result.Log, l => l.StartsWith("Pipe 2: bán kính"));
        Assert.Contains("Pipe 3: center line rỗng, đóng hoặc quá ngắn.", result.Log);
    }

    // A straight 100 plan at Z 5 under a 120 × 30 drawing: the extra 20 runs on along the last
    // segment, and the joints at both ends stand at the drawing's top, 5 + 30.
    [Fact]
    public void TwistStairStraightRunWithOverhang()
    {
        var outcome = TwistStairEngine.Run(new TwistStairRequest
        {
            TopCurve = new LineCurve(new Point3d(0, 0, 5), new Point3d(0, 100, 5)),
            TopStart = new Point3d(0, 0, 5),
            FlatCurves = new List<Curve> { new Rectangle3d(Plane.WorldXY, 120, 30).ToNurbsCurve() },
            FlatOrigin = Point3d.Origin,
        });
        Assert.Equal(100, outcome.PathLength, 9);
        Assert.Equal(5, outcome.BaseZ, 9);
        Assert.Equal(20, outcome.OverhangAfter, 6);
        Assert.Contains(outcome.Messages, m => m.Item2.Contains("dài hơn tuyến 20"));
        Assert.Equal(2, outcome.Joints.Count);
        Assert.All(outcome.Joints, j => Assert.Equal(35, j.TopZ, 6));
    }

    // Deff found from the gaps: two families of gaps split rows half-way between them; equal gaps
    // make one row per point; gaps with no threefold split keep one row.
    [Fact]
    public void PointOrderAutomaticRowGap()
    {
        Assert.Equal(2.5, PointOrderEngine.AutoDeff(new[] { 0, 0.1, 5, 5.2, 10 }), 12);
        Assert.Equal(0.5, PointOrderEngine.AutoDeff(new[] { 0.0, 1, 2, 3 }), 12);
        Assert.Equal(7.5, PointOrderEngine.AutoDeff(new[] { 0, 1, 3.5, 6.5 }), 12);
        Assert.Equal(1, PointOrderEngine.AutoDeff(new[] { 2.0, 2, 2 }), 12);

        var points = new[] { new Point3d(0, 0, 0), new Point3d(0, 5, 0), new Point3d(5, 0.1, 0), new Point3d(5, 10, 0), new Point3d(0, 10, 0), new Point3d(5, 5.2, 0) };
        var options = new PointOrderEngine.PointOrderOptions(Plane.WorldXY, 0, false, true, false, true);
        var result = PointOrderEngine.Order(points, options);
        // Rows reversed (top first); zigzag turns output rows 1, 3 … only.
        Assert.Equal(new[] { new[] { 4, 3 }, new[] { 5, 1 }, new[] { 0, 2 } }, result.Rows.Select(r => r.ToArray()));
        Assert.True(result.DeffAutomatic);
    }

    // An L polyline becomes two straight pieces meeting at the kink; a quarter circle and a line
    // become one arc of the circle's radius and one line.
    [Fact]
    public void ArcChainFitKeepsLinesAndArcs()
    {
        var corner = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(50, 0, 0), new Point3d(50, 30, 0) });
        var l = ArcChainEngine.Fit(corner, new ArcChainOptions());
        Assert.Equal(new[] { 0.0, 0.0 }, l.Radii);

        var path = new PolyCurve();
        path.Append(new Line(new Point3d(-40, 20, 0), new Point3d(0, 20, 0)));
        path.Append(new Arc(new Circle(Plane.WorldXY, 20), new Interval(Math.PI / 2, Math.PI)));
        var fit = ArcChainEngine.Fit(path, new ArcChainOptions { Tolerance = 0.01 });
        Assert.True(fit.MaxDeviation <= 0.01);
        Assert.Contains(fit.Radii, r => r == 0);
        Assert.All(fit.Radii.Where(r => r > 0), r => Assert.Equal(20, r, 4));
        Assert.Equal(40 + 10 * Math.PI, fit.Segments.Sum(s => s.GetLength()), 4);
    }
}
