/*
 * Gathers a part's flat-pattern figures into one cut-list record and renders them as labelled text
 * lines. From reads the pattern, grain and material once to fill the fields, and Lines only
 * formats what those fields hold. Values that cannot be measured stay NaN and print as a dash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Cut list and dimensions generated from the FlatPattern (mm, degrees, mass from
    /// <see cref="SmMaterial.DensityKgM3"/> in kg/m³). Cut Outs are counted separately from
    /// Bends and <see cref="Forms"/>.
    /// </summary>
    public sealed class SmCutList
    {
        /// <summary>
        /// Stays Unset unless TryBoundingBox succeeds. The rectangle is mapped back through
        /// FromMmXY, so it lies on the pattern plane in document units while the fields below are
        /// in mm.
        /// </summary>
        public Rectangle3d BoundingBox = Rectangle3d.Unset;
        public double BoundingBoxLengthMm = double.NaN;
        public double BoundingBoxWidthMm = double.NaN;

        /// <summary>Góc của cạnh dài so với trục X, độ.</summary>
        public double BoundingBoxAngleDeg = double.NaN;
        /// <summary>
        /// Area of the bounding rectangle, not of the blank; NaN when no box was measured.
        /// </summary>
        public double BoundingBoxAreaMm2 = double.NaN;

        /// <summary>Cutting Length-Outer, split from <see cref="CuttingLengthInnerMm"/>.</summary>
        public double CuttingLengthOuterMm;

        /// <summary>All inner contours except <see cref="SmContourRole.Form"/>.</summary>
        public double CuttingLengthInnerMm;
        public int CutOuts;
        public double AreaBlankMm2 = double.NaN;
        public int Bends;
        public int Forms;
        public List<double> BendRadiiMm = new List<double>();
        public double ThicknessMm;
        public double MassKg = double.NaN;

        /// <summary>Mass based on flat area × thickness. Keep separate from <see cref="MassKg"/>.</summary>
        public double FlattenedMassKg = double.NaN;

        /// <summary><c>true</c> if the bounding box was measured along the part's grain.</summary>
        public bool GrainAligned;

        public static SmCutList From(SmPart part)
        {
            SmFlatPattern p = part.Pattern;

            // Curve length in document units times UnitToMm; with a factor of 25.4, a 10-unit
            // curve gives 254 mm.
            double Mm(Curve curve) => curve.GetLength() * p.UnitToMm;

            var cut = new SmCutList
            {
                ThicknessMm = p.ThicknessMm,
                AreaBlankMm2 = p.FlatAreaMm2,
                Bends = p.Bends.Count,
                Forms = p.Forms.Count(),
            };
            cut.GrainAligned = part.Grain.IsValid && !part.Grain.IsZero;
            if (p.TryBoundingBox(part.Grain, out Rectangle3d rectangle, out double length, out double width, out double angle))
            {
                cut.BoundingBox = rectangle;
                cut.BoundingBoxLengthMm = length;
                cut.BoundingBoxWidthMm = width;
                cut.BoundingBoxAngleDeg = angle;
                cut.BoundingBoxAreaMm2 = length * width;
            }
            // Without an outer contour this stays 0, not NaN, so it prints as "0 mm".
            if (p.Outer != null)
                cut.CuttingLengthOuterMm = Mm(p.Outer.Curve);
            // Inners excludes the Outer and Form roles, so each hole, slot and cutout adds its
            // length and one cut out.
            foreach (SmContour inner in p.Inners)
            {
                cut.CuttingLengthInnerMm += Mm(inner.Curve);
                cut.CutOuts++;
            }

            // Sharp bends are skipped, and rounding to 4 decimals before Distinct makes 2.00000001
            // and 2.0 count once.
            cut.BendRadiiMm = p.Bends.Where(b => !b.Sharp)
                                 .Select(b => Math.Round(b.InsideRadiusMm, 4))
                                 .Distinct().OrderBy(r => r).ToList();

            // A missing material gives NaN, and NaN > 0 is false, so both masses stay NaN; a zero
            // density has the same effect.
            double? density = part.Material == null ? (double?)null : part.Material.DensityKgM3;
            double density2 = density ?? double.NaN;
            if (density2 > 0)
            {
                cut.MassKg = part.WeightKg;
                if (double.IsFinite(p.FlatAreaMm2) && p.ThicknessMm > 0)
                {
                    // mm² × mm gives mm³, and 1e-9 turns that into m³; 100000 mm² × 2 mm × 7850
                    // kg/m³ gives 2e-4 m³ and 1.57 kg.
                    cut.FlattenedMassKg = p.FlatAreaMm2 * p.ThicknessMm * 1e-9 * density2;
                }
            }
            return cut;
        }

        public List<string> Lines(CultureInfo ci)
        {
            string F(double v, string unit) =>
                double.IsFinite(v) ? v.ToString("0.###", ci) + " " + unit : "—";
            string R(double r) => r.ToString("0.###", ci);

            // Bend Radius reads "góc sắc" when bends exist but every one is sharp, and a dash when
            // there are no bends.
            return new List<string>
            {
                "Bounding Box Length: " + F(BoundingBoxLengthMm, "mm") + (GrainAligned ? " (theo vân)" : ""),
                "Bounding Box Width: "  + F(BoundingBoxWidthMm,  "mm"),
                "Bounding Box Area: "   + F(BoundingBoxAreaMm2,  "mm²"),
                "Bounding Box Area-Blank: " + F(AreaBlankMm2, "mm²"),
                "Sheet Metal Thickness: " + F(ThicknessMm, "mm"),
                "Cutting Length-Outer: " + F(CuttingLengthOuterMm, "mm"),
                "Cutting Length-Inner: " + F(CuttingLengthInnerMm, "mm"),
                "Cut Outs: " + CutOuts.ToString(ci),
                "Bends: " + Bends.ToString(ci),
                "Bend Radius: " + (BendRadiiMm.Count == 0
                                       ? (Bends > 0 ? "góc sắc" : "—")
                                       : string.Join(" / ", BendRadiiMm.Select(R)) + " mm"),
                "Forms: " + Forms.ToString(ci),
                "Mass: " + F(MassKg, "kg"),
                "Flattened-Mass: " + F(FlattenedMassKg, "kg"),
            };
        }
    }
}
