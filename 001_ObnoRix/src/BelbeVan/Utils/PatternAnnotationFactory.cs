using System;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.FileIO;
using GH_LinearDimension = Grasshopper.Kernel.Types.GH_LinearDimension;

namespace BelbeVan.Utils;

/// <summary>
/// Builds bakeable pattern annotations and keeps the shared named dimension
/// style in the document up to date.
/// </summary>
internal sealed class PatternAnnotationFactory
{
    internal static readonly Guid OpenNurbsDefaultStyleId = new("25B90869-0022-4E04-B498-98B4175F65FD");
    public const string StyleName = "ObnoRix_XPatterns";
    /// <summary>
    /// Static, so the first resolved Id is shared by every instance and document for the process
    /// lifetime.
    /// </summary>
    private static Guid? _neutralStyleId;

    public PatternAnnotationFactory(RhinoDoc? document, double textHeight)
    {
        // Non-finite or non-positive heights fall back to 1.0 so every derived size stays
        // positive.
        _textHeight = double.IsFinite(textHeight) && textHeight > 0 ? textHeight : 1.0;
        _style = ResolveNeutralStyle(document);
        // Reuse one exactly named definition; it is only added or updated
        // when it is missing or differs.
        if (_style is not null) EnsureNamedStyle(document!, _style, _textHeight);
        _font = BuildFont();
    }

    private readonly DimensionStyle? _style;
    private readonly double _textHeight;
    private readonly Font? _font;
    public bool CanCreateDimensions => _style is not null;

    /// <summary>Aligned linear dimension from start to end, the dimension
    /// text placed at textPoint. Null when the pair cannot render legibly.</summary>
    public LinearDimension? Dimension(Plane plane, Point3d start, Point3d end, Point3d textPoint)
    {
        if (_style is null) return null;
        var travel = end - start;
        var x = travel * plane.XAxis;
        var y = travel * plane.YAxis;
        var length = Math.Sqrt(x * x + y * y);
        // Any in-plane travel shorter than this threshold yields null, including points that
        // differ only along the plane normal.
        if (length < 2.3283064365386963e-10) return null;
        var angle = Math.Atan2(y, x);
        try
        {
            var dimension = LinearDimension.Create(
                AnnotationType.Aligned,
                _style,
                plane,
                plane.XAxis,
                start,
                end,
                textPoint,
                angle);
            if (dimension is null || !dimension.IsValid) return null;
            // Reject when the measured value strays from the in-plane length by more than one
            // millionth of it; for length 100 that allows 0.0001.
            if (Math.Abs(dimension.NumericValue - length) > length * 1e-6) return null;
            ApplyLook(dimension, _textHeight);
            return dimension;
        }
        catch (Exception)
        {
            // Any failure in creation yields null rather than an exception, so callers just skip
            // the dimension.
            return null;
        }
    }

    /// <summary>Plain pattern label centered at the original, unrounded placement.</summary>
    public TextEntity Text(string label, Plane plane, Point3d origin)
    {
        var text = new TextEntity
        {
            PlainText = label,
            Plane = new Plane(origin, plane.XAxis, plane.YAxis),
            TextHeight = _textHeight,
            Justification = TextJustification.MiddleCenter
        };
        // Use the monotxt face when it could be built.
        if (_font is not null) text.Font = _font;
        return text;
    }

    /// <summary>Per-dimension presentation: dot arrowheads, sizes derived from
    /// one shared height and a fixed length resolution, all stored on the
    /// object itself.</summary>
    private static void ApplyLook(Dimension dimension, double height)
    {
        dimension.TextHeight = height;
        dimension.ArrowheadType1 = DimensionStyle.ArrowType.Dot;
        dimension.ArrowheadType2 = DimensionStyle.ArrowType.Dot;
        // Sizes scale with the shared height; at 2.5 arrows and extension offsets are 1.0.
        dimension.ArrowSize = height * 0.4;
        dimension.ExtensionLineOffset = height * 0.4;
        dimension.ExtensionLineExtension = height * 0.4;
        dimension.CentermarkSize = height;
        dimension.LengthResolution = 1;
    }

