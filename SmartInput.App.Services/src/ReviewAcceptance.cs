using SmartInput.Core.Dictionaries;

namespace SmartInput.App.Services;

/// <summary>Combined result of accepting a batch of queue candidates into the personal dictionary.</summary>
public sealed record ReviewAcceptanceResult(
    int Added,
    int AlreadyInPersonal,
    int AlreadyBuiltIn,
    IReadOnlyList<string> RejectedReasons,
    int StillInQueue,
    string? QueueError)
{
    /// <summary>How many candidates the dictionary refused.</summary>
    public int Rejected => RejectedReasons.Count;

    /// <summary>Whether the queue file was actually rewritten.</summary>
    public bool QueueUpdated => QueueError is null;

    /// <summary>View as the shared dictionary-add result the UI already knows how to report.</summary>
    public DictionaryAddResult AsAddResult() => new(Added, AlreadyInPersonal, AlreadyBuiltIn, RejectedReasons);

    /// <summary>
    /// The sentence separator follows the interface language, the same as the separator between
    /// reasons.
    /// </summary>
    private static string Join =>
        SmartInput.Core.Text.Localization.TextCatalog.IsPersian ? ". " : " - ";

    /// <summary>Localized acceptance sentence (dictionary counts plus rejections).</summary>
    public string Summary()
    {
        var summary = AsAddResult().Summary();
        if (RejectedReasons.Count > 0)
        {
            var reasonSep = SmartInput.Core.Text.Localization.TextCatalog.IsPersian ? "؛ " : "; ";
            // At most three reasons are listed. With five reasons, the first three are joined and
            // "..." is appended after one more separator.
            var reasons = string.Join(reasonSep, RejectedReasons.Take(3)) + (RejectedReasons.Count > 3 ? reasonSep + "..." : string.Empty);
            summary += Join + SmartInput.Core.Text.Localization.MessageText.Format(SmartInput.Core.Text.Localization.MessageKey.ReviewKeptInQueue, reasons);
        }
        if (QueueError is not null)
        {
            summary += Join + SmartInput.Core.Text.Localization.MessageText.Format(
                SmartInput.Core.Text.Localization.MessageKey.ReviewQueueNotUpdated,
                SmartInput.Core.Text.Localization.InterfaceFormat.Count(StillInQueue, SmartInput.Core.Text.Localization.TextCatalog.Language),
                QueueError);
        }
        return summary;
    }
}

/// <summary>
/// Turns pending field-correction candidates into active dictionary entries and removes them from the shared queue.
/// The queue lives in a watched file, so acceptance first adds the words, then clears the queue by id. If the
/// queue write fails after the words were added, the words stay in the dictionary and the queue keeps the
/// candidates for another try.
/// </summary>
public static class ReviewAcceptance
{
    /// <summary>
    /// Only Both (language-neutral) has its own name; every other unsupported language gets the generic label.
    /// </summary>
    internal static string LanguageName(EntryLanguage language) =>
        SmartInput.Core.Text.Localization.MessageText.Get(language == EntryLanguage.Both ? SmartInput.Core.Text.Localization.MessageKey.EntryLanguageNeutral : SmartInput.Core.Text.Localization.MessageKey.EntryLanguageUnknown);

    /// <summary>Add the candidates with the given ids and, if all goes well, remove them from the queue.</summary>
    public static ReviewAcceptanceResult Accept(
        UserDictionaryService dictionary,
        ManualConversionReviewService review,
        IEnumerable<Guid> ids)
    {
        // Duplicate ids collapse here. Ids that are not in the queue match nothing and are
        // silently ignored.
        var wanted = ids.ToHashSet();
        var selected = review.GetAll().Where(candidate => wanted.Contains(candidate.Id)).ToArray();
        var skipped = new List<string>();
        var entries = new List<DictionaryEntry>();
        // This list stays index-aligned with entries so that add.Outcomes[i] maps back to its
        // candidate. Append to both lists or to neither.
        var candidateForEntry = new List<ManualConversionCandidate>();
        foreach (var candidate in selected)
        {
            // Unsupported languages are refused here and never reach resolved, so they stay
            // queued.
            if (candidate.Language is not (EntryLanguage.English or EntryLanguage.Persian))
            {
                skipped.Add(SmartInput.Core.Text.Localization.MessageText.Format(
                    SmartInput.Core.Text.Localization.MessageKey.ReviewLanguageNotSupported,
                    candidate.PersianWord, LanguageName(candidate.Language)));
                continue;
            }
            entries.Add(new DictionaryEntry
            {
                Id = Guid.NewGuid(),
                Term = candidate.PersianWord,
                Language = candidate.Language,
                Category = DictionaryCategory.General,
                Enabled = true,
                // an English word that looks shifted must be left alone, or it would be converted next time
                PreventConversion = candidate.Language == EntryLanguage.English
            });
            candidateForEntry.Add(candidate);
        }

        // When nothing qualifies, the dictionary is not called. The zero result leaves the outcome
        // loop below with nothing to walk.
        var add = entries.Count > 0 ? dictionary.AddEntriesDetailed(entries) : new DictionaryAddResult(0, 0, 0, Array.Empty<string>());
        skipped.AddRange(add.Rejected);

        var resolved = new List<Guid>();
        for (var i = 0; i < candidateForEntry.Count; i++)
        {
            // rejected candidates stay in the queue so they can be fixed; everything else goes from it
            if (add.Outcomes[i] != DictionaryEntryOutcome.Rejected) resolved.Add(candidateForEntry[i].Id);
        }
        try
        {
            // The words are already in the dictionary at this point. An IOException leaves them
            // there and reports the resolved ids as still waiting. Other exception types
            // propagate.
            review.RemoveMany(resolved);
            return new ReviewAcceptanceResult(add.Added, add.AlreadyInPersonal, add.AlreadyBuiltIn, skipped, 0, null);
        }
        catch (IOException exception)
        {
            return new ReviewAcceptanceResult(add.Added, add.AlreadyInPersonal, add.AlreadyBuiltIn, skipped, resolved.Count, exception.Message);
        }
    }
}
