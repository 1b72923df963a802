/*
 * Keeps two tallies of user feedback on layout conversions, rejections and Persian-conversion
 * votes, each in a dictionary keyed by ConversionLearningPolicy.Key over the typed text and the
 * source and target layout ids. The constructor loads both from a JSON file once. After that,
 * every mutator takes the same lock, changes a count, and rewrites the whole file before
 * returning. Counts exist only while positive: withdrawing the last vote removes the entry, and
 * Load discards non-positive or incomplete records. Read and write failures are swallowed, so the
 * in-memory tallies keep working when the file cannot be used.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SmartInput.Core.Detection;

namespace SmartInput.App.Services;

/// <summary>
/// In-memory-first wrapper around the persisted learning file.
///
/// Keeps per-pair rejection counts and per-pair Persian-conversion counts,
/// keyed by <see cref="ConversionLearningPolicy.Key"/>, and persists a new
/// snapshot best-effort to disk after every change.
/// </summary>
internal sealed class ConversionLearningStore
{
    /// <summary>
    /// Destination of every save; the temporary file sits beside it with a .tmp suffix.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// Each value also carries the trimmed typed text and layout ids, so the file can be rebuilt
    /// from the values alone.
    /// </summary>
    private readonly Dictionary<string, RejectionRecord> _records;
    private readonly Dictionary<string, PersianConversionRecord> _conversions;
    /// <summary>
    /// Guards both dictionaries; every public member except the constructor locks it, and saves run
    /// inside the lock, so file writes never interleave with each other or with changes.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Shared by Load and TrySave so names read back the way they were written; WhenWritingNull
    /// drops the PersianConversions property when there are no votes.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public ConversionLearningStore(string path)
    {
        _path = path;

        // Load returns empty lists for a missing or unreadable file, so construction still
        // succeeds on a first run.
        var loaded = Load(path);

        // Keys are rebuilt from the stored fields rather than read from disk, and compared
        // ordinally.
        _records = loaded.Rejections.ToDictionary(
            record => ConversionLearningPolicy.Key(record.Typed, record.SourceLayout, record.TargetLayout),
            StringComparer.Ordinal);
        _conversions = loaded.Conversions.ToDictionary(
            record => ConversionLearningPolicy.Key(record.Typed, record.SourceLayout, record.TargetLayout),
            StringComparer.Ordinal);
    }

    public LearnedPreference RecordRejection(string typed, string sourceLayoutId, string targetLayoutId)
    {
        lock (_sync)
        {
            var key = ConversionLearningPolicy.Key(typed, sourceLayoutId, targetLayoutId);
            // A missing key counts as zero, so the first rejection yields 1.
            var previous = _records.TryGetValue(key, out var r) ? r.Rejections : 0;
            var next = previous + 1;
            // Replaces the record outright and refreshes the timestamp; the stored typed text is
            // trimmed while the key is derived from the text as passed.
            _records[key] = new RejectionRecord(typed.Trim(), sourceLayoutId, targetLayoutId, next, DateTimeOffset.UtcNow);
            TrySave();
            // The new count goes through the policy rather than being returned raw.
            return ConversionLearningPolicy.ForRejections(next, null);
        }
    }

    /// <summary>
    /// Same update as RecordRejection but returns the new count itself, e.g. 2 after one earlier
    /// rejection.
    /// </summary>
    public int AddRejection(string typed, string sourceLayoutId, string targetLayoutId)
    {
        lock (_sync)
        {
            var key = ConversionLearningPolicy.Key(typed, sourceLayoutId, targetLayoutId);
            var previous = _records.TryGetValue(key, out var r) ? r.Rejections : 0;
            var next = previous + 1;
            _records[key] = new RejectionRecord(typed.Trim(), sourceLayoutId, targetLayoutId, next, DateTimeOffset.UtcNow);
            TrySave();
            return next;
        }
    }

    public int WithdrawRejection(string typed, string sourceLayoutId, string targetLayoutId)
    {
        lock (_sync)
        {
            var key = ConversionLearningPolicy.Key(typed, sourceLayoutId, targetLayoutId);
            // Withdrawing an unknown pair changes nothing and skips the save.
            if (!_records.TryGetValue(key, out var record))
            {
                return 0;
            }

            // A count of 1 becomes 0 and the entry is removed, while 3 becomes 2 and stays; the
            // with-copy keeps the old LastRejectedUtc.
            var next = record.Rejections - 1;
            if (next <= 0)
            {
                _records.Remove(key);
            }
            else
            {
                _records[key] = record with { Rejections = next };
            }

            TrySave();

            // Clamped so callers never see a negative count.
            return Math.Max(next, 0);
        }
    }

    /// <summary>
    /// Records a Persian-conversion vote for the given layout pair.
    /// </summary>
    public int AddPersianConversion(string typed, string sourceLayoutId, string targetLayoutId)
    {
        lock (_sync)
        {
            var key = ConversionLearningPolicy.Key(typed, sourceLayoutId, targetLayoutId);
            // Same scheme as AddRejection on the conversion dictionary: the first vote yields 1
            // and the timestamp is refreshed.
            var previous = _conversions.TryGetValue(key, out var c) ? c.Conversions : 0;
            var next = previous + 1;
            _conversions[key] = new PersianConversionRecord(typed.Trim(), sourceLayoutId, targetLayoutId, next, DateTimeOffset.UtcNow);
            TrySave();
            return next;
        }
    }

    public int WithdrawPersianConversion(string typed, string sourceLayoutId, string targetLayoutId)
    {
        lock (_sync)
        {
            var key = ConversionLearningPolicy.Key(typed, sourceLayoutId, targetLayoutId);
            if (!_conversions.TryGetValue(key, out var record))
            {
                return 0;
            }

            // Same rule as WithdrawRejection: entries reaching zero are removed, and the others
            // keep their last-converted time.
            var next = record.Conversions - 1;
            if (next <= 0)
            {
                _conversions.Remove(key);
            }
            else
            {
                _conversions[key] = record with { Conversions = next };
            }

            TrySave();

            return Math.Max(next, 0);
        }
    }

    /// <summary>
    /// Returns the Persian-vote count for the requested pair.
    /// </summary>
    public int GetPersianConversions(string typed, string sourceLayoutId, string targetLayoutId)
    {
        lock (_sync)
        {
            return _conversions.TryGetValue(
                ConversionLearningPolicy.Key(typed, sourceLayoutId, targetLayoutId),
                out var record) ? record.Conversions : 0;
        }
    }

    /// <summary>
    /// Forgets all Persian-conversion votes for this typed string.
    /// </summary>
    public void ResetPersianConversions(string typed)
    {
        lock (_sync)
        {
            // Saves only when something was removed, so resetting an unseen string leaves the file
            // untouched.
            if (RemoveAll(_conversions, typed) > 0)
            {
                TrySave();
            }
        }
    }

    /// <summary>
    /// Forgets all learning for this typed string across both directions.
    /// </summary>
    public void Forget(string typed)
    {
        lock (_sync)
        {
            // Both removals run before the sum is tested, and one save covers both dictionaries.
            if (RemoveAll(_records, typed) + RemoveAll(_conversions, typed) > 0)
            {
                TrySave();
            }
        }
    }

    /// <summary>
    /// Matches entries by key text rather than by the stored Typed field.
    /// </summary>
    private static int RemoveAll<T>(Dictionary<string, T> records, string typed)
    {
        // The typed text is trimmed and lower-cased invariantly before matching; e.g. " Salam "
        // matches keys ending in "|salam".
        var suffix = "|" + typed.Trim().ToLowerInvariant();
        // Requiring exactly two '|' characters skips any key that contains further '|' characters,
        // even if its ending matches.
        var keys = records.Keys
            .Where(key => key.EndsWith(suffix, StringComparison.Ordinal) && key.Count(c => c == '|') == 2)
            .ToList();

        // Keys were copied to a list first, because removing from a Dictionary while enumerating
        // its Keys throws.
        foreach (var key in keys)
        {
            records.Remove(key);
        }

        return keys.Count;
    }

    public int GetRejections(string typed, string sourceLayoutId, string targetLayoutId)
    {
        lock (_sync)
        {
            return _records.TryGetValue(
                ConversionLearningPolicy.Key(typed, sourceLayoutId, targetLayoutId),
                out var record) ? record.Rejections : 0;
        }
    }

    /// <summary>
    /// Reads the persisted file, dropping incomplete or non-positive records.
    /// </summary>
    private static (IReadOnlyList<RejectionRecord> Rejections, IReadOnlyList<PersianConversionRecord> Conversions) Load(string? path)
    {
        // Having no file yet is the normal first-run case and yields two empty lists.
        if (path is null || !File.Exists(path))
        {
            return ([], []);
        }

        try
        {
            // A null result, as from a JSON literal null, falls through the null-conditional
            // chains to empty lists.
            var legacy = JsonSerializer.Deserialize<LearningFile>(File.ReadAllText(path), SerializerOptions);
            // Records with blank typed text or layout ids, or counts of zero or less, are dropped
            // here, so the dictionaries only ever hold positive counts.
            var rejections = legacy?.Rejections?.Where(record =>
                    !string.IsNullOrWhiteSpace(record.Typed)
                    && !string.IsNullOrWhiteSpace(record.SourceLayout)
                    && !string.IsNullOrWhiteSpace(record.TargetLayout)
                    && record.Rejections > 0)
                .ToList() ?? [];

            // A file without a persianConversions property gives null here and loads no votes.
            var conversions = legacy?.PersianConversions?.Where(record =>
                    !string.IsNullOrWhiteSpace(record.Typed)
                    && !string.IsNullOrWhiteSpace(record.SourceLayout)
                    && !string.IsNullOrWhiteSpace(record.TargetLayout)
                    && record.Conversions > 0)
                .ToList() ?? [];

            return (rejections, conversions);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Corrupt or unreadable file — start fresh. The best-effort
            // learning loop must never block the user.
            return ([], []);
        }
    }

    private void TrySave()
    {
        if (_path is null)
        {
            return;
        }

        try
        {
            // A bare file name has an empty directory part, so nothing is created and the path is
            // used as given.
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Atomic write: a temp file replaced over the destination so a
            // crash mid-save never leaves a half-written (corrupt) file.
            var temp = _path + ".tmp";
            // SchemaVersion is always written as 1, and the whole state is serialized on each
            // save, not just the changed entry.
            var data = new LearningFile(
                SchemaVersion: 1,
                Rejections: _records.Values.ToList(),
                PersianConversions: _conversions.Count == 0 ? null : _conversions.Values.ToList());
            File.WriteAllText(temp, JsonSerializer.Serialize(data, SerializerOptions));
            // overwrite: true lets the move replace the existing file; if the move fails, the .tmp
            // file can remain and the next save overwrites it.
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort persistence only.
        }
    }

    // Persistence DTOs; the camelCase naming policy shapes the on-disk JSON.
    private sealed record LearningFile(
        int SchemaVersion,
        IReadOnlyList<RejectionRecord> Rejections,
        IReadOnlyList<PersianConversionRecord>? PersianConversions = null);

    /// <summary>
    /// The timestamps are stored per record but never read by this class.
    /// </summary>
    private sealed record RejectionRecord(string Typed, string SourceLayout, string TargetLayout,
        int Rejections, DateTimeOffset LastRejectedUtc);

    private sealed record PersianConversionRecord(string Typed, string SourceLayout, string TargetLayout,
        int Conversions, DateTimeOffset LastConvertedUtc);
}
