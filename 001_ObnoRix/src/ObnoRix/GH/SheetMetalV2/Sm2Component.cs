using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ObnoRix.Helps;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;

namespace ObnoRix.GH.SheetMetalV2
{
    // Wire type + base class của mọi component sheet metal mới. Part được truyền
    // dưới dạng JSON trong GH_String, nhưng thao tác trên object.

    /// <summary>Sm2Part value trên canvas — bọc <see cref="SmPart"/>.</summary>
    public sealed class GH_Sm2Part : GH_Goo<SmPart>
    {
        /// <summary>
        /// This holds stored JSON that failed to deserialize and is null when nothing failed. Write
        /// relies on it to save the text back unchanged.
        /// </summary>
        private string _unread;   // JSON không đọc được, giữ nguyên
        private string _why = "";

        public GH_Sm2Part() { }
        public GH_Sm2Part(SmPart part) : base(part) { }

        public override bool IsValid => Value != null;
        public override string IsValidWhyNot
        {
            get
            {
                if (Value != null) return "";
                // An empty part and an unreadable part are reported differently so the user can
                // tell a missing value from bad saved data.
                return _unread != null ? _why : "SM2 Part rỗng";
            }
        }
        public override string TypeName => "SM2 Part";
        public override string TypeDescription => "Chi tiết sheet metal tham số JaldaTec v2 (feature tree + thiết lập uốn).";

        public override IGH_Goo Duplicate()
        {
            // The unread JSON and its error travel with copies, so a duplicated broken value still
            // saves its original text.
            if (Value == null) return new GH_Sm2Part { _unread = _unread, _why = _why };
            // The part is cloned so that downstream edits never change the upstream value.
            return new GH_Sm2Part(Sm2.Clone(Value));
        }

        public override string ToString()
        {
            if (Value != null)
                return string.Format(CultureInfo.InvariantCulture, "SM2 Part '{0}': {1} feature, t = {2:0.###} mm",
                                     Value.Name, Value.Features.Count, Value.Settings.Thickness);
            return _unread != null ? "SM2 Part (không đọc được: " + _why + ")" : "SM2 Part (rỗng)";
        }

        public override bool CastFrom(object source)
        {
            // Only a string or a GH_String is accepted. Any deserialization exception turns into a
            // failed cast instead of a component error.
            string json = source is string s ? s : (source as GH_String)?.Value;
            if (json == null) return false;
            try { Value = SmJson.Deserialize(json); return true; }
            catch { return false; }
        }

        public override bool CastTo<TQ>(ref TQ target)
        {
            // This succeeds only for targets GH_String can be assigned to and only when a part is
            // present. Unread JSON is never handed on as text.
            if (typeof(TQ).IsAssignableFrom(typeof(GH_String)) && Value != null)
            {
                target = (TQ)(object)new GH_String(SmJson.Serialize(Value));
                return true;
            }
            return false;
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The schema marker is always written, even when no json item follows.
            writer.SetInt32("sm2schema", 1);
            if (Value != null)
                writer.SetString("json", SmJson.Serialize(Value));
            else if (_unread != null)
                writer.SetString("json", _unread);   // round-trip giữ JSON không đọc được
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // State is reset first because Read can run on an instance that already held a value
            // or a quarantined string.
            _unread = null; _why = "";
            string json = reader.ItemExists("json") ? reader.GetString("json") : null;
            // A missing json item leaves an empty, non-quarantined value. Read returns true even
            // on a parse failure, so loading the file is never aborted.
            try { Value = json != null ? SmJson.Deserialize(json) : null; }
            catch (Exception ex)
            {
                Value = null; _unread = json; _why = ex.Message;   // quarantine, không mất data
            }
            return true;
        }
    }

    /// <summary>
    /// Base của mọi component SM2: exposure theo <c>Sm2.ExposureOf</c>, mô tả theo ngôn ngữ
    /// hiển thị, prewarm feature-tree trước solve.
    /// </summary>
    public abstract class Sm2Component : LicensedGHComponent
    {
        // Snapshot description/param gốc tiếng Việt; UI hiển thị theo Sm2.Lang,
        // luôn dịch lại từ snapshot.
        private readonly Sm2Text.Original _vi;

