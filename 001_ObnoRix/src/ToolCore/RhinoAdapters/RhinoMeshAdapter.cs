using System.Collections.Generic;
using Rhino.Collections;
using Rhino.Geometry;
using ToolCore.Blank;

namespace ToolCore.RhinoAdapters
{
  /// <summary>
  /// Every path reports problems through Result.Failure rather than by throwing, so callers must
  /// check Ok before using Mesh.
  /// </summary>
  public static class RhinoMeshAdapter
  {
    public sealed class Result
    {
      public TriMesh Mesh;
      public IExactSurfaceReference ExactSurface;
      // Exact feature curves from Rhino's Brep topology. Geometry-neutral boundary:
      // no Rhino Curve is stored in TriMesh, ToolModel, or nesting packages.
      public IReadOnlyList<IFeatureCurveReference> FeatureCurves = System.Array.Empty<IFeatureCurveReference>();
      /// <summary>
      /// Counts quads turned into two triangles; a mesh of only triangles leaves this at zero.
      /// </summary>
      public int QuadsSplit;
      /// <summary>
      /// Triangles present before welding minus those left after it, so it counts whatever
      /// MeshWelder removed.
      /// </summary>
      public int DegenerateDropped;
      public string Failure;
      /// <summary>
      /// Both conditions are needed: a failure can be recorded after Mesh has already been
      /// assigned, as with the manifold check.
      /// </summary>
      public bool Ok { get { return Mesh != null && string.IsNullOrEmpty(Failure); } }
    }

    // ---------------------------------------------------------------------
    // Brep → TriMesh. Rhino only meshes the faces; final topology is enforced by
    // MeshWelder in one place.
    // ---------------------------------------------------------------------
    public static Result BrepToTriMesh(Brep brep, MeshPolicy policy)
    {
      Result r = new Result();
      if (brep == null) { r.Failure = "Không nhận được Brep."; return r; }
      if (!policy.IsValid) { r.Failure = "Chính sách chia lưới không hợp lệ."; return r; }
      Mesh[] meshes;
      try { meshes = Mesh.CreateFromBrep(brep, MeshingFor(policy)); }
      catch (System.Exception ex) { r.Failure = "Rhino không chia lưới được Brep: " + ex.Message; return r; }
      if (meshes == null || meshes.Length == 0) { r.Failure = "Rhino không trả về lưới nào cho Brep này."; return r; }
      // CreateFromBrep returns one mesh per face. Gather them into one mesh so the whole
      // part is split and welded together.
      Mesh whole = new Mesh();
      for (int i = 0; i < meshes.Length; i++)
        if (meshes[i] != null && meshes[i].Faces.Count > 0) whole.Append(meshes[i]);
      if (whole.Faces.Count == 0) { r.Failure = "Lưới dựng từ Brep không có mặt nào."; return r; }
      // ToTriMesh builds a new Result, so exact references are attached only afterwards and only
      // on success.
      r = ToTriMesh(whole, policy.WeldToleranceMm);
      if (r.Ok)
      {
        // Feature curves come from the Brep, not the mesh, so holes and exact boundaries survive
        // meshing error.
        r.FeatureCurves = ExactNakedFeatureCurves(brep, policy);
        r.ExactSurface = new RhinoBrepSurfaceReference(brep);
      }
      return r;
    }

    public static Result SurfaceToTriMesh(Surface surface, MeshPolicy policy)
    {
      if (surface == null) return new Result { Failure = "Không nhận được mặt." };
      // ToBrep may give null; BrepToTriMesh then reports the missing Brep.
      return BrepToTriMesh(surface.ToBrep(), policy);
    }

    // The policy tolerance is the external deviation allowed for every stored sample. The
    // refinement angle comes from the policy, and MaximumEdgeMm bounds coarse panel size.
    public static MeshingParameters MeshingFor(MeshPolicy policy)
    {
      return new MeshingParameters
      {
        Tolerance = policy.ChordToleranceMm,
        MinimumTolerance = policy.ChordToleranceMm / 10.0,
        RelativeTolerance = 0,
        MaximumEdgeLength = policy.MaximumEdgeMm,
        MinimumEdgeLength = policy.MinimumEdgeMm,
        RefineAngle = policy.RefineAngleDeg * System.Math.PI / 180.0,
        GridAspectRatio = 1.0,
        GridAmplification = 1.0,
        SimplePlanes = false,
        JaggedSeams = false,
        RefineGrid = true,
        ClosedObjectPostProcess = true,
      };
    }

