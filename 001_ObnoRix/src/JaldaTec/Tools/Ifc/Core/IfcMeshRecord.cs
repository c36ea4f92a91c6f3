/*
 * Holds one mesh as ReadNext returns it: product metadata plus a flat vertex array and triangle
 * indices.
 */
namespace JaldaTec.Tools.Ifc.Core;

internal sealed class IfcMeshRecord
{
    public int ProductLabel { get; init; }
    public string IfcType { get; init; } = "IFC";
    public string Name { get; init; } = string.Empty;
    public string GlobalId { get; init; } = string.Empty;
    public string ImportStatus { get; init; } = "Exact";
    /// <summary>
    /// Stores x, y, z for each vertex in a row; Indices holds three vertex numbers per triangle.
    /// </summary>
    public double[] Vertices { get; init; } = System.Array.Empty<double>();
    public int[] Indices { get; init; } = System.Array.Empty<int>();
}
