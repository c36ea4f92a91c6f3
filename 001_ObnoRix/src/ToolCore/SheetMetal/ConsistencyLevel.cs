/*
 * Three consistency levels whose values rise with severity, so Info < Warning < Error.
 */
using ToolCore.SheetMetal;

namespace ToolCore.SheetMetal;

public enum ConsistencyLevel
{
    Info = 0,
    Warning = 1,
    Error = 2,
}
