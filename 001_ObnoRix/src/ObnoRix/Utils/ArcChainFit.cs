/*
 * Carries the settings for fitting a chain of arcs, and optionally lines, and the record of that
 * fit. ArcChainResult gathers each fitted piece through Add, which keeps Segments, Arcs, Radii and
 * Deviations aligned index by index and counts arcs against lines.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ObnoRix.Utils;

public sealed class ArcChainOptions
{
    public ArcChainMode Mode = ArcChainMode.Optimal;
    public double Tolerance;
    public double MinRadius;
    public double MaxRadius;
    public double G1AngleDeg;
    public bool AllowLines = true;
    public bool SplitAtInflection = true;
    public int MaxArcs;
    public double DocTolerance = 0.001;
    public int SegmentBudget = 20000;
}

public sealed class ArcChainResult
{
    public Curve Chain;
    public double MaxDeviation;
    public double MaxTangentBreakDeg;
    public double UsedTolerance;
    public double UsedMinRadius;
    public double UsedMaxRadius;
    public double UsedG1AngleDeg;
    public ArcChainMode UsedMode;

    public List<Curve> Segments = new();
    public List<Arc> Arcs = new();
    public List<double> Radii = new();
    public List<double> Deviations = new();
    public List<Point3d> Stations = new();
    public List<string> Warnings = new();
    public double CurveLength;
    public int KinkCount;
    public int InflectionCount;
    public int ArcCount;
    public int LineCount;
    public int BelowMinRadiusCount;
    public int AboveMaxRadiusCount;
    public int OverToleranceSpans;
    public bool ToleranceRelaxed;
    public bool BudgetRelaxed;
    /// <summary>
    /// Starts at positive infinity, so a result that records no radius here keeps that value rather
    /// than zero.
    /// </summary>
    public double CurveMinRadius = double.PositiveInfinity;
    public string Report = string.Empty;

    internal readonly HashSet<int> KinkJoints = new();

    /// <summary>
    /// A radius above zero counts as an arc and zero or below counts as a line, so Add(seg, arc,
    /// 0.0, dev) raises LineCount while a radius of 2.5 raises ArcCount.
    /// </summary>
    internal void Add(Curve seg, Arc arc, double radius, double dev)
    {
        Segments.Add(seg);
        Arcs.Add(arc);
        Radii.Add(radius);
        Deviations.Add(dev);
        if (radius > 0.0)
            ArcCount++;
        else
            LineCount++;
    }
}
