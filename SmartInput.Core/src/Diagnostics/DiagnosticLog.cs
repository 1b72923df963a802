using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace SmartInput.Core.Diagnostics;

/// <summary>
/// Low-overhead diagnostic trace. Hot paths enqueue an already formatted
/// line; dedicated background writers and their bounded queues provide the
/// archived evidence, and disabled tracing returns before formatting work.
/// </summary>
public static class DiagnosticLog
{
    //Guards the one-file active log and its retained predecessors. Large
    //enough for a complete long reproduction, small enough for useful uploads.
    private static readonly object Gate = new();
    /// <summary>
    /// Applies only to the non-compact log; compact levels switch to the smaller limits below when
    /// Configure runs.
    /// </summary>
    public const long MaximumFileBytes = 20L * 1024 * 1024;
    public const long CompactMaximumFileBytes = 5L * 1024 * 1024;
    public const long FullDetailMaximumFileBytes = 8L * 1024 * 1024;
    public const int FullDetailRetainedFiles = 8;
    private static DiagnosticDetail _detail = DiagnosticDetail.Full;
    private static long _maximumBytes = MaximumFileBytes;
    /// <summary>
    /// Volatile so the writer thread sees the count set by Configure without taking Gate; the count
    /// includes the live file.
    /// </summary>
    private static volatile int _retainedFiles = 2;

    /// <summary>Retained file count and effective maximum size of the live file.</summary>
    public static (int RetainedFiles, long MaximumBytes) Rotation =>
        (_retainedFiles, Interlocked.Read(ref _maximumBytes));
    /// <summary>
    /// Falls back to the default file's folder while logging is off, so the reports folder resolves
    /// even with no active log.
    /// </summary>
    public static string ReportsDirectory => Path.Combine(Path.GetDirectoryName(CurrentPath ?? DefaultPath)!, "reports");

    /// <summary>Test hook that lowers the rotation size.</summary>
    internal static void OverrideMaximumBytesForTests(long bytes) =>
        Interlocked.Exchange(ref _maximumBytes, bytes);

    private static BlockingCollection<string>? _queue;
    private static Thread? _writer;
    private static long _accepted, _finished;
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SmartInput", "Logs", "fennovo-debug.log");
    public static string? CurrentPath { get; private set; }
    private static readonly TimeSpan NormalJoin = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan DeletingJoin = TimeSpan.FromSeconds(10);
    private static volatile bool _enabled;
    private static volatile bool _compact;
    private static DiagnosticJournal? _journal;
    public static bool IsEnabled => _enabled;
    /// <summary>True only for the runtime Detailed level. Guards expensive
    /// full-text, OCR and record-identity diagnostics so Standard remains
    /// privacy-bounded without callers duplicating the level rule.</summary>
    public static bool VerboseEnabled => _enabled && !_compact;
    /// <summary>The single structured evidence journal for the compact
    /// Standard/Detailed log. Null while Standard keeps the bounded
    /// chronological tail of the Full log.</summary>
    public static DiagnosticJournal? Journal => _journal;
    public static DiagnosticDetail Detail => _detail;

