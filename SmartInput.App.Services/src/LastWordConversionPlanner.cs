using System.Linq;
using SmartInput.Core.Detection;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Settings;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

/// <summary>
/// Conversion decision for one last-word request, computed before any text is replaced.
/// </summary>
internal sealed record LastWordPlan(
    bool Allowed,
    string Shown,
    string Replacement,
    ManualWordDirection Direction,
    EntryLanguage DestinationLanguage,
    string Refusal) : IManualWordPlan
{
    /// <summary>The visible text the user is about to change.</summary>
    string IManualWordPlan.Source => Shown;

    /// <summary>Builds a refusal that explains itself to the user.</summary>
    public static LastWordPlan Refuse(string shown, string reason) =>
        new(false, shown, string.Empty, ManualWordDirection.ToPersian,
            EntryLanguage.Persian, reason);
}

/// <summary>
/// Decides whether and how the hotkey may convert the previous word.
///
/// A known original is restored as is. Otherwise the word is refused when it holds
/// whitespace, digits, a technical token, mixed scripts or no letters of either script.
/// </summary>
internal static class LastWordConversionPlanner
{
    private static readonly TechnicalPatternDetector Technical = new();

    /// <summary>Builds the conversion plan for a captured word.</summary>
    public static LastWordPlan Plan(string word, PersianKeyboardLayout mapping,
        string? exactOriginal = null)
    {
        // Null, empty and whitespace-only words are refused; a null word is shown as empty text.
        if (string.IsNullOrWhiteSpace(word))
        {
            return LastWordPlan.Refuse(word ?? string.Empty,
                MessageText.Get(MessageKey.NoWordToConvert));
        }

        // Checked before the restore branch, so even a known original is refused when the word
        // holds a space or control character.
        if (word.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            return LastWordPlan.Refuse(word, MessageText.Get(MessageKey.LastWordHasSpace));
        }

        // A known original wins over every later check, so a word with digits or mixed scripts is
        // still restored. An empty original counts as none.
        if (exactOriginal is { Length: > 0 })
        {
            return new LastWordPlan(true, word, exactOriginal,
                ManualWordDirection.RestoreOriginal, ScriptOf(exactOriginal), string.Empty);
        }

        // Digits and technical tokens are refused before the script test, so a word such as "ab1"
        // gets the numbers reason, not a mapping.
        if (word.Any(char.IsDigit))
        {
            return LastWordPlan.Refuse(word, MessageText.Get(MessageKey.WordHasDigits));
        }

        if (Technical.Classify(word) != ProtectedTokenKind.None)
        {
            return LastWordPlan.Refuse(word, MessageText.Get(MessageKey.WordIsTechnical));
        }

        bool hasPersian = word.Any(IsPersianLetter);
        // Only ASCII letters count as English; an accented Latin letter counts as neither script.
        bool hasEnglish = word.Any(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z');

        if (hasPersian && hasEnglish)
        {
            return LastWordPlan.Refuse(word, MessageText.Get(MessageKey.WordMixesScripts));
        }

        if (!hasPersian && !hasEnglish)
        {
            return LastWordPlan.Refuse(word, MessageText.Get(MessageKey.WordHasNoLetters));
        }

        // Exactly one script is present here.
        return hasEnglish ? ToPersian(word, mapping) : ToLatin(word, mapping);
    }

    private static LastWordPlan ToPersian(string word, PersianKeyboardLayout mapping)
    {
        if (!ManualWordMapper.TryToPersian(word, mapping, out string replacement, out string refusal))
        {
            return LastWordPlan.Refuse(word, refusal);
        }

        // A mapping that changes nothing is refused rather than offered as a no-op replacement.
        return replacement != word
            ? new LastWordPlan(true, word, replacement,
                ManualWordDirection.ToPersian, EntryLanguage.Persian, string.Empty)
            : LastWordPlan.Refuse(word, MessageText.Get(MessageKey.WordWouldNotChange));
    }

    private static LastWordPlan ToLatin(string word, PersianKeyboardLayout mapping)
    {
        if (!ManualWordMapper.TryToLatin(word, mapping, out string replacement, out string refusal))
        {
            return LastWordPlan.Refuse(word, refusal);
        }

        return new LastWordPlan(true, word, replacement,
            ManualWordDirection.ToLatin, EntryLanguage.English, string.Empty);
    }

    /// <summary>True for a letter in a Persian-script keyboard mapping.</summary>
    private static bool IsPersianLetter(char character) =>
        ManualWordMapper.IsPersianLetter(character);

    /// <summary>Determines the script of existing final text.</summary>
    private static EntryLanguage ScriptOf(string text) =>
        text.Any(IsPersianLetter)
            ? EntryLanguage.Persian
            : EntryLanguage.English;
}
