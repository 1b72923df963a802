/*
 * Reads and writes the per-process session marker files, named session-<pid>.json, and finds the
 * crash records that belong to a marker. Begin builds an unclean, unjudged marker for the running
 * process and saves it, and later updates go through Save, which replaces the file by way of a
 * temporary copy. LoadOthers reads markers back through Parse and skips files that cannot be read
 * or parsed. ToJson and Parse use the same field names, so a marker survives the round trip.
 * CrashRecordsOf and RecordBelongsTo match crash-*.json names by PID and time, and Prune trims old
 * session, crash and fault files.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SmartInput.Core.Diagnostics;

/// <summary>
/// セッション印の入出力。ファイルシステムに触れる分と、印の読み書きをここに集めている。
/// 判定そのものは <see cref="SessionOutcomeClassifier"/>、印の形は
/// <see cref="SessionMarker"/> が持つ。
/// </summary>
public static class SessionMarkerStore
{
    private const string Prefix = "session-";

    /// <summary>
    /// The PID is formatted with the invariant culture, so PID 4312 always gives session-4312.json,
    /// whatever the machine's culture.
    /// </summary>
    public static string PathFor(string directory, int pid)
        => Path.Combine(directory, string.Create(CultureInfo.InvariantCulture, $"{Prefix}{pid}.json"));

    /// <summary>
    /// The new marker has Clean and Noticed false, no Outcome and no faults, with LastSeen set to
    /// now.
    /// </summary>
    public static SessionMarker Begin(string directory, CrashContext context, string typingMode)
    {
        var marker = new SessionMarker(
            Environment.ProcessId,
            context.ProcessStart,
            context.Version,
            context.Commit,
            context.StartedHidden,
            typingMode,
            DateTimeOffset.Now,
            Clean: false,
            Noticed: false,
            Outcome: null,
            Faults: []);

        // The bool from Save is not checked here, so the marker is returned whether or not it
        // reached the disk.
        Save(directory, marker);
        return marker;
    }

    /// <summary>
    /// Returns false on IO or access errors instead of throwing, and any other exception propagates
    /// to the caller.
    /// </summary>
    public static bool Save(string directory, SessionMarker marker)
    {
        try
        {
            Directory.CreateDirectory(directory);
            var path = PathFor(directory, marker.Pid);
            // The JSON is written in full to path.tmp first and then moved over the real file with
            // overwrite, so the .json file is replaced in one step rather than being rewritten in
            // place.
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, ToJson(marker));
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>自分以外のPIDの印を、起動時刻の古い順に返す。</summary>
    public static IReadOnlyList<SessionMarker> LoadOthers(string directory, int currentPid)
    {
        var markers = new List<SessionMarker>();
        if (!Directory.Exists(directory))
            return markers;

        foreach (var file in Directory.EnumerateFiles(directory, Prefix + "*.json"))
        {
            try
            {
                // Parse returns null for malformed content, so a corrupt marker is skipped just
                // like an unreadable one, as is the marker of the current PID.
                var marker = Parse(File.ReadAllText(file));
                if (marker is not null && marker.Pid != currentPid)
                    markers.Add(marker);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // ファイルを別プロセスが書いている最中には読めないことがある。そのまま次へ。
            }
        }
        // Sorted by Start, so the oldest session comes first in the list.
        return markers.OrderBy(marker => marker.Start).ToList();
    }

    /// <summary>
    /// For each pattern on its own, the keep files with the newest last-write time survive and the
    /// rest are deleted: with 25 session files and keep 20, the 5 oldest go. With keep 0, every
    /// matching file is deleted.
    /// </summary>
    public static void Prune(string directory, int keep = 20)
    {
        if (!Directory.Exists(directory))
            return;

        foreach (var pattern in new[] { Prefix + "*.json", "crash-*.json", "fault-*.json" })
        {
            foreach (var file in new DirectoryInfo(directory)
                .EnumerateFiles(pattern)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .Skip(keep))
            {
                // A failed delete is ignored, so one locked file does not stop the rest of the
                // pruning.
                try { file.Delete(); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// そのセッションに属するクラッシュ記録 (crash-*.json) のファイル名を返す。
    /// </summary>
    public static IReadOnlyList<string> CrashRecordsOf(string directory, SessionMarker marker)
    {
        if (!Directory.Exists(directory))
            return [];

        var matches = new List<string>();
        foreach (var file in Directory.EnumerateFiles(directory, "crash-*.json"))
        {
            var name = Path.GetFileName(file);
            if (RecordBelongsTo(name, marker))
                matches.Add(name);
        }
        return matches;
    }

    /// <summary>
    /// ファイル名から、時刻がそのセッションの起動以降のもので、PIDが印のものかを調べる。
    /// 時刻も比べるのは、PIDが再利用されるため。
    /// </summary>
    public static bool RecordBelongsTo(string fileName, SessionMarker marker)
    {
        // Expects names shaped like crash-yyyyMMdd-HHmmss-fff-<pid>-<rest>.json: after splitting
        // on '-', parts 1 to 3 are the timestamp and part 4 is the PID, and at least one more part
        // must follow.
        var parts = Path.GetFileNameWithoutExtension(fileName).Split('-');
        if (parts.Length < 6 || parts[0] != "crash" || parts[4] != marker.Pid.ToString(CultureInfo.InvariantCulture))
            return false;

        // The three timestamp parts are rejoined and parsed as local time, and an unparseable
        // stamp gives false. A record stamped up to one second before the marker's Start still
        // counts, but older records with the same PID do not.
        return DateTime.TryParseExact(
                string.Create(CultureInfo.InvariantCulture, $"{parts[1]}-{parts[2]}-{parts[3]}"),
                "yyyyMMdd-HHmmss-fff",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeLocal,
                out var time)
            && time >= marker.Start.LocalDateTime.AddSeconds(-1);
    }

    /// <summary>
    /// Start and LastSeen use the round-trip "O" format, so Parse restores them with their offset.
    /// outcome and endedBy are left out when null, and Parse reads a missing key back as null.
    /// </summary>
    public static byte[] ToJson(SessionMarker marker)
    {
        using var stream = new MemoryStream();
        // The writer is disposed in its own block before ToArray, because Utf8JsonWriter buffers
        // output and flushes it on dispose.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("pid", marker.Pid);
            writer.WriteString("start", marker.Start.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteString("version", marker.Version);
            writer.WriteString("commit", marker.Commit);
            writer.WriteBoolean("startedHidden", marker.StartedHidden);
            writer.WriteString("typingMode", marker.TypingMode);
            writer.WriteString("lastSeen", marker.LastSeen.ToString("O", CultureInfo.InvariantCulture));
            writer.WriteBoolean("clean", marker.Clean);
            writer.WriteBoolean("noticed", marker.Noticed);
            if (marker.Outcome is not null)
                writer.WriteString("outcome", marker.Outcome);
            if (marker.EndedBy is not null)
                writer.WriteString("endedBy", marker.EndedBy);
            CrashRecordWriter.WriteFaults(writer, marker.Faults);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// pid, start, version, commit, lastSeen and clean are required: a missing key, a wrong value
    /// kind or a bad date makes the whole result null. startedHidden, typingMode and noticed
    /// default to false or "" when absent.
    /// </summary>
    public static SessionMarker? Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            var faults = new List<FaultSummary>();
            if (root.TryGetProperty("faults", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in list.EnumerateArray())
                {
                    var site = entry.GetProperty("site");
                    // An unknown site name drops only that fault entry. A site that is not a
                    // string throws InvalidOperationException, which makes the whole marker null.
                    if (!Enum.TryParse(site.GetString(), out FaultSite parsedSite))
                        continue;

                    // The hresult is stored as text with a two-character prefix, and the
                    // characters after it are parsed as hex, so "0x0000001F" gives 31. A missing,
                    // short or unparseable value gives 0.
                    var hresult = entry.TryGetProperty("hresult", out var hex)
                        ? hex.GetString() is { Length: > 2 } value
                          && int.TryParse(value.AsSpan(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsed)
                            ? parsed
                            : 0
                        : 0;
                    // Unlike an unknown site, a missing type, count, firstMs or lastMs throws
                    // KeyNotFoundException and rejects the whole marker.
                    faults.Add(new FaultSummary(
                        parsedSite,
                        entry.GetProperty("type").GetString() ?? "",
                        hresult,
                        entry.GetProperty("count").GetInt32(),
                        entry.GetProperty("firstMs").GetInt64(),
                        entry.GetProperty("lastMs").GetInt64()));
                }
            }

            return new SessionMarker(
                root.GetProperty("pid").GetInt32(),
                DateTimeOffset.Parse(root.GetProperty("start").GetString()!, CultureInfo.InvariantCulture),
                root.GetProperty("version").GetString() ?? "",
                root.GetProperty("commit").GetString() ?? "",
                root.TryGetProperty("startedHidden", out var hidden) && hidden.GetBoolean(),
                root.TryGetProperty("typingMode", out var mode) ? mode.GetString() ?? "" : "",
                DateTimeOffset.Parse(root.GetProperty("lastSeen").GetString()!, CultureInfo.InvariantCulture),
                root.GetProperty("clean").GetBoolean(),
                root.TryGetProperty("noticed", out var noticed) && noticed.GetBoolean(),
                root.TryGetProperty("outcome", out var outcome) ? outcome.GetString() : null,
                faults)
            {
                // EndedBy is an init property outside the positional constructor, so it is set in
                // the object initializer.
                EndedBy = root.TryGetProperty("endedBy", out var endedBy) ? endedBy.GetString() : null,
            };
        }
        catch (Exception exception) when (
            exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
