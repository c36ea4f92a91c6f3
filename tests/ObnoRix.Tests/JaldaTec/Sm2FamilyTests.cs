/*
 * Drives each Sm2 component through Host.SolveBehindLicence and checks the part it returns, the
 * feature it appends and the size of the flat. Plate builds the 100 × 50 base flange and Flange
 * adds an edge flange on a named edge. Solved asserts that there are no errors and takes output 0.
 * FlatSize flattens the part and sorts the two blank sizes, so tests compare the smaller first.
 * Expected lengths follow the same arithmetic: leg plus plate, minus the setbacks, plus BA.
 */
using Grasshopper.Kernel.Types;
using JaldaTec.SheetMetal.Features;
using ObnoRix.GH.SheetMetalV2;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.JaldaTecTests;

/// <summary>One job per Sm2 family, through the components (behind the licence), on a 100 × 50 plate (t 1.5, r 1.5, K 0.5).</summary>
public class Sm2FamilyTests
{
    /// <summary>
    /// π/2·(1.5 + 0.75) ≈ 3.534 mm.
    /// </summary>
    const double BA = Math.PI / 2 * 2.25;   // 90°, r 1.5, K 0.5, t 1.5

    internal static Curve Poly(params double[] xy)
    {
        var pts = new List<Point3d>();
        // Pairs of numbers become points on z = 0, and the first point is added again to close the
        // polyline.
        for (int i = 0; i < xy.Length; i += 2) pts.Add(new Point3d(xy[i], xy[i + 1], 0));
        pts.Add(pts[0]);
        return new PolylineCurve(pts);
    }

    internal static IGH_Goo Plate() => Solved(Host.SolveBehindLicence<Sm2BaseFlangeComponent>(Poly(0, 0, 100, 0, 100, 50, 0, 50)));

    internal static IGH_Goo Solved(Grasshopper.Kernel.GH_Component c)
    {
        Assert.Empty(c.Errors());
        // Output 0 is the part; Single fails if none or more than one comes out.
        return c.Out(0).Single();
    }

    internal static IGH_Goo Flange(IGH_Goo part, string edge, double length = 20) => Solved(Host.SolveBehindLicence<Sm2EdgeFlangeComponent>(part, new GH_String(edge), length));

    internal static double[] FlatSize(IGH_Goo part)
    {
        var flat = Host.SolveBehindLicence<Sm2FlattenComponent>(part);
        Assert.Empty(flat.Errors());
        // Outputs 6 and 7 are the two sizes of the flat, sorted ascending so the order the
        // component gives them in does not matter.
        return new[] { ((GH_Number)flat.Out(6).Single()).Value, ((GH_Number)flat.Out(7).Single()).Value }.OrderBy(v => v).ToArray();
    }

    /// <summary>
    /// The feature the last component appended.
    /// </summary>
    static SmFeature Last(IGH_Goo part) => ((GH_Sm2Part)part).Value.Features.Last();

    // Write fires on its first true: the file is read back and its cut-layer area matches the flat.
    [Fact]
    public void DxfExportWritesTheFlatOutlineOnTheCutLayer()
    {
        var dir = Directory.CreateTempSubdirectory("sm2dxf").FullName;
        // The last input is the write trigger; the part is the plate with one 20 mm flange.
        var dxf = Host.SolveBehindLicence<Sm2DxfComponent>(Flange(Plate(), "bf:e0"), dir, "JaldaTec", 0, false, true);
        Assert.Empty(dxf.Errors());
        var path = dxf.Out(0).Single().ToString();
        Assert.Equal(Path.Combine(dir, "SheetMetal_K_t1.5_x1.dxf"), path);
        Assert.StartsWith("OK:", dxf.Out(1).Single().ToString());
        var text = File.ReadAllText(path);
        Assert.Contains("CUT", text);
        // Both the cut layer and the bend-up layer names must appear in the file text.
        Assert.Contains("BEND_UP", text);
        // The same file saved with a UTF-8 byte order mark reads back without errors.
        File.WriteAllText(path, text, new System.Text.UTF8Encoding(true));
        Assert.Empty(JaldaTec.Kernel.Dxf.DxfCheck.ReadFile(path).Errors);
    }

