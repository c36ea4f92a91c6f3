/*
 * Builds sheet-metal solids with RhinoCommon geometry and reports each one in an SmBuildResult. A
 * base flange thickens an open polyline sketch into a section with concentric bend arcs
 * (ThickSection) and extrudes it; a closed sketch becomes a flat tab instead. Edge flanges and
 * hems start from a picked straight edge of an existing solid. TryEdgeFrame measures the sheet
 * there and sets up a (U, V, E) frame, and BuildFlangeSolid makes the flange body in that frame.
 * TrimUnder or TrimWithRelief then cuts back the sheet the body overlaps, and UnionAll joins the
 * two. Failures go through Fail, and Summary writes the text report from the finished result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.Utils.MetalDesign
{
    public static class SmFlangeEngine
    {
        /// <summary>
        /// Dot-product tolerance for the perpendicularity checks between the sheet faces and the edge.
        /// </summary>
        internal const double PerpendicularTol = 1e-4;

        #region BaseFlange + core

        /// <summary>
        /// Same as the full overload with a start offset of zero, so the extrusion starts on the
        /// sketch plane.
        /// </summary>
        public static SmBuildResult BaseFlange(
            Curve profile, IList<Curve> holes, Plane? sketchPlane,
            double thickness, double insideRadius, double depth,
            bool flipSide, int depthMode, double tol)
            => BaseFlange(profile, holes, sketchPlane,
                thickness, insideRadius, depth, flipSide, depthMode, 0.0, tol);

        /// <summary>
        /// startOffset shifts the start of the extrusion along the extrude direction.
        /// </summary>
        public static SmBuildResult BaseFlange(
            Curve profile, IList<Curve> holes, Plane? sketchPlane,
            double thickness, double insideRadius, double depth,
            bool flipSide, int depthMode, double startOffset, double tol)
        {
            // Checked before the result object is created. NaN and infinities are refused here,
            // while a finite negative offset is accepted and moves the start backward along the
            // extrusion direction.
            if (!double.IsFinite(startOffset))
                return Fail(new SmBuildResult(), "Start offset không hợp lệ.");
            var r = new SmBuildResult();
            CultureInfo ci = CultureInfo.CurrentCulture;

            #region inputs

            if (profile is null || !profile.IsValid)
                return Fail(r, "Profile không hợp lệ.");
            // The negated comparisons here and below also reject NaN, because NaN fails every
            // comparison.
            if (!(thickness > tol)) return Fail(r, "Thickness phải > dung sai.");
            // NaN fails the first test and positive infinity fails the second. A zero radius is
            // allowed and gives sharp inside corners.
            if (!(insideRadius >= 0) || !double.IsFinite(insideRadius))
                return Fail(r, "Radius phải ≥ 0.");
            // Mode 0 extrudes along the plane normal, 1 against it and 2 symmetrically about the
            // sketch plane, as Extrude places them.
            if (depthMode < 0 || depthMode > 2) return Fail(r, "Direction phải là 0, 1 hoặc 2.");

            #endregion

            // Closed profiles go to Tab, which extrudes by the thickness and ignores depth. There
            // insideRadius is used only in the recorded sheet info.
            if (profile.IsClosed)
            {
                // A closed profile never gets bent — it is a flat tab.
                Tab(r, profile, holes, thickness, depthMode, startOffset, tol, ci);
                // The sheet info is written only when Tab produced a solid, because Fail leaves
                // Solid null.
                if (r.Ok)
                    new SmSheetInfo { Thickness = thickness, Radius = insideRadius, Source = "Tab" }
                        .WriteTo(r.Solid);
                return r;
            }

            if (!(depth > tol)) return Fail(r, "Depth phải > 0 với profile hở.");
            // Only a polyline is accepted, because the bend arcs are generated from insideRadius
            // rather than taken from the sketch.
            if (!profile.TryGetPolyline(out Polyline pl))
                return Fail(r,
                    "Profile hở phải là polyline (đoạn thẳng) — góc gập được tạo tự động theo Radius.");

            // clean out welded vertices and exactly-collinear runs
            var pts = new List<Point3d>();
            // Consecutive points closer than tol are merged, so every segment has a nonzero length
            // that ThickSection can divide by. For example, with tol 0.001, points at 0, 0.00001
            // and 10 keep only 0 and 10.
            foreach (Point3d pt in pl)
            {
                if (pts.Count > 0 && pts[^1].DistanceTo(pt) <= tol) continue;
                pts.Add(pt);
            }
            // Runs backward so RemoveAt never shifts an index still to be visited. A vertex is
            // removed when its incoming and outgoing directions agree; a full reversal keeps its
            // vertex and is refused later by ThickSection.
            for (int i = pts.Count - 2; i >= 1; i--)
            {
                Vector3d a = pts[i] - pts[i - 1], b = pts[i + 1] - pts[i];
                if (Vector3d.VectorAngle(a, b) < 1e-9) pts.RemoveAt(i);
            }

            if (pts.Count < 2) return Fail(r, "Profile hở cần ít nhất một đoạn.");

            // Prefer the sketch plane; otherwise fit a plane, or build one from a single segment.
            Plane plane;
            // A valid sketch plane is used as given, normal direction included, but the planarity
            // check below still tests the profile against it.
            if (sketchPlane.HasValue && sketchPlane.Value.IsValid)
                plane = sketchPlane.Value;
            else if (pts.Count >= 3)
            {
                if (Plane.FitPlaneToPoints(pts, out plane) != PlaneFitResult.Success)
                    return Fail(r, "Không dựng được mặt phẳng phác.");
                // The sign of a fitted plane's normal is not fixed, so it is turned toward world
                // +Z. The normal decides the extrusion direction and which side of the path counts
                // as left.
                if (plane.ZAxis * Vector3d.ZAxis < 0) plane.Flip();
            }
            else
            {
                Vector3d a = pts[1] - pts[0];
                a.Unitize();
                // With one segment there is nothing to fit. Plane X runs along the segment and w
                // is world Z, or world X if the segment is vertical, made perpendicular to it. Y =
                // w × a makes X × Y equal to w, so a segment along world X gives the world XY
                // orientation.
                Vector3d w = Math.Abs(a * Vector3d.ZAxis) < 1 - 1e-9 ? Vector3d.ZAxis : Vector3d.XAxis;
                w -= w * a * a;
                w.Unitize();
                plane = new Plane(pts[0], a, Vector3d.CrossProduct(w, a));
            }
            // Each point must lie within 10·tol of the plane, and this also checks a supplied
            // sketch plane against the profile.
            foreach (Point3d pt in pts)
                if (Math.Abs(plane.DistanceTo(pt)) > 10 * tol)
                    return Fail(r, "Profile không nằm trên một mặt phẳng.");
            // Moving the origin to the first vertex makes plane coordinates start at the profile
            // start, and ThickSection works in these coordinates.
            plane.Origin = pts[0];

            // k = 0.5 measures the developed width on the mid-plane. A null section comes back
            // with the reason in err.
            SmSection s = ThickSection(pts, plane, thickness, insideRadius,
                flipSide, 0.5, tol, out string err);
            if (s is null) return Fail(r, err);
            // Each bend axis starts at the bend centre on the sketch plane and runs depth along
            // the normal; the loop below moves it to match the extruded solid.
            foreach ((Point3d mid, double angle) in s.Bends)
                r.Bends.Add(new SmBuiltBend
                {
                    AngleDeg = angle,
                    InsideRadius = insideRadius,
                    Axis = new Line(mid, mid + plane.ZAxis * depth)
                });

            // Only the closed section is passed, with no hole loops, so Extrude caps that one
            // curve.
            Brep solid = Extrude(s.Closed, null, plane.ZAxis, depth, depthMode, startOffset, tol);
            if (solid is null) return Fail(r, "Không đùn được khối tấm.");
            // bend axes follow the sheet along the extrusion
            foreach (SmBuiltBend bend in r.Bends)
            {
                // This repeats Extrude's placement: mode 1 occupies -depth..0 along the normal,
                // mode 2 occupies -depth/2..depth/2 and mode 0 occupies 0..depth.
                Vector3d dv = depthMode switch
                {
                    2 => -plane.ZAxis * depth / 2,
                    1 => -plane.ZAxis * depth,
                    _ => Vector3d.Zero
                };
                // The start offset moves along the extrusion direction, which is against the
                // normal in mode 1. For example, mode 1 with depth 10 and offset 2 shifts an axis
                // spanning 0..10 by -12 to -12..-2, the span the solid occupies.
                Vector3d ds = dv + (depthMode == 1 ? -plane.ZAxis : plane.ZAxis)
                    * startOffset;
                bend.Axis = new Line(bend.Axis.From + ds, bend.Axis.To + ds);
            }
            r.Solid = solid;
            new SmSheetInfo { Thickness = thickness, Radius = insideRadius, Source = "Base Flange" }
                .WriteTo(solid);
            // The report adds the sketch-side choice and the inside radius used at every bend.
            r.Report = Summary(r, "Base Flange", thickness, ci)
                + $"\nĐường phác là mặt {(flipSide ? "bên PHẢI hướng đi" : "bên TRÁI hướng đi")} của tấm; bán kính trong {insideRadius:0.###} ở mọi chỗ gập.";
            return r;
        }

        /// <summary>
        /// Result of ThickSection: the closed outline of the thick section, its developed width,
        /// one entry per bend with its centre and unsigned angle in degrees, and mid-thickness
        /// sample points paired with their developed distance from the profile start.
        /// </summary>
        internal sealed class SmSection
        {
            public Curve Closed = new LineCurve();
            public double DevelopedWidth;
            public List<(Point3d Mid, double Angle)> Bends = new();
            /// <summary>
            /// Each straight run adds FacetsPerBend + 1 samples and each bend adds FacetsPerBend -
            /// 1 interior samples, all in profile order, so the developed distance never decreases
            /// along the list.
            /// </summary>
            public List<(Point3d Pt, double Along)> Mid = new();
        }

        /// <param name="k">Neutral-axis factor for the developed length: 0.5 mid-plane, 0 inside surface, 1 outside surface.</param>
        internal static SmSection ThickSection(
            IList<Point3d> pts, Plane plane, double thickness, double insideRadius,
            bool flipSide, double k, double tol, out string error)
        {
            // Number of sampling intervals per straight run and per bend for the Mid list. It does
            // not change the outline, whose arcs are exact.
            const int FacetsPerBend = 8;
            // Rotates a plane-coordinate vector 90° counterclockwise, to the left of the travel
            // direction.
            Vector2d Left(Vector2d e) => new Vector2d(-e.Y, e.X);
            error = "";
            CultureInfo ci = CultureInfo.CurrentCulture;
            var s = new SmSection();
            // The sketch is one face of the sheet; the other face is offset a full
            // thickness to the chosen side.
            var c = pts.Select(p =>
            {
                // Points are flattened to 2D plane coordinates. When called from BaseFlange they
                // already lie within 10·tol of the plane.
                plane.ClosestParameter(p, out double px, out double py);
                return new Point2d(px, py);
            }).ToList();
            // dir holds the unit direction of each segment and len its length, n - 1 entries each.
            var dir = new Vector2d[c.Count - 1];
            var len = new double[c.Count - 1];
            for (int i = 0; i < c.Count - 1; i++)
            {
                Vector2d v = c[i + 1] - c[i];
                len[i] = v.Length;
                dir[i] = v / len[i];
            }
            // side = +1 puts the second face on the left of travel and -1 puts it on the right.
            double side = flipSide ? -1 : 1;
            int n = c.Count;
            // Per-vertex arrays whose entries 0 and n - 1 stay zero, so the profile ends get no
            // setback.
            var angle = new double[n];
            var band = new double[n];
            var openOut = new bool[n];
            var t = new double[n];
            for (int i = 1; i < n - 1; i++)
            {
                // Signed turn at vertex i from the 2D cross and dot products, with left turns
                // positive. Directions (1,0) then (0,1) give +90°, and (1,0) then (0,-1) give
                // -90°.
                double cross = dir[i - 1].X * dir[i].Y - dir[i - 1].Y * dir[i].X;
                double dot = dir[i - 1].X * dir[i].X + dir[i - 1].Y * dir[i].Y;
                angle[i] = Math.Atan2(cross, dot);
                double a = Math.Abs(angle[i]);
                // A turn of nearly 180° folds the sheet back onto itself, so it is refused here
                // and left to Hem.
                if (a >= Math.PI - 1e-6)
                {
                    error = $"Đỉnh {i}: gập 180° (mép gấp) không dựng trong profile — dùng lệnh Hem.";
                    return null;
                }
                // openOut is set when the turn goes away from the material side. The sketch line
                // is then the inner surface and bends at insideRadius; otherwise it is the outer
                // surface at insideRadius + thickness. For example, side +1 with a right turn
                // gives openOut true and band = r.
                openOut[i] = Math.Sign(angle[i]) != Math.Sign(side);
                band[i] = openOut[i] ? insideRadius : insideRadius + thickness;
                // Setback from the vertex to where the sketch-face arc meets each segment,
                // band·tan(a/2). For example, band 3 gives 3 at 90° and about 1.732 at 60°.
                t[i] = band[i] * Math.Tan(a / 2);
            }

            // Each segment must keep more than tol of straight length after the setbacks at both
            // its ends. A 5-long segment between two 90° bends with setback 3 leaves -1 and fails.
            for (int i = 0; i < n - 1; i++)
            {
                if (len[i] - t[i] - t[i + 1] < tol)
                {
                    error = $"Đoạn {i + 1} dài {len[i]:0.###} không đủ cho phần gập ({t[i] + t[i + 1]:0.###}) — tăng chiều dài hoặc giảm Radius.";
                    return null;
                }
            }

            // faceA follows the sketch line and faceB the opposite surface. Both are built in
            // profile order and then joined into one loop.
            var faceA = new List<Curve>();
            var faceB = new List<Curve>();
            double dev = 0;
            for (int i = 0; i < n - 1; i++)
            {
                // Offset from the sketch face to the other face for this segment: one thickness
                // toward the chosen side.
                Vector2d left = Left(dir[i]) * (side * thickness);
                Point2d start = c[i] + dir[i] * t[i], end = c[i + 1] - dir[i] * t[i + 1];
                faceA.Add(new LineCurve(Map(start), Map(end)));
                // Offsetting the straight ends perpendicular to the segment keeps them on the
                // radial lines through the bend centre, so faceB's straight pieces meet its arcs
                // exactly.
                faceB.Add(new LineCurve(Map(start + left), Map(end + left)));
                double linear = (end - start).Length;
                // Samples of the straight run at mid-thickness (half the offset). Their developed
                // distance grows by the straight length.
                for (int step = 0; step <= FacetsPerBend; step++) // developed mid-plane points
                    s.Mid.Add((Map(start + (end - start) * (step / (double)FacetsPerBend) + left * 0.5), dev + linear * step / FacetsPerBend));
                dev += linear;

                int b = i + 1; // bend after segment i
                // The last segment has no bend after it.
                if (b >= n - 1) continue;
                // sgn is +1 for a left turn and -1 for a right turn, and it places the centre on
                // the inside of the turn.
                double sgn = Math.Sign(angle[b]);
                // Tangent points on the sketch face, each t[b] from the vertex along one of the
                // two segments.
                Point2d from = c[b] - dir[i] * t[b], to = c[b] + dir[b] * t[b];
                Point2d center = from + Left(dir[i]) * (sgn * band[b]);
                // Start tangent of the arc in 3D, taken along the incoming segment.
                Vector3d axis = plane.XAxis * dir[i].X + plane.YAxis * dir[i].Y;
                // With a zero band the two straight pieces already meet at the vertex, so no arc
                // is added and JoinCurves links them directly.
                if (band[b] > tol)
                    faceA.Add(new ArcCurve(new Arc(Map(from), axis, Map(to))));
                // The other face's radius is the complement: r + t when the sketch face is inner
                // (band = r), and r otherwise.
                double outR = openOut[b] ? insideRadius + thickness : insideRadius;
                // The other face's tangent points lie on the unit radii from the same centre, at its
                // own radius, so both arcs stay concentric (also when band is zero).
                Point2d oa = center + Left(dir[i]) * (-sgn * outR);
                Point2d ob = center + Left(dir[b]) * (-sgn * outR);
                if (outR > tol)
                    faceB.Add(new ArcCurve(new Arc(Map(oa), axis, Map(ob))));
                double a = Math.Abs(angle[b]);
                s.Bends.Add((Map(center), a * 180 / Math.PI));
                // Unit radial vector from the centre to the start tangent point. Rotating it by
                // sgn·a in FacetsPerBend steps walks through the bend.
                Vector2d rn = Left(dir[i]) * (-sgn);
                for (int step = 1; step < FacetsPerBend; step++) // midline arc of this bend
                {
                    double th = sgn * a * step / FacetsPerBend;
                    var rk = new Vector2d(
                        rn.X * Math.Cos(th) - rn.Y * Math.Sin(th),
                        rn.X * Math.Sin(th) + rn.Y * Math.Cos(th));
                    // The point sits at radius r + t/2, the geometric mid-thickness, while its
                    // developed distance uses r + k·t. With k = 0.5 the two agree.
                    s.Mid.Add((Map(center + rk * (insideRadius + thickness / 2)), dev + a * (insideRadius + k * thickness) * step / FacetsPerBend));
                }
                // Developed length of the bend is a·(r + k·t). For 90°, r = 2, t = 1 and k = 0.5
                // this is π/2·2.5 ≈ 3.93, so two 50-long segments with setback 3 total 47 + 3.93 +
                // 47 ≈ 97.93.
                dev += a * (insideRadius + k * thickness);
            }

            s.DevelopedWidth = dev;
            // The loop runs along faceA, crosses the thickness at the far end, returns along faceB
            // reversed, then crosses back at the start.
            var profile = new List<Curve>(faceA) { new LineCurve(faceA[^1].PointAtEnd, faceB[^1].PointAtEnd) };
            for (int i = faceB.Count - 1; i >= 0; i--)
            {
                Curve rev = faceB[i].DuplicateCurve();
                rev.Reverse();
                profile.Add(rev);
            }
            profile.Add(new LineCurve(faceB[0].PointAtStart, faceA[0].PointAtStart));
            // Joined with 10·tol. Anything other than one closed curve is reported as a section
            // that could not be closed.
            Curve[] joined = Curve.JoinCurves(profile, 10 * tol);
            if (joined.Length != 1 || !joined[0].IsClosed)
            {
                error = "Không khép được mặt cắt tấm.";
                return null;
            }
            s.Closed = joined[0];
            return s;

            // Local function declared after the return; it maps plane coordinates back to 3D.
            Point3d Map(Point2d p) => plane.PointAt(p.X, p.Y);
        }

        /// <summary>
        /// Builds the flat plate for a closed profile: the outline and its valid holes are capped
        /// as one planar face and extruded by the thickness.
        /// </summary>
        static SmBuildResult Tab(SmBuildResult r, Curve outer, IList<Curve> holes,
            double thickness, int depthMode, double startOffset, double tol, CultureInfo ci)
        {
            // The outline must be planar within 10·tol. As with the fitted plane in BaseFlange,
            // the normal is then turned toward world +Z.
            if (!outer.TryGetPlane(out Plane plane, 10 * tol))
                return Fail(r, "Profile kín phải phẳng.");
            if (plane.ZAxis * Vector3d.ZAxis < 0) plane.Flip();
            var loops = new List<Curve> { outer };
            // Null and invalid holes are dropped without error. Each remaining hole must be closed
            // and lie in the outline's plane.
            if (holes is not null)
                loops.AddRange(holes.Where(h => h is not null && h.IsValid));
            foreach (Curve h in loops.Skip(1))
                if (!h.IsClosed || !h.IsInPlane(plane, 10 * tol))
                    return Fail(r, "Lỗ phải là curve kín cùng mặt phẳng với profile.");

            // The thickness is the extrusion depth, and depthMode and startOffset place it as they
            // do for the base flange.
            Brep solid = Extrude(null, loops, plane.ZAxis, thickness, depthMode, startOffset, tol);
            // Extrude returns null when the loops do not form exactly one planar face, for example
            // when a hole crosses or lies outside the outline.
            if (solid is null) return Fail(r, "Không dựng được tấm (lỗ nằm ngoài biên hoặc cắt biên?).");
            r.Solid = solid;
            r.Report = Summary(r, "Tab (tấm phẳng)", thickness, ci);
            return r;
        }

        /// <summary>
        /// Extrudes one planar region by depth, using loops instead of closed when loops is not
        /// null. Returns null whenever the cap or the solid cannot be formed.
        /// </summary>
        static Brep Extrude(Curve closed, List<Curve> loops, Vector3d normal, double depth,
            int mode, double startOffset, double tol)
        {
            Vector3d dir = mode == 1 ? -normal : normal;
            // Mode 2 starts half the depth behind the plane so the solid is centred on it, and the
            // start offset then moves along the extrusion direction. For example, mode 2 with
            // depth 4 and offset 1 puts the cap at -1 and the solid from -1 to 3 along the normal.
            Vector3d offset = (mode == 2 ? -normal * depth / 2 : Vector3d.Zero) + dir * startOffset;
            Brep[] planar = Brep.CreatePlanarBreps(loops ?? [closed], tol);
            // More than one brep or more than one face means the loops did not form one region.
            if (planar is null || planar.Length != 1 || planar[0].Faces.Count != 1) return null;
            var cap = planar[0];
            if (offset != Vector3d.Zero) cap.Translate(offset);
            BrepFace face = cap.Faces[0];
            // The extrusion path starts at the face's parameter-domain midpoint and runs depth
            // along dir.
            Point3d mid = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
            Brep solid = face.CreateExtrusion(new LineCurve(mid, mid + dir * depth), true);
            if (solid is null || !solid.IsSolid) return null;
            // The returned solid's normals are made to point outward.
            if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
            return solid;
        }

        #endregion

        #region EdgeFlange / Hem

        /// <summary>Frame of one straight edge between two planar faces: O = root point on the top face, U along the side face's outward normal, V along the top face's outward normal, E along the edge; T = sheet thickness, SkinWidth = sheet width measured in from the side face.</summary>
        internal sealed class EdgeFrame
        {
            public Point3d O;
            public Vector3d U, V, E;
            public double T, Length, SkinWidth;
            /// <summary>
            /// Maps frame coordinates to world coordinates. Near the edge the sheet occupies u from
            /// -SkinWidth to 0 and v from -T to 0, with e running 0..Length along the edge; for
            /// example, W(0, -T, 0) is the bottom corner under O.
            /// </summary>
            public Point3d W(double u, double v, double e) => O + U * u + V * v + E * e;
        }

        /// <summary>Picks the nearest linear edge between two faces — the edge a click points at.</summary>
        internal static EdgeFrame TryEdgeFrame(Brep part, Point3d edgeHint,
            bool flip, double tol, out string error)
        {
            error = "";
            BrepEdge best = null;
            double bestD = double.MaxValue;
            // Only straight edges with exactly two adjacent faces are candidates. The one closest
            // to the hint wins, and on equal distance the earlier edge in the list is kept.
            foreach (BrepEdge e in part.Edges)
            {
                if (!e.IsLinear(tol) || e.AdjacentFaces().Length != 2) continue;
                if (!e.ClosestPoint(edgeHint, out double t)) continue;
                double d = e.PointAt(t).DistanceTo(edgeHint);
                if (d < bestD) { bestD = d; best = e; }
            }
            if (best is null)
            {
                error = "Không có cạnh thẳng nào giữa hai mặt.";
                return null;
            }
            // The chosen edge still has to pass the planarity and thickness checks of the edge
            // overload.
            return TryEdgeFrame(part, best, flip, tol, out error);
        }

        internal static EdgeFrame TryEdgeFrame(Brep part, BrepEdge edge,
            bool flip, double tol, out string error)
        {
            error = "";
            int[] adj = edge.AdjacentFaces();
            if (adj.Length != 2)
            {
                error = "Cạnh đã chọn không nằm giữa hai mặt.";
                return null;
            }
            BrepFace f0 = part.Faces[adj[0]], f1 = part.Faces[adj[1]];
            if (!f0.IsPlanar(tol) || !f1.IsPlanar(tol))
            {
                error = "Cạnh đã chọn không nằm giữa hai mặt phẳng.";
                return null;
            }
            // E and O follow the edge's own start-to-end direction, so flange offsets are measured
            // from its start point.
            Point3d a = edge.PointAtStart, b = edge.PointAtEnd;
            Vector3d along = b - a;
            double length = along.Length;
            along.Unitize();
            Point3d mid = 0.5 * (a + b);
            // Each face is probed for the distance through the solid behind it. Near the edge, the
            // top face sees the thickness and the side face sees the sheet width.
            double d0 = InwardHit(part, f0, mid, along, tol, out Vector3d out0);
            double d1 = InwardHit(part, f1, mid, along, tol, out Vector3d out1);
            if (!double.IsFinite(d0) || !double.IsFinite(d1))
            {
                error = "Không đo được bề dày ở cạnh đã chọn.";
                return null;
            }
            // The shorter distance belongs to the top face and becomes T; the longer one becomes
            // SkinWidth.
            bool d0IsNear = d0 < d1;
            double tNear = Math.Min(d0, d1), tFar = Math.Max(d0, d1);
            // The two distances must differ clearly: with T = 1 the width must be at least 1.5,
            // otherwise top and side cannot be told apart.
            if (!(tNear > tol) || tFar < 1.5 * tNear)
            {
                error = "Không phân biệt được mặt tấm và mặt cạnh ở cạnh đã chọn (tấm phải rộng hơn hẳn bề dày).";
                return null;
            }
            Vector3d vIn = d0IsNear ? out0 : out1;      // outward normal of the TOP face
            Vector3d eIn = d0IsNear ? out1 : out0;      // outward normal of the side face
            // Both normals and the edge must be mutually perpendicular, with each dot product
            // within PerpendicularTol, so the sheet is cut square at this edge.
            if (Math.Abs(vIn * eIn) > PerpendicularTol || Math.Abs(vIn * along) > PerpendicularTol
                || Math.Abs(eIn * along) > PerpendicularTol)
            {
                error = "Mặt cạnh phải vuông góc với mặt tấm (tấm cắt vuông).";
                return null;
            }
            // flip moves O down one thickness onto the opposite face and reverses V, so the flange
            // is built from that face. U, E, T and SkinWidth are unchanged.
            return new EdgeFrame
            {
                U = eIn, V = flip ? -vIn : vIn,
                O = flip ? a - vIn * tNear : a, E = along, T = tNear, Length = length, SkinWidth = tFar
            };
        }

        /// <summary>Distance through the solid from a point on the face just beside the edge, measured against the face's outward normal; tries three probe distances on both sides of the edge.</summary>
        static double InwardHit(Brep part, BrepFace face, Point3d edgeMid, Vector3d edgeDir,
            double tol, out Vector3d outward)
        {
            // inward = outward × edge direction lies in the face, perpendicular to the edge. Its
            // sign is not known, so both signs are probed.
            outward = Outward(part, face, edgeMid);
            Vector3d inward = Vector3d.CrossProduct(outward, edgeDir);
            inward.Unitize();
            // Probe distances grow from 50·tol and 200·tol to 1% of the bounding-box diagonal. The
            // first probe that lands on the face and yields a finite hit decides.
            double diag = part.GetBoundingBox(true).Diagonal.Length;
            foreach (double eps in new[] { 50 * tol, 200 * tol, 0.01 * diag })
                foreach (Vector3d probe in new[] { inward, -inward })
                {
                    Point3d near = edgeMid + probe * eps;
                    // The probe must project to an interior point of this face; otherwise it is
                    // skipped.
                    if (!face.ClosestPoint(near, out double u, out double v)
                        || face.IsPointOnFace(u, v) != PointFaceRelation.Interior)
                        continue;
                    Point3d foot = face.PointAt(u, v);
                    // A foot more than half the probe distance away means the probe left this
                    // face, so it is skipped.
                    if (foot.DistanceTo(near) > eps * 0.5) continue;
                    // start 10·tol inside so the face itself is not reported as a hit
                    if (!Intersection.CurveBrep(
                            new LineCurve(foot - outward * (10 * tol), foot - outward * diag),
                            part, tol, out _, out Point3d[] pts) || pts is null) continue;
                    // The nearest intersection farther than 20·tol from the foot is taken as the
                    // opposite side of the material. If there is none, the probe gives NaN and the
                    // loop continues.
                    double d = pts.Select(h => h.DistanceTo(foot))
                        .Where(x => x > 20 * tol)
                        .DefaultIfEmpty(double.NaN).Min();
                    if (double.IsFinite(d)) return d;
                }
            // NaN tells TryEdgeFrame that the thickness could not be measured.
            return double.NaN;
        }

        /// <summary>Flange cross-section: bend arc of inside radius rin, then a straight leg; drawn in the (U, V) plane at e0 and extruded along the edge to e1.</summary>
        internal static Brep BuildFlangeSolid(EdgeFrame f, double alpha, double rin, double straight,
            double ub, double e0, double e1, double tol, out string error)
        {
            error = "";
            // Outside radius of the bend; the flange keeps the sheet thickness.
            double t = f.T;
            double rout = rin + t;
            // bend center in the (U, V) section plane
            var c = new Point2d(ub, rin);
            // phi sweeps from straight down toward +U and then upward. For alpha = 90°, rin = 2, t
            // = 1 and ub = -3, In(alpha) = (-1, 2) and Out(alpha) = (0, 2), so the leg's outer
            // face lies at u = 0.
            Point2d In(double phi) => new Point2d(
                c.X + rin * Math.Sin(phi), c.Y - rin * Math.Cos(phi));
            Point2d Out(double phi) => new Point2d(
                c.X + rout * Math.Sin(phi), c.Y - rout * Math.Cos(phi));
            Point3d W(Point2d p) => f.W(p.X, p.Y, e0);
            // Direction of the straight leg, tangent to both arcs at alpha.
            var d = new Vector2d(Math.Cos(alpha), Math.Sin(alpha));
            Point2d i1 = In(alpha), o1 = Out(alpha);
            var face = new List<Curve>();
            // A zero inside radius drops the inner arc, and the outline then passes through the
            // single point In(0) = In(alpha).
            if (rin > tol)
                face.Add(new ArcCurve(new Arc(W(In(0)), W(In(alpha / 2)), W(i1))));
            // With a leg, the outline runs up the inner side, across the end and back down the
            // outer side. Without a leg, one line closes across the thickness at alpha.
            if (straight > tol)
            {
                Point2d i2 = i1 + d * straight, o2 = o1 + d * straight;
                face.Add(new LineCurve(W(i1), W(i2)));
                face.Add(new LineCurve(W(i2), W(o2)));
                face.Add(new LineCurve(W(o2), W(o1)));
            }
            else face.Add(new LineCurve(W(i1), W(o1)));
            // The outer arc runs backward from alpha to 0, and the last line crosses the thickness
            // at u = ub to close the loop.
            face.Add(new ArcCurve(new Arc(W(o1), W(Out(alpha / 2)), W(Out(0)))));
            face.Add(new LineCurve(W(Out(0)), W(In(0))));
            Curve[] joined = Curve.JoinCurves(face, 10 * tol);
            if (joined.Length != 1 || !joined[0].IsClosed)
            {
                error = "Không khép được mặt cắt cánh.";
                return null;
            }
            Brep[] planar = Brep.CreatePlanarBreps(joined[0], tol);
            if (planar is null || planar.Length != 1)
            {
                error = "Không dựng được mặt cắt cánh.";
                return null;
            }
            BrepFace cap = planar[0].Faces[0];
            Point3d mid = cap.PointAt(cap.Domain(0).Mid, cap.Domain(1).Mid);
            // The section lies at e = e0 and is extruded along E over e1 - e0.
            Brep solid = cap.CreateExtrusion(new LineCurve(mid, mid + f.E * (e1 - e0)), true);
            if (solid is null || !solid.IsSolid)
            {
                error = "Không đùn được cánh.";
                return null;
            }
            if (solid.SolidOrientation == BrepSolidOrientation.Inward) solid.Flip();
            return solid;
        }

        internal static Brep TrimUnder(Brep body, EdgeFrame f, double ub,
            double e0, double e1, double tol, out string error)
        {
            error = "";
            // When the bend starts at or beyond the edge (ub ≥ -tol), the flange does not overlap
            // the sheet and the body is returned unchanged.
            if (!(ub < -tol)) return body;
            // Overshoot margin of at least 10·tol or 1% of the thickness, so the cutter faces do
            // not coincide with sheet faces.
            double over = Math.Max(10 * tol, 0.01 * f.T);
            // The box spans u from ub to just past the edge, the full thickness plus margin in v,
            // and e0..e1 along E. An end that reaches the edge end is pushed past it by the
            // margin, so ub = -3 with a full-length flange removes a 3-wide strip along the whole
            // edge.
            Brep cutter = CutterBox(f.O, f.U, f.V, f.E,
                ub, over, -f.T - over, over,
                e0 <= tol ? -over : e0,
                e1 >= f.Length - tol ? f.Length + over : e1);
            Brep[] cuts = Brep.CreateBooleanDifference(body, cutter, tol);
            if (cuts is null || cuts.Length != 1)
            {
                error = "Không cắt lùi được tấm dưới cánh (Brep boolean hỏng).";
                return null;
            }
            return cuts[0];
        }

        internal static string ReliefError(SmAutoRelief kind, double ratio)
        {
            // The range check relies on the enum order from None to Tear.
            if (kind < SmAutoRelief.None || kind > SmAutoRelief.Tear)
                return "Relief phải là 0 None, 1 Rectangular, 2 Obround, 3 Tear.";
            // Only Rectangular and Obround use the ratio. An empty string means the inputs are
            // valid.
            if (kind is SmAutoRelief.Rectangular or SmAutoRelief.Obround
                && !(ratio >= 0.05 && ratio <= 2.0))
                return "Relief ratio phải trong [0,05; 2] (như SolidWorks) — bề rộng và độ sâu rãnh = ratio·t.";
            return "";
        }

        /// <summary>Cutter for the setback overhang WITH an auto-relief channel at the setback end(s): Rectangular, Obround (rounded channel end) or Tear (narrow slit). Relief width = depth = ratio·t (Tear: width 0, depth 0.1·t). Also returns a note for the report.</summary>
        internal static Brep TrimWithRelief(Brep body, EdgeFrame f, double ub, double e0, double e1,
            SmAutoRelief kind, double ratio, double tol, out string error, out string note)
        {
            error = "";
            note = "";
            double t = f.T;
            double over = Math.Max(10 * tol, 0.01 * t);
            // Tear uses a short slit of at least 0.1·t or 20·tol with no extra width. The other
            // kinds cut a square channel of ratio·t; for example, t = 1 and ratio 0.5 give depth
            // 0.5 and width 0.5.
            double depth = kind == SmAutoRelief.Tear ? Math.Max(0.1 * t, 20 * tol) : ratio * t;
            double width = kind == SmAutoRelief.Tear ? 0 : ratio * t;
            // ov is the deepest u the cut reaches, width beyond the setback ub. For example, ub =
            // -3 and width 0.5 give ov = -3.5, which the sheet width must exceed by tol.
            double ov = ub - width;               // the cut must reach width past the relief end
            if (-ov > f.SkinWidth - tol)
            {
                error = "Tấm không đủ rộng cho rãnh relief (sâu " + (-ov).ToString("0.###", CultureInfo.CurrentCulture) + ").";
                return null;
            }
            // A channel is needed only at an end where the flange stops short of the edge end.
            bool end0 = e0 > tol, end1 = e1 < f.Length - tol;
            double v0 = -t - over;                // the cutter starts below the bottom face
            var pts = new List<Point3d>();
            var parts = new List<Curve>();
            // P takes (u, e): its second argument is the position along the edge. Every outline
            // point lies in the plane v = v0 below the sheet.
            Point3d P(double u, double v) => f.W(u, v0, v);
            // Appends a line to p and skips points within tol of the last one, so Tear's
            // zero-width corners add no zero-length segments.
            void To(Point3d p)
            {
                if (pts.Count > 0 && pts[^1].DistanceTo(p) <= tol) return;
                if (pts.Count > 0) parts.Add(new LineCurve(pts[^1], p));
                pts.Add(p);
            }
            // Appends a three-point arc from the last point; it is used only for Obround ends.
            void Arc(Point3d mid, Point3d end)
            {
                parts.Add(new ArcCurve(new Arc(pts[^1], mid, end)));
                pts.Add(end);
            }
            // cutter outline in the (U, E) plane: overhang between the setbacks,
            // with a relief channel at each cut end.
            double uShallow = -over;
            // No channel at the start: the outline begins past the edge start at e = -over and
            // runs across to ub.
            if (!end0) { To(P(over, uShallow)); To(P(ub, uShallow)); }
            else
            {
                // The channel runs depth along the edge before e0, with u from ov to past the
                // edge. For example, e0 = 10 and depth 0.5 give e from 9.5 to 10.
                uShallow = e0 - depth;
                bool atBend = uShallow <= tol;
                // A channel that would reach the edge start is run past it and loses its rounded
                // end.
                if (atBend) uShallow = -over;      // relief reaching the edge end runs out past it
                To(P(over, uShallow));
                // Obround replaces the deep corner with a semicircle of diameter depth centred at
                // (ov + depth/2, e0 - depth/2). Because width equals depth, the outline reaches u
                // = ub - width/2 before returning to ub.
                if (kind == SmAutoRelief.Obround && !atBend)   // rounded relief end
                {
                    To(P(ov + depth / 2, uShallow));
                    Arc(P(ov, uShallow + depth / 2), P(ov + depth / 2, e0));
                }
                else { To(P(ov, uShallow)); To(P(ov, e0)); }
                To(P(ub, e0));
            }
            // The far end mirrors the start: beyond e1 the channel runs depth further, or the cut
            // runs past the edge end when no channel is needed.
            double vFar = f.Length + over;         // protruding end of the cutter
            if (!end1) { To(P(ub, f.Length + over)); To(P(over, f.Length + over)); }
            else
            {
                vFar = e1 + depth;
                bool atEnd = vFar >= f.Length - tol;
                if (atEnd) vFar = f.Length + over;
                To(P(ub, e1));
                if (kind == SmAutoRelief.Obround && !atEnd)
                {
                    To(P(ov + depth / 2, e1));
                    Arc(P(ov, e1 + depth / 2), P(ov + depth / 2, vFar));
                }
                else { To(P(ov, e1)); To(P(ov, vFar)); }
                To(P(over, vFar));
            }
            // Closing back to the first point completes the loop before joining.
            To(pts[0]);
            Curve[] joined = Curve.JoinCurves(parts, 10 * tol);
            if (joined.Length != 1 || !joined[0].IsClosed)
            {
                error = "Không khép được đường dao relief.";
                return null;
            }
            Brep[] made = Brep.CreatePlanarBreps(joined[0], tol);
            if (made is null || made.Length != 1)
            {
                error = "Không dựng được mặt dao relief.";
                return null;
            }
            BrepFace face = made[0].Faces[0];
            Point3d mid2 = face.PointAt(face.Domain(0).Mid, face.Domain(1).Mid);
            // The outline is extruded along V by t + 2·over, from below the bottom face to above
            // the top face, so the cut goes through the full thickness.
            Brep cutter = face.CreateExtrusion(new LineCurve(mid2, mid2 + f.V * (t + 2 * over)), true);
            if (cutter is null || !cutter.IsSolid)
            {
                error = "Không đùn được dao relief.";
                return null;
            }
            if (cutter.SolidOrientation == BrepSolidOrientation.Inward) cutter.Flip();
            Brep[] cuts = Brep.CreateBooleanDifference(body, cutter, tol);
            if (cuts is null || cuts.Length != 1)
            {
                error = "Không cắt được relief + cắt lùi (Brep boolean hỏng).";
                return null;
            }
            CultureInfo ci = CultureInfo.CurrentCulture;
            // Report note giving the depth along the edge × the total reach from the sheet edge
            // (-ov), and which ends got a channel.
            note = $"Auto relief {kind} {depth:0.###} × {-ov:0.###} ở {(end0 && end1 ? "hai đầu" : end0 ? "đầu cạnh" : "cuối cạnh")}";
            return cuts[0];
        }

        /// <summary>
        /// Unions the pieces into one solid. Coplanar faces left by the union are merged before the
        /// closedness check.
        /// </summary>
        internal static Brep UnionAll(IEnumerable<Brep> pieces, double tol, out string error)
        {
            error = "";
            Brep[] u = Brep.CreateBooleanUnion(pieces, tol);
            if (u is null || u.Length != 1)
            {
                error = "Không ghép được cánh vào tấm (Brep boolean hỏng).";
                return null;
            }
            Brep w = u[0];
            w.MergeCoplanarFaces(tol);
            if (!w.IsSolid)
            {
                error = "Kết quả không kín.";
                return null;
            }
            if (w.SolidOrientation == BrepSolidOrientation.Inward) w.Flip();
            return w;
        }

        #endregion

        #region Public ops

        /// <summary>One edge flange — the single-edge case of the multi-edge engine (one bend axis, position, angle and length).</summary>
        public static SmBuildResult EdgeFlange(Brep part, Point3d edgeHint,
            double length, double angleDeg, double insideRadius, SmFlangePosition position,
            bool flip, double offsetStart, double offsetEnd, double tol)
            => EdgeFlange(part, edgeHint, length, angleDeg, insideRadius, position, flip,
                offsetStart, offsetEnd, Point3d.Unset, tol);

        /// <param name="upToPoint">Optional point: when valid, the flange length is taken so that the outer virtual sharp reaches it, measured along the flange direction.</param>
        public static SmBuildResult EdgeFlange(Brep part, Point3d edgeHint,
            double length, double angleDeg, double insideRadius, SmFlangePosition position,
            bool flip, double offsetStart, double offsetEnd, Point3d upToPoint, double tol)
            => EdgeFlange(part, edgeHint, length, angleDeg, insideRadius, position, flip,
                offsetStart, offsetEnd, upToPoint, SmAutoRelief.None, 0.5, tol);

        /// <summary>
        /// Single-edge flange. It measures the edge frame, places the bend by position, builds the
        /// flange body, trims the sheet under it (with relief when the flange is set back and
        /// relief is requested) and unions the two.
        /// </summary>
        public static SmBuildResult EdgeFlange(Brep part, Point3d edgeHint,
            double length, double angleDeg, double insideRadius, SmFlangePosition position,
            bool flip, double offsetStart, double offsetEnd,
            Point3d upToPoint, SmAutoRelief relief, double reliefRatio, double tol)
        {
            var r = new SmBuildResult();
            CultureInfo ci = CultureInfo.CurrentCulture;

            #region inputs

            if (part is null || !part.IsValid || !part.IsSolid)
                return Fail(r, "Cần KHỐI tôn kín (từ SM Base Flange hoặc Brep đặc).");
            if (!edgeHint.IsValid) return Fail(r, "Chưa chỉ cạnh (Edge).");
            // The open interval keeps tan(α/2) finite and sin α above zero, and the up-to-point
            // formula divides by sin α.
            if (!(angleDeg > 0 && angleDeg < 180))
                return Fail(r, "Angle (góc gập) phải trong (0°; 180°) — mép gấp 180° là lệnh Hem.");
            if (!(insideRadius >= 0) || !double.IsFinite(insideRadius))
                return Fail(r, "Radius phải ≥ 0.");
            if (!(offsetStart >= 0) || !(offsetEnd >= 0)) return Fail(r, "Offset phải ≥ 0.");
            string reliefIssue = ReliefError(relief, reliefRatio);
            if (reliefIssue.Length > 0) return Fail(r, reliefIssue);

            #endregion

            EdgeFrame f = TryEdgeFrame(part, edgeHint, flip, tol, out string err);
            if (f is null) return Fail(r, err);
            double t = f.T, alpha = angleDeg * Math.PI / 180,
                rin = insideRadius, rout = insideRadius + t, tanHalf = Math.Tan(alpha / 2);
            // ubOut is where the bend starts relative to the edge. Material Inside sets it back by
            // rout·tan(α/2), which leaves the leg's outer face flush with the side face at 90°;
            // Material Outside uses rin·tan(α/2), which leaves the inner face flush. With r = 2, t
            // = 1 and 90° the values are -3, -2 and 0.
            double ubOut = position switch
            {
                SmFlangePosition.MaterialInside => -rout * tanHalf,
                SmFlangePosition.MaterialOutside => -rin * tanHalf,
                _ => 0.0
            };
            if (upToPoint.IsValid)
            {
                // length measured to the flange's OUTER virtual sharp: follow the outer tangent line down to the bottom face (v = -t), then project the target point onto the flange direction.
                var d = new Vector2d(Math.Cos(alpha), Math.Sin(alpha));
                // dTan is Out(alpha), where the outer arc meets the leg. Following the leg's outer
                // line back to v = -t gives the outer virtual sharp. For 90°, ub = -3, r = 2 and t
                // = 1: dTan = (0, 2), sharp = (0, -1), and a target at v = 19 gives length 20.
                Point2d dTan = new Point2d(ubOut + rout * Math.Sin(alpha),
                    rin - rout * Math.Cos(alpha));
                Point2d sharp = dTan + d * ((-t - dTan.Y) / d.Y);
                Vector3d toTarget = upToPoint - f.O;
                // The target is projected onto the frame's (U, V) plane and then onto the flange
                // direction, so its position along E does not matter.
                length = (new Point2d(toTarget * f.U, toTarget * f.V) - sharp) * d;
            }

            // Straight leg length is the length to the outer virtual sharp minus the outer setback
            // rout·tan(α/2); a length of 20 with r = 2, t = 1 and 90° leaves 17.
            double l = length - rout * tanHalf;
            if (!(l > tol))
                return Fail(r, $"Length {length:0.###} phải lớn hơn (r + t)·tan(α/2) = {rout * tanHalf:0.###} (đo tới virtual sharp ngoài).");
            // offA and offB are the flange's start and end along the edge, both measured from the
            // edge start.
            double offA = offsetStart, offB = f.Length - offsetEnd;
            if (!(offB - offA > tol)) return Fail(r, "Offset hai đầu lớn hơn chiều dài cạnh.");
            // The cut-back |ubOut| must fit within the measured sheet width.
            if (f.SkinWidth < -ubOut + tol)
                return Fail(r, "Tấm không đủ rộng để cắt lùi cho vị trí cánh đã chọn.");

            // If the body fails, sheet and solid stay null and err keeps the body's message for
            // Fail.
            Brep body = BuildFlangeSolid(f, alpha, rin, l, ubOut, offA, offB, tol, out err);
            // Relief applies only when the flange is shorter than the edge and the sheet is cut
            // back. Otherwise TrimUnder runs, and it leaves the sheet alone when ub ≥ -tol.
            bool cut = (offsetStart > tol || offsetEnd > tol) && ubOut < -tol;
            string reliefNote = "";
            Brep sheet = body is null ? null
                : cut && relief != SmAutoRelief.None
                    ? TrimWithRelief(part.DuplicateBrep(), f, ubOut, offA, offB, relief, reliefRatio, tol,
                        out err, out reliefNote)
                    : TrimUnder(part.DuplicateBrep(), f, ubOut, offA, offB, tol, out err);
            Brep solid = sheet is null ? null : UnionAll(new[] { sheet, body }, tol, out err);
            if (solid is null) return Fail(r, err);
            r.Solid = solid;
            // The recorded axis is the bend centre line at (ub, rin), running from offA to offB.
            Point3d axisA = f.W(ubOut, rin, offA);
            r.Bends.Add(new SmBuiltBend
            {
                AngleDeg = angleDeg,
                InsideRadius = rin,
                Axis = new Line(axisA, axisA + f.E * (offB - offA)),
                Note = position switch
                {
                    SmFlangePosition.MaterialInside => "Material Inside",
                    SmFlangePosition.MaterialOutside => "Material Outside",
                    _ => "Bend Outside"
                }
            });
            // Warns when corners are cut back without any relief.
            if (cut && relief == SmAutoRelief.None)
                r.Warnings.Add(
                    "Cánh ngắn hơn cạnh và tấm bị cắt lùi: hai góc KHÔNG có relief — bật Relief (Rectangular / Obround / Tear như Auto relief của SolidWorks) hoặc thêm SM Corner Relief trước khi gập.");
            r.Report = Summary(r, "Edge Flange", t, ci)
                + $"\nCạnh dài {f.Length:0.###}, cánh từ {offA:0.###} tới {offB:0.###}; chiều dài cánh {length:0.###} đo tới virtual sharp ngoài{(upToPoint.IsValid ? " (tính tới điểm)" : "")}; tấm cắt lùi {-ubOut:0.###}."
                + (reliefNote.Length > 0 ? "\n" + reliefNote + " (rộng × sâu từ mép tấm)." : "");
            return r;
        }

        /// <summary>Edge flanges on several edges, one solid. Edges that share a corner go to SmCornerEngine.MiterFlange; otherwise one EdgeFlange per edge, applied in turn.</summary>
        public static SmBuildResult EdgeFlanges(Brep part, IList<Point3d> edgeHints,
            double length, double angleDeg, double insideRadius, SmFlangePosition position,
            bool flip, double offsetStart, double offsetEnd, Point3d upToPoint,
            double gap, double tol)
            => EdgeFlanges(part, edgeHints, length, angleDeg, insideRadius, position, flip,
                offsetStart, offsetEnd, upToPoint, gap, SmAutoRelief.None, 0.5, tol);
        /// <summary>
        /// Single-edge calls fall back to EdgeFlange, both for one hint and for several hints that
        /// collapse to one edge.
        /// </summary>
        public static SmBuildResult EdgeFlanges(Brep part, IList<Point3d> edgeHints,
            double length, double angleDeg, double insideRadius, SmFlangePosition position,
            bool flip, double offsetStart, double offsetEnd, Point3d upToPoint,
            double gap, SmAutoRelief relief, double reliefRatio, double tol)
        {
            // Two frames share a corner when any end point of one lies within 10·tol of any end
            // point of the other.
            bool Shares(EdgeFrame x, EdgeFrame y) =>
                new[] { x.O, x.O + x.E * x.Length }.Any(p =>
                    new[] { y.O, y.O + y.E * y.Length }.Any(q => p.DistanceTo(q) < 10 * tol));

            if (edgeHints is null || edgeHints.Count == 0) return Fail(new SmBuildResult(), "Chưa chỉ cạnh (Edge).");
            if (edgeHints.Count == 1)
                return EdgeFlange(part, edgeHints[0], length, angleDeg, insideRadius, position,
                    flip, offsetStart, offsetEnd, upToPoint, relief, reliefRatio, tol);
            var r = new SmBuildResult();
            if (part is null || !part.IsValid || !part.IsSolid)
                return Fail(r, "Cần KHỐI tôn kín (từ SM Base Flange hoặc Brep đặc).");
            var edges = new List<EdgeFrame>();
            var hintsUsed = new List<Point3d>();
            foreach (Point3d h in edgeHints)
            {
                EdgeFrame f = TryEdgeFrame(part, h, flip, tol, out string err);
                if (f is null) return Fail(r, err);
                // Two hints on the same edge give frames with the same origin and direction, so
                // the second is dropped.
                bool dup = edges.Any(g => g.O.DistanceTo(f.O) < tol && (g.E - f.E).Length < 1e-9);
                if (!dup) { edges.Add(f); hintsUsed.Add(h); }
            }
            if (hintsUsed.Count == 1)
                return EdgeFlange(part, hintsUsed[0], length, angleDeg, insideRadius, position,
                    flip, offsetStart, offsetEnd, upToPoint, relief, reliefRatio, tol);
            bool anyShared = false;
            // Stops at the first pair found sharing a corner.
            for (int a = 0; a < edges.Count && !anyShared; a++)
                for (int b = a + 1; b < edges.Count && !anyShared; b++)
                    anyShared = Shares(edges[a], edges[b]);
            if (anyShared) // shared corner: miter flange
            {
                // The miter path runs flanges over full edges, so offsets and an up-to point are
                // refused, and it needs a positive gap.
                if (offsetStart > tol || offsetEnd > tol || upToPoint.IsValid)
                    return Fail(r, "Nhiều cạnh chung góc: Offset và Up to point không dùng được (cánh vát góc chạy hết cạnh).");
                if (!(gap > tol))
                    return Fail(r, "Nhiều cạnh chung góc cần Gap > 0 (khe ở góc vát, như SolidWorks).");
                SmBuildResult m = SmCornerEngine.MiterFlange(part, hintsUsed,
                    length, angleDeg, insideRadius, position, flip, gap, tol);
                // The corner engine's report title is renamed only on success.
                if (m.Ok)
                    m.Report = m.Report.Replace("Miter Flange", $"Edge Flange ({edges.Count} cạnh, góc vát)");
                return m;
            }
            // no shared corner: one flange per edge, unioned in turn
            Brep cumulative = part;
            CultureInfo ci = CultureInfo.CurrentCulture;
            var reports = new List<string>();
            // Each hint is resolved again on the solid built so far, so later edges are found on a
            // body that already carries the earlier flanges. The first failure stops with the
            // 1-based edge index.
            foreach (Point3d h in hintsUsed)
            {
                SmBuildResult t = EdgeFlange(cumulative, h, length, angleDeg, insideRadius,
                    position, flip, offsetStart, offsetEnd, upToPoint, relief, reliefRatio, tol);
                if (!t.Ok) return Fail(r, $"Cạnh {reports.Count + 1}: {t.Error}");
                cumulative = t.Solid;
                r.Bends.AddRange(t.Bends);
                // Warnings already present are not repeated.
                r.Warnings.AddRange(t.Warnings.Where(w => !r.Warnings.Contains(w)));
                reports.Add(t.Report);
            }
            r.Solid = cumulative;
            // The thickness in the report comes from the first edge's frame.
            r.Report = Summary(r, $"Edge Flange ({hintsUsed.Count} cạnh rời)", edges[0].T, ci);
            return r;
        }

        /// <param name="offsetStart">Setback along the hinted edge from its start.</param>
        /// <param name="offsetEnd">Setback along the hinted edge from its end.</param>
        /// <param name="length">Closed/Open: total hem length from the outer face of the fold; must be at least gap/2 + t.</param>
        public static SmBuildResult Hem(Brep part, Point3d edgeHint, SmHemType type,
            double length, double gap, double radius, double angleDeg, bool materialInside,
            bool flip, double offsetStart, double offsetEnd, double tol)
            => Hem(part, edgeHint, type, length, gap, radius, angleDeg, materialInside,
                flip, offsetStart, offsetEnd, SmAutoRelief.None, 0.5, tol);
        /// <summary>
        /// Builds a hem through the same pipeline as EdgeFlange. The type decides the bend angle,
        /// inside radius and straight leg; body, trim and union then follow.
        /// </summary>
        public static SmBuildResult Hem(Brep part, Point3d edgeHint, SmHemType type,
            double length, double gap, double radius, double angleDeg, bool materialInside,
            bool flip, double offsetStart, double offsetEnd,
            SmAutoRelief relief, double reliefRatio, double tol)
        {
            var r = new SmBuildResult();
            CultureInfo ci = CultureInfo.CurrentCulture;
            if (part is null || !part.IsValid || !part.IsSolid) return Fail(r, "Cần KHỐI tôn kín.");
            if (!edgeHint.IsValid) return Fail(r, "Chưa chỉ cạnh (Edge).");
            if (!(offsetStart >= 0) || !(offsetEnd >= 0)) return Fail(r, "Offset phải ≥ 0.");
            string reliefIssue = ReliefError(relief, reliefRatio);
            if (reliefIssue.Length > 0) return Fail(r, reliefIssue);

            EdgeFrame f = TryEdgeFrame(part, edgeHint, flip, tol, out string err);
            if (f is null) return Fail(r, err);
            double t = f.T;

            // cross-section: bend angle alpha, inside radius h, straight leg qa
            double alpha, h, qa, ub;
            switch (type)
            {
                case SmHemType.Closed:
                case SmHemType.Open:
                    // A closed hem keeps a small gap of at least 2% of t or 20·tol and warns about
                    // it. An open hem uses the given gap, which must exceed tol.
                    double g = type == SmHemType.Closed ? Math.Max(0.02 * t, 20 * tol) : gap;
                    if (type == SmHemType.Closed)
                        r.Warnings.Add($"Closed hem dựng với khe {g:0.####} (hai lớp chạm nhau không tạo được khối kín hợp lệ).");
                    else if (!(g > tol)) return Fail(r, "Open hem cần Gap > 0 (khe giữa hai lớp).");
                    alpha = Math.PI;
                    // The inside radius is half the gap, so after the 180° fold the layers are the
                    // gap apart. The leg is what remains of length after the arc's h + t; for
                    // example, t = 1, gap 0.4 and length 5 give h = 0.2 and qa = 3.8.
                    h = g / 2;
                    qa = length - (h + t);
                    if (!(qa >= 0)) return Fail(r, $"Length {length:0.###} nhỏ hơn phần cung ({h + t:0.###}) — Length là tổng chiều dài mép gấp từ mặt ngoài chỗ gập.");
                    break;
                case SmHemType.TearDrop:
                case SmHemType.Rolled:
                    if (!(angleDeg > 180 && angleDeg < 360))
                        return Fail(r, "Góc của Tear Drop / Rolled phải trong (180°; 360°).");
                    if (!(radius > tol)) return Fail(r, "Tear Drop / Rolled cần Radius > 0.");
                    alpha = angleDeg * Math.PI / 180;
                    h = radius;
                    // Rolled hems have no straight leg. Tear Drop uses length as its leg, with
                    // negative values treated as zero.
                    qa = type == SmHemType.Rolled ? 0 : Math.Max(length, 0);
                    // Largest angle before the outer surface of the curl returns to the top face
                    // (v = 0), where h - (h + t)·cos φ = 0 past 180°. For h = 1 and t = 1,
                    // acos(0.5) = 60°, so the limit is 300°.
                    double limit = 2 * Math.PI - Math.Acos(h / (h + t));
                    if (alpha > limit - 1e-9)
                        return Fail(r, $"Góc {angleDeg:0.##}° làm mép cuộn chạm lại tấm — tối đa {limit * 180 / Math.PI:0.##}° với r = {h:0.###}, t = {t:0.###}.");
                    break;
                default:
                    return Fail(r, "Type phải là 0 Closed, 1 Open, 2 Tear Drop, 3 Rolled.");
            }

            double rout = h + t;
            ub = materialInside ? -rout : 0;  // material inside sets the fold back by r + t; bend outside starts at the edge
            var d = new Vector2d(Math.Cos(alpha), Math.Sin(alpha));
            // The leg end is checked on both sides, at the inner and outer radius. An end at or
            // below the top face on the sheet side of ub means the leg would run into the sheet.
            if (qa > tol)
                foreach (double u in new[] { h, rout })
                {
                    // Arc end at alpha plus qa along the leg direction, in the same (U, V)
                    // coordinates that BuildFlangeSolid uses.
                    Point2d p = new Point2d(ub + u * Math.Sin(alpha), h - u * Math.Cos(alpha)) + d * qa;
                    if (p.Y < tol && p.X < ub + tol)
                        return Fail(r, "Đoạn thẳng của mép gấp đâm xuống tấm — giảm Length hoặc góc.");
                }

            double offA = offsetStart, offB = f.Length - offsetEnd;
            if (!(offB - offA > tol)) return Fail(r, "Offset hai đầu lớn hơn chiều dài cạnh.");
            if (f.SkinWidth < -ub + tol)
                return Fail(r, "Tấm không đủ rộng cho mép gấp Material Inside.");
            Brep body = BuildFlangeSolid(f, alpha, h, qa, ub, offA, offB, tol, out err);
            bool cut = (offsetStart > tol || offsetEnd > tol) && ub < -tol;
            string reliefNote = "";
            Brep sheet = body is null ? null
                : cut && relief != SmAutoRelief.None
                    ? TrimWithRelief(part.DuplicateBrep(), f, ub, offA, offB, relief, reliefRatio, tol,
                        out err, out reliefNote)
                    : TrimUnder(part.DuplicateBrep(), f, ub, offA, offB, tol, out err);
            Brep solid = sheet is null ? null : UnionAll(new[] { sheet, body }, tol, out err);
            if (solid is null) return Fail(r, err);
            r.Solid = solid;
            // The bend axis runs along the centre (ub, h) over the flange span.
            Point3d axisA = f.W(ub, h, offA);
            r.Bends.Add(new SmBuiltBend
            {
                AngleDeg = alpha * 180 / Math.PI,
                InsideRadius = h,
                Axis = new Line(axisA, axisA + f.E * (offB - offA)),
                Note = $"{type}{(materialInside ? " · Material Inside" : " · Bend Outside")}"
            });
            r.Report = Summary(r, $"Hem {type}", t, ci)
                + $"\nCung {alpha * 180 / Math.PI:0.##}°, bán kính trong {h:0.####}, đoạn thẳng {qa:0.###}."
                + (reliefNote.Length > 0 ? "\n" + reliefNote + " (rộng × sâu từ mép tấm)." : "");
            return r;
        }

        /// <summary>Box over (u0..u1 along U, v0..v1 along V, e0..e1 along E) as a Brep in the frame's own coordinates.</summary>
        internal static Brep CutterBox(Point3d o, Vector3d u, Vector3d v, Vector3d e,
            double u0, double u1, double v0, double v1, double e0, double e1)
        {
            // The plane's normal is U × V, which may point along E or against it.
            var pl = new Plane(o, u, v);
            // When the normal points against E, the interval is mirrored so the box still covers
            // e0..e1 along E; e0 = 2 and e1 = 5 become -5..-2 along the normal.
            var span = pl.ZAxis * e > 0 // E runs along or against the plane normal
                ? new Interval(e0, e1)
                : new Interval(-e1, -e0);
            return new Box(pl, new Interval(u0, u1), new Interval(v0, v1), span).ToBrep();
        }

        #endregion

        #region shared helpers

        /// <summary>Outward unit normal of a face near `near` — the face normal is flipped when a point just beyond it lies inside the solid.</summary>
        internal static Vector3d Outward(Brep brep, BrepFace face, Point3d near)
        {
            // Uses the face's parameter-domain midpoint when it lies inside the trimmed face,
            // otherwise the point nearest to near.
            double u = face.Domain(0).Mid, v = face.Domain(1).Mid;
            if (face.IsPointOnFace(u, v) != PointFaceRelation.Interior)
                face.ClosestPoint(near, out u, out v);
            Vector3d n = face.NormalAt(u, v);
            n.Unitize();
            Point3d foot = face.PointAt(u, v);
            // The test step is 0.1% of the bounding-box diagonal and at least 0.001. If a point
            // that far along the normal is inside the solid, the normal pointed inward and is
            // reversed.
            double eps = 1e-3 * Math.Max(1.0, brep.GetBoundingBox(true).Diagonal.Length);
            if (brep.IsPointInside(foot + n * eps, 1e-9, false)) n = -n;
            return n;
        }

        /// <summary>
        /// Report header with the thickness and bend count, the absolute volume when it can be
        /// computed, one labelled line per bend, then warnings prefixed with "!". Warnings added
        /// after this call are not in the text.
        /// </summary>
        internal static string Summary(SmBuildResult r, string what, double t, CultureInfo ci)
        {
            var sb = new StringBuilder();
            sb.Append($"{what}: bề dày {t:0.###}, {r.Bends.Count} chỗ gập");
            double vol = r.Solid is not null
                ? VolumeMassProperties.Compute(r.Solid, true, false, false, false)?.Volume ?? double.NaN
                : double.NaN;
            if (double.IsFinite(vol)) sb.Append($", thể tích {Math.Abs(vol):0.###}");
            for (int i = 0; i < r.Bends.Count; i++)
                sb.Append('\n').Append("  ").Append(r.Bends[i].Label(ci, i));
            foreach (string w in r.Warnings) sb.Append("\n! ").Append(w);
            return sb.ToString();
        }

        /// <summary>
        /// Clears Solid, stores the message as Error and, with a fixed prefix, as the report. It
        /// returns the same result so callers can return it directly.
        /// </summary>
        internal static SmBuildResult Fail(SmBuildResult r, string message)
        {
            r.Solid = null;
            r.Error = message;
            r.Report = "KHÔNG DỰNG ĐƯỢC: " + message;
            return r;
        }

        #endregion
    }
}
