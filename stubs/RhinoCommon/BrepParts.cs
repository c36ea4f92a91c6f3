// Stand-in for the Rhino SDK (RhinoCommon): BrepFace, BrepEdge, BrepLoop, BrepTrim, BrepVertex, SurfaceCurvature.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public class BrepFace : Surface
{
    internal Surface Srf;
    internal List<List<Curve>> LoopCurves;
    internal int Piece;
    internal bool Untrimmed;
    internal readonly List<BrepLoop> loopList = new List<BrepLoop>();
    private List<List<Point2d>> uvLoops;
    private (double area, Point3d centroid, double pDotN)? integrals;

    internal BrepFace(Brep brep, Surface surface, List<List<Curve>> loops, bool reversed, int piece)
    {
        Brep = brep; Srf = surface; LoopCurves = loops; this.reversed = reversed; Piece = piece;
        Loops = new BrepLoopList(loopList);
    }

    private bool reversed;
    internal bool Reversed { get => reversed; set { reversed = value; integrals = null; } }

    public Brep Brep { get; internal set; }
    public int FaceIndex { get; internal set; }
    public bool OrientationIsReversed { get => Reversed; set => Reversed = value; }
    public BrepLoopList Loops { get; }
    public BrepLoop OuterLoop => loopList.FirstOrDefault(l => l.LoopType == BrepLoopType.Outer);

    internal void ClearCache() { uvLoops = null; integrals = null; }

    public Surface UnderlyingSurface() => Srf;
    public override bool IsValid => Srf != null && Srf.IsValid;
    public override Interval Domain(int direction) => Srf.Domain(direction);
    public override Point3d PointAt(double u, double v) => Srf.PointAt(u, v);
    public override Vector3d NormalAt(double u, double v) => Reversed ? -Srf.NormalAt(u, v) : Srf.NormalAt(u, v);
    public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => Srf.ClosestPoint(testPoint, out u, out v);
    public override bool IsClosed(int direction) => Srf.IsClosed(direction);
    public override bool TryGetCylinder(out Cylinder cylinder, double tolerance) => Srf.TryGetCylinder(out cylinder, tolerance);

    public override bool TryGetPlane(out Plane plane, double tolerance)
    {
        if (!Srf.TryGetPlane(out plane, tolerance)) return false;
        if (Reversed) plane.Flip();
        return true;
    }

    // A face is moved with its brep only.
    public override bool Transform(Transform xform) => false;

    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var box = BoundingBox.Empty;
        foreach (var loop in LoopCurves) foreach (var c in loop) box.Union(c.GetBoundingBox(accurate));
        if (!Srf.TryGetPlane(out _, Brep?.Tolerance ?? 1e-6)) box.Union(Srf.GetBoundingBox(accurate));
        return box;
    }

    public override Brep ToBrep() => DuplicateFace(false);

    /// <summary>
    /// duplicateMeshes is ignored, so no meshes come along with the copy, where Rhino copies the
    /// face's meshes when it is true.
    /// </summary>
    public Brep DuplicateFace(bool duplicateMeshes)
    {
        var b = new Brep { Tolerance = Brep?.Tolerance ?? 1e-6 };
        b.CopyFaces(new[] { this }, 0);
        b.BuildTopology();
        return b;
    }

    public Surface DuplicateSurface() => (Surface)Srf.Duplicate();

    public int[] AdjacentEdges() => loopList.SelectMany(l => l.trimList).Select(t => t.edge.EdgeIndex).Distinct().ToArray();

    // Splitting a face by curves is kernel work; Rhino gives null when it cannot.
    public Brep Split(IEnumerable<Curve> curves, double tolerance) => null;

    // The face pushed along a straight path; the sides follow its edges, caps close it.
    public Brep CreateExtrusion(Curve pathCurve, bool capped)
    {
        if (pathCurve == null || !pathCurve.IsLinear(RhinoMath.ZeroTolerance) || !TryGetPlane(out Plane plane, Brep?.Tolerance ?? 1e-6)) return null;
        var path = pathCurve.PointAtEnd - pathCurve.PointAtStart;
        var profiles = LoopCurves.Select(l => Curve.JoinCurves(l, Brep?.Tolerance ?? 1e-6)?.FirstOrDefault()).ToList();
        if (profiles.Any(p => p == null)) return null;
        return Brep.ExtrudeLoops(profiles, path, capped, capped);
    }

    // The face's curvature at a point: principal values from the shape operator of the surface.
    public SurfaceCurvature CurvatureAt(double u, double v) => SurfaceCurvature.Compute(this, u, v);

    /// <summary>
    /// Rhino gives the NURBS form of the whole underlying surface. Here a revolved surface gives
    /// null, and any other surface gives only a ruled surface between its south and north
    /// boundaries, which matches the surface only where it is straight along v.
    /// </summary>
    public NurbsSurface ToNurbsSurface()
    {
        if (Srf is RevSurface) return null;
        var south = Srf.BoundaryCurve(IsoStatus.South);
        var north = Srf.BoundaryCurve(IsoStatus.North);
        north.Reverse();
        return NurbsSurface.CreateRuledSurface(south, north);
    }

    // Where (u, v) lies against the face's loops, in the surface's own parameters.
    public PointFaceRelation IsPointOnFace(double u, double v)
    {
        Interval du = Srf.Domain(0), dv = Srf.Domain(1);
        double tu = 1e-9 * Math.Max(1, Math.Abs(du.Length)), tv = 1e-9 * Math.Max(1, Math.Abs(dv.Length));
        if (u < du.Min - tu || u > du.Max + tu || v < dv.Min - tv || v > dv.Max + tv) return PointFaceRelation.Exterior;
        if (Untrimmed)
            return (Math.Abs(u - du.Min) <= tu || Math.Abs(u - du.Max) <= tu || Math.Abs(v - dv.Min) <= tv || Math.Abs(v - dv.Max) <= tv)
                ? PointFaceRelation.Boundary : PointFaceRelation.Interior;
        uvLoops ??= LoopCurves.Select(l => l.SelectMany(c => Sample(c)).Select(p => { Srf.ClosestPoint(p, out double a, out double b); return new Point2d(a, b); }).ToList()).ToList();
        double tol = Math.Max(tu, tv) * 1000;
        bool inside = false;
        for (int li = 0; li < uvLoops.Count; li++)
        {
            var poly = uvLoops[li];
            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                if (new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0)).DistanceTo(new Point3d(u, v, 0), true) <= tol) return PointFaceRelation.Boundary;
            }
            bool inLoop = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > v) != (poly[j].Y > v) && u < (poly[j].X - poly[i].X) * (v - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inLoop = !inLoop;
            if (li == 0) inside = inLoop;
            else if (inLoop) inside = false;
        }
        return inside ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
    }

    internal Point3d ClosestPointOnFace(Point3d testPoint, out double u, out double v)
    {
        Srf.ClosestPoint(testPoint, out u, out v);
        if (IsPointOnFace(u, v) != PointFaceRelation.Exterior) return Srf.PointAt(u, v);
        Point3d best = Point3d.Unset;
        double bestD = double.MaxValue;
        foreach (var c in LoopCurves.SelectMany(l => l))
        {
            if (!c.ClosestPoint(testPoint, out double t)) continue;
            var p = c.PointAt(t);
            if (p.DistanceTo(testPoint) < bestD) { bestD = p.DistanceTo(testPoint); best = p; }
        }
        Srf.ClosestPoint(best, out u, out v);
        return best;
    }

    // Points along a curve: line pieces by their ends, arcs finely.
    internal static IEnumerable<Point3d> Sample(Curve c, int arcSegments = 64)
    {
        var pieces = c.Pieces;
        for (int k = 0; k < pieces.Count; k++)
        {
            int n = pieces[k].IsArc ? arcSegments : 1;
            for (int i = 0; i < n; i++) yield return pieces[k].At(i / (double)n);
        }
    }

    // Area, area centroid and the integral of p·n over the face (n the face normal), for mass properties.
    internal (double area, Point3d centroid, double pDotN) Integrals()
    {
        if (integrals.HasValue) return integrals.Value;
        double sign = Reversed ? -1 : 1;
        if (Srf.TryGetPlane(out Plane plane, Brep?.Tolerance ?? 1e-6))
        {
            // Shoelace sums over the loops in plane coordinates; arcs are refined (Richardson) to near exact.
            double A = 0, Mx = 0, My = 0;
            foreach (var loop in LoopCurves)
                foreach (var c in loop)
                    foreach (var piece in c.Pieces)
                    {
                        var s1 = Shoelace(piece, plane, piece.IsArc ? 128 : 1);
                        if (piece.IsArc)
                        {
                            var s2 = Shoelace(piece, plane, 256);
                            var s4 = Shoelace(piece, plane, 512);
                            (double a, double mx, double my) r1 = ((4 * s2.a - s1.a) / 3, (4 * s2.mx - s1.mx) / 3, (4 * s2.my - s1.my) / 3);
                            (double a, double mx, double my) r2 = ((4 * s4.a - s2.a) / 3, (4 * s4.mx - s2.mx) / 3, (4 * s4.my - s2.my) / 3);
                            s1 = ((16 * r2.a - r1.a) / 15, (16 * r2.mx - r1.mx) / 15, (16 * r2.my - r1.my) / 15);
                        }
                        A += s1.a; Mx += s1.mx; My += s1.my;
                    }
            var centroid = A != 0 ? plane.PointAt(Mx / A, My / A) : plane.Origin;
            var n = plane.ZAxis * sign;
            integrals = (Math.Abs(A), centroid, (new Vector3d(plane.Origin) * n) * A);
        }
        else
        {
            // Midpoint rule over the surface domain, span by span between kinks; trimmed faces count
            // only the cells whose middle lies on the face.
            var us = Srf.GridParams(0, 64);
            var vs = Srf.GridParams(1, 64);
            us = Refine(us, 64); vs = Refine(vs, 64);
            double area = 0, pn = 0;
            var sum = new Vector3d(0, 0, 0);
            for (int i = 0; i + 1 < us.Count; i++)
                for (int j = 0; j + 1 < vs.Count; j++)
                {
                    double u = 0.5 * (us[i] + us[i + 1]), v = 0.5 * (vs[j] + vs[j + 1]);
                    if (!Untrimmed && IsPointOnFace(u, v) == PointFaceRelation.Exterior) continue;
                    Srf.Partials(u, v, out var su, out var sv);
                    var cr = Vector3d.CrossProduct(su, sv) * ((us[i + 1] - us[i]) * (vs[j + 1] - vs[j]));
                    var p = Srf.PointAt(u, v);
                    double dA = cr.Length;
                    area += dA;
                    sum += new Vector3d(p) * dA;
                    pn += new Vector3d(p) * cr;
                }
            Interval du = Srf.Domain(0), dv = Srf.Domain(1);
            integrals = (area, area > 0 ? new Point3d(sum / area) : Srf.PointAt(du.Mid, dv.Mid), pn * sign);
        }
        return integrals.Value;
    }

    // At least n cells in all, split evenly inside each span.
    private static List<double> Refine(List<double> ps, int n)
    {
        int per = Math.Max(1, n / Math.Max(1, ps.Count - 1));
        var r = new List<double> { ps[0] };
        for (int i = 0; i + 1 < ps.Count; i++)
            for (int k = 1; k <= per; k++) r.Add(ps[i] + (ps[i + 1] - ps[i]) * k / per);
        return r;
    }

    private static (double a, double mx, double my) Shoelace(CurvePiece piece, Plane plane, int n)
    {
        double a = 0, mx = 0, my = 0;
        plane.ClosestParameter(piece.At(0), out double x0, out double y0);
        for (int i = 1; i <= n; i++)
        {
            plane.ClosestParameter(piece.At(i / (double)n), out double x1, out double y1);
            double cr = x0 * y1 - x1 * y0;
            a += cr / 2; mx += (x0 + x1) * cr / 6; my += (y0 + y1) * cr / 6;
            x0 = x1; y0 = y1;
        }
        return (a, mx, my);
    }

    internal Mesh ToMesh(MeshingParameters mp)
    {
        var mesh = new Mesh();
        if (Srf.TryGetPlane(out Plane plane, Brep?.Tolerance ?? 1e-6))
        {
            var loops = LoopCurves.Select(l => l.SelectMany(c => Sample(c, 32)).ToList()).ToList();
            var pts = loops.SelectMany(l => l).ToList();
            foreach (var p in pts) mesh.Vertices.Add(p);
            var uv = pts.Select(p => { plane.ClosestParameter(p, out double s, out double t); return new Point2d(s, t); }).ToList();
            var sizes = loops.Select(l => l.Count).ToList();
            foreach (var (a, b, c) in PolygonTriangulator.Triangulate(uv, sizes))
            {
                if (Reversed) mesh.Faces.AddFace(a, c, b); else mesh.Faces.AddFace(a, b, c);
            }
        }
        else
        {
            var us = Srf.GridParams(0, 32);
            var vs = Srf.GridParams(1, 32);
            foreach (double v in vs)
                foreach (double u in us)
                    mesh.Vertices.Add(Srf.PointAt(u, v));
            int nu = us.Count;
            for (int j = 0; j + 1 < vs.Count; j++)
                for (int i = 0; i + 1 < nu; i++)
                {
                    int a = j * nu + i, b = a + 1, c = a + nu + 1, d = a + nu;
                    if (Reversed) mesh.Faces.AddFace(a, d, c, b); else mesh.Faces.AddFace(a, b, c, d);
                }
            mesh.Faces.CullDegenerateFaces();
        }
        mesh.Normals.ComputeNormals();
        return mesh;
    }
}

