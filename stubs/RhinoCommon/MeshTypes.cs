// Stand-in for the Rhino SDK (RhinoCommon): Mesh, MeshFace, MeshingParameters.
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public struct MeshFace : IEquatable<MeshFace>
{
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public bool IsTriangle => C == D;
    public bool IsQuad => C != D;
    public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && A != C && (C == D || (D != A && D != B));

    public MeshFace Flip() => IsTriangle ? new MeshFace(A, C, B) : new MeshFace(A, D, C, B);

    internal int[] Corners => IsTriangle ? new[] { A, B, C } : new[] { A, B, C, D };

    public bool Equals(MeshFace other) => A == other.A && B == other.B && C == other.C && D == other.D;
    public override bool Equals(object obj) => obj is MeshFace f && Equals(f);
    public override int GetHashCode() => HashCode.Combine(A, B, C, D);
}

public class MeshingParameters
{
    public MeshingParameters() { }

    // Rhino's "fast render mesh" settings.
    public static MeshingParameters FastRenderMesh => new MeshingParameters { RefineGrid = false, JaggedSeams = true, SimplePlanes = true };
    public static MeshingParameters Default => new MeshingParameters();

    public double Tolerance { get; set; }
    public double MinimumTolerance { get; set; }
    public double RelativeTolerance { get; set; }
    public double MaximumEdgeLength { get; set; }
    public double MinimumEdgeLength { get; set; }
    public double RefineAngle { get; set; }
    public double GridAspectRatio { get; set; } = 6.0;
    public double GridAmplification { get; set; } = 1.0;
    public bool SimplePlanes { get; set; }
    public bool JaggedSeams { get; set; }
    public bool RefineGrid { get; set; } = true;
    public bool ClosedObjectPostProcess { get; set; }
}

public class Mesh : GeometryBase
{
    public Mesh()
    {
        Vertices = new MeshVertexList(this);
        Faces = new MeshFaceList(this);
        Normals = new MeshVertexNormalList(this);
        FaceNormals = new MeshFaceNormalList(this);
        VertexColors = new MeshVertexColorList();
    }

