using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using static JaldaTec.Fab.FabCatalog;
using JaldaTec.Kernel.Profiles;
using JaldaTec.Parametric.Geometry;
using JaldaTec.SheetMetal.Engine;
using JaldaTec.SheetMetal.Model;
using Rhino;
using Rhino.Geometry;

namespace ObnoRix.GH.SheetMetalV2
{
    /// <summary>Shared helpers for the v2 sheet-metal components: the session profile, unit conversion, the regen cache and message reporting.</summary>

    internal static class Sm2
    {
        public const string Category = "ObnoRix";

        public const string SubCategory = "Sheet Metal";

        public const string JsonKey = "JaldaTec.SmPart.Json";

        /// <summary>Tab section of each v2 sheet-metal component. Keyed by class name so it never drifts.</summary>

        public static Grasshopper.Kernel.GH_Exposure ExposureOf(string componentClass) => componentClass switch
        {
            "Sm2SettingsComponent" or "Sm2GaugeComponent" or "Sm2ShopProfileComponent" => Grasshopper.Kernel.GH_Exposure.primary,
            "Sm2InsertBendsComponent" or "Sm2BaseFlangeComponent" or "Sm2LoftedBendComponent" or "Sm2RecognizeComponent" or "Sm2EditBendRadiiComponent" => Grasshopper.Kernel.GH_Exposure.secondary,
            "Sm2MiterFlangeComponent" or "Sm2SweptFlangeComponent" or "Sm2EdgeFlangeComponent" or "Sm2FlangeProfileComponent" or "Sm2HemComponent" or "Sm2JogComponent" or "Sm2SketchedBendComponent" => Grasshopper.Kernel.GH_Exposure.tertiary,
            "Sm2BreakCornerComponent" or "Sm2ClosedCornerComponent" or "Sm2CornerReliefComponent" or "Sm2WeldedCornerComponent" => Grasshopper.Kernel.GH_Exposure.quarternary,
            "Sm2FormToolComponent" or "Sm2CrossBreakComponent" or "Sm2CutComponent" or "Sm2MakeFormToolComponent" or "Sm2HoleComponent" or "Sm2VentComponent" or "Sm2GussetComponent" or "Sm2TabSlotComponent" => Grasshopper.Kernel.GH_Exposure.quinary,
            "Sm2EditTreeComponent" or "Sm2EditFeatureComponent" or "Sm2DeconstructComponent" or "Sm2MirrorBodyComponent" or "Sm2FoldComponent" or "Sm2UnfoldComponent" or "Sm2PatternComponent" => Grasshopper.Kernel.GH_Exposure.senary,
            _ => Grasshopper.Kernel.GH_Exposure.septenary,
        };

        public static ToolCore.SheetMetal.ManufacturingProfileDocument Profile => ShopProfile.Current;



        /// <summary>
        /// With no active document, values are treated as already in millimetres.
        /// </summary>
        public static double ToMm => RhinoDoc.ActiveDoc is { } d

         ? RhinoMath.UnitScale(d.ModelUnitSystem, UnitSystem.Millimeters) : 1.0;



        public static double ToDoc => 1.0 / ToMm;



        // Dimensions are posed in millimetres; the document lives in model units. One conversion at every typed input.



        public static bool GetLen(IGH_DataAccess da, int index, ref double value)

        {

            if (!da.GetData(index, ref value)) return false;

            // Only a successful read is scaled, so on false the caller's value is left untouched.
            value *= ToMm;

            return true;

        }



        public static double ToDocLen(double mm) => mm * ToDoc;



        /// <summary>
        /// With a 1 mm model tolerance in a millimetre document, this gives min(1, 0.05) = 0.05.
        /// </summary>
        public static double Tol => Math.Min(RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3, 0.05 / ToMm);   // the model tolerance, capped at 50 µm expressed in document units.

        /// <summary>
        /// Floored at 0.001 mm so a tiny document tolerance never yields a zero-width search.
        /// </summary>
        public static double TolMm => Math.Max(1e-3, Tol * ToMm);

        /// <summary>Deep copy through the JSON round trip: the data-access store shares one instance across reads of the same index.</summary>
        public static SmPart Clone(SmPart p) => SmJson.Deserialize(SmJson.Serialize(p));

        /// <summary>One regen gate across every worker thread; the regen cache is a plain LinkedList+Dictionary and is only touched under this lock.</summary>
        private static readonly object RegenGate = new();

        /// <summary>Value-keyed regen cache, O(1) LRU via LinkedList+Dictionary.</summary>
        private static readonly LinkedList<KeyValuePair<string, RegenResult>> RegenCache = new();
        private static readonly Dictionary<string, LinkedListNode<KeyValuePair<string, RegenResult>>> RegenIndex = new(StringComparer.Ordinal);
        private const int RegenCacheSize = 32;

