/*
 * Stores per-sheet metal parameters (thickness, inside radius, K-factor, material, density,
 * profile id, source) as one nested dictionary under a fixed key in a Brep's UserDictionary.
 * WriteTo replaces that entry wholesale, and Read rebuilds an instance from it, giving up on a
 * missing entry or non-positive thickness. Carry copies the tag onto a derived Brep only when the
 * target lacks a readable one.
 */
using System.Globalization;
using Rhino.Collections;
using Rhino.Geometry;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Mỗi sheet mang thẻ riêng: một mục có version trong UserDictionary của Brep.
    /// </summary>
    public sealed class SmSheetInfo
    {
        public const string Key = "ObnoRix.SheetMetal";

        public double Thickness;
        public double Radius;

        /// <summary>Position factor — where the neutral line sits.</summary>
        public double KFactor = 0.5;

        public string MaterialId = "";
        public double DensityKgM3;

        /// <summary>Hồ sơ xưởng đã tra.</summary>
        public string ProfileId = "";

        public string Source = "";

        public SmSheetInfo Duplicate()
        {
            // Shallow copy. All fields are numbers or strings, so the copy does not share mutable
            // state with the original.
            return (SmSheetInfo)MemberwiseClone();
        }

        public static SmSheetInfo Read(Brep brep)
        {
            ArchivableDictionary d;
            if (brep == null || !brep.UserDictionary.TryGetDictionary(Key, out d)) return null;

            var s = new SmSheetInfo();
            double v;
            if (d.TryGetDouble("t", out v)) s.Thickness = v;
            if (d.TryGetDouble("r", out v)) s.Radius = v;
            // Keys missing from the stored dictionary leave the field defaults in place, so an
            // absent "k" reads back as 0.5.
            if (d.TryGetDouble("k", out v)) s.KFactor = v;

            string t;
            if (d.TryGetString("material", out t)) s.MaterialId = t ?? "";
            if (d.TryGetDouble("density", out v)) s.DensityKgM3 = v;
            if (d.TryGetString("profile", out t)) s.ProfileId = t ?? "";
            if (d.TryGetString("source", out t)) s.Source = t ?? "";

            // `!(x > 0)` also rejects NaN, so a zero, negative or NaN thickness makes the tag
            // count as absent.
            if (!(s.Thickness > 0)) return null;
            return s;
        }

        public void WriteTo(Brep brep)
        {
            if (brep == null) return;

            var d = new ArchivableDictionary();
            d.Set("schema", 1);
            d.Set("t", Thickness);
            d.Set("r", Radius);
            d.Set("k", KFactor);
            d.Set("material", MaterialId);
            d.Set("density", DensityKgM3);
            d.Set("profile", ProfileId);
            d.Set("source", Source);
            // Overwrites any earlier tag entirely rather than merging fields.
            brep.UserDictionary.Set(Key, d);
        }

        /// <summary>
        /// Mang thẻ qua phép biến đổi.
        ///
        /// CHỈ KHI CHƯA CÓ THẺ: thẻ sẵn có trên `to` không bị renvabex đè.
        /// </summary>
        public static void Carry(Brep from, Brep to)
        {
            if (from == null || to == null || ReferenceEquals(from, to)) return;
            SmSheetInfo carried = Read(from);
            // The target keeps its own tag when it has a readable one. A target tag with a
            // non-positive thickness reads as absent and is overwritten.
            if (carried == null || Read(to) != null) return;
            carried.WriteTo(to);
        }

        public override string ToString()
        {
            // Example: t 2, R 1, K 0.5, material "S235" gives "t 2 · R 1 · K 0.5 · S235". Empty
            // material or source adds nothing.
            return string.Format(CultureInfo.CurrentCulture,
                "t {0:0.###} · R {1:0.###} · K {2:0.###}{3}{4}",
                Thickness, Radius, KFactor,
                MaterialId.Length > 0 ? " · " + MaterialId : "",
                Source.Length > 0 ? " · " + Source : "");
        }
    }
}