        protected Sm2Component(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory)
        {
            // The Vietnamese texts must be captured before Apply overwrites them. Every later
            // translation starts from this snapshot, never from an already translated string.
            _vi = Sm2Text.Capture(this);
            Sm2Text.Apply(this, _vi, Sm2.Lang);   // component mới đặt: theo ngôn ngữ hiện tại
        }

        public override GH_Exposure Exposure => Sm2.ExposureOf(GetType().Name);

        /// <summary>Input port chứa cây Sm2Part (-1 = không prewarm). Component con override.</summary>
        protected virtual int PrewarmInput => -1;

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // The index is bounds-checked against the live inputs, so an override pointing past
            // the registered inputs is ignored and does not throw.
            if (PrewarmInput >= 0 && PrewarmInput < Params.Input.Count)
                Sm2.Prewarm(Params.Input[PrewarmInput].VolatileData.AllData(true)
                    .OfType<GH_Sm2Part>().Select(g => g.Value));
        }

        // Sau khi đọc file, áp lại mô tả theo ngôn ngữ hiện tại.
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            var ok = base.Read(reader);
            // This is reapplied after base.Read, because reading can restore descriptions saved in
            // another language.
            Sm2Text.Apply(this, _vi, Sm2.Lang);
            return ok;
        }
    }

    /// <summary>
    /// Dịch chuỗi mô tả theo ngôn ngữ hiển thị (bảng vi->en/ja trong resource sm2-text.json).
    /// <c>vi</c> trả nguyên; key không có trong bảng trả nguyên.
    /// </summary>
    internal static class Sm2Text
    {
        private static Dictionary<string, (string En, string Ja)> _table;

        /// <summary>
        /// The table loads lazily on first use and is not locked, so concurrent first calls may
        /// each run Load.
        /// </summary>
        internal static IReadOnlyDictionary<string, (string En, string Ja)> Table => _table ?? (_table = Load());

        private static Dictionary<string, (string En, string Ja)> Load()
        {
            var t = new Dictionary<string, (string En, string Ja)>(StringComparer.Ordinal);
            try
            {
                using var s = typeof(Sm2Text).Assembly.GetManifestResourceStream("ObnoRix.sm2-text.json");
                // A missing resource or any of the caught parse or shape errors leaves a partial
                // or empty table, and every lookup then falls back to the Vietnamese text.
                if (s == null) return t;
                using var doc = System.Text.Json.JsonDocument.Parse(s);
                foreach (var p in doc.RootElement.EnumerateObject())
                    t[p.Name] = (p.Value.GetProperty("en").GetString() ?? p.Name,
                                 p.Value.GetProperty("ja").GetString() ?? p.Name);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException || ex is System.IO.IOException
                || ex is KeyNotFoundException || ex is InvalidOperationException) { }
            return t;
        }

        /// <summary>
        /// Any language other than "vi" or "ja" that has a table entry gets English.
        /// </summary>
        internal static string L(string vi, string lang) =>
            lang != "vi" && Table.TryGetValue(vi, out var e) ? (lang == "ja" ? e.Ja : e.En) : vi;

        /// <summary>Snapshot text gốc VI để luôn dịch lại từ nguyên bản.</summary>
        internal sealed class Original
        {
            public string Description = "";
            public List<string> Inputs = new(), Outputs = new();
        }

        internal static Original Capture(IGH_Component c) => new()
        {
            Description = c.Description,
            Inputs = c.Params.Input.Select(p => p.Description).ToList(),
            Outputs = c.Params.Output.Select(p => p.Description).ToList()
        };

        internal static void Apply(IGH_Component c, Original vi, string lang)
        {
            c.Description = L(vi.Description, lang);
            // Both bounds are checked because the number of ports can differ from the snapshot
            // counts. Extra ports keep their current text.
            for (int i = 0; i < c.Params.Input.Count && i < vi.Inputs.Count; i++)
                c.Params.Input[i].Description = L(vi.Inputs[i], lang);
            for (int i = 0; i < c.Params.Output.Count && i < vi.Outputs.Count; i++)
                c.Params.Output[i].Description = L(vi.Outputs[i], lang);
        }
    }
}
