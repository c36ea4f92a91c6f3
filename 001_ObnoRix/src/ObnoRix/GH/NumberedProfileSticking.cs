#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace ObnoRix.GH;

/// <summary>
/// Round and B decide the label: when Round, B &gt;= A/2 (less 1e-6 for float noise) reads as a
/// full bar, so Ø20 with B 10 is solid and B 2 gives "Ø20x2".
/// </summary>
internal sealed record NumberedProfile(bool Round, double A, double B)
{
    /// <summary>
    /// Rectangle: A x B (two sides).  Circle: A x A/2 is a full bar,
    /// anything smaller is a pipe Ø{A} x B.
    /// </summary>
    public string Name => Round
        ? B >= A / 2 - 1e-6
            ? $"Ø{A:0.##} đặc"
            : $"Ø{A:0.##}x{B:0.##}"
        : $"{A:0.##}x{B:0.##}";

    /// <summary>
    /// Two profiles describe the same stock when shape and both
    /// dimensions agree to within the given tolerance.
    /// </summary>
    public bool SameAs(NumberedProfile other, double slack) =>
        other is not null &&
        Round == other.Round &&
        Math.Abs(A - other.A) <= slack &&
        Math.Abs(B - other.B) <= slack;
};
internal sealed class NumberedStockBar
{
    public NumberedStockBar(int number, NumberedProfile profile)
    {
        Number = number;
        Profile = profile;
    }

    public int Number { get; }
    public NumberedProfile Profile { get; }

    /// <summary>
    /// Items holds part indices into the result's parallel arrays.
    /// </summary>
    public List<int> Items { get; } = [];

    public double Used { get; set; }

    public double Width { get; set; }

    public double AxisY { get; set; }

    public Curve? Outline { get; set; }
}

internal sealed class NumberedLayoutResult
{
    /// <summary>
    /// Transforms, Lengths and Profiles are all sized to count and indexed by part, so index i
    /// means the same part in each.
    /// </summary>
    public NumberedLayoutResult(int count)
    {
        // Every part starts at identity so an unplaced part keeps its own position rather than
        // collapsing to a zero transform.
        Transforms = Enumerable.Repeat(Transform.Identity, count).ToArray();
        Lengths = new double[count];
        Profiles = new NumberedProfile[count];
    }

    public Transform[] Transforms { get; }
    public double[] Lengths { get; }
    public NumberedProfile[] Profiles { get; }

    public List<NumberedStockBar> Bars { get; } = [];
    public double StockLength { get; set; }
    public double Gap { get; set; }
    public double Tolerance { get; set; }
    public List<string> Warnings { get; } = [];
}

internal readonly record struct NumberedPartFrame(Plane Plane, BoundingBox Box, NumberedProfile Profile);
