/*
 * Defines the geometry the image-to-CNC code cuts: immutable points and bounds in panel
 * millimetres, and closed contours that are either circles or polygons. Each contour keeps the
 * centre and image tone it was made from. It also reports its bounds, enclosed area and largest
 * bounding-box side, which the validator reads without knowing the concrete shape.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.ImageCnc;

/// <summary>A point on the panel, in millimetres, with Y pointing up.</summary>
public readonly struct Point2d
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }
}

/// <summary>Axis-aligned bounds on the panel, in millimetres.</summary>
public readonly struct Bounds2d
{
    public Bounds2d(double minX, double minY, double maxX, double maxY)
    {
        MinX = minX;
        MinY = minY;
        MaxX = maxX;
        MaxY = maxY;
    }

    public double MinX { get; }
    public double MinY { get; }
    public double MaxX { get; }
    public double MaxY { get; }
}

/// <summary>One closed cut contour of the panel.</summary>
public abstract class CncPrimitive
{
    protected CncPrimitive(Point2d center, double tone)
    {
        Center = center;
        Tone = tone;
    }

    public Point2d Center { get; }

    /// <summary>Image tone 0..1 the cutout was sized from.</summary>
    public double Tone { get; }

    public abstract Bounds2d Bounds { get; }

    public abstract double AreaMm2 { get; }

    /// <summary>Largest side of the bounding box (the diameter of a circle).</summary>
    public abstract double FeatureSizeMm { get; }
}

public sealed class CncCircle : CncPrimitive
{
    public CncCircle(Point2d center, double radiusMm, double tone) : base(center, tone)
    {
        RadiusMm = radiusMm;
    }

    public double RadiusMm { get; }

    /// <summary>
    /// The bounds form a square of side 2r around the centre; e.g. centre (10,10) with radius 1.5
    /// gives 8.5..11.5 on both axes.
    /// </summary>
    public override Bounds2d Bounds =>
        new(Center.X - RadiusMm, Center.Y - RadiusMm, Center.X + RadiusMm, Center.Y + RadiusMm);

    public override double AreaMm2 => Math.PI * RadiusMm * RadiusMm;

    public override double FeatureSizeMm => 2.0 * RadiusMm;
}

public sealed class CncPolygon : CncPrimitive
{
    /// <summary>
    /// Private copy of the vertices, so later changes to the caller's list do not move this
    /// contour.
    /// </summary>
    private readonly Point2d[] _points;
    /// <summary>
    /// Computed once in the constructor from the copied vertices; Bounds and FeatureSizeMm both
    /// read it instead of rescanning the points.
    /// </summary>
    private readonly Bounds2d _bounds;

    public CncPolygon(Point2d center, IReadOnlyList<Point2d> points, double tone) : base(center, tone)
    {
        if (points == null) throw new ArgumentNullException(nameof(points));
        _points = new Point2d[points.Count];
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        for (int i = 0; i < _points.Length; i++)
        {
            Point2d p = points[i];
            _points[i] = p;
            minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
            maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
        }
        // An empty vertex list leaves the infinities untouched, so the bounds collapse to the
        // centre point instead of forming an inverted box.
        _bounds = _points.Length > 0 ? new Bounds2d(minX, minY, maxX, maxY) : new Bounds2d(center.X, center.Y, center.X, center.Y);
    }

    /// <summary>Vertices of the closed contour; the first point is not repeated.</summary>
    public IReadOnlyList<Point2d> Points => _points;

    public override Bounds2d Bounds => _bounds;

    /// <summary>
    /// Abs makes the area independent of winding, so clockwise vertices give the same positive
    /// value.
    /// </summary>
    public override double AreaMm2 => Math.Abs(SignedArea(_points));

    public override double FeatureSizeMm => Math.Max(_bounds.MaxX - _bounds.MinX, _bounds.MaxY - _bounds.MinY);

    /// <summary>Shoelace area: positive for counter-clockwise points.</summary>
    public static double SignedArea(IReadOnlyList<Point2d> points)
    {
        double sum = 0;
        for (int i = 0, n = points.Count; i < n; i++)
        {
            // The modulo wraps the last vertex to the first, closing the contour; an empty list
            // skips the loop and yields 0. Example: square (0,0),(1,0),(1,1),(0,1) gives terms 0,
            // 1, 1, 0, sum 2, area 1.
            Point2d a = points[i], b = points[(i + 1) % n];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return 0.5 * sum;
    }
}
