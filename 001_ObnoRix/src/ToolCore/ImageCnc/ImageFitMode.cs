using ToolCore.ImageCnc;

namespace ToolCore.ImageCnc;

/// <summary>How the source image is fitted inside the output rectangle.</summary>
public enum ImageFitMode
{
    /// <summary>Stretch to the exact width/height. The source aspect is not preserved.</summary>
    Stretch = 0,

    /// <summary>Scale to fit inside the rectangle, preserving aspect.</summary>
    Fit = 1,

    /// <summary>Scale to cover the rectangle, preserving aspect. The excess is cropped.</summary>
    Fill = 2,
}
