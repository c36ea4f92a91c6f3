using Rhino.Geometry;
using JaldaTec.Kernel.Diagnostics;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.Parametric.Geometry;

public static class SmBrepBuilder
{
    /// <summary>
    /// Result holder: Breps may be partial or empty, so callers need to read Problems alongside it
    /// to know whether the geometry is complete.
    /// </summary>
    public sealed class Output
    {
        public List<Brep> Breps { get; } = new();
        public List<string> Problems { get; } = new();
    }

    /// <summary>
    /// Read once when the type initialises; only the exact value "1" enables it. It switches
    /// FoldedCore to the loose-face panel path and to Rhino's one-shot coplanar merge.
    /// </summary>
    private static readonly bool Legacy =
        Environment.GetEnvironmentVariable("JALDATEC_BREP_LEGACY") == "1";

    /// <summary>
    /// Times the flat build under a perf scope and delegates to FlatCore.
    /// </summary>
    public static Output Flat(RegenResult res, double thickness, double toDoc, double tol)
    {
        using PerfScope _p = Perf.Scope("brep.flat");
        return FlatCore(res, thickness, toDoc, tol);
    }

    private static Output FlatCore(RegenResult res, double thickness, double toDoc, double tol)
    {
        // With no flat pattern an empty Output is returned, with no problem recorded.
        Output o = new();
        if (res.Flat == null)
        {
            return o;
        }
        // Every flat solid is placed on the fixed panel's folded frame, so the flat pattern lies
        // in the same plane as that panel in the folded model.
        Plane fpl = FlatPlane(res, toDoc);
        foreach (Loop2 outer in res.Flat.Outer)
        {
            // A hole is assigned by testing only its first vertex against this outer loop. A hole
            // inside two outers is added to both, and a hole inside none is dropped.
            List<Loop2> holes = res.Flat.Holes.Where(h => outer.Contains(h.Vertices[0].Point, 1e-9)).ToList();
            Brep? b = PanelSolid(outer, holes, fpl, thickness * toDoc, toDoc, tol);
            if (b == null)
            {
                // A failed loop only records a problem; the remaining outer loops are still built.
                o.Problems.Add(GeometryText.L("Không dựng được flat pattern."));
            }
            else
            {
                o.Breps.Add(b);
            }
        }
        return o;
    }

    /// <summary>Flat solid dựng trên mặt phẳng này.</summary>
    public static Plane FlatPlane(RegenResult res, double toDoc) =>
        RhinoConvert.ToPlane(res.Folded != null && FixedPanelId(res) is { } fid &&
                             res.Folded.Frames.TryGetValue(fid, out Frame3 f) ? f : res.RootFrame, toDoc);

    /// <summary>
    /// Picks the panel whose flat placement is the identity, with origin at zero and X axis along
    /// unit X. When Flat is null or no panel matches, the default pair's null key makes the ?? fall
    /// back to RootPanelId.
    /// </summary>
    public static string? FixedPanelId(RegenResult res) =>
        res.Flat?.PanelToFlat.FirstOrDefault(kv => kv.Value.Origin.Equals(Vec2.Zero) &&
                                                   kv.Value.XAxis.Equals(Vec2.UnitX)).Key
        ?? res.RootPanelId;

    /// <summary>
    /// Builds the planar region from the outline plus holes, then extrudes only the first planar
    /// face along the plane's negative Z by t and caps it. Null is returned when no planar Brep can
    /// be made.
    /// </summary>
    private static Brep? PanelSolid(Loop2 outline, IEnumerable<Loop2> holes, Plane plane, double t,
                                    double toDoc, double tol)
    {
        List<Curve> crvs = new() { RhinoConvert.ToCurve(outline, plane, toDoc) };
        crvs.AddRange(holes.Select(h => RhinoConvert.ToCurve(h, plane, toDoc)));
        Brep[] planes = Brep.CreatePlanarBreps(crvs, tol);
        if (planes == null || planes.Length == 0)
        {
            return null;
        }
        // The extrusion runs downward, so the top of the slab lies on the plane and the material
        // sits below it. For example, t = 2 puts the bottom face 2 units under the plane.
        LineCurve ext = new(plane.Origin, plane.Origin - plane.ZAxis * t);
        return planes[0].Faces[0].CreateExtrusion(ext, true);
    }

    /// <summary>
    /// Times the folded build under a perf scope and delegates to FoldedCore.
    /// </summary>
    public static Output Folded(RegenResult res, double thickness, double toDoc, double tol)
    {
        using PerfScope _p = Perf.Scope("brep.folded");
        return FoldedCore(res, thickness, toDoc, tol);
    }

