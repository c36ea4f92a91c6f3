using ToolCore.ImageCnc;

namespace ToolCore.ImageCnc;

/// <summary>Generator family; independent of the geometric layout and stroke shape.</summary>
public enum CncPatternKind
{
    /// <summary>
    /// Zero is the default, so Cells applies unless another family is chosen.
    /// </summary>
    Cells = 0,
    VerticalStripes = 1,
    HorizontalStripes = 2,
    WaveVertical = 3,
    WaveHorizontal = 4,
}
