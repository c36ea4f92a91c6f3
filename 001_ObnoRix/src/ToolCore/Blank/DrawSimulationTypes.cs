using System.Diagnostics;

namespace ToolCore.Blank;

/// <summary>Options for the cup-drawing (deep drawing) simulation.</summary>
internal sealed class DrawSimulationOptions
{
    /// <summary>Restraint force per unit perimeter length (N/mm) of the die-side contact.</summary>
    public double RestraintNPerMm;

    /// <summary>Stroke advance (mm) of the first punch stage.</summary>
    public double FirstStrokeMm;

    /// <summary>Largest stroke advance (mm) of any one stage.</summary>
    public double MaxStrokeStepMm = 0.5;

    /// <summary>The plastic strain increment no stage may cross.</summary>
    public double MaxPlasticIncrement = 0.04;

    /// <summary>
    /// Relative depth (level/Height) of the first contour at which the boundary is recorded.
    /// </summary>
    public double CaptureDepthFraction = 0.8;

    /// <summary>Freeze triangles that are fully supported by frozen ones.</summary>
    public bool HoldFrozenEdges = true;

    public int MaxNewtonIterations = 40;
    public int MaxHalvings = 14;

    /// <summary>
    /// End level of the rim, as a fraction of the part height below the rim.
    /// </summary>
    public double EndLevelFraction = DrawGeometry.DefaultEndLevelFraction;

    /// <summary>Safety cap on the number of envelope entries.</summary>
    public long MaxEnvelopeEntries = 60_000_000;

    /// <summary>Receives progress after each stroke stage.</summary>
    internal Action<double, int, int, double>? StageObserver;

    /// <summary>Watchdog: the whole integration aborts once this many seconds have elapsed (0 = none).</summary>
    public double MaxSeconds;

    /// <summary>Diagnostics sink.</summary>
    internal Action<string>? Log;

    /// <summary>Probe mode; false keeps the normal behaviour.</summary>
    internal bool Probe;
}

/// <summary>Outcome of a cup-drawing simulation.</summary>
internal sealed class DrawSimulationResult
{
    /// <summary>
    /// Set apart from Fatal: a run can end without success and still not have met a real forming
    /// limit.
    /// </summary>
    public bool Success;

    /// <summary>
    /// True when the run stopped at a real forming limit; false when the stop is a
    /// mesh/feasibility limitation or the full stroke completed.
    /// </summary>
    public bool Fatal;
    /// <summary>
    /// Starts empty rather than null, as do the arrays below, so an unfilled result needs no null
    /// checks.
    /// </summary>
    public string Message = "";

    /// <summary>Number of completed punch stages.</summary>
    public int Stages;

    /// <summary>
    /// Plain totals over the run, kept alongside Stages.
    /// </summary>
    public int NewtonIterations;
    public int StepHalvings;

    /// <summary>
    /// The largest |final level of a rim node − its EndLevel|, i.e. how close the flange came to
    /// the fully drawn state.
    /// </summary>
    public double MaxMissMm;

    /// <summary>The largest plastic-strain increment any accepted point attained.</summary>
    public double MaxPlasticIncrement;

    /// <summary>Wall-clock seconds the run took.</summary>
    public double ElapsedSeconds;

    /// <summary>Deformed nodes.</summary>
    public V3[] Final = Array.Empty<V3>();

    /// <summary>Whether each rim node reached its EndLevel.</summary>
    public bool[] Captured = Array.Empty<bool>();

    /// <summary>Per-node miss to EndLevel.</summary>
    public double[] RimMiss = Array.Empty<double>();

    /// <summary>Shell thickness at each node.</summary>
    public double[] Thickness = Array.Empty<double>();

    /// <summary>Equivalent plastic strain at each node.</summary>
    public double[] Alpha = Array.Empty<double>();

    /// <summary>
    /// Diagnostic lines, kept in the order they were added.
    /// </summary>
    public List<string> Trace = new();
}
