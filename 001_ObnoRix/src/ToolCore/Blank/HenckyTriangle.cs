/*
 * Computes three strain coordinates of a constant-strain triangle from its current node positions
 * and a reference shape: x1 from the log of the area change, and x2 and x3 from the in-plane
 * distortion. ReferenceInverse is called first on the reference corners. Its inverse edge matrix
 * is then passed either to StrainCoordinates, which gives values only, or to Evaluate. Evaluate
 * repeats the same arithmetic in SecondDual6 numbers, so each free node's two displacement
 * parameters yield first and second derivatives. Phi supplies a smooth factor and its derivatives,
 * shared by both paths.
 */
using System;

namespace ToolCore.Blank
{
    /// <summary>
    /// One node of a constant-strain triangle.
    /// </summary>
    /// <remarks>
    /// A free node is displaced by two parameters along the in-plane directions
    /// <c>(J00, J10, J20)</c> and <c>(J01, J11, J21)</c>. Fixed nodes carry zero Jacobians.
    /// </remarks>
    internal struct HenckyNode
    {
        /// <summary>
        /// Jxy is the derivative of coordinate x (0, 1, 2 for X, Y, Z) with respect to parameter y
        /// (0 or 1), so a free node moves as Position + s·(J00, J10, J20) + t·(J01, J11, J21).
        /// </summary>
        public V3 Position;
        public bool Free;
        public double J00, J01, J10, J11, J20, J21;

        public static HenckyNode Fixed(V3 position)
        {
            return new HenckyNode { Position = position };
        }

        public static HenckyNode OnPlane(V3 position)
        {
            // A free node whose two parameters move it along world X and Y.
            return new HenckyNode { Position = position, Free = true, J00 = 1, J11 = 1 };
        }
    }

    /// <summary>
    /// Hencky (logarithmic) strain coordinates of a triangle relative to its reference shape,
    /// optionally with first and second derivatives with respect to the free nodal parameters.
    /// </summary>
    internal static class HenckyTriangle
    {
        /// <summary>
        /// Inverts the 2×2 matrix whose columns are the reference edges b − a and c − a, returning
        /// its entries row by row and the signed area, which is negative for clockwise corners.
        /// Returns false, with the p outputs zeroed, when the determinant is tiny, NaN or infinite.
        /// Example: a = (0,0), b = (2,0), c = (0,1) give det 2, area 1, p11 = 0.5, p22 = 1 and p12
        /// = p21 = 0.
        /// </summary>
        public static bool ReferenceInverse(V2 a, V2 b, V2 c, out double p11, out double p12, out double p21, out double p22, out double area)
        {
            const double AreaTolerance = 1e-300;
            double abx = b.X - a.X, aby = b.Y - a.Y;
            double acx = c.X - a.X, acy = c.Y - a.Y;
            double det = abx * acy - acx * aby;
            area = 0.5 * det;
            p11 = p12 = p21 = p22 = 0;
            if (Math.Abs(det) <= AreaTolerance || double.IsNaN(det) || double.IsInfinity(det))
            {
                return false;
            }

            p11 = acy / det;
            p12 = -acx / det;
            p21 = -aby / det;
            p22 = abx / det;
            return true;
        }

        /// <summary>
        /// φ(w) = atanh(√w)/√w = Σ wⁿ/(2n + 1), together with its first and second derivatives in
        /// w. Below 0.25 the series avoids the 0/0 of the closed form at w = 0; it stops when wⁿ
        /// drops below 1e-20, or after 60 terms.
        /// </summary>
        internal static void Phi(double w, out double value, out double slope, out double curvature)
        {
            const double SeriesLimit = 0.25;
            if (w < SeriesLimit)
            {
                value = 0;
                slope = 0;
                curvature = 0;
                double power = 1;
                for (int n = 0; n < 60; n++)
                {
                    value += power / (2 * n + 1);
                    slope += (n + 1) * power / (2 * n + 3);
                    curvature += (n + 2) * (n + 1) * power / (2 * n + 5);
                    power *= w;
                    if (power < 1e-20) { break; }
                }
                return;
            }

            // Closed form with u = √w. g1 and g2 are the first and second derivatives of φ in u,
            // turned into derivatives in w by the chain rule with du/dw = 1/(2u).
            double u = Math.Sqrt(w);
            double tanhInverse = 0.5 * Math.Log((1 + u) / (1 - u));
            double one = 1 - w;
            double g1u = u / one - tanhInverse;
            double g2u = 2 * w / (one * one);
            value = tanhInverse / u;
            double g1 = g1u / w;
            double g2 = (g2u * u - 2 * g1u) / (w * u);
            slope = g1 / (2 * u);
            curvature = (u * g2 - g1) / (4 * w * u);
        }

