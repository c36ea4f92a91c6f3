/*
 * Computes plane-stress stress, energy and tangent for an isotropic-elastic sheet with a quadratic
 * anisotropic yield measure and isotropic hardening. It works in a rotated strain basis where the
 * elastic stiffness is diagonal. Strains are converted with ToOrthonormal and passed with the
 * previous State to Update, and the caller carries the returned State to the next step. In the
 * default incremental mode, Update makes an elastic trial and, on yield, solves a return mapping
 * for one scalar by bracketed Newton iteration. A copy made by AsDeformationTheory routes Update
 * and Stress through UpdateTotal, which treats the response as a nonlinear potential of total
 * strain and ignores the previous state.
 */
using System;

namespace ToolCore.Blank
{
    public sealed class ElastoPlasticMembrane
    {
        public const double DefaultYoungMpa = 2.0e5;
        public const double DefaultPoisson = 0.3;
        /// <summary>
        /// Selects deformation-theory mode; only AsDeformationTheory sets it.
        /// </summary>
        private bool _total;

        private static readonly double Sqrt2 = Math.Sqrt(2.0);

        private const double TotalSmoothing = 0.001;

        /// <summary>
        /// In incremental mode, P1 to P3 hold plastic strain in the ToOrthonormal basis and Alpha
        /// holds the accumulated equivalent plastic strain. UpdateTotal instead stores the total
        /// strain and the square root of its quadratic measure phi.
        /// </summary>
        public struct State
        {
            public double P1;
            public double P2;
            public double P3;
            public double Alpha;
        }

        /// <summary>
        /// Non-finite or non-positive anisotropy or modulus, and poisson outside the open range
        /// (-1, 0.5), throw; the negated comparisons also reject NaN. C = R / (1 + R) gives the
        /// yield weights P1 = 1 - C and P2 = 1 + C, so R = 1 yields 0.5 and 1.5. D1 = E / (1 - ν)
        /// and D2 = E / (1 + ν) are the diagonal moduli; E = 2.0e5 and ν = 0.3 give about 285714
        /// and 153846.
        /// </summary>
        public ElastoPlasticMembrane(double normalAnisotropy, HardeningLaw hardening, double youngMpa, double poisson)
        {
            if (!(normalAnisotropy > 0.0) || double.IsInfinity(normalAnisotropy))
            {
                throw new ArgumentOutOfRangeException("normalAnisotropy");
            }
            if (!(youngMpa > 0.0) || double.IsInfinity(youngMpa))
            {
                throw new ArgumentOutOfRangeException("youngMpa");
            }
            if (!(poisson > -1.0) || !(poisson < 0.5))
            {
                throw new ArgumentOutOfRangeException("poisson");
            }

            Hardening = hardening ?? throw new ArgumentNullException("hardening");
            R = normalAnisotropy;
            C = R / (1.0 + R);
            YoungMpa = youngMpa;
            Poisson = poisson;
            D1 = youngMpa / (1.0 - poisson);
            D2 = youngMpa / (1.0 + poisson);
            P1 = 1.0 - C;
            P2 = 1.0 + C;
        }

        /// <summary>
        /// Substitutes the default modulus when youngMpa is not positive and finite, and the
        /// default ratio when poisson is outside (-1, 0.5) or exactly zero, so these two arguments
        /// never make the constructor throw.
        /// </summary>
        public static ElastoPlasticMembrane From(HillMaterial material, double youngMpa, double poisson)
        {
            double e = youngMpa > 0.0 && !double.IsInfinity(youngMpa) ? youngMpa : DefaultYoungMpa;
            double pr = poisson > -1.0 && poisson < 0.5 && poisson != 0.0 ? poisson : DefaultPoisson;
            return new ElastoPlasticMembrane(material.R, material.Hardening, e, pr);
        }

