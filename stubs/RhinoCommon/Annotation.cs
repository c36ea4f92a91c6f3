// Stand-in for the Rhino SDK (RhinoCommon): annotations (AnnotationBase, TextEntity, dimensions, Leader, TextDot).
using System.Reflection;
using Rhino.DocObjects;

namespace Rhino.Geometry;

public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Leader = 10, Text = 9 }

/// <summary>
/// An annotation keeps the id of its parent style and its own style values; the values set on the
/// annotation are overrides of the parent's.
/// </summary>
public abstract class AnnotationBase : GeometryBase
{
    private static readonly PropertyInfo[] StyleValues =
        typeof(DimensionStyle).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(p => p.CanRead && p.CanWrite).ToArray();

    private DimensionStyle style = new DimensionStyle();
    private HashSet<string> overrides = new HashSet<string>();
    private DimensionStyle parent;

    protected AnnotationBase() { }

    protected AnnotationBase(DimensionStyle dimStyle, Plane plane)
    {
        ParentDimensionStyle = dimStyle;
        Plane = plane;
    }

    public Plane Plane { get; set; } = Plane.WorldXY;
    public string PlainText { get; set; } = string.Empty;
    public Guid DimensionStyleId { get; set; }

    /// <summary>Setting the parent style makes its id the style id and takes its values where there is no override.</summary>
    public DimensionStyle ParentDimensionStyle
    {
        get => parent;
        set
        {
            parent = value;
            DimensionStyleId = value?.Id ?? Guid.Empty;
            if (value != null)
                foreach (var p in StyleValues)
                    if (!overrides.Contains(p.Name)) p.SetValue(style, p.GetValue(value));
        }
    }

    public Font Font { get => style.Font; set => Override(nameof(DimensionStyle.Font), value); }
    public double TextHeight { get => style.TextHeight; set => Override(nameof(DimensionStyle.TextHeight), value); }

    /// <summary>The parent style with this annotation's overrides applied (a new style).</summary>
    public DimensionStyle GetDimensionStyle(DimensionStyle parentDimStyle)
    {
        var effective = (parentDimStyle ?? style).Duplicate();
        foreach (var p in StyleValues)
            if (overrides.Contains(p.Name)) p.SetValue(effective, p.GetValue(style));
        return effective;
    }

    /// <summary>Every value of the given style becomes an override of this annotation.</summary>
    public bool SetOverrideDimStyle(DimensionStyle overrideStyle)
    {
        if (overrideStyle == null) return false;
        style = overrideStyle.Duplicate();
        foreach (var p in StyleValues) overrides.Add(p.Name);
        return true;
    }

    protected T Get<T>(string name) => (T)typeof(DimensionStyle).GetProperty(name).GetValue(style);

    protected void Override(string name, object value)
    {
        typeof(DimensionStyle).GetProperty(name).SetValue(style, value);
        overrides.Add(name);
    }

    public override ObjectType ObjectType => ObjectType.Annotation;
    public override bool IsValid => Plane.IsValid;

    public override GeometryBase Duplicate()
    {
        var copy = (AnnotationBase)base.Duplicate();
        copy.style = style.Duplicate();
        copy.overrides = new HashSet<string>(overrides);
        return copy;
    }

    public override bool Transform(Transform xform)
    {
        var plane = Plane;
        if (!plane.Transform(xform)) return false;
        Plane = plane;
        return true;
    }

    /// <summary>
    /// The box holds only the plane origin and gives no extent to the text, whereas RhinoCommon's
    /// annotation bounding boxes take in the drawn text as well.
    /// </summary>
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { Plane.Origin });
}

public class TextEntity : AnnotationBase
{
    public TextEntity() { }

    /// <summary>
    /// The wrapped and rectWidth arguments are ignored here, so the text is never wrapped, whereas
    /// RhinoCommon lays out wrapped text within rectWidth.
    /// </summary>
    public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
    {
        if (text == null || style == null || !plane.IsValid) return null;
        if (rotationRadians != 0) plane.Rotate(rotationRadians, plane.ZAxis);
        return new TextEntity { ParentDimensionStyle = style, Plane = plane, PlainText = text };
    }

    public TextJustification Justification { get; set; } = TextJustification.BottomLeft;

    /// <summary>No font outlines are available here: no curves.</summary>
    public Curve[] CreateCurves(DimensionStyle dimStyle, bool allowOpen, double smallCapsScale = 0, double spacing = 0) => Array.Empty<Curve>();
}

public abstract class Dimension : AnnotationBase
{
    protected Dimension() { }
    protected Dimension(DimensionStyle dimStyle, Plane plane) : base(dimStyle, plane) { }

    /// <summary>The measured value: a length, an angle in degrees or a radius/diameter.</summary>
    public abstract double NumericValue { get; }