    private static Output FoldedCore(RegenResult res, double thickness, double toDoc, double tol)
    {
        Output o = new();
        if (res.Folded == null)
        {
            return o;
        }
        List<Brep> parts = new();
        // thickness is converted to document units once for every panel's down vector. The bend
        // helpers take the raw thickness or radii and scale them themselves.
        double t = thickness * toDoc;

        // Strip regions are computed once per bend and looked up by id below. Duplicate bend ids
        // make ToDictionary throw.
        Dictionary<string, RegionResult> regions = res.State.Bends.ToDictionary(
            b => b.Id, b => BendStrip.Region(b, 1e-6));

        using (Perf.Scope("brep.panels"))
        foreach (Panel p in res.State.Panels)
        {
            // Panels without a folded frame are skipped without any problem message.
            if (!res.Folded.Frames.TryGetValue(p.Id, out Frame3 pf))
            {
                continue;
            }
            Plane top = RhinoConvert.ToPlane(pf, toDoc);
            Vector3d down = -top.ZAxis * t;
            // A segment counts as attached when a bend touching this panel with positive allowance
            // claims it. No wall is built there, because the bend faces close that side when
            // everything is joined.
            bool Attached(LoopSegment seg) =>
                res.State.Bends.Any(b =>
                    (b.PanelA == p.Id || b.PanelB == p.Id) && b.AllowanceMm > 0 &&
                    BendStrip.IsAttached(b, p, seg, regions[b.Id], 1e-6));
            // When JALDATEC_BREP_LEGACY is 1 the single-shell path is skipped and each panel is
            // built from loose top, bottom and wall faces that are joined later.
            Brep? shell = Legacy
                ? null
                : PanelShell(p, top, down, toDoc, tol, Attached);
            if (shell != null)
            {
                parts.Add(shell);
                continue;
            }
            // Fallback path: top faces, copies translated down as bottom faces, and walls for each
            // unattached outline segment and every hole segment. These loose pieces become one
            // body only through JoinBreps later.
            List<Curve> crvs = new() { RhinoConvert.ToCurve(p.Outline, top, toDoc) };
            crvs.AddRange(p.Holes.Select(h => RhinoConvert.ToCurve(h, top, toDoc)));
            Brep[] faces = Brep.CreatePlanarBreps(crvs, tol);
            if (faces == null || faces.Length == 0)
            {
                o.Problems.Add(GeometryText.L("Không dựng được mặt panel ") + p.Id);
                continue;
            }
            parts.AddRange(faces);
            foreach (Brep f in faces)
            {
                Brep bot = f.DuplicateBrep();
                bot.Transform(Transform.Translation(down));
                parts.Add(bot);
            }
            foreach (LoopSegment seg in p.Outline.Segments())
            {
                if (Attached(seg))
                {
                    continue;
                }
                parts.Add(Wall(seg, top, down, toDoc));
            }
            foreach (Loop2 hole in p.Holes)
            {
                foreach (LoopSegment seg in hole.Segments())
                {
                    parts.Add(Wall(seg, top, down, toDoc));
                }
            }
        }

        // Bends fall into four cases. An unfolded bend with allowance becomes a flat strip slab. A
        // folded bend with near-zero angle or length is skipped. One with a strip region and
        // allowance gets trimmed faces, and any other gets full revolved faces.
        using (Perf.Scope("brep.bends"))
        foreach (BendPose bp in res.Folded.Bends)
        {
            Bend? b = res.State.Bends.FirstOrDefault(x => x.Id == bp.BendId);
            if (bp.Unfolded)
            {
                if (b != null && b.AllowanceMm > 0 && bp.Length > 1e-9)
                {
                    // b comes from State.Bends, so its id is always a key of regions here.
                    parts.AddRange(FlatStripFaces(bp, b, regions[b.Id], thickness, toDoc, tol, o.Problems));
                }
                continue;
            }
            if (bp.AngleRad <= 1e-9 || bp.Length <= 1e-9)
            {
                continue;
            }
            if (b?.StripRegion != null && b.AllowanceMm > 0)
            {
                parts.AddRange(CutBendFaces(bp, b, regions[b.Id], toDoc, tol, o.Problems));
                continue;
            }
            // BendFaces needs only the pose, so a pose whose bend id has no matching Bend still
            // gets full revolved faces.
            parts.AddRange(BendFaces(bp, toDoc));
        }

        Brep[] breps;
        using (Perf.Scope("brep.join"))
        {
            // Nulls are filtered out because BendFaces can yield null when a revolve fails. A null
            // join result becomes an empty array.
            breps = Brep.JoinBreps(parts.Where(x => x != null), tol) ?? Array.Empty<Brep>();
        }
        foreach (Brep b in breps)
        {
            using (Perf.Scope("brep.merge"))
            {
                if (Legacy)
                {
                    b.MergeCoplanarFaces(tol);
                }
                else
                {
                    // The pairwise merge is used outside legacy mode; the one-shot Rhino merge is
                    // kept for legacy.
                    MergeCoplanar(b, tol);
                }
            }
            // Inward-facing solids are flipped so that the boolean unions and differences below
            // receive outward normals.
            if (b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Inward)
            {
                b.Flip();
            }
            o.Breps.Add(b);
        }

        using (Perf.Scope("brep.extras"))
        {
        // Each extra stage rechecks for a single closed solid, because the previous stage may have
        // replaced o.Breps[0].
        if (o.Breps.Count == 1 && o.Breps[0].IsSolid)
        {
            if (res.State.Panels.Any(p => p.Forms.Count > 0))
            {
                o.Breps[0] = FormToolBuilder.Apply(o.Breps[0], res, thickness, toDoc, tol, o.Problems);
            }
        }

        if (o.Breps.Count == 1 && o.Breps[0].IsSolid)
        {
            foreach (GussetSolid g in res.Gussets)
            {
                Brep? gs = Gusset(g, toDoc, tol, thickness);
                // A gusset is accepted only when the union gives exactly one body. Otherwise the
                // body stays as it was and a warning is recorded.
                Brep[]? united = gs == null ? null : Brep.CreateBooleanUnion(new[] { o.Breps[0], gs }, tol);
                if (united is { Length: 1 })
                {
                    o.Breps[0] = united[0];
                }
                else
                {
                    o.Problems.Add(string.Format(
                        GeometryText.L("SM-W256: không dựng được gusset {0} trên {1} (flat vẫn đúng)."),
                        g.FeatureId, g.BendId));
                }
            }
        }

        if (o.Breps.Count == 1 && o.Breps[0].IsSolid)
        {
            foreach (Panel p in res.State.Panels)
            {
                foreach (VentRibSolid v in p.VentRibs)
                {
                    // A panel without a folded frame is reported in the same way as a failed rib
                    // boolean.
                    Brep? withRib = res.Folded.Frames.TryGetValue(p.Id, out Frame3 frame)
                        ? VentRibs(o.Breps[0], v, frame, thickness, toDoc, tol)
                        : null;
                    if (withRib != null)
                    {
                        o.Breps[0] = withRib;
                    }
                    else
                    {
                        o.Problems.Add(string.Format(
                            GeometryText.L("SM-W256: không dựng được gân vent {0} trên {1} (flat vẫn đúng)."),
                            v.FeatureId, p.Id));
                    }
                }
            }
        }

        // These checks read the join result breps, not o.Breps, so they describe the joined shell
        // before form, gusset and rib stages. Several pieces and a single open body give different
        // messages.
        if (breps.Length != 1)
        {
            o.Problems.Add(string.Format(GeometryText.L("Hình gập gồm {0} khối rời (SM-E120)."), breps.Length));
        }
        else if (!breps[0].IsSolid)
        {
            o.Problems.Add(GeometryText.L("Hình gập chưa kín (SM-E121) — kiểm tra relief/góc."));
        }

        return o;
        }
    }

