/*
 * Builds a stripe or wave cut pattern for a panel from a grayscale image. Generate places bands
 * one pitch apart across the panel and samples the tone every step along each band, turning each
 * sample into a stripe width. Kept samples add one point each to the shared left and right edge
 * lists. The first rejected sample, or the end of the band, hands the run to Close, which stitches
 * the two edges into one closed polygon and empties both lists for the next run. Generate then
 * sums the cut area, adds a warning if the entity limit dropped runs, and passes everything to the
 * result factory.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ToolCore.ImageCnc;

/// <summary>
/// Stripe and wave patterns: one stripe per pitch across the panel, sampled every
/// StripeSampleStepMm along it; its width follows the tone, and it breaks where the tone gives less
/// than the minimum feature size. Each unbroken run is one closed cut contour.
/// </summary>
public static class StripePatternGenerator
{
    public static ImageCncResult Generate(GrayImage image, ImageCncOptions options, CancellationToken cancellationToken)
    {
        if (image == null) throw new ArgumentNullException(nameof(image));
        if (options == null) throw new ArgumentNullException(nameof(options));
        options.Validate();

        // u runs along the stripe, v across it.
        bool vertical = options.Pattern == CncPatternKind.VerticalStripes || options.Pattern == CncPatternKind.WaveVertical;
        bool wave = options.Pattern == CncPatternKind.WaveVertical || options.Pattern == CncPatternKind.WaveHorizontal;
        double alongLength = vertical ? options.PanelHeightMm : options.PanelWidthMm;
        double acrossLength = vertical ? options.PanelWidthMm : options.PanelHeightMm;
        double pitch = vertical ? options.EffectivePitchXmm : options.EffectivePitchYmm;
        double step = options.StripeSampleStepMm;
        double edge = options.EdgeMarginMm;
        // Widest a stripe may be: it leaves MinimumWebMm of panel between neighbouring bands and
        // never exceeds MaxFeatureSizeMm. For example, pitch 6, web 1.5 and maximum feature 10
        // give min(4.5, 10) = 4.5.
        double maxWidth = Math.Min(pitch - options.MinimumWebMm, options.MaxFeatureSizeMm);
        // Written as a negation so that a NaN width is rejected as well as a zero or negative one.
        if (!(maxWidth > 0))
            throw new ArgumentException("MinimumWebMm is too large for the selected stripe pitch.");
        double amplitude = wave ? options.WaveAmplitudeMm : 0.0;

        var statistics = new ImageCncStatistics { PanelAreaMm2 = options.PanelWidthMm * options.PanelHeightMm };
        var warnings = new List<string>();
        var primitives = new List<CncPrimitive>();

        // Band centres start at half a pitch and step by a pitch, so the gap at the far side can
        // be anything up to a pitch. Across 20 mm with pitch 6, the centres are 3, 9 and 15 (21 is
        // past the end), leaving 5 mm.
        for (double v = pitch * 0.5; v < acrossLength; v += pitch)
        {
            var left = new List<Point2d>();
            var right = new List<Point2d>();
            double toneSum = 0;
            // The 1e-9 slack lets the last sample land exactly on the far margin despite rounding
            // in the repeated addition of step.
            for (double u = edge; u <= alongLength - edge + 1e-9; u += step)
            {
                cancellationToken.ThrowIfCancellationRequested();
                statistics.CandidateCount++;
                // Wave patterns shift the centre sideways by a sine of the along position. For
                // straight stripes the amplitude is zero and the centre stays at v.
                double centre = v + amplitude * Math.Sin(2.0 * Math.PI * u / options.WaveLengthMm);
                // Tone is averaged over a cell one pitch across and one step along, centred on the
                // sample. The arguments are swapped for vertical stripes so that x stays the
                // across axis.
                double tone = vertical
                    ? ToneMapper.SampleTone(image, options, centre - 0.5 * pitch, u - 0.5 * step, centre + 0.5 * pitch, u + 0.5 * step)
                    : ToneMapper.SampleTone(image, options, u - 0.5 * step, centre - 0.5 * pitch, u + 0.5 * step, centre + 0.5 * pitch);
                // The open ratio is an area share of the pitch band, so it sets the stripe width directly.
                double width = Math.Min(tone * options.MaximumOpenRatio * pitch, maxWidth);
                bool keep = true;
                // With tone 0.5, open ratio 0.8 and pitch 6, the width is 2.4 mm. The sample is
                // dropped if that falls under the minimum feature, if the tone is under the
                // threshold, or if the stripe would cross the edge margin, and a dropped sample
                // ends the current run.
                if (tone < options.ToneThreshold || width < options.MinFeatureSizeMm)
                {
                    statistics.SkippedBelowMinimum++;
                    keep = false;
                }
                else if (centre - 0.5 * width < edge - 1e-9 || centre + 0.5 * width > acrossLength - edge + 1e-9)
                {
                    statistics.SkippedOutsideMargin++;
                    keep = false;
                }
                if (keep)
                {
                    left.Add(Map(vertical, u, centre - 0.5 * width));
                    right.Add(Map(vertical, u, centre + 0.5 * width));
                    toneSum += tone;
                    continue;
                }
                // Closes the run built so far; because Close empties both lists, a second
                // rejection in a row closes nothing. The tone sum restarts with the next run.
                Close(vertical, left, right, toneSum, options, primitives, statistics);
                toneSum = 0;
            }
            // Flushes the run still open when the band ends.
            Close(vertical, left, right, toneSum, options, primitives, statistics);
        }

        for (int i = 0; i < primitives.Count; i++) statistics.CutoutAreaMm2 += primitives[i].AreaMm2;
        if (statistics.SkippedEntityLimit > 0)
            warnings.Add($"Entity limit {options.MaxEntityCount} applied; {statistics.SkippedEntityLimit} stripe runs were removed.");
        return ImageCncResultFactory.Create(options, primitives, statistics, warnings);
    }

    private static Point2d Map(bool vertical, double along, double across) =>
        vertical ? new Point2d(across, along) : new Point2d(along, across);

    /// <summary>Turns the current run into a contour (two samples at least) and starts a new one.</summary>
    private static void Close(bool vertical, List<Point2d> left, List<Point2d> right, double toneSum,
        ImageCncOptions options, List<CncPrimitive> primitives, ImageCncStatistics statistics)
    {
        int count = left.Count;
        // A run needs two samples to enclose any area. A lone sample is counted as below minimum
        // instead, and an empty run does nothing.
        if (count >= 2)
        {
            // Once MaxEntityCount polygons exist, every later run is only counted, so bands
            // earlier across the panel take precedence.
            if (primitives.Count >= options.MaxEntityCount)
            {
                statistics.SkippedEntityLimit++;
            }
            else
            {
                // One side up, the other back down, so the contour is closed and counter-clockwise.
                var points = new List<Point2d>(2 * count);
                // Map swaps the axes for vertical stripes, which flips orientation, so the side
                // taken first is swapped too. For positive widths, either order traces the outline
                // counter-clockwise, and the SignedArea check reverses any list that comes out
                // clockwise.
                var first = vertical ? right : left;
                var second = vertical ? left : right;
                points.AddRange(first);
                for (int i = count - 1; i >= 0; i--) points.Add(second[i]);
                if (CncPolygon.SignedArea(points) < 0) points.Reverse();
                // The centre given to CncPolygon is the plain mean of the vertices, not an area
                // centroid. The tone passed is the run's average over its samples.
                double cx = 0, cy = 0;
                foreach (Point2d p in points) { cx += p.X; cy += p.Y; }
                primitives.Add(new CncPolygon(new Point2d(cx / points.Count, cy / points.Count), points, toneSum / count));
            }
        }
        else if (count == 1)
        {
            statistics.SkippedBelowMinimum++;
        }
        left.Clear();
        right.Clear();
    }
}
