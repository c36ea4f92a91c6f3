using System;

namespace ToolCore.Blank
{
    /// <summary>
    /// Các tham số lưới đi cùng nhau.
    /// <para>
    /// Ba số — cỡ phần tử <i>h</i>, dung sai dây cung δ, bán kính cong nhỏ nhất ρ<sub>min</sub> —
    /// không độc lập: <c>δ = h²/(8·ρ<sub>min</sub>)</c>.
    /// </para>
    /// </summary>
    public readonly struct MeshPolicy
    {
        private MeshPolicy(double minRadiusMm, double targetElementMm, double chordToleranceMm,
                           double maximumEdgeMm, double minimumEdgeMm, double weldToleranceMm,
                           double refineAngleDeg)
        {
            MinRadiusMm = minRadiusMm;
            TargetElementMm = targetElementMm;
            ChordToleranceMm = chordToleranceMm;
            MaximumEdgeMm = maximumEdgeMm;
            MinimumEdgeMm = minimumEdgeMm;
            WeldToleranceMm = weldToleranceMm;
            RefineAngleDeg = refineAngleDeg;
        }

        /// <summary>Bán kính cong nhỏ nhất chủ động chia tới.</summary>
        public double MinRadiusMm { get; }
        /// <summary>Cỡ cạnh mặc định của phần tử.</summary>
        public double TargetElementMm { get; }
        /// <summary>Độ lõm lớn nhất giữa mặt gốc và cạnh phần tử phẳng.</summary>
        public double ChordToleranceMm { get; }
        /// <summary>Cạnh dài nhất được phép ở mọi nơi, kể cả mặt phẳng.</summary>
        public double MaximumEdgeMm { get; }
        /// <summary>Cạnh ngắn nhất được phép.</summary>
        public double MinimumEdgeMm { get; }
        /// <summary>Khoảng cách nhỏ hơn coi là trùng nhau khi hàn lưới.</summary>
        public double WeldToleranceMm { get; }
        /// <summary>Góc giữa hai mặt kề nhau quá này thì cho lưới mịn dần.</summary>
        public double RefineAngleDeg { get; }

        /// <summary>
        /// Only size and chord tolerance are checked; a default-constructed policy has both zero
        /// and so is invalid, which Build and EstimateElementCount rely on to fall back.
        /// </summary>
        public bool IsValid => TargetElementMm > 0 && ChordToleranceMm > 0;

        /// <summary>Suy ra phần còn lại từ bán kính cong nhỏ nhất và cỡ phần tử.</summary>
        public static MeshPolicy For(double minRadiusMm, double targetElementMm)
        {
            // Written as a negated "greater than" so NaN is rejected too, not only zero and
            // negatives.
            if (!(targetElementMm > 0))
                throw new ArgumentOutOfRangeException(nameof(targetElementMm), "Cỡ phần tử phải dương.");
            if (!(minRadiusMm > 0))
                throw new ArgumentOutOfRangeException(nameof(minRadiusMm), "Bán kính cong phải dương.");
            // Both inputs are already positive here, so the 0.05 fallback in ChordToleranceFor is
            // never reached from this path.
            double delta = MeshSizing.ChordToleranceFor(minRadiusMm, targetElementMm);
            // Maximum edge equals the target size, minimum edge is a tenth of it and weld
            // tolerance a thousandth. Example: h = 2 mm, ρ = 10 mm gives δ = 0.05 mm, min edge 0.2
            // mm and weld 0.002 mm.
            return new MeshPolicy(minRadiusMm, targetElementMm, delta, targetElementMm,
                                  targetElementMm / 10, targetElementMm * 1e-3,
                                  Math.Max(1.0, Math.Min(20.0, targetElementMm / minRadiusMm * 180.0 / Math.PI)));
        }

        /// <summary>
        /// Cấp theo <b>dung sai dây cung</b> thay vì bán kính cong.
        /// <para>
        /// Bán kính cong nhỏ nhất được suy ngược từ cỡ phần tử nhỏ nhất và δ; cỡ phần tử nằm trong
        /// khoảng (<paramref name="minElementMm"/>, <paramref name="maxElementMm"/>).
        /// </para>
        /// </summary>
        public static MeshPolicy Graded(double chordToleranceMm, double maxElementMm, double minElementMm)
        {
            if (!(chordToleranceMm > 0))
                throw new ArgumentOutOfRangeException(nameof(chordToleranceMm), "Dung sai dây cung phải dương.");
            if (!(maxElementMm > 0))
                throw new ArgumentOutOfRangeException(nameof(maxElementMm), "Cỡ phần tử lớn nhất phải dương.");
            // The minimum may equal the maximum, but not exceed it; NaN fails the negated test.
            if (!(minElementMm > 0) || minElementMm > maxElementMm)
                throw new ArgumentOutOfRangeException(nameof(minElementMm), "Cỡ phần tử nhỏ nhất phải dương và không lớn hơn cỡ lớn nhất.");
            // This inverts δ = h²/(8ρ) using the smallest element. Example: δ = 0.05 mm and a 2 mm
            // minimum element give ρmin = 10 mm.
            double minRadius = minElementMm * minElementMm / (8.0 * chordToleranceMm);
            // The target is the maximum size here, so EstimateElementCount gives the count for the
            // coarsest grading.
            return new MeshPolicy(minRadius, maxElementMm, chordToleranceMm, maxElementMm,
                                  minElementMm, minElementMm * 1e-3, 20.0);
        }

        /// <summary>
        /// Lưới mịn hơn theo hệ số <paramref name="linearScale"/> &lt; 1. Dung sai đi theo bình phương
        /// nên nhân với <i>linearScale²</i>.
        /// </summary>
        public MeshPolicy Refined(double linearScale)
        {
            // Both bounds are open, so 1 itself and NaN are rejected.
            if (!(linearScale > 0) || !(linearScale < 1))
                throw new ArgumentOutOfRangeException(nameof(linearScale), "Hệ số lưới mịn phải nằm trong khoảng (0, 1).");
            // The minimum radius is geometry, not mesh, so it is kept; the angle is floored at 1°
            // like in For.
            return new MeshPolicy(MinRadiusMm, TargetElementMm * linearScale,
                                  ChordToleranceMm * linearScale * linearScale,
                                  MaximumEdgeMm * linearScale, MinimumEdgeMm * linearScale,
                                  WeldToleranceMm * linearScale, Math.Max(1.0, RefineAngleDeg * linearScale));
        }

        /// <summary>
        /// Lưới thô hơn theo hệ số <paramref name="linearScale"/> &gt; 1.
        /// <para>
        /// Dung sai đi theo bình phương nên lưới giãn <i>linearScale</i> nới dung sai lên
        /// <i>linearScale²</i>. Đây là chiều ngược của <see cref="Refined"/>.
        /// </para>
        /// </summary>
        public MeshPolicy Coarsened(double linearScale)
        {
            // Infinity is rejected because it would make every size and the tolerance infinite.
            if (!(linearScale > 1.0) || double.IsInfinity(linearScale))
                throw new ArgumentOutOfRangeException(nameof(linearScale), "Hệ số lưới thô phải lớn hơn 1.");
            return new MeshPolicy(MinRadiusMm, TargetElementMm * linearScale,
                                  ChordToleranceMm * linearScale * linearScale,
                                  MaximumEdgeMm * linearScale, MinimumEdgeMm * linearScale,
                                  WeldToleranceMm * linearScale, RefineAngleDeg);
        }

        /// <summary>
        /// Ước tính số tam giác phủ một diện tích cho trước với cỡ phần tử hiện tại.
        /// </summary>
        public double EstimateElementCount(double surfaceAreaMm2)
        {
            // Returns 0 for zero, negative or NaN area and for an invalid policy, rather than
            // dividing by a zero triangle area.
            if (!(surfaceAreaMm2 > 0) || !IsValid) return 0;
            // Tam giác đều cạnh h có diện tích √3/4 · h².
            double perTriangle = Math.Sqrt(3.0) / 4.0 * TargetElementMm * TargetElementMm;
            // The result is fractional and assumes equilateral triangles. Example: 100 mm² with h
            // = 2 mm gives about 57.7.
            return surfaceAreaMm2 / perTriangle;
        }

        public override string ToString() =>
            "h=" + TargetElementMm.ToString("0.###") + "mm, δ=" + ChordToleranceMm.ToString("0.####")
            + "mm, ρmin=" + MinRadiusMm.ToString("0.###") + "mm";
    }
}
