// Stand-in for the Rhino SDK (RhinoCommon): Polyline, a list of points joined by straight segments.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

public class Polyline : List<Point3d>
{
  public Polyline() { }
  public Polyline(int initialCapacity) : base(initialCapacity) { }
  public Polyline(IEnumerable<Point3d> collection) : base(collection ?? Enumerable.Empty<Point3d>()) { }

  public bool IsValid
  {
    get
    {
      if (Count < 2) return false;
      for (int i = 0; i < Count; i++)
        if (!this[i].IsValid) return false;
      for (int i = 1; i < Count; i++)
        if (this[i] != this[i - 1]) return true;
      return false;
    }
  }

  public int SegmentCount => Math.Max(0, Count - 1);

  /// <summary>Closed when it has at least three segments and ends where it starts.</summary>
  public bool IsClosed => Count >= 4 && this[0] == this[Count - 1];

  public bool IsClosedWithinTolerance(double tolerance) =>
    Count >= 4 && this[0].DistanceTo(this[Count - 1]) <= tolerance;

  public double Length
  {
    get
    {
      double len = 0;
      for (int i = 1; i < Count; i++) len += this[i - 1].DistanceTo(this[i]);
      return len;
    }
  }

  public BoundingBox BoundingBox => new BoundingBox(this);

  public Point3d First => Count > 0 ? this[0] : Point3d.Unset;
  public Point3d Last => Count > 0 ? this[Count - 1] : Point3d.Unset;

  public Line SegmentAt(int index) =>
    index >= 0 && index < Count - 1 ? new Line(this[index], this[index + 1]) : Line.Unset;

  public Line[] GetSegments()
  {
    if (Count < 2) return null;
    var lines = new Line[Count - 1];
    for (int i = 0; i < lines.Length; i++) lines[i] = new Line(this[i], this[i + 1]);
    return lines;
  }

  /// <summary>Point at a polyline parameter: the integer part is the segment index, the fraction runs along it.</summary>
  public Point3d PointAt(double t)
  {
    if (Count == 0) return Point3d.Unset;
    if (Count == 1) return this[0];
    int i = (int)Math.Floor(t);
    if (i < 0) i = 0;
    if (i > Count - 2) i = Count - 2;
    return new Line(this[i], this[i + 1]).PointAt(t - i);
  }

  public Vector3d TangentAt(double t)
  {
    if (Count < 2) return Vector3d.Zero;
    int i = (int)Math.Floor(t);
    if (i < 0) i = 0;
    if (i > Count - 2) i = Count - 2;
    return new Line(this[i], this[i + 1]).UnitTangent;
  }

  public double ClosestParameter(Point3d testPoint)
  {
    if (Count == 0) return RhinoMath.UnsetValue;
    if (Count == 1) return 0;
    double best = double.MaxValue, bestT = 0;
    for (int i = 0; i < Count - 1; i++)
    {
      var line = new Line(this[i], this[i + 1]);
      double s = Math.Max(0.0, Math.Min(1.0, line.ClosestParameter(testPoint)));
      double d = line.PointAt(s).DistanceToSquared(testPoint);
      if (d < best) { best = d; bestT = i + s; }
    }
    return bestT;
  }

  public Point3d ClosestPoint(Point3d testPoint) => PointAt(ClosestParameter(testPoint));

  /// <summary>Average of the vertices (the closing duplicate counted once).</summary>
  public Point3d CenterPoint()
  {
    int n = IsClosed ? Count - 1 : Count;
    if (n <= 0) return Point3d.Unset;
    double x = 0, y = 0, z = 0;
    for (int i = 0; i < n; i++) { x += this[i].X; y += this[i].Y; z += this[i].Z; }
    return new Point3d(x / n, y / n, z / n);
  }

  public bool Transform(Transform xform)
  {
    for (int i = 0; i < Count; i++) this[i] = xform * this[i];
    return true;
  }

  public Polyline Duplicate() => new Polyline(this);

  public PolylineCurve ToPolylineCurve() => new PolylineCurve(this);
  public NurbsCurve ToNurbsCurve() => ToPolylineCurve().ToNurbsCurve();

  /// <summary>Removes vertices closer than the tolerance to the one before; returns how many went.</summary>
  public int DeleteShortSegments(double tolerance)
  {
    int before = Count;
    for (int i = Count - 1; i > 0; i--)
      if (this[i].DistanceTo(this[i - 1]) <= tolerance && Count > 2)
        RemoveAt(i == Count - 1 ? i - 1 : i);
    return before - Count;
  }

  /// <summary>Shrinks each segment shorter than the tolerance to one vertex (the end vertices stay put); returns how many went.</summary>
  public int CollapseShortSegments(double tolerance)
  {
    int collapsed = 0;
    int i = 1;
    while (i < Count && Count > 2)
    {
      if (this[i - 1].DistanceTo(this[i]) >= tolerance) { i++; continue; }
      if (i == Count - 1) this[i - 1] = this[i];
      else if (i - 1 > 0) this[i - 1] = 0.5 * (this[i - 1] + this[i]);
      RemoveAt(i);
      collapsed++;
    }
    return collapsed;
  }

  public static Polyline CreateInscribedPolygon(Circle circle, int sideCount)
  {
    var pl = new Polyline(sideCount + 1);
    if (sideCount < 3) return pl;
    for (int i = 0; i < sideCount; i++) pl.Add(circle.PointAt(2.0 * Math.PI * i / sideCount));
    pl.Add(pl[0]);
    return pl;
  }

  public static Polyline CreateCircumscribedPolygon(Circle circle, int sideCount)
  {
    if (sideCount < 3) return new Polyline();
    var c = circle;
    c.Radius = circle.Radius / Math.Cos(Math.PI / sideCount);
    return CreateInscribedPolygon(c, sideCount);
  }
}
