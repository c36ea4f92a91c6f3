using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ObnoRix.Utils;

/// <summary>
/// Builds the dimensions drawn around a tube-flattening result: aligned
/// dimensions across chords and spans, radial dimensions for bend arcs, and
/// leaders carrying the true arc length of each bend. Every dimension is
/// checked against its expected value before it is returned.
/// </summary>
internal sealed class TubeAnnotationFactory
{
    private readonly DimensionStyle _style;
    private readonly double _textHeight;

    public TubeAnnotationFactory(RhinoDoc document, double textHeight)
    {
        // A zero, negative, NaN or infinite height falls back to 1.0, so every offset, arrow and
        // reach derived from it stays positive and finite.
        _textHeight = double.IsFinite(textHeight) && textHeight > 0.0 ? textHeight : 1.0;
        _style = PatternAnnotationFactory.ResolveNeutralStyle(document);
    }

    /// <summary>
    /// False when no dimension style could be resolved for the document.
    /// The caller then skips drawing.
    /// </summary>
    public bool CanCreateDimensions => _style is not null;

    /// <summary>
    /// How far each dimension outside the model must clear so it stands apart
    /// from the geometry.
    /// </summary>
    public double Allowance =>
        Math.Max(ChordGap, CurveLengthReach) + (2.0 * _textHeight);

    /// <summary>
    /// With a text height of 2 the chord line sits 3 beyond the apex, and Allowance becomes max(3,
    /// 5) + 4 = 9.
    /// </summary>
    private double ChordGap => 1.5 * _textHeight;

    // ---------------------------------------------------------------
    // What each dimension measures
    // ---------------------------------------------------------------

    /// <summary>
    /// Distance across the flattened side between the sheet's outer corners.
    /// </summary>
    public LinearDimension Chord(
        Point3d from,
        Point3d to,
        Point3d apex,
        Point3d centre)
    {
        if (_style is null)
        {
            return null;
        }

        // The dimension line is pushed away from the centre through the apex; when apex and centre
        // coincide, Unitize fails and no dimension is made.
        Vector3d outward = apex - centre;
        return outward.Unitize()
            ? Aligned(from, to, apex + (ChordGap * outward))
            : null;
    }

    /// <summary>
    /// Distance between two points, with the dimension line pushed out to one side.
    /// </summary>
    public LinearDimension Span(
        Point3d from,
        Point3d to,
        Vector3d side,
        double bodyOffset)
    {
        // A zero side vector cannot be unitized, so there would be no direction to offset in; a
        // negative body offset is clamped to zero below.
        if (_style is null || !side.Unitize())
        {
            return null;
        }

        Point3d midpoint = 0.5 * (from + to);
        double lineOffset = Math.Max(0.0, bodyOffset) + ChordGap;
        return Aligned(from, to, midpoint + (lineOffset * side));
    }

