// Stand-in for the Rhino SDK (RhinoCommon): Interval.
using System;

namespace Rhino.Geometry;

public struct Interval : IEquatable<Interval>, IComparable<Interval>
{
  public double T0 { get; set; }
  public double T1 { get; set; }

  public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
  public Interval(Interval other) : this(other.T0, other.T1) { }

  public static Interval Unset => new Interval(RhinoMath.UnsetValue, RhinoMath.UnsetValue);

  public double this[int index]
  {
    get => index == 0 ? T0 : index == 1 ? T1 : throw new IndexOutOfRangeException();
    set { if (index == 0) T0 = value; else if (index == 1) T1 = value; else throw new IndexOutOfRangeException(); }
  }

  public double Min => Math.Min(T0, T1);
  public double Max => Math.Max(T0, T1);
  public double Mid => 0.5 * (T0 + T1);
  public double Length => T1 - T0;
  public bool IsIncreasing => T0 < T1;
  public bool IsDecreasing => T0 > T1;
  public bool IsSingleton => T0 == T1 && RhinoMath.IsValidDouble(T0);
  public bool IsValid => RhinoMath.IsValidDouble(T0) && RhinoMath.IsValidDouble(T1);

  public double ParameterAt(double normalizedParameter) =>
    RhinoMath.IsValidDouble(normalizedParameter) ? (1.0 - normalizedParameter) * T0 + normalizedParameter * T1 : RhinoMath.UnsetValue;

  public double NormalizedParameterAt(double intervalParameter)
  {
    if (!RhinoMath.IsValidDouble(intervalParameter)) return RhinoMath.UnsetValue;
    return T0 == T1 ? 0.0 : (intervalParameter - T0) / (T1 - T0);
  }

  public Interval ParameterIntervalAt(Interval normalizedInterval) =>
    new Interval(ParameterAt(normalizedInterval.T0), ParameterAt(normalizedInterval.T1));

  public bool IncludesParameter(double t) => IncludesParameter(t, false);
  public bool IncludesParameter(double t, bool strict) =>
    RhinoMath.IsValidDouble(t) && (strict ? (Min < t && t < Max) : (Min <= t && t <= Max));

  public bool IncludesInterval(Interval interval) => IncludesParameter(interval.T0) && IncludesParameter(interval.T1);

  public void Grow(double value)
  {
    if (!RhinoMath.IsValidDouble(value)) return;
    if (IsDecreasing) Swap();
    if (T0 > value) T0 = value;
    if (T1 < value) T1 = value;
  }

  public void Swap() { (T0, T1) = (T1, T0); }
  public void Reverse() { (T0, T1) = (-T1, -T0); }
  public void MakeIncreasing() { if (IsDecreasing) Swap(); }

  public static Interval FromUnion(Interval a, Interval b)
  {
    if (!a.IsValid) return b;
    if (!b.IsValid) return a;
    return new Interval(Math.Min(a.Min, b.Min), Math.Max(a.Max, b.Max));
  }

  public static Interval FromIntersection(Interval a, Interval b)
  {
    double t0 = Math.Max(a.Min, b.Min), t1 = Math.Min(a.Max, b.Max);
    return t0 <= t1 ? new Interval(t0, t1) : Unset;
  }

  public static Interval operator +(Interval i, double n) => new Interval(i.T0 + n, i.T1 + n);
  public static Interval operator -(Interval i, double n) => new Interval(i.T0 - n, i.T1 - n);
  public static Interval operator *(Interval i, double n) => new Interval(i.T0 * n, i.T1 * n);
  public static bool operator ==(Interval a, Interval b) => a.T0 == b.T0 && a.T1 == b.T1;
  public static bool operator !=(Interval a, Interval b) => !(a == b);

  public int CompareTo(Interval other)
  {
    if (T0 != other.T0) return T0 < other.T0 ? -1 : 1;
    if (T1 != other.T1) return T1 < other.T1 ? -1 : 1;
    return 0;
  }
  public bool EpsilonEquals(Interval other, double epsilon) =>
    RhinoMath.EpsilonEquals(T0, other.T0, epsilon) && RhinoMath.EpsilonEquals(T1, other.T1, epsilon);
  public bool Equals(Interval other) => this == other;
  public override bool Equals(object obj) => obj is Interval i && this == i;
  public override int GetHashCode() => HashCode.Combine(T0, T1);
  public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
}
