/*
 * Holds every setting of an image-to-CNC run as mutable properties with defaults, and checks them
 * together in Validate. Validate runs its checks in a fixed order and throws at the first failure,
 * so a caller sees one bad setting at a time. Some checks rely on earlier ones: the effective
 * pitches are tested only after ResolutionColumns is known to be 0 or 10..1000, and the margin
 * only after the panel size is positive. The static IsFinite is also used by the result validator.
 */
using System;

namespace ToolCore.ImageCnc;

/// <summary>
/// Settings of an image-to-CNC run. Lengths are millimetres on the panel, whose origin is the
/// bottom-left corner. Defaults match the Image To CNC component's inputs.
/// </summary>
public sealed class ImageCncOptions
{
    public double PanelWidthMm { get; set; } = 200;
    public double PanelHeightMm { get; set; } = 200;
    public double PitchXmm { get; set; } = 5;
    public double PitchYmm { get; set; } = 5;

    /// <summary>0 uses PitchX/Y; otherwise the panel width split into this many square cells.</summary>
    public int ResolutionColumns { get; set; }

    /// <summary>
    /// With columns set, both pitches equal panel width over columns and PitchX/PitchY are ignored;
    /// e.g. 200 mm over 100 columns gives 2 mm cells on both axes.
    /// </summary>
    public double EffectivePitchXmm => ResolutionColumns > 0 ? PanelWidthMm / ResolutionColumns : PitchXmm;
    public double EffectivePitchYmm => ResolutionColumns > 0 ? PanelWidthMm / ResolutionColumns : PitchYmm;

    public double MinFeatureSizeMm { get; set; } = 0.8;
    public double MaxFeatureSizeMm { get; set; } = 4;
    public double MinimumWebMm { get; set; } = 0.8;
    public double EdgeMarginMm { get; set; } = 2;
    public double MaximumOpenRatio { get; set; } = 0.72;
    public double Gamma { get; set; } = 1;
    public double Contrast { get; set; }
    public bool Invert { get; set; }
    public double RotationDegrees { get; set; }
    public double ShapeAspect { get; set; } = 2.5;
    public double Brightness { get; set; }
    public int BlurRadiusPixels { get; set; }

    /// <summary>Negative turns thresholding off; 0..1 makes the image black and white.</summary>
    public double BinaryThreshold { get; set; } = -1;

    /// <summary>0 turns posterizing off; 2..32 tone levels.</summary>
    public int PosterizeLevels { get; set; }
    public bool FlipHorizontal { get; set; }
    public bool FlipVertical { get; set; }
    public int ImageRotationQuarterTurns { get; set; }
    public double Jitter { get; set; } = 0.35;
    public int RandomSeed { get; set; } = 12345;
    public double StripeSampleStepMm { get; set; } = 2;
    public double WaveAmplitudeMm { get; set; } = 2;
    public double WaveLengthMm { get; set; } = 30;
    public double DetailBoost { get; set; }
    public int DetailRadiusPixels { get; set; } = 2;

    /// <summary>Tones below this make no hole.</summary>
    public double ToneThreshold { get; set; } = 0.02;
    public int MaxEntityCount { get; set; } = 250000;

    /// <summary>Sub-samples per axis when a cell's tone is averaged from the image.</summary>
    public int SamplesPerAxis { get; set; } = 4;

    public CncLayoutKind Layout { get; set; } = CncLayoutKind.Rectangular;
    public CncShapeKind Shape { get; set; } = CncShapeKind.Circle;
    public ImageFitMode FitMode { get; set; } = ImageFitMode.Fill;
    public CncPatternKind Pattern { get; set; } = CncPatternKind.Cells;