    /// <summary>
    /// Builds an unfolded bend strip as a flat slab: top faces in the strip frame, bottom copies
    /// offset along the negative FlatNormal by thickness, and walls only on segments off the
    /// tangent lines, which adjoin the panels. Being an iterator, it records its problem only when
    /// enumerated; AddRange does that immediately.
    /// </summary>
    private static IEnumerable<Brep> FlatStripFaces(BendPose bp, Bend b, RegionResult region,
                                                    double thickness, double toDoc, double tol,
                                                    List<string> problems)
    {
        Plane top = new(
            RhinoConvert.ToPoint(bp.StripFrame.Origin, toDoc),
            RhinoConvert.ToVector(bp.StripFrame.XAxis),
            RhinoConvert.ToVector(bp.StripFrame.YAxis));
        // The offset follows FlatNormal rather than the Z axis of the plane built from the strip
        // frame axes.
        Vector3d down = -RhinoConvert.ToVector(bp.FlatNormal) * thickness * toDoc;
        Brep[] faces = Brep.CreatePlanarBreps(region.Loops.Select(l => RhinoConvert.ToCurve(l, top, toDoc)).ToList(), tol);
        if (faces == null || faces.Length == 0)
        {
            problems.Add(GeometryText.L("Không dựng được dải phẳng của bend ") + b.Id);
            yield break;
        }
        foreach (Brep face in faces)
        {
            yield return face;
            Brep bottom = face.DuplicateBrep();
            bottom.Transform(Transform.Translation(down));
            yield return bottom;
        }
        foreach (LoopSegment seg in region.Loops.SelectMany(l => l.Segments())
                                                 .Where(s => !BendStrip.OnTangent(s, b.AllowanceMm, 1e-6)))
        {
            yield return Wall(seg, top, down, toDoc);
        }
    }