    /// <summary>
    /// Switches to the requested file. Normal diagnostics append with no file
    /// lock; only mode changes and explicit clears join a writer quickly.
    /// </summary>
    public static void Configure(string? path, bool compact = false,
        DiagnosticDetail detail = DiagnosticDetail.Full)
    {
        lock (Gate)
        {
            // A blank path means turning logging off; full paths make the ordinal,
            // case-insensitive comparison below match differently spelled forms of one file.
            string? target = string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);
            // Returns early when nothing would change: same file and same compact flag, with the
            // detail level compared only in compact mode.
            if (string.Equals(target, CurrentPath, StringComparison.OrdinalIgnoreCase)
                && (target is null || (compact == _compact && (!compact || detail == _detail))))
                return;

            // Retires the previous generation before any new state is published, so one writer
            // never shares a queue or file with another.
            StopWriter();
            if (target is null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Bounded at 50,000 lines; once it is full, TryAdd fails and the line is dropped
            // instead of blocking the producer.
            BlockingCollection<string> queue = new(new ConcurrentQueue<string>(), 50_000);
            // Counters restart with each generation, so Flush compares only lines accepted into
            // the new queue.
            Interlocked.Exchange(ref _accepted, 0);
            Interlocked.Exchange(ref _finished, 0);
            Thread writer = new(() => WriteLoop(queue, target))
            {
                IsBackground = true,
                Name = "Fennovo debug log",
                Priority = ThreadPriority.BelowNormal
            };
            // Published under Gate before the writer starts; _enabled is set last so Write never
            // reaches a half-built generation.
            _queue = queue;
            _writer = writer;
            CurrentPath = target;
            _compact = compact;
            _detail = detail;
            // Only compact full detail keeps the larger rotation set; the
            // other compact levels use the smaller two-file limit.
            bool fullDetailRotation = compact && detail == DiagnosticDetail.Full;
            Interlocked.Exchange(ref _maximumBytes, fullDetailRotation
                ? FullDetailMaximumFileBytes : compact
                ? CompactMaximumFileBytes : MaximumFileBytes);
            _retainedFiles = fullDetailRotation ? FullDetailRetainedFiles : 2;
            // The journal captures this queue rather than reading _queue, so its lines stay with
            // their own generation.
            _journal = compact
                ? new DiagnosticJournal(line => Enqueue(queue, line),
                    new DiagnosticJournalLimits { Detail = detail }) : null;
            _enabled = true;
            writer.Start();
        }
    }

    /// <summary>Lets existing interpolated hot-path callers skip formatting.</summary>
    public static void Write(string area, ref DiagnosticMessageHandler message)
    {
        // The handler leaves its buffer empty while tracing is off, so this check also skips
        // building an empty string.
        if (_enabled) Write(area, message.ToStringAndClear());
    }

    /// <summary>Queues a timestamped, escaped diagnostic line for archival.</summary>
    public static void Write(string area, string message)
    {
        if (!_enabled) return;
        // In compact mode free-form lines go only to the journal; a null journal drops them.
        if (_compact) { _journal?.Note(area, message); return; }
        string line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {Visible(message)}");
        // Keep the queue storage alive while it is accepted; Clear may retire
        // it before this background thread reaches the record.
        BlockingCollection<string>? queue = _queue;
        if (queue is not null) Enqueue(queue, line);
    }

    public static void Flush(TimeSpan timeout)
    {
        // Uses the UTC clock for the deadline so local clock changes cannot stretch or cut the
        // wait.
        DateTime deadline = DateTime.UtcNow + timeout;
        // Exception callers must not wedge behind the bounded producer queue.
        // This remains a relationship among accepted records, not a wall clock.
        long accepted = Interlocked.Read(ref _accepted);
        // Waits only for lines accepted before the call; lines that arrive later cannot keep it
        // spinning.
        while (_queue is not null
            && Interlocked.Read(ref _finished) < accepted
            && DateTime.UtcNow < deadline)
            Thread.Sleep(5);
    }

    //Nested record storms can race `Clear` against a producer. Retire only
    //a record accepted into this generation; otherwise a capacity race would
    //leave the watchdog waiting for a record no live thread can retire.
    private static void Enqueue(BlockingCollection<string> queue, string line)
    {
        // Counted before TryAdd, so the writer can never finish more lines than were accepted; a
        // failed add is taken back below.
        Interlocked.Increment(ref _accepted);
        bool added;
        try { added = queue.TryAdd(line); }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { added = false; }
        if (!added) Interlocked.Decrement(ref _accepted);
    }

    public static void Stop(bool clearTemporary)
    {
        lock (Gate)
        {
            string? path = CurrentPath;
            // Deleting uses the longer join so the writer has let go of the file before deletion
            // starts.
            StopWriter(clearTemporary ? DeletingJoin : NormalJoin);
            if (clearTemporary && path is not null) DeleteLogFiles(path);
        }
    }
    /// <summary>
    /// Discards the live file and every retained predecessor. If logging was
    /// off, the default file and its predecessors are deleted; an active log
    /// is reopened afterwards with its current settings.
    /// </summary>
    public static void Clear()
    {
        lock (Gate)
        {
            string path = CurrentPath ?? DefaultPath;
            // Only an active log is reopened; when logging was off, Clear deletes the files and
            // leaves it off.
            string? reopen = CurrentPath;
            StopWriter(DeletingJoin);
            DeleteLogFiles(path);
            // StopWriter has already reset _compact and _detail to nothing new, so the settings
            // from before the stop are passed on here.
            if (reopen is not null) Configure(reopen, _compact, _detail);
        }
    }

