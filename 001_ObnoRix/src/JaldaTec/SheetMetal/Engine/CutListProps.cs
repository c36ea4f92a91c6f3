/*
 * Builds the cut-list properties of a sheet-metal part and writes them out as text. Compute fills
 * the sizes, cutting lengths, cut-out count and bend data from the flat pattern, the bend state
 * and the part settings. It then adds mass only when the profile gives the material a positive
 * density. ToSolidWorksNames and ToLegacyKeys turn the same values into invariant-culture strings
 * under two key schemes, and a missing mass (NaN) becomes an empty value or no key at all.
 */
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using ToolCore.SheetMetal; using JaldaTec.Kernel.Profiles;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine
{
    /// <summary>
    /// Cut-list properties của một part, tính từ flat pattern, trạng thái bend và profile vật liệu.
    /// </summary>
    public sealed class CutListProps
    {
        public double BoundingBoxLength { get; set; }
        public double BoundingBoxWidth { get; set; }
        public double SheetMetalThickness { get; set; }
        /// <summary>= BoundingBoxLength × BoundingBoxWidth.</summary>
        public double BoundingBoxArea => BoundingBoxLength * BoundingBoxWidth;
        public double BoundingBoxAreaBlank { get; set; }
        public double CuttingLengthOuter { get; set; }
        public double CuttingLengthInner { get; set; }
        public int CutOuts { get; set; }
        public int Bends { get; set; }
        public string BendAllowance { get; set; } = "" ;
        public double BendRadius { get; set; }
        public string Material { get; set; } = "" ;
        // Khối lượng (kg); NaN khi không tra được khối lượng riêng của vật liệu.
        public double MassKg { get; set; } = double.NaN;

        /// <summary>
        /// Bounding Box Area is worked out from length × width, not stored, and a NaN mass shows as
        /// "".
        /// </summary>
        public Dictionary<string, string> ToSolidWorksNames()
            => new Dictionary<string, string>
            {
                ["Bounding Box Length"] = FormatNumber(BoundingBoxLength),
                ["Bounding Box Width"] = FormatNumber(BoundingBoxWidth),
                ["Sheet Metal Thickness"] = FormatNumber(SheetMetalThickness),
                ["Bounding Box Area"] = FormatNumber(BoundingBoxArea),
                ["Bounding Box Area-Blank"] = FormatNumber(BoundingBoxAreaBlank),
                ["Cutting Length-Outer"] = FormatNumber(CuttingLengthOuter),
                ["Cutting Length-Inner"] = FormatNumber(CuttingLengthInner),
                ["Cut Outs"] = CutOuts.ToString(CultureInfo.InvariantCulture),
                ["Bends"] = Bends.ToString(CultureInfo.InvariantCulture),
                ["Bend Allowance"] = BendAllowance,
                ["Bend Radius"] = FormatNumber(BendRadius),
                ["Material"] = Material,
                ["Mass"] = FormatNumber(MassKg),
            };

        /// <summary>
        /// Các key thuộc tính cũ: độ dày, kích thước phẳng, vật liệu; thêm khối lượng khi có.
        /// </summary>
        public Dictionary<string, string> ToLegacyKeys()
        {
            // Writes at most three decimals with a '.' separator, so 12.34567 becomes "12.346";
            // NaN becomes "".
            string F(double v) => double.IsNaN(v) ? "" : v.ToString("0.###", CultureInfo.InvariantCulture);
            var d = new Dictionary<string, string>
            {
                ["JaldaTec.Thickness"] = F(SheetMetalThickness),
                ["JaldaTec.Flat.L"] = F(BoundingBoxLength),
                ["JaldaTec.Flat.W"] = F(BoundingBoxWidth),
                ["JaldaTec.Material"] = Material,
            };
            // When mass is unknown the key is left out entirely instead of being given an empty
            // value.
            if (!double.IsNaN(MassKg))
            {
                // Six decimals keep small masses visible: 0.0004 kg would round to "0" at three
                // decimals.
                d["JaldaTec.MassKg"] = MassKg.ToString("0.######", CultureInfo.InvariantCulture);
            }

            return d;
        }

        /// <summary>
        /// Material shows MaterialName, or falls back to Allowance.MaterialId when the name is null
        /// or empty. BendAllowance joins the distinct non-empty rule ids with ", ", and bends with
        /// no Result add nothing.
        /// </summary>
        public static CutListProps Compute(SmPart part, PbgState state, FlatPattern flat, ManufacturingProfileDocument profile)
        {
            var props = new CutListProps
            {
                BoundingBoxLength = flat.BoundingBox.Length,
                BoundingBoxWidth = flat.BoundingBox.Width,
                SheetMetalThickness = part.Settings.Thickness,
                BoundingBoxAreaBlank = flat.BlankArea,
                CuttingLengthOuter = flat.CuttingLengthOuter,
                CuttingLengthInner = flat.CuttingLengthInner,
                CutOuts = flat.Holes.Count,
                Bends = state.Bends.Count,
                BendRadius = part.Settings.DefaultInnerRadius,
                Material = string.IsNullOrEmpty(part.Settings.MaterialName)
                    ? part.Settings.Allowance.MaterialId
                    : part.Settings.MaterialName,
                BendAllowance = string.Join(", ", state.Bends.Select(b => b.Result?.RuleId ?? "").Where(s => s.Length > 0).Distinct()),
            };

            // The density lookup prefers the allowance material id and only falls back to
            // resolving the display name against the profile.
            string matId = part.Settings.Allowance.MaterialId;
            if (string.IsNullOrEmpty(matId))
            {
                matId = ProfileMaterials.Resolve(profile, part.Settings.MaterialName);
            }

            // A null profile or an unmatched id leaves mat null, so MassKg stays NaN.
            var mat = profile?.Materials.FirstOrDefault(x => x.Id == matId);
            if (mat != null && mat.DensityKgM3 > 0)
            {
                // The factor 1e-9 takes mm³ to m³: a 200000 mm² blank, 2 mm thick, at 7850 kg/m³
                // gives 0.0004 m³ × 7850 = 3.14 kg.
                props.MassKg = flat.BlankArea * part.Settings.Thickness * 1e-9 * mat.DensityKgM3;
            }
            return props;
        }

        internal static string FormatNumber(double v, string fmt = "0.###") => double.IsNaN(v) ? "" : v.ToString(fmt, CultureInfo.InvariantCulture);
    }
}
