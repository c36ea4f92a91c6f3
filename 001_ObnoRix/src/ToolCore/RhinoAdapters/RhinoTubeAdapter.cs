using System.Collections.Generic;
using Rhino.Geometry;
using ToolCore.Blank;
using ToolCore.Tube;

namespace ToolCore.RhinoAdapters
{
  // Normalises a Rhino centreline into a TubePath. Pure coordinate copy; the arithmetic
  // already lives in ToolCore.
  public static class RhinoTubeAdapter
  {
    public static TubePathResult ToTubePath(Rhino.Geometry.Curve curve, double diameterMm, double toleranceMm = 0.01)
    {
      if (curve == null) return new TubePathResult { Defect = TubeDefect.Empty, Message = "Không nhận được đường cong." };
      if (!curve.IsValid) return new TubePathResult { Defect = TubeDefect.Empty, Message = "Đường cong không hợp lệ." };

      // Splitting into segments lets each line or arc of a polycurve be classified on its own.
      Rhino.Geometry.Curve[] pieces = curve.DuplicateSegments();
      // A curve with no segments is treated as one piece.
      if (pieces == null || pieces.Length == 0) pieces = new Rhino.Geometry.Curve[] { curve };

      var b = new TubePathBuilder { ToleranceMm = toleranceMm };
      for (int i = 0; i < pieces.Length; i++)
      {
        var seg = pieces[i];
        if (seg == null) continue;
        // Lines are tested first because a straight curve can also pass TryGetArc.
        if (seg.IsLinear(toleranceMm))
        {
          b.AddLine(ToV3(seg.PointAtStart), ToV3(seg.PointAtEnd));
          continue;
        }
        Arc arc;
        if (seg.TryGetArc(out arc, toleranceMm))
        {
          // Arc.Angle is in radians; the builder expects degrees, so π/2 becomes 90.
          b.AddArc(ToV3(arc.StartPoint), ToV3(arc.EndPoint), ToV3(arc.Center), ToV3(arc.Plane.Normal), arc.Angle * 180.0 / System.Math.PI);
          continue;
        }
        return new TubePathResult { Defect = TubeDefect.NotTangent, Message = "Đoạn thứ " + (i + 1) + " không phải đoạn thẳng hay cung tròn. Đường tâm ống uốn phải là chuỗi thẳng–cung–thẳng; đường tự do không có bán kính uốn để đọc ra." };
      }
      // Tangency and the remaining checks are left to TubePathBuilder.Build.
      return b.Build(diameterMm);
    }

    // The diameter is read from user text on the centreline object. Several spellings are
    // accepted; the caller's fallback is used when none holds a positive number.
    public static readonly System.String[] DiameterKeys = { "OD", "D", "DuongKinh" };
    /// <summary>
    /// Keys are tried in DiameterKeys order, so the first key holding a positive number wins.
    /// </summary>
    public static double DiameterOf(System.Func<string, string> readUserText, double fallbackMm)
    {
      if (readUserText == null) return fallbackMm;
      for (int i = 0; i < DiameterKeys.Length; i++)
      {
        string raw = readUserText(DiameterKeys[i]);
        double value;
        // Invariant culture makes "12.5" read the same on machines that use a comma decimal
        // separator.
        if (!string.IsNullOrWhiteSpace(raw) && double.TryParse(raw.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) && value > 0)
          return value;
      }
      return fallbackMm;
    }

    public const double DefaultTextHeightMm = 4.0;

    // Lay the drawing model out into document pieces: geometry carrying its target layer role,
    // and text as sized strings. Kept pure (no RhinoDoc) so it is unit-testable, but
    // keyed by role so the insertion code can never drop a label or put geometry on Text.
    public static System.Collections.Generic.List<TubeDrawnPiece> Draw(TubeSheetResult sheet, double textHeightMm = DefaultTextHeightMm)
    {
      var pieces = new System.Collections.Generic.List<TubeDrawnPiece>();
      if (sheet == null) return pieces;
      for (int c = 0; c < sheet.Cells.Count; c++)
      {
        TubeSheetCell cell = sheet.Cells[c];
        for (int i = 0; i < cell.Border.Count; i++) Add(pieces, TubeLayerRole.Grid, cell.Border[i]);
        for (int i = 0; i < cell.Draft.Outline.Count; i++) Add(pieces, TubeLayerRole.Outline, cell.Draft.Outline[i]);
        for (int i = 0; i < cell.Draft.Centreline.Count; i++) Add(pieces, TubeLayerRole.Centreline, cell.Draft.Centreline[i]);
        AddDimensions(pieces, cell, textHeightMm);
        for (int i = 0; i < cell.LabelLines.Count; i++)
          pieces.Add(new TubeDrawnPiece { Role = TubeLayerRole.Text, Text = cell.LabelLines[i],
                                          TextOrigin = new Point3d(cell.LabelOrigin.X, cell.LabelOrigin.Y - i * textHeightMm * 1.5, 0),
                                          TextHeightMm = textHeightMm });
      }
      return pieces;
    }

