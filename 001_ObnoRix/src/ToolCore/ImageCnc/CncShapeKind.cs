/*
 * Eight per-cell cut shapes, numbered zero to seven; an unset value reads as Circle.
 */
using ToolCore.ImageCnc;

namespace ToolCore.ImageCnc;

/// <summary>Per-cell cut feature.</summary>
public enum CncShapeKind
{
    Circle = 0,
    Square = 1,
    RoundedSquare = 2,
    Diamond = 3,
    Triangle = 4,
    Hexagon = 5,
    Slot = 6,
    Ellipse = 7,
}
