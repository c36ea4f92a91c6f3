/*
 * Carries what a generation run produced: the contours, run counts, warnings, a geometry hash and
 * the settings needed for later checks, plus a standalone validator for contour lists.
 * ImageCncResult copies the margin, web and shape settings and derives the pattern kind at
 * construction, so it does not keep the options object. ImageCncValidator checks a contour list
 * against the panel size and edge margin. It returns at most one issue per contour, or a single
 * panel issue when the panel size itself is unusable.
 */
using System.Collections.Generic;

namespace ToolCore.ImageCnc;

/// <summary>What the source image was turned into.</summary>
public enum ImageCncPattern
{
    /// <summary>Cells sized by the grey tone of the image.</summary>
    Grayscale = 0,
    /// <summary>Cells of a thresholded (black and white) image: every hole has the same size.</summary>
    Binary = 1,
    /// <summary>Stripes or waves.</summary>
    Stripes = 2,
}

/// <summary>Counts of the generation run.</summary>
public sealed class ImageCncStatistics
{
    public int CandidateCount { get; set; }
    public int SkippedBelowMinimum { get; set; }
    public int SkippedOutsideMargin { get; set; }
    public int SkippedMinimumWeb { get; set; }
    public int SkippedEntityLimit { get; set; }
    public int EntityCount { get; set; }
    public double PanelAreaMm2 { get; set; }
    public double CutoutAreaMm2 { get; set; }

    /// <summary>Cut-out area over panel area.</summary>
    public double OpenAreaRatio => PanelAreaMm2 > 0 ? CutoutAreaMm2 / PanelAreaMm2 : 0;
}

/// <summary>The panel with its cut contours, ready for audit and export.</summary>
public sealed class ImageCncResult
{
    public ImageCncResult(double panelWidthMm, double panelHeightMm, List<CncPrimitive> primitives,
        ImageCncStatistics statistics, List<string> warnings, string geometryHash, ImageCncOptions options)
    {
        PanelWidthMm = panelWidthMm;
        PanelHeightMm = panelHeightMm;
        // Null lists become empty ones. AsReadOnly wraps the given list without copying it, so
        // later changes the caller makes to that list show through.
        Primitives = (primitives ?? new List<CncPrimitive>()).AsReadOnly();
        Statistics = statistics ?? new ImageCncStatistics();
        Warnings = (warnings ?? new List<string>()).AsReadOnly();
        GeometryHash = geometryHash ?? "";
        // Without options, the margin and web fall back to 0 and the shape to circle.
        EdgeMarginMm = options?.EdgeMarginMm ?? 0;
        MinimumWebMm = options?.MinimumWebMm ?? 0;
        SourceShape = options?.Shape ?? CncShapeKind.Circle;
        // Precedence: any non-cell pattern reports Stripes whatever the threshold, cells with a
        // threshold of 0 or more report Binary, and everything else, null options included,
        // reports Grayscale.
        SourcePattern = options == null ? ImageCncPattern.Grayscale
            : options.Pattern != CncPatternKind.Cells ? ImageCncPattern.Stripes
            : options.BinaryThreshold >= 0 ? ImageCncPattern.Binary
            : ImageCncPattern.Grayscale;
    }

    public double PanelWidthMm { get; }
    public double PanelHeightMm { get; }
    public IReadOnlyList<CncPrimitive> Primitives { get; }
    public ImageCncStatistics Statistics { get; }
    public IReadOnlyList<string> Warnings { get; }
    public string GeometryHash { get; }
    public double EdgeMarginMm { get; }
    public double MinimumWebMm { get; }
    public ImageCncPattern SourcePattern { get; }
    public CncShapeKind SourceShape { get; }
}

/// <summary>A geometry problem of one cut contour (EntityIndex −1: the whole panel).</summary>
public sealed class ImageCncValidationIssue
{
    public ImageCncValidationIssue(int entityIndex, string message)
    {
        EntityIndex = entityIndex;
        Message = message;
    }

    public int EntityIndex { get; }
    public string Message { get; }
}

/// <summary>Checks cut contours for values a machine cannot take: non-finite, empty, or outside the safe panel area.</summary>
public static class ImageCncValidator
{
    public static IReadOnlyList<ImageCncValidationIssue> Validate(IReadOnlyList<CncPrimitive> primitives,
        double panelWidthMm, double panelHeightMm, double edgeMarginMm)
    {
        var issues = new List<ImageCncValidationIssue>();
        // Negated comparisons make NaN sizes fail as well. An unusable panel makes every contour
        // check meaningless, so the single panel issue at index -1 is returned alone.
        if (!(panelWidthMm > 0) || !(panelHeightMm > 0) || !ImageCncOptions.IsFinite(panelWidthMm) || !ImageCncOptions.IsFinite(panelHeightMm))
        {
            issues.Add(new ImageCncValidationIssue(-1, "Kích thước tấm không hợp lệ."));
            return issues;
        }
        // A non-finite margin is treated as none, and a negative one is clamped to 0.
        double edge = ImageCncOptions.IsFinite(edgeMarginMm) ? Math.Max(0, edgeMarginMm) : 0;
        for (int i = 0; i < primitives.Count; i++)
        {
            CncPrimitive primitive = primitives[i];
            // Each failed check below adds one issue and skips to the next contour, so no contour
            // gets more than one.
            if (primitive == null)
            {
                issues.Add(new ImageCncValidationIssue(i, "Contour " + i + " rỗng."));
                continue;
            }
            if (primitive is CncPolygon polygon)
            {
                bool finite = true;
                // The &= keeps scanning after a bad vertex; the result is false if any coordinate
                // is NaN or infinite.
                foreach (Point2d p in polygon.Points) finite &= ImageCncOptions.IsFinite(p.X) && ImageCncOptions.IsFinite(p.Y);
                if (!finite) { issues.Add(new ImageCncValidationIssue(i, "Contour " + i + " có tọa độ không hữu hạn.")); continue; }
                // Fewer than three vertices cannot enclose area.
                if (polygon.Points.Count < 3) { issues.Add(new ImageCncValidationIssue(i, "Contour " + i + " có ít hơn 3 đỉnh.")); continue; }
            }
            else if (primitive is CncCircle circle)
            {
                if (!ImageCncOptions.IsFinite(circle.Center.X) || !ImageCncOptions.IsFinite(circle.Center.Y) || !ImageCncOptions.IsFinite(circle.RadiusMm))
                {
                    issues.Add(new ImageCncValidationIssue(i, "Contour " + i + " có tọa độ không hữu hạn."));
                    continue;
                }
            }
            // Catches degenerate contours, such as a circle of radius 0 or a polygon whose
            // shoelace sum is 0.
            if (!(primitive.AreaMm2 > 0))
            {
                issues.Add(new ImageCncValidationIssue(i, "Contour " + i + " có diện tích bằng không."));
                continue;
            }
            Bounds2d b = primitive.Bounds;
            // A 1e-9 mm tolerance keeps contours that sit exactly on the margin after rounding.
            // Example: on a 200 mm panel with a 2 mm margin, a circle at (3, 100) with radius 1.5
            // has MinX 1.5 < 2 and is reported.
            if (b.MinX < edge - 1e-9 || b.MinY < edge - 1e-9
                || b.MaxX > panelWidthMm - edge + 1e-9 || b.MaxY > panelHeightMm - edge + 1e-9)
                issues.Add(new ImageCncValidationIssue(i, "Contour " + i + " vượt vùng an toàn cách mép tấm " + edge.ToString("0.###") + " mm."));
        }
        return issues;
    }
}
