/*
 * Two severity levels for a CNC manufacturing issue.
 */
using ToolCore.ImageCnc;

namespace ToolCore.ImageCnc;

public enum CncManufacturingIssueSeverity
{
    /// <summary>
    /// Zero, so an unset severity reads as Warning.
    /// </summary>
    Warning = 0,
    Error = 1,
}