public class BrepEdge : Curve
{
    internal Curve EdgeCurve;
    internal int Piece;
    internal readonly List<BrepTrim> trimList = new List<BrepTrim>();
    internal BrepEdge(int index, Curve curve) { EdgeIndex = index; EdgeCurve = curve; }

    public int EdgeIndex { get; }
    public BrepVertex StartVertex { get; internal set; }
    public BrepVertex EndVertex { get; internal set; }
    /// <summary>
    /// This is fixed at 0 here, where Rhino reports the tolerance stored on each edge.
    /// </summary>
    public double Tolerance => 0.0;

    public EdgeAdjacency Valence => trimList.Count == 0 ? EdgeAdjacency.None
        : trimList.Count == 1 ? EdgeAdjacency.Naked : trimList.Count == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold;

    public int[] AdjacentFaces() => trimList.Select(t => t.Face.FaceIndex).ToArray();
    public int[] TrimIndices() => trimList.Select(t => t.TrimIndex).ToArray();

    // Same curve within tolerance: the ends meet (either way round) and the middle lies on this edge.
    internal bool Matches(Curve c, double tol)
    {
        Point3d a = PointAtStart, b = PointAtEnd, ca = c.PointAtStart, cb = c.PointAtEnd;
        bool ends = (a.DistanceTo(ca) <= tol && b.DistanceTo(cb) <= tol) || (a.DistanceTo(cb) <= tol && b.DistanceTo(ca) <= tol);
        if (!ends) return false;
        var mid = c.PointAt(c.Domain.Mid);
        return EdgeCurve.ClosestPoint(mid, out double t) && EdgeCurve.PointAt(t).DistanceTo(mid) <= tol
            && c.ClosestPoint(PointAt(Domain.Mid), out double s) && c.PointAt(s).DistanceTo(PointAt(Domain.Mid)) <= tol;
    }

