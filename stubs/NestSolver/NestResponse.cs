// Stand-in for the nesting core: the answer the solver program writes on its stdout (JSON).
namespace NestSolver
{
    public sealed class NestResponse
    {
        /// <summary>The layout passed the solver's own check: inside the sheets, no overlaps, no more copies than asked.</summary>
        public bool Valid { get; set; }
        /// <summary>Every copy of every part was placed.</summary>
        public bool Complete { get; set; }
        public int Sheets { get; set; }
        public double SheetEquivalents { get; set; }
        public double Utilization { get; set; }
        public double Seconds { get; set; }
        public List<PlacementResult> Placements { get; set; }
        public List<ValidationIssue> Issues { get; set; }
    }

    public sealed class PlacementResult
    {
        public int Sheet { get; set; }
        public string Part { get; set; }
        /// <summary>Placed point = (X, Y) + rotation by Angle (degrees, about the origin) of the part's ring point.</summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Angle { get; set; }
        public int? InHoleOf { get; set; }
    }

    public sealed class ValidationIssue
    {
        public string Kind { get; set; }
        public string Detail { get; set; }
    }
}