    public double ArrowSize { get => Get<double>(nameof(DimensionStyle.ArrowLength)); set => Override(nameof(DimensionStyle.ArrowLength), value); }
    public DimensionStyle.ArrowType ArrowheadType1 { get => Get<DimensionStyle.ArrowType>(nameof(DimensionStyle.ArrowType1)); set => Override(nameof(DimensionStyle.ArrowType1), value); }
    public DimensionStyle.ArrowType ArrowheadType2 { get => Get<DimensionStyle.ArrowType>(nameof(DimensionStyle.ArrowType2)); set => Override(nameof(DimensionStyle.ArrowType2), value); }
    public double ExtensionLineOffset { get => Get<double>(nameof(DimensionStyle.ExtensionLineOffset)); set => Override(nameof(DimensionStyle.ExtensionLineOffset), value); }
    public double ExtensionLineExtension { get => Get<double>(nameof(DimensionStyle.ExtensionLineExtension)); set => Override(nameof(DimensionStyle.ExtensionLineExtension), value); }
    public double CentermarkSize { get => Get<double>(nameof(DimensionStyle.CentermarkSize)); set => Override(nameof(DimensionStyle.CentermarkSize), value); }
    public int LengthResolution { get => Get<int>(nameof(DimensionStyle.LengthResolution)); set => Override(nameof(DimensionStyle.LengthResolution), value); }
    public int AngleResolution { get => Get<int>(nameof(DimensionStyle.AngleResolution)); set => Override(nameof(DimensionStyle.AngleResolution), value); }
    public DimensionStyle.ZeroSuppression ZeroSuppression { get => Get<DimensionStyle.ZeroSuppression>(nameof(DimensionStyle.ZeroSuppress)); set => Override(nameof(DimensionStyle.ZeroSuppress), value); }
    public DimensionStyle.ZeroSuppression AngleZeroSuppression { get => Get<DimensionStyle.ZeroSuppression>(nameof(DimensionStyle.AngleZeroSuppress)); set => Override(nameof(DimensionStyle.AngleZeroSuppress), value); }

}

/// <summary>A linear dimension between two points, measured in its plane: aligned (true distance) or rotated (along a direction).</summary>
public class LinearDimension : Dimension
{
    private Point3d defPoint1, defPoint2, dimLinePoint;
    private Vector3d direction;
    private bool aligned;

    private LinearDimension(DimensionStyle dimStyle, Plane plane) : base(dimStyle, plane) { }

    public static LinearDimension Create(AnnotationType dimtype, DimensionStyle dimStyle, Plane plane, Vector3d horizontal,
        Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint, double rotationInPlane)
    {
        if (dimStyle == null || !plane.IsValid || (dimtype != AnnotationType.Aligned && dimtype != AnnotationType.Rotated)) return null;
        // The measuring direction: the horizontal laid into the plane, turned by the rotation.
        var h = horizontal - (horizontal * plane.ZAxis) * plane.ZAxis;
        if (!h.Unitize()) return null;
        h.Rotate(rotationInPlane, plane.ZAxis);
        return new LinearDimension(dimStyle, plane)
        {
            defPoint1 = defpoint1,
            defPoint2 = defpoint2,
            dimLinePoint = dimlinepoint,
            direction = h,
            aligned = dimtype == AnnotationType.Aligned,
        };
    }

    public override double NumericValue
    {
        get
        {
            var d = defPoint2 - defPoint1;
            // Only the part in the plane counts.
            d -= (d * Plane.ZAxis) * Plane.ZAxis;
            return aligned ? d.Length : Math.Abs(d * direction);
        }
    }

    public override bool Transform(Transform xform)
    {
        if (!base.Transform(xform)) return false;
        defPoint1.Transform(xform);
        defPoint2.Transform(xform);
        dimLinePoint.Transform(xform);
        direction.Transform(xform);
        direction.Unitize();
        return true;
    }

    /// <summary>
    /// Only the three stored points make up the box, and the dimension's text adds nothing, whereas
    /// RhinoCommon counts the drawn text in a dimension's bounding box.
    /// </summary>
    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { defPoint1, defPoint2, dimLinePoint });
}

/// <summary>An angle between two arms from a centre point; the value is in degrees.</summary>
public class AngularDimension : Dimension
{
    private Point3d center, defPoint1, defPoint2, dimLinePoint;

    private AngularDimension(DimensionStyle dimStyle, Plane plane) : base(dimStyle, plane) { }

