// Stand-in for the Rhino SDK (RhinoCommon): Rectangle3d, Cylinder, ComponentIndex and value enums.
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
  }

  public static Rectangle3d Unset => new Rectangle3d(Plane.Unset, Interval.Unset, Interval.Unset);

  public bool IsValid => Plane.IsValid && X.IsValid && Y.IsValid;
  public double Width => Math.Abs(X.Length);
  public double Height => Math.Abs(Y.Length);
  public double Area => Width * Height;
  public double Circumference => 2.0 * (Width + Height);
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

  /// <summary>Point at plane coordinates (x, y).</summary>
  public Point3d PointAt(double x, double y) => Plane.PointAt(x, y);

  /// <summary>Point along the outline: the integer part picks the edge (0..3), the fraction runs along it.</summary>
  public Point3d PointAt(double t)
  {
    double r = t % 4.0;
    if (r < 0) r += 4.0;
    int i = Math.Min(3, (int)Math.Floor(r));
    return new Line(Corner(i), Corner((i + 1) % 4)).PointAt(r - i);
  }

  public PointContainment Contains(Point3d pt)
  {
    Plane.ClosestParameter(pt, out double x, out double y);
    return Contains(x, y);
  }

  public PointContainment Contains(double x, double y)
  {
    if (!IsValid) return PointContainment.Unset;
    double tol = RhinoMath.SqrtEpsilon * Math.Max(1.0, Math.Max(Width, Height));
    if (x < X.Min - tol || x > X.Max + tol || y < Y.Min - tol || y > Y.Max + tol) return PointContainment.Outside;
    if (x <= X.Min + tol || x >= X.Max - tol || y <= Y.Min + tol || y >= Y.Max - tol) return PointContainment.Coincident;
    return PointContainment.Inside;
  }

  public Point3d ClosestPoint(Point3d point) => ClosestPoint(point, true);

  public Point3d ClosestPoint(Point3d point, bool includeInterior)
  {
    Plane.ClosestParameter(point, out double x, out double y);
    double cx = Math.Clamp(x, X.Min, X.Max), cy = Math.Clamp(y, Y.Min, Y.Max);
    if (!includeInterior && cx > X.Min && cx < X.Max && cy > Y.Min && cy < Y.Max)
    {
      double dx0 = cx - X.Min, dx1 = X.Max - cx, dy0 = cy - Y.Min, dy1 = Y.Max - cy;
      double m = Math.Min(Math.Min(dx0, dx1), Math.Min(dy0, dy1));
      if (m == dx0) cx = X.Min; else if (m == dx1) cx = X.Max; else if (m == dy0) cy = Y.Min; else cy = Y.Max;
    }
    return Plane.PointAt(cx, cy);
  }

  public void MakeIncreasing()
  {
    var x = X; x.MakeIncreasing(); X = x;
    var y = Y; y.MakeIncreasing(); Y = y;
  }

  public void RecenterPlane(Point3d origin)
  {
    Plane.ClosestParameter(origin, out double x, out double y);
    var p = Plane;
    p.Origin = Plane.PointAt(x, y);
    Plane = p;
    X = new Interval(X.T0 - x, X.T1 - x);
    Y = new Interval(Y.T0 - y, Y.T1 - y);
  }

  public void RecenterPlane(int index) => RecenterPlane(Corner(index));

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

  /// <summary>An infinite cylinder on a circle.</summary>
  public Cylinder(Circle baseCircle) : this(baseCircle, 0.0) { }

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

  public Line LineAt(double angularParameter)
  {
    var foot = BasePlane.PointAt(Radius * Math.Cos(angularParameter), Radius * Math.Sin(angularParameter));
    return new Line(foot + Height1 * BasePlane.ZAxis, foot + Height2 * BasePlane.ZAxis);
  }

  public Brep ToBrep(bool capBottom, bool capTop) => Brep.CreateFromCylinder(this, capBottom, capTop);

  public bool EpsilonEquals(Cylinder other, double epsilon) =>
    BasePlane.EpsilonEquals(other.BasePlane, epsilon) && RhinoMath.EpsilonEquals(Radius, other.Radius, epsilon)
    && RhinoMath.EpsilonEquals(Height1, other.Height1, epsilon) && RhinoMath.EpsilonEquals(Height2, other.Height2, epsilon);
}

public enum ComponentIndexType
{
  InvalidType = 0,
  BrepVertex = 1,
  BrepEdge = 2,
  BrepFace = 3,
  BrepTrim = 4,
  BrepLoop = 5,
  MeshVertex = 11,
  MeshTopologyVertex = 12,
  MeshTopologyEdge = 13,
  MeshFace = 14,
  MeshNgon = 15,
  InstanceDefinitionPart = 21,
  PolycurveSegment = 31,
  PointCloudPoint = 41,
  GroupMember = 51,
  ExtrusionBottomProfile = 61,
  ExtrusionTopProfile = 62,
  ExtrusionWallEdge = 63,
  ExtrusionWallSurface = 64,
  ExtrusionCapSurface = 65,
  ExtrusionPath = 66,
  SubdVertex = 71,
  SubdEdge = 72,
  SubdFace = 73,
  DimLinearPoint = 100,
  DimRadialPoint = 101,
  DimAngularPoint = 102,
  DimOrdinatePoint = 103,
  DimTextPoint = 104,
  NoType = -1,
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
  public bool IsUnset() => ComponentIndexType == ComponentIndexType.InvalidType && Index == -1;

  public bool Equals(ComponentIndex other) => ComponentIndexType == other.ComponentIndexType && Index == other.Index;
  public override bool Equals(object obj) => obj is ComponentIndex c && Equals(c);
  public override int GetHashCode() => HashCode.Combine(ComponentIndexType, Index);
}
