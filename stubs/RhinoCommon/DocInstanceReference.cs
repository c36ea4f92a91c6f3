// Stand-in for the Rhino SDK (RhinoCommon): InstanceReferenceGeometry, a block reference as geometry.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public class InstanceReferenceGeometry : GeometryBase
{
    public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
    {
        ParentIdefId = instanceDefinitionId;
        Xform = transform;
    }

    public Guid ParentIdefId { get; }
    public Transform Xform { get; private set; }

    public override ObjectType ObjectType => ObjectType.InstanceReference;

    public override bool Transform(Transform xform)
    {
        Xform = xform * Xform;
        return true;
    }
}
