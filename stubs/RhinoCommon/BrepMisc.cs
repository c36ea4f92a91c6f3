// Stand-in for the Rhino SDK (RhinoCommon): SubD, Unroller, SweepOneRail, RTree, SpaceMorph, HiddenLineDrawing.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public class SubDToBrepOptions
{
    public static SubDToBrepOptions Default => new SubDToBrepOptions();
}

public class SubD : GeometryBase
{
    public override ObjectType ObjectType => ObjectType.SubD;

    // Converting subdivision surfaces is kernel work; Rhino gives null when it cannot.
    public Brep ToBrep(SubDToBrepOptions options) => null;
}

// Unrolling is kernel work; PerformUnroll gives Rhino's empty answer.
public class Unroller
{
    private readonly Brep brep;
    private readonly List<Curve> curves = new List<Curve>();
    private readonly List<Point3d> points = new List<Point3d>();

    public Unroller(Brep brep) { this.brep = brep; }

    public bool ExplodeOutput { get; set; }

    public void AddFollowingGeometry(IEnumerable<Point3d> points) => this.points.AddRange(points);
    public void AddFollowingGeometry(IEnumerable<Curve> curves) => this.curves.AddRange(curves);

    /// <summary>
    /// The brep, the added curves and points, and ExplodeOutput are never read, so every array
    /// comes back empty for every input; Rhino returns the flattened faces and carries the
    /// following geometry onto them.
    /// </summary>
    public Brep[] PerformUnroll(out Curve[] unrolledCurves, out Point3d[] unrolledPoints, out TextDot[] unrolledDots)
    {
        unrolledCurves = Array.Empty<Curve>();
        unrolledPoints = Array.Empty<Point3d>();
        unrolledDots = Array.Empty<TextDot>();
        return Array.Empty<Brep>();
    }
}

// Sweeping is kernel work; PerformSweep gives Rhino's empty answer.
public class SweepOneRail
{
    public bool ClosedSweep { get; set; }

    /// <summary>
    /// The rail, the cross section and ClosedSweep are ignored, so the result is empty for every
    /// input, where Rhino returns the swept breps.
    /// </summary>
    public Brep[] PerformSweep(Curve rail, Curve crossSection) => Array.Empty<Brep>();
}

public class RTreeEventArgs : EventArgs
{
    internal RTreeEventArgs(int id) { Id = id; }
    public int Id { get; }
    public bool Cancel { get; set; }
}

// A plain list searched box by box (the same answers as Rhino's tree, without its speed).
public class RTree : IDisposable
{
    private readonly List<(BoundingBox box, int id)> items = new List<(BoundingBox, int)>();

    public static RTree CreateFromPointArray(IEnumerable<Point3d> points)
    {
        var tree = new RTree();
        int i = 0;
        foreach (var p in points) tree.Insert(p, i++);
        return tree;
    }

    public bool Insert(Point3d point, int elementId) => Insert(new BoundingBox(point, point), elementId);

    public bool Insert(BoundingBox box, int elementId)
    {
        if (!box.IsValid) return false;
        items.Add((box, elementId));
        return true;
    }

    public bool Search(BoundingBox box, EventHandler<RTreeEventArgs> callback)
        => Search(b => !(b.Min.X > box.Max.X || b.Max.X < box.Min.X || b.Min.Y > box.Max.Y || b.Max.Y < box.Min.Y || b.Min.Z > box.Max.Z || b.Max.Z < box.Min.Z), callback);

    // Every element whose box comes within the radius of the centre.
    public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback)
    {
        var c = sphere.Center;
        return Search(b =>
        {
            double dx = Math.Max(0, Math.Max(b.Min.X - c.X, c.X - b.Max.X)), dy = Math.Max(0, Math.Max(b.Min.Y - c.Y, c.Y - b.Max.Y)), dz = Math.Max(0, Math.Max(b.Min.Z - c.Z, c.Z - b.Max.Z));
            return dx * dx + dy * dy + dz * dz <= sphere.Radius * sphere.Radius;
        }, callback);
    }

    private bool Search(Func<BoundingBox, bool> meets, EventHandler<RTreeEventArgs> callback)
    {
        bool found = false;
        foreach (var (b, id) in items.ToList())
        {
            if (!meets(b)) continue;
            found = true;
            var e = new RTreeEventArgs(id);
            callback?.Invoke(this, e);
            if (e.Cancel) break;
        }
        return found;
    }

    public void Dispose() { }
}