    /// <summary>Escapes control and format (including bidi) Unicode characters.</summary>
    public static string Visible(string? value)
    {
        // Returns the input unchanged, or "" for null.
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        StringBuilder? builder = null;
        for (var i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            string? replacement = ch switch
            {
                '\r' => @"\r",
                '\n' => @"\n",
                '\t' => @"\t",
                _ when char.GetUnicodeCategory(ch) is
                    UnicodeCategory.Control or
                    UnicodeCategory.Format
                    => $@"\u{(int)ch:X4}",
                _ => null
            };
            if (replacement is null) { builder?.Append(ch); continue; }
            // The builder is made on the first escaped character and seeded with the clean prefix;
            // strings with nothing to escape return the same instance.
            builder ??= new StringBuilder(value, 0, i, value.Length + 16);
            builder.Append(replacement);
        }
        return builder?.ToString() ?? value;
    }

    /// <summary>
    /// Escapes only values/report text likely to contain user dictation.
    /// Plain spaces and punctuation remain readable while other whitespace,
    /// separators, control, format, private-use and unassigned characters
    /// become single-token invariant escapes.
    /// </summary>
    public static string Escaped(string? value)
    {
        if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
        StringBuilder? builder = null;
        for (var i = 0; i < value.Length; i++)
        {
            char ch = value[i];
            bool ambiguous = ch != ' '
                && (char.IsWhiteSpace(ch) || char.GetUnicodeCategory(ch) is
                    UnicodeCategory.SpaceSeparator or UnicodeCategory.LineSeparator
                    or UnicodeCategory.ParagraphSeparator or UnicodeCategory.Control
                    or UnicodeCategory.Format or UnicodeCategory.PrivateUse
                    or UnicodeCategory.OtherNotAssigned);
            if (!ambiguous) { builder?.Append(ch); continue; }
            builder ??= new StringBuilder(value, 0, i, value.Length + 16);
            builder.Append(@"\u").Append(((int)ch).ToString("X4", CultureInfo.InvariantCulture));
        }
        return builder?.ToString() ?? value;
    }

    //Free-form name/value pairs suit rare command diagnostics. Hot paths
    //should pass an interpolated message instead, preserving allocation behavior.
    public static void Command(DiagnosticJournal? journal,
        string name, params object[] pairs)
    {
        if (journal is not null) { journal.Event(name, pairs); return; }
        // Call sites build the object arguments even when tracing is off;
        // skip building the line here.
        if (!_enabled) return;
        var builder = new StringBuilder(name);
        // Reads pairs as name,value; an odd final element has no partner and is ignored.
        for (var i = 0; i + 1 < pairs.Length; i += 2)
        {
            builder.Append(' ').Append(pairs[i]).Append('=');
            // Strings are quoted so that an empty or space-holding value stays visible; nothing
            // here escapes them, because Write runs Visible.
            if (pairs[i + 1] is string text)
                builder.Append('\'').Append(text).Append('\'');
            else
                builder.Append(Convert.ToString(pairs[i + 1], CultureInfo.InvariantCulture));
        }
        Write("Command", builder.ToString());
    }

    /// <summary>Deadline-free command evidence for the active diagnostic level.</summary>
    public static void Command(string name, params object[] pairs) => Command(_journal, name, pairs);

    /// <summary>Last characters of a text for compact diagnostics.</summary>
    public static string Tail(string? value, int length = 60) =>
        string.IsNullOrEmpty(value) || value.Length <= length
            ? value ?? string.Empty : "…" + value[^length..];

    /// <summary>Previous archives are numbered from newest to oldest.</summary>
    public static string PreviousPath(string path, int age = 1) => Path.Combine(
        Path.GetDirectoryName(path)!,
        $"{Path.GetFileNameWithoutExtension(path)}.previous{(age <= 1 ? string.Empty : age.ToString(CultureInfo.InvariantCulture))}.log");

