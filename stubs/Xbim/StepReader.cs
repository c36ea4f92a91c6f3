// Stand-in for the xBIM toolkit: the STEP Part 21 (.ifc) reader behind IfcStore.Open.
using System.Globalization;
using System.Text;

namespace Xbim.Ifc
{
    internal readonly record struct StepRef(int Label);

    internal sealed record StepEnum(string Value);

    internal sealed record StepTyped(string Type, object? Value);

    /// <summary>The derived marker '*'.</summary>
    internal sealed class StepDerived
    {
        public static readonly StepDerived Value = new();
    }

    internal sealed record StepRecord(int Label, string Type, List<object?> Args);

    /// <summary>
    /// Reads the header's FILE_SCHEMA and every "#n = NAME(...);" of the DATA section. Values:
    /// strings (with \X\, \X2\ and \S\ escapes), .ENUM., $, *, numbers (as double), typed values,
    /// lists and #references.
    /// </summary>
    internal sealed class StepReader
    {
        private readonly string _text;
        private int _pos;

        private StepReader(string text) { _text = text; }

        public static (string Schema, Dictionary<int, StepRecord> Records) Read(string text)
        {
            var reader = new StepReader(text);
            var schema = string.Empty;
            var records = new Dictionary<int, StepRecord>();
            var inData = false;
            while (true)
            {
                reader.SkipSpace();
                if (reader._pos >= text.Length) break;
                var c = text[reader._pos];
                if (c == '#')
                {
                    reader._pos++;
                    var label = reader.ReadInteger();
                    reader.Expect('=');
                    reader.SkipSpace();
                    var type = reader.ReadKeyword();
                    var args = reader.ReadList();
                    reader.Expect(';');
                    if (!inData) throw reader.Error("entity outside the DATA section");
                    if (!records.TryAdd(label, new StepRecord(label, type, args)))
                        throw reader.Error($"duplicate entity #{label}");
                    continue;
                }
                var keyword = reader.ReadKeyword();
                switch (keyword)
                {
                    case "ISO-10303-21":
                    case "HEADER":
                    case "ENDSEC":
                    case "END-ISO-10303-21":
                        reader.Expect(';');
                        break;
                    case "DATA":
                        reader.SkipSpace();
                        if (reader.Peek() == '(') reader.ReadList();
                        reader.Expect(';');
                        inData = true;
                        break;
                    default:
                        var headerArgs = reader.ReadList();
                        reader.Expect(';');
                        if (keyword == "FILE_SCHEMA" && headerArgs.Count > 0
                            && headerArgs[0] is List<object?> names && names.Count > 0)
                            schema = names[0] as string ?? string.Empty;
                        break;
                }
            }
            return (schema, records);
        }

        private char Peek() => _pos < _text.Length ? _text[_pos] : '\0';

        private InvalidDataException Error(string what)
        {
            var line = 1 + _text.AsSpan(0, Math.Min(_pos, _text.Length)).Count('\n');
            return new InvalidDataException($"STEP line {line}: {what}.");
        }

        private void SkipSpace()
        {
            while (_pos < _text.Length)
            {
                if (char.IsWhiteSpace(_text[_pos])) _pos++;
                else if (_text[_pos] == '/' && _pos + 1 < _text.Length && _text[_pos + 1] == '*')
                {
                    var end = _text.IndexOf("*/", _pos + 2, StringComparison.Ordinal);
                    if (end < 0) throw Error("unterminated comment");
                    _pos = end + 2;
                }
                else break;
            }
        }

        private void Expect(char c)
        {
            SkipSpace();
            if (Peek() != c) throw Error($"'{c}' expected");
            _pos++;
        }

        private int ReadInteger()
        {
            var start = _pos;
            while (char.IsAsciiDigit(Peek())) _pos++;
            if (!int.TryParse(_text.AsSpan(start, _pos - start), NumberStyles.None, CultureInfo.InvariantCulture, out var value))
                throw Error("entity label expected");
            return value;
        }

