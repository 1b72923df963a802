using System.IO;
using System.Text.Json;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;
using SmartInput.Windows.Input;

namespace SmartInput.App.Services;

/// <summary>The Last-Word Repair "execution route" decision: what the chord may do next.</summary>
/// <param name="Available">Whether the route is available on this machine.</param>
/// <param name="Description">The available route; for the unavailable route, why it is unavailable.</param>
/// <param name="Blocker">The blocker blocking the route, empty when the route is available.</param>
/// <param name="SmallestViableIntegration">The smallest integration that would make the route available.</param>
internal sealed record LastWordExecutionRoute(bool Available, string Description, string Blocker, string SmallestViableIntegration)
{
    /// <summary>The route the application takes: a TSF text service replaces the word in the editor's own edit session,
    /// the SendInput → UIA → clipboard chain being the fallback for the windows a text service cannot reach.</summary>
    public static LastWordExecutionRoute Current { get; } = new(
        Available: true,
        Description: "TSF text service (ADR-042): read and replace inside the editor's edit session; one operation in flight; no hook editing",
        Blocker: "None while the text service is installed. Without it the chord stays with the application. ADR-029 (hook messages to a classic Edit control) is not used.",
        SmallestViableIntegration: "Implemented: TSF edit session, word before an empty selection, revalidated at write time, caret restored.");

    /// <summary>The chord listens only when the user has switched Last-Word Repair on and this machine can act on it.</summary>
    public static bool HotkeyIsActive(LastWordSettings settings, LastWordExecutionRoute route) => settings.Enabled && route.Available;

}

/// <summary>A word the user converted by hand: what they typed, the Persian word it became, and how often.</summary>
/// <param name="TypedText">The ASCII transliteration as the user typed it.</param>
/// <param name="PersianWord">The Persian word the conversion produced.</param>
/// <param name="Language">The language of the dictionary the conversion came from.</param>
/// <param name="UseCount">How many times the user has made this exact conversion.</param>
/// <param name="FirstSeenUtc">When the conversion was first recorded.</param>
/// <param name="LastSeenUtc">When it was last recorded; drives the "most recent" ordering.</param>
public sealed record ManualConversionCandidate
{
    /// <summary>Generated directly; the string-opaque SmartInput.UserId is private to SmartInput.Core.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public required string TypedText { get; init; }

    public required string PersianWord { get; init; }

    public EntryLanguage Language { get; init; }

    /// <summary>
    /// A new candidate starts at 1, and each later Record of the same word adds one.
    /// </summary>
    public int UseCount { get; init; } = 1;

    public DateTimeOffset FirstSeenUtc { get; init; } = DateTimeOffset.UtcNow;

    public DateTimeOffset LastSeenUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>The last use in the user's time, for the review window.</summary>
    public string LastSeenDisplay => LastSeenUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}

/// <summary>
/// The review store for words typed by hand. It does NOT learn: a hand conversion is a cycle-5 candidate and is
/// promoted into learned.json only when UserDictionaryService.CommitWordAsync merges it as a committed word;
/// this store is user-owned in the same sense as learning-ledger.json, the application writes it only on the user's path.
/// It reads and mutates a single in-memory copy: every mutation happens under one lock, every read serves it, and the
/// file is written atomically under the same lock.
/// TrySave failure → UnsavedReason is set and the next Record retries; if a writethrough's save failed,
/// Changed still fires and the UI is told explicitly that this change was not saved — the file still holds the pre-change state.
/// </summary>
public sealed class ManualConversionReviewService
{
    /// <summary>
    /// Deserialization uses these same options, so property names are the on-disk keys. Renaming a
    /// property renames its JSON key, and older files then lose that value.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    /// <summary>
    /// Files with a higher SchemaVersion are set aside and not read, so raising this makes older
    /// builds refuse the new files.
    /// </summary>
    private const int ReviewFormatVersion = 1;

