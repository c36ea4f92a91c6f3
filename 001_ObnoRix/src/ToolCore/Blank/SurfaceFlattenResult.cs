using Rhino;
using Rhino.Geometry;

namespace ToolCore.Blank
{
    /// <summary>
    /// Kết quả duỗi mặt cong ra phẳng.
    /// </summary>
    public sealed class SurfaceFlattenResult
    {
        /// <summary>Kết quả biên dựng ra mặt phẳng.</summary>
        public BlankResult Blank = new BlankResult();

        /// <summary>Khởi tạo lời giải đã được dùng: có sẵn, bảo giác, Tutte hay không.</summary>
        public FlattenStart Start;

        /// <summary>
        /// Số tam giác bị lật sau khởi tạo bảo giác. <c>-1</c> khi khởi tạo
        /// bảo giác không dựng được.
        /// </summary>
        public int ConformalInvertedCount = -1;

        /// <summary>Số vòng ARAP đã chạy qua.</summary>
        public int Iterations;

        /// <summary>True khi bộ giải hội tụ.</summary>
        public bool Converged;

        /// <summary>True khi bộ giải dừng vì hết giờ.</summary>
        public bool TimedOut;

        /// <summary>Số bước bị rút ngắn để không tam giác nào lật.</summary>
        public int InjectivityLimitedSteps;

        /// <summary>Sai số tọa độ ước lượng của lời giải (mm).</summary>
        public double EstimatedPositionErrorMm;

        /// <summary>Dung sai tương ứng — "hội tụ" chỉ đúng khi sai số nhỏ hơn số này.</summary>
        public double PositionToleranceMm;

        /// <summary>Năng lượng ARAP ban đầu.</summary>
        public double InitialEnergy;

        /// <summary>Năng lượng ARAP còn sót — chỉ tham khảo.</summary>
        public double FinalEnergy;

        /// <summary>Thời gian đồng hồ (giây).</summary>
        public double Seconds;

        /// <summary>Diện tích của mặt cong phục vụ khai triển.</summary>
        public double SurfaceAreaMm2;

        /// <summary>Diện tích hình trải phẳng.</summary>
        public double FlatAreaMm2;

        /// <summary>Giãn theo hướng chính lớn nhất toàn tấm, phần trăm.</summary>
        public double MaxStretchPercent;

        /// <summary>Co theo hướng chính lớn nhất toàn tấm, phần trăm.</summary>
        public double MaxCompressionPercent;

        /// <summary>Biến dạng RMS toàn tấm, phần trăm.</summary>
        public double RmsStrainPercent;

        /// <summary>
        /// Phần trăm diện tích mặt phẳng bị biến dạng vượt <see cref="StrainLimitPercent"/>.
        /// </summary>
        public double AreaOverLimitPercent;

        /// <summary>Ngưỡng của chỉ số trên.</summary>
        public double StrainLimitPercent;

        /// <summary>True khi mặt khai triển được.</summary>
        public bool Developable;

        public bool Anchored;

        /// <summary>Phần trăm diện tích lệch vượt ngưỡng khai triển được.</summary>
        public double AreaOverDevelopablePercent;

        /// <summary>Số cạnh đã được bẻ theo cung thật ở mặt gốc.</summary>
        public int ArcCorrectedEdges;

        /// <summary>Tổng số cạnh.</summary>
        public int EdgeCount;

        /// <summary>Hệ số bẻ cung lớn nhất gây ra, tính theo phần trăm.</summary>
        public double MaxArcCorrectionPercent;

        /// <summary>Số cạnh thuộc biên của mặt.</summary>
        public int BoundaryEdgeCount;

        /// <summary>
        /// Số cạnh biên lấy chiều dài đo dọc chính đường biên CAD.
        /// </summary>
        public int CadMeasuredBoundaryEdges;

        /// <summary>True khi chiều dài biên được giữ theo mặt thật.</summary>
        public bool BoundaryLengthsPreserved;

        /// <summary>Số vòng giữ chiều dài biên.</summary>
        public int BoundaryIterations;

        /// <summary>Sai lệch chiều dài biên của ARAP tự do, phần trăm.</summary>
        public double FreeBoundaryLengthErrorPercent;

        /// <summary>Sai lệch chiều dài biên lớn nhất, phần trăm.</summary>
        public double BoundaryLengthErrorPercent;

        /// <summary>Sai lệch chiều dài biên lớn nhất, mm.</summary>
        public double BoundaryLengthErrorMm;

        /// <summary>Số góc biên.</summary>
        public int CornerCount;

        /// <summary>Sai lệch góc biên lớn nhất, độ.</summary>
        public double MaxCornerErrorDeg;

        /// <summary>Sai lệch góc biên của ARAP tự do, độ.</summary>
        public double FreeCornerErrorDeg;

