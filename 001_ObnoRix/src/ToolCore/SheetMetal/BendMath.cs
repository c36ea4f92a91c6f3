/*
 * Computes sheet-metal bend deductions and bend allowances from the DIN 6935 correction factor,
 * from a K-factor, or from a given deduction or arc length, and then sums legs and deductions into
 * a flat length. Each of the four bend builders first checks the opening angle through
 * TryValidateOpening and then its own inputs. On any failure it returns BendDeduction.Unknown with
 * a reason instead of throwing. The datum term 2(ri + t)·tan(α/2) is twice the outside setback, so
 * legs are measured to where the outer faces meet. UnfoldLength takes a leg list and a bend list
 * and refuses the whole result if any bend is not Known. Angles are opening angles in degrees: 180
 * means flat, and the bend angle α is 180 minus the opening.
 */
using System;
using System.Collections.Generic;

namespace ToolCore.SheetMetal
{
    /// <summary>
    /// Result of one bend calculation. When Known is false, every numeric field is NaN, Datum is
    /// LegDatum.Unknown and Reason explains why. When Known is true, Reason is empty.
    /// DinCorrectionK is set only by the DIN route and is NaN for the other three.
    /// </summary>
    public readonly struct BendDeduction
    {
        /// <summary>
        /// Private, so instances come only through Ok or Unknown; a null reason is stored as an
        /// empty string.
        /// </summary>
        private BendDeduction(
            bool                    known,
            double                  deduction,
            double                  allowance,
            double                  neutralK,
            double                  dinK,
            LegDatum                datum,
            UnfoldMethod            method,
            string                  reason)
        {
            Known              = known;
            DeductionMm        = deduction;
            BendAllowanceMm    = allowance;
            NeutralFactorK     = neutralK;
            DinCorrectionK     = dinK;
            Datum              = datum;
            Method             = method;
            Reason             = reason ?? "";
        }

        /// <summary>
        /// UnfoldLength stops at the first bend whose Known is false and passes on that bend's
        /// Reason.
        /// </summary>
        public bool Known { get; }

        /// <summary>
        /// Length that UnfoldLength subtracts from the leg sum; the DIN route sets it to zero for
        /// openings of 165° and above.
        /// </summary>
        public double DeductionMm { get; }

        /// <summary>
        /// Arc length of the neutral fibre (BA).
        /// </summary>
        public double BendAllowanceMm { get; }
        /// <summary>
        /// Neutral-axis K: half the DIN k on the DIN route, the given value on the K-factor route,
        /// or back-solved from BA by NeutralFactorFrom.
        /// </summary>
        public double NeutralFactorK { get; }
        public double DinCorrectionK { get; }
        public LegDatum Datum { get; }
        public UnfoldMethod Method { get; }
        public string Reason { get; }

        public static BendDeduction Ok(
            double                    deduction,
            double                    allowance,
            double                    neutralK,
            double                    dinK,
            LegDatum                  datum,
            UnfoldMethod              method)
        {
            return new BendDeduction(
                true,
                deduction,
                allowance,
                neutralK,
                dinK,
                datum,
                method,
                "");
        }

        public static BendDeduction Unknown(
            UnfoldMethod              method,
            string                    reason)
        {
            return new BendDeduction(
                false,
                double.NaN,
                double.NaN,
                double.NaN,
                double.NaN,
                LegDatum.Unknown,
                method,
                reason);
        }
    }