    private readonly string _path;
    private readonly object _sync = new();
    private readonly object _stateSync = new();
    private List<ManualConversionCandidate> _candidates;
    private string? _unsavedReason;

    public ManualConversionReviewService(string? path = null)
    {
        _path = path ?? DictionaryPaths.ManualConversionReview;
        _candidates = Load(_path);
    }

    public event EventHandler? Changed;

    /// <summary>Every remembered candidate, the most recently used first, optionally filtered by a search text matching either the Persian word or its typed form.</summary>
    public IReadOnlyList<ManualConversionCandidate> GetAll(string? search = null)
    {
        lock (_sync)
        {
            IEnumerable<ManualConversionCandidate> candidates = _candidates.AsEnumerable();
            // A null, empty or whitespace-only search returns every candidate. Otherwise the
            // trimmed text is matched as a substring, ignoring case.
            if (!string.IsNullOrWhiteSpace(search))
            {
                string needle = search.Trim();
                candidates = candidates.Where(candidate =>
                    candidate.PersianWord.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                    candidate.TypedText.Contains(needle, StringComparison.OrdinalIgnoreCase));
            }

            // ToArray copies the result while the lock is held, so callers can enumerate it after
            // later mutations without racing them.
            return candidates.OrderByDescending(candidate => candidate.LastSeenUtc).ToArray();
        }
    }

