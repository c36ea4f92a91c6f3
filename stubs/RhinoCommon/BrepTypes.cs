// Stand-in for the Rhino SDK (RhinoCommon): Brep (makers, join, caps, queries; kernel operations fail as in Rhino) and its enums.
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }
public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }
public enum BrepTrimType { Unknown = 0, Boundary = 1, Mated = 2, Seam = 3, Singular = 4, CurveOnSurface = 5, PointOnSurface = 6, Slit = 7 }
public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }
public enum Concavity { None = -1, Flat = 0, Concave = 1, Convex = 2 }
public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }

// A Brep is kept as its faces (a surface, loops of 3D curves running counter-clockwise about the surface
// normal for the outer loop, clockwise for holes, and a reversed flag). Edges, trims and vertices are
// worked out from the loops: curves of faces of one joined piece that coincide within the tolerance share
// an edge. Kernel operations (booleans, splits, offsets, fillets, lofts...) return what Rhino returns
// when they fail.
public partial class Brep : GeometryBase
{
    internal readonly List<BrepFace> faceItems = new List<BrepFace>();
    internal readonly List<BrepEdge> edgeItems = new List<BrepEdge>();
    internal readonly List<BrepVertex> vertexItems = new List<BrepVertex>();
    internal readonly List<BrepLoop> loopItems = new List<BrepLoop>();
    internal readonly List<BrepTrim> trimItems = new List<BrepTrim>();
    internal double Tolerance = 1e-6;

    public Brep()
    {
        Faces = new BrepFaceList(this);
        Edges = new BrepEdgeList(this);
        Vertices = new BrepVertexList(this);
        Loops = new BrepLoopList(loopItems, this);
        Trims = new BrepTrimList(trimItems);
    }

    public BrepFaceList Faces { get; }
    public BrepEdgeList Edges { get; }
    public BrepVertexList Vertices { get; }
    public BrepLoopList Loops { get; }
    public BrepTrimList Trims { get; }

    public override ObjectType ObjectType => ObjectType.Brep;
    public override bool IsValid => !Disposed && faceItems.Count > 0 && faceItems.All(f => f.Srf != null && f.Srf.IsValid);

    // Closed: every edge is used by exactly two trims.
    public bool IsSolid => faceItems.Count > 0 && edgeItems.Count > 0 && edgeItems.All(e => e.trimList.Count == 2);

    public BrepSolidOrientation SolidOrientation
    {
        get
        {
            if (!IsSolid) return BrepSolidOrientation.None;
            double v = SignedVolume();
            return v > 0 ? BrepSolidOrientation.Outward : v < 0 ? BrepSolidOrientation.Inward : BrepSolidOrientation.Unknown;
        }
    }

    // ---- building ----------------------------------------------------------------------------

    internal BrepFace AddFace(Surface surface, List<List<Curve>> loops, bool reversed, int piece, bool untrimmed = false)
    {
        var f = new BrepFace(this, surface, loops, reversed, piece) { Untrimmed = untrimmed };
        faceItems.Add(f);
        return f;
    }

