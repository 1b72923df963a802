/*
 * Decides whether a word typed in the wrong layout should become Persian, based on the words
 * around it, and turns user rejections into learned English preferences. Describe collects facts
 * from a DetectionRequest and the lexicon into a BilingualContext, and ConvertsByContext then
 * judges that snapshot. The learning methods compare counts against DecisionPolicy thresholds and
 * fall back to DecisionPolicy.Default when no policy is given.
 */
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Models;

namespace SmartInput.Core.Detection;

public readonly record struct BilingualContext(
    bool PreviousWordIsPersian,
    bool WordBeforePreviousIsPersian,
    bool PreviousWordIsPersianFunctionWord,
    int EnglishWordsInParagraph,
    bool TargetIsCommonPersian,
    bool SourceIsHighFrequencyEnglish);

public static class BilingualWordPolicy
{
    /// <summary>
    /// Conversion needs a common Persian target, a source that is not frequent English and a
    /// Persian previous word, plus one more hint: two Persian words in a row, a Persian function
    /// word just before, or no English words in the paragraph.
    /// </summary>
    public static bool ConvertsByContext(BilingualContext context) =>
        context.TargetIsCommonPersian &&
        !context.SourceIsHighFrequencyEnglish &&
        context.PreviousWordIsPersian &&
        (context.WordBeforePreviousIsPersian ||
         context.PreviousWordIsPersianFunctionWord ||
         context.EnglishWordsInParagraph == 0);

    /// <summary>
    /// The English prose count is used when present; the plain EnglishWordsInParagraph count
    /// applies only when it is null.
    /// </summary>
    public static BilingualContext Describe(
        LexiconStore lexiconStore,
        DetectionRequest request,
        string source,
        string target,
        int commonPersianWordRank) =>
        new(
            request.PreviousWordIsPersian,
            request.WordBeforePreviousIsPersian,
            request.PreviousWordText is not null &&
                lexiconStore.IsPersianFunctionWord(request.PreviousWordText),
            request.EnglishProseWordsInParagraph ?? request.EnglishWordsInParagraph,
            lexiconStore.IsCommonPersian(target, commonPersianWordRank),
            lexiconStore.IsHighFrequency(source, DetectedLanguage.English));
}

public static class ConversionLearningPolicy
{
    /// <summary>
    /// With the default threshold of 2, zero or negative rejections give None, one gives
    /// TemporaryEnglish, and two or more give PermanentEnglish.
    /// </summary>
    public static LearnedPreference ForRejections(
        int rejections,
        DecisionPolicy? policy = null) =>
        rejections switch
        {
            <= 0 => LearnedPreference.None,
            var value when value < (policy ?? DecisionPolicy.Default).RejectionsForPermanentEnglish =>
                LearnedPreference.TemporaryEnglish,
            _ => LearnedPreference.PermanentEnglish
        };

    /// <summary>
    /// This works like ForRejections, but a restore stays temporary even past the threshold when
    /// the keys do not form an English word and the Persian word is known.
    /// </summary>
    public static LearnedPreference ForRestore(
        int rejections,
        bool keysAreEnglishWord,
        bool persianIsKnown,
        DecisionPolicy? policy = null) =>
        rejections switch
        {
            <= 0 => LearnedPreference.None,
            var value when value < (policy ?? DecisionPolicy.Default).RejectionsForPermanentEnglish ||
                           (!keysAreEnglishWord && persianIsKnown != false) =>
                LearnedPreference.TemporaryEnglish,
            _ => LearnedPreference.PermanentEnglish
        };

    /// <summary>
    /// Only automatic entries can be forgotten; with the default of 2, they are forgotten once they
    /// reach two Persian conversions.
    /// </summary>
    public static bool ForgetsEnglish(
        int persianConversions,
        bool entryIsAutomatic,
        DecisionPolicy? policy = null) =>
        entryIsAutomatic &&
        persianConversions >= (policy ?? DecisionPolicy.Default).ConversionsToForgetEnglish;

    /// <summary>
    /// Trimming and lowercasing let " Hello" and "hello" share a key, while the layout ids keep
    /// layout pairs apart: source "en", target "fa" and " Hello " give "en|fa|hello".
    /// </summary>
    public static string Key(string typed, string sourceLayoutId, string targetLayoutId) =>
        $"{sourceLayoutId}|{targetLayoutId}|{typed.Trim().ToLowerInvariant()}";
}
