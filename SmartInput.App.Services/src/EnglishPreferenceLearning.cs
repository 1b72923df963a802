/*
 * Records when the user keeps or undoes a layout conversion and turns those records into English
 * preferences. Every call counts events in the conversion-learning store under the keys plus a
 * source and target layout; the source defaults to the registry's identity and the target is read
 * from the callback on each call. Restored adds a rejection, always sets a session English
 * preference, and on a PermanentEnglish decision adds an auto-learned English word.
 * ConvertedToPersian does the reverse: it drops the session preference, counts a conversion and
 * may remove that automatic word. The two Withdraw methods take back a single count.
 */
using System;
using System.IO;
using System.Linq;
using SmartInput.Core.Detection;
using SmartInput.Core.Diagnostics;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Keyboard;
using SmartInput.Core.Text;

namespace SmartInput.App.Services;

/// <summary>
/// Added is non-null only when the policy chose PermanentEnglish; any other decision leaves it
/// null.
/// </summary>
internal sealed record EnglishRestoreOutcome(
    LearnedPreference Preference,
    int Rejections,
    bool KeysAreEnglishWord,
    bool PersianIsKnown,
    DictionaryAddResult? Added);

/// <summary>
/// AutomaticEntry is true whenever an enabled auto-learned English entry matched, even if it was
/// kept; Forgotten is true only after the dictionary reported removing it.
/// </summary>
internal sealed record EnglishForgetOutcome(
    int Conversions,
    bool AutomaticEntry,
    bool Forgotten);

/// <summary>
/// Turns a restore or a withdrawn restore into durable counts and, once the
/// pattern is strong enough, into an automatic user-dictionary entry.
/// </summary>
internal sealed class EnglishPreferenceLearning
{
    private readonly ConversionLearningStore _counts;
    private readonly LexiconStore _lexicon;
    private readonly UserDictionaryService _dictionary;
    private readonly Func<bool> _enabled;
    /// <summary>
    /// Called on each method call, so a later change of target layout applies to every count made
    /// after it.
    /// </summary>
    private readonly Func<string> _targetLayoutId;
    private readonly DecisionPolicy _policy;

    public EnglishPreferenceLearning(
        ConversionLearningStore counts,
        LexiconStore lexicon,
        UserDictionaryService dictionary,
        Func<bool> enabled,
        Func<string> targetLayoutId,
        DecisionPolicy? policy = null)
    {
        _counts = counts;
        _lexicon = lexicon;
        _dictionary = dictionary;
        _enabled = enabled;
        _targetLayoutId = targetLayoutId;
        // When no policy is passed, DecisionPolicy.Default supplies the thresholds used both for
        // the restore decision and for forgetting.
        _policy = policy ?? DecisionPolicy.Default;
    }

    /// <summary>
    /// Each read calls the supplied delegate.
    /// </summary>
    public bool Enabled => _enabled();

    public EnglishRestoreOutcome Restored(string keys, string persian, string route, string? sourceLayout = null, string? targetLayout = null)
    {
        sourceLayout ??= KeyboardLayoutRegistry.SourceIdentity;
        targetLayout ??= _targetLayoutId();
        // The result of AddRejection is the rejection count passed to the policy and written to
        // the log.
        var count = _counts.AddRejection(keys, sourceLayout, targetLayout);
        var englishIsWord = _dictionary.IsKnownWord(keys, EntryLanguage.English);
        // Blank or whitespace-only Persian text counts as unknown without a dictionary lookup.
        var persianIsKnown = persian.Trim().Length > 0 && _dictionary.IsKnownPersianWord(persian);
        var preference = ConversionLearningPolicy.ForRestore(count, englishIsWord, persianIsKnown, _policy);

        // Runs on every restore, whatever the decision, so the keys are treated as English for the
        // rest of the session even below the permanent threshold.
        _lexicon.AddSessionEnglishPreference(keys);

        DictionaryAddResult? added = null;
        if (preference == LearnedPreference.PermanentEnglish)
        {
            added = _dictionary.AddTermsDetailed(
                [keys],
                EntryLanguage.English,
                autoLearned: true,
                contributionId: Guid.NewGuid());
            // Once the word is stored as English, the Persian conversion counts for these keys are
            // reset; this call takes only the keys, not the layouts.
            _counts.ResetPersianConversions(keys);
        }

        DiagnosticLog.Write(
            "Learning",
            $"EnglishRestore '{DiagnosticLog.Tail(keys, 40)}' <- '{DiagnosticLog.Tail(persian, 40)}' ({sourceLayout} -> {targetLayout}) route={route} rejections={count} englishWord={englishIsWord} persianKnown={persianIsKnown} decision={preference}{(added is null ? ": kept English for this session." : $": added as an automatic personal English word (added={added.Added}).")}");
        return new EnglishRestoreOutcome(preference, count, englishIsWord, persianIsKnown, added);
    }

