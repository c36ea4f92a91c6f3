/*
 * Merges numbered parts that lie along the X axis into one stock tube and adds a remnant piece
 * that fills the tube out to the stock length. Build checks that every part is a Brep and joins
 * their bounding boxes. From the largest X plus the gap it works out how much of the stock is
 * used, and appends a remnant item when stock is left over. Remnant makes the leftover segment in
 * one of two ways. For a round profile it builds a cylinder or pipe from the profile sizes.
 * Otherwise it extrudes the largest cross-section that FullestSection finds by slicing a sample
 * part. Oriented then rejects invalid results and turns inward-facing solids outward.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace ObnoRix.GH
{
    /// <summary>Gộp các chi tiết đã đánh số thành một ống phôi, thêm phần dư cuối ống.</summary>
    internal static class NumberedStockTube
    {
        /// <summary>
        /// The remnant item takes the stock tube name plus a fixed suffix.
        /// </summary>
        public static string RemnantName(string name) => name + "-DU";

        /// <summary>Trả về các chi tiết kèm phần dư; null nếu không gộp được.</summary>
        public static NumberedExportItem[] Build(IReadOnlyList<NumberedExportItem> parts, NumberedProfile profile, double stockLength,
            double tolerance, double gap, string name, List<string> warnings)
        {
            // This starts as an empty box and grows through Union with each part's tight box.
            var bounds = BoundingBox.Empty;
            Brep sample = null;
            foreach (var part in parts)
            {
                foreach (var geometry in part.Geometry)
                {
                    if (!(geometry is Brep brep))
                    {
                        // A single non-Brep geometry in any part stops the whole merge and returns
                        // null.
                        warnings.Add(name + ": " + part.Label + " không phải Brep (mesh/curve) — không gộp được thành một ống phôi, renvabex từng chi tiết.");
                        return null;
                    }
                    // The first Brep found is kept as the sample for slicing when the profile is
                    // not round.
                    if (sample == null) sample = brep;
                    bounds.Union(brep.GetBoundingBox(true));
                }
            }
            // Returns null when the parts hold no geometry at all.
            if (sample == null || !bounds.IsValid) return null;

            var result = new List<NumberedExportItem>(parts);
            // For example, if the parts end at X 2950 with a gap of 5, used is 2955; a stock
            // length of 3000 then leaves a remnant from 2955 to 3000.
            double used = bounds.Max.X + gap;
            // A stock length at or below tolerance means no remnant is wanted, and a leftover
            // within tolerance is skipped too. In both cases the parts come back without a
            // remnant.
            if (stockLength > tolerance && stockLength - used > tolerance)
            {
                var remnant = Remnant(sample, profile, used, stockLength, tolerance);
                if (remnant == null)
                    warnings.Add($"{name}: không dựng được phần dư {used:0.##}..{stockLength:0.##} (tiết diện {profile?.Name ?? "?"}) — ống phôi thiếu đoạn dư.");
                else
                    result.Add(new NumberedExportItem(RemnantName(name), new GeometryBase[] { remnant }, remnant.GetBoundingBox(true).Center));
            }
            return result.ToArray();
        }

        /// <summary>Dựng đoạn ống từ x0 đến x1 dọc trục X: ống tròn theo tiết diện, còn lại đùn mặt cắt lớn nhất của mẫu.</summary>
        internal static Brep Remnant(Brep sample, NumberedProfile profile, double x0, double x1, double tolerance)
        {
            double length = x1 - x0;
            // Written as a negated comparison, so a NaN length is rejected as well.
            if (!(length > tolerance)) return null;

            if (profile != null && profile.Round)
            {
                // A is read as the outer diameter and B as the wall thickness. With A 60 and B 3,
                // the outer radius is 30 and the inner radius is 27.
                double outer = profile.A / 2d;
                var cylinder = new Cylinder(new Circle(new Plane(new Point3d(x0, 0d, 0d), Vector3d.XAxis), outer), length);
                double inner = outer - profile.B;
                // If the wall is as thick as the radius or more, the inner radius drops to
                // tolerance or below and a solid cylinder is built instead of a pipe.
                var extrusion = inner > tolerance
                    ? Extrusion.CreatePipeExtrusion(cylinder, inner, true, true)
                    : Extrusion.CreateCylinderExtrusion(cylinder, true, true);
                return Oriented(extrusion?.ToBrep(true));
            }

            // at receives the X position where the chosen section was cut.
            var section = FullestSection(sample, tolerance, out double at);
            if (section == null) return null;
            // Moves the section from X = at to the start of the remnant so the extrusion begins at
            // x0.
            section.Translate(new Vector3d(x0 - at, 0d, 0d));
            var path = new LineCurve(new Point3d(x0, 0d, 0d), new Point3d(x1, 0d, 0d));
            return Oriented(section.Faces[0].CreateExtrusion(path, true));
        }

        /// <summary>Cắt chi tiết tại 9 vị trí dọc trục X, lấy mặt cắt có diện tích lớn nhất.</summary>
        private static Brep FullestSection(Brep part, double tolerance, out double at)
        {
            at = 0d;
            var bounds = part.GetBoundingBox(true);
            Brep best = null;
            double bestArea = 0d;
            for (int i = 1; i < 10; i++)
            {
                double x = bounds.Min.X + (bounds.Max.X - bounds.Min.X) * i / 10d;
                if (!Intersection.BrepPlane(part, new Plane(new Point3d(x, 0d, 0d), Vector3d.XAxis), tolerance, out Curve[] curves, out Point3d[] _)
                    || curves == null || curves.Length == 0)
                    continue;
                // The curves are joined with twice the tolerance to close small gaps, and only
                // closed loops are kept.
                var closed = Curve.JoinCurves(curves, 2d * tolerance).Where(c => c.IsClosed).ToArray();
                var faces = closed.Length == 0 ? null : Brep.CreatePlanarBreps(closed, tolerance);
                // A slice is skipped unless the loops form exactly one planar face.
                if (faces == null || faces.Length != 1) continue;
                using (var mass = AreaMassProperties.Compute(faces[0], true, false, false, false))
                {
                    double area = mass?.Area ?? 0d;
                    // On equal area the earlier slice wins.
                    if (area <= bestArea) continue;
                    bestArea = area;
                    best = faces[0];
                    at = x;
                }
            }
            return best;
        }

        private static Brep Oriented(Brep brep)
        {
            if (brep == null || !brep.IsValid) return null;
            // Inward-oriented solids are flipped so their normals point outward.
            if (brep.IsSolid && brep.SolidOrientation == BrepSolidOrientation.Inward) brep.Flip();
            return brep;
        }
    }
}
