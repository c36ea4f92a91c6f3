// Stand-in for the Grasshopper SDK: one small type from each Grasshopper namespace the plug-in imports without using its types.
namespace Grasshopper.Kernel.Geometry
{
    /// <summary>A 2D node (Grasshopper's Delaunay/Voronoi point).</summary>
    public struct Node2
    {
        public double x;
        public double y;

        public Node2(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }
}

namespace Grasshopper.Kernel.Geometry.Voronoi
{
    /// <summary>A Voronoi cell: the nodes of its outline.</summary>
    public class Cell2
    {
        public System.Collections.Generic.List<Grasshopper.Kernel.Geometry.Node2> Nodes { get; } = new();
    }
}

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode
    {
        CheckList,
        DropDown,
        Sequence,
        Cycle
    }
}