    /// <summary>
    /// Adapt a Rhino mesh into ToolCore's ordered/re-weldable representation.
    ///
    /// Rhino.Mesh stores shared vertices by index but its Append/WeldVertices behaviour is not the
    /// quality gate we need. ToolCore welds across the entire mesh and then enforces the manifold
    /// invariant required by the membrane solver.
    /// No second winding rule is applied here; a flipped or inconsistent input remains rejected.
    /// </summary>
    public static Result ToTriMesh(Mesh mesh, double weldTolerance = 0)
    {
      Result r = new Result();
      if (mesh == null) { r.Failure = "Không nhận được lưới."; return r; }
      if (mesh.Vertices.Count < 3 || mesh.Faces.Count < 1) { r.Failure = "Lưới rỗng hoặc quá ít mặt."; return r; }

      // Preserve the exact positions of all corners from every face. Never centre a quad: a
      // flat reflex quad is non-convex, so a centre vertex would force one triangle through the air.
      var verts = new List<V3>(mesh.Faces.Count * 6);

      for (int i = 0; i < mesh.Faces.Count; i++)
      {
        MeshFace f = mesh.Faces[i];
        V3 a = ToV3(mesh.Vertices[f.A]), b = ToV3(mesh.Vertices[f.B]), c = ToV3(mesh.Vertices[f.C]);
        if (f.IsTriangle)
        {
          verts.Add(a); verts.Add(b); verts.Add(c);
        }
        else
        {
          V3 d = ToV3(mesh.Vertices[f.D]);
          r.QuadsSplit++;
          // Example: for a 10×2 rectangle both diagonals are equal, so the tie takes a–c.
          double da = (c - a).Length, db = (d - b).Length;
          // Split along the shorter diagonal.
          if (da <= db) { verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(a); verts.Add(c); verts.Add(d); }
          else { verts.Add(a); verts.Add(b); verts.Add(d); verts.Add(b); verts.Add(c); verts.Add(d); }
        }
      }
      // Checked because MeshWelder needs at least one whole triangle.
      if (verts.Count < 3) { r.Failure = "Không lấy được tam giác nào từ lưới."; return r; }

      // Taken before welding, since Weld can drop degenerate triangles.
      int before = verts.Count / 3;
      try { r.Mesh = MeshWelder.Weld(verts, weldTolerance); }
      catch (System.Exception ex) { r.Failure = "Không hàn được lưới: " + ex.Message; return r; }
      r.DegenerateDropped = before - r.Mesh.TriangleCount;
      // Welding must come before this check, because unwelded corners never share edges and would
      // hide a non-manifold join.
      if (!r.Mesh.IsManifold()) { r.Failure = "Lưới không phải đa tạp — có cạnh bị ba mặt dùng chung. Bộ giải màng cần mỗi cạnh trong có đúng hai mặt."; return r; }
      return r;
    }

    // Rhino's own Brep boundary topology is authoritative: its naked edges are joined and only
    // valid, closed loops are kept. Do not reconstruct boundaries from faces: that loses holes.
    static IReadOnlyList<IFeatureCurveReference> ExactNakedFeatureCurves(Brep brep, MeshPolicy policy)
    {
      try
      {
        // Joins are made here at four times the weld tolerance, with a floor of 1e-7 so a zero
        // weld tolerance still joins touching ends.
        Curve[] naked = brep.DuplicateNakedEdgeCurves(true, true);
        if (naked == null || naked.Length == 0) return System.Array.Empty<IFeatureCurveReference>();
        double tolerance = System.Math.Max(1e-7, 4.0 * policy.WeldToleranceMm);
        Curve[] joined = Curve.JoinCurves(naked, tolerance, true);
        // If joining yields nothing, the raw edges are still screened; open pieces are dropped
        // below.
        Curve[] source = joined != null && joined.Length > 0 ? joined : naked;
        var list = new List<IFeatureCurveReference>(source.Length);
        for (int i = 0; i < source.Length; i++)
        {
          Curve c = source[i];
          // A copy is stored so that later edits to the Brep's edges cannot change the reference.
          if (c != null && c.IsValid && c.IsClosed) list.Add(new RhinoFeatureCurveReference(c.DuplicateCurve()));
        }
        return list;
      }
      catch { return System.Array.Empty<IFeatureCurveReference>(); }
    }

    // Boundary polylines (in drawing XY) from a blank, ready to insert into a document.
    public static List<Polyline> BoundaryPolylines(BlankResult blank)
    {
      var result = new List<Polyline>();
      if (blank == null) return result;
      foreach (var loop in blank.Boundaries)
      {
        // Loops of fewer than three points enclose no area and are skipped.
        if (loop.Count < 3) continue;
        var pl = new Polyline(loop.Count + 1);
        foreach (var p in loop) pl.Add(new Point3d(p.X, p.Y, 0));
        // The first point is repeated so the polyline comes out closed.
        pl.Add(new Point3d(loop[0].X, loop[0].Y, 0));
        result.Add(pl);
      }
      return result;
    }

