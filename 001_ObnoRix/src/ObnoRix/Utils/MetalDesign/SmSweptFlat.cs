namespace ObnoRix.Utils.MetalDesign;

using System.Collections.Generic;
using Rhino.Geometry;

/// <summary>Kết quả trải phẳng tấm CONG ĐƠN: bản trải, kích thước, biến dạng lớn nhất, đường biên và đường gập.</summary>
public sealed class SmSweptFlat
{
    /// <summary>
    /// Flat result of unrolling a singly curved sheet, holding its size, its greatest strain, its
    /// outline and its bend lines.
    /// </summary>
    public Brep Flat;
    public double DevelopedWidth, Length, MaxStrain;
    public List<Curve> Outline = new(), BendLines = new();
    public List<string> BendInfo = new();
}
