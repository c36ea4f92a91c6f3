/*
 * Carries a value together with its six first partial derivatives through arithmetic, so one pass
 * over a formula gives both the result and its exact gradient. Each input coordinate is seeded
 * with Variable, and plain doubles convert implicitly with a zero gradient. Every operator applies
 * the sum, product or quotient rule slot by slot. Sqrt, Log and Pow pass their derivative through
 * Chain, which scales all six slots by one scalar slope. Only first derivatives are tracked.
 */
namespace ToolCore.Blank;

/// <summary>
/// First-order forward-mode value in six variables: a value and its gradient with respect to the
/// six nodal coordinates of a triangle (ax, ay, bx, by, cx, cy).
/// </summary>
internal struct ForwardDual6
{
    /// <summary>
    /// Six separate fields rather than an array keep the whole gradient inside the struct, so
    /// copying a value never shares gradient storage.
    /// </summary>
    private double _value, _d0, _d1, _d2, _d3, _d4, _d5;

    private ForwardDual6(double value, double d0, double d1, double d2, double d3, double d4, double d5)
    {
        _value = value; _d0 = d0; _d1 = d1; _d2 = d2; _d3 = d3; _d4 = d4; _d5 = d5;
    }

    /// <summary>
    /// A constant has all six derivatives zero, so mixing plain numbers into an expression adds
    /// nothing to the gradient.
    /// </summary>
    public ForwardDual6(double value) : this(value, 0, 0, 0, 0, 0, 0) { }

    public double Value => _value;

    /// <summary>The variable with the given index: its own slot is one, the others zero.</summary>
    public static ForwardDual6 Variable(double value, int index)
    {
        if (index < 0 || index > 5) throw new System.ArgumentOutOfRangeException(nameof(index));
        return new ForwardDual6(value, index == 0 ? 1 : 0, index == 1 ? 1 : 0, index == 2 ? 1 : 0,
            index == 3 ? 1 : 0, index == 4 ? 1 : 0, index == 5 ? 1 : 0);
    }

    public double Derivative(int index) => index switch
    {
        0 => _d0,
        1 => _d1,
        2 => _d2,
        3 => _d3,
        4 => _d4,
        5 => _d5,
        _ => throw new System.ArgumentOutOfRangeException(nameof(index)),
    };

    public static implicit operator ForwardDual6(double value) => new(value);

    public static ForwardDual6 operator +(ForwardDual6 a, ForwardDual6 b) =>
        new(a._value + b._value, a._d0 + b._d0, a._d1 + b._d1, a._d2 + b._d2,
            a._d3 + b._d3, a._d4 + b._d4, a._d5 + b._d5);

    public static ForwardDual6 operator -(ForwardDual6 a, ForwardDual6 b) =>
        new(a._value - b._value, a._d0 - b._d0, a._d1 - b._d1, a._d2 - b._d2,
            a._d3 - b._d3, a._d4 - b._d4, a._d5 - b._d5);

    public static ForwardDual6 operator -(ForwardDual6 a) =>
        new(-a._value, -a._d0, -a._d1, -a._d2, -a._d3, -a._d4, -a._d5);

    /// <summary>
    /// Product rule per slot: for x = Variable(3, 0), x * x has value 9 and slot 0 equal to 3 + 3 =
    /// 6.
    /// </summary>
    public static ForwardDual6 operator *(ForwardDual6 a, ForwardDual6 b) =>
        new(a._value * b._value,
            a._d0 * b._value + a._value * b._d0,
            a._d1 * b._value + a._value * b._d1,
            a._d2 * b._value + a._value * b._d2,
            a._d3 * b._value + a._value * b._d3,
            a._d4 * b._value + a._value * b._d4,
            a._d5 * b._value + a._value * b._d5);

    public static ForwardDual6 operator /(ForwardDual6 a, ForwardDual6 b)
    {
        double value = a._value / b._value;
        // The reciprocal is computed once and shared by all six slots.
        double inv = 1.0 / b._value;
        // Quotient rule: (a' - value·b') / b.
        return new(value,
            (a._d0 - value * b._d0) * inv, (a._d1 - value * b._d1) * inv, (a._d2 - value * b._d2) * inv,
            (a._d3 - value * b._d3) * inv, (a._d4 - value * b._d4) * inv, (a._d5 - value * b._d5) * inv);
    }

    public static ForwardDual6 Sqrt(ForwardDual6 x)
    {
        double value = Math.Sqrt(x._value);
        // The slope of √x is 1/(2√x), so for x = 4 each slot is scaled by 0.25.
        return Chain(x, value, 0.5 / value);
    }

    public static ForwardDual6 Log(ForwardDual6 x) => Chain(x, Math.Log(x._value), 1.0 / x._value);

    /// <summary>
    /// For x = 2 and power 3 this gives value 8 and slope 3·2² = 12.
    /// </summary>
    public static ForwardDual6 Pow(ForwardDual6 x, double power) =>
        Chain(x, Math.Pow(x._value, power), power * Math.Pow(x._value, power - 1.0));

    /// <summary>Applies a scalar function given its value and slope at x.</summary>
    public static ForwardDual6 Chain(ForwardDual6 x, double value, double slope) =>
        new(value, slope * x._d0, slope * x._d1, slope * x._d2, slope * x._d3, slope * x._d4, slope * x._d5);
}
