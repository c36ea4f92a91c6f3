using System;
using System.Collections.Generic;

namespace ToolCore.Blank
{
    /// <summary>Inputs for the incremental axisymmetric drawing solve.</summary>
    public sealed class AxisymmetricDrawOptions
    {
        /// <summary>Axisymmetric cells along the blank meridian.</summary>
        public int Elements = 200;

        /// <summary>Maximum stroke advance per step (mm).</summary>
        public double MaxStrokeStepMm = 0.5;

        /// <summary>Maximum equivalent-strain increment allowed inside one solved stage.</summary>
        public double MaxPlasticIncrement = 0.03;

        /// <summary>Hard cap on shots.</summary>
        public int MaxShots = 30;

        /// <summary>Die radius (mm).</summary>
        public double DieRadiusMm;

        /// <summary>Restraint stiffness (N/mm).</summary>
        public double RestraintNPerMm;

        public double ToolFriction;

        public double EdgeTolerance = 1.0e-5;

        /// <summary>Optional post-solve observer for snapshots or animation frames.</summary>
        internal Action<AxisymmetricDraw.Stage, double[], double[],
            ElastoPlasticMembrane.State[], double[], int> StageObserver;

        internal bool SharpDie;
    }

    /// <summary>Multi-stage axisymmetric drawing result.</summary>
    public sealed class AxisymmetricDrawResult
    {
        /// <summary>
        /// Read the result arrays and totals only when this is true. Summary reports just Message
        /// otherwise.
        /// </summary>
        public bool Success;

        /// <summary>Human-readable success/failure reason.</summary>
        public string Message = "";

        /// <summary>True when the solve stopped at the stroke cap.</summary>
        public bool DrawLimitReached;

        public int Shots;

        /// <summary>Accepted incremental equilibrium stages.</summary>
        public int Stages;

        /// <summary>Total Newton iterations over every stage.</summary>
        public int NewtonIterations;

        public int StepHalvings;

        /// <summary>Required initial flat-blank radius (mm).</summary>
        public double BlankRadiusMm = double.NaN;

        /// <summary>Blank radius at each final arc-length station (mm).</summary>
        public double[] BlankRadii = Array.Empty<double>();

        /// <summary>Final arc-length stations, strictly increasing (mm).</summary>
        public double[] FinalArc = Array.Empty<double>();

        public double[] MeridianStrain = Array.Empty<double>();
        public double[] HoopStrain = Array.Empty<double>();
        public double[] Thickness = Array.Empty<double>();
        public double[] EquivalentPlasticStrain = Array.Empty<double>();

        /// <summary>Largest punch force (N).</summary>
        public double MaxPunchForceN;

        public double StrokeAtMaxForceMm;

        /// <summary>Work breakdown (J).</summary>
        public double PunchWork;
        public double InternalEnergy;
        public double RestraintWork;
        public double FrictionWork;

        public List<string> Trace = new List<string>();

        /// <summary>
        /// Stays NaN unless the solve sets it.
        /// </summary>
        public double MaxDrawableBlankRadiusMm = double.NaN;

        public double WallShortfallMm = double.NaN;

        /// <summary>
        /// Linear interpolation of blank radius over the final arc stations. Arcs outside the range
        /// clamp to the end values. Fewer than two stations gives NaN.
        /// </summary>
        public double BlankRadiusAt(double arc)
        {
            int n = FinalArc.Length - 1;
            // The n < 1 test catches zero or one station, where no interval exists to interpolate
            // in.
            if (n < 1) return double.NaN;
            if (arc <= FinalArc[0]) return BlankRadii[0];
            if (arc >= FinalArc[n]) return BlankRadii[n];
            // FinalArc is strictly increasing — binary search instead of a linear scan
            int lo = 0, hi = n;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                // Keeps FinalArc[lo] <= arc < FinalArc[hi] while the bracket narrows.
                if (FinalArc[mid] <= arc) lo = mid; else hi = mid;
            }
            // The denominator is never zero because the stations strictly increase. Example: with
            // FinalArc {0, 10, 20}, BlankRadii {50, 55, 62} and arc 15, lo=1 and hi=2, so t=0.5
            // and the result is 55 + 0.5*7 = 58.5 mm.
            double t = (arc - FinalArc[lo]) / (FinalArc[hi] - FinalArc[lo]);
            return BlankRadii[lo] + t * (BlankRadii[hi] - BlankRadii[lo]);
        }
        public string Summary()
        {
            // The failure text carries only Message. Counts and forces appear only for a
            // successful solve.
            if (!Success)
                return "vuốt nhiều bước đối xứng trục KHÔNG giải được: " + Message;
            return string.Format("vuốt nhiều bước đối xứng trục: phôi R {0:0.###} mm, {1} nấc, {2} vòng Newton, {3} lần bắn; lực chày lớn nhất {4:0} N",
                BlankRadiusMm, Stages, NewtonIterations, Shots,
                MaxPunchForceN);
        }
    }
}
