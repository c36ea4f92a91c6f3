namespace ObnoRix.Utils;

using System;
using System.Collections.Generic;

/// <summary>Solver output for integrations / inspection. Pure value: holds no Rhino types.</summary>
public sealed class ImageTraceResult
{
    /// <summary>Solver output for integrations / inspection. Pure value: holds no Rhino types.</summary>
    internal ImageTraceResult(int width, int height)
    { Width = width; Height = height; }

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public int Width { get; }

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public int Height { get; }

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public List<double> Levels { get; } = new();

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public List<TracedShape> Shapes { get; } = new();

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public int ContourCount { get; internal set; }

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public int ControlPointCount { get; internal set; }

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public int CornerCount { get; internal set; }

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public int RemovedSpecks { get; internal set; }

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public int OutOfTolerance { get; internal set; }

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public double MaxErrorPx { get; internal set; }

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public List<string> Warnings { get; } = new();

    /// <inheritdoc cref="ImageTraceResult(int, int)" />
    public TimeSpan Elapsed { get; internal set; }
}