    /// <summary>
    /// NaN and both infinities count as not finite.
    /// </summary>
    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> for the first value outside its range.</summary>
    public void Validate()
    {
        Positive(PanelWidthMm, nameof(PanelWidthMm));
        Positive(PanelHeightMm, nameof(PanelHeightMm));
        if (ResolutionColumns != 0 && (ResolutionColumns < 10 || ResolutionColumns > 1000))
            throw new ArgumentOutOfRangeException(nameof(ResolutionColumns), "ResolutionColumns must be 0 or in [10, 1000].");
        // The effective pitch is tested, but the exception names PitchXmm or PitchYmm. With
        // ResolutionColumns set, a valid width and column count make these checks pass.
        Positive(EffectivePitchXmm, nameof(PitchXmm));
        Positive(EffectivePitchYmm, nameof(PitchYmm));
        Positive(MinFeatureSizeMm, nameof(MinFeatureSizeMm));
        Positive(MaxFeatureSizeMm, nameof(MaxFeatureSizeMm));
        if (MaxFeatureSizeMm < MinFeatureSizeMm)
            throw new ArgumentOutOfRangeException(nameof(MaxFeatureSizeMm), "MaxFeatureSizeMm must not be below MinFeatureSizeMm.");
        Range(MinimumWebMm, 0, double.MaxValue, nameof(MinimumWebMm));
        Range(EdgeMarginMm, 0, double.MaxValue, nameof(EdgeMarginMm));
        // The margins on both sides must leave room: with the defaults, 2 × 2 mm = 4 mm is well
        // below 200 mm, while a 100 mm margin on a 200 mm panel fails.
        if (2 * EdgeMarginMm >= Math.Min(PanelWidthMm, PanelHeightMm))
            throw new ArgumentOutOfRangeException(nameof(EdgeMarginMm), "EdgeMarginMm leaves no usable panel area.");
        // Written as !(x > 0) so NaN is rejected too; the upper bound of 0.95 is inclusive.
        if (!(MaximumOpenRatio > 0) || MaximumOpenRatio > 0.95)
            throw new ArgumentOutOfRangeException(nameof(MaximumOpenRatio), "MaximumOpenRatio must be in (0, 0.95].");
        Positive(Gamma, nameof(Gamma));
        // Range rejects NaN and infinity before it compares the bounds.
        Range(Contrast, -1, 4, nameof(Contrast));
        Range(Brightness, -1, 1, nameof(Brightness));
        // Integer settings go through the double-based checks by implicit conversion.
        Range(BlurRadiusPixels, 0, 25, nameof(BlurRadiusPixels));
        // Any finite negative value is accepted as off; only values above 1 and non-finite values
        // fail.
        if (!IsFinite(BinaryThreshold) || BinaryThreshold > 1)
            throw new ArgumentOutOfRangeException(nameof(BinaryThreshold), "BinaryThreshold must be negative (off) or in [0, 1].");
        if (PosterizeLevels != 0 && (PosterizeLevels < 2 || PosterizeLevels > 32))
            throw new ArgumentOutOfRangeException(nameof(PosterizeLevels), "PosterizeLevels must be 0 or in [2, 32].");
        Range(Jitter, 0, 1, nameof(Jitter));
        // The full double range, so this only rejects NaN and infinity.
        Range(RotationDegrees, double.MinValue, double.MaxValue, nameof(RotationDegrees));
        Positive(ShapeAspect, nameof(ShapeAspect));
        Positive(StripeSampleStepMm, nameof(StripeSampleStepMm));
        Range(WaveAmplitudeMm, 0, double.MaxValue, nameof(WaveAmplitudeMm));
        Positive(WaveLengthMm, nameof(WaveLengthMm));
        Range(DetailBoost, 0, 4, nameof(DetailBoost));
        // The radius is checked only while DetailBoost is above 0; a zero boost accepts any
        // radius.
        if (DetailBoost > 0) Range(DetailRadiusPixels, 1, 25, nameof(DetailRadiusPixels));
        Range(ToneThreshold, 0, 1, nameof(ToneThreshold));
        if (MaxEntityCount < 1) throw new ArgumentOutOfRangeException(nameof(MaxEntityCount), "MaxEntityCount must be at least 1.");
        Range(SamplesPerAxis, 1, 16, nameof(SamplesPerAxis));
        // Enum.IsDefined catches integers cast to the enum type that match no named member.
        if (!Enum.IsDefined(typeof(CncLayoutKind), Layout)) throw new ArgumentOutOfRangeException(nameof(Layout));
        if (!Enum.IsDefined(typeof(CncShapeKind), Shape)) throw new ArgumentOutOfRangeException(nameof(Shape));
        if (!Enum.IsDefined(typeof(ImageFitMode), FitMode)) throw new ArgumentOutOfRangeException(nameof(FitMode));
        if (!Enum.IsDefined(typeof(CncPatternKind), Pattern)) throw new ArgumentOutOfRangeException(nameof(Pattern));
    }

    private static void Positive(double value, string name)
    {
        // Zero is rejected along with negatives.
        if (!IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(name, name + " must be finite and positive.");
    }

    private static void Range(double value, double low, double high, string name)
    {
        // Both ends of the range are inclusive.
        if (!IsFinite(value) || value < low || value > high)
            throw new ArgumentOutOfRangeException(name, name + " is out of range.");
    }
}