        public ElastoPlasticMembrane AsDeformationTheory()
        {
            return new ElastoPlasticMembrane(R, Hardening, YoungMpa, Poisson) { _total = true };
        }

        public bool IsDeformationTheory
        {
            get { return _total; }
        }

        public double R { get; }

        public double C { get; }

        public double YoungMpa { get; }

        public double Poisson { get; }

        public HardeningLaw Hardening { get; }

        public double D1 { get; }

        public double D2 { get; }

        public double P1 { get; }

        public double P2 { get; }

        /// <summary>
        /// Example: for R = 1 (P1 = 0.5, P2 = 1.5), a pure y1 = 100 gives about 70.7.
        /// </summary>
        public double EquivalentStress(double y1, double y2, double y3)
        {
            return Math.Sqrt(Math.Max(P1 * y1 * y1 + P2 * (y2 * y2 + y3 * y3), 0.0));
        }

        /// <summary>
        /// Rotates tensor strain into a basis where plane-stress elasticity is diagonal; the √2 on
        /// shear keeps dot products equal to full tensor contractions. Example: e11 = 0.01, e22 = 0
        /// and e12 = 0 give x1 = x2 ≈ 0.00707 and x3 = 0. FromOrthonormal maps stress back, using
        /// y3 / √2 for shear.
        /// </summary>
        public static void ToOrthonormal(double e11, double e22, double e12,
            out double x1, out double x2, out double x3)
        {
            x1 = (e11 + e22) / Sqrt2;
            x2 = (e11 - e22) / Sqrt2;
            x3 = Sqrt2 * e12;
        }

        public static void FromOrthonormal(double y1, double y2, double y3,
            out double s11, out double s22, out double s12)
        {
            s11 = (y1 + y2) / Sqrt2;
            s22 = (y1 - y2) / Sqrt2;
            s12 = y3 / Sqrt2;
        }

        /// <summary>
        /// Plastic flow keeps volume, so the plastic thickness strain is -(p11 + p22) = -√2·P1. The
        /// elastic part follows from zero stress through the thickness: -ν / (1 - ν) times the
        /// elastic in-plane sum √2·(x1 - P1).
        /// </summary>
        public double ThicknessStrain(double x1, in State state)
        {
            return -Sqrt2 * state.P1 - Sqrt2 * Poisson / (1.0 - Poisson) * (x1 - state.P1);
        }