    /// <summary>
    /// Flat length of a part: the leg sum minus the deduction sum, with all numbers NaN when
    /// unknown.
    /// </summary>
    public readonly struct UnfoldLengthResult
    {
        private UnfoldLengthResult(
            bool      known,
            double    length,
            double    legs,
            double    deductions,
            string    reason)
        {
            Known                = known;
            LengthMm             = length;
            LegSumMm             = legs;
            DeductionSumMm       = deductions;
            Reason               = reason ?? "";
        }

        public bool   Known            { get; }
        public double  LengthMm          { get; }
        public double  LegSumMm          { get; }
        public double  DeductionSumMm    { get; }
        public string Reason           { get; }

        /// <summary>
        /// LengthMm is derived here; for example, legs 130 and deductions 7.674 give 122.326.
        /// </summary>
        public static UnfoldLengthResult Ok(double legs, double deductions)
        {
            return new UnfoldLengthResult(
                true,
                legs - deductions,
                legs,
                deductions,
                "");
        }

        public static UnfoldLengthResult Unknown(string reason)
        {
            return new UnfoldLengthResult(
                false,
                double.NaN,
                double.NaN,
                double.NaN,
                reason);
        }
    }

    public static class BendMath
    {
        /// <summary>
        /// r/t range for the DIN formula: ratios below 0.1 are refused, and from 5 on k is fixed at
        /// 1.
        /// </summary>
        public const double DinMinimumRadiusRatio = 0.1;
        public const double DinMaximumRadiusRatio = 5.0;

        /// <summary>
        /// Opening thresholds used by Din6935: from 165° the deduction is zero, from 90° the
        /// tangent apex datum is used, from 15° to below 90° the fixed 2(ri + t) datum is used, and
        /// below 15° the bend is refused.
        /// </summary>
        public const double DinNegligibleOpeningDeg = 165.0;
        public const double DinMinimumOpeningDeg = 15.0;
        public const double DinAcuteThresholdDeg = 90.0;

        /// <summary>
        /// Tolerance so that a value that rounding leaves just under a threshold, such as
        /// 89.9999999999, still counts as reaching it.
        /// </summary>
        private const double AngleEpsilon = 1e-9;

        /// <summary>
        /// DIN k and neutral-axis K differ by a factor of two: k 0.65 gives K 0.325, and
        /// DinFactorFromKFactor reverses this.
        /// </summary>
        public static double KFactorFromDin(double dinCorrectionFactor)
        {
            return dinCorrectionFactor / 2.0;
        }

        public static double DinFactorFromKFactor(double kFactor)
        {
            return kFactor * 2.0;
        }

        // DIN 6935: k = 0.65 + 0.5·log10(r/t) for 0.1 <= r/t < 5, k = 1 from r/t = 5 on.
        public static bool TryDinCorrectionFactor(
            double thicknessMm,
            double insideRadiusMm,
            out double k,
            out string reason)
        {
            // k starts as NaN so that every failing return leaves it NaN. The negated comparisons
            // below also reject NaN inputs, because any comparison with NaN is false.
            k = double.NaN;
            if (!(thicknessMm > 0.0))
            {
                reason = "Bề dày phải lớn hơn 0.";
                return false;
            }

            if (!(insideRadiusMm >= 0.0))
            {
                reason = "Bán kính trong không hợp lệ.";
                return false;
            }

            // Example: t 2 and r 1 give ratio 0.5 and k = 0.65 + 0.5·log10(0.5) ≈ 0.4995.
            double ratio = insideRadiusMm / thicknessMm;
            if (ratio < DinMinimumRadiusRatio)
            {
                reason = "r/t = "
                    + ratio.ToString("0.###")
                    + " nhỏ hơn "
                    + DinMinimumRadiusRatio.ToString("0.#")
                    + " — ngoài miền DIN 6935.";
                return false;
            }

            // At ratio 5 the formula would give about 0.9995, so fixing k at 1 here barely changes
            // the value.
            if (ratio >= DinMaximumRadiusRatio)
            {
                k = 1.0;
                reason = "";
                return true;
            }

            k = 0.65 + 0.5 * Math.Log10(ratio);
            reason = "";
            return true;
        }