    /// <summary>
    /// SM-W256 vent rib: mevcut solid üzerinde ayrı union/difference.
    /// </summary>
    public static Brep? VentRibs(Brep body, VentRibSolid v, Frame3 frame,
                                 double thicknessMm, double toDoc, double tol)
    {
        Plane top = RhinoConvert.ToPlane(frame, toDoc);
        double t = thicknessMm;
        // Cutters overshoot the sheet surface by this amount so they pass fully through that face.
        // For example, t = 2 gives max(0.01, 0.1) = 0.1.
        double overlap = Math.Max(0.01, 0.05 * t);
        List<Brep> unions = new();
        List<Brep> cuts = new();
        bool ok = true;
        // Moves the rib region loops up by z0, then extrudes each planar face by (z1 - z0). Any
        // failure clears ok and stops this call; the other calls still run, but their output is
        // thrown away at the ok check.
        void Extrude(List<Brep> into, double z0, double z1)
        {
            Brep[]? faces = Brep.CreatePlanarBreps(
                v.Region.Select(l =>
                {
                    Curve c = RhinoConvert.ToCurve(l, top, toDoc);
                    c.Translate(top.ZAxis * z0 * toDoc);
                    return c;
                }).ToList(), tol);
            if (faces == null || faces.Length == 0)
            {
                ok = false;
                return;
            }
            foreach (Brep face in faces)
            {
                Brep? b = face.Faces[0].CreateExtrusion(
                    new LineCurve(Point3d.Origin, Point3d.Origin + top.ZAxis * (z1 - z0) * toDoc),
                    true);
                if (b == null)
                {
                    ok = false;
                    return;
                }
                if (b.SolidOrientation == BrepSolidOrientation.Inward)
                {
                    b.Flip();
                }
                into.Add(b);
            }
        }

        // Material above the top surface is unioned from the sheet mid-plane, or from Bottom if
        // that is higher. The added solid then overlaps the sheet instead of meeting it on a
        // coincident face. Material below the sheet is handled symmetrically.
        if (v.Top > 1e-9)
        {
            Extrude(unions, Math.Max(v.Bottom, -t / 2.0), v.Top);
        }
        if (v.Bottom < -t - 1e-9)
        {
            Extrude(unions, v.Bottom, Math.Min(v.Top, -t / 2.0));
        }
        // Sheet material above or below the rib band is cut away. For example, with t = 2, Top =
        // 1.5 and Bottom = -0.5, a union spans -0.5 to 1.5 and a cut spans -2.1 to -0.5.
        if (v.Top < -1e-9)
        {
            Extrude(cuts, v.Top, overlap);
        }
        if (v.Bottom > -t + 1e-9)
        {
            Extrude(cuts, -t - overlap, v.Bottom);
        }
        if (!ok)
        {
            return null;
        }

        // The union runs before the difference. Any boolean that does not give exactly one body
        // returns null, and the caller then keeps the previous body.
        Brep result = body;
        if (unions.Count > 0)
        {
            Brep[]? u = Brep.CreateBooleanUnion(new[] { result }.Concat(unions), tol);
            if (u == null || u.Length != 1)
            {
                return null;
            }
            result = u[0];
        }
        if (cuts.Count > 0)
        {
            Brep[]? d = Brep.CreateBooleanDifference(new[] { result }, cuts, tol);
            if (d == null || d.Length != 1)
            {
                return null;
            }
            result = d[0];
        }
        result.MergeCoplanarFaces(tol);
        return result;
    }

    public static Brep? Gusset(GussetSolid g, double toDoc, double tol, double thicknessMm = 0)
    {
        // The triangle base sits half a width back along Axis, and the extrusion covers the full
        // Width, so the prism is centred on Corner. For example, Width 20 spans Corner ±10 along
        // Axis.
        Point3d basePt = RhinoConvert.ToPoint(g.Corner - g.Axis * (g.Width / 2), toDoc);
        Point3d pa = basePt + RhinoConvert.ToVector(g.DirA) * g.LegA * toDoc;
        Point3d pb = basePt + RhinoConvert.ToVector(g.DirB) * g.LegB * toDoc;
        // The base point is pulled back against both legs by half the thickness. With the default
        // thicknessMm of 0 there is no inset.
        Point3d insetBase = basePt - RhinoConvert.ToVector(g.DirA + g.DirB) * (thicknessMm / 2.0) * toDoc;
        Curve wire = new PolylineCurve(new[] { insetBase, pa, pb, insetBase });
        Vector3d axis = RhinoConvert.ToVector(g.Axis) * g.Width * toDoc;
        Surface? ext = Surface.CreateExtrusion(wire, axis);
        Brep? b = ext?.ToBrep()?.CapPlanarHoles(tol);
        b?.Faces.SplitKinkyFaces(Math.PI / 180, true);
        if (b != null && b.SolidOrientation == BrepSolidOrientation.Inward)
        {
            b.Flip();
        }
        // A zero, negative or NaN EdgeFillet returns the prism without fillets.
        if (b == null || !(g.EdgeFillet > 0))
        {
            return b;
        }
        // The radius is capped below half the width. For example, EdgeFillet 15 with Width 20
        // gives 9.8.
        double fr = Math.Min(g.EdgeFillet, 0.49 * g.Width) * toDoc;
        Vector3d ext2 = RhinoConvert.ToVector(g.Axis) * g.Width * toDoc;
        Point3d panelMid = (pa + pb) / 2.0;
        Point3d panelTop = panelMid + ext2;
        // Selects the edges whose midpoint lies within 10×tol of the pa–pb midpoint on either end
        // cap of the prism. Exactly two must match, or the prism is returned without fillets.
        List<int> edges = new();
        for (int i = 0; i < b.Edges.Count; i++)
        {
            Point3d m = b.Edges[i].PointAt(b.Edges[i].Domain.Mid);
            if (m.DistanceTo(panelMid) < tol * 10 || m.DistanceTo(panelTop) < tol * 10)
            {
                edges.Add(i);
            }
        }
        if (edges.Count != 2)
        {
            return b;
        }
        Brep[]? filleted = Brep.CreateFilletEdges(
            b, edges, new[] { fr, fr }, new[] { fr, fr },
            BlendType.Fillet, RailType.RollingBall, tol);
        // A failed fillet also falls back to the prism without fillets rather than to null.
        if (filleted == null || filleted.Length != 1)
        {
            return b;
        }
        return filleted[0];
    }