    public static List<Curve> FlatOutlineCurves(BlankResult blank, double tolerance = 1e-3)
    {
      var result = new List<Curve>();
      // Output is all or nothing: an untrusted or unclean blank gives an empty list, never a
      // partial outline.
      if (blank == null || !blank.Trustworthy || blank.Outline == null || !blank.Outline.Clean || blank.Outline.Loops.Count == 0)
        return result;
      foreach (OutlineLoop loop in blank.Outline.Loops)
      {
        var raw = new List<Curve>(loop.Segments.Count);
        foreach (OutlineSegment segment in loop.Segments)
        {
          Curve curve = ToCurve(segment);
          // One bad segment empties the whole result, not just its own loop.
          if (curve == null || !curve.IsValid) return new List<Curve>();
          raw.Add(curve);
        }
        // A loop can hold many individually valid curves. The flat result must never expose
        // those pieces; only the joined, closed chain is manufacturable.
        Curve[] joined = Curve.JoinCurves(raw, System.Math.Max(tolerance, 1e-9));
        if (joined == null || joined.Length != 1 || !joined[0].IsClosed)
          return new List<Curve>();
        result.Add(joined[0]);
      }
      return result;
    }

    static Curve ToCurve(OutlineSegment segment)
    {
      var start = new Point3d(segment.Start.X, segment.Start.Y, 0);
      var end = new Point3d(segment.End.X, segment.End.Y, 0);
      if (segment.Kind == OutlineSegmentKind.Line) return new LineCurve(start, end);
      // A full circle has start equal to end, so a three-point arc cannot describe it.
      if (segment.FullCircle)
      {
        var circle = new Circle(new Point3d(segment.Center.X, segment.Center.Y, 0), segment.RadiusMm);
        return circle.IsValid ? new ArcCurve(circle) : null;
      }
      // The midpoint sets which way the arc bends between start and end.
      V2 midpoint = segment.PointAt(0.5);
      var arc = new Arc(start, new Point3d(midpoint.X, midpoint.Y, 0), end);
      return arc.IsValid ? new ArcCurve(arc) : null;
    }

    public static Brep FlatSurface(BlankResult blank, double tolerance = 1e-3)
    {
      List<Curve> curves = FlatOutlineCurves(blank, tolerance);
      if (curves.Count == 0) return null;
      // Every loop goes in together so inner loops become holes in a single region.
      Brep[] planar = Brep.CreatePlanarBreps(curves, tolerance);
      if (planar == null || planar.Length != 1 || !planar[0].IsValid) return null;
      AreaMassProperties rhinoArea = AreaMassProperties.Compute(planar[0]);
      if (rhinoArea == null) return null;
      // Rhino may return a single planar region that does not match the blank's outline. Present
      // it only if its area agrees with the outline area; otherwise it would mislead as the
      // authored surface.
      double expected = blank.Outline.OutlineAreaMm2;
      // Relative check at one part per million: for 50 000 mm² the allowed difference is 0.05 mm².
      if (System.Math.Abs(rhinoArea.Area - expected) > System.Math.Max(1e-6, System.Math.Abs(expected) * 1e-6))
        return null;
      return planar[0];
    }

    // ---------------------------------------------------------------------
    // Zone mesh for display: flat nodes + the same triangulation as the core, vertex-coloured
    // by compliance zone. The colour comes from each element's check zone — never from a
    // threshold re-derived here — so preview and authority cannot disagree.
    // ---------------------------------------------------------------------
    public static Mesh FlatMeshWithZones(BlankResult blank)
    {
      // Each triangle must pair with the element at the same index, which supplies its colour.
      if (blank == null || !blank.Trustworthy || blank.FlatNodes.Length == 0
          || blank.Triangles.Length == 0 || blank.Triangles.Length != blank.Elements.Length) return null;
      Mesh m = new Mesh();
      for (int i = 0; i < blank.Triangles.Length; i++)
      {
        Tri t = blank.Triangles[i];
        if (t.A < 0 || t.B < 0 || t.C < 0
            || t.A >= blank.FlatNodes.Length || t.B >= blank.FlatNodes.Length || t.C >= blank.FlatNodes.Length) return null;
        // Vertices are not shared, so each triangle keeps one flat colour with no blending between
        // zones.
        int baseIdx = m.Vertices.Count;
        m.Vertices.Add(blank.FlatNodes[t.A].X, blank.FlatNodes[t.A].Y, 0);
        m.Vertices.Add(blank.FlatNodes[t.B].X, blank.FlatNodes[t.B].Y, 0);
        m.Vertices.Add(blank.FlatNodes[t.C].X, blank.FlatNodes[t.C].Y, 0);
        m.Faces.AddFace(baseIdx, baseIdx + 1, baseIdx + 2);
        System.Drawing.Color colour = ZoneColor(blank.Elements[i].Check.Zone);
        m.VertexColors.Add(colour); m.VertexColors.Add(colour); m.VertexColors.Add(colour);
      }
      m.Normals.ComputeNormals();
      return m;
    }