        public static BendDeduction Din6935(double thicknessMm, double insideRadiusMm, double openingAngleDeg)
        {
            // The opening is checked before thickness and radius, so when both are bad the reason
            // names the angle.
            string reason;
            if (!TryValidateOpening(openingAngleDeg, out reason))
            {
                return BendDeduction.Unknown(UnfoldMethod.Din6935, reason);
            }

            double k;
            if (!TryDinCorrectionFactor(thicknessMm, insideRadiusMm, out k, out reason))
            {
                return BendDeduction.Unknown(UnfoldMethod.Din6935, reason);
            }

            double theta = openingAngleDeg;
            double alpha = 180.0 - theta;
            // The neutral radius r + t·k/2 equals r + K·t with K = k/2, the same arc formula
            // FromKFactor uses. Example: t 2, r 2, k 0.65 and θ 90° give radius 2.65, angle π/2
            // and arc ≈ 4.163.
            double arcRadius = insideRadiusMm + thicknessMm * k / 2.0;
            double arcAngleRad = Math.PI * (alpha / 180.0);
            double arcLength = arcRadius * arcAngleRad;

            double neutralK = KFactorFromDin(k);

            // Nearly flat bends get a zero deduction, while the arc length is still reported as
            // the allowance.
            if (theta >= DinNegligibleOpeningDeg - AngleEpsilon)
            {
                return BendDeduction.Ok(0.0, arcLength, neutralK, k, LegDatum.ApexIntersection, UnfoldMethod.Din6935);
            }

            // Continuing the example: datum 2·4·tan45° = 8, so the deduction is ≈ 8 − 4.163 =
            // 3.837.
            if (theta >= DinAcuteThresholdDeg - AngleEpsilon)
            {
                double datum = 2.0 * (insideRadiusMm + thicknessMm) * TanDeg(alpha / 2.0);
                return BendDeduction.Ok(datum - arcLength, arcLength, neutralK, k, LegDatum.ApexIntersection, UnfoldMethod.Din6935);
            }

            // Acute openings drop the tangent and use 2(ri + t) with Datum DinAcute. With the same
            // t and r at θ 60°, the arc is 2.65·2.094 ≈ 5.550 and the deduction ≈ 8 − 5.550 =
            // 2.450.
            if (theta >= DinMinimumOpeningDeg - AngleEpsilon)
            {
                double datum = 2.0 * (insideRadiusMm + thicknessMm);
                return BendDeduction.Ok(datum - arcLength, arcLength, neutralK, k, LegDatum.DinAcute, UnfoldMethod.Din6935);
            }

            // Only openings between 0° and 15° reach this point, since TryValidateOpening already
            // refused non-positive ones.
            return BendDeduction.Unknown(
                UnfoldMethod.Din6935,
                "Góc mở "
                    + theta.ToString("0.##")
                    + "° nhỏ hơn "
                    + DinMinimumOpeningDeg.ToString("0.#")
                    + "° — ngoài miền DIN 6935.");
        }

        // K-factor: BA = π(180° - θ)/180 · (ri + K·t), BD = 2(ri + t)·tan((180° - θ)/2) - BA.
        public static BendDeduction FromKFactor(
            double thicknessMm,
            double insideRadiusMm,
            double openingAngleDeg,
            double kFactor)
        {
            // Checks run in order: angle, thickness, radius, then K strictly between 0 and 1. A
            // NaN K fails the first K test.
            string reason;
            if (!TryValidateOpening(openingAngleDeg, out reason))
            {
                return BendDeduction.Unknown(UnfoldMethod.KFactor, reason);
            }

            if (!(thicknessMm > 0.0))
            {
                return BendDeduction.Unknown(
                    UnfoldMethod.KFactor,
                    "Bề dày phải lớn hơn 0.");
            }

            if (!(insideRadiusMm >= 0.0))
            {
                return BendDeduction.Unknown(
                    UnfoldMethod.KFactor,
                    "Bán kính trong không hợp lệ.");
            }

            if (!(kFactor > 0.0) || kFactor >= 1.0)
            {
                return BendDeduction.Unknown(
                    UnfoldMethod.KFactor,
                    "K-factor phải nằm trong khoảng (0, 1), nhận được "
                        + kFactor.ToString("0.###")
                        + ".");
            }

            double theta = openingAngleDeg;
            double alpha = 180.0 - theta;
            double alphaRad = Math.PI * (alpha / 180.0);

            // No acute or near-flat branch exists on this route: the tangent datum applies at
            // every valid opening. At θ 180 both datum and arc are 0, so the deduction is 0.
            double datum = 2.0 * (insideRadiusMm + thicknessMm) * TanDeg(alpha / 2.0);
            double arcLength = alphaRad * (insideRadiusMm + kFactor * thicknessMm);

            return BendDeduction.Ok(
                datum - arcLength,
                arcLength,
                kFactor,
                double.NaN,
                LegDatum.ApexIntersection,
                UnfoldMethod.KFactor);
        }