    public EnglishForgetOutcome ConvertedToPersian(string keys, string persian, string route, string? sourceLayout = null, string? targetLayout = null)
    {
        sourceLayout ??= KeyboardLayoutRegistry.SourceIdentity;
        targetLayout ??= _targetLayoutId();
        var sessionRemoved = _lexicon.RemoveSessionEnglishPreference(keys);
        // The conversion is counted before the lookup so that ForgetsEnglish sees this conversion
        // in its total.
        var conversions = _counts.AddPersianConversion(keys, sourceLayout, targetLayout);

        // Only an enabled entry that was learned automatically may be removed.
        var entry = FindAutomaticEnglishEntry(keys);
        var removed = false;
        // Passing "entryIsAutomatic: true" is correct here because the lookup returns only auto-learned
        // entries.
        if (entry is not null && ConversionLearningPolicy.ForgetsEnglish(conversions, entryIsAutomatic: true, _policy))
        {
            try
            {
                // Success means the dictionary reported at least one entry removed for this single
                // id.
                removed = _dictionary.RemoveMany([entry.Id]) > 0;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Forgetting is a bonus on top of the conversion. Whatever
                // happens to the file must not undo the Persian result.
                removed = false;
            }

            // The counts go only once the entry is really gone. Releasing
            // them after a failed removal would erase the evidence while the
            // entry stays.
            if (removed)
            {
                // Clears the stored counts for these keys.
                _counts.Forget(keys);
            }
        }

        DiagnosticLog.Write(
            "Learning",
            $"PersianConversion '{DiagnosticLog.Tail(keys, 40)}' -> '{DiagnosticLog.Tail(persian, 40)}' ({sourceLayout} -> {targetLayout}) route={route} conversions={conversions} automaticEnglishEntry={entry is not null} sessionPreferenceRemoved={sessionRemoved}{(removed ? ": removed the automatic personal English entry; its counts are cleared." : entry is not null ? $": entry kept (needs {_policy.ConversionsToForgetEnglish})." : ".")}");
        return new EnglishForgetOutcome(conversions, entry is not null, removed);
    }

    public void WithdrawRestore(string keys, string? sourceLayout = null, string? targetLayout = null)
    {
        sourceLayout ??= KeyboardLayoutRegistry.SourceIdentity;
        targetLayout ??= _targetLayoutId();
        // Withdrawing a restore takes back one rejection and the session preference, but leaves
        // any dictionary entry already added.
        var withdrawn = _counts.WithdrawRejection(keys, sourceLayout, targetLayout);
        _lexicon.RemoveSessionEnglishPreference(keys);
        DiagnosticLog.Write("Learning", $"WithdrawRestore '{DiagnosticLog.Tail(keys, 40)}' ({sourceLayout} -> {targetLayout}) rejections={withdrawn}; session preference removed.");
    }

    /// <summary>
    /// Withdraws one counted Persian conversion of <paramref name="keys"/>.
    /// </summary>
    public void WithdrawConversion(string keys, string? sourceLayout = null, string? targetLayout = null)
    {
        sourceLayout ??= KeyboardLayoutRegistry.SourceIdentity;
        targetLayout ??= _targetLayoutId();
        var withdrawn = _counts.WithdrawPersianConversion(keys, sourceLayout, targetLayout);
        DiagnosticLog.Write("Learning", $"WithdrawConversion '{DiagnosticLog.Tail(keys, 40)}' ({sourceLayout} -> {targetLayout}) conversions={withdrawn}.");
    }

    private DictionaryEntry? FindAutomaticEnglishEntry(string keys)
    {
        // Both sides are normalized and compared ordinally ignoring case, so stored "Hello"
        // matches typed "hello"; a term that normalizes to empty returns null instead of matching
        // anything, and the first matching entry wins.
        var term = LexiconStore.NormalizeUserTerm(keys);
        return term.Length == 0
            ? null
            : _dictionary.GetAll().FirstOrDefault(entry =>
                entry.Enabled
                && entry.AutoLearned
                && entry.Language == EntryLanguage.English
                && string.Equals(LexiconStore.NormalizeUserTerm(entry.Term), term, StringComparison.OrdinalIgnoreCase));
    }
}
