using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JaldaTec.Fab;
using JaldaTec.Kernel.Profiles;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;
using ToolCore.SheetMetal;

namespace JaldaTec.Parametric.Geometry;

/// <summary>
/// The key model for the SheetMetal component's attribute dictionary (its userstrings on the output surface).
/// Only non-empty document fields are written. A sync snapshot records what was stamped on the last pass, so
/// userstrings edited outside the component can be detected and adopted into the part.
/// </summary>
public static class PartAttributes
{
    /// <summary>
    /// Per-call builder for the attribute output: values holds what this pass writes, order keeps
    /// first-insertion order so the output list is stable, and current reads the surface's existing
    /// userstrings.
    /// </summary>
    private sealed class AttributeSet
    {
        public Dictionary<string, string> values;
        public List<string> order;
        public Func<string, string> current;

        /// <summary>
        /// Re-setting a key overwrites its value but keeps its original position in the output
        /// order.
        /// </summary>
        internal void Set(string k, string v)
        {
            if (!values.ContainsKey(k))
            {
                order.Add(k);
            }
            values[k] = v;
        }
        internal string Get(string k)
        {
            // Falls back to the existing userstring, so a sync entry for a key this pass did not
            // set records the value already on the surface.
            return values.TryGetValue(k, out var v) ? v : current(k);
        }
        internal string SyncEntry(string k)
        {
            // Unit separator between key and value; Snapshot splits on its first occurrence, so a
            // key must not contain it while a value may.
            return k + Us + Get(k);
        }
        internal KeyValuePair<string, string> Pair(string k)
        {
            // Only called for keys in order, which Set always adds to values, so the indexer
            // cannot miss.
            return new KeyValuePair<string, string>(k, values[k]);
        }
    }

    public const string JsonKey = "JaldaTec.SmPart.Json";
    public const string FlatKey = "JaldaTec.SmPart.ShowFlat";
    /// <summary>
    /// Snapshot the Identity/Material/Thickness values that SmPart stamped last pass. If current output still matches
    /// this snapshot, no external field/userstring edit exists. Otherwise the differing keys are adopted as edits.
    /// </summary>
    public const string SyncKey = "JaldaTec.SmPart.Sync";
    public const string PartIdKey = "JaldaTec.PartId";
    public const string BendsKey = "JaldaTec.Bends";

    private const string Us = "\u001F";
    private const string Rs = "\u001E";

    /// <summary>
    /// Compose the ordered userstrings of SmPart's attribute output: flat flag, cut-list keys, document fields,
    /// sync snapshot, part id, json and bend count.
    /// </summary>
    public static List<KeyValuePair<string, string>> Compose(SmPart part, RegenResult res, string json, Func<string, string> current, bool? flat)
    {
        if (part == null)
        {
            throw new ArgumentNullException(nameof(part));
        }

        if (current == null)
        {
            throw new ArgumentNullException(nameof(current));
        }

        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        List<string> order = new List<string>();
        AttributeSet state = new AttributeSet();
        state.values = values;
        state.order = order;
        state.current = current;

        if (flat.HasValue)
        {
            // A false flag is written as null rather than "0", so the key is present but carries
            // no value.
            state.Set(FlatKey, flat.Value ? "1" : null);
        }

        if (res?.CutList != null)
        {
            foreach (KeyValuePair<string, string> legacy in res.CutList.ToLegacyKeys())
            {
                state.Set(legacy.Key, legacy.Value);
            }
        }

        // Decided from the snapshot already on the surface, before this pass writes a new one.
        bool synced = Snapshot(state.current(SyncKey)) != null;

        foreach ((string propertyKey, string partKey) in FabKeys.PropertyMap)
        {
            // A missing or empty part property writes nothing, leaving any existing userstring as
            // it is unless the identity clearing below applies.
            if (part.Properties.TryGetValue(propertyKey, out string value) && !string.IsNullOrEmpty(value))
            {
                state.Set(partKey, value);
            }
            else if (synced && Identity.ContainsKey(partKey))
            {
                //Once a snapshot exists, an identity field missing from the part is cleared.
                state.Set(partKey, null);
            }
        }
        // Built after the identity fields are set, so the snapshot holds exactly what this pass
        // stamps; Material and Thickness come from current output because this loop does not set
        // them.
        state.Set(SyncKey, string.Join(Rs, SyncKeys.Select(state.SyncEntry)));

        // These keys follow the snapshot so they always come after it in the output order.
        state.Set(PartIdKey, part.Id);
        state.Set(JsonKey, json);
        if (res?.State != null)
        {
            state.Set(BendsKey, res.State.Bends.Count.ToString(CultureInfo.InvariantCulture));
        }

        return order.Select(state.Pair).ToList();
    }

