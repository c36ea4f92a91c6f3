/*
 * Builds numbered lists of pickable features from a solid Brep (thin planar faces, perpendicular
 * planar edge pairs, cylindrical bends and long convex straight edges) and sorts each list by
 * rounded direction and position, so that tiny coordinate noise does not swap neighbouring
 * candidates. Resolve turns one input into a candidate index and hint point. The input can be an
 * integer, a whole number, an axis string, a vector, or a point or curve. The component base
 * clears its shared candidate and picked-index sets in BeforeSolveInstance. PickOne and PickMany
 * fill them through Show under _gate during the solve. DrawViewportWires and ClippingBox later
 * read them under the same lock.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using ObnoRix.Helps;
using ObnoRix.Utils.MetalDesign;

namespace ObnoRix.GH.MetalDesign
{
    /// <summary>Ứng viên cho các component "chỉ bằng mắt" — và thước đo có thể giải thích lý do chọn.</summary>
    internal static class SmPick
    {
        /// <summary>
        /// One pickable item: Line and Mid drive the drawing and label placement, Outward and Skin
        /// drive direction matching in Resolve, Outline is drawn only when set, and Distance, when
        /// set, replaces distance-to-Line in point or curve matching.
        /// </summary>
        internal sealed class Candidate
        {
            public Line Line;                 // đoạn vẽ trên viewport
            public Point3d Mid;               // gốc nhãn số
            public Vector3d Outward;          // phía thoát tấm (đơn vị)
            public Vector3d Skin;             // hướng phụ (xếp thứ tự)
            public Curve Outline;             // viền mặt (vẽ nét)
            /// <summary>
            /// Only Faces sets this, so for edges and bends Resolve measures the distance to the
            /// Line segment instead.
            /// </summary>
            public Func<Point3d, double> Distance; // khoảng cách không gian tới ứng viên
        }

        // ---- mặt phẳng cụt: phía dày đúng T là phía trong, chiều ngược lại là thoát ----

        public static List<Candidate> Faces(Brep part, double tol)
        {
            var list = new List<Candidate>();
            if (part == null || !part.IsSolid) return list;
            // T is the sheet thickness. A thickness at or below tolerance yields an empty list.
            double T = SmCornerEngine.MeasureThickness(part, tol);
            if (T <= tol) return list;
            // The bounding-box diagonal serves as the ray reach, so a ray from any face crosses
            // the whole part.
            double diag = part.GetBoundingBox(true).Diagonal.Length;
            // Tolerance for matching a hit distance to T. For example, T=2 and tol=0.001 give
            // max(0.002, 0.01)=0.01, so hits from 1.99 to 2.01 count as thin.
            double band = Math.Max(1e-3 * T, 10 * tol);
            var ordered = new List<(Candidate c, double area)>();
            foreach (var f in part.Faces)
            {
                if (!f.TryGetPlane(out _, tol)) continue;
                if (!InteriorPoint(f, out var p, out var n)) continue;
                // Rays are cast both ways along the normal from an interior point; Hit gives the
                // nearest opposite crossing or infinity.
                double hitPos = Hit(part, p, n, diag, tol);
                double hitNeg = Hit(part, p, -n, diag, tol);
                bool posThin = Math.Abs(hitPos - T) <= band;
                bool negThin = Math.Abs(hitNeg - T) <= band;
                if (!posThin && !negThin) continue;
                // If thickness T lies along +n, then +n points into the material and the outward
                // side is -n. When both sides measure T, the shorter hit decides and a tie goes to
                // -n. For example, hitPos=2 and hitNeg=∞ give outward=-n.
                var outward = posThin && (!negThin || hitPos <= hitNeg) ? -n : n;
                // A failed area computation counts as zero area, which yields a zero-length drawn
                // stub.
                double area = AreaMassProperties.Compute(f.DuplicateFace(false), true, false, false, false)?.Area ?? 0;
                var face = f;
                // The stub length is a quarter of the square root of the area, so a 400-unit² face
                // gets a 5-unit stub.
                ordered.Add((new Candidate
                {
                    Line = new Line(p, p + outward * (0.25 * Math.Sqrt(Math.Max(area, 0)))),
                    Mid = p,
                    Outward = outward,
                    Skin = outward,
                    Outline = f.OuterLoop?.To3dCurve(),
                    Distance = q => face.ClosestPoint(q, out var u, out var v) ? face.PointAt(u, v).DistanceTo(q) : double.MaxValue,
                }, area));
            }
            // Faces pointing most upward come first, then larger areas, then lower X and Y of the
            // label point.
            return ordered
                .OrderByDescending(x => Math.Round(x.c.Outward * Vector3d.ZAxis, 3))
                .ThenByDescending(x => Math.Round(x.area, 3))
                .ThenBy(x => Math.Round(x.c.Mid.X, 4))
                .ThenBy(x => Math.Round(x.c.Mid.Y, 4))
                .Select(x => x.c).ToList();
        }

        /// <summary>
        /// Tries the trimmed face's centroid pulled back onto the surface first, then a 5×5 grid at
        /// sixths of each parameter domain. It returns the first point that lies strictly inside
        /// the trims and has a normal that can be unitized. On false, Faces skips the face.
        /// </summary>
        static bool InteriorPoint(BrepFace f, out Point3d p, out Vector3d n)
        {
            p = Point3d.Unset; n = Vector3d.Unset;
            var cand = new List<(double u, double v)>();
            var amp = AreaMassProperties.Compute(f.DuplicateFace(false), true, true, false, false);
            if (amp != null && f.ClosestPoint(amp.Centroid, out var cu, out var cv)) cand.Add((cu, cv));
            var du = f.Domain(0); var dv = f.Domain(1);
            for (int i = 1; i < 6; i++) for (int j = 1; j < 6; j++) cand.Add((du.ParameterAt(i / 6.0), dv.ParameterAt(j / 6.0)));
            foreach (var (u, v) in cand)
            {
                if (f.IsPointOnFace(u, v) != PointFaceRelation.Interior) continue;
                p = f.PointAt(u, v);
                n = f.NormalAt(u, v);
                if (n.Unitize()) return true;
            }
            return false;
        }

        /// <summary>
        /// Intersects a segment of length reach with the Brep. Crossings within 20·tol of p are
        /// ignored so the start face itself is not counted. Returns the nearest remaining distance,
        /// or +∞ when the intersection fails or nothing is left.
        /// </summary>
        static double Hit(Brep part, Point3d p, Vector3d dir, double reach, double tol)
        {
            if (!Intersection.CurveBrep(new LineCurve(p, p + reach * dir), part, tol, out _, out var pts) || pts == null) return double.PositiveInfinity;
            double best = double.PositiveInfinity;
            foreach (var q in pts) { double d = q.DistanceTo(p); if (d > 20 * tol && d < best) best = d; }
            return best;
        }

        // ---- tấm: mép phẳng (nối 2 mặt phẳng vuông góc) ----

        public static List<Candidate> SheetEdges(Brep part, double tol)
        {
            var list = new List<Candidate>();
            if (part == null || !part.IsSolid) return list;
            foreach (var e in part.Edges)
            {
                // Only straight edges shared by exactly two faces qualify.
                if (!e.IsLinear(tol) || e.AdjacentFaces().Length != 2) continue;
                var adj = e.AdjacentFaces();
                if (!part.Faces[adj[0]].TryGetPlane(out var pa, tol) ||
                    !part.Faces[adj[1]].TryGetPlane(out var pb, tol)) continue;
                // A normal dot product near zero means the two planes meet at roughly a right
                // angle; the limit comes from SmFlangeEngine.
                if (Math.Abs(pa.ZAxis * pb.ZAxis) > SmFlangeEngine.PerpendicularTol) continue;
                var frame = SmFlangeEngine.TryEdgeFrame(part, e, false, tol, out _);
                if (frame == null) continue;
                var mid0 = e.PointAt(e.Domain.Mid);
                // The edge is kept only if its midpoint lies within 10·tol of the frame segment
                // O…O+E·Length, which ties the frame to this edge.
                if (new Line(frame.O, frame.O + frame.E * frame.Length).DistanceTo(mid0, true) > 10 * tol) continue;
                list.Add(new Candidate { Line = new Line(e.PointAtStart, e.PointAtEnd), Mid = mid0, Outward = frame.U, Skin = frame.V });
            }
            // Order: Skin most upward first, then the Outward angle in the XY plane (atan2, from
            // −π to π), then the midpoint's Z, X and Y.
            return list.OrderByDescending(x => Math.Round(x.Skin * Vector3d.ZAxis, 3))
                .ThenBy(x => Math.Round(Math.Atan2(x.Outward.Y, x.Outward.X), 4))
                .ThenBy(x => Math.Round(x.Mid.Z, 4))
                .ThenBy(x => Math.Round(x.Mid.X, 4)).ThenBy(x => Math.Round(x.Mid.Y, 4)).ToList();
        }

        // ---- tấm: đường bo hình trụ ----

        public static List<Candidate> Bends(Brep part, double tol)
        {
            var list = new List<Candidate>();
            if (part == null || !part.IsSolid) return list;
            double T = SmCornerEngine.MeasureThickness(part, tol);
            if (T <= tol) return list;
            foreach (var b in SmBendCore.FindBends(part, T, tol))
            {
                // Radial direction at the middle angle of the bend's span.
                var radial = b.Radial(b.Phi0 + b.Span / 2);
                // Offsetting from the axis by radius plus half the thickness puts the line on the
                // mid-thickness surface. For example, Radius 3 and T 2 place it 4 units out.
                double rs = b.Radius + T / 2;
                // The line runs along the bend axis from A0 to A1 at that radial offset.
                var line = new Line(b.AxisPoint + b.Z * b.A0 + radial * rs, b.AxisPoint + b.Z * b.A1 + radial * rs);
                list.Add(new Candidate { Line = line, Mid = b.Mid, Outward = radial, Skin = b.Z });
            }
            return list.OrderBy(x => Math.Round(x.Mid.Z, 4))
                .ThenBy(x => Math.Round(x.Mid.X, 4)).ThenBy(x => Math.Round(x.Mid.Y, 4)).ToList();
        }

        // ---- khối: cạnh lồi ----

        public static List<Candidate> ConvexEdges(Brep part, double minLength, double tol)
        {
            var list = new List<Candidate>();
            if (part == null || !part.IsSolid) return list;
            // The box centre gives a rough outward direction for each edge.
            var center = part.GetBoundingBox(true).Center;
            foreach (var e in part.Edges)
            {
                // Edges must be straight, two-faced and strictly longer than minLength.
                if (!e.IsLinear(tol) || e.AdjacentFaces().Length != 2 || e.GetLength() <= minLength) continue;
                // Convexity is tested only at the edge's parameter midpoint.
                if (e.ConcavityAt(e.Domain.Mid, tol) != Concavity.Convex) continue;
                var mid = e.PointAt(e.Domain.Mid);
                var outward = mid - center; outward.Unitize();
                list.Add(new Candidate
                {
                    Line = new Line(e.PointAtStart, e.PointAtEnd),
                    Mid = mid,
                    Outward = outward,
                    Skin = Vector3d.ZAxis,
                });
            }
            return list.OrderBy(x => Math.Round(x.Mid.Z, 4))
                .ThenBy(x => Math.Round(x.Mid.X, 4)).ThenBy(x => Math.Round(x.Mid.Y, 4)).ToList();
        }

        // ---- đọc sự chỉ từ bên ngoài: số thứ tự, hướng, điểm, curve ----

        internal static bool Axis(string s, out Vector3d v)
        {
            v = Vector3d.Unset;
            // Input is normalised by trimming, uppercasing invariantly and removing spaces, so " +
            // x " becomes "+X". A bare letter means the positive axis.
            switch (s.Trim().ToUpperInvariant().Replace(" ", ""))
            {
                case "+X": case "X": v = Vector3d.XAxis; return true;
                case "-X": v = -Vector3d.XAxis; return true;
                case "+Y": case "Y": v = Vector3d.YAxis; return true;
                case "-Y": v = -Vector3d.YAxis; return true;
                case "+Z": case "Z": v = Vector3d.ZAxis; return true;
                case "-Z": v = -Vector3d.ZAxis; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Tries the interpretations in order: index (integer, whole number, numeric text), then
        /// direction (vector, axis text), then nearest candidate to the point from SmGh.EdgeHint.
        /// </summary>
        public static bool Resolve(IGH_Goo goo, List<Candidate> cands, string what,
            out Point3d hint, out int index, out string error)
        {
            hint = Point3d.Unset; index = -1; error = "";
            if (goo == null) { error = $"Chưa chỉ {what}."; return false; }
            int? n = null; Vector3d dir = Vector3d.Unset;
            // A GH_Number counts as an index only within 1e-9 of a whole number. For example, 3.0
            // becomes 3, while 2.5 falls through to the point path.
            if (goo is GH_Integer gi) n = gi.Value;
            else if (goo is GH_Number gn && Math.Abs(gn.Value - Math.Round(gn.Value)) < 1e-9) n = (int)Math.Round(gn.Value);
            else if (goo is GH_Vector gv) dir = gv.Value;
            else if (goo is GH_String gs)
            {
                var st = gs.Value ?? "";
                // Numeric text is parsed with the invariant culture. Any other text must be an
                // axis name, or Resolve stops with an error.
                if (int.TryParse(st.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var k)) n = k;
                else if (!Axis(st, out dir)) { error = $"{what} dạng chữ phải là số thứ tự hoặc hướng +X/−X/+Y/−Y/+Z/−Z."; return false; }
            }
            if (n != null)
            {
                if (cands.Count == 0) { error = $"Không có {what} nào để chọn theo số."; return false; }
                // Valid indices run from 0 to Count−1. The hint is that candidate's Mid.
                if (n.Value < 0 || n.Value >= cands.Count)
                {
                    error = string.Format(CultureInfo.CurrentCulture, "{0} số {1} ngoài phạm vi 0…{2} (chọn component để thấy số trên viewport).", what, n.Value, cands.Count - 1);
                    return false;
                }
                index = n.Value; hint = cands[index].Mid; return true;
            }
            if (dir.IsValid)
            {
                if (!dir.Unitize()) { error = "Vectơ hướng bằng 0."; return false; }
                // Keeps candidates whose Outward lies within 5° of dir (a dot product above cos 5°
                // ≈ 0.9962). It prefers the closest alignment, rounded to six places, then a more
                // upward Skin, then a longer Line.
                var best = cands.Select((c, i) => (c, i))
                    .Where(x => x.c.Outward * dir > Math.Cos(5 * Math.PI / 180)) // sai dưới 5°
                    .OrderByDescending(x => Math.Round(x.c.Outward * dir, 6))
                        .ThenByDescending(x => Math.Round(x.c.Skin * Vector3d.ZAxis, 6))
                        .ThenByDescending(x => x.c.Line.Length).FirstOrDefault();
                // FirstOrDefault on a value tuple yields (null, 0), so a null c means no candidate
                // matched.
                if (best.c == null) { error = $"Không có {what} nào hướng về {Fmt(dir)}."; return false; }
                index = best.i; hint = best.c.Mid; return true;
            }
            hint = SmGh.EdgeHint(goo); // Point hoặc Curve (MidPoint)
            if (!hint.IsValid) { error = $"{what} phải là số thứ tự, hướng (vectơ / chữ +X…), điểm hoặc curve."; return false; }
            // With an empty list the loop never runs, and the method returns true with index −1
            // and the hint point itself.
            double bestD = double.MaxValue;
            for (int i = 0; i < cands.Count; i++)
            {
                double d = cands[i].Distance?.Invoke(hint) ?? cands[i].Line.DistanceTo(hint, true);
                if (d < bestD) { bestD = d; index = i; }
            }
            return true;
        }

        static string Fmt(Vector3d v) => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", v.X, v.Y, v.Z);
    }

    /// <summary>
    /// Nền chung cho các component chọn bằng mắt: vẽ ứng viên trên viewport (số + gạch phía thoát),
    /// gõ số ngay trên component, đồng thời vẫn nhận Panel / slider / điểm / curve từ cảm ứng.
    /// </summary>
    public abstract class SmPickComponent : LicensedGHComponent
    {
        /// <summary>
        /// Written during the solve and read by drawing; each access goes through _gate.
        /// </summary>
        readonly List<SmPick.Candidate> _candidates = new List<SmPick.Candidate>();
        readonly HashSet<int> _picked = new HashSet<int>();
        readonly object _gate = new object();

        protected SmPickComponent(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory) { }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // Clearing at the start of each solve lets Show's first call install the new list.
            lock (_gate) { _candidates.Clear(); _picked.Clear(); }
        }

        internal void Show(List<SmPick.Candidate> cands, IEnumerable<int> picked = null)
        {
            lock (_gate)
            {
                // Only the first list of a solve is kept. Later calls add only picked indices,
                // which are read against that first list.
                if (_candidates.Count == 0) _candidates.AddRange(cands); // lưới đầu tiên lên trước
                // Negative indices, such as −1 from Resolve on an empty list, are dropped.
                foreach (var i in picked ?? Array.Empty<int>()) if (i >= 0) _picked.Add(i);
            }
        }

        /// <returns>false nếu phải dừng (đã đặt message: chờ chỉ / sai).</returns>
        internal bool PickOne(IGH_Goo goo, List<SmPick.Candidate> cands, string what, out Point3d hint)
        {
            hint = Point3d.Unset;
            // With no input, the candidates are still shown unpicked and a warning explains how to
            // choose.
            if (goo == null)
            {
                Show(cands, Array.Empty<int>());
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Prompt(cands, what));
                return false;
            }
            if (!SmPick.Resolve(goo, cands, what, out hint, out int idx, out string err))
            {
                Show(cands, Array.Empty<int>());
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                return false;
            }
            Show(cands, new[] { idx });
            return true;
        }

        internal bool PickMany(IEnumerable<IGH_Goo> goos, List<SmPick.Candidate> cands, string what,
            bool allowEmpty, out List<Point3d> hints)
        {
            hints = new List<Point3d>();
            var idx = new List<int>();
            // Null items are skipped. The first item that fails to resolve stops the loop, and the
            // indices resolved so far stay highlighted.
            foreach (var g in goos.Where(g => g != null))
            {
                if (!SmPick.Resolve(g, cands, what, out var h, out int i, out var err))
                {
                    Show(cands, idx);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                    return false;
                }
                hints.Add(h); idx.Add(i);
            }
            if (hints.Count == 0 && !allowEmpty)
            {
                Show(cands, Array.Empty<int>());
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, Prompt(cands, what));
                return false;
            }
            // When empty input is allowed and nothing was given, every candidate is highlighted.
            Show(cands, idx.Count > 0 ? (IEnumerable<int>)idx : Enumerable.Range(0, cands.Count));
            return true;
        }

        /// <summary>
        /// Lists the count and the valid index range, or reports that the part has no candidates.
        /// </summary>
        static string Prompt(List<SmPick.Candidate> cands, string what) => cands.Count > 0
            ? string.Format(CultureInfo.CurrentCulture, "Chưa chỉ {0}: {1} ứng viên, số 0…{2} hiện trên viewport khi chọn component (nối number slider), hoặc gõ hướng \"-Y\", hoặc điểm/curve.",
                what, cands.Count, cands.Count - 1)
            : $"Chưa chỉ {what} (không tìm thấy ứng viên nào trên khối).";

        /// <summary>Vẽ số + gạch phía thoát lên viewport — lý do chọn là nhìn thấy được.</summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            List<SmPick.Candidate> cands; HashSet<int> picked;
            // Copies are taken under the lock so that drawing runs without holding it.
            lock (_gate) { cands = _candidates.ToList(); picked = new HashSet<int>(_picked); }
            if (cands.Count == 0) return;
            bool selected = Attributes != null && Attributes.Selected;
            // Đã chọn xong và component không được chọn: KHÔNG vẽ cả lưới ứng viên.
            if (!selected && picked.Count > 0) return;
            for (int i = 0; i < cands.Count; i++)
            {
                bool hot = picked.Contains(i);
                // Picked items are drawn OrangeRed with thicker strokes; others use the selection
                // wire colour or SteelBlue.
                var col = hot ? Color.OrangeRed : (selected ? args.WireColour_Selected : Color.SteelBlue);
                if (cands[i].Outline != null) args.Display.DrawCurve(cands[i].Outline, col, hot ? 3 : 1);
                args.Display.DrawLine(cands[i].Line, col, hot ? 4 : 2);
                // The label is pushed 2% of the line length along Outward, at least 0.001. For
                // example, a 50-unit line gives a 1-unit offset.
                double off = Math.Max(cands[i].Line.Length * 0.02, 0.001);
                args.Display.Draw2dText(i.ToString(CultureInfo.InvariantCulture), col, cands[i].Mid + cands[i].Outward * off, true, 16);
            }
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                var b = base.ClippingBox;
                // Each candidate line's box is merged in; an invalid base box is replaced by the
                // first line's box.
                lock (_gate) foreach (var c in _candidates) { var cb = c.Line.BoundingBox; b = b.IsValid ? BoundingBox.Union(b, cb) : cb; }
                return b;
            }
        }
    }
}
