using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Kx = JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;
using JaldaTec.Parametric.Geometry;
using Panel = JaldaTec.SheetMetal.Model.Panel;

namespace JaldaTec.Parametric.Services
{
    // Map a raw geometry pick back to (panel, local 2-D point). The UI samples the 3-D shaded mesh, but
    // every 2-D request (face selection, hole position, profile points) works in panel-local space where
    // (0,0) is the flat-pattern corner — so the raw mesh point has to be pulled back to that panel's frame.
    public static class FaceLocator
    {
        public sealed class Hit
        {
            public Hit(string panelId, Plane plane, bool inFlat) { PanelId = panelId; Plane = plane; InFlat = inFlat; }
            public string PanelId { get; }
            public Plane Plane { get; }
            public bool InFlat { get; }
        }

        /// <summary>
        /// The outline followed by the holes is the region handed to Contains, so the hole loops
        /// are part of the region test.
        /// </summary>
        static IEnumerable<Kx.Loop2> Region(Panel p)
        {
            return new[] { p.Outline }.Concat(p.Holes);
        }

        // Folded side: a top face is the nearest panel face plane (within the tolerance) whose 2-D region
        // contains the projection. Flat side: a free point is inside exactly one panel's cut line, so the
        // first hit is the panel it belongs to.
        public static (string PanelId, Kx.Vec2 Point)? AtPoint(RegenResult res, bool showFlat, Point3d point, double toMm, double thickness, double tolMm)
        {
            if (showFlat)
            {
                if (res.Flat == null) return null;
                // The flat plane is built in document units (1/toMm), while u and v are scaled
                // back to mm for the panel transforms.
                var plane = SmBrepBuilder.FlatPlane(res, 1.0 / toMm);
                plane.ClosestParameter(point, out double u, out double v);
                var flatPoint = new Kx.Vec2(u * toMm, v * toMm);
                foreach (var panel in res.State.Panels)
                    if (res.Flat.PanelToFlat.TryGetValue(panel.Id, out var xform))
                    {
                        // PanelToFlat maps panel-local to flat-pattern coordinates, so its inverse
                        // takes the flat point back to the panel frame.
                        var local = xform.Inverse().Apply(flatPoint);
                        if (Kx.RegionBoolean.Contains(Region(panel), local)) return (panel.Id, local);
                    }
                return null;
            }

            if (res.Folded == null) return null;
            (string id, Kx.Vec2 pt)? best = null;
            double bestGap = double.MaxValue;
            foreach (var panel in res.State.Panels)
            {
                if (!res.Folded.Frames.TryGetValue(panel.Id, out var frame)) continue;
                var d = RhinoConvert.ToVec3(point, toMm) - frame.Origin;
                double signed = Kx.Vec3.Dot(d, frame.ZAxis);
                // Gap is zero anywhere inside the slab from the face plane down to one thickness
                // below it. Example: thickness 2, signed -3 gives gap 1, signed 0.5 gives gap 0.5.
                double gap = signed > 0 ? signed : signed < -thickness ? -thickness - signed : 0.0;
                // A tie in gap keeps the panel found first, since only a strictly smaller gap
                // replaces it.
                if (gap > tolMm || gap >= bestGap) continue;
                var local = new Kx.Vec2(Kx.Vec3.Dot(d, frame.XAxis), Kx.Vec3.Dot(d, frame.YAxis));
                if (!Kx.RegionBoolean.Contains(Region(panel), local)) continue;
                best = (panel.Id, local);
                bestGap = gap;
            }
            return best;
        }

