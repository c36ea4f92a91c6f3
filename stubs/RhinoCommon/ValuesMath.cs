// Stand-in for the Rhino SDK (RhinoCommon): RhinoMath.
using System;

namespace Rhino;

public static class RhinoMath
{
  public const double UnsetValue = -1.23432101234321E+308;
  public const double ZeroTolerance = 2.3283064365386963E-10;
  public const double SqrtEpsilon = 1.490116119385E-08;
  public const double DefaultAngleTolerance = Math.PI / 180.0;

  public static double ToRadians(double degrees) => degrees * (Math.PI / 180.0);
  public static double ToDegrees(double radians) => radians * (180.0 / Math.PI);

  public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsInfinity(x) && !double.IsNaN(x);

  /// <summary>Scale factor that converts a length in <paramref name="from"/> units to <paramref name="to"/> units.</summary>
  public static double UnitScale(UnitSystem from, UnitSystem to)
  {
    double a = MetersPerUnit(from), b = MetersPerUnit(to);
    if (double.IsNaN(a) || double.IsNaN(b)) return 1.0;
    return a / b;
  }

  private static double MetersPerUnit(UnitSystem units) => units switch
  {
    UnitSystem.Millimeters => 1.0e-3,
    UnitSystem.Meters => 1.0,
    _ => double.NaN,
  };
}
