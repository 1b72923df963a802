using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using SmartInput.Core.Diagnostics;

namespace SmartInput.Core.Tests;

/// <summary>
/// The log and the fault ring are static, so these tests share a collection and never run alongside
/// each other.
/// </summary>
[Collection("Static state")]
public class DiagnosticsTests
{
    /// <summary>
    /// Upper bound for every Drain and Flush; each test asserts the call finished inside it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    private static JsonElement Json(byte[] utf8) => Json(Encoding.UTF8.GetString(utf8));

    private static string[] Strings(JsonElement array) => array.EnumerateArray().Select(e => e.GetString()!).ToArray();

    /// <summary>
    /// Matching on the prefix relies on "t" being the first property of every record line.
    /// </summary>
    private static bool IsRecord(string line, string type) => line.StartsWith("{\"t\":\"" + type + "\"", StringComparison.Ordinal);

    private static DiagnosticJournal Journal(out ConcurrentQueue<string> lines, DiagnosticJournalLimits? limits = null, Func<long>? clock = null)
    {
        // The journal writes each finished line to this queue, so the test reads exactly what
        // would reach the log.
        var sink = lines = new ConcurrentQueue<string>();
        return new DiagnosticJournal(sink.Enqueue, limits, clock);
    }

    private static void InTempDirectory(Action<string> test)
    {
        // Each test gets its own directory, so rotated files from other tests cannot be counted
        // here.
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "diag-" + Guid.NewGuid())).FullName;
        // The log is stopped before the directory is deleted, so no file in it is still being
        // written.
        try { test(dir); }
        finally { DiagnosticLog.Stop(true); Directory.Delete(dir, true); }
    }

    private static void WithEmptyFaultRing(Action test)
    {
        // Reset on both sides, so faults noted elsewhere are not counted here and this test's
        // faults do not leak out.
        FaultRing.ResetForTests();
        try { test(); }
        finally { FaultRing.ResetForTests(); }
    }

    private static CrashContext Context(DateTimeOffset start) => new("1.2.3", "abc", "1.2.3.0", "msix", "os", "rt", start, false, true);

    private static SessionMarker Marker(int pid, DateTimeOffset start, bool clean = false) =>
        new(pid, start, "v", "c", false, "Smart", start, clean, false, null, []);

    [Fact]
    public async Task A_finished_operation_is_logged_and_captured_in_the_report()
    {
        // Times in records are measured from the journal's creation at 1000: the operation begins
        // at 1050 (ms 50) and ends at 1070 (dur 20).
        long now = 1000;
        using var journal = Journal(out var lines, clock: () => now);
        now = 1050;
        var op = journal.BeginOperation("type", "hwnd", "00AB");
        journal.Stage(op, "convert", "fa");
        journal.Note("Typing", "word done");
        now = 1070;
        journal.EndOperation(op, "ok", "chars", 4);
        var report = Json(await journal.CaptureReport("Persian text"));

        var record = Json(lines.Single(l => IsRecord(l, "op")));
        Assert.Equal((50, 20), (record.GetProperty("ms").GetInt64(), record.GetProperty("dur").GetInt64()));
        // The integer 4 is recorded as the string "4"; caller field values are written as strings.
        Assert.Equal(("ok", "4"), (record.GetProperty("outcome").GetString(), record.GetProperty("chars").GetString()));
        // A note made while an operation is open is attached to it as "Area: text".
        Assert.Equal(["Typing: word done"], Strings(record.GetProperty("notes")));
        Assert.Equal("convert", record.GetProperty("stages")[0][0].GetString());
        Assert.Equal(0, journal.CurrentOperation);
        Assert.Equal("Persian text", report.GetProperty("expected").GetString());
        Assert.Equal(1, report.GetProperty("ops").GetArrayLength());
        Assert.Equal(("00AB", 50L), DiagnosticReports.LastTypingWindow(report.GetRawText()));
    }

    [Fact]
    public void An_incident_refers_to_the_records_before_and_after_it()
    {
        long now = 1000;
        // With IncidentAfter = 2 the incident waits for two later records before it is written,
        // hence the Drain.
        using var journal = Journal(out var lines, new DiagnosticJournalLimits { IncidentAfter = 2 }, () => now);
        journal.Event("focus");
        now = 1005;
        journal.Incident("stuck", "no echo", "key", "x");
        now = 1010;
        journal.Event("blur");
        journal.Event("focus");
        Assert.True(journal.Drain(Wait));

        var incident = Json(lines.Single(l => IsRecord(l, "incident")));
        // Neighbours are listed as name@ms from journal start: focus at 1000 is @0, blur and focus
        // at 1010 are @10.
        Assert.Equal(["focus@0"], Strings(incident.GetProperty("before")));
        Assert.Equal(["blur@10", "focus@10"], Strings(incident.GetProperty("after")));
        // A caller field named like a record key ("key") is written with an "f." prefix so it
        // cannot overwrite it.
        Assert.Equal("x", incident.GetProperty("f.key").GetString());
    }

    [Fact]
    public void Incident_detail_writes_only_incidents_with_their_records_inline()
    {
        // At incident detail nothing but the incident line is written, and its neighbours appear
        // as whole records, not name@ms.
        using var journal = Journal(out var lines, new DiagnosticJournalLimits { Detail = DiagnosticDetail.Incidents, IncidentAfter = 1 });
        journal.Event("focus", "window", "x");
        journal.Incident("stuck", "no echo");
        journal.Event("blur");
        Assert.True(journal.Drain(Wait));

        var incident = Json(Assert.Single(lines));
        Assert.Equal("x", incident.GetProperty("before")[0].GetProperty("window").GetString());
        Assert.Equal("blur", incident.GetProperty("after")[0].GetProperty("t").GetString());
    }

    [Fact]
    public void Repeated_and_excess_incidents_are_suppressed_and_waiting_ones_are_written_on_expiry_or_dispose()
    {
        long now = 1000;
        // Not disposed by using, because the test checks what Dispose itself writes.
        var journal = Journal(out var lines, new DiagnosticJournalLimits { MaxIncidentsPerMinute = 2 }, () => now);
        journal.Incident("a", "first");
        // Same key within the minute: suppressed.
        journal.Incident("a", "same key");
        journal.Incident("b", "second");
        // Third distinct incident in the minute is over the cap of 2: suppressed.
        journal.Incident("c", "over the cap");
        // 61 seconds is past the one-minute window, so "a" may be raised again.
        now += 61_000;
        journal.Incident("a", "window passed");
        // Only two incident lines so far; the third still waits for following records and is
        // written by Dispose.
        Assert.True(journal.Drain(Wait) && journal.Drain(Wait));
        Assert.Equal(2, lines.Count(l => IsRecord(l, "incident")));
        journal.Dispose();

        // Two were suppressed, yet all five calls count as raised.
        Assert.Equal(2, journal.SuppressedIncidents);
        Assert.Equal(5, journal.CounterValue("incident.raised"));
        Assert.Equal(3, lines.Count(l => IsRecord(l, "incident")));
        Assert.Contains(lines, l => l.Contains("\"key\":\"incident-suppressed:a\",\"count\":1"));
        Assert.Contains(lines, l => l.StartsWith("{\"t\":\"summary\",\"final\":true"));
    }

    [Fact]
    public async Task Rings_and_open_operations_are_bounded_and_bursts_coalesce()
    {
        // Ring of 2 operations and at most 1 open at a time.
        using var journal = Journal(out var lines, new DiagnosticJournalLimits { OperationRing = 2, MaxOpenOperations = 1 });
        // Left open; beginning "b" goes over the open limit, so "a" is ended as abandoned.
        journal.BeginOperation("a");
        journal.EndOperation(journal.BeginOperation("b"), "ok");
        journal.EndOperation(journal.BeginOperation("c"), "ok");
        for (var i = 0; i < 3; i++)
            journal.Event("worker.request", "n", i);
        var report = Json(await journal.CaptureReport(null));

        Assert.Contains(lines, l => l.Contains("\"name\":\"a\"") && l.Contains("\"outcome\":\"abandoned\""));
        Assert.Equal(["b", "c"], report.GetProperty("ops").EnumerateArray().Select(o => o.GetProperty("name").GetString()));
        // Three operations ended (a, b, c) in a ring of two, so one was overwritten.
        Assert.Equal(1, journal.OverwrittenOperations);
        var context = Assert.Single(report.GetProperty("context").EnumerateArray());
        // Three identical events in a row coalesce into one entry with repeat 3, keeping the first
        // one's fields (n = "0").
        Assert.Equal((3, "0"), (context.GetProperty("repeat").GetInt32(), context.GetProperty("n").GetString()));
    }

    [Fact]
    public void Caller_fields_are_escaped_limited_and_kept_from_shadowing_record_keys()
    {
        using var journal = Journal(out var lines, new DiagnosticJournalLimits { MaxFieldChars = 5 });
        // The trailing "odd" has no value and is dropped.
        journal.Event("e", "ms", "a\"b\n", "long", "abcdefgh", "odd");
        Assert.True(journal.Drain(Wait));

        var record = Json(Assert.Single(lines));
        Assert.Equal("a\"b\n", record.GetProperty("f.ms").GetString());
        // "abcdefgh" is 8 chars over a limit of 5: the first 5 are kept and "[+3]" counts the
        // dropped ones.
        Assert.Equal("abcde…[+3]", record.GetProperty("long").GetString());
        Assert.False(record.TryGetProperty("odd", out _));
        Assert.Equal(1, journal.Truncated);
    }

    [Fact]
    public void Flattened_settings_are_published_in_full_then_as_differences()
    {
        using var journal = Journal(out _);
        journal.PublishSettings("start", SettingsSnapshot.Flatten(new { A = 1, B = "x" }, "s."));
        journal.PublishSettings("change", SettingsSnapshot.Flatten(new { A = 2, C = true }, "s."));
        Assert.True(journal.Drain(Wait));

        var header = journal.HeaderLines();
        Assert.Equal(2, header.Count);
        var change = Json(header[1]);
        // A changed, B removed and C added make 3 changes.
        Assert.Equal(3, change.GetProperty("changes").GetInt32());
        Assert.Equal(["1 -> 2", "x -> (removed)", "(new) true"], new[] { "s.A", "s.B", "s.C" }.Select(k => change.GetProperty(k).GetString()));

        Assert.Equal(3, journal.PublishSettings("reset", new Dictionary<string, string> { ["s.A"] = "2" }, full: true));
        Assert.True(journal.Drain(Wait));
        // A full publish replaces all earlier header lines with one.
        Assert.Contains("\"full\":true", Assert.Single(journal.HeaderLines()));
    }

    [Fact]
    public void Flatten_names_nested_values_and_keeps_empty_and_null_visible()
    {
        // Enums by name, bools lowercase, null as "null", array items indexed, an empty array as
        // "[]", doubles in invariant form.
        var values = SettingsSnapshot.Flatten(new
        {
            Mode = DayOfWeek.Friday,
            Nested = new { On = true, Name = (string?)null },
            List = new[] { 1.5, 2 },
            Empty = Array.Empty<int>()
        }, "settings.");

        Assert.Equal(
            ["settings.Mode=Friday", "settings.Nested.On=true", "settings.Nested.Name=null", "settings.List[0]=1.5", "settings.List[1]=2", "settings.Empty=[]"],
            values.Select(p => p.Key + "=" + p.Value));
    }

    [Fact]
    public void The_log_writes_escaped_lines_and_rotates_the_full_file() => InTempDirectory(dir =>
    {
        var path = Path.Combine(dir, "trace.log");
        DiagnosticLog.Configure(path);
        // A 1-byte limit makes each flush rotate the file written so far.
        DiagnosticLog.OverrideMaximumBytesForTests(1);
        DiagnosticLog.Write("Area", "a\nb\u202Ec");
        DiagnosticLog.Flush(Wait);
        DiagnosticLog.Command("Open", "path", "a b", "n", 3, "odd");
        DiagnosticLog.Flush(Wait);
        DiagnosticLog.Stop(false);

        // The first line went to the previous file; its newline and U+202E are written as escapes.
        Assert.Contains("[Area] a\\nb\\u202Ec", File.ReadAllText(DiagnosticLog.PreviousPath(path)));
        // Command strings are single-quoted, numbers bare, and a key without a value is dropped.
        Assert.EndsWith("[Command] Open path='a b' n=3" + Environment.NewLine, File.ReadAllText(path));
    });

    [Theory]
    [InlineData(false, DiagnosticDetail.Full, 2, DiagnosticLog.MaximumFileBytes)]
    [InlineData(true, DiagnosticDetail.Full, DiagnosticLog.FullDetailRetainedFiles, DiagnosticLog.FullDetailMaximumFileBytes)]
    [InlineData(true, DiagnosticDetail.Incidents, 2, DiagnosticLog.CompactMaximumFileBytes)]
    public void Each_log_level_gets_its_rotation_limits_and_journal(bool compact, DiagnosticDetail detail, int files, long bytes) => InTempDirectory(dir =>
    {
        DiagnosticLog.Configure(Path.Combine(dir, "trace.log"), compact, detail);
        // Only compact logging creates a journal; full detail there retains more files than the
        // other two levels.
        Assert.Equal((files, bytes), DiagnosticLog.Rotation);
        Assert.Equal(compact, DiagnosticLog.Journal is not null);
    });

    [Fact]
    public void Compact_full_detail_numbers_its_archives_without_losing_lines() => InTempDirectory(dir =>
    {
        var path = Path.Combine(dir, "trace.log");
        DiagnosticLog.Configure(path, compact: true);
        DiagnosticLog.OverrideMaximumBytesForTests(1);
        for (var i = 0; i < 3; i++)
        {
            DiagnosticLog.Write("Round", $"note {i}");
            // Draining before the flush puts each round's line in the file before the next
            // rotation.
            Assert.True(DiagnosticLog.Journal!.Drain(Wait));
            DiagnosticLog.Flush(Wait);
        }
        DiagnosticLog.Stop(false);

        // With three rotations the archives are numbered, so a second previous file exists.
        Assert.True(File.Exists(DiagnosticLog.PreviousPath(path, 2)));
        // Every round's line must appear in some file: rotation loses nothing.
        var all = string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText));
        for (var i = 0; i < 3; i++)
            Assert.Contains($"\"area\":\"Round\",\"text\":\"note {i}\"", all);
    });

    /// <summary>
    /// Null gives "", a value within the length is unchanged, and a longer one keeps its last 3
    /// chars after "…".
    /// </summary>
    [Theory]
    [InlineData(null, 3, "")]
    [InlineData("abc", 3, "abc")]
    [InlineData("abcdef", 3, "…def")]
    public void Tail_keeps_the_last_characters(string? value, int length, string expected) =>
        Assert.Equal(expected, DiagnosticLog.Tail(value, length));

    [Fact]
    public void Visible_and_Escaped_turn_invisible_characters_into_escapes()
    {
        // Visible uses short escapes for CR, LF and tab.
        Assert.Equal("a\\r\\n\\tb\\u200Ec", DiagnosticLog.Visible("a\r\n\tb\u200Ec"));
        Assert.Equal("a b\\u00A0c\\u0009d\\uE000", DiagnosticLog.Escaped("a b\u00A0c\td\uE000"));
    }

    [Fact]
    public void A_crash_record_carries_context_faults_and_withholds_unlisted_messages() => WithEmptyFaultRing(() =>
    {
        // The HResult literal is cast unchecked into a negative int; the record writes it back in
        // hex.
        FaultRing.Note(FaultSite.WorkerDrain, new IOException("C:\\secret", unchecked((int)0x80070002)));
        Exception thrown;
        try { throw new InvalidOperationException("user text", new NullReferenceException("nre")); }
        catch (Exception e) { thrown = e; }
        var start = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);

        var root = Json(CrashRecordWriter.ToJson(Context(start), "crash", "test", thrown, true, start.AddSeconds(12.34), 7, "main", "Smart", true,
            [(new DateTime(2024, 1, 2), "session.started", null), (new DateTime(2024, 1, 2), "mode", "Smart")], FaultRing.Summarize(), false));

        // Uptime 12.34 s is recorded as 12.3.
        Assert.Equal(("1.2.3", 12.3, true), (root.GetProperty("version").GetString(),
            root.GetProperty("processUptimeSeconds").GetDouble(), root.GetProperty("startedHidden").GetBoolean()));
        var exception = root.GetProperty("exception");
        // The message "user text" is replaced, but its length 9 is kept.
        Assert.Equal(("(withheld)", 9), (exception.GetProperty("message").GetString(), exception.GetProperty("messageLength").GetInt32()));
        Assert.NotEqual("", exception.GetProperty("stack").GetString());
        // The inner NullReferenceException keeps its message, unlike the outer one.
        Assert.Equal("nre", exception.GetProperty("inner")[0].GetProperty("message").GetString());
        var com = Json(CrashRecordWriter.ToJson(Context(start), "crash", "test", new System.Runtime.InteropServices.COMException(@"C:\Users\me\report.docx"), false,
            start, 1, "t", "m", true, [], [], false)).GetProperty("exception");
        Assert.Equal("(withheld)", com.GetProperty("message").GetString());
        // A breadcrumb with a null value gets no "value" property.
        Assert.False(root.GetProperty("breadcrumbs")[0].TryGetProperty("value", out _));
        var fault = root.GetProperty("faults")[0];
        // A fault carries only its site and hex HResult; the IOException message is not asserted
        // on.
        Assert.Equal(("WorkerDrain", "0x80070002"), (fault.GetProperty("site").GetString(), fault.GetProperty("hresult").GetString()));
    });

    [Fact]
    public void An_oversized_crash_record_is_rebuilt_with_the_newest_breadcrumbs()
    {
        // 100 breadcrumbs of 1000 chars each take about 100 KB, well over the 64 KiB cap.
        var crumbs = Enumerable.Range(0, 100).Select(i => (DateTime.Now, "b" + i, (string?)new string('x', 1000))).ToList();

        var bytes = CrashRecordWriter.ToJson(Context(DateTimeOffset.Now), "crash", "test", null, false, DateTimeOffset.Now, 1, "t", "m", true, crumbs, [], false);

        Assert.True(bytes.Length <= 65_536);
        var kept = Json(bytes).GetProperty("breadcrumbs");
        // The rebuilt record keeps the newest 16 breadcrumbs, ending with b99.
        Assert.Equal((16, "b99"), (kept.GetArrayLength(), kept[15].GetProperty("name").GetString()));
    }

    [Fact]
    public void Exception_nesting_lists_aggregate_children_and_stops_at_six_levels()
    {
        Exception chain = new DivideByZeroException("deepest");
        for (var i = 0; i < 8; i++)
            chain = new Exception("level", chain);
        // The deep chain is the aggregate's first child, followed by two siblings.
        var aggregate = new AggregateException(chain, new OverflowException(), new OverflowException());

        var root = Json(CrashRecordWriter.ToJson(Context(DateTimeOffset.Now), "crash", "test", aggregate, false,
            DateTimeOffset.Now, 1, "t", "m", true, [], [], false)).GetProperty("exception");

        Assert.Equal(3, root.GetProperty("inner").GetArrayLength());
        var levels = 1;
        for (var e = root; e.TryGetProperty("inner", out var inner); e = inner[0])
            levels++;
        // Following first inners from the root stops at 6 levels, though the chain is 10 deep.
        Assert.Equal(6, levels);
    }

    [Fact]
    public void The_fault_ring_keeps_the_newest_64_and_summarizes_by_site_and_type() => WithEmptyFaultRing(() =>
    {
        for (var i = 0; i < 70; i++)
            FaultRing.Note(i < 69 ? FaultSite.ShortcutChord : FaultSite.ExitStep, new InvalidOperationException { HResult = i });

        // Count is every fault ever noted, not just those still in the ring.
        Assert.Equal(70, FaultRing.Count);
        var snapshot = FaultRing.Snapshot();
        // 70 notes in a ring of 64 drop the first 6, so the oldest kept is HResult 6.
        Assert.Equal((64, 6), (snapshot.Count, snapshot[0].HResult));
        var summary = FaultRing.Summarize();
        // The summary counts only kept entries: 63 ShortcutChord faults (6..68), reporting the
        // last HResult, 68.
        Assert.Equal((FaultSite.ShortcutChord, 63, 68), (summary[0].Site, summary[0].Count, summary[0].HResult));
        Assert.Equal((FaultSite.ExitStep, 1), (summary[1].Site, summary[1].Count));
        FaultRing.ResetForTests();
        Assert.Empty(FaultRing.Snapshot());
    });

    [Fact]
    public void Previous_sessions_are_loaded_judged_and_noticed_once() => InTempDirectory(dir =>
    {
        var mine = SessionMarkerStore.Begin(dir, Context(DateTimeOffset.Now.AddMinutes(-1)), "Smart");
        var crashed = mine with { Pid = mine.Pid + 1 };
        // The clean session started 30 s earlier, so it sorts first among the others.
        var clean = mine with { Pid = mine.Pid + 2, Start = mine.Start.AddSeconds(-30), Clean = true };
        Assert.True(SessionMarkerStore.Save(dir, crashed) && SessionMarkerStore.Save(dir, clean));
        // A crash file named with crashed's pid and a time 5 s after its start belongs to that
        // session.
        File.WriteAllText(Path.Combine(dir, string.Create(CultureInfo.InvariantCulture,
            $"crash-{crashed.Start.LocalDateTime.AddSeconds(5):yyyyMMdd-HHmmss-fff}-{crashed.Pid}-x.json")), "{}");

        var own = SessionMarkerStore.Parse(File.ReadAllText(SessionMarkerStore.PathFor(dir, Environment.ProcessId)))!;
        Assert.Equal(("1.2.3", "Smart", false), (own.Version, own.TypingMode, own.Clean));
        // The current process's own marker is left out.
        var others = SessionMarkerStore.LoadOthers(dir, mine.Pid);
        Assert.Equal([clean.Pid, crashed.Pid], others.Select(m => m.Pid));

        var judgement = SessionOutcomeClassifier.JudgeAll(others, m => SessionMarkerStore.CrashRecordsOf(dir, m), _ => false);
        // Only the crashed session with a record is offered as a notice.
        Assert.Equal((SessionOutcome.CrashedWithRecord, crashed.Pid), (judgement.ToNotice!.Value.Outcome, judgement.ToNotice.Value.Marker.Pid));
        foreach (var judged in judgement.NewlyJudged)
            SessionMarkerStore.Save(dir, judged.Pid == crashed.Pid ? judged with { Noticed = true } : judged);

        // No crash records are passed this time; the outcomes saved with the markers are used
        // instead.
        var again = SessionOutcomeClassifier.JudgeAll(SessionMarkerStore.LoadOthers(dir, mine.Pid), _ => [], _ => false);
        // Sessions already judged are not judged again, and a noticed crash is not offered twice.
        Assert.Empty(again.NewlyJudged);
        Assert.Null(again.ToNotice);
        Assert.Equal(SessionOutcome.CrashedWithRecord, again.Newest!.Value.Outcome);
    });

    [Fact]
    public void A_marker_round_trips_and_damaged_markers_are_rejected()
    {
        var start = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(3.5));
        // A +3:30 offset checks that the start keeps its offset through the round trip.
        var marker = Marker(42, start) with { Faults = [new FaultSummary(FaultSite.WorkerDrain, "System.IO.IOException", unchecked((int)0x80070002), 3, 10, 20)] };
        var json = Encoding.UTF8.GetString(SessionMarkerStore.ToJson(marker));

        var parsed = SessionMarkerStore.Parse(json)!;
        // Faults are compared on their own, since record equality compares the list by reference.
        Assert.Equal(marker with { Faults = parsed.Faults }, parsed);
        Assert.Equal(marker.Faults, parsed.Faults);
        // An unknown fault site drops that fault but the marker still parses.
        Assert.Empty(SessionMarkerStore.Parse(json.Replace("WorkerDrain", "RetiredSite"))!.Faults);
        // A marker missing required fields is rejected as null, like text that is not JSON.
        Assert.Null(SessionMarkerStore.Parse("{\"pid\":1}"));
        Assert.Null(SessionMarkerStore.Parse("not json"));
    }

    [Theory]
    [InlineData(true, true, 1, SessionOutcome.Unknown)]
    [InlineData(false, true, 1, SessionOutcome.CleanExit)]
    [InlineData(false, false, 1, SessionOutcome.CrashedWithRecord)]
    [InlineData(false, false, 0, SessionOutcome.EndedWithoutRecord)]
    public void A_session_is_classified_from_its_marker_and_records(bool running, bool clean, int records, SessionOutcome expected) =>
        Assert.Equal(expected, SessionOutcomeClassifier.Classify(
            Marker(1, DateTimeOffset.Now, clean), Enumerable.Repeat("crash.json", records).ToList(), _ => running));

    [Fact]
    public void A_newer_clean_exit_hides_an_older_abnormal_end_and_running_sessions_stay_unjudged()
    {
        // Pid 1 starts first, pid 2 a minute later and still running, pid 3 two minutes later and
        // clean.
        var start = DateTimeOffset.Now.AddHours(-1);
        var judgement = SessionOutcomeClassifier.JudgeAll(
            [Marker(3, start.AddMinutes(2), clean: true), Marker(1, start), Marker(2, start.AddMinutes(1))],
            _ => [], m => m.Pid == 2);

        // Pid 2 is running, so it stays unjudged; the rest are in start order.
        Assert.Equal([1, 3], judgement.NewlyJudged.Select(m => m.Pid));
        // The judged outcome is stored on the marker as its enum name.
        Assert.Equal("EndedWithoutRecord", judgement.NewlyJudged[0].Outcome);
        Assert.Equal((SessionOutcome.CleanExit, 3), (judgement.Newest!.Value.Outcome, judgement.Newest.Value.Marker.Pid));
        // The newer clean exit means the older abnormal end is not offered as a notice.
        Assert.Null(judgement.ToNotice);
    }

    [Theory]
    [InlineData(5.0, 0, true)]
    [InlineData(-0.5, 0, true)]
    [InlineData(-5.0, 0, false)]
    [InlineData(5.0, 1, false)]
    public void A_crash_record_belongs_to_a_session_by_pid_and_time(double offsetSeconds, int pidDelta, bool expected)
    {
        var marker = Marker(4321, DateTimeOffset.Now.AddHours(-1));
        // Names use the local start time; the case data show +5 s and -0.5 s accepted and -5 s
        // rejected.
        var name = string.Create(CultureInfo.InvariantCulture,
            $"crash-{marker.Start.LocalDateTime.AddSeconds(offsetSeconds):yyyyMMdd-HHmmss-fff}-{marker.Pid + pidDelta}-a.json");

        Assert.Equal(expected, SessionMarkerStore.RecordBelongsTo(name, marker));
        // A name without a pid never belongs to a session.
        Assert.False(SessionMarkerStore.RecordBelongsTo("crash-20240101-000000-000.json", marker));
    }
}
