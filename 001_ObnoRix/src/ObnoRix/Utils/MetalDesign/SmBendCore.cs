using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace ObnoRix.Utils.MetalDesign
{
    /// Khối logic cắt/uốn/ghép dùng chung cho cả hai chiều (gập và trải).
    internal static class SmBendCore
    {
        // ─── Dựng khối ────────────────────────────────────────────────────────
        /// Hộp dải phẳng [u0,u1]×[v0,v1]×[e0,e1] trong frame của b.
        internal static Brep FlatBox(SmFlatBend b, double u0, double u1, double v0, double v1, double e0, double e1)
        {
            return SmFlangeEngine.CutterBox(b.O, b.U, b.V, b.E, u0, u1, v0, v1, e0, e1);
        }

        /// Khối vật liệu cung gập rộng [e0,e1]: biên trong R, biên ngoài R+T, góc từ 0 tới α;
        /// grow nới cả hai biên. Dựng từ TIẾT DIỆN (cung tròn + hai đoạn thẳng) đùn theo chiều dài.
        internal static Brep BentSector(SmFlatBend b, double e0, double e1, double grow, double tol)
        {
            Point3d P(double rho, double phi) =>
                b.Center + b.E * e0 + b.U * (rho * Math.Sin(phi)) - b.V * (rho * Math.Cos(phi));
            double r = b.Radius, T = b.Thickness, a = b.Alpha;
            // The inner radius is clamped at 0; with grow ≥ R the inner arc disappears and the
            // profile becomes a pie slice closed by the two radial lines.
            double rIn = Math.Max(r - grow, 0), rOut = r + T + grow;
            var seg = new List<Curve>();
            if (rIn > 1e-9)
                seg.Add(new ArcCurve(new Arc(P(rIn, 0), P(rIn, a / 2), P(rIn, a))));
            seg.Add(new LineCurve(P(rIn, a), P(rOut, a)));
            seg.Add(new ArcCurve(new Arc(P(rOut, a), P(rOut, a / 2), P(rOut, 0))));
            seg.Add(new LineCurve(P(rOut, 0), P(rIn, 0)));
            var prof = Curve.JoinCurves(seg, 1e-6);
            if (prof.Length != 1 || !prof[0].IsClosed) return null;
            var planar = Brep.CreatePlanarBreps(prof[0], tol);
            if (planar == null || planar.Length != 1) return null;
            var half = planar[0].Faces[0];
            // The extrusion path starts at a point on the profile face, and its length is e1 − e0
            // along E, because the profile is already placed at e0.
            var c = half.PointAt(half.Domain(0).Mid, half.Domain(1).Mid);
            var sol = half.CreateExtrusion(new LineCurve(c, c + b.E * (e1 - e0)), true);
            if (sol == null || !sol.IsSolid) return null;
            // Solids are always returned outward-facing so later booleans treat them as material,
            // not voids.
            if (sol.SolidOrientation == BrepSolidOrientation.Inward) sol.Flip();
            return sol;
        }

        static double Volume(Brep b)
        {
            var vmp = VolumeMassProperties.Compute(b, true, false, false, false);
            return Math.Abs(vmp?.Volume ?? 0);
        }

        /// Khoảng chiếm giữ của một mảnh dọc trục E của frame b, lấy mẫu trên các cạnh.
        static (double lo, double hi) Span(Brep piece, SmFlatBend b)
        {
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (var e in piece.Edges)
            {
                for (int i = 0; i <= 8; i++)
                {
                    double ev = (e.PointAt(e.Domain.ParameterAt(i / 8.0)) - b.O) * b.E;
                    if (ev < lo) lo = ev;
                    if (ev > hi) hi = ev;
                }
            }
            return (lo, hi);
        }

        /// Tách phần khối đầy đủ mà mảnh không chiếm, BIẾN DẠNG phần đó sang hình dạng kia
        /// (gập hoặc trải) và trả về dưới dạng DAO CẮT.
        static bool Cutters(Brep full, Brep piece, SmFlatBend b, bool toBent, double tol,
            List<Brep> cutters, out string error)
        {
            error = "";
            double full_v = Volume(full), piece_v = Volume(piece);
            // The threshold is relative (1e-7 of the full volume) with an absolute floor of
            // 1000·tol³, so numeric noise in the volume difference does not trigger a boolean that
            // would produce slivers.
            if (full_v - piece_v <= Math.Max(1e-7 * full_v, 1000 * tol * tol * tol))
                return true;                    // không có phần khuyết trong vùng gập
            var left = Brep.CreateBooleanDifference(full, piece, tol);
            if (left == null) { error = "Không tách được phần khuyết trong vùng gập (Brep boolean hỏng)."; return false; }
            // The stretch passed to the morph is at least 10·tol and grows with thickness (2 %),
            // so cutters reach slightly past the strip and cut cleanly through the faces they
            // touch.
            double stretch = Math.Max(10 * tol, 0.02 * b.Thickness);
            foreach (var piece2 in left)
            {
                // Slivers below 1000·tol³ are dropped; morphing and subtracting them would only
                // add fragile geometry.
                if (Volume(piece2) <= 1000 * tol * tol * tol) continue;
                var cu = piece2.DuplicateBrep();
                var morph = new Morph(b, toBent, stretch, tol * 0.1);
                if (!morph.Morph(cu) || !cu.IsValid)
                { error = "Không uốn được phần khuyết theo chỗ gập."; return false; }
                // Morphing can leave planar holes open; capping restores a closed cutter, and the
                // original is kept if capping fails.
                if (!cu.IsSolid) cu = cu.CapPlanarHoles(tol) ?? cu;
                if (cu.SolidOrientation == BrepSolidOrientation.Inward) cu.Flip();
                cutters.Add(cu);
            }
            return true;
        }

        /// Dùng mọi cutter đã biến dạng để khoét nguyên khối sau biến dạng.
        static Brep Subtract(Brep body, List<Brep> cutters, double tol)
        {
            if (cutters.Count == 0) return body;
            var r = Brep.CreateBooleanDifference(new[] { body }, cutters, tol);
            return r != null && r.Length == 1 ? r[0] : null;
        }

        // ─── Tìm mảnh chứa điểm (chịu sai số) ─────────────────────────────────
        static int PieceAt(List<Brep> pieces, Point3d p, double tol)
        {
            for (int i = 0; i < pieces.Count; i++)
            {
                var bb = pieces[i].GetBoundingBox(false);
                bb.Inflate(tol);
                if (!bb.Contains(p)) continue;
                // Strict mode counts points on the boundary as outside, so a sample lying on a cut
                // face is not credited to that piece.
                if (pieces[i].IsPointInside(p, tol, true)) return i;   // điểm tựa biên là ngoài
            }
            return -1;
        }

        static int Nearest(List<Brep> pieces, Point3d p)
        {
            int best = -1; double bestd = double.MaxValue;
            for (int i = 0; i < pieces.Count; i++)
            {
                double d = pieces[i].ClosestPoint(p).DistanceTo(p);
                if (d < bestd) { bestd = d; best = i; }
            }
            return best;
        }

        /// Ghép các mảnh bằng boolean union thành một khối kín duy nhất, hoặc trả lỗi.
        internal static Brep UnionAll(List<Brep> solids, double tol, out string error)
        {
            error = "";
            // A single solid is returned unchanged, without the merge and orientation checks
            // below.
            if (solids.Count == 1) return solids[0];
            var fused = Brep.CreateBooleanUnion(solids, tol);
            if (fused == null || fused.Length != 1)
            {
                error = fused == null
                    ? "Không ghép được các mảnh (Brep boolean hỏng)."
                    : $"Kết quả rời thành {fused.Length} khối.";
                return null;
            }
            var result = fused[0];
            // Coplanar faces are merged to remove the seams left where flat pieces and strips
            // meet.
            result.MergeCoplanarFaces(tol);
            if (!result.IsSolid) { error = "Kết quả không kín."; return null; }
            if (result.SolidOrientation == BrepSolidOrientation.Inward) result.Flip();
            return result;
        }

        // ─── GẬP: chi tiết phẳng + dải gập → chi tiết gập ────────────────────
        internal static Brep Fold(Brep part, IList<SmFlatBend> bends, Point3d fixedPoint, double tol,
            out List<(SmFlatBend bend, Line axis)> made, out string error)
        {
            made = new List<(SmFlatBend, Line)>();
            error = "";
            if (bends.Count == 0) { error = "Không có chỗ gập nào."; return null; }

            var bb = part.GetBoundingBox(true);
            var diag = bb.Diagonal;
            // One unit is added to the diagonal so open-ended strips surely run past the whole
            // plate.
            double longAxis = diag.Length + 1;    // hộp vượt toàn bộ tấm theo chiều dài cung
            double T = bends[0].Thickness;
            double seam = Math.Max(10 * tol, 0.01 * T);   // khe nới quanh dải gập

            // Dải cắt của từng đường gập: phủ cả bề dày tấm, nới thêm seam; đầu vô hạn lấy
            // theo kích thước tấm.
            var roi = new List<Brep>();
            foreach (var bend in bends)
            {
                // An infinite end of the strip is replaced by the plate size; finite ends are
                // widened by seam.
                double e0 = double.IsInfinity(bend.E0) ? -longAxis : bend.E0 - seam;
                double e1 = double.IsInfinity(bend.E1) ?  longAxis : bend.E1 + seam;
                // The strip covers the full thickness below the frame origin (−T to 0) plus seam
                // on both faces, and U from 0 to the developed length Ba.
                roi.Add(FlatBox(bend, 0, bend.Ba, -T - seam, seam, e0, e1));
            }

            // Hai dải gập chồng nhau thì không gập được.
            var roi_box = roi.Select(sb =>
            {
                var gb = sb.GetBoundingBox(false); gb.Inflate(tol); return gb;
            }).ToArray();

            for (int i = 0; i < bends.Count; i++)
                for (int j = i + 1; j < bends.Count; j++)
                {
                    // A cheap bounding-box test comes first; the costly boolean intersection runs
                    // only when the boxes overlap.
                    var ovl = BoundingBox.Intersection(roi_box[i], roi_box[j]);
                    if (!ovl.IsValid) continue;
                    var isect = Brep.CreateBooleanIntersection(roi[i], roi[j], tol);
                    if (isect != null && isect.Any(b => Volume(b) > 1000 * tol * tol * tol))
                    {
                        error = "Hai dải gập chồng nhau — các đường gập quá gần cho bán kính/góc này.";
                        return null;
                    }
                }

            // Cắt tấm phẳng theo các dải gập → các mảnh
            var split = Brep.CreateBooleanDifference(new[] { part }, roi, tol);
            // Fewer than two pieces means the strips did not divide the plate, so there is nothing
            // to fold.
            if (split == null || split.Length < 2)
            {
                error = "Cắt tấm theo dải gập không tách được mảnh (đường gập không cắt qua tấm?).";
                return null;
            }
            var pieces = split.ToList();

            // Kiểm tra từng dải cắt qua tấm
            var cutterMono = new List<List<Brep>>();
            for (int i = 0; i < bends.Count; i++)
            {
                var m = Brep.CreateBooleanIntersection(part, roi[i], tol);
                if (m == null || m.Length == 0) { error = $"Đường gập B{i + 1} không cắt qua tấm."; return null; }
                cutterMono.Add(m.ToList());
            }

            // Với mỗi phần vật liệu trong dải, tìm hai mảnh nằm ngay hai bên dải.
            var cA = new List<List<(int s1, int s2)>>();
            for (int i = 0; i < bends.Count; i++)
            {
                var ns = new List<(int s1, int s2)>();
                foreach (var m in cutterMono[i])
                {
                    var (lo, hi) = Span(m, bends[i]);
                    double mid = 0.5 * (lo + hi);
                    var b = bends[i];
                    // Điểm mẫu ở giữa bề dày, cách hai mép dải 2·seam về hai phía.
                    int aPos = PieceAt(pieces, b.O + b.U * (-2 * seam) - b.V * (0.5 * T) + b.E * mid, tol);
                    int aNeg = PieceAt(pieces, b.O + b.U * (b.Ba + 2 * seam) - b.V * (0.5 * T) + b.E * mid, tol);
                    ns.Add((aPos, aNeg));
                }
                cA.Add(ns);
            }

            // Mảnh neo bất động
            int holder;
            if (fixedPoint.IsValid)
                holder = Nearest(pieces, fixedPoint);
            else
                holder = pieces.Select((p, i) => (v: Volume(p), i)).OrderByDescending(x => x.v).First().i;

            // Lan truyền phép gập từ mảnh neo qua các dải
            var T2 = new Transform?[pieces.Count];
            T2[holder] = Transform.Identity;
            var worked = new SmFlatBend[bends.Count];
            var parent = new int[bends.Count];
            var queue = new Queue<int>();
            queue.Enqueue(holder);
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                for (int i = 0; i < bends.Count; i++)
                {
                    if (worked[i] != null) continue;
                    bool a1 = cA[i].Any(n => n.s1 == cur), a2 = cA[i].Any(n => n.s2 == cur);
                    if (!a1 && !a2) continue;
                    // The first side found to touch the current piece decides the bend direction;
                    // if the current piece is on the s2 side the bend is reversed so it always
                    // folds away from the already placed piece.
                    bool na = a1;
                    worked[i] = na ? bends[i] : bends[i].Reversed();
                    parent[i] = cur;
                    // The fold step is applied on top of the parent's placement, so each piece
                    // folds relative to the piece it was reached from.
                    var step = T2[cur].Value * worked[i].FoldStep();
                    foreach (var (s1, s2) in cA[i])
                    {
                        int other = na ? s2 : s1;
                        // Pieces already placed keep their first transform; -1 marks a sample that
                        // hit no piece.
                        if (other >= 0 && T2[other] == null)
                        {
                            T2[other] = step;
                            queue.Enqueue(other);
                        }
                    }
                }
            }
            // A bend never reached from the holder would have no frame or parent placement for
            // building its arc.
            if (worked.Any(o => o == null)) { error = "Có dải gập không nối với phần giữ cố định."; return null; }
            if (T2.Any(t => t == null)) { error = "Có mảnh không nối với phần giữ cố định qua dải gập nào."; return null; }

            // Đặt các mảnh vào vị trí gập
            var solids = new List<Brep>();
            for (int p = 0; p < pieces.Count; p++)
            {
                var m = pieces[p].DuplicateBrep();
                m.Transform(T2[p].Value);
                solids.Add(m);
            }

            // Dựng cung gập cho từng dải, khoét theo phần khuyết của vật liệu trong dải
            for (int i = 0; i < bends.Count; i++)
            {
                var b = worked[i];
                var Tm = T2[parent[i]].Value;
                double lo = double.MaxValue, hi = double.MinValue;
                foreach (var m in cutterMono[i])
                {
                    var (a, c) = Span(m, b);
                    lo = Math.Min(lo, a);
                    hi = Math.Max(hi, c);
                    // The flat box covers the strip over this material's E span; its difference
                    // from the material gives the cut-outs to carry into the bent arc.
                    var baseBox = FlatBox(b, 0, b.Ba, -T, 0, a, c);
                    var bendCutters = new List<Brep>();
                    string e1;
                    if (!Cutters(baseBox, m, b, toBent: true, tol, bendCutters, out e1))
                    { error = e1; return null; }
                    var bent = BentSector(b, a, c, 0, tol);
                    if (bent == null) { error = "Không dựng được khối cung gập."; return null; }
                    var ccut = Subtract(bent, bendCutters, tol);
                    if (ccut == null) { error = "Không khoét được phần khuyết trên cung gập."; return null; }
                    ccut.Transform(Tm);
                    solids.Add(ccut);
                }
                // The reported axis covers the union of the E spans of all material pieces in this
                // strip, placed into the final folded position.
                var axisW = new Line(b.Center + b.E * lo, b.Center + b.E * hi);
                axisW.Transform(Tm);
                made.Add((b, axisW));
            }

            return UnionAll(solids, tol, out error);
        }

        // ─── PHÂN TÍCH chi tiết gập ───────────────────────────────────────────
        internal sealed class FoundBend
        {
            public Point3d AxisPoint;    // điểm gốc trên trục cung
            public Vector3d Z, X, Y;     // trục + mặt phẳng chứa cung
            public double Radius;        // bán kính TRONG
            public double Thickness;
            public double Phi0, Span;
            public double A0, A1;
            public Point3d Mid =>
                AxisPoint + Z * (0.5 * (A0 + A1))
                + (X * Math.Cos(Phi0 + Span / 2) + Y * Math.Sin(Phi0 + Span / 2)) * (Radius + Thickness / 2);
            public Vector3d Radial(double phi) => X * Math.Cos(phi) + Y * Math.Sin(phi);
        }

        internal static List<FoundBend> FindBends(Brep part, double t, double tol)
        {
            // Mọi face có dạng trụ
            var cyl = new List<(BrepFace f, Cylinder c)>();
            foreach (var f in part.Faces)
            {
                if (f.TryGetCylinder(out var c, Math.Max(tol, 1e-6)))
                    cyl.Add((f, c));
            }

            var others = new List<FoundBend>();
            var claimed = new HashSet<int>();
            foreach (var (f, c) in cyl.OrderBy(x => x.c.Radius))
            {
                if (claimed.Contains(f.FaceIndex)) continue;

                var z = c.Axis; z.Unitize();
                var axisLine = new Line(c.Center, c.Center + z);
                // Các mặt trụ đồng trục: bán kính nhỏ nhất là biên trong.
                var pool = cyl.Where(g => {
                    var ag = g.c.Axis; ag.Unitize();
                    return Math.Abs(Math.Abs(ag * z) - 1) < 1e-6
                        && axisLine.DistanceTo(g.c.Center, false) < 10 * tol;
                }).ToList();
                // The smallest radius in the coaxial pool is taken as the inner wall; faces within
                // 10·tol of it form the inner arcs.
                double rIn = pool.Min(g => g.c.Radius);
                var arcs = pool.Where(g => Math.Abs(g.c.Radius - rIn) < 10 * tol).ToList();
                // Mép NGOÀI phải cách mép trong đúng bề dày t, sai số quy đổi theo %t.
                var inner = pool.Where(g => Math.Abs(g.c.Radius - rIn - t) < Math.Max(10 * tol, 1e-3 * t)).ToList();
                // Every coaxial face is claimed even when no bend is recorded, so the same group
                // is not examined again from another face; sorting by radius lets the inner face
                // usually lead the group.
                foreach (var (g, _) in pool) claimed.Add(g.FaceIndex);
                if (inner.Count == 0) continue;   // một mặt trụ không đủ bằng chứng bề dày

                // Hệ toạ độ mặt phẳng chứa cung: (ex, ey), ez = z
                var ex = c.BasePlane.XAxis; ex -= z * (ex * z); ex.Unitize();
                var ey = Vector3d.CrossProduct(z, ex);
                var angs = new List<double>();
                double zmin = double.MaxValue, zmax = double.MinValue;
                foreach (var (g, _) in arcs.Concat(inner))
                {
                    foreach (var l in g.Loops)
                    {
                        var cv = l.To3dCurve(); if (cv == null) continue;
                        // 97 samples per loop give the angular coverage and the extent along the
                        // axis; a coarser sampling could miss a narrow gap.
                        for (int i = 0; i <= 96; i++)
                        {
                            var d = cv.PointAt(cv.Domain.ParameterAt(i / 96.0)) - c.Center;
                            double h = d * z;
                            zmin = Math.Min(zmin, h); zmax = Math.Max(zmax, h);
                            angs.Add(Math.Atan2(d * ey, d * ex));
                        }
                    }
                }
                // Khoảng trống góc lớn nhất là phần không có vật liệu; cung bắt đầu ngay sau nó.
                angs.Sort();
                // The gap starts as the wrap-around distance from the last angle back to the first
                // plus 2π; the widest gap is the empty side, so the arc starts at the sample right
                // after it and spans 2π minus that gap.
                double gap = angs[0] + 2 * Math.PI - angs[angs.Count - 1], lo = angs[0];
                for (int i = 1; i < angs.Count; i++)
                    if (angs[i] - angs[i - 1] > gap) { gap = angs[i] - angs[i - 1]; lo = angs[i]; }
                others.Add(new FoundBend {
                    AxisPoint = c.Center, Z = z, X = ex, Y = ey,
                    Radius = rIn, Thickness = t, Phi0 = lo, Span = 2 * Math.PI - gap,
                    A0 = zmin, A1 = zmax
                });
            }
            return others;
        }

        /// Frame gập chuẩn của một cung tại góc phiP: O trên biên trong, V hướng về trục,
        /// U là tiếp tuyến z⃗×a⃗ nhân với sign.
        internal static SmFlatBend FrameOf(FoundBend fb, double phiP, int sign, double k)
        {
            var a = fb.Radial(phiP);
            var u = Vector3d.CrossProduct(fb.Z, a);
            return new SmFlatBend {
                O = fb.AxisPoint + a * fb.Radius, U = u * (double)sign, V = -a, E = fb.Z,
                AngleDeg = fb.Span * 180 / Math.PI, Radius = fb.Radius, KFactor = k,
                Thickness = fb.Thickness, E0 = fb.A0, E1 = fb.A1,
            };
        }

        // ─── TRẢI: chi tiết gập → chi tiết phẳng ─────────────────────────────
        internal static Brep Unfold(Brep part, List<FoundBend> selected, Point3d fixedPoint, double k,
            double tol, out List<SmFlatBend> flat, out string error)
        {
            flat = new List<SmFlatBend>();
            error = "";
            if (selected.Count == 0) { error = "Không có chỗ gập nào để trải."; return null; }

            double T = selected[0].Thickness;
            double delta = Math.Max(10 * tol, 0.01 * T);   // vùng cắt quanh chỗ gập

            // Vùng cắt quanh mỗi cung: khối cung nới delta theo bán kính và theo chiều dài.
            var cutters = new List<Brep>();
            foreach (var b in selected)
            {
                // Each cut zone is the standard arc solid grown by delta in radius and extended by
                // delta along the axis at both ends, so it fully encloses the bend material.
                var bent = BentSector(FrameOf(b, b.Phi0, 1, k), b.A0 - delta, b.A1 + delta, delta, tol);
                if (bent == null) { error = "Không dựng được vùng cắt quanh chỗ gập."; return null; }
                cutters.Add(bent);
            }

            // Cắt khối GỐC → các mảnh
            var left = Brep.CreateBooleanDifference(new[] { part }, cutters, tol);
            if (left == null || left.Length < 2)
            { error = "Cắt khối theo vùng gập không tách được mảnh."; return null; }
            var pieces = left.ToList();

            // Vật liệu nằm trong vùng cắt của từng cung
            var bendMat = new List<List<Brep>>();
            for (int i = 0; i < selected.Count; i++)
            {
                var m = Brep.CreateBooleanIntersection(part, cutters[i], tol);
                if (m == null || m.Length == 0) { error = $"Không lấy được vật liệu vùng gập B{i + 1}."; return null; }
                bendMat.Add(m.ToList());
            }

            // Khớp mỗi dải với hai mảnh ở hai đầu cung
            var sideL = new (int a, int b)[selected.Count];
            for (int i = 0; i < selected.Count; i++)
            {
                var b = selected[i];
                double rm = b.Radius + T / 2, ang = 0.5 * (b.A0 + b.A1);
                Point3d Side(double phi, int sg) {
                    var a = b.Radial(phi);
                    var cv = Vector3d.CrossProduct(b.Z, a);
                    // The sample point sits on the mid-thickness radius at the middle of the arc's
                    // length, pushed 2·delta along the tangent past the arc end, so it lands
                    // inside the flat piece beyond the cut zone and not inside the removed sector.
                    return b.AxisPoint + b.Z * ang + a * rm + cv * (sg * 2 * delta);
                }
                sideL[i] = (PieceAt(pieces, Side(b.Phi0, -1), tol), PieceAt(pieces, Side(b.Phi0 + b.Span, 1), tol));
                if (sideL[i].a < 0 || sideL[i].b < 0)
                { error = $"Chỗ gập B{i + 1} không nối hai mặt tấm phẳng ở hai đầu."; return null; }
            }

            int holder = fixedPoint.IsValid
                ? Nearest(pieces, fixedPoint)
                : pieces.Select((p, i) => (v: Volume(p), i)).OrderByDescending(x => x.v).First().i;

            var T2 = new Transform?[pieces.Count];
            T2[holder] = Transform.Identity;
            var done = new bool[selected.Count];
            var queue = new Queue<int>();
            queue.Enqueue(holder);
            var solids = new List<Brep>();

            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                for (int i = 0; i < selected.Count; i++)
                {
                    if (done[i]) continue;
                    if (sideL[i].a != cur && sideL[i].b != cur) continue;
                    done[i] = true;
                    var b0 = selected[i];
                    bool atA = sideL[i].a == cur;
                    int other = atA ? sideL[i].b : sideL[i].a;
                    // Frame chuẩn bắt đầu từ đầu cung nằm phía mảnh hiện tại.
                    var work = atA ? FrameOf(b0, b0.Phi0, 1, k) : FrameOf(b0, b0.Phi0 + b0.Span, -1, k);
                    // Trải mảnh bên kia: quay ngược góc gập quanh trục cung rồi đẩy theo U
                    // đúng chiều dài dải phẳng.
                    var Th = Transform.Translation(work.U * work.Ba) *
                             Transform.Rotation(-work.Alpha, Vector3d.CrossProduct(work.U, work.V), work.Center);
                    var Tc = T2[cur].Value;
                    if (other == cur) { error = $"Chỗ gập B{i + 1} nối một mảnh với chính nó (vòng khép kín) — cần xẻ/relief trước."; return null; }
                    // A piece reached a second time means the bends form a cycle; a tree is
                    // required because each piece can take only one placement.
                    if (T2[other] != null) { error = "Chi tiết có VÒNG KHÉP KÍN qua các chỗ gập — cần xẻ/relief trước khi trải."; return null; }
                    // The piece transform composes the parent's placement with the local unfold,
                    // so pieces several bends away from the holder accumulate every bend between
                    // them.
                    T2[other] = Tc * Th;
                    queue.Enqueue(other);

                    foreach (var m in bendMat[i])
                    {
                        var (s1, s2) = Span(m, work);
                        var bent = BentSector(work, s1, s2, 0, tol);
                        if (bent == null) { error = "Không dựng được khối cung gập chuẩn."; return null; }
                        var cutterList = new List<Brep>();
                        string err2;
                        if (!Cutters(bent, m, work, toBent: false, tol, cutterList, out err2))
                        { error = err2; return null; }
                        var cut = Subtract(FlatBox(work, 0, work.Ba, -T, 0, s1, s2), cutterList, tol);
                        if (cut == null) { error = "Không khoét được phần khuyết trên dải phẳng."; return null; }
                        cut.Transform(Tc);
                        solids.Add(cut);
                    }
                    var done2 = work.Duplicate(); done2.Transform(Tc);
                    flat.Add(done2);
                }
            }
            if (T2.Any(t => t == null)) { error = "Có mảnh không nối với phần giữ cố định."; return null; }

            // Đặt các mảnh vào vị trí trải phẳng
            for (int p = 0; p < pieces.Count; p++)
            {
                var m = pieces[p].DuplicateBrep();
                m.Transform(T2[p].Value);
                solids.Add(m);
            }

            return UnionAll(solids, tol, out error);
        }

        /// Biến dạng điểm giữa dải phẳng và cung gập của một chỗ gập.
        private sealed class Morph : SpaceMorph
        {
            private readonly SmFlatBend _b;
            private readonly bool _toBent;
            private readonly double _stretch;

            public Morph(SmFlatBend b, bool toBent, double stretch, double tol)
            {
                _b = b;
                _toBent = toBent;
                _stretch = stretch;
                Tolerance = tol;
                PreserveStructure = false;
                QuickPreview = false;
            }

            public override Point3d MorphPoint(Point3d point)
            {
                if (!_toBent) return _b.ToFlat(point, _stretch);
                return _b.ToBent(point, _stretch);
            }
        }
    }
}
