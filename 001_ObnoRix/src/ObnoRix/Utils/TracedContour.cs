namespace ObnoRix.Utils;

using System;
using System.Collections.Generic;

/// <summary>One traced closed contour: its spline pieces + its corners.</summary>
public sealed class TracedContour
{
    /// <summary>One traced closed contour: its spline pieces + its corners.</summary>
    public List<TraceSpline> Pieces { get; } = new();

    /// <inheritdoc cref="TracedContour()" />
    public List<TraceVec> Corners { get; } = new();

    /// <inheritdoc cref="TracedContour()" />
    public IReadOnlyList<TraceVec> SamplePoints { get; internal set; } = Array.Empty<TraceVec>();

    /// <inheritdoc cref="TracedContour()" />
    public double Level { get; internal set; }

    /// <inheritdoc cref="TracedContour()" />
    public int LevelIndex { get; internal set; }

    /// <inheritdoc cref="TracedContour()" />
    public double Area { get; internal set; }

    /// <inheritdoc cref="TracedContour()" />
    public bool IsHole { get; internal set; }

    /// <inheritdoc cref="TracedContour()" />
    public double MaxErrorPx { get; internal set; }

    /// <inheritdoc cref="TracedContour()" />
    public bool WithinTolerance { get; internal set; }

    /// <inheritdoc cref="TracedContour()" />
    public int ControlPointCount { get; internal set; }

    /// <inheritdoc cref="TracedContour()" />
    public TimeSpan Elapsed { get; internal set; }
}