    public MeshVertexList Vertices { get; private set; }
    public MeshFaceList Faces { get; private set; }
    public MeshVertexNormalList Normals { get; private set; }
    public MeshFaceNormalList FaceNormals { get; private set; }
    public MeshVertexColorList VertexColors { get; private set; }
    public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);

    public override ObjectType ObjectType => ObjectType.Mesh;
    public override bool IsValid => Vertices.Count > 0 && Faces.Count > 0 && Faces.All(f => f.IsValid() && f.Corners.All(i => i < Vertices.Count));

    // Closed when every topological edge has exactly two faces.
    public bool IsClosed
    {
        get
        {
            var edges = TopologyEdges;
            if (Faces.Count == 0 || edges.Count == 0) return false;
            for (int i = 0; i < edges.Count; i++) if (edges.GetConnectedFaces(i).Length != 2) return false;
            return true;
        }
    }

    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
        if (brep == null) return null;
        var meshes = new List<Mesh>();
        foreach (var face in brep.Faces)
        {
            var m = face.ToMesh(meshingParameters);
            if (m != null && m.Faces.Count > 0) meshes.Add(m);
        }
        return meshes.Count == 0 ? null : meshes.ToArray();
    }

    public Mesh DuplicateMesh()
    {
        var copy = new Mesh();
        copy.Append(this);
        copy.CopyUserDataFrom(this);
        return copy;
    }

    public override GeometryBase Duplicate() => DuplicateMesh();

    public void Append(Mesh other)
    {
        if (other == null) return;
        int offset = Vertices.Count;
        bool normals = Normals.Count == Vertices.Count && other.Normals.Count == other.Vertices.Count;
        bool colors = VertexColors.Count == Vertices.Count && other.VertexColors.Count == other.Vertices.Count;
        var pts = other.Vertices.ToList();
        var nrm = other.Normals.ToList();
        var col = other.VertexColors.ToList();
        var faces = other.Faces.ToList();
        foreach (var p in pts) Vertices.Add(p.X, p.Y, p.Z);
        foreach (var f in faces) Faces.AddFace(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
        if (normals) foreach (var n in nrm) Normals.Add(n); else Normals.Clear();
        if (colors) foreach (var c in col) VertexColors.Add(c); else VertexColors.Clear();
    }

    public override bool Transform(Transform xform)
    {
        // Vertex normals are recomputed from the moved faces rather than transformed, so any
        // custom normals are replaced, while Rhino transforms the stored normals.
        for (int i = 0; i < Vertices.Count; i++) Vertices[i] = ToF(xform * Vertices.Point3dAt(i));
        if (Normals.Count > 0) Normals.ComputeNormals();
        return true;
    }

    public override BoundingBox GetBoundingBox(bool accurate)
        => Vertices.Count == 0 ? BoundingBox.Empty : new BoundingBox(Vertices.Select(v => (Point3d)v));

    // Drops unused vertices and invalid faces.
    public bool Compact()
    {
        Faces.CullDegenerateFaces();
        Vertices.CullUnused();
        return true;
    }

    // Merges vertices that sit at the same place (the angle is not looked at).
    public void Weld(double angleToleranceRadians)
    {
        Vertices.CombineIdentical(true, true);
        Normals.ComputeNormals();
    }

    // Gives each face its own vertices where neighbouring faces meet at more than the angle.
    public void Unweld(double angleToleranceRadians, bool modifyNormals)
    {
        // modifyNormals is ignored and vertex normals are always recomputed at the end, while
        // Rhino uses the flag to decide whether the split vertices take the normal of their face.
        var faceNormals = Enumerable.Range(0, Faces.Count).Select(FaceNormal).ToList();
        var pts = Vertices.ToList();
        var faces = Faces.ToList();
        var map = new Dictionary<(int v, int group), int>();
        var groups = new Dictionary<int, List<Vector3d>>();
        var newPts = new List<Point3f>();
        var newFaces = new List<MeshFace>();
        for (int fi = 0; fi < faces.Count; fi++)
        {
            var corners = faces[fi].Corners;
            var idx = new int[corners.Length];
            for (int k = 0; k < corners.Length; k++)
            {
                int v = corners[k];
                if (!groups.TryGetValue(v, out var list)) groups[v] = list = new List<Vector3d>();
                int g = list.FindIndex(n => Vector3d.VectorAngle(n, faceNormals[fi]) <= angleToleranceRadians);
                if (g < 0) { list.Add(faceNormals[fi]); g = list.Count - 1; }
                if (!map.TryGetValue((v, g), out int ni)) { ni = newPts.Count; newPts.Add(pts[v]); map[(v, g)] = ni; }
                idx[k] = ni;
            }
            newFaces.Add(idx.Length == 3 ? new MeshFace(idx[0], idx[1], idx[2]) : new MeshFace(idx[0], idx[1], idx[2], idx[3]));
        }
        Vertices.SetAll(newPts);
        Faces.SetAll(newFaces);
        VertexColors.Clear();
        Normals.ComputeNormals();
    }

    // Turns faces so that neighbours agree on their orientation; returns how many faces were turned.
    public int UnifyNormals()
    {
        var topo = TopologyEdges;
        var faces = Faces.ToList();
        var done = new bool[faces.Count];
        int flipped = 0;
        for (int start = 0; start < faces.Count; start++)
        {
            if (done[start]) continue;
            done[start] = true;
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int f = queue.Dequeue();
                foreach (var (a, b) in topo.FaceEdges(faces[f]))
                {
                    foreach (int g in topo.FacesOnEdge(a, b))
                    {
                        if (g == f || done[g]) continue;
                        // Neighbours run a shared edge in opposite directions.
                        if (topo.FaceEdges(faces[g]).Contains((a, b))) { faces[g] = faces[g].Flip(); flipped++; }
                        done[g] = true;
                        queue.Enqueue(g);
                    }
                }
            }
        }
        Faces.SetAll(faces);
        if (Normals.Count > 0) Normals.ComputeNormals();
        return flipped;
    }

    // Filling holes needs the meshing kernel; Rhino reports failure here.
    public bool FillHoles() => false;

    // A mesh boolean is kernel work: Rhino's answer on failure.
    public static Mesh[] CreateBooleanDifference(IEnumerable<Mesh> firstSet, IEnumerable<Mesh> secondSet) => null;

    public Point3d ClosestPoint(Point3d testPoint)
    {
        Point3d best = Point3d.Unset;
        double bestD = double.MaxValue;
        foreach (var (a, b, c) in Triangles())
        {
            var p = ClosestOnTriangle(testPoint, a, b, c);
            double d = p.DistanceToSquared(testPoint);
            if (d < bestD) { bestD = d; best = p; }
        }
        return best;
    }

    internal IEnumerable<(Point3d, Point3d, Point3d)> Triangles()
    {
        for (int i = 0; i < Faces.Count; i++)
        {
            var f = Faces[i];
            Point3d a = Vertices[f.A], b = Vertices[f.B], c = Vertices[f.C];
            yield return (a, b, c);
            if (f.IsQuad) yield return (a, c, Vertices[f.D]);
        }
    }

    internal Vector3d FaceNormal(int index)
    {
        var f = Faces[index];
        Point3d a = Vertices[f.A], b = Vertices[f.B], c = Vertices[f.C], d = Vertices[f.D];
        var n = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
        n.Unitize();
        return n;
    }

    internal static Point3f ToF(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);

    internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c)
    {
        Vector3d ab = b - a, ac = c - a, ap = p - a;
        double d1 = ab * ap, d2 = ac * ap;
        if (d1 <= 0 && d2 <= 0) return a;
        Vector3d bp = p - b;
        double d3 = ab * bp, d4 = ac * bp;
        if (d3 >= 0 && d4 <= d3) return b;
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        Vector3d cp = p - c;
        double d5 = ab * cp, d6 = ac * cp;
        if (d6 >= 0 && d5 <= d6) return c;
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        double denom = 1.0 / (va + vb + vc);
        return a + ab * (vb * denom) + ac * (vc * denom);
    }
}
