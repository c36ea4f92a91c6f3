/*
 * Finds which bend of the latest folded regen result contains a 3D point, or null when there is
 * none. It tests each folded bend in turn as an oriented box (unfolded) or a cylindrical shell
 * (folded), and returns the first match.
 */
using JaldaTec.Kernel.Geometry;
using JaldaTec.SheetMetal.Model;

namespace JaldaTec.SheetMetal.Engine;

/// <summary>Map a mesh point to its bend (BendId) in the latest regen result.</summary>
public static class BendLocator
{
    public static string? At(RegenResult result, Vec3 point, double thickness, double tol)
    {
        if (result.Folded == null) return null;
        foreach (var bp in result.Folded.Bends)
        {
            var bend = result.State.Bends.Find(b => b.Id == bp.BendId);
            if (bend == null) continue;
            // The bend allowance is the strip width along local Y. A NaN allowance counts as zero,
            // so only points within tol of the strip edge can match.
            double u = double.IsNaN(bend.AllowanceMm) ? 0 : bend.AllowanceMm;
            if (bp.Unfolded)
            {
                var local = bp.StripFrame.ToLocal(point);
                // Depth is taken along the negated flat normal, so the sheet spans 0 to thickness.
                double normal = -Vec3.Dot(point - bp.StripFrame.Origin, bp.FlatNormal);
                if (local.X >= -tol && local.X <= bp.Length + tol
                    && local.Y >= -tol && local.Y <= u + tol
                    && normal >= -tol && normal <= thickness + tol)
                    return bend.Id;
            }
            else
            {
                // Points are tested in order: within the axis length, then between the inner and
                // outer radius, then inside the allowance strip.
                var d = point - bp.Center;
                double along = Vec3.Dot(d, bp.AxisDirection);
                if (along < -tol || along > bp.Length + tol) continue;
                double radial = (d - bp.AxisDirection * along).Length;
                if (radial < bp.InnerRadius - tol || radial > bp.OuterRadius + tol) continue;
                var strip = bp.StripOf(point, u);
                if (strip.Y >= -tol && strip.Y <= u + tol)
                    return bend.Id;
            }
        }
        return null;
    }
}
