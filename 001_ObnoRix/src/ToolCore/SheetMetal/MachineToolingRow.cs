/*
 * Defines the serializable profile rows for sheet-metal data: thickness entries with their sheet
 * sizes, punches, dies, machine-to-tooling links and measured achievable inside radii. Each row is
 * a data contract whose members are written in a fixed order. SheetSizeList, PunchList and DieList
 * have no DataMember; they only show and edit a list as one string, parsing on set and formatting
 * on get. Classes that own lists reset them in OnDeserializing, because the serializer skips
 * constructors and field initializers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json;

namespace ToolCore.SheetMetal
{
    [DataContract]
    public sealed class SheetSize
    {
        [DataMember(Order = 1)]
        public double WidthMm { get; set; }
        [DataMember(Order = 2)]
        public double LengthMm { get; set; }
        [DataMember(Order = 3)]
        public string Label { get; set; } = "";
    }

    [DataContract]
    public sealed class ThicknessRow
    {
        [DataMember(Order = 1)]
        public string Id { get; set; } = "";
        [DataMember(Order = 2)]
        public bool Enabled { get; set; } = true;
        [DataMember(Order = 3)]
        public string MaterialId { get; set; } = "";
        [DataMember(Order = 4)]
        public double ThicknessMm { get; set; }
        [DataMember(Order = 5)]
        public double ToleranceMm { get; set; }
        [DataMember(Order = 6)]
        public List<SheetSize> SheetSizes { get; set; } = new List<SheetSize>();

        // Machine-table STYLE display/entry: "1500x1000 (label); 2000x1000" <-> List<SheetSize>
        public string SheetSizeList
        {
            // Null lists and null entries are skipped. A 1500 by 1000 size labelled A gives
            // "1500x1000 (A)", and entries are joined with "; " so that the setter can split them
            // again.
            get => string.Join("; ", (SheetSizes ?? new List<SheetSize>()).Where(x => x != null)
                .Select(x => Fmt(x.WidthMm) + "x" + Fmt(x.LengthMm) + (string.IsNullOrWhiteSpace(x.Label) ? "" : " (" + x.Label + ")")));
            set
            {
                var sizes = new List<SheetSize>();
                // Each assignment replaces the whole list. Null reads as empty, and chunks that
                // fail to parse are dropped without error.
                foreach (string chunk in (value ?? "").Split(';'))
                {
                    string item = chunk.Trim();
                    if (item.Length == 0) continue;
                    string label = "";
                    // The label is everything after the first '(', with trailing ')' and spaces
                    // trimmed, so "2000x1000 (big)" gives the label "big" and the dimensions
                    // "2000x1000".
                    int open = item.IndexOf('(');
                    if (open >= 0)
                    {
                        label = item.Substring(open + 1).TrimEnd(')', ' ');
                        item = item.Substring(0, open).Trim();
                    }
                    // Width and length may be split by x, X or *. Exactly two parts must parse in
                    // invariant culture with Float style, so "1500x1000x2" and "1,5x2" are both
                    // dropped.
                    string[] dims = item.Split('x', 'X', '*');
                    if (dims.Length == 2
                        && double.TryParse(dims[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double w)
                        && double.TryParse(dims[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double l))
                        sizes.Add(new SheetSize { WidthMm = w, LengthMm = l, Label = label });
                }
                SheetSizes = sizes;
            }
        }
        /// <summary>
        /// Prints up to three decimals and drops trailing zeros, so 1250.5 shows as "1250.5" and
        /// 1000.0 as "1000". Finer digits do not survive a round trip through SheetSizeList.
        /// </summary>
        private static string Fmt(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Runs before members are read, so a missing SheetSizes element leaves an empty list
        /// rather than null.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) => SheetSizes = new List<SheetSize>();
    }

    [DataContract]
    public sealed class PunchRow
    {
        [DataMember(Order = 1)]
        public string Id { get; set; } = "";
        [DataMember(Order = 2)]
        public bool Enabled { get; set; } = true;
        [DataMember(Order = 3)]
        public string Type { get; set; } = "";
        [DataMember(Order = 4)]
        public double TipRadiusMm { get; set; }
        [DataMember(Order = 5)]
        public double AngleDeg { get; set; }
        [DataMember(Order = 6)]
        public double HeightMm { get; set; }
        [DataMember(Order = 7)]
        public double MaxLoadKnPerM { get; set; }
        [DataMember(Order = 8)]
        public string Source { get; set; } = "";
    }

    [DataContract]
    public sealed class DieRow
    {
        [DataMember(Order = 1)]
        public string Id { get; set; } = "";
        [DataMember(Order = 2)]
        public bool Enabled { get; set; } = true;
        [DataMember(Order = 3)]
        public double VOpeningMm { get; set; }
        [DataMember(Order = 4)]
        public double AngleDeg { get; set; }
        [DataMember(Order = 5)]
        public double ShoulderRadiusMm { get; set; }
        [DataMember(Order = 6)]
        public double MaxLoadKnPerM { get; set; }
        [DataMember(Order = 7)]
        public string Source { get; set; } = "";
    }

    [DataContract]
    public sealed class MachineToolingRow
    {
        [DataMember(Order = 1)]
        public string Id { get; set; } = "";
        [DataMember(Order = 2)]
        public bool Enabled { get; set; } = true;
        [DataMember(Order = 3)]
        public string MachineId { get; set; } = "";
        [DataMember(Order = 4)]
        public List<string> PunchIds { get; set; } = new List<string>();
        [DataMember(Order = 5)]
        public List<string> DieIds { get; set; } = new List<string>();

        // Machine-table STYLE display/entry: "PUNCH-1, PUNCH-2" -> List<string>
        public string PunchList
        {
            // A null list displays as an empty string.
            get => string.Join(", ", PunchIds ?? new List<string>());
            set => PunchIds = SplitIds(value);
        }
        public string DieList
        {
            get => string.Join(", ", DieIds ?? new List<string>());
            set => DieIds = SplitIds(value);
        }
        /// <summary>
        /// Splits on commas or semicolons, trims, and drops blanks, so "P1, ;P2 " gives ["P1",
        /// "P2"]. Case and duplicates are kept.
        /// </summary>
        internal static List<string> SplitIds(string value)
            => (value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            PunchIds = new List<string>();
            DieIds = new List<string>();
        }
    }

    /// <summary>
    /// UnfoldRuleResolver.TryAchievableRadius matches only enabled rows. An empty MaterialId
    /// matches any material, thickness must fall inside the inclusive range, and VOpeningMm must be
    /// within 1e-6 of the request. A row with a specific material is chosen over an any-material
    /// row.
    /// </summary>
    [DataContract]
    public sealed class AchievableRadiusRow
    {
        [DataMember(Order = 1)]
        public string Id { get; set; } = "";
        [DataMember(Order = 2)]
        public bool Enabled { get; set; } = true;
        [DataMember(Order = 3)]
        public string MaterialId { get; set; } = "";
        [DataMember(Order = 4)]
        public double MinimumThicknessMm { get; set; }
        [DataMember(Order = 5)]
        public double MaximumThicknessMm { get; set; }
        [DataMember(Order = 6)]
        public double VOpeningMm { get; set; }
        [DataMember(Order = 7)]
        public double InsideRadiusMm { get; set; }
        [DataMember(Order = 8)]
        public string Source { get; set; } = "";
    }
}
