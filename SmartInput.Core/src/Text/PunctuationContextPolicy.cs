/*
 * Classifies the last whitespace-delimited word before the caret as English, Persian or Unknown
 * after stripping bidirectional marks. A single Latin letter anywhere in the word makes it
 * English. Otherwise it is Persian only when it holds a Persian or Arabic letter and is known to
 * start at a word boundary.
 */
namespace SmartInput.Core.Text;

/// <summary>
/// Determines the current word language whose punctuation should be used for a close bracket.
/// </summary>
public static class PunctuationContextPolicy
{
    /// <summary>
    /// Assumes the known text begins at a word boundary.
    /// </summary>
    public static PunctuationContextLanguage WordBeforeCaretLanguage(string? knownTextBeforeCaret)
        => WordBeforeCaretLanguage(knownTextBeforeCaret, true);

    public static PunctuationContextLanguage WordBeforeCaretLanguage(
        string? knownTextBeforeCaret,
        bool textStartsAtWordBoundary)
    {
        string text = RemoveDirectionMarks(knownTextBeforeCaret ?? string.Empty);
        int end = text.Length;
        while (end > 0 && char.IsWhiteSpace(text[end - 1]))
        {
            end--;
        }

        int start = end;
        while (start > 0 && !char.IsWhiteSpace(text[start - 1]))
        {
            start--;
        }

        if (start == end)
        {
            return PunctuationContextLanguage.Unknown;
        }

        bool hasPersian = false;
        for (int index = start; index < end; index++)
        {
            if (IsLatinLetter(text[index]))
            {
                return PunctuationContextLanguage.English;
            }

            // Existing identifiers such as OpenAI retain English punctuation.
            hasPersian |= IsPersianLetter(text[index]);
        }

        // A start above zero means whitespace precedes the word in the text, so the word is whole.
        // At zero, the text may begin mid-word, and the caller's flag decides. Words made only of
        // digits or punctuation end as Unknown.
        return hasPersian && (start > 0 || textStartsAtWordBoundary)
            ? PunctuationContextLanguage.Persian
            : PunctuationContextLanguage.Unknown;
    }

    public static string LastWord(string? text)
    {
        string value = RemoveDirectionMarks(text ?? string.Empty).TrimEnd();
        int start = value.Length;
        while (start > 0 && !char.IsWhiteSpace(value[start - 1]))
        {
            start--;
        }

        return value[start..];
    }

    /// <summary>
    /// Adds U+061C to the marks that ParagraphDirectionPolicy recognizes.
    /// </summary>
    public static bool IsDirectionMark(char value)
        => ParagraphDirectionPolicy.IsDirectionMark(value) || value == '\u061C';

    /// <summary>
    /// Returns the same string when it has no marks, allocating a copy only otherwise.
    /// </summary>
    private static string RemoveDirectionMarks(string text)
    {
        for (int index = 0; index < text.Length; index++)
        {
            if (!IsDirectionMark(text[index]))
            {
                continue;
            }

            return new string(text.Where(c => !IsDirectionMark(c)).ToArray());
        }

        return text;
    }

    /// <summary>
    /// Beyond ASCII this accepts letters from U+00C0 to U+024F; IsLetter excludes symbols such as ×
    /// and ÷ in that range.
    /// </summary>
    private static bool IsLatinLetter(char value)
        => value is >= 'a' and <= 'z' or >= 'A' and <= 'Z'
            || value is >= '\u00C0' and <= '\u024F' && char.IsLetter(value);

    /// <summary>
    /// IsLetter keeps the Arabic comma, question mark and Arabic-Indic digits in these blocks from
    /// counting as letters.
    /// </summary>
    private static bool IsPersianLetter(char value)
        => value is >= '\u0600' and <= '\u06FF'
                or >= '\uFB50' and <= '\uFDFF'
                or >= '\uFE70' and <= '\uFEFF'
            && char.IsLetter(value);
}

public enum PunctuationContextLanguage
{
    Unknown,
    English,
    Persian
}
