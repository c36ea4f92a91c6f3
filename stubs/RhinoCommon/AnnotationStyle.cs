// Stand-in for the Rhino SDK (RhinoCommon): DimensionStyle, Font and the text alignment enums.
namespace Rhino.DocObjects;

public enum TextJustification
{
    None = 0,
    Left = 1,
    Center = 2,
    Right = 4,
    Bottom = 65536,
    Middle = 131072,
    Top = 262144,
    BottomLeft = Bottom | Left,
    BottomCenter = Bottom | Center,
    MiddleCenter = Middle | Center,
}

public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2 }
public enum TextVerticalAlignment { Top = 0, Middle = 3, Bottom = 5 }

/// <summary>The look of annotations. The values are those of Rhino's default style until changed.</summary>
public class DimensionStyle : ModelComponent
{
    public enum ArrowType { None = 0, SolidTriangle = 2, Dot = 3 }
    public enum ZeroSuppression { None = 0, SuppressTrailing = 2 }
    public enum CenterMarkStyle { None = 0, Mark = 1 }

    public Font Font { get; set; } = new Font("Arial", Font.FontWeight.Normal, Font.FontStyle.Upright, false, false);
    public double TextHeight { get; set; } = 1.0;
    public double TextGap { get; set; } = 0.25;
    public double DimensionScale { get; set; } = 1.0;
    public double ArrowLength { get; set; } = 1.0;
    public ArrowType ArrowType1 { get; set; } = ArrowType.SolidTriangle;
    public ArrowType ArrowType2 { get; set; } = ArrowType.SolidTriangle;
    public ArrowType LeaderArrowType { get; set; } = ArrowType.SolidTriangle;
    public double LeaderArrowLength { get; set; } = 1.0;
    public double ExtensionLineOffset { get; set; } = 0.5;
    public double ExtensionLineExtension { get; set; } = 1.0;
    public double CentermarkSize { get; set; } = 0.5;
    public CenterMarkStyle CenterMark { get; set; } = CenterMarkStyle.Mark;
    public int LengthResolution { get; set; } = 2;
    public int AngleResolution { get; set; } = 2;
    public ZeroSuppression ZeroSuppress { get; set; }
    public ZeroSuppression AngleZeroSuppress { get; set; }
    public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
    public TextVerticalAlignment TextVerticalAlignment { get; set; } = TextVerticalAlignment.Middle;

    public DimensionStyle Duplicate() => (DimensionStyle)MemberwiseClone();
}

/// <summary>A font by its family, weight and style. No font files are installed in this stand-in.</summary>
public class Font
{
    public enum FontWeight { Unset = 0, Thin = 1, Normal = 4, Bold = 7 }
    public enum FontStyle { Unset = 0, Upright = 1, Italic = 2, Oblique = 3 }

    private readonly FontWeight weight;
    private readonly FontStyle style;

    public Font(string familyName, FontWeight weight, FontStyle style, bool underlined, bool strikethrough)
    {
        QuartetName = familyName;
        this.weight = weight;
        this.style = style;
    }

    public string QuartetName { get; }
    public bool Bold => weight >= FontWeight.Bold;
    public bool Italic => style == FontStyle.Italic || style == FontStyle.Oblique;

    /// <summary>Single-stroke (engraving) fonts are Rhino's own font files, not present here.</summary>
    public bool IsEngravingFont => false;

    /// <summary>Looks the font up among the installed fonts: none here.</summary>
    public static Font FromQuartetProperties(string quartetName, bool bold, bool italic) => null;

    /// <summary>The installed font faces: none here.</summary>
    public static string[] AvailableFontFaceNames() => Array.Empty<string>();
}
