using SmartInput.Core.Diagnostics;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

/// <summary>What one confirmed manual correction taught the dictionaries.</summary>
internal enum CorrectionLearningOutcome
{
    /// <summary>Nothing was learned: the edit was not confirmed or saving was not allowed.</summary>
    NotLearned,
    Added,
    AlreadyInPersonal,
    AlreadyBuiltIn,
    /// <summary>The English word stays English for this session; the count toward keeping it grew.</summary>
    KeptEnglishForSession,
    /// <summary>An automatic English entry for the typed keys was forgotten, so they convert again.</summary>
    ForgotEnglish,
    Rejected,
    NotSaved,
    /// <summary>The correction undid the previous one, which teaches nothing.</summary>
    SkippedReversal
}

/// <summary>
/// The learning one correction made. <see cref="ContributionId"/> names what it added to the
/// personal dictionary; <see cref="English"/> is the English side of a counted restore or
/// conversion. Both are what <see cref="CorrectionLearningService.Withdraw"/> takes back.
/// </summary>
internal sealed record CorrectionLearningResult(CorrectionLearningOutcome Outcome, string Word, EntryLanguage Language)
{
    public Guid? ContributionId { get; init; }

    public string? English { get; init; }

    /// <summary>The sentence shown after the correction, in the current interface language.</summary>
    public string Message => Outcome switch
    {
        CorrectionLearningOutcome.Added => MessageText.Format(MessageKey.ConvertedAndAdded, Word),
        CorrectionLearningOutcome.AlreadyInPersonal => MessageText.Get(MessageKey.ConvertedAlreadyPersonal),
        CorrectionLearningOutcome.AlreadyBuiltIn => MessageText.Get(MessageKey.ConvertedAlreadyBuiltIn),
        CorrectionLearningOutcome.KeptEnglishForSession => MessageText.Format(MessageKey.ConvertedKeptEnglishForSession, Word),
        CorrectionLearningOutcome.ForgotEnglish => MessageText.Format(MessageKey.ConvertedAndForgotEnglish, English ?? Word),
        CorrectionLearningOutcome.Rejected => MessageText.Get(MessageKey.ConvertedNotAdded),
        CorrectionLearningOutcome.NotSaved => MessageText.Get(MessageKey.ConvertedNotSaved),
        CorrectionLearningOutcome.SkippedReversal => MessageText.Get(MessageKey.ConvertedBack),
        _ => MessageText.Get(MessageKey.Converted),
    };
}

/// <summary>
/// Turns a confirmed manual correction into learning, with the user's consent: a word corrected
/// to Persian goes into the personal dictionary as an automatic entry, a word corrected back to
/// English counts toward keeping it English. Every contribution can be withdrawn when the
/// correction is undone.
/// </summary>
internal sealed class CorrectionLearningService
{
    private readonly UserDictionaryService _dictionary;
    private readonly Func<DiagnosticJournal?> _journal;
    private readonly string _route;
    private readonly EnglishPreferenceLearning _english;

    public CorrectionLearningService(
        UserDictionaryService dictionary,
        Func<DiagnosticJournal?> journal,
        string route,
        EnglishPreferenceLearning english)
    {
        _dictionary = dictionary;
        _journal = journal;
        _route = route;
        _english = english;
    }

    public CorrectionLearningResult Learn(IManualWordPlan plan, CorrectionEditOutcome outcome, bool savesToPersonalDictionary, long operationId)
    {
        var result = outcome != CorrectionEditOutcome.ConfirmedSuccess || !savesToPersonalDictionary
            ? new CorrectionLearningResult(CorrectionLearningOutcome.NotLearned, plan.Replacement, plan.DestinationLanguage)
            : plan.Direction switch
            {
                ManualWordDirection.ToPersian => LearnPersian(plan),
                ManualWordDirection.ToLatin => LearnEnglish(plan),
                _ => new CorrectionLearningResult(CorrectionLearningOutcome.SkippedReversal, plan.Replacement, plan.DestinationLanguage),
            };
        _journal()?.Event("learning.correction",
            "operation", operationId,
            "route", _route,
            "direction", plan.Direction,
            "edit", outcome,
            "outcome", result.Outcome);
        return result;
    }

    /// <summary>
    /// Takes back what <paramref name="learned"/> contributed. False when the personal dictionary
    /// could not be written, so the undo can say the dictionary was not updated.
    /// </summary>
    public bool Withdraw(CorrectionLearningResult learned, long operationId)
    {
        if (learned.English is { } english)
        {
            if (learned.Language == EntryLanguage.English)
            {
                _english.WithdrawRestore(english);
            }
            else
            {
                _english.WithdrawConversion(english);
            }
        }

        var withdrawn = true;
        if (learned.ContributionId is { } contribution)
        {
            try
            {
                _dictionary.WithdrawContribution(contribution);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                withdrawn = false;
            }
        }

        _journal()?.Event("learning.withdraw",
            "operation", operationId,
            "route", _route,
            "outcome", learned.Outcome,
            "dictionaryUpdated", withdrawn);
        return withdrawn;
    }

    private CorrectionLearningResult LearnPersian(IManualWordPlan plan)
    {
        DictionaryAddResult added;
        try
        {
            added = _dictionary.AddTermsDetailed([plan.Replacement], EntryLanguage.Persian, autoLearned: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new CorrectionLearningResult(CorrectionLearningOutcome.NotSaved, plan.Replacement, EntryLanguage.Persian);
        }

        var outcome = added.Outcomes.FirstOrDefault(DictionaryEntryOutcome.Rejected) switch
        {
            DictionaryEntryOutcome.Added => CorrectionLearningOutcome.Added,
            DictionaryEntryOutcome.AlreadyInPersonal => CorrectionLearningOutcome.AlreadyInPersonal,
            DictionaryEntryOutcome.AlreadyBuiltIn => CorrectionLearningOutcome.AlreadyBuiltIn,
            _ => CorrectionLearningOutcome.Rejected,
        };
        string? english = null;
        // The keys were meant as Persian: that counts against keeping them English.
        if (_english.Enabled && outcome != CorrectionLearningOutcome.Rejected)
        {
            english = plan.Source;
            if (_english.ConvertedToPersian(plan.Source, plan.Replacement, _route).Forgotten)
            {
                outcome = CorrectionLearningOutcome.ForgotEnglish;
            }
        }

        return new CorrectionLearningResult(outcome, plan.Replacement, EntryLanguage.Persian)
        {
            ContributionId = added.AddedIds.Count + added.ConfirmedIds.Count > 0 ? added.ContributionId : null,
            English = english,
        };
    }

    private CorrectionLearningResult LearnEnglish(IManualWordPlan plan)
    {
        if (!_english.Enabled)
        {
            return new CorrectionLearningResult(CorrectionLearningOutcome.NotLearned, plan.Replacement, EntryLanguage.English);
        }

        EnglishRestoreOutcome restored;
        try
        {
            restored = _english.Restored(plan.Replacement, plan.Source, _route);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The restore was counted before the dictionary write failed, so it stays withdrawable.
            return new CorrectionLearningResult(CorrectionLearningOutcome.NotSaved, plan.Replacement, EntryLanguage.English)
            {
                English = plan.Replacement,
            };
        }

        var added = restored.Added is { Added: > 0 };
        return new CorrectionLearningResult(
            added ? CorrectionLearningOutcome.Added : CorrectionLearningOutcome.KeptEnglishForSession,
            plan.Replacement,
            EntryLanguage.English)
        {
            ContributionId = added ? restored.Added!.ContributionId : null,
            English = plan.Replacement,
        };
    }
}
