/*
 * Records operations, context events, incidents, settings changes and per-application tallies as
 * JSON lines passed to a caller-supplied sink. Public methods mostly turn each call into an Item
 * on a bounded queue and return at once; a single background thread takes items off, keeps the
 * open operations, ring buffers, pending incidents and tallies, and writes the records. Counters,
 * durations, ids, revisions and context generations are updated with Interlocked on the caller's
 * thread, so they can be read without waiting for the queue. Header lines are kept under a lock so
 * reports and late readers get a baseline. Reports, summaries and Drain travel through the same
 * queue, so their answer reflects every item queued before them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SmartInput.Core.Diagnostics;

public sealed class DiagnosticJournal : IDisposable
{
    public const int FormatVersion = 1;
    private readonly Action<string> _sink;
    private readonly Func<long> _now;
    /// <summary>
    /// Divides clock readings into milliseconds. With the default Stopwatch clock at a frequency of
    /// 10,000,000 this is 10,000; a custom clock gets 1, so its readings are taken as milliseconds.
    /// </summary>
    private readonly long _ticksPerMillisecond;
    private readonly DiagnosticJournalLimits _limits;
    private readonly BlockingCollection<Item> _queue;
    private readonly Thread _thread;
    /// <summary>
    /// Last operation id handed out; ids start at 1, which leaves 0 to mean "no operation".
    /// </summary>
    private int _nextOp;
    /// <summary>
    /// Id of the operation begun most recently and not yet ended, or 0; notes, events and incidents
    /// are tagged with it.
    /// </summary>
    private int _current;
    /// <summary>
    /// Bumped by each PublishSettings and each Invalidate, and stamped on operations, incidents and
    /// reports to place them against settings and context changes.
    /// </summary>
    private int _revision;
    private int _contextGeneration;
    private int _incidentIds;
    private int _targetIds;
    /// <summary>
    /// Statistics bumped with Interlocked on either thread and read through the public properties
    /// and the summary.
    /// </summary>
    private long _dropped;
    private long _truncated;
    private long _suppressedIncidents;
    private long _overwrittenOps;
    private long _overwrittenContext;
    private long _coalesced;
    private readonly string _sessionId;
    private readonly DateTimeOffset _startedAt;
    private readonly long _startTicks;
    /// <summary>
    /// The value is a one-element array so Interlocked.Increment can take a ref to its slot, which
    /// a dictionary value cannot provide.
    /// </summary>
    private readonly ConcurrentDictionary<string, long[]> _counters = new();
    private readonly List<Func<string>> _summarySources = new();
    /// <summary>
    /// Clock reading of the last aggregate flush; Tick flushes the repeat counts once more than 30
    /// seconds have passed.
    /// </summary>
    private long _lastRepeatFlush;
    private readonly object _headerGate = new();
    /// <summary>
    /// Session line, latest target line, latest full settings line and later settings differences;
    /// locked by _headerGate because HeaderLines runs on caller threads while the worker replaces
    /// lines.
    /// </summary>
    private readonly List<string> _headerLines = new();
    /// <summary>
    /// Operations begun but not ended, keyed by id and capped by MaxOpenOperations; this and the
    /// fields below are touched only on the worker thread.
    /// </summary>
    private readonly Dictionary<int, OpState> _open = new();
    /// <summary>
    /// Ring buffers of finished operation records and context records; each drops its oldest entry
    /// once it exceeds its limit and counts the loss.
    /// </summary>
    private readonly LinkedList<Entry> _ops = new();
    private readonly LinkedList<Entry> _context = new();
    /// <summary>
    /// Incidents already raised but still collecting the records that follow them, until
    /// IncidentAfter records arrive or their deadline passes.
    /// </summary>
    private readonly List<Pending> _pending = new();
    /// <summary>
    /// Clock reading of the last accepted incident per key; _incidentTimes holds accepted incident
    /// times from the last 60 seconds for the per-minute cap.
    /// </summary>
    private readonly Dictionary<string, long> _incidentLast = new();
    private readonly Dictionary<string, Repeats> _repeats = new();
    private readonly Queue<long> _incidentTimes = new();
    /// <summary>
    /// Last published settings, the baseline for difference lines; it is replaced by each new map,
    /// never edited.
    /// </summary>
    private Dictionary<string, string> _settings = new();
    private const string NoTargetYet = "(no target described yet)";
    private const string OtherApplications = "(other applications)";
    /// <summary>
    /// Tallies keyed by the application named in the latest Target call; once MaxApplications names
    /// exist, further names fold into OtherApplications.
    /// </summary>
    private readonly Dictionary<string, AppTally> _apps = new(StringComparer.Ordinal);
    private string _currentApp = NoTargetYet;
    /// <summary>
    /// Set by every tally touch; Tick writes an apps record only while this is set and the summary
    /// interval has passed.
    /// </summary>
    private bool _appsChanged;
    private long _lastAppsWrite;
    private readonly ConcurrentDictionary<string, DurationStat> _durations = new();
    /// <summary>
    /// Inclusive upper bounds in milliseconds of the latency buckets; with twelve bounds a tally
    /// has thirteen buckets, the last for anything above 5000.
    /// </summary>
    private static readonly long[] LatencyBounds = [1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000];

    public DiagnosticJournal(Action<string> sink, DiagnosticJournalLimits? limits = null, Func<long>? clock = null)
    {
        _sink = sink;
        _limits = limits ?? new();
        _now = clock ?? Stopwatch.GetTimestamp;
        // A custom clock is assumed to count milliseconds, so no conversion is applied.
        _ticksPerMillisecond = clock is null ? Stopwatch.Frequency / 1000L : 1L;
        _startTicks = _now();
        _lastRepeatFlush = _startTicks;
        _lastAppsWrite = _startTicks;
        _startedAt = DateTimeOffset.Now;
        // Local start time to the second plus the process id; a process 4242 started at 14:03:07
        // gets an id ending "-140307-4242".
        _sessionId = _startedAt.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
        // Bounded at QueueCapacity; calls use TryAdd without waiting, so a full queue loses the
        // item and bumps _dropped instead of blocking the caller.
        _queue = new(new ConcurrentQueue<Item>(), _limits.QueueCapacity);
        // A background thread does not keep the process alive, and below-normal priority keeps
        // record writing behind the caller's own work.
        _thread = new Thread(Run) { IsBackground = true, Name = "Fennovo diagnostic journal", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    public string SessionId => _sessionId;
    public DiagnosticDetail Detail => _limits.Detail;
    public int Revision => Volatile.Read(ref _revision);
    public int ContextGeneration => Volatile.Read(ref _contextGeneration);
    public int CurrentOperation => Volatile.Read(ref _current);
    public long Dropped => Interlocked.Read(ref _dropped);
    public long Truncated => Interlocked.Read(ref _truncated);
    public long SuppressedIncidents => Interlocked.Read(ref _suppressedIncidents);
    public long OverwrittenOperations => Interlocked.Read(ref _overwrittenOps);

    public IReadOnlyList<string> HeaderLines()
    {
        // Returns a copy taken under the lock so callers can enumerate it while the worker
        // replaces header lines.
        lock (_headerGate) return [.. _headerLines];
    }

    /// <summary>
    /// Each source is called on the worker thread whenever a summary or report is built; an
    /// exception is replaced by placeholder text.
    /// </summary>
    public void AddSummarySource(Func<string> describe) => _summarySources.Add(describe);

    public void Count(string name)
        => Interlocked.Increment(ref _counters.GetOrAdd(name, _ => new long[1])[0]);

    public long CounterValue(string name)
        => _counters.TryGetValue(name, out var c) ? Interlocked.Read(ref c[0]) : 0L;

    /// <summary>
    /// Raw clock reading meant to be passed back as RecordDuration's start.
    /// </summary>
    public long Timestamp => _now();

    /// <summary>
    /// Measures from the start reading to now, clamping a negative span to 0. The maximum is raised
    /// by a compare-and-swap loop: if another thread stores 9 while this one holds 7, this thread
    /// rereads, sees 9 is not below 7, and stops.
    /// </summary>
    public void RecordDuration(string name, long startTimestamp)
    {
        var ticks = Math.Max(0L, _now() - startTimestamp);
        var d = _durations.GetOrAdd(name, _ => new DurationStat());
        Interlocked.Increment(ref d.Count);
        Interlocked.Add(ref d.TotalTicks, ticks);
        long observed;
        do
        {
            observed = Interlocked.Read(ref d.MaxTicks);
        }
        while (observed < ticks && Interlocked.CompareExchange(ref d.MaxTicks, ticks, observed) != observed);
    }

    /// <summary>
    /// Converts totals to milliseconds: with 10,000 ticks per millisecond, 250,000 total ticks over
    /// 5 calls give a mean of 5 ms. Unknown names or zero counts return zeros, which avoids
    /// dividing by zero.
    /// </summary>
    public (long Count, double MeanMilliseconds, double MaxMilliseconds) DurationValue(string name)
    {
        if (!_durations.TryGetValue(name, out var d) || Interlocked.Read(ref d.Count) <= 0L)
            return (0L, 0d, 0d);
        return (
            Interlocked.Read(ref d.Count),
            Interlocked.Read(ref d.TotalTicks) / (double)_ticksPerMillisecond / Interlocked.Read(ref d.Count),
            Interlocked.Read(ref d.MaxTicks) / (double)_ticksPerMillisecond);
    }

    /// <summary>
    /// The id is assigned and made current on the caller's thread; the item carries the current
    /// settings revision and context generation. Pairs alternate key and value.
    /// </summary>
    public int BeginOperation(string name, params object[] pairs)
    {
        var id = Interlocked.Increment(ref _nextOp);
        Volatile.Write(ref _current, id);
        Enqueue(new Item { Kind = Kind.Begin, Op = id, Name = name, Pairs = pairs, Rev = Revision, Ctx = ContextGeneration }, false);
        return id;
    }

    /// <summary>
    /// The worker ignores the stage when the operation is no longer open, for example after it
    /// ended or was abandoned.
    /// </summary>
    public void Stage(int op, string stage, string? detail = null)
        => Enqueue(new Item { Kind = Kind.Stage, Op = op, Name = stage, Text = detail }, false);

    public void Note(string area, string text)
    {
        // An Environment note containing this text is only counted and never queued.
        if (area == "Environment" && text.Contains("Dispatching probe request", StringComparison.Ordinal))
        {
            Count("environment.probe.dispatch");
            return;
        }

        // The worker attaches the note to the current operation if it is still open, otherwise it
        // becomes a context record.
        Enqueue(new Item { Kind = Kind.Note, Op = CurrentOperation, Name = area, Text = text }, false);
    }

    public void EndOperation(int op, string outcome, params object[] pairs)
    {
        Enqueue(new Item { Kind = Kind.End, Op = op, Name = outcome, Pairs = pairs }, false);
        // Stale completions must not erase the operation that has since begun.
        Interlocked.CompareExchange(ref _current, 0, op);
    }

    /// <summary>
    /// Returns the new generation; the matching "inval" context record carries it along with the
    /// reason and the current operation id.
    /// </summary>
    public int Invalidate(string reason, params object[] pairs)
    {
        var generation = Interlocked.Increment(ref _contextGeneration);
        Count("invalidate." + reason);
        Enqueue(new Item { Kind = Kind.Context, Name = "inval", Text = reason, Pairs = pairs, Ctx = generation, Op = CurrentOperation }, false);
        return generation;
    }

    /// <summary>
    /// Stamped with the current context generation and operation id at call time, not when the
    /// worker handles it.
    /// </summary>
    public void Event(string name, params object[] pairs)
        => Enqueue(new Item { Kind = Kind.Context, Name = name, Pairs = pairs, Ctx = ContextGeneration, Op = CurrentOperation }, false);

    /// <summary>
    /// Duplicate and rate checks happen on the worker in BeginIncident, so the caller cannot tell
    /// whether the incident will be written.
    /// </summary>
    public void Incident(string key, string reason, params object[] pairs)
        => Enqueue(new Item { Kind = Kind.Incident, Name = key, Text = reason, Pairs = pairs, Op = CurrentOperation }, force: false);

    /// <summary>
    /// Same-key calls merge into one aggregate record counting them and keeping the latest sample,
    /// written at the next flush.
    /// </summary>
    public void Repeated(string key, string sample)
        => Enqueue(new Item { Kind = Kind.Repeat, Name = key, Text = sample }, false);

    /// <summary>
    /// Target ids count separately from operation ids; the worker makes this application the one
    /// later tallies are charged to.
    /// </summary>
    public int Target(string application, params object[] pairs)
    {
        var id = Interlocked.Increment(ref _targetIds);
        Enqueue(new Item { Kind = Kind.Target, Op = id, Name = application, Pairs = pairs, Ctx = ContextGeneration }, force: true);
        return id;
    }

    /// <summary>
    /// Tallies go to whichever application is current when the worker processes the item, not when
    /// the caller made the call.
    /// </summary>
    public void Tally(string name) => Enqueue(new Item { Kind = Kind.Tally, Name = name }, false);
    public void TallyLatency(string name, long milliseconds) => Enqueue(new Item { Kind = Kind.Latency, Name = name, Value = milliseconds }, false);
    public void TallyFact(string name, string value) => Enqueue(new Item { Kind = Kind.Fact, Name = name, Text = value }, false);

    public void WriteApplicationSummary(string reason)
        => Enqueue(new Item { Kind = Kind.Apps, Text = reason }, force: true);

    /// <summary>
    /// The values are copied so later changes by the caller do not alter the record, and Ctx is
    /// reused as the full flag: 1 forces a complete settings line.
    /// </summary>
    public int PublishSettings(string label, IReadOnlyDictionary<string, string> values, bool full = false)
    {
        var revision = Interlocked.Increment(ref _revision);
        Enqueue(new Item { Kind = Kind.Settings, Name = label, Rev = revision, Payload = new Dictionary<string, string>(values), Ctx = full ? 1 : 0 }, force: true);
        return revision;
    }

    public void StartSession(IReadOnlyDictionary<string, string> environment)
        => Enqueue(new Item { Kind = Kind.Session, Payload = new Dictionary<string, string>(environment) }, force: true);

    /// <summary>
    /// Completes once the worker reaches the sync item, which means every earlier item has been
    /// processed; false if the queue was full or the wait timed out.
    /// </summary>
    public bool Drain(TimeSpan timeout)
    {
        var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!_queue.TryAdd(new Item { Kind = Kind.Sync, Payload = gate }))
            return false;
        return gate.Task.Wait(timeout);
    }

    /// <summary>
    /// The clock, revision and generation are taken now, but the rings are read when the worker
    /// reaches the item. A full queue yields a small error record at once.
    /// </summary>
    public Task<string> CaptureReport(string? expected, string? label = null)
    {
        var source = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var accepted = _queue.TryAdd(new Item
        {
            Kind = Kind.Report,
            Name = label ?? "problem",
            Text = expected,
            Payload = source,
            Mono = _now(),
            Rev = Revision,
            Ctx = ContextGeneration
        });
        if (!accepted)
            source.TrySetResult("{\"t\":\"report\",\"error\":\"queue full\"}");
        return source.Task;
    }

    public Task<string> Summarize()
    {
        var source = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A full queue answers immediately with plain text instead of a summary.
        if (!_queue.TryAdd(new Item { Kind = Kind.Summary, Payload = source, Mono = _now() }))
            source.TrySetResult("summary unavailable: queue full");
        return source.Task;
    }

    /// <summary>
    /// Queues a final summary, which writes pending incidents, the application tallies and a
    /// summary record, then waits up to two seconds for it. CompleteAdding lets the worker loop end
    /// once the queue is empty, and Join gives it two more seconds.
    /// </summary>
    public void Dispose()
    {
        try
        {
            var gate = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (_queue.TryAdd(new Item { Kind = Kind.Summary, Payload = gate, Mono = _now(), Name = "final" }))
                gate.Task.Wait(TimeSpan.FromSeconds(2));
        }
        catch (Exception)
        {
        }

        _queue.CompleteAdding();
        _thread.Join(TimeSpan.FromSeconds(2));
    }

    private void Enqueue(Item item, bool force = false)
    {
        // Stamping here records when the caller acted, not when the worker gets to it; Item is a
        // struct, so `with` yields a stamped copy.
        var stamped = item.Mono == 0 ? item with { Mono = _now() } : item;
        bool accepted;
        try { accepted = _queue.TryAdd(stamped); }
        catch (InvalidOperationException) { accepted = false; }   // Disposed concurrently
        if (!accepted)
            Interlocked.Increment(ref _dropped);
    }

    private void Run()
    {
        try
        {
            // IsCompleted becomes true only after CompleteAdding and the queue is empty, so items
            // queued before Dispose are still processed.
            while (!_queue.IsCompleted)
            {
                // The 500 ms wait means Tick still runs about twice a second on an idle queue, so
                // deadlines and periodic flushes fire without new items.
                if (_queue.TryTake(out var item, 500))
                {
                    try { Process(item); }
                    catch (Exception)
                    {
                        // An item whose processing throws is counted as dropped and the loop
                        // continues with the next one.
                        Interlocked.Increment(ref _dropped);
                    }
                }

                Tick();
            }
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void Tick()
    {
        var now = _now();

        // Walks backwards so RemoveAt does not shift entries still to be visited; an expired
        // incident is written with whatever after-records it has.
        for (var i = _pending.Count - 1; i >= 0; i--)
            if (now >= _pending[i].Deadline)
            {
                WriteIncident(_pending[i]);
                _pending.RemoveAt(i);
            }

        if (_repeats.Count > 0 && (now - _lastRepeatFlush) / _ticksPerMillisecond > 30000)
            FlushRepeats();

        if (_appsChanged && (now - _lastAppsWrite) / _ticksPerMillisecond >= (long)_limits.ApplicationSummaryInterval.TotalMilliseconds)
            WriteApplications("periodic", now);
    }

    private void Process(Item item)
    {
        switch (item.Kind)
        {
            case Kind.Begin:
                // At the cap, the open operation with the earliest start is finished as
                // "abandoned" with no end fields to make room.
                if (_open.Count >= _limits.MaxOpenOperations)
                {
                    var oldest = _open.Values.MinBy(state => state.Start)!;
                    _open.Remove(oldest.Id);
                    FinishOperation(oldest, item.Mono, "abandoned", new());
                }

                _open[item.Op] = new OpState
                {
                    Id = item.Op,
                    Start = item.Mono,
                    Name = item.Name,
                    Rev = item.Rev,
                    Ctx = item.Ctx,
                    Fields = Pairs(item.Pairs)
                };
                break;

            case Kind.Stage:
                if (_open.TryGetValue(item.Op, out var staged))
                    staged.Stages.Add(Cut($"[\"{Escape(item.Name)}\",{Ms(item.Mono - staged.Start)},\"{Escape(Field(item.Text))}\"]"));
                break;

            case Kind.Note:
                if (_open.TryGetValue(item.Op, out var noted))
                {
                    // Each operation keeps at most MaxNotesPerOperation notes; extra ones are only
                    // counted and reported as notesDropped.
                    if (noted.Notes.Count < _limits.MaxNotesPerOperation)
                        noted.Notes.Add(NoteField(item.Name + ": " + item.Text));
                    else
                        noted.NotesDropped++;
                }
                else
                {
                    AddContext(item.Mono, $"{{\"t\":\"note\",\"ms\":{Ms(item.Mono - _startTicks)},\"area\":\"{Escape(item.Name)}\",\"text\":\"{Escape(NoteField(item.Text))}\"}}", "note");
                }

                break;

            case Kind.End:
                // An end for an unknown id, such as one already abandoned, is ignored.
                if (_open.Remove(item.Op, out var ended))
                    FinishOperation(ended, item.Mono, item.Name, Pairs(item.Pairs));
                break;

            case Kind.Context:
            {
                var extra = new StringBuilder();
                // Context records carry milliseconds since session start and the generation; op
                // and reason appear only when present.
                extra.Append("{\"t\":\"").Append(Escape(item.Name)).Append("\",\"ms\":").Append(Ms(item.Mono - _startTicks))
                    .Append(",\"ctx\":").Append(item.Ctx.ToString(CultureInfo.InvariantCulture));
                if (item.Op != 0)
                    extra.Append(",\"op\":").Append(item.Op.ToString(CultureInfo.InvariantCulture));
                if (item.Text is not null)
                    extra.Append(",\"reason\":\"").Append(Escape(Field(item.Text))).Append('"');
                AppendPairs(extra, Pairs(item.Pairs));
                extra.Append('}');
                AddContext(item.Mono, extra.ToString(), item.Name);
                break;
            }

            case Kind.Incident:
                BeginIncident(item);
                break;

            case Kind.Repeat:
                // The first occurrence fixes First; each later one bumps Count, moves Last and
                // replaces the sample.
                if (!_repeats.TryGetValue(item.Name, out var repeats))
                    _repeats[item.Name] = repeats = new Repeats { First = item.Mono };
                repeats.Count++;
                repeats.Last = item.Mono;
                repeats.Sample = Field(item.Text);
                break;

            case Kind.Settings:
                PublishSettingsLine(item);
                break;

            case Kind.Session:
            {
                // The session line goes into the header, replacing any earlier one.
                var pairs = ((Dictionary<string, string>)item.Payload!).Select(p => p).ToList();
                var line = new StringBuilder();
                line.Append("{\"t\":\"session\",\"v\":").Append(FormatVersion)
                    .Append(",\"session\":\"").Append(Escape(_sessionId))
                    .Append("\",\"started\":\"").Append(_startedAt.ToString("o", CultureInfo.InvariantCulture))
                    .Append("\",\"clock\":\"ms since start (monotonic)\"")
                    .Append(",\"detail\":\"").Append(_limits.Detail == DiagnosticDetail.Full ? "full" : "incidents").Append('"');
                AppendPairs(line, pairs);
                line.Append('}');
                WriteHeader(line.ToString(), "session");
                break;
            }

            case Kind.Report:
                ((TaskCompletionSource<string>)item.Payload!).TrySetResult(BuildReport(item));
                break;

            case Kind.Summary:
                // Repeats are flushed first so their aggregate records precede the summary and its
                // counts.
                FlushRepeats();
                var summaryDetail = BuildSummary(item.Mono);
                // The final summary writes pending incidents without waiting for more
                // after-records, then the tallies and a closing summary record.
                if (item.Name == "final")
                {
                    foreach (var pending in _pending)
                        WriteIncident(pending);
                    _pending.Clear();
                    WriteApplications("final", item.Mono);
                    Write("{\"t\":\"summary\",\"final\":true,\"text\":\"" + Escape(summaryDetail) + "\"}");
                }
                ((TaskCompletionSource<string>)item.Payload!).TrySetResult(summaryDetail);
                break;

            case Kind.Sync:
                ((TaskCompletionSource<bool>)item.Payload!).TrySetResult(true);
                break;

            case Kind.Target:
            {
                var pairs = Pairs(item.Pairs);
                var line = new StringBuilder();
                line.Append("{\"t\":\"target\",\"tid\":").Append(item.Op.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"ms\":").Append(Ms(item.Mono - _startTicks))
                    .Append(",\"ctx\":").Append(item.Ctx.ToString(CultureInfo.InvariantCulture))
                    .Append(",\"app\":\"").Append(Escape(item.Name)).Append('"');
                AppendPairs(line, pairs);
                line.Append('}');
                var text = Cut(line.ToString());
                // The target becomes the current application before tallying, so this event counts
                // under its own name; a "title" pair sets its title.
                _currentApp = item.Name;
                var app = CurrentApp(item.Mono);
                Increment(app, "target.events");
                foreach (var pair in pairs)
                    if (pair.Key == "title") app.Title = pair.Value;
                WriteHeader(text, "target");
                // WriteHeader has already written the line, so AddContext is told not to write it
                // again.
                AddContext(item.Mono, text, "target", true);
                break;
            }

            case Kind.Tally:
                Increment(CurrentApp(item.Mono), item.Name);
                break;

            case Kind.Latency:
            {
                var app = CurrentApp(item.Mono);
                if (!app.Latency.TryGetValue(item.Name, out var latency))
                    app.Latency[item.Name] = latency = new LatencyTally();
                latency.Add(item.Value);
                break;
            }

            case Kind.Fact:
                CurrentApp(item.Mono).Facts[item.Name] = Field(item.Text);
                break;

            case Kind.Apps:
                WriteApplications(item.Text ?? "requested", item.Mono);
                break;
        }
    }

    /// <summary>
    /// Looks up the current application; an unseen name at the cap is charged to OtherApplications,
    /// so the map can hold MaxApplications plus that one entry. FirstMs is set on creation and
    /// LastMs on every touch.
    /// </summary>
    private AppTally CurrentApp(long mono)
    {
        var key = _currentApp;
        if (!_apps.TryGetValue(key, out var entry))
        {
            if (_apps.Count >= _limits.MaxApplications)
                key = OtherApplications;
            if (!_apps.TryGetValue(key, out entry))
                _apps[key] = entry = new AppTally { FirstMs = Ms(mono - _startTicks) };
        }

        entry.LastMs = Ms(mono - _startTicks);
        _appsChanged = true;
        return entry;
    }

    /// <summary>
    /// Starts a missing count at 1, otherwise adds one.
    /// </summary>
    private static void Increment(AppTally app, string name)
        => app.Counts[name] = app.Counts.TryGetValue(name, out var count) ? count + 1 : 1;

    private void WriteApplications(string reason, long mono)
    {
        // Resets the change flag and interval timer so Tick waits a full interval before the next
        // periodic write.
        _appsChanged = false;
        _lastAppsWrite = mono;
        var line = new StringBuilder();
        line.Append("{\"t\":\"apps\",\"reason\":\"").Append(Escape(reason))
            .Append("\",\"ms\":").Append(Ms(mono - _startTicks))
            .Append(",\"session\":\"").Append(Escape(_sessionId))
            .Append("\",\"basis\":\"cumulative since the session started; each count belongs to the target described last when it was recorded\"")
            .Append(",\"apps\":").Append(BuildApplications()).Append('}');
        Write(line.ToString());
    }

    // One record per application, so the per-application story stays a few lines although the raw record stream is bounded.
    private string BuildApplications()
    {
        // Entries are sorted by name with ordinal comparison, so the output order stays stable
        // between writes.
        var entries = new List<string>(_apps.Count);
        foreach (var (name, app) in _apps.OrderBy(a => a.Key, StringComparer.Ordinal))
        {
            var line = new StringBuilder();
            line.Append("{\"app\":\"").Append(Escape(name)).Append("\",\"title\":\"").Append(Escape(app.Title))
                .Append("\",\"firstMs\":").Append(app.FirstMs.ToString(CultureInfo.InvariantCulture))
                .Append(",\"lastMs\":").Append(app.LastMs.ToString(CultureInfo.InvariantCulture)).Append(",\"counts\":{");
            line.Append(string.Join(',', app.Counts.Select(c => "\"" + Escape(c.Key) + "\":" + c.Value.ToString(CultureInfo.InvariantCulture))));
            line.Append("},\"latencyMs\":{").Append(string.Join(',',
                app.Latency.Select(l => "\"" + Escape(l.Key) + "\":" + DescribeLatency(l.Value)))).Append("},\"facts\":{");
            line.Append(string.Join(',', app.Facts.Select(f => "\"" + Escape(f.Key) + "\":\"" + Escape(f.Value) + "\"")));
            line.Append("}}");
            entries.Add(line.ToString());
        }

        return "[" + string.Join(',', entries) + "]";
    }

    /// <summary>
    /// Mean uses integer division. Values 1, 4 and 3000 give n 3, mean 1001, p50 "&lt;=5", p95
    /// "&lt;=5000", max 3000 and hist {"&lt;=1":1,"&lt;=5":1,"&lt;=5000":1}.
    /// </summary>
    private static string DescribeLatency(LatencyTally latency)
    {
        // A histogram is enough for a diagnosis ("mostly under 5 milliseconds, one outlier at 3 seconds")
        // without a record per event, so the cost does not grow with how busy the session is.
        var line = new StringBuilder();
        line.Append("{\"n\":").Append(latency.Count.ToString(CultureInfo.InvariantCulture))
            .Append(",\"mean\":").Append((latency.Count == 0 ? 0 : latency.Sum / latency.Count).ToString(CultureInfo.InvariantCulture))
            .Append(",\"p50\":\"").Append(latency.Percentile(0.5)).Append("\",\"p95\":\"").Append(latency.Percentile(0.95))
            .Append("\",\"max\":").Append(latency.Max.ToString(CultureInfo.InvariantCulture)).Append(",\"hist\":{");
        var first = true;
        // Only non-empty buckets are listed, so the hist object stays small.
        for (var i = 0; i < latency.Buckets.Length; i++)
            if (latency.Buckets[i] != 0)
            {
                if (!first) line.Append(',');
                first = false;
                line.Append('"').Append(LatencyTally.BucketName(i)).Append("\":").Append(latency.Buckets[i].ToString(CultureInfo.InvariantCulture));
            }
        return line.Append("}}").ToString();
    }

    // A bounded tally of observed latencies in milliseconds. The percentiles are bucketed
    // rather than computed from a stored list: the record is about where the time went, not a
    // benchmark, and a fixed number of counters cannot grow without bound over a long session.
    private sealed class LatencyTally
    {
        public readonly long[] Buckets = new long[LatencyBounds.Length + 1];
        public long Count;
        public long Sum;
        public long Max;

        /// <summary>
        /// Negatives count as 0. The bucket is the first bound not below the value: 7 exceeds 5 but
        /// not 10, so it lands in "&lt;=10".
        /// </summary>
        public void Add(long milliseconds)
        {
            var value = Math.Max(0, milliseconds);
            Count++;
            Sum += value;
            Max = Math.Max(Max, value);
            var bucket = 0;
            while (bucket < LatencyBounds.Length && value > LatencyBounds[bucket])
                bucket++;
            Buckets[bucket]++;
        }

        /// <summary>
        /// Finds the first bucket whose running count reaches ceil(Count * fraction). For 3 values,
        /// p95 needs ceil(2.85) = 3, so the bucket holding the third value. With no values the
        /// target is 0 and the result is "n/a".
        /// </summary>
        public string Percentile(double fraction)
        {
            var wanted = (long)Math.Ceiling(Count * fraction);
            long running = 0;
            for (var i = 0; i < Buckets.Length; i++)
            {
                running += Buckets[i];
                if (wanted > 0 && running >= wanted)
                    return BucketName(i);
            }
            return "n/a";
        }

        public static string BucketName(int bucket) => bucket >= LatencyBounds.Length
            ? ">" + LatencyBounds[^1].ToString(CultureInfo.InvariantCulture)
            : "<=" + LatencyBounds[bucket].ToString(CultureInfo.InvariantCulture);
    }

    // One application's cumulative story. Timestamps are relative to session start so the file stays comparable.
    private sealed class AppTally
    {
        public long FirstMs;
        public long LastMs;
        public string Title = string.Empty;
        public readonly SortedDictionary<string, long> Counts = new(StringComparer.Ordinal);
        public readonly SortedDictionary<string, LatencyTally> Latency = new(StringComparer.Ordinal);
        public readonly SortedDictionary<string, string> Facts = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Tries three sizes: everything; then the last 4 notes cut to 90 characters with fields cut to
    /// 100; then no notes or stages with fields cut to 60. Only the second step bumps _truncated,
    /// and Cut still guards the last attempt.
    /// </summary>
    private void FinishOperation(OpState op, long now, string outcome, List<KeyValuePair<string, string>> endFields)
    {
        var text = BuildOperationJson(op, now, outcome, endFields, op.Notes.Count, int.MaxValue, true, int.MaxValue);
        if (text.Length > _limits.MaxRecordChars)
        {
            text = BuildOperationJson(op, now, outcome, endFields, 4, 90, true, 100);
            Interlocked.Increment(ref _truncated);
        }
        if (text.Length > _limits.MaxRecordChars)
            text = BuildOperationJson(op, now, outcome, endFields, 0, 0, false, 60);
        text = Cut(text, true);
        // Incidents-only detail keeps the record in the ring for incidents and reports but does
        // not write it.
        if (_limits.Detail == DiagnosticDetail.Full)
            Write(text);
        var app = CurrentApp(now);
        // Tallied under the operation name and name.outcome, so an operation "paste" ending "ok"
        // bumps both "paste" and "paste.ok".
        Increment(app, op.Name);
        Increment(app, op.Name + "." + outcome);
        var reference = "op:" + op.Id.ToString(CultureInfo.InvariantCulture);
        _ops.AddLast(new Entry(now, text, Ref: reference));
        if (_ops.Count > _limits.OperationRing)
        {
            _ops.RemoveFirst();
            Interlocked.Increment(ref _overwrittenOps);
        }

        // Finished operations feed pending incidents as after-records, just like context records.
        FeedPending(text, reference);
    }

    private string BuildOperationJson(OpState op, long now, string outcome, List<KeyValuePair<string, string>> endFields, int notes, int noteChars, bool stages, int fieldChars)
    {
        var line = new StringBuilder();
        line.Append("{\"t\":\"op\",\"op\":").Append(op.Id.ToString(CultureInfo.InvariantCulture))
            .Append(",\"name\":\"").Append(Escape(op.Name)).Append("\",\"ms\":").Append(Ms(op.Start - _startTicks))
            .Append(",\"dur\":").Append(Ms(now - op.Start))
            .Append(",\"rev\":").Append(op.Rev.ToString(CultureInfo.InvariantCulture))
            .Append(",\"ctx\":").Append(op.Ctx.ToString(CultureInfo.InvariantCulture))
            .Append(",\"outcome\":\"").Append(Escape(outcome)).Append('"');
        AppendPairs(line, ShortenValues(op.Fields, fieldChars));
        AppendPairs(line, ShortenValues(endFields, fieldChars));
        if (stages && op.Stages.Count > 0)
            line.Append(",\"stages\":[").Append(string.Join(',', op.Stages)).Append(']');
        // Shows the newest `notes` notes. With 10 notes and a limit of 4, the last 4 are shown and
        // notesDropped is NotesDropped plus 6.
        var shown = op.Notes.Skip(Math.Max(0, op.Notes.Count - notes)).ToList();
        if (shown.Count > 0)
            line.Append(",\"notes\":[").Append(string.Join(',', shown.Select(n => "\"" + Escape(n.Length > noteChars ? n[..noteChars] + "…" : n) + "\""))).Append(']');
        var dropped = op.NotesDropped + (op.Notes.Count - shown.Count);
        if (dropped > 0)
            line.Append(",\"notesDropped\":").Append(dropped.ToString(CultureInfo.InvariantCulture));
        line.Append('}');
        return line.ToString();
    }

    /// <summary>
    /// int.MaxValue means no limit, and the same list is returned.
    /// </summary>
    private static List<KeyValuePair<string, string>> ShortenValues(List<KeyValuePair<string, string>> pairs, int limit)
        => limit == int.MaxValue
            ? pairs
            : pairs.Select(p => p.Value.Length > limit ? new KeyValuePair<string, string>(p.Key, p.Value[..limit] + "…") : p).ToList();

    /// <summary>
    /// Writes the record in Full detail unless the caller already wrote it. The reference "name@ms"
    /// is how incidents in Full detail point to it.
    /// </summary>
    private void AddContext(long mono, string json, string name = "", bool written = false)
    {
        json = Cut(json);
        if (_limits.Detail == DiagnosticDetail.Full && !written)
            Write(json);
        var reference = (name.Length > 0 ? name : "note") + "@" + Ms(mono - _startTicks).ToString(CultureInfo.InvariantCulture);
        // A burst of a repeated event is recorded once with a repeat count rather than filling the ring.
        if (Coalesced.Contains(name))
        {
            for (var node = _context.Last; node is not null; node = node.Previous)
            {
                if (node.Value.Name == name)
                {
                    var count = node.Value.Repeat + 1;
                    var first = node.Value.Base.Length > 0 ? node.Value.Base : node.Value.Json;
                    // Keeps the first JSON in Base and rewrites its closing brace: a third
                    // worker.request at 250 ms gives the original plus ,"repeat":3,"lastMs":250}.
                    // Merged events are not fed to pending incidents.
                    node.Value = node.Value with { Repeat = count, Base = first, Json = first[..^1] + $",\"repeat\":{count},\"lastMs\":{Ms(mono - _startTicks)}}}" };
                    Interlocked.Increment(ref _coalesced);
                    return;
                }

                if (!Coalesced.Contains(node.Value.Name) && !node.Value.Name.StartsWith("worker.", StringComparison.Ordinal))
                    break;
            }
        }

        _context.AddLast(new Entry(mono, json, name, Ref: reference));
        if (_context.Count > _limits.ContextRing)
        {
            _context.RemoveFirst();
            Interlocked.Increment(ref _overwrittenContext);
        }

        FeedPending(json, reference);
    }

    /// <summary>
    /// In Full detail the record is already in the log, so an incident holds only its quoted
    /// reference; otherwise it embeds the record itself.
    /// </summary>
    private string IncidentRecord(string json, string reference)
        => _limits.Detail != DiagnosticDetail.Full ? json : "\"" + Escape(reference) + "\"";

    /// <summary>
    /// Every new record goes to every pending incident; each that reaches IncidentAfter records is
    /// written and removed.
    /// </summary>
    private void FeedPending(string json, string reference)
    {
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            _pending[i].After.Add(IncidentRecord(json, reference));
            if (_pending[i].After.Count >= _limits.IncidentAfter)
            {
                WriteIncident(_pending[i]);
                _pending.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Suppressed when the same key was accepted within SameIncidentWindow or the last minute
    /// already holds MaxIncidentsPerMinute incidents. With a 10 s window, raises at 0 s, 4 s and 12
    /// s write the first and third, since suppressed ones do not move the last time.
    /// </summary>
    private void BeginIncident(Item item)
    {
        Count("incident.raised");
        var now = item.Mono;
        var window = _limits.SameIncidentWindow.TotalMilliseconds * _ticksPerMillisecond;
        while (_incidentTimes.Count > 0 && now - _incidentTimes.Peek() > 60000L * _ticksPerMillisecond)
            _incidentTimes.Dequeue();
        if ((_incidentLast.TryGetValue(item.Name, out var last) && now - last < window) || _incidentTimes.Count >= _limits.MaxIncidentsPerMinute)
        {
            Interlocked.Increment(ref _suppressedIncidents);
            // Suppressions are queued as a Repeat item from the worker itself, so they are
            // aggregated later and lost if the queue is full.
            Repeated("incident-suppressed:" + item.Name, item.Text ?? string.Empty);
            return;
        }

        _incidentLast[item.Name] = now;
        _incidentTimes.Enqueue(now);
        // Ids are taken only for accepted incidents, which is why the summary reports this counter
        // as incidents written.
        var id = Interlocked.Increment(ref _incidentIds);
        var line = new StringBuilder();
        line.Append("{\"t\":\"incident\",\"id\":").Append(id.ToString(CultureInfo.InvariantCulture))
            .Append(",\"key\":\"").Append(Escape(item.Name)).Append("\",\"reason\":\"").Append(Escape(Field(item.Text))).Append('"')
            .Append(",\"ms\":").Append(Ms(now - _startTicks))
            .Append(",\"rev\":").Append(Revision.ToString(CultureInfo.InvariantCulture))
            .Append(",\"ctx\":").Append(ContextGeneration.ToString(CultureInfo.InvariantCulture));
        if (item.Op != 0)
            line.Append(",\"op\":").Append(item.Op.ToString(CultureInfo.InvariantCulture));
        AppendPairs(line, Pairs(item.Pairs));
        if (item.Op != 0 && _open.TryGetValue(item.Op, out var unfinished))
            line.Append(",\"open\":\"").Append(Escape(Field(unfinished.Name + ": " + string.Join(" | ", unfinished.Fields.Select(f => f.Key + "=" + f.Value))))).Append('"');
        if (_limits.Detail == DiagnosticDetail.Full)
            line.Append(",\"records\":\"before and after name records written to this log: op:N is the op record with that op id, name@ms the context event of that type and time\"");
        // The before list merges finished operations and context events by time and keeps the
        // newest IncidentBefore of them.
        var before = _ops.Select(e => e).Concat(_context).OrderBy(e => e.Mono).TakeLast(_limits.IncidentBefore).Select(e => IncidentRecord(e.Json, e.Ref));
        line.Append(",\"before\":[").Append(string.Join(',', before)).Append(']');
        // The JSON is left unclosed; WriteIncident appends the after list and closing brace.
        _pending.Add(new Pending
        {
            Json = line.ToString(),
            After = new(),
            Id = id,
            Deadline = now + (long)(_limits.IncidentExpiry.TotalMilliseconds * _ticksPerMillisecond)
        });
    }

    private void WriteIncident(Pending pending)
        => Write(pending.Json + ",\"after\":[" + string.Join(',', pending.After) + "]}");

    private void FlushRepeats()
    {
        _lastRepeatFlush = _now();
        // One aggregate record per key, with times in milliseconds since session start; the table
        // is then cleared so counts restart.
        foreach (var (key, repeats) in _repeats)
            Write($"{{\"t\":\"agg\",\"key\":\"{Escape(key)}\",\"count\":{repeats.Count},\"first\":{Ms(repeats.First - _startTicks)},\"last\":{Ms(repeats.Last - _startTicks)},\"sample\":\"{Escape(repeats.Sample)}\"}}");
        _repeats.Clear();
    }

    private void PublishSettingsLine(Item item)
    {
        var values = (Dictionary<string, string>)item.Payload!;
        // A full line is written when asked for or when no baseline exists yet; otherwise only
        // additions, changes and removals are written.
        var full = item.Ctx == 1 || _settings.Count == 0;
        var line = new StringBuilder();
        line.Append("{\"t\":\"settings\",\"rev\":").Append(item.Rev.ToString(CultureInfo.InvariantCulture))
            .Append(",\"label\":\"").Append(Escape(item.Name)).Append("\",\"ms\":").Append(Ms(item.Mono - _startTicks));
        if (full)
        {
            line.Append(",\"full\":true");
            AppendPairs(line, values.OrderBy(p => p.Key, StringComparer.Ordinal).ToList());
        }
        else
        {
            var changes = new List<KeyValuePair<string, string>>();
            // Against {a=1,b=2}, new values {a=1,b=3,c=4} give b "2 -> 3" and c "(new) 4" with
            // changes 2; a key missing from the new values becomes "(removed)".
            foreach (var pair in values.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (!_settings.TryGetValue(pair.Key, out var old))
                    changes.Add(new(pair.Key, "(new) " + pair.Value));
                else if (old != pair.Value)
                    changes.Add(new(pair.Key, old + " -> " + pair.Value));
            }
            foreach (var key in _settings.Keys.Where(k => !values.ContainsKey(k)))
                changes.Add(new(key, _settings[key] + " -> (removed)"));
            if (changes.Count == 0)
            {
                // No differences means no record, but the new map still becomes the baseline.
                _settings = values;
                return;
            }
            line.Append(",\"changes\":").Append(changes.Count.ToString(CultureInfo.InvariantCulture));
            AppendPairs(line, changes);
        }
        line.Append('}');
        _settings = values;
        var text = line.ToString();
        if (full)
            WriteHeader(text, "settings-full");
        else
            WriteHeader(text, null);
    }

    // The most recent full settings line plus every change since is enough for a client to reconstruct
    // what a setting was at the time either side of a record, and a client joining late still gets a
    // correct baseline. The oldest difference line is removed rather than letting the header grow
    // without limit over an application that churns its own settings.
    private void WriteHeader(string line, string? replaceTag)
    {
        lock (_headerGate)
        {
            if (replaceTag is not null)
            {
                var marker = replaceTag switch { "session" => "\"t\":\"session\"", "target" => "{\"t\":\"target\"", _ => "\"full\":true" };
                _headerLines.RemoveAll(existing => existing.Contains(marker, StringComparison.Ordinal));
                if (replaceTag == "settings-full")
                    _headerLines.RemoveAll(existing => existing.StartsWith("{\"t\":\"settings\"", StringComparison.Ordinal));
            }

            _headerLines.Add(line);
            while (_headerLines.Count > 40)
            {
                var difference = _headerLines.FindIndex(l => l.StartsWith("{\"t\":\"settings\"", StringComparison.Ordinal) && !l.Contains("\"full\":true", StringComparison.Ordinal));
                if (difference < 0)
                    break;
                _headerLines.RemoveAt(difference);
            }
        }

        Write(line);
    }

    /// <summary>
    /// Built on the worker thread, so the rings and tallies are read without racing the updates.
    /// Operations and context are embedded in full whatever the detail level, and "at" is
    /// wall-clock time when the report is built.
    /// </summary>
    private string BuildReport(Item item)
    {
        var report = new StringBuilder();
        report.Append("{\"t\":\"report\",\"v\":").Append(FormatVersion)
            .Append(",\"session\":\"").Append(Escape(_sessionId))
            .Append("\",\"label\":\"").Append(Escape(item.Name)).Append('"')
            .Append(",\"at\":\"").Append(DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture)).Append('"')
            .Append(",\"ms\":").Append(Ms(item.Mono - _startTicks))
            .Append(",\"rev\":").Append(item.Rev.ToString(CultureInfo.InvariantCulture))
            .Append(",\"ctx\":").Append(item.Ctx.ToString(CultureInfo.InvariantCulture));
        if (item.Text is not null)
            report.Append(",\"expected\":\"").Append(Escape(Field(item.Text))).Append('"');
        report.Append(",\"settings\":[").Append(string.Join(',', HeaderLines())).Append(']');
        report.Append(",\"ops\":[").Append(string.Join(',', _ops.Select(e => e.Json))).Append(']');
        report.Append(",\"context\":[").Append(string.Join(',', _context.Select(e => e.Json))).Append(']');
        report.Append(",\"apps\":").Append(BuildApplications());
        report.Append(",\"summary\":\"").Append(Escape(BuildSummary(item.Mono))).Append("\"}");
        return report.ToString();
    }

    /// <summary>
    /// Plain text rather than JSON; callers escape it where they embed it in a record.
    /// </summary>
    private string BuildSummary(long now)
    {
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"session {_sessionId}, {Ms(now - _startTicks)} ms; ");
        text.Append(CultureInfo.InvariantCulture, $"settings rev {Revision}, context generation {ContextGeneration}; ");
        text.Append(CultureInfo.InvariantCulture, $"kept {_ops.Count} operations ({_overwrittenOps} overwritten) and {_context.Count} context events ({_overwrittenContext} overwritten); ");
        text.Append(CultureInfo.InvariantCulture, $"coalesced {Interlocked.Read(ref _coalesced)} repeated context events, dropped {Dropped}, truncated {Truncated}, suppressed incidents {SuppressedIncidents}, incidents written {_incidentIds}. ");
        text.Append("Counters: ").Append(string.Join(", ", _counters.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => $"{c.Key}={Interlocked.Read(ref c.Value[0])}")));
        if (!_durations.IsEmpty)
            text.Append(". Durations (ms): ").Append(string.Join(", ", _durations.OrderBy(d => d.Key, StringComparer.Ordinal).Select(d => { var (n, mean, max) = DurationValue(d.Key); return string.Create(CultureInfo.InvariantCulture, $"{d.Key} n={n} mean={mean:0.###} max={max:0.###}"); })));
        foreach (var source in _summarySources)
        {
            try { text.Append(". ").Append(source()); }
            catch (Exception) { text.Append(". (a timing source failed)"); }
        }
        return text.ToString();
    }

    private void Write(string line)
    {
        // Lines given to the sink may be up to 40 times the record limit; a throwing sink counts
        // the line as dropped.
        try { _sink(Cut(line, false)); }
        catch (Exception) { Interlocked.Increment(ref _dropped); }
    }

    /// <summary>
    /// Integer division truncates: 15,000 ticks at 10,000 per millisecond give 1.
    /// </summary>
    private long Ms(long ticks) => ticks / _ticksPerMillisecond;

    private string Field(string? value)
        => Limit(value, _limits.MaxFieldChars);

    private string NoteField(string value)
        => Limit(value, _limits.MaxNoteChars);

    /// <summary>
    /// Null becomes empty. Over the limit, the text keeps its head plus a count of removed
    /// characters: limit 5 on "abcdefgh" gives "abcde…[+3]".
    /// </summary>
    private string Limit(string? value, int limit)
    {
        var text = value ?? string.Empty;
        if (text.Length <= limit)
            return text;
        Interlocked.Increment(ref _truncated);
        return text[..limit] + "…[+" + (text.Length - limit).ToString(CultureInfo.InvariantCulture) + "]";
    }

    /// <summary>
    /// An oversized JSON is replaced by a short record of its own holding the original length and
    /// first 80 characters escaped, rather than being cut mid-value.
    /// </summary>
    private string Cut(string json, bool isRecord = true)
    {
        var limit = isRecord ? _limits.MaxRecordChars : _limits.MaxRecordChars * 40;
        if (json.Length <= limit)
            return json;
        Interlocked.Increment(ref _truncated);
        var head = json.Length > 80 ? json[..80] : json;
        return $"{{\"t\":\"cut\",\"chars\":{json.Length},\"head\":\"{Escape(head)}\"}}";
    }

    /// <summary>
    /// Reads alternating keys and values; a trailing key without a value is ignored and a null key
    /// becomes "?". ("mode", 3, "ok", true, "x") gives mode=3 and ok=true.
    /// </summary>
    private List<KeyValuePair<string, string>> Pairs(object[]? pairs)
    {
        var result = new List<KeyValuePair<string, string>>((pairs?.Length ?? 0) / 2);
        for (var i = 0; pairs is not null && i + 1 < pairs.Length; i += 2)
            result.Add(new(pairs[i]?.ToString() ?? "?", Field(Format(pairs[i + 1]))));
        return result;
    }

    /// <summary>
    /// Formattable values use the invariant culture, so 1.5 is written "1.5" whatever the user's
    /// locale.
    /// </summary>
    private static string Format(object? value) => value switch
    {
        null => "null",
        string s => s,
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Context event names whose bursts AddContext merges into one entry with a repeat count.
    /// </summary>
    private static readonly HashSet<string> Coalesced = new(StringComparer.Ordinal) { "target.epoch", "worker.request" };

    private static void AppendPairs(StringBuilder sb, List<KeyValuePair<string, string>> pairs)
    {
        foreach (var (key, value) in pairs)
        {
            // Every pair value is written as a JSON string; a key such as "ms" becomes "f.ms".
            var name = StructuralNames.Contains(key) ? "f." + key : key;
            sb.Append(",\"").Append(Escape(name)).Append("\":\"").Append(Escape(value)).Append('"');
        }
    }

    // Field names that collide with the record's own keys are prefixed so they cannot be read as record structure.
    private static readonly HashSet<string> StructuralNames = new(StringComparer.Ordinal)
    { "t", "ms", "dur", "ctx", "rev", "op", "id", "key", "outcome", "name", "stages", "notes", "notesDropped", "before", "after", "open", "full", "changes", "label", "session", "v", "started", "clock", "detail", "tid", "app", "records" };

    /// <summary>
    /// The builder is created only at the first character that needs escaping, copying the prefix;
    /// otherwise the input is returned unchanged. Null or empty gives empty.
    /// </summary>
    public static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
            return string.Empty;
        StringBuilder? builder = null;
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            var replacement = ch switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                _ => char.GetUnicodeCategory(ch) is System.Globalization.UnicodeCategory.LineSeparator or System.Globalization.UnicodeCategory.ParagraphSeparator or System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format or System.Globalization.UnicodeCategory.PrivateUse or System.Globalization.UnicodeCategory.OtherNotAssigned
                    ? "\\u" + ((int)ch).ToString("X4", CultureInfo.InvariantCulture)
                    : null
            };
            if (replacement is null)
                builder?.Append(ch);
            else
            {
                builder ??= new StringBuilder(value, 0, i, value.Length + 16);
                builder.Append(replacement);
            }
        }
        return builder?.ToString() ?? value;
    }

    /// <summary>
    /// One queued call. Op also holds the target id, Ctx also serves as the full-settings flag, and
    /// Payload holds either a dictionary or a completion source, depending on Kind.
    /// </summary>
    private readonly struct Item
    {
        public Kind Kind { get; init; }
        public long Mono { get; init; }
        public int Op { get; init; }
        public int Rev { get; init; }
        public int Ctx { get; init; }
        public string Name { get; init; }
        public string? Text { get; init; }
        public long Value { get; init; }
        public object[]? Pairs { get; init; }
        public object? Payload { get; init; }
    }

    /// <summary>
    /// Mutable state of an open operation; only the worker thread touches it.
    /// </summary>
    private sealed class OpState
    {
        public int Id;
        public long Start;
        public string Name = string.Empty;
        public int Rev;
        public int Ctx;
        public List<KeyValuePair<string, string>> Fields = new();
        public List<string> Stages = new();
        public List<string> Notes = new();
        public int NotesDropped;
    }

    /// <summary>
    /// Repeat and Base are used only by coalescing; Ref is the reference an incident uses in Full
    /// detail.
    /// </summary>
    private sealed record Entry(long Mono, string Json, string Name = "", int Repeat = 1, string Base = "", string Ref = "");

    private sealed class Pending
    {
        /// <summary>
        /// Incident JSON without its after list and closing brace.
        /// </summary>
        public required string Json;
        public required List<string> After;
        public required long Deadline;
        public int Id;
    }

    private sealed class Repeats
    {
        public long Count;
        public long First;
        public long Last;
        public string Sample = string.Empty;
    }

    /// <summary>
    /// Public fields so Interlocked can take refs to them from caller threads.
    /// </summary>
    private sealed class DurationStat
    {
        public long Count;
        public long TotalTicks;
        public long MaxTicks;
    }

    private enum Kind { Begin, Stage, Note, End, Context, Incident, Repeat, Settings, Sync, Report, Summary, Session, Target, Tally, Latency, Fact, Apps }
}