    public static System.Drawing.Color ZoneColor(FormingZone zone)
    {
      switch (zone)
      {
        case FormingZone.Safe: return System.Drawing.Color.FromArgb(120, 200, 130);
        case FormingZone.Marginal: return System.Drawing.Color.FromArgb(240, 205, 90);
        case FormingZone.Fail: return System.Drawing.Color.FromArgb(220, 85, 80);
        case FormingZone.Wrinkle: return System.Drawing.Color.FromArgb(170, 125, 210);
        case FormingZone.InsufficientStretch: return System.Drawing.Color.FromArgb(190, 215, 235);
        // Grey covers any zone without its own colour.
        default: return System.Drawing.Color.FromArgb(200, 200, 200);
      }
    }

    static V3 ToV3(Point3f p) { return new V3(p.X, p.Y, p.Z); }

    sealed class RhinoBrepSurfaceReference : IExactSurfaceReference
    {
      readonly Brep _brep;
      public RhinoBrepSurfaceReference(Brep brep) { _brep = brep; }
      public bool TryClosestPoint(V3 point, double maxDistanceMm, out V3 closest)
      {
        // On failure, closest is left as the query point.
        closest = point;
        try
        {
          Point3d p;
          ComponentIndex component; double u, v; Vector3d n;
          if (!_brep.ClosestPoint(new Point3d(point.X, point.Y, point.Z), out p, out component, out u, out v, maxDistanceMm, out n)) return false;
          if (!p.IsValid) return false;
          closest = new V3(p.X, p.Y, p.Z); return true;
        }
        catch { return false; }
      }
    }

    sealed class RhinoFeatureCurveReference : IFeatureCurveReference, IFeatureCurveLength
    {
      readonly Curve _curve;
      public RhinoFeatureCurveReference(Curve curve) { _curve = curve; }
      public bool IsClosed { get { return _curve.IsClosed; } }
      public bool TryClosestPoint(V3 point, out V3 closest)
      {
        closest = point;
        try { double t; if (!_curve.ClosestPoint(new Point3d(point.X, point.Y, point.Z), out t)) return false; Point3d p = _curve.PointAt(t); if (!p.IsValid) return false; closest = new V3(p.X, p.Y, p.Z); return true; }
        catch { return false; }
      }
      public bool TryLengthBetween(V3 a, V3 b, double maxDistanceMm, out double lengthMm)
      {
        lengthMm = 0;
        try
        {
          Point3d pa = new Point3d(a.X, a.Y, a.Z), pb = new Point3d(b.X, b.Y, b.Z);
          double ta, tb; if (!_curve.ClosestPoint(pa, out ta) || !_curve.ClosestPoint(pb, out tb)) return false;
          if (_curve.PointAt(ta).DistanceTo(pa) > maxDistanceMm || _curve.PointAt(tb).DistanceTo(pb) > maxDistanceMm) return false;
          double lo = System.Math.Min(ta, tb), hi = System.Math.Max(ta, tb);
          double raw = hi > lo ? _curve.GetLength(new Interval(lo, hi)) : 0;
          // A closed loop has two arcs between the two points; take the shorter one.
          if (_curve.IsClosed) raw = System.Math.Min(raw, _curve.GetLength() - raw);
          // Coincident points give a length of zero, which is reported as failure.
          if (raw <= 0 || double.IsNaN(raw) || double.IsInfinity(raw)) return false;
          lengthMm = raw; return true;
        }
        catch { return false; }
      }
      public bool TryCurvatureRadius(V3 nearPoint, out double radiusMm)
      {
        radiusMm = 0;
        try
        {
          double t; if (!_curve.ClosestPoint(new Point3d(nearPoint.X, nearPoint.Y, nearPoint.Z), out t)) return false;
          Vector3d k = _curve.CurvatureAt(t); double length = k.Length;
          // A straight stretch has near-zero curvature and therefore no finite radius.
          if (length <= 1e-12 || double.IsNaN(length) || double.IsInfinity(length)) return false;
          radiusMm = 1.0 / length; return radiusMm > 0 && !double.IsNaN(radiusMm) && !double.IsInfinity(radiusMm);
        }
        catch { return false; }
      }
    }
  }
}
