using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObnoRix.Utils.MetalDesign;
using RalveLio.ClassUseful;
using Rhino;
using Rhino.Geometry;
using ToolCore.SheetMetal;

namespace ObnoRix.Utils
{
    /// <summary>
    /// Sheet Metal Unfold engine: a closed sheet solid made of planar faces, with sharp bends or
    /// radius bends (a pair of coaxial cylindrical faces, radii r and r + t), is unfolded on one
    /// skin (the side of the fixed face). Each skin face is turned flat into its parent's plane —
    /// about the shared edge of a sharp bend, about the axis of a radius bend — and moved off the
    /// parent's edge by the flat length the bend rule gives: BA from tangent line to tangent line
    /// (the inside of a sharp bend, and both skins of a radius bend), BA − 2·t·tan(θ/2) on the
    /// outside of a sharp bend. The faces, grown or trimmed by half that length at their bend
    /// edges, are joined into the blank outline. A pressed form standing in a hole of a skin face
    /// leaves the blank; the hole is drawn as its outline (Forms), not cut.
    /// </summary>
    public static class SheetMetalUnfoldEngine
    {
        private const double ParallelCos = 0.99996; // 0.5°

        private sealed class SkinFace
        {
            public int Index;
            public int Face;                   // the brep face
            public Plane Plane;
            public Vector3d N;                 // outward normal
            public List<Point3d> Outer = new();
            public List<BrepLoop> Holes = new();
            public List<BrepLoop> Forms = new();   // holes a pressed form stands in: not cut, drawn
            public Point3d Centroid;
            public double Area;
            public int Partner = -1;
            public Transform ToFlat = Transform.Identity;
            public bool Placed;
        }

        private sealed class Joint
        {
            public int Parent, Child;
            public Point3d A, B;               // the parent's bend edge in model space
            public Point3d CA, CB;             // the child's bend edge (the same edge for a sharp bend)
            public double GapModel;            // flat length inserted at the edge (model units)
            public SheetBend Bend;
        }

        /// <summary>One cylindrical face of a radius bend: its axis, radius and the bend's inside radius (model units).</summary>
        private sealed class BendFace
        {
            public Point3d Origin;
            public Vector3d Axis;              // unit
            public double Radius, InsideRadius;
        }

