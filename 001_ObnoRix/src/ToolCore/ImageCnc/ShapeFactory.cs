/*
 * Builds one cutout for a cell. Circles are sized directly from the target area; other shapes
 * start from a unit outline, which is rotated, scaled to the target area and then shrunk uniformly
 * to fit. Shrinking never enlarges the shape and may leave the area below the target; a result
 * whose largest side falls under the minimum feature size is returned as null. Polygon outlines
 * come from UnitShape and are placed by moving their rotated bounds centre onto the given point.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.ImageCnc;

/// <summary>
/// Makes one cutout of the chosen shape with the target area, rotated, and shrunk until it fits the
/// available cell box and the maximum feature size.
/// </summary>
public static class ShapeFactory
{
    private const int EllipsePoints = 24;
    private const int SlotEndPoints = 6;
    private const int CornerPoints = 3;

    /// <summary>Returns null when the cutout would be smaller than <paramref name="minFeature"/>.</summary>
    public static CncPrimitive Create(CncShapeKind shape, Point2d center, double targetArea, double availableWidth,
        double availableHeight, double minFeature, double maxFeature, double rotationDeg, double aspect, double tone)
    {
        // Negated comparisons also turn NaN inputs into null.
        if (!(targetArea > 0) || !(availableWidth > 0) || !(availableHeight > 0)) return null;
        if (shape == CncShapeKind.Circle)
        {
            // Diameter of the circle with the target area, e.g. area π gives 2. It is then capped
            // by maxFeature and the smaller cell side, so a 1.5 mm cell gives a diameter of 1.5
            // and a radius of 0.75.
            double diameter = 2.0 * Math.Sqrt(targetArea / Math.PI);
            diameter = Math.Min(diameter, Math.Min(maxFeature, Math.Min(availableWidth, availableHeight)));
            if (diameter < minFeature || !(diameter > 0)) return null;
            return new CncCircle(center, 0.5 * diameter, tone);
        }

        // Aspect is floored at 1e-3, so a zero or negative value still gives an ellipse of
        // positive width.
        List<Point2d> unit = UnitShape(shape, Math.Max(aspect, 1e-3));
        double angle = rotationDeg * Math.PI / 180.0;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        var rotated = new List<Point2d>(unit.Count);
        foreach (Point2d p in unit) rotated.Add(new Point2d(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos));
        // Area is taken from the rotated outline; rotation does not change it, so this equals the
        // unit shape's area.
        double unitArea = Math.Abs(CncPolygon.SignedArea(rotated));
        if (!(unitArea > 0)) return null;

        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (Point2d p in rotated)
        {
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }
        // scale makes the outline's area equal the target; fit ≤ 1 then shrinks it uniformly until
        // the rotated bounds fit the cell and the longer side is at most maxFeature. Example: a
        // square with target 9 gets scale 3 and side 3; a 2 mm cell gives fit 2/3, a 2 mm side and
        // area 4.
        double scale = Math.Sqrt(targetArea / unitArea);
        double width = (maxX - minX) * scale, height = (maxY - minY) * scale;
        double fit = Math.Min(1.0, Math.Min(availableWidth / width, availableHeight / height));
        fit = Math.Min(fit, maxFeature / Math.Max(width, height));
        scale *= fit;
        // The minimum is tested on the final longer bounding side, the same measure FeatureSizeMm
        // reports.
        if (Math.Max(maxX - minX, maxY - minY) * scale < minFeature) return null;

        // The unit shapes are centred on their bounds, so the cutout stays centred on its cell.
        double cx = 0.5 * (minX + maxX), cy = 0.5 * (minY + maxY);
        var points = new Point2d[rotated.Count];
        for (int i = 0; i < points.Length; i++)
            points[i] = new Point2d(center.X + (rotated[i].X - cx) * scale, center.Y + (rotated[i].Y - cy) * scale);
        return new CncPolygon(center, points, tone);
    }

    /// <summary>The shape at unit size, counter-clockwise, centred on the origin.</summary>
    private static List<Point2d> UnitShape(CncShapeKind shape, double aspect)
    {
        // Each outline is built counter-clockwise at about unit size; Create rescales it, so only
        // the proportions matter.
        var points = new List<Point2d>();
        switch (shape)
        {
            case CncShapeKind.Square:
                // Square of side 1, area 1.
                points.Add(new Point2d(-0.5, -0.5)); points.Add(new Point2d(0.5, -0.5));
                points.Add(new Point2d(0.5, 0.5)); points.Add(new Point2d(-0.5, 0.5));
                break;
            case CncShapeKind.Diamond:
                // Diagonals of length 1, area 0.5.
                points.Add(new Point2d(0, -0.5)); points.Add(new Point2d(0.5, 0));
                points.Add(new Point2d(0, 0.5)); points.Add(new Point2d(-0.5, 0));
                break;
            case CncShapeKind.Triangle:
                // Equilateral, side 1, tip up, centred on its bounds.
                points.Add(new Point2d(-0.5, -0.4330)); points.Add(new Point2d(0.5, -0.4330));
                points.Add(new Point2d(0, 0.4330));
                break;
            case CncShapeKind.Hexagon:
                // Circumradius 0.5 with a vertex at angle 0, so the flat sides are at top and
                // bottom: width 1, height about 0.866.
                for (int i = 0; i < 6; i++)
                {
                    double a = i * Math.PI / 3;
                    points.Add(new Point2d(0.5 * Math.Cos(a), 0.5 * Math.Sin(a)));
                }
                break;
            case CncShapeKind.RoundedSquare:
            {
                // Four quarter arcs of radius 0.2 about corner centres at ±0.3, each with
                // CornerPoints + 1 points, 16 in all. Corner c starts at c × 90°, so the arcs run
                // counter-clockwise from the top right.
                const double r = 0.2, h = 0.5 - r;
                double[] cornerX = { h, -h, -h, h }, cornerY = { h, h, -h, -h };
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k <= CornerPoints; k++)
                    {
                        double a = c * Math.PI / 2 + k * (Math.PI / 2) / CornerPoints;
                        points.Add(new Point2d(cornerX[c] + r * Math.Cos(a), cornerY[c] + r * Math.Sin(a)));
                    }
                break;
            }
            case CncShapeKind.Slot:
            {
                // Stadium aspect : 1, width 1; the long axis is X before rotation.
                double half = 0.5 * Math.Max(aspect, 1.0) - 0.5;
                // Two half circles of radius 0.5 centred at ±half, 7 points each: the right cap
                // runs from −90° to 90° and the left from 90° to 270°. With aspect 2.5, half is
                // 0.75 and the slot spans −1.25..1.25; an aspect below 1 is treated as 1, which
                // gives a circle.
                for (int k = 0; k <= SlotEndPoints; k++)
                {
                    double a = -Math.PI / 2 + k * Math.PI / SlotEndPoints;
                    points.Add(new Point2d(half + 0.5 * Math.Cos(a), 0.5 * Math.Sin(a)));
                }
                for (int k = 0; k <= SlotEndPoints; k++)
                {
                    double a = Math.PI / 2 + k * Math.PI / SlotEndPoints;
                    points.Add(new Point2d(-half + 0.5 * Math.Cos(a), 0.5 * Math.Sin(a)));
                }
                break;
            }
            // Every kind without its own case lands here, except Circle, which Create handles
            // first. The outline is aspect wide and 1 high, with 24 points.
            default: // Ellipse
                for (int k = 0; k < EllipsePoints; k++)
                {
                    double a = k * 2 * Math.PI / EllipsePoints;
                    points.Add(new Point2d(0.5 * aspect * Math.Cos(a), 0.5 * Math.Sin(a)));
                }
                break;
        }
        return points;
    }
}
