/*
 * Runs the image components through the test host on PNG files written to the temp folder and
 * reads their outputs by index. Each test first solves with Host.Solve and expects errors. It then
 * solves the same inputs with Host.SolveBehindLicence, expects none, and reads results with
 * Out(n). The disc's known centre and radius decide where holes, curves and dark pixels must land.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Grasshopper.Kernel.Types;
using ObnoRix.GH;
using ObnoRix.GHComponent;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.ToolCoreComponents;

/// <summary>The image jobs run from their components on a file path: a black disc (Ø50, centre 50,50) on a white 100×100 image.</summary>
public class ImageComponentTests
{
    private static string DiscFile()
    {
        // A new GUID in each name keeps tests from sharing or overwriting one file.
        string path = Path.Combine(Path.GetTempPath(), $"obnorix-disc-{Guid.NewGuid():N}.png");
        using var bitmap = new Bitmap(100, 100);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.FillEllipse(Brushes.Black, 25, 25, 50, 50);
        }
        bitmap.Save(path, ImageFormat.Png);
        return path;
    }

    private static double FromCentre(Point3d p) => Math.Sqrt((p.X - 50) * (p.X - 50) + (p.Y - 50) * (p.Y - 50));

    [Fact]
    public void ImageToCnc_CutsOnlyInTheDisc_AndEmitsTheAuditedDxf()
    {
        // The component takes 45 positional inputs. Only the path, panel width and height, and the
        // DXF switch at index 44 are set; the rest stay null.
        var inputs = new object[45];
        inputs[0] = DiscFile();
        inputs[1] = 100.0;
        inputs[2] = 100.0;
        inputs[44] = true;   // Emit DXF
        Assert.NotEmpty(Host.Solve<ImageToCnc>(inputs).Errors());

        var c = Host.SolveBehindLicence<ImageToCnc>(inputs);
        Assert.Empty(c.Errors());
        var centers = c.Out(2).Select(g => ((GH_Point)g).Value).ToList();
        Assert.NotEmpty(centers);
        // Centres must lie within 5 mm past the disc's 25 mm radius.
        Assert.All(centers, p => Assert.True(FromCentre(p) < 25 + 5));
        // Outputs 1 and 3 must hold one item for each centre in output 2.
        Assert.Equal(centers.Count, c.Out(1).Count);
        Assert.Equal(centers.Count, c.Out(3).Count);
        // Output 5 is a summary text whose first field is the entity count.
        Assert.StartsWith($"Entities={centers.Count};", c.Out(5).Single().ToString());
        Assert.True(((GH_Boolean)c.Out(9).Single()).Value);
        string dxf = c.Out(10).Single().ToString();
        // Lines are trimmed before matching, so line endings do not change the CIRCLE count.
        Assert.Equal(centers.Count, dxf.Split('\n').Count(line => line.Trim() == "CIRCLE"));
    }

    [Fact]
    public void ImageToCurves_TracesTheDiscAsOneRoundCurve()
    {
        var inputs = new object[] { DiscFile(), 100.0 };
        Assert.NotEmpty(Host.Solve<ImageToCurves>(inputs).Errors());

        var c = Host.SolveBehindLicence<ImageToCurves>(inputs);
        Assert.Empty(c.Errors());
        Curve curve = ((GH_Curve)Assert.Single(c.Out(0))).Value;
        Assert.True(curve.IsClosed);
        // Sixteen points at evenly spaced normalized parameters must all lie 24 to 26 from the
        // disc centre, so the traced curve is round with a radius close to 25.
        for (int i = 0; i < 16; i++)
            Assert.InRange(FromCentre(curve.PointAt(curve.Domain.ParameterAt(i / 16.0))), 24, 26);
        Assert.Single(c.Out(3));                                     // one deviation per curve
        Assert.InRange(((GH_Number)Assert.Single(c.Out(4))).Value, 0.05, 0.95);   // the chosen level lies between ink and paper
        Assert.Contains("100×100", c.Out(5).Single().ToString());

        // A threshold on the 0..255 scale is refused.
        var wrong = Host.SolveBehindLicence<ImageToCurves>(DiscFile(), 100.0, null, 128.0);
        Assert.NotEmpty(wrong.Errors());
    }

    [Fact]
    public void ImageDots_PutsHolesOnlyWhereDark()
    {
        // Inputs are the path, a 100 × 100 panel, 5 × 5 spacing, false, and the size spec "0~4",
        // whose upper value must show up as a hole diameter.
        var inputs = new object[] { DiscFile(), 100.0, 100.0, 5.0, 5.0, false, "0~4" };
        Assert.NotEmpty(Host.Solve<ImageDots>(inputs).Errors());

        var c = Host.SolveBehindLicence<ImageDots>(inputs);
        Assert.Empty(c.Errors());
        var circles = c.Out(1).Select(g => ((GH_Circle)g).Value).ToList();
        // π·25²/5² ≈ 78.5 cells fall inside the disc, so 50 to 100 circles are accepted.
        Assert.InRange(circles.Count, 50, 100);                      // ~π·25²/5² cells in the disc
        Assert.All(circles, circle => Assert.True(FromCentre(circle.Center) < 25 + 2.5));
        Assert.Contains(circles, circle => Math.Abs(2 * circle.Radius - 4) < 1e-9);
        // Output 2 is text with one non-empty line per circle plus one more.
        Assert.Equal(circles.Count + 1, c.Out(2).Single().ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);

        // A malformed size spec stops the job.
        Assert.NotEmpty(Host.SolveBehindLicence<ImageDots>(DiscFile(), 100.0, 100.0, 5.0, 5.0, false, "4~").Errors());
    }

    [Fact]
    public void XImageViewer_LoadsTheFile_AndReportsItsSize()
    {
        string path = DiscFile();
        Assert.NotEmpty(Host.Solve<XImageViewer>(path).Errors());

        var c = Host.SolveBehindLicence<XImageViewer>(path);
        Assert.Empty(c.Errors());
        var bitmap = (Bitmap)c.Out(0).Single().ScriptVariable();
        Assert.Equal(new Size(100, 100), bitmap.Size);
        // The centre pixel must be dark (red below 50) and the corner near white (red above 200).
        Assert.True(bitmap.GetPixel(50, 50).R < 50 && bitmap.GetPixel(2, 2).R > 200);
        Assert.StartsWith("100×100, PixelFormat=", c.Out(1).Single().ToString());
        Assert.Equal(new Size(100, 100), c.CurrentThumbnail().Size);   // small images are not enlarged

        // A path that does not exist must produce an error.
        Assert.NotEmpty(Host.SolveBehindLicence<XImageViewer>(path + ".missing").Errors());
    }
}