        /// <summary>True khi góc biên được giữ theo mặt thật.</summary>
        public bool CornersPreserved;

        /// <summary>Số vòng vật liệu đã chạy.</summary>
        public int MaterialIterations;

        /// <summary>Ngưỡng biến dạng để coi là khai triển được, phần trăm.</summary>
        internal double DevelopableThresholdPercent;

        /// <summary>Renvabex chú của bộ giải.</summary>
        public string SolverNote = "";

        public double[] DominantStrainPercent = System.Array.Empty<double>();

        /// <summary>Renvabex chú của pha vật liệu.</summary>
        public string MaterialNote = "";

        public double MaxFiberStrainPercent = double.NaN;

        public double MaxCrossStrainPercent = double.NaN;

        public double MaxShearAngleDeg = double.NaN;

        public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();

        /// <summary>
        /// Phần trăm thay đổi diện tích sau khi duỗi. Dương là giãn ra.
        /// </summary>
        public double AreaChangePercent
        {
            // Relative change measured against the 3D area, so 1000 mm² flattened to 1002 mm²
            // gives +0.2. A zero or negative surface area reports 0 instead of dividing by zero or
            // flipping the sign.
            get { return SurfaceAreaMm2 > 0 ? (FlatAreaMm2 - SurfaceAreaMm2) / SurfaceAreaMm2 * 100.0 : 0.0; }
        }

        /// <summary>
        /// True khi biên dựng 2D và kiểm toán độc lập cùng đồng ý.
        /// </summary>
        public bool Trustworthy
        {
            get { return Blank.Trustworthy; }
        }

        /// <summary>
        /// Nhãn phù hợp cho bảng điều khiển + dòng trạng thái GH.
        /// </summary>
        public string Headline()
        {
            // Order matters: a blank that failed the safety check is reported as unusable before
            // developability is considered, so a failed blank never carries a developable verdict.
            if (!Blank.Trustworthy)
                return "KHÔNG DÙNG ĐƯỢC: " + (string.IsNullOrEmpty(Blank.FailureReason) ? "kết quả không vượt qua kiểm tra an toàn." : Blank.FailureReason);
            if (!Developable)
                return "Mặt KHÔNG khai triển được — hình trải có biến dạng nhỏ nhất: giãn tới " + Pct(MaxStretchPercent) + ", co tới " + Pct(MaxCompressionPercent) + ".";
            var text = "KHAI TRIỂN ĐƯỢC — hình trải đúng chiều dài (biến dạng < " + Pct(DevelopableThresholdPercent) + ")";
            // The largest magnitude of stretch or compression decides the note, so a compression
            // of -0.8 counts the same as a stretch of +0.8.
            var strain = System.Math.Max(System.Math.Abs(MaxStretchPercent), System.Math.Abs(MaxCompressionPercent));
            // A developable surface can still exceed the threshold locally; the note then reports
            // how much area is affected and by how much, rather than the headline alone.
            if (strain > DevelopableThresholdPercent)
                text += string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "; riêng {0:0.###}% diện tích lệch tới {1:0.##}% — điểm kỳ dị (đỉnh nón, cực) mà lưới tam giác không biểu diễn đúng",
                    AreaOverDevelopablePercent, strain);
            return text + ".";
        }

