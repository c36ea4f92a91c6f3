/*
 * Tests the sheet-metal blank toolkit: a one-step blank solve on the test dome, hardening-law
 * parsing and formulas, forming-limit zoning, material lookup from a profile, and cancelling a
 * solve. Each test builds its own inputs from Steel() and the shared test meshes, so no test
 * depends on another's state.
 */
using ToolCore.Blank;
using ToolCore.SheetMetal;
using Xunit;

namespace ObnoRix.Tests.ToolCore;

public class BlankEngineTests
{
    /// <summary>
    /// MaterialLookup adds this row to a profile and can find it only as material DC04 at 1 mm, so
    /// a lookup at any other gauge misses it.
    /// </summary>
    private static FormingPropertiesRow Steel() => new FormingPropertiesRow
    {
        Id = "DC04-1", MaterialId = "DC04", ThicknessMm = 1, StrengthCoefficientMpa = 550, HardeningExponent = 0.22,
        R0 = 1.8, R45 = 1.4, R90 = 2.1, YoungModulusMpa = 210000, PoissonRatio = 0.3,
    };

    [Fact]
    public void BlankJob_OnDome_GivesFlatBlankWithStrains()
    {
        TriMesh dome = ToolCoreMeshes.Dome();
        BlankResult blank = BlankJob.Run(dome, Steel(), new BlankJobOptions { ThicknessMm = 1.0 });
        // FailureReason is the assertion message, so a failed solve reports why it was not
        // trustworthy.
        Assert.True(blank.Trustworthy, blank.FailureReason);
        // The default dome is an open cap with one outer rim, so exactly one boundary loop is
        // expected.
        Assert.Single(blank.Boundaries);
        // There is one blank element per input triangle: 144 for the default dome (16 apex
        // triangles plus 4 × 16 × 2 ring triangles).
        Assert.Equal(dome.TriangleCount, blank.Elements.Length);
        // The dome is stretched when formed: the blank is smaller than the part and the sheet thins.
        Assert.InRange(blank.FlatAreaMm2, 0.9 * dome.FinalArea(), dome.FinalArea() * 1.05);
        Assert.True(blank.MaxMajorStrain > 0.005 && blank.MaxThinning > 0);
    }

    [Fact]
    public void HardeningLaws_ParseAndFollowTheirFormulas()
    {
        HardeningLaw voce = HardeningLaw.TryParse("Voce", new List<double> { 200, 100, 10 }, out string error);
        Assert.Equal("", error);
        // With parameters 200, 100, 10 the law is checked as σ(ε) = 200 + 100·(1 − e^(−10ε)). It
        // gives 200 at ε = 0 and ≈ 263.2 at ε = 0.1, where its slope is 100·10·e^−1 ≈ 367.9.
        Assert.Equal(200, voce.Stress(0), 9);
        Assert.Equal(200 + 100 * (1 - Math.Exp(-1)), voce.Stress(0.1), 9);
        Assert.Equal(100 * 10 * Math.Exp(-1), voce.Slope(0.1), 9);
        // Voce needs warm-up, but the Swift law made from it does not, and that Swift law must
        // stay within 10 % of the Voce stress at ε = 0.2.
        Assert.True(HardeningLaw.NeedsWarmup(voce));
        HardeningLaw swift = HardeningLaw.WarmupSwift(voce);
        Assert.Equal(HardeningKind.Swift, swift.Kind);
        Assert.False(HardeningLaw.NeedsWarmup(swift));
        Assert.InRange(swift.Stress(0.2) / voce.Stress(0.2), 0.9, 1.1);

        // Normalize trims, lower-cases and drops the hyphen, so spelling variants of a law name
        // compare equal.
        Assert.Equal("hockettsherby", HardeningLaw.Normalize(" Hockett-Sherby "));
        // Voce takes three parameters, so two give null and a non-empty error text.
        Assert.Null(HardeningLaw.TryParse("Voce", new List<double> { 200, 100 }, out error));
        Assert.NotEqual("", error);
        // The list is read as strain–stress pairs: (0, 300) then (0.1, 250).
        Assert.Null(HardeningLaw.TryParse("Table", new List<double> { 0, 300, 0.1, 250 }, out error)); // σ̄ falls
        Assert.Null(HardeningLaw.TryParse("Ludwik", new List<double>(), out error));
    }

