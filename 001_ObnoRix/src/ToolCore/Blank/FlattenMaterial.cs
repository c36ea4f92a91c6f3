using System;
using System.Globalization;

namespace ToolCore.Blank
{
    /// <summary>
    /// A flatten variant's material: the weights that price each tile's deviation from
    /// an isometric map.
    /// </summary>
    /// <remarks>
    /// Without a fibre direction, per tile with singular values σ1, σ2:
    /// <c>E = w(σ1)·(σ1−1)² + w(σ2)·(σ2−1)²</c>, with <c>w(σ) = StretchWeight</c> when σ &lt; 1
    /// and <c>CompressWeight</c> otherwise.
    ///
    /// <para>With <see cref="FiberDirection"/> set, the energy is orthotropic: with the tile's
    /// fibre direction <c>u</c> and the perpendicular <c>v</c>,
    /// <c>FiberWeight·(|F·u|−1)² + CrossWeight·(|F·v|−1)² + ShearWeight·((F·u)·(F·v))²</c>.</para>
    /// </remarks>
    public sealed class FlattenMaterial
    {
        /// <summary>Weight on (σ − 1)² for a singular value below 1 (isotropic energy).</summary>
        public double StretchWeight = 1.0;

        /// <summary>Weight on (σ − 1)² for a singular value of 1 or more (isotropic energy).</summary>
        public double CompressWeight = 1.0;

        /// <summary>Weight of the stretch along the fibre (orthotropic energy).</summary>
        public double FiberWeight = 1.0;

        /// <summary>Weight of the stretch across the fibre (orthotropic energy).</summary>
        public double CrossWeight = 1.0;

        /// <summary>Weight of the shear coupling: the product of the fibre and transverse
        /// images (orthotropic energy).</summary>
        public double ShearWeight = 0.05;

        /// <summary>Fibre direction in model space; null for an isotropic material.</summary>
        public V3? FiberDirection;

        public string Name = "Isotropic";

        /// <summary>True when no fibre direction is set and both isotropic weights agree.</summary>
        public bool IsIsotropic { get { return FiberDirection == null && StretchWeight == CompressWeight; } }

        /// <summary>The neutral material.</summary>
        public static FlattenMaterial Isotropic() { return new FlattenMaterial(); }
        /// <summary>Preset with a lowered <see cref="CompressWeight"/>.</summary>
        public static FlattenMaterial PreferShrink(double ratio = 0.1)
        { return new FlattenMaterial { CompressWeight = ratio, Name = "Shrink" }; }
        /// <summary>Preset with a lowered <see cref="StretchWeight"/>.</summary>
        public static FlattenMaterial PreferStretch(double ratio = 0.1)
        { return new FlattenMaterial { StretchWeight = ratio, Name = "Stretch" }; }
        /// <summary>Orthotropic preset along the given fibre direction.</summary>
        public static FlattenMaterial Woven(V3 fiber, double shear = 0.05)
        { return new FlattenMaterial { FiberDirection = fiber, ShearWeight = shear, Name = "Woven" }; }

        public string Validate()
        {
            // Negated comparisons reject NaN, zero and negative values; Positive also excludes
            // infinity.
            if (!Positive(StretchWeight) || !Positive(CompressWeight)) return "Trọng số giãn/co của vật liệu phải là số hữu hạn dương.";
            if (FiberDirection.HasValue)
            {
                V3 f = FiberDirection.Value;
                // The fibre length is checked for NaN and infinity explicitly, because a NaN
                // length fails no ordinary comparison.
                if (!(f.Length > 0) || double.IsNaN(f.Length) || double.IsInfinity(f.Length))
                    return "Hướng sợi phải là véc-tơ hữu hạn khác 0.";
                if (!Positive(FiberWeight) || !Positive(CrossWeight) || !Positive(ShearWeight))
                    return "Trọng số sợi dọc/sợi ngang/trượt phải là số hữu hạn dương.";
            }
            return "";
        }

