/*
 * Turns a closed, all-planar solid into a sheet-metal body, and joins two sheet bodies with tabs
 * and slots. ConvertToSheetMetal checks its inputs, maps picked points to faces to remove, and
 * shells the solid. It then calls RoundCreases to fillet the chosen creases and add each bend to
 * the result's Bends list, and rips the remaining convex wall-to-wall edges through
 * SmCornerEngine.Rip. Both the crease search and the rip scan use IsWall, which checks that a face
 * has an opposite face one thickness away. TabAndSlot adds tab boxes along an edge of A, cuts
 * enlarged boxes out of B, and rejects the pair if A and B still overlap.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObnoRix.Utils.MetalDesign
{
  public static class SmJoinEngine
  {
    //----Convert to Sheet Metal: khối đặc mọi mặt phẳng → sheet metal. Bỏ các
    //mặt đã chọn và tạo vỏ dày t (ra ngoài hoặc vào trong) → bo các cạnh gập
    //giữa hai vách với bán kính R (Brep.CreateFilletEdges) → xẻ (Rip) các cạnh
    //lồi thẳng còn lại giữa hai vách không thuộc chỗ gập nào.
    public static SmBuildResult ConvertToSheetMetal(Brep solid, IList<Point3d> openFaces,
      double thickness, double radius, IList<Point3d> bendEdges, double ripGap,
      bool thicknessOutward, double tol)
    {
      var r = new SmBuildResult();
      var ci = CultureInfo.CurrentCulture;
      if (solid == null || !solid.IsValid || !solid.IsSolid)
        return SmFlangeEngine.Fail(r, "Cần KHỐI đặc kín.");
      if (solid.Faces.Any(f => !f.IsPlanar(tol)))
        return SmFlangeEngine.Fail(r, "Mọi mặt của khối phải PHẲNG (Convert to Sheet Metal nhận khối mặt phẳng).");
      if (thickness <= tol) return SmFlangeEngine.Fail(r, "Thickness phải > 0.");
      if (radius < 0) return SmFlangeEngine.Fail(r, "Radius phải ≥ 0.");
      if (ripGap <= tol) return SmFlangeEngine.Fail(r, "Rip gap phải > 0.");
      if (openFaces == null || openFaces.Count == 0)
        return SmFlangeEngine.Fail(r, "Chọn ít nhất một mặt bỏ (miệng hở) — khối kín không trải được.");
      var idx = new List<int>();
      // Each picked point selects the face whose closest point is nearest to it. A second point on
      // an already chosen face adds nothing. A point for which no face returns a closest point is
      // dropped.
      foreach (var p in openFaces)
      {
        int best = -1; double bestD = double.MaxValue;
        foreach (var f in solid.Faces)
          if (f.ClosestPoint(p, out double u, out double v))
          {
            var cp = f.PointAt(u, v); var d = cp.DistanceTo(p);
            if (d < bestD) { bestD = d; best = f.FaceIndex; }
          }
        if (best >= 0 && !idx.Contains(best)) idx.Add(best);
      }
      var bb = solid.GetBoundingBox(true);
      Brep sheet = null;
      // Both offset signs are tried, and each shell is classified by its bounding box. For a
      // 100×100×100 box (diagonal ≈ 173.2) with t = 2, an outward shell measures 104 per side
      // (diagonal ≈ 180.1 > 174.2), while an inward shell keeps ≈ 173.2. The first shell that
      // matches thicknessOutward is used.
      foreach (var sgn in new[] { thickness, -thickness })
      {
        var cand = Brep.CreateShell(solid, idx, sgn, tol);
        if (cand == null || cand.Length != 1 || !cand[0].IsSolid) continue;
        bool outward = cand[0].GetBoundingBox(true).Diagonal.Length > bb.Diagonal.Length + thickness * 0.5;
        if (outward == thicknessOutward) { sheet = cand[0]; break; }
      }
      if (sheet == null) return SmFlangeEngine.Fail(r, "Không tạo được vỏ dày t (mặt quá nhỏ so với bề dày?).");
      // Face normals must point out of the material before the convexity and outward-normal tests
      // below.
      if (sheet.SolidOrientation == BrepSolidOrientation.Inward) sheet.Flip();
      // A null bendEdges becomes an empty list, not null, so RoundCreases takes its hint branch
      // and bends only the picked edges. With no hints, no bends are made and the shell is
      // returned unchanged.
      Brep body = sheet, rounded = RoundCreases(body, bendEdges ?? new List<Point3d>(), thickness, radius, tol, r.Bends, out string roundErr, out _); if (rounded == null) return SmFlangeEngine.Fail(r, roundErr); body = rounded;
      var apex = new List<Point3d>();
      foreach (var e0 in body.Edges)
      {
        if (!e0.IsLinear(tol) || e0.AdjacentFaces().Length != 2) continue;
        if (e0.GetLength() <= 2 * thickness) continue;   // cạnh ngắn cỡ t = mép bề dày, không phải cạnh góc
        if (e0.ConcavityAt(e0.Domain.Mid, tol) != Concavity.Convex) continue;
        var adj = e0.AdjacentFaces();
        if (adj.Any(i => !body.Faces[i].IsPlanar(tol))) continue;
        if (!IsWall(body, body.Faces[adj[0]], thickness, tol) || !IsWall(body, body.Faces[adj[1]], thickness, tol)) continue;
        var mid = e0.PointAt(e0.Domain.Mid);
        var dir = e0.PointAtEnd - e0.PointAtStart; dir.Unitize();
        // Skips an edge that is parallel to a bend already recorded and within 3·(R + t) of its
        // axis, so edges beside a bend are not ripped. With R = 1 and t = 2, that distance is 9.
        if (r.Bends.Any(b => { var ax = b.Axis.Direction; ax.Unitize(); return Math.Abs(Math.Abs(ax * dir) - 1) < 1e-6 && b.Axis.DistanceTo(mid, false) < 3 * (radius + thickness); })) continue;
        apex.Add(mid);
      }
      int cornerBends = 0;
      if (apex.Count > 0)
      {
        // The relief size is radius + thickness + ripGap, for example 1 + 2 + 0.5 = 3.5. The
        // report below prints the same sum.
        var cr = SmCornerEngine.Rip(body, apex, ripGap, true, radius + thickness + ripGap, tol);
        if (!cr.Ok) return SmFlangeEngine.Fail(r, "Xẻ góc: " + cr.Error);
        body = cr.Solid; cornerBends = apex.Count;
      }
      r.Solid = body;
      new SmSheetInfo { Thickness = thickness, Radius = radius, Source = "Convert" }.WriteTo(body);
      r.Report = SmFlangeEngine.Summary(r, "Convert to Sheet Metal", thickness, ci)
        + string.Format(ci, "\n{0} mặt bỏ, {1} chỗ gập bán kính {2:0.###}, {3} cạnh xẻ (khe {4:0.###}, relief {5:0.###}); bề dày {6}.",
          idx.Count, r.Bends.Count, radius, cornerBends, ripGap, radius + thickness + ripGap, thicknessOutward ? "ra NGOÀI" : "vào TRONG (giữ kích thước ngoài)");
      return r;
    }
    /// <summary>
    /// With null hints, every linear convex edge between two planar walls becomes a crease, and
    /// cases that don't fit are skipped silently. With hints, each point picks an edge, and any
    /// failure returns null with an error. Each outer edge is paired with the nearest parallel
    /// concave edge. The outer edge is filleted at R + t and the inner at R, for example 3 and 1
    /// when R = 1 and t = 2. Bends are appended to the caller's list, and count is the number
    /// added.
    /// </summary>
    internal static Brep RoundCreases(Brep body, IList<Point3d> hints, double thickness, double radius, double tol, List<SmBuiltBend> bends, out string error, out int count)
    {
      error = ""; count = 0;
      var outers = new List<BrepEdge>();
      if (hints == null)
        foreach (var o0 in body.Edges)
        {
          if (!o0.IsLinear(tol) || o0.AdjacentFaces().Length != 2) continue;
          if (o0.ConcavityAt(o0.Domain.Mid, tol) != Concavity.Convex) continue;
          var ai = o0.AdjacentFaces();
          if (ai.Any(i => !body.Faces[i].IsPlanar(tol))) continue;
          if (!IsWall(body, body.Faces[ai[0]], thickness, tol) || !IsWall(body, body.Faces[ai[1]], thickness, tol)) continue;
          outers.Add(o0);
        }
      else
        foreach (var hp in hints)
        {
          // Takes the nearest linear convex edge with no distance limit, so a far point still
          // picks some edge. The result is null only when the body has no such edge.
          var o = body.Edges
            .Where(e => e.IsLinear(tol) && e.AdjacentFaces().Length == 2 && e.ConcavityAt(e.Domain.Mid, tol) == Concavity.Convex)
            .OrderBy(e => { e.ClosestPoint(hp, out double t); return e.PointAt(t).DistanceTo(hp); })
            .FirstOrDefault();
          if (o == null) { error = "Không thấy cạnh lồi gần điểm cạnh gập."; return null; }
          // Removes duplicates by edge index, so two hints on the same edge make one bend.
          if (!outers.Any(x => x.EdgeIndex == o.EdgeIndex)) outers.Add(o);
        }
      var filletIdx = new List<int>(); var filletR = new List<double>();
      foreach (var outer in outers)
      {
        var dir = outer.PointAtEnd - outer.PointAtStart; dir.Unitize();
        var mid = outer.PointAt(outer.Domain.Mid);
        var inner = body.Edges.Where(e => e.IsLinear(tol) && e.EdgeIndex != outer.EdgeIndex
          && e.ConcavityAt(e.Domain.Mid, tol) == Concavity.Concave
        ).Where(e => { var d = e.PointAtEnd - e.PointAtStart; d.Unitize(); return Math.Abs(Math.Abs(d * dir) - 1) < 1e-6; })
          .OrderBy(e => e.PointAt(e.Domain.Mid).DistanceTo(mid)).FirstOrDefault();
        // The inner edge must lie within 3t of the outer edge's midpoint. Otherwise the pair does
        // not bound one sheet thickness.
        if (inner == null || inner.PointAt(inner.Domain.Mid).DistanceTo(mid) > 3 * thickness)
        {
          if (hints != null) { error = "Không thấy cạnh trong tương ứng của cạnh gập (cạnh gập phải là góc giữa hai vách)."; return null; }
          continue;
        }
        // When radius ≤ tol, the bend is still recorded but no fillet is queued. A sharp crease is
        // kept.
        if (radius > tol) { filletIdx.Add(outer.EdgeIndex); filletR.Add(radius + thickness); filletIdx.Add(inner.EdgeIndex); filletR.Add(radius); }
        bends.Add(new SmBuiltBend
        {
          AngleDeg = Vector3d.VectorAngle(SmFlangeEngine.Outward(body, body.Faces[outer.AdjacentFaces()[0]], mid),
            SmFlangeEngine.Outward(body, body.Faces[outer.AdjacentFaces()[1]], mid)) * 180.0 / Math.PI,
          InsideRadius = radius,
          Axis = new Line(outer.PointAtStart, outer.PointAtEnd),
          Note = hints == null ? "nếp gãy" : "Convert"
        });
        count++;
      }
      if (filletIdx.Count == 0) return body;
      var rounded = Brep.CreateFilletEdges(body, filletIdx, filletR, filletR, BlendType.Fillet, RailType.RollingBall, tol);
      // The fillet must return exactly one closed solid.
      if (rounded == null || rounded.Length != 1 || !rounded[0].IsSolid) { error = "Không bo được chỗ gập — bán kính quá lớn so với vách?"; return null; }
      var outBod = rounded[0];
      if (outBod.SolidOrientation == BrepSolidOrientation.Inward) outBod.Flip();
      return outBod;
    }

    /// <summary>Mặt là vách tôn khi tia từ tâm mặt, đi ngược pháp tuyến ngoài vào
    /// trong vật liệu, gặp mặt đối diện ở khoảng cách ≈ t.</summary>
    private static bool IsWall(Brep body, BrepFace face, double t, double tol)
    {
      // The area centroid is projected back onto the face, because for an L-shaped or holed face
      // the centroid can fall off the face.
      var cen = Rhino.Geometry.AreaMassProperties.Compute(face.DuplicateFace(false), true, true, false, false)?.Centroid ?? Point3d.Unset;
      if (!cen.IsValid || !face.ClosestPoint(cen, out double u, out double v)) return false;
      var p = face.PointAt(u, v);
      var n = SmFlangeEngine.Outward(body, face, p);
      double len = body.GetBoundingBox(true).Diagonal.Length;
      // The ray starts 10·tol inside the face and runs one bounding-box diagonal deep. That length
      // is enough to reach any opposite face.
      if (!Rhino.Geometry.Intersect.Intersection.CurveBrep(new LineCurve(p - n * (10 * tol), p - n * len), body, tol, out var _, out var pts) || pts == null)
        return false;
      // Hits within 20·tol are dropped as the start face itself. With no hits left, NaN makes the
      // comparison below false.
      var near = pts.Select(h => h.DistanceTo(p)).Where(x => x > 20 * tol).DefaultIfEmpty(double.NaN).Min();
      // For t = 2 and tol = 0.001, the allowance is max(0.002, 0.02) = 0.02, so a hit at 2.01
      // counts as a wall.
      return Math.Abs(near - t) <= Math.Max(0.001 * t, 20 * tol);
    }

    /// <summary>Tab and Slot: A nhận count mộng chữ nhật (width × length × bề dày)
    /// dọc cạnh đã chọn, cách đều giữa hai Margin (một mộng thì canh giữa cạnh).
    /// B được khoét rãnh bằng mộng nở thêm clearance mỗi phía. Sau khi khoét,
    /// A và B không được còn chồng nhau.</summary>
    public static bool TabAndSlot(Brep tabBody, Brep slotBody, Point3d edgeHint,
      int count, double width, double length, double clearance, double margin, double tol,
      out Brep tabOut, out Brep slotOut, out string report, out string error)
    {
      tabOut = slotOut = null; report = ""; error = "";
      var ci = System.Globalization.CultureInfo.CurrentCulture;
      if (tabBody == null || !tabBody.IsSolid || slotBody == null || !slotBody.IsSolid)
      { error = "Cần hai KHỐI tôn kín (A có mộng, B có rãnh)."; return false; }
      if (count < 1) { error = "Count phải ≥ 1."; return false; }
      if (width <= tol || length <= tol) { error = "Width và Length phải > 0."; return false; }
      if (clearance < 0 || margin < 0) { error = "Clearance và Margin phải ≥ 0."; return false; }
      var ef = SmFlangeEngine.TryEdgeFrame(tabBody, edgeHint, false, tol, out error);
      if (ef == null) return false;
      // Free length is the edge length minus both margins minus one tab width. For L = 100, margin
      // = 10, width = 10 and count = 3: free = 70 and pitch = 35, so tabs start at 10, 45 and 80.
      // The last tab ends at 90, which is L − margin.
      double free = ef.Length - 2 * margin - width;
      if (free < -tol) { error = "Cạnh quá ngắn cho một mộng với Margin đã cho."; return false; }
      double pitch = count > 1 ? free / (count - 1) : 0;
      // The pitch must exceed width + 2·clearance, or neighbouring slot cutters would merge.
      if (count > 1 && pitch < width + 2 * clearance + tol)
      { error = "Mộng chồng nhau — giảm Count hoặc Width."; return false; }
      // Mộng lấn nhẹ (nick) vào thân A để phép hợp không gặp mặt trùng khít.
      var tabs = new List<Brep>(); var cuts = new List<Brep>();
      // For T = 2 and tol = 0.001, nick = max(0.01, 0.02) = 0.02.
      double nick = Math.Max(10 * tol, 0.01 * ef.T);
      for (int i = 0; i < count; i++)
      {
        double t0 = count > 1 ? margin + i * pitch : (ef.Length - width) / 2;
        tabs.Add(SmFlangeEngine.CutterBox(ef.O, ef.U, ef.V, ef.E, -nick, length, -ef.T, 0, t0, t0 + width));
        // The slot cutter uses the tab's ranges, widened by clearance on both sides across the
        // thickness and at both ends along the edge. It also runs nick past the tab's length.
        cuts.Add(SmFlangeEngine.CutterBox(ef.O, ef.U, ef.V, ef.E, -nick, length + nick, -ef.T - clearance, clearance, t0 - clearance, t0 + width + clearance));
      }
      var bigTab = SmFlangeEngine.UnionAll(new[] { tabBody }.Concat(tabs), tol, out error); if (bigTab == null) return false;
      var sp = Brep.CreateBooleanDifference(new[] { slotBody }, cuts, tol);
      // More than one piece means the slots severed B, and none means the difference failed.
      if (sp == null || sp.Length != 1) { error = "Không khoét được rãnh trong B (rãnh cắt rời B, hoặc mộng không chạm B?)."; return false; }
      var check = Brep.CreateBooleanIntersection(bigTab, sp[0], tol);
      // Intersection volume of A with its tabs and the slotted B. If the intersection fails, the
      // overlap is taken as 0.
      double orphan = check == null ? 0 : check.Sum(x => Math.Abs(Rhino.Geometry.VolumeMassProperties.Compute(x, true, false, false, false)?.Volume ?? 0));
      // The overlap is judged against 1e-6 of A's volume, or against 1 when that volume can't be
      // computed.
      if (orphan > 1e-6 * Math.Abs(Rhino.Geometry.VolumeMassProperties.Compute(bigTab, true, false, false, false)?.Volume ?? 1))
      { error = string.Format(ci, "A và B vẫn chồng nhau {0:0.###} sau khi khoét rãnh — A phải tì vào MẶT B tại cạnh đã chọn.", orphan); return false; }
      tabOut = bigTab; slotOut = sp[0];
      report = string.Format(ci, "Tab and Slot: {0} mộng {1:0.###} × {2:0.###} (dày {3:0.###}), rãnh hở {4:0.###} mỗi phía, bước {5:0.###}.", count, width, length, ef.T, clearance, pitch);
      return true;
    }
  }
}
