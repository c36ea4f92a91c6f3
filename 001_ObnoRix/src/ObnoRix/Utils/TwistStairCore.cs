using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace ObnoRix.Utils;

/// <summary>
/// Input for building a stacked twisted square tube from a cutting path and
/// per-tube flat curves.
/// </summary>
public sealed class TwistStairRequest
{
    /// <summary>
    /// The path when it is an actual Rhino curve.
    /// </summary>
    public Curve TopCurve;

    /// <summary>
    /// Where the path starts.
    /// </summary>
    public Point3d TopStart = Point3d.Unset;

    /// <summary>
    /// Per-tube cut lines.
    /// </summary>
    public List<Curve> FlatCurves = new List<Curve>();

    /// <summary>
    /// Origin of the flat curves.
    /// </summary>
    public Point3d FlatOrigin = Point3d.Unset;

    /// <summary>
    /// Plane the flat curves are laid in.
    /// </summary>
    public Plane FlatPlane = Plane.WorldXY;

    /// <summary>
    /// Pieces smaller than this are slivers.
    /// </summary>
    public double SliverArea = 1.0;

    /// <summary>
    /// Geometric tolerance in model units.
    /// </summary>
    public double Tolerance = 0.001;
}

/// <summary>
/// One stretch of the cutting path: a straight line or an arc.
/// </summary>
public sealed class TwistStairSegment
{
    public int Index;
    public bool IsArc;
    public Line Line;
    public Arc Arc;

    /// <summary>
    /// Defaults to true, so a new segment counts as beginning at a joint unless it is cleared.
    /// </summary>
    public bool StartsAtJoint = true;

    /// <summary>
    /// Start and Length are distances along the whole path, so End is where the next segment's
    /// Start should fall.
    /// </summary>
    public double Start;
    public double Length;
    public double End => Start + Length;

    public Curve ToCurve()
    {
        return IsArc ? (Curve)new ArcCurve(Arc) : new LineCurve(Line);
    }

    /// <summary>
    /// s is a path distance, not a parameter; Start maps to the line's From point or the arc's
    /// start point.
    /// </summary>
    public Point3d PointAt(double s)
    {
        if (!IsArc)
        {
            Vector3d d = Line.Direction;
            // Unitizing the direction makes s - Start a true distance along the line.
            d.Unitize();
            return Line.From + d * (s - Start);
        }

        Point3d p = Arc.StartPoint;
        // The angle is arc length over radius, turned about the arc's normal; radius 5 with 5
        // along the arc turns 1 radian.
        p.Transform(Transform.Rotation((s - Start) / Arc.Radius, Arc.Plane.ZAxis, Arc.Center));
        return p;
    }

    public Vector3d TangentAt(Point3d p)
    {
        if (!IsArc)
        {
            Vector3d d = Line.Direction;
            d.Unitize();
            return d;
        }

        // Z is dropped so the radius vector stays in the XY plane, which assumes an arc normal
        // along world Z.
        Vector3d radius = p - Arc.Center;
        radius.Z = 0.0;
        radius.Unitize();

        // Normal cross radius gives the tangent in the arc's direction of travel.
        Vector3d tangent = Vector3d.CrossProduct(Arc.Plane.ZAxis, radius);
        tangent.Unitize();
        return tangent;
    }
}

/// <summary>
/// Holds one piece cut from a segment; Ok depends only on whether Surface was built.
/// </summary>
public sealed class TwistStairPiece
{
    public int Segment;
    public int Region;
    public Brep Flat;
    public Brep Surface;
    public double Area;
    public double StartS;
    public double EndS;
    public bool IsSliver;

    public bool Ok => Surface != null;
}

/// <summary>Where one segment meets the next, in the world frame.</summary>
public sealed class TwistStairJoint
{
    public int Index;
    public double S;
    public Point3d Location;
    public double TopZ;
}

public sealed class TwistStairOutcome
{
    /// <summary>
    /// Success needs at least one piece, every piece built and no error message, so an empty result
    /// never counts as success.
    /// </summary>
    public bool Success =>
        Pieces.Count > 0 &&
        Pieces.TrueForAll(p => p.Ok) &&
        !Messages.Exists(m => m.Item1 == FlattenMessageLevel.Error);

    public double PathLength;
    public double BaseZ;
    public int RegionCount;
    public List<TwistStairSegment> Segments = new List<TwistStairSegment>();
    public List<TwistStairPiece> Pieces = new List<TwistStairPiece>();
    public List<Brep> Joined = new List<Brep>();
    public List<TwistStairJoint> Joints = new List<TwistStairJoint>();
    public List<Curve> SplitLines = new List<Curve>();
    public List<Curve> FlatSegmentLines = new List<Curve>();
    /// <summary>
    /// Overhangs before the path start and after its end.
    /// </summary>
    public double OverhangBefore;
    public double OverhangAfter;

    public List<(FlattenMessageLevel, string)> Messages =
        new List<(FlattenMessageLevel, string)>();
    public string Report = "";
}
