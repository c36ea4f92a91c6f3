using System;

namespace ToolCore.Blank
{
    /// <summary>
    /// Quan hệ giữa cỡ phần tử, dung sai dây cung và bán kính cong nhỏ nhất.
    /// </summary>
    public static class MeshSizing
    {
        /// <summary>
        /// Dung sai dây cung lớn nhất được phép ứng với bán kính mặt cong nhỏ nhất và cỡ phần tử.
        /// <para>
        /// Cạnh phẳng dài h trên cung bán kính R tách khỏi mặt gốc tối đa δ = h²/(8·R);
        /// giải ngược ra h = √(8·R·δ).
        /// </para>
        /// </summary>
        /// <param name="minRadiusMm">Bán kính cong nhỏ nhất của chi tiết, mm. Mặt phẳng thì truyền vô cực.</param>
        /// <param name="targetElementMm">Cỡ cạnh mong muốn, mm.</param>
        public static double ChordToleranceFor(double minRadiusMm, double targetElementMm)
        {
            // Infinite radius for a flat face gives h²/∞ = 0 below, not this fallback.
            if (minRadiusMm <= 0 || targetElementMm <= 0)
                return 0.05; // degenerate – returns an existing default rather than -ve
            // Example: h = 2 mm, R = 10 mm gives 4/80 = 0.05 mm.
            return targetElementMm * targetElementMm / (8.0 * minRadiusMm);
        }

        /// <summary>
        /// Cỡ cạnh sẽ ra được khi chấp nhận dung sai dây cung <paramref name="chordToleranceMm"/>
        /// trên chi tiết bán kính <paramref name="minRadiusMm"/> — công thức ngược lại với trên, để
        /// người dùng hiểu vì sao lưới dày lên.
        /// </summary>
        public static double ElementSizeFor(double minRadiusMm, double chordToleranceMm)
        {
            if (minRadiusMm <= 0 || chordToleranceMm <= 0)
                return 0;
            // Example: R = 10 mm, δ = 0.05 mm gives √4 = 2 mm.
            return Math.Sqrt(8.0 * minRadiusMm * chordToleranceMm);
        }
    }
}