    internal void BuildTopology()
    {
        edgeItems.Clear(); vertexItems.Clear(); loopItems.Clear(); trimItems.Clear();
        double tol = Tolerance;
        var edgeGrid = new PointGrid<BrepEdge>(tol);
        for (int fi = 0; fi < faceItems.Count; fi++)
        {
            var f = faceItems[fi];
            f.Brep = this;
            f.FaceIndex = fi;
            f.loopList.Clear();
            f.ClearCache();
            for (int li = 0; li < f.LoopCurves.Count; li++)
            {
                var loop = new BrepLoop(f, li == 0 ? BrepLoopType.Outer : BrepLoopType.Inner);
                foreach (var c in f.LoopCurves[li])
                {
                    var edge = edgeGrid.Near(c.PointAtStart).FirstOrDefault(e => e.Piece == f.Piece && e.Matches(c, tol));
                    bool rev = false;
                    if (edge == null)
                    {
                        edge = new BrepEdge(edgeItems.Count, c.DuplicateCurve()) { Piece = f.Piece };
                        edgeItems.Add(edge);
                        edgeGrid.Add(edge.PointAtStart, edge);
                        edgeGrid.Add(edge.PointAtEnd, edge);
                    }
                    else rev = !edge.SameDirection(c);
                    var trim = new BrepTrim(loop, edge, rev, trimItems.Count);
                    trimItems.Add(trim);
                    edge.trimList.Add(trim);
                    loop.trimList.Add(trim);
                }
                f.loopList.Add(loop);
                loopItems.Add(loop);
            }
        }
        var vertexGrid = new PointGrid<BrepVertex>(tol);
        BrepVertex VertexAt(Point3d p, int piece)
        {
            var v = vertexGrid.Near(p).FirstOrDefault(x => x.Piece == piece && x.Location.DistanceTo(p) <= tol);
            if (v != null) return v;
            v = new BrepVertex(p) { Piece = piece };
            vertexItems.Add(v);
            vertexGrid.Add(p, v);
            return v;
        }
        foreach (var e in edgeItems)
        {
            e.StartVertex = VertexAt(e.PointAtStart, e.Piece);
            e.EndVertex = VertexAt(e.PointAtEnd, e.Piece);
            e.StartVertex.edges.Add(e.EdgeIndex);
            if (e.EndVertex != e.StartVertex) e.EndVertex.edges.Add(e.EdgeIndex);
        }
    }

    // Turns faces of each piece so that every shared edge is run in opposite directions by its two faces.
    internal void OrientFaces()
    {
        var done = new bool[faceItems.Count];
        for (int s = 0; s < faceItems.Count; s++)
        {
            if (done[s]) continue;
            done[s] = true;
            var queue = new Queue<BrepFace>();
            queue.Enqueue(faceItems[s]);
            while (queue.Count > 0)
            {
                var f = queue.Dequeue();
                foreach (var t in f.loopList.SelectMany(l => l.trimList))
                {
                    if (t.edge.trimList.Count != 2) continue;
                    var other = t.edge.trimList.First(x => x != t);
                    var g = other.Face;
                    if (done[g.FaceIndex]) continue;
                    bool mine = t.reversed ^ f.Reversed, theirs = other.reversed ^ g.Reversed;
                    if (mine == theirs) g.Reversed = !g.Reversed;
                    done[g.FaceIndex] = true;
                    queue.Enqueue(g);
                }
            }
        }
    }

    internal Brep CopyFaces(IEnumerable<BrepFace> faces, int piece)
    {
        foreach (var f in faces)
            AddFace((Surface)f.Srf.Duplicate(), f.LoopCurves.Select(l => l.Select(c => c.DuplicateCurve()).ToList()).ToList(), f.Reversed, piece, f.Untrimmed);
        return this;
    }

    public Brep DuplicateBrep()
    {
        var b = new Brep { Tolerance = Tolerance };
        foreach (var f in faceItems) b.CopyFaces(new[] { f }, f.Piece);
        b.BuildTopology();
        b.CopyUserDataFrom(this);
        return b;
    }

    public override GeometryBase Duplicate() => DuplicateBrep();

    public override bool Transform(Transform xform)
    {
        foreach (var f in faceItems)
        {
            if (!f.Srf.Transform(xform)) return false;
            foreach (var loop in f.LoopCurves) foreach (var c in loop) c.Transform(xform);
        }
        // Surfaces and loops move together, so a mirror turns the faces' normals with the geometry.
        BuildTopology();
        return true;
    }

    public void Append(Brep other)
    {
        if (other == null) return;
        int offset = faceItems.Count == 0 ? 0 : faceItems.Max(f => f.Piece) + 1;
        foreach (var f in other.faceItems) CopyFaces(new[] { f }, f.Piece + offset);
        BuildTopology();
    }

