/*
 * Plain result holder: a flat Brep and its outline, bend lines with a parallel list of angles, a
 * mid-surface, a convergence value and a facet count.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace ObnoRix.Utils.MetalDesign
{
  public sealed class SmLoftFlat
  {
    public Brep Flat;
    public Curve Outline;
    public List<Curve> BendLines = new List<Curve>();
    public List<double> BendAngles = new List<double>();
    public Brep MidSurface;
    public double Convergence;
    public int Facets;
  }
}
