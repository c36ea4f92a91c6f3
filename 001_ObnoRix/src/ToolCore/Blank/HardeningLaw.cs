/*
 * Implements four hardening curves. Each gives flow stress, its strain derivative and its integral
 * from zero (plastic work per volume) as functions of accumulated equivalent strain, and every
 * method treats negative strain as zero. Each constructor rejects parameters that would make the
 * stress non-positive or decreasing. The Hockett-Sherby and Voce laws get their integrals in
 * closed form through the helpers in SpecialFunctions, which avoid cancellation at small arguments
 * and supply the lower incomplete gamma function. The table law fits a monotone cubic Hermite
 * spline once in its constructor and stores node slopes and running integrals, so each later call
 * only has to locate one segment.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>
    /// Swift power law σ̄ = K·(ε₀ + ε̄)^n.
    /// </summary>
    internal sealed class SwiftLaw : HardeningLaw
    {
        /// <summary>
        /// These are public fields so callers can read the coefficients back; HillMaterial copies
        /// them into its own K, N and Eps0.
        /// </summary>
        public readonly double K;
        public readonly double N;
        public readonly double Eps0;

        public SwiftLaw(double k, double n, double eps0)
        {
            // The test is written as !(k > 0) so that NaN, for which every comparison is false, is
            // rejected along with zero and negatives. Infinity passes that test, so it needs its
            // own check.
            if (!(k > 0) || double.IsInfinity(k)) { throw new ArgumentOutOfRangeException(nameof(k), "K phải dương."); }
            if (!(n > 0) || double.IsInfinity(n)) { throw new ArgumentOutOfRangeException(nameof(n), "n phải dương."); }
            if (!(eps0 >= 0) || double.IsInfinity(eps0)) { throw new ArgumentOutOfRangeException(nameof(eps0), "ε₀ không được âm."); }
            K = k;
            N = n;
            Eps0 = eps0;
        }

        public override HardeningKind Kind { get { return HardeningKind.Swift; } }

        /// <summary>
        /// Example: K = 600, N = 0.25, Eps0 = 0 and e = 0.0625 give 600·0.5 = 300. A negative e
        /// gives the stress at zero strain, K·Eps0^N.
        /// </summary>
        public override double Stress(double e)
        {
            return K * Math.Pow(Eps0 + Math.Max(e, 0), N);
        }

        /// <summary>
        /// Closed-form integral of Stress from 0 to e: K/(N+1)·((Eps0+e)^(N+1) − Eps0^(N+1)). With
        /// the numbers above it is 600/1.25·0.0625^1.25 = 480·0.03125 = 15.
        /// </summary>
        public override double Work(double e)
        {
            double strain = Math.Max(e, 0);
            double exponent = N + 1;
            return K / exponent * (Math.Pow(Eps0 + strain, exponent) - Math.Pow(Eps0, exponent));
        }

        /// <summary>
        /// Derivative of Stress in e. When Eps0 is 0 and N &lt; 1, Math.Pow gets base 0 with a
        /// negative exponent at zero strain, so the result there is positive infinity.
        /// </summary>
        public override double Slope(double e)
        {
            return K * N * Math.Pow(Eps0 + Math.Max(e, 0), N - 1);
        }

        public override string Summary()
        {
            return "Swift σ̄ = " + F(K) + "·(" + F(Eps0) + " + ε̄)^" + F(N);
        }
    }

    /// <summary>
    /// Hockett-Sherby law σ̄ = σs − (σs − σi)·exp(−a·ε̄^p).
    /// </summary>
    internal sealed class HockettSherbyLaw : HardeningLaw
    {
        /// <summary>
        /// The last two fields are precomputed from a and p for Work: 1/p is the shape argument of
        /// the gamma function and the scale is a^(−1/p)/p.
        /// </summary>
        private readonly double _saturation;
        private readonly double _initial;
        private readonly double _rate;
        private readonly double _exponent;
        private readonly double _inverseExponent;
        private readonly double _gammaScale;

        public HockettSherbyLaw(double saturation, double initial, double a, double p)
        {
            RequireFinite(saturation, "σs");
            RequireFinite(initial, "σi");
            RequireFinite(a, "a");
            RequireFinite(p, "p");
            // Together these checks keep σ̄ positive and nondecreasing: it starts at σi > 0 and
            // rises toward σs ≥ σi. The parameter names given to the exceptions are the Greek
            // symbols, not the C# parameter names.
            if (!(initial > 0)) { throw new ArgumentOutOfRangeException("σi", "σi phải dương."); }
            if (!(saturation >= initial)) { throw new ArgumentOutOfRangeException("σs", "σs phải ≥ σi (σ̄ không được giảm)."); }
            if (!(a > 0)) { throw new ArgumentOutOfRangeException("a", "a phải dương."); }
            if (!(p > 0) || p > 5) { throw new ArgumentOutOfRangeException("p", "p phải trong (0, 5]."); }
            _saturation = saturation;
            _initial = initial;
            _rate = a;
            _exponent = p;
            _inverseExponent = 1 / p;
            // Substituting u = a·x^p turns ∫₀^ε exp(−a·x^p) dx into a^(−1/p)/p·γ(1/p, a·ε^p); this
            // factor is the part that does not depend on ε.
            _gammaScale = Math.Pow(a, -_inverseExponent) / p;
        }

        public override HardeningKind Kind { get { return HardeningKind.HockettSherby; } }

        public override double Stress(double e)
        {
            double strain = Math.Max(e, 0);
            // Equals σi at zero strain and approaches σs as a·ε̄^p grows; when σs = σi the law is
            // a constant.
            return _saturation - (_saturation - _initial) * Math.Exp(-_rate * Math.Pow(strain, _exponent));
        }

        public override double Slope(double e)
        {
            // For p < 1 the derivative a·p·ε^(p−1) is unbounded at zero, so strain is floored at
            // 1e-9 and a large finite value is returned. For p ≥ 1, zero strain reaches the branch
            // below.
            double strain = Math.Max(e, _exponent < 1 ? 1e-9 : 0);
            if (strain == 0)
            {
                // At ε = 0 the derivative is 0 for p > 1, and (σs − σi)·a for p = 1, where the law
                // is a plain exponential.
                return _exponent != 1 ? 0 : (_saturation - _initial) * _rate;
            }

            double power = _rate * Math.Pow(strain, _exponent);
            // The chain-rule derivative of Stress, (σs − σi)·p·a·ε^p/ε·exp(−a·ε^p), with a·ε^p
            // computed once.
            return (_saturation - _initial) * _exponent * power / strain * Math.Exp(-power);
        }

        public override double Work(double e)
        {
            double strain = Math.Max(e, 0);
            // Zero strain gives zero work without calling LowerGamma.
            if (strain == 0) { return 0; }
            double decayIntegral = _gammaScale * SpecialFunctions.LowerGamma(_inverseExponent, _rate * Math.Pow(strain, _exponent));
            // σs·ε minus the integral of the decaying term, so Work(ε) is the integral of Stress
            // from 0 to ε.
            return _saturation * strain - (_saturation - _initial) * decayIntegral;
        }

        public override string Summary()
        {
            return "Hockett-Sherby σ̄ = " + F(_saturation) + " − (" + F(_saturation) + " − " + F(_initial)
                + ")·exp(−" + F(_rate) + "·ε̄^" + F(_exponent) + ")";
        }
    }

    /// <summary>
    /// Voce law σ̄ = σ₀ + Q·(1 − exp(−b·ε̄)).
    /// </summary>
    internal sealed class VoceLaw : HardeningLaw
    {
        private readonly double _initial;
        private readonly double _gain;
        private readonly double _rate;

        public VoceLaw(double initial, double gain, double rate)
        {
            RequireFinite(initial, "σ₀");
            RequireFinite(gain, "Q");
            RequireFinite(rate, "b");
            if (!(initial > 0)) { throw new ArgumentOutOfRangeException("σ₀", "σ₀ phải dương."); }
            // Q ≥ 0 keeps σ̄ nondecreasing; Q = 0 makes the law the constant σ₀.
            if (!(gain >= 0)) { throw new ArgumentOutOfRangeException("Q", "Q không được âm (σ̄ không được giảm)."); }
            if (!(rate > 0)) { throw new ArgumentOutOfRangeException("b", "b phải dương."); }
            _initial = initial;
            _gain = gain;
            _rate = rate;
        }

        public override HardeningKind Kind { get { return HardeningKind.Voce; } }

        public override double Stress(double e)
        {
            // σ₀ − Q·(exp(−bε) − 1) is the same curve as σ₀ + Q·(1 − exp(−bε)), but ExpM1 keeps
            // precision when bε is small. Example: σ₀ = 200, Q = 100, b = 10 and ε = 0.1 give 200
            // + 100·(1 − e^−1) ≈ 263.2.
            return _initial - _gain * SpecialFunctions.ExpM1(-_rate * Math.Max(e, 0));
        }

        public override double Slope(double e)
        {
            return _gain * _rate * Math.Exp(-_rate * Math.Max(e, 0));
        }

        public override double Work(double e)
        {
            double strain = Math.Max(e, 0);
            // Integral of Stress from 0 to ε: σ₀·ε + Q·(bε − 1 + exp(−bε))/b. ExpTail2 gives the
            // bracketed term without cancellation near zero.
            return _initial * strain + _gain * SpecialFunctions.ExpTail2(_rate * strain) / _rate;
        }

        public override string Summary()
        {
            return "Voce σ̄ = " + F(_initial) + " + " + F(_gain) + "·(1 − exp(−" + F(_rate) + "·ε̄))";
        }
    }

    /// <summary>
    /// Tabulated hardening curve, interpolated by a monotone (Steffen) cubic Hermite spline and
    /// extrapolated linearly past the last point.
    /// </summary>
    internal sealed class TableLaw : HardeningLaw
    {
        /// <summary>
        /// _slopes holds the spline derivative at each node, as computed by SteffenSlopes. _work[i]
        /// is the integral of the spline from strain 0 to node i, with _work[0] = 0.
        /// </summary>
        private readonly double[] _strains;
        private readonly double[] _stresses;
        private readonly double[] _slopes;
        private readonly double[] _work;

        public TableLaw(IReadOnlyList<double> strains, IReadOnlyList<double> stresses)
        {
            if (strains == null) { throw new ArgumentNullException(nameof(strains)); }
            if (stresses == null) { throw new ArgumentNullException(nameof(stresses)); }
            int count = strains.Count;
            if (count != stresses.Count) { throw new ArgumentException("Số ε̄ và số σ̄ của bảng phải bằng nhau."); }
            if (count < 2) { throw new ArgumentException("Bảng hoá bền cần ít nhất 2 điểm."); }

            _strains = new double[count];
            _stresses = new double[count];
            // The loop copies the inputs into new arrays and checks them point by point: finite
            // values, positive stress, strictly increasing strain and nondecreasing stress. A
            // repeated strain such as 0.1, 0.1 fails at the second point.
            for (int i = 0; i < count; i++)
            {
                RequireFinite(strains[i], "ε̄");
                RequireFinite(stresses[i], "σ̄");
                _strains[i] = strains[i];
                _stresses[i] = stresses[i];
                if (!(_stresses[i] > 0))
                {
                    throw new ArgumentException("σ̄ của bảng phải dương (điểm " + i.ToString() + ").");
                }
                if (i > 0 && !(_strains[i] > _strains[i - 1]))
                {
                    throw new ArgumentException("ε̄ của bảng phải tăng ngặt (điểm " + i.ToString() + ").");
                }
                if (i > 0 && _stresses[i] < _stresses[i - 1])
                {
                    throw new ArgumentException("σ̄ của bảng không được giảm (điểm " + i.ToString() + ") — W sẽ mất tính lồi.");
                }
            }

            // The first strain must be zero, so Stress, Slope and Work never evaluate to the left
            // of the table and Work counts from the first node.
            if (_strains[0] != 0)
            {
                throw new ArgumentException("Bảng hoá bền phải bắt đầu ở ε̄ = 0 (ứng suất chảy ban đầu); đang bắt đầu ở " + F(_strains[0]) + ".");
            }

            // Slopes must exist before the loop because SegmentIntegral reads them. Each step adds
            // the full integral of one segment (tau = 1).
            _slopes = SteffenSlopes(_strains, _stresses);
            _work = new double[count];
            for (int i = 1; i < count; i++)
            {
                _work[i] = _work[i - 1] + SegmentIntegral(i - 1, 1);
            }
        }

        public override HardeningKind Kind { get { return HardeningKind.Table; } }

        public double LastStrain { get { return _strains[_strains.Length - 1]; } }

        public override double Stress(double e)
        {
            double strain = Math.Max(e, 0);
            int last = _strains.Length - 1;
            // At or beyond the last node the curve continues as a straight line with the last
            // node's slope, which matches the spline's value and slope there.
            if (strain >= _strains[last])
            {
                return _stresses[last] + _slopes[last] * (strain - _strains[last]);
            }

            // Cubic Hermite form on segment i with t in [0, 1). The four basis polynomials weight
            // the end values and the end slopes, with the slopes scaled by the segment width. At t
            // = 0 it gives _stresses[i] and at t = 1 it gives _stresses[i + 1].
            int i = Segment(strain);
            double width = _strains[i + 1] - _strains[i];
            double t = (strain - _strains[i]) / width;
            double t2 = t * t;
            double t3 = t2 * t;
            return (2 * t3 - 3 * t2 + 1) * _stresses[i]
                + (t3 - 2 * t2 + t) * width * _slopes[i]
                + (-2 * t3 + 3 * t2) * _stresses[i + 1]
                + (t3 - t2) * width * _slopes[i + 1];
        }

        public override double Slope(double e)
        {
            double strain = Math.Max(e, 0);
            int last = _strains.Length - 1;
            if (strain >= _strains[last])
            {
                return _slopes[last];
            }

            int i = Segment(strain);
            double width = _strains[i + 1] - _strains[i];
            double t = (strain - _strains[i]) / width;
            double t2 = t * t;
            // Derivative of the Hermite polynomial in t, divided by width to convert d/dt into
            // d/dε̄.
            return ((6 * t2 - 6 * t) * _stresses[i]
                + (3 * t2 - 4 * t + 1) * width * _slopes[i]
                + (-6 * t2 + 6 * t) * _stresses[i + 1]
                + (3 * t2 - 2 * t) * width * _slopes[i + 1]) / width;
        }

        public override double Work(double e)
        {
            double strain = Math.Max(e, 0);
            int last = _strains.Length - 1;
            if (strain >= _strains[last])
            {
                double beyond = strain - _strains[last];
                // Running integral up to the last node plus the area under the straight
                // extrapolation: σ_last·Δ + ½·slope·Δ².
                return _work[last] + _stresses[last] * beyond + 0.5 * _slopes[last] * beyond * beyond;
            }

            int i = Segment(strain);
            double width = _strains[i + 1] - _strains[i];
            // Whole segments before i come from _work[i]; the partial segment is integrated in
            // closed form up to the local parameter.
            return _work[i] + SegmentIntegral(i, (strain - _strains[i]) / width);
        }

        public override string Summary()
        {
            return "Bảng " + _strains.Length.ToString() + " điểm, ε̄ 0…" + F(LastStrain)
                + ", σ̄ " + F(_stresses[0]) + "…" + F(_stresses[_stresses.Length - 1])
                + " MPa (quá ε̄ = " + F(LastStrain) + " là ngoại suy thẳng)";
        }

        /// <summary>Integral of the Hermite segment <paramref name="i"/> from its start to the local parameter <paramref name="tau"/>.</summary>
        private double SegmentIntegral(int i, double tau)
        {
            // Each coefficient is the integral from 0 to tau of one Hermite basis function, e.g.
            // ∫(2t³ − 3t² + 1)dt = tau⁴/2 − tau³ + tau, and the outer width converts dt into dε̄.
            // At tau = 1 the result is width·((y_i + y_{i+1})/2 + width·(m_i − m_{i+1})/12).
            double width = _strains[i + 1] - _strains[i];
            double tau2 = tau * tau;
            double tau3 = tau2 * tau;
            double tau4 = tau3 * tau;
            double startValue = tau4 / 2 - tau3 + tau;
            double startSlope = tau4 / 4 - 2 * tau3 / 3 + tau2 / 2;
            double endValue = -tau4 / 2 + tau3;
            double endSlope = tau4 / 4 - tau3 / 3;
            return width * (startValue * _stresses[i] + startSlope * width * _slopes[i]
                + endValue * _stresses[i + 1] + endSlope * width * _slopes[i + 1]);
        }

        /// <summary>
        /// Binary search that keeps _strains[low] ≤ x &lt; _strains[high] and returns i with
        /// _strains[i] ≤ x &lt; _strains[i + 1]. Callers handle x at or past the last node
        /// beforehand, and x ≥ 0 = _strains[0], so the invariant holds from the start.
        /// </summary>
        private int Segment(double x)
        {
            int low = 0;
            int high = _strains.Length - 1;
            while (high - low > 1)
            {
                int mid = (low + high) >> 1;
                if (_strains[mid] <= x) { low = mid; }
                else { high = mid; }
            }
            return low;
        }

        internal static double[] SteffenSlopes(double[] x, double[] y)
        {
            int n = x.Length;
            double[] slopes = new double[n];
            // With two points the curve is the straight line through them, so both node slopes
            // equal the single secant.
            if (n == 2)
            {
                slopes[0] = slopes[1] = (y[1] - y[0]) / (x[1] - x[0]);
                return slopes;
            }

            double[] widths = new double[n - 1];
            double[] secants = new double[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                widths[i] = x[i + 1] - x[i];
                secants[i] = (y[i + 1] - y[i]) / widths[i];
            }

            // Steffen's interior slope is the derivative of the parabola through three
            // neighbouring points, limited to twice the smaller neighbouring secant. It is zero
            // where the secants differ in sign or one of them is zero. Example: x = 0, 1, 2 and y
            // = 100, 110, 130 give secants 10 and 20, a parabola slope of 15, and a node slope of
            // 2·min(10, 20, 7.5) = 15.
            for (int i = 1; i < n - 1; i++)
            {
                double parabola = (secants[i - 1] * widths[i] + secants[i] * widths[i - 1]) / (widths[i - 1] + widths[i]);
                slopes[i] = (Math.Sign(secants[i - 1]) + Math.Sign(secants[i]))
                    * Math.Min(Math.Min(Math.Abs(secants[i - 1]), Math.Abs(secants[i])), 0.5 * Math.Abs(parabola));
            }

            // End slopes use a one-sided three-point estimate, so these lines need n ≥ 3, which
            // the n == 2 branch above ensures.
            slopes[0] = EndSlope(secants[0], secants[1], widths[0], widths[1]);
            slopes[n - 1] = EndSlope(secants[n - 2], secants[n - 3], widths[n - 2], widths[n - 3]);
            return slopes;
        }

        private static double EndSlope(double s0, double s1, double h0, double h1)
        {
            // Slope at the end of the parabola through the first three points. It is set to 0 if
            // its sign disagrees with the end secant s0, and capped at 2·s0 if larger, which keeps
            // the end segment monotone. Example: s0 = 10, s1 = 20, h0 = h1 = 1 gives 15 − 10 = 5;
            // the far end of the same table, with s0 = 20 and s1 = 10, gives 30 − 5 = 25.
            double slope = s0 * (1 + h0 / (h0 + h1)) - s1 * h0 / (h0 + h1);
            if (slope * s0 <= 0) { return 0; }
            if (Math.Abs(slope) > 2 * Math.Abs(s0)) { return 2 * s0; }
            return slope;
        }
    }

    /// <summary>
    /// Numerical helpers for the closed-form integrals of the Voce and Hockett-Sherby laws.
    /// </summary>
    internal static class SpecialFunctions
    {
        /// <summary>exp(x) − 1 without cancellation for small x.</summary>
        public static double ExpM1(double x)
        {
            // For |x| ≥ 0.01 the direct form loses little precision; below that, the Taylor series
            // x + x²/2! + … up to x¹¹/11! is used.
            if (Math.Abs(x) >= 0.01)
            {
                return Math.Exp(x) - 1;
            }

            double term = x;
            double sum = x;
            for (int k = 2; k < 12; k++)
            {
                term *= x / k;
                sum += term;
            }
            return sum;
        }

        /// <summary>x − 1 + exp(−x) without cancellation for small x.</summary>
        public static double ExpTail2(double x)
        {
            if (Math.Abs(x) >= 0.1)
            {
                return x - 1 + Math.Exp(-x);
            }

            // Series x²/2 − x³/6 + x⁴/24 − …, where each term is the previous one multiplied by
            // −x/k; the leading x − 1 + 1 cancels exactly.
            double term = x * x / 2;
            double sum = term;
            for (int k = 3; k < 20; k++)
            {
                term *= -x / k;
                sum += term;
            }
            return sum;
        }

        /// <summary>Lower incomplete gamma function γ(s, x).</summary>
        public static double LowerGamma(double s, double x)
        {
            // Returns zero for non-positive x, so the callers' zero-strain case needs no special
            // handling; s must be positive for the series.
            if (x <= 0) { return 0; }
            double logPart = s * Math.Log(x) - x;

            // Below x = s + 1 the series x^s·e^(−x)·Σ xⁿ/(s(s+1)…(s+n)) converges quickly; logPart
            // is ln(x^s·e^(−x)). Summation stops when a term falls below 1e-17 of the sum, or
            // after 1000 terms.
            if (x < s + 1)
            {
                // --- series ---
                double term = 1 / s;
                double sum = term;
                for (int n = 1; n < 1000; n++)
                {
                    term *= x / (s + n);
                    sum += term;
                    if (Math.Abs(term) < Math.Abs(sum) * 1e-17) { break; }
                }

                return sum * Math.Exp(logPart);
            }

            // --- upper incomplete gamma by Lentz continued fraction ---
            const double FPMin = 1e-300;
            const double ContinuedFractionEps = 1e-16;
            // Otherwise the upper function Γ(s, x) comes from a continued fraction evaluated by
            // the modified Lentz method, where FPMin replaces any denominator that would reach
            // zero. The result is Γ(s) minus that upper part.
            double b = x + 1 - s, c = 1 / FPMin;
            double d = 1 / b;
            double h = d;
            for (int i = 1; i < 1000; i++)
            {
                double an = -i * (i - s);
                b += 2;
                d = an * d + b;
                if (Math.Abs(d) < FPMin) { d = FPMin; }
                c = b + an / c;
                if (Math.Abs(c) < FPMin) { c = FPMin; }
                d = 1 / d;
                double delta = d * c;
                h *= delta;
                if (Math.Abs(delta - 1) < ContinuedFractionEps) { break; }
            }
            return Gamma(s) - Math.Exp(logPart) * h;
        }

        /// <summary>Gamma function by the Lanczos approximation (g = 7).</summary>
        public static double Gamma(double s)
        {
            // The reflection formula Γ(s)·Γ(1 − s) = π/sin(πs) moves arguments below 0.5 into the
            // range where the Lanczos sum is used.
            if (s < 0.5)
            {
                return Math.PI / (Math.Sin(Math.PI * s) * Gamma(1 - s));
            }

            // Lanczos form with g = 7: t = (s − 1) + g + 0.5, and the series adds each table
            // coefficient divided by (s − 1 + i).
            s -= 1;
            double series = Lanczos[0];
            double t = s + 7.5;
            for (int i = 1; i < Lanczos.Length; i++)
            {
                series += Lanczos[i] / (s + i);
            }
            return Math.Sqrt(2 * Math.PI) * Math.Pow(t, s + 0.5) * Math.Exp(-t) * series;
        }

        /// <summary>
        /// Coefficients read by Gamma; their count fixes the length of its series loop.
        /// </summary>
        private static readonly double[] Lanczos =
        {
            0.99999999999980993, 676.5203681218851, -1259.1392167224028,
            771.32342877765313, -176.61502916214059, 12.507343278686905,
            -0.13857109526572012, 9.9843695780195716e-6, 1.5056327351493116e-7,
        };
    }
}
