// Stand-in for the Rhino SDK (RhinoCommon): RhinoMath.
using System;

namespace Rhino;

public static class RhinoMath
{
  public const double UnsetValue = -1.23432101234321E+308;
  public const float UnsetSingle = -1.234321E+38f;
  public const double ZeroTolerance = 2.3283064365386963E-10;
  public const double SqrtEpsilon = 1.490116119385E-08;
  public const double Epsilon = double.Epsilon;
  public const double DefaultAngleTolerance = Math.PI / 180.0;
  public const double DefaultDistanceToleranceMillimeters = 0.01;
  public const double TwoPI = 2.0 * Math.PI;

  public static double ToRadians(double degrees) => degrees * (Math.PI / 180.0);
  public static double ToDegrees(double radians) => radians * (180.0 / Math.PI);

  public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsInfinity(x) && !double.IsNaN(x);
  public static bool IsValidSingle(float x) => x != UnsetSingle && !float.IsInfinity(x) && !float.IsNaN(x);

  public static bool EpsilonEquals(double x, double y, double epsilon)
  {
    if (double.IsNaN(x) || double.IsNaN(y)) return false;
    if (double.IsPositiveInfinity(x)) return double.IsPositiveInfinity(y);
    if (double.IsNegativeInfinity(x)) return double.IsNegativeInfinity(y);
    if (Math.Abs(x) < epsilon && Math.Abs(y) < epsilon) return Math.Abs(x - y) < epsilon;
    return x >= y - epsilon && x <= y + epsilon;
  }

  public static double Clamp(double value, double bound1, double bound2)
  {
    double min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
    return value < min ? min : value > max ? max : value;
  }
  public static int Clamp(int value, int bound1, int bound2)
  {
    int min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
    return value < min ? min : value > max ? max : value;
  }

  public static double Wrap(double value, double bound1, double bound2)
  {
    double min = Math.Min(bound1, bound2), max = Math.Max(bound1, bound2);
    double range = max - min;
    if (range <= 0) return min;
    double r = (value - min) % range;
    if (r < 0) r += range;
    return min + r;
  }

  /// <summary>Scale factor that converts a length in <paramref name="from"/> units to <paramref name="to"/> units.</summary>
  public static double UnitScale(UnitSystem from, UnitSystem to)
  {
    double a = MetersPerUnit(from), b = MetersPerUnit(to);
    if (double.IsNaN(a) || double.IsNaN(b)) return 1.0;
    return a / b;
  }

  // By name, so it follows whichever units the UnitSystem enum lists.
  private static double MetersPerUnit(UnitSystem units) => units.ToString() switch
  {
    "None" => double.NaN,
    "Angstroms" => 1.0e-10,
    "Nanometers" => 1.0e-9,
    "Microns" => 1.0e-6,
    "Millimeters" => 1.0e-3,
    "Centimeters" => 1.0e-2,
    "Decimeters" => 1.0e-1,
    "Meters" => 1.0,
    "Dekameters" => 1.0e1,
    "Hectometers" => 1.0e2,
    "Kilometers" => 1.0e3,
    "Megameters" => 1.0e6,
    "Gigameters" => 1.0e9,
    "Microinches" => 2.54e-8,
    "Mils" => 2.54e-5,
    "Inches" => 0.0254,
    "Feet" => 0.3048,
    "Yards" => 0.9144,
    "Miles" => 1609.344,
    "PrinterPoints" => 0.0254 / 72.0,
    "PrinterPicas" => 0.0254 / 6.0,
    "NauticalMiles" => 1852.0,
    "AstronomicalUnits" => 1.495978707e11,
    "LightYears" => 9.4607304725808e15,
    "Parsecs" => 3.08567758e16,
    _ => double.NaN,
  };
}