    /// <summary>
    /// Remembers one manual conversion, or refreshes the existing one: the use count goes up by one and the last-seen time is now.
    /// Returns the candidate, or null when the typed text or the word (or its transliteration) is empty.
    /// </summary>
    public ManualConversionCandidate? Record(string typedText, string persianWord, EntryLanguage language = EntryLanguage.Persian)
    {
        string normalizedTypedText = Normalize(typedText);
        string target = Normalize(persianWord);
        // Persian needs at least one character in the Arabic block U+0600–U+06FF and English needs
        // an ASCII letter, so a target made only of digits or punctuation is rejected. Any other
        // language always returns null.
        bool hasTarget = language switch
        {
            EntryLanguage.Persian => target.Any(character => character is >= '\u0600' and <= '\u06FF'),
            EntryLanguage.English => target.Any(character => character is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z')),
            _ => false
        };
        if (normalizedTypedText.Length == 0 || target.Length == 0 || !hasTarget)
        {
            return null;
        }

        ManualConversionCandidate candidate;
        lock (_sync)
        {
            // The Persian word and the language form the identity key; the typed text is not part
            // of it. Typing "salam" and later "salaam" for the same word gives one candidate with
            // UseCount 2 and TypedText "salaam".
            int existing = _candidates.FindIndex(candidate =>
                candidate.Language == language &&
                string.Equals(candidate.PersianWord, target, StringComparison.Ordinal));
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (existing >= 0)
            {
                candidate = _candidates[existing] with
                {
                    TypedText = normalizedTypedText,
                    UseCount = _candidates[existing].UseCount + 1,
                    LastSeenUtc = now
                };
                _candidates[existing] = candidate;
            }
            else
            {
                candidate = new ManualConversionCandidate
                {
                    TypedText = normalizedTypedText,
                    PersianWord = target,
                    Language = language,
                    FirstSeenUtc = now,
                    LastSeenUtc = now
                };
                _candidates.Add(candidate);
            }

            // A failed write does not throw here; it sets UnsavedReason, and the in-memory change
            // stays, so the next save writes it too.
            TrySave();
        }

        // This is raised outside the lock so handlers never run while _sync is held. It fires even
        // when the save failed.
        Changed?.Invoke(this, EventArgs.Empty);
        return candidate;
    }

    /// <summary>
    /// Removes one recorded conversion: a *recorded* use count reaching 0 is the withdrawal needed when
    /// the user adds the word as static instead. Records of a conversion whose word the user later listed themself
    /// count on both sides: the two word lists are one effective silence. Returns whether a candidate existed.
    /// </summary>
    public bool Retract(string persianWord, EntryLanguage language = EntryLanguage.Persian)
    {
        string target = Normalize(persianWord);
        lock (_sync)
        {
            int index = _candidates.FindIndex(candidate =>
                candidate.Language == language &&
                string.Equals(candidate.PersianWord, target, StringComparison.Ordinal));
            if (index < 0)
            {
                return false;
            }

            // A count above 1 drops by one, so a candidate recorded three times needs three
            // retractions before it leaves the list.
            if (_candidates[index].UseCount > 1)
            {
                _candidates[index] = _candidates[index] with { UseCount = _candidates[index].UseCount - 1 };
            }
            else
            {
                _candidates.RemoveAt(index);
            }

            TrySave();
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Removes candidates by id: one atomic save and one Changed event for the change, whatever the
    /// number of items — the bulk silence drains the queue by id range, never one construction per item.
    /// Keeps the changed-only behavior the single removals had: Changed fires (and the file is written) only when at
    /// least one candidate was removed. Returns the number removed.
    /// </summary>
    public int RemoveMany(IEnumerable<Guid> ids)
    {
        // A preserved-but-unconfirmed file blocks removal: writing the rest of this replaces the preserved
        // bytes without putting them anywhere the report names.
        UnreadableFileBackup.ThrowIfBlocked(_path);
        HashSet<Guid> removeIds = ids.ToHashSet();
        if (removeIds.Count == 0)
        {
            return 0;
        }

        int removed;
        lock (_sync)
        {
            // The new list is built apart from _candidates and swapped in only after SaveDurably
            // returns. A failed write leaves memory and file both in the pre-change state and
            // throws to the caller.
            var next = _candidates.Where(candidate => !removeIds.Contains(candidate.Id)).ToList();
            removed = _candidates.Count - next.Count;
            if (removed > 0)
            {
                SaveDurably(next);
                _candidates = next;
            }
        }

        if (removed > 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return removed;
    }

    /// <summary>
    /// Removes the candidate whose Persian word is one of <paramref name="words"/>: a learned
    /// word is committed once, and removing the stale cross-language conversion is what keeps the two lists from
    /// double-suppressing it. The language also matches when given; without it the purge goes by word alone.
    /// Changed fires only when at least one candidate was removed. Returns how many were removed.
    /// </summary>
    public int RemoveWords(IEnumerable<string> words, EntryLanguage? language = null)
    {
        HashSet<string> removeWords = words.Select(Normalize).Where(word => word.Length > 0).ToHashSet(StringComparer.Ordinal);
        if (removeWords.Count == 0)
        {
            return 0;
        }

        int removed;
        lock (_sync)
        {
            // Unlike RemoveMany and Clear, this removes from memory before saving. A failed save
            // leaves the removal in memory and reports it through UnsavedReason.
            removed = _candidates.RemoveAll(candidate =>
                (!language.HasValue || candidate.Language == language.Value) &&
                removeWords.Contains(candidate.PersianWord));
            if (removed > 0)
            {
                TrySave();
            }
        }

        if (removed > 0)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        return removed;
    }

    /// <summary>Removes every candidate. The save happens first, and the memory changes only if the write succeeded, with both behind one lock. Returns the number removed.</summary>
    public int Clear()
    {
        UnreadableFileBackup.ThrowIfBlocked(_path);
        int removed;
        lock (_sync)
        {
            removed = _candidates.Count;
            if (removed == 0)
            {
                return 0;
            }

            // This runs under the same lock as the swap below, so no Record can slip in between
            // the write and the reset.
            SaveDurably(Array.Empty<ManualConversionCandidate>());
            _candidates = [];
        }

        Changed?.Invoke(this, EventArgs.Empty);
        return removed;
    }

    private static string Normalize(string value) => BidiControlCharacters.Remove(value).Trim();

    private static List<ManualConversionCandidate> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return [];
            }

            // A document whose content is the JSON null literal yields null here. An empty or
            // malformed file throws JsonException instead and is handled by the catch below.
            ReviewFile? file = JsonSerializer.Deserialize<ReviewFile>(File.ReadAllText(path), SerializerOptions);
            if (file?.Candidates is null || file.SchemaVersion > ReviewFormatVersion)
            {
                // Each rejection keeps a backup with its own message: a newer version (with that
                // version number), a document without a candidate list, or a null document. The
                // service then starts empty.
                if (file?.Candidates is not null)
                {
                    UnreadableFileBackup.Keep(path, MessageKey.UnreadableNewerFormat, file.SchemaVersion);
                }
                else if (file is not null)
                {
                    UnreadableFileBackup.Keep(path, MessageKey.UnreadableNoCandidatesList);
                }
                else
                {
                    UnreadableFileBackup.Keep(path, MessageKey.UnreadableEmptyFile);
                }
                return [];
            }

            // Entries whose typed text or word is blank are dropped silently rather than failing
            // the whole load.
            return file.Candidates.Where(candidate =>
                !string.IsNullOrWhiteSpace(candidate.TypedText) &&
                !string.IsNullOrWhiteSpace(candidate.PersianWord)).ToList();
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            UnreadableFileBackup.Keep(path, exception.GetType().Name);
            return [];
        }
    }

    /// <summary>Why review-file writes are blocked and what retries; empty when they are not.</summary>
    public string WriteBlockedReason => UnreadableFileBackup.BlockedReason(_path);

    /// <summary>Retries preservation of a blocked review file; the gate lifts only on a confirmed copy.</summary>
    public bool TryRetryPreservation() => UnreadableFileBackup.Retry(_path);

    /// <summary>The persistence problem that stops the manual review from being saved right now, or null when everything is saved. The next Record retries the write, so this is transient state, never converted into an exception.</summary>
    public string? UnsavedReason
    {
        get
        {
            // This uses a lock separate from _sync, so reading the reason never waits behind a
            // save in progress.
            lock (_stateSync)
            {
                return _unsavedReason;
            }
        }
    }

    private void SetUnsaved(string? reason)
    {
        lock (_stateSync)
        {
            _unsavedReason = reason;
        }
    }

    private void Save(IReadOnlyList<ManualConversionCandidate> candidates)
    {
        // Every save path checks the gate first, so no write can replace a file that was set aside
        // but not yet confirmed as copied.
        UnreadableFileBackup.ThrowIfBlocked(_path);
        string? directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, and CreateDirectory is skipped.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The temp file sits next to the target, and the move replaces the target in one step.
        // Readers see the old content or the new, never a partial write. Every caller holds _sync,
        // so two saves never share this temp file.
        string tempPath = _path + ".tmp";
        try
        {
            File.WriteAllText(tempPath, JsonSerializer.Serialize(new ReviewFile(ReviewFormatVersion, candidates), SerializerOptions));
            File.Move(tempPath, _path, overwrite: true);
        }
        catch
        {
            // Best-effort cleanup of the stale temp file; a failing delete is ignored and the original failure is rethrown.
            try { File.Delete(tempPath); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    private void SaveDurably(IReadOnlyList<ManualConversionCandidate> next)
    {
        try
        {
            Save(next);
            SetUnsaved(null);
        }
        catch (StoreWriteBlockedException)
        {
            // The destructive-overwrite gate's hint is the actionable answer; it must reach the UI as typed,
            // not rewritten into a plain save-failed message.
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Other I/O failures are rewrapped with a localized message naming the file; the
            // original stays as the inner exception.
            throw new IOException(
                MessageText.Format(MessageKey.ReviewQueueNotSaved, exception.Message, Path.GetFileName(_path)), exception);
        }
    }

    /// <summary>Saves, and records any persistence problem instead of converting it into an exception.</summary>
    private void TrySave()
    {
        try
        {
            Save(_candidates);
            SetUnsaved(null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetUnsaved(exception.Message);
        }
    }

    private sealed record ReviewFile(int SchemaVersion, IReadOnlyList<ManualConversionCandidate> Candidates);
}
