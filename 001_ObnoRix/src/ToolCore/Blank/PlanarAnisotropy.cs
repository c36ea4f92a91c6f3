/*
 * Builds Hill's quadratic plane-stress criterion from the three plastic strain ratios r₀, r₄₅, r₉₀
 * and uses it to turn a strain into an equivalent strain. Create checks the ratios and runs the
 * constructor, which derives F, G, H, N and the strain-side coefficients A, B, D, S. RAt, MeanR
 * and DeltaR report the ratio in other directions. LogStrain, with AtanhOverRoot, builds the
 * Hencky strain that EquivalentStrain measures.
 */
using System;

namespace ToolCore.Blank
{
    // Associated flow, principal axes along rolling (α = 0) and transverse (α = 90°), plane stress.
    public sealed class PlanarAnisotropy
    {
        internal readonly double A;
        internal readonly double B;
        internal readonly double D;
        internal readonly double S;

        public double R0 { get; }
        public double R45 { get; }
        public double R90 { get; }

        public double F { get; }
        public double G { get; }
        public double H { get; }
        public double N { get; }

        private PlanarAnisotropy(double r0, double r45, double r90)
        {
            R0 = r0;
            R45 = r45;
            R90 = r90;

            G = 1.0 / (1.0 + r0);
            H = r0 / (1.0 + r0);
            F = r0 / (r90 * (1.0 + r0));
            N = (r0 + r90) * (1.0 + 2.0 * r45) / (2.0 * r90 * (1.0 + r0));

            // A, B and D invert the stress-side block [[G + H, −H], [−H, F + H]], and S = 2/N
            // covers shear. With r = 1 in every direction, F = G = H = 0.5, N = 1.5 and det =
            // 0.75, so A = D = 4/3, B = 2/3 and S = 4/3.
            double det = (G + H) * (F + H) - H * H;
            A = (F + H) / det;
            B = H / det;
            D = (G + H) / det;
            S = 2.0 / N;
        }

        /// <summary>
        /// When any ratio is zero, negative, infinite or NaN, returns null with a reason instead of
        /// throwing.
        /// </summary>
        public static PlanarAnisotropy Create(double r0, double r45, double r90, out string reason)
        {
            reason = "";
            if (!Positive(r0) || !Positive(r45) || !Positive(r90))
            {
                reason = "r₀, r₄₅, r₉₀ phải là số dương hữu hạn.";
                return null;
            }
            return new PlanarAnisotropy(r0, r45, r90);
        }

        /// <summary>
        /// Exact comparison, so ratios that differ only by rounding count as planar anisotropic.
        /// </summary>
        public bool IsNormal => R0 == R45 && R45 == R90;

        public double MeanR => (R0 + 2.0 * R45 + R90) / 4.0;

        public double DeltaR => (R0 - 2.0 * R45 + R90) / 2.0;

        /// <summary>
        /// Reproduces the inputs: α = 0 gives H/G = r₀, α = 90° gives H/F = r₉₀, and α = 45° gives
        /// N/(F + G) − 1/2 = r₄₅.
        /// </summary>
        public double RAt(double alphaRad)
        {
            double s = Math.Sin(alphaRad) * Math.Sin(alphaRad);
            double c = Math.Cos(alphaRad) * Math.Cos(alphaRad);
            return (H + (2.0 * N - F - G - 4.0 * H) * s * c) / (F * s + G * c);
        }

        public double EquivalentStrain(double e11, double e12, double e22)
        {
            // With the isotropic coefficients the quantity under the root is 4/3·(e11² + e11·e22 +
            // e22² + e12²). A slightly negative q from rounding is clamped to 0.
            double q = A * e11 * e11 + 2.0 * B * e11 * e22 + D * e22 * e22 + S * e12 * e12;
            return Math.Sqrt(Math.Max(q, 0.0));
        }

        public string Summary() =>
            $"Hill'48 dị hướng phẳng r₀/r₄₅/r₉₀ = {R0:0.###}/{R45:0.###}/{R90:0.###} (r̄ {MeanR:0.###}, Δr {DeltaR:+0.###;-0.###;0})";

        // The Hencky strain whose right Cauchy–Green tensor is C.
        internal static bool LogStrain(double c11, double c12, double c22,
                                       out double e11, out double e12, out double e22)
        {
            e11 = e12 = e22 = 0.0;
            double det = c11 * c22 - c12 * c12;
            double mid = 0.5 * (c11 + c22);
            // C must have a positive determinant and trace. Then x = ((c11 − c22)²/4 + c12²)/mid²
            // stays below 1 and the logarithm in AtanhOverRoot stays finite.
            if (!(det > 0.0) || !(mid > 0.0))
                return false;

            double half = 0.5 * (c11 - c22);
            double x = (half * half + c12 * c12) / (mid * mid);
            double k = 0.5 * AtanhOverRoot(x) / mid;
            // Uses the 2×2 identity ½·ln C = ¼·ln det·I + k·(C − mid·I). For example, C = diag(4,
            // 1) gives x = 0.36, k = ln 2 / 3 and v = ½·ln 2, so e11 = ln 2 and e22 = 0, the
            // halves of ln 4 and ln 1.
            double v = 0.25 * Math.Log(det);
            e11 = v + k * half;
            e22 = v - k * half;
            e12 = k * c12;
            return true;
        }

        // artanh(√s)/√s
        internal const double SeriesLimit = 0.04;
        internal const int SeriesTerms = 15;

        internal static double AtanhOverRoot(double s)
        {
            // Below s = 0.04 the series Σ sᵏ/(2k + 1) replaces the closed form, which is 0/0 at s
            // = 0 where the series gives 1. The fifteen terms leave a remainder of order s¹⁵.
            if (s < SeriesLimit)
            {
                double sum = 0.0;
                double term = 1.0;
                for (int k = 0; k < SeriesTerms; k++)
                {
                    sum += term / (2 * k + 1);
                    term *= s;
                }
                return sum;
            }

            double r = Math.Sqrt(s);
            return 0.5 * Math.Log((1.0 + r) / (1.0 - r)) / r;
        }

        private static bool Positive(double v) => v > 0.0 && !double.IsInfinity(v) && !double.IsNaN(v);
    }
}