        public static SheetUnfoldOutcome Run(SheetUnfoldRequest request)
        {
            var o = new SheetUnfoldOutcome();
            var ci = CultureInfo.InvariantCulture;
            double tol = Math.Max(request.ModelTolerance, 1e-9);
            double toMm = request.UnitToMm > 0 ? request.UnitToMm : 1.0;
            Brep part = request.Part;
            if (part == null || !part.IsSolid)
                return Fail(o, "Chi tiết phải là KHỐI KÍN có bề dày (không phải mặt đơn).");

            // Planar faces with their outline polygons; the others (bend radii, walls of round
            // holes and corners, pressed forms, curved sheet) are sorted once the thickness is known.
            var faces = new List<SkinFace>();
            var cylinders = new List<Cylinder>();
            var curved = new List<BrepFace>();
            foreach (BrepFace face in part.Faces)
            {
                if (!face.TryGetPlane(out Plane plane, tol))
                {
                    curved.Add(face);
                    continue;
                }
                var f = new SkinFace { Index = faces.Count, Face = face.FaceIndex, Plane = plane };
                foreach (BrepLoop loop in face.Loops)
                {
                    Curve c = loop.To3dCurve();
                    if (c == null) continue;
                    if (loop.LoopType == BrepLoopType.Outer) f.Outer = Polygon(c, tol);
                    else f.Holes.Add(loop);
                }
                if (f.Outer.Count < 3) continue;
                f.Area = Math.Abs(Area2D(f.Outer.Select(p => ToUv(plane, p)).ToList()));
                f.Centroid = new Point3d(f.Outer.Average(p => p.X), f.Outer.Average(p => p.Y), f.Outer.Average(p => p.Z));
                faces.Add(f);
            }

            // Thickness: the nearest pair of opposite parallel faces whose outlines overlap.
            var pairs = new List<(int a, int b, double d)>();
            for (int i = 0; i < faces.Count; i++)
                for (int j = i + 1; j < faces.Count; j++)
                {
                    var fi = faces[i]; var fj = faces[j];
                    if (Math.Abs(fi.Plane.ZAxis * fj.Plane.ZAxis) < ParallelCos) continue;
                    double d = Math.Abs((fj.Centroid - fi.Centroid) * fi.Plane.ZAxis);
                    if (d > tol && Overlap(fi, fj) > 0.25 * Math.Min(BoxArea(fi, fi), BoxArea(fj, fi))) pairs.Add((i, j, d));
                }
            if (pairs.Count == 0) return Fail(o, "Không đo được bề dày: không có hai mặt phẳng song song đối diện — khối không phải tôn tấm.");
            double measured = pairs.Min(p => p.d);
            o.MeasuredThicknessMm = measured * toMm;
            double t = measured;
            if (request.Thickness > 0)
            {
                if (Math.Abs(request.Thickness - measured) > Math.Max(tol, 1e-3 * measured))
                    return Fail(o, string.Format(ci, "Thickness khai {0:0.###} nhưng khối dày {1:0.###} ({2}).", request.Thickness, measured, request.UnitName));
                t = request.Thickness;
            }
            o.ThicknessMm = t * toMm;
            double tTol = Math.Max(10 * tol, 1e-3 * t);
            foreach (var (a, b, d) in pairs.Where(p => Math.Abs(p.d - t) <= tTol))
            {
                faces[a].Partner = b; faces[b].Partner = a;
                // Material lies between the two faces, so each outward normal points away from the other.
                faces[a].N = Sign(faces[a].Plane.ZAxis, faces[a].Centroid - faces[b].Centroid);
                faces[b].N = Sign(faces[b].Plane.ZAxis, faces[b].Centroid - faces[a].Centroid);
            }
            var skin = faces.Where(f => f.Partner >= 0).ToList();

            // Pressed forms: the faces standing inside a hole of a skin face. They are a form when
            // they hold a formed face (Forms on) or a face named in Exclude: they leave the blank,
            // and the hole, not cut, goes to Forms.
            var excluded = new HashSet<int>();
            var formPicks = new HashSet<Point3d>();
            var picks = request.ExcludeFaces.Select(p => (p, face: part.ClosestPoint(p, out _, out ComponentIndex pick, out _, out _, 0, out _) ? pick.Index : -1)).ToList();
            foreach (var f in skin)
                foreach (var hole in f.Holes.ToList())
                {
                    var set = InHole(part, f, hole, 2 * t);
                    var named = picks.Where(x => set.Contains(x.face)).ToList();
                    if (named.Count == 0 && !(request.ExcludeForms && set.Any(i => Formed(part, part.Faces[i], f, t, tol, tTol)))) continue;
                    formPicks.UnionWith(named.Select(x => x.p));
                    excluded.UnionWith(set);
                    f.Holes.Remove(hole);
                    f.Forms.Add(hole);
                }
            skin.RemoveAll(f => excluded.Contains(f.Face));
            var rest = curved.Where(x => !excluded.Contains(x.FaceIndex)).ToList();
            foreach (var face in rest)
                if (face.TryGetCylinder(out Cylinder cylinder, tol)) cylinders.Add(cylinder);
            if (rest.Count > cylinders.Count)
                return Fail(o, $"Có {rest.Count - cylinders.Count} mặt không phẳng, không trụ (dập, mặt cong) — engine này trải tôn gập từ các mặt phẳng và gập có bán kính. Mặt cong dùng Flatten Surface.");

            // Radius bends: coaxial cylinders t apart in radius. A lone cylinder across the sheet
            // (axis along a skin normal) is the wall of a round hole or corner; any other is a
            // rolled sheet, but for the outside round of an R 0 bend (below).
            var bendFaces = new List<BendFace>();
            var paired = new bool[cylinders.Count];
            for (int i = 0; i < cylinders.Count; i++)
                for (int j = i + 1; j < cylinders.Count; j++)
                {
                    Cylinder c0 = cylinders[i], c1 = cylinders[j];
                    var axis = c0.Axis; axis.Unitize();
                    if (Math.Abs(axis * c1.Axis) < ParallelCos * c1.Axis.Length || LineDistance(c0.Center, axis, c1.Center) > tTol) continue;
                    if (Math.Abs(Math.Abs(c0.Radius - c1.Radius) - t) > tTol) continue;
                    paired[i] = paired[j] = true;
                    double inner = Math.Min(c0.Radius, c1.Radius);
                    bendFaces.Add(new BendFace { Origin = c0.Center, Axis = axis, Radius = c0.Radius, InsideRadius = inner });
                    bendFaces.Add(new BendFace { Origin = c0.Center, Axis = axis, Radius = c1.Radius, InsideRadius = inner });
                }
            // A bend of inside radius 0 (SM Base Flange / SM Sheet Metal with R 0): a sharp inside
            // corner and a lone outside round of radius t, whose axis runs along that corner.
            for (int i = 0; i < cylinders.Count; i++)
            {
                if (paired[i] || Math.Abs(cylinders[i].Radius - t) > tTol) continue;
                var axis = cylinders[i].Axis; axis.Unitize();
                var corner = new BendFace { Origin = cylinders[i].Center, Axis = axis };
                if (!skin.Any(f => EdgeOn(f, corner, tol, out _, out _))) continue;
                paired[i] = true;
                corner.Radius = cylinders[i].Radius;
                bendFaces.Add(corner);
            }
            int rolled = cylinders.Where((c, i) => !paired[i] && !skin.Any(f => Math.Abs(f.N * c.Axis) >= ParallelCos * c.Axis.Length)).Count();
            if (rolled > 0)
                return Fail(o, $"Có {rolled} mặt trụ không thành cặp gập (bán kính trong r và ngoài r + t) — tôn cuốn dùng Flatten Surface.");
            foreach (var p in request.ExcludeFaces)
            {
                var near = formPicks.Contains(p) ? null : skin.OrderBy(f => Distance(f, p)).FirstOrDefault();
                if (near != null) skin.Remove(near);
            }
            if (skin.Count == 0) return Fail(o, "Không có mặt tôn nào để trải.");

            SkinFace root = request.FixedPoint.IsValid
                ? skin.OrderBy(f => Distance(f, request.FixedPoint)).First()
                : skin.OrderByDescending(f => f.Area).First();

            // Breadth-first over the skin faces that share an edge with a placed face, or meet it
            // through the same cylinder of a radius bend: they are the faces of the fixed face's side.
            var joints = new List<Joint>();
            root.Placed = true;
            var queue = new Queue<SkinFace>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var parent = queue.Dequeue();
                foreach (var child in skin)
                {
                    if (child.Placed || child == parent) continue;
                    Point3d a, b, ca = Point3d.Unset, cb = Point3d.Unset;
                    BendFace through = null;
                    if (!SharedEdge(parent, child, tol, out a, out b))
                    {
                        through = bendFaces.FirstOrDefault(bf => EdgeOn(parent, bf, tol, out a, out b) && EdgeOn(child, bf, tol, out ca, out cb)
                                                                 && AxialOverlap(bf, a, b, ca, cb) > tol);
                        if (through == null) continue;
                    }
                    else { ca = a; cb = b; }
                    if (child.Index == parent.Partner)
                        return Fail(o, "Hai mặt của cùng một lớp tôn nối nhau qua cạnh — khối không phải tôn tấm.");
                    var joint = new Joint { Parent = parent.Index, Child = child.Index, A = a, B = b, CA = ca, CB = cb };
                    double angle = Vector3d.VectorAngle(parent.N, child.N);
                    if (angle > RhinoMath.ToRadians(0.5))
                    {
                        // Sharp: the child rises on the outward side of the parent, so this skin is
                        // the inside of the bend. Radius: the skin runs over the smaller cylinder.
                        bool inside = through != null ? through.Radius <= through.InsideRadius + tTol : (child.Centroid - a) * parent.N > 0;
                        double rMm = through != null ? through.InsideRadius * toMm : 0.0;
                        var bend = Rule(request, t * toMm, rMm, angle, inside, joints.Count(j => j.Bend != null), o, out double gapMm);
                        if (bend == null) return o;
                        joint.Bend = bend;
                        // Over a bend's cylinder the skin ends on its tangent lines, an R 0 bend's outside round too.
                        joint.GapModel = (through != null ? bend.AllowanceMm : gapMm) / toMm;
                    }
                    // Turn the child into the parent's plane — about the shared edge, or about the
                    // bend axis, which brings its tangent line onto the parent's — then move it off
                    // the edge, in that plane, away from the parent.
                    var rotate = Transform.Rotation(child.N, parent.N, through != null ? through.Origin : a);
                    var away = AwayFrom(parent, a, b);
                    child.ToFlat = parent.ToFlat * Transform.Translation(away * joint.GapModel) * rotate;
                    child.Placed = true;
                    joints.Add(joint);
                    queue.Enqueue(child);
                }
            }
            var placed = skin.Where(f => f.Placed).ToList();
            if (placed.Any(f => f.Partner >= 0 && faces[f.Partner].Placed))
                return Fail(o, "Hai mặt của cùng một lớp tôn nối nhau qua cạnh — khối không phải tôn tấm.");
            int stray = skin.Count(f => !f.Placed && !faces[f.Partner].Placed);
            if (stray > 0)
                o.Messages.Add((SheetMessageLevel.Warning, $"{stray} mặt tôn không nối được với mặt cố định qua cạnh gập — bỏ qua."));
            o.SkinFaceCount = placed.Count;
            // The child's bend edge runs the parent's way: CA at the end of A.
            foreach (var j in joints.Where(j => (j.CB - j.CA) * (j.B - j.A) < 0)) (j.CA, j.CB) = (j.CB, j.CA);

