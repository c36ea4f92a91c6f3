using System;

namespace ToolCore.Blank
{
    /// <summary>
    /// Plane-stress material: Hill-1948 yield surface + a pluggable hardening law.
    /// </summary>
    public sealed class HillMaterial
    {
        /// <summary>Normal anisotropy R.</summary>
        public double R { get; }

        /// <summary>Swift strength coefficient; NaN for any other law.</summary>
        public double K { get; }

        /// <summary>Swift hardening exponent; NaN for any other law.</summary>
        public double N { get; }

        /// <summary>Swift pre-strain ε₀; NaN for any other law.</summary>
        public double Eps0 { get; }

        public HillMaterial(double normalAnisotropy, double strengthCoefficient, double hardeningExponent, double preStrain)
        {
            if (normalAnisotropy <= 0) { throw new ArgumentOutOfRangeException(nameof(normalAnisotropy)); }
            if (strengthCoefficient <= 0) { throw new ArgumentOutOfRangeException(nameof(strengthCoefficient)); }
            if (hardeningExponent <= 0) { throw new ArgumentOutOfRangeException(nameof(hardeningExponent)); }
            if (preStrain < 0) { throw new ArgumentOutOfRangeException(nameof(preStrain)); }
            R = normalAnisotropy;
            K = strengthCoefficient;
            N = hardeningExponent;
            Eps0 = preStrain;
            Hardening = new SwiftLaw(strengthCoefficient, hardeningExponent, preStrain);
        }

        /// <summary>A material driven by an arbitrary <see cref="HardeningLaw"/> — the
        /// Hockett-Sherby / Voce / tabulated constants.</summary>
        public HillMaterial(double normalAnisotropy, HardeningLaw hardening)
        {
            if (normalAnisotropy <= 0) { throw new ArgumentOutOfRangeException(nameof(normalAnisotropy)); }
            Hardening = hardening ?? throw new ArgumentNullException(nameof(hardening));
            R = normalAnisotropy;
            // K, N and Eps0 are copied only from a Swift law and are NaN for any other.
            if (hardening is SwiftLaw swift) { K = swift.K; N = swift.N; Eps0 = swift.Eps0; }
            else { K = N = Eps0 = double.NaN; }
        }

        /// <summary>The hardening curve σ̄(ε). The <see cref="K"/> / <see cref="N"/> /
        /// <see cref="Eps0"/> properties hold the Swift coefficients and
        /// are NaN for any other law — read the law, not those.</summary>
        public HardeningLaw Hardening { get; }

        /// <summary>True when the law is the Swift law <c>K·(ε₀+ε̄)^n</c> (the K/N/Eps0
        /// properties apply).</summary>
        public bool IsSwift { get { return Hardening.Kind == HardeningKind.Swift; } }

        /// <summary>Plastic-anisotropy parameter C = R/(1+R), R = 1 ⇒ C = 0.5.</summary>
        public double C { get { return R / (1 + R); } }

        /// <summary>
        /// Hill-1948 equivalent stress σ̄ = √(s₁² + s₂² − 2C·s₁s₂).
        /// </summary>
        public double EquivalentStress(double s1, double s2)
        {
            // For R > 0, C lies in (0, 1), so the form is at least (1 − C)(s₁² + s₂²) ≥ 0. The Max
            // only absorbs round-off.
            return Math.Sqrt(Math.Max(s1 * s1 + s2 * s2 - 2 * C * s1 * s2, 0));
        }

        /// <summary>
        /// ē = (1 + R) / √(1 + 2R) · √(e₁² + e₂² + 2C·e₁e₂).
        /// R = 1 ⇒ ē = √(4/3)·√(e₁² + e₂² + e₁e₂).
        /// </summary>
        public double EquivalentStrain(double e1, double e2)
        {
            double interior = e1 * e1 + e2 * e2 + 2 * C * e1 * e2;
            if (interior < 0) { interior = 0; } // round-off at C = ±1
            // For example, R = 1, e₁ = 0.1 and e₂ = −0.05 give interior 0.0075 and ē =
            // (2/√3)·0.0866 ≈ 0.1.
            return (1 + R) / Math.Sqrt(1 + 2 * R) * Math.Sqrt(interior);
        }

        /// <summary>The law's stress at accumulated strain ē.</summary>
        public double FlowStress(double equivalentStrain) { return Hardening.Stress(equivalentStrain); }

        /// <summary>Per-volume plastic work at accumulated strain ē.</summary>
        public double PlasticWorkDensity(double equivalentStrain) { return Hardening.Work(equivalentStrain); }

        /// <summary>
        /// Hill 1948 with σ₃ = 0: σ₁ = (H/ē)(1 − C²)⁻¹ (e₁ + C·e₂), σ₂ = (H/ē)(1 − C²)⁻¹ (C·e₁ + e₂)
        /// with H = H(ē) the hardening law.
        /// </summary>
        /// <remarks>
        /// Returns zero stress when ē or 1 − C² is vanishingly small.
        /// </remarks>
        public void PrincipalStress(double e1, double e2, out double s1, out double s2)
        {
            s1 = 0;
            s2 = 0;
            double equivalentStrain = EquivalentStrain(e1, e2);
            // The stress formula below divides by ē, so near-zero strain returns zero stress.
            if (equivalentStrain <= 1e-12)
            {
                return;
            }

            double normalizer = 1 - C * C;
            // 1 − C² = (1 + 2R)/(1 + R)², which approaches 0 only for very large R.
            if (Math.Abs(normalizer) < 1e-12)
            {
                return;
            }

            double flow = FlowStress(equivalentStrain) / equivalentStrain / normalizer;
            s1 = flow * (e1 + C * e2);
            // With the R = 1 example above, normalizer = 0.75 gives s₁ = H(0.1) and s₂ = 0, so
            // that strain path maps to uniaxial stress.
            s2 = flow * (C * e1 + e2);
        }
    }
}
