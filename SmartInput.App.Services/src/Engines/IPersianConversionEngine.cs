/*
 * Declares the Persian conversion contract that callers reach through
 * AutoCorrectionEngineStack.Conversion. It has one core single-token decision, TryConvert, and
 * three helpers for whole visible strings. The two TryConvertWithProseCount overloads are default
 * interface methods that chain down to TryConvert: the out-flag overload calls the prose-count
 * overload, which calls TryConvert. An implementation that overrides neither gets TryConvert's
 * result, with the prose count dropped and the bilingual flag false.
 */
using SmartInput.Core.Detection;
using SmartInput.Core.Settings;
using SmartInput.Windows.Layouts;

namespace SmartInput.App.Services.Engines;

/// <summary>
/// Implementations decide whether a typed token should become Persian text and produce the
/// converted string.
/// </summary>
internal interface IPersianConversionEngine
{
    /// <summary>
    /// Returns false when no conversion is made. Only the leading parameters are required, and the
    /// rest default to no context. ManualTypingMode passes a one-stroke token with the Forced
    /// trigger, a context score of 0 and single-character targets allowed, then reads only
    /// conversion.Target.
    /// </summary>
    bool TryConvert(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        PersianConversionTrigger trigger,
        int persianContextScore,
        bool allowSingleCharacterTarget,
        out PersianConversion conversion,
        bool allowUnknownPersianTarget = false,
        bool previousWordIsPersian = false,
        int persianWordsInParagraph = 0,
        int englishWordsInParagraph = 0,
        bool wordBeforePreviousIsPersian = false,
        string? previousWordText = null,
        bool allowPersianDigits = false);

    /// <summary>
    /// Converts already visible English-layout text to Persian with the given layout. When
    /// protectKnownEnglish is true, the implementation may keep known English words.
    /// </summary>
    string ConvertEnglishVisibleText(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish);

    /// <summary>
    /// Does the same conversion as ConvertEnglishVisibleText but returns a result object with the
    /// details.
    /// </summary>
    VisibleTextConversionResult ConvertEnglishVisibleTextWithDetails(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        bool protectKnownEnglish);

    /// <summary>
    /// Reports through its return value whether a toggled form was produced in converted.
    /// </summary>
    bool TryToggleVisibleText(
        string text,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        out string converted);

    /// <summary>
    /// Conversion with the caller's English prose word count. The default
    /// ignores the count and delegates to <see cref="TryConvert"/>.
    /// </summary>
    public bool TryConvertWithProseCount(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        PersianConversionTrigger trigger,
        int persianContextScore,
        bool allowSingleCharacterTarget,
        out PersianConversion conversion,
        bool allowUnknownPersianTarget = false,
        bool previousWordIsPersian = false,
        int persianWordsInParagraph = 0,
        int englishWordsInParagraph = 0,
        bool wordBeforePreviousIsPersian = false,
        string? previousWordText = null,
        bool allowPersianDigits = false,
        int? englishProseWordsInParagraph = null) =>
        TryConvert(token, sourceLayout, persianKeyboardLayout, settings, trigger, persianContextScore, allowSingleCharacterTarget, out conversion, allowUnknownPersianTarget, previousWordIsPersian, persianWordsInParagraph, englishWordsInParagraph, wordBeforePreviousIsPersian, previousWordText, allowPersianDigits);

    /// <summary>
    /// TryConvertWithProseCount plus whether the conversion was kept as
    /// bilingual by context. The default never keeps a word by context.
    /// </summary>
    public bool TryConvertWithProseCount(
        BufferedToken token,
        KeyboardLayoutSnapshot sourceLayout,
        PersianKeyboardLayout persianKeyboardLayout,
        CorrectionSettings settings,
        PersianConversionTrigger trigger,
        int persianContextScore,
        bool allowSingleCharacterTarget,
        out PersianConversion conversion,
        out bool keptAsBilingualByContext,
        bool allowUnknownPersianTarget = false,
        bool previousWordIsPersian = false,
        int persianWordsInParagraph = 0,
        int englishWordsInParagraph = 0,
        bool wordBeforePreviousIsPersian = false,
        string? previousWordText = null,
        bool allowPersianDigits = false,
        int? englishProseWordsInParagraph = null)
    {
        // An out parameter must be assigned before returning, and this default assigns it only
        // this value, false.
        keptAsBilingualByContext = false;
        // Calls the overload without the out flag. An implementation may replace either overload,
        // and calls through the interface reach its version.
        return TryConvertWithProseCount(token, sourceLayout, persianKeyboardLayout, settings, trigger, persianContextScore, allowSingleCharacterTarget, out conversion, allowUnknownPersianTarget, previousWordIsPersian, persianWordsInParagraph, englishWordsInParagraph, wordBeforePreviousIsPersian, previousWordText, allowPersianDigits, englishProseWordsInParagraph);
    }
}
