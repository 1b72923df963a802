using SmartInput.Core.Dictionaries;
using SmartInput.Core.Models;
using SmartInput.Core.Text;
using SmartInput.Core.Text.Localization;
namespace SmartInput.App.Services;
/// <summary>
/// Owns every change to the user's word list. Each write goes through Persist, which cleans and
/// de-duplicates the list, saves it, then updates the in-memory store.
/// </summary>
public sealed class UserDictionaryService
{
    private readonly LexiconStore _lexiconStore;
    private readonly Action<IReadOnlyList<DictionaryEntry>> _saveEntries;
    public UserDictionaryService(LexiconStore lexiconStore,
                                 Action<IReadOnlyList<DictionaryEntry>>? saveEntries = null)
    {
        _lexiconStore = lexiconStore;
        _saveEntries = saveEntries ?? (entries =>
            LexiconLoader.SaveUserDictionary(DictionaryPaths.UserDictionary, entries));
        // Heal an inconsistency where the stored entries are not yet
        // normalized and de-duplicated. Reconcile once at startup so the
        // in-memory store and the saved file agree.
        IReadOnlyList<DictionaryEntry> stored = _lexiconStore.GetUserEntries();
        List<DictionaryEntry> normalized = NormalizeAndDeduplicate(stored);
        // When nothing needed cleaning, startup writes nothing.
        if (!stored.SequenceEqual(normalized))
        {
            // The in-memory store is cleaned first, so this session uses the de-duplicated list
            // even if the save below fails.
            _lexiconStore.UpsertUserEntries(normalized);
            try
            {
                _saveEntries(normalized);
            }
            // Best-effort, startup-time healing only: if the write fails
            // anyway, leaving the two stores inconsistent again and letting
            // this try again later is the least surprising behavior.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    public IReadOnlyList<DictionaryEntry> GetAll() => _lexiconStore.GetUserEntries();
    public DictionaryCatalogPage QueryCatalog(
        string? search,
        EntryLanguage? language,
        int pageIndex,
        int pageSize,
        DictionaryEntrySource? source = null)
        => _lexiconStore.QueryCatalog(search, language, pageIndex, pageSize, source);
    public void Add(DictionaryEntry entry) => AddEntries([entry]);
    public int AddEntries(IEnumerable<DictionaryEntry> entries) => AddEntriesDetailed(entries).Added;
    public DictionaryAddResult AddEntriesDetailed(IEnumerable<DictionaryEntry> entries)
    {
        List<DictionaryEntry> existingEntries = _lexiconStore.GetUserEntries().ToList();
        HashSet<(EntryLanguage Language, string Term)> existing = existingEntries
            .Select(Identity)
            .ToHashSet();
        int added = 0;
        int duplicates = 0;
        int builtInExact = 0;
        List<string> rejected = [];
        List<Guid> addedIds = [];
        List<DictionaryEntryOutcome> outcomes = [];
        List<Guid> confirmedIds = [];
        bool corroborationChanged = false;
        foreach (DictionaryEntry entry in entries)
        {
            if (!DictionaryTermRules.TryNormalize(entry.Term, out string normalizedTerm, out string reason))
            {
                // The rejected term is named in the message unless it is blank.
                rejected.Add(string.IsNullOrWhiteSpace(entry.Term)
                    ? reason
                    : TextCatalog.Format("{0}: {1}", [entry.Term, reason], TextCatalog.IsPersian));
                outcomes.Add(DictionaryEntryOutcome.Rejected);
                continue;
            }
            // An invalid enum value is rejected rather than silently dropped
            // downstream (where it'd just look like a duplicate).
            if (!Enum.IsDefined(entry.Language))
            {
                rejected.Add(MessageText.Format(MessageKey.TermLanguageUnknown, normalizedTerm));
                outcomes.Add(DictionaryEntryOutcome.Rejected);
                continue;
            }
            // A missing Id gets a fresh one. Owners are kept only for auto-learned entries, so a
            // manual add never carries provenance.
            DictionaryEntry candidate = entry with
            {
                Id = entry.Id == Guid.Empty ? Guid.NewGuid() : entry.Id,
                Term = normalizedTerm,
                AutoLearnedBy = entry.AutoLearned ? entry.AutoLearnedBy : null
            };
            // Identity upper-cases the normalized term, so "Word" and "word" in the same language
            // count as one entry. The set holds both stored entries and earlier entries from this
            // batch, so repeats within one call are also reported as duplicates.
            if (!existing.Add(Identity(candidate)))
            {
                duplicates++;
                outcomes.Add(DictionaryEntryOutcome.AlreadyInPersonal);
                int existingIndex = existingEntries.FindIndex(other => Identity(other) == Identity(candidate));
                if (existingIndex >= 0 && existingEntries[existingIndex].AutoLearned)
                {
                    // A manual re-add of an auto-learned word still counts as a duplicate, but it
                    // turns the word into the user's own. After that, withdrawing a contribution
                    // can no longer delete it.
                    if (!entry.AutoLearned)
                    {
                        existingEntries[existingIndex] = existingEntries[existingIndex]
                            with { AutoLearned = false, AutoLearnedBy = null };
                        corroborationChanged = true;
                    }
                    else if (candidate.AutoLearnedBy is { Count: > 0 } addedOwners)
                    {
                        // Merge rather than replace. A later learning pass
                        // can carry owners this entry never saw; overwriting
                        // with only addedOwners would silently drop those.
                        // Only meaningful when the existing entry is purely
                        // auto-learned: one the user has since explicitly
                        // added/edited (and so cleared the flag on) has no
                        // owners left to be wrong about and must stay
                        // untouched.
                        List<Guid> merged = existingEntries[existingIndex].AutoLearnedBy is { Count: > 0 } current
                            ? current.ToList()
                            : [Guid.Empty];
                        int before = merged.Count;
                        merged.AddRange(addedOwners.Where(id => !merged.Contains(id)));
                        // No new owner and owners already present means nothing changed. The
                        // AlreadyInPersonal outcome is already recorded, so skipping here keeps
                        // Outcomes one-to-one with the input.
                        if (merged.Count == before
                            && existingEntries[existingIndex].AutoLearnedBy is { Count: > 0 })
                        {
                            continue;
                        }
                        existingEntries[existingIndex] = existingEntries[existingIndex]
                            with { AutoLearnedBy = merged };
                        confirmedIds.Add(existingEntries[existingIndex].Id);
                        corroborationChanged = true;
                    }
                }
                continue;
            }
            // A manual add only earns its place when it carries something the
            // built-in dictionary doesn't already have -- a custom lemma/POS
            // tag, pluralisation suggestions, or a note. Otherwise adding a
            // word the app already knows just creates an exact duplicate that
            // masks the built-in entry without anything being genuinely
            // overridden.
            if (_lexiconStore.ContainsCatalogTerm(normalizedTerm, entry.Language)
                && !DictionaryTermRules.HasMeaningfulMetadata(candidate))
            {
                builtInExact++;
                outcomes.Add(DictionaryEntryOutcome.AlreadyBuiltIn);
                // Undo the reservation made above so that a later entry in the same batch with the
                // same term but with its own metadata can still be added.
                existing.Remove(Identity(candidate));
                continue;
            }
            existingEntries.Add(candidate);
            addedIds.Add(candidate.Id);
            added++;
            outcomes.Add(DictionaryEntryOutcome.Added);
        }
        // Nothing is written when the batch only produced duplicates, rejections or built-in
        // matches.
        if (added > 0 || corroborationChanged)
        {
            Persist(existingEntries);
        }
        return new DictionaryAddResult(added, duplicates, builtInExact, rejected)
        {
            AddedIds = addedIds,
            ConfirmedIds = confirmedIds,
            Outcomes = outcomes
        };
    }
    public bool IsKnownPersianWord(string term) => IsKnownWord(term, EntryLanguage.Persian);
    public bool IsKnownWord(string term, EntryLanguage language)
    {
        // IsKnownWord: built-in words count first. Any language other than English is then checked
        // against the user list as Persian.
        string normalized = term.Trim();
        if (normalized.Length == 0)
        {
            return false;
        }
        if (_lexiconStore.ContainsCatalogTerm(normalized, language))
        {
            return true;
        }
        DetectedLanguage detected = language == EntryLanguage.English
            ? DetectedLanguage.English
            : DetectedLanguage.Persian;
        return _lexiconStore.IsUserExactMatch(normalized, detected);
    }
    public int AddTerms(IEnumerable<string> terms, EntryLanguage? language = null)
        => AddTermsDetailed(terms, language).Added;
    /// <summary>
    /// Removes whatever a withdrawn contribution left behind. Confirmations
    /// are simply released from ownership, while words nothing else vouches
    /// for are deleted outright.
    /// </summary>
    public ContributionWithdrawal WithdrawContribution(Guid contributionId)
    {
        // Guid.Empty is the manual-add owner and the merge placeholder. Withdrawing it would strip
        // entries nobody contributed.
        if (contributionId == Guid.Empty) return new ContributionWithdrawal(0, 0);
        List<DictionaryEntry> survivors = new();
        int removed = 0;
        int released = 0;
        foreach (DictionaryEntry entry in _lexiconStore.GetUserEntries())
        {
            // Entries the user has taken over (AutoLearned cleared) are never touched, even if an
            // old owner id is still attached.
            if (!entry.AutoLearned || entry.AutoLearnedBy is not { } owners
                || !owners.Contains(contributionId))
            {
                survivors.Add(entry);
                continue;
            }
            Guid[] remaining = owners.Where(id => id != contributionId).ToArray();
            // The last owner is gone, so the word is deleted rather than kept with an empty owner
            // list.
            if (remaining.Length == 0) { removed++; continue; }
            survivors.Add(entry with { AutoLearnedBy = remaining });
            released++;
        }
        if (removed + released > 0) Persist(survivors);
        return new ContributionWithdrawal(removed, released);
    }
    public sealed record ContributionWithdrawal(int Removed, int Released);
    /// <summary>
    /// Why the user dictionary currently can't be saved, if the last load had
    /// to move aside an unreadable file. Every write path below refuses until
    /// this clears; callers surface the reason instead of a generic failure.
    /// </summary>
    public string? WriteBlockedReason
    {
        get
        {
            string? path = _lexiconStore.UserDictionaryPath;
            return path is null
                ? null
                : UnreadableFileBackup.BlockedReason(path);
        }
    }
    /// <summary>
    /// Retries moving an aside dictionary into place, for when the refusal
    /// above was transient.
    /// </summary>
    public bool TryRetryPreservation()
    {
        string? path = _lexiconStore.UserDictionaryPath;
        return path is null || UnreadableFileBackup.Retry(path);
    }
    public DictionaryAddResult AddTermsDetailed(
        IEnumerable<string> terms,
        EntryLanguage? language = null,
        bool autoLearned = false,
        Guid? contributionId = null)
    {
        // Every term learned in one call shares this owner, and it is returned as ContributionId
        // so the caller can withdraw the whole batch later. Manual adds use Guid.Empty, which
        // WithdrawContribution ignores.
        Guid owner = autoLearned ? contributionId ?? Guid.NewGuid() : Guid.Empty;
        List<DictionaryEntry> entries = new();
        List<string> rejectedBeforeAdd = [];
        foreach (string rawTerm in terms)
        {
            string? normalized = rawTerm.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }
            EntryLanguage entryLanguage = language ?? DetectLanguage(normalized);
            // Both means mixed scripts or no letters at all. For example "سلام" gives Persian,
            // "hello" gives English, and both "helloسلام" and "123" give Both and are rejected.
            if (entryLanguage == EntryLanguage.Both)
            {
                rejectedBeforeAdd.Add(MessageText.Format(MessageKey.TermLanguageUnclear, normalized));
                continue;
            }
            entries.Add(new DictionaryEntry
            {
                Id = Guid.NewGuid(),
                Term = normalized,
                Language = entryLanguage,
                Category = DictionaryCategory.General,
                Enabled = true,
                // Protect English vocabulary from conversion by default;
                // the user can still clear the setting.
                PreventConversion = entryLanguage == EntryLanguage.English,
                AutoLearned = autoLearned,
                AutoLearnedBy = autoLearned ? [owner] : null
            });
        }
        DictionaryAddResult result = AddEntriesDetailed(entries);
        // Provenance belongs to learned options and not to the user's own
        // single adds, which must stay distinguishable downstream.
        if (autoLearned) result = result with { ContributionId = owner };
        // Outcomes line up only with the entries passed to AddEntriesDetailed. Blank and ambiguous
        // terms were dropped before that call, so their messages are appended after the other
        // rejections and they get no outcome.
        return rejectedBeforeAdd.Count == 0
            ? result
            : result with { Rejected = result.Rejected.Concat(rejectedBeforeAdd).ToArray() };
    }
    public void Remove(Guid id) => RemoveMany([id]);
    public int RemoveMany(IEnumerable<Guid> ids)
    {
        HashSet<Guid> removedIds = ids.ToHashSet();
        if (removedIds.Count == 0)
        {
            return 0;
        }
        IReadOnlyList<DictionaryEntry> existing = _lexiconStore.GetUserEntries();
        List<DictionaryEntry> filtered = existing
            .Where(entry => !removedIds.Contains(entry.Id))
            .ToList();
        int removed = existing.Count - filtered.Count;
        if (removed > 0)
        {
            Persist(filtered);
        }
        return removed;
    }
    public int RemoveTerms(IEnumerable<string> terms, EntryLanguage? language = null)
    {
        HashSet<string> removeTerms = terms
            .Select(LexiconStore.NormalizeUserTerm)
            .Where(term => term.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (removeTerms.Count == 0)
        {
            return 0;
        }
        IReadOnlyList<DictionaryEntry> existing = _lexiconStore.GetUserEntries();
        List<DictionaryEntry> filtered = existing
            .Where(entry => (language is not null && entry.Language != language)
                || !removeTerms.Contains(LexiconStore.NormalizeUserTerm(entry.Term)))
            .ToList();
        int removed = existing.Count - filtered.Count;
        if (removed > 0)
        {
            Persist(filtered);
        }
        return removed;
    }
    public int Clear()
    {
        // Returns how many entries were removed. An empty list is not rewritten.
        int existingCount = _lexiconStore.GetUserEntries().Count;
        if (existingCount > 0)
        {
            Persist([]);
        }
        return existingCount;
    }
    public bool Update(DictionaryEntry updatedEntry)
    {
        if (!DictionaryTermRules.TryNormalize(updatedEntry.Term, out string normalizedTerm, out _)
            || !Enum.IsDefined(updatedEntry.Language))
        {
            return false;
        }
        List<DictionaryEntry> existing = _lexiconStore.GetUserEntries().ToList();
        int index = existing.FindIndex(entry => entry.Id == updatedEntry.Id);
        if (index < 0)
        {
            return false;
        }
        // The built-in check below applies only when the term or language actually changes.
        bool identityChanged = !string.Equals(
                LexiconStore.NormalizeUserTerm(existing[index].Term),
                normalizedTerm,
                StringComparison.OrdinalIgnoreCase)
            || existing[index].Language != updatedEntry.Language;
        DictionaryEntry candidate = updatedEntry with
        {
            Term = normalizedTerm,
            // Any local edit promotes the entry to deliberate user intent.
            AutoLearned = false,
            AutoLearnedBy = null
        };
        if (identityChanged
            && _lexiconStore.ContainsCatalogTerm(normalizedTerm, updatedEntry.Language)
            && !DictionaryTermRules.HasMeaningfulMetadata(candidate))
        {
            return false;
        }
        // Rejects an edit that would make this entry collide with another entry's language and
        // term.
        if (existing.Any(entry => entry.Id != updatedEntry.Id && Identity(entry) == Identity(candidate)))
        {
            return false;
        }
        existing[index] = candidate;
        Persist(existing);
        return true;
    }
    public bool SetEnabled(Guid id, bool enabled)
    {
        List<DictionaryEntry> existing = _lexiconStore.GetUserEntries().ToList();
        int index = existing.FindIndex(entry => entry.Id == id);
        if (index < 0 || existing[index].Enabled == enabled)
        {
            return false;
        }
        // Toggling is also a deliberate user action, so the entry stops being auto-learned and a
        // withdrawal will no longer remove it.
        existing[index] = existing[index] with
        {
            Enabled = enabled,
            AutoLearned = false,
            AutoLearnedBy = null
        };
        Persist(existing);
        return true;
    }
    private void Persist(List<DictionaryEntry> entries)
    {
        string? block = _lexiconStore.UserDictionaryPath;
        // Throws before anything is written, so a blocked dictionary leaves both stores untouched.
        if (block is not null) UnreadableFileBackup.ThrowIfBlocked(block);

        // Re-normalize and dedupe here too, not only at load/add time: the
        // saved file and the in-memory store must never drift apart (see the
        // reconciliation in the constructor) no matter which mutation path
        // ran.
        List<DictionaryEntry> normalized = NormalizeAndDeduplicate(entries);
        // The file is saved before the in-memory store is updated. If the save throws, memory
        // keeps the previous list and the two stores still match.
        _saveEntries(normalized);
        _lexiconStore.UpsertUserEntries(normalized);
    }
    private List<DictionaryEntry> NormalizeAndDeduplicate(IEnumerable<DictionaryEntry> entries)
    {
        HashSet<(EntryLanguage Language, string Term)> seen = new();
        HashSet<Guid> seenIds = new();
        List<DictionaryEntry> saved = new();
        foreach (DictionaryEntry entry in entries)
        {
            // Never trust Term/Language to already be valid.
            string normalized = entry.Term is null ? string.Empty : LexiconStore.NormalizeUserTerm(entry.Term);
            // The first entry for each language and case-insensitive term wins, and later copies
            // are dropped.
            if (!Enum.IsDefined(entry.Language) || normalized.Length == 0
                || !seen.Add((entry.Language, normalized.ToUpperInvariant())))
            {
                continue;
            }
            // Drop exact copies of built-in words that carry nothing of
            // their own.
            if (_lexiconStore.ContainsCatalogTerm(normalized, entry.Language)
                && !DictionaryTermRules.HasMeaningfulMetadata(entry))
            {
                continue;
            }
            // Same uniqueness guarantee as Term/Language above, applied to
            // the stored Guid instead: a repeated Id across two different
            // Terms is ambiguity the added Identity tuple key wouldn't
            // catch on its own, yet it still breaks Id-based operations
            // (Update/SetEnabled/Remove all locate their target by Guid).
            // Assigning a fresh Guid on collision always preserves the
            // entry rather than silently discarding one of two legitimate
            // saved entries.
            Guid id = entry.Id;
            if (id == Guid.Empty || !seenIds.Add(id))
            {
                do
                {
                    id = Guid.NewGuid();
                }
                while (!seenIds.Add(id));
            }
            saved.Add(entry with
            {
                Id = id,
                Term = normalized
            });
        }
        return saved;
    }
    private static (EntryLanguage Language, string Term) Identity(DictionaryEntry entry)
        => (entry.Language, LexiconStore.NormalizeUserTerm(entry.Term).ToUpperInvariant());
    internal static EntryLanguage DetectLanguage(string term)
    {
        // Covers the Arabic block U+0600–U+06FF, which holds the Persian letters.
        bool hasPersian = term.Any(ch => ch >= '\u0600' && ch <= '\u06FF');
        bool hasLatin = term.Any(ch => ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z');
        return (hasPersian, hasLatin) switch
        {
            (true, false) => EntryLanguage.Persian,
            (false, true) => EntryLanguage.English,
            _ => EntryLanguage.Both
        };
    }
}
