/*
 * Defines the JSON data-contract rows of a manufacturing profile (bend rules, machine capability
 * rows and tonnage formulas) and a loader that finds, parses and checks the profile file.
 * ManufacturingProfileLoader walks SearchPaths in order and deserializes the first file found with
 * DataContractJsonSerializer. It then runs Validate, which appends readable messages to
 * Diagnostics instead of throwing. A result is Valid only when a profile was read and no message
 * was added, so missing files, parse errors and rule errors all surface the same way through
 * Evidence. Validation cross-checks rows against the profile's material ids, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace ToolCore.SheetMetal
{
    /// <summary>
    /// Data-contract deserialization creates objects without running constructors or property
    /// initializers. A file that omits Id, MaterialId or the table fields therefore reads them as
    /// null rather than "", and an omitted Enabled reads as false. The defaults shown apply only to
    /// rows built in code.
    /// </summary>
    [DataContract]
    public sealed class BendProfileRow
    {
        /// <summary>
        /// Gives rows built in code a non-null AllowedSources list.
        /// </summary>
        public BendProfileRow() { AllowedSources = new List<string>(); }
        [DataMember(Order = 1)] public string Id { get; set; } = "";
        [DataMember(Order = 2)] public int Priority { get; set; }
        [DataMember(Order = 3)] public bool Enabled { get; set; } = true;
        [DataMember(Order = 4)] public string MaterialId { get; set; } = "";
        [DataMember(Order = 5)] public double MinimumThicknessMm { get; set; }
        [DataMember(Order = 6)] public double MaximumThicknessMm { get; set; }
        [DataMember(Order = 7)] public double MinimumInsideRadiusMm { get; set; }
        [DataMember(Order = 8)] public double MaximumInsideRadiusMm { get; set; }
        /// <summary>
        /// Validate requires at least one entry here, and every entry must pass TryParseSource.
        /// </summary>
        [DataMember(Order = 9)] public List<string> AllowedSources { get; set; }
        [DataMember(Order = 10)] public string TableFileName { get; set; } = "";
        [DataMember(Order = 11)] public string TablePath { get; set; } = "";
        [DataMember(Order = 12)] public string TableRevision { get; set; } = "";
        /// <summary>
        /// Both K bounds at 0 means no K range. Otherwise Validate requires 0 &lt; min ≤ max &lt;
        /// 1, so 0.3–0.45 passes and 0–0.4 fails.
        /// </summary>
        [DataMember(Order = 13)] public double MinimumKFactor { get; set; }
        [DataMember(Order = 14)] public double MaximumKFactor { get; set; }

        /// <summary>
        /// Comma-joined editing view of AllowedSources that shows a null list as an empty string.
        /// The setter replaces the list with the result of MachineToolingRow.SplitIds. It is not a
        /// DataMember, so it is never written to JSON.
        /// </summary>
        public string AllowedSourceList
        {
            get { return string.Join(", ", AllowedSources ?? new List<string>()); }
            set { AllowedSources = MachineToolingRow.SplitIds(value); }
        }

        /// <summary>
        /// Runs before members are read, because deserialization skips the constructor.
        /// AllowedSources is then an empty list rather than null when the file omits it, and
        /// Validate reports it as required.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { AllowedSources = new List<string>(); }
    }

    /// <summary>
    /// Validate requires MachineId and ToolingId, a known MaterialId, and positive thickness and
    /// radius ranges. It also requires an angle range that may start at 0, a gap range with 0 ≤ min
    /// ≤ max, and, if TonnageFormulaId is set, a formula whose Id matches it ignoring case.
    /// </summary>
    [DataContract]
    public sealed class MachineCapabilityRow
    {
        [DataMember(Order = 1)] public string Id { get; set; } = "";
        [DataMember(Order = 2)] public int Priority { get; set; }
        [DataMember(Order = 3)] public bool Enabled { get; set; } = true;
        [DataMember(Order = 4)] public string MachineId { get; set; } = "";
        [DataMember(Order = 5)] public string ToolingId { get; set; } = "";
        [DataMember(Order = 6)] public string MaterialId { get; set; } = "";
        [DataMember(Order = 7)] public double MinimumThicknessMm { get; set; }
        [DataMember(Order = 8)] public double MaximumThicknessMm { get; set; }
        [DataMember(Order = 9)] public double MinimumInsideRadiusMm { get; set; }
        [DataMember(Order = 10)] public double MaximumInsideRadiusMm { get; set; }
        [DataMember(Order = 11)] public double VOpeningMm { get; set; }
        [DataMember(Order = 12)] public double MaximumTonnageKn { get; set; }
        [DataMember(Order = 13)] public double MaximumBendLengthMm { get; set; }
        [DataMember(Order = 14)] public double MinimumFlangeMm { get; set; }
        [DataMember(Order = 15)] public double MinimumAngleDeg { get; set; }
        [DataMember(Order = 16)] public double MaximumAngleDeg { get; set; }
        [DataMember(Order = 17)] public double MinimumReliefWidthMm { get; set; }
        [DataMember(Order = 18)] public double MinimumReliefDepthMm { get; set; }
        [DataMember(Order = 19)] public double MinimumGapMm { get; set; }
        [DataMember(Order = 20)] public double MaximumGapMm { get; set; }
        [DataMember(Order = 21)] public string TonnageFormulaId { get; set; } = "";
    }

    /// <summary>
    /// Validate requires a known MaterialId, positive thickness and V-opening ranges, a positive
    /// coefficient and safety factor, and a non-blank SourceReference. Because initializers do not
    /// run on deserialization, a file that omits safetyFactor reads it as 0 and fails Validate.
    /// </summary>
    [DataContract]
    public sealed class TonnageFormulaRow
    {
        [DataMember(Order = 1)] public string Id { get; set; } = "";
        [DataMember(Order = 2)] public bool Enabled { get; set; } = true;
        [DataMember(Order = 3)] public string MaterialId { get; set; } = "";
        [DataMember(Order = 4)] public double MinimumThicknessMm { get; set; }
        [DataMember(Order = 5)] public double MaximumThicknessMm { get; set; }
        [DataMember(Order = 6)] public double MinimumVOpeningMm { get; set; }
        [DataMember(Order = 7)] public double MaximumVOpeningMm { get; set; }
        [DataMember(Order = 8)] public double CoefficientKnPerSquareMm { get; set; }
        [DataMember(Order = 9)] public double SafetyFactor { get; set; } = 1;
        [DataMember(Order = 10)] public string SourceReference { get; set; } = "";
    }

    public sealed class ManufacturingProfileLoadResult
    {
        public ManufacturingProfileDocument Profile { get; set; }
        public string SourcePath { get; set; } = "";
        public List<string> Diagnostics { get; } = new List<string>();
        /// <summary>
        /// Evidence is the path alone when there are no diagnostics; otherwise it is the path
        /// followed by the messages joined with " | ", such as "p.json: revision is required. | At
        /// least one bend rule is required."
        /// </summary>
        public bool Valid { get { return Profile != null && Diagnostics.Count == 0; } }
        public string Evidence { get { return Diagnostics.Count == 0 ? SourcePath : SourcePath + ": " + string.Join(" | ", Diagnostics); } }
    }

    public static class ManufacturingProfileLoader
    {
        public const string SupportedSchemaVersion = "1.2";
        public const string LegacySchemaVersion = "1.0";
        /// <summary>
        /// Validate accepts exactly these strings, compared exactly, so "1.2 " or "v1.2" is
        /// refused.
        /// </summary>
        public static readonly string[] AcceptedSchemaVersions = new[] { "1.0", "1.1", "1.2" };
        /// <summary>
        /// Read first by SearchPaths; a blank value is skipped.
        /// </summary>
        public const string EnvironmentVariableName = "ITOOL_SHEET_METAL_PROFILE";
        public const string DefaultFileName = "SheetMetalRelease.manufacturing.json";

        public static string SharedProfilePath
        {
            // Per-user location under LocalApplicationData, in ITool\sheetmetal.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ITool", "sheetmetal", DefaultFileName); }
        }

        public static ManufacturingProfileLoadResult Load(string path)
        {
            var result = new ManufacturingProfileLoadResult { SourcePath = path ?? "" };
            // A blank path or a missing file each add one diagnostic and return with Profile still
            // null.
            if (string.IsNullOrWhiteSpace(path)) { result.Diagnostics.Add("Manufacturing profile path is empty."); return result; }
            if (!File.Exists(path)) { result.Diagnostics.Add("Manufacturing profile file does not exist."); return result; }
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(ManufacturingProfileDocument));
                    result.Profile = serializer.ReadObject(stream) as ManufacturingProfileDocument;
                }
            }
            catch (Exception ex) { result.Diagnostics.Add("Cannot parse manufacturing profile: " + ex.Message); return result; }
            // Only a parsed file reaches Validate. A null document, such as from a file holding
            // just null, is reported there as empty.
            Validate(result.Profile, result.Diagnostics);
            return result;
        }

        /// <summary>
        /// Lazy sequence in priority order: the environment override if non-blank, then the shared
        /// per-user path, then the file beside the application. It is re-evaluated on each
        /// enumeration, so environment changes are picked up.
        /// </summary>
        public static IEnumerable<string> SearchPaths()
        {
            string env = Environment.GetEnvironmentVariable(EnvironmentVariableName) ?? "";
            if (!string.IsNullOrWhiteSpace(env)) yield return env;
            yield return SharedProfilePath;
            yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultFileName);
        }

        public static ManufacturingProfileLoadResult LoadReleaseDefault()
        {
            string first = "";
            foreach (string candidate in SearchPaths())
            {
                // The first non-blank candidate is remembered even if it does not exist, so the
                // fallback below can report it.
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                if (first.Length == 0) first = candidate;
                if (File.Exists(candidate)) return Load(candidate);
            }
            // Reached only when no candidate exists. Loading the first candidate yields a result
            // that names a real search path and carries the "does not exist" diagnostic.
            // SharedProfilePath is never blank, so first is never empty here.
            return Load(first);
        }

        public static string ToJson(ManufacturingProfileDocument profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            using (var stream = new MemoryStream())
            {
                // Uses the same contract Load reads; the serializer writes UTF-8, which is decoded
                // back to text below.
                new DataContractJsonSerializer(typeof(ManufacturingProfileDocument)).WriteObject(stream, profile);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static void Validate(ManufacturingProfileDocument profile, IList<string> diagnostics)
        {
            // Every check appends a message and carries on, so one call reports all problems at
            // once. A null profile gives one message and stops.
            if (diagnostics == null) throw new ArgumentNullException("diagnostics");
            if (profile == null) { diagnostics.Add("Manufacturing profile is empty."); return; }
            // A null SchemaVersion is compared as "", which is never accepted.
            if (Array.IndexOf(AcceptedSchemaVersions, profile.SchemaVersion ?? "") < 0)
                diagnostics.Add("Unsupported schemaVersion '" + profile.SchemaVersion + "'. Expected one of " + string.Join(", ", AcceptedSchemaVersions) + ".");
            if (string.IsNullOrWhiteSpace(profile.ProfileId)) diagnostics.Add("profileId is required.");
            if (string.IsNullOrWhiteSpace(profile.Revision)) diagnostics.Add("revision is required.");
            // A null row passes a null id to ValidateUnique and is reported as a missing id; the
            // row loops below then skip it.
            ValidateUnique(profile.Materials == null ? null : profile.Materials.Select(x => x?.Id), "material", diagnostics);
            ValidateUnique(profile.BendRules == null ? null : profile.BendRules.Select(x => x?.Id), "bend rule", diagnostics);
            ValidateUnique(profile.Machines == null ? null : profile.Machines.Select(x => x?.Id), "machine row", diagnostics);
            ValidateUnique(profile.TonnageFormulas == null ? null : profile.TonnageFormulas.Select(x => x?.Id), "tonnage formula", diagnostics);
            // Material ids used for cross-references are case-insensitive, and blank ids are left
            // out, so a rule pointing at "abc" matches material "ABC".
            var materialIds = new HashSet<string>((profile.Materials ?? new List<MaterialProfile>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id)).Select(x => x.Id), StringComparer.OrdinalIgnoreCase);
            if (materialIds.Count == 0) diagnostics.Add("At least one material row is required.");
            if ((profile.BendRules ?? new List<BendProfileRow>()).Count == 0) diagnostics.Add("At least one bend rule is required.");
            foreach (MaterialProfile material in profile.Materials ?? new List<MaterialProfile>())
                if (material != null && string.IsNullOrWhiteSpace(material.CanonicalName)) diagnostics.Add("Material '" + material.Id + "' requires canonicalName.");
            foreach (BendProfileRow row in profile.BendRules ?? new List<BendProfileRow>())
            {
                if (row == null) continue;
                ValidateRange(row.Id, "thickness", row.MinimumThicknessMm, row.MaximumThicknessMm, true, diagnostics);
                ValidateRange(row.Id, "inside radius", row.MinimumInsideRadiusMm, row.MaximumInsideRadiusMm, true, diagnostics);
                if (!materialIds.Contains(row.MaterialId ?? "")) diagnostics.Add("Bend rule '" + row.Id + "' references unknown materialId '" + row.MaterialId + "'.");
                if (row.AllowedSources == null || row.AllowedSources.Count == 0) diagnostics.Add("Bend rule '" + row.Id + "' requires allowedSources.");
                else if (row.AllowedSources.Any(x => { BendAllowanceSource source; return !TryParseSource(x, out source); })) diagnostics.Add("Bend rule '" + row.Id + "' contains an invalid allowedSources value.");
                // The K range is checked only when either bound is above 0.
                if (row.MinimumKFactor > 0 || row.MaximumKFactor > 0)
                {
                    if (row.MinimumKFactor <= 0
                        || row.MaximumKFactor < row.MinimumKFactor
                        || row.MaximumKFactor >= 1)
                    {
                        diagnostics.Add("Bend rule '" + row.Id + "' has an invalid K-factor range.");
                    }
                }
            }
            foreach (MachineCapabilityRow row in profile.Machines ?? new List<MachineCapabilityRow>())
            {
                if (row == null) continue;
                if (string.IsNullOrWhiteSpace(row.MachineId)) diagnostics.Add("Machine row '" + row.Id + "' requires machineId.");
                if (string.IsNullOrWhiteSpace(row.ToolingId)) diagnostics.Add("Machine row '" + row.Id + "' requires toolingId.");
                if (!materialIds.Contains(row.MaterialId ?? "")) diagnostics.Add("Machine row '" + row.Id + "' references unknown materialId '" + row.MaterialId + "'.");
                ValidateRange(row.Id, "thickness", row.MinimumThicknessMm, row.MaximumThicknessMm, true, diagnostics);
                ValidateRange(row.Id, "inside radius", row.MinimumInsideRadiusMm, row.MaximumInsideRadiusMm, true, diagnostics);
                ValidateRange(row.Id, "angle", row.MinimumAngleDeg, row.MaximumAngleDeg, false, diagnostics);
                // Both gap bounds at 0 pass; a negative minimum or a maximum below the minimum
                // fails.
                if (row.MinimumGapMm < 0 || row.MaximumGapMm < row.MinimumGapMm) diagnostics.Add("Machine row '" + row.Id + "' has an invalid gap range.");
                // A blank TonnageFormulaId means no formula. A set one must match a non-null
                // formula Id, ignoring case.
                if (!string.IsNullOrWhiteSpace(row.TonnageFormulaId) && !(profile.TonnageFormulas ?? new List<TonnageFormulaRow>()).Any(x => x != null && string.Equals(x.Id, row.TonnageFormulaId, StringComparison.OrdinalIgnoreCase)))
                    diagnostics.Add("Machine row '" + row.Id + "' references unknown tonnageFormulaId '" + row.TonnageFormulaId + "'.");
            }
            foreach (TonnageFormulaRow row in profile.TonnageFormulas ?? new List<TonnageFormulaRow>())
            {
                if (row == null) continue;
                if (!materialIds.Contains(row.MaterialId ?? "")) diagnostics.Add("Tonnage formula '" + row.Id + "' references unknown materialId '" + row.MaterialId + "'.");
                ValidateRange(row.Id, "thickness", row.MinimumThicknessMm, row.MaximumThicknessMm, true, diagnostics);
                ValidateRange(row.Id, "V-opening", row.MinimumVOpeningMm, row.MaximumVOpeningMm, true, diagnostics);
                if (row.CoefficientKnPerSquareMm <= 0) diagnostics.Add("Tonnage formula '" + row.Id + "' requires a positive coefficient.");
                if (row.SafetyFactor <= 0) diagnostics.Add("Tonnage formula '" + row.Id + "' requires a positive safetyFactor.");
                if (string.IsNullOrWhiteSpace(row.SourceReference)) diagnostics.Add("Tonnage formula '" + row.Id + "' requires sourceReference approval evidence.");
            }
        }

        private static void ValidateUnique(IEnumerable<string> ids, string type, IList<string> diagnostics)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null sequence reports nothing. Each blank id gives its own message, and each
            // repeat is reported, so "A", "a", "A" yields two duplicate messages.
            foreach (string id in ids ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(id)) diagnostics.Add(type + " id is required.");
                else if (!seen.Add(id)) diagnostics.Add("Duplicate " + type + " id '" + id + "'.");
            }
        }

        private static void ValidateRange(string id, string name, double minimum, double maximum, bool mustBePositive, IList<string> diagnostics)
        {
            // With mustBePositive, the minimum must be above 0, so a thickness range of 0–3 fails.
            // Otherwise the minimum only has to be above −1e-6, so an angle range of 0–180 passes.
            // The maximum must never be below the minimum.
            double low = mustBePositive ? 0 : -0.000001;
            if (minimum <= low || maximum < minimum) diagnostics.Add("Row '" + id + "' has an invalid " + name + " range.");
        }

        /// <summary>
        /// Matching ignores case, and "Unknown" is refused even though it parses, so it cannot count
        /// as an allowed source.
        /// </summary>
        internal static bool TryParseSource(string value, out BendAllowanceSource source)
        {
            // Enum.TryParse also accepts numeric text and comma-joined names, so such text passes
            // whenever the parsed value is not Unknown.
            return Enum.TryParse(value ?? "", true, out source) && source != BendAllowanceSource.Unknown;
        }
    }
}
