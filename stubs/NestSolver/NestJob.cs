// Stand-in for the nesting core: the job rows a nesting wallet quote is asked for, and the job's key.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NestSolver
{
    public sealed class NestJobPart
    {
        public string Name { get; set; }
        public int Quantity { get; set; }
        public double AreaMm2 { get; set; }
    }

    public static class NestJobKey
    {
        /// <summary>SHA-256 (hex) of the rows name|quantity|area (0.01 mm²), sorted, so the same job gives the same key in any order.</summary>
        public static string Of(IReadOnlyCollection<NestJobPart> parts)
        {
            var rows = parts.Select(p => string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2:0.00}", p.Name ?? "", p.Quantity, p.AreaMm2))
                .OrderBy(r => r, StringComparer.Ordinal);
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", rows)))).ToLowerInvariant();
        }
    }
}
