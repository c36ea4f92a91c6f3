/*
 * Turns a flat pattern into DXF entities, writes them as R12 ASCII text, and reads and summarizes
 * such text so an export can be checked against what was built. Build copies each contour into
 * millimetre XY with the outer contour's min corner at the origin and emits circles as CIRCLE. It
 * breaks other curves into line and bulge-arc atoms that become polylines, checks each closed
 * polyline's area against its source curve, and orients the outer loop counter-clockwise and the
 * rest clockwise. It then adds bend lines, labels, optional derived entities and a geometry hash.
 * Write serializes any entity list, Read parses group-code pairs back into entities, and Summarize
 * on both lists feeds Compare, which reports count, length, closed-loop and extent mismatches.
 */
namespace ObnoRix.Utils.MetalDesign
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Rhino;
    using Rhino.Geometry;

    /// <summary>
    /// DXF làm cho máy cắt. Đơn vị mm, gốc tại góc min của biên ngoài. Biên ngoài renvabex trước rồi đến các lỗ;
    /// lỗ tròn là CIRCLE, các biên khác là POLYLINE có bulge cho cung. Mỗi đường gấp là một LINE trên lớp UP/DN,
    /// kèm nhãn góc và bán kính nếu bật.
    /// </summary>
    public static class SmDxf
    {
        /// <summary>Phiên bản DXF khi renvabex: R12 (AC1009), tiêu đề SECTION HEADER, bảng TABLE LAYER.</summary>
        public const string Version = "AC1009"; // R12 ASCII là tương thích nhất cho máy cắt đọc DXF

        /// <summary>
        /// Atom nhỏ hơn 1e-6 mm không renvabex ra, tránh đỉnh trùng làm máy nổi đoạn zero length.
        /// </summary>
        private const double ZeroLength = 1e-06;

        /// <summary>
        /// On the first failure, Error is set and the build returns early; entities added before
        /// that point stay in the list, so callers must check Error first.
        /// </summary>
        public static SmDxfBuild Build(SmPart part, SmDxfSettings settings)
        {
            SmDxfBuild build = new();
            SmFlatPattern pattern = part.Pattern;
            SmContour outer = pattern.Outer;
            if (outer == null)
            {
                build.Error = "Không có biên ngoài.";
                return build;
            }

            Transform xy = pattern.ToMmXY;
            // The outer curve is duplicated before transforming, so the pattern's own geometry is
            // not moved.
            GeometryBase outerXy = outer.Curve.DuplicateCurve();
            outerXy.Transform(xy);
            BoundingBox box = outerXy.GetBoundingBox(true);
            if (!box.IsValid)
            {
                build.Error = "Biên ngoài không có khung bao.";
                return build;
            }

            // The right operand is applied first: map to mm XY, then shift. Example: an outer box
            // min of (-12.5, 30) gives a shift of (12.5, -30), putting that corner at 0,0.
            Transform origin = Transform.Translation(-box.Min.X, -box.Min.Y, 0) * xy;
            build.Width = box.Max.X - box.Min.X;
            build.Height = box.Max.Y - box.Min.Y;
            // Tolerance is floored at ZeroLength, so a zero document tolerance still allows the
            // circle and linearity tests.
            double tol = Math.Max(pattern.DocToleranceMm, ZeroLength);
            SmLayerMap layers = settings.Layers;

            List<(SmContour Source, Curve Curve)> contours = new();
            foreach (SmContour contour in pattern.Contours)
            {
                Curve c = contour.Curve.DuplicateCurve();
                c.Transform(origin);
                contours.Add((contour, c));
            }

            // biên ngoài trước rồi mới đến lỗ, sắp ổn định theo khung bao, vì máy đọc lại theo thứ tự xuất
            foreach ((SmContour source, Curve curve) in contours
                .Where(c => c.Source.Role == SmContourRole.Outer)
                .Concat(contours.Where(c => c.Source.Role != SmContourRole.Outer).OrderBy(c =>
                    Math.Round(c.Curve.GetBoundingBox(true).Min.X, 3)).ThenBy(c => Math.Round(c.Curve.GetBoundingBox(true).Min.Y, 3)
                    ).ThenBy(c => Math.Round(c.Curve.GetLength(), 3))))
            {
                // Sort keys are rounded to 0.001 mm so float noise does not reorder contours; the
                // sort is stable, so exact ties keep pattern order.
                string layer = layers.For(source.Role);
                // Closed curves that fit a circle within tol become CIRCLE entities and skip the
                // area check and the orientation step.
                if (curve.IsClosed && curve.TryGetCircle(out Circle circle, tol))
                {
                    build.Entities.Add(new SmDxfEntity
                    {
                        Kind = SmDxfKind.Circle,
                        Layer = layer,
                        CX = circle.Center.X,
                        CY = circle.Center.Y,
                        R = circle.Radius
                    });
                    continue;
                }

                List<Atom> atoms = new();
                // Atomize appends straight and arc atoms and updates the approximation counters on
                // build.
                Atomize(curve, tol, settings.ArcToleranceMm, atoms, build);
                if (atoms.Count == 0)
                {
                    build.Error = "Không đổi được biên thành đoạn/cung.";
                    return build;
                }

                SmDxfEntity poly = ToPolyline(atoms, layer, curve.IsClosed);
                // This is the signed area of the rebuilt polyline, positive for counter-clockwise
                // loops; its magnitude is compared with the source curve's area.
                double area = SignedArea(poly.Vertices, poly.Closed);
                if (poly.Closed)
                {
                    double truth = AreaMassProperties.Compute(curve)?.Area ?? double.NaN;
                    // The allowance grows with curve length: arcTol·length·1.5 plus a relative
                    // 1e-6. Example: a 100 mm loop with arcTol 0.01 may differ by about 1.5 mm².
                    double allow = settings.ArcToleranceMm * curve.GetLength() * 1.5 + ZeroLength * Math.Abs(truth) + ZeroLength;
                    if (double.IsFinite(truth) && Math.Abs(Math.Abs(area) - truth) > allow)
                    {
                        build.Error = string.Format(Inv, "Tự kiểm DXF: diện tích biên dựng lại {0:0.####} mm² khác curve gốc {1:0.####} mm².", Math.Abs(area), truth);
                        return build;
                    }
                }

                bool wantsCcw = source.Role == SmContourRole.Outer;
                // The outer loop is made counter-clockwise and every other closed role clockwise;
                // open polylines keep their direction.
                if (poly.Closed && (area > 0) != wantsCcw) Reverse(poly);
                build.Entities.Add(poly);
            }

            // Bends are emitted in ordinal Id order, so the output and hash do not depend on list
            // order.
            foreach (SmBendMark mark in pattern.Bends.OrderBy(b => b.Id, StringComparer.Ordinal))
            {
                if (mark.Line == null) continue;
                Curve line = mark.Line.DuplicateCurve();
                line.Transform(origin);
                string bendLayer = mark.Direction >= 0 ? layers.BendUp : layers.BendDown;
                Point3d a = line.PointAtStart, b = line.PointAtEnd;
                build.Entities.Add(new SmDxfEntity { Kind = SmDxfKind.Line, Layer = bendLayer, X0 = a.X, Y0 = a.Y, X1 = b.X, Y1 = b.Y });
                if (settings.BendText)
                {
                    // chữ xoay theo đường gấp, giữ góc trong khoảng (-90, 90] để không bị lộn ngược
                    Vector3d dir = b - a;
                    if (dir.Unitize())
                    {
                        double deg = Math.Atan2(dir.Y, dir.X) * 180 / Math.PI;
                        // Atan2 gives (-180, 180]; the shifts fold this into (-90, 90] with a
                        // small margin for rounding. Example: a line at 135° becomes -45°, and one
                        // at -90° becomes 90°.
                        if (deg > 90.000000001) deg -= 180;
                        if (deg <= -89.999999999) deg += 180;
                        double theta = deg * Math.PI / 180;
                        Vector3d leftSide = new(-Math.Sin(theta), Math.Cos(theta), 0);
                        // The label sits at the line midpoint, offset 0.8 text heights to the left
                        // of the folded direction, e.g. 2.4 mm for 3 mm text.
                        Point3d at = 0.5 * (a + b) + 0.8 * settings.TextHeightMm * leftSide;

                        // Label example: Id B1, 90°, up, inside radius 1.5 gives "B1 90%%dUP
                        // R1.5", where %%d is the DXF degree-sign code; sharp bends omit the
                        // radius.
                        build.Entities.Add(new SmDxfEntity
                        {
                            Kind = SmDxfKind.Text,
                            Layer = bendLayer,
                            X0 = at.X,
                            Y0 = at.Y,
                            Height = settings.TextHeightMm,
                            Rotation = deg,
                            Text = mark.Id + " " + mark.AngleDeg.ToString("0.#", Inv) + "%%d" + (mark.Direction >= 0 ? "UP" : "DN")
                                   + (mark.Sharp ? "" : " R" + mark.InsideRadiusMm.ToString("0.##", Inv))
                        });
                    }
                }
            }

            if (settings.BendZones) foreach (SmBendMark mark in pattern.Bends.OrderBy(b => b.Id, StringComparer.Ordinal))
            {
                // Only regions readable as a polyline with at least four points are drawn; edges
                // 0→1 and 3→2 become two LINEs on the bend-zone layer, marked Derived.
                if (mark.Region == null || !mark.Region.TryGetPolyline(out Polyline region) || region.Count < 4) continue;
                region.Transform(origin);
                foreach ((Point3d a, Point3d b) in new[] { (region[0], region[1]), (region[3], region[2]) })
                {
                    build.Entities.Add(new SmDxfEntity
                    {
                        Kind = SmDxfKind.Line,
                        Layer = layers.BendZone,
                        X0 = a.X,
                        Y0 = a.Y,
                        X1 = b.X,
                        Y1 = b.Y,
                        Derived = true
                    });
                }
            }

            // The box corners come from pattern.TryBoundingBox for the part grain and get the same
            // origin transform as the contours.
            if (settings.BoundingBox && pattern.TryBoundingBox(part.Grain, out Rectangle3d bounds, out double bl, out double bw, out _))
            {
                SmDxfEntity poly = new()
                {
                    Kind = SmDxfKind.Polyline,
                    Layer = layers.BoundingBox,
                    Closed = true,
                    Derived = true,
                };
                for (int i = 0; i < 4; i++)
                {
                    Point3d pt = bounds.Corner(i);
                    pt.Transform(origin);
                    poly.Vertices.Add((pt.X, pt.Y, 0));
                }
                build.Entities.Add(poly);
            }

            if (settings.PartMark && part.PartId.Length > 0)
            {
                // The mark sits at the area centroid of the first contour in pattern order, or at
                // the middle of Width by Height when that fails.
                Point3d center = AreaMassProperties.Compute(contours[0].Curve)?.Centroid ?? new Point3d(build.Width / 2, build.Height / 2, 0);
                build.Entities.Add(new SmDxfEntity
                {
                    Kind = SmDxfKind.Text,
                    Layer = layers.Mark,
                    X0 = center.X,
                    Y0 = center.Y,
                    Height = settings.TextHeightMm,
                    Text = part.PartId + (part.Revision.Length > 0 ? " REV-" + part.Revision : "")
                });
            }

            // The hash is taken over the final entity list, so it reflects the emitted order.
            build.GeometryHash = Hash(build.Entities);
            return build;
        }

        /// <summary>
        /// Recursively turns a curve into atoms, trying exact forms before approximation: polycurve
        /// segments, polyline edges, an open straight curve, any curve that is a polyline, an open
        /// arc, then an arc-chain fit, and finally a fixed polyline.
        /// </summary>
        private static void Atomize(Curve curve, double tol, double arcTol, List<Atom> atoms, SmDxfBuild build)
        {
            if (curve is PolyCurve poly)
            {
                foreach (Curve seg in poly.Explode()) Atomize(seg, tol, arcTol, atoms, build);
                return;
            }
            if (curve is PolylineCurve polyline)
            {
                Polyline points = polyline.ToPolyline();
                for (int i = 0; i + 1 < points.Count; i++) AddLine(points[i], points[i + 1], atoms, build);
                return;
            }
            // Only open curves take the single-line shortcut.
            if (!curve.IsClosed && curve.IsLinear(tol)) { AddLine(curve.PointAtStart, curve.PointAtEnd, atoms, build); return; }
            if (curve.TryGetPolyline(out Polyline flat))
            {
                for (int i = 0; i + 1 < flat.Count; i++) AddLine(flat[i], flat[i + 1], atoms, build);
                return;
            }
            // The curve's own start, end and midpoint are passed, so the bulge sign follows the
            // curve direction rather than the arc's plane.
            if (!curve.IsClosed && curve.TryGetArc(out Arc nativeArc, tol))
            {
                AddArc(curve.PointAtStart, curve.PointAtEnd, curve.PointAt(curve.Domain.Mid), nativeArc, atoms, build);
                return;
            }

            ArcChainOptions opts = new() { Tolerance = arcTol, AllowLines = true, SplitAtInflection = true, Mode = ArcChainMode.Optimal, DocTolerance = Math.Min(tol, arcTol) };
            ArcChainResult chain = ArcChainEngine.Fit(curve, opts);
            // The chain fit is accepted only when it returns segments, stays within arcTol plus
            // 0.01% and did not loosen the tolerance; its segments are then atomized again.
            if (chain.Segments.Count > 0 && chain.MaxDeviation <= arcTol * 1.0001 && !chain.ToleranceRelaxed)
            {
                build.Approximated++;
                build.MaxApproxDeviationMm = Math.Max(build.MaxApproxDeviationMm, chain.MaxDeviation);
                foreach (Curve segment in chain.Segments) Atomize(segment, tol, arcTol, atoms, build);
                return;
            }

            // The fallback polyline uses arcTol chord error and a 2° angle limit; its deviation is
            // recorded as arcTol itself.
            PolylineCurve flatCurve = curve.ToPolyline(arcTol, RhinoMath.ToRadians(2), 0, 0);
            build.Approximated++;
            build.MaxApproxDeviationMm = Math.Max(build.MaxApproxDeviationMm, arcTol);
            Polyline flatPoints = flatCurve.ToPolyline();
            for (int i = 0; i + 1 < flatPoints.Count; i++) AddLine(flatPoints[i], flatPoints[i + 1], atoms, build);
        }

        private static void AddLine(Point3d a, Point3d b, List<Atom> atoms, SmDxfBuild build)
        {
            // Segments no longer than ZeroLength are dropped and counted instead of emitted.
            if (a.DistanceTo(b) <= ZeroLength) { build.DroppedTinySegments++; return; }
            atoms.Add(new Atom { P0 = a, P1 = b, Bulge = 0 });
        }

        private static void AddArc(Point3d a, Point3d b, Point3d mid, Arc arc, List<Atom> atoms, SmDxfBuild build)
        {
            // A near-zero chord is dropped only for arcs under 180°; a larger arc with matching
            // ends still has real length.
            if (a.DistanceTo(b) <= ZeroLength && arc.Angle < Math.PI) { build.DroppedTinySegments++; return; }
            // The Z of (mid − a) × (b − mid) is positive when a→mid→b turns counter-clockwise in
            // XY, which gives a positive DXF bulge.
            Vector3d ccw = Vector3d.CrossProduct(mid - a, b - mid);
            double sign = ccw.Z >= 0 ? 1 : -1;
            // Bulge is tan(angle/4); arcs over 180° are split at their middle into two halves of
            // tan(angle/8). Example: a 270° arc becomes two 135° pieces of bulge about 0.668,
            // while a semicircle stays one piece of bulge 1.
            if (arc.Angle > Math.PI + 1e-9)
            {
                Point3d passing = arc.PointAt(arc.AngleDomain.Mid);
                double b2 = Math.Tan(arc.Angle / 8) * sign;
                atoms.Add(new Atom { P0 = a, P1 = passing, Bulge = b2 });
                atoms.Add(new Atom { P0 = passing, P1 = b, Bulge = b2 });
            }
            else atoms.Add(new Atom { P0 = a, P1 = b, Bulge = Math.Tan(arc.Angle / 4) * sign });
        }

        private static SmDxfEntity ToPolyline(List<Atom> atoms, string layer, bool closed)
        {
            SmDxfEntity poly = new() { Kind = SmDxfKind.Polyline, Layer = layer, Closed = closed };
            // Each atom contributes its start point and the bulge of the segment leaving it; a
            // closed loop's last atom ends at the first vertex, so no extra vertex is added.
            foreach (Atom atom in atoms) poly.Vertices.Add((atom.P0.X, atom.P0.Y, atom.Bulge));
            // Open polylines get the last end point as a final vertex with bulge 0.
            if (!closed) poly.Vertices.Add((atoms[^1].P1.X, atoms[^1].P1.Y, 0));
            return poly;
        }

        /// <summary>
        /// Đổi chiều vòng biên kín giữ nguyên đoạn; bulge gắn vào đỉnh trước nên sau khi lật phải đổi dấu và dời một vị trí.
        /// </summary>
        private static void Reverse(SmDxfEntity poly)
        {
            List<(double X, double Y, double B)> old = poly.Vertices;
            int n = old.Count;
            // Example: A(b0), B(b1), C(b2) becomes A(−b2), C(−b1), B(−b0); the start vertex stays,
            // and each segment keeps its arc traversed backwards.
            List<(double X, double Y, double B)> flipped = new(n) { (old[0].X, old[0].Y, -old[n - 1].B) };
            for (int i = 1; i < n; i++) flipped.Add((old[n - i].X, old[n - i].Y, -old[n - i - 1].B));
            poly.Vertices = flipped;
        }

        public static double SignedArea(List<(double X, double Y, double B)> v, bool closed)
        {
            // Open or degenerate lists have no area.
            if (!closed || v.Count < 2) return 0;
            double area = 0;
            for (int i = 0; i < v.Count; i++)
            {
                var (x0, y0, b) = v[i];
                var (x1, y1, _) = v[(i + 1) % v.Count];
                // This is the shoelace term for the chord; bulged segments then add or remove
                // their circular-segment area ½r²(θ − sin θ), signed by the bulge.
                area += 0.5 * (x0 * y1 - x1 * y0);
                if (b != 0)
                {
                    // Example: bulge 1 on a chord of 2 gives θ = π and r = 1, adding π/2, the half
                    // disc beyond the chord.
                    double chord = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                    double span = 4 * Math.Atan(Math.Abs(b));
                    double radius = chord / (2 * Math.Sin(span / 2));
                    area += Math.Sign(b) * 0.5 * radius * radius * (span - Math.Sin(span));
                }
            }
            return area;
        }

        /// <summary>
        /// Dấu hình học: SHA-256 của loại, lớp và tọa độ làm tròn 4 chữ số theo thứ tự thực thể, lấy 10 byte đầu.
        /// Chữ và thực thể dẫn xuất không tính.
        /// </summary>
        public static string Hash(IEnumerable<SmDxfEntity> entities)
        {
            StringBuilder sb = new();
            // Text and Derived entities are skipped, so toggling labels, part marks, bend zones or
            // the bounding box leaves the hash unchanged.
            foreach (SmDxfEntity e in entities.Where(e => e.Kind != SmDxfKind.Text && !e.Derived))
            {
                sb.Append((int)e.Kind).Append('|').Append(e.Layer).Append('|');
                switch (e.Kind)
                {
                    case SmDxfKind.Line: sb.Append(F4(e.X0)).Append(',').Append(F4(e.Y0)).Append(',').Append(F4(e.X1)).Append(',').Append(F4(e.Y1)); break;
                    case SmDxfKind.Circle: sb.Append(F4(e.CX)).Append(',').Append(F4(e.CY)).Append(',').Append(F4(e.R)); break;
                    case SmDxfKind.Arc: sb.Append(F4(e.CX)).Append(',').Append(F4(e.CY)).Append(',').Append(F4(e.R)).Append(',').Append(F4(e.A0)).Append(',').Append(F4(e.A1)); break;
                    default:
                        sb.Append(e.Closed ? 'C' : 'O');
                        foreach ((double x, double y, double b) in e.Vertices) sb.Append(';').Append(F4(x)).Append(',').Append(F4(y)).Append(',').Append(F4(b));
                        break;
                }
                sb.Append('\n');
            }
            // Only the first 10 bytes are kept: 20 hex characters grouped as five blocks of four
            // joined by hyphens.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            string hex = Convert.ToHexString(hash, 0, 10);
            return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
        }

        /// <summary>
        /// Values below 5e-5 map to one fixed string, so -0.00001 and 0.00001 hash alike instead of
        /// giving -0.0000 and 0.0000.
        /// </summary>
        private static string F4(double v) => Math.Abs(v) < 5e-5 ? "0.0000" : v.ToString("F4", Inv);

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Write(IList<SmDxfEntity> entities, SmLayerMap layers)
        {
            StringBuilder w = new();
            // G writes a group code right-aligned in three characters followed by its value, each
            // ending in CRLF; N does the same for numbers via Num.
            void G(int code, string value) => w.Append(code.ToString(Inv).PadLeft(3)).Append("\r\n").Append(value).Append("\r\n");
            void N(int code, double value) => G(code, Num(value));

            SmDxfSummary sum = Summarize(entities);
            // Header extents come from Summarize over the same entities; an empty list gets a zero
            // box at the origin.
            BoundingBox box = sum.Box.IsValid ? sum.Box : new BoundingBox(Point3d.Origin, Point3d.Origin);
            G(0, "SECTION");
            G(2, "HEADER");
            G(9, "$ACADVER"); G(1, Version);
            G(9, "$INSBASE"); N(10, 0); N(20, 0); N(30, 0);
            G(9, "$EXTMIN"); N(10, box.Min.X); N(20, box.Min.Y); N(30, 0);
            G(9, "$EXTMAX"); N(10, box.Max.X); N(20, box.Max.Y); N(30, 0);
            G(0, "ENDSEC");

            G(0, "SECTION");
            G(2, "TABLES");
            // Bảng kiểu đường chỉ có CONTINUOUS, các lớp đều dùng kiểu này.
            G(0, "TABLE"); G(2, "LTYPE"); G(70, "1");
            G(0, "LTYPE"); G(2, "CONTINUOUS"); G(70, "0"); G(3, "Solid line"); G(72, "65"); G(73, "0"); N(40, 0);
            G(0, "ENDTAB");
            // Every layer from the map is declared whether used or not; Distinct removes exact
            // name-and-colour duplicates, and group 70 states the count written.
            List<(string Name, int Color)> used = layers.All().Distinct().ToList();
            G(0, "TABLE");
            G(2, "LAYER");
            G(70, used.Count.ToString(Inv));
            foreach ((string name, int color) in used)
            {
                G(0, "LAYER");
                G(2, name);
                G(70, "0");
                G(62, color.ToString(Inv));
                G(6, "CONTINUOUS");
            }
            G(0, "ENDTAB");
            G(0, "ENDSEC");

            G(0, "SECTION");
            G(2, "ENTITIES");
            foreach (SmDxfEntity e in entities)
            {
                switch (e.Kind)
                {
                    case SmDxfKind.Line:
                        G(0, "LINE"); G(8, e.Layer); N(10, e.X0); N(20, e.Y0); N(30, 0); N(11, e.X1); N(21, e.Y1); N(31, 0);
                        break;
                    case SmDxfKind.Circle:
                        G(0, "CIRCLE"); G(8, e.Layer); N(10, e.CX); N(20, e.CY); N(30, 0); N(40, e.R);
                        break;
                    case SmDxfKind.Arc:
                        G(0, "ARC"); G(8, e.Layer); N(10, e.CX); N(20, e.CY); N(30, 0); N(40, e.R); N(50, e.A0); N(51, e.A1);
                        break;
                    case SmDxfKind.Polyline:
                        // Group 66 = 1 says VERTEX records follow until SEQEND; the polyline's own
                        // point is a placeholder at 0,0,0, and bit 1 of group 70 marks it closed.
                        G(0, "POLYLINE"); G(8, e.Layer); G(66, "1"); N(10, 0); N(20, 0); N(30, 0);
                        G(70, e.Closed ? "1" : "0");
                        foreach ((double x, double y, double b) in e.Vertices)
                        {
                            G(0, "VERTEX"); G(8, e.Layer); N(10, x); N(20, y); N(30, 0);
                            // A zero bulge is omitted, which leaves that segment straight.
                            if (Math.Abs(b) > 1e-12) N(42, b);
                        }
                        G(0, "SEQEND"); G(8, e.Layer);
                        break;
                    case SmDxfKind.Text:
                        G(0, "TEXT"); G(8, e.Layer);
                        N(10, e.X0); N(20, e.Y0); N(30, 0);
                        N(40, e.Height); G(1, e.Text);
                        if (Math.Abs(e.Rotation) > 1e-9) N(50, e.Rotation);
                        G(72, "1"); N(11, e.X0); N(21, e.Y0); N(31, 0); // căn giữa theo điểm neo
                        break;
                }
            }
            G(0, "ENDSEC");
            G(0, "EOF");
            return w.ToString();
        }

        private static string Num(double v)
        {
            // Non-finite values are written as 0 and magnitudes under 5e-7 as 0.0, so numbers
            // written through N carry no NaN, infinity or negative zero; other values keep 1 to 6
            // decimals.
            if (!double.IsFinite(v)) v = 0;
            return Math.Abs(v) < 5e-7 ? "0.0" : v.ToString("0.0#####", Inv);
        }

        /// <summary>Đọc lại file kết xuất, không phụ thuộc nhánh dựng hình.</summary>
        public static List<SmDxfEntity> Read(string text, out List<string> layers, out string version)
        {
            layers = new List<string>();
            version = "";
            List<SmDxfEntity> entities = new();
            // Lines are taken in code/value pairs; parsing stops at the first code line that is
            // not an integer, so an odd or truncated file yields what was read up to that point.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            List<(int Code, string Value)> pairs = new();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, Inv, out int code)) break;
                pairs.Add((code, lines[i + 1].Trim()));
            }

            // Parser state: current receives entity fields, poly collects vertices, and vx, vy and
            // vb build the vertex in progress.
            string section = "", table = "";
            SmDxfEntity? current = null;
            SmDxfEntity? poly = null;
            bool inVertex = false;
            double vx = 0, vy = 0, vb = 0;
            string headerVar = "";

            // Every group code 0 calls EndVertex, so a vertex is committed when the next record
            // starts.
            void EndVertex()
            {
                if (inVertex && poly != null) poly.Vertices.Add((vx, vy, vb));
                inVertex = false;
                vx = vy = vb = 0;
            }

            for (int i = 0; i < pairs.Count; i++)
            {
                (int code, string value) = pairs[i];
                if (code == 0)
                {
                    EndVertex();
                    switch (value)
                    {
                        // A section's name is the value right after SECTION when that pair has
                        // code 2.
                        case "SECTION": section = i + 1 < pairs.Count && pairs[i + 1].Code == 2 ? pairs[i + 1].Value : ""; current = null; continue;
                        case "ENDSEC": section = ""; current = null; continue;
                    }
                    if (section == "TABLES")
                    {
                        // Inside TABLES only layer names are collected; other tables are skipped.
                        if (value == "TABLE") table = i + 1 < pairs.Count ? pairs[i + 1].Value : "";
                        else if (value == "LAYER" && table == "LAYER" && i + 1 < pairs.Count && pairs[i + 1].Code == 2) layers.Add(pairs[i + 1].Value);
                        continue;
                    }
                    if (section != "ENTITIES") continue;
                    switch (value)
                    {
                        case "LINE": current = new SmDxfEntity { Kind = SmDxfKind.Line }; entities.Add(current); break;
                        case "CIRCLE": current = new SmDxfEntity { Kind = SmDxfKind.Circle }; entities.Add(current); break;
                        case "ARC": current = new SmDxfEntity { Kind = SmDxfKind.Arc }; entities.Add(current); break;
                        case "TEXT": current = new SmDxfEntity { Kind = SmDxfKind.Text }; entities.Add(current); break;
                        // POLYLINE sets both poly and current, so its layer, flags and placeholder
                        // point go to the entity; VERTEX clears current so vertex codes go only to
                        // the vertex buffer.
                        case "POLYLINE": var p = new SmDxfEntity { Kind = SmDxfKind.Polyline }; poly = p; current = p; entities.Add(current); break;
                        case "VERTEX": current = null; inVertex = true; break;
                        case "SEQEND": current = null; poly = null; break;
                        default: current = null; break;
                    }
                    continue;
                }

                if (section == "HEADER")
                {
                    if (code == 9) headerVar = value;
                    else if (code == 1 && headerVar == "$ACADVER") version = value;
                    continue;
                }
                // Inside a vertex only position and bulge are kept; its layer and other codes are
                // ignored.
                if (inVertex)
                {
                    if (code == 10) vx = D(value);
                    else if (code == 20) vy = D(value);
                    else if (code == 42) vb = D(value);
                    continue;
                }
                if (current == null) continue;
                switch (code)
                {
                    // Codes are routed by kind: 10/20 are the start for LINE and TEXT but the
                    // centre otherwise, 40 is height for TEXT and radius otherwise, and 50 is
                    // rotation for TEXT and start angle otherwise.
                    case 70: if (current.Kind == SmDxfKind.Polyline) current.Closed = (int.Parse(value, Inv) & 1) == 1; break;
                    case 8: current.Layer = value; break;
                    case 10: if (current.Kind == SmDxfKind.Line || current.Kind == SmDxfKind.Text) current.X0 = D(value); else current.CX = D(value); break;
                    case 20: if (current.Kind == SmDxfKind.Line || current.Kind == SmDxfKind.Text) current.Y0 = D(value); else current.CY = D(value); break;
                    case 11: if (current.Kind == SmDxfKind.Line) current.X1 = D(value); break;
                    case 21: if (current.Kind == SmDxfKind.Line) current.Y1 = D(value); break;
                    case 40: if (current.Kind == SmDxfKind.Text) current.Height = D(value); else current.R = D(value); break;
                    case 50: if (current.Kind == SmDxfKind.Text) current.Rotation = D(value); else current.A0 = D(value); break;
                    case 51: current.A1 = D(value); break;
                    case 1: current.Text = value; break;
                }
            }
            EndVertex();
            return entities;
        }

        /// <summary>
        /// double.Parse with invariant culture throws on malformed numbers, which ends the whole
        /// read.
        /// </summary>
        private static double D(string s) => double.Parse(s, NumberStyles.Float, Inv);

        /// <summary>
        /// Tóm tắt không hình học: đếm thực thể theo lớp/kiểu, chiều dài từng lớp, số biên kín, và khung bao xét cả cung
        /// nguyên thủy lẫn cung trong bulge (phần phồng ra ngoài đỉnh). Chữ không tính.
        /// </summary>
        public static SmDxfSummary Summarize(IEnumerable<SmDxfEntity> entities)
        {
            SmDxfSummary s = new();
            // Grow widens the box to include a point; Box starts Empty, so the first point sets
            // it.
            void Grow(double x, double y) => s.Box.Union(new Point3d(x, y, 0));
            foreach (SmDxfEntity e in entities)
            {
                // Counts are keyed by layer and kind, e.g. SM_HOLE/Circle.
                string lane = e.Layer + "/" + e.Kind;
                s.Count[lane] = s.Count.TryGetValue(lane, out int n) ? n + 1 : 1;
                double len = 0;
                switch (e.Kind)
                {
                    case SmDxfKind.Line:
                        len = Math.Sqrt((e.X1 - e.X0) * (e.X1 - e.X0) + (e.Y1 - e.Y0) * (e.Y1 - e.Y0));
                        Grow(e.X0, e.Y0); Grow(e.X1, e.Y1);
                        break;
                    case SmDxfKind.Circle:
                        len = 2 * Math.PI * e.R;
                        Grow(e.CX - e.R, e.CY - e.R); Grow(e.CX + e.R, e.CY + e.R);
                        break;
                    case SmDxfKind.Arc:
                        // Sweep is normalised into [0, 360). Example: A0 350 and A1 10 give 20°.
                        // The box uses 33 sample points along the arc, not its exact extremes.
                        double sweep = ((e.A1 - e.A0) % 360 + 360) % 360;
                        len = sweep * Math.PI / 180 * e.R;
                        for (int k = 0; k <= 32; k++)
                        {
                            double th = (e.A0 + sweep * k / 32) * Math.PI / 180;
                            Grow(e.CX + e.R * Math.Cos(th), e.CY + e.R * Math.Sin(th));
                        }
                        break;
                    case SmDxfKind.Polyline:
                        {
                            int n2 = e.Vertices.Count;
                            // Closed polylines add the wrap-around segment from the last vertex
                            // back to the first.
                            int ends = e.Closed ? n2 : n2 - 1;
                            for (int i = 0; i < ends; i++)
                            {
                                var (x0, y0, b) = e.Vertices[i];
                                var (x1, y1, _) = e.Vertices[(i + 1) % n2];
                                double chord = Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0));
                                if (Math.Abs(b) < 1e-12)
                                {
                                    len += chord;
                                    Grow(x0, y0); Grow(x1, y1);
                                }
                                else
                                {
                                    // cung bulge: chiều dài theo bán kính, khung bao theo điểm lấy mẫu trên cung
                                    double span = 4 * Math.Atan(b);
                                    // Span = 4·atan(b) keeps the bulge sign. Example: bulge 1 on
                                    // chord 2 gives span π, radius 1 and length π.
                                    double radius = chord / (2 * Math.Sin(Math.Abs(span) / 2));
                                    len += Math.Abs(span) * radius;
                                    double mx = 0.5 * (x0 + x1), my = 0.5 * (y0 + y1);
                                    double ux = (x1 - x0) / chord, uy = (y1 - y0) / chord;
                                    // The centre lies on the chord normal (−uy, ux) at distance
                                    // r·cos(span/2), on the side set by the sign; for bulge 1 that
                                    // distance is 0 and the centre is the chord midpoint.
                                    double signedCM = radius * Math.Cos(Math.Abs(span) / 2) * Math.Sign(span);
                                    double cx = mx - uy * signedCM, cy = my + ux * signedCM;
                                    double start = Math.Atan2(y0 - cy, x0 - cx);
                                    for (int k = 0; k <= 32; k++)
                                    {
                                        double th = start + span * k / 32;
                                        Grow(cx + radius * Math.Cos(th), cy + radius * Math.Sin(th));
                                    }
                                }
                            }
                            if (e.Closed) s.Closed[e.Layer] = s.Closed.TryGetValue(e.Layer, out int c) ? c + 1 : 1;
                            break;
                        }
                    case SmDxfKind.Text: continue;         // nhãn không tính chiều dài lẫn khung bao
                }
                // Text never reaches this line, so labels add no Length entry for their layer.
                s.Length[e.Layer] = (s.Length.TryGetValue(e.Layer, out double t) ? t : 0) + len;
            }
            return s;
        }

        /// <summary>So tóm tắt mong đợi với kết quả đã đọc lại; chiều dài sai số 1e-4, khung bao sai số 1e-3, đếm khớp chính xác.</summary>
        public static List<string> Compare(SmDxfSummary expected, SmDxfSummary actual)
        {
            List<string> issues = new();
            // Keys from both sides are compared in ordinal order, with a missing key counting as
            // 0, so the issue list is repeatable.
            foreach (string lane in expected.Count.Keys.Union(actual.Count.Keys).OrderBy(k => k, StringComparer.Ordinal))
            {
                expected.Count.TryGetValue(lane, out int a); actual.Count.TryGetValue(lane, out int b);
                if (a != b) issues.Add(lane + ": " + a + " thực thể dự kiến, đọc lại " + b);
            }
            foreach (string lane in expected.Length.Keys.Union(actual.Length.Keys).OrderBy(k => k, StringComparer.Ordinal))
            {
                expected.Length.TryGetValue(lane, out double a); actual.Length.TryGetValue(lane, out double b);
                // Length tolerance is 1e-4 plus 1e-7 of the expected value. Example: 1000 mm
                // allows 2e-4 mm.
                if (Math.Abs(a - b) > 1e-4 + 1e-7 * Math.Abs(a)) issues.Add(lane + ": chiều dài " + a.ToString("0.######", Inv) + " mm, đọc lại " + b.ToString("0.######", Inv));
            }
            // No explicit order here; both dictionaries are sorted, so the union lists expected
            // keys first, then keys found only in actual.
            foreach (string lane in expected.Closed.Keys.Union(actual.Closed.Keys))
            {
                expected.Closed.TryGetValue(lane, out int a); actual.Closed.TryGetValue(lane, out int b);
                if (a != b) issues.Add(lane + ": " + a + " biên kín dự kiến, đọc lại " + b);
            }
            // Extents match when both are empty, or when the two corner distances sum to 1e-3 or
            // less.
            if (expected.Box.IsValid != actual.Box.IsValid
                || (expected.Box.IsValid && (expected.Box.Min.DistanceTo(actual.Box.Min) + expected.Box.Max.DistanceTo(actual.Box.Max)) > 1e-3))
                issues.Add("khung bao lệch");
            return issues;
        }

        /// <summary>
        /// One line or arc piece of a contour: bulge 0 is straight; otherwise it is tan(sweep/4),
        /// signed by turning direction, as stored on the start vertex of a DXF polyline.
        /// </summary>
        private struct Atom
        {
            public Point3d P0;
            public Point3d P1;
            public double Bulge;
        }
    }
}