    private static void DeleteLogFiles(string path)
    {
        TryDelete(path);
        // Always deletes up to the largest rotation set, so leftovers from an earlier full-detail
        // configuration are cleared too.
        for (int age = 1; age < FullDetailRetainedFiles; age++)
            TryDelete(PreviousPath(path, age));
    }

    private static void StopWriter() => StopWriter(NormalJoin);
    private static void StopWriter(TimeSpan join)
    {
        // Disabled first so new Write calls return early while the generation is torn down.
        _enabled = false;
        DiagnosticJournal? journal = _journal;
        _journal = null;
        journal?.Dispose();
        BlockingCollection<string>? queue = _queue;
        Thread? writer = _writer;
        _queue = null;
        _writer = null;
        CurrentPath = null;
        queue?.CompleteAdding();
        // The join is bounded; a writer still stuck in I/O after the timeout is left running while
        // its queue is disposed.
        writer?.Join(join);
        // CompleteAdding interrupted a still-running writer parked in
        // GetConsumingEnumerable; its broken-wait teardown disposes only if
        // the generation is still current. Normal bounded-join completion is
        // the quiescence point to retire this abandoned old generation.
        queue?.Dispose();
    }

    private static void WriteLoop(BlockingCollection<string> queue, string path)
    {
        try
        {
            bool rotated = false;
            int appendsSinceHeader = 0;
            foreach (string first in queue.GetConsumingEnumerable())
            {
                // Writev-style syscall batching: a burst of lines is one
                // WriteFile instead of a CreateFile/WriteFile/CloseHandle
                // per line; the writer stays the sole consumer of this
                // generation's queue.
                var batch = new StringBuilder(first).AppendLine();
                int batched = 1;
                // A batch keeps taking lines until it reaches about 64 KB, so one large burst
                // turns into a few appends.
                while (batch.Length < 64 * 1024 && queue.TryTake(out string? next))
                {
                    batch.AppendLine(next);
                    batched++;
                }
                try
                {
                    // After a rotation the compact header is re-emitted; the
                    // application summary follows unless one was just written
                    // with at most one append since.
                    if (RollIfNeeded(path) && _journal is { } hot)
                    {
                        File.AppendAllLines(path, hot.HeaderLines(), Encoding.UTF8);
                        // Alternates on back-to-back rotations: a rotation that follows one with
                        // at most one append since then skips the summary.
                        rotated = !rotated || appendsSinceHeader > 1;
                        if (rotated) hot.WriteApplicationSummary("rotation");
                        appendsSinceHeader = 0;
                    }
                    // I/O failures drop this batch but leave the loop running; the finally still
                    // counts it as finished so Flush does not wait for it.
                    File.AppendAllText(path, batch.ToString(), Encoding.UTF8);
                    appendsSinceHeader++;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                finally
                {
                    //A producer that lost a disposal race can still be between
                    //`TryAdd` and this Finally. Count only its own generation.
                    if (ReferenceEquals(queue, _queue))
                        Interlocked.Add(ref _finished, batched);
                }
            }
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Rotates lazily in the writer, not when a record is enqueued — so a
    /// record blocked on a synchronously writing thread can neither throw at
    /// the caller nor stall it behind archive I/O.
    /// </summary>
    private static bool RollIfNeeded(string path)
    {
        var current = new FileInfo(path);
        // A missing file or one under the limit needs no rotation; the limit is read again on each
        // batch so test overrides take effect.
        if (!current.Exists || current.Length < Interlocked.Read(ref _maximumBytes))
            return false;
        int retained = _retainedFiles;
        // With 2 retained files only "previous" is kept: the oldest is deleted, the loop below
        // does nothing, and the live file becomes previous.
        TryDelete(PreviousPath(path, retained - 1));
        // Moves from oldest to newest so that no archive is overwritten before it has been moved.
        for (int age = retained - 2; age >= 1; age--)
        {
            string older = PreviousPath(path, age);
            if (File.Exists(older))
                File.Move(older, PreviousPath(path, age + 1), overwrite: true);
        }
        File.Move(path, PreviousPath(path, 1), overwrite: true);
        return true;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
