using SmartInput.Core.Models;
using SmartInput.Core.Settings;

namespace SmartInput.Core.Detection;

/// <summary>The input to one language-switch decision for a typed token.</summary>
public sealed record DetectionRequest(
    string Source,
    string Target,
    bool IsAutomaticTrigger,
    DetectedLanguage ActiveLanguage,
    CorrectionSettings Settings,
    /// <summary>
    /// What the user literally typed when <paramref name="Source"/> holds keyboard pairs restored
    /// from the Persian layout.
    /// </summary>
    string? ProtectionSource = null,
    /// <summary>
    /// Evidence that the words around this switch belong to Persian.
    /// </summary>
    int PersianContextScore = 0,
    /// <summary>
    /// Whether a one-character target may be produced.
    /// </summary>
    bool AllowSingleCharacterTarget = false,
    /// <summary>
    /// Whether a Persian target that is not a known word may be produced.
    /// </summary>
    bool AllowUnknownPersianTarget = false,
    /// <summary>
    /// Whether the word typed just before this one converted to Persian.
    /// </summary>
    bool PreviousWordIsPersian = false,
    /// <summary>
    /// How many words in the current paragraph were kept in Persian, and how many were
    /// kept in English.
    /// </summary>
    int PersianWordsInParagraph = 0,
    int EnglishWordsInParagraph = 0,
    /// <summary>
    /// Whether the word before the previous one converted to Persian.
    /// </summary>
    bool WordBeforePreviousIsPersian = false,
    /// <summary>
    /// The token before this one, as it was typed.
    /// </summary>
    string? PreviousWordText = null,
    /// <summary>
    /// Whether the words around this digit-shaped token allow it to be written with Persian digits.
    /// </summary>
    bool AllowPersianDigits = false,
    /// <summary>
    /// The number of English prose words the current paragraph has committed, when the window
    /// belongs to one; null outside a paragraph.
    /// </summary>
    int? EnglishProseWordsInParagraph = null);
