using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Linq;

namespace ObnoRix.Utils;

/// <summary>
/// Closed planar section regions from an intersected shape and the plate-module extrusion from
/// those regions. The extrusion first tries the "region + thickness" move - a planar-region
/// Extrusion - which carries every inner profile in one step; it can decline on near-degenerate
/// regions, so the offset (Brep.CreateFromOffsetFace) path below remains the fallback and accepts
/// only a result whose volume matches region area times thickness.
/// </summary>
internal static class PlateGeometry
{
    /// <summary>
    /// Module (panel) face kink threshold, degrees: boundary vertices over which an edge turns by
    /// more than this are split so each segment spans a smooth run.
    /// </summary>
    public const double KinkDegrees = 2.0;

    /// <summary>
    /// Closed loops of a (possibly open) intersection curve set: fragments joined, near-closed
    /// endpoints snapped, degenerate remainders dropped.
    /// </summary>
    /// <remarks>
    /// <paramref name="plane"/> is the cutting plane; pass it explicitly for cut shapes that are
    /// not level.
    /// </remarks>
    internal static List<Curve> SectionLoops(Brep brep, Plane plane, double tolerance)
    {
        List<Curve> loops = new();
        if (!Intersection.BrepPlane(brep, plane, tolerance, out var sections, out _) || sections == null || sections.Length == 0)
            return loops;
        // Joining uses a little more than twice the tolerance so that fragment ends which each sit
        // within tolerance of the plane can still meet.
        foreach (var fragment in Curve.JoinCurves(sections.Where(c => c != null && c.IsValid), tolerance * 2.1) ?? System.Array.Empty<Curve>())
        {
            if (fragment == null || !fragment.IsValid)
                continue;
            // Ends left apart by up to four tolerances are snapped shut; wider gaps stay open and
            // the fragment is dropped below.
            if (!fragment.IsClosed && fragment.PointAtStart.DistanceTo(fragment.PointAtEnd) <= tolerance * 4.0)
                fragment.MakeClosed(tolerance * 4.0);
            if (!fragment.IsClosed || System.Math.Abs(Area(fragment)) <= tolerance * tolerance)
                continue;        // an open arc or a sliver is not a region
            loops.Add(fragment);
        }
        return loops;
    }

    /// <summary>Enclosed area of a closed planar curve.</summary>
    internal static double Area(Curve closed)
    {
        using var props = AreaMassProperties.Compute(closed);
        return props?.Area ?? 0.0;
    }

    /// <summary>Area centroid of a closed planar curve, its bounding-box centre when that fails.</summary>
    internal static Point3d Centroid(Curve closed)
    {
        using var props = AreaMassProperties.Compute(closed);
        return props == null ? closed.GetBoundingBox(true).Center : props.Centroid;
    }

    /// <summary>
    /// Splits a curve at the parameters where its tangent turns by more than
    /// <see cref="KinkDegrees"/>; a closed curve whose seam is smooth is first re-seamed at its
    /// first kink so no piece straddles the seam.
    /// </summary>
    internal static List<Curve> SplitAtKinks(Curve curve)
    {
        double cosKink = System.Math.Cos(KinkDegrees * System.Math.PI / 180.0);
        var kinks = new List<double>();
        var domain = curve.Domain;
        double t = domain.T0;
        // Any G1 break is a candidate, reported at a near-zero angle threshold; only turns above
        // KinkDegrees are kept below. The next > t check stops the loop from stalling on a
        // repeated parameter.
        while (curve.GetNextDiscontinuity(Continuity.G1_continuous, t, domain.T1, System.Math.Cos(0.001), 0.01, out double next) && next > t)
        {
            var before = curve.DerivativeAt(next, 1, CurveEvaluationSide.Below)[1];
            var after = curve.DerivativeAt(next, 1, CurveEvaluationSide.Above)[1];
            // The end parameter is excluded because the domain end is added as a split bound
            // later.
            if (before.Unitize() && after.Unitize() && before * after < cosKink && next < domain.T1 - 1e-12)
                kinks.Add(next);
            t = next;
        }
        if (kinks.Count == 0)
            return new List<Curve> { curve.DuplicateCurve() };
        if (curve.IsClosed)
        {
            // If the seam is itself a kink, the curve is already cut there and needs no
            // re-seaming; if the seam is smooth, the first and last pieces would form one run
            // split by the seam.
            bool seamIsKink = curve.TangentAt(domain.T1) * curve.TangentAt(domain.T0) < cosKink;
            var reseamed = curve.DuplicateCurve();
            // Re-seaming at the first kink moves the seam onto a corner, and the recursion then
            // sees that seam as a kink and splits without repeating this step.
            if (!seamIsKink && reseamed.ChangeClosedCurveSeam(kinks[0]))
                return SplitAtKinks(reseamed);
        }
        kinks.Insert(0, domain.T0);
        kinks.Add(domain.T1);
        var pieces = new List<Curve>();
        for (int i = 0; i + 1 < kinks.Count; i++)
        {
            // Pieces of near-zero parameter length are skipped, since trimming them would give no
            // valid curve.
            if (kinks[i + 1] - kinks[i] <= 1e-12)
                continue;
            var piece = curve.Trim(kinks[i], kinks[i + 1]);
            if (piece != null && piece.IsValid)
                pieces.Add(piece);
        }
        return pieces;
    }