        public static BendDeduction FromDeduction(
            double thicknessMm,
            double insideRadiusMm,
            double openingAngleDeg,
            double deductionMm,
            UnfoldMethod method)
        {
            // Inverse route: the arc length is rebuilt as datum minus the given deduction, and K
            // is back-solved from that arc.
            string reason;
            if (!TryValidateOpening(openingAngleDeg, out reason))
            {
                return BendDeduction.Unknown(method, reason);
            }

            if (!(thicknessMm > 0.0))
            {
                return BendDeduction.Unknown(
                    method,
                    "Bề dày phải lớn hơn 0.");
            }

            if (double.IsNaN(deductionMm) || double.IsInfinity(deductionMm))
            {
                return BendDeduction.Unknown(
                    method,
                    "Giá trị bù trừ không hợp lệ.");
            }

            double alpha = 180.0 - openingAngleDeg;
            // Example: t 2, r 2, θ 90° and deduction 3.837 give datum 8 and arc 4.163.
            // NeutralFactorFrom then returns (4.163/1.5708 − 2)/2 ≈ 0.325, matching the DIN route.
            double arcLength = 2.0 * (insideRadiusMm + thicknessMm) * TanDeg(alpha / 2.0) - deductionMm;

            return BendDeduction.Ok(
                deductionMm,
                arcLength,
                NeutralFactorFrom(arcLength, alpha, thicknessMm, insideRadiusMm),
                double.NaN,
                LegDatum.ApexIntersection,
                method);
        }

        public static BendDeduction FromAllowance(
            double thicknessMm,
            double insideRadiusMm,
            double openingAngleDeg,
            double allowanceMm,
            UnfoldMethod method)
        {
            // Mirror of FromDeduction: the arc length is given, and the deduction is the datum
            // minus it.
            string reason;
            if (!TryValidateOpening(openingAngleDeg, out reason))
            {
                return BendDeduction.Unknown(method, reason);
            }

            if (!(thicknessMm > 0.0))
            {
                return BendDeduction.Unknown(
                    method,
                    "Bề dày phải lớn hơn 0.");
            }

            if (double.IsNaN(allowanceMm) || double.IsInfinity(allowanceMm))
            {
                return BendDeduction.Unknown(
                    method,
                    "Chiều dài cung không hợp lệ.");
            }

            double alpha = 180.0 - openingAngleDeg;
            double datum = 2.0 * (insideRadiusMm + thicknessMm) * TanDeg(alpha / 2.0);

            return BendDeduction.Ok(
                datum - allowanceMm,
                allowanceMm,
                NeutralFactorFrom(allowanceMm, alpha, thicknessMm, insideRadiusMm),
                double.NaN,
                LegDatum.ApexIntersection,
                method);
        }

