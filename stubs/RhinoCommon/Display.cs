// Stand-in for the Rhino SDK (RhinoCommon): the display pipeline (draws nothing: there is no viewport here).
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public enum PointStyle { Simple = 1, ControlPoint = 2, ActivePoint = 3, Square = 4, X = 11 }

/// <summary>Draw calls of a viewport; there is no viewport here, so nothing is drawn.</summary>
public class DisplayPipeline
{
    public void DrawArrow(Line line, Color color) { }
    public void DrawLine(Line line, Color color, int thickness) { }
    public void DrawCurve(Curve curve, Color color, int thickness) { }
    public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) { }
    public void DrawAnnotation(AnnotationBase annotation, Color color) { }
    public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, float radius, Color color) { }
    public void Draw2dText(string text, Color color, Point3d worldPoint, bool middleJustified, int height) { }
    public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic,
        TextHorizontalAlignment horizontalAlignment, TextVerticalAlignment verticalAlignment) { }
}
