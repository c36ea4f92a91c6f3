// Stand-in for the Rhino SDK (RhinoCommon): AreaMassProperties and VolumeMassProperties.
namespace Rhino.Geometry;

public class AreaMassProperties : IDisposable
{
    private readonly Func<List<(Point3d, Point3d, Point3d)>> triangles;

    private AreaMassProperties(double area, Point3d centroid, Func<List<(Point3d, Point3d, Point3d)>> tris)
    {
        Area = area; Centroid = centroid; triangles = tris;
    }

    public double Area { get; }
    public Point3d Centroid { get; }
    /// <summary>
    /// Empty in this stub, while Rhino's Dispose frees the native object that holds the computed
    /// properties.
    /// </summary>
    public void Dispose() { }

    // Closed planar curves only, as in Rhino.
    public static AreaMassProperties Compute(Curve closedPlanarCurve) => Compute(closedPlanarCurve, RhinoMath.ZeroTolerance);

    public static AreaMassProperties Compute(Curve closedPlanarCurve, double planarTolerance)
    {
        if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.IsPlanar(Math.Max(planarTolerance, RhinoMath.ZeroTolerance))) return null;
        var b = new Brep();
        closedPlanarCurve.TryGetPlane(out Plane plane, Math.Max(planarTolerance, RhinoMath.ZeroTolerance));
        b.AddPlanarFace(plane, closedPlanarCurve, Array.Empty<Curve>(), 0);
        b.BuildTopology();
        return Compute(b);
    }

    public static AreaMassProperties Compute(Brep brep) => Compute(brep, true, true, true, true);

    /// <summary>
    /// The four flags are ignored here, so area and centroid are always computed, while Rhino's
    /// overload computes only the integrals the flags ask for.
    /// </summary>
    public static AreaMassProperties Compute(Brep brep, bool area, bool firstMoments, bool secondMoments, bool productMoments)
    {
        if (brep == null || brep.Faces.Count == 0) return null;
        var parts = brep.Faces.Select(f => f.Integrals()).ToList();
        double a = parts.Sum(p => p.area);
        if (!(a > 0)) return null;
        var c = Point3d.Origin;
        foreach (var p in parts) c += p.centroid * (p.area / a);
        return new AreaMassProperties(a, c, () => (Mesh.CreateFromBrep(brep, MeshingParameters.Default) ?? Array.Empty<Mesh>()).SelectMany(m => m.Triangles()).ToList());
    }

    public static AreaMassProperties Compute(Surface surface) => Compute(surface, true, true, true, true);

    public static AreaMassProperties Compute(Surface surface, bool area, bool firstMoments, bool secondMoments, bool productMoments)
        => surface is BrepFace face ? Compute(face.DuplicateFace(false)) : Compute(Brep.CreateFromSurface(surface));

    public static AreaMassProperties Compute(Mesh mesh) => Compute(mesh, true, true, true, true);

    public static AreaMassProperties Compute(Mesh mesh, bool area, bool firstMoments, bool secondMoments, bool productMoments)
    {
        if (mesh == null || mesh.Faces.Count == 0) return null;
        var tris = mesh.Triangles().ToList();
        double a = 0;
        var c = new Vector3d(0, 0, 0);
        foreach (var (p, q, r) in tris)
        {
            double t = Vector3d.CrossProduct(q - p, r - p).Length / 2;
            a += t;
            c += (new Vector3d(p) + new Vector3d(q) + new Vector3d(r)) * (t / 3);
        }
        if (!(a > 0)) return null;
        return new AreaMassProperties(a, new Point3d(c / a), () => tris);
    }

    // Principal moments of inertia of the area about its centroid (from the triangles of its mesh).
    public bool CentroidCoordinatesPrincipalMomentsOfInertia(out double x, out Vector3d xaxis, out double y, out Vector3d yaxis, out double z, out Vector3d zaxis)
    {
        var m = new double[3, 3];
        foreach (var (p, q, r) in triangles())
        {
            double t = Vector3d.CrossProduct(q - p, r - p).Length / 2;
            Vector3d a = p - Centroid, b = q - Centroid, c = r - Centroid, s = a + b + c;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    m[i, j] += t / 12 * (a[i] * a[j] + b[i] * b[j] + c[i] * c[j] + s[i] * s[j]);
        }
        return MassMath.Principal(m, out x, out xaxis, out y, out yaxis, out z, out zaxis);
    }
}

