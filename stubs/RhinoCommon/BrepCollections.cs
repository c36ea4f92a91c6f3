// Stand-in for the Rhino SDK (RhinoCommon): the face, edge, vertex, loop and trim lists of a Brep.
using System.Collections;

namespace Rhino.Geometry.Collections;

/// <summary>
/// In this stub, ShrinkFaces and SplitKinkyFaces change nothing and return true, whereas
/// RhinoCommon shrinks each face's underlying surface and splits faces at their kinks.
/// </summary>
public class BrepFaceList : IEnumerable<BrepFace>
{
    private readonly Brep brep;
    internal BrepFaceList(Brep owner) { brep = owner; }

    public int Count => brep.faceItems.Count;
    public BrepFace this[int index] => brep.faceItems[index];

    public void RemoveAt(int index)
    {
        brep.faceItems.RemoveAt(index);
        brep.BuildTopology();
    }

    // The plane surfaces are already kept tight around their loops.
    public bool ShrinkFaces() => true;

    // Faces here are made one per smooth piece already.
    public bool SplitKinkyFaces(double kinkTolerance, bool compact) => true;

    public IEnumerator<BrepFace> GetEnumerator() => brep.faceItems.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BrepEdgeList : IEnumerable<BrepEdge>
{
    private readonly Brep brep;
    internal BrepEdgeList(Brep owner) { brep = owner; }

    public int Count => brep.edgeItems.Count;
    public BrepEdge this[int index] => brep.edgeItems[index];

    public IEnumerator<BrepEdge> GetEnumerator() => brep.edgeItems.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BrepVertexList : IEnumerable<BrepVertex>
{
    private readonly Brep brep;
    internal BrepVertexList(Brep owner) { brep = owner; }

    public int Count => brep.vertexItems.Count;
    public BrepVertex this[int index] => brep.vertexItems[index];

    public IEnumerator<BrepVertex> GetEnumerator() => brep.vertexItems.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BrepLoopList : IEnumerable<BrepLoop>
{
    private readonly List<BrepLoop> items;
    private readonly Brep brep;
    internal BrepLoopList(List<BrepLoop> loops, Brep owner = null) { items = loops; brep = owner; }

    public int Count => items.Count;
    public BrepLoop this[int index] => items[index];

    // A loop made of the curves, added to a planar face (outer turns counter-clockwise, inner clockwise).
    public BrepLoop AddPlanarFaceLoop(int faceIndex, BrepLoopType loopType, IEnumerable<Curve> boundaryCurves)
    {
        if (brep == null || faceIndex < 0 || faceIndex >= brep.faceItems.Count) return null;
        var face = brep.faceItems[faceIndex];
        if (!face.Srf.TryGetPlane(out Plane plane, brep.Tolerance)) return null;
        var joined = Curve.JoinCurves(boundaryCurves.Where(c => c != null), brep.Tolerance);
        if (joined == null || joined.Length != 1 || !joined[0].IsClosed) return null;
        var loop = joined[0];
        if ((loop.ClosedCurveOrientation(plane) == CurveOrientation.CounterClockwise) != (loopType == BrepLoopType.Outer)) loop.Reverse();
        var segs = loop.DuplicateSegments();
        if (loopType == BrepLoopType.Outer) face.LoopCurves.Insert(0, segs.ToList()); else face.LoopCurves.Add(segs.ToList());
        brep.BuildTopology();
        return face.loopList[loopType == BrepLoopType.Outer ? 0 : face.loopList.Count - 1];
    }

    public IEnumerator<BrepLoop> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class BrepTrimList : IEnumerable<BrepTrim>
{
    private readonly List<BrepTrim> items;
    internal BrepTrimList(List<BrepTrim> trims) { items = trims; }

    public int Count => items.Count;
    public BrepTrim this[int index] => items[index];

    public IEnumerator<BrepTrim> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
