/*
 * Holds a grayscale raster of doubles clamped to [0,1] and builds new rasters from it without
 * changing the original. Preprocess chains RotateAndFlip, BoxBlur and a per-pixel tone pass. Each
 * step returns a fresh image, or the same instance when it has nothing to do. SamplePanelAverage
 * maps a rectangle of a panel's unit square onto the source through fit or fill rules.
 * AverageBilinear then integrates the bilinear surface over that footprint exactly, weighting edge
 * pixels with BuildAxis and reading the interior from a lazily built summed-area table. Panel area
 * the image does not reach counts as white.
 */
using System;
using System.Threading;

namespace ToolCore.ImageCnc;

/// <summary>Immutable luminance raster in [0,1]: 0 is black, 1 is white.</summary>
public sealed class GrayImage
{
    private readonly double[] _pixels;
    /// <summary>
    /// Size of the stack buffers for per-axis edge weights in AverageBilinear; BuildAxis does not
    /// store entries beyond this count.
    /// </summary>
    private const int AxisSlots = 2 * 3;
    /// <summary>
    /// Summed-area table of _pixels, null until IntegralTable first needs it, then shared by every
    /// later sample.
    /// </summary>
    private double[] _integral;

    /// <summary>
    /// With takeOwnership true the caller's array becomes the storage and is sanitized in place, so
    /// the caller must not keep using it; otherwise a copy is taken. Non-finite samples become 1.0
    /// (white) and the rest are clamped to [0,1], so every other method can rely on that range.
    /// </summary>
    public GrayImage(int width, int height, double[] pixels, bool takeOwnership = false)
    {
        if (width < 1) throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 1) throw new ArgumentOutOfRangeException(nameof(height));
        if (pixels == null) throw new ArgumentNullException(nameof(pixels));
        // checked makes an overflowing product throw instead of wrapping to a small count that
        // might happen to match.
        if (pixels.Length != checked(width * height))
            throw new ArgumentException("Pixel count does not match width and height.", nameof(pixels));

