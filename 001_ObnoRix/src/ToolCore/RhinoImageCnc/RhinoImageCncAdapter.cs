/*
 * Turns Image CNC results into Rhino curves in the world XY plane at z = 0. The panel outline is a
 * closed rectangle from the origin to (PanelWidthMm, PanelHeightMm). Circles become ArcCurves and
 * polygons become closed PolylineCurves. ToCurves keeps the order of result.Primitives and throws
 * NotSupportedException at the first primitive of any other type.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using ToolCore.ImageCnc;

namespace ToolCore.RhinoImageCnc;

/// <summary>Chuyển kết quả Image CNC thành Curve của Rhino (PolylineCurve, ArcCurve) trên mặt phẳng XY.</summary>
public static class RhinoImageCncAdapter
{
    public static Curve CreatePanelBoundary(ImageCncResult result)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        return new PolylineCurve(new[]
        {
            new Point3d(0, 0, 0), new Point3d(result.PanelWidthMm, 0, 0),
            new Point3d(result.PanelWidthMm, result.PanelHeightMm, 0),
            new Point3d(0, result.PanelHeightMm, 0), new Point3d(0, 0, 0)
        });
    }

    public static Curve ToCurve(CncPrimitive primitive)
    {
        if (primitive == null) throw new ArgumentNullException(nameof(primitive));
        if (primitive is CncCircle c)
            return new ArcCurve(new Circle(Plane.WorldXY, new Point3d(c.Center.X, c.Center.Y, 0), c.RadiusMm));
        if (primitive is CncPolygon p)
        {
            // The extra slot repeats the first point so the polyline closes.
            var pts = new Point3d[p.Points.Count + 1];
            for (int i = 0; i < p.Points.Count; i++) pts[i] = new Point3d(p.Points[i].X, p.Points[i].Y, 0);
            pts[pts.Length - 1] = pts[0];
            return new PolylineCurve(pts);
        }
        throw new NotSupportedException("Unsupported Image CNC primitive: " + primitive.GetType().FullName);
    }

    public static IReadOnlyList<Curve> ToCurves(ImageCncResult result)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        var curves = new List<Curve>(result.Primitives.Count);
        foreach (var primitive in result.Primitives) curves.Add(ToCurve(primitive));
        return curves;
    }
}
