// Stand-in for the Rhino SDK (RhinoCommon): Rhino.Geometry.Morphs (FlowSpaceMorph).
namespace Rhino.Geometry.Morphs;

// Carries a point from its place along the first curve to the same place along the second one: the
// length along the curve (or its share of the length when stretching) and the offset in the curve's
// perpendicular frame are kept.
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
        if (!from.ClosestPoint(point, out double t0) || !from.PerpendicularFrameAt(t0, out Plane f0)) return point;
        double s = from.GetLength(new Interval(from.Domain.T0, t0));
        double s1 = preventStretching ? s : s / from.GetLength() * to.GetLength();
        var extra = 0.0;
        if (t0 >= from.Domain.T1 || t0 <= from.Domain.T0) extra = (point - f0.Origin) * f0.ZAxis;
        if (!to.NormalizedLengthParameter(Math.Min(1, Math.Max(0, s1 / to.GetLength())), out double t1) || !to.PerpendicularFrameAt(t1, out Plane f1)) return point;
        var v = point - f0.Origin;
        return f1.Origin + f1.XAxis * (v * f0.XAxis) + f1.YAxis * (v * f0.YAxis) + f1.ZAxis * extra;
    }
}
