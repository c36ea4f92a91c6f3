using System.Globalization;

namespace JaldaTec.Kernel.Diagnostics;

/// <summary>Accumulated timing for one labelled operation.</summary>
public sealed class PerfStat
{
    public PerfStat(string source, string label, long count, double totalMs, double maxMs)
    { Source = source; Label = label; Count = count; TotalMs = totalMs; MaxMs = maxMs; }

    public string Source { get; }
    public string Label { get; }
    public long Count { get; }
    public double TotalMs { get; }
    public double MaxMs { get; }
    /// <summary>
    /// 0 with no samples instead of a division by zero.
    /// </summary>
    public double MeanMs => Count == 0 ? 0 : TotalMs / Count;
}

/// <summary>
/// Times a scope and reports it to <see cref="Perf"/>. A struct so a disabled scope allocates
/// nothing — the check is one bool read, cheap enough to leave in the solve loops permanently.
/// </summary>
public readonly struct PerfScope : IDisposable
{
    private readonly string? _label;
    private readonly long _start;

    /// <summary>
    /// A default PerfScope has a null label, and Dispose then records nothing.
    /// </summary>
    internal PerfScope(string label, long start) { _label = label; _start = start; }

    // <see cref="Perf.Enabled"/> gates the <i>scope</i>, not each <see cref="Perf.Record"/>,
    // so a scope opened while disabled is a no-op even if something enables measurement
    // mid-scope — otherwise its elapsed time would land under a label whose count is zero.
    public void Dispose()
    {
        if (_label != null)
            Perf.Record(_label, (System.Diagnostics.Stopwatch.GetTimestamp() - _start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
    }
}

/// <summary>
/// Shared timing for the plugin.
///
/// Measurement only — nothing is transmitted. A slow operation is reported as plain text
/// to whatever sink is registered through <see cref="SetSink"/>.
/// </summary>
public static class Perf
{
    private const string SourcesKey   = "JaldaTec.Perf.Sources";
    private const string EnabledKey   = "JaldaTec.Perf.Enabled";

    // Where status lines go, registered as a plain <c>Action&lt;string&gt;</c>.
    private const string SinkKey      = "JaldaTec.Perf.Sink";

    public static bool Enabled { get; private set; }

    /// <summary>Logical source of the <i>calling</i> assembly, resolved once.</summary>
    public static string SourceName { get; }

    static Perf()
    {
        SourceName = typeof(Perf).Assembly.GetName().Name ?? "?";
        // Registers this assembly's Control under its name; a later copy with the same name
        // replaces the entry.
        Sources()[SourceName] = Control;

        // The master switch is shared too, so turning it on reaches every source in the
        // process rather than only this one.
        Enabled = AppDomain.CurrentDomain.GetData(EnabledKey) is bool b
            ? b
            : Environment.GetEnvironmentVariable("JALDATEC_PERF") == "1";
    }
    /// <summary>
    /// Gate guards Stats. Emit runs outside it, so a slow sink never holds up other recorders.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Acc> Stats = new(StringComparer.Ordinal);
    /// <summary>Log a slow-operation warning when one scope exceeds this many ms. 0 to disable.</summary>
    public static double SlowLogMs { get; set; } = 250.0;

    public static PerfScope Scope(string label)
        => Enabled ? new PerfScope(label, System.Diagnostics.Stopwatch.GetTimestamp()) : default;

    /// <summary>Report a duration measured elsewhere.</summary>
    public static void Record(string label, double ms)
    {
        if (!Enabled) return;
        lock (Gate)
        {
            if (!Stats.TryGetValue(label, out var a)) Stats[label] = a = new Acc();
            a.Count++;
            a.Total += ms;
            if (ms > a.Max) a.Max = ms;
        }
        // Timing is reported against the threshold for each call, not on the running total.
        if (SlowLogMs > 0 && ms >= SlowLogMs)
            Emit($"perf slow: {SourceName} {label} {ms.ToString("0.0", CultureInfo.InvariantCulture)} ms");
    }

    /// <summary>This assembly's own counters. Group a mixed list on <see cref="PerfStat.Source"/>.</summary>
    public static IReadOnlyList<PerfStat> Snapshot()
    {
        lock (Gate) return Stats.Select(kv => new PerfStat(SourceName, kv.Key, kv.Value.Count, kv.Value.Total, kv.Value.Max)).ToList();
    }

    public static void Reset() { lock (Gate) Stats.Clear(); }

    // ---------------------------------------------------------------------------------
    // Host-spanning collection across every registered source.
    // ---------------------------------------------------------------------------------

    /// <summary>Every registered source, this assembly included. Never throws.</summary>
    public static IReadOnlyList<PerfStat> SnapshotAll()
    {
        var all = new List<PerfStat>();
        // Ordinal ordering by source name keeps the output deterministic; rows that are not the
        // exact five-field shape are dropped.
        foreach (var (_, call) in Sources().OrderBy(k => k.Key, StringComparer.Ordinal))
            if (SafeCall(call, "snapshot") is object[][] rows)
                foreach (var r in rows)
                    if (r.Length == 5 && r[0] is string src && r[1] is string lab
                        && r[2] is long c && r[3] is double t && r[4] is double mx)
                        all.Add(new PerfStat(src, lab, c, t, mx));
        return all.OrderByDescending(s => s.TotalMs).ToList();
    }

    public static void SetEnabledAll(bool on)
    {
        // The AppDomain slot is set first so a source that loads later reads the new state in its
        // static constructor.
        AppDomain.CurrentDomain.SetData(EnabledKey, on);
        foreach (var (_, call) in Sources())
            SafeCall(call, on ? "on" : "off");
    }

    public static void ResetAll()
    {
        foreach (var (_, call) in Sources())
            SafeCall(call, "reset");
    }

    /// <summary>Register the status channel for this AppDomain.</summary>
    public static void SetSink(Action<string>? sink) => AppDomain.CurrentDomain.SetData(SinkKey, sink);

    /// <summary>Render a table. Pure, so a test can drive a synthetic collection.</summary>
    public static IReadOnlyList<string> Format(IEnumerable<PerfStat> stats)
    {
        var ci = CultureInfo.InvariantCulture;
        var rows = new List<string>
        {
            $"{"source",-26} {"label",-32} {"count",8} {"total ms",11} {"mean ms",9} {"max ms",9}",
        };
        foreach (var s in stats)
            rows.Add(string.Format(ci, "{0,-26} {1,-32} {2,8} {3,11:0.0} {4,9:0.00} {5,9:0.0}",
                Short(s.Source), s.Label, s.Count, s.TotalMs, s.MeanMs, s.MaxMs));
        return rows;
    }

    // Trim the shared prefix for display only; the source stays fully qualified.
    private static string Short(string source) =>
        source.StartsWith("JaldaTec.", StringComparison.Ordinal) ? source[7..] : source;

    /// <summary>Route a status line to whatever observer is loaded. Silent when there is none.</summary>
    public static void Emit(string line)
    {
        if (AppDomain.CurrentDomain.GetData(SinkKey) is not Action<string> sink) return;
        // Narrow on purpose: an observer's failure must never reach a plugin command,
        // and a fault here would cost the caller the stats it was asking for.
        try { sink(line); } catch (Exception) { }
    }

    // The counters live in each source's own assembly; this is how the others ask them.
    // Only BCL types cross: a verb string in, an object out.
    private static object? Control(string verb)
    {
        switch (verb)
        {
            case "on":
                Enabled = true;
                return null;
            case "off":
                Enabled = false;
                return null;
            case "reset":
                Reset();
                return null;
            case "snapshot":
                // Rows are object arrays of BCL types only, in the field order SnapshotAll checks.
                return Snapshot().Select(s => new object[] { s.Source, s.Label, s.Count, s.TotalMs, s.MaxMs }).ToArray();
            default:
                // Unknown verbs are ignored, so an older copy can be called with a newer verb.
                return null;
        }
    }

    /// <summary>
    /// Isolate one <see cref="Control"/> call. A source that fails must cost nothing — not
    /// abort the <i>other</i> sources behind it in the dictionary.
    /// </summary>
    private static object? SafeCall(Func<string, object?> call, string verb)
    { try { return call(verb); } catch (Exception) { return null; } }

    private static System.Collections.Concurrent.ConcurrentDictionary<string, Func<string, object?>> Sources()
    {
        // Kept in an <see cref="AppDomain"/> slot rather than a static, so every loaded copy
        // of this assembly shares one registry. The values are delegates over BCL types only,
        // so they stay usable from any copy.
        var d = AppDomain.CurrentDomain;
        // Locking the AppDomain object makes creating the registry once atomic across all copies
        // of this assembly.
        lock (d)
            if (d.GetData(SourcesKey) is System.Collections.Concurrent.ConcurrentDictionary<string, Func<string, object?>> existing)
                return existing;
            else { var created = new System.Collections.Concurrent.ConcurrentDictionary<string, Func<string, object?>>(StringComparer.Ordinal); d.SetData(SourcesKey, created); return created; }
    }

    private sealed class Acc { public long Count; public double Total; public double Max; }
}
