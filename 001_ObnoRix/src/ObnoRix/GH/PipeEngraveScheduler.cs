/*
 * Prepares and cuts label engravings for pipe Breps, caching results by a key built from the
 * geometry and settings. Update keys each item, prepares missing plans in parallel and waits for
 * them. It also prunes every cache down to the current keys and returns one Entry per item.
 * Cutting happens in CutAll by one of two paths. StartBackground runs it on the thread pool after
 * any cancelled run has drained. CutNow cancels that and cuts while polling for a user cancel.
 * _plans and _planErrors are plain dictionaries written only by Update and Clear, while CutAll
 * writes _cuts and _cutErrors from worker threads, so those two are concurrent.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Geometry;

namespace ObnoRix.GH
{
    /// <summary>Lập kế hoạch và khắc nhãn ống song song, lưu cache theo khoá hình học + cài đặt.</summary>
    internal sealed class PipeEngraveScheduler : IDisposable
    {
        /// <summary>
        /// Called after a background run finishes without being cancelled. It runs on a worker
        /// thread, not the caller's.
        /// </summary>
        private readonly Action _onBackgroundFinished;
        private CancellationTokenSource _cancel;
        private Task _task;
        /// <summary>
        /// Holds a cancelled task that may still be running, so the next background run starts only
        /// after it ends.
        /// </summary>
        private Task _draining;
        private readonly Dictionary<string, PipeLabelEngraver.Plan> _plans = new Dictionary<string, PipeLabelEngraver.Plan>();
        private readonly Dictionary<string, string> _planErrors = new Dictionary<string, string>();
        private readonly ConcurrentDictionary<string, PipeEngraveResult> _cuts = new ConcurrentDictionary<string, PipeEngraveResult>();
        private readonly ConcurrentDictionary<string, string> _cutErrors = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// This is replaced with a fresh counter for each run, so a draining run keeps incrementing
        /// its own counter, not the current one.
        /// </summary>
        private Counter _progress = new Counter();

        internal PipeEngraveScheduler(Action onBackgroundFinished)
        {
            _onBackgroundFinished = onBackgroundFinished;
        }

        /// <summary>
        /// Leaves one core free. With 8 cores it uses 7 workers, and a single core still gets 1.
        /// </summary>
        internal static int Workers => Math.Max(1, Environment.ProcessorCount - 1);

        internal bool Running => _task != null && !_task.IsCompleted;

        /// <summary>
        /// Done is read with Volatile because worker threads increment it with Interlocked.
        /// </summary>
        internal (int, int) Progress => (Volatile.Read(ref _progress.Done), _progress.Total);

        internal List<Entry> Update(IReadOnlyList<NumberedExportItem> items, PipeEngraveSettings settings)
        {
            // A key stays null for any item that fails TryPipe, and that index gets its reason in
            // errors.
            var keys = new string[items.Count];
            var errors = new string[items.Count];
            var missing = new List<(int Index, Brep Pipe, PipeLabelEngraver.LabelText Text)>();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (!TryPipe(item, out var pipe, out var why))
                {
                    errors[i] = why;
                    continue;
                }
                string key = CacheKey(item.Label, pipe, settings);
                keys[i] = key;
                // Keys that already have a plan or a recorded plan error are not prepared again
                // until they are pruned or Clear is called.
                if (_plans.ContainsKey(key) || _planErrors.ContainsKey(key)) continue;
                try
                {
                    // The label text is built serially. If building it throws, the key is still
                    // kept, so the entry reports that message as its error.
                    missing.Add((i, pipe, PipeLabelEngraver.Text(item.Label, settings)));
                }
                catch (Exception ex)
                {
                    _planErrors[key] = ex.Message;
                }
            }

            var prepared = new PipeLabelEngraver.Plan[missing.Count];
            var failures = new string[missing.Count];
            // Each iteration writes only its own slot in prepared or failures, so no locking is
            // needed. The results are merged into the dictionaries afterwards on this thread.
            Parallel.For(0, missing.Count, new ParallelOptions { MaxDegreeOfParallelism = Workers }, k =>
            {
                try
                {
                    prepared[k] = PipeLabelEngraver.Prepare(missing[k].Pipe, missing[k].Text, settings);
                }
                catch (Exception ex)
                {
                    failures[k] = ex.Message;
                }
            });
            for (int j = 0; j < missing.Count; j++)
            {
                string key = keys[missing[j].Index];
                if (prepared[j] != null) _plans[key] = prepared[j];
                else _planErrors[key] = failures[j] ?? "không rõ lỗi";
            }

            // Bỏ cache của các khoá không còn dùng.
            var live = new HashSet<string>(keys.Where(k => k != null));
            foreach (var key in _plans.Keys.Where(k => !live.Contains(k)).ToList()) _plans.Remove(key);
            foreach (var key in _planErrors.Keys.Where(k => !live.Contains(k)).ToList()) _planErrors.Remove(key);
            foreach (var key in _cuts.Keys.Where(k => !live.Contains(k)).ToList()) _cuts.TryRemove(key, out _);
            foreach (var key in _cutErrors.Keys.Where(k => !live.Contains(k)).ToList()) _cutErrors.TryRemove(key, out _);

            return Entries(items.Count, keys, errors);
        }

        private List<Entry> Entries(int count, string[] keys, string[] errors)
        {
            var entries = new List<Entry>(count);
            for (int i = 0; i < count; i++)
            {
                string key = keys[i];
                // Items without a key get an Entry that carries only their TryPipe reason.
                if (key == null)
                {
                    entries.Add(new Entry(i, null, null, null, errors[i]));
                    continue;
                }
                _plans.TryGetValue(key, out var plan);
                _cuts.TryGetValue(key, out var cut);
                // A plan error takes precedence over a cut error for the same key.
                string error = _planErrors.TryGetValue(key, out var planError) ? planError
                    : _cutErrors.TryGetValue(key, out var cutError) ? cutError : null;
                entries.Add(new Entry(i, key, plan, cut, error));
            }
            return entries;
        }

        /// <summary>
        /// Rebuilds the entries from the current caches with the same keys, picking up cuts
        /// finished since the last call. For keyed entries the error is looked up again, while
        /// keyless entries keep their original reason.
        /// </summary>
        internal List<Entry> Refresh(List<Entry> entries) =>
            Entries(entries.Count,
                entries.Select(e => e.Key).ToArray(),
                entries.Select(e => e.Key != null ? null : e.Error).ToArray());

        /// <summary>
        /// Selects entries that have a plan but no cut and no error, keeping one job per key so
        /// items with identical key data are cut once.
        /// </summary>
        private static List<(string Key, PipeLabelEngraver.Plan Plan)> Pending(IEnumerable<Entry> entries) =>
            entries
                .Where(e => e.Key != null && e.Plan != null && e.Cut == null && e.Error == null)
                .Select(e => (e.Key, e.Plan))
                .GroupBy(p => p.Key)
                .Select(g => g.First())
                .ToList();

        internal void StartBackground(IEnumerable<Entry> entries)
        {
            // While a run is active the call is ignored, and these entries wait for a later call.
            if (Running) return;
            var pending = Pending(entries);
            if (pending.Count == 0) return;

            _cancel = new CancellationTokenSource();
            var token = _cancel.Token;
            var counter = new Counter { Total = pending.Count };
            _progress = counter;
            // Chờ lượt khắc trước (đã huỷ) chạy xong rồi mới bắt đầu.
            var previous = _draining != null && !_draining.IsCompleted ? _draining : Task.CompletedTask;
            _draining = null;
            // The continuation runs whatever the outcome of the previous task, then cuts on the
            // default scheduler.
            _task = previous.ContinueWith(_ =>
            {
                try
                {
                    CutAll(pending, token, counter);
                }
                catch (OperationCanceledException) { }
                catch (Exception) { }
                if (!token.IsCancellationRequested) _onBackgroundFinished();
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }

        /// <summary>Khắc ngay các ống còn thiếu; false nếu người dùng huỷ.</summary>
        internal bool CutNow(IEnumerable<Entry> entries, Func<bool> userCancelled)
        {
            // Cancels any background run first. Its task moves to _draining and may still be
            // cutting alongside this call.
            Cancel();
            // Keys cut since the entries were built are filtered out.
            var pending = Pending(entries).Where(p => !_cuts.ContainsKey(p.Key)).ToList();
            var counter = new Counter { Total = pending.Count };
            _progress = counter;
            // Nothing to cut counts as success, and progress shows 0 of 0.
            if (pending.Count == 0) return true;

            using (var cancel = new CancellationTokenSource())
            {
                var task = Task.Run(() => CutAll(pending, cancel.Token, counter));
                // Checks the user cancel callback every 100 ms while the cut runs.
                while (!task.Wait(100))
                {
                    if (userCancelled())
                    {
                        cancel.Cancel();
                        try
                        {
                            // Waits for the run to stop before the using block disposes the token
                            // source it observes.
                            task.Wait();
                        }
                        catch (AggregateException) { }
                        return false;
                    }
                }
                if (task.IsFaulted && task.Exception != null)
                {
                    var error = task.Exception.GetBaseException();
                    // Parallel.ForEach reports cancellation as an OperationCanceledException,
                    // which is returned as a cancel rather than thrown.
                    if (error is OperationCanceledException) return false;
                    throw new InvalidOperationException("Khắc nhãn lỗi: " + error.Message, error);
                }
                return !task.IsCanceled;
            }
        }

        private void CutAll(List<(string Key, PipeLabelEngraver.Plan Plan)> pending, CancellationToken token, Counter counter)
        {
            // When the token is cancelled, Parallel.ForEach stops starting new jobs and throws
            // OperationCanceledException to the caller.
            var options = new ParallelOptions { MaxDegreeOfParallelism = Workers, CancellationToken = token };
            Parallel.ForEach(pending, options, job =>
            {
                // A key already cut by another run is skipped but still counted, so Done can reach
                // Total.
                if (_cuts.ContainsKey(job.Key))
                {
                    Interlocked.Increment(ref counter.Done);
                    return;
                }
                try
                {
                    _cuts[job.Key] = PipeLabelEngraver.Cut(job.Plan);
                }
                catch (Exception ex)
                {
                    // A failing job records its message and the other jobs carry on.
                    _cutErrors[job.Key] = ex.Message;
                }
                Interlocked.Increment(ref counter.Done);
            });
        }

        internal void Cancel()
        {
            _cancel?.Cancel();
            // A still-running task is moved to _draining so the next StartBackground chains after
            // it.
            if (_task != null && !_task.IsCompleted) _draining = _task;
            _task = null;
        }

        internal void Clear()
        {
            Cancel();
            _plans.Clear();
            _planErrors.Clear();
            _cuts.Clear();
            _cutErrors.Clear();
        }

        public void Dispose()
        {
            Cancel();
        }

        internal static bool TryPipe(NumberedExportItem item, out Brep pipe, out string why)
        {
            pipe = null;
            why = null;
            // Empty geometry returns false with a null reason, so the entry has neither a key nor
            // an error.
            if (item.Geometry.Count == 0) return false;
            if (item.Geometry.Count > 1)
            {
                why = $"object gồm {item.Geometry.Count} phần hình học — cần đúng một khối ống";
                return false;
            }
            var geometry = item.Geometry[0];
            // Geometry that is not a Brep, such as an Extrusion, is converted if Rhino can do so.
            var brep = geometry as Brep ?? Brep.TryConvertBrep(geometry);
            if (brep != null && brep.IsValid)
            {
                pipe = brep;
                return true;
            }
            why = geometry switch
            {
                Mesh _ => "object là Mesh — cần Brep/Extrusion khối kín (Mesh không khắc rãnh chính xác được)",
                Curve _ => "object là Curve, không phải khối ống",
                Point _ => "object là Point, không phải khối ống",
                _ => $"object là {geometry.ObjectType} — cần Brep ống khối kín",
            };
            return false;
        }

        /// <summary>
        /// The key combines the label, the settings that affect engraving, the loose bounding box,
        /// the face and edge counts, and a weighted sum of vertex coordinates. Any change in these
        /// leads to a new plan. The different weights make swapped X, Y and Z coordinates give
        /// different sums, and invariant formatting keeps the key the same whatever the culture.
        /// </summary>
        internal static string CacheKey(string label, Brep brep, PipeEngraveSettings s)
        {
            var box = brep.GetBoundingBox(false);
            double vertexSum = 0d;
            foreach (var vertex in brep.Vertices)
                vertexSum += vertex.Location.X * 1.3 + vertex.Location.Y * 1.7 + vertex.Location.Z * 1.9;
            return FormattableString.Invariant(
                $"{label}|{s.TextHeight}|{s.Depth}|{s.StrokeWidth}|{s.EndOffset}|{s.Tolerance}|{box.Min}|{box.Max}|{brep.Faces.Count}|{brep.Edges.Count}|{vertexSum:R}");
        }

        internal sealed record Entry(int Index, string Key, PipeLabelEngraver.Plan Plan, PipeEngraveResult Cut, string Error);

        /// <summary>
        /// This is a class so that Interlocked can increment the Done field by reference while the
        /// counter is shared with worker threads.
        /// </summary>
        private sealed class Counter
        {
            public int Done;
            public int Total;
        }
    }
}