    // Radius leaders and chord dimensions, each as a line plus its text.
    static void AddDimensions(System.Collections.Generic.List<TubeDrawnPiece> pieces, TubeSheetCell cell, double textHeightMm)
    {
      for (int i = 0; i < cell.Draft.Radii.Count; i++)
      {
        RadiusDimension dim = cell.Draft.Radii[i];
        Point3d tailPoint = new Point3d(dim.OnArc.X, dim.OnArc.Y, 0);
        Point3d headPoint = new Point3d(dim.LeaderEnd.X, dim.LeaderEnd.Y, 0);
        pieces.Add(new TubeDrawnPiece { Role = TubeLayerRole.Dimension, Curve = new LineCurve(tailPoint, headPoint) });
        pieces.Add(new TubeDrawnPiece { Role = TubeLayerRole.Dimension, Text = dim.Text, TextOrigin = new Point3d(headPoint.X, headPoint.Y, 0), TextHeightMm = textHeightMm });
      }
      for (int i = 0; i < cell.Draft.Chords.Count; i++)
      {
        ChordDimension dim = cell.Draft.Chords[i];
        Point3d a = new Point3d(dim.From.X, dim.From.Y, 0), b = new Point3d(dim.To.X, dim.To.Y, 0);
        pieces.Add(new TubeDrawnPiece { Role = TubeLayerRole.Dimension, Curve = new LineCurve(a, b) });
        pieces.Add(new TubeDrawnPiece { Role = TubeLayerRole.Dimension, Text = dim.Text,
                                        TextOrigin = new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0), TextHeightMm = textHeightMm });
      }
    }

    static void Add(System.Collections.Generic.List<TubeDrawnPiece> pieces, TubeLayerRole role, Draft2DSegment s)
    {
      Rhino.Geometry.Curve c = ToCurve(s);
      // Arc segments that cannot be built are left out without notice.
      if (c != null) pieces.Add(new TubeDrawnPiece { Role = role, Curve = c });
    }

    // Arc 2D (CCW from start to end) -> Rhino Arc. Reverses for clockwise sweeps.
    public static Rhino.Geometry.Curve ToCurve(Draft2DSegment s)
    {
      if (!s.IsArc)
        return new LineCurve(new Point3d(s.Start.X, s.Start.Y, 0), new Point3d(s.End.X, s.End.Y, 0));
      // The form !(r > 0) also rejects a NaN radius.
      if (!(s.RadiusMm > 0) || System.Math.Abs(s.SweepDeg) < 1e-9) return null;
      var plane = new Plane(new Point3d(s.Centre.X, s.Centre.Y, 0), Vector3d.ZAxis);
      var circle = new Circle(plane, s.RadiusMm);
      double a0 = s.StartAngleDeg * System.Math.PI / 180.0;
      double sweep = s.SweepDeg * System.Math.PI / 180.0;
      // Rhino needs an increasing interval, so a negative sweep is built from its end angle and
      // reversed below.
      Arc arc = sweep >= 0 ? new Arc(circle, new Interval(a0, a0 + sweep)) : new Arc(circle, new Interval(a0 + sweep, a0));
      if (!arc.IsValid) return null;
      var curve = new ArcCurve(arc);
      // Reversing brings the curve direction back to the segment's start-to-end order.
      if (sweep < 0) curve.Reverse();
      return curve;
    }

    static V3 ToV3(Point3d p) { return new V3(p.X, p.Y, p.Z); }
    static V3 ToV3(Vector3d v) { return new V3(v.X, v.Y, v.Z); }
  }

  // One document piece: geometry (Curve != null) or sized text. Role selects the layer.
  public sealed class TubeDrawnPiece
  {
    /// <summary>
    /// The role selects the layer; pieces with Text go to text output instead of Curve.
    /// </summary>
    public TubeLayerRole Role;
    public Rhino.Geometry.Curve Curve;
    public Point3d TextOrigin;
    public double TextHeightMm;
    public string Text = "";
  }
}