        /// <summary>Upper bound for the cache capacity when Prewarm grows it to fit a larger design.</summary>
        private const int RegenCacheMax = 512;

        private static int _regenCapacity = RegenCacheSize;

        /// <summary>Regen the given parts on background threads ahead of the main loop so the cache is warm. Idempotent and cheap on a fully-warm cache; per-part failures are swallowed (the main loop reports them).</summary>
        public static int Prewarm(IEnumerable<SmPart> parts)
        {
            var profile = Profile;
            var jobs = new List<(string Json, string Material)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var total = 0;
            foreach (var part in parts)
            {
                if (part is null) continue;
                total++;
                var json = SmJson.Serialize(part);
                // Identical parts serialize to the same JSON and are queued once; total still
                // counts every non-null part so capacity fits the whole design.
                if (!seen.Add(json)) continue;
                var key = RegenKey(json, part.Settings.MaterialName, profile);
                lock (RegenGate) { if (RegenIndex.ContainsKey(key)) continue; }   // already warm.
                jobs.Add((json, part.Settings.MaterialName));
            }
            // Capacity is total plus 8, capped at 512, and never shrinks: for 100 parts it becomes
            // 108.
            lock (RegenGate) { _regenCapacity = Math.Max(_regenCapacity, Math.Min(RegenCacheMax, total + 8)); }   // a larger design stops evicting mid-session.
            // With zero or one job there is nothing to run in parallel, so the return of 0 means
            // no warming was done here.
            if (jobs.Count < 2) return 0;   // nothing to overlap; let the main loop's own path handle a single part.
            // One core is left free for the UI thread; on a single-core machine the minimum of 1
            // still applies.
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1) };
            // Out-of-memory is allowed to escape; every other failure is left for the main loop,
            // which regenerates the part again and reports it.
            Parallel.ForEach(jobs, options, job => { try { Regen(job.Json, job.Material, profile); } catch (Exception ex) when (ex is not OutOfMemoryException) { } });
            return jobs.Count;
        }

        /// <summary>
        /// The key joins density, profile signature and part JSON, so a material density change or
        /// a profile edit misses the cache even when the part is unchanged. An unknown density
        /// contributes an empty segment.
        /// </summary>
        private static string RegenKey(string json, string material, ToolCore.SheetMetal.ManufacturingProfileDocument profile)
            => (CatalogMass.DensityKgM3(material)?.ToString("R", CultureInfo.InvariantCulture) ?? "")
             + "|" + ShopProfile.ShortSignature(profile)
             + "|" + json;

        /// <summary>Regen a kernel part against the session profile; every component reports through this, none constructs a profile.</summary>

        public static RegenResult Regen(SmPart part)

        {

            return Regen(SmJson.Serialize(part), part.Settings.MaterialName, Profile);

        }

        private static RegenResult Regen(string json, string material, ToolCore.SheetMetal.ManufacturingProfileDocument profile)

        {

            var key = RegenKey(json, material, profile);
            lock (RegenGate)
            {
                // A hit moves the node to the front so eviction from the tail stays
                // least-recently-used; the whole lookup and relink happen under the gate because
                // LinkedList and Dictionary are not thread-safe.
                if (RegenIndex.TryGetValue(key, out var cachedNode))
                {
                    RegenCache.Remove(cachedNode);
                    RegenCache.AddFirst(cachedNode);
                    return cachedNode.Value.Value;
                }
            }
            // Regeneration runs outside the lock so workers overlap; the part is rebuilt from the
            // JSON so no caller's instance is shared with the engine.
            var source = SmJson.Deserialize(json);
            var result = JaldaTec.SheetMetal.Engine.Regen.Run(source, profile, null, 1e-6, default, null);
            CatalogMass.Apply(result, source);
            lock (RegenGate)
            {
                // Another thread may have regenerated the same key while this one ran outside the
                // lock; returning the cached instance keeps one shared result per key instead of
                // two equal copies.
                if (RegenIndex.TryGetValue(key, out var racedNode)) return racedNode.Value.Value;   // another thread cached it first: hand out that one instance.
                RegenIndex[key] = RegenCache.AddFirst(new KeyValuePair<string, RegenResult>(key, result));
                // Evicts from the tail, the least recently used entry, until the count is back
                // within capacity; capacity only grows, so a later smaller design keeps the larger
                // bound.
                while (RegenCache.Count > _regenCapacity) { RegenIndex.Remove(RegenCache.Last.Value.Key); RegenCache.RemoveLast(); }
            }
            return result;
        }

        /// <summary>Report a regen's messages on the component, errors first and capped at max, in the designer's own language; returns whether the regen succeeded.</summary>
        public static bool Report(GH_Component c, RegenResult res, int max = 8)
        {
            // OrderBy is stable, so the kernel's order is kept within each level.
            var messages = res.Messages.OrderBy(m => m.Level == MessageLevel.Error ? 0 : m.Level == MessageLevel.Warning ? 1 : 2).ToList();
            var lang = Lang;
            // The overflow remark is added before the capped list and counts only the messages
            // left out.
            if (messages.Count > max)
                c.AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, (messages.Count - max).ToString()
                    + (lang == "ja" ? " 件の他のメッセージ（Deconstruct ▸ Messages）。" : lang == "en" ? " more messages (Deconstruct ▸ Messages)." : " thông báo khác (Deconstruct ▸ Messages)."));
            foreach (var message in messages.Take(max))
                c.AddRuntimeMessage(Level(message.Level), message.Code + ": " + SmMessageCatalog.Display(message.Code, message.Text, lang));
            return res.Ok;
        }

        /// <summary>The designer's language: "en", "ja" or "vi" (the fallback).</summary>
        public static string Lang
        {
            get
            {
                try
                {
                    // A null or unrecognized setting, or a read failure of the listed kinds, falls
                    // back to "vi".
                    var lang = (Data.Language ?? "vi").Trim().ToLowerInvariant();
                    return lang == "en" || lang == "ja" ? lang : "vi";
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) { return "vi"; }
            }
        }

        public const string HostDataKey = "JaldaTec.SmPart";
        private static IReadOnlyDictionary<string, Delegate> _bridge;
        private static bool _bridgeTried;
        private static readonly System.Guid HostPlugInId = new("8F2A6C41-3D57-4E19-9B0E-6C4A1D72F5B3");   // the host plug-in's id.
        private static IReadOnlyDictionary<string, Delegate> Bridge
        {
            get
            {
                // The lookup is attempted once per session; a failed or absent host is cached as
                // null and is not retried.
                if (_bridgeTried) return _bridge;
                _bridgeTried = true;
                try { _bridge = RhinoApp.GetPlugInObject(HostPlugInId) as IReadOnlyDictionary<string, Delegate>; }   // live in-process delegates, never string dispatch.
                catch (Exception ex) when (!(ex is OutOfMemoryException)) { _bridge = null; }
                return _bridge;
            }
        }

        public static bool HasHost => Bridge is not null;
        /// <summary>
        /// Returns null when there is no host, when the delegate is missing, or when it has an
        /// unexpected signature.
        /// </summary>
        public static string ReadHostData(Rhino.DocObjects.ObjectAttributes attributes, string key) => Bridge is not null && Bridge.TryGetValue("ObjectData.Read", out var d) && d is Func<object, string, string> fn ? fn(attributes, key) : null;
        /// <summary>
        /// False means nothing was written: there is no host, or the write delegate is missing or
        /// has the wrong shape.
        /// </summary>
        public static bool WriteHostData(Rhino.DocObjects.ObjectAttributes attributes, string key, string value) { if (Bridge is null || !Bridge.TryGetValue("ObjectData.Write", out var d) || d is not Action<object, string, string> act) return false; act(attributes, key, value); return true; }

        /// <summary>Resolve the sheet JSON from the host's object data; fall back to the legacy UserString when the host holds none.</summary>
        public static string PartJson(Rhino.DocObjects.RhinoObject obj)
        {
            var hostData = ReadHostData(obj.Attributes, HostDataKey);
            // An empty or null host value passes through unchanged so the fallback below takes
            // over; only a non-empty value is resolved.
            var resolved = string.IsNullOrEmpty(hostData) ? hostData : PartPose.Resolve(hostData);
            // Never returns null: a missing UserString yields an empty string.
            return string.IsNullOrEmpty(resolved) ? obj.Attributes.GetUserString(JsonKey) ?? "" : resolved;
        }

        /// <summary>Map a kernel message level onto Grasshopper's.</summary>

        public static GH_RuntimeMessageLevel Level(MessageLevel level) => level switch { MessageLevel.Error => GH_RuntimeMessageLevel.Error, MessageLevel.Warning => GH_RuntimeMessageLevel.Warning, _ => GH_RuntimeMessageLevel.Remark };



        public static bool GetPart(IGH_DataAccess da, int index, out SmPart part)

        {

            part = null;

            GH_Sm2Part goo = null;

            if (!da.GetData(index, ref goo) || goo?.Value is null) return false;

            part = Clone(goo.Value);   // the data-access store shares one instance across reads of the same index; edits would otherwise mutate the upstream batch.

            return true;

        }



        /// <summary>Resolve an edge input to an edge tag: text is taken as the tag itself, a point or curve picks the nearest straight edge of the regenerated part.</summary>

        public static string EdgeTag(GH_Component c, IGH_Goo goo, SmPart part)

        {

            if (goo is null) return null;

            // Whitespace-only text falls through to the geometric hint.
            if (goo is GH_String text && !string.IsNullOrWhiteSpace(text.Value)) return text.Value.Trim();   // a hand-typed tag is a deliberate act.

            var hint = ObnoRix.GH.MetalDesign.SmGh.EdgeHint(goo);

            if (!hint.IsValid) { c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Edge phải là nhãn cạnh (chữ), điểm hoặc curve/cạnh."); return null; }

            // The hint is converted to millimetres to match the kernel. The search radius is ten
            // times the tolerance in millimetres, but never below 0.05 mm.
            var hit = EdgeLocator.Nearest(Regen(part), JaldaTec.Parametric.Geometry.RhinoConvert.ToVec3(hint, ToMm), part.Settings.Thickness, Math.Max(0.05, TolMm * 10.0));

            if (hit is null) c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Không có cạnh thẳng nào của panel gần điểm chỉ cạnh.");

            return hit?.Tag;

        }



        /// <summary>Recover the rigid pose that maps the regenerated body onto the current one by corresponding vertices, translation in millimetres. Null when the bodies already coincide or no pose fits; mismatch is set when they don't correspond.</summary>

        public static double[] PoseFromGeometry(SmPart part, Brep current, out bool mismatch)
        {
            mismatch = false;
            var before = Regen(part);
            var refGeom = before.Ok ? SmBrepBuilder.Folded(before, part.Settings.Thickness, ToDoc, Tol).Breps.FirstOrDefault() : null;
            // A vertex-count difference, or fewer than three vertices, means no frame can fit. A
            // mismatch is only reported when a reference body exists.
            if (refGeom is null || refGeom.Vertices.Count != current.Vertices.Count || refGeom.Vertices.Count < 3) { mismatch = refGeom is not null; return null; }
            var a = refGeom.Vertices.Select(v => v.Location).ToArray();
            var b = current.Vertices.Select(v => v.Location).ToArray();
            var tol = Math.Max(Tol * 10.0, 1e-6);
            // Coincidence here is checked as a set, with any vertex matching any vertex, not by
            // index order.
            if (a.All(p => b.Any(q => p.DistanceTo(q) <= tol))) return null;   // already coincident — applying any pose here would drift it.
            // The vertex farthest from the first one gives the frame's first axis; vertex order
            // must match between the two bodies, because the same indices are read from b.
            var ai = Enumerable.Range(0, a.Length).OrderByDescending(i => a[i].DistanceTo(a[0])).First();   // two corners far apart (in original order)...
            var line = new Line(a[0], a[ai]);
            // The vertex farthest from that line fixes the plane; if every vertex is within tol of
            // the line, no frame can be built.
            var perp = Enumerable.Range(0, a.Length).OrderByDescending(i => line.DistanceTo(a[i], false)).First();   // ...and the most non-collinear corner bound a full frame.
            if (line.DistanceTo(a[perp], false) <= tol) { mismatch = true; return null; }   // degenerate polygon: no engage.
            var from = new Plane(a[0], a[ai] - a[0], a[perp] - a[0]);
            var to = new Plane(b[0], b[ai] - b[0], b[perp] - b[0]);
            var xf = Transform.PlaneToPlane(from, to);
            // Each transformed reference vertex must land on the current vertex with the same
            // index; one miss marks a mismatch rather than returning a partial pose.
            for (var i = 0; i < a.Length; i++) { var q = a[i]; q.Transform(xf); if (q.DistanceTo(b[i]) > tol) { mismatch = true; return null; } }
            var m = new double[16];
            // The 4×4 transform is flattened row by row, so entries 3, 7 and 11 hold the
            // translation.
            for (var r = 0; r < 4; r++) for (var k = 0; k < 4; k++) m[r * 4 + k] = xf[r, k];
            m[3] *= ToMm; m[7] *= ToMm; m[11] *= ToMm;   // translation is a length in millimetres; the rotation entries are dimensionless.
            return m;
        }



        /// <summary>Build the folded body, reporting the builder's problems as warnings.</summary>

        public static Brep Folded(GH_Component c, RegenResult res, SmPart part)

        {

            var built = SmBrepBuilder.Folded(res, part.Settings.Thickness, ToDoc, Tol);

            foreach (var problem in built.Problems) c.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, problem);

            // Only the first body is returned; null when the builder produced none.
            return built.Breps.FirstOrDefault();

        }



        public static void Named(IGH_Param param, params string[] names) => ObnoRix.GH.MetalDesign.SmGh.Named(param, names);
    }
}
