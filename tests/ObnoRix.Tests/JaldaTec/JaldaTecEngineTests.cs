/*
 * Exercises the sheet-metal engine without Grasshopper. It covers bend allowance and deduction
 * from BendMathFacade, the Soltavan lookup, a JSON round trip of a part and region booleans. It
 * also regenerates a base flange with one edge flange, checking the flat blank area and the
 * short-flange DFM code.
 */
using JaldaTec.Kernel.Bending;
using JaldaTec.Kernel.Geometry;
using JaldaTec.Kernel.Profiles;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Features;
using JaldaTec.SheetMetal.Model;
using Xunit;

namespace ObnoRix.Tests.JaldaTecTests;

public class JaldaTecEngineTests
{
    // α = 90°, r = 2, t = 2: outside setback tan45·(r+t) = 4; K = 0.5 gives BA = π/2·(2 + 1).
    [Fact]
    public void KFactorQuickModeGivesArcAllowanceAndMatchingDeduction()
    {
        // With a null shop profile and r and t both 2, the order of the last two arguments does
        // not change the numbers.
        var res = BendMathFacade.Resolve(null, BendAllowanceSpec.KFactor(0.5), 90, 2, 2);
        Assert.True(res.Known);
        Assert.Equal(Math.PI / 2 * 3, res.EffectiveAllowanceMm, 6);
        // Deduction is twice the setback minus BA: 8 − 3π/2 ≈ 3.288.
        Assert.Equal(2 * 4 - Math.PI / 2 * 3, res.Deduction.DeductionMm, 6);
    }

    [Fact]
    public void DeductionQuickModeIsTakenFromTwiceTheSetback()
    {
        var spec = new BendAllowanceSpec { Quick = QuickAllowanceType.BendDeduction, QuickValue = 3 };
        // Given a deduction of 3, the allowance is 2·4 − 3 = 5.
        Assert.Equal(2 * 4 - 3, BendMathFacade.Resolve(null, spec, 90, 2, 2).EffectiveAllowanceMm, 6);
    }

    [Fact]
    public void ProfileModeWithoutShopProfileFails()
    {
        // Profile mode with no shop profile cannot find SS400, so the result is not known.
        Assert.False(BendMathFacade.Resolve(null, BendAllowanceSpec.FromProfile("SS400"), 90, 2, 2).Known);
    }

    [Fact]
    public void SoltavanLookupUsesMaterialTableAndThinTableForThinSheet()
    {
        // AL at 1.5 gives 1.2 and ST at 0.5 gives 0.5; an unknown material makes TryX return
        // false.
        Assert.True(SoltavanKegaki.TryX("AL", 1.5, out double x, out _));
        Assert.Equal(1.2, x);
        Assert.True(SoltavanKegaki.TryX("ST", 0.5, out double thin, out _));
        Assert.Equal(0.5, thin);
        Assert.False(SoltavanKegaki.TryX("XX", 1.5, out _, out _));
        Assert.Equal(1.0, SoltavanKegaki.Deduction(0.5, 90), 9);
    }

    [Fact]
    public void SmJsonRoundTripKeepsCoordinates()
    {
        var part = new SmPart();
        // Non-integer and negative coordinates check that the serializer keeps values exactly.
        part.Features.Add(new BaseFlangeFeature { Id = "bf", Outline = Loop2.Rectangle(1.25, -2.5, 100, 50) });
        part.Features.Add(new HoleFeature { PanelId = "bf.P0", Centers = { new Vec2(10.5, 20.25) } });
        var back = SmJson.Deserialize(SmJson.Serialize(part));
        var outline = ((BaseFlangeFeature)back.Features[0]).Outline!;
        // Vertex 0 is the first corner given and vertex 2 the opposite one.
        Assert.Equal(new Vec2(1.25, -2.5), outline.Vertices[0].Point);
        Assert.Equal(new Vec2(100, 50), outline.Vertices[2].Point);
        Assert.Equal(new Vec2(10.5, 20.25), ((HoleFeature)back.Features[1]).Centers[0]);
    }

    [Fact]
    public void RegionBooleanOperations()
    {
        var a = new[] { Loop2.Rectangle(0, 0, 10, 10) };
        var b = new[] { Loop2.Rectangle(5, 0, 15, 10) };
        // Two 10 × 10 squares overlapping in 5 × 10: union 100 + 100 − 50 = 150, intersection 50,
        // and a minus b 50.
        Assert.Equal(150, RegionBoolean.Union(a, b).Area, 6);
        Assert.Equal(50, RegionBoolean.Intersection(a, b).Area, 6);
        Assert.Equal(50, RegionBoolean.Difference(a, b).Area, 6);
        var hole = RegionBoolean.Difference(a, new[] { Loop2.Rectangle(2, 2, 4, 4) });
        // 100 minus the 2 × 2 square is 96, and the inner square stays as a single hole.
        Assert.Equal(96, hole.Area, 6);
        Assert.Single(hole.Holes);
    }

    static SmPart Tray(double flangeLength)
    {
        // t 2 and inner radius 2; the edge flange goes on edge e0 of the base flange at 90°.
        var part = new SmPart { Settings = { Thickness = 2, DefaultInnerRadius = 2 } };
        part.Features.Add(new BaseFlangeFeature { Id = "bf", Mode = BaseFlangeMode.Plate, Outline = Loop2.Rectangle(0, 0, 100, 50) });
        part.Features.Add(new EdgeFlangeFeature { Id = "ef", EdgeTag = "bf:e0", Length = flangeLength, AngleDeg = 90 });
        return part;
    }

    // Base flange 100 × 50, a 20 mm flange (outer virtual sharp) on the 100 mm edge: the flat is
    // 50 + 20 − 2·4 + BA long, BA = π/2·(2 + 0.5·2).
    [Fact]
    public void BaseFlangeEdgeFlangeFlatPattern()
    {
        var res = Regen.Run(Tray(20), null);
        Assert.True(res.Ok, string.Join("; ", res.Messages.Select(m => m.Code + " " + m.Text)));
        Assert.Equal(2, res.State.Panels.Count);
        Assert.Single(res.State.Bends);
        // The blank is 100 wide by 50 + 20 − 8 + 3π/2, that is 100·(62 + 3π/2).
        Assert.Equal(100 * (62 + Math.PI / 2 * 3), res.Flat!.BlankArea, 3);
    }

    // DFM SM-W401: a flange shorter than 0.77·V of the die for t = 2 cannot be press-braked.
    [Fact]
    public void ShortFlangeIsReportedByDfm()
    {
        Assert.DoesNotContain(Regen.Run(Tray(20), null).Messages, m => m.Code == "SM-W401");
        // A 20 mm flange passes the check and a 5 mm flange is reported.
        Assert.Contains(Regen.Run(Tray(5), null).Messages, m => m.Code == "SM-W401");
    }
}