        /// <summary>
        /// Takes the previous state and total strain in the orthonormal basis, and fills stress
        /// (first three entries), the optional tangent (row-major 3 × 3), the step energy and the
        /// next state. Returns false when a value turns non-finite or the solve fails. next starts
        /// as a copy of previous and energy as NaN, so failures before the state update leave them
        /// that way.
        /// </summary>
        public bool Update(in State previous, double x1, double x2, double x3, out double energy,
            double[] stress, double[] tangent, out State next)
        {
            next = previous;
            energy = double.NaN;
            if (stress == null || stress.Length < 3)
            {
                throw new ArgumentException("Cần mảng ứng suất 3 phần tử.", "stress");
            }
            if (tangent != null && tangent.Length < 9)
            {
                throw new ArgumentException("Cần mảng tiếp tuyến 9 phần tử.", "tangent");
            }

            if (_total)
            {
                return UpdateTotal(x1, x2, x3, out energy, stress, tangent, out next);
            }

            // The trial stress assumes the whole increment is elastic: the strain minus the stored
            // plastic strain, times the diagonal moduli.
            double e11 = x1 - previous.P1;
            double e22 = x2 - previous.P2;
            double e12 = x3 - previous.P3;
            double t1 = D1 * e11;
            double t2 = D2 * e22;
            double t3 = D2 * e12;

            double eq = EquivalentStress(t1, t2, t3);
            double alpha0 = Math.Max(previous.Alpha, 0.0);
            double flow = Hardening.Stress(alpha0);
            if (!Finite(eq) || !Finite(flow))
            {
                return false;
            }
            // Elastic when the trial equivalent stress lies within a relative 1e-12 of the flow
            // stress. The trial stress is then accepted, the energy is half the strain-stress
            // product, and the tangent is the diagonal moduli.
            if (eq <= flow * (1.0 + 1.0e-12))
            {

                stress[0] = t1;
                stress[1] = t2;
                stress[2] = t3;
                energy = 0.5 * (e11 * t1 + e22 * t2 + e12 * t3);
                if (tangent != null)
                {
                    Array.Clear(tangent, 0, 9);
                    tangent[0] = D1;
                    tangent[4] = D2;
                    tangent[8] = D2;
                }
                return Finite(energy);
            }

            // With Δ = dλ / equivalent stress, a backward-Euler return gives each component y = t
            // / (1 + D·P·Δ), so the whole return reduces to one unknown Δ; pi1 and pi2 are those
            // D·P products.
            double pi1 = D1 * P1;
            double pi2 = D2 * P2;

            double Eq(double deltaAlpha)
            {
                return EquivalentStress(t1 / (1.0 + pi1 * deltaAlpha), t2 / (1.0 + pi2 * deltaAlpha), t3 / (1.0 + pi2 * deltaAlpha));
            }

            // Zero when the returned equivalent stress equals the flow stress after hardening by
            // Δ·Eq(Δ); positive at Δ = 0 because the trial stress lies above yield.
            double Residual(double deltaAlpha)
            {
                double current = Eq(deltaAlpha);
                return current - Hardening.Stress(alpha0 + deltaAlpha * current);
            }

            double low = 0.0;
            // Starting guess for the upper end of the bracket; the 1e-300 keeps it positive so
            // that quadrupling can grow it. While the residual there is still positive, low moves
            // up and high is quadrupled, failing after 200 expansions or on overflow.
            double high = (eq - flow) / (eq * Math.Min(pi1, pi2)) + 1.0e-300;
            int expansions = 0;
            while (Residual(high) > 0.0)
            {
                low = high;
                high *= 4.0;
                if (++expansions > 200 || !Finite(high))
                {
                    return false;
                }
            }

            double da = 0.5 * (low + high);
            for (int iter = 0; iter < 200; iter++)
            {
                double current = Eq(da);
                double residual = current - Hardening.Stress(alpha0 + da * current);
                if (!Finite(residual))
                {
                    return false;
                }
                if (residual > 0.0)
                {
                    low = da;
                }
                else
                {
                    high = da;
                }
                // Stops when the residual is within 1e-13 of the flow stress (or of 1 when the
                // flow stress is below 1), or when the bracket has shrunk to 1e-16 of its upper
                // end.
                if (Math.Abs(residual) <= 1.0e-13 * Math.Max(flow, 1.0) || high - low <= 1.0e-16 * high)
                {
                    break;
                }
                double s1 = t1 / (1.0 + pi1 * da);
                double s2 = t2 / (1.0 + pi2 * da);
                double s3 = t3 / (1.0 + pi2 * da);
                // dEq is the derivative of Eq with respect to Δ, taken through y = t / (1 + pi·Δ);
                // dResidual adds the chain-rule term for the hardening argument alpha0 + Δ·Eq.
                double dEq = -(P1 * s1 * s1 * pi1 / (1.0 + pi1 * da) + P2 * (s2 * s2 + s3 * s3) * pi2 / (1.0 + pi2 * da)) / current;
                double slope = Hardening.Slope(alpha0 + da * current);
                if (!Finite(slope))
                {
                    slope = 0.0;
                }
                double dResidual = dEq - slope * (current + da * dEq);
                // A Newton step is taken only when the slope is negative and the step lands
                // strictly inside the bracket; otherwise bisection keeps the root bracketed.
                double newton = dResidual < 0.0 ? da - residual / dResidual : double.NaN;
                da = newton > low && newton < high ? newton : 0.5 * (low + high);
            }

            double x1r = t1 / (1.0 + pi1 * da);
            double x2r = t2 / (1.0 + pi2 * da);
            double x3r = t3 / (1.0 + pi2 * da);

            double eqReturn = EquivalentStress(x1r, x2r, x3r);
            if (!(eqReturn > 0.0))
            {
                return false;
            }
            // dλ = Δ·eq recovers the plastic multiplier, and n is the gradient of EquivalentStress
            // at the returned stress, so plastic strain grows along the yield normal and Alpha
            // grows by dλ.
            double dLambda = da * eqReturn;
            double n1 = P1 * x1r / eqReturn;
            double n2 = P2 * x2r / eqReturn;
            double n3 = P2 * x3r / eqReturn;

            next.P1 = previous.P1 + dLambda * n1;
            next.P2 = previous.P2 + dLambda * n2;
            next.P3 = previous.P3 + dLambda * n3;
            next.Alpha = alpha0 + dLambda;
            double r1 = x1 - next.P1;
            double r2 = x2 - next.P2;
            double r3 = x3 - next.P3;
            stress[0] = x1r;
            stress[1] = x2r;
            stress[2] = x3r;
            // The step energy is the elastic energy at the new state plus the hardening work from
            // alpha0 to next.Alpha.
            energy = 0.5 * (D1 * r1 * r1 + D2 * (r2 * r2 + r3 * r3))
                     + Hardening.Work(next.Alpha) - Hardening.Work(alpha0);
            if (!Finite(energy))
            {
                return false;
            }
            if (tangent == null)
            {
                return true;
            }

            // h1 and h2 are the moduli reduced by the plastic compliance Δ·P. np adds scale·g·gᵀ,
            // with g = h·n, to that diagonal, which requires denom = 1 - Δ·n·g to be positive. The
            // tangent then subtracts q·qᵀ / divisor, with q = np·n, where divisor also includes
            // the hardening slope at next.Alpha and must be positive. Only upper entries are
            // computed, then mirrored.
            double h1 = 1.0 / (1.0 / D1 + da * P1);
            double h2 = 1.0 / (1.0 / D2 + da * P2);
            double g1 = h1 * n1;
            double g2 = h2 * n2;
            double g3 = h2 * n3;
            double ngn = n1 * g1 + n2 * g2 + n3 * g3;
            double denom = 1.0 - da * ngn;
            if (!(denom > 0.0))
            {
                return false;
            }
            double scale = da / denom;
            double[] np = new double[9];
            np[0] = h1 + scale * g1 * g1;
            np[1] = scale * g1 * g2;
            np[2] = scale * g1 * g3;
            np[4] = h2 + scale * g2 * g2;
            np[5] = scale * g2 * g3;
            np[8] = h2 + scale * g3 * g3;
            np[3] = np[1];
            np[6] = np[2];
            np[7] = np[5];

            double q1 = np[0] * n1 + np[1] * n2 + np[2] * n3;
            double q2 = np[3] * n1 + np[4] * n2 + np[5] * n3;
            double q3 = np[6] * n1 + np[7] * n2 + np[8] * n3;
            double hardeningSlope = Hardening.Slope(next.Alpha);
            if (!Finite(hardeningSlope))
            {
                hardeningSlope = 0.0;
            }
            double divisor = hardeningSlope + n1 * q1 + n2 * q2 + n3 * q3;
            if (!(divisor > 0.0))
            {
                return false;
            }
            tangent[0] = np[0] - q1 * q1 / divisor;
            tangent[1] = np[1] - q1 * q2 / divisor;
            tangent[2] = np[2] - q1 * q3 / divisor;
            tangent[4] = np[4] - q2 * q2 / divisor;
            tangent[5] = np[5] - q2 * q3 / divisor;
            tangent[8] = np[8] - q3 * q3 / divisor;
            tangent[3] = tangent[1];
            tangent[6] = tangent[2];
            tangent[7] = tangent[5];
            for (int k = 0; k < 9; k++)
            {
                if (!Finite(tangent[k]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// In incremental mode, returns only the elastic stress from the stored plastic strain,
        /// with no yield check. In deformation-theory mode, runs UpdateTotal without a tangent and
        /// discards its state and energy.
        /// </summary>
        public void Stress(in State state, double x1, double x2, double x3,
            out double y1, out double y2, out double y3)
        {
            if (!_total)
            {
                y1 = D1 * (x1 - state.P1);
                y2 = D2 * (x2 - state.P2);
                y3 = D2 * (x3 - state.P3);
                return;
            }
            double[] sig = new double[3];
            double energy;
            State next;
            UpdateTotal(x1, x2, x3, out energy, sig, null, out next);
            y1 = sig[0];
            y2 = sig[1];
            y3 = sig[2];
        }

        /// <summary>
        /// Treats Hardening.Work of an effective strain as an energy potential of total strain. phi
        /// is the quadratic strain measure with inverse weights 1/P1 and 1/P2, and the stress is
        /// its gradient, H(effective)·d(effective)/dphi·dphi/dx.
        /// </summary>
        private bool UpdateTotal(double x1, double x2, double x3, out double energy,
            double[] stress, double[] tangent, out State next)
        {
            next = default(State);
            energy = double.NaN;
            double ia = 1.0 / P1;
            double ik = 1.0 / P2;
            double phi = ia * x1 * x1 + ik * (x2 * x2 + x3 * x3);
            double smoothing = 1.0e-6;
            // effective = phi / sqrt(phi + 1e-6) tends to sqrt(phi) for large phi and stays smooth
            // at zero; for phi = 0.01 it is about 0.099995 rather than 0.1.
            double eps = Math.Sqrt(phi + smoothing);
            double effective = phi / eps;
            // dphi is d(effective)/dphi = (phi + 2s) / (2·(phi + s)^1.5), with s the smoothing,
            // and ddphi below is its derivative.
            double dphi = (phi + 2.0 * smoothing) / (2.0 * eps * eps * eps);

            double ma = Hardening.Stress(effective);
            double mp = Hardening.Work(effective);
            if (!Finite(mp) || !Finite(ma))
            {
                return false;
            }
            energy = mp;
            double c1 = 2.0 * ia * x1;
            double c2 = 2.0 * ik * x2;
            double c3 = 2.0 * ik * x3;
            double w = ma * dphi;
            stress[0] = w * c1;
            stress[1] = w * c2;
            stress[2] = w * c3;
            next.P1 = x1;
            next.P2 = x2;
            next.P3 = x3;
            // Alpha records the unsmoothed sqrt(phi), not the effective value passed to the
            // hardening law.
            next.Alpha = Math.Sqrt(phi);
            if (tangent == null)
            {
                return true;
            }
            double ddphi = -(phi + 4.0 * smoothing) / (4.0 * eps * eps * eps * eps * eps);
            double lambda = Hardening.Slope(effective);
            if (!Finite(lambda))
            {
                lambda = 0.0;
            }
            double pk = lambda * dphi * dphi + ma * ddphi;
            double[] gradient = new double[]
            {
                c1, c2, c3
            };
            double[] weights = new double[]
            {
                ia, ik, ik
            };
            // The tangent is pk·c·cᵀ plus the diagonal 2·w·weight term from the Hessian of phi; pk
            // combines the hardening slope with the curvature of the smoothed measure.
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    tangent[3 * i + j] = pk * gradient[i] * gradient[j] + ((i == j) ? (w * 2.0 * weights[i]) : 0.0);
                }
            }
            for (int k = 0; k < 9; k++)
            {
                if (!Finite(tangent[k]))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Finite(double x)
        {
            return !double.IsNaN(x) && !double.IsInfinity(x);
        }
    }
}
