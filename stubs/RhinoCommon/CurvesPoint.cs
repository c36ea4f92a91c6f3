// Stand-in for the Rhino SDK (RhinoCommon): Rhino.Geometry.Point, a single point as geometry.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public class Point : GeometryBase
{
    public Point(Point3d location) { Location = location; }

    public Point3d Location { get; set; }
    public override ObjectType ObjectType => ObjectType.Point;
    public override bool IsValid => !Disposed && Location.IsValid;

    public override bool Transform(Transform xform)
    {
        Location = xform * Location;
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
}
