using System;
using System.Collections.Generic;
using System.Globalization;

namespace ToolCore.Blank
{
    /// <summary>
    /// Hardening curve σ̄(ε̄) of the sheet: the flow stress, its slope and the plastic work per unit
    /// volume W(ε̄) = ∫₀^ε̄ σ̄ dε̄. Swift, Hockett-Sherby, Voce and tabulated laws derive from it.
    /// </summary>
    public abstract class HardeningLaw
    {
        public abstract HardeningKind Kind { get; }

        /// <summary>Flow stress σ̄ at equivalent plastic strain ε̄, MPa.</summary>
        public abstract double Stress(double e);

        /// <summary>dσ̄/dε̄ at ε̄.</summary>
        public abstract double Slope(double e);

        /// <summary>Plastic work per unit volume from 0 to ε̄, MPa.</summary>
        public abstract double Work(double e);

        public abstract string Summary();

        protected static string F(double value)
        {
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        protected static void RequireFinite(double value, string name)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new ArgumentOutOfRangeException(name, name + " phải là số hữu hạn.");
            }
        }

        /// <summary>
        /// Saturating and tabulated laws are solved after a Swift warm-up pass; Swift itself (or no law,
        /// meaning Swift from K and n) needs none.
        /// </summary>
        public static bool NeedsWarmup(HardeningLaw law)
        {
            return law != null && law.Kind != HardeningKind.Swift;
        }

        /// <summary>
        /// The Swift law closest to <paramref name="law"/> over ε̄ ∈ [0, 0.5]: ln σ̄ = ln K + n·ln(ε₀ + ε̄)
        /// fitted by least squares for a few ε₀, keeping the best fit.
        /// </summary>
        public static HardeningLaw WarmupSwift(HardeningLaw law)
        {
            if (law == null) throw new ArgumentNullException(nameof(law));
            if (law is SwiftLaw) return law;
            const int samples = 41;
            const double maxStrain = 0.5;
            double[] eps0Candidates = { 0.001, 0.002, 0.005, 0.01, 0.02, 0.05 };
            double bestError = double.PositiveInfinity;
            double bestK = law.Stress(0), bestN = 1e-3, bestEps0 = 0.002;
            foreach (double eps0 in eps0Candidates)
            {
                double sx = 0, sy = 0, sxx = 0, sxy = 0;
                var xs = new double[samples];
                var ys = new double[samples];
                for (int i = 0; i < samples; i++)
                {
                    double e = maxStrain * i / (samples - 1);
                    xs[i] = Math.Log(eps0 + e);
                    ys[i] = Math.Log(Math.Max(law.Stress(e), 1e-9));
                    sx += xs[i]; sy += ys[i]; sxx += xs[i] * xs[i]; sxy += xs[i] * ys[i];
                }
                double denominator = samples * sxx - sx * sx;
                if (!(Math.Abs(denominator) > 0)) continue;
                double n = Math.Max((samples * sxy - sx * sy) / denominator, 1e-3);
                double lnK = (sy - n * sx) / samples;
                double error = 0;
                for (int i = 0; i < samples; i++)
                {
                    double r = lnK + n * xs[i] - ys[i];
                    error += r * r;
                }
                if (error < bestError)
                {
                    bestError = error;
                    bestK = Math.Exp(lnK);
                    bestN = n;
                    bestEps0 = eps0;
                }
            }
            return new SwiftLaw(bestK, bestN, bestEps0);
        }

        /// <summary>
        /// Key of a law or material name: lower case, with spaces, hyphens, underscores and dots removed
        /// ("Hockett-Sherby" → "hockettsherby", "Prefer shrink" → "prefershrink"). Null gives "".
        /// </summary>
        public static string Normalize(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            var chars = new List<char>(name.Length);
            foreach (char c in name.Trim())
            {
                if (char.IsWhiteSpace(c) || c == '-' || c == '_' || c == '.' || c == '–') continue;
                chars.Add(char.ToLowerInvariant(c));
            }
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Builds a law from its name and its data list (Swift: K, n, ε₀; Hockett-Sherby: σs, σi, a, p;
        /// Voce: σ₀, Q, b; Table: ε̄₀, σ̄₀, ε̄₁, σ̄₁, …). Returns null with <paramref name="error"/> set when
        /// the name is unknown or the data do not fit the law.
        /// </summary>
        public static HardeningLaw TryParse(string name, List<double> data, out string error)
        {
            error = "";
            data ??= new List<double>();
            string key = Normalize(name);
            try
            {
                switch (key)
                {
                    case "swift":
                        if (data.Count != 3) { error = "Swift cần 3 số: K, n, ε₀ (đang có " + data.Count + ")."; return null; }
                        return new SwiftLaw(data[0], data[1], data[2]);
                    case "hockettsherby":
                    case "hs":
                        if (data.Count != 4) { error = "Hockett-Sherby cần 4 số: σs, σi, a, p (đang có " + data.Count + ")."; return null; }
                        return new HockettSherbyLaw(data[0], data[1], data[2], data[3]);
                    case "voce":
                        if (data.Count != 3) { error = "Voce cần 3 số: σ₀, Q, b (đang có " + data.Count + ")."; return null; }
                        return new VoceLaw(data[0], data[1], data[2]);
                    case "table":
                        if (data.Count < 4 || data.Count % 2 != 0)
                        {
                            error = "Table cần từng cặp ε̄, σ̄ (ít nhất 2 cặp; đang có " + data.Count + " số).";
                            return null;
                        }
                        var strains = new List<double>();
                        var stresses = new List<double>();
                        for (int i = 0; i < data.Count; i += 2) { strains.Add(data[i]); stresses.Add(data[i + 1]); }
                        return new TableLaw(strains, stresses);
                    default:
                        error = "Luật hoá bền không rõ: '" + name + "'. Dùng Swift, Hockett-Sherby, Voce hoặc Table.";
                        return null;
                }
            }
            catch (ArgumentException ex)
            {
                error = "Hardening data không hợp lệ: " + ex.Message;
                return null;
            }
        }
    }
}
