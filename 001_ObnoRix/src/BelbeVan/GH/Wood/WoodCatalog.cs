/*
 * Holds a fixed in-memory table of wood sheet types and resolves a typed code to one entry. It
 * tries an exact case-insensitive match first, then a unique case-insensitive prefix. When the
 * code is blank, unknown or ambiguous, the lookup returns null and puts the reason in the out
 * string, so callers can report it and still keep their output lists aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelbeVan.GH.Wood
{
    internal static class WoodCatalog
    {
        internal const string PriceNote = "Giá tham khảo VND/m² nhập tay (chưa có ngày hiệu lực), cần đối chiếu báo giá thật.";

        // Tìm theo mã chính xác, nếu không có thì theo tiền tố duy nhất
        internal static Panel Find(string rawKey, out string problem)
        {
            problem = string.Empty;
            string key = (rawKey ?? string.Empty).Trim();
            if (key.Length == 0)
            {
                problem = "mã trống";
                return null;
            }

            var exact = Panels.FirstOrDefault(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            var matches = Panels.Where(p => p.Key.StartsWith(key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1) return matches[0];

            problem = matches.Count != 0
                ? $"mã '{key}' mơ hồ: {string.Join(" / ", matches.Select(p => p.Key))} — nhập đủ mã"
                : $"không có mã '{key}' (có: {string.Join(", ", Panels.Select(p => p.Key))})";
            return null;
        }

        /// <summary>
        /// The order of this array sets the order in which codes are listed in the not-found and
        /// ambiguous messages.
        /// </summary>
        internal static readonly IReadOnlyList<Panel> Panels = new Panel[]
        {
            new Panel("MDF18",  "MDF trơn 18mm",              18, 1220, 2440, 700, 220000, "Nội thất chung"),
            new Panel("MDFX18", "MDF lõi xanh chống ẩm 18mm", 18, 1220, 2440, 730, 280000, "Tủ bếp / khu ẩm"),
            new Panel("MFC18W", "MFC trắng 18mm",             18, 1220, 2440, 680, 260000, "Hộc tủ, đợt, kệ"),
            new Panel("PLY12",  "Plywood 12mm",               12, 1220, 2440, 650, 240000, "Đáy tủ, vách mỏng"),
            new Panel("HDF3",   "HDF 3mm",                     3, 1220, 2440, 850,  60000, "Hậu tủ"),
        };

        // Thickness/Width/Height: mm; Density: kg/m³; PriceM2: VND/m²
        internal sealed record Panel(string Key, string Name, double Thickness, double Width, double Height, double Density, double PriceM2, string Note);
    }
}
