/*
 * Holds the data for nesting profile parts into stock bars: a shape with its section, symmetry
 * angles and end offsets, part instances of a shape, bars that list placed parts with their
 * offsets, and a result that gathers the bars, their figures and any error.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace ObnoRix.Utils.Profile;

/// <summary>型鋼 1 本の端面オフセット。</summary>
public sealed class NestEnd {
    public bool Planar = true;
    public double Offset;           // Planar 時のオフセット長さ
    public Vector2d Slope = Vector2d.Zero;
    public NestEnd() {}
    public NestEnd(bool planar, double offset, Vector2d slope) {
        Planar = planar;
        Offset = offset;
        Slope = slope;
    }
    /// <summary>
    /// A slope of 1e-9 or less counts as square, and a non-planar end is never oblique.
    /// </summary>
    public bool Oblique => Planar && Slope.Length > 1e-9;
}

/// <summary>型形状定義。
/// NetLength = End.Offset - Start.Offset。</summary>
public sealed class NestShape {
    public List<Point2d> Section = new();   // 閉多角形断面
    public double Length;
    public NestEnd Start = new();
    public NestEnd End = new();
    /// <summary>
    /// The default single entry 0 leaves index 0 as the only valid Orientation.
    /// </summary>
    public List<int> Symmetries = new() { 0 };   // 断面の対称角度

    /// <summary>
    /// Start.Offset 10 and End.Offset 250 give 240.
    /// </summary>
    public double NetLength => End.Offset - Start.Offset;
}

/// <summary>下料部材インスタンス。</summary>
public sealed class NestPart {
    public NestShape Shape = null!;
    public double Length;
    public int Orientation;  // 0..shape.symmetries.Count-1
    public string Id = "";
    public int Source = -1;  // 呼出し側の参照キー
}

/// <summary>1 本の定尺素材とその中身。</summary>
public sealed class NestBar {
    public int Index;
    /// <summary>
    /// Each placed part is paired with its offset along this bar.
    /// </summary>
    public List<(NestPart Part, double Offset)> Parts = new();
    public double Used;
    public double Offcut;
    public int CommonCuts;
}

/// <summary>最適化結果。</summary>
public sealed class NestResult {
    public List<NestBar> Bars = new();
    public double Utilization;
    public int LowerBound;
    public bool Optimal;
    public long Nodes;
    public double Saved;
    public int CommonCuts;
    public string Method = "";
    public string Report = "";
    public string Error = "";
    /// <summary>
    /// Any non-empty Error marks the result as failed.
    /// </summary>
    public bool Ok => Error.Length == 0;
}
