using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace ObnoRix.Ifc
{
    /// <summary>
    /// The IFC worker writes coordinates in the file's own length unit. This reads that unit (the
    /// LENGTHUNIT of the project's IfcUnitAssignment: an IfcSIUnit with its prefix, or an
    /// IfcConversionBasedUnit such as FOOT) from the STEP text of a .ifc or .ifczip.
    /// </summary>
    internal static class IfcUnits
    {
        static readonly Regex Assignment = new(@"IFCUNITASSIGNMENT\s*\(\s*\(([^)]*)\)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Reference = new(@"#(\d+)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the factor from file units to document units (file unit in metres divided by
        /// targetToMetres, the document unit in metres). A file whose unit cannot be read is taken
        /// as metres, and the note says so; otherwise the note tells the conversion, or is empty
        /// when no scaling is needed.
        /// </summary>
        public static double ScaleToDocument(string path, double targetToMetres, out string note)
        {
            var (fileToMetres, unitName) = LengthUnit(ReadStep(path));
            double scale = (fileToMetres ?? 1.0) / targetToMetres;
            if (fileToMetres == null)
                note = "Không đọc được đơn vị chiều dài của IFC; coi là mét (×" + scale.ToString("G6", CultureInfo.InvariantCulture) + ").";
            else if (Math.Abs(scale - 1.0) > 1e-12)
                note = "Đơn vị IFC " + unitName + " đã đổi sang đơn vị tài liệu (×" + scale.ToString("G6", CultureInfo.InvariantCulture) + ").";
            else
                note = string.Empty;
            return scale;
        }

        static string ReadStep(string path)
        {
            if (!Path.GetExtension(path).Equals(".ifczip", StringComparison.OrdinalIgnoreCase))
                return File.ReadAllText(path);
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".ifc", StringComparison.OrdinalIgnoreCase));
            if (entry == null) return string.Empty;
            using var reader = new StreamReader(entry.Open());
            return reader.ReadToEnd();
        }

        static (double? Metres, string Name) LengthUnit(string step)
        {
            var assignment = Assignment.Match(step);
            if (!assignment.Success) return (null, string.Empty);
            foreach (Match unitRef in Reference.Matches(assignment.Groups[1].Value))
            {
                var unit = Arguments(step, unitRef.Groups[1].Value);
                if (unit == null || !unit.Value.Args.Contains(".LENGTHUNIT.", StringComparer.OrdinalIgnoreCase)) continue;
                if (unit.Value.Type == "IFCSIUNIT")
                    return (SiMetres(unit.Value.Args), string.Join("", unit.Value.Args.Skip(2)).Replace(".", "").Replace("$", "").ToLowerInvariant());
                if (unit.Value.Type == "IFCCONVERSIONBASEDUNIT" && unit.Value.Args.Length > 3)
                {
                    // ConversionFactor is an IfcMeasureWithUnit(value, SI unit).
                    var measure = Arguments(step, unit.Value.Args[3].TrimStart('#'));
                    if (measure == null || measure.Value.Args.Length < 2) return (null, string.Empty);
                    var number = Regex.Match(measure.Value.Args[0], @"[-+]?[0-9]*\.?[0-9]+(?:[eE][-+]?[0-9]+)?");
                    var baseUnit = Arguments(step, measure.Value.Args[1].TrimStart('#'));
                    if (!number.Success || baseUnit == null) return (null, string.Empty);
                    return (double.Parse(number.Value, CultureInfo.InvariantCulture) * SiMetres(baseUnit.Value.Args),
                        unit.Value.Args[2].Trim('\'').ToLowerInvariant());
                }
            }
            return (null, string.Empty);
        }

        /// <summary>IfcSIUnit(Dimensions, UnitType, Prefix, Name): metres per unit from the prefix.</summary>
        static double SiMetres(string[] args)
        {
            string prefix = args.Length > 2 ? args[2].Trim('.').ToUpperInvariant() : "$";
            switch (prefix)
            {
                case "KILO": return 1e3;
                case "HECTO": return 1e2;
                case "DECA": return 1e1;
                case "DECI": return 1e-1;
                case "CENTI": return 1e-2;
                case "MILLI": return 1e-3;
                case "MICRO": return 1e-6;
                case "NANO": return 1e-9;
                default: return 1.0;
            }
        }

        /// <summary>The type and top-level arguments of "#label = TYPE(args);", or null when absent.</summary>
        static (string Type, string[] Args)? Arguments(string step, string label)
        {
            var match = Regex.Match(step, @"#" + label + @"\s*=\s*(\w+)\s*\(([^;]*)\)\s*;", RegexOptions.CultureInvariant);
            if (!match.Success) return null;
            var args = new List<string>();
            int depth = 0, start = 0;
            string text = match.Groups[2].Value;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
                else if (text[i] == ',' && depth == 0)
                {
                    args.Add(text.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            args.Add(text.Substring(start).Trim());
            return (match.Groups[1].Value.ToUpperInvariant(), args.ToArray());
        }
    }
}