    /// <summary>
    /// Extrudes the module region by a total thickness centred on its reference plane: the first
    /// loop is the outer profile, the rest are holes, and a region that is empty yields no brep at
    /// all. The "region + thickness" move leads - one planar-region Extrusion carrying every
    /// profile - falling back to the offset move when that declines.
    /// </summary>
    internal static List<Brep> ExtrudeSymmetric(IEnumerable<Curve> loops, double thickness, double tolerance)
    {
        var loopList = loops.ToList();
        // The fast path needs a plane from the outer loop and every loop closed and planar;
        // otherwise the offset move is used directly. An empty loop set reaches the offset move
        // and yields no breps.
        if (loopList.Count >= 1 && loopList[0].TryGetPlane(out Plane plane, tolerance)
            && loopList.All(c => c.IsClosed && c.IsPlanar(tolerance)))
        {
            var fast = ExtrudeFast(loopList, plane, thickness, tolerance);
            if (fast != null)
                return new List<Brep> { fast };
        }
        return ExtrudeByOffset(loopList, thickness, tolerance);
    }

    /// <summary>
    /// A planar-region Extrusion of the loop set ("region + thickness"), holes carried as inner
    /// profiles. Null on any decline: the result must be a valid solid whose bounding box is
    /// centred on the reference plane with volume equal to region area times thickness.
    /// </summary>
    private static Brep ExtrudeFast(List<Curve> loops, Plane plane, double thickness, double tolerance)
    {
        // The profiles are moved half the thickness against the normal, so the extrusion of full
        // thickness along the normal ends centred on the original plane; e.g. thickness 0.3 puts
        // the caps at -0.15 and +0.15.
        var shift = Transform.Translation(plane.Normal * (-thickness / 2.0));
        var capPlane = plane;
        capPlane.Transform(shift);
        double outerArea = System.Math.Abs(Area(loops[0]));
        // The expected volume subtracts hole areas from the outer area, so a hole as large as the
        // outer loop would make that expected volume zero or negative.
        if (loops.Skip(1).Any(h => System.Math.Abs(Area(h)) >= outerArea))
            return null;        // a "hole" reaching the outer area makes region areas ill-formed
        var outer = loops[0].DuplicateCurve();
        outer.Transform(shift);
        var raw = Extrusion.Create(outer, capPlane, thickness, cap: true);
        if (raw == null)
            return null;        // planarity/orientation decline: the offset move takes over
        foreach (var hole in loops.Skip(1))
        {
            var hole3d = hole.DuplicateCurve();
            hole3d.Transform(shift);
            if (!raw.AddInnerProfile(hole3d))
                return null;    // would not lie on the cap: decline to the offset move
        }
        var brep = raw.ToBrep(splitKinkyFaces: false);
        if (brep == null || !brep.IsValid || !brep.IsSolid)
            return null;
        // An inward-facing solid would report a volume of the wrong sign, so the brep is flipped
        // before measuring it.
        if (brep.SolidOrientation == BrepSolidOrientation.Inward)
            brep.Flip();
        double region = outerArea - loops.Skip(1).Sum(h => System.Math.Abs(Area(h)));
        var box = brep.GetBoundingBox(Transform.PlaneToPlane(plane, Plane.WorldXY));
        // The bounding box is measured in the reference plane's frame, so a slab centred on the
        // plane spans z from -thickness/2 to +thickness/2 within tolerance.
        if (System.Math.Abs(box.Min.Z + thickness / 2.0) > tolerance
            || System.Math.Abs(box.Max.Z - thickness / 2.0) > tolerance)
            return null;        // a centred slab's bounding box straddles z
        // Accept only when the volume matches region area times thickness to a relative 1e-4, plus
        // a tolerance-times-area slack; e.g. area 2.0 and thickness 0.2 expect 0.4, allowing
        // 0.00004 + 2.0 * tolerance.
        if (!(System.Math.Abs(Volume(brep) - region * thickness) <= 1e-4 * region * thickness + tolerance * region))
            return null;
        return brep;
    }

