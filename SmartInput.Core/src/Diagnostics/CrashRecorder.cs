using System.Globalization;

namespace SmartInput.Core.Diagnostics;

/// <summary>
/// The process's crash recorder: keeps the context, the current typing state and the newest
/// breadcrumbs, and writes one <see cref="CrashRecordWriter"/> record per call. A crash goes to
/// crash-yyyyMMdd-HHmmss-fff-&lt;pid&gt;-&lt;source&gt;.json, the name
/// <see cref="SessionMarkerStore.RecordBelongsTo"/> matches; a handled fault goes to fault-….json,
/// so a session with only handled faults is not judged to have crashed with a record.
/// </summary>
public static class CrashRecorder
{
    private const int MaximumBreadcrumbs = 64;

    /// <summary>%LOCALAPPDATA%\SmartInput\Crashes, beside the debug log's folder.</summary>
    public static string DefaultDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartInput", "Crashes");

    private static readonly object Gate = new();
    private static readonly Queue<(DateTime At, string Name, string? Value)> Breadcrumbs = new();
    private static string _directory = DefaultDirectory;
    private static CrashContext? _context;
    private static string _typingMode = "";
    private static bool _typingEnabled;

    public static void Configure(string directory, CrashContext context)
    {
        lock (Gate)
        {
            _directory = directory;
            _context = context;
        }
    }

    public static void SetState(string typingMode, bool enabled)
    {
        lock (Gate)
        {
            _typingMode = typingMode;
            _typingEnabled = enabled;
        }
    }

    /// <summary>Remembers a step; only the newest 64 are kept.</summary>
    public static void Breadcrumb(string name, string? value)
    {
        lock (Gate)
        {
            Breadcrumbs.Enqueue((DateTime.Now, name, value));
            if (Breadcrumbs.Count > MaximumBreadcrumbs)
                Breadcrumbs.Dequeue();
        }
    }

    /// <summary>Writes a crash record; a record that cannot be written is dropped.</summary>
    public static void Record(string source, Exception? exception, bool terminating = false)
        => Write("crash", source, exception, terminating);

    /// <summary>Writes the record of a fault the process survived.</summary>
    public static void RecordFault(string source, Exception exception)
        => Write("fault", source, exception, false);

    private static void Write(string kind, string source, Exception? exception, bool terminating)
    {
        try
        {
            string directory;
            byte[] json;
            var now = DateTimeOffset.Now;
            lock (Gate)
            {
                directory = _directory;
                var context = _context ?? new CrashContext("unknown", "unknown", "", "unknown", "", "", now, false, false);
                json = CrashRecordWriter.ToJson(context, kind, source, exception, terminating, now,
                    Environment.CurrentManagedThreadId, Thread.CurrentThread.Name ?? "", _typingMode, _typingEnabled,
                    Breadcrumbs.ToList(), FaultRing.Summarize(), DiagnosticLog.IsEnabled);
            }
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, string.Create(CultureInfo.InvariantCulture,
                $"{kind}-{now.LocalDateTime:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}-{source}.json"));
            File.WriteAllBytes(path, json);
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
        }
    }
}
