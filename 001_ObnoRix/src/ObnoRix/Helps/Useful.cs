using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RalveLio.ClassUseful;

namespace ObnoRix.Helps
{
    /// <summary>Small shared helpers of the ObnoRix components; the common ones forward to RalveLio's UsefulFunctions.</summary>
    internal static class Useful
    {
        public static Layer GetOrCreateLayer(RhinoDoc doc, string layerName, System.Drawing.Color color)
            => UsefulFunctions.GetOrCreateLayer(doc, layerName, color);

        /// <summary>
        /// Thickens every face of every Brep by half the thickness to each side, so the solid is
        /// <paramref name="thickness"/> thick and centred on the input. Faces the offset fails on
        /// are left out.
        /// </summary>
        public static List<Brep> OffsetBrepBothside(List<Brep> breps, double thickness)
        {
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            var result = new List<Brep>();
            foreach (var brep in breps)
            {
                if (brep == null) continue;
                foreach (BrepFace face in brep.Faces)
                {
                    Brep solid = Brep.CreateFromOffsetFace(face, thickness / 2.0, tol, true, true);
                    if (solid != null) result.Add(solid);
                }
            }
            return result;
        }

        /// <summary>The dimension a goo holds, or null when it holds none.</summary>
        public static Dimension ConvertGooToDim(IGH_GeometricGoo goo)
            => goo != null && goo.CastTo(out Dimension dimension) ? dimension : null;
    }
}
