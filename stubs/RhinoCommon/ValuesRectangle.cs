// Stand-in for the Rhino SDK (RhinoCommon): Rectangle3d, Cylinder, Sphere, ComponentIndex and value enums.
using System;

namespace Rhino.Geometry;

public enum PointContainment
{
  Unset = 0,
  Inside = 1,
  Outside = 2,
  Coincident = 3,
}

public struct Rectangle3d : IEquatable<Rectangle3d>
{
  public Plane Plane { get; set; }
  public Interval X { get; set; }
  public Interval Y { get; set; }

  public Rectangle3d(Plane plane, double width, double height) : this(plane, new Interval(0, width), new Interval(0, height)) { }
  public Rectangle3d(Plane plane, Interval width, Interval height) { Plane = plane; X = width; Y = height; }

  /// <summary>Rectangle in a plane spanned by two opposite corners (projected onto the plane).</summary>
  public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
  {
    plane.ClosestParameter(cornerA, out double x0, out double y0);
    plane.ClosestParameter(cornerB, out double x1, out double y1);
    Plane = plane;
    X = new Interval(x0, x1);
    Y = new Interval(y0, y1);
    MakeIncreasing();
  }

  public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);

  public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;

  /// <summary>Signed, as Rhino gives it: negative when the X interval decreases.</summary>
  public double Width => X.Length;
  public double Height => Y.Length;
  public double Area => Math.Abs(Width * Height);
  public Point3d Center => Plane.PointAt(X.Mid, Y.Mid);
  public BoundingBox BoundingBox => new BoundingBox(new[] { Corner(0), Corner(1), Corner(2), Corner(3) });

  /// <summary>Corners counter-clockwise from (X.T0, Y.T0).</summary>
  public Point3d Corner(int index) => index switch
  {
    0 => Plane.PointAt(X.T0, Y.T0),
    1 => Plane.PointAt(X.T1, Y.T0),
    2 => Plane.PointAt(X.T1, Y.T1),
    3 => Plane.PointAt(X.T0, Y.T1),
    _ => Point3d.Unset,
  };

  public void MakeIncreasing()
  {
    var x = X; x.MakeIncreasing(); X = x;
    var y = Y; y.MakeIncreasing(); Y = y;
  }

  /// <summary>Moves the rectangle with a similarity transform.</summary>
  public bool Transform(Transform xform)
  {
    var a = xform * Corner(0);
    var c = xform * Corner(2);
    var p = Plane;
    if (!p.Transform(xform)) return false;
    this = new Rectangle3d(p, a, c);
    return true;
  }

  /// <summary>The outline as a closed polyline of five points.</summary>
  public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });

  public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();

  public static bool operator ==(Rectangle3d a, Rectangle3d b) => a.Plane == b.Plane && a.X == b.X && a.Y == b.Y;
  public static bool operator !=(Rectangle3d a, Rectangle3d b) => !(a == b);
  public bool Equals(Rectangle3d other) => this == other;
  public override bool Equals(object obj) => obj is Rectangle3d r && this == r;
  public override int GetHashCode() => HashCode.Combine(Plane, X, Y);
}

public struct Cylinder
{
  public Plane BasePlane { get; set; }
  public double Radius { get; set; }
  public double Height1 { get; set; }
  public double Height2 { get; set; }

  /// <summary>A finite cylinder from the circle's plane up the normal by height.</summary>
  public Cylinder(Circle baseCircle, double height)
  {
    BasePlane = baseCircle.Plane;
    Radius = baseCircle.Radius;
    Height1 = 0.0;
    Height2 = height;
  }

  public static Cylinder Unset => new Cylinder { BasePlane = Plane.Unset, Radius = RhinoMath.UnsetValue, Height1 = RhinoMath.UnsetValue, Height2 = RhinoMath.UnsetValue };

  public bool IsValid => BasePlane.IsValid && Radius > 0 && RhinoMath.IsValidDouble(Radius);
  public bool IsFinite => Height1 != Height2;
  public double TotalHeight => Height2 - Height1;
  public Point3d Center => BasePlane.Origin;
  public Vector3d Axis => BasePlane.ZAxis;

  public Circle CircleAt(double linearParameter)
  {
    var p = BasePlane;
    p.Origin = BasePlane.Origin + linearParameter * BasePlane.ZAxis;
    return new Circle(p, Radius);
  }

  public Brep ToBrep(bool capBottom, bool capTop) => Brep.CreateFromCylinder(this, capBottom, capTop);
}

public struct Sphere
{
  public Point3d Center { get; set; }
  public double Radius { get; set; }

  public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }
}

/// <summary>
/// Only three of RhinoCommon's members appear here, with the same values. The library also has
/// BrepVertex = 1 and further component kinds, such as trims and mesh vertices.
/// </summary>
public enum ComponentIndexType
{
  InvalidType = 0,
  BrepEdge = 2,
  BrepFace = 3,
}

public struct ComponentIndex : IEquatable<ComponentIndex>
{
  public ComponentIndexType ComponentIndexType { get; }
  public int Index { get; }

  public ComponentIndex(ComponentIndexType type, int index)
  {
    ComponentIndexType = type;
    Index = index;
  }

  public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);

  public bool Equals(ComponentIndex other) => ComponentIndexType == other.ComponentIndexType && Index == other.Index;
  public override bool Equals(object obj) => obj is ComponentIndex c && Equals(c);
  public override int GetHashCode() => HashCode.Combine(ComponentIndexType, Index);
}