    /// <summary>Decode the sync snapshot: records separated by RS, each a <c>key␟value</c> pair; null when empty.</summary>
    public static Dictionary<string, string> Snapshot(string raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string item in raw.Split(new[] { Rs }, StringSplitOptions.None))
        {
            int sep = item.IndexOf(Us, StringComparison.Ordinal);
            // sep > 0 skips records without a separator and records with an empty key; a duplicate
            // key keeps its last value.
            if (sep > 0)
            {
                values[item.Substring(0, sep)] = item.Substring(sep + 1);
            }
        }
        return values;
    }

    /// <summary>
    /// Adopt userstring edits made outside the component into the part. Thickness is only accepted as a positive number
    /// that differs from the current one, so neither an empty field nor an unfinished text edit can corrupt the part.
    /// </summary>
    public static bool AdoptExternalEdits(Func<string, string> current, SmPart part, ManufacturingProfileDocument profile)
    {
        if (current == null || part == null)
        {
            return false;
        }

        bool changed = false;
        // Only keys differing from the last snapshot are visited, so an unchanged field never
        // overwrites the part.
        foreach (string key in ExternalEdits(current))
        {
            // Missing and whitespace-only values both become empty, which removes the identity
            // property.
            string value = (current(key) ?? "").Trim();
            if (Identity.TryGetValue(key, out string propertyKey))
            {
                if (value.Length > 0)
                {
                    part.Properties[propertyKey] = value;
                }
                else
                {
                    part.Properties.Remove(propertyKey);
                }
                changed = true;
            }
            else if (key == "JaldaTec.Material")
            {
                // The free-text Material property is dropped so the material name lives only in
                // the settings.
                part.Properties.Remove("Material");
                part.Settings.MaterialName = value;
                // An empty name never resolves, leaving the current allowance material in place.
                string materialId = value.Length == 0 ? null : ProfileMaterials.Resolve(profile, value);
                if (materialId != null)
                {
                    //Only a name this profile actually describes retargets the allowance; any other name is kept as metadata.
                    part.Settings.Allowance.MaterialId = materialId;
                }
                changed = true;
            }
            else if (key == "JaldaTec.Thickness" &&
                     double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double thickness) &&
                     thickness > 0 && Math.Abs(thickness - part.Settings.Thickness) > 1e-9)
            {
                part.Settings.Thickness = thickness;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>Keys whose current value no longer equals the last SmPart snapshot.</summary>
    public static List<string> ExternalEdits(Func<string, string> current)
    {
        Dictionary<string, string> snap = Snapshot(current(SyncKey));
        if (snap == null)
        {
            //No prior snapshot means no external edit.
            return new List<string>();
        }

        // A key absent from the snapshot compares as empty, so a newly non-empty userstring counts
        // as an edit.
        return SyncKeys.Where(k => (snap.TryGetValue(k, out string v) ? v : "") != (current(k) ?? "")).ToList();
    }

    /// <summary>Identity userstring keys and the part property each one maps to.</summary>
    public static readonly IReadOnlyDictionary<string, string> Identity = new Dictionary<string, string>
    {
        ["JaldaTec.Part"] = "PartNumber",
        ["JaldaTec.Qty"] = "Qty",
        ["JaldaTec.Note"] = "Description",
        ["JaldaTec.Finish"] = "Finished",
        ["JaldaTec.Unit"] = "Unit",
    };
    /// <summary>
    /// Identity keys first, then Material and Thickness; the snapshot is written in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> SyncKeys = Identity.Keys.Concat(new[] { "JaldaTec.Material", "JaldaTec.Thickness" }).ToArray();
}
