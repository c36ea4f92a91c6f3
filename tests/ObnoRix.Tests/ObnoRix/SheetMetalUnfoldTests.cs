using ObnoRix.GH;
using ObnoRix.Utils;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.ObnoRixTests;

public class SheetMetalUnfoldTests
{
    // L bracket, outside legs 50 and 30, t = 2, 20 wide, sharp 90° bend (inside radius 0).
    static Brep LBracket()
    {
        var profile = new PolylineCurve(new[]
        {
            new Point3d(0, 0, 0), new Point3d(50, 0, 0), new Point3d(50, 2, 0), new Point3d(2, 2, 0),
            new Point3d(2, 30, 0), new Point3d(0, 30, 0), new Point3d(0, 0, 0),
        });
        return Extrusion.Create(profile, 20, true).ToBrep(true);
    }

    static SheetUnfoldRequest Request(Brep part) => new() { Part = part, Rule = SheetBendRule.KFactor, KFactor = 0.5, ModelTolerance = 0.001 };

    // Flat length = outside legs − BD, BD = 2·(r + t)·tan(45°) − BA, BA = π/2·(r + K·t).
    [Fact]
    public void LBracketFlatLengthFollowsBendAllowance()
    {
        var outcome = SheetMetalUnfoldEngine.Run(Request(LBracket()));

        Assert.True(outcome.Ok, string.Join("; ", outcome.Messages.Select(m => m.Text)));
        var bend = Assert.Single(outcome.Bends);
        double ba = Math.PI / 2 * (0 + 0.5 * 2);
        Assert.Equal(ba, bend.AllowanceMm, 9);
        Assert.Equal(2 * 2 - ba, bend.DeductionMm, 9);
        Assert.Equal(2, outcome.ThicknessMm, 9);
        var box = outcome.Flat.GetBoundingBox(true);
        double length = Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
        double width = Math.Min(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y);
        Assert.Equal(50 + 30 - (4 - ba), length, 6);
        Assert.Equal(20, width, 6);
        Assert.Equal((50 + 30 - (4 - ba)) * 20, outcome.FlatAreaMm2, 6);
    }

    // A declared thickness that is not the measured one stops the unfold.
    [Fact]
    public void DeclaredThicknessMismatchIsAnError()
    {
        var request = Request(LBracket());
        request.Thickness = 3;
        var outcome = SheetMetalUnfoldEngine.Run(request);
        Assert.False(outcome.Ok);
        Assert.Contains(outcome.Messages, m => m.Level == SheetMessageLevel.Error && m.Text.Contains("Thickness"));
    }

    // A cube has no sheet skin: its "two faces of one layer" touch across an edge.
    [Fact]
    public void CubeIsNotASheet()
    {
        var cube = Brep.CreateFromBox(new BoundingBox(0, 0, 0, 10, 10, 10).GetCorners());
        var outcome = SheetMetalUnfoldEngine.Run(Request(cube));
        Assert.False(outcome.Ok);
        Assert.Null(outcome.Flat);
        Assert.Contains(outcome.Messages, m => m.Level == SheetMessageLevel.Error);
    }

    // Flat Pattern's path (SolverMemo) with a deduction rule: flat length = outside legs − BD.
    [Fact]
    public void FlatPatternPathAppliesBendDeduction()
    {
        var request = Request(LBracket());
        request.Rule = SheetBendRule.Deduction;
        request.BendValue = 3.5;
        var outcome = SheetUnfoldCache.Run(request);
        Assert.True(outcome.Ok, string.Join("; ", outcome.Messages.Select(m => m.Text)));
        Assert.Equal(3.5, Assert.Single(outcome.Bends).DeductionMm, 9);
        var box = outcome.Flat.GetBoundingBox(true);
        Assert.Equal(50 + 30 - 3.5, Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y), 6);
    }

    [Fact]
    public void ComponentIsStoppedByLicenceAndUnfoldsBehindIt()
    {
        var inputs = new object[] { LBracket(), 0.0, (int)SheetBendRule.KFactor, 0.5 };
        Assert.NotEmpty(Host.Solve<SheetMetalUnfold>(inputs).Errors());

        var solved = Host.SolveBehindLicence<SheetMetalUnfold>(inputs);
        Assert.Empty(solved.Errors());
        Assert.Single(solved.Out(0));
        Assert.Contains("BA 1.571", solved.Out(3).Single().ToString());
    }
}
