using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>
    /// Kinh tuyến của tool quay: một chuỗi đoạn cung tròn/thẳng trong mặt phẳng (r, z),
    /// tham số hoá theo độ dài cung s (r bán kính, z chiều trục).
    /// </summary>
    public sealed class MeridianProfile
    {
        /// <summary>
        /// Một cung tròn, viết dưới dạng giá trị: điểm đầu (r0,z0), góc
        /// tiếp tuyến đầu θ0, độ cong k=±1/R và độ dài. Toạ độ tại độ dài s là
        /// (r0,z0)+∫[cos θ, sin θ] ds, tích phân ấy tính theo công thức đóng
        /// (dùng khai triển sinc khi góc nhỏ, không chia cho 0).
        /// </summary>
        public readonly struct Segment
        {
            public readonly double R0, Z0, Angle0, Curvature, Length;
            public Segment(double r0, double z0, double angle0, double curvature, double length)
            { R0 = r0; Z0 = z0; Angle0 = angle0; Curvature = curvature; Length = length; }

            /// <summary>Điểm và góc tiếp tuyến tại độ dài t trên cung này.</summary>
            public void Evaluate(double t, out double r, out double z, out double angle)
            {
                // k is half the angle turned over t. The chord runs at the mid angle Angle0+k with
                // length t·sin(k)/k. For a quarter circle with R=1: t=π/2, k=π/4, and the chord is
                // π/2·0.900 ≈ 1.414.
                double k = 0.5 * Curvature * t;
                // Below 1e-8 the series 1−k²/6 replaces sin(k)/k, which would be 0/0 on a straight
                // piece.
                double sinc = Math.Abs(k) < 1e-8 ? 1.0 - k * k / 6.0 : Math.Sin(k) / k;
                double theta = Angle0 + k;
                r = R0 + t * Math.Cos(theta) * sinc;
                z = Z0 + t * Math.Sin(theta) * sinc;
                angle = Angle0 + Curvature * t;
            }
        }
        private readonly Segment[] _segments;
        private readonly double[] _start;    // độ dài luỹ kế, n+1, _start[n]=Length

        /// <summary>Dựng từ các đoạn có sẵn.</summary>
        public MeridianProfile(IReadOnlyList<Segment> segments)
        {
            if (segments == null || segments.Count == 0)
                throw new ArgumentException("Cần ít nhất một đoạn.", nameof(segments));
            _segments = new Segment[segments.Count];
            _start = new double[segments.Count + 1];
            for (int i = 0; i < segments.Count; i++)
            {
                var g = segments[i];
                // The !(Length >= 0) form rejects NaN lengths as well as negative ones. A zero
                // length is allowed.
                if (!(g.Length >= 0.0) || double.IsInfinity(g.Length)
                    || double.IsNaN(g.R0) || double.IsNaN(g.Z0) || double.IsNaN(g.Angle0)
                    || double.IsNaN(g.Curvature) || double.IsInfinity(g.Curvature))
                    throw new ArgumentException("Đoạn kinh tuyến không hữu hạn.", nameof(segments));
                _segments[i] = g;
                // _start[0] stays 0, so _start[i] is where piece i begins and the last entry is
                // the total length.
                _start[i + 1] = _start[i] + g.Length;
            }
        }

        public int SegmentCount => _segments.Length;
        public Segment this[int index] => _segments[index];
        public double Length => _start[_segments.Length];
        public double StartOf(int index) => _start[index];

        /// <summary>Chỉ số đoạn chứa độ dài s (clamp về đầu/cuối). Tìm nhị phân.</summary>
        private int Locate(double s)
        {
            int lo = 0, hi = _segments.Length - 1;
            while (lo < hi)
            {
                // Rounding mid up stops lo=mid from looping forever. The search finds the last
                // piece whose start is ≤ s, so at a shared start a zero-length piece is passed
                // over for the one after it.
                int mid = (lo + hi + 1) / 2;
                if (_start[mid] <= s) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        /// <summary>Điểm và góc tiếp tuyến tại độ dài s; ngoài đoạn thì đi thẳng tiếp tuyến.</summary>
        public void Evaluate(double s, out double r, out double z, out double angle, out double curvature)
        {
            // Before the start and past the end, the profile continues straight along the end
            // tangent, so curvature is 0 there. Exactly at either end it is that end piece's own
            // curvature.
            if (s <= 0.0)
            {
                var g0 = _segments[0];
                g0.Evaluate(0.0, out r, out z, out angle);
                r += s * Math.Cos(angle);              // đi thẳng theo tiếp tuyến
                z += s * Math.Sin(angle);
                curvature = (s < 0.0) ? 0.0 : g0.Curvature;
                return;
            }
            if (s >= Length)
            {
                int last = _segments.Length - 1;
                _segments[last].Evaluate(_segments[last].Length, out r, out z, out angle);
                double over = s - Length;
                r += over * Math.Cos(angle); z += over * Math.Sin(angle);
                curvature = (over > 0.0) ? 0.0 : _segments[last].Curvature;
                return;
            }
            // This point is only reached with 0 < s < Length.
            int i = Locate(s);
            _segments[i].Evaluate(s - _start[i], out r, out z, out angle);
            curvature = _segments[i].Curvature;
        }

        public double RadiusAt(double s)
        { Evaluate(s, out double r, out _, out _, out _); return r; }

        /// <summary>Điểm cuối và góc tiếp tuyến cuối của một đoạn.</summary>
        public static void End(Segment g, out double r, out double z, out double angle)
            => g.Evaluate(g.Length, out r, out z, out angle);

        /// <summary>
        /// Điểm trên kinh tuyến gần (r,z) nhất — trả về độ dài cung s của điểm ấy
        /// và khoảng cách tới nó.
        /// </summary>
        public double Closest(double r, double z, out double distance)
        {
            double bestS = 0, best = double.PositiveInfinity;
            for (int i = 0; i < _segments.Length; i++)
            {
                var g = _segments[i];
                // tham số cục bộ của điểm gần nhất trên cung
                double local;
                // A piece counts as straight when its total turn |κ|·Length is under 1e-9, and the
                // point is projected onto the start tangent.
                if (Math.Abs(g.Curvature)*g.Length < 1e-9)
                {
                    double cos=Math.Cos(g.Angle0), sin=Math.Sin(g.Angle0);
                    local=(r-g.R0)*cos+(z-g.Z0)*sin;
                }
                else
                {
                    // tâm: vuông góc với tiếp tuyến đầu
                    double rad = 1.0 / g.Curvature;
                    // The signed radius puts the centre on the side the arc turns towards. Adding
                    // ±π/2 to the direction from centre to point gives the tangent at the nearest
                    // circle point. The wrapped turn from Angle0, divided by κ, is that point's
                    // length along the piece.
                    double cx = g.R0 - rad*Math.Sin(g.Angle0), cz = g.Z0 + rad*Math.Cos(g.Angle0);
                    double a = Math.Atan2(z-cz, r-cx) + (g.Curvature > 0.0 ? Math.PI / 2.0 : -Math.PI / 2.0);
                    local = Wrap(a - g.Angle0) / g.Curvature;
                }
                // xét tham số cục bộ đã kẹp và hai đầu mút
                foreach (double t in new[] { Math.Max(0, Math.Min(g.Length, local)), 0.0, g.Length })
                {
                    g.Evaluate(t, out double rr, out double zz, out _);
                    double d2 = (rr-r)*(rr-r)+(zz-z)*(zz-z);
                    // Squared distances are compared and the root is taken once. Strict < keeps
                    // the earlier piece on ties. If r or z is NaN, nothing compares less, so the
                    // result is s=0 with an infinite distance.
                    if (d2 < best) { best = d2; bestS = StartOf(i) + t; }
                }
            }
            distance = Math.Sqrt(best);
            return bestS;
        }

        /// <summary>Đưa góc về khoảng [−π, π].</summary>
        private static double Wrap(double a)
        {
            while (a >  Math.PI) a -= 2 * Math.PI;
            while (a < -Math.PI) a += 2 * Math.PI;
            return a;
        }

        /// <summary>
        /// The profile cut at arc length s. Each piece keeps its start, angle and curvature and is
        /// only shortened. s ≤ 0 gives an empty list; s ≥ Length copies every piece.
        /// </summary>
        public List<Segment> Head(double s)
        {
            var head = new List<Segment>();
            for (int i = 0; i < _segments.Length && _start[i] < s; i++)
            {
                Segment g = _segments[i];
                double take = Math.Min(g.Length, s - _start[i]);
                head.Add(new Segment(g.R0, g.Z0, g.Angle0, g.Curvature, take));
            }
            return head;
        }

        /// <summary>Đoạn thẳng theo tiếp tuyến.</summary>
        public static Segment Line(double r, double z, double angle, double length)
            => new Segment(r, z, angle, 0.0, length);

        /// <summary>Cung tròn nối tiếp với tiếp tuyến cuối đã có.</summary>
        public static Segment Arc(double r, double z, double angle, double endAngle, double radius)
        {
            double sweep = endAngle - angle;
            if (!(radius > 0)) throw new ArgumentOutOfRangeException(nameof(radius));
            // Curvature takes the sign of the sweep. Example: angle 0 to π/2 with radius 2 gives
            // curvature 0.5 and length π. A zero sweep gives a zero-length straight piece.
            return new Segment(r, z, angle, Math.Sign(sweep) / radius, Math.Abs(sweep) * radius);
        }

        /// <summary>
        /// Hai cung tròn nối hai điểm có tiếp tuyến đã định trước.
        /// Điểm nối là trung điểm giữa hai chân tiếp tuyến.
        /// </summary>
        public static bool Biarc(double r0, double z0, double a0, double r1, double z1, double a1,
                                 List<Segment> into)
        {
            double dr = r1 - r0, dz = z1 - z0;
            // D is the squared distance. Coincident ends add nothing and count as success whatever
            // the angles are.
            double D = dr * dr + dz * dz;
            if (!(D > 1e-24)) return true;

            double c0 = Math.Cos(a0), s0 = Math.Sin(a0), c1 = Math.Cos(a1), s1 = Math.Sin(a1);
            double E = c0 + c1, F = s0 + s1;
            double G = dr * E + dz * F;
            double C = 2.0 * (c0 * c1 + s0 * s1 - 1.0);          // = −4 sin²((a1−a0)/2)

            // w is the shared tangent leg. With Pm=P0+w·t0 and Pn=P1−w·t1, requiring |Pn−Pm|=2w
            // gives C·w²−2G·w+D=0.
            double w;
            if (Math.Abs(C) < 1e-12)
            {
                if (!(G > 0)) return false;
                // With C≈0 the equation is linear and needs G>0. Example: (0,0)→(2,0) with both
                // angles 0 gives G=4, D=4, w=0.5, a joint at (1,0) and two straight pieces.
                w = D / (2.0 * G);                               // tiếp tuyến song song
            }
            else
            {
                double disc = G * G - C * D;
                if (disc < 0) return false;
                double sq = Math.Sqrt(disc);
                // C is never positive, so with D>0 the roots have opposite signs (their product
                // D/C is negative) and the positive one is used. Example: (0,0) at 0 to (1,1) at
                // π/2 gives C=−2, G=2, w≈0.414, and a joint ≈(0.707,0.293) on the unit circle
                // about (0,1).
                double w1 = (G + sq) / C, w2 = (G - sq) / C;     // hai nghiệm
                // ưu tiên nghiệm cho cả hai bán kính dương
                w = (w1 > 0 && w2 > 0) ? Math.Min(w1, w2) : (w1 > 0 ? w1 : w2);
                if (!(w > 0)) return false;
            }

            double pmx = r0 + w * c0, pmz = z0 + w * s0;          // đuôi cung một
            double pnx = r1 - w * c1, pnz = z1 - w * s1;          // đầu  cung hai
            double mx = 0.5 * (pmx + pnx), mz = 0.5 * (pmz + pnz);     // điểm nối
            // Tiếp tuyến tại điểm nối: hướng của đoạn nối hai chân tiếp tuyến, đưa về gần a0.
            double am = Math.Atan2(pnz - pmz, pnx - pmx);
            // The angle is kept within π of a0 so the second arc's start angle does not jump by
            // 2π.
            am = a0 + Wrap(am - a0);

            // On false, the first arc may already be in the list.
            return AddArc(r0, z0, a0, mx, mz, into) && AddArc(mx, mz, am, r1, z1, into);
        }

        /// <summary>
        /// Cộng một cung tròn từ (r0,z0) với tiếp tuyến đầu đã cho tới (r1,z1).
        /// Trả false khi hướng tới điểm cuối lệch tiếp tuyến từ π/2 trở lên.
        /// </summary>
        private static bool AddArc(double r0, double z0, double angle,
                                   double r1, double z1, List<Segment> into)
        {
            double dr = r1 - r0, dz = z1 - z0;
            double D = Math.Sqrt(dr * dr + dz * dz);
            if (!(D > 1e-12)) return true;                  // đoạn rỗng
            // Góc giữa tiếp tuyến và dây cung phải nằm trong (−π/2, π/2).
            double beta = Wrap(Math.Atan2(dz, dr) - angle);
            if (Math.Abs(beta) >= Math.PI / 2.0) return false;
            double len, curv;
            if (Math.Abs(beta) < 1e-10) { len = D; curv = 0.0; }
            else
            {
                // Chord D = 2R·sinβ, so R = D/(2 sinβ). Length is R·2β and curvature is 2 sinβ/D,
                // signed like β.
                len = D * beta / Math.Sin(beta);           // cung quét 2β
                curv = 2.0 * Math.Sin(beta) / D;
            }
            into.Add(new Segment(r0, z0, angle, curv, len));
            return true;
        }
    }
}
