/*
 * Turns a grayscale image into cutout primitives on a rectangular panel and writes them out as DXF
 * or SVG text. Generate validates the options and preprocesses the image, and hands any pattern
 * other than Cells to StripePatternGenerator. For cells it walks the layout samples and maps each
 * sample's local tone to a target hole area that ShapeFactory turns into a primitive. Candidates
 * are rejected for low tone, edge margin or, in jitter, radial and spiral layouts, the minimum
 * web, which is checked through a grid index. PrimitiveSelector then caps the hole count. The
 * exporters write primitives from a finished result; DXF output follows the manufacturing report's
 * cut order and is refused when that report's audit fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ToolCore.ImageCnc;

/// <summary>
/// Stateless entry point; every index, selector and statistics object is created per Generate call,
/// so concurrent calls share nothing here.
/// </summary>
public static class ImageCncEngine
{
    public static ImageCncResult Generate(
        GrayImage image,
        ImageCncOptions options,
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (image == null)
        {
            throw new ArgumentNullException(nameof(image));
        }
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        // Validation must run before preprocessing and layout so both see checked values.
        options.Validate();
        GrayImage working = image.Preprocess(options);
        // Non-cell patterns return here, before the selector, clearance index or statistics below
        // are built.
        if (options.Pattern != CncPatternKind.Cells)
        {
            return StripePatternGenerator.Generate(working, options, cancellationToken);
        }

        var selector = new PrimitiveSelector(
            options.MaxEntityCount,
            options.PanelWidthMm,
            options.PanelHeightMm);

        // Jitter can place a large primitive after the current row or radius has
        // already been passed, so it needs the full clearance neighborhood.
        AcceptedClearanceIndex? clearanceIndex = options.Layout is CncLayoutKind.RandomJitter
            or CncLayoutKind.Radial or CncLayoutKind.Spiral
            ? new AcceptedClearanceIndex(options)
            : null;
        var warnings = new List<string>();
        var statistics = new ImageCncStatistics
        {
            PanelAreaMm2 = options.PanelWidthMm * options.PanelHeightMm
        };

        // Samples are produced lazily, and cancellation is checked once per sample, so a cancel
        // lands between candidates. Each sample either adds one primitive to the selector or
        // raises exactly one skip counter.
        foreach (LayoutSample sample in LayoutGenerator.Generate(options))
        {
            cancellationToken.ThrowIfCancellationRequested();
            statistics.CandidateCount++;
            // The tone window is the sample's cell centred on its point; for example, a sample at
            // (10, 10) with a 4 by 4 cell averages the rectangle from 8 to 12 on both axes.
            double tone = ToneMapper.SampleTone(
                working,
                options,
                sample.X - sample.CellWidth * 0.5,
                sample.Y - sample.CellHeight * 0.5,
                sample.X + sample.CellWidth * 0.5,
                sample.Y + sample.CellHeight * 0.5);
            // Low tone shares the SkippedBelowMinimum counter with primitives that ShapeFactory
            // declines further down.
            if (tone < options.ToneThreshold)
            {
                statistics.SkippedBelowMinimum++;
                continue;
            }

            // The shape may use the cell minus one web width, so a 5 mm cell with a 1 mm web
            // leaves 4 mm.
            double availableWidth = sample.CellWidth - options.MinimumWebMm;
            double availableHeight = sample.CellHeight - options.MinimumWebMm;
            // Each layout gives every sample the same cell size, so this throws on the first
            // sample that passes the tone test; if no sample does, nothing is thrown.
            if (availableWidth <= 0 || availableHeight <= 0)
            {
                throw new ArgumentException("MinimumWebMm is too large for the selected layout spacing.");
            }

            // Worked example: tone 0.5, MaximumOpenRatio 0.6 and a 5 by 4 mm cell give a target
            // area of 0.5 × 0.6 × 20 = 6 mm².
            double targetArea = tone * options.MaximumOpenRatio
                * sample.CellWidth * sample.CellHeight;
            CncPrimitive? primitive = ShapeFactory.Create(
                options.Shape,
                new Point2d(sample.X, sample.Y),
                targetArea,
                availableWidth,
                availableHeight,
                options.MinFeatureSizeMm,
                options.MaxFeatureSizeMm,
                options.RotationDegrees,
                options.ShapeAspect,
                tone);
            if (primitive == null)
            {
                statistics.SkippedBelowMinimum++;
                continue;
            }

            Bounds2d bounds = primitive.Bounds;
            // The 1e-9 slack keeps primitives whose bounds sit exactly on the margin despite
            // floating-point rounding.
            if (bounds.MinX < options.EdgeMarginMm - 1e-9
                || bounds.MinY < options.EdgeMarginMm - 1e-9
                || bounds.MaxX > options.PanelWidthMm - options.EdgeMarginMm + 1e-9
                || bounds.MaxY > options.PanelHeightMm - options.EdgeMarginMm + 1e-9)
            {
                statistics.SkippedOutsideMargin++;
                continue;
            }

            // For the other layouts no neighbour check runs here; spacing then depends only on the
            // cell-minus-web size limit passed to ShapeFactory.
            if (clearanceIndex != null && clearanceIndex.Violates(primitive, options.MinimumWebMm))
            {
                statistics.SkippedMinimumWeb++;
                continue;
            }

            // A primitive is indexed before the selector sees it, and the entity limit may drop it
            // later, so later candidates are tested against every primitive that passed, not only
            // against the final set.
            clearanceIndex?.Add(primitive);
            selector.Add(primitive);
        }

        // The list comes back ordered by centre Y, then X, and this order becomes the result's
        // primitive order.
        List<CncPrimitive> accepted = selector.ToSpatiallySortedList();
        statistics.SkippedEntityLimit = selector.SkippedCount;
        for (int i = 0; i < accepted.Count; i++)
        {
            // The cutout area counts only the primitives that survived the entity limit.
            statistics.CutoutAreaMm2 += accepted[i].AreaMm2;
        }
        if (selector.SkippedCount > 0)
        {
            warnings.Add(
                $"Entity limit {options.MaxEntityCount} applied; "
                + $"{selector.SkippedCount} lower-priority holes were removed "
                + "across the full panel.");
        }

        return ImageCncResultFactory.Create(
            options,
            accepted,
            statistics,
            warnings);
    }

    /// <summary>
    /// Linear exact check used by AcceptedClearanceIndex when the grid cannot be used. A web of
    /// zero or less disables it.
    /// </summary>
    internal static bool ViolatesMinimumWeb(
        CncPrimitive candidate,
        IReadOnlyList<CncPrimitive> accepted,
        double minimumWeb)
    {
        if (minimumWeb <= 0)
        {
            return false;
        }

        // Scans from the newest primitive backwards and returns on the first one that is too
        // close.
        for (int i = accepted.Count - 1; i >= 0; i--)
        {
            if (TooClose(
                candidate,
                candidate.Bounds,
                accepted[i],
                minimumWeb))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Coarse box test first, then the exact distance only for boxes closer than the web. Example:
    /// candidate MinX 10, other MaxX 8 and web 2 give a gap of 2 ≥ 2, so it returns false without
    /// measuring. An exact distance of 1.99999999 plus 1e-8 reaches 2.0, which is not below 2, so
    /// that pair passes as well.
    /// </summary>
    internal static bool TooClose(
        CncPrimitive candidate,
        Bounds2d candidateBounds,
        CncPrimitive other,
        double minimumWeb)
    {
        Bounds2d b = other.Bounds;
        // Axis-aligned coarse rejection. Equality is permitted because callers
        // compare distances with a boundary tolerance.
        if (candidateBounds.MinX - b.MaxX >= minimumWeb
            || b.MinX - candidateBounds.MaxX >= minimumWeb
            || candidateBounds.MinY - b.MaxY >= minimumWeb
            || b.MinY - candidateBounds.MaxY >= minimumWeb)
        {
            return false;
        }
        return Geometry2d.MinimumDistance(candidate, other) + 1e-8 < minimumWeb;
    }
}

/// <summary>
/// Conservative uniform grid over accepted cutout bounding boxes.
/// Expanding by the requested web never produces a false negative for
/// Euclidean distance between axis-aligned bounds. Pathological sizes fall
/// back to the linear exact check through <see cref="ImageCncEngine"/>.
/// </summary>
internal sealed class AcceptedClearanceIndex
{
    /// <summary>
    /// A query spanning more cells than this falls back to the linear scan over all accepted
    /// primitives.
    /// </summary>
    private const long MaximumQueryCells = 4096;

    /// <summary>
    /// Cell side length: the larger pitch plus the largest feature size, for example pitches of 5
    /// and 4 with a 3 mm maximum feature give 8 mm cells.
    /// </summary>
    private readonly double _cell;
    private readonly bool _useGrid;
    private readonly List<CncPrimitive> _accepted = new();
    /// <summary>
    /// One entry per accepted id, holding the last query number that tested it. A primitive stored
    /// in several cells is then tested once per query without clearing a set each time.
    /// </summary>
    private readonly List<int> _stamps = new();
    private readonly Dictionary<long, List<int>> _cells = new();
    /// <summary>
    /// Ids kept out of the grid because the grid is off, their coordinates are out of range or
    /// their box covers more than 64 cells; Violates tests these on every grid query.
    /// </summary>
    private readonly List<int> _unbucketed = new();
    private int _query;

    internal AcceptedClearanceIndex(ImageCncOptions options)
    {
        _cell = Math.Max(options.EffectivePitchXmm, options.EffectivePitchYmm)
            + options.MaxFeatureSizeMm;
        // A NaN, infinite or near-zero cell size turns the grid off: every primitive goes to the
        // unbucketed list and Violates takes the linear path.
        _useGrid = ImageCncOptions.IsFinite(_cell) && _cell > 1e-9;
    }

    internal void Add(CncPrimitive primitive)
    {
        int id = _accepted.Count;
        _accepted.Add(primitive);
        _stamps.Add(0);
        // Stored boxes are not expanded (reach 0); the query box is expanded by the web instead.
        // With 8 mm cells, a box from x = 3 to 9 occupies columns 0 and 1.
        if (!_useGrid || !TryCells(primitive.Bounds, 0, out long x0, out long x1,
            out long y0, out long y1) || ((x1 - x0 + 1) * (y1 - y0 + 1)) > 64)
        {
            _unbucketed.Add(id);
            return;
        }
        for (long x = x0; x <= x1; x++)
        {
            for (long y = y0; y <= y1; y++)
            {
                long key = Key(x, y);
                if (!_cells.TryGetValue(key, out List<int>? bucket))
                {
                    bucket = new List<int>();
                    _cells.Add(key, bucket);
                }
                bucket.Add(id);
            }
        }
    }

    internal bool Violates(CncPrimitive candidate, double minimumWeb)
    {
        if (minimumWeb <= 0)
        {
            return false;
        }
        Bounds2d bounds = candidate.Bounds;
        // The largest absolute coordinate scales the tolerance added to the reach.
        double scale = Math.Max(
            Math.Max(Math.Abs(bounds.MinX), Math.Abs(bounds.MaxX)),
            Math.Max(Math.Abs(bounds.MinY), Math.Abs(bounds.MaxY)));
        // Worked example: a web of 1 and coordinates up to 100 give a reach of 1 + 1e-9 × 102,
        // just over 1, so boxes exactly one web apart still fall in the queried cells.
        double reach = minimumWeb + 1e-9 * (1 + scale + minimumWeb);
        // The fallback checks every accepted primitive, bucketed or not, so unbucketed ones need
        // no separate pass on this path.
        if (!_useGrid || !TryCells(bounds, reach, out long x0, out long x1,
            out long y0, out long y1) || ((x1 - x0 + 1) * (y1 - y0 + 1))
            > MaximumQueryCells)
        {
            return ImageCncEngine.ViolatesMinimumWeb(candidate, _accepted, minimumWeb);
        }
        // A fresh stamp marks this query, so the marks left by earlier queries count as unvisited.
        int stamp = ++_query;
        for (long x = x0; x <= x1; x++)
        {
            for (long y = y0; y <= y1; y++)
            {
                if (!_cells.TryGetValue(Key(x, y), out List<int>? bucket))
                {
                    continue;
                }
                for (int i = 0; i < bucket.Count; i++)
                {
                    int id = bucket[i];
                    if (_stamps[id] == stamp)
                    {
                        continue;
                    }
                    _stamps[id] = stamp;
                    if (ImageCncEngine.TooClose(candidate, bounds,
                        _accepted[id], minimumWeb))
                    {
                        return true;
                    }
                }
            }
        }
        // Unbucketed primitives are in no cell, so the loops above never reach them and they are
        // checked here.
        for (int i = 0; i < _unbucketed.Count; i++)
        {
            if (ImageCncEngine.TooClose(
                candidate,
                bounds,
                _accepted[_unbucketed[i]],
                minimumWeb))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Converts the box, grown by reach on each side, into inclusive cell index ranges using floor,
    /// so MinX −1 with 8 mm cells maps to column −1. It returns false for NaN bounds or any index
    /// of magnitude 1e9 or more, which keeps indices inside the 32-bit halves used by Key.
    /// </summary>
    private bool TryCells(
        Bounds2d bounds,
        double reach,
        out long x0,
        out long x1,
        out long y0,
        out long y1)
    {
        x0 = x1 = y0 = y1 = 0;
        double rawX0 = (bounds.MinX - reach) / _cell;
        double rawX1 = (bounds.MaxX + reach) / _cell;
        double rawY0 = (bounds.MinY - reach) / _cell;
        double rawY1 = (bounds.MaxY + reach) / _cell;
        // Written as negated comparisons so that NaN, which fails every comparison, also returns
        // false.
        if (!(rawX0 <= rawX1) || !(rawY0 <= rawY1)
            || Math.Abs(rawX0) >= 1e9 || Math.Abs(rawX1) >= 1e9
            || Math.Abs(rawY0) >= 1e9 || Math.Abs(rawY1) >= 1e9)
        {
            return false;
        }

        x0 = (long)Math.Floor(rawX0);
        x1 = (long)Math.Floor(rawX1);
        y0 = (long)Math.Floor(rawY0);
        y1 = (long)Math.Floor(rawY1);
        return true;
    }

    /// <summary>
    /// X goes in the high 32 bits and the low 32 bits of Y in the low half. For indices within ±1e9
    /// the two halves do not overlap, so distinct cells get distinct keys.
    /// </summary>
    private static long Key(long x, long y)
    {
        return (x << 32) ^ (y & 0xffffffffL);
    }
}

public static class ImageCncExport
{
    /// <summary>
    /// Uses default manufacturing options and discards the report. An audit failure still throws,
    /// from ToDxfAudited.
    /// </summary>
    public static void WriteDxf(string path, ImageCncResult result)
    {
        WriteDxfValidated(path, result, new ImageCncManufacturingOptions());
    }

    public static ImageCncManufacturingReport WriteDxfValidated(
        string path,
        ImageCncResult result,
        ImageCncManufacturingOptions manufacturingOptions)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Output path is empty.", nameof(path));
        }

        string dxf = ToDxf(result, manufacturingOptions, out var manufacturingReport);
        // The text is fully built and audited before the file is opened, so a rejected audit
        // throws before this call writes anything. The output is UTF-8 without a byte order mark.
        File.WriteAllText(path, dxf, new UTF8Encoding(false));
        return manufacturingReport;
    }

    public static string ToDxf(ImageCncResult result)
    {
        return ToDxf(result, new ImageCncManufacturingOptions(), out _);
    }

    /// <summary>
    /// Analyzes the result against the options, then delegates to ToDxfAudited, which refuses
    /// export when the analysis found errors.
    /// </summary>
    public static string ToDxf(
        ImageCncResult result,
        ImageCncManufacturingOptions manufacturingOptions,
        out ImageCncManufacturingReport manufacturingReport)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }
        if (manufacturingOptions == null)
        {
            throw new ArgumentNullException(nameof(manufacturingOptions));
        }

        manufacturingReport = ImageCncManufacturingValidator.Analyze(
            result,
            manufacturingOptions);
        return ToDxfAudited(result, manufacturingOptions, manufacturingReport);
    }

    public static string ToDxfAudited(
        ImageCncResult result,
        ImageCncManufacturingOptions manufacturingOptions,
        ImageCncManufacturingReport manufacturingReport)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }
        if (manufacturingOptions == null)
        {
            throw new ArgumentNullException(nameof(manufacturingOptions));
        }
        if (manufacturingReport == null)
        {
            throw new ArgumentNullException(nameof(manufacturingReport));
        }
        // Only the counts are compared; CutOrder entries are later used as indexes into
        // Primitives.
        if (manufacturingReport.CutOrder.Count != result.Primitives.Count)
        {
            throw new ArgumentException(
                "Manufacturing report does not belong to this result.",
                nameof(manufacturingReport));
        }
        // The exception carries the first Error-severity message in issue order, or a generic
        // message when none is listed.
        if (!manufacturingReport.CanExport)
        {
            string firstError = "Unknown manufacturing error.";
            for (int i = 0; i < manufacturingReport.Issues.Count; i++)
            {
                if (manufacturingReport.Issues[i].Severity
                    == CncManufacturingIssueSeverity.Error)
                {
                    firstError = manufacturingReport.Issues[i].Message;
                    break;
                }
            }
            throw new InvalidOperationException(
                $"DXF rejected by manufacturing audit ({manufacturingReport.ErrorCount} error): "
                + firstError);
        }

        // The capacity is a size estimate that avoids repeated buffer growth on large results.
        var dxf = new StringBuilder(4096 + result.Primitives.Count * 160);
        Pair(dxf, 0, "SECTION"); Pair(dxf, 2, "HEADER");
        Pair(dxf, 9, "$ACADVER"); Pair(dxf, 1, "AC1009");
        Pair(dxf, 9, "$INSUNITS"); Pair(dxf, 70, "4");
        Pair(dxf, 9, "$MEASUREMENT"); Pair(dxf, 70, "1");
        Pair(dxf, 9, "$LUNITS"); Pair(dxf, 70, "2");
        Pair(dxf, 9, "$LUPREC"); Pair(dxf, 70, "6");
        Pair(dxf, 9, "$EXTMIN"); Pair(dxf, 10, 0d); Pair(dxf, 20, 0d);
        Pair(dxf, 30, 0d);
        Pair(dxf, 9, "$EXTMAX"); Pair(dxf, 10, result.PanelWidthMm);
        Pair(dxf, 20, result.PanelHeightMm); Pair(dxf, 30, 0d);
        Pair(dxf, 0, "ENDSEC");
        // The layer table sits between the header and entities sections, and it defines the CUT
        // and PANEL layers that the entities reference.
        WriteLayerTable(dxf);
        Pair(dxf, 0, "SECTION"); Pair(dxf, 2, "ENTITIES");
        Pair(dxf, 999, "Units=millimeters; inner contours first; panel boundary last");
        Pair(dxf, 999, $"Process={manufacturingReport.Process}; readiness={manufacturingReport.Readiness}; decimals={manufacturingOptions.CoordinateDecimals}; hash={result.GeometryHash}");
        // Entities follow the report's cut order, not the result's list order; an entry whose
        // primitive is neither a circle nor a polygon emits nothing.
        for (int order = 0; order < manufacturingReport.CutOrder.Count; order++)
        {
            int sourceIndex = manufacturingReport.CutOrder[order];
            CncPrimitive primitive = result.Primitives[sourceIndex];
            if (primitive is CncCircle circle)
            {
                Pair(dxf, 0, "CIRCLE");
                Pair(dxf, 8, "CUT");
                // Circle coordinates and radii are rounded to the configured decimals, unlike the
                // header extents, which use full precision.
                Pair(dxf, 10, circle.Center.X, manufacturingOptions.CoordinateDecimals);
                Pair(dxf, 20, circle.Center.Y, manufacturingOptions.CoordinateDecimals);
                Pair(dxf, 30, 0d, manufacturingOptions.CoordinateDecimals);
                Pair(dxf, 40, circle.RadiusMm, manufacturingOptions.CoordinateDecimals);
            }
            else if (primitive is CncPolygon polygon)
            {
                // Polygons are written clockwise and the panel outline counter-clockwise, whatever
                // winding the stored points have.
                WriteClosedPolyline(
                    dxf,
                    "CUT",
                    polygon.Points,
                    clockwise: true,
                    manufacturingOptions.CoordinateDecimals);
            }
        }
        // The optional outline is written after every cut, as the last entity.
        if (manufacturingOptions.IncludePanelBoundary)
        {
            WriteClosedPolyline(dxf, "PANEL", new[]
            {
                new Point2d(0, 0),
                new Point2d(result.PanelWidthMm, 0),
                new Point2d(result.PanelWidthMm, result.PanelHeightMm),
                new Point2d(0, result.PanelHeightMm)
            }, clockwise: false, manufacturingOptions.CoordinateDecimals);
        }
        Pair(dxf, 0, "ENDSEC"); Pair(dxf, 0, "EOF");
        return dxf.ToString();
    }

    public static void WriteSvg(string path, ImageCncResult result)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Output path is empty.", nameof(path));
        }
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        File.WriteAllText(path, ToSvg(result), new UTF8Encoding(false));
    }

    /// <summary>
    /// Unlike DXF, SVG uses full-precision numbers, follows the Primitives list order and not a cut
    /// order, runs no manufacturing audit and always draws the panel rectangle.
    /// </summary>
    public static string ToSvg(ImageCncResult result)
    {
        if (result == null)
        {
            throw new ArgumentNullException(nameof(result));
        }

        string width = Number(result.PanelWidthMm);
        string height = Number(result.PanelHeightMm);
        var svg = new StringBuilder(
            4096 + result.Primitives.Count * 120);
        // Flip the SVG Y axis so the drawing matches the bottom-left panel
        // coordinate convention used by the image-CNC options and DXF exporters.
        svg.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n")
            .Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"")
            .Append(width).Append("mm\" height=\"").Append(height)
            .Append("mm\" viewBox=\"0 0 ").Append(width)
            .Append(' ').Append(height).Append("\">\n")
            .Append("  <g transform=\"translate(0 ").Append(height)
            .Append(") scale(1 -1)\" ")
            .Append("fill=\"none\" stroke=\"#000\" stroke-width=\"0.1\">\n")
            .Append("    <rect x=\"0\" y=\"0\" width=\"").Append(width)
            .Append("\" height=\"").Append(height).Append("\" data-layer=\"PANEL\"/>\n");
        for (int i = 0; i < result.Primitives.Count; i++)
        {
            if (result.Primitives[i] is CncCircle circle)
            {
                svg.Append("    <circle cx=\"").Append(Number(circle.Center.X))
                    .Append("\" cy=\"").Append(Number(circle.Center.Y))
                    .Append("\" r=\"").Append(Number(circle.RadiusMm))
                    .Append("\" data-layer=\"CUT\"/>\n");
            }
            else if (result.Primitives[i] is CncPolygon polygon)
            {
                svg.Append("    <polygon points=\"");
                for (int j = 0; j < polygon.Points.Count; j++)
                {
                    if (j > 0)
                    {
                        svg.Append(' ');
                    }
                    svg.Append(Number(polygon.Points[j].X)).Append(',')
                        .Append(Number(polygon.Points[j].Y));
                }
                svg.Append("\" data-layer=\"CUT\"/>\n");
            }
        }
        svg.Append("  </g>\n</svg>\n");
        return svg.ToString();
    }

    /// <summary>
    /// The layer count written in the table header must match the two WriteLayer calls below.
    /// </summary>
    private static void WriteLayerTable(StringBuilder dxf)
    {
        Pair(dxf, 0, "SECTION"); Pair(dxf, 2, "TABLES");
        Pair(dxf, 0, "TABLE"); Pair(dxf, 2, "LAYER"); Pair(dxf, 70, "2");
        WriteLayer(dxf, "CUT", 1);
        WriteLayer(dxf, "PANEL", 5);
        Pair(dxf, 0, "ENDTAB"); Pair(dxf, 0, "ENDSEC");
    }

    private static void WriteLayer(StringBuilder dxf, string name, int color)
    {
        Pair(dxf, 0, "LAYER"); Pair(dxf, 2, name); Pair(dxf, 70, "0");
        Pair(dxf, 62, color.ToString(CultureInfo.InvariantCulture));
        Pair(dxf, 6, "CONTINUOUS");
    }

    /// <summary>
    /// Reverses the vertex order when the signed area's sign disagrees with the requested winding:
    /// clockwise reverses on positive area, counter-clockwise on negative area, and zero area keeps
    /// the input order. The first point is not repeated at the end.
    /// </summary>
    private static void WriteClosedPolyline(
        StringBuilder dxf,
        string layer,
        IReadOnlyList<Point2d> points,
        bool clockwise,
        int coordinateDecimals)
    {
        // Old-style POLYLINE has full R12 support
        Pair(dxf, 0, "POLYLINE"); Pair(dxf, 8, layer);
        Pair(dxf, 66, "1"); Pair(dxf, 70, "1");
        bool reverse = clockwise
            ? CncPolygon.SignedArea(points) > 0
            : CncPolygon.SignedArea(points) < 0;
        for (int pointIndex = 0; pointIndex < points.Count; pointIndex++)
        {
            int index = reverse ? points.Count - 1 - pointIndex : pointIndex;
            Pair(dxf, 0, "VERTEX"); Pair(dxf, 8, layer);
            Pair(dxf, 10, points[index].X, coordinateDecimals);
            Pair(dxf, 20, points[index].Y, coordinateDecimals);
            Pair(dxf, 30, 0d, coordinateDecimals);
        }
        // SEQEND closes the vertex list that the POLYLINE header opened.
        Pair(dxf, 0, "SEQEND"); Pair(dxf, 8, layer);
    }

    /// <summary>
    /// Each group code and its value go on separate lines ending in '\n', formatted with the
    /// invariant culture so decimal separators do not depend on locale.
    /// </summary>
    private static void Pair(StringBuilder target, int code, string value)
    {
        target.Append(code.ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append(value).Append('\n');
    }

    private static void Pair(StringBuilder target, int code, double value)
    {
        Pair(target, code, Number(value));
    }

    private static void Pair(
        StringBuilder target,
        int code,
        double value,
        int decimals)
    {
        Pair(target, code, Number(value, decimals));
    }

    /// <summary>
    /// Up to 15 decimals with trailing zeros dropped, so 2.5 gives "2.5" and 3.0 gives "3".
    /// </summary>
    private static string Number(double value)
    {
        return value.ToString("0.###############", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds half away from zero at the given decimals. With 3 decimals, 1.23456 becomes 1234.56,
    /// then 1235, then 1.235, and −0.0004 rounds to zero.
    /// </summary>
    private static string Number(double value, int decimals)
    {
        double scale = Math.Pow(10, decimals);
        value = Math.Round(value * scale, MidpointRounding.AwayFromZero) / scale;
        // Any result that rounds to zero, including negative zero, is replaced by plain 0 so it is
        // written as "0".
        if (Math.Abs(value) < 0.5 / scale)
        {
            value = 0;
        }
        string format = decimals == 0 ? "0" : "0." + new string('#', decimals);
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// One layout candidate: the centre point plus the cell size that sets both its tone window and its
/// available shape size.
/// </summary>
internal readonly struct LayoutSample
{
    internal LayoutSample(double x, double y, double cellWidth, double cellHeight)
    {
        X = x;
        Y = y;
        CellWidth = cellWidth;
        CellHeight = cellHeight;
    }
    internal double X { get; }
    internal double Y { get; }
    internal double CellWidth { get; }
    internal double CellHeight { get; }
}

/// <summary>
/// Keeps at most maximumCount primitives. Above that limit the output mixes the best primitive of
/// each spatial bucket with the globally highest priorities, so sparse regions of the panel keep
/// holes.
/// </summary>
internal sealed class PrimitiveSelector
{
    private sealed class SpatialEntry
    {
        internal SpatialEntry(CncPrimitive primitive, double priority)
        {
            Primitive = primitive;
            Priority = priority;
        }
        internal CncPrimitive Primitive { get; }
        internal double Priority { get; }
    }
    private readonly int _maximumCount;
    private readonly double _panelWidth;
    private readonly double _panelHeight;
    private readonly int _bucketColumns;
    private readonly int _bucketRows;
    /// <summary>
    /// Counts every Add call, including primitives the heap rejected.
    /// </summary>
    private int _seenCount;
    /// <summary>
    /// Min-heap on priority holding the current top maximumCount primitives; its root is the
    /// weakest kept entry.
    /// </summary>
    private readonly PriorityQueue<CncPrimitive, double> _queue = new();
    /// <summary>
    /// Best entry per bucket, which may be a primitive the heap has already evicted.
    /// </summary>
    private readonly Dictionary<int, SpatialEntry> _spatialBest = new();

    internal PrimitiveSelector(
        int maximumCount,
        double panelWidth,
        double panelHeight)
    {
        _maximumCount = maximumCount;
        _panelWidth = panelWidth;
        _panelHeight = panelHeight;
        // Spatial buckets guarantee a physical panel representation while
        // preserving the CPU/output performance of a bounded heap. The area
        // ratio keeps the cell count close to the requested hole count.
        double ratio = panelWidth / panelHeight;
        _bucketColumns = Math.Min(
            maximumCount,
            Math.Max(1, (int)Math.Ceiling(Math.Sqrt(maximumCount * ratio))));
        // Integer division keeps columns × rows at or below maximumCount, so the bucket winners
        // alone never exceed the limit.
        _bucketRows = Math.Max(1, maximumCount / _bucketColumns);
    }

    internal int SkippedCount => Math.Max(0, _seenCount - _maximumCount);

    internal void Add(CncPrimitive primitive)
    {
        _seenCount++;
        // Priority is the tone plus a position hash scaled into [0, 1e-7]. Equal tones then order
        // deterministically by position without outweighing real tone differences.
        double priority = primitive.Tone + SpatialTieBreaker(primitive.Center) * 1e-7;
        int bucket = Bucket(primitive.Center);
        // Ties keep the earlier entry, because only a strictly higher priority replaces it.
        if (!_spatialBest.TryGetValue(bucket, out SpatialEntry? current)
            || priority > current.Priority)
        {
            _spatialBest[bucket] = new SpatialEntry(primitive, priority);
        }

        if (_queue.Count < _maximumCount)
        {
            _queue.Enqueue(primitive, priority);
            return;
        }
        // Once the heap is full, a newcomer replaces the root only when it is strictly better;
        // otherwise it is dropped from the heap but may still be a bucket winner.
        _queue.TryPeek(out _, out double smallest);
        if (priority > smallest)
        {
            _queue.Dequeue();
            _queue.Enqueue(primitive, priority);
        }
    }

    internal List<CncPrimitive> ToSpatiallySortedList()
    {
        var list = new List<CncPrimitive>(_queue.Count);
        // At or under the limit nothing was evicted, so the heap holds every primitive that was
        // added.
        if (_seenCount <= _maximumCount)
        {
            foreach ((CncPrimitive primitive, _) in _queue.UnorderedItems)
            {
                list.Add(primitive);
            }
        }
        else
        {
            // First pass keeps the panel physically represented even for
            // coarse grids.
            HashSet<CncPrimitive> included = new();
            foreach (SpatialEntry entry in _spatialBest.Values)
            {
                if (list.Count >= _maximumCount)
                {
                    break;
                }
                if (included.Add(entry.Primitive))
                {
                    list.Add(entry.Primitive);
                }
            }
            // Second pass fills any remaining slots globally by priority. These
            // bounded vectors are allocated once at export, not in the hot loop.
            var remaining = new List<SpatialEntry>(_queue.Count);
            foreach ((CncPrimitive primitive, double priority) in _queue.UnorderedItems)
            {
                remaining.Add(new SpatialEntry(primitive, priority));
            }
            // Descending priority, so the second pass takes the strongest remaining heap entries
            // first.
            remaining.Sort(
                (first, second) => second.Priority.CompareTo(first.Priority));
            // The included set stops a bucket winner from being added a second time.
            for (int i = 0; i < remaining.Count && list.Count < _maximumCount; i++)
            {
                if (included.Add(remaining[i].Primitive))
                {
                    list.Add(remaining[i].Primitive);
                }
            }
        }

        // The final order is by centre Y, then by X, independent of priority or selection pass.
        list.Sort((first, second) =>
        {
            int comparison = first.Center.Y.CompareTo(second.Center.Y);
            return comparison == 0 ? first.Center.X.CompareTo(second.Center.X)
                : comparison;
        });
        return list;
    }

    /// <summary>
    /// Maps a centre to a row-major bucket index, clamping to the grid edges, so x equal to the
    /// panel width lands in the last column and negative coordinates in column 0.
    /// </summary>
    private int Bucket(Point2d point)
    {
        int column = Math.Min(
            _bucketColumns - 1,
            Math.Max(0, (int)(point.X / _panelWidth * _bucketColumns)));
        int row = Math.Min(
            _bucketRows - 1,
            Math.Max(0, (int)(point.Y / _panelHeight * _bucketRows)));
        return row * _bucketColumns + column;
    }

    /// <summary>
    /// Rounds coordinates to thousandths of a millimetre and mixes them with multiply-xor steps, so
    /// the same point always gives the same value.
    /// </summary>
    private static double SpatialTieBreaker(Point2d point)
    {
        uint x = (uint)Math.Round(point.X * 1000.0);
        uint y = (uint)Math.Round(point.Y * 1000.0);
        uint h = unchecked(x * 0x9E3779B1u) ^ unchecked(y * 0x85EBCA77u);
        h = unchecked((h ^ (h >> 16)) * 0x7FEB352Du);
        // Keeps the low 24 bits and divides by 2^24 − 1, giving a value from 0 to 1.
        return ((h ^ (h >> 15)) & 0xFFFFFFu) / 16777215.0;
    }
}

internal static class LayoutGenerator
{
    /// <summary>
    /// Only Radial and Spiral have their own generators; every other layout kind goes through Rows.
    /// </summary>
    internal static IEnumerable<LayoutSample> Generate(ImageCncOptions options)
    {
        return options.Layout switch
        {
            CncLayoutKind.Radial => Radial(options),
            CncLayoutKind.Spiral => Spiral(options),
            _ => Rows(options)
        };
    }

    /// <summary>
    /// Hexagonal rows are pitchY × √3 / 2 apart, so a 10 mm pitch gives 8.66 mm. The first row sits
    /// half a step in, and each sample reports pitchX by the row step as its cell.
    /// </summary>
    private static IEnumerable<LayoutSample> Rows(ImageCncOptions options)
    {
        double pitchX = options.EffectivePitchXmm;
        double pitchY = options.EffectivePitchYmm;
        double rowStep = options.Layout == CncLayoutKind.Hexagonal
            ? pitchY * Math.Sqrt(3) * 0.5
            : pitchY;
        // A fixed seed makes jitter repeat for equal options; the generator is drawn from only in
        // the jitter layout.
        var random = new Random(options.RandomSeed);
        int row = 0;
        for (double y = rowStep * 0.5; y < options.PanelHeightMm; y += rowStep, row++)
        {
            // Only hexagonal and staggered layouts shift odd rows by half a pitch. Rectangular and jitter
            // keep columns aligned.
            double offset = options.Layout is CncLayoutKind.Rectangular
                or CncLayoutKind.RandomJitter
                || (row & 1) == 0 ? 0 : pitchX * 0.5;
            // The loop stops before the panel width, so on a 100 mm panel with a 10 mm pitch,
            // unshifted rows get x = 5 to 95 (ten samples) and shifted rows get x = 10 to 90 (nine
            // samples).
            for (double x = pitchX * 0.5 + offset;
                x < options.PanelWidthMm; x += pitchX)
            {
                double jx = x;
                double jy = y;
                if (options.Layout == CncLayoutKind.RandomJitter)
                {
                    // The offset is at most Jitter times half a pitch on each axis, for example ±5
                    // mm for Jitter 1 and a 10 mm pitch. Points can leave the panel; the margin
                    // check in Generate rejects those.
                    jx += (random.NextDouble() * 2 - 1) * options.Jitter * pitchX * 0.5;
                    jy += (random.NextDouble() * 2 - 1) * options.Jitter * rowStep * 0.5;
                }
                yield return new LayoutSample(jx, jy, pitchX, rowStep);
            }
        }
    }

    /// <summary>
    /// Yields the centre, then rings at multiples of pitchY out to half the panel diagonal. Each
    /// ring gets round(2πr / pitchX) points with a minimum of 6, so r = 10 and pitchX = 5 give
    /// round(12.57) = 13.
    /// </summary>
    private static IEnumerable<LayoutSample> Radial(ImageCncOptions options)
    {
        double pitchX = options.EffectivePitchXmm;
        double pitchY = options.EffectivePitchYmm;
        double centerX = options.PanelWidthMm * 0.5;
        double centerY = options.PanelHeightMm * 0.5;
        yield return new LayoutSample(centerX, centerY, pitchX, pitchY);
        double maxRadius = 0.5 * Math.Sqrt(
            options.PanelWidthMm * options.PanelWidthMm
            + options.PanelHeightMm * options.PanelHeightMm);
        int ring = 1;
        for (double radius = pitchY; radius <= maxRadius; radius += pitchY, ring++)
        {
            int count = Math.Max(6, (int)Math.Round(
                2 * Math.PI * radius / pitchX));
            // Even rings turn by half an angular step so their points sit between those of
            // neighbouring rings.
            double offset = (ring & 1) == 0 ? Math.PI / count : 0;
            for (int i = 0; i < count; i++)
            {
                double angle = offset + i * Math.PI * 2 / count;
                double x = centerX + radius * Math.Cos(angle);
                double y = centerY + radius * Math.Sin(angle);
                // Off-panel ring points are dropped here, so they never reach Generate's candidate
                // count.
                if (x >= 0 && x <= options.PanelWidthMm
                    && y >= 0 && y <= options.PanelHeightMm)
                {
                    yield return new LayoutSample(x, y, pitchX, pitchY);
                }
            }
        }
    }

    /// <summary>
    /// Follows an Archimedean spiral r = pitchY × angle / 2π, so turns are pitchY apart, and
    /// advances the angle by about pitchX of arc per step.
    /// </summary>
    private static IEnumerable<LayoutSample> Spiral(ImageCncOptions options)
    {
        double pitchX = options.EffectivePitchXmm;
        double pitchY = options.EffectivePitchYmm;
        double centerX = options.PanelWidthMm * 0.5;
        double centerY = options.PanelHeightMm * 0.5;
        double maxRadius = 0.5 * Math.Sqrt(
            options.PanelWidthMm * options.PanelWidthMm
            + options.PanelHeightMm * options.PanelHeightMm);
        double angle = 0;
        double radius = 0;
        // Caps the number of iterations, which stops the spiral from running away when pitches are
        // very small. The cap is raised to the step count the spiral needs to reach maxRadius.
        int guard = Math.Max(options.MaxEntityCount * 8, 1000);
        // Estimates the steps as disc area over cell area plus a start-up term. With maxRadius 50
        // and both pitches 5: π × 2500 / 25 = 314.16, plus 2π = 6.28, ceiled to 321, plus 2 gives
        // 323, under the 1000 floor.
        double needed = Math.Ceiling(Math.PI * maxRadius * maxRadius / (pitchX * pitchY)
            + 2 * Math.PI * pitchX / pitchY) + 2;
        if (needed > guard)
        {
            // Large estimates raise the guard, capped at int.MaxValue.
            guard = (int)Math.Min(int.MaxValue, needed);
        }
        for (int count = 0; radius <= maxRadius && count < guard; count++)
        {
            double x = centerX + radius * Math.Cos(angle);
            double y = centerY + radius * Math.Sin(angle);
            if (x >= 0 && x <= options.PanelWidthMm
                && y >= 0 && y <= options.PanelHeightMm)
            {
                yield return new LayoutSample(x, y, pitchX, pitchY);
            }
            // Near the centre the radius is below pitchX, so the step is capped at 1 radian
            // instead of growing without bound as the radius nears zero.
            double step = pitchX / Math.Max(radius, pitchX);
            angle += step;
            // Resynchronizing to the true spiral radius stops long runs from
            // drifting away from the selected X/Y pitch.
            radius = pitchY * angle / (2 * Math.PI);
        }
    }
}

internal static class ToneMapper
{
    /// <summary>
    /// Normalizes the window to 0..1 panel fractions, averages the image there, then applies
    /// contrast about 0.5 and gamma. Example: an average of 0.8 with contrast 0.5 gives 0.5 + 0.3 ×
    /// 1.5 = 0.95; with gamma 1 and Invert false the returned tone is 0.05, and with Invert true it
    /// is 0.95.
    /// </summary>
    internal static double SampleTone(
        GrayImage image,
        ImageCncOptions options,
        double x0,
        double y0,
        double x1,
        double y1)
    {
        double tone = image.SamplePanelAverage(
            Clamp01(x0 / options.PanelWidthMm),
            Clamp01(y0 / options.PanelHeightMm),
            Clamp01(x1 / options.PanelWidthMm),
            Clamp01(y1 / options.PanelHeightMm),
            options.PanelWidthMm,
            options.PanelHeightMm,
            options.FitMode,
            options.SamplesPerAxis);
        tone = Clamp01(0.5 + (tone - 0.5) * (1.0 + options.Contrast));
        tone = Clamp01(Math.Pow(tone, options.Gamma));
        return options.Invert ? tone : 1.0 - tone;
    }

    /// <summary>
    /// NaN fails both comparisons and is returned unchanged.
    /// </summary>
    internal static double Clamp01(double value)
    {
        if (value < 0)
        {
            return 0;
        }
        return value > 1 ? 1 : value;
    }
}