        public static bool StrainCoordinates(
            double g11, double g12, double g22,
            double p11, double p12, double p21, double p22,
            out double x1, out double x2, out double x3)
        {
            const double Sqrt2 = 1.4142135623730951;
            const double LogIsotropicWidth = 0.25;
            x1 = x2 = x3 = double.NaN;

            // Metric of the inverse-transformed current triangle.
            double g11y = p11 * p11 * g11 + 2 * p11 * p21 * g12 + p21 * p21 * g22;
            double g22y = p12 * p12 * g11 + 2 * p12 * p22 * g12 + p22 * p22 * g22;
            double g12y = p11 * p12 * g11 + (p11 * p22 + p21 * p12) * g12 + p21 * p22 * g22;
            // Pᵀ·G·P is the current edge metric expressed in reference coordinates. Its
            // eigenvalues are sum ± √h, and area2, its determinant, is the squared ratio of
            // current to reference area.
            double sum = 0.5 * (g11y + g22y);
            double difference = 0.5 * (g11y - g22y);
            double h = difference * difference + g12y * g12y;
            double area2 = g11y * g22y - g12y * g12y;
            // A triangle collapsed to zero area, or a non-finite metric, leaves the outputs NaN
            // and returns false.
            if (!(area2 > 0) || !(sum > 0) || double.IsInfinity(area2))
            {
                return false;
            }

            // w = ((λ1 − λ2)/(λ1 + λ2))², which lies in [0, 1) when area2 > 0. The clamp catches
            // round-off that reaches 1, where atanh would be infinite.
            double w = h / (sum * sum);
            if (!(w < 1)) { w = 0.9999999999999999; }
            double phi, phiSlope, phiCurvature;
            Phi(w, out phi, out phiSlope, out phiCurvature);
            // γ·(difference, g12y) has length atanh(√w)/2 = ¼·ln(λ1/λ2), so |(x2, x3)| = √2/4·|ln
            // λ1 − ln λ2| while x1 = √2/4·(ln λ1 + ln λ2).
            double gamma = phi / (2 * sum);
            x1 = Sqrt2 * LogIsotropicWidth * Math.Log(area2);
            x2 = Sqrt2 * gamma * difference;
            x3 = Sqrt2 * gamma * g12y;
            return !double.IsNaN(x1) && !double.IsNaN(x2) && !double.IsNaN(x3);
        }

        public static bool StrainCoordinates(
            V3 e1, V3 e2,
            double p11, double p12, double p21, double p22,
            out double x1, out double x2, out double x3)
        {
            // e1 and e2 must be in the same order as the reference edges b − a and c − a for P to
            // apply.
            return StrainCoordinates(e1.Dot(e1), e1.Dot(e2), e2.Dot(e2),
                p11, p12, p21, p22, out x1, out x2, out x3);
        }

        public static bool StrainCoordinates(
            V3 e1, V3 e2,
            double p11, double p12, double p21, double p22,
            double d11, double d12, double d22,
            out double x1, out double x2, out double x3)
        {
            // Same as above, with d11, d12 and d22 added to the current metric before it is pulled
            // back.
            return StrainCoordinates(e1.Dot(e1) + d11, e1.Dot(e2) + d12, e2.Dot(e2) + d22,
                p11, p12, p21, p22, out x1, out x2, out x3);
        }

        public static bool Evaluate(
            in HenckyNode na, in HenckyNode nb, in HenckyNode nc,
            double p11, double p12, double p21, double p22,
            out double x1, out double x2, out double x3,
            double[] gradient, double[] hessian, out int freeCount)
        {
            // Evaluate with no metric offset.
            return Evaluate(in na, in nb, in nc, p11, p12, p21, p22,
                0, 0, 0, out x1, out x2, out x3, gradient, hessian, out freeCount);
        }

