// Stand-in for the nesting core: the request the client sends to the solver program (JSON on its stdin).
namespace NestSolver
{
    public sealed class NestRequest
    {
        public SheetRequest Sheet { get; set; } = new SheetRequest();
        public double Kerf { get; set; }
        public double Spacing { get; set; }
        public string Rotation { get; set; }
        public string Mode { get; set; }
        public bool HoleNesting { get; set; }
        public string RemnantAxis { get; set; }
        public string CacheDir { get; set; }
        public double? TimeBudget { get; set; }
        public List<PartRequest> Parts { get; set; } = new List<PartRequest>();
    }

    public sealed class SheetRequest
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public double Margin { get; set; }
    }

    public sealed class PartRequest
    {
        public string Id { get; set; }
        public int Quantity { get; set; }
        public Ring Outline { get; set; }
        public List<Ring> Holes { get; set; }
        public string Rotation { get; set; }
    }

    /// <summary>A closed polygon as its points [x, y] (mm), without the repeated first point.</summary>
    public sealed class Ring : List<double[]>
    {
        public Ring() { }
        public Ring(IEnumerable<double[]> points) : base(points) { }
    }
}
