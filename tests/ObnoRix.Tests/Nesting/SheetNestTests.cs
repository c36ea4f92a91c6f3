using System.Net;
using System.Text;
using ObnoRix.GH.Nesting;
using ObnoRix.Utils.Nesting;
using Rhino.Geometry;
using Xunit;

namespace ObnoRix.Tests.NestingTests;

public class SheetNestTests
{
    // The nesting core stand-in is built beside the tests; the plug-in finds it the way a user points it: OBNORIX_NESTSOLVER_EXE.
    private static string Solver()
    {
        Environment.SetEnvironmentVariable("OBNORIX_NESTSOLVER_EXE",
            Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "NestSolver.Solver.exe" : "NestSolver.Solver"));
        return NestSolverBundle.Locate(null, false, null, default, out _);
    }

    private static Curve Outline(params double[] xy)
    {
        var points = new List<Point3d>();
        for (int i = 0; i < xy.Length; i += 2) points.Add(new Point3d(xy[i], xy[i + 1], 0));
        points.Add(points[0]);
        return new PolylineCurve(points);
    }

    private static SheetNestPart Rectangle(string id, double w, double h, int quantity, string rotation = null)
        => new SheetNestPart { Id = id, Quantity = quantity, Outer = Outline(0, 0, w, 0, w, h, 0, h), Rotation = rotation };

    private static SheetNestRequest Request(params SheetNestPart[] parts)
        => new SheetNestRequest { Parts = parts.ToList(), SheetWidth = 1000, SheetHeight = 400, Margin = 10, Kerf = 0.2, Spacing = 2, Rotation = "90" };

    /// <summary>A licence server of the test's own: answers every nest quote with the given JSON and notes the paths asked.</summary>
    private sealed class WalletServer : HttpMessageHandler
    {
        private readonly string _quote;
        public readonly List<string> Paths = new();
        public WalletServer(string quote) { _quote = quote; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_quote, Encoding.UTF8, "application/json") });
        }
    }

    // Five 480 × 300 plates on 1000 × 400 sheets: two fit side by side, so three sheets, none overlapping.
    [Fact]
    public void SheetNestJobPutsTwoRectanglesOnEachSheet()
    {
        var wallet = new WalletServer("{\"free\":true,\"enough\":true}");
        var gate = new NestWalletGate(new Uri("http://127.0.0.1:9/"), "YOUR_APP_ID", "XTP-TEST", wallet);

        var r = SheetNestComponent.RunWithWallet(Request(Rectangle("A", 480, 300, 5)), Solver(), gate, default, null, null, out _);

        Assert.True(r.Ok, r.Error);
        Assert.True(r.Complete);
        Assert.Equal(3, r.SheetCount);
        Assert.Equal(new[] { 2, 2, 1 }, r.Placements.GroupBy(p => p.Sheet).Select(g => g.Count()));
        var boxes = r.Placements.Select(p => { var c = Rectangle("A", 480, 300, 1).Outer.DuplicateCurve(); c.Transform(p.Xform); return c.GetBoundingBox(true); }).ToList();
        for (int i = 0; i < boxes.Count; i++)
        {
            var frame = r.Sheets[r.Placements[i].Sheet].BoundingBox;
            Assert.True(boxes[i].Min.X >= frame.Min.X + 10 && boxes[i].Max.X <= frame.Max.X - 10 && boxes[i].Min.Y >= frame.Min.Y + 10 && boxes[i].Max.Y <= frame.Max.Y - 10);
            for (int j = i + 1; j < boxes.Count; j++)
                Assert.True(boxes[i].Max.X + 2 <= boxes[j].Min.X || boxes[j].Max.X + 2 <= boxes[i].Min.X || boxes[i].Max.Y + 2 <= boxes[j].Min.Y || boxes[j].Max.Y + 2 <= boxes[i].Min.Y);
        }
        Assert.Equal(new[] { "/api/nest/quote" }, wallet.Paths);   // a free run is not charged
    }

    // An unpaid quote (the licence server stand-in's answer) refuses the run: the core is never started.
    [Fact]
    public void UnpaidQuoteStopsTheNestBeforeTheCoreStarts()
    {
        var wallet = new WalletServer("{\"free\":false,\"enough\":false,\"cost\":20000,\"balance\":5000,\"shortfall\":15000}");
        var gate = new NestWalletGate(new Uri("http://127.0.0.1:9/"), "YOUR_APP_ID", "XTP-TEST", wallet);
        var status = new List<string>();

        var r = SheetNestComponent.RunWithWallet(Request(Rectangle("A", 480, 300, 5)), "/no/such/nestsolver", gate, default, status.Add, null, out _);

        Assert.False(r.Ok);
        Assert.StartsWith("KHÔNG XẾP: Lượt xếp này tốn", r.Report);
        Assert.Empty(r.Placements);
        Assert.DoesNotContain(status, s => s.StartsWith("Đang xếp"));
        Assert.Equal(new[] { "/api/nest/quote" }, wallet.Paths);
    }

    // A 300 × 600 plate fits the 380 mm usable height only turned 90°; its own "none" overrides the job's "90".
    [Fact]
    public void PartRotationDecidesWhetherATallPartFits()
    {
        var turned = SheetNestEngine.Run(Request(Rectangle("T", 300, 600, 1)), Solver());
        Assert.True(turned.Ok, turned.Error);
        Assert.Equal(90, Assert.Single(turned.Placements).AngleDeg);

        var locked = SheetNestEngine.Run(Request(Rectangle("T", 300, 600, 1, "none")), Solver());
        Assert.False(locked.Ok);
        Assert.Contains("(part_too_large)", locked.Error);
    }

    // A blank part rotation falls back to the job's "90": the tall plate goes turned onto a 1000 × 400 remnant, not past it.
    [Fact]
    public void BlankPartRotationTakesTheJobRotation()
    {
        var q = Request(Rectangle("T", 300, 600, 1, " "));
        q.Remnants.Add(new SheetStock(1000, 400, 1, "R1"));

        var r = SheetNestEngine.Run(q, Solver());

        Assert.True(r.Ok, r.Error);
        Assert.True(Assert.Single(r.SheetList).Remnant);
        Assert.Equal(90, Assert.Single(r.Placements).AngleDeg);
    }

    // The core's refusals and a missing program end the run with the error kind in the message.
    [Theory]
    [InlineData(250.0, false, "Không chi tiết nào lọt khổ tấm: Lõi xếp phôi dừng (bad_sheet)")]
    [InlineData(10.0, true, "Không chạy được lõi '/no/such/nestsolver'")]
    public void CoreErrorsEndTheRun(double margin, bool missing, string expected)
    {
        var q = Request(Rectangle("A", 100, 100, 1));
        q.Margin = margin;

        var r = SheetNestEngine.Run(q, missing ? "/no/such/nestsolver" : Solver());

        Assert.StartsWith(expected, r.Error);
        Assert.Empty(r.Placements);
    }

    // A self-crossing outline comes back as a validation issue and stays unplaced; the rest is nested with the core's figures.
    [Fact]
    public void InvalidPartComesBackAsIssueAndUnplaced()
    {
        var bowTie = new SheetNestPart { Id = "X", Outer = Outline(0, 0, 200, 200, 200, 0, 0, 100) };

        var r = SheetNestEngine.Run(Request(Rectangle("A", 480, 300, 1), bowTie), Solver());

        Assert.True(r.Ok, r.Error);
        Assert.False(r.Complete);
        Assert.Equal(1, r.SheetCount);
        Assert.Contains(r.Issues, i => i.StartsWith("self_intersection: part 1:"));
        Assert.Equal(new[] { "X: thiếu 1 bản" }, r.Unplaced);
        Assert.Equal(480 * 300 / (1000.0 * 400), r.Utilization, 9);
    }
}
