// Stand-in for the Rhino SDK (RhinoCommon): the vertex, face, normal, face normal, colour and topology lists of a Mesh.
using System.Collections;
using System.Drawing;

namespace Rhino.Geometry.Collections;

public class MeshVertexList : IEnumerable<Point3f>
{
    private readonly Mesh mesh;
    private List<Point3f> items = new List<Point3f>();

    internal MeshVertexList(Mesh owner) { mesh = owner; }

    public int Count => items.Count;
    public int Capacity { get => items.Capacity; set => items.Capacity = value; }

    public Point3f this[int index] { get => items[index]; set => items[index] = value; }

    public int Add(float x, float y, float z) { items.Add(new Point3f(x, y, z)); return items.Count - 1; }
    public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
    public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);

    public Point3d Point3dAt(int index) => items[index];

    internal void SetAll(List<Point3f> points) { items = points; }

    // Merges vertices at the same place and renumbers the faces.
    public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
    {
        // Both flags are ignored: only vertices with exactly equal coordinates are merged, and
        // vertex normals and colours are then cleared, while Rhino's CombineIdentical also
        // compares normals and other vertex data when the flags are false.
        var map = new int[items.Count];
        var keep = new List<Point3f>();
        var seen = new Dictionary<Point3f, int>();
        for (int i = 0; i < items.Count; i++)
        {
            if (!seen.TryGetValue(items[i], out int k)) { k = keep.Count; keep.Add(items[i]); seen[items[i]] = k; }
            map[i] = k;
        }
        if (keep.Count == items.Count) return false;
        mesh.Faces.Renumber(map);
        items = keep;
        mesh.Normals.Clear();
        mesh.VertexColors.Clear();
        return true;
    }

    // Removes vertices no face uses; returns how many were removed.
    public int CullUnused()
    {
        var used = new bool[items.Count];
        foreach (var f in mesh.Faces) foreach (int i in f.Corners) if (i >= 0 && i < used.Length) used[i] = true;
        var map = new int[items.Count];
        var keep = new List<Point3f>();
        var normals = mesh.Normals.Count == items.Count ? new List<Vector3f>() : null;
        var colors = mesh.VertexColors.Count == items.Count ? new List<Color>() : null;
        for (int i = 0; i < items.Count; i++)
        {
            if (!used[i]) { map[i] = -1; continue; }
            map[i] = keep.Count;
            keep.Add(items[i]);
            normals?.Add(mesh.Normals[i]);
            colors?.Add(mesh.VertexColors[i]);
        }
        int removed = items.Count - keep.Count;
        if (removed == 0) return 0;
        mesh.Faces.Renumber(map);
        items = keep;
        mesh.Normals.SetAll(normals ?? new List<Vector3f>());
        mesh.VertexColors.SetAll(colors ?? new List<Color>());
        return removed;
    }

    public IEnumerator<Point3f> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MeshFaceList : IEnumerable<MeshFace>
{
    private readonly Mesh mesh;
    private List<MeshFace> items = new List<MeshFace>();

    internal MeshFaceList(Mesh owner) { mesh = owner; }

    public int Count => items.Count;
    public int Capacity { get => items.Capacity; set => items.Capacity = value; }

    public MeshFace this[int index] { get => items[index]; set => items[index] = value; }

    public int AddFace(MeshFace face) { items.Add(face); return items.Count - 1; }
    public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));
    public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));

    public Point3d GetFaceCenter(int faceIndex)
    {
        var c = items[faceIndex].Corners;
        var sum = Point3d.Origin;
        foreach (int i in c) sum += (Point3d)mesh.Vertices[i];
        return sum / c.Length;
    }

    // Removes faces with repeated or out-of-range corners or no area; returns how many were removed.
    public int CullDegenerateFaces()
    {
        int before = items.Count;
        items = items.Where(f => f.IsValid() && f.Corners.All(i => i < mesh.Vertices.Count)).ToList();
        items = items.Where(f =>
        {
            Point3d a = mesh.Vertices[f.A], b = mesh.Vertices[f.B], c = mesh.Vertices[f.C];
            return Vector3d.CrossProduct(b - a, c - a).Length > 0 || (f.IsQuad && Vector3d.CrossProduct(c - a, (Point3d)mesh.Vertices[f.D] - a).Length > 0);
        }).ToList();
        return before - items.Count;
    }

    internal void SetAll(List<MeshFace> faces) { items = faces; }

    internal void Renumber(int[] map)
    {
        items = items.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D])).ToList();
    }

    public IEnumerator<MeshFace> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class MeshVertexNormalList : IEnumerable<Vector3f>
{
    private readonly Mesh mesh;
    private List<Vector3f> items = new List<Vector3f>();

    internal MeshVertexNormalList(Mesh owner) { mesh = owner; }

    public int Count => items.Count;
    public Vector3f this[int index] { get => items[index]; set => items[index] = value; }

    public int Add(Vector3f normal) { items.Add(normal); return items.Count - 1; }
    public void Clear() => items.Clear();
    internal void SetAll(List<Vector3f> normals) { items = normals; }

    // Area-weighted average of the normals of the faces around each vertex.
    public bool ComputeNormals()
    {
        var sums = new Vector3d[mesh.Vertices.Count];
        for (int fi = 0; fi < mesh.Faces.Count; fi++)
        {
            var f = mesh.Faces[fi];
            Point3d a = mesh.Vertices[f.A], b = mesh.Vertices[f.B], c = mesh.Vertices[f.C], d = mesh.Vertices[f.D];
            var n = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
            foreach (int i in f.Corners) sums[i] += n;
        }
        items = sums.Select(s => { s.Unitize(); return (Vector3f)s; }).ToList();
        return mesh.Faces.Count > 0;
    }

    public IEnumerator<Vector3f> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// The unit normal of each face: derived from the face whenever it is asked for (Mesh.FaceNormal), so nothing is stored.
public class MeshFaceNormalList
{
    private readonly Mesh mesh;

    internal MeshFaceNormalList(Mesh owner) { mesh = owner; }

    /// <summary>
    /// Nothing is computed or stored; this only reports whether the mesh has faces, and unlike
    /// Rhino's list this one has no count or indexer, so face normals come from Mesh.FaceNormal.
    /// </summary>
    public bool ComputeFaceNormals() => mesh.Faces.Count > 0;
}

public class MeshVertexColorList : IEnumerable<Color>
{
    private List<Color> items = new List<Color>();

    internal MeshVertexColorList() { }

    public int Count => items.Count;
    public Color this[int index] { get => items[index]; set => items[index] = value; }

    public int Add(Color color) { items.Add(color); return items.Count - 1; }
    public void Clear() => items.Clear();
    internal void SetAll(List<Color> colors) { items = colors; }

    public IEnumerator<Color> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// Edges between topological vertices (mesh vertices at the same place count as one).
public class MeshTopologyEdgeList
{
    private readonly Mesh mesh;
    private readonly int[] topoOf;
    private readonly List<(int a, int b)> edges = new List<(int, int)>();
    private readonly List<List<int>> faces = new List<List<int>>();
    private readonly Dictionary<(int, int), int> index = new Dictionary<(int, int), int>();

    internal MeshTopologyEdgeList(Mesh owner)
    {
        mesh = owner;
        topoOf = new int[mesh.Vertices.Count];
        var seen = new Dictionary<Point3f, int>();
        for (int i = 0; i < topoOf.Length; i++)
        {
            if (!seen.TryGetValue(mesh.Vertices[i], out int t)) { t = seen.Count; seen[mesh.Vertices[i]] = t; }
            topoOf[i] = t;
        }
        for (int fi = 0; fi < mesh.Faces.Count; fi++)
        {
            foreach (var (a, b) in FaceEdges(mesh.Faces[fi]))
            {
                var key = a < b ? (a, b) : (b, a);
                if (!index.TryGetValue(key, out int e)) { e = edges.Count; index[key] = e; edges.Add(key); faces.Add(new List<int>()); }
                faces[e].Add(fi);
            }
        }
    }

    public int Count => edges.Count;

    public int[] GetConnectedFaces(int topologyEdgeIndex) => faces[topologyEdgeIndex].ToArray();

    // Directed edges of a face, in topological vertex numbers.
    internal IEnumerable<(int, int)> FaceEdges(MeshFace f)
    {
        var c = f.Corners;
        for (int k = 0; k < c.Length; k++)
        {
            int a = topoOf[c[k]], b = topoOf[c[(k + 1) % c.Length]];
            if (a != b) yield return (a, b);
        }
    }

    internal IEnumerable<int> FacesOnEdge(int a, int b)
        => index.TryGetValue(a < b ? (a, b) : (b, a), out int e) ? faces[e] : Enumerable.Empty<int>();
}
