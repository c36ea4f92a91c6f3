/*
 * Holds the settings for a blank search done by multi-step draw simulation and the outcome it
 * reports, including a one-line text summary. The options carry limits with defaults, and the
 * result collects counters, error measures and the flattened outline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rhino.Geometry;

namespace ToolCore.Blank
{
    /// <summary>
    /// Tuỳ chọn cho bài toán tìm phôi bằng mô phỏng vuốt nhiều bước.
    /// </summary>
    public sealed class DrawBlankOptions
    {
        public double RestraintNPerMm;
        public double MissTolerance;
        internal Action<int, DrawSimulationResult> ShotObserver;
        internal DrawSimulationOptions SimulationOverride;
        internal int SmoothingPasses;

        /// <summary>Cỡ một nấc dịch chày, tính bằng mm.</summary>
        public double MaxStrokeStepMm = 0.5;
        public int MaxShots = 20;
        public double MaxPlasticIncrement = 0.04;
        public double MaxSecondsPerShot = 300.0;
        public double MaxTotalSeconds = 900.0;
    }

    /// <summary>
    /// Kết quả tìm phôi bằng mô phỏng vuốt nhiều bước.
    /// </summary>
    public sealed class DrawBlankResult
    {
        public bool Success;
        public int Shots;
        public int Stages;
        public int NewtonIterations;
        public int StepHalvings;
        public int FailedShots;
        public double MaxMissMm;
        public double RmsMissMm;
        public double ToleranceMm;
        public double ElapsedSeconds;
        public double BlankAreaMm2;
        public double PartAreaMm2;
        public double MedianEdgeMm;
        public double MaxSnapDistanceMm;
        public string Message = "";
        /// <summary>
        /// Starts as an empty array rather than null, so it can be read safely even when the run
        /// fails.
        /// </summary>
        public V2[] Flat = Array.Empty<V2>();
        public List<string> Trace = new List<string>();

        public string Summary()
        {
            // On failure only Message is reported, and all the numeric fields are left out.
            if (!Success)
                return "vuốt nhiều bước 3D KHÔNG giải được: " + Message;
            // Uses the current culture. With "0.#", 1234.56 prints as 1234.6, and with "0.####",
            // 0.00012345 prints as 0.0001.
            return string.Format(
                "vuốt nhiều bước 3D: phôi {0:0.#} mm² (chi tiết {1:0.#} mm²), {2} lần bắn, {3} nấc, {4} vòng Newton; sai lệch mép cuối lớn nhất {5:0.####} mm (rms {6:0.####}, ngưỡng {7:0.####}); nút chi tiết cách mặt phôi tạo hình tối đa {8:0.####} mm; {9:0.#} s",
                BlankAreaMm2, PartAreaMm2, Shots, Stages, NewtonIterations, MaxMissMm, RmsMissMm, ToleranceMm, MaxSnapDistanceMm, ElapsedSeconds);
        }
    }
}
