// Stand-in for the Rhino SDK (RhinoCommon): Interval.
using System;

namespace Rhino.Geometry;

public struct Interval : IEquatable<Interval>, IComparable<Interval>
{
  public double T0 { get; set; }
  public double T1 { get; set; }

  public Interval(double t0, double t1) { T0 = t0; T1 = t1; }

  public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

  public double Min => Math.Min(T0, T1);
  public double Max => Math.Max(T0, T1);
  public double Mid => 0.5 * (T0 + T1);
  public double Length => T1 - T0;
  public bool IsIncreasing => T0 < T1;
  public bool IsDecreasing => T0 > T1;
  public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);

  public double ParameterAt(double normalizedParameter) =>
    RhinoMath.IsValidDouble(normalizedParameter) ? (1.0 - normalizedParameter) * T0 + normalizedParameter * T1 : RhinoMath.UnsetValue;

  public double NormalizedParameterAt(double intervalParameter)
  {
    if (!RhinoMath.IsValidDouble(intervalParameter)) return RhinoMath.UnsetValue;
    return T0 == T1 ? 0.0 : (intervalParameter - T0) / (T1 - T0);
  }

  public void Swap() { (T0, T1) = (T1, T0); }
  public void MakeIncreasing() { if (IsDecreasing) Swap(); }

  public static Interval operator *(Interval i, double n) => new Interval(i.T0 * n, i.T1 * n);
  public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
  public static bool operator !=(Interval a, Interval b) => !(a == b);

  public int CompareTo(Interval other)
  {
    if (T0 != other.T0) return T0 < other.T0 ? -1 : 1;
    if (T1 != other.T1) return T1 < other.T1 ? -1 : 1;
    return 0;
  }
  public bool Equals(Interval other) => this == other;
  public override bool Equals(object obj) => obj is Interval i && this == i;
  public override int GetHashCode() => HashCode.Combine(T0, T1);
  public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
}
