using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using ObnoRix.GH;
using ObnoRix.GH.MetalDesign;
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

    // U bracket, t = 2, inside radius 3: web 40 and legs 25 outside, 20 wide; its planar faces
    // run 30 on the web and 20 on each leg between the tangent lines and the ends.
    static Brep UBracket()
    {
        const double r = 3, R = 5;
        static Point3d P(double x, double y) => new(x, y, 0);
        static Arc Quarter(double cx, double cy, double rad, double from, double to)
        {
            Point3d At(double deg) => P(cx + rad * Math.Cos(deg * Math.PI / 180), cy + rad * Math.Sin(deg * Math.PI / 180));
            return new Arc(At(from), At(0.5 * (from + to)), At(to));
        }
        var c = new PolyCurve();
        c.Append(new Line(P(5, 0), P(35, 0)));
        c.Append(Quarter(35, 5, R, -90, 0));
        c.Append(new Line(P(40, 5), P(40, 25)));
        c.Append(new Line(P(40, 25), P(38, 25)));
        c.Append(new Line(P(38, 25), P(38, 5)));
        c.Append(Quarter(35, 5, r, 0, -90));
        c.Append(new Line(P(35, 2), P(5, 2)));
        c.Append(Quarter(5, 5, r, -90, -180));
        c.Append(new Line(P(2, 5), P(2, 25)));
        c.Append(new Line(P(2, 25), P(0, 25)));
        c.Append(new Line(P(0, 25), P(0, 5)));
        c.Append(Quarter(5, 5, R, 180, 270));
        return Extrusion.Create(c, 20, true).ToBrep(true);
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

    // Radius bends by DIN 6935, fixed on the inside (y = 2) or the outside (y = 0) of the web:
    // flat length = flat web + flat legs + 2·BA, BA = π/2·(r + k·t/2), k = 0.65 + 0.5·log10(r/t).
    [Theory]
    [InlineData(2.0)]
    [InlineData(0.0)]
    public void UBracketWithRadiusBendsAddsBendAllowance(double webSide)
    {
        var request = Request(UBracket());
        request.Rule = SheetBendRule.Din6935;
        request.FixedPoint = new Point3d(20, webSide, 10);
        var outcome = SheetMetalUnfoldEngine.Run(request);

        Assert.True(outcome.Ok, string.Join("; ", outcome.Messages.Select(m => m.Text)));
        double ba = Math.PI / 2 * (3 + (0.65 + 0.5 * Math.Log10(1.5)) * 2 / 2);
        Assert.Equal(2, outcome.Bends.Count);
        Assert.All(outcome.Bends, b => { Assert.False(b.Sharp); Assert.Equal(3, b.InsideRadiusMm, 6); Assert.Equal(ba, b.AllowanceMm, 6); });
        var box = outcome.Flat.GetBoundingBox(true);
        Assert.Equal(30 + 2 * 20 + 2 * ba, Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y), 6);
        Assert.Equal((30 + 2 * 20 + 2 * ba) * 20, outcome.FlatAreaMm2, 6);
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

    static PolylineCurve Polyline(params double[] xy) => new(Enumerable.Range(0, xy.Length / 2).Select(i => new Point3d(xy[2 * i], xy[2 * i + 1], 0)));

    // SM Flat Pattern's blank area is the outline less every hole and cut, circles measured as circles:
    // the L of SM Sheet Metal (100→50, T 2, R 3, K 0.4, Depth 40) with a 10×10 Cut, an SM Base Flange tab 150×40 with a Ø20 hole.
    [Fact]
    public void FlatPatternAreaSubtractsCutsAndRoundHoles()
    {
        static double Area(GH_Component sheet, params object[] cut)
            => ((SmPartGoo)Host.SolveBehindLicence<SmFlatPatternComponent>(new object[] { sheet.Out(0).Single(), null, null, null, null, null, null, null, 1, 0.4 }.Concat(cut).ToArray()).Out(7).Single()).Value.Pattern.FlatAreaMm2;
        var l = Host.SolveBehindLicence<SmSheetMetalComponent>(Polyline(0, 0, 100, 0, 100, 50), 2.0, 3.0, 0.4, null, 40.0);
        var cut = new PolylineCurve(new[] { new Point3d(40, 0, 15), new Point3d(50, 0, 15), new Point3d(50, 0, 25), new Point3d(40, 0, 25), new Point3d(40, 0, 15) });
        Assert.Equal((150 - 10 + Math.PI / 2 * 3.8) * 40 - 100, Area(l, cut), 6);
        var tab = Host.SolveBehindLicence<SmBaseFlangeComponent>(Polyline(0, 0, 150, 0, 150, 40, 0, 40, 0, 0), new ArcCurve(new Circle(new Point3d(75, 20, 0), 10)), 2.0, 0.0, 40.0);
        Assert.Equal(6000 - Math.PI * 100, Area(tab), 6);
    }

    // SM Base Flange with R 0 (sharp inside corner, outside round of radius t) unfolds as a bend of inside radius 0.
    [Fact]
    public void BaseFlangeWithRadiusZeroUnfolds()
    {
        var flange = Host.SolveBehindLicence<SmBaseFlangeComponent>(Polyline(0, 0, 100, 0, 100, 50), null, 2.0, 0.0, 40.0);
        var solved = Host.SolveBehindLicence<SheetMetalUnfold>(flange.Out(0).Single(), 0.0, (int)SheetBendRule.KFactor, 0.5);
        Assert.Empty(solved.Errors());
        var box = ((GH_Brep)solved.Out(0).Single()).Value.GetBoundingBox(true);
        Assert.Equal(98 + 48 + Math.PI / 2, Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y), 6);
    }

    // The same with the bend turning away from the thickness: the sketch is the inside face (legs 100 and 50).
    [Fact]
    public void BaseFlangeWithRadiusZeroBentAwayUnfolds()
    {
        var flange = Host.SolveBehindLicence<SmBaseFlangeComponent>(Polyline(0, 50, 100, 50, 100, 0), null, 2.0, 0.0, 40.0);
        Assert.Empty(flange.Errors());
        var solved = Host.SolveBehindLicence<SheetMetalUnfold>(flange.Out(0).Single(), 0.0, (int)SheetBendRule.KFactor, 0.5);
        var box = ((GH_Brep)solved.Out(0).Single()).Value.GetBoundingBox(true);
        Assert.Equal(100 + 50 + Math.PI / 2, Math.Max(box.Max.X - box.Min.X, box.Max.Y - box.Min.Y), 6);
    }

    // SM Swept Flange on a Z-shaped path whose first leg (1.5) holds the first corner's setback (1) but not twice it.
    [Fact]
    public void SweptFlangeTakesAShortFirstLeg()
    {
        var swept = Host.SolveBehindLicence<SmSweptFlangeComponent>(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(0, 0, 20) }), Polyline(0, 0, 1.5, 0, 1.5, 100, 101.5, 100), 2.0, 1.0);
        Assert.Empty(swept.Errors());
    }

    // SM Flat Pattern behind the licence: Sheet, Fixed, then SB (13), Exclude (14), Forms (15), CT (16).
    static SmFlatPatternComponent FlatPattern(Brep b, object fix = null, bool sb = false, object exclude = null, bool forms = true, bool ct = false)
        => Host.SolveBehindLicence<SmFlatPatternComponent>(b, fix, null, null, null, null, null, null, null, null, null, null, null, sb, exclude, forms, ct);

    static Brep Join(IEnumerable<Brep> parts) => Brep.JoinBreps(parts, 0.001)[0];

    // 60 × 40 plate, t 2, with a conical collar pressed down at (30, 20): inner wall from the top
    // face's hole (R 8), outer wall from the bottom face's (R 10), both down to a ring at z −3.
    static Brep CollaredPlate()
    {
        static Curve C(double r, double z) => new ArcCurve(new Circle(new Plane(new Point3d(30, 20, z), Vector3d.XAxis, Vector3d.YAxis), r));
        static Curve Rect(double z) => new Rectangle3d(new Plane(new Point3d(0, 0, z), Vector3d.XAxis, Vector3d.YAxis), 60, 40).ToPolyline().ToPolylineCurve();
        static Brep Cone(double r0, double z0, double r1) => Brep.CreateFromRevSurface(RevSurface.Create(new Line(new Point3d(30 + r0, 20, z0), new Point3d(30 + r1, 20, -3)),
            new Line(new Point3d(30, 20, 0), new Point3d(30, 20, 1)), 0, 2 * Math.PI), false, false);
        return Join(Brep.CreatePlanarBreps(new[] { Rect(2), C(8, 2), Rect(0), C(10, 0), C(6, -3), C(4, -3) }, 0.001)
            .Append(Extrusion.Create(Rect(0), Plane.WorldXY, 2, false).ToBrep()).Append(Cone(8, 2, 4)).Append(Cone(10, 0, 6)));
    }

    // Forms on: the collar leaves the blank (60 × 40, no hole) and the top hole's rim goes to Forms; off, it fails as before.
    [Fact]
    public void FlatPatternTakesAPressedFormOutOfTheBlank()
    {
        var on = FlatPattern(CollaredPlate());
        Assert.Empty(on.Errors());
        Assert.Equal(2400, ((GH_Brep)on.Out(0).Single()).Value.GetArea(), 6);
        Assert.Equal(16 * Math.PI, ((GH_Curve)on.Out(10).Single()).Value.GetLength(), 6);
        Assert.Contains(FlatPattern(CollaredPlate(), forms: false).Errors(), e => e.Contains("không phẳng"));
    }

    // Exclude names the collar's ring: with Forms off, the ring and what joins it in the hole leave the blank likewise.
    [Fact]
    public void FlatPatternExcludesNamedFacesInAHole()
    {
        var solved = FlatPattern(CollaredPlate(), exclude: new Point3d(35, 20, -3), forms: false);
        Assert.Empty(solved.Errors());
        Assert.Equal(2400, ((GH_Brep)solved.Out(0).Single()).Value.GetArea(), 6);
        Assert.Single(solved.Out(10));
    }

    // L bracket (legs 50 and 30, t 2) pushed along (20, 0, 20): the bend line runs at 45° to the
    // web's ends, so the web is a parallelogram; the leg's inside face is 2·√2 from its outside along X.
    static Brep SkewedL()
    {
        double w = 2 * Math.Sqrt(2);
        var c = new PolylineCurve(new Point3d[] { new(0, 0, 0), new(50, 0, 0), new(50, 2, 0), new(w, 2, 0), new(w, 30, 0), new(0, 30, 0), new(0, 0, 0) });
        var top = c.DuplicateCurve();
        top.Translate(new Vector3d(20, 0, 20));
        return Join(c.DuplicateSegments().Select(s => Brep.CreateFromSurface(Surface.CreateExtrusion(s, new Vector3d(20, 0, 20))))
            .Concat(Brep.CreatePlanarBreps(new[] { c, top }, 0.001)));
    }

    // Fixed on the web's inside (BA = π/2, half a bend zone π/4 = h): the web's slanted ends run on
    // into the bend zone; squared, each adds a triangle h·h/2.
    [Fact]
    public void FlatPatternCornerTreatmentSquaresSlantedBendZoneEnds()
    {
        double Area(bool ct) => ((GH_Brep)FlatPattern(SkewedL(), new Point3d(30, 2, 10), ct: ct).Out(0).Single()).Value.GetArea();
        Assert.Equal(Math.PI * Math.PI / 16, Area(true) - Area(false), 6);
    }

    // Simplify bends: each end of the bend zone runs straight from the web's corner to the leg's,
    // so no outline corner is left on the bend line.
    [Fact]
    public void FlatPatternSimplifyBendsStraightensBendZoneEnds()
    {
        int OnBendLine(bool sb)
        {
            var solved = FlatPattern(SkewedL(), new Point3d(30, 2, 10), sb);
            var bend = ((GH_Curve)solved.Out(2).Single()).Value;
            var line = new Line(bend.PointAtStart, bend.PointAtEnd);
            return solved.Out(1).Sum(o => ((GH_Curve)o).Value.TryGetPolyline(out Polyline pl) ? pl.Count(p => line.DistanceTo(p, false) < 1e-6) : 0);
        }
        Assert.NotEqual(0, OnBendLine(false));
        Assert.Equal(0, OnBendLine(true));
    }

    // Plate 60 × 29, t 2, with a flange 20 wide (x 20…40, y 28…30) standing up to z 20 from its back edge, no relief cut.
    static Brep NarrowFlange() => Join(new double[][]
    {
        new double[] { 0, 0, 0, 60, 0, 0, 60, 29, 0, 40, 29, 0, 40, 30, 0, 20, 30, 0, 20, 29, 0, 0, 29, 0 },
        new double[] { 0, 0, 2, 60, 0, 2, 60, 29, 2, 40, 29, 2, 40, 28, 2, 20, 28, 2, 20, 29, 2, 0, 29, 2 },
        new double[] { 0, 0, 0, 60, 0, 0, 60, 0, 2, 0, 0, 2 }, new double[] { 0, 0, 0, 0, 29, 0, 0, 29, 2, 0, 0, 2 }, new double[] { 60, 0, 0, 60, 29, 0, 60, 29, 2, 60, 0, 2 },
        new double[] { 0, 29, 0, 20, 29, 0, 20, 29, 2, 0, 29, 2 }, new double[] { 40, 29, 0, 60, 29, 0, 60, 29, 2, 40, 29, 2 },
        new double[] { 20, 30, 0, 40, 30, 0, 40, 30, 20, 20, 30, 20 }, new double[] { 20, 28, 2, 40, 28, 2, 40, 28, 20, 20, 28, 20 }, new double[] { 20, 28, 20, 40, 28, 20, 40, 30, 20, 20, 30, 20 },
        new double[] { 20, 28, 2, 20, 29, 2, 20, 29, 0, 20, 30, 0, 20, 30, 20, 20, 28, 20 }, new double[] { 40, 28, 2, 40, 29, 2, 40, 29, 0, 40, 30, 0, 40, 30, 20, 40, 28, 20 },
    }.Select(f => Brep.CreatePlanarBreps(new PolylineCurve(Enumerable.Range(0, f.Length / 3 + 1).Select(i => new Point3d(f[i * 3 % f.Length], f[i * 3 % f.Length + 1], f[i * 3 % f.Length + 2]))), 0.001)[0]));

    // Fixed on the plate's top: the bend zone ends inside the plate at both ends of the flange.
    [Fact]
    public void FlatPatternFlagsMissingRelief()
    {
        var solved = FlatPattern(NarrowFlange(), new Point3d(30, 10, 2));
        Assert.Empty(solved.Errors());
        Assert.EndsWith("THIẾU RELIEF", solved.Out(4).Single().ToString());
    }
}