    [Fact]
    public void FormingLimitCurve_PutsStrainsInTheirZones()
    {
        var flc = new FormingLimitCurve(new[]
        {
            new FlcPoint { Minor = -0.2, Major = 0.5 }, new FlcPoint { Minor = 0, Major = 0.3 }, new FlcPoint { Minor = 0.2, Major = 0.42 },
        }, false, "test");
        // Evaluate takes the major strain first, then the minor. At minor −0.1 the limit is
        // interpolated between (−0.2, 0.5) and (0, 0.3), giving 0.4.
        Assert.Equal(0.4, flc.Evaluate(0, -0.1).LimitMajor, 9);
        // At minor 0 the limit is 0.3, so major 0.35 lies past it, while 0.25 lies just below it,
        // in the marginal band.
        Assert.Equal(FormingZone.Fail, flc.Evaluate(0.35, 0).Zone);
        Assert.Equal(FormingZone.Marginal, flc.Evaluate(0.25, 0).Zone);
        Assert.Equal(FormingZone.Safe, flc.Evaluate(0.1, 0.05).Zone);
        // A compressive minor strain larger in size than the major is zoned as wrinkling, and
        // strains of 0.01 and 0.005 count as too little stretch.
        Assert.Equal(FormingZone.Wrinkle, flc.Evaluate(0.05, -0.15).Zone);
        Assert.Equal(FormingZone.InsufficientStretch, flc.Evaluate(0.01, 0.005).Zone);
        // A curve built from null points yields Unknown for any strain.
        Assert.Equal(FormingZone.Unknown, new FormingLimitCurve(null, false, "").Evaluate(0.1, 0).Zone);

        Assert.True(KeelerBrazier.TryParse("Keeler-steel", out FlcEstimate estimate, out _));
        Assert.Equal(FlcEstimate.KeelerBrazierSteel, estimate);
        Assert.False(KeelerBrazier.TryParse("guess", out _, out _));
        FormingLimitCurve keeler = KeelerBrazier.TryBuild(1.0, 0.21, 1.5, out _);
        Assert.True(keeler.IsEstimate);
        // For thickness 1.0 and exponent 0.21 the expected plane-strain limit is the percentage
        // 23.3 + 14.13 taken as true strain: ln(1.3743) ≈ 0.318.
        Assert.Equal(Math.Log(1 + (23.3 + 14.13) / 100), keeler.LimitAt(0), 9);
        Assert.Null(KeelerBrazier.TryBuild(0, 0.2, 1, out _));
    }

    [Fact]
    public void MaterialLookup_ReportsWhatIsMissing()
    {
        var profile = new ManufacturingProfileDocument();
        profile.Materials.Add(new MaterialProfile { Id = "DC04", CanonicalName = "DC04 deep drawing" });
        profile.FormingProperties.Add(Steel());
        // Matching ignores case and treats the underscore like the space in the canonical name
        // "DC04 deep drawing".
        Assert.True(FormingMaterialLookup.Resolve(profile, "dc04 deep_drawing", 1.0).Ok);
        Assert.False(FormingMaterialLookup.Resolve(profile, "DC04", 2.0).Ok);     // no row at this gauge
        Assert.False(FormingMaterialLookup.Resolve(profile, "S235", 1.0).Ok);     // unknown material
        Assert.False(FormingMaterialLookup.Resolve(null, "DC04", 1.0).Ok);
        // An unknown material does not throw; the job returns warnings and an empty element array.
        BlankResult blank = BlankJob.RunWithProfile(ToolCoreMeshes.Dome(), profile, "S235", new BlankJobOptions { ThicknessMm = 1 });
        Assert.NotEmpty(blank.Warnings);
        Assert.Empty(blank.Elements);
    }

    [Fact]
    public void Cancellation_StopsTheSolverInsideItsScope()
    {
        using var source = new CancellationTokenSource();
        source.Cancel();
        using (BlankCancellation.Scope(source.Token))
        {
            // The token is already cancelled, so inside the scope both the direct check and a full
            // solve throw.
            Assert.ThrowsAny<OperationCanceledException>(BlankCancellation.ThrowIfRequested);
            Assert.ThrowsAny<OperationCanceledException>(() => BlankJob.Run(ToolCoreMeshes.Dome(), Steel(), new BlankJobOptions { ThicknessMm = 1 }));
        }
        // After the scope is disposed the same check must not throw, so the token does not reach
        // later code.
        BlankCancellation.ThrowIfRequested();
    }
}