    /// <summary>
    /// Nothing is removed here and true is always returned, unlike Rhino, where Compact deletes
    /// unreferenced components of the brep.
    /// </summary>
    public bool Compact() => true;

    public void Flip()
    {
        foreach (var f in faceItems) f.Reversed = !f.Reversed;
    }

    public override BoundingBox GetBoundingBox(bool accurate)
    {
        var box = BoundingBox.Empty;
        foreach (var f in faceItems) box.Union(f.GetBoundingBox(accurate));
        return box;
    }

    public double GetArea() => faceItems.Sum(f => f.Integrals().area);

    internal double SignedVolume() => faceItems.Sum(f => f.Integrals().pDotN) / 3.0;

    // ---- static makers -------------------------------------------------------------------------

    public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

    // Closed planar curves; a curve inside another of the same plane is a hole of it, one inside a hole an island.
    public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
    {
        if (inputLoops == null) return null;
        double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
        var loops = new List<(Curve c, Plane p, double area)>();
        foreach (var c in inputLoops)
        {
            if (c == null || !c.IsValid || !c.IsClosed || !c.TryGetPlane(out Plane p, tol)) continue;
            double a = Math.Abs(c.SignedArea(p));
            if (a <= tol * tol) continue;
            loops.Add((c, p, a));
        }
        if (loops.Count == 0) return null;
        loops.Sort((x, y) => y.area.CompareTo(x.area));
        var parent = new int[loops.Count];
        var depth = new int[loops.Count];
        for (int i = 0; i < loops.Count; i++)
        {
            parent[i] = -1;
            for (int j = i - 1; j >= 0; j--)
            {
                if (!SamePlane(loops[i].p, loops[j].p, tol)) continue;
                if (loops[j].c.Contains(loops[i].c.PointAtStart, loops[j].p, tol) == PointContainment.Inside
                    || loops[j].c.Contains(loops[i].c.PointAt(loops[i].c.Domain.Mid), loops[j].p, tol) == PointContainment.Inside)
                {
                    parent[i] = j;
                    depth[i] = depth[j] + 1;
                    break;
                }
            }
        }
        var result = new List<Brep>();
        for (int i = 0; i < loops.Count; i++)
        {
            if (depth[i] % 2 != 0) continue;
            var holes = Enumerable.Range(0, loops.Count).Where(k => parent[k] == i && depth[k] == depth[i] + 1).Select(k => loops[k].c);
            var b = new Brep { Tolerance = tol };
            b.AddPlanarFace(loops[i].p, loops[i].c, holes, 0);
            b.BuildTopology();
            result.Add(b);
        }
        return result.ToArray();
    }

    private static bool SamePlane(Plane a, Plane b, double tol)
        => a.ZAxis.IsParallelTo(b.ZAxis, 1e-3) != 0 && Math.Abs(a.DistanceTo(b.Origin)) <= tol;

    // A planar face on the curves' plane; the normal follows the outer curve's turning (right hand).
    internal BrepFace AddPlanarFace(Plane plane, Curve outer, IEnumerable<Curve> holes, int piece, bool keepPlaneNormal = false)
    {
        if (!keepPlaneNormal && outer.ClosedCurveOrientation(plane) == CurveOrientation.Clockwise) plane.Flip();
        var loops = new List<List<Curve>> { Oriented(outer, plane, true) };
        loops.AddRange(holes.Select(h => Oriented(h, plane, false)));
        return AddPlanarFace(plane, loops, piece);
    }

    // Loops already running counter-clockwise (outer) and clockwise (holes) about the plane's normal.
    internal BrepFace AddPlanarFace(Plane plane, List<List<Curve>> loops, int piece)
    {
        var pts = loops[0].SelectMany(c => BrepFace.Sample(c)).ToList();
        double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
        foreach (var q in pts)
        {
            plane.ClosestParameter(q, out double s, out double t);
            x0 = Math.Min(x0, s); x1 = Math.Max(x1, s); y0 = Math.Min(y0, t); y1 = Math.Max(y1, t);
        }
        return AddFace(new PlaneSurface(plane, new Interval(x0, x1), new Interval(y0, y1)), loops, false, piece);
    }