        /// <summary>
        /// Returns the panel-local coordinates of a point without checking that it lies inside the
        /// panel, so line ends past an edge still come back. Returns null when the panel has no
        /// frame or transform.
        /// </summary>
        public static Kx.Vec2? Local(RegenResult res, bool showFlat, string panelId, Point3d point, double toMm)
        {
            if (showFlat)
            {
                if (res.Flat == null || !res.Flat.PanelToFlat.TryGetValue(panelId, out var xform)) return null;
                var plane = SmBrepBuilder.FlatPlane(res, 1.0 / toMm);
                plane.ClosestParameter(point, out double u, out double v);
                return xform.Inverse().Apply(new Kx.Vec2(u * toMm, v * toMm));
            }
            if (res.Folded == null || !res.Folded.Frames.TryGetValue(panelId, out var frame)) return null;
            var d = RhinoConvert.ToVec3(point, toMm) - frame.Origin;
            return new Kx.Vec2(Kx.Vec3.Dot(d, frame.XAxis), Kx.Vec3.Dot(d, frame.YAxis));
        }

        // Places a straight picked curve the way a cut is literally authored: a straight cut/mark is a
        // (panel, from, to) segment. A sample along the line identifies the panel it belongs to and both
        // ends then come back as that panel's own coordinates.
        public static (string PanelId, Kx.Vec2 From, Kx.Vec2 To)? ForLine(RegenResult res, bool showFlat,
            Point3d a, Point3d b, double toMm, double thickness, double tolMm)
        {
            // The midpoint is tried first, then points nearer each end, so a line whose middle
            // misses a panel can still be placed by another sample.
            foreach (double t in new[] { 0.5, 0.25, 0.75, 0.1, 0.9 })
            {
                var hit = AtPoint(res, showFlat, a + (b - a) * t, toMm, thickness, tolMm);
                if (hit == null) continue;
                // Both ends are expressed in the frame of the sampled panel, even if an end itself
                // falls outside it.
                var p = Local(res, showFlat, hit.Value.PanelId, a, toMm);
                var q = Local(res, showFlat, hit.Value.PanelId, b, toMm);
                if (p != null && q != null) return (hit.Value.PanelId, p.Value, q.Value);
            }
            return null;
        }

        // Finds the panel plane a planar picked curve lies on.
        // Folded side: the parallel panel face nearest the curve's box center, preferring one whose region
        // contains it. Flat side: the fixed panel on the flat plane.
        public static Hit ForPlanarCurve(RegenResult res, bool showFlat, Curve curve, double toMm, double tolDoc)
        {
            double toDoc = 1.0 / toMm;
            if (showFlat)
            {
                if (res.Flat == null) return null;
                // Flat work happens on the one fixed panel, not on the panel under the pick.
                return new Hit(SmBrepBuilder.FixedPanelId(res), SmBrepBuilder.FlatPlane(res, toDoc), true);
            }
            // Returns null for a curve that is not planar within tolDoc.
            if (res.Folded == null || !curve.TryGetPlane(out var plane, tolDoc)) return null;
            Hit best = null;
            double bestScore = double.MaxValue;
            var box = curve.GetBoundingBox(true);
            foreach (var panel in res.State.Panels)
            {
                if (!res.Folded.Frames.TryGetValue(panel.Id, out var frame)) continue;
                var face = RhinoConvert.ToPlane(frame, toDoc);
                // Only faces parallel or anti-parallel to the curve plane pass, because the
                // absolute dot product must be within 1e-6 of 1.
                if (Math.Abs(Math.Abs(face.ZAxis * plane.ZAxis) - 1.0) > 1e-6) continue;
                face.ClosestParameter(box.Center, out double u, out double v);
                var local = new Kx.Vec2(u * toMm, v * toMm);
                double gap = Math.Abs(face.DistanceTo(box.Center));
                bool inside = Kx.RegionBoolean.Contains(Region(panel), local);
                // The 1e6 penalty ranks any face whose region contains the box center ahead of
                // every face that does not; among faces of one kind, the nearer one wins.
                double score = gap + (inside ? 0 : 1e6);
                if (score >= bestScore) continue;
                bestScore = score;
                best = new Hit(panel.Id, face, false);
            }
            return best;
        }
    }
}
