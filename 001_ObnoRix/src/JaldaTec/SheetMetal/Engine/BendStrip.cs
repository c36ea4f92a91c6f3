using System;
using System.Linq;
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine
{
    /// <summary>
    /// Bend là MẶT HÌNH HỌC DẪN XUẤT, không phải thông số.
    /// Strip surface S: u∈[0,Length], v∈[0,Allowance], nằm phẳng z=0, pháp tuyến +Z.
    /// Tiếp tuyến strip-space: v=0 (→ axis A), v=Allowance (→ axis B).
    /// BK: nếu StripRegion==null thì strip = hình chữ nhật nguyên vẹn.
    /// </summary>
    public static class BendStrip
    {
        /// <summary>
        /// The strip is only as long as the shorter of the two axes, so for axes of 100 and 98 mm
        /// it is 98 mm; extra length on one axis gets no bend surface.
        /// </summary>
        public static double Length(Bend b)
            => Math.Min(Vec2.Distance(b.AxisAStart, b.AxisAEnd), Vec2.Distance(b.AxisBStart, b.AxisBEnd));

        /// <summary>Strip-space [0,Length]×[0,A] → phẳng chồng axis A (u dọc AxisA, v về phía axis B).</summary>
        public static Xform2 StripToA(Bend b)
            => new(b.AxisAStart, b.AxisAEnd - b.AxisAStart, true);

        /// <summary>
        /// Maps panel-A coordinates into strip space, so u measures distance along axis A from
        /// AxisAStart.
        /// </summary>
        public static Xform2 AToStrip(Bend b) => StripToA(b).Inverse();

        /// <summary>Strip rectangle không cắt, CCW trong strip-space.</summary>
        public static Loop2 Rectangle(Bend b)
        {
            double L = Length(b), A = b.AllowanceMm;
            // Vertex tags name the four edges: the tanA edge lies on axis A (v=0), tanB on axis B
            // (v=Allowance), and start and end are the cross edges.
            return new Loop2(new[]
            {
                new LoopVertex(new Vec2(0, 0), 0, b.Id + ":tanA"),
                new LoopVertex(new Vec2(L, 0), 0, b.Id + ":end"),
                new LoopVertex(new Vec2(L, A), 0, b.Id + ":tanB"),
                new LoopVertex(new Vec2(0, A), 0, b.Id + ":start"),
            });
        }

        /// <summary>Strip region: strip ∩ StripRegion (đưa về strip-space).</summary>
        public static RegionResult Region(Bend b, double tol = 1e-6)
        {
            var rect = Rectangle(b);
            // With no StripRegion the whole uncut rectangle is the region, and no boolean
            // operation runs.
            if (b.StripRegion == null)
                return new RegionResult { Outer = { rect } };
            var toStrip = AToStrip(b);
            // StripRegion is held in panel-A coordinates and must be moved into strip space before
            // it is intersected with the rectangle.
            var clipped = b.StripRegion.Select(l => l.Transform(toStrip)).ToList();
            return RegionBoolean.Intersection(clipped, new[] { rect }, tol);
        }

        /// <summary>Strip(A) → flat: panelAToFlat ∘ StripToA.</summary>
        public static Xform2 StripToFlat(Bend b, Xform2 panelAToFlat)
            => panelAToFlat.Compose(StripToA(b));

        /// <summary>Segment nằm hẳn trên một tiếp tuyến (strip space).</summary>
        public static bool OnTangent(LoopSegment s, double ba, double tol)
        {
            if (s.IsArc)
                return false;
            // A straight segment counts as on a tangent only when both ends lie within tol of the
            // same line, v=0 or v=Allowance.
            if (Math.Abs(s.Start.Y) <= tol && Math.Abs(s.End.Y) <= tol)
                return true;
            if (Math.Abs(s.Start.Y - ba) <= tol && Math.Abs(s.End.Y - ba) <= tol)
                return true;
            return false;
        }

        /// <summary>Segment nằm trên biên hình chữ nhật strip: tiếp tuyến hoặc cạnh đứng (u=0 hoặc u=Length).</summary>
        public static bool OnRectangle(LoopSegment s, double length, double ba, double tol)
        {
            if (s.IsArc)
                return false;
            if (OnTangent(s, ba, tol))
                return true;
            // The cross edges are checked only after the tangents, so a segment lying along a
            // tangent returns true from the first test.
            if (Math.Abs(s.Start.X) <= tol && Math.Abs(s.End.X) <= tol)
                return true;
            return Math.Abs(s.Start.X - length) <= tol && Math.Abs(s.End.X - length) <= tol;
        }

        /// <summary>Segment nằm trên trục uốn của panel (A hoặc B), trong khoảng trục.</summary>
        public static bool IsOnAxis(Bend b, string panelId, LoopSegment seg, double tol)
        {
            if (seg.IsArc)
                return false;
            bool onA = panelId == b.PanelA;
            if (!onA && panelId != b.PanelB)
                return false;
            // Only the axis that belongs to panelId is tested; a panel that is neither PanelA nor
            // PanelB always returns false.
            Vec2 s = onA ? b.AxisAStart : b.AxisBStart;
            Vec2 e = onA ? b.AxisAEnd : b.AxisBEnd;
            double axisLen = Vec2.Distance(s, e);
            // A degenerate axis cannot give a direction, so the division below would fail; a
            // zero-length axis never matches.
            if (axisLen <= tol)
                return false;
            Vec2 d = (e - s) / axisLen;
            foreach (var p in new[] { seg.Start, seg.End })
            {
                if (Math.Abs(Vec2.Cross(d, p - s)) > tol)
                    return false;
                double t = Vec2.Dot(p - s, d);
                // Both ends must lie between the axis endpoints within tol, so a collinear segment
                // running past the axis does not count.
                if (t < -tol || t > axisLen + tol)
                    return false;
            }
            return true;
        }

        /// <summary>Trục có dính flange không — kiểm trên strip region.</summary>
        public static bool IsAttached(Bend b, Panel p, LoopSegment seg, RegionResult region, double tol)
        {
            if (seg.IsArc)
                return false;
            bool onA = p.Id == b.PanelA, onB = p.Id == b.PanelB;
            if (!onA && !onB)
                return false;
            Vec2 s = onA ? b.AxisAStart : b.AxisBStart;
            Vec2 e = onA ? b.AxisAEnd : b.AxisBEnd;
            Vec2 d = e - s;
            double len = d.Length;
            if (len <= tol)
                return false;
            d /= len;
            foreach (var q in new[] { seg.Start, seg.End })
            {
                if (Math.Abs(Vec2.Cross(d, q - s)) > tol)
                    return false;
            }
            // The midpoint's distance along the axis becomes the strip u coordinate; the test
            // assumes strip u runs parallel to this axis.
            double t = Vec2.Dot((seg.Start + seg.End) / 2 - s, d);
            double eps = RegionBoolean.ProbeOffset(tol);
            // The probe sits just inside the strip next to the attached tangent, at v=eps for
            // panel A and v=Allowance-eps for panel B, so a point exactly on the boundary is not
            // tested.
            double probe = onA ? eps : (b.AllowanceMm - eps);
            return t > -tol && t < Length(b) + tol && RegionBoolean.Contains(region.Loops, new Vec2(t, probe));
        }
    }
}
