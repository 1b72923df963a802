/*
 * Turns words the user forced through manual conversion into user-dictionary entries or review
 * candidates, and can later undo either outcome. Process first splits mixed-language input into
 * one child result per language. For each language it either records still-unknown words for
 * review, when automatic learning is off, or adds the distinct words to the dictionary and drops
 * them from review. An IO or access failure during that write falls back to recording for review.
 * Withdraw walks the same result tree: children first, then the dictionary contribution, then the
 * review records.
 */
namespace SmartInput.App.Services;

using SmartInput.Core.Dictionaries;

internal sealed record ForcedConversionLearningResult(
    string? AutomaticallyAddedWord,
    IReadOnlyList<string> RecordedForReview)
{
    /// <summary>
    /// Shorthand for a result with no review words; callers pass null when nothing was added
    /// automatically.
    /// </summary>
    public ForcedConversionLearningResult(string automaticallyAddedWord)
        : this(automaticallyAddedWord, [])
    {
    }

    public EntryLanguage Language { get; init; }

    public Guid? AddedEntryId { get; init; }

    /// <summary>
    /// Handle later passed to WithdrawContribution; set only when the add actually added or
    /// confirmed at least one entry.
    /// </summary>
    public Guid? ContributionId { get; init; }

    /// <summary>
    /// Non-empty only on a mixed-language parent, whose own Language, ids and review list stay at
    /// their defaults.
    /// </summary>
    public IReadOnlyList<ForcedConversionLearningResult> Parts { get; init; } = [];
}

internal sealed class ForcedConversionLearningService(
    UserDictionaryService userDictionaryService,
    ManualConversionReviewService reviewService)
{
    private readonly UserDictionaryService _userDictionaryService = userDictionaryService;
    private readonly ManualConversionReviewService _reviewService = reviewService;

    public ForcedConversionLearningResult Process(
        IReadOnlyList<ManualConversionResult> conversions,
        bool automaticLearning)
    {
        // Empty input yields no languages, which leads to the Persian default below and an empty
        // result.
        var languages = conversions.Select(static conversion => conversion.Language).Distinct().ToArray();
        if (languages.Length > 1)
        {
            // Forced conversion results are word-level. Sentence conversions are grouped by
            // language so mixed input never mixes English and Persian candidates in one dict.
            var parts = languages
                .Select(language => Process(
                    conversions.Where(conversion => conversion.Language == language).ToArray(),
                    automaticLearning))
                .ToArray();

            return new ForcedConversionLearningResult(null) { Parts = parts };
        }

        // With learning off and empty input, NotYetKnown is empty, so a plain result is returned.
        var language = languages.Length == 1 ? languages[0] : EntryLanguage.Persian;
        if (!automaticLearning)
        {
            var notYetKnown = NotYetKnown(conversions, language);
            return notYetKnown.Count == 0
                ? new ForcedConversionLearningResult(null) { Language = language }
                : new ForcedConversionLearningResult(null, RecordForReview(notYetKnown, language))
                {
                    Language = language,
                };
        }

        try
        {
            // Ordinal de-duplication ensures a word typed twice is added once.
            var terms = conversions.Select(static conversion => conversion.PersianWord).Distinct(StringComparer.Ordinal).ToArray();
            var added = _userDictionaryService.AddTermsDetailed(terms, language);
            // Runs only after the add succeeds, so a failed write leaves existing review
            // candidates in place.
            _reviewService.RemoveWords(terms, language);
            var changed = added.AddedIds.Count + added.ConfirmedIds.Count > 0;
            // Two converted words give null here even if both were added; only a single-word
            // conversion reports the word and its entry id.
            return new ForcedConversionLearningResult(
                conversions.Count == 1 && added.Added > 0 ? conversions[0].PersianWord : null)
            {
                Language = language,
                ContributionId = changed ? added.ContributionId : null,
                AddedEntryId = conversions.Count == 1 && added.AddedIds.Count == 1 ? added.AddedIds[0] : null,
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The dictionary may be partly unreadable here, but known words are still filtered out
            // before recording.
            return new ForcedConversionLearningResult(null, RecordForReview(NotYetKnown(conversions, language), language))
            {
                Language = language,
            };
        }
    }

    private IReadOnlyList<ManualConversionResult> NotYetKnown(
        IReadOnlyList<ManualConversionResult> conversions,
        EntryLanguage language) => conversions
            .Where(conversion => !_userDictionaryService.IsKnownWord(conversion.PersianWord, language))
            .ToArray();

    /// <summary>
    /// The &amp;= operator does not short-circuit, so every part is withdrawn even after one fails.
    /// Review retractions run regardless, and only dictionary failures make the result false.
    /// </summary>
    public bool Withdraw(ForcedConversionLearningResult contribution)
    {
        var dictionaryStayedUpToDate = true;
        foreach (var part in contribution.Parts)
        {
            dictionaryStayedUpToDate &= Withdraw(part);
        }

        if (contribution.ContributionId is { } id)
        {
            try
            {
                _userDictionaryService.WithdrawContribution(id);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                dictionaryStayedUpToDate = false;
            }
        }

        foreach (var word in contribution.RecordedForReview)
        {
            _reviewService.Retract(word, contribution.Language);
        }

        return dictionaryStayedUpToDate;
    }

    /// <summary>
    /// Record may return null, and that word is skipped; the stored word is the one on the returned
    /// candidate.
    /// </summary>
    private List<string> RecordForReview(IEnumerable<ManualConversionResult> conversions, EntryLanguage language)
    {
        var recorded = new List<string>();
        foreach (var conversion in conversions)
        {
            var candidate = _reviewService.Record(conversion.TypedText, conversion.PersianWord, language);
            if (candidate is not null)
            {
                recorded.Add(candidate.PersianWord);
            }
        }

        return recorded;
    }
}
