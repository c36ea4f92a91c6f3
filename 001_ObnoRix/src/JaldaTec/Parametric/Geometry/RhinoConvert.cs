using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Kx = JaldaTec.Kernel.Geometry;

namespace JaldaTec.Parametric.Geometry
{
    // Rhino ⇄ Kernel.Geometry seam. The kernel never names a host type, so the conversions live here,
    // in one place.
    public static class RhinoConvert
    {
        // scale multiplies the kernel (mm) coordinates down into Rhino document units; 1 when the
        // document already runs in mm.
        public static Point3d ToPoint(Kx.Vec3 v, double scale = 1) => new Point3d(v.X * scale, v.Y * scale, v.Z * scale);
        public static Vector3d ToVector(Kx.Vec3 v) => new Vector3d(v.X, v.Y, v.Z);
        /// <summary>
        /// Here scale converts document units up to mm, the reverse of ToPoint.
        /// </summary>
        public static Kx.Vec3 ToVec3(Point3d p, double scale = 1) => new Kx.Vec3(p.X * scale, p.Y * scale, p.Z * scale);
        public static Kx.Vec3 ToVec3(Vector3d v) => new Kx.Vec3(v.X, v.Y, v.Z);

        /// <summary>
        /// Only the origin is scaled; the axes are direction vectors.
        /// </summary>
        public static Plane ToPlane(Kx.Frame3 f, double scale = 1) => new Plane(ToPoint(f.Origin, scale), ToVector(f.XAxis), ToVector(f.YAxis));
        public static Kx.Frame3 ToFrame(Plane p, double scale = 1) => new Kx.Frame3(ToVec3(p.Origin, scale), ToVec3(p.XAxis), ToVec3(p.YAxis));

        // A loop segment as a Rhino curve in panel-local mm, lifted onto the plane (scale back to doc units).
        // The arc is a bulge — a 3-point arc recovers exactly the center/mid/end the bulge describes.
        public static Curve ToCurve(Kx.LoopSegment s, Plane plane, double scale)
        {
            var a = plane.PointAt(s.Start.X * scale, s.Start.Y * scale);
            var b = plane.PointAt(s.End.X * scale, s.End.Y * scale);
            if (!s.IsArc) return new LineCurve(a, b);
            var mid = s.PointAt(0.5);
            return new ArcCurve(new Arc(a, plane.PointAt(mid.X * scale, mid.Y * scale), b));
        }

        public static Curve ToCurve(Kx.Loop2 loop, Plane plane, double scale)
        {
            var poly = new PolyCurve();
            foreach (var seg in loop.Segments()) poly.Append(ToCurve(seg, plane, scale));
            poly.MakeClosed(1e-9);
            return poly;
        }

        public static Curve ToCurve(Kx.Vec2 a, Kx.Vec2 b, Plane plane, double scale) =>
            new LineCurve(plane.PointAt(a.X * scale, a.Y * scale), plane.PointAt(b.X * scale, b.Y * scale));

        // Rhino curve → kernel loop (mm). Polylines and circles become per-segment bulges.
        public static Kx.Loop2 ToLoop(Curve curve, Plane plane, double toMm, double tol)
        {
            var geo = curve.DuplicateCurve();
            // The curve is moved into the XY plane first, so X and Y read straight off as
            // plane-local coordinates.
            geo.Transform(Transform.PlaneToPlane(plane, Plane.WorldXY));

            var curves = new List<Curve>();
            Explode(geo, curves, tol);

            var verts = new List<Kx.LoopVertex>();
            foreach (var c in curves)
            {
                var p = c.PointAtStart;
                double bulge = 0.0;
                if (c is ArcCurve arc)
                {
                    double theta = arc.Arc.Angle;
                    var tangent = c.TangentAtStart;
                    var toCenter = arc.Arc.Center - p;
                    // The sign of the Z component of tangent × toCenter gives the turn direction:
                    // positive means a left (counter-clockwise) turn and a positive bulge.
                    double turn = Vector3d.CrossProduct(tangent, toCenter).Z;
                    // The bulge is tan(angle/4). Example: a half circle (π) gives tan(π/4) = 1.
                    bulge = Math.Tan(theta / 4.0) * (turn >= 0 ? 1 : -1);
                }
                // Each vertex stores only a segment's start point; closing the loop supplies the
                // last end.
                verts.Add(new Kx.LoopVertex(new Kx.Vec2(p.X * toMm, p.Y * toMm), bulge, null));
            }
            // Returns null when fewer than two segments come out.
            return verts.Count < 2 ? null : new Kx.Loop2(verts);
        }