        /// <summary>
        /// Báo cáo đầy đủ.
        /// </summary>
        public string Report()
        {
            var builder = new System.Text.StringBuilder();
            builder.AppendLine(Headline());
            builder.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "Diện tích: mặt 3D {0:0.###} mm² → phẳng {1:0.###} mm² ({2:+0.####;-0.####;0}%)",
                SurfaceAreaMm2, FlatAreaMm2, AreaChangePercent));
            // The strain line is written only when the blank has elements, since otherwise the
            // strain figures have no mesh behind them.
            if (Blank.Elements.Length > 0)
                builder.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "Biến dạng khi ép tấm về mặt: giãn tới {0} · co tới {1} · RMS {2} · vượt ±{3}: {4:0.##}% diện tích",
                    Pct(MaxStretchPercent), Pct(MaxCompressionPercent), RmsStrainPercent.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + "%",
                    StrainLimitPercent.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + "%", AreaOverLimitPercent));
            // Converged takes precedence over TimedOut; a run that neither converged nor timed out
            // is reported as not yet converged.
            builder.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "Bộ giải: khởi tạo {0}, {1} vòng ARAP, {2}, sai số vị trí ước lượng {3:0.###e+0} mm (dung sai {4:0.###e+0}), {5:0.###} s · {6}",
                StartName(Start), Iterations, Converged ? "hội tụ" : (TimedOut ? "HẾT GIỜ" : "CHƯA hội tụ"),
                EstimatedPositionErrorMm, PositionToleranceMm, Seconds, SolverNote));
            // The material phase line and the following indented lines start with spaces so they
            // read as sub-items of the solver line.
            if (MaterialNote.Length > 0)
                builder.AppendLine("   Pha vật liệu: " + MaterialNote + " · " + MaterialIterations + " vòng Newton.");
            if (InjectivityLimitedSteps > 0)
                builder.AppendLine("   " + InjectivityLimitedSteps + " bước bị rút ngắn để không tam giác nào lật.");
            if (ArcCorrectedEdges > 0)
                builder.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "   {0}/{1} cạnh đo theo cung của mặt thật thay cho dây cung (dài hơn tới {2:0.####}%).",
                    ArcCorrectedEdges, EdgeCount, MaxArcCorrectionPercent));
            // The free-ARAP comparison and the iteration count appear only when boundary lengths
            // were preserved; otherwise just the remaining error is shown.
            if (BoundaryEdgeCount > 0)
                builder.AppendLine(BoundaryLengthsPreserved
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "Chiều dài biên: GIỮ theo mặt thật — {0} cạnh lệch tới {1:0.#####}% ({2:0.#####} mm), {3} vòng; ARAP tự do lệch tới {4:0.###}%.",
                        BoundaryEdgeCount, BoundaryLengthErrorPercent, BoundaryLengthErrorMm, BoundaryIterations, FreeBoundaryLengthErrorPercent)
                    : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "Chiều dài biên: {0} cạnh lệch tới {1:0.#####}% ({2:0.#####} mm).",
                        BoundaryEdgeCount, BoundaryLengthErrorPercent, BoundaryLengthErrorMm));
            // Requires BoundaryEdgeCount above zero as well, so the ratio never prints with a zero
            // denominator.
            if (BoundaryEdgeCount > 0 && CadMeasuredBoundaryEdges > 0)
                builder.AppendLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "   {0}/{1} cạnh biên lấy chiều dài đo dọc đường biên CAD.",
                    CadMeasuredBoundaryEdges, BoundaryEdgeCount));
            // Preserved corners are printed with more decimals than unpreserved ones, because
            // their residual error is expected to be much smaller.
            if (CornerCount > 0)
                builder.AppendLine(CornersPreserved
                    ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "Góc biên: GIỮ theo mặt thật — {0} góc lệch tới {1:0.######}°; ARAP tự do lệch tới {2:0.####}°.",
                        CornerCount, MaxCornerErrorDeg, FreeCornerErrorDeg)
                    : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        "Góc biên: {0} góc lệch tới {1:0.####}° so với mặt thật.", CornerCount, MaxCornerErrorDeg));
            if (Blank.BoundaryDeformation.EdgeCount > 0)
                builder.AppendLine("Biên: " + Blank.BoundaryDeformation.Summary());
            if (Blank.Outline.Loops.Count > 0)
                builder.AppendLine("Biên dựng: " + Blank.Outline.Summary());
            // The audit line is skipped when the audit examined no elements, so an empty audit is
            // never shown as clean.
            if (Blank.Audit.ElementCount > 0)
                builder.AppendLine("Kiểm độc lập: " + (Blank.Audit.Clean ? "sạch" : "HỎNG — " + Blank.Audit.Message)
                    + string.Format(System.Globalization.CultureInfo.CurrentCulture, " · {0} phần tử · q nhỏ nhất {1:0.###}",
                        Blank.Audit.ElementCount, Blank.Audit.MinTriangleQuality));
            foreach (var warning in Warnings)
                builder.AppendLine("! " + warning);
            // Blank warnings are added only for an untrustworthy blank, where they explain the
            // failure; the result's own warnings are always listed.
            if (!Blank.Trustworthy)
                foreach (var warning in Blank.Warnings)
                    builder.AppendLine("! " + warning);
            // TrimEnd removes the final line break left by AppendLine so the report ends on text.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Tên hiển thị của cách khởi tạo.
        /// </summary>
        public static string StartName(FlattenStart start)
        {
            switch (start)
            {
                case FlattenStart.Conformal:
                    return "bảo giác (LSCM)";
                case FlattenStart.Tutte:
                    return "Tutte";
                case FlattenStart.Provided:
                    return "có sẵn";
                // Any value other than the three named starts, including one never set, shows as
                // not built.
                default:
                    return "chưa dựng";
            }
        }

        private static string Pct(double value)
        {
            // The three-section format always shows an explicit sign for non-zero values and
            // prints a bare 0 for zero, so 1.23456 becomes "+1.235%" and -0.5 becomes "-0.5%".
            return value.ToString("+0.###;-0.###;0", System.Globalization.CultureInfo.CurrentCulture) + "%";
        }
    }
}
