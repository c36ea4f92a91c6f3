using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>Planar geometry helpers for the unrolled-boundary outliner.</summary>
    public static class PlanarGeometry
    {
        /// <summary>True when the value is neither NaN nor infinite.</summary>
        public static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

        /// <summary>Shortest distance from p to the segment a-b.</summary>
        public static double DistanceToSegment(V2 p, V2 a, V2 b)
        {
            V2 ab = b - a;
            double len2 = ab.X * ab.X + ab.Y * ab.Y;
            // A zero-length segment is measured as a point, which avoids dividing by zero.
            if (len2 < 1e-24) return (p - a).Length;
            double t = ((p.X - a.X) * ab.X + (p.Y - a.Y) * ab.Y) / len2;
            // Clamp the projection to the segment, so distances beyond either end are measured to
            // that endpoint.
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            return (p - new V2(a.X + ab.X * t, a.Y + ab.Y * t)).Length;
        }

        /// <summary>Unsigned angle between the turn <c>previous -> current -> next</c>, in [0, π].
        /// Used to find corners that no arc may cross.</summary>
        public static double TurnAngle(V2 previous, V2 current, V2 next)
        {
            V2 u = current - previous, v = next - current;
            double ul = u.Length, vl = v.Length;
            // A zero-length edge counts as no turn, so a duplicate vertex never creates a corner.
            if (ul < 1e-15 || vl < 1e-15) return 0;
            double c = (u.X * v.X + u.Y * v.Y) / (ul * vl);
            // Rounding can push the cosine slightly outside [-1, 1], where Acos returns NaN.
            if (c < -1) c = -1; else if (c > 1) c = 1;
            return Math.Acos(c);
        }

        /// <summary>Normalises an angle to [0, 2π).</summary>
        public static double NormalizePositive(double angle)
        {
            // C# % keeps the sign of the dividend, so negative inputs need the correction below.
            double p = angle % (2 * Math.PI);
            return p < 0 ? p + 2 * Math.PI : p;
        }

        /// <summary>Normalises an angle to the given sweep's direction: (-2π, 0] for negative
        /// sweeps, [0, 2π) otherwise.</summary>
        public static double NormalizeSigned(double angle, double sweep)
        {
            double p = NormalizePositive(angle);
            // An angle of exactly 0 stays 0 for a negative sweep rather than becoming -2π.
            if (sweep < 0 && p > 0) p -= 2 * Math.PI;
            return p;
        }

        /// <summary>Signed area of a loop (counter-clockwise positive), shoelace.</summary>
        public static double SignedArea(IList<V2> loop)
        {
            double sum = 0;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                V2 a = loop[i], b = loop[(i + 1) % n];
                sum += a.X * b.Y - b.X * a.Y;
            }
            return sum * 0.5;
        }

        /// <summary>Drops consecutive duplicates (within 1e-9) and the closing repeat so neither the
        /// fitter nor the containment tests see a zero-length segment or a doubled vertex.</summary>
        public static List<V2> CleanLoop(IList<V2> raw)
        {
            var loop = new List<V2>();
            if (raw == null) return loop;
            foreach (var p in raw)
            {
                // The comparison is only with the last kept point, so a vertex revisited later in
                // the loop is kept.
                if (loop.Count > 0 && (p - loop[loop.Count - 1]).Length <= 1e-9) continue;
                loop.Add(p);
            }
            // Strip the closing copies of the first point, keeping at least one point.
            while (loop.Count > 1 && (loop[loop.Count - 1] - loop[0]).Length <= 1e-9)
                loop.RemoveAt(loop.Count - 1);
            return loop;
        }

        /// <summary>Flattens a loop's fitted segments back into one closed polygon; arcs are
        /// subdivided so that each chord stays within the given sagitta (2 to 4096 steps).</summary>
        public static List<V2> Densify(OutlineLoop loop, double sagittaMm)
        {
            var points = new List<V2>();
            foreach (var seg in loop.Segments)
            {
                int steps = 1;
                if (seg.Kind == OutlineSegmentKind.Arc)
                {
                    // A chord of angle α has sagitta r(1 − cos(α/2)). For example, r = 50 and
                    // sagitta 0.005 give a step of about 0.028 rad, so a full circle takes about
                    // 222 steps.
                    double cosHalf = 1 - sagittaMm / Math.Max(seg.RadiusMm, 1e-9);
                    // When the sagitta reaches the diameter, any chord fits, so π/8 steps are used
                    // instead.
                    double stepAngle = cosHalf <= -1 ? Math.PI / 8 : 2 * Math.Acos(Math.Min(1, Math.Max(-1, cosHalf)));
                    if (!(stepAngle > 1e-6)) stepAngle = 1e-6;
                    steps = (int)Math.Ceiling(Math.Abs(seg.SweepRad) / stepAngle);
                    if (steps < 2) steps = 2;
                    if (steps > 4096) steps = 4096;
                }
                // Each segment adds its start but not its end; the next segment's start supplies
                // it. This leaves one closed polygon with no repeated vertex.
                for (int i = 0; i < steps; i++) points.Add(seg.PointAt((double)i / steps));
            }
            return points;
        }

        /// <summary>Point-in-polygon by ray crossing; works for non-convex polygons.</summary>
        public static bool PointInPolygon(V2 p, IList<V2> polygon)
        {
            bool inside = false;
            int n = polygon.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                V2 a = polygon[i], b = polygon[j];
                // This test is true only when a.Y and b.Y differ, so the division cannot be by
                // zero. Points exactly on an edge may count as either side.
                if ((a.Y > p.Y) != (b.Y > p.Y)
                    && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }
    }
}