        private string ReadKeyword()
        {
            SkipSpace();
            var start = _pos;
            while (char.IsAsciiLetterOrDigit(Peek()) || Peek() == '_' || Peek() == '-') _pos++;
            if (_pos == start) throw Error("keyword expected");
            return _text.Substring(start, _pos - start).ToUpperInvariant();
        }

        private List<object?> ReadList()
        {
            Expect('(');
            var list = new List<object?>();
            SkipSpace();
            if (Peek() == ')') { _pos++; return list; }
            while (true)
            {
                list.Add(ReadValue());
                SkipSpace();
                var c = Peek();
                _pos++;
                if (c == ')') return list;
                if (c != ',') throw Error("',' or ')' expected");
            }
        }

        private object? ReadValue()
        {
            SkipSpace();
            var c = Peek();
            switch (c)
            {
                case '$': _pos++; return null;
                case '*': _pos++; return StepDerived.Value;
                case '#': _pos++; return new StepRef(ReadInteger());
                case '\'': return ReadString();
                case '(': return ReadList();
                case '.':
                    {
                        var end = _text.IndexOf('.', _pos + 1);
                        if (end < 0) throw Error("unterminated enumeration");
                        var value = _text.Substring(_pos + 1, end - _pos - 1).Trim().ToUpperInvariant();
                        _pos = end + 1;
                        return new StepEnum(value);
                    }
                case '"':
                    {
                        var end = _text.IndexOf('"', _pos + 1);
                        if (end < 0) throw Error("unterminated binary");
                        // The text between the quotes is returned as it stands, including the
                        // leading digit that ISO 10303-21 uses to count unused bits, so a binary
                        // value reaches callers as an undecoded hex string.
                        var value = _text.Substring(_pos + 1, end - _pos - 1);
                        _pos = end + 1;
                        return value;
                    }
            }
            if (c == '-' || c == '+' || char.IsAsciiDigit(c))
            {
                var start = _pos;
                _pos++;
                while (char.IsAsciiDigit(Peek()) || Peek() is '.' or 'E' or 'e' or '-' or '+') _pos++;
                if (!double.TryParse(_text.AsSpan(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    throw Error("bad number");
                return number;
            }
            if (char.IsAsciiLetter(c))
            {
                var type = ReadKeyword();
                var inner = ReadList();
                return new StepTyped(type, inner.Count > 0 ? inner[0] : null);
            }
            throw Error($"unexpected '{c}'");
        }

        private string ReadString()
        {
            _pos++;
            var result = new StringBuilder();
            while (true)
            {
                if (_pos >= _text.Length) throw Error("unterminated string");
                var c = _text[_pos++];
                if (c == '\'')
                {
                    if (Peek() == '\'') { result.Append('\''); _pos++; continue; }
                    return result.ToString();
                }
                if (c != '\\') { result.Append(c); continue; }
                if (Starts("\\")) { result.Append('\\'); _pos++; }
                else if (Starts("X2\\"))
                {
                    _pos += 3;
                    var end = _text.IndexOf("\\X0\\", _pos, StringComparison.Ordinal);
                    if (end < 0 || (end - _pos) % 4 != 0) throw Error("bad \\X2\\ escape");
                    for (; _pos < end; _pos += 4)
                        result.Append((char)int.Parse(_text.AsSpan(_pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    _pos = end + 4;
                }
                else if (Starts("X\\"))
                {
                    result.Append((char)int.Parse(_text.AsSpan(_pos + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    _pos += 4;
                }
                else if (Starts("S\\"))
                {
                    result.Append((char)(_text[_pos + 2] + 128));
                    _pos += 3;
                }
                else result.Append('\\');
            }
        }

        private bool Starts(string s) => string.CompareOrdinal(_text, _pos, s, 0, s.Length) == 0;
    }
}