    /// <summary>
    /// A triangular weld section at Start with legs scaled by Size, extruded along Start→End and
    /// capped.
    /// </summary>
    public static Brep? WeldBead(WeldBead w, double toDoc, double tol)
    {
        Point3d a = RhinoConvert.ToPoint(w.Start, toDoc);
        Point3d p1 = a + RhinoConvert.ToVector(w.LegA) * w.Size * toDoc;
        Point3d p2 = a + RhinoConvert.ToVector(w.LegB) * w.Size * toDoc;
        Curve wire = new PolylineCurve(new[] { a, p1, p2, a });
        Vector3d axis = RhinoConvert.ToPoint(w.End, toDoc) - a;
        Surface? ext = Surface.CreateExtrusion(wire, axis);
        return ext?.ToBrep()?.CapPlanarHoles(tol);
    }

    /// <summary>
    /// Extrudes the panel top face into one solid, then deletes the side faces on attached edges.
    /// This leaves an open shell whose gaps the bend faces close at join. Any step that does not
    /// match expectations returns null, and the caller falls back to loose faces.
    /// </summary>
    private static Brep? PanelShell(Panel p, Plane top, Vector3d down, double toDoc, double tol,
                                    Func<LoopSegment, bool> attached)
    {
        List<LoopSegment> segs = new();
        List<bool> isAttached = new();
        foreach (LoopSegment s in p.Outline.Segments())
        {
            bool a = attached(s);
            // Consecutive straight collinear segments with the same attached flag are fused. Each
            // wall then maps to exactly one extrusion face, which the face-count check below
            // relies on.
            if (segs.Count > 0 && isAttached[segs.Count - 1] == a && Collinear(segs[^1], s))
            {
                segs[^1] = new LoopSegment(segs[^1].Start, s.End, 0); // düz↔düz tek düz kenar
                continue;
            }
            segs.Add(s);
            isAttached.Add(a);
        }

        // Also fuses across the loop closure, and only when at least three segments remain.
        if (segs.Count > 2 && isAttached[0] == isAttached[^1] && Collinear(segs[^1], segs[0])) // outline kapanışı
        {
            segs[0] = new LoopSegment(segs[^1].Start, segs[0].End, 0);
            segs.RemoveAt(segs.Count - 1);
            isAttached.RemoveAt(isAttached.Count - 1);
        }

        Brep? topFace = Brep.CreateTrimmedPlane(top, segs.Select(s => RhinoConvert.ToCurve(s, top, toDoc)));
        if (topFace == null || topFace.Faces.Count != 1)
        {
            return null;
        }
        foreach (Loop2 h in p.Holes)
        {
            if (topFace.Loops.AddPlanarFaceLoop(0, BrepLoopType.Inner,
                    h.Segments().Select(s => RhinoConvert.ToCurve(s, top, toDoc))) == null)
            {
                return null;
            }
        }
        if (!topFace.IsValid)
        {
            return null;
        }

        Brep? shell = topFace.Faces[0].CreateExtrusion(new LineCurve(top.Origin, top.Origin + down), true);
        if (shell == null || !shell.IsSolid)
        {
            return null;
        }
        // Expected faces are top, bottom, one per fused outline segment and h.Count per hole. For
        // example, a four-edge outline with one four-segment hole gives 2 + 4 + 4 = 10. Any other
        // count means Rhino split or merged faces, so the shell is rejected.
        int expected = 2 + segs.Count + p.Holes.Sum(h => h.Count);
        if (shell.Faces.Count != expected)
        {
            return null;
        }

        SortedSet<int> bad = new();
        foreach (LoopSegment seg in segs.Where((_, k) => isAttached[k]))
        {
            // Probes the wall at the segment midpoint halfway down the thickness, a point that
            // lies on that wall face only.
            Point3d mid = RhinoConvert.ToCurve(seg, top, toDoc).PointAtNormalizedLength(0.5) + down * 0.5;
            int found = -1;
            for (int i = 0; i < shell.Faces.Count && found < 0; i++)
            {
                BrepFace f = shell.Faces[i];
                // Skipping indices already in bad stops two attached segments from claiming the
                // same face. Max(tol, 1e-9) keeps the test working when tol is zero.
                if (!bad.Contains(i) && f.ClosestPoint(mid, out double pu, out double pv) &&
                    f.PointAt(pu, pv).DistanceTo(mid) <= Math.Max(tol, 1e-9) &&
                    f.IsPointOnFace(pu, pv) != PointFaceRelation.Exterior)
                {
                    found = i;
                }
            }
            if (found < 0)
            {
                return null;
            }
            bad.Add(found);
        }
        // Faces are removed in descending index order, so earlier removals do not shift the
        // indices still waiting.
        foreach (int i in bad.Reverse())
        {
            shell.Faces.RemoveAt(i);
        }
        shell.Compact();
        return shell;
    }