    internal bool SameDirection(Curve c)
    {
        if (!IsClosed) return PointAtStart.DistanceTo(c.PointAtStart) <= PointAtStart.DistanceTo(c.PointAtEnd);
        var mid = c.PointAt(c.Domain.Mid);
        EdgeCurve.ClosestPoint(mid, out double t);
        return EdgeCurve.TangentAt(t) * c.TangentAt(c.Domain.Mid) > 0;
    }

    // Convex/concave by the side the neighbour face's normal looks at, against the direction into this face.
    public Concavity ConcavityAt(double t, double tolerance)
    {
        if (trimList.Count != 2) return Concavity.None;
        var p = PointAt(t);
        var tan = TangentAt(t);
        var f0 = trimList[0].Face; var f1 = trimList[1].Face;
        f0.ClosestPoint(p, out double u0, out double v0);
        f1.ClosestPoint(p, out double u1, out double v1);
        var n0 = f0.NormalAt(u0, v0);
        var n1 = f1.NormalAt(u1, v1);
        if (Vector3d.VectorAngle(n0, n1) <= Math.Max(tolerance, RhinoMath.ZeroTolerance)) return Concavity.Flat;
        var loopTan = trimList[0].reversed ? -tan : tan;
        var into0 = Vector3d.CrossProduct(f0.Srf.NormalAt(u0, v0), loopTan);
        return n1 * into0 < 0 ? Concavity.Convex : Concavity.Concave;
    }