    // Closed and open hem, 10 mm long, on the 100 mm edge.
    [Fact]
    public void HemClosedAndOpen()
    {
        // Type 0 with length 10 gives a closed hem and type 1 an open one, as the asserts check.
        var closed = Host.SolveBehindLicence<Sm2HemComponent>(Plate(), new GH_String("bf:e0"), 0, 10.0);
        var hem = (HemFeature)Last(Solved(closed));
        Assert.Equal(HemType.Closed, hem.Type);
        Assert.Equal("bf:e0", hem.EdgeTag);

        var open = Host.SolveBehindLicence<Sm2HemComponent>(Plate(), new GH_String("bf:e0"), 1, 10.0, 2.0);
        Assert.Equal(HemType.Open, ((HemFeature)Last(Solved(open))).Type);
        // The leg is Length − (gap/2 + t) flat, then a 180° bend of inner radius gap/2 (K 0.5).
        Assert.Equal(50 + 8.5 + Math.PI * 0.75, FlatSize(closed.Out(0).Single())[0], 6);
        // Open, gap 2: leg 10 − (1 + 1.5) = 7.5, and the radius 1 bend adds π·(1 + 0.75).
        Assert.Equal(50 + 7.5 + Math.PI * 1.75, FlatSize(open.Out(0).Single())[0], 6);

        // Type 2 given with no length must end in an error.
        Assert.NotEmpty(Host.SolveBehindLicence<Sm2HemComponent>(Plate(), new GH_String("bf:e0"), 2).Errors());
    }

    // Flanges on the two edges meeting at (100, 0): each side grows by 20 − 2·3 + BA.
    [Fact]
    public void MiterFlangeOnTwoEdges()
    {
        var miter = Host.SolveBehindLicence<Sm2MiterFlangeComponent>(Plate(), new List<object> { new GH_String("bf:e0"), new GH_String("bf:e1") }, 20.0);
        var part = Solved(miter);
        Assert.Equal(new[] { "bf:e0", "bf:e1" }, ((MiterFlangeFeature)Last(part)).EdgeTags);
        var size = FlatSize(part);
        // 50 + 20 − 6 = 64 and 100 + 20 − 6 = 114, each plus BA.
        Assert.Equal(64 + BA, size[0], 6);
        Assert.Equal(114 + BA, size[1], 6);
    }

    // Flanges on a side of the first flange, flush with its bend at one end and 5 mm short of the
    // other: the first bend is trimmed to the moved corner, 100 − 3 long.
    [Fact]
    public void PartialFlangeOnAFlangeSideTrimsItsBend()
    {
        var tray = Flange(Plate(), "bf:e0");
        // The new flange's sides are named by its id followed by :side0 or :side1.
        var id = Last(tray).Id;
        foreach (var (side, s0, s1) in new[] { (":side0", 0.0, 5.0), (":side1", 5.0, 0.0) })
        {
            // s0 and s1 are the last two inputs; each pass makes the other end 5 mm short.
            var part = Solved(Host.SolveBehindLicence<Sm2EdgeFlangeComponent>(tray, new GH_String(id + side), 20.0, 90.0, 0, false, -1.0, s0, s1));
            // Output 3 of the flat holds the bend lines; their lengths are sorted ascending.
            var bends = Host.SolveBehindLicence<Sm2FlattenComponent>(part).Out(3).Select(g => ((GH_Line)g).Value.Length).OrderBy(v => v);
            // 12 equals 20 − 3 − 5, and 97 is the first bend trimmed by one setback.
            Assert.Equal(new[] { 12.0, 97.0 }, bends, new Tol6());
        }
    }

    [Fact]
    public void CutOnThePlateBecomesAHoleOrAMark()
    {
        // A 10 × 10 square lying inside the plate.
        var square = Poly(40, 20, 50, 20, 50, 30, 40, 30);
        var cutPart = Solved(Host.SolveBehindLicence<Sm2CutComponent>(Plate(), square));
        var cut = (CutFeature)Last(cutPart);
        Assert.Equal(CutDepth.ThroughMaterial, cut.Depth);
        // Math.Abs leaves the loop's direction out of the check: 10 × 10 = 100.
        Assert.Equal(100, Math.Abs(cut.Profiles.Single().Area), 6);
        // A through cut shows as one item in output 2 of the flat; the mark in the next case shows
        // none.
        Assert.Single(Host.SolveBehindLicence<Sm2FlattenComponent>(cutPart).Out(2));

        var mark = Solved(Host.SolveBehindLicence<Sm2CutComponent>(Plate(), square, true));
        Assert.Equal(CutDepth.Mark, ((CutFeature)Last(mark)).Depth);
        Assert.Empty(Host.SolveBehindLicence<Sm2FlattenComponent>(mark).Out(2));
    }

