// Stand-in for the Rhino SDK (RhinoCommon): the control point and knot lists of a NurbsCurve.
namespace Rhino.Geometry.Collections;

public class NurbsCurvePointList : IEnumerable<ControlPoint>
{
    private readonly NurbsCurve curve;
    internal NurbsCurvePointList(NurbsCurve curve) { this.curve = curve; }

    public int Count => curve.Cv.Length;

    public ControlPoint this[int index]
    {
        get
        {
            var h = curve.Cv[index];
            return new ControlPoint(new Point3d(h[0] / h[3], h[1] / h[3], h[2] / h[3]), h[3]);
        }
        set => SetPoint(index, value.Location, value.Weight);
    }

    /// <summary>
    /// Keeps the control point's present weight; RhinoCommon's two-argument SetPoint gives the
    /// point weight 1, as (x, y, z, 1.0).
    /// </summary>
    public bool SetPoint(int index, Point3d point) => SetPoint(index, point, curve.Cv[index][3]);

    public bool SetPoint(int index, Point3d point, double weight)
    {
        curve.Cv[index] = new[] { point.X * weight, point.Y * weight, point.Z * weight, weight };
        if (weight != 1.0) curve.SetRational();
        curve.Changed();
        return true;
    }

    public IEnumerator<ControlPoint> GetEnumerator()
    {
        for (int i = 0; i < Count; i++) yield return this[i];
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class NurbsCurveKnotList : IEnumerable<double>
{
    private readonly NurbsCurve curve;
    internal NurbsCurveKnotList(NurbsCurve curve) { this.curve = curve; }

    public double this[int index]
    {
        get => curve.Kn[index];
        set { curve.Kn[index] = value; curve.Changed(); }
    }

    public IEnumerator<double> GetEnumerator() => ((IEnumerable<double>)curve.Kn).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
