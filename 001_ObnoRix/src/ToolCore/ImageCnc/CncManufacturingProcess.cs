/*
 * The two CNC manufacturing processes, laser and punch; Laser is the zero default.
 */
using ToolCore.ImageCnc;

namespace ToolCore.ImageCnc;

/// <summary>Manufacturing process.</summary>
public enum CncManufacturingProcess
{
    Laser = 0,
    Punch = 1,
}
