using System;
using System.Linq;
using SmartInput.Core.Detection;
using SmartInput.Core.Dictionaries;
using SmartInput.Core.Text.Localization;

namespace SmartInput.App.Services;

/// <summary>
/// The single add policy shared by every writer of the user dictionary, so
/// every entry is validated the same way and every refusal says why.
///
/// Punctuation is allowed inside a term, so <c>e.g.</c> is storable while a
/// whole phrase is not: whitespace inside a term is refused.
/// </summary>
internal static class DictionaryTermRules
{
    /// <summary>
    /// The longest term that is stored. The length bound keeps a pasted
    /// message out of the personal dictionary.
    /// </summary>
    public const int MaxLength = 128;

    /// <summary>
    /// These are directional and byte-order marks that text pasted from right-to-left sources can
    /// carry. They are stripped from the ends only, so a mark inside a term stays.
    /// </summary>
    private static readonly char[] EdgeMarks = ['\u200E', '\u200F', '\u202A', '\u202B', '\u202C', '\u202D', '\u202E', '\u2066', '\u2067', '\u2068', '\u2069', '\uFEFF'];

    /// <summary>
    /// Validates and normalizes raw text. On failure <paramref name="term"/>
    /// is empty and <paramref name="reason"/> is the sentence shown to the
    /// user, so no caller invents its own wording.
    /// </summary>
    public static bool TryNormalize(string? raw, out string term, out string reason)
    {
        term = string.Empty;
        var trimmed = (raw ?? string.Empty).Trim().Trim(EdgeMarks).Trim();

        if (trimmed.Length == 0)
        {
            reason = MessageText.Get(MessageKey.TermEmpty);
            return false;
        }

        // The length is measured after trimming, in UTF-16 code units, so surrounding spaces do
        // not count toward the limit.
        if (trimmed.Length > MaxLength)
        {
            reason = MessageText.Format(MessageKey.TermTooLong, MaxLength);
            return false;
        }

        // This check runs before the whitespace check, so tab and newline, which are both control
        // and whitespace, get the control-character message.
        if (trimmed.Any(char.IsControl))
        {
            reason = MessageText.Get(MessageKey.TermHasControlCharacter);
            return false;
        }

        if (trimmed.Any(char.IsWhiteSpace))
        {
            reason = MessageText.Get(MessageKey.TermHasSpace);
            return false;
        }

        if (trimmed.Contains("://", StringComparison.Ordinal)
            || trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            reason = MessageText.Get(MessageKey.TermIsLink);
            return false;
        }

        term = LexiconStore.NormalizeUserTerm(trimmed);
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Whether an entry's metadata differs from what an add with plain
    /// defaults would produce. Used to decide whether a later exact-duplicate
    /// add may *change* a stored entry rather than only reporting it.
    /// </summary>
    public static bool HasMeaningfulMetadata(DictionaryEntry entry)
    {
        // With plain defaults, PreventConversion is on for English entries and off for others, so
        // only a mismatch counts as metadata.
        return entry.Category != DictionaryCategory.General
            || !string.IsNullOrWhiteSpace(entry.Notes)
            || !string.IsNullOrWhiteSpace(entry.ApplicationProcessName)
            || entry.CaseSensitive
            || entry.AutoReturnAfterWord
            || !entry.Enabled
            || entry.PreventConversion != (entry.Language == EntryLanguage.English);
    }
}