    private static List<Curve> Oriented(Curve c, Plane plane, bool counterClockwise)
    {
        var d = c.DuplicateCurve();
        var o = d.ClosedCurveOrientation(plane);
        if ((o == CurveOrientation.CounterClockwise) != counterClockwise) d.Reverse();
        var segs = d.DuplicateSegments();
        return segs.Length > 0 ? segs.ToList() : new List<Curve> { d };
    }

    // The curves join into the one boundary of a face on the given plane (its normal is kept).
    public static Brep CreateTrimmedPlane(Plane plane, IEnumerable<Curve> curves)
    {
        var joined = Curve.JoinCurves(curves.Where(c => c != null), 1e-6);
        if (joined == null || joined.Length != 1 || !joined[0].IsClosed) return null;
        var b = new Brep();
        b.AddPlanarFace(plane, joined[0], Array.Empty<Curve>(), 0, keepPlaneNormal: true);
        b.BuildTopology();
        return b;
    }

    public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance)
        => CreateFromCorners(new[] { corner1, corner2, corner3 }, tolerance);

    private static Brep CreateFromCorners(Point3d[] pts, double tolerance)
    {
        if (pts.Length == 4)
        {
            if (Plane.FitPlaneToPoints(pts, out Plane fit, out double dev) != PlaneFitResult.Success || dev > Math.Max(tolerance, RhinoMath.ZeroTolerance))
            {
                // A twisted quad becomes a bilinear surface.
                return CreateFromSurface(NurbsSurface.CreateFromCorners(pts[0], pts[1], pts[2], pts[3]));
            }
        }
        var plane = new Plane(pts[0], pts[1], pts[2]);
        if (!plane.IsValid) return null;
        var poly = new PolylineCurve(pts.Concat(new[] { pts[0] }));
        var b = new Brep { Tolerance = Math.Max(tolerance, RhinoMath.ZeroTolerance) };
        b.AddPlanarFace(plane, poly, Array.Empty<Curve>(), 0);
        b.BuildTopology();
        return b;
    }

    public static Brep CreateFromBox(Box box)
    {
        if (!box.IsValid) return null;
        return CreateFromBox(box.GetCorners());
    }

    // Corners in Rhino's order: bottom 0-1-2-3 counter-clockwise, top 4-5-6-7 above them.
    public static Brep CreateFromBox(IEnumerable<Point3d> corners)
    {
        var c = corners?.ToArray();
        if (c == null || c.Length != 8) return null;
        double size = new BoundingBox(c).Diagonal.Length;
        var b = new Brep { Tolerance = Math.Max(1e-9 * size, RhinoMath.ZeroTolerance) };
        int[][] quads = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
        foreach (var q in quads)
        {
            var pts = q.Select(i => c[i]).ToList();
            var plane = new Plane(pts[0], pts[1], pts[3]);
            if (!plane.IsValid) return null;
            pts.Add(pts[0]);
            b.AddPlanarFace(plane, new PolylineCurve(pts), Array.Empty<Curve>(), 0);
        }
        b.BuildTopology();
        b.OrientFaces();
        if (b.SignedVolume() < 0) b.Flip();
        return b;
    }

    public static Brep CreateFromCylinder(Cylinder cylinder, bool capBottom, bool capTop)
    {
        if (!cylinder.IsValid || !cylinder.IsFinite) return null;
        var circle = cylinder.CircleAt(cylinder.Height1);
        return ExtrudeLoops(new List<Curve> { new ArcCurve(circle) }, cylinder.Axis * cylinder.TotalHeight, capBottom, capTop);
    }

    // Each loop (closed planar curves, first the outer) pushed along a straight path; caps are planar faces.
    internal static Brep ExtrudeLoops(List<Curve> profiles, Vector3d path, bool capStart, bool capEnd)
    {
        if (profiles.Count == 0 || path.IsTiny()) return null;
        var b = new Brep { Tolerance = Math.Max(1e-9 * (path.Length + profiles[0].GetBoundingBox(true).Diagonal.Length), RhinoMath.ZeroTolerance) };
        foreach (var p in profiles)
            foreach (var seg in p.DuplicateSegments().DefaultIfEmpty(p.DuplicateCurve()))
                b.AddSurfaceFace(new SumSurface(seg, path), 0);
        bool closed = profiles.All(p => p.IsClosed) && profiles[0].TryGetPlane(out Plane plane);
        if (closed && (capStart || capEnd))
        {
            profiles[0].TryGetPlane(out plane);
            var holes = profiles.Skip(1).ToList();
            if (capStart) b.AddPlanarFace(plane, profiles[0], holes, 0);
            if (capEnd)
            {
                var moved = Rhino.Geometry.Transform.Translation(path);
                var top = profiles[0].DuplicateCurve(); top.Transform(moved);
                var topHoles = holes.Select(h => { var d = h.DuplicateCurve(); d.Transform(moved); return d; }).ToList();
                var tp = plane; tp.Transform(moved);
                b.AddPlanarFace(tp, top, topHoles, 0);
            }
        }
        b.BuildTopology();
        b.OrientFaces();
        if (b.IsSolid && b.SignedVolume() < 0) b.Flip();
        return b;
    }

    // An untrimmed face over the whole domain of the surface.
    internal BrepFace AddSurfaceFace(Surface surface, int piece)
    {
        var sides = new[] { IsoStatus.South, IsoStatus.East, IsoStatus.North, IsoStatus.West };
        var loop = new List<Curve>();
        foreach (var side in sides)
        {
            var c = surface.BoundaryCurve(side);
            // A side that shrinks to a point (a pole) has no edge.
            if (c.GetLength() > Tolerance) loop.Add(c);
        }
        return AddFace(surface, new List<List<Curve>> { loop }, false, piece, untrimmed: true);
    }

    public static Brep CreateFromSurface(Surface surface)
    {
        if (surface == null || !surface.IsValid) return null;
        if (surface is BrepFace face) return face.DuplicateFace(false);
        if (surface is Extrusion ext) return ext.ToBrep();
        var b = new Brep { Tolerance = Math.Max(1e-9 * surface.GetBoundingBox(false).Diagonal.Length, RhinoMath.ZeroTolerance) };
        b.AddSurfaceFace((Surface)surface.Duplicate(), 0);
        b.BuildTopology();
        return b;
    }

    public static Brep CreateFromRevSurface(RevSurface surface, bool capStart, bool capEnd)
    {
        var b = CreateFromSurface(surface);
        if (b == null || !(capStart || capEnd)) return b;
        return b.CapPlanarHoles(b.Tolerance * 10) ?? b;
    }

    // One planar face per mesh face (a twisted quad gives two triangles), joined.
    public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
    {
        // In this stub trimmedTriangles is ignored and every triangle becomes a trimmed planar
        // face, whereas Rhino turns triangles into degenerate quad faces when trimmedTriangles is
        // false.
        if (mesh == null || mesh.Faces.Count == 0) return null;
        var b = new Brep { Tolerance = Math.Max(1e-9 * mesh.GetBoundingBox(true).Diagonal.Length, RhinoMath.ZeroTolerance) };
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            var f = mesh.Faces[i];
            Point3d A = mesh.Vertices[f.A], B = mesh.Vertices[f.B], C = mesh.Vertices[f.C], D = mesh.Vertices[f.D];
            var quads = new List<Point3d[]>();
            if (f.IsQuad && Math.Abs(new Plane(A, B, C).DistanceTo(D)) <= b.Tolerance) quads.Add(new[] { A, B, C, D });
            else if (f.IsQuad) { quads.Add(new[] { A, B, C }); quads.Add(new[] { A, C, D }); }
            else quads.Add(new[] { A, B, C });
            foreach (var q in quads)
            {
                var plane = new Plane(q[0], q[1], q[2]);
                if (!plane.IsValid) continue;
                b.AddPlanarFace(plane, new PolylineCurve(q.Concat(new[] { q[0] })), Array.Empty<Curve>(), 0, keepPlaneNormal: true);
            }
        }
        if (b.faceItems.Count == 0) return null;
        b.BuildTopology();
        return b;
    }

    public static Brep TryConvertBrep(GeometryBase geometry) => geometry switch
    {
        Brep brep => brep.DuplicateBrep(),
        Extrusion ext => ext.ToBrep(),
        Surface srf => CreateFromSurface(srf),
        SubD subd => subd.ToBrep(null),
        _ => null,
    };

    // Breps whose naked edges meet are put into one piece; the rest stay as they are.
    public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
    {
        var list = brepsToJoin?.Where(b => b != null && b.IsValid).ToList();
        if (list == null || list.Count == 0) return null;
        double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
        var group = Enumerable.Range(0, list.Count).ToArray();
        int Find(int i) { while (group[i] != i) i = group[i] = group[group[i]]; return i; }
        var grid = new PointGrid<(int owner, BrepEdge edge)>(tol);
        for (int i = 0; i < list.Count; i++)
            foreach (var e in list[i].edgeItems.Where(e => e.trimList.Count == 1))
            {
                foreach (var (j, o) in grid.Near(e.PointAtStart))
                    if (Find(i) != Find(j) && o.Matches(e, tol)) group[Find(i)] = Find(j);
                grid.Add(e.PointAtStart, (i, e));
                grid.Add(e.PointAtEnd, (i, e));
            }
        var result = new List<Brep>();
        foreach (var g in Enumerable.Range(0, list.Count).GroupBy(Find))
        {
            var b = new Brep { Tolerance = tol };
            foreach (int i in g) b.CopyFaces(list[i].faceItems, 0);
            b.BuildTopology();
            b.OrientFaces();
            if (b.IsSolid && b.SignedVolume() < 0) b.Flip();
            result.Add(b);
        }
        return result.ToArray();
    }

    // Closed planar chains of naked edges get a planar face each, made of those edges; null when there is none.
    public Brep CapPlanarHoles(double tolerance)
    {
        double tol = Math.Max(tolerance, Tolerance);
        var naked = edgeItems.Where(e => e.trimList.Count == 1).Select(e => e.DuplicateCurve()).ToList();
        var caps = new List<Brep>();
        while (naked.Count > 0)
        {
            var chain = new List<Curve> { naked[0] };
            naked.RemoveAt(0);
            while (chain[^1].PointAtEnd.DistanceTo(chain[0].PointAtStart) > tol)
            {
                var end = chain[^1].PointAtEnd;
                int k = naked.FindIndex(c => c.PointAtStart.DistanceTo(end) <= tol || c.PointAtEnd.DistanceTo(end) <= tol);
                if (k < 0) break;
                var next = naked[k];
                naked.RemoveAt(k);
                if (next.PointAtStart.DistanceTo(end) > tol) next.Reverse();
                chain.Add(next);
            }
            if (chain[^1].PointAtEnd.DistanceTo(chain[0].PointAtStart) > tol) continue;
            var pts = chain.SelectMany(c => BrepFace.Sample(c)).ToList();
            if (Plane.FitPlaneToPoints(pts, out Plane plane, out double dev) != PlaneFitResult.Success || dev > tol) continue;
            var joined = Curve.JoinCurves(chain.Select(c => c.DuplicateCurve()), tol);
            if (joined == null || joined.Length != 1) continue;
            if (joined[0].ClosedCurveOrientation(plane) == CurveOrientation.Clockwise) plane.Flip();
            var cap = new Brep { Tolerance = tol };
            cap.AddPlanarFace(plane, new List<List<Curve>> { chain }, 0);
            cap.BuildTopology();
            caps.Add(cap);
        }
        if (caps.Count == 0) return null;
        var all = JoinBreps(new[] { this }.Concat(caps), tol);
        if (all == null || all.Length != 1) return null;
        var solid = all[0];
        if (solid.IsSolid && solid.SignedVolume() < 0) solid.Flip();
        return solid;
    }

    // A copy of the faces with their inner loops left out.
    public Brep RemoveHoles(double tolerance)
    {
        var b = new Brep { Tolerance = Tolerance };
        foreach (var f in faceItems)
            b.AddFace((Surface)f.Srf.Duplicate(), new List<List<Curve>> { f.LoopCurves[0].Select(c => c.DuplicateCurve()).ToList() }, f.Reversed, f.Piece, f.Untrimmed);
        b.BuildTopology();
        return b;
    }

    public Curve[] DuplicateEdgeCurves() => DuplicateEdgeCurves(false);

    public Curve[] DuplicateEdgeCurves(bool nakedOnly)
        => edgeItems.Where(e => !nakedOnly || e.trimList.Count == 1).Select(e => e.DuplicateCurve()).ToArray();

    public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner)
        => edgeItems.Where(e => e.trimList.Count == 1
                && ((outer && e.trimList[0].Loop.LoopType == BrepLoopType.Outer) || (inner && e.trimList[0].Loop.LoopType == BrepLoopType.Inner)))
            .Select(e => e.DuplicateCurve()).ToArray();

    // ---- queries ------------------------------------------------------------------------------

    public Point3d ClosestPoint(Point3d testPoint)
        => ClosestPoint(testPoint, out Point3d p, out _, out _, out _, 0, out _) ? p : Point3d.Unset;

    public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
    {
        closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = RhinoMath.UnsetValue; normal = Vector3d.Unset;
        double best = double.MaxValue;
        foreach (var f in faceItems)
        {
            var p = f.ClosestPointOnFace(testPoint, out double u, out double v);
            double d = p.DistanceTo(testPoint);
            // Only faces are tried here, so ci always names a BrepFace in this stub, whereas Rhino
            // can report a brep edge or vertex as the component holding the closest point.
            if (d < best) { best = d; closestPoint = p; s = u; t = v; ci = new ComponentIndex(ComponentIndexType.BrepFace, f.FaceIndex); normal = f.NormalAt(u, v); }
        }
        if (best == double.MaxValue) return false;
        return maximumDistance <= 0 || best <= maximumDistance;
    }

    // Counts crossings of a ray with the faces' triangles (the brep meshed the plain way).
    public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
    {
        if (!IsSolid) return false;
        var meshes = Mesh.CreateFromBrep(this, MeshingParameters.Default);
        if (meshes == null) return false;
        var tris = meshes.SelectMany(m => m.Triangles()).ToList();
        foreach (var tri in tris)
            if (Mesh.ClosestOnTriangle(point, tri.Item1, tri.Item2, tri.Item3).DistanceTo(point) <= tolerance) return !strictlyIn;
        var dir = new Vector3d(0.5773, 0.5774, 0.5775);
        int hits = 0;
        foreach (var (a, b, c) in tris)
        {
            Vector3d e1 = b - a, e2 = c - a, pv = Vector3d.CrossProduct(dir, e2);
            double det = e1 * pv;
            if (Math.Abs(det) < 1e-15) continue;
            Vector3d tv = point - a;
            double u = (tv * pv) / det;
            if (u < 0 || u > 1) continue;
            Vector3d qv = Vector3d.CrossProduct(tv, e1);
            double v = (dir * qv) / det;
            if (v < 0 || u + v > 1) continue;
            if ((e2 * qv) / det > 0) hits++;
        }
        return hits % 2 == 1;
    }

    // ---- kernel work: Rhino's answers on failure ----------------------------------------------

    public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) => null;
    public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => null;
    public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => null;
    public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance, bool manifoldOnly) => null;
    public static Brep[] CreateBooleanIntersection(Brep firstBrep, Brep secondBrep, double tolerance) => null;
    public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) => null;
    public static Brep[] CreateBooleanSplit(Brep firstBrep, Brep secondBrep, double tolerance) => null;
    public static Brep[] CreateFilletEdges(Brep brep, IEnumerable<int> edgeIndices, IEnumerable<double> startRadii, IEnumerable<double> endRadii, BlendType blendType, RailType railType, double tolerance) => Array.Empty<Brep>();
    public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
    {
        outBlends = Array.Empty<Brep>(); outWalls = Array.Empty<Brep>();
        return null;
    }
    public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, bool shrink, double tolerance, out Brep[] outBlends, out Brep[] outWalls)
        => CreateOffsetBrep(brep, distance, solid, extend, tolerance, out outBlends, out outWalls);
    public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid) => null;
    public static Brep[] CreatePipe(Curve rail, double radius, bool localBlending, PipeCapMode cap, bool fitRail, double absoluteTolerance, double angleToleranceRadians) => Array.Empty<Brep>();
    public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed) => Array.Empty<Brep>();
    public static Brep[] CreateShell(Brep brep, IEnumerable<int> facesToRemove, double distance, double tolerance) => null;
    public static Brep CreateTrimmedSurface(BrepFace trimSource, Surface surfaceSource, double tolerance) => null;
    public static Brep CopyTrimCurves(BrepFace trimSource, Surface surfaceSource, double tolerance) => null;

    public Brep[] Split(Brep cutter, double intersectionTolerance) => Array.Empty<Brep>();
    public Brep[] Split(IEnumerable<Brep> cutters, double intersectionTolerance) => Array.Empty<Brep>();
    public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance) => Array.Empty<Brep>();
    /// <summary>
    /// Like the two overloads below, this leaves the faces untouched and always returns false in
    /// this stub, unlike Rhino, which merges coplanar neighbouring faces and returns true when it
    /// merged any.
    /// </summary>
    public bool MergeCoplanarFaces(double tolerance) => false;
    public bool MergeCoplanarFaces(double tolerance, double angleTolerance) => false;
    public bool MergeCoplanarFaces(int faceIndex0, int faceIndex1, double tolerance, double angleTolerance) => false;
    /// <summary>
    /// Nothing is mended in this stub and the answer is just IsValid, unlike Rhino, which tries to
    /// repair the brep within the given tolerance.
    /// </summary>
    public bool Repair(double tolerance) => IsValid;
}

