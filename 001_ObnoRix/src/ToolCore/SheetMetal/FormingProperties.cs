using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ToolCore.SheetMetal
{
    [DataContract]
    public sealed class FormingPropertiesRow
    {
        [DataMember(Order = 1)]
        public string Id { get; set; } = "";

        [DataMember(Order = 2)]
        public bool Enabled { get; set; } = true;

        [DataMember(Order = 3)]
        public string MaterialId { get; set; } = "";

        [DataMember(Order = 4)]
        public double ThicknessMm { get; set; }

        /// <summary>Hệ số K trong sigma = K * (eps0 + eps)^n, MPa.</summary>
        [DataMember(Order = 5)]
        public double StrengthCoefficientMpa { get; set; }

        /// <summary>Số mũ n trong công thức trên.</summary>
        [DataMember(Order = 6)]
        public double HardeningExponent { get; set; }

        /// <summary>eps0 trong công thức trên. Có thể bằng 0.</summary>
        [DataMember(Order = 7)]
        public double PreStrain { get; set; }

        /// <summary>
        /// These three values are combined in NormalAnisotropy and must all be positive for
        /// IsSolvable.
        /// </summary>
        [DataMember(Order = 8)]
        public double R0 { get; set; }

        [DataMember(Order = 9)]
        public double R45 { get; set; }

        [DataMember(Order = 10)]
        public double R90 { get; set; }

        [DataMember(Order = 11)]
        public double YoungModulusMpa { get; set; }

        [DataMember(Order = 12)]
        public double PoissonRatio { get; set; }

        /// <summary>
        /// Khởi tạo FlcCurve vì DataContractSerializer không gọi hàm khởi tạo khi giải mã.
        /// </summary>
        [OnDeserializing]
        void OnDeserializing(StreamingContext context) { FlcCurve = new List<FlcPoint>(); }

        /// <summary>Đường cong giới hạn tạo hình.</summary>
        [DataMember(Order = 13)]
        public List<FlcPoint> FlcCurve { get; set; } = new List<FlcPoint>();

        /// <summary>Xuất xứ dữ liệu. Có thể trống.</summary>
        [DataMember(Order = 14)]
        public string Source { get; set; } = "";

        [DataMember(Order = 15)]
        public string Revision { get; set; } = "";

        /// <summary>Hệ số dị hướng pháp tuyến trung bình rbar.</summary>
        public double NormalAnisotropy => (R0 + 2.0 * R45 + R90) / 4.0;

        /// <summary>
        /// Đã đủ các đầu vào để giải hay chưa.
        /// </summary>
        public bool IsSolvable =>
            Enabled
            && StrengthCoefficientMpa > 0.0
            && HardeningExponent > 0.0
            && R0 > 0.0
            && R45 > 0.0
            && R90 > 0.0;

        public FormingPropertiesRow()
        {
        }
    }

    [DataContract]
    public sealed class FlcPoint
    {
        [DataMember(Order = 1)]
        public double Minor { get; set; }

        [DataMember(Order = 2)]
        public double Major { get; set; }

        public FlcPoint()
        {
        }
    }
}
