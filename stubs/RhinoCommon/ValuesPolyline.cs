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

  /// <summary>Closed when it has at least three segments and ends where it starts.</summary>
  public bool IsClosed => Count >= 4 && this[0] == this[Count - 1];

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
}