            // 2D frame of the blank: the fixed face seen from its outward side.
            var xAxis = root.Plane.XAxis;
            var frame = new Plane(root.Centroid, xAxis, Vector3d.CrossProduct(root.N, xAxis));

            // Face outlines in 2D, grown (or trimmed) by half the gap at each bend edge so that
            // neighbours meet on the bend centre line.
            var polygons = new List<List<Point2d>>();
            var holes = new List<Curve>();
            var forms = new List<Curve>();
            foreach (var f in placed)
            {
                var poly = f.Outer.Select(p => Flat(frame, f.ToFlat, p)).ToList();
                if (Area2D(poly) < 0) poly.Reverse();
                foreach (var j in joints.Where(j => j.Parent == f.Index || j.Child == f.Index))
                {
                    // Each face grows outward by half the gap, so both meet on the bend centre line.
                    // Simplify bends: each end of the bend zone runs straight from the parent's
                    // corner to the child's, through their midpoint on the centre line.
                    bool isParent = j.Parent == f.Index;
                    Point2d? endA = null, endB = null;
                    if (request.SimplifyBends)
                    {
                        Point2d pa = Flat(frame, faces[j.Parent].ToFlat, j.A), pb = Flat(frame, faces[j.Parent].ToFlat, j.B);
                        endA = pa + (Flat(frame, faces[j.Child].ToFlat, j.CA) - pa) * 0.5;
                        endB = pb + (Flat(frame, faces[j.Child].ToFlat, j.CB) - pb) * 0.5;
                    }
                    ShiftEdge(poly, Flat(frame, f.ToFlat, isParent ? j.A : j.CA), Flat(frame, f.ToFlat, isParent ? j.B : j.CB), 0.5 * j.GapModel, tol,
                        endA, endB, request.CornerTreatment);
                }
                polygons.Add(poly);
                foreach (var h in f.Holes)
                {
                    var c = h.To3dCurve();
                    c.Transform(f.ToFlat);
                    holes.Add(c);
                }
                foreach (var h in f.Forms)
                {
                    var c = h.To3dCurve();
                    c.Transform(f.ToFlat);
                    forms.Add(c);
                }
            }
            var loops = Merge(polygons, tol);
            var outers = loops.Where(l => Area2D(l) > 0).ToList();
            if (outers.Count != 1)
                return Fail(o, $"Phôi trải ra {outers.Count} vòng biên ngoài — các mặt không nối liền nhau.");

