namespace JaldaTec.Kernel.Geometry;

/// <summary>Boolean operation of <see cref="RegionBoolean"/>.</summary>
public enum RegionOp
{
    Union,
    Intersection,
    Difference,
}
