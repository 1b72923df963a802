using SmartInput.Core.Detection;
using SmartInput.Core.Dictionaries;


using SmartInput.Core.Settings;


using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

/// <summary>The outcome of planning a hovered selected-word correction.</summary>
/// <param name="Allowed">Whether a safe, exact replacement can be made.</param>
/// <param name="Leading">Whitespace before the word, preserved verbatim and never converted.</param>
/// <param name="Word">The exact source word that must still be selected.</param>
/// <param name="Replacement">The corrected word without surrounding spaces.</param>
/// <param name="Trailing">Whitespace after the word.</param>
/// <param name="Direction">Which way the word was mapped.</param>
/// <param name="DestinationLanguage">The language the corrected word will belong to.</param>
/// <param name="Refusal">Why no safe replacement is possible, displayed verbatim.</param>
internal sealed record SelectedWordPlan(bool Allowed, string Leading, string Word, string Replacement, string Trailing, ManualWordDirection Direction, EntryLanguage DestinationLanguage, string Refusal) : IManualWordPlan
{
    /// <summary>
    /// The interface sees only the bare word, never the outer whitespace.
    /// </summary>
    string IManualWordPlan.Source => Word;

    /// <summary>The corrected word with the selection's original outer whitespace re-attached.</summary>
    public string FullReplacement => Leading + Replacement + Trailing;

    /// <summary>The complete captured selection, for diagnostics.</summary>
    public string Selected => Leading + Word + Trailing;

    /// <summary>Builds a refused plan that keeps the captured selection as its word.</summary>
    public static SelectedWordPlan Refuse(string selected, string reason)
        => new(false, string.Empty, selected ?? string.Empty, string.Empty, string.Empty, ManualWordDirection.ToPersian, default, reason);

    /// <summary>Builds a refused plan from a shared message, keeping the message so its translation stays reachable.</summary>
    public static SelectedWordPlan Refuse(string selected, MessageRefusal reason)
        => Refuse(selected, reason.Text) with { RefusalMessage = reason };

    /// <summary>The shared message behind <see cref="Refusal"/>, when the refusal was phrased once instead of per route; null for refusals that still carry only their text.</summary>
    public MessageRefusal? RefusalMessage { get; init; }

    /// <summary>The refusal in a given language: the shared message's translation for that language when there is one.</summary>
    /// <remarks>Falls back to <see cref="Refusal"/> when there is no shared message.</remarks>
    public string RefusalIn(UiLanguage language) => RefusalMessage?.In(language) ?? Refusal;
}

/// <summary>Plans whether the single hovered, selected word can be replaced, refusing rather than guessing. The selection's outer whitespace is set aside before planning and re-attached verbatim, so a clipboard selection that carries its word's spaces is judged by the word it holds rather than refused for those spaces; a selection with nothing but whitespace is still refused.</summary>
internal static class SelectedWordPlanner
{
    private static readonly TechnicalPatternDetector Technical = new();

    /// <summary>
    /// Looked up on every read rather than stored once.
    /// </summary>
    public static string SelectFirst => MessageText.Get(MessageKey.SelectWordFirst);
    public static string SelectOne => MessageText.Get(MessageKey.SelectOneWord);

    /// <summary>The selection judged by the word it holds: every outer space, newline and tab set aside, so a whole clipboard selection and a bare snapshot word are the same judgement.</summary>
    public static string CoreOf(string? selected) => selected?.Trim() ?? string.Empty;

    /// <summary>
    /// Precondition for the trimming below: at least one non-whitespace character, so both index
    /// loops stop inside the string and lead stays below end.
    /// </summary>
    public static SelectedWordPlan Plan(string? selected, PersianKeyboardLayout mapping, string? exactOriginal = null)
    {
        if (string.IsNullOrWhiteSpace(selected))
        {
            return SelectedWordPlan.Refuse(selected ?? string.Empty, new MessageRefusal(MessageKey.SelectWordFirst));
        }

        // Set the outer whitespace aside rather than refusing it, so the word is judged by itself and the spaces travel back unchanged.
        int lead = 0, end = selected.Length;
        while (char.IsWhiteSpace(selected[lead])) lead++;
        while (char.IsWhiteSpace(selected[end - 1])) end--;
        // For " salam\n", leading is " ", text is "salam" and trailing is "\n"; only text is
        // judged and mapped.
        string leading = selected[..lead], trailing = selected[end..];
        string text = selected[lead..end];

        // Any inner whitespace or control character means the selection holds more than one word
        // or embedded markup, so it is refused rather than split.
        if (text.Any(character => char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            return SelectedWordPlan.Refuse(selected, new MessageRefusal(MessageKey.SelectOneWord));
        }

        // Every refusal keeps the whole raw selection, spaces included, as its word, so Selected
        // on a refused plan matches what was captured.
        SelectedWordPlan Refused(MessageRefusal reason) => SelectedWordPlan.Refuse(selected, reason);

        // A known original skips the digit, technical and mixed-script checks and is restored
        // verbatim; its language is Persian if it holds any Persian letter, otherwise English.
        if (exactOriginal is { Length: > 0 })
        {
            var language = exactOriginal.Any(ManualWordMapper.IsPersianLetter) ? EntryLanguage.Persian : EntryLanguage.English;
            return new SelectedWordPlan(true, leading, text, exactOriginal, trailing, ManualWordDirection.RestoreOriginal, language, string.Empty);
        }

        // Digits are refused before mapping, so they are never swapped between layouts.
        if (text.Any(char.IsDigit)) return Refused(new MessageRefusal(MessageKey.WordHasDigits));
        if (Technical.Classify(text) is not ProtectedTokenKind.None)
        {
            return Refused(new MessageRefusal(MessageKey.WordIsTechnical));
        }

        // A word with no Persian letter takes the Persian route below, including one with no Latin
        // letter either.
        bool persian = text.Any(ManualWordMapper.IsPersianLetter), latin = text.Any(ManualWordMapper.IsLatinLetter);
        if (persian && latin) return Refused(new MessageRefusal(MessageKey.WordMixesScripts));

        if (persian)
        {
            if (!ManualWordMapper.MapToLatin(text, mapping, out string replacement, out MessageRefusal refusal)) return Refused(refusal);
            // A mapping that returns the same text would be a no-op replacement, so it is refused.
            if (replacement == text) return Refused(new MessageRefusal(MessageKey.WordWouldNotChange));
            return new SelectedWordPlan(true, leading, text, replacement, trailing, ManualWordDirection.ToLatin, EntryLanguage.English, string.Empty);
        }

        if (!ManualWordMapper.MapToPersian(text, mapping, out string mapped, out MessageRefusal mappedRefusal)) return Refused(mappedRefusal);
        if (mapped == text) return Refused(new MessageRefusal(MessageKey.WordWouldNotChange));
        return new SelectedWordPlan(true, leading, text, mapped, trailing, ManualWordDirection.ToPersian, EntryLanguage.Persian, string.Empty);
    }
}
