/*
 * Carries a value together with its gradient and Hessian in six variables by nesting forward-mode
 * duals. _value holds the value and its first derivatives, and each _dk holds ∂/∂xk together with
 * that partial's own derivatives. Hessian(row, column) therefore reads the second derivative with
 * respect to row and column. The operators apply the product and chain rules to each _dk using
 * ForwardDual6 arithmetic, which carries the second order along.
 */
namespace ToolCore.Blank;

internal struct SecondDual6
{
    private ForwardDual6 _value, _d0, _d1, _d2, _d3, _d4, _d5;

    private SecondDual6(ForwardDual6 value, ForwardDual6 d0, ForwardDual6 d1, ForwardDual6 d2,
        ForwardDual6 d3, ForwardDual6 d4, ForwardDual6 d5)
    {
        _value = value; _d0 = d0; _d1 = d1; _d2 = d2; _d3 = d3; _d4 = d4; _d5 = d5;
    }

    public SecondDual6(double value) :
        this(new ForwardDual6(value), new ForwardDual6(0d), new ForwardDual6(0d), new ForwardDual6(0d),
            new ForwardDual6(0d), new ForwardDual6(0d), new ForwardDual6(0d))
    { }

    public double Value => _value.Value;

    /// <summary>
    /// Seeds variable index: its own partial is the constant 1, the others are 0, and _value marks
    /// index as the active direction. For an index outside 0–5, no _dk is set to 1.
    /// </summary>
    public static SecondDual6 Variable(double value, int index)
    {
        var zero = new ForwardDual6(0d);
        var one = new ForwardDual6(1d);
        return new SecondDual6(ForwardDual6.Variable(value, index),
            index == 0 ? one : zero, index == 1 ? one : zero, index == 2 ? one : zero,
            index == 3 ? one : zero, index == 4 ? one : zero, index == 5 ? one : zero);
    }

    public double Hessian(int row, int column)
    {
        var d = First(row);
        return d.Derivative(column);
    }

    public double Gradient(int index) => _value.Derivative(index);

    private ForwardDual6 First(int index) => index switch
    {
        0 => _d0,
        1 => _d1,
        2 => _d2,
        3 => _d3,
        4 => _d4,
        5 => _d5,
        _ => throw new System.ArgumentOutOfRangeException(nameof(index)),
    };

    public static implicit operator SecondDual6(double value) => new(value);

    public static SecondDual6 operator +(SecondDual6 a, SecondDual6 b) =>
        new(a._value + b._value, a._d0 + b._d0, a._d1 + b._d1, a._d2 + b._d2,
            a._d3 + b._d3, a._d4 + b._d4, a._d5 + b._d5);

    public static SecondDual6 operator -(SecondDual6 a, SecondDual6 b) =>
        new(a._value - b._value, a._d0 - b._d0, a._d1 - b._d1, a._d2 - b._d2,
            a._d3 - b._d3, a._d4 - b._d4, a._d5 - b._d5);

    public static SecondDual6 operator -(SecondDual6 a) =>
        new(-a._value, -a._d0, -a._d1, -a._d2, -a._d3, -a._d4, -a._d5);

    /// <summary>
    /// Product rule per partial: ∂(ab) = ∂a·b + a·∂b. With x = Variable(3, 0), x*x has value 9 and
    /// _d0 = 2x, so Gradient(0) is 6 and Hessian(0, 0) is 2.
    /// </summary>
    public static SecondDual6 operator *(SecondDual6 a, SecondDual6 b) =>
        new(a._value * b._value,
            a._d0 * b._value + a._value * b._d0,
            a._d1 * b._value + a._value * b._d1,
            a._d2 * b._value + a._value * b._d2,
            a._d3 * b._value + a._value * b._d3,
            a._d4 * b._value + a._value * b._d4,
            a._d5 * b._value + a._value * b._d5);

    public static SecondDual6 operator /(SecondDual6 a, SecondDual6 b) => a * Reciprocal(b);

    public static SecondDual6 Sqrt(SecondDual6 x)
    {
        var value = ForwardDual6.Sqrt(x._value);
        // Each unary function passes its derivative as a ForwardDual6, so the slope itself carries
        // f'' into the Hessian.
        return Unary(x, value, (ForwardDual6)0.5 / value);
    }

    public static SecondDual6 Log(SecondDual6 x)
    {
        var value = ForwardDual6.Log(x._value);
        return Unary(x, value, (ForwardDual6)1.0 / x._value);
    }

    public static SecondDual6 Pow(SecondDual6 x, double power)
    {
        var value = ForwardDual6.Pow(x._value, power);
        var slope = (ForwardDual6)power * ForwardDual6.Pow(x._value, power - 1.0);
        return Unary(x, value, slope);
    }

    /// <summary>
    /// The caller supplies f, f' and f'' at x; pairing f' with f'' lets the second derivative reach
    /// the Hessian.
    /// </summary>
    public static SecondDual6 Chain(SecondDual6 x, double value, double slope, double curvature) =>
        Unary(x, ForwardDual6.Chain(x._value, value, slope), ForwardDual6.Chain(x._value, slope, curvature));

    private static SecondDual6 Reciprocal(SecondDual6 x)
    {
        var value = (ForwardDual6)1.0 / x._value;
        // d(1/x)/dx = −1/x², built from the reciprocal already computed.
        return Unary(x, value, -value * value);
    }

    /// <summary>
    /// Chain rule: each partial is f'(x) times the input's matching partial.
    /// </summary>
    private static SecondDual6 Unary(SecondDual6 x, ForwardDual6 value, ForwardDual6 slope) =>
        new(value,
            slope * x._d0, slope * x._d1, slope * x._d2,
            slope * x._d3, slope * x._d4, slope * x._d5);
}