public class VolumeMassProperties : IDisposable
{
    private VolumeMassProperties(double volume, Point3d centroid) { Volume = volume; Centroid = centroid; }

    public double Volume { get; }
    public Point3d Centroid { get; }
    public void Dispose() { }

    public static VolumeMassProperties Compute(Brep brep) => Compute(brep, true, true, true, true);

    // Closed breps only; the volume comes out negative for an inward-facing solid, as in Rhino.
    public static VolumeMassProperties Compute(Brep brep, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
    {
        if (brep == null || !brep.IsSolid) return null;
        double v = brep.SignedVolume();
        var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default) ?? Array.Empty<Mesh>();
        // The centroid is taken from the triangles of the default render mesh, so a curved solid
        // gets an approximate point, while Rhino integrates the exact surfaces; the volume from
        // Brep.SignedVolume is kept, and the mesh volume is dropped.
        var c = MassMath.TetraCentroid(meshes.SelectMany(m => m.Triangles()), out _);
        return new VolumeMassProperties(v, c);
    }

    public static VolumeMassProperties Compute(Mesh mesh) => Compute(mesh, true, true, true, true);

    public static VolumeMassProperties Compute(Mesh mesh, bool volume, bool firstMoments, bool secondMoments, bool productMoments)
    {
        if (mesh == null || !mesh.IsClosed) return null;
        var c = MassMath.TetraCentroid(mesh.Triangles(), out double v);
        return new VolumeMassProperties(v, c);
    }
}

internal static class MassMath
{
    // Signed volume and centroid of the solid bounded by the triangles (tetrahedra to the origin).
    internal static Point3d TetraCentroid(IEnumerable<(Point3d, Point3d, Point3d)> tris, out double volume)
    {
        volume = 0;
        var m = new Vector3d(0, 0, 0);
        foreach (var (a, b, c) in tris)
        {
            double v = new Vector3d(a) * Vector3d.CrossProduct(new Vector3d(b), new Vector3d(c)) / 6;
            volume += v;
            m += (new Vector3d(a) + new Vector3d(b) + new Vector3d(c)) * (v / 4);
        }
        return volume != 0 ? new Point3d(m / volume) : Point3d.Unset;
    }

    // Inertia tensor from the second moments, then its eigenvalues by Jacobi rotations (sorted ascending).
    internal static bool Principal(double[,] second, out double x, out Vector3d xaxis, out double y, out Vector3d yaxis, out double z, out Vector3d zaxis)
    {
        double tr = second[0, 0] + second[1, 1] + second[2, 2];
        var a = new double[3, 3];
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) a[i, j] = (i == j ? tr : 0) - second[i, j];
        var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
        for (int sweep = 0; sweep < 50; sweep++)
        {
            double off = Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]);
            if (off < 1e-30) break;
            for (int p = 0; p < 2; p++)
                for (int q = p + 1; q < 3; q++)
                {
                    if (Math.Abs(a[p, q]) < 1e-300) continue;
                    double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                    double t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                    double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                    for (int k = 0; k < 3; k++)
                    {
                        double akp = a[k, p], akq = a[k, q];
                        a[k, p] = c * akp - s * akq; a[k, q] = s * akp + c * akq;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        double apk = a[p, k], aqk = a[q, k];
                        a[p, k] = c * apk - s * aqk; a[q, k] = s * apk + c * aqk;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        double vkp = v[k, p], vkq = v[k, q];
                        v[k, p] = c * vkp - s * vkq; v[k, q] = s * vkp + c * vkq;
                    }
                }
        }
        var order = new[] { 0, 1, 2 }.OrderBy(i => a[i, i]).ToArray();
        Vector3d Axis(int i) => new Vector3d(v[0, i], v[1, i], v[2, i]);
        x = a[order[0], order[0]]; xaxis = Axis(order[0]);
        y = a[order[1], order[1]]; yaxis = Axis(order[1]);
        z = a[order[2], order[2]]; zaxis = Axis(order[2]);
        return true;
    }
}