    public override Curve DuplicateCurve() => EdgeCurve.DuplicateCurve();

    internal override List<CurvePiece> BuildPieces() => EdgeCurve.Pieces;
    internal override Interval GetDomain() => EdgeCurve.Domain;
    internal override void SetDomain(Interval domain) { EdgeCurve.Domain = domain; }
    internal override Curve SubCurve(double t0, double t1) => EdgeCurve.Trim(t0, t1);
    internal override void ReverseData() { EdgeCurve.Reverse(); }
    internal override void CopyDataFrom(Curve source) { }
}

public class BrepLoop : GeometryBase
{
    internal readonly List<BrepTrim> trimList = new List<BrepTrim>();

    internal BrepLoop(BrepFace face, BrepLoopType type)
    {
        Face = face; LoopType = type;
        Trims = new BrepTrimList(trimList);
    }

    public BrepFace Face { get; }
    public BrepLoopType LoopType { get; }
    public BrepTrimList Trims { get; }

    // The loop's edges joined in the loop's direction.
    public Curve To3dCurve()
    {
        var parts = trimList.Select(t => { var c = t.edge.DuplicateCurve(); if (t.reversed) c.Reverse(); return c; }).ToList();
        if (parts.Count == 0) return null;
        if (parts.Count == 1) return parts[0];
        var poly = new PolyCurve();
        foreach (var c in parts) poly.Append(c);
        return poly;
    }

    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var box = BoundingBox.Empty;
        foreach (var t in trimList) box.Union(t.edge.GetBoundingBox(accurate));
        return box;
    }
}