    /// <summary>
    /// An aligned dimension measured along the straight-line distance between
    /// its two points in the XY plane. The measured value is checked against
    /// the expected distance, and the dimension is dropped if they disagree.
    /// </summary>
    private LinearDimension Aligned(Point3d from, Point3d to, Point3d dimensionLine)
    {
        if (_style is null)
        {
            return null;
        }

        // Only the XY components count, so a Z difference between the points never enters the
        // expected length.
        Plane xy = Plane.WorldXY;
        Vector3d span = to - from;
        double dx = span * xy.XAxis;
        double dy = span * xy.YAxis;
        // From (0,0) to (3,4) gives an expected value of 5.
        double expected = Math.Sqrt((dx * dx) + (dy * dy));
        if (expected < RhinoMath.ZeroTolerance)
        {
            return null;
        }

        // The rotation is the angle of the span from the X axis, so (0,1) gives 90 degrees.
        double rotation = Math.Atan2(dy, dx);
        try
        {
            LinearDimension dimension = LinearDimension.Create(
                AnnotationType.Aligned,
                _style,
                xy,
                xy.XAxis,
                from,
                to,
                dimensionLine,
                rotation);
            if (dimension is null || !dimension.IsValid)
            {
                return null;
            }

            // The tolerance is relative, one part per million of the length, so 1000 may differ by
            // at most 0.001.
            double tolerance = expected * 1e-6;
            if (Math.Abs(dimension.NumericValue - expected) > tolerance)
            {
                return null;
            }

            ApplyLook(dimension);
            dimension.ArrowheadType1 = DimensionStyle.ArrowType.SolidTriangle;
            dimension.ArrowheadType2 = DimensionStyle.ArrowType.SolidTriangle;
            return dimension;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------
    // Bend radius: true Rhino RadialDimension
    // ---------------------------------------------------------------

    /// <summary>
    /// A real radial dimension for one drawn bend arc, leader pulled outboard.
    /// </summary>
    public RadialDimension Radius(
        Point3d centre,
        Point3d onArc,
        Point3d leaderEnd,
        double expectedMm)
    {
        if (_style is null)
        {
            return null;
        }

        // A leader end on the arc point leaves the leader with no length or direction, so it is
        // rejected before Create.
        if (onArc.DistanceTo(leaderEnd) < RhinoMath.ZeroTolerance)
        {
            return null;
        }

        try
        {
            RadialDimension dimension = RadialDimension.Create(
                _style,
                AnnotationType.Radius,
                Plane.WorldXY,
                centre,
                onArc,
                leaderEnd);
            if (dimension is null || !dimension.IsValid)
            {
                return null;
            }

            // Checked rather than trusted.
            double tolerance = Math.Max(expectedMm, 1.0) * 1e-6;
            if (Math.Abs(dimension.NumericValue - expectedMm) > tolerance)
            {
                return null;
            }

            ApplyLook(dimension);
            dimension.CentermarkStyle = DimensionStyle.CenterMarkStyle.None;
            dimension.LeaderArrowType = DimensionStyle.ArrowType.SolidTriangle;
            dimension.LeaderArrowSize = _textHeight;
            return dimension;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------
    // True arc length: a Leader, because an arc has no single direction
    // ---------------------------------------------------------------

    /// <summary>
    /// The true length of one drawn bend arc, as a leader pointing outward
    /// from the arc rather than a straight dimension across the chord.
    /// </summary>
    public Leader CurveLength(Point3d centre, double radiusMm, double startAngleDeg, double sweepDeg)
    {
        if (_style is null)
        {
            return null;
        }

        // Sweep is taken as absolute, so clockwise arcs give positive lengths; radius 10 with 90
        // degrees gives about 15.71.
        double arcLengthMm = radiusMm * Math.Abs(sweepDeg) * (Math.PI / 180.0);
        // Written as a negated greater-than so a NaN length is rejected too.
        if (!(arcLengthMm > RhinoMath.ZeroTolerance))
        {
            return null;
        }

        // The anchor sits a quarter of the way along the sweep, not the middle; start 0 with sweep
        // 90 puts it at 22.5 degrees.
        double midRad = (startAngleDeg + (0.25 * sweepDeg)) * (Math.PI / 180.0);
        Vector3d outward = new(Math.Cos(midRad), Math.Sin(midRad), 0.0);
        Point3d onArc = centre + (radiusMm * outward);
        Point3d textPoint = onArc + (CurveLengthReach * outward);

        try
        {
            // The text is the computed length itself, so unlike the dimensions there is no
            // measured value to check it against.
            Leader leader = Leader.Create(
                Num(arcLengthMm),
                Plane.WorldXY,
                _style,
                new[] { onArc, textPoint });
            if (leader is null || !leader.IsValid)
            {
                return null;
            }
            // Leader takes the text height and arrow settings directly, since ApplyLook only
            // accepts a Dimension.
            leader.TextHeight = _textHeight;
            leader.LeaderArrowType = DimensionStyle.ArrowType.SolidTriangle;
            leader.LeaderArrowSize = _textHeight;
            return leader;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------
    // Outboard placement for radius and arc-length callouts
    // ---------------------------------------------------------------

    /// <summary>
    /// Anchor/text reach tied to text height so callouts clear the arc.
    /// </summary>
    private double CurveLengthReach => 2.5 * _textHeight;

    // ---------------------------------------------------------------
    // Shared
    // ---------------------------------------------------------------

    private static string Num(double value) =>
        value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Every length scales with text height; at height 2 the extension lines start 0.6 from the
    /// points and run 1.0 past the dimension line.
    /// </summary>
    private void ApplyLook(Dimension dimension)
    {
        dimension.TextHeight = _textHeight;
        dimension.ArrowSize = _textHeight;
        dimension.ExtensionLineOffset = _textHeight * 0.3;
        dimension.ExtensionLineExtension = _textHeight * 0.5;
        // Two decimals, trailing zeros dropped, matching the "0.##" format used for leader text.
        dimension.LengthResolution = 2;
        dimension.ZeroSuppression = DimensionStyle.ZeroSuppression.SuppressTrailing;
    }
}