        public static bool Evaluate(
            in HenckyNode na, in HenckyNode nb, in HenckyNode nc,
            double p11, double p12, double p21, double p22,
            double d11, double d12, double d22,
            out double x1, out double x2, out double x3,
            double[] gradient, double[] hessian, out int freeCount)
        {
            // freeCount counts free nodes in a, b, c order. The gradient uses at most 18 slots and
            // the hessian at most 108: three blocks, one per coordinate, of 6 and 6×6 entries.
            x1 = x2 = x3 = double.NaN;
            freeCount = 0;
            SecondDual6 ax, ay, az;
            // Node order sets the variable numbering: the k-th free node among a, b, c owns
            // variables 2k and 2k + 1, so with only b and c free, b uses 0 and 1.
            Position(in na, ref freeCount, out ax, out ay, out az);
            SecondDual6 bx, by, bz;
            Position(in nb, ref freeCount, out bx, out by, out bz);
            SecondDual6 cx, cy, cz;
            Position(in nc, ref freeCount, out cx, out cy, out cz);

            SecondDual6 bax = bx - ax, bay = by - ay, baz = bz - az;
            SecondDual6 cax = cx - ax, cay = cy - ay, caz = cz - az;
            // The offsets enter as constants, so they shift values without adding derivatives.
            SecondDual6 g11 = bax * bax + bay * bay + baz * baz + (SecondDual6)d11;
            SecondDual6 g12 = bax * cax + bay * cay + baz * caz + (SecondDual6)d12;
            SecondDual6 g22 = cax * cax + cay * cay + caz * caz + (SecondDual6)d22;
            SecondDual6 g11y = Scale(p11 * p11, g11) + Scale(2 * p11 * p21, g12) + Scale(p21 * p21, g22);
            SecondDual6 g22y = Scale(p12 * p12, g11) + Scale(2 * p12 * p22, g12) + Scale(p22 * p22, g22);
            SecondDual6 g12y = Scale(p11 * p12, g11) + Scale(p11 * p22 + p21 * p12, g12) + Scale(p21 * p22, g22);
            SecondDual6 sum = Scale(0.5, g11y + g22y);
            SecondDual6 difference = Scale(0.5, g11y - g22y);
            SecondDual6 h = difference * difference + g12y * g12y;
            SecondDual6 area2 = g11y * g22y - g12y * g12y;
            if (!(area2.Value > 0) || !(sum.Value > 0) || double.IsInfinity(area2.Value))
            {
                return false;
            }

            SecondDual6 w = h / (sum * sum);
            double wValue = w.Value;
            // Here w ≥ 1 ends the call with false, whereas StrainCoordinates clamps it.
            if (!(wValue < 1)) { return false; }
            double phi, phiSlope, phiCurvature;
            Phi(wValue, out phi, out phiSlope, out phiCurvature);
            // Passes w and Phi's value, slope and curvature to SecondDual6.Chain, then divides by
            // 2·sum as in StrainCoordinates.
            SecondDual6 gamma = SecondDual6.Chain(w, phi, phiSlope, phiCurvature) / Scale(2, sum);
            // Sqrt2·LogIsotropicWidth is the same √2·0.25 factor used for x1 in StrainCoordinates.
            SecondDual6 y1 = Scale(Sqrt2 * LogIsotropicWidth, SecondDual6.Log(area2));
            // Same coordinates as StrainCoordinates, now carrying derivatives.
            SecondDual6 y2 = Scale(Sqrt2, gamma * difference);
            SecondDual6 y3 = Scale(Sqrt2, gamma * g12y);
            x1 = y1.Value;
            x2 = y2.Value;
            x3 = y3.Value;
            if (double.IsNaN(x1) || double.IsNaN(x2) || double.IsNaN(x3)) { return false; }
            // Only the first 2·freeCount rows and columns of each block are written; entries for
            // absent variables keep whatever the arrays held. Block offsets are 0, 6, 12 for the
            // gradient and 0, 36, 72 for the hessian, in rows of 6.
            int n = 2 * freeCount;
            for (int i = 0; i < n; i++)
            {
                gradient[i] = y1.Gradient(i);
                gradient[6 + i] = y2.Gradient(i);
                gradient[12 + i] = y3.Gradient(i);
                for (int j = 0; j < n; j++)
                {
                    hessian[i * 6 + j] = y1.Hessian(i, j);
                    hessian[36 + i * 6 + j] = y2.Hessian(i, j);
                    hessian[72 + i * 6 + j] = y3.Hessian(i, j);
                }
            }
            return true;
        }

        private static SecondDual6 Scale(double factor, SecondDual6 value)
        {
            // The constant is converted to SecondDual6 before multiplying, so it contributes no
            // derivatives of its own.
            return (SecondDual6)factor * value;
        }

        private static void Position(in HenckyNode n, ref int freeCount, out SecondDual6 x, out SecondDual6 y, out SecondDual6 z)
        {
            // Fixed nodes become constants and take no variable indices.
            if (!n.Free)
            {
                x = (SecondDual6)n.Position.X;
                y = (SecondDual6)n.Position.Y;
                z = (SecondDual6)n.Position.Z;
                return;
            }

            // Two variables for this node, indexed from the current freeCount, which is then
            // advanced for the next node.
            var s = SecondDual6.Variable(0, 2 * freeCount);
            var t = SecondDual6.Variable(0, 2 * freeCount + 1);
            freeCount++;
            x = (SecondDual6)n.Position.X + Scale(n.J00, s) + Scale(n.J01, t);
            y = (SecondDual6)n.Position.Y + Scale(n.J10, s) + Scale(n.J11, t);
            z = (SecondDual6)n.Position.Z + Scale(n.J20, s) + Scale(n.J21, t);
        }

        /// <summary>
        /// Used by Evaluate; StrainCoordinates declares local constants with the same values.
        /// </summary>
        private static readonly double Sqrt2 = Math.Sqrt(2);
        private const double LogIsotropicWidth = 0.25;
    }
}