        public string Summary()
        {
            if (!FiberDirection.HasValue)
                return string.Format(CultureInfo.CurrentCulture, "vật liệu {0}: giá tấm phải giãn {1:0.###} · tấm phải co {2:0.###}",
                    Name, StretchWeight, CompressWeight);
            return string.Format(CultureInfo.CurrentCulture, "vật liệu {0}: sợi dọc ({1:0.###}, {2:0.###}, {3:0.###}), giá sợi dọc {4:0.###} · sợi ngang {5:0.###} · trượt {6:0.###}",
                Name, FiberDirection.Value.X, FiberDirection.Value.Y, FiberDirection.Value.Z, FiberWeight, CrossWeight, ShearWeight);
        }

        private static bool Positive(double v) { return v > 0 && !double.IsInfinity(v); }

        /// <summary>Parses a pass-plan material. Returns null when <paramref name="name"/> names the
        /// default (isotropic) material, or with <paramref name="error"/> set when the name is
        /// unknown, the ratio is not a positive finite weight, or "woven" lacks a fiber direction.</summary>
        public static FlattenMaterial TryParse(string name, double ratio, V3? fiber, out string error)
        {
            error = "";
            // Name matching goes through HardeningLaw.Normalize, so spelling variants map to the
            // same key.
            string key = HardeningLaw.Normalize(name);
            // Isotropic names return null with an empty error. The caller must tell that apart
            // from a failure by the error text.
            if (key == "swift" || key == "isotropic" || key == "iso" || key == "arap") return null;
            // The ratio is checked even for presets that later ignore it.
            if (!(ratio > 0) || double.IsInfinity(ratio))
            {
                error = "Material ratio phải là số dương hữu hạn (giá phía rẻ so với phía đắt, ví dụ 0.1).";
                return null;
            }
            FlattenMaterial m;
            switch (key)
            {
                case "shrink": case "prefershrink":
                    m = PreferShrink(ratio); break;
                case "stretch": case "preferstretch":
                    m = PreferStretch(ratio); break;
                case "fabric": case "woven": case "orthotropic":
                    if (fiber == null)
                    {
                        error = "Material = Woven cần hướng sợi (Fiber) — véc-tơ theo sợi dọc.";
                        return null;
                    }
                    // For a woven material the ratio becomes the shear weight; the fibre and cross
                    // weights stay at 1.
                    m = Woven(fiber.Value, ratio); break;
                default:
                    error = "Không biết vật liệu '" + name + "' — dùng Isotropic, Shrink, Stretch hoặc Woven.";
                    return null;
            }
            // The finished preset is validated again, so a fibre vector of zero or NaN is rejected
            // here.
            string verr = m.Validate();
            if (verr.Length > 0) { error = verr; return null; }
            return m;
        }
    }

    /// <summary>The material energy of a 2×2 tile map [[a,b],[c,d]] with its analytic gradient
    /// (4 entries) and Hessian (4×4 row-major). Isotropic materials use the closed-form SVD;
    /// materials with a fibre use the orthotropic energy along the tile's fibre direction.</summary>
    internal static class MaterialEnergy
    {
        /// <summary>Closed-form 2×2 SVD of [[a,b],[c,d]]: singular values s1 ≥ s2, left angle φ
        /// and right angle θ.</summary>
        public static void Svd(double a, double b, double c, double d,
            out double s1, out double s2, out double phi, out double theta)
        {
            double L0 = 0.5 * (a + d), L1 = 0.5 * (a - d), L2 = 0.5 * (c + b), L3 = 0.5 * (c - b);
            // The singular values are hy ± hx. s2 can be negative only when the determinant is
            // negative, which the callers reject first.
            double hy = Math.Sqrt(L0 * L0 + L3 * L3), hx = Math.Sqrt(L1 * L1 + L2 * L2);
            s1 = hy + hx; s2 = hy - hx;
            double aS = Math.Atan2(L2, L1), bS = Math.Atan2(L3, L0);
            theta = 0.5 * (bS - aS); phi = 0.5 * (bS + aS);
        }

        /// <summary>Energy of one tile; infinite for a tile whose determinant is not positive.</summary>
        public static double Energy(FlattenMaterial m, double a, double b, double c, double d, V2 fiber)
        {
            // Folded or degenerate tiles get infinite energy, so a line search never accepts them.
            if (!(a * d - b * c > 0)) return double.PositiveInfinity;
            if (m.FiberDirection != null) return Orthotropic(m, a, b, c, d, fiber, null, null);
            double s1, s2, phi, theta;
            Svd(a, b, c, d, out s1, out s2, out phi, out theta);
            return Biased(m, s1) + Biased(m, s2);
        }