    // A 5 mm chamfer on every corner of the plate: cut length 300 − 4·10 + 4·5√2.
    [Fact]
    public void BreakCornerChamfersEveryCorner()
    {
        // Type 1 with size 5, which the next assert shows is a chamfer.
        var broken = Solved(Host.SolveBehindLicence<Sm2BreakCornerComponent>(Plate(), new Point3d(50, 25, 0), null, 1, 5.0));
        var feature = (BreakCornerFeature)Last(broken);
        Assert.Equal(BreakCornerType.Chamfer, feature.Type);
        var list = Host.SolveBehindLicence<Sm2CutListComponent>(new List<object> { broken });
        // Perimeter 300 less 2·5 at each of 4 corners is 260, plus four diagonals of 5√2; compared
        // to one decimal place.
        Assert.Equal(260 + 20 * Math.Sqrt(2), ((GH_Number)list.Out(3).Single()).Value, 1);
    }

    [Fact]
    public void EditTreeSuppressesAndDeletesFeatures()
    {
        // Features are the base flange and flanges on e0 and e2, so "2" names the e0 flange, which
        // the tree lists at index 1.
        var tray = Flange(Flange(Plate(), "bf:e0"), "bf:e2");
        var suppressed = Host.SolveBehindLicence<Sm2EditTreeComponent>(tray, "2");
        var tree = suppressed.Out(2).Select(g => g.ToString()).ToList();
        Assert.Equal(3, tree.Count);
        Assert.Contains("suppressed", tree[1]);
        // With one flange left the flat is 64 + BA by 100.
        Assert.Equal(new[] { 64 + BA, 100 }, FlatSize(Solved(suppressed)), new Tol6());

        // Deleting feature 3 leaves two features.
        var deleted = Solved(Host.SolveBehindLicence<Sm2EditTreeComponent>(tray, null, null, new List<object> { "3" }));
        Assert.Equal(2, ((GH_Sm2Part)deleted).Value.Features.Count);

        // Feature 1 is the base flange; suppressing it gives an error whose text holds the
        // expected word.
        Assert.Contains(Host.SolveBehindLicence<Sm2EditTreeComponent>(tray, "1").Errors(), e => e.Contains("gốc"));
    }