    /// <summary>
    /// Planar breps of the loops, each face grown by half the thickness to both sides as a solid
    /// offset; a face whose solid does not carry area times thickness is dropped.
    /// </summary>
    private static List<Brep> ExtrudeByOffset(IEnumerable<Curve> loops, double thickness, double tolerance)
    {
        var modules = new List<Brep>();
        var planar = Brep.CreatePlanarBreps(loops, tolerance);
        if (planar == null)
            return modules;
        foreach (var region in planar)
        {
            foreach (var topFace in region.Faces)
            {
                double area = Area(topFace.DuplicateFace(false));
                // The face is offset half the thickness to each side with a solid result, so the
                // full thickness is centred on the face.
                var brep = Brep.CreateFromOffsetFace(topFace, thickness / 2.0, tolerance, true, true);
                if (brep == null || !brep.IsValid)
                    continue;
                if (brep.SolidOrientation == BrepSolidOrientation.Inward)
                    brep.Flip();
                // The relative term has a floor of 1e-9 so that a zero-area face still compares
                // against a positive bound.
                if (System.Math.Abs(Volume(brep) - area * thickness) > 1e-4 * System.Math.Max(area * thickness, 1e-9) + tolerance * area)
                    continue;    // a face whose offset solid does not carry the expected volume is declined
                modules.Add(brep);
            }
        }
        return modules;
    }

    /// <summary>Surface area of a brep.</summary>
    internal static double Area(Brep brep)
    {
        using var props = AreaMassProperties.Compute(brep, true, false, false, false);
        return props?.Area ?? 0.0;
    }

    /// <summary>
    /// Solid brep volume, checked by the extrusions against area times thickness.
    /// </summary>
    internal static double Volume(Brep brep)
    {
        using var props = VolumeMassProperties.Compute(brep, true, false, false, false);
        // The absolute value is taken so that a solid's orientation does not affect the
        // comparisons that use this volume.
        return props == null ? 0.0 : System.Math.Abs(props.Volume);
    }

    /// <summary>The panel-plane ⇄ world carriers the 2D boundary edit rides on.</summary>
    internal static Point2d To2d(Plane plane, Point3d point)
    {
        plane.ClosestParameter(point, out double x, out double y);
        return new Point2d(x, y);
    }

    internal static Point3d To3d(Plane plane, Point2d point) => plane.PointAt(point.X, point.Y);

    /// <summary>Closed planar polygon through the 2D points, carried by the plane.</summary>
    internal static PolylineCurve Polygon(Plane plane, IEnumerable<Point2d> points)
    {
        var pts = points.Select(p => To3d(plane, p)).ToList();
        // Repeating the first point closes the polyline; an empty point set fails at this index.
        pts.Add(pts[0]);
        return new PolylineCurve(pts);
    }

    /// <summary>
    /// The two skins of a solid module: its two biggest faces, with the distance from the first
    /// skin's centroid to the second skin as module thickness.
    /// </summary>
    internal static bool TryPlateSkins(Brep brep, double tolerance, out BrepFace skinA, out BrepFace skinB, out double thickness)
    {
        skinA = skinB = null;
        thickness = 0;
        // Skins are the two largest faces by area, so this assumes a plate whose sides are smaller
        // than its skins; a brep with fewer than two faces fails.
        var faces = brep.Faces.Select(f => (Face: f, Area: Area(f.DuplicateFace(false)))).OrderByDescending(x => x.Area).ToList();
        if (faces.Count < 2)
            return false;
        skinA = faces[0].Face;
        skinB = faces[1].Face;
        var centroid = FaceCentroid(skinA);
        if (!skinB.ClosestPoint(centroid, out double u, out double v))
            return false;
        thickness = centroid.DistanceTo(skinB.PointAt(u, v));
        // A thickness within tolerance is reported as failure, even though both skins are still
        // returned.
        return thickness > tolerance;
    }

    /// <summary>Surface-area centroid of a brep face, living on the face itself.</summary>
    internal static Point3d FaceCentroid(BrepFace face)
    {
        var region = face.DuplicateFace(false);
        using var props = AreaMassProperties.Compute(region, true, true, false, false);
        var c = props?.Centroid ?? region.GetBoundingBox(true).Center;
        // The area centroid of a curved or non-convex face can lie off the face, so it is pulled
        // back onto the face.
        return region.ClosestPoint(c);
    }

    internal static Vector3d NormalAt(BrepFace face, Point3d point)
    {
        face.ClosestPoint(point, out double u, out double v);
        var n = face.NormalAt(u, v);
        n.Unitize();
        return n;
    }
}
