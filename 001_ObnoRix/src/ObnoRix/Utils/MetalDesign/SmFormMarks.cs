/*
 * Plain holder of two curve lists and one point list, with no logic.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace ObnoRix.Utils.MetalDesign;

public sealed class SmFormMarks
{
	public List<Curve> Cuts = new List<Curve>();
	public List<Curve> Marks = new List<Curve>();
	public List<Point3d> Centers = new List<Point3d>();
}