        /// <summary>Gradient (4) and Hessian as 4×4 row-major; false on a non-proper tile.</summary>
        public static bool Derivatives(FlattenMaterial m, double a, double b, double c, double d, V2 fiber,
            double[] gradient, double[] hessian)
        {
            if (!(a * d - b * c > 0)) return false;
            Array.Clear(gradient, 0, 4);
            Array.Clear(hessian, 0, 16);
            // The orthotropic path ignores the SVD entirely and builds its own derivatives.
            if (m.FiberDirection != null) { Orthotropic(m, a, b, c, d, fiber, gradient, hessian); return true; }
            double s1, s2, phi, theta;
            Svd(a, b, c, d, out s1, out s2, out phi, out theta);
            double w1 = Weight(m, s1), w2 = Weight(m, s2);
            // These are the first and second derivatives of w(σ−1)² in σ, with the weight held
            // fixed across the σ = 1 switch.
            double g1 = 2 * w1 * (s1 - 1), g2 = 2 * w2 * (s2 - 1), h1 = 2 * w1, h2 = 2 * w2;
            double cφ = Math.Cos(phi), sφ = Math.Sin(phi), cθ = Math.Cos(theta), sθ = Math.Sin(theta);
            // Left singular vectors (cφ, sφ), (−sφ, cφ); right singular vectors (cθ, −sθ), (sθ, cθ).
            var lx = new[] { cφ, sφ }; var ly = new[] { -sφ, cφ }; var rx = new[] { cθ, -sθ }; var ry = new[] { sθ, cθ };
            for (int i = 0; i < 2; i++) for (int k = 0; k < 2; k++) gradient[2 * i + k] = g1 * lx[i] * rx[k] + g2 * ly[i] * ry[k];
            double S = s1 + s2, D = s1 - s2;
            // Coefficient of the twist mode, (g1+g2)/(s1+s2). It is zero when the sum is not
            // positive.
            double c2 = S > 0 ? (g1 + g2) / S : 0;
            // With s1 ≈ s2 the quotient is 0/0, so the average curvature is used as its limit.
            double c1 = (Math.Abs(D) > 1e-12 * Math.Max(1, Math.Abs(S))) ? (g1 - g2) / D : 0.5 * (h1 + h2);
            var q = new double[4];
            // Four orthonormal 2×2 modes: two stretch modes along the singular pairs, plus twist
            // and flip. Any mode with a non-positive coefficient is dropped, which keeps the
            // Hessian positive semidefinite.
            AddMode(hessian, q, h1, (i, j) => lx[i] * rx[j]);
            AddMode(hessian, q, h2, (i, j) => ly[i] * ry[j]);
            AddMode(hessian, q, c2, (i, j) => 0.70710678118654752 * (ly[i] * rx[j] - lx[i] * ry[j]));
            AddMode(hessian, q, c1, (i, j) => 0.70710678118654752 * (ly[i] * rx[j] + lx[i] * ry[j]));
            return true;
        }

        /// <summary>H += λ·vec(q)ᵀvec(q) with vec = row-major 2×2; skipped unless λ is positive.</summary>
        private static void AddMode(double[] hessian, double[] q, double lambda, Func<int, int, double> entry)
        {
            if (!(lambda > 0)) return;
            for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) q[2 * i + j] = entry(i, j);
            // Each mode is added as a rank-one outer product; the q buffer is reused between
            // modes.
            for (int r = 0; r < 4; r++) for (int k = 0; k < 4; k++) hessian[4 * r + k] += lambda * q[r] * q[k];
        }

        /// <summary>
        /// The weight switches at σ = 1, where (σ−1)² and its slope are both zero, so the energy
        /// stays continuously differentiable.
        /// </summary>
        private static double Weight(FlattenMaterial m, double s) { return s < 1 ? m.StretchWeight : m.CompressWeight; }
        private static double Biased(FlattenMaterial m, double s) { return Weight(m, s) * (s - 1) * (s - 1); }

