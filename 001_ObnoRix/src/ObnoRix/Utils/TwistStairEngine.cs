/*
 * Rebuilds a 3D twisted stair wall from a plan curve and an unrolled drawing, which is the reverse
 * of flattening. Run drives a fixed order of steps. BuildPath turns the plan curve into line and
 * arc segments numbered by station, and BuildRegions turns the drawing into planar Breps.
 * SplitAndMapRegion cuts those Breps at segment boundaries and maps each piece onto a vertical
 * plane or a vertical surface of revolution, then BuildGuides and BuildJoints add helper curves
 * and joint heights. Every step shares one TwistStairOutcome, and later steps read the PathLength,
 * BaseZ and Segments that BuildPath writes, so the order matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using ToolCore.Blank;

namespace ObnoRix.Utils
{
    /// <summary>
    /// <para>
    /// Twist Stair (TwistStair) — triển khai cầu thang xoắn.
    /// </para>
    /// <para>
    /// Ngược Flatten: đi từ MẶT BẰNG (TopView Curve) và FLATTEN VIEW (hình trải phẳng)
    /// về các mảnh 3D. Tuyến mặt bằng được tách thành chuỗi đoạn thẳng/cung; hình trải
    /// bị cắt tại mỗi điểm đổi đoạn, mỗi mảnh được ánh xạ lên mặt đứng phẳng (đoạn thẳng)
    /// hoặc mặt tròn xoay đứng (đoạn cung) theo tham số trải (s dọc tuyến, z thẳng đứng).
    /// </para>
    /// </summary>
    public static class TwistStairEngine
    {
        /// <summary>
        /// Angle tolerance in degrees, converted to radians for ToArcsAndLines when a free-form
        /// plan segment is replaced by arcs and lines.
        /// </summary>
        private const double FreeformAngleToleranceDegrees = 5.0;

        /// <summary>
        /// Returns an outcome in every case and reports failures through Messages and the Report
        /// text; only cancellation checks and Classify can throw from here.
        /// </summary>
        public static TwistStairOutcome Run(TwistStairRequest request)
        {
            var o = new TwistStairOutcome();
            // A tolerance of zero or less falls back to 0.001.
            double tol = request.Tolerance > 0 ? request.Tolerance : 1e-3;

            // The first input check that fails ends the run, and Fail builds the report from a
            // blank request.
            if (request.TopCurve == null || !request.TopCurve.IsValid)
                return Fail(o, "TopView Curve rỗng hoặc không hợp lệ.");
            if (!request.TopStart.IsValid)
                return Fail(o, "Thiếu Original Point Top.");
            if (!request.FlatOrigin.IsValid)
                return Fail(o, "Thiếu Original Point Flatten.");
            if (!request.FlatPlane.IsValid)
                return Fail(o, "Flat Plane không hợp lệ.");

            // 1. Tuyến mặt bằng → chuỗi đoạn thẳng/cung có chiều dài trải
            if (!BuildPath(request, tol, o))
                return Finish(o, request);

            // 2. Flatten View → vùng phẳng
            var regions = BuildRegions(request, tol, o);
            // BuildRegions has already logged why no region was usable.
            if (regions.Count == 0)
                return Finish(o, request);
            o.RegionCount = regions.Count;

            // 3. Trục phát triển: s dọc tuyến, z thẳng đứng
            Plane flatPlane = request.FlatPlane;
            Point3d flatOrigin = request.FlatOrigin;
            // The union of all region boxes is used only to decide which way s grows.
            BoundingBox flatBb = BoundingBox.Empty;
            foreach (var r in regions)
                flatBb.Union(r.GetBoundingBox(true));
            // Along is FlatPlane.XAxis, reversed when the drawing's centre lies behind the origin,
            // so s increases into the drawing. Example: with the origin at x = 0 and the drawing
            // centred at x = -20, dir is -1 and a point at x = -5 gets s = 5.
            double dir = (flatBb.Center - flatOrigin) * flatPlane.XAxis > 0 ? 1.0 : -1.0;
            var dev = new DevelopedFrame(
                flatOrigin,
                flatPlane.XAxis * dir,
                flatPlane.YAxis,
                flatPlane.ZAxis);

            // 4. Chia hình trải thành mảnh; ánh xạ ngược từng mảnh
            var segs = o.Segments;
            double pathLength = o.PathLength;
            // Each region is split and mapped on its own, and its pieces accumulate in o.Pieces
            // tagged with the region index.
            for (int r = 0; r < regions.Count; r++)
                SplitAndMapRegion(regions[r], r, dev, segs, tol, request.SliverArea, o);

            // Orders pieces by segment, then by region, then by starting station, so the result
            // reads along the path.
            o.Pieces.Sort((a, b) => a.Segment != b.Segment ? a.Segment.CompareTo(b.Segment) :
                a.Region != b.Region ? a.Region.CompareTo(b.Region) : a.StartS.CompareTo(b.StartS));
            // Overhang is how far the drawing reaches before station 0 or beyond PathLength.
            // SegmentAt assigns those parts to the first or last segment, so they are mapped as
            // extensions of that segment.
            if (o.OverhangBefore > 10 * tol)
                Warn(o, string.Format(CultureInfo.InvariantCulture,
                    "Hình trải vượt TRƯỚC gốc {0:0.###} — phần đó được kéo dài theo đoạn đầu.", o.OverhangBefore));
            if (o.OverhangAfter > 10 * tol)
                Warn(o, string.Format(CultureInfo.InvariantCulture,
                    "Hình trải dài hơn tuyến {0:0.###} (tuyến {1:0.###}) — phần thừa được kéo dài theo đoạn cuối.", o.OverhangAfter, pathLength));
            // Slivers are only reported and stay in the result.
            var slivers = o.Pieces.Where(p => p.IsSliver).ToList();
            if (slivers.Count > 0)
                Warn(o, "Có " + slivers.Count.ToString() + " mảnh vụn (diện tích ≤ tol) — vẫn giữ trong kết quả: " +
                    string.Join(", ", slivers.Select(p => string.Format(CultureInfo.InvariantCulture,
                        "đoạn {0} diện tích {1:0.####}", p.Segment, p.Area))) + ".");

            // 5. Đường cắt, đường trải của tuyến và mối nối
            BuildGuides(regions, dev, segs, o);
            BuildJoints(request.FlatCurves, dev, segs, tol, o);

            // 6. Nối các mảnh thành khối lớn
            var surfaces = o.Pieces.Where(p => p.Ok).Select(p => p.Surface!).ToList();
            if (surfaces.Count > 0)
            {
                var joined = Brep.JoinBreps(surfaces, tol);
                // When joining returns null, the separate surfaces are added as they are.
                o.Joined.AddRange(joined ?? surfaces.ToArray());
            }

            return Finish(o, request);
        }

        /// <summary>
        /// Builds the ordered chain of segments. It orients the curve from TopStart, flattens it to
        /// the height of its start, breaks it into pieces, replaces free-form pieces with arcs and
        /// lines, and gives each segment its index and start station. It returns false after
        /// logging an Error when projection or approximation fails or no usable segment remains.
        /// </summary>
        private static bool BuildPath(TwistStairRequest request, double tol, TwistStairOutcome outcome)
        {
            // Works on a copy, so the caller's curve is neither reoriented nor projected.
            Curve curve = request.TopCurve.DuplicateCurve();
            Point3d start = request.TopStart;

            // Tuyến bắt đầu từ đầu gần PtTop nhất (vòng kín: đặt đường nối tại điểm gần nhất)
            if (curve.IsClosed)
            {
                // For a closed curve the seam moves to the point nearest TopStart, which places
                // station 0 there.
                if (curve.ClosestPoint(start, out double seam))
                    curve.ChangeClosedCurveSeam(seam);
            }
            else if (Horizontal(curve.PointAtEnd, start) < Horizontal(curve.PointAtStart, start))
            {
                // An open curve is reversed when its end is horizontally nearer to TopStart, so
                // the path starts at the nearer end.
                curve.Reverse();
            }

            // The gap is measured in plan only; a large gap produces a warning but the run
            // continues.
            double gap = Horizontal(curve.PointAtStart, start);
            if (gap > tol)
                Warn(outcome, string.Format(CultureInfo.InvariantCulture,
                    "PtTop cách đầu tuyến {0:0.###} (mặt bằng) — tuyến bắt đầu từ đầu gần PtTop nhất.", gap));

            // BaseZ is the Z of the start point, and every mapped height is measured from it.
            outcome.BaseZ = curve.PointAtStart.Z;
            var basePlane = new Plane(new Point3d(0, 0, outcome.BaseZ), Vector3d.ZAxis);
            // A curve that is not in the horizontal plane at BaseZ is projected onto it.
            // Projection changes the length and therefore every station, so the warning reports
            // the length before and after.
            if (!curve.IsInPlane(basePlane, tol))
            {
                double len0 = curve.GetLength();
                Curve? proj = Curve.ProjectToPlane(curve, basePlane);
                if (proj is null)
                {
                    Error(outcome, "Không chiếu được TopView Curve về mặt bằng.");
                    return false;
                }
                curve = proj;
                Warn(outcome, string.Format(CultureInfo.InvariantCulture,
                    "TopView Curve không nằm ngang — đã chiếu về mặt bằng Z = {0:0.###} (dài {1:0.###} → {2:0.###}).",
                    outcome.BaseZ, len0, curve.GetLength()));
            }

            // Falls back to the whole curve when it yields no sub-segments.
            Curve[] pieces = curve.DuplicateSegments();
            if (pieces == null || pieces.Length == 0)
                pieces = new[] { curve };

            // station is the running length along the path, and each segment starts where the
            // previous one ended.
            double station = 0;
            int freeformCount = 0;
            double lengthDrift = 0;
            foreach (var piece in pieces)
            {
                double len = piece.GetLength();
                // Pieces no longer than tol are dropped, so their length never enters the
                // stations.
                if (len <= tol)
                {
                    Remark(outcome, string.Format(CultureInfo.InvariantCulture,
                        "Bỏ đoạn tuyến dài {0:0.######} (≤ dung sai).", len));
                    continue;
                }

                List<Curve> parts;
                if (piece.IsLinear(tol) || piece.TryGetArc(out _, tol))
                {
                    parts = new List<Curve> { piece };
                }
                else
                {
                    // Đoạn tự do: xấp xỉ bằng chuỗi cung/thẳng trong dung sai
                    PolyCurve? approx = piece.ToArcsAndLines(tol, RhinoMath.ToRadians(FreeformAngleToleranceDegrees), 0, 0);
                    if (approx is null)
                    {
                        Error(outcome, "Không xấp xỉ được đoạn tuyến tự do bằng cung/thẳng.");
                        return false;
                    }
                    parts = approx.Explode().ToList();
                    freeformCount++;
                    // Drift adds up, for each free-form piece, the absolute difference between its
                    // length and the length of its approximation.
                    lengthDrift += Math.Abs(parts.Sum(p => p.GetLength()) - len);
                }

                // Only the first segment from each plan piece starts at a joint; segments that
                // come from arc halving or from free-form approximation continue it. BuildJoints
                // places joints only at these starts, and Finish marks the other segments.
                bool startsAtJoint = true;
                foreach (var part in parts)
                {
                    foreach (var seg in Classify(part, tol))
                    {
                        seg.Start = station;
                        seg.Index = outcome.Segments.Count;
                        seg.StartsAtJoint = startsAtJoint;
                        startsAtJoint = false;
                        station += seg.Length;
                        outcome.Segments.Add(seg);
                    }
                }
            }

            if (outcome.Segments.Count == 0)
            {
                Error(outcome, "TopView Curve không có đoạn nào dài hơn dung sai.");
                return false;
            }

            // PathLength equals the sum of all kept segment lengths.
            outcome.PathLength = station;
            if (freeformCount > 0)
                Remark(outcome, string.Format(CultureInfo.InvariantCulture,
                    "{0} đoạn tự do được thay bằng chuỗi cung/thẳng trong dung sai {1} (lệch chiều dài {2:0.######}).",
                    freeformCount, tol, lengthDrift));
            return true;
        }

        /// <summary>
        /// Phân loại một đoạn tuyến: đường thẳng trả về nguyên; cung dài hơn nửa vòng
        /// được chia đều thành các cung không quá nửa vòng.
        /// </summary>
        private static IEnumerable<TwistStairSegment> Classify(Curve c, double tol)
        {
            // A curve that is straight within tol becomes one Line between its end points, which
            // drops any small deviation.
            if (c.IsLinear(tol))
            {
                var line = new Line(c.PointAtStart, c.PointAtEnd);
                yield return new TwistStairSegment { Line = line, Length = line.Length };
                yield break;
            }

            // Callers pass only pieces that passed the line or arc test or that came from
            // ToArcsAndLines.
            if (!c.TryGetArc(out Arc arc, tol))
                throw new InvalidOperationException("Đoạn tuyến không phải thẳng hay cung.");

            // Arcs longer than a half turn are split into ceil(angle/π) equal parts, so no part
            // exceeds π; the 1e-9 slack keeps an exact half turn whole. Example: 270° is 1.5π,
            // which gives 2 parts of 135°, and a full circle gives 2 half circles.
            int parts = arc.Angle > Math.PI + 1e-9 ? (int)Math.Ceiling(arc.Angle / Math.PI) : 1;
            Interval dom = arc.AngleDomain;
            for (int i = 0; i < parts; i++)
            {
                // Arc is a struct, so each part is a copy trimmed to its share of the angle
                // domain.
                Arc part = arc;
                part.Trim(new Interval(dom.ParameterAt((double)i / parts), dom.ParameterAt((double)(i + 1) / parts)));
                yield return new TwistStairSegment { IsArc = true, Arc = part, Length = part.Length };
            }
        }

        /// <summary>
        /// Distance in the XY plane only; Z is ignored.
        /// </summary>
        private static double Horizontal(Point3d a, Point3d b)
        {
            return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }

        /// <summary>
        /// Keeps valid curves that lie in a plane parallel to FlatPlane and are closed or can be
        /// closed within tol, then builds planar Breps from them. A curve that is out of plane logs
        /// an Error, but the other curves are still used.
        /// </summary>
        private static List<Brep> BuildRegions(TwistStairRequest request, double tol, TwistStairOutcome outcome)
        {
            var closed = new List<Curve>();
            Vector3d normal = request.FlatPlane.ZAxis;
            for (int i = 0; i < request.FlatCurves.Count; i++)
            {
                Curve src = request.FlatCurves[i];
                if (src == null || !src.IsValid)
                {
                    Warn(outcome, "Flatten View: curve " + i.ToString() + " không hợp lệ — bỏ qua.");
                    continue;
                }

                Curve dup = src.DuplicateCurve();
                // The plane test goes through the curve's own start point, so curves offset from
                // FlatPlane along its normal are accepted.
                if (!dup.IsInPlane(new Plane(dup.PointAtStart, normal), tol))
                    Error(outcome, "Flatten View: curve " + i.ToString() + " không nằm trong mặt phẳng song song Flat Plane.");
                else if (!dup.IsClosed && !dup.MakeClosed(tol))
                    Warn(outcome, "Flatten View: curve " + i.ToString() + " hở, không đóng được trong dung sai — bỏ qua.");
                else
                    closed.Add(dup);
            }

            if (closed.Count == 0)
            {
                Error(outcome, "Flatten View không có đường kín nào dùng được.");
                return new List<Brep>();
            }

            // CreatePlanarBreps can nest curves into faces with holes, so the number of regions
            // may differ from the number of curves.
            Brep[] breps = Brep.CreatePlanarBreps(closed, tol);
            if (breps == null || breps.Length == 0)
            {
                Error(outcome, "Không dựng được mặt phẳng từ Flatten View.");
                return new List<Brep>();
            }
            return breps.ToList();
        }

        private static void SplitAndMapRegion(Brep region, int regionIndex, DevelopedFrame dev, List<TwistStairSegment> segs, double tol, double sliverArea, TwistStairOutcome outcome)
        {
            // X and Y coordinates in devPlane are s and z, so bounding boxes taken in it give
            // station and height ranges directly.
            var devPlane = new Plane(dev.Origin, dev.Along, dev.Up);
            BoundingBox box = region.GetBoundingBox(devPlane);
            double minS = box.Min.X;
            double maxS = box.Max.X;
            double midZ = (box.Min.Y + box.Max.Y) / 2;
            // size is larger than the region, so each square cutting plane of half-width size
            // covers it fully.
            double size = region.GetBoundingBox(true).Diagonal.Length + 1;
            // Overhang keeps the maximum over all regions; a negative minS means the drawing
            // begins before station 0.
            outcome.OverhangBefore = Math.Max(outcome.OverhangBefore, -minS);
            outcome.OverhangAfter = Math.Max(outcome.OverhangAfter, maxS - outcome.PathLength);

            // Barrier đứng tại mỗi điểm đổi đoạn nằm trong hình trải
            var cuts = new List<(double, Brep)>();
            // basePoint lies on the region's own plane, which can be offset from dev.Origin along
            // Normal.
            Point3d basePoint = dev.OriginOnPlaneOf(region.GetBoundingBox(true).Center);
            // Segment 0 needs no cut. A boundary gets a barrier only when it lies inside the
            // region's s range by more than tol.
            for (int i = 1; i < segs.Count; i++)
            {
                double s = segs[i].Start;
                if (s <= minS + tol || s >= maxS - tol)
                    continue;
                Point3d p = basePoint;
                // Moves the point to station s and mid-height within its plane. The barrier is
                // spanned by Up and Normal, so it stands perpendicular to Along at that station.
                p += dev.Along * (s - dev.S(p)) + dev.Up * (midZ - dev.Z(p));
                var cutPlane = new Plane(p, dev.Up, dev.Normal);
                cuts.Add((s, new PlaneSurface(cutPlane, new Interval(-size, size), new Interval(-size, size)).ToBrep()));
            }

            var pieces = new List<Brep>();
            SplitByBisection(region.DuplicateBrep(), cuts, devPlane, tol, pieces, outcome);
            foreach (var flat in pieces)
            {
                BlankCancellation.ThrowIfRequested();
                BoundingBox pb = flat.GetBoundingBox(devPlane);
                // Each piece goes to the segment that contains its middle station.
                double midS = (pb.Min.X + pb.Max.X) / 2;
                int segIndex = SegmentAt(segs, midS);
                var piece = new TwistStairPiece
                {
                    Segment = segIndex,
                    Region = regionIndex,
                    Flat = flat,
                    StartS = pb.Min.X,
                    EndS = pb.Max.X,
                    Area = AreaMassProperties.Compute(flat)?.Area ?? 0,
                };
                piece.IsSliver = piece.Area <= sliverArea;
                // MapPiece may return null after logging an Error; the piece is added either way.
                piece.Surface = MapPiece(flat, segs[segIndex], dev, tol, outcome, piece);
                outcome.Pieces.Add(piece);
            }
        }

        /// <summary>
        /// Binary search for the last segment whose Start is at or below s, over indexes
        /// 1..Count-1, with 0 as the default. Stations before segs[1].Start, including negative
        /// overhang, give 0, and stations past the end give the last segment. Example: starts 0, 3,
        /// 7 and s = 5. At mid 1, 3 ≤ 5, so found = 1 and lo = 2; at mid 2, 7 &gt; 5, so hi = 1;
        /// the result is 1.
        /// </summary>
        private static int SegmentAt(List<TwistStairSegment> segs, double s)
        {
            int lo = 1;
            int hi = segs.Count - 1;
            int found = 0;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                if (s >= segs[mid].Start)
                {
                    found = mid;
                    lo = mid + 1;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return found;
        }

        /// <summary>
        /// Splits a piece at the middle one of the cuts still inside its station range, then passes
        /// the remaining cuts to every part, and each part keeps only the cuts within its own
        /// range. A piece with no cut inside it goes to output unchanged.
        /// </summary>
        private static void SplitByBisection(Brep piece, List<(double, Brep)> cuts, Plane frame, double tol, List<Brep> output, TwistStairOutcome outcome)
        {
            BlankCancellation.ThrowIfRequested();
            BoundingBox bb = piece.GetBoundingBox(frame);
            // A cut within tol of a piece's edge counts as outside, which stops a boundary that is
            // already cut from being split again.
            var inside = cuts.Where(c => c.Item1 > bb.Min.X + tol && c.Item1 < bb.Max.X - tol).ToList();
            if (inside.Count == 0)
            {
                output.Add(piece);
                return;
            }

            // Cuts are ordered by increasing s, so the middle element roughly halves the remaining
            // work.
            var (s, cutter) = inside[inside.Count / 2];
            inside.RemoveAt(inside.Count / 2);
            Brep[] parts = piece.Split(cutter, tol);
            if (parts == null || parts.Length == 0)
            {
                Warn(outcome, string.Format(CultureInfo.InvariantCulture, "Không cắt được hình trải tại s = {0:0.###}.", s));
                // After a failed split the cut is dropped and the same piece is tried with the
                // rest, so that boundary stays uncut and the run goes on.
                SplitByBisection(piece, inside, frame, tol, output, outcome);
                return;
            }
            foreach (var part in parts)
                SplitByBisection(part, inside, frame, tol, output, outcome);
        }

        /// <summary>
        /// Maps one flat piece onto the 3D surface of its segment. A line uses a rigid
        /// plane-to-plane transform; an arc has the piece's trims copied in (s, z) parameter space
        /// onto a revolved wall. The result is reoriented and then compared with the exact mapping,
        /// and null is returned with an Error on any failure.
        /// </summary>
        private static Brep? MapPiece(Brep flat, TwistStairSegment seg, DevelopedFrame dev, double tol, TwistStairOutcome outcome, TwistStairPiece piece)
        {
            // Splitting can leave several faces in one Brep, and such a piece is rejected.
            if (flat.Faces.Count != 1)
            {
                Error(outcome, "Đoạn " + seg.Index.ToString() + ": mảnh phẳng có " + flat.Faces.Count.ToString() + " mặt — không ánh xạ.");
                return null;
            }

            // Moves the origin along Normal onto the piece's own plane, so drawPlane contains the
            // piece and its x and y coordinates are s and z.
            Point3d planeOrigin = dev.OriginOnPlaneOf(flat.Vertices.Count > 0 ? flat.Vertices[0].Location : dev.Origin);
            var drawPlane = new Plane(planeOrigin, dev.Along, dev.Up);
            Vector3d up = Vector3d.ZAxis;
            Point3d segStart = seg.PointAt(seg.Start);
            segStart.Z = outcome.BaseZ;

            Brep? mapped;
            if (!seg.IsArc)
            {
                // Đoạn thẳng: đặt hình trải lên mặt đứng qua đoạn
                Vector3d tangent = seg.TangentAt(segStart);
                // Shifting the plane origin back by seg.Start along the tangent makes the plane's
                // x coordinate equal the station. Example: with seg.Start = 4, a drawing point at
                // s = 6, z = 2 lands at segStart + 2·tangent + 2·Z.
                var wallPlane = new Plane(segStart - tangent * seg.Start, tangent, up);
                mapped = flat.DuplicateBrep();
                if (!mapped.Transform(Transform.PlaneToPlane(drawPlane, wallPlane)))
                    mapped = null;
            }
            else
            {
                // Đoạn cung: chép đường cắt của hình trải lên mặt tròn xoay đứng cùng tham số
                double s0 = piece.StartS;
                double s1 = piece.EndS;
                BoundingBox box = flat.GetBoundingBox(drawPlane);
                // The margin widens the parameter rectangle past the piece. Example: width 10,
                // height 3 and tol 0.001 give max(0.01, 0.01) = 0.01.
                double margin = Math.Max(10 * tol, 0.001 * Math.Max(s1 - s0, box.Max.Y - box.Min.Y));
                // Slightly less than one circumference, so the widened wall never closes into a
                // full revolution.
                double fullTurn = 2 * Math.PI * seg.Arc.Radius * 0.999;
                if (s1 - s0 > fullTurn)
                {
                    Error(outcome, "Đoạn " + seg.Index.ToString() + ": phần hình trên cung dài hơn một vòng tròn — không ánh xạ.");
                    return null;
                }
                // Caps the margin so the widened span stays below fullTurn.
                margin = Math.Min(margin, (fullTurn - (s1 - s0)) / 2);
                s0 -= margin;
                s1 += margin;
                double z0 = box.Min.Y - margin;
                double z1 = box.Max.Y + margin;
                // A rectangle in drawPlane whose parameters equal s and z, enlarged by the margin
                // around the piece.
                var paramSurface = new PlaneSurface(drawPlane, new Interval(s0, s1), new Interval(z0, z1));
                // Trims the rectangle with the piece's boundary, which puts its trim curves in (s,
                // z) parameter space.
                Brep? trimmed = Brep.CreateTrimmedSurface(flat.Faces[0], paramSurface, tol);
                RevSurface? wall = WallOnArc(seg, outcome.BaseZ, s0, s1, z0, z1);
                // The wall has the same domains, so copying the trims puts each drawing point (s,
                // z) at station s and height z.
                mapped = trimmed != null && wall != null ? Brep.CopyTrimCurves(trimmed.Faces[0], wall, tol) : null;
            }

            if (mapped == null || !mapped.IsValid)
            {
                Error(outcome, "Đoạn " + seg.Index.ToString() + ": không dựng được mảnh (" + (seg.IsArc ? "cung" : "thẳng") + ") — mảnh bị loại.");
                return null;
            }

            OrientLikeDrawing(mapped, seg, dev, outcome.BaseZ);

            // Kiểm tra lệch so với ánh xạ giải tích tại trung điểm các cạnh
            double deviation = 0;
            foreach (BrepEdge edge in flat.Edges)
            {
                Point3d mid = edge.PointAt(edge.Domain.Mid);
                Point3d expected = seg.PointAt(dev.S(mid));
                expected.Z = outcome.BaseZ + dev.Z(mid);
                deviation = Math.Max(deviation, expected.DistanceTo(mapped.ClosestPoint(expected)));
            }
            // A piece that is off by more than ten tolerances is rejected even though a surface
            // was built.
            if (deviation > 10 * tol)
            {
                Error(outcome, string.Format(CultureInfo.InvariantCulture,
                    "Đoạn {0}: mảnh lệch {1:0.####} so với ánh xạ giải tích — mảnh bị loại.", seg.Index, deviation));
                return null;
            }
            return mapped;
        }

        /// <summary>
        /// Builds a vertical wall on the segment's arc. A vertical line at station uA, from vA to
        /// vB above baseZ, is revolved about the arc's axis through its centre by (uB − uA)/radius
        /// radians, which is the angle for that arc length. The domains are then reset to the
        /// station and height intervals. Example: radius 2, uA = 1 and uB = 4 give a 1.5 radian
        /// sweep.
        /// </summary>
        private static RevSurface? WallOnArc(TwistStairSegment seg, double baseZ, double uA, double uB, double vA, double vB)
        {
            Arc arc = seg.Arc;
            Vector3d axis = arc.Plane.ZAxis;
            var center = new Point3d(arc.Center.X, arc.Center.Y, baseZ);
            Point3d foot = seg.PointAt(uA);
            foot.Z = baseZ;
            RevSurface? wall = RevSurface.Create(
                new Line(foot + Vector3d.ZAxis * vA, foot + Vector3d.ZAxis * vB),
                new Line(center, center + axis),
                0,
                (uB - uA) / arc.Radius);
            if (wall == null)
                return null;
            wall.SetDomain(0, new Interval(uA, uB));
            wall.SetDomain(1, new Interval(vA, vB));
            return wall;
        }

        /// <summary>
        /// Flips the Brep when its normal at the face's parameter middle points away from the
        /// wanted side. The wanted side is tangent × Z, negated when (Along, Up, Normal) is
        /// left-handed, so the 3D face keeps the facing the drawing had.
        /// </summary>
        private static void OrientLikeDrawing(Brep brep, TwistStairSegment seg, DevelopedFrame dev, double baseZ)
        {
            BrepFace face = brep.Faces[0];
            double u = face.Domain(0).Mid;
            double v = face.Domain(1).Mid;
            Point3d point = face.PointAt(u, v);
            Vector3d faceNormal = face.NormalAt(u, v);
            double sign = Vector3d.CrossProduct(dev.Along, dev.Up) * dev.Normal >= 0 ? 1.0 : -1.0;
            Vector3d wanted = Vector3d.CrossProduct(seg.TangentAt(point), Vector3d.ZAxis) * sign;
            if (faceNormal * wanted < 0)
                brep.Flip();
        }

        /// <summary>
        /// Adds a vertical line at each segment boundary after the first, running from 10% below to
        /// 10% above the combined height of all regions, plus one line per segment at z = 0.
        /// Example: heights 0..30 give lines from -3 to 33. Run calls this only when there is at
        /// least one region, so the box is always set.
        /// </summary>
        private static void BuildGuides(List<Brep> regions, DevelopedFrame dev, List<TwistStairSegment> segs, TwistStairOutcome outcome)
        {
            BoundingBox box = default;
            bool hasBox = false;
            foreach (var region in regions)
            {
                BoundingBox rb = region.GetBoundingBox(new Plane(dev.Origin, dev.Along, dev.Up));
                if (!hasBox)
                {
                    box = rb;
                    hasBox = true;
                }
                else
                {
                    box.Union(rb);
                }
            }

            double height = box.Max.Y - box.Min.Y;
            double low = box.Min.Y - 0.1 * height;
            double high = box.Max.Y + 0.1 * height;
            for (int i = 1; i < segs.Count; i++)
                outcome.SplitLines.Add(new LineCurve(dev.At(segs[i].Start, low), dev.At(segs[i].Start, high)));
            foreach (var seg in segs)
                outcome.FlatSegmentLines.Add(new LineCurve(dev.At(seg.Start, 0), dev.At(seg.End, 0)));
        }

        /// <summary>
        /// Finds a top height at each joint station, which is the start of each plan piece plus the
        /// end of the path. A vertical probe at that station is intersected with every flat curve,
        /// and the highest hit becomes the joint height above BaseZ. Stations with no hit get no
        /// joint, so Index values stay consecutive.
        /// </summary>
        private static void BuildJoints(List<Curve> flatCurves, DevelopedFrame dev, List<TwistStairSegment> segs, double tol, TwistStairOutcome outcome)
        {
            var stations = new List<(double, TwistStairSegment)>();
            foreach (var seg in segs)
            {
                if (seg.StartsAtJoint)
                    stations.Add((seg.Start, seg));
            }
            // The end of the last segment is added as the final station.
            stations.Add((segs[segs.Count - 1].End, segs[segs.Count - 1]));

            BoundingBox bb = BoundingBox.Empty;
            foreach (var c in flatCurves)
            {
                if (c != null)
                    bb.Union(c.GetBoundingBox(true));
            }
            // reach exceeds the drawing size, so each probe crosses every curve at its station.
            double reach = bb.Diagonal.Length + 1;
            tol *= 10;

            // Đưa các đường trải về đúng mặt phẳng trải
            var onPlane = new List<Curve>();
            foreach (var c in flatCurves)
            {
                if (c == null)
                    continue;
                Curve dup = c.DuplicateCurve();
                // Moves each curve along Normal by its start point's offset, which puts it in the
                // plane through dev.Origin where the probes lie.
                dup.Translate(dev.Normal * -((c.PointAtStart - dev.Origin) * dev.Normal));
                onPlane.Add(dup);
            }

            foreach (var (s, seg) in stations)
            {
                BlankCancellation.ThrowIfRequested();
                var probe = new LineCurve(dev.At(s, -reach), dev.At(s, reach));
                double topZ = double.NegativeInfinity;
                foreach (var c in onPlane)
                {
                    CurveIntersections hits = Intersection.CurveCurve(probe, c, tol, tol);
                    if (hits == null)
                        continue;
                    foreach (IntersectionEvent hit in hits)
                    {
                        topZ = Math.Max(topZ, dev.Z(hit.PointA));
                        // For an overlap, the far end is considered as well.
                        if (hit.IsOverlap)
                            topZ = Math.Max(topZ, dev.Z(hit.PointA2));
                    }
                }

                if (!double.IsNegativeInfinity(topZ))
                {
                    // Plan position from the segment at that station, raised to the top height.
                    Point3d location = seg.PointAt(s);
                    location.Z = outcome.BaseZ + topZ;
                    outcome.Joints.Add(new TwistStairJoint
                    {
                        Index = outcome.Joints.Count,
                        S = s,
                        Location = location,
                        TopZ = location.Z,
                    });
                }
            }
        }

        /// <summary>
        /// Writes the text report: a status line, path and piece summaries, overhang lengths, the
        /// number of joined Breps, one line per segment with its piece count, joint heights, and
        /// every message with its level. Returns the outcome it was given.
        /// </summary>
        private static TwistStairOutcome Finish(TwistStairOutcome o, TwistStairRequest request)
        {
            var sb = new StringBuilder();
            var ci = CultureInfo.InvariantCulture;
            sb.AppendLine(o.Success ? "TwistStair: THÀNH CÔNG" : "TwistStair: CÓ LỖI — xem thông báo");
            sb.AppendLine(string.Format(ci, "Tuyến: {0} đoạn ({1} cung, {2} thẳng), dài {3:0.###}, Z nền {4:0.###}",
                o.Segments.Count, o.Segments.Count(s => s.IsArc), o.Segments.Count(s => !s.IsArc), o.PathLength, o.BaseZ));
            sb.AppendLine(string.Format(ci, "Hình trải: {0} vùng → {1} mảnh ({2} dựng được, {3} mảnh vụn ≤ {4})",
                o.RegionCount, o.Pieces.Count, o.Pieces.Count(p => p.Ok), o.Pieces.Count(p => p.IsSliver), request.SliverArea));
            // The overhang line appears only when some overhang is positive.
            if (o.OverhangBefore > 0 || o.OverhangAfter > 0)
                sb.AppendLine(string.Format(ci, "Kéo dài: trước gốc {0:0.###}, sau cuối tuyến {1:0.###}",
                    Math.Max(0, o.OverhangBefore), Math.Max(0, o.OverhangAfter)));
            sb.AppendLine("Brep nối: " + o.Joined.Count.ToString());
            foreach (var seg in o.Segments)
            {
                // Counts the pieces on this segment by matching indexes.
                int count = o.Pieces.Count(p => p.Segment == seg.Index);
                sb.AppendLine(string.Format(ci, "  đoạn {0,2} {1} s={2:0.###}..{3:0.###}{4} : {5} mảnh",
                    seg.Index,
                    seg.IsArc ? string.Format(ci, "cung R{0:0.###}", seg.Arc.Radius) : "thẳng",
                    seg.Start,
                    seg.End,
                    seg.StartsAtJoint ? "" : " (chia đôi cung)",
                    count));
            }
            foreach (var joint in o.Joints)
                sb.AppendLine(string.Format(ci, "  mối nối s={0:0.###}: cao độ đỉnh {1:0.##}", joint.S, joint.TopZ));
            foreach (var (level, text) in o.Messages)
                sb.AppendLine("[" + level.ToString() + "] " + text);
            o.Report = sb.ToString().TrimEnd();
            return o;
        }

        /// <summary>
        /// The report uses a default request, so the sliver threshold it shows is not the caller's
        /// value.
        /// </summary>
        private static TwistStairOutcome Fail(TwistStairOutcome o, string text)
        {
            Error(o, text);
            return Finish(o, new TwistStairRequest());
        }

        /// <summary>
        /// Messages keep their order of arrival, and Finish prints them in that order.
        /// </summary>
        private static void Error(TwistStairOutcome o, string text)
        {
            o.Messages.Add((FlattenMessageLevel.Error, text));
        }

        private static void Warn(TwistStairOutcome o, string text)
        {
            o.Messages.Add((FlattenMessageLevel.Warning, text));
        }

        private static void Remark(TwistStairOutcome o, string text)
        {
            o.Messages.Add((FlattenMessageLevel.Remark, text));
        }

        /// <summary>Khung trải: s dọc tuyến (Along), z thẳng đứng (Up), pháp tuyến mặt trải (Normal).</summary>
        private sealed class DevelopedFrame
        {
            public readonly Point3d Origin;
            public readonly Vector3d Along;
            public readonly Vector3d Up;
            public readonly Vector3d Normal;

            /// <summary>
            /// Stores unit vectors so S and Z return distances; Run passes the orthonormal axes of
            /// FlatPlane, with Along possibly reversed.
            /// </summary>
            public DevelopedFrame(Point3d origin, Vector3d along, Vector3d up, Vector3d normal)
            {
                Origin = origin;
                Along = along;
                Up = up;
                Normal = normal;
                Along.Unitize();
                Up.Unitize();
                Normal.Unitize();
            }

            /// <summary>
            /// Station of a point: its signed distance from Origin along Along.
            /// </summary>
            public double S(Point3d p) => (p - Origin) * Along;

            public double Z(Point3d p) => (p - Origin) * Up;

            /// <summary>
            /// Inverse of S and Z for points on the plane through Origin.
            /// </summary>
            public Point3d At(double s, double z) => Origin + Along * s + Up * z;

            /// <summary>
            /// Origin moved along Normal onto the plane through p that is parallel to the drawing
            /// plane.
            /// </summary>
            public Point3d OriginOnPlaneOf(Point3d p) => Origin + Normal * ((p - Origin) * Normal);
        }
    }
}