public class BrepTrim
{
    internal readonly BrepEdge edge;
    internal readonly bool reversed;

    internal BrepTrim(BrepLoop loop, BrepEdge e, bool isReversed, int index) { Loop = loop; edge = e; reversed = isReversed; TrimIndex = index; }

    public BrepLoop Loop { get; }
    public BrepFace Face => Loop.Face;
    public BrepEdge Edge => edge;
    public int TrimIndex { get; }
    public bool IsReversed() => reversed;

    /// <summary>
    /// Only Boundary, Seam and Mated are ever given here, where Rhino also reports Singular, Slit
    /// and other trim types.
    /// </summary>
    public BrepTrimType TrimType => edge.trimList.Count == 1 ? BrepTrimType.Boundary
        : edge.trimList.Count(t => t.Face == Face) > 1 ? BrepTrimType.Seam : BrepTrimType.Mated;
}

public class BrepVertex : Point
{
    internal int Piece;
    internal readonly List<int> edges = new List<int>();

    internal BrepVertex(Point3d location) : base(location) { }

    public int[] EdgeIndices() => edges.ToArray();
}

// Principal curvatures and directions from the first and second fundamental forms (derivatives by differences).
public class SurfaceCurvature
{
    private double k1, k2;
    private Vector3d d1, d2;

    public double Kappa(int direction) => direction == 0 ? k1 : k2;
    public Vector3d Direction(int direction) => direction == 0 ? d1 : d2;

    /// <summary>
    /// Derivatives come from central differences with a step of 1e-4 of each domain length, and (u,
    /// v) is first pulled that step inside the domain. Results are therefore approximate, and at
    /// the domain edge they are taken just inside it; Rhino evaluates the surface's derivatives
    /// exactly.
    /// </summary>
    internal static SurfaceCurvature Compute(Surface s, double u, double v)
    {
        Interval du = s.Domain(0), dv = s.Domain(1);
        double hu = Math.Max(Math.Abs(du.Length), 1e-9) * 1e-4, hv = Math.Max(Math.Abs(dv.Length), 1e-9) * 1e-4;
        u = Math.Min(du.Max - hu, Math.Max(du.Min + hu, u));
        v = Math.Min(dv.Max - hv, Math.Max(dv.Min + hv, v));
        Point3d p = s.PointAt(u, v);
        Vector3d su = (s.PointAt(u + hu, v) - s.PointAt(u - hu, v)) / (2 * hu);
        Vector3d sv = (s.PointAt(u, v + hv) - s.PointAt(u, v - hv)) / (2 * hv);
        Vector3d suu = ((s.PointAt(u + hu, v) - p) + (s.PointAt(u - hu, v) - p)) / (hu * hu);
        Vector3d svv = ((s.PointAt(u, v + hv) - p) + (s.PointAt(u, v - hv) - p)) / (hv * hv);
        Vector3d suv = ((s.PointAt(u + hu, v + hv) - s.PointAt(u + hu, v - hv)) - (s.PointAt(u - hu, v + hv) - s.PointAt(u - hu, v - hv))) / (4 * hu * hv);
        var n = s.NormalAt(u, v);
        double E = su * su, F = su * sv, G = sv * sv, L = suu * n, M = suv * n, N = svv * n;
        double det = E * G - F * F;
        if (det <= 0) return null;
        double K = (L * N - M * M) / det, H = (E * N - 2 * F * M + G * L) / (2 * det);
        double root = Math.Sqrt(Math.Max(0, H * H - K));
        var c = new SurfaceCurvature { k1 = H + root, k2 = H - root };
        Vector3d Dir(double k, Vector3d fallback)
        {
            double a = M - k * F, b = k * E - L;
            if (Math.Abs(a) + Math.Abs(b) < 1e-12 * (Math.Abs(L) + Math.Abs(M) + Math.Abs(N) + 1e-300)) { a = N - k * G; b = k * F - M; }
            var d = a * su + b * sv;
            if (!d.Unitize()) { d = fallback; d.Unitize(); }
            return d;
        }
        c.d1 = Dir(c.k1, su);
        c.d2 = Vector3d.CrossProduct(n, c.d1);
        return c;
    }
}