    public static AngularDimension Create(DimensionStyle dimStyle, Plane plane, Vector3d horizontal,
        Point3d centerpoint, Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint)
    {
        if (dimStyle == null || !plane.IsValid || centerpoint.DistanceTo(defpoint1) <= RhinoMath.ZeroTolerance
            || centerpoint.DistanceTo(defpoint2) <= RhinoMath.ZeroTolerance) return null;
        return new AngularDimension(dimStyle, plane) { center = centerpoint, defPoint1 = defpoint1, defPoint2 = defpoint2, dimLinePoint = dimlinepoint };
    }

    public override double NumericValue => Vector3d.VectorAngle(defPoint1 - center, defPoint2 - center) * 180.0 / Math.PI;

    public override bool Transform(Transform xform)
    {
        if (!base.Transform(xform)) return false;
        center.Transform(xform);
        defPoint1.Transform(xform);
        defPoint2.Transform(xform);
        dimLinePoint.Transform(xform);
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { center, defPoint1, defPoint2, dimLinePoint });
}

/// <summary>A radius or diameter dimension of a circle given by its centre and a point on it.</summary>
public class RadialDimension : Dimension
{
    private Point3d center, radiusPoint, dimLinePoint;
    private bool diameter;

    private RadialDimension(DimensionStyle dimStyle, Plane plane) : base(dimStyle, plane) { }

    public static RadialDimension Create(DimensionStyle dimStyle, AnnotationType dimtype, Plane plane,
        Point3d centerpoint, Point3d radiuspoint, Point3d dimlinepoint)
    {
        if (dimStyle == null || !plane.IsValid || (dimtype != AnnotationType.Radius && dimtype != AnnotationType.Diameter)
            || centerpoint.DistanceTo(radiuspoint) <= RhinoMath.ZeroTolerance) return null;
        return new RadialDimension(dimStyle, plane) { center = centerpoint, radiusPoint = radiuspoint, dimLinePoint = dimlinepoint, diameter = dimtype == AnnotationType.Diameter };
    }

    public override double NumericValue => (diameter ? 2.0 : 1.0) * center.DistanceTo(radiusPoint);

    public DimensionStyle.CenterMarkStyle CentermarkStyle { get => Get<DimensionStyle.CenterMarkStyle>(nameof(DimensionStyle.CenterMark)); set => Override(nameof(DimensionStyle.CenterMark), value); }
    public DimensionStyle.ArrowType LeaderArrowType { get => Get<DimensionStyle.ArrowType>(nameof(DimensionStyle.LeaderArrowType)); set => Override(nameof(DimensionStyle.LeaderArrowType), value); }
    public double LeaderArrowSize { get => Get<double>(nameof(DimensionStyle.LeaderArrowLength)); set => Override(nameof(DimensionStyle.LeaderArrowLength), value); }

    public override bool Transform(Transform xform)
    {
        if (!base.Transform(xform)) return false;
        center.Transform(xform);
        radiusPoint.Transform(xform);
        dimLinePoint.Transform(xform);
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { center, radiusPoint, dimLinePoint });
}

/// <summary>A text with a polyline leader pointing at its first point.</summary>
public class Leader : AnnotationBase
{
    private Point3d[] points;

    private Leader(DimensionStyle dimStyle, Plane plane) : base(dimStyle, plane) { }

    public static Leader Create(string text, Plane plane, DimensionStyle dimstyle, Point3d[] points)
    {
        if (dimstyle == null || !plane.IsValid || points == null || points.Length < 2) return null;
        return new Leader(dimstyle, plane) { PlainText = text ?? string.Empty, points = (Point3d[])points.Clone() };
    }

    public DimensionStyle.ArrowType LeaderArrowType { get => Get<DimensionStyle.ArrowType>(nameof(DimensionStyle.LeaderArrowType)); set => Override(nameof(DimensionStyle.LeaderArrowType), value); }
    public double LeaderArrowSize { get => Get<double>(nameof(DimensionStyle.LeaderArrowLength)); set => Override(nameof(DimensionStyle.LeaderArrowLength), value); }

    public override GeometryBase Duplicate()
    {
        var copy = (Leader)base.Duplicate();
        copy.points = (Point3d[])points.Clone();
        return copy;
    }

    public override bool Transform(Transform xform)
    {
        if (!base.Transform(xform)) return false;
        for (int i = 0; i < points.Length; i++) points[i].Transform(xform);
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(points);
}

/// <summary>A text shown in a dot at a point.</summary>
public class TextDot : GeometryBase
{
    public TextDot(string text, Point3d location)
    {
        Text = text;
        Point = location;
    }

    public string Text { get; set; }
    public Point3d Point { get; set; }

    public override ObjectType ObjectType => ObjectType.TextDot;
    public override bool IsValid => Point.IsValid && !string.IsNullOrEmpty(Text);

    public override bool Transform(Transform xform)
    {
        var p = Point;
        p.Transform(xform);
        Point = p;
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(new[] { Point });
}
