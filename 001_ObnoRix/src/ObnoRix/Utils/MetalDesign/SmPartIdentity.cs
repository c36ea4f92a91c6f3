using System.Collections.Generic;
using System.Globalization;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Một mã vật liệu đã phân giải.
    /// </summary>
    public sealed class SmMaterial
    {
        /// <summary>Mã đã chuẩn hóa ("SUS304L").</summary>
        public string Id = "";

        /// <summary>Tên đầy đủ ("Stainless Steel 304L").</summary>
        public string Name = "";

        /// <summary>Các cách viết khác của mã này.</summary>
        public string Aliases = "";

        /// <summary>kg/m³.</summary>
        public double DensityKgM3;
        public double TensileMpa;
        public double YieldMpa;

        /// <summary>Độ dày có sẵn, mm.</summary>
        public List<double> StockThicknessMm = new List<double>();

        /// <summary>Dung sai tương ứng mỗi độ dày, mm (±).</summary>
        public List<double> StockToleranceMm = new List<double>();

        public string ProfileId = "";
        public string ProfileRevision = "";

        /// <summary>
        /// <c>true</c> nếu dòng đến từ file mẫu, KHÔNG phải hồ sơ đã nghiệm thu.
        /// </summary>
        public bool FromSample;

        /// <summary>
        /// The stock lists are copied so editing the copy's thicknesses does not change the catalog
        /// entry.
        /// </summary>
        public SmMaterial Duplicate()
        {
            var copy = (SmMaterial)MemberwiseClone();
            copy.StockThicknessMm = new List<double>(StockThicknessMm);
            copy.StockToleranceMm = new List<double>(StockToleranceMm);
            return copy;
        }

        public override string ToString() =>
            Id
            + (DensityKgM3 > 0 ? " · " + DensityKgM3.ToString("0.#", CultureInfo.CurrentCulture) + " kg/m³" : "")
            + (FromSample ? " · hồ sơ MẪU" : ProfileId.Length > 0 ? " · hồ sơ " + ProfileId : "");
    }

    /// <summary>
    /// Chi tiết tấm kim loại của BOM: patten phẳng (<see cref="Pattern"/>), vật liệu (<see cref="Material"/>)
    /// và giới hạn (<see cref="Limits"/>).
    /// </summary>
    public sealed class SmPart
    {
        public string PartId = "";
        public string Revision = "";
        public int Quantity = 1;
        public string Finish = "";

        public SmMaterial? Material;

        /// <summary>
        /// Tên vật liệu đọc được khi catalog không nhận ra.
        /// </summary>
        public string MaterialText = "";

        /// <summary>Id của <see cref="Material"/>, hoặc <see cref="MaterialText"/> nếu không có.</summary>
        public string MaterialId => Material?.Id ?? MaterialText;

        public SmFlatPattern Pattern = new SmFlatPattern();

        /// <summary>Hướng vân; <c>Unset</c> nếu không có.</summary>
        public Rhino.Geometry.Vector3d Grain = Rhino.Geometry.Vector3d.Unset;

        public SmLimits? Limits;

        public double WeightKg
        {
            get
            {
                // Weight is NaN when there is no material, density is not positive, or volume is
                // not finite.
                if (Material == null || !(Material.DensityKgM3 > 0) || !double.IsFinite(Pattern.VolumeMm3))
                    return double.NaN;
                // mm³ × 1e-9 gives m³. For example, 1e6 mm³ at 7850 kg/m³ is 7.85 kg.
                return Pattern.VolumeMm3 * 1e-9 * Material.DensityKgM3;
            }
        }

        public SmPart Duplicate()
        {
            // Material, pattern and limits are deep-copied; the grain is a value type and is
            // copied by the clone.
            var copy = (SmPart)MemberwiseClone();
            copy.Material = Material?.Duplicate();
            copy.Pattern = Pattern.Duplicate();
            copy.Limits = Limits?.Duplicate();
            return copy;
        }

        public override string ToString() =>
            (PartId.Length > 0 ? PartId : "(chưa có Part ID)")
            + (Revision.Length > 0 ? " REV-" + Revision : "")
            + " · " + (MaterialId.Length > 0 ? MaterialId : "?")
            + " · t " + Pattern.ThicknessMm.ToString("0.##", CultureInfo.CurrentCulture)
            + " · SL " + Quantity;
    }
}
