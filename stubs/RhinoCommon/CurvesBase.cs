// Stand-in for the Rhino SDK (RhinoCommon): GeometryBase, the base of all geometry.
using Rhino.DocObjects;

namespace Rhino.Geometry;

// Every geometry class overrides Transform, Duplicate and GetBoundingBox(bool) with its own real work.
public abstract class GeometryBase : Rhino.Runtime.CommonObject
{
    public virtual ObjectType ObjectType => ObjectType.None;

    public virtual bool Transform(Transform xform) => false;

    public bool Translate(Vector3d translationVector) => Transform(Rhino.Geometry.Transform.Translation(translationVector));
    public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));

    public virtual GeometryBase Duplicate()
    {
        var copy = (GeometryBase)MemberwiseClone();
        copy.CopyUserDataFrom(this);
        return copy;
    }

    public virtual BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Empty;

    public BoundingBox GetBoundingBox(Transform xform)
    {
        var copy = Duplicate();
        return copy.Transform(xform) ? copy.GetBoundingBox(true) : BoundingBox.Empty;
    }

    // The box in the plane's own coordinates, as Rhino gives it.
    public BoundingBox GetBoundingBox(Plane plane) => GetBoundingBox(Rhino.Geometry.Transform.ChangeBasis(Plane.WorldXY, plane));
}