        Width = width;
        Height = height;
        _pixels = takeOwnership ? pixels : (double[])pixels.Clone();
        for (int i = 0; i < _pixels.Length; i++)
        {
            double value = _pixels[i];
            if (!ImageCncOptions.IsFinite(value)) value = 1.0;
            _pixels[i] = Clamp01(value);
        }
    }

    /// <summary>
    /// Stores the array with no copy or clamp. RotateAndFlip's three-argument call binds here ahead
    /// of the public overload with an optional parameter, which is sound because it only permutes
    /// values that are already clamped.
    /// </summary>
    private GrayImage(int width, int height, double[] trustedPixels)
    {
        Width = width;
        Height = height;
        _pixels = trustedPixels;
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Row-major: pixel (x, y) is stored at y * Width + x.
    /// </summary>
    public double this[int x, int y] => _pixels[checked(y * Width + x)];
    public double[] CopyPixels() => (double[])_pixels.Clone();

    /// <summary>
    /// The gray is clamped first, so 1.4 gives an all-white image.
    /// </summary>
    public static GrayImage Constant(int width, int height, double gray)
    {
        var pixels = new double[checked(width * height)];
        gray = Clamp01(gray);
        for (int i = 0; i < pixels.Length; i++) pixels[i] = gray;
        return new GrayImage(width, height, pixels, takeOwnership: true);
    }

    /// <summary>Applies rotate/flip, blur, detail boost, brightness, posterize and threshold in that order.</summary>
    public GrayImage Preprocess(ImageCncOptions options)
    {
        if (options == null) throw new ArgumentNullException(nameof(options));
        // Orientation comes first so blur radii and the tone pass act on the final orientation; an
        // identity orientation returns this instance.
        var oriented = RotateAndFlip(options.ImageRotationQuarterTurns, options.FlipHorizontal, options.FlipVertical);
        if (options.BlurRadiusPixels > 0) oriented = oriented.BoxBlur(options.BlurRadiusPixels);

        // Values within 1e-12 of zero count as off, and a negative BinaryThreshold disables
        // thresholding. With nothing active, the oriented and possibly blurred image is returned
        // as it is.
        bool transform = Math.Abs(options.Brightness) > 1e-12
                      || options.DetailBoost > 1e-12
                      || options.PosterizeLevels > 0
                      || options.BinaryThreshold >= 0;
        if (!transform) return oriented;

        // Detail boost is an unsharp mask: a pixel moves away from its box-blurred mean by
        // DetailBoost times the difference, e.g. value 0.6, mean 0.5 and boost 2 give 0.8.
        var blurred = options.DetailBoost > 1e-12
            ? oriented.BoxBlur(options.DetailRadiusPixels)
            : null;
        var result = new double[checked(oriented.Width * oriented.Height)];

        for (int y = 0; y < oriented.Height; y++)
        {
            for (int x = 0; x < oriented.Width; x++)
            {
                double value = oriented[x, y];
                if (blurred != null) value += options.DetailBoost * (value - blurred[x, y]);
                // Brightness is added after the boost and the sum is clamped, so posterize and
                // threshold see values in [0,1].
                value = Clamp01(value + options.Brightness);

                if (options.PosterizeLevels > 0)
                {
                    // Snaps to PosterizeLevels evenly spaced grays: with 4 levels the step is 1/3,
                    // so 0.4 becomes round(1.2) / 3 = 0.333. Math.Round rounds exact midpoints to
                    // even by default.
                    double maximumBucket = options.PosterizeLevels - 1.0;
                    value = Math.Round(value * maximumBucket) / maximumBucket;
                }

                // Runs last, on the posterized value; a value equal to the threshold becomes
                // white.
                if (options.BinaryThreshold >= 0)
                    value = value >= options.BinaryThreshold ? 1.0 : 0.0;

                result[y * oriented.Width + x] = value;
            }
        }

        return new GrayImage(oriented.Width, oriented.Height, result, takeOwnership: true);
    }

    public GrayImage RotateAndFlip(int quarterTurnsClockwise, bool flipHorizontal, bool flipVertical)
    {
        // Reduces any count to 0..3, so -1 means three clockwise quarter turns.
        int turns = NormalizeQuarterTurns(quarterTurnsClockwise);
        if (turns == 0 && !flipHorizontal && !flipVertical) return this;

        // Odd turn counts swap the output dimensions.
        int outWidth = (turns & 1) == 0 ? Width : Height;
        int outHeight = (turns & 1) == 0 ? Height : Width;
        var output = new double[checked(outWidth * outHeight)];

        for (int y = 0; y < outHeight; y++)
        {
            for (int x = 0; x < outWidth; x++)
            {
                // Flips are applied in output space, then the switch maps that display position
                // back to a source pixel. With one turn, output (Height - 1, 0), the top-right,
                // reads source (0, 0).
                int displayX = flipHorizontal ? outWidth - 1 - x : x;
                int displayY = flipVertical ? outHeight - 1 - y : y;
                int sourceX, sourceY;
                switch (turns)
                {
                    case 1: sourceX = displayY; sourceY = Height - 1 - displayX; break;
                    case 2: sourceX = Width - 1 - displayX; sourceY = Height - 1 - displayY; break;
                    case 3: sourceX = Width - 1 - displayY; sourceY = displayX; break;
                    default: sourceX = displayX; sourceY = displayY; break;
                }

                output[y * outWidth + x] = _pixels[sourceY * Width + sourceX];
            }
        }

        return new GrayImage(outWidth, outHeight, output);
    }

    /// <summary>Separable clamped-edge box blur in O(W·H), independent of radius.</summary>
    public GrayImage BoxBlur(int radiusPixels)
    {
        // A negative radius throws and a zero radius returns this instance.
        if (radiusPixels < 0) throw new ArgumentOutOfRangeException(nameof(radiusPixels));
        if (radiusPixels == 0) return this;

        var horizontal = new double[checked(Width * Height)];
        var result = new double[horizontal.Length];
        // Each pass slides a 2r+1 window with one subtraction and one addition per pixel, so cost
        // does not grow with the radius. Clamped indices repeat the edge pixel: with r = 1 the
        // window at x = 0 reads pixels 0, 0 and 1.
        int window = radiusPixels * 2 + 1;

        for (int y = 0; y < Height; y++)
        {
            // Primes the sum with the window centred on x = 0.
            double sum = 0;
            int row = y * Width;
            for (int dx = -radiusPixels; dx <= radiusPixels; dx++)
                sum += _pixels[row + ClampIndex(dx, Width)];

            for (int x = 0; x < Width; x++)
            {
                horizontal[row + x] = sum / window;
                // After storing x, drops the pixel leaving on the left and adds the one entering
                // at x + r + 1, giving the window for x + 1.
                sum -= _pixels[row + ClampIndex(x - radiusPixels, Width)];
                sum += _pixels[row + ClampIndex(x + radiusPixels + 1, Width)];
            }
        }

        // The same sliding window runs down each column of the horizontal result, giving the mean
        // over a (2r+1)-square.
        for (int x = 0; x < Width; x++)
        {
            double sum = 0;
            for (int dy = -radiusPixels; dy <= radiusPixels; dy++)
                sum += horizontal[ClampIndex(dy, Height) * Width + x];

            for (int y = 0; y < Height; y++)
            {
                result[y * Width + x] = sum / window;
                sum -= horizontal[ClampIndex(y - radiusPixels, Height) * Width + x];
                sum += horizontal[ClampIndex(y + radiusPixels + 1, Height) * Width + x];
            }
        }

        return new GrayImage(Width, Height, result, takeOwnership: true);
    }

    /// <summary>Exact antialiased integral of the source-image footprint over one unit tile, including cover mode.</summary>
    internal double SamplePanelAverage(double u0, double v0, double u1, double v1,
        double panelWidth, double panelHeight, ImageFitMode fitMode, int samplesPerAxis)
    {
        // Reorders swapped bounds so the interval maths below can assume low ≤ high.
        if (u1 < u0) { double t = u0; u0 = u1; u1 = t; }
        if (v1 < v0) { double t = v0; v0 = v1; v1 = t; }

        double imageAspect = (double)Width / Height;
        double panelAspect = panelWidth / panelHeight;
        // Two independent affine maps: the source* set maps the panel u interval to source x, and
        // the panel* set maps the flipped v interval to source y. Each has a keep range outside
        // which the panel shows no image. The defaults are identity with nothing cut away.
        double sourceScale = 1.0, sourceOffset = 0.0;
        double sourceKeepLow = double.NegativeInfinity, sourceKeepHigh = double.PositiveInfinity;
        double panelScale = 1.0, panelOffset = 0.0;
        double panelKeepLow = double.NegativeInfinity, panelKeepHigh = double.PositiveInfinity;

        // Fit letterboxes. For an image wider than the panel, a 2:1 image on a square panel gives
        // usedHeight 0.5, offset 0.25, scale 2 and panelOffset -0.5. Panel v from 0.25 to 0.75
        // then maps to source 0..1, and the rest falls outside the keep range.
        if (fitMode == ImageFitMode.Fit)
        {
            if (imageAspect > panelAspect)
            {
                double usedHeight = panelAspect / imageAspect;
                double offset = 0.5 * (1.0 - usedHeight);
                panelScale = 1.0 / usedHeight;
                panelOffset = -offset / usedHeight;
                panelKeepLow = offset;
                panelKeepHigh = 1.0 - offset;
            }
            else if (imageAspect < panelAspect)
            {
                double usedWidth = imageAspect / panelAspect;
                double offset = 0.5 * (1.0 - usedWidth);
                sourceScale = 1.0 / usedWidth;
                sourceOffset = -offset / usedWidth;
                sourceKeepLow = offset;
                sourceKeepHigh = 1.0 - offset;
            }
        }
        else if (fitMode == ImageFitMode.Fill)
        {
            if (imageAspect > panelAspect)
            {
                double usedWidth = panelAspect / imageAspect;
                double offset = 0.5 - 0.5 * usedWidth;
                sourceScale = usedWidth;
                sourceOffset = offset;
            }
            else if (imageAspect < panelAspect)
            {
                double usedHeight = imageAspect / panelAspect;
                double offset = 0.5 - 0.5 * usedHeight;
                panelScale = usedHeight;
                panelOffset = offset;
            }
        }

        // v is flipped, so panel v = 0 reads the last image row and v = 1 the first.
        MapInterval(u0, u1, sourceScale, sourceOffset, sourceKeepLow, sourceKeepHigh,
            out double su0, out double su1, out double horizontalFraction);
        MapInterval(1.0 - v1, 1.0 - v0, panelScale, panelOffset, panelKeepLow, panelKeepHigh,
            out double sv0, out double sv1, out double verticalFraction);
        // coveredWeight is the share of the tile that lies on the image; the rest is blended as
        // white. Half coverage of a 0.2 average yields 0.2 * 0.5 + 0.5 = 0.6, and zero coverage
        // returns 1.0 without reading pixels.
        double coveredWeight = horizontalFraction * verticalFraction;
        if (coveredWeight <= 0.0) return 1.0;
        double source = AverageBilinear(su0, su1, sv0, sv1);
        return coveredWeight >= 1.0 ? source : source * coveredWeight + (1.0 - coveredWeight);
    }

    /// <summary>
    /// Clips [a, b] to [keep0, keep1], reports the kept share of its length, and maps the kept part
    /// through offset + scale * t, clamped to [0,1]. A zero-length interval is fully kept or fully
    /// dropped depending on whether a is in range. An empty overlap collapses to a so the outputs
    /// stay defined.
    /// </summary>
    private static void MapInterval(double a, double b, double scale, double offset,
        double keep0, double keep1, out double s0, out double s1, out double fraction)
    {
        double overlap0 = Math.Max(a, keep0);
        double overlap1 = Math.Min(b, keep1);
        if (b - a <= 0.0)
        {
            fraction = (a >= keep0 && a <= keep1) ? 1.0 : 0.0;
            overlap0 = overlap1 = a;
        }
        else if (overlap1 <= overlap0)
        {
            fraction = 0.0;
            overlap0 = overlap1 = a;
        }
        else
        {
            fraction = (overlap1 - overlap0) / (b - a);
        }
        s0 = Clamp01(offset + scale * overlap0);
        s1 = Clamp01(offset + scale * overlap1);
        if (s1 < s0) s1 = s0;
    }

    /// <summary>
    /// Returns the mean of the bilinear surface through pixel centres over the source rectangle,
    /// with normalized 0..1 spanning pixel 0 to pixel n-1. Pixel weights factor into an x weight
    /// times a y weight, so the sum splits four ways. Interior by interior uses one constant weight
    /// and one table query, there are two edge-by-interior strips, and edge-by-edge pixels are read
    /// directly.
    /// </summary>
    private double AverageBilinear(double su0, double su1, double sv0, double sv1)
    {
        Span<int> xIndex = stackalloc int[AxisSlots];
        Span<double> xWeight = stackalloc double[AxisSlots];
        BuildAxis(su0 * (Width - 1), su1 * (Width - 1), Width,
            xIndex, xWeight, out int xCount, out int innerX0, out int innerX1, out double innerX);

        Span<int> yIndex = stackalloc int[AxisSlots];
        Span<double> yWeight = stackalloc double[AxisSlots];
        BuildAxis(sv0 * (Height - 1), sv1 * (Height - 1), Height,
            yIndex, yWeight, out int yCount, out int innerY0, out int innerY1, out double innerY);

        bool hasInnerX = innerX0 <= innerX1;
        bool hasInnerY = innerY0 <= innerY1;
        // The table is built only when some axis has an interior run, so small footprints never
        // build it.
        double[] integral = hasInnerX || hasInnerY
            ? IntegralTable()
            : Array.Empty<double>();
        double sum = 0;

        if (hasInnerX && hasInnerY)
            sum += innerX * innerY * RectSum(integral, innerX0, innerX1, innerY0, innerY1);

        for (int xi = 0; xi < xCount; xi++)
        {
            if (hasInnerY)
                sum += xWeight[xi] * innerY * RectSum(integral, xIndex[xi], xIndex[xi], innerY0, innerY1);

            for (int yi = 0; yi < yCount; yi++)
                sum += xWeight[xi] * yWeight[yi] * _pixels[yIndex[yi] * Width + xIndex[xi]];
        }

        if (hasInnerX)
        {
            for (int yi = 0; yi < yCount; yi++)
                sum += yWeight[yi] * innerX * RectSum(integral, innerX0, innerX1, yIndex[yi], yIndex[yi]);
        }

        // The clamp absorbs rounding error.
        return Clamp01(sum);
    }

    /// <summary>Piecewise trapezoidal weights for samples whose corners are source-area midpoints.</summary>
    private static void BuildAxis(double a, double b, int n, Span<int> index, Span<double> weight,
        out int count, out int start, out int end, out double inner)
    {
        // start 0 with end -1 marks that there is no interior run.
        count = 0; start = 0; end = -1; inner = 0;
        if (n <= 1)
        {
            index[0] = 0; weight[0] = 1; count = 1;
            return;
        }
        double maxCoordinate = n - 1.0;
        // Clamps both ends to [0, n-1] and forces b ≥ a.
        a = a < 0 ? 0 : (a > maxCoordinate ? maxCoordinate : a);
        b = b < a ? a : (b > maxCoordinate ? maxCoordinate : b);
        double span = b - a;

        // A near-zero span is a point sample, using linear interpolation between floor(a) and the
        // next pixel. For example, a = 2.25 gives pixel 2 weight 0.75 and pixel 3 weight 0.25.
        if (span <= 1e-12 * n)
        {
            int pixel = (int)Math.Floor(a);
            if (pixel > n - 1) pixel = n - 1;
            double fraction = a - pixel;
            index[0] = pixel; weight[0] = 1 - fraction; count = 1;
            if (fraction > 0 && pixel + 1 <= n - 1)
            {
                index[1] = pixel + 1; weight[1] = fraction; count = 2;
            }
            return;
        }

        // Otherwise a pixel's weight is the integral of its hat 1 - |t - i| over [a, b], divided
        // by the span. The hats sum to 1 across [0, n-1], so the weights sum to 1.
        double invSpan = 1.0 / span;
        int first = (int)Math.Floor(a);
        int last = (int)Math.Ceiling(b);
        if (last > n - 1) last = n - 1;
        // A pixel whose whole hat [i - 1, i + 1] lies inside [a, b] integrates to 1, so all
        // interior pixels share weight invSpan. For example, a = 0.5 and b = 4.5 give interior
        // pixels 2 and 3.
        int innerStart = (int)Math.Ceiling(a + 1.0);
        int innerEndInclusive = (int)Math.Floor(b - 1.0);
        if (innerStart <= innerEndInclusive)
        {
            start = innerStart; end = innerEndInclusive; inner = invSpan;
        }

        // The remaining pixels from floor(a) to ceil(b) get partial hats; zero weights are
        // skipped.
        for (int i = first; i <= last; i++)
        {
            if (i >= start && i <= end) continue;
            double w = HatIntegral(i, a, b) * invSpan;
            if (w <= 0) continue;
            if (count < index.Length) { index[count] = i; weight[count++] = w; }
        }
    }

    /// <summary>
    /// Example: i = 2, a = 1.5, b = 5 clips the hat to [1.5, 3], giving HatPrimitive(1) -
    /// HatPrimitive(-0.5) = 1 - 0.125 = 0.875.
    /// </summary>
    private static double HatIntegral(int i, double a, double b)
    {
        double low = Math.Max(a, i - 1.0);
        double high = Math.Min(b, i + 1.0);
        if (high <= low) return 0;
        return HatPrimitive(high - i) - HatPrimitive(low - i);
    }

    /// <summary>
    /// Antiderivative of 1 - |s|, equal to 0 at s = -1, 0.5 at s = 0 and 1 at s = 1.
    /// </summary>
    private static double HatPrimitive(double s)
    {
        if (s <= 0) return 0.5 * (1 + s) * (1 + s);
        return 1 - 0.5 * (1 - s) * (1 - s);
    }

    /// <summary>
    /// On concurrent first use the builder may run more than once, but only one table is published
    /// and kept.
    /// </summary>
    private double[] IntegralTable()
    {
        return LazyInitializer.EnsureInitialized(ref _integral, BuildIntegralTable);
    }

    /// <summary>
    /// Row 0 and column 0 stay zero. Each entry adds the current row's running prefix to the entry
    /// above, so table[(y+1)*stride + x+1] sums all pixels up to (x, y).
    /// </summary>
    private double[] BuildIntegralTable()
    {
        int stride = Width + 1;
        var table = new double[checked(stride * (Height + 1))];
        for (int y = 0; y < Height; y++)
        {
            double rowSum = 0;
            int sourceRow = y * Width;
            int targetRow = y * stride;
            int nextRow = targetRow + stride;
            for (int x = 0; x < Width; x++)
            {
                rowSum += _pixels[sourceRow + x];
                table[nextRow + x + 1] = table[targetRow + x + 1] + rowSum;
            }
        }
        return table;
    }

    /// <summary>
    /// Inclusive rectangle sum by inclusion-exclusion on four corners; an empty range gives 0.
    /// </summary>
    private double RectSum(double[] table, int x0, int x1, int y0, int y1)
    {
        if (x0 > x1 || y0 > y1) return 0;
        int stride = Width + 1;
        return table[(y1 + 1) * stride + x1 + 1]
             - table[y0 * stride + x1 + 1]
             - table[(y1 + 1) * stride + x0]
             + table[y0 * stride + x0];
    }

    private static int NormalizeQuarterTurns(int turns)
    {
        int normalized = turns % 4;
        return normalized < 0 ? normalized + 4 : normalized;
    }

    private static int ClampIndex(int value, int length)
        => value < 0 ? 0 : (value >= length ? length - 1 : value);

    internal static double Clamp01(double value)
        => value < 0 ? 0 : (value > 1 ? 1 : value);
}
