namespace ObnoRix.Utils;

using System;

/// <summary>Banded-skyline Cholesky. All ops stay inside the band, so it is <b>exact LLT with no fill-in</b>. Non-SPD matrices are rejected (return false).</summary>
internal static class SkylineCholesky
{
    /// <summary>In-place <c>A = L·Lᵀ</c> over the banded-skyline layout: <c>rows[i]</c> = stored values from column <c>first[i]</c> to the diagonal (diagonal last). Returns false for a non-SPD matrix.</summary>
    public static bool Factor(double[][] rows, int[] first)
    {
        // Rows hold only columns first[i]..i, so every product is limited to the overlap of two
        // rows' bands, which adds no fill-in.
        int n = rows.Length;
        for (int i = 0; i < n; i++)
        {
            var ri = rows[i];
            int fi = first[i];
            for (int j = fi; j <= i; j++)
            {
                var rj = rows[j];
                int fj = first[j];
                double s = ri[j - fi];
                int k0 = Math.Max(fi, fj);
                for (int k = k0; k < j; k++)
                    s -= ri[k - fi] * rj[k - fj];
                if (j < i)
                    ri[j - fi] = s / rj[j - fj];
                else
                {
                    // !(s > 0) also rejects NaN, so any non-positive or undefined pivot ends the
                    // factorization with false.
                    if (!(s > 0)) return false;
                    ri[i - fi] = Math.Sqrt(s);
                }
            }
        }
        return true;
    }

    /// <summary>Solves <c>A·x=b</c> in place (forward then backward substitution) against a factor from <see cref="Factor"/>.</summary>
    public static void Solve(double[][] rows, int[] first, double[] b)
    {
        int n = rows.Length;
        for (int i = 0; i < n; i++)
        {
            double s = b[i];
            int fi = first[i];
            for (int k = fi; k < i; k++)
                s -= rows[i][k - fi] * b[k];
            // Forward pass solves L·y=b; the backward pass below solves Lᵀ·x=y by scattering
            // column updates upward.
            b[i] = s / rows[i][i - fi];
        }
        for (int i = n - 1; i >= 0; i--)
        {
            b[i] /= rows[i][i - first[i]];
            int fi = first[i];
            for (int k = fi; k < i; k++)
                b[k] -= rows[i][k - fi] * b[i];
        }
    }
}
