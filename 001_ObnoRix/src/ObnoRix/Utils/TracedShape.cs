namespace ObnoRix.Utils;

using System.Collections.Generic;

/// <summary>An outer contour with its holes at one level.</summary>
public sealed class TracedShape
{
    /// <summary>An outer contour with its holes at one level.</summary>
    internal TracedShape(int levelIndex, double level, TracedContour outer)
    { LevelIndex = levelIndex; Level = level; Outer = outer; }

    /// <inheritdoc cref="TracedShape(int, double, TracedContour)" />
    public int LevelIndex { get; }

    /// <inheritdoc cref="TracedShape(int, double, TracedContour)" />
    public double Level { get; }

    /// <inheritdoc cref="TracedShape(int, double, TracedContour)" />
    public TracedContour Outer { get; }

    /// <inheritdoc cref="TracedShape(int, double, TracedContour)" />
    public List<TracedContour> Holes { get; } = new();

    /// <inheritdoc cref="TracedShape(int, double, TracedContour)" />
    public IEnumerable<TracedContour> AllContours()
    {
        // The outer contour always comes first, so callers can treat the first item as the
        // boundary and the rest as holes.
        yield return Outer;
        // Holes follow in list order; an empty list yields only the outer contour.
        foreach (TracedContour h in Holes) yield return h;
    }
}