    /// <summary>
    /// True only for two straight, non-zero-length segments pointing the same way whose cross
    /// product is within 1e-9 of |v1||v2|. For example, (0,0)→(1,0) and (1,0)→(3,0) match; with the
    /// second one reversed, the dot product is negative and they do not.
    /// </summary>
    private static bool Collinear(LoopSegment a, LoopSegment b)
    {
        if (a.IsArc || b.IsArc)
        {
            return false;
        }
        Vec2 v1 = a.End - a.Start;
        Vec2 v2 = b.End - b.Start;
        double l1 = v1.Length;
        double l2 = v2.Length;
        return l1 > 0 && l2 > 0 && Vec2.Dot(v1, v2) > 0 &&
               Math.Abs(Vec2.Cross(v1, v2)) <= 1e-9 * l1 * l2;
    }

    /// <summary>
    /// Merges one coplanar face pair at a time. A successful merge renumbers faces, so the rejected
    /// set is cleared. A failed pair is remembered so the next search skips it. After 500
    /// iterations it falls back to Rhino's merge of the whole Brep.
    /// </summary>
    private static void MergeCoplanar(Brep b, double tol)
    {
        HashSet<(int, int)> bad = new();
        for (int iter = 0; iter < 500; iter++)
        {
            (int, int)? pair = CoplanarPair(b, tol, bad);
            if (pair == null)
            {
                return;
            }
            if (b.MergeCoplanarFaces(pair.Value.Item1, pair.Value.Item2, tol, Math.PI / 180))
            {
                bad.Clear();
            }
            else
            {
                bad.Add(pair.Value);
            }
        }
        b.MergeCoplanarFaces(tol);
    }

    /// <summary>
    /// Faces count as planar within 20×tol. A pair qualifies when the normals are within 3°,
    /// whether they face the same way or opposite ways, and the shared edge midpoint is within
    /// 20×tol of both planes. Edges without two distinct adjacent faces are skipped.
    /// </summary>
    private static (int, int)? CoplanarPair(Brep b, double tol, HashSet<(int, int)> rejected)
    {
        Plane?[] planes = new Plane?[b.Faces.Count];
        for (int i = 0; i < planes.Length; i++)
        {
            planes[i] = b.Faces[i].TryGetPlane(out Plane pl, tol * 20) ? pl : null;
        }

        double sin = Math.Sin(3 * Math.PI / 180);
        foreach (BrepEdge e in b.Edges)
        {
            int[] a = e.AdjacentFaces();
            if (a.Length != 2 || a[0] == a[1] || planes[a[0]] == null || planes[a[1]] == null)
            {
                continue;
            }
            (int, int) key = (Math.Min(a[0], a[1]), Math.Max(a[0], a[1]));
            if (rejected.Contains(key))
            {
                continue;
            }
            Plane pa = planes[a[0]]!.Value;
            Plane pl = planes[a[1]]!.Value;
            if (Vector3d.CrossProduct(pa.ZAxis, pl.ZAxis).Length > sin)
            {
                continue;
            }
            Point3d m = e.PointAt(e.Domain.Mid);
            if (Math.Abs(pa.DistanceTo(m)) <= tol * 20 && Math.Abs(pl.DistanceTo(m)) <= tol * 20)
            {
                return key;
            }
        }
        return null;
    }

    /// <summary>
    /// A side face made by extruding the segment's curve along down. The Brep may be null if the
    /// extrusion fails.
    /// </summary>
    private static Brep Wall(LoopSegment seg, Plane top, Vector3d down, double toDoc)
    {
        Curve curve = RhinoConvert.ToCurve(seg, top, toDoc);
        return Brep.CreateFromSurface(Surface.CreateExtrusion(curve, down));
    }