// Moves geometry point by point; breps become faces on morphed surfaces bounded by morphed polylines.
public abstract class SpaceMorph
{
    public double Tolerance { get; set; }
    public bool PreserveStructure { get; set; }
    public bool QuickPreview { get; set; }

    public abstract Point3d MorphPoint(Point3d point);

    /// <summary>
    /// Tolerance, PreserveStructure and QuickPreview are never read, and only the five cases below
    /// are handled; any other type gives false. Rhino uses these settings and also morphs other
    /// geometry, such as surfaces and NURBS curves.
    /// </summary>
    public bool Morph(GeometryBase geometry)
    {
        switch (geometry)
        {
            case Brep brep:
                foreach (var f in brep.faceItems)
                {
                    f.Srf = new MorphedSurface(f.Srf, this);
                    f.LoopCurves = f.LoopCurves.Select(l => l.Select(c => (Curve)new PolylineCurve(BrepFace.Sample(c, 32).Concat(new[] { c.PointAtEnd }).Select(MorphPoint))).ToList()).ToList();
                    f.Untrimmed = false;
                }
                brep.BuildTopology();
                return true;
            case Mesh mesh:
                for (int i = 0; i < mesh.Vertices.Count; i++) mesh.Vertices[i] = Mesh.ToF(MorphPoint(mesh.Vertices[i]));
                if (mesh.Normals.Count > 0) mesh.Normals.ComputeNormals();
                return true;
            case PolylineCurve pl:
                for (int i = 0; i < pl.PointCount; i++) pl.SetPoint(i, MorphPoint(pl.Point(i)));
                return true;
            case LineCurve line:
                return line.SetStartPoint(MorphPoint(line.PointAtStart)) && line.SetEndPoint(MorphPoint(line.PointAtEnd));
            case Point point:
                point.Location = MorphPoint(point.Location);
                return true;
            default:
                return false;
        }
    }
}

// A surface seen through a space morph.
internal class MorphedSurface : Surface
{
    private readonly Surface source;
    private readonly SpaceMorph morph;

    internal MorphedSurface(Surface source, SpaceMorph morph) { this.source = source; this.morph = morph; }

    public override bool IsValid => source.IsValid;
    public override Interval Domain(int direction) => source.Domain(direction);
    public override Point3d PointAt(double u, double v) => morph.MorphPoint(source.PointAt(u, v));
    public override GeometryBase Duplicate() => new MorphedSurface((Surface)source.Duplicate(), morph);
    public override bool Transform(Transform xform) => false;
}

public enum SilhouetteType { None = 0, Projecting = 1, TangentProjects = 2, Tangent = 4, Crease = 8, Boundary = 16, NonManifoldCrease = 32, SectionCut = 64, DraftCurve = 128 }

public class HiddenLineDrawingParameters
{
    private readonly List<GeometryBase> geometry = new List<GeometryBase>();

    public double AbsoluteTolerance { get; set; }
    public bool Flatten { get; set; }
    public bool IncludeHiddenCurves { get; set; }
    public bool IncludeTangentEdges { get; set; }
    public bool IncludeTangentSeams { get; set; }
    private ViewportInfo viewport;

    public bool SetViewport(ViewportInfo viewport) { this.viewport = viewport; return viewport != null; }

    public bool AddGeometry(GeometryBase geometry, Transform xform, object tag)
    {
        if (geometry == null) return false;
        this.geometry.Add(geometry);
        return true;
    }
}

public class HiddenLineDrawingObjectCurve
{
    public SilhouetteType SilhouetteType { get; internal set; }
}

public class HiddenLineDrawingSegment
{
    public enum Visibility { Unset = 0, Visible = 1, Hidden = 2, Duplicate = 3, Projecting = 4, Clipped = 5 }

    public Curve CurveGeometry { get; internal set; }
    public HiddenLineDrawingObjectCurve ParentCurve { get; internal set; }
    public Visibility SegmentVisibility { get; internal set; }
}

// Hidden-line computing is kernel work; Compute gives Rhino's null.
public class HiddenLineDrawing : IDisposable
{
    private HiddenLineDrawing() { }

    /// <summary>
    /// Here the result is null whatever the parameters hold, so the geometry and viewport gathered
    /// into them are never used; Rhino computes the drawing from them.
    /// </summary>
    public static HiddenLineDrawing Compute(HiddenLineDrawingParameters parameters, bool multipleThreads) => null;

    public IEnumerable<HiddenLineDrawingSegment> Segments => Array.Empty<HiddenLineDrawingSegment>();
    public Transform WorldToHiddenLine => Transform.Identity;
    public void RejoinCompatibleVisible() { }
    public void Dispose() { }
}
