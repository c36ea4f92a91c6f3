// Stand-in for the Rhino SDK (RhinoCommon): Rhino.Geometry.Morphs (FlowSpaceMorph).
namespace Rhino.Geometry.Morphs;

// Carries a point from its place along the first curve to the same place along the second one: the
// length along the curve (or its share of the length when stretching) is kept, and the offset from
// the curve is turned the least way that takes the first curve's tangent onto the second's.
public class FlowSpaceMorph : SpaceMorph
{
    private readonly Curve from, to;
    private readonly bool preventStretching;

    public FlowSpaceMorph(Curve curve0, Curve curve1, bool preventStretching)
    {
        from = curve0; to = curve1; this.preventStretching = preventStretching;
    }

    public override Point3d MorphPoint(Point3d point)
    {
        if (!from.ClosestPoint(point, out double t0)) return point;
        double s = from.GetLength(new Interval(from.Domain.T0, t0));
        double s1 = preventStretching ? s : s / from.GetLength() * to.GetLength();
        if (!to.NormalizedLengthParameter(Math.Min(1, Math.Max(0, s1 / to.GetLength())), out double t1)) return point;
        Vector3d tan0 = from.TangentAt(t0), tan1 = to.TangentAt(t1);
        var offset = point - from.PointAt(t0);
        var turn = Transform.Rotation(tan0, tan1, Point3d.Origin);
        return to.PointAt(t1) + turn * offset;
    }
}