    /// <summary>The document style matching the default style Id, falling back
    /// to the document's current dimension style.</summary>
    internal static DimensionStyle? ResolveNeutralStyle(RhinoDoc? document)
    {
        if (document is null) return null;
        try
        {
            // FindId returns null when no style carries that Id; the current style is used
            // instead.
            return document.DimStyles.FindId(NeutralStyleId(document)) ?? document.DimStyles.Current;
        }
        catch (Exception)
        {
            return document.DimStyles.Current;
        }
    }

    /// <summary>Id of the style a freshly created linear dimension refers to,
    /// cached once found; otherwise the openNURBS default style Id.</summary>
    private static Guid NeutralStyleId(RhinoDoc document)
    {
        if (_neutralStyleId is Guid cached) return cached;
        var fallback = OpenNurbsDefaultStyleId;
        try
        {
            // A throwaway dimension shows which style Id new dimensions carry; if that fails the
            // constant Id is cached anyway and never retried.
            var sample = LinearDimension.Create(AnnotationType.Aligned,
                document.DimStyles.Current, Plane.WorldXY, Vector3d.XAxis,
                Point3d.Origin, new Point3d(1, 0, 0), new Point3d(0.5, -1, 0), 0);
            if (new GH_LinearDimension(sample).Value is { } linearDimension &&
                linearDimension.DimensionStyleId != Guid.Empty)
                fallback = linearDimension.DimensionStyleId;
        }
        catch (Exception) { }
        _neutralStyleId = fallback;
        return fallback;
    }

    /// <summary>
    /// Creates or updates the shared ObnoRix style under its exact name:
    /// dot arrowheads and sizes derived from the given height, with font,
    /// text gap and scale taken from the neutral style. An up-to-date
    /// instance is left untouched; a differing one is modified in place.
    /// </summary>
    private static void EnsureNamedStyle(RhinoDoc document, DimensionStyle neutral, double height)
    {
        try
        {
            var target = new DimensionStyle
            {
                Name = StyleName,
                Font = neutral.Font,
                TextGap = neutral.TextGap,
                DimensionScale = neutral.DimensionScale,
                TextHeight = height,
                ArrowType1 = DimensionStyle.ArrowType.Dot,
                ArrowType2 = DimensionStyle.ArrowType.Dot,
                ArrowLength = height * 0.4,
                ExtensionLineOffset = height * 0.4,
                ExtensionLineExtension = height * 0.4,
                CentermarkSize = height,
                LengthResolution = 1,
                LeaderArrowType = DimensionStyle.ArrowType.Dot,
                LeaderArrowLength = height * 0.4
            };
            // Lookup is by exact name; Modify rewrites the existing entry at its index instead of
            // adding a duplicate.
            var existing = document.DimStyles.FindName(StyleName);
            if (existing is null)
                document.DimStyles.Add(target, false);
            else if (!Matches(existing, target))
                document.DimStyles.Modify(target, existing.Index, quiet: true);
        }
        catch (Exception)
        {
            // Refused or busy document: per-dimension overrides still carry
            // the look, so this never blocks geometry either.
        }
    }

    private static bool Matches(DimensionStyle a, DimensionStyle b)
    {
        // Relative tolerance with a floor of 1, so values below 1 compare with an absolute 1e-9.
        static bool Near(double x, double y) =>
            Math.Abs(x - y) <= 1e-9 * Math.Max(1, Math.Max(Math.Abs(x), Math.Abs(y)));
        // Centermark size and leader arrow fields are not compared, so a change in only those
        // leaves the stored style as it is.
        return Near(a.TextHeight, b.TextHeight)
            && Near(a.TextGap, b.TextGap)
            && Near(a.ArrowLength, b.ArrowLength)
            && Near(a.ExtensionLineOffset, b.ExtensionLineOffset)
            && Near(a.ExtensionLineExtension, b.ExtensionLineExtension)
            && Near(a.DimensionScale, b.DimensionScale)
            && a.ArrowType1 == b.ArrowType1
            && a.ArrowType2 == b.ArrowType2
            && a.LengthResolution == b.LengthResolution
            && a.Font?.QuartetName == b.Font?.QuartetName;
    }

    private static Font? BuildFont()
    {
        try
        {
            // The face used for the pattern text labels.
            return new Font("monotxt", Font.FontWeight.Normal, Font.FontStyle.Upright, false, false);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