        // Rhino curve → (points, bulges) for a forming profile panel-local mm, endpoint last. Null when
        // the curve is closed, or when it is neither convertible to a loop nor linear.
        public static (List<Kx.Vec2> points, List<double> bulges)? ToProfile(Curve curve, Plane plane, double toMm, double tol)
        {
            if (curve.IsClosed) return null;
            var loop = ToLoop(curve, plane, toMm, tol);
            // A straight curve that gives no loop still becomes a single segment with zero bulge.
            if (loop == null && !curve.IsLinear(tol)) return null;

            var points = new List<Kx.Vec2>();
            var bulges = new List<double>();
            if (loop != null)
            {
                foreach (var v in loop.Vertices) { points.Add(v.Point); bulges.Add(v.Bulge); }
            }
            else
            {
                var sp = curve.PointAtStart;
                plane.ClosestParameter(sp, out double u0, out double v0);
                points.Add(new Kx.Vec2(u0 * toMm, v0 * toMm));
                bulges.Add(0.0);
            }
            // The end point is appended last, so there is one more point than there are bulges.
            plane.ClosestParameter(curve.PointAtEnd, out double u1, out double v1);
            points.Add(new Kx.Vec2(u1 * toMm, v1 * toMm));
            return (points, bulges);
        }

        static void Explode(Curve c, List<Curve> output, double tol)
        {
            if (c is PolyCurve poly)
            {
                foreach (var seg in poly.Explode()) Explode(seg, output, tol);
                return;
            }
            if (c is PolylineCurve pl)
            {
                for (int i = 0; i < pl.PointCount - 1; i++)
                    output.Add(new LineCurve(pl.Point(i), pl.Point(i + 1)));
                return;
            }
            if (c is LineCurve || c is ArcCurve)
            {
                if (c is ArcCurve full && full.IsCompleteCircle) { SplitCircle(full, output); return; }
                output.Add(c);
                return;
            }
            if (c.TryGetArc(out var arc, tol)) { var a = new ArcCurve(arc); if (a.IsCompleteCircle) SplitCircle(a, output); else output.Add(a); return; }
            if (c.IsLinear(tol)) { output.Add(new LineCurve(c.PointAtStart, c.PointAtEnd)); return; }
            if (c.TryGetPolyline(out var poly2)) { for (int i = 0; i < poly2.Count - 1; i++) output.Add(new LineCurve(poly2[i], poly2[i + 1])); return; }

            // Any remaining free-form curve is approximated by arcs and lines within tol and 1
            // degree of angle tolerance, and the result is run back through Explode.
            var rebuilt = c.ToArcsAndLines(tol, RhinoMath.ToRadians(1.0), 0, 0);
            if (rebuilt != null) foreach (var seg in rebuilt.Explode()) Explode(seg, output, tol);
        }

        // A full circle cannot be a single bulge segment, so split it into two halves.
        static void SplitCircle(ArcCurve circle, List<Curve> output)
        {
            var split = circle.Split(circle.Domain.Mid);
            // If the split does not give exactly two pieces, the whole circle is passed on as it
            // is.
            if (split == null || split.Length != 2) { output.Add(circle); return; }
            foreach (var half in split)
                output.Add(new ArcCurve(new Arc(half.PointAtStart, half.PointAt(half.Domain.Mid), half.PointAtEnd)));
        }
    }
}
