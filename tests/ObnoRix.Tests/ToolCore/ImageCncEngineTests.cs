/*
 * Drives the image-to-CNC engine on bitmaps drawn in memory and checks its layout, manufacturing
 * audit, DXF export and raster preview. Disc() draws a black disc of diameter 50 centred on a
 * white 100 × 100 image. With a 100 × 100 mm panel, every expected hole position follows from the
 * centre (50, 50) and radius 25.
 */
using System.Drawing;
using ToolCore.ImageCnc;
using ToolCore.WindowsImageCnc;
using Xunit;

namespace ObnoRix.Tests.ToolCore;

public class ImageCncEngineTests
{
    private static GrayImage Disc()
    {
        using var bitmap = new Bitmap(100, 100);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.FillEllipse(Brushes.Black, 25, 25, 50, 50);
        }
        return BitmapGrayImageReader.Read(bitmap);
    }

    [Fact]
    public void Cells_OnADarkDisc_CutOnlyWhereDark_AndExport()
    {
        var options = new ImageCncOptions { PanelWidthMm = 100, PanelHeightMm = 100 };
        ImageCncResult result = ImageCncEngine.Generate(Disc(), options);
        Assert.NotEmpty(result.Primitives);
        foreach (CncPrimitive p in result.Primitives)
            Assert.True(Math.Sqrt((p.Center.X - 50) * (p.Center.X - 50) + (p.Center.Y - 50) * (p.Center.Y - 50)) < 25 + options.PitchXmm);
        // The holes must open more than 5 % of the panel.
        Assert.True(result.Statistics.OpenAreaRatio > 0.05);

        var manufacturing = new ImageCncManufacturingOptions();
        ImageCncManufacturingReport report = ImageCncManufacturingValidator.Analyze(result, manufacturing);
        Assert.True(report.CanExport);
        string dxf = ImageCncExport.ToDxfAudited(result, manufacturing, report);
        // Lines are compared exactly after splitting on '\n', so each CIRCLE entity must stand on
        // its own line, one per primitive.
        Assert.Equal(result.Primitives.Count, dxf.Split('\n').Count(line => line == "CIRCLE"));

        // Holes smaller than half a 20 mm sheet are flagged for laser cutting.
        var thick = ImageCncManufacturingValidator.Analyze(result, new ImageCncManufacturingOptions { MaterialThicknessMm = 20 });
        // With a 20 mm sheet the audit must raise an issue coded LASER_DETAIL.
        Assert.Contains(thick.Issues, i => i.Code == "LASER_DETAIL");

        using Bitmap preview = ImageCncRasterRenderer.Render(result, 200, 100, false);
        // The preview uses the requested 200 × 100 pixel size even though the panel is square.
        Assert.Equal(new Size(200, 100), preview.Size);
        Assert.Equal(255, preview.GetPixel(2, 2).R);               // panel corner stays uncut
    }

    // A spiral with a small pitch and a low entity limit still runs out to the panel's edges.
    [Fact]
    public void Spiral_WithSmallPitch_ReachesThePanelEdges()
    {
        using var bitmap = new Bitmap(100, 100);
        // An all-black image makes every cell dark, so holes are requested across the whole panel.
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.Black);
        var options = new ImageCncOptions
        {
            PanelWidthMm = 100, PanelHeightMm = 100, PitchXmm = 2, PitchYmm = 2,
            Layout = CncLayoutKind.Spiral, MaxEntityCount = 100
        };
        ImageCncResult result = ImageCncEngine.Generate(BitmapGrayImageReader.Read(bitmap), options);
        // At least one centre must lie more than 45 mm out, within 5 mm of the 50 mm half-width
        // edge, despite the limit of 100 entities.
        Assert.Contains(result.Primitives, p => Math.Sqrt((p.Center.X - 50) * (p.Center.X - 50) + (p.Center.Y - 50) * (p.Center.Y - 50)) > 45);
    }

    [Fact]
    public void Stripes_AndShapes_StayInsideTheMargin()
    {
        GrayImage disc = Disc();
        var options = new ImageCncOptions { PanelWidthMm = 100, PanelHeightMm = 100, Pattern = CncPatternKind.WaveVertical };
        ImageCncResult stripes = ImageCncEngine.Generate(disc, options);
        Assert.NotEmpty(stripes.Primitives);
        // The vertical wave pattern emits only polygons.
        Assert.All(stripes.Primitives, p => Assert.IsType<CncPolygon>(p));
        options.Pattern = CncPatternKind.Cells;
        // Every shape kind in the cell pattern must pass validation against the default edge
        // margin.
        foreach (CncShapeKind shape in Enum.GetValues<CncShapeKind>())
        {
            options.Shape = shape;
            ImageCncResult result = ImageCncEngine.Generate(disc, options);
            Assert.Empty(ImageCncValidator.Validate(result.Primitives, 100, 100, options.EdgeMarginMm));
        }
        // A circle centred 1 mm from the left edge sits inside a 2 mm margin and must give exactly
        // one issue.
        var outside = new List<CncPrimitive> { new CncCircle(new Point2d(1, 50), 2, 1) };
        Assert.Single(ImageCncValidator.Validate(outside, 100, 100, 2));
        // An open ratio above 1 is out of range, so Validate throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ImageCncOptions { MaximumOpenRatio = 1.2 }.Validate());
    }
}
