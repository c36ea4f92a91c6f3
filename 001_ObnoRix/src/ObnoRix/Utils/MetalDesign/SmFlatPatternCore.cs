using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>Một chỗ gập SM Fold đã nhận diện (một line bend giữa hai pane phẳng).</summary>
    public sealed class SmFlatBend
    {
        /// <summary>Gốc của chỗ gập trên mặt phẳng; tâm cung uốn là <see cref="Center"/>.</summary>
        public Point3d O;
        public Vector3d U;            // hướng vuông góc đường gập trên mặt phẳng
        public Vector3d V;            // pháp tuyến mặt phẳng
        public Vector3d E;            // hướng dọc đường gập
        public double AngleDeg;       // góc uốn
        public double Radius;         // bán kính trong
        public double KFactor;        // hệ số K
        /// <summary>
        /// Infinite values mean the fold is unbounded along E.
        /// </summary>
        public double E0 = double.NegativeInfinity;
        public double E1 = double.PositiveInfinity;
        public double Thickness;

        public double Alpha => AngleDeg * Math.PI / 180.0;
        /// <summary>
        /// For example, 90°, Radius 1, K 0.4 and Thickness 2 give a NeutralRadius of 1.8 and a Ba
        /// of about 2.827.
        /// </summary>
        public double NeutralRadius => Radius + KFactor * Thickness;
        /// <summary>Chiều dài cung trung hòa (bend allowance) = Alpha·NeutralRadius.</summary>
        public double Ba => Alpha * NeutralRadius;
        /// <summary>Tâm cung uốn: <c>O + V·Radius</c>.</summary>
        public Point3d Center => O + V * Radius;

        /// <summary>
        /// This copy is complete because every field is a value type.
        /// </summary>
        public SmFlatBend Duplicate() => (SmFlatBend)MemberwiseClone();

        /// <summary>Biến đổi gốc và các trục, rồi chuẩn hoá lại các trục.</summary>
        public void Transform(Transform x)
        {
            O.Transform(x);
            // The axes are re-unitized because a scaling transform changes their length. Radius
            // and Thickness are not scaled.
            U.Transform(x); U.Unitize();
            V.Transform(x); V.Unitize();
            E.Transform(x); E.Unitize();
        }

        /// <summary>Chỗ gập nhìn từ phía đối diện: gốc dời sang đầu kia của cung,
        /// U và E đổi hướng, E0/E1 đổi chỗ và đổi dấu.</summary>
        public SmFlatBend Reversed()
        {
            var r = Duplicate();
            // The new origin sits at the far end of the flat bend zone, one bend allowance along
            // U.
            r.O = O + U * Ba;
            r.U = -U;
            r.E = -E;
            (r.E0, r.E1) = (double.IsInfinity(E1) ? double.NegativeInfinity : -E1, double.IsInfinity(E0) ? double.PositiveInfinity : -E0);
            return r;
        }

        /// <summary>Phép gập: dịch lùi <c>U·Ba</c> rồi xoay góc uốn quanh trục
        /// <c>U×V</c> đi qua tâm <see cref="Center"/>.</summary>
        public Transform FoldStep() =>
            Rhino.Geometry.Transform.Rotation(Alpha, Vector3d.CrossProduct(U, V), Center)
            * Rhino.Geometry.Transform.Translation(-U * Ba);

        /// <summary>Đưa một điểm từ mặt phẳng sang mặt đã uốn. Đối xứng với <see cref="ToFlat"/>.</summary>
        public Point3d ToBent(Point3d p, double stretch)
        {
            var d0 = p - O;
            double x = d0 * U, y = d0 * V, z = d0 * E;
            double t = Thickness;
            double yn = -y;
            // When stretch is positive, the through-thickness coordinate is rescaled so that 0..t
            // maps to -stretch..t+stretch. For example, with t=2 and stretch=0.5, 0 becomes -0.5
            // and 2 becomes 2.5. ToFlat applies the same mapping.
            if (stretch > 0) yn = -stretch + yn * (t + 2 * stretch) / t;
            double r = Radius + yn;
            // x is arc length measured along the neutral fibre. For example, with NeutralRadius 2,
            // x=π gives a=π/2.
            double a = x / NeutralRadius;                 // góc uốn cục bộ của điểm
            return Center + E * z + U * (r * Math.Sin(a)) - V * (r * Math.Cos(a));
        }

        /// <summary>Đưa một điểm từ mặt đã uốn về mặt phẳng — nghịch đảo của <see cref="ToBent"/>.</summary>
        public Point3d ToFlat(Point3d p, double stretch)
        {
            var C = Center;
            double Y = (p - C) * E;
            var q = (p - C) - E * Y;
            double x = q.Length;
            double phi = Math.Atan2(q * U, -(q * V));      // góc cục bộ của điểm quanh tâm
            // This moves local angles below -45° up by a full turn, so phi lies in [-π/4, 7π/4). A
            // point further round the arc than that maps to the wrong flat position.
            if (phi < -Math.PI / 4) phi += 2 * Math.PI;
            double t = Thickness;
            double R = x - Radius;
            if (stretch > 0) R = -stretch + R * (t + 2 * stretch) / t;
            return O + U * (phi * NeutralRadius) - V * R + E * Y;
        }

        public string Label(CultureInfo ci, int index) =>
            string.Format(ci, "B{0}: {1:0.##}° · R trong {2:0.###} · K {3:0.###} · BA {4:0.####}",
                index + 1, AngleDeg, Radius, KFactor, Ba);
    }

    /// <summary>Tập chỗ gập đã thu thập.</summary>
    public sealed class SmFoldSet
    {
        public List<SmFlatBend> Bends = new List<SmFlatBend>();
        /// <summary>
        /// The bends are copied one by one, so editing the copy leaves this set unchanged.
        /// </summary>
        public SmFoldSet Duplicate() => new SmFoldSet { Bends = Bends.Select(b => b.Duplicate()).ToList() };
        public override string ToString() => string.Format(CultureInfo.CurrentCulture,
            "SM Fold data: {0} chỗ gập ({1})", Bends.Count,
            string.Join(", ", Bends.Select(b => b.AngleDeg.ToString("0.##", CultureInfo.CurrentCulture) + "°")));
    }
}