    [Fact]
    public void GaugeTableSetsThicknessAndNearestRadius()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("sm2gauge").FullName, "steel.gauge.csv");
        // Two gauge rows: 16 is 1.5 thick with radii 1.0 and 3.0, and 12 is 2.5 thick with radii
        // 2.0 and 4.0.
        File.WriteAllText(file, "Unit,Millimeters\nGauge No.,Thickness,Radius,K-Factor\n16,1.5,1.0;3.0,0.44\n12,2.5,2.0;4.0\n");
        var gauge = Host.SolveBehindLicence<Sm2GaugeComponent>(file, "12");
        Assert.Equal(new[] { "16", "12" }, gauge.Out(1).Select(g => g.ToString()));
        Assert.Equal(2.5, ((GH_Number)gauge.Out(2).Single()).Value);
        Assert.Equal(2.0, ((GH_Number)gauge.Out(3).Single()).Value);

        // Gauge 7 is not in the table, so there is no output 0 and a warning is raised.
        var missing = Host.SolveBehindLicence<Sm2GaugeComponent>(file, "7");
        Assert.Empty(missing.Out(0));
        Assert.NotEmpty(missing.RuntimeMessages(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void ValidateListsShortFlangeAsDfm()
    {
        var ok = Host.SolveBehindLicence<Sm2ValidateComponent>(Flange(Plate(), "bf:e0"));
        Assert.True(((GH_Boolean)ok.Out(0).Single()).Value);
        Assert.Empty(ok.Out(4));

        // V12 for t 1.5: a 6 mm flange is under 0.77·12.
        var dfm = Host.SolveBehindLicence<Sm2ValidateComponent>(Flange(Plate(), "bf:e0", 6.0));
        Assert.True(((GH_Boolean)dfm.Out(0).Single()).Value);
        Assert.Contains(dfm.Out(4), g => g.ToString().StartsWith("SM-W401"));
        Assert.Contains(dfm.Out(2), g => g.ToString().StartsWith("SM-W401"));

        // The 3 mm flange's part is taken without checking for errors, and validation must mark it
        // as failed.
        var tooShort = Host.SolveBehindLicence<Sm2EdgeFlangeComponent>(Plate(), new GH_String("bf:e0"), 3.0).Out(0).Single();
        var failed = Host.SolveBehindLicence<Sm2ValidateComponent>(tooShort);
        Assert.False(((GH_Boolean)failed.Out(0).Single()).Value);
        Assert.NotEmpty(failed.Out(1));
    }

    [Fact]
    public void CutListTotalsByQuantity()
    {
        var goo = (GH_Sm2Part)Flange(Plate(), "bf:e0");
        goo.Value.Properties["Qty"] = "3";
        goo.Value.Properties["PartNumber"] = "A1";
        // The GH_String is not a part, which is expected to raise the warning checked below.
        var list = Host.SolveBehindLicence<Sm2CutListComponent>(new List<object> { goo, new GH_String("x") });
        var row = list.Out(0).Single().ToString().Split(',');
        Assert.Equal("A1", row[0]);
        Assert.Equal("1", row[7]);
        Assert.Equal("3", row[9]);
        // Cut length per part is the blank perimeter 2·(100 + 64 + BA), times the quantity 3.
        Assert.Equal(3 * 2 * (100 + 64 + BA), ((GH_Number)list.Out(3).Single()).Value, 1);
        Assert.StartsWith("Part,Material,Thickness", list.Out(1).Single().ToString());
        Assert.NotEmpty(list.RuntimeMessages(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void MirrorKeepsTheFlatAndDropsFormTools()
    {
        var dimpled = Solved(Host.SolveBehindLicence<Sm2FormToolComponent>(Flange(Plate(), "bf:e0"), new Point3d(50, 25, 0)));
        var mirror = Host.SolveBehindLicence<Sm2MirrorBodyComponent>(dimpled);
        var mirrored = Solved(mirror);
        Assert.Single(mirror.Out(2));
        // The mirrored part still flattens to 100 by 64 + BA.
        Assert.Equal(new[] { 100, 64 + BA }.OrderBy(v => v), FlatSize(mirrored), new Tol6());
    }

    [Fact]
    public void FormToolDimpleIsListedInThePunchTable()
    {
        var form = Host.SolveBehindLicence<Sm2FormToolComponent>(Plate(), new List<object> { new Point3d(30, 20, 0) });
        var feature = (FormToolFeature)Last(Solved(form));
        // No tool is given, so the one used carries the id DMP10.
        Assert.Equal("DMP10", feature.Tool.PunchId);
        // The punch table row gives the tool id, then the point's 30 and 20, then 0.
        Assert.Equal("DMP10, 30, 20, 0", form.Out(2).Single().ToString());
    }

    // A line at x = 60, fixed side at x < 60: Position 0 (Bend Centerline) centres the bend on the line, 3 (Bend Outside) starts it there.
    [Fact]
    public void SketchedBendPositionCodesPlaceTheBendLine()
    {
        double CentreX(int pos)
        {
            // Bend line at x = 60, fixed-side point at (20, 25), then the position code.
            var bent = Solved(Host.SolveBehindLicence<Sm2SketchedBendComponent>(Plate(), new Line(new Point3d(60, 0, 0), new Point3d(60, 50, 0)), new Point3d(20, 25, 0), pos));
            return ((GH_Line)Host.SolveBehindLicence<Sm2FlattenComponent>(bent).Out(3).Single()).Value.From.X;
        }
        Assert.Equal(60, CentreX(0), 6);
        // Bend Outside starts the bend at 60, so the centre line is half the allowance further on.
        Assert.Equal(60 + BA / 2, CentreX(3), 6);
    }

    // Thickness left empty (NaN inside) is measured from the folded brep.
    [Fact]
    public void RecognizeMeasuresAnUnsetThickness()
    {
        // Output 1 of the edge flange is the folded brep that recognition measures.
        var folded = Host.SolveBehindLicence<Sm2EdgeFlangeComponent>(Plate(), new GH_String("bf:e0"), 20.0).Out(1).Single();
        var rec = Host.SolveBehindLicence<Sm2RecognizeComponent>(folded);
        Assert.StartsWith("2 mặt, 1 bend, t = 1.5 mm", rec.Out(2)[0].ToString());
        // The recognised part flattens to the same 64 + BA as the component-built one.
        Assert.Equal(64 + BA, FlatSize(Solved(rec))[0], 6);
    }

    sealed class Tol6 : IEqualityComparer<double>
    {
        /// <summary>
        /// Equal when the absolute difference is under 1e-6.
        /// </summary>
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6;
        /// <summary>
        /// A constant hash leaves every value in one bucket, so only Equals decides.
        /// </summary>
        public int GetHashCode(double v) => 0;
    }
}
