// Stand-in for the Rhino SDK (RhinoCommon): the ObjectType flags of document objects.
namespace Rhino.DocObjects;

[Flags]
public enum ObjectType : uint
{
    None = 0,
    Point = 1,
    Curve = 4,
    Surface = 8,
    Brep = 0x10,
    Mesh = 0x20,
    Annotation = 0x200,
    InstanceReference = 0x1000,
    TextDot = 0x2000,
    SubD = 0x40000,
}