        /// <summary>Orthotropic energy and, when both arrays are given, its gradient and Hessian.
        /// The fibre direction is u = (fx, fy) and the cross direction v = (−fy, fx); the energy is
        /// FiberWeight·(|F·u|−1)² + CrossWeight·(|F·v|−1)² + ShearWeight·((F·u)·(F·v))².</summary>
        private static double Orthotropic(FlattenMaterial m, double a, double b, double c, double d, V2 fiber,
            double[] gradient, double[] hessian)
        {
            double fx = fiber.X, fy = fiber.Y;
            double ux = fx, uy = fy;            // u1, along the fibre
            double vx = -fy, vy = fx;           // u2, across the fibre
            // These are the images of u and v under the tile map, row by row.
            double fux = a * ux + b * uy, fuy = c * ux + d * uy;   // F·u1
            double fvx = a * vx + b * vy, fvy = c * vx + d * vy;   // F·u2
            double na = Math.Sqrt(fux * fux + fuy * fuy), nb = Math.Sqrt(fvx * fvx + fvy * fvy);
            // This is zero when the images of the two directions stay perpendicular.
            double shear = fux * fvx + fuy * fvy;
            double E = m.FiberWeight * (na - 1) * (na - 1) + m.CrossWeight * (nb - 1) * (nb - 1)
                + m.ShearWeight * shear * shear;
            // Energy-only calls pass null arrays and skip the derivative work.
            if (gradient == null || hessian == null) return E;
            // Along the fibre.
            Fiber(m.FiberWeight, fux, fuy, na, fx, fy, gradient, hessian);
            // Across the fibre.
            Fiber(m.CrossWeight, fvx, fvy, nb, vx, vy, gradient, hessian);
            // Shear: derivative of (F·u1)·(F·u2) with respect to each map entry.
            var ma = new double[4];
            // The derivative of (F·u)·(F·v) with respect to each map entry, row-major.
            ma[0] = fvx * fx + fux * vx;
            ma[1] = fvx * fy + fux * vy;
            ma[2] = fvy * fx + fuy * vx;
            ma[3] = fvy * fy + fuy * vy;
            for (int r = 0; r < 4; r++)
            {
                gradient[r] += 2 * m.ShearWeight * shear * ma[r];
                // Only the Gauss–Newton term is kept; the shear curvature term is dropped, so this
                // block stays positive semidefinite.
                for (int k = 0; k < 4; k++) hessian[4 * r + k] += 2 * m.ShearWeight * ma[r] * ma[k];
            }
            return E;
        }

        /// <summary>Gradient and Hessian of w·(l−1)² over the 2×2 map, where (fx, fy) is the image
        /// of direction (ax, ay) and l its length; nothing is added unless l is positive.</summary>
        private static void Fiber(double w, double fx, double fy, double l, double ax, double ay,
            double[] gradient, double[] hessian)
        {
            // A zero-length image has no defined direction, so it contributes nothing.
            if (!(l > 0)) return;
            double ex = fx / l, ey = fy / l;
            var dl = new[] { ex * ax, ex * ay, ey * ax, ey * ay };
            // The curvature along the image is clamped at zero when the image is shorter than 1.
            // This keeps the block positive semidefinite; compression is still penalised through
            // the gradient and the dl·dl term.
            double proj = Math.Max(0, (l - 1) / l);
            var e = new[] { ex, ey };
            var f = new[] { ax, ay };
            for (int rho = 0; rho < 4; rho++)
            {
                gradient[rho] += 2 * w * (l - 1) * dl[rho];
                for (int kap = 0; kap < 4; kap++)
                {
                    int iR = rho / 2, jC = rho % 2, kR = kap / 2, jK = kap % 2;
                    double proj_ = (iR == kR ? 1.0 : 0) - e[iR] * e[kR];
                    // The (δ − e eᵀ) factor is the projector onto the directions perpendicular to
                    // the image, carrying (l−1)/l times the direction outer product.
                    hessian[4 * rho + kap] += 2 * w * (dl[rho] * dl[kap] + proj * proj_ * f[jC] * f[jK]);
                }
            }
        }
    }
}