public enum BlendType { Chamfer = 0, Fillet = 1, Blend = 2 }
public enum RailType { DistanceFromEdge = 0, RollingBall = 1, DistanceBetweenRails = 2 }
public enum PipeCapMode { None = 0, Flat = 1, Round = 2 }
public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }

// Items filed by the grid cell of a point (cell size a few tolerances), to find near neighbours fast.
internal class PointGrid<T>
{
    private readonly double cell;
    private readonly Dictionary<(long, long, long), List<T>> cells = new Dictionary<(long, long, long), List<T>>();

    internal PointGrid(double tolerance) { cell = Math.Max(tolerance, 1e-12) * 4; }

    private (long, long, long) Key(Point3d p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));

    internal void Add(Point3d p, T item)
    {
        var k = Key(p);
        if (!cells.TryGetValue(k, out var list)) cells[k] = list = new List<T>();
        list.Add(item);
    }

    internal IEnumerable<T> Near(Point3d p)
    {
        var (x, y, z) = Key(p);
        var seen = new HashSet<T>();
        for (long i = x - 1; i <= x + 1; i++)
            for (long j = y - 1; j <= y + 1; j++)
                for (long k = z - 1; k <= z + 1; k++)
                    if (cells.TryGetValue((i, j, k), out var list))
                        foreach (var item in list) if (seen.Add(item)) yield return item;
    }
}
