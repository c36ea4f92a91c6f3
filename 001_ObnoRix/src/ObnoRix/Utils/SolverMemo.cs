using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace ObnoRix.Utils
{
    /// <summary>
    /// Tiny thread-safe LRU keyed by (input fingerprint, document-key). Grasshopper
    /// re-evaluates downstream components for every component between a slider and
    /// them, so a pipeline wired like slider -> MSB_SurfaceFlatten -> panel -> button
    /// runs the solve dozens of times even though nothing geometric changed. Memoising
    /// the sealed outcome (not just the curve map) makes those re-runs free while
    /// keeping the outputs byte-identical.
    /// </summary>
    internal sealed class SolverMemo<TOutcome> where TOutcome : class
    {
        private readonly int _size;
        private readonly object _gate = new object();
        private readonly LinkedList<(string Key, object Extra, TOutcome Value)> _entries
            = new LinkedList<(string, object, TOutcome)>();

        public SolverMemo(int size) { _size = size; }

        /// <summary>
        /// A null key skips both the lookup and the store, so every call solves and nothing is
        /// kept. If solve throws, nothing is stored and the exception reaches the caller.
        /// </summary>
        public TOutcome Get(string key, object extra, Func<TOutcome> solve)
        {
            if (key != null)
            {
                lock (_gate)
                {
                    for (var n = _entries.First; n != null; n = n.Next)
                    {
                        // Extra is compared by reference, so an equal-valued but distinct object
                        // misses. Two null extras match, which makes null mean "valid in any
                        // document".
                        if (n.Value.Key == key && n.Value.Extra == extra)
                        {
                            // Moving the hit to the front keeps the list ordered newest-first, so
                            // RemoveLast always evicts the least recently used entry.
                            _entries.Remove(n);
                            _entries.AddFirst(n);
                            return n.Value.Value;
                        }
                    }
                }
            }

            // Solve outside the lock so distinct inputs never queue behind each other.
            var result = solve();

            if (key != null)
            {
                lock (_gate)
                {
                    // Two threads that both missed on the same key each solve and each insert, so
                    // duplicates can sit in the list. Lookups return the newest one, and the older
                    // copy falls off the tail.
                    _entries.AddFirst((key, extra, result));
                    while (_entries.Count > _size) _entries.RemoveLast();
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Deterministic content fingerprint for a solver request. Reference identity
    /// is useless here — Grasshopper hands us new instances every solve — so the
    /// key is the serialized geometry plus a reflection walk over the rest of the
    /// request. Any unserializable geometry yields a null key, i.e. "always solve".
    /// </summary>
    internal sealed class SolverKey : IDisposable
    {
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        private readonly System.Security.Cryptography.SHA256 _sha = System.Security.Cryptography.SHA256.Create();
        private readonly System.Text.StringBuilder _sb = new System.Text.StringBuilder();
        private bool _failed;

        public SolverKey Geometry(GeometryBase g)
        {
            if (g == null) { _sb.Append("null;"); return this; }
            var bytes = Grasshopper.Kernel.GH_Convert.CommonObjectToByteArray(g);
            // A failed conversion poisons the whole builder. Build then returns null, which turns
            // off memoisation for this request.
            if (bytes == null) { _failed = true; return this; }
            _sb.Append(Convert.ToBase64String(_sha.ComputeHash(bytes))).Append(';');
            return this;
        }

        public SolverKey Curves(System.Collections.Generic.IEnumerable<Curve> curves)
        {
            // The brackets delimit each list, so curves moving from MapCurves to CutCurves change
            // the key even when the hashes stay in the same order.
            _sb.Append('[');
            foreach (var c in curves) Geometry(c);
            _sb.Append(']');
            return this;
        }

        public SolverKey Num(double v) { _sb.Append(v.ToString("R", Inv)).Append(','); return this; }
        /// <summary>
        /// The unit separator ends each text value, so "ab"+"c" and "a"+"bc" cannot collide.
        /// </summary>
        public SolverKey Text(object v) { _sb.Append(Convert.ToString(v, Inv)).Append('\x1f'); return this; }
        public SolverKey Point(Point3d p) => Num(p.X).Num(p.Y).Num(p.Z);
        public SolverKey Vector(Vector3d v) => Num(v.X).Num(v.Y).Num(v.Z);
        public SolverKey Plane(Plane p) => Point(p.Origin).Vector(p.XAxis).Vector(p.YAxis);

        // Folds specs/options without a hand-maintained field list: plain data members
        // (flat, nested value records, lists of primitives or strings) are hashed by
        // name + value, so a new bend-spec property participates in the key automatically.
        // A level cap is only a runaway guard; nesting past it declines to memoise rather
        // than claiming two different option sets are the same.
        public SolverKey Fields(object o) => Fields(o, 0);

        private SolverKey Fields(object o, int depth)
        {
            if (o == null) return Text("null");
            // Depth 0 is the object itself and 1 to 3 are nested structs. A fourth level of
            // nesting marks the whole key as failed instead of silently truncating it.
            if (depth > 3) { _failed = true; return this; }
            foreach (var member in o.GetType().GetMembers(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                // Properties are read only at depth 0. Nested structs contribute public fields
                // only, and indexers are excluded because GetValue would need arguments.
                object v = member is System.Reflection.FieldInfo fi ? fi.GetValue(o)
                    : member is System.Reflection.PropertyInfo pi && depth == 0 && pi.CanRead && pi.GetIndexParameters().Length == 0 ? pi.GetValue(o)
                    : null;
                if (v == null) continue;
                var t = v.GetType();
                if (t.IsPrimitive || t.IsEnum || v is string || v is decimal)
                {
                    // "R" round-trips the double, so values that differ in the last bit give
                    // different keys. The invariant culture keeps the text the same on every
                    // machine.
                    Text(member.Name).Text(v is double d ? d.ToString("R", Inv) : v);
                }
                else if (t.IsValueType)
                {
                    Text(member.Name);
                    Fields(v, depth + 1);
                }
                else if (v is System.Collections.IEnumerable seq && !(v is string))
                {
                    // Only primitive or string items are hashed, with no member name or count.
                    // Items of other types leave no trace in the key.
                    foreach (var item in seq)
                    {
                        if (item == null) continue;
                        if (item.GetType().IsPrimitive || item is string) Text(item);
                    }
                }
                // Reference types other than strings/enumerables (docs, views,
                // delegates) carry identity rather than value — skip them.
            }
            return this;
        }

        public string Build()
        {
            // Hashing the whole accumulated text keeps stored keys at a fixed length however much
            // geometry went in.
            if (_failed) return null;
            return Convert.ToBase64String(_sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(_sb.ToString())));
        }

        public void Dispose() => _sha.Dispose();
    }

    /// <summary>
    /// Memoised entry points over the two standalone solvers. The cached outcome
    /// objects are the same instances the engines already return, so sharing them
    /// across solves relies on them not being mutated downstream.
    /// Memo sizes stay small because each entry keeps a whole outcome alive.
    /// </summary>
    internal static class SheetUnfoldCache
    {
        /// <summary>
        /// Holds four outcomes per solver. A fifth distinct request evicts the least recently used
        /// one.
        /// </summary>
        private static readonly SolverMemo<SheetUnfoldOutcome> Memo = new SolverMemo<SheetUnfoldOutcome>(4);

        public static SheetUnfoldOutcome Run(SheetUnfoldRequest r)
        {
            using (var k = new SolverKey())
            {
                k.Geometry(r.Part).Curves(r.MapCurves).Curves(r.CutCurves)
                 .Num(r.Thickness).Text((int)r.Rule).Num(r.KFactor).Text(r.Material)
                 .Point(r.FixedPoint).Text(r.ProfileMaterial).Plane(r.Target)
                 .Num(r.UnitToMm).Num(r.ModelTolerance).Text(r.UnitName)
                 .Num(r.BendValue).Text(r.SimplifyBends).Text(r.ExcludeForms)
                 .Text(r.CornerTreatment).Text((int)r.Placement).Vector(r.Grain);
                // These points are appended after every fixed field, so a different count of
                // excluded faces changes the key length.
                foreach (var p in r.ExcludeFaces) k.Point(p);
                // The profile's document is the extra key. A result is reused only for the same
                // document instance, or for any request where Profile is null.
                return Memo.Get(k.Build(), r.Profile?.Document,
                    () => SheetMetalUnfoldEngine.Run(r));
            }
        }
    }

    internal static class SurfaceFlattenCache
    {
        private static readonly SolverMemo<SurfaceFlattenOutcome> Memo = new SolverMemo<SurfaceFlattenOutcome>(4);

        public static SurfaceFlattenOutcome Run(SurfaceFlattenRequest r)
        {
            using (var k = new SolverKey())
            {
                k.Geometry(r.Shape).Curves(r.CutCurves).Curves(r.MapCurves)
                 .Num(r.ElementSize).Num(r.Accuracy).Text(r.CutSeams)
                 .Point(r.Origin).Vector(r.Direction).Plane(r.Target)
                 .Num(r.StrainLimitPercent).Text(r.PreserveBoundaryLengths)
                 .Num(r.Thickness).Text((int)r.Face).Num(r.KFactor).Text(r.RollLines).Text(r.AutoCuts)
                 .Fields(r.Material).Text(r.PreserveCorners)
                 .Num(r.UnitToMm).Num(r.ModelTolerance).Text(r.UnitName).Num(r.TimeBudgetSeconds);
                // No document tie: a hit is valid in any document as long as the fingerprint matches.
                return Memo.Get(k.Build(), null, () => SurfaceFlattenPipeline.Run(r));
            }
        }
    }
}
