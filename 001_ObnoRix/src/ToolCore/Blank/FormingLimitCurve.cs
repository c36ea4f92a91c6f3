using System;
using System.Collections.Generic;
using System.Linq;
using ToolCore.SheetMetal;

namespace ToolCore.Blank;

/// <summary>
/// Forming Limit Curve: the major strain at which the sheet necks, as a function of the minor strain,
/// interpolated linearly between its points and held flat past its ends.
/// </summary>
public sealed class FormingLimitCurve
{
    /// <summary>Below the curve by less than this (in major strain) reads as Marginal.</summary>
    public const double SafetyBand = 0.1;

    /// <summary>A major strain below this stretches the sheet too little to set its shape.</summary>
    public const double MinimumStretch = 0.02;

    private readonly double[] _minor;
    private readonly double[] _major;

    public FormingLimitCurve(IEnumerable<FlcPoint> points, bool isEstimate, string label)
    {
        var sorted = (points ?? Enumerable.Empty<FlcPoint>())
            .Where(p => p != null && IsFinite(p.Minor) && IsFinite(p.Major))
            .OrderBy(p => p.Minor)
            .ToList();
        _minor = sorted.Select(p => p.Minor).ToArray();
        _major = sorted.Select(p => p.Major).ToArray();
        IsEstimate = isEstimate;
        Label = label ?? "";
    }

    public bool HasData => _minor.Length > 0;
    public bool IsEstimate { get; }
    public string Label { get; }
    public double MinimumMinor => HasData ? _minor[0] : double.NaN;
    public double MaximumMinor => HasData ? _minor[_minor.Length - 1] : double.NaN;

    /// <summary>Major strain limit at the given minor strain.</summary>
    public double LimitAt(double minor)
    {
        if (!HasData) return double.NaN;
        if (minor <= _minor[0]) return _major[0];
        int last = _minor.Length - 1;
        if (minor >= _minor[last]) return _major[last];
        int i = 1;
        while (_minor[i] < minor) i++;
        double t = (minor - _minor[i - 1]) / (_minor[i] - _minor[i - 1]);
        return _major[i - 1] + t * (_major[i] - _major[i - 1]);
    }

    /// <summary>
    /// Places a strain state on the Forming Limit Diagram. The two strains are taken in either order;
    /// the larger is the major strain.
    /// </summary>
    public FormingCheck Evaluate(double major, double minor)
    {
        if (minor > major) (major, minor) = (minor, major);
        var check = new FormingCheck
        {
            // Volume constancy: ε₃ = −(ε₁ + ε₂).
            Thinning = 1.0 - Math.Exp(-(major + minor)),
            LimitMajor = double.NaN,
            Margin = double.NaN,
        };
        if (!IsFinite(major) || !IsFinite(minor))
        {
            check.Zone = FormingZone.Unknown;
            check.Reason = "Biến dạng không hữu hạn.";
            return check;
        }
        if (!HasData)
        {
            check.Zone = FormingZone.Unknown;
            check.Reason = "Chưa khai đường giới hạn tạo hình.";
            return check;
        }

        double limit = LimitAt(minor);
        check.LimitMajor = limit;
        check.Margin = limit - major;
        string outside = minor < MinimumMinor || minor > MaximumMinor ? " (ε₂ ngoài dải FLC, giữ giá trị đầu mút)" : "";
        if (major >= limit)
        {
            check.Zone = FormingZone.Fail;
            check.Reason = $"ε₁ = {major:0.###} ≥ giới hạn {limit:0.###}: thắt/nứt" + outside;
        }
        else if (major >= limit - SafetyBand)
        {
            check.Zone = FormingZone.Marginal;
            check.Reason = $"ε₁ = {major:0.###} cách giới hạn {limit:0.###} dưới {SafetyBand:0.##}" + outside;
        }
        else if (minor < 0 && major + minor < 0)
        {
            check.Zone = FormingZone.Wrinkle;
            check.Reason = $"nén thực (ε₁ + ε₂ = {major + minor:0.###} < 0): tấm dày lên, dễ nhăn";
        }
        else if (major < MinimumStretch)
        {
            check.Zone = FormingZone.InsufficientStretch;
            check.Reason = $"ε₁ = {major:0.###} < {MinimumStretch:0.##}: kéo chưa đủ để giữ hình";
        }
        else
        {
            check.Zone = FormingZone.Safe;
            check.Reason = $"ε₁ = {major:0.###}, còn cách giới hạn {check.Margin:0.###}" + outside;
        }
        return check;
    }

    private static bool IsFinite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
}
