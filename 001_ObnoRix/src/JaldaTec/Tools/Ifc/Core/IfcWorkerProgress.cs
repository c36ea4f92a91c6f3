/*
 * Plain data carriers: IfcWorkerProgress holds a percent, phase and message for a progress update,
 * and IfcWorkerResult holds per-category product and mesh counts with a summary text.
 */
namespace JaldaTec.Tools.Ifc.Core;

internal sealed class IfcWorkerProgress
{
    public int Percent { get; init; }
    public string Phase { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

internal sealed class IfcWorkerResult
{
    public int Meshes { get; init; }
    public int Skipped { get; init; }
    public int Products { get; init; }
    public int ExactProducts { get; init; }
    public int RecoveredProducts { get; init; }
    public int ReviewProducts { get; init; }
    public int MetadataProducts { get; init; }
    public string Summary { get; init; } = string.Empty;
}
