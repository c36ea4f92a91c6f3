/*
 * Parses a bend-unfold formula once into an immutable node tree, then evaluates that tree against
 * any number of BendFormulaVariables. TryParse rejects empty or over-long text and hands the rest
 * to a recursive-descent Parser. The Parser accepts numbers, pi, six variable names and eight
 * functions, and caps nesting at MaximumDepth. TryEvaluate walks the tree; division by zero,
 * out-of-domain log or sqrt and non-finite results come back as an error string. Both entry points
 * catch the private FormulaException that carries every message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ToolCore.SheetMetal;

/// <summary>
/// Biến đầu vào của công thức triển khai uốn.
/// </summary>
public readonly struct BendFormulaVariables
{
    /// <summary>
    /// Values are stored as given with no range checks, so zero or negative inputs reach the
    /// formula unchanged.
    /// </summary>
    public BendFormulaVariables(
        double thicknessMm,
        double insideRadiusMm,
        double openingAngleDeg,
        double dinCorrectionK,
        double vOpeningMm)
    {
        ThicknessMm = thicknessMm;
        InsideRadiusMm = insideRadiusMm;
        OpeningAngleDeg = openingAngleDeg;
        DinCorrectionK = dinCorrectionK;
        VOpeningMm = vOpeningMm;
    }

    public double ThicknessMm { get; }
    public double InsideRadiusMm { get; }
    public double OpeningAngleDeg { get; }
    public double DinCorrectionK { get; }
    public double VOpeningMm { get; }

    /// <summary>Góc gập = 180 − góc mở.</summary>
    public double BendAngleDeg => 180.0 - OpeningAngleDeg;
}
/// <summary>
/// Bộ đọc và tính công thức triển khai uốn đã được kiểm an toàn: chỉ cho phép các biến và hàm
/// trong danh sách, giới hạn độ dài/độ sâu và kiểm kết quả hữu hạn, nên không thể thi hành mã tuỳ ý.
/// </summary>
public sealed class BendFormula
{
    /// <summary>
    /// Only parentheses and function calls count toward this limit, through Parser.Enter; unary
    /// signs and '^' recurse without raising the depth.
    /// </summary>
    public const int MaximumDepth = 64;
    /// <summary>
    /// Checked in TryParse, in UTF-16 characters, before any parsing starts.
    /// </summary>
    public const int MaximumLength = 2000;

    /// <summary>
    /// Never null once constructed, since the Parser either returns a node or throws.
    /// </summary>
    private readonly Node _root;

    private BendFormula(Node root, string source)
    {
        _root = root;
        Source = source;
    }

    public string Source { get; }

    /// <summary>
    /// Positions match VariableIndex and VariableNode.Eval: alpha reads BendAngleDeg and beta reads
    /// OpeningAngleDeg. Within this class both arrays feed only error messages; lookup is
    /// case-insensitive, so 'V' and 'v' are the same variable.
    /// </summary>
    public static readonly string[] VariableNames = { "t", "r", "alpha", "beta", "k", "V" };
    public static readonly string[] FunctionNames = { "sin", "cos", "tan", "log", "sqrt", "abs", "min", "max" };

    /// <summary>
    /// Example: "  " fails as empty, and a 2001-character string fails on length without being
    /// parsed. "2*t + r" succeeds, with Source kept as typed. On failure formula is null and error
    /// holds the first problem met.
    /// </summary>
    public static bool TryParse(string expression, out BendFormula formula, out string error)
    {
        formula = null;
        if (string.IsNullOrWhiteSpace(expression))
        {
            error = "Công thức rỗng.";
            return false;
        }

        if (expression.Length > MaximumLength)
        {
            error = "Công thức dài quá " + MaximumLength + " ký tự.";
            return false;
        }

        try
        {
            var parser = new Parser(expression);
            Node root = parser.ParseAll();
            formula = new BendFormula(root, expression);
            error = "";
            return true;
        }
        catch (FormulaException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Example: "t/(r-r)" fails on division by zero, and "sqrt(-1)" fails in CallNode. "10^400"
    /// evaluates to infinity and fails the check below. On failure value is NaN.
    /// </summary>
    public bool TryEvaluate(BendFormulaVariables variables, out double value, out string error)
    {
        try
        {
            value = _root.Eval(variables);
        }
        catch (FormulaException ex)
        {
            value = double.NaN;
            error = ex.Message;
            return false;
        }

        // Catches results that no node rejects, such as overflow in '*' or '^', or NaN from
        // Math.Pow: (-8)^0.5 gives NaN.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            error = "Công thức cho kết quả không hữu hạn.";
            value = double.NaN;
            return false;
        }

        error = "";
        return true;
    }

    private abstract class Node
    {
        /// <summary>
        /// The 'in' modifier passes the struct by readonly reference, so recursion does not copy it
        /// at each node.
        /// </summary>
        public abstract double Eval(in BendFormulaVariables v);
    }

    private sealed class ConstantNode : Node
    {
        private readonly double _value;
        public ConstantNode(double value) { _value = value; }
        public override double Eval(in BendFormulaVariables v) { return _value; }
    }

    private sealed class VariableNode : Node
    {
        private readonly int _index;
        public VariableNode(int index) { _index = index; }
        public override double Eval(in BendFormulaVariables v)
        {
            // Indexes come only from VariableIndex, so they lie in 0 to 5; 5 is handled by the
            // default arm.
            return _index switch
            {
                0 => v.ThicknessMm,
                1 => v.InsideRadiusMm,
                2 => v.BendAngleDeg,
                3 => v.OpeningAngleDeg,
                4 => v.DinCorrectionK,
                _ => v.VOpeningMm,
            };
        }
    }

    private sealed class UnaryNode : Node
    {
        private readonly Node _operand;
        public UnaryNode(Node operand) { _operand = operand; }
        /// <summary>
        /// Only negation builds this node; a unary plus is dropped by the parser.
        /// </summary>
        public override double Eval(in BendFormulaVariables v) { return -_operand.Eval(v); }
    }

    private sealed class BinaryNode : Node
    {
        private readonly char _op;
        private readonly Node _left;
        private readonly Node _right;
        public BinaryNode(char op, Node left, Node right)
        {
            _op = op;
            _left = left;
            _right = right;
        }

        public override double Eval(in BendFormulaVariables v)
        {
            double left = _left.Eval(v);
            double right = _right.Eval(v);
            switch (_op)
            {
                case '+': return left + right;
                case '-': return left - right;
                case '*': return left * right;
                case '/':
                    // Only an exact zero divisor is rejected; a tiny nonzero one can overflow to
                    // infinity, which TryEvaluate then rejects.
                    if (right == 0) { throw new FormulaException("Chia cho 0 trong công thức."); }
                    return left / right;
                // The parser builds BinaryNode only with '+', '-', '*', '/' or '^', so the default
                // arm is power.
                default: return Math.Pow(left, right);
            }
        }
    }

    private sealed class CallNode : Node
    {
        private readonly string _name;
        private readonly Node[] _args;
        public CallNode(string name, Node[] args)
        {
            _name = name;
            _args = args;
        }

        public override double Eval(in BendFormulaVariables v)
        {
            // The parser checks argument counts, so _args[1] exists for min and max. Trigonometric
            // functions take degrees: sin(30) evaluates Math.Sin(π/6) = 0.5.
            double a = _args[0].Eval(v);
            switch (_name)
            {
                case "sin": return Math.Sin(a * Math.PI / 180.0);
                case "cos": return Math.Cos(a * Math.PI / 180.0);
                case "tan": return Math.Tan(a * Math.PI / 180.0);
                case "log":
                    if (a <= 0) { throw new FormulaException("log() cần đối số dương."); }
                    // Base 10: log(100) = 2.
                    return Math.Log10(a);
                case "sqrt":
                    if (a < 0) { throw new FormulaException("sqrt() cần đối số không âm."); }
                    return Math.Sqrt(a);
                case "abs": return Math.Abs(a);
                case "min": return Math.Min(a, _args[1].Eval(v));
                default: return Math.Max(a, _args[1].Eval(v));
            }
        }
    }

    /// <summary>
    /// Never leaves BendFormula: both public entry points catch it and turn its message into the
    /// error string.
    /// </summary>
    private sealed class FormulaException : Exception
    {
        public FormulaException(string message) : base(message) { }
    }

    /// <summary>
    /// Binding from loosest to tightest: sum, product, unary sign, power, primary. Because the sign
    /// sits above power, -2^2 parses as -(2^2) = -4, and 2^-1 is accepted as 0.5.
    /// </summary>
    private sealed class Parser
    {
        private readonly string _text;
        /// <summary>
        /// Index of the next unread character.
        /// </summary>
        private int _pos;
        private int _depth;

        public Parser(string text)
        {
            _text = text;
        }

        /// <summary>
        /// The whole text must be consumed. Example: for "2 3" the parser reads 2, skips the space
        /// and fails on '3' at position 3, since positions are 1-based.
        /// </summary>
        public Node ParseAll()
        {
            Node node = ParseSum();
            SkipSpace();
            if (_pos < _text.Length)
            {
                throw new FormulaException("Ký tự thừa '" + _text[_pos] + "' ở vị trí " + (_pos + 1) + ".");
            }

            return node;
        }

        /// <summary>
        /// Loops rather than recursing, so chains are left-associative: 8-3-2 gives (8-3)-2 = 3.
        /// </summary>
        private Node ParseSum()
        {
            Node node = ParseProduct();
            while (true)
            {
                SkipSpace();
                char op = Peek();
                if (op != '+' && op != '-')
                {
                    return node;
                }

                // Peek returns '\0' at the end of the text, which ends this loop and the one in
                // ParseProduct.
                _pos++;
                node = new BinaryNode(op, node, ParseProduct());
            }
        }

        private Node ParseProduct()
        {
            Node node = ParseUnary();
            while (true)
            {
                SkipSpace();
                char op = Peek();
                if (op != '*' && op != '/')
                {
                    return node;
                }

                _pos++;
                node = new BinaryNode(op, node, ParseUnary());
            }
        }

        private Node ParseUnary()
        {
            // Signs recurse here without Enter, so they stack freely: --t is t and +-t is -t.
            SkipSpace();
            char c = Peek();
            if (c == '-')
            {
                _pos++;
                return new UnaryNode(ParseUnary());
            }

            if (c == '+')
            {
                _pos++;
                return ParseUnary();
            }

            return ParsePower();
        }

        private Node ParsePower()
        {
            // Only one '^' is taken per call; a chain continues through ParseUnary on the right,
            // so 2^3^2 is 2^9 = 512.
            Node node = ParsePrimary();
            SkipSpace();
            if (Peek() != '^')
            {
                return node;
            }

            _pos++;
            // Luỹ thừa kết hợp phải: vế phải nhận cả luỹ thừa tiếp theo.
            return new BinaryNode('^', node, ParseUnary());
        }

        private Node ParsePrimary()
        {
            SkipSpace();
            if (_pos >= _text.Length)
            {
                throw new FormulaException("Công thức kết thúc giữa chừng.");
            }

            char c = _text[_pos];
            if (c == '(')
            {
                // Depth is raised before '(' is consumed and lowered only after the matching ')'.
                Enter();
                _pos++;
                Node node = ParseSum();
                SkipSpace();
                Expect(')');
                _depth--;
                return node;
            }

            if (char.IsDigit(c) || c == '.')
            {
                return ParseNumber();
            }

            if (char.IsLetter(c) || c == '_')
            {
                return ParseIdentifier();
            }

            throw new FormulaException("Ký tự lạ '" + c + "' ở vị trí " + (_pos + 1) + ".");
        }

        /// <summary>
        /// Reads digits and dots greedily, then an exponent only when a digit follows it. Example:
        /// "2e3" gives 2000. "2e" reads 2 and leaves 'e', which ParseAll reports as an extra
        /// character. "1.2.3" fails in double.TryParse.
        /// </summary>
        private Node ParseNumber()
        {
            int start = _pos;
            while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.'))
            {
                _pos++;
            }

            if (_pos < _text.Length && (_text[_pos] == 'e' || _text[_pos] == 'E'))
            {
                int save = _pos;
                _pos++;
                if (_pos < _text.Length && (_text[_pos] == '+' || _text[_pos] == '-'))
                {
                    _pos++;
                }

                if (_pos < _text.Length && char.IsDigit(_text[_pos]))
                {
                    while (_pos < _text.Length && char.IsDigit(_text[_pos]))
                    {
                        _pos++;
                    }
                }
                else
                {
                    _pos = save;
                }
            }

            string text = _text.Substring(start, _pos - start);
            double value;
            // The invariant culture keeps '.' as the decimal separator whatever the machine
            // locale; a lone "." fails here.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw new FormulaException("Số không đọc được: '" + text + "'.");
            }

            return new ConstantNode(value);
        }

        private Node ParseIdentifier()
        {
            int start = _pos;
            while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_'))
            {
                _pos++;
            }

            string name = _text.Substring(start, _pos - start);
            // Matching uses the lowered name, so T, Alpha, PI and SIN are accepted, while messages
            // keep the spelling as typed.
            string lower = name.ToLowerInvariant();

            SkipSpace();
            // A following '(' (after optional whitespace) makes a call: "sin (30)" is a call, and
            // "pi(1)" or "t(2)" fail as unknown functions.
            if (Peek() != '(')
            {
                if (lower == "pi")
                {
                    return new ConstantNode(Math.PI);
                }

                int index = VariableIndex(lower);
                if (index < 0)
                {
                    throw new FormulaException("Biến '" + name + "' không có trong danh sách cho phép (" + string.Join(", ", VariableNames) + ").");
                }

                return new VariableNode(index);
            }

            int arity = FunctionArity(lower);
            if (arity < 0)
            {
                throw new FormulaException("Hàm '" + name + "' không có trong danh sách cho phép (" + string.Join(", ", FunctionNames) + ").");
            }

            // A call counts as one nesting level, like a parenthesis. This Expect cannot fail,
            // because Peek already saw '('.
            Enter();
            Expect('(');
            // Each argument is a full sum, and the count is compared with the arity only after
            // ')'. Example: "min(1)" fails as needing 2 and getting 1.
            var args = new List<Node> { ParseSum() };
            SkipSpace();
            while (Peek() == ',')
            {
                _pos++;
                args.Add(ParseSum());
                SkipSpace();
            }

            Expect(')');
            _depth--;
            if (args.Count != arity)
            {
                throw new FormulaException("Hàm '" + name + "' cần " + arity + " tham số, nhận được " + args.Count + ".");
            }

            return new CallNode(lower, args.ToArray());
        }

        private static int VariableIndex(string lower)
        {
            switch (lower)
            {
                case "t": return 0;
                case "r": return 1;
                case "alpha": return 2;
                case "beta": return 3;
                case "k": return 4;
                case "v": return 5;
                default: return -1;
            }
        }

        /// <summary>
        /// Returns -1 for names that are not allowed; a new function needs an entry here and an arm
        /// in CallNode.Eval.
        /// </summary>
        private static int FunctionArity(string lower)
        {
            switch (lower)
            {
                case "sin":
                case "cos":
                case "tan":
                case "log":
                case "abs":
                case "sqrt":
                    return 1;
                case "min":
                case "max":
                    return 2;
                default:
                    return -1;
            }
        }

        private void Enter()
        {
            // The pre-increment means the check sees the new level, so 64 nested levels pass and
            // the 65th throws.
            if (++_depth > MaximumDepth)
            {
                throw new FormulaException("Công thức lồng sâu quá " + MaximumDepth + " cấp.");
            }
        }

        private char Peek()
        {
            // '\0' marks the end of the text; it matches no operator or bracket, so callers stop
            // there.
            return _pos < _text.Length ? _text[_pos] : '\0';
        }

        private void Expect(char c)
        {
            SkipSpace();
            if (_pos >= _text.Length || _text[_pos] != c)
            {
                throw new FormulaException("Thiếu '" + c + "' ở vị trí " + (_pos + 1) + ".");
            }

            _pos++;
        }

        private void SkipSpace()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
            {
                _pos++;
            }
        }
    }
}
