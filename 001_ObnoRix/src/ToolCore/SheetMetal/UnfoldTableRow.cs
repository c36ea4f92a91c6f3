/*
 * Stores a three-axis table of bend values flattened into one list, with thickness, radius and
 * angle axes. Its string settings parse case-insensitively into enums and fall back to Unknown
 * when the text is not understood. UnfoldRuleResolver.FindTable picks a table by Id, ignoring
 * case, and passes it to UnfoldTableLookup.Resolve with the query's thickness, radius and angle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ToolCore.SheetMetal
{
    /// <summary>
    /// Bảng phẳng three-dimensional: value[t,r,a] tại (ThicknessCount ×
    /// RadiusCount × AngleCount). Chỉ số  t·(RC·AC) + r·AC + a. Ô
    /// rỗng GIỮ null, không đổi thành 0.0.
    /// </summary>
    [DataContract]
    public sealed class UnfoldTableRow
    {
        public int ThicknessCount => ThicknessAxisMm?.Count ?? 0;
        public int RadiusCount    => InsideRadiusAxisMm?.Count ?? 0;
        public int AngleCount     => AngleAxisDeg?.Count ?? 0;
        /// <summary>
        /// The product of the three axis lengths: 3 thicknesses, 4 radii and 2 angles expect 24
        /// values, and an empty or null axis gives 0. Values.Count is not compared against this
        /// here.
        /// </summary>
        public int ExpectedValueCount => ThicknessCount * RadiusCount * AngleCount;

        public UnfoldTableValueKind Kind => Enum.TryParse<UnfoldTableValueKind>(
                                              ValueKind ?? "", true, out UnfoldTableValueKind k)
                                              ? k : UnfoldTableValueKind.Unknown;

        public UnfoldInterpolation Mode => Enum.TryParse<UnfoldInterpolation>(
                                             Interpolation ?? "", true, out UnfoldInterpolation m)
                                             ? m : UnfoldInterpolation.Unknown;

        public TableAngleConvention Convention => Enum.TryParse<TableAngleConvention>(
                                                    AngleConvention ?? "", true, out TableAngleConvention c)
                                                    ? c : TableAngleConvention.Unknown;

        /// <summary>Giá trị tại (t,r,a) đã phẳng hóa; null nếu chỉ số phẳng ngoài danh sách/ô rỗng.</summary>
        public double? ValueAt(int thicknessIndex, int radiusIndex, int angleIndex)
        {
            // Thickness is the slowest index and angle the fastest. With 4 radii and 2 angles,
            // (1,2,1) maps to (1·4+2)·2+1 = 13. Only the flat index is checked against Values, so
            // null is returned both outside the list and for an unfilled cell.
            int flat = (thicknessIndex * RadiusCount + radiusIndex) * AngleCount + angleIndex;
            if (Values == null || flat < 0 || flat >= Values.Count) return null;
            return Values[flat];
        }

        [DataMember(Order = 1)]
        public string Id { get; set; } = "";

        [DataMember(Order = 2)]
        public bool Enabled { get; set; } = true;

        // Chuỗi thô; Kind = Unknown nếu không hiểu.
        [DataMember(Order = 3)]
        public string ValueKind { get; set; } = "";

        [DataMember(Order = 4)]
        public string Interpolation { get; set; } = "Linear";

        [DataMember(Order = 5)]
        public string AngleConvention { get; set; } = "";

        [DataMember(Order = 6)]
        public List<double> ThicknessAxisMm { get; set; } = new List<double>();

        [DataMember(Order = 7)]
        public List<double> InsideRadiusAxisMm { get; set; } = new List<double>();

        [DataMember(Order = 8)]
        public List<double> AngleAxisDeg { get; set; } = new List<double>();

        // null = ô chưa điền — phân biệt với 0.0.
        [DataMember(Order = 9)]
        public List<double?> Values { get; set; } = new List<double?>();

        [DataMember(Order = 10)]
        public string Source { get; set; } = "";

        [DataMember(Order = 11)]
        public string Revision { get; set; } = "";
    }
}