    /// <summary>
    /// Builds a full bend as revolved pieces: an inner cylinder only when the inner radius is
    /// positive, the outer cylinder, and two sector faces at the start and end of the axis length.
    /// Each profile is a line from Center along StartRadial or AxisDirection, revolved by AngleRad
    /// about RotationAxis.
    /// </summary>
    private static IEnumerable<Brep> BendFaces(
        BendPose bp, double toDoc)
    {
        Point3d c = RhinoConvert.ToPoint(bp.Center, toDoc);
        Vector3d d1 = RhinoConvert.ToVector(bp.StartRadial);
        Vector3d da = RhinoConvert.ToVector(bp.AxisDirection);
        double ri = bp.InnerRadius * toDoc;
        double ro = bp.OuterRadius * toDoc;
        double len = bp.Length * toDoc;
        Line axis = new(c, c + RhinoConvert.ToVector(bp.RotationAxis));

        // Returns null when the revolve fails; FoldedCore filters such nulls before the join.
        Brep? Revolve(Point3d a, Point3d b)
        {
            RevSurface? rev = RevSurface.Create(new LineCurve(a, b), axis, 0.0, bp.AngleRad);
            return rev == null ? null : Brep.CreateFromRevSurface(rev, false, false);
        }

        if (ri > 1e-9)
        {
            yield return Revolve(
                c + (d1 * ri),
                c + (d1 * ri) + (da * len))!;
        }
        yield return Revolve(
            c + (d1 * ro),
            c + (d1 * ro) + (da * len))!;
        yield return Revolve(
            c + (d1 * ri),
            c + (d1 * ro))!;
        yield return Revolve(
            c + (d1 * ri) + (da * len),
            c + (d1 * ro) + (da * len))!;
    }

    /// <summary>
    /// For a bend with a strip region, each bend surface (inner and outer, or outer only when the
    /// inner radius is near zero) is revolved in full. It is then split by the images of region
    /// edges off the strip rectangle. Only pieces whose interior point maps back inside the region
    /// are kept. Walls are then built on region edges off the tangent lines.
    /// </summary>
    private static IEnumerable<Brep> CutBendFaces(
        BendPose bp, Bend b, RegionResult region, double toDoc, double tol, List<string> problems)
    {
        double ba = b.AllowanceMm;
        double ri = bp.InnerRadius;
        double ro = bp.OuterRadius;
        bool neutralOnly = ri <= 1e-9;
        List<Brep> result = new();
        List<LoopSegment> strips = region.Loops.SelectMany(l => l.Segments()).ToList();
        double length = BendStrip.Length(b);

        // Maps a strip-space segment onto the bend surface at the given radius through MapStrip
        // and PointAt. Straight segments with constant X become a three-point arc, which is
        // impossible at zero radius and so returns null. Straight segments with constant Y become
        // a line, and anything else is sampled.
        Curve? StripCurve(LoopSegment seg, double radius)
        {
            Point3d P(double x, double y)
            {
                (double u, double v) = bp.MapStrip(x, y, ba);
                return RhinoConvert.ToPoint(bp.PointAt(u, v, radius), toDoc);
            }
            bool arcSeg = !seg.IsArc && Math.Abs(seg.Start.X - seg.End.X) <= 1e-9;
            bool flatSeg = !seg.IsArc && Math.Abs(seg.Start.Y - seg.End.Y) <= 1e-9;
            if (arcSeg)
            {
                if (radius <= 1e-9)
                {
                    return null;
                }
                Vec2 mid = (seg.Start + seg.End) / 2.0;
                return new ArcCurve(new Arc(P(seg.Start.X, seg.Start.Y), P(mid.X, mid.Y), P(seg.End.X, seg.End.Y)));
            }
            if (flatSeg)
            {
                return new LineCurve(P(seg.Start.X, seg.Start.Y), P(seg.End.X, seg.End.Y));
            }
            // Samples at a spacing of max(0.25, ba/8), with at least 16 intervals. For example, ba
            // = 4 and length 10 give 20 intervals; ba = 1 and length 10 give 40.
            int steps = Math.Max(16, (int)Math.Ceiling(seg.Length / Math.Max(0.25, ba / 8.0)));
            List<Point3d> pts = new();
            for (int i = 0; i <= steps; i++)
            {
                Vec2 q = seg.PointAt(i / (double)steps);
                pts.Add(P(q.X, q.Y));
            }
            return Curve.CreateInterpolatedCurve(pts, 3);
        }

        bool OffRectangle(LoopSegment s) => !BendStrip.OnRectangle(s, length, ba, 1e-6);
        bool OffTangent(LoopSegment s) => !BendStrip.OnTangent(s, ba, 1e-6);

        List<LoopSegment> cutEdges = strips.Where(OffRectangle).ToList();
        double[] radii = neutralOnly ? new[] { ro } : new[] { ri, ro };
        foreach (double radius in radii)
        {
            Point3d c = RhinoConvert.ToPoint(bp.Center, toDoc);
            Vector3d d1 = RhinoConvert.ToVector(bp.StartRadial);
            Vector3d da = RhinoConvert.ToVector(bp.AxisDirection);
            Line axis = new(c, c + RhinoConvert.ToVector(bp.RotationAxis));
            Point3d P0 = c + (d1 * radius * toDoc);
            Point3d P1 = P0 + (da * bp.Length * toDoc);
            RevSurface? rev = RevSurface.Create(new LineCurve(P0, P1), axis, 0.0, bp.AngleRad);
            if (rev == null)
            {
                problems.Add(GeometryText.L("Không dựng được mặt uốn ") + b.Id);
                continue;
            }
            Brep face = Brep.CreateFromRevSurface(rev, false, false);
            List<Curve> others = cutEdges
                .Select(s => StripCurve(s, radius)).Where(x => x != null).Cast<Curve>().ToList();
            // A null split result records a problem and skips this radius, while the other radius
            // is still tried.
            Brep target = others.Count > 0 ? face.Faces[0].Split(others, tol) : face;
            if (target == null)
            {
                problems.Add(string.Format(GeometryText.L("Không tách được mặt uốn {0} theo biên cut."), b.Id));
                continue;
            }
            foreach (BrepFace part in target.Faces)
            {
                if (!TryInteriorPoint(part, out Point3d interior))
                {
                    continue;
                }
                Vec2 sp = bp.StripOf(RhinoConvert.ToVec3(interior, 1.0 / toDoc), ba);
                if (RegionBoolean.Contains(region.Loops, sp))
                {
                    result.Add(part.DuplicateFace(false));
                }
            }
        }

        // Each wall on a region edge off the tangent lines spans from the inner image to the outer
        // image of that edge.
        foreach (LoopSegment seg in strips.Where(OffTangent))
        {
            Curve? outer = StripCurve(seg, ro);
            if (outer == null)
            {
                continue;
            }
            Brep? loft;
            bool straight = !seg.IsArc && Math.Abs(seg.Start.X - seg.End.X) <= 1e-9;
            // With no inner radius, a constant-X edge becomes a planar pie slice from its axis
            // point jA to the ends of the outer arc, closed as a polycurve.
            if (neutralOnly && straight)
            {
                Point3d jA = RhinoConvert.ToPoint(bp.PointAt(bp.MapStrip(seg.Start.X, 0, ba).Item1, 0, 0), toDoc);
                PolyCurve box = new();
                box.Append(new LineCurve(jA, outer.PointAtStart));
                box.Append(outer);
                box.Append(new LineCurve(outer.PointAtEnd, jA));
                loft = Brep.CreatePlanarBreps(box, tol)?.FirstOrDefault();
            }
            else
            {
                // Otherwise the wall is a ruled surface between the inner curve, which is the axis
                // image or the inner-radius image, and the outer curve. A null inner curve ends as
                // a recorded problem.
                Curve? inner = neutralOnly ? AxisCurve(bp, seg, ba, toDoc) : StripCurve(seg, ri);
                NurbsSurface? sweep = inner == null ? null : NurbsSurface.CreateRuledSurface(inner, outer);
                loft = sweep == null ? null : Brep.CreateFromSurface(sweep);
            }
            if (loft == null)
            {
                problems.Add(GeometryText.L("Không dựng được vách cut trên vùng uốn ") + b.Id);
                continue;
            }
            result.Add(loft);
        }
        return result;
    }

