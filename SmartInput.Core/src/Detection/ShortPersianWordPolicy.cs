namespace SmartInput.Core.Detection;

/// <summary>
/// Short Persian targets (two letters or fewer by default) are common English keys too, so they
/// convert automatically only where the words around them are Persian.
/// </summary>
public static class ShortPersianWordPolicy
{
    /// <summary>
    /// Persian context: the previous word was Persian, or the paragraph holds more Persian words
    /// than English ones. The smaller of the two English counts is used, so capitalized terms
    /// that the prose count leaves out do not outweigh Persian prose.
    /// </summary>
    public static bool IsPersianContext(bool previousWordIsPersian, int persianWords, int englishWords, int englishProseWords)
        => previousWordIsPersian || persianWords > Math.Min(englishWords, englishProseWords);

    public static bool CanAutoConvert(int targetLength, int shortWordLength, bool previousWordIsPersian,
        int persianWords, int englishWords, int englishProseWords)
        => targetLength > shortWordLength
            || IsPersianContext(previousWordIsPersian, persianWords, englishWords, englishProseWords);
}

/// <summary>
/// A word typed only on punctuation keys (<c>;</c>, <c>'</c>, <c>,</c>, <c>[</c>…) that the
/// Persian layout turns into Persian letters.
/// </summary>
public static class PunctuationKeyWordPolicy
{
    /// <summary>
    /// True when the source has two or more keys, none a letter, digit or space, and the target
    /// is as long and made only of Persian letters.
    /// </summary>
    public static bool IsPunctuationOnlyWord(string source, string target)
        => source.Length >= 2
            && source.Length == target.Length
            && source.All(static ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch))
            && target.All(static ch => ch is >= '\u0600' and <= '\u06FF' && char.IsLetter(ch));

    /// <summary>Such a word converts only after a Persian word or in a mostly Persian paragraph.</summary>
    public static bool HasPersianContext(bool previousWordIsPersian, int persianWords, int englishWords)
        => previousWordIsPersian || persianWords > englishWords;

    /// <summary>A short note for the engine's log line.</summary>
    public static string Describe(string source, string target)
        => IsPunctuationOnlyWord(source, target) ? "word" : "no";
}
