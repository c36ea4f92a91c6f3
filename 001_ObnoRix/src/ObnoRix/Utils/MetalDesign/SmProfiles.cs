/*
 * Resolves which plant sheet-metal profile to use and answers material, stock-thickness,
 * bend-radius and unfold questions against it. Load turns a path, or an empty path via the shared
 * search list, into an SmProfileHandle; every other public method takes that handle or a material
 * built from it. Loaded profiles are cached per full path together with the file's last-write time
 * and size, and the built-in sample is created at most once; both sit behind the one Gate lock.
 * Each answer carries where its numbers came from, such as the profile id, revision, rule id and a
 * sample or provenance flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ToolCore.SheetMetal;

namespace ObnoRix.Utils.MetalDesign
{
    /// <summary>
    /// Load once, carry along everything. Loading a profile is file I/O; doing
    /// it per component trails a hitch behind every change of the shape.
    /// </summary>
    public static class SmProfiles
    {
        /// <summary>
        /// Lazily built sample handle, shared by every caller; only Sample() reads or writes it,
        /// and it does so under Gate.
        /// </summary>
        static SmProfileHandle _sample;

        /// <summary>
        /// Single lock for both _sample and Cache.
        /// </summary>
        static readonly object Gate = new object();

        /// <summary>
        /// Keyed by full path, ignoring case. A hit counts only if both the stored last-write time
        /// and length still match the file on disk.
        /// </summary>
        static readonly Dictionary<string, (DateTime time, long size, SmProfileHandle handle)> Cache =
            new Dictionary<string, (DateTime time, long size, SmProfileHandle handle)>(StringComparer.OrdinalIgnoreCase);

        public static SmProfileHandle Load(string path, out string error)
        {
            error = "";
            // Surrounding spaces and quotes are stripped, so a pasted "C:\x.json" with its quotes
            // becomes a plain path. Null and whitespace become empty, which selects the search
            // path below.
            string p = (path ?? "").Trim().Trim('"');

            if (p.Length == 0)
            {
                // The first candidate that exists is loaded and its result returned as is, even a
                // null with an error. Later candidates are not tried.
                foreach (string candidate in ManufacturingProfileLoader.SearchPaths())
                {
                    if (!string.IsNullOrWhiteSpace(candidate) && System.IO.File.Exists(candidate))
                        return LoadFile(candidate, out error);
                }

                // No shared profile anywhere. Use the sample, and LABEL it as
                // one — never let a guess wear the factory's authority.
                SmProfileHandle sample = Sample();
                // A fresh handle is built around the shared sample document so the Note set here
                // never lands on the cached _sample instance.
                return new SmProfileHandle
                {
                    Document = sample.Document,
                    IsSample = true,
                    Note = "Không tìm thấy hồ sơ xưởng (" + ManufacturingProfileLoader.SharedProfilePath + ") — đang dùng bộ MẪU chưa kiểm.",
                };
            }

            if (!System.IO.File.Exists(p))
            {
                error = "Không có file hồ sơ xưởng: " + p;
                // An explicit path that does not exist is an error. It never falls back to the
                // search list or the sample.
                return null;
            }

            return LoadFile(p, out error);
        }

        static SmProfileHandle Sample()
        {
            // Double-checked creation is not used. Every call takes the lock, so the sample is
            // built exactly once even under concurrent first calls.
            lock (Gate)
            {
                SmProfileHandle h = _sample;
                if (h == null)
                {
                    h = new SmProfileHandle
                    {
                        Document = ToolCore.SheetMetal.SampleProfile.Create(),
                        IsSample = true,
                    };
                    _sample = h;
                }
                return h;
            }
        }

        static SmProfileHandle LoadFile(string path, out string error)
        {
            error = "";
            string full;
            // GetFullPath normalises the key, so relative and absolute spellings of one file share
            // a single cache entry. Malformed paths return null with an error.
            try { full = System.IO.Path.GetFullPath(path); }
            catch (Exception e) { error = "Đường dẫn hồ sơ không hợp lệ: " + e.Message; return null; }

            // Cache on path + last-write: a profile is edited between runs, not
            // often, and re-reading it on every scene change is the hitch.
            System.IO.FileInfo fi = new System.IO.FileInfo(full);

            // The lock covers only the lookup and the store. The loader itself runs outside Gate,
            // so a slow read does not block other callers.
            lock (Gate)
            {
                if (Cache.TryGetValue(full, out var hit) && hit.time == fi.LastWriteTimeUtc && hit.size == fi.Length)
                    return hit.handle;
            }

            var load = ManufacturingProfileLoader.Load(full);
            // An invalid load is never cached, so the next call reads the file again.
            if (!load.Valid || load.Profile == null)
            {
                error = "Hồ sơ xưởng không hợp lệ: " + load.Evidence;
                return null;
            }

            var handle = new SmProfileHandle
            {
                Document = load.Profile,
                SourcePath = full,
                IsSample = SampleProfile.IsSample(load.Profile),
            };

            // Stores under the metadata read before loading. A file edited during the load
            // therefore mismatches on the next call and is reloaded.
            lock (Gate) Cache[full] = (fi.LastWriteTimeUtc, fi.Length, handle);
            return handle;
        }

        static string Key(string s)
        {
            // Matching key: letters and digits only, upper-cased invariantly. For example
            // "sus-304" and "SUS 304" both become "SUS304".
            return new string((s ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        }

        public static SmMaterial FindMaterial(SmProfileHandle profile, string codeOrAlias)
        {
            string key = Key(codeOrAlias);
            // An alias made only of punctuation or spaces can never match anything.
            if (key.Length == 0) return null;

            // Compares the normalised key against id, canonical name and each alias. The first
            // material in profile order that matches wins.
            var row = (profile.Document.Materials ?? new List<MaterialProfile>())
                .Where(m => m != null)
                .FirstOrDefault(m => Key(m.Id) == key || Key(m.CanonicalName) == key || (m.Aliases ?? new List<string>()).Any(a => Key(a) == key));
            if (row == null) return null;

            var material = new SmMaterial
            {
                Id = row.Id,
                Name = string.IsNullOrWhiteSpace(row.CanonicalName) ? row.Id : row.CanonicalName,
                Aliases = row.AliasList,
                DensityKgM3 = row.DensityKgM3,
                TensileMpa = row.TensileMpa,
                YieldMpa = row.YieldMpa,
                ProfileId = profile.Id,
                ProfileRevision = profile.Revision,
                FromSample = profile.IsSample,
            };

            // Only enabled rows for this material id are taken, sorted ascending by thickness.
            // Thickness and tolerance are added together, so index i of the two lists always
            // describes the same stock row.
            foreach (var t in (profile.Document.Thicknesses ?? new List<ThicknessRow>())
                .Where(t => t != null && t.Enabled && string.Equals(t.MaterialId, row.Id, StringComparison.OrdinalIgnoreCase))
                .OrderBy(t => t.ThicknessMm))
            {
                material.StockThicknessMm.Add(t.ThicknessMm);
                material.StockToleranceMm.Add(t.ToleranceMm);
            }

            return material;
        }

        /// <summary>
        /// Returned lazily. Null rows are skipped, but ids themselves are passed through unchanged.
        /// </summary>
        public static IEnumerable<string> MaterialIds(SmProfileHandle profile)
        {
            return (profile.Document.Materials ?? new List<MaterialProfile>())
                .Where(m => m != null)
                .Select(m => m.Id);
        }

        /// <summary>
        /// Is this a thickness the plant actually stocks? A sheet that cannot be
        /// bought is flagged, never silently "fixed" — but `null` means "no stock
        /// table for this material", which is different from "off-stock".
        /// </summary>
        public static bool? IsStockThickness(SmMaterial material, double thicknessMm)
        {
            // An empty stock list gives null ("no table"), not false ("off-stock").
            if (material.StockThicknessMm.Count == 0) return null;

            for (int i = 0; i < material.StockThicknessMm.Count; i++)
            {
                // Tolerance per row, floored at 1e-6 and taken as 0 if the tolerance list is
                // shorter. Example: stock 1.5 with tolerance 0.05 accepts 1.53 and rejects 1.56.
                double tol = Math.Max(i < material.StockToleranceMm.Count ? material.StockToleranceMm[i] : 0, 1e-6);
                if (Math.Abs(material.StockThicknessMm[i] - thicknessMm) <= tol)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Allowed inside radius for a bend, as a RANGE taken from the profile.
        /// </summary>
        public static bool TryRadiusRange(SmProfileHandle profile, string materialId, double thicknessMm, out double minimumMm, out double maximumMm, out string ruleId)
        {
            minimumMm = double.NaN;
            maximumMm = double.NaN;
            ruleId = "";

            // A rule applies when it is enabled, its material is blank (any material) or equal
            // ignoring case, and the thickness lies in range with 1e-9 slack. A maximum of 0 or
            // less means no upper bound. The lowest Priority wins, and ties go to the earlier row.
            var rule = (profile.Document.BendRules ?? new List<BendProfileRow>())
                .Select((r, i) => (r, i))
                .Where(x => x.r != null && x.r.Enabled)
                .Where(x => string.IsNullOrWhiteSpace(x.r.MaterialId) || string.Equals(x.r.MaterialId, materialId ?? "", StringComparison.OrdinalIgnoreCase))
                .Where(x => thicknessMm >= x.r.MinimumThicknessMm - 1e-9 && (x.r.MaximumThicknessMm <= 0 || thicknessMm <= x.r.MaximumThicknessMm + 1e-9))
                .OrderBy(x => x.r.Priority)
                .ThenBy(x => x.i)
                .Select(x => x.r)
                .FirstOrDefault();

            if (rule == null) return false;

            minimumMm = rule.MinimumInsideRadiusMm;
            // A maximum radius of 0 or less means unbounded. Callers get +∞, never 0.
            maximumMm = rule.MaximumInsideRadiusMm > 0 ? rule.MaximumInsideRadiusMm : double.PositiveInfinity;
            ruleId = rule.Id;
            return true;
        }

        /// <summary>
        /// Full unfold resolution, with provenance.
        /// </summary>
        public static SmBendResolution ResolveBend(SmProfileHandle profile, string materialId, double thicknessMm, double insideRadiusMm, double bendAngleDeg, double vOpeningMm = 0)
        {
            // The profile speaks internal bend angle; the component speaks the
            // press-brake opening. 180 - θ is the only conversion, and it lives here.
            UnfoldResolution r = UnfoldRuleResolver.Resolve(profile.Document, new UnfoldQuery(materialId ?? "", thicknessMm, insideRadiusMm, 180 - bendAngleDeg, vOpeningMm));

            // Deduction and Explain are always filled. Rule fields stay at their defaults when no
            // rule matched.
            var res = new SmBendResolution
            {
                Deduction = r.Deduction,
                Explain = r.Explain(),
            };

            if (r.Rule != null)
            {
                res.RuleId = r.Rule.Id;
                res.Method = r.Rule.ResolvedMethod.ToString();
                res.Source = r.Rule.Source ?? "";
                res.RuleRevision = r.Rule.Revision ?? "";
            }

            // Order matters. An unknown result is Unknown even from a sample, and a sample profile
            // outranks the method, so DIN 6935 numbers from a sample still read as SampleProfile.
            if (!r.Known)
                res.Provenance = SmProvenance.Unknown;
            else if (profile.IsSample)
                res.Provenance = SmProvenance.SampleProfile;
            else if (r.Deduction.Method == UnfoldMethod.Din6935)
                res.Provenance = SmProvenance.StandardFormula;
            else
                res.Provenance = SmProvenance.CompanyProfile;

            return res;
        }

        /// <summary>
        /// Display label for each provenance value. Anything not listed, including Unknown, falls
        /// to the default label.
        /// </summary>
        public static string ProvenanceText(SmProvenance p)
        {
            switch (p)
            {
                case SmProvenance.Manual: return "NHẬP TAY — chưa hiệu chỉnh";
                case SmProvenance.StandardFormula: return "CÔNG THỨC CHUẨN (DIN 6935) — chưa hiệu chỉnh theo máy";
                case SmProvenance.BuiltInTable: return "BẢNG DỰNG SẴN (kegaki) — số của xưởng cũ, không có hồ sơ";
                case SmProvenance.CompanyProfile: return "HỒ SƠ XƯỞNG";
                case SmProvenance.SampleProfile: return "HỒ SƠ MẪU — chưa kiểm";
                default: return "không rõ";
            }
        }

        internal static string Fmt(double v, string format = "0.###")
        {
            // Uses the current culture, so 1.5 prints as "1.5" or "1,5" depending on the machine,
            // with at most three decimals.
            return v.ToString(format, System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