            // Placement on the target plane.
            var flat2d = loops.SelectMany(l => l).ToList();
            double rot = 0;
            var placement = request.Placement;
            Vector3d grainFlat = Vector3d.Unset;
            if (request.Grain.IsValid && !request.Grain.IsZero)
            {
                var g = new Vector3d(request.Grain * frame.XAxis, request.Grain * frame.YAxis, 0);
                if (g.Length > 1e-12) grainFlat = g;
            }
            if (placement == SheetPlacement.MinimumBox)
            {
                var box = MinimumAreaRectangle2D.Solve(flat2d.Select(p => new MinimumAreaRectangle2D.Point(p.X, p.Y)).ToList());
                rot = -Math.Atan2(box.Axis.Y, box.Axis.X);
            }
            else if (placement == SheetPlacement.Grain)
            {
                if (grainFlat.IsValid) rot = -Math.Atan2(grainFlat.Y, grainFlat.X);
                else o.Messages.Add((SheetMessageLevel.Warning, "Align = Grain nhưng chưa có Grain — đặt phôi ở góc."));
            }
            Func<Point2d, Point2d> turn = p => new Point2d(p.X * Math.Cos(rot) - p.Y * Math.Sin(rot), p.X * Math.Sin(rot) + p.Y * Math.Cos(rot));
            double minX = flat2d.Min(p => turn(p).X), minY = flat2d.Min(p => turn(p).Y);
            bool inPlace = placement == SheetPlacement.InPlace;
            Plane target = inPlace ? frame : request.Target;
            Func<Point2d, Point3d> place = p =>
            {
                if (inPlace) return frame.PointAt(p.X, p.Y);
                var q = turn(p);
                return target.PointAt(q.X - minX, q.Y - minY);
            };
            // Whole model-to-blank transform of a face: its unfold, then the frame, turn and placement.
            var frameToTarget = inPlace ? Transform.Identity
                : Transform.Translation(target.XAxis * -minX + target.YAxis * -minY)
                  * Transform.Rotation(rot, target.ZAxis, target.Origin)
                  * Transform.PlaneToPlane(frame, target);
            if (grainFlat.IsValid)
            {
                var g = grainFlat;
                g.Transform(Transform.Rotation(rot, Vector3d.ZAxis, Point3d.Origin));
                o.GrainFlat = target.XAxis * g.X + target.YAxis * g.Y;
            }
            o.FlatPlane = target;

            var curves = new List<Curve>();
            foreach (var l in loops)
            {
                var pts = l.Select(place).ToList();
                pts.Add(pts[0]);
                curves.Add(new PolylineCurve(pts));
            }
            foreach (var h in holes) { h.Transform(frameToTarget); curves.Add(h); }

            // Cut curves: closed curves on the sheet become extra holes in the blank.
            foreach (var c in request.CutCurves)
            {
                var mapped = Map(c, placed, frameToTarget, t, tol);
                if (mapped != null && mapped.IsClosed) { curves.Add(mapped); o.CutsApplied++; }
                else o.Messages.Add((SheetMessageLevel.Warning, "Một Cut curve không kín hoặc không nằm trên tấm — bỏ qua."));
            }

            var breps = Brep.CreatePlanarBreps(curves, tol);
            if (breps == null || breps.Length == 0) return Fail(o, "Không dựng được mặt phôi phẳng từ biên đã trải.");
            o.Flat = breps[0];
            o.Outline = curves;
            // Area of the finished blank: outline less every hole and cut, arcs measured as arcs.
            o.FlatAreaMm2 = (AreaMassProperties.Compute(o.Flat)?.Area ?? 0) * toMm * toMm;

            // Bend lines on the blank: the edge moved half the gap off the parent face.
            foreach (var j in joints.Where(j => j.Bend != null))
            {
                var parent = faces[j.Parent];
                var away = AwayFrom(parent, j.A, j.B);
                var mid = parent.ToFlat * Transform.Translation(away * (0.5 * j.GapModel));
                Point3d a = place(Flat(frame, mid, j.A)), b = place(Flat(frame, mid, j.B));
                j.Bend.Line = new LineCurve(a, b);
                var half = place(Flat(frame, parent.ToFlat * Transform.Translation(away * j.GapModel), j.A)) - place(Flat(frame, parent.ToFlat, j.A));
                half *= 0.5;
                j.Bend.Region = new PolylineCurve(new[] { a - half, b - half, b + half, a + half, a - half });
                // Missing relief: an end of the bend zone lies inside the parent or the child face.
                var child = faces[j.Child];
                j.Bend.MissingReliefAtStart = Unrelieved(parent, j.A, j.B, 0.5 * t) || Unrelieved(child, j.CA, j.CB, 0.5 * t);
                j.Bend.MissingReliefAtEnd = Unrelieved(parent, j.B, j.A, 0.5 * t) || Unrelieved(child, j.CB, j.CA, 0.5 * t);
                o.Bends.Add(j.Bend);
            }