    /// <summary>
    /// Samples the segment at 17 points projected onto the bend axis (radius 0, v = 0). Null is
    /// returned when they all coincide, since a cubic cannot be interpolated through a single
    /// point.
    /// </summary>
    private static Curve? AxisCurve(BendPose bp, LoopSegment seg, double ba, double toDoc)
    {
        List<Point3d> pts = new();
        for (int i = 0; i <= 16; i++)
        {
            Vec2 q = seg.PointAt(i / 16.0);
            pts.Add(RhinoConvert.ToPoint(bp.PointAt(bp.MapStrip(q.X, q.Y, ba).Item1, 0, 0), toDoc));
        }
        if (pts[0].DistanceTo(pts[16]) < 1e-12 && pts.All(p => p.DistanceTo(pts[0]) < 1e-12))
        {
            return null;
        }
        return Curve.CreateInterpolatedCurve(pts, 3);
    }

    /// <summary>Yüzeyin gerçekten üzerinde olan (delik içine düşmeyen) bir nokta.</summary>
    private static bool TryInteriorPoint(BrepFace f, out Point3d point)
    {
        Interval du = f.Domain(0);
        Interval dv = f.Domain(1);
        foreach (int steps in new[] { 7, 31, 127 })
        {
            for (int i = 0; i < steps; i++)
            {
                for (int j = 0; j < steps; j++)
                {
                    double u = du.ParameterAt((i + 0.5) / steps);
                    double v = dv.ParameterAt((j + 0.5) / steps);
                    if (f.IsPointOnFace(u, v) == PointFaceRelation.Interior)
                    {
                        point = f.PointAt(u, v);
                        return true;
                    }
                }
            }
        }
        point = Point3d.Unset;
        return false;
    }
}
