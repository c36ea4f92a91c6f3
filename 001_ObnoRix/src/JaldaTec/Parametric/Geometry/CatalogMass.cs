using JaldaTec.Fab;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.Parametric.Geometry;

/// <summary>
/// Fills the cut list's mass column from the density in kg/m³ of the catalog's <see cref="FabMaterial"/>.
/// </summary>
public static class CatalogMass
{
    /// <summary>kg/m³ from the catalog material; null when the name has no row or the row has no density.</summary>
    public static double? DensityKgM3(string material)
    {
        FabMaterial fm = MaterialCatalog.Find(material);
        // g/cm³ × 1000 gives kg/m³, e.g. 7.85 → 7850; a zero or negative density counts as
        // unknown.
        return fm != null && fm.DensityGcm3 > 0 ? fm.DensityGcm3 * 1000 : default(double?);
    }

    /// <summary>
    /// Fill the cut list's mass from the part's material. Unknown density keeps MassKg null: no default
    /// density assumption and no column lying about zero weight.
    /// </summary>
    public static void Apply(RegenResult res, SmPart part)
    {
        // Without a cut list or flat pattern the mass is left as it was.
        if (res.CutList != null && res.Flat != null)
        {
            double? rho = DensityKgM3(part.Settings.MaterialName);
            if (rho.HasValue)
            {
                //BlankArea,mm²×t,mm×ρ --> kg.
                res.CutList.MassKg = res.Flat.BlankArea * part.Settings.Thickness * 1E-9 * rho.Value;
            }
        }
    }
}