        public static UnfoldLengthResult UnfoldLength(
            IReadOnlyList<double> legLengthsMm,
            IReadOnlyList<BendDeduction> bends)
        {
            // Checks run in order: null lists, then the count rule, then each leg, then each bend.
            // The first failure ends the call, and its reason carries a 1-based index.
            if (legLengthsMm == null)
            {
                return UnfoldLengthResult.Unknown("Thiếu danh sách cạnh.");
            }

            if (bends == null)
            {
                return UnfoldLengthResult.Unknown("Thiếu danh sách vùng gập.");
            }

            // N bends need N + 1 legs; with no bends, one leg gives a length equal to that leg.
            if (legLengthsMm.Count != bends.Count + 1)
            {
                return UnfoldLengthResult.Unknown(
                    "Có "
                        + bends.Count.ToString()
                        + " vùng gập thì phải có "
                        + (bends.Count + 1).ToString()
                        + " cạnh, nhận được "
                        + legLengthsMm.Count.ToString()
                        + ".");
            }

            double legSum = 0.0;
            for (int i = 0; i < legLengthsMm.Count; i++)
            {
                double leg = legLengthsMm[i];
                // Legs must be finite and not negative; zero is accepted.
                if (double.IsNaN(leg) || double.IsInfinity(leg) || leg < 0.0)
                {
                    return UnfoldLengthResult.Unknown("Cạnh thứ " + (i + 1).ToString() + " không hợp lệ.");
                }

                legSum += leg;
            }

            double deductionSum = 0.0;
            for (int i = 0; i < bends.Count; i++)
            {
                if (!bends[i].Known)
                {
                    return UnfoldLengthResult.Unknown("Vùng gập thứ " + (i + 1).ToString() + ": " + bends[i].Reason);
                }

                deductionSum += bends[i].DeductionMm;
            }

            // Example: legs 50, 30 and 50 with two bends of deduction 3.837 give 130 − 7.674 =
            // 122.326.
            return UnfoldLengthResult.Ok(legSum, deductionSum);
        }

        private static bool TryValidateOpening(double openingAngleDeg, out string reason)
        {
            // NaN and infinity are refused before the range test, so they get their own message.
            if (double.IsNaN(openingAngleDeg) || double.IsInfinity(openingAngleDeg))
            {
                reason = "Góc mở không hợp lệ.";
                return false;
            }

            // Accepts openings in (0°, 180°], allowing a tiny overshoot above 180 for rounding.
            if (openingAngleDeg <= 0.0 || openingAngleDeg > 180.0 + AngleEpsilon)
            {
                reason = "Góc mở phải nằm trong khoảng (0°, 180°], nhận được "
                    + openingAngleDeg.ToString("0.##")
                    + "°.";
                return false;
            }

            reason = "";
            return true;
        }

        /// <summary>
        /// Solves BA = α(rad)·(ri + K·t) for K, giving K = (BA/α − ri)/t. Its callers have already
        /// required thickness above zero.
        /// </summary>
        private static double NeutralFactorFrom(
            double allowanceMm,
            double alphaDeg,
            double thicknessMm,
            double insideRadiusMm)
        {
            // A bend angle under 1e-6° would mean dividing by almost zero, so K is reported as
            // NaN.
            if (Math.Abs(alphaDeg) < 1e-6)
            {
                return double.NaN;
            }

            return (allowanceMm / (Math.PI * (alphaDeg / 180.0)) - insideRadiusMm) / thicknessMm;
        }

        /// <summary>
        /// Degree wrapper around Math.Tan, which takes radians.
        /// </summary>
        internal static double TanDeg(double degrees)
        {
            return Math.Tan(degrees * Math.PI / 180.0);
        }
    }

    /// <summary>
    /// Ok needs a Table and no Errors; Warnings never affect Ok.
    /// </summary>
    public sealed class BendTableCsvResult
    {
        public UnfoldTableRow Table { get; set; }
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public int DataRowCount { get; set; }
        public int HoleCount { get; set; }
        public bool Ok { get { return Table != null && Errors.Count == 0; } }
    }
}
