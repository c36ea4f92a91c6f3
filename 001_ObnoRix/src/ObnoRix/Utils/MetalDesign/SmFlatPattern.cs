using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Vai trò của một contour trong patten phẳng.
    /// </summary>
    public enum SmContourRole
    {
        /// <summary>Biên ngoài — đo kích thước blank.</summary>
        Outer,

        /// <summary>Lỗ tròn — vẫn là lỗ cắt.</summary>
        Hole,

        /// <summary>Lỗ dài (oblong).</summary>
        Slot,

        /// <summary>Contour cắt bên trong không phải lỗ tròn hay slot.</summary>
        Cutout,

        /// <summary>Đường dập — forming, không phải cutting; giữ tách riêng, không tính vào lỗ.</summary>
        Form,
    }

    /// <summary>
    /// Một contour của phôi.
    /// </summary>
    public sealed class SmContour
    {
        public SmContourRole Role = SmContourRole.Outer;

        /// <summary>Curve theo đơn vị tài liệu; đổi sang mm qua <see cref="SmFlatPattern.ToMmXY"/>.</summary>
        public Curve Curve = new LineCurve();

        /// <summary>
        /// Đường kính (lỗ tròn) hoặc bề rộng (slot), mm. NaN nếu không có ý nghĩa.
        /// </summary>
        public double SizeMm = double.NaN;

        /// <summary>Chiều dài tổng của slot (mm); NaN với contour khác.</summary>
        public double LengthMm = double.NaN;

        /// <summary>
        /// Deep copy: the curve is duplicated so edits to the copy never move the source geometry.
        /// </summary>
        public SmContour Duplicate() => new SmContour
        {
            Role = Role,
            Curve = Curve.DuplicateCurve(),
            SizeMm = SizeMm,
            LengthMm = LengthMm,
        };
    }

    /// <summary>
    /// Một đường gập đã quy đổi: mọi con số có đơn vị đều ở mm, góc ở độ.
    /// </summary>
    public sealed class SmBendMark
    {
        public string Id = "";
        public Curve? Line;

        public double AngleDeg;
        public double InsideRadiusMm;
        public bool Sharp;

        /// <summary>K-factor; NaN nếu không có.</summary>
        public double KFactor = double.NaN;

        /// <summary>
        /// Bề rộng kegaki (mm); NaN nếu không có.
        /// </summary>
        public double KegakiMm = double.NaN;

        /// <summary>Hướng gập: âm là "DOWN", còn lại là "UP".</summary>
        public int Direction = 1;
        /// <summary>
        /// Any negative Direction reads as "DOWN"; zero and positive both read as "UP".
        /// </summary>
        public string DirectionText => Direction < 0 ? "DOWN" : "UP";
        public double AllowanceMm;
        public double DeductionMm;

        /// <summary>
        /// Renvabex chú luật gập đã dùng.
        /// </summary>
        public string Rule = "";
        public SmProvenance Provenance;

        public Curve? Region;
        public bool MissingReliefAtStart;
        public bool MissingReliefAtEnd;

        public SmBendMark Duplicate()
        {
            // MemberwiseClone copies the value fields and strings; only the two curves need their
            // own copies.
            SmBendMark bendClone = (SmBendMark)MemberwiseClone();
            bendClone.Line = Line?.DuplicateCurve();
            bendClone.Region = Region?.DuplicateCurve();
            return bendClone;
        }

        /// <summary>
        /// Kegaki width wins over K-factor: when KegakiMm is set, the K value is not shown even if
        /// it is also set.
        /// </summary>
        public string Label(CultureInfo ci) =>
            string.Format(
                ci,
                "{0} · {1:0.##}° {2} · {3} · BA {4:0.###} · BD {5:0.###}",
                Id,
                AngleDeg,
                DirectionText,
                Sharp ? "góc sắc" : string.Format(ci, "R {0:0.###}", InsideRadiusMm),
                AllowanceMm,
                DeductionMm)
            + (double.IsNaN(KegakiMm)
                ? double.IsNaN(KFactor) ? "" : string.Format(ci, " · K {0:0.###}", KFactor)
                : string.Format(ci, " · kegaki {0:0.##}", KegakiMm))
            + (Rule.Length > 0 ? " · " + Rule : "");
    }

    /// <summary>
    /// Patten PHẲNG (phôi xếp phẳng) — đối tượng trung tâm của BOM sheet metal.
    /// Contour và đường gập lưu theo đơn vị tài liệu trên <see cref="Plane"/>; mọi số đo mm
    /// đều đi qua <see cref="ToMmXY"/>.
    /// </summary>
    public sealed class SmFlatPattern
    {
        public Plane Plane = Plane.WorldXY;

        /// <summary>Hệ số đổi đơn vị tài liệu → mm.</summary>
        public double UnitToMm = 1.0;

        /// <summary>Tên unit của tài liệu ("Millimeters", "Inches", …) — chỉ để báo cáo, không dùng để đổi.</summary>
        public string UnitName = "mm";

        public List<SmContour> Contours = new List<SmContour>();
        public List<SmBendMark> Bends = new List<SmBendMark>();

        /// <summary>
        /// Only the first Outer contour counts; any later Outer entries are ignored by sizing and
        /// bounding box.
        /// </summary>
        public SmContour? Outer => Contours.FirstOrDefault(c => c.Role == SmContourRole.Outer);
        /// <summary>
        /// Holes, slots and cutouts are inner cuts; Form contours are kept out so they are not
        /// counted as holes.
        /// </summary>
        public IEnumerable<SmContour> Inners => Contours.Where(c => c.Role != SmContourRole.Outer && c.Role != SmContourRole.Form);
        public IEnumerable<SmContour> Forms => Contours.Where(c => c.Role == SmContourRole.Form);

        public double ThicknessMm;

        /// <summary>Diện tích phôi phẳng, mm² (NaN nếu không đo được).</summary>
        public double FlatAreaMm2 = double.NaN;

        /// <summary>Thể tích vật 3D đã gập, mm³ (NaN nếu không có).</summary>
        public double FoldedVolumeMm3 = double.NaN;

        public double DocToleranceMm = 0.001;

        public string Source = "";
        public string RuleSummary = "";
        public string ProfileId = "";
        public string ProfileRevision = "";
        public bool ProfileIsSample;

        /// <summary>
        /// Biến đổi từ mặt phẳng phôi (đơn vị tài liệu) sang XY, đơn vị mm.
        /// </summary>
        public Transform ToMmXY => Transform.Scale(Point3d.Origin, UnitToMm)
                                   * Transform.PlaneToPlane(Plane, Plane.WorldXY);

        /// <summary>
        /// If ToMmXY cannot be inverted (for example UnitToMm is zero), the inverse stays at its
        /// default value.
        /// </summary>
        public Transform FromMmXY
        {
            get { ToMmXY.TryGetInverse(out var inverse); return inverse; }
        }

        /// <summary>
        /// Thể tích vật 3D đã gập nếu có; nếu không thì diện tích phôi phẳng × <see cref="ThicknessMm"/>.
        /// </summary>
        public double VolumeMm3 =>
            double.IsFinite(FoldedVolumeMm3) && FoldedVolumeMm3 > 0
                ? FoldedVolumeMm3
                : FlatAreaMm2 * ThicknessMm;

        /// <summary>Kích thước hộp bao theo trục X/Y của biên ngoài, mm.</summary>
        public (double Length, double Width) SizeMm()
        {
            var outer = Outer;
            if (outer == null) return (double.NaN, double.NaN);
            // The outline is copied before transforming so the stored document-unit curve is left
            // untouched.
            Curve c = outer.Curve.DuplicateCurve();
            c.Transform(ToMmXY);
            BoundingBox bb = c.GetBoundingBox(true);
            return (bb.Max.X - bb.Min.X, bb.Max.Y - bb.Min.Y);
        }

        public SmFlatPattern Duplicate()
        {
            // Contours and bends get new lists of copied items; the remaining fields come from
            // MemberwiseClone.
            SmFlatPattern pattern = (SmFlatPattern)MemberwiseClone();
            pattern.Contours = Contours.Select(c => c.Duplicate()).ToList();
            pattern.Bends = Bends.Select(b => b.Duplicate()).ToList();
            return pattern;
        }

        public override string ToString()
        {
            CultureInfo ci = CultureInfo.CurrentCulture;
            var (length, width) = SizeMm();
            int forms = Forms.Count();
            return string.Format(ci,
                "Phôi {0:0.##} × {1:0.##} mm · t {2:0.##} · {3} lỗ · {4} gập",
                length, width, ThicknessMm, Inners.Count(), Bends.Count)
                + (forms > 0 ? " · " + forms + " hình dập" : "");
        }

        /// <summary>
        /// Returns false when there is no outer contour or the measured box has zero size; on false
        /// the numbers are NaN and the box is Unset.
        /// </summary>
        public bool TryBoundingBox(Vector3d grain, out Rectangle3d box, out double lengthMm, out double widthMm, out double angleDeg)
        {
            box = Rectangle3d.Unset;
            lengthMm = widthMm = angleDeg = double.NaN;

            var outer = Outer;
            if (outer == null) return false;

            Curve c = outer.Curve.DuplicateCurve();
            c.Transform(ToMmXY);

            Plane plane;
            double width, height;

            // Có hướng vân: đo hộp bao theo hướng vân.
            // Không có: tìm hộp bao có diện tích nhỏ nhất.
            Vector3d measuredGrain = grain;
            // The grain is mapped into mm XY and flattened to Z = 0 so only its in-plane direction
            // counts.
            if (measuredGrain.IsValid && !measuredGrain.IsZero)
            {
                measuredGrain.Transform(ToMmXY);
                measuredGrain.Z = 0;
            }
            // Unitize fails on a zero or collapsed vector, so a grain normal to the blank falls
            // back to the smallest-area search.
            if (measuredGrain.IsValid && measuredGrain.Unitize())
            {
                // The Y axis is Z × grain, giving a right-handed frame in XY with the grain as X.
                var axis = new Plane(Point3d.Origin, measuredGrain, Vector3d.CrossProduct(Vector3d.ZAxis, measuredGrain));
                BoundingBox aligned = c.GetBoundingBox(axis);
                plane = new Plane(axis.PointAt(aligned.Min.X, aligned.Min.Y), axis.XAxis, axis.YAxis);
                width = aligned.Max.X - aligned.Min.X;
                height = aligned.Max.Y - aligned.Min.Y;
            }
            else
            {
                try
                {
                    FlatBoundingBoxEngine.Result result = FlatBoundingBoxEngine.Solve(
                        new List<GeometryBase> { c },
                        Plane.WorldXY,
                        Math.Max(DocToleranceMm, 1e-6),
                        1e-9);
                    plane = result.Box.Plane;
                    width = result.Box.Width;
                    height = result.Box.Height;
                }
                catch (ArgumentException)
                {
                    // Fallback: the axis-aligned box in mm XY is used when the solver rejects its
                    // input.
                    BoundingBox fallback = c.GetBoundingBox(true);
                    plane = new Plane(fallback.Min, Vector3d.XAxis, Vector3d.YAxis);
                    width = fallback.Max.X - fallback.Min.X;
                    height = fallback.Max.Y - fallback.Min.Y;
                }
            }

            // Written as !(x > 0) so NaN sizes also fail.
            if (!(width > 0.0) || !(height > 0.0))
                return false;
            Vector3d major = width >= height ? plane.XAxis : plane.YAxis;

            lengthMm = Math.Max(width, height);
            widthMm = Math.Min(width, height);
            // The angle of the long side is folded into (-90°, 90°]. For example, 135° becomes
            // -45° and -90° becomes 90°.
            angleDeg = Math.Atan2(major.Y, major.X) * 180.0 / Math.PI;
            if (angleDeg > 90 + 1e-9) angleDeg -= 180;
            if (angleDeg <= -90 + 1e-9) angleDeg += 180;

            // The rectangle is built in mm XY and then mapped back to document units on the
            // pattern plane.
            var unit = new Rectangle3d(plane, width, height);
            unit.Transform(FromMmXY);
            box = unit;
            return true;
        }

        /// <summary>
        /// Phân loại contour bên trong: lỗ tròn, slot hoặc cutout.
        /// </summary>
        public static SmContour ClassifyInner(Curve curve, double tolDoc, double unitToMm)
        {
            // Anything that is neither a circle nor an obround stays a Cutout with NaN sizes.
            var role = new SmContour { Role = SmContourRole.Cutout, Curve = curve };

            // Tròn: đo đường kính thực.
            if (curve.IsClosed && curve.TryGetCircle(out Circle circle, tolDoc))
            {
                role.Role = SmContourRole.Hole;
                // The stored size is the diameter in mm: a radius of 2.5 in document units with
                // unitToMm = 25.4 gives 127 mm.
                role.SizeMm = 2.0 * circle.Radius * unitToMm;
                return role;
            }

            // Slot: oblong = hai cung nửa tròn bán kính bằng nhau nối hai đoạn thẳng bằng nhau.
            if (TryObround(curve, tolDoc, out double width, out double length))
            {
                role.Role = SmContourRole.Slot;
                role.SizeMm = width * unitToMm;
                role.LengthMm = length * unitToMm;
            }
            return role;
        }

        private static bool TryObround(Curve curve, double tol, out double width, out double length)
        {
            width = length = double.NaN;
            if (!curve.IsClosed) return false;

            Curve[] segments = curve.DuplicateSegments();
            // An obround must have exactly four segments: two straight and two arcs. Any other
            // segment count is rejected.
            if (segments.Length != 4) return false;

            var arcs = new List<Arc>();
            var lines = new List<double>();
            foreach (Curve segment in segments)
            {
                if (segment.IsLinear(tol))
                {
                    lines.Add(segment.GetLength());
                    continue;
                }
                if (segment.TryGetArc(out Arc arc, tol)) arcs.Add(arc);
                else return false;
            }
            if (arcs.Count != 2 || lines.Count != 2) return false;
            if (Math.Abs(arcs[0].Radius - arcs[1].Radius) > tol) return false;
            // Each arc must be a half circle, to within 1e-3 rad.
            if (arcs.Any(a => Math.Abs(a.Angle - Math.PI) > 1e-3)) return false;
            if (Math.Abs(lines[0] - lines[1]) > tol) return false;

            width = 2.0 * arcs[0].Radius;
            // The total length is the straight run plus the two end caps. Straight segments of 40
            // with radius 5 give a width of 10 and a length of 50.
            length = lines[0] + width;
            return true;
        }

        /// <summary>
        /// Dựng patten từ curve phẳng thô (DXF/IGS).
        /// Biên ngoài là curve có diện tích phẳng lớn nhất; mọi curve khác là contour bên trong.
        /// </summary>
        public static SmFlatPattern? FromCurves(IEnumerable<Curve> curves, double thicknessMm,
                                                  double unitToMm, string unitName, double tolDoc,
                                                  out string error)
        {
            error = "";
            // Null and invalid curves are dropped; the rest are copied so the caller's curves are
            // never changed.
            var list = curves.Where(c => c != null && c.IsValid).Select(c => c.DuplicateCurve()).ToList();
            if (list.Count == 0) { error = "Không có curve hợp lệ nào."; return null; }

            // Closed planar curves are ranked by their area. Others fall back to the XY footprint
            // of their bounding box, with a tiny diagonal term so flat lines still rank.
            Curve outer = list.OrderByDescending(c =>
            {
                if (c.IsClosed && c.IsPlanar(tolDoc))
                {
                    double a = AreaMassProperties.Compute(c)?.Area ?? 0.0;
                    if (a > 0) return a;
                }
                var bb = c.GetBoundingBox(true);
                return bb.Diagonal.X * bb.Diagonal.Y + bb.Diagonal.Length * 1e-9;
            }).First();

            // If the outer curve is not planar, a plane is fitted to 33 samples from every curve,
            // and WorldXY is used if the fit fails.
            if (!outer.TryGetPlane(out Plane plane, Math.Max(tolDoc, 1e-9)))
            {
                var points = new List<Point3d>();
                foreach (Curve c in list)
                    for (int i = 0; i <= 32; i++)
                        points.Add(c.PointAt(c.Domain.ParameterAt(i / 32.0)));
                if (Plane.FitPlaneToPoints(points, out plane) != PlaneFitResult.Success)
                    plane = Plane.WorldXY;
            }
            Vector3d normal = plane.ZAxis;
            // The normal is flipped toward +Z, and the world X axis is projected into the plane so
            // the blank keeps a stable orientation. World Y is used when X is normal to the plane.
            if (normal * Vector3d.ZAxis < 0) normal = -normal;
            Vector3d xAxis = Vector3d.XAxis - (Vector3d.XAxis * normal) * normal;
            if (!xAxis.Unitize())
            {
                xAxis = Vector3d.YAxis - (Vector3d.YAxis * normal) * normal;
                xAxis.Unitize();
            }
            plane = new Plane(plane.Origin, xAxis, Vector3d.CrossProduct(normal, xAxis));

            Curve outerFlat = outer.DuplicateCurve();
            outerFlat.Transform(Transform.PlaneToPlane(plane, Plane.WorldXY));
            BoundingBox bbf = outerFlat.GetBoundingBox(true);
            // The origin moves to the outline's lower-left corner so flat coordinates start at
            // zero.
            plane.Origin = plane.PointAt(bbf.Min.X, bbf.Min.Y);

            var pattern = new SmFlatPattern
            {
                Plane = plane, UnitToMm = unitToMm, UnitName = unitName,
                ThicknessMm = thicknessMm, DocToleranceMm = Math.Max(tolDoc * unitToMm, 1e-6),
                Source = "Curves", RuleSummary = "tấm phẳng — không gập",
            };

            pattern.Contours.Add(new SmContour { Role = SmContourRole.Outer, Curve = outer });
            // Reference comparison: only the chosen curve is excluded, even if another curve has
            // the same shape.
            foreach (Curve c in list.Where(c => c != outer))
                pattern.Contours.Add(ClassifyInner(c, tolDoc, unitToMm));

            // Area is set only when the curves form exactly one planar face, so holes are
            // subtracted; otherwise it stays NaN.
            Brep[] faces = Brep.CreatePlanarBreps(list, tolDoc);
            if (faces != null && faces.Length == 1)
                pattern.FlatAreaMm2 = (AreaMassProperties.Compute(faces[0], true, false, false, false)?.Area
                                       ?? double.NaN) * unitToMm * unitToMm;
            return pattern;
        }
    }
}
