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

    // The same kind of geometry with the same shape: curves piece by piece, surfaces compared at
    // the same parameters, breps vertex by vertex and face by face.
    public static bool GeometryEquals(GeometryBase first, GeometryBase second)
    {
        if (first == null || second == null || first.GetType() != second.GetType()) return false;
        const int n = 8;
        bool Same(Point3d a, Point3d b) => a.DistanceTo(b) <= RhinoMath.ZeroTolerance;
        switch (first)
        {
            case Curve a:
                var b = (Curve)second;
                return a.Domain == b.Domain && a.Pieces.Count == b.Pieces.Count
                    && a.Pieces.Zip(b.Pieces).All(p => p.First.IsArc == p.Second.IsArc && p.First.T0 == p.Second.T0 && p.First.T1 == p.Second.T1
                        && Same(p.First.Start, p.Second.Start) && Same(p.First.At(0.5), p.Second.At(0.5)) && Same(p.First.End, p.Second.End));
            case Surface s:
                var t = (Surface)second;
                return s.Domain(0) == t.Domain(0) && s.Domain(1) == t.Domain(1)
                    && Enumerable.Range(0, (n + 1) * (n + 1)).All(k => Same(
                        s.PointAt(s.Domain(0).ParameterAt(k / (n + 1) / (double)n), s.Domain(1).ParameterAt(k % (n + 1) / (double)n)),
                        t.PointAt(t.Domain(0).ParameterAt(k / (n + 1) / (double)n), t.Domain(1).ParameterAt(k % (n + 1) / (double)n))));
            case Brep x:
                var y = (Brep)second;
                return x.Vertices.Count == y.Vertices.Count && x.Faces.Count == y.Faces.Count
                    && Enumerable.Range(0, x.Vertices.Count).All(i => Same(x.Vertices[i].Location, y.Vertices[i].Location))
                    && Enumerable.Range(0, x.Faces.Count).All(i => GeometryEquals(x.Faces[i].UnderlyingSurface(), y.Faces[i].UnderlyingSurface()));
            default:
                return ReferenceEquals(first, second);
        }
    }
}
