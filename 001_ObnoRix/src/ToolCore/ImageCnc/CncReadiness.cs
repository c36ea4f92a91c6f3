/*
 * Three readiness outcomes; Ready is zero, so an unset value reads as Ready.
 */
using ToolCore.ImageCnc;

namespace ToolCore.ImageCnc;

public enum CncReadiness
{
    Ready = 0,
    Review = 1,
    Rejected = 2,
}