            foreach (var c in request.MapCurves)
                o.MappedCurves.Add(Map(c, placed, frameToTarget, t, tol) is { } m ? new List<Curve> { m } : new List<Curve>());
            foreach (var c in forms) { c.Transform(frameToTarget); o.Forms.Add(c); }

            double w = loops.SelectMany(l => l).Max(p => turn(p).X) - minX;
            double h2 = loops.SelectMany(l => l).Max(p => turn(p).Y) - minY;
            var report = new List<string>
            {
                string.Format(ci, "Bề dày: {0:0.###} mm (đo {1:0.###} mm)", o.ThicknessMm, o.MeasuredThicknessMm),
                "Luật: " + request.Rule,
                string.Format(ci, "Phôi: {0:0.###} × {1:0.###} {2} · diện tích {3:0.##} mm²", w, h2, request.UnitName, o.FlatAreaMm2),
                $"Mặt tôn: {o.SkinFaceCount} · gập: {o.Bends.Count}",
            };
            report.AddRange(o.Bends.Select(b => b.Label(ci)));
            o.Report = string.Join("\n", report);
            return o;
        }

        /// <summary>BA/BD of one bend by the request's rule; null (with the error in the outcome) when the rule cannot give it.</summary>
        private static SheetBend Rule(SheetUnfoldRequest r, double tMm, double rMm, double angle, bool inside, int index, SheetUnfoldOutcome o, out double gapMm)
        {
            gapMm = 0;
            double angleDeg = RhinoMath.ToDegrees(angle), opening = 180.0 - angleDeg;
            var bend = new SheetBend { Index = index, Sharp = rMm == 0, AngleDeg = angleDeg, InsideRadiusMm = rMm, Up = inside, Provenance = SmProvenance.StandardFormula };
            BendDeduction d;
            double toMm = r.UnitToMm > 0 ? r.UnitToMm : 1.0;
            switch (r.Rule)
            {
                case SheetBendRule.Din6935:
                    d = BendMath.Din6935(tMm, rMm, opening);
                    break;
                case SheetBendRule.Kegaki:
                    if (!UsefulFunctions.TryKegakiDist(r.Material, tMm, out double x, out string supported, out string ruleId))
                    {
                        Fail(o, $"Bảng kegaki không có vật liệu {UsefulFunctions.KegakiMaterialName(r.Material)} dày {tMm.ToString("0.##", CultureInfo.InvariantCulture)} mm"
                            + (supported.Length > 0 ? " (có: " + supported + ")." : "."));
                        return null;
                    }
                    d = BendMath.FromDeduction(tMm, rMm, opening, x, UnfoldMethod.Table);
                    bend.KegakiMm = x; bend.RuleId = ruleId; bend.Provenance = SmProvenance.BuiltInTable;
                    break;
                case SheetBendRule.Profile:
                    if (r.Profile == null) { Fail(o, "Rule hồ sơ xưởng nhưng chưa có hồ sơ."); return null; }
                    var res = SmProfiles.ResolveBend(r.Profile, r.ProfileMaterial, tMm, rMm, angleDeg);
                    d = res.Deduction;
                    bend.RuleId = res.RuleId; bend.Provenance = res.Provenance;
                    if (!d.Known) { Fail(o, $"Hồ sơ xưởng không có luật cho B{index + 1}: {res.Explain}"); return null; }
                    break;
                case SheetBendRule.Allowance:
                case SheetBendRule.Deduction:
                    if (!double.IsFinite(r.BendValue)) { Fail(o, "Rule Bend Allowance/Deduction cần Bend value."); return null; }
                    d = r.Rule == SheetBendRule.Allowance
                        ? BendMath.FromAllowance(tMm, rMm, opening, r.BendValue * toMm, UnfoldMethod.Formula)
                        : BendMath.FromDeduction(tMm, rMm, opening, r.BendValue * toMm, UnfoldMethod.Formula);
                    bend.Provenance = SmProvenance.Manual;
                    break;
                default:
                    d = BendMath.FromKFactor(tMm, rMm, opening, r.KFactor);
                    bend.Provenance = SmProvenance.Manual;
                    break;
            }
            if (!d.Known) { Fail(o, $"B{index + 1} ({angleDeg.ToString("0.#", CultureInfo.InvariantCulture)}°): {d.Reason}"); return null; }
            bend.AllowanceMm = d.BendAllowanceMm;
            bend.DeductionMm = d.DeductionMm;
            bend.KFactor = d.NeutralFactorK;
            // The skins of a radius bend end on its tangent lines, as does the inside skin of a
            // sharp bend (the inside corner); a sharp bend's outside skin reaches the outside
            // corner, t·tan(θ/2) past each tangent line.
            double setback = rMm > 0 || inside ? 0 : tMm * Math.Tan(angle / 2);
            gapMm = d.BendAllowanceMm - 2 * setback;
            bend.RuleNote = r.Rule.ToString();
            return bend;
        }

        private static SheetUnfoldOutcome Fail(SheetUnfoldOutcome o, string text)
        {
            o.Messages.Add((SheetMessageLevel.Error, text));
            o.Flat = null;
            return o;
        }

        /// <summary>Unit vector in the face's plane, perpendicular to edge a–b, pointing away from the face.</summary>
        private static Vector3d AwayFrom(SkinFace f, Point3d a, Point3d b)
        {
            var e = b - a; e.Unitize();
            var d = Vector3d.CrossProduct(f.N, e);
            d.Unitize();
            return (f.Centroid - a) * d > 0 ? -d : d;
        }

        private static Vector3d Sign(Vector3d n, Vector3d towards)
        {
            n.Unitize();
            return n * towards < 0 ? -n : n;
        }

        private static Point2d Flat(Plane frame, Transform xf, Point3d p)
        {
            p.Transform(xf);
            var v = p - frame.Origin;
            return new Point2d(v * frame.XAxis, v * frame.YAxis);
        }

        private static Point2d ToUv(Plane plane, Point3d p)
        {
            var v = p - plane.Origin;
            return new Point2d(v * plane.XAxis, v * plane.YAxis);
        }

        private static List<Point3d> Polygon(Curve c, double tol)
        {
            var pts = new List<Point3d>();
            if (c.TryGetPolyline(out Polyline pl)) pts.AddRange(pl);
            else
            {
                const int n = 64;
                for (int i = 0; i <= n; i++) pts.Add(c.PointAt(c.Domain.ParameterAt(i / (double)n)));
            }
            if (pts.Count > 1 && pts[0].DistanceTo(pts[^1]) <= tol) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        private static double Area2D(List<Point2d> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += p[i].X * q.Y - q.X * p[i].Y; }
            return 0.5 * a;
        }

        /// <summary>Area of the outline's bounding box in the frame of <paramref name="frame"/>.</summary>
        private static double BoxArea(SkinFace f, SkinFace frame)
        {
            var uv = f.Outer.Select(p => ToUv(frame.Plane, p)).ToList();
            return (uv.Max(p => p.X) - uv.Min(p => p.X)) * (uv.Max(p => p.Y) - uv.Min(p => p.Y));
        }

        /// <summary>Overlap of the two outlines' bounding boxes, both taken in the first face's plane.</summary>
        private static double Overlap(SkinFace a, SkinFace b)
        {
            var ua = a.Outer.Select(p => ToUv(a.Plane, p)).ToList();
            var ub = b.Outer.Select(p => ToUv(a.Plane, p)).ToList();
            double w = Math.Min(ua.Max(p => p.X), ub.Max(p => p.X)) - Math.Max(ua.Min(p => p.X), ub.Min(p => p.X));
            double h = Math.Min(ua.Max(p => p.Y), ub.Max(p => p.Y)) - Math.Max(ua.Min(p => p.Y), ub.Min(p => p.Y));
            return w > 0 && h > 0 ? w * h : 0;
        }

        /// <summary>Distance from a point to the face: to its plane when it projects inside the outline, else to the outline.</summary>
        private static double Distance(SkinFace f, Point3d p)
        {
            var uv = ToUv(f.Plane, p);
            var poly = f.Outer.Select(q => ToUv(f.Plane, q)).ToList();
            double plane = Math.Abs((p - f.Plane.Origin) * f.Plane.ZAxis);
            if (Inside(poly, uv)) return plane;
            double best = double.MaxValue;
            for (int i = 0; i < f.Outer.Count; i++)
                best = Math.Min(best, new Line(f.Outer[i], f.Outer[(i + 1) % f.Outer.Count]).DistanceTo(p, true));
            return best;
        }

        private static bool Inside(List<Point2d> poly, Point2d p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y)
                    && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                    inside = !inside;
            return inside;
        }

        /// <summary>
        /// The faces standing inside a hole of a skin face: reached across the hole's edges, then on
        /// across edges, while their outline stays over the hole (inside it, or within
        /// <paramref name="reach"/> of its edge: the walls on the sheet's other side).
        /// </summary>
        private static HashSet<int> InHole(Brep part, SkinFace f, BrepLoop hole, double reach)
        {
            var rim = hole.To3dCurve();
            var set = new HashSet<int>();
            var seen = new HashSet<int> { f.Face };
            var queue = new Queue<int>(hole.Trims.SelectMany(tr => tr.Edge.AdjacentFaces()));
            while (queue.Count > 0)
            {
                var face = part.Faces[queue.Dequeue()];
                if (!seen.Add(face.FaceIndex)
                    || EdgePoints(part, face).Any(p => rim.Contains(p, f.Plane, reach) == PointContainment.Outside)) continue;
                set.Add(face.FaceIndex);
                foreach (int e in face.AdjacentEdges())
                    foreach (int k in part.Edges[e].AdjacentFaces()) queue.Enqueue(k);
            }
            return set;
        }

        /// <summary>A face of a pressed form: neither planar nor a bend cylinder (axis across the skin's normal), and standing out of the sheet.</summary>
        private static bool Formed(Brep part, BrepFace face, SkinFace f, double t, double tol, double tTol)
        {
            if (face.TryGetPlane(out _, tol) || (face.TryGetCylinder(out Cylinder c, tol) && Math.Abs(c.Axis * f.N) <= 0.01 * c.Axis.Length)) return false;
            return EdgePoints(part, face).Any(p => (p - f.Centroid) * f.N > tTol || (p - f.Centroid) * f.N < -t - tTol);
        }

        /// <summary>Points along the face's edges, nine on each.</summary>
        private static IEnumerable<Point3d> EdgePoints(Brep part, BrepFace face)
            => face.AdjacentEdges().Select(e => part.Edges[e]).SelectMany(e => Enumerable.Range(0, 9).Select(k => e.PointAt(e.Domain.ParameterAt(k / 8.0))));

        /// <summary>
        /// True when the face goes on past end p of its bend edge p–q, beside the bend zone: the
        /// zone ends inside the face, with no relief cut there. Probed d past the end, d/4 into the face.
        /// </summary>
        private static bool Unrelieved(SkinFace f, Point3d p, Point3d q, double d)
        {
            var e = p - q; e.Unitize();
            var probe = p + (e - AwayFrom(f, p, q) * 0.25) * d;
            return Inside(f.Outer.Select(x => ToUv(f.Plane, x)).ToList(), ToUv(f.Plane, probe));
        }

        /// <summary>The longest collinear overlap of two outline segments, one from each face.</summary>
        private static bool SharedEdge(SkinFace f, SkinFace g, double tol, out Point3d a, out Point3d b)
        {
            a = b = Point3d.Unset;
            double best = tol;
            for (int i = 0; i < f.Outer.Count; i++)
            {
                Point3d p0 = f.Outer[i], p1 = f.Outer[(i + 1) % f.Outer.Count];
                var e = p1 - p0;
                double len = e.Length;
                if (len <= tol) continue;
                e /= len;
                for (int j = 0; j < g.Outer.Count; j++)
                {
                    Point3d q0 = g.Outer[j], q1 = g.Outer[(j + 1) % g.Outer.Count];
                    if (LineDistance(p0, e, q0) > tol || LineDistance(p0, e, q1) > tol) continue;
                    double s0 = Math.Max(0, Math.Min((q0 - p0) * e, (q1 - p0) * e));
                    double s1 = Math.Min(len, Math.Max((q0 - p0) * e, (q1 - p0) * e));
                    if (s1 - s0 > best) { best = s1 - s0; a = p0 + e * s0; b = p0 + e * s1; }
                }
            }
            return a.IsValid;
        }

        /// <summary>The longest outline edge of the face lying on the bend cylinder, along its axis.</summary>
        private static bool EdgeOn(SkinFace f, BendFace bf, double tol, out Point3d a, out Point3d b)
        {
            a = b = Point3d.Unset;
            double best = tol;
            for (int i = 0; i < f.Outer.Count; i++)
            {
                Point3d p0 = f.Outer[i], p1 = f.Outer[(i + 1) % f.Outer.Count];
                if (Math.Abs(LineDistance(bf.Origin, bf.Axis, p0) - bf.Radius) > tol || Math.Abs(LineDistance(bf.Origin, bf.Axis, p1) - bf.Radius) > tol) continue;
                double len = p0.DistanceTo(p1);
                if (len > best && LineDistance(p0, bf.Axis, p1) <= tol) { best = len; a = p0; b = p1; }
            }
            return a.IsValid;
        }

        /// <summary>Common length of two edges measured along the bend axis.</summary>
        private static double AxialOverlap(BendFace bf, Point3d a, Point3d b, Point3d c, Point3d d)
        {
            double a0 = (a - bf.Origin) * bf.Axis, a1 = (b - bf.Origin) * bf.Axis, c0 = (c - bf.Origin) * bf.Axis, c1 = (d - bf.Origin) * bf.Axis;
            return Math.Min(Math.Max(a0, a1), Math.Max(c0, c1)) - Math.Max(Math.Min(a0, a1), Math.Min(c0, c1));
        }

        private static double LineDistance(Point3d origin, Vector3d unit, Point3d p)
        {
            var v = p - origin;
            return (v - unit * (v * unit)).Length;
        }

        /// <summary>
        /// Moves the polygon edge lying on a–b outward by <paramref name="shift"/>, keeping the
        /// neighbouring edges' lines, or ending at <paramref name="endA"/> / <paramref name="endB"/>
        /// where given. With <paramref name="square"/> each end is squared to the edge instead,
        /// out to the farther of the corner and the slanted end.
        /// </summary>
        private static void ShiftEdge(List<Point2d> poly, Point2d a, Point2d b, double shift, double tol, Point2d? endA, Point2d? endB, bool square)
        {
            if (Math.Abs(shift) <= 1e-12) return;
            var e = b - a;
            double len = e.Length;
            if (len <= tol) return;
            e /= len;
            for (int i = 0; i < poly.Count; i++)
            {
                int i1 = (i + 1) % poly.Count;
                Point2d p0 = poly[i], p1 = poly[i1];
                if (Math.Abs(Cross(e, p0 - a)) > tol || Math.Abs(Cross(e, p1 - a)) > tol) continue;
                double m0 = (p0 - a) * e, m1 = (p1 - a) * e;
                if (Math.Min(Math.Max(m0, m1), len) - Math.Max(Math.Min(m0, m1), 0) <= tol) continue;   // only touches a–b
                // Counter-clockwise outline: the outward normal of edge p0→p1 is its right side.
                var d = p1 - p0; d /= d.Length;
                var outward = new Vector2d(d.Y, -d.X) * shift;
                Point2d prev = poly[(i - 1 + poly.Count) % poly.Count], next = poly[(i1 + 1) % poly.Count];
                Point2d? End(Point2d p) => p.DistanceTo(a) <= tol ? endA : p.DistanceTo(b) <= tol ? endB : null;
                Point2d? e0 = End(p0), e1 = End(p1);
                Point2d q0 = e0 ?? Meet(prev, p0, p0 + outward, d) ?? p0 + outward;
                Point2d q1 = e1 ?? Meet(next, p1, p1 + outward, d) ?? p1 + outward;
                if (!square && e0 == null && e1 == null) { poly[i] = q0; poly[i1] = q1; return; }
                // The corners stay; the zone's ends run from them to q0 / q1, or squared out to
                // the farther of the corner and q0 / q1.
                double s0 = square ? Math.Max(0, (p0 - q0) * d) : 0, s1 = square ? Math.Max(0, (q1 - p1) * d) : 0;
                var ends = square ? new List<Point2d> { p0 - d * s0 + outward, p1 + d * s1 + outward } : new List<Point2d> { q0, q1 };
                if (s0 > 0) ends.Insert(0, p0 - d * s0);
                if (s1 > 0) ends.Add(p1 + d * s1);
                poly.InsertRange(i + 1, ends);
                return;
            }
        }

        /// <summary>Where the line through a–b meets the line through c with direction d; null when parallel.</summary>
        private static Point2d? Meet(Point2d a, Point2d b, Point2d c, Vector2d d)
        {
            var ab = b - a;
            double den = Cross(ab, d);
            if (Math.Abs(den) < 1e-12 * ab.Length) return null;
            double s = Cross(c - a, d) / den;
            return a + ab * s;
        }

        private static double Cross(Vector2d a, Vector2d b) => a.X * b.Y - a.Y * b.X;

        /// <summary>
        /// Union of outlines that touch along shared edges: segments running both ways over the
        /// same stretch cancel, and what is left is chained into loops.
        /// </summary>
        private static List<List<Point2d>> Merge(List<List<Point2d>> polygons, double tol)
        {
            var segs = new List<(Point2d a, Point2d b)>();
            foreach (var p in polygons)
                for (int i = 0; i < p.Count; i++) segs.Add((p[i], p[(i + 1) % p.Count]));
            // Split every segment where an end of an opposite, collinear segment falls inside it.
            bool split = true;
            while (split)
            {
                split = false;
                for (int i = 0; i < segs.Count && !split; i++)
                    for (int j = 0; j < segs.Count && !split; j++)
                    {
                        if (i == j) continue;
                        var (a, b) = segs[i];
                        var e = b - a; double len = e.Length; if (len <= tol) continue; e /= len;
                        var (c, d) = segs[j];
                        if ((d - c) * e >= 0 || Math.Abs(Cross(e, c - a)) > tol || Math.Abs(Cross(e, d - a)) > tol) continue;
                        foreach (var q in new[] { c, d })
                        {
                            double s = (q - a) * e;
                            if (s > tol && s < len - tol) { segs[i] = (a, a + e * s); segs.Add((a + e * s, b)); split = true; break; }
                        }
                    }
            }
            var alive = Enumerable.Repeat(true, segs.Count).ToArray();
            for (int i = 0; i < segs.Count; i++)
                for (int j = i + 1; j < segs.Count && alive[i]; j++)
                    if (alive[j] && segs[i].a.DistanceTo(segs[j].b) <= tol && segs[i].b.DistanceTo(segs[j].a) <= tol)
                        alive[i] = alive[j] = false;
            var rest = segs.Where((s, i) => alive[i] && s.a.DistanceTo(s.b) > tol).ToList();

            var loops = new List<List<Point2d>>();
            while (rest.Count > 0)
            {
                var loop = new List<Point2d> { rest[0].a };
                var end = rest[0].b;
                rest.RemoveAt(0);
                while (end.DistanceTo(loop[0]) > tol)
                {
                    int k = rest.FindIndex(s => s.a.DistanceTo(end) <= tol);
                    if (k < 0) break;
                    loop.Add(rest[k].a);
                    end = rest[k].b;
                    rest.RemoveAt(k);
                }
                // Collinear runs left by the cancelled edges are joined.
                for (int i = loop.Count - 1; i >= 0 && loop.Count > 3; i--)
                {
                    Point2d p = loop[(i - 1 + loop.Count) % loop.Count], q = loop[i], r = loop[(i + 1) % loop.Count];
                    var u = r - p; double ul = u.Length;
                    if (ul > tol && Math.Abs(Cross(u / ul, q - p)) <= tol) loop.RemoveAt(i);
                }
                if (loop.Count >= 3) loops.Add(loop);
            }
            return loops;
        }

        /// <summary>A curve on the sheet, moved onto the nearest chosen-side face and unfolded with it.</summary>
        private static Curve Map(Curve c, List<SkinFace> placed, Transform frameToTarget, double t, double tol)
        {
            if (c == null) return null;
            var mid = c.PointAt(c.Domain.Mid);
            var face = placed.OrderBy(f => Distance(f, mid)).FirstOrDefault();
            if (face == null || Distance(face, mid) > t + 10 * tol) return null;
            var m = c.DuplicateCurve();
            m.Transform(Transform.PlanarProjection(face.Plane));
            m.Transform(frameToTarget * face.ToFlat);
            return m;
        }
    }
}
