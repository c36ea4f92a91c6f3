/*
 * Turns a successful unfold into a flat pattern: the single flat face's loops become contours,
 * forming curves become Form contours, and each bend becomes a numbered bend mark. The request
 * supplies the units, the tolerance and the bend rule behind both the per-bend rule text and the
 * pattern summary. It can also carry a folded part, whose volume feeds the mass.
 */
using System;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;
using ToolCore.SheetMetal;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Dựng SmFlatPattern từ kết quả unfold.
    /// </summary>
    public static class SmPatternBuilder
    {
        public static SmFlatPattern? FromUnfold(SheetUnfoldOutcome outcome, SheetUnfoldRequest request)
        {
            // Returns null for a failed unfold, a missing flat brep, or any face count other than
            // one.
            if (!outcome.Ok || outcome.Flat == null || outcome.Flat.Faces.Count != 1)
                return null;

            var ci = CultureInfo.InvariantCulture;
            double toMm = request.UnitToMm;
            double tol = Math.Max(request.ModelTolerance, 1e-9);

            var pattern = new SmFlatPattern
            {
                Plane = outcome.FlatPlane.IsValid ? outcome.FlatPlane : request.Target,
                UnitToMm = toMm,
                UnitName = request.UnitName,
                ThicknessMm = outcome.ThicknessMm,
                FlatAreaMm2 = outcome.FlatAreaMm2,
                DocToleranceMm = Math.Max(request.ModelTolerance * toMm, 1e-6),
                Source = SmConstants.UnfoldPatternSource,
            };

            // Outer loops sort first, so the outer contour comes before the inner ones. Loops
            // without a 3D curve, and loop types other than Outer and Inner, add nothing.
            foreach (BrepLoop loop in outcome.Flat.Faces[0].Loops.OrderBy(l => l.LoopType == BrepLoopType.Outer ? 0 : 1))
            {
                Curve? c = loop.To3dCurve();
                if (c == null) continue;
                if (loop.LoopType == BrepLoopType.Outer)
                    pattern.Contours.Add(new SmContour { Role = SmContourRole.Outer, Curve = c });
                else if (loop.LoopType == BrepLoopType.Inner)
                    pattern.Contours.Add(SmFlatPattern.ClassifyInner(c, tol, toMm));
            }

            // Kept as Form contours, so they count under Forms rather than as cut outs or inner
            // cutting length.
            foreach (Curve form in outcome.Forms)
                pattern.Contours.Add(new SmContour { Role = SmContourRole.Form, Curve = form.DuplicateCurve() });

            for (int i = 0; i < outcome.Bends.Count; i++)
            {
                SheetBend b = outcome.Bends[i];
                // Ids use two digits counted from 1: B01, B10, then B100. Up maps to 1 and
                // anything else to -1, which shows as DOWN.
                pattern.Bends.Add(new SmBendMark
                {
                    Id = "B" + (i + 1).ToString("00", ci),
                    Line = b.Line?.DuplicateCurve(),
                    AngleDeg = b.AngleDeg,
                    InsideRadiusMm = b.InsideRadiusMm,
                    Sharp = b.Sharp,
                    KFactor = b.KFactor,
                    KegakiMm = b.KegakiMm,
                    AllowanceMm = b.AllowanceMm,
                    DeductionMm = b.DeductionMm,
                    Direction = b.Up ? 1 : -1,
                    Rule = RuleText(request, b),
                    Provenance = b.Provenance,
                    Region = b.Region?.DuplicateCurve(),
                    MissingReliefAtStart = b.MissingReliefAtStart,
                    MissingReliefAtEnd = b.MissingReliefAtEnd,
                });
            }

            // BendValue is scaled from document units for the text, so 0.1 with toMm 25.4 reads
            // 2.54 mm. Profile and any other rule use the profile description, or "hồ sơ xưởng"
            // when no profile is set.
            pattern.RuleSummary = request.Rule switch
            {
                SheetBendRule.Din6935 =>
                    "DIN 6935",
                SheetBendRule.KFactor =>
                    "K-factor " + request.KFactor.ToString("0.###", ci) + " (nhập tay)",
                SheetBendRule.Kegaki =>
                    "bảng kegaki (dựng sẵn)",
                SheetBendRule.Allowance =>
                    "Bend Allowance " + (request.BendValue * toMm).ToString("0.###", ci)
                    + " mm (nhập tay, mọi chỗ gập)",
                SheetBendRule.Deduction =>
                    "Bend Deduction " + (request.BendValue * toMm).ToString("0.###", ci)
                    + " mm (nhập tay, mọi chỗ gập)",
                _ => request.Profile?.Describe() ?? "hồ sơ xưởng",
            };

            // In every other case the profile identity fields keep their empty defaults.
            if (request.Rule == SheetBendRule.Profile && request.Profile != null)
            {
                pattern.ProfileId = request.Profile.Id;
                pattern.ProfileRevision = request.Profile.Revision;
                pattern.ProfileIsSample = request.Profile.IsSample;
            }

            // Thể tích vật gập, đổi từ đơn vị tài liệu sang mm³.
            if (request.Part != null)
            {
                // The volume is in cubic document units and is multiplied by toMm three times: 1
                // in³ at 25.4 gives 16387.064 mm³. A missing part or a non-positive volume leaves
                // it NaN, so VolumeMm3 falls back to flat area × thickness.
                double vol = VolumeMassProperties.Compute(request.Part, true, false, false, false)?.Volume ?? double.NaN;
                if (double.IsFinite(vol) && vol > 0)
                    pattern.FoldedVolumeMm3 = Math.Abs(vol) * toMm * toMm * toMm;
            }

            return pattern;
        }

        /// <summary>
        /// In the profile case the text names the rule id carried by the bend itself.
        /// </summary>
        private static string RuleText(SheetUnfoldRequest request, SheetBend b)
            => request.Rule switch
            {
                SheetBendRule.Din6935 => "DIN 6935",
                SheetBendRule.KFactor => "K nhập tay",
                SheetBendRule.Kegaki => "kegaki",
                SheetBendRule.Allowance => "BA nhập tay",
                SheetBendRule.Deduction => "BD nhập tay",
                _ => "hồ sơ: " + b.RuleId,
            };
    }
}
