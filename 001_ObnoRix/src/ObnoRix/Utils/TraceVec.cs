namespace ObnoRix.Utils;

using System;

/// <summary>Immutable 2D vector in image-pixel space (X right, Y down).</summary>
public readonly struct TraceVec
{
    /// <summary>Immutable 2D vector in image-pixel space (X right, Y down).</summary>
    public TraceVec(double x, double y) { X = x; Y = y; }
    /// <inheritdoc cref="TraceVec(double, double)" />
    public readonly double X;

    /// <inheritdoc cref="TraceVec(double, double)" />
    public readonly double Y;

    /// <inheritdoc cref="TraceVec(double, double)" />
    public static TraceVec operator +(TraceVec a, TraceVec b) => new(a.X + b.X, a.Y + b.Y);

    /// <inheritdoc cref="TraceVec(double, double)" />
    public static TraceVec operator -(TraceVec a, TraceVec b) => new(a.X - b.X, a.Y - b.Y);

    /// <inheritdoc cref="TraceVec(double, double)" />
    public static TraceVec operator *(double s, TraceVec a) => new(s * a.X, s * a.Y);

    /// <inheritdoc cref="TraceVec(double, double)" />
    public double Dot(TraceVec b) => X * b.X + Y * b.Y;

    /// <inheritdoc cref="TraceVec(double, double)" />
    public double Cross(TraceVec b) => X * b.Y - Y * b.X;

    /// <inheritdoc cref="TraceVec(double, double)" />
    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <inheritdoc cref="TraceVec(double, double)" />
    public override string ToString() => $"({X:0.###}, {Y:0.###})";
}
