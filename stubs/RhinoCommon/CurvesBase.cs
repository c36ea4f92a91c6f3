// Stand-in for the Rhino SDK (RhinoCommon): CommonObject and GeometryBase, the bases of all geometry, and the ObjectType enum.
using Rhino.DocObjects;

namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        private Rhino.Collections.ArchivableDictionary userDictionary;

        public virtual bool IsValid => true;
        public bool Disposed { get; private set; }
        public Rhino.Collections.ArchivableDictionary UserDictionary => userDictionary ??= new Rhino.Collections.ArchivableDictionary();

        public void Dispose()
        {
            Disposed = true;
            GC.SuppressFinalize(this);
        }

        // Copies the user data that Rhino carries along on Duplicate.
        protected void CopyUserDataFrom(CommonObject source)
        {
            if (source.userDictionary != null) userDictionary = source.userDictionary.Clone();
        }
    }
}

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Light = 0x100,
        Annotation = 0x200,
        InstanceDefinition = 0x800,
        InstanceReference = 0x1000,
        TextDot = 0x2000,
        Grip = 0x4000,
        Detail = 0x8000,
        Hatch = 0x10000,
        MorphControl = 0x20000,
        SubD = 0x40000,
        BrepLoop = 0x80000,
        PolysrfFilter = 0x200000,
        EdgeFilter = 0x400000,
        PolyedgeFilter = 0x800000,
        MeshVertex = 0x01000000,
        MeshEdge = 0x02000000,
        MeshFace = 0x04000000,
        Cage = 0x08000000,
        Phantom = 0x10000000,
        ClipPlane = 0x20000000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF,
    }
}

namespace Rhino.Geometry
{
    // Every geometry class overrides Transform, Duplicate and GetBoundingBox(bool) with its own real work.
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        private Dictionary<string, string> userStrings;

        public virtual ObjectType ObjectType => ObjectType.None;

        public virtual bool Transform(Transform xform) => false;

        public bool Translate(Vector3d translationVector) => Transform(Rhino.Geometry.Transform.Translation(translationVector));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Rotate(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
            => Transform(Rhino.Geometry.Transform.Rotation(angleRadians, rotationAxis, rotationCenter));
        public bool Scale(double scaleFactor) => Transform(Rhino.Geometry.Transform.Scale(Point3d.Origin, scaleFactor));

        public virtual GeometryBase Duplicate()
        {
            var copy = (GeometryBase)MemberwiseClone();
            copy.userStrings = userStrings == null ? null : new Dictionary<string, string>(userStrings);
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

        public BoundingBox GetBoundingBox(Plane plane, out Box worldBox)
        {
            var box = GetBoundingBox(plane);
            worldBox = box.IsValid ? new Box(plane, box) : Box.Unset;
            return box;
        }

        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            userStrings ??= new Dictionary<string, string>();
            if (value == null) userStrings.Remove(key); else userStrings[key] = value;
            return true;
        }

        public string GetUserString(string key)
            => userStrings != null && key != null && userStrings.TryGetValue(key, out var v) ? v : null;
    }
}
