namespace ObnoRix.Utils;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>Knobs for <see cref="ImageTraceEngine"/>.</summary>
public sealed class ImageTraceOptions
{
    /// <summary>Inverts the source field.</summary>
    public bool Invert { get; set; }

    /// <summary>Explicit threshold levels.</summary>
    public IReadOnlyList<double> Thresholds { get; set; } = Array.Empty<double>();

    /// <summary>Number of levels.</summary>
    public int Levels { get; set; } = 1;

    /// <summary>Smoothing amount (px).</summary>
    public double SmoothPx { get; set; } = 1.0;

    /// <summary>Max allowed fit deviation (image px).</summary>
    public double TolerancePx { get; set; } = 0.4;

    /// <summary>Corner angle threshold (degrees).</summary>
    public double CornerAngleDeg { get; set; } = -1.0;

    /// <summary>Minimum region area (image px²).</summary>
    public double MinAreaPx { get; set; } = 6.0;

    /// <summary>Cooperative cancellation.</summary>
    public CancellationToken Cancel { get; set; } = CancellationToken.None;

    /// <summary>Toggles the optimize pass.</summary>
    public bool Optimize { get; set; } = true;
}
