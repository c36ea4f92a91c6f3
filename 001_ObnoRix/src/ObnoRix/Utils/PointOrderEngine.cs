/*
 * Groups points into rows in a plane's local coordinates and orders them. Order remaps each point
 * into plane space, sorts indices by a major axis (Y, or X when Flip is set), and starts a new row
 * wherever consecutive major values jump by more than Deff. It then sorts each row along the minor
 * axis and applies the reversals and zigzag. When Deff is not finite and positive, AutoDeff
 * derives it from the sorted major values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace ObnoRix.Utils;

/// <summary>
/// Sắp xếp Point thành các hàng trong hệ toạ độ của Plane.
/// Hàng được tách khi khoảng cách theo trục chính vượt quá Deff;
/// Deff không hợp lệ hoặc &lt;= 0 thì tự tính.
/// </summary>
internal static class PointOrderEngine
{
    internal sealed record PointOrderOptions(
        Plane Plane,
        double Deff,
        bool Flip,
        bool ReverseRows,
        bool ReverseInRow,
        bool Zigzag);

    internal sealed record PointOrderResult(
        IReadOnlyList<IReadOnlyList<int>> Rows,
        IReadOnlyList<Point3d> Local,
        double Deff,
        bool DeffAutomatic,
        IReadOnlyList<string> Warnings);

    internal static PointOrderResult Order(IReadOnlyList<Point3d> points, PointOrderOptions options)
    {
        if (points == null || points.Count == 0)
            throw new ArgumentException("Points trống.");
        if (!options.Plane.IsValid)
            throw new ArgumentException("Plane không hợp lệ.");
        for (var i = 0; i < points.Count; i++)
            if (!points[i].IsValid)
                throw new ArgumentException($"Point {i + 1} không hợp lệ.");

        var warnings = new List<string>();
        var local = new Point3d[points.Count];
        for (var i = 0; i < points.Count; i++)
        {
            // Local X and Y are measured along the plane's axes from its origin, so rows follow
            // the plane rather than world axes.
            options.Plane.RemapToPlaneSpace(points[i], out var point);
            local[i] = point;
        }

        var major = (Func<int, double>)(index => options.Flip ? local[index].X : local[index].Y);
        var minor = (Func<int, double>)(index => options.Flip ? local[index].Y : local[index].X);
        // The final ThenBy on the original index keeps ties in input order, so equal coordinates
        // give a repeatable order.
        int[] sorted = Enumerable.Range(0, points.Count).OrderBy(major).ThenBy(minor).ThenBy(i => i).ToArray();
        bool deffAutomatic = !double.IsFinite(options.Deff) || options.Deff <= 0.0;
        double deff = deffAutomatic ? AutoDeff(sorted.Select(major).ToArray()) : options.Deff;

        var rows = new List<List<int>>();
        var current = new List<int> { sorted[0] };
        for (int i = 1; i < sorted.Length; i++)
        {
            // Only neighbouring gaps are compared, so rows chain: majors 0, 0.8, 1.6 with Deff 1
            // form one row even though their span exceeds Deff.
            if (major(sorted[i]) - major(sorted[i - 1]) > deff)
            {
                rows.Add(current);
                current = [];
            }
            current.Add(sorted[i]);
        }
        rows.Add(current);

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex].OrderBy(minor).ThenBy(i => i).ToList();
            var reverseInRow = options.ReverseInRow;
            // With ReverseRows, rowNumber is the row's position after the final Reverse, so zigzag
            // parity counts from the first emitted row.
            var rowNumber = options.ReverseRows ? rows.Count - 1 - rowIndex : rowIndex;
            if (options.Zigzag && rowNumber % 2 == 1)
                reverseInRow = !reverseInRow;
            if (reverseInRow)
                row.Reverse();
            rows[rowIndex] = row;
        }
        if (options.ReverseRows)
            rows.Reverse();
        if (rows.Count == 1 && points.Count > 1)
            warnings.Add($"Mọi điểm rơi vào MỘT hàng với Deff = {Text(deff)}. Nhập Deff nhỏ hơn nếu muốn chia nhiều hàng.");
        if (rows.Count == points.Count && points.Count > 1)
            warnings.Add($"Mỗi điểm thành một hàng riêng với Deff = {Text(deff)}. Nhập Deff lớn hơn nếu muốn gom hàng.");

        return new PointOrderResult(
            rows.Select(r => (IReadOnlyList<int>)r).ToList(),
            local,
            deff,
            deffAutomatic,
            warnings);
    }

    /// <summary>
    /// Invariant culture with at most three decimals, so 0.5 prints as "0.5" in any locale.
    /// </summary>
    internal static string Text(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    internal static double AutoDeff(IReadOnlyList<double> sortedMajor)
    {
        // With fewer than two values there is no gap to measure.
        if (sortedMajor.Count < 2) return 1.0;
        double span = sortedMajor[sortedMajor.Count - 1] - sortedMajor[0];
        var gaps = new double[sortedMajor.Count - 1];
        for (var i = 1; i < sortedMajor.Count; i++)
            gaps[i - 1] = sortedMajor[i] - sortedMajor[i - 1];
        Array.Sort(gaps);
        double largest = gaps[gaps.Length - 1];
        if (largest <= 1e-09) return 1.0;
        // Sorted gaps split at the first one reaching half the largest. For gaps 0.1, 0.2, 5, 5.1,
        // half is 2.55, so inFamily is 5 and outFamily is 0.2. Since 5 ≥ 0.6, Deff becomes 2.6.
        // With equal gaps 1, 1 the breakpoint is 0 and Deff is 0.5, so each point gets its own
        // row.
        int breakpoint = Array.FindIndex(gaps, g => g >= largest / 2.0);
        double inFamily = gaps[breakpoint];
        double outFamily = breakpoint > 0 ? gaps[breakpoint - 1] : 0.0;
        if (inFamily >= 3.0 * outFamily)
            return (inFamily + outFamily) / 2.0;
        // span + 1 exceeds every gap, so all points fall into one row.
        return span + 1.0;
    }
}
